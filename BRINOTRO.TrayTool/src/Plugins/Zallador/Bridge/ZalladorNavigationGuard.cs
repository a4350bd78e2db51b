/*
 * Watches one CoreWebView2 and decides, for each navigation, popup and blocked sub-resource,
 * whether to let it through, cancel it, or open it in the system browser. Each URL is parsed and
 * passed to ZalladorEndpointRegistry.Instance.Decide, and the returned verdict picks the branch.
 * Blocked and HandedOff raise the messages shown to the user. Attach subscribes the handlers and
 * Detach removes them; calling Attach twice would subscribe every handler twice. BeginNavigation
 * replaces the correlation ID used by later log calls and clears the set of hosts already
 * reported. The counters use Interlocked, so any thread can read them.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;
using Microsoft.Web.WebView2.Core;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Bridge
{
    /// <summary>
    /// WebView2 导航安全闸门 —— "全覆盖、只放一条路"的第二道网（第一道是请求改写权威层）。
    /// 挂接的 CoreWebView2 事件无论底层 EdgeWebView2Bridge 还是 WebView2BrowserCore 都生效：
    /// <list type="bullet">
    /// <item><see cref="CoreWebView2.NavigationStarting"/> 顶层导航/地址栏/刷新；</item>
    /// <item><see cref="CoreWebView2.FrameNavigationStarting"/> 页面内 iframe；</item>
    /// <item><see cref="CoreWebView2.NewWindowRequested"/> 须先 <c>Handled=true</c> 再处理 ——
    ///   WebView2 事件返回后才弹原生窗口，仅取消无法挡死 target=_blank；</item>
    /// <item><see cref="CoreWebView2.PermissionRequested"/> 权限请求显式拒绝；</item>
    /// <item><see cref="CoreWebView2.WindowCloseRequested"/> 吞掉；</item>
    /// <item><see cref="CoreWebView2.WebResourceRequested"/> 子资源登记表过滤（默认关闭）。</item>
    /// </list>
    /// 保留 Chromium 错误页行为：拦截即取消，不假装加载成功，不静默跳外部浏览器。
    /// 日志：精确 URL 仅本地、追加不全量；外开记事件不记远端 URL；中文。
    /// </summary>
    internal sealed class ZalladorNavigationGuard
    {
        /// <summary>
        /// The view whose events are hooked. It is also used to navigate allowed popups and to
        /// build the 403 responses for blocked sub-resources.
        /// </summary>
        private readonly CoreWebView2 _core;
        /// <summary>
        /// Invoked on every WebResourceRequested, so switching the filter on or off takes effect
        /// without re-attaching.
        /// </summary>
        private readonly Func<bool> _subResourceFilterEnabled;
        /// <summary>
        /// A top-level or frame Allow increments this, but an allowed popup does not. The popup's
        /// own Navigate call raises NavigationStarting, and that is where it gets counted.
        /// </summary>
        private long _allowCount;
        private long _denyCount;
        private long _handoffCount;
        private long _subResBlockedCount;

        /// <summary>拦截/移交时回调（UI 线程，插件侧据此重置地球状态文案）。bool=是否属硬拒绝。</summary>
        public event Action<string, bool>? Blocked;

        /// <summary>外部跳转已移交时回调（提示原因与去向，事实陈述）。</summary>
        public event Action<string>? HandedOff;

        /// <summary>
        /// Interlocked.Read gives a torn-free 64-bit read even in a 32-bit process.
        /// </summary>
        public long AllowCount => Interlocked.Read(ref _allowCount);
        public long DenyCount => Interlocked.Read(ref _denyCount);
        public long HandoffCount => Interlocked.Read(ref _handoffCount);
        public long SubResourceBlockedCount => Interlocked.Read(ref _subResBlockedCount);

        /// <summary>当前这次导航的关联 ID（<see cref="BeginNavigation"/> 生成）。各 WebView 实现可据此关联诊断。</summary>
        private string _navCid = string.Empty;
        /// <summary>
        /// Hosts that have already raised a Blocked notice for a critical sub-resource since the
        /// last BeginNavigation. The comparison ignores case, so differently cased forms of one
        /// host count once.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _noticedCriticalHosts = new(StringComparer.OrdinalIgnoreCase);

        public ZalladorNavigationGuard(CoreWebView2 core, Func<bool> subResourceFilterEnabled)
        {
            _core = core ?? throw new ArgumentNullException(nameof(core));
            _subResourceFilterEnabled = subResourceFilterEnabled;
        }

        public void Attach()
        {
            _core.NavigationStarting += OnNavigationStarting;
            _core.FrameNavigationStarting += OnFrameNavigationStarting;
            _core.NewWindowRequested += OnNewWindowRequested;
            _core.PermissionRequested += OnPermissionRequested;
            _core.WindowCloseRequested += OnWindowCloseRequested;
            try
            {
                // The "*" filter with context All routes every request through
                // OnWebResourceRequested. The handler is subscribed only if adding the filter
                // succeeds; on failure, only navigation, popup and permission gating stay active.
                _core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                _core.WebResourceRequested += OnWebResourceRequested;
            }
            catch (Exception ex)
            {
                ZalladorLogger.WebView.Warning($"子资源过滤器注册失败（降级为仅顶层导航管控）: {ex.Message}");
            }
            ZalladorLogger.WebView.Info("导航守卫已挂接（顶层 / iframe / 新窗口 / 权限 / 子资源）");
        }

        public void Detach()
        {
            // Unsubscribing can throw if the core was already released, so failures are swallowed.
            try
            {
                _core.NavigationStarting -= OnNavigationStarting;
                _core.FrameNavigationStarting -= OnFrameNavigationStarting;
                _core.NewWindowRequested -= OnNewWindowRequested;
                _core.PermissionRequested -= OnPermissionRequested;
                _core.WindowCloseRequested -= OnWindowCloseRequested;
                _core.WebResourceRequested -= OnWebResourceRequested;
            }
            catch { /* CoreWebView2 可能已释放 */ }
        }

        /// <summary>开始一次新导航：生成关联 ID（全链路日志串起来）。</summary>
        public string BeginNavigation()
        {
            // Clearing first lets hosts that were reported during the previous navigation raise a
            // notice again.
            _noticedCriticalHosts.Clear();
            // The assignment both stores and returns the new ID, which tags every guard log until
            // the next call.
            return _navCid = ZalladorLogger.NewCorrelationId();
        }

        // ---- 导航闸门 ----

        private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
            => HandleNavigation(e.Uri, isFrame: false, cancel: () => e.Cancel = true);

        /// <summary>
        /// Frames share the top-level logic; isFrame only changes the label in the deny log.
        /// </summary>
        private void OnFrameNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
            => HandleNavigation(e.Uri, isFrame: true, cancel: () => e.Cancel = true);

        private void HandleNavigation(string? rawUri, bool isFrame, Action cancel)
        {
            var kind = isFrame ? "iframe" : "顶层";
            // A null or relative URI is counted as a deny and reported as a soft block (false)
            // without consulting the registry.
            if (!Uri.TryCreate(rawUri, UriKind.Absolute, out var uri))
            {
                Interlocked.Increment(ref _denyCount);
                ZalladorLogger.Guard.Deny(rawUri, $"{kind}：URI 无法解析", _navCid);
                cancel();
                Blocked?.Invoke("已拦截：地址无法解析", false);
                return;
            }

            // The switch treats every verdict other than Allow and ExternalHandoff as a deny.
            var decision = ZalladorEndpointRegistry.Instance.Decide(uri);
            switch (decision.Verdict)
            {
                case NavigationVerdict.Allow:
                    Interlocked.Increment(ref _allowCount);
                    ZalladorLogger.Guard.Allow(rawUri, decision.Reason, _navCid);
                    break;
                case NavigationVerdict.ExternalHandoff:
                    Interlocked.Increment(ref _handoffCount);
                    ZalladorLogger.Guard.Handoff(rawUri, decision.Reason, _navCid);
                    cancel(); // 先取消应用内导航再交出去，避免"两边都开"
                    // rawUri is non-null here because TryCreate succeeded. OpenExternal parses the
                    // URL again and opens only http/https, yet HandedOff is raised either way.
                    OpenExternal(rawUri!);
                    HandedOff?.Invoke($"已在系统浏览器中打开：{ZalladorLogger.SafeHost(rawUri)}");
                    break;
                default: // Deny
                    Interlocked.Increment(ref _denyCount);
                    // A deny counts as hard only when the registry's reason text contains this
                    // ordinal substring. That flag picks the log method and is passed to Blocked.
                    var hard = decision.Reason.Contains("硬拒绝", StringComparison.Ordinal);
                    if (hard) ZalladorLogger.Guard.HardDeny(rawUri, decision.Reason, _navCid);
                    else ZalladorLogger.Guard.Deny(rawUri, decision.Reason, _navCid);
                    cancel();
                    Blocked?.Invoke($"已拦截：{ZalladorLogger.SafeUrl(rawUri)} —— {decision.Reason}", hard);
                    break;
            }
        }

        // ---- 新窗口/权限/关闭 ----

        private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // 先 Handled=true 再决策 —— 否则就算 Cancel 也可能弹出原生窗口
            e.Handled = true;

            // Handled is already set, so no window opens. This path counts nothing and navigates
            // nowhere.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
            {
                ZalladorLogger.Guard.NewWindowIntercepted(e.Uri, "Deny(无法解析)", _navCid);
                Blocked?.Invoke("已拦截弹窗：地址无法解析", false);
                return;
            }

            var decision = ZalladorEndpointRegistry.Instance.Decide(uri);
            // Every parseable popup is logged with its verdict name before any action is taken.
            ZalladorLogger.Guard.NewWindowIntercepted(e.Uri, decision.Verdict.ToString(), _navCid);
            switch (decision.Verdict)
            {
                // Navigating the current view raises NavigationStarting again, so the URL passes
                // through HandleNavigation and is counted there.
                case NavigationVerdict.Allow:
                    // 同窗口继续承接允许地址（如 ZallaDor 登录弹窗落到 zallador.net 说明 token 已入库）
                    try { _core.Navigate(e.Uri); }
                    catch (Exception ex)
                    {
                        ZalladorLogger.WebView.Warning($"弹窗转同窗导航失败: {ex.Message}");
                    }
                    break;
                // No cancel is needed: Handled=true already suppresses the popup window.
                case NavigationVerdict.ExternalHandoff:
                    Interlocked.Increment(ref _handoffCount);
                    OpenExternal(e.Uri);
                    HandedOff?.Invoke($"已在系统浏览器中打开：{ZalladorLogger.SafeHost(e.Uri)}");
                    break;
                default:
                    Interlocked.Increment(ref _denyCount);
                    Blocked?.Invoke($"已拦截弹窗：{decision.Reason}", false);
                    break;
            }
        }

        /// <summary>
        /// The handler only logs, so the window stays open.
        /// </summary>
        private void OnWindowCloseRequested(object? sender, object e)
            => ZalladorLogger.WebView.Debug("页面请求关闭窗口，已忽略（页面无此权限）");

        private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // Every permission kind is refused. Setting Handled keeps WebView2 from showing its
            // own prompt.
            e.State = CoreWebView2PermissionState.Deny;
            e.Handled = true;
            ZalladorLogger.Guard.PermissionDenied(e.PermissionKind.ToString(), _navCid);
        }

        // ---- 子资源登记表（默认关闭）----

        private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // Read on each request; while it returns false, sub-resources load untouched and
            // nothing is counted.
            if (!_subResourceFilterEnabled())
                return;

            var url = e.Request.Uri;
            // Request URLs that cannot be parsed are left alone and get no response.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return;
            // 内嵌型 scheme（about:blank 触发的 data:/blob: image/audio）——WebView2 默认就不会放行非 http(s) 出站，
            // 这里若拦截会把探针灰底 PNG、OSM 瓦片编码图等无害内嵌资源一律 403，制造大量噪音（却不代表任何页面缺块）。
            var scheme = uri.Scheme;
            if (scheme == "data" || scheme == "blob") return;
            var decision = ZalladorEndpointRegistry.Instance.Decide(uri);
            // Allowed requests get no Response, so WebView2 fetches them normally.
            if (decision.IsAllowed) return;

            // Counts every blocked request, critical or not.
            Interlocked.Increment(ref _subResBlockedCount);
            // 影响渲染/交互的区段（脚本/样式/媒体/地球资产）必须进用户可自诊的凭证（用户反馈第三轮 P3）；
            // 瓦片/缩略图/打点等可失败资源仅记录 + 汇总，不刷屏。
            if (IsPageBreakingResource(e.ResourceContext, uri))
            {
                // The default arm is only reached for All or Other contexts, since
                // IsPageBreakingResource rejects every other non-critical context. For example, an
                // Other request for /a/site.css is labelled 脚本, because only audio paths map to
                // 音频.
                var kindLabel = e.ResourceContext switch
                {
                    CoreWebView2WebResourceContext.Script => "脚本",
                    CoreWebView2WebResourceContext.Stylesheet => "样式表",
                    CoreWebView2WebResourceContext.Media => "音频",
                    _ => IsLikelyAudio(uri) ? "音频" : "脚本"
                };
                ZalladorLogger.Emit(ZalladorTag.Guard, ZalladorSeverity.Warn,
                    "guard.subres.critical",
                    $"已拦截{kindLabel} ▸ {ZalladorLogger.SafeUrl(url)} —— 页面可能无法正常显示",
                    _navCid, ZalladorLogger.F(("kind", e.ResourceContext.ToString()), ("host", ZalladorLogger.SafeHost(url)), ("reason", decision.Reason)));
                var host = ZalladorLogger.SafeHost(url);
                // TryAdd succeeds once per host per navigation. Ten blocked scripts from one host
                // give ten warnings but a single Blocked notice.
                if (_noticedCriticalHosts.TryAdd(host, 0))
                {
                    Blocked?.Invoke(
                        $"已拦截来自 {host} 的{kindLabel} —— 该区段可能无法正常显示（配置 → 安全 可查看白名单）",
                        false);
                }
            }
            else
            {
                // Non-critical blocks are only logged through the summary call, with no user
                // notice.
                ZalladorLogger.Guard.SubResourceBlocked(url, decision.Reason);
            }
            try
            {
                // A 403 with no body stops the request from reaching the network. If building it
                // throws, Response stays unset and the request goes ahead after being logged.
                e.Response = _core.Environment.CreateWebResourceResponse(null, 403, "Blocked by ZallaDor Atlas guard", "Content-Type: text/plain");
            }
            catch (Exception ex)
            {
                ZalladorLogger.WebView.Debug($"子资源拦截响应构造失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 判定"已拦截的子资源是否影响页面渲染/交互"（需记入捕获列表并触发用户可见凭证）。
        /// 脚本/样式/媒体资源与路径中含 zallador-music/.js/.mjs/.css 的资源视为必需；
        /// 其余（tile/微缩/打点/字体类非必需资产）仅计数汇总，避免日志噪音淹没真错因。
        /// </summary>
        private static bool IsPageBreakingResource(CoreWebView2WebResourceContext ctx, Uri uri)
        {
            // These three contexts count as critical whatever the path.
            if (ctx == CoreWebView2WebResourceContext.Script ||
                ctx == CoreWebView2WebResourceContext.Stylesheet ||
                ctx == CoreWebView2WebResourceContext.Media)
                return true;
            // Other specific contexts, such as Image or Font, return false even for a .js path.
            if (ctx != CoreWebView2WebResourceContext.All &&
                ctx != CoreWebView2WebResourceContext.Other)
                return false;

            // AbsolutePath excludes the query, so /x.mp3?sig=1 still matches .mp3.
            var path = uri.AbsolutePath;
            if (path.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                path.Contains("/zallador-music/", StringComparison.OrdinalIgnoreCase))
                return true;
            // For example, Other with /lib/app.mjs gives true, while Other with /tiles/3/4/5.png
            // gives false.
            return path.EndsWith(".js", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith(".mjs", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith(".css", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>测试/诊断入口：判定 (ctx, uri) 是否属于页面渲染/交互必需资源。</summary>
        internal static bool IsPageBreakingResourceForTest(CoreWebView2WebResourceContext ctx, Uri uri)
            => IsPageBreakingResource(ctx, uri);

        /// <summary>
        /// Repeats the audio test from IsPageBreakingResource; used only to choose the label.
        /// </summary>
        private static bool IsLikelyAudio(Uri uri)
        {
            var p = uri.AbsolutePath;
            return p.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                   p.EndsWith(".m4a", StringComparison.OrdinalIgnoreCase) ||
                   p.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ||
                   p.EndsWith(".wav", StringComparison.OrdinalIgnoreCase) ||
                   p.Contains("/zallador-music/", StringComparison.OrdinalIgnoreCase);
        }

        // ---- 外部系统浏览器 ----

        /// <summary>用系统默认浏览器打开。仅 http/https 允许，其余一律不外开。</summary>
        private static void OpenExternal(string url)
        {
            try
            {
                // An unparseable URL returns silently, without logging.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var u))
                    return;
                // Uri.Scheme is lowercase, so the exact comparison also accepts inputs written as
                // HTTPS.
                if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
                {
                    ZalladorLogger.Guard.Deny(url, $"外开被拒：协议 {u.Scheme} 不允许");
                    return;
                }
                // 日志不记远端完整 URL（可能携带 code/state）
                Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ZalladorLogger.WebView.Warning($"系统浏览器打开失败: {ex.Message}");
            }
        }
    }
}
