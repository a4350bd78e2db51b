/*
 * Holds one origin rule, matched by host and path prefix, with the verdict to apply on a match.
 * MatchesHost and MatchesPath check separately, so a full match needs both.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Models;

/// <summary>
/// 域名许可 —— 按 host + pathPrefix 匹配，白名单是路径级的。
/// </summary>
internal sealed class YunjieOriginPolicy
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// 允许的路径前缀；"/" 表示不限路径，空列表不匹配任何路径。
    /// </summary>
    [JsonPropertyName("pathPrefixes")]
    public List<string> PathPrefixes { get; set; } = new();

    [JsonPropertyName("verdict")]
    public NavigationVerdict Verdict { get; set; }

    [JsonPropertyName("builtIn")]
    public bool IsBuiltIn { get; set; }

    [JsonPropertyName("allowInsecure")]
    public bool AllowInsecureScheme { get; set; }

    [JsonPropertyName("note")]
    public string Note { get; set; }

    /// <summary>该策略是否命中给定的 host（大小写不敏感；匹配其上的子域）</summary>
    public bool MatchesHost(string host)
        => host.Equals(Host, StringComparison.OrdinalIgnoreCase)
           || host.EndsWith("." + Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 给定绝对路径是否落在允许的前缀之下 —— <b>不检查 host</b>。
    /// <para>前缀列表为空时一律不放行。</para>
    /// </summary>
    public bool MatchesPath(string absolutePath)
    {
        // No prefixes means no match; IsAcceptableCustomOrigin in the settings puts "/" into the
        // empty lists of custom origins.
        if (PathPrefixes.Count == 0) return false;

        foreach (var p in PathPrefixes)
        {
            // "/" 是特例：根路径前缀等价于不限路径。
            if (p == "/") return true;

            // Ordinal, case-sensitive raw prefix: "/docs" admits "/docs/a" and also "/docsx", but
            // not "/Docs".
            if (absolutePath.StartsWith(p, StringComparison.Ordinal)) return true;
        }

        return false;
    }
}
