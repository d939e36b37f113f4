/*
 * The SHA-256 checklist of a backup, kept as a UTF-8 text file people can read: a few key=value
 * lines about the run, one "quelle=" line per source folder and one "datei=" line per file
 * (hash, size, modification ticks and path, separated by tabs). The last line "ende=" holds the
 * SHA-256 of everything above it, so a file cut short or damaged is recognised and passed over.
 * Write goes through a temporary file that is moved into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TorsaNia
{
    /// <summary>Prüfliste eines Laufs (pruefliste_&lt;Lauf&gt;.txt).</summary>
    public sealed class Manifest
    {
        public string Run = "";
        public string CreatedUtc = "";
        /// <summary>"complete" oder "aborted".</summary>
        public string Status = "";
        /// <summary>Segmentname unter aktuell → Quellordner.</summary>
        public List<KeyValuePair<string, string>> Sources = new List<KeyValuePair<string, string>>();
        public Dictionary<string, ManifestEntry> Entries = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private static string Sum(string body)
        {
            using (var sha = SHA256.Create()) return PathUtil.Hex(sha.ComputeHash(Utf8.GetBytes(body)));
        }

        public void Write(string path)
        {
            var sb = new StringBuilder();
            sb.Append("# " + AppInfo.Name + " - SHA-256-Prüfliste. Bitte nicht von Hand ändern.\r\n");
            sb.Append("lauf=" + Run + "\r\n");
            sb.Append("erstellt=" + CreatedUtc + "\r\n");
            sb.Append("status=" + Status + "\r\n");
            foreach (var s in Sources) sb.Append("quelle=" + s.Key + "\t" + s.Value + "\r\n");
            foreach (var e in Entries.Values.OrderBy(x => x.Path, StringComparer.OrdinalIgnoreCase))
                sb.Append("datei=" + e.Hash + "\t" + e.Size.ToString(CultureInfo.InvariantCulture) + "\t" + e.MtimeTicks.ToString(CultureInfo.InvariantCulture) + "\t" + e.Path + "\r\n");
            string body = sb.ToString();

            Fs.EnsureParent(path);
            string tmp = path + ".neu";
            File.WriteAllText(PathUtil.Lp(tmp), body + "ende=" + Sum(body) + "\r\n", Utf8);
            if (Fs.FileExists(path)) File.Replace(PathUtil.Lp(tmp), PathUtil.Lp(path), null);
            else File.Move(PathUtil.Lp(tmp), PathUtil.Lp(path));
        }

        /// <summary>Liest eine Prüfliste; null, wenn sie unvollständig oder beschädigt ist.</summary>
        private static Manifest Read(string path)
        {
            string text = File.ReadAllText(PathUtil.Lp(path), Utf8);
            int end = text.LastIndexOf("\r\nende=", StringComparison.Ordinal);
            if (end < 0) return null;
            string body = text.Substring(0, end + 2);
            if (text.Substring(end + 7).Trim() != Sum(body)) return null;

            var m = new Manifest();
            foreach (string line in body.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string k = line.Substring(0, eq), v = line.Substring(eq + 1);
                switch (k)
                {
                    case "lauf": m.Run = v; break;
                    case "erstellt": m.CreatedUtc = v; break;
                    case "status": m.Status = v; break;
                    case "quelle":
                        {
                            string[] q = v.Split(new[] { '\t' }, 2);
                            m.Sources.Add(new KeyValuePair<string, string>(q[0], q.Length > 1 ? q[1] : ""));
                            break;
                        }
                    case "datei":
                        {
                            string[] f = v.Split(new[] { '\t' }, 4);
                            var e = new ManifestEntry
                            {
                                Hash = f[0],
                                Size = long.Parse(f[1], NumberStyles.None, CultureInfo.InvariantCulture),
                                MtimeTicks = long.Parse(f[2], NumberStyles.None, CultureInfo.InvariantCulture),
                                Path = f[3],
                            };
                            m.Entries[e.Path] = e;
                            break;
                        }
                }
            }
            return m;
        }

        /// <summary>Die Prüflisten im Ziel, neueste zuerst (der Name trägt die Zeit des Laufs).</summary>
        public static List<string> ListFiles(Layout l)
        {
            if (!Fs.DirExists(l.Manifests)) return new List<string>();
            return Directory.GetFiles(PathUtil.Lp(l.Manifests), "pruefliste_*.txt")
                .OrderByDescending(p => Path.GetFileName(p), StringComparer.Ordinal).ToList();
        }

        /// <summary>Die neueste vollständige Prüfliste oder null; invalid zählt die übergangenen beschädigten.</summary>
        public static Manifest LoadLatest(Layout l, out int invalid)
        {
            invalid = 0;
            foreach (string p in ListFiles(l))
            {
                Manifest m = null;
                try { m = Read(p); } catch { }
                if (m != null) return m;
                invalid++;
            }
            return null;
        }
    }
}
