/*
 * Two read-side commands over the plugin library. library.open shows its window on the UI thread,
 * and library.list builds the whole catalog, narrows it by ownership state and flattens each entry
 * into a serializable record.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.UI.Library;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// library.open — 打开插件库窗口（包装 PluginLibraryWindow.ShowWindow）。
/// </summary>
public sealed class LibraryOpenCommand : CliCapabilityBase
{
    public override string CommandId => "library.open";
    public override string Summary => "打开插件库（浏览已装插件、可更新与可获取的条目）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        try
        {
            // ShowWindow is passed as a method group so it runs on the UI thread; a missing
            // dispatcher becomes TargetUnavailable.
            await WpfDispatch.InvokeAsync(PluginLibraryWindow.ShowWindow);
            return CliResult.Ok(CommandId, "");
        }
        catch (DispatcherUnavailableException ex)
        {
            return CliResult.Fail(CliCode.TargetUnavailable, CommandId, ex.Message);
        }
    }
}

/// <summary>
/// library.list — 插件库清单（只读）。
/// </summary>
public sealed class LibraryListCommand : CliCapabilityBase
{
    public override string CommandId => "library.list";
    public override string Summary => "列出插件库条目（可按拥有态筛选）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    public override System.Collections.Generic.IReadOnlyList<ParamSpec> Parameters { get; } = new[]
    {
        new ParamSpec { Name = "filter", Type = CliParamType.Enum, Required = false,
            EnumValues = new[] { "all", "owned", "update", "available" }, Default = "all",
            Help = "筛选：all=全部 · owned=已拥有 · update=可更新 · available=未拥有" },
    };

    public override Task<CliResult> InvokeAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        // Falls back to all, which is also the default declared in Parameters.
        var filter = inv.Args.GetEnum("filter", "all");
        System.Collections.Generic.IReadOnlyList<LibraryEntry> all;
        // Any exception from building the catalog becomes ExecutionFailed with its message.
        try { all = PluginLibraryCatalog.BuildAll(); }
        catch (Exception ex) { return Task.FromResult(CliResult.Fail(CliCode.ExecutionFailed, CommandId, "读取插件库失败：" + ex.Message)); }

        // owned covers both Owned and HostingTarget; all, and any value not matched above, keep
        // every entry.
        var selected = filter switch
        {
            "owned" => all.Where(x => x.Ownership == OwnershipState.Owned || x.Ownership == OwnershipState.HostingTarget),
            "update" => all.Where(x => x.Ownership == OwnershipState.UpdateAvailable),
            "available" => all.Where(x => x.Ownership == OwnershipState.NotOwned),
            _ => all.AsEnumerable(),
        };
        // Enums are turned into strings, and runtimeStatus stays null when the entry has none;
        // ToList fixes the selection so total and entries agree.
        var entries = selected.Select(x => new
        {
            x.Id,
            x.Name,
            x.Category,
            x.Version,
            ownership = x.Ownership.ToString(),
            runtimeStatus = x.RuntimeStatus?.ToString(),
            hosting = x.Hosting.ToString(),
            origin = x.Origin.ToString(),
            trust = x.Trust.ToString(),
            commandCount = x.Commands.Count,
            isPlaceholder = x.IsPlaceholder,
        }).ToList();

        // The result is built directly with Success true and Code 0 so that Data can carry total,
        // the echoed filter and the entries.
        return Task.FromResult(new CliResult
        {
            Success = true,
            Code = 0,
            Command = CommandId,
            Message = $"插件库共 {entries.Count} 个条目（筛选={filter}）",
            Data = new { total = entries.Count, filter, entries },
        });
    }
}
