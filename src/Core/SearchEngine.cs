/*
 * Builds a flat in-memory index of catalog variants, then answers keyword queries and numeric
 * range filters over it. The constructor pairs each series with each of its variants and attaches
 * competitor cross-reference codes to the matching variant. Query lowercases and splits the input,
 * keeps items where every token appears in the model code, an alt code or the per-language text,
 * and ranks them by tier. RangeFilter narrows any item list by parameter bounds. Scores live on
 * the shared SearchItem objects, so each Query overwrites the previous query's scores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Tortebex.Catalog.Core {

    /// <summary>搜索引擎：支持空格、逗号等多关键词、参量区间过滤。</summary>
    public class SearchEngine {
        private List<SearchItem> _items = new List<SearchItem>();

        public SearchEngine(Catalog cat) {
            foreach (var s in cat.series ?? new List<Series>()) {
                foreach (var v in s.variants ?? new List<Variant>()) {
                    _items.Add(new SearchItem { Series = s, Variant = v });
                }
            }

            foreach (var cr in cat.crossRefs ?? new List<CrossRefRow>()) {
                // Only the first variant whose model code matches case-insensitively receives the
                // cross-reference, and rows with no matching variant add nothing.
                var item = _items.FirstOrDefault(x => string.Equals(x.ModelCode, cr.ourModel, StringComparison.OrdinalIgnoreCase));
                if (item != null) {
                    // Stored as "brand model", for example brand ABC and model X1 give "ABC X1";
                    // the 900 tier in Query depends on this space-separated form.
                    item.AltCodes.Add(cr.brand + " " + cr.foreignModel);
                }
            }
        }

        public int Count { get { return _items.Count; } }

        private string LangName(Series s, string lang) {
            return lang == "en" ? (s.nameEn ?? s.nameZh) : (s.nameZh ?? s.nameEn);
        }

        private string LangParamName(ParameterDef p, string lang) {
            return lang == "en" ? (p.nameEn ?? p.nameZh) : (p.nameZh ?? p.nameEn);
        }

        /// <summary>
        /// Text is rebuilt on every Query call for the requested language rather than cached, so
        /// names follow the lang argument.
        /// </summary>
        private string BuildText(SearchItem it, string lang) {
            var parts = new List<string>();
            parts.Add(LangName(it.Series, lang));
            parts.Add(it.Series.code);
            parts.Add(it.Series.keywords ?? "");
            foreach (var kv in it.Variant.@params) {
                // A value whose key has no parameter definition still contributes its raw value
                // below, but no name, keywords or display text.
                var p = it.Series.parameters.FirstOrDefault(x => x.code == kv.Key);
                if (p != null) {
                    parts.Add(LangParamName(p, lang));
                    parts.Add(p.keywords ?? "");
                    // 额外加入显示值（如 1/0 对应的 yes/no）
                    string disp = p.display != null && p.display.ContainsKey(Convert.ToString(kv.Value))
                        ? p.display[Convert.ToString(kv.Value)] : null;
                    if (disp != null) parts.Add(disp);
                }
                parts.Add(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
            }
            foreach (var a in it.AltCodes) parts.Add(a);
            // Lowercased so that Contains in Query matches the already lowercased tokens; space
            // joining also lets a token span two adjacent parts.
            return string.Join(" ", parts).ToLowerInvariant();
        }

        public List<SearchItem> Query(string q, string lang) {
            // Separators cover ASCII and full-width commas and semicolons; Trim then strips edge
            // whitespace such as tabs, which are not separators.
            var tokens = (q ?? "").ToLowerInvariant().Split(new[] { ' ', ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            // A blank or separator-only query returns no items rather than all of them.
            if (tokens.Count == 0) return new List<SearchItem>();

            foreach (var it in _items) {
                var code = it.ModelCode.ToLowerInvariant();
                var alts = it.AltCodes.Select(a => a.ToLowerInvariant()).ToList();
                var text = BuildText(it, lang);
                // Resetting here drops items that matched an earlier query but fail this one from
                // the result at the final filter.
                it.Score = 0;

                // 与：每个 token 至少匹配型号、平替、或参量文本之一
                bool all = tokens.All(t =>
                    code.Contains(t) ||
                    alts.Any(a => a.Contains(t)) ||
                    text.Contains(t));
                if (all) {
                    // Tiers: 1000 for an exact model code, 900 for a token equal to a competitor
                    // model (alt codes are stored as "brand model"), 800 when
                    // every token is inside the model code, 500 when every token is in alt codes
                    // or text, and 100 for a mix where some token is found only in the model code.
                    if (tokens.Any(t => code == t)) it.Score = 1000;
                    else if (tokens.Any(t => alts.Any(a => a.EndsWith(" " + t, StringComparison.Ordinal)))) it.Score = 900;
                    else if (tokens.All(t => code.Contains(t))) it.Score = 800;
                    else if (tokens.All(t => alts.Any(a => a.Contains(t)) || text.Contains(t))) it.Score = 500;
                    else it.Score = 100;
                }
            }

            // Ties within a tier are ordered by model code with the default string comparer.
            return _items.Where(x => x.Score > 0)
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.ModelCode)
                .ToList();
        }

        /// <summary>区间过滤：ranges = paramCode → [min, max]，null 表示不限。</summary>
        public List<SearchItem> RangeFilter(List<SearchItem> items, Dictionary<string, double?[]> ranges) {
            // With no ranges, the same list instance is returned unfiltered.
            if (ranges == null || ranges.Count == 0) return items;
            return items.Where(it => {
                foreach (var r in ranges) {
                    // Each range array must hold at least two entries, since both indexes are read
                    // below.
                    var p = it.Series.parameters.FirstOrDefault(x => x.code == r.Key);
                    // An unknown, non-numeric, missing or unparsable value never excludes an item;
                    // only a parsed number or range value outside a bound does.
                    if (p == null || (p.type != "number" && p.type != "range")) continue;
                    object v;
                    if (!it.Variant.@params.TryGetValue(r.Key, out v)) continue;
                    double num;
                    if (!double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out num)) continue;
                    // Bounds are inclusive: with range [10, null], a value of 10 or 25 passes and
                    // 5 is excluded.
                    if (r.Value[0] != null && num < r.Value[0].Value) return false;
                    if (r.Value[1] != null && num > r.Value[1].Value) return false;
                }
                return true;
            }).ToList();
        }

        /// <summary>
        /// Mutable result record shared between calls; Query writes Score and the constructor fills
        /// AltCodes.
        /// </summary>
        public class SearchItem {
            public Series Series;
            public Variant Variant;
            public string Note;
            public double Score;

            public string ModelCode { get { return Variant.modelCode; } }

            public string SeriesNameZh {
                // When Note is set, both display names append it; otherwise they return the plain
                // series name.
                get { return Note != null ? Series.nameZh + " ← 平替 " + Note : Series.nameZh; }
            }

            public string SeriesNameEn {
                get { return Note != null ? Series.nameEn + " (Alt: " + Note + ")" : Series.nameEn; }
            }

            public string Step { get { return Variant.step; } }

            public List<string> AltCodes = new List<string>();
        }
    }
}
