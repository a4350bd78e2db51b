using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.SpryClaw.Adapters;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Session;

namespace BRINOTRO.TrayTool.SpryClaw.Intent;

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
        // Returns NotHandled when plans are disabled or Configure has not supplied a registry.
        if (!_cfg.EnableActionPlan || _registry is null) return CapabilityResult.Unhandled();
        var plan = new ActionPlan
        {
            Goal = text,
            Steps = SemanticIntentClassifier.SplitSteps(text).Take(Math.Max(1, _cfg.ActionPlanMaxSteps))
                .Select((s, i) => new ActionStep { Step = i + 1, Args = s, Description = s }).ToList(),
        };
        // A single step is not a plan, so the request is left to normal routing.
        if (plan.Steps.Count < 2) return CapabilityResult.Unhandled();

        var results = new List<StepResult>();
        foreach (var step in plan.Steps)
        {
            // Cancellation is checked between steps and throws, so no summary is returned for a
            // cancelled plan.
            ct.ThrowIfCancellationRequested();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Each step is classified on its own text, independent of the whole request's intent.
            var intent = IntentRouter.Instance.Classify(step.Args);
            var r = await _registry.ExecuteAsync(new CapabilityRequest
            {
                Session = session, Intent = intent, UserText = intent.Args ?? step.Args, RawText = step.Args, CancellationToken = ct,
            }, onChunk).ConfigureAwait(false);
            // Only Success counts. NotHandled and Aborted steps are treated as failures.
            bool ok = r.Type is CapabilityResultType.Success;
            results.Add(new StepResult { StepNumber = step.Step, Success = ok, Output = r.ResponseText, Error = r.ErrorMessage, ElapsedMs = sw.ElapsedMilliseconds });
            SpryLogger.Instance.Debug(Tag, $"step {step.Step}/{plan.Steps.Count} → {r.Type}");
            // Stops at the first failed step unless that step allows continuing, so later steps
            // are never run.
            if (!ok && !step.ContinueOnFailure) break;
        }
        // Output is preferred over Error. A streamed step has neither, so its line shows only the
        // marker and number.
        var summary = string.Join("\n", results.Select(s => $"{(s.Success ? "✅" : "❌")} {s.StepNumber}. {s.Output ?? s.Error}"));
        // Any failed step turns the whole result into an Err carrying the full summary.
        return results.All(s => s.Success) ? CapabilityResult.Ok(summary) : CapabilityResult.Err(summary);
    }
}
