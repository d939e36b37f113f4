/*
 * Provides a cross-process run lock based on a named semaphore with one slot, held for the length
 * of a backup through a disposable handle.
 */
using System;
using System.Threading;

namespace TorsaNia
{
    /// <summary>
    /// Prozessübergreifende Sperre, damit der Zeitpunkt "Anmelden", ein verzögerter Start und ein
    /// regulärer Auslöser (oder die Oberfläche) nicht gleichzeitig kopieren, prüfen, quarantänisieren
    /// oder die Einstellungen schreiben. Datei-Locks reichen dafür nicht: sie schützen Zieldateien vor
    /// Veränderung, nicht die gemeinsamen App-Dateien.
    /// </summary>
    public static class RunLock
    {
        private static string SemName
        {
            get
            {
                // An environment variable can replace the default name; the Local\ prefix limits
                // the semaphore to the current session.
                string o = Environment.GetEnvironmentVariable("TORSANIA_SPERRE");
                return @"Local\" + (String.IsNullOrWhiteSpace(o) ? "TorsaNia-Lauf" : o);
            }
        }

        /// <summary>Gibt ein Handle zurück, wenn keine andere Sicherung läuft, sonst null.
        /// Lässt sich die Sperre nicht anlegen, wird ein leeres Handle zurückgegeben.</summary>
        public static Handle TryAcquire()
        {
            Semaphore s;
            // If the semaphore cannot be created, callers get a handle holding nothing and
            // continue without a lock, whereas null means another process holds it.
            try { s = new Semaphore(1, 1, SemName); }
            catch { return new Handle(null); } // Sperre nicht anlegbar: ohne Sperre weiter
            if (s.WaitOne(0)) return new Handle(s);
            s.Dispose();
            return null;
        }

        public sealed class Handle : IDisposable
        {
            private Semaphore s;
            internal Handle(Semaphore sem) { s = sem; }
            public void Dispose()
            {
                // Exchange makes a repeated Dispose release the slot only once.
                Semaphore h = Interlocked.Exchange(ref s, null);
                if (h != null) { try { h.Release(); } catch { } h.Dispose(); }
            }
        }
    }
}
