/*
 * Two-way message bridge between the host and a game page in a WebView2. AttachAsync subscribes to
 * web messages and registers a shim to run in every new document. The shim makes the top window's
 * parent.postMessage send through chrome.webview and turns host-posted commands into DOM events.
 * It also captures F12 and reports it as a message. Incoming messages are checked for size, parsed
 * as JSON and routed by their "type" to handlers. These handlers update the readable state
 * snapshot, raise events or only log. The Send methods post messages into the page through
 * scripts, and parameters go out only after an xmp_ready message has set IsReady.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Bridge;

/// <summary>XMP 游戏状态变更事件参数。</summary>
internal sealed class XmpGameStateArgs : EventArgs
{
    public string   State { get; init; } = string.Empty;
    public int?     Score { get; init; }
    /// <summary>
    /// Fps is not part of an xmp_state message; HandleState copies in the latest value recorded
    /// from xmp_perf.
    /// </summary>
    public int      Fps   { get; init; }
}

/// <summary>
/// XMP Bridge 处理器：
/// - 监听游戏 postMessage 消息
/// - 解析后分发事件
/// - 注入参数快照
/// 支持 Mode A（轮询 window.__XMP_PARAMS__）与 Mode B（监听 xmp_param_update 事件）
/// </summary>
internal sealed class XmpBridgeHandler : IDisposable
{
    private CoreWebView2? _core;
    private readonly string _gameId;
    /// <summary>
    /// This flag is true only once shim registration has finished on the current core. AttachAsync
    /// clears it while switching cores.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// Once this is set, every Send method returns at once, and a repeated Dispose does nothing.
    /// </summary>
    private bool _disposed;

    // ── 消息体积上限 ──
    private const int MaxMessageBytes = 64 * 1024; // 64KB

    /// <summary>
    /// Both events are raised synchronously inside the WebMessageReceived handler, on the thread
    /// that delivers the message.
    /// </summary>
    public event EventHandler<XmpGameStateArgs>? GameStateChanged;
    public event EventHandler? GameReady;

    /// <summary>F12 被子 iframe JS 拦截后通知父框架切换诊断面板。</summary>
    public event EventHandler? DiagToggleRequested;

    // ── 最近收到的状态快照 ──
    public int CurrentFps { get; private set; }
    public int? CurrentScore { get; private set; }
    public bool IsReady { get; private set; }
    /// <summary>
    /// "idle" is also the fallback when an xmp_state message has no state or a null state.
    /// </summary>
    public string CurrentState { get; private set; } = "idle";

    public XmpBridgeHandler(string gameId)
    {
        _gameId = gameId;
    }

    // ── 附加到 CoreWebView2 ──

    public async Task AttachAsync(CoreWebView2 core)
    {
        // 如果已附加到同一 CoreWebView2，跳过重复附加（防止多事件源重入）
        if (_attached && _core == core)
        {
            CubitBarLogger.Xmp.Warning($"[{_gameId}] XMP Bridge 已附加到同一 CoreWebView2，跳过重复附加");
            return;
        }

        // Attaching to a different core unhooks the old one first, so its messages stop reaching
        // this handler.
        if (_attached && _core is not null)
        {
            _core.WebMessageReceived -= OnWebMessageReceived;
            CubitBarLogger.Xmp.Debug($"[{_gameId}] 先解绑旧 CoreWebView2 再重新附加");
        }

        _core = core;
        _attached = false;
        // Readiness is reset so that SendParamsAsync waits for a fresh xmp_ready from the new
        // page.
        IsReady = false;

        _core.WebMessageReceived += OnWebMessageReceived;

        // AddScriptToExecuteOnDocumentCreated 保证每次导航（新闯关）都会重新注入 shim
        await _core.AddScriptToExecuteOnDocumentCreatedAsync(ParentShimScript);

        // The shim checks __cubitShimInstalled, so running it twice in one document has no further
        // effect.
        _attached = true;
        CubitBarLogger.Xmp.Info($"[{_gameId}] XMP Bridge 已附加，Shim 已注入");
    }

    // ── 消息接收与分发 ──

    private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // 优先尝试字符串获取（Mode A/B 参数推送为 JSON 字符串）
        // 若失败再用 JSON 对象（Mode 17 等部分游戏发送对象格式）
        string raw;
        try
        {
            raw = args.TryGetWebMessageAsString();
        }
        catch
        {
            // XMP Mode 17+ 游戏可能以 JSON 对象发送消息
            raw = args.WebMessageAsJson;
        }

        // Empty or whitespace messages are dropped without a log entry.
        if (string.IsNullOrWhiteSpace(raw)) return;

        // 消息体积上限检查
        if (raw.Length > MaxMessageBytes)
        {
            // For example, a 70,000-character message logs "68KB > 64KB" and is dropped before
            // parsing. The limit is compared with the string length in characters.
            CubitBarLogger.Xmp.Warning($"[{_gameId}] 消息体积超限 ({raw.Length / 1024}KB > {MaxMessageBytes / 1024}KB)，丢弃");
            return;
        }

        try
        {
            // The document is disposed when this method returns, so the JsonElements passed to the
            // handlers are only valid during this call.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // A root that is not an object, or a type that is not a string, throws
            // InvalidOperationException, which the general catch logs. A missing type is dropped
            // silently.
            if (!root.TryGetProperty("type", out var typeProp)) return;
            var type = typeProp.GetString() ?? string.Empty;

            switch (type)
            {
                case "xmp_ready":
                    HandleReady(root);
                    break;
                case "xmp_state":
                    HandleState(root);
                    break;
                case "xmp_perf":
                    HandlePerf(root);
                    break;
                case "xmp_console":
                    HandleConsole(root);
                    break;
                case "xmp_error":
                    HandleError(root);
                    break;
                case "xmp_event":
                    HandleEvent(root);
                    break;

                case "xmp_sys_f12":
                    CubitBarLogger.Xmp.Debug($"[{_gameId}] F12 触发诊断面板切换");
                    // This message comes from the shim's capture-phase keydown listener, which
                    // also suppresses F12 in the page.
                    DiagToggleRequested?.Invoke(this, EventArgs.Empty);
                    break;

                default:
                    // Unknown types, including xmp_screenshot_data replies that the shim forwards,
                    // are only logged.
                    CubitBarLogger.Xmp.Debug($"[{_gameId}] 未知消息类型: {type}");
                    break;
            }
        }
        catch (JsonException ex)
        {
            CubitBarLogger.Xmp.Warning($"[{_gameId}] 消息 JSON 解析失败: {ex.Message} raw={Truncate(raw, 200)}");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Xmp.Warning($"[{_gameId}] 消息处理异常: {ex.Message} raw={Truncate(raw, 200)}");
        }
    }

    /// <summary>
    /// IsReady is set before GameReady fires, so subscribers can call SendParamsAsync from the
    /// event.
    /// </summary>
    private void HandleReady(JsonElement root)
    {
        IsReady = true;
        CubitBarLogger.Xmp.Info($"[{_gameId}] xmp_ready — 游戏就绪");
        GameReady?.Invoke(this, EventArgs.Empty);
    }

    private void HandleState(JsonElement root)
    {
        var state = root.TryGetProperty("state", out var stateEl) ? stateEl.GetString() ?? "idle" : "idle";
        int? score = null;
        // A score such as 12.5, or one outside the Int32 range, fails TryGetInt32 and becomes
        // null. A state message without a score also clears CurrentScore.
        if (root.TryGetProperty("score", out var scoreEl) && scoreEl.ValueKind == JsonValueKind.Number)
            score = scoreEl.TryGetInt32(out var s) ? s : null;

        CurrentState = state;
        CurrentScore = score;

        CubitBarLogger.Xmp.Info($"[{_gameId}] xmp_state: state={state} score={score}");
        GameStateChanged?.Invoke(this, new XmpGameStateArgs { State = state, Score = score, Fps = CurrentFps });
    }

    private void HandlePerf(JsonElement root)
    {
        if (root.TryGetProperty("fps", out var fpsEl) && fpsEl.ValueKind == JsonValueKind.Number)
        {
            var rawFps = fpsEl.GetDouble();
            // 防止游戏上报 NaN/Infinity（如日志中的 fps=NaN）；值域 [0, 999]
            CurrentFps = double.IsNaN(rawFps) || double.IsInfinity(rawFps) ? 0
                         : Math.Clamp((int)rawFps, 0, 999);
        }

        // 内存告警（>64MB 写警告日志）
        if (root.TryGetProperty("mem", out var memEl) && memEl.ValueKind == JsonValueKind.Number)
        {
            var mem = memEl.GetDouble();
            // The value is compared in whatever unit the game reports, and the log labels it MB.
            if (mem > 64) CubitBarLogger.Xmp.Warning($"[{_gameId}] 内存占用偏高: {mem:0.0}MB（建议 ≤64MB）");
        }

        CubitBarLogger.Xmp.Debug($"[{_gameId}] xmp_perf: fps={CurrentFps}");
    }

    private void HandleConsole(JsonElement root)
    {
        var level = root.TryGetProperty("level", out var levelEl) ? levelEl.GetString() ?? "log" : "log";
        // A level or text that is not a string makes GetString throw, and OnWebMessageReceived's
        // catch logs it.
        var text  = root.TryGetProperty("text",  out var textEl)  ? textEl.GetString()  ?? "" : "";
        CubitBarLogger.Xmp.Debug($"[{_gameId}][console.{level}] {Truncate(text, 200)}");
    }

    private void HandleError(JsonElement root)
    {
        var text = root.TryGetProperty("text", out var textEl) ? textEl.GetString() ?? "" : "";
        CubitBarLogger.Xmp.Error($"[{_gameId}] 游戏内未捕获异常: {Truncate(text, 200)}");
    }

    private void HandleEvent(JsonElement root)
    {
        var name = root.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "";
        // For an object or array, ToString gives its raw JSON text, cut to 200 characters.
        var data = root.TryGetProperty("data", out var dataEl) ? Truncate(dataEl.ToString(), 200) : "";
        CubitBarLogger.Xmp.Debug($"[{_gameId}] xmp_event: {name} data={data}");
    }

    // ── 参数注入 ──

    /// <summary>
    /// 向游戏 iframe 注入参数快照。
    /// 同时支持 Mode A（window.__XMP_PARAMS__ 轮询）和 Mode B（xmp_param_update 事件）。
    /// </summary>
    public async Task SendParamsAsync(XmpParamSnapshot snapshot)
    {
        // Nothing is queued here, so a snapshot sent before GameReady, or with no values, is
        // dropped.
        if (_core is null || !IsReady || _disposed) return;
        if (snapshot.Values.Count == 0) 
        {
            CubitBarLogger.Xmp.Debug($"[{_gameId}] SendParamsAsync: 参数为空，跳过注入");
            return;
        }

        var json = snapshot.ToJsonParams();
        // 通过 window.postMessage 发送 xmp_param，同时游戏代码可读取 __XMP_PARAMS__
        var script = $"window.postMessage({{\"type\":\"xmp_param\",\"params\":{json}}}, '*');";
        CubitBarLogger.Xmp.Debug($"[{_gameId}] 注入参数 ({snapshot.Values.Count} 个): {Truncate(json, 200)}");
        try
        {
            await _core.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            CubitBarLogger.Xmp.Warning($"[{_gameId}] 参数注入失败: {ex.Message}");
        }
    }

    /// <summary>向游戏发送重置信号（关卡切换时调用）。</summary>
    public async Task SendResetAsync()
    {
        // Unlike parameters, reset does not wait for IsReady.
        if (_core is null || _disposed) return;
        CubitBarLogger.Xmp.Info($"[{_gameId}] 发送 xmp_reset");
        try
        {
            await _core.ExecuteScriptAsync("window.postMessage({\"type\":\"xmp_reset\"}, '*');");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Xmp.Warning($"[{_gameId}] xmp_reset 失败: {ex.Message}");
        }
    }

    /// <summary>注入截图请求（XMP Mode 16）。</summary>
    public async Task SendScreenshotRequestAsync()
    {
        if (_core is null || _disposed) return;
        CubitBarLogger.Xmp.Info($"[{_gameId}] 发送截图请求");
        try
        {
            // The shim has no case for xmp_screenshot, so only the page's own listeners react.
            // Their xmp_screenshot_data reply is then forwarded to the host by the shim.
            await _core.ExecuteScriptAsync("window.postMessage({\"type\":\"xmp_screenshot\"}, '*');");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Xmp.Warning($"[{_gameId}] 截图请求失败: {ex.Message}");
        }
    }

    /// <summary>注入 xmp_pause 信号（TrayTool 失焦时暂停游戏）。</summary>
    public async Task SendPauseAsync()
    {
        if (_core is null || _disposed) return;
        try
        {
            // Pause and resume ignore script failures without logging them.
            await _core.ExecuteScriptAsync("window.postMessage({\"type\":\"xmp_pause\"}, '*');");
        }
        catch { }
    }

    /// <summary>注入 xmp_resume 信号（TrayTool 恢复时继续游戏）。</summary>
    public async Task SendResumeAsync()
    {
        if (_core is null || _disposed) return;
        try
        {
            await _core.ExecuteScriptAsync("window.postMessage({\"type\":\"xmp_resume\"}, '*');");
        }
        catch { }
    }

    // ── 辅助 ──

    private static string Truncate(string s, int maxLen = 200) =>
        s.Length <= maxLen ? s : s[..maxLen] + "…";

    // ── Dispose ──

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_core is not null)
        {
            _core.WebMessageReceived -= OnWebMessageReceived;
            _core = null;
        }
        IsReady = false;
        _attached = false;
        // The GameReady and GameStateChanged subscribers are dropped, so these events no longer
        // keep their subscribers reachable.
        GameReady = null;
        GameStateChanged = null;
    }

    // ── Shim 脚本：组装于 WebView2 页面初始化阶段（AddScriptToExecuteOnDocumentCreatedAsync）──
    // 这是唯一可靠的注入点：
    // 1. 只在页面创建时运行一次（不会像 NavigationCompleted 那样对每个 iframe 都触发）
    // 2. 早于游戏 CDN 脚本执行（游戏脚本执行时 shim 已生效）
    // 3. chrome.webview 宿主对象在此阶段已存在（与 production bridge.js 注入时机一致）
    private const string ParentShimScript = """
(function() {
    'use strict';
    // Cubit.bar XMP Bridge Compatibility Shim v2.0
    try {
        if (window.__cubitShimInstalled) return; // 防重复注入
        window.__cubitShimInstalled = true;

        var _wv = window.chrome && window.chrome.webview;
        var _send = function(obj) {
            try {
                if (_wv) _wv.postMessage(typeof obj === 'string' ? obj : JSON.stringify(obj));
            } catch(e) {}
        };

        // ── [A] 上行代理：window.parent.postMessage → chrome.webview ──
        // configurable:false 防止 production bridge.js 覆盖此属性
        var _proxy = {
            postMessage: function(msg, origin) {
                var data = typeof msg === 'string' ? msg : JSON.stringify(msg);
                _send(data);
            }
        };
        var _realParent = window.parent;
        Object.defineProperty(window, 'parent', {
            get: function() { return window === window.top ? _proxy : _realParent; },
            configurable: false,
            enumerable:   true
        });

        // ── [B] 下行处理：宿主 → 游戏内 API（xmp_param / xmp_reset 等）──
        // SendParamsAsync 调用 window.postMessage(xmp_param)
        // 游戏通过 Mode A (轮询 __XMP_PARAMS__) 或 Mode B (xmp_param_update 事件) 读取参数
        window.addEventListener('message', function(e) {
            var d = e.data;
            if (!d || typeof d !== 'object') return;
            switch (d.type) {
                case 'xmp_param':
                    // Mode A: 轮询接口
                    window.__XMP_PARAMS__ = d.params || {};
                    // Mode B: 事件接口
                    try {
                        window.dispatchEvent(new CustomEvent('xmp_param_update',
                            { detail: d.params || {} }));
                    } catch(_) {}
                    break;
                case 'xmp_reset':
                    window.__XMP_PARAMS__ = {};
                    try { window.dispatchEvent(new CustomEvent('xmp_reset')); } catch(_) {}
                    break;
                case 'xmp_pause':
                    try { window.dispatchEvent(new CustomEvent('xmp_pause')); } catch(_) {}
                    break;
                case 'xmp_resume':
                    try { window.dispatchEvent(new CustomEvent('xmp_resume')); } catch(_) {}
                    break;
                // ── [C] screenshot_data 上行路由 ──
                case 'xmp_screenshot_data':
                    _send(d);
                    break;
            }
        });

        // ── [D] F12 拦截（window capture 层，早于 document/game 代码）──
        // stopImmediatePropagation 确保其他 window 级监听器也不触发
        window.addEventListener('keydown', function(e) {
            if (e.key === 'F12' || e.keyCode === 123) {
                e.preventDefault();
                e.stopImmediatePropagation();
                _send('{"type":"xmp_sys_f12"}');
            }
        }, true);

    } catch(e) {}
})();
""";
}
