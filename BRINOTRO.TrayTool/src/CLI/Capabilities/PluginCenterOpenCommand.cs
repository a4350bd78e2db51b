/*
 * plugincenter.open shows the plugin center window by running its ShowWindow on the UI thread
 * through WpfDispatch.
 */
using System;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// plugincenter.open — 打开插件中心。包装 PluginCenterWindow.ShowWindow。
/// </summary>
public sealed class PluginCenterOpenCommand : CliCapabilityBase
{
    public override string CommandId => "plugincenter.open";
    public override string Summary => "打开插件中心（插件卡片 · 插件库入口 · TT 精灵入口）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        try
        {
            await WpfDispatch.InvokeAsync(UI.PluginCenter.PluginCenterWindow.ShowWindow);
            // Success carries an empty message.
            return CliResult.Ok(CommandId, "");
        }
        catch (DispatcherUnavailableException ex)
        {
            // When no dispatcher is available, the command fails with TargetUnavailable and the
            // exception's message, as library.open does.
            return CliResult.Fail(CliCode.TargetUnavailable, CommandId, ex.Message);
        }
    }
}
