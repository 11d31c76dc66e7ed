/*
 * Runs a regression self-test against a catalog package and reports the outcome as a process exit
 * code. Run opens the package and checks its schema, categories, series and variants. It then
 * exercises rule-based configuration, search, STEP extraction and parsing, package validation,
 * manual attachments and the parametric engine. When the first series is the SC sample, it also
 * checks hard-coded sample expectations and rebuilds a package from the sample source data. Every
 * check adds a PASS or FAIL line to one shared log, which is written next to the package when the
 * run ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Tortebex.Catalog.Viewer3D;
using JavaScriptSerializer = System.Web.Script.Serialization.JavaScriptSerializer;

namespace Tortebex.Catalog.Core
{
    /// <summary>
    /// Static holder for the single entry point Run; it keeps no state between calls, because all
    /// counters and the log are locals of Run.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Returns 0 when every check passed and no exception escaped, otherwise 1. The log is
        /// written whether or not the checks succeed.
        /// </summary>
        public static int Run(string opcPath)
        {
            StringBuilder log = new StringBuilder();
            int pass = 0, fail = 0;
            // Each check appends one PASS or FAIL line and bumps one of the captured counters, so
            // the totals at the end always match the number of PASS and FAIL lines.
            Action<string, bool> check = delegate(string name, bool ok)
            {
                log.AppendLine((ok ? "PASS " : "FAIL ") + name);
                if (ok) pass++; else fail++;
            };
            // Any exception thrown inside this block skips all remaining checks and is counted as
            // a single failure in the catch below. A null series list, or a series with no
            // parameters, ends the run here instead of yielding separate FAIL lines.
            try
            {
                using (OpcPackage pkg = OpcPackage.Open(opcPath))
                {
                    Catalog cat = pkg.Catalog;
                    check("catalog.json 读取 (schemaVersion=" + cat.schemaVersion + ")", !string.IsNullOrEmpty(cat.schemaVersion));
                    check("分类数 >= 1 (" + (cat.categories == null ? 0 : cat.categories.Count) + ")", cat.categories != null && cat.categories.Count >= 1);
                    check("系列数 >= 1 (" + (cat.series == null ? 0 : cat.series.Count) + ")", cat.series != null && cat.series.Count >= 1);
                    // The SC sample checks run only when there are at least two series and the
                    // first one has code SC, since they also read series index 1.
                    bool sample = cat.series.Count >= 2 && cat.series[0].code == "SC";
                    int totalVariants = cat.series.Sum(delegate(Series x) { return x.variants == null ? 0 : x.variants.Count; });
                    check("变体总数 " + totalVariants, totalVariants > 0);
                    bool validAllOk = true;
                    foreach (Series s in cat.series)
                    {
                        if (s.variants == null) continue;
                        // A series counts as consistent only when the number of variants the
                        // configurator reports as valid equals the number of stored variants.
                        if (new Configurator(s).ValidVariants().Count != s.variants.Count) validAllOk = false;
                    }
                    check("所有变体满足各自系列规则", validAllOk);
                    // 配置引擎回归
                    Series s0 = cat.series[0];
                    Configurator c0 = new Configurator(s0);
                    Variant anyV = c0.ValidVariants().FirstOrDefault();
                    check("首个系列可解析出有效变体 (" + s0.code + ")", anyV != null);
                    // Pre-selects the first declared value of the first parameter, then expects
                    // that parameter's key to still appear in the allowed-options result.
                    Dictionary<string, object> pre = new Dictionary<string, object> { { s0.parameters[0].code, s0.parameters[0].values[0] } };
                    var ao = c0.AllowedOptions(pre);
                    check("回归: AllowedOptions 含已选参数键 (" + s0.parameters[0].code + ")", ao.ContainsKey(s0.parameters[0].code));
                    Dictionary<string, object> full = new Dictionary<string, object>();
                    // Builds a complete selection from the first valid variant's params. If no
                    // variant was valid, anyV is null, and this line throws into the outer catch.
                    foreach (ParameterDef p in s0.parameters) full[p.code] = anyV.@params[p.code];
                    var full2 = c0.AllowedOptions(full);
                    // pm is the first parameter that declares more than one value. The check
                    // passes only when, after a full selection, AllowedOptions still lists more
                    // than one option for pm, so a finished selection can still be changed.
                    ParameterDef pm = s0.parameters.FirstOrDefault(delegate(ParameterDef x) { return (x.values ?? new List<object>()).Count > 1; });
                    bool editable = pm != null && full2[pm.code].Count > 1;
                    check("回归: 完整选型后参数可改 (" + (pm == null ? "?" : pm.code) + " 可选项 " + (pm == null ? 0 : full2[pm.code].Count) + ")", editable);
                    // 搜索回归
                    SearchEngine se = new SearchEngine(cat);
                    var byCode = se.Query(s0.code, "zh");
                    check("按系列代码搜索命中 (" + byCode.Count + ")", byCode.Count > 0);
                    // A fixed temp subfolder is shared by every run, and CreateDirectory does
                    // nothing if it already exists, so extracted STEP files may overwrite earlier
                    // ones.
                    string tmp = Path.Combine(Path.GetTempPath(), "tortebex_selftest");
                    Directory.CreateDirectory(tmp);
                    string stepPath = pkg.ExtractStep(anyV, tmp);
                    string stepText = File.ReadAllText(stepPath);
                    check("STEP 提取成功且含实体", File.Exists(stepPath) && stepText.Contains("MANIFOLD_SOLID_BREP"));
                    var cyls = StepMesh.Parse(stepText);
                    int cylCount = cyls == null ? 0 : cyls.Count;
                    bool isBrep = stepText.Contains("MANIFOLD_SOLID_BREP") || stepText.Contains("ADVANCED_BREP_SHAPE_REPRESENTATION");
                    // Passes when at least three cylinders were parsed or the text carries either
                    // B-rep marker. The label notes the B-rep case only when fewer than three
                    // cylinders came out.
                    check("STEP 可解析 (" + cylCount + " 圆柱" + (isBrep && cylCount < 3 ? ", 真实 B-rep → 网页走新迪查看器" : "") + ")", cylCount >= 3 || isBrep);
                    var issues = PackageValidator.Validate(pkg);
                    // Warnings are counted for the label only; just ERROR issues fail the check.
                    check("目录包校验无 ERROR (" + issues.Count(i => i.Severity == "ERROR") + " 错误, " + issues.Count(i => i.Severity == "WARNING") + " 警告)", issues.All(i => i.Severity != "ERROR"));
                    // 手册页附件回归: manual 必须读得出且不小于 1000 字节
                    Series manualSeries = cat.series.FirstOrDefault(delegate(Series x) { return x.attachments != null && x.attachments.Any(delegate(Attachment t) { return t.kind == "manual"; }); });
                    if (manualSeries != null)
                    {
                        Attachment man = manualSeries.attachments.First(delegate(Attachment x) { return x.kind == "manual"; });
                        byte[] manBytes = null;
                        // Read errors are swallowed so that an unreadable manual shows up as a
                        // FAIL line rather than aborting the run. The check needs more than 1000
                        // bytes.
                        try { manBytes = pkg.ReadAsset(man.path); } catch { }
                        check("手册页附件可读 (" + manualSeries.code + " " + man.path + ")", manBytes != null && manBytes.Length > 1000);
                    }
                    // 全系列逐参数可选值回归: 每个参数至少 1 个可选值(不能整体卡死), 且完整选型有 ≥1 变体
                    foreach (Series ss in cat.series)
                    {
                        Configurator cg = new Configurator(ss);
                        // With an empty selection, every parameter must be present with at least
                        // one option. A missing key is treated the same as an empty list.
                        Dictionary<string, List<object>> opts = cg.AllowedOptions(new Dictionary<string, object>());
                        bool bad = false;
                        foreach (ParameterDef p in ss.parameters)
                        {
                            List<object> vals;
                            if (!opts.TryGetValue(p.code, out vals) || vals.Count == 0)
                            {
                                check("系列 " + ss.code + " 参数 " + p.code + " 初始可选值非空", false);
                                bad = true;
                            }
                        }
                        if (!bad)
                        {
                            Dictionary<string, object> probe = new Dictionary<string, object>();
                            // The probe takes each parameter's first allowed option on its own,
                            // for example bore 16 and stroke 25. Resolve must then find a variant
                            // for that combination of first choices.
                            foreach (ParameterDef p in ss.parameters) probe[p.code] = opts[p.code][0];
                            Variant pv = cg.Resolve(probe);
                            check("系列 " + ss.code + " 可解析出完整选型 (" + (pv == null ? "null" : pv.modelCode) + ")", pv != null);
                        }
                    }
                    // 规则引擎回归: 首个带规则系列的第一条规则
                    Series ms = cat.series.FirstOrDefault(delegate(Series x) { return x.rules != null && x.rules.Count > 0; });
                    if (ms != null)
                    {
                        Rule r1 = ms.rules[0];
                        // Only a first rule shaped as an eq condition with an in consequence is
                        // exercised; any other shape is passed over without a log line.
                        if (r1.If != null && r1.Then != null && r1.If.Op == "eq" && r1.Then.Op == "in")
                        {
                            Configurator cm = new Configurator(ms);
                            Dictionary<string, object> setIf = new Dictionary<string, object> { { r1.If.Param, r1.If.Value } };
                            var o2 = cm.AllowedOptions(setIf);
                            List<object> vals;
                            if (o2.TryGetValue(r1.Then.Param, out vals))
                            {
                                // Values are compared as invariant-culture strings, so a rule
                                // value of 16 matches an option stored as a different numeric type
                                // or as the text "16". The rule value must be a list.
                                List<string> allowedStr = Configurator.ValueList(r1.Then.Value).Select(delegate(object x) { return Convert.ToString(x, CultureInfo.InvariantCulture); }).ToList();
                                // The offered values need only be a non-empty subset of the rule's
                                // list, not equal to it.
                                bool ok = vals.Count > 0 && vals.All(delegate(object x) { return allowedStr.Contains(Convert.ToString(x, CultureInfo.InvariantCulture)); });
                                check("规则过滤生效 (" + ms.code + ": " + r1.If.Param + "=" + Convert.ToString(r1.If.Value) + " → " + r1.Then.Param + " 仅 " + vals.Count + " 值)", ok);
                            }
                        }
                    }
                    // === 参数化引擎回归 ===
                    Series pSeries = cat.series.FirstOrDefault(delegate(Series x) { return ParametricEngine.IsParametric(x); });
                    if (pSeries != null)
                    {
                        // render(template,params) 纯函数回归
                        Dictionary<string, object> rp = new Dictionary<string, object> { { "type", "00" }, { "bore", 32 }, { "stroke", 10 }, { "magnet", "" }, { "mount", "" } };
                        string rc = ParametricEngine.RenderCode("KC{type}{bore}-{stroke}{magnet}{mount}", rp);
                        check("参数化: 模板渲染 KC0032-10 (" + rc + ")", rc == "KC0032-10");
                        // The check expects the pad2 format to turn 3 into 03.
                        string rp2 = ParametricEngine.RenderCode("A{type:pad2}", new Dictionary<string, object> { { "type", "3" } });
                        check("参数化: pad 补零 A03 (" + rp2 + ")", rp2 == "A03");
                        // A placeholder whose name has no entry in the params is expected to make
                        // RenderCode return null instead of leaving the brace text in place.
                        string rp3 = ParametricEngine.RenderCode("A{nofield}", new Dictionary<string, object> { { "type", "3" } });
                        check("参数化: 未知字段 → null", rp3 == null);
                        // 标准变体编码重生成一致
                        Configurator pc = new Configurator(pSeries);
                        // Every stored variant's modelCode must equal the series template rendered
                        // with that variant's params; a missing variant list counts as zero
                        // mismatches.
                        int mismatch = (pSeries.variants ?? new List<Variant>()).Count(delegate(Variant v)
                        {
                            return ParametricEngine.RenderCode(pSeries.modelCodeTemplate, v.@params) != v.modelCode;
                        });
                        check("参数化: " + pSeries.code + " 全部 " + (pSeries.variants == null ? 0 : pSeries.variants.Count) + " 编码重生成一致 (不一致 " + mismatch + ")", mismatch == 0);
                        // 测试向量对拍
                        if (pkg.EntryNames.Contains("parametric-vectors.json"))
                        {
                            string vecJson = Encoding.UTF8.GetString(pkg.ReadAsset("parametric-vectors.json"));
                            Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(vecJson) as Dictionary<string, object>;
                            // JavaScriptSerializer turns JSON arrays into object[] and JSON
                            // objects into Dictionary<string, object>, which the casts here and
                            // below rely on. A root without cases yields zero cases, and that
                            // fails the check.
                            object[] cases = root != null && root.ContainsKey("cases") ? (object[])root["cases"] : new object[0];
                            int okCount = 0;
                            List<string> failInfo = new List<string>();
                            foreach (object co in cases)
                            {
                                Dictionary<string, object> cd = co as Dictionary<string, object>;
                                if (cd == null) { failInfo.Add("向量格式错误"); continue; }
                                // A case lacking series or params throws KeyNotFoundException,
                                // which ends the whole run through the outer catch instead of
                                // adding to failInfo.
                                string sCode = Convert.ToString(cd["series"]);
                                Series ss = cat.series.FirstOrDefault(delegate(Series x) { return x.code == sCode; });
                                if (ss == null) { failInfo.Add("系列不存在 " + sCode); continue; }
                                Configurator cg = new Configurator(ss);
                                Dictionary<string, object> vp = new Dictionary<string, object>();
                                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)cd["params"]) vp[kv.Key] = kv.Value;
                                ParamResult r2 = ParametricEngine.Generate(ss, cg, vp);
                                // When expectError is given, the case matches only on an equal
                                // Error string. Otherwise the case needs no error and an equal
                                // model code, plus an equal standard flag and nearest standard
                                // variant when those keys are present.
                                string expErr = cd.ContainsKey("expectError") ? Convert.ToString(cd["expectError"]) : null;
                                bool match;
                                if (expErr != null)
                                {
                                    match = r2 != null && r2.Error == expErr;
                                }
                                else
                                {
                                    match = r2 != null && r2.Error == null
                                        && Convert.ToString(cd["expectCode"]) == r2.ModelCode
                                        && (!cd.ContainsKey("expectStandard") || Convert.ToBoolean(cd["expectStandard"]) == r2.IsStandard);
                                    if (match && cd.ContainsKey("expectNearest"))
                                    {
                                        Variant nr = ParametricEngine.NearestStandard(ss, cg, vp);
                                        match = nr != null && nr.modelCode == Convert.ToString(cd["expectNearest"]);
                                    }
                                }
                                // A failed case is summarised as its series code and either the
                                // generated model code or, when that is null, the error text.
                                if (match) okCount++; else failInfo.Add(sCode + " → " + (r2 == null ? "null" : (r2.ModelCode ?? r2.Error)));
                            }
                            // Only the first five failures go into the label, and an empty case
                            // list fails the check.
                            check("参数化: 测试向量对拍 " + okCount + "/" + cases.Length + (failInfo.Count > 0 ? " (失败: " + string.Join("; ", failInfo.Take(5)) + ")" : ""), cases.Length > 0 && okCount == cases.Length);
                        }
                        else
                        {
                            check("参数化: 测试向量文件存在于包内", false);
                        }
                    }
                    // SC 样例核心回归
                    if (sample)
                    {
                        Series sc = cat.series[0];
                        Configurator cfg = new Configurator(sc);
                        var valid = cfg.ValidVariants();
                        // With the three sample rules (see the build spec below), the 96
                        // combinations of 4 bores, 4 strokes, 2 magnets and 3 mounts come down to
                        // 72. Bore 16 allows 2 strokes × 1 magnet × 3 mounts = 6. Each other bore
                        // allows 2 magnets × (8 FA/LB plus 3 CB) = 22, and 3 × 22 = 66.
                        check("样例: SC 有效变体 72 个 (实际 " + valid.Count + ")", valid.Count == 72);
                        check("样例: 有效变体全部满足规则", valid.All(delegate(Variant v) { return !cfg.RuleViolated(v); }));
                        Dictionary<string, object> preBore16 = new Dictionary<string, object> { { "bore", 16 } };
                        var optsBore16 = cfg.AllowedOptions(preBore16);
                        // Options are converted to Int32 with the invariant culture so the
                        // comparison works whatever numeric type they are stored as. They are
                        // sorted so that index 0 and index 1 can be checked.
                        var strokesBore16 = optsBore16["stroke"].Select(delegate(object o) { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }).OrderBy(delegate(int x) { return x; }).ToList();
                        check("样例: R1 缸径16→行程仅25/50", strokesBore16.Count == 2 && strokesBore16[0] == 25 && strokesBore16[1] == 50);
                        // The check expects the rule that ties magnet S to bores 25, 32 and 40 to
                        // narrow the other way too: choosing bore 16 leaves only the empty magnet.
                        check("样例: R2 缸径16→磁石仅空值", optsBore16["magnet"].Count == 1 && string.IsNullOrEmpty(Convert.ToString(optsBore16["magnet"][0])));
                        Dictionary<string, object> preMagnetS = new Dictionary<string, object> { { "magnet", "S" } };
                        var optsMagnetS = cfg.AllowedOptions(preMagnetS);
                        var boresMagnetS = optsMagnetS["bore"].Select(delegate(object o) { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }).ToList();
                        // Bores 25, 32 and 40 are the three expected values.
                        check("样例: R2 磁石S→缸径不含16", !boresMagnetS.Contains(16) && boresMagnetS.Count == 3);
                        Dictionary<string, object> preMountCB = new Dictionary<string, object> { { "mount", "CB" } };
                        var optsMountCB = cfg.AllowedOptions(preMountCB);
                        var strokesMountCB = optsMountCB["stroke"].Select(delegate(object o) { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }).ToList();
                        // Strokes 25, 50 and 75 are the three expected values.
                        check("样例: R3 中摆CB→行程不含100", !strokesMountCB.Contains(100) && strokesMountCB.Count == 3);
                        // MAQ 样例 (系列 2)
                        Series maq = cat.series[1];
                        check("样例: 系列2 = MAQ", maq.code == "MAQ");
                        Configurator cfgMaq = new Configurator(maq);
                        var oMaq = cfgMaq.AllowedOptions(new Dictionary<string, object> { { "bore", 6 } });
                        var strokesMaq = oMaq["stroke"].Select(delegate(object o) { return Convert.ToInt32(o, CultureInfo.InvariantCulture); }).OrderBy(delegate(int x) { return x; }).ToList();
                        check("样例: MAQ 缸径6→行程仅10/20", strokesMaq.Count == 2 && strokesMaq[0] == 10 && strokesMaq[1] == 20);
                        Variant maqHit = cfgMaq.Resolve(new Dictionary<string, object> { { "bore", 10 }, { "stroke", 40 }, { "magnet", "S" }, { "mount", "LB" } });
                        check("样例: MAQ 选型命中 MAQ10x40S-LB", maqHit != null && maqHit.modelCode == "MAQ10x40S-LB");
                        Dictionary<string, object> finalSel = new Dictionary<string, object> { { "bore", 32 }, { "stroke", 50 }, { "magnet", "S" }, { "mount", "LB" } };
                        Variant v1 = cfg.Resolve(finalSel);
                        check("样例: 完整选型命中 SC32x50S-LB", v1 != null && v1.modelCode == "SC32x50S-LB");
                        string s1 = pkg.ExtractStep(v1, tmp);
                        string t1 = File.ReadAllText(s1);
                        // Splitting on the marker gives one more piece than there are occurrences,
                        // so four solids produce five pieces.
                        int multi = t1.Split(new[] { "MANIFOLD_SOLID_BREP" }, StringSplitOptions.None).Length - 1;
                        check("样例: STEP 提取成功且含 4 个实体", File.Exists(s1) && multi == 4);
                        var sampleCyls = StepMesh.Parse(t1);
                        check("样例: STEP 解析出 4 个圆柱", sampleCyls != null && sampleCyls.Count == 4);
                        if (sampleCyls != null && sampleCyls.Count == 4)
                        {
                            // Cylinder index 1 is expected to have radius 18 and index 3 radius
                            // 6.4, within 0.01.
                            check("样例: 缸体R=18 杆R=6.4", Math.Abs(sampleCyls[1].R - 18.0) < 0.01 && Math.Abs(sampleCyls[3].R - 6.4) < 0.01);
                            var m1 = StepMesh.BuildMesh(sampleCyls[0], 32);
                            // A well-formed mesh needs vertices and a triangle index count
                            // divisible by three.
                            check("样例: 网格生成", m1.Positions.Count > 0 && m1.TriangleIndices.Count % 3 == 0);
                        }
                        check("样例: 尺寸图资源存在", pkg.EntryNames.Any(delegate(string n) { return n.Contains("dim-drawing"); }));
                        check("样例: 数据表 PDF 资源存在", pkg.EntryNames.Any(delegate(string n) { return n.EndsWith(".pdf"); }));
                        var q1 = se.Query("SC32", "zh");
                        check("样例: 搜索 SC32 命中 SC32x50S-LB", q1.Any(delegate(SearchEngine.SearchItem x) { return x.ModelCode == "SC32x50S-LB"; }));
                        var q2 = se.Query("gangjing", "zh");
                        // The pinyin query is checked only when the series or one of its
                        // parameters has non-empty keywords. Otherwise a SKIP line is logged,
                        // which counts as neither a pass nor a failure.
                        if (((sc.keywords ?? "").Length > 0) || (sc.parameters ?? new List<ParameterDef>()).Any(delegate(ParameterDef p) { return (p.keywords ?? "").Length > 0; }))
                            check("样例: 拼音关键词 gangjing 命中", q2.Count > 0);
                        else
                            log.AppendLine("SKIP 拼音关键词 (数据包未提供关键词, 属已知限制)");
                        var q3 = se.Query("magnet", "en");
                        check("样例: 英文关键词 magnet 命中", q3.Count > 0);
                        var q4 = se.Query("32x50", "zh");
                        check("样例: 编码片段 32x50 命中 SC32x50S-LB", q4.Any(delegate(SearchEngine.SearchItem x) { return x.ModelCode == "SC32x50S-LB"; }));
                        var su = se.Query("SC", "zh");
                        // Filters the SC search results to bore between 10 and 30. Only bores 16
                        // and 25 from the sample lie in that range, so exactly those two distinct
                        // values are expected.
                        var rangeSorted = se.RangeFilter(su, new Dictionary<string, double?[]> { { "bore", new double?[] { 10, 30 } } });
                        var boreKeys = rangeSorted.Select(delegate(SearchEngine.SearchItem x) { return Convert.ToInt32(x.Variant.@params["bore"], CultureInfo.InvariantCulture); }).Distinct().OrderBy(delegate(int x) { return x; }).ToList();
                        check("样例: 缸径 10~30 过滤 → 仅16/25", rangeSorted.Count > 0 && boreKeys.Count == 2 && boreKeys[0] == 16 && boreKeys[1] == 25);
                        // === 端到端: 多附件+规则建目录 ===
                        string srcDir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(opcPath), "..", "..", "sample-data", "onb-sc"));
                        string buildOut = Path.Combine(Path.GetTempPath(), "tortebex_selftest_build.opc");
                        // Mirrors the sample SC series: bore 16 limits stroke to 25 or 50, magnet
                        // S limits bore to 25, 32 or 40, and mount CB excludes stroke 100.
                        // Variants start empty because the builder fills them from params.csv.
                        Series seriesSpec = new Series
                        {
                            code = "SC", nameZh = "SC 系列标准气缸", nameEn = "SC Series Standard Cylinder",
                            parameters = new List<ParameterDef>
                            {
                                new ParameterDef { code = "bore", nameZh = "缸径", nameEn = "Bore", unit = "mm", type = "number", values = new List<object> { 16, 25, 32, 40 } },
                                new ParameterDef { code = "stroke", nameZh = "行程", nameEn = "Stroke", unit = "mm", type = "number", values = new List<object> { 25, 50, 75, 100 } },
                                new ParameterDef { code = "magnet", nameZh = "磁石", nameEn = "Magnet", unit = "", type = "enum", values = new List<object> { "", "S" } },
                                new ParameterDef { code = "mount", nameZh = "安装方式", nameEn = "Mounting", unit = "", type = "enum", values = new List<object> { "FA", "LB", "CB" } }
                            },
                            rules = new List<Rule>
                            {
                                new Rule { If = new RuleCond{ Param = "bore", Op = "eq", Value = 16 }, Then = new RuleCond{ Param = "stroke", Op = "in", Value = new object[] { 25, 50 } } },
                                new Rule { If = new RuleCond{ Param = "magnet", Op = "eq", Value = "S" }, Then = new RuleCond{ Param = "bore", Op = "in", Value = new object[] { 25, 32, 40 } } },
                                new Rule { If = new RuleCond{ Param = "mount", Op = "eq", Value = "CB" }, Then = new RuleCond{ Param = "stroke", Op = "in", Value = new object[] { 25, 50, 75 } } }
                            },
                            naming = new Naming { stepNameTemplate = "{model}.step" },
                            attachments = new List<Attachment>(),
                            variants = new List<Variant>()
                        };
                        // Writes to a fixed temp path that is overwritten on each run, taking
                        // variant rows from params.csv, STEP files from the step folder, and two
                        // attachments.
                        var br = OpcBuilder.Build(buildOut, "示例气动目录", "2026.06", "ACT", "气动执行元件", "Pneumatic Actuators", seriesSpec,
                            Path.Combine(srcDir, "params.csv"), Path.Combine(srcDir, "step"),
                            new List<BuildAttachmentSpec>
                            {
                                new BuildAttachmentSpec { kind = "datasheet", lang = "zh", source = Path.Combine(srcDir, "docs", "datasheet", "SC_datasheet_zh.pdf") },
                                new BuildAttachmentSpec { kind = "dimDrawing", lang = "zh", source = Path.Combine(srcDir, "docs", "dim-drawing", "SC32x50S-LB.png"), model = "SC32x50S-LB" }
                            });
                        check("样例: Builder 打包成功 (变体 " + (br.Ok ? "ok" : "fail") + ")", br.Ok);
                        // Up to ten builder errors are logged whether or not the build reports
                        // success.
                        foreach (string e in br.Errors.Take(10)) log.AppendLine("  builder-err: " + e);
                        if (br.Ok)
                        {
                            using (OpcPackage bp = OpcPackage.Open(buildOut))
                            {
                                check("样例: Builder 产物可打开且 72 变体", bp.Catalog.series[0].variants.Count == 72);
                                var bIssues = PackageValidator.Validate(bp);
                                check("样例: Builder 产物校验通过", bIssues.All(delegate(ValidationIssue i) { return i.Severity != "ERROR"; }));
                                // 验证产物选型链路
                                Configurator bcfg = new Configurator(bp.Catalog.series[0]);
                                // Bore 40, stroke 100, no magnet and mount FA trigger none of the
                                // three rules, so this combination must resolve.
                                Dictionary<string, object> bfinal = new Dictionary<string, object> { { "bore", 40 }, { "stroke", 100 }, { "magnet", "" }, { "mount", "FA" } };
                                Variant bv = bcfg.Resolve(bfinal);
                                check("样例: Builder 产物选型命中 SC40x100-FA", bv != null && bv.modelCode == "SC40x100-FA");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A caught exception counts as exactly one failure, whatever number of checks it
                // skipped, and the full exception text goes into the log.
                fail++;
                log.AppendLine("EXCEPTION: " + ex);
            }
            log.AppendLine(string.Format("结果: {0} 通过, {1} 失败", pass, fail));
            // When the package path has no directory part, the log goes to the current directory.
            // An existing selftest.log is overwritten.
            string logPath = Path.Combine(Path.GetDirectoryName(opcPath) ?? ".", "selftest.log");
            File.WriteAllText(logPath, log.ToString(), Encoding.UTF8);
            Console.Out.WriteLine("selftest -> " + logPath);
            // Any single failure, including a caught exception, makes the exit code 1.
            return fail == 0 ? 0 : 1;
        }
    }
}
