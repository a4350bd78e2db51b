/*
 * Shared bridge contracts: the agent task lifecycle, the orchestrator interface, IPC message type
 * names and a four-step risk scale. ExecuteAsync takes an input with optional context and returns
 * a string. GetStatus, CancelAsync and ResumeWithConfirmAsync then refer to a task by its id. The
 * IPC names are snake_case string constants, so senders and receivers must use identical literals.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Bridge;

/// <summary>
/// Pending is the zero default, so an unset state reads as Pending.
/// </summary>
public enum AgentTaskState
{
    Pending = 0,
    Planning = 1,
    Executing = 2,
    WaitingConfirm = 3,
    Completed = 4,
    PartialCompleted = 5,
    Failed = 6,
    Cancelled = 7,
}

public interface IAgentOrchestrator : IAsyncDisposable
{
    string OrchestratorId { get; }

    /// <summary>
    /// Callers may omit context, which leaves it null, so implementations must accept a missing
    /// dictionary.
    /// </summary>
    Task<string> ExecuteAsync(string input, IReadOnlyDictionary<string, string> context = null, CancellationToken ct = default);

    Task CancelAsync(string taskId);

    AgentTaskStatus GetStatus(string taskId);

    /// <summary>
    /// Continues the task with this id, passing on the boolean answer.
    /// </summary>
    Task ResumeWithConfirmAsync(string taskId, bool confirmed);
}

/// <summary>
/// The values are wire strings: renaming a constant is harmless, but changing its value breaks any
/// peer that matches the old literal.
/// </summary>
public static class IpcMessageTypes
{
    public const string AgentTaskStart = "agent_task_start";
    public const string AgentPlanStep = "agent_plan_step";
    public const string AgentToolCall = "agent_tool_call";
    public const string AgentToolResult = "agent_tool_result";
    public const string AgentThinkingStream = "agent_thinking_stream";
    public const string AgentMemoryAccess = "agent_memory_access";
    public const string AgentConfirmRequired = "agent_confirm_required";
    public const string AgentTaskComplete = "agent_task_complete";
    public const string RpaEngineReady = "rpa_engine_ready";
    public const string RpaEngineRestarting = "rpa_engine_restarting";
    public const string RpaTaskStart = "rpa_task_start";
    public const string RpaTaskProgress = "rpa_task_progress";
    public const string RpaTaskComplete = "rpa_task_complete";
    public const string RpaTaskFailed = "rpa_task_failed";
    public const string TutorialStepStart = "tutorial_step_start";
    public const string TutorialStepDone = "tutorial_step_done";
    public const string TutorialDemoStart = "tutorial_demo_start";
    public const string TutorialDemoDone = "tutorial_demo_done";
    public const string TutorialHint = "tutorial_hint";
    public const string TutorialComplete = "tutorial_complete";
    public const string OcGroupDialog = "oc_group_dialog";
    public const string BrinotroFullReady = "brinotro_full_ready";
    public const string SkillExecuteStart = "skill_execute_start";
    public const string SkillExecuteStep = "skill_execute_step";
    public const string SkillExecuteDone = "skill_execute_done";
    public const string SkillExecuteError = "skill_execute_error";
    public const string RpaActionStart = "rpa_action_start";
    public const string RpaActionDone = "rpa_action_done";
    public const string AgentConfirmResponse = "agent_confirm_response";
    public const string GroupChatPause = "group_chat_pause";
    public const string GroupChatResume = "group_chat_resume";
    public const string GroupChatExpertAdded = "group_chat_expert_added";
    public const string GroupChatExpertLeft = "group_chat_expert_left";
    public const string GroupChatCompressed = "group_chat_compressed";
    public const string MemorySummaryReady = "memory_summary_ready";
    /// <summary>
    /// The same two strings are also defined in PerfIpcMessageTypes; if one copy changes, the other
    /// must change with it.
    /// </summary>
    public const string PerfReport = "perf_report";
    public const string PerfReportRequest = "perf_report_request";
}

/// <summary>
/// Values run from Green at 0 to Black at 3, so comparing them as numbers ranks the levels.
/// </summary>
public enum RiskLevel
{
    Green = 0,
    Yellow = 1,
    Red = 2,
    Black = 3,
}
