using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Models;

internal enum ZalladorViewMode { Normal, Clean, Cinema }

internal enum ZalladorSessionState { Unknown, SignedIn, SignedOut, Expired }

internal enum PlayerPhase { Idle, Preparing, Playing, Paused, Stopped, Ended, Error }

internal enum PlayerSource { Local, LocalAudio, Remote }

internal enum SectionKind { Primary, Player, Roam, Knowledge, Material, Auth, Downstream, Handoff, Planned, Disabled, Separator }

/// <summary>
/// Handoff and ExternalHandoff share one value, so they compare equal and cannot be told apart at
/// run time.
/// </summary>
internal enum NavigationVerdict { Allow, Deny, ExternalHandoff, Handoff = ExternalHandoff }

internal enum HarvestChannel { SessionApi, DownloadIntercept, LocalSeed }

/// <summary>收编落地的一篇故事（store 的 stories.json 索引条目与 story.json 正文）。</summary>
internal sealed record HarvestedStory
{
    /// <summary>
    /// An id is 1 to 64 ASCII letters, digits, '_' or '-'.
    /// </summary>
    private static readonly Regex IdPattern = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled);

    public string StoryId { get; init; } = "";
    public string? BrewId { get; init; }
    public string? GeoId { get; init; }
    public string? SourceSection { get; init; }
    public HarvestChannel Channel { get; init; }
    public double? Lat { get; init; }
    public double? Lng { get; init; }
    public string? Place { get; init; }
    public string? Country { get; init; }
    public string? CulturalCircle { get; init; }
    public string Title { get; init; } = "";
    public string? TitleEn { get; init; }
    public string? Era { get; init; }
    public string? Mood { get; init; }
    public string? Rarity { get; init; }
    public string? Excerpt { get; init; }
    public string Body { get; init; } = "";
    public int WordCount { get; init; }
    public string? Language { get; init; }
    public string? Style { get; init; }
    public string? OwnerHash { get; init; }
    public DateTimeOffset HarvestedAtUtc { get; init; }
    public string Checksum { get; init; } = "";
    public string? TraceId { get; init; }
    /// <summary>生成这篇故事所用的偏好参数（--like 复用）。</summary>
    public ZalladorPrefSnapshot? Prefs { get; init; }
    public string? AudioFileName { get; init; }
    public long AudioBytes { get; init; }
    public long AudioDurationMs { get; init; }

    public bool HasAudio => !string.IsNullOrEmpty(AudioFileName);
    public bool HasCoordinate => Lat.HasValue && Lng.HasValue;

    public static bool IsValidStoryId(string? id) => id != null && IdPattern.IsMatch(id);

    /// <summary>可用字符留下、其余替换为 '_'；仍不合法时取 seed 的哈希前缀。</summary>
    public static string SanitizeStoryId(string? candidate, string seed)
    {
        if (!string.IsNullOrEmpty(candidate))
        {
            // Each disallowed character, including every non-ASCII one, becomes a single '_'. For
            // example, "春 tale!" becomes "__tale_".
            var s = Regex.Replace(candidate, "[^A-Za-z0-9_-]", "_");
            if (s.Length > 64) s = s[..64];
            // A result made only of underscores is rejected, so an all-CJK title falls through to
            // the hash form.
            if (IsValidStoryId(s) && s.Trim('_').Length > 0) return s;
        }
        // The fallback is "z" plus the first 16 hex characters of the seed's SHA-256, 17
        // characters in all. The same seed always gives the same id, and a null seed is hashed as
        // the empty string.
        return "z" + ComputeChecksum(seed ?? "")[..16];
    }

    /// <summary>字数：CJK 字符逐字计，其余按空白分隔的词计。</summary>
    public static int CountWords(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        int n = 0; bool inWord = false;
        foreach (var c in text)
        {
            // Characters in U+2E80–U+9FFF and U+F900–U+FAFF count one each and end any running
            // Latin word. "Hello世界 world" counts 4.
            if (c >= 0x2E80 && c <= 0x9FFF || c >= 0xF900 && c <= 0xFAFF) { n++; inWord = false; }
            else if (char.IsWhiteSpace(c) || char.IsPunctuation(c)) inWord = false;
            else if (!inWord) { n++; inWord = true; }
        }
        return n;
    }

    /// <summary>
    /// The result is 64 lower-case hex characters of SHA-256 over UTF-8. Null hashes as the empty
    /// string.
    /// </summary>
    public static string ComputeChecksum(string? text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLowerInvariant();
}
