using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Models;

/// <summary>One origin the hosted surface is allowed to keep custody of — host + path prefixes.</summary>
internal sealed class ZalladorOriginPolicy
{
    /// <summary>Registrable host, matched case-insensitively and allowing a subdomain prefix.</summary>
    [JsonPropertyName("host")] public string Host { get; set; } = string.Empty;

    /// <summary>Absolute-path prefixes this origin is trusted to live under (e.g. <c>/OpenWebMap/</c>).</summary>
    [JsonPropertyName("pathPrefixes")] public List<string> PathPrefixes { get; set; } = [];

    /// <summary>Kill-switch for one origin.</summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;

    /// <summary>Verdict for navigations that match this origin.</summary>
    [JsonPropertyName("verdict")] public NavigationVerdict Verdict { get; set; }

    /// <summary>True for origins the product ships itself; false for anything added through settings.</summary>
    [JsonPropertyName("builtIn")] public bool IsBuiltIn { get; set; }

    /// <summary>Whether http:// is accepted for this origin.</summary>
    [JsonPropertyName("allowInsecure")] public bool AllowInsecureScheme { get; set; }

    /// <summary>Why an operator needed this entry — the sentence that makes it reviewable.</summary>
    [JsonPropertyName("note")] public string? Note { get; set; }

    /// <summary>Host comparison: exact, or the policy host is a real parent domain, never a suffix coincidence.</summary>
    public bool MatchesHost(string host)
    {
        // Requiring the leading "." means "a.example.com" matches "example.com" but
        // "badexample.com" does not. The comparison ignores case.
        return host.Equals(Host, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the path lies under one of the entry's prefixes; a literal "/" (origin root) matches every path.
    /// </summary>
    public bool MatchesPath(string absolutePath)
    {
        // An entry with no prefixes matches no path at all.
        if (PathPrefixes.Count == 0)
        {
            return false;
        }

        foreach (var raw in PathPrefixes)
        {
            var prefix = raw;

            // A "/" prefix matches every path, whatever order the other prefixes are in.
            if (prefix == "/")
            {
                return true;
            }
            else
            {
                // This is a plain string prefix test. "/OpenWebMap" would also match
                // "/OpenWebMapX", which is why prefixes end with "/".
                if (absolutePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
