/*
 * Answers questions about one series from a partial selection of parameter values. CondMatches
 * evaluates a single rule condition against a parameter dictionary. The rule checks and
 * AllowedOptions build on it to judge full variants, partial selections and each candidate value.
 * Resolve returns a matching variant once every parameter has a value. Values are compared as
 * invariant-culture strings, ignoring case, so 5.0, "5" and 5 are treated as equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Tortebex.Catalog.Core
{
    /// <summary>选参器: 点派生树, 提供可选集, 自动收敛, 唯一约束。</summary>
    public class Configurator
    {
        private readonly List<Variant> _all;
        public Series Series { get; private set; }

        public Configurator(Series s)
        {
            Series = s;
            // Holds the series' own list reference, not a copy. A series with no list gets a fresh
            // empty one, and later assignments to Series.variants are not seen here.
            _all = s.variants ?? new List<Variant>();
        }

        public bool IsParametric { get { return ParametricEngine.IsParametric(Series); } }

        /// <summary>
        /// Null becomes the empty string. A double 5.0 formats as "5", which is why Eq matches it
        /// against the text "5".
        /// </summary>
        static string S(object o) { return o != null ? Convert.ToString(o, CultureInfo.InvariantCulture) : ""; }
        static bool Eq(object a, object b) { return string.Equals(S(a), S(b), StringComparison.OrdinalIgnoreCase); }
        static double D(object o) { return Convert.ToDouble(o, CultureInfo.InvariantCulture); }
        /// <summary>A list rule value as an array, whether the serializer gave object[] or, as
        /// Mono's does, an ArrayList; null for a single value.</summary>
        public static object[] ValueList(object v) { var l = v as System.Collections.IList; return l == null ? null : l.Cast<object>().ToArray(); }

        /// <summary>
        /// A null condition always matches. A parameter that is absent from p fails every operator,
        /// including "ne". Unknown operators also return false.
        /// </summary>
        public bool CondMatches(RuleCond c, Dictionary<string, object> p)
        {
            if (c == null) return true;
            object val;
            if (!p.TryGetValue(c.Param, out val)) return false;
            switch (c.Op)
            {
                case "eq": return Eq(val, c.Value);
                case "ne": return !Eq(val, c.Value);
                case "in":
                    {
                        var arr = ValueList(c.Value);
                        return arr != null && arr.Any(x => Eq(val, x));
                    }
                case "gt": return D(val) > D(c.Value);
                case "ge": return D(val) >= D(c.Value);
                case "lt": return D(val) < D(c.Value);
                case "le": return D(val) <= D(c.Value);
                case "between":
                    {
                        var arr = ValueList(c.Value);
                        // Both bounds are inclusive: with [10, 20], a value of 20 matches. A list
                        // with any other length never matches.
                        return arr != null && arr.Length == 2 && D(val) >= D(arr[0]) && D(val) <= D(arr[1]);
                    }
            }
            return false;
        }

        /// <summary>
        /// Each rule is an implication: it is violated only when If holds and Then fails. A null If
        /// applies to every variant, and a null Then is never violated.
        /// </summary>
        public bool RuleViolated(Variant v)
        {
            foreach (var r in Series.rules ?? Enumerable.Empty<Rule>())
                if (CondMatches(r.If, v.@params) && !CondMatches(r.Then, v.@params))
                    return true;
            return false;
        }

        /// <summary>
        /// A rule is skipped while its Then parameter is still unchosen, so a half-filled selection
        /// is rejected only by conflicts already present. Unlike RuleViolated, it reads
        /// r.Then.Param directly.
        /// </summary>
        public bool RuleViolatedPartial(Dictionary<string, object> p)
        {
            foreach (var r in Series.rules ?? Enumerable.Empty<Rule>())
                if (CondMatches(r.If, p) && p.ContainsKey(r.Then.Param) && !CondMatches(r.Then, p))
                    return true;
            return false;
        }

        /// <summary>
        /// Rules are re-evaluated over every variant on each call; nothing is cached.
        /// </summary>
        public List<Variant> ValidVariants()
        {
            return _all.Where(v => !RuleViolated(v)).ToList();
        }

        /// <summary>
        /// Every selected key must exist in the variant and compare equal, so an empty selection
        /// matches any variant.
        /// </summary>
        public bool Matches(Variant v, Dictionary<string, object> sel)
        {
            foreach (var kv in sel)
            {
                object va;
                if (!v.@params.TryGetValue(kv.Key, out va) || !Eq(va, kv.Value)) return false;
            }
            return true;
        }

        /// <summary>给定已选参数, 返回每个参数当前可选的取值(前向传播)。range 参数返回可选网格值(含当前值)。</summary>
        public Dictionary<string, List<object>> AllowedOptions(Dictionary<string, object> sel)
        {
            var res = new Dictionary<string, List<object>>();
            foreach (var p in Series.parameters ?? new List<ParameterDef>())
            {
                List<object> candidates;
                // Range parameters offer their grid values, falling back to the plain value list.
                if (p.type == "range")
                    candidates = p.gridValues ?? p.values ?? new List<object>();
                else
                    candidates = p.values ?? new List<object>();
                // The parameter's own current choice is dropped, so its alternatives are judged
                // only against the other choices.
                var others = sel.Where(kv => kv.Key != p.code)
                                .ToDictionary(kv => kv.Key, kv => kv.Value);
                var opts = new List<object>();
                foreach (var v in candidates)
                {
                    var m = new Dictionary<string, object>(others);
                    m[p.code] = v;
                    // A null result from ValidatePartial counts as acceptance of the candidate.
                    if (ParametricEngine.ValidatePartial(Series, m) == null)
                        opts.Add(v);
                }
                // A typed range value that lies off the grid is still listed when DomainValid
                // accepts it, so the current choice stays selectable.
                if (p.type == "range" && sel.ContainsKey(p.code)
                    && !opts.Any(x => Eq(x, sel[p.code]))
                    && ParametricEngine.DomainValid(p, sel[p.code]))
                    opts.Add(sel[p.code]);
                res[p.code] = opts;
            }
            return res;
        }

        public Variant Resolve(Dictionary<string, object> sel)
        {
            // Only the count is compared, not the keys. With 3 parameters and 2 chosen, the result
            // is null without any matching.
            if (sel.Count < (Series.parameters?.Count ?? 0)) return null;
            return ValidVariants().FirstOrDefault(v => Matches(v, sel));
        }
    }
}
