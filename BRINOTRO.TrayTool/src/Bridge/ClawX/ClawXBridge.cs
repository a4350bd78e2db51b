using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.ClawX;

#region 数据模型（统一文件顶层定义，避免跨文件嵌套类型问题）

/// <summary>Bridge 状态变更参数</summary>
public class ClawXStatusChangedArgs : EventArgs
{
    /// <summary>
    /// Status before and after a change; SetStatus raises the event only when the two differ.
    /// </summary>
    public ClawXStatus OldStatus { get; set; }
    public ClawXStatus NewStatus { get; set; }
}

/// <summary>收到完整消息的事件参数</summary>
public class ChatMessageReceivedArgs : EventArgs
{
    public ClawXChatMessage Message { get; set; } = default!;
    /// <summary>
    /// Taken from params.sessionId; null when the notification carries none.
    /// </summary>
    public string? SessionId { get; set; }
}

/// <summary>收到流式消息块的事件参数</summary>
public class ChatMessageChunkArgs : EventArgs
{
    /// <summary>
    /// Empty when the chunk notification omits messageId; IsDone is false when done is absent.
    /// </summary>
    public string MessageId { get; set; } = string.Empty;
    public string Chunk { get; set; } = string.Empty;
    public bool IsDone { get; set; }
}

/// <summary>渠道状态变更事件参数</summary>
public class ChannelStatusChangedArgs : EventArgs
{
    /// <summary>
    /// Status is the raw string from the notification; ErrorMsg stays null when there is no error
    /// field.
    /// </summary>
    public string ChannelId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? ErrorMsg { get; set; }
}

/// <summary>发送聊天消息的选项</summary>
public class ChatSendOptions
{
    /// <summary>
    /// Stream defaults to true. The nullable members are added to the chat.send params only when
    /// set, but SessionId is always sent, as null if unset.
    /// </summary>
    public bool Stream { get; set; } = true;
    public string? SessionId { get; set; }
    public string? ModelOverride { get; set; }
    public double? Temperature { get; set; }
    public int? MaxTokens { get; set; }
    public string[]? EnabledTools { get; set; }
}

#endregion

/// <summary>
/// ClawX Bridge — 通过 WebSocket 与 ClawX Electron 的 bridge/plugin.ts 通信。
/// 单例模式，RunLoopAsync 自动重连。
/// </summary>
public sealed class ClawXBridge : IAsyncDisposable
{
    #region 单例

    /// <summary>
    /// Lazy initializes thread-safely by default, so concurrent first reads of Instance create a
    /// single bridge; the private constructor prevents other instances.
    /// </summary>
    private static readonly Lazy<ClawXBridge> _lazy = new(() => new ClawXBridge());
    public static ClawXBridge Instance => _lazy.Value;

    private ClawXBridge() { }

    #endregion

    #region 公共属性(8)

    /// <summary>Bridge 状态变更事件</summary>
    public event EventHandler<ClawXStatusChangedArgs>? OnStatusChanged;

    /// <summary>收到完整聊天消息</summary>
    public event EventHandler<ChatMessageReceivedArgs>? OnMessageReceived;

    /// <summary>收到流式消息块</summary>
    public event EventHandler<ChatMessageChunkArgs>? OnMessageChunk;

    /// <summary>渠道状态变更</summary>
    public event EventHandler<ChannelStatusChangedArgs>? OnChannelStatusChanged;

    /// <summary>是否已连接</summary>
    public bool IsConnected =>
        AppState.Instance.ClawXStatus == ClawXStatus.Connected ||
        AppState.Instance.ClawXStatus == ClawXStatus.BridgeConnected;

    /// <summary>启动 Bridge</summary>
    public Task StartAsync(int port = 18789, string? token = null)
    {
        // A second StartAsync while running is a no-op that keeps the first port and token. The
        // method returns before any connection exists, so callers watch OnStatusChanged.
        lock (_stateLock)
        {
            if (_started) return Task.CompletedTask;
            _started = true;
            _bridgePort = port;
            _token = token;
            // A fresh source per start, because StopAsync cancels and disposes the previous one.
            _runCts = new CancellationTokenSource();
        }

        // Fire-and-forget: the loop reports progress only through status changes and the log.
        _ = Task.Run(() => RunLoopAsync(_runCts.Token));
        Logger.Info($"[ClawXBridge] Bridge 启动，目标端口 {port}", nameof(StartAsync));
        return Task.CompletedTask;
    }

    /// <summary>停止 Bridge</summary>
    public async Task StopAsync()
    {
        CancellationTokenSource? cts;
        // Clearing _started under the lock lets a later StartAsync begin a new loop.
        lock (_stateLock)
        {
            cts = _runCts;
            _started = false;
            _runCts = null;
        }

        // Cancelling makes RunLoopAsync leave through its cancellation catch and set NotRunning.
        cts?.Cancel();
        try { cts?.Dispose(); } catch { /* ignore */ }

        if (_ws != null)
        {
            try
            {
                // A normal close frame lets the peer see an orderly shutdown; a failure here means
                // the socket is already gone.
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "stop",
                    CancellationToken.None);
            }
            catch { /* WS 已关闭时静默 */ }
            _ws.Dispose();
            _ws = null;
        }

        Logger.Info("[ClawXBridge] Bridge 已停止", nameof(StopAsync));
    }

    #endregion

    #region 连接生命周期

    /// <summary>主运行循环：断开后重连，连续失败超过最大重连次数后放弃</summary>
    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Indexes ReconnectDelaysMs and counts consecutive failures; it resets to 0 after a
        // successful handshake.
        int attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            SetStatus(ClawXStatus.Connecting);
            try
            {
                // A plain TCP probe first avoids WebSocket connect attempts while the bridge is
                // still starting.
                if (!await WaitForPortAsync(_bridgePort, MaxStartupWaitMs, ct))
                {
                    Logger.Warning($"[ClawXBridge] 端口 {_bridgePort} 等待超时，将重试", nameof(RunLoopAsync));
                    SetStatus(ClawXStatus.Reconnecting);
                    // The continue below skips the attempt++ and MaxReconnectAttempts check, so
                    // port waits repeat until cancelled, with attempt capped at the last delay
                    // index. Example: the third timeout in a row waits 4000 ms plus 0 to 999 ms
                    // jitter.
                    await DelayWithJitterAsync(ReconnectDelaysMs[Math.Min(attempt, ReconnectDelaysMs.Length - 1)], ct);
                    attempt = Math.Min(attempt + 1, ReconnectDelaysMs.Length - 1);
                    continue;
                }

                // A ClientWebSocket can connect only once, so each pass disposes the previous
                // socket and builds a new one.
                _ws?.Dispose();
                _ws = new ClientWebSocket();
                var uri = new Uri($"ws://127.0.0.1:{_bridgePort}");
                await _ws.ConnectAsync(uri, ct);
                Logger.Info($"[ClawXBridge] WS 已连接 {uri}", nameof(RunLoopAsync));

                // A rejected handshake ends the loop with status Error and no retry. _started
                // stays true, so StopAsync must run before StartAsync can start again.
                if (!await HandshakeAsync(_ws, ct))
                {
                    Logger.Error("[ClawXBridge] 握手鉴权失败", nameof(RunLoopAsync));
                    SetStatus(ClawXStatus.Error);
                    return;
                }

                SetStatus(ClawXStatus.Connected);
                attempt = 0;

                // Linked to ct and cancelled in finally once ReceiveLoopAsync returns, so each
                // heartbeat lives only as long as its connection.
                using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                _ = Task.Run(() => HeartbeatLoopAsync(heartbeatCts.Token), heartbeatCts.Token);
                // ReceiveLoopAsync returns on a close frame and throws on an aborted or failed
                // socket. Both paths fall through to the reconnect logic below.
                try { await ReceiveLoopAsync(_ws, ct); }
                finally { heartbeatCts.Cancel(); }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                Logger.Info("[ClawXBridge] 被取消，退出运行循环", nameof(RunLoopAsync));
                break;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[ClawXBridge] 连接异常: {ex.Message}", nameof(RunLoopAsync));
            }

            // 连接断开后重连
            attempt++;
            // Example: after the first drop attempt is 1 and the wait uses index 0, 1000 ms. The
            // fifth uses index 4, 16000 ms. A sixth consecutive failure exceeds
            // MaxReconnectAttempts and stops with Error.
            if (attempt > MaxReconnectAttempts)
            {
                Logger.Error("[ClawXBridge] 超过最大重连次数，放弃", nameof(RunLoopAsync));
                SetStatus(ClawXStatus.Error);
                return;
            }
            int delayIdx = Math.Min(attempt - 1, ReconnectDelaysMs.Length - 1);
            SetStatus(ClawXStatus.Reconnecting);
            Logger.Info($"[ClawXBridge] {ReconnectDelaysMs[delayIdx]}ms 后第 {attempt} 次重连...", nameof(RunLoopAsync));
            await DelayWithJitterAsync(ReconnectDelaysMs[delayIdx], ct);
        }

        // Reached only after ct is cancelled, through the loop condition or the break above.
        SetStatus(ClawXStatus.NotRunning);
    }

    /// <summary>发送握手，等待 Observer result.ok=true</summary>
    private async Task<bool> HandshakeAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Shares _rpcIdCounter with CallRpcAsync so handshake ids never collide with RPC ids.
        string connectId = $"brinotro-connect-{Interlocked.Increment(ref _rpcIdCounter)}";
        // Requests protocol version 3 exactly and the observer role with read scope. It sends the
        // start token, or an empty string when none was given.
        var connectReq = new
        {
            jsonrpc = "2.0",
            id = connectId,
            method = "connect",
            @params = new
            {
                minProtocol = 3,
                maxProtocol = 3,
                client = new
                {
                    id = "brinotro-traytool",
                    displayName = "BRINOTRO TrayTool",
                    version = "2.1.5.0",
                    platform = "win32",
                    mode = "companion"
                },
                auth = new { token = _token ?? string.Empty },
                caps = Array.Empty<string>(),
                role = "observer",
                scopes = new[] { "observer.read" }
            }
        };

        await SendJsonAsync(ws, connectReq, ct);

        // The reply must arrive within HealthCheckTimeoutMs, 5000 ms; a timeout reports failure
        // instead of throwing.
        using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        handshakeCts.CancelAfter(HealthCheckTimeoutMs);

        byte[]? responseBytes;
        try
        {
            // Read directly because ReceiveLoopAsync is not running yet; the first complete
            // message is taken as the reply without matching its id.
            responseBytes = await ReceiveOneMessageAsync(ws, handshakeCts.Token);
        }
        catch (OperationCanceledException)
        {
            return false;
        }

        // Null means the server sent a close frame instead of a reply.
        if (responseBytes == null) return false;

        try
        {
            var doc = JsonNode.Parse(responseBytes);
            var errorNode = doc?["error"];
            if (errorNode != null)
            {
                Logger.Error($"[ClawXBridge] 握手错误: {errorNode["message"]}", nameof(HandshakeAsync));
                return false;
            }

            // Only a boolean true at result.ok passes. A missing node gives null, and a
            // non-boolean value throws and is caught below.
            return doc?["result"]?["ok"]?.GetValue<bool>() == true;
        }
        catch (Exception ex)
        {
            Logger.Error($"[ClawXBridge] 握手响应解析失败: {ex.Message}", nameof(HandshakeAsync));
            return false;
        }
    }

    /// <summary>接收循环：解析所有消息并分发</summary>
    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Frames are appended to msgStream until EndOfMessage, so messages larger than the buffer
        // are reassembled; SetLength(0) reuses the stream for each message.
        var buffer = new byte[32 * 1024]; // 32KB 缓冲
        using var msgStream = new MemoryStream();

        while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            msgStream.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Logger.Info("[ClawXBridge] 收到 WS Close 帧", nameof(ReceiveLoopAsync));
                    return;
                }
                msgStream.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            byte[] rawBytes = msgStream.ToArray();
            try
            {
                // Dispatch errors are logged and the loop continues, so one malformed message
                // keeps the connection alive; receive errors still propagate to RunLoopAsync.
                DispatchMessage(rawBytes);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[ClawXBridge] 消息分发异常: {ex.Message}", nameof(ReceiveLoopAsync));
            }
        }
    }

    #endregion

    #region 消息分发

    /// <summary>
    /// A parse failure throws to ReceiveLoopAsync's catch. A message with an id and no method is a
    /// reply, and ToString turns string or numeric ids into comparable keys. A reply whose id is
    /// not pending, such as one arriving after its timeout, is dropped.
    /// </summary>
    private void DispatchMessage(byte[] rawBytes)
    {
        JsonNode? doc = JsonNode.Parse(rawBytes);
        if (doc == null) return;

        string? id = doc["id"]?.ToString();
        if (id != null && doc["method"] == null)
        {
            // RPC 响应
            if (_pending.TryRemove(id, out var tcs))
            {
                // An error object fails the waiting call with its message; a result that is not a
                // JSON object completes it with an empty object.
                if (doc["error"] != null)
                    tcs.TrySetException(new Exception(doc["error"]?["message"]?.ToString() ?? "RPC error"));
                else
                    tcs.TrySetResult(doc["result"] as JsonObject ?? new JsonObject());
            }
            return;
        }

        string? method = doc["method"]?.ToString();
        // Messages with neither a reply id nor a method name are ignored.
        if (string.IsNullOrEmpty(method)) return;

        JsonNode? p = doc["params"];

        switch (method)
        {
            case "gateway.status_changed":
                HandleGatewayStatusChanged(p);
                break;
            case "chat.message_received":
                HandleChatMessageReceived(p);
                break;
            case "chat.message_chunk":
                HandleChatMessageChunk(p);
                break;
            case "channel.status_changed":
                HandleChannelStatusChanged(p);
                break;
            default:
                Logger.Debug($"[ClawXBridge] 未处理的通知: {method}", nameof(DispatchMessage));
                break;
        }
    }

    private void HandleGatewayStatusChanged(JsonNode? p)
    {
        string state = p?["state"]?.ToString() ?? "unknown";
        Logger.Info($"[ClawXBridge] Gateway 状态变更: {state}", nameof(HandleGatewayStatusChanged));
        // Example: "running" sets Connected, while any unlisted state, including a missing one
        // read as "unknown", sets Connecting. The socket is untouched, but IsConnected follows the
        // new status.
        var newStatus = state switch
        {
            "running" => ClawXStatus.Connected,
            "reconnecting" => ClawXStatus.Reconnecting,
            "stopped" => ClawXStatus.NotRunning,
            "error" => ClawXStatus.Error,
            _ => ClawXStatus.Connecting
        };
        SetStatus(newStatus);
    }

    private void HandleChatMessageReceived(JsonNode? p)
    {
        if (p == null) return;
        try
        {
            // Unknown or missing roles become Assistant through ParseRole; missing content becomes
            // an empty string.
            var msg = new ClawXChatMessage
            {
                Role = ParseRole(p["role"]?.ToString()),
                Content = p["content"]?.ToString() ?? string.Empty
            };

            // Exceptions thrown by subscribers are caught here as well and logged as parse
            // failures.
            OnMessageReceived?.Invoke(this, new ChatMessageReceivedArgs
            {
                Message = msg,
                SessionId = p["sessionId"]?.ToString()
            });
        }
        catch (Exception ex)
        {
            Logger.Warning($"[ClawXBridge] chat.message_received 解析失败: {ex.Message}", nameof(HandleChatMessageReceived));
        }
    }

    private void HandleChatMessageChunk(JsonNode? p)
    {
        if (p == null) return;
        // done must be a JSON boolean if present; another type makes GetValue throw, which
        // ReceiveLoopAsync logs and skips.
        OnMessageChunk?.Invoke(this, new ChatMessageChunkArgs
        {
            MessageId = p["messageId"]?.ToString() ?? string.Empty,
            Chunk = p["content"]?.ToString() ?? string.Empty,
            IsDone = p["done"]?.GetValue<bool>() ?? false
        });
    }

    private void HandleChannelStatusChanged(JsonNode? p)
    {
        if (p == null) return;
        // Passes the fields through unchanged, with empty strings for a missing channelId or
        // status.
        OnChannelStatusChanged?.Invoke(this, new ChannelStatusChangedArgs
        {
            ChannelId = p["channelId"]?.ToString() ?? string.Empty,
            Status = p["status"]?.ToString() ?? string.Empty,
            ErrorMsg = p["error"]?.ToString()
        });
    }

    #endregion

    #region 心跳

    /// <summary>
    /// Sends system.health every 30 s and waits at most HealthCheckTimeoutMs for the reply.
    /// Task.Delay throws once ct is cancelled, ending the loop when RunLoopAsync tears the
    /// connection down.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(HealthCheckIntervalMs, ct);
            if (ct.IsCancellationRequested) break;
            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 5000 ms limit cancels the token passed to CallRpcAsync. Its linked source
                // then cancels the pending call, which throws OperationCanceledException.
                timeoutCts.CancelAfter(HealthCheckTimeoutMs);
                await CallRpcAsync("system.health", null, timeoutCts.Token);
                Logger.Debug("[ClawXBridge] 心跳 OK", nameof(HeartbeatLoopAsync));
            }
            catch (OperationCanceledException)
            {
                Logger.Warning("[ClawXBridge] 心跳超时，触发重连", nameof(HeartbeatLoopAsync));
                // Aborting makes the pending ReceiveAsync throw, so RunLoopAsync treats the silent
                // connection as dropped and reconnects.
                _ws?.Abort();
                break;
            }
            catch (Exception ex)
            {
                // Other failures, such as an error reply or a closed socket, are only logged; the
                // next tick tries again.
                Logger.Warning($"[ClawXBridge] 心跳失败: {ex.Message}", nameof(HeartbeatLoopAsync));
            }
        }
    }

    #endregion

    #region 公开 RPC 方法（6）

    /// <summary>查询 Gateway 健康状态</summary>
    public async Task<ClawXHealth?> GetHealthAsync(CancellationToken ct = default)
    {
        try
        {
            JsonObject result = await CallRpcAsync("system.health", null, ct);
            // IsAlive is true whenever a reply arrives. A non-integer uptime or connectedChannels
            // throws and yields null like any other failure.
            return new ClawXHealth(
                IsAlive: true,
                Version: result["version"]?.ToString() ?? "unknown",
                UptimeSeconds: result["uptime"]?.GetValue<int>() ?? 0,
                ConnectedChannels: result["connectedChannels"]?.GetValue<int>() ?? 0,
                OcGatewayStatus: result["ocStatus"]?.ToString() ?? "unknown"
            );
        }
        catch (Exception ex)
        {
            Logger.Warning($"[ClawXBridge] GetHealth 失败: {ex.Message}", nameof(GetHealthAsync));
            return null;
        }
    }

    /// <summary>查询所有渠道列表</summary>
    public async Task<List<ClawXChannel>> GetChannelsAsync(CancellationToken ct = default)
    {
        try
        {
            JsonObject result = await CallRpcAsync("channels.list", null, ct);
            // AsArray throws if channels is not an array, and the catch turns that into an empty
            // list; null entries produce channels with empty fields.
            JsonArray? channels = result["channels"]?.AsArray();
            if (channels == null) return new List<ClawXChannel>();
            return channels.Select(n => new ClawXChannel(
                Id: n?["id"]?.ToString() ?? string.Empty,
                Type: n?["type"]?.ToString() ?? string.Empty,
                Name: n?["name"]?.ToString() ?? string.Empty,
                Status: n?["status"]?.ToString() ?? string.Empty,
                ErrorMessage: n?["error"]?.ToString() ?? string.Empty
            )).ToList();
        }
        catch (Exception ex)
        {
            Logger.Warning($"[ClawXBridge] GetChannels 失败: {ex.Message}", nameof(GetChannelsAsync));
            return new List<ClawXChannel>();
        }
    }

    /// <summary>发送聊天消息</summary>
    public async Task<bool> SendChatAsync(string text, ChatSendOptions? options = null,
        CancellationToken ct = default)
    {
        // IsConnected reads AppState, so a gateway status notification can block sending even
        // while the socket is open.
        if (!IsConnected) { Logger.Warning("[ClawXBridge] 未连接，无法发送消息", nameof(SendChatAsync)); return false; }
        try
        {
            // sessionId is always included, serialized as null when unset; the later keys are
            // added only when their option is set.
            var reqParams = new Dictionary<string, object?>
            {
                ["content"] = text,
                ["stream"] = options?.Stream ?? true,
                ["sessionId"] = options?.SessionId,
            };
            if (options?.ModelOverride != null) reqParams["model"] = options.ModelOverride;
            if (options?.Temperature != null) reqParams["temperature"] = options.Temperature;
            if (options?.MaxTokens != null) reqParams["maxTokens"] = options.MaxTokens;
            if (options?.EnabledTools != null) reqParams["tools"] = options.EnabledTools;

            // The reply body is ignored; true only means the call finished without an error or
            // timeout.
            await CallRpcAsync("chat.send", reqParams, ct);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Error($"[ClawXBridge] SendChat 失败: {ex.Message}", nameof(SendChatAsync));
            return false;
        }
    }

    /// <summary>控制 ClawX 页面导航</summary>
    public async Task NavigateAsync(string page, Dictionary<string, object>? navParams = null,
        CancellationToken ct = default)
    {
        // Sent as a notification without an id, so no reply is awaited. When the socket is not
        // open the call returns without sending.
        if (_ws?.State != WebSocketState.Open) return;
        var req = new
        {
            jsonrpc = "2.0",
            method = "navigate",
            @params = new { page, @params = navParams ?? new Dictionary<string, object>(), replace = true }
        };
        await SendJsonAsync(_ws, req, ct);
        Logger.Debug($"[ClawXBridge] 深链接导航: {page}", nameof(NavigateAsync));
    }

    /// <summary>下发配置变更到 ClawX</summary>
    public async Task<bool> UpdateConfigAsync(string key, object value, CancellationToken ct = default)
    {
        try
        {
            // The single key-value pair becomes the whole params object, e.g. key "theme" gives
            // {"theme": value}.
            await CallRpcAsync("system.updateConfig", new Dictionary<string, object?> { [key] = value }, ct);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[ClawXBridge] UpdateConfig({key}) 失败: {ex.Message}", nameof(UpdateConfigAsync));
            return false;
        }
    }

    /// <summary>执行 RPA 步骤（IRpaEngine.ExecuteStepAsync 委托实现）</summary>
    public async Task<JsonObject> ExecuteRpaStepAsync(string stepType, string strategy,
        Dictionary<string, string> parameters, CancellationToken ct = default)
    {
        // Unlike the other public calls, errors, timeouts and a closed socket throw to the caller
        // instead of being logged.
        return await CallRpcAsync("rpa.executeStep", new { stepType, strategy, parameters }, ct);
    }

    #endregion

    #region 消息收发（WS 工具方法）

    private async Task<JsonObject> CallRpcAsync(string method, object? @params, CancellationToken ct)
    {
        // Throws before anything is registered or sent when the socket is not open.
        if (_ws?.State != WebSocketState.Open)
            throw new InvalidOperationException("WebSocket 未连接");

        string id = $"rpc-{Interlocked.Increment(ref _rpcIdCounter)}";
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending so a fast reply finds its waiter.
        // RunContinuationsAsynchronously keeps the caller's continuation off the receive loop
        // thread that completes it.
        _pending[id] = tcs;

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(RpcTimeoutMs);
        // Fires after RpcTimeoutMs, 30000 ms, or when the caller's token cancels. The entry is
        // removed so a late reply is dropped, and the await below throws TaskCanceledException.
        timeoutCts.Token.Register(() => { _pending.TryRemove(id, out _); tcs.TrySetCanceled(); });

        var req = new { jsonrpc = "2.0", id, method, @params };
        await SendJsonAsync(_ws, req, ct);

        return await tcs.Task;
    }

    private static async Task SendJsonAsync(ClientWebSocket ws, object payload, CancellationToken ct)
    {
        // Anonymous types serialize with their member names, so @params goes out as params.
        string json = JsonSerializer.Serialize(payload);
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
    }

    private static async Task<byte[]?> ReceiveOneMessageAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Used only for the handshake; returns null on a close frame.
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return ms.ToArray();
    }

    #endregion

    #region 辅助方法

    /// <summary>
    /// Raises OnStatusChanged synchronously on the calling thread, which may be the run loop or the
    /// receive loop.
    /// </summary>
    private void SetStatus(ClawXStatus newStatus)
    {
        var old = AppState.Instance.ClawXStatus;
        if (old == newStatus) return;
        AppState.Instance.ClawXStatus = newStatus;
        OnStatusChanged?.Invoke(this, new ClawXStatusChangedArgs { OldStatus = old, NewStatus = newStatus });
    }

    /// <summary>
    /// Probes every StartupProbeIntervalMs, 500 ms, until the deadline. Each probe can take up to
    /// 300 ms, so a 15000 ms wait makes roughly 19 to 30 probes.
    /// </summary>
    private static async Task<bool> WaitForPortAsync(int port, int maxWaitMs, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(maxWaitMs);
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            if (await IsTcpOpenAsync(port)) return true;
            await Task.Delay(StartupProbeIntervalMs, ct);
        }
        return false;
    }

    private static async Task<bool> IsTcpOpenAsync(int port)
    {
        try
        {
            using var tcp = new TcpClient();
            // Each probe gives up after 300 ms; refused and timed-out connects both count as
            // closed.
            using var cts = new CancellationTokenSource(300);
            await tcp.ConnectAsync("127.0.0.1", port, cts.Token);
            return true;
        }
        catch { return false; }
    }

    /// <summary>抖动等待：基础时长加上 0~25% 的随机附加时长</summary>
    private static async Task DelayWithJitterAsync(int baseMs, CancellationToken ct)
    {
        // Random.Next's upper bound is exclusive: for 4000 ms the jitter is 0 to 999 ms. A baseMs
        // under 4 gives an upper bound of 0, and Next(0, 0) returns 0.
        int jitter = Random.Shared.Next(0, baseMs / 4);
        await Task.Delay(baseMs + jitter, ct);
    }

    /// <summary>
    /// Null and unrecognized roles fall back to Assistant.
    /// </summary>
    private static ChatRole ParseRole(string? role) => role switch
    {
        "user" => ChatRole.User,
        "assistant" => ChatRole.Assistant,
        "system" => ChatRole.System,
        "tool" => ChatRole.Tool,
        _ => ChatRole.Assistant
    };

    #endregion

    #region IDisposable

    public async ValueTask DisposeAsync()
    {
        // Cancels the run loop and closes the socket through StopAsync.
        await StopAsync();
        _ws?.Dispose();
    }

    #endregion


    #region 字段

    /// <summary>
    /// Per-call limit in CallRpcAsync; the heartbeat imposes a shorter one on top.
    /// </summary>
    private const int RpcTimeoutMs = 30000;
    private const int HealthCheckIntervalMs = 30000;
    /// <summary>
    /// Also bounds the wait for the handshake reply.
    /// </summary>
    private const int HealthCheckTimeoutMs = 5000;
    private const int MaxStartupWaitMs = 15000;
    private const int StartupProbeIntervalMs = 500;
    /// <summary>
    /// Checked only on RunLoopAsync's exception and disconnect path, not on port-wait timeouts.
    /// </summary>
    private const int MaxReconnectAttempts = 5;

    private ClientWebSocket? _ws;
    private CancellationTokenSource? _runCts;
    private string? _token;
    private bool _started;
    /// <summary>
    /// Incremented with Interlocked because RPC calls can start from several threads.
    /// </summary>
    private int _rpcIdCounter;

    /// <summary>
    /// Base delays double from 1000 to 16000 ms; they are indexed by attempt and clamped to the
    /// last entry.
    /// </summary>
    private static readonly int[] ReconnectDelaysMs = { 1000, 2000, 4000, 8000, 16000 }; private int _bridgePort = 18789; private readonly object _stateLock = new();
    /// <summary>
    /// Maps request ids to waiting callers. It is concurrent because callers add entries while the
    /// receive loop and timeout callbacks remove them.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _pending = new();

    #endregion
}
