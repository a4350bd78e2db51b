/*
 * Singleton bridge that starts the plugin pipeline kernel and the OpenRPA environment, then sends
 * brinotro_full_ready to the frontend with the enabled modules and RPA availability. After that it
 * routes frontend requests to registered orchestrators by id, finds which orchestrator owns a
 * task, and pairs human-in-the-loop confirmations with frontend answers through
 * TaskCompletionSource objects keyed by task id. Execution, quick actions and cron triggers only
 * work once InitializeAsync has finished and set _initialized. Quick actions run in the
 * background, call named plugin methods through the kernel pipeline, and show results by setting
 * the AppState WhisperCard payload and then its trigger. DisposeAsync shuts down in a fixed order:
 * pending confirmations, orchestrators, the RPA manager, then the kernel.
 */
namespace BRINOTRO.TrayTool.Bridge;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.Bridge.Rpa;

// ══════════════════════════════════════════════════════════════════════════════
// BRINOTROBridge.cs — TrayTool 与各开源引擎的统一 IPC 桥接器
//
// 职责：
//   1. 初始化插件管线内核与 OpenRPA 环境，并向前端发送 brinotro_full_ready 信号
//   2. 路由到对应的 IAgentOrchestrator
//   3. 处理 Human-in-the-Loop 确认回调
//   4. 执行轮盘快捷动作，并以 WhisperCard 展示结果
// ══════════════════════════════════════════════════════════════════════════════

/// <summary>
/// TrayTool 与所有开源引擎的统一 IPC 桥接器。
/// 线程安全，所有方法可在非 UI 线程调用。
/// </summary>
public sealed class BRINOTROBridge : IAsyncDisposable
{
    // ── 单例 ──────────────────────────────────────────────────────────────────
    private static readonly Lazy<BRINOTROBridge> _lazy = new(() => new BRINOTROBridge());
    /// <summary>
    /// Lazy&lt;T&gt; with the default thread-safety mode runs the private constructor once, even
    /// when several threads read Instance at the same moment.
    /// </summary>
    public static BRINOTROBridge Instance => _lazy.Value;

    // ── 状态 ──────────────────────────────────────────────────────────────────
    private volatile bool _initialized;
    /// <summary>
    /// Both flags are volatile, so a value written on one thread is seen by other threads without a
    /// lock. _initialized becomes true only after every initialization step and the ready signal
    /// have succeeded.
    /// </summary>
    private volatile bool _disposed;

    // ── 注册的 Orchestrator 路由表 ────────────────────────────────────────────
    private readonly Dictionary<string, IAgentOrchestrator> _orchestrators = new();

    // ── 任务 → Orchestrator 索引（支持跨 Orchestrator 查询）───────────────────
    private readonly ConcurrentDictionary<string, string> _taskOrchIndex = new();

    // ── 全局任务状态缓存 ──────────────────────────────────────────────────────
    private readonly ConcurrentDictionary<string, AgentTaskStatus> _taskStatuses = new();

    // ── Human-in-the-Loop：等待前端确认的 TaskCompletionSource ─────────────────
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _confirmTcs = new();

    /// <summary>
    /// The constructor is private, so _lazy is the only way to create the bridge.
    /// </summary>
    private BRINOTROBridge() { }

    // ── 公开只读摘要（诊断用）────────────────────────────────────────────────

    /// <summary>当前等待人工确认的任务数量（用于 get_status 诊断）</summary>
    internal int PendingConfirmCount => _confirmTcs.Count;

    // ══════════════════════════════════════════════════════════════════════════
    // 生命周期
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 初始化插件管线内核与 OpenRPA 环境，完成后发送 brinotro_full_ready 信号。
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // A call after a successful initialization returns at once. A failed initialization leaves
        // _initialized false, so calling again retries every step.
        if (_initialized) return;

        // BridgeState moves from Initializing to Ready on success, or to InitFailed from the catch
        // block.
        Utils.Logger.Info("[BRINOTROBridge] 开始初始化...");
        Core.AppState.Instance.BridgeState = Core.BridgeState.Initializing;  // ← 进度推进

        // The kernel must come up before the RPA probe. The quick actions later read the pipeline
        // from this kernel, and the ready payload reads its plugin count.
        try
        {
            // ── 先初始化新插件管线内核 ──────────────────────────────────
            await BRINOTROKernelBootstrap.Instance.InitializeAsync(ct);
            // RegisteredPluginCount is read twice below, so the ready payload reports the same
            // number for registered modules and for active plugins.
            Utils.Logger.Info("[BRINOTROBridge] BRINOTRO 管线初始化完成");

            // ── 探测 OpenRPA 环境 ─────────────────────────────────────────────
            await BRINOTRORpaManager.Instance.PrepareAsync(ct);
            Utils.Logger.Info(
                $"[BRINOTROBridge] OpenRPA 环境探测完成  " +
                $"available={BRINOTRO.TrayTool.Bridge.Rpa.BRINOTRORpaManager.Instance.IsAvailable}");

            // Ready is set before the IPC send. If the send throws, the catch block replaces it
            // with InitFailed.
            Core.AppState.Instance.BridgeState = Core.BridgeState.Ready;         // ← 进度推进

            // ── 发送 full_ready 信号 ──────────────────────────────────────────
            //   前端收到后显示「✅ 初始化完成」，消除卡在「正在准备...」的问题。
            IpcClient.Instance.Send("brinotro_full_ready", new BrinotroFullReadyPayload(
                Version: "2.1.5.0",
                EnabledModules: BuildEnabledModulesList(),
                RegisteredModules: BRINOTROKernelBootstrap.Instance.RegisteredPluginCount,
                ActivePlugins: BRINOTROKernelBootstrap.Instance.RegisteredPluginCount,
                RpaAvailable: BRINOTRORpaManager.Instance.IsAvailable));

            // This is set last, so any exception in an earlier step, including the IPC send,
            // leaves the bridge uninitialized. ExecuteAsync and the trigger methods then keep
            // refusing work.
            _initialized = true;
            Utils.Logger.Info("[BRINOTROBridge] 初始化完成，Full 版就绪");
        }
        catch (Exception ex)
        {
            // Every exception is swallowed here, including OperationCanceledException from ct, so
            // the caller's awaited task always completes normally. The only sign of failure is
            // BridgeState becoming InitFailed.
            Utils.Logger.Exception(ex, "[BRINOTROBridge] 初始化失败（非致命，降级为 Lite 模式）");
            Core.AppState.Instance.BridgeState = Core.BridgeState.InitFailed; // ← 失败状态
            // 非致命，让应用继续以 Lite 模式运行
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Orchestrator 注册
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>注册 Orchestrator 到路由表。</summary>
    internal void RegisterOrchestrator(IAgentOrchestrator orchestrator)
    {
        // The indexer assignment replaces any orchestrator already registered under the same id,
        // so the last registration wins.
        _orchestrators[orchestrator.OrchestratorId] = orchestrator;
        Utils.Logger.Info($"[BRINOTROBridge] Orchestrator 注册: {orchestrator.OrchestratorId}");
    }

    /// <summary>记录任务所属的 Orchestrator（供 GetTaskStatus 跨 Orchestrator 查询）。</summary>
    internal void IndexTask(string taskId, string orchestratorId)
    {
        // Re-indexing a task id overwrites its earlier owner. GetTaskStatus uses this map as its
        // fast path.
        _taskOrchIndex[taskId] = orchestratorId;
    }

    // ══════════════════════════════════════════════════════════════════════════
    // 统一执行入口（核心公共 API）
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 统一执行指定 Orchestrator（前端 IPC 入口）。
    /// </summary>
    /// <param name="orchestratorId">Orchestrator 标识（如 "omni-assistant" / "auto-tutorial"）</param>
    /// <param name="input">用户自然语言输入</param>
    /// <param name="context">扩展上下文</param>
    public async Task<string> ExecuteAsync(
        string orchestratorId,
        string input,
        IReadOnlyDictionary<string, string>? context = null,
        CancellationToken ct = default)
    {
        // Returns an empty string instead of throwing, so a caller cannot tell "not ready" apart
        // from an orchestrator that returned empty text.
        if (!_initialized)
        {
            Utils.Logger.Warning("[BRINOTROBridge] ExecuteAsync 调用但 Bridge 未就绪，跳过");
            return string.Empty;
        }

        // An unknown orchestrator id also gives an empty string, and only a warning is logged.
        if (!_orchestrators.TryGetValue(orchestratorId, out var orchestrator))
        {
            Utils.Logger.Warning($"[BRINOTROBridge] 未找到 Orchestrator: {orchestratorId}");
            return string.Empty;
        }

        // Only the first 50 characters of the input are logged. For example, a 60-character input
        // appears as its first 50 characters plus "…".
        Utils.Logger.Info($"[BRINOTROBridge] 路由到 {orchestratorId}: input='{input.TruncateLog(50)}'");
        // No try block surrounds this call, so exceptions and cancellations from the orchestrator
        // reach the caller.
        return await orchestrator.ExecuteAsync(input, context, ct);
    }

    /// <summary>
    /// 快捷方式：执行 "omni-assistant" Orchestrator。
    /// </summary>
    public Task<string> ExecuteOmniAsync(
        string input,
        IReadOnlyDictionary<string, string>? context = null,
        CancellationToken ct = default)
        => ExecuteAsync("omni-assistant", input, context, ct);

    /// <summary>
    /// 快捷方式：启动新手教程。
    /// </summary>
    public Task<string> StartTutorialAsync(string tutorialIdOrIntent, CancellationToken ct = default)
        => ExecuteAsync("auto-tutorial", tutorialIdOrIntent, ct: ct);

    // ══════════════════════════════════════════════════════════════════════════
    // 任务控制
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>取消任务（通知所有 Orchestrator）。</summary>
    public async Task CancelTaskAsync(string taskId)
    {
        // 广播取消到所有活跃 Orchestrator（让持有该 taskId 的那个响应）
        foreach (var orch in _orchestrators.Values)
            await orch.CancelAsync(taskId);
    }

    /// <summary>获取任务状态（跨全量 Orchestrator 查询）。</summary>
    public AgentTaskStatus? GetTaskStatus(string taskId)
    {
        // 优先：直接 O(1) 查 taskId 所属 Orchestrator
        if (_taskOrchIndex.TryGetValue(taskId, out var orchId) &&
            _orchestrators.TryGetValue(orchId, out var orch))
            return orch.GetStatus(taskId);

        // 兜底：遍历全量（应对 taskId 未登记到索引的边缘情况）
        foreach (var o in _orchestrators.Values)
        {
            // The fallback path asks each orchestrator in dictionary enumeration order and returns
            // the first status that is not null.
            var status = o.GetStatus(taskId);
            if (status is not null) return status;
        }
        // Null means that neither the index nor any registered orchestrator knows this task id.
        return null;
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Human-in-the-Loop 确认回调
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 前端确认结果回调。
    /// </summary>
    public void OnConfirmResponse(string taskId, bool confirmed)
    {
        // The entry is removed before the result is set, so a second response for the same id
        // finds nothing and takes the warning branch.
        if (_confirmTcs.TryRemove(taskId, out var tcs))
        {
            // TrySetResult 幂等（重复调用安全）
            tcs.TrySetResult(confirmed);
            // The result set here completes the task returned by WaitForConfirmAsync. Because of
            // RunContinuationsAsynchronously, the waiting orchestrator resumes on another thread,
            // not inside this callback.
            Utils.Logger.Info($"[BRINOTROBridge] Human-in-Loop 确认 taskId={taskId} confirmed={confirmed}");
        }
        else
        {
            // Responses that arrive after a timeout or cancellation also land here, because those
            // paths have already removed the entry.
            Utils.Logger.Warning($"[BRINOTROBridge] OnConfirmResponse: 未找到等待的任务 {taskId}");
        }
    }

    /// <summary>
    /// 等待前端确认（供 Orchestrator 内部调用）。
    /// 超时后自动返回 false（拒绝执行，安全默认）。
    /// </summary>
    internal Task<bool> WaitForConfirmAsync(string taskId, int timeoutSeconds, CancellationToken ct)
    {
        // GetOrAdd means a second wait on the same task id shares the pending source instead of
        // replacing it. RunContinuationsAsynchronously stops awaiters from running inline on
        // whichever thread completes the source.
        var tcs = _confirmTcs.GetOrAdd(taskId, _ =>
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));

        // CancellationToken 取消也设为 false（与超时语义一致）
        ct.Register(() =>
        {
            // TrySetResult returns false when the source is already complete. Only the first of
            // response, cancellation or timeout takes effect, and only that winner removes the
            // entry. If ct is already cancelled, Register runs this callback straight away on the
            // calling thread.
            if (tcs.TrySetResult(false))
            {
                _confirmTcs.TryRemove(taskId, out _);
                Utils.Logger.Info($"[BRINOTROBridge] HiL CT 取消  taskId={taskId}");
            }
        });

        // timeoutSeconds<=0 时不设置超时
        if (timeoutSeconds > 0)
        {
            // Fire-and-forget timer. With timeoutSeconds = 30, the wait resolves to false about 30
            // seconds later unless an answer or a cancellation came first. TaskScheduler.Default
            // runs the continuation on the thread pool whatever the caller's context.
            _ = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))
                    .ContinueWith(_ =>
                    {
                        if (tcs.TrySetResult(false))
                        {
                            // Removal happens only when this timeout actually completed the
                            // source, the same rule as on the cancellation path.
                            _confirmTcs.TryRemove(taskId, out var _);
                            Utils.Logger.Info(
                                $"[BRINOTROBridge] Human-in-Loop 超时  taskId={taskId}  timeout={timeoutSeconds}s");
                        }
                    }, TaskScheduler.Default);
        }

        // The task normally yields true or false. DisposeAsync cancels pending sources instead, so
        // a wait that is still pending at shutdown throws TaskCanceledException when awaited.
        return tcs.Task;
    }

    // ══════════════════════════════════════════════════════════════════════════
    // 行为感知引擎接口
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 触发 RPA 快捷动作（供轮盘动作执行器调用）。
    /// actionType: morning_report / fill_form_now / reply_assist / summarize_page / archive_page / clear_knowledge_base
    ///
    ///   morning_report      → WebCompanion.GetMorningReport → WhisperCard
    ///   fill_form_now       → WebCompanion.FillFormNow
    ///   reply_assist        → ChatCompanion.GetReplyAssist → WhisperCard
    ///   summarize_page      → McpFOX.ExtractCurrentPage / WebCompanion.CaptureCurrentPage → WhisperCard
    ///   archive_page        → WebCompanion.CaptureCurrentPage → WhisperCard
    ///   clear_knowledge_base → WhisperCard 引导用户前往设置执行清空
    /// </summary>
    public void TriggerQuickRpaAction(string actionType)
    {
        // Calls before initialization are dropped with a warning and never reach the background
        // task.
        if (!_initialized)
        {
            Utils.Logger.Warning($"[BRINOTROBridge] TriggerQuickRpaAction: Bridge 未初始化，忽略 action={actionType}");
            return;
        }

        Utils.Logger.Info($"[BRINOTROBridge] TriggerQuickRpaAction: action={actionType}");

        // The method returns at once, and the background task is discarded. Every exception is
        // therefore caught and logged inside, because nothing else observes this task.
        _ = Task.Run(async () =>
        {
            try
            {
                // Action names are matched exactly and are case-sensitive. Any other value reaches
                // the default branch and only logs a warning.
                switch (actionType)
                {
                    case "morning_report":
                        await TriggerMorningReportAsync().ConfigureAwait(false);
                        break;

                    case "fill_form_now":
                        await TriggerFillFormAsync().ConfigureAwait(false);
                        break;

                    case "reply_assist":
                        await TriggerReplyAssistAsync().ConfigureAwait(false);
                        break;

                    case "summarize_page":
                        await TriggerSummarizePageAsync().ConfigureAwait(false);
                        break;

                    case "archive_page":
                        await TriggerArchivePageAsync().ConfigureAwait(false);
                        break;

                    case "clear_knowledge_base":
                        await TriggerClearKnowledgeBaseAsync().ConfigureAwait(false);
                        break;

                    default:
                        Utils.Logger.Warning($"[BRINOTROBridge] TriggerQuickRpaAction: 未知 actionType={actionType}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // One catch covers every helper, so a failing action never reaches the caller. The
                // helpers that catch their own exceptions never get here.
                Utils.Logger.Exception(ex, $"[BRINOTROBridge] TriggerQuickRpaAction '{actionType}' 执行异常");
            }
        });
    }

    /// <summary>
    /// 立即执行指定 CRON 任务。
    /// 委托给 WebCronScheduler.ExecuteTaskNowAsync；Bridge 或调度器未就绪时仅记录警告。
    /// </summary>
    public void TriggerCronTaskNow(string taskId)
    {
        // Same guard as the quick actions: nothing is scheduled before initialization.
        if (!_initialized)
        {
            Utils.Logger.Warning($"[BRINOTROBridge] TriggerCronTaskNow: Bridge 未初始化，忽略 taskId={taskId}");
            return;
        }

        Utils.Logger.Info($"[BRINOTROBridge] TriggerCronTaskNow: taskId={taskId}");

        _ = Task.Run(async () =>
        {
            try
            {
                // Scheduler readiness is checked inside the background task, so the method itself
                // never waits on the scheduler.
                var scheduler = BRINOTRO.TrayTool.Bridge.Web.WebCronScheduler.Instance;
                if (!scheduler.IsInitialized)
                {
                    Utils.Logger.Warning($"[BRINOTROBridge] TriggerCronTaskNow: WebCronScheduler 未就绪，跳过 taskId={taskId}");
                    return;
                }

                // The default token means this run cannot be cancelled from the bridge.
                await scheduler.ExecuteTaskNowAsync(taskId, default).ConfigureAwait(false);
                Utils.Logger.Info($"[BRINOTROBridge] TriggerCronTaskNow: taskId={taskId} 执行完成");
            }
            catch (Exception ex)
            {
                Utils.Logger.Exception(ex, $"[BRINOTROBridge] TriggerCronTaskNow '{taskId}' 执行异常");
            }
        });
    }

    // ── 私有辅助：调用各引擎 ──────────────────────────────────────────────────

    /// <summary>
    /// morning_report：通过 WebCompanion.GetMorningReport 拉取早报 → 展示 WhisperCard。
    /// </summary>
    private async Task TriggerMorningReportAsync()
    {
        // Every pipeline helper checks for a null Pipeline first and returns without showing a
        // card when it is missing.
        var pipeline = BRINOTROKernelBootstrap.Instance.Pipeline;
        if (pipeline is null)
        {
            Logger.Warning("[BRINOTROBridge] TriggerMorningReport: 管线未就绪");
            return;
        }

        Logger.Info("[BRINOTROBridge] TriggerMorningReport: 调用 WebCompanion.GetMorningReport");
        // A null or non-string result is replaced with the placeholder text, so a card is always
        // shown.
        var report = await pipeline.InvokeAsync("WebCompanion", "GetMorningReport")
                                   .ConfigureAwait(false) as string
                     ?? "（暂无早报内容）";

        // The description keeps at most 120 characters; the full text goes into CustomMessage. A
        // 200-character report becomes 120 characters plus "…".
        AppState.Instance.WhisperCardPayload = new BRINOTRO.TrayTool.Core.WhisperCardPayload
        {
            Title = "📰 今日早报",
            Description = report.Length > 120 ? report[..120] + "…" : report,
            PrimaryAction = "查看全部",
            SecondaryAction = "知道了",
            CustomMessage = report,
        };
        // In every card path here the payload is assigned before the trigger.
        AppState.Instance.WhisperCardTrigger = BRINOTRO.TrayTool.Core.WhisperCardTrigger.CronTaskCompleted;
    }

    /// <summary>
    /// fill_form_now：调用 WebCompanion.FillFormNow（填写当前焦点表单）。
    /// </summary>
    private async Task TriggerFillFormAsync()
    {
        Logger.Info("[BRINOTROBridge] TriggerFillForm: 调用 WebCompanion.FillFormNow");

        var pipeline = BRINOTROKernelBootstrap.Instance.Pipeline;
        if (pipeline is null)
        {
            Logger.Warning("[BRINOTROBridge] TriggerFillForm: 管线未就绪");
            return;
        }

        // The result is discarded and no card is shown for this action.
        _ = await pipeline.InvokeAsync("WebCompanion", "FillFormNow")
                          .ConfigureAwait(false);
    }

    /// <summary>
    /// reply_assist：调用 ChatCompanion.GetReplyAssist，把建议展示为 WhisperCard。
    /// </summary>
    private async Task TriggerReplyAssistAsync()
    {
        Logger.Info("[BRINOTROBridge] TriggerReplyAssist: 调用 ChatCompanion.GetReplyAssist");

        var pipeline = BRINOTROKernelBootstrap.Instance.Pipeline;
        if (pipeline is null)
        {
            Logger.Warning("[BRINOTROBridge] TriggerReplyAssist: 管线未就绪");
            return;
        }

        // A null or non-string result becomes an empty string, and an empty suggestion shows no
        // card at all.
        var suggestion = await pipeline.InvokeAsync("ChatCompanion", "GetReplyAssist")
                                       .ConfigureAwait(false) as string
                         ?? string.Empty;

        if (!string.IsNullOrEmpty(suggestion))
        {
            // The description is capped at 80 characters plus "…"; the full suggestion stays in
            // CustomMessage.
            AppState.Instance.WhisperCardPayload = new BRINOTRO.TrayTool.Core.WhisperCardPayload
            {
                Title = "💬 回复建议",
                Description = suggestion.Length > 80 ? suggestion[..80] + "…" : suggestion,
                PrimaryAction = "查看建议",
                SecondaryAction = "不用了",
                CustomMessage = suggestion,
            };
            AppState.Instance.WhisperCardTrigger = BRINOTRO.TrayTool.Core.WhisperCardTrigger.ChatAssist;
        }
    }

    /// <summary>
    /// summarize_page：调用 McpFOX.ExtractCurrentPage，失败时降级到 WebCompanion.CaptureCurrentPage → WhisperCard。
    /// </summary>
    private async Task TriggerSummarizePageAsync()
    {
        Logger.Info("[BRINOTROBridge] TriggerSummarizePage: 调用 McpFOX.ExtractCurrentPage 或 WebCompanion.FetchWebPage");

        var pipeline = BRINOTROKernelBootstrap.Instance.Pipeline;
        if (pipeline is null)
        {
            Logger.Warning("[BRINOTROBridge] TriggerSummarizePage: 管线未就绪");
            return;
        }

        // 优先尝试：MCP FOX 提取当前页面
        string? summary = null;
        // Any exception from the McpFOX call is swallowed, and the method moves on to the
        // WebCompanion fallback.
        try
        {
            var raw = await pipeline.InvokeAsync("McpFOX", "ExtractCurrentPage")
                                    .ConfigureAwait(false);
            summary = raw as string;
        }
        catch { /* MCP FOX 不可用时降级 */ }

        // 降级：WebCompanion 抓取当前页面
        if (string.IsNullOrWhiteSpace(summary))
        {
            // The fallback runs only when the first attempt gave a result that is null, empty or
            // whitespace. Its exceptions are also swallowed.
            try
            {
                var pageRaw = await pipeline.InvokeAsync("WebCompanion", "CaptureCurrentPage")
                                           .ConfigureAwait(false);
                summary = pageRaw as string;
            }
            catch { /* 两者都不可用则静默失败 */ }
        }

        // Only a null value is replaced with the placeholder. Any non-null string from either call
        // is used as it is.
        if (summary is null)
            summary = "（无法获取当前页面内容，请确认浏览器已打开）";

        // The same 120-character cut as the morning report: the description is truncated, and the
        // full text goes into CustomMessage.
        AppState.Instance.WhisperCardPayload = new BRINOTRO.TrayTool.Core.WhisperCardPayload
        {
            Title = "🔍 页面总结",
            Description = summary.Length > 120 ? summary[..120] + "…" : summary,
            PrimaryAction = "存入知识库",
            SecondaryAction = "知道了",
            CustomMessage = summary,
        };
        // The trigger is PageDwellSummary, which the archive action also uses.
        AppState.Instance.WhisperCardTrigger = BRINOTRO.TrayTool.Core.WhisperCardTrigger.PageDwellSummary;
    }

    /// <summary>
    /// archive_page：快速存档当前页（调用 WebCompanion.CaptureCurrentPage）。
    /// </summary>
    private async Task TriggerArchivePageAsync()
    {
        Logger.Info("[BRINOTROBridge] TriggerArchivePage: 快速存档当前页到 VectorMemory");

        var pipeline = BRINOTROKernelBootstrap.Instance.Pipeline;
        if (pipeline is null)
        {
            Logger.Warning("[BRINOTROBridge] TriggerArchivePage: 管线未就绪");
            return;
        }

        // Unlike the summary action, a failure here is logged as a warning and no card is shown.
        try
        {
            var titleRaw = await pipeline.InvokeAsync("WebCompanion", "CaptureCurrentPage")
                                         .ConfigureAwait(false);
            var title = titleRaw as string ?? string.Empty;

            // An empty title shows a fixed confirmation text. A longer title is cut to 80
            // characters plus "…".
            AppState.Instance.WhisperCardPayload = new BRINOTRO.TrayTool.Core.WhisperCardPayload
            {
                Title = "📂 存档完成",
                Description = string.IsNullOrEmpty(title) ? "当前页面内容已存入知识库" : title.Length > 80 ? title[..80] + "…" : title,
                PrimaryAction = "查看知识库",
                SecondaryAction = "好的",
                CustomMessage = title,
            };
            AppState.Instance.WhisperCardTrigger = BRINOTRO.TrayTool.Core.WhisperCardTrigger.PageDwellSummary;

            Logger.Info("[BRINOTROBridge] TriggerArchivePage: 存档完成");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[BRINOTROBridge] TriggerArchivePage 失败: {ex.Message}");
        }
    }

    /// <summary>
    /// clear_knowledge_base：弹出 Whisper Card，引导用户前往「助手」设置执行清空。
    /// </summary>
    private async Task TriggerClearKnowledgeBaseAsync()
    {
        // ★ 安全考虑：此操作会永久删除知识库，必须先通知用户确认
        // 此处只记录日志并提示用户，不直接清空
        Logger.Info("[BRINOTROBridge] TriggerClearKnowledgeBase: 记录清空操作（实际清空由 SettingsWindow 触发）");

        // Only a card is shown; this method deletes nothing. The clearing itself is left to the
        // assistant settings tab that OnPrimary opens.
        AppState.Instance.WhisperCardPayload = new BRINOTRO.TrayTool.Core.WhisperCardPayload
        {
            Title = "🗑 清空知识库",
            Description = "请前往「助手」设置中执行清空操作，确保操作安全。",
            PrimaryAction = "打开助手设置",
            SecondaryAction = "取消",
            OnPrimary = () =>
            {
                // The callback is marshalled onto the WPF dispatcher because it may be invoked off
                // the UI thread. If there is no current application or dispatcher, or the
                // application is not BRINOTROTrayApp, the null-conditional calls make it do
                // nothing.
                _ = System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                {
                    (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)
                        ?.OpenSettingsTab("assistant");
                });
            },
        };
        AppState.Instance.WhisperCardTrigger = BRINOTRO.TrayTool.Core.WhisperCardTrigger.Custom;
        Logger.Info("[BRINOTROBridge] TriggerClearKnowledgeBase: Whisper Card 已触发");

        // This awaits an already-completed task, so the method runs synchronously but keeps the
        // async signature that the action switch awaits.
        await Task.CompletedTask;
    }

    // ══════════════════════════════════════════════════════════════════════════
    // 辅助：构建 enabledModules 列表（full_ready 信号用）
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 根据 TrayConfig 快照生成当前已开启的模块标识列表。
    /// 用于 brinotro_full_ready 信号中的 enabledModules 字段。
    /// </summary>
    private static string[] BuildEnabledModulesList()
    {
        var list = new List<string>();
        // Reads the Current configuration once, so all five checks use the same snapshot.
        var cfg  = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current;

        // Comparing with == true treats a missing Agent or Rpa section the same as a disabled
        // flag. For example, with only EnableTutorial and EnableRpa set, the result is
        // ["auto-tutorial", "rpa"], always in this fixed order.
        if (cfg.Agent?.EnableAgentRuntime == true) list.Add("agent-runtime");
        if (cfg.Agent?.EnableTutorial == true)     list.Add("auto-tutorial");
        if (cfg.Agent?.EnableOmniAssistant == true) list.Add("omni-assistant");
        if (cfg.Agent?.EnableGroupManager == true) list.Add("oc-group-manager");
        if (cfg.Rpa?.EnableRpa == true) list.Add("rpa");

        return [.. list];
    }

    /// <summary>释放桥接器（无需外部 lock，DisposeAsync 中所有操作均线程安全）。</summary>
    public async ValueTask DisposeAsync()
    {
        // A second call after disposal has started returns at once.
        if (_disposed) return;
        _disposed = true;

        Utils.Logger.Info("[BRINOTROBridge] 开始释放...");

        // 取消所有待确认的 Human-in-the-Loop 等待
        foreach (var tcs in _confirmTcs.Values)
            tcs.TrySetCanceled();
        // Clearing after cancellation means later responses for those tasks only hit the warning
        // branch of OnConfirmResponse.
        _confirmTcs.Clear();

        // 依次释放所有 Orchestrator
        foreach (var orch in _orchestrators.Values)
        {
            // Orchestrators are disposed one after another. A failure is logged and does not stop
            // the rest from being disposed.
            try { await orch.DisposeAsync(); }
            catch (Exception ex)
            { Utils.Logger.Warning($"[BRINOTROBridge] Orchestrator dispose failed: {ex.Message}"); }
        }

        _orchestrators.Clear();

        // ── 停止 OpenRPA（在 Orchestrator 之后、管线之前释放）────────────────
        await BRINOTRORpaManager.Instance.StopAsync();

        // ── 关闭管线（在所有 Orchestrator 之后释放，顺序：Bridge → Kernel）──
        await BRINOTROKernelBootstrap.Instance.DisposeAsync();

        // The RPA manager and kernel calls above are not wrapped in try blocks, so this line is
        // only reached when both shut down without throwing.
        Utils.Logger.Info("[BRINOTROBridge] 释放完成");
    }
}

// ── 扩展方法：简单字符串截断日志（快捷日志用）────────────────────────────────

internal static class StringExtensions
{
    /// <summary>
    /// Keeps the first maxLen characters and adds "…", so a cut result has maxLen + 1 characters.
    /// For example, "abcdef" with maxLen 3 becomes "abc…", while strings up to maxLen long come
    /// back unchanged.
    /// </summary>
    public static string TruncateLog(this string s, int maxLen)
        => s.Length > maxLen ? s[..maxLen] + "…" : s;
}
