/*
 * Builds a zipped catalog package from a CSV parameter table, a folder of STEP files and optional
 * attachments. Build checks its inputs and lets ReadCsvVariants turn rows into variants,
 * collecting problems in the shared BuildResult. It then stages the STEP copies, the attachments
 * and a serialized catalog.json in a temporary folder and zips that folder to outPath. Build
 * writes variants and attachments onto the Series passed in. AutoDetectParameters reads the same
 * CSV layout (column 0 is the model code, plus a step_file column) to propose parameter
 * definitions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Web.Script.Serialization;
using System.Globalization;

namespace Tortebex.Catalog.Core
{
    /// <summary>
    /// A kind of "dimDrawing" is stored under the folder dim-drawing. Any other kind is used as the
    /// folder name unchanged.
    /// </summary>
    public class BuildAttachmentSpec
    {
        public string kind;
        public string lang;
        public string source;
        public string model;
    }

    /// <summary>
    /// Ok is cleared whenever an error is recorded. Warnings leave it set.
    /// </summary>
    public class BuildResult
    {
        public bool Ok;
        public string OutputPath;
        public List<string> Errors = new List<string>();
        public List<string> Warnings = new List<string>();
    }

    /// <summary>打包向导: 参数表(CSV) + 图纸/STEP → 包。</summary>
    public static class OpcBuilder
    {
        public static List<ParameterDef> AutoDetectParameters(string csvPath)
        {
            var defs = new List<ParameterDef>();
            var lines = File.ReadAllLines(csvPath, Encoding.UTF8).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
            if (lines.Length < 2) return defs;
            var header = lines[0].Split(',').Select(x => x.Trim()).ToArray();
            // Rows shorter than the header, or with an empty model code, are dropped here without
            // any report.
            var rows = lines.Skip(1).Select(l => l.Split(',')).Where(c => c.Length >= header.Length && !string.IsNullOrWhiteSpace(c[0])).ToList();
            for (int i = 1; i < header.Length; i++) // col0=modelCode
            {
                string code = header[i];
                if (code == "step_file") continue;
                var vals = rows.Select(r => r[i].Trim()).Distinct().ToList();
                // A column counts as numeric when it has at least one non-empty cell and all
                // non-empty cells parse. For example, "10", "12.5" and "" give a number column,
                // while "10" and "M8" give an enum.
                bool num = vals.Any(v => v.Length > 0) && vals.Where(v => v.Length > 0).All(v => { double d; return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d); });
                // Distinct runs on the raw text before parsing, so "10" and "10.0" both survive
                // and become two entries of 10. Numbers are sorted ascending; enum strings keep
                // first-seen order, empty cells included.
                var valObjs = num ? vals.Where(v => v.Length > 0).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).OrderBy(d => d).Cast<object>().ToList()
                                   : vals.Cast<object>().ToList();
                // Every numeric column gets the unit "mm", and all three names are the header
                // text.
                defs.Add(new ParameterDef
                {
                    code = code, nameZh = code, nameEn = code,
                    unit = num ? "mm" : "", type = num ? "number" : "enum", values = valObjs
                });
            }
            return defs;
        }

        public static BuildResult Build(string outPath, string catalogName, string catalogVersion,
            string catCode, string catNameZh, string catNameEn,
            Series series, string csvPath, string stepDir, List<BuildAttachmentSpec> attachments)
        {
            var r = new BuildResult { Ok = true };
            try
            {
                if (!File.Exists(csvPath)) { r.Errors.Add("CSV 不存在: " + csvPath); r.Ok = false; return r; }
                if (!Directory.Exists(stepDir)) { r.Errors.Add("STEP 目录不存在: " + stepDir); r.Ok = false; return r; }

                // Row errors accumulate in r. Any single error aborts the whole build, even when
                // other rows were read successfully.
                var variants = ReadCsvVariants(series, csvPath, stepDir, r);
                if (r.Errors.Count > 0 || variants == null || variants.Count == 0)
                {
                    if (variants == null || variants.Count == 0) r.Errors.Add("无有效变体");
                    r.Ok = false; return r;
                }
                // catalogNameEn reuses catalogName. The package holds exactly one category and
                // this one series.
                var cat = new Catalog
                {
                    schemaVersion = OpcPackage.SupportedSchemaVersion, catalogName = catalogName, catalogNameEn = catalogName,
                    catalogVersion = catalogVersion, defaultLang = "zh",
                    langs = new List<string> { "zh", "en" },
                    categories = new List<Category> { new Category { code = catCode, nameZh = catNameZh, nameEn = catNameEn, series = new List<string> { series.code } } },
                    series = new List<Series> { series }
                };
                // The catalog refers to this same Series object, so assigning variants here still
                // reaches the JSON written in step 3.
                series.variants = variants;

                // A unique temporary folder per build. The finally block deletes it whether
                // zipping succeeds or throws.
                var staging = Path.Combine(Path.GetTempPath(), "opcbuild_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                try
                {
                    // 1 step files
                    foreach (var v in variants)
                    {
                        // v.step is "step/<name>" from ReadCsvVariants; slashes become backslashes
                        // for the local path.
                        var dst = Path.Combine(staging, v.step.Replace('/', '\\'));
                        Directory.CreateDirectory(Path.GetDirectoryName(dst));
                        // The source may resolve to the .stp alternative, while dst keeps the
                        // CSV's name, so the package stores the file under the name the catalog
                        // refers to.
                        var resolved = ResolveStepFile(stepDir, Path.GetFileName(v.step.Replace('/', '\\')));
                        // Variants may share one STEP file, so a copy already there is overwritten.
                        File.Copy(Path.Combine(stepDir, resolved), dst, true);
                    }
                    // 2 attachments
                    foreach (var at in attachments ?? new List<BuildAttachmentSpec>())
                    {
                        // A missing attachment source is only a warning and does not clear Ok.
                        if (!File.Exists(at.source)) { r.Warnings.Add("附件源文件缺失, 跳过: " + at.source); continue; }
                        var kindDir = at.kind == "dimDrawing" ? "dim-drawing" : at.kind;
                        // The catalog keeps a forward-slash path, while the disk copy below uses
                        // backslashes.
                        var relName = "docs/" + kindDir + "/" + Path.GetFileName(at.source);
                        Directory.CreateDirectory(Path.Combine(staging, "docs", kindDir));
                        File.Copy(at.source, Path.Combine(staging, relName.Replace('/', '\\')), true);
                        series.attachments = series.attachments ?? new List<Attachment>();
                        series.attachments.Add(new Attachment { kind = at.kind, lang = at.lang, path = relName, model = at.model });
                    }
                    // 3 catalog.json
                    var ser = new JavaScriptSerializer();
                    var json = ser.Serialize(cat);
                    // UTF8Encoding(true) writes a byte-order mark at the start of catalog.json.
                    File.WriteAllText(Path.Combine(staging, "catalog.json"), json, new UTF8Encoding(true));
                    // 4 zip → .opc
                    string outDir = Path.GetDirectoryName(outPath);
                    if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
                    // ZipFile.CreateFromDirectory fails if the destination already exists, so any
                    // earlier output is removed first.
                    if (File.Exists(outPath)) File.Delete(outPath);
                    // With includeBaseDirectory false, catalog.json, step/ and docs/ sit at the
                    // archive root.
                    ZipFile.CreateFromDirectory(staging, outPath, CompressionLevel.Optimal, false);
                    r.OutputPath = outPath;
                }
                finally { Directory.Delete(staging, true); }
            }
            catch (Exception ex) { r.Errors.Add("打包异常: " + ex.Message); r.Ok = false; }
            return r;
        }

        /// <summary>STEP 文件名匹配: 优先精确匹配, 其次扩展名容错(→ .stp)。</summary>
        public static string ResolveStepFile(string stepDir, string stepName)
        {
            // Returns a file name relative to stepDir, not a full path. For example, if "a.step"
            // is absent but "a.stp" exists, the result is "a.stp". It returns null when neither
            // exists.
            if (File.Exists(Path.Combine(stepDir, stepName))) return stepName;
            var alt = Path.ChangeExtension(stepName, ".stp");
            if (File.Exists(Path.Combine(stepDir, alt))) return alt;
            return null;
        }

        public static List<Variant> ReadCsvVariants(Series series, string csvPath, string stepDir, BuildResult r)
        {
            var lines = File.ReadAllLines(csvPath, Encoding.UTF8).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
            if (lines.Length < 2) { r.Errors.Add("CSV 无数据行: " + csvPath); return null; }
            var header = lines[0].Split(',').Select(x => x.Trim()).ToArray();
            // step_file may be any column; only its presence is required.
            if (!header.Contains("step_file")) { r.Errors.Add("CSV 缺少 step_file 列: " + csvPath); return null; }
            var variants = new List<Variant>();
            var seen = new HashSet<string>();
            foreach (var line in lines.Skip(1))
            {
                var cells = line.Split(',');
                if (cells.Length < header.Length) { r.Errors.Add("CSV 行字段不足: " + line); continue; }
                string modelCode = cells[0].Trim();
                if (string.IsNullOrEmpty(modelCode)) { r.Errors.Add("CSV 行缺型号编码: " + line); continue; }
                // The first row with a given model code is kept, and later duplicates are reported
                // and skipped.
                if (!seen.Add(modelCode)) { r.Errors.Add("型号编码重复: " + modelCode); continue; }
                var prs = new Dictionary<string, object>();
                for (int i = 1; i < header.Length; i++)
                {
                    string code = header[i];
                    if (code == "step_file") continue;
                    // Header columns that name no series parameter are ignored.
                    var def = (series.parameters ?? new List<ParameterDef>()).FirstOrDefault(x => x.code == code);
                    if (def == null) continue;
                    string raw = i < cells.Length ? cells[i].Trim() : "";
                    if (def.type == "number" || def.type == "range")
                    {
                        double d;
                        // A failed parse leaves the parameter unset, so the row also fails the
                        // completeness check below and is skipped.
                        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) prs[code] = d;
                        else r.Errors.Add("参数值非数字: " + modelCode + " / " + code + "=" + raw);
                    }
                    else prs[code] = raw;
                }
                // Compares counts only: a series parameter with no CSV column leaves every row
                // short.
                if (prs.Count < (series.parameters ?? new List<ParameterDef>()).Count) { r.Errors.Add("参数不全: " + modelCode); continue; }
                int stepIdx = Array.IndexOf(header, "step_file");
                string stepName = stepIdx < cells.Length ? cells[stepIdx].Trim() : "";
                if (ResolveStepFile(stepDir, stepName) == null) { r.Errors.Add("STEP 文件缺失: " + stepName); continue; }
                // The "step/" prefix is the path used both for staging and for HasAsset lookups in
                // the validator.
                variants.Add(new Variant { modelCode = modelCode, @params = prs, step = "step/" + stepName });
            }
            // Returns null rather than an empty list; Build treats both as "no valid variants".
            return variants.Count > 0 ? variants : null;
        }
    }
}
