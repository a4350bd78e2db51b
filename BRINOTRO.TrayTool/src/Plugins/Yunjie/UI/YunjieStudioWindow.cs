using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.Plugins.Yunjie.Bridge;
using BRINOTRO.TrayTool.Plugins.Yunjie.Models;
using BRINOTRO.TrayTool.Plugins.Yunjie.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.UI;

/// <summary>蕴藉工坊主窗口：板块栏 + WebView2；挂上导航守卫、落地桥、HMR 抑制与登录探针。</summary>
internal sealed class YunjieStudioWindow : Window
{
    private readonly WebView2 _web = new();
    private readonly StackPanel _sections = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
    private readonly TextBlock _status = new() { Margin = new Thickness(8, 2, 8, 2) };
    private YunjieSettings Settings => YunjieSettingsStore.Instance.Current;
    private string _sectionId;
    private YunjieNavigationGuard? _guard;
    private YunjieHarvestBridge? _harvest;
    private YunjieHmrSuppressor? _hmr;
    private YunjieSessionProbe? _probe;

    public YunjieStudioWindow()
    {
        Title = "蕴藉工坊";
        Width = Settings.WindowWidth; Height = Settings.WindowHeight;
        // The saved position is restored only when both coordinates exist. Manual startup location
        // is needed for Left/Top to take effect.
        if (Settings.WindowLeft is { } l && Settings.WindowTop is { } t) { Left = l; Top = t; WindowStartupLocation = WindowStartupLocation.Manual; }
        // Only the section id is chosen here. The first navigation waits until WebView2 is ready
        // in InitAsync.
        _sectionId = YunjieEndpointRegistry.Instance.GetDefaultSection(Settings).Id;
        foreach (var s in YunjieEndpointRegistry.Instance.NavigableSections)
        {
            var b = new Button { Content = $"{s.Glyph} {s.DisplayName}", Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(6, 2, 6, 2) };
            var section = s;
            b.Click += (_, _) => Navigate(section);
            _sections.Children.Add(b);
        }
        var root = new DockPanel();
        DockPanel.SetDock(_sections, Dock.Top); DockPanel.SetDock(_status, Dock.Bottom);
        // DockPanel stretches its last child over the remaining space, so the WebView must be
        // added after the docked bars.
        root.Children.Add(_sections); root.Children.Add(_status); root.Children.Add(_web);
        Content = root;
        // Initialization is deferred to Loaded. InitAsync catches its own failures because this
        // async void handler cannot surface them.
        Loaded += async (_, _) => await InitAsync();
        Closed += (_, _) => { _harvest?.Dispose(); _guard?.Dispose(); };
    }

    private async Task InitAsync()
    {
        try
        {
            // A dedicated user-data folder keeps this window's cookies and login state in their
            // own WebView2 profile.
            await _web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, YunjieConstants.WebView2DataDir));
            var core = _web.CoreWebView2;
            // The guard, HMR suppressor and harvest bridge are attached before the first Navigate,
            // so the first page load is already covered.
            _guard = YunjieNavigationGuard.Attach(core);
            _hmr = await YunjieHmrSuppressor.AttachAsync(core);
            // Settings and section are passed as getters, so each harvest reads the current values
            // after a section switch or settings reload.
            _harvest = YunjieHarvestBridge.Attach(core, () => Settings, () => _sectionId);
            // The status update is marshalled to the UI dispatcher, whichever thread raises the
            // callback.
            _harvest.OnHarvested = (outcome, _) => Dispatcher.InvokeAsync(() => _status.Text = outcome.Success ? "已收编：" + outcome.RelativePath : "收编失败：" + outcome.Error);
            _probe = new YunjieSessionProbe(core);
            // The login probe runs after every completed navigation, including reloads. Its
            // verdict is published plugin-wide and shown in the status bar.
            core.NavigationCompleted += async (_, _) =>
            {
                var r = await _probe.ProbeAsync();
                YunjieStudioPlugin.Instance.SessionState = r.State;
                _status.Text = r.DisplayLabel;
            };
            // If the chosen section no longer resolves, nothing is loaded and the view stays
            // blank.
            if (YunjieEndpointRegistry.Instance.GetSection(_sectionId) is { } s) Navigate(s);
        }
        catch (Exception ex)
        {
            _status.Text = "WebView2 初始化失败：" + ex.Message;
            YunjieLogger.Core.Warning("WebView2 初始化失败: " + ex.Message);
        }
    }

    private void Navigate(YunjieSection s)
    {
        // The id is updated even before WebView2 is ready. InitAsync then navigates to the last
        // section clicked.
        _sectionId = s.Id;
        _web.CoreWebView2?.Navigate(s.Url);
    }

    /// <summary>重新载入当前板块并刷新云端书目。</summary>
    public async void RequestRefresh()
    {
        if (_web.CoreWebView2 is not { } core) return;
        // This must come before Reload so the suppressor lets this one reload through.
        await YunjieHmrSuppressor.AllowNextReloadAsync(core);
        core.Reload();
        // Reload does not wait for the page, so the cloud book refresh runs while the reload is
        // still in flight.
        if (_harvest != null) await _harvest.RefreshCloudBooksAsync();
    }

    public void SaveWindowState()
    {
        var s = Settings;
        // Bounds are captured only in Normal state, so maximized or minimized sizes never
        // overwrite the restore bounds. The settings are saved either way.
        if (WindowState == WindowState.Normal) { s.WindowWidth = Width; s.WindowHeight = Height; s.WindowLeft = Left; s.WindowTop = Top; }
        YunjieSettingsStore.Instance.Save(s);
    }
}

/// <summary>蕴藉工坊配置窗：收编格式、自动收编、本机开发源、自定义来源。</summary>
internal sealed class YunjieConfigWindow : Window
{
    public YunjieConfigWindow()
    {
        Title = "蕴藉工坊 · 配置"; Width = 460; SizeToContent = SizeToContent.Height;
        var s = YunjieSettingsStore.Instance.Current;
        var panel = new StackPanel { Margin = new Thickness(12) };
        CheckBox Box(string text, bool value) { var c = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 3, 0, 3) }; panel.Children.Add(c); return c; }
        var auto = Box("下载时自动收编", s.AutoHarvest);
        var md = Box("收编 Markdown", s.HarvestFormats.Contains(HarvestFormat.Markdown));
        var txt = Box("收编纯文本", s.HarvestFormats.Contains(HarvestFormat.PlainText));
        var json = Box("收编 JSON", s.HarvestFormats.Contains(HarvestFormat.Json));
        var local = Box("允许 localhost 开发源", s.AllowLocalhost);
        var expert = Box("专家模式", s.ExpertMode);
        var origins = new TextBlock { Margin = new Thickness(0, 6, 0, 6), Text = $"自定义来源：{s.CustomOrigins.Count} 个" };
        panel.Children.Add(origins);
        var add = new Button { Content = "添加来源…", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 2, 8, 2) };
        add.Click += (_, _) =>
        {
            var dlg = new YunjieAddOriginDialog { Owner = this };
            // The origin goes into the live settings object at once, so it stays in memory even if
            // the window closes without Save.
            if (dlg.ShowDialog() == true && dlg.Result is { } p) { s.CustomOrigins.Add(p); origins.Text = $"自定义来源：{s.CustomOrigins.Count} 个"; }
        };
        panel.Children.Add(add);
        var save = new Button { Content = "保存", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(0, 10, 0, 0) };
        save.Click += (_, _) =>
        {
            s.AutoHarvest = auto.IsChecked == true; s.AllowLocalhost = local.IsChecked == true; s.ExpertMode = expert.IsChecked == true;
            // At least one format is always kept: with no box checked, the list becomes Markdown
            // only.
            s.HarvestFormats = new List<(CheckBox Box, HarvestFormat Fmt)> { (md, HarvestFormat.Markdown), (txt, HarvestFormat.PlainText), (json, HarvestFormat.Json) }
                .Where(x => x.Box.IsChecked == true).Select(x => x.Fmt).DefaultIfEmpty(HarvestFormat.Markdown).ToList();
            YunjieSettingsStore.Instance.Save(s);
            // The registry is reloaded after saving so new origins and the localhost switch apply
            // before the studio refreshes.
            YunjieEndpointRegistry.Instance.Reload(s);
            YunjieStudioPlugin.Instance.RequestRefresh();
            Close();
        };
        panel.Children.Add(save);
        Content = panel;
    }
}
