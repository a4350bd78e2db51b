using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Models;

/// <summary>游戏库条目（API 返回 camelCase，磁盘缓存 PascalCase，读取时忽略大小写）。</summary>
internal sealed class XmpGameEntry
{
    /// <summary>
    /// Indexed by the integer value of XmpCategory, so the entries must follow that enum's order. A
    /// defined member whose value is 8 or more would index past the end.
    /// </summary>
    private static readonly string[] CategoryLabels = { "街机", "解谜", "叙事", "模拟", "平台跳跃", "节奏", "艺术互动", "其他" };

    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string? PlayUrl { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? ManifestUrl { get; set; }
    public int SizeKb { get; set; }
    public string XmpVersion { get; set; } = "1.0";
    public List<XmpParamDef>? ParamPreview { get; set; }
    public List<XmpPreset>? BuiltinPresets { get; set; }

    /// <summary>
    /// Any version starting with '2' ("2.0", "2.1") is Advanced. Everything else, including the
    /// default "1.0" and an empty string, is Single.
    /// </summary>
    [JsonIgnore] public XmpFormat Format => XmpVersion.StartsWith('2') ? XmpFormat.Advanced : XmpFormat.Single;
    [JsonIgnore] public bool IsPlayable => !string.IsNullOrEmpty(PlayUrl);
    /// <summary>
    /// IsDefined is needed because Enum.TryParse also accepts numeric strings such as "99", which
    /// match no member. A null or unknown Category falls back to "其他".
    /// </summary>
    [JsonIgnore] public string CategoryLabel => Enum.TryParse<XmpCategory>(Category, true, out var c) && Enum.IsDefined(c) ? CategoryLabels[(int)c] : "其他";
    [JsonIgnore] public string? FullThumbnailUrl => Absolute(ThumbnailUrl);
    [JsonIgnore] public string? ManifestAbsoluteUrl => Absolute(ManifestUrl);

    /// <summary>
    /// A null, empty or already absolute (contains "://") url is returned unchanged. A relative one
    /// gets MelbenoBase plus a leading slash if it lacks one: "img/a.png" becomes MelbenoBase +
    /// "/img/a.png".
    /// </summary>
    private static string? Absolute(string? url) => string.IsNullOrEmpty(url) || url.Contains("://")
        ? url : CubitBarConstants.MelbenoBase + (url.StartsWith('/') ? url : "/" + url);
}

/// <summary>一款游戏的参数 Schema 与出厂预设（磁盘缓存 60 分钟）。</summary>
internal sealed class XmpGameSchema
{
    public string GameId { get; set; } = string.Empty;
    public string XmpVersion { get; set; } = "1.0";
    public List<XmpParamDef> Params { get; set; } = [];
    public List<XmpParamGroup> ParamGroups { get; set; } = [];
    public List<XmpPreset> BuiltinPresets { get; set; } = [];
    public string? DefaultPresetId { get; set; }
    /// <summary>
    /// Stays "empty" unless built by FromInline, which sets "inline".
    /// </summary>
    public string Source { get; set; } = "empty";

    public static XmpGameSchema Empty(string gameId, string xmpVersion) => new() { GameId = gameId, XmpVersion = xmpVersion };

    /// <summary>
    /// Stamps GameId and IsBuiltin onto the same preset objects the entry holds, so the entry's own
    /// list sees the change too.
    /// </summary>
    public static XmpGameSchema FromInline(XmpGameEntry game)
    {
        var presets = game.BuiltinPresets ?? [];
        foreach (var p in presets) { p.GameId = game.Id; p.IsBuiltin = true; }
        return new() { GameId = game.Id, XmpVersion = game.XmpVersion, Params = game.ParamPreview ?? [], BuiltinPresets = presets, Source = "inline" };
    }
}

/// <summary>单个参数定义（@xmp-params 块或 schema 文件）。</summary>
internal sealed class XmpParamDef
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Desc { get; set; }
    public string? Type { get; set; }
    public string? Group { get; set; }
    public double? Min { get; set; }
    public double? Max { get; set; }
    public double? Step { get; set; }
    public string? Unit { get; set; }
    public JsonElement? Default { get; set; }
    public string? DisplayFormat { get; set; }
    public bool Hidden { get; set; }
    public List<JsonElement>? Options { get; set; }

    /// <summary>
    /// A null or unrecognised Type falls back to Text.
    /// </summary>
    [JsonIgnore] public XmpParamType ParamType => Enum.TryParse<XmpParamType>(Type, true, out var t) ? t : XmpParamType.Text;
    [JsonIgnore] public string DefaultDisplay => Default is { } d ? XmpJson.AsText(d) : string.Empty;

    /// <summary>选项可为字符串或 { label, value } 对象。</summary>
    [JsonIgnore] public List<string> SelectLabels => Options?.Select(o =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty("label", out var l) ? XmpJson.AsText(l) : XmpJson.AsText(o)).ToList() ?? [];
}

internal sealed class XmpPreset
{
    public string Id { get; set; } = string.Empty;
    public string GameId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public bool IsBuiltin { get; set; }
    public Dictionary<string, string> Values { get; set; } = [];
    public DateTime CreatedAt { get; set; } = DateTime.Now;
}

/// <summary>当前参数值快照，注入游戏页时转为 JS 对象字面量。</summary>
internal sealed class XmpParamSnapshot
{
    public Dictionary<string, string> Values { get; } = [];

    public void Set(string key, string value) => Values[key] = value;

    /// <summary>
    /// Values are typed on output. "true" or "True" becomes a JSON bool, and "3.5" becomes a number
    /// (invariant culture). Anything else stays a string, so a text value like "1" is also sent as
    /// a number.
    /// </summary>
    public string ToJsonParams() => JsonSerializer.Serialize(Values.ToDictionary(kv => kv.Key, kv =>
        bool.TryParse(kv.Value, out var b) ? b
        : double.TryParse(kv.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d
        : (object)kv.Value));
}

internal sealed class XmpParamGroup
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public bool Collapsed { get; set; }
    public List<XmpParamDef>? Params { get; set; }
}

internal sealed class XmpManifestPresetRef
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string File { get; set; } = string.Empty;
}

/// <summary>预设文件（manifest 的 params.presets[].file）。</summary>
internal sealed class XmpPresetFile
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public Dictionary<string, JsonElement>? Values { get; set; }

    /// <summary>
    /// Returns null when Values is null or empty, so a preset file without values produces no
    /// runtime preset.
    /// </summary>
    public XmpPreset? ToRuntimePreset(string gameId) => Values is not { Count: > 0 } ? null : new XmpPreset
    {
        Id = Id, GameId = gameId, Name = Label, Notes = Notes, IsBuiltin = true,
        Values = Values.ToDictionary(kv => kv.Key, kv => XmpJson.AsText(kv.Value)),
    };
}

internal sealed class XmpSchemaFile
{
    public List<XmpParamGroup>? Groups { get; set; }
}

internal sealed class XmpManifestRoot
{
    public XmpManifestParams? Params { get; set; }
}

internal sealed class XmpManifestParams
{
    public string? SchemaFile { get; set; }
    public string? DefaultPreset { get; set; }
    public List<XmpManifestPresetRef>? Presets { get; set; }
}

internal static class XmpJson
{
    /// <summary>
    /// Strings come back unquoted, and null or undefined come back empty. Numbers, objects and
    /// arrays keep their raw JSON text, so 1.50 stays "1.50".
    /// </summary>
    internal static string AsText(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? string.Empty,
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        _ => e.GetRawText(),
    };
}

internal sealed class GameRecord
{
    public long Id { get; set; }
    public string GameId { get; set; } = string.Empty;
    public string GameTitle { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public int DurationSec { get; set; }
    public int? MaxScore { get; set; }
    public string? PresetName { get; set; }
}

internal sealed class FavoriteItem
{
    public long Id { get; set; }
    public string ItemType { get; set; } = string.Empty;
    public string ItemId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTime AddedAt { get; set; } = DateTime.Now;
    public string? Notes { get; set; }
}

/// <summary>settings.json（缺 SettingsVersion 的旧文件按 v1 迁移）。</summary>
internal sealed class CubitBarSettings
{
    public int SettingsVersion { get; set; } = 1;
    public string? ThemeOverride { get; set; }
    public string ActiveSkinId { get; set; } = Skin.SkinCatalog.DefaultId;
    public double SkinCornerScale { get; set; } = 1.0;
    public string? SkinAccentOverride { get; set; }
    public string? SkinMotionOverride { get; set; }
    public bool XmpAdvancedMode { get; set; }
    public int LastActiveTab { get; set; }
    public bool AllowBehaviorSignals { get; set; }
}
