/*
 * Collects in-process latency and success/failure metrics, keyed by name, in one bucket per name.
 * Callers feed data either directly or through a MetricTimer, which records elapsed milliseconds
 * when disposed. Each bucket keeps up to 1000 recent latency samples for percentiles. Its success
 * and total counts cover its whole life. A snapshot summarizes every bucket in ordinal name order
 * along with uptime and working-set memory, and FlushToLogAsync writes that snapshot line by line
 * to the log.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace BRINOTRO.TrayTool.Bridge.Kernel;

/// <summary>
/// 性能快照数据包 (用于推送给前端)
/// </summary>
public sealed record PerformanceSnapshot(
    DateTime GeneratedAt,
    MetricSummary[] Metrics,
    long UptimeSeconds,
    long MemoryUsageMb);

/// <summary>
/// 单个指标的统计摘要
/// </summary>
public sealed record MetricSummary(
    string Name,
    long P50Ms,        // p50 延迟 (ms)
    long P95Ms,        // p95 延迟 (ms)
    long P99Ms,        // p99 延迟 (ms)
    double SuccessRate, // 0.0 ~ 1.0 成功率 (无延迟样本时为 1.0)
    int SampleCount);  // 样本数

/// <summary>
/// RAII 耗时计时器：构造时 start，Dispose 时自动记录到 PerformanceMonitor
/// </summary>
public sealed class MetricTimer : IDisposable
{
    private readonly string _metricName;
    private readonly PerformanceMonitor _monitor;
    private readonly Stopwatch _sw;
    /// <summary>
    /// This flag makes repeated Dispose calls record only one latency sample.
    /// </summary>
    private bool _disposed;

    internal MetricTimer(string metricName, PerformanceMonitor monitor)
    {
        _metricName = metricName;
        _monitor = monitor;
        // Timing starts at construction, so a using block measures exactly its own body.
        _sw = Stopwatch.StartNew();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _sw.Stop();
        // Only latency is recorded here; the outcome has to be reported separately through
        // RecordOutcome.
        _monitor.RecordLatency(_metricName, _sw.ElapsedMilliseconds);
    }
}

/// <summary>
/// 滑动窗口桶 — 无锁队列存储延迟样本 + 成功/失败计数
/// </summary>
internal sealed class MetricBucket
{
    /// <summary>
    /// This caps the latency window, so percentiles reflect at most the latest 1000 samples.
    /// </summary>
    private const int MaxSamples = 1000;
    private long _successCount;
    private long _totalCount;

    // 延迟样本无锁队列
    private readonly ConcurrentQueue<(long latencyMs, DateTime timestamp)> _latencySamples = new();

    public void AddLatency(long ms)
    {
        _latencySamples.Enqueue((ms, DateTime.UtcNow));

        // 超出最大样本数时出队
        while (_latencySamples.Count > MaxSamples)
        {
            // The oldest samples are dropped first; under concurrent adds the count can briefly
            // exceed the cap before this loop trims it.
            _latencySamples.TryDequeue(out _);
        }
    }

    public void RecordOutcome(bool success)
    {
        // Outcome counts are separate from the latency queue and are never trimmed.
        Interlocked.Increment(ref _totalCount);
        if (success) Interlocked.Increment(ref _successCount);
    }

    public MetricSummary BuildSummary(string name)
    {
        // 取快照计算分位数
        var snapshot = _latencySamples.Select(x => x.latencyMs).OrderBy(x => x).ToArray();
        var count = snapshot.Length;

        // A bucket with no latency samples reports zeros and a 1.0 success rate even if it has
        // recorded outcomes, as the fallback counters do.
        if (count == 0)
            return new MetricSummary(name, 0, 0, 0, 1.0, 0);

        var p50 = Percentile(snapshot, 0.50);
        var p95 = Percentile(snapshot, 0.95);
        var p99 = Percentile(snapshot, 0.99);

        var total = Interlocked.Read(ref _totalCount);
        var success = Interlocked.Read(ref _successCount);
        // The rate uses lifetime counts, not the sample window. With no outcomes recorded it
        // reports 1.0.
        var successRate = total > 0 ? (double)success / total : 1.0;

        return new MetricSummary(name, p50, p95, p99, Math.Round(successRate, 4), count);
    }

    public (DateTime? oldest, DateTime? newest) GetTimeRange()
    {
        // The timestamps come from a snapshot of the queue, so concurrent adds during the scan
        // don't break Min/Max.
        var items = _latencySamples.Select(x => x.timestamp).ToArray();
        return items.Length == 0
            ? (null, null)
            : (items.Min(), items.Max());
    }

    private static long Percentile(long[] sorted, double p)
    {
        if (sorted.Length == 0) return 0;
        // This is nearest-rank indexing. With 10 sorted samples, p50 gives ceil(5)−1 = index 4 and
        // p95 gives ceil(9.5)−1 = index 9, the maximum.
        var rank = (int)Math.Ceiling(p * sorted.Length) - 1;
        rank = Math.Clamp(rank, 0, sorted.Length - 1);
        return sorted[rank];
    }
}

/// <summary>
/// 进程内性能指标（RPA 各层、McpFOX 调用）：每个指标一个滑动窗口桶，快照供诊断窗口与日志。
/// </summary>
public sealed class PerformanceMonitor
{
    public static PerformanceMonitor Instance { get; } = new();

    /// <summary>
    /// Names are case-insensitive, so "RPA.x" and "rpa.x" share one bucket.
    /// </summary>
    private readonly ConcurrentDictionary<string, MetricBucket> _buckets = new(StringComparer.OrdinalIgnoreCase);
    private readonly DateTime _startedAt = DateTime.UtcNow;

    private PerformanceMonitor() { }

    /// <summary>
    /// Buckets are created lazily on first use of a name.
    /// </summary>
    private MetricBucket Bucket(string name) => _buckets.GetOrAdd(name, _ => new MetricBucket());

    /// <summary>计时开始；Dispose 时记录延迟。</summary>
    public MetricTimer StartTimer(string metricName) => new(metricName, this);

    public void RecordLatency(string metricName, long ms) => Bucket(metricName).AddLatency(ms);

    public void RecordOutcome(string metricName, bool success) => Bucket(metricName).RecordOutcome(success);

    public void RecordRpaLayerOutcome(string layer, bool success, long ms)
    {
        // Latency and outcome go to the same "rpa."-prefixed bucket so one summary shows both.
        var name = "rpa." + layer;
        RecordLatency(name, ms);
        RecordOutcome(name, success);
    }

    /// <summary>
    /// A fallback only counts an outcome, so its summary always shows zero samples.
    /// </summary>
    public void RecordRpaFallback(string fromLayer, string toLayer) => RecordOutcome($"rpa.fallback.{fromLayer}->{toLayer}", true);

    public void RecordMcpFoxCall(bool success, long ms = 0, bool fallback = false)
    {
        // A zero or negative duration is treated as unknown and adds no latency sample.
        if (ms > 0) RecordLatency("mcpfox.call", ms);
        RecordOutcome("mcpfox.call", success);
        if (fallback) RecordOutcome("mcpfox.fallback", true);
    }

    /// <summary>
    /// Uptime is truncated to whole seconds, and memory is the working set in whole mebibytes by
    /// integer division.
    /// </summary>
    public Task<PerformanceSnapshot> GetSnapshotAsync() => Task.FromResult(new PerformanceSnapshot(
        DateTime.UtcNow,
        _buckets.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Value.BuildSummary(kv.Key)).ToArray(),
        (long)(DateTime.UtcNow - _startedAt).TotalSeconds,
        Process.GetCurrentProcess().WorkingSet64 / (1024 * 1024)));

    /// <summary>把当前快照写入日志。</summary>
    public async Task FlushToLogAsync()
    {
        var snap = await GetSnapshotAsync().ConfigureAwait(false);
        foreach (var m in snap.Metrics)
            Utils.Logger.Info($"[Perf] {m.Name}  p50={m.P50Ms}ms p95={m.P95Ms}ms p99={m.P99Ms}ms  ok={m.SuccessRate:P1}  n={m.SampleCount}");
        Utils.Logger.Info($"[Perf] uptime={snap.UptimeSeconds}s  mem={snap.MemoryUsageMb}MB");
    }
}
