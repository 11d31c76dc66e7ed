/*
 * Holds the shopping-cart model and its editing window, plus small helpers for switching the
 * display language and labelling combo box entries. CartWindow works on the caller's own list of
 * CartItem objects. Clear, remove and quantity edits change that list in place, and each Refresh
 * redraws the grid and then calls the caller's change callback. Downloading is handed to a
 * caller-supplied async function; it returns null on success or an error message to show.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using HelixToolkit.Wpf;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO.Compression;

namespace Tortebex.Catalog.App {
/// <summary>
/// Only Qty raises PropertyChanged, so it is the one value the grid can pick up after an in-cell
/// edit. The other members are set once and read later.
/// </summary>
public class CartItem : System.ComponentModel.INotifyPropertyChanged {
    public bool IsStandard = true;
    public string SeriesCode, StepPath;
    // The cart grid binds these three, and WPF bindings read properties only.
    public string ModelCode { get; set; }
    public string SeriesName { get; set; }
    public string ParamsSummary { get; set; }
    public Dictionary<string, object> Params;
    private int _qty = 1;
    /// <summary>
    /// Values below 1 are clamped: entering 0 or -3 stores 1. The event is raised even when the
    /// value does not change.
    /// </summary>
    public int Qty { get { return _qty; } set { _qty = Math.Max(1, value); OnChanged("Qty"); } }
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    private void OnChanged(string n) { if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(n)); }
}

/// <summary>
/// Keeps a reference to the caller's list, not a copy, so every edit here is visible to the caller
/// at once.
/// </summary>
public class CartWindow : Window {
    private List<CartItem> _cart;
    private Action _onChanged;
    private Func<System.Threading.Tasks.Task<string>> _onDownload;
    private DataGrid _grid;
    private TextBlock _countText;

    public CartWindow(List<CartItem> cart, Action onChanged, Func<System.Threading.Tasks.Task<string>> onDownload) {
        _cart = cart; _onChanged = onChanged; _onDownload = onDownload;
        Title = "我的清单 My Cart"; Width = 800; Height = 500; MinWidth = 580; MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // If Application.Current is null, Owner stays null and CenterOwner has no window to centre
        // on.
        Owner = System.Windows.Application.Current?.MainWindow;

        var dock = new DockPanel { Margin = new Thickness(10) };
        var hdr = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        _countText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.Bold, FontSize = 14 };
        hdr.Children.Add(_countText);
        DockPanel.SetDock(hdr, Dock.Top);
        dock.Children.Add(hdr);

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var btnClear = new Button { Content = "清空 Clear All", Width = 100, Margin = new Thickness(0,0,8,0) };
        btnClear.Click += (s, e) => { _cart.Clear(); Refresh(); };
        var btnDownload = new Button {
            Content = "下载全部 (zip + BOM)", Width = 190,
            Padding = new Thickness(12,6,12,6), FontSize = 14
        };
        // The button is disabled while the download runs so it cannot start twice. The finally
        // block turns it back on even if the task faults. A non-null result is shown as a warning.
        btnDownload.Click += async (s, e) => {
            if (_cart.Count == 0) { System.Windows.MessageBox.Show("清单为空, 请先加入型号", Title); return; }
            btnDownload.IsEnabled = false;
            try { var err = await _onDownload(); if (err != null) System.Windows.MessageBox.Show(err, Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); }
            finally { btnDownload.IsEnabled = true; }
        };
        bottom.Children.Add(btnClear); bottom.Children.Add(btnDownload);
        DockPanel.SetDock(bottom, Dock.Bottom);
        dock.Children.Add(bottom);

        // The whole grid is editable, but every column except Qty is marked read-only, so only
        // quantities can be changed.
        _grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = false, CanUserAddRows = false, CanUserDeleteRows = false };
        _grid.Columns.Add(new DataGridTextColumn { Header = "型号 Model", Binding = new System.Windows.Data.Binding("ModelCode"), Width = 150, IsReadOnly = true });
        _grid.Columns.Add(new DataGridTextColumn { Header = "系列 Series", Binding = new System.Windows.Data.Binding("SeriesName"), Width = new DataGridLength(1, DataGridLengthUnitType.Star), IsReadOnly = true });
        _grid.Columns.Add(new DataGridTextColumn { Header = "规格 Params", Binding = new System.Windows.Data.Binding("ParamsSummary"), Width = 200, IsReadOnly = true });
        _grid.Columns.Add(new DataGridTextColumn { Header = "数量 Qty", Binding = new System.Windows.Data.Binding("Qty") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.LostFocus }, Width = 70 });
        var tcol = new DataGridTemplateColumn { Header = "操作", Width = 80 };
        tcol.CellTemplate = MakeTemplate((item) => { _cart.Remove(item); Refresh(); });
        _grid.Columns.Add(tcol);
        // CellEditEnding fires before the edited value reaches the CartItem. Refresh is queued at
        // Background priority so it runs after the binding has written Qty, not in the middle of
        // the edit.
        _grid.CellEditEnding += (s, e) => Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(Refresh));
        dock.Children.Add(_grid);

        Content = dock;
        Refresh();
    }
    private DataTemplate MakeTemplate(Action<CartItem> del) {
        var factory = new FrameworkElementFactory(typeof(Button));
        factory.SetValue(Button.ContentProperty, "删除"); factory.SetValue(Button.PaddingProperty, new Thickness(6,2,6,2));
        factory.SetValue(Button.FontSizeProperty, 12.0); factory.SetValue(Button.FocusableProperty, false);
        // Inside a grid cell, the button's DataContext is that row's CartItem. Handled stops the
        // click from reaching the row.
        factory.AddHandler(Button.ClickEvent, new RoutedEventHandler((s, e) => { var item = ((FrameworkElement)s).DataContext as CartItem; if (item != null) del(item); e.Handled = true; }));
        return new DataTemplate { VisualTree = factory };
    }
    public void Refresh() {
        _countText.Text = "共 " + _cart.Count + " 项 | 数量只在 BOM 中体现, zip 每型号一份";
        // List<T> sends no collection-change notice, so ItemsSource is cleared and set again to
        // make the grid read the list afresh.
        _grid.ItemsSource = null; _grid.ItemsSource = _cart;
        // Also runs once from the constructor, so the callback fires when the window opens.
        if (_onChanged != null) _onChanged();
    }
}

/* 中英文切换 */
public class Lang {
    public string Code = "zh";
    /// <summary>
    /// Any Code other than "en" gives the Chinese text.
    /// </summary>
    public string T(string zh, string en) { return Code == "en" ? en : zh; }
    /// <summary>
    /// Any value other than "zh", including "en", switches to "zh".
    /// </summary>
    public void Toggle() { Code = Code == "zh" ? "en" : "zh"; }
}

public class ComboItem {
    public object Value; public string Text;
    public ComboItem(object v, string t) { Value = v; Text = t; }
    /// <summary>
    /// A ComboBox given these objects directly shows Text because it calls ToString; Value carries
    /// the selection.
    /// </summary>
    public override string ToString() { return Text; }
}
}
