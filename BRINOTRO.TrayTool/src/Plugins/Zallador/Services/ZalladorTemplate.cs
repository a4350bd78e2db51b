/*
 * Serializable tour template record: fixed JSON keys, a required preference snapshot, and a
 * one-line display text combining emoji, name and the snapshot's own text.
 */
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>巡游模板：名称、图标、说明与偏好快照。</summary>
internal sealed record ZalladorTemplate
{
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Applies when the JSON omits the key, e.g. a template without "emoji" shows ◇.
    /// </summary>
    [JsonPropertyName("emoji")]
    public string Emoji { get; init; } = "◇";

    [JsonPropertyName("desc")]
    public string Description { get; init; } = string.Empty;

    [JsonPropertyName("builtIn")]
    public bool IsBuiltIn { get; init; }

    [JsonPropertyName("prefs")]
    public required ZalladorPrefSnapshot Prefs { get; init; }

    // UI 友好输出
    public string ToHuman() => $"{Emoji} {Name} — {Prefs.ToHuman()}";
}
