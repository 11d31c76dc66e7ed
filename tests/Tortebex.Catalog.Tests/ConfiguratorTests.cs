/*
 * Checks Configurator against series read back from built packages, so parameter and rule values
 * arrive in the types the deserializer produces. The tests cover three areas: valid variants and
 * allowed options on the example MB series, each rule operator on a small generated series T, and
 * Resolve, which needs a full selection.
 */
using System.Collections.Generic;
using System.Linq;
using Tortebex.Catalog.Core;
using Xunit;

namespace Tortebex.Catalog.Tests
{
    public class ConfiguratorTests
    {
        [Fact]
        public void Configures_a_series_read_from_disk()
        {
            // MB's rule "bore eq 16 -> mount in [FA]" reaches the configurator as the list type
            // the serializer gives (ArrayList under Mono).
            using (var pkg = Fixture.Example())
            {
                var cfg = new Configurator(pkg.Catalog.series[0]);
                Assert.Equal(10, cfg.ValidVariants().Count);
                Assert.Equal(new object[] { "FA" }, cfg.AllowedOptions(Fixture.Sel("bore", 16))["mount"]);
            }
        }

        /// <summary>
        /// The ten rows are the five b = q rows plus the b = p rows whose a passes the rule. For
        /// example, gt 2 keeps a = 3, 4 and 5, giving 3 + 5 = 8. between [2,4] also gives 8, so
        /// both of its ends count.
        /// </summary>
        [Theory]
        [InlineData("eq", "1", 6)]
        [InlineData("ne", "1", 9)]
        [InlineData("in", "[1,2]", 7)]
        [InlineData("gt", "2", 8)]
        [InlineData("ge", "2", 9)]
        [InlineData("lt", "2", 6)]
        [InlineData("le", "2", 7)]
        [InlineData("between", "[2,4]", 8)]
        public void Each_operator_filters_valid_variants(string op, string value, int valid)
        {
            // a = 1..5 with b = p or q: the rule holds a for b = p, leaving the five q rows free.
            var csv = new List<string> { "code,a,b,step_file" };
            for (int a = 1; a <= 5; a++) { csv.Add("T" + a + "," + a + ",p,t.step"); csv.Add("T" + a + "Q," + a + ",q,t.step"); }
            // The op and value are spliced into the rule's Then clause as raw JSON. Single quotes
            // become double quotes in Fixture.Series.
            using (var pkg = Fixture.Series("{'code':'T','parameters':[{'code':'a','type':'number','values':[1,2,3,4,5]},{'code':'b','type':'enum','values':['p','q']}]," +
                "'rules':[{'If':{'Param':'b','Op':'eq','Value':'p'},'Then':{'Param':'a','Op':'" + op + "','Value':" + value + "}}]}", csv.ToArray()))
                Assert.Equal(valid, new Configurator(pkg.Catalog.series[0]).ValidVariants().Count);
        }

        [Fact]
        public void AllowedOptions_keeps_a_selected_parameter_open_and_narrows_the_others()
        {
            using (var pkg = Fixture.Example())
            {
                var opts = new Configurator(pkg.Catalog.series[0]).AllowedOptions(Fixture.Sel("bore", 16, "mount", "FA"));
                // Bore stays open at all three values even though 16 is selected. Mount narrows to
                // FA and stroke to 25 and 50.
                Assert.Equal(new object[] { 16, 25, 32 }, opts["bore"]);
                Assert.Equal(new object[] { "FA" }, opts["mount"]);
                Assert.Equal(new object[] { 25, 50 }, opts["stroke"]);
            }
        }

        [Fact]
        public void Resolve_needs_every_parameter()
        {
            using (var pkg = Fixture.Example())
            {
                var cfg = new Configurator(pkg.Catalog.series[0]);
                // A selection that lacks mount must give null rather than some partial match.
                Assert.Null(cfg.Resolve(Fixture.Sel("bore", 16, "stroke", 25)));
                Assert.Equal("MB16x25-FA", cfg.Resolve(Fixture.Sel("bore", 16, "stroke", 25, "mount", "FA")).modelCode);
            }
        }
    }
}
