/*
 * Checks a loaded package and returns every issue found, rather than throwing. A missing catalog
 * or an empty series list stops the check with a single ERROR. Otherwise, each series is checked
 * for STEP and attachment assets, missing variant parameters, duplicate model codes, rules naming
 * unknown parameters or values, and contradictory If/Then pairs. Missing STEP files, missing
 * parameters, duplicate codes and unknown parameters are ERRORs. Unknown rule values,
 * contradictory rules and missing attachments are WARNINGs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Tortebex.Catalog.Core
{
    public class ValidationIssue
    {
        /// <summary>
        /// Set to either "ERROR" or "WARNING".
        /// </summary>
        public string Severity; // ERROR|WARNING
        public string Message;
        public string Target;
    }

    /// <summary>包完整性校验: STEP 缺失 / 参数缺失 / 编码重复 / 规则与参数不匹配(完整性校验)。</summary>
    public static class PackageValidator
    {
        static string S(object o) { return o != null ? Convert.ToString(o, CultureInfo.InvariantCulture) : ""; }

        public static List<ValidationIssue> Validate(OpcPackage pkg)
        {
            var issues = new List<ValidationIssue>();
            var cat = pkg.Catalog;
            if (cat == null) { issues.Add(new ValidationIssue { Severity = "ERROR", Message = "catalog.json 缺失" }); return issues; }
            if (cat.series == null || cat.series.Count == 0) { issues.Add(new ValidationIssue { Severity = "ERROR", Message = "无系列数据" }); return issues; }

            foreach (var s in cat.series)
            {
                foreach (var v in s.variants ?? new List<Variant>())
                {
                    if (!pkg.HasAsset(v.step))
                        issues.Add(new ValidationIssue { Severity = "ERROR", Message = "STEP 文件缺失", Target = s.code + " / " + v.modelCode + " -> " + v.step });
                    // Only absent parameters are reported; extra keys in a variant pass.
                    var missing = (s.parameters ?? new List<ParameterDef>()).Where(p => !v.@params.ContainsKey(p.code)).Select(p => p.code).ToList();
                    if (missing.Count > 0)
                        issues.Add(new ValidationIssue { Severity = "ERROR", Message = "变体缺少参数: " + string.Join(",", missing), Target = s.code + " / " + v.modelCode });
                }
                // duplicates
                var dups = (s.variants ?? new List<Variant>()).GroupBy(v => v.modelCode).Where(g => g.Count() > 1).ToList();
                foreach (var d in dups)
                    issues.Add(new ValidationIssue { Severity = "ERROR", Message = "型号编码重复 x" + d.Count(), Target = s.code + " / " + d.Key });
                // rules reference existing params & values sanity
                foreach (var r in s.rules ?? new List<Rule>())
                {
                    CheckCond(r.If, s, issues, s.code); CheckCond(r.Then, s, issues, s.code);
                    // Only pairs on the same parameter are tested for contradiction.
                    if (r.If != null && r.Then != null && r.If.Param == r.Then.Param && CondAlwaysFalse(r.If, r.Then))
                        issues.Add(new ValidationIssue { Severity = "WARNING", Message = "规则条件自相矛盾 (If/Then 同一参数互斥)", Target = s.code + " / " + r.If.Param });
                }
                // attachments referenced resources
                foreach (var a in s.attachments ?? new List<Attachment>())
                    if (!pkg.HasAsset(a.path)) issues.Add(new ValidationIssue { Severity = "WARNING", Message = "附件缺失 (" + a.kind + " " + a.lang + ")", Target = a.path });
            }
            return issues;
        }

        static void CheckCond(RuleCond c, Series s, List<ValidationIssue> issues, string seriesCode)
        {
            if (c == null) return;
            var p = (s.parameters ?? new List<ParameterDef>()).FirstOrDefault(x => x.code == c.Param);
            if (p == null)
            {
                issues.Add(new ValidationIssue { Severity = "ERROR", Message = "规则引用了不存在的参数: " + c.Param, Target = seriesCode });
                return;
            }
            // Only list values ("in", "between") are checked against the declared values, so the
            // two bounds of a "between" are also expected to appear in that list. Single eq or ne
            // values are not checked.
            if (Configurator.ValueList(c.Value) is object[] arr)
            {
                var vals = (p.values ?? new List<object>()).Select(x => S(x)).ToList();
                foreach (var av in arr) if (!vals.Contains(S(av))) issues.Add(new ValidationIssue { Severity = "WARNING", Message = "规则值不在参数取值内: " + S(av), Target = seriesCode + " / " + c.Param });
            }
        }

        /// <summary>
        /// Unlike Configurator.Eq, these string comparisons are case-sensitive. For example, eq "A"
        /// with in ["B","C"] is flagged, while an empty "in" list is not.
        /// </summary>
        static bool CondAlwaysFalse(RuleCond a, RuleCond b)
        {
            // eq X vs ne X → contradiction; eq X vs in (no X) → contradiction
            if (a.Op == "eq" && b.Op == "ne" && S(a.Value) == S(b.Value)) return true;
            if (a.Op == "ne" && b.Op == "eq" && S(a.Value) == S(b.Value)) return true;
            if (a.Op == "eq" && b.Op == "in" && Configurator.ValueList(b.Value) is object[] arr && arr.Length != 0 && !arr.Any(x => S(x) == S(a.Value))) return true;
            return false;
        }
    }
}
