/*
 * Tests package reading and checking on packages zipped by hand through Fixture.Zip, so the
 * packages can hold faults a builder would refuse. The areas covered are OpcPackage.Open and its
 * schema-version check, PackageValidator.Validate, ExtractStep, and StepMesh.Parse with Bounds.
 * Catalog wraps one series S in category C. It uses schema version 1.0 unless other version text,
 * or none, is passed in.
 */
using System;
using System.IO;
using System.Linq;
using Tortebex.Catalog.Core;
using Tortebex.Catalog.Viewer3D;
using Xunit;

namespace Tortebex.Catalog.Tests
{
    /// <summary>OpcPackage, PackageValidator and StepMesh.Parse on packages read from disk.</summary>
    public class PackageTests
    {
        const string Params = "'parameters':[{'code':'bore','type':'number','values':[16,25]},{'code':'mount','type':'enum','values':['FA','LB']}]";

        static string Catalog(string series, string version = "'schemaVersion':'1.0',")
        {
            return "{" + version + "'categories':[{'code':'C','series':['S']}],'series':[" + series + "]}";
        }

        [Fact]
        public void Validator_reports_each_kind_of_fault()
        {
            // The second variant lacks mount and repeats code A. The third points at
            // step/gone.step, which is not zipped. Only step/a.step is.
            string variants = "'variants':[{'modelCode':'A','params':{'bore':16,'mount':'FA'},'step':'step/a.step'}," +
                "{'modelCode':'A','params':{'bore':25},'step':'step/a.step'},{'modelCode':'B','params':{'bore':25,'mount':'LB'},'step':'step/gone.step'}]";
            // The rules refer to an unknown parameter size, list XX, which is not a mount value,
            // and twice require mount FA and then forbid FA. Each of those last two rules must be
            // reported separately.
            string rules = "'rules':[{'If':{'Param':'size','Op':'eq','Value':1},'Then':{'Param':'bore','Op':'eq','Value':16}}," +
                "{'If':{'Param':'bore','Op':'eq','Value':16},'Then':{'Param':'mount','Op':'in','Value':['FA','XX']}}," +
                "{'If':{'Param':'mount','Op':'eq','Value':'FA'},'Then':{'Param':'mount','Op':'ne','Value':'FA'}}," +
                "{'If':{'Param':'mount','Op':'eq','Value':'FA'},'Then':{'Param':'mount','Op':'in','Value':['LB']}}]";
            using (var pkg = Fixture.Zip(Catalog("{'code':'S'," + Params + "," + rules + "," + variants + "}"), "step/a.step"))
            {
                var msgs = PackageValidator.Validate(pkg).Select(i => i.Severity + " " + i.Message).ToList();
                Assert.Equal(new[]
                {
                    "ERROR 变体缺少参数: mount", "ERROR STEP 文件缺失", "ERROR 型号编码重复 x2", "ERROR 规则引用了不存在的参数: size",
                    "WARNING 规则值不在参数取值内: XX", "WARNING 规则条件自相矛盾 (If/Then 同一参数互斥)", "WARNING 规则条件自相矛盾 (If/Then 同一参数互斥)"
                }, msgs);
            }
        }

        [Theory]
        [InlineData("", "数据包格式版本不兼容或数据包损坏: (无版本号)")]
        [InlineData("'schemaVersion':'0.9',", "数据包格式版本不兼容或数据包损坏: 0.9")]
        [InlineData("'schemaVersion':'1.1',", "数据包格式版本 1.1 高于软件支持的 1.0, 请升级软件")]
        public void Open_refuses_other_schema_versions(string version, string message)
        {
            // A missing version or 0.9 must be refused as incompatible or damaged. Version 1.1
            // must ask for an upgrade beyond 1.0. Every case throws InvalidDataException.
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Fixture.Zip(Catalog("{'code':'S'}", version))).Message);
        }

        [Fact]
        public void Reads_entries_stored_with_backslashes_and_keeps_extraction_in_its_folder()
        {
            // The entry is stored with a backslash but is looked up as step/a.step, and must still
            // be found.
            using (var pkg = Fixture.Zip(Catalog("{'code':'S'}"), "step\\a.step"))
            {
                string dir = Fixture.NewDir();
                string got = pkg.ExtractStep(new Variant { modelCode = "A1", step = "step/a.step" }, dir);
                Assert.Equal(Fixture.Step, File.ReadAllText(got));
                // A model code holding ../ would place the extracted file outside dir, so it must
                // throw instead.
                Assert.Throws<InvalidDataException>(() => pkg.ExtractStep(new Variant { modelCode = "../A1", step = "step/a.step" }, dir));
            }
        }

        [Fact]
        public void StepMesh_pairs_radii_with_their_points_in_order()
        {
            // Two cylinders are appended to MB16.step: radius 2.5 with points at z 90 and z 70,
            // and radius 5 with points at z 0 and z 10. The expected spans list the lower z first,
            // so the 2.5 cylinder gives 70 to 90.
            var cyls = StepMesh.Parse(File.ReadAllText(Path.Combine(Fixture.ExampleDir, "step", "MB16.step")) +
                "#20=CYLINDRICAL_SURFACE('',#21,2.5);\n#21=CARTESIAN_POINT('',(4,0,90));\n#22=CARTESIAN_POINT('',(4,0,70));\n" +
                "#23=CYLINDRICAL_SURFACE('',#24,5.);\n#24=CARTESIAN_POINT('',(30.,0.,0.));\n#25=CARTESIAN_POINT('',(30.,0.,10.));\n");
            Assert.Equal(new[] { 11.0, 10.0, 11.0, 3.2, 2.5, 5 }, cyls.Select(c => c.R));
            Assert.Equal(new[] { -8.0, 0, 60, 68, 70, 0 }, cyls.Select(c => c.Z0));
            Assert.Equal(new[] { 0.0, 60, 68, 100, 90, 10 }, cyls.Select(c => c.Z1));
            Assert.Equal(4.0, cyls[4].X);
            double cx, cy, cz, r, h;
            StepMesh.Bounds(cyls, out cx, out cy, out cz, out r, out h);
            // h = 100 − (−8) = 108 and cz = 46 is the midpoint. cx = 12 with r = 23 fits an x span
            // from −11 to 35, where 35 is the radius-5 cylinder at x 30 plus its radius.
            Assert.Equal(new[] { 12.0, 0, 46, 23, 108 }, new[] { cx, cy, cz, r, h });
        }
    }
}
