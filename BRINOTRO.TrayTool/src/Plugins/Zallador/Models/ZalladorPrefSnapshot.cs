/*
 * Holds the last accepted set of six preference fields under short JSON names and turns them into
 * a one-line summary. IsEmpty reports whether every field is unset, and ToHuman passes each set
 * value through ZalladorParamSpec.Label and joins the results with " · ".
 */
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Models;

/// <summary>Last accepted pref record — a CLOSED six-field protocol, not free text.</summary>
internal sealed record ZalladorPrefSnapshot
{
    [JsonPropertyName("scenario")] public string? UsageScenario { get; init; }
    [JsonPropertyName("lang")] public string? Language { get; init; }
    [JsonPropertyName("style")] public string? NarrativeStyle { get; init; }
    [JsonPropertyName("duration")] public string? ContentDuration { get; init; }
    [JsonPropertyName("types")] public List<string>? ContentTypes { get; init; }
    [JsonPropertyName("theme")] public string? VisualTheme { get; init; }

    /// <summary>
    /// Kept out of JSON because it is computed; a null or zero-count type list counts as unset,
    /// just like a null or empty string.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty =>      string.IsNullOrEmpty(UsageScenario) && string.IsNullOrEmpty(Language) &&
        string.IsNullOrEmpty(NarrativeStyle) && string.IsNullOrEmpty(ContentDuration) &&
        string.IsNullOrEmpty(VisualTheme) && (ContentTypes is null || ContentTypes.Count == 0);

    /// <summary>Compact HUMAN summary.</summary>
    public string ToHuman()
    {
        var parts = new List<string>(6);
        // Parts appear as scenario, style, duration, language, then types; the theme is not part
        // of the summary.
        if (!string.IsNullOrEmpty(UsageScenario))  parts.Add(ZalladorParamSpec.Label(UsageScenario));
        if (!string.IsNullOrEmpty(NarrativeStyle)) parts.Add(ZalladorParamSpec.Label(NarrativeStyle));
        if (!string.IsNullOrEmpty(ContentDuration)) parts.Add(ZalladorParamSpec.Label(ContentDuration));
        if (!string.IsNullOrEmpty(Language)) parts.Add(ZalladorParamSpec.Label(Language));
        // All types share one part: two types become "labelA/labelB" before the " · " join.
        if (ContentTypes is not null && ContentTypes.Count > 0)
            parts.Add(string.Join('/', ContentTypes.Select(ZalladorParamSpec.Label)));
        return parts.Count == 0 ? "（未记录参数）" : string.Join(" · ", parts);
    }
}
