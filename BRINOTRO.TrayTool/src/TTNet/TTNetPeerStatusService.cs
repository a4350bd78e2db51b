/*
 * Tracks which peers are connected and how good their latency is, and turns that into a status
 * level and a label for the tray. Start subscribes to four peer lifecycle events on the event bus.
 * Each handler updates a shared peer dictionary, a latency dictionary and an atomic counter, then
 * calls RecalcAndPublish, which computes a level and hands it to PublishIfChanged.
 * PublishIfChanged decides under a lock whether to publish a TTNetPeerStatusChangedEvent.
 * SyncFromRegistry merges paired or connected registry nodes in without overwriting event data,
 * and RequestManualRefresh, which needs Start first, shows Scanning while a background scan runs
 * for at least 8 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Pro.Discovery;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.UI;
using BRINOTRO.TrayTool.UI;

namespace BRINOTRO.TrayTool.TTNet;

/// <summary>
/// TTNetPro 联机状态状态机。
/// 聚合以下来源决定托盘状态与状态行文本：
///   1. TTPeerRegistry 中已配对/已连接的节点（SyncFromRegistry）
///   2. 事件总线上的 PeerConnectedEvent / NodeLatencyUpdatedEvent / PeerDisconnectedEvent / NodeLostEvent
/// 手动刷新按钮 → 进 Scanning，触发扫描后等待 8s 回到正常状态。
/// </summary>
public sealed class TTNetPeerStatusService : IAsyncDisposable
{
    // ------------------------------------------------------------------ Singleton
    private static readonly Lazy<TTNetPeerStatusService> _instance =
        new(() => new TTNetPeerStatusService());
    /// <summary>
    /// Lazy creates the single instance on first access, so no work runs until something reads
    /// Instance.
    /// </summary>
    public static TTNetPeerStatusService Instance => _instance.Value;
    private const string Tag = "[PeerStatus]";

    // ------------------------------------------------------------------ State
    private readonly ConcurrentDictionary<string, int> _peerLatencies = new();
    /// <summary>
    /// Keyed by Ttid; the handlers keep its size and _connectedCount in step, and SyncFromRegistry
    /// resets the counter to this dictionary's size.
    /// </summary>
    private readonly ConcurrentDictionary<string, PeerStatusSummary> _peers = new();
    /// <summary>
    /// Held so DisposeAsync can undo every event bus subscription made in Start.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new();
    private int _connectedCount;
    /// <summary>
    /// 1 while a manual refresh is running, 0 otherwise; ints are used so
    /// Interlocked.CompareExchange can serve as a gate.
    /// </summary>
    private int _isScanning;
    /// <summary>
    /// 1 from Start until DisposeAsync; SyncFromRegistry does nothing while it is 0.
    /// </summary>
    private int _started;
    private int _disposed;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Stored as int for comparison with (int)level in PublishIfChanged.
    /// </summary>
    private int _lastPublishedLevel;
    // 节流状态（防 mDNS 自我触发 UI 反复重绘）：上次推送的 ticks 与人数
    private long _lastPublishTicks = DateTime.MinValue.Ticks;
    /// <summary>
    /// -1 is never a real count, so the first publish always counts as changed, even for zero
    /// peers.
    /// </summary>
    private int _lastPublishedCount = -1;
    private readonly object _publishLock = new();

    public int ConnectedCount => _connectedCount;
    public PeerStatusLevel Level { get; private set; } = PeerStatusLevel.Offline;
    public bool IsScanning => Volatile.Read(ref _isScanning) == 1;

    // ------------------------------------------------------------------ Start
    public void Start()
    {
        // Only the first caller gets through; repeated calls neither resubscribe nor create a
        // second token source.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
            return;

        // RequestManualRefresh returns early while this is null, so refresh needs Start to have
        // run.
        _cts = new CancellationTokenSource();

        _subscriptions.Add(TTNetEventBus.Instance.Subscribe<PeerConnectedEvent>(OnPeerConnected));
        _subscriptions.Add(TTNetEventBus.Instance.Subscribe<PeerDisconnectedEvent>(OnPeerDisconnected));
        _subscriptions.Add(TTNetEventBus.Instance.Subscribe<NodeLatencyUpdatedEvent>(OnLatencyUpdated));
        _subscriptions.Add(TTNetEventBus.Instance.Subscribe<NodeLostEvent>(OnNodeLost));

        TTNetLogger.Info(TTNetTag.Pro, $"{Tag} Started. Subscribed to peer lifecycle events.");

        // 初始状态：手动 Start 几乎不重复调用，强制推送一次保证 UI 一致
        PublishIfChanged(PeerStatusLevel.Offline, 0, throttleMs: 300, force: true);
    }

    /// <summary>菜单打开/展开时显式调用，从 Registry 增量补全已知节点状态。</summary>
    public void SyncFromRegistry()
    {
        // Before Start, registry data is not merged.
        if (Volatile.Read(ref _started) == 0)
            return;

        // 从 Registry 拉取已知在线节点，做增量同步（Merge 模式，不覆盖实时事件数据）
        var peers = TTPeerRegistry.Instance.GetAll()
            .Where(n => n.State is TTNodeState.Paired or TTNodeState.Connected)
            .ToList();
        // An empty result leaves the peer dictionary and the counter as they are and publishes
        // nothing.
        if (peers.Count == 0)
            return;

        TTNetLogger.Info(TTNetTag.Pro, $"{Tag} SyncFromRegistry: found {peers.Count} online peer(s) in registry. Syncing…");
        foreach (var node in peers)
        {
            // Entries already created by events are kept, so registry data never replaces a live
            // display name, latency or connect time.
            if (!_peers.ContainsKey(node.Ttid))
            {
                // -1 marks an unknown latency; a value stored earlier by OnLatencyUpdated is
                // reused if present.
                var lat = _peerLatencies.TryGetValue(node.Ttid, out var l) ? l : -1;
                var summary = new PeerStatusSummary(
                    node.Ttid, node.DisplayName ?? SafeShort(node.Ttid), lat, true, DateTime.UtcNow);
                _peers.TryAdd(node.Ttid, summary);
                TTNetLogger.Info(TTNetTag.Pro, $"{Tag} SyncFromRegistry: added peer {SafeShort(node.Ttid)} ({summary.DisplayName})");
            }
        }

        var count = _peers.Count;
        // The counter is set to the dictionary size rather than incremented, realigning it with
        // the peers actually held.
        Interlocked.Exchange(ref _connectedCount, count);
        // A throttle of 0 means the time window never blocks, so a changed level or count is
        // published at once.
        RecalcAndPublish(0);
        TTNetLogger.Info(TTNetTag.Pro, $"{Tag} SyncFromRegistry done. ConnectedCount={count}");
    }

    // ------------------------------------------------------------------ Event handlers
    private void OnPeerConnected(PeerConnectedEvent e)
    {
        // 从 Registry 取显示名（TTPeerRegistry.GetByTtid 返回可空）
        string displayName;
        // A failing lookup or a null display name both fall back to the first 8 characters of the
        // Ttid.
        try { displayName = TTPeerRegistry.Instance.GetByTtid(e.Ttid)?.DisplayName ?? SafeShort(e.Ttid); }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} GetByTtid failed for {SafeShort(e.Ttid)}: {ex.Message}");
            displayName = SafeShort(e.Ttid);
        }
        var lat = _peerLatencies.TryGetValue(e.Ttid, out var l) ? l : -1;

        var summary = new PeerStatusSummary(e.Ttid, displayName, lat, true, DateTime.UtcNow);
        var isNew = true;
        // The update delegate only runs when the Ttid is already present, so a reconnect replaces
        // the entry with a fresh ConnectedAt and leaves isNew false.
        _peers.AddOrUpdate(e.Ttid, summary, (_, _) => { isNew = false; return summary; });

        // Only a new Ttid increments the counter; a repeated connect for the same peer leaves the
        // count unchanged.
        var count = isNew ? Interlocked.Increment(ref _connectedCount) : Volatile.Read(ref _connectedCount);
        TTNetLogger.Info(TTNetTag.Pro,
            $"{Tag} Peer connected: {SafeShort(e.Ttid)} " +
            $"({summary.DisplayName}) — total={count}");

        RecalcAndPublish();
    }

    private void OnPeerDisconnected(PeerDisconnectedEvent e)
    {
        // Only a successful removal decrements, so a second disconnect, or a NodeLost for the same
        // Ttid, cannot lower the count twice.
        if (_peers.TryRemove(e.Ttid, out _))
        {
            int cur, next;
            do
            {
                cur = Volatile.Read(ref _connectedCount);
                // Clamped at zero: with cur = 0, next stays 0; the loop retries if another thread
                // changed the counter in between.
                next = Math.Max(0, cur - 1);
            } while (Interlocked.CompareExchange(ref _connectedCount, next, cur) != cur);

            // Removing the latency keeps a departed peer out of the average in ComputeLevel.
            _peerLatencies.TryRemove(e.Ttid, out _);
            TTNetLogger.Info(TTNetTag.Pro,
                $"{Tag} Peer disconnected: {SafeShort(e.Ttid)} — total={next}");
            RecalcAndPublish();
        }
    }

    private void OnLatencyUpdated(NodeLatencyUpdatedEvent e)
    {
        // The average RTT is preferred when positive; with AvgRttMs = 0 and RttMs = 35 the stored
        // latency is 35.
        var lat = e.AvgRttMs > 0 ? e.AvgRttMs : e.RttMs;
        _peerLatencies[e.Ttid] = lat;

        // Only a known peer's entry is rewritten (a copy via with); for unknown peers the value
        // waits in _peerLatencies for a later connect.
        if (_peers.TryGetValue(e.Ttid, out var cur))
        {
            _peers[e.Ttid] = cur with { LatencyMs = lat };
        }
        TTNetLogger.Debug(TTNetTag.Pro,
            $"{Tag} Latency update: {SafeShort(e.Ttid)} → {lat}ms (rtt={e.RttMs}ms avg={e.AvgRttMs}ms)");
        // Latency events can be frequent, so a changed level is published at most about once per
        // second from here.
        RecalcAndPublish(throttleMs: 1000);
    }

    /// <summary>
    /// Same bookkeeping as OnPeerDisconnected, triggered by a heartbeat timeout instead.
    /// </summary>
    private void OnNodeLost(NodeLostEvent e)
    {
        if (_peers.TryRemove(e.Ttid, out _))
        {
            int cur, next;
            do
            {
                cur = Volatile.Read(ref _connectedCount);
                next = Math.Max(0, cur - 1);
            } while (Interlocked.CompareExchange(ref _connectedCount, next, cur) != cur);

            _peerLatencies.TryRemove(e.Ttid, out _);
            TTNetLogger.Info(TTNetTag.Pro,
                $"{Tag} Node lost (heartbeat timeout): {SafeShort(e.Ttid)} — total={next}");
            RecalcAndPublish();
        }
    }

    // ------------------------------------------------------------------ Level calculation
    private PeerStatusLevel ComputeLevel()
    {
        // Scanning takes priority over every other level while a manual refresh runs.
        if (Volatile.Read(ref _isScanning) == 1)
            return PeerStatusLevel.Scanning;

        if (Volatile.Read(ref _connectedCount) <= 0)
            return PeerStatusLevel.Offline;

        // Entries of -1 (unknown) are skipped; the average is truncated, e.g. [10, 25] gives 17 →
        // Excellent, [30, 150] gives 90 → Degraded.
        var latencies = _peerLatencies.Values.Where(l => l >= 0).ToList();
        if (latencies.Count == 0)
            return PeerStatusLevel.Good; // connected but no RTT data yet

        var best = latencies.Max();
        var avg = (int)latencies.Average();

        if (best < 0) return PeerStatusLevel.Excellent;
        if (avg < 20) return PeerStatusLevel.Excellent;
        if (avg < 80) return PeerStatusLevel.Good;
        return PeerStatusLevel.Degraded;
    }

    /// <summary>
    /// 重算等级并按"等级变更 / 人数变更"决策是否对外推送 TTNetPeerStatusChangedEvent。
    /// 节流：只有等级/人数发生变更且距上次推送超出窗口期（默认 300ms）才推送，避免 mDNS 风暴把 UI 拖死。
    /// </summary>
    private void RecalcAndPublish(int throttleMs = 300)
    {
        // The count is read before the level, without a lock, so both reflect the state at about
        // this moment.
        var count = Volatile.Read(ref _connectedCount);
        var level = ComputeLevel();
        PublishIfChanged(level, count, throttleMs, force: false);
    }

    private void PublishIfChanged(PeerStatusLevel level, int count, int throttleMs = 300, bool force = false)
    {
        TTNetPeerStatusChangedEvent? evt = null;
        // The lock keeps the change test and the update of the last-published fields together, so
        // two threads cannot both publish the same transition.
        lock (_publishLock)
        {
            var now = DateTime.UtcNow.Ticks;
            var lastTicks = Interlocked.Read(ref _lastPublishTicks);
            var elapsedMs = (now - lastTicks) / TimeSpan.TicksPerMillisecond;

            var changed = (int)level != _lastPublishedLevel || count != _lastPublishedCount;
            var insideWindow = elapsedMs < throttleMs;

            // Unless forced, both a change and an elapsed window are needed; a change skipped
            // inside the window is only published by a later call.
            if (!force && (!changed || insideWindow))
                return;

            // Level changes only when an event is published, so it always equals the last
            // published level.
            Level = level;
            _lastPublishedLevel = (int)level;
            _lastPublishedCount = count;
            Interlocked.Exchange(ref _lastPublishTicks, now);

            evt = new TTNetPeerStatusChangedEvent(count, level, LevelToLabel(level, count));
        }

        // Publishing happens outside the lock, so subscribers run without holding _publishLock.
        if (evt != null)
        {
            TTNetLogger.Debug(TTNetTag.Pro,
                $"{Tag} Status → level={evt.Level} " +
                $"count={evt.ConnectedCount} label={evt.LevelLabel}");
            TTNetEventBus.Instance.Publish(evt);
        }
    }

    // ------------------------------------------------------------------ Public queries
    public IReadOnlyList<PeerStatusSummary> GetPeerSummaries()
    {
        // Returns a snapshot list, most recently connected first.
        return _peers.Values.OrderByDescending(p => p.ConnectedAt).ToList();
    }

    // ------------------------------------------------------------------ Static helpers
    /// <summary>
    /// 状态 → 指示灯颜色。
    /// </summary>
    public static System.Drawing.Color LevelToColor(PeerStatusLevel level) => level switch
    {
        PeerStatusLevel.Excellent => DS.Online,                         // 在线绿
        PeerStatusLevel.Good      => DS.Info,                           // 品牌蓝
        PeerStatusLevel.Degraded  => DS.Warning,                        // 警告橙
        PeerStatusLevel.Scanning  => DS.ColorFromHex("#FFC107"),        // 扫描黄
        PeerStatusLevel.Error     => DS.Danger,                         // 红
        _                         => DS.Muted,                          // Offline 灰
    };

    /// <summary>
    /// Scanning, Error and Offline labels ignore the count.
    /// </summary>
    public static string LevelToLabel(PeerStatusLevel level, int count) => level switch
    {
        PeerStatusLevel.Excellent => $"◉ {count} 台联机（优秀）",
        PeerStatusLevel.Good      => $"◉ {count} 台联机",
        PeerStatusLevel.Degraded  => $"◉ {count} 台联机（延迟高）",
        PeerStatusLevel.Scanning  => "◌ 扫描中…",
        PeerStatusLevel.Error     => "✕ 联机错误",
        _                          => "○ 未联机",
    };

    // ------------------------------------------------------------------ Helpers
    private static string SafeShort(string s) => s.Length < 8 ? s : s[..8];

    // ------------------------------------------------------------------ Manual refresh (8s wait)
    /// <summary>
    /// 用户点击"手动刷新"按钮。
    /// 进 Scanning → 触发 AdaptiveScan 与 SSDP Alive → 8s 后回到正常状态。
    /// 同一时刻只允许一个 Scanning 任务，并发调用直接忽略。
    /// </summary>
    public void RequestManualRefresh()
    {
        // Returns before Start and after DisposeAsync, when there is no live token source.
        if (_cts is null || _cts.IsCancellationRequested)
            return;

        // Only one refresh at a time: the caller that flips 0 to 1 proceeds, others are logged and
        // ignored.
        if (Interlocked.CompareExchange(ref _isScanning, 1, 0) != 0)
        {
            TTNetLogger.Info(TTNetTag.Pro, "[PeerStatus] Manual refresh requested but scan already in progress. Ignored.");
            return;
        }

        TTNetLogger.Info(TTNetTag.Pro, "[PeerStatus] Manual refresh requested → entering Scanning state.");
        // Forced so Scanning appears immediately, regardless of throttle or whether it equals the
        // last published state.
        PublishIfChanged(PeerStatusLevel.Scanning, _connectedCount, throttleMs: 300, force: true);

        // 并行触发 AdaptiveScan + SSDP Alive（启动时已在跑，这里强制触发一次）
        var scanToken = _cts;
        // Fire-and-forget; every exception is caught inside, so nothing surfaces from the
        // discarded task.
        _ = Task.Run(async () =>
        {
            try
            {
                // The token is cancelled by DisposeAsync, which ends the wait early.
                var ct = scanToken?.Token ?? CancellationToken.None;
                // SSDP Alive 主动广播 + AdaptiveScan 全量扫描
                await Task.WhenAll(
                    TriggerAdaptiveScanAsync(ct),
                    TriggerSsdpAliveAsync(ct)
                ).ConfigureAwait(false);

                // 等待 8s：期间有 PeerConnectedEvent / PeerDisconnectedEvent 到达即更新
                await Task.Delay(8000, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Reached when DisposeAsync cancels the token during the scan or the 8-second
                // wait.
                TTNetLogger.Debug(TTNetTag.Pro, "[PeerStatus] Manual refresh cancelled.");
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Pro, "[PeerStatus] Manual refresh error: " + ex.Message);
            }
            finally
            {
                // Runs on every path: clearing the flag first lets ComputeLevel leave Scanning,
                // and throttle 0 publishes the new state at once.
                Interlocked.Exchange(ref _isScanning, 0);
                RecalcAndPublish(throttleMs: 0);
                TTNetLogger.Info(TTNetTag.Pro,
                    $"{Tag} Manual refresh completed. ConnectedCount={_connectedCount}");
            }
        });
    }

    /// <summary>立即触发 AdaptiveScan 完整扫描。</summary>
    private static async Task TriggerAdaptiveScanAsync(CancellationToken ct)
    {
        // Errors are logged and swallowed, so one failing trigger does not fault Task.WhenAll and
        // skip the 8-second wait.
        try
        {
            TTNetLogger.Info(TTNetTag.Pro, $"[PeerStatus] Triggering AdaptiveScan full sweep.");
            await TTNetProAdaptiveScan.Instance.TriggerNowAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Pro, "[PeerStatus] AdaptiveScan trigger error: " + ex.Message);
        }
    }

    /// <summary>立即广播 SSDP Alive。</summary>
    private static async Task TriggerSsdpAliveAsync(CancellationToken ct)
    {
        // Errors are logged and swallowed for the same reason as in TriggerAdaptiveScanAsync.
        try
        {
            TTNetLogger.Info(TTNetTag.Pro, $"[PeerStatus] Triggering SSDP Alive broadcast.");
            await TTNetProSsdpAmplifier.Instance.SendAliveNowAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Pro, "[PeerStatus] SSDP Alive trigger error: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------ Dispose
    public async ValueTask DisposeAsync()
    {
        // Only the first call disposes; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancelling first lets a running refresh stop; its finally block then recomputes against
        // the cleared state.
        _cts?.Cancel();
        // After this no more handler calls arrive from the event bus for this instance.
        foreach (var sub in _subscriptions) sub.Dispose();
        _subscriptions.Clear();
        _peers.Clear();
        _peerLatencies.Clear();

        if (_cts != null)
        {
            _cts.Dispose();
            // A null token source makes later RequestManualRefresh calls return early.
            _cts = null;
        }

        // Resetting the flag makes SyncFromRegistry a no-op and allows Start to subscribe again.
        Interlocked.Exchange(ref _started, 0);

        // No asynchronous work is pending here; the method completes synchronously.
        await Task.CompletedTask.ConfigureAwait(false);
        TTNetLogger.Info(TTNetTag.Pro, $"{Tag} Disposed.");
    }
}
