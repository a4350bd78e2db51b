/*
 * Accepts WebSocket connections on an HttpListener under /branch on the given port. The first
 * message must be a branch.hello naming an instance that OcBranchManager knows, and it is
 * HMAC-checked when that session has a shared secret. The connection and every later message are
 * then handed to the manager. StartAsync launches an accept loop that runs each connection on its
 * own task, tracked in _connTasks so StopAsync can wait for them for a bounded time.
 * _RecvMessageAsync returns null on close, error, oversize or non-object JSON, and a null ends the
 * connection's loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// 监听 BranchService 插件主动连入的 WebSocket 连接（上报模式核心）
///
/// 每个 oc 实例上的 SpryClawBranch 插件会主动连 WS_BRANCH_URL
/// 这里维护一个 HttpListener，等待这些连接
/// 收到连接后：
///   1. 校验 _sig（HMAC，有 shared_secret 时）
///   2. 读首条消息：branch.hello（必须）
///   3. 提取 instance_id，找到对应 BranchSession
///   4. 把连接挂进 Session，转 Connected
///   5. 持续消费后续消息并分发
/// </summary>
public sealed class OcBranchListener : IDisposable
{
    private static SpryLogger Log => SpryLogger.Instance;

    private readonly int _port;
    private readonly OcBranchManager _manager;

    /// <summary>
    /// These three are null until StartAsync runs, and StopAsync and Dispose tolerate that.
    /// </summary>
    private HttpListener? _httpListener;
    private CancellationTokenSource? _cts;
    private Task? _acceptTask;

    // per-connection task（每条连接独立跑）
    private readonly ConcurrentDictionary<string, Task> _connTasks = new();

    /// <summary>
    /// This is the size of one receive chunk; longer messages are assembled from several reads.
    /// </summary>
    private const int RecvBufferSize = 16_384;
    // A message past this is dropped and the link closed, as the other SpryClaw WebSocket reads do (2MB).
    private const int MaxMessageBytes = 2 * 1024 * 1024;
    /// <summary>
    /// This limit covers only the hello; later messages wait on the stop token alone.
    /// </summary>
    private const int HelloTimeoutMs = 10_000;

    // 签名允许的时间窗口（秒）
    private const int ReplayWindowSec = 120;

    // 监听路径
    private const string BranchPath = "/branch";

    public OcBranchListener(int port, OcBranchManager manager)
    {
        _port    = port;
        _manager = manager;
    }

    // -----------------------------------------------------------------------
    // 启动 / 关闭
    // -----------------------------------------------------------------------

    public async Task StartAsync(CancellationToken ct = default)
    {
        // A second StartAsync while listening does nothing, but after a failed Start a later call
        // builds a fresh listener.
        if (_httpListener?.IsListening == true) return;

        _cts  = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _httpListener = new HttpListener();
        // 监听 0.0.0.0，允许远端 NAT 回连（需管理员权限或 urlacl）
        _httpListener.Prefixes.Add($"http://+:{_port}/branch/");
        _httpListener.Prefixes.Add($"http://localhost:{_port}/branch/");

        try
        {
            _httpListener.Start();
        }
        catch (HttpListenerException ex)
        {
            Log.Error("[BranchListener]",
                $"无法监听端口 {_port}：{ex.Message}。" +
                $"请以管理员身份运行或执行：netsh http add urlacl url=http://+:{_port}/branch/ user={Environment.UserName}",
                ex);
            // A failed start is logged, not thrown, so no accept loop runs and callers must check
            // IsListening.
            return;
        }

        _acceptTask = Task.Run(() => _AcceptLoopAsync(_cts.Token), _cts.Token);
        Log.Info("[BranchListener]", $"BranchService 监听已启动 ws://0.0.0.0:{_port}/branch");
        // Nothing here is awaited; this line only satisfies the async signature.
        await Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // Cancelling first makes pending receives end, and stopping the listener then makes
        // GetContextAsync throw HttpListenerException, which ends the accept loop.
        _cts?.Cancel();
        try { _httpListener?.Stop(); _httpListener?.Close(); } catch { }
        // Both waits are capped, at 3 s for the accept loop and 5 s for the connections, so
        // StopAsync returns even if a task hangs.
        if (_acceptTask is not null) await Task.WhenAny(_acceptTask, Task.Delay(3000));
        // 等所有 per-connection task 退出
        if (_connTasks.Count > 0)
            await Task.WhenAny(Task.WhenAll(_connTasks.Values), Task.Delay(5000));
        Log.Info("[BranchListener]", "BranchService 监听已停止");
    }

    public void Dispose()
    {
        // Dispose blocks the calling thread until StopAsync finishes.
        StopAsync().GetAwaiter().GetResult();
        _cts?.Dispose();
    }

    public bool IsListening => _httpListener?.IsListening ?? false;

    // -----------------------------------------------------------------------
    // AcceptLoop
    // -----------------------------------------------------------------------

    private async Task _AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext? ctx = null;
            try
            {
                // WaitAsync lets cancellation abandon a GetContextAsync that is still pending.
                ctx = await _httpListener!.GetContextAsync().WaitAsync(ct);
            }
            catch (OperationCanceledException) { break; }
            catch (HttpListenerException) { break; }
            catch (Exception ex)
            {
                Log.Warn("[BranchListener]", $"GetContext 异常: {ex.Message}");
                // Unexpected accept errors are logged and the loop keeps accepting.
                continue;
            }

            // Plain HTTP requests get 400 and are closed without being tracked.
            if (ctx is null || !ctx.Request.IsWebSocketRequest)
            {
                if (ctx is not null) { ctx.Response.StatusCode = 400; ctx.Response.Close(); }
                continue;
            }

            // The first 8 hex chars of a new GUID serve only as this task's key in _connTasks.
            var connId = Guid.NewGuid().ToString("N")[..8];
            var task = Task.Run(async () =>
            {
                // Handler exceptions are swallowed here, and the finally drops the entry so
                // finished connections don't pile up.
                try { await _HandleConnectionAsync(ctx, ct); }
                catch { }
                finally { _connTasks.TryRemove(connId, out _); }
            }, ct);
            _connTasks[connId] = task;
        }
    }

    // -----------------------------------------------------------------------
    // 单条连接处理
    // -----------------------------------------------------------------------

    private async Task _HandleConnectionAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        // These are declared outside the try so the finally can see them; instanceId stays empty
        // until the hello is parsed.
        WebSocketContext? wsCtx = null;
        WebSocket? ws = null;
        WsBranchConnection? conn = null;
        string instanceId = string.Empty;

        try
        {
            wsCtx = await ctx.AcceptWebSocketAsync(null).WaitAsync(ct);
            ws = wsCtx.WebSocket;

            var remoteAddr = ctx.Request.RemoteEndPoint?.ToString() ?? "unknown";
            Log.Debug("[BranchListener]", $"新连接: {remoteAddr}，等待 branch.hello …");

            // --- 等 hello（超时保护）---
            using var helloCts = new CancellationTokenSource(HelloTimeoutMs);
            // The linked token fires on stop or after 10 s; _RecvMessageAsync turns that
            // cancellation into null, so a silent client gets closed as missing_hello.
            using var linked   = CancellationTokenSource.CreateLinkedTokenSource(ct, helloCts.Token);

            var helloMsg = await _RecvMessageAsync(ws!, linked.Token);

            if (helloMsg is null)
            {
                Log.Warn("[BranchListener]", $"连接 {remoteAddr} 未发送 hello，已关闭");
                await ws!.CloseAsync(WebSocketCloseStatus.ProtocolError, "missing_hello", ct);
                return;
            }

            // A non-string "type" throws; the outer catch logs it and the connection is dropped.
            var msgType = helloMsg["type"]?.GetValue<string>();
            if (msgType != "branch.hello")
            {
                Log.Warn("[BranchListener]", $"连接 {remoteAddr} 首条消息类型错误: {msgType}，已关闭");
                await ws!.CloseAsync(WebSocketCloseStatus.ProtocolError, "expected_branch_hello", ct);
                return;
            }

            // data.instance_id
            instanceId = helloMsg["data"]?["instance_id"]?.GetValue<string>()
                      ?? helloMsg["instance_id"]?.GetValue<string>()
                      ?? string.Empty;

            // The id comes from data.instance_id, then top-level instance_id, else empty; if the
            // manager returns no session, the link is refused.
            var session = _manager.GetSession(instanceId);
            if (session is null)
            {
                Log.Warn("[BranchListener]", $"连接 {remoteAddr}：未知 instance_id={instanceId}，已拒绝");
                await ws!.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unknown_instance", ct);
                return;
            }

            // --- 签名校验 ---
            var secret = session.Config.BranchConfig?.SharedSecret ?? string.Empty;
            // The secret is per session, so the session must be found before verifying; an empty
            // secret turns off checks for the hello and every later message.
            if (!string.IsNullOrEmpty(secret) && !_VerifyHmac(helloMsg, secret))
            {
                Log.Warn("[BranchListener]", $"连接 {remoteAddr}：instance_id={instanceId} 签名验证失败，已拒绝");
                await ws!.CloseAsync(WebSocketCloseStatus.PolicyViolation, "auth_failed", ct);
                return;
            }

            Log.Info("[BranchListener]", $"Branch 连接已建立: instance={instanceId} addr={remoteAddr}");

            // 把 data 节点传给 manager（hello handler 会提取 service_version 等字段）
            var helloData = helloMsg["data"] as JsonObject ?? helloMsg;
            // helloData is the hello's data object if present, otherwise the whole message.
            conn = new WsBranchConnection(ws!, remoteAddr, instanceId);
            // The manager is told of the connection before any further message is read.
            await _manager.OnConnectionArrivedAsync(conn, helloData, ct);

            // --- 持续消息循环 ---
            while (ws!.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var msg = await _RecvMessageAsync(ws!, ct);
                if (msg is null) break; // 连接关闭

                var type = msg["type"]?.GetValue<string>() ?? string.Empty;

                // 校验每条消息的签名
                if (!string.IsNullOrEmpty(secret) && !_VerifyHmac(msg, secret))
                {
                    Log.Warn("[BranchListener]", $"instance={instanceId} 消息签名失败，已丢弃");
                    // A badly signed message is dropped alone; the connection stays open.
                    continue;
                }

                // A missing or non-object data becomes an empty object, so the manager never gets
                // null data.
                var data = msg["data"] as JsonObject ?? new JsonObject();
                await _manager.OnMessageReceivedAsync(instanceId, type, data, ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException wse) when (wse.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely) { }
        catch (Exception ex)
        {
            // Any other failure is logged, and the finally below still runs.
            Log.Warn("[BranchListener]", $"连接处理异常 instance={instanceId}: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // 连接关闭时通知 manager（只限会话当前持有的连接：被拒绝或已被替换的连接不影响会话）
            if (conn is not null && ReferenceEquals(_manager.GetSession(instanceId)?.Connection, conn))
                await _manager.OnConnectionClosedAsync(instanceId, "ws_closed");

            // The socket is disposed for every outcome, including rejection.
            try { ws?.Dispose(); } catch { }
            Log.Debug("[BranchListener]", $"连接已清理: instance={instanceId}");
        }
    }

    // -----------------------------------------------------------------------
    // WebSocket 消息读取
    // -----------------------------------------------------------------------

    private static async Task<JsonObject?> _RecvMessageAsync(WebSocket ws, CancellationToken ct)
    {
        // A new 16 KB buffer is made for each message.
        var buffer = new ArraySegment<byte>(new byte[RecvBufferSize]);
        using var ms = new System.IO.MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            try { result = await ws.ReceiveAsync(buffer, ct); }
            catch { return null; }

            // A Close frame yields null, which callers read as the peer having gone.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer.Array!, buffer.Offset, result.Count);
            // The size is checked after each chunk; the chunk that takes the total past 2,097,152
            // bytes yields null and ends the connection.
            if (ms.Length > MaxMessageBytes) return null;
        }
        while (!result.EndOfMessage);

        try
        {
            var text = Encoding.UTF8.GetString(ms.ToArray());
            // Invalid JSON, arrays and scalars all yield null as well.
            return JsonNode.Parse(text) as JsonObject;
        }
        catch { return null; }
    }

    // -----------------------------------------------------------------------
    // HMAC 验签
    // 签名：hmac-sha256(secret, json(fields_sorted_without_sig))
    // 时间窗口：±ReplayWindowSec
    // -----------------------------------------------------------------------

    private static bool _VerifyHmac(JsonObject msg, string secret)
    {
        try
        {
            // A missing _ts becomes 0 and fails the window check; a non-numeric _ts throws and
            // yields false.
            var tsVal = msg["_ts"]?.GetValue<long>() ?? 0L;
            var sigVal = msg["_sig"]?.GetValue<string>() ?? string.Empty;

            // 时间窗口检查
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // With now=1000, ts=870 gives 130 > 120 and is rejected; a ts up to 120 s ahead is
            // accepted too.
            if (Math.Abs(now - tsVal) > ReplayWindowSec) return false;
            if (string.IsNullOrEmpty(sigVal)) return false;

            // 构建待签数据（去掉 _sig 字段，按 key 有序）
            var payload = new SortedDictionary<string, JsonNode?>();
            // Only top-level keys are sorted; nested objects keep their own order, and _ts is part
            // of the signed text.
            foreach (var kv in msg)
                if (kv.Key != "_sig") payload[kv.Key] = kv.Value?.DeepClone();

            // The signer must produce the same compact text byte for byte, including this
            // serializer's escaping, or the hashes differ.
            var payloadStr = JsonSerializer.Serialize(payload,
                new JsonSerializerOptions { WriteIndented = false });

            var keyBytes  = Encoding.UTF8.GetBytes(secret);
            using var hmac = new HMACSHA256(keyBytes);
            var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payloadStr));
            // The expected value is 64 lowercase hex chars, so an uppercase _sig fails;
            // FixedTimeEquals also returns false on a length mismatch.
            var expected = Convert.ToHexString(hash).ToLowerInvariant();

            // 常量时间比较
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(expected),
                Encoding.UTF8.GetBytes(sigVal));
        }
        catch { return false; }
    }
}
