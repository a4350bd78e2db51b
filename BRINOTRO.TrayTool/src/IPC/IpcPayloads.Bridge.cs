namespace BRINOTRO.TrayTool.Core;

// IPC payloads the agent kernel sends to the character app (AgentEventEmitter, BRINOTROBridge,
// the orchestrators, SkillsPlugin/SkillExecutor, TutorialPlugin). One class per message.

// ── agent_* (AgentEventEmitter) ──
public sealed record AgentTaskStartPayload(string TaskId, string TaskTitle, int EstimatedSteps, string[] ToolsRequired);
public sealed record AgentPlanStepPayload(string TaskId, int StepIndex, int TotalSteps, string StepDescription, string ToolName);
public sealed record AgentToolCallPayload(string TaskId, int StepIndex, string ToolName, string ToolDisplayName, string ToolIconKey);
public sealed record AgentToolResultPayload(string TaskId, int StepIndex, string ToolName, bool Success, string ResultSummary, string ErrorMessage);
public sealed record AgentConfirmRequiredPayload(string TaskId, int StepIndex, string ConfirmPrompt, string RiskLevel, int TimeoutSeconds);
public sealed record AgentTaskCompletePayload(string TaskId, bool Success, int CompletedSteps, int TotalSteps, string ResultSummary, int AffectionDelta, string AchievementKey);
public sealed record AgentThinkingStreamPayload(string TaskId, string Text, bool IsDone);

// ── brinotro_full_ready (BRINOTROBridge) ──
public sealed record BrinotroFullReadyPayload(string Version, string[] EnabledModules, int RegisteredModules, int ActivePlugins, bool RpaAvailable);

// ── oc_group_dialog (OCGroupManagerOrchestrator) ──
public sealed class OcGroupDialogPayload
{
    public string SessionId { get; set; } = ""; public string AgentId { get; set; } = ""; public string AgentName { get; set; } = "";
    public string Content { get; set; } = ""; public string Emotion { get; set; } = ""; public bool IsLast { get; set; }
}

// ── skill_* (SkillsPlugin, SkillExecutor) ──
public sealed record SkillExecuteStartPayload(string TaskId, string SkillId, string Title, int TotalSteps);
public sealed record SkillStepProgressPayload(string TaskId, string SkillId, string StepId, int StepIndex, int TotalSteps, bool Success,
    string Description = "", string? ErrorMessage = null);
public sealed record SkillExecuteDonePayload(string TaskId, string SkillId, string Title, int CompletedSteps, int TotalSteps, long DurationMs);
public sealed record SkillExecuteErrorPayload(string TaskId, string SkillId, string ErrorMessage);

// ── tutorial_* (TutorialPlugin, AutoTutorialOrchestrator) ──
public sealed class TutorialStepStartPayload
{
    public string TaskId { get; set; } = ""; public string TutorialId { get; set; } = ""; public int StepIndex { get; set; } public int TotalSteps { get; set; }
    public string StepTitle { get; set; } = ""; public string Description { get; set; } = ""; public string AnchorKey { get; set; } = ""; public string Emotion { get; set; } = "";
}
public sealed class TutorialStepDonePayload
{
    public string TaskId { get; set; } = ""; public int StepIndex { get; set; } public bool Success { get; set; }
    public string SuccessPhrase { get; set; } = ""; public string Emotion { get; set; } = "";
}
public sealed class TutorialDemoStartPayload
{
    public string TaskId { get; set; } = ""; public int StepIndex { get; set; } public string DemoType { get; set; } = "";
    public string Target { get; set; } = ""; public string Value { get; set; } = ""; public string Keys { get; set; } = "";
}
public sealed class TutorialDemoDonePayload { public string TaskId { get; set; } = ""; public int StepIndex { get; set; } public string DemoType { get; set; } = ""; public string Result { get; set; } = ""; }
public sealed class TutorialHintPayload { public string TaskId { get; set; } = ""; public int StepIndex { get; set; } public string HintText { get; set; } = ""; public string AnchorKey { get; set; } = ""; }
public sealed class TutorialCompletePayload
{
    public string TaskId { get; set; } = ""; public string TutorialId { get; set; } = ""; public int CompletedSteps { get; set; }
    public int TotalSteps { get; set; } public int AffectionDelta { get; set; }
}
