/*
 * Core CLI runtime types: audit phases, task states, a confirmation provider, a route for Wt text
 * commands, and the color and mode of a status lamp.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Core;

public enum CliAuditPhase
{
    Received = 0,
    Accepted = 1,
    Denied = 2,
    Completed = 3,
}

public enum CliTaskState
{
    Pending = 0,
    Running = 1,
    Completed = 2,
    Failed = 3,
    Cancelled = 4,
    TimedOut = 5,
}

public interface ICliConfirmProvider
{
    /// <summary>
    /// Receives the invocation, its risk level and the plan lines to show, and returns whether to
    /// proceed.
    /// </summary>
    Task<bool> RequestConfirmAsync(CliInvocation inv, CliRiskLevel risk, IReadOnlyList<string> planLines, CancellationToken ct);
}

public interface IWtCommandRoute
{
    WtRoutePath Path { get; }

    bool IsAvailable { get; }

    /// <summary>
    /// assumeYes and dryRun are given to the route for each call, together with the raw text.
    /// </summary>
    Task<WtRouteOutcome> HandleAsync(string text, bool assumeYes, bool dryRun, CancellationToken ct);
}

public enum LampColor
{
    Off = 0,
    Working = 1,
    Pass = 2,
    Confirm = 3,
    Fail = 4,
}

public enum LampMode
{
    Off = 0,
    Solid = 1,
    Breathe = 2,
    Blink = 3,
    Pulse = 4,
    FlashEnd = 5,
}

public enum WtRouteKind
{
    Executed = 0,
    NoMatch = 1,
}

public enum WtRoutePath
{
    ExternalCli = 0,
    InternalAgent = 1,
}
