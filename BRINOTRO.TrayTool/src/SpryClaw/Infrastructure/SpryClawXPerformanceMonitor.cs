/*
 * Collects process-wide counters for intent classification, action plan execution, adapter calls
 * and session messages through one lazily created instance. Record methods bump Interlocked totals
 * and feed two LatencyTracker histograms, a per-adapter dictionary and a 60-slot per-second
 * message ring, each with its own lock. GetSnapshot reads all of these into one record. FlushToLog
 * writes that snapshot to SpryLogger and reports GC pressure to HealthMonitor; it runs on the
 * timer set up by Start, and once more when Stop is called.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace BRINOTRO.TrayTool.SpryClaw.Infrastructure;

/// <summary>
/// SpryClawX 轻量级性能监控器（线程安全、零第三方依赖）。
///
/// <para><b>设计原则：</b></para>
/// <list type="bullet">
///   <item><description>纯 .NET 内建 API（Interlocked + GC + Timer）</description></item>
///   <item><description>原子计数器记录总量，lock 保护直方图、适配器计数与吞吐环</description></item>
///   <item><description>可选后台定时器，定期将snapshot写入 SpryClaw 日志</description></item>
/// </list>
///
/// <para><b>监控维度：</b></para>
/// <list type="bullet">
///   <item><description>延迟：ActionPlan / IntentClassification 操作的 P50/P95/P99</description></item>
///   <item><description>吞吐：消息总数、最近一分钟消息数、平均响应时间</description></item>
///   <item><description>资源：GC Gen0/Gen1/Gen2 计数</description></item>
///   <item><description>缓存：意图缓存命中数</description></item>
///   <item><description>适配器：各适配器的调用数、错误数和延迟</description></item>
/// </list>
/// </summary>
public sealed class SpryClawXPerformanceMonitor : IDisposable
{
    private const string Tag = "[SpryPerfMon]";
    /// <summary>
    /// Number of most recent samples each LatencyTracker and AdapterCounter keeps for percentiles.
    /// Older samples are overwritten in the window but still count in totals, averages and buckets.
    /// </summary>
    private const int SlidingWindowSize = 200;

    private static readonly Lazy<SpryClawXPerformanceMonitor> _instance = new(() => new SpryClawXPerformanceMonitor());
    public static SpryClawXPerformanceMonitor Instance => _instance.Value;

    // ─── 延迟 Histogram ───

    private readonly LatencyTracker _intentLatency = new(IntentBuckets, SlidingWindowSize);
    /// <summary>
    /// Both trackers take the static bucket arrays declared below. Static readonly fields are set
    /// during type initialization, before the lazy factory first runs, so the arrays are already
    /// filled here.
    /// </summary>
    private readonly LatencyTracker _actionPlanLatency = new(ActionPlanBuckets, SlidingWindowSize);

    // Bucket 边界（ms）：< 1, 1-5, 5-20, 20-50, 50-100, 100-300, 300-1000, > 1000
    private static readonly double[] IntentBuckets = { 1, 5, 20, 50, 100, 300, 1000, double.MaxValue };
    // Bucket 边界（ms）：< 100, 100-500, 500-1000, 1-2s, 2-5s, 5-10s, 10-30s, > 30s
    private static readonly double[] ActionPlanBuckets = { 100, 500, 1000, 2000, 5000, 10000, 30000, double.MaxValue };

    // ─── 计数器（无锁）───

    private long _intentTotal;
    private long _intentHeuristicHits;
    private long _intentLlmHits;
    private long _intentCacheHits;
    /// <summary>
    /// Kept as a long so Interlocked.Add can update it without a lock. For example, 12.345 ms adds
    /// 1234; anything below 0.01 ms is truncated away.
    /// </summary>
    private long _intentLatencyTotalMs100x; // 以 0.01ms 为单位避免浮点精度问题

    private long _actionPlanTotal;
    private long _actionPlanSuccess;
    private long _actionPlanFailed;
    private long _actionPlanLatencyTotalMs100x;
    private long _actionPlanStepTotal;

    private long _sessionMessagesTotal;
    /// <summary>
    /// Slot in _throughputRing that counts the current second; it is only changed under
    /// _throughputLock.
    /// </summary>
    private int _throughputRingHead;

    // ─── 适配器计数器 ───

    private readonly object _adapterLock = new();
    /// <summary>
    /// Entries are created on an adapter's first call and never removed, so every snapshot lists
    /// every adapter seen since start.
    /// </summary>
    private readonly Dictionary<string, AdapterCounter> _adapterCounters = new();

    // ─── 吞吐滑动窗口 ───

    private readonly long[] _throughputRing = new long[60]; // 每秒计数，覆盖最近一分钟
    /// <summary>
    /// When the ring head was last advanced; RollThroughputRing measures elapsed whole seconds from
    /// here to decide how many slots to clear.
    /// </summary>
    private DateTime _lastRingTick = DateTime.UtcNow;
    private readonly object _throughputLock = new();

    // ─── GC 基线 ───

    private readonly int _baselineGen0;
    private readonly int _baselineGen1;
    private readonly int _baselineGen2;

    // ─── 定时 Flush ───

    private System.Threading.Timer? _flushTimer;
    private int _flushIntervalSec = 60;
    private readonly DateTime _startedAt;
    private readonly object _timerLock = new();

    // ═══════════════════════════════════════════════════════════════
    // 构造 & 生命周期
    // ═══════════════════════════════════════════════════════════════

    private SpryClawXPerformanceMonitor()
    {
        _startedAt = DateTime.UtcNow;
        // GetSnapshot subtracts these starting counts, so the reported Gen0/Gen1/Gen2 figures
        // count collections since this monitor was created, not since process start.
        _baselineGen0 = GC.CollectionCount(0);
        _baselineGen1 = GC.CollectionCount(1);
        _baselineGen2 = GC.CollectionCount(2);
    }

    /// <summary>
    /// 启动后台采样定时器，定期将性能快照输出到日志。
    /// </summary>
    public void Start(int flushIntervalSec = 60)
    {
        // Intervals under 10 s are raised to 10, so Start(5) flushes every 10 s, with the first
        // flush one interval after the call. Calling Start again disposes the old timer and
        // replaces it.
        _flushIntervalSec = Math.Max(10, flushIntervalSec);
        var interval = TimeSpan.FromSeconds(_flushIntervalSec);
        lock (_timerLock)
        {
            _flushTimer?.Dispose();
            _flushTimer = new System.Threading.Timer(_ => FlushToLog(), null, interval, interval);
        }
        SpryLogger.Instance.Info(Tag, $"性能监控器已启动，flush 间隔 {_flushIntervalSec}s");
    }

    /// <summary>停止后台采样定时器。</summary>
    public void Stop()
    {
        lock (_timerLock)
        {
            _flushTimer?.Dispose();
            _flushTimer = null;
        }
        // Runs one last flush after the timer is gone, so counts recorded since the previous tick
        // still reach the log.
        FlushToLog();
    }

    public void Dispose()
    {
        _flushTimer?.Dispose();
        _flushTimer = null;
    }

    // ═══════════════════════════════════════════════════════════════
    // 热点路径记录
    // ═══════════════════════════════════════════════════════════════

    /// <summary>记录一次意图分类操作。</summary>
    public void RecordIntentClassified(double latencyMs, string method)
    {
        Interlocked.Increment(ref _intentTotal);
        Interlocked.Add(ref _intentLatencyTotalMs100x, (long)(latencyMs * 100));
        // A method string other than cache, llm or heuristic still adds to the total and the
        // latency, but to none of the three hit counters. The hit counts can therefore sum to less
        // than IntentTotal.
        switch (method)
        {
            case "cache": Interlocked.Increment(ref _intentCacheHits); break;
            case "llm": Interlocked.Increment(ref _intentLlmHits); break;
            case "heuristic": Interlocked.Increment(ref _intentHeuristicHits); break;
        }
        _intentLatency.Record(latencyMs);
    }

    /// <summary>记录一次 ActionPlan 执行。</summary>
    public void RecordActionPlanExecuted(double latencyMs, int stepCount, bool success)
    {
        Interlocked.Increment(ref _actionPlanTotal);
        Interlocked.Add(ref _actionPlanLatencyTotalMs100x, (long)(latencyMs * 100));
        Interlocked.Add(ref _actionPlanStepTotal, stepCount);
        // Each plan goes into exactly one of success or failed, so once every increment has
        // finished, those two add up to ActionPlanTotal.
        if (success) Interlocked.Increment(ref _actionPlanSuccess);
        else Interlocked.Increment(ref _actionPlanFailed);
        _actionPlanLatency.Record(latencyMs);
    }

    /// <summary>记录一次适配器调用。</summary>
    public void RecordAdapterCall(string adapterName, double latencyMs, bool success)
    {
        lock (_adapterLock)
        {
            // The lookup, the insert and the counter update all sit under _adapterLock, because
            // neither Dictionary nor AdapterCounter guards itself.
            if (!_adapterCounters.TryGetValue(adapterName, out var counter))
            {
                counter = new AdapterCounter(adapterName);
                _adapterCounters[adapterName] = counter;
            }
            counter.Record(latencyMs, success);
        }
    }

    /// <summary>记录一次会话消息（用于吞吐统计）。</summary>
    public void RecordSessionMessage()
    {
        Interlocked.Increment(ref _sessionMessagesTotal);
        // 每秒 roll 一次 ring
        lock (_throughputLock)
        {
            RollThroughputRing(DateTime.UtcNow);
            // The ring also rolls when a snapshot is taken, so a snapshot after a quiet spell does
            // not count old activity.
            _throughputRing[_throughputRingHead]++;
        }
    }

    /// <summary>每秒 roll 一次 ring（调用方持有 _throughputLock）。</summary>
    private void RollThroughputRing(DateTime now)
    {
        // Whole seconds since the last roll, truncated. A gap shorter than one second leaves the
        // head in place, so messages within the same second share a slot.
        var elapsedSec = (int)(now - _lastRingTick).TotalSeconds;
        if (elapsedSec > 0)
        {
            // Capping at the ring length clears all 60 slots once, however long the gap. For
            // example, with the head at 5 and 3 s elapsed, slots 6, 7 and 8 are zeroed and the
            // head ends at 8.
            var rolls = Math.Min(elapsedSec, _throughputRing.Length);
            for (int i = 0; i < rolls; i++)
            {
                _throughputRingHead = (_throughputRingHead + 1) % _throughputRing.Length;
                _throughputRing[_throughputRingHead] = 0;
            }
            _lastRingTick = now;
        }
    }

    // ═══════════════════════════════════════════════════════════════
    // 快照读取
    // ═══════════════════════════════════════════════════════════════

    /// <summary>获取当前性能快照（线程安全）。</summary>
    public SpryClawXPerfSnapshot GetSnapshot()
    {
        // 读取无锁原子值
        var intentTotal = Interlocked.Read(ref _intentTotal);
        var intentAvgMs100x = Interlocked.Read(ref _intentLatencyTotalMs100x);
        // Converts hundredths back to milliseconds and then divides by the count; with no samples
        // the average is 0 rather than a division by zero.
        var intentAvg = intentTotal > 0 ? intentAvgMs100x / 100.0 / intentTotal : 0;

        var intentHist = _intentLatency.GetHistogramSnapshot("IntentClassification");

        var apTotal = Interlocked.Read(ref _actionPlanTotal);
        var apSuccess = Interlocked.Read(ref _actionPlanSuccess);
        var apFailed = Interlocked.Read(ref _actionPlanFailed);
        var apAvgMs100x = Interlocked.Read(ref _actionPlanLatencyTotalMs100x);
        // Average steps per plan; for example, three plans with 4, 5 and 6 steps give 5.0.
        var apAvgSteps = apTotal > 0 ? (double)Interlocked.Read(ref _actionPlanStepTotal) / apTotal : 0;
        var apAvgMs = apTotal > 0 ? apAvgMs100x / 100.0 / apTotal : 0;
        var apHist = _actionPlanLatency.GetHistogramSnapshot("ActionPlanExecution");

        // 适配器
        ImmutableList<AdapterPerfSnapshot> adapters;
        // Each counter's snapshot is built while the lock is held, so its fields and window are
        // read without a concurrent RecordAdapterCall changing them.
        lock (_adapterLock)
        {
            var builder = ImmutableList.CreateBuilder<AdapterPerfSnapshot>();
            foreach (var kv in _adapterCounters)
                builder.Add(kv.Value.GetSnapshot());
            adapters = builder.ToImmutable();
        }

        // 吞吐
        double messagesPerMin;
        lock (_throughputLock)
        {
            // Rolling first clears the slots of seconds that had no messages. The sum of all 60
            // slots is then the message count over about the last minute.
            RollThroughputRing(DateTime.UtcNow);
            long sum = 0;
            for (int i = 0; i < _throughputRing.Length; i++)
                sum += _throughputRing[i];
            messagesPerMin = sum;
        }

        // GC
        var gen0 = GC.CollectionCount(0) - _baselineGen0;
        var gen1 = GC.CollectionCount(1) - _baselineGen1;
        var gen2 = GC.CollectionCount(2) - _baselineGen2;

        return new SpryClawXPerfSnapshot(
            IntentTotal: intentTotal,
            IntentHeuristicHits: Interlocked.Read(ref _intentHeuristicHits),
            IntentLlmHits: Interlocked.Read(ref _intentLlmHits),
            IntentCacheHits: Interlocked.Read(ref _intentCacheHits),
            IntentAvgLatencyMs: intentAvg,
            IntentLatencyHistogram: intentHist,
            ActionPlanTotal: apTotal,
            ActionPlanSuccess: apSuccess,
            ActionPlanFailed: apFailed,
            ActionPlanAvgLatencyMs: apAvgMs,
            ActionPlanAvgSteps: apAvgSteps,
            ActionPlanLatencyHistogram: apHist,
            Adapters: adapters,
            SessionMessagesTotal: Interlocked.Read(ref _sessionMessagesTotal),
            MessagesPerMinute: messagesPerMin,
            Gen0Collections: gen0,
            Gen1Collections: gen1,
            Gen2Collections: gen2,
            SnapshotTime: DateTime.UtcNow,
            Uptime: DateTime.UtcNow - _startedAt);
    }

    // ═══════════════════════════════════════════════════════════════
    // 后台 Flush
    // ═══════════════════════════════════════════════════════════════

    private void FlushToLog()
    {
        try
        {
            // A failure anywhere in the snapshot, the logging or the health report is caught and
            // logged as a warning, instead of escaping the timer callback.
            var snap = GetSnapshot();
            // 概要行
            SpryLogger.Instance.Info(Tag,
                $"[PerfFlush] uptime={snap.Uptime:hh\\:mm\\:ss} " +
                $"intent={{total={snap.IntentTotal} heur={snap.IntentHeuristicHits} " +
                $"llm={snap.IntentLlmHits} cache={snap.IntentCacheHits} avg={snap.IntentAvgLatencyMs:F2}ms}} " +
                $"actionPlan={{total={snap.ActionPlanTotal} ok={snap.ActionPlanSuccess} " +
                $"fail={snap.ActionPlanFailed} avgMs={snap.ActionPlanAvgLatencyMs:F0} " +
                $"avgSteps={snap.ActionPlanAvgSteps:F1}}} " +
                $"throughput={snap.MessagesPerMinute:F1}msg/min " +
                $"gc={{gen0={snap.Gen0Collections} gen1={snap.Gen1Collections} gen2={snap.Gen2Collections}}}");

            // 适配器状态行
            foreach (var a in snap.Adapters)
            {
                // Per-adapter lines go out at Debug level, so they appear only when the logger's
                // minimum level lets Debug through.
                SpryLogger.Instance.Debug(Tag,
                    $"  adapter={a.AdapterName} calls={a.TotalCalls} " +
                    $"ok={a.SuccessCalls} err={a.ErrorCalls} " +
                    $"avg={a.AvgLatencyMs:F2}ms p95={a.P95LatencyMs:F2}ms");
            }

            // 健康状态反馈
            if (snap.Gen2Collections > 5)
            {
                // The Gen2 figure only grows, so once it passes five, every later flush keeps
                // reporting Degraded.
                HealthMonitor.Instance.Report("PerfMonitor", ComponentHealth.Degraded,
                    $"GC Gen2 集合 {snap.Gen2Collections} 次（自启动），可能存在内存压力");
            }
            else
            {
                HealthMonitor.Instance.Report("PerfMonitor", ComponentHealth.Healthy, null);
            }
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag, $"FlushToLog 失败: {ex.Message}");
        }
    }

    // ═══════════════════════════════════════════════════════════════
    // 内部类型
    // ═══════════════════════════════════════════════════════════════

    /// <summary>适配器累计计数器（由调用方加锁保护）。</summary>
    private sealed class AdapterCounter
    {
        private readonly string _name;
        private long _total;
        private long _success;
        private long _error;
        private double _latencySum;
        private readonly double[] _window;
        private int _windowIdx;
        private bool _windowFull;

        /// <summary>
        /// Each adapter has its own window of SlidingWindowSize latencies, used only for its P95.
        /// </summary>
        public AdapterCounter(string name) { _name = name; _window = new double[SlidingWindowSize]; }

        public void Record(double latencyMs, bool success)
        {
            _total++;
            _latencySum += latencyMs;
            if (success) _success++;
            else _error++;
            _window[_windowIdx] = latencyMs;
            _windowIdx = (_windowIdx + 1) % _window.Length;
            // The index returns to 0 after the last slot is written, which marks the window full
            // from then on. Until then, only the first _windowIdx slots hold samples.
            if (_windowIdx == 0) _windowFull = true;
        }

        public AdapterPerfSnapshot GetSnapshot()
        {
            var avg = _total > 0 ? _latencySum / _total : 0;
            var p95 = ComputeP95();
            return new AdapterPerfSnapshot(_name, _total, _success, _error, avg, p95);
        }

        private double ComputeP95()
        {
            // Sorts a copy of only the filled slots, so the ring order is left untouched. The
            // nearest-rank index ceil(len*0.95)-1 gives index 189 (the 190th smallest) for 200
            // samples, and index 9 (the largest) for 10 samples.
            int len = _windowFull ? _window.Length : _windowIdx;
            if (len == 0) return 0;
            var sorted = new double[len];
            Array.Copy(_window, 0, sorted, 0, len);
            Array.Sort(sorted);
            int idx = Math.Max(0, (int)Math.Ceiling(len * 0.95) - 1);
            return sorted[Math.Min(idx, len - 1)];
        }
    }

    /// <summary>延迟直方图追踪器（线程安全，bucket 计数 + 滑动窗口）。</summary>
    private sealed class LatencyTracker
    {
        private readonly double[] _bucketUpperMs;
        private readonly long[] _bucketCounts;
        private long _totalSamples;
        private double _latencySum;
        private double _maxMs;
        private readonly double[] _window;
        private int _windowIdx;
        private bool _windowFull;
        private readonly object _lock = new();

        public LatencyTracker(double[] bucketUpperMs, int windowSize)
        {
            _bucketUpperMs = bucketUpperMs;
            _bucketCounts = new long[bucketUpperMs.Length];
            _window = new double[windowSize];
        }

        public void Record(double latencyMs)
        {
            lock (_lock)
            {
                _totalSamples++;
                _latencySum += latencyMs;
                if (latencyMs > _maxMs) _maxMs = latencyMs;

                // 找到匹配的 bucket
                for (int i = 0; i < _bucketUpperMs.Length; i++)
                {
                    // Each bound is an inclusive upper limit, checked in ascending order. So 5 ms
                    // lands in the 1–5 bucket and 5.01 ms in the next; the double.MaxValue bound
                    // takes every larger finite value.
                    if (latencyMs <= _bucketUpperMs[i])
                    {
                        _bucketCounts[i]++;
                        break;
                    }
                }

                _window[_windowIdx] = latencyMs;
                _windowIdx = (_windowIdx + 1) % _window.Length;
                if (_windowIdx == 0) _windowFull = true;
            }
        }

        public LatencyHistogramSnapshot GetHistogramSnapshot(string name)
        {
            lock (_lock)
            {
                // Counts and bounds are handed out as clones, so later Record calls cannot change
                // a snapshot the caller already holds.
                var counts = (long[])_bucketCounts.Clone();
                var avg = _totalSamples > 0 ? _latencySum / _totalSamples : 0;

                // P50/P95/P99 from sorted window
                int len = _windowFull ? _window.Length : _windowIdx;
                double p50 = 0, p95 = 0, p99 = 0;
                if (len > 0)
                {
                    var sorted = new double[len];
                    Array.Copy(_window, 0, sorted, 0, len);
                    Array.Sort(sorted);
                    // Each percentile uses the same nearest-rank rule. With 10 samples, P50 is
                    // index 4 (the fifth smallest), and P95 and P99 are both index 9.
                    p50 = sorted[Math.Min(Math.Max(0, (int)Math.Ceiling(len * 0.50) - 1), len - 1)];
                    p95 = sorted[Math.Min(Math.Max(0, (int)Math.Ceiling(len * 0.95) - 1), len - 1)];
                    p99 = sorted[Math.Min(Math.Max(0, (int)Math.Ceiling(len * 0.99) - 1), len - 1)];
                }

                return new LatencyHistogramSnapshot(
                    name, (double[])_bucketUpperMs.Clone(), counts, _totalSamples, avg, p50, p95, p99, _maxMs);
            }
        }
    }
}
