/*
 * Takes a user request, records it as a task, and returns the task id right away while the work
 * runs on a background thread. The background run tries three paths in order. It first tries a
 * skill whose trigger matches the input, then a workflow whose quick route is Direct. Otherwise it
 * classifies the request and picks one of three chat-based modes: a single streamed reply, a
 * planned list of steps answered one by one, or up to six rounds that stop early when the model
 * signals completion. Task status records and cancellation sources sit in two concurrent
 * dictionaries keyed by task id. Status records are replaced whole on each update, and a task's
 * cancellation source is removed when its run ends.
 */
using System.Collections.Concurrent;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Skills;
using BRINOTRO.TrayTool.Bridge.Plugins;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;
using Microsoft.Extensions.AI;

namespace BRINOTRO.TrayTool.Bridge.Orchestration;

/// <summary>
/// 多模式智能调度器：分析任务复杂度并选择最优执行路径。
/// 简单任务 → Selector 直接执行；
/// 顺序任务 → Handoff 步骤规划后逐步执行；
/// 复杂规划 → Magentic 迭代（研究 → 规划 → 执行 → 验证）。
/// </summary>
public sealed class OmniAssistantOrchestrator : IAgentOrchestrator, IAsyncDisposable
{
    public string OrchestratorId => "omni-assistant";

    /// <summary>
    /// Status records by task id; nothing here removes them, so GetStatus can still report a task's
    /// final state after it ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentTaskStatus> _tasks = new();
    /// <summary>
    /// Cancellation sources for runs in flight; CancelAsync and DisposeAsync cancel through them,
    /// and the finally block of RunOmniTaskAsync removes each one.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _cts = new();
    private readonly IChatClient _chatClient;
    private readonly OmniIntentClassifier _classifier;

    /// <summary>
    /// 单次响应最大字符数；超出则截断，防止极长输出撑爆 UI 内存。
    /// </summary>
    private const int MaxResponseChars = 4000;

    /// <summary>
    /// Handoff 模式最大步骤数；超出部分丢弃，防止过度规划。
    /// </summary>
    private const int MaxHandoffSteps = 10;

    /// <summary>
    /// Magentic 模式最大迭代轮次；防止无限循环。
    /// </summary>
    private const int MaxMagenticIter = 6;

    public OmniAssistantOrchestrator(IChatClient chatClient)
    {
        _chatClient = chatClient;
        // The classifier shares the same chat client, so classification and execution go to the
        // same model endpoint.
        _classifier = new OmniIntentClassifier(chatClient);
    }

    /// <summary>
    /// Does no setup beyond a log line; the orchestrator already holds everything it needs after
    /// construction.
    /// </summary>
    public Task InitializeAsync(CancellationToken ct = default)
    {
        Logger.Info("[OmniAssistant] Orchestrator 初始化完成（S03 Skills + RPA + Memory）", "InitializeAsync");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The returned string is the new task id, not the answer; results reach callers only through
    /// emitted events and the status record.
    /// </summary>
    public async Task<string> ExecuteAsync(
        string input,
        IReadOnlyDictionary<string, string>? context = null,
        CancellationToken ct = default)
    {
        // Format "N" gives 32 hex digits with no hyphens, so the 8-character prefix later used as
        // the session id is plain hex.
        var taskId = Guid.NewGuid().ToString("N");
        // Linked to the caller's token, so either that token or CancelAsync (which cancels this
        // source) stops the run.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cts[taskId] = cts;

        // Starts as Pending at 0 of 0 steps; this StartedAt value is carried forward by every
        // later UpdateStatus call.
        var status = new AgentTaskStatus(
            taskId, OrchestratorId, AgentTaskState.Pending, 0, 0, "分析任务",
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null);
        _tasks[taskId] = status;

        AgentEventEmitter.Instance.SetContext(taskId, OrchestratorId, 0);
        AgentEventEmitter.Instance.EmitTaskStart(taskId, input, 0,
            new[] { "File", "System", "Character" });

        AppState.Instance.ActiveAgentTaskId = taskId;
        AppState.Instance.ActiveAgentOrchestratorId = OrchestratorId;

        // 索引新任务到标准 IPC 层
        BRINOTROBridge.Instance.IndexTask(taskId, OrchestratorId);

        // Not awaited: every outcome of the run is reported from inside RunOmniTaskAsync, which
        // catches its own exceptions.
        _ = Task.Run(() => RunOmniTaskAsync(taskId, input, context, cts.Token), cts.Token);
        return taskId;
    }

    private async Task RunOmniTaskAsync(
        string taskId,
        string input,
        IReadOnlyDictionary<string, string>? context,
        CancellationToken ct)
    {
        UpdateStatus(taskId, AgentTaskState.Planning, 0, 1, "AI 正在分类任务...");

        // 任务级超时：从配置读取（默认 300s）
        var taskTimeoutSec = Config.ConfigurationManager.Instance.Current.Agent?.TaskTimeoutSec ?? 300;
        // A separate source lets the catch filters below tell a timeout apart from a cancel; with
        // Agent or TaskTimeoutSec null the limit is 300 seconds.
        using var taskCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        taskCts.CancelAfter(TimeSpan.FromSeconds(taskTimeoutSec));
        var taskCt = taskCts.Token;

        // The first 8 hex digits of the task id, so every task reads and writes its own memory
        // session.
        var sessionId = taskId[..8];
        try
        {
            // ① 先查 Skills（确定性流程最高优先级）
            var skillMatch = await SkillRegistry.Instance.FindByTriggerAsync(input, default);
            if (skillMatch != null)
            {
                Logger.Info($"[OmniAssistant] 技能快速路由 → skillId={skillMatch.SkillId}", "RunOmniTaskAsync");
                var skillPlugin = new SkillsPlugin();
                skillPlugin.SetContext(taskId);
                // The skill gets "{}" as its arguments, so nothing from the input is passed to it
                // beyond the trigger match.
                var skillResult = await skillPlugin.ExecuteSkillAsync(skillMatch.SkillId, "{}", taskCt);
                taskCt.ThrowIfCancellationRequested(); // the plugin turns a cancel into text: report it as Cancelled
                // A missing LastResult counts as failure with 0 completed steps; the total
                // reported is the matched skill's step count.
                var skillOk = skillPlugin.LastResult?.Success == true;
                var skillDone = skillPlugin.LastResult?.CompletedSteps ?? 0;
                AgentEventEmitter.Instance.EmitTaskComplete(taskId, skillOk,
                    skillDone, skillMatch.Steps.Count, skillResult, skillOk ? 3 : 0, "");
                UpdateStatus(taskId, skillOk ? AgentTaskState.Completed : AgentTaskState.Failed, skillDone, skillMatch.Steps.Count, null, skillOk ? null : skillResult);
                if (skillOk) { AppState.Instance.AgentCompletedTaskCount++; AppState.Instance.AgentTotalAffectionEarned += 3; }
                return;
            }

            // ② 自描述工作流快速路径：命中的工作流直接执行，不走 AI 规划
            var wfMatch = Workflow.WorkflowPlanner.Instance.QuickRoute(input);
            // Only a Direct match is run here; weaker workflow matches fall through to
            // classification.
            if (wfMatch is { Confidence: Workflow.WorkflowConfidence.Direct })
            {
                Logger.Info($"[OmniAssistant] 工作流规则路由 → def={wfMatch.Definition.Id} route={wfMatch.Route}", "RunOmniTaskAsync");
                var wfRunId = await Task.Run(
                    () => Workflow.WorkflowEngine.Instance.Start(
                        wfMatch.Definition, wfMatch.Params,
                        CLI.Contracts.CliSource.Agent, taskCt), taskCt);
                // Success here means only that Start returned a non-empty run id, so the task is
                // marked 1 of 1 without waiting for the workflow to finish.
                var wfOk = !string.IsNullOrEmpty(wfRunId);
                AgentEventEmitter.Instance.EmitTaskComplete(
                    taskId, wfOk, 1, 1, (wfOk ? wfMatch.Note + "（runId=" + wfRunId + "，workflow.status 可查）" : wfMatch.Note), 3, "");
                UpdateStatus(taskId, wfOk ? AgentTaskState.Completed : AgentTaskState.Failed, wfOk ? 1 : 0, 1, null, wfOk ? null : wfMatch.Note);
                if (wfOk) { AppState.Instance.AgentCompletedTaskCount++; AppState.Instance.AgentTotalAffectionEarned += 3; }
                return;
            }

            // ③ 意图分类：确定任务复杂度
            var classification = await _classifier.ClassifyAsync(input, taskCt);
            Logger.Info(
                $"[OmniAssistant] 分类结果  complexity={classification.Complexity}  " +
                $"steps={classification.EstimatedSteps}  conf={classification.Confidence:F2}  " +
                $"method={classification.Method}  taskId={taskId}",
                "RunOmniTaskAsync");

            // ④ 广播规划步骤（让 UI 知道即将使用哪种模式）
            AgentEventEmitter.Instance.EmitPlanStep(
                taskId, 0, classification.EstimatedSteps,
                $"路由模式：{classification.Complexity}（{classification.Method}）", "Character");

            // ⑤ 构建记忆上下文
            var memoryContext = await AgentMemoryService.Instance.GetContextAsync(sessionId, OrchestratorId, taskCt);

            // ⑥ 根据复杂度调用相应执行模式
            string finalResponse = classification.Complexity switch
            {
                TaskComplexity.Simple   => await RunSimpleAsync(taskId, input, context, memoryContext, taskCt),
                TaskComplexity.Handoff  => await RunHandoffAsync(taskId, input, context, memoryContext, classification.EstimatedSteps, taskCt),
                TaskComplexity.Magentic => await RunMagenticAsync(taskId, input, context, memoryContext, taskCt),
                _                       => await RunSimpleAsync(taskId, input, context, memoryContext, taskCt)
            };

            // ⑦ 保存记忆（短 + 长 + 跨会话 Vector 沉淀，供 RAG 复现）
            if (!string.IsNullOrWhiteSpace(finalResponse))
            {
                // Runs only for a non-blank response and stores the first 50 characters of the
                // input and 100 of the response; for an 80-character input only 50 are kept. A
                // failure here is not caught locally, so it fails the whole task.
                await AgentMemoryService.Instance.SaveAsync(
                    sessionId, OrchestratorId,
                    $"任务: {input[..Math.Min(50, input.Length)]} → {finalResponse[..Math.Min(100, finalResponse.Length)]}",
                    importance: 6, ct: taskCt);
                // 跨会话 Vector 沉淀
                try
                {
                    // Unlike the session save above, a failure here is logged at debug level and
                    // swallowed, and the task still completes.
                    await VectorMemoryService.Instance.SaveAsync(
                        "global",
                        $"任务: {input[..Math.Min(50, input.Length)]} → {finalResponse[..Math.Min(100, finalResponse.Length)]}",
                        tier: MemoryTier.Mid, importance: 6, category: "task_summary", ct: taskCt);
                }
                catch (Exception vex) { Logger.Debug($"[OmniAssistant] 跨会话记忆沉淀失败（非阻断）: {vex.Message}", "RunOmniTaskAsync"); }
            }

            // Every classified mode reports 1 of 1 step and the same reward, whatever the number
            // of Handoff steps or Magentic rounds.
            const int affectionReward = 3;
            const int steps = 1;
            const int doneSteps = 1;

            // 截断响应（防止极长响应直接渲染到 UI）
            if (finalResponse?.Length > 500)
                finalResponse = finalResponse[..500] + "…";
            // The response was just cut to 500 characters plus an ellipsis, so a 4,003-character
            // simple reply reaches the event as 501 characters; the memory saves above used the
            // full text.
            AgentEventEmitter.Instance.EmitTaskComplete(taskId, true, steps, doneSteps, finalResponse ?? "[无响应]", affectionReward, "");
            UpdateStatus(taskId, AgentTaskState.Completed, steps, doneSteps, null);
            AppState.Instance.AgentCompletedTaskCount++;
            AppState.Instance.AgentTotalAffectionEarned += affectionReward;
        }
        catch (OperationCanceledException) when (taskCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Reached only when the task-level timer fired while the outer token, which
            // CancelAsync also trips, was still live.
            Logger.Warning($"[OmniAssistant] 任务超时（>{taskTimeoutSec}s）taskId={taskId}", "RunOmniTaskAsync");
            UpdateStatus(taskId, AgentTaskState.Failed, 0, 0, null, $"任务超时（>{taskTimeoutSec}s）");
            AgentEventEmitter.Instance.EmitTaskComplete(taskId, false, 0, 0,
                $"任务执行超时（{taskTimeoutSec}s）", 0, "");
        }
        catch (OperationCanceledException)
        {
            // A cancelled task emits no completion event; only its status changes, with the state
            // passed as the description.
            UpdateStatus(taskId, AgentTaskState.Cancelled, 0, 0, "用户取消");
            Logger.Info($"[OmniAssistant] 任务取消 taskId={taskId}", "RunOmniTaskAsync");
        }
        catch (Exception ex)
        {
            // The full message goes into the status record, while the event gets at most 200
            // characters.
            Logger.Warning($"[OmniAssistant] 任务失败 taskId={taskId}: {ex.Message}", "RunOmniTaskAsync");
            UpdateStatus(taskId, AgentTaskState.Failed, 0, 0, null, ex.Message);
            AgentEventEmitter.Instance.EmitTaskComplete(taskId, false, 0, 0,
                ex.Message.Length > 200 ? ex.Message[..200] : ex.Message, 0, "");
        }
        finally
        {
            // Runs on every path, including timeout and cancel, so the shared active id is cleared
            // however the run ends.
            AppState.Instance.ActiveAgentTaskId = string.Empty;
            // After removal, CancelAsync for this id finds nothing and does nothing.
            _cts.TryRemove(taskId, out _);
        }
    }

    // ── 简单任务：单次 Selector 执行 ──────────────────────────────────────────

    private async Task<string> RunSimpleAsync(
        string taskId,
        string input,
        IReadOnlyDictionary<string, string>? context,
        string memoryContext,
        CancellationToken ct)
    {
        // Reports 0 of 1 step since the whole task is a single model call.
        UpdateStatus(taskId, AgentTaskState.Executing, 0, 1, "AI 正在处理...");

        var chatMessages = new List<ChatMessage>();
        var systemContent = new System.Text.StringBuilder();
        systemContent.Append("你是 BRINOTRO 桌面助手。分析用户任务，简洁执行。用中文回复。");
        if (!string.IsNullOrEmpty(memoryContext))
            systemContent.Append("\n\n").Append(memoryContext);
        chatMessages.Add(new ChatMessage(ChatRole.System, systemContent.ToString()));
        chatMessages.Add(new ChatMessage(ChatRole.User, input));
        // Context lands as a second system message after the user message, not merged into the
        // first one.
        AppendContextMessages(chatMessages, context);

        var responseBuilder = new System.Text.StringBuilder(512);
        // Streaming lets the read stop early. The length check runs after each append, so the
        // result can exceed 4000 characters by up to one chunk.
        await foreach (var update in _chatClient.GetStreamingResponseAsync(chatMessages, cancellationToken: ct))
        {
            if (!string.IsNullOrEmpty(update.Text))
            {
                responseBuilder.Append(update.Text);
                if (responseBuilder.Length > MaxResponseChars)
                    break;
            }
        }

        return responseBuilder.Length > 0 ? responseBuilder.ToString() : "[无响应]";
    }

    // ── Handoff 模式：规划 → 逐步执行 ─────────────────────────────────────────

    private async Task<string> RunHandoffAsync(
        string taskId,
        string input,
        IReadOnlyDictionary<string, string>? context,
        string memoryContext,
        int estimatedSteps,
        CancellationToken ct)
    {
        // Uses the classifier's estimate as the total until the model's plan is parsed.
        UpdateStatus(taskId, AgentTaskState.Executing, 0, estimatedSteps, "Handoff 规划中...");

        // Step 1：规划步骤（非流式，获取完整步骤列表）
        var planMessages = new List<ChatMessage>
        {
            new(ChatRole.System,
                "你是任务规划助手。将用户任务分解为简洁执行步骤（每行一步，前缀序号，最多10步）。只输出步骤列表，不要解释。"),
            new(ChatRole.User, input)
        };
        AppendContextMessages(planMessages, context);

        var planResponse = await _chatClient.GetResponseAsync(planMessages, cancellationToken: ct);
        var planText = planResponse.Text ?? string.Empty;

        // 解析步骤
        var steps = planText
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Take(MaxHandoffSteps)
            .ToList();

        // Each non-blank line of the plan becomes a step, keeping whatever numbering or preamble
        // the model wrote, and only the first 10 are kept. An empty plan yields 0 steps, so the
        // loop below is skipped and only the header line is returned.
        Logger.Info($"[OmniAssistant] Handoff 步骤数={steps.Count}  taskId={taskId}",
            "RunHandoffAsync");

        var resultBuilder = new System.Text.StringBuilder();
        resultBuilder.AppendLine($"**执行计划（{steps.Count} 步）**");

        // Step 2：逐步执行
        for (var i = 0; i < steps.Count; i++)
        {
            // Checked before each step, so a cancel stops the run between model calls as well as
            // inside them.
            ct.ThrowIfCancellationRequested();

            // The status line cuts a step to 40 characters and the plan event to 60, each with an
            // ellipsis.
            var stepTitle = steps[i].Length > 40 ? steps[i][..40] + "…" : steps[i];
            UpdateStatus(taskId, AgentTaskState.Executing, i, steps.Count,
                $"步骤 {i + 1}：{stepTitle}");
            AgentEventEmitter.Instance.EmitPlanStep(taskId, i, steps.Count,
                steps[i].Length > 60 ? steps[i][..60] + "…" : steps[i], "Character");

            var stepMessages = new List<ChatMessage>();
            var stepSystem = new System.Text.StringBuilder("你是 BRINOTRO 桌面助手，正在执行多步任务中的一步。简洁执行。");
            if (!string.IsNullOrEmpty(memoryContext))
                stepSystem.Append("\n\n").Append(memoryContext);
            stepMessages.Add(new ChatMessage(ChatRole.System, stepSystem.ToString()));
            // Each step sees the original task and its own step text but not earlier steps'
            // results, so steps are answered independently.
            stepMessages.Add(new ChatMessage(ChatRole.User,
                $"原始任务：{input}\n\n当前步骤（{i + 1}/{steps.Count}）：{steps[i]}\n\n请执行此步骤并给出结果："));
            AppendContextMessages(stepMessages, context);

            var stepResponse = await _chatClient.GetResponseAsync(stepMessages, cancellationToken: ct);
            var stepResult = stepResponse.Text ?? "[无响应]";
            // Each step result is capped at 300 characters before it joins the transcript.
            if (stepResult.Length > 300) stepResult = stepResult[..300] + "…";

            resultBuilder.AppendLine($"\n**步骤 {i + 1}：** {steps[i]}");
            resultBuilder.AppendLine(stepResult);
        }

        return resultBuilder.ToString();
    }

    // ── Magentic 模式：迭代规划 + 执行 ────────────────────────────────────────

    private async Task<string> RunMagenticAsync(
        string taskId,
        string input,
        IReadOnlyDictionary<string, string>? context,
        string memoryContext,
        CancellationToken ct)
    {
        // The total is the round limit, not a real step count, because the number of rounds is
        // unknown until the model signals completion.
        UpdateStatus(taskId, AgentTaskState.Executing, 0, MaxMagenticIter, "Magentic 规划中...");

        var systemContent = new System.Text.StringBuilder(
            "你是 BRINOTRO 自主规划助手（Magentic 模式）。针对复杂任务：\n" +
            "1. 分析任务并规划步骤\n" +
            "2. 逐步执行，每轮完成一个阶段\n" +
            "3. 评估结果，如需要则调整计划\n" +
            "4. 当任务完成时以 \"[DONE]\" 结尾\n\n" +
            "用中文回复，每轮输出保持在300字以内。");
        if (!string.IsNullOrEmpty(memoryContext))
            systemContent.Append("\n\n").Append(memoryContext);

        var convMsgs = new List<ChatMessage>
        {
            new(ChatRole.System, systemContent.ToString()),
            new(ChatRole.User, input)
        };
        // Context is appended after the user input and then stays in the conversation for every
        // round.
        AppendContextMessages(convMsgs, context);

        var resultBuilder = new System.Text.StringBuilder();
        int iteration = 0;
        bool done = false;

        while (iteration < MaxMagenticIter && !done)
        {
            ct.ThrowIfCancellationRequested();
            iteration++;

            UpdateStatus(taskId, AgentTaskState.Executing, iteration, MaxMagenticIter,
                $"Magentic 迭代 {iteration}/{MaxMagenticIter}...");
            // The plan event uses a zero-based index, while the status line counts rounds from 1.
            AgentEventEmitter.Instance.EmitPlanStep(taskId, iteration - 1, MaxMagenticIter,
                $"迭代 {iteration}", "Character");

            var response = await _chatClient.GetResponseAsync(convMsgs, cancellationToken: ct);
            var reply = response.Text ?? "[无响应]";
            // The truncated text is what goes back into the conversation, so the model sees its
            // own reply cut at 400 chars in later rounds; the completion marker is looked for in
            // the whole reply.
            var text = reply.Length > 400 ? reply[..400] + "…" : reply;

            resultBuilder.AppendLine($"\n**迭代 {iteration}：**");
            resultBuilder.AppendLine(text);
            convMsgs.Add(new ChatMessage(ChatRole.Assistant, text));

            // 检测完成信号
            if (reply.Contains("[DONE]", StringComparison.OrdinalIgnoreCase) ||
                reply.Contains("[完成]", StringComparison.Ordinal))
            {
                // Set when the full reply contains [DONE] in any letter case or the exact Chinese
                // marker, wherever it appears in the text.
                done = true;
                Logger.Info($"[OmniAssistant] Magentic 检测到 [DONE]  iter={iteration}  taskId={taskId}",
                    "RunMagenticAsync");
            }
            else if (iteration < MaxMagenticIter)
            {
                // 注入继续指令
                convMsgs.Add(new ChatMessage(ChatRole.User,
                    "请继续下一步，或在任务完成时回复 [DONE]。"));
            }
        }

        // If all six rounds pass without a marker, the loop simply ends. The last round gets no
        // continuation prompt because no call follows it, and the transcript of every round is
        // returned.
        return resultBuilder.ToString();
    }

    // ── 工具方法 ──────────────────────────────────────────────────────────────

    private static void AppendContextMessages(List<ChatMessage> messages,
        IReadOnlyDictionary<string, string>? context)
    {
        // A null or empty context adds no message at all.
        if (context != null && context.Count > 0)
        {
            // Values longer than 200 characters are cut with an ellipsis; a null value prints as
            // nothing after the colon.
            var ctxLines = context.Select(kv => $"{kv.Key}: {(kv.Value?.Length > 200 ? kv.Value[..200] + "…" : kv.Value)}").ToList();
            messages.Add(new ChatMessage(ChatRole.System,
                $"[上下文]\n{string.Join("\n", ctxLines)}"));
        }
    }

    public Task CancelAsync(string taskId)
    {
        // An unknown or already finished id is ignored without error.
        if (_cts.TryGetValue(taskId, out var cts)) cts.Cancel();
        return Task.CompletedTask;
    }

    public AgentTaskStatus? GetStatus(string taskId)
        => _tasks.TryGetValue(taskId, out var s) ? s : null;

    public Task ResumeWithConfirmAsync(string taskId, bool confirmed)
    {
        // Confirmation is forwarded to the bridge by task id; this orchestrator keeps no
        // confirmation state of its own.
        BRINOTROBridge.Instance.OnConfirmResponse(taskId, confirmed);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces the record whole. StartedAt comes from the existing entry, or is the current time
    /// when the id has none.
    /// </summary>
    private void UpdateStatus(string taskId, AgentTaskState state, int done, int total, string? desc, string? error = null)
    {
        _tasks.TryGetValue(taskId, out var existing);
        _tasks[taskId] = new AgentTaskStatus(
            taskId, OrchestratorId, state, done, total, desc,
            existing?.StartedAt ?? DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, error);
    }

    public ValueTask DisposeAsync()
    {
        // Signals every running task to stop but does not wait for the runs to finish.
        foreach (var cts in _cts.Values) cts.Cancel();
        return ValueTask.CompletedTask;
    }
}
