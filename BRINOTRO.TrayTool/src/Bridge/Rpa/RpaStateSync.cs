/*
 * Process-wide singleton that keeps AppState in step with RPA subsystems. StartAsync creates a
 * linked cancellation source and a 5-second PeriodicTimer, runs the polling loop on the thread
 * pool and fires one immediate refresh. Each tick rebuilds the cron summary from WebCronScheduler,
 * writing up to five active tasks and the total active count into AppState. StopAsync cancels the
 * loop, waits up to two seconds, disposes the timer and source, and clears the fields so
 * StartAsync can run again. DisposeAsync sets the disposed flag first, which blocks any later
 * start. The McpFox and WebCompanion methods are static one-shot writes to AppState that callers
 * invoke after their own operations.
 */
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Bridge.Rpa.McpFox;
using BRINOTRO.TrayTool.Bridge.Web;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

/// <summary>
/// RPA 状态同步协调器。
///
/// 职责：
///   - Cron 任务状态 → AppState.ActiveCronTasks（5s 轮询，实时反映任务执行状态）
///   - McpFoxBridge 连接状态 → AppState.McpFoxAvailable + AppState.McpFoxVersion
///   - WebAutomation 状态 → AppState.WebCompanionEnabled
///   - CronScheduler 状态 → AppState.TotalCronTaskCount
///
/// 设计原则：
///   - 轻量：唯一的 Cron 轮询器
///   - 故障隔离：Cron 刷新内部异常只记录日志，不向外抛出
/// </summary>
public sealed class RpaStateSync : IAsyncDisposable
{
    // ── 单例 ──────────────────────────────────────────────────

    private static readonly Lazy<RpaStateSync> _lazy = new(() => new RpaStateSync());
    /// <summary>
    /// Lazy in its default mode builds the instance once, even when the first accesses are
    /// concurrent.
    /// </summary>
    public static RpaStateSync Instance => _lazy.Value;

    private RpaStateSync() { }

    // ── 配置常量 ──────────────────────────────────────────────

    /// <summary>Cron 任务状态轮询间隔（秒）</summary>
    public const int CronRefreshIntervalSec = 5;

    /// <summary>仅显示最新 N 条 Cron 任务（避免 AppState 对象列表过大）</summary>
    public const int MaxCronSummaryItems = 5;

    // ── 运行时状态 ────────────────────────────────────────────

    private PeriodicTimer? _cronTimer;
    private CancellationTokenSource? _cts;
    private Task? _cronLoop;
    private bool _disposed;
    /// <summary>
    /// Set by StartAsync and cleared by StopAsync, and it is what makes both calls return early on
    /// repeat.
    /// </summary>
    private volatile bool _started;

    /// <summary>
    /// True only while a loop task exists and has not finished. StopAsync nulls the task, so this
    /// reads false afterwards.
    /// </summary>
    public bool IsRunning => _cronLoop is not null && !_cronLoop.IsCompleted;

    // ── 生命周期 ──────────────────────────────────────────────

    /// <summary>
    /// 启动定时同步（幂等，重复调用不生效）。
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
    {
        // Once disposed, starting does nothing, and a second start while running is ignored.
        if (_disposed || _started) return Task.CompletedTask;

        _started = true;
        // Linking means the caller's ct can also cancel the loop, in addition to StopAsync.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cronTimer = new PeriodicTimer(TimeSpan.FromSeconds(CronRefreshIntervalSec));

        // The loop reads _cronTimer once when it starts, so the timer must be assigned before this
        // line. The immediate refresh below uses CancellationToken.None, so it does not depend on
        // the linked source.
        _cronLoop = Task.Run(() => CronRefreshLoopAsync(_cts.Token), _cts.Token);

        // 立即做一次初始刷新
        _ = RefreshCronSummaryAsync(CancellationToken.None)
            .ContinueWith(t =>
            {
                if (t.IsFaulted)
                    RpaLogger.Warn(RpaLogTag.Cron, "初始 Cron 摘要刷新失败: " + t.Exception?.InnerException?.Message);
            }, TaskContinuationOptions.OnlyOnFaulted);

        Logger.Info($"[RpaStateSync] 已启动：Cron 刷新间隔={CronRefreshIntervalSec}s maxItems={MaxCronSummaryItems}", nameof(StartAsync));
        return Task.CompletedTask;
    }

    /// <summary>
    /// 停止定时同步（幂等，重复调用不生效）。
    /// </summary>
    public async Task StopAsync()
    {
        // Returns at once when the loop was never started or has already been stopped.
        if (!_started) return;

        _cts?.Cancel();
        if (_cronLoop is not null)
        {
            // Waits at most 2 s for the loop. On timeout WaitAsync throws TimeoutException, the
            // general catch logs it, and teardown continues anyway.
            try { await _cronLoop.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (OperationCanceledException) { /* expected */ }
            catch (Exception ex) { Logger.Warning("[RpaStateSync] 停止等待异常: " + ex.Message, nameof(StopAsync)); }
        }

        // Resetting every field lets a later StartAsync build a fresh timer, source and loop.
        _cronTimer?.Dispose();
        _cronTimer = null;
        _cts?.Dispose();
        _cts = null;
        _cronLoop = null;
        _started = false;

        Logger.Info("[RpaStateSync] 已停止", nameof(StopAsync));
    }

    /// <summary>
    /// 外部主动触发一次 Cron 状态刷新（用于 RPA 操作后立即反馈）。
    /// </summary>
    public Task RefreshCronNowAsync(CancellationToken ct = default)
        => RefreshCronSummaryAsync(ct);

    /// <summary>
    /// 刷新 McpFox 连接状态（供外部 RPA 操作后调用）。
    /// </summary>
    public static void RefreshMcpFoxStatus()
    {
        try
        {
            var client = McpFoxBridgeClient.Instance;
            // A null FoxVersion is stored as an empty string. Any exception from the client is
            // logged as a warning and never reaches the caller.
            AppState.Instance.McpFoxAvailable = client.IsAvailable;
            AppState.Instance.McpFoxVersion = client.FoxVersion ?? string.Empty;
            RpaLogger.Debug(RpaLogTag.McpFox, $"McpFOX 状态同步: available={client.IsAvailable} v={client.FoxVersion}");
        }
        catch (Exception ex)
        {
            RpaLogger.Warn(RpaLogTag.McpFox, "RefreshMcpFoxStatus 失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 标记 WebCompanion 已激活。
    /// </summary>
    public static void MarkWebCompanionEnabled()
    {
        AppState.Instance.WebCompanionEnabled = true;
        Logger.Info("[RpaStateSync] WebCompanionEnabled = true 已写入 AppState", nameof(MarkWebCompanionEnabled));
    }

    /// <summary>
    /// 标记 WebCompanion 已停用（软停用）。
    /// </summary>
    public static void MarkWebCompanionDisabled()
    {
        AppState.Instance.WebCompanionEnabled = false;
        Logger.Info("[RpaStateSync] WebCompanionEnabled = false 已写入 AppState（软停用）", nameof(MarkWebCompanionDisabled));
    }

    // ── 内部 Cron 任务状态 Loop ───────────────────────────────

    private async Task CronRefreshLoopAsync(CancellationToken ct)
    {
        // Keeps a local copy because StopAsync nulls the field while this loop may still run.
        // Disposing that timer makes WaitForNextTickAsync return false, which ends the loop.
        var t = _cronTimer;
        while (!ct.IsCancellationRequested && t is not null && !_disposed)
        {
            try
            {
                var hasNext = await t.WaitForNextTickAsync(ct);
                if (!hasNext) break;
                if (_disposed) break;
                // Refreshes only after a tick, so the first looped refresh comes 5 s after start;
                // StartAsync covers time zero separately.
                await RefreshCronSummaryAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException)
            {
                RpaLogger.Debug(RpaLogTag.Cron, "Cron 刷新循环：计时器已释放，退出");
                break;
            }
            catch (Exception ex)
            {
                // 后台任务异常记录日志，刷新失败不中断循环
                RpaLogger.Warn(RpaLogTag.Cron, "CronRefreshLoop 异常（将继续重试）: " + ex.GetType().Name + ": " + ex.Message);
                // Pauses 1 s after each unexpected error. A cancellation during the pause ends the
                // loop.
                try { await Task.Delay(1000, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        RpaLogger.Debug(RpaLogTag.Cron, "CronRefreshLoopAsync 退出");
    }

    private static async Task RefreshCronSummaryAsync(CancellationToken ct)
    {
        try
        {
            var scheduler = WebCronScheduler.Instance;
            // Before the scheduler is initialised, AppState gets an empty list and a zero count
            // instead of keeping earlier values.
            if (!scheduler.IsInitialized)
            {
                AppState.Instance.ActiveCronTasks = Array.Empty<RpaCronTaskSummary>();
                AppState.Instance.TotalCronTaskCount = 0;
                return;
            }

            var allTasks = scheduler.GetAllTasks();
            // Only Running and Scheduled tasks count as active. They are ordered by next run, and
            // tasks without a date sort last because of DateTime.MaxValue.
            var active = allTasks
                .Where(t => t.Status is Bridge.Web.CronTaskStatus.Running
                                      or Bridge.Web.CronTaskStatus.Scheduled)
                .OrderBy(t => t.NextRunAt ?? DateTime.MaxValue)
                .ToList();

            // At most five summaries are shown, but TotalCronTaskCount gets the full active count.
            // For example, 8 active tasks show 5 and report 8.
            var summaries = active
                .Take(MaxCronSummaryItems)
                .Select(t => new RpaCronTaskSummary(
                    TaskId: t.TaskId,
                    TaskName: t.Definition.TaskName,
                    TargetUrl: t.Definition.TargetUrl,
                    StatusText: BuildStatusText(t.Status),
                    IsActive: t.Status is Bridge.Web.CronTaskStatus.Running,
                    NextRunText: FormatNextRun(t.NextRunAt)))
                .ToList();

            AppState.Instance.ActiveCronTasks = summaries.AsReadOnly();
            AppState.Instance.TotalCronTaskCount = active.Count;
            RpaLogger.Debug(RpaLogTag.Cron,
                $"Cron 摘要已更新: total={active.Count} showing={summaries.Count}");
        }
        catch (Exception ex)
        {
            RpaLogger.Warn(RpaLogTag.Cron, "RefreshCronSummaryAsync 失败: " + ex.Message);
            await Task.CompletedTask;
        }
    }

    /// <summary>
    /// Maps each status to a display label, and any unlisted value shows "--".
    /// </summary>
    private static string BuildStatusText(Bridge.Web.CronTaskStatus status)
        => status switch
        {
            Bridge.Web.CronTaskStatus.Running => "▶ 运行中",
            Bridge.Web.CronTaskStatus.Scheduled => "● 活跃",
            Bridge.Web.CronTaskStatus.Paused => "⏸ 已暂停",
            Bridge.Web.CronTaskStatus.Suspended => "⚠ 已挂起",
            Bridge.Web.CronTaskStatus.Deleted => "— 已删除",
            _ => "--"
        };

    /// <summary>
    /// Converts the time to local before comparing it with DateTime.Now, and casting truncates the
    /// result. A time 90 s ahead gives "1分钟后", 59.9 minutes gives "59分钟后", 3 h gives "3小时后", 30 h
    /// gives a "MM-dd HH:mm" stamp, and a past time gives "即将执行".
    /// </summary>
    private static string FormatNextRun(DateTime? nextRunAt)
    {
        if (nextRunAt is null) return "--";
        var local = nextRunAt.Value.ToLocalTime();
        var diff = local - DateTime.Now;
        if (diff.TotalSeconds < 0) return "即将执行";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}分钟后";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}小时后";
        return local.ToString("MM-dd HH:mm");
    }

    // ── DisposeAsync ──────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // Sets the flag before stopping, so StartAsync and the loop's _disposed checks see it as
        // early as possible.
        if (_disposed) return;
        _disposed = true;
        await StopAsync();
        _cts?.Dispose();
    }
}
