/*
 * Runs a single per-process signalling hub over WebSocket in one of three roles: Standalone,
 * Server on the leader, or Client on a follower. One semaphore serializes the switch and stop
 * calls. Each call tears down whatever ran before, then starts either an accept loop and heartbeat
 * loop (Server) or a reconnecting connect loop (Client), all tied to one cancellation source whose
 * presence defines IsRunning. On the server, a client is registered only after a hello carrying a
 * TTID and is answered with a cohort snapshot; node joins and departures are then broadcast to
 * every registered session. On the client, pushed messages go to host callbacks and the event bus,
 * and both sides record activity in one bounded event log.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Plus.Signal;

/// <summary>
/// TTNetSignalHub — Plus 信令中心。
/// 在 leader 机启动 Hub.Server（HTTP + WebSocket 监听），
/// 在 follower 机启动 Hub.Client（WebSocket 长连接 leader 的 Hub）。
/// 协议：SignalHello/SignalHelloAck 握手，SignalPing/SignalPong 心跳，事件广播，
/// PeerHint 上报，ConfigPush 预留。
/// 角色动态切换：Leader 选举后 SwitchToServer / SwitchToClient。
/// </summary>
public sealed class TTNetSignalHub : IAsyncDisposable
{
    private const string Tag = "[SignalHub]";
    /// <summary>
    /// Cap on the in-memory event log. AppendEvent drops the oldest entry once the count goes past
    /// it, so at most 100 entries are kept.
    /// </summary>
    private const int MaxEventLogEntries = 100;

    // 单例
    private static readonly Lazy<TTNetSignalHub> _instance =
        new(() => new TTNetSignalHub());
    /// <summary>
    /// Lazy&lt;T&gt; builds the hub on first access and, in its default thread-safe mode, hands
    /// every caller the same instance.
    /// </summary>
    public static TTNetSignalHub Instance => _instance.Value;

    // 配置与身份
    private TTNetSignalHubConfig _cfg = new();
    /// <summary>
    /// Sent as the ttid in this node's SignalHello and SignalHelloAck. It stays empty until
    /// Configure runs.
    /// </summary>
    private string _localTtid = string.Empty;
    /// <summary>
    /// Set by Configure and used as the server's listen port. The client works out the leader's hub
    /// port separately in StartClientInternal.
    /// </summary>
    private int _hubPort;
    /// <summary>
    /// Volatile because public methods such as BroadcastNodeJoinedAsync and SendPeerHint read it
    /// without taking the start/stop lock.
    /// </summary>
    private volatile SignalHubRole _role;
    /// <summary>
    /// Serializes SwitchToServerAsync, SwitchToClientAsync and StopAsync, so one stop-then-start
    /// transition finishes before another begins.
    /// </summary>
    private readonly SemaphoreSlim _startStopLock = new(1, 1);

    // 取消/生命周期
    private volatile CancellationTokenSource? _cts;

    // Server 端
    private HttpListener? _httpListener;
    /// <summary>
    /// Registered server sessions keyed by TTID. A session is added only after a valid SignalHello,
    /// and a second connection with the same TTID replaces the first in the map.
    /// </summary>
    private readonly ConcurrentDictionary<string, HubServerSession> _sessions = new();
    private Task? _serverAcceptTask;
    private Task? _serverHeartbeatTask;

    // Client 端
    private ClientWebSocket? _clientWs;
    /// <summary>
    /// Guards reads and swaps of _clientWs between the connect loop, StopInternalAsync and the
    /// public client methods.
    /// </summary>
    private readonly object _clientWsLock = new();
    private Task? _clientLoopTask;
    private string _clientLeaderIp = string.Empty;
    private int _clientLeaderPort;
    /// <summary>
    /// Written on each NodeJoined push. DateTime.MinValue means none has arrived yet.
    /// </summary>
    private DateTime _clientLastNodeJoined = DateTime.MinValue;

    // PeerHint 去重：ip → 最后一次广播时间
    private readonly ConcurrentDictionary<string, DateTime> _peerHintSeen = new();

    // 统一事件日志（Server+Client 两端均写入，最近 MaxEventLogEntries 条）
    private readonly List<SignalHubEventEntry> _eventLog = new();
    /// <summary>
    /// Guards _eventLog, a plain List that is written from many tasks.
    /// </summary>
    private readonly object _logLock = new();

    /// <summary>
    /// Private, so Instance is the only way to obtain the hub.
    /// </summary>
    private TTNetSignalHub() { }

    // ────────────────────────────────────────────────
    // 公开属性
    // ────────────────────────────────────────────────

    /// <summary>由宿主 (TTNetFacade) 设置，用于响应 TTNet.Plus.Signal.Node.Joined。</summary>
    public Func<string, int, string?, CancellationToken, Task>? OnNodeJoined { get; set; }
    /// <summary>由宿主设置，用于响应 TTNet.Plus.Signal.Node.Left。</summary>
    public Action<string>? OnNodeLeft { get; set; }
    /// <summary>由宿主设置，Hub 推送 cohort snapshot 时使用。</summary>
    public Func<IReadOnlyList<(string Ip, string Ttid, int Port)>>? GetCohortMembers { get; set; }

    public SignalHubRole Role => _role;
    /// <summary>仅当 Role == Server 时有效。</summary>
    public int HubPort => _hubPort;
    /// <summary>
    /// True while a cancellation source is installed and not yet cancelled. StopInternalAsync swaps
    /// the source to null before cancelling it, so IsRunning turns false as soon as a stop begins.
    /// </summary>
    public bool IsRunning => _cts is { IsCancellationRequested: false };

    // ── 诊断快照 ──

    /// <summary>Client 端：当前连接的 Leader IP。</summary>
    public string ClientLeaderIp => _clientLeaderIp;

    /// <summary>Client 端：当前连接的 Leader Port。</summary>
    public int ClientLeaderPort => _clientLeaderPort;

    /// <summary>Client 端：WS 连接是否处于 Open 状态。</summary>
    public bool ClientIsConnected { get { lock (_clientWsLock) return _clientWs?.State == WebSocketState.Open; } }

    /// <summary>Client 端：最近一次收到 NodeJoined 的时间（UTC，MinValue=从未收到）。</summary>
    public DateTime ClientLastNodeJoined => _clientLastNodeJoined;

    /// <summary>Server 端：当前在线 client 数量。</summary>
    public int ServerClientCount => _sessions.Count;

    /// <summary>Server 端：returns a point-in-time snapshot of all connected sessions.</summary>
    public IReadOnlyList<HubClientSnapshot> GetServerClientSnapshots() =>
        _sessions.Values.Select(s => s.ToSnapshot()).ToList();

    /// <summary>返回事件日志快照（最新在末尾，最多 100 条）。</summary>
    public IReadOnlyList<SignalHubEventEntry> GetEventLog()
    {
        // Copies under the lock so callers can enumerate the result while new entries keep
        // arriving.
        lock (_logLock) return _eventLog.ToList();
    }

    /// <summary>清空事件日志。</summary>
    public void ClearEventLog()
    {
        lock (_logLock) _eventLog.Clear();
    }

    /// <summary>
    /// 由 TTNetFacade 启动监听后调用，配置 Hub 参数。
    /// 未配置 HubPort 时使用 listenPort + 1。
    /// </summary>
    public void Configure(int listenPort, TTNetSignalHubConfig cfg, string localTtid)
    {
        _cfg = cfg;
        _localTtid = localTtid;
        // A positive configured HubPort wins; otherwise the hub sits one above the listen port,
        // e.g. listenPort 5000 with HubPort 0 gives 5001. Configure does not restart a running
        // hub, so a changed port only applies from the next switch.
        _hubPort = cfg.HubPort > 0 ? cfg.HubPort : listenPort + 1;
        TTNetLogger.Info(TTNetTag.SignalHub,
            $"Configured: hubPort={_hubPort} heartbeat={cfg.HeartbeatIntervalSec}s " +
            $"maxConn={cfg.MaxHubConnections} dedup={cfg.PeerHintDeduplicateSec}s " +
            $"fallback={cfg.FallbackToStrategyD}");
    }

    // ────────────────────────────────────────────────
    // Start / Stop
    // ────────────────────────────────────────────────

    /// <summary>
    /// 切换到 Server 模式（当前节点成为 leader）。
    /// 已在 Server 模式时为 no-op；必须在 Configure() 之后调用（hubPort 必须已配置）。
    /// </summary>
    public async Task SwitchToServerAsync(CancellationToken externalCt = default)
    {
        // The enabled flag is checked before taking the lock, so a disabled hub leaves the current
        // role untouched.
        if (!_cfg.Enabled)
        {
            TTNetLogger.Info(TTNetTag.SignalHub, "SignalHub disabled, skipping SwitchToServer.");
            return;
        }

        await _startStopLock.WaitAsync(externalCt).ConfigureAwait(false);
        try
        {
            // Checked inside the lock, so two concurrent callers cannot both start a server. The
            // second one sees the first's running server and returns.
            if (_role == SignalHubRole.Server && IsRunning)
            {
                TTNetLogger.Info(TTNetTag.SignalHub, "SwitchToServer: already Server, no-op.");
                return;
            }

            // The previous role, server or client, is torn down first. This frees the listener
            // port and the shared cancellation source for the new role.
            await StopInternalAsync().ConfigureAwait(false);
            // If the listener fails to start, the exception reaches the caller and the hub stays
            // Standalone, because the stop above already reset the role.
            await StartServerInternalAsync(externalCt).ConfigureAwait(false);
        }
        finally { _startStopLock.Release(); }
    }

    /// <summary>
    /// 切换到 Client 模式，连接指定 leader 的 Hub 端口。
    /// leaderListenPort = leader 的 TCP 监听端口；Hub 端口 = 配置的 HubPort，未配置时为 leaderListenPort + 1。
    /// 已是 Client 且目标相同时为 no-op。
    /// </summary>
    public async Task SwitchToClientAsync(string leaderIp, int leaderListenPort, CancellationToken externalCt = default)
    {
        if (!_cfg.Enabled)
        {
            TTNetLogger.Info(TTNetTag.SignalHub, "SignalHub disabled, skipping SwitchToClient.");
            return;
        }
        if (string.IsNullOrWhiteSpace(leaderIp))
        {
            TTNetLogger.Warning(TTNetTag.SignalHub, "SwitchToClient: leaderIp is empty, skipping.");
            return;
        }

        await _startStopLock.WaitAsync(externalCt).ConfigureAwait(false);
        try
        {
            // The target port is computed with the same rule as StartClientInternal. A repeat call
            // for the same leader and port therefore keeps the existing connection instead of
            // dropping and redialing it.
            if (_role == SignalHubRole.Client && IsRunning
                && _clientLeaderIp == leaderIp
                && _clientLeaderPort == (_cfg.HubPort > 0 ? _cfg.HubPort : leaderListenPort + 1))
            {
                TTNetLogger.Info(TTNetTag.SignalHub, $"SwitchToClient: already Client to {leaderIp}, no-op.");
                return;
            }

            await StopInternalAsync().ConfigureAwait(false);
            // Starts the connect loop in the background and returns without waiting for the
            // connection to open.
            StartClientInternal(leaderIp, leaderListenPort, externalCt);
        }
        finally { _startStopLock.Release(); }
    }

    /// <summary>停止 Hub（关闭 Server 或 Client，切换为 Standalone）。</summary>
    public async Task StopAsync()
    {
        await _startStopLock.WaitAsync().ConfigureAwait(false);
        try { await StopInternalAsync().ConfigureAwait(false); }
        finally { _startStopLock.Release(); }
    }

    private async Task StopInternalAsync()
    {
        // Taking the source atomically makes it the marker of a running role. A null result means
        // nothing was started, and only the caller that took a non-null source performs the
        // teardown.
        var prevCts = Interlocked.Exchange(ref _cts, null);
        if (prevCts == null) { _role = SignalHubRole.Standalone; return; }

        TTNetLogger.Info(TTNetTag.SignalHub, $"Stopping (role={_role})…");
        _role = SignalHubRole.Standalone;
        // Cancelling first signals every loop tied to this source. Stopping the listener next
        // unblocks the pending GetContextAsync, which does not take the token.
        prevCts.Cancel();

        // 关闭 HttpListener
        try { _httpListener?.Stop(); } catch { }
        try { _httpListener?.Close(); } catch { }
        _httpListener = null;

        // 等待 server 任务完成
        await SafeWait(_serverAcceptTask,    timeoutMs: 2000).ConfigureAwait(false);
        await SafeWait(_serverHeartbeatTask, timeoutMs: 2000).ConfigureAwait(false);
        _serverAcceptTask    = null;
        _serverHeartbeatTask = null;

        // 关闭所有会话
        var sessions = _sessions.Values.ToList();
        // The session map and the PeerHint dedup table are cleared before the sessions are
        // disposed, so a later server role starts with no sessions and no suppressed IPs.
        _sessions.Clear();
        _peerHintSeen.Clear();
        foreach (var s in sessions)
            await s.DisposeAsync().ConfigureAwait(false);

        // 等待 client 任务完成
        await SafeWait(_clientLoopTask, timeoutMs: 2000).ConfigureAwait(false);
        _clientLoopTask = null;
        ClientWebSocket? ws;
        // The socket is detached under the lock, so the public client methods stop seeing it
        // before it is closed and disposed.
        lock (_clientWsLock) { ws = _clientWs; _clientWs = null; }
        if (ws != null)
        {
            try
            {
                using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                if (ws.State == WebSocketState.Open)
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "stop", closeCts.Token)
                             .ConfigureAwait(false);
            }
            catch { }
            finally { ws.Dispose(); }
        }

        // Disposed last, after every task that used its token has been waited on.
        prevCts.Dispose();
        TTNetLogger.Info(TTNetTag.SignalHub, "Stopped.");
    }

    // ────────────────────────────────────────────────
    // Server 端实现
    // ────────────────────────────────────────────────

    private async Task StartServerInternalAsync(CancellationToken externalCt)
    {
        // Linked to the caller's token, so cancelling that token also stops the server loops.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        var listener = new HttpListener();
        // The '+' host binds every host name on the port, and only requests under /signal/ reach
        // this listener.
        listener.Prefixes.Add($"http://+:{_hubPort}/signal/");
        try
        {
            listener.Start();
        }
        catch (HttpListenerException ex)
        {
            // On failure the listener and cancellation source are released, the failure goes to
            // the event log, and the exception is rethrown. _cts and the role stay as the earlier
            // stop left them.
            try { listener.Close(); } catch { }
            cts.Dispose();
            TTNetLogger.Error(TTNetTag.SignalHub,
                $"Hub server failed to start on port {_hubPort}: {ex.Message}");
            AppendEvent("ServerStartFailed", $"port={_hubPort} err={ex.Message}");
            throw;
        }
        _httpListener = listener;
        // The source is published only after the listener has started, so IsRunning becomes true
        // only for a server that is actually listening.
        Volatile.Write(ref _cts, cts);
        _role = SignalHubRole.Server;

        // The loops get the source's token directly. Passing CancellationToken.None to Task.Run
        // only means the start itself is never skipped.
        _serverAcceptTask    = Task.Run(() => ServerAcceptLoopAsync(cts.Token), CancellationToken.None);
        _serverHeartbeatTask = Task.Run(() => ServerHeartbeatLoopAsync(cts.Token), CancellationToken.None);
        TTNetLogger.Info(TTNetTag.SignalHub,
            $"Hub server listening on port {_hubPort} (path=/signal/)");
        AppendEvent("ServerStarted", $"port={_hubPort}");
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private void StartClientInternal(string leaderIp, int leaderListenPort, CancellationToken externalCt)
    {
        _clientLeaderIp   = leaderIp;
        // Same port rule as Configure, but applied to the leader's listen port, e.g. leader port
        // 6000 with HubPort 0 dials 6001.
        _clientLeaderPort = _cfg.HubPort > 0 ? _cfg.HubPort : leaderListenPort + 1;
        var cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        Volatile.Write(ref _cts, cts);
        _role = SignalHubRole.Client;
        _clientLoopTask = Task.Run(() => ClientConnectLoopAsync(cts.Token), CancellationToken.None);
        TTNetLogger.Info(TTNetTag.SignalHub,
            $"Starting Hub client → ws://{leaderIp}:{_clientLeaderPort}/signal/");
        AppendEvent("ClientConnecting", $"hub=ws://{leaderIp}:{_clientLeaderPort}/signal/");
    }

    private async Task ServerAcceptLoopAsync(CancellationToken ct)
    {
        TTNetLogger.Debug(TTNetTag.SignalHub, "Server accept loop started.");
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var listener = _httpListener;
                // The listener is re-read on each pass. StopInternalAsync sets it to null, which
                // ends the loop.
                if (listener == null) break;

                var ctx = await listener.GetContextAsync().ConfigureAwait(false);

                // A plain HTTP request to /signal/ gets a 400, and the loop moves on to the next
                // request.
                if (!ctx.Request.IsWebSocketRequest)
                {
                    ctx.Response.StatusCode = 400;
                    ctx.Response.Close();
                    continue;
                }

                // Only sessions that completed the hello are in the map, so connections still in
                // the handshake do not count toward the limit. At the limit, new connections get a
                // 503 before any WebSocket upgrade.
                if (_sessions.Count >= _cfg.MaxHubConnections)
                {
                    TTNetLogger.Warning(TTNetTag.SignalHub,
                        $"Hub connection limit ({_cfg.MaxHubConnections}) reached; rejecting.");
                    ctx.Response.StatusCode = 503;
                    ctx.Response.Close();
                    continue;
                }

                // 每个连接在独立 task 中处理，不阻塞 accept loop
                _ = Task.Run(() => HandleServerSessionAsync(ctx, ct), CancellationToken.None);
            }
            catch (HttpListenerException ex) when (ex.ErrorCode == 995 || ct.IsCancellationRequested)
            {
                // A listener error with code 995, or any listener error after cancellation, ends
                // the loop as a normal shutdown.
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (Exception ex)
            {
                TTNetLogger.Error(TTNetTag.SignalHub, $"Accept loop error: {ex.Message}");
                // Other errors are logged and retried after a 200 ms pause.
                await SafeDelay(200, ct).ConfigureAwait(false);
            }
        }
        TTNetLogger.Debug(TTNetTag.SignalHub, "Server accept loop stopped.");
    }

    /// <summary>
    /// Runs one connection from upgrade to teardown: handshake, registration, acknowledgement, then
    /// the receive loop. The finally block unregisters the session and notifies the others, however
    /// the session ended.
    /// </summary>
    private async Task HandleServerSessionAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        HubServerSession? session = null;
        var remoteEp = ctx.Request.RemoteEndPoint?.ToString() ?? "unknown";
        try
        {
            // Upgrades the HTTP request to a WebSocket with no subprotocol. The remote endpoint
            // string is kept only for logs and events.
            var wsCtx = await ctx.AcceptWebSocketAsync(subProtocol: null).ConfigureAwait(false);
            session = new HubServerSession(wsCtx.WebSocket, remoteEp);

            TTNetLogger.Info(TTNetTag.SignalHub, $"New WS connection from {remoteEp}");

            // Step 1: 等待 SignalHello（5 秒超时）
            using var helloCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The hello must arrive within five seconds. On timeout ReceiveMessageAsync returns
            // null, and the connection is rejected the same way as for a wrong message type.
            helloCts.CancelAfter(TimeSpan.FromSeconds(5));

            var helloMsg = await ReceiveMessageAsync(session.Ws, helloCts.Token).ConfigureAwait(false);
            // A null message covers close frames, timeouts, socket errors and unparseable JSON. A
            // type property that is not a number throws instead, and the general catch ends the
            // session.
            if (helloMsg == null
                || !helloMsg.Value.TryGetProperty("type", out var helloTypeEl)
                || helloTypeEl.GetInt32() != (int)SignalMessageType.SignalHello)
            {
                TTNetLogger.Warning(TTNetTag.SignalHub, $"Expected SignalHello from {remoteEp}; closing.");
                await SendSignalErrorAsync(session.Ws, "expected_hello", ct).ConfigureAwait(false);
                return;
            }

            // A missing or JSON-null ttid becomes an empty string, which the next check rejects.
            var ttid = helloMsg.Value.TryGetProperty("ttid", out var ttidEl) ? ttidEl.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(ttid))
            {
                TTNetLogger.Warning(TTNetTag.SignalHub, $"SignalHello from {remoteEp} missing TTID; closing.");
                await SendSignalErrorAsync(session.Ws, "missing_ttid", ct).ConfigureAwait(false);
                return;
            }

            session.Ttid = ttid;
            // The indexer overwrites any older session with the same TTID. That older session's
            // finally block then removes only its own pair, finds the TTID still present, and so
            // broadcasts no NodeLeft for it.
            _sessions[ttid] = session;
            TTNetLogger.Info(TTNetTag.SignalHub, $"SignalHello OK: ttid={Short(ttid)} ep={remoteEp}");
            AppendEvent("ClientJoined", $"ttid={Short(ttid)} ep={remoteEp}");

            // Step 2: 回复 SignalHelloAck
            await SendHelloAckAsync(session.Ws, ct).ConfigureAwait(false);

            // Step 3: 心跳 + 消息收发 loop
            await ServerReceiveLoopAsync(session, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException wsEx)
        {
            TTNetLogger.Warning(TTNetTag.SignalHub, $"WS error from {remoteEp}: {wsEx.Message}");
        }
        catch (Exception ex)
        {
            TTNetLogger.Error(TTNetTag.SignalHub, $"Session error for {remoteEp}: {ex.Message}");
        }
        finally
        {
            if (session != null)
            {
                // The pair overload removes the entry only if it still maps to this session, so a
                // newer session that has replaced it stays registered.
                _sessions.TryRemove(new KeyValuePair<string, HubServerSession>(session.Ttid, session));
                // NodeLeft goes out only when no newer session holds the TTID, and the
                // IsNullOrEmpty check skips a session whose TTID was never assigned. The broadcast
                // is not awaited.
                if (!string.IsNullOrEmpty(session.Ttid) && !_sessions.ContainsKey(session.Ttid))
                {
                    AppendEvent("ClientLeft", $"ttid={Short(session.Ttid)} ep={remoteEp}");
                    // 通知其余 client 该节点掉线
                    _ = BroadcastAsync(BuildMessage(SignalMessageType.NodeLeft,
                        ("ttid", session.Ttid), ("reason", "disconnected")), CancellationToken.None);
                }
                // Disposal runs for every accepted session, including ones rejected during the
                // handshake.
                await session.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Loops until cancellation or until ReceiveMessageAsync returns null on a close frame, socket
    /// error or unparseable JSON. Returning hands control back to the caller's finally block.
    /// </summary>
    private async Task ServerReceiveLoopAsync(HubServerSession session, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var msg = await ReceiveMessageAsync(session.Ws, ct).ConfigureAwait(false);
            if (msg == null) break;

            // Messages without a type are ignored rather than ending the session.
            if (!msg.Value.TryGetProperty("type", out var typeEl)) continue;
            var msgType = (SignalMessageType)typeEl.GetInt32();

            switch (msgType)
            {
                case SignalMessageType.SignalPing:
                    await SendMessageAsync(session.Ws,
                        BuildMessage(SignalMessageType.SignalPong), ct).ConfigureAwait(false);
                    break;

                case SignalMessageType.SignalPong:
                    // client 对 Ping 的应答
                    session.RecordPongReceived();
                    break;

                case SignalMessageType.PeerHint:
                    await HandlePeerHintAsync(msg.Value, session.Ttid, ct).ConfigureAwait(false);
                    break;

                default:
                    TTNetLogger.Debug(TTNetTag.SignalHub, $"Unhandled type {msgType} from {Short(session.Ttid)}");
                    break;
            }
        }
    }

    /// <summary>
    /// Turns a client's PeerHint into a NodeJoined broadcast to every registered session, including
    /// the sender.
    /// </summary>
    private async Task HandlePeerHintAsync(JsonElement msg, string senderTtid, CancellationToken ct)
    {
        var ip = msg.TryGetProperty("ip",     out var ipEl)   ? ipEl.GetString() ?? "" : "";
        var port = msg.TryGetProperty("port", out var portEl) ? portEl.GetInt32() : 0;
        var ttid = msg.TryGetProperty("ttid", out var ttidEl) ? ttidEl.GetString() ?? "" : "";
        // A missing source defaults to PeerHint, so the broadcast source reads PeerHint/PeerHint.
        // A source that is present but JSON null becomes empty, giving PeerHint/.
        var src  = msg.TryGetProperty("source", out var srcEl) ? srcEl.GetString() ?? "" : "PeerHint";

        if (string.IsNullOrEmpty(ip)) return;

        // 去重：同一 ip 在 PeerHintDeduplicateSec 内只广播一次
        var now = DateTime.UtcNow;
        // This dedup window is shared with BroadcastNodeJoinedAsync through _peerHintSeen. With a
        // 30 s window, hints for one IP at t=0 and t=10 broadcast once, and a hint at t=31
        // broadcasts again.
        if (_peerHintSeen.TryGetValue(ip, out var lastSeen) &&
            (now - lastSeen).TotalSeconds < _cfg.PeerHintDeduplicateSec)
        {
            TTNetLogger.Debug(TTNetTag.SignalHub, $"PeerHint for {ip} deduplicated (window={_cfg.PeerHintDeduplicateSec}s).");
            return;
        }
        // The timestamp is stored before broadcasting, so the window runs from acceptance of the
        // hint, not from delivery.
        _peerHintSeen[ip] = now;

        TTNetLogger.Info(TTNetTag.SignalHub, $"PeerHint from {Short(senderTtid)}: ip={ip}:{port} src={src}");

        // 广播 Node.Joined
        var joinedMsg = BuildMessage(SignalMessageType.NodeJoined,
            ("ip", ip), ("port", port), ("ttid", ttid),
            ("discoverySource", $"PeerHint/{src}"));
        await BroadcastAsync(joinedMsg, ct).ConfigureAwait(false);
        AppendEvent("NodeJoined", $"ip={ip}:{port} ttid={Short(ttid)} src={src}");
    }

    /// <summary>
    /// Server 端公开方法：由宿主（PeerDiscovery）在 TCP 发现后主动触发广播。
    /// </summary>
    public Task BroadcastNodeJoinedAsync(string ip, int port, string? ttid, string discoverySource, CancellationToken ct = default)
    {
        // Only the server broadcasts. In any other role the call completes at once without
        // touching the dedup table.
        if (_role != SignalHubRole.Server) return Task.CompletedTask;
        if (string.IsNullOrEmpty(ip)) return Task.CompletedTask;

        // 去重
        var now = DateTime.UtcNow;
        // Uses the same per-IP window as PeerHints, so an IP announced by either path within
        // PeerHintDeduplicateSec is not announced again.
        if (_peerHintSeen.TryGetValue(ip, out var lastSeen) &&
            (now - lastSeen).TotalSeconds < _cfg.PeerHintDeduplicateSec)
        {
            return Task.CompletedTask;
        }
        _peerHintSeen[ip] = now;

        TTNetLogger.Info(TTNetTag.SignalHub,
            $"Broadcasting NodeJoined: ip={ip}:{port} src={discoverySource}");

        // A null ttid is sent as an empty string, which clients turn back into null before calling
        // OnNodeJoined.
        var json = BuildMessage(SignalMessageType.NodeJoined,
            ("ip", ip), ("port", port), ("ttid", ttid ?? string.Empty), ("discoverySource", discoverySource));
        AppendEvent("NodeJoined", $"ip={ip}:{port} ttid={Short(ttid ?? "")} src={discoverySource}");
        // The returned task completes when every send has finished or failed.
        return BroadcastAsync(json, ct);
    }

    /// <summary>
    /// Server 端公开方法：广播 NodeLeft（节点下线）。
    /// </summary>
    public Task BroadcastNodeLeftAsync(string ttid, string reason, CancellationToken ct = default)
    {
        // Unlike NodeJoined, departures are not deduplicated.
        if (_role != SignalHubRole.Server || string.IsNullOrEmpty(ttid))
            return Task.CompletedTask;

        AppendEvent("NodeLeft", $"ttid={Short(ttid)} reason={reason}");
        var json = BuildMessage(SignalMessageType.NodeLeft,
            ("ttid", ttid), ("reason", reason));
        return BroadcastAsync(json, ct);
    }

    /// <summary>
    /// Server 端公开方法：广播 Leader.Changed。
    /// </summary>
    public Task BroadcastLeaderChangedAsync(string newLeaderTtid, int newHubPort, CancellationToken ct = default)
    {
        // A client that receives this message publishes it on its event bus and then drops its
        // current connection.
        if (_role != SignalHubRole.Server) return Task.CompletedTask;
        AppendEvent("LeaderChanged", $"newLeader={Short(newLeaderTtid)} newHubPort={newHubPort}");
        var json = BuildMessage(SignalMessageType.LeaderChanged,
            ("newLeaderTtid", newLeaderTtid), ("newHubPort", newHubPort));
        return BroadcastAsync(json, ct);
    }

    /// <summary>
    /// Sends one JSON text to every registered session in parallel. A session whose send throws is
    /// evicted, while a cancelled or timed-out send is only skipped.
    /// </summary>
    private async Task BroadcastAsync(string json, CancellationToken ct)
    {
        var sessions = _sessions.Values.ToList();
        if (sessions.Count == 0) return;

        // Encoded once and shared by every send.
        var bytes = Encoding.UTF8.GetBytes(json);
        var tasks = sessions.Select(async session =>
        {
            try
            {
                // Sockets that are no longer open are skipped and stay in the map here; their own
                // receive loop ends them.
                if (session.Ws.State != WebSocketState.Open) return;
                using var toCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Each send stops after two seconds or on the caller's token, whichever comes
                // first, so one stalled client cannot hold up the whole broadcast longer than
                // that.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, toCts.Token);
                await session.Ws.SendAsync(
                    new ArraySegment<byte>(bytes),
                    WebSocketMessageType.Text,
                    endOfMessage: true,
                    linkedCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.SignalHub,
                    $"Broadcast failed → {Short(session.Ttid)}: {ex.Message}; evicting.");
                // Removal is by TTID key alone, and this path broadcasts no NodeLeft.
                _sessions.TryRemove(session.Ttid, out _);
                _ = session.DisposeAsync().AsTask();
            }
        });

        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    /// <summary>
    /// On every HeartbeatIntervalSec tick it evicts sessions whose LastPingAt is older than
    /// HeartbeatTimeoutSec and pings the rest.
    /// </summary>
    private async Task ServerHeartbeatLoopAsync(CancellationToken ct)
    {
        TTNetLogger.Debug(TTNetTag.SignalHub, "Server heartbeat loop started.");
        // PeriodicTimer does not queue missed ticks, so a slow pass only delays the next one.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_cfg.HeartbeatIntervalSec));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var now = DateTime.UtcNow;
                var pingJson = BuildMessage(SignalMessageType.SignalPing);
                // Iterates a copy so sessions can be removed during the pass.
                foreach (var session in _sessions.Values.ToList())
                {
                    var silence = now - session.LastPingAt;
                    // Example: with a 10 s interval and a 30 s timeout, a session whose LastPingAt
                    // is 31 s old is evicted on this tick.
                    if (silence.TotalSeconds > _cfg.HeartbeatTimeoutSec)
                    {
                        TTNetLogger.Warning(TTNetTag.SignalHub,
                            $"Heartbeat timeout → {Short(session.Ttid)}; evicting.");
                        // The evicted session is announced to the remaining sessions as NodeLeft
                        // with reason heartbeat_timeout, sent without waiting.
                        _sessions.TryRemove(session.Ttid, out _);
                        _ = BroadcastAsync(
                            BuildMessage(SignalMessageType.NodeLeft,
                                ("ttid", session.Ttid), ("reason", "heartbeat_timeout")),
                            CancellationToken.None);
                        _ = session.DisposeAsync().AsTask();
                        continue;
                    }

                    session.RecordPingSent();
                    try
                    {
                        await SendMessageAsync(session.Ws, pingJson, ct).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        TTNetLogger.Warning(TTNetTag.SignalHub,
                            $"Ping send failed → {Short(session.Ttid)}: {ex.Message}; evicting.");
                        // A failed ping evicts the session but, unlike a timeout, sends no
                        // NodeLeft from here.
                        _sessions.TryRemove(session.Ttid, out _);
                        _ = session.DisposeAsync().AsTask();
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        TTNetLogger.Debug(TTNetTag.SignalHub, "Server heartbeat loop stopped.");
    }

    /// <summary>
    /// The acknowledgement carries this node's TTID and the host's cohort list, so a new client can
    /// seed its peers before any NodeJoined arrives. Without a GetCohortMembers callback the
    /// snapshot is an empty array.
    /// </summary>
    private async Task SendHelloAckAsync(WebSocket ws, CancellationToken ct)
    {
        // 附带当前 cohort 快照（帮助 client 快速冷启动）
        var cohort = GetCohortMembers?.Invoke() ?? Array.Empty<(string, string, int)>();
        // Projected to anonymous objects so JsonSerializer writes the lowercase names ip, ttid and
        // port that InjectCohortSnapshotAsync reads.
        var snapshot = cohort.Select(m => new { ip = m.Ip, ttid = m.Ttid, port = m.Port }).ToList();
        var payload = new
        {
            type = (int)SignalMessageType.SignalHelloAck,
            ttid = _localTtid,
            snapshot
        };
        var json = JsonSerializer.Serialize(payload);
        await SendMessageAsync(ws, json, ct).ConfigureAwait(false);
    }

    // ────────────────────────────────────────────────
    // Client 端实现
    // ────────────────────────────────────────────────

    private async Task ClientConnectLoopAsync(CancellationToken ct)
    {
        // Reconnect delay with exponential backoff between ReconnectBaseMs and ReconnectMaxMs.
        var delayMs = _cfg.ReconnectBaseMs;

        while (!ct.IsCancellationRequested)
        {
            ClientWebSocket? ws = null;
            try
            {
                // A fresh ClientWebSocket for each attempt, since a ClientWebSocket cannot connect
                // again once it has been used.
                ws = new ClientWebSocket();
                // Published before connecting so StopInternalAsync and ForceReconnectClientAsync
                // can reach the attempt in progress.
                lock (_clientWsLock) { _clientWs = ws; }

                var uri = new Uri($"ws://{_clientLeaderIp}:{_clientLeaderPort}/signal/");
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The connect times out after ten seconds. That surfaces as a cancellation while
                // ct is still live, so it falls to the general catch and is retried.
                connectCts.CancelAfter(TimeSpan.FromSeconds(10));

                await ws.ConnectAsync(uri, connectCts.Token).ConfigureAwait(false);
                TTNetLogger.Info(TTNetTag.SignalHub, $"Hub connected: ws://{_clientLeaderIp}:{_clientLeaderPort}/signal/");
                AppendEvent("HubConnected", $"hub={_clientLeaderIp}:{_clientLeaderPort}");

                // Resetting here makes the first wait after a dropped connection the base delay.
                // The client then speaks first, sending its TTID in SignalHello.
                delayMs = _cfg.ReconnectBaseMs; // 初始连接成功立即重置

                // 发 SignalHello
                await SendMessageAsync(ws,
                    BuildMessage(SignalMessageType.SignalHello, ("ttid", _localTtid)),
                    ct).ConfigureAwait(false);

                // 进入长连接消息循环
                await ClientReceiveLoopAsync(ws, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.SignalHub,
                    $"Hub connection error: {ex.Message}. Retry in {delayMs}ms.");
                AppendEvent("HubDisconnected", $"error={ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Cleared only if the field still holds this attempt's socket, so a reference
                // already detached by StopInternalAsync is not reset here.
                lock (_clientWsLock) { if (_clientWs == ws) _clientWs = null; }
                try
                {
                    using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    if (ws?.State == WebSocketState.Open)
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure,
                            "reconnect", closeCts.Token).ConfigureAwait(false);
                }
                catch { }
                ws?.Dispose();
            }

            if (ct.IsCancellationRequested) break;
            await SafeDelay(delayMs, ct).ConfigureAwait(false);
            // Example with base 500 ms and max 8000 ms: failed attempts wait 500, 1000, 2000, 4000
            // and 8000 ms, then 8000 ms each time. A successful connect resets the next wait to
            // 500.
            delayMs = Math.Min(delayMs * 2, _cfg.ReconnectMaxMs);
        }
        TTNetLogger.Debug(TTNetTag.SignalHub, "Client connect loop stopped.");
    }

    /// <summary>
    /// Runs one connection: a ping task alongside a loop that dispatches each incoming message by
    /// type. It ends when the socket closes, a read fails, ct is cancelled or a LeaderChanged
    /// arrives.
    /// </summary>
    private async Task ClientReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // 客户端主动发 SignalPing 定时
        using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The heartbeat token is linked to ct but also cancelled in finally, so the ping task ends
        // with this connection even while the hub keeps running.
        var heartbeatTask = Task.Run(() => ClientHeartbeatLoopAsync(ws, heartbeatCts.Token), CancellationToken.None);

        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var msg = await ReceiveMessageAsync(ws, ct).ConfigureAwait(false);
                if (msg == null) break;

                if (!msg.Value.TryGetProperty("type", out var typeEl)) continue;
                var msgType = (SignalMessageType)typeEl.GetInt32();

                switch (msgType)
                {
                    case SignalMessageType.SignalHelloAck:
                        await HandleClientHelloAckAsync(msg.Value, ct).ConfigureAwait(false);
                        break;

                    case SignalMessageType.NodeJoined:
                        await HandleClientNodeJoinedAsync(msg.Value, ct).ConfigureAwait(false);
                        break;

                    case SignalMessageType.NodeLeft:
                        HandleClientNodeLeft(msg.Value);
                        break;

                    case SignalMessageType.LeaderChanged:
                        await HandleClientLeaderChangedAsync(msg.Value, ct).ConfigureAwait(false);
                        // Returning ends this connection. The connect loop closes the socket and,
                        // after its delay, dials the leader address it already holds.
                        return; // 让 ConnectLoop 断开重连到新 leader

                    case SignalMessageType.CohortSnapshot:
                        await HandleClientCohortSnapshotAsync(msg.Value, ct).ConfigureAwait(false);
                        break;

                    case SignalMessageType.ConfigPush:
                        HandleClientConfigPush(msg.Value);
                        break;

                    case SignalMessageType.SignalPing:
                        // Server 主动 ping（保持连接活跃）
                        await SendMessageAsync(ws,
                            BuildMessage(SignalMessageType.SignalPong), ct).ConfigureAwait(false);
                        break;

                    case SignalMessageType.SignalPong:
                        break; // 静默消费

                    default:
                        TTNetLogger.Debug(TTNetTag.SignalHub, $"Unhandled type {msgType} from hub.");
                        break;
                }
            }
        }
        finally
        {
            // The ping task gets up to one second to stop before the connect loop closes the
            // socket.
            heartbeatCts.Cancel();
            await SafeWait(heartbeatTask, timeoutMs: 1000).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends a ping on each HeartbeatIntervalSec tick while the socket is open. A send error ends
    /// this loop with only a debug log, leaving the receive loop to notice the broken connection.
    /// </summary>
    private async Task ClientHeartbeatLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_cfg.HeartbeatIntervalSec));
        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                if (ws.State != WebSocketState.Open) break;
                await SendMessageAsync(ws, BuildMessage(SignalMessageType.SignalPing), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            TTNetLogger.Debug(TTNetTag.SignalHub, $"Client heartbeat error: {ex.Message}");
        }
    }

    /// <summary>
    /// Marks the handshake complete and passes any snapshot from the ack to the host.
    /// </summary>
    private async Task HandleClientHelloAckAsync(JsonElement msg, CancellationToken ct)
    {
        TTNetLogger.Info(TTNetTag.SignalHub, "Received SignalHelloAck from Hub.");
        AppendEvent("HelloAck", "handshake complete");

        // 如附带 snapshot，注入到宿主进程
        if (msg.TryGetProperty("snapshot", out var snapEl))
            await InjectCohortSnapshotAsync(snapEl, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses a pushed NodeJoined, ignores it if it has no IP, and forwards it to the host
    /// callback, passing an empty TTID as null.
    /// </summary>
    private async Task HandleClientNodeJoinedAsync(JsonElement msg, CancellationToken ct)
    {
        var ip = msg.TryGetProperty("ip",     out var ipEl)   ? ipEl.GetString() ?? "" : "";
        var port = msg.TryGetProperty("port", out var portEl) ? portEl.GetInt32() : 0;
        var ttid = msg.TryGetProperty("ttid", out var ttidEl) ? ttidEl.GetString() ?? "" : "";
        var src  = msg.TryGetProperty("discoverySource", out var srcEl) ? srcEl.GetString() ?? "" : "Hub";

        if (string.IsNullOrEmpty(ip)) return;

        _clientLastNodeJoined = DateTime.UtcNow;
        TTNetLogger.Info(TTNetTag.SignalHub,
            $"NodeJoined push: ip={ip}:{port} ttid={Short(ttid)} src={src}");
        AppendEvent("NodeJoined", $"ip={ip}:{port} ttid={Short(ttid)} src={src}");
        // Copied into a local so a concurrent change to the property cannot null it between the
        // check and the call.
        var onNodeJoined = OnNodeJoined;
        if (onNodeJoined != null)
        {
            // Callback errors are logged and do not end the receive loop.
            try { await onNodeJoined(ip, port, string.IsNullOrEmpty(ttid) ? null : ttid, ct).ConfigureAwait(false); }
            catch (Exception ex) { TTNetLogger.Warning(TTNetTag.SignalHub, $"OnNodeJoined callback error: {ex.Message}"); }
        }
    }

    private void HandleClientNodeLeft(JsonElement msg)
    {
        var ttid = msg.TryGetProperty("ttid", out var ttidEl) ? ttidEl.GetString() ?? "" : "";
        var reason = msg.TryGetProperty("reason", out var rEl) ? rEl.GetString() ?? "" : "";

        // Messages without a TTID are dropped before any log, event or callback.
        if (string.IsNullOrEmpty(ttid)) return;
        TTNetLogger.Info(TTNetTag.SignalHub, $"NodeLeft: ttid={Short(ttid)} reason={reason}");
        AppendEvent("NodeLeft", $"ttid={Short(ttid)} reason={reason}");
        OnNodeLeft?.Invoke(ttid);
    }

    private async Task HandleClientLeaderChangedAsync(JsonElement msg, CancellationToken ct)
    {
        var newLeaderTtid = msg.TryGetProperty("newLeaderTtid", out var ltEl)
            ? ltEl.GetString() ?? "" : "";
        var newHubPort = msg.TryGetProperty("newHubPort", out var hpEl) ? hpEl.GetInt32() : 0;

        TTNetLogger.Info(TTNetTag.SignalHub,
            $"LeaderChanged: newLeader={Short(newLeaderTtid)} newHubPort={newHubPort}");
        AppendEvent("LeaderChanged", $"newLeader={Short(newLeaderTtid)} newHubPort={newHubPort}");
        // The event bus carries the change to the host. This method does not change the leader
        // address the connect loop dials.
        TTNetEventBus.Instance.Publish(new SignalHubLeaderChangedEvent(newLeaderTtid, newHubPort));
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private async Task HandleClientCohortSnapshotAsync(JsonElement msg, CancellationToken ct)
    {
        if (msg.TryGetProperty("snapshot", out var snapEl))
            await InjectCohortSnapshotAsync(snapEl, ct).ConfigureAwait(false);
    }

    private void HandleClientConfigPush(JsonElement msg)
    {
        // With config push disabled the message is dropped with no log or event entry; otherwise
        // it is only logged and recorded.
        if (!_cfg.AcceptConfigPush) return;
        var version = msg.TryGetProperty("configVersion", out var vEl) ? vEl.GetString() ?? "" : "";
        TTNetLogger.Info(TTNetTag.SignalHub, $"ConfigPush received: version={version} (no-op in S05)");
        AppendEvent("ConfigPush", $"version={version}");
    }

    private async Task InjectCohortSnapshotAsync(JsonElement snapshotEl, CancellationToken ct)
    {
        // Anything other than a JSON array is ignored.
        if (snapshotEl.ValueKind != JsonValueKind.Array) return;
        int count = 0;
        foreach (var el in snapshotEl.EnumerateArray())
        {
            var ip   = el.TryGetProperty("ip",   out var ipEl)   ? ipEl.GetString() ?? "" : "";
            var port = el.TryGetProperty("port", out var portEl) ? portEl.GetInt32() : 0;
            var ttid = el.TryGetProperty("ttid", out var tidEl)  ? tidEl.GetString() ?? "" : "";
            // Entries without an IP are skipped. With no OnNodeJoined callback nothing is injected
            // and the count stays zero.
            if (string.IsNullOrEmpty(ip) || OnNodeJoined == null) continue;
            // Members are delivered one at a time in array order, and a failing callback is not
            // counted, e.g. three members with one failure report 2.
            try { await OnNodeJoined(ip, port, string.IsNullOrEmpty(ttid) ? null : ttid, ct).ConfigureAwait(false); count++; }
            catch { }
        }
        TTNetLogger.Info(TTNetTag.SignalHub, $"CohortSnapshot injected {count} members.");
        AppendEvent("CohortSnapshot", $"injected {count} members");
    }

    // ────────────────────────────────────────────────
    // Client: 客户端主动发送事件
    // ────────────────────────────────────────────────

    /// <summary>
    /// 客户端向 Hub 上报一个发现到的节点（发 PeerHint）。
    /// 仅 Role == Client 时发送；Server 通过 BroadcastNodeJoinedAsync 直接广播。
    /// </summary>
    public void SendPeerHint(string ip, int port, string? ttid, string source)
    {
        // Only a client sends hints; on the server the equivalent call is
        // BroadcastNodeJoinedAsync.
        if (_role != SignalHubRole.Client) return;
        if (string.IsNullOrEmpty(ip)) return;
        ClientWebSocket? ws;
        lock (_clientWsLock) { ws = _clientWs; }
        // With no open socket the hint is dropped, not queued.
        if (ws?.State != WebSocketState.Open) return;

        var json = BuildMessage(SignalMessageType.PeerHint,
            ("ip", ip), ("port", port), ("ttid", ttid ?? string.Empty), ("source", source));
        // The send is not awaited, so the method returns before the hint goes out.
        _ = SendMessageAsync(ws, json, CancellationToken.None);
        TTNetLogger.Debug(TTNetTag.SignalHub, $"PeerHint sent: ip={ip}:{port} src={source}");
    }

    /// <summary>
    /// 客户端触发强制重连（关闭当前 WS，ConnectLoop 会在下一轮重新连接）。
    /// 用于诊断 page 的 [Force Reconnect] 按钮。
    /// </summary>
    public async Task ForceReconnectClientAsync()
    {
        if (_role != SignalHubRole.Client) return;
        TTNetLogger.Info(TTNetTag.SignalHub, "Force reconnect requested.");
        AppendEvent("ForceReconnect", "manual trigger");
        ClientWebSocket? ws;
        lock (_clientWsLock) { ws = _clientWs; }
        // Closing the socket ends the receive loop, and the connect loop then disposes the socket
        // and reconnects after its delay. With no socket yet there is nothing to close.
        if (ws == null) return;
        try
        {
            using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (ws.State == WebSocketState.Open)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "force_reconnect", closeCts.Token).ConfigureAwait(false);
        }
        catch { }
    }

    // ────────────────────────────────────────────────
    // 工具方法
    // ────────────────────────────────────────────────

    /// <summary>
    /// 接收一条 WS 文本消息，解析为 JsonElement。
    /// </summary>
    private static async Task<JsonElement?> ReceiveMessageAsync(WebSocket ws, CancellationToken ct)
    {
        // A 16 KiB buffer per call. Larger messages arrive across several reads and are joined in
        // the MemoryStream until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        try
        {
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                // A close frame is answered with a close and reported as null, which callers treat
                // as the end of the connection.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "close", CancellationToken.None).ConfigureAwait(false); }
                    catch { }
                    return null;
                }
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            var json = Encoding.UTF8.GetString(ms.ToArray());
            // An empty or whitespace text message is also reported as null, which ends the
            // caller's loop just like a close.
            if (string.IsNullOrWhiteSpace(json)) return null;
            using var doc = JsonDocument.Parse(json);
            // Cloned because the JsonDocument is disposed on return, and the clone holds its own
            // copy of the data.
            return doc.RootElement.Clone();
        }
        catch (OperationCanceledException) { return null; }
        catch (WebSocketException) { return null; }
        catch (Exception ex)
        {
            TTNetLogger.Debug(TTNetTag.SignalHub, $"ReceiveMessage error: {ex.Message}");
            return null;
        }
    }

    /// <summary>发送 JSON 文本消息。</summary>
    private static async Task SendMessageAsync(WebSocket ws, string json, CancellationToken ct)
    {
        // Sending on a socket that is not open is a silent no-op rather than an exception.
        if (ws.State != WebSocketState.Open) return;
        var bytes = Encoding.UTF8.GetBytes(json);
        await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct)
                .ConfigureAwait(false);
    }

    /// <summary>发送一条 SignalError 并忽略任何异常。</summary>
    private static async Task SendSignalErrorAsync(WebSocket ws, string code, CancellationToken ct)
    {
        try
        {
            await SendMessageAsync(ws,
                BuildMessage(SignalMessageType.SignalError, ("code", code)), ct).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>将任意字段对序列化为 Hub 协议 JSON（自动注入 "type"）。</summary>
    private static string BuildMessage(SignalMessageType type, params (string Key, object? Val)[] fields)
    {
        // Writes type first, then each field in argument order, e.g. NodeLeft with ttid and reason
        // gives an object with the keys type, ttid and reason.
        using var ms = new MemoryStream();
        using var w  = new Utf8JsonWriter(ms);
        w.WriteStartObject();
        w.WriteNumber("type", (int)type);
        foreach (var (key, val) in fields)
        {
            switch (val)
            {
                case string s: w.WriteString(key, s); break;
                case int i:    w.WriteNumber(key, i); break;
                case long l:   w.WriteNumber(key, l); break;
                case bool b:   w.WriteBoolean(key, b); break;
                // Any other value is written as a string through ToString, and null is written as
                // an empty string.
                default:       w.WriteString(key, val?.ToString() ?? ""); break;
            }
        }
        w.WriteEndObject();
        // Flush pushes the writer's buffered output into the stream before the stream is read.
        w.Flush();
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>线程安全追加一条事件到内存日志并发布到事件总线。</summary>
    private void AppendEvent(string type, string detail)
    {
        // Timestamps are UTC.
        var entry = new SignalHubEventEntry { Time = DateTime.UtcNow, Type = type, Detail = detail };
        lock (_logLock)
        {
            _eventLog.Add(entry);
            // Removes one entry per add; since every add goes through here, the list never grows
            // past the cap.
            if (_eventLog.Count > MaxEventLogEntries)
                _eventLog.RemoveAt(0);
        }
        // Published outside the lock so bus subscribers cannot block log writers.
        TTNetEventBus.Instance.Publish(new SignalHubEventReceivedEvent(entry));
    }

    /// <summary>
    /// Truncates IDs for logs to at most eight characters, e.g. abcdef1234 becomes abcdef12; null
    /// or empty gives ?.
    /// </summary>
    private static string Short(string? s) => s is { Length: > 0 } ? s[..Math.Min(8, s.Length)] : "?";

    /// <summary>
    /// Waits for the task or the timeout, whichever comes first, without cancelling the task or
    /// surfacing its exception.
    /// </summary>
    private static async Task SafeWait(Task? task, int timeoutMs)
    {
        if (task == null) return;
        try { await Task.WhenAny(task, Task.Delay(timeoutMs)).ConfigureAwait(false); }
        catch { }
    }

    /// <summary>
    /// Cancellation during the delay returns normally, so callers check the token themselves
    /// afterwards.
    /// </summary>
    private static async Task SafeDelay(int ms, CancellationToken ct)
    {
        try { await Task.Delay(ms, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }

    // ────────────────────────────────────────────────
    // IAsyncDisposable
    // ────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // StopAsync takes and releases the semaphore before it is disposed, so teardown finishes
        // first. Later switch or stop calls on this singleton would then hit the disposed
        // semaphore.
        await StopAsync().ConfigureAwait(false);
        _startStopLock.Dispose();
    }
}
