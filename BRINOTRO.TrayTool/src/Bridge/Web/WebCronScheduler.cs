/*
 * Runs scheduled web-page checks: each task holds a URL, a cron expression and optional keywords,
 * lives in an in-memory dictionary, and is written through to a SQLite file on every change.
 * InitializeAsync opens the database, loads saved tasks and starts a heartbeat loop. On each tick
 * the loop picks the due Scheduled tasks and runs them through ExecuteTaskAsync, with at most two
 * running at once. A run fetches the page, skips work when the text hash or keywords say nothing
 * changed, then asks a chat client for a summary, archives the text, emits UI events and stores a
 * result row. Failures back off and retry, and a task is suspended after three failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Cronos;
using BRINOTRO.TrayTool.Bridge.Kernel;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.AI;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Web;

/// <summary>Cron 调度器：2 槽并行 + PeriodicTimer 心跳 + SQLite 持久化。</summary>
public sealed class WebCronScheduler : IAsyncDisposable
{
    /// <summary>
    /// One shared scheduler per process. Lazy's default thread-safe mode builds it exactly once on
    /// first access, and the private constructor keeps other code from making a second one.
    /// </summary>
    public static WebCronScheduler Instance => _lazy.Value;

    /// <summary>30 秒心跳。</summary>
    public const int HeartbeatDefaultSec = 30;
    /// <summary>
    /// Size of _executionSem. Heartbeat, baseline, manual and compensation runs all take a slot
    /// from it, so no more than two ExecuteTaskAsync calls overlap across all of these paths.
    /// </summary>
    private const int MaxConcurrency = 2;
    /// <summary>
    /// RetryCount at which a task is suspended. Worked trace: the first failure gives RetryCount 1
    /// and a retry in 1 minute, the second gives 2 and a retry in 2 minutes, and the third reaches
    /// 3 and suspends the task.
    /// </summary>
    private const int MaxRetryCount = 3;
    /// <summary>
    /// Result rows kept per task after each insert. BuildFallbackSummary also uses it as a
    /// character cap.
    /// </summary>
    private const int MaxResultHistory = 100;
    /// <summary>
    /// Applied as CommandTimeout to table creation, task upserts, the delete update and result
    /// inserts. The read queries and the prune delete do not set it.
    /// </summary>
    private const int DbTimeoutSec = 5;
    /// <summary>
    /// Only TickAsync enforces this limit, through a linked token. Baseline, manual and
    /// compensation runs go without it.
    /// </summary>
    private const int SingleTaskTimeoutSec = 300;

    private static readonly Lazy<WebCronScheduler> _lazy =
        new(static () => new WebCronScheduler());

    /// <summary>
    /// The single connection every database helper shares. It stays null until InitializeAsync and
    /// again after ResetForTestingAsync, and while it is null the helpers return early or return
    /// empty.
    /// </summary>
    private SqliteConnection? _conn;
    /// <summary>
    /// Keyed by TaskId, and the only source TickAsync reads when it looks for due work.
    /// RemoveTaskAsync leaves entries here marked Deleted, while DeleteTaskAsync takes them out.
    /// </summary>
    private readonly ConcurrentDictionary<string, CronTaskEntry> _tasks = new();
    /// <summary>
    /// Each run path waits on this before ExecuteTaskAsync and releases it in a finally, so a run
    /// that throws still frees its slot.
    /// </summary>
    private readonly SemaphoreSlim _executionSem = new(MaxConcurrency, MaxConcurrency);
    /// <summary>
    /// Serialises commands on the shared connection. Each helper holds it for its own statements
    /// only and never calls another locking helper while holding it, so waits are never nested.
    /// </summary>
    private readonly SemaphoreSlim _dbLock = new(1, 1);
    private readonly object _taskLock = new();
    private PeriodicTimer? _heartbeatTimer;
    private Task? _heartbeatLoop;
    /// <summary>
    /// Cancelled by DisposeAsync and ResetForTestingAsync, which stops the heartbeat loop and the
    /// tick runs linked to it. ResetForTestingAsync swaps in a fresh instance afterwards.
    /// </summary>
    private CancellationTokenSource _cts = new();
    private bool _initialized;
    private bool _disposed;
    /// <summary>
    /// Volatile so that a Suspend made on one thread is seen by the next tick, which runs on a
    /// thread-pool thread, without a lock.
    /// </summary>
    private volatile bool _suspended;
    /// <summary>
    /// These two flags are read only by RecoverTasksAsync, so they must be set before that call to
    /// have any effect.
    /// </summary>
    private bool _cronRecoverOnRestart = true;
    private bool _cronCompensateMissedRuns;

    private WebCronScheduler()
    {
    }

    /// <summary>是否已初始化（InitializeAsync 完成）。</summary>
    public bool IsInitialized => _initialized;

    /// <summary>软停用（Suspend）：保持已初始化状态，仅暂停心跳执行，不断开 DB 连接。
    /// 再次执行 Resume() 即可恢复执行。适用于不希望重建 SQLite 连接的场景。</summary>
    public bool IsSuspended => _suspended;

    /// <summary>软停用调度器（保持已初始化状态，仅暂停心跳执行）。</summary>
    public void Suspend()
    {
        // Repeated calls are no-ops and log nothing.
        if (_suspended)
        {
            return;
        }

        // Only TickAsync checks this flag. Baseline runs from AddTaskAsync, ExecuteTaskNowAsync
        // and compensation runs still execute while the scheduler is suspended.
        _suspended = true;
        Logger.Info("[WebCronScheduler] 调度已软停用（Suspend）", nameof(Suspend));
    }

    /// <summary>恢复调度器执行（必须已 Suspend 才有效）。</summary>
    public void Resume()
    {
        if (!_suspended)
        {
            return;
        }

        // A task whose NextRunAt passed during the suspension is due on the next tick and runs
        // once, not once for each occurrence it missed.
        _suspended = false;
        Logger.Info("[WebCronScheduler] 调度已恢复（Resume）", nameof(Resume));
    }

    // ═══════════════════════════════════════════════════════
    // 初始化
    // ═══════════════════════════════════════════════════════

    /// <summary>初始化 SQLite + 加载已有任务。</summary>
    public async Task InitializeAsync(string dbPath, int heartbeatSec = HeartbeatDefaultSec, CancellationToken ct = default)
    {
        // A second call returns at once, even if it passes a different path or interval.
        if (_initialized)
        {
            return;
        }

        // For a bare file name the directory is empty, so no folder is created and the path
        // resolves against the working directory.
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // ReadWriteCreate creates the file if it is missing, and Cache=Shared puts connections in
        // this process into SQLite's shared-cache mode.
        _conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadWriteCreate;Cache=Shared");
        // The steps after opening run in a fixed order (WAL, tables, load). On a new file the load
        // query needs the tables to exist first.
        await _conn.OpenAsync(ct);

        // WAL 模式
        await EnableWalAsync(ct);

        // 建表
        await EnsureTablesAsync(ct);

        // 加载已有任务
        await LoadPersistedTasksAsync(ct);

        // The count covers every row the load query returned, that is, each row not marked
        // 'deleted'.
        Logger.Info($"[WebCronScheduler] 已恢复 {_tasks.Count} 个持久化任务", nameof(InitializeAsync));

        // 启动心跳
        _heartbeatTimer = new PeriodicTimer(TimeSpan.FromSeconds(heartbeatSec));
        // The loop starts before _initialized is set, but PeriodicTimer's first tick arrives only
        // after one full interval.
        _heartbeatLoop = RunHeartbeatLoopAsync(_cts.Token);

        // AddTaskAsync, ExecuteTaskNowAsync, PauseAllAsync, DeleteTaskAsync and RecoverTasksAsync
        // all check this flag. RecoverTasksAsync therefore only works when called after this
        // method.
        _initialized = true;
        Logger.Info($"[WebCronScheduler] 初始化完成，心跳间隔 {heartbeatSec}s", nameof(InitializeAsync));
    }

    /// <summary>应用依赖层级通道配置（应在 InitializeAsync 前调用）。</summary>
    public void Configure(bool recoverOnRestart = true, bool compensateMissedRuns = false)
    {
        // The values are only stored here and are read later by RecoverTasksAsync.
        _cronRecoverOnRestart      = recoverOnRestart;
        _cronCompensateMissedRuns  = compensateMissedRuns;
        RpaLogger.Debug(RpaLogTag.Cron, $"Cron 配置更新: recover={recoverOnRestart} compensate={compensateMissedRuns}");
    }

    // ═══════════════════════════════════════════════════════
    // 进程重启恢复（可选）
    // ═══════════════════════════════════════════════════════

    /// <summary>
    /// 重建 SQLite 连接后调用一次：根据 cron 表达式重算下次执行时间，
    /// 使"关闭重开"后任务自动"接着"执行（而不是执行一次就停止）。
    /// 同时把上次异常中断留下的"运行中"标记回退为"已调度"。
    /// Configure(recoverOnRestart:false) 时整体跳过（例如测试环境）。
    /// </summary>
    public async Task RecoverTasksAsync(CancellationToken ct = default)
    {
        // With recovery turned off or before initialisation, nothing is changed and no event is
        // emitted.
        if (!_cronRecoverOnRestart || !_initialized)
        {
            return;
        }

        var recovered   = 0;
        var compensated = 0;
        var skipped     = 0;

        foreach (var entry in _tasks.Values)
        {
            // These tasks keep their stored NextRunAt and status and count only toward skipped.
            if (entry.Status is CronTaskStatus.Deleted or CronTaskStatus.Paused or CronTaskStatus.Suspended)
            {
                skipped++;
                continue; // 删除/暂停/连续失败挂起的不恢复
            }

            // 上次异常中断留下的"运行中"标记 → 回退为已调度
            if (entry.Status == CronTaskStatus.Running)
            {
                // The Running status is rewritten and saved first, so that the rescheduled entry
                // below is eligible for the heartbeat's Scheduled-only selection.
                entry.Status = CronTaskStatus.Scheduled;
                await SaveTaskAsync(entry, ct);
                RpaLogger.Warn(RpaLogTag.Cron, $"任务 {entry.Definition.TaskName} 崩溃恢复（Running→Scheduled）", entry.Definition.TargetUrl);
            }

            // An expression that no longer parses leaves the entry as it is, and it counts toward
            // none of the three totals.
            if (!TryParseCron(entry.Definition.CronExpression, out var cronExpr))
            {
                continue;
            }

            // The next occurrence is computed from the current time, so it is always in the
            // future. The overdue check below uses the stored next run from before this
            // recomputation.
            var nowUtc          = DateTime.UtcNow;
            // Captured before the overwrite on the next line, because the overdue test needs the
            // old value.
            var storedNextRunAt = entry.NextRunAt;
            entry.NextRunAt     = cronExpr!.GetNextOccurrence(nowUtc, TimeZoneInfo.Utc);

            // 缺执行检测：上次执行 + 当前为过去（守护进程重启期间错过了一次）
            if (_cronCompensateMissedRuns && entry.LastRunAt != null && storedNextRunAt != null
                && storedNextRunAt.Value < nowUtc)
            {
                // Worked example: a stored next run of 08:00 UTC and a current time of 09:30 UTC
                // give 90.0 minutes overdue. Exactly one compensating run is queued however many
                // occurrences were missed, and none is queued if LastRunAt is null.
                var overdueMinutes = (nowUtc - storedNextRunAt.Value).TotalMinutes;
                RpaLogger.Info(RpaLogTag.Rpa, $"任务 {entry.Definition.TaskName} 补偿执行（已过期 {overdueMinutes:F1} 分钟）", entry.Definition.TargetUrl);
                // Fire-and-forget: recovery does not wait for this run. It takes an execution
                // slot, uses CancellationToken.None and has no 300-second limit. NextRunAt has
                // already moved into the future, so the heartbeat will not select the same
                // occurrence.
                _ = Task.Run(async () =>
                {
                    await _executionSem.WaitAsync(CancellationToken.None);
                    try { await ExecuteTaskAsync(entry, false, CancellationToken.None); }
                    finally { _executionSem.Release(); }
                }, CancellationToken.None);
                compensated++;
            }

            // Persists the recomputed NextRunAt. Every entry that reaches this point counts as
            // recovered, compensated ones included.
            await SaveTaskAsync(entry, ct);
            recovered++;
        }

        RpaLogger.Info(RpaLogTag.Cron, $"任务恢复完成：recovered={recovered} compensated={compensated} skipped={skipped}");

        // The commentary text depends only on whether recovered is greater than zero.
        AgentEventEmitter.Instance.Emit("web_cron_recovered", new
        {
            recovered,
            compensated,
            skipped,
            oc_commentary = recovered > 0
                ? $"帮你恢复了 {recovered} 个定时任务，继续运行！"
                : "所有定时任务状态正常，不需要恢复。",
        });
    }

    // ═══════════════════════════════════════════════════════
    // CRUD
    // ═══════════════════════════════════════════════════════

    /// <summary>注册新的抓取+摘要任务，返回 task_id。调度器未初始化时跳过（保护 EnableWebCompanion=false 场景）。
    /// runBaselineNow=true（默认，UI/手动创建）时立即执行一次基线摘要；
    /// 取证/自查路径传 false —— 只入库登记，绝不触发抓取执行。</summary>
    public async Task<string> AddTaskAsync(CronTaskDefinition def, CancellationToken ct = default, bool runBaselineNow = true)
    {
        // Returns an empty string instead of throwing, so callers must check for string.Empty to
        // learn that nothing was registered.
        if (!_initialized)
        {
            // 不抛异常也不空转：记录原因并返回空字符串，让调用方知道任务未注册成功
            // 这条日志是"EnableWebCompanion=false → Cron 悄悄跳过"的主因诊断点
            Logger.Warning("[WebCronScheduler] AddTaskAsync：调度器尚未初始化（EnableWebCompanion=false?），任务未添加。" +
                           "请在设置中开启 Web Companion 后重试。", nameof(AddTaskAsync));
            return string.Empty;
        }

        // Both validations run before anything is stored, so a rejected definition leaves nothing
        // in memory or in the database.
        if (string.IsNullOrWhiteSpace(def.TargetUrl))
        {
            throw new ArgumentException("TargetUrl 不能为空", nameof(def));
        }

        if (!TryParseCron(def.CronExpression, out var cronExpr))
        {
            throw new ArgumentException($"无效的 Cron 表达式: {def.CronExpression}", nameof(def));
        }

        // The first run is the next cron occurrence after now, taken in UTC. For example, "0 8 * *
        // *" created at 09:00 UTC first runs at 08:00 UTC the next day. TaskId and CreatedAt are
        // not assigned here.
        var entry = new CronTaskEntry
        {
            Definition = def,
            Status     = CronTaskStatus.Scheduled,
            NextRunAt  = cronExpr!.GetNextOccurrence(DateTime.UtcNow, TimeZoneInfo.Utc),
        };

        // The entry goes into memory before the database write. If SaveTaskAsync throws, the entry
        // stays in _tasks as Scheduled.
        _tasks[entry.TaskId] = entry;
        await SaveTaskAsync(entry, ct);

        Logger.Info($"[WebCronScheduler] 任务已创建: {entry.TaskId} ({def.TaskName}) " +
                    $"NextRun={entry.NextRunAt:yyyy-MM-dd HH:mm} UTC", nameof(AddTaskAsync));

        // 发事件：UI 仪表盘显示
        AgentEventEmitter.Instance.Emit("web_cron_created", new
        {
            task_id   = entry.TaskId,
            task_name = def.TaskName,
            target_url = def.TargetUrl,
            next_run   = entry.NextRunAt?.ToString("o") ?? "",
            oc_commentary = $"好，我会每次按计划帮你查看 {ExtractDomain(def.TargetUrl)}。",
        });

        // 立即执行一次基线（create 路径）：让用户看到第一次摘要
        // （后续周期由心跳循环处理）
        // 取证/自查（runBaselineNow=false）跳过：登记即返回，绝不抓取。
        if (runBaselineNow)
        {
            // Not awaited, so the id is returned while this run waits for a slot. As a baseline it
            // skips the hash check, the keyword gate and the report event, but it still saves a
            // result with a content hash, which the first scheduled run then compares against.
            _ = Task.Run(async () =>
            {
                await _executionSem.WaitAsync(CancellationToken.None);
                try   { await ExecuteTaskAsync(entry, isBaseline: true, CancellationToken.None); }
                finally { _executionSem.Release(); }
            }, CancellationToken.None);
        }

        return entry.TaskId;
    }

    // ── 立即执行任务 ──────────────────────────────────────
    /// <summary>立即执行指定任务（绕过 cron 心跳，立即进入执行流程）。</summary>
    public async Task<bool> ExecuteTaskNowAsync(string taskId, CancellationToken ct = default)
    {
        if (!_initialized)
        {
            RpaLogger.Warn(RpaLogTag.Cron, $"ExecuteTaskNowAsync: 调度器未初始化，跳过 taskId={taskId}");
            return false;
        }

        if (!_tasks.TryGetValue(taskId, out var entry))
        {
            RpaLogger.Warn(RpaLogTag.Cron, $"ExecuteTaskNowAsync: 任务不存在 taskId={taskId}");
            return false;
        }

        // Suspended tasks may run here. A successful run sends them through UpdateNextRunAsync,
        // which sets them back to Scheduled with RetryCount 0.
        if (entry.Status is CronTaskStatus.Paused or CronTaskStatus.Deleted)
        {
            RpaLogger.Warn(RpaLogTag.Cron, $"ExecuteTaskNowAsync: 任务状态不可执行 taskId={taskId} status={entry.Status}");
            return false;
        }

        RpaLogger.Info(RpaLogTag.Cron, $"ExecuteTaskNowAsync: 立即执行 {entry.Definition.TaskName}", entry.Definition.TargetUrl);

        // This wait sits outside the try, so cancellation while waiting for a slot throws out of
        // the method instead of returning false.
        await _executionSem.WaitAsync(ct);
        try
        {
            // Returns true whenever ExecuteTaskAsync returns, even when the fetch failed and a
            // failed result was recorded. Cancellation from the run is caught below and turned
            // into false.
            await ExecuteTaskAsync(entry, false, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.Cron, $"ExecuteTaskNowAsync: 执行异常 taskId={taskId}", ex);
            return false;
        }
        finally
        {
            _executionSem.Release();
        }
    }

    /// <summary>获取所有任务（同步，只读快照）。</summary>
    public IReadOnlyList<CronTaskEntry> GetAllTasks() =>
        _tasks.Values
            .Where(t => t.Status != CronTaskStatus.Deleted)
            .OrderBy(t => t.NextRunAt ?? DateTime.MaxValue)
            .ToList()
            .AsReadOnly();

    /// <summary>暂停任务。</summary>
    public async Task<bool> PauseTaskAsync(string taskId, CancellationToken ct = default)
    {
        // No initialisation check here; without a connection only the in-memory status changes.
        // ExecuteTaskAsync's finally only reverts Running, so pausing a task mid-run sticks.
        if (!_tasks.TryGetValue(taskId, out var entry))
        {
            return false;
        }

        entry.Status = CronTaskStatus.Paused;
        await SaveTaskAsync(entry, ct);
        Logger.Info($"[WebCronScheduler] 任务已暂停: {taskId}", nameof(PauseTaskAsync));
        return true;
    }

    /// <summary>一键暂停全部活跃任务（Scheduled/Running → Paused）。返回实际暂停的数量。</summary>
    public async Task<int> PauseAllAsync(CancellationToken ct = default)
    {
        if (!_initialized)
        {
            return 0;
        }

        // The list is built before the loop, so status changes made inside the loop do not affect
        // the enumeration. Suspended tasks are neither paused nor counted.
        var targets = _tasks
            .Values
            .Where(e => e.Status is CronTaskStatus.Scheduled or CronTaskStatus.Running)
            .ToList();

        foreach (var entry in targets)
        {
            entry.Status = CronTaskStatus.Paused;
            await SaveTaskAsync(entry, ct);
        }

        Logger.Info($"[WebCronScheduler] 全部暂停：{targets.Count} 个任务", nameof(PauseAllAsync));
        return targets.Count;
    }

    /// <summary>删除任务。</summary>
    public async Task<bool> DeleteTaskAsync(string taskId, CancellationToken ct = default)
    {
        if (!_initialized)
        {
            RpaLogger.Warn(RpaLogTag.Cron, $"DeleteTaskAsync: 调度器未初始化 taskId={taskId}");
            return false;
        }

        // Removed from memory first, so TickAsync and every lookup stop seeing the task at once.
        // Unlike RemoveTaskAsync, even GetAllTasksAsync(includeDeleted: true) will no longer list
        // it.
        if (!_tasks.TryRemove(taskId, out var entry))
        {
            RpaLogger.Warn(RpaLogTag.Cron, $"DeleteTaskAsync: 任务不存在 taskId={taskId}");
            return false;
        }

        // Marks the object itself, so a run that still holds this reference and has not started
        // yet returns at ExecuteTaskAsync's first check.
        entry.Status = CronTaskStatus.Deleted;

        await _dbLock.WaitAsync(ct);
        try
        {
            using var cmd = _conn!.CreateCommand();
            // Only the status column changes; the row and its results stay in the database.
            cmd.CommandText = "UPDATE web_cron_tasks SET status='Deleted' WHERE task_id=$tid;";
            cmd.Parameters.AddWithValue("$tid", taskId);
            cmd.CommandTimeout = DbTimeoutSec;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally { _dbLock.Release(); }

        RpaLogger.Info(RpaLogTag.Cron, $"任务已删除: {entry.Definition.TaskName}", entry.Definition.TargetUrl);
        AgentEventEmitter.Instance.Emit("web_cron_deleted", new { task_id = taskId, task_name = entry.Definition.TaskName });
        return true;
    }

    /// <summary>恢复已暂停/失败的任务。</summary>
    public async Task<bool> ResumeTaskAsync(string taskId, CancellationToken ct = default)
    {
        if (!_tasks.TryGetValue(taskId, out var entry))
        {
            return false;
        }

        // Only Paused or Suspended tasks can be resumed. Scheduled, Running and Deleted tasks
        // return false.
        if (entry.Status != CronTaskStatus.Paused && entry.Status != CronTaskStatus.Suspended)
        {
            return false;
        }

        if (!TryParseCron(entry.Definition.CronExpression, out var cronExpr))
        {
            return false;
        }

        // Resetting RetryCount gives a resumed Suspended task three fresh attempts. The next run
        // is computed from now, so occurrences missed during the pause are not run.
        entry.Status      = CronTaskStatus.Scheduled;
        entry.RetryCount  = 0;
        entry.NextRunAt   = cronExpr!.GetNextOccurrence(DateTime.UtcNow, TimeZoneInfo.Utc);
        await SaveTaskAsync(entry, ct);
        Logger.Info($"[WebCronScheduler] 任务已恢复: {taskId}", nameof(ResumeTaskAsync));
        return true;
    }

    /// <summary>删除任务。</summary>
    public async Task<bool> RemoveTaskAsync(string taskId, CancellationToken ct = default)
    {
        // Soft delete: the entry stays in _tasks marked Deleted, the heartbeat ignores it because
        // only Scheduled tasks are due, and includeDeleted listings still return it.
        if (!_tasks.TryGetValue(taskId, out var entry))
        {
            return false;
        }

        entry.Status = CronTaskStatus.Deleted;
        await SaveTaskAsync(entry, ct);
        Logger.Info($"[WebCronScheduler] 任务已删除: {taskId}", nameof(RemoveTaskAsync));
        return true;
    }

    /// <summary>获取所有任务列表。</summary>
    public Task<List<CronTaskEntry>> GetAllTasksAsync(bool includeDeleted = false, CancellationToken ct = default)
    {
        // The snapshot is built synchronously and wrapped in a completed task. It is ordered
        // oldest-created first, unlike GetAllTasks, which orders by next run with null last.
        return Task.FromResult(
            _tasks.Values
                .Where(e => includeDeleted || e.Status != CronTaskStatus.Deleted)
                .OrderBy(e => e.CreatedAt)
                .ToList());
    }

    /// <summary>获取某任务的最近执行结果。</summary>
    public async Task<List<CronTaskResult>> GetTaskHistoryAsync(
        string taskId, int limit = 20, CancellationToken ct = default)
    {
        // Before initialisation this returns an empty list instead of throwing.
        if (_conn == null)
        {
            return new List<CronTaskResult>();
        }

        var results = new List<CronTaskResult>();

        await _dbLock.WaitAsync(ct);
        try
        {
            using var cmd = _conn.CreateCommand();
            // Newest first, capped by the bound limit. The filter and sort match the
            // idx_cron_result_task index on (task_id, executed_at DESC).
            cmd.CommandText = """
                SELECT result_id, task_id, success, item_count,
                       summary_json, error_message, duration_ms, executed_at
                FROM web_cron_results
                WHERE task_id = $tid
                ORDER BY executed_at DESC
                LIMIT $lim
                """;
            cmd.Parameters.AddWithValue("$tid", taskId);
            cmd.Parameters.AddWithValue("$lim", limit);

            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // content_hash is not selected, so history rows come back without a ContentHash.
                // success is stored as 1 or 0.
                results.Add(new CronTaskResult
                {
                    ResultId     = reader.GetString(0),
                    TaskId       = reader.GetString(1),
                    Success      = reader.GetInt32(2) == 1,
                    ItemCount    = reader.GetInt32(3),
                    SummaryJson  = reader.IsDBNull(4) ? null : reader.GetString(4),
                    ErrorMessage = reader.IsDBNull(5) ? null : reader.GetString(5),
                    DurationMs   = reader.GetInt64(6),
                    ExecutedAt   = DateTime.Parse(reader.GetString(7)),
                });
            }
        }
        finally { _dbLock.Release(); }

        return results;
    }

    // ═══════════════════════════════════════════════════════
    // 心跳循环
    // ═══════════════════════════════════════════════════════

    private async Task RunHeartbeatLoopAsync(CancellationToken ct)
    {
        // Only possible if the loop starts before the timer exists; InitializeAsync creates the
        // timer first.
        if (_heartbeatTimer == null)
        {
            return;
        }

        Logger.Info("[WebCronScheduler] 心跳循环已启动", nameof(RunHeartbeatLoopAsync));

        try
        {
            // The heartbeat runs until the token is cancelled or disposal is seen. Other
            // exceptions from a tick are logged and the loop waits for the next tick.
            while (await _heartbeatTimer.WaitForNextTickAsync(ct))
            {
                // Checked after each wake-up, so a tick that lands during disposal starts no new
                // runs.
                if (_disposed)
                {
                    break;
                }

                try
                {
                    // A failing tick is only logged and the loop waits for the next one.
                    // Cancellation falls through to the outer catch and ends the loop quietly.
                    await TickAsync(ct);
                }
                catch (Exception tickEx) when (tickEx is not OperationCanceledException)
                {
                    Logger.Warning($"[WebCronScheduler] 心跳执行异常: {tickEx.Message}", nameof(RunHeartbeatLoopAsync));
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other exception from the wait itself stops the heartbeat permanently, and
            // nothing here restarts it.
            Logger.Warning($"[WebCronScheduler] 心跳循环异常（已停止）: {ex.Message}", nameof(RunHeartbeatLoopAsync));
        }

        Logger.Info("[WebCronScheduler] 心跳循环已结束", nameof(RunHeartbeatLoopAsync));
    }

    private async Task TickAsync(CancellationToken ct)
    {
        // While suspended, tasks are not even selected, so overdue tasks simply stay due.
        if (_suspended)
        {
            return; // 软停用：跳过本次心跳（不执行任何任务）
        }

        var now  = DateTime.UtcNow;
        // A task is due when it is Scheduled and its NextRunAt is at or before now. A null
        // NextRunAt makes the lifted comparison false, so such a task is never due. Running tasks
        // are excluded, which keeps a task from being picked twice.
        var due  = _tasks.Values
                        .Where(e => e.Status == CronTaskStatus.Scheduled && e.NextRunAt <= now)
                        .OrderBy(e => e.NextRunAt)
                        .ToList();

        if (due.Count == 0)
        {
            return;
        }

        Logger.Info($"[WebCronScheduler] Tick：{due.Count} 个任务到期触发", nameof(TickAsync));

        // 2 槽并发
        var tasks = due.Select(entry => Task.Run(async () =>
        {
            await _executionSem.WaitAsync(ct);
            try
            {
                // Cancelled either by heartbeat shutdown or after 300 seconds, whichever comes
                // first.
                using var taskCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                taskCts.CancelAfter(TimeSpan.FromSeconds(SingleTaskTimeoutSec));

                try
                {
                    await ExecuteTaskAsync(entry, isBaseline: false, taskCts.Token);
                }
                catch (OperationCanceledException)
                {
                    // 超时取消 = 单任务失败触发重试
                    Logger.Warning($"[WebCronScheduler] 任务超时取消: {entry.TaskId}", nameof(TickAsync));
                    // A timeout counts as a failure for retry purposes. The catch cannot tell a
                    // timeout from shutdown cancellation, so both land here.
                    // CancellationToken.None keeps this bookkeeping from being cancelled as well.
                    await RetryOrSuspendAsync(entry, "任务执行超时", CancellationToken.None);
                }
            }
            finally { _executionSem.Release(); }
        }, ct));

        await Task.WhenAll(tasks);
    }

    // ═══════════════════════════════════════════════════════
    // 单任务执行
    // ═══════════════════════════════════════════════════════

    /// <summary>
    /// 执行单个任务（internal 以供测试直接调用）。
    /// </summary>
    internal async Task ExecuteTaskAsync(CronTaskEntry entry, bool isBaseline, CancellationToken ct)
    {
        // Status is checked once, on entry. A Deleted or Paused task returns without a result row
        // or any save.
        if (entry.Status is CronTaskStatus.Deleted or CronTaskStatus.Paused)
        {
            return;
        }

        // Set in memory only, not saved. It keeps the task out of TickAsync's Scheduled-only
        // selection while it runs.
        entry.Status = CronTaskStatus.Running;

        var sw = Stopwatch.StartNew();

        Logger.Info($"[WebCronScheduler] 开始执行任务: {entry.TaskId} ({entry.Definition.TaskName})" +
                    $" isBaseline={isBaseline}", nameof(ExecuteTaskAsync));

        try
        {
            // ① HTTP 抓取
            var fetch = await WebApiAdapter.FetchPageAsync(entry.Definition.TargetUrl, ct);
            if (!fetch.Success)
            {
                sw.Stop();
                // Retry bookkeeping comes before the failed result row, and the stopwatch is
                // stopped first so the recorded duration excludes both writes.
                await RetryOrSuspendAsync(entry, $"HTTP 抓取失败: {fetch.Error}", ct);
                await SaveResultAsync(new CronTaskResult
                {
                    TaskId       = entry.TaskId,
                    Success      = false,
                    ErrorMessage = fetch.Error,
                    DurationMs   = sw.ElapsedMilliseconds,
                }, ct);
                return;
            }

            // ② 提取标题 + 正文
            var title   = WebApiAdapter.ExtractTitle(fetch.Content);
            // 4000 is passed as the limit. The same rawText feeds the hash, the keyword test, the
            // summary and the archive request.
            var rawText = WebApiAdapter.ExtractMainText(fetch.Content, 4000);

            var domain = ExtractDomain(fetch.FinalUrl);

            // ③ 内容 hash 对比（cron 模式：内容不变且不是首次基线时可跳过摘要生成）
            var currentHash = ComputeHash(rawText);
            if (!isBaseline)
            {
                // Compares against the newest successful result that has a hash, baseline results
                // included. With no earlier hash this returns null, which never equals
                // currentHash, so the run continues.
                var prevHash = await GetLastContentHashAsync(entry.TaskId, ct);
                if (prevHash == currentHash)
                {
                    Logger.Info($"[WebCronScheduler] 内容无变化，跳过摘要: {entry.TaskId}", nameof(ExecuteTaskAsync));
                    // Unchanged content counts as success: the retry count is cleared, the next
                    // run is recomputed and a result with ItemCount 0 is stored. LastRunAt stays
                    // untouched and no event is sent.
                    entry.RetryCount = 0;
                    await UpdateNextRunAsync(entry, ct);
                    await SaveResultAsync(new CronTaskResult
                    {
                        TaskId      = entry.TaskId,
                        Success     = true,
                        ItemCount   = 0,
                        ContentHash = currentHash,
                        DurationMs  = sw.ElapsedMilliseconds,
                    }, ct);
                    return;
                }
            }

            // ④ 关键词过滤（如无关键词则全部通过）
            var keywords    = entry.Definition.Keywords;
            // Case-insensitive substring test. Keywords ["Price","sale"] against text containing
            // "PRICE drop" give hitKeywords ["Price"].
            var hitKeywords = keywords.Count > 0
                ? keywords.Where(k => rawText.Contains(k, StringComparison.OrdinalIgnoreCase)).ToArray()
                : Array.Empty<string>();

            // 有关键词配置但无命中 → 跳过（非首次）
            if (keywords.Count > 0 && hitKeywords.Length == 0 && !isBaseline)
            {
                // Reached only for non-baseline runs. A baseline carries on without hits so that
                // the first summary is still produced.
                Logger.Info($"[WebCronScheduler] 关键词未命中，跳过: {entry.TaskId}", nameof(ExecuteTaskAsync));
                entry.RetryCount = 0;
                await UpdateNextRunAsync(entry, ct);
                await SaveResultAsync(new CronTaskResult
                {
                    TaskId      = entry.TaskId,
                    Success     = true,
                    ItemCount   = 0,
                    ContentHash = currentHash,
                    DurationMs  = sw.ElapsedMilliseconds,
                }, ct);
                return;
            }

            // ⑤ LLM 摘要（通过流水线 ChatClient，失败降级到关键词摘录）
            var summary = await GenerateSummaryAsync(rawText, entry.Definition.TaskName, ct);

            // ⑥ 归档（后台队列，不阻塞心跳）
            var importance = hitKeywords.Length == 0 ? 1 : hitKeywords.Length <= 2 ? 2 : 3;
            // Importance above maps hits as 0→1, 1–2→2, 3 or more→3. The session id uses the UTC
            // minute, so two runs of one task within the same minute share an id.
            var archiveSessionId = $"cron_{entry.TaskId}_{DateTime.UtcNow:yyyyMMddHHmm}";
            // The task name stands in for the title when the extracted page title is blank.
            var item = new CronSummaryItem
            {
                Title        = string.IsNullOrWhiteSpace(title) ? entry.Definition.TaskName : title,
                SourceDomain = domain,
                Summary      = summary,
                HitKeywords  = hitKeywords,
                Importance   = importance,
                ArchiveRef   = archiveSessionId,
                SourceUrl    = fetch.FinalUrl,
            };

            // Archiving happens only if the archiver instance already exists; otherwise it is
            // skipped without a log. IsImportant is set only for importance 3, that is, three or
            // more hits.
            if (ContentArchiver.IsInstanceCreated)
            {
                var archReq = new ArchiveRequest
                {
                    SourceUrl   = fetch.FinalUrl,
                    Title       = item.Title,
                    Content     = rawText,
                    Source      = ArchiveSource.CronTask,
                    CronTaskId  = entry.TaskId,
                    HitKeywords = hitKeywords.ToList(),
                    IsImportant = importance == 3,
                    SessionId   = archiveSessionId,
                };
                ContentArchiver.Instance.Enqueue(archReq);
            }

            // ⑦ OC 转述
            var ocCommentary = BuildOcCommentary(item, entry.Definition.TaskName);

            // ⑧ 发 UI 事件（非基线首次触发才发，避免噪音）
            if (!isBaseline)
            {
                // Baseline runs emit no report. item_count is always 1 because a run produces one
                // summary item.
                AgentEventEmitter.Instance.Emit("web_cron_report", new
                {
                    task_id        = entry.TaskId,
                    task_name      = entry.Definition.TaskName,
                    executed_at    = DateTime.UtcNow.ToString("o"),
                    item_count     = 1,
                    summary_items  = new[] { item },
                    oc_commentary  = ocCommentary,
                });
            }

            // ⑨ 成功：清零重试计数 + 计算下次执行时间
            entry.RetryCount = 0;
            // This full-success path is the only place LastRunAt is set. RecoverTasksAsync
            // requires it before compensating.
            entry.LastRunAt  = DateTime.UtcNow;
            // Saves the entry with its new LastRunAt and returns Running to Scheduled.
            await UpdateNextRunAsync(entry, ct);

            // ⑩ 保存结果记录
            var summaryJson = JsonSerializer.Serialize(new[] { item });
            await SaveResultAsync(new CronTaskResult
            {
                TaskId      = entry.TaskId,
                Success     = true,
                ItemCount   = 1,
                SummaryJson = summaryJson,
                ContentHash = currentHash,
                DurationMs  = sw.ElapsedMilliseconds,
            }, ct);

            // The stored DurationMs was read above, before the result write. Stopping here only
            // affects the figure in the log line.
            sw.Stop();

            Logger.Info($"[WebCronScheduler] 任务完成: {entry.TaskId} " +
                        $"({sw.ElapsedMilliseconds}ms) hitKeywords={hitKeywords.Length}", nameof(ExecuteTaskAsync));
        }
        catch (OperationCanceledException)
        {
            // No result row or retry is recorded here. TickAsync's catch does that for timeouts,
            // and the finally below still reverts Running.
            throw; // 向上传播超时取消
        }
        catch (Exception ex)
        {
            // Exceptions from the database writes inside the try, such as a failing
            // SaveResultAsync, also land here and count as a task failure.
            sw.Stop();
            Logger.Warning($"[WebCronScheduler] 任务执行异常: {entry.TaskId} — {ex.Message}", nameof(ExecuteTaskAsync));
            // If either write here throws, the exception leaves ExecuteTaskAsync after the finally
            // has run.
            await RetryOrSuspendAsync(entry, ex.Message, ct);
            await SaveResultAsync(new CronTaskResult
            {
                TaskId       = entry.TaskId,
                Success      = false,
                ErrorMessage = ex.Message,
                DurationMs   = sw.ElapsedMilliseconds,
            }, ct);
        }
        finally
        {
            // 无论如何都要恢复状态（如果尚未被设为 Suspended）
            if (entry.Status == CronTaskStatus.Running)
            {
                // Only Running is reverted, so a status set during the run (Suspended, Paused by
                // PauseAllAsync, or Deleted) is kept.
                entry.Status = CronTaskStatus.Scheduled;
            }
        }
    }

    /// <summary>
    /// The chat client is looked up on every call. A missing pipeline or client falls back to the
    /// local excerpt.
    /// </summary>
    private static async Task<string> GenerateSummaryAsync(string text, string taskName, CancellationToken ct)
    {
        // Blank text returns a fixed placeholder without calling the model.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "（内容为空）";
        }

        try
        {
            var chatClient = BRINOTROKernelBootstrap.Instance.Pipeline?.ChatClient;
            if (chatClient == null)
            {
                return BuildFallbackSummary(text);
            }

            // Only the first 2000 characters go into the prompt: a 4000-character text is cut to
            // 2000, a 150-character text is sent whole.
            var prompt = $"你是 OC，一个桌面助手角色。请用简短的中文（50-120字）总结以下网页内容，\n" +
                         $"用第一人称\"我\"描述你的发现，语气轻松友好，突出最重要的信息。\n" +
                         $"任务名称：{taskName}\n内容：\n{text[..Math.Min(text.Length, 2000)]}";

            var summary = await chatClient.GetTextAsync(prompt, ct);
            // A blank reply falls back to the excerpt; any other reply is trimmed.
            return string.IsNullOrWhiteSpace(summary) ? BuildFallbackSummary(text) : summary.Trim();
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, ends in the fallback, so cancelling during
            // the model call does not abort the run at this step.
            Logger.Warning($"[WebCronScheduler] LLM 摘要失败（降级关键词提取）: {ex.Message}", nameof(GenerateSummaryAsync));
            return BuildFallbackSummary(text);
        }
    }

    /// <summary>
    /// Splits on Chinese and ASCII sentence marks and keeps pieces of 10 to 100 characters. "Hi.
    /// This is a longer sentence here. Another full sentence now!" drops "Hi" and gives "This is a
    /// longer sentence here。Another full sentence now。".
    /// </summary>
    private static string BuildFallbackSummary(string text)
    {
        // 提取前两句非空段落
        var sentences = text
            .Split(new[] { '。', '！', '？', '.', '!', '?' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(static s => s.Length is >= 10 and <= MaxResultHistory)
            .Take(2)
            .ToArray();

        // With no qualifying sentence, the first 100 characters are returned with "…" appended,
        // which is added even when the text is shorter.
        return sentences.Length == 0
            ? text[..Math.Min(text.Length, MaxResultHistory)] + "…"
            : string.Join("。", sentences) + "。";
    }

    private static string BuildOcCommentary(CronSummaryItem item, string taskName)
    {
        // Only the first hit keyword is named.
        if (item.HitKeywords.Length > 0)
        {
            return $"找到了你关注的内容，关键词「{item.HitKeywords[0]}」有出现。";
        }

        return $"「{taskName}」有更新，我帮你整理好了。";
    }

    // ═══════════════════════════════════════════════════════
    // 重试 / 挂起
    // ═══════════════════════════════════════════════════════

    private async Task RetryOrSuspendAsync(CronTaskEntry entry, string error, CancellationToken ct)
    {
        // Incremented before the comparison, so the third consecutive failure, RetryCount 3,
        // suspends the task.
        entry.RetryCount++;

        if (entry.RetryCount >= MaxRetryCount)
        {
            // Only a Running task becomes Suspended. A task already Paused or Deleted keeps its
            // status, but its incremented count is still saved.
            if (entry.Status == CronTaskStatus.Running)
            {
                entry.Status = CronTaskStatus.Suspended;
            }
            await SaveTaskAsync(entry, ct);
            Logger.Warning($"[WebCronScheduler] 任务已挂起（连续失败 {MaxRetryCount} 次）: {entry.TaskId}",
                           nameof(RetryOrSuspendAsync));

            // Emitted only on suspension, not on each retry.
            AgentEventEmitter.Instance.Emit("web_cron_failed", new
            {
                task_id     = entry.TaskId,
                task_name   = entry.Definition.TaskName,
                error       = error,
                retry_count = entry.RetryCount,
                suspended   = true,
            });
        }
        else
        {
            // 下次重试：1min × 2^(retryCount-1)
            var delayMin = (int)Math.Pow(2, entry.RetryCount - 1);
            // Backoff replaces the cron schedule for the retry: 1 minute after the first failure
            // and 2 after the second. The heartbeat picks the task up at its first tick after that
            // time, so with 30-second ticks the retry can come up to 30 seconds later.
            entry.NextRunAt = DateTime.UtcNow.AddMinutes(delayMin);
            if (entry.Status == CronTaskStatus.Running)
            {
                entry.Status = CronTaskStatus.Scheduled;
            }
            await SaveTaskAsync(entry, ct);
            Logger.Info($"[WebCronScheduler] 任务重试 #{entry.RetryCount}，{delayMin}min 后重试: {entry.TaskId}",
                        nameof(RetryOrSuspendAsync));
        }
    }

    // ═══════════════════════════════════════════════════════
    // 持久化层
    // ═══════════════════════════════════════════════════════

    private async Task UpdateNextRunAsync(CronTaskEntry entry, CancellationToken ct)
    {
        // With an unparsable expression NextRunAt is kept, but the entry is still saved.
        if (TryParseCron(entry.Definition.CronExpression, out var cronExpr))
        {
            // The next run is always computed from now, so it never falls in the past. A running
            // task returns to Scheduled, while a task paused or deleted meanwhile keeps its status.
            entry.NextRunAt = cronExpr!.GetNextOccurrence(DateTime.UtcNow, TimeZoneInfo.Utc);
            if (entry.Status == CronTaskStatus.Running)
            {
                entry.Status = CronTaskStatus.Scheduled; // 重置重试状态
            }
        }
        await SaveTaskAsync(entry, ct);
    }

    private async Task EnableWalAsync(CancellationToken ct)
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task EnsureTablesAsync(CancellationToken ct)
    {
        using var cmd = _conn!.CreateCommand();
        cmd.CommandTimeout = DbTimeoutSec;
        // IF NOT EXISTS makes the statement safe to repeat on an existing file. The results index
        // serves the newest-first history, hash and prune queries.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS web_cron_tasks (
                task_id       TEXT NOT NULL PRIMARY KEY,
                task_name     TEXT NOT NULL DEFAULT '',
                target_url    TEXT NOT NULL,
                keywords_json TEXT NOT NULL DEFAULT '[]',
                cron_expr     TEXT NOT NULL DEFAULT '0 8 * * *',
                notify_level  TEXT NOT NULL DEFAULT 'normal',
                skill_id      TEXT,
                extra_params  TEXT NOT NULL DEFAULT '{}',
                status        TEXT NOT NULL DEFAULT 'scheduled',
                retry_count   INTEGER NOT NULL DEFAULT 0,
                last_run_at   TEXT,
                next_run_at   TEXT,
                created_at    TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS web_cron_results (
                result_id     TEXT NOT NULL PRIMARY KEY,
                task_id       TEXT NOT NULL,
                success       INTEGER NOT NULL DEFAULT 0,
                item_count    INTEGER NOT NULL DEFAULT 0,
                summary_json  TEXT,
                content_hash  TEXT,
                error_message TEXT,
                duration_ms   INTEGER NOT NULL DEFAULT 0,
                executed_at   TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_cron_task_status
                ON web_cron_tasks(status);
            CREATE INDEX IF NOT EXISTS idx_cron_result_task
                ON web_cron_results(task_id, executed_at DESC);
            """;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task LoadPersistedTasksAsync(CancellationToken ct)
    {
        if (_conn == null)
        {
            return;
        }

        // Runs during InitializeAsync before the heartbeat starts, without taking _dbLock. Rows
        // whose status is 'deleted' are not loaded.
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = """
            SELECT task_id, task_name, target_url, keywords_json, cron_expr,
                   notify_level, skill_id, extra_params, status,
                   retry_count, last_run_at, next_run_at, created_at
            FROM web_cron_tasks
            WHERE status != 'deleted'
            """;

        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Status parsing ignores case, so lowercase stored names map back to the enum, and an
            // unknown value becomes Scheduled. JSON that deserialises to null becomes an empty
            // collection.
            var entry = new CronTaskEntry
            {
                TaskId     = reader.GetString(0),
                Definition = new CronTaskDefinition
                {
                    TaskName       = reader.GetString(1),
                    TargetUrl      = reader.GetString(2),
                    Keywords       = JsonSerializer.Deserialize<List<string>>(reader.GetString(3)) ?? new(),
                    CronExpression = reader.GetString(4),
                    NotifyLevel    = reader.GetString(5),
                    SkillId        = reader.IsDBNull(6) ? null : reader.GetString(6),
                    ExtraParams    = JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(7)) ?? new(),
                },
                Status    = Enum.TryParse<CronTaskStatus>(reader.GetString(8), true, out var s) ? s : CronTaskStatus.Scheduled,
                RetryCount = reader.GetInt32(9),
                LastRunAt  = reader.IsDBNull(10) ? null : DateTime.Parse(reader.GetString(10)),
                NextRunAt  = reader.IsDBNull(11) ? null : DateTime.Parse(reader.GetString(11)),
                CreatedAt  = DateTime.Parse(reader.GetString(12)),
            };

            // task_id is the primary key, so each row fills a distinct slot.
            _tasks[entry.TaskId] = entry;
        }
    }

    private async Task SaveTaskAsync(CronTaskEntry entry, CancellationToken ct)
    {
        if (_conn == null)
        {
            return;
        }

        // Upsert: the first save writes every column. Later saves update only the name, status,
        // retry count and last/next run, so the URL, keywords, cron expression, notify level,
        // skill id, extra params and created_at keep their first stored values.
        await _dbLock.WaitAsync(ct);
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandTimeout = DbTimeoutSec;
            cmd.CommandText = """
                INSERT INTO web_cron_tasks
                    (task_id, task_name, target_url, keywords_json, cron_expr,
                     notify_level, skill_id, extra_params, status,
                     retry_count, last_run_at, next_run_at, created_at)
                VALUES
                    ($id, $name, $url, $kw, $cron,
                     $notify, $skill, $extra, $status,
                     $retry, $lastRun, $nextRun, $created)
                ON CONFLICT(task_id) DO UPDATE SET
                    task_name    = excluded.task_name,
                    status       = excluded.status,
                    retry_count  = excluded.retry_count,
                    last_run_at  = excluded.last_run_at,
                    next_run_at  = excluded.next_run_at
                """;

            cmd.Parameters.AddWithValue("$id",        entry.TaskId);
            cmd.Parameters.AddWithValue("$name",      entry.Definition.TaskName);
            cmd.Parameters.AddWithValue("$url",       entry.Definition.TargetUrl);
            cmd.Parameters.AddWithValue("$kw",        JsonSerializer.Serialize(entry.Definition.Keywords));
            cmd.Parameters.AddWithValue("$cron",      entry.Definition.CronExpression);
            cmd.Parameters.AddWithValue("$notify",    entry.Definition.NotifyLevel);
            cmd.Parameters.AddWithValue("$skill",     (object?)entry.Definition.SkillId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$extra",     JsonSerializer.Serialize(entry.Definition.ExtraParams));
            // Stored lowercase, for example Suspended becomes "suspended", and read back by the
            // case-insensitive parse.
            cmd.Parameters.AddWithValue("$status",    entry.Status.ToString().ToLowerInvariant());
            cmd.Parameters.AddWithValue("$retry",     entry.RetryCount);
            // Round-trip "o" format strings, with nulls written as DBNull.
            cmd.Parameters.AddWithValue("$lastRun",   (object?)entry.LastRunAt?.ToString("o") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$nextRun",   (object?)entry.NextRunAt?.ToString("o") ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$created",   entry.CreatedAt.ToString("o"));

            await cmd.ExecuteNonQueryAsync(ct);
        }
        finally { _dbLock.Release(); }
    }

    private async Task SaveResultAsync(CronTaskResult result, CancellationToken ct)
    {
        if (_conn == null)
        {
            return;
        }

        // The insert and the prune run under one hold of the lock, so no other command runs
        // between them.
        await _dbLock.WaitAsync(ct);
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandTimeout = DbTimeoutSec;
            cmd.CommandText = """
                INSERT INTO web_cron_results
                    (result_id, task_id, success, item_count,
                     summary_json, content_hash, error_message, duration_ms, executed_at)
                VALUES
                    ($rid, $tid, $suc, $cnt, $sum, $hash, $err, $dur, $at)
                """;

            cmd.Parameters.AddWithValue("$rid",  result.ResultId);
            cmd.Parameters.AddWithValue("$tid",  result.TaskId);
            cmd.Parameters.AddWithValue("$suc",  result.Success == true ? 1 : 0);
            cmd.Parameters.AddWithValue("$cnt",  result.ItemCount);
            cmd.Parameters.AddWithValue("$sum",  (object?)result.SummaryJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$hash", (object?)result.ContentHash ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$err",  (object?)result.ErrorMessage ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$dur",  result.DurationMs);
            cmd.Parameters.AddWithValue("$at",   result.ExecutedAt.ToString("o"));

            await cmd.ExecuteNonQueryAsync(ct);

            // 保留最近 MaxResultHistory 条，清理旧记录
            using var delCmd = _conn.CreateCommand();
            // Keeps the 100 newest rows per task by executed_at text order. The 101st insert for a
            // task deletes that task's oldest row.
            delCmd.CommandText = """
                DELETE FROM web_cron_results
                WHERE task_id = $tid
                  AND result_id NOT IN (
                      SELECT result_id FROM web_cron_results
                      WHERE task_id = $tid
                      ORDER BY executed_at DESC
                      LIMIT $max
                  )
                """;
            delCmd.Parameters.AddWithValue("$tid", result.TaskId);
            delCmd.Parameters.AddWithValue("$max", MaxResultHistory);
            await delCmd.ExecuteNonQueryAsync(ct);
        }
        finally { _dbLock.Release(); }
    }

    /// <summary>
    /// Returns null without a connection or when no successful hashed result exists; "as string"
    /// turns a null or DBNull scalar into null.
    /// </summary>
    private async Task<string?> GetLastContentHashAsync(string taskId, CancellationToken ct)
    {
        if (_conn == null)
        {
            return null;
        }

        await _dbLock.WaitAsync(ct);
        try
        {
            using var cmd = _conn.CreateCommand();
            cmd.CommandText = """
                SELECT content_hash FROM web_cron_results
                WHERE task_id = $tid AND success = 1 AND content_hash IS NOT NULL
                ORDER BY executed_at DESC
                LIMIT 1
                """;
            cmd.Parameters.AddWithValue("$tid", taskId);
            return await cmd.ExecuteScalarAsync(ct) as string;
        }
        finally { _dbLock.Release(); }
    }

    // ═══════════════════════════════════════════════════════
    // Cron 解析（Cronos）
    // ═══════════════════════════════════════════════════════

    public static bool TryParseCron(string? expr, out CronExpression? cronExpr)
    {
        // The out value is null on every false return.
        cronExpr = null;
        if (string.IsNullOrWhiteSpace(expr))
        {
            return false;
        }

        try
        {
            // Cronos parses the standard five-field format here, so a six-field expression with
            // seconds fails and returns false.
            cronExpr = CronExpression.Parse(expr);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>人类语义 → Cron 表达式（简单规则映射，LLM 不可用时降级）。</summary>
    public static string MapHumanSchedule(string? humanText)
    {
        // Occurrences are computed in UTC, so this default and every mapped time below are UTC
        // hours.
        if (string.IsNullOrWhiteSpace(humanText))
        {
            return "0 8 * * *"; // 默认每天 8:00
        }

        var text = humanText.Trim();

        // "每N小时" 显式间隔优先于"每天/每周"（避免"每天每6小时"被每天规则先命中）
        var interval = ExtractIntervalHours(text);
        if (interval is { } intervalHours)
        {
            return $"0 */{intervalHours} * * *";
        }

        // The first matching arm wins. "每天早上8点" hits the daily-hour arm and gives "0 8 * * *";
        // "每天早上" without an hour gives "30 8 * * *". "hourly" is matched case-sensitively, while
        // "weekday" ignores case.
        return text switch
        {
            _ when text.Contains("每小时") || text.Contains("hourly")           => "0 * * * *",
            _ when (text.Contains("每天") || text.Contains("daily"))
                   && ExtractHour(text) is { } h                                => $"0 {h} * * *",
            _ when text.Contains("每天早上") || text.Contains("每天上午")       => "30 8 * * *",
            _ when text.Contains("每天中午")                                     => "0 12 * * *",
            _ when text.Contains("每天晚上") || text.Contains("每天夜里")       => "0 22 * * *",
            _ when text.Contains("每周") || text.Contains("weekly")             => "0 9 * * 1",
            _ when text.Contains("工作日") || text.Contains("weekday", StringComparison.OrdinalIgnoreCase)
                                                                                => "0 8 * * 1-5",
            _                                                                    => "0 8 * * *",
        };
    }

    /// <summary>
    /// Accepts one or two digits or 两/二, with optional spaces and 个, so "每 12 个小时" gives 12.
    /// </summary>
    private static int? ExtractIntervalHours(string text)
    {
        // 匹配"每 N 个小时"/"每N小时"（N 支持阿拉伯数字 1-2 位或中文"两"/"二"）
        var m = System.Text.RegularExpressions.Regex.Match(text, @"每\s*([0-9]{1,2}|两|二)\s*个?\s*小时");
        if (!m.Success)
        {
            return null;
        }

        var n = m.Groups[1].Value switch
        {
            "两" or "二" => 2,
            _ when int.TryParse(m.Groups[1].Value, out var arabic) => arabic,
            _ => 0,
        };

        return n is >= 1 and <= 24 ? n : null;
    }

    private static int? ExtractHour(string text)
    {
        // Takes the first one- or two-digit number followed by 点, 时 or a colon, so "8:30" gives 8.
        // "每天晚上9点" gives 9, and the daily-hour arm maps it to "0 9 * * *" before the evening rule
        // is reached. "25点" gives null.
        var m = System.Text.RegularExpressions.Regex.Match(text, @"(\d{1,2})\s*[点时:]");
        return m.Success && int.TryParse(m.Groups[1].Value, out var h) && h is >= 0 and < 24 ? h : null;
    }

    // ═══════════════════════════════════════════════════════
    // 工具
    // ═══════════════════════════════════════════════════════

    private static string ExtractDomain(string url)
    {
        // A string that does not parse as an absolute URI is returned unchanged.
        try { return new Uri(url).Host; }
        catch { return url; }
    }

    private static string ComputeHash(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // MD5 serves here only as a change fingerprint, giving 32 lowercase hex characters.
        return Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
    }

    // ═══════════════════════════════════════════════════════
    // 释放
    // ═══════════════════════════════════════════════════════

    // ── 测试专用：重置内部状态以支持多次初始化 ──
    internal async Task ResetForTestingAsync()
    {
        // Clearing _disposed also clears the loop's exit condition for a loop started later by a
        // new InitializeAsync.
        _initialized = false;
        _disposed    = false;

        // Cancelling the token and disposing the timer both end the loop. It is given up to 2
        // seconds, and any exception or timeout is ignored.
        _cts.Cancel();
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;

        if (_heartbeatLoop != null)
        {
            try { await _heartbeatLoop.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
            _heartbeatLoop = null;
        }

        if (_conn != null)
        {
            try
            {
                await _conn.CloseAsync();
                await _conn.DisposeAsync();
            }
            catch { }
            _conn = null;
        }

        // Clears the in-memory tasks; _suspended and the Configure flags keep their values.
        _tasks.Clear();
        _cts.Dispose();
        // Swaps in a fresh token source by reflection so that a later InitializeAsync hands the
        // loop a live token.
        typeof(WebCronScheduler)
            .GetField(nameof(_cts), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            ?.SetValue(this, new CancellationTokenSource());
    }

    // ── 测试专用：直接写入 cron 结果（绕过执行流程，用于冲突判定测试）──
    internal async Task InjectTestResultAsync(string taskId, bool success, int itemCount, DateTime executedAt,
                                             CancellationToken ct = default)
    {
        if (_conn == null)
        {
            return;
        }

        // The row has no content hash, so GetLastContentHashAsync never reads it, but it still
        // takes part in pruning.
        var result = new CronTaskResult
        {
            ResultId    = Guid.NewGuid().ToString("N"),
            TaskId      = taskId,
            Success     = success,
            ItemCount   = itemCount,
            SummaryJson = null,
            ErrorMessage = success ? null : "Injected test failure",
            DurationMs  = 100,
            ExecutedAt  = executedAt,
        };

        await SaveResultAsync(result, ct);
    }

    public async ValueTask DisposeAsync()
    {
        // A second call is a no-op.
        if (_disposed)
        {
            return;
        }

        // Set before cancelling so the loop's _disposed check sees it on any wake-up.
        _disposed = true;
        _cts.Cancel();

        _heartbeatTimer?.Dispose();
        if (_heartbeatLoop != null)
        {
            // Waits up to 5 seconds and swallows a timeout or loop exception. Runs started with
            // CancellationToken.None are not cancelled by this token.
            try { await _heartbeatLoop.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        }

        if (_conn != null)
        {
            await _conn.CloseAsync();
        }

        _conn?.Dispose();
        // _initialized stays true after disposal, so a later InitializeAsync on this singleton
        // returns early.
        _executionSem.Dispose();
        _dbLock.Dispose();
        _cts.Dispose();

        Logger.Info("[WebCronScheduler] 已释放", nameof(DisposeAsync));
    }
}
