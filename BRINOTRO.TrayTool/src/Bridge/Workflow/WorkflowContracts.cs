/*
 * Workflow bundle format name and version, a three-tier confidence scale with alias names, and the
 * run and step states.
 */
namespace BRINOTRO.TrayTool.Bridge.Workflow;

public static class WorkflowBundleFormat
{
    public const string Format = "t8flow";
    public const int CurrentVersion = 1;
}

/// <summary>
/// Direct, Inferred and RequireConfirmation equal 0, 1 and 2, so a switch cannot list a name and
/// its alias as separate cases.
/// </summary>
public enum WorkflowConfidence
{
    Exact = 0,
    High = 1,
    Low = 2,
    // Names the planner, importer and assistant use for the same three tiers.
    Direct = Exact,
    Inferred = High,
    RequireConfirmation = Low,
}

public enum WorkflowRunState
{
    Pending = 0,
    Running = 1,
    Completed = 2,
    PartialCompleted = 3,
    Failed = 4,
    Cancelled = 5,
}

public enum WorkflowStepState
{
    Pending = 0,
    Running = 1,
    Ok = 2,
    Failed = 3,
    Skipped = 4,
    Cancelled = 5,
    PendingConfirmation = 6,
}
