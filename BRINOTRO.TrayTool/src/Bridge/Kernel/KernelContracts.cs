/*
 * Kernel contracts: a function filter with invoking and invoked hooks on a shared context type,
 * the perf-report IPC names and three memory tiers.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Bridge.Kernel;

public interface IBrinotroFunctionFilter
{
    Task OnInvokingAsync(BrinotroInvocationContext context, CancellationToken ct = default);

    Task OnInvokedAsync(BrinotroInvocationContext context, CancellationToken ct = default);
}

public static class PerfIpcMessageTypes
{
    public const string PerfReport = "perf_report";
    public const string PerfReportRequest = "perf_report_request";
}

public enum MemoryTier
{
    Short = 0,
    Mid = 1,
    Long = 2,
}
