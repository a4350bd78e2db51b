/*
 * Drives a Firefox remote-debugging endpoint over a WebSocket, exchanging one JSON packet per
 * message in strict request-then-reply order. ConnectAsync opens the socket, discards the greeting
 * and asks the root actor for its tabs, keeping the first tab's console actor. EvaluateAsync sends
 * JavaScript to that actor and waits for the matching evaluationResult, and the page-HTML and
 * selector checks are built on it. All sends go through SendAndReceiveAsync, which takes the next
 * received message as the reply, and all receives go through ReceiveSingleMessageAsync.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

/// <summary>
/// Firefox Remote Debugging Protocol (RDP) 实现。
/// 通过 WebSocket 连接 Firefox 的调试端口。
/// 基于 Firefox RDP 协议规范实现基础操作。
/// </summary>
public sealed class FirefoxRdpProtocol : IBrowserProtocol
{
    private ClientWebSocket? _ws;
    private int _cmdId = 0;
    /// <summary>
    /// Console actor of the first listed tab. It stays null when listTabs returned no tabs or the
    /// first had none, and every evaluation then returns null.
    /// </summary>
    private string? _consoleActorId;
    /// <summary>
    /// Lets DisposeAsync close and dispose the socket only once.
    /// </summary>
    private bool _disposed;
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);

    public BrowserType BrowserType => BrowserType.Firefox;
    /// <summary>
    /// True only while the socket is Open; before ConnectAsync or after a close it is false, and
    /// requests return null.
    /// </summary>
    public bool IsConnected => _ws?.State == WebSocketState.Open;
    public int DebugPort { get; private set; }

    // ══════════════════════════════════════════════════════
    //  连接
    // ══════════════════════════════════════════════════════

    public async Task<bool> ConnectAsync(int port, string host = "localhost",
        CancellationToken ct = default)
    {
        // Stored before the attempt, so DebugPort holds the requested port even when connecting
        // fails.
        DebugPort = port;
        try
        {
            _ws = new ClientWebSocket();
            await _ws.ConnectAsync(new Uri($"ws://{host}:{port}/"), ct);
            // Firefox RDP 连接后先读到 Greeting 包（通常是 {"applicationType":"browser","traits":{...}}）
            // 必须先消费掉再进入请求-响应通信，否则后续请求会与 Greeting 混淆。
            await ReceiveSingleMessageAsync(ct);

            // 获取 consoleActor（用于执行 JS）
            var tabsResp = await SendAndReceiveAsync(new { to = "root", type = "listTabs" }, ct);
            // A null reply, from a send failure or a closed socket, fails the connection.
            if (tabsResp is null) return false;

            // Only the first tab is used, and ConnectAsync still returns true when no console
            // actor was found.
            if (tabsResp.Value.TryGetProperty("tabs", out var tabs) && tabs.GetArrayLength() > 0)
            {
                var firstTab = tabs[0];
                if (firstTab.TryGetProperty("consoleActor", out var consoleActor))
                    _consoleActorId = consoleActor.GetString();
            }

            RpaLogger.Info(RpaLogTag.Cdp, $"FirefoxRdpProtocol 已连接: port={port} console={_consoleActorId}");
            return true;
        }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.Cdp, "Firefox RDP 连接失败", ex);
            return false;
        }
    }

    public async Task DisconnectAsync()
    {
        // Only an open socket is closed; the socket object itself is disposed in DisposeAsync.
        if (_ws?.State == WebSocketState.Open)
        {
            try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
            catch { }
        }
    }

    // ══════════════════════════════════════════════════════
    //  基本操作
    // ══════════════════════════════════════════════════════

    public Task<string?> GetActiveTargetIdAsync(CancellationToken ct = default)
    {
        // Firefox RDP 使用 consoleActor 作为执行上下文
        return Task.FromResult(_consoleActorId);
    }

    public async Task<string> GetPageHtmlAsync(string? targetId = null, CancellationToken ct = default)
    {
        var result = await EvaluateAsync("document.documentElement.outerHTML", targetId, ct);
        // Gives an empty string when there is no console actor, no result, or a result that is not
        // a JSON string.
        return result?.ValueKind == JsonValueKind.String ? result.Value.GetString() ?? string.Empty : string.Empty;
    }

    public async Task<JsonElement?> EvaluateAsync(string expression, string? targetId = null,
        CancellationToken ct = default)
    {
        if (_consoleActorId is null) return null;
        var resp = await SendAndReceiveAsync(new
        {
            to = _consoleActorId,
            type = "evaluateJSAsync",
            text = expression,
            mapped = new { @await = true }
        }, ct);

        if (resp is null) return null;

        // The request is acknowledged first; the actual result arrives later as an evaluationResult packet.
        if (resp.Value.TryGetProperty("resultID", out var ackId))
        {
            try
            {
                var id = ackId.GetString();
                // Packets that are not the evaluationResult for this resultID are read and dropped
                // until the match arrives or the socket closes.
                do resp = await ReceiveSingleMessageAsync(ct);
                while (resp is not null && !(resp.Value.TryGetProperty("type", out var pt) && pt.GetString() == "evaluationResult"
                    && resp.Value.TryGetProperty("resultID", out var rid) && rid.GetString() == id));
            }
            catch (Exception ex)
            {
                RpaLogger.Error(RpaLogTag.Cdp, "Firefox RDP 通信失败", ex);
                return null;
            }
            if (resp is null) return null;
        }

        // An object result with a value field yields that field, and any other result is returned
        // as is. For example, {"result":{"value":42}} gives 42 and {"result":"abc"} gives "abc".
        if (resp.Value.TryGetProperty("result", out var result))
        {
            if (result.ValueKind == JsonValueKind.Object && result.TryGetProperty("value", out var value)) return value;
            return result;
        }
        return null;
    }

    public Task<bool> NavigateAsync(string url, string? targetId = null,
        CancellationToken ct = default)
    {
        // Firefox RDP 不直接支持 navigate
        RpaLogger.Debug(RpaLogTag.Cdp, "FirefoxRDP.NavigateAsync: 基础版不支持，返回 false");
        return Task.FromResult(false);
    }

    public async Task<string?> CaptureScreenshotBase64Async(
        string? targetId = null, bool fullPage = false, CancellationToken ct = default)
    {
        // Firefox RDP screenshot 需要通过 inspectorActor，此处使用简化 fallback
        var resp = await SendAndReceiveAsync(new
        {
            to = "root",
            type = "screenshot",
            fullPageSize = fullPage
        }, ct);

        if (resp is null) return null;
        if (resp.Value.TryGetProperty("value", out var val))
        {
            var dataUrl = val.GetString();
            // Strips a data-URL prefix: "data:image/png;base64,AAAA" becomes "AAAA", and a value
            // without a comma is returned unchanged.
            if (dataUrl != null && dataUrl.Contains(","))
                return dataUrl[(dataUrl.IndexOf(',') + 1)..];
            return dataUrl;
        }
        return null;
    }

    public Task<bool> WaitForSelectorAsync(string cssSelector, string? targetId = null,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // The selector is serialised as a JSON string literal, so quotes inside it cannot break
        // the script. The check is true only when the evaluation yields JSON true; a null result,
        // such as when there is no console actor, gives false.
        return EvaluateAsync($"!!document.querySelector({JsonSerializer.Serialize(cssSelector)})",
            targetId, ct).ContinueWith(t =>
            {
                var r = t.Result;
                return r.HasValue && r.Value.ValueKind == JsonValueKind.True;
            }, TaskContinuationOptions.ExecuteSynchronously);
    }

    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        if (!IsConnected) return false;
        // Any reply from the root actor counts as alive; a send or receive failure yields null and
        // so false.
        var resp = await SendAndReceiveAsync(new { to = "root", type = "listAddons" }, ct);
        return resp is not null;
    }

    // ══════════════════════════════════════════════════════
    //  内部通信
    // ══════════════════════════════════════════════════════

    private async Task<JsonElement?> SendAndReceiveAsync(object message, CancellationToken ct)
    {
        // Requests and replies are paired only by order: the next complete message is taken as the
        // answer. This is why ConnectAsync must consume the greeting first.
        if (!IsConnected || _ws is null) return null;
        try
        {
            var json = JsonSerializer.Serialize(message);
            var bytes = Encoding.UTF8.GetBytes(json);
            await _ws.SendAsync(bytes, WebSocketMessageType.Text, true, ct);
            return await ReceiveSingleMessageAsync(ct);
        }
        catch (Exception ex)
        {
            // Errors are logged and turned into null, so callers only see a missing reply.
            RpaLogger.Error(RpaLogTag.Cdp, "Firefox RDP 通信失败", ex);
            return null;
        }
    }

    /// <summary>
    /// 接收一条完整的 Firefox RDP JSON 报文。
    /// </summary>
    private async Task<JsonElement?> ReceiveSingleMessageAsync(CancellationToken ct)
    {
        if (_ws is null) return null;
        // One decoder reads all fragments, so a multi-byte UTF-8 character split across two 64 KB
        // reads is kept whole.
        var buf      = new byte[65536];
        var rawData  = new StringBuilder();
        var decoder  = Encoding.UTF8.GetDecoder();
        // Sized with GetMaxCharCount so that one full 64 KB read always decodes into this array.
        var chars    = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
        WebSocketReceiveResult result;
        do
        {
            result = await _ws.ReceiveAsync(buf, ct);
            rawData.Append(chars, 0, decoder.GetChars(buf, 0, result.Count, chars, 0, result.EndOfMessage));
        }
        while (!result.EndOfMessage);

        // A close frame yields null instead of a parsed packet.
        if (result.MessageType == WebSocketMessageType.Close) return null;

        using var doc = System.Text.Json.JsonDocument.Parse(rawData.ToString());
        // Cloned because the JsonDocument is disposed on return, and an uncloned element would
        // refer to its released buffer.
        return doc.RootElement.Clone();
    }

    public async ValueTask DisposeAsync()
    {
        // Makes repeated disposal a no-op.
        if (_disposed) return;
        _disposed = true;
        await DisconnectAsync();
        _ws?.Dispose();
    }
}
