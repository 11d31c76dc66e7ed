/*
 * Builds the catalog window in code and drives product selection. LoadPackageIntoUi fills the
 * category/series tree; picking a series makes LoadSeries build one combo per parameter, and combo
 * changes go through _sel into RefreshOptions, which narrows choices via the Configurator and lets
 * TryUpdateSelection settle on a standard Variant, a parametric ParamResult or neither. That
 * result drives title, status, buttons, cross-reference rows and the 3D preview chain. The cart
 * list is shared with CartWindow and packed into a zip with STEP files and a BOM. _refreshing
 * mutes the combo events RefreshOptions raises itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Tortebex.Catalog.Core;
using Tortebex.Catalog.Viewer3D;

namespace Tortebex.Catalog.App
{
    /// <summary>主窗口: 左侧目录树 / 右侧选型向导+3D预览+参数表。
    /// 状态机: 参数齐全且命中型号 → 下载STEP/看图; 超出范围 → 友好提示。</summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Null until a package is opened; ReplacePackage disposes the old one only after the new
        /// one has opened.
        /// </summary>
        private OpcPackage _pkg;
        /// <summary>
        /// Built per series in LoadSeries; most selection handlers return early while it is null,
        /// which is the state before a series is picked and right after a package load.
        /// </summary>
        private Configurator _cfg;
        private SearchEngine _search;
        /// <summary>
        /// The series shown in the selection panel; set back to null on a package load.
        /// </summary>
        private Series _series;
        /// <summary>
        /// Set for the length of RefreshOptions. Assigning ItemsSource and SelectedItem there
        /// raises selection events, and ParamChanged and TrySetRangeText return at once while it is
        /// set, so those echoes do not edit _sel.
        /// </summary>
        private bool _refreshing;
        /// <summary>
        /// Fixed at construction; decides whether the admin button is shown.
        /// </summary>
        private bool _admin;
        private TreeView _tree;
        private StackPanel _paramPanel;
        private StackPanel _rangePanel;
        private ViewerControl _viewer;
        private Image _dimImage;
        private StackPanel _dimPanel;
        private StackPanel _manualPanel;
        private DataGrid _grid;
        private DataGrid _searchGrid;
        private TabControl _tabs;
        private TextBlock _modelTitle;
        private TextBlock _status;
        private TextBlock _pkgInfo;
        private Button _btnDownload;
        private Button _btnDownloadPdf;
        private Button _btnOpenPdf;
        private Button _btnAddCart;
        private Button _btnOpen;
        private Button _btnLang;
        private Button _btnCart;
        private Button _btnSearch;
        private Button _btnExport;
        private Button _btnRangeApply;
        private Button _btnRangeReset;
        /// <summary>
        /// Parameter code to chosen value, the state passed to AllowedOptions, Resolve and
        /// Generate. Values are ComboItem values or doubles typed into range boxes, and are
        /// compared through EqStr.
        /// </summary>
        private Dictionary<string, object> _sel = new Dictionary<string, object>();
        /// <summary>
        /// Parameter code to its combo; each combo's Tag holds its ParameterDef.
        /// </summary>
        private Dictionary<string, ComboBox> _boxes = new Dictionary<string, ComboBox>();
        /// <summary>
        /// Parameter code to {min, max}; a null end means no bound on that side. Filled by
        /// ApplyRange from _rangeBoxes and read by InRange.
        /// </summary>
        private Dictionary<string, double?[]> _ranges = new Dictionary<string, double?[]>();
        /// <summary>
        /// Two text boxes per number or range parameter, min first.
        /// </summary>
        private Dictionary<string, TextBox[]> _rangeBoxes = new Dictionary<string, TextBox[]>();
        /// <summary>
        /// Not cleared on a series or package change; ApplyGridFilter skips codes the current table
        /// lacks.
        /// </summary>
        private Dictionary<string, string> _colFilter = new Dictionary<string, string>(); // 按列筛选: 列名 → 选中值(右键列头菜单)
        /// <summary>
        /// Model code of the current standard or non-standard result, or null; RefreshCrossRef
        /// limits its rows to it.
        /// </summary>
        private string _curModelCode;
        private DataTable _gridDt;              // 保留DataTable本身以配合列筛选
        public OpcPackage Package { get { return _pkg; } }
        /// <summary>
        /// At most one of _curVariant and _curParam is non-null after TryUpdateSelection, which
        /// only generates a ParamResult when Resolve found nothing.
        /// </summary>
        private Variant _curVariant;
        /// <summary>
        /// Non-standard result from ParametricEngine; it enables online generation and cart entries
        /// without a STEP path.
        /// </summary>
        private ParamResult _curParam;
        private Border _viewerHint;             // 3D预览区顶部常驻提示
        private ComboBox _genFmtBox;             // 非标模型下载格式选择
        private List<CartItem> _cart = new List<CartItem>(); // 用户选型清单
        /// <summary>
        /// Null while the cart window is closed; the window's Closed handler clears it.
        /// </summary>
        private CartWindow _cartWin;
        private StackPanel _fallbackPanel;        // 无法内嵌3D时的降级提示面板
        private Button _btnBrowser3D;            // 降级时用浏览器打开3D
        private LocalViewerServer _previewSrv;   // 本地3D预览服务(按需创建)
        /// <summary>
        /// Set together with _curStepBytes by TryWebView2 and FallbackToBrowser; GetPreviewUrl
        /// gives null while the bytes are null, and the browser button republishes whatever they
        /// hold.
        /// </summary>
        private string _curStepName;             // 当前正在看的数模文件名
        private byte[] _curStepBytes;            // 当前正在看的数模字节
        private HelixToolkit.Wpf.HelixViewport3D _helixView;
        private Microsoft.Web.WebView2.Wpf.WebView2 _webView2; // 内嵌浏览器
        /// <summary>
        /// False until InitWebView2Async completes, so models picked before then skip the embedded
        /// viewer.
        /// </summary>
        private bool _webView2Ready;             // WebView2 运行时是否可用
        /// <summary>
        /// LoadPackageIntoUi trims trailing slashes, so endpoints are appended as "/gen", "/status"
        /// and so on.
        /// </summary>
        private string _genApi = ""; // 可选在线生成API地址(无则""=禁用生成功能，保持离线)

        private Lang _lang = new Lang();
        private Button _btnAdmin;
        private TextBox _searchBox;

        /// <summary>
        /// Controls are created by BuildUi before anything touches them: ApplyLang labels them and
        /// LoadPackageIntoUi fills them, so these calls keep this order.
        /// </summary>
        public MainWindow(OpcPackage pkg, bool admin)
        {
            _pkg = pkg;
            _admin = admin;
            Width = 1280; Height = 840; MinWidth = 900; MinHeight = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The icon is optional; a missing image leaves the default one.
            var icon = AppResources.LoadPng("CylaRel-logo.png"); if (icon != null) Icon = icon;
            BuildUi();
            ApplyLang();
            if (_pkg != null) LoadPackageIntoUi();
            // The preview server, if one was started, is disposed when the window closes.
            Closed += (s, e) => { if (_previewSrv != null) { try { _previewSrv.Dispose(); } catch { } } };
        }

        private void BuildUi()
        {
            // Layout: toolbar docked top, status line docked bottom, and the five-column grid
            // filling the rest.
            var dock = new DockPanel();
            // 顶部工具栏
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 4) };
            var logo = AppResources.LoadPng("CylaRel-logo.png");
            if (logo != null)
                bar.Children.Add(new Image { Source = logo, Height = 26, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            _btnOpen = new Button { Width = 110, Margin = new Thickness(0, 0, 6, 0) };
            _btnOpen.Click += (s, e) => OpenPackage();
            _searchBox = new TextBox { Width = 200, Margin = new Thickness(10, 0, 4, 0) };
            // Enter in the search box runs the same search as the button.
            _searchBox.KeyDown += (s, e) => { if (e.Key == Key.Return) DoSearch(); };
            _btnSearch = new Button { Width = 60, Margin = new Thickness(0, 0, 6, 0) };
            _btnSearch.Click += (s, e) => DoSearch();
            _btnLang = new Button { Width = 60, Margin = new Thickness(0, 0, 6, 0) };
            // Toggle first, then ApplyLang relabels the UI and recomputes the options in the new
            // language.
            _btnLang.Click += (s, e) => { _lang.Toggle(); ApplyLang(); };
            _btnCart = new Button { Width = 90, Margin = new Thickness(6, 0, 0, 0) };
            _btnCart.Click += (s, e) => OpenCart();
            // Created in every window but visible only when the window was constructed with admin
            // true.
            _btnAdmin = new Button { Width = 100, Margin = new Thickness(0, 0, 6, 0), Visibility = _admin ? Visibility.Visible : Visibility.Collapsed };
            // The admin window is shown modally and is handed a reference to this window.
            _btnAdmin.Click += (s, e) => { var w = new AdminWindow(this); w.ShowDialog(); };
            _pkgInfo = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            bar.Children.Add(_btnOpen); bar.Children.Add(_searchBox); bar.Children.Add(_btnSearch);
            bar.Children.Add(_btnLang); bar.Children.Add(_btnCart); bar.Children.Add(_btnAdmin); bar.Children.Add(_pkgInfo);
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);

            // 底部状态栏
            _status = new TextBlock { Margin = new Thickness(8, 4, 8, 6) };
            DockPanel.SetDock(_status, Dock.Bottom);
            dock.Children.Add(_status);

            // 主分割: 目录树 | 选型 | 标签区
            var grid = new Grid();
            // Columns are tree, splitter, selection panel, splitter, tabs; only the tab column
            // takes the leftover width.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250), MinWidth = 150, MaxWidth = 420 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320), MinWidth = 220, MaxWidth = 520 });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _tree = new TreeView();
            _tree.SelectedItemChanged += TreeSelected;
            Grid.SetColumn(_tree, 0);
            grid.Children.Add(_tree);
            grid.Children.Add(MakeSplitter(1));

            // 右上: 型号标题 + 参数下拉 + 下载
            var optPanel = new StackPanel { Margin = new Thickness(8) };
            _modelTitle = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap };
            optPanel.Children.Add(_modelTitle);
            _paramPanel = new StackPanel();
            optPanel.Children.Add(_paramPanel);
            var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            _btnDownload = new Button { Padding = new Thickness(14, 6, 14, 6), FontSize = 13, Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 79, 140)), Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            // A non-standard result with an API configured is generated online; in every other
            // case DownloadStep runs, which resolves _sel again and reports an incomplete
            // selection itself.
            _btnDownload.Click += (s, e) =>
            {
                if (_curParam != null && !string.IsNullOrEmpty(_genApi))
                    GenSingle(_curParam);
                else
                    DownloadStep();
            };
            // Each item value is the fmt that GenSingle sends, except "zip", which sends none; the
            // zip item is the default.
            _genFmtBox = new ComboBox { Width = 108, Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed, ItemsSource = new[] { new ComboItem("zip", "全格式 zip"), new ComboItem("step", "STEP"), new ComboItem("parasolid", "Parasolid"), new ComboItem("iges", "IGES"), new ComboItem("stl", "STL") }, SelectedIndex = 0 };
            _btnDownloadPdf = new Button { Padding = new Thickness(14, 6, 14, 6), FontSize = 13, Visibility = Visibility.Collapsed, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(233, 236, 239)), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51)), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 204, 204)), BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
            _btnDownloadPdf.Click += (s, e) => DownloadDatasheet();
            _btnOpenPdf = new Button { Padding = _btnDownloadPdf.Padding, FontSize = 13, Margin = new Thickness(8, 0, 0, 0), Visibility = Visibility.Collapsed, Background = _btnDownloadPdf.Background, Foreground = _btnDownloadPdf.Foreground, BorderBrush = _btnDownloadPdf.BorderBrush, BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
            _btnOpenPdf.Click += (s, e) => OpenDatasheet();
            _btnAddCart = new Button { Padding = new Thickness(14, 6, 14, 6), FontSize = 13, Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed, Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(233, 236, 239)), Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 51, 51)), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(204, 204, 204)), BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
            // A standard variant takes precedence over a non-standard result.
            _btnAddCart.Click += (s, e) => { if (_curVariant != null) AddToCart(_curVariant); else if (_curParam != null) AddToCart(_curParam); };
            btnRow.Children.Add(_btnDownload);
            btnRow.Children.Add(_genFmtBox);
            btnRow.Children.Add(_btnDownloadPdf);
            btnRow.Children.Add(_btnOpenPdf);
            btnRow.Children.Add(_btnAddCart);
            optPanel.Children.Add(btnRow);
            Grid.SetColumn(optPanel, 2);
            grid.Children.Add(optPanel);
            grid.Children.Add(MakeSplitter(3));

            _tabs = new TabControl();
            // 标签1: 3D预览 + 尺寸图
            var t1 = new TabItem();
            var leftRight = new Grid();
            leftRight.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 200 });
            leftRight.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            leftRight.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320), MinWidth = 180, MaxWidth = 640 });
            var viewerWrap = new Grid();
            // The built-in viewer, Helix viewport, WebView2 and fallback panel share one grid
            // cell; the preview code makes one visible at a time by collapsing the others.
            _viewer = new ViewerControl(); viewerWrap.Children.Add(_viewer);
            _helixView = new HelixToolkit.Wpf.HelixViewport3D { Visibility = Visibility.Collapsed, Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromRgb(242, 244, 247), System.Windows.Media.Color.FromRgb(216, 222, 230), 90), ShowCoordinateSystem = false, ShowViewCube = false };
            _helixView.Children.Add(new HelixToolkit.Wpf.DefaultLights());
            viewerWrap.Children.Add(_helixView);
            _webView2 = new Microsoft.Web.WebView2.Wpf.WebView2 { Visibility = Visibility.Collapsed };
            viewerWrap.Children.Add(_webView2);
            _fallbackPanel = new StackPanel { Visibility = Visibility.Collapsed, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520 };
            _fallbackPanel.Children.Add(new TextBlock { Text = "该型号为真实 CAD 数模，已自动在浏览器中打开 3D 预览（本机运行，完全离线）。\n若浏览器窗口被关闭，可点下方按钮重新打开。", TextWrapping = TextWrapping.Wrap, TextAlignment = System.Windows.TextAlignment.Center, Margin = new Thickness(20, 0, 20, 14) });
            _btnBrowser3D = new Button { Width = 240, Height = 42, FontSize = 15 };
            _btnBrowser3D.Click += (s, e) => OpenBrowser3D();
            _fallbackPanel.Children.Add(_btnBrowser3D);
            viewerWrap.Children.Add(_fallbackPanel);
            // Added after the surfaces so it draws over them, pinned to the top edge.
            _viewerHint = new Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 0xFF, 0xF7, 0xD6)), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD9, 0xB6, 0x3C)), BorderThickness = new Thickness(1), Padding = new Thickness(8, 4, 8, 4), HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6), Visibility = Visibility.Collapsed };
            _viewerHint.Child = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
            viewerWrap.Children.Add(_viewerHint);
            Grid.SetColumn(viewerWrap, 0);
            leftRight.Children.Add(viewerWrap);
            leftRight.Children.Add(MakeSplitter(1));
            _dimPanel = new StackPanel();
            // The dimension drawing and the manual pages share one scrolling column.
            _dimPanel.Children.Add(_dimImage = new Image { Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(8), HorizontalAlignment = System.Windows.HorizontalAlignment.Left });
            _manualPanel = new StackPanel();
            _dimPanel.Children.Add(_manualPanel);
            var sv = new ScrollViewer { Content = _dimPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetColumn(sv, 2);
            leftRight.Children.Add(sv);
            t1.Content = leftRight;
            _tabs.Items.Add(t1);
            // 标签2: 参数表(勾选后导出清单) + 范围筛选
            var t2 = new TabItem();
            // Tab order matters: ApplyLang, DoSearch and NavigateToModel refer to the tabs by
            // index 0 to 3.
            t2.Content = BuildGridTab();
            _tabs.Items.Add(t2);
            // 标签3: 搜索
            var t3 = new TabItem();
            t3.Content = BuildSearchTab();
            _tabs.Items.Add(t3);
            // 标签4: 平替对照
            var t4 = new TabItem();
            t4.Content = BuildCrossRefTab();
            _tabs.Items.Add(t4);
            Grid.SetColumn(_tabs, 4);
            grid.Children.Add(_tabs);
            dock.Children.Add(grid);
            Content = dock;
            // WebView2 setup starts once the window has loaded; until it finishes, _webView2Ready
            // stays false.
            Loaded += (s, e) => InitWebView2Async();
            Closed += (s, e) => { if (_webView2 != null) _webView2.Dispose(); };
        }

        /// <summary>
        /// Async void started from Loaded; its only result is the _webView2Ready flag, and a
        /// failure leaves that false with a status note, so previews fall through to the mesh or
        /// browser paths.
        /// </summary>
        private async void InitWebView2Async()
        {
            try
            {
                // WebView2 需要可写的 user data 目录, 因此写到 %LOCALAPPDATA%
                var userDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelreRix", "WebView2");
                // Passing null as the browser folder uses the installed WebView2 runtime; the
                // given path is used as the user data folder.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await _webView2.EnsureCoreWebView2Async(env); _webView2Ready = true;
            }
            catch { _webView2Ready = false; _status.Text = _lang.T("未检测到 WebView2 运行时, 真实数模用浏览器预览 (Win11 自带; Win10 装 Edge 即可)", "WebView2 runtime not found - real models open in browser (built into Win11; install Edge on Win10)"); }
        }
        /// <summary>
        /// The splitter sits in an Auto-width column between two sized columns and resizes its
        /// neighbours.
        /// </summary>
        private GridSplitter MakeSplitter(int col)
        {
            var s = new GridSplitter { Width = 6, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
            Grid.SetColumn(s, col);
            return s;
        }

        /// <summary>
        /// Walks up the visual tree from d and returns the first T, d itself included, or null;
        /// used to find the column header under a right-click inside it.
        /// </summary>
        private static T FindAncestor<T>(System.Windows.DependencyObject d) where T : System.Windows.DependencyObject
        {
            while (d != null) { if (d is T) return (T)d; d = System.Windows.Media.VisualTreeHelper.GetParent(d); }
            return null;
        }

        private System.Windows.Controls.DockPanel BuildGridTab()
        {
            // Returns the parameter-table tab: a toolbar with the range boxes and buttons, the
            // hint line, and _grid filling the rest.
            var dp = new DockPanel();
            var fb = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            _rangePanel = new StackPanel { Orientation = Orientation.Horizontal };
            fb.Children.Add(_rangePanel);
            _btnRangeApply = new Button { Width = 60, Margin = new Thickness(6, 0, 4, 0) };
            _btnRangeApply.Click += (s, e) => ApplyRange();
            _btnRangeReset = new Button { Width = 60, Margin = new Thickness(0, 0, 10, 0) };
            _btnRangeReset.Click += (s, e) => ResetRange();
            _btnExport = new Button { Width = 110 };
            _btnExport.Click += (s, e) => ExportSelected();
            fb.Children.Add(_btnRangeApply); fb.Children.Add(_btnRangeReset); fb.Children.Add(_btnExport);
            DockPanel.SetDock(fb, Dock.Top);
            dp.Children.Add(fb);
            // Extended full-row selection is what ExportSelected reads for multi-select.
            _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Extended, SelectionUnit = DataGridSelectionUnit.FullRow, Margin = new Thickness(4) };
            // Double-click loads the row's model into the selection panel through NavigateToModel.
            _grid.MouseDoubleClick += (s, e) => { var dr = _grid.SelectedItem as System.Data.DataRowView; if (dr != null) { var m = dr["modelCode"].ToString(); NavigateToModel(m); } };
            // 按列筛选: 右键列头，不和直接点列头排序冲突。
            _grid.PreviewMouseRightButtonUp += (s, e) =>
            {
                // Only clicks inside a text column header bound with a Binding open the menu; the
                // model code column is left out.
                var hdr = FindAncestor<System.Windows.Controls.Primitives.DataGridColumnHeader>(e.OriginalSource as System.Windows.DependencyObject);
                if (hdr == null || hdr.Column == null) return;
                var tc = hdr.Column as System.Windows.Controls.DataGridTextColumn;
                if (tc == null || !(tc.Binding is System.Windows.Data.Binding)) return;
                var boundPath = ((System.Windows.Data.Binding)tc.Binding).Path.Path;
                if (boundPath == "modelCode") return;
                var menu = new System.Windows.Controls.ContextMenu();
                var all = new System.Windows.Controls.MenuItem { Header = _lang.T("全部 (清除本列筛选)", "All (clear filter)") };
                all.Click += (s2, e2) => { _colFilter.Remove(boundPath); BuildGrid(); };
                menu.Items.Add(all);
                // Values come from _grid.Items, the rows left after the current filters. With
                // column A filtered to 32, column B's menu lists only B values from rows where A
                // is 32, and a column already filtered lists just its own value.
                var distinct = new List<string>();
                foreach (System.Data.DataRowView drv in _grid.Items)
                {
                    var val = Convert.ToString(drv[boundPath]);
                    if (!distinct.Contains(val)) distinct.Add(val);
                }
                foreach (var sv in distinct)
                {
                    // An empty value is listed as "(empty)"; the item matching this column's
                    // current filter is checked.
                    var mi = new System.Windows.Controls.MenuItem { Header = sv.Length == 0 ? _lang.T("(空值)", "(empty)") : sv, IsChecked = _colFilter.ContainsKey(boundPath) && _colFilter[boundPath] == sv };
                    // A pick replaces this column's filter; BuildGrid rebuilds the table and
                    // ApplyGridFilter reapplies the column filters.
                    mi.Click += (s2, e2) => { _colFilter[boundPath] = sv; BuildGrid(); };
                    menu.Items.Add(mi);
                }
                menu.PlacementTarget = hdr;
                menu.IsOpen = true;
                // Marked handled so the right-click goes no further once the menu is open.
                e.Handled = true;
            };
        var hint = new TextBlock { Text = "双击行 → 参数带入选型 | 右键列头 → 按列筛选 | 单击/框选多行用于批量下载", FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(136, 136, 136)), Margin = new Thickness(6, 2, 0, 4) };
            DockPanel.SetDock(hint, Dock.Bottom);
            dp.Children.Add(hint);
            dp.Children.Add(_grid);
            return dp;
        }
        private System.Windows.Controls.DockPanel BuildSearchTab()
        {
            var dp = new DockPanel { Margin = new Thickness(4) };
            var tip = new TextBlock { Text = "双击结果定位到该型号。支持: 型号编码 / 中文名 / 英文名 / 关键词(拼音) / 竞品型号(平替, 支持模糊)。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(tip, Dock.Top);
            dp.Children.Add(tip);
            // Columns are bound to the ModelCode, SeriesName and Step columns of the table
            // DoSearch builds.
            _searchGrid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single };
            _searchGrid.Columns.Add(new DataGridTextColumn { Header = "型号 Model", Binding = new System.Windows.Data.Binding("ModelCode"), Width = 180 });
            _searchGrid.Columns.Add(new DataGridTextColumn { Header = "系列 Series", Binding = new System.Windows.Data.Binding("SeriesName") });
            _searchGrid.Columns.Add(new DataGridTextColumn { Header = "STEP", Binding = new System.Windows.Data.Binding("Step") });
            _searchGrid.MouseDoubleClick += (s, e) => JumpToSelected();
            dp.Children.Add(_searchGrid);
            return dp;
        }

        private void OpenPackage()
        {
            var dlg = new OpenFileDialog { Filter = "目录数据包 (*.opc)|*.opc", Title = "打开 .opc 数据包" };
            // A cancelled dialog leaves the current package in place.
            if (dlg.ShowDialog() == true) ReplacePackage(dlg.FileName);
        }

        /// <summary>热替换数据包(管理员导入/启动时自动载入调用)。成功返回true</summary>
        public bool ReplacePackage(string path)
        {
            // The new package is opened first; the old one is disposed only after that succeeds,
            // so a failed open keeps the current package and returns false after the message.
            try
            {
                var pkg = OpcPackage.Open(path);
                if (_pkg != null) _pkg.Dispose(); _pkg = pkg;
                LoadPackageIntoUi();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("数据包打开失败: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        private void LoadPackageIntoUi()
        {
            // Trailing slashes are trimmed, so a value ending in "/" loses it; a null or empty
            // value disables generation.
            _genApi = string.IsNullOrEmpty(_pkg.Catalog.genApi) ? "" : _pkg.Catalog.genApi.TrimEnd('/');
            // The search engine is rebuilt against the new catalog.
            _search = new SearchEngine(_pkg.Catalog);
            _tree.Items.Clear();
            // One node per category; its series codes are looked up in the catalog and codes
            // without a series are skipped. Tags hold the Category or Series objects that
            // TreeSelected and ApplyLang read.
            foreach (var cat in _pkg.Catalog.categories)
            {
                var node = new TreeViewItem { Header = cat.nameZh, Tag = cat };
                foreach (var sc in cat.series)
                {
                    var s = _pkg.Catalog.series.FirstOrDefault(x => x.code == sc);
                    if (s != null) node.Items.Add(new TreeViewItem { Header = s.nameZh, Tag = s });
                }
                node.IsExpanded = true;
                _tree.Items.Add(node);
            }
            // Series, configurator, current model, its buttons and preview surfaces are reset so
            // nothing from the old package is used or shown with the new catalog.
            _series = null; _cfg = null; _curVariant = null; _curParam = null; _curModelCode = null; _curStepBytes = null;
            _paramPanel.Children.Clear(); _boxes.Clear(); _sel.Clear();
            _ranges.Clear(); _rangeBoxes.Clear(); _rangePanel.Children.Clear(); _gridDt = null; _grid.ItemsSource = null; _grid.Columns.Clear(); _searchGrid.ItemsSource = null;
            _btnDownload.Visibility = _btnAddCart.Visibility = _btnDownloadPdf.Visibility = _btnOpenPdf.Visibility = Visibility.Collapsed; if (_genFmtBox != null) _genFmtBox.Visibility = Visibility.Collapsed;
            ResetPreview(); _manualPanel.Children.Clear(); _modelTitle.Text = "";
            // Emptying the brand list makes RefreshCrossRef fill it from the new package; the
            // selection is dropped first so Clear itself raises no SelectionChanged.
            if (_crossBrand != null) { _crossBrand.SelectedIndex = -1; _crossBrand.Items.Clear(); }
            RefreshCrossRef();
            _status.Text = _lang.T("请选择产品系列", "Select a series");
            // ApplyLang sets the package label and the tree headers in the language in force.
            ApplyLang();
        }

        private void TreeSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Category nodes are ignored; only a node tagged with a Series loads it.
            // NavigateToModel also lands here when it selects a node in code.
            var node = _tree.SelectedItem as TreeViewItem;
            if (node == null || !(node.Tag is Series)) return;
            LoadSeries((Series)node.Tag);
        }

        private void LoadSeries(Series s)
        {
            _series = s;
            // Both PDF buttons appear when the series has at least one datasheet attachment,
            // whatever its language.
            _btnDownloadPdf.Visibility = (s.attachments ?? new List<Attachment>()).Any(a => a.kind == "datasheet") ? Visibility.Visible : Visibility.Collapsed;
            _btnOpenPdf.Visibility = _btnDownloadPdf.Visibility;
            // Set before BuildGrid and RefreshOptions at the end of this method, which both use
            // it.
            _cfg = new Configurator(s);
            // Selections and range boxes of the previous series are dropped; column filters in
            // _colFilter are kept.
            _sel.Clear(); _boxes.Clear();
            _paramPanel.Children.Clear();
            _ranges.Clear(); _rangeBoxes.Clear();
            _rangePanel.Children.Clear();
            foreach (var p in s.parameters)
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
                sp.Children.Add(new TextBlock { Text = ParamLabel(p), Width = 120, VerticalAlignment = VerticalAlignment.Center });
                var cb = new ComboBox { Width = 150, Tag = p };
                // Range parameters accept typed values: Enter or losing focus passes the text to
                // TrySetRangeText. Text search is off so typing does not jump to a list item.
                if (p.type == "range") { cb.IsEditable = true; cb.IsTextSearchEnabled = false;
                    cb.KeyDown += (s2, e2) => { if (e2.Key == Key.Return) TrySetRangeText(cb); };
                    cb.LostKeyboardFocus += (s2, e2) => TrySetRangeText(cb);
                }
                // List picks go to ParamChanged; both paths end in RefreshOptions.
                cb.SelectionChanged += ParamChanged;
                sp.Children.Add(cb);
                _paramPanel.Children.Add(sp);
                _boxes[p.code] = cb;
                // Only number and range parameters get min/max boxes, and InRange filters by them.
                if (p.type == "number" || p.type == "range")
                {
                    _rangePanel.Children.Add(new TextBlock { Text = ParamLabel(p) + " ", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) });
                    var tb1 = new TextBox { Width = 50, Margin = new Thickness(0, 0, 4, 0) };
                    var tb2 = new TextBox { Width = 50, Margin = new Thickness(0, 0, 4, 0) };
                    _rangePanel.Children.Add(tb1); _rangePanel.Children.Add(new TextBlock { Text = " ~ ", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) }); _rangePanel.Children.Add(tb2);
                    _rangeBoxes[p.code] = new[] { tb1, tb2 };
                }
            }
            // Order: preview and manual pages reset, the table built from the new configurator,
            // then RefreshOptions fills the combos and status.
            ResetPreview();
            LoadManualPages(s);
            BuildGrid();
            RefreshOptions();
        }

        /// <summary>
        /// Shows the empty built-in viewer and hides every other preview surface, the non-standard
        /// banner and the dimension drawing; used on a package load and on a series change.
        /// </summary>
        private void ResetPreview()
        {
            _viewer.Clear(); _viewer.Visibility = Visibility.Visible; _helixView.Visibility = _webView2.Visibility = _fallbackPanel.Visibility = Visibility.Collapsed; if (_viewerHint != null) _viewerHint.Visibility = Visibility.Collapsed; _dimImage.Source = null;
        }

        private void LoadManualPages(Series s)
        {
            // Each manual attachment is read and decoded in turn; one that fails is skipped, but
            // numbering keeps its position, so with three pages and the second failing the labels
            // read 1/3 and 3/3.
            _manualPanel.Children.Clear();
            var pages = (s.attachments ?? new List<Attachment>()).Where(x => x.kind == "manual").ToList();
            for (int i = 0; i < pages.Count; i++)
            {
                try
                {
                    // The label is added after the image decodes, so a failed page adds neither
                    // label nor image.
                    var img = new Image { Source = BitmapFromBytes(_pkg.ReadAsset(pages[i].path)), Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(8, 4, 8, 8), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                    _manualPanel.Children.Add(new TextBlock { Text = _lang.T("手册页", "Manual page") + " " + (i + 1) + "/" + pages.Count, Margin = new Thickness(12, 10, 0, 0), FontWeight = FontWeights.Bold });
                    _manualPanel.Children.Add(img);
                }
                catch { }
            }
        }

        private string ParamLabel(ParameterDef p)
        {
            // A parameter with unit "mm" shows as "<name> (mm)"; with no unit just the name.
            var n = _lang.T(p.nameZh, p.nameEn);
            return !string.IsNullOrEmpty(p.unit) ? n + " (" + p.unit + ")" : n;
        }

        /// <summary>布尔/度等参数用显示标签(真/假/90°)而非原始值显示在列表框。</summary>
        private string DisplayText(ParameterDef p, object v)
        {
            // The value's invariant string is the key into the display map: 90 becomes "90" and
            // shows display["90"] if that key exists, otherwise "90". Null shows as "".
            var s = v == null ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            return p.display != null && p.display.ContainsKey(s) ? p.display[s] : s;
        }

        private void ParamChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also ignores events before a series is loaded.
            if (_refreshing || _cfg == null) return;
            var cb = (ComboBox)sender;
            var p = (ParameterDef)cb.Tag;
            // Items are ComboItem; a cleared selection removes the parameter from _sel, so it
            // counts as missing.
            var item = cb.SelectedItem as ComboItem;
            if (item != null) _sel[p.code] = item.Value; else _sel.Remove(p.code);
            RefreshOptions();
        }

        /// <summary>用户直接输入自定义范围值 → 走既有参数联动: 先校验, 通过后置入 _sel, 选型面板与参数表立刻携带该值重算锁定。</summary>
        private void TrySetRangeText(ComboBox cb)
        {
            if (_refreshing || _cfg == null) return; // 刷新过程中禁止响应伪事件
            var p = (ParameterDef)cb.Tag;
            if (p.type != "range") return;
            // Empty text clears the parameter, and refreshes, only if it was selected.
            string txt = (cb.Text ?? "").Trim();
            if (txt.Length == 0) { if (_sel.ContainsKey(p.code)) { _sel.Remove(p.code); RefreshOptions(); } return; }
            double d; bool rejected = false;
            // Parsing uses the invariant culture: "12.5" parses, "12,5" does not. Text that does
            // not parse is neither stored nor reported, and the refresh below puts the combo back.
            if (double.TryParse(txt, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
            {
                object v = d;
                // A valid value equal under EqStr to the stored one is not reassigned; a value
                // DomainValid refuses is flagged for the message below.
                if (ParametricEngine.DomainValid(p, v)) { if (!_sel.ContainsKey(p.code) || !EqStr(_sel[p.code], v)) _sel[p.code] = v; }
                else rejected = true;
            }
            RefreshOptions(); // 无论成功否都刷新, 使面板显示当前有效值
            // The rejection is reported after the refresh, whose own status would hide it.
            if (rejected) _status.Text = _lang.T("输入超出范围或与步长不符", "Out of range or not aligned to step");
        }

        private void RefreshOptions()
        {
            // _refreshing covers the whole pass and is reset in finally even if a step throws.
            if (_cfg == null) return; _refreshing = true;
            try
            {
            // Allowed values are computed once from _sel as it stands on entry; a value dropped in
            // the loop narrows other combos only on the next call.
            var avail = _cfg.AllowedOptions(_sel);
            foreach (var kv in _boxes)
            {
                var cb = kv.Value;
                var p = (ParameterDef)cb.Tag;
                // A parameter missing from the result gets an empty list.
                List<object> list; if (!avail.TryGetValue(p.code, out list)) list = new List<object>();
                // A stored value no longer allowed is removed: with 32 stored and [40, 50]
                // allowed, the parameter becomes unselected.
                if (_sel.ContainsKey(p.code) && !list.Any(x => EqStr(x, _sel[p.code]))) _sel.Remove(p.code);
                var gridSet = p.gridValues ?? new List<object>();
                // For range parameters a value equal to one of gridValues is marked " (Std)" or
                // its Chinese label, so standard steps stand out among typed values.
                cb.ItemsSource = list.Select(v => new ComboItem(v, (p.type == "range" && gridSet.Any(g => EqStr(g, v))) ? DisplayText(p, v) + " (" + _lang.T("标准", "Std") + ")" : DisplayText(p, v))).ToList();
                // The stored value is reselected by EqStr match; if none matches, the box stays
                // empty.
                if (_sel.ContainsKey(p.code)) cb.SelectedItem = cb.Items.OfType<ComboItem>().FirstOrDefault(x => EqStr(x.Value, _sel[p.code]));
            }
            // Runs inside the guard, so the combo changes it causes raise no selection handling.
            TryUpdateSelection();
            } finally { _refreshing = false; }
        }

        private static bool EqStr(object a, object b)
        {
            // Both sides become invariant strings, null as "", compared ignoring case: int 32 and
            // double 32.0 both give "32", and true matches "true".
            return string.Equals(a == null ? "" : Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture), b == null ? "" : Convert.ToString(b, System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }

        private void TryUpdateSelection()
        {
            // Resolve gives a standard variant. Only when that fails, the series is parametric and
            // _sel holds as many entries as the series has parameters is a non-standard result
            // generated; a result carrying an Error is discarded.
            var found = _cfg == null ? null : _cfg.Resolve(_sel);
            ParamResult proj = null;
            if (found == null && _cfg != null && _cfg.IsParametric && _sel.Count == (_series.parameters ?? new List<ParameterDef>()).Count)
            {
                proj = ParametricEngine.Generate(_series, _cfg, _sel);
                if (proj != null && proj.Error != null) proj = null;
            }
            _curVariant = found; _curParam = proj;
            // Null when neither exists, which lets RefreshCrossRef list rows for every model.
            _curModelCode = found != null ? found.modelCode : proj != null ? proj.ModelCode : null;
            // Button states: standard shows "Download STEP"; non-standard with an API shows
            // "Generate online" plus the format box; non-standard without one is disabled with a
            // tooltip; neither hides it.
            if (found != null)
            {
                _btnDownload.Visibility = Visibility.Visible; _btnDownload.IsEnabled = true; _btnDownload.ToolTip = null; _btnDownload.Content = _lang.T("下载 STEP", "Download STEP");
                if (_genFmtBox != null) _genFmtBox.Visibility = Visibility.Collapsed;
            }
            else if (proj != null)
            {
                _btnDownload.Visibility = Visibility.Visible;
                if (!string.IsNullOrEmpty(_genApi)) { _btnDownload.IsEnabled = true; _btnDownload.ToolTip = null; _btnDownload.Content = _lang.T("在线生成数模", "Generate 3D model online"); if (_genFmtBox != null) _genFmtBox.Visibility = Visibility.Visible; }
                else { _btnDownload.IsEnabled = false; _btnDownload.ToolTip = _lang.T("非标档位暂不支持数模下载，请联系销售或选择标准档位", "STEP download unavailable for non-standard config. Contact sales or choose a standard config."); _btnDownload.Content = _lang.T("下载 STEP", "Download STEP"); if (_genFmtBox != null) _genFmtBox.Visibility = Visibility.Collapsed; }
            }
            else { _btnDownload.Visibility = Visibility.Collapsed; if (_genFmtBox != null) _genFmtBox.Visibility = Visibility.Collapsed; }
            _btnAddCart.Visibility = (found != null || proj != null) ? Visibility.Visible : Visibility.Collapsed;
            RefreshCrossRef();
            // Incomplete or unmatched: the status lists the missing parameter labels, e.g. 2 of 3
            // chosen gives "2/3 selected, missing: <label>"; with all chosen it says no model
            // matches.
            if (found == null && proj == null)
            {
                var missing = _series.parameters.Where(p => !_sel.ContainsKey(p.code)).Select(p => ParamLabel(p)).ToList();
                _viewerHint.Visibility = Visibility.Collapsed;
                _modelTitle.Text = _lang.T("请选择完整参数", "Complete the selection");
                if (missing.Count > 0) _status.Text = _lang.T("已选 " + _sel.Count + "/" + _series.parameters.Count + " 项, 还缺: " + string.Join("、", missing), _sel.Count + "/" + _series.parameters.Count + " selected, missing: " + string.Join(", ", missing));
                else _status.Text = _lang.T("该组合无对应型号", "No matching model");
                return;
            }
            if (proj != null)
            {
                _modelTitle.Text = _lang.T("已选型号: ", "Model: ") + proj.ModelCode + _lang.T("  [非标档位（无标准数模）]", "  [Non-standard (no standard model)]");
                // The nearest standard variant is rendered as an approximation; TryLegacyRender
                // hides the hint, so it is shown again after the render.
                var near = ParametricEngine.NearestStandard(_series, _cfg, proj.Params);
                if (near != null) { try { TryLegacyRender(near); } catch (Exception ex) { _status.Text = _lang.T("3D 加载失败: ", "3D load failed: ") + ex.Message; } }
                ((TextBlock)_viewerHint.Child).Text = _lang.T("当前为非标档位，展示最近标准档位 " + (near == null ? "?" : near.modelCode) + " 的近似几何", "Non-standard config — showing nearest standard model " + (near == null ? "?" : near.modelCode) + " as approximation.");
                _viewerHint.Visibility = Visibility.Visible;
                _status.Text = _lang.T("非标档位: 无对应标准数模, 3D 展示最近标准档位近似几何; STEP 下载需联系销售或选择标准档位", "Non-standard config: nearest standard model shown; contact sales or choose a standard config for STEP");
                return;
            }
            _modelTitle.Text = _lang.T("已选型号: ", "Model: ") + found.modelCode;
            _status.Text = _lang.T("选型完成，可下载 STEP 或查看数据表", "Ready - download STEP or view datasheet");
            try { TryLegacyRender(found); } catch (Exception ex) { _status.Text = _lang.T("3D 加载失败: ", "3D load failed: ") + ex.Message; }
            var atts = _series.attachments ?? new List<Attachment>();
            // A drawing tagged with this model wins, otherwise the first dimDrawing of the series;
            // a read or decode failure clears the image.
            var dim = atts.FirstOrDefault(a => a.kind == "dimDrawing" && a.model == found.modelCode) ?? atts.FirstOrDefault(a => a.kind == "dimDrawing");
            if (dim != null) { try { _dimImage.Source = BitmapFromBytes(_pkg.ReadAsset(dim.path)); } catch { _dimImage.Source = null; } }
        }

        /// <summary>
        /// OnLoad decodes the whole stream during EndInit, so the image does not depend on the
        /// stream afterwards and bad bytes throw here.
        /// </summary>
        private BitmapImage BitmapFromBytes(byte[] bytes)
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = new MemoryStream(bytes);
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            return img;
        }

        private string FindMeshSidecar(string stepPath)
        {
            if (string.IsNullOrEmpty(stepPath)) return null;
            // The STEP asset's base name picks the mesh: "steps\ABC.step" looks for ABC.stl, then
            // ABC.obj, in the "mesh" folder beside the package file.
            var baseName = Path.GetFileNameWithoutExtension(stepPath.Replace('\\', '/'));
            var dir = Path.Combine(Path.GetDirectoryName(_pkg.Path) ?? ".", "mesh");
            foreach (var ext in new[] { ".stl", ".obj" })
            {
                var cand = Path.Combine(dir, baseName + ext);
                if (File.Exists(cand)) return cand;
            }
            return null;
        }

        private void LoadHelixMesh(string path)
        {
            // Clear also removes the lights, so they are added back before the model.
            _helixView.Children.Clear();
            _helixView.Children.Add(new HelixToolkit.Wpf.DefaultLights());
            var importer = new HelixToolkit.Wpf.ModelImporter();
            var group = importer.Load(path, null, false);
            _helixView.Children.Add(new System.Windows.Media.Media3D.ModelVisual3D { Content = group });
            // ZoomExtents is queued at Background priority so it runs after layout; the caller
            // makes the viewport visible right after this returns, which the IsVisible check
            // needs.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (_helixView.IsVisible) _helixView.ZoomExtents(0);
            }));
        }

        private void TryLegacyRender(Variant v)
        {
            // Hidden here; the non-standard path in TryUpdateSelection shows it again after this
            // returns.
            if (_viewerHint != null) _viewerHint.Visibility = Visibility.Collapsed;
            // 优先: 内置解析器(圆柱几何)
            try
            {
                // Fallback order: built-in parser, WebView2, mesh file, external browser; each
                // step returns once it shows something.
                var cyls = StepMesh.Parse(_pkg.ReadAssetText(v.step));
                // Fewer than three parsed cylinders, or a parse error, moves on to the next
                // option.
                if (cyls != null && cyls.Count >= 3)
                {
                    _viewer.Load(cyls); _viewer.Visibility = Visibility.Visible;
                    _helixView.Visibility = Visibility.Collapsed; _webView2.Visibility = Visibility.Collapsed; _fallbackPanel.Visibility = Visibility.Collapsed; return;
                }
            }
            catch { /* 解析器失败, 继续降级 */ }
            // 其次: 内嵌浏览器 —— 在窗口内显示真实 CAD 数模
            if (TryWebView2(v)) return;
            // 次优: 加载sidecar STL/OBJ网格(如Helix可用则在窗口内显示, 否则降级)
            var mesh = FindMeshSidecar(v.step);
            if (mesh != null)
            {
                // A mesh that fails to load falls back to the browser.
                try { LoadHelixMesh(mesh); _helixView.Visibility = Visibility.Visible; _viewer.Visibility = Visibility.Collapsed; _webView2.Visibility = Visibility.Collapsed; _fallbackPanel.Visibility = Visibility.Collapsed; _status.Text = _lang.T("3D 已在窗口内显示 (STL 网格降级预览)", "3D shown in-window (STL mesh fallback)"); }
                catch { FallbackToBrowser(v); }
                return;
            }
            // 最终降级: 显示降级面板 + 自动打开浏览器
            FallbackToBrowser(v);
        }

        // ---------- 本地3D预览服务(把真实数模STEP喂给浏览器里的in-browser CAD渲染器, 完全离线) ----------
        /// <summary>优先: 把数模加载进内嵌浏览器, 在窗口内显示真实 CAD 数模。</summary>
        private bool TryWebView2(Variant v)
        {
            if (!_webView2Ready) return false;
            try
            {
                // Name and bytes are stored for GetPreviewUrl and later browser reopens; any
                // failure returns false so TryLegacyRender tries the mesh path.
                _curStepName = Path.GetFileName((v.step ?? "").Replace('\\', '/'));
                _curStepBytes = _pkg.ReadAsset(v.step);
                var url = GetPreviewUrl();
                if (url == null) return false;
                _webView2.Source = new Uri(url);
                _webView2.Visibility = Visibility.Visible; _viewer.Visibility = Visibility.Collapsed; _helixView.Visibility = Visibility.Collapsed; _fallbackPanel.Visibility = Visibility.Collapsed;
                _status.Text = _lang.T("真实数模已在窗口内显示 (内嵌 3D 查看器, 完全离线)", "Real model shown in-window (embedded 3D viewer, fully offline)"); return true;
            }
            catch { return false; }
        }

        /// <summary>降级面板 + 打开外部浏览器预览。</summary>
        private void FallbackToBrowser(Variant v)
        {
            _helixView.Visibility = Visibility.Collapsed; _webView2.Visibility = Visibility.Collapsed; _viewer.Visibility = Visibility.Collapsed;
            _fallbackPanel.Visibility = Visibility.Visible;
            _curStepName = Path.GetFileName((v.step ?? "").Replace('\\', '/'));
            // ReadAsset is not caught here; an exception reaches the try around TryLegacyRender in
            // TryUpdateSelection and shows as a 3D load failure.
            _curStepBytes = _pkg.ReadAsset(v.step);
            OpenBrowser3D(true); // 自动打开, 失败时可用按钮重试
        }

        /// <summary>确保本地预览服务在跑, 返回完整URL(含数模)。失败返回null。</summary>
        private string GetPreviewUrl()
        {
            if (_curStepBytes == null) return null;
            // The server is started once and reused; each call republishes the current bytes under
            // their file name and returns a fresh URL.
            if (_previewSrv == null)
            {
                // 查找本地3D查看器目录(exe同级的 viewer/ 或上一级的 viewer/)
                var vdir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "viewer");
                // The viewer folder is looked for beside the executable, then one level up; null
                // if neither exists.
                if (!Directory.Exists(vdir))
                {
                    // 向上查找 viewer 目录
                    vdir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "viewer"));
                }
                if (!Directory.Exists(vdir)) return null;
                _previewSrv = new LocalViewerServer(vdir);
            }
            // "model.step" is used when no file name was stored.
            return _previewSrv.PublishStep(_curStepName ?? "model.step", _curStepBytes);
        }

        /// <summary>用系统浏览器打开本地3D预览(零外部依赖, 完全离线)。</summary>
        private void OpenBrowser3D() { OpenBrowser3D(false); }
        /// <summary>
        /// silent reports through the status line instead of a dialog; the automatic open passes
        /// true, the button passes false.
        /// </summary>
        private void OpenBrowser3D(bool silent)
        {
            try
            {
                var url = GetPreviewUrl();
                if (url == null)
                {
                    if (silent) { _status.Text = _lang.T("未找到 3D 查看器组件 (viewer 目录缺失), 可点下方按钮重试", "3D viewer component not found (missing viewer folder)"); return; }
                    MessageBox.Show(_lang.T("未找到 3D 查看器组件 (viewer 目录缺失)", "3D viewer component not found (missing viewer folder)"), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Process.Start on a URL opens it in the default browser.
                System.Diagnostics.Process.Start(url);
                _status.Text = _lang.T("已自动在浏览器打开真实数模 3D 预览 (本机服务, 完全离线)", "Real model 3D preview opened in browser (local, fully offline)");
            }
            catch (Exception ex) { if (silent) { _status.Text = _lang.T("自动打开 3D 预览失败, 请点按钮重试: ", "Auto-open 3D preview failed, retry with the button: ") + ex.Message; } else MessageBox.Show(_lang.T("打开 3D 预览失败: ", "Failed to open 3D preview: ") + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        // 范围筛选
        private bool InRange(Variant v)
        {
            // Every active range must hold and bounds are inclusive, so with [20, 50] values 20
            // and 50 pass and 63 fails. A variant without the parameter passes that range.
            foreach (var rg in _ranges)
            {
                var p = _series.parameters.FirstOrDefault(x => x.code == rg.Key);
                // Number and range parameters, the ones given min/max boxes, are filtered here.
                if (p == null || (p.type != "number" && p.type != "range")) continue;
                object o;
                if (!v.@params.TryGetValue(rg.Key, out o)) continue;
                // Values are read as invariant doubles.
                var val = Convert.ToDouble(o, System.Globalization.CultureInfo.InvariantCulture);
                if (rg.Value[0].HasValue && val < rg.Value[0].Value) return false;
                if (rg.Value[1].HasValue && val > rg.Value[1].Value) return false;
            }
            return true;
        }

        private void BuildGrid()
        {
            // One column for the model code plus one per parameter code; row values are invariant
            // strings, which is what the column filter compares against.
            var dt = new System.Data.DataTable();
            dt.Columns.Add("modelCode");
            foreach (var p in _series.parameters) dt.Columns.Add(p.code);
            // Rows are the configurator's valid variants that pass InRange.
            foreach (var v in _cfg.ValidVariants().Where(InRange))
            {
                var row = dt.NewRow(); row["modelCode"] = v.modelCode;
                foreach (var p in _series.parameters)
                {
                    object o; row[p.code] = v.@params.TryGetValue(p.code, out o) ? Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture) : "";
                }
                dt.Rows.Add(row);
            }
            // Headers are localized while bindings use the codes, so ApplyLang can relabel them by
            // position.
            _grid.Columns.Clear();
            _grid.Columns.Add(new DataGridTextColumn { Header = _lang.T("型号 Model", "Model"), Binding = new System.Windows.Data.Binding("modelCode") });
            foreach (var p in _series.parameters)
                _grid.Columns.Add(new DataGridTextColumn { Header = _lang.T(p.nameZh, p.nameEn) + (string.IsNullOrEmpty(p.unit) ? "" : " (" + p.unit + ")"), Binding = new System.Windows.Data.Binding(p.code) });
            _gridDt = dt;
            // The filter is set on the view before it becomes ItemsSource.
            ApplyGridFilter();
            _grid.ItemsSource = dt.DefaultView;
        }
        private void ApplyGridFilter()
        {
            // Builds a RowFilter joined with AND: {A: "32", B: "O'R"} gives "[A] = '32' AND [B] =
            // 'O''R'", with quotes doubled; an empty value gives "[A] = ''".
            if (_gridDt == null) return;
            var parts = new List<string>();
            foreach (var kv in _colFilter)
            {
                // Codes not in this table, left over from another series, are skipped.
                if (!_gridDt.Columns.Contains(kv.Key)) continue;
                parts.Add("[" + kv.Key + "] = " + (kv.Value.Length == 0 ? "''" : "'" + kv.Value.Replace("'", "''") + "'"));
            }
            _gridDt.DefaultView.RowFilter = parts.Count == 0 ? "" : string.Join(" AND ", parts);
        }

        private void ApplyRange()
        {
            // Rebuilt from the boxes on each apply.
            _ranges.Clear();
            foreach (var kv in _rangeBoxes)
            {
                double? lo = null, hi = null; double d;
                // Empty or unparsable text means no bound on that side; a parameter is kept only
                // with at least one bound, so "20" and "" give {20, null}.
                if (double.TryParse(kv.Value[0].Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) lo = d;
                if (double.TryParse(kv.Value[1].Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) hi = d;
                if (lo.HasValue || hi.HasValue) _ranges[kv.Key] = new double?[] { lo, hi };
            }
            BuildGrid(); _status.Text = _lang.T("范围筛选: " + _ranges.Count + " 项生效", "Range filters: " + _ranges.Count + " active");
        }
        private void ResetRange()
        {
            _ranges.Clear();
            // Clears the boxes along with the filters, then rebuilds the table unfiltered by
            // range.
            foreach (var kv in _rangeBoxes) { kv.Value[0].Text = ""; kv.Value[1].Text = ""; }
            BuildGrid(); _status.Text = _lang.T("范围筛选已重置", "Range filters reset");
        }

        private void AddToCart(Variant v)
        {
            if (v == null) return;
            // A standard entry carries the variant's STEP path and parameters.
            AddToCart(v.modelCode, v.step, BuildParamsSummary(v), true, v.@params);
        }
        private void AddToCart(ParamResult p)
        {
            if (p == null) return;
            // A null STEP path marks the item non-standard; DownloadCartZip picks such items out
            // by their empty StepPath.
            AddToCart(p.ModelCode, null, _lang.T("【非标档位（打包时无 STEP）】 ", "[Non-standard (no STEP in package)] ") + BuildParamsSummary(p.Params), false, p.Params);
        }
        private void AddToCart(string modelCode, string stepPath, string summary, bool isStandard, Dictionary<string, object> pars)
        {
            // Model codes are unique in the cart ignoring case; a repeat only updates the status.
            if (_cart.Any(x => string.Equals(x.ModelCode, modelCode, StringComparison.OrdinalIgnoreCase)))
            { _status.Text = _lang.T("该型号已在清单中", "Already in cart"); return; }
            // Series code and name come from the series shown now, in the language in force when
            // the item is added.
            _cart.Add(new CartItem { ModelCode = modelCode, SeriesCode = _series == null ? "" : _series.code, SeriesName = _series == null ? "" : (_lang.Code == "en" ? _series.nameEn : _series.nameZh), StepPath = stepPath, ParamsSummary = summary, IsStandard = isStandard, Params = pars });
            UpdateCartBadge();
            _status.Text = _lang.T("已加入清单 (共 " + _cart.Count + " 项)", "Added to cart (" + _cart.Count + " items)");
        }
        private string BuildParamsSummary(Variant v) { return v == null ? "" : BuildParamsSummary(v.@params); }
        private string BuildParamsSummary(Dictionary<string, object> par)
        {
            // Pairs follow the series' parameter order, use the Chinese name whatever the
            // language, map values through display and skip absent keys, joined by "; ", e.g.
            // "<name>=32; <name>=(无)" for an empty value.
            if (_series == null) return "";
            var parts = new List<string>();
            foreach (var p in _series.parameters)
            {
                object o; if (!par.TryGetValue(p.code, out o)) continue;
                var raw = Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                var label = (p.display != null && p.display.ContainsKey(raw)) ? p.display[raw] : raw;
                parts.Add(p.nameZh + "=" + (label.Length == 0 ? "(无)" : label));
            }
            return string.Join("; ", parts);
        }
        private void UpdateCartBadge()
        {
            // An open cart window re-reads the list and then reports back through SetCartBadge.
            if (_cartWin != null) _cartWin.Refresh(); else SetCartBadge();
        }
        private void SetCartBadge() { _btnCart.Content = _lang.T("清单 (" + _cart.Count + ")", "Cart (" + _cart.Count + ")"); }
        private void OpenCart()
        {
            // One cart window is reused; its Closed handler clears the field, so the next click
            // builds a new one.
            if (_cartWin == null)
            {
                // The window shares the same _cart list, so changes made there are seen here
                // directly; SetCartBadge is how it reports back.
                _cartWin = new CartWindow(_cart, SetCartBadge, DownloadCartZip);
                _cartWin.Closed += (s, e) => { _cartWin = null; };
            }
            _cartWin.Show(); _cartWin.Activate();
        }

        /// <summary>把整个清单(含STEP+BOM)打包成一个zip选择保存位置</summary>
        private async Task<string> DownloadCartZip()
        {
            // Returns a message for the caller to show, or null after success or a cancelled
            // dialog; the success case shows its own dialog.
            if (_cart.Count == 0) return _lang.T("清单为空, 请先加入型号", "Cart is empty");
            var dlg = new SaveFileDialog { FileName = "CYLAREL_清单_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".zip", Filter = "ZIP 压缩包 (*.zip)|*.zip" };
            if (dlg.ShowDialog() != true) return null;
            try
            {
                // A snapshot, so cart edits during the awaited generation do not change this run.
                var snap = _cart.ToArray();
                var missing = new List<string>();
                var csv = new System.Text.StringBuilder();
                csv.AppendLine("序号,型号编码,系列代码,系列名,数量,参数摘要,STEP文件名");
                // --- 收集非标档位项, 调用在线生成API生成数模(无API则跳过, 清单仍可离线打包) ---
                var nonStd = snap.Where(x => string.IsNullOrEmpty(x.StepPath)).ToList();
                // Non-standard items are those without a STEP path.
                string genZip = "";
                // Generation runs before the chosen file is touched; if it fails the method
                // returns its error and the file is left as it was.
                if (nonStd.Count > 0 && !string.IsNullOrEmpty(_genApi))
                {
                    try { genZip = await GenBatch(nonStd); }
                    catch (Exception ex) { return _lang.T("非标生成失败: ", "Generation failed: ") + ex.Message; }
                }
                // The dialog has already confirmed replacing an existing file, which Create refuses.
                File.Delete(dlg.FileName);
                using (var z = System.IO.Compression.ZipFile.Open(dlg.FileName, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // 先把API回来的zip内容接进来
                    if (!string.IsNullOrEmpty(genZip))
                    {
                        using (var gz = System.IO.Compression.ZipFile.OpenRead(genZip))
                        {
                            foreach (var e in gz.Entries)
                            {
                                // Generated entries keep the names they have in the API zip.
                                using (var s = z.CreateEntry(e.FullName).Open()) using (var ss = e.Open()) ss.CopyTo(s);
                            }
                        }
                    }
                    // --- 标准型号: 从本地OPC包拿STEP写入 ---
                    var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < snap.Length; i++)
                    {
                        var cit = snap[i];
                        if (string.IsNullOrEmpty(cit.StepPath)) // 非标: 无本地STEP, 只写BOM行
                        { csv.AppendLine(CsvEscape(new[] { (i + 1).ToString(), cit.ModelCode, cit.SeriesCode, cit.SeriesName, cit.Qty.ToString(), cit.ParamsSummary, string.IsNullOrEmpty(_genApi) ? _lang.T("(非标档位，无 STEP)", "(non-standard, no STEP)") : _lang.T("(在线生成, 型号子文件夹)", "(generated online, subfolder)") })); continue; }
                        // The extension comes from the stored asset path, ".step" when it has
                        // none.
                        var ext = Path.GetExtension((cit.StepPath ?? "").Replace('\\', '/'));
                        if (string.IsNullOrEmpty(ext)) ext = ".step";
                        var fname = cit.ModelCode + ext;
                        if (used.Contains(fname)) fname = cit.ModelCode + "_" + cit.SeriesCode + ext;
                        used.Add(fname);
                        // A STEP that cannot be read is listed as missing, but its BOM row still
                        // names the file.
                        try { var b = _pkg.ReadAsset(cit.StepPath); using (var s = z.CreateEntry(fname).Open()) s.Write(b, 0, b.Length); }
                        catch { missing.Add(cit.ModelCode); }
                        csv.AppendLine(CsvEscape(new[] { (i + 1).ToString(), cit.ModelCode, cit.SeriesCode, cit.SeriesName, cit.Qty.ToString(), cit.ParamsSummary, fname }));
                    }
                    // BOM.csv(带BOM头供Excel识别中文)
                    using (var s = z.CreateEntry("BOM.csv").Open()) { var b = new System.Text.UTF8Encoding(true).GetBytes(csv.ToString()); s.Write(b, 0, b.Length); }
                    // A plain-text copy of the same rows with commas replaced by two spaces.
                    using (var s = z.CreateEntry("清单.txt").Open())
                    {
                        var b = new System.Text.UTF8Encoding(true).GetBytes(csv.ToString().Replace(",", "  "));
                        s.Write(b, 0, b.Length);
                    }
                }
                // The downloaded generation zip is removed after merging; a failed delete is
                // ignored.
                try { if (!string.IsNullOrEmpty(genZip)) File.Delete(genZip); } catch { }
                // Missing files are reported as the return message instead of the saved dialog.
                if (missing.Count > 0) return _lang.T("打包完成, 但以下型号文件缺失: ", "Packed, but missing: ") + string.Join(", ", missing);
                MessageBox.Show(_lang.T("已保存: ", "Saved: ") + dlg.FileName, Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            }
            catch (Exception ex) { return _lang.T("打包失败: ", "Pack failed: ") + ex.Message; }
        }

        /// <summary>非标档位: 调在线API生成数模, 轮询状态后按所选格式下载保存。</summary>
        private async void GenSingle(ParamResult p)
        {
            if (string.IsNullOrEmpty(_genApi) || p == null) return;
            // API address and series code are read once, so a package or series change during
            // polling does not alter the request.
            var api = _genApi;
            var seriesCode = _series.code;
            // The button stays disabled for the run; finally enables it and sets it back to
            // "Generate online".
            _btnDownload.IsEnabled = false; _btnDownload.Content = _lang.T("正在生成数模…", "Generating…");
            try
            {
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Sends {series, model, params} as JSON to /gen.
                var payload = ser.Serialize(new { series = seriesCode, model = p.ModelCode, @params = p.Params });
                string body;
                using (var wc = new System.Net.WebClient()) { wc.Encoding = System.Text.Encoding.UTF8; wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json"; body = await wc.UploadStringTaskAsync(api + "/gen", payload); }
                var r = ser.Deserialize<Dictionary<string, object>>(body);
                // A reply with "immediate" goes straight to the download; otherwise its jobId is
                // polled.
                if (r.ContainsKey("immediate")) { _status.Text = _lang.T("数模已就绪，开始下载", "Ready — downloading"); }
                else
                {
                    string jobId = Convert.ToString(r["jobId"]);
                    bool done = false;
                    // Polled every 3 s up to 150 times, about 7.5 minutes. queued and running only
                    // relabel the button, done with ok true ends polling, and any other state
                    // reports failure and stops.
                    for (int i = 0; i < 150 && !done; i++)
                    {
                        await Task.Delay(3000);
                        string statusJson;
                        using (var wc = new System.Net.WebClient()) { wc.Encoding = System.Text.Encoding.UTF8; statusJson = await wc.DownloadStringTaskAsync(api + "/status?job=" + Uri.EscapeDataString(jobId)); }
                        var st = ser.Deserialize<Dictionary<string, object>>(statusJson);
                        var state = Convert.ToString(st.ContainsKey("state") ? st["state"] : "");
                        if (state == "queued") _btnDownload.Content = _lang.T("生成队列繁忙，请稍候…", "Queued…");
                        else if (state == "running") _btnDownload.Content = _lang.T("正在生成数模…", "Generating…");
                        else if (state == "done" && Convert.ToBoolean(st.ContainsKey("ok") && st["ok"] != null ? st["ok"] : false)) { done = true; break; }
                        else { _status.Text = _lang.T("生成失败，请重试或联系销售", "Generation failed — retry or contact sales"); return; }
                    }
                    if (!done) { _status.Text = _lang.T("生成超时，请重试", "Generation timed out — retry"); return; }
                }
                // Format comes from the combo, "zip" when nothing is selected; "step" adds
                // "&fmt=step" to the URL and suggests "<model>.stp".
                var fmtSel = _genFmtBox != null ? _genFmtBox.SelectedItem as ComboItem : null;
                var fmt = fmtSel != null && fmtSel.Value != null ? fmtSel.Value.ToString() : "zip";
                var fmtExt = new Dictionary<string, string> { { "zip", ".zip" }, { "step", ".stp" }, { "parasolid", ".x_t" }, { "iges", ".igs" }, { "stl", ".stl" } };
                var url = api + "/download?series=" + Uri.EscapeDataString(seriesCode) + "&code=" + Uri.EscapeDataString(p.ModelCode) + (fmt != "zip" ? "&fmt=" + Uri.EscapeDataString(fmt) : "");
                var dlg = new SaveFileDialog { FileName = p.ModelCode + (fmtExt.ContainsKey(fmt) ? fmtExt[fmt] : ".zip"), Filter = "文件 (*.*)|*.*" };
                // Cancelling the save dialog ends the method without a message.
                if (dlg.ShowDialog() != true) return;
                using (var wc = new System.Net.WebClient()) await wc.DownloadFileTaskAsync(url, dlg.FileName);
                _status.Text = _lang.T("已保存: ", "Saved: ") + dlg.FileName;
            }
            catch (Exception ex) { _status.Text = _lang.T("生成失败: ", "Generation failed: ") + ex.Message; }
            finally { _btnDownload.IsEnabled = true; _btnDownload.Content = _lang.T("在线生成数模", "Generate 3D model online"); }
        }

        /// <summary>把非标项打包调API, 返回本地生成的zip路径(含其BOM+manifest+型号子文件夹)。</summary>
        private async Task<string> GenBatch(List<CartItem> nonStd)
        {
            // Posts the non-standard items to /gen-batch, with empty params for items that have
            // none; a reply with "error" throws.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
            var api = _genApi; // 无配置时调用方(DownloadCartZip)已拦截
            var payload = ser.Serialize(new
            {
                items = nonStd.Select(x => new { series = x.SeriesCode, model = x.ModelCode, @params = x.Params ?? new Dictionary<string, object>() }).ToList()
            });
            string body;
            using (var wc = new System.Net.WebClient()) { wc.Encoding = System.Text.Encoding.UTF8; wc.Headers[System.Net.HttpRequestHeader.ContentType] = "application/json"; body = await wc.UploadStringTaskAsync(api + "/gen-batch", payload); }
            var r = ser.Deserialize<Dictionary<string, object>>(body);
            if (r.ContainsKey("error")) throw new Exception(Convert.ToString(r["error"]));
            // The token is used only for the final /files download.
            var jobId = Convert.ToString(r["jobId"]); var token = Convert.ToString(r["token"]);
            bool done = false;
            // Polled every 3 s up to 200 times, about 10 minutes; done ends it, failed throws with
            // the server's error, and other states relabel the status line.
            for (int i = 0; i < 200 && !done; i++)
            {
                await Task.Delay(3000);
                string statusJson;
                using (var wc = new System.Net.WebClient()) { wc.Encoding = System.Text.Encoding.UTF8; statusJson = await wc.DownloadStringTaskAsync(api + "/status?job=" + Uri.EscapeDataString(jobId)); }
                var st = ser.Deserialize<Dictionary<string, object>>(statusJson);
                var state = Convert.ToString(st.ContainsKey("state") ? st["state"] : "");
                if (state == "done") { done = true; break; }
                if (state == "failed") throw new Exception(Convert.ToString(st.ContainsKey("error") ? st["error"] : "failed"));
                _status.Text = state == "queued" ? _lang.T("生成队列繁忙，请稍候…", "Queued…") : _lang.T("正在生成数模…", "Generating…");
            }
            if (!done) throw new Exception(_lang.T("生成超时，请重试", "Generation timed out — retry"));
            // jobId comes from the server reply, so the temp file name goes through CombineUnder
            // and a name leading out of the temp folder throws.
            var tmp = CombineUnder(Path.GetTempPath(), "tortebex_gen_" + jobId + ".zip");
            using (var wc = new System.Net.WebClient()) await wc.DownloadFileTaskAsync(api + "/files?job=" + Uri.EscapeDataString(jobId) + "&token=" + Uri.EscapeDataString(token), tmp);
            return tmp;
        }

        /// <summary>把相对路径拼到基目录下, 结果必须仍位于该基目录内, 否则抛异常。</summary>
        private static string CombineUnder(string baseDir, string relative)
        {
            var root = Path.GetFullPath(baseDir);
            // The trailing separator makes a base "T" reject "T2\x", which a plain prefix test
            // would accept.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, relative ?? ""));
            // The folder itself is rejected too: relative "" resolves to the root and throws;
            // "a\b.pdf" gives "T\a\b.pdf" and "..\x" throws.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || full.Length == root.Length)
                throw new InvalidDataException("Path outside of folder: " + relative);
            return full;
        }

        private static string CsvEscape(string[] cells)
        {
            // Null becomes empty; a cell with a comma, quote or line break is quoted with inner
            // quotes doubled, so a,"b" becomes "a,""b""".
            return string.Join(",", cells.Select(c => { c = c ?? ""; if (c.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0) c = "\"" + c.Replace("\"", "\"\"") + "\""; return c; }));
        }

        /// <summary>把参数表里勾选(支持单击/CtrlShift多选)的型号 → 用户组合选择清单。</summary>
        private void ExportSelected()
        {
            // Reads the model code of each selected row.
            var sel = _grid.SelectedItems.OfType<DataRowView>().Select(dr => dr["modelCode"].ToString()).ToList();
            if (sel.Count == 0) { MessageBox.Show(_lang.T("请先在参数表勾选型号 (Ctrl/Shift 多选)", "Select models in the parameter grid first (Ctrl/Shift)"), Title); return; }
            int added = 0;
            foreach (var model in sel)
            {
                // Each code is looked up again among the valid variants; codes not found or
                // already in the cart are skipped without notice, and only new ones are counted in
                // the message.
                var v = _cfg.ValidVariants().FirstOrDefault(x => x.modelCode == model);
                if (v == null) continue;
                if (_cart.Any(x => string.Equals(x.ModelCode, v.modelCode, StringComparison.OrdinalIgnoreCase))) continue;
                // These entries carry the STEP path and summary, while IsStandard and Params are
                // not set here; a non-empty StepPath is what DownloadCartZip goes by.
                _cart.Add(new CartItem { ModelCode = v.modelCode, SeriesCode = _series == null ? "" : _series.code, SeriesName = _series == null ? "" : (_lang.Code == "en" ? _series.nameEn : _series.nameZh), StepPath = v.step, ParamsSummary = BuildParamsSummary(v) }); added++;
            }
            UpdateCartBadge(); _status.Text = _lang.T("已加入清单 " + added + " 项", added + " items added to cart");
        }

        private void DoSearch()
        {
            if (_search == null) return;
            // An empty query does nothing.
            var q = _searchBox.Text.Trim(); if (q.Length == 0) return;
            // The engine is queried with the current language code.
            var list = _search.Query(q, _lang.Code);
            // 平替: 竞品型号命中时补充对应的本方型号
            var crs = _pkg.Catalog.crossRefs ?? new List<CrossRefRow>();
            // A cross-reference whose foreign model contains the query, ignoring case, adds its
            // own model from the first series holding it, noted with brand and foreign model. The
            // Where runs lazily, so a model added for an earlier row is already in list when later
            // rows are tested and is added once.
            if (crs.Any(x => x.foreignModel != null && x.foreignModel.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                foreach (var cr in crs.Where(c => c.foreignModel != null && c.foreignModel.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 && !list.Any(x => string.Equals(x.ModelCode, c.ourModel, StringComparison.OrdinalIgnoreCase))))
                    foreach (var sx in _pkg.Catalog.series ?? new List<Series>())
                    {
                        var v = (sx.variants ?? new List<Variant>()).FirstOrDefault(x => string.Equals(x.modelCode, cr.ourModel, StringComparison.OrdinalIgnoreCase));
                        if (v != null) { list.Add(new SearchEngine.SearchItem { Series = sx, Variant = v, Note = cr.brand + " " + cr.foreignModel }); break; }
                    }
            // Kept as the last results; JumpToSelected reads the grid row instead.
            _searchResult = list;
            var dt = new System.Data.DataTable();
            dt.Columns.Add("ModelCode"); dt.Columns.Add("SeriesName"); dt.Columns.Add("Step");
            // The series name follows the language in force at search time.
            foreach (var it in list) { var row = dt.NewRow(); row["ModelCode"] = it.ModelCode; row["SeriesName"] = _lang.Code == "en" ? it.SeriesNameEn : it.SeriesNameZh; row["Step"] = it.Step; dt.Rows.Add(row); }
            _searchGrid.ItemsSource = dt.DefaultView;
            // Index 2 is the search tab.
            _tabs.SelectedIndex = 2;
            _status.Text = _lang.T("搜索 \"" + q + "\": " + list.Count + " 条结果", "Search \"" + q + "\": " + list.Count + " result(s)");
        }
        private List<SearchEngine.SearchItem> _searchResult;
        private void JumpToSelected()
        {
            // The model code is read from the selected row itself, since sorting by a column header
            // reorders the grid away from _searchResult.
            var dr = _searchGrid.SelectedItem as System.Data.DataRowView;
            if (dr != null) NavigateToModel(Convert.ToString(dr["ModelCode"]));
        }

        // ---------- 跨品牌参考(平替对照) ----------

        private DataGrid _crossGrid;
        private ComboBox _crossBrand;

        private DockPanel BuildCrossRefTab()
        {
            var dp = new DockPanel { Margin = new Thickness(6) };
            var tool = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            tool.Children.Add(new TextBlock { Text = "品牌筛选:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            // Index 0 is the "All brands" entry that RefreshCrossRef adds; picking another brand
            // narrows the rows.
            _crossBrand = new ComboBox { Width = 170 };
            _crossBrand.SelectionChanged += (s, e) => RefreshCrossRef();
            tool.Children.Add(_crossBrand);
            tool.Children.Add(new TextBlock { Text = "  只显示当前型号的平替数据; 双击行跳转 (搜索框输入竞品型号也可直达)", VerticalAlignment = VerticalAlignment.Center, Foreground = System.Windows.Media.Brushes.Gray, Margin = new Thickness(10, 0, 0, 0) });
            DockPanel.SetDock(tool, Dock.Top);
            dp.Children.Add(tool);
            _crossGrid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false };
            _crossGrid.Columns.Add(new DataGridTextColumn { Header = "品牌 Brand", Binding = new System.Windows.Data.Binding("Brand"), Width = 120 });
            _crossGrid.Columns.Add(new DataGridTextColumn { Header = "竞品型号 Foreign Model", Binding = new System.Windows.Data.Binding("Foreign"), Width = 220 });
            _crossGrid.Columns.Add(new DataGridTextColumn { Header = "我方型号 Our Model", Binding = new System.Windows.Data.Binding("Our"), Width = 180 });
            _crossGrid.Columns.Add(new DataGridTextColumn { Header = "备注 Note", Binding = new System.Windows.Data.Binding("Note"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            // Double-click loads the row's own model.
            _crossGrid.MouseDoubleClick += (s, e) => { var dr = _crossGrid.SelectedItem as DataRowView; if (dr != null) NavigateToModel(Convert.ToString(dr["Our"])); };
            dp.Children.Add(_crossGrid);
            return dp;
        }

        private void RefreshCrossRef()
        {
            if (_crossGrid == null || _pkg == null) return;
            // Index 0 or no selection means no brand filter.
            var filterBrand = _crossBrand != null && _crossBrand.SelectedIndex > 0 ? Convert.ToString(_crossBrand.SelectedItem) : null;
            var dt = new DataTable(); dt.Columns.Add("Brand"); dt.Columns.Add("Foreign"); dt.Columns.Add("Our"); dt.Columns.Add("Note");
            foreach (var cr in _pkg.Catalog.crossRefs ?? new List<CrossRefRow>())
            {
                if (filterBrand != null && !string.Equals(cr.brand, filterBrand, StringComparison.OrdinalIgnoreCase)) continue;
                // With a current model, only rows whose own model equals it ignoring case are
                // listed; with none, every row that passes the brand filter.
                if (!string.IsNullOrEmpty(_curModelCode) && !string.Equals(cr.ourModel, _curModelCode, StringComparison.OrdinalIgnoreCase)) continue;
                dt.Rows.Add(cr.brand, cr.foreignModel, cr.ourModel, cr.note);
            }
            _crossGrid.ItemsSource = dt.DefaultView;
            // The brand list is filled only while empty: on first use and after LoadPackageIntoUi
            // empties it. Setting index 0 raises SelectionChanged and calls this again, but the
            // list is no longer empty then, so that call only rebuilds the rows.
            if (_crossBrand != null && _crossBrand.Items.Count == 0)
            {
                _crossBrand.Items.Add(_lang.T("全部品牌", "All brands"));
                // Distinct brands in sorted order.
                foreach (var b in (_pkg.Catalog.crossRefs ?? new List<CrossRefRow>()).Select(x => x.brand).Distinct().OrderBy(x => x)) _crossBrand.Items.Add(b);
                _crossBrand.SelectedIndex = 0;
            }
        }

        /// <summary>定位型号(搜索结果 / 参数表 / 平替表双击)</summary>
        private void NavigateToModel(string modelCode)
        {
            // The first series holding the code, ignoring case, wins.
            foreach (var s in _pkg.Catalog.series ?? new List<Series>())
            {
                var v = (s.variants ?? new List<Variant>()).FirstOrDefault(x => string.Equals(x.modelCode, modelCode, StringComparison.OrdinalIgnoreCase));
                // Selecting the node raises TreeSelected, which loads the series, but not when
                // that node is already selected, so LoadSeries is called directly as well.
                if (v != null)
                {
                    // 尝试选中树节点
                    foreach (TreeViewItem cat in _tree.Items)
                        foreach (TreeViewItem sItem in cat.Items)
                            if (sItem.Tag == s) sItem.IsSelected = true;
                    // 直接加载(若树未选中则手动)
                    LoadSeries(s);
                    // 预填参数
                    foreach (var kv in v.@params) _sel[kv.Key] = kv.Value;
                    // The variant's parameters are copied into _sel; RefreshOptions then drops any
                    // not allowed and resolves the model, so the selection panel shows it.
                    RefreshOptions();
                    _tabs.SelectedIndex = 0;
                    return;
                }
            }
            _status.Text = _lang.T("型号未找到: ", "Model not found: ") + modelCode;
        }

        // ---------- 下载 ----------

        private void DownloadStep()
        {
            // Resolves _sel again rather than reading _curVariant, so only a standard model is
            // downloaded.
            var v = _cfg == null ? null : _cfg.Resolve(_sel);
            if (v == null) { MessageBox.Show(_lang.T("请先完成选型", "Complete the selection first"), Title); return; }
            var dlg = new SaveFileDialog { FileName = v.modelCode + ".step", Filter = "STEP 文件 (*.step)|*.step", Title = _lang.T("保存 STEP 文件", "Save STEP file") };
            if (dlg.ShowDialog() != true) return;
            // ExtractStepTo writes the file; errors are shown in a dialog.
            try { _pkg.ExtractStepTo(v, dlg.FileName); MessageBox.Show(_lang.T("已保存: ", "Saved: ") + dlg.FileName, Title, MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex) { MessageBox.Show(_lang.T("保存失败: ", "Save failed: ") + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>直接下载当前系列数据表 PDF(优先当前语言版本, 没有则回退任意datasheet)。</summary>
        private void DownloadDatasheet()
        {
            if (_series == null) return;
            // The datasheet in the current language code wins, else the first datasheet of the
            // series.
            var a = _series.attachments.FirstOrDefault(x => x.kind == "datasheet" && x.lang == _lang.Code)
                 ?? _series.attachments.FirstOrDefault(x => x.kind == "datasheet");
            if (a == null) { MessageBox.Show(_lang.T("该系列无数据表", "No datasheet for this series"), Title); return; }
            // The suggested name is the attachment's file name with its folders stripped.
            var dlg = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = Path.GetFileName(a.path.Replace('\\', '/')) };
            if (dlg.ShowDialog() != true) return;
            try { File.WriteAllBytes(dlg.FileName, _pkg.ReadAsset(a.path)); MessageBox.Show(_lang.T("已保存: ", "Saved: ") + dlg.FileName, Title, MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex) { MessageBox.Show(_lang.T("保存失败: ", "Save failed: ") + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>打开当前系列的数据表 PDF(解压到临时目录后用系统默认程序打开); 优先当前语言版本。</summary>
        private void OpenDatasheet()
        {
            if (_series == null) return;
            // 优先当前语言的版本, 没有则回退任意datasheet
            var a = _series.attachments.FirstOrDefault(x => x.kind == "datasheet" && x.lang == _lang.Code)
                 ?? _series.attachments.FirstOrDefault(x => x.kind == "datasheet");
            if (a == null) { MessageBox.Show(_lang.T("该系列无数据表", "No datasheet for this series"), Title); return; }
            try {
                // The attachment's relative path is recreated under a "tortebex" temp folder;
                // CombineUnder throws for a path leaving it, which the catch reports.
                var tmp = CombineUnder(Path.Combine(Path.GetTempPath(), "tortebex"), a.path.Replace('/', '\\'));
                Directory.CreateDirectory(Path.GetDirectoryName(tmp));
                // An earlier copy is overwritten, then opened with its default program through the
                // shell.
                File.WriteAllBytes(tmp, _pkg.ReadAsset(a.path));
                System.Diagnostics.Process.Start(tmp);
            } catch (Exception ex) { MessageBox.Show(_lang.T("打开失败: ", "Open failed: ") + ex.Message, Title); }
        }

        // ---------- 语言 ----------

        private void ApplyLang()
        {
            // Runs at construction and after each toggle; the labels are set whether or not a
            // package is loaded.
            Title = _lang.T("欧霓博气动目录 SelreRix", "CYLAREL Pneumatic Catalog");
            _btnOpen.Content = _lang.T("打开数据包", "Open Catalog");
            _btnDownload.Content = _lang.T("下载 STEP", "Download STEP");
            _btnDownloadPdf.Content = _lang.T("下载 PDF", "Download PDF");
            _btnOpenPdf.Content = _lang.T("查看数据表", "View Datasheet");
            // The button shows the other language.
            _btnLang.Content = _lang.Code == "zh" ? "EN" : "中";
            _btnAdmin.Content = _lang.T("维护入口", "Admin");
            if (_btnBrowser3D != null) _btnBrowser3D.Content = _lang.T("在浏览器中打开 3D 预览", "Open 3D Preview in Browser");
            _btnSearch.Content = _lang.T("搜索", "Search");
            _btnExport.Content = _lang.T("加入清单", "Add to Cart");
            _btnRangeApply.Content = _lang.T("应用", "Apply");
            _btnRangeReset.Content = _lang.T("重置", "Reset");
            _btnAddCart.Content = _lang.T("加入清单", "Add to Cart");
            _btnCart.Content = _lang.T("清单 (" + _cart.Count + ")", "Cart (" + _cart.Count + ")");
            // Tab headers by index, matching the order BuildUi adds the tabs.
            if (_tabs != null && _tabs.Items.Count >= 4)
            {
                ((TabItem)_tabs.Items[0]).Header = _lang.T("3D / 尺寸图", "3D / Dimension");
                ((TabItem)_tabs.Items[1]).Header = _lang.T("参数表", "Parameters");
                ((TabItem)_tabs.Items[2]).Header = _lang.T("搜索", "Search");
                ((TabItem)_tabs.Items[3]).Header = _lang.T("平替对照", "Cross-Reference");
            }
            if (_pkg != null)
            {
                // 目录树中英名
                foreach (TreeViewItem node in _tree.Items)
                {
                    // Tree headers come from the Category and Series objects in each node's Tag.
                    var cat = (Category)node.Tag; node.Header = _lang.T(cat.nameZh, cat.nameEn);
                    foreach (TreeViewItem ch in node.Items) { var s = (Series)ch.Tag; ch.Header = _lang.T(s.nameZh, s.nameEn); }
                }
            }
            foreach (StackPanel row in _paramPanel.Children.OfType<StackPanel>())
            {
                var lbl = row.Children.OfType<TextBlock>().FirstOrDefault();
                var cb = row.Children.OfType<ComboBox>().FirstOrDefault();
                // Only the label is set here; RefreshOptions below relabels the items, keeping _sel
                // and the selection.
                if (lbl != null && cb != null) lbl.Text = ParamLabel((ParameterDef)cb.Tag);
            }
            // 参数表列标题跟随语言
            if (_grid != null && _grid.Columns.Count > 0 && _series != null)
            {
                _grid.Columns[0].Header = _lang.T("型号 Model", "Model");
                // Column pi + 1 belongs to parameter pi, as BuildGrid adds them; the loop stops at
                // whichever runs out first.
                for (int pi = 0; pi < _series.parameters.Count && pi + 1 < _grid.Columns.Count; pi++)
                {
                    var p = _series.parameters[pi];
                    _grid.Columns[pi + 1].Header = _lang.T(p.nameZh, p.nameEn) + (string.IsNullOrEmpty(p.unit) ? "" : " (" + p.unit + ")");
                }
            }
            // 工具栏包名跟随语言
            if (_pkgInfo != null && _pkg != null) _pkgInfo.Text = string.Format("{0} v{1}", _lang.T(_pkg.Catalog.catalogName, _pkg.Catalog.catalogNameEn), _pkg.Catalog.catalogVersion);
            // 刷新选型状态栏消息
            RefreshOptions();
        }
    }
}
