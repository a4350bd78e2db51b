/*
 * Keeps one persistent WebSocket session with an airi server on behalf of the tray plugin and
 * turns the server's JSON messages into .NET events. ConnectAndRegisterAsync must run first. It
 * opens the socket, optionally authenticates, waits for module:authenticated, sends
 * module:announce and waits for module:announced, and only then starts three background loops:
 * receive/dispatch, periodic heartbeat ping, and a half-open watchdog. The loops share the socket,
 * a linked cancellation source and _lastMessageEpoch, which every received frame refreshes and the
 * watchdog reads. All outgoing frames go through SendRawAsync, whose semaphore allows only one
 * send at a time. DisconnectAsync or DisposeAsync cancels the loops and waits for them.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Connectors.Airi;

/// <summary>
/// 长连接 WebSocket 客户端，实现 airi module:announce 握手 + 持续事件推送。
/// </summary>
internal sealed class AiriWsClient : IAsyncDisposable
{
    /// <summary>
    /// Used only for the announce payload: property names are written in camel case and null
    /// properties are left out, so optional identity fields are not sent as explicit nulls.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition      = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The first 16 hex digits of a hyphen-free GUID. It is fixed for the lifetime of this object
    /// and is sent as the announce identity id.
    /// </summary>
    private readonly string      _instanceId = Guid.NewGuid().ToString("N")[..16];

    private readonly AiriConfig  _cfg;
    private readonly string      _pluginVersion;
    /// <summary>
    /// When this is null or empty, no Authorization header and no module:authenticate message are
    /// sent.
    /// </summary>
    private readonly string?     _token;

    /// <summary>
    /// Replaced on each ConnectAndRegisterAsync call; the previous socket is disposed first.
    /// </summary>
    private ClientWebSocket?     _ws;
    private Task?                _receiveTask;
    private Task?                _heartbeatTask;
    private Task?                _halfOpenWatchTask;
    /// <summary>
    /// Linked to the token passed to ConnectAndRegisterAsync, so cancelling the caller's token also
    /// stops all three loops.
    /// </summary>
    private CancellationTokenSource? _loopCts;

    /// <summary>
    /// Seconds without any received frame before the watchdog reports the connection as dead.
    /// </summary>
    private const int HalfOpenTimeoutSec = 60;

    /// <summary>
    /// Unix seconds of the last received frame. It is an int so it can be volatile and updated with
    /// Interlocked.Exchange from the receive paths while the watchdog reads it.
    /// </summary>
    private volatile int _lastMessageEpoch;

    private volatile bool        _disposed;
    /// <summary>
    /// Serializes sends, because ClientWebSocket allows only one send operation to be in progress
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    // 事件回调
    internal event Action<string>? TextDeltaReceived;       // output:gen-ai:chat:message
    internal event Action<string>? TextCompleteReceived;    // output:gen-ai:chat:complete（尾字段）
    internal event Action<string>? ExpressionReceived;      // avatar:expression
    internal event Action<string>? AnimationReceived;       // avatar:animation
    /// <summary>
    /// Receives the whole raw JSON message, not just its data field.
    /// </summary>
    internal event Action<string>? TaskStatusReceived;      // task:status:update
    internal event Action<string>? InputTextReceived;       // input:text（外部注入文字）
    /// <summary>
    /// Raised once per successful handshake, before the background loops start.
    /// </summary>
    internal event Action?         Registered;
    /// <summary>
    /// Raised by the receive loop on socket or unexpected errors, and by the watchdog on silence;
    /// the socket itself is not closed here.
    /// </summary>
    internal event Action<Exception>? ConnectionError;
    /// <summary>
    /// Raised only when the server sends a Close frame during the receive loop.
    /// </summary>
    internal event Action?            Disconnected;

    internal AiriWsClient(AiriConfig cfg, string pluginVersion, string? token = null)
    {
        _cfg           = cfg;
        _pluginVersion = pluginVersion;
        _token         = token;
        // Seeds the epoch so the watchdog does not see a huge elapsed time before the first frame
        // arrives.
        _lastMessageEpoch = GetEpochSec();
        Logger.Debug($"[AiriWsClient] 创建: wsUrl={cfg.ResolvedWsUrl} heartbeat={cfg.HeartbeatIntervalSec}s " +
                     $"hasToken={token != null} instanceId={_instanceId}");
    }

    // ── 连接 + 握手 ────────────────────────────────────────────────────────

    internal async Task ConnectAndRegisterAsync(CancellationToken ct)
    {
        // Sequence: connect under a ConnectTimeoutMs limit, send the optional authenticate
        // message, wait up to 10 s for module:authenticated, announce, wait up to 10 s for
        // module:announced, then start the loops. Any failing step throws, and no loop is started.
        if (_disposed) throw new ObjectDisposedException(nameof(AiriWsClient));

        var wsUri = BuildWsUri();
        Logger.Info($"[AiriWsClient] 正在连接 {wsUri} (version={_pluginVersion} hasToken={_token != null})…");

        _ws?.Dispose();
        _ws = new ClientWebSocket();
        // Protocol-level keep-alive every 20 s, separate from the application heartbeat messages
        // sent by HeartbeatLoopAsync.
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        if (!string.IsNullOrEmpty(_token))
        {
            _ws.Options.SetRequestHeader("Authorization", $"Bearer {_token}");
            Logger.Debug("[AiriWsClient] 已设置 Authorization: Bearer <token>");
        }

        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // For example, with ConnectTimeoutMs = 5000 a server that does not answer within 5 s
        // cancels connectCts, which is reported below as a TimeoutException.
        connectCts.CancelAfter(_cfg.ConnectTimeoutMs);
        try
        {
            await _ws.ConnectAsync(new Uri(wsUri), connectCts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter separates the connect timeout from cancellation by the caller; caller
            // cancellation still propagates as OperationCanceledException.
            throw new TimeoutException($"[AiriWsClient] 连接超时（{_cfg.ConnectTimeoutMs}ms）: {wsUri}");
        }
        catch (WebSocketException wsEx) when (
            wsEx.Message.Contains("401") || wsEx.Message.Contains("403") ||
            wsEx.Message.Contains("Unauthorized") || wsEx.Message.Contains("Forbidden"))
        {
            Logger.Warning($"[AiriWsClient] WS 握手 401/403: {wsEx.Message}");
            // Authentication rejection is recognised only by text in the exception message, so any
            // other handshake failure passes through as a plain WebSocketException.
            throw new WebSocketAuthException($"WS 连接被拒（认证失败）: {wsEx.Message}");
        }

        Logger.Info("[AiriWsClient] WebSocket 已连接，等待服务器 module:authenticated…");
        Logger.Debug($"[AiriWsClient] WS State={_ws.State}");

        // ── module:authenticate（有 token 时才发送） ──────────────────────────
        if (!string.IsNullOrEmpty(_token))
        {
            var authPayload = JsonSerializer.Serialize(new
            {
                type = "module:authenticate",
                data = new { token = _token }
            });
            Logger.Debug("[AiriWsClient] 发送 module:authenticate");
            // Sent before waiting, so the authenticated reply can answer it. Without a token, the
            // code still waits for module:authenticated and expects the server to send it
            // unprompted.
            await SendRawAsync(authPayload, ct);
        }

        using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Uses a separate 10 s budget from the connect timeout, still linked to the caller's
        // token.
        handshakeCts.CancelAfter(TimeSpan.FromSeconds(10));

        // ── 等待 module:authenticated ──────────────────────────────────────────
        if (!await WaitForMessageAsync("module:authenticated", handshakeCts.Token))
            throw new Exception("[AiriWsClient] 握手失败：等待 module:authenticated 超时");

        Logger.Info("[AiriWsClient] 收到 module:authenticated，发送 module:announce…");

        // ── module:announce ───────────────────────────────────────────────────
        var payload = BuildAnnouncePayload();
        Logger.Debug($"[AiriWsClient] module:announce payload: {payload}");
        await SendRawAsync(payload, ct);

        using var announceCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        announceCts.CancelAfter(TimeSpan.FromSeconds(10));

        // ── 等待 module:announced ────────────────────────────────────────────
        if (!await WaitForMessageAsync("module:announced", announceCts.Token, json => IsOwnAnnouncement(json)))
            throw new Exception("[AiriWsClient] 握手失败：等待 module:announced 超时");

        Logger.Info($"[AiriWsClient] 握手完成（module:announced），instanceId={_instanceId}");
        // Resets the silence clock at the end of the handshake so the watchdog measures from this
        // point.
        _lastMessageEpoch = GetEpochSec();
        Registered?.Invoke();

        // 启动三条后台循环
        _loopCts        = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Started with CancellationToken.None so Task.Run always schedules them; stopping relies
        // only on _loopCts.
        _receiveTask    = Task.Run(() => ReceiveLoopAsync(_loopCts.Token), CancellationToken.None);
        _heartbeatTask  = Task.Run(() => HeartbeatLoopAsync(_loopCts.Token), CancellationToken.None);
        _halfOpenWatchTask = Task.Run(() => HalfOpenWatchLoopAsync(_loopCts.Token), CancellationToken.None);
        Logger.Info("[AiriWsClient] 所有后台循环已启动");
    }

    // 等待指定类型的服务器消息（握手阶段使用）
    private async Task<bool> WaitForMessageAsync(
        string expectedType,
        CancellationToken ct,
        Func<string, bool>? validator = null)
    {
        // Reads frames directly from the socket until one has the expected type (and passes the
        // validator). Other types are logged and skipped, and a server error message throws. It
        // returns false on a Close frame or on cancellation.
        var buf = new byte[65536];
        try
        {
            while (!ct.IsCancellationRequested)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    // A message may arrive in several fragments; they are collected in ms until
                    // EndOfMessage is set. For example, a 100 KB message takes two reads into this
                    // 64 KB buffer.
                    result = await _ws!.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Logger.Warning("[AiriWsClient] 握手期间服务端关闭连接");
                        return false;
                    }
                    ms.Write(buf, 0, result.Count);
                } while (!result.EndOfMessage);

                var json = Encoding.UTF8.GetString(ms.ToArray());
                Logger.Debug($"[AiriWsClient] ← 握手帧: {json[..Math.Min(200, json.Length)]}");
                // Handshake frames also count as activity for the half-open watchdog.
                Interlocked.Exchange(ref _lastMessageEpoch, GetEpochSec());

                try
                {
                    using var doc = JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("type", out var t))
                    {
                        var recvType = t.GetString() ?? string.Empty;
                        if (recvType == expectedType)
                        {
                            // A matching type that fails the validator is skipped, and the loop
                            // keeps reading.
                            if (validator == null || validator(json))
                            {
                                Logger.Debug($"[AiriWsClient] 握手消息匹配: type={expectedType}");
                                return true;
                            }
                        }
                        else if (recvType == "error")
                        {
                            // 从 data.message 取服务器返回的真实错误描述
                            var errMsg = doc.RootElement.TryGetProperty("data", out var errData) &&
                                         errData.TryGetProperty("message", out var errMsgEl)
                                ? errMsgEl.GetString() : "unknown error";
                            Logger.Warning($"[AiriWsClient] 握手期间收到 error: {errMsg}");
                            // This exception is not caught by the JsonException or
                            // OperationCanceledException handlers, so it ends the handshake and
                            // reaches the caller of ConnectAndRegisterAsync.
                            throw new Exception($"airi 服务器拒绝连接: {errMsg}");
                        }
                        else
                        {
                            Logger.Debug($"[AiriWsClient] 握手期间忽略消息: type={recvType}");
                        }
                    }
                }
                catch (JsonException ex)
                {
                    // A frame that is not valid JSON is skipped, and waiting continues.
                    Logger.Warning($"[AiriWsClient] 握手帧 JSON 解析失败: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Both the timeout and caller cancellation end up here and are reported as false,
            // which the caller turns into a handshake exception.
            Logger.Warning($"[AiriWsClient] WaitForMessage 超时（期望 type={expectedType}）");
        }
        return false;
    }

    // ── 断开 ──────────────────────────────────────────────────────────────

    internal async Task DisconnectAsync()
    {
        // Stops the loops and closes the socket gracefully, but does not dispose it. Exceptions
        // from each loop task are swallowed so the remaining steps still run.
        Logger.Info("[AiriWsClient] 主动断开…");
        try { _loopCts?.Cancel(); } catch { }
        if (_receiveTask != null)  { try { await _receiveTask.ConfigureAwait(false);  } catch { } }
        if (_heartbeatTask != null){ try { await _heartbeatTask.ConfigureAwait(false);} catch { } }
        if (_halfOpenWatchTask != null) { try { await _halfOpenWatchTask.ConfigureAwait(false); } catch { } }

        // Only an open socket gets a close handshake; a socket that is already closed or aborted
        // is left as it is.
        if (_ws?.State == WebSocketState.Open)
        {
            try
            {
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "disconnect", CancellationToken.None);
                Logger.Debug("[AiriWsClient] WS 正常关闭握手完成");
            }
            catch (Exception ex)
            {
                Logger.Debug($"[AiriWsClient] WS 关闭异常（忽略）: {ex.Message}");
            }
        }
        Logger.Info("[AiriWsClient] 断开完成");
    }

    // ── 接收循环 ──────────────────────────────────────────────────────────

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Runs until cancellation, a Close frame, or the socket leaving the Open state. Each
        // complete message updates the activity time and is passed to DispatchMessage on this same
        // thread, so event handlers run on the receive loop and delay the next read.
        Logger.Debug("[AiriWsClient] ReceiveLoop 启动");
        // 128 KB per read. Larger messages are still assembled across several reads.
        var buf = new byte[131072]; // 128KB 缓冲
        try
        {
            while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Logger.Info($"[AiriWsClient] 服务端发起关闭握手 (Status={result.CloseStatus})");
                        // Returns right after raising Disconnected, without replying to the close;
                        // the finally block only logs.
                        Disconnected?.Invoke();
                        return;
                    }
                    ms.Write(buf, 0, result.Count);
                } while (!result.EndOfMessage);

                Interlocked.Exchange(ref _lastMessageEpoch, GetEpochSec());

                var json = Encoding.UTF8.GetString(ms.ToArray());
                Logger.Debug($"[AiriWsClient] ← 收到帧 len={json.Length}: {json[..Math.Min(150, json.Length)]}");
                DispatchMessage(json);
            }
            // Reached when the state check fails without an exception; in that case no event is
            // raised.
            Logger.Debug($"[AiriWsClient] ReceiveLoop 正常退出 WS.State={_ws?.State}");
        }
        catch (OperationCanceledException) { Logger.Debug("[AiriWsClient] ReceiveLoop 已取消"); }
        catch (WebSocketException wsEx)
        {
            Logger.Warning($"[AiriWsClient] ReceiveLoop WebSocket 异常: {wsEx.WebSocketErrorCode}: {wsEx.Message}");
            ConnectionError?.Invoke(wsEx);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[AiriWsClient] ReceiveLoop 意外错误: {ex.GetType().Name}: {ex.Message}");
            ConnectionError?.Invoke(ex);
        }
        finally { Logger.Debug("[AiriWsClient] ReceiveLoop 退出"); }
    }

    /// <summary>
    /// Routes one message by its type field to the matching event. Unknown, registry and configure
    /// types are only logged. Parse errors and errors in event handlers are caught and logged here,
    /// so one bad message never stops the receive loop.
    /// </summary>
    private void DispatchMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!root.TryGetProperty("type", out var typeEl))
            {
                Logger.Warning($"[AiriWsClient] 消息缺少 type 字段: {json[..Math.Min(80, json.Length)]}");
                return;
            }

            var msgType = typeEl.GetString() ?? string.Empty;
            // When data is missing, the default JsonElement has ValueKind Undefined, which every
            // case below checks before reading properties.
            var data    = root.TryGetProperty("data", out var d) ? d : default;

            switch (msgType)
            {
                // ── 心跳 ────────────────────────────────────────────────
                case "transport:connection:heartbeat":
                    if (data.ValueKind == JsonValueKind.Undefined) break;
                    if (data.TryGetProperty("kind", out var kind))
                    {
                        var k = kind.GetString() ?? string.Empty;
                        // A heartbeat whose kind equals this value is treated as a ping and
                        // answered; any other kind is logged as an acknowledgement.
                        if (k == "🏓")
                        {
                            Logger.Debug("[AiriWsClient] 收到心跳 Ping，回复 Pong");
                            // DispatchMessage is synchronous, so the pong is started on its own
                            // task without awaiting it; a failed send is only logged.
                            _ = Task.Run(async () =>
                            {
                                try { await SendHeartbeatPongAsync(CancellationToken.None); }
                                catch (Exception ex) { Logger.Debug($"[AiriWsClient] 心跳 Pong 发送失败: {ex.Message}"); }
                            });
                        }
                        else
                            Logger.Debug("[AiriWsClient] 收到心跳 Pong（ack）");
                    }
                    break;

                // ── 文本流式片段 ─────────────────────────────────────────
                case "output:gen-ai:chat:message":
                    string? deltaText = null;
                    if (data.ValueKind != JsonValueKind.Undefined)
                        if (data.TryGetProperty("message", out var deltaMsg))
                            if (deltaMsg.TryGetProperty("content", out var deltaContent))
                                deltaText = deltaContent.ValueKind == JsonValueKind.String
                                    ? deltaContent.GetString() : deltaContent.GetRawText();
                    // Empty or missing content raises no delta event.
                    if (!string.IsNullOrEmpty(deltaText))
                    {
                        Logger.Debug($"[AiriWsClient] output:gen-ai:chat:message len={deltaText.Length}");
                        TextDeltaReceived?.Invoke(deltaText);
                    }
                    break;

                // ── 流式生成完成时的尾字段（补充最后一个 token） ─────────
                case "output:gen-ai:chat:complete":
                    // Unlike the delta case, the complete event is always raised, with an empty
                    // string when data, message or content is missing.
                    var completeText = data.ValueKind != JsonValueKind.Undefined &&
                                       data.TryGetProperty("message", out var completeMsg) &&
                                       completeMsg.TryGetProperty("content", out var completeContent)
                        ? (completeContent.ValueKind == JsonValueKind.String
                            ? completeContent.GetString() ?? string.Empty
                            : completeContent.GetRawText())
                        : string.Empty;
                    Logger.Info($"[AiriWsClient] output:gen-ai:chat:complete len={completeText.Length}");
                    TextCompleteReceived?.Invoke(completeText);
                    break;

                // ── 外部文字注入（input:text） ───────────────────────────
                case "input:text":
                    string? inputText = null;
                    if (data.ValueKind != JsonValueKind.Undefined &&
                        data.TryGetProperty("text", out var inputTextEl))
                        inputText = inputTextEl.GetString();
                    if (!string.IsNullOrEmpty(inputText))
                    {
                        Logger.Debug($"[AiriWsClient] input:text len={inputText.Length}");
                        InputTextReceived?.Invoke(inputText);
                    }
                    break;

                // ── 表情 ─────────────────────────────────────────────
                case "avatar:expression":
                    string? expr = null;
                    if (data.ValueKind != JsonValueKind.Undefined &&
                        data.TryGetProperty("expression", out var exprEl))
                        expr = exprEl.GetString();
                    if (!string.IsNullOrEmpty(expr))
                    {
                        Logger.Debug($"[AiriWsClient] avatar:expression={expr}");
                        ExpressionReceived?.Invoke(expr);
                    }
                    break;

                // ── 动画 ─────────────────────────────────────────────
                case "avatar:animation":
                    string? anim = null;
                    if (data.ValueKind != JsonValueKind.Undefined &&
                        data.TryGetProperty("animation", out var animEl))
                        anim = animEl.GetString();
                    if (!string.IsNullOrEmpty(anim))
                    {
                        Logger.Debug($"[AiriWsClient] avatar:animation={anim}");
                        AnimationReceived?.Invoke(anim);
                    }
                    break;

                // ── task:status:update ─────
                case "task:status:update":
                    Logger.Debug("[AiriWsClient] task:status:update");
                    // Passes the full message JSON, so handlers parse the payload themselves.
                    TaskStatusReceived?.Invoke(json);
                    break;

                // ── announced / 注册表消息（由 WaitForMessage 处理，这里作为运行时兜底） ─
                case "module:announced":
                    Logger.Debug("[AiriWsClient] module:announced（运行时收到，忽略）");
                    break;

                case "module:de-announced":
                    Logger.Debug("[AiriWsClient] module:de-announced（其他模块下线）");
                    break;

                case "registry:modules:sync":
                    // Stays 0 when data or modules is missing or modules is not an array.
                    var models = 0;
                    if (data.ValueKind != JsonValueKind.Undefined &&
                        data.TryGetProperty("modules", out var modules) &&
                        modules.ValueKind == JsonValueKind.Array)
                        models = modules.GetArrayLength();
                    Logger.Info($"[AiriWsClient] registry:modules:sync: {models} 个模块在线");
                    break;

                case "registry:modules:health:healthy":
                case "registry:modules:health:unhealthy":
                    Logger.Debug($"[AiriWsClient] {msgType}（忽略）");
                    break;

                // ── 插件配置请求 ──────────────────────────────────────
                case "module:configure":
                case "ui:configure":
                    Logger.Debug($"[AiriWsClient] {msgType}（Phase 2 处理未启用，忽略）");
                    break;

                // ── 错误 ─────────────────────────────────────────────
                case "error":
                    var errMsg = data.ValueKind != JsonValueKind.Undefined &&
                                 data.TryGetProperty("message", out var errMsgEl)
                        ? errMsgEl.GetString() ?? "unknown error"
                        : "unknown error";
                    Logger.Warning($"[AiriWsClient] 服务器 error: {errMsg}");
                    break;

                default:
                    Logger.Debug($"[AiriWsClient] 忽略未知消息类型: type={msgType}");
                    break;
            }
        }
        catch (JsonException ex)
        {
            Logger.Warning($"[AiriWsClient] JSON 解析失败: {ex.Message}");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[AiriWsClient] DispatchMessage 异常: {ex.GetType().Name}: {ex.Message}");
        }
    }

    // ── 半开检测 watchdog ──────────────────────────────────────────────────

    private async Task HalfOpenWatchLoopAsync(CancellationToken ct)
    {
        // Checks every 10 s and raises ConnectionError once, then exits, when more than 60 s have
        // passed since the last frame. For example, with the last frame at t=1000 and a tick at
        // t=1061, elapsed is 61, so the check fires; real detection therefore happens 61–70 s
        // after the last frame.
        Logger.Debug($"[AiriWsClient] HalfOpenWatchLoop 启动（无帧超时={HalfOpenTimeoutSec}s）");
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(10));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Exits quietly when the socket is no longer open; the receive loop reports that
                // case.
                if (_ws?.State != WebSocketState.Open) break;
                var elapsed = GetEpochSec() - _lastMessageEpoch;
                if (elapsed > HalfOpenTimeoutSec)
                {
                    Logger.Warning($"[AiriWsClient] 半开检测触发：{elapsed}s 无帧（阈值={HalfOpenTimeoutSec}s）");
                    ConnectionError?.Invoke(new TimeoutException(
                        $"Airi WebSocket 半开超时（{elapsed}s 无帧）"));
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        finally { Logger.Debug("[AiriWsClient] HalfOpenWatchLoop 退出"); }
    }

    // ── 心跳发送循环 ───────────────────────────────────────────────────────

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        // Clamped to at least 5 s. For example, HeartbeatIntervalSec = 2 gives a 5 s interval, and
        // 30 stays 30 s.
        var interval = TimeSpan.FromSeconds(Math.Max(5, _cfg.HeartbeatIntervalSec));
        Logger.Debug($"[AiriWsClient] HeartbeatLoop 启动（间隔={interval.TotalSeconds}s）");
        using var timer = new PeriodicTimer(interval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (_ws?.State != WebSocketState.Open) break;
                try
                {
                    await SendHeartbeatPingAsync(ct);
                    Logger.Debug("[AiriWsClient] 心跳 Ping 已发送");
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex) { Logger.Warning($"[AiriWsClient] 心跳发送失败: {ex.GetType().Name}: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
        finally { Logger.Debug("[AiriWsClient] HeartbeatLoop 退出"); }
    }

    private Task SendHeartbeatPingAsync(CancellationToken ct)
    {
        // Hand-built JSON: doubled braces in the interpolated string produce literal braces, and
        // "at" is the current Unix time in milliseconds.
        var payload = (
            $"{{\"type\":\"transport:connection:heartbeat\"," +
            $"\"data\":{{\"kind\":\"\\uD83C\\uDFD3\",\"message\":\"\\uD83C\\uDFD3\",\"at\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}}}}}"
        );
        return SendRawAsync(payload, ct);
    }

    private Task SendHeartbeatPongAsync(CancellationToken ct)
    {
        // Same shape as the ping; only the kind and message values differ.
        var payload = (
            $"{{\"type\":\"transport:connection:heartbeat\"," +
            $"\"data\":{{\"kind\":\"\\uD83D\\uDC9B\",\"message\":\"\\uD83D\\uDC9B\",\"at\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}}}}}"
        );
        return SendRawAsync(payload, ct);
    }

    // ── 发送消息 ──────────────────────────────────────────────────────────

    internal async Task SendRawAsync(string json, CancellationToken ct)
    {
        // Checked before taking the lock, so sends before connect or after dispose fail fast
        // without waiting.
        if (_disposed) throw new ObjectDisposedException(nameof(AiriWsClient));
        if (_ws == null || _ws.State != WebSocketState.Open)
            throw new InvalidOperationException("[AiriWsClient] WebSocket 未连接，无法发送");

        var bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(json));
        // Waiting for the lock observes ct. A cancelled wait throws before the try block, so
        // Release is not called for a lock that was never taken.
        await _sendLock.WaitAsync(ct);
        try
        {
            // double-check 防止注销后 send
            if (_disposed) throw new ObjectDisposedException(nameof(AiriWsClient));
            await _ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally { _sendLock.Release(); }
    }

    // ── 构建 announce 报文 ────────────────────────────────────────────────

    private string BuildAnnouncePayload()
    {
        // 显式声明 chatbot 相关事件
        var possibleEvents = new[]
        {
            "output:gen-ai:chat:message",
            "output:gen-ai:chat:complete",
            "output:gen-ai:chat:tool-call",
            "input:text",
            "input:text:voice",
            "avatar:expression",
            "avatar:animation",
            "context:update",
            "ui:configure",
            "module:configure",
            // 其他 spark 协议透传
            "spark:notify",
            "spark:emit",
            "spark:command",
        };

        // Announces the plugin name from config, the per-instance id, the plugin id and version,
        // and the fixed list of event types this client declares.
        var payload = new AiriAnnouncePayload
        {
            Data = new AiriAnnounceData
            {
                Name           = _cfg.PluginName,
                PossibleEvents = possibleEvents,
                Identity       = new AiriModuleIdentity
                {
                    Id     = _instanceId,
                    Kind   = "plugin",
                    Plugin = new AiriPluginIdentity
                    {
                        Id      = _cfg.PluginId,
                        Version = _pluginVersion
                    }
                }
            }
        };

        return JsonSerializer.Serialize(payload, _jsonOpts);
    }

    /// <summary>
    /// Returns false only when the JSON has no data property. A data.name matching PluginName
    /// returns true, any other data also returns true, and a parse failure returns true.
    /// </summary>
    private bool IsOwnAnnouncement(string json)
    {
        // 优先用 data.name 匹配；否则宽松地把任何带 data 的 module:announced 都算自己
        // （握手阶段只有单连接，误匹配几乎不可能；运行时 module:announced 由 DispatchMessage 单独处理已忽略）
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("data", out var d2)) return false;

            // 优先按 name 匹配
            if (d2.TryGetProperty("name", out var nameEl) && nameEl.GetString() == _cfg.PluginName)
            {
                return true;
            }

            // 兜底：握手阶段宽松放过（只有自己的 announce 走这条，误杀风险极低）
            return true;
        }
        catch { return true; }
    }

    // ── URI 构建 ──────────────────────────────────────────────────────────

    private string BuildWsUri()
    {
        // token 已在 UpgradeRequest header（Authorization）携带，URI 保持原始地址不拼 query
        return _cfg.ResolvedWsUrl;
    }

    /// <summary>
    /// Masks the Unix seconds to the low 31 bits so the cast to int is never negative.
    /// </summary>
    private static int GetEpochSec()
        => (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() & 0x7FFFFFFF);

    // ── 释放 ──────────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set before anything else, so a second DisposeAsync call returns at once and pending or
        // later SendRawAsync calls throw ObjectDisposedException.
        _disposed = true;
        Logger.Debug("[AiriWsClient] DisposeAsync 开始…");
        try { _loopCts?.Cancel(); } catch { }
        if (_receiveTask != null)   { try { await _receiveTask.ConfigureAwait(false); }   catch { } }
        if (_heartbeatTask != null) { try { await _heartbeatTask.ConfigureAwait(false); } catch { } }
        if (_halfOpenWatchTask != null) { try { await _halfOpenWatchTask.ConfigureAwait(false); } catch { } }
        // The socket is disposed only after all loops have finished, so no loop still uses it; no
        // close handshake is sent here.
        _ws?.Dispose();
        _loopCts?.Dispose();
        // Disposed last, after the loops that send heartbeats have ended.
        _sendLock.Dispose();
        Logger.Debug("[AiriWsClient] DisposeAsync 完成");
    }
}
