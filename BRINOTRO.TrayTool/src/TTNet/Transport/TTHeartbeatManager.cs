// ═══════════════════════════════════════════════════════════════════════════════
//  TTHeartbeatManager.cs — TT-Net heartbeat + LAN health management
//  Layer: TrayTool.TTNet/Transport
//
//  Tick-based loop (PeriodicTimer) that:
//   1. Pings peers on schedule (every HeartbeatIntervalSec)
//   2. Marks Online → Degraded after HeartbeatTimeoutSec of silence
//   3. Marks Degraded → Offline after DegradedToOfflineSec of silence
//   4. Updates latency on PONG receipt
//
//  Outer try-catch on timer callback.
//  No async void.
//  Heartbeat path uses enqueue vs EnqueueAndFlush — ping is low priority.
//  HEARTBEAT_TIMEOUT and DEGRADED_TO_OFFLINE are configurable via TTNetSyncConfig.
// ═══════════════════════════════════════════════════════════════════════════════

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Security;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Transport;

/// <summary>
/// Heartbeat and health management for TT-Net LAN mesh.
/// Detects dropped connections and marks nodes offline/degraded.
/// </summary>
public sealed class TTHeartbeatManager : IAsyncDisposable
{
    private const string Tag = "[TTHeartbeatManager]";

    private readonly TTPeerRegistry _registry;
    /// <summary>
    /// Maps a peer TTID to its transport; a null result means no transport exists for that peer,
    /// and the tick then skips pinging it.
    /// </summary>
    private readonly Func<string, TTTransport?> _transportResolver;
    private readonly string _localTtid;

    /// <summary>
    /// These three settings are copied from TTNetSyncConfig in StartAsync, so they read as zero
    /// until StartAsync has run.
    /// </summary>
    private int _heartbeatIntervalSec;
    private int _heartbeatTimeoutSec;
    private int _degradedToOfflineSec;

    private PeriodicTimer? _timer;
    private CancellationTokenSource? _cts;
    private Task? _loopTask;

    // Track pending pings: pingId → PingState
    private readonly ConcurrentDictionary<string, PingState> _pending = new();

    // Track last-seen time per peer (from frame receipt, not just heartbeat)
    private readonly ConcurrentDictionary<string, DateTime> _lastSeen = new();

    public TTHeartbeatManager(
        string localTtid,
        TTPeerRegistry registry,
        Func<string, TTTransport?> transportResolver)
    {
        _localTtid = localTtid;
        _registry = registry;
        _transportResolver = transportResolver;
    }

    /// <summary>
    /// Start the heartbeat loop.
    /// </summary>
    public async Task StartAsync(TTNetSyncConfig syncConfig, CancellationToken ct = default)
    {
        _heartbeatIntervalSec = syncConfig.HeartbeatIntervalSec;
        _heartbeatTimeoutSec = syncConfig.HeartbeatTimeoutSec;
        _degradedToOfflineSec = syncConfig.DegradedToOfflineSec;

        // The linked source lets either the caller's token or DisposeAsync stop the loop, and the
        // loop is started under this token.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The tick period equals the ping interval, so silence is only measured once per interval.
        // With a 5 s interval and a 15 s timeout, a node can go up to about 20 s without frames
        // before it is marked Degraded.
        _timer = new PeriodicTimer(TimeSpan.FromSeconds(_heartbeatIntervalSec));
        _loopTask = Task.Run(() => HeartbeatLoopAsync(_cts.Token), _cts.Token);

        SpryLogger.Instance.Info(Tag,
            $"Started. interval={_heartbeatIntervalSec}s " +
            $"timeout={_heartbeatTimeoutSec}s " +
            $"degraded→offline={_degradedToOfflineSec}s");

        await Task.CompletedTask.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first wakes the pending WaitForNextTickAsync, and disposing the timer ends
        // its wait loop, so the await below can finish instead of blocking until the next tick.
        _cts?.Cancel();
        _timer?.Dispose();

        // Cancellation is the normal way the loop ends, so it is swallowed. Any other fault is
        // only logged, so disposal itself does not throw.
        if (_loopTask is not null)
        {
            try { await _loopTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                SpryLogger.Instance.Debug(Tag, "Loop exit: " + ex.Message);
            }
        }

        _cts?.Dispose();
    }

    /// <summary>
    /// Called for every received frame to track peer liveness.
    /// </summary>
    public void RecordFrameReceived(string peerTtid)
    {
        // Any inbound frame counts as liveness, so a peer that keeps sending traffic stays Online
        // even if its pongs are lost.
        _lastSeen[peerTtid] = DateTime.UtcNow;
    }

    /// <summary>
    /// Called when a PONG arrives matching a pending ping.
    /// </summary>
    public void OnPongReceived(string peerTtid, string pingId)
    {
        // Liveness is refreshed before the lookup, so a late pong whose ping has already expired
        // still keeps the peer alive.
        _lastSeen[peerTtid] = DateTime.UtcNow;

        // TryRemove makes each pingId count once. A duplicate pong, or one that arrives after the
        // stale sweep, finds no entry and only logs.
        if (!_pending.TryRemove(pingId, out var state))
        {
            SpryLogger.Instance.Debug(Tag, $"Pong for unknown pingId={pingId} from {SafeShort(peerTtid)}…");
            return;
        }

        // The RTT is measured on this side from the local send time. A ping sent at 12:00:00.000
        // and answered at 12:00:00.045 gives 45 ms.
        int rtt = (int)(DateTime.UtcNow - state.SentAt).TotalMilliseconds;
        _registry.UpdateLatency(peerTtid, rtt);

        SpryLogger.Instance.Debug(Tag,
            $"Pong from {SafeShort(peerTtid)}… RTT={rtt}ms");
    }

    // ── Heartbeat Loop ──────────────────────────────────────────────────────

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        SpryLogger.Instance.Debug(Tag, "Heartbeat loop started.");

        // The loop ends when WaitForNextTickAsync returns false after the timer is disposed, or
        // when it throws on cancellation.
        while (await _timer!.WaitForNextTickAsync(ct).ConfigureAwait(false))
        {
            try
            {
                await TickAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation that surfaces from inside a tick stops the loop. Other exceptions
                // are logged, and the loop waits for the next tick.
                break;
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, "Tick error: " + ex.Message);
            }
        }

        SpryLogger.Instance.Debug(Tag, "Heartbeat loop stopped.");
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // A single timestamp is taken so that the stale-ping sweep and every silence check in this
        // tick compare against the same moment.
        DateTime now = DateTime.UtcNow;

        // 1. Collect nodes to check
        var onlineNodes = _registry.GetByState(TTNodeState.Online);
        // Paired nodes are neither Online nor Degraded, so they never change state here and are
        // only pinged.
        var pairedNodes = _registry.GetByState(TTNodeState.Paired);
        var degradedNodes = _registry.GetByState(TTNodeState.Degraded);

        var allNodes = new List<TTNode>(onlineNodes.Count + pairedNodes.Count + degradedNodes.Count);
        allNodes.AddRange(onlineNodes);
        allNodes.AddRange(pairedNodes);
        allNodes.AddRange(degradedNodes);

        // Expire stale pending pings (double the heartbeat timeout)
        int maxPendingAgeSec = _heartbeatTimeoutSec * 2;
        // Pings with no pong are dropped once they are older than twice the timeout. With a 15 s
        // timeout, a ping sent 31 s ago is removed, and a later pong for it only logs.
        var stalePings = new List<string>();
        foreach (var kv in _pending)
        {
            if ((now - kv.Value.SentAt).TotalSeconds > maxPendingAgeSec)
            {
                stalePings.Add(kv.Key);
            }
        }
        // Keys are collected first and removed in a second pass, so the dictionary is not changed
        // while it is being enumerated.
        foreach (var pingKey in stalePings)
        {
            _pending.TryRemove(pingKey, out _);
        }

        // 2. Check liveness & send pings
        foreach (var node in allNodes)
        {
            string ttid = node.Ttid;

            // Determine time since last activity
            DateTime lastFrame = _lastSeen.TryGetValue(ttid, out var seen) ? seen : DateTime.MinValue;
            // A peer with no recorded frame is treated as last seen at DateTime.MinValue, which
            // makes the silence huge. An Online node never seen here is therefore moved to
            // Degraded on its first tick.
            double secondsSinceLastFrame = (now - lastFrame).TotalSeconds;

            // State transitions based on silence
            if (node.State == TTNodeState.Online && secondsSinceLastFrame > _heartbeatTimeoutSec)
            {
                SpryLogger.Warning(Tag,
                    $"Node {SafeShort(ttid)}… silent for {secondsSinceLastFrame:F0}s → Degraded");
                // The branch chosen depends on the state in the snapshot taken at the top of the
                // tick. A node demoted here is not pinged in this tick and is judged against the
                // Degraded rule on the next one.
                await _registry.TransitionStateAsync(ttid, TTNodeState.Degraded, "heartbeat timeout", ct)
                    .ConfigureAwait(false);
            }
            else if (node.State == TTNodeState.Degraded && secondsSinceLastFrame > _degradedToOfflineSec)
            {
                SpryLogger.Warning(Tag,
                    $"Node {SafeShort(ttid)}… silent for {secondsSinceLastFrame:F0}s → Offline");
                // The Offline check measures total silence since the last frame, not time spent in
                // Degraded. If DegradedToOfflineSec is not above HeartbeatTimeoutSec, a node can
                // move from Degraded to Offline on the very next tick.
                await _registry.TransitionStateAsync(ttid, TTNodeState.Offline, "degraded timeout", ct)
                    .ConfigureAwait(false);

                // NodeLostEvent carries the last frame time. For a node never seen, that time is
                // DateTime.MinValue.
                TTNetEventBus.Instance.Publish(new NodeLostEvent(ttid, node.DisplayName, lastFrame));
            }
            else
            {
                // Send heartbeat ping
                var transport = _transportResolver(ttid);
                // A transport that exists but is disconnected is skipped without a log. Only a
                // missing transport is logged.
                if (transport is not null && transport.IsConnected)
                {
                    // The ID uses the first 12 hex characters of a GUID. OnPongReceived looks the
                    // pong up by this key.
                    string pingId = Guid.NewGuid().ToString("N")[..12];
                    // The ping is registered before it is queued, so a pong that arrives quickly
                    // still finds its entry.
                    _pending[pingId] = new PingState(ttid, DateTime.UtcNow);

                    string json = BuildHeartbeatJson(pingId, isPong: false);
                    // Enqueue does not flush, so the ping waits behind other queued traffic, and
                    // the measured RTT includes that queue time.
                    transport.Enqueue(json); // ping is low priority
                    SpryLogger.Instance.Debug(Tag, "Ping → " + SafeShort(ttid) + "… pingId=" + pingId);
                }
                else if (transport is null)
                {
                    SpryLogger.Instance.Debug(Tag,
                        "No transport for " + SafeShort(ttid) + "… skip ping.");
                }
            }
        }
    }

    private string BuildHeartbeatJson(string pingId, bool isPong, int rttMs = 0)
    {
        // The frame uses type 20 and its own msgId, separate from pingId. The rttMs field is
        // forced to 0 unless isPong is true.
        var frame = new HeartbeatEnvelope(
            ver: 1,
            type: 20,
            msgId: Guid.NewGuid().ToString("N")[..12],
            srcTtid: _localTtid,
            ts: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            body: new HeartbeatBody(pingId, isPong, isPong ? rttMs : 0)
        );

        return JsonSerializer.Serialize(frame);
    }

    /// <summary>
    /// Log lines show at most the first 8 characters of a TTID, such as "abcdef12" for
    /// "abcdef123456". Shorter IDs are shown whole.
    /// </summary>
    private static string SafeShort(string ttid) => ttid.Length >= 8 ? ttid[..8] : ttid;

    // ── Internal Types ──────────────────────────────────────────────────────

    private sealed record PingState(string PeerTtid, DateTime SentAt);

    /// <summary>
    /// JSON envelope for heartbeat frames.
    /// </summary>
    private sealed record HeartbeatEnvelope(
        [property: System.Text.Json.Serialization.JsonPropertyName("ver")] int ver,
        [property: System.Text.Json.Serialization.JsonPropertyName("type")] int type,
        [property: System.Text.Json.Serialization.JsonPropertyName("msgId")] string msgId,
        [property: System.Text.Json.Serialization.JsonPropertyName("srcTtid")] string srcTtid,
        [property: System.Text.Json.Serialization.JsonPropertyName("ts")] long ts,
        [property: System.Text.Json.Serialization.JsonPropertyName("body")] HeartbeatBody body);

    /// <summary>
    /// The JsonPropertyName attributes fix the wire names in camelCase, so renaming the record
    /// parameters does not change the JSON.
    /// </summary>
    private sealed record HeartbeatBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("pingId")] string pingId,
        [property: System.Text.Json.Serialization.JsonPropertyName("isPong")] bool isPong,
        [property: System.Text.Json.Serialization.JsonPropertyName("rttMs")] int rttMs);
}
