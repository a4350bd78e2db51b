using BRINOTRO.TrayTool.Bridge.Web;

namespace BRINOTRO.TrayTool.Core;

// IPC payloads the bridge features send to the character app (BRINOTRORpaManager, WebSkillPlugin,
// FormMateExecutor, ProfileExporter). One class per message.

// ── rpa_* (BRINOTRORpaManager) ──
public sealed record RpaEngineReadyPayload(bool Available, string ExePath, string Version, string[] Capabilities);
public sealed record RpaTaskStartPayload(string TaskId, string WorkflowId);
public sealed record RpaTaskProgressPayload(string TaskId, int Progress, string Step);
public sealed record RpaTaskCompletePayload(string TaskId, bool Success, string WorkflowId, string Output);
public sealed record RpaTaskFailedPayload(string TaskId, string ErrorMessage, string WorkflowId);
public sealed record RpaEngineRestartingPayload(int Attempt);

// ── web_* (WebSkillPlugin, FormMateExecutor, ProfileExporter) ──
public sealed record WebCronCreatedPayload(string TaskId, string TaskName, string TargetUrl, string CronExpr, string Greeting);
public sealed record WebMonitorDashboardPayload(WebMonitorSummaryItem[] Items, string DashboardText);
public sealed record WebMonitorUpdatedPayload(string TaskId, string Action, bool Success, string ResultText, string NewCronExpr, string Message);
public sealed record WebFormDetectedPayload(string PageUrl, string FormType, string SuggestPrompt, int TotalFields);
public sealed record WebFormFilledPayload(string PageUrl, string ProfileName, int MatchedCount, int UnmatchedCount, FormFieldMatch[] Matches);
public sealed record WebFormExecutedPayload(string PageUrl, string ExecutionLevel, int SucceededCount, int FailedCount, int SkippedCount,
    string ScreenshotBase64, int DurationMs, WebFormFieldExecutedItem[] FieldResults);
public sealed record WebFillRolledBackPayload(string PageUrl, int RolledBackCount, int FailCount, string Reason, string Message);
public sealed record WebPageCapturedPayload(string PageUrl, string ScreenshotBase64, string CaptureType, string CaptureSource);
public sealed record WebProfileExportedPayload(int ExportedCount, string OutputPath, string GreetingText);
public sealed record WebProfileImportedPayload(int ImportedCount, int SkippedCount, int OverwrittenCount, string GreetingText);
public sealed record WebProfileSchemaMigratedPayload(string ProfileId, int FromVersion, int ToVersion);
