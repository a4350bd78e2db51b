/*
 * Holds what a transport reports: each step of a connection test, gathered into one result, plus
 * event arguments for state transitions and for messages made of a method name and optional JSON
 * parameters.
 */
using System;
using System.Text.Json.Nodes;

namespace BRINOTRO.TrayTool.SpryClaw.Transport;

public sealed class OcConnectionTestStep
{
    public string StepName { get; }
    public bool Success { get; }
    public int LatencyMs { get; }
    public string Detail { get; }
    public string? Suggestion { get; }

    public OcConnectionTestStep(string name, bool success, int latencyMs, string detail, string? suggestion = null)
    {
        StepName = name; Success = success; LatencyMs = latencyMs; Detail = detail; Suggestion = suggestion;
    }
}

public sealed class OcConnectionTestResult
{
    public bool AllPassed { get; }
    public System.Collections.Generic.IReadOnlyList<OcConnectionTestStep> Steps { get; }
    public string? ErrorSummary { get; }

    public OcConnectionTestResult(bool allPassed, System.Collections.Generic.List<OcConnectionTestStep> steps, string? errorSummary)
    {
        // AsReadOnly wraps the caller's list rather than copying it, so later edits to that list
        // show through Steps; AllPassed is stored as given, not derived from the steps.
        AllPassed = allPassed; Steps = steps.AsReadOnly(); ErrorSummary = errorSummary;
    }
}

public sealed class TransportStateChangedArgs : EventArgs
{
    public TransportState OldState { get; init; }
    public TransportState NewState { get; init; }
    public string? Reason { get; init; }
}

public sealed class TransportMessageArgs : EventArgs
{
    /// <summary>
    /// Defaults to empty so readers get no null when an initializer omits it.
    /// </summary>
    public string Method { get; init; } = string.Empty;
    public JsonNode? Params { get; init; }
}
