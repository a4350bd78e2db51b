using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.SpryClaw.Adapters;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Session;

namespace BRINOTRO.TrayTool.SpryClaw.Intent;

/// <summary>
/// Unknown is the zero value, so an unset Category reads as Unknown.
/// </summary>
public enum IntentCategory { Unknown, Chat, BuiltinCommand, Skill, StatusQuery, HelpQuery, Voice, WebAction, Rpa }

public enum SpryTaskComplexity { Simple, Compound, Complex }

/// <summary>Outcome of classifying one user message.</summary>
public sealed class IntentResult
{
    /// <summary>
    /// A shared instance. It is init-only, so it is never modified.
    /// </summary>
    public static IntentResult Unknown { get; } = new() { Category = IntentCategory.Unknown, Confidence = 0f };
    public IntentCategory Category { get; init; }
    public string? CommandOrSkillName { get; init; }
    public string? Args { get; init; }
    public float Confidence { get; init; }
}

/// <summary>One routing rule: a prefix, a pattern, keywords, or none (matches everything).</summary>
public sealed class IntentRule
{
    public string Name { get; init; } = string.Empty;
    public string? Prefix { get; init; }
    public Regex? Pattern { get; init; }
    public string[]? Keywords { get; init; }
    public IntentCategory Category { get; init; }
    public string? SkillOrCommandName { get; init; }
    public int Priority { get; init; }
}

public sealed class SemanticIntentResult
{
    public required IntentResult Intent { get; init; }
    public SpryTaskComplexity Complexity { get; init; }
    public int EstimatedSteps { get; init; } = 1;
    public float Confidence { get; init; }
    public string Method { get; init; } = "rule";
    public bool FromCache { get; init; }
}

/// <summary>
/// Second-stage classifier: estimates how many steps a chat request holds (sequence markers),
/// caching the verdict per text. Disabled, or for non-chat intents, it returns the rule result.
/// </summary>
public sealed class SemanticIntentClassifier
{
    public static SemanticIntentClassifier Instance { get; } = new();
    private readonly ConcurrentDictionary<string, (SemanticIntentResult Result, DateTime At)> _cache = new();
    private SpryClawXConfig _cfg = new();

    /// <summary>
    /// For example, "打开浏览器然后搜索天气" splits into "打开浏览器" and "搜索天气".
    /// </summary>
    private static readonly Regex StepSplitter = new(@"(?:然后|接着|之后|再|;|；|\bthen\b|\band then\b)", RegexOptions.IgnoreCase);

    /// <summary>
    /// The cache is cleared because the new config may change the TTL or turn classification off.
    /// </summary>
    public void Configure(SpryClawXConfig cfg) { _cfg = cfg; _cache.Clear(); }
    public void ClearCache() => _cache.Clear();

    internal static List<string> SplitSteps(string text)
        => StepSplitter.Split(text).Select(s => s.Trim(' ', ',', '，', '。')).Where(s => s.Length > 0).ToList();

    public Task<SemanticIntentResult> ClassifyAsync(string text, IntentResult ruleIntent, CancellationToken ct)
    {
        // Disabled, or for non-chat intents, the rule intent passes through as Simple with 1
        // estimated step.
        if (!_cfg.EnableSemanticClassifier || ruleIntent.Category != IntentCategory.Chat)
            return Task.FromResult(new SemanticIntentResult { Intent = ruleIntent, Confidence = ruleIntent.Confidence });

        // The cache key is the exact text. A hit returns the intent stored on first
        // classification, not this call's ruleIntent. Expired entries stay until the next miss
        // replaces them.
        if (_cache.TryGetValue(text, out var hit) && DateTime.UtcNow - hit.At < TimeSpan.FromSeconds(_cfg.IntentCacheTtlSec))
            return Task.FromResult(new SemanticIntentResult
            {
                Intent = hit.Result.Intent, Complexity = hit.Result.Complexity, EstimatedSteps = hit.Result.EstimatedSteps,
                Confidence = hit.Result.Confidence, Method = hit.Result.Method, FromCache = true
            });

        int steps = SplitSteps(text).Count;
        var result = new SemanticIntentResult
        {
            Intent = ruleIntent,
            EstimatedSteps = Math.Max(1, steps),
            Complexity = steps <= 1 ? SpryTaskComplexity.Simple : steps <= 3 ? SpryTaskComplexity.Compound : SpryTaskComplexity.Complex,
            Confidence = ruleIntent.Confidence,
            Method = steps <= 1 ? "rule" : "heuristic",
        };
        // Concurrent misses may both compute a result; the last write wins.
        _cache[text] = (result, DateTime.UtcNow);
        return Task.FromResult(result);
    }
}
