/*
 * Turns a free-text goal into a short plan and then runs that plan. It asks the chat client for
 * numbered step lines and parses them into step plans. Each step then runs in order through the
 * RPA executor or the McpFox bridge while the screen observer is active. ExecuteGoalAsync drives
 * the whole flow: plan, cap the plan, run each step through ExecuteStepWithRetryAsync and
 * ExecuteSingleStepAsync, then fold the collected outcomes into one result with FinishResult.
 * Progress and state strings go out through the shared AgentEventEmitter at each phase, and the
 * _isRunning flag lets one goal run at a time per instance.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Bridge.Rpa.McpFox;
using BRINOTRO.TrayTool.Bridge.Vision;
using Microsoft.Extensions.AI;


namespace BRINOTRO.TrayTool.Bridge.Orchestration;

/// <summary>
/// 动态 RPA 编排器（前台 AI 自主执行引擎）
/// 
/// 能力特点：
///   1. 自主推理：AI 接收目标 → 任务规划 → 逐步执行
///   2. 自适应重试：每步失败自动重试 2 次
/// </summary>
public sealed class DynamicRpaOrchestrator
{
    private readonly IChatClient _chatClient;
    private readonly CompositeRpaExecutor _rpa;
    private readonly ScreenStateObserver _screenObs;
    private readonly McpFoxBridgeClient? _mcpFox;
    /// <summary>
    /// In the shown code this is only reported in the plan-ready event and does not filter or block
    /// any step.
    /// </summary>
    private readonly string _riskPreference;
    /// <summary>
    /// Written by ExecuteGoalAsync and read through IsRunning; volatile so readers on other threads
    /// see the latest value.
    /// </summary>
    private volatile bool _isRunning;

    /// <summary>
    /// Upper bound on executed steps; extra planned steps are dropped, and the same number is
    /// written into the planning prompt.
    /// </summary>
    private const int MaxSteps = 10;
    /// <summary>
    /// Total attempts per step, first try included: 3 means one try plus two retries.
    /// </summary>
    private const int MaxRetryPerStep = 3;
    /// <summary>
    /// Pause between failed attempts, also passed to McpFox as its wait time.
    /// </summary>
    private const int StepVerifyWaitMs = 500;

    public DynamicRpaOrchestrator(
        IChatClient chatClient,
        CompositeRpaExecutor rpa,
        ScreenStateObserver screenObs,
        McpFoxBridgeClient? mcpFox = null,
        string riskPreference = "standard")
    {
        _chatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));
        _rpa = rpa ?? throw new ArgumentNullException(nameof(rpa));
        _screenObs = screenObs ?? throw new ArgumentNullException(nameof(screenObs));
        _mcpFox = mcpFox;
        _riskPreference = riskPreference;
    }

    public bool IsRunning => _isRunning;

    /// <summary>
    /// 执行目标驱动的动态 RPA 任务（核心入口）
    /// </summary>
    public async Task<DynamicTaskResult> ExecuteGoalAsync(
        string goal,
        CancellationToken ct = default)
    {
        // A second call while a goal is running returns at once with a result flagged as cancelled
        // and no steps, rather than waiting.
        if (_isRunning)
        {
            RpaLogger.Warn(RpaLogTag.DynamicRpa, "DynamicRPA 任务已在运行中，拒绝新任务");
            return new DynamicTaskResult { GoalText = goal, WasCancelled = true };
        }

        _isRunning = true;
        var sw = Stopwatch.StartNew();
        var outcomes = new List<StepOutcome>();

        try
        {
            // ===== Phase 1: AI 规划（推理出步骤列表）=====
            IPC_PushOcState("agent_planning");

            // An empty plan, including one caused by a failed or cancelled chat call, ends here
            // with a non-cancelled, zero-step result.
            var steps = await PlanStepsAsync(goal, ct);
            if (steps.Count == 0)
            {
                RpaLogger.Warn(RpaLogTag.DynamicRpa, "AI 规划返回空步骤列表");
                return FinishResult(goal, outcomes, sw.ElapsedMilliseconds, false);
            }

            // For example, a 12-step plan keeps steps 0 to 9.
            var limitedSteps = steps.Take(MaxSteps).ToList();
            AgentEventEmitter.Instance.Emit("dynamic_rpa_plan_ready", new
            {
                goal,
                totalSteps = limitedSteps.Count,
                steps = limitedSteps.Select(s => new { s.StepDesc, s.RiskLevel }),
                riskPreference = _riskPreference
            });

            // The goal is cut to its first 40 characters for the log line.
            RpaLogger.Info(RpaLogTag.DynamicRpa,
                $"DynamicRPA 规划完成: {limitedSteps.Count} 步 / 目标='{goal[..Math.Min(40, goal.Length)]}'");

            // ===== Phase 2: 逐步执行（带重试）=====
            await _screenObs.StartObserving(ct);

            try
            {
                IPC_PushOcState("dynamic_rpa_planning");

                for (int i = 0; i < limitedSteps.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();

                    var step = limitedSteps[i];
                    step.Status = "running";

                    // Each step gets its own retry loop, and its outcome is recorded whether it
                    // succeeded or failed, so later steps still run after a failure.
                    var outcome = await ExecuteStepWithRetryAsync(step, i, limitedSteps.Count, ct);
                    outcomes.Add(outcome);

                    if (outcome.Status == "failed")
                    {
                        RpaLogger.Warn(RpaLogTag.DynamicRpa,
                            $"步骤 {i+1}/{limitedSteps.Count} 失败: {outcome.Error}");
                        // 不中断：继续后续步骤（部分成功可用）
                    }
                }
            }
            finally
            {
                // Runs on normal completion, on failure and on cancellation inside the step loop.
                await _screenObs.StopObserving();
            }

            var final = FinishResult(goal, outcomes, sw.ElapsedMilliseconds, false);

            AgentEventEmitter.Instance.Emit("dynamic_rpa_complete", new
            {
                goal,
                succeededSteps = final.SucceededSteps,
                failedSteps = final.FailedSteps,
                elapsedMs = final.ElapsedMs
            });

            // Zero failed steps gives agent_task_complete; any failed step gives rpa_partial_fail.
            IPC_PushOcState(final.FailedSteps == 0 ? "agent_task_complete" : "rpa_partial_fail");
            return final;
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps the outcomes gathered so far and returns them flagged as
            // cancelled.
            RpaLogger.Info(RpaLogTag.DynamicRpa, "DynamicRPA 任务被取消");
            await _screenObs.StopObserving();
            return FinishResult(goal, outcomes, sw.ElapsedMilliseconds, true);
        }
        catch (Exception ex)
        {
            // Any other error is logged and also returns the partial outcomes, not flagged as
            // cancelled.
            RpaLogger.Error(RpaLogTag.DynamicRpa, "DynamicRPA 任务异常", ex);
            await _screenObs.StopObserving();
            return FinishResult(goal, outcomes, sw.ElapsedMilliseconds, false);
        }
        finally
        {
            // Cleared on every exit path so the next goal can start.
            _isRunning = false;
        }
    }

    /// <summary>
    /// 中止当前任务
    /// </summary>
    public void AbortCurrent()
    {
        // 由 CancellationToken 机制处理
    }

    /// <summary>
    /// Phase 1: AI 规划 — 将目标分解为 2-8 个可执行步骤
    /// </summary>
    private async Task<List<DynamicRpaStepPlan>> PlanStepsAsync(
        string goal,
        CancellationToken ct)
    {
        // The prompt fixes the line format that ParseStepPlans reads: a step label, a colon, then
        // fields separated by '|'.
        var planPrompt = $"""
你是一个桌面自动化助手。请将以下目标拆分为 2–8 个可执行的操作步骤。
每步格式（严格按此格式，每步一行）：
步骤N: 操作描述 | 目标描述 | 风险等级（safe/standard/sensitive/critical） | 操作类型（click/type/scroll/fox_interact）

目标：{goal}

注意：
- 浏览器操作优先使用 fox_interact 类型
- 文字输入操作在操作描述中用 [输入: 内容] 标注
- 最多 {MaxSteps} 步，必要时合并步骤
""";

        try
        {
            // Any exception here, cancellation included, is logged and becomes an empty list.
            var text = await _chatClient.GetTextAsync(planPrompt, ct);
            return ParseStepPlans(text);
        }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.DynamicRpa, "AI 步骤规划失败", ex);
            return [];
        }
    }

    /// <summary>
    /// 解析 AI 规划返回的步骤文本
    /// </summary>
    private static List<DynamicRpaStepPlan> ParseStepPlans(string raw)
    {
        var steps = new List<DynamicRpaStepPlan>();
        // Blank lines are dropped here; a trailing '\r' from CRLF text is removed by the Trim
        // below.
        var lines = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        int idx = 0;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Only lines starting with 步骤 or a digit are considered, so prose around the list is
            // skipped.
            if (!line.StartsWith("步骤", StringComparison.Ordinal) && !char.IsDigit(line.FirstOrDefault()))
                continue;

            // 格式：步骤N: 操作 | 目标 | 风险等级 | 操作类型
            var colonIdx = line.IndexOf(':', StringComparison.Ordinal);
            // Only an ASCII ':' is searched for, and a line without one is skipped.
            if (colonIdx < 0) continue;

            var content = line[(colonIdx + 1)..].Trim();
            var parts = content.Split('|');
            // A description and a target are both required. For example, '步骤1: 打开设置 | 设置按钮' gets
            // risk 'safe' and action 'click' by default.
            if (parts.Length < 2) continue;

            var stepDesc = parts[0].Trim();
            var targetDesc = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            var riskLevel = parts.Length > 2 ? parts[2].Trim().ToLower() : "safe";
            var actionType = parts.Length > 3 ? parts[3].Trim().ToLower() : "click";

            // 检查 [输入: ...] 标注
            string? actionValue = null;
            // A '[输入: ...]' tag overrides the fourth field: '填写 [输入: abc]' yields ActionValue
            // 'abc' and ActionType 'type'. The lazy match stops at the first ']'.
            var inputMatch = System.Text.RegularExpressions.Regex.Match(
                stepDesc, @"\[输入:\s*(.+?)\]");
            if (inputMatch.Success)
            {
                actionValue = inputMatch.Groups[1].Value;
                actionType = "type";
            }

            // idx advances only for accepted lines, so StepIndex runs 0, 1, 2 and so on without
            // gaps.
            steps.Add(new DynamicRpaStepPlan
            {
                StepIndex = idx++,
                StepDesc = stepDesc,
                TargetDesc = targetDesc,
                RiskLevel = riskLevel,
                ActionType = actionType,
                ActionValue = actionValue
            });
        }

        return steps;
    }

    /// <summary>
    /// Phase 2: 执行单个步骤（带重试）
    /// </summary>
    private async Task<StepOutcome> ExecuteStepWithRetryAsync(
        DynamicRpaStepPlan step,
        int stepIdx,
        int totalSteps,
        CancellationToken ct)
    {
        // Times the whole step, retries and waits included.
        var sw = Stopwatch.StartNew();

        // Attempts 0 and 1 are followed by a 500 ms wait on failure and attempt 2 is not, so a
        // step that always fails spends 1000 ms waiting.
        for (int retry = 0; retry < MaxRetryPerStep; retry++)
        {
            ct.ThrowIfCancellationRequested();

            AgentEventEmitter.Instance.Emit("dynamic_rpa_step_progress", new
            {
                stepIndex = stepIdx,
                totalSteps,
                stepDesc = step.StepDesc,
                status = "running",
                retry
            });

            IPC_PushOcState("rpa_working_light");

            RpaActionResult result;
            try
            {
                // A cancellation thrown inside the action is caught below like any error, but the
                // check at the top of the next attempt or the delay rethrows it.
                result = await ExecuteSingleStepAsync(step, ct);
            }
            catch (Exception ex)
            {
                RpaLogger.Error(RpaLogTag.DynamicRpa,
                    $"步骤 {stepIdx+1} 执行异常", ex);
                result = new RpaActionResult(false, null, ex.Message, "dynamic_rpa");
            }

            if (result.Success)
            {
                step.Status = "succeeded";
                RpaLogger.Info(RpaLogTag.DynamicRpa,
                    $"步骤 {stepIdx+1}/{totalSteps} 成功: {step.StepDesc[..Math.Min(40, step.StepDesc.Length)]}");
                AgentEventEmitter.Instance.Emit("dynamic_rpa_step_progress", new
                {
                    stepIndex = stepIdx,
                    totalSteps,
                    status = "succeeded"
                });

                return new StepOutcome
                {
                    StepIndex = stepIdx,
                    Status = "succeeded",
                    DurationMs = sw.ElapsedMilliseconds
                };
            }

            // 重试前等待
            if (retry < MaxRetryPerStep - 1)
            {
                // Logs '1/2' after the first failure and '2/2' after the second.
                RpaLogger.Debug(RpaLogTag.DynamicRpa,
                    $"步骤 {stepIdx+1} 失败，{retry+1}/{MaxRetryPerStep-1} 次重试");
                await Task.Delay(StepVerifyWaitMs, ct);
            }
        }

        // Reached only after all three attempts failed.
        step.Status = "failed";
        AgentEventEmitter.Instance.Emit("dynamic_rpa_step_progress", new
        {
            stepIndex = stepIdx,
            totalSteps,
            status = "failed"
        });

        return new StepOutcome
        {
            StepIndex = stepIdx,
            Status = "failed",
            Error = $"步骤 '{step.StepDesc}' 在 {MaxRetryPerStep} 次重试后仍失败",
            DurationMs = sw.ElapsedMilliseconds
        };
    }

    /// <summary>
    /// 执行单一 RPA 操作
    /// </summary>
    private async Task<RpaActionResult> ExecuteSingleStepAsync(
        DynamicRpaStepPlan step,
        CancellationToken ct)
    {
        // 先观察当前屏幕状态
        var screenState = _screenObs.CurrentState;

        // 构建选择器
        var selector = BuildSelector(step);

        // The screen state read above is used only by the fox_interact branch. Any other
        // ActionType besides type and scroll, unrecognised text included, becomes a click. A null
        // or non-numeric ActionValue gives a scroll delta of 0.
        return step.ActionType switch
        {
            "type" =>
                await _rpa.TypeTextAsync(selector, step.ActionValue ?? string.Empty, ct: ct),

            "scroll" =>
                await _rpa.ScrollAsync(selector, int.TryParse(step.ActionValue, out var delta) ? delta : 0, ct: ct),

            "fox_interact" =>
                await ExecuteFoxInteractAsync(step, screenState, ct),

            _ =>
                await _rpa.ClickAsync(selector, ct: ct)
        };
    }

    /// <summary>
    /// 根据步骤信息构建 RpaSelector
    /// </summary>
    private static RpaSelector BuildSelector(DynamicRpaStepPlan step)
    {
        var target = step.TargetDesc;

        // '#login' or '.btn' is treated as CSS, '//div[@id]' as XPath, and anything else, empty
        // text included, as a name match.
        if (target.StartsWith('#') || target.StartsWith('.'))
            return RpaSelector.ByCss(target);

        if (target.StartsWith("//"))
            return RpaSelector.ByXPath(target);

        return RpaSelector.ByName(target);
    }

    /// <summary>
    /// McpFOX 辅助交互
    /// </summary>
    private async Task<RpaActionResult> ExecuteFoxInteractAsync(
        DynamicRpaStepPlan step,
        ScreenState screenState,
        CancellationToken ct)
    {
        // A null or unavailable bridge fails without being called, and the retry loop then repeats
        // the same failure.
        if (_mcpFox?.IsAvailable != true)
            return new RpaActionResult(false, null, "McpFOX 不可用，fox_interact 降级为 L1/L2",
                               "fox_interact");

        // A single action is sent, built from the step's target and value.
        var actions = new[]
        {
            new
            {
                actionType = step.ActionType == "type" ? "type" : "click",
                target = step.TargetDesc,
                value = step.ActionValue
            }
        };

        // Null is passed as the first argument, and the step wait time is reused as the bridge's
        // wait.
        var foxResult = await _mcpFox.InteractAsync(null, actions, StepVerifyWaitMs, ct);

        // A null result or a Success other than true counts as failure; the bridge's own error
        // text is used when present.
        return foxResult?.Success == true
            ? new RpaActionResult(true, null, null, "fox_interact")
            : new RpaActionResult(false, null, foxResult?.Error ?? "fox_interact 失败",
                               "fox_interact");
    }

    private static DynamicTaskResult FinishResult(
        string goal,
        List<StepOutcome> outcomes,
        long ms,
        bool cancelled)
    {
        // Counts come from executed outcomes, so TotalSteps is the number of steps run, not
        // planned; after a cancel it counts only finished steps. StepDetails is a read-only view
        // over the same list.
        return new DynamicTaskResult
        {
            GoalText = goal,
            TotalSteps = outcomes.Count,
            SucceededSteps = outcomes.Count(o => o.Status == "succeeded"),
            FailedSteps = outcomes.Count(o => o.Status == "failed"),
            StepDetails = outcomes.AsReadOnly(),
            ElapsedMs = ms,
            WasCancelled = cancelled
        };
    }

    private static void IPC_PushOcState(string state)
    {
        // Each state string goes out as one oc_emotion_update event carrying only that string.
        AgentEventEmitter.Instance.Emit("oc_emotion_update", new { state });
    }
}

// DynamicRpaStepPlan (the same members) is built from AutoConfigOrchestrator.cs.
