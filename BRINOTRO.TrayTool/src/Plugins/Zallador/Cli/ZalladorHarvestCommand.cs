/*
 * Stores one story in the local library by handing the work to the plugin singleton's
 * HarvestAsync. The run goes through ExecuteLogged and turns the outcome's Ok flag into either a
 * success result or an ExecutionFailed result. A success result carries the story id and the
 * duplicate flag. The dry run only lists the planned steps and makes no plugin call.
 */
namespace BRINOTRO.TrayTool.Plugins.Zallador.Cli;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Plugins.Zallador;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>
/// <c>cli zallador harvest [&lt;id&gt;]</c> —— 把当前浏览的故事写入本地库。
///
/// 每次调用都会消耗一次云端读取。
/// 没给 id 时从当前浏览的页面识别；给了 id 则落地该 id 对应内容。
/// 站点请求在 WebView2 会话内发生，复用页面自身的凭证，宿主不持有 token。
/// </summary>
internal sealed class ZalladorHarvestCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.harvest";
    public override string Summary => "把当前浏览的故事写入本地库（会消耗一次云端读取）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    public override CliExecutionKind ExecutionKind => CliExecutionKind.Sync;

    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "id", Type = CliParamType.String, Positional = true, Help = "内容 id（缺省则取当前页面正在浏览的内容）" },
    };

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default) =>
        ExecuteLogged(inv, async () =>
        {
            // A blank or whitespace-only id becomes null, so "" and "   " both mean "take the id
            // from the current page" instead of looking up an empty id.
            var explicitId = inv.Args.GetString("id");
            var outcome = await ZalladorAtlasPlugin.Instance
                .HarvestAsync(string.IsNullOrWhiteSpace(explicitId) ? null : explicitId);

            // A duplicate harvest still counts as Ok. The WasDuplicate flag in the data is what
            // lets callers tell a skipped repeat from a new write.
            return outcome.Ok
                ? CliResult.Ok(CommandId, outcome.Message, new { storyId = outcome.StoryId, duplicate = outcome.WasDuplicate })
                : CliResult.Fail(CliCode.ExecutionFailed, CommandId, outcome.Message);
        });

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var explicitId = inv.Args.GetString("id");
        // Only the first preview line depends on the argument. It names the given id, or says the
        // id will come from the current page.
        return Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            string.IsNullOrWhiteSpace(explicitId)
                ? "从当前页面识别内容 id（读 URL 与约定全局变量，不解析业务 DOM）"
                : $"落地内容 id = {explicitId}",
            "经 WebView2 会话内 fetch 拉取（复用页面凭证，宿主不持有 token）",
            "字段白名单过滤 + 长度截断 + 落点断言后写入本地库",
            "同内容重复落地会被幂等跳过",
        }, "干跑预览"));
    }
}
