/*
 * A fresh folder per test with its own settings file (TORSANIA_KONFIG), run lock name, and task
 * folder for the schtasks stand-in, whose folder stubs/ is put on PATH. Run calls Cli.Run as the
 * program does and returns the exit code with everything printed. Tests share environment
 * variables and the console, so they run one after another.
 */
using System;
using System.IO;
using TorsaNia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorsaNia.Tests
{
    internal sealed class Sandbox : IDisposable
    {
        public readonly string Root;
        public string Konfig => Path.Combine(Root, "konfig.txt");

        static Sandbox()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(d, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public Sandbox()
        {
            Root = Path.Combine(Path.GetTempPath(), "torsania-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("TORSANIA_KONFIG", Konfig);
            Environment.SetEnvironmentVariable("TORSANIA_SPERRE", "test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("SCHTASKS_ORDNER", P("aufgaben"));
        }

        /// <summary>Full path of a relative path (with / between segments) in the sandbox.</summary>
        public string P(string rel) => Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar));

        public string Dir(string rel) { Directory.CreateDirectory(P(rel)); return P(rel); }

        public string Write(string rel, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(P(rel)));
            File.WriteAllText(P(rel), text);
            return P(rel);
        }

        public string Read(string rel) => File.ReadAllText(P(rel));

        public (int Code, string Out) Run(params string[] args)
        {
            var saved = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { return (Cli.Run(args), sw.ToString()); }
            finally { Console.SetOut(saved); }
        }

        /// <summary>Saved settings with a source Daten (a.txt, sub/b.txt) and an empty target ziel.</summary>
        public Config Setup()
        {
            Write("Daten/a.txt", "eins");
            Write("Daten/sub/b.txt", "zwei");
            var c = new Config { Sources = { P("Daten") }, Target = Dir("ziel") };
            c.Save(Konfig);
            return c;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
