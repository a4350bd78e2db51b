/*
 * Hosts a remote live page inside the control and switches between a loading panel, a fallback
 * panel and the embedded browser. On first load it asks the injected service whether the site is
 * reachable, then builds a WebView2 and navigates it. Navigation, process-crash and service-state
 * events drive the visible panel and the status dot. The retry button tears down any browser and
 * reruns the same setup path. Every UI update is skipped while the control is not loaded.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using BRINOTRO.TrayTool.Plugins.CubitBar.Bridge;
using BRINOTRO.TrayTool.Plugins.CubitBar.Services;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.UI.Views
{
    /// <summary>
    /// Game3P 实时页 — WebView2 嵌入 https://game3p.com/live。
    /// 支持在线/离线降级面板，两种状态均可重试。
    /// </summary>
    public sealed partial class Game3pLiveView : UserControl
    {
        /// <summary>
        /// Null whenever no browser is hosted; OnG3pStateChanged uses that to decide whether an
        /// offline report should replace the view with the fallback panel.
        /// </summary>
        private WebView2 _webView;
        private Game3pService _service;
        /// <summary>
        /// Set on the first Loaded so that later loads skip setup; only the retry button clears it.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Re-entry guard for InitWebViewAsync, cleared in its finally block on every exit path.
        /// </summary>
        private volatile bool _initializingWebView;

        public Game3pLiveView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>注册 Game3pService 并订阅服务状态变更。</summary>
        internal void SetService(Game3pService service)
        {
            // Detaching from the previous service first means that swapping services leaves no
            // handler on the old instance.
            if (_service != null)
                _service.StateChanged -= OnG3pStateChanged;

            _service = service;
            _service.StateChanged += OnG3pStateChanged;
            CubitBarLogger.G3p.Debug("Game3pService 已绑定到 Game3pLiveView");
        }

        // ── 生命周期 ──────────────────────────────────────────────────

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires again each time the control is re-added to the visual tree. The service
            // subscription that OnUnloaded released is restored on every load, while the flag
            // keeps initialization to the first load.
            if (_service != null)
            {
                // Removing before adding keeps a single subscription, because removing a handler
                // that is not attached does nothing; without it, repeated loads would stack
                // duplicate handlers.
                _service.StateChanged -= OnG3pStateChanged;
                _service.StateChanged += OnG3pStateChanged;
            }
            if (_initialized) return;
            _initialized = true;
            CubitBarLogger.G3p.Info("Game3pLiveView 已加载，开始初始化");

            // _initialized is already true here, so a later reload will not try again; only the
            // retry button can start setup after this.
            if (_service == null)
            {
                CubitBarLogger.G3p.Warning("Game3pService 未注入，显示降级面板");
                ShowFallback("服务初始化失败");
                return;
            }

            // OnLoaded is async void, so an exception escaping here would reach the dispatcher;
            // catching it turns the failure into the fallback panel.
            try { await InitWebViewAsync(); }
            catch (Exception ex)
            {
                CubitBarLogger.G3p.Exception(ex, "OnLoaded 初始化失败");
                ShowFallback("初始化失败");
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_service != null)
            {
                _service.StateChanged -= OnG3pStateChanged;
                CubitBarLogger.G3p.Debug("Game3pService.StateChanged 事件已取消订阅");
            }
            CubitBarLogger.G3p.Debug("Game3pLiveView 已卸载");
        }

        // ── WebView2 初始化 ───────────────────────────────────────────

        private async Task InitWebViewAsync()
        {
            // A second call that arrives while the first is still awaiting returns at once instead
            // of creating a second browser.
            if (_initializingWebView)
            {
                CubitBarLogger.G3p.Warning("WebView2 初始化已在进行中，跳过重复调用");
                return;
            }
            _initializingWebView = true;

            try
            {
                ShowLoading("正在探测 Game3P 服务可达性…");

                // 连通性探测
                var reachable = _service != null && await _service.CheckConnectivityAsync();
                if (!reachable)
                {
                    CubitBarLogger.G3p.Warning("Game3P 不可达（网络或服务未上线），切换到降级面板");
                    ShowFallback("无法连接到 Game3P");
                    return;
                }

                ShowLoading("正在初始化嵌入式浏览器…");
                CubitBarLogger.WebView.Info("创建 Game3P WebView2 实例");

                _webView = new WebView2();
                // A null browser folder selects the installed WebView2 runtime, and the user data
                // folder comes from the shared constant.
                var env = await CoreWebView2Environment.CreateAsync(null, CubitBarConstants.WebView2DataDir);
                await _webView.EnsureCoreWebView2Async(env);
                CubitBarLogger.WebView.Info("CoreWebView2 初始化完成（Game3P 视图）");

                // CoreWebView2 is only non-null after EnsureCoreWebView2Async completes, so the
                // settings must be applied after that await.
                var settings = _webView.CoreWebView2.Settings;
                settings.IsStatusBarEnabled = false;
                settings.AreDefaultContextMenusEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.AreDefaultScriptDialogsEnabled = false;

                // Attached before the first Navigate call, so whatever it registers is in place
                // for the initial load.
                WebViewNavigationGuard.Attach(_webView.CoreWebView2, "G3P");

                _webView.CoreWebView2.NavigationStarting += OnNavigationStarting;
                _webView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                _webView.CoreWebView2.ProcessFailed += OnProcessFailed;

                // The host is shown here, but NavigationStarting calls ShowLoading and collapses
                // it again until NavigationCompleted succeeds.
                WebViewHost.Content = _webView;
                WebViewHost.Visibility = Visibility.Visible;

                CubitBarLogger.G3p.Info("导航到 Game3P: https://game3p.com/live");
                // Navigate returns immediately; the outcome arrives through OnNavigationCompleted,
                // which picks the web view or the fallback panel.
                _webView.CoreWebView2.Navigate("https://game3p.com/live");
            }
            catch (Exception ex)
            {
                CubitBarLogger.WebView.Exception(ex, "WebView2 初始化失败（Game3P）");
                ShowFallback("WebView2 初始化失败");

                // If EnsureCoreWebView2Async threw, CoreWebView2 is still null and removing the
                // handlers throws, which the empty catch absorbs before the browser is dropped.
                if (_webView != null)
                {
                    try
                    {
                        _webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                        _webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                        _webView.CoreWebView2.ProcessFailed -= OnProcessFailed;
                    }
                    catch { }
                    WebViewHost.Content = null;
                    _webView = null;
                }
            }
            finally
            {
                // Clearing the guard here also covers the early return for an unreachable service,
                // so a later retry is not blocked.
                _initializingWebView = false;
            }
        }

        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Navigation events can still arrive after the control leaves the visual tree, so they
            // are ignored until it is loaded again.
            if (!IsLoaded) return;
            CubitBarLogger.G3p.Debug("G3P 导航开始: " + TruncateUrl(e.Uri));
            ShowLoading("连接中…");
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (!IsLoaded) return;
            if (e.IsSuccess)
            {
                CubitBarLogger.G3p.Info($"G3P 页面加载完成 (HttpStatusCode={e.HttpStatusCode})");
                ShowWebView();
                UpdateLiveStatus(true, "直播中");
            }
            else
            {
                // Only four statuses get fixed text; any other falls back to the enum name, for
                // example a non-listed status N becomes "加载失败 (N)".
                var reason = e.WebErrorStatus switch
                {
                    CoreWebView2WebErrorStatus.Timeout                    => "连接超时",
                    CoreWebView2WebErrorStatus.OperationCanceled          => "导航已取消",
                    CoreWebView2WebErrorStatus.HostNameNotResolved        => "域名无法解析",
                    CoreWebView2WebErrorStatus.ConnectionAborted          => "连接中断",
                    _ => $"加载失败 ({e.WebErrorStatus})"
                };
                CubitBarLogger.G3p.Warning("G3P 页面加载失败: " + reason);
                ShowFallback(reason);
                UpdateLiveStatus(false, reason);
            }
        }

        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            // Queued on the dispatcher rather than run inline, and IsLoaded is checked at the
            // moment it runs, not when the event fired.
            Dispatcher.InvokeAsync(() =>
            {
                if (!IsLoaded) return;
                CubitBarLogger.WebView.Error($"WebView2 子进程崩溃（Game3P）: kind={e.ProcessFailedKind}");
                ShowFallback("渲染进程崩溃，请点击「↻ 重连」");
                UpdateLiveStatus(false, "进程崩溃");
            });
        }

        // ── 服务状态变更 ─────────────────────────────────────────────

        private void OnG3pStateChanged(object sender, G3pConnectionState state)
        {
            // The handler touches UI elements, so it is marshalled to the dispatcher; a state that
            // arrives after unload is dropped.
            Dispatcher.InvokeAsync(() =>
            {
                if (!IsLoaded) return;
                switch (state)
                {
                    case G3pConnectionState.Checking:
                        UpdateLiveStatus(false, "探测中…");
                        break;
                    case G3pConnectionState.Online:
                        UpdateLiveStatus(true, "服务在线");
                        break;
                    case G3pConnectionState.Offline:
                        UpdateLiveStatus(false, "服务离线");
                        // A hosted page stays visible when the service reports offline, and the
                        // fallback replaces the view only when no browser exists; Online and Error
                        // change the status text but never the panels.
                        if (_webView == null) ShowFallback("Game3P 服务不可达");
                        break;
                    case G3pConnectionState.Error:
                        UpdateLiveStatus(false, "连接错误");
                        break;
                }
            });
        }

        // ── 按钮事件 ────────────────────────────────────────────────

        private async void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CubitBarLogger.G3p.Info("用户触发 Game3P 重试");
                // The button stays disabled for the whole teardown and setup, and the finally
                // block re-enables it whatever the outcome.
                BtnRetry.IsEnabled = false;

                // 销毁旧 WebView2
                if (_webView != null)
                {
                    try
                    {
                        _webView.CoreWebView2.NavigationStarting -= OnNavigationStarting;
                        _webView.CoreWebView2.NavigationCompleted -= OnNavigationCompleted;
                        _webView.CoreWebView2.ProcessFailed -= OnProcessFailed;
                    }
                    catch { }
                    WebViewHost.Content = null;
                    WebViewHost.Visibility = Visibility.Collapsed;
                    _webView = null;
                }

                // Both flags are cleared so that InitWebViewAsync below runs its full
                // probe-and-create path.
                _initialized = false;
                _initializingWebView = false;
                await InitWebViewAsync();
            }
            catch (Exception ex)
            {
                CubitBarLogger.G3p.Exception(ex, "BtnRetry_Click");
                ShowFallback("重试失败，请稍后再试");
            }
            finally
            {
                BtnRetry.IsEnabled = true;
            }
        }

        private void BtnOpenExternal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CubitBarLogger.G3p.Info("在外部浏览器打开 Game3P: https://game3p.com/live");
                // UseShellExecute must be true for a URL to open in the default browser; without
                // it the URL would be started as an executable and fail.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("https://game3p.com/live") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the visible panel stays as it was.
                CubitBarLogger.G3p.Exception(ex, "BtnOpenExternal_Click");
            }
        }

        // ── UI 状态辅助 ─────────────────────────────────────────────

        private void ShowLoading(string message)
        {
            if (!IsLoaded) return;
            LoadingPanel.Visibility  = Visibility.Visible;
            FallbackPanel.Visibility = Visibility.Collapsed;
            WebViewHost.Visibility   = Visibility.Collapsed;
            // The message TextBlock is taken to be the second child of LoadingPanel; if the layout
            // differs, the text is silently left unchanged.
            if (LoadingPanel.Children.Count > 1 && LoadingPanel.Children[1] is TextBlock tb)
                tb.Text = message;
        }

        private void ShowFallback(string reason)
        {
            // Each Show helper makes exactly one of the three areas visible and collapses the
            // other two.
            if (!IsLoaded) return;
            LoadingPanel.Visibility  = Visibility.Collapsed;
            FallbackPanel.Visibility = Visibility.Visible;
            WebViewHost.Visibility   = Visibility.Collapsed;
            FallbackTitle.Text = reason;
            CubitBarLogger.G3p.Info($"显示降级面板: {reason}");
        }

        private void ShowWebView()
        {
            if (!IsLoaded) return;
            LoadingPanel.Visibility  = Visibility.Collapsed;
            FallbackPanel.Visibility = Visibility.Collapsed;
            WebViewHost.Visibility   = Visibility.Visible;
        }

        private void UpdateLiveStatus(bool isLive, string statusText)
        {
            // Both named elements are checked for null before any brush is assigned.
            if (!IsLoaded || LiveDot == null || LiveStatusText == null) return;
            var liveColor    = Color.FromRgb(0x40, 0xD0, 0xA0);
            var offlineColor = Color.FromRgb(0x60, 0x60, 0x70);
            var textColor    = Color.FromRgb(0x88, 0x88, 0xA8);
            // A new brush is created on every call, and the text takes the live color only while
            // isLive is true.
            LiveDot.Fill = new SolidColorBrush(isLive ? liveColor : offlineColor);
            LiveStatusText.Text = statusText;
            LiveStatusText.Foreground = new SolidColorBrush(isLive ? liveColor : textColor);
        }

        /// <summary>
        /// Example: a 100-character URL becomes its first 80 characters plus "…", while an
        /// 80-character one is returned unchanged.
        /// </summary>
        private static string TruncateUrl(string url, int maxLen = 80) =>
            url.Length > maxLen ? url[..maxLen] + "…" : url;
    }
}
