/*
 * Represents the outcome of running a skill. An immutable record holds the success flag, step
 * progress, an optional error and the elapsed milliseconds. A mutable history class adds ids, a
 * title, a UTC timestamp and the parameters as JSON text.
 */
namespace BRINOTRO.TrayTool.Bridge.Skills;

/// <summary>技能执行结果。</summary>
public sealed record SkillExecutionResult(
    bool Success,
    int  CompletedSteps,
    int  TotalSteps,
    string? ErrorMessage,
    long DurationMs);

/// <summary>执行历史记录。</summary>
public sealed class SkillExecutionRecord
{
    public string ExecutionId  { get; set; } = string.Empty;
    public string SkillId      { get; set; } = string.Empty;
    public string SkillTitle   { get; set; } = string.Empty;
    public DateTime ExecutedAt { get; set; } = DateTime.UtcNow;
    public string ParamsJson   { get; set; } = "{}";
    public bool   Success      { get; set; }
    public int    CompletedSteps { get; set; }
    public int    TotalSteps     { get; set; }
    public string? ErrorMessage  { get; set; }
    public long    DurationMs    { get; set; }
}
