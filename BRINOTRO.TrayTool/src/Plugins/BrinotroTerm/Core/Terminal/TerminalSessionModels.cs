/*
 * Carries data out of a terminal session: one cleaned output line with its stream, a state change
 * with optional detail, and the outcome of one command.
 */
using System;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;

public sealed class TerminalOutputEventArgs : EventArgs
{
    public TerminalOutputEventArgs(string text, bool isError)
    {
        Text = text;
        IsError = isError;
    }

    public string Text { get; }
    public bool IsError { get; }
}

public sealed class TerminalStateEventArgs : EventArgs
{
    public TerminalStateEventArgs(TerminalState state, string? detail = null)
    {
        State = state;
        Detail = detail;
    }

    public TerminalState State { get; }
    public string? Detail { get; }
}

/// <summary>单次执行结果（成功/失败语义由退出码判定）。</summary>
public sealed class TerminalRunResult
{
    /// <summary>
    /// Set to true only when the sentinel reported exit code 0. A wait that timed out also sets
    /// TimedOut.
    /// </summary>
    public bool Success { get; init; }
    public int ExitCode { get; init; }
    public string Output { get; init; } = "";
    public string ErrorOutput { get; init; } = "";
    public TimeSpan Duration { get; init; }
    public bool TimedOut { get; init; }
    public string? FailureReason { get; init; }

    /// <summary>
    /// Always reports ExitCode -1 and leaves Output and ErrorOutput empty, so the cause is only in
    /// FailureReason.
    /// </summary>
    public static TerminalRunResult Fail(string reason, TimeSpan duration) =>
        new() { Success = false, ExitCode = -1, FailureReason = reason, Duration = duration };
}
