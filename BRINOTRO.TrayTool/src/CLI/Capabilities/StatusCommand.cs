/*
 * Reports a read-only snapshot of runtime state for the status command. InvokeAsync reads AppState
 * and, based on the domain argument, returns a voice view, an IPC view or a broader overview. Only
 * the overview also reads template and language from the current configuration.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// status —— 跨模块运行态。运行态从 AppState 读取，模板与语言取自 ConfigurationManager。
/// </summary>
public sealed class StatusCommand : CliCapabilityBase
{
    public override string CommandId => "status";
    public override string Summary => "查询 TrayTool 跨模块运行态（只读）。可选子域：voice / ipc";
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec
        {
            Name = "domain", Type = CliParamType.Enum, Positional = true, Required = false,
            EnumValues = new[] { "all", "voice", "ipc" },
            Default = "all",
            Help = "状态子域：all=总览 voice=语音 ipc=通信",
        },
    };

    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var s = AppState.Instance;
        // The domain defaults to all, and any value other than voice or ipc falls through to the
        // overview, so both all and an omitted domain produce it. The message echoes the domain,
        // e.g. status[ipc].
        var domain = inv.Args.GetEnum("domain", "all");
        object data = domain switch
        {
            "voice" => new
            {
                voice = s.VoiceControlEnabled,
                serviceStatus = s.VoiceServiceStatus,
                unityVoice = s.UnityVoiceEnabled,
            },
            "ipc" => new
            {
                ipc = s.IpcConnected,
                runState = s.RunState.ToString(),
                unityPid = s.UnityProcessId,
                unityVisible = s.UnityVisible,
            },
            _ => BuildOverview(s),
        };
        return Task.FromResult(CliResult.Ok(CommandId, $"status[{domain}]", data));
    }

    private static object BuildOverview(AppState s)
    {
        // Configuration is read only here, so the voice and ipc views never touch
        // ConfigurationManager.
        var cfg = ConfigurationManager.Instance.Current;
        return new
        {
            version = "2.1.5.0",
            runState = s.RunState.ToString(),
            ipc = s.IpcConnected,
            unityPid = s.UnityProcessId,
            unityVisible = s.UnityVisible,
            emotion = s.Emotion.ToString(),
            skin = s.CurrentSkinName,
            muted = s.IsMuted,
            restartAttempts = s.RestartAttempts,
            template = cfg.General.Template,
            language = cfg.General.Language,
            voice = s.VoiceControlEnabled,
        };
    }
}
