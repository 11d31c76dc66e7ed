/*
 * Builds one product series into an .opc catalog package through a five-tab window. The series can
 * come from a CSV parameter table and a STEP folder, from a per-series meta.json in a source
 * directory, or from a series pulled out of the package open in the owner window. Every input path
 * fills the same shared state: the header text boxes and three BindingLists behind the parameter,
 * rule and attachment grids. SaveConfig and LoadMetaFile round-trip that state through a
 * SeriesMeta JSON file. DoBuild turns it into a Series for OpcBuilder.Build, while RebuildFull
 * rebuilds the whole catalog from the source directory through FullCatalogBuilder. Built packages
 * are reopened for validation and can replace the owner's package.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Tortebex.Catalog.Core;
using Rule = Tortebex.Catalog.Core.Rule;

namespace Tortebex.Catalog.App
{
    /// <summary>
    /// The constructor builds every tab before calling ReloadSeriesList, because picking a series
    /// reaches into controls created by later tabs, such as _tbOut in step 5 and the grids of steps
    /// 2, 4 and 5.
    /// </summary>
    public class BuilderWindow : Window
    {
        /// <summary>
        /// Supplies the open package for ImportFromPackage and receives built packages through
        /// ReplacePackage; it is also set as Owner, so this window and its dialogs center on it.
        /// </summary>
        private MainWindow _owner;
        private TextBox _tbSeriesCode, _tbSeriesZh, _tbSeriesEn, _tbCatName, _tbVer;
        private TextBox _tbCsv, _tbStepDir;
        private TextBlock _lbPreviewCount;
        /// <summary>
        /// _gridPreview generates its columns from the DataTable built in PreviewCsv; the other
        /// three grids use fixed columns bound to the row classes held in the BindingLists below.
        /// </summary>
        private DataGrid _gridPreview, _gridParams, _gridRules, _gridAttach;
        private TextBox _tbOut;
        private TextBlock _tbResult;
        private TextBox _tbSrcDir;   // 数据源目录
        private ComboBox _cbSeries;

        /// <summary>
        /// Shared editable state for steps 2, 4 and 5: every loader clears and refills these same
        /// list instances instead of replacing them, so the grids keep showing them, and
        /// BindingList tells a grid about adds and removes.
        /// </summary>
        private BindingList<ParamRow> _paramRows = new BindingList<ParamRow>();
        private BindingList<RuleRow> _ruleRows = new BindingList<RuleRow>();
        private BindingList<AttachmentRow> _attRows = new BindingList<AttachmentRow>();
        /// <summary>
        /// Hold the last previewed CSV: _header is the trimmed first non-blank line and _csvRows
        /// the accepted data rows; here they only feed the preview grid and its count, since
        /// DoBuild passes the CSV path on instead.
        /// </summary>
        private List<string[]> _csvRows = new List<string[]>();
        private string[] _header;

        public BuilderWindow(MainWindow owner)
        {
            _owner = owner;
            Title = "目录制作器 Builder (维护入口)";
            Width = 900; Height = 720; MinWidth = 760; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Owner = owner;

            var dock = new DockPanel { Margin = new Thickness(10) };

            // 系列信息栏
            var info = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Four equal star columns and three rows; the five text boxes take all of row 0 and
            // column 0 of row 1, and the save/load buttons sit in column 1 of row 1 beside the
            // version box.
            for (int i = 0; i < 4; i++) info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            info.RowDefinitions.Add(new RowDefinition());
            info.RowDefinitions.Add(new RowDefinition());
            info.RowDefinitions.Add(new RowDefinition());
            _tbSeriesCode = AddField(info, 0, 0, "系列代码 Series code");
            _tbSeriesZh = AddField(info, 1, 0, "系列中文名 Name (zh)");
            _tbSeriesEn = AddField(info, 2, 0, "系列英文名 Name (en)");
            _tbCatName = AddField(info, 3, 0, "分类名 Category");
            _tbVer = AddField(info, 0, 1, "目录版本 Version");
            // 第2行: 保存/加载配置
            var cfgPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            var btnSaveCfg = new Button { Content = "保存配置", Width = 100, Margin = new Thickness(0, 0, 8, 0) };
            btnSaveCfg.Click += (s, e) => SaveConfig();
            var btnLoadCfg = new Button { Content = "加载配置", Width = 100 };
            btnLoadCfg.Click += (s, e) => LoadConfig();
            cfgPanel.Children.Add(btnSaveCfg); cfgPanel.Children.Add(btnLoadCfg);
            Grid.SetColumn(cfgPanel, 1); Grid.SetRow(cfgPanel, 1);
            info.Children.Add(cfgPanel);
            DockPanel.SetDock(info, Dock.Top);
            dock.Children.Add(info);

            // 向导
            var tabs = new TabControl();
            // The tabs are built in this order and each BuildStep method assigns the fields it
            // creates, so no loader may run before all five exist.
            tabs.Items.Add(BuildStep1());
            tabs.Items.Add(BuildStep2());
            tabs.Items.Add(BuildStep3());
            tabs.Items.Add(BuildStep4());
            tabs.Items.Add(BuildStep5());
            dock.Children.Add(tabs);

            Content = dock;
            // Only fills the series drop-down; no item is selected, so OpenSeriesFromSource is not
            // triggered and the form starts empty.
            ReloadSeriesList();
        }

        /// <summary>
        /// Places a text box in the given cell and uses the label only as its tooltip, so the
        /// header boxes carry no visible captions.
        /// </summary>
        private TextBox AddField(Grid g, int col, int row, string hint)
        {
            var tb = new TextBox { Margin = new Thickness(0, 0, 8, 4) };
            Grid.SetColumn(tb, col); Grid.SetRow(tb, row);
            g.Children.Add(tb);
            if (!string.IsNullOrEmpty(hint)) tb.ToolTip = hint;
            return tb;
        }

        // ---------------- Step 1: CSV 导入 ----------------
        private TabItem BuildStep1()
        {
            var panel = new DockPanel { Margin = new Thickness(6) };
            // 数据源目录栏
            var srcPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            srcPanel.Children.Add(new TextBlock { Text = "数据源目录:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
            // Starts from a folder derived from the application directory; GetSourceDir treats the
            // box as unset whenever the typed folder does not exist.
            _tbSrcDir = new TextBox { Width = 300, Margin = new Thickness(0, 0, 6, 0), Text = DefaultSourceDir() };
            srcPanel.Children.Add(_tbSrcDir);
            var btnPickSrc = new Button { Content = "选择...", Width = 60, Margin = new Thickness(0, 0, 10, 0) };
            btnPickSrc.Click += (s, e) => {
                var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "选择目录源目录 (含 catalog.json + series\\ + csv\\ + step\\)" };
                // After a folder is chosen the series list is reloaded from its series subfolder,
                // which clears the drop-down and any previous selection.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) { _tbSrcDir.Text = dlg.SelectedPath; ReloadSeriesList(); }
            };
            srcPanel.Children.Add(btnPickSrc);
            _cbSeries = new ComboBox { Width = 150, Margin = new Thickness(0, 0, 10, 0) };
            // Each selection change reloads the form from the source directory, overwriting
            // unsaved edits; clearing the items also fires this, and OpenSeriesFromSource then
            // returns because nothing is selected.
            _cbSeries.SelectionChanged += (s, e) => OpenSeriesFromSource();
            srcPanel.Children.Add(_cbSeries);
            var btnRebuild = new Button { Content = "重建全量目录", Width = 120, FontWeight = FontWeights.Bold };
            // Works on the source directory alone; the fields and grids of this form play no part
            // in the rebuild.
            btnRebuild.Click += (s, e) => RebuildFull();
            srcPanel.Children.Add(btnRebuild);
            DockPanel.SetDock(srcPanel, Dock.Top);
            panel.Children.Add(srcPanel);
            var topRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var btnCsv = new Button { Content = "选择参数表 CSV", Width = 130, Margin = new Thickness(0, 0, 6, 0) };
            // Choosing a CSV previews it and then replaces the parameter rows with ones detected
            // from the file, discarding parameter edits.
            btnCsv.Click += (s, e) => LoadCsv();
            _tbCsv = new TextBox { Width = 320, Margin = new Thickness(0, 0, 10, 0), IsReadOnly = true };
            var btnStepDir = new Button { Content = "选择 STEP 目录", Width = 130, Margin = new Thickness(0, 0, 6, 0) };
            btnStepDir.Click += (s, e) => PickStepDir();
            _tbStepDir = new TextBox { Width = 240, IsReadOnly = true };
            topRow.Children.Add(btnCsv); topRow.Children.Add(_tbCsv);
            topRow.Children.Add(btnStepDir); topRow.Children.Add(_tbStepDir);
            var btnImport = new Button { Content = "从当前数据包导入系列", Width = 170, Margin = new Thickness(10, 0, 0, 0) };
            btnImport.Click += (s, e) => ImportFromPackage();
            topRow.Children.Add(btnImport);
            DockPanel.SetDock(topRow, Dock.Top);
            panel.Children.Add(topRow);

            _lbPreviewCount = new TextBlock { Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(_lbPreviewCount, Dock.Top);
            panel.Children.Add(_lbPreviewCount);
            _gridPreview = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true };
            panel.Children.Add(_gridPreview);

            return new TabItem { Header = "1. 导入 Import", Content = panel };
        }

        private void LoadCsv()
        {
            var dlg = new OpenFileDialog
            {
                Filter = "CSV 参数表 (*.csv)|*.csv",
                Title = "选择参数表 (首列=型号编码, 含 step_file 列)"
            };
            if (dlg.ShowDialog() != true) return;
            try
            {
                // The path is shown before parsing, so after a parse error the box names the
                // failed file while the preview and parameter rows are not refreshed.
                _tbCsv.Text = dlg.FileName;
                PreviewCsv(dlg.FileName);
                // AutoParams reads the path back from _tbCsv rather than taking it as an argument,
                // which is why the text box must be set first.
                AutoParams();
            }
            catch (Exception ex)
            {
                MessageBox.Show("CSV 读取失败: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PreviewCsv(string path)
        {
            // Blank lines are dropped before indexing, so the header is the first non-blank line;
            // a file with no such line makes lines[0] throw, and each caller turns that into an
            // error box.
            var lines = File.ReadAllLines(path, Encoding.UTF8).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
            _header = lines[0].Split(',').Select(x => x.Trim()).ToArray();
            // A data row is kept only when it has at least as many fields as the header and a
            // non-blank first field. Example: with header model_code,bore,step_file, the row X1,16
            // is dropped, while X1,16,X1.step,extra is kept and its fourth field is never shown.
            _csvRows = lines.Skip(1).Select(l => l.Split(',')).Where(c => c.Length >= _header.Length && !string.IsNullOrWhiteSpace(c[0])).ToList();

            var dt = new System.Data.DataTable();
            foreach (var h in _header) dt.Columns.Add(h);
            // Only the first 50 accepted rows go into the table, while the label reports the full
            // count of accepted rows.
            foreach (var c in _csvRows.Take(50)) { var r = dt.NewRow(); for (int i = 0; i < _header.Length; i++) r[i] = c[i]; dt.Rows.Add(r); }
            _gridPreview.ItemsSource = dt.DefaultView;
            _lbPreviewCount.Text = string.Format("共 {0} 行数据, 预览前 50 行", _csvRows.Count);
        }

        /// <summary>从当前主包已有系列反解出参数表 CSV / STEP + 参数 + 规则 + 附件 (现有型号可直接重打)</summary>
        private void ImportFromPackage()
        {
            var pkg = _owner.Package;
            if (pkg == null) { MessageBox.Show("主窗口未加载数据包, 请先打开 .opc", Title); return; }
            var cat = pkg.Catalog;
            // 列出系列供选择
            var pick = new Window { Title = "从当前数据包选择系列", Width = 420, Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this,
                MinWidth = 300, MinHeight = 300 };
            // Each series is wrapped in a SeriesChoice for the list, and the choice is read back
            // from SelectedItem after the dialog closes.
            var lb = new ListBox { Margin = new Thickness(8) };
            foreach (var s in cat.series)
            {
                lb.Items.Add(new SeriesChoice { Series = s });
            }
            var ok = new Button { Content = "确定 OK", Width = 90, IsDefault = true, Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right };
            // Setting DialogResult closes the picker and makes ShowDialog return true; closing it
            // any other way, or pressing OK with nothing selected, ends the import with no
            // changes.
            ok.Click += (s2, e2) => { pick.DialogResult = true; };
            var dock = new DockPanel();
            DockPanel.SetDock(ok, Dock.Bottom);
            dock.Children.Add(ok);
            dock.Children.Add(lb);
            pick.Content = dock;
            if (pick.ShowDialog() != true || lb.SelectedItem == null) return;
            var series = ((SeriesChoice)lb.SelectedItem).Series;

            try
            {
                // 放到临时工作目录
                string work = Path.Combine(Path.GetTempPath(), "tortebex_builder", series.code);
                // Creating the step subfolder also creates the per-series work folder under the
                // temp directory; importing the same series code again writes into the same
                // folder, replacing files of the same name.
                Directory.CreateDirectory(Path.Combine(work, "step"));

                // 1) CSV: model_code + 各参数列 + step_file
                var csv = new System.Text.StringBuilder();
                // The header lays out the model code first, one column per parameter code in
                // definition order, and step_file last.
                var header = new List<string> { "model_code" };
                foreach (var pd in (series.parameters ?? new List<ParameterDef>())) header.Add(pd.code);
                header.Add("step_file");
                csv.AppendLine(string.Join(",", header));
                foreach (var v in (series.variants ?? new List<Variant>()))
                {
                    var cols = new List<string> { v.modelCode };
                    foreach (var pd in (series.parameters ?? new List<ParameterDef>()))
                    {
                        object val;
                        // A variant with no value for a parameter gets an empty field; values are
                        // written with invariant culture, so decimals use a dot.
                        string sv = v.@params != null && v.@params.TryGetValue(pd.code, out val)
                            ? Convert.ToString(val, CultureInfo.InvariantCulture) : "";
                        // A field containing a comma or quote is wrapped in quotes with inner
                        // quotes doubled, so the value a,b is written as "a,b".
                        if (sv.Contains(",") || sv.Contains("\"")) sv = "\"" + sv.Replace("\"", "\"\"") + "\"";
                        cols.Add(sv);
                    }
                    // Only the file name of the stored asset path is written, after backslashes
                    // become slashes; for instance step\X1.step becomes X1.step, matching the flat
                    // step folder filled below.
                    cols.Add(Path.GetFileName((v.step ?? "").Replace('\\', '/')));
                    csv.AppendLine(string.Join(",", cols));
                }
                string csvPath = Path.Combine(work, series.code + ".csv");
                File.WriteAllText(csvPath, csv.ToString(), Encoding.UTF8);

                // 2) STEP 文件
                var seen = new HashSet<string>();
                foreach (var v in (series.variants ?? new List<Variant>()))
                {
                    // The set keeps one extraction per distinct asset path and skips null variants
                    // and ones without a STEP path; if reading or writing one asset throws, that
                    // file is left out and the loop goes on.
                    if (v == null || string.IsNullOrEmpty(v.step) || !seen.Add(v.step)) continue;
                    try { File.WriteAllBytes(Path.Combine(work, "step", Path.GetFileName(v.step.Replace('\\', '/'))), pkg.ReadAsset(v.step)); }
                    catch { }
                }

                // 3) UI 字段
                _tbSeriesCode.Text = series.code;
                _tbSeriesZh.Text = series.nameZh ?? "";
                _tbSeriesEn.Text = series.nameEn ?? "";
                _tbVer.Text = cat.catalogVersion ?? "";
                // The category shown is the first one whose series list holds this code; when none
                // does, the category box is cleared.
                var category = cat.categories.FirstOrDefault(c => c.series != null && c.series.Contains(series.code));
                _tbCatName.Text = category != null ? (category.nameZh ?? "") : "";
                // The CSV and STEP boxes now point at the extracted files, so a build from this
                // state reads them just like a CSV and folder picked by hand.
                _tbCsv.Text = csvPath;
                _tbStepDir.Text = Path.Combine(work, "step");
                PreviewCsv(csvPath);

                // 4) 参数定义
                _paramRows.Clear();
                foreach (var p in (series.parameters ?? new List<ParameterDef>()))
                {
                    // Types other than number are shown as enum, the two choices of the Type
                    // column; values and the display map are flattened into the comma text that
                    // ParseValues and ParseDisplay read back.
                    _paramRows.Add(new ParamRow
                    {
                        Code = p.code, NameZh = p.nameZh ?? "", NameEn = p.nameEn ?? "",
                        Unit = p.unit ?? "", Type = p.type == "number" ? "number" : "enum",
                        Values = string.Join(",", (p.values ?? new List<object>()).Select(x => Convert.ToString(x, CultureInfo.InvariantCulture))),
                        Keywords = p.keywords ?? "",
                        Display = FormatDisplay(p.display)
                    });
                }
                _gridParams.ItemsSource = _paramRows;

                // 5) 规则
                _ruleRows.Clear();
                foreach (var r in (series.rules ?? new List<Rule>()))
                {
                    // A rule missing its If or Then part gets empty text and the default operator
                    // for that side, eq or in, as a new row from the Add button does; BuildRule
                    // later drops a row whose parameter text is blank.
                    _ruleRows.Add(new RuleRow
                    {
                        CondParam = r.If != null ? r.If.Param : "", CondOp = r.If != null ? r.If.Op : "eq",
                        CondValue = r.If != null ? ValToStr(r.If.Value) : "",
                        ThenParam = r.Then != null ? r.Then.Param : "", ThenOp = r.Then != null ? r.Then.Op : "in",
                        ThenValues = r.Then != null ? ValToStr(r.Then.Value) : ""
                    });
                }
                _gridRules.ItemsSource = _ruleRows;

                // 6) 附件 (从包内按 series.attachments[].path 提取后)
                _attRows.Clear();
                foreach (var a in (series.attachments ?? new List<Attachment>()))
                {
                    if (string.IsNullOrEmpty(a.path)) continue;
                    // Attachments are copied by file name into a manual subfolder; a row is added
                    // only after its bytes were written, so one that fails to extract is left out
                    // of the grid and of the count shown below.
                    string tmp = Path.Combine(work, "manual", Path.GetFileName(a.path.Replace('\\', '/')));
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                        File.WriteAllBytes(tmp, pkg.ReadAsset(a.path));
                        _attRows.Add(new AttachmentRow { Kind = a.kind, Lang = a.lang ?? "", Source = tmp, Model = a.model ?? "" });
                    }
                    catch { }
                }
                _gridAttach.ItemsSource = _attRows;

                // 按系列编码自动命名输出, 避免 "以数据包名/源名" 的占位含义混淆
                _tbOut.Text = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "sample", series.code + "_edited.opc");
                // The parameter, rule and attachment counts come from the filled grids, while the
                // variant count comes from the package series itself.
                MessageBox.Show(string.Format(
                    "已导入系列 {0}: {1} 个变体, {2} 个参数, {3} 条规则, {4} 个附件\n\n源文件在 {5}",
                    series.code, series.variants == null ? 0 : series.variants.Count,
                    _paramRows.Count, _ruleRows.Count, _attRows.Count, work), Title);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入失败: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PickStepDir()
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "选择 STEP 文件目录" };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) _tbStepDir.Text = dlg.SelectedPath;
        }

        // ---------- 数据源目录 ----------
        private string DefaultSourceDir()
        {
            // Returns the absolute form of a catalog folder inside a data folder one level above
            // the application directory; it is only the starting text of the source box.
            return System.IO.Path.GetFullPath(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "cylarel-data", "catalog"));
        }
        private string GetSourceDir()
        {
            // Returns null, not an empty string, for a blank or missing folder, and every caller
            // checks for null; the null check on _tbSrcDir covers calls made before step 1 has
            // been built.
            string d = _tbSrcDir != null ? _tbSrcDir.Text.Trim() : "";
            return Directory.Exists(d) ? d : null;
        }
        /// <summary>加载可用系列列表 (series/*.meta.json)</summary>
        private void ReloadSeriesList()
        {
            // Clearing first means a source directory without a series folder leaves the drop-down
            // empty instead of listing the old folder's series.
            _cbSeries.Items.Clear();
            string src = GetSourceDir(); if (src == null) return;
            string sdir = Path.Combine(src, "series");
            if (!Directory.Exists(sdir)) return;
            // Series codes are the file names with .meta.json removed, sorted by full path; for
            // example series\ABC.meta.json is listed as ABC.
            foreach (var f in Directory.GetFiles(sdir, "*.meta.json").OrderBy(x => x))
                _cbSeries.Items.Add(Path.GetFileName(f).Replace(".meta.json", ""));
        }
        /// <summary>从数据源目录加载系列 Excel-like 状态: meta.json + csv</summary>
        private void OpenSeriesFromSource()
        {
            // Also runs when the items are cleared; SelectedItem is then null and nothing happens.
            if (_cbSeries.SelectedItem == null) return;
            string src = GetSourceDir(); if (src == null) return;
            string code = (string)_cbSeries.SelectedItem;
            try
            {
                // The meta file sets the header fields and all three grids first; the CSV, STEP
                // folder, version and output path follow. A missing meta file throws before any
                // field changes, and the catch leaves the form as it was.
                LoadMetaFile(Path.Combine(src, "series", code + ".meta.json"));
                string csv = Path.Combine(src, "csv", code + ".csv");
                // A missing CSV keeps the previous CSV path and preview; the parameter rows come
                // from the meta file, not from AutoParams.
                if (File.Exists(csv)) { _tbCsv.Text = csv; PreviewCsv(csv); }
                // The STEP folder is set to the source's step subfolder without checking that it
                // exists.
                _tbStepDir.Text = Path.Combine(src, "step");
                // The version always comes from catalog.json in the source root, replacing
                // anything typed; when it can't be read, the box is cleared.
                _tbVer.Text = ReadCatalogVersion(src) ?? "";
                // 输出名按系列编码自动命名, 避免 "以数据包名/源名" 的占位含义混淆
                _tbOut.Text = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "sample", code + "_edited.opc");
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开系列失败: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private string ReadCatalogVersion(string src)
        {
            try
            {
                // Any failure, a missing file or invalid JSON alike, comes back as null so callers
                // can substitute a default.
                string f = Path.Combine(src, "catalog.json"); if (!File.Exists(f)) return null;
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var c = ser.Deserialize<Catalog.Core.Catalog>(File.ReadAllText(f, Encoding.UTF8));
                return c != null ? c.catalogVersion : null;
            }
            catch { return null; }
        }

        /// <summary>全量从数据源目录重建产物, 写入 sample\SelreRix_&lt;版本&gt;.opc, 可选回填主窗口</summary>
        private void RebuildFull()
        {
            string src = GetSourceDir();
            // Stops before any file is written when the folder box does not name an existing
            // directory.
            if (src == null) { MessageBox.Show("数据源目录无效: " + (_tbSrcDir == null ? "" : _tbSrcDir.Text) + "\n(需含 catalog.json + series\\ + csv\\ + step\\)", Title); return; }
            // Without a readable version the output is named SelreRix_0.1.opc.
            string ver = ReadCatalogVersion(src) ?? "0.1";
            // The target sits in a sample folder one level above the application directory and is
            // named by catalog version, so each rebuild of one version targets the same file.
            string dst = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "sample", "SelreRix_" + ver + ".opc");
            // Errors and warnings are listed whether or not the build succeeded.
            var r = FullCatalogBuilder.BuildFromSourceDir(src, dst);
            var sb = new StringBuilder();
            sb.AppendLine(r.Ok ? "全量重建成功: " + dst : "全量重建失败");
            foreach (var e in r.Errors) sb.AppendLine("  [错误] " + e);
            foreach (var w in r.Warnings) sb.AppendLine("  [警告] " + w);
            if (r.Ok)
            {
                // 产物校验 (不动主窗口) + 摘要
                try
                {
                    // The built file is opened on its own, apart from the owner's package, only to
                    // count and validate; a failure here adds a line to the summary but does not
                    // turn the build into a failure.
                    using (var pv = OpcPackage.Open(dst))
                    {
                        // Counts all series and sums the variants of each.
                        int sc = pv.Catalog.series.Count, vc = pv.Catalog.series.Sum(s2 => s2.variants.Count);
                        sb.AppendLine("系列数: " + sc + " | 变体数: " + vc);
                        var issues = PackageValidator.Validate(pv);
                        int ie = issues.Count(i => i.Severity == "ERROR"), iw = issues.Count(i => i.Severity == "WARNING");
                        sb.AppendLine("校验: " + ie + " 错误, " + iw + " 警告");
                    }
                }
                catch (Exception ex) { sb.AppendLine("产物校验失败: " + ex.Message); }
            }
            // On success the summary comes with a Yes/No prompt, and Yes replaces the owner's
            // package with the new file. The else branch runs both on failure and on a No answer,
            // so after No the same summary appears again in a plain message box.
            if (r.Ok && MessageBox.Show(sb.ToString() + "\n\n是否加载到主窗口?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                _owner.ReplacePackage(dst);
            else
                MessageBox.Show(sb.ToString(), Title, MessageBoxButton.OK, r.Ok ? MessageBoxImage.Information : MessageBoxImage.Error);
        }

        /// <summary>
        /// Replaces the parameter rows with those detected from the CSV named in _tbCsv, using each
        /// code as both names until edited; with no path the list is simply left empty.
        /// </summary>
        private void AutoParams()
        {
            _paramRows.Clear();
            if (string.IsNullOrWhiteSpace(_tbCsv.Text)) return;
            foreach (var p in OpcBuilder.AutoDetectParameters(_tbCsv.Text))
            {
                _paramRows.Add(new ParamRow
                {
                    Code = p.code,
                    NameZh = p.code,
                    NameEn = p.code,
                    Unit = p.unit,
                    Type = p.type,
                    Values = string.Join(",", (p.values == null ? new List<object>() : p.values).Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))
                    ,Keywords = p.keywords ?? ""
                });
            }
            // Reassigns the same list instance that the grid already shows.
            _gridParams.ItemsSource = _paramRows;
        }

        // ---------------- Step 2: 参数 ----------------
        private TabItem BuildStep2()
        {
            // Code is read-only so it keeps matching its CSV column; Type offers only number and
            // enum, the two values DoBuild and BuildMetaFromUi map to.
            _gridParams = new DataGrid { AutoGenerateColumns = false, Margin = new Thickness(6) };
            _gridParams.Columns.Add(new DataGridTextColumn { Header = "参数代码 Code", Binding = new System.Windows.Data.Binding("Code"), IsReadOnly = true, Width = 100 });
            _gridParams.Columns.Add(new DataGridTextColumn { Header = "中文名 NameZh", Binding = new System.Windows.Data.Binding("NameZh"), Width = 110 });
            _gridParams.Columns.Add(new DataGridTextColumn { Header = "英文名 NameEn", Binding = new System.Windows.Data.Binding("NameEn"), Width = 110 });
            _gridParams.Columns.Add(new DataGridTextColumn { Header = "单位 Unit", Binding = new System.Windows.Data.Binding("Unit"), Width = 55 });
            _gridParams.Columns.Add(new DataGridComboBoxColumn { Header = "类型 Type", SelectedItemBinding = new System.Windows.Data.Binding("Type"), ItemsSource = new[] { "number", "enum" }, Width = 85 });
            _gridParams.Columns.Add(new DataGridTextColumn { Header = "取值 Values (逗号分隔)", Binding = new System.Windows.Data.Binding("Values"), Width = 170 });
            _gridParams.Columns.Add(new DataGridTextColumn { Header = "搜索关键词 Keywords (拼音/英文)", Binding = new System.Windows.Data.Binding("Keywords"), Width = 150 });
            // Edited as key:text pairs that ParseDisplay turns into a dictionary and FormatDisplay
            // turns back into text.
            _gridParams.Columns.Add(new DataGridTextColumn { Header = "显示名映射 Display (值:显示,值:显示)", Binding = new System.Windows.Data.Binding("Display"), Width = 200 });
            _gridParams.ItemsSource = _paramRows;

            var hint = new TextBlock
            {
                Text = "参数定义: Code 不可改; 补全中英文名; Type: number(数值, 支持范围搜索) / enum(枚举); Values 逗号分隔; Keywords 填拼音等供搜索; Display 格式 值:显示,值:显示 (如 :基本型,M:附磁石)。",
                Margin = new Thickness(6), TextWrapping = TextWrapping.Wrap
            };
            var panel = new DockPanel();
            DockPanel.SetDock(hint, Dock.Top);
            panel.Children.Add(hint);
            panel.Children.Add(_gridParams);
            return new TabItem { Header = "2. 参数 Parameters", Content = panel };
        }

        // ---------------- Step 3: 编码规则 ----------------
        private TabItem BuildStep3()
        {
            // This tab only explains how model codes and STEP file names are taken from the CSV;
            // it has no inputs, and both series builders fix the step name template to
            // {model}.step.
            var tip = new TextBlock
            {
                Text = "型号编码 = 参数表首列 (model_code), 直接沿用, 不做模板反解。\n" +
                       "STEP 文件命名 = 型号编码 + .step (对应 step_file 列)。\n" +
                       "生成时将校验: 编码唯一、STEP 文件存在、参数完整。",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            };
            var p = new StackPanel { Margin = new Thickness(6) };
            p.Children.Add(tip);
            return new TabItem { Header = "3. 编码 Coding", Content = p };
        }

        // ---------------- Step 4: 规则 ----------------
        private TabItem BuildStep4()
        {
            var panel = new DockPanel { Margin = new Thickness(6) };
            var btns = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var btnAdd = new Button { Content = "+ 添加规则", Width = 100, Margin = new Thickness(0, 0, 6, 0) };
            // New rows start with empty parameters, which BuildRule skips until both parameter
            // cells are filled.
            btnAdd.Click += (s, e) => _ruleRows.Add(new RuleRow { CondParam = "", CondOp = "eq", CondValue = "", ThenParam = "", ThenOp = "in", ThenValues = "" });
            var btnDel = new Button { Content = "- 删除所选", Width = 100 };
            // Removes the selected row from the bound list; when nothing is selected, or the
            // placeholder new row is, the cast yields null and nothing happens.
            btnDel.Click += (s, e) => { var r = _gridRules.SelectedItem as RuleRow; if (r != null) _ruleRows.Remove(r); };
            btns.Children.Add(btnAdd); btns.Children.Add(btnDel);
            DockPanel.SetDock(btns, Dock.Top);
            panel.Children.Add(btns);

            var hint = new TextBlock
            {
                Text = "规则: 若 条件(参数 运算符 值) 满足, 则 约束(参数 运算符 值列表) 必须满足, 否则该变体无效。\n" +
                       "例: 条件 bore eq 16 → 约束 stroke in 25,50 (即缸径16时行程仅可选25/50)。in 的值用逗号分隔。",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6)
            };
            DockPanel.SetDock(hint, Dock.Top);
            panel.Children.Add(hint);

            _gridRules = new DataGrid { AutoGenerateColumns = false };
            _gridRules.Columns.Add(new DataGridTextColumn { Header = "条件参数", Binding = new System.Windows.Data.Binding("CondParam"), Width = 105 });
            // Conditions offer eq, ne, in, gt, ge, lt, le and between, constraints only eq and in;
            // BuildRule parses in and between condition text as a list and the others as one
            // value.
            _gridRules.Columns.Add(new DataGridComboBoxColumn { Header = "条件运算符", SelectedItemBinding = new System.Windows.Data.Binding("CondOp"), ItemsSource = new[] { "eq", "ne", "in", "gt", "ge", "lt", "le", "between" }, Width = 95 });
            _gridRules.Columns.Add(new DataGridTextColumn { Header = "条件值", Binding = new System.Windows.Data.Binding("CondValue"), Width = 85 });
            _gridRules.Columns.Add(new DataGridTextColumn { Header = "约束参数", Binding = new System.Windows.Data.Binding("ThenParam"), Width = 105 });
            _gridRules.Columns.Add(new DataGridComboBoxColumn { Header = "约束运算符", SelectedItemBinding = new System.Windows.Data.Binding("ThenOp"), ItemsSource = new[] { "eq", "in" }, Width = 95 });
            _gridRules.Columns.Add(new DataGridTextColumn { Header = "约束值(逗号分隔)", Binding = new System.Windows.Data.Binding("ThenValues"), Width = 150 });
            _gridRules.ItemsSource = _ruleRows;
            panel.Children.Add(_gridRules);
            return new TabItem { Header = "4. 规则 Rules", Content = panel };
        }

        // ---------------- Step 5: 附件 + 生成 ----------------
        private TabItem BuildStep5()
        {
            var panel = new DockPanel { Margin = new Thickness(6) };

            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            var btnAdd = new Button { Content = "+ 添加附件", Width = 100, Margin = new Thickness(0, 0, 6, 0) };
            btnAdd.Click += (s, e) =>
            {
                var dlg = new OpenFileDialog { Filter = "附件 (*.png;*.jpg;*.pdf)|*.png;*.jpg;*.pdf", Title = "选择附件 (尺寸图/数据表)" };
                // A picked file is added with kind dimDrawing, language zh and no model binding,
                // all editable in the grid.
                if (dlg.ShowDialog() == true) _attRows.Add(new AttachmentRow { Kind = "dimDrawing", Lang = "zh", Source = dlg.FileName, Model = "" });
            };
            var btnDel = new Button { Content = "- 删除所选", Width = 100, Margin = new Thickness(0, 0, 10, 0) };
            btnDel.Click += (s, e) => { var r = _gridAttach.SelectedItem as AttachmentRow; if (r != null) _attRows.Remove(r); };
            // Default output path; opening or importing a series replaces it with a name built
            // from the series code.
            _tbOut = new TextBox { Width = 340, Text = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", "sample", "NewCatalog.opc") };
            row.Children.Add(btnAdd); row.Children.Add(btnDel);
            row.Children.Add(new TextBlock { Text = "输出 .opc:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            row.Children.Add(_tbOut);
            var btnBuild = new Button { Content = "生成数据包 Build", Width = 130, Margin = new Thickness(10, 0, 0, 0) };
            btnBuild.Click += (s, e) => DoBuild();
            row.Children.Add(btnBuild);
            DockPanel.SetDock(row, Dock.Top);
            panel.Children.Add(row);

            // With a fixed height and docked to the top, the grid leaves the rest of the tab to
            // the result text, which is the last child and so fills the remaining space.
            _gridAttach = new DataGrid { AutoGenerateColumns = false, Height = 200 };
            _gridAttach.Columns.Add(new DataGridComboBoxColumn { Header = "类型 Kind", SelectedItemBinding = new System.Windows.Data.Binding("Kind"), ItemsSource = new[] { "dimDrawing", "datasheet", "note", "manual" }, Width = 110 });
            _gridAttach.Columns.Add(new DataGridComboBoxColumn { Header = "语言 Lang", SelectedItemBinding = new System.Windows.Data.Binding("Lang"), ItemsSource = new[] { "zh", "en" }, Width = 65 });
            _gridAttach.Columns.Add(new DataGridTextColumn { Header = "源文件 Source", Binding = new System.Windows.Data.Binding("Source"), IsReadOnly = true, Width = 330 });
            _gridAttach.Columns.Add(new DataGridTextColumn { Header = "绑定型号 Model(可选)", Binding = new System.Windows.Data.Binding("Model"), Width = 120 });
            _gridAttach.ItemsSource = _attRows;
            DockPanel.SetDock(_gridAttach, Dock.Top);
            panel.Children.Add(_gridAttach);

            _tbResult = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(_tbResult);

            return new TabItem { Header = "5. 附件与生成 Build", Content = panel };
        }

        // ---------------- 生成 ----------------
        private object ToNumOrStr(string s)
        {
            // Text of two or more digits starting with 0 stays a string, so 016 keeps its leading
            // zero instead of becoming 16; a lone 0 and decimals such as 0.5 still parse as
            // numbers.
            if (s.Length > 1 && s.StartsWith("0") && s.All(char.IsDigit)) return s;
            double d;
            // Anything else that parses with invariant culture becomes a double, so 16, 2.5 and
            // 1e3 are numbers while M or 1,5 stay strings; an empty string stays empty.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : s;
        }
        private List<object> ParseValues(string s)
        {
            // Splits on ASCII and full-width commas and semicolons, trims, then converts each
            // piece; for example 25,50;M gives 25.0, 50.0 and M. Empty pieces are kept, so empty
            // input yields a list with one empty string.
            return s.Split(new[] { ',', '，', ';', '；' }).Select(x => x.Trim()).Select(x => ToNumOrStr(x)).ToList();
        }

        private Rule BuildRule(RuleRow r)
        {
            // A row with either parameter blank yields null, and both callers drop nulls, so
            // incomplete rows are left out without notice.
            if (string.IsNullOrWhiteSpace(r.CondParam) || string.IsNullOrWhiteSpace(r.ThenParam)) return null;
            // in and between conditions take a list, like the "in" constraint below.
            var ifc = new RuleCond { Param = r.CondParam.Trim(), Op = r.CondOp, Value = r.CondOp == "in" || r.CondOp == "between" ? (object)ParseValues(r.CondValue).ToArray() : ToNumOrStr(r.CondValue.Trim()) };
            RuleCond thenC;
            if (r.ThenOp == "in")
            {
                // For stroke in 25,50 the constraint value becomes the object array [25.0, 50.0];
                // eq keeps one scalar, as below.
                thenC = new RuleCond { Param = r.ThenParam.Trim(), Op = "in", Value = ParseValues(r.ThenValues).ToArray() };
            }
            else
            {
                thenC = new RuleCond { Param = r.ThenParam.Trim(), Op = r.ThenOp, Value = ToNumOrStr(r.ThenValues.Trim()) };
            }
            return new Rule { If = ifc, Then = thenC };
        }

        private SeriesMeta BuildMetaFromUi()
        {
            // This builds the same series shape as DoBuild but keeps names exactly as typed.
            var series = new Series
            {
                code = _tbSeriesCode.Text.Trim(),
                nameZh = _tbSeriesZh.Text.Trim(),
                nameEn = _tbSeriesEn.Text.Trim(),
                keywords = "",
                parameters = _paramRows.Where(p => !string.IsNullOrWhiteSpace(p.Code)).Select(p => new ParameterDef
                {
                    code = p.Code,
                    nameZh = p.NameZh,
                    nameEn = p.NameEn,
                    unit = p.Unit ?? "",
                    type = p.Type == "number" ? "number" : "enum",
                    keywords = p.Keywords ?? "",
                    values = ParseValues(p.Values ?? ""),
                    display = ParseDisplay(p.Display ?? "")
                }).ToList(),
                rules = _ruleRows.Select(BuildRule).Where(r => r != null).ToList(),
                naming = new Naming { stepNameTemplate = "{model}.step" },
                attachments = new List<Attachment>(),
                variants = new List<Variant>()
            };
            // The attachment specs keep each source exactly as shown in the grid, whereas DoBuild
            // resolves relative sources against the source folder; blank sources are dropped and a
            // blank model becomes null.
            return new SeriesMeta
            {
                series = series,
                attachments = _attRows.Where(a => !string.IsNullOrWhiteSpace(a.Source)).Select(a => new BuildAttachmentSpec
                {
                    kind = a.Kind,
                    lang = a.Lang,
                    source = a.Source,
                    model = string.IsNullOrWhiteSpace(a.Model) ? null : a.Model.Trim()
                }).ToList()
            };
        }

        /// <summary>
        /// Parses text such as A:Basic,M:Magnet into {A: Basic, M: Magnet}, splitting pairs on the
        /// same separators as ParseValues and each pair only at its first colon, so display texts
        /// may contain colons.
        /// </summary>
        private Dictionary<string, string> ParseDisplay(string s)
        {
            var d = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(s)) return d;
            foreach (var part in s.Split(new[] { ',', '，', ';', '；' }))
            {
                var kv = part.Split(new[] { ':' }, 2);
                // Pieces without a colon are skipped, and a repeated key keeps its last text.
                if (kv.Length == 2) d[kv[0].Trim()] = kv[1].Trim();
            }
            // Returns null rather than an empty map when no pair was found, so a blank or
            // colon-free entry stores no display map.
            return d.Count == 0 ? null : d;
        }
        /// <summary>
        /// Inverse of ParseDisplay for the grid: pairs are joined with commas in the dictionary's
        /// enumeration order.
        /// </summary>
        private string FormatDisplay(Dictionary<string, string> d)
        {
            if (d == null || d.Count == 0) return "";
            return string.Join(",", d.Select(kv => kv.Key + ":" + kv.Value));
        }
        // 保存 = 写数据源目录 series/<编码>.meta.json (已有系列的编辑入口, 点【重建全量目录】生效)
        private void SaveConfig()
        {
            // The default target is the series' own meta file in the source directory; it stays
            // null when the source folder is unset or the code is blank.
            string code = _tbSeriesCode.Text.Trim();
            string src = GetSourceDir();
            string target = (Directory.Exists(src) && !string.IsNullOrEmpty(code))
                ? Path.Combine(src, "series", code + ".meta.json") : null;
            // 若编码未变/目标无效, 优先保存回原加载的配置, 避免“空/错目标”
            if (target == null || (!System.IO.File.Exists(target) && !string.IsNullOrEmpty(_loadedMetaPath) && string.Equals(code, _loadedSeriesCode, StringComparison.OrdinalIgnoreCase)))
                if (!string.IsNullOrEmpty(_loadedMetaPath)) target = _loadedMetaPath;
            // Example of the fallback above: after loading ABC from a file outside the source
            // folder, with no series\ABC.meta.json present, saving code ABC writes back to the
            // loaded file; with code XYZ and no XYZ file, this dialog opens. A target file that
            // does not exist yet is only ever created through this dialog.
            if (target == null || !File.Exists(target))
            {
                var dlg = new SaveFileDialog { Filter = "Builder 配置 (*.json)|*.json", FileName = "builder-config.json", Title = "保存配置" };
                if (dlg.ShowDialog() != true) return;
                target = dlg.FileName;
            }
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var meta = BuildMetaFromUi();
                // keywords 不由 Builder 控制: 保留配置文件中既有值, 除非换了系列
                if (System.IO.File.Exists(target))
                {
                    try
                    {
                        // The old file is read only to keep its series keywords when the codes
                        // match ignoring case; unreadable content is ignored and the keywords stay
                        // empty.
                        var old = ser.Deserialize<SeriesMeta>(System.IO.File.ReadAllText(target, System.Text.Encoding.UTF8));
                        if (old != null && old.series != null && string.Equals(old.series.code, meta.series.code, StringComparison.OrdinalIgnoreCase))
                            meta.series.keywords = old.series.keywords;
                    }
                    catch { }
                }
                // Creates the folder of a path chosen in the dialog; an existing folder is left as
                // it is.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllText(target, ser.Serialize(meta), System.Text.Encoding.UTF8);
                // Later saves of this series default to this path, so repeated saves go to the
                // same file.
                _loadedMetaPath = target; _loadedSeriesCode = code;
                // The reminder to rebuild is added only when the path contains "series" followed
                // by a directory separator, as the default target does.
                MessageBox.Show("配置已保存: " + target + (target.IndexOf("series" + System.IO.Path.DirectorySeparatorChar) >= 0 ? "\n(点【重建全量目录】后生效)" : ""), Title);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>规则值对象(单列表或单标量)转 CSV 字符串</summary>
        private static string ValToStr(object v)
        {
            // A rule value is either a list (from "in") or a single scalar; lists become
            // comma-joined text so they round-trip through ParseValues.
            var arr = Configurator.ValueList(v);
            // When ValueList returns a list, for example an in value holding 25.0 and 50.0, the
            // result is 25,50; a scalar 16.0 gives 16 and null gives an empty string.
            if (arr != null) return string.Join(",", arr.Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Loads a chosen meta file into the form and leaves the CSV, STEP folder, version,
        /// category and output boxes unchanged.
        /// </summary>
        private void LoadConfig()
        {
            var dlg = new OpenFileDialog { Filter = "Builder 配置 (*.json)|*.json", Title = "加载配置" };
            if (dlg.ShowDialog() != true) return;
            try { LoadMetaFile(dlg.FileName); }
            catch (Exception ex) { MessageBox.Show("加载失败: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        /// <summary>
        /// The file the current config came from or was last saved to; SaveConfig falls back to it
        /// when the default target is unusable.
        /// </summary>
        private string _loadedMetaPath;
        // The series code of the loaded or last saved config, so a changed code is not saved over it.
        private string _loadedSeriesCode;

        /// <summary>把已有的 series meta.json 载入 Builder 编辑.</summary>
        private void LoadMetaFile(string metaPath)
        {
            // A missing or unreadable file throws to the caller before any field is touched; a
            // file without a series shows a message and changes nothing.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            var meta = ser.Deserialize<SeriesMeta>(File.ReadAllText(metaPath, Encoding.UTF8));
            if (meta == null || meta.series == null) { MessageBox.Show("配置格式无效", Title); return; }
            // Recorded before the fields are filled, so SaveConfig can write back to this file
            // while the code is unchanged.
            _loadedMetaPath = metaPath; _loadedSeriesCode = meta.series.code;
            // 系列基本信息
            _tbSeriesCode.Text = meta.series.code ?? "";
            _tbSeriesZh.Text = meta.series.nameZh ?? "";
            _tbSeriesEn.Text = meta.series.nameEn ?? "";
            // 参数
            _paramRows.Clear();
            foreach (var p in (meta.series.parameters ?? new List<ParameterDef>()))
            {
                // The type is copied as stored, unlike the package import, which maps anything but
                // number to enum; both series builders map it on output either way.
                _paramRows.Add(new ParamRow
                {
                    Code = p.code,
                    NameZh = p.nameZh,
                    NameEn = p.nameEn,
                    Unit = p.unit ?? "",
                    Type = p.type,
                    Keywords = p.keywords ?? "",
                    Values = string.Join(",", (p.values ?? new List<object>()).Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))),
                    Display = FormatDisplay(p.display)
                });
            }
            _gridParams.ItemsSource = _paramRows;
            // 规则
            _ruleRows.Clear();
            foreach (var r in (meta.series.rules ?? new List<Rule>()))
            {
                _ruleRows.Add(new RuleRow
                {
                    CondParam = r.If != null ? r.If.Param : "",
                    CondOp = r.If != null ? r.If.Op : "eq",
                    CondValue = r.If != null ? ValToStr(r.If.Value) : "",
                    ThenParam = r.Then != null ? r.Then.Param : "",
                    ThenOp = r.Then != null ? r.Then.Op : "in",
                    ThenValues = r.Then != null ? ValToStr(r.Then.Value) : ""
                });
            }
            _gridRules.ItemsSource = _ruleRows;
            // 附件
            _attRows.Clear();
            // Sources keep the path text stored in the file, which may be relative; DoBuild
            // resolves relative ones against the source folder.
            foreach (var a in (meta.attachments ?? new List<BuildAttachmentSpec>()))
            {
                _attRows.Add(new AttachmentRow { Kind = a.kind, Lang = a.lang, Source = a.source, Model = a.model ?? "" });
            }
            _gridAttach.ItemsSource = _attRows;
            // 配置只含结构定义(无 series.variants); 参数表/STEP 由目录根目录导入
        }

        /// <summary>
        /// Builds the series from the form on each click: unlike BuildMetaFromUi, blank names fall
        /// back to the parameter code, and variants start empty while the CSV path and STEP folder
        /// are passed alongside.
        /// </summary>
        private void DoBuild()
        {
            // The previous result is cleared first; the two checks below return with only a
            // message box, leaving the result text empty.
            _tbResult.Text = "";
            var sb = new StringBuilder();
            sb.AppendLine("开始打包...");

            var series = new Series
            {
                code = _tbSeriesCode.Text.Trim(),
                nameZh = _tbSeriesZh.Text.Trim(),
                nameEn = _tbSeriesEn.Text.Trim(),
                keywords = "",
                parameters = _paramRows.Where(p => !string.IsNullOrWhiteSpace(p.Code)).Select(p => new ParameterDef
                {
                    code = p.Code,
                    nameZh = string.IsNullOrWhiteSpace(p.NameZh) ? p.Code : p.NameZh,
                    nameEn = string.IsNullOrWhiteSpace(p.NameEn) ? p.Code : p.NameEn,
                    unit = p.Unit ?? "",
                    type = p.Type == "number" ? "number" : "enum",
                    keywords = p.Keywords ?? "",
                    values = ParseValues(p.Values ?? ""),
                    display = ParseDisplay(p.Display ?? "")
                }).ToList(),
                rules = _ruleRows.Select(BuildRule).Where(r => r != null).ToList(),
                naming = new Naming { stepNameTemplate = "{model}.step" },
                attachments = new List<Attachment>(),
                variants = new List<Variant>()
            };

            if (string.IsNullOrEmpty(series.code)) { MessageBox.Show("请填写系列代码", Title); return; }
            // Counts every parameter row, including rows with a blank code that the series
            // definition above has already dropped.
            if (_paramRows.Count == 0) { MessageBox.Show("请先在 Step1 导入参数表", Title); return; }

            // The category name is passed as both its Chinese and its English name; the catalog
            // title and category code are fixed values.
            var result = OpcBuilder.Build(
                _tbOut.Text.Trim(),
                "蓝峰气动目录",
                _tbVer.Text.Trim(),
                "ACT",
                _tbCatName.Text.Trim(),
                _tbCatName.Text.Trim(),
                series,
                _tbCsv.Text,
                _tbStepDir.Text,
                _attRows.Where(a => !string.IsNullOrWhiteSpace(a.Source)).Select(a => new BuildAttachmentSpec
                {
                    // A relative source, as a meta file stores it, is taken from the source folder
                    // as FullCatalogBuilder does; a full path chosen in the file dialog stays.
                    kind = a.Kind, lang = a.Lang, source = Path.IsPathRooted(a.Source) ? a.Source : Path.Combine(GetSourceDir() ?? "", a.Source.Replace('/', Path.DirectorySeparatorChar)),
                    model = string.IsNullOrWhiteSpace(a.Model) ? null : a.Model.Trim()
                }).ToList());

            // On failure at most 20 errors are listed, and the package is neither validated nor
            // offered for loading.
            if (!result.Ok)
            {
                sb.AppendLine("打包失败:");
                foreach (var e in result.Errors.Take(20)) sb.AppendLine("  [错误] " + e);
                _tbResult.Text = sb.ToString();
                return;
            }

            sb.AppendLine("打包成功: " + result.OutputPath);
            // At most 10 warnings are listed.
            foreach (var w in result.Warnings.Take(10)) sb.AppendLine("  [警告] " + w);

            // 校验
            try
            {
                // The output is reopened and validated on its own; a failure here only adds a line
                // to the summary and does not stop the load prompt below.
                using (var pkg = OpcPackage.Open(result.OutputPath))
                {
                    var issues = PackageValidator.Validate(pkg);
                    int err = issues.Count(i => i.Severity == "ERROR"), war = issues.Count(i => i.Severity == "WARNING");
                    sb.AppendLine("校验: " + err + " 错误, " + war + " 警告");
                    // At most 15 issues are listed after the counts.
                    foreach (var i in issues.Take(15)) sb.AppendLine("  [" + i.Severity + "] " + i.Target + " " + i.Message);
                    sb.AppendLine("变体数: " + pkg.Catalog.series.Sum(s2 => s2.variants.Count));
                }
            }
            catch (Exception ex) { sb.AppendLine("校验失败: " + ex.Message); }

            _tbResult.Text = sb.ToString();

            // Yes replaces the whole package in the owner window with this file, so a package
            // built for one series leaves the owner showing only that series.
            if (MessageBox.Show("数据包已生成, 是否加载到主窗口?\n注意: 将替换主窗口当前数据包 (若只做了单系列, 加载后目录只剩该系列)",
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                _owner.ReplacePackage(result.OutputPath);
            }
        }
    }
}
