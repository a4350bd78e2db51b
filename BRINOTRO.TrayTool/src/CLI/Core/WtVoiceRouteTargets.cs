/*
 * Provides the two route implementations. The external one forwards text to WtCliBridge tagged
 * with the Wt source; the internal one always reports itself unavailable and answers NoMatch
 * without doing anything.
 */
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Core;

/// <summary>
/// 外部 CLI 通路实现：把文本交给 WtCliBridge，由其匹配并通过 CliCommandRegistry.ExecuteAsync 执行。
/// </summary>
public sealed class ExternalCliRoute : IWtCommandRoute
{
    public WtRoutePath Path => WtRoutePath.ExternalCli;
    public bool IsAvailable => true;

    /// <summary>
    /// The source is fixed to CliSource.Wt here, and callers cannot choose another.
    /// </summary>
    public Task<WtRouteOutcome> HandleAsync(string text, bool assumeYes, bool dryRun, CancellationToken ct)
        => WtCliBridge.Instance.RouteAndExecuteAsync(text, CliSource.Wt, assumeYes, dryRun, ct);
}

/// <summary>
/// 内部 AgenticAi 代理通路骨架（预留）。
/// 目前只返回 NoMatch，路由器检测到 IsAvailable=false 会自动切回外部通路。
/// </summary>
public sealed class InternalAgentRoute : IWtCommandRoute
{
    public WtRoutePath Path => WtRoutePath.InternalAgent;

    /// <summary>骨架阶段：内部通路未接通</summary>
    public bool IsAvailable => false;

    public Task<WtRouteOutcome> HandleAsync(string text, bool assumeYes, bool dryRun, CancellationToken ct)
        => Task.FromResult(WtRouteOutcome.None());
}
