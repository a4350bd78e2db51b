/*
 * Holds the per-task data for long-running CLI commands. CliTaskEntry is the mutable record, and
 * CliTaskProgress passes a command's progress reports to a callback supplied inside this assembly.
 * ToSnapshot copies an entry into an immutable CliTaskSnapshot for readers.
 */
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Core;

namespace BRINOTRO.TrayTool.CLI.Core;

/// <summary>
/// 进度回调（传入给命令 delegate，让其在长任务内进度上报给任务中心）
/// </summary>
public sealed class CliTaskProgress
{
    private readonly Action<int, int, string> _report;
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create a reporter and decide
    /// where its reports go.
    /// </summary>
    internal CliTaskProgress(Action<int, int, string> report) => _report = report;
    public void Report(int done, int total, string desc) => _report(done, total, desc);
}

/// <summary>
/// 任务快照
/// </summary>
public sealed class CliTaskSnapshot
{
    public required string TaskId      { get; init; }
    public required string Command     { get; init; }
    public CliTaskState    State       { get; init; }
    public int             Done        { get; init; }
    public int             Total       { get; init; }
    public string          Desc        { get; init; } = string.Empty;
    public string?         Result      { get; init; }
    public DateTimeOffset  StartedAt   { get; init; }
    public DateTimeOffset  UpdatedAt   { get; init; }
}

internal sealed class CliTaskEntry
{
    public required string TaskId { get; init; }
    public required string Command { get; init; }
    /// <summary>
    /// The state is stored as an int so that it can be volatile, which plain enum fields cannot be;
    /// ToSnapshot casts it back to CliTaskState.
    /// </summary>
    public volatile int StateRaw;   // CliTaskState as int
    public int  Done;
    public int  Total;
    public string Desc = "等待中";
    public string? Result;
    /// <summary>
    /// Both timestamps start at the moment the entry is constructed, in UTC.
    /// </summary>
    public DateTimeOffset StartedAt = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt = DateTimeOffset.UtcNow;
    public CancellationTokenSource? Cts;

    public CliTaskSnapshot ToSnapshot() => new()
    {
        TaskId     = TaskId,
        Command    = Command,
        State      = (CliTaskState)StateRaw,
        Done       = Done,
        Total      = Total,
        Desc       = Desc,
        Result     = Result,
        StartedAt  = StartedAt,
        UpdatedAt  = UpdatedAt,
    };
}
