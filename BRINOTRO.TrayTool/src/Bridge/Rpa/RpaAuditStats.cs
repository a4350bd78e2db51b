/*
 * Immutable value holding aggregated RPA audit figures: L1, L2 and Fox totals with success rates,
 * fallbacks and median latency.
 */
using System.Text.Json;
using System.Windows.Automation;
using BRINOTRO.TrayTool.Services;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

/// <summary>
/// Positional record, so equality compares all nine values; OverallP50Ms is the median duration in
/// milliseconds.
/// </summary>
public sealed record RpaAuditStats(int L1Total, double L1SuccessRate, int L2Total, double L2SuccessRate,
    int FoxTotal, double FoxSuccessRate, int FallbackCount, long OverallP50Ms, int TotalEntries);
