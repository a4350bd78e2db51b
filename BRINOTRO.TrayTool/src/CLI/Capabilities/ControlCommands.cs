/*
 * Handles querying and switching the UI mode from the CLI. UiModeCommand parses the mode argument
 * through UiModeState and previews the switch as a list of localized steps in DryRunAsync. In
 * InvokeAsync it updates the runtime state first, then writes the mode into the configuration and
 * saves it. UiModeGetCommand only reads the runtime mode held by UiModeState and reports it with
 * its display label.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.I18n;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// UI 模式（三档权限：简洁=Simple / 专业=Professional / 链接=Connect）统一查询与切换。
/// </summary>
public sealed class UiModeCommand : CliCapabilityBase
{
    public override string CommandId => "ui.mode";
    public override string Summary => L10n.T(
        "cli.uimode.summary", L10n.T("uimode.simple"), L10n.T("uimode.professional"), L10n.T("uimode.connect"));
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    public override bool Reversible => true;

    /// <summary>
    /// Only simple and professional are offered as enum values, and the chosen text is turned into
    /// a UiMode by UiModeState.ParseOrDefault in both dry run and invoke, so the parsing rules live
    /// there.
    /// </summary>
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "mode", Type = CliParamType.Enum, Required = true, Positional = true,
            EnumValues = new[] { "simple", "professional" }, Help = L10n.T("cli.uimode.param.help") },
    };

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var mode = BRINOTRO.TrayTool.Core.UiModeState.ParseOrDefault(inv.Args.GetEnum("mode"));
        var label = BRINOTRO.TrayTool.Core.UiModeState.DisplayName(mode);
        // Each mode yields four localized preview lines, and the first names the target mode in
        // every branch; any mode other than Simple or Connect takes the professional list.
        var steps = mode switch
        {
            UiMode.Simple => new[]
            {
                L10n.T("cli.uimode.dryrun.switch", label),
                L10n.T("cli.uimode.dryrun.simple.full"),
                L10n.T("cli.uimode.dryrun.readonly"),
                L10n.T("cli.uimode.dryrun.simple.back"),
            },
            UiMode.Connect => new[]
            {
                L10n.T("cli.uimode.dryrun.switch", label),
                L10n.T("cli.uimode.dryrun.connect.full"),
                L10n.T("cli.uimode.dryrun.connect.readonly"),
                L10n.T("cli.uimode.dryrun.connect.back"),
            },
            _ => new[]
            {
                L10n.T("cli.uimode.dryrun.switch", label),
                L10n.T("cli.uimode.dryrun.professional.full"),
                L10n.T("cli.uimode.dryrun.professional.fold"),
                L10n.T("cli.uimode.dryrun.readonly"),
            },
        };
        return Task.FromResult(CliResult.DryRunResult(CommandId, steps));
    }

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var raw = inv.Args.GetEnum("mode");
        var mode = BRINOTRO.TrayTool.Core.UiModeState.ParseOrDefault(raw);
        // Set reports whether the runtime mode actually differed. It runs before the save, so the
        // runtime switch has already happened even if saving fails below.
        bool changed = BRINOTRO.TrayTool.Core.UiModeState.Set(mode);

        try
        {
            // The config-value form of the mode is written into the current configuration, so the
            // following SaveAsync stores the new choice.
            BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.General.UiMode =
                BRINOTRO.TrayTool.Core.UiModeState.ToConfigValue(mode);
            await BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.SaveAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A save failure still returns Success with code 0. The message carries the exception
            // text, and the data reports changed as false whatever Set returned.
            return new CliResult
            {
                Success = true,
                Code = 0,
                Command = CommandId,
                Message = BRINOTRO.TrayTool.I18n.L10n.T("cli.uimode.ok.save_failed", BRINOTRO.TrayTool.Core.UiModeState.DisplayName(mode), ex.Message),
                Data = new { mode = BRINOTRO.TrayTool.Core.UiModeState.ToConfigValue(mode), changed = false },
            };
        }

        // The message picks the switched or unchanged text from Set's result. For example, calling
        // with the mode that is already active gives the unchanged text and changed false.
        return new CliResult
        {
            Success = true,
            Code = 0,
            Command = CommandId,
            Message = changed
                ? BRINOTRO.TrayTool.I18n.L10n.T("cli.uimode.ok.switched", BRINOTRO.TrayTool.Core.UiModeState.DisplayName(mode))
                : BRINOTRO.TrayTool.I18n.L10n.T("cli.uimode.ok.unchanged", BRINOTRO.TrayTool.Core.UiModeState.DisplayName(mode)),
            Data = new
            {
                mode = BRINOTRO.TrayTool.Core.UiModeState.ToConfigValue(mode),
                changed,
                fromConfig = true,
            },
        };
    }
}

/// <summary>查询当前 UI 模式（三档：简洁 / 专业 / 链接）。</summary>
public sealed class UiModeGetCommand : CliCapabilityBase
{
    public override string CommandId => "ui.mode.get";
    public override string Summary => L10n.T("cli.uimode.get.summary");
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Reads the in-memory mode from UiModeState rather than the saved configuration, and
        // returns both its config value and its display label.
        var mode = BRINOTRO.TrayTool.Core.UiModeState.Current;
        return Task.FromResult(new CliResult
        {
            Success = true,
            Code = 0,
            Command = CommandId,
            Message = BRINOTRO.TrayTool.I18n.L10n.T("cli.uimode.get.ok", BRINOTRO.TrayTool.Core.UiModeState.DisplayName(mode)),
            Data = new { mode = BRINOTRO.TrayTool.Core.UiModeState.ToConfigValue(mode), label = BRINOTRO.TrayTool.Core.UiModeState.DisplayName(mode) },
        });
    }
}
