/*
 * What one backup run is asked to do. Now, Hook and FreeSpace may stay null (local time, no hook,
 * PathUtil.FreeSpace). The space needed is the planned bytes times Margin plus ReserveBytes, the
 * same rule the restore test uses.
 */
using System;
using System.Collections.Generic;

namespace TorsaNia
{
    /// <summary>Vorgaben für einen Sicherungslauf.</summary>
    public sealed class BackupOptions
    {
        public List<string> Sources = new List<string>();
        public string Target;
        public bool DryRun;
        /// <summary>Auch bei gleicher Größe und Zeit die Inhalte per SHA-256 vergleichen.</summary>
        public bool HashCompare;
        public bool AllowNewTarget;
        /// <summary>Kennung des bisherigen Ziels; leer = keine Prüfung.</summary>
        public string ExpectedTargetId;
        public Func<DateTime> Now;
        /// <summary>Wird vor jedem Verschieben, Umbenennen und Schreiben aufgerufen ("move", "rename", "write").</summary>
        public Action<string, long> Hook;
        public Func<string, long> FreeSpace;
        public double Margin = 1.05;
        public long ReserveBytes = 10 * 1024 * 1024;
        /// <summary>FAT-Datenträger speichern Zeiten in 2-Sekunden-Schritten.</summary>
        public long MtimeToleranceTicks = 2 * TimeSpan.TicksPerSecond;
    }
}
