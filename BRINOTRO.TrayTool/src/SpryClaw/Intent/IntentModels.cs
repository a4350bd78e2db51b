/*
 * Data shapes for a step-by-step plan. ActionPlan holds a goal, an ordered list of ActionStep
 * entries and a duration estimate, all mapped to snake_case JSON names. StepResult records how one
 * step ran and has no JSON name attributes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.SpryClaw.Intent;

/// <summary>
/// 计划中的单步动作。
/// </summary>
public sealed class ActionStep
{
    [JsonPropertyName("step")]
    public required int Step { get; init; }

    [JsonPropertyName("action")]
    public string Action { get; init; } = string.Empty;

    [JsonPropertyName("args")]
    public string Args { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to "chat" when the JSON omits the field; the other string fields default to empty.
    /// </summary>
    [JsonPropertyName("category")]
    public string Category { get; init; } = "chat";

    [JsonPropertyName("description")]
    public string Description { get; init; } = string.Empty;

    /// <summary>如为 true，即使本步骤失败也继续执行后续步骤。</summary>
    [JsonPropertyName("continue_on_failure")]
    public bool ContinueOnFailure { get; init; }
}

/// <summary>
/// 结构化执行计划。
/// </summary>
public sealed class ActionPlan
{
    [JsonPropertyName("goal")]
    public string Goal { get; init; } = string.Empty;

    [JsonPropertyName("steps")]
    public List<ActionStep> Steps { get; init; } = new();

    [JsonPropertyName("estimated_duration_ms")]
    public int EstimatedDurationMs { get; init; }
}

/// <summary>
/// 计划中一个步骤的执行结果。
/// </summary>
public sealed class StepResult
{
    /// <summary>
    /// Required, like Success here and Step on ActionStep; an object initializer that leaves one
    /// out fails to compile.
    /// </summary>
    public required int StepNumber { get; init; }
    public required bool Success { get; init; }
    public string? Output { get; init; }
    public string? Error { get; init; }
    public long ElapsedMs { get; init; }
}
