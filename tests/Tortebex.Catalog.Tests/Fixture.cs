using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Tortebex.Catalog.Core;
using Xunit;

// Program.Main reports through the process-wide Environment.ExitCode.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tortebex.Catalog.Tests
{
    /// <summary>Folders and packages made for the tests, built and opened the way the program does.</summary>
    static class Fixture
    {
        public const string Step = "ISO-10303-21;\nDATA;\n#1=MANIFOLD_SOLID_BREP('',#2);\nENDSEC;\n";

        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "tcat_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>The example source folder shipped at cylarel-data/catalog.</summary>
        public static string ExampleDir
        {
            get
            {
                for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                {
                    string c = Path.Combine(d.FullName, "cylarel-data", "catalog");
                    if (Directory.Exists(c)) return c;
                }
                throw new DirectoryNotFoundException("cylarel-data/catalog");
            }
        }

        /// <summary>A copy of the example source folder that a test may change.</summary>
        public static string ExampleCopy()
        {
            string dst = NewDir();
            foreach (string f in Directory.GetFiles(ExampleDir, "*", SearchOption.AllDirectories))
            {
                string t = Path.Combine(dst, f.Substring(ExampleDir.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(t));
                File.Copy(f, t);
            }
            return dst;
        }

        public static OpcPackage BuildFull(string sourceDir)
        {
            string opc = Path.Combine(NewDir(), "t.opc");
            BuildResult r = FullCatalogBuilder.BuildFromSourceDir(sourceDir, opc);
            Assert.True(r.Ok, string.Join("\n", r.Errors));
            return OpcPackage.Open(opc);
        }

        public static OpcPackage Example() { return BuildFull(ExampleDir); }

        /// <summary>
        /// A source folder with one series T from its meta JSON (single quotes stand for double
        /// quotes) and CSV lines, every row sharing one STEP file, built and opened from disk.
        /// </summary>
        public static OpcPackage Series(string seriesJson, params string[] csv)
        {
            string src = NewDir();
            Write(src, "catalog.json", Q("{'schemaVersion':'1.0','catalogName':'T','catalogVersion':'1','categories':[{'code':'C','nameZh':'C','nameEn':'C','series':['T']}]}"));
            Write(src, "series/T.meta.json", Q("{'series':" + seriesJson + "}"));
            Write(src, "csv/T.csv", string.Join("\n", csv));
            Write(src, "step/t.step", Step);
            return BuildFull(src);
        }

        /// <summary>A package zipped by hand from entries, opened from disk.</summary>
        public static OpcPackage Zip(string catalogJson, params string[] entries)
        {
            string opc = Path.Combine(NewDir(), "z.opc");
            using (var z = ZipFile.Open(opc, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(z.CreateEntry("catalog.json").Open(), new UTF8Encoding(false)))
                    w.Write(Q(catalogJson));
                foreach (string e in entries)
                    using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write(Step);
            }
            return OpcPackage.Open(opc);
        }

        public static void Write(string dir, string rel, string text)
        {
            string p = Path.Combine(dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text, new UTF8Encoding(false));
        }

        /// <summary>JSON written with single quotes for readability.</summary>
        public static string Q(string json) { return json.Replace('\'', '"'); }

        public static Dictionary<string, object> Sel(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
    }
}
