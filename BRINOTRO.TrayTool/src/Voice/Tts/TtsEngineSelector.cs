/*
 * Chooses the TTS engine to use from an ordered chain built from PrimaryEngine and FallbackChain,
 * keeping one health record per engine Name. Callers use Current and report each outcome through
 * ReportSuccess or ReportFailure. Three consecutive failures mark an engine Failed and move
 * Current to the next usable entry, with noop as the last resort. Every 120 seconds a timer warms
 * up Failed engines past their 300-second cooldown and leaves noop once one recovers. The _health
 * dictionary doubles as the lock for all health data.
 */
using System.Text;
using System.Threading;
using BRINOTRO.TrayTool.Utils;
using Timer = System.Threading.Timer;

namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// 引擎健康状态
/// </summary>
public sealed class EngineHealthRecord
{
    public string EngineName { get; init; } = string.Empty;
    public EngineHealthState State { get; set; } = EngineHealthState.Unknown;
    public int ConsecutiveFails { get; set; }
    /// <summary>
    /// Incremented only in ReportSuccess, so it counts successes, and the total=x/y in
    /// GetDiagnosticReport means successes over failures.
    /// </summary>
    public long TotalRequests { get; set; }
    public long TotalFailures { get; set; }
    public DateTimeOffset LastFailAt { get; set; } = DateTimeOffset.MinValue;
    public DateTimeOffset LastSuccessAt { get; set; } = DateTimeOffset.MinValue;
}

/// <summary>引擎切换事件</summary>
public sealed class EngineSelectionChangedArgs(string from, string to, string reason) : EventArgs
{
    public string From { get; } = from;
    public string To { get; } = to;
    public string Reason { get; } = reason;
}

/// <summary>
/// TTS 引擎智能选择器
/// 维护按配置顺序排列的引擎链，根据健康状态自动选择可用引擎
/// 全部失败 → NoopEngine 兜底
/// </summary>
public sealed class TtsEngineSelector : IAsyncDisposable
{
    private readonly List<ITtsEngine> _chain = [];
    private readonly Dictionary<string, EngineHealthRecord> _health = [];
    private readonly SemaphoreSlim _lock = new(1, 1);
    private ITtsEngine _current;
    private Timer? _healthTimer;
    private bool _disposed;
    private const string Tag = "[TtsSelector]";

    // 连续失败 N 次后标记为 Failed
    private const int FailThreshold = 3;
    // 每 N 秒检查一次 Failed 引擎是否恢复
    private const int RecoveryCheckSec = 120;
    // Failed 后至少等待 N 秒才尝试恢复
    private const int FailedCooldownSec = 300;

    // ===== 引擎切换事件 =====
    public event EventHandler<EngineSelectionChangedArgs>? EngineSelectionChanged;

    public ITtsEngine Current => _current;
    public IReadOnlyList<EngineHealthRecord> HealthRecords
    {
        // Returns a new list, but its records are the live objects that ReportFailure and
        // ReportSuccess keep changing.
        get { lock (_health) return [.. _health.Values]; }
    }

    /// <summary>
    /// Builds the chain, takes its first entry as Current, creates an Unknown record per engine,
    /// and starts a timer whose first tick comes 120 seconds after construction.
    /// </summary>
    public TtsEngineSelector(TtsConfig config)
    {
        BuildChain(config);
        _current = _chain.FirstOrDefault() ?? new NoopTtsEngine();
        InitHealthRecords();

        // 启动健康检查定时器
        _healthTimer = new Timer(_ => _ = PeriodicHealthCheckAsync(),
            null, TimeSpan.FromSeconds(RecoveryCheckSec), TimeSpan.FromSeconds(RecoveryCheckSec));

        Logger.Info($"{Tag} 引擎选择器初始化  chain=[{string.Join(",", _chain.Select(e => e.Name))}]  active={_current.Name}");
    }

    /// <summary>
    /// 获取当前最佳引擎
    /// </summary>
    public ITtsEngine GetBestEngine() => _current;

    /// <summary>引擎合成失败时调用</summary>
    public void ReportFailure(string engineName)
    {
        lock (_health)
        {
            if (!_health.TryGetValue(engineName, out var rec)) return;

            rec.ConsecutiveFails++;
            rec.TotalFailures++;
            rec.LastFailAt = DateTimeOffset.UtcNow;

            // An Unknown engine stays Unknown after its first and second failures and becomes
            // Failed on the third, while a Healthy engine becomes Degraded on its first failure.
            // Once Failed, further failures are only counted, because the State check keeps
            // TryFallback from running again.
            if (rec.ConsecutiveFails >= FailThreshold && rec.State != EngineHealthState.Failed)
            {
                rec.State = EngineHealthState.Failed;
                Logger.Warning($"{Tag} 引擎 {engineName} 已标记 FAILED（连续失败 {rec.ConsecutiveFails} 次）");
                // Runs while the _health lock is held, which TryFallback relies on when it reads
                // and edits records.
                TryFallback(engineName);
            }
            else if (rec.State == EngineHealthState.Healthy)
            {
                rec.State = EngineHealthState.Degraded;
                Logger.Warning($"{Tag} 引擎 {engineName} 降级（失败 {rec.ConsecutiveFails} 次）");
            }
        }
    }

    /// <summary>引擎合成成功时调用</summary>
    public void ReportSuccess(string engineName)
    {
        lock (_health)
        {
            if (!_health.TryGetValue(engineName, out var rec)) return;

            if (rec.ConsecutiveFails > 0)
                Logger.Info($"{Tag} 引擎 {engineName} 恢复正常（已清除 {rec.ConsecutiveFails} 次失败计数）");

            rec.ConsecutiveFails = 0;
            rec.TotalRequests++;
            rec.LastSuccessAt = DateTimeOffset.UtcNow;
            // A single success clears the failure streak and marks the engine Healthy, whatever
            // its previous state.
            rec.State = EngineHealthState.Healthy;
        }
    }

    /// <summary>重新配置引擎链（配置热更新时调用）</summary>
    public async Task ReconfigureAsync(TtsConfig newConfig)
    {
        // Rebuild runs under the semaphore. Health records are recreated, so all counters and
        // Failed states start over. Old engine instances that are not reused in the new chain are
        // disposed.
        await _lock.WaitAsync();
        try
        {
            // Copied before BuildChain clears _chain; without the copy the old instances could not
            // be found for disposal.
            var oldEngines = _chain.ToList();
            BuildChain(newConfig);
            InitHealthRecords();

            // 选新引擎
            _current = _chain.FirstOrDefault() ?? new NoopTtsEngine();

            // 清理被替换的引擎
            foreach (var old in oldEngines)
            {
                if (!_chain.Any(e => ReferenceEquals(e, old)))
                {
                    await old.DisposeAsync();
                }
            }

            Logger.Info($"{Tag} 引擎链已重建  chain=[{string.Join(",", _chain.Select(e => e.Name))}]  active={_current.Name}");
        }
        finally { _lock.Release(); }
    }

    // ==================== 内部方法 ====================

    private void TryFallback(string failedEngineName)
    {
        // Scans the chain in order for the first engine that is not the failed one and has a
        // record, skipping Failed engines still within 300 seconds of their last failure. With
        // chain edge, sapi, noop, when edge crosses the threshold and sapi is Unknown, Current
        // becomes sapi.
        var oldName = _current.Name;
        ITtsEngine? best = null;

        foreach (var e in _chain)
        {
            if (e.Name == failedEngineName) continue;
            if (!_health.TryGetValue(e.Name, out var rec)) continue;

            if (rec.State == EngineHealthState.Failed)
            {
                if ((DateTimeOffset.UtcNow - rec.LastFailAt).TotalSeconds < FailedCooldownSec)
                    continue; // 冷却期内不使用
                // A Failed engine past its cooldown is chosen with its streak reset, so it needs
                // three new consecutive failures to be marked Failed again.
                rec.State = EngineHealthState.Degraded; // 冷却结束，降级尝试
                rec.ConsecutiveFails = 0;
            }

            best = e;
            break;
        }

        if (best == null)
        {
            // Used when every entry was skipped; this instance is not part of _chain.
            best = new NoopTtsEngine();
            Logger.Error($"[TtsSelector] 所有引擎均不可用，回退到 Noop 静默模式");
        }

        _current = best;
        Logger.Info($"{Tag} 引擎降级  {oldName} → {_current.Name}");
        try { EngineSelectionChanged?.Invoke(this, new EngineSelectionChangedArgs(oldName, _current.Name, $"{failedEngineName} 连续失败")); } catch { }
    }

    private async Task PeriodicHealthCheckAsync()
    {
        if (_disposed) return;

        foreach (var engine in _chain)
        {
            EngineHealthRecord? rec;
            lock (_health) { _health.TryGetValue(engine.Name, out rec); }
            // An engine is first probed on the first tick at least 300 seconds after its last
            // failure, which can be up to 120 seconds after the cooldown ends.
            if (rec?.State == EngineHealthState.Failed)
            {
                // 冷却期内不检查
                if ((DateTimeOffset.UtcNow - rec.LastFailAt).TotalSeconds < FailedCooldownSec) continue;

                // 尝试健康检查
                try
                {
                    // The probe's token is cancelled after 10 seconds, and any exception
                    // WarmupAsync throws counts as a failed probe.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await engine.WarmupAsync(cts.Token);
                    // 健康检查通过 → 恢复
                    lock (_health) { rec.State = EngineHealthState.Healthy; rec.ConsecutiveFails = 0; }
                    Logger.Info($"[TtsSelector] 引擎 {engine.Name} 健康检查恢复");

                    // 如果当前使用的是 Noop（所有引擎都挂了），用恢复的引擎替换
                    if (_current.Name == "noop")
                    {
                        // Current is switched back only when it is the noop engine. Otherwise the
                        // recovered engine is Healthy and can be chosen again by TryFallback.
                        var oldName = _current.Name;
                        _current = engine;
                        Logger.Info($"{Tag} 主引擎恢复，切换 {oldName} → {engine.Name}");
                        EngineSelectionChanged?.Invoke(this, new EngineSelectionChangedArgs(oldName, engine.Name, "引擎恢复"));
                    }
                }
                catch
                {
                    // 延长冷却期
                    lock (_health) { rec.LastFailAt = DateTimeOffset.UtcNow; }
                    // Moving LastFailAt forward restarts the 300-second cooldown, so the next
                    // probe normally comes on the third tick after this one: 120 + 120 + 120 = 360
                    // seconds.
                    Logger.Debug($"[TtsSelector] 引擎 {engine.Name} 健康检查仍失败，延长冷却");
                }
            }
        }
    }

    private void BuildChain(TtsConfig config)
    {
        _chain.Clear();
        var names = config.FallbackChain
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        // 确保主引擎在链头
        var primary = config.PrimaryEngine.ToLowerInvariant();
        // A primary already listed in FallbackChain keeps its listed position rather than moving
        // to the front; for example, primary sapi with edge,sapi yields edge, sapi, noop.
        if (primary != "auto" && !names.Contains(primary))
            names.Insert(0, primary);

        // Distinct keeps the first occurrence, and names for which CreateEngine returns null are
        // dropped and get no health record.
        foreach (var name in names.Distinct())
        {
            var engine = CreateEngine(name, config);
            if (engine is not null)
                _chain.Add(engine);
        }

        // Noop 始终兜底（链尾最后尝试）
        if (!_chain.Any(e => e.Name == "noop"))
            _chain.Add(new NoopTtsEngine());
    }

    private static ITtsEngine? CreateEngine(string name, TtsConfig config)
        => TtsOutputService.CreateEngineFromConfig(name, config);

    private void InitHealthRecords()
    {
        lock (_health)
        {
            _health.Clear();
            foreach (var e in _chain)
                _health[e.Name] = new EngineHealthRecord { EngineName = e.Name, State = EngineHealthState.Unknown };
        }
    }

    public string GetDiagnosticReport()
    {
        lock (_health)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{Tag} active={_current.Name}");
            // Pads the name to 10 and the state to 8 characters, left-aligned, as in "  edge
            // state=Healthy   fails=0  total=12/1".
            foreach (var rec in _health.Values)
                sb.AppendLine($"  {rec.EngineName,-10} state={rec.State,-8}  fails={rec.ConsecutiveFails}  total={rec.TotalRequests}/{rec.TotalFailures}");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Disposes the timer first so no further health checks are scheduled, then the semaphore, then
    /// each chain engine, logging any engine that throws and moving on to the next.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _healthTimer?.Dispose();
        _lock.Dispose();
        foreach (var engine in _chain)
            try { await engine.DisposeAsync(); }
            catch (Exception ex) { Logger.Warning($"{Tag} 释放引擎 {engine.Name} 异常: {ex.Message}"); }
        Logger.Info($"[TtsSelector] 已释放");
    }
}
