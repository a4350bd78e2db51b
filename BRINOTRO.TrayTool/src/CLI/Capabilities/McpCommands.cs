/*
 * Four MCP management commands share a base that requires the full build, and all of them hand
 * their work to the McpToolManager singleton. mcp.status and mcp.tools only return data the
 * manager builds. mcp.connect and mcp.disconnect pass the serverId through and return the
 * manager's result as is. Disconnect is refused up front when the session state reads stopped, and
 * connect's dry run only lists what would happen.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Mcp;
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// MCP 管理类 CLI 命令典：状态可见性 + 连接/断开。
///
/// 设计要点：
///   - 所有命令 RequiredBuild=Full
///   - connect 是中风险（拉起第三方外部进程）
///   - 经 McpToolManager.Instance 统一调度
///   - connect 的 DryRun 只读枚举意图，绝不真连
/// </summary>
public abstract class McpCommandBase : CliCapabilityBase
{
    /// <summary>
    /// All four commands here inherit this, so each declares the Full build requirement.
    /// </summary>
    public override CliBuildRequirement RequiredBuild => CliBuildRequirement.Full;
}

public sealed class McpStatusCommand : McpCommandBase
{
    public override string CommandId => "mcp.status";
    public override string Summary => "MCP 服务器连接状态（含配置路径与工具计数）";

    public override Task<CliResult> InvokeAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        // Status data comes straight from the manager and is returned unchanged with an empty
        // message.
        var data = McpToolManager.Instance.BuildStatusData();
        return Task.FromResult(CliResult.Ok(CommandId, "", data));
    }
}

public sealed class McpToolsCommand : McpCommandBase
{
    public override string CommandId => "mcp.tools";
    public override string Summary => "列出已连接 MCP 服务器的工具（mcp.<server>.<tool> 命令面）";
    public override IReadOnlyList<ParamSpec> Parameters { get; } = new[]
    {
        new ParamSpec { Name = "serverId", Type = CliParamType.String, Positional = true,
            Required = false, Help = "服务器 ID（省略 = 全部已连接服务器）" },
    };

    public override Task<CliResult> InvokeAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        var serverId = inv.Args.GetString("serverId", "");
        // An empty or omitted serverId becomes null, which asks the manager for every connected
        // server; the message switches the same way.
        var data = McpToolManager.Instance.BuildToolsData(string.IsNullOrEmpty(serverId) ? null : serverId);
        return Task.FromResult(CliResult.Ok(CommandId,
            string.IsNullOrEmpty(serverId) ? "全部 MCP 工具清单" : $"服务器 {serverId} 的工具清单", data));
    }
}

public sealed class McpConnectCommand : McpCommandBase
{
    public override string CommandId => "mcp.connect";
    public override string Summary => "连接 MCP 服务器并注册工具面（拉起第三方进程）";
    /// <summary>
    /// Mid risk because connecting launches an external process; status and tools keep the base
    /// risk level.
    /// </summary>
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    // 中风险：启动外部 stdio 子进程是 MCP 接入的本性

    public override IReadOnlyList<ParamSpec> Parameters { get; } = new[]
    {
        new ParamSpec { Name = "serverId", Type = CliParamType.String, Positional = true,
            Required = true, Help = "服务器 ID（mcp_servers.json 中的 id；mcp.status 查看全部）" },
    };

    /// <summary>
    /// The caller's cancellation token is forwarded to ConnectAsync.
    /// </summary>
    public override async Task<CliResult> InvokeAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
        => await McpToolManager.Instance.ConnectAsync(inv.Args.GetString("serverId", ""), ct);

    /// <summary>
    /// Builds text only: the manager is never called, so no process is started.
    /// </summary>
    public override Task<CliResult> DryRunAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        var id = inv.Args.GetString("serverId", "");
        return Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            $"将连接 MCP 服务器：{id}",
            "将拉起其 stdio 子进程（见 mcp_servers.json 中该条目的 command/args）",
            "连接成功后：发现工具 → 适配 → 注册进统一工具描述面（mcp.<server>.<tool>）",
        }, "连接干跑预览"));
    }
}

public sealed class McpDisconnectCommand : McpCommandBase
{
    public override string CommandId => "mcp.disconnect";
    public override string Summary => "断开 MCP 服务器并反注册其工具面";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;

    public override IReadOnlyList<ParamSpec> Parameters { get; } = new[]
    {
        new ParamSpec { Name = "serverId", Type = CliParamType.String, Positional = true,
            Required = true, Help = "服务器 ID" },
    };

    public override Task<CliResult?> ValidateAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        var id = inv.Args.GetString("serverId", "");
        // Only the exact state string stopped is rejected with NotConnected; any other state
        // passes on to InvokeAsync.
        return Task.FromResult<CliResult?>(McpToolManager.Instance.GetSessionState(id) == "stopped"
            ? CliResult.Fail(CliCode.NotConnected, CommandId, $"服务器 {id} 未连接（mcp.status 查看状态）") : null);
    }

    /// <summary>
    /// Unlike connect, no cancellation token is passed to DisconnectAsync.
    /// </summary>
    public override async Task<CliResult> InvokeAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
        => await McpToolManager.Instance.DisconnectAsync(inv.Args.GetString("serverId", ""));
}
