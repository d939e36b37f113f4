/*
 * Path rules shared by the engine, the check, the restore test and the window. Relative paths in
 * the engine, the checklist and quellen.txt always use a backslash between segments
 * (label\sub\file.txt); Combine and SafeCombineUnder turn them into the platform's separator, so on
 * Windows nothing changes. Comparisons ignore case, as on Windows.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorsaNia
{
    /// <summary>Pfade normalisieren, vergleichen, zusammensetzen; Prüfsummen und freier Platz.</summary>
    public static class PathUtil
    {
        private static readonly char Sep = Path.DirectorySeparatorChar;

        /// <summary>Voller Pfad ohne abschließenden Trenner (außer bei einer Wurzel); wirft bei ungültigem Pfad.</summary>
        public static string Normalize(string p)
        {
            string full = Path.GetFullPath(p);
            string root = Path.GetPathRoot(full) ?? "";
            return full.Length > root.Length ? full.TrimEnd(Sep, Path.AltDirectorySeparatorChar) : full;
        }

        /// <summary>Langform (\\?\) für Windows-Dateiaufrufe bei langen Pfaden; sonst unverändert.</summary>
        public static string Lp(string p)
        {
            if (Sep != '\\' || p.Length < 240 || p.StartsWith(@"\\?\", StringComparison.Ordinal)) return p;
            return p.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + p.Substring(2) : @"\\?\" + p;
        }

        public static string Combine(string dir, string rel)
        {
            return Path.Combine(dir, rel.Replace('\\', Sep));
        }

        /// <summary>Wie Combine, wirft aber, wenn das Ergebnis nicht unter root liegt (.., Laufwerk, Wurzel).</summary>
        public static string SafeCombineUnder(string root, string rel)
        {
            string r = rel.Replace('\\', Sep);
            if (Path.IsPathRooted(r)) throw new ArgumentException("absoluter Pfad");
            string full = Path.GetFullPath(Path.Combine(root, r));
            if (!IsSameOrInside(full, root)) throw new ArgumentException("Pfad führt aus dem Ordner heraus");
            return full;
        }

        /// <summary>path ist dir oder liegt darunter, Segment für Segment (C:\Daten2 liegt nicht in C:\Daten).</summary>
        public static bool IsSameOrInside(string path, string dir)
        {
            string p = Normalize(path), d = Normalize(dir);
            if (string.Equals(p, d, StringComparison.OrdinalIgnoreCase)) return true;
            if (d[d.Length - 1] != Sep) d += Sep;
            return p.StartsWith(d, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Schlüssel einer Quelle in quellen.txt.</summary>
        public static string Canon(string p) { return Normalize(p); }

        /// <summary>Ordnername einer Quelle unter aktuell: letzter Teil des Pfads, bei einem Laufwerk der Buchstabe.</summary>
        public static string LabelFromPath(string p)
        {
            string n = Normalize(p);
            string name = Path.GetFileName(n);
            if (string.IsNullOrEmpty(name)) name = n.TrimEnd('\\', '/', ':');
            if (name.Length == 0) name = "Quelle";
            foreach (char c in Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':' })) name = name.Replace(c, '_');
            return name;
        }

        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>SHA-256 (Hex) einer Datei; onBytes erhält jede gelesene Blocklänge, cancel bricht mit OperationCanceledException ab.</summary>
        public static string HashFile(string p, Action<long> onBytes, Func<bool> cancel)
        {
            using (var fs = new FileStream(Lp(p), FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536, FileOptions.SequentialScan))
            using (var sha = SHA256.Create())
            {
                var buf = new byte[1024 * 1024];
                int n;
                while (true)
                {
                    if (cancel != null && cancel()) throw new OperationCanceledException();
                    if ((n = fs.Read(buf, 0, buf.Length)) <= 0) break;
                    sha.TransformBlock(buf, 0, n, null, 0);
                    if (onBytes != null) onBytes(n);
                }
                sha.TransformFinalBlock(buf, 0, 0);
                return Hex(sha.Hash);
            }
        }

        /// <summary>Freier Platz für den Benutzer auf dem Laufwerk von p; -1, wenn unbekannt.</summary>
        public static long FreeSpace(string p)
        {
            try { return new DriveInfo(p).AvailableFreeSpace; }
            catch { return -1; }
        }
    }
}
