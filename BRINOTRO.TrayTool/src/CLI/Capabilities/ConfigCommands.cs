/*
 * CLI commands that read and change the General section of the configuration held by
 * ConfigurationManager.Instance. config.get maps a key to an anonymous object holding one or all
 * of the five general settings. config.set validates a whitelisted key and value in ValidateAsync
 * and checks them again in InvokeAsync before writing. The dedicated template, autostart and
 * language commands share the same write paths. Language changes switch the localization manager,
 * persist the new code and rebuild the tray menu, in that order. Autostart changes call
 * SetAutoStart and then persist the flag. Autostart and language return undo tokens.
 */
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Tray;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

public sealed class ConfigGetCommand : CliCapabilityBase
{
    public override string CommandId => "config.get";
    public override string Summary => "读取通用配置项（只读）";
    /// <summary>
    /// The same five keys are repeated as literals in config.set, so adding a key means updating
    /// both lists and the switch arms.
    /// </summary>
    internal static readonly string[] KnownKeys = { "language", "template", "autostart", "checkupdates", "loglevel" };
    public override IReadOnlyList<ParamSpec> Parameters => new[]{ new ParamSpec { Name = "key", Type = CliParamType.Enum, Positional = true, Required = false, EnumValues = KnownKeys, Default = "all", Help = "配置键；省略或 all 返回全部通用项" } };
    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var g = ConfigurationManager.Instance.Current.General;
        // The key is lowercased before matching, so "LogLevel" selects the logLevel entry.
        var key = inv.Args.GetString("key", "all").ToLowerInvariant();
        // Any key that matches no arm, including the default "all", falls to the discard arm and
        // returns all five settings. The message echoes the lowercased key, for example
        // "config[all]".
        object data = key switch
        {
            "language" => new { language = g.Language },
            "template" => new { template = g.Template },
            "autostart" => new { autoStart = g.AutoStart },
            "checkupdates" => new { checkUpdates = g.CheckUpdates },
            "loglevel" => new { logLevel = g.LogLevel },
            _ => new { language = g.Language, template = g.Template, autoStart = g.AutoStart, checkUpdates = g.CheckUpdates, logLevel = g.LogLevel }
        };
        return Task.FromResult(CliResult.Ok(CommandId, "config[" + key + "]", data));
    }
}

public sealed class ConfigSetCommand : CliCapabilityBase
{
    public override string CommandId => "config.set";
    public override string Summary => "设置通用配置项（白名单键）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    public override IReadOnlyList<ParamSpec> Parameters => new[]{
        new ParamSpec { Name = "key", Type = CliParamType.Enum, Positional = true, Required = true, EnumValues = new[]{ "language", "template", "autostart", "checkupdates", "loglevel" }, Help = "配置键" },
        new ParamSpec { Name = "value", Type = CliParamType.String, Positional = true, Required = true, Help = "新值（language: zh-CN|en-US|ja-JP|auto；autostart/checkupdates: on|off；template: 模板名；loglevel: Debug|Info|Warning|Error）" } };
    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Returning null means the arguments passed. Each key gets its own value check, and an
        // unknown key produces an error.
        var key = inv.Args.GetString("key", "").ToLowerInvariant();
        var val = inv.Args.GetString("value", "");
        string? err = key switch
        {
            "language" => IsValidLang(val) ? null : "language 需为 zh-CN|en-US|ja-JP|auto",
            "template" => ConfigTemplates.All.ContainsKey(val) ? null : $"未知模板：{val}（可用：{string.Join("|", ConfigTemplates.All.Keys)}）",
            "autostart" => TryParseOnOff(val, out _) ? null : "autostart 需为 on|off",
            "checkupdates" => TryParseOnOff(val, out _) ? null : "checkupdates 需为 on|off",
            "loglevel" => IsValidLogLevel(val) ? null : "loglevel 需为 Debug|Info|Warning|Error",
            _ => "不支持的配置键：" + key
        };
        return Task.FromResult(err is null ? null : CliResult.Fail(CliCode.InvalidParam, CommandId, err));
    }
    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var key = inv.Args.GetString("key", "").ToLowerInvariant();
        var val = inv.Args.GetString("value", "");
        var cfg = ConfigurationManager.Instance;
        switch (key)
        {
            // InvokeAsync repeats every value check from ValidateAsync, so each arm also fails
            // cleanly if it is reached without validation.
            case "language":
                if (!IsValidLang(val)) return CliResult.Fail(CliCode.InvalidParam, CommandId, "language 需为 zh-CN|en-US|ja-JP|auto");
                LocalizationManager.Instance.SwitchLanguage(val);
                await cfg.UpdateAsync(c => c.General.Language = val);
                // The menu is rebuilt only after the localization switch and the config update, so
                // it is built after both changes.
                TrayIconManager.Instance.RebuildContextMenu();
                return CliResult.Ok(CommandId, "language=" + val);
            case "template":
                if (!ConfigTemplates.All.ContainsKey(val)) return CliResult.Fail(CliCode.InvalidParam, CommandId, $"未知模板：{val}（可用：{string.Join("|", ConfigTemplates.All.Keys)}）");
                await cfg.ApplyTemplateAsync(val);
                return CliResult.Ok(CommandId, "template=" + val);
            case "autostart":
                if (!TryParseOnOff(val, out var on)) return CliResult.Fail(CliCode.InvalidParam, CommandId, "autostart 需为 on|off");
                // The config flag is persisted even when SetAutoStart returns false. The command
                // then reports failure while the stored AutoStart already holds the requested
                // value.
                var ok = cfg.SetAutoStart(on);
                await cfg.UpdateAsync(c => c.General.AutoStart = on);
                return ok ? CliResult.Ok(CommandId, "autostart=" + (on ? "on" : "off")) : CliResult.Fail(CliCode.ExecutionFailed, CommandId, "写入自启注册表失败");
            case "checkupdates":
                if (!TryParseOnOff(val, out var cu)) return CliResult.Fail(CliCode.InvalidParam, CommandId, "checkupdates 需为 on|off");
                await cfg.UpdateAsync(c => c.General.CheckUpdates = cu);
                return CliResult.Ok(CommandId, "checkUpdates=" + (cu ? "on" : "off"));
            case "loglevel":
                if (!IsValidLogLevel(val)) return CliResult.Fail(CliCode.InvalidParam, CommandId, "loglevel 需为 Debug|Info|Warning|Error");
                // Both the stored value and the reply are normalized, so input "WARNING" is saved
                // and echoed as "Warning".
                await cfg.UpdateAsync(c => c.General.LogLevel = NormalizeLogLevel(val));
                return CliResult.Ok(CommandId, "logLevel=" + NormalizeLogLevel(val));
            default:
                return CliResult.Fail(CliCode.InvalidParam, CommandId, "不支持的配置键：" + key);
        }
    }
    /// <summary>
    /// The dry-run text echoes the raw key and value without running any of the validation.
    /// </summary>
    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult(CliResult.DryRunResult(CommandId, new[] { $"将设置 {inv.Args.GetString("key","")} = {inv.Args.GetString("value","")}（写入配置并持久化）" }));
    private static bool IsValidLang(string v) => v is "zh-CN" or "en-US" or "ja-JP" or "auto";
    /// <summary>
    /// Log levels are compared case-insensitively, unlike language codes.
    /// </summary>
    private static bool IsValidLogLevel(string v) => v.ToLowerInvariant() is "debug" or "info" or "warning" or "error";
    /// <summary>
    /// Assumes a non-empty string, which IsValidLogLevel guarantees before this is called. For
    /// example, "dEBUG" becomes "Debug".
    /// </summary>
    private static string NormalizeLogLevel(string v) => char.ToUpperInvariant(v[0]) + v[1..].ToLowerInvariant();
    /// <summary>
    /// Case-insensitive. "on", "true" and "1" mean enabled; "off", "false" and "0" mean disabled.
    /// Anything else fails and sets on to false.
    /// </summary>
    private static bool TryParseOnOff(string v, out bool on) { v = v.ToLowerInvariant(); if (v is "on" or "true" or "1") { on = true; return true; } if (v is "off" or "false" or "0") { on = false; return true; } on = false; return false; }
}

public sealed class ConfigTemplateCommand : CliCapabilityBase
{
    public override string CommandId => "config.template";
    public override string Summary => "应用配置模板（standard/minimal/office/presentation/developer 等）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    public override IReadOnlyList<ParamSpec> Parameters => new[]{ new ParamSpec { Name = "name", Type = CliParamType.String, Positional = true, Required = true, Help = "模板名" } };
    /// <summary>
    /// A template name is accepted only if it is a key of ConfigTemplates.All. The error message
    /// lists the available names.
    /// </summary>
    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult<CliResult?>(ConfigTemplates.All.ContainsKey(inv.Args.GetString("name","")) ? null : CliResult.Fail(CliCode.InvalidParam, CommandId, $"未知模板：{inv.Args.GetString("name","")}（可用：{string.Join("|", ConfigTemplates.All.Keys)}）"));
    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var name = inv.Args.GetString("name", "");
        // This applies the same template call that config.set template uses, so both commands have
        // the same effect.
        await ConfigurationManager.Instance.ApplyTemplateAsync(name);
        return CliResult.Ok(CommandId, "已应用模板：" + name);
    }
    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult(CliResult.DryRunResult(CommandId, new[] { "将应用配置模板：" + inv.Args.GetString("name","") + "（覆盖通用/托盘/守护等设置，保留 Unity 路径/语言/自启）" }));
}

public sealed class ConfigAutoStartCommand : CliCapabilityBase
{
    public override string CommandId => "config.autostart";
    public override string Summary => "设置开机自启（on/off）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    public override bool Reversible => true;
    public override IReadOnlyList<ParamSpec> Parameters => new[]{ new ParamSpec { Name = "state", Type = CliParamType.Enum, Positional = true, Required = true, EnumValues = new[]{ "on", "off" }, Help = "on=启用 off=禁用" } };
    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Any state other than "on" is treated as off; the enum parameter limits input to on and
        // off.
        bool on = inv.Args.GetEnum("state", "") == "on";
        var cfg = ConfigurationManager.Instance;
        var ok = cfg.SetAutoStart(on); // 同步写注册表（持久化于 Run 键）
        await cfg.UpdateAsync(c => c.General.AutoStart = on);
        // The undo token is the opposite state, which is itself a valid state argument. Replaying
        // config.autostart with that token reverts the change.
        return ok ? CliResult.Undoable(CommandId, undoToken: on ? "off" : "on", message: "开机自启已" + (on ? "启用" : "禁用"))
                  : CliResult.Fail(CliCode.ExecutionFailed, CommandId, "写入自启注册表失败");
    }
    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult(CliResult.DryRunResult(CommandId, new[] { "将" + (inv.Args.GetEnum("state","")=="on"?"启用":"禁用") + "开机自启（写 HKCU Run 注册表 + 持久化配置）" }));
}

public sealed class ConfigLangCommand : CliCapabilityBase
{
    public override string CommandId => "config.lang";
    public override string Summary => "切换界面语言（zh-CN/en-US/ja-JP/auto）";
    public override bool Reversible => true;
    public override IReadOnlyList<ParamSpec> Parameters => new[]{ new ParamSpec { Name = "code", Type = CliParamType.Enum, Positional = true, Required = true, EnumValues = new[]{ "zh-CN", "en-US", "ja-JP", "auto" }, Help = "语言代码" } };
    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var code = inv.Args.GetString("code", "");
        // The previous language is read before anything changes, so it can be returned as the undo
        // token that restores it.
        var prev = ConfigurationManager.Instance.Current.General.Language;
        // Unlike config.set, there is no explicit code check here; only the parameter's enum
        // values limit the input.
        LocalizationManager.Instance.SwitchLanguage(code);
        await ConfigurationManager.Instance.UpdateAsync(c => c.General.Language = code);
        TrayIconManager.Instance.RebuildContextMenu(); // 刷新菜单文案
        return CliResult.Undoable(CommandId, undoToken: prev, message: "语言已切换：" + code);
    }
}
