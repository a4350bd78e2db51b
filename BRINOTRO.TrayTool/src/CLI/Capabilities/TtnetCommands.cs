/*
 * Exposes the TTNet peer networking subsystem to the CLI through five commands that all go through
 * the TTNetFacade singleton, with peer details taken from TTPeerRegistry. The shared base marks
 * them as needing the Full build and supplies an IsReady check. The status and peers commands read
 * state in any status, while scan, connect and disconnect refuse to act unless the facade is Ready
 * or Coordinating. Connect returns an undo token naming the disconnect command for the same TTID.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// TTNet 分身组网只读/操作命令：ttnet.status / ttnet.peers / ttnet.scan / ttnet.connect / ttnet.disconnect
/// </summary>
public abstract class TtnetCommandBase : CliCapabilityBase
{
    public override CliBuildRequirement RequiredBuild => CliBuildRequirement.Full;

    /// <summary>
    /// True only for Ready and Coordinating. Scan, connect (in ValidateAsync) and disconnect check
    /// it, and otherwise fail with TargetUnavailable, putting the current status in the message.
    /// </summary>
    protected static bool IsReady =>
        TTNetFacade.Instance.Status is TTNetStatus.Ready or TTNetStatus.Coordinating;
}

public sealed class TtnetStatusCommand : TtnetCommandBase
{
    public override string CommandId => "ttnet.status";
    public override string Summary => "查询 TTNet 子系统状态与共享圈概览（只读）";

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var f = TTNetFacade.Instance;
        // No readiness check here, so the snapshot is returned whatever the status; connectedPeers
        // is only the count of the facade's connected list.
        var data = new
        {
            status = f.Status.ToString(),
            ttid = f.LocalTtid,
            port = f.ListenPort,
            connectedPeers = f.GetConnectedPeers().Count,
            cohortActive = f.IsCohortActive,
            cohortMembers = f.GetCohortMemberCount(),
            isCoordinator = f.IsLocalCoordinator,
            coordinatorTtid = f.CoordinatorTtid,
        };
        return Task.FromResult(CliResult.Ok(CommandId, $"TTNet [{f.Status}]", data));
    }
}

public sealed class TtnetPeersCommand : TtnetCommandBase
{
    public override string CommandId => "ttnet.peers";
    public override string Summary => "列出已发现的 TTNet 节点（只读）";

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Connected TTIDs go into a set, so each registry peer's connected flag is a constant-time
        // lookup and duplicate TTIDs collapse.
        var connected = new HashSet<string>(TTNetFacade.Instance.GetConnectedPeers());
        var peers = TTPeerRegistry.Instance.GetAll();
        var list = new List<object>();
        foreach (var p in peers)
        {
            list.Add(new
            {
                ttid = p.Ttid,
                name = p.DisplayName,
                host = p.HostName,
                ip = p.IpAddress,
                port = p.Port,
                state = p.State.ToString(),
                rttMs = p.RttMs,
                blocked = p.IsBlocked,
                connected = connected.Contains(p.Ttid),
            });
        }
        // connectedCount is the size of the connected set, not a count of listed peers flagged
        // connected, so it can include TTIDs absent from the registry. For example, three registry
        // peers with two connected give the message 节点 3 个（已连接 2）.
        var data = new { count = list.Count, connectedCount = connected.Count, peers = list };
        return Task.FromResult(CliResult.Ok(CommandId, $"节点 {list.Count} 个（已连接 {connected.Count}）", data));
    }
}

public sealed class TtnetScanCommand : TtnetCommandBase
{
    public override string CommandId => "ttnet.scan";
    public override string Summary => "触发一次主动节点发现扫描";

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        if (!IsReady)
            return CliResult.Fail(CliCode.TargetUnavailable, CommandId, $"TTNet 未就绪（状态={TTNetFacade.Instance.Status}），请先启用联网");
        // The cancellation token is passed on to the scan, and the success result carries an empty
        // message and no data.
        await TTNetFacade.Instance.TriggerDiscoveryScanAsync(ct);
        return CliResult.Ok(CommandId, "", null);
    }
}

public sealed class TtnetConnectCommand : TtnetCommandBase
{
    public override string CommandId => "ttnet.connect";
    public override string Summary => "手动连接指定 TTNet 节点";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    public override bool Reversible => true;

    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "ttid", Type = CliParamType.String, Positional = true, Required = true, Help = "目标节点 TTID" },
        new ParamSpec { Name = "ip", Type = CliParamType.String, Positional = true, Required = true, Help = "目标 IP" },
        new ParamSpec { Name = "port", Type = CliParamType.Int, Positional = true, Required = true, Min = 1, Max = 65535, Help = "目标端口 1–65535" },
    };

    /// <summary>
    /// Readiness is checked here instead of in InvokeAsync, and the ip argument must parse as an
    /// IPv4 or IPv6 address. A null result means both checks passed.
    /// </summary>
    public override Task<CliResult> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        if (!IsReady)
            return Task.FromResult(CliResult.Fail(CliCode.TargetUnavailable, CommandId, $"TTNet 未就绪（状态={TTNetFacade.Instance.Status}），请先启用联网"));
        var ip = inv.Args.GetString("ip");
        if (!IPAddress.TryParse(ip, out _))
            return Task.FromResult(CliResult.Fail(CliCode.InvalidParam, CommandId, $"IP 格式非法：{ip}"));
        return Task.FromResult<CliResult>(null!);
    }

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var ttid = inv.Args.GetString("ttid");
        var ip = inv.Args.GetString("ip");
        // This method repeats none of the checks in ValidateAsync or the 1–65535 port range
        // declared in Parameters; it passes the values straight to ConnectAsync.
        var port = inv.Args.GetInt("port");
        await TTNetFacade.Instance.ConnectAsync(ttid, ip, port, ct);
        // The undo token is the full CLI line for ttnet.disconnect with the same TTID, e.g.
        // ttnet.disconnect A after connecting to A.
        return CliResult.Undoable(CommandId, undoToken: $"ttnet.disconnect {ttid}",
            message: $"已发起连接 {ttid} @ {ip}:{port}");
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            $"将连接节点 {inv.Args.GetString("ttid")} @ {inv.Args.GetString("ip")}:{inv.Args.GetInt("port")}",
        }));
}

public sealed class TtnetDisconnectCommand : TtnetCommandBase
{
    public override string CommandId => "ttnet.disconnect";
    public override string Summary => "断开指定 TTNet 节点连接";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;

    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "ttid", Type = CliParamType.String, Positional = true, Required = true, Help = "目标节点 TTID" },
    };

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        if (!IsReady)
            return CliResult.Fail(CliCode.TargetUnavailable, CommandId, $"TTNet 未就绪（状态={TTNetFacade.Instance.Status}）");
        var ttid = inv.Args.GetString("ttid");
        // Unlike connect and scan, no cancellation token is passed here.
        await TTNetFacade.Instance.DisconnectAsync(ttid);
        return CliResult.Ok(CommandId, "已断开 " + ttid);
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            "将断开节点：" + inv.Args.GetString("ttid"),
        }));
}
