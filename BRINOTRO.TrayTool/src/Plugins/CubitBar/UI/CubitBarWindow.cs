using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;
using BRINOTRO.TrayTool.Plugins.CubitBar.Services;
using BRINOTRO.TrayTool.Plugins.CubitBar.Skin;
using BRINOTRO.TrayTool.Plugins.CubitBar.UI.Controls;
using BRINOTRO.TrayTool.Plugins.CubitBar.UI.Views;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.UI;

/// <summary>Cubit.bar 主窗口：XMP Play / xTV / 3P Live / 设置 / 诊断 五个标签页与状态栏。</summary>
internal sealed class CubitBarWindow : Window
{
    private readonly CubitBarSettingsStore _settingsStore = new();
    private readonly CubitBarSettings _settings;
    private readonly TextBlock _status = new() { Margin = new Thickness(8, 2, 8, 2) };

    public TabControl MainTabs { get; } = new();
    public XmpPlayView? XmpView { get; }

    public CubitBarWindow(GameLibraryService library, CubitBarStore store)
    {
        Title = "Cubit.bar";
        Width = CubitBarConstants.DefaultWidth; Height = CubitBarConstants.DefaultHeight;
        MinWidth = CubitBarConstants.MinWidth; MinHeight = CubitBarConstants.MinHeight;
        // Loaded on the thread pool: the store's awaits would otherwise wait for this blocked UI thread.
        _settings = Task.Run(_settingsStore.LoadAsync).GetAwaiter().GetResult();
        XmpView = new XmpPlayView(library, store, _settings);
        MainTabs.Items.Add(new TabItem { Header = "XMP Play", Content = XmpView });
        var xtv = new XtvWallView();
        // The launch is not awaited; the handler returns before the game starts.
        xtv.GameLaunchRequested += (_, gameId) => _ = CubitBarPlugin.Instance.LaunchGameFromBarAsync(gameId);
        MainTabs.Items.Add(new TabItem { Header = "xTV", Content = xtv });
        MainTabs.Items.Add(new TabItem { Header = "3P Live", Content = new Game3pLiveView() });
        MainTabs.Items.Add(new TabItem { Header = "设置", Content = new CubitSettingsView(_settings, _settingsStore, store) });
        var diag = new CubitBarDiagPanel();
        MainTabs.Items.Add(new TabItem { Header = "诊断", Content = diag });
        // The diagnostics panel is disposed together with the window.
        Closed += (_, _) => diag.Dispose();
        var root = new DockPanel();
        DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(_status);
        root.Children.Add(MainTabs);
        Content = root;
        // SkinManager is a long-lived singleton; unless DetachSkin runs, it keeps a reference to
        // this window.
        SkinManager.Instance.SkinChanged += OnSkinChanged;
    }

    /// <summary>
    /// Marshals onto the window's dispatcher. Invoke blocks the raiser until the redraw is queued.
    /// </summary>
    private void OnSkinChanged(object? sender, SkinChangedEventArgs e) => Dispatcher.Invoke(InvalidateVisual);

    public void SetStatus(string text) => Dispatcher.Invoke(() => _status.Text = text);

    /// <summary>解除皮肤事件订阅（窗口关闭前）。</summary>
    public void DetachSkin() => SkinManager.Instance.SkinChanged -= OnSkinChanged;

    /// <summary>把设置（含 XMP Play 的改动）落盘。</summary>
    public void SaveWindowState() => _ = _settingsStore.SaveAsync(_settings);
}
