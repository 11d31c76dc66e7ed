/*
 * Builds a full catalogue package. It reads catalog.json from a source directory and collects each
 * series named by its categories. Each series' meta file and CSV become variants, the parametric
 * gates run, and attachments are registered; cross-references and a vectors file are added when
 * present. Everything is then staged in a temp folder and zipped. Problems go into one BuildResult
 * instead of being thrown: per-series problems are recorded and the loop moves on, and the build
 * stops before staging if any error was recorded. The zip holds catalog.json at its root plus each
 * variant's STEP path and the attachment paths, which is the layout OpcPackage reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

/// 全量成果包构建:源目录(catalog.json + series/ + csv/ + step/)→ zip 成果包。

namespace Tortebex.Catalog.Core
{
    /// <summary>全量系列构建配置: 一系列一份 series/<序列>.meta.json。
    /// 编码表固定读 csv\<序列>.csv; 附件清单取自本配置的 attachments。</summary>
    public class SeriesMeta
    {
        public Series series { get; set; }                            // 单系列
        public List<BuildAttachmentSpec> attachments { get; set; }    // 可选的额外附件(手册/尺寸图/数据手册)
    }

    /// <summary>
    /// Stateless; each call reads the source directory afresh and returns its own BuildResult.
    /// </summary>
    public static class FullCatalogBuilder
    {
        /// <summary>全量源目录 → 成果包: catalog.json(全量系列 + 交叉参考) + step/ + 附件,打包为 zip。</summary>
        public static BuildResult BuildFromSourceDir(string sourceDir, string outPath)
        {
            // Ok starts true and is set false on every path that returns early or catches an
            // exception; warnings never change it.
            BuildResult r = new BuildResult { Ok = true };
            try
            {
                string catalogJson = Path.Combine(sourceDir, "catalog.json");
                if (!File.Exists(catalogJson)) { r.Errors.Add("源目录缺少 catalog.json: " + sourceDir); r.Ok = false; return r; }
                // MaxJsonLength is raised to int.MaxValue so large catalogue and meta files, and
                // the serialized catalogue written at the end, do not hit the serializer's default
                // length limit.
                JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Catalog cat = json.Deserialize<Catalog>(File.ReadAllText(catalogJson, Encoding.UTF8));
                // An empty or missing categories list ends the build, because series are found
                // only through categories.
                if (cat == null || cat.categories == null || cat.categories.Count == 0)
                { r.Errors.Add("catalog.json 无效 (缺 categories)"); r.Ok = false; return r; }
                string stepDir = Path.Combine(sourceDir, "step");
                if (!Directory.Exists(stepDir)) { r.Errors.Add("STEP 目录不存在: " + stepDir); r.Ok = false; return r; }

                // Series names are gathered in first-seen order with duplicates dropped, so a
                // series listed under two categories is built and packaged once.
                List<string> seriesList = new List<string>();
                foreach (Category category in cat.categories)
                    foreach (string s in category.series ?? new List<string>())
                        if (!seriesList.Contains(s)) seriesList.Add(s);

                List<Series> fullSeries = new List<Series>();
                List<Tuple<string, string>> attSrcPairs = new List<Tuple<string, string>>();   // (源路径, 登记包内 path)

                // Each series failure below adds an error and continues, so one run reports
                // problems across all series; the combined check after the loop then fails the
                // build.
                foreach (string sName in seriesList)
                {
                    string jpath = Path.Combine(sourceDir, "series", sName + ".meta.json");
                    if (!File.Exists(jpath)) { r.Errors.Add("系列配置缺失: " + jpath); continue; }
                    SeriesMeta meta;
                    try { meta = json.Deserialize<SeriesMeta>(File.ReadAllText(jpath, Encoding.UTF8)); }
                    catch (Exception ex) { r.Errors.Add("系列配置解析失败 " + sName + ": " + ex.Message); continue; }
                    Series ser = meta == null ? null : meta.series;
                    if (ser == null) { r.Errors.Add("系列配置无效: " + jpath); continue; }
                    // 构建侧编码表: 固定 csv\<序列>.csv
                    string csvPath = Path.Combine(sourceDir, "csv", sName + ".csv");
                    if (!File.Exists(csvPath)) { r.Errors.Add("CSV 缺失: " + csvPath); continue; }

                    // A separate result collects the CSV reader's errors so each can be prefixed
                    // with the series name, such as [AB], before joining the main list.
                    BuildResult sub = new BuildResult { Ok = true };
                    List<Variant> variants = OpcBuilder.ReadCsvVariants(ser, csvPath, stepDir, sub);
                    foreach (string e in sub.Errors) r.Errors.Add("[" + sName + "] " + e);
                    // A series that yields no variants is left out of the package, with an error
                    // that later stops the build.
                    if (variants == null || variants.Count == 0) { r.Errors.Add("系列 " + sName + " 无有效变体"); continue; }
                    ser.variants = variants;
                    if (ParametricEngine.IsParametric(ser))
                    {
                        // 参数化系列门禁:必填 modelCodeTemplate;range 域 min/max/step/gridValues 自洽;
                        // variants 对拍门禁(模板重生成逐条等于 variants.csv modelCode,任一不符/多对一 → 构建失败)。
                        if (string.IsNullOrEmpty(ser.modelCodeTemplate))
                            r.Errors.Add("[" + sName + "] 参数化系列缺少 modelCodeTemplate");
                        foreach (ParameterDef pd in ser.parameters ?? new List<ParameterDef>())
                        {
                            if (pd.type != "range") continue;
                            // A range parameter needs both bounds with min not above max; when
                            // that fails, its step and gridValues are not checked.
                            if (!pd.min.HasValue || !pd.max.HasValue || pd.min.Value > pd.max.Value)
                            { r.Errors.Add("[" + sName + "] 参数 " + pd.code + " range 域非法 (min/max)"); continue; }
                            // A missing step counts as 1, and zero or negative is an error. Grid
                            // values are checked only when step is positive: with min 0 and step
                            // 2.5, the value 7.5 passes and 7 fails alignment.
                            if (pd.step.GetValueOrDefault(1) <= 0) r.Errors.Add("[" + sName + "] 参数 " + pd.code + " step 非法");
                            else foreach (object gv in pd.gridValues ?? new List<object>())
                                if (!ParametricEngine.DomainValid(pd, gv))
                                    r.Errors.Add("[" + sName + "] 参数 " + pd.code + " gridValues 含域外值: " + (gv == null ? null : gv.ToString()));
                        }
                        if (!string.IsNullOrEmpty(ser.modelCodeTemplate))
                        {
                            // Maps each rendered code, compared ignoring case, to the parameter
                            // combination that produced it.
                            Dictionary<string, string> tmplSeen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (Variant pv in variants)
                            {
                                // A null render means the template is malformed or names a
                                // parameter the variant lacks.
                                string gen = ParametricEngine.RenderCode(ser.modelCodeTemplate, pv.@params);
                                if (gen == null || !string.Equals(gen, pv.modelCode, StringComparison.OrdinalIgnoreCase))
                                    r.Errors.Add("[" + sName + "] 对拍门禁失败: " + pv.modelCode + " 模板重生成=" + (gen == null ? "null" : gen));
                                else
                                {
                                    // The key lists every declared parameter in declaration order,
                                    // such as scale=2|len=100, with an empty value for one the
                                    // variant lacks. Two rows with the same code and the same key
                                    // are accepted; a different key is a many-to-one error.
                                    string combo = string.Join("|", (ser.parameters ?? new List<ParameterDef>()).Select(x => x.code + "=" + (pv.@params.ContainsKey(x.code) ? pv.@params[x.code].ToString() : "")));
                                    string prev;
                                    if (tmplSeen.TryGetValue(gen, out prev)) { if (prev != combo) r.Errors.Add("[" + sName + "] 模板多对一: " + gen + " 对应两个不同组合"); }
                                    else tmplSeen[gen] = combo;
                                }
                            }
                            // Added only when the build's error list is empty at this point, which
                            // covers every series checked so far, not only this one.
                            if (r.Errors.Count == 0) r.Warnings.Add("[" + sName + "] 参数化对拍门禁通过: " + variants.Count + " 个编码全部一致");
                        }
                    }
                    // The attachments list is rebuilt from the meta file's attachments, replacing
                    // whatever the series object carried.
                    ser.attachments = new List<Attachment>();
                    // 附件清单取自 .meta.json 的 attachments;源文件缺失仅警告并跳过。
                    List<BuildAttachmentSpec> atts = meta.attachments ?? new List<BuildAttachmentSpec>();
                    foreach (BuildAttachmentSpec a in atts)
                    {
                        // Entries without a source are skipped without a warning.
                        if (string.IsNullOrEmpty(a.source)) continue;
                        // Source paths in the meta file use '/'; they are converted to the system
                        // separator (a backslash on Windows) before the file check, since Mono's
                        // File.Exists does not map backslashes.
                        string srcPath = Path.Combine(sourceDir, a.source.Replace('/', Path.DirectorySeparatorChar));
                        if (!File.Exists(srcPath)) { r.Warnings.Add("附件缺失, 跳过: " + a.source); continue; }
                        string pkgPath;
                        // Manuals are grouped per series, and so are other kinds under
                        // docs/<kind>/<series>/, so files with the same name from different series
                        // keep their own package paths.
                        if (a.kind == "manual") pkgPath = "manual/" + sName + "/" + Path.GetFileName(a.source);
                        else
                        {
                            // 包内归档目录用展示语义名 dim-drawing
                            string kindDir = (a.kind == "dimDrawing") ? "dim-drawing" : a.kind;
                            // Other kinds use their own name as the folder: a datasheet for series
                            // AB with source files/m.pdf goes to docs/datasheet/AB/m.pdf. Only
                            // dimDrawing is renamed, to dim-drawing.
                            pkgPath = "docs/" + kindDir + "/" + sName + "/" + Path.GetFileName(a.source);
                        }
                        ser.attachments.Add(new Attachment { kind = a.kind, lang = a.lang, path = pkgPath, model = a.model });
                        // The source and package pair is kept so staging copies the file to
                        // exactly the path recorded in the catalogue.
                        attSrcPairs.Add(new Tuple<string, string>(srcPath, pkgPath));
                    }
                    fullSeries.Add(ser);
                }

                // This check comes first so that a build where every series failed also reports
                // that no series was valid.
                if (fullSeries.Count == 0) { r.Errors.Add("无有效系列"); r.Ok = false; return r; }
                // Any error from any series, including parametric gate failures, stops the build
                // here, before cross-references or staging.
                if (r.Errors.Count > 0) { r.Ok = false; return r; }

                // The catalogue's series list is replaced by the built series, which now carry
                // their variants and attachments.
                cat.series = fullSeries;
                // 交叉参考表: 源目录根下 crossref.csv 存在时写入 catalog.json 顶级 crossRefs[]
                // (brand/foreignModel/ourModel/note);我方型号必须存在于已构建的变体集。
                string crPath = Path.Combine(sourceDir, "crossref.csv");
                if (File.Exists(crPath))
                {
                    // Our-model lookup uses the default string comparer, so matching is exact and
                    // case-sensitive.
                    HashSet<string> validCodes = new HashSet<string>(fullSeries.SelectMany(s => s.variants ?? new List<Variant>()).Select(v => v.modelCode));
                    List<CrossRefRow> rows = new List<CrossRefRow>();
                    // Blank lines are dropped first, so row numbers in the messages below are
                    // 1-based positions among non-blank lines, the header being row 1.
                    string[] crLines = File.ReadAllLines(crPath, Encoding.UTF8).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
                    // With only a header, or nothing, no rows are read and crossRefs becomes an
                    // empty list.
                    if (crLines.Length > 1)
                    {
                        // Fields are split on every comma with no quote handling, and header names
                        // must match exactly after trimming.
                        string[] crHead = crLines[0].Split(',').Select(x => x.Trim()).ToArray();
                        int ib = Array.IndexOf(crHead, "brand"), ifm = Array.IndexOf(crHead, "foreign_model"), iom = Array.IndexOf(crHead, "our_model"), inote = Array.IndexOf(crHead, "note");
                        if (ib < 0 || ifm < 0 || iom < 0) r.Errors.Add("crossref.csv 表头需含 brand,foreign_model,our_model 列");
                        else for (int i = 1; i < crLines.Length; i++)
                        {
                            // With header brand,foreign_model,our_model,note the indexes are 0, 1,
                            // 2 and 3, so a row needs at least three fields and a missing note
                            // becomes an empty string.
                            string[] cols = crLines[i].Split(',');
                            // The row must reach the brand, foreign_model and our_model columns;
                            // the note column is optional.
                            if (cols.Length <= Math.Max(ib, Math.Max(ifm, iom))) { r.Errors.Add("crossref.csv 第 " + (i + 1) + " 行字段不足"); continue; }
                            string brand = cols[ib].Trim(), fm = cols[ifm].Trim(), om = cols[iom].Trim();
                            if (string.IsNullOrEmpty(brand) || string.IsNullOrEmpty(fm) || string.IsNullOrEmpty(om)) { r.Errors.Add("crossref.csv 第 " + (i + 1) + " 行有空字段"); continue; }
                            // A row naming a model code not among the built variants is an error,
                            // not a warning.
                            if (!validCodes.Contains(om)) r.Errors.Add("crossref.csv: 我方型号不存在 " + om + " (" + brand + " " + fm + ")");
                            else rows.Add(new CrossRefRow { brand = brand, foreignModel = fm, ourModel = om, note = (inote >= 0 && inote < cols.Length) ? cols[inote].Trim() : "" });
                        }
                    }
                    // Any cross-reference error stops the build before crossRefs is set.
                    if (r.Errors.Count > 0) { r.Ok = false; return r; }
                    cat.crossRefs = rows;
                }

                // 源目录根下 parametric-vectors.json(参数化系列向量)
                // → 校验可解析后原样 COPY 进成果包
                string pvPath = Path.Combine(sourceDir, "parametric-vectors.json");
                if (File.Exists(pvPath))
                {
                    // The file is parsed only to check that it is valid JSON; the original bytes
                    // are what get packaged. A file that fails to parse stops the build.
                    try { json.DeserializeObject(File.ReadAllText(pvPath, Encoding.UTF8)); attSrcPairs.Add(new Tuple<string, string>(pvPath, "parametric-vectors.json")); }
                    catch (Exception ex) { r.Errors.Add("parametric-vectors.json 解析失败: " + ex.Message); r.Ok = false; return r; }
                }

                // 组 staging -> zip
                string staging = Path.Combine(Path.GetTempPath(), "opcbuild_" + Guid.NewGuid().ToString("N"));
                // The staging folder name carries a new GUID in N format, so parallel builds do
                // not share a folder.
                Directory.CreateDirectory(staging);
                try
                {
                    // 1) STEP
                    foreach (Series ser in fullSeries)
                        foreach (Variant v in ser.variants ?? new List<Variant>())
                        {
                            // The staged path follows the variant's step path, but the source is
                            // found in stepDir by file name only, through
                            // OpcBuilder.ResolveStepFile. Two variants with the same step path
                            // write one copy.
                            string dst = Path.Combine(staging, v.step.Replace('/', '\\'));
                            Directory.CreateDirectory(Path.GetDirectoryName(dst));
                            string stepFile = OpcBuilder.ResolveStepFile(stepDir, Path.GetFileName(v.step.Replace('/', '\\')));
                            File.Copy(Path.Combine(stepDir, stepFile), dst, true);
                        }
                    // 2) 附件
                    foreach (var pr in attSrcPairs)
                    {
                        string dst = Path.Combine(staging, pr.Item2.Replace('/', '\\'));
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        File.Copy(pr.Item1, dst, true);
                    }
                    // 3) catalog.json
                    File.WriteAllText(Path.Combine(staging, "catalog.json"), json.Serialize(cat), new UTF8Encoding(true));
                    // 4) zip
                    string outDir = Path.GetDirectoryName(outPath);
                    // A bare file name has no directory part, so nothing is created.
                    if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
                    // An existing package is deleted first because ZipFile.CreateFromDirectory
                    // does not overwrite an existing file.
                    if (File.Exists(outPath)) File.Delete(outPath);
                    // includeBaseDirectory false puts catalog.json and the other entries at the
                    // zip root, where OpcPackage looks them up. The catalogue was written with a
                    // UTF-8 BOM, which the reader's StreamReader accepts.
                    ZipFile.CreateFromDirectory(staging, outPath, CompressionLevel.Optimal, false);
                    // OutputPath is set only after the zip is written.
                    r.OutputPath = outPath;
                }
                finally { Directory.Delete(staging, true); }
            }
            catch (Exception ex) { r.Errors.Add("全量打包异常: " + ex.Message); r.Ok = false; }
            // Reached both on success and after a caught exception; callers check Ok and Errors.
            return r;
        }
    }
}
