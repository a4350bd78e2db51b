/*
 * Negotiates and runs TCP relay sessions over a signaling channel supplied through the hook
 * properties. A requesting node sends RelayRequest and waits for RelayAccept. The node acting as
 * Session Leader answers by creating a pending session with a random token, sending the same
 * accept to both sides and listening on the relay port. Each incoming TCP connection proves itself
 * with a 36-byte session id plus the 32-byte token, and the second valid connection moves the
 * session from _pending to _sessions and starts one copy loop per direction. Sessions end through
 * CleanupSession, reached from a finished copy loop, the idle watchdog, a handler error, a P2P
 * upgrade or DisposeAsync; Configure must run before StartAsync.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Plus.Relay;

/// <summary>
/// TTNet 本地 TCP 中继服务（Actorix 方案，§9.13）。
///
/// 当两个节点无法通过 TTNetP2P（UDP 打洞）建立直连时，由本节点作为
/// Session Leader 充当 TCP 中继，为两端转发 LocMind 应用层报文。
///
/// 协商时序（§9.13.4）：
///   1. 发起方 → Leader: RelayRequest（带 sessionId、initiatorTtid、targetTtid）
///   2. Leader → 两端: RelayAccept（带 relayPort、token）
///   3. 两端各发起 TCP 连接至 relayPort，完成令牌握手后开始双向字节流转发
///   4. 转发期间周期性尝试 TTNetP2P（P2pUpgradeDelayMs 后）以升级为直连
///
/// 节点角色：
///   - Session Leader（AllowActAsRelayHost=true）：监听 relayPort，接受双方连接，
///     执行字节流转发，是 Actorix 的核心实体。
///   - 非 Leader / 客户端：发起 RelayRequest，连接到 Leader 的 relayPort，
///     两端之间的流量由 Leader 转发，自身仅感知 LocMind 应用层（SendAsync 透明）。
/// </summary>
public sealed class TTNetRelayService : IAsyncDisposable
{
    /// <summary>
    /// Single shared instance; the constructor is private, so all callers share the same session
    /// tables, counters and listener.
    /// </summary>
    public static TTNetRelayService Instance { get; } = new();

    private const string Tag = "[TTNetRelayService]";
    /// <summary>
    /// Token length in bytes, used both when generating a token and when sizing the handshake read
    /// buffer, so both ends of the TCP handshake must agree on it.
    /// </summary>
    private const int TokenSize = 32;

    /// <summary>
    /// Replaced by Configure; this default instance is used if StartAsync or a handler runs first.
    /// </summary>
    private TTNetRelayConfig _cfg = new();
    /// <summary>
    /// Set only by Configure and stays 0 until then, so RelayAccept would advertise port 0 if
    /// Configure was skipped.
    /// </summary>
    private int _relayPort;
    private string _localTtid = string.Empty;
    private CancellationTokenSource? _cts;
    private TcpListener? _listener;
    private Task? _acceptLoopTask;
    /// <summary>
    /// A 0 or 1 flag switched with Interlocked.CompareExchange: StartAsync moves it from 0 to 1 and
    /// DisposeAsync from 1 to 0, so each runs its body once per start cycle.
    /// </summary>
    private int _started;
    /// <summary>
    /// Incremented both when this node completes a relay handshake as host and when
    /// TryRelayConnectAsync receives an accept as client.
    /// </summary>
    private int _totalRelayedSessions;
    /// <summary>
    /// Updated with Interlocked.Add from both copy directions of every session and read with
    /// Interlocked.Read, because a plain 64-bit read is not guaranteed atomic on every platform.
    /// </summary>
    private long _totalBytesForwarded;

    /// <summary>
    /// Holds sessions whose two sides are connected and forwarding; sessions still waiting for
    /// their TCP handshakes sit in _pending, which is keyed by the same session id string as this
    /// table, not by token.
    /// </summary>
    private readonly ConcurrentDictionary<string, RelaySessionInternal> _sessions = new();
    // 等待双方连接的令牌→会话映射（尚未完成握手）
    private readonly ConcurrentDictionary<string, RelaySessionInternal> _pending = new();
    // SessionId → 客户端等待 RelayAccept 的 TaskCompletionSource
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RelayAcceptBody?>> _pendingClientAccepts = new();

    private TTNetRelayService() { }

    // ── Hooks（由 TTNetFacade 注入）──────────────────────────────────────────

    /// <summary>发送信令报文（JSON）到指定 peer TTID</summary>
    public Func<string, string, CancellationToken, Task>? SendAsync { get; set; }

    /// <summary>TTNetP2P 打洞触发（fire-and-forget）</summary>
    public Func<string, string, int, CancellationToken, Task>? P2pConnectAsync { get; set; }

    /// <summary>获取本节点 TTID</summary>
    public Func<string>? GetLocalTtid { get; set; }

    /// <summary>判断本节点是否为 Session Leader</summary>
    public Func<bool>? GetIsSessionLeader { get; set; }

    // ── 统计属性 ──────────────────────────────────────────────────────────

    public int TotalRelayedSessions => _totalRelayedSessions;
    /// <summary>
    /// Counts only forwarding sessions; entries in _pending are excluded, and the capacity check in
    /// HandleRelayRequestAsync uses this same count.
    /// </summary>
    public int ActiveSessionCount => _sessions.Count;
    public long TotalBytesForwarded => Interlocked.Read(ref _totalBytesForwarded);
    /// <summary>
    /// True only after a successful listen; a failed bind leaves _listener null, so a started
    /// service can still report false.
    /// </summary>
    public bool IsRelayServerRunning => Volatile.Read(ref _started) == 1 && _listener != null;

    // ─────────────────────────────────────────────────────────────────────
    // 公共 API
    // ─────────────────────────────────────────────────────────────────────

    /// <summary>
    /// 绑定监听端口并完成基础配置（不启动 Server）。
    /// 须在 StartAsync 之前调用。
    /// </summary>
    public void Configure(int listenPort, TTNetRelayConfig cfg)
    {
        // A null cfg falls back to a default configuration.
        _cfg      = cfg ?? new TTNetRelayConfig();
        // Example: listenPort 40000 with RelayPort 0 gives relay port 40002; any nonzero RelayPort
        // is used as given.
        _relayPort = _cfg.RelayPort == 0 ? listenPort + 2 : _cfg.RelayPort;
    }

    /// <summary>
    /// 启动中继管理器。
    /// 若本节点为 Session Leader 且配置开启，则同时开启 TCP 中继监听。
    /// </summary>
    public async Task StartAsync(string localTtid, CancellationToken ct = default)
    {
        // Second and later calls return at once without reading localTtid; starting again needs
        // DisposeAsync first, which resets the flag.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;

        _localTtid = localTtid;
        // Linked to the caller's token, so cancelling either it or this source in DisposeAsync
        // stops the accept loop, the initial P2P upgrade delays and the session sources created
        // while it exists.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        TTNetLogger.Info(TTNetTag.Plus,
            $"{Tag} Starting. relayPort={_relayPort} " +
            $"enabled={_cfg.Enabled} maxSessions={_cfg.MaxConcurrentSessions}");

        // With relay disabled the service still counts as started, so DisposeAsync will run its
        // body, and the status event reports the server as not running.
        if (!_cfg.Enabled)
        {
            TTNetLogger.Info(TTNetTag.Plus,
                $"[TTNetRelayService] Relay disabled by config, skip server start.");
            PublishStatus();
            return;
        }

        // Leadership is sampled once here; StartRelayServerAsync is called from nowhere else, so
        // whether the listener exists follows this single reading.
        bool isLeader = GetIsSessionLeader?.Invoke() ?? false;
        if (isLeader && _cfg.AllowActAsRelayHost)
            await StartRelayServerAsync(_cts.Token).ConfigureAwait(false);
        else
            TTNetLogger.Info(TTNetTag.Plus,
                $"[TTNetRelayService] Not Session Leader (or AllowActAsRelayHost=false), " +
                $"running in client-only mode.");

        // Published again after the listener decision so subscribers learn whether the server came
        // up.
        PublishStatus();
    }

    /// <summary>
    /// 尝试通过中继连接 peerTtid（发起方调用）。
    /// 流程：
    ///   1. 向 sessionLeaderTtid 发送 RelayRequest
    ///   2. 等待 RelayAccept（超时 RelayConnectTimeoutMs）
    ///   3. 异步尝试 P2P 升级（fire-and-forget）
    /// </summary>
    public async Task<bool> TryRelayConnectAsync(
        string peerTtid,
        string sessionLeaderTtid,
        string sessionLeaderIp,
        int sessionLeaderRelayPort,
        CancellationToken ct = default)
    {
        // A disabled relay makes the call fail fast with false; nothing is registered or sent.
        if (!_cfg.Enabled)
        {
            TTNetLogger.Debug(TTNetTag.Plus,
                $"[TTNetRelayService] Relay disabled, skip relay-connect for {peerTtid[..Math.Min(8, peerTtid.Length)]}…");
            return false;
        }

        // The "D" format yields 36 characters, the exact length the relay host reads as the
        // session id in its TCP handshake.
        string sessionId = Guid.NewGuid().ToString("D");

        TTNetLogger.Info(TTNetTag.Plus,
            $"{Tag} Requesting relay: initiator={SafeShort(_localTtid)} " +
            $"target={SafeShort(peerTtid)} leader={SafeShort(sessionLeaderTtid)} " +
            $"sessionId={sessionId[..8]}…");

        // 1. 发送 RelayRequest 给 Session Leader
        var req = new RelayRequestBody
        {
            InitiatorTtid = _localTtid,
            TargetTtid    = peerTtid,
            SessionId     = sessionId,
        };
        // The envelope names the leader as dstTtid, and the same id is passed to SendAsync as the
        // destination.
        string reqJson = BuildSignalMessage(TTNetMessageType.RelayRequest, sessionLeaderTtid, req);

        // Timeout and caller cancellation are combined so either one ends both the send and the
        // wait for RelayAccept.
        using var relayTimeoutCts = new CancellationTokenSource(_cfg.RelayConnectTimeoutMs);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(relayTimeoutCts.Token, ct);

        // RunContinuationsAsynchronously keeps the rest of this method from running inline on the
        // thread that calls HandleRelayAccept or HandleRelayReject.
        var acceptTcs = new TaskCompletionSource<RelayAcceptBody?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the request is sent, so an accept that arrives very quickly still
        // finds its completion source.
        _pendingClientAccepts[sessionId] = acceptTcs;

        try
        {
            // With no SendAsync hook nothing is sent, and the wait below ends with null once the
            // timeout fires.
            if (SendAsync != null)
                await SendAsync(sessionLeaderTtid, reqJson, linkedCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"[TTNetRelayService] Failed to send RelayRequest: {ex.Message}");
            // Removed here because this early return never reaches the finally block below.
            _pendingClientAccepts.TryRemove(sessionId, out _);
            return false;
        }

        // 2. 等待 RelayAccept
        RelayAcceptBody? accepted;
        try
        {
            // Timeout or cancellation completes the source with null instead of throwing, so every
            // failure reaches the same null check; disposing the registration after the await
            // keeps a late timeout from touching a finished source.
            using var reg = linkedCts.Token.Register(() => acceptTcs.TrySetResult(null));
            accepted = await acceptTcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Once removed, any later RelayAccept or RelayReject for this id finds nothing and
            // does nothing.
            _pendingClientAccepts.TryRemove(sessionId, out _);
        }

        // Null means timeout, caller cancellation or a RelayReject, which HandleRelayReject also
        // signals with null.
        if (accepted == null)
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"[TTNetRelayService] RelayAccept timed out or cancelled for sessionId=" +
                sessionId[..8] + "…");
            return false;
        }

        TTNetLogger.Info(TTNetTag.Plus,
            $"{Tag} RelayAccept received: sessionId={sessionId[..8]}… " +
            $"relayPort={accepted.RelayPort}");

        // 3. 在后台尝试 P2P 升级（fire-and-forget），先走 relay 保证可用性
        if (_cfg.P2pUpgradeDelayMs > 0)
        {
            // A P2pUpgradeDelayMs of 0 or less skips the upgrade entirely. The delay uses the
            // service token, so DisposeAsync cancels a waiting upgrade, while the upgrade attempts
            // themselves use the caller's token.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(_cfg.P2pUpgradeDelayMs, _cts?.Token ?? CancellationToken.None)
                        .ConfigureAwait(false);
                    await TryP2pUpgradeAsync(peerTtid, sessionId, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    TTNetLogger.Warning(TTNetTag.Plus,
                        $"[TTNetRelayService] P2P upgrade task error: {ex.Message}");
                }
            });
        }

        // 统计 & 事件
        Interlocked.Increment(ref _totalRelayedSessions);
        // Published with this node as initiator and the given leader; the host publishes its own
        // event when both TCP sides connect.
        TTNetEventBus.Instance.Publish(new RelaySessionEstablishedEvent(
            sessionId, _localTtid, peerTtid, sessionLeaderTtid, accepted.RelayPort));

        return true;
    }

    // ── 接收端（Session Leader 执行）──────────────────────────────────────

    /// <summary>
    /// 处理来自对端的 RelayRequest 信令（由 Mesh.OnSignalingMessageReceived 调用）。
    /// </summary>
    public async Task HandleRelayRequestAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        RelayRequestBody? req;
        try
        {
            // Only the "body" element of the envelope is deserialized; a missing body becomes an
            // empty object, which then fails the session id check below.
            var doc  = JsonDocument.Parse(rawJson);
            var body = doc.RootElement.TryGetProperty("body", out var b) ? b.GetRawText() : "{}";
            req = JsonSerializer.Deserialize<RelayRequestBody>(body);
        }
        catch
        {
            // Any parse error is logged and dropped without a reject, since no session id is known
            // to answer with.
            TTNetLogger.Warning(TTNetTag.Plus,
                $"[TTNetRelayService] Failed to parse RelayRequest from {SafeShort(srcTtid)}");
            return;
        }

        if (req == null || string.IsNullOrEmpty(req.SessionId))
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"[TTNetRelayService] RelayRequest missing sessionId from {SafeShort(srcTtid)}");
            return;
        }

        // 校验是否是 Session Leader
        bool isLeader = GetIsSessionLeader?.Invoke() ?? false;
        // Checks run in a fixed order, leadership, then configuration, then capacity, and the
        // first one that fails decides the reason sent in RelayReject.
        if (!isLeader)
        {
            await SendRejectAsync(srcTtid, req.SessionId,
                RelayRejectReason.NotSessionLeader,
                "This node is not the current Session Leader.", ct).ConfigureAwait(false);
            return;
        }

        if (!_cfg.Enabled || !_cfg.AllowActAsRelayHost)
        {
            await SendRejectAsync(srcTtid, req.SessionId,
                RelayRejectReason.Disabled,
                "Relay is disabled on this node.", ct).ConfigureAwait(false);
            return;
        }

        // Only forwarding sessions count, so requests still waiting for TCP connections use no
        // capacity; example: with MaxConcurrentSessions 4 and 4 active sessions, a fifth request
        // is rejected.
        if (_sessions.Count >= _cfg.MaxConcurrentSessions)
        {
            await SendRejectAsync(srcTtid, req.SessionId,
                RelayRejectReason.CapacityExceeded,
                $"Relay capacity exceeded (max={_cfg.MaxConcurrentSessions}).", ct).ConfigureAwait(false);
            return;
        }

        // 生成令牌 & 注册为 pending session
        byte[] token = GenerateToken();
        // EstablishedAt is taken at request time, so idle, bandwidth and duration figures count
        // from the request rather than from the second connection; Cts is linked to the service
        // token when one exists.
        var session = new RelaySessionInternal
        {
            SessionId      = req.SessionId,
            InitiatorTtid  = req.InitiatorTtid,
            TargetTtid     = req.TargetTtid,
            Token          = token,
            EstablishedAt  = DateTime.UtcNow,
            LastActivityAt = DateTime.UtcNow,
            State          = RelaySessionState.Waiting,
            Cts            = CancellationTokenSource.CreateLinkedTokenSource(
                                 _cts?.Token ?? CancellationToken.None),
        };
        // A repeated session id overwrites the earlier pending entry and its token.
        _pending[req.SessionId] = session;

        // 向双方同时下发 RelayAccept
        var acceptBody = new RelayAcceptBody
        {
            SessionId = req.SessionId,
            RelayPort = _relayPort,
            Token     = Convert.ToBase64String(token),
        };

        // 向发起方发送
        string acceptToInitJson = BuildSignalMessage(
            TTNetMessageType.RelayAccept, req.InitiatorTtid, acceptBody);
        // Initiator and target receive the identical body, including the same token, so either
        // connection may end up as SideA.
        try
        {
            if (SendAsync != null)
                await SendAsync(req.InitiatorTtid, acceptToInitJson, ct).ConfigureAwait(false);

            TTNetLogger.Info(TTNetTag.Plus,
                $"{Tag} RelayAccept sent to {SafeShort(req.InitiatorTtid)} " +
                $"sessionId={req.SessionId[..8]}…");
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"[TTNetRelayService] Failed to send RelayAccept: {ex.Message}");
            // A failed send to the initiator drops the pending session, yet the target is still
            // notified below; the target's later TCP handshake then receives "ER".
            _pending.TryRemove(req.SessionId, out _);
        }

        // 向目标方发送
        string acceptToTargetJson = BuildSignalMessage(
            TTNetMessageType.RelayAccept, req.TargetTtid, acceptBody);
        // A failure to reach the target is only logged; the pending entry stays in _pending.
        try
        {
            if (SendAsync != null)
                await SendAsync(req.TargetTtid, acceptToTargetJson, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"{Tag} Failed to notify target {SafeShort(req.TargetTtid)}: {ex.Message}");
        }
    }

    /// <summary>处理来自对端的 RelayAccept 信令（客户端收到后转发给等待中的 TaskCompletionSource）。</summary>
    public void HandleRelayAccept(string srcTtid, string rawJson)
    {
        try
        {
            var doc  = JsonDocument.Parse(rawJson);
            var body = doc.RootElement.TryGetProperty("body", out var b) ? b.GetRawText() : "{}";
            var accept = JsonSerializer.Deserialize<RelayAcceptBody>(body);
            // A body without a session id is dropped silently.
            if (accept == null || string.IsNullOrEmpty(accept.SessionId)) return;

            // Only an accept whose session id has a waiting TryRelayConnectAsync call has any
            // effect; unknown or late accepts are ignored.
            if (_pendingClientAccepts.TryGetValue(accept.SessionId, out var tcs))
                tcs.TrySetResult(accept);
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"[TTNetRelayService] HandleRelayAccept parse error: {ex.Message}");
        }
    }

    /// <summary>处理 RelayReject（连接发起方收到后取消等待）。</summary>
    public void HandleRelayReject(string srcTtid, string rawJson)
    {
        try
        {
            var doc  = JsonDocument.Parse(rawJson);
            var body = doc.RootElement.TryGetProperty("body", out var b) ? b.GetRawText() : "{}";
            var rej  = JsonSerializer.Deserialize<RelayRejectBody>(body);
            if (rej == null || string.IsNullOrEmpty(rej.SessionId)) return;

            TTNetLogger.Warning(TTNetTag.Plus,
                $"{Tag} Relay rejected by {SafeShort(srcTtid)}: " +
                $"reason={rej.Reason} msg={rej.Message}");

            // Completing with null makes the waiting TryRelayConnectAsync return false just as a
            // timeout would; TrySetResult ignores a reject that arrives after the wait has already
            // finished.
            if (_pendingClientAccepts.TryGetValue(rej.SessionId, out var tcs))
                tcs.TrySetResult(null);  // 传 null 以通知调用方失败
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"[TTNetRelayService] HandleRelayReject parse error: {ex.Message}");
        }
    }

    /// <summary>处理 RelayClose（关闭会话）。</summary>
    public void HandleRelayClose(string srcTtid, string rawJson)
    {
        try
        {
            var doc  = JsonDocument.Parse(rawJson);
            var body = doc.RootElement.TryGetProperty("body", out var b) ? b.GetRawText() : "{}";
            var clo  = JsonSerializer.Deserialize<RelayCloseBody>(body);
            if (clo == null || string.IsNullOrEmpty(clo.SessionId)) return;

            // Only forwarding sessions are closed here; a session still in _pending is not
            // affected. Cancelling its token ends both copy loops and the idle watchdog.
            if (_sessions.TryRemove(clo.SessionId, out var session))
            {
                session.Cts.Cancel();
                TTNetLogger.Info(TTNetTag.Plus,
                    $"{Tag} Session {clo.SessionId[..8]}… closed by {SafeShort(srcTtid)}: " +
                    $"reason={clo.Reason}");
            }
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"[TTNetRelayService] HandleRelayClose parse error: {ex.Message}");
        }
    }

    // ── 会话快照（供 UI 绑定）────────────────────────────────────────────

    public IReadOnlyList<RelaySessionSnapshot> GetSessionSnapshots()
    {
        // Values are copied into snapshots so UI code never holds the live session objects;
        // pending sessions are not listed.
        var list = new List<RelaySessionSnapshot>(_sessions.Count);
        foreach (var kv in _sessions)
        {
            var s = kv.Value;
            list.Add(new RelaySessionSnapshot
            {
                SessionId      = s.SessionId,
                InitiatorTtid  = s.InitiatorTtid,
                TargetTtid     = s.TargetTtid,
                State          = s.State,
                EstablishedAt  = s.EstablishedAt,
                BytesForwarded = Interlocked.Read(ref s.BytesForwarded),
            });
        }
        return list;
    }

    // ─────────────────────────────────────────────────────────────────────
    // 内部实现
    // ─────────────────────────────────────────────────────────────────────

    private async Task StartRelayServerAsync(CancellationToken ct)
    {
        try
        {
            // Binds all local interfaces on the configured relay port.
            _listener = new TcpListener(IPAddress.Any, _relayPort);
            _listener.Start();

            TTNetLogger.Info(TTNetTag.Plus,
                $"{Tag} Relay server listening on :{_relayPort}");

            // The accept loop runs on its own task so StartAsync returns as soon as the socket is
            // listening.
            _acceptLoopTask = Task.Run(() => AcceptLoopAsync(ct), ct);
            PublishStatus();
        }
        catch (Exception ex)
        {
            TTNetLogger.Error(TTNetTag.Plus,
                $"{Tag} Failed to start relay server on port {_relayPort}: {ex.Message}");
            // Leaving _listener null makes IsRelayServerRunning report false; the error is not
            // rethrown, so StartAsync still completes.
            _listener = null;
        }
        // Awaits an already finished task only so the method stays async; it adds no waiting.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        TTNetLogger.Info(TTNetTag.Plus,
            $"[TTNetRelayService] Relay accept loop started.");

        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                // Each accepted connection is handed to its own task so a slow handshake does not
                // hold up the next accept.
                client = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                _ = Task.Run(() => HandleNewRelayClientAsync(client, ct), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                TTNetLogger.Warning(TTNetTag.Plus,
                    $"[TTNetRelayService] Accept loop error: {ex.Message}");
                // A short pause after an accept error keeps a repeating failure from spinning the
                // loop.
                await Task.Delay(500, ct).ConfigureAwait(false);
            }
        }

        TTNetLogger.Info(TTNetTag.Plus,
            $"[TTNetRelayService] Relay accept loop stopped.");
    }

    /// <summary>
    /// 接受一个 relay 客户端连接并完成令牌握手。
    /// 握手协议（§9.13.5）：
    ///   客户端 → 发送 36 字节 sessionId（ASCII UUID） + 32 字节 token（binary）
    ///   服务端 → 验证后回 "OK"；第二方连上后会话进入 Forwarding 状态
    /// </summary>
    private async Task HandleNewRelayClientAsync(TcpClient client, CancellationToken ct)
    {
        string? sessionId = null;
        try
        {
            client.ReceiveTimeout = 5000;
            client.SendTimeout    = 5000;
            var stream = client.GetStream();

            // 读 sessionId（36 字节 ASCII）
            byte[] sidBuf = new byte[36];
            // ReadExactAsync throws if the peer closes before all 36 bytes arrive; sessionId is
            // still null then, so the catch below only disposes the client.
            await ReadExactAsync(stream, sidBuf, ct).ConfigureAwait(false);
            // The bytes are decoded as text and used directly as the lookup key, so they must
            // match the id from RelayRequest exactly, including case and hyphens.
            sessionId = System.Text.Encoding.UTF8.GetString(sidBuf);

            // 读 token（32 字节 binary）
            byte[] tokenBuf = new byte[TokenSize];
            // A close here throws after sessionId is set, so the catch below also tears down that
            // pending session and any side already connected to it.
            await ReadExactAsync(stream, tokenBuf, ct).ConfigureAwait(false);

            // 验证
            if (!_pending.TryGetValue(sessionId, out var session))
            {
                await stream.WriteAsync(
                    System.Text.Encoding.ASCII.GetBytes("ER"), ct).ConfigureAwait(false);
                TTNetLogger.Warning(TTNetTag.Plus,
                    $"[TTNetRelayService] Unknown sessionId from relay client: " +
                    sessionId[..8] + "…");
                return;
            }

            // FixedTimeEquals takes the same time wherever the bytes differ; arrays of different
            // length also compare unequal.
            if (!CryptographicOperations.FixedTimeEquals(session.Token, tokenBuf))
            {
                await stream.WriteAsync(
                    System.Text.Encoding.ASCII.GetBytes("ER"), ct).ConfigureAwait(false);
                TTNetLogger.Warning(TTNetTag.Plus,
                    $"[TTNetRelayService] Token mismatch for session " +
                    sessionId[..8] + "…");
                return;
            }

            // 令牌验证通过
            await stream.WriteAsync(
                System.Text.Encoding.ASCII.GetBytes("OK"), ct).ConfigureAwait(false);

            // The lock makes the SideA or SideB choice atomic when both sides finish their
            // handshakes at the same moment; the first valid connection becomes SideA, the second
            // SideB.
            lock (session)
            {
                if (session.SideA == null)
                {
                    session.SideA = client;
                    TTNetLogger.Debug(TTNetTag.Plus,
                        $"[TTNetRelayService] SideA connected: session " +
                        sessionId[..8] + "…");
                }
                else if (session.SideB == null)
                {
                    session.SideB = client;
                    session.State = RelaySessionState.Forwarding;
                    TTNetLogger.Info(TTNetTag.Plus,
                        $"[TTNetRelayService] Both sides connected: session " +
                        sessionId[..8] + "… → start forwarding");
                }
                else
                {
                    // 第三方或重连，拒绝
                    client.Dispose();
                    // A third valid connection is closed here while the existing pair keeps
                    // forwarding.
                    return;
                }
            }

            // 两端均已就绪，切换为正式 session
            if (session.State == RelaySessionState.Forwarding && session.SideB != null)
            {
                // Only the handler of the second connection gets here; the first handler has
                // already returned, leaving its client stored in SideA. The move to _sessions
                // happens before forwarding so capacity checks and snapshots see the session.
                _pending.TryRemove(sessionId, out _);
                _sessions[sessionId] = session;
                Interlocked.Increment(ref _totalRelayedSessions);
                TTNetEventBus.Instance.Publish(new RelaySessionEstablishedEvent(
                    session.SessionId, session.InitiatorTtid, session.TargetTtid,
                    _localTtid, _relayPort));
                PublishStatus();

                // Awaited, so this handler task lives until the session ends.
                await StartForwardingAsync(session, session.Cts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"{Tag} Relay client handler error (session=" +
                $"{sessionId?[..Math.Min(8, sessionId?.Length ?? 0)] ?? "?"}…): {ex.Message}");
            // CleanupSession also closes the first side if it was already stored in SideA.
            client.Dispose();
            if (sessionId != null)
                CleanupSession(sessionId, RelayCloseReason.Error);
        }
    }

    /// <summary>双向 TCP 字节流转发（Actorix 核心）。</summary>
    private async Task StartForwardingAsync(
        RelaySessionInternal session, CancellationToken ct)
    {
        // Both sides are assigned before this is called, so the null-forgiving reads hold.
        var streamA = session.SideA!.GetStream();
        var streamB = session.SideB!.GetStream();

        // 启动 Idle 超时看门狗
        _ = Task.Run(() => IdleTimeoutWatchdogAsync(session, ct), ct);

        // 双向转发并发执行，任一方向关闭则全部关闭
        var t1 = ForwardStreamAsync(streamA, streamB, session, ct);
        // Both loops share the session's token and counters, each adding its own direction to the
        // same BytesForwarded.
        var t2 = ForwardStreamAsync(streamB, streamA, session, ct);

        try
        {
            // Only the first loop to end is awaited; CleanupSession then disposes both sockets,
            // which makes the other loop's pending read or write fail and end.
            await Task.WhenAny(t1, t2).ConfigureAwait(false);
        }
        finally
        {
            // CleanupSession does nothing if the watchdog, a RelayClose or DisposeAsync already
            // removed the session, so no second closed event is published.
            CleanupSession(session.SessionId, RelayCloseReason.Normal);
        }
    }

    private async Task ForwardStreamAsync(
        Stream src,
        Stream dst,
        RelaySessionInternal session,
        CancellationToken ct)
    {
        // 64 KiB per direction, reused for every read.
        byte[] buf = new byte[65536];
        // Cancellation and IOException, the usual results of a peer closing or CleanupSession
        // disposing the sockets, end the loop quietly; other errors are logged at Debug level.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                int read = await src.ReadAsync(buf, ct).ConfigureAwait(false);
                if (read == 0) break;   // 连接正常关闭

                await dst.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);

                // bytes is the session total for both directions, and that total feeds the rate
                // check below.
                long bytes = Interlocked.Add(ref session.BytesForwarded, read);
                Interlocked.Add(ref _totalBytesForwarded, read);
                // Either direction refreshes LastActivityAt, which the idle watchdog reads.
                session.LastActivityAt = DateTime.UtcNow;

                // 带宽限制（简单令牌桶）
                if (_cfg.RelayBandwidthLimitMbps > 0)
                {
                    // Example: a limit of 10 gives 10 × 1024 × 1024 = 10,485,760 bytes per second.
                    long limitBytesPerSec = _cfg.RelayBandwidthLimitMbps * 1024L * 1024L;
                    // Whole seconds since EstablishedAt plus one, so the divisor is never zero; at
                    // 2.5 s it is 3, and 30,000,000 bytes then average 10,000,000 per second,
                    // under the 10,485,760 limit, so no pause follows.
                    long elapsed = (long)(DateTime.UtcNow - session.EstablishedAt).TotalSeconds + 1;
                    // The check uses the average over the whole session, not the recent rate;
                    // while over the limit, each chunk is followed by a 1 ms pause.
                    if (bytes / elapsed > limitBytesPerSec)
                    {
                        // 简单限流：稍微让出执行权
                        await Task.Delay(1, ct).ConfigureAwait(false);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (System.IO.IOException) { }
        catch (Exception ex)
        {
            TTNetLogger.Debug(TTNetTag.Plus,
                $"{Tag} Forward stream error (session=" +
                $"{session.SessionId[..8]}…): {ex.Message}");
        }
    }

    private async Task IdleTimeoutWatchdogAsync(
        RelaySessionInternal session, CancellationToken ct)
    {
        // Checks run every 30 s, so a session closes up to 30 s after its timeout; example:
        // RelayIdleTimeoutSec 120 closes after 120 to 150 s without traffic.
        var timeout = TimeSpan.FromSeconds(_cfg.RelayIdleTimeoutSec);
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
            // LastActivityAt starts at the request time, so a session that never carries a byte is
            // closed once that age passes the timeout.
            if (DateTime.UtcNow - session.LastActivityAt > timeout)
            {
                TTNetLogger.Info(TTNetTag.Plus,
                    $"[TTNetRelayService] Session " +
                    session.SessionId[..8] + "… idle timeout → closing");
                CleanupSession(session.SessionId, RelayCloseReason.IdleTimeout);
                return;
            }
        }
    }

    /// <summary>
    /// 尝试通过 TTNetP2P 打洞升级已建立的中继会话为直连（§9.13.7）。
    /// 成功后发布 RelayP2pUpgradeEvent，并根据 CloseRelayOnP2pUpgrade 决定是否关闭中继。
    /// </summary>
    private async Task TryP2pUpgradeAsync(
        string peerTtid,
        string sessionId,
        CancellationToken ct)
    {
        // Without the hook no attempt is made and the relay stays as it is.
        if (P2pConnectAsync == null) return;

        TTNetLogger.Info(TTNetTag.Plus,
            $"{Tag} Attempting P2P upgrade for session {sessionId[..8]}… peer={SafeShort(peerTtid)}");

        // Runs P2pUpgradeMaxRetries + 1 attempts; with 2 retries these are attempts 0, 1 and 2.
        for (int attempt = 0; attempt <= _cfg.P2pUpgradeMaxRetries; attempt++)
        {
            try
            {
                // Each attempt is capped at 3000 ms on top of the caller's token.
                using var upgradeCts = new CancellationTokenSource(3000);
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(upgradeCts.Token, ct);

                // Called with an empty string and port 0; an attempt counts as successful when the
                // hook completes without throwing.
                await P2pConnectAsync(peerTtid, string.Empty, 0, linked.Token).ConfigureAwait(false);

                TTNetLogger.Info(TTNetTag.Plus,
                    $"[TTNetRelayService] P2P upgrade success for session " +
                    sessionId[..8] + "…");

                // With CloseRelayOnP2pUpgrade set, the relay session is torn down after the event;
                // otherwise both paths stay open.
                bool keepRelay = !_cfg.CloseRelayOnP2pUpgrade;
                TTNetEventBus.Instance.Publish(new RelayP2pUpgradeEvent(
                    sessionId, peerTtid, keepRelay));

                if (!keepRelay)
                    CleanupSession(sessionId, RelayCloseReason.P2pUpgraded);

                return;
            }
            catch (Exception ex)
            {
                TTNetLogger.Debug(TTNetTag.Plus,
                    $"{Tag} P2P upgrade attempt {attempt + 1} failed: {ex.Message}");
                // Backoff grows linearly: 2000 ms after the first failure, 4000 ms after the
                // second, none after the last. A cancelled delay throws and ends the method.
                if (attempt < _cfg.P2pUpgradeMaxRetries)
                    await Task.Delay(2000 * (attempt + 1), ct).ConfigureAwait(false);
            }
        }

        // Reached only when every attempt failed; the relay session keeps running.
        TTNetLogger.Info(TTNetTag.Plus,
            $"[TTNetRelayService] P2P upgrade exhausted retries for session " +
            sessionId[..8] + "… staying on relay.");
    }

    private void CleanupSession(string sessionId, RelayCloseReason reason)
    {
        // Can be called repeatedly and from several places: TryRemove lets only the first caller
        // dispose the sockets and publish the closed event.
        if (_sessions.TryRemove(sessionId, out var session))
        {
            session.Cts.Cancel();
            // Counts from EstablishedAt, which is the RelayRequest time.
            var duration = DateTime.UtcNow - session.EstablishedAt;
            try { session.SideA?.Dispose(); } catch { }
            try { session.SideB?.Dispose(); } catch { }
            TTNetEventBus.Instance.Publish(new RelaySessionClosedEvent(
                session.SessionId, session.InitiatorTtid, session.TargetTtid,
                reason, duration));
            PublishStatus();
        }
        // Also clears a session still waiting for its second side, disposing the first connection
        // if one arrived; no closed event is published for these.
        _pending.TryRemove(sessionId, out var pending);
        if (pending != null)
        {
            pending.Cts.Cancel();
            try { pending.SideA?.Dispose(); } catch { }
        }
    }

    private async Task SendRejectAsync(
        string dstTtid, string sessionId,
        RelayRejectReason reason, string message,
        CancellationToken ct)
    {
        var body = new RelayRejectBody
        {
            SessionId = sessionId,
            Reason    = reason,
            Message   = message,
        };
        string json = BuildSignalMessage(TTNetMessageType.RelayReject, dstTtid, body);
        // Send errors are logged and not rethrown, so a failed reject never aborts
        // HandleRelayRequestAsync.
        try
        {
            if (SendAsync != null)
                await SendAsync(dstTtid, json, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"[TTNetRelayService] Failed to send RelayReject: {ex.Message}");
        }
    }

    private void PublishStatus()
    {
        // Role is read from the hook at publish time, so it can differ from the role seen when the
        // server was started.
        bool isLeader = GetIsSessionLeader?.Invoke() ?? false;
        TTNetEventBus.Instance.Publish(new RelayStatusChangedEvent(
            IsRelayServerRunning, _sessions.Count, _relayPort,
            isLeader ? "SessionLeader" : "Client"));
    }

    // ── 帮助方法 ───────────────────────────────────────────────────────────

    private static string BuildSignalMessage<T>(
        TTNetMessageType type, string dstTtid, T body)
    {
        // Anonymous property names are serialized as written, so the envelope keys are version,
        // type, msgId, dstTtid and body, and the handlers read the body key back; the body uses
        // default serializer options, so its property names keep their C# casing.
        var envelope = new
        {
            version = 1,
            type    = (int)type,
            msgId   = Guid.NewGuid().ToString(),
            dstTtid,
            body    = JsonSerializer.SerializeToElement(body),
        };
        return JsonSerializer.Serialize(envelope);
    }

    private static byte[] GenerateToken()
    {
        byte[] t = new byte[TokenSize];
        // Filled from the platform's cryptographic random generator, so a token cannot be derived
        // from earlier ones.
        RandomNumberGenerator.Fill(t);
        return t;
    }

    /// <summary>
    /// Ids of 8 or more characters are cut to their first 8 plus an ellipsis; shorter ones are
    /// returned whole.
    /// </summary>
    private static string SafeShort(string ttid) =>
        ttid.Length >= 8 ? ttid[..8] + "…" : ttid;

    private static async Task ReadExactAsync(
        Stream s, byte[] buf, CancellationToken ct)
    {
        int offset = 0;
        // A single ReadAsync may return fewer bytes than requested, so reading repeats until the
        // buffer is full.
        while (offset < buf.Length)
        {
            int r = await s.ReadAsync(buf.AsMemory(offset), ct).ConfigureAwait(false);
            // A zero-byte read before the buffer fills means the peer closed mid-handshake; the
            // exception sends the handler to its cleanup path.
            if (r == 0)
                throw new EndOfStreamException("Relay handshake: peer closed stream.");
            offset += r;
        }
    }

    // ── 清理 ─────────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // Runs only after StartAsync; resetting the flag to 0 lets StartAsync work again
        // afterwards.
        if (Interlocked.CompareExchange(ref _started, 0, 1) != 1) return;
        TTNetLogger.Info(TTNetTag.Plus, "[TTNetRelayService] Disposing…");

        // Cancelled first: session sources created while it existed are linked to it, so their
        // copy loops and watchdogs stop, as do initial P2P upgrade delays.
        _cts?.Cancel();

        // ConcurrentDictionary allows enumeration while CleanupSession removes entries; each
        // removed session gets a HostShutdown closed event.
        foreach (var kv in _sessions)
            CleanupSession(kv.Key, RelayCloseReason.HostShutdown);

        // Pending sessions get no closed event; their token is cancelled and their first-connected
        // side closed.
        foreach (var kv in _pending)
        {
            kv.Value.Cts.Cancel();
            kv.Value.SideA?.Dispose();
        }
        _sessions.Clear();
        _pending.Clear();

        try { _listener?.Stop(); } catch { }
        _listener = null; // a later start as a non-leader must not report this one as running
        if (_acceptLoopTask != null)
        {
            try
            {
                // Waits at most 2 s for the accept loop to see cancellation, then continues either
                // way.
                await Task.WhenAny(_acceptLoopTask, Task.Delay(2000)).ConfigureAwait(false);
            }
            catch { }
        }

        // Disposed last, after cancellation has been signalled to the tasks linked to it.
        _cts?.Dispose();
        TTNetLogger.Info(TTNetTag.Plus, "[TTNetRelayService] Disposed.");
    }

    // ── 内部数据结构 ─────────────────────────────────────────────────────

    private sealed class RelaySessionInternal
    {
        /// <summary>
        /// Per-session state shared by the request handler, both TCP handshake handlers, the copy
        /// loops and the watchdog; SideA and SideB are assigned only under a lock on the instance.
        /// </summary>
        public string SessionId     { get; init; } = string.Empty;
        public string InitiatorTtid { get; init; } = string.Empty;
        public string TargetTtid    { get; init; } = string.Empty;
        public byte[] Token         { get; init; } = Array.Empty<byte>();
        public DateTime EstablishedAt  { get; init; }
        /// <summary>
        /// Written by both copy loops and read by the watchdog without a lock.
        /// </summary>
        public DateTime LastActivityAt { get; set; }
        /// <summary>
        /// Set to Waiting on creation and to Forwarding when SideB is assigned.
        /// </summary>
        public RelaySessionState State { get; set; }
        public TcpClient? SideA { get; set; }
        public TcpClient? SideB { get; set; }
        /// <summary>
        /// A field rather than a property so that Interlocked.Add and Interlocked.Read can take it
        /// by ref.
        /// </summary>
        public long BytesForwarded;
        /// <summary>
        /// Cancelling it stops this session's copy loops and watchdog.
        /// </summary>
        public CancellationTokenSource Cts { get; init; } = new();
    }
}
