/*
 * Keeps one long-lived WebSocket to a remote gateway, performs its challenge-then-connect
 * handshake, and exchanges text frames typed as req, res or event. StartAsync starts a main loop
 * and a send loop. The main loop repeatedly connects, authenticates, then runs a receive loop and
 * a silence watcher until one ends, backing off with jitter between attempts and stopping after
 * three consecutive authentication failures. CallAsync registers a pending call under its request
 * id and queues the frame; the receive loop completes the call when a res frame with that id
 * arrives, and raises NotificationReceived for other events. Static test methods probe TCP, TLS,
 * the WebSocket upgrade and an authenticated RPC one step at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Protocol;

namespace BRINOTRO.TrayTool.SpryClaw.Transport;

/// <summary>
/// Per-instance WebSocket transport for a remote OpenClaw gateway.
/// OC requires a 3-step handshake (HTTP upgrade → connect.challenge → connect req → res ok)
/// and uses its own frame format {type:"req/res/event"} instead of JSON-RPC 2.0.
/// </summary>
public sealed class OcInstanceTransport : IAsyncDisposable
{
    /// <summary>
    /// Log prefix built from at most the first eight characters of the instance id, e.g. id
    /// "abcdef0123" gives "[Transport][abcdef01]".
    /// </summary>
    private readonly string _tag;
    private readonly OcInstanceConfig _config;

    /// <summary>
    /// Written only through SetState and read from other threads, such as StartAsync's polling loop
    /// and callers checking IsConnected.
    /// </summary>
    private volatile TransportState _state = TransportState.Stopped;
    /// <summary>
    /// Set by StopAsync before it cancels the loops, so IsConnected turns false at once even while
    /// _state still reads Connected.
    /// </summary>
    private volatile bool _stopping;
    /// <summary>
    /// Zero means no frame seen yet, which LastFrameSilenceMs reports as -1; Interlocked is used
    /// because the receive loop and the silence watcher touch it from different threads.
    /// </summary>
    private long _lastFrameTickMs;   // 最后收到帧的 TickCount64（原子读写）
    /// <summary>
    /// Replaced on every connect attempt, and the previous socket is disposed first; the send loop
    /// and receive loop always read the current one.
    /// </summary>
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _mainCts;   // 生命周期 CTS（跨重连）
    /// <summary>
    /// HeartbeatLoopAsync cancels this on silence, which ends only the current connection and lets
    /// MainLoopAsync start a new attempt.
    /// </summary>
    private CancellationTokenSource? _connCts;   // 单次连接 CTS（随重连换新）
    /// <summary>
    /// Serializes SendAsync calls between the handshake's direct send and SendLoopAsync, because
    /// ClientWebSocket allows only one send in progress at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendSem = new(1, 1);
    private readonly SemaphoreSlim _reconnectSem = new(1, 1);

    // Pending RPC: id → TCS（OC 使用 id 字段关联请求/响应）
    private readonly ConcurrentDictionary<string, PendingRpcCall> _pending = new();
    /// <summary>
    /// Holds at most 128 frames; when full, each new write discards the oldest queued frame instead
    /// of waiting, so the call that owned it ends only by its timeout.
    /// </summary>
    private readonly Channel<byte[]> _sendQueue = System.Threading.Channels.Channel.CreateBounded<byte[]>(new BoundedChannelOptions(128)
    {
        FullMode = BoundedChannelFullMode.DropOldest
    });

    // OC 固定 client 身份
    private const string OcClientId = "webchat-ui";
    private const string OcClientMode = "webchat";
    private const string OcClientVersion = "1.0.0";
    private const string OcClientPlatform = "browser";
    private const string OcRole = "operator";
    /// <summary>
    /// Sent as both minProtocol and maxProtocol, so the connect frame asks for exactly this one
    /// protocol version.
    /// </summary>
    private const int OcProtocolVersion = 3;
    /// <summary>
    /// Caps the whole handshake (challenge, connect req, res) and also the entire probe in
    /// TestChannelsStatusAsync.
    /// </summary>
    private const int OcHandshakeTimeoutMs = 15_000;
    /// <summary>
    /// Normalized once in the constructor; ConnectAndRunAsync normalizes it again, which leaves an
    /// already normalized URL unchanged.
    /// </summary>
    private string _wsUrl;
    /// <summary>
    /// Taken only from the global argument; the heartbeat interval and jitter below are also
    /// global-only, while the timeout and the reconnect delays allow per-instance overrides.
    /// </summary>
    private int _rpcTimeoutSec;
    private int _heartbeatSec;
    private int _heartbeatTimeoutSec;
    private int _initDelayMs;
    private int _maxDelayMs;
    /// <summary>
    /// Ratio applied by ApplyJitter, e.g. 0.2 spreads a 1,000 ms wait across 800 to 1,200 ms.
    /// </summary>
    private double _jitter;
    private string _authProtocol;
    private bool _useTls;
    private OcTlsMode _tlsMode;
    private string _proxyUrl;
    /// <summary>
    /// Makes DisposeAsync run its body once; later calls return immediately.
    /// </summary>
    private bool _disposed;

    // ── Lifecycle ─────────────────────────────────────────────────────────

    /// <summary>实例 ID。</summary>
    public string InstanceId { get; }

    /// <summary>当前传输层状态。</summary>
    public TransportState State => _state;

    /// <summary>是否处于 Connected 状态。</summary>
    public bool IsConnected => _state == TransportState.Connected && !_stopping;

    /// <summary>
    /// 距离最后一次收到帧的毫秒数（TickCount64 差值）。
    /// 未收到任何帧时返回 -1。
    /// 外部健康检查器可用此属性判断通道是否静默。
    /// </summary>
    public long LastFrameSilenceMs
    {
        get
        {
            // TickCount64 is a monotonic millisecond count, e.g. last = 1,000,000 and now =
            // 1,045,000 gives 45,000 ms of silence.
            var last = Interlocked.Read(ref _lastFrameTickMs);
            // Once a connection has started HeartbeatLoopAsync this no longer returns -1, because
            // the loop seeds the tick when the connection comes up, even before any frame arrives.
            return last == 0L ? -1L : (Environment.TickCount64 - last);
        }
    }

    // ── Events ────────────────────────────────────────────────────────────

    /// <summary>传输层状态变化时触发。</summary>
    public event EventHandler<TransportStateChangedArgs>? StateChanged;

    /// <summary>收到 OC 推送通知时触发（例如 chat.event）。</summary>
    public event EventHandler<InstanceTransportMessageArgs>? NotificationReceived;

    // ── Constructor ───────────────────────────────────────────────────────

    /// <summary>使用指定 OC 实例配置初始化传输层。</summary>
    public OcInstanceTransport(
        string instanceId,
        OcInstanceConfig config,
        int globalReconnectInitMs = 1_000,
        int globalReconnectMaxMs = 16_000,
        int globalHeartbeatSec = 30,
        int globalHeartbeatTimeout = 10,
        int globalRpcTimeoutSec = 30,
        double globalJitter = 0.2)
    {
        InstanceId = instanceId ?? throw new ArgumentNullException(nameof(instanceId));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        // The range slice keeps ids shorter than eight characters from throwing.
        _tag = $"[Transport][{instanceId[..Math.Min(8, instanceId.Length)]}]";

        _wsUrl = NormalizeWsUrl(config.WsUrl);
        _authProtocol = config.AuthProtocol;
        _useTls = config.EffectiveUseTls;
        _tlsMode = config.TlsMode;
        _proxyUrl = config.ProxyUrl;
        _rpcTimeoutSec = globalRpcTimeoutSec;
        _heartbeatSec = globalHeartbeatSec;
        // Per-instance values override the globals only when positive, e.g. HeartbeatTimeoutSec 0
        // falls back to the global 10.
        _heartbeatTimeoutSec = config.HeartbeatTimeoutSec > 0 ? config.HeartbeatTimeoutSec : globalHeartbeatTimeout;
        _initDelayMs = config.ReconnectInitialDelayMs > 0 ? config.ReconnectInitialDelayMs : globalReconnectInitMs;
        // With the defaults the reconnect delay doubles from 1,000 ms up to this 16,000 ms
        // ceiling.
        _maxDelayMs = config.ReconnectMaxDelayMs > 0 ? config.ReconnectMaxDelayMs : globalReconnectMaxMs;
        _jitter = globalJitter;
    }

    // ── Public API ────────────────────────────────────────────────────────

    /// <summary>启动传输层，建立 WebSocket 连接并完成 OC 三步握手。</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // Starting is allowed only from Stopped or Stopping; a second StartAsync while running, or
        // one after AuthFailed, just logs and returns, so StopAsync must come first.
        if (_state != TransportState.Stopped && _state != TransportState.Stopping)
        {
            SpryLogger.Instance.Warn(_tag, $"StartAsync 被忽略：当前状态 {_state}");
            return;
        }

        SpryLogger.Instance.Info(_tag, $"远程实例 Transport 启动。URL={_wsUrl}  TLS={_useTls}/{_tlsMode}");

        // Cleared so that IsConnected can become true again after an earlier StopAsync.
        _stopping = false;
        // Linked so that cancelling the caller's token also ends both background loops.
        _mainCts  = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Moves off Stopped before the loops start, so the polling loop below waits rather than
        // seeing a stale state.
        SetState(TransportState.Disconnected);
        // Fire-and-forget: the main loop owns connecting and reconnecting for as long as _mainCts
        // lives.
        _ = Task.Run(() => MainLoopAsync(_mainCts.Token), _mainCts.Token);
        // The send loop outlives individual connections because it reads the current _ws for each
        // frame.
        _ = Task.Run(() => SendLoopAsync(_mainCts.Token), _mainCts.Token);

        // Wait for initial connect (max ConnectTimeoutSec + handshake time)
        int timeoutMs = (_config.ConnectTimeoutSec + 5) * 1_000;
        // E.g. ConnectTimeoutSec 10 allows 15,000 ms; on timeout StartAsync returns without error,
        // so callers must check State or IsConnected.
        using var waitCts = new CancellationTokenSource(timeoutMs);
        // Polls every 100 ms; the delay uses the caller's token, so cancelling it makes StartAsync
        // throw OperationCanceledException.
        while (!waitCts.IsCancellationRequested && _state != TransportState.Connected)
            await Task.Delay(100, ct).ConfigureAwait(false);
    }

    /// <summary>停止传输层，优雅关闭 WebSocket 连接。</summary>
    public async Task StopAsync()
    {
        SpryLogger.Instance.Info(_tag, "远程实例 Transport 停止中...");
        // Stopping is set first so MainLoopAsync does not overwrite it with Reconnecting while it
        // unwinds.
        SetState(TransportState.Stopping);
        _stopping = true;
        // Cancels the main loop, the send loop and, through the linked token, the current
        // connection's receive and heartbeat loops.
        _mainCts?.Cancel();

        // The close handshake is attempted only on an open socket and is capped at three seconds;
        // any failure is ignored because the transport ends in Stopped either way.
        if (_ws?.State == WebSocketState.Open)
        {
            try
            {
                using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client stopping", closeCts.Token);
            }
            catch { }
        }

        // Hands the exception to each call still registered, so waiters do not stay blocked until
        // their own timeouts.
        FailAllPending(new OperationCanceledException("Instance transport stopped"));
        SetState(TransportState.Stopped);
        SpryLogger.Instance.Info(_tag, "远程实例 Transport 已停止。");
    }

    /// <summary>向 OC 网关发送 RPC 请求并等待响应。</summary>
    public async Task<RpcResult> CallAsync(
        string method,
        JsonNode? @params = null,
        int? timeoutSeconds = null,
        CancellationToken ct = default)
    {
        // Returns at once without queuing anything unless the state is Connected and StopAsync has
        // not begun.
        if (!IsConnected)
            return RpcResult.NotConnected();

        var id = RpcIdGenerator.Next();
        // OC 使用 {type:"req", id, method, params} 帧格式
        var reqFrame = BuildOcReqFrame(id, method, @params);
        var payload  = Encoding.UTF8.GetBytes(reqFrame);
        // A null timeout uses the global RPC timeout, 30 seconds by default.
        var timeoutDuration = TimeSpan.FromSeconds(timeoutSeconds ?? _rpcTimeoutSec);

        using var pending = new PendingRpcCall(id, ct);
        // Registered before the frame is queued, so a response that arrives quickly still finds
        // its pending entry.
        _pending[id] = pending;

        using var timeoutCts = new CancellationTokenSource(timeoutDuration);
        // The wait ends on whichever comes first: caller cancellation or the timeout.
        using var linkedCts  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        try
        {
            // EnqueueSendAsync swallows cancellation, so a cancelled enqueue falls through to the
            // wait below, which then throws.
            await EnqueueSendAsync(payload, linkedCts.Token).ConfigureAwait(false);
            var response = await pending.Task.WaitAsync(linkedCts.Token).ConfigureAwait(false);
            return new RpcResult(response);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            // Only timeout-triggered cancellation is turned into a Timeout result; cancelling the
            // caller's token, or any other exception from the pending task, propagates to the
            // caller.
            SpryLogger.Instance.Warn(_tag, $"RPC 超时: {method} (id={id})");
            return RpcResult.Timeout();
        }
        finally
        {
            // Removes the id whatever the outcome; ProcessIncomingFrame may already have removed
            // it, in which case this is a no-op.
            _pending.TryRemove(id, out _);
        }
    }

    // ── RunAsync: main connect / reconnect loop ───────────────────────────

    private async Task MainLoopAsync(CancellationToken ct)
    {
        // Counts attempts for logging and for skipping the wait before the first connect.
        int attempt = 0;
        int delayMs = _initDelayMs;
        int authFailCount = 0;  // 连续认证失败次数（熔断计数器）
        const int maxAuthFails = 3;  // 连续认证失败达此次数后停止重连

        while (!ct.IsCancellationRequested)
        {
            // The first pass connects immediately; every later pass waits first.
            if (attempt > 0)
            {
                // Leaves Stopping untouched so StopAsync's state is not replaced while shutting
                // down.
                if (_state != TransportState.Stopping)
                    SetState(TransportState.Reconnecting);

                // 认证失败时强制使用最长退避（防止频繁重连触发 OC 安全事件风暴）
                int waitMs = ApplyJitter(authFailCount > 0 ? Math.Max(delayMs, 30_000) : delayMs, _jitter);
                // After an authentication failure the wait is at least 30,000 ms, so about 24,000
                // to 36,000 ms with 0.2 jitter.
                SpryLogger.Instance.Info(_tag, $"重连等待 {waitMs}ms (尝试 #{attempt}{(authFailCount > 0 ? $", 认证失败 {authFailCount} 次" : "")})...");
                // Cancellation during the backoff wait ends the loop instead of attempting another
                // connect.
                try { await Task.Delay(waitMs, ct); }
                catch (OperationCanceledException) { break; }
                // With defaults the waits before attempts 2, 3, 4, 5, 6 and later are 1,000,
                // 2,000, 4,000, 8,000, then 16,000 ms, each jittered.
                delayMs = Math.Min(delayMs * 2, _maxDelayMs);
            }

            // Checked again because cancellation may arrive after the wait but before connecting.
            if (ct.IsCancellationRequested) break;

            try
            {
                // Incremented before connecting, so log numbering starts at #1.
                attempt++;
                // Returns normally when the connection drops, when the heartbeat cancels _connCts,
                // or when the server closes; a connect timeout throws OperationCanceledException
                // while ct is still live and is handled as an ordinary failure below.
                await ConnectAndRunAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (OcAuthException authEx)
            {
                // Only OcAuthException increments this; a connection that authenticates and later
                // drops returns normally and leaves the counter unchanged.
                authFailCount++;
                SpryLogger.Instance.Warn(_tag, $"认证失败 (#{attempt}, 连续 {authFailCount} 次): {authEx.Message}");

                // E.g. three OcAuthExceptions in a row, with no other exception between them,
                // reach the limit and end reconnection.
                if (authFailCount >= maxAuthFails)
                {
                    // 熔断：连续认证失败达上限，停止重连
                    // 常见原因：Token 被 DPAPI 加密（换用户/换机器后失效）或 Token 被替换
                    SpryLogger.Instance.Error(_tag,
                        $"认证连续失败 {authFailCount} 次，停止重连（熔断）。" +
                        $"请检查实例 {InstanceId} 的 Token 配置。");
                    // The early return skips the post-loop Disconnected transition, so the state
                    // stays AuthFailed, and the send loop keeps running until StopAsync cancels
                    // _mainCts.
                    SetState(TransportState.AuthFailed,
                        $"Token 认证失败（连续 {authFailCount} 次），已停止重连。请检查 Token 配置。");
                    return;
                }
                continue;
            }
            catch (Exception ex)
            {
                // Any non-authentication error, including a connect timeout or a missing
                // challenge, resets the counter to zero.
                authFailCount = 0;  // 重置（非认证类错误）
                SpryLogger.Instance.Warn(_tag, $"连接失败 (#{attempt}): {ex.Message}");
                continue;
            }

            // ConnectAndRunAsync 正常退出
            continue;
        }

        // Leaves Stopped in place if StopAsync got there first; otherwise reports Disconnected.
        if (_state != TransportState.Stopped)
            SetState(TransportState.Disconnected);
        SpryLogger.Instance.Info(_tag, "主循环退出。");
    }

    private async Task ConnectAndRunAsync(CancellationToken ct)
    {
        // Connecting, then Authenticating, then Connected is the order every attempt follows.
        SetState(TransportState.Connecting);

        // Per-connection CTS（每次重连换新）
        _connCts?.Dispose();
        // A fresh per-connection source, so the heartbeat can end this connection alone without
        // cancelling the main loop.
        _connCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var connToken = _connCts.Token;

        _ws?.Dispose();
        // The previous socket was disposed just above; each attempt gets a new client because a
        // ClientWebSocket cannot be connected twice.
        _ws = CreateClientWebSocket();

        var uri = new Uri(NormalizeWsUrl(_wsUrl));
        // The Origin always uses the http scheme with the URI's host and port, whatever the ws or
        // wss scheme.
        var origin = $"http://{uri.Host}:{uri.Port}";
        _ws.Options.SetRequestHeader("Origin", origin);
        SpryLogger.Instance.Info(_tag, $"正在连接 {uri}  (Origin={origin}  TLS={_useTls})");

        // A non-positive ConnectTimeoutSec falls back to 15 seconds.
        using var connTimeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectTimeoutSecOrDefault(_config)));
        using var connLinked = CancellationTokenSource.CreateLinkedTokenSource(connToken, connTimeoutCts.Token);

        // This timeout covers only the WebSocket upgrade; the handshake below has its own
        // 15-second cap.
        await _ws.ConnectAsync(uri, connLinked.Token).ConfigureAwait(false);
        SpryLogger.Instance.Info(_tag, "WebSocket TCP 已建立，开始 OC 三步握手...");

        // ── OC 三步握手 ────────────────────────────────────────────────
        SetState(TransportState.Authenticating);
        // Uses the connection token, not connLinked, so the connect timeout no longer applies; any
        // exception here aborts the attempt before Connected is set.
        await AuthenticateAsync(connToken).ConfigureAwait(false);

        // Set only after the handshake succeeds, which is what lets CallAsync start sending.
        SetState(TransportState.Connected);
        SpryLogger.Instance.Info(_tag, "远程 OC 实例连接成功。");

        // ── 接收 + 保活并发 ────────────────────────────────────────────
        using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(connToken);

        // The receive loop runs on the connection token, so it stops only when the connection is
        // cancelled or the socket stops delivering frames.
        var recvTask      = ReceiveLoopAsync(connToken);
        // The heartbeat gets a child token so it can be stopped after the receive loop ends
        // without cancelling anything else.
        var heartbeatTask = HeartbeatLoopAsync(heartbeatCts.Token);

        // 等任意一个任务提前结束（表示断线）
        await Task.WhenAny(recvTask, heartbeatTask).ConfigureAwait(false);
        // Reached when either loop finishes; stopping the heartbeat here covers the case where the
        // server closed the socket first.
        heartbeatCts.Cancel();

        // 等待另一个清理退出
        await Task.WhenAll(recvTask, heartbeatTask).ConfigureAwait(false);
    }

    // ── WebSocket 客户端创建 ──────────────────────────────────────────────

    private ClientWebSocket CreateClientWebSocket()
    {
        var ws = new ClientWebSocket();
        // Zero turns off the library's own ping frames; liveness is judged by HeartbeatLoopAsync's
        // frame-silence check instead.
        ws.Options.KeepAliveInterval = TimeSpan.Zero;
        // ⚠️ 绝对不能设置 Options.Credentials = UseDefaultCredentials
        // 该值会触发 Windows NTLM/Kerberos 协商。
        // OC 使用 Token-based 认证（在协议握手时发送），与 Windows 凭据系统无关。

        // TLS 宽松验证（只忽略 ChainErrors：自签名证书），RemoteCertificate* 仍然拒绝
        if (_useTls && _tlsMode == OcTlsMode.Permissive)
        {
            // Installed only for TLS in Permissive mode; in every other mode the platform's
            // default validation applies.
            ws.Options.RemoteCertificateValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
            {
                if (sslPolicyErrors == SslPolicyErrors.None) return true;
                var chainErrors = SslPolicyErrors.RemoteCertificateChainErrors;
                // E.g. ChainErrors | NameMismatch leaves a non-chain bit, so it is rejected;
                // ChainErrors alone, such as a self-signed certificate, is accepted.
                if ((sslPolicyErrors & ~chainErrors) != 0)
                {
                    SpryLogger.Instance.Warn(_tag, $"TLS 验证拒绝（非链错误）: {sslPolicyErrors}");
                    return false;
                }
                SpryLogger.Instance.Debug(_tag, "TLS permissive: 接受自签名证书（chain error ignored）");
                return true;
            };
        }

        // 代理（可选）
        if (!string.IsNullOrEmpty(_proxyUrl))
        {
            try
            {
                // An invalid proxy URL throws in the Uri constructor; it is logged and the
                // connection proceeds without a proxy.
                ws.Options.Proxy = new WebProxy(new Uri(_proxyUrl));
                SpryLogger.Instance.Debug(_tag, $"使用代理: {_proxyUrl}");
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(_tag, $"代理配置失败（已忽略）: {ex.Message}");
            }
        }

        return ws;
    }

    // ── OC 三步握手 ────────────────────────────────────────────────────────

    /// <summary>
    /// OC WebSocket 握手协议（三步）：
    /// 1. HTTP upgrade（由 WebSocket 基础设施处理，失败则抛异常）
    /// 2. 等待 connect.challenge，未收到则抛异常
    /// 3. 发送 connect req，等待 res ok
    /// 步骤 3 失败则抛异常触发重连。
    /// </summary>
    private async Task AuthenticateAsync(CancellationToken ct)
    {
        // The 15-second cap spans all handshake steps, on top of the connection's own
        // cancellation.
        using var hsCts = new CancellationTokenSource(OcHandshakeTimeoutMs);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, hsCts.Token);
        var hsCt = linked.Token;

        // ── Step 1：等待 connect.challenge ──────────────────────────────
        SpryLogger.Instance.Info(_tag, "[HS-1] 等待 connect.challenge...");
        // Only whether a nonce arrived matters here; BuildOcConnectFrame receives just the request
        // id and token, not the nonce. A missing challenge is an InvalidOperationException and so
        // counts as an ordinary failure, not an auth failure.
        if (await WaitForChallengeAsync(hsCt).ConfigureAwait(false) == null)
            throw new InvalidOperationException($"OC 握手失败：未收到 connect.challenge（超时）。URL={_wsUrl}");

        // ── 解密 Token ────────────────────────────────────────────────────
        // 必须在发送 connect req 之前检测，避免以无效 Token 发起连接。
        var token = _config.DecryptToken();

        // An empty token throws OcAuthException before any connect req is sent, so it counts
        // toward the three-failure limit.
        if (string.IsNullOrEmpty(token))
        {
            // Token 为空或解密失败，无法建立有效连接
            // 原因可能是：
            //   1. 配置中根本没有 token
            //   2. DPAPI 解密失败（例如：不同 Windows 用户、系统重装后具有新密钥）
            bool isDecryptionFailure = !string.IsNullOrEmpty(_config.TokenEncrypted);
            // A non-empty encrypted value that yields an empty token is reported as a decryption
            // failure; an empty one as not configured.
            string reason = isDecryptionFailure
                ? "DPAPI 解密失败（可能在不同 Windows 用户下加密）"
                : "Token 未配置";
            SpryLogger.Instance.Warn(_tag, $"实例 {InstanceId} Token 无效：{reason}。TokenEncrypted={(isDecryptionFailure ? "有值" : "空")}");
            throw new OcAuthException($"实例 {InstanceId} Token 未配置或解密失败。请在设置面板重新输入 Token。");
        }

        // ── Step 2：发送 connect req ──────────────────────────────────────
        var reqId = RpcIdGenerator.Next();

        // The nonce from the challenge is not part of this frame; only the request id and the
        // token are.
        var connectReqStr = BuildOcConnectFrame(reqId, token);
        // PreviewToken keeps the full token out of the log.
        SpryLogger.Instance.Info(_tag, $"[HS-2] 发送 connect req  id={reqId}  token={PreviewToken(token)}");

        // Sent directly rather than through the queue, still serialized with queued sends by
        // _sendSem.
        await WsSendTextAsync(connectReqStr, hsCt).ConfigureAwait(false);

        // ── Step 3：等待 res ok ───────────────────────────────────────────
        SpryLogger.Instance.Info(_tag, "[HS-3] 等待 res ok...");
        // The CANCELLED, CLOSED and TIMEOUT outcomes also arrive as failure here, so a dropped
        // socket or a handshake timeout in this step is raised as OcAuthException too.
        var (success, code, msg) = await WaitForResOkAsync(reqId, hsCt).ConfigureAwait(false);
        if (!success)
        {
            SpryLogger.Instance.Warn(_tag, $"OC 认证失败 [{code ?? "?"}]: {msg ?? "?"}  token={PreviewToken(token)}  URL={_wsUrl}");
            throw new OcAuthException(
                $"OC 认证失败 [{code ?? "?"}]: {msg ?? "?"}\n" +
                $"  实例={InstanceId}  URL={_wsUrl}  token={PreviewToken(token)}");
        }

        SpryLogger.Instance.Info(_tag, $"[HS-3] 握手成功  id={reqId}");
    }

    /// <summary>
    /// Reads up to 30 frames, skipping those without a challenge, and returns the first non-empty
    /// nonce; null means closed, cancelled, or nothing found.
    /// </summary>
    private async Task<string?> WaitForChallengeAsync(CancellationToken ct)
    {
        // 最多等 30 帧
        for (int i = 0; i < 30; i++)
        {
            // A handshake timeout ends the wait with null, which the caller reports as a missing
            // challenge.
            if (ct.IsCancellationRequested) return null;
            var frame = await WsReceiveFrameAsync(ct).ConfigureAwait(false);
            // Null covers socket close, cancellation, receive errors and oversized frames alike.
            if (frame == null) return null;

            // 快速字符串检测
            if (frame.Contains("\"connect.challenge\""))
            {
                // 容错解析（supports missing payload field on some OC versions）
                try
                {
                    // Malformed JSON throws here and is handled by the raw-string fallback in the
                    // catch.
                    var evt = JsonSerializer.Deserialize<OcEventFrame>(frame, JsonRpcSerializer.Options);
                    if (evt?.Event == "connect.challenge")
                    {
                        // GetValue<string> throws if nonce is not a JSON string, which also falls
                        // to the raw-string fallback.
                        var nonce = evt.EventData?["nonce"]?.GetValue<string>();
                        // 备用：直接从原始 JSON 字符串提取 nonce
                        if (string.IsNullOrEmpty(nonce))
                            nonce = ExtractStringFromRaw(frame, "\"nonce\"");
                        // A challenge frame without a usable nonce does not end the wait; later
                        // frames are still read.
                        if (!string.IsNullOrEmpty(nonce)) return nonce;
                    }
                }
                catch
                {
                    // 解析失败也尝试从原始字符串提取 nonce
                    var nonce = ExtractStringFromRaw(frame, "\"nonce\"");
                    if (!string.IsNullOrEmpty(nonce)) return nonce;
                }
            }
        }
        return null;
    }

    private async Task<(bool success, string? code, string? msg)> WaitForResOkAsync(string requestId, CancellationToken ct)
    {
        // Gives up after 40 frames so unrelated traffic cannot keep the handshake waiting forever.
        for (int i = 0; i < 40; i++)  // 最多等 40 帧
        {
            // These status codes end up in the OcAuthException message raised by
            // AuthenticateAsync.
            if (ct.IsCancellationRequested) return (false, "CANCELLED", null);
            var frame = await WsReceiveFrameAsync(ct).ConfigureAwait(false);
            if (frame == null) return (false, "CLOSED", null);

            // A cheap text filter before parsing; frames that merely contain the text "res" are
            // parsed too, and the id check below sorts them out.
            if (frame.Contains("\"res\""))
            {
                try
                {
                    var res = JsonSerializer.Deserialize<OcResFrame>(frame, JsonRpcSerializer.Options);
                    // Responses to other ids are skipped and reading continues.
                    if (res?.Id == requestId)
                    {
                        if (res.Ok) return (true, null, null);
                        // Error code and message come straight from the res frame's error object
                        // and may be null.
                        return (false, res.Error?.Code, res.Error?.Message);
                    }
                }
                catch { }
            }
        }
        // Reached only after 40 frames with no matching response.
        return (false, "TIMEOUT", "未在规定帧数内收到 res 帧");
    }

    // ── 接收循环 ───────────────────────────────────────────────────────────

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        try
        {
            // Stops once the connection token is cancelled or the current socket is no longer
            // open.
            while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
            {
                var frame = await WsReceiveFrameAsync(ct).ConfigureAwait(false);
                // Null also results from cancellation, receive errors, an empty message or an
                // oversized frame, and each of them ends the loop and so the connection.
                if (frame == null) return; // 连接关闭

                // ── 记录最后收到帧的时间（用于主动活性检测）────────────
                Interlocked.Exchange(ref _lastFrameTickMs, Environment.TickCount64);

                // Handled inline, so a slow NotificationReceived handler delays every later frame,
                // including RPC responses.
                ProcessIncomingFrame(frame);
            }
        }
        catch (WebSocketException ex) when (ct.IsCancellationRequested)
        {
            // Cancellation-induced error - normal lifecycle
            SpryLogger.Instance.Debug(_tag, $"接收循环取消: {ex.Message}");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(_tag, $"接收循环异常", ex);
        }
    }

    private void ProcessIncomingFrame(string raw)
    {
        try
        {
            // 用 type 字段判断帧类型
            var envelope = JsonSerializer.Deserialize<OcFrameEnvelope>(raw, JsonRpcSerializer.Options);
            // A JSON literal null yields no envelope, and the frame is ignored.
            if (envelope == null) return;

            if (envelope.IsRes)
            {
                // A response whose id is unknown, for example one arriving after its CallAsync
                // timed out, is dropped.
                if (envelope.Id != null && _pending.TryRemove(envelope.Id, out var call))
                {
                    // 转换为标准 JsonRpcResponse 供 PendingRpcCall 使用
                    var ocRes = JsonSerializer.Deserialize<OcResFrame>(raw, JsonRpcSerializer.Options)!;
                    // Failed responses get a fixed error code of -32001, and when the message is
                    // missing the text falls back to the code, e.g. code "X" gives "OC error
                    // code=X".
                    var rpcResp = new JsonRpcResponse
                    {
                        Id     = ocRes.Id,
                        Result = ocRes.Result,
                        Error  = ocRes.Ok ? null : new JsonRpcError
                        {
                            Code    = -32001,
                            Message = ocRes.Error?.Message ?? $"OC error code={ocRes.Error?.Code}"
                        }
                    };
                    // TryRemove above ensures each pending call is completed at most once even if
                    // a duplicate response arrives.
                    call.Complete(rpcResp);
                }
            }
            else if (envelope.IsEvent && envelope.Event != null)
            {
                // 推送通知（chat.* 等）— 静默忽略高频事件 tick/health/ping
                if (envelope.Event is "tick" or "health" or "ping") return;
                // If the event payload fails to parse, the notification is still raised with null
                // Params.
                JsonNode? dataNode = null;
                try
                {
                    var evtFrame = JsonSerializer.Deserialize<OcEventFrame>(raw, JsonRpcSerializer.Options);
                    dataNode = evtFrame?.EventData;
                }
                catch { }
                // Handlers run synchronously on the receive loop; any exception they throw is
                // caught below and logged as a frame parse failure.
                NotificationReceived?.Invoke(this, new InstanceTransportMessageArgs
                {
                    InstanceId = InstanceId,
                    Method     = envelope.Event,
                    Params     = dataNode
                });
            }
        }
        catch (Exception ex)
        {
            // Logs at most the first 200 characters of the raw frame.
            SpryLogger.Instance.Error(_tag, $"帧解析失败: {ex.Message} | raw={raw[..Math.Min(200, raw.Length)]}");
        }
    }

    // ── 保活循环 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 活性检测循环。
    /// 每 HeartbeatSec 秒检查一次最后收到帧的时间。
    /// 若超过阈值（HeartbeatSec × 3 = 默认 90 秒静默），
    /// 说明 OC 进程无响应 → 触发重连。
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        // 静默阈值：3 × 保活周期（默认 90 秒若不收到任何帧则认为 OC 已死）
        long silenceThresholdMs = (long)_heartbeatSec * 3 * 1_000;

        // 初始化：以连接建立时刻为起点，避免一连上就误判
        Interlocked.Exchange(ref _lastFrameTickMs, Environment.TickCount64);

        // E.g. a 30-second interval gives a 90,000 ms threshold; since silence is checked every 30
        // s, a dead peer is detected 90 to 120 s after its last frame.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The cancellation exception from this delay is swallowed below, which is how the
                // loop normally ends.
                await Task.Delay(TimeSpan.FromSeconds(_heartbeatSec), ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) break;

                long nowMs = Environment.TickCount64;
                long lastFrameMs = Interlocked.Read(ref _lastFrameTickMs);
                long silenceMs = nowMs - lastFrameMs;

                // Strictly greater than the threshold; any received frame, including the ignored
                // tick events, resets the silence.
                if (silenceMs > silenceThresholdMs)
                {
                    SpryLogger.Instance.Warn(_tag,
                        $"保活超时：{silenceMs / 1_000}s 无帧到达，触发重连。");
                    // 主动取消连接，让 ConnectAndRunAsync 正常退出并触发重连
                    _connCts?.Cancel();
                    // Cancelling _connCts ends the receive loop, ConnectAndRunAsync returns
                    // normally, and MainLoopAsync reconnects.
                    return;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // An unexpected error also forces a reconnect, so liveness is never left unwatched on
            // a live connection.
            SpryLogger.Instance.Error(_tag, $"保活循环异常", ex);
            _connCts?.Cancel();
        }
    }

    // ── WebSocket 底层 I/O ────────────────────────────────────────────────

    private async Task WsSendTextAsync(string text, CancellationToken ct)
    {
        // Used only by the handshake; everything after it goes through the send queue.
        var bytes = Encoding.UTF8.GetBytes(text);
        await _sendSem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Assumes _ws has already been created by the caller's connect step.
            await _ws!.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct)
                       .ConfigureAwait(false);
        }
        finally { _sendSem.Release(); }
    }

    private async Task<string?> WsReceiveFrameAsync(CancellationToken ct)
    {
        // A new 16 KiB buffer per message; larger messages arrive in several fragments and are
        // joined below.
        var buf = new byte[16 * 1024];
        var sb  = new StringBuilder();
        // A stateful decoder keeps a multi-byte UTF-8 character that is split across fragments
        // intact.
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized for the worst case, so a single fragment always fits once decoded.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
        try
        {
            WebSocketReceiveResult result;
            do
            {
                result = await _ws!.ReceiveAsync(new ArraySegment<byte>(buf), ct).ConfigureAwait(false);
                // A Close frame yields null, which every caller treats as a closed connection.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    SpryLogger.Instance.Info(_tag, "服务器关闭连接");
                    return null;
                }
                // Passing EndOfMessage as flush emits any bytes the decoder still holds at the end
                // of the message.
                int charCount = decoder.GetChars(buf, 0, result.Count, chars, 0, result.EndOfMessage);
                sb.Append(chars, 0, charCount);
                // The limit counts characters, about two million; exceeding it drops the message
                // and returns null, which ends the receive loop and triggers a reconnect.
                if (sb.Length > 2 * 1024 * 1024)  // 2MB 保护
                {
                    SpryLogger.Instance.Warn(_tag, "帧超过 2MB 上限，丢弃");
                    return null;
                }
            } while (!result.EndOfMessage);

            // An empty text message also returns null and is treated like a close.
            return sb.Length > 0 ? sb.ToString() : null;
        }
        catch (OperationCanceledException) { return null; }
        catch (WebSocketException)         { return null; }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(_tag, $"WsReceive 异常: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private async Task EnqueueSendAsync(byte[] data, CancellationToken ct)
    {
        // Under the DropOldest policy a full queue does not block this write; only cancellation
        // can interrupt it, and that is swallowed.
        try { await _sendQueue.Writer.WriteAsync(data, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    private async Task SendLoopAsync(CancellationToken ct)
    {
        try
        {
            // Ends when _mainCts is cancelled; it is not tied to any one connection.
            await foreach (var data in _sendQueue.Reader.ReadAllAsync(ct))
            {
                // Frames dequeued while no socket is open are discarded, not retried, and their
                // callers wait until their timeouts.
                if (_ws?.State != WebSocketState.Open) continue;
                // Shares the lock with the handshake's direct send so the two never overlap on one
                // socket.
                await _sendSem.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    await _ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, ct)
                              .ConfigureAwait(false);
                }
                catch (Exception sendEx) when (!ct.IsCancellationRequested)
                {
                    // Send failures drop only this frame; the loop continues with the next one.
                    SpryLogger.Instance.Warn(_tag, $"发送失败（帧已丢弃）: {sendEx.Message}");
                }
                finally { _sendSem.Release(); }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(_tag, "发送循环异常", ex);
        }
    }

    // ── 帧构建 ────────────────────────────────────────────────────────────

    /// <summary>构建 OC connect 请求帧。</summary>
    private static string BuildOcConnectFrame(string reqId, string authToken)
    {
        // Strings are escaped by EscapeJsonString, which wraps them in quotes, e.g. token a"b
        // becomes "a\"b".
        var escapedToken = EscapeJsonString(authToken);
        var escapedId    = EscapeJsonString(reqId);
        // The client identity, role and scopes are fixed constants; only the request id and token
        // vary per call.
        return "{\"type\":\"req\",\"id\":" + escapedId + ",\"method\":\"connect\",\"params\":{" +
               $"\"minProtocol\":{OcProtocolVersion}" +
               $",\"maxProtocol\":{OcProtocolVersion}" +
               ",\"client\":{\"id\":" + EscapeJsonString(OcClientId) +
                         ",\"version\":" + EscapeJsonString(OcClientVersion) +
                         ",\"mode\":" + EscapeJsonString(OcClientMode) +
                         ",\"platform\":" + EscapeJsonString(OcClientPlatform) + "}" +
               ",\"auth\":{\"token\":" + escapedToken + "}" +
               ",\"role\":" + EscapeJsonString(OcRole) +
               ",\"scopes\":[\"operator.write\",\"operator.admin\"]" +
               "}}";
    }

    /// <summary>构建 OC 请求帧。</summary>
    private static string BuildOcReqFrame(string reqId, string method, JsonNode? @params)
    {
        // Params are serialized as-is, and null becomes the JSON null literal, e.g. id "7" with
        // method channels.status and no params gives
        // {"type":"req","id":"7","method":"channels.status","params":null}.
        var paramsStr = @params?.ToJsonString() ?? "null";
        return "{\"type\":\"req\",\"id\":" + EscapeJsonString(reqId) +
               ",\"method\":" + EscapeJsonString(method) +
               ",\"params\":" + paramsStr + "}";
    }

    // ── 状态机 ────────────────────────────────────────────────────────────

    private void SetState(TransportState newState, string? reason = null)
    {
        var old = _state;
        // Setting the current state again is a no-op, so StateChanged fires only on real
        // transitions.
        if (old == newState) return;
        _state = newState;
        SpryLogger.Instance.Debug(_tag, $"状态变化: {old} → {newState}" + (reason != null ? $" ({reason})" : ""));
        // Handlers run synchronously on whichever thread changed the state, which may be a
        // background loop.
        StateChanged?.Invoke(this, new TransportStateChangedArgs { OldState = old, NewState = newState, Reason = reason });
    }

    // ── 工具方法 ──────────────────────────────────────────────────────────

    private void FailAllPending(Exception ex)
    {
        // ConcurrentDictionary allows removal during enumeration, so each entry is failed and then
        // removed in one pass.
        foreach (var kv in _pending)
        {
            kv.Value.Fail(ex);
            _pending.TryRemove(kv.Key, out _);
        }
    }

    private static int ApplyJitter(int baseMs, double jitterRatio)
    {
        // E.g. base 16,000 ms with ratio 0.2 gives jitter 3,200 and a result between 12,800 and
        // 19,200 ms inclusive; base 0 stays 0.
        var jitter = (int)(baseMs * jitterRatio);
        return baseMs + Random.Shared.Next(-jitter, jitter + 1);
    }

    private static string NormalizeWsUrl(string url)
    {
        // An empty URL falls back to a fixed local default.
        if (string.IsNullOrEmpty(url)) return "ws://127.0.0.1:18789/";
        // Leaves exactly one trailing slash, e.g. "host:1234//" becomes "host:1234/".
        url = url.TrimEnd('/') + "/";
        if (!url.StartsWith("ws://", StringComparison.OrdinalIgnoreCase)
         && !url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            url = "ws://" + url;
        return url;
    }

    /// <summary>
    /// Escapes backslash and double quote and wraps the result in double quotes; no other
    /// characters are changed.
    /// </summary>
    private static string EscapeJsonString(string s) =>
        "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>日志专用：返回 Token 预览（首6 + … + 末4），短 Token 只给出长度。</summary>
    private static string PreviewToken(string? token)
    {
        if (string.IsNullOrEmpty(token)) return "(empty)";
        int len = token.Length;
        // E.g. a 12-character token prints as "***  (len=12)"; a 20-character one shows its first
        // 6 and last 4 characters.
        if (len <= 12) return $"***  (len={len})";
        return $"{token[..6]}…{token[^4..]}  (len={len})";
    }

    /// <summary>Parse JSON string value from raw JSON string, bypass serializer options.</summary>
    private static string? ExtractStringFromRaw(string json, string keyLiteral)
    {
        // 找 keyLiteral 后的首个字符串值：":..."
        int keyPos = json.IndexOf(keyLiteral, StringComparison.Ordinal);
        if (keyPos < 0) return null;
        // Finds the first occurrence of the key, then the next colon and the next quoted run, e.g.
        // {"payload":{"nonce":"abc"}} yields abc.
        int colonPos = json.IndexOf(':', keyPos + keyLiteral.Length);
        if (colonPos < 0) return null;
        int valueStart = json.IndexOf('"', colonPos + 1);
        if (valueStart < 0) return null;
        int valueEnd = json.IndexOf('"', valueStart + 1);
        if (valueEnd < 0) return null;
        var result = json[(valueStart + 1)..valueEnd];
        // An empty value is reported as null, the same as not found.
        return string.IsNullOrEmpty(result) ? null : result;
    }

    // ── 静态连接测试 ──────────────────────────────────────────────────────

    /// <summary>
    /// 对指定 OC 实例配置执行分步骤连接诊断。
    /// 不建立长连接，适合在设置界面做一次性测试。
    /// </summary>
    public static async Task<OcConnectionTestResult> TestFullAsync(
        OcInstanceConfig config,
        CancellationToken ct = default)
    {
        var steps = new List<OcConnectionTestStep>();
        var sw    = Stopwatch.StartNew();

        // Step 1: TCP
        var tcpStep = await TestTcpAsync(config, ct).ConfigureAwait(false);
        // Steps run in order and stop at the first failure; the result carries every step run so
        // far and that step's detail.
        steps.Add(tcpStep);
        if (!tcpStep.Success)
            return new OcConnectionTestResult(false, steps, tcpStep.Detail);

        // Step 2: TLS（如果启用）
        if (config.EffectiveUseTls)
        {
            var tlsStep = await TestTlsAsync(config, ct).ConfigureAwait(false);
            steps.Add(tlsStep);
            if (!tlsStep.Success)
                return new OcConnectionTestResult(false, steps, tlsStep.Detail);
        }
        else
        {
            // Plain ws connections still get a successful TLS entry, so the step list keeps the
            // same shape.
            steps.Add(new OcConnectionTestStep("TLS 握手", true, 0, "已跳过（非 TLS 连接）"));
        }

        // Step 3: WebSocket 升级
        var wsStep = await TestWebSocketHandshakeAsync(config, ct).ConfigureAwait(false);
        steps.Add(wsStep);
        if (!wsStep.Success)
            return new OcConnectionTestResult(false, steps, wsStep.Detail);

        // Step 4: OC RPC 连通性（channels.status）
        var rpcStep = await TestChannelsStatusAsync(config, ct).ConfigureAwait(false);
        steps.Add(rpcStep);

        // Overall success is the RPC step's success, since every earlier step has already passed
        // to get here.
        return new OcConnectionTestResult(
            rpcStep.Success,
            steps,
            rpcStep.Success ? null : rpcStep.Detail);
    }

    private static async Task<OcConnectionTestStep> TestTcpAsync(OcInstanceConfig config, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var uri  = new Uri(NormalizeWsUrl(config.WsUrl));
            // Uri.Port is -1 for a scheme with no known default port, in which case this fixed
            // port is tried.
            int port = uri.Port > 0 ? uri.Port : 18789;
            using var tcp    = new TcpClient();
            // TCP reachability is capped at five seconds, plus any caller cancellation.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var linked  = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            await tcp.ConnectAsync(uri.Host, port, linked.Token).ConfigureAwait(false);
            sw.Stop();
            return new OcConnectionTestStep("TCP 可达性", true, (int)sw.ElapsedMilliseconds,
                $"{uri.Host}:{port} 可达（{sw.ElapsedMilliseconds}ms）");
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new OcConnectionTestStep("TCP 可达性", false, (int)sw.ElapsedMilliseconds,
                ex.Message, "端口未开放。请确认 OC gateway 正在运行。");
        }
    }

    private static async Task<OcConnectionTestStep> TestTlsAsync(OcInstanceConfig config, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var uri  = new Uri(NormalizeWsUrl(config.WsUrl));
            // Falls back to 443 when the URI reports no port.
            int port = uri.Port > 0 ? uri.Port : 443;
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(uri.Host, port, ct).ConfigureAwait(false);
            // Validation mirrors the transport: Permissive mode accepts chain errors only, any
            // other mode accepts no errors.
            using var sslStream = new SslStream(tcp.GetStream(), false,
                (s, c, ch, e) => config.TlsMode == OcTlsMode.Permissive
                    ? (e & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0
                    : e == SslPolicyErrors.None);
            // The URI host is used as the TLS target name, so certificate name checks are made
            // against it.
            await sslStream.AuthenticateAsClientAsync(uri.Host).ConfigureAwait(false);
            sw.Stop();
            var cert = sslStream.RemoteCertificate as X509Certificate2;
            // Certificate subject and expiry are shown only when the remote certificate is
            // available as X509Certificate2.
            var info = cert == null ? "" : $"  证书: {cert.Subject}  到期: {cert.GetExpirationDateString()}";
            return new OcConnectionTestStep("TLS 握手", true, (int)sw.ElapsedMilliseconds,
                $"TLS 握手成功{info}");
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new OcConnectionTestStep("TLS 握手", false, (int)sw.ElapsedMilliseconds,
                ex.Message, "TLS 握手失败。如使用自签名证书，请将 TLS 模式设为「宽松」。");
        }
    }

    private static async Task<OcConnectionTestStep> TestWebSocketHandshakeAsync(
        OcInstanceConfig config, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.Zero;
            // ⚠️ 诊断通道也绝对不能设置 UseDefaultCredentials
            if (config.EffectiveUseTls && config.TlsMode == OcTlsMode.Permissive)
                ws.Options.RemoteCertificateValidationCallback = (s, c, ch, e) => (e & ~SslPolicyErrors.RemoteCertificateChainErrors) == 0;

            // Normalized the same way as the live connection so the test reaches the same
            // endpoint.
            var uri = new Uri(NormalizeWsUrl(config.WsUrl));
            ws.Options.SetRequestHeader("Origin", $"http://{uri.Host}:{uri.Port}");

            // A non-positive ConnectTimeoutSec falls back to 15 s here, as in
            // ConnectAndRunAsync. StartAsync uses the raw value instead.
            using var timeoutCts = new CancellationTokenSource(ConnectTimeoutSecOrDefault(config) * 1_000);
            using var linked     = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // The connect and the challenge wait share one timeout budget.
            await ws.ConnectAsync(uri, linked.Token).ConfigureAwait(false);

            // 等待 connect.challenge
            string? challengeNonce = await WaitForChallengeStaticAsync(ws, linked.Token).ConfigureAwait(false);

            // Closing uses only the caller's token, so the connect timeout no longer applies here.
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Test complete", ct);
            sw.Stop();

            // A null nonce is reported as a failed step even though the upgrade itself succeeded.
            if (challengeNonce != null)
                return new OcConnectionTestStep("WebSocket 升级", true, (int)sw.ElapsedMilliseconds,
                    $"WebSocket 连接成功，OC 握手帧已收到（nonce={challengeNonce[..Math.Min(8,challengeNonce.Length)]}…）");
            else
                return new OcConnectionTestStep("WebSocket 升级", false, (int)sw.ElapsedMilliseconds,
                    "WebSocket 已连接，但未收到 connect.challenge（OC 版本可能过旧）",
                    "请确认 OC 版本 ≥ 2026.2.26");
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new OcConnectionTestStep("WebSocket 升级", false, (int)sw.ElapsedMilliseconds,
                ex.Message, "WebSocket 升级失败。检查 OC gateway 路由和端口配置。");
        }
    }

    // 静态辅助：在 WebSocket 上等 challenge
    private static async Task<string?> WaitForChallengeStaticAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Each receive is decoded on its own from a 4 KiB buffer, so a challenge longer than that
        // or split across fragments is not matched.
        var buf = new byte[4096];
        // Up to 20 receives, each counted whether or not it holds a challenge.
        for (int i = 0; i < 20; i++)
        {
            if (ct.IsCancellationRequested) return null;
            try
            {
                var result = await ws.ReceiveAsync(new ArraySegment<byte>(buf), ct);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                var raw = Encoding.UTF8.GetString(buf, 0, result.Count);
                // Returns after the first challenge frame even if its nonce cannot be extracted,
                // giving null.
                if (raw.Contains("\"connect.challenge\""))
                    return ExtractStringFromRaw(raw, "\"nonce\"");
            }
            catch { return null; }
        }
        return null;
    }

    private static async Task<OcConnectionTestStep> TestChannelsStatusAsync(
        OcInstanceConfig config, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // A throwaway instance whose private handshake code is reused; the global values only
            // fill in its fields.
            var probe = new OcInstanceTransport("test-" + config.InstanceId[..8], config,
                globalReconnectInitMs: 1000, globalReconnectMaxMs: 16000,
                globalHeartbeatSec: 30, globalHeartbeatTimeout: 10,
                globalRpcTimeoutSec: 30, globalJitter: 0.2);

            // The single 15-second budget covers connect, handshake and the RPC together.
            using var probeCts = new CancellationTokenSource(OcHandshakeTimeoutMs);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, probeCts.Token);

            // 手动建立连接并完成三步握手
            probe._stopping = false;
            // StartAsync and MainLoopAsync are bypassed, so this probe has no reconnects and no
            // heartbeat loop.
            probe._ws = probe.CreateClientWebSocket();
            var uri = new Uri(NormalizeWsUrl(config.WsUrl));
            probe._ws.Options.SetRequestHeader("Origin", $"http://{uri.Host}:{uri.Port}");
            await probe._ws.ConnectAsync(uri, linked.Token).ConfigureAwait(false);
            await probe.AuthenticateAsync(linked.Token).ConfigureAwait(false);

            // Connected must be set by hand because CallAsync refuses to send in any other state.
            probe.SetState(TransportState.Connected);
            // Set so that StopAsync can cancel both background loops started below.
            probe._mainCts = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
            var loopToken = probe._mainCts.Token;
            _ = Task.Run(() => probe.SendLoopAsync(loopToken));
            _ = Task.Run(() => probe.ReceiveLoopAsync(loopToken));

            // 发一个轻量 RPC 验证 healthCheck
            var result = await probe.CallAsync("channels.status", null, 8, linked.Token).ConfigureAwait(false);
            // DisposeAsync runs StopAsync again before disposing the probe's resources.
            await probe.StopAsync().ConfigureAwait(false);
            await probe.DisposeAsync().ConfigureAwait(false);
            sw.Stop();

            if (result.IsSuccess)
            {
                // Counts the entries of the result's accounts array; a missing one counts as 0,
                // and a non-array value throws and is reported by the catch below.
                var channels = result.Result?["accounts"]?.AsArray();
                int count = channels?.Count ?? 0;
                return new OcConnectionTestStep("OC 认证 & RPC", true, (int)sw.ElapsedMilliseconds,
                    $"Token 有效，OC RPC 可达。频道数: {count}");
            }
            else
            {
                return new OcConnectionTestStep("OC 认证 & RPC", false, (int)sw.ElapsedMilliseconds,
                    result.ErrorMessage ?? "RPC 调用失败",
                    "检查 Token 是否有 operator.write 权限。");
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a handshake OcAuthException, ends up as a failed step
            // carrying its message.
            sw.Stop();
            return new OcConnectionTestStep("OC 认证 & RPC", false, (int)sw.ElapsedMilliseconds,
                ex.Message, "认证失败。检查 Token 是否正确。");
        }
    }

    /// <summary>
    /// A zero or negative configured timeout becomes 15 seconds.
    /// </summary>
    private static int ConnectTimeoutSecOrDefault(OcInstanceConfig config) =>
        config.ConnectTimeoutSec <= 0 ? 15 : config.ConnectTimeoutSec;

    // ── 兼容旧调用的简化静态方法 ──────────────────────────────────────────

    /// <summary>TCP 可达性测试。</summary>
    public static Task<OcConnectionTestStep> TestTcpStaticAsync(OcInstanceConfig config, CancellationToken ct = default)
        => TestTcpAsync(config, ct);

    /// <summary>TLS 证书测试。</summary>
    public static Task<OcConnectionTestStep> TestTlsStaticAsync(OcInstanceConfig config, CancellationToken ct = default)
        => TestTlsAsync(config, ct);

    /// <summary>WebSocket 升级 + connect.challenge 测试。</summary>
    public static Task<OcConnectionTestStep> TestWsStaticAsync(OcInstanceConfig config, CancellationToken ct = default)
        => TestWebSocketHandshakeAsync(config, ct);

    /// <summary>RPC 可用性测试（调用 channels.status）。</summary>
    public static Task<OcConnectionTestStep> TestRpcStaticAsync(OcInstanceConfig config, CancellationToken ct = default)
        => TestChannelsStatusAsync(config, ct);

    // ── IAsyncDisposable ──────────────────────────────────────────────────

    /// <summary>异步释放资源（停止传输层、关闭 WebSocket）。</summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        // Stopping first cancels the loops and closes the socket before the tokens, socket and
        // semaphores are disposed.
        await StopAsync().ConfigureAwait(false);

        _mainCts?.Dispose();
        _connCts?.Dispose();
        _ws?.Dispose();
        _sendSem.Dispose();
        _reconnectSem.Dispose();
    }
}
