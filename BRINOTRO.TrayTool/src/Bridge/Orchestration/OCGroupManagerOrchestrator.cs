/*
 * Runs a simulated group discussion among several chat-model personas on one topic and sends each
 * reply to the desktop pet over IPC. ExecuteAsync registers a task id, a cancellation source and a
 * status, starts RunGroupChatAsync in the background and returns the id at once. Callers then poll
 * GetStatus, stop the run through CancelAsync, or answer a pause through ResumeWithConfirmAsync.
 * The run picks speakers and orders them by speaking priority. It asks the chat client for one
 * reply per speaker, passing the transcript so far, and folds long transcripts into stored memory.
 * It can end early on a refused pause or an approving reviewer reply. The speaker set in
 * _activeAgents is replaced wholesale by InitializeAsync, AddExpertAsync, RemoveExpertAsync and
 * topic selection, while _tasks and _cts are keyed by task id and shared across runs.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Utils;
using Microsoft.Extensions.AI;

namespace BRINOTRO.TrayTool.Bridge.Orchestration;

/// <summary>
/// OCGroupManager Agent 协调器（双向闭环版）
/// 模拟多 Agent 讨论组，将 Agent 间对话转发到 TrayTool 桌宠气泡
/// </summary>
public sealed class OCGroupManagerOrchestrator : IAgentOrchestrator, IAsyncDisposable
{
    // ── 统一超时/截断参数 ────────────────────────────────────────────
    private readonly IChatClient _chatClient;
    /// <summary>
    /// This timeout is applied per speaker through a linked source, so one slow reply becomes a
    /// placeholder while the overall task deadline keeps running.
    /// </summary>
    private const int AgentReplyTimeoutSec = 60;   // 单 Agent 回复超时
    /// <summary>
    /// A longer reply is cut to this many characters and then gets an ellipsis, so a stored reply
    /// can be one character longer than the limit.
    /// </summary>
    private const int MaxAgentReplyChars = 500;   // 单 Agent 回复截断上限
    /// <summary>
    /// The delay is skipped after the final speaker. It honours the task token, so cancelling
    /// during the pause ends the run through the outer catch blocks.
    /// </summary>
    private const int DialogDelayMs = 1200;       // 相邻发言间隔
    // 上下文压缩参数
    private const int ContextCompressionThreshold = 20;  // dialogLines 超过此条数触发压缩
    // 最大轮次软上限（防止 Agent 列表过长导致超长讨论）
    private const int MaxTurns = 30;  // 超过此轮次强制结束讨论（防止 Agent 列表过长导致超长讨论）

    public string OrchestratorId => "oc-group-manager";

    /// <summary>
    /// Holds the latest status per task id. UpdateStatus replaces the whole entry instead of
    /// changing it.
    /// </summary>
    private readonly ConcurrentDictionary<string, AgentTaskStatus> _tasks = new();
    /// <summary>
    /// Holds one linked cancellation source per running task. CancelAsync and DisposeAsync look it
    /// up, and the run removes it when it ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _cts = new();

    // 当前激活的 Agent 列表（InitializeAsync 从配置加载，可被 MCP 工具动态修改）
    private GroupAgentConfig[] _activeAgents = _builtinAgents;

    // 最近一次按话题选取的专家组（用于识别 _activeAgents 仍处于自动选取状态）
    private GroupAgentConfig[]? _topicSelectedAgents;

    // Reviewer 滑动窗口（用于检测审核者共识以提前结束讨论）
    // 结构：最近 3 次 Reviewer 发言文本的队列（FIFO，超过 3 条则移除最旧的）
    private readonly Queue<string> _reviewerWindow = new(3);

    public OCGroupManagerOrchestrator(IChatClient chatClient)
    {
        _chatClient = chatClient;
    }

    /// <summary>
    /// Picks the speaker set once. It uses the configured members with a non-empty AgentId, mapped
    /// with inferred traits, or the built-in array when no members are configured. Keeping the
    /// built-in array by reference is what later tells RunGroupChatAsync to choose experts by
    /// topic.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // 从配置 Agent.GroupAgentConfigs 加载 Agent 组
        var agentConfig = ConfigurationManager.Instance.Current.Agent;
        if (agentConfig?.GroupAgentConfigs is { Count: > 0 })
        {
            _activeAgents = agentConfig.GroupAgentConfigs
                .Where(a => !string.IsNullOrEmpty(a.AgentId))
                .Select(MapConfigToGroupAgent)
                .ToArray();
            Logger.Info($"[GroupManager] 加载用户配置 Agent 组（{_activeAgents.Length} 个）", nameof(InitializeAsync));
        }
        else
        {
            _activeAgents = _builtinAgents;
            Logger.Info(
                $"[GroupManager] 使用内置 Agent 组（{_activeAgents.Length} 个），执行时将按话题动态替换",
                nameof(InitializeAsync));
        }
        await Task.CompletedTask;
    }

    public async Task<string> ExecuteAsync(
        string input,
        IReadOnlyDictionary<string, string>? context = null,
        CancellationToken ct = default)
    {
        // The full 32-hex-digit GUID identifies the task for status, cancellation and confirmation
        // routing. The 8-character session id tags IPC payloads and memory entries.
        var taskId = Guid.NewGuid().ToString("N");
        // 会话 ID：取 8 位短 ID
        var sessionId = Guid.NewGuid().ToString("N")[..8];

        // Linked to the caller's token, so either the caller or CancelAsync can stop the run. It
        // is stored before the run starts, so it can be cancelled at once.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cts[taskId] = cts;

        // The step total is taken from the current speaker set. RunGroupChatAsync may swap that
        // set for topic experts, and its first UpdateStatus then reports the new count.
        var status = new AgentTaskStatus(
            taskId, OrchestratorId, AgentTaskState.Pending,
            0, _activeAgents.Length, "初始化讨论组",
            DateTimeOffset.UtcNow, DateTimeOffset.UtcNow);
        _tasks[taskId] = status;

        // 设置运行时 Agent 上下文（供子 Agent 随口吐槽触发用）
        AgentEventEmitter.Instance.SetContext(taskId, OrchestratorId, stepIndex: 0);

        // AS.01 铺设：群聊开始事件
        AgentEventEmitter.Instance.EmitTaskStart(
            taskId: taskId,
            taskTitle: $"群组讨论：{input}",
            estimatedSteps: _activeAgents.Length,
            toolsRequired: ["Character"]);

        // AS.01 铺设：注册桌宠互动状态
        AppState.Instance.ActiveAgentTaskId = taskId;
        AppState.Instance.ActiveAgentOrchestratorId = OrchestratorId;

        // 注册任务索引（供中断/继续路由）
        BRINOTROBridge.Instance.IndexTask(taskId, OrchestratorId);

        // Not awaited. Exceptions inside the run are handled by its own catch blocks and turned
        // into status and events, so the caller only gets the task id.
        _ = Task.Run(async () => await RunGroupChatAsync(taskId, sessionId, input, context, cts.Token), cts.Token);
        return taskId;
    }

    private async Task RunGroupChatAsync(
        string taskId,
        string sessionId,
        string input,
        IReadOnlyDictionary<string, string>? context,
        CancellationToken ct)
    {
        // 内置默认组时，按话题动态选取专家
        if (_activeAgents == _builtinAgents || _activeAgents == _topicSelectedAgents)
            await SelectExpertsForTopicAsync(input);

        // Topic selection runs just before this update, so the reported total reflects the chosen
        // experts. The condition above compares array references: once AddExpertAsync or
        // RemoveExpertAsync builds a new array, neither reference matches and the modified group
        // is used unchanged.
        UpdateStatus(taskId, AgentTaskState.Executing, 0, _activeAgents.Length, "开始讨论...");

        // 整体超时（优先从配置读取，默认 300 秒）
        var taskTimeoutSec = ConfigurationManager.Instance.Current.Agent?.TaskTimeoutSec ?? 300;
        // The overall deadline is layered over the caller's token. The catch filters below compare
        // this source with the caller's token to tell a timeout apart from a cancellation.
        using var taskCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        taskCts.CancelAfter(TimeSpan.FromSeconds(taskTimeoutSec));
        var taskCt = taskCts.Token;

        var chatClient = _chatClient;
        // The transcript starts with the topic line. Each accepted reply is appended as "[name]
        // reply", and the whole list is joined into one user message for every speaker.
        var dialogLines = new List<string> { $"[话题] {input}" };

        // 读取群组历史记忆，拼进每个 Agent 的 prompt（首次为空，不影响正常流程）
        var memoryContext = await AgentMemoryService.Instance.GetContextAsync(sessionId, OrchestratorId, taskCt);

        // Counts replies actually added to the transcript, including placeholders for timeouts and
        // empty answers. The count drives progress, memory saving and the affection numbers.
        var completedAgents = 0;

        // 按发言优先级排序
        var orderedAgents = _activeAgents
            .OrderByDescending(a => a.Traits.ComputeSpeakingPriority())
            .ToList();

        // 早退门控：预先确定 reviewerAgentId（优先匹配 AgentId 含 reviewer/expert- 的 Agent）
        // 补充 "expert-" 覆盖（ExpertAgent 的 AgentId 前缀）；兜底为最后一个 Agent
        string? reviewerAgentId =
            orderedAgents.FirstOrDefault(a =>
                a.AgentId.Contains("reviewer", StringComparison.OrdinalIgnoreCase)
                || a.AgentId.Contains("expert-", StringComparison.OrdinalIgnoreCase)
            )?.AgentId
            ?? orderedAgents.LastOrDefault()?.AgentId
            ?? string.Empty;

        // 清空 Reviewer 滑动窗口（每次对话开始时重置）
        lock (_reviewerWindow) { _reviewerWindow.Clear(); }

        // With no speakers the loop body never runs: completedAgents stays 0, no memory is saved
        // and the run still reports success.
        try {
            // Counts completed passes. Each speaker appears once, so the cap only takes effect
            // with more than MaxTurns speakers; for example, 35 speakers give 30 turns.
            int turn = 0;

            // 依次发言，受轮次上限约束
            for (int i = 0; i < orderedAgents.Count && turn < MaxTurns; i++)
            {
                // Checked at the top of each pass, so a timeout or cancellation between speakers
                // ends the run before another model call.
                taskCt.ThrowIfCancellationRequested();
                var agent = orderedAgents[i];
                // Marks the final speaker by position. The flag becomes IsLast in the dialog
                // payload and suppresses the delay after the final reply.
                var isLast = i == orderedAgents.Count - 1;

                UpdateStatus(taskId, AgentTaskState.Executing,
                    i, orderedAgents.Count, $"{agent.AgentName} 正在发言...");

                // AS.01 铺设：轮次进度事件
                AgentEventEmitter.Instance.EmitPlanStep(taskId, i, orderedAgents.Count, $"{agent.AgentName} 发言", "Character");

                // 上下文压缩——dialogLines 超过阈值时压缩旧消息，保留最近 5 条
                // 先快照 dialogLines，异常时回滚
                if (dialogLines.Count > ContextCompressionThreshold)
                {
                    Logger.Info($"[GroupManager] 对话历史 {dialogLines.Count} 条，触发上下文压缩  taskId={taskId}", nameof(RunGroupChatAsync));
                    const int keepTail = 5;
                    // Example: 21 lines exceed the threshold of 20, so compressCount = 21 - 5 =
                    // 16. The first 16 lines, skipping blank ones, go to the summary and the last
                    // 5 remain. The topic line is among those compressed, so afterwards it reaches
                    // speakers only through the refreshed memory context.
                    var compressCount = dialogLines.Count - keepTail;
                    var compressLines = dialogLines
                        .Take(compressCount)
                        .Where(l => !string.IsNullOrWhiteSpace(l))
                        .Select(l => new ChatMessage(ChatRole.User, l))
                        .ToList();
                    // 保留快照（异常时可回滚）
                    var dialogLinesCopy = new List<string>(dialogLines);
                    // The copy is taken before any change, so a failure in summarising, reloading
                    // the context or sending the IPC note restores the full transcript. The run
                    // then continues uncompressed and tries again before the next speaker, since
                    // the count is still above the threshold.
                    try
                    {
                        await AgentMemoryService.Instance.SummarizeAndSaveAsync(sessionId, OrchestratorId, compressLines, _chatClient, taskCt);
                        // Lines are trimmed only after the summary call has returned.
                        var kept = dialogLines.TakeLast(keepTail).ToList();
                        dialogLines.Clear();
                        dialogLines.AddRange(kept);
                        // 刷新 memoryContext 以体现压缩后摘要
                        memoryContext = await AgentMemoryService.Instance.GetContextAsync(sessionId, OrchestratorId, taskCt);
                        IpcClient.Instance.Send("group_chat_compressed", new { sessionId, removedCount = compressCount });
                        Logger.Info($"[GroupManager] 上下文压缩完成，保留 {kept.Count} 条", nameof(RunGroupChatAsync));
                    }
                    catch (Exception ex)
                    {
                        dialogLines.Clear();
                        dialogLines.AddRange(dialogLinesCopy);  // 压缩失败回滚
                        Logger.Warning($"[GroupManager] 上下文压缩失败（已回滚）: {ex.Message}  taskId={taskId}", nameof(RunGroupChatAsync));
                    }
                }

                // 每个 Agent 独立 60s 超时
                using var agentCts = CancellationTokenSource.CreateLinkedTokenSource(taskCt);
                agentCts.CancelAfter(TimeSpan.FromSeconds(AgentReplyTimeoutSec));

                // Memory context is appended to the persona prompt, so each speaker sees stored
                // summaries as system text and the transcript as user text.
                var sysPrompt = new StringBuilder(agent.SystemPrompt);
                if (!string.IsNullOrEmpty(memoryContext))
                    sysPrompt.Append("\n\n").Append(memoryContext);

                var messages = new List<ChatMessage>
                {
                    new(ChatRole.System, sysPrompt.ToString()),
                    new(ChatRole.User, string.Join("\n", dialogLines) + $"\n\n请以{agent.AgentName}身份发表看法（100字以内）：")
                };

                string agentReply;
                try
                {
                    // Only the per-speaker token is passed. It is linked to the task token, so
                    // either deadline or a cancellation stops the request.
                    var resp = await chatClient.GetResponseAsync(messages, cancellationToken: agentCts.Token);
                    agentReply = resp.Text ?? string.Empty;
                }
                // 子 Agent 超时只影响本轮发言，不中断整个任务
                catch (OperationCanceledException) when (agentCts.IsCancellationRequested && !taskCt.IsCancellationRequested)
                {
                    // The filter lets this catch handle only the per-speaker timeout. When the
                    // task token is cancelled, the exception propagates to the outer handlers that
                    // end the run.
                    agentReply = $"[{agent.AgentName}：响应超时，已跳过]";
                    Logger.Warning($"[GroupManager] {agent.AgentName} 回复超时  taskId={taskId}", nameof(RunGroupChatAsync));
                }

                // 空回复兜底
                if (string.IsNullOrWhiteSpace(agentReply))
                    agentReply = $"[{agent.AgentName}：无回复]";

                // 单 Agent 截断到 500 字
                if (agentReply.Length > MaxAgentReplyChars)
                    agentReply = agentReply[..MaxAgentReplyChars] + "…";

                // 人工确认暂停点：检测 [PAUSE_FOR_HUMAN]
                if (agentReply.Contains("[PAUSE_FOR_HUMAN]", StringComparison.OrdinalIgnoreCase))
                {
                    // The marker is checked after truncation, so a marker placed beyond the 500th
                    // character is not seen.
                    Logger.Info($"[GroupManager] 检测到 [PAUSE_FOR_HUMAN]，暂停等待用户确认  taskId={taskId}", nameof(RunGroupChatAsync));
                    // 发送最近 3 条对话上下文给前端显示
                    var recentContext = dialogLines.TakeLast(3).ToArray();
                    // Status moves to WaitingConfirm before the IPC message goes out, so a status
                    // poll during the wait reports the pause.
                    UpdateStatus(taskId, AgentTaskState.WaitingConfirm, i, orderedAgents.Count, $"{agent.AgentName} 请求人工确认");
                    // The front end receives the last three transcript lines. The pausing agent's
                    // own reply is not yet among them.
                    IpcClient.Instance.Send("group_chat_pause", new
                    {
                        sessionId,
                        agentId = agent.AgentId,
                        agentName = agent.AgentName,
                        context = recentContext,
                        timeoutSeconds = 120,
                    });

                    // 阻塞等待用户确认（最长 120 秒）
                    var confirmed = await BRINOTROBridge.Instance.WaitForConfirmAsync(taskId, timeoutSeconds: 120, ct: taskCt);
                    // A true result continues the discussion. False, which the log calls a refusal
                    // or timeout, ends it.
                    if (confirmed) {
                        // Once confirmed, the marker is removed, so it appears neither in the
                        // bubble nor in the stored transcript.
                        agentReply = agentReply.Replace("[PAUSE_FOR_HUMAN]", "", StringComparison.OrdinalIgnoreCase).Trim();
                        IpcClient.Instance.Send("group_chat_resume", new { sessionId, taskId });
                        Logger.Info($"[GroupManager] 用户确认继续  taskId={taskId}", nameof(RunGroupChatAsync));
                    } else {
                        Logger.Info($"[GroupManager] 用户拒绝/超时，优雅结束  taskId={taskId}  completed={completedAgents}", nameof(RunGroupChatAsync));
                        // A closing bubble flagged as last is sent, so the pet sees the
                        // conversation end even though the remaining speakers never get a turn.
                        IpcClient.Instance.Send("oc_group_dialog", new OcGroupDialogPayload
                        {
                            SessionId = sessionId,
                            AgentId = agent.AgentId,
                            AgentName = agent.AgentName,
                            Content = $"[会话已暂停，已完成 {completedAgents} 轮讨论]",
                            Emotion = "neutral",
                            IsLast = true,
                        });
                        // return 前上报任务结束
                        UpdateStatus(taskId, AgentTaskState.PartialCompleted, completedAgents, orderedAgents.Count, "用户中止");
                        // Integer division halves the reward: 3 completed replies give an
                        // affection delta of 1.
                        AgentEventEmitter.Instance.EmitTaskComplete(
                            taskId        : taskId,
                            success       : false,
                            completedSteps: completedAgents,
                            totalSteps    : orderedAgents.Count,
                            resultSummary       : $"群组讨论被用户中止（已完成 {completedAgents} 轮）",
                            affectionDelta : completedAgents / 2);
                        AppState.Instance.ActiveAgentTaskId = string.Empty;
                        _cts.TryRemove(taskId, out _);
                        // The finally block below still runs after this return.
                        return;
                    }
                }

                // Timeout placeholders, empty-reply placeholders and confirmed replies are all
                // appended, so later speakers see them too.
                dialogLines.Add($"[{agent.AgentName}] {agentReply}");
                completedAgents++;

                // LAST 只由 Orchestrator 判断
                IpcClient.Instance.Send("oc_group_dialog", new OcGroupDialogPayload
                {
                    SessionId = sessionId,
                    AgentId = agent.AgentId,
                    AgentName = agent.AgentName,
                    Content = agentReply,
                    Emotion = agent.DefaultEmotion,
                    IsLast = isLast,
                });

                Logger.Debug(
                    $"[GroupManager] {agent.AgentName} 已发言  len={agentReply.Length}",
                    nameof(RunGroupChatAsync));

                // 滑动窗口 - 检测到 Reviewer 同意则提前终止（减少无效 Round）
                // 在发言成功后检查（失败发言不计入窗口）
                if (agent.AgentId == reviewerAgentId)
                {
                    // The same lock guards the clear at the start of a run, because the queue is
                    // an instance field shared by every run of this orchestrator.
                    lock (_reviewerWindow)
                    {
                        // Dequeuing before enqueuing keeps the queue at no more than three
                        // entries.
                        if (_reviewerWindow.Count >= 3) _reviewerWindow.Dequeue();
                        _reviewerWindow.Enqueue(agentReply);
                        // 窗口内任一发言含同意关键词（或 <50 字且含简短认可词）→ 提前结束
                        if (_reviewerWindow.Any(msg =>
                        {
                            var lower = msg.ToLowerInvariant();
                            return new[] { "同意", "赞成", "没有问题", "通过", "可以执行", "批准", "lgtm", "approve", "agreed" }
                                       .Any(kw => lower.Contains(kw, StringComparison.Ordinal))
                                   || (msg.Length < 50 && new[] { "好", "可以", "没问题" }
                                       .Any(kw => lower.Contains(kw, StringComparison.Ordinal)));
                        }))
                        {
                            Logger.Info($"[GroupManager] 滑动窗口检测到审核者共识，提前终止  taskId={taskId}",
                                nameof(RunGroupChatAsync));
                            // Breaking skips the delay and the turn count and falls through to
                            // memory saving and success reporting, with completedAgents below the
                            // speaker total.
                            break;
                        }
                    }
                }

                if (!isLast)
                    await Task.Delay(DialogDelayMs, taskCt);

                turn++;
            }

            // 群聊正常完成后写群组记忆（摘要）
            if (completedAgents > 0 && dialogLines.Count > 1)
            {
                // The topic is cut to its first 40 characters, and Math.Min keeps shorter topics
                // in range. dialogLines.Count > 1 requires at least one line beyond the first.
                var keyFinding = $"群组讨论摘要：{input[..Math.Min(40, input.Length)]} — {completedAgents} 轮";
                await AgentMemoryService.Instance.SaveAsync(
                    sessionId, OrchestratorId, keyFinding, importance: 5, ct: taskCt);
            }

            // AS.01 铺设：群聊完成，记录积分
            var credits = completedAgents;  // 每完成 1 轮发言 +1 积分（保守配置）
            // The affection delta equals the number of replies; for example, 3 speakers give 3.
            AgentEventEmitter.Instance.EmitTaskComplete(
                taskId        : taskId,
                success       : true,
                completedSteps: completedAgents,
                totalSteps    : orderedAgents.Count,
                resultSummary       : $"群组讨论完成（{completedAgents}/{orderedAgents.Count} 轮）",
                affectionDelta : credits);

            // Passing null leaves the finished task without a progress description.
            UpdateStatus(taskId, AgentTaskState.Completed, completedAgents, orderedAgents.Count, null);

            // 数据采集：任务成功，更新 AppState 统计
            AppState.Instance.AgentCompletedTaskCount++;
            AppState.Instance.AgentTotalAffectionEarned += credits;
        }
        catch (OperationCanceledException) when (taskCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // 整体超时（taskCts 超时触发，父 ct 未取消）
            // 注意：必须放在 user-cancel 分支之前，否则 taskCts 超时也会被误判为用户主动取消
            Logger.Warning($"[GroupManager] 任务超时（>{taskTimeoutSec}s）taskId={taskId}", nameof(RunGroupChatAsync));
            // A timeout counts as a failure with no affection, while the completed count still
            // shows how far the discussion got.
            UpdateStatus(taskId, AgentTaskState.Failed, completedAgents, orderedAgents.Count,
                $"任务超时（>{taskTimeoutSec}s）");
            AgentEventEmitter.Instance.EmitTaskComplete(
                taskId        : taskId,
                success       : false,
                completedSteps: completedAgents,
                totalSteps    : orderedAgents.Count,
                resultSummary       : $"群组讨论超时（已完成 {completedAgents} 轮）",
                affectionDelta : 0);
        }
        catch (OperationCanceledException)
        {
            // 用户主动取消（父 ct 已触发）
            UpdateStatus(taskId, AgentTaskState.Cancelled, completedAgents, orderedAgents.Count, "用户取消");
            // A cancellation by the caller only updates status and logs.
            Logger.Info($"[GroupManager] 任务取消 taskId={taskId}  completed={completedAgents}", nameof(RunGroupChatAsync));
        }
        catch (Exception ex)
        {
            // Any other exception from the memory service, IPC or chat client, apart from a
            // per-speaker timeout, marks the task failed.
            Logger.Warning($"[GroupManager] 群组讨论失败 taskId={taskId}: {ex.Message}", nameof(RunGroupChatAsync));
            UpdateStatus(taskId, AgentTaskState.Failed, completedAgents, orderedAgents.Count, ex.Message);
            // The summary is capped at the first 200 characters of the exception message.
            AgentEventEmitter.Instance.EmitTaskComplete(
                taskId        : taskId,
                success       : false,
                completedSteps: completedAgents,
                totalSteps    : orderedAgents.Count,
                resultSummary       : ex.Message.Length > 200 ? ex.Message[..200] : ex.Message,
                affectionDelta : 0);
        }
        finally
        {
            // AS.01 铺设：清除互动状态
            AppState.Instance.ActiveAgentTaskId = string.Empty;
            // Runs on every exit, including the paused return and the early stop. After this,
            // CancelAsync can no longer reach the run.
            _cts.TryRemove(taskId, out _);
        }
    }

    /// <summary>
    /// 动态加入专家 Agent（OCGroupManager 专家合流支持）
    /// 追加到当前 _activeAgents 列表，下次 ExecuteAsync 立即生效
    /// </summary>
    public async Task AddExpertAsync(ExpertRole role, CancellationToken ct = default)
    {
        // The registry entry supplies id, name, prompt, emotion and traits. The group entry gets
        // one reply and cannot be skipped.
        var expertCfg = ExpertAgentRegistry.Get(role);
        // 避免重复加入
        if (_activeAgents.Any(a => a.AgentId == expertCfg.AgentId))
        {
            // The duplicate check above uses exact, case-sensitive id equality, while
            // RemoveExpertAsync matches ids ignoring case.
            Logger.Info($"[GroupManager] 专家 {expertCfg.DisplayName} 已在 Agent 组中，跳过",
                nameof(AddExpertAsync));
            return;
        }
        var groupAgent = new GroupAgentConfig
        {
            AgentId = expertCfg.AgentId,
            AgentName = expertCfg.DisplayName,
            SystemPrompt = expertCfg.SystemPrompt,
            DefaultEmotion = expertCfg.DefaultEmotion,
            Traits = expertCfg.Traits,
            MaxReplies = 1,
            CanSkip = false,
        };
        // A new array replaces the field instead of changing the old one, so a run that has
        // already ordered its speakers keeps its own list. The new reference also no longer equals
        // the built-in or topic-selected arrays, so later runs skip topic selection.
        _activeAgents = _activeAgents.Append(groupAgent).ToArray();
        Logger.Info($"[GroupManager] 专家加入：{expertCfg.DisplayName}（{expertCfg.AgentId}）  " +
                    $"当前 {_activeAgents.Length} 个 Agent", nameof(AddExpertAsync));
        IpcClient.Instance.Send("group_chat_expert_added", new
        {
            agentId     = expertCfg.AgentId,
            agentName   = expertCfg.DisplayName,
            expertRole  = role.ToString(),
            totalAgents = _activeAgents.Length,
        });
        await Task.CompletedTask;
    }

    /// <summary>
    /// 动态移除专家成员（OCGroupManager 专家退出）
    /// 从 _activeAgents 中移除指定 AgentId，并通知 Pet 退出动画
    /// </summary>
    public async Task RemoveExpertAsync(string agentId)
    {
        // Both the lookup and the filter ignore case, so "REVIEWER" removes the built-in
        // "reviewer" entry.
        var target = _activeAgents.FirstOrDefault(
            a => a.AgentId.Equals(agentId, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            Logger.Warning($"[GroupManager] RemoveExpert: 未找到 agentId={agentId}", nameof(RemoveExpertAsync));
            return;
        }
        // Every entry with a matching id is dropped. Like AddExpertAsync, this assigns a new
        // array, which stops topic-based reselection for later runs.
        _activeAgents = _activeAgents
            .Where(a => !a.AgentId.Equals(agentId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        Logger.Info($"[GroupManager] 专家退出：{target.AgentName}（{agentId}）  " +
                    $"剩余 {_activeAgents.Length} 个 Agent", nameof(RemoveExpertAsync));
        IpcClient.Instance.Send("group_chat_expert_left", new
        {
            agentId,
            agentName   = target.AgentName,
            message     = $"{target.AgentName} 已退出当前讨论组。",
            totalAgents = _activeAgents.Length,
        });
        await Task.CompletedTask;
    }

    /// <summary>
    /// 规则引擎——根据任务特征自动选取专家组（返回 Task）
    /// </summary>
    private async Task SelectExpertsForTopicAsync(string topic)
    {
        // maxCount limits the group to three experts. The registry decides how experts are matched
        // to the topic.
        var selected = ExpertAgentRegistry.SelectForTopic(topic, maxCount: 3);
        // This overwrites the shared _activeAgents and records the result, so later runs recognise
        // it and select again by topic.
        _activeAgents = selected.Select(e => new GroupAgentConfig
        {
            AgentId        = e.AgentId,
            AgentName      = e.DisplayName,
            SystemPrompt   = e.SystemPrompt,
            DefaultEmotion = e.DefaultEmotion,
            Traits         = e.Traits,
            MaxReplies     = 1,
            CanSkip        = false,
        }).ToArray();
        _topicSelectedAgents = _activeAgents;
        // The topic in the log is cut to 30 characters, using the same Math.Min guard as the
        // memory summary.
        Logger.Info($"[GroupManager] S04 自动选取专家组（{_activeAgents.Length} 个）：" +
                    $"{string.Join("、", _activeAgents.Select(a => a.AgentName))}  " +
                    $"topic='{topic[..Math.Min(30, topic.Length)]}'",
                    nameof(SelectExpertsForTopicAsync));
        await Task.CompletedTask;
    }

    /// <summary>将用户配置的 AgentGroupMemberConfig 映射为 GroupAgentConfig（含特质向量）</summary>
    private static GroupAgentConfig MapConfigToGroupAgent(AgentGroupMemberConfig cfg)
    {
        // 根据 agentId 推断特质向量（与内置 Agent 口径一致）
        var traits = cfg.AgentId.ToLowerInvariant() switch
        {
            var id when id.Contains("analyst") => TraitsVector.Analyst,
            var id when id.Contains("executor") => TraitsVector.Executor,
            var id when id.Contains("reviewer") => TraitsVector.Reviewer,
            _ => new TraitsVector(),
        };
        // Traits come from the first matching substring of the lowercased id, checked in the order
        // analyst, executor, reviewer. An id like "analyst-reviewer" gets analyst traits, and an
        // id with none of them gets a default TraitsVector. These traits feed
        // ComputeSpeakingPriority, so they decide the speaking order.
        return new GroupAgentConfig
        {
            AgentId = cfg.AgentId,
            AgentName = cfg.AgentName,
            SystemPrompt = cfg.SystemPrompt,
            DefaultEmotion = cfg.DefaultEmotion,
            Traits = traits,
            MaxReplies = 1,
            CanSkip = false,
        };
    }

    /// <summary>
    /// Only tasks whose run is still registered can be cancelled. Unknown or finished ids are
    /// ignored.
    /// </summary>
    public Task CancelAsync(string taskId)
    {
        if (_cts.TryGetValue(taskId, out var cts)) cts.Cancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Status stays readable after a run ends, because only the cancellation source is removed
    /// then.
    /// </summary>
    public AgentTaskStatus? GetStatus(string taskId) =>
        _tasks.TryGetValue(taskId, out var s) ? s : null;

    /// <summary>
    /// 将用户的确认/拒绝结果转交给 Bridge，唤醒等待中的讨论
    /// </summary>
    public Task ResumeWithConfirmAsync(string taskId, bool confirmed)
    {
        // The confirmation is routed through the bridge by task id, the same id the paused run
        // passes to WaitForConfirmAsync.
        BRINOTROBridge.Instance.OnConfirmResponse(taskId, confirmed);
        return Task.CompletedTask;
    }

    private void UpdateStatus(string taskId, AgentTaskState state, int done, int total, string? desc)
    {
        // StartedAt is copied from the previous entry, so it keeps the time of the first report
        // while the update time is refreshed. If no entry exists yet, both are set to now.
        _tasks[taskId] = new AgentTaskStatus(
            taskId, OrchestratorId, state, done, total, desc,
            _tasks.TryGetValue(taskId, out var old) ? old.StartedAt : DateTimeOffset.UtcNow,
            DateTimeOffset.UtcNow);
    }

    /// <summary>内置 Agent 组：默认 3 角色（无需配置即可运行）</summary>
    private static readonly GroupAgentConfig[] _builtinAgents =
    [
        new GroupAgentConfig
        {
            // The reviewer's prompt asks for "同意" on a workable plan, which is one of the
            // early-stop keywords. Runs replace these built-in entries with topic-selected experts
            // before anyone speaks.
            AgentId = "analyst",
            AgentName = "分析师",
            SystemPrompt = "你是团队中的分析师角色，专门分析用户需求和问题背景，用简洁语言总结关键信息。用中文回复，100字以内。",
            DefaultEmotion = "think",
            Traits = TraitsVector.Analyst,          // 特质法·分析型
            MaxReplies = 1,
            CanSkip = false,
        },
        new GroupAgentConfig
        {
            AgentId = "executor",
            AgentName = "执行者",
            SystemPrompt = "你是团队中的执行者角色，根据分析师的分析提出具体执行方案，重点关注可操作性。用中文回复，100字以内。",
            DefaultEmotion = "react",
            Traits = TraitsVector.Executor,         // 特质法·执行型
            MaxReplies = 1,
            CanSkip = false,
        },
        new GroupAgentConfig
        {
            AgentId = "reviewer",
            AgentName = "审核者",
            SystemPrompt = "你是团队中的审核者角色，对方案进行质量审核，指出潜在问题并给出优化建议。遇到明显可行方案时说\"同意\"。用中文回复，100字以内。",
            DefaultEmotion = "neutral",
            Traits = TraitsVector.Reviewer,         // 特质法·审核型（Inquisitor）
            MaxReplies = 1,
            CanSkip = false,
        },
    ];

    public ValueTask DisposeAsync()
    {
        // Cancels every run that is still registered. Each run's finally block then removes its
        // own entry.
        foreach (var cts in _cts.Values) cts.Cancel();
        return ValueTask.CompletedTask;
    }
}
