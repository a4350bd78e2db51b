// SpryClaw/Infrastructure/AdapterPerfMonitor.cs
// Per-adapter performance metrics: total calls, success/error counts,
// average latency, and P95 latency.

namespace BRINOTRO.TrayTool.SpryClaw.Infrastructure;

/// <summary>
/// Immutable performance snapshot for a single named adapter.
/// </summary>
public sealed record AdapterPerfSnapshot(
    /// <summary>Display name of the adapter being tracked.</summary>
    string AdapterName,

    /// <summary>Total number of calls recorded for this adapter.</summary>
    long TotalCalls,

    /// <summary>Number of successful calls.</summary>
    long SuccessCalls,

    /// <summary>Number of failed calls.</summary>
    long ErrorCalls,

    /// <summary>Average latency across all calls in milliseconds.</summary>
    double AvgLatencyMs,

    /// <summary>95th-percentile latency in milliseconds.</summary>
    double P95LatencyMs
);
