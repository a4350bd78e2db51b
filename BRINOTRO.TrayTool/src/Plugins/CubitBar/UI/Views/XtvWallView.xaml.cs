/*
 * Shows a web page inside a tab through WebView2, creating the browser only the first time the
 * control becomes visible. Initialization builds an environment with its own data subfolder, turns
 * off the status bar, context menus and zoom, and injects a script that defines window.cubitHost,
 * whose functions post typed JSON messages. It then attaches a navigation guard and event handlers
 * and navigates. OnXtvMessageReceived parses those messages and raises GameLaunchRequested with a
 * game id on the dispatcher. Initialization exceptions, failed navigations and renderer crashes
 * all end in ShowFallback; the retry button either navigates again or rebuilds from the start, and
 * Dispose detaches handlers and releases the guard and browser.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using BRINOTRO.TrayTool.Plugins.CubitBar.Bridge;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.UI.Views;

/// <summary>
/// xTV 电视墙 Tab 主视图
///
/// WebView2 懒加载策略：
/// - Tab 首次可见时异步创建 WebView2 实例（首帧 0 开销）
/// - 离线/服务不可达 → 回退占位符（提示 + 重试按钮），不阻塞主程序
/// - 监听 xTV 页面主动请求跳转（window.chrome.webview.postMessage）
///
/// 事件路由：
/// - GameLaunchRequested：通知宿主切换到试玩标签
/// </summary>
public sealed partial class XtvWallView : UserControl, IDisposable
{
    // ── 字段 ──────────────────────────────────────────────

    private Microsoft.Web.WebView2.Wpf.WebView2? _webView;
    /// <summary>
    /// Returned by WebViewNavigationGuard.Attach for this core; this view disposes it in Dispose.
    /// </summary>
    private WebViewNavigationGuard?              _navGuard;
    private bool                                 _initialized;
    private bool                                 _disposed;

    /// <summary>
    /// Compared with the string's Length, a count of UTF-16 characters. A 70,000-character message
    /// is dropped and logged as 68KB, since 70000 / 1024 = 68 in integer division.
    /// </summary>
    private const int MaxMessageBytes = 65536;

    /// <summary>
    /// Runs in every new document. The window flag makes a repeated run a no-op. Each function
    /// posts a JSON string whose type field matches one case in OnXtvMessageReceived, and errors
    /// from postMessage are swallowed inside the page.
    /// </summary>
    private const string XtvHostShimScript =
        "(function() {\n" +
        "    // CubitBar xTV Host Bridge v1.1\n" +
        "    if (window.__cubitXtvShimInstalled) return; // 防重复注入\n" +
        "    window.__cubitXtvShimInstalled = true;\n" +
        "    window.cubitHost = {\n" +
        "        onVideoClicked: function(videoId) {\n" +
        "            try {\n" +
        "                window.chrome.webview.postMessage(\n" +
        "                    JSON.stringify({ type: 'xtv_video_clicked', videoId: videoId }));\n" +
        "            } catch(e) {}\n" +
        "        },\n" +
        "        onGameLaunchRequest: function(gameId) {\n" +
        "            try {\n" +
        "                window.chrome.webview.postMessage(\n" +
        "                    JSON.stringify({ type: 'xtv_game_launch', gameId: gameId }));\n" +
        "            } catch(e) {}\n" +
        "        },\n" +
        "        notifyPageReady: function(pageType) {\n" +
        "            try {\n" +
        "                window.chrome.webview.postMessage(\n" +
        "                    JSON.stringify({ type: 'xtv_page_ready', pageType: pageType }));\n" +
        "            } catch(e) {}\n" +
        "        }\n" +
        "    };\n" +
        "})();";

    // ── 事件 ──────────────────────────────────────────────

    /// <summary>页面主动请求启动 XMP 游戏（通过 postMessage 协议）</summary>
    public event EventHandler<string>? GameLaunchRequested;   // 参数：gameId

    // ── 构造 ──────────────────────────────────────────────

    public XtvWallView()
    {
        InitializeComponent();
        IsVisibleChanged += OnVisibleChanged;
    }

    // ── 懒加载 ────────────────────────────────────────────

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Reacts only to becoming visible before initialization; hiding the tab, or showing it
        // again later, does nothing.
        if ((bool)e.NewValue && !_initialized)
        {
            // The task is discarded; InitWebViewAsync catches its own exceptions and reports them
            // through ShowFallback.
            _ = InitWebViewAsync();
        }
    }

    private async System.Threading.Tasks.Task InitWebViewAsync()
    {
        // Set before the first await, so a second visibility change during creation cannot start
        // another WebView2. Retry clears the flag only when no WebView2 core is ready.
        if (_initialized) return;
        _initialized = true;

        CubitBarLogger.Xtv.Info("xTV WebView2 初始化开始");

        try
        {
            // Uses the "xtv" subfolder of WebView2DataDir as the user-data folder, so this
            // browser's profile data stays apart from other WebView2 instances that use other
            // subfolders.
            var env = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(CubitBarConstants.WebView2DataDir, "xtv"));

            _webView = new Microsoft.Web.WebView2.Wpf.WebView2();
            // CoreWebView2 is only usable after this completes; the settings, script injection and
            // event hookups below all depend on it.
            await _webView.EnsureCoreWebView2Async(env);

            var settings = _webView.CoreWebView2.Settings;
            settings.IsStatusBarEnabled            = false;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsZoomControlEnabled          = false;

            // 注入 Host Bridge Shim（必须在导航前 AddScriptToExecuteOnDocumentCreated）
            await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                XtvHostShimScript);

            // Attached after the shim is registered and before the first Navigate, so the guard
            // applies from the first navigation.
            _navGuard = WebViewNavigationGuard.Attach(_webView.CoreWebView2, "xTV");

            // 监听来自页面的 postMessage
            _webView.CoreWebView2.WebMessageReceived += OnXtvMessageReceived;
            _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            _webView.CoreWebView2.ProcessFailed      += OnProcessFailed;

            // The host becomes visible only after every handler is attached, so no message or
            // navigation event can be missed.
            WebViewHost.Content = _webView;
            WebViewHost.Visibility = Visibility.Visible;

            _webView.CoreWebView2.Navigate("https://cubit-tv.example/xtv");
            CubitBarLogger.Xtv.Info("导航至 xTV: https://cubit-tv.example/xtv");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Xtv.Exception(ex, "xTV WebView2 初始化失败");
            ShowFallback("WebView2 初始化失败: " + ex.Message);
        }
    }

    // ── WebView2 事件 ─────────────────────────────────────

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        CubitBarLogger.Xtv.Debug($"xTV 导航: {TruncUri(args.Uri)}");
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // Queued on the dispatcher, and skipped if the view has unloaded before it runs.
        Dispatcher.InvokeAsync(() =>
        {
            // 视图已卸载时不再更新界面
            if (!IsLoaded) return;

            if (args.IsSuccess)
            {
                LoadingPanel.Visibility  = Visibility.Collapsed;
                FallbackPanel.Visibility = Visibility.Collapsed;
                WebViewHost.Visibility   = Visibility.Visible;
                CubitBarLogger.Xtv.Info("xTV 电视墙加载完成");
            }
            else
            {
                // Only two statuses get their own text; any other status shows its enum name, for
                // example "错误 ConnectionAborted".
                var reason = args.WebErrorStatus switch
                {
                    CoreWebView2WebErrorStatus.Timeout => "连接超时",
                    CoreWebView2WebErrorStatus.HostNameNotResolved => "域名解析失败",
                    _ => $"错误 {args.WebErrorStatus}",
                };
                CubitBarLogger.Xtv.Warning($"xTV 导航失败: {reason}");
                ShowFallback($"无法连接到 xTV 服务（{reason}）");
            }
        });
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // A crashed renderer is not restarted here; the fallback's retry button handles recovery.
        Dispatcher.InvokeAsync(() =>
        {
            if (!IsLoaded) return;
            CubitBarLogger.Xtv.Error($"xTV WebView2 子进程崩溃: {e.ProcessFailedKind}");
            ShowFallback("渲染进程崩溃，请点击「重新连接」");
        });
    }

    // ── Host Bridge 消息处理 ──────────────────────────────

    private void OnXtvMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        try
        {
            // The shim always sends strings made by JSON.stringify; anything that cannot be read
            // as a string throws and is caught below.
            var raw = args.TryGetWebMessageAsString();

            // DoS 防护：消息体积上限（64 KB）
            if (raw.Length > MaxMessageBytes)
            {
                CubitBarLogger.Xtv.Warning($"xTV 消息体积超限 ({raw.Length / 1024}KB)，丢弃");
                return;
            }

            // Malformed JSON throws here and ends in the catch, which logs a warning and drops the
            // message.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // Messages without a type are ignored, and types not listed in the switch fall through
            // with no effect.
            if (!root.TryGetProperty("type", out var typeEl)) return;

            switch (typeEl.GetString())
            {
                case "xtv_video_clicked":
                    // 视频点击：仅记录
                    var videoId = root.TryGetProperty("videoId", out var vidEl)
                        ? vidEl.GetString() : null;
                    CubitBarLogger.Xtv.Info($"视频弹窗请求: videoId={videoId}");
                    break;

                case "xtv_game_launch":
                    var gid = root.TryGetProperty("gameId", out var gidEl)
                        ? gidEl.GetString() : null;
                    CubitBarLogger.Xtv.Info($"xTV → 试玩 XMP 请求: gameId={gid}");

                    // A missing, null or empty gameId is logged but never raised to subscribers.
                    if (!string.IsNullOrEmpty(gid))
                    {
                        // 切换到试玩标签并自动启动
                        Dispatcher.InvokeAsync(() =>
                        {
                            GameLaunchRequested?.Invoke(this, gid);
                        });
                    }
                    break;

                case "xtv_page_ready":
                    CubitBarLogger.Xtv.Info("xTV 页面宿主就绪信号");
                    break;
            }
        }
        catch (Exception ex)
        {
            CubitBarLogger.Xtv.Warning("xTV 消息解析失败: " + ex.Message);
        }
    }

    // ── 占位符 ────────────────────────────────────────────

    private void ShowFallback(string reason)
    {
        // Queued on the dispatcher so every caller can use it. It hides both the loading panel and
        // the browser host and shows the reason as the fallback title.
        Dispatcher.InvokeAsync(() =>
        {
            LoadingPanel.Visibility  = Visibility.Collapsed;
            WebViewHost.Visibility   = Visibility.Collapsed;
            FallbackTitle.Text       = reason;
            FallbackPanel.Visibility = Visibility.Visible;
        });
    }

    private async void BtnRetry_Click(object sender, RoutedEventArgs e)
    {
        CubitBarLogger.Xtv.Info("用户点击重新连接");
        FallbackPanel.Visibility = Visibility.Collapsed;
        // The loading panel stays up until NavigationCompleted, or another ShowFallback, replaces
        // it.
        LoadingPanel.Visibility  = Visibility.Visible;

        // If a WebView2 with a ready core already exists, only navigate again. If creation failed
        // before the core was ready, clear the flag so InitWebViewAsync runs from the start.
        if (_webView?.CoreWebView2 is not null)
        {
            _webView.CoreWebView2.Navigate("https://cubit-tv.example/xtv");
        }
        else
        {
            // Disposes any half-built control before re-running initialization, so a failed
            // attempt leaves no control behind.
            _webView?.Dispose();
            _webView = null;
            _initialized = false;
            await InitWebViewAsync();
        }
    }

    /// <summary>
    /// Caps log output at 80 characters; a 100-character URI is logged as its first 80 characters
    /// plus an ellipsis.
    /// </summary>
    private static string TruncUri(string uri) =>
        uri.Length > 80 ? uri[..80] + "…" : uri;

    // ── 清理 ──────────────────────────────────────────────

    public void Dispose()
    {
        // Makes repeated calls no-ops.
        if (_disposed) return;
        _disposed = true;

        if (_webView is not null)
        {
            // Any exception while detaching, for instance when the core was never created, is
            // ignored so that the guard and the control are still disposed below.
            try
            {
                _webView.CoreWebView2.WebMessageReceived -= OnXtvMessageReceived;
                _webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                _webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                _webView.CoreWebView2.ProcessFailed      -= OnProcessFailed;
            }
            catch { }
        }
        _navGuard?.Dispose();
        _webView?.Dispose();
        _navGuard = null;

        _webView = null;
        CubitBarLogger.Xtv.Debug("XtvWallView 已释放");
    }
}
