/*
 * Automates a Chromium page over the DevTools Protocol. It reads the target list from the HTTP
 * /json endpoint, opens a WebSocket to the first page target, and turns each RPA action into
 * either a JavaScript snippet sent through Runtime.evaluate or a direct Input or Page command.
 * Every action first calls EnsureConnectedAsync, which reconnects lazily through the lock-guarded
 * ConnectAsync. Script values pass from EvalAsync as raw text into EvalResultAsync, which maps
 * {ok, err} objects to success or failure. The nested session matches replies to commands by an
 * increasing id, and a background read loop completes the waiting calls and fails them all when
 * the socket ends.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

/// <summary>
/// L2 CDP — Chrome DevTools Protocol 控制层实现
/// 通过 CDP WebSocket 控制 Chromium 浏览器（Electron/WebView2/CEF 等原生 Web 内容）
/// 端口默认 9222，由浏览器启动参数 --remote-debugging-port=9222 开放
/// </summary>
public sealed class RpaExecutorL2Cdp : IRpaExecutor, IAsyncDisposable
{
    /// <summary>
    /// Actions use DefaultTimeout when the caller passes none. EvalJsAsync uses EvalTimeout, and
    /// EvalAsync falls back to it. PollInterval is the pause between existence checks in
    /// WaitForElementAsync.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan PollInterval   = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan EvalTimeout    = TimeSpan.FromSeconds(8);

    // ─────────────────────────────────────────────────── 连接管理

    private CdpSession? _session;
    /// <summary>
    /// These hold the values from the most recent ConnectAsync call. GetTargetsAsync builds its URL
    /// from them, and EnsureConnectedAsync reuses them when the config is not followed.
    /// </summary>
    private int _cdpPort = 9222;
    private string _cdpHost = "localhost";
    /// <summary>
    /// Used only to fetch the target list. Its 5-second timeout bounds discovery separately from
    /// the timeouts on CDP commands.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Serialises ConnectAsync, so two concurrent reconnects cannot each dispose and replace
    /// _session under one another.
    /// </summary>
    private readonly SemaphoreSlim _connectLock = new(1, 1);
    private bool _disposed;
    /// <summary>
    /// When true, each lazy reconnect reads the host and port from the current configuration
    /// instead of the remembered fields.
    /// </summary>
    private readonly bool _followConfig;

    /// <param name="followConfig">Lazy reconnects use the config's rpa.cdpPort/cdpHost (the composite's L2).</param>
    public RpaExecutorL2Cdp(bool followConfig = false) => _followConfig = followConfig;

    public string LayerName => "cdp";

    /// <summary>
    /// Host and port are stored before discovery because GetTargetsAsync reads them from the
    /// fields. Any failure inside the try (HTTP, JSON or WebSocket) is logged and returns false.
    /// Cancellation while waiting for the lock throws instead, because that wait sits outside the
    /// try.
    /// </summary>
    public async Task<bool> ConnectAsync(int port = 9222, string host = "localhost",
        CancellationToken ct = default)
    {
        await _connectLock.WaitAsync(ct);
        try
        {
            _cdpPort = port;
            _cdpHost = host;

            // 关闭旧连接
            if (_session != null)
            {
                // The old session is dropped before discovery. If a later step fails, _session
                // stays null and the next EnsureConnectedAsync retries from scratch.
                await _session.DisposeAsync();
                _session = null;
            }

            // 获取 CDP Targets 列表，取第一个 page 类型的 Target
            var targets = await GetTargetsAsync(ct);
            // Takes the first entry of type "page" in the order /json lists them; targets of any
            // other type are skipped.
            var pageTarget = targets.FirstOrDefault(t =>
                t["type"]?.GetValue<string>() == "page");

            if (pageTarget == null)
            {
                Utils.Logger.Warning("[RpaL2] CDP: 未找到 page 类型 Target", "ConnectAsync");
                return false;
            }

            var wsUrl = pageTarget["webSocketDebuggerUrl"]?.GetValue<string>();
            if (string.IsNullOrEmpty(wsUrl))
            {
                Utils.Logger.Warning("[RpaL2] CDP: Target 无 webSocketDebuggerUrl", "ConnectAsync");
                return false;
            }

            // _session is assigned before the socket opens. If ConnectAsync throws, the field
            // keeps an unopened session whose IsConnected is false, so the next call reconnects
            // and disposes it.
            _session = new CdpSession(wsUrl);
            await _session.ConnectAsync(ct);

            Utils.Logger.Info($"[RpaL2] CDP 连接成功: {wsUrl}", "ConnectAsync");
            return true;
        }
        catch (Exception ex)
        {
            Utils.Logger.Warning($"[RpaL2] ConnectAsync 失败: {ex.Message}", "ConnectAsync");
            return false;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    private async Task<bool> EnsureConnectedAsync(CancellationToken ct)
    {
        // Reconnects lazily. Every operation first tries to restore a dropped session using the
        // configured host and port when following the config, else the last ones.
        if (_session?.IsConnected == true) return true;
        // The config is read again on every reconnect, so a changed port or host takes effect at
        // the next dropped session. With no config object, the remembered values are used.
        var rpa = _followConfig ? Config.ConfigurationManager.Instance.Current.Rpa : null;
        return await ConnectAsync(rpa?.CdpPort ?? _cdpPort, rpa?.CdpHost ?? _cdpHost, ct);
    }

    /// <summary>
    /// The /json endpoint returns a JSON array of targets. A null parse yields an empty array,
    /// which ConnectAsync reports as no page target. A non-array body throws, and ConnectAsync
    /// catches it.
    /// </summary>
    private async Task<JsonArray> GetTargetsAsync(CancellationToken ct)
    {
        var url  = $"http://{_cdpHost}:{_cdpPort}/json";
        var resp = await _httpClient.GetStringAsync(url, ct);
        return JsonNode.Parse(resp)?.AsArray() ?? new JsonArray();
    }

    // ─────────────────────────────────────────────────── 分层路由

    public bool CanHandle(RpaSelector selector) =>
        selector.XPath != null || selector.CssSelector != null;

    // ─────────────────────────────────────────────────── 操作实现

    public async Task<RpaActionResult> ClickAsync(RpaSelector selector, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // Every action follows this pattern: restore the session if needed, or return the connect
        // error without touching the page.
        if (!await EnsureConnectedAsync(ct))
            return ConnectError();

        // The script scrolls the element to the centre of the view and calls the DOM click()
        // method; no native mouse input is sent.
        var js = BuildClickExpression(selector);
        // The timeout bounds only this one evaluation. The element is not waited for, so a
        // selector that matches nothing fails at once with "element not found".
        return await EvalResultAsync(js, timeout ?? DefaultTimeout, ct);
    }

    public async Task<RpaActionResult> DoubleClickAsync(RpaSelector selector, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        if (!await EnsureConnectedAsync(ct))
            return ConnectError();

        // The coordinates are the centre of the bounding rect. For example, left 100 and width 40
        // give clientX 120. Two full mousedown/mouseup/click sequences are dispatched, then
        // dblclick.
        var sel = SelectorExpression(selector);
        var js  = $@"
(function() {{
    var el = {sel};
    if (!el) return {{ ok: false, err: 'element not found' }};
    var rect = el.getBoundingClientRect();
    var cx = rect.left + rect.width/2;
    var cy = rect.top  + rect.height/2;
    ['mousedown','mouseup','click','mousedown','mouseup','click','dblclick'].forEach(function(ev) {{
        el.dispatchEvent(new MouseEvent(ev, {{ bubbles:true, cancelable:true, clientX:cx, clientY:cy }}));
    }});
    return {{ ok: true }};
}})()";
        return await EvalResultAsync(js, timeout ?? DefaultTimeout, ct);
    }

    public async Task<RpaActionResult> RightClickAsync(RpaSelector selector, TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        if (!await EnsureConnectedAsync(ct))
            return ConnectError();

        var sel = SelectorExpression(selector);
        // Only a bubbling contextmenu event with button 2 is dispatched; there are no mousedown or
        // mouseup events around it.
        var js  = $@"
(function() {{
    var el = {sel};
    if (!el) return {{ ok: false, err: 'element not found' }};
    el.dispatchEvent(new MouseEvent('contextmenu', {{ bubbles:true, cancelable:true, button:2 }}));
    return {{ ok: true }};
}})()";
        return await EvalResultAsync(js, timeout ?? DefaultTimeout, ct);
    }

    public async Task<RpaActionResult> TypeTextAsync(RpaSelector selector, string text,
        bool clearFirst = true, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        if (!await EnsureConnectedAsync(ct))
            return ConnectError();

        var sel       = SelectorExpression(selector);
        // The text is encoded the way a JSON string literal requires, so it can sit inside the
        // script's single-quoted literal. For example, a newline becomes \n.
        var textLiteral = JsonEncodedText.Encode(text);
        var clearLine = clearFirst ? "el.value = '';" : "";
        // Clearing happens before the value is set. The prototype's value setter is called in
        // place of a plain assignment, with plain assignment as the fallback when there is no
        // setter. Bubbling input and change events then let page listeners see the new value.
        var js        = $@"
(function() {{
    var el = {sel};
    if (!el) return {{ ok: false, err: 'element not found' }};
    el.focus();
    {clearLine}
    var nativeInputValueSetter = Object.getOwnPropertyDescriptor(el instanceof HTMLTextAreaElement
                               ? window.HTMLTextAreaElement.prototype : window.HTMLInputElement.prototype, 'value')?.set;
    if (nativeInputValueSetter) {{
        nativeInputValueSetter.call(el, '{textLiteral}');
    }} else {{
        el.value = '{textLiteral}';
    }}
    el.dispatchEvent(new Event('input',  {{ bubbles: true }}));
    el.dispatchEvent(new Event('change', {{ bubbles: true }}));
    return {{ ok: true }};
}})()";
        return await EvalResultAsync(js, timeout ?? DefaultTimeout, ct);
    }

    public async Task<RpaActionResult> SendKeysAsync(string keyCombination, CancellationToken ct = default)
    {
        if (!await EnsureConnectedAsync(ct))
            return ConnectError();

        // _session is read again after the await because EnsureConnectedAsync only reported the
        // state at that moment.
        if (_session == null) return ConnectError();

        try
        {
            // Splits on '+'. The last part is the key and the others are modifiers. For example,
            // "Ctrl+Shift+a" gives key "a" and modifiers 2|8 = 10 in the CDP bitmask (Alt 1, Ctrl
            // 2, Meta 4, Shift 8). Unknown modifiers add 0.
            var parts    = keyCombination.Split('+', StringSplitOptions.TrimEntries);
            var keyName  = parts[^1];
            int modifiers = 0;

            for (int i = 0; i < parts.Length - 1; i++)
            {
                modifiers |= parts[i].ToLowerInvariant() switch
                {
                    "ctrl" or "control" => 2,
                    "alt"               => 1,
                    "shift"             => 8,
                    "meta" or "win"     => 4,
                    _                   => 0
                };
            }

            // 使用 Input.dispatchKeyEvent
            foreach (var evType in new[] { "keyDown", "keyUp" })
            {
                // key comes from MapKeyName, which maps aliases such as "esc" to "Escape" and
                // upper-cases single characters ("a" to "A"). code is "Key" plus the upper-cased
                // raw name, so "a" gives "KeyA". No text field is sent.
                var cmd = new JsonObject
                {
                    ["method"] = "Input.dispatchKeyEvent",
                    ["params"] = new JsonObject
                    {
                        ["type"]      = evType,
                        ["key"]       = MapKeyName(keyName),
                        ["code"]      = "Key" + keyName.ToUpperInvariant(),
                        ["modifiers"] = modifiers
                    }
                };
                // keyDown and keyUp are sent 20 ms apart. The reply is not inspected, so only a
                // thrown exception, such as a closed socket, produces a failed result.
                await _session.SendCommandAsync(cmd, ct);
                await Task.Delay(20, ct);
            }

            return new RpaActionResult(true, null, null, LayerName);
        }
        catch (Exception ex)
        {
            return new RpaActionResult(false, null, ex.Message, LayerName);
        }
    }

    public async Task<RpaActionResult> ScrollAsync(RpaSelector selector, int deltaLines,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        if (!await EnsureConnectedAsync(ct))
            return ConnectError();

        var sel = SelectorExpression(selector);
        // Each line is 100 pixels. For example, deltaLines -3 scrolls up by 300. When the selector
        // matches nothing, the window scrolls instead and the call still succeeds.
        var pixels = deltaLines * 100;
        var js = $@"
(function() {{
    var el = {sel};
    if (!el) {{
        window.scrollBy(0, {pixels});
        return {{ ok: true }};
    }}
    el.scrollBy(0, {pixels});
    return {{ ok: true }};
}})()";
        return await EvalResultAsync(js, timeout ?? DefaultTimeout, ct);
    }

    /// <summary>
    /// Process control is outside what a page connection can do, so these return a failed
    /// NotSupported result without connecting.
    /// </summary>
    public Task<RpaActionResult> LaunchApplicationAsync(string nameOrPath, string? arguments = null,
        TimeSpan? waitForReady = null, CancellationToken ct = default)
    {
        // CDP 层不支持启动外部进程
        return Task.FromResult(NotSupported("LaunchApplication"));
    }

    public Task<RpaActionResult> CloseWindowAsync(string processName,
        bool forceKill = false, CancellationToken ct = default)
    {
        return Task.FromResult(NotSupported("CloseWindow"));
    }

    public async Task<RpaActionResult> WaitForElementAsync(RpaSelector selector,
        RpaElementState state = RpaElementState.Visible,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        if (!await EnsureConnectedAsync(ct))
            return ConnectError();

        // The deadline is fixed once. Each check can take up to 3 seconds plus the poll delay, so
        // the last pass can end after the deadline. Cancellation during Task.Delay throws instead
        // of returning the timeout result.
        var deadline = DateTime.UtcNow + (timeout ?? DefaultTimeout);

        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            var exists = await ElementExistsAsync(selector, ct);
            // Invisible succeeds when the selector matches nothing. Every other state first needs
            // a match; Visible means only that the element exists in the DOM.
            bool done  = state == RpaElementState.Invisible ? !exists : exists;

            // Enabled additionally requires !el.disabled. The comparison with "true" works because
            // EvalAsync turns a boolean into its JSON text.
            if (state == RpaElementState.Enabled && exists)
            {
                var sel = SelectorExpression(selector);
                var r   = await EvalAsync($"(function(){{ var el={sel}; return el && !el.disabled; }})()",
                              TimeSpan.FromSeconds(3), ct);
                done = r.Success && r.Value == "true";
            }

            if (done)
                return new RpaActionResult(true, null, null, LayerName);

            await Task.Delay(PollInterval, ct);
        }

        return new RpaActionResult(false, null, $"等待元素超时 (state={state})", LayerName);
    }

    public async Task<RpaActionResult> GetTextAsync(RpaSelector selector,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        if (!await EnsureConnectedAsync(ct))
            return ConnectError();

        var sel = SelectorExpression(selector);
        // Form controls yield their value. Any other element yields textContent, then innerText,
        // then an empty string.
        var js  = $@"
(function() {{
    var el = {sel};
    if (!el) return null;
    return el.value !== undefined ? el.value : (el.textContent || el.innerText || '');
}})()";
        var result = await EvalAsync(js, timeout ?? DefaultTimeout, ct);

        if (!result.Success) return result;
        // The script returns null when the element is missing; EvalAsync gives a JSON null as a null Value.
        return result.Value is null or "null"
            ? new RpaActionResult(false, null, "元素未找到", LayerName)
            : result;
    }

    public async Task<RpaActionResult> HighlightAsync(RpaSelector selector,
        int durationMs = 2000, CancellationToken ct = default)
    {
        if (!await EnsureConnectedAsync(ct))
            return ConnectError();

        var sel = SelectorExpression(selector);
        // The previous inline style is saved and restored by a page timer after durationMs. The
        // call returns as soon as the outline is applied and does not wait for the restore.
        var js  = $@"
(function() {{
    var el = {sel};
    if (!el) return {{ ok: false, err: 'element not found' }};
    var prev = el.style.cssText;
    el.style.outline      = '3px solid orange';
    el.style.outlineOffset = '2px';
    el.scrollIntoView({{ behavior: 'smooth', block: 'center' }});
    setTimeout(function() {{ el.style.cssText = prev; }}, {durationMs});
    return {{ ok: true }};
}})()";
        // The evaluation is capped at a fixed 5 seconds regardless of durationMs.
        return await EvalResultAsync(js, TimeSpan.FromSeconds(5), ct);
    }

    public async Task<RpaActionResult> CaptureScreenAsync(Rectangle? region = null, CancellationToken ct = default)
    {
        // A screenshot needs no element, so the only precondition is a live session. The second
        // null check guards the field read after the await.
        if (_session == null || !_session.IsConnected)
        {
            if (!await EnsureConnectedAsync(ct)) return ConnectError();
        }
        if (_session == null) return ConnectError();

        try
        {
            // The clip is in page pixels at scale 1. When there is no region, the clip entry is
            // removed so the command does not carry "clip": null.
            var cmd = new JsonObject
            {
                ["method"] = "Page.captureScreenshot",
                ["params"] = new JsonObject
                {
                    ["format"]  = "png",
                    ["quality"] = 90,
                    ["clip"]    = region.HasValue
                        ? new JsonObject
                        {
                            ["x"]      = region.Value.Left,
                            ["y"]      = region.Value.Top,
                            ["width"]  = region.Value.Width,
                            ["height"] = region.Value.Height,
                            ["scale"]  = 1
                        }
                        : null
                }
            };

            // 移除 null clip
            if (!region.HasValue)
                ((JsonObject)cmd["params"]!).Remove("clip");

            var resp = await _session.SendCommandAsync(cmd, ct);
            // result.data holds the base64 image, returned as the Value; a missing or empty value
            // fails.
            var data = resp?["result"]?["data"]?.GetValue<string>();
            if (string.IsNullOrEmpty(data))
                return new RpaActionResult(false, null, "截图数据为空", LayerName);

            return new RpaActionResult(true, data, null, LayerName);
        }
        catch (Exception ex)
        {
            return new RpaActionResult(false, null, ex.Message, LayerName);
        }
    }

    /// <summary>
    /// contextSelector is not used. The expression runs as given in the connected page, and a
    /// returned {ok, err} object is mapped while any other value comes back raw.
    /// </summary>
    public async Task<RpaActionResult> EvalJsAsync(RpaSelector contextSelector, string jsExpression,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        if (!await EnsureConnectedAsync(ct))
            return ConnectError();

        // 直接执行 JS 表达式（contextSelector 仅作语义标注，实际上下文由 CDP 当前 Target 管理）
        return await EvalResultAsync(jsExpression, timeout ?? EvalTimeout, ct);
    }

    // ─────────────────────────────────────────────────── 私有辅助

    private static string SelectorExpression(RpaSelector selector)
    {
        // CSS takes precedence over XPath, and XPath over Name. Single quotes are
        // backslash-escaped because the text is placed in a single-quoted JS string. For example,
        // a[title='x'] becomes document.querySelector('a[title=\'x\']'). With no field set, the
        // script gets the literal null and reports not found.
        if (selector.CssSelector != null)
        {
            var css = selector.CssSelector.Replace("'", "\\'");
            return $"document.querySelector('{css}')";
        }
        if (selector.XPath != null)
        {
            var xpath = selector.XPath.Replace("'", "\\'");
            return $"document.evaluate('{xpath}', document, null, XPathResult.FIRST_ORDERED_NODE_TYPE, null).singleNodeValue";
        }
        if (selector.Name != null)
        {
            // 按 aria-label / title / 文本内容匹配
            var name = selector.Name.Replace("'", "\\'");
            // Tries an exact aria-label match, then an exact title match, then the first button,
            // a, input or label whose trimmed text or value equals the name.
            return $"(document.querySelector('[aria-label=\"{name}\"]') " +
                   $"|| document.querySelector('[title=\"{name}\"]') " +
                   $"|| Array.from(document.querySelectorAll('button,a,input,label')).find(function(el){{ return el.textContent.trim() === '{name}' || el.value === '{name}'; }}))";
        }
        return "null";
    }

    private static string BuildClickExpression(RpaSelector selector)
    {
        var sel = SelectorExpression(selector);
        return $@"
(function() {{
    var el = {sel};
    if (!el) return {{ ok: false, err: 'element not found' }};
    el.scrollIntoView({{ block: 'center' }});
    el.click();
    return {{ ok: true }};
}})()";
    }

    /// <summary>执行 JS 表达式并解析为 RpaActionResult</summary>
    private async Task<RpaActionResult> EvalResultAsync(string expression, TimeSpan timeout, CancellationToken ct)
    {
        // An evaluation failure (connect, protocol, script exception or timeout) is passed through
        // before any parsing.
        var result = await EvalAsync(expression, timeout, ct);
        if (!result.Success) return result;

        // 期望返回 {ok: bool, err?: string}
        try
        {
            // Action scripts return {ok, err}. A value without ok (any other object, text or
            // undefined) is an evaluated value and comes back as the raw result.
            var obj = JsonNode.Parse(result.Value ?? "{}");
            // Examples: Value {"ok":false,"err":"element not found"} fails with that message. A
            // null Value parses as "{}", has no ok and is returned as is. "42" parses to a number,
            // which throws when indexed and is returned raw by the catch. Plain text fails to
            // parse and is also returned raw.
            if (obj?["ok"] is null) return result;
            // A non-boolean ok throws here, and the catch then returns the raw result.
            var ok  = obj?["ok"]?.GetValue<bool>() ?? false;
            var err = obj?["err"]?.GetValue<string>();
            return ok
                ? new RpaActionResult(true, null, null, LayerName)
                : new RpaActionResult(false, null, err ?? "JS 执行失败", LayerName);
        }
        catch
        {
            return result; // 返回原始值
        }
    }

    /// <summary>发送 CDP Runtime.evaluate 并解析返回值</summary>
    private async Task<RpaActionResult> EvalAsync(string expression,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // EvalAsync does not reconnect; the public callers run EnsureConnectedAsync first.
        if (_session == null || !_session.IsConnected)
            return ConnectError();

        try
        {
            // The linked source ends the wait on either caller cancellation or the timeout; both
            // surface as the same timeout message below.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout ?? EvalTimeout);

            // returnByValue brings objects back as JSON values instead of remote handles,
            // awaitPromise waits for a returned promise to settle, and userGesture runs the script
            // as if triggered by user input.
            var cmd = new JsonObject
            {
                ["method"] = "Runtime.evaluate",
                ["params"] = new JsonObject
                {
                    ["expression"]        = expression,
                    ["returnByValue"]     = true,
                    ["awaitPromise"]      = true,
                    ["userGesture"]       = true,
                    ["generatePreview"]   = false,
                    ["includeCommandLineAPI"] = false
                }
            };

            var resp = await _session.SendCommandAsync(cmd, cts.Token);
            // A top-level error means CDP rejected the command itself; a thrown page-script error
            // arrives under exceptionDetails instead.
            if (resp?["error"] != null)
            {
                var errMsg = resp["error"]?["message"]?.GetValue<string>() ?? "CDP error";
                return new RpaActionResult(false, null, errMsg, LayerName);
            }

            var exDetail = resp?["result"]?["exceptionDetails"];
            if (exDetail != null)
            {
                var exText = exDetail["text"]?.GetValue<string>() ?? "JS exception";
                return new RpaActionResult(false, null, exText, LayerName);
            }

            // result.result is the evaluated object. A script returning null has type "object"
            // with a JSON null value, which makes value null below. That is how GetTextAsync
            // detects a missing element.
            var resultObj  = resp?["result"]?["result"];
            var resultType = resultObj?["type"]?.GetValue<string>();

            string? value;
            // Objects are re-serialised to JSON text so EvalResultAsync can parse {ok, err}. Strings
            // keep their text, booleans and numbers become their JSON text ("true"), and a value-less
            // result falls back to the description text.
            if (resultType == "undefined" || resultObj == null)
                value = null;
            else if (resultType == "object")
                value = resultObj["value"]?.ToJsonString();
            else
                value = resultObj["value"] is JsonValue v
                     ? (v.TryGetValue<string>(out var text) ? text : v.ToJsonString())
                     : resultObj["description"]?.GetValue<string>();

            return new RpaActionResult(true, value, null, LayerName);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation and the evaluation timeout both land here.
            return new RpaActionResult(false, null, "CDP eval 超时", LayerName);
        }
        catch (Exception ex)
        {
            Utils.Logger.Debug($"[RpaL2] EvalAsync 异常: {ex.Message}", "EvalAsync");
            return new RpaActionResult(false, null, ex.Message, LayerName);
        }
    }

    private async Task<bool> ElementExistsAsync(RpaSelector selector, CancellationToken ct)
    {
        var sel = SelectorExpression(selector);
        var js  = $"(function(){{ return !!({sel}); }})()";
        // Each check is capped at 3 seconds. An evaluation failure reads as absent, which
        // WaitForElementAsync counts as done when waiting for Invisible.
        var r   = await EvalAsync(js, TimeSpan.FromSeconds(3), ct);
        return r.Success && r.Value == "true";
    }

    /// <summary>将 SendKeys 格式键名转为 CDP key 名</summary>
    private static string MapKeyName(string key) =>
        key.ToLowerInvariant() switch
        {
            "enter" or "return" => "Enter",
            "escape" or "esc"   => "Escape",
            "tab"               => "Tab",
            "space"             => " ",
            "delete" or "del"   => "Delete",
            "back" or "backspace" => "Backspace",
            "up"                => "ArrowUp",
            "down"              => "ArrowDown",
            "left"              => "ArrowLeft",
            "right"             => "ArrowRight",
            "home"              => "Home",
            "end"               => "End",
            "pageup" or "pgup" => "PageUp",
            "pgdn" or "pagedown" => "PageDown",
            "f1"                => "F1",
            "f2"                => "F2",
            "f3"                => "F3",
            "f4"                => "F4",
            "f5"                => "F5",
            "f6"                => "F6",
            "f7"                => "F7",
            "f8"                => "F8",
            "f9"                => "F9",
            "f10"               => "F10",
            "f11"               => "F11",
            "f12"               => "F12",
            _ when key.Length == 1 => key.ToUpperInvariant(),
            _                   => key.ToLowerInvariant()
        };

    /// <summary>
    /// The layer name is written out because these helpers are static and cannot read LayerName.
    /// </summary>
    private static RpaActionResult ConnectError() =>
        new(false, null, "CDP 未连接，请先调用 ConnectAsync()", "cdp");

    private static RpaActionResult NotSupported(string op) =>
        new(false, null, $"CDP层不支持此操作: {op}", "cdp");

    // ─────────────────────────────────────────────────── IAsyncDisposable

    public async ValueTask DisposeAsync()
    {
        // Repeat calls return immediately. The session closes first, then the HTTP client and the
        // lock; after that, ConnectAsync can no longer take the lock.
        if (_disposed) return;
        _disposed = true;

        if (_session != null)
        {
            await _session.DisposeAsync();
            _session = null;
        }
        _httpClient.Dispose();
        _connectLock.Dispose();
    }

    // ─────────────────────────────────────────────────── 内部 CDP 会话

    /// <summary>
    /// CDP WebSocket 会话，支持并发发送命令（通过 id 匹配响应）
    /// </summary>
    private sealed class CdpSession : IAsyncDisposable
    {
        /// <summary>
        /// The URL is kept until ConnectAsync because ClientWebSocket opens only when asked to.
        /// </summary>
        private readonly string _wsUrl;
        private readonly ClientWebSocket _ws = new();
        /// <summary>
        /// Maps each command id to the completion its caller awaits. Entries leave when a reply
        /// arrives, the caller cancels, sending fails or the read loop ends.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonNode?>> _pending = new();
        private CancellationTokenSource _readCts = new();
        /// <summary>
        /// Incremented atomically, so concurrent senders get unique ids starting at 1.
        /// </summary>
        private int _idSeq;
        private Task? _readLoop;
        private bool _disposed;

        /// <summary>收到带 method 字段的异步通知时触发（CDP events）</summary>
        public event Action<JsonNode>? EventReceived;

        /// <summary>
        /// False after disposal even if the socket state is still reported as Open.
        /// </summary>
        public bool IsConnected => !_disposed && _ws.State == WebSocketState.Open;

        public CdpSession(string wsUrl) => _wsUrl = wsUrl;

        public async Task ConnectAsync(CancellationToken ct = default)
        {
            await _ws.ConnectAsync(new Uri(_wsUrl), ct);
            // The read loop gets the session's own token, not the connect token, so it outlives
            // this call and stops only on disposal, a close frame or an error.
            _readLoop = Task.Run(() => ReadLoopAsync(_readCts.Token));
        }

        public async Task<JsonNode?> SendCommandAsync(JsonObject command, CancellationToken ct = default)
        {
            if (_ws.State != WebSocketState.Open)
                throw new InvalidOperationException("CDP WebSocket 未连接");

            var id  = Interlocked.Increment(ref _idSeq);
            command["id"] = id;

            // RunContinuationsAsynchronously keeps the caller's continuation off the read-loop
            // thread, so completing a reply cannot stall receiving.
            var tcs = new TaskCompletionSource<JsonNode?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is registered before sending, so a reply that arrives quickly always finds
            // its id.
            _pending[id] = tcs;

            try
            {
                var json  = command.ToJsonString();
                var bytes = Encoding.UTF8.GetBytes(json);
                await _ws.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, endOfMessage: true, ct);

                // On cancellation, the entry is removed and its completion cancelled. If the reply
                // wins the race, TryRemove fails here and the result stands. A token that is
                // already cancelled runs this at once.
                using var reg = ct.Register(() =>
                {
                    if (_pending.TryRemove(id, out var t))
                        t.TrySetCanceled(ct);
                });

                // This await can also fault with InvalidOperationException when the read loop ends
                // before the reply arrives.
                return await tcs.Task;
            }
            catch
            {
                // Covers a failed send; the entry is removed so it cannot be completed later.
                _pending.TryRemove(id, out _);
                throw;
            }
        }

        private async Task ReadLoopAsync(CancellationToken ct)
        {
            // Messages longer than 64 KB arrive over several receives and are joined in the stream
            // until EndOfMessage.
            var buffer = new byte[65536];
            try
            {
                while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
                {
                    using var ms = new System.IO.MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                        // A close frame ends the loop; the finally block still fails every pending
                        // command.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            Utils.Logger.Debug("[RpaL2] CDP WS Close 帧已接收", "ReadLoopAsync");
                            return; // 注意：此处直接退出，finally 块仍会执行
                        }
                        ms.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    // Only complete messages are dispatched, one at a time, in the order they
                    // arrive.
                    DispatchMessage(ms.ToArray());
                }
            }
            catch (OperationCanceledException) { /* 正常取消 */ }
            catch (WebSocketException ex)
            {
                Utils.Logger.Debug($"[RpaL2] CDP ReadLoop WS 错误: {ex.Message}", "ReadLoopAsync");
            }
            catch (Exception ex)
            {
                Utils.Logger.Warning($"[RpaL2] CDP ReadLoop 异常: {ex.Message}", "ReadLoopAsync");
            }
            finally
            {
                // 关闭所有待处理请求
                foreach (var kv in _pending)
                    kv.Value.TrySetException(
                        new InvalidOperationException("CDP 连接已断开"));
                // The Try call skips any completion that a racing reply or cancellation has
                // already set. Clearing then drops all the entries.
                _pending.Clear();
            }
        }

        private void DispatchMessage(byte[] data)
        {
            try
            {
                // A message with an id is a command reply; any other message is an event. A reply
                // whose id is no longer pending, for example after a cancellation, is ignored.
                var node = JsonNode.Parse(data);
                if (node == null) return;

                var idNode = node["id"];
                if (idNode != null)
                {
                    // 命令响应
                    var id = idNode.GetValue<int>();
                    if (_pending.TryRemove(id, out var tcs))
                        tcs.TrySetResult(node);
                }
                else
                {
                    // 事件通知（无 id 字段）
                    try { EventReceived?.Invoke(node); }
                    catch (Exception ex2) { Utils.Logger.Debug($"[RpaL2] EventReceived handler 异常: {ex2.Message}", "DispatchMessage"); }
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON or a non-integer id is only logged. The matching command then
                // waits until it is cancelled or the read loop ends.
                Utils.Logger.Debug($"[RpaL2] DispatchMessage JSON 解析失败: {ex.Message}", "DispatchMessage");
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (_disposed) return;
            _disposed = true;

            // The read loop is cancelled and awaited first, so no receive is in flight when the
            // close handshake runs; the handshake is limited to 2 seconds.
            await _readCts.CancelAsync();

            // 等待读取任务结束
            try { if (_readLoop != null) await _readLoop; } catch { }

            if (_ws.State == WebSocketState.Open)
            {
                try
                {
                    using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "session dispose", cancel.Token);
                }
                catch { }
            }

            // The socket and the token source are disposed last, after the read loop has ended.
            _ws.Dispose();
            _readCts.Dispose();
        }
    }
}
