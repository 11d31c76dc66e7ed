/*
 * Runs the --build and --buildfull jobs through Program.Main with the arguments a user would type.
 * Each test then checks three things: the exit code, the build.log found beside the output path,
 * and the package reopened with OpcPackage. Program.Main reports only through the process-wide
 * Environment.ExitCode. So the constructor, Dispose and the local Main helper each reset it to 0,
 * which keeps a result from an earlier run from being read as this one. Build writes a one-series
 * source folder whose CSV rows all name step/a.step. It returns the argument list, whose index 3
 * is the output package path.
 */
using System;
using System.IO;
using System.Linq;
using Tortebex.Catalog.App;
using Tortebex.Catalog.Core;
using Xunit;

namespace Tortebex.Catalog.Tests
{
    /// <summary>The command-line jobs, run through Program.Main as a user starts them.</summary>
    public class CommandLineTests : IDisposable
    {
        public CommandLineTests() { Environment.ExitCode = 0; }
        public void Dispose() { Environment.ExitCode = 0; }

        /// <summary>
        /// Returns the exit code the run left behind. The tests expect 0 for success and 1 for a
        /// failed build.
        /// </summary>
        static int Main(params string[] args)
        {
            Environment.ExitCode = 0;
            Program.Main(args);
            return Environment.ExitCode;
        }

        /// <summary>
        /// The log is looked for in the output package's folder. That is where these tests expect
        /// it even after a failure, when no package exists.
        /// </summary>
        static string Log(string opc) { return File.ReadAllText(Path.Combine(Path.GetDirectoryName(opc), "build.log")); }

        static string[] Build(string csv)
        {
            string dir = Fixture.NewDir();
            Fixture.Write(dir, "p.csv", csv);
            Fixture.Write(dir, "step/a.step", Fixture.Step);
            return new[] { "--build", Path.Combine(dir, "p.csv"), Path.Combine(dir, "step"), Path.Combine(dir, "x.opc"), "--series", "X" };
        }

        [Fact]
        public void Build_packs_csv_variants_sharing_one_step_file()
        {
            string[] args = Build("code,bore,mount,step_file\nX16-FA,16,FA,a.step\nX25-LB,25,LB,a.step\n");
            Assert.Equal(0, Main(args));
            // Stripping a leading byte-order mark lets StartsWith match whether or not the log
            // begins with one.
            Assert.StartsWith("BUILD OK", Log(args[3]).TrimStart('\uFEFF'));
            Assert.Contains("变体数: 2", Log(args[3]));
            using (var pkg = OpcPackage.Open(args[3]))
            {
                Series s = pkg.Catalog.series.Single();
                Assert.Equal("X", s.code);
                // Both rows share a.step. The variants must keep CSV order, and the second one's
                // STEP must be present as an asset.
                Assert.Equal(new[] { "X16-FA", "X25-LB" }, s.variants.Select(v => v.modelCode));
                Assert.Equal(16.0, Convert.ToDouble(s.variants[0].@params["bore"]));
                Assert.True(pkg.HasAsset(s.variants[1].step));
            }
        }

        [Fact]
        public void Build_fails_on_a_row_whose_step_is_missing()
        {
            // The second row names gone.step, which is not in the step folder. The whole build
            // must fail with exit code 1, with the log naming that file and no package written.
            string[] args = Build("code,bore,step_file\nX16,16,a.step\nX25,25,gone.step\n");
            Assert.Equal(1, Main(args));
            Assert.StartsWith("BUILD FAILED", Log(args[3]).TrimStart('\uFEFF'));
            Assert.Contains("STEP 文件缺失: gone.step", Log(args[3]));
            Assert.False(File.Exists(args[3]));
        }

        [Fact]
        public void Build_writes_a_bare_output_name_into_the_current_folder()
        {
            string[] args = Build("code,bore,step_file\nX16,16,a.step\n");
            string dir = Path.GetDirectoryName(args[3]), cwd = Environment.CurrentDirectory;
            // A bare file name replaces the output path. The working folder is switched to the
            // temp folder and restored in finally, so later tests do not run there. Both the
            // package and its log must land in that folder.
            args[3] = "x.opc";
            try { Environment.CurrentDirectory = dir; Assert.Equal(0, Main(args)); }
            finally { Environment.CurrentDirectory = cwd; }
            Assert.StartsWith("BUILD OK", Log(Path.Combine(dir, "x.opc")).TrimStart('\uFEFF'));
            Assert.True(File.Exists(Path.Combine(dir, "x.opc")));
        }

        [Fact]
        public void BuildFull_packs_the_example_catalogue()
        {
            string opc = Path.Combine(Fixture.NewDir(), "cat.opc");
            Assert.Equal(0, Main("--buildfull", Fixture.ExampleDir, opc));
            Assert.Contains("校验: 0 错误", Log(opc));
            using (var pkg = OpcPackage.Open(opc))
            {
                // The example catalogue must give MB with 10 variants, then KC with 8, in that
                // order, plus 3 crossref rows.
                Assert.Equal(new[] { "MB", "KC" }, pkg.Catalog.series.Select(s => s.code));
                Assert.Equal(new[] { 10, 8 }, pkg.Catalog.series.Select(s => s.variants.Count));
                Assert.Equal(3, pkg.Catalog.crossRefs.Count);
                Assert.True(pkg.HasAsset("parametric-vectors.json"));
                var atts = pkg.Catalog.series[0].attachments;
                // Attachments must come in this order, with the dimDrawing tied to model
                // MB16x25-FA and every path stored as an asset.
                Assert.Equal(new[] { "datasheet", "dimDrawing", "manual" }, atts.Select(a => a.kind));
                Assert.Equal("MB16x25-FA", atts[1].model);
                Assert.All(atts, a => Assert.True(pkg.HasAsset(a.path), a.path));
            }
        }

        [Fact]
        public void BuildFull_gate_refuses_a_code_the_template_does_not_render()
        {
            string src = Fixture.ExampleCopy();
            string csv = Path.Combine(src, "csv", "KC.csv");
            // Renaming KC20-050F to KC20-50F in the CSV makes the gate's re-render of the code
            // from the KC template disagree with the row. The build must stop with exit code 1,
            // the log must show both codes, and no package may be written.
            File.WriteAllText(csv, File.ReadAllText(csv).Replace("KC20-050F,", "KC20-50F,"));
            string opc = Path.Combine(Fixture.NewDir(), "cat.opc");
            Assert.Equal(1, Main("--buildfull", src, opc));
            Assert.Contains("BUILDFULL FAILED", Log(opc));
            Assert.Contains("[KC] 对拍门禁失败: KC20-50F 模板重生成=KC20-050F", Log(opc));
            Assert.False(File.Exists(opc));
        }
    }
}
