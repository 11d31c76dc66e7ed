/*
 * Builds a maintenance window in code that shows the package held by the owning MainWindow and
 * lets the user replace it, validate it or open the builder. The header text gives the package's
 * name, versions and totals, and the grid gives one row of counts per series. The window never
 * keeps the package itself; it reads owner.Package each time and replaces it only through
 * owner.ReplacePackage. After any action that may swap the package, RefreshInfo rebuilds the
 * header and grid, and the report list is cleared so issues from an earlier package are not shown
 * against a new one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Tortebex.Catalog.Core;
using System.Windows;
using System.Windows.Controls;

namespace Tortebex.Catalog.App
{
    // 维护入口: 加载新数据包 / 校验当前包 / 进入目录制作器 (需 --admin 密码)
    // Maintenance: load package, validate, launch builder (requires --admin).
    public class AdminWindow : Window
    {
        TextBlock _info;
        DataGrid _seriesGrid;
        ListBox _report;
        /// <summary>
        /// This is the only source of the package; every method reads it from here afresh.
        /// </summary>
        MainWindow _owner;

        public AdminWindow(MainWindow owner)
        {
            _owner = owner;
            Title = "维护入口 - 数据包管理 / Admin - Package";
            Width = 640; Height = 520;
            MinWidth = 520; MinHeight = 400;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Setting Owner lets CenterOwner place this window over the main window and keeps it
            // above it.
            Owner = owner;

            var dock = new DockPanel { Margin = new Thickness(12) };
            _info = new TextBlock();
            DockPanel.SetDock(_info, Dock.Top);
            dock.Children.Add(_info);

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
            var loadBtn = new Button { Content = "加载新数据包 / Load Package", Width = 170, Margin = new Thickness(0, 0, 8, 0) };
            loadBtn.Click += (s, e) => LoadPackage();
            var valBtn = new Button { Content = "校验 / Validate", Width = 120, Margin = new Thickness(0, 0, 8, 0) };
            valBtn.Click += (s, e) => Validate();
            var buildBtn = new Button { Content = "目录制作器 / Builder", Width = 150, Margin = new Thickness(0, 0, 8, 0) };
            buildBtn.Click += (s, e) =>
            {
                var bw = new BuilderWindow(_owner);
                // The reference is captured before the modal builder runs, which blocks until it
                // closes, so a replaced package can be detected afterwards by reference
                // comparison.
                var before = _owner.Package;
                bw.ShowDialog();
                // The builder may have loaded its output into the owner, replacing the package.
                RefreshInfo();
                // Only a different package object clears the report; if the same package is still
                // loaded, earlier validation results stay visible.
                if (_owner.Package != before) _report.Items.Clear();
            };
            var closeBtn = new Button { Content = "关闭 / Close", Width = 90 };
            closeBtn.Click += (s, e) => Close();
            bar.Children.Add(loadBtn); bar.Children.Add(valBtn); bar.Children.Add(buildBtn); bar.Children.Add(closeBtn);
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);

            // AutoGenerateColumns is off, so only the six columns below appear; each Binding path
            // must match a DataTable column name created in RefreshInfo.
            _seriesGrid = new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false,
                Height = 220,
                Margin = new Thickness(0, 4, 0, 4),
            };
            _seriesGrid.Columns.Add(new DataGridTextColumn { Header = "系列代码", Binding = new System.Windows.Data.Binding("Code"), Width = 80 });
            _seriesGrid.Columns.Add(new DataGridTextColumn { Header = "中文名", Binding = new System.Windows.Data.Binding("Zh"), Width = 210 });
            _seriesGrid.Columns.Add(new DataGridTextColumn { Header = "变体数", Binding = new System.Windows.Data.Binding("Variants"), Width = 70 });
            _seriesGrid.Columns.Add(new DataGridTextColumn { Header = "参数", Binding = new System.Windows.Data.Binding("Params"), Width = 70 });
            _seriesGrid.Columns.Add(new DataGridTextColumn { Header = "规则", Binding = new System.Windows.Data.Binding("Rules"), Width = 60 });
            _seriesGrid.Columns.Add(new DataGridTextColumn { Header = "附件", Binding = new System.Windows.Data.Binding("Atts"), Width = 60 });
            DockPanel.SetDock(_seriesGrid, Dock.Top);
            dock.Children.Add(_seriesGrid);

            // Added last and without a dock, so the DockPanel's default last-child fill gives it
            // all remaining space.
            _report = new ListBox();
            dock.Children.Add(_report);

            Content = dock;
            RefreshInfo();
        }

        void RefreshInfo()
        {
            var pkg = _owner.Package;
            // Clearing ItemsSource keeps rows from a previous package from lingering when none is
            // loaded.
            if (pkg == null) { _info.Text = "未加载数据包"; _seriesGrid.ItemsSource = null; return; }
            var cat = pkg.Catalog;
            // A null langs list prints as empty and null variants count as zero, but cat.series is
            // used directly and must be non-null.
            _info.Text = string.Format(
                "数据包: {0}   文件: {1}\n目录版本: {2} | 格式版本: {3}   语言: {4}\n系列数: {5} | 变体数: {6}   (与主窗口当前加载一致)",
                cat.catalogName, Path.GetFileName(pkg.Path), cat.catalogVersion, cat.schemaVersion,
                string.Join(",", cat.langs ?? new List<string>()), cat.series.Count,
                cat.series.Sum(s => s.variants == null ? 0 : s.variants.Count));
            // A new table is built on every refresh, with integer count columns. Example: a series
            // with 12 variants, null parameters, 3 rules and no attachments becomes the row (code,
            // name, 12, 0, 3, 0).
            var dt = new DataTable();
            dt.Columns.Add("Code");
            dt.Columns.Add("Zh");
            dt.Columns.Add("Variants", typeof(int));
            dt.Columns.Add("Params", typeof(int));
            dt.Columns.Add("Rules", typeof(int));
            dt.Columns.Add("Atts", typeof(int));
            foreach (var s in cat.series)
            {
                dt.Rows.Add(s.code, s.nameZh, s.variants == null ? 0 : s.variants.Count,
                    s.parameters == null ? 0 : s.parameters.Count, s.rules == null ? 0 : s.rules.Count,
                    s.attachments == null ? 0 : s.attachments.Count);
            }
            _seriesGrid.ItemsSource = dt.DefaultView;
        }

        void Validate()
        {
            var pkg = _owner.Package;
            // The list is cleared first, so it only ever holds the latest run.
            _report.Items.Clear();
            if (pkg == null) { _report.Items.Add("未加载数据包"); return; }
            var issues = PackageValidator.Validate(pkg);
            foreach (var i in issues)
                _report.Items.Add("[" + i.Severity + "] " + (string.IsNullOrEmpty(i.Target) ? "" : i.Target + " ") + i.Message);
            // The counts match the exact strings "ERROR" and "WARNING"; issues of any other
            // severity are listed above but counted in neither.
            _report.Items.Add(string.Format("校验完成: {0} 个错误, {1} 个警告, 共 {2} 个变体",
                issues.Count(x => x.Severity == "ERROR"), issues.Count(x => x.Severity == "WARNING"),
                pkg.Catalog.series.Sum(s => s.variants == null ? 0 : s.variants.Count)));
        }

        void LoadPackage()
        {
            var dlg = new OpenFileDialog { Filter = "目录数据包 (*.opc)|*.opc", Title = "选择 .opc 数据包" };
            // ShowDialog returns a nullable bool; only an explicit true continues, so cancelling
            // does nothing.
            if (dlg.ShowDialog() != true) return;
            // When ReplacePackage returns false, the display and the report are left unchanged.
            if (_owner.ReplacePackage(dlg.FileName))
            {
                MessageBox.Show("数据包已替换", "维护入口", MessageBoxButton.OK, MessageBoxImage.Information);
                RefreshInfo();
                _report.Items.Clear();
            }
        }
    }
}
