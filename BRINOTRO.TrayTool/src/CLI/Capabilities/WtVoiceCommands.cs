/*
 * Defines the CLI commands for voice control, all working through shared singletons. Enable and
 * disable set AppState.VoiceControlEnabled and return an undoable result naming the opposite
 * value. Status returns a snapshot of several AppState fields. Trigger sends text over IpcClient
 * as a final user voice input, taking its message ID from VoiceSessionManager. Exec hands a
 * sentence to WtCliBridge for routing and repackages the routed command's result under its own
 * command ID.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Voice;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// WT 语音总控命令面：启用/停用/状态查询 + 文本注入触发（等价于一条收到的语音输入）。
/// 起止仅置位 <see cref="AppState.VoiceControlEnabled"/>，立即生效、可逆。
/// </summary>
public sealed class WtEnableCommand : CliCapabilityBase
{
    public override string CommandId { get { return "wt.enable"; } }
    public override string Summary { get { return "启用语音总控（WT 全局监听）"; } }
    public override bool Reversible { get { return true; } }

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // The undo value recorded is "disabled", the opposite of what is set here. wt.disable
        // mirrors this by recording "enabled".
        AppState.Instance.VoiceControlEnabled = true;
        return Task.FromResult(CliResult.Undoable(CommandId, "disabled", "语音总控已启用", null));
    }
}

public sealed class WtDisableCommand : CliCapabilityBase
{
    public override string CommandId { get { return "wt.disable"; } }
    public override string Summary { get { return "停用语音总控（WT 停止监听）"; } }
    public override bool Reversible { get { return true; } }

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        AppState.Instance.VoiceControlEnabled = false;
        return Task.FromResult(CliResult.Undoable(CommandId, "enabled", "语音总控已停用", null));
    }
}

/// <summary>运行态只读查询。</summary>
public sealed class WtStatusCommand : CliCapabilityBase
{
    public override string CommandId { get { return "wt.status"; } }
    public override string Summary { get { return "查询 WT 语音总控运行态（只读）"; } }

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Each field is read directly from AppState, and nothing is changed.
        var s = AppState.Instance;
        var data = new
        {
            enabled = s.VoiceControlEnabled,
            serviceStatus = s.VoiceServiceStatus,
            unityEnabled = s.UnityVoiceEnabled,
            voiceInputMuted = s.VoiceInputMutedByUnity,
            ipcConnected = s.IpcConnected,
        };
        return Task.FromResult(CliResult.Ok(CommandId, "wt status", data));
    }
}

/// <summary>
/// 文本注入：以 user_voice_input 消息经 IPC 投递（MsgId 取自 VoiceSessionManager.NextMsgId）。
/// Unity 未连接时直接失败。
/// </summary>
public sealed class WtTriggerCommand : CliCapabilityBase
{
    public override string CommandId { get { return "wt.trigger"; } }
    public override string Summary { get { return "注入一条文本指令到 Agent/角色对话（等价于语音输入）"; } }
    public override CliRiskLevel RiskLevel { get { return CliRiskLevel.Mid; } }

    public override IReadOnlyList<ParamSpec> Parameters
    {
        get
        {
            return new[]
            {
                new ParamSpec { Name = "text", Type = CliParamType.String, Positional = true, Required = true,
                    Help = "指令文本（含空格需用双引号包裹）" },
            };
        }
    }

    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var text = inv.Args.GetString("text", "");
        return Task.FromResult<CliResult?>(string.IsNullOrWhiteSpace(text)
            ? CliResult.Fail(CliCode.InvalidParam, CommandId, "指令文本为空")
            : null);
    }

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // The connection is checked before anything is built. When IPC is down, nothing is sent
        // and NotConnected is returned.
        if (!AppState.Instance.IpcConnected)
            return Task.FromResult(CliResult.Fail(CliCode.NotConnected, CommandId, "Unity 未连接（IPC 断开），无法投递指令"));

        // The text is trimmed here, while DryRunAsync shows the untrimmed text.
        var text = inv.Args.GetString("text", "").Trim();
        // "wt-cli-" is 7 characters and the GUID in "N" format adds 32 hex digits. Substring(0,
        // 16) keeps the prefix plus the first 9 hex digits, for example "wt-cli-3f2a9c01b".
        var sessionId = ("wt-cli-" + Guid.NewGuid().ToString("N")).Substring(0, 16);
        // The payload is marked final with confidence 1.0, a fixed language and a "wt_cli" engine
        // label, so it reads as a completed recognition. The Ts field is UTC Unix time in
        // milliseconds.
        IpcClient.Instance.Send("user_voice_input", new UserVoiceInputPayload
        {
            SessionId = sessionId,
            Text = text,
            IsFinal = true,
            Confidence = 1.0f,
            Language = "zh-CN",
            SttEngine = "wt_cli",
            MsgId = VoiceSessionManager.Instance.NextMsgId(),
            Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        // The generated session ID and the trimmed text are returned as data alongside the
        // message.
        return Task.FromResult(CliResult.Ok(CommandId, $"已投递指令：\"{text}\"",
            new { sessionId, text }));
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var text = inv.Args.GetString("text", "");
        var plan = new List<string> { $"将向 Agent/角色对话通路投递文本指令：\"{text}\"" };
        return Task.FromResult(CliResult.DryRunResult(CommandId, plan, "干跑预览"));
    }
}

/// <summary>
/// 把一句话路由到 CLI 命令面：命令/模板匹配后执行；无匹配时显式失败，并提示改用 wt.trigger。
/// </summary>
public sealed class WtExecCommand : CliCapabilityBase
{
    public override string CommandId { get { return "wt.exec"; } }
    public override string Summary { get { return "把一句话路由到 CLI 命令面执行（命令/模板优先；无匹配则提示转对话）"; } }
    public override CliRiskLevel RiskLevel { get { return CliRiskLevel.Mid; } }

    public override IReadOnlyList<ParamSpec> Parameters
    {
        get
        {
            return new[]
            {
                new ParamSpec { Name = "text", Type = CliParamType.String, Positional = true, Required = true,
                    Help = "自然语言指令（含空格用双引号）" },
            };
        }
    }

    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var text = inv.Args.GetString("text", "");
        return Task.FromResult<CliResult?>(string.IsNullOrWhiteSpace(text)
            ? CliResult.Fail(CliCode.InvalidParam, CommandId, "指令文本为空")
            : null);
    }

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var text = inv.Args.GetString("text", "").Trim();
        // AssumeYes and DryRun are passed through, so the routed command applies its own
        // confirmation and dry-run handling.
        var outcome = await WtCliBridge.Instance.RouteAndExecuteAsync(
            text, inv.Source, inv.AssumeYes, inv.DryRun, ct);
        // Only NoMatch becomes a failure here. Every other route kind returns the routed command's
        // result, even when that result is itself a failure.
        if (outcome.Kind == WtRouteKind.NoMatch)
            return CliResult.Fail(CliCode.TargetUnavailable, CommandId, $"未匹配到命令/模板：\"{text}\"（可改用 wt.trigger 转角色对话/Agent）");
        // The routed result is copied field by field. Command is replaced with wt.exec, and
        // Message is prefixed with "[matched-by→resolved-command]" so the actual target stays
        // visible.
        var r = outcome.Result;
        return new CliResult
        {
            Success = r.Success,
            Code = r.Code,
            Command = CommandId,
            Message = $"[{outcome.MatchedBy}→{outcome.ResolvedCmd}] {r.Message}",
            Data = r.Data,
            DryRun = r.DryRun,
            Plan = r.Plan,
            TaskId = r.TaskId,
            UndoToken = r.UndoToken,
        };
    }

    public override async Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // This preview does not call WtCliBridge, so it shows only the intent and not which
        // command would match.
        var text = inv.Args.GetString("text", "").Trim();
        // 干跑：仅预览意图。
        return await Task.FromResult(CliResult.DryRunResult(CommandId,
            new[] { $"将把 \"{text}\" 路由到 CLI 命令面（命令/模板优先；无匹配则提示转对话）" }, "干跑预览"));
    }
}
