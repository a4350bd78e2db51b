/*
 * Keeps relay and broadcast settings matched to the latest peer quality level. Peer status events
 * only record the newest level in an atomic field. A periodic loop reads that level, counts
 * consecutive degraded ticks for hysteresis, and calls ApplyStrategyAsync only when the level or
 * the throttle decision changes. ApplyStrategyAsync writes the broadcast interval and relay limits
 * into TTNetConfigStore, then the loop publishes AqcLevelChangedEvent. Start must run before
 * anything happens. DisposeAsync unsubscribes, cancels the loop and waits briefly for it to end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// 自适应质量控制服务。
/// 单例启动后，持续订阅 TTNetPeerStatusChangedEvent，实时调整广播频率参数。
///
/// 策略：
///   ① 协调者广播间隔按当前质量等级对应的同步频率换算
///   ② 中继带宽：持续降级达到滞回周期数后才裁剪，避免频繁抖动
/// </summary>
public sealed class TTNetAqcService : IAsyncDisposable
{
    private const string Tag = "[TTNetAQC]";

    /// <summary>
    /// The process-wide instance is created lazily on first access, and the constructor is private,
    /// so Instance is the only way to reach it.
    /// </summary>
    private static readonly Lazy<TTNetAqcService> _instance = new(() => new TTNetAqcService());
    public static TTNetAqcService Instance => _instance.Value;

    /// <summary>
    /// _started and _disposed are 0/1 flags flipped with Interlocked, so Start and DisposeAsync
    /// each take effect once; neither flag is ever reset.
    /// </summary>
    private volatile int _started;
    private volatile int _disposed;
    private CancellationTokenSource? _cts;
    private Task? _evalLoopTask;
    /// <summary>
    /// This is swapped whole by UpdateConfig. The loop reads the current object on each tick, so Hz
    /// values and hysteresis changes apply from the next tick.
    /// </summary>
    private TTNetAqcConfig _aqcCfg = new();

    // 当前生效的质量等级（x64 原子读写）
    private volatile int _currentLevelInt;
    /// <summary>
    /// Written by OnPeerStatusChanged on the event bus thread and read by the evaluation loop; the
    /// loop only ever sees the most recent level.
    /// </summary>
    public PeerStatusLevel CurrentLevel => (PeerStatusLevel)Volatile.Read(ref _currentLevelInt);

    // 裁剪状态
    private volatile int _degradedCycles;
    /// <summary>
    /// 1 while the relay throttle is applied; it is set and cleared inside the ApplyStrategyAsync
    /// update lambda.
    /// </summary>
    private volatile int _isRelayThrottled;
    public bool IsRelayThrottled => Volatile.Read(ref _isRelayThrottled) == 1;
    // 裁剪前的中继限额，恢复时写回
    private int _savedRelayBandwidthLimitMbps;
    private int _savedMaxConcurrentSessions;

    private IDisposable? _statusSub;

    private TTNetAqcService() { }

    // ==================== 启动/停止 ====================

    /// <summary>启动 AQC 服务。重复调用安全（幂等）。</summary>
    public void Start(TTNetAqcConfig aqcCfg)
    {
        // The first caller wins. A later Start returns here even if the first call found AQC
        // disabled, so the service cannot be enabled afterwards without a new process.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
        _aqcCfg = aqcCfg;
        _cts    = new CancellationTokenSource();

        // When disabled, no subscription or loop is created, so CurrentLevel stays at its default
        // and nothing is throttled.
        if (!_aqcCfg.Enabled)
        {
            SpryLogger.Instance.Info(Tag, "AQC disabled by config, service not started.");
            return;
        }

        // Subscribe to peer status changes
        _statusSub = TTNetEventBus.Instance.Subscribe<TTNetPeerStatusChangedEvent>(OnPeerStatusChanged);

        // Start evaluation loop
        _evalLoopTask = Task.Run(() => EvaluationLoopAsync(_cts.Token));

        SpryLogger.Instance.Info(Tag,
            $"AQC started. evalInterval={_aqcCfg.EvaluationIntervalMs}ms  " +
            $"ExcellentHz={_aqcCfg.ExcellentSyncHz}  GoodHz={_aqcCfg.GoodSyncHz}  " +
            $"DegradedHz={_aqcCfg.DegradedSyncHz}  PoorHz={_aqcCfg.PoorSyncHz:F1}  " +
            $"relayThrottle={_aqcCfg.RelayThrottleOnDegraded}");
    }

    /// <summary>更新配置（热加载时同步推送）。</summary>
    public void UpdateConfig(TTNetAqcConfig aqcCfg)
    {
        _aqcCfg = aqcCfg;
        SpryLogger.Instance.Debug(Tag, "[S04] AQC config hot-updated.");
    }

    /// <summary>
    /// Only stores the level. All decisions are deferred to the next evaluation tick, so a burst of
    /// events costs one evaluation.
    /// </summary>
    private void OnPeerStatusChanged(TTNetPeerStatusChangedEvent evt)
    {
        Interlocked.Exchange(ref _currentLevelInt, (int)evt.Level);
        SpryLogger.Instance.Debug(Tag, $"PeerStatus changed → {evt.Level}");
    }

    // ==================== 评估循环 ====================

    private async Task EvaluationLoopAsync(CancellationToken ct)
    {
        // EvaluationIntervalMs is read once here, so a hot config update does not change the tick
        // period.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_aqcCfg.EvaluationIntervalMs));

        try
        {
            // Starting from Offline means an Offline level on the first tick is treated as already
            // applied and triggers no strategy unless the relay throttle is due.
            PeerStatusLevel lastApplied = PeerStatusLevel.Offline;

            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Stops the loop even if cancellation has not yet reached WaitForNextTickAsync.
                if (_disposed == 1) break;

                var current = (PeerStatusLevel)Volatile.Read(ref _currentLevelInt);
                // Poor, Offline and Idle count as degraded along with Degraded. For example, with
                // RelayThrottleHysteresisCycles = 3, the throttle is requested on the third
                // consecutive degraded tick, and one non-degraded tick resets the count to 0.
                bool isDegraded = current is PeerStatusLevel.Degraded or PeerStatusLevel.Poor or
                                   PeerStatusLevel.Offline or PeerStatusLevel.Idle;

                // Hysteresis counter for relay throttle
                if (isDegraded)
                    Interlocked.Increment(ref _degradedCycles);
                else
                    Interlocked.Exchange(ref _degradedCycles, 0);

                int intervalMs = LevelToIntervalMs(current);
                bool shouldThrottle = _aqcCfg.RelayThrottleOnDegraded &&
                                      isDegraded &&
                                      Volatile.Read(ref _degradedCycles) >= _aqcCfg.RelayThrottleHysteresisCycles;

                // The strategy is applied when the level changes or when the throttle decision
                // differs from the current throttle state, so reaching the hysteresis count while
                // the level stays the same still throttles.
                if (current == lastApplied && shouldThrottle == IsRelayThrottled) continue;

                // ApplyStrategyAsync catches and logs its own errors, so the event below is still
                // published and lastApplied still advances even when the config update failed.
                await ApplyStrategyAsync(current, intervalMs, shouldThrottle, ct).ConfigureAwait(false);

                TTNetEventBus.Instance.Publish(new AqcLevelChangedEvent(
                    OldLevel:    lastApplied,
                    NewLevel:    current,
                    BroadcastIntervalMs: intervalMs,
                    RelayThrottled: shouldThrottle));

                SpryLogger.Instance.Info(Tag,
                    $"AQC strategy applied: {lastApplied} → {current}  " +
                    $"broadcastMs={intervalMs}  relayThrottled={shouldThrottle}");

                // Updated only after applying, so the next tick compares against the level
                // actually acted on.
                lastApplied = current;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"AQC eval loop error: {ex.Message}");
        }
    }

    /// <summary>
    /// Converts a sync rate into whole milliseconds. For example, GoodSyncHz = 3 gives 1000 / 3 =
    /// 333 ms, and PoorSyncHz = 0.5 gives 2000 ms. A rate of 0 or less yields int.MaxValue, which
    /// ApplyStrategyAsync treats as "leave the interval unchanged". Offline and Idle use the Poor
    /// rate.
    /// </summary>
    private int LevelToIntervalMs(PeerStatusLevel level) => level switch
    {
        PeerStatusLevel.Excellent => _aqcCfg.ExcellentSyncHz > 0 ? 1000 / _aqcCfg.ExcellentSyncHz : int.MaxValue,
        PeerStatusLevel.Good      => _aqcCfg.GoodSyncHz > 0      ? 1000 / _aqcCfg.GoodSyncHz      : int.MaxValue,
        PeerStatusLevel.Degraded  => _aqcCfg.DegradedSyncHz > 0  ? 1000 / _aqcCfg.DegradedSyncHz  : int.MaxValue,
        _                         => _aqcCfg.PoorSyncHz > 0      ? (int)(1000f / _aqcCfg.PoorSyncHz) : int.MaxValue,
    };

    private async Task ApplyStrategyAsync(
        PeerStatusLevel level,
        int broadcastIntervalMs,
        bool relayThrottle,
        CancellationToken ct)
    {
        try
        {
            // All changes are made to the cfg object passed by the store, inside a single
            // UpdateAsync call.
            await TTNetConfigStore.Instance.UpdateAsync(cfg =>
            {
                if (broadcastIntervalMs < int.MaxValue)
                    cfg.Pro.Cohort.BroadcastHighFreqMs = broadcastIntervalMs;

                if (relayThrottle)
                {
                    // Apply relay throttle; the limits in force before the first throttle are kept
                    // so that recovery can write them back.
                    if (!IsRelayThrottled)
                    {
                        // Only saved on the transition into throttling. Later throttled ticks keep
                        // the original limits instead of overwriting them with the throttled ones.
                        _savedRelayBandwidthLimitMbps = cfg.Pro.Relay.RelayBandwidthLimitMbps;
                        _savedMaxConcurrentSessions   = cfg.Pro.Relay.MaxConcurrentSessions;
                    }
                    // An override of 0 or less leaves that limit at its current value; the same
                    // holds for the session override below.
                    int overrideLimit = cfg.Pro.Relay.AqcBandwidthLimitMbps;
                    if (overrideLimit > 0)
                        cfg.Pro.Relay.RelayBandwidthLimitMbps = overrideLimit;

                    int overrideSessions = cfg.Pro.Relay.AqcMaxSessionsOverride;
                    if (overrideSessions > 0)
                        cfg.Pro.Relay.MaxConcurrentSessions = overrideSessions;

                    Interlocked.Exchange(ref _isRelayThrottled, 1);
                }
                else
                {
                    // Leaving the throttle restores the relay limits saved when it was applied.
                    if (Interlocked.Exchange(ref _isRelayThrottled, 0) == 1)
                    {
                        // Restores only when the flag was actually 1, so a non-throttled tick
                        // never overwrites the limits with unset saved values.
                        cfg.Pro.Relay.RelayBandwidthLimitMbps = _savedRelayBandwidthLimitMbps;
                        cfg.Pro.Relay.MaxConcurrentSessions   = _savedMaxConcurrentSessions;
                    }
                }
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"Failed to apply AQC strategy for level {level}: {ex.Message}");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Makes disposal run once; the flag is also checked by the loop on each tick.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _statusSub?.Dispose();
        _cts?.Cancel();
        if (_evalLoopTask is not null)
        {
            // Waits up to 2 seconds for the loop to notice cancellation. A timeout or a loop fault
            // is swallowed so disposal always finishes.
            try { await _evalLoopTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { /* swallow */ }
        }
        _cts?.Dispose();
        SpryLogger.Instance.Debug(Tag, "AQC service disposed.");
    }
}
