/*
 * Limits where a WebView2 instance may navigate. Attach hooks top-level navigation, frame
 * navigation and new-window requests on one CoreWebView2. Navigation to about:, data: and blob:
 * URIs passes. An http or https URI passes when its host equals an entry in
 * CubitBarConstants.AllowedDomains or is a subdomain of one, and every other navigation is
 * cancelled and logged. New-window requests never open inside the view: allowed ones go to the
 * system browser and the rest are dropped. Dispose unhooks the three handlers, and the context
 * string only labels log lines.
 */
using System;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Bridge;

/// <summary>
/// WebView2 导航守卫：NavigationStarting 白名单拦截 + 新窗口请求拦截。
/// 阻断任何非预批准域名的导航，防止恶意页面跳转影响主程序。
/// </summary>
internal sealed class WebViewNavigationGuard : IDisposable
{
    private CoreWebView2? _core;
    private readonly string _context;

    /// <summary>
    /// The constructor is private, so a guard is only created through Attach, which hooks the
    /// events at once.
    /// </summary>
    WebViewNavigationGuard(string context)
    {
        _context = context;
    }

    /// <summary>创建并附加导航守卫到 CoreWebView2。</summary>
    public static WebViewNavigationGuard Attach(CoreWebView2 core, string context = "")
    {
        var guard = new WebViewNavigationGuard(context);
        guard.AttachInternal(core);
        return guard;
    }

    void AttachInternal(CoreWebView2 core)
    {
        _core = core;
        _core.NavigationStarting   += OnNavigationStarting;
        _core.NewWindowRequested   += OnNewWindowRequested;
        _core.FrameNavigationStarting += OnFrameNavigationStarting;
        CubitBarLogger.WebView.Debug($"[{_context}] 导航守卫已附加");
    }

    // ── 顶层导航拦截 ──

    void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Cancellation is passed in as a callback, so one filter serves both the top-level and the
        // frame events.
        CheckAndFilterNavigation(args.Uri, isMainFrame: true, () => args.Cancel = true);
    }

    void OnFrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        CheckAndFilterNavigation(args.Uri, isMainFrame: false, () => args.Cancel = true);
    }

    // ── 弹窗/新窗口拦截 ──

    void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Handled is set before any check, so WebView2 never opens its own popup, whether or not
        // the URI is allowed.
        args.Handled = true;
        var uri = args.Uri;

        if (IsAllowed(uri))
        {
            // 允许的域名：转引到系统浏览器，不在嵌入式视图中弹出窗口
            CubitBarLogger.WebView.Info($"[{_context}] 新窗口请求转至系统浏览器: {Truncate(uri)}");
            // UseShellExecute hands the URL to the default browser. A failure is logged and does
            // not throw into WebView2.
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch (Exception ex) { CubitBarLogger.WebView.Warning($"[{_context}] 系统浏览器打开失败: {ex.Message}"); }
        }
        else
        {
            CubitBarLogger.WebView.Warning($"[{_context}] 新窗口请求已拦截（非白名单）: {Truncate(uri)}");
        }
    }

    // ── 白名单判断 ──

    void CheckAndFilterNavigation(string uri, bool isMainFrame, Action cancel)
    {
        // 始终允许 about: 和 data: 内部URI（WebView2内部使用）
        if (uri.StartsWith("about:") ||
            uri.StartsWith("data:") ||
            uri.StartsWith("blob:"))
        {
            CubitBarLogger.WebView.Debug($"[{_context}] 放行内部 URI: {Truncate(uri)}");
            return;
        }

        if (IsAllowed(uri))
        {
            CubitBarLogger.WebView.Debug($"[{_context}] 允许导航: {Truncate(uri)}");
            return;
        }

        cancel();
        CubitBarLogger.WebView.Warning($"[{_context}] 导航已拦截（非白名单，mainFrame={isMainFrame}）: {Truncate(uri)}");
    }

    /// <summary>域名完全匹配或以 .xxx 结尾均视为合法。</summary>
    internal static bool IsAllowed(string uri)
    {
        try
        {
            // A relative or malformed string makes the Uri constructor throw, and the catch turns
            // that into a rejection.
            var parsed = new Uri(uri);
            if (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp)
                return false;
            var host = parsed.Host.ToLowerInvariant();
            foreach (var domain in CubitBarConstants.AllowedDomains)
            {
                // If the list held "a.com", then "x.a.com" passes through the ".a.com" suffix,
                // while "evila.com" fails because the dot is required.
                if (host == domain || host.EndsWith("." + domain))
                    return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// A 300-character URI is logged as its first 120 characters followed by an ellipsis.
    /// </summary>
    private static string Truncate(string uri) =>
        uri.Length <= 120 ? uri : uri[..120] + "…";

    // ── Dispose ──

    public void Dispose()
    {
        // The null check makes a second Dispose do nothing.
        if (_core is null) return;
        _core.NavigationStarting      -= OnNavigationStarting;
        _core.NewWindowRequested      -= OnNewWindowRequested;
        _core.FrameNavigationStarting -= OnFrameNavigationStarting;
        _core = null;
        CubitBarLogger.WebView.Debug($"[{_context}] 导航守卫已移除");
    }
}
