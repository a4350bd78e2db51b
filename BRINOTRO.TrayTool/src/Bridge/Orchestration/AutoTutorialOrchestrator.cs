/*
 * Runs tutorial scripts as background agent tasks, one step at a time. ExecuteAsync records a
 * Pending status, links a cancellation source to the caller's token and starts RunTutorialAsync on
 * the thread pool, then returns the task id at once. RunTutorialAsync finds the script in the
 * registry that InitializeAsync fills from TutorialDir, and can resume from saved progress. It
 * drives each step through ExecuteStepAsync under a 90-second step timer inside a whole-task
 * timer, and saves progress after each completed step. Status snapshots in _tasks and cancellation
 * sources in _cts are shared by id with GetStatus, CancelAsync and DisposeAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Plugins;
using BRINOTRO.TrayTool.Bridge.Tutorial;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;

namespace BRINOTRO.TrayTool.Bridge.Orchestration;

/// <summary>
/// 自动教程智能体编排器（v2.1）
/// 将 TutorialScript 转化为逐步执行流程：
///   1. 宣布步骤标题
///   2. 执行演示操作（可选）
///   3. 等待用户动作验证（若 userActionRequired）
///   4. 验证失败 → 提示 + 重演示（最多 2 次）
///   5. 情绪表达 + 成功语
///   6. 保存进度 → 推进下一步
///   7. 全部完成 → 奖励好感度
/// </summary>
public sealed class AutoTutorialOrchestrator : IAgentOrchestrator, IAsyncDisposable
{
    /// <summary>
    /// Stamped into every status record and event this class emits.
    /// </summary>
    public string OrchestratorId => "auto-tutorial";

    /// <summary>
    /// One status snapshot per task id; UpdateStatus replaces the whole record each time, and
    /// nothing removes entries, so GetStatus still answers after a run ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentTaskStatus> _tasks = new();
    /// <summary>
    /// Cancellation sources of running tasks, keyed by task id; CancelAsync and DisposeAsync cancel
    /// through them, and each run removes its own entry in its finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _cts = new();
    /// <summary>
    /// A single plugin instance serves every step; SetContext in the step loop points it at the
    /// current task, tutorial and step index before the step runs.
    /// </summary>
    private readonly TutorialPlugin _tutorialPlugin;

    // ── 超时常量 ──────────────────────────────────────────────────────────
    // 每步执行总时限（含用户等待）
    private const int StepTotalTimeoutSec = 90;
    // 最大教程重演示次数（用户失败后）
    private const int MaxHintRetries = 2;

    public AutoTutorialOrchestrator()
    {
        _tutorialPlugin = new TutorialPlugin();
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // 初始化 TutorialProgressStore（使用主记忆数据库路径）
        var cfg = ConfigurationManager.Instance.Current.Agent;
        // Uses the same path resolution as MemoryDbPath, so progress shares the database named in
        // the agent config.
        var dbPath = MemoryDbPath(cfg);

        // A failed progress store does not stop initialisation; the tutorial still runs, but saves
        // and resume may fail later.
        try
        {
            await TutorialProgressStore.Instance.InitializeAsync(dbPath, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Utils.Logger.Warning($"[AutoTutorial] 进度存储初始化失败（非阻断）: {ex.Message}", nameof(InitializeAsync));
        }

        // 扫描教程目录
        var tutorialDir = cfg?.TutorialDir ?? string.Empty;
        // With no TutorialDir the registry is not scanned here, so ResolveScript can only find
        // scripts that are already registered.
        if (!string.IsNullOrEmpty(tutorialDir))
        {
            var count = await TutorialRegistry.Instance.ScanDirectoryAsync(tutorialDir, ct).ConfigureAwait(false);
            Utils.Logger.Info($"[AutoTutorial] Orchestrator 初始化完成，已加载 {count} 个教程  dir={tutorialDir}", nameof(InitializeAsync));
        }
        else
        {
            Utils.Logger.Info("[AutoTutorial] Orchestrator 初始化完成（TutorialDir 未配置，跳过扫描）", nameof(InitializeAsync));
        }
    }

    /// <summary>The config's memoryDbPath, or memory_short.db under ApplicationData when it is empty.</summary>
    internal static string MemoryDbPath(AgentConfig? cfg)
    {
        // Example: a null config or an empty MemoryDbPath gives
        // ApplicationData\BRINOTRO\TrayTool\memory_short.db.
        if (!string.IsNullOrEmpty(cfg?.MemoryDbPath)) return cfg.MemoryDbPath;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return System.IO.Path.Combine(appData, "BRINOTRO", "TrayTool", "memory_short.db");
    }

    public async Task<string> ExecuteAsync(
        string input,
        IReadOnlyDictionary<string, string>? context = null,
        CancellationToken ct = default)
    {
        // The "N" format gives 32 hex digits with no hyphens.
        var taskId = Guid.NewGuid().ToString("N");
        // Linked to the caller's token, so either the caller or CancelAsync can stop the run
        // through this one source.
        var cts    = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cts[taskId] = cts;

        // This first record sets StartedAt, and UpdateStatus keeps that value for the rest of the
        // task.
        _tasks[taskId] = new AgentTaskStatus(
            taskId, OrchestratorId, AgentTaskState.Pending,
            0, 0, "解析教程脚本",
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null);

        AgentEventEmitter.Instance.SetContext(taskId, OrchestratorId, 0);
        AgentEventEmitter.Instance.EmitTaskStart(taskId, $"教程：{input}", 0,
            new[] { "File", "System", "Character", "Tutorial" });

        // Registers the task id with the bridge under this orchestrator's id.
        BRINOTROBridge.Instance.IndexTask(taskId, OrchestratorId);

        // The tutorial runs in the background and the task id is returned at once, so callers
        // track progress through GetStatus and events rather than awaiting this call.
        _ = Task.Run(() => RunTutorialAsync(taskId, input, context, cts.Token), cts.Token);

        return taskId;
    }

    private async Task RunTutorialAsync(
        string taskId, string input,
        IReadOnlyDictionary<string, string>? context,
        CancellationToken ct)
    {
        // Marks the task Planning while the script is resolved.
        UpdateStatus(taskId, AgentTaskState.Planning, 0, 0, "加载教程脚本");

        // ── 总任务超时：TaskTimeoutSec（默认 300s）──────────────────────
        var taskTimeoutSec = ConfigurationManager.Instance.Current.Agent?.TaskTimeoutSec ?? 300;
        // Linked to the run token, so user cancellation and the timeout both cancel taskCt.
        // Example: with no TaskTimeoutSec configured, the whole run is cut off after 300 seconds.
        using var taskCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        taskCts.CancelAfter(TimeSpan.FromSeconds(taskTimeoutSec));
        var taskCt = taskCts.Token;

        // Counts only steps finished in this run, not steps finished before a resume; it is
        // declared outside the try so the catch blocks can report it.
        int completedSteps = 0;

        try
        {
            // 加载教程脚本
            TutorialScript? script = ResolveScript(input, context);
            // An empty script is treated as a missing one; the task fails before any progress is
            // saved.
            if (script == null || script.Steps.Count == 0)
            {
                Utils.Logger.Warning($"[AutoTutorial] 未找到教程脚本 input='{input}'", nameof(RunTutorialAsync));
                UpdateStatus(taskId, AgentTaskState.Failed, 0, 0, $"未找到教程：{input}");
                AgentEventEmitter.Instance.EmitTaskComplete(taskId, false, 0, 0, $"未找到匹配的教程：{input}", 0, "");
                return;
            }

            int total = script.Steps.Count;

            // 恢复断点
            int resumeFromStep = 0;
            // Resume is asked for only when context["resume"] is exactly "true", compared
            // case-sensitively.
            if (context?.ContainsKey("resume") == true && context["resume"] == "true")
            {
                var record = await TutorialProgressStore.Instance.GetProgressAsync(script.TutorialId, taskCt)
                    .ConfigureAwait(false);
                // Example: with 5 steps and LastCompletedStep = 3 the run starts at index 3, the
                // fourth step; a value of 0 or 5, or a completed record, starts from the
                // beginning.
                if (record != null && !record.IsCompleted && record.LastCompletedStep > 0 && record.LastCompletedStep < total)
                {
                    resumeFromStep = record.LastCompletedStep;
                    Utils.Logger.Info($"[AutoTutorial] 断点续传  id={script.TutorialId}  resumeFrom={resumeFromStep}",
                        nameof(RunTutorialAsync));
                }
            }

            // On resume this reads the step after the last completed one, so only a LastCompletedStep
            // below the step count is used to resume.
            UpdateStatus(taskId, AgentTaskState.Executing, resumeFromStep, total, script.Steps[resumeFromStep].Title);

            // 新教程开始时保存初始进度
            if (resumeFromStep == 0)
            {
                // A fresh start writes step 0 first so a later resume finds a record even if the
                // first step never finishes.
                await TutorialProgressStore.Instance.SaveProgressAsync(
                    script.TutorialId, 0, total, false, 0, taskCt).ConfigureAwait(false);
            }

            // 逐步执行
            for (int i = resumeFromStep; i < total; i++)
            {
                // Stops between steps once the whole task is cancelled or timed out.
                taskCt.ThrowIfCancellationRequested();

                var step = script.Steps[i];
                _tutorialPlugin.SetContext(taskId, script.TutorialId, i);
                // Status done is the zero-based index of the current step, so it equals the number
                // of steps before it.
                UpdateStatus(taskId, AgentTaskState.Executing, i, total, step.Title);

                // 宣布步骤
                AgentEventEmitter.Instance.EmitPlanStep(taskId, i, total, step.Title, "Tutorial");

                // ── 单步软超时：StepTotalTimeoutSec（默认 90s）──────────
                using var stepCts = CancellationTokenSource.CreateLinkedTokenSource(taskCt);
                // Linked to taskCt, so a task timeout or cancellation also ends the current step.
                stepCts.CancelAfter(TimeSpan.FromSeconds(StepTotalTimeoutSec));
                var stepCt = stepCts.Token;

                try
                {
                    // False means every validation attempt failed; the step is not counted, no
                    // progress is saved, and the loop moves on to the next step.
                    if (!await ExecuteStepAsync(taskId, script.TutorialId, i, total, step, stepCt)
                        .ConfigureAwait(false)) continue;
                    completedSteps++;

                    // Stores i + 1 as the last completed step, which is the index a resume starts
                    // from. It uses taskCt rather than stepCt, so the step timer cannot interrupt
                    // this save.
                    await TutorialProgressStore.Instance.SaveProgressAsync(
                        script.TutorialId, i + 1, total, false, 0, taskCt).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stepCts.IsCancellationRequested && !taskCt.IsCancellationRequested)
                {
                    // ── 步骤软超时：跳过当前步骤，继续执行下一步 ────────
                    // 与整体任务取消区分：前者跳过单步，后者中止整个 Run
                    Utils.Logger.Warning(
                        $"[AutoTutorial] 步骤 {i} 超时（>{StepTotalTimeoutSec}s），跳过",
                        nameof(RunTutorialAsync));
                    // Tells the IPC peer that step i ended without success, then the loop
                    // continues with the next step.
                    IpcClient.Instance.Send("tutorial_step_done", new TutorialStepDonePayload
                    {
                        TaskId    = taskId,
                        StepIndex = i,
                        Success   = false,
                        Emotion   = "neutral",
                    });
                }
            }

            // 奖励
            int affectionDelta = Math.Min(completedSteps * 2, script.AffectionReward);
            // Steps skipped by timeout or by failed validation do not count, so any skipped step
            // makes the run report Cancelled rather than Completed; after a resume, the steps
            // completed before it are added to the steps run this time.
            bool isFullComplete = resumeFromStep + completedSteps == total;

            // Only a full run marks the record completed with the reward; a partial run keeps the
            // last saved step so it can be resumed later.
            if (isFullComplete)
            {
                await TutorialProgressStore.Instance.SaveProgressAsync(
                    script.TutorialId, total, total, true, affectionDelta, taskCt).ConfigureAwait(false);
            }

            // 完成推送
            AgentEventEmitter.Instance.EmitTaskComplete(
                taskId, isFullComplete,
                completedSteps, total,
                $"教程\"{script.Title}\"已完成！共 {completedSteps}/{total} 步",
                affectionDelta, "");

            // Reports only the steps completed in this run, even after a resume.
            IpcClient.Instance.Send("tutorial_complete", new TutorialCompletePayload
            {
                TaskId         = taskId,
                TutorialId     = script.TutorialId,
                CompletedSteps = completedSteps,
                TotalSteps     = total,
                AffectionDelta = affectionDelta,
            });

            // A partial run ends as Cancelled with the count of steps done in this run.
            UpdateStatus(taskId,
                isFullComplete ? AgentTaskState.Completed : AgentTaskState.Cancelled,
                completedSteps, total, null);

            // These counters are updated for partial runs as well as full ones.
            AppState.Instance.AgentCompletedTaskCount++;
            AppState.Instance.AgentTotalAffectionEarned += affectionDelta;
        }
        catch (OperationCanceledException) when (taskCts.IsCancellationRequested && ct.IsCancellationRequested is false)
        {
            // ── 任务级总超时 ────────────────────────────────────────────
            // 区分用户取消和任务级超时（TaskTimeoutSec 触发）
            Utils.Logger.Warning(
                $"[AutoTutorial] 任务超时（>{taskTimeoutSec}s）taskId={taskId}  done={completedSteps}",
                nameof(RunTutorialAsync));
            // The timeout and error paths report a total of 0 rather than the script's step count.
            UpdateStatus(taskId, AgentTaskState.Failed, completedSteps, 0, $"任务超时（>{taskTimeoutSec}s）");
            AgentEventEmitter.Instance.EmitTaskComplete(taskId, false, completedSteps, 0,
                $"教程超时（已完成 {completedSteps} 步）", 0, "");
        }
        catch (OperationCanceledException)
        {
            // Reached when the run's own token is cancelled, by CancelAsync, DisposeAsync or the
            // caller; unlike the other failure paths it emits no task-complete event.
            UpdateStatus(taskId, AgentTaskState.Cancelled, completedSteps, 0, "用户取消");
            Utils.Logger.Info($"[AutoTutorial] 任务取消 taskId={taskId}  done={completedSteps}", nameof(RunTutorialAsync));
        }
        catch (Exception ex)
        {
            // The status keeps the full message, but the event text is cut to its first 200
            // characters.
            Utils.Logger.Warning($"[AutoTutorial] 任务失败 taskId={taskId}: {ex.Message}", nameof(RunTutorialAsync));
            UpdateStatus(taskId, AgentTaskState.Failed, completedSteps, 0, ex.Message);
            AgentEventEmitter.Instance.EmitTaskComplete(taskId, false, completedSteps, 0,
                ex.Message.Length > 200 ? ex.Message[..200] : ex.Message, 0, "");
        }
        finally
        {
            // Cleared on every exit path, whichever task set it.
            AppState.Instance.ActiveAgentTaskId = string.Empty;
            // The linked source is removed but not disposed here.
            _cts.TryRemove(taskId, out _);
        }
    }

    /// <summary>
    /// Returns true after the success phrase plays, and false when all validation attempts fail;
    /// cancellation and timeouts come out as exceptions that RunTutorialAsync sorts out.
    /// </summary>
    private async Task<bool> ExecuteStepAsync(
        string taskId, string tutorialId, int stepIndex, int totalSteps,
        TutorialStep step, CancellationToken ct)
    {
        // 显示步骤标题（提前播报，给用户理解上下文的时间）
        _tutorialPlugin.ShowStep(step.Title, step.Instruction, step.AnchorKey, stepIndex, totalSteps, step.Emotion);

        // 执行演示操作
        if (step.Demo != null)
        {
            // The first demonstration uses the script's own delays; re-demos after a failure use
            // fixed ones.
            await _tutorialPlugin.DemoOperationAsync(
                step.Demo.Type, step.Demo.Target, step.Demo.Value, step.Demo.Keys,
                step.Demo.DelayBefore, step.Demo.DelayAfter, ct).ConfigureAwait(false);
        }

        // 等待用户动作验证
        if (step.UserActionRequired && step.Validation != null)
        {
            var v          = step.Validation;
            bool validated = false;
            int  attempt   = 0;

            // With MaxHintRetries = 2 this waits for the user up to three times, and only the
            // first two failures show a hint and re-demo, because the last failed wait falls
            // through without another demonstration.
            while (!validated && attempt <= MaxHintRetries)
            {
                ct.ThrowIfCancellationRequested();

                // Each wait uses the script's timeout and MaxRetryDemos, but all attempts together
                // are still bounded by the 90-second step token.
                var resultJson = await _tutorialPlugin.WaitForUserActionAsync(
                    v.Type, v.Selector, v.ExpectedText,
                    v.TimeoutSeconds, v.MaxRetryDemos, ct).ConfigureAwait(false);

                // Success is detected by a plain ordinal substring match, so the plugin must emit
                // exactly "success":true with no spaces for a step to count as validated.
                validated = resultJson.Contains("\"success\":true", StringComparison.Ordinal);

                if (!validated && attempt < MaxHintRetries)
                {
                    // 验证失败：显示提示 + 重演示
                    if (!string.IsNullOrEmpty(step.HintPhrase))
                        _tutorialPlugin.ShowHint(step.HintPhrase, step.AnchorKey);

                    // 重演示（如果有）
                    if (step.Demo != null)
                    {
                        // The re-demo waits 0.3 s before and 0.5 s after, whatever the step's own
                        // Demo delays are.
                        await _tutorialPlugin.DemoOperationAsync(
                            step.Demo.Type, step.Demo.Target, step.Demo.Value, step.Demo.Keys,
                            0.3f, 0.5f, ct).ConfigureAwait(false);
                    }
                }

                // Incremented after a success as well, but the loop condition ends the loop once
                // validated is true.
                attempt++;
            }

            // 三次验证均失败：本步不算完成，不播报成功
            if (!validated) return false;
        }
        else if (!step.UserActionRequired)
        {
            // 纯演示步骤：等待 AutoAdvanceDelay 后自动推进
            var delaySec = MathF.Max(0.5f, MathF.Min(step.AutoAdvanceDelay, 30f));
            // The delay is clamped to 0.5–30 seconds. Example: AutoAdvanceDelay 0 waits 0.5 s, 45
            // waits 30 s, 2 waits 2 s.
            await Task.Delay((int)(delaySec * 1000), ct).ConfigureAwait(false);
        }

        // 完成本步：情绪 + 成功语
        await _tutorialPlugin.StepCompleteAsync(step.SuccessPhrase, "react_positive", ct).ConfigureAwait(false);
        // Also reached at once when UserActionRequired is set but Validation is null, because
        // neither branch above runs and the step counts as done.
        return true;
    }

    /// <summary>
    /// Looks up the context's tutorial_id first, then the input as an id, then a keyword match on
    /// the input; returns null when all three miss.
    /// </summary>
    private static TutorialScript? ResolveScript(
        string input,
        IReadOnlyDictionary<string, string>? context)
    {
        // 优先通过 context 中的教程 ID 查找
        if (context != null && context.TryGetValue("tutorial_id", out var tid) && !string.IsNullOrEmpty(tid))
        {
            // An unknown tutorial_id falls through to the input lookups instead of failing.
            var byId = TutorialRegistry.Instance.GetById(tid);
            if (byId != null) return byId;
        }

        // 其次通过 input（直接传入 id）
        var direct = TutorialRegistry.Instance.GetById(input);
        if (direct != null) return direct;

        // 最后通过关键词模糊搜索
        return TutorialRegistry.Instance.FindBestMatch(input);
    }

    /// <summary>
    /// Unknown or finished task ids are ignored; for a running task, the run's catch blocks record
    /// it as a user cancellation.
    /// </summary>
    public Task CancelAsync(string taskId)
    {
        if (_cts.TryGetValue(taskId, out var cts))
            cts.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null for ids this instance never issued.
    /// </summary>
    public AgentTaskStatus? GetStatus(string taskId)
    {
        _tasks.TryGetValue(taskId, out var status);
        return status;
    }

    public Task ResumeWithConfirmAsync(string taskId, bool confirmed)
    {
        // The confirmation is only forwarded to the bridge with the task id.
        BRINOTROBridge.Instance.OnConfirmResponse(taskId, confirmed);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The task keeps its first StartedAt and gets a new update time, and the final field is always
    /// null here.
    /// </summary>
    private void UpdateStatus(string taskId, AgentTaskState state, int done, int total, string? desc)
    {
        _tasks.TryGetValue(taskId, out var existing);
        // StartedAt is carried over from the earlier status so only the update time moves.
        _tasks[taskId] = new AgentTaskStatus(taskId, OrchestratorId, state, done, total, desc,
            existing?.StartedAt ?? DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null);
    }

    /// <summary>
    /// Cancels every run still registered; each run then removes its own entry in its finally
    /// block.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        foreach (var cts in _cts.Values)
            cts.Cancel();
        return ValueTask.CompletedTask;
    }
}
