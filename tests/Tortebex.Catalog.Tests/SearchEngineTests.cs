/*
 * Checks the catalog search engine on fixture packages: free-text queries over code fragments,
 * keywords, display names and competitor cross-references, exact-before-partial ranking, and
 * numeric range filtering. Each test wraps a package's Catalog in a SearchEngine and compares the
 * returned model codes in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tortebex.Catalog.Core;
using Xunit;

namespace Tortebex.Catalog.Tests
{
    public class SearchEngineTests
    {
        /// <summary>
        /// Keeps the result order, so every assertion built on it also checks ranking.
        /// </summary>
        static string[] Codes(List<SearchEngine.SearchItem> items) { return items.Select(x => x.ModelCode).ToArray(); }

        [Fact]
        public void Finds_code_fragments_keywords_display_names_and_competitor_models()
        {
            using (var pkg = Fixture.Example())
            {
                var se = new SearchEngine(pkg.Catalog);
                Assert.Equal(new[] { "MB32x50-FA", "MB32x50-LB" }, Codes(se.Query("32x50", "zh")));
                Assert.Equal(10, se.Query("xingcheng", "zh").Count);
                // KC32-050F exists in this catalog yet is absent here, so the second term narrows
                // the hits rather than widening them.
                Assert.Equal(new[] { "KC20-050L", "KC20-100L", "KC32-050L", "KC32-100L" }, Codes(se.Query("kc 脚座", "zh")));
                Assert.Equal(new[] { "KC32-050L" }, Codes(se.Query("BR-KC32-50L", "en")));
            }
        }

        [Fact]
        public void Exact_code_ranks_before_partial_matches()
        {
            // T1 must not appear for "t2", and the lower-case query still matches the upper-case
            // codes.
            var csv = new[] { "code,a,step_file", "T2Q,2,t.step", "T2,2,t.step", "T1,1,t.step" };
            using (var pkg = Fixture.Series("{'code':'T','parameters':[{'code':'a','type':'number','values':[1,2]}]}", csv))
                Assert.Equal(new[] { "T2", "T2Q" }, Codes(new SearchEngine(pkg.Catalog).Query("t2", "zh")));
            string src = Fixture.ExampleCopy();
            // The appended rows map one competitor code to MB32x50-LB and a longer one to
            // MB32x50-FA, so the shorter code matches LB exactly and FA only as a prefix.
            File.AppendAllText(Path.Combine(src, "crossref.csv"), "ACME,AC-CY32-50,MB32x50-LB,\nACME,AC-CY32-50F,MB32x50-FA,\n");
            using (var pkg = Fixture.BuildFull(src))
            {
                var se = new SearchEngine(pkg.Catalog);
                Assert.Equal(new[] { "MB32x50-LB", "MB32x50-FA" }, Codes(se.Query("AC-CY32-50", "zh")));
                // Putting the brand name before the code still leaves the exact cross-reference
                // first.
                Assert.Equal("MB32x50-LB", se.Query("ACME AC-CY32-50", "zh")[0].ModelCode);
            }
        }

        [Fact]
        public void RangeFilter_keeps_numbers_within_inclusive_bounds()
        {
            using (var pkg = Fixture.Example())
            {
                var se = new SearchEngine(pkg.Catalog);
                var mb = se.Query("MB", "zh");
                var bores = se.RangeFilter(mb, new Dictionary<string, double?[]> { { "bore", new double?[] { 16, 25 } } })
                    .Select(x => Convert.ToInt32(x.Variant.@params["bore"])).Distinct().OrderBy(b => b);
                Assert.Equal(new[] { 16, 25 }, bores);
                // A null bound leaves that side open, so an upper bound of 16 keeps only the two
                // bore-16 variants.
                Assert.Equal(new[] { "MB16x25-FA", "MB16x50-FA" }, Codes(se.RangeFilter(mb, new Dictionary<string, double?[]> { { "bore", new double?[] { null, 16 } } })));
                // stroke is a range parameter in the parametric series
                Assert.Equal(new[] { "KC32-050F", "KC32-050L" }, Codes(se.RangeFilter(se.Query("KC32", "zh"), new Dictionary<string, double?[]> { { "stroke", new double?[] { null, 50 } } })));
            }
        }
    }
}
