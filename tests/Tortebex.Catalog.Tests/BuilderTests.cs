/*
 * Exercises catalogue building from source folders. The first test copies the example source
 * through Fixture.ExampleCopy, then breaks one file by deleting it, editing it or appending to it.
 * It expects FullCatalogBuilder.BuildFromSourceDir to return a failed result that carries the
 * given error and to leave no package behind. Because each case works on its own copy, the shared
 * example folder is never changed. The other tests build with a crossref file that has no note
 * column, and run OpcBuilder.AutoDetectParameters on MB.csv.
 */
using System.IO;
using System.Linq;
using Tortebex.Catalog.Core;
using Xunit;

namespace Tortebex.Catalog.Tests
{
    public class BuilderTests
    {
        [Theory]
        [InlineData("series/KC.meta.json", "", "系列配置缺失")]
        [InlineData("csv/KC.csv", "", "CSV 缺失")]
        [InlineData("crossref.csv", "ACME,X1,MB99x25-FA,", "crossref.csv: 我方型号不存在 MB99x25-FA (ACME X1)")]
        [InlineData("series/KC.meta.json", "'min': 10,|'min': 300,", "[KC] 参数 stroke range 域非法 (min/max)")]
        [InlineData("parametric-vectors.json", "{|{{", "parametric-vectors.json 解析失败")]
        public void BuildFromSourceDir_fails_on_broken_sources(string file, string change, string error)
        {
            string src = Fixture.ExampleCopy();
            string path = Path.Combine(src, file);
            // The change string chooses the edit. Empty deletes the file. "old|new" replaces old
            // with new, after Q turns single quotes into double ones; for example, the "min" of 10
            // in KC.meta.json becomes 300. Any other text is appended as one more line.
            if (change.Length == 0) File.Delete(path);
            else if (change.Contains("|")) File.WriteAllText(path, File.ReadAllText(path).Replace(Fixture.Q(change.Split('|')[0]), Fixture.Q(change.Split('|')[1])));
            else File.AppendAllText(path, change + "\n");
            string opc = Path.Combine(Fixture.NewDir(), "t.opc");
            BuildResult r = FullCatalogBuilder.BuildFromSourceDir(src, opc);
            Assert.False(r.Ok);
            Assert.Contains(r.Errors, e => e.Contains(error));
            // A failed build must not leave a package at the output path.
            Assert.False(File.Exists(opc));
        }

        [Fact]
        public void BuildFromSourceDir_reads_a_crossref_without_the_note_column()
        {
            string src = Fixture.ExampleCopy();
            // The header and row have only three columns. The expected string ends in a space
            // because each entry's note must come back empty.
            File.WriteAllText(Path.Combine(src, "crossref.csv"), "brand,foreign_model,our_model\nACME,AC-CY16-25F,MB16x25-FA\n");
            using (var pkg = Fixture.BuildFull(src))
                Assert.Equal("ACME AC-CY16-25F MB16x25-FA ", string.Join(" ", pkg.Catalog.crossRefs.Select(c => c.brand + " " + c.foreignModel + " " + c.ourModel + " " + c.note)));
        }

        [Fact]
        public void AutoDetectParameters_tells_number_from_enum_columns()
        {
            var defs = OpcBuilder.AutoDetectParameters(Path.Combine(Fixture.ExampleDir, "csv", "MB.csv"));
            Assert.Equal(new[] { "bore", "stroke", "mount" }, defs.Select(d => d.code));
            Assert.Equal(new[] { "number", "number", "enum" }, defs.Select(d => d.type));
            // Number columns are expected to carry double values such as 16.0, while enum values
            // stay strings.
            Assert.Equal(new object[] { 16.0, 25.0, 32.0 }, defs[0].values);
            Assert.Equal(new object[] { "FA", "LB" }, defs[2].values);
        }
    }
}
