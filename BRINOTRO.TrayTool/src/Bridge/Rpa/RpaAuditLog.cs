/*
 * Keeps a bounded in-memory audit trail of automation actions and formats each entry as a display
 * line. Record appends to a shared static queue and trims it to MaxEntries. It then raises
 * EntryAdded and completes any waiter that WaitForActionAsync registered under the same
 * "Category/Action" key. Reads take a snapshot array of the queue and return the newest entries
 * first. GetStats derives per-layer counts, success rates and a median duration from one such
 * snapshot.
 */
using System.Collections.Concurrent;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

/// <summary>RPA 操作审计日志条目</summary>
public sealed record RpaAuditEntry(
    DateTime Timestamp,          // 操作时间
    string Category,             // "rpa" / "fetch" / "shell" / "file" / "cron" / "http" / "local"
    string Action,               // 具体操作名: "click", "type_text", "tool_search", "cron_heartbeat"
    string Result,               // "success" / "failure" / "triggered" / "fallback" / "skip"
    long DurationMs,             // 耗时（毫秒），-1 表示未记录
    string? Detail,              // 补充信息（URL / 错误描述 / 层级名）
    string? Layer)               // 执行层级: "l1" / "l2" / "fox" / "http" / "bridge" / null
{
    /// <summary>创建操作审计条目</summary>
    public static RpaAuditEntry ForAction(string category, string action, string result,
        long durationMs = -1, string? detail = null, string? layer = null)
        => new(DateTime.Now, category, action, result, durationMs, detail, layer);

    /// <summary>创建快捷键触发条目</summary>
    public static RpaAuditEntry ForHotkey(string keyName, string actionType)
        => new(DateTime.Now, "hotkey", keyName, "triggered", -1, actionType, null);

    /// <summary>创建 Fox 工具调用条目</summary>
    public static RpaAuditEntry ForFox(string toolName, bool success, long ms, string? url = null)
        => new(DateTime.Now, "fetch", toolName, success ? "success" : "failure", ms, url, "fox");

    /// <summary>创建层级回退条目</summary>
    public static RpaAuditEntry ForFallback(string fromLayer, string toLayer, string? reason = null)
        => new(DateTime.Now, "fallback", $"{fromLayer}→{toLayer}", "fallback", -1, reason, fromLayer);

    /// <summary>创建心跳任务条目</summary>
    public static RpaAuditEntry ForCron(string taskName, bool success, long ms, int itemCount = 0)
        => new(DateTime.Now, "cron", taskName, success ? "success" : "failure", ms, $"items={itemCount}", null);

    /// <summary>格式化为单行摘要</summary>
    public string ToDisplayLine()
    {
        // Only the time of day is shown; the date is dropped.
        var time = Timestamp.ToString("HH:mm:ss");
        // Results outside the known set fall back to the same dot used for "skip".
        var status = Result switch
        {
            "success" => "✓",
            "failure" => "✗",
            "fallback" => "→",
            "skip" => "·",
            "triggered" => "⚡",
            _ => "·"
        };
        // A DurationMs of -1 means no duration was recorded, so it is left out; 120 becomes "
        // 120ms".
        var duration = DurationMs >= 0 ? $"  {DurationMs}ms" : "";
        var layer = Layer != null ? $"  [{Layer}]" : "";
        // Details longer than 50 characters are cut to their first 50 plus "…", which keeps the
        // summary on one line.
        var detail = Detail != null ? $"  {(Detail.Length > 50 ? Detail[..50] + "…" : Detail)}" : "";
        // Order is time, status, category/action, then optional layer, duration and detail, e.g.
        // "[14:03:07] ✓ fetch/tool_search  [fox]  850ms".
        return $"[{time}] {status} {Category}/{Action}{layer}{duration}{detail}";
    }
}

/// <summary>RPA 操作审计日志 — 记录所有操作尝试/结果/耗时/层级回退历史</summary>
public static class RpaAuditLog
{
    /// <summary>最大条目数</summary>
    public const int MaxEntries = 200;

    /// <summary>
    /// Oldest entries sit at the head, so trimming dequeues from the front.
    /// </summary>
    private static readonly ConcurrentQueue<RpaAuditEntry> _entries = new();
    /// <summary>
    /// Holds one completion source per "Category/Action" key, shared by every caller waiting on
    /// that key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<RpaAuditEntry?>> _waiters = new();

    /// <summary>当条目被添加时触发</summary>
    public static event EventHandler<RpaAuditEntry>? EntryAdded;

    /// <summary>记录单条审计条目</summary>
    public static void Record(RpaAuditEntry entry)
    {
        _entries.Enqueue(entry);
        // Drops the oldest entries until at most MaxEntries remain, so the 201st Record evicts the
        // first entry.
        while (_entries.Count > MaxEntries)
            _entries.TryDequeue(out _);

        // 通知订阅者
        EntryAdded?.Invoke(null, entry);

        // 按键名检查匹配的等待者
        var key = $"{entry.Category}/{entry.Action}";
        // Matching uses only Category and Action, not Result. Removing the key means a later wait
        // starts with a fresh source.
        if (_waiters.TryRemove(key, out var tcs))
            tcs.TrySetResult(entry);
    }

    /// <summary>批量记录</summary>
    public static void RecordBatch(IEnumerable<RpaAuditEntry> entries)
    {
        // Each entry goes through Record, so trimming, the event and waiter completion apply to
        // every entry.
        foreach (var e in entries)
            Record(e);
    }

    /// <summary>获取最近 N 条（最新的在前）</summary>
    public static IReadOnlyList<RpaAuditEntry> GetRecentLogs(int count = 20)
    {
        // The snapshot is reversed so the newest entries come first. A count above the queue size
        // returns everything.
        return _entries.ToArray().Reverse().Take(count).ToList().AsReadOnly();
    }

    /// <summary>按 Category 过滤</summary>
    public static IReadOnlyList<RpaAuditEntry> GetByCategory(string category, int count = 20)
    {
        // Filtering happens before Take, so count limits the matching entries only.
        return _entries.ToArray().Where(e => e.Category == category).Reverse().Take(count).ToList().AsReadOnly();
    }

    /// <summary>清空所有条目</summary>
    public static void Clear()
    {
        // Only the entries are drained; pending waiters stay registered.
        while (_entries.TryDequeue(out _)) { }
        Logger.Info("[RpaAuditLog] 审计日志已清空");
    }

    /// <summary>创建等待事件的 Task，当下一条匹配类型的审计条目被记录时返回</summary>
    public static async Task<RpaAuditEntry?> WaitForActionAsync(string category, string action,
        TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var key = $"{category}/{action}";
        // Asynchronous continuations keep awaiting code from running inline inside Record.
        var tcs = _waiters.GetOrAdd(key, _ => new TaskCompletionSource<RpaAuditEntry?>(TaskCreationOptions.RunContinuationsAsynchronously));
        // Waits default to 30 seconds.
        var effectiveTimeout = timeout ?? TimeSpan.FromSeconds(30);

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linkedCts.CancelAfter(effectiveTimeout);
        // On timeout or caller cancellation, the key is removed and the wait completes with null.
        // This also ends any other caller sharing that key.
        linkedCts.Token.Register(() =>
        {
            if (_waiters.TryRemove(key, out var waiter))
                waiter.TrySetResult(null);
        });

        try
        {
            return await tcs.Task.ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return null; // 超时
        }
    }

    /// <summary>返回统计摘要</summary>
    public static RpaAuditStats GetStats()
    {
        var arr = _entries.ToArray();
        var l1 = arr.Where(e => e.Layer == "l1").ToArray();
        var l2 = arr.Where(e => e.Layer == "l2").ToArray();
        var fox = arr.Where(e => e.Layer == "fox").ToArray();
        // Fallbacks are counted by Result, whatever the layer.
        var fallback = arr.Where(e => e.Result == "fallback").ToArray();

        var (l1Total, _, l1Rate) = CalcLayerStats(l1);
        var (l2Total, _, l2Rate) = CalcLayerStats(l2);
        var (foxTotal, _, foxRate) = CalcLayerStats(fox);

        // 耗时中位数
        var durationEntries = arr.Where(e => e.DurationMs >= 0).Select(e => e.DurationMs).OrderBy(x => x).ToArray();
        // For an even count this takes the upper middle: [10,20,30,40] gives index 2, which is 30.
        var medianDuration = durationEntries.Length > 0
            ? durationEntries[durationEntries.Length / 2]
            : -1;

        // The last field is the total number of entries in the snapshot.
        return new RpaAuditStats(
            l1Total, l1Rate,
            l2Total, l2Rate,
            foxTotal, foxRate,
            fallback.Length,
            medianDuration,
            arr.Length);
    }

    internal static (int total, int success, double rate) CalcLayerStats(RpaAuditEntry[] arr)
    {
        var total = arr.Length;
        var success = arr.Count(e => e.Result == "success");
        // Only "success" counts; 3 of 4 gives 0.75, and an empty layer gives -1.
        var rate = total > 0 ? (double)success / total : -1;
        return (total, success, rate);
    }
}
