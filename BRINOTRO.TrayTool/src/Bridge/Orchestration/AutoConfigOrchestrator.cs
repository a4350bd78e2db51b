/*
 * Plain data holders for a step-based automation task: a mutable per-step plan, an init-only
 * per-step outcome, and an init-only aggregate result that lists those outcomes in StepDetails.
 * None of the classes hold logic, so any consistency between plans, outcomes and totals depends on
 * whoever fills them.
 */
using System;
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Bridge.Orchestration;

/// <summary>
/// 单个配置步骤的执行计划
/// </summary>
public sealed class DynamicRpaStepPlan
{
    public int    StepIndex   { get; set; }
    public string StepDesc    { get; set; } = string.Empty;
    /// <summary>
    /// 目标描述关键词。
    /// </summary>
    public string TargetDesc  { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "click", so a plan created without an action type is treated as a click with a
    /// null ActionValue.
    /// </summary>
    public string ActionType  { get; set; } = "click";
    /// <summary>
    /// 写值动作（set_value）的目标字符串值；click/navigate 类动作为 null。
    /// </summary>
    public string? ActionValue { get; set; }
    public string RiskLevel   { get; set; } = "safe";
    /// <summary>
    /// Starts as "pending" and, being settable, can be updated on the same instance as the step
    /// progresses.
    /// </summary>
    public string Status      { get; set; } = "pending";
}

/// <summary>
/// 单步执行结局（用于 DynamicTaskResult.StepDetails 可观测性）。
/// </summary>
public sealed class StepOutcome
{
    public int    StepIndex    { get; init; }
    public string Status       { get; init; } = string.Empty; // done / failed / skipped / cancelled
    public string? Error       { get; init; }
    public long   DurationMs   { get; init; }
}

/// <summary>
/// 动态任务执行结果
/// </summary>
public sealed class DynamicTaskResult
{
    public int    TotalSteps    { get; init; }
    /// <summary>
    /// Nothing here forces SucceededSteps plus FailedSteps to equal TotalSteps, since skipped or
    /// cancelled steps may fall outside both.
    /// </summary>
    public int    SucceededSteps { get; init; }
    public int    FailedSteps   { get; init; }
    public long   ElapsedMs     { get; init; }
    public bool   WasCancelled  { get; init; }
    public string GoalText      { get; init; } = string.Empty;

    /// <summary>
    /// 每一步的执行结局明细。
    /// </summary>
    public IReadOnlyList<StepOutcome> StepDetails { get; init; } = Array.Empty<StepOutcome>();
}
