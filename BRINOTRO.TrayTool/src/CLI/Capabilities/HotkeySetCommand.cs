/*
 * Implements the hotkey.set command. It checks that the name is a HotkeyMap key and that the combo
 * has a rough modifier+key shape, writes the new combo into the configuration, then re-registers
 * the hotkey on the UI thread. If registration fails, both the saved value and the registration go
 * back to the previous combo. On success the result carries an inverse hotkey.set call that
 * restores the old value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Hotkey;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// hotkey.set [name] [combo] — 设置某热键绑定并热重载。
/// 改配置键 → 校验 → UpdateAsync → UpdateHotkey 重注册；注册失败回滚旧值。
/// name 取值来自 HotkeyMap 散列表。
/// </summary>
public sealed class HotkeySetCommand : CliCapabilityBase
{
    public override string CommandId => "hotkey.set";
    public override string Summary => "设置热键绑定并热重载（如 Ctrl+Alt+M）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    /// <summary>
    /// Reversible matches InvokeAsync, whose success result is Undoable with the previous combo.
    /// </summary>
    public override bool Reversible => true;

    /// <summary>
    /// Expression-bodied, so the array is rebuilt on every read and the allowed names follow
    /// HotkeyMap.Names at that moment.
    /// </summary>
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "name", Type = CliParamType.Enum, Positional = true, Required = true,
            EnumValues = HotkeyMap.Names, Help = "热键名" },
        new ParamSpec { Name = "combo", Type = CliParamType.String, Positional = true, Required = true,
            Help = "组合键，如 Ctrl+Alt+M（修饰键+主键）" }
    };

    public override Task<CliResult?> ValidateAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        var name = inv.Args.GetEnum("name", "");
        if (!HotkeyMap.Table.ContainsKey(name))
            return Task.FromResult<CliResult?>(CliResult.Fail(CliCode.InvalidParam, CommandId, $"未知热键名：{name}"));

        var combo = inv.Args.GetString("combo", "").Trim();
        if (!IsPlausibleCombo(combo))
            return Task.FromResult<CliResult?>(CliResult.Fail(CliCode.InvalidParam, CommandId, $"热键格式不合规：{combo}（建议 修饰键+主键，如 Ctrl+Alt+M）"));
        return Task.FromResult<CliResult?>(null);
    }

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        var name = inv.Args.GetEnum("name", "");
        var combo = inv.Args.GetString("combo", "").Trim();
        if (!HotkeyMap.Table.TryGetValue(name, out var acc))
            return CliResult.Fail(CliCode.InvalidParam, CommandId, $"未知热键名：{name}");

        var cm = ConfigurationManager.Instance;
        // The old combo must be read before UpdateAsync overwrites it, because it feeds both the
        // rollback and the undo command.
        var prev = acc.Get(cm.Current.Hotkeys);
        await cm.UpdateAsync(c => acc.Set(c.Hotkeys, combo));

        bool applied;
        try
        {
            // Registration runs on the UI thread through WpfDispatch and returns whether it took
            // effect.
            applied = await WpfDispatch.InvokeAsync(() =>
                Hotkey.HotkeyService.Instance.UpdateHotkey(acc.Id, combo, name));
        }
        catch (DispatcherUnavailableException)
        {
            // With no dispatcher the saved configuration is kept and the call still succeeds, but
            // without an undo entry.
            return CliResult.Ok(CommandId, $"{name} = {combo}（已保存，UI 关闭中将于下次启动生效）");
        }

        if (!applied)
        {
            // 注册失败回滚（主键非法或被占用）
            await cm.UpdateAsync(c => acc.Set(c.Hotkeys, prev));
            // The result of re-registering the old combo is discarded, since the command reports
            // failure either way.
            _ = await WpfDispatch.InvokeAsync(() => Hotkey.HotkeyService.Instance.UpdateHotkey(acc.Id, prev, name));
            return CliResult.Fail(CliCode.ExecutionFailed, CommandId, $"热键 {combo} 注册失败（可能被占用或主键非法），已回滚为 {prev}");
        }
        // The undo text is a plain hotkey.set with the old value, e.g. with name X and prev
        // Ctrl+Alt+K the undo is "hotkey.set X Ctrl+Alt+K".
        return CliResult.Undoable(CommandId, $"hotkey.set {name} {prev}",
            $"{name} = {combo}（已热重载）");
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, System.Threading.CancellationToken ct = default)
    {
        var name = inv.Args.GetEnum("name", "");
        var combo = inv.Args.GetString("combo", "");
        return Task.FromResult(CliResult.DryRunResult(CommandId,
            new[] { $"将设置热键 {name} = {combo} 并热重载" }, "干跑预览"));
    }

    /// <summary>不做完整热键解析——粗筛 修饰键+主键 形态。</summary>
    private static bool IsPlausibleCombo(string combo)
    {
        if (string.IsNullOrWhiteSpace(combo)) return false;
        if (combo.EndsWith("+", StringComparison.Ordinal)) return false;   // 尾部空主键
        var parts = combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Example: "Ctrl+Alt+" was already rejected above, while "Ctrl+Alt+M" splits into three
        // parts and passes; a lone key such as "M" also passes, since one part is enough.
        return parts.Length >= 1 && parts.All(p => p.Length > 0);
    }
}
