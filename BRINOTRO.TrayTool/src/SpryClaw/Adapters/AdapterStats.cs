/*
 * Per-adapter call, error and average latency figures built by CapabilityRegistry.GetStats.
 */
namespace BRINOTRO.TrayTool.SpryClaw.Adapters;

public sealed record AdapterStats(string Name, long TotalCalls, long ErrorCount, double AvgLatencyMs);
