/*
 * Drives one Chromium page over the DevTools protocol. ConnectAsync reads the /json target list
 * over HTTP, opens a WebSocket to the first page target and starts a background receive loop. Each
 * command gets a fresh integer id and a waiter in _pending; ReceiveLoopAsync completes that waiter
 * when a reply with the same id arrives, and SendCommandAsync awaits it under a timeout. The page
 * operations (evaluate, navigate, screenshot, selector wait, ping) build CDP params and pick
 * fields out of the reply. ConnectAsync must succeed first, since until then every command returns
 * null.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

/// <summary>
/// Chromium CDP 浏览器协议实现（L2 核心）
/// 基于 Chrome DevTools Protocol + localhost:端口 + WebSocket
/// </summary>
public sealed class ChromiumCdpProtocol : IBrowserProtocol, IAsyncDisposable
{
    public BrowserType BrowserType { get; private set; } = BrowserType.Chrome;

    /// <summary>
    /// The 5-second timeout only bounds the /json target-list request; WebSocket traffic does not
    /// go through this client.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private ClientWebSocket? _ws;
    /// <summary>
    /// Last issued command id, advanced with Interlocked.Increment so concurrent callers never
    /// share an id; the first command gets 1.
    /// </summary>
    private int _cmdId;
    /// <summary>
    /// Maps a command id to the waiter for its reply. SendCommandAsync adds the entry; the receive
    /// loop removes it when the reply arrives, or SendCommandAsync removes it on failure or
    /// timeout.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement?>> _pending = new();
    private CancellationTokenSource _recvCts = new();
    private string? _wsUrl;
    private string? _activeTargetId;
    private Task? _receiveLoop;

    // CDP 命令默认超时
    private static readonly TimeSpan DefaultCmdTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan NavTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// True only while the socket is Open; before ConnectAsync or after a close or abort it is
    /// false, and commands return null at once.
    /// </summary>
    public bool IsConnected => _ws?.State == WebSocketState.Open;

    public int DebugPort { get; private set; }

    public async Task<bool> ConnectAsync(int port, string host = "localhost", CancellationToken ct = default)
    {
        DebugPort = port;
        try
        {
            // 1. 从 CDP HTTP 端获取可调试目标列表
            var targetsUrl = $"http://{host}:{port}/json";
            // Any failure here or below lands in the catch and makes ConnectAsync return false: a
            // refused port, the HTTP timeout, bad JSON or a root that is not an array.
            var body = await _http.GetStringAsync(targetsUrl, ct);
            using var doc = JsonDocument.Parse(body);
            string? wsUrl = null;
            string? targetId = null;

            // Takes the first entry whose type is "page" and that has a webSocketDebuggerUrl;
            // other target types are skipped, and targetId stays null if that entry has no id.
            foreach (var t in doc.RootElement.EnumerateArray())
            {
                if (t.TryGetProperty("type", out var typeEl) && typeEl.GetString() == "page")
                {
                    if (t.TryGetProperty("webSocketDebuggerUrl", out var wsEl))
                    {
                        wsUrl = wsEl.GetString();
                        if (t.TryGetProperty("id", out var idEl)) targetId = idEl.GetString();
                        break;
                    }
                }
            }

            // With no attachable page target, no socket is opened and the earlier connection
            // fields are left unchanged.
            if (wsUrl == null) return false;

            _wsUrl = wsUrl;
            _activeTargetId = targetId;

            // 2. 建立 WebSocket 连接
            _ws = new ClientWebSocket();
            await _ws.ConnectAsync(new Uri(wsUrl), ct);

            // 3. 启动接收循环
            _recvCts = new CancellationTokenSource();
            _receiveLoop = Task.Run(() => ReceiveLoopAsync(_recvCts.Token), _recvCts.Token);

            RpaLogger.Info(RpaLogTag.Cdp, $"ChromiumCdpProtocol 已连接: port={port} targetId={targetId}");
            return true;
        }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.Cdp, "CDP 连接失败", ex);
            return false;
        }
    }

    public async Task DisconnectAsync()
    {
        // Cancelling first makes the receive loop exit, which completes every pending command with
        // null instead of leaving callers to wait out their timeouts.
        _recvCts.Cancel();
        if (_ws != null && _ws.State == WebSocketState.Open)
        {
            try
            {
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            }
            catch { }
        }
    }

    public Task<string?> GetActiveTargetIdAsync(CancellationToken ct = default)
        => Task.FromResult(_activeTargetId);

    public async Task<string> GetPageHtmlAsync(string? targetId = null, CancellationToken ct = default)
    {
        var result = await EvaluateAsync("document.documentElement.outerHTML", targetId, ct);
        // A null, number or object result, or no value at all, becomes an empty string.
        return result?.ValueKind == JsonValueKind.String
            ? result.Value.GetString() ?? string.Empty
            : string.Empty;
    }

    public Task<JsonElement?> EvaluateAsync(string expression, string? targetId = null, CancellationToken ct = default)
        => EvaluateCoreAsync(expression, null, ct);

    private async Task<JsonElement?> EvaluateCoreAsync(string expression, TimeSpan? timeout, CancellationToken ct)
    {
        // returnByValue makes Chromium serialise the result to JSON instead of returning an object
        // handle, and awaitPromise makes it wait for a returned Promise to settle. The reply has
        // the shape {id, result: {result: {value}}}, hence the double "result" lookup; an
        // undefined result has no value field and yields null.
        var result = await SendCommandAsync("Runtime.evaluate",
            new { expression, returnByValue = true, awaitPromise = true },
            ct, timeout);
        if (result is null) return null;
        if (result.Value.TryGetProperty("result", out var outerEl) &&
            outerEl.TryGetProperty("result", out var resEl) &&
            resEl.TryGetProperty("value", out var valEl))
            return valEl;
        return null;
    }

    public async Task<bool> NavigateAsync(string url, string? targetId = null, CancellationToken ct = default)
    {
        using var navCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        navCts.CancelAfter(NavTimeout);
        // Returns true once any reply with the matching id arrives; a null from SendCommandAsync
        // (not connected, send failure, timeout or cancellation) gives false.
        var result = await SendCommandAsync("Page.navigate", new { url }, navCts.Token);
        return result != null;
    }

    public async Task<string?> CaptureScreenshotBase64Async(string? targetId = null, bool fullPage = false, CancellationToken ct = default)
    {
        var result = await SendCommandAsync("Page.captureScreenshot",
            new { format = "png", fromSurface = true, captureBeyondViewport = fullPage },
            ct);
        if (result is null) return null;
        // The PNG comes back as base64 under result.data; captureBeyondViewport set from fullPage
        // asks Chromium to include content outside the viewport.
        if (result.Value.TryGetProperty("result", out var resEl) &&
            resEl.TryGetProperty("data", out var dataEl))
            return dataEl.GetString();
        return null;
    }

    public async Task<bool> WaitForSelectorAsync(string cssSelector, string? targetId = null, TimeSpan? timeout = default, CancellationToken ct = default)
    {
        // When no timeout is given, the wait is 10 seconds.
        var deadline = timeout.HasValue ? DateTime.UtcNow + timeout.Value : DateTime.UtcNow + TimeSpan.FromSeconds(10);
        // Serialising the selector yields a quoted, escaped JSON string that is also a valid
        // JavaScript string literal, so quotes or backslashes in the selector cannot break the
        // script.
        var selectorJson = JsonSerializer.Serialize(cssSelector);
        // 用 MutationObserver + Promise 在 DOM 中等待
        var script =
            "new Promise((resolve) => {" +
            "const el = document.querySelector(" + selectorJson + ");" +
            "if (el) { resolve(true); return; }" +
            "const obs = new MutationObserver(() => { if (document.querySelector(" + selectorJson + ")) { obs.disconnect(); resolve(true); } });" +
            "obs.observe(document.body, { childList: true, subtree: true });" +
            $"setTimeout(() => {{ obs.disconnect(); resolve(false); }}, {(int)(deadline - DateTime.UtcNow).TotalMilliseconds});" +
            "})";
        // The reply timeout is the remaining wait plus the 8-second default, so the page timer
        // resolves false before the CDP wait expires. For example, a 3 s timeout gives a 3000 ms
        // page timer and about an 11 s reply wait. The result is true only when the Promise
        // resolved with JSON true.
        var result = await EvaluateCoreAsync(script, deadline - DateTime.UtcNow + DefaultCmdTimeout, ct);
        return result.HasValue && result.Value.ValueKind == JsonValueKind.True;
    }

    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        if (!IsConnected) return false;
        try
        {
            // Browser.getVersion needs no page state, which makes it a cheap round trip; any reply
            // counts as alive.
            var result = await SendCommandAsync("Browser.getVersion", null, ct);
            return result != null;
        }
        catch { return false; }
    }

    // ─── 内部实现 ───

    private async Task<JsonElement?> SendCommandAsync(string method, object? @params, CancellationToken ct, TimeSpan? timeout = null)
    {
        if (!IsConnected || _ws == null) return null;
        var id = Interlocked.Increment(ref _cmdId);
        // Continuations run asynchronously, so completing the waiter from the receive loop does
        // not run caller code on the loop and stall it from reading further messages.
        var tcs = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before sending, so a reply that arrives before SendAsync
        // returns still finds it.
        _pending[id] = tcs;
        try
        {
            // CDP expects a params object, so a null argument is sent as an empty object.
            var payload = new { id, method, @params = @params ?? new { } };
            var json = JsonSerializer.Serialize(payload);
            var bytes = Encoding.UTF8.GetBytes(json);
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);

            // 用内置超时，避免无限挂起
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Every command waits at most 8 seconds for its reply, unless the caller passes a
            // longer timeout, or less if the caller's token fires first.
            timeoutCts.CancelAfter(timeout ?? DefaultCmdTimeout);
            return await tcs.Task.WaitAsync(timeoutCts.Token);
        }
        catch (Exception ex)
        {
            // On timeout or failure the entry is removed, so a late reply for this id is dropped
            // by the receive loop. A cancellation, including the built-in timeout, returns null
            // without logging.
            _pending.TryRemove(id, out _);
            if (ex is not OperationCanceledException)
                RpaLogger.Error(RpaLogTag.Cdp, "CDP 命令失败: " + method, ex);
            return null;
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // A message larger than 64 KiB arrives over several reads and is joined in sb until
        // EndOfMessage.
        var buffer = new byte[65536];
        var sb = new StringBuilder();
        // The decoder keeps a partial multi-byte UTF-8 sequence between reads, so a character
        // split across two chunks still decodes correctly; passing EndOfMessage as the flush flag
        // resets it at each message end.
        var decoder = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

        while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
        {
            try
            {
                sb.Clear();
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    var charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                    sb.Append(chars, 0, charCount);
                }
                while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Close)
                    break;

                // 解析响应
                using var doc = JsonDocument.Parse(sb.ToString());
                // Only command replies carry an integer id. CDP event notifications have none and
                // are ignored, and a reply whose id was already removed after a timeout is
                // dropped.
                if (doc.RootElement.TryGetProperty("id", out var idEl) && idEl.TryGetInt32(out var cmdId))
                {
                    // The element is cloned because the JsonDocument is disposed at the end of
                    // this iteration, which would make its elements invalid.
                    if (_pending.TryRemove(cmdId, out var tcs))
                        tcs.TrySetResult(doc.RootElement.Clone());
                }
            }
            catch (OperationCanceledException) { break; }
            catch { break; }
        }

        // 接收循环退出时，清空所有 pending 命令（防止挂起死锁）
        foreach (var kv in _pending.Values)
            kv.TrySetResult(null);
        _pending.Clear();
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated disposal does nothing.
        if (_disposed) return;
        _disposed = true;
        await DisconnectAsync();
        _recvCts.Cancel();
        _ws?.Dispose();
        _http.Dispose();
        _recvCts.Dispose();
    }

    private bool _disposed;
}
