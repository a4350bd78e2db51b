using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.SpryClaw.Adapters;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Session;

namespace BRINOTRO.TrayTool.SpryClaw.Intent;

public enum IntentCategory { Unknown, Chat, BuiltinCommand, Skill, StatusQuery, HelpQuery, Voice, WebAction, Rpa }

public enum SpryTaskComplexity { Simple, Compound, Complex }

/// <summary>Outcome of classifying one user message.</summary>
public sealed class IntentResult
{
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

    private static readonly Regex StepSplitter = new(@"(?:然后|接着|之后|再|;|；|\bthen\b|\band then\b)", RegexOptions.IgnoreCase);

    public void Configure(SpryClawXConfig cfg) { _cfg = cfg; _cache.Clear(); }
    public void ClearCache() => _cache.Clear();

    internal static List<string> SplitSteps(string text)
        => StepSplitter.Split(text).Select(s => s.Trim(' ', ',', '，', '。')).Where(s => s.Length > 0).ToList();

    public Task<SemanticIntentResult> ClassifyAsync(string text, IntentResult ruleIntent, CancellationToken ct)
    {
        if (!_cfg.EnableSemanticClassifier || ruleIntent.Category != IntentCategory.Chat)
            return Task.FromResult(new SemanticIntentResult { Intent = ruleIntent, Confidence = ruleIntent.Confidence });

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
        _cache[text] = (result, DateTime.UtcNow);
        return Task.FromResult(result);
    }
}

/// <summary>Runs a multi-step request one step at a time through the capability registry.</summary>
public sealed class ActionPlanExecutor
{
    public static ActionPlanExecutor Instance { get; } = new();
    private SpryClawXConfig _cfg = new();
    private CapabilityRegistry? _registry;
    private const string Tag = "[ActionPlan]";

    public void Configure(SpryClawXConfig cfg, CapabilityRegistry registry) { _cfg = cfg; _registry = registry; }

    public async Task<CapabilityResult> ExecuteAsync(string text, SemanticIntentResult semantic, SprySession session,
        StreamChunkCallback onChunk, CancellationToken ct)
    {
        if (!_cfg.EnableActionPlan || _registry is null) return CapabilityResult.Unhandled();
        var plan = new ActionPlan
        {
            Goal = text,
            Steps = SemanticIntentClassifier.SplitSteps(text).Take(Math.Max(1, _cfg.ActionPlanMaxSteps))
                .Select((s, i) => new ActionStep { Step = i + 1, Args = s, Description = s }).ToList(),
        };
        if (plan.Steps.Count < 2) return CapabilityResult.Unhandled();

        var results = new List<StepResult>();
        foreach (var step in plan.Steps)
        {
            ct.ThrowIfCancellationRequested();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var intent = IntentRouter.Instance.Classify(step.Args);
            var r = await _registry.ExecuteAsync(new CapabilityRequest
            {
                Session = session, Intent = intent, UserText = intent.Args ?? step.Args, RawText = step.Args, CancellationToken = ct,
            }, onChunk).ConfigureAwait(false);
            bool ok = r.Type is CapabilityResultType.Success;
            results.Add(new StepResult { StepNumber = step.Step, Success = ok, Output = r.ResponseText, Error = r.ErrorMessage, ElapsedMs = sw.ElapsedMilliseconds });
            SpryLogger.Instance.Debug(Tag, $"step {step.Step}/{plan.Steps.Count} → {r.Type}");
            if (!ok && !step.ContinueOnFailure) break;
        }
        var summary = string.Join("\n", results.Select(s => $"{(s.Success ? "✅" : "❌")} {s.StepNumber}. {s.Output ?? s.Error}"));
        return results.All(s => s.Success) ? CapabilityResult.Ok(summary) : CapabilityResult.Err(summary);
    }
}
