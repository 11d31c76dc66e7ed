/*
 * Holds the parameter, rule, attachment and variant shapes of the catalogue and the static logic
 * for parametric series. RenderCode turns a parameter selection into a model code, and DomainValid
 * checks one value against its parameter's enum list or range. ValidateCombo and ValidatePartial
 * add rule checks through Configurator. Generate chains these for a complete selection and then
 * looks for a matching prebuilt variant, while NearestStandard scores prebuilt variants against a
 * selection to suggest one. The package builder runs RenderCode and DomainValid as its build-time
 * gates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// 参数化系列:编码生成与规则引擎。
/// 编码由 Series.modelCodeTemplate 确定性渲染。

namespace Tortebex.Catalog.Core
{
    /// <summary>选型项定义(catalog.json parameters[])。</summary>
    public class ParameterDef
    {
        public string code { get; set; }
        public string nameZh { get; set; }
        public string nameEn { get; set; }
        public string keywords { get; set; }    // "中文,English" 关键词别名
        public string unit { get; set; }
        /// <summary>
        /// DomainValid treats any value other than range, null included, as an enum.
        /// </summary>
        public string type { get; set; }        // "enum" | "range"
        /// <summary>
        /// Members are matched as invariant strings ignoring case, so 1 and "1" are the same value.
        /// </summary>
        public List<object> values { get; set; }                 // enum:取值序列
        public Dictionary<string, string> display { get; set; }  // enum:值->展示名;显示≠取值(01→95)
        /// <summary>
        /// A missing min or max leaves that side open; min also anchors step alignment and defaults
        /// to 0.
        /// </summary>
        public double? min { get; set; }
        public double? max { get; set; }
        /// <summary>
        /// Null counts as 1; a value of zero or less turns off step alignment in DomainValid.
        /// </summary>
        public double? step { get; set; }
        public List<object> gridValues { get; set; }             // 构建资格子集(建模网格)
    }

    /// <summary>兼容/排除规则。条件+结果。
    /// If: {param, op(eq|in), value(eq→字符串, in→数组)}; Then: {param, op(eq), value}。</summary>
    public class Rule
    {
        public RuleCond If { get; set; }
        public RuleCond Then { get; set; }
    }

    public class RuleCond
    {
        public string Param { get; set; }
        public string Op { get; set; }
        public object Value { get; set; }
    }

    public class Naming
    {
        /// <summary>STEP 文件名模板。</summary>
        public string stepNameTemplate { get; set; }
    }

    /// <summary>系列附件规格(每个都可选;构建侧登记)。</summary>
    public class Attachment
    {
        public string kind { get; set; }   // spec | dimDrawing | manual | datasheet
        public string lang { get; set; }   // zh | en
        public string path { get; set; }   // 包内相对路径(登记后填入)
        public string model { get; set; }  // manual: 专属型号
    }
    /// <summary>系列端算得的一个合法编码: 参数取值组合 → 唯一合法编码 + STEP 文件名。</summary>
    public class Variant
    {
        /// <summary>
        /// Compared ignoring case when matching rendered codes.
        /// </summary>
        public string modelCode { get; set; }
        public Dictionary<string, object> @params { get; set; }
        /// <summary>
        /// Read through OpcPackage, which also accepts backslash separators.
        /// </summary>
        public string step { get; set; }   // 包内 step 相对路径
    }

    public class CrossRefRow
    {
        public string brand { get; set; }
        public string foreignModel { get; set; }
        public string ourModel { get; set; }
        public string note { get; set; }
    }

    /// <summary>规则求解结果:条参数化时有值。Params=完整取值组合;IsStandard=命中预构建编码。</summary>
    public class ParamResult
    {
        public string ModelCode;
        public Dictionary<string, object> Params;
        public bool IsStandard;
        public Variant Variant;     // IsStandard 时=预构建的那条;否则 null
        public string Error;        // null=合法(命中或非标);否则 param|domain|rule|template
    }

    public static class ParametricEngine
    {
        public static bool IsParametric(Series s)
        {
            // The mode must equal parametric exactly, case included.
            return s != null && s.mode == "parametric";
        }

        // ---------- 模板渲染 ----------
        static string S(object o)
        {
            // Invariant culture keeps 2.5 as 2.5 whatever the machine locale; null becomes an
            // empty string.
            return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        static bool Eq(object a, object b)
        {
            // Values compare by their invariant text ignoring case, so int 1, double 1.0 and
            // string "1" are all equal.
            return string.Equals(S(a), S(b), StringComparison.OrdinalIgnoreCase);
        }

        static double D(object o)
        {
            // Throws for text that is not a number; it is used here only on a prebuilt variant's
            // value.
            return Convert.ToDouble(o, CultureInfo.InvariantCulture);
        }

        /// <summary>渲染 {参数名:宽度}(如 {scale:2} 或 {scale:pad2},左侧补零)。参数缺失/格式坏 → null。</summary>
        public static string RenderCode(string template, Dictionary<string, object> p)
        {
            // AB-{scale:pad2}-{len} with scale 5 and len 100 gives AB-05-100. Width only pads, so
            // scale 123 stays 123. An unclosed brace, a missing parameter or a width below 1 gives
            // null, and text outside braces, a stray } included, is copied as is.
            if (string.IsNullOrEmpty(template)) return null;
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < template.Length)
            {
                char ch = template[i];
                if (ch == '{')
                {
                    int close = template.IndexOf('}', i + 1);
                    if (close < 0) return null;
                    // Only the name and the first format part count; any further :parts are
                    // ignored.
                    string[] parts = template.Substring(i + 1, close - i - 1).Split(':');
                    string name = parts[0].Trim();
                    object v;
                    if (!p.TryGetValue(name, out v)) return null;
                    string text = S(v);
                    if (parts.Length > 1)
                    {
                        string fmt = parts[1].Trim(); int width;
                        // pad2 and 2 give the same width.
                        if (fmt.StartsWith("pad", StringComparison.OrdinalIgnoreCase)) fmt = fmt.Substring(3);
                        if (!int.TryParse(fmt, out width) || width < 1) return null;   // 只支持补零宽度
                        text = text.PadLeft(width, '0');
                    }
                    sb.Append(text);
                    i = close + 1;
                }
                else { sb.Append(ch); i++; }
            }
            return sb.ToString();
        }

        /// <summary>单项取值是否在域内(enum 成员 / range 区间且步进对齐)。</summary>
        public static bool DomainValid(ParameterDef p, object v)
        {
            if (v == null) return false;
            if (p.type == "range")
            {
                double x;
                // A number and a numeric string are accepted alike, since the value is parsed from
                // its invariant text.
                if (!double.TryParse(S(v), NumberStyles.Float, CultureInfo.InvariantCulture, out x)) return false;
                if (p.min.HasValue && x < p.min.Value) return false;
                if (p.max.HasValue && x > p.max.Value) return false;
                double st = p.step.GetValueOrDefault(1);
                double start = p.min.GetValueOrDefault();
                // With min 10 and step 0.5, x of 11.2 is 2.4 steps, which rounds to 2 and leaves
                // 0.2, so it fails; 11.5 lands on step 3 and passes. The 1e-6 tolerance absorbs
                // floating-point error.
                if (st > 0 && Math.Abs((x - start) - Math.Round((x - start) / st) * st) > 1e-6) return false;
                return true;
            }
            return (p.values ?? new List<object>()).Any(x => Eq(x, v));
        }

        // ---------- 合法性(逐条) ----------

        /// <summary>完整组合合法性: 含全部 parameters、域内、规则全命中通过。失败 → "param"|"domain"|"rule"。</summary>
        public static string ValidateCombo(Series s, Dictionary<string, object> sel)
        {
            // Parameters are checked in declared order and the first failure is returned; extra
            // keys in sel are not checked.
            foreach (ParameterDef p in s.parameters ?? new List<ParameterDef>())
            {
                object v;
                if (!sel.TryGetValue(p.code, out v)) return "param";
                if (!DomainValid(p, v)) return "domain";
            }
            // A new Configurator is built for each call.
            Configurator cfg = new Configurator(s);
            // 用临时身份复用 RuleViolated(只读 params)
            Variant tmp = new Variant { modelCode = "", @params = sel };
            if (cfg.RuleViolated(tmp)) return "rule";
            return null;
        }

        /// <summary>部分选型合法性(GUI 级联禁用用): 只校验已选项域合法 + 部分规则校验。</summary>
        public static string ValidatePartial(Series s, Dictionary<string, object> sel)
        {
            // Parameters missing from sel are skipped, so an empty selection passes the domain
            // checks.
            foreach (ParameterDef p in s.parameters ?? new List<ParameterDef>())
            {
                object v;
                if (sel.TryGetValue(p.code, out v) && !DomainValid(p, v)) return "domain";
            }
            Configurator cfg = new Configurator(s);
            if (cfg.RuleViolatedPartial(sel)) return "rule";
            return null;
        }

        // ---------- 规则求解(同时验证) ----------

        /// <summary>规则求解+反馈: 合法 → 渲染编码,命中预构建编码则 IsStandard(返回标准变体);非标合法亦给完整编码。
        /// sel 必须是该系列参数的完整取值。失败给明确错因,最近合法解由 NearestStandard 取。</summary>
        public static ParamResult Generate(Series s, Configurator cfg, Dictionary<string, object> sel)
        {
            // Params is a copy, so later changes to sel do not alter the result.
            ParamResult r = new ParamResult { Params = new Dictionary<string, object>(sel) };
            // Fewer entries than parameters fails at once. A selection with enough entries but a
            // missing code still fails as param inside ValidateCombo.
            if (sel.Count < (s.parameters ?? new List<ParameterDef>()).Count) { r.Error = "param"; return r; }
            r.Error = ValidateCombo(s, sel);
            if (r.Error != null) return r;
            // A null or empty template renders null and is reported as template.
            r.ModelCode = RenderCode(s.modelCodeTemplate, sel);
            if (r.ModelCode == null) { r.Error = "template"; return r; }
            // A legal code with no prebuilt match is still returned, with IsStandard false and
            // Variant null.
            Variant std = cfg.ValidVariants().FirstOrDefault(x => string.Equals(x.modelCode, r.ModelCode, StringComparison.OrdinalIgnoreCase));
            if (std != null) { r.IsStandard = true; r.Variant = std; }
            return r;
        }

        /// <summary>非法时约束最近合法解(预构建合法变体内最接近者;同分取编码序最小)。</summary>
        public static Variant NearestStandard(Series s, Configurator cfg, Dictionary<string, object> sel)
        {
            // Returns null when there are no valid prebuilt variants.
            Variant best = null; double bestScore = double.MaxValue;
            foreach (Variant v in cfg.ValidVariants())
            {
                double score = 0.0;
                foreach (ParameterDef p in s.parameters ?? new List<ParameterDef>())
                {
                    object want, got;
                    // A parameter missing from either side adds nothing to the score.
                    if (!sel.TryGetValue(p.code, out want) || !v.@params.TryGetValue(p.code, out got)) continue;
                    // Range parameters cost their absolute distance. Any enum mismatch, or a range
                    // value that is not a number, costs 1e6, so matching enums always outweighs
                    // range closeness below that size.
                    double w;
                    // Wanting len 120 against prebuilt len 100 and len 150, with other values
                    // equal, scores 20 and 30, so len 100 wins.
                    if (p.type == "range" && double.TryParse(S(want), NumberStyles.Float, CultureInfo.InvariantCulture, out w)) score += Math.Abs(w - D(got));
                    else if (!Eq(want, got)) score += 1e6;
                }
                // Scores within 1e-9 count as a tie, broken by the ordinal-smallest modelCode: A10
                // comes before A9 since 1 sorts below 9.
                if (best == null || score < bestScore - 1e-9 ||
                    (Math.Abs(score - bestScore) < 1e-9 && string.CompareOrdinal(v.modelCode, best.modelCode) < 0))
                { best = v; bestScore = score; }
            }
            return best;
        }
    }
}
