/*
 * Exposes the gateway integration service through two CLI commands. gateway.status only reads the
 * service's cached LastResult and never probes. gateway.reload awaits a forced reprobe with the
 * current configuration, then reads LastResult, and is marked Mid risk. Its dry run returns a
 * fixed preview line without touching the service.
 */
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Gateway;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>只读：网关探活状态（模式/端口/路径）。</summary>
public sealed class GatewayStatusCommand : CliCapabilityBase
{
    public override string CommandId => "gateway.status"; public override string Summary => "查看 OpenClaw 网关探活状态（只读）";

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var r = GatewayIntegrationService.Instance.LastResult;
        // A null LastResult is not an error. It yields Ok with probed=false, so callers can tell
        // "never probed" apart from "offline".
        if (r == null)
            return Task.FromResult(CliResult.Ok(CommandId, "网关尚未探活（无结果）", new { probed = false }));
        var data = new
        {
            probed = true, alive = r.IsAlive, port = r.Port, mode = r.IntegrationMode,
            wsUrl = r.WsUrl, httpApiUrl = r.HttpApiUrl, httpApiAlive = r.HttpApiAlive,
            supportsDeviceId = r.SupportsDeviceId, diagLog = GatewayIntegrationService.DiagLogPath
        };
        return Task.FromResult(CliResult.Ok(CommandId, $"网关 {(r.IsAlive ? "在线" : "离线")}（模式={r.IntegrationMode} 端口={r.Port}）", data));
    }
}

/// <summary>触发重探 OpenClaw 网关（复用 GatewayIntegrationService.ForceReprobeAsync；中风险改写 backend_config —— 仅显式调用）。</summary>
public sealed class GatewayReloadCommand : CliCapabilityBase
{
    public override string CommandId => "gateway.reload"; public override string Summary => "立即重探 OpenClaw 网关并重写后端配置";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var cfg = ConfigurationManager.Instance.Current;
        // LastResult is read only after the reprobe completes. If it is still null, data is null
        // and the message says the result is pending.
        await GatewayIntegrationService.Instance.ForceReprobeAsync(cfg);   // 强制重探
        var r = GatewayIntegrationService.Instance.LastResult;
        string msg = r != null ? $"重探完成：网关{(r.IsAlive ? "在线" : "离线")}（模式={r.IntegrationMode}）" : "已触发重探（结果待定）";
        return CliResult.Ok(CommandId, msg, r == null ? null : new { alive = r.IsAlive, mode = r.IntegrationMode, port = r.Port });
    }

    /// <summary>
    /// The dry run describes the effect only. It neither probes nor rewrites backend_config.
    /// </summary>
    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default) =>
        Task.FromResult(CliResult.DryRunResult(CommandId, new[] { "将立即重探 OpenClaw 网关并重写 backend_config.json" }, "干跑预览"));
}
