/*
 * Runs the coordinator heartbeat for a cluster of nodes and keeps each node's view of the
 * coordinator and its term consistent. Start subscribes to election and parameter-sync events and
 * launches a watchdog that runs for the object's lifetime. When the local node is elected, a
 * background loop writes its id, term and active preset into TTParamSyncBus every 15 seconds.
 * Incoming sync messages that carry the coordinator-id key count as heartbeats: they refresh the
 * last-seen time, and a conflicting claim or a lost heartbeat makes TTCoordinatorService run a new
 * election. Term, last-heartbeat time and broadcast-loop state are shared between event handlers
 * and background tasks, guarded by Interlocked, _consensusLock and _broadcastLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Social;

namespace BRINOTRO.TrayTool.TTNet.Sync;

/// <summary>
/// TTCoordinatorHeartbeat — Coordinator 心跳广播 + 一致性维护
///
/// 核心机制：
///   1. Coordinator 节点每 15s 广播心跳（包含 TTID + 当前 term + 当前预设名）
///   2. 非 Coordinator 节点监听心跳，若检测到不同 Coordinator TTID 宣告 → 触发重新选举
///   3. 心跳超时（> HeartbeatTimeoutSec 未收到）→ 标记 Coordinator 失联 → 触发重新选举
///   4. 心跳通过 <see cref="TTParamSyncBus"/> push 协议传播，集群所有节点均可感知
///
/// 一致性保证：
///   - 本节点为 Coordinator 时收到更高 term 的其他 Coordinator 心跳：停止广播并重新选举
///   - 非 Coordinator 节点收到 term 不低于本地的心跳：采纳该 term 并重新选举
/// </summary>
public sealed class TTCoordinatorHeartbeat : IAsyncDisposable
{
    private const string Tag = "[CoordHB]";

    // ── 配置常量 ────────────────────────────────────────────────────────────
    public const int BroadcastIntervalSec = 15;
    /// <summary>
    /// 45 s is three missed 15 s broadcasts.
    /// </summary>
    public const int HeartbeatTimeoutSec  = 45;     // 3 × 心跳间隔 → 判定超时
    public const int ConsensusAcceptThreshold = 500;

    // ── TTCoordinatorService 常量（供联动访问）─────────────────────────────
    public const string ParamCoordinatorTtid = "ttnet.coordinator.ttid";
    /// <summary>
    /// Written by BroadcastHeartbeatOnce and read by ProcessIncomingHeartbeat. A sync message
    /// counts as a heartbeat only when it carries ParamCoordinatorTtid with a string value.
    /// </summary>
    public const string ParamCoordinatorTerm = "ttnet.coordinator.term";
    public const string ParamCoordinatorScore = "ttnet.coordinator.score";
    public const string ParamCoordinatorPreset = "ttnet.coordinator.activePreset";

    // ── 单例 ─────────────────────────────────────────────────────────────────
    private static readonly Lazy<TTCoordinatorHeartbeat> _inst = new(() => new TTCoordinatorHeartbeat());
    public static TTCoordinatorHeartbeat Instance => _inst.Value;
    private TTCoordinatorHeartbeat() { }

    // ── 运行时状态 ────────────────────────────────────────────────────────────
    private string    _localTtid       = string.Empty;
    /// <summary>
    /// Only accessed through Interlocked. It rises by one on each local election and is replaced by
    /// a remote term that wins a comparison in ProcessIncomingHeartbeat.
    /// </summary>
    private long      _term;
    private readonly object _consensusLock = new();
    /// <summary>
    /// MinValue means no heartbeat has been seen: IsHeartbeatAlive returns false and the watchdog
    /// skips the check. The watchdog also resets it to MinValue after a timeout.
    /// </summary>
    private DateTimeOffset _lastHeartbeatAt  = DateTimeOffset.MinValue;
    private string?   _remoteReportedCoordinatorTtid;

    private CancellationTokenSource? _broadcastCts;
    private Task?                    _broadcastTask;
    private CancellationTokenSource? _watchdogCts;
    private Task?                    _watchdogTask;

    /// <summary>
    /// Subscription handles returned by the event bus, disposed in DisposeAsync.
    /// </summary>
    private readonly List<IDisposable> _subs = [];
    private bool _started;
    /// <summary>
    /// Serialises stopping and starting the broadcast loop across the fire-and-forget tasks, so
    /// back-to-back election events cannot leave two loops running or dispose a token source in
    /// use.
    /// </summary>
    private readonly SemaphoreSlim _broadcastLock = new(1, 1);

    /// <summary>
    /// An int so that Interlocked.Exchange can make DisposeAsync run only once.
    /// </summary>
    private int _disposed;

    /// <summary>当前 Coordinator term（由选举触发递增）。</summary>
    public long CurrentTerm => Interlocked.Read(ref _term);

    /// <summary>上次收到心跳的时间戳（本地观测，非 remote 宣称的心跳）。</summary>
    public DateTimeOffset LastHeartbeatAt { get { lock (_consensusLock) return _lastHeartbeatAt; } }

    /// <summary>心跳是否在超时阈值内（用于 TTCoordinatorService.IsCoordinatorAlive）。</summary>
    public bool IsHeartbeatAlive
    {
        get
        {
            lock (_consensusLock)
            {
                if (_lastHeartbeatAt == DateTimeOffset.MinValue) return false;
                // The limit here is twice HeartbeatTimeoutSec, 90 s. A heartbeat 60 s old still
                // reads as alive even though the watchdog's 45 s limit has already passed.
                return (DateTimeOffset.UtcNow - _lastHeartbeatAt).TotalSeconds < HeartbeatTimeoutSec * 2;
            }
        }
    }

    // ── 生命周期 ─────────────────────────────────────────────────────────────

    public void Start(string localTtid)
    {
        // Start runs once: later calls, or any call after DisposeAsync, return without doing
        // anything.
        if (_started || Volatile.Read(ref _disposed) != 0) return;
        _started = true;
        _localTtid = localTtid;

        _subs.Add(TTNetEventBus.Instance.Subscribe<CoordinatorElectedEvent>(OnCoordinatorElected));
        _subs.Add(TTNetEventBus.Instance.Subscribe<ParamSyncReceivedEvent>(OnParamSyncReceived));
        _subs.Add(TTNetEventBus.Instance.Subscribe<ParamSyncDeltaReceivedEvent>(OnParamSyncDeltaReceived));

        // The watchdog runs whatever the node's role; each tick it skips the check while this node
        // is coordinator.
        StartWatchdog();

        TTNetLogger.Info(TTNetTag.General,
            $"[CoordHB] TTCoordinatorHeartbeat started. LocalTtid={SafeShort(localTtid)}…");
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _started = false;
        foreach (var s in _subs) s.Dispose();
        _subs.Clear();
        // The broadcast loop stops before the watchdog. The semaphore is disposed last because
        // StopBroadcastAsync still waits on it.
        await StopBroadcastAsync().ConfigureAwait(false);
        await StopWatchdogAsync().ConfigureAwait(false);
        _broadcastLock.Dispose();
        TTNetLogger.Debug(TTNetTag.General, "[CoordHB] Disposed.");
    }

    // ── Coordinator 选举触发 ─────────────────────────────────────────────────

    private void OnCoordinatorElected(CoordinatorElectedEvent e)
    {
        // ── Local node elected as Coordinator ──
        if (e.IsLocalNode)
        {
            // Each local election raises the term by one, for example 3 becomes 4, and every
            // broadcast after that carries the new term.
            var newTerm = Interlocked.Increment(ref _term);
            TTNetLogger.Info(TTNetTag.General,
                $"{Tag} Local node elected as Coordinator. Term={newTerm} Score={e.Score}");

            lock (_consensusLock)
            {
                // Marks the heartbeat alive at once, so IsHeartbeatAlive is true before the first
                // broadcast goes out.
                _lastHeartbeatAt = DateTimeOffset.UtcNow; // 自己宣告 alive
            }

            // Under the lock the old loop is fully awaited before a new one starts. The disposed
            // flag is checked again after the wait because disposal can happen while this task is
            // queued.
            _ = Task.Run(async () =>
            {
                if (Volatile.Read(ref _disposed) != 0) return;
                await _broadcastLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (Volatile.Read(ref _disposed) != 0) return;
                    // 停止旧心跳循环（如果有）
                    await StopBroadcastInternalAsync().ConfigureAwait(false);
                    // 开始新的周期心跳
                    StartBroadcastInternal();
                }
                finally { _broadcastLock.Release(); }
            });
            return;
        }

        // ── Remote node elected as Coordinator: stop heartbeat, record remote Coordinator ──
        TTNetLogger.Info(TTNetTag.General,
            $"{Tag} Remote Coordinator elected: {SafeShort(e.CoordinatorTtid)}… Term={CurrentTerm} Score={e.Score}");

        // 本节点不再广播心跳
        _ = Task.Run(async () =>
        {
            // A remote election stops local broadcasting but leaves _term as it was.
            if (Volatile.Read(ref _disposed) != 0) return;
            await _broadcastLock.WaitAsync().ConfigureAwait(false);
            try { await StopBroadcastInternalAsync().ConfigureAwait(false); }
            finally { _broadcastLock.Release(); }
        });

        // 记录 remote 宣告的 Coordinator
        lock (_consensusLock)
        {
            _remoteReportedCoordinatorTtid = e.CoordinatorTtid;
        }
    }

    // ── 心跳接收处理 ─────────────────────────────────────────────────────────

    private void OnParamSyncReceived(ParamSyncReceivedEvent e)
    {
        // Sync messages without the coordinator-id key, or with a non-string value for it, are
        // ignored here.
        if (!e.Params.TryGetValue(ParamCoordinatorTtid, out var ttidObj)) return;
        if (ttidObj is string srcCoordinatorTtid)
        {
            ProcessIncomingHeartbeat(e.SrcTtid, srcCoordinatorTtid, e.Params, e.TimestampMs);
        }
    }

    private void OnParamSyncDeltaReceived(ParamSyncDeltaReceivedEvent e)
    {
        if (!e.Delta.TryGetValue(ParamCoordinatorTtid, out var ttidObj)) return;
        if (ttidObj is string srcCoordinatorTtid)
        {
            ProcessIncomingHeartbeat(e.SrcTtid, srcCoordinatorTtid, e.Delta, e.TimestampMs);
        }
    }

    private void ProcessIncomingHeartbeat(
        string srcTtid,
        string reportedCoordinatorTtid,
        IReadOnlyDictionary<string, object> paramMap,
        long timestampMs)
    {
        // The role is read once at entry, so the branches below act on this snapshot.
        var isLocalCoord = TTCoordinatorService.Instance.IsLocalCoordinator;
        // A missing or unparsable term counts as 0.
        long theirTerm   = 0;
        if (paramMap.TryGetValue(ParamCoordinatorTerm, out var termObj))
            theirTerm = TryParseLong(termObj);

        TTNetLogger.Trace(TTNetTag.General,
            $"{Tag} Heartbeat from {SafeShort(srcTtid)}: coord={SafeShort(reportedCoordinatorTtid)} term={theirTerm}");

        lock (_consensusLock)
        {
            // Every heartbeat refreshes the last-seen time before any conflict check, even when
            // this node is the coordinator.
            _lastHeartbeatAt          = DateTimeOffset.UtcNow;
            _remoteReportedCoordinatorTtid = reportedCoordinatorTtid;
        }

        // ── Conflict: we are Coordinator, another node claims it too ──────────
        if (isLocalCoord && reportedCoordinatorTtid != _localTtid)
        {
            // For example, local term 4 and remote term 5: the local node adopts 5, stops
            // broadcasting and runs a new election. An equal term keeps the local coordinator.
            if (theirTerm > CurrentTerm)
            {
                // Higher term from other → that node has a more recent election
                TTNetLogger.Warning(TTNetTag.General,
                    $"{Tag} Coordinator conflict: remote reports {SafeShort(reportedCoordinatorTtid)} term={theirTerm} " +
                    $"> local term={CurrentTerm}. Triggering re-election.");
                // The remote term is adopted before the election, so the next local win increments
                // from it.
                Interlocked.Exchange(ref _term, theirTerm);
                _ = Task.Run(async () =>
                {
                    if (Volatile.Read(ref _disposed) != 0) return;
                    await _broadcastLock.WaitAsync().ConfigureAwait(false);
                    try { await StopBroadcastInternalAsync().ConfigureAwait(false); }
                    finally { _broadcastLock.Release(); }
                    // The election starts only after the broadcast loop has stopped and the lock
                    // has been released.
                    TTCoordinatorService.Instance.RunElection("heartbeat-conflict");
                });
            }
            else
            {
                // Same or lower term but different coordinator → keep local Coordinator
                TTNetLogger.Debug(TTNetTag.General,
                    $"{Tag} Remote disagrees but lower term ({theirTerm} <= {CurrentTerm}), keeping local Coordinator.");
            }
            return;
        }

        // ── Consensus: non-coordinator nodes update Coordinator view ───────────
        if (!isLocalCoord)
        {
            // Runs only when the reported coordinator differs from the service's view. A
            // higher-or-equal term is adopted and triggers an election; a lower term is only
            // logged.
            var currentCoord = TTCoordinatorService.Instance.CoordinatorTtid;
            if (currentCoord != reportedCoordinatorTtid)
            {
                TTNetLogger.Info(TTNetTag.Coordinator,
                    $"{Tag} Consensus update: {SafeShort(currentCoord ?? "none")} → {SafeShort(reportedCoordinatorTtid)} " +
                    $"(term={theirTerm}, per {SafeShort(srcTtid)})");
                // Accept remote Coordinator if their term is >= local term
                if (theirTerm >= Interlocked.Read(ref _term))
                {
                    Interlocked.Exchange(ref _term, theirTerm);
                    // Trigger election to adopt the remote Coordinator
                    TTCoordinatorService.Instance.RunElection("heartbeat-consensus");
                }
            }
        }
    }

    // ── 广播循环 ─────────────────────────────────────────────────────────────

    private void StartBroadcastInternal()
    {
        // Overwrites the loop fields, so callers run StopBroadcastInternalAsync first and hold
        // _broadcastLock.
        _broadcastCts  = new CancellationTokenSource();
        _broadcastTask = Task.Run(() => BroadcastLoopAsync(_broadcastCts.Token));
    }

    private async Task StopBroadcastInternalAsync()
    {
        // Returns at once when no loop is running.
        if (_broadcastCts is null) return;
        try
        {
            // Cancels, then waits for the loop to finish, so no broadcast can happen after this
            // returns.
            await _broadcastCts.CancelAsync().ConfigureAwait(false);
            if (_broadcastTask is not null)
                await _broadcastTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Cleared fields let the next StartBroadcastInternal create a fresh token source and
            // task.
            _broadcastCts?.Dispose();
            _broadcastCts  = null;
            _broadcastTask = null;
        }
    }

    private async Task StopBroadcastAsync()
    {
        // Waits at most 5 s for the lock. The loop is stopped even if the lock was not obtained,
        // and the lock is released only when it was.
        bool acquired = await _broadcastLock.WaitAsync(5000).ConfigureAwait(false);
        try { await StopBroadcastInternalAsync().ConfigureAwait(false); }
        finally { if (acquired) _broadcastLock.Release(); }
    }

    private async Task BroadcastLoopAsync(CancellationToken ct)
    {
        TTNetLogger.Debug(TTNetTag.General,
            $"{Tag} Broadcast loop started (interval={BroadcastIntervalSec}s).");

        // One broadcast goes out immediately below, then one per 15 s tick until cancelled.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(BroadcastIntervalSec));

        // 首次立即广播（不等第一个 interval）
        BroadcastHeartbeatOnce();

        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                BroadcastHeartbeatOnce();
        }
        catch (OperationCanceledException) { }
        TTNetLogger.Debug(TTNetTag.General, "[CoordHB] Broadcast loop stopped.");
    }

    /// <summary>
    /// Exceptions are caught and logged so that one failed broadcast does not end the loop.
    /// </summary>
    private void BroadcastHeartbeatOnce()
    {
        try
        {
            var term  = Interlocked.Read(ref _term);
            // An empty string is sent when no preset is active.
            var preset = ScenePresetStore.Instance.ActivePresetId ?? string.Empty;

            // 通过 TTParamSyncBus push 分发（自动传播到整集群）
            TTParamSyncBus.Instance.SetParam(ParamCoordinatorTtid,    _localTtid);
            TTParamSyncBus.Instance.SetParam(ParamCoordinatorTerm,    term);
            TTParamSyncBus.Instance.SetParam(ParamCoordinatorPreset,  preset);

            // 本地更新（广播包含自己）
            lock (_consensusLock)
            {
                // The node's own broadcast also counts as a heartbeat it has seen.
                _lastHeartbeatAt = DateTimeOffset.UtcNow;
            }

            TTNetLogger.Trace(TTNetTag.General,
                $"{Tag} Heartbeat broadcast: term={term} preset={preset}");
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.General, $"[CoordHB] Heartbeat broadcast failed: {ex.Message}");
        }
    }

    // ── 看门狗（Coordinator 心跳超时检测）─────────────────────────────────

    private void StartWatchdog()
    {
        _watchdogCts  = new CancellationTokenSource();
        _watchdogTask = Task.Run(() => WatchdogLoopAsync(_watchdogCts.Token));
    }

    private async Task StopWatchdogAsync()
    {
        if (_watchdogCts is null) return;
        try
        {
            await _watchdogCts.CancelAsync().ConfigureAwait(false);
            if (_watchdogTask is not null)
                await _watchdogTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        finally
        {
            _watchdogCts?.Dispose();
            _watchdogCts  = null;
            _watchdogTask = null;
        }
    }

    private async Task WatchdogLoopAsync(CancellationToken ct)
    {
        TTNetLogger.Debug(TTNetTag.General,
            $"{Tag} Watchdog started (timeout={HeartbeatTimeoutSec}s).");

        // Ticks every 15 s, so a silence is detected between 45 and 60 s after the last heartbeat,
        // depending on where it fell between ticks.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(BroadcastIntervalSec));

        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // 仅非 Coordinator 节点需要看门狗（Coordinator 自己会周期广播）
                if (TTCoordinatorService.Instance.IsLocalCoordinator) continue;

                DateTimeOffset last;
                string? remoteCoordTtid;
                lock (_consensusLock)
                {
                    last          = _lastHeartbeatAt;
                    remoteCoordTtid = _remoteReportedCoordinatorTtid;
                }

                // MinValue means never received a heartbeat (fresh start / coordinator never broadcast yet).
                // Skip watchdog — initial election handles this case.
                if (last == DateTimeOffset.MinValue) continue;

                // For example, a last heartbeat 50 s ago is more than 45 s, so the branch below
                // publishes CoordinatorLostEvent and starts an election.
                var silent = (DateTimeOffset.UtcNow - last).TotalSeconds;
                if (silent > HeartbeatTimeoutSec)
                {
                    TTNetLogger.Warning(TTNetTag.Coordinator,
                        $"{Tag} Coordinator heartbeat timeout ({silent:F0}s > {HeartbeatTimeoutSec}s). " +
                        $"Last Coordinator: {SafeShort(remoteCoordTtid ?? "?")}. Triggering re-election.");

                    TTNetEventBus.Instance.Publish(new CoordinatorLostEvent(
                        remoteCoordTtid ?? string.Empty,
                        $"heartbeat_timeout ({silent:F0}s)"));

                    // Resetting to MinValue makes later ticks skip the check until a new heartbeat
                    // arrives, so one timeout triggers only one election.
                    lock (_consensusLock) { _lastHeartbeatAt = DateTimeOffset.MinValue; }
                    TTCoordinatorService.Instance.RunElection("heartbeat-timeout");
                }
                else
                {
                    TTNetLogger.Trace(TTNetTag.General,
                        $"{Tag} Watchdog OK: last heartbeat {silent:F1}s ago.");
                }
            }
        }
        catch (OperationCanceledException) { }
        TTNetLogger.Debug(TTNetTag.General, "[CoordHB] Watchdog stopped.");
    }

    // ── 工具 ─────────────────────────────────────────────────────────────────

    private static string SafeShort(string? s) => s?.Length >= 8 ? s[..8] : s ?? "null";

    /// <summary>
    /// Accepts the numeric shapes a term may arrive in, including JsonElement. Doubles are
    /// truncated, for example 5.9 becomes 5, and anything else becomes 0.
    /// </summary>
    private static long TryParseLong(object obj) => obj switch
    {
        long    l                     => l,
        int     i                     => i,
        double  d                     => (long)d,
        string  s when long.TryParse(s, out var v) => v,
        System.Text.Json.JsonElement e when e.TryGetInt64(out var v) => v,
        _                             => 0
    };
}
