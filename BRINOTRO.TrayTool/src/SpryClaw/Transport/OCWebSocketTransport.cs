/*
 * Keeps one JSON WebSocket connection to a gateway alive and routes RPC calls and event
 * notifications over it. StartAsync launches MainLoopAsync and SendLoopAsync, which run until
 * StopAsync cancels _mainCts. Each pass of the main loop runs ConnectAndRunAsync: open the socket,
 * run the challenge/connect/res handshake, then run ReceiveLoopAsync and HeartbeatLoopAsync side
 * by side until one ends, after which the loop waits with jittered exponential backoff and
 * reconnects. CallAsync queues a request frame and waits on a PendingRpcCall keyed by request id
 * in _pending, which ProcessIncomingFrame completes when the matching res frame arrives. Every
 * state change goes through SetState, which raises StateChanged.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Auth;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Protocol;

namespace BRINOTRO.TrayTool.SpryClaw.Transport
{
    /// <summary>
    /// WebSocket JSON-RPC 2.0 通信层。
    ///
    /// 设计要点：
    ///   • 三协程结构：主循环（重连）/ 接收循环 / 保活循环
    ///   • Channel 无阻塞发送队列，SemaphoreSlim(1,1) 确保并发安全
    ///   • ConcurrentDictionary 管理待响应 RPC 请求
    ///   • 指数退避 + 抖动重连策略
    ///   • 状态机 6 态，全程事件通知 UI 层
    /// </summary>
    public sealed class OCWebSocketTransport : IAsyncDisposable
    {
        // ───── 状态 ─────
        private volatile TransportState _state = TransportState.Stopped;
        /// <summary>
        /// Set by StopAsync before any cancellation, so IsConnected reports false at once, even
        /// while _state still reads Connected.
        /// </summary>
        private volatile bool _stopping;
        /// <summary>
        /// The value is read and written through Interlocked because a plain 64-bit read or write
        /// is not atomic on 32-bit runtimes; 0 means no timestamp has been set yet (see
        /// LastFrameSilenceMs).
        /// </summary>
        private long _lastFrameTickMs;  // Interlocked 写入的帧到达时间戳（TickCount64）
        private ClientWebSocket? _ws;
        /// <summary>
        /// Created by StartAsync and linked to its caller token. Cancelling it ends MainLoopAsync
        /// and SendLoopAsync, and through linking it also cancels _connCts.
        /// </summary>
        private CancellationTokenSource? _mainCts;
        /// <summary>
        /// Replaced on every connection attempt and linked to the main token. HeartbeatLoopAsync
        /// cancels it to tear down only the current connection while the main loop keeps running.
        /// </summary>
        private CancellationTokenSource? _connCts;
        /// <summary>
        /// Serialises the two writers of the socket, WsSendTextAsync during the handshake and
        /// SendLoopAsync afterwards, so only one SendAsync is ever in flight on the
        /// ClientWebSocket.
        /// </summary>
        private readonly SemaphoreSlim _sendSem   = new(1, 1);
        private readonly SemaphoreSlim _reconnectSem = new(1, 1);

        // ───── RPC 挂起表 ─────
        private readonly ConcurrentDictionary<string, PendingRpcCall> _pending = new();

        // ───── 发送队列 ─────
        private readonly Channel<byte[]> _sendQueue = System.Threading.Channels.Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(128)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
            });

        // ───── 配置 ─────
        private string _wsUrl           = "ws://127.0.0.1:18789/"; // 根路径，匹配真实 OC 4.05 服务端
        /// <summary>
        /// Configure can change these values at any time. _rpcTimeoutSec is read by each CallAsync,
        /// _wsUrl on each connection attempt, and _heartbeatSec on every heartbeat wait.
        /// _initDelayMs is read once when MainLoopAsync starts, and _maxDelayMs on each retry.
        /// </summary>
        private int    _rpcTimeoutSec   = 30;
        private int    _heartbeatSec    = 30;
        private int    _heartbeatTimeoutSec = 10;
        private int    _initDelayMs     = 1000;
        private int    _maxDelayMs      = 16000;
        private double _jitter          = 0.2;
        private string _authProtocol    = "v1";

        // ───── 单例 ─────
        private static readonly Lazy<OCWebSocketTransport> _instance =
            new(() => new OCWebSocketTransport());

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds the instance on first access only,
        /// even if several threads read Instance at the same moment.
        /// </summary>
        public static OCWebSocketTransport Instance => _instance.Value;

        // ── OC 握手常量 ────────────────────────────────────────────────────────
        private const string OcClientId         = "webchat-ui";   // TypeScript 字面量（OC 端实际广播的值，非 JS 映射后的 "gateway-client"）
        private const string OcClientMode       = "webchat";      // 对应 GATEWAY_CLIENT_MODES["WEBCHAT"]
        private const string OcClientVersion    = "1.0.0";
        private const string OcClientPlatform   = "browser";
        private const string OcRole             = "operator";
        private const int    OcProtocolVersion  = 3;
        private const int    OcHandshakeTimeoutMs = 15_000;  // 握手最大等待（ms）

        private const string Tag = "[Transport]";

        // ───── 事件 ─────
        public event EventHandler<TransportStateChangedArgs>? StateChanged;
        /// <summary>
        /// Raised synchronously on the receive loop for each event frame that is not filtered out.
        /// A slow handler delays the reading of the next frame. A handler that throws is caught in
        /// ProcessIncomingFrame and logged as a frame failure.
        /// </summary>
        public event EventHandler<TransportMessageArgs>?      NotificationReceived;

        public TransportState State    => _state;
        /// <summary>
        /// Both conditions are needed because StopAsync sets _stopping first and then moves _state
        /// through Stopping to Stopped.
        /// </summary>
        public bool           IsConnected => _state == TransportState.Connected && !_stopping;

        // ─────────────────────────────────────────────
        //  公共生命周期 API
        // ─────────────────────────────────────────────

        /// <summary>
        /// 配置传输参数（连接前调用）
        /// </summary>
        public void Configure(
            string wsUrl,
            int rpcTimeoutSec     = 30,
            int heartbeatSec      = 30,
            int heartbeatTimeoutSec = 10,
            int reconnectInitMs   = 1000,
            int reconnectMaxMs    = 16000,
            double reconnectJitter = 0.2,
            string authProtocol   = "v1")
        {
            // Only stores the values and does not touch a live socket. Each value takes effect at
            // the point where the running loops next read it.
            _wsUrl               = wsUrl;
            _rpcTimeoutSec       = rpcTimeoutSec;
            _heartbeatSec        = heartbeatSec;
            _heartbeatTimeoutSec = heartbeatTimeoutSec;
            _initDelayMs         = reconnectInitMs;
            _maxDelayMs          = reconnectMaxMs;
            _jitter              = reconnectJitter;
            _authProtocol        = authProtocol;
        }

        /// <summary>
        /// 启动传输层（建立连接并进入主循环）
        /// </summary>
        public async Task StartAsync(CancellationToken ct = default)
        {
            // A second start is refused unless the transport is idle. Disconnected counts as idle
            // because MainLoopAsync leaves that state when it exits on its own.
            if (_state != TransportState.Stopped && _state != TransportState.Disconnected)
            {
                SpryLogger.Instance.Warn(Tag, $"StartAsync 被忽略：当前状态 {_state}");
                return;
            }

            SpryLogger.Instance.Info(Tag, $"Transport 启动。URL={_wsUrl}");

            _stopping  = false;
            // Linking means that cancelling the caller's token also stops both background loops,
            // just as StopAsync does.
            _mainCts   = CancellationTokenSource.CreateLinkedTokenSource(ct);

            SetState(TransportState.Disconnected);

            // 启动主循环与发送循环
            _ = Task.Run(() => MainLoopAsync(_mainCts.Token),  _mainCts.Token);
            // The send loop is started once for the whole run and survives reconnects, because it
            // reads the current _ws field for every frame it sends.
            _ = Task.Run(() => SendLoopAsync(_mainCts.Token),  _mainCts.Token);

            // 等待首次连接建立或超时（最多 15s）
            using var waitCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // Polls every 100ms for up to 15s and returns without an error if no connection is
            // made by then, so callers must check State or IsConnected afterwards. Cancelling ct
            // makes Task.Delay throw out of this method.
            while (!waitCts.IsCancellationRequested && _state != TransportState.Connected)
            {
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 停止传输层
        /// </summary>
        public async Task StopAsync()
        {
            SpryLogger.Instance.Info(Tag, "Transport 停止中...");
            // Stopping is set before cancellation so MainLoopAsync, which skips the Reconnecting
            // state when it sees Stopping, does not announce a reconnect while shutting down.
            SetState(TransportState.Stopping);
            _stopping = true;
            // Cancelling here ends MainLoopAsync, SendLoopAsync and, through the linked _connCts,
            // the receive and heartbeat loops of the current connection.
            _mainCts?.Cancel();

            // 尝试优雅关闭
            if (_ws?.State == WebSocketState.Open)
            {
                try
                {
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    // The close handshake gets at most 3 seconds. A timeout or any other failure
                    // is swallowed so that shutdown always goes on to fail pending calls.
                    await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure,
                                         "Client stopping", closeCts.Token);
                }
                catch { /* 超时忽略 */ }
            }

            // 取消所有挂起 RPC
            FailAllPending(new OperationCanceledException("Transport stopped"));

            // If MainLoopAsync exits after this point, it sees Stopped and leaves the state
            // unchanged instead of moving it back to Disconnected.
            SetState(TransportState.Stopped);
            SpryLogger.Instance.Info(Tag, "Transport 已停止。");
        }

        // ─────────────────────────────────────────────
        //  RPC 调用
        // ─────────────────────────────────────────────

        /// <summary>
        /// 发送 RPC 请求并等待响应（带超时）。
        /// 使用 OpenClaw 4.05 req/res/event 帧格式。
        /// </summary>
        public async Task<RpcResult> CallAsync(
            string              method,
            JsonNode?           @params        = null,
            int?                timeoutSeconds = null,
            CancellationToken   ct             = default)
        {
            // Returns a not-connected result at once rather than queueing a frame that
            // SendLoopAsync would drop while the socket is closed.
            if (!IsConnected)
                return RpcResult.NotConnected();

            var requestId = RpcIdGenerator.Next();
            var frame     = BuildOcReqFrame(requestId, method, @params);
            var bytes     = Encoding.UTF8.GetBytes(frame);

            // 注册挂起请求（TCS 在接收循环中完成）
            using var pending = new PendingRpcCall(requestId, ct);
            // The entry is registered before the frame is queued so that a response arriving very
            // quickly still finds its pending call.
            _pending[requestId] = pending;

            // 计算超时令牌（RPC 超时同时取消 TCS 等待）
            using var timeoutCts = new CancellationTokenSource(
                TimeSpan.FromSeconds(timeoutSeconds ?? _rpcTimeoutSec));

            // The linked token fires on either caller cancellation or timeout. Only the timeout
            // case is turned into RpcResult.Timeout below. A cancellation by the caller is not
            // caught and propagates as OperationCanceledException.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
                ct, timeoutCts.Token);

            try
            {
                // 发送
                await EnqueueSendAsync(bytes, linkedCts.Token)
                    .ConfigureAwait(false);

                // 等待响应（超时由 CancellationToken 控制，WaitAsync 接受 token）
                var t0 = Environment.TickCount64;
                // Completes when ProcessIncomingFrame removes this id from _pending and calls
                // Complete. The elapsed time from here to the response is recorded as RPC latency.
                var resp = await pending.Task.WaitAsync(linkedCts.Token)
                                             .ConfigureAwait(false);
                HealthMonitor.Instance.RecordRpcLatency(Environment.TickCount64 - t0);

                // A server-side failure (ok=false) still arrives as a normal response whose Error
                // carries code -32001, so it is returned here and not thrown.
                return new RpcResult(resp);
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                SpryLogger.Instance.Warn(Tag, $"RPC 超时: {method} (id={requestId})");
                return RpcResult.Timeout();
            }
            finally
            {
                // Removal runs on every path, so a response that arrives after a timeout finds no
                // entry and is dropped in ProcessIncomingFrame.
                _pending.TryRemove(requestId, out _);
            }
        }

        /// <summary>
        /// 发送 RPC 通知（OC req/res 帧格式，无需等待响应）
        /// </summary>
        public Task NotifyAsync(
            string              method,
            JsonNode?           @params = null,
            CancellationToken   ct      = default)
        {
            // Uses the same req frame format as CallAsync but registers no pending entry, so any
            // res frame for this id is ignored. Unlike CallAsync it does not check IsConnected,
            // and SendLoopAsync discards the frame if the socket is not open.
            var requestId = RpcIdGenerator.Next();
            var frame     = BuildOcReqFrame(requestId, method, @params);
            var bytes     = Encoding.UTF8.GetBytes(frame);
            return EnqueueSendAsync(bytes, ct);
        }

        // ─────────────────────────────────────────────
        //  主循环（含重连逻辑）
        // ─────────────────────────────────────────────

        private async Task MainLoopAsync(CancellationToken ct)
        {
            // attempt counts connection tries. The first pass (attempt 0) connects at once, and
            // every later pass waits first. With the defaults the waits are about 1000, 2000,
            // 4000, 8000 and 16000 ms, and then stay at 16000 ms.
            int attempt    = 0;
            int delayMs    = _initDelayMs;

            while (!ct.IsCancellationRequested)
            {
                // 首次直接连接
                if (attempt > 0)
                {
                    if (_state != TransportState.Stopping)
                        SetState(TransportState.Reconnecting);

                    // Each wait is varied by ±_jitter of its base. For example, base 4000 with
                    // jitter 0.2 gives a wait between 3200 and 4800 ms.
                    int jitteredMs = ApplyJitter(delayMs, _jitter);
                    SpryLogger.Instance.Info(Tag,
                        $"重连等待 {jitteredMs}ms (尝试 #{attempt})...");

                    HealthMonitor.Instance.RecordReconnect();

                    try { await Task.Delay(jitteredMs, ct); }
                    catch (OperationCanceledException) { break; }

                    // The base doubles only after a completed wait and is capped at _maxDelayMs.
                    // Example: 16000 doubled is 32000, which is capped back to 16000.
                    delayMs = Math.Min(delayMs * 2, _maxDelayMs);
                }

                if (ct.IsCancellationRequested) break;

                try
                {
                    // Counted before the call so that the failure log below reports the number of
                    // the try that just failed.
                    attempt++;
                    // A normal return ends the loop only when stopping; otherwise the connection
                    // was lost and another attempt follows.
                    await ConnectAndRunAsync(ct).ConfigureAwait(false);
                    // 正常退出（用户停止）
                    if (ct.IsCancellationRequested) break;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation ends the loop only when the main token itself was cancelled. A
                    // cancellation from a connection-level token is handled like any other failure
                    // and leads to another attempt.
                    break;
                }
                catch (Exception ex)
                {
                    // Any connect, handshake or socket error lands here and is only logged and
                    // reported. The while loop then retries after a backoff wait.
                    SpryLogger.Instance.Warn(Tag, $"连接失败 (#{attempt}): {ex.Message}");
                    HealthMonitor.Instance.RecordDisconnected();
                    HealthMonitor.Instance.Report("Transport",
                        ComponentHealth.Degraded, ex.Message);
                    // 继续重连
                }
            }

            // Stopped set by StopAsync is left alone. In every other case the loop's exit is
            // announced as Disconnected, which also lets StartAsync run again.
            if (_state != TransportState.Stopped)
                SetState(TransportState.Disconnected);

            SpryLogger.Instance.Info(Tag, "主循环退出。");
        }

        // ─────────────────────────────────────────────
        //  连接 + 握手 + 接收/保活循环
        // ─────────────────────────────────────────────

        private async Task ConnectAndRunAsync(CancellationToken ct)
        {
            SetState(TransportState.Connecting);

            // 每次重连创建新的 connCt
            _connCts?.Dispose();
            // The previous connection's token source is disposed before it is replaced, and the
            // new one is linked to the main token so that a stop cancels the connection too.
            _connCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var connToken = _connCts.Token;

            // 创建新 WebSocket（关闭旧的）
            _ws?.Dispose();
            // A ClientWebSocket cannot be reconnected once used, so every attempt creates a new
            // instance and disposes the old one.
            _ws = new ClientWebSocket();
            // The built-in keep-alive is switched off because liveness is judged by
            // HeartbeatLoopAsync from incoming frames.
            _ws.Options.KeepAliveInterval = TimeSpan.Zero; // 禁用内置保活，自建保活逻辑

            // OC 握手（HandshakeAsync）需要 Origin 与 Host 同源
            // 从目标 URL 派生 Origin，确保 OC 服务端握手允许连接
            // 例如 ws://127.0.0.1:18789/ → Origin: http://127.0.0.1:18789
            var wsUri = new Uri(NormalizeWsUrl(_wsUrl));
            var httpOrigin = $"http://{wsUri.Host}:{wsUri.Port}";
            _ws.Options.SetRequestHeader("Origin", httpOrigin);

            SpryLogger.Instance.Info(Tag, $"正在连接 {wsUri}  (Origin={httpOrigin})");

            // Throws on refusal or cancellation. MainLoopAsync catches the error and schedules a
            // retry.
            await _ws.ConnectAsync(wsUri, connToken).ConfigureAwait(false);

            SpryLogger.Instance.Info(Tag, "WebSocket TCP 已建立，开始 OC 三步握手...");

            // 握手（OC 三步握手）
            SetState(TransportState.Authenticating);

            // OC 握手在 TCP 可写后推进（通常几十 ms）
            await AuthenticateAsync(connToken).ConfigureAwait(false);

            // The state becomes Connected only after the handshake succeeds, so CallAsync refuses
            // work until the server has accepted the connect request.
            SetState(TransportState.Connected);
            HealthMonitor.Instance.RecordConnected();
            HealthMonitor.Instance.Report("Transport", ComponentHealth.Healthy, "已连接");

            // 启动接收和保活并发循环，直到任何一个结束
            using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(connToken);
            // The receive loop starts only after the handshake, so WsReceiveFrameAsync is never
            // awaited by two readers at once. ClientWebSocket allows only one receive at a time.
            var recvTask      = ReceiveLoopAsync(connToken);
            var heartbeatTask = HeartbeatLoopAsync(heartbeatCts.Token);

            // 任一结束（断开或异常）则终止本次连接
            await Task.WhenAny(recvTask, heartbeatTask).ConfigureAwait(false);
            // When the receive loop ends because the server closed or the socket failed, the
            // heartbeat loop would otherwise sleep through its next interval. Cancelling it lets
            // WhenAll finish promptly.
            heartbeatCts.Cancel();

            // 等待两个任务清理
            await Task.WhenAll(recvTask, heartbeatTask).ConfigureAwait(false);

            // Both loops catch their own exceptions, so a connection that drops reaches this line
            // and returns normally. MainLoopAsync then treats the normal return as a lost
            // connection and tries again.
            HealthMonitor.Instance.RecordDisconnected();
        }

        // ─────────────────────────────────────────────
        //  OC 三步握手逻辑
        //
        //  HS-1  等待 connect.challenge  (WebSocket 连接后立即发)
        //  HS-2  回复  { type:"req", method:"connect", params:{...} }
        //  HS-3  等待  { type:"res", ok:true, id:? }
        // ─────────────────────────────────────────────
        private async Task AuthenticateAsync(CancellationToken ct)
        {
            // The whole handshake shares one 15-second budget on top of the connection token.
            // Running out of time makes the receive calls return null, which shows up as a missing
            // challenge or a CLOSED result.
            using var hsCts     = new CancellationTokenSource(OcHandshakeTimeoutMs);
            using var linked    = CancellationTokenSource.CreateLinkedTokenSource(ct, hsCts.Token);
            var hsCt            = linked.Token;

            // ── HS-1: 等待 connect.challenge ────────────────────────────────
            SpryLogger.Instance.Info(Tag, "[HS-1] 等待 connect.challenge...");
            // Returns the nonce string, or null if 30 frames go by without a challenge or the
            // socket closes first.
            var rawChallenge = await WaitForChallengeAsync(hsCt).ConfigureAwait(false);

            // Throwing here sends control back to MainLoopAsync's general catch, which logs the
            // error and retries with backoff.
            if (rawChallenge == null)
                throw new InvalidOperationException(
                    "OC 握手失败：未收到 connect.challenge（超时或连接提前关闭）。\n" +
                    "  排查: OC 是否在线？URL=" + _wsUrl + "  端口是否为 18789？");

            SpryLogger.Instance.Info(Tag, $"[HS-1] 收到 challenge，nonce=" +
                    rawChallenge.Substring(0, Math.Min(8, rawChallenge.Length)) + "…");

            // ── HS-2: 发送 connect 请求 ──────────────────────────────────────
            // WebChat UI（Control UI WebChat）：仅 Gateway token，不发送设备身份
            string? token  = await OCAuthManager.Instance.GetTokenAsync(ct);
            // A missing token is sent as an empty string, so the connect frame is always
            // well-formed and the server decides whether to accept it.
            var authToken = token ?? string.Empty;

            var reqId  = RpcIdGenerator.Next();
            var hsFrame = BuildOcConnectFrame(reqId, authToken);

            SpryLogger.Instance.Info(Tag,
                $"[HS-2] 发送 connect req  id={reqId}  token={PreviewToken(authToken)}  client.id={OcClientId}");
            // Sent directly instead of through the send queue, because SendLoopAsync drops frames
            // when the socket is not open and the handshake must finish before normal traffic
            // begins.
            await WsSendTextAsync(hsFrame, hsCt).ConfigureAwait(false);

            // ── HS-3: 等待 res ok ────────────────────────────────────────────
            SpryLogger.Instance.Info(Tag, "[HS-3] 等待 res ok...");
            // Only a res frame whose id equals reqId ends the wait. Error frames for other ids are
            // skipped.
            var (ok, errCode, errMsg) = await WaitForResOkAsync(reqId, hsCt)
                                            .ConfigureAwait(false);

            if (!ok)
                throw new InvalidOperationException(
                    $"OC 认证失败: [{errCode ?? "?"}] {errMsg ?? "?"}\n" +
                    $"  clientId={OcClientId}  token={PreviewToken(authToken)}\n" +
                    $"  排查 1: Token 是否有效？请在诊断控制台 Tab I 运行 T1 Token 验证\n" +
                    $"  排查 2: OC 版本是否支持 protocol=3？");

            SpryLogger.Instance.Info(Tag, $"[HS-3] 握手成功  id={reqId}");
        }

        // ── 等待 connect.challenge ────────────────────────────────
        private async Task<string?> WaitForChallengeAsync(CancellationToken ct)
        {
            // Reads at most 30 frames. Frames that do not contain the challenge event name, such
            // as health broadcasts, are counted and skipped.
            int attempts = 0;
            while (attempts < 30)
            {
                if (ct.IsCancellationRequested) return null;

                // Null covers a closed socket, cancellation or the 15-second handshake timeout.
                // All of them end the search at once.
                var raw = await WsReceiveFrameAsync(ct).ConfigureAwait(false);
                if (raw == null) return null;

                // 过滤掉 OC 建立连接前偷发的非握手帧（health tick 等）
                if (raw.Contains("\"connect.challenge\""))
                {
                    try
                    {
                        // A typed parse is tried first. The raw-text scan is used if the payload
                        // has no string nonce or if deserialisation throws.
                        var frame = JsonSerializer.Deserialize<OcEventFrame>(raw, JsonRpcSerializer.Options);
                        if (frame?.Event == "connect.challenge")
                        {
                            // payload 在 4.05 是直接 JsonObject，用官方 Nodes API 取值
                            var nonce = frame.EventData?["nonce"]?.GetValue<string>();
                            if (string.IsNullOrEmpty(nonce))
                            {
                                // 降级：直接从原始 JSON 文本中提取 nonce 值
                                // 格式: {"type":"event","event":"connect.challenge","payload":{"nonce":"xxx","ts":...}}
                                nonce = ExtractStringFromRaw(raw, "\"nonce\"");
                            }
                            // A challenge frame without a usable nonce does not end the wait. It
                            // counts as one attempt and reading goes on.
                            if (!string.IsNullOrEmpty(nonce)) return nonce;
                        }
                    }
                    catch
                    {
                        // frame 解析失败，尝试直接从原始文本提取
                        var nonce = ExtractStringFromRaw(raw, "\"nonce\"");
                        if (!string.IsNullOrEmpty(nonce)) return nonce;
                    }
                }

                // Counted on every path that does not return, so the loop is bounded even if the
                // server sends only unrelated frames.
                attempts++;
            }
            return null;
        }

        /// <summary>
        /// 降级提取：从原始 JSON 文本中定位 key= 后的第一个双引号字符串值。
        /// 格式假设：... "key":"value" ...
        /// </summary>
        private static string? ExtractStringFromRaw(string json, string keyLiteral)
        {
            // Ordinal search for the quoted key text. It finds the first occurrence anywhere in
            // the string, not only at one nesting level.
            int keyIdx = json.IndexOf(keyLiteral, StringComparison.Ordinal);
            if (keyIdx < 0) return null;

            // 找 : 然后找下一个 "
            int colonIdx = json.IndexOf(':', keyIdx + keyLiteral.Length);
            if (colonIdx < 0) return null;

            // Takes the first double quote after the colon. For {"nonce":"ab12","ts":5} with key
            // "nonce" it finds the quote before ab12.
            int firstQuote = json.IndexOf('"', colonIdx + 1);
            if (firstQuote < 0) return null;

            // The value runs up to the next double quote character, so in the example above the
            // closing quote after ab12 ends it and ab12 is returned.
            int secondQuote = json.IndexOf('"', firstQuote + 1);
            if (secondQuote < 0) return null;

            // An empty value such as "nonce":"" is returned as null, so callers treat it the same
            // as a missing key.
            var value = json.Substring(firstQuote + 1, secondQuote - firstQuote - 1);
            return string.IsNullOrEmpty(value) ? null : value;
        }

        // ── 等待 res ok ───────────────────────────────────────────
        private async Task<(bool ok, string? errCode, string? errMsg)> WaitForResOkAsync(
            string requestId, CancellationToken ct)
        {
            // Reads at most 40 frames. A frame counts as one attempt when it does not mention res,
            // has another id, or fails to parse.
            int attempts = 0;
            while (attempts < 40)
            {
                if (ct.IsCancellationRequested)
                    return (false, "CANCELLED", null);

                var raw = await WsReceiveFrameAsync(ct).ConfigureAwait(false);
                // WsReceiveFrameAsync also returns null when the token is cancelled, so a
                // handshake timeout during a receive shows up as CLOSED rather than CANCELLED.
                if (raw == null)
                    return (false, "CLOSED", null);

                // A cheap text filter before deserialisation. Only frames containing the quoted
                // word res are parsed as OcResFrame.
                if (raw.Contains("\"res\""))
                {
                    try
                    {
                        var frame = JsonSerializer.Deserialize<OcResFrame>(raw, JsonRpcSerializer.Options);
                        // A frame that parses to a different id is skipped, and so is one whose id
                        // is null.
                        if (frame?.Id != requestId) { attempts++; continue; }

                        return frame.Ok
                            ? (true, null, null)
                            : (false, frame.Error?.Code, frame.Error?.Message);
                    }
                    catch { attempts++; continue; }
                }

                attempts++;
            }

            // Reached only after 40 non-matching frames. A quiet server instead runs into the
            // 15-second handshake timeout.
            return (false, "TIMEOUT", "未在规定帧数内收到 res 帧");
        }

        // ── 构建 OC connect 帧（TypeScript 端确认字段顺序）───────
        private static string BuildOcConnectFrame(string reqId, string authToken)
        {
            // Both values are quoted and escaped before they are concatenated into the hand-built
            // JSON text.
            var tokenJson = EscapeJsonString(authToken);
            var reqIdJson = EscapeJsonString(reqId);

            // 字段顺序须与 TypeScript ConnectParams 声明顺序一致
            return "{\"type\":\"req\",\"id\":" + reqIdJson + ",\"method\":\"connect\",\"params\":{" +
                   $"\"minProtocol\":{OcProtocolVersion}" +
                   $",\"maxProtocol\":{OcProtocolVersion}" +
                   ",\"client\":{\"id\":" + EscapeJsonString(OcClientId) + ",\"version\":" + EscapeJsonString(OcClientVersion) + ",\"mode\":" + EscapeJsonString(OcClientMode) + ",\"platform\":" + EscapeJsonString(OcClientPlatform) + "}" +
                   ",\"auth\":{\"token\":" + tokenJson + "}" +
                   ",\"role\":" + EscapeJsonString(OcRole) +
                   ",\"scopes\":[\"operator.write\",\"operator.admin\"]}}";
        }

        /// <summary>
        /// Builds the req envelope by hand. With id "7", method "m" and no params the result is
        /// {"type":"req","id":"7","method":"m","params":null}.
        /// </summary>
        private static string BuildOcReqFrame(string reqId, string method, JsonNode? @params)
        {
            var paramsJson = @params?.ToJsonString() ?? "null";
            return "{\"type\":\"req\",\"id\":" + EscapeJsonString(reqId) +
                   ",\"method\":" + EscapeJsonString(method) +
                   ",\"params\":" + paramsJson + "}";
        }

        /// <summary>
        /// Escapes only backslashes and double quotes, and backslashes first. Otherwise the
        /// backslash added for a quote would itself be doubled. Example: a"b becomes "a\"b".
        /// </summary>
        private static string EscapeJsonString(string s)
            => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>Token 隐私Preview: 显示前6后4 + 长度，完整token只存在内存</summary>
        private static string PreviewToken(string? token)
        {
            // Only a preview of the token is logged, never the full value.
            if (string.IsNullOrEmpty(token)) return "(empty)";
            var len = token.Length;
            // Tokens of 12 characters or fewer show only their length. A 20-character token shows
            // its first 6 and last 4 characters, then (len=20).
            if (len <= 12) return $"(len={len})";
            return $"{token[..6]}…{token[^4..]}  (len={len})";
        }

        // ── WebSocket URL 标准化 ──────────────────────────────────
        // OC 默认 loopback URL 为 ws://127.0.0.1:18789，
        // 实际服务端根路径为 /。此处确保末尾带斜杠。
        private static string NormalizeWsUrl(string url)
        {
            // An empty URL falls back to the built-in local default.
            if (string.IsNullOrEmpty(url))
                return "ws://127.0.0.1:18789/";
            // 去掉已有末尾斜杠再统一加一个
            url = url.TrimEnd('/') + "/";
            // 确保协议前缀
            if (!url.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
                url = "ws://" + url;
            return url;
        }

        // ── 接收循环 ─────────────────────────────────────────────
        // OC 4.05 Gateway 发送两种帧格式，均通过此循环路由：
        //   {type:"event", event:"agent",   payload:{stream:"lifecycle"/"assistant", data:{...}}}
        //   {type:"event", event:"chat",    payload:{state:"started"/"delta"/"final", message:{...}}}
        //   {type:"res",   ok:false, error:{code:"INVALID_REQUEST", message:"..."}}
        // ─────────────────────────────────────────────
        private async Task ReceiveLoopAsync(CancellationToken ct)
        {
            try
            {
                // Also stops as soon as the socket leaves the Open state, for example after a
                // close frame or an abort.
                while (!ct.IsCancellationRequested && _ws?.State == WebSocketState.Open)
                {
                    var raw = await WsReceiveFrameAsync(ct).ConfigureAwait(false);
                    if (raw == null) break; // 连接已关闭

                    // 任何帧到达均刷新保活计时器
                    Interlocked.Exchange(ref _lastFrameTickMs, Environment.TickCount64);
                    HealthMonitor.Instance.RecordMessageReceived();
                    // The timestamp is refreshed before filtering, so even tick or health frames
                    // that ProcessIncomingFrame discards keep the heartbeat check satisfied.
                    ProcessIncomingFrame(raw);
                }
            }
            catch (WebSocketException ex) when (ct.IsCancellationRequested)
            {
                SpryLogger.Instance.Debug(Tag, $"接收循环取消: {ex.Message}");
            }
            catch (OperationCanceledException) { /* 正常取消 */ }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, $"接收循环异常", ex);
            }
        }

        /// <summary>
        /// The frame is parsed twice: first into a small envelope to tell res from event, then into
        /// the full type for that kind. Any exception, including one thrown by a
        /// NotificationReceived handler, is logged and counted as a message error without stopping
        /// the receive loop.
        /// </summary>
        private void ProcessIncomingFrame(string raw)
        {
            try
            {
                // 先探测 type 字段区分 res / event / challenge
                var envelope = JsonSerializer.Deserialize<OcFrameEnvelope>(raw, JsonRpcSerializer.Options);
                if (envelope == null) return;

                if (envelope.IsRes)
                {
                    // OC res 帧: {type:"res", id:"<reqId>", ok:true/false, payload:{...}/error:{...}}
                    if (envelope.Id != null && _pending.TryRemove(envelope.Id, out var pending))
                    {
                        // Parsed again in full only after TryRemove has found a waiting call, so
                        // responses nobody is waiting for cost just the envelope parse.
                        var resFrame = JsonSerializer.Deserialize<OcResFrame>(raw, JsonRpcSerializer.Options);
                        // The server's res shape is converted into a JsonRpcResponse. ok=false
                        // becomes an error with the fixed code -32001 and the server's message, or
                        // a message built from the server code if no message text is present.
                        var normalized = new JsonRpcResponse
                        {
                            Id     = resFrame!.Id,
                            Result = resFrame.Result,
                            Error  = resFrame.Ok ? null : new JsonRpcError
                            {
                                Code    = -32001,  // 自定义：res.ok=false(INVALID_REQUEST等)
                                Message = resFrame.Error?.Message ?? $"OC error code={resFrame.Error?.Code}",
                            },
                        };
                        // TryRemove above ensures each pending call is completed at most once,
                        // even if the same id arrives twice.
                        pending.Complete(normalized);
                    }
                }
                else if (envelope.IsEvent && envelope.Event != null)
                {
                    // OC event 帧:
                    //   {type:"event", event:"agent", payload:{stream:"lifecycle"/"assistant", data:{...}}}
                    //   {type:"event", event:"chat",  payload:{state:"started"/"delta"/"final", message:{...}}}
                    // payload 在 4.05 已是直接 JsonObject（非字符串），用官方 Nodes API 提取
                    // chat 事件内部的 message 字段同样是直接对象
                    // 过滤掉高频且无业务意义的心跳/系统事件，避免污染日志缓存
                    switch (envelope.Event)
                    {
                        // These events are dropped without raising NotificationReceived. They have
                        // already refreshed the heartbeat timestamp in ReceiveLoopAsync.
                        case "tick":   // 每 ~15s 一次的状态心跳
                        case "health": // 定时健康检查广播
                        case "ping":   // 平台心跳
                            return;
                    }

                    // 对外通知：payload 直接转为 JsonNode（官方 API）
                    JsonNode? eventData = null;
                    try
                    {
                        var evFrame = JsonSerializer.Deserialize<OcEventFrame>(raw, JsonRpcSerializer.Options);
                        eventData = evFrame?.EventData;
                        SpryLogger.Instance.Trace(Tag,
                            $"事件帧: event={envelope.Event} " +
                            $"hasPayload={evFrame?.Payload != null} hasData={evFrame?.Data != null} " +
                            $"resolved={eventData != null}");
                    }
                    catch { /* 忽略解析失败 */ }

                    // The event is raised even when payload extraction failed, with Params left
                    // null, so subscribers always see the event name.
                    NotificationReceived?.Invoke(this, new TransportMessageArgs
                    {
                        Method = envelope.Event,
                        Params = eventData,
                    });
                }
            }
            catch (Exception ex)
            {
                // At most the first 200 characters of the raw frame are logged.
                SpryLogger.Instance.Error(Tag,
                    $"帧解析失败: {ex.Message} | raw={raw[..Math.Min(200, raw.Length)]}");
                HealthMonitor.Instance.RecordMessageError();
            }
        }

        // ─────────────────────────────────────────────
        //  保活循环
        // ─────────────────────────────────────────────
        private async Task HeartbeatLoopAsync(CancellationToken ct)
        {
            // 初始化保活计时器
            Interlocked.Exchange(ref _lastFrameTickMs, Environment.TickCount64);

            // 超时阈值：保活间隔 × 3（单位 ms）
            // 当前 _heartbeatSec=30s → threshold=90s
            // 真实 OC 场景：agent 执行长推理时可能 60s+ 无帧，30s 会频繁误判。
            long threshold = (_heartbeatSec * 3L) * 1000L;

            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // 等待保活间隔
                    await Task.Delay(TimeSpan.FromSeconds(_heartbeatSec), ct).ConfigureAwait(false);

                    if (ct.IsCancellationRequested) break;

                    // 检查距上次帧到达的时长
                    long now            = Environment.TickCount64;
                    // The timestamp is written by the receive loop on another thread, so it is
                    // read atomically here.
                    long silenceMs      = Interlocked.Read(ref _lastFrameTickMs);
                    long elapsed        = now - silenceMs;

                    // With the default _heartbeatSec of 30 the threshold is 90000 ms. Checks run
                    // every 30 seconds, so silence is detected between 90 and about 120 seconds
                    // after the last frame.
                    if (elapsed > threshold)
                    {
                        // 发现静默超时，主动掐断连接，触发 MainLoopAsync 重连
                        SpryLogger.Instance.Warn(Tag,
                            $"保活超时：{elapsed / 1000}s 无帧到达（阈值={threshold / 1000}s），触发重连。");

                        HealthMonitor.Instance.Report("Transport",
                            ComponentHealth.Degraded, $"保活超时 {elapsed / 1000}s");

                        // Cancelling the connection token makes the pending receive return null,
                        // which ends ReceiveLoopAsync. ConnectAndRunAsync then returns normally,
                        // and because the main token is not cancelled, MainLoopAsync starts a
                        // reconnect.
                        _connCts?.Cancel(); // 取消接收+保活两个并发循环 → WhenAny 返回 → Dispose → Reconnecting
                        return; // 正常返回交由 ConnectAndRunAsync 结束并重连
                    }

                    SpryLogger.Instance.Debug(Tag,
                        $"保活检查 OK：上次帧 {elapsed}ms 前  阈值={threshold}ms");
                }
            }
            catch (OperationCanceledException) { /* 正常 */ }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, "保活循环异常", ex);
                _connCts?.Cancel();
            }
        }

        /// <summary>获取上次帧到达至今的毫秒数（供外部监控）</summary>
        public long LastFrameSilenceMs
        {
            get
            {
                // Returns -1 until HeartbeatLoopAsync of the first connection has stored a
                // timestamp, and otherwise the milliseconds since the last frame or heartbeat
                // start.
                long t = Interlocked.Read(ref _lastFrameTickMs);
                return t != 0 ? Environment.TickCount64 - t : -1;
            }
        }

        // ─────────────────────────────────────────────
        //  WS 低级收发（带消息边界处理）
        // ─────────────────────────────────────────────

        /// <summary>
        /// 发送一个文本帧（带 SemaphoreSlim 并发保护）。
        /// </summary>
        private async Task WsSendTextAsync(string text, CancellationToken ct)
        {
            // Used only by the handshake. It writes to the socket directly and bypasses the
            // bounded queue.
            var bytes = Encoding.UTF8.GetBytes(text);
            // Takes the same semaphore as SendLoopAsync, so a handshake frame never overlaps
            // another SendAsync on the same socket.
            await _sendSem.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _ws!.SendAsync(
                    new ArraySegment<byte>(bytes),
                    WebSocketMessageType.Text,
                    endOfMessage: true,
                    ct).ConfigureAwait(false);
            }
            finally { _sendSem.Release(); }
        }

        /// <summary>
        /// 接收一个完整帧（处理多片段消息边界）。
        /// 返回 null 表示连接已关闭。
        /// </summary>
        private async Task<string?> WsReceiveFrameAsync(CancellationToken ct)
        {
            // Fragments are read 16 KB at a time and joined until EndOfMessage.
            var buffer    = new byte[16 * 1024];   // 每次接收 16KB
            var sb        = new StringBuilder();
            // A single stateful decoder spans all fragments, so a multi-byte UTF-8 character split
            // between two fragments still decodes correctly. It is flushed when EndOfMessage is
            // passed.
            var decoder   = Encoding.UTF8.GetDecoder();
            var chars     = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];

            try
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await _ws!.ReceiveAsync(
                        new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        SpryLogger.Instance.Info(Tag,
                            $"服务器关闭连接: {result.CloseStatus} {result.CloseStatusDescription}");
                        return null;
                    }

                    // Example: a 40 KB message arrives as three reads of 16, 16 and 8 KB, and the
                    // last read carries EndOfMessage=true.
                    int charCount = decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                    sb.Append(chars, 0, charCount);

                    // 防止超大帧导致内存问题
                    if (sb.Length > 2048 * 1024)
                    {
                        // The limit counts decoded characters, 2048×1024 of them. Returning null
                        // makes callers treat the oversized message as a closed connection, and
                        // ReceiveLoopAsync then ends.
                        SpryLogger.Instance.Warn(Tag, $"帧超过 {2048}KB 上限，丢弃");
                        return null;
                    }
                }
                while (!result.EndOfMessage);

                // An empty text message also yields null and so ends the receive loop the same way
                // a close does.
                return sb.Length > 0 ? sb.ToString() : null;
            }
            catch (OperationCanceledException) { return null; }
            catch (WebSocketException) { return null; }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag, $"WsReceive 异常: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 将数据入队发送（文本帧）。
        /// </summary>
        private async Task EnqueueSendAsync(byte[] data, CancellationToken ct)
        {
            try
            {
                // The queue is bounded at 128 frames with DropOldest, so when it is full this
                // write completes at once and the oldest queued frame is discarded. A cancelled
                // write is swallowed, leaving CallAsync's wait to report the timeout.
                await _sendQueue.Writer.WriteAsync(data, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { /* 正常退出 */ }
        }

        // 发送循环：从队列取数据写入 WebSocket
        private async Task SendLoopAsync(CancellationToken ct)
        {
            try
            {
                await foreach (var data in _sendQueue.Reader.ReadAllAsync(ct))
                {
                    // Frames dequeued while the socket is not open, for example during a
                    // reconnect, are discarded and not sent later.
                    if (_ws?.State != WebSocketState.Open) continue;

                    // Shares the semaphore with WsSendTextAsync, so queued traffic and handshake
                    // frames never send at the same time.
                    await _sendSem.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        await _ws.SendAsync(
                            new ArraySegment<byte>(data),
                            WebSocketMessageType.Text,
                            endOfMessage: true,
                            ct).ConfigureAwait(false);

                        HealthMonitor.Instance.RecordMessageSent();
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested)
                    {
                        // A failed send is logged and the frame is lost. A CallAsync waiting for
                        // it ends by timeout.
                        SpryLogger.Instance.Warn(Tag, $"发送失败: {ex.GetType().Name}: {ex.Message}");
                    }
                    finally { _sendSem.Release(); }
                }
            }
            catch (OperationCanceledException) { /* 正常退出 */ }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, "发送循环异常", ex);
            }
        }

        // ─────────────────────────────────────────────
        //  状态管理
        // ─────────────────────────────────────────────
        private void SetState(TransportState newState)
        {
            // The read and write are not atomic. Setting the current state again is a no-op and
            // raises no event.
            var prev = _state;
            if (prev == newState) return;

            _state = newState;
            SpryLogger.Instance.Debug(Tag, $"状态变化: {prev} → {newState}");

            // Handlers run synchronously on whichever thread changed the state, often a pool
            // thread of the main or heartbeat loop.
            StateChanged?.Invoke(this, new TransportStateChangedArgs
            {
                OldState = prev,
                NewState = newState,
            });
        }

        // ─────────────────────────────────────────────
        //  工具方法
        // ─────────────────────────────────────────────

        private void FailAllPending(Exception ex)
        {
            // Each pending call is failed with the given exception and removed.
            // ConcurrentDictionary allows removal during this enumeration.
            foreach (var kvp in _pending)
            {
                kvp.Value.Fail(ex);
                _pending.TryRemove(kvp.Key, out _);
            }
        }

        private static int ApplyJitter(int baseMs, double jitterRatio)
        {
            // Example: base 1000 with ratio 0.2 gives a range of 200, and Random.Next(-200, 201)
            // yields an offset from -200 to 200 inclusive.
            var range = (int)(baseMs * jitterRatio);
            return baseMs + Random.Shared.Next(-range, range + 1);
        }

        // ─────────────────────────────────────────────
        //  IAsyncDisposable
        // ─────────────────────────────────────────────
        public async ValueTask DisposeAsync()
        {
            // StopAsync runs first so the loops are cancelled and pending calls are failed before
            // the sockets, token sources and semaphores are disposed.
            await StopAsync().ConfigureAwait(false);
            _mainCts?.Dispose();
            _connCts?.Dispose();
            _ws?.Dispose();
            _sendSem.Dispose();
            _reconnectSem.Dispose();
        }
    }
}
