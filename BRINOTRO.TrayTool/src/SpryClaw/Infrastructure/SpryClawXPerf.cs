/*
 * Declares two positional records that carry performance readings as plain data: a latency
 * histogram summary, and a wider snapshot that nests two of those histograms alongside counters,
 * averages, collection counts and timing.
 */
using System.Collections.Immutable;

namespace BRINOTRO.TrayTool.SpryClaw.Infrastructure;

/// <summary>
/// Record equality compares the two array members by reference, so two snapshots with equal bucket
/// contents compare unequal unless they share the same arrays.
/// </summary>
public sealed record LatencyHistogramSnapshot(
    string Name,
    double[] BucketUpperMs,
    long[] BucketCounts,
    long TotalSamples,
    double AvgMs,
    double P50Ms,
    double P95Ms,
    double P99Ms,
    double MaxMs);

/// <summary>
/// One instance bundles all readings as of SnapshotTime, including an ImmutableList of adapter
/// snapshots.
/// </summary>
public sealed record SpryClawXPerfSnapshot(
    long IntentTotal,
    long IntentHeuristicHits,
    long IntentLlmHits,
    long IntentCacheHits,
    double IntentAvgLatencyMs,
    LatencyHistogramSnapshot IntentLatencyHistogram,
    long ActionPlanTotal,
    long ActionPlanSuccess,
    long ActionPlanFailed,
    double ActionPlanAvgLatencyMs,
    double ActionPlanAvgSteps,
    LatencyHistogramSnapshot ActionPlanLatencyHistogram,
    ImmutableList<AdapterPerfSnapshot> Adapters,
    long SessionMessagesTotal,
    double MessagesPerMinute,
    int Gen0Collections,
    int Gen1Collections,
    int Gen2Collections,
    DateTime SnapshotTime,
    TimeSpan Uptime);
