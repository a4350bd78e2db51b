/*
 * Bridges network and cohort events from the event bus into cohort membership updates and a single
 * progress stream. Start subscribes twelve handlers, launches a periodic mesh guard loop and
 * publishes Idle at 0%. The handlers forward connects, disconnects, blocks, heartbeats and latency
 * to the cohort manager, and turn discovery, handshake, pairing and join events into progress
 * percentages filtered by UpdateProgress. Outbound Hello and full-sync work goes through delegates
 * the host assigns; any step whose delegate is unset is skipped. The mesh guard and the connect
 * handler share a per-peer timestamp map, so a peer stamped within the last five seconds is
 * skipped by both.
 */
using System.Collections.Concurrent;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Security;

namespace BRINOTRO.TrayTool.TTNet.Pro.Co;

public sealed class TTNetProCoCohortEventBridge : IAsyncDisposable
{
    /// <summary>
    /// Lazy creates the instance on first access in a thread-safe way; the constructor is private,
    /// so Instance is the only way to reach it.
    /// </summary>
    private static readonly Lazy<TTNetProCoCohortEventBridge> _inst = new(() => new TTNetProCoCohortEventBridge());
    public static TTNetProCoCohortEventBridge Instance => _inst.Value;

    private const string Tag = "[CohortBridge]";

    private readonly List<IDisposable> _subs = new();
    /// <summary>
    /// Flipped from 0 to 1 by the first Start call and never reset, so Start cannot run again even
    /// after DisposeAsync.
    /// </summary>
    private volatile int _started;
    private volatile int _disposed;
    /// <summary>
    /// Last published percent; UpdateProgress and OnNodeDiscovered read it to decide whether a new
    /// progress value may be published.
    /// </summary>
    private int _latestProgressPercent;

    /// <summary>
    /// Delegate that sends a Hello to the given TTID.
    /// </summary>
    public Func<string, CancellationToken, Task>? SendHelloAsync { get; set; }

    /// <summary>
    /// Delegate that returns whether a real outbound transport exists for the given TTID.
    /// </summary>
    public Func<string, bool>? HasOutboundTransport { get; set; }

    /// <summary>
    /// Delegate that sends a Full Sync to the given TTID.
    /// </summary>
    public Func<string, CancellationToken, Task>? SendFullSyncAsync { get; set; }

    /// <summary>
    /// Delegate that requests a Full Sync from the given TTID.
    /// </summary>
    public Func<string, CancellationToken, Task>? RequestFullSyncFromAsync { get; set; }

    // ── Mesh guard state ──
    private CancellationTokenSource? _meshGuardCts;
    /// <summary>
    /// Kept so DisposeAsync can wait for the loop to end after cancelling it.
    /// </summary>
    private Task? _meshGuardTask;
    private const int MeshGuardIntervalSec = 10;

    // Per-peer cooldown for bi-directional Hello (avoid hammering offline peers)
    private readonly ConcurrentDictionary<string, long> _biDirPendingTicks = new();
    /// <summary>
    /// Compared against Unix millisecond timestamps stored in _biDirPendingTicks.
    /// </summary>
    private const long BiDirCooldownMs = 5_000;

    private TTNetProCoCohortEventBridge() { }

    public void Start()
    {
        // Only the caller that changes 0 to 1 continues; every later call returns without
        // subscribing again.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;

        var bus = TTNetEventBus.Instance;
        _subs.Add(bus.Subscribe<PeerConnectedEvent>(OnPeerConnected));
        _subs.Add(bus.Subscribe<PeerDisconnectedEvent>(OnPeerDisconnected));
        _subs.Add(bus.Subscribe<NodeStateChangedEvent>(OnNodeStateChanged));
        _subs.Add(bus.Subscribe<NodeDiscoveredEvent>(OnNodeDiscovered));
        _subs.Add(bus.Subscribe<HandshakeCompletedEvent>(OnHandshakeCompleted));
        _subs.Add(bus.Subscribe<PairingCompletedEvent>(OnPairingCompleted));
        _subs.Add(bus.Subscribe<CohortMemberJoinedEvent>(OnCohortMemberJoined));
        _subs.Add(bus.Subscribe<CohortDissolvingEvent>(OnCohortDissolving));
        _subs.Add(bus.Subscribe<CohortMemberDegradedEvent>(OnCohortMemberDegraded));
        _subs.Add(bus.Subscribe<ParamSyncDeltaReceivedEvent>(OnParamSyncReceived));
        _subs.Add(bus.Subscribe<CohortStateDeltaReceivedEvent>(OnCohortStateDeltaReceived));
        _subs.Add(bus.Subscribe<NodeLatencyUpdatedEvent>(OnNodeLatencyUpdated));
        SpryClaw.Infrastructure.SpryLogger.Instance.Info(Tag, "Started. Subscriptions active.");

        // Start mesh guard background loop
        _meshGuardCts = new CancellationTokenSource();
        // The token is read here, before DisposeAsync can null the field.
        _meshGuardTask = Task.Run(() => MeshGuardLoopAsync(_meshGuardCts.Token));

        // Goes through PublishProgress rather than UpdateProgress, so the stored percent is set to
        // 0 whatever it was before.
        PublishProgress(CohortPhase.Idle, 0);
    }

    // ────────────────────────────────────────────────────────────────
    // Mesh Guard: ensure all cohort members have outbound transport
    // ────────────────────────────────────────────────────────────────

    private async Task MeshGuardLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(MeshGuardIntervalSec));
        try
        {
            // The first scan runs one interval (10 s) after Start; cancelling the token raises
            // OperationCanceledException, which ends the loop quietly.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Errors are caught per scan so that one failing scan does not stop later ticks.
                try { RunMeshGuardScan(); }
                catch (Exception ex) { TTNetLogger.Warning(TTNetTag.Facade, $"{Tag} MeshGuard scan error: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void RunMeshGuardScan()
    {
        var members = TTNetProCoCohortManager.Instance.GetActiveMembers();
        // With one member or none there is no remote member to check.
        if (members.Count <= 1) return; // no peers to guard

        var registry = TTPeerRegistry.Instance;
        var nowTicks = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        foreach (var member in members)
        {
            if (member.IsLocal) continue;

            var hasOutbound = HasOutboundTransport?.Invoke(member.Ttid) ?? false;
            if (hasOutbound) continue;

            // No outbound — this peer only has inbound (connected TO us).
            // We need to:
            //   1. Locate the peer's listen address via the peer registry
            //   2. Publish NodeDiscoveredEvent so the address becomes known
            //   3. Schedule a directed Hello (ensures peer reverses back to us)

            // Cooldown check (avoid re-trying a genuinely offline peer)
            if (_biDirPendingTicks.TryGetValue(member.Ttid, out var lastPending) &&
                nowTicks - lastPending < BiDirCooldownMs) continue;

            // Stamped before any send, so a failed Hello still counts. Because scans are 10 s
            // apart and the cooldown is 5 s, a peer stamped at 1000 ms is retried at the next scan
            // (11000 - 1000 = 10000 ≥ 5000); the cooldown mostly blocks overlap with
            // TryEnsureBidirectionalLink.
            _biDirPendingTicks[member.Ttid] = nowTicks;

            var node = registry.GetByTtid(member.Ttid);
            // Address falls back from IpAddress to the first entry of IpAddresses; the port
            // prefers Port and falls back to TtNetPort. An unknown node yields an empty IP and
            // port 0.
            var ip = node?.IpAddress ?? string.Empty;
            if (string.IsNullOrEmpty(ip) && node != null)
                ip = node.IpAddresses?.Count > 0 ? node.IpAddresses[0] : string.Empty;
            var port = node == null ? 0 : (node.Port > 0 ? node.Port : node.TtNetPort);

            TTNetLogger.Info(TTNetTag.Facade,
                $"{Tag} [MeshGuard] Member {SafeShort(member.Ttid)}… ({member.DisplayName}) " +
                $"state={member.State} has NO outbound transport — directed reconnect " +
                $"via {(string.IsNullOrEmpty(ip) ? "reverse-Hello only (no known IP)" : $"{ip}:{port}")}");

            // Step 1: feed the known address
            if (!string.IsNullOrEmpty(ip) && port > 0)
            {
                // Published only when both an IP and a positive port are known; otherwise only the
                // Hello below is attempted.
                TTNetEventBus.Instance.Publish(new NodeDiscoveredEvent(
                    Ttid: member.Ttid,
                    DisplayName: string.IsNullOrEmpty(member.DisplayName) ? member.Ttid : member.DisplayName,
                    Source: "CohortMeshGuard",
                    IpAddress: ip,
                    Port: port));
            }

            // Step 2: schedule a directed Hello so the peer will reverse it back to us
            var captured = member.Ttid;
            // Fire-and-forget: the scan does not wait for the Hello, and any exception from it is
            // swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (SendHelloAsync is not null)
                        await SendHelloAsync(captured, CancellationToken.None).ConfigureAwait(false);
                }
                catch { /* best-effort */ }
            });
        }
    }

    // ── Event handlers ──

    private void OnPeerConnected(PeerConnectedEvent evt)
    {
        // Events with no TTID are ignored before any progress or membership change.
        var ttid = evt.Ttid;
        if (string.IsNullOrEmpty(ttid)) return;

        var node = TTPeerRegistry.Instance.GetByTtid(ttid);
        // Handshaking at 50 is published only if the stored percent is below 50.
        UpdateProgress(CohortPhase.Handshaking, 50, node?.DisplayName);

        // Forward PeerConnected → explicit CohortManager.TryJoin
        TTNetProCoCohortManager.Instance.TryJoin(ttid,
            displayName: node?.DisplayName ?? ttid,
            capFlags: node?.Capabilities?.CapabilityFlags ?? 0);

        // ── CohortJoin FullSync ──
        if (SendFullSyncAsync is not null || RequestFullSyncFromAsync is not null)
        {
            // Copied into a local so the background task uses this event's TTID.
            var captureTtid = ttid;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The short delay runs before the syncs start. The send and request then run
                    // one after the other, so an exception in the send skips the request.
                    await Task.Delay(500).ConfigureAwait(false);
                    if (SendFullSyncAsync is not null)
                        await SendFullSyncAsync(captureTtid, CancellationToken.None).ConfigureAwait(false);
                    if (RequestFullSyncFromAsync is not null)
                        await RequestFullSyncFromAsync(captureTtid, CancellationToken.None).ConfigureAwait(false);
                    TTNetLogger.Info(TTNetTag.Facade, $"{Tag} CohortJoin FullSync↔{SafeShort(captureTtid)}… completed.");
                }
                catch (Exception ex)
                {
                    TTNetLogger.Warning(TTNetTag.Facade, $"{Tag} CohortJoin FullSync error for {SafeShort(captureTtid)}…: {ex.Message}");
                }
            });
        }

        // Runs right away, without waiting for the full-sync task started above.
        TryEnsureBidirectionalLink(ttid, node?.DisplayName ?? ttid);
    }

    private void OnPeerDisconnected(PeerDisconnectedEvent evt)
    {
        // The reason string is passed to the cohort manager with the TTID.
        TTNetProCoCohortManager.Instance.MarkLeft(evt.Ttid, "disconnect");
        // Reconnecting is decrease-only, so 30 is published only when the stored percent is above
        // 30.
        UpdateProgress(CohortPhase.Reconnecting, 30);
    }

    private void OnNodeStateChanged(NodeStateChangedEvent evt)
    {
        // Other state changes are ignored here.
        if (evt.NewState == TTNodeState.Blocked)
            TTNetProCoCohortManager.Instance.MarkLeft(evt.Ttid, "blocked");
    }

    private void OnNodeDiscovered(NodeDiscoveredEvent evt)
    {
        // Discovery is reported only in the early stage (below 40); UpdateProgress then also
        // requires 15 to be above the stored value.
        if (Volatile.Read(ref _latestProgressPercent) < 40)
        {
            UpdateProgress(CohortPhase.Discovering, 15, evt.DisplayName);
        }
    }

    private void OnHandshakeCompleted(HandshakeCompletedEvent evt)
    {
        UpdateProgress(CohortPhase.Pairing, 65);
    }

    private void OnPairingCompleted(PairingCompletedEvent evt)
    {
        UpdateProgress(CohortPhase.Joining, 82, evt.DisplayName);
    }

    private void OnCohortMemberJoined(CohortMemberJoinedEvent evt)
    {
        var activeCount = TTNetProCoCohortManager.Instance.ActiveMemberCount;
        // With two or more active members this publishes Ready at 100. Otherwise it sends
        // PartialReady at 90, which is decrease-only: from 82 it is dropped, and from 100 it is
        // published.
        var phase = activeCount >= 2 ? CohortPhase.Ready : CohortPhase.PartialReady;
        var percent = activeCount >= 2 ? 100 : 90;
        UpdateProgress(phase, percent, evt.DisplayName);
    }

    private void OnCohortDissolving(CohortDissolvingEvent _)
    {
        // Set directly, so the Idle event and the stored value both go to 0 without passing
        // through UpdateProgress.
        Interlocked.Exchange(ref _latestProgressPercent, 0);
        TTNetEventBus.Instance.Publish(new CohortProgressEvent(CohortPhase.Idle, 0, null));
    }

    private void OnCohortMemberDegraded(CohortMemberDegradedEvent evt)
    {
        var activeCount = TTNetProCoCohortManager.Instance.ActiveMemberCount;
        // PartialReady is decrease-only, so 85 is published only if the stored percent is above
        // 85, e.g. after Ready at 100.
        UpdateProgress(CohortPhase.PartialReady, 85, evt.DisplayName);
        TTNetLogger.Info(TTNetTag.Facade, $"{Tag} Member degraded → PartialReady. " +
                                          $"Active={activeCount} IdleSec={evt.IdleSeconds}");
    }

    private void OnParamSyncReceived(ParamSyncDeltaReceivedEvent evt)
    {
        // Any parameter-sync delta counts as a heartbeat from its source.
        TTNetProCoCohortManager.Instance.Heartbeat(evt.SrcTtid);
    }

    private void OnCohortStateDeltaReceived(CohortStateDeltaReceivedEvent evt)
    {
        // Unlike the parameter-sync handler, an empty source TTID is skipped here.
        if (!string.IsNullOrEmpty(evt.SrcTtid))
            TTNetProCoCohortManager.Instance.Heartbeat(evt.SrcTtid);
    }

    private void OnNodeLatencyUpdated(NodeLatencyUpdatedEvent evt)
    {
        // The average RTT is preferred; the single RTT sample is used when the average is 0 or
        // negative.
        TTNetProCoCohortManager.Instance.UpdateLatency(evt.Ttid, evt.AvgRttMs > 0 ? evt.AvgRttMs : evt.RttMs);
    }

    private void TryEnsureBidirectionalLink(string ttid, string displayName)
    {
        var nowTicks = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Shares the cooldown map with the mesh guard, so a peer stamped there within the last 5 s
        // is skipped here too.
        if (_biDirPendingTicks.TryGetValue(ttid, out var pending) &&
            nowTicks - pending < BiDirCooldownMs)
            return;

        var hasOutbound = HasOutboundTransport?.Invoke(ttid) ?? false;
        // A link counts as complete only when outbound transport exists and the cohort manager
        // lists the TTID as an active peer.
        var isActivePeer = hasOutbound && TTNetProCoCohortManager.Instance.GetActivePeerTtids().Contains(ttid);
        if (hasOutbound && isActivePeer)
            return;

        // Stamped only when a Hello will actually be attempted, which starts a new cooldown
        // window.
        _biDirPendingTicks[ttid] = nowTicks;

        var reason = !hasOutbound ? "no outbound transport" : "outbound exists but not Active Cohort peer";
        TTNetLogger.Info(TTNetTag.Facade, $"{Tag} Bidirectional check failed ({reason}) for {SafeShort(ttid)}… — " +
                                          $"sending reverse Hello to establish bidirectional link");

        // Published before the Hello task starts, so subscribers learn of the attempt even if the
        // send later fails.
        TTNetEventBus.Instance.Publish(new CohortBidirectionalLinkEvent(ttid, displayName));

        // Failures are logged as warnings, not rethrown, since nothing awaits this task.
        _ = Task.Run(async () =>
        {
            try
            {
                if (SendHelloAsync is not null)
                    await SendHelloAsync(ttid, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Facade, $"{Tag} Reverse Hello to {SafeShort(ttid)}… failed: {ex.Message}");
            }
        });
    }

    // ── Progress helpers ──

    private void UpdateProgress(CohortPhase phase, int percent, string? peerName = null)
    {
        // Idle is always published. Reconnecting and PartialReady are published only when lower
        // than the stored percent, and every other phase only when higher. Example: from 65,
        // Joining 82 is published; Reconnecting 30 is then published and stored, after which
        // Handshaking 50 passes again.
        var isIdle = phase == CohortPhase.Idle;
        var isAllowDecrease = phase == CohortPhase.Reconnecting || phase == CohortPhase.PartialReady;
        var currentLatestPercent = Volatile.Read(ref _latestProgressPercent);

        if (!isIdle && !isAllowDecrease && percent <= currentLatestPercent)
            return;

        if (isAllowDecrease && percent >= currentLatestPercent)
            return;

        PublishProgress(phase, percent, peerName);
    }

    private void PublishProgress(CohortPhase phase, int percent, string? peerName = null)
    {
        // Stores the value before publishing; the read in UpdateProgress and this write are
        // separate steps, not one atomic check.
        Interlocked.Exchange(ref _latestProgressPercent, percent);
        TTNetEventBus.Instance.Publish(new CohortProgressEvent(
            phase, percent, peerName));
    }

    public async ValueTask DisposeAsync()
    {
        // A second DisposeAsync call returns immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try
        {
            _meshGuardCts?.Cancel();
            if (_meshGuardTask is not null)
                await _meshGuardTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch { }
        finally
        {
            _meshGuardCts?.Dispose();
            _meshGuardCts = null;
        }

        // Subscriptions are released only after the loop has been cancelled and awaited, and the
        // list is cleared afterwards.
        foreach (var sub in _subs) sub.Dispose();
        _subs.Clear();
    }

    /// <summary>
    /// Shortens a TTID to its first 8 characters for log messages; shorter strings are returned
    /// unchanged.
    /// </summary>
    private static string SafeShort(string s) => s.Length <= 8 ? s : s[..8];
}
