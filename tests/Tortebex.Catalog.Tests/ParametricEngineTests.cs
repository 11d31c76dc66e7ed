/*
 * Tests ParametricEngine on four tasks. RenderCode fills a model-code template from a selection.
 * DomainValid checks a value against a range parameter. Generate turns a KC selection into a
 * standard code, a non-standard code or an error tag. NearestStandard picks the closest valid KC
 * variant.
 */
using System.Linq;
using Tortebex.Catalog.Core;
using Xunit;

namespace Tortebex.Catalog.Tests
{
    public class ParametricEngineTests
    {
        [Fact]
        public void RenderCode_pads_and_fails_on_unknown_field_or_open_brace()
        {
            var p = Fixture.Sel("bore", 20.0, "stroke", 5);
            // A bore of 20.0 renders as 20. The 3 in {stroke:3} pads 5 to 005, and pad2 pads it to
            // 05. An unknown field such as magnet, or an unclosed brace, gives null.
            Assert.Equal("KC20-005", ParametricEngine.RenderCode("KC{bore}-{stroke:3}", p));
            Assert.Equal("KC20-05", ParametricEngine.RenderCode("KC{bore}-{stroke:pad2}", p));
            Assert.Null(ParametricEngine.RenderCode("KC{bore}{magnet}", p));
            Assert.Null(ParametricEngine.RenderCode("KC{bore", p));
        }

        [Fact]
        public void DomainValid_checks_range_bounds_and_step_from_min()
        {
            // Steps count from min 12, so the valid values are 12, 17, 22, up to 37. The string
            // "37" passes, while 15 is off-step, 7 is below the range and 42 is above it.
            var d = new ParameterDef { code = "s", type = "range", min = 12, max = 40, step = 5 };
            Assert.True(ParametricEngine.DomainValid(d, 12));
            Assert.True(ParametricEngine.DomainValid(d, "37"));
            Assert.False(ParametricEngine.DomainValid(d, 15));
            Assert.False(ParametricEngine.DomainValid(d, 7));
            Assert.False(ParametricEngine.DomainValid(d, 42));
        }

        [Fact]
        public void Generate_gives_standard_and_non_standard_codes_or_the_error()
        {
            using (var pkg = Fixture.Example())
            {
                Series kc = pkg.Catalog.series.Single(s => s.code == "KC");
                var cfg = new Configurator(kc);
                // This selection matches a catalogue variant, so the result is standard and
                // carries that variant.
                var std = ParametricEngine.Generate(kc, cfg, Fixture.Sel("bore", 20, "stroke", 50, "mount", "F"));
                Assert.True(std.IsStandard);
                Assert.Equal("KC20-050F", std.Variant.modelCode);
                var sel = Fixture.Sel("bore", 32, "stroke", 65, "mount", "L");
                var non = ParametricEngine.Generate(kc, cfg, sel);
                sel.Clear(); // the window clears its selection on the next series; the result keeps its own
                // The result keeps stroke 65 after the caller's dictionary is cleared.
                Assert.Equal(65, non.Params["stroke"]);
                Assert.Equal("KC32-065L", non.ModelCode);
                Assert.False(non.IsStandard);
                Assert.Null(non.Error);
                // Each error tag is expected for one kind of bad selection: param for the unknown
                // parameter magnet, domain for stroke 67, and rule for bore 20 with stroke 150.
                Assert.Equal("param", ParametricEngine.Generate(kc, cfg, Fixture.Sel("bore", 32, "stroke", 65, "magnet", "L")).Error);
                Assert.Equal("domain", ParametricEngine.Generate(kc, cfg, Fixture.Sel("bore", 32, "stroke", 67, "mount", "L")).Error);
                Assert.Equal("rule", ParametricEngine.Generate(kc, cfg, Fixture.Sel("bore", 20, "stroke", 150, "mount", "F")).Error);
            }
        }

        [Fact]
        public void NearestStandard_takes_the_closest_valid_variant_and_breaks_ties_by_code()
        {
            using (var pkg = Fixture.Example())
            {
                Series kc = pkg.Catalog.series.Single(s => s.code == "KC");
                var cfg = new Configurator(kc);
                // Stroke 85 picks KC32-100L because it is 15 away, against 35 for the 50 variant.
                // Stroke 75 is 25 from both, and the code order puts KC32-050L first. A
                // non-numeric stroke still yields a variant.
                Assert.Equal("KC32-100L", ParametricEngine.NearestStandard(kc, cfg, Fixture.Sel("bore", 32, "stroke", 85, "mount", "L")).modelCode);
                Assert.Equal("KC32-050L", ParametricEngine.NearestStandard(kc, cfg, Fixture.Sel("bore", 32, "stroke", 75, "mount", "L")).modelCode);
                Assert.Equal("KC20-050F", ParametricEngine.NearestStandard(kc, cfg, Fixture.Sel("bore", 20, "stroke", "abc", "mount", "F")).modelCode);
            }
        }
    }
}
