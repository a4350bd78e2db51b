using System.Collections.Concurrent;
using System.Text.Json;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Pro.Authority;

namespace BRINOTRO.TrayTool.TTNet.Pro.Co;

/// <summary>
/// Cohort StateDelta broadcast: sends a <see cref="CohortStateDeltaBody"/> (keep-alive, deltas and
/// the authority claim) to the cohort's broadcast targets, carried like the authority fast path as
/// one ParamSync (102) entry. Received deltas are de-duplicated by sequence number, older values are
/// dropped last-write-wins, and <see cref="CohortStateDeltaReceivedEvent"/> is published.
/// </summary>
public sealed class TTNetProCoCohortSyncBroadcaster
{
    private static readonly Lazy<TTNetProCoCohortSyncBroadcaster> _inst = new(() => new());
    public static TTNetProCoCohortSyncBroadcaster Instance => _inst.Value;
    private TTNetProCoCohortSyncBroadcaster() { }

    /// <summary>ParamSync key that carries the StateDelta JSON.</summary>
    public const string ParamKey = "cohort.stateDelta";

    private readonly ConcurrentDictionary<string, SeqNoRing> _rings = new();
    private readonly ConcurrentDictionary<string, long> _lastWriteMs = new();
    private string _localTtid = string.Empty;
    private long _seqNo, _sent, _received, _conflicts, _lastBroadcastAtMs;
    private IDisposable? _sub;
    private CancellationTokenSource? _cts;

    /// <summary>Sends one JSON message to one peer (set by the facade).</summary>
    public Func<string, string, CancellationToken, Task>? SendAsync { get; set; }

    public long BroadcastSent => Interlocked.Read(ref _sent);
    public long BroadcastReceived => Interlocked.Read(ref _received);
    public long ConflictsResolved => Interlocked.Read(ref _conflicts);
    public int CurrentIntervalMs { get; private set; } = 5000;
    public long LastBroadcastAtMs => Interlocked.Read(ref _lastBroadcastAtMs);

    public void Start(string localTtid, int keepAliveIntervalSec, CancellationToken ct)
    {
        _localTtid = localTtid;
        CurrentIntervalMs = keepAliveIntervalSec * 1000;
        _sub?.Dispose();
        _sub = TTNetEventBus.Instance.Subscribe<ParamSyncReceivedEvent>(OnParamSync);
        TTAuthorityManager.Instance.BroadcastClaimAsync = (claim, c) => BroadcastAsync(new(), claim, false, c);
        _cts?.Cancel();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ = KeepAliveLoopAsync(_cts.Token);
    }

    public void PublishStats() => TTNetEventBus.Instance.Publish(new CohortSyncStatsEvent(
        BroadcastSent, BroadcastReceived, ConflictsResolved, CurrentIntervalMs, LastBroadcastAtMs));

    /// <summary>Sends a keep-alive to every target at once.</summary>
    public void ForceBroadcastNow() =>
        _ = BroadcastAsync(new(), null, true, _cts?.Token ?? default).ContinueWith(
            t => TTNetLogger.Warning(TTNetTag.Pro, $"[CohortSync] Broadcast failed: {t.Exception?.InnerException?.Message}"),
            TaskContinuationOptions.OnlyOnFaulted);

    public async Task BroadcastAsync(List<CohortStateDeltaItem> deltas, AuthorityClaimBody? claim, bool keepAlive, CancellationToken ct)
    {
        var send = SendAsync;
        var cm = TTNetProCoCohortManager.Instance;
        if (send == null || string.IsNullOrEmpty(_localTtid)) return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var body = new CohortStateDeltaBody
        {
            SrcTtid = _localTtid, CohortId = cm.CohortId, Deltas = deltas, SeqNo = Interlocked.Increment(ref _seqNo),
            TimestampMs = now, IsKeepAlive = keepAlive, Authority = claim,
        };
        var json = JsonSerializer.Serialize(new TTNetMessage<int, string, Dictionary<string, string>, long>(
            (int)TTNetMessageType.ParamSync, _localTtid, new() { [ParamKey] = JsonSerializer.Serialize(body) }, now));
        foreach (var ttid in cm.GetBroadcastTargetTtids())
        {
            await send(ttid, json, ct).ConfigureAwait(false);
            Interlocked.Increment(ref _sent);
        }
        Interlocked.Exchange(ref _lastBroadcastAtMs, now);
    }

    private void OnParamSync(ParamSyncReceivedEvent e)
    {
        if (!e.Params.TryGetValue(ParamKey, out var raw) || raw is not string json) return;
        CohortStateDeltaBody? body;
        try { body = JsonSerializer.Deserialize<CohortStateDeltaBody>(json); }
        catch (JsonException ex) { TTNetLogger.Warning(TTNetTag.Pro, $"[CohortSync] Bad delta from {e.SrcTtid}: {ex.Message}"); return; }
        if (body == null || _rings.GetOrAdd(e.SrcTtid, _ => new SeqNoRing()).IsDuplicate(body.SeqNo)) return;
        Interlocked.Increment(ref _received);
        TTNetProCoCohortManager.Instance.Heartbeat(e.SrcTtid);

        // Last write wins per key: a value older than the one already applied is dropped.
        var fresh = new List<CohortStateDeltaItem>();
        foreach (var d in body.Deltas)
        {
            if (_lastWriteMs.TryGetValue(d.Key, out var seen) && d.TimestampMs < seen) { Interlocked.Increment(ref _conflicts); continue; }
            _lastWriteMs[d.Key] = d.TimestampMs;
            fresh.Add(d);
        }
        TTNetEventBus.Instance.Publish(new CohortStateDeltaReceivedEvent(e.SrcTtid, body.CohortId, body.SeqNo, body.TimestampMs,
            body.IsKeepAlive, fresh, (IReadOnlyList<CohortGossipMemberHint>?)body.GossipMembers ?? Array.Empty<CohortGossipMemberHint>(),
            body.Authority?.ToToken()));
    }

    private async Task KeepAliveLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(CurrentIntervalMs, ct).ConfigureAwait(false);
                try { await BroadcastAsync(new(), null, true, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { TTNetLogger.Debug(TTNetTag.Pro, $"[CohortSync] Keep-alive: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
    }
}
