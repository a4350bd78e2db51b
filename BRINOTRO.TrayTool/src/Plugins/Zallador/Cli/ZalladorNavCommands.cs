/*
 * Holds three CLI commands. open checks the requested section in ValidateAsync, then re-reads it,
 * parses its URL and asks the registry's Decide for approval. Only after that does it open the
 * window and navigate on the WPF dispatcher. session reads the plugin's session state and tier
 * into a message and data object without changing anything. session.clear awaits the plugin's
 * local clear call and maps its boolean to success or ExecutionFailed.
 */
namespace BRINOTRO.TrayTool.Plugins.Zallador.Cli;

using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>
/// 寰舆台导航 CLI 的三个命令：open / session / session.clear。
///
/// 这一组刻意很小 —— 只回答「怎么走到某个内容 / 它到没到」这一类问题，不碰内容本身。
/// 内容侧的查询 / 落地见 ZalladorContentCommands.cs、ZalladorNearbyCommands.cs 与 ZalladorHarvestCommand.cs。
/// </summary>
// ─── CLI 命令 ─────────────────────────────

/// <summary>
/// <c>cli zallador open &lt;section&gt;</c> —— 打开窗口并切换到指定区段。
///
/// section 是注册表里的 Id（如 bedtime-main）；传了不存在
/// 的 Id 会 Fail 并列出可用的 Id，避免静默什么也不做。
/// </summary>
internal sealed class ZalladorOpenCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.open";
    public override string Summary => "打开寰舆台并切换到指定区段";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;

    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec
        {
            Name = "section",
            Type = CliParamType.Enum,
            Required = true,
            Positional = true,
            EnumValues = ZalladorEndpointRegistry.Instance.NavigableSections.Select(s => s.Id).ToArray(),
            Help = "区段 Id（如 bedtime-main / globe-roam / sleep-player）",
        },
    };

    public override async Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Base validation runs first, and any failure from it is returned unchanged before the
        // section checks.
        var baseFail = await base.ValidateAsync(inv, ct);
        if (baseFail != null) return baseFail;

        var id = inv.Args.GetString("section");
        var section = ZalladorEndpointRegistry.Instance.GetSection(id);
        // An unknown id fails with code 103 and the message lists the navigable ids, so a typo
        // never silently does nothing.
        if (section == null)
            return CliResult.Fail(
                103,
                CommandId,
                $"未知区段「{id}」。可用：" + string.Join(", ",
                    ZalladorEndpointRegistry.Instance.NavigableSections.Select(s => s.Id)));

        // A disabled section fails with code 300 and shows its reason. When the section gives no
        // reason, the message falls back to "未说明".
        if (!section.Enabled)
            return CliResult.Fail(
                300,
                CommandId,
                $"区段「{section.DisplayName}」当前不可用：{section.DisabledReason ?? "未说明"}");

        // Handoff sections are refused here because they are flows outside the window.
        if (section.Kind == SectionKind.Handoff)
            return CliResult.Fail(
                103,
                CommandId,
                $"区段「{section.DisplayName}」是站外流程，不在窗内打开");

        return null;
    }

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default) =>
        ExecuteLogged(inv, async () =>
        {
            var id = inv.Args.GetString("section");
            // The ! assumes the section exists, which ValidateAsync checks before this point.
            var sec = ZalladorEndpointRegistry.Instance.GetSection(id)!;
            // Only absolute URLs pass this check. A relative or malformed URL fails with
            // ExecutionFailed before the window is touched.
            if (!System.Uri.TryCreate(sec.Url, System.UriKind.Absolute, out var uri))
                return CliResult.Fail(CliCode.ExecutionFailed, CommandId, "区段 URL 无法解析");
            // 导航目标经导航守卫复核
            var decision = ZalladorEndpointRegistry.Instance.Decide(uri);
            // Even a registered section's URL is checked again by Decide. A refusal returns
            // PermissionDenied with the guard's reason, and the window is not opened.
            if (!decision.IsAllowed)
                return CliResult.Fail(CliCode.PermissionDenied, CommandId,
                    $"守卫拒绝：{decision.Reason}");

            // Both UI calls run inside one dispatcher call, with OpenWindow ahead of NavigateTo.
            await WpfDispatch.InvokeAsync(() =>
            {
                ZalladorAtlasPlugin.Instance.OpenWindow();
                ZalladorAtlasPlugin.Instance.NavigateTo(sec.Id);
            });
            return CliResult.Ok(CommandId, $"已切换到区段：{sec.DisplayName}",
                new { sectionId = sec.Id, displayName = sec.DisplayName, kind = sec.Kind.ToString() });
        });

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var id = inv.Args.GetString("section");
        // The dry run may be given an unknown id, so each preview line branches on a null section.
        // When the section exists, its URL is shown through SafeUrl.
        var sec = ZalladorEndpointRegistry.Instance.GetSection(id);
        return Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            sec == null ? $"区段「{id}」不存在" : "打开寰舆台窗口（若未打开）",
            sec == null ? "不会执行任何操作" : $"导航至「{sec.DisplayName}」（{ZalladorLogger.SafeUrl(sec.Url)}）",
            "导航目标仍会经导航守卫二次裁决",
        }, "干跑预览"));
    }
}

/// <summary>
/// <c>cli zallador session</c> —— 会话态查询。
/// 状态：Unknown（窗口没打开 / 还没探测）/ SignedOut / SignedIn / Expired；已登录时附带等级（如有）。
/// </summary>
internal sealed class ZalladorSessionCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.session";
    public override string Summary => "查询会话态（不含任何凭证信息）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default) =>
        ExecuteLogged(inv, () =>
        {
            var plugin = ZalladorAtlasPlugin.Instance;
            var state = plugin.SessionState;
            var data = new
            {
                state = state.ToString(),
                tier = plugin.SessionTier,
                signedIn = plugin.SessionState == ZalladorSessionState.SignedIn,
            };
            // Unknown and any other unlisted state fall to the default arm. The tier is appended
            // only when it is non-empty, giving for example "已登录 · X".
            var message = plugin.SessionState switch
            {
                ZalladorSessionState.SignedIn =>
                    "已登录" + (string.IsNullOrEmpty(plugin.SessionTier) ? "" : $" · {plugin.SessionTier}"),
                ZalladorSessionState.SignedOut => "未登录 —— 请在窗口内用手机验证码登录",
                ZalladorSessionState.Expired => "会话已过期 —— 请重新登录",
                _ => "会话态未知（窗口未打开或尚未探测）",
            };
            return Task.FromResult(CliResult.Ok(CommandId, message, data));
        });
}

/// <summary>
/// <c>cli zallador session.clear</c> —— 共享设备退出。
///
/// 只清除承载内核里本插件的会话数据；不与服务端交互，桌面端不代理认证。
/// 窗口未打开或承载内核未就绪时清除失败。
/// </summary>
internal sealed class ZalladorSessionClearCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.session.clear";
    public override string Summary => "清除本插件内的登录状态（共享设备用；不代理认证）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;

    /// <summary>
    /// The result depends only on the boolean from ClearLocalSessionAsync. False maps to
    /// ExecutionFailed, with a message that points at the window or host not being ready.
    /// </summary>
    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default) =>
        ExecuteLogged(inv, async () =>
            await ZalladorAtlasPlugin.Instance.ClearLocalSessionAsync()
                ? CliResult.Ok(CommandId, "本地会话已清除 —— 下次打开需重新登录", new { cleared = true })
                : CliResult.Fail(CliCode.ExecutionFailed, CommandId, "清除失败（窗口未打开或承载内核未就绪）"));

    /// <summary>
    /// The preview has no side effects and always returns the same three lines.
    /// </summary>
    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default) =>
        Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            "清除 WebView2 用户数据目录内的会话（localStorage + Cookie 容器）",
            "不影响系统浏览器、不影响本地故事库",
            "不与服务端交互 —— 桌面端不代理认证（铁律 A2）",
        }, "干跑预览"));
}
