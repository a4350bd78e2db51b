/*
 * Lists and reads hotkey bindings through one lookup table. HotkeyMap pairs each logical name with
 * a getter and setter on the Hotkeys config section and an integer id. The list command walks the
 * whole table against the current config. The get command validates a single name against the same
 * table, so adding a table entry makes it appear in both commands and in the get command's
 * accepted names.
 */
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>内部：热键逻辑名 → 配置存取器。Get/Set/Id 三向绑定，避免名字-字段漂移。</summary>
internal readonly record struct HotkeyAccessor(
    Func<Hotkeys, string> Get,
    Action<Hotkeys, string> Set,
    int Id);

/// <summary>热键配置映射表（唯一真源）：逻辑名 ⇄ Hotkeys 字段 ⇄ HotkeyService Id。</summary>
internal static class HotkeyMap
{
    /// <summary>
    /// Keys compare with OrdinalIgnoreCase, so "Boss" and "boss" reach the same accessor. The table
    /// holds eight entries, which is the count hotkey.list reports.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, HotkeyAccessor> Table =
        new Dictionary<string, HotkeyAccessor>(StringComparer.OrdinalIgnoreCase)
        {
            ["boss"] = new(h => h.BossKey, (h, v) => h.BossKey = v, 0x1001),
            ["mute"] = new(h => h.MuteKey, (h, v) => h.MuteKey = v, 0x1002),
            ["nextskin"] = new(h => h.NextSkinKey, (h, v) => h.NextSkinKey = v, 0x1003),
            ["emohappy"] = new(h => h.EmoHappyKey, (h, v) => h.EmoHappyKey = v, 0x1004),
            ["emothink"] = new(h => h.EmoThinkKey, (h, v) => h.EmoThinkKey = v, 0x1005),
            ["settings"] = new(h => h.SettingsKey, (h, v) => h.SettingsKey = v, 0x1006),
            ["passthrough"] = new(h => h.PassThroughKey, (h, v) => h.PassThroughKey = v, 0x1008),
            ["voicecontrol"] = new(h => h.VoiceControlKey, (h, v) => h.VoiceControlKey = v, 0x1009),
        };

    /// <summary>全部逻辑名。</summary>
    public static IReadOnlyList<string> Names => Table.Keys.ToList();
}

/// <summary>只读：列出全部可配置热键及当前绑定（映射表驱动）。</summary>
public sealed class HotkeyListCommand : CliCapabilityBase
{
    public override string CommandId => "hotkey.list"; public override string Summary => "列出全部可配置热键及当前绑定（只读）";

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var hk = ConfigurationManager.Instance.Current.Hotkeys;
        // Each logical name is mapped to its current binding string read through the accessor's
        // getter. The result mirrors the table's keys exactly.
        var rows = HotkeyMap.Table.ToDictionary(kv => kv.Key, kv => kv.Value.Get(hk));
        var r = new { enabled = hk.Enabled, count = rows.Count, bindings = rows };
        return Task.FromResult(CliResult.Ok(CommandId, $"热键 {rows.Count} 项（启用={hk.Enabled}）", r));
    }
}

/// <summary>只读：查看单个热键当前绑定。</summary>
public sealed class HotkeyGetCommand : CliCapabilityBase
{
    public override string CommandId => "hotkey.get"; public override string Summary => "查看单个热键当前绑定（只读）";

    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "name", Type = CliParamType.Enum, Positional = true, Required = true, EnumValues = HotkeyMap.Names, Help = "热键名" }
    };

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        string name = inv.Args.GetEnum("name", "");
        // The lookup still guards against a name missing from the table and returns InvalidParam
        // with that name. Because it ignores case, any casing of a listed name succeeds.
        if (!HotkeyMap.Table.TryGetValue(name, out var acc))
            return Task.FromResult(CliResult.Fail(CliCode.InvalidParam, CommandId, "未知热键名：" + name));
        string val = acc.Get(ConfigurationManager.Instance.Current.Hotkeys);
        // The message and data echo the name as the caller supplied it, not the table's lowercase
        // key.
        return Task.FromResult(CliResult.Ok(CommandId, $"{name} = {val}", new { name, binding = val }));
    }
}
