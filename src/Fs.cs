/*
 * Small file-system helpers for the engine, the check and the restore test. Every path goes
 * through PathUtil.Lp, so long Windows paths work. ListDir reads one folder level and throws when
 * the folder cannot be read; the callers decide whether that skips a subtree or stops the run.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorsaNia
{
    /// <summary>Dateisystem-Hilfen (lange Pfade, Fehlercodes, Cloud-Dateien).</summary>
    public static class Fs
    {
        // Inhalt liegt nicht auf dem Datenträger: Offline, RecallOnOpen, RecallOnDataAccess.
        private const FileAttributes NotLocal = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;

        public static bool DirExists(string p) { return Directory.Exists(PathUtil.Lp(p)); }

        public static bool FileExists(string p) { return File.Exists(PathUtil.Lp(p)); }

        /// <summary>Die direkten Einträge eines Ordners; wirft, wenn der Ordner nicht lesbar ist.</summary>
        public static List<FsEntry> ListDir(string dir)
        {
            var list = new List<FsEntry>();
            foreach (var i in new DirectoryInfo(PathUtil.Lp(dir)).EnumerateFileSystemInfos())
            {
                var e = new FsEntry { Name = i.Name, Attr = i.Attributes, IsDir = (i.Attributes & FileAttributes.Directory) != 0, Size = 0 };
                // A file whose size or time can't be read keeps Size -1, and WalkSource skips it.
                try
                {
                    e.MtimeUtc = i.LastWriteTimeUtc;
                    if (!e.IsDir) e.Size = ((FileInfo)i).Length;
                }
                catch { e.Size = -1; }
                list.Add(e);
            }
            return list;
        }

        /// <summary>p, wenn dort nichts liegt, sonst name_2.ext, name_3.ext, ...</summary>
        public static string UniquePath(string p)
        {
            if (!FileExists(p) && !DirExists(p)) return p;
            string dir = Path.GetDirectoryName(p), stem = Path.GetFileNameWithoutExtension(p), ext = Path.GetExtension(p);
            for (int n = 2; ; n++)
            {
                string c = Path.Combine(dir, stem + "_" + n + ext);
                if (!FileExists(c) && !DirExists(c)) return c;
            }
        }

        public static void EnsureParent(string p) { Directory.CreateDirectory(PathUtil.Lp(Path.GetDirectoryName(p))); }

        public static void TryDelete(string p)
        {
            try { File.Delete(PathUtil.Lp(p)); } catch { }
        }

        /// <summary>Der Win32-Fehlercode in der Ausnahme (32 gesperrt, 112 voll, ...), sonst 0.</summary>
        public static int Win32(Exception ex)
        {
            if (ex == null) return 0;
            int h = ex.HResult;
            return (h & 0xFFFF0000) == 0x80070000 ? h & 0xFFFF : 0;
        }

        public static bool IsOfflineOrCloud(FileAttributes a) { return (a & NotLocal) != 0; }
    }
}
