/*
 * Sends agent execution events to another process through IpcClient, as one lazily created shared
 * instance. It keeps the current task, orchestrator and step under a lock so any thread can set or
 * read that context. LLM tokens are gathered into small batches and queued on a continuation
 * chain, so batches go out in order without blocking the caller. The other emit methods build a
 * payload record and pass it to Emit, which logs failures instead of throwing. EmitTaskComplete
 * also raises AppState.AffectionLevel when the delta is positive.
 */
using System;
using System.Text.Json;
using BRINOTRO.TrayTool;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge;

/// <summary>
/// Agent 执行事件发射器 — 零依赖，任何地方均可调用。
/// </summary>
public sealed class AgentEventEmitter : IDisposable
{
    /// <summary>
    /// Lazy&lt;T&gt; with its default mode creates the single instance on first access to Instance,
    /// even when several threads reach it at once.
    /// </summary>
    private static readonly Lazy<AgentEventEmitter> _lazy =
        new Lazy<AgentEventEmitter>(() => new AgentEventEmitter());

    public static AgentEventEmitter Instance => _lazy.Value;

    /// <summary>
    /// Guards the task id, orchestrator id and step index together, so SetContext changes all three
    /// as one unit for readers.
    /// </summary>
    private readonly object _ctxLock = new object();
    private string _currentTaskId = string.Empty;
    private int _currentStep;
    private string _orchestratorId = string.Empty;

    private AgentEventEmitter() { }

    /// <summary>设置执行上下文</summary>
    public void SetContext(string taskId, string orchestratorId, int stepIndex = 0)
    {
        lock (_ctxLock)
        {
            _currentTaskId   = taskId;
            _orchestratorId  = orchestratorId;
            _currentStep     = stepIndex;
        }
    }

    /// <summary>推进步骤计数器</summary>
    public void AdvanceStep(int stepIndex)
    {
        lock (_ctxLock) { _currentStep = stepIndex; }
    }

    public string CurrentTaskId
    {
        get { lock (_ctxLock) { return _currentTaskId; } }
    }

    public int CurrentStepIndex
    {
        get { lock (_ctxLock) { return _currentStep; } }
    }

    // ------------------------------------------------------------------ //
    //  发送辅助                                                             //
    // ------------------------------------------------------------------ //

    public void Emit<T>(string kind, T payload) where T : class
    {
        // Runs on the caller's thread, unlike token batches, and swallows every send exception
        // after logging it, so callers never see IPC failures.
        try
        {
            IpcClient.Instance.Send(kind, payload);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[AgentEventEmitter] Emit failed type={kind}: {ex.Message}");
        }
    }

    // ------------------------------------------------------------------ //
    //  Token 流式输出                                                       //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// 每次 Flush 的 token 拼接最小阈值（积累够这么多字符才批量发送）。
    /// 值越大玩家看到的"卡顿感"越强；越小 IPC 频率越高。
    /// 中文约 1 char/token → 取 3 作为折中，保证流畅感同时减少 WPF 刷新次数。
    /// </summary>
    private const int TokenBatchSize = 3;

    /// <summary>
    /// 最长缓冲时间（ms）：即使 token 数未满 TokenBatchSize，
    /// 超过这个时间也强制 Flush，避免最后几个字符一直卡在 buffer 里。
    /// </summary>
    private static readonly TimeSpan TokenFlushInterval = TimeSpan.FromMilliseconds(50);

    private readonly object _tokenLock = new object();
    private string _tokenTaskId = string.Empty;
    private readonly System.Text.StringBuilder _tokenBuffer = new System.Text.StringBuilder();
    /// <summary>
    /// Starts at MinValue, so the first token after startup always flushes at once because the
    /// elapsed time far exceeds the interval.
    /// </summary>
    private DateTime _tokenLastFlush = DateTime.MinValue;
    /// <summary>
    /// Each flush appends a continuation to this task, so batches are sent one at a time in the
    /// order they were flushed.
    /// </summary>
    private System.Threading.Tasks.Task _tokenSendChain = System.Threading.Tasks.Task.CompletedTask;

    /// <summary>
    /// 流式发送 LLM 生成的 token。
    /// </summary>
    public void EmitTokenChunk(string taskId, string token, bool isDone)
    {
        // A null or empty task id makes the call do nothing, including a call with isDone true.
        if (string.IsNullOrEmpty(taskId)) return;

        lock (_tokenLock)
        {
            // 切换任务时先强制 flush 旧 buffer
            if (_tokenTaskId != taskId && _tokenBuffer.Length > 0)
                FlushTokenBuffer_Locked(isDone: false);

            // Set only after the old buffer is flushed, so leftover text from the previous task
            // still goes out under its own id.
            _tokenTaskId = taskId;
            if (!string.IsNullOrEmpty(token))
                _tokenBuffer.Append(token);

            // The 50 ms rule is checked only when this method is called, as nothing else triggers
            // a flush. Example: after a recent flush, appending "你" gives length 1, under 3, so it
            // is kept; appending "好吗" then brings the length to 3 and flushes all three
            // characters.
            bool needFlush = isDone
                || _tokenBuffer.Length >= TokenBatchSize
                || (DateTime.UtcNow - _tokenLastFlush) >= TokenFlushInterval;

            if (needFlush)
                FlushTokenBuffer_Locked(isDone);
        }
    }

    /// <summary>
    /// 必须在持有 _tokenLock 的情况下调用。
    /// </summary>
    private void FlushTokenBuffer_Locked(bool isDone)
    {
        // An empty buffer still sends when isDone is true, as an empty batch that carries only the
        // done signal.
        if (_tokenBuffer.Length == 0 && !isDone) return;

        string batch = _tokenBuffer.ToString();
        // The text and task id are copied into locals before the buffer is cleared, because the
        // continuation runs later and must not read the shared fields.
        string batchTaskId = _tokenTaskId;
        _tokenBuffer.Clear();
        _tokenLastFlush = DateTime.UtcNow;

        // IPC 异步执行，避免阻塞 LLM 回调线程
        _tokenSendChain = _tokenSendChain.ContinueWith(_ =>
        {
            try
            {
                IpcClient.Instance.Send("agent_thinking_stream",
                    new AgentThinkingStreamPayload(batchTaskId, batch, isDone));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[AgentEventEmitter] TokenStream flush failed: {ex.Message}");
            }
        }, System.Threading.Tasks.TaskScheduler.Default);
    }

    // ------------------------------------------------------------------ //
    //  便捷方法                                                             //
    // ------------------------------------------------------------------ //

    public void EmitTaskStart(string taskId, string taskTitle, int estimatedSteps = 0,
        string[]? toolsRequired = null)
    {
        // Resets the step to 0 for the new task and keeps the current orchestrator id.
        SetContext(taskId, _orchestratorId, 0);
        Emit("agent_task_start", new AgentTaskStartPayload(
            taskId, taskTitle, estimatedSteps, toolsRequired ?? Array.Empty<string>()));
        Logger.Info($"[AgentEventEmitter] → agent_task_start taskId={taskId} title='{taskTitle}'");
    }

    public void EmitPlanStep(string taskId, int stepIndex, int totalSteps,
        string stepDescription, string toolName)
    {
        AdvanceStep(stepIndex);
        Emit("agent_plan_step", new AgentPlanStepPayload(
            taskId, stepIndex, totalSteps, stepDescription, toolName));
    }

    public void EmitToolCall(string taskId, int stepIndex,
        string toolName, string toolDisplayName, string toolIconKey)
    {
        Emit("agent_tool_call", new AgentToolCallPayload(
            taskId, stepIndex, toolName, toolDisplayName, toolIconKey));
    }

    public void EmitToolResult(string taskId, int stepIndex,
        string toolName, bool success,
        string? resultSummary = null,
        string? errorMessage  = null)
    {
        Emit("agent_tool_result", new AgentToolResultPayload(
            taskId, stepIndex, toolName, success,
            resultSummary ?? string.Empty, errorMessage ?? string.Empty));
    }

    public void EmitConfirmRequired(string taskId, int stepIndex,
        string confirmPrompt, RiskLevel riskLevel, int timeoutSeconds = 0)
    {
        // The risk level is sent as the lower-case name of the enum value.
        Emit("agent_confirm_required", new AgentConfirmRequiredPayload(
            taskId, stepIndex, confirmPrompt,
            riskLevel.ToString().ToLowerInvariant(), timeoutSeconds));
    }

    public void EmitTaskComplete(string taskId, bool success,
        int completedSteps = 0, int totalSteps = 0,
        string resultSummary = "", int affectionDelta = 0,
        string achievementKey = "")
    {
        Emit("agent_task_complete", new AgentTaskCompletePayload(
            taskId, success, completedSteps, totalSteps,
            resultSummary, affectionDelta, achievementKey));

        // Only positive deltas change AppState. Zero or negative values still go out in the
        // payload but leave the affection level as it is.
        if (affectionDelta > 0)
            AppState.Instance.AffectionLevel += affectionDelta;

        Logger.Info($"[AgentEventEmitter] → agent_task_complete taskId={taskId} " +
                    $"success={success} steps={completedSteps}/{totalSteps} " +
                    $"affection+{affectionDelta}");
    }

    /// <summary>释放资源。</summary>
    public void Dispose()
    {
        // Queues a final batch marked done only if text is still buffered. It does not wait for
        // the send chain to finish.
        lock (_tokenLock)
        {
            // 最后一次 flush 确保无 token 滞留
            if (_tokenBuffer.Length > 0)
                FlushTokenBuffer_Locked(isDone: true);
        }
    }
}
