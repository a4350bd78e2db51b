/*
 * Holds capability adapters sorted by ascending Priority under a reader-writer lock and dispatches
 * each request through them in that order. ExecuteAsync snapshots the list and skips adapters
 * whose CanHandle rejects the intent. It returns the first result whose type is not NotHandled. A
 * thrown exception is counted and logged and the next adapter is tried, while cancellation returns
 * Abort. Per-adapter call, error and latency counters are updated with Interlocked outside the
 * lock and read back by GetStats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.Adapters;

/// <summary>
/// 按优先级依次查询适配器，返回第一个响应结果。
/// 如果所有适配器均返回 NotHandled，则返回 CapabilityResult.Unhandled()。
/// </summary>
public sealed class CapabilityRegistry
{
    private const string Tag = "[CapabilityRegistry]";

    /// <summary>
    /// Counters are plain fields so Interlocked can take them by ref. A re-registration creates a
    /// new entry, which starts its counters at zero.
    /// </summary>
    private sealed class AdapterEntry
    {
        public required ISpryCapabilityAdapter Adapter { get; init; }
        public long TotalCalls;
        public long ErrorCount;
        public long TotalLatencyUs;
    }

    private readonly List<AdapterEntry> _adapters = new();
    /// <summary>
    /// Guards list membership and order only; the counters inside entries are updated without it.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new();

    public int Count
    {
        get
        {
            _lock.EnterReadLock();
            try { return _adapters.Count; }
            finally { _lock.ExitReadLock(); }
        }
    }

    /// 注册一个能力适配器。按 Priority 升序排列，值越低越先执行。
    public void Register(ISpryCapabilityAdapter adapter)
    {
        if (adapter is null) throw new ArgumentNullException(nameof(adapter));

        _lock.EnterWriteLock();
        try
        {
            // 先移除同名旧适配器（如果存在）
            _adapters.RemoveAll(e => e.Adapter.Name == adapter.Name);

            _adapters.Add(new AdapterEntry { Adapter = adapter });

            // 按优先级排序
            _adapters.Sort((a, b) => a.Adapter.Priority.CompareTo(b.Adapter.Priority));

            SpryLogger.Instance.Info(Tag,
                $"适配器已注册: {adapter.Name} priority={adapter.Priority}");
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    /// 按名称注销一个适配器。
    public bool Unregister(string adapterName)
    {
        _lock.EnterWriteLock();
        try
        {
            bool removed = _adapters.RemoveAll(e => e.Adapter.Name == adapterName) > 0;
            if (removed)
            {
                SpryLogger.Instance.Info(Tag, $"适配器已注销: {adapterName}");
            }
            return removed;
        }
        finally
        {
            _lock.ExitWriteLock();
        }
    }

    /// 获取所有已注册适配器名称列表。
    public IReadOnlyList<string> GetAdapterNames()
    {
        _lock.EnterReadLock();
        try
        {
            // ToList copies the names, so the caller's list stays valid after the read lock is
            // released.
            return _adapters.Select(e => e.Adapter.Name).ToList();
        }
        finally { _lock.ExitReadLock(); }
    }

    /// 获取所有已注册适配器的统计信息。
    public IReadOnlyList<AdapterStats> GetStats()
    {
        _lock.EnterReadLock();
        try
        {
            return _adapters.Select(e =>
            {
                long totalCalls = Interlocked.Read(ref e.TotalCalls);
                long totalLatency = Interlocked.Read(ref e.TotalLatencyUs);
                return new AdapterStats(
                    Name: e.Adapter.Name,
                    TotalCalls: totalCalls,
                    ErrorCount: Interlocked.Read(ref e.ErrorCount),
                    AvgLatencyMs: totalCalls > 0 ? (totalLatency / (double)totalCalls) / 1000.0 : 0);
            }).ToList();
        }
        finally { _lock.ExitReadLock(); }
    }

    /// 按优先级依次尝试所有注册适配器，返回第一个有能力处理该请求的结果。
    /// 如果所有适配器均返回 NotHandled 或 null，则返回 CapabilityResult.Unhandled()。
    public async Task<CapabilityResult> ExecuteAsync(
        CapabilityRequest request,
        StreamChunkCallback? onChunk,
        CancellationToken ct = default)
    {
        // 快照锁：在迭代前获取当前适配器列表的副本
        _lock.EnterReadLock();
        // The list is copied under the lock and the lock is released before any await, because the
        // await continuations below may resume on a different thread.
        AdapterEntry[] adapters;
        try { adapters = _adapters.ToArray(); }
        finally { _lock.ExitReadLock(); }

        if (adapters.Length == 0)
        {
            SpryLogger.Instance.Warn(Tag, "无已注册适配器，请求未被处理。");
            return CapabilityResult.Unhandled();
        }

        foreach (var entry in adapters)
        {
            // Checked before each adapter, so a cancellation between adapters throws out of this
            // method instead of returning Abort.
            ct.ThrowIfCancellationRequested();

            if (!entry.Adapter.CanHandle(request.Intent))
                continue;

            var sw = Stopwatch.StartNew();
            try
            {
                // Counted before execution, so calls that throw appear in both TotalCalls and
                // ErrorCount. Their latency is not added, but they still enter the average's
                // divisor.
                Interlocked.Increment(ref entry.TotalCalls);

                var result = await entry.Adapter.ExecuteAsync(request, onChunk, ct)
                    .ConfigureAwait(false);

                sw.Stop();
                // Converts elapsed time to microseconds, for example 12.345 ms becomes 12345.
                Interlocked.Add(ref entry.TotalLatencyUs, (long)(sw.Elapsed.TotalMilliseconds * 1000.0));

                SpryLogger.Instance.Debug(Tag,
                    $"适配器 [{entry.Adapter.Name}] → {result.Type} ({sw.ElapsedMilliseconds} ms)");

                // A NotHandled result falls through to the next adapter, with its call and latency
                // already recorded.
                if (result.Type != CapabilityResultType.NotHandled)
                    return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as an error for this adapter and ends the chain with Abort.
                Interlocked.Increment(ref entry.ErrorCount);
                return CapabilityResult.Abort();
            }
            catch (Exception ex)
            {
                sw.Stop();
                // After an exception the loop continues, so a lower-priority adapter can still
                // answer when a higher one throws.
                Interlocked.Increment(ref entry.ErrorCount);
                SpryLogger.Instance.Error(Tag,
                    $"适配器 [{entry.Adapter.Name}] 执行异常", ex);
            }
        }

        // Reached when no adapter accepted the intent, every accepting adapter returned
        // NotHandled, or every one threw.
        return CapabilityResult.Unhandled();
    }

    /// <summary>
    /// The _disposed flag makes repeat calls no-ops. The lock is disposed after the list is
    /// cleared, so any later call that enters the lock throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _lock.EnterWriteLock();
        try
        {
            _adapters.Clear();
        }
        finally
        {
            _lock.ExitWriteLock();
            _lock.Dispose();
        }
    }

    private bool _disposed;
}
