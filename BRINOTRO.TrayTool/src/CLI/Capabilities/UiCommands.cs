/*
 * Sends UI actions to the Unity character window over the IPC client. IpcCommandBase owns
 * InvokeAsync: it refuses when AppState shows IPC disconnected, then calls each command's
 * BuildAndSend and turns any exception into an ExecutionFailed result. The window commands send a
 * bare message type, while the emotion and skin commands attach a payload built from their
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.IPC;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// UI 类 M-CLI 命令基类：构造后统一经 IpcClient 下发（保持单一数据通路）。
/// </summary>
public abstract class IpcCommandBase : CliCapabilityBase
{
    /// <summary>
    /// Sealed so that every subclass goes through the connection check and the exception mapping.
    /// The work runs synchronously and is wrapped with Task.FromResult.
    /// </summary>
    public sealed override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        if (!AppState.Instance.IpcConnected)
            return Task.FromResult(CliResult.Fail(CliCode.NotConnected, CommandId, "Unity 未连接（IPC 断开）"));
        try
        {
            return Task.FromResult(BuildAndSend(inv));
        }
        catch (Exception ex)
        {
            return Task.FromResult(CliResult.Fail(CliCode.ExecutionFailed, CommandId, ex.Message));
        }
    }

    protected abstract CliResult BuildAndSend(CliInvocation inv);

    /// <summary>
    /// Sends a message type with no payload and reports the given text as success. Any exception
    /// from Send reaches the catch in InvokeAsync.
    /// </summary>
    protected CliResult SendSimple(string msgType, string okMessage)
    {
        IpcClient.Instance.Send(msgType);
        return CliResult.Ok(CommandId, okMessage);
    }
}

public sealed class UiShowCommand : IpcCommandBase
{
    public override string CommandId => "ui.show";
    public override string Summary => "显示 Unity 角色窗口";
    protected override CliResult BuildAndSend(CliInvocation inv) => SendSimple("window_show", "已显示");
}

public sealed class UiHideCommand : IpcCommandBase
{
    public override string CommandId => "ui.hide";
    public override string Summary => "隐藏 Unity 角色窗口";
    protected override CliResult BuildAndSend(CliInvocation inv) => SendSimple("window_hide", "已隐藏");
}

public sealed class UiToggleCommand : IpcCommandBase
{
    public override string CommandId => "ui.toggle";
    public override string Summary => "切换角色窗口可见性";
    protected override CliResult BuildAndSend(CliInvocation inv) => SendSimple("window_toggle", "已切换可见性");
}

public sealed class UiEmotionCommand : IpcCommandBase
{
    public override string CommandId => "ui.emotion";
    public override string Summary => "触发角色情感表情";
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "tag", Type = CliParamType.Enum, Positional = true, Required = true,
            EnumValues = new[] { "neutral", "happy", "sad", "angry", "think", "surprise", "react", "talking" }, Help = "情感标签" },
        new ParamSpec { Name = "intensity", Type = CliParamType.Float, Positional = true, Required = false,
            Min = 0, Max = 1, Default = 0.8f, Help = "强度 0–1" },
    };

    protected override CliResult BuildAndSend(CliInvocation inv)
    {
        var tag = inv.Args.GetEnum("tag");
        // Intensity falls back to 0.8 when absent. The message formats it with at most two
        // decimals, so 0.333 shows as 0.33 and 1 as 1.
        var intensity = inv.Args.GetFloat("intensity", 0.8f);
        IpcClient.Instance.Send("emotion", new EmotionPayload { Tag = tag, Intensity = intensity });
        return CliResult.Ok(CommandId, $"情感={tag} 强度={intensity:0.##}");
    }
}

public sealed class UiSkinCommand : IpcCommandBase
{
    public override string CommandId => "ui.skin";
    public override string Summary => "切换角色皮肤（路径或皮肤 ID）";
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "skin", Type = CliParamType.String, Positional = true, Required = true,
            Help = "皮肤文件路径或已注册皮肤 ID" },
    };
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;

    /// <summary>
    /// Validation resolves the skin the same way sending does. An unresolved value becomes
    /// InvalidParam, and null is returned when it resolves.
    /// </summary>
    public override Task<CliResult> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var (_, err) = ResolveSkin(inv.Args.GetString("skin"));
        return Task.FromResult(err is null ? null : CliResult.Fail(CliCode.InvalidParam, CommandId, err));
    }

    protected override CliResult BuildAndSend(CliInvocation inv)
    {
        // The skin is resolved again at send time instead of reusing the validation result, so the
        // path sent reflects the file system and skin list at this moment.
        var (path, err) = ResolveSkin(inv.Args.GetString("skin"));
        if (err is not null) return CliResult.Fail(CliCode.InvalidParam, CommandId, err);
        IpcClient.Instance.Send("skin_change", new SkinChangePayload { Path = path! });
        return CliResult.Ok(CommandId, "皮肤已切换：" + path);
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            "将切换皮肤为：" + inv.Args.GetString("skin"),
        }));

    /// <summary>
    /// An existing file path wins over an ID. Otherwise the first available skin whose Id equals
    /// the input, ignoring case, supplies its Path, e.g. DEFAULT matches a skin with Id default.
    /// Empty or whitespace input and a failed lookup both return an error message with a null path.
    /// </summary>
    private static (string? path, string? error) ResolveSkin(string? pathOrId)
    {
        if (string.IsNullOrWhiteSpace(pathOrId))
            return (null, "皮肤参数为空");
        if (System.IO.File.Exists(pathOrId)) return (pathOrId, null);
        var match = AppState.Instance.AvailableSkins.FirstOrDefault(s =>
            s.Id.Equals(pathOrId, StringComparison.OrdinalIgnoreCase));
        if (match is not null) return (match.Path, null);
        return (null, "找不到皮肤：" + pathOrId);
    }
}
