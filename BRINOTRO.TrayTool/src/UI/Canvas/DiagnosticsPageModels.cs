/*
 * Plain init-only records that carry the result of a probe run: a report holds its start time,
 * total time, overall status and summary, plus an ordered list of per-phase results and a list of
 * suggested actions. Strings and lists default to empty values rather than null, a phase icon
 * defaults to "…", and ChannelCount starts at -1 until a count is known.
 */
using System;
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>探针单一阶段的结果（状态 / 耗时 / 名称 / 图标 / 详情）。</summary>
public sealed class ProbePhaseResult
{
    /// <summary>阶段状态。</summary>
    public ProbePhaseStatus Status { get; init; }

    /// <summary>阶段耗时（毫秒）。</summary>
    public long ElapsedMs { get; init; }

    /// <summary>阶段名称。</summary>
    public string PhaseName { get; init; } = string.Empty;

    /// <summary>阶段图标。</summary>
    public string Icon { get; init; } = "…";

    /// <summary>详情文本。</summary>
    public string Detail { get; init; } = string.Empty;
}

/// <summary>探针给出的建议动作（严重度 / 修复方法 / 消息）。</summary>
public sealed class ProbeActionItem
{
    /// <summary>严重度。</summary>
    public ActionSeverity Severity { get; init; }

    /// <summary>修复方法（可空）。</summary>
    public string? HowToFix { get; init; }

    /// <summary>人读消息。</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>建议动作严重度。</summary>
    public enum ActionSeverity
    {
        /// <summary>
        /// Explicit values rank severity in ascending order, so comparing or casting to int orders
        /// Info below Warning below Error; Info, being 0, is also what an item gets when Severity
        /// is never set.
        /// </summary>
        Info = 0,
        Warning = 1,
        Error = 2,
    }
}

/// <summary>探针报告：起始时间 + 总耗时 + 总状态 + 各阶段 + 摘要 + 建议动作。</summary>
public sealed class ProbeReport
{
    /// <summary>开始时间。</summary>
    public DateTimeOffset StartedAt { get; init; }

    /// <summary>总耗时（毫秒）。</summary>
    public long TotalElapsedMs { get; init; }

    /// <summary>总状态。</summary>
    public ProbePhaseStatus OverallStatus { get; init; }

    /// <summary>各阶段结果。</summary>
    public IReadOnlyList<ProbePhaseResult> Phases { get; init; } = Array.Empty<ProbePhaseResult>();

    /// <summary>人读摘要。</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>建议动作。</summary>
    public IReadOnlyList<ProbeActionItem> Actions { get; init; } = Array.Empty<ProbeActionItem>();

    /// <summary>通道数（-1 = 未知）。</summary>
    public int ChannelCount { get; init; } = -1;
}
