using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Security;
using BRINOTRO.TrayTool.TTNet.Sync;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.TTNet.Transport;

/// <summary>
/// TT-Net message router.
/// Receives raw JSON bytes from any TTNet Socket and dispatches to the
/// registered handler for the message type. Registers with the transport
/// layer as the inbound message sink.
/// 
/// Built-in message handlers:
/// - Hello              → Registry.RegisterDiscovered
/// - HelloAck           → Registry.RegisterDiscovered + PeerConnectedEvent
/// - Heartbeat          → HeartbeatAck
/// - HeartbeatAck       → (no-op, Registry timestamp already updated)
/// - Goodbye            → Registry.TransitionState → Offline + NodeLostEvent
/// - PairingRequest     → Security.TTPairingService.OnPairingMessage(...)
/// - PairingPin         → Security.TTPairingService.OnPairingMessage(...)
/// - PairingConfirm     → Security.TTPairingService.OnPairingMessage(...)
/// - PairingComplete    → Security.TTPairingService.OnPairingMessage(...)
/// - PairingReject      → Security.TTPairingService.OnPairingMessage(...)
/// - EnvironmentParamChanged → Sync.TTScreenTopology.UpdatePeerTopology(...)
/// 
/// Slow-handler / jam detection (v2.3.1):
/// - Each handler invocation gets a 10-second CancellationToken.CancelAfter timeout.
/// - If a handler takes >5 seconds, a slow-warning log entry is written.
/// - If a handler is cancelled by timeout, a WARN is logged.
/// - This prevents one stalled handler from blocking the read loop and causing
///   False-Offline for every other peer.
/// </summary>
public sealed class TTMessageRouter
{
    private const string Tag = "[TTMessageRouter]";

    /// <summary>Per-handler timeout. Long-running handlers (OC, D:\ index) should spawn
    /// their own task rather than holding the read loop.</summary>
    private const int HandlerTimeoutMs = 10_000;

    /// <summary>Log a slow-warning when a handler takes more than this many ms.</summary>
    private const int SlowHandlerMs = 5_000;

    private static readonly Lazy<TTMessageRouter> _inst = new(() => new TTMessageRouter());
    public static TTMessageRouter Instance => _inst.Value;

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    // ── Inbound dispatch table ─────────────────────────────────
    private readonly ConcurrentDictionary<int, TTMessageHandler> _handlers = new();

    // ── Transport send callback ────────────────────────────────
    // Set by TTNetService when it creates the router.
    // Signature: (dstTtid, rawJson, ct) → awaitable
    public Func<string, string, CancellationToken, Task>? SendAsync { get; set; }

    // ── Local identity ─────────────────────────────────────────
    public string LocalTtid { get; set; } = string.Empty;
    public string LocalName { get; set; } = string.Empty;
    /// <summary>The port this node listens on, announced in HelloAck (set by the facade).</summary>
    public int ListenPort { get; set; }

    /// <summary>
    /// Callback invoked when a BRINOTRO peer is detected via Hello.
    /// Used by TTNetService to initiate AutoTrust pairing.
    /// Args: (peerTtid, peerName, cancellationToken)
    /// </summary>
    public Func<string, string, CancellationToken, Task>? OnBrinotroNodeDiscoveredAsync { get; set; }

    // Per-connection remote IP. Populated by TTRelayServer.HandleChannelAsync when a
    // message arrives, read by HandleHelloAsync/HandleHelloAckAsync to decide which IP
    // to record for an incoming peer. This prevents cross-pollution when a host has
    // multiple NICs (VMware VMnet*, Hyper-V, vEthernet, VPN) — the body.ipAddresses of
    // the announcing peer may list dozens of addresses and only some are actually
    // routable from the recipient's perspective; the connection-derived remote IP is
    // the one we already know works.
    // Keyed by srcTtid.
    private readonly ConcurrentDictionary<string, string> _pendingRemoteIp = new();

    // ── Protocol version mismatch tracking ──
    // 当对端 ttNetVer ≠ 本机协议版本时，WARN 一次（去重），
    // 提示 operator 升级 —— 新消息类型/字段会被对端静默忽略。
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _versionWarned = new();

    // ── Constructor ────────────────────────────────────────────

    private TTMessageRouter() { }

    // ── Initialization ─────────────────────────────────────────

    /// <summary>Wire up all built-in handlers with real dependencies.</summary>
    public void Initialize(string localTtid, string localName)
    {
        LocalTtid = localTtid;
        LocalName = localName;

        // ── Discovery messages ────────────────────────────────
        Register(TTNetMessageType.Hello, HandleHelloAsync);
        Register(TTNetMessageType.HelloAck, HandleHelloAckAsync);

        // ── Heartbeat messages ────────────────────────────────
        Register(TTNetMessageType.Heartbeat, HandleHeartbeatAsync);
        Register(TTNetMessageType.HeartbeatAck, HandleHeartbeatAckAsync);

        // ── Goodbye message ───────────────────────────────────
        Register(TTNetMessageType.Goodbye, HandleGoodbyeAsync);

        // ── Pairing messages (delegate to Security.TTPairingService) ──
        var pairingTypes = new[]
        {
            TTNetMessageType.PairingRequest,
            TTNetMessageType.PairingPin,
            TTNetMessageType.PairingConfirm,
            TTNetMessageType.PairingComplete,
            TTNetMessageType.PairingReject,
        };
        foreach (var ptype in pairingTypes)
        {
            var type = ptype; // capture for lambda
            Register(type, (src, raw, ct) => TTPairingService.Instance.OnPairingMessageAsync(type, src, raw, ct));
        }

        // ── Topology messages ────────────────────────────────
        Register(TTNetMessageType.EnvironmentParamChanged, HandleTopologyUpdateAsync);

        SpryLogger.Instance.Info(Tag, $"Initialized with {_handlers.Count} built-in handlers.");
    }

    // ── Handler registration ───────────────────────────────────

    /// <summary>
    /// Register a handler for a specific message type.
    /// </summary>
    public void Register(TTNetMessageType type, TTMessageHandler handler)
    {
        _handlers[(int)type] = handler;
    }

    // ── Main dispatch ──────────────────────────────────────────

    /// <summary>
    /// Parse raw JSON bytes and dispatch to the appropriate handler.
    ///
    /// v2.3.1 slow-handler protection:
    ///   - Creates a linked CancellationTokenSource with HandlerTimeoutMs timeout.
    ///   - Tracks wall-clock time; logs WARN if handler exceeds SlowHandlerMs.
    ///   - If handler is cancelled by timeout (not by caller), logs WARN and does NOT
    ///     propagate the cancellation — the read loop continues processing other messages.
    ///   - This prevents e.g., an OC remote-control dispatch from blocking Hello/Heartbeat
    ///     for other peers.
    ///
    /// remoteIp: best-guess source IP from the underlying TCP/WebSocket connection.
    ///   Used by HandleHelloAsync / HandleHelloAckAsync to register the peer with an IP
    ///   that is *actually* reachable from this Tray (avoids VMnet/vEthernet pollution).
    ///   May be empty for messages whose connection has no remote-IP knowledge
    ///   (in which case body.ipAddresses is used as fallback).
    /// </summary>
    public async Task DispatchAsync(string srcTtid, string rawJson, CancellationToken ct = default, string remoteIp = "")
    {
        int msgType;
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            if (!doc.RootElement.TryGetProperty("type", out var tEl))
            {
                SpryLogger.Warning(Tag, $"Message missing 'type' field from {SafeShort(srcTtid)}…");
                return;
            }
            // A non-numeric "type" makes GetInt32 throw, which lands in the parse-error branch
            // below and drops the message.
            msgType = tEl.GetInt32();
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"JSON parse error from {SafeShort(srcTtid)}…: {ex.Message}");
            return;
        }

        // Unknown types are dropped at debug level, so a newer peer's message kinds are silently
        // ignored rather than treated as errors.
        if (!_handlers.TryGetValue(msgType, out var handler))
        {
            SpryLogger.Instance.Debug(Tag, $"No handler for msgType={msgType} from {SafeShort(srcTtid)}… — ignored.");
            return;
        }

        // Stash the per-connection remote IP so HandleHelloAsync/HandleHelloAckAsync
        // can pick the best peer IP. Removed in finally to avoid stale entries.
        bool hasRemoteIp = !string.IsNullOrEmpty(remoteIp) && !string.IsNullOrEmpty(srcTtid);
        if (hasRemoteIp)
        {
            // Keyed by sender only, so two messages from the same TTID dispatched concurrently
            // overwrite each other's IP, and the first to finish removes the entry for the other.
            _pendingRemoteIp[srcTtid] = remoteIp;
        }

        // ── Per-handler timeout: 10s ──
        // Long-running handlers should spawn their own Task and return immediately,
        // keeping this stopwatch short. If a handler holds us past HandlerTimeoutMs,
        // we log and move on rather than blocking the read loop.
        using var handlerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        handlerCts.CancelAfter(HandlerTimeoutMs);

        var sw = Stopwatch.StartNew();
        try
        {
            // The timeout only takes effect if the handler observes the token; a handler that
            // ignores it runs to completion and is merely reported as slow.
            await handler(srcTtid, rawJson, handlerCts.Token).ConfigureAwait(false);
            sw.Stop();

            // Checked only after a successful return, so a handler that times out or throws is
            // never also reported as slow.
            if (sw.ElapsedMilliseconds > SlowHandlerMs)
            {
                SpryLogger.Warning(Tag,
                    $"Slow handler msgType={msgType}: {sw.ElapsedMilliseconds}ms " +
                    $"from {SafeShort(srcTtid)}…");
            }
        }
        catch (OperationCanceledException oce)
        {
            sw.Stop();
            // Distinguishes the router's own 10-second timeout from caller cancellation; when the
            // caller's token fired, nothing is logged and the exception is still swallowed, so
            // DispatchAsync never throws OperationCanceledException.
            if (handlerCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Handler self-timed-out — log WARN, don't propagate
                SpryLogger.Warning(Tag,
                    $"Handler timeout ({HandlerTimeoutMs}ms) for msgType={msgType} " +
                    $"from {SafeShort(srcTtid)}…");
            }
            else if (!ct.IsCancellationRequested)
            {
                SpryLogger.Instance.Debug(Tag, $"Handler cancelled msgType={msgType}: {oce.Message}");
            }
        }
        catch (Exception ex)
        {
            sw.Stop();
            SpryLogger.Instance.Error(Tag,
                $"Handler error for msgType={msgType} from {SafeShort(srcTtid)}…: " +
                $"[{ex.GetType().Name}] {ex.Message}");
        }
        finally
        {
            // Removal is unconditional on outcome, including timeout and handler errors, so an
            // entry never outlives its dispatch.
            if (hasRemoteIp)
                _pendingRemoteIp.TryRemove(srcTtid, out _);
        }
    }

    // ══ Built-in Handler Implementations ══════════════════════

    /// <summary>Handle inbound Hello from a peer.</summary>
    private async Task HandleHelloAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        TTNetLogger.Info(TTNetTag.Transport, $"[Hello] Received from {SafeShort(srcTtid)}… — 握手入站");
        SpryLogger.Instance.Info(Tag, $"Hello from {SafeShort(srcTtid)}…");

        HelloBody? body;
        try
        {
            body = ExtractBody<HelloBody>(rawJson);
        }
        catch
        {
            TTNetLogger.Warning(TTNetTag.Transport, $"[Hello] Invalid body from {SafeShort(srcTtid)}… — discarding.");
            SpryLogger.Warning(Tag, "Invalid Hello body.");
            return;
        }

        if (body is null) return;

        // The announced TTID must be the one the message arrived under.
        if (!string.IsNullOrEmpty(srcTtid) && !string.Equals(body.Ttid, srcTtid, StringComparison.Ordinal))
        {
            TTNetLogger.Warning(TTNetTag.Transport,
                $"[Hello] Body ttid does not match sender {SafeShort(srcTtid)}… — discarding.");
            SpryLogger.Warning(Tag, "Hello body ttid does not match sender.");
            return;
        }

        // Protocol version compat — read but permissive (v2.7).
        // See TTNET-PROTOCOL.md §3.7. Unknown fields are tolerated.
        CheckProtocolVersion(srcTtid, body.TtNetProtocolVersion, "Hello");

        // ── Decide peer IP ──
        // Trust the connection-origin IP (set in TTRelayServer.HandleChannelAsync) over
        // body.ipAddresses, which the peer fills from its own NetworkInterface enumeration
        // and may include VMnet/vEthernet/VPN addresses unreachable from here.
        _pendingRemoteIp.TryGetValue(srcTtid, out var inboundRemoteIp);
        // The connection IP wins whenever it parses; the body list is used only when it is
        // missing or unusable.
        string peerIp = System.Net.IPAddress.TryParse(inboundRemoteIp, out _)
            ? inboundRemoteIp!
            : SelectBestPeerIp(body.IpAddresses, inboundRemoteIp);

        // ── Peer TT Net port (parsed from body.ttNetPort, default 57891) ──
        const int DefaultTtNetPort = 57891;
        int peerPort = body.TtNetPort;

        TTNetLogger.Info(TTNetTag.Transport,
            $"[Hello] IP selection: candidates=[{string.Join(",", body.IpAddresses ?? new List<string>())}] " +
            $"remoteIp={inboundRemoteIp ?? "null"} → selected={peerIp}");

        // Register the peer (may create Pairing state or re-bind existing peer)
        await TTPeerRegistry.Instance.RegisterDiscoveredAsync(
            body.Ttid, body.DisplayName, peerIp, peerPort, "Hello", ct).ConfigureAwait(false);

        // Publish PeerConnectedEvent so Web UI SSE subscribers get real-time notification.
        // IP resolution: selected peer IP → inbound remote → "unknown".
        if (!string.IsNullOrEmpty(srcTtid))
        {
            var connIp = !string.IsNullOrEmpty(peerIp) ? peerIp :
                         !string.IsNullOrEmpty(inboundRemoteIp) ? inboundRemoteIp : "unknown";
            // A zero or negative announced port is reported as the default port, so subscribers
            // always see a usable number.
            var connPort = peerPort > 0 ? peerPort : DefaultTtNetPort;
            TTNetEventBus.Instance.Publish(new PeerConnectedEvent(srcTtid, connIp, connPort));
            TTNetLogger.Info(TTNetTag.Transport,
                $"[Hello] PeerConnectedEvent published: {SafeShort(srcTtid)}… " +
                $"@ {connIp}:{connPort} name={body.DisplayName}");
        }

        // ── BRINOTRO node discovery: trigger AutoTrust pairing ──
        if (body.AppSignature == "brinotro-traytool-v1"
            && OnBrinotroNodeDiscoveredAsync != null
            && !string.IsNullOrEmpty(srcTtid))
        {
            TTNetLogger.Info(TTNetTag.Transport,
                $"[Hello] BRINOTRO peer detected: {SafeShort(srcTtid)}… name={body.DisplayName} — triggering AutoTrust pairing");

            // Fire-and-forget pairing initiation — don't block Hello response
            _ = Task.Run(() => OnBrinotroNodeDiscoveredAsync(srcTtid, body.DisplayName, ct), ct);
        }

        // ── Send HelloAck (unicast, since peer is now connected) ──
        var ack = BuildMessage(TTNetMessageType.HelloAck, srcTtid, new HelloBody
        {
            Ttid = LocalTtid,
            DisplayName = LocalName,
            HostName = Environment.MachineName,
            AppSignature = "brinotro-traytool-v1",
            TtNetPort = ListenPort,
            TtNetProtocolVersion = 1,
        });

        // With no send callback wired, the ack is silently skipped rather than failing the
        // handler.
        await (SendAsync?.Invoke(srcTtid, ack, ct) ?? Task.CompletedTask).ConfigureAwait(false);
    }

    /// <summary>Handle Hello ack — peer is confirming connection.</summary>
    private async Task HandleHelloAckAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        TTNetLogger.Info(TTNetTag.Transport, $"[HelloAck] Received from {SafeShort(srcTtid)}… — 握手完成（主动方）");
        SpryLogger.Instance.Info(Tag, $"HelloAck from {SafeShort(srcTtid)}…");

        HelloBody? body;
        try { body = ExtractBody<HelloBody>(rawJson); } catch { return; }
        // Unlike Hello, an empty body ttid is rejected here before the sender check.
        if (body is null || string.IsNullOrEmpty(body.Ttid)) return;

        // The announced TTID must be the one the message arrived under.
        if (!string.IsNullOrEmpty(srcTtid) && !string.Equals(body.Ttid, srcTtid, StringComparison.Ordinal))
        {
            TTNetLogger.Warning(TTNetTag.Transport,
                $"[HelloAck] Body ttid does not match sender {SafeShort(srcTtid)}… — discarding.");
            return;
        }

        CheckProtocolVersion(srcTtid, body.TtNetProtocolVersion, "HelloAck");

        // ── Decide peer IP ──
        _pendingRemoteIp.TryGetValue(srcTtid, out var ackRemoteIp);
        string peerIp = SelectBestPeerIp(body.IpAddresses, ackRemoteIp);

        const int DefaultTtNetPort = 57891;
        int peerPort = body.TtNetPort;

        TTNetLogger.Info(TTNetTag.Transport,
            $"[HelloAck] IP selection: candidates=[{string.Join(",", body.IpAddresses ?? new List<string>())}] " +
            $"remoteIp={ackRemoteIp ?? "null"} → selected={peerIp}");

        await TTPeerRegistry.Instance.RegisterDiscoveredAsync(
            body.Ttid, body.DisplayName, peerIp, peerPort, "HelloAck", ct).ConfigureAwait(false);

        // Publish PeerConnectedEvent (see HandleHelloAsync for rationale)
        if (!string.IsNullOrEmpty(srcTtid))
        {
            // Unlike Hello, an empty-but-non-null remote IP passes through as an empty string
            // instead of "unknown".
            var ackConnIp = !string.IsNullOrEmpty(peerIp) ? peerIp : (ackRemoteIp ?? "unknown");
            var ackConnPort = peerPort > 0 ? peerPort : DefaultTtNetPort;
            TTNetEventBus.Instance.Publish(new PeerConnectedEvent(srcTtid, ackConnIp, ackConnPort));
            TTNetLogger.Info(TTNetTag.Transport,
                $"[HelloAck] PeerConnectedEvent published: {SafeShort(srcTtid)}… " +
                $"@ {ackConnIp}:{ackConnPort} name={body.DisplayName}");
        }
    }

    /// <summary>Handle inbound Heartbeat — reply with HeartbeatAck.</summary>
    private async Task HandleHeartbeatAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        TTNetLogger.Debug(TTNetTag.Transport, $"[Heartbeat] from {SafeShort(srcTtid)}…");
        SpryLogger.Instance.Debug(Tag, $"Heartbeat from {SafeShort(srcTtid)}…");

        HeartbeatBody? body;
        // A missing body yields null and the ack echoes seq 0; only a malformed body suppresses
        // the reply.
        try { body = ExtractBody<HeartbeatBody>(rawJson); } catch { return; }

        // Reply with HeartbeatAck
        var ack = BuildMessage(TTNetMessageType.HeartbeatAck, srcTtid, new HeartbeatBody
        {
            Seq = body?.Seq ?? 0,
            OcActive = false,
        });

        await (SendAsync?.Invoke(srcTtid, ack, ct) ?? Task.CompletedTask).ConfigureAwait(false);
    }

    /// <summary>HeartbeatAck — no-op, Registry timestamp already updated by sender.</summary>
    private Task HandleHeartbeatAckAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        SpryLogger.Instance.Debug(Tag, $"HeartbeatAck from {SafeShort(srcTtid)}…");
        return Task.CompletedTask;
    }

    /// <summary>Handle Goodbye from a peer — peer is shutting down.</summary>
    private async Task HandleGoodbyeAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        SpryLogger.Instance.Info(Tag, $"Goodbye from {SafeShort(srcTtid)}…");

        await TTPeerRegistry.Instance.SessionEndedAsync(srcTtid, "Goodbye received", ct).ConfigureAwait(false);

        // Looked up after the transition, so the display name comes from the registry if the peer
        // is still known, falling back to the TTID.
        TTNetEventBus.Instance.Publish(new NodeLostEvent(
            srcTtid,
            TTPeerRegistry.Instance.GetByTtid(srcTtid)?.DisplayName ?? srcTtid,
            DateTime.UtcNow));
    }

    /// <summary>Handle EnvironmentParamChanged with topology payload.</summary>
    private Task HandleTopologyUpdateAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            // Without a body the update is skipped silently; parse and snapshot errors are logged
            // and never propagate to the dispatcher.
            if (!doc.RootElement.TryGetProperty("body", out var bodyEl)) return Task.CompletedTask;

            var snapshot = TTScreenTopology.DeserializeSnapshot(bodyEl.GetRawText());
            if (snapshot != null)
            {
                TTScreenTopology.Instance.UpdatePeerTopology(srcTtid, snapshot);
                SpryLogger.Instance.Debug(Tag,
                    $"Topology updated for {SafeShort(srcTtid)}…");
            }
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"HandleTopologyUpdate error: {ex.Message}");
        }
        return Task.CompletedTask;
    }

    // ── Helpers ────────────────────────────────────────────────

    /// <summary>Deserialize the "body" property from a TT-Net message.</summary>
    private static T? ExtractBody<T>(string rawJson) where T : class
    {
        using var doc = JsonDocument.Parse(rawJson);
        // Returning null for a missing body is distinct from throwing on malformed JSON; callers
        // treat the two differently.
        if (!doc.RootElement.TryGetProperty("body", out var bodyEl)) return null;
        return JsonSerializer.Deserialize<T>(bodyEl.GetRawText(), JsonOpts);
    }

    /// <summary>Build a serialized TT-Net message string.</summary>
    private string BuildMessage<T>(TTNetMessageType type, string dstTtid, T body) where T : class
    {
        var msg = new
        {
            v = 1,
            type = (int)type,
            msgId = Guid.NewGuid().ToString("N")[..12],
            srcTtid = LocalTtid,
            dstTtid = dstTtid,
            ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            body = body,
        };

        return JsonSerializer.Serialize(msg);
    }

    /// <summary>Shorten TTID for log readability.</summary>
    private static string SafeShort(string ttid)
        => ttid.Length >= 8 ? ttid[..8] : ttid;

    /// <summary>
    /// §13.4 版本差异处理:读取对端 ttNetVer 字段(缺失视为 0),
    /// 与本机协议版本 (1) 对比。
    /// 不匹配点写 WARN(去重,每个 peer 只提示一次,直到对方升级为止),
    /// 消息处理继续(向前兼容:新增字段被忽略是预期行为)。
    /// </summary>
    private void CheckProtocolVersion(string srcTtid, int peerVersion, string stage)
    {
        // A matching version clears the record, so a later downgrade warns again.
        if (peerVersion == 1)
        {
            // 对端升级回来了,清掉历史 warn 记录,下次出现差异可重新提示
            _versionWarned.TryRemove(srcTtid, out _);
            return;
        }

        // Stores only the last warned version per peer: a peer alternating between two mismatched
        // versions warns on every switch.
        if (_versionWarned.TryGetValue(srcTtid, out var lastWarned) && lastWarned == peerVersion)
            return; // 已对该 peer × 该版本组合报过一次

        _versionWarned[srcTtid] = peerVersion;

        // Zero also covers a missing ttNetVer field, since the int defaults to 0 on
        // deserialization.
        var peerLabel = peerVersion == 0 ? "legacy/未携带" : peerVersion.ToString();
        TTNetLogger.Warning(TTNetTag.Transport,
            $"[{stage}] ⚠️ 协议版本不匹配: peer={SafeShort(srcTtid)}… " +
            $"对端 ttNetVer={peerLabel}, 本机={1}。" +
            $"新消息类型/字段可能被对端静默忽略，建议双端升级到同一 TrayTool 版本。");
    }

    /// <summary>
    /// Pick the best peer IP from a list of candidates. In multi-NIC environments
    /// (VMware VMnet*, Hyper-V vEthernet, WSL vEthernet, VPN), pure "first IPv4"
    /// picks an address that looks up-and-working but is not actually routed from
    /// this host's perspective, leaving Pairing.PeerIp polluted (e.g. 10.0.4.211
    /// instead of the actual reachable 10.60.60.51) and breaking Web UI dial-backs.
    ///
    /// Preference order:
    ///   1. RFC1918 private (10.x / 172.16-31.x / 192.168.x) — the common LAN case,
    ///      and the only one a default-path TCP connect can reach.
    ///   2. 192.0.x and 198-223.x unicast.
    ///   3. Other unicast below 198.x.
    /// CGNAT (100.64.0.0/10), link-local 169.254, loopback 127, benchmarking 198.18/15
    /// and multicast/reserved are skipped.
    /// Falls back to the inbound connection's remote IP if the body list is empty
    /// or only contains skipped addresses.
    /// </summary>
    private static string SelectBestPeerIp(IReadOnlyList<string>? candidates, string? remoteIp)
    {
        string? bestPrivate = null;
        string? bestOther = null;
        string? bestPublic = null;

        foreach (var raw in candidates ?? Enumerable.Empty<string>())
        {
            if (!System.Net.IPAddress.TryParse(raw, out var ip)) continue;
            // IPv6 candidates are dropped entirely; only an IPv4 remote IP can bypass this via the
            // fallback.
            if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;

            var b = ip.GetAddressBytes();
            byte b0 = b[0], b1 = b[1];

            // Skip special ranges outright
            if (b0 == 127) continue;                                 // Loopback
            if (b0 == 169 && b1 == 254) continue;                    // Link-local
            if (b0 == 198 && (b1 == 18 || b1 == 19)) continue;       // Benchmarking 198.18/15 (RFC2544)
            if (b0 == 100 && b1 >= 64 && b1 <= 127) continue;        // CGNAT 100.64/10 (RFC6598)

            // RFC1918 private — highest priority for LAN comm
            if (b0 == 10
                || (b0 == 172 && b1 >= 16 && b1 <= 31)
                || (b0 == 192 && b1 == 168))
            {
                // First match wins within each tier, so the peer's list order decides between
                // equally ranked addresses.
                bestPrivate ??= raw;
                continue;
            }

            // Other unicast (exclude multicast/reserved)
            if (b0 < 224)
            {
                if ((b0 == 192 && b1 == 0) || b0 >= 198)
                    bestOther ??= raw;
                else
                    bestPublic ??= raw;
            }
        }

        var chosen = bestPrivate ?? bestOther ?? bestPublic;
        if (!string.IsNullOrEmpty(chosen)) return chosen;

        // Fall back to inbound remote IP (actually reachable by definition)
        if (System.Net.IPAddress.TryParse(remoteIp, out _)) return remoteIp!;

        // Empty means no usable address; callers register and publish with it as is, Hello mapping
        // it to "unknown".
        return string.Empty;
    }

    // ── Message body models (for deserialization) ──────────────

    private sealed class HelloBody
    {
        [JsonPropertyName("ttid")] public string Ttid { get; set; } = "";
        [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
        [JsonPropertyName("hostName")] public string HostName { get; set; } = "";
        [JsonPropertyName("appSig")] public string AppSignature { get; set; } = "";
        [JsonPropertyName("ipAddresses")] public List<string>? IpAddresses { get; set; }
        [JsonPropertyName("ttNetPort")] public int TtNetPort { get; set; }
        /// <summary>TT-Net 协议版本。v2.7 起引入。Hello 缺失该字段视为 protocolVer=0。</summary>
        [JsonPropertyName("ttNetVer")] public int TtNetProtocolVersion { get; set; }
    }

    private sealed class HeartbeatBody
    {
        [JsonPropertyName("seq")] public uint Seq { get; set; }
        [JsonPropertyName("ocActive")] public bool OcActive { get; set; }
    }
}

/// <summary>Event args for TT-Net inbound message processing.</summary>
public sealed class TTMessageReceivedArgs : EventArgs
{
    /// <summary>TT-Net message type.</summary>
    public int MessageType { get; init; }

    /// <summary>Raw JSON string of the message body.</summary>
    public string RawJson { get; init; } = string.Empty;

    /// <summary>Source TTID.</summary>
    public string SrcTtid { get; init; } = string.Empty;

    /// <summary>Message ID for deduplication.</summary>
    public string MsgId { get; init; } = string.Empty;

    /// <summary>Remote IP of the connection the message arrived on.</summary>
    public string RemoteIp { get; init; } = string.Empty;
}
