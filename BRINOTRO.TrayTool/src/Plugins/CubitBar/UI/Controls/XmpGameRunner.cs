using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.Plugins.CubitBar.Bridge;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;
using BRINOTRO.TrayTool.Plugins.CubitBar.Recording;
using BRINOTRO.TrayTool.Plugins.CubitBar.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.UI.Controls;

/// <summary>XMP 游戏运行器：WebView2 载入游戏页 + 参数面板；游戏页就绪后录制服务绑定其画面。</summary>
internal sealed class XmpGameRunner : UserControl
{
    private readonly WebView2 _web = new();
    private readonly ContentControl _paramsHost = new() { Width = 280 };
    private readonly TextBlock _title = new() { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private XmpBridgeHandler? _bridge;
    private WebViewNavigationGuard? _guard;
    private XmpParamsPanel? _params;

    public event EventHandler? BackRequested;

    public XmpGameRunner()
    {
        var back = new Button { Content = "← 返回", Padding = new Thickness(8, 2, 8, 2) };
        back.Click += (_, _) => BackRequested?.Invoke(this, EventArgs.Empty);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
        bar.Children.Add(back); bar.Children.Add(_title);
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top); DockPanel.SetDock(_paramsHost, Dock.Right);
        root.Children.Add(bar); root.Children.Add(_paramsHost); root.Children.Add(_web);
        Content = root;
        Unloaded += (_, _) => RecordingService.Instance.DetachWebView();
    }

    public async Task LoadGameAsync(XmpGameEntry game)
    {
        _title.Text = game.Title;
        await _web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, CubitBarConstants.WebView2DataDir));
        var core = _web.CoreWebView2;
        // The navigation guard is attached only once per control and kept across game loads.
        _guard ??= WebViewNavigationGuard.Attach(core, "xmp");
        // The previous game's bridge is disposed, so only one bridge stays attached to the core at
        // a time.
        _bridge?.Dispose();
        _bridge = new XmpBridgeHandler(game.Id);
        // The bridge is attached before Navigate, so it is in place when the game page loads.
        await _bridge.AttachAsync(core);
        var schema = await XmpSchemaService.Instance.GetSchemaAsync(game);
        _params = new XmpParamsPanel(schema.Params, game.Id, schema.BuiltinPresets);
        // Reads _bridge and _params when the event fires, so it always targets the current ones.
        _params.ParamChanged += async (_, _) => { if (_bridge is { } b && _params is { } p) await b.SendParamsAsync(p.GetSnapshot()); };
        _paramsHost.Content = _params;
        core.Navigate(game.PlayUrl);
        // Recording is bound here and unbound on Unloaded.
        RecordingService.Instance.AttachWebView(core);
        CubitBarDiagSink.SetWebView(core);
    }

    /// <summary>浮层打开时暂停游戏并隐藏 WebView（HWND 盖住浮层），关闭时恢复。</summary>
    public void SuspendWebViewForOverlay(bool suspended)
    {
        _web.Visibility = suspended ? Visibility.Hidden : Visibility.Visible;
        // Pause and resume are not awaited; the visibility change happens immediately.
        if (_bridge is { } b) _ = suspended ? b.SendPauseAsync() : b.SendResumeAsync();
    }
}
