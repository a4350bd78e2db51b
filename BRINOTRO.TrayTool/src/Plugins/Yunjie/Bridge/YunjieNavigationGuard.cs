/*
 * Subscribes to a WebView2 core's main-frame navigation, frame navigation and new-window events,
 * and passes each target address through the endpoint registry's decision. Allowed navigations
 * proceed. Handoff verdicts are cancelled and given to the shell. Anything else is cancelled,
 * logged with a sanitized address and reported through OnBlocked. Attach is the only way to create
 * a guard, and Dispose unhooks the same three handlers and drops the core and the callback.
 */
using System.Diagnostics;
using BRINOTRO.TrayTool.Plugins.Yunjie.Models;
using BRINOTRO.TrayTool.Plugins.Yunjie.Services;
using Microsoft.Web.WebView2.Core;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Bridge;

/// <summary>
/// 导航守卫：挂在 CoreWebView2 上，主框架导航、子框架导航与新窗口请求均按
/// <see cref="YunjieEndpointRegistry"/> 的判定放行、交系统浏览器打开或拦截。
/// 允许的弹窗一律转同窗导航；被拦截的导航经 <see cref="OnBlocked"/> 回调通知。
/// 日志中的地址先过 YunjieLogger.SafeUrl。
/// </summary>
internal sealed class YunjieNavigationGuard : IDisposable
{
    private CoreWebView2? _core;
    private readonly string _context;

    /// <summary>导航或弹窗被拦截时的回调（判定、原因、原始地址）。</summary>
    public Action<NavigationVerdict, string, string>? OnBlocked { get; set; }

    private YunjieNavigationGuard(string context) => _context = context;

    public static YunjieNavigationGuard Attach(CoreWebView2 core, string context = "Main")
    {
        // The core is stored so Dispose can unsubscribe the handlers and allowed popups can be
        // navigated in place.
        var guard = new YunjieNavigationGuard(context) { _core = core };
        core.NavigationStarting += guard.OnNavigationStarting;
        core.FrameNavigationStarting += guard.OnFrameNavigationStarting;
        core.NewWindowRequested += guard.OnNewWindowRequested;
        YunjieLogger.WebView.Debug($"[{context}] 导航守卫已附加");
        return guard;
    }

    private void OnNavigationStarting(object? s, CoreWebView2NavigationStartingEventArgs e)
        => Filter(e.Uri, isMainFrame: true, cancel: () => e.Cancel = true);

    private void OnFrameNavigationStarting(object? s, CoreWebView2NavigationStartingEventArgs e)
        => Filter(e.Uri, isMainFrame: false, cancel: () => e.Cancel = true);

    /// <summary>
    /// The cancel delegate sets Cancel on the specific event args, which lets main-frame and frame
    /// navigations share one decision path.
    /// </summary>
    private void Filter(string uri, bool isMainFrame, Action cancel)
    {
        var decision = YunjieEndpointRegistry.Instance.Decide(uri);
        var safe = YunjieLogger.SafeUrl(uri);
        switch (decision.Verdict)
        {
            case NavigationVerdict.Allow:
                YunjieLogger.WebView.Debug($"[{_context}] 放行: {safe}");
                break;

            case NavigationVerdict.ExternalHandoff:
                cancel();
                OpenExternal(uri, decision.Reason);
                break;

            // Any verdict other than Allow or ExternalHandoff lands here and is reported to
            // OnBlocked as Deny, whatever its actual value.
            default:
                cancel();
                YunjieLogger.WebView.Warning($"[{_context}] 拦截（mainFrame={isMainFrame}，{decision.Reason}）: {safe}");
                NotifyBlocked(NavigationVerdict.Deny, decision.Reason, uri);
                break;
        }
    }

    private void OnNewWindowRequested(object? s, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // 由守卫接管开窗，不开新窗口
        e.Handled = true;
        var uri = e.Uri;
        var decision = YunjieEndpointRegistry.Instance.Decide(uri);
        var safe = YunjieLogger.SafeUrl(uri);
        switch (decision.Verdict)
        {
            case NavigationVerdict.Allow:
                // 允许的弹窗转同窗导航
                YunjieLogger.WebView.Info($"[{_context}] 弹窗转同窗导航: {safe}");
                // After Dispose _core is null and the allowed popup is dropped without navigation.
                // An exception from Navigate is logged, not propagated.
                try { _core?.Navigate(uri); }
                catch (Exception ex) { YunjieLogger.WebView.Warning($"[{_context}] 同窗导航失败: {ex.Message}"); }
                break;

            case NavigationVerdict.ExternalHandoff:
                OpenExternal(uri, decision.Reason);
                break;

            default:
                YunjieLogger.WebView.Warning($"[{_context}] 弹窗已拦截（{decision.Reason}）: {safe}");
                NotifyBlocked(NavigationVerdict.Deny, decision.Reason, uri);
                break;
        }
    }

    /// <summary>
    /// Static and internal, so an address can be handed to the system without a guard instance.
    /// Failures to start the process are logged and never thrown.
    /// </summary>
    internal static void OpenExternal(string uri, string reason)
    {
        var safe = YunjieLogger.SafeUrl(uri);
        try
        {
            // 交系统默认浏览器打开
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            YunjieLogger.WebView.Info($"已交系统浏览器打开（{reason}）: {safe}");
        }
        catch (Exception ex)
        {
            YunjieLogger.WebView.Warning($"系统浏览器打开失败: {ex.Message} — {safe}");
        }
    }

    private void NotifyBlocked(NavigationVerdict v, string reason, string uri)
    {
        // Exceptions from the subscriber are caught so a failing callback cannot break the
        // WebView2 event handler that triggered it.
        try { OnBlocked?.Invoke(v, reason, uri); }
        catch (Exception ex) { YunjieLogger.WebView.Warning($"[{_context}] OnBlocked 回调异常: {ex.Message}"); }
    }

    /// <summary>移除事件订阅并断开 CoreWebView2 引用。</summary>
    public void Dispose()
    {
        // A second or later call returns early because _core is already null.
        if (_core == null) return;
        _core.NavigationStarting -= OnNavigationStarting;
        _core.FrameNavigationStarting -= OnFrameNavigationStarting;
        _core.NewWindowRequested -= OnNewWindowRequested;
        _core = null;
        OnBlocked = null;
        YunjieLogger.WebView.Debug($"[{_context}] 导航守卫已移除");
    }
}
