/*
 * Five CLI commands that control and inspect the player: pause, stop, template lookup, view mode
 * and self-test. Each InvokeAsync runs its work through the base class's ExecuteLogged. Pause,
 * stop and view await an operation on the shared ZalladorAtlasPlugin instance, and pause and stop
 * then read its PlayerSnapshot. Template reads ZalladorTemplateStore without touching playback,
 * and self-test turns ZalladorSelfTest case results into one summary result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Cli;

/// <summary>
/// <c>zallador.pause</c> —— 暂停。<b>可逆</b>：恢复用 <c>zallador.play</c>。
/// </summary>
internal sealed class ZalladorPauseCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.pause";
    public override string Summary => "暂停播放（可用 zallador.play 恢复）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;
    /// <summary>
    /// Undo for pause is zallador.play with no story, which resumes the current story.
    /// </summary>
    public override bool Reversible => true;

    /// <summary>
    /// Success returns an undoable result whose undo command is "zallador.play", and the
    /// operation's Noop flag is passed through in the payload. Any non-Ok result becomes
    /// ExecutionFailed carrying the operation's own message.
    /// </summary>
    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        => ExecuteLogged(inv, async () =>
        {
            var result = await ZalladorAtlasPlugin.Instance.PausePlaybackAsync();
            // The snapshot is read only after the pause has been awaited, so the reported phase is
            // the state after the pause, not before it.
            var snap = ZalladorAtlasPlugin.Instance.PlayerSnapshot;
            return result.Ok
                ? CliResult.Undoable(CommandId, "zallador.play", result.Message,
                    new { phase = snap.Phase.ToString(), story_id = snap.StoryId, noop = result.Noop })
                : CliResult.Fail(CliCode.ExecutionFailed, CommandId, result.Message);
        });
}

/// <summary>停止 —— 同时把进度归零。可逆（恢复只是重新从头播）。</summary>
internal sealed class ZalladorStopCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.stop";
    public override string Summary => "停止播放并将进度归零";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;
    public override bool Reversible => true;

    /// <summary>
    /// Unlike pause, success builds a plain Ok result, and its payload holds only the phase and the
    /// noop flag, not a story id.
    /// </summary>
    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        => ExecuteLogged(inv, async () =>
        {
            var result = await ZalladorAtlasPlugin.Instance.StopPlaybackAsync();
            var snap = ZalladorAtlasPlugin.Instance.PlayerSnapshot;
            return result.Ok
                ? CliResult.Ok(CommandId, result.Message, new { phase = snap.Phase.ToString(), noop = result.Noop })
                : CliResult.Fail(CliCode.ExecutionFailed, CommandId, result.Message);
        });
}

/// <summary>
/// <c>zallador.template</c> —— 列出 / 查看场景模板。<b>只读</b>：模板是命名的 L1 偏好快照。
/// </summary>
internal sealed class ZalladorTemplateCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.template";
    public override string Summary => "列出 / 查看场景模板（模板 = L1 偏好的命名快照）";
    /// <summary>
    /// Unlike the other commands in this file, this one turns off the base class's activation
    /// requirement.
    /// </summary>
    protected override bool RequiresActivation => false;
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    public override IReadOnlyList<ParamSpec> Parameters =>
    [
        new ParamSpec { Name = "id", Type = CliParamType.String, Positional = true, Help = "模板 id（缺省列出全部）" },
    ];

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        => ExecuteLogged(inv, () =>
        {
            var store = ZalladorTemplateStore.Instance;
            // The default is an empty string, so a missing or whitespace-only id takes the listing
            // branch below rather than a lookup.
            var id = inv.Args.GetString("id", "");
            if (!string.IsNullOrWhiteSpace(id))
            {
                var t = store.Get(id);
                // An unknown id fails as InvalidParam, and the message lists every known id so the
                // caller can retry.
                if (t == null)
                    return Task.FromResult(CliResult.Fail(CliCode.InvalidParam, CommandId,
                        $"没有模板「{id}」。可用：{string.Join(", ", store.Ids)}"));

                // The preview is computed once and used twice: in the text report and as the
                // generates field of the payload.
                var preview = ZalladorPrefResolver.ToGenerationPreview(t.Prefs);
                var report = $"{t.Emoji} {t.Name}（{t.Id}）\n  {t.Description}\n" +
                             $"  L1：{t.Prefs.ToHuman()}\n" +
                             $"  L2 预览：\n    {string.Join("\n    ", preview)}";
                return Task.FromResult(CliResult.Ok(CommandId, report,
                    new { id = t.Id, name = t.Name, builtin = t.IsBuiltIn, prefs = t.Prefs, generates = preview }));
            }

            var all = store.All;
            // Custom templates are marked with "*" and built-in ones with a space. The -10 and -6
            // alignments pad on the right without truncating, so an id "abc" is followed by seven
            // spaces, while an id longer than ten characters pushes the later columns to the
            // right.
            var lines = all.Select(t => $"  {(t.IsBuiltIn ? " " : "*")} {t.Emoji} {t.Id,-10} {t.Name,-6} {t.Prefs.ToHuman()}");
            // The built-in count comes from the static BuiltIn list and the custom count from the
            // instance's Custom list, while the total is all.Count.
            return Task.FromResult(CliResult.Ok(CommandId,
                $"模板 {all.Count} 个（内置 {ZalladorTemplateStore.BuiltIn.Count} · 自定义 {store.Custom.Count}，* 为自定义）\n" + string.Join("\n", lines),
                new
                {
                    count = all.Count,
                    templates = all.Select(t => new { t.Id, t.Name, t.Emoji, builtin = t.IsBuiltIn, t.Description, t.Prefs }).ToArray(),
                }));
        });
}

/// <summary>
/// <c>zallador.view [normal|clean|cinema|next]</c> —— 观看模式。<b>可逆</b>。
///
/// 三档都是窗口级视图状态，不改变持久化数据；退出方式为
/// Esc / F11 / 顶边浮条 / 双击承载区。窗口未打开时返回失败。
/// </summary>
internal sealed class ZalladorViewCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.view";
    public override string Summary => "切换观看模式：常规 / 清屏（无 UI）/ 影院（全屏无 UI）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;
    public override bool Reversible => true;

    public override IReadOnlyList<ParamSpec> Parameters =>
    [
        new ParamSpec
        {
            Name = "mode", Type = CliParamType.Enum, Positional = true,
            EnumValues = ["normal", "clean", "cinema", "next"], Default = "next",
            Help = "normal=常规 / clean=清屏 / cinema=影院全屏 / next=循环下一档",
        },
    ];

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        => ExecuteLogged(inv, async () =>
        {
            // An omitted mode resolves to "next", which cycles to the following view mode.
            var req = inv.Args.GetEnum("mode", "next");
            var now = await ZalladorAtlasPlugin.Instance.SetViewModeAsync(req);
            // A null mode from the plugin means no window was available, and that is reported as
            // TargetUnavailable rather than ExecutionFailed.
            if (now == null)
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId, "窗口未打开 —— 请先 zallador.open bedtime-main");
            // The undo command is always "zallador.view normal", whatever mode was active before
            // this call.
            return CliResult.Undoable(CommandId, "zallador.view normal",
                "观看模式：" + ZalladorViewModeInfo.Describe(now.Value),
                new { mode = now.Value.ToString().ToLowerInvariant(), label = ZalladorViewModeInfo.Label(now.Value) });
        });

    /// <summary>
    /// The preview only echoes the requested mode and never calls the plugin, so unlike InvokeAsync
    /// it cannot detect a closed window.
    /// </summary>
    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            $"切换到：{inv.Args.GetEnum("mode", "next")}",
            "清屏 = 保持当前窗口尺寸，隐藏区段栏/侧栏/工具条/状态条",
            "影院 = 全屏无边框 + 无 UI",
            "退出方式：Esc / F11 / 鼠标移到窗口顶部浮出退出条 / 双击承载区",
            "不改变任何持久化数据",
        }));
}

/// <summary>
/// <c>zallador.selftest</c> —— 运行 <see cref="ZalladorSelfTest"/>。
/// 只读自检：覆盖导航守卫、硬拒绝、配置自愈；CORE-OW-08 会临时替换设置再还原。
/// </summary>
internal sealed class ZalladorSelfTestCommand : ZalladorCliCommandBase
{
    public override string CommandId => "zallador.selftest";
    public override string Summary => "运行寰舆台自检（导航守卫 / 硬拒绝 / 配置自愈）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        => ExecuteLogged(inv, () =>
        {
            // The cases run synchronously inside the lambda, and the finished result is wrapped
            // with Task.FromResult.
            var cases = ZalladorSelfTest.RunAll();
            var passed = cases.Count(c => c.Passed);
            var failed = cases.Where(c => !c.Passed).ToList();
            var result = new
            {
                total = cases.Count,
                passed,
                failed = failed.Count,
                cases = cases.Select(c => new
                {
                    id = c.Id,
                    title = c.Title,
                    passed = c.Passed,
                    detail = c.Detail,
                    elapsed_ms = c.ElapsedMs,
                }).ToArray(),
            };
            // Failures are joined as "id detail" pairs separated by a full-width semicolon. For
            // example, with five cases and one failure, the message reports four of five passed
            // and then names that one case.
            var message = failed.Count == 0
                ? $"自检通过 {passed}/{cases.Count}"
                : $"自检 {passed}/{cases.Count} 通过，失败：{string.Join("；", failed.Select(f => f.Id + " " + f.Detail))}";
            // Only a full pass returns the per-case payload, because the Fail result carries just
            // the message.
            return Task.FromResult(failed.Count == 0
                ? CliResult.Ok(CommandId, message, result)
                : CliResult.Fail(CliCode.ExecutionFailed, CommandId, message));
        });

    /// <summary>
    /// The preview lists the case ids as fixed text, not from ZalladorSelfTest, so it must be edited
    /// by hand whenever cases are added or removed.
    /// </summary>
    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            "运行 CORE-OW-01/02/03/04/08 共 5 项自检",
            "CORE-OW-08 会临时替换设置以验证自愈，随后**原样恢复**",
            "不产生持久副作用",
        }));
}
