using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Workflow;

/// <summary>一次工作流运行的检查点（步骤级状态，unix-ms 时间戳）。</summary>
public sealed class WorkflowRun
{
    public string RunId { get; init; } = string.Empty;
    public string DefinitionId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public WorkflowConfidence Confidence { get; init; }
    public WorkflowRunState State { get; set; }
    public Dictionary<string, string> Params { get; init; } = new(StringComparer.Ordinal);
    public List<WorkflowStepRun> Steps { get; init; } = new();
    public long StartedAt { get; set; }
    public long UpdatedAt { get; set; }
    public string? Error { get; set; }
    /// <summary>已完成（成功或按条件跳过）的步骤数。</summary>
    public int CompletedSteps => Steps.Count(s => s.State is WorkflowStepState.Ok or WorkflowStepState.Skipped);
}

public sealed class WorkflowStepRun
{
    public string StepId { get; init; } = string.Empty;
    public WorkflowStepState State { get; set; }
    public int Attempt { get; set; }
    public string Command { get; set; } = string.Empty;
    public string? Output { get; set; }
    public string? Error { get; set; }
    public long StartedAt { get; set; }
    public long EndedAt { get; set; }
}

/// <summary>
/// 执行层：按声明顺序把工作流步骤逐条交给 <see cref="CliCommandRegistry"/>（与 ctl/MCP 同一闸门）。
/// 步骤失败且未设 ContinueOnError 即停（Failed）；带 ContinueOnError 的失败记 PartialCompleted；
/// 风险闸门要求确认（201）的步骤停在 PendingConfirmation，由 Resume 带确认续跑。
/// </summary>
public sealed class WorkflowEngine
{
    private const string Tag = "[WorkflowEngine]";
    private static readonly Lazy<WorkflowEngine> _lazy = new(() => new WorkflowEngine());
    public static WorkflowEngine Instance => _lazy.Value;

    private static readonly Regex Placeholder = new(@"\{\{\s*(param|step)\.([^}\s]+?)\s*\}\}", RegexOptions.Compiled);
    private static readonly Regex CompareCondition = new(@"^param\.(\S+)\s*(==|!=)\s*(.*)$", RegexOptions.Compiled);

    private readonly ConcurrentDictionary<string, WorkflowRun> _runs = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _cts = new(StringComparer.OrdinalIgnoreCase);

    private WorkflowEngine() { }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>启动运行（后台执行）；定义或参数校验不过返回空串。</summary>
    public string Start(WorkflowDefinition def, IReadOnlyDictionary<string, string>? overrides, CliSource source, CancellationToken ct = default)
        => Launch(def, overrides, source, null, ct);

    /// <summary>从检查点续跑：已成功/跳过的步骤保持原态，待确认步骤带确认重跑；定义已不存在返回空串。</summary>
    public string Resume(string runId, CliSource source)
    {
        var old = GetRun(runId);
        var def = old == null ? null : WorkflowStore.Instance.Find(old.DefinitionId);
        if (old == null || def == null) return string.Empty;
        return Launch(def, old.Params, source, old, CancellationToken.None);
    }

    public void Cancel(string runId)
    {
        if (_cts.TryGetValue(runId ?? string.Empty, out var cts)) cts.Cancel();
        else if (GetRun(runId) is { State: WorkflowRunState.Pending } run) Finish(run, WorkflowRunState.Cancelled, null);
    }

    public WorkflowRun? GetRun(string? runId)
        => string.IsNullOrWhiteSpace(runId) ? null : (_runs.TryGetValue(runId.Trim(), out var r) ? r : null);

    /// <summary>全部运行记录，新→旧。</summary>
    public IReadOnlyList<WorkflowRun> ListRuns() => _runs.Values.OrderByDescending(r => r.StartedAt).ToList();

    /// <summary>干跑：展开参数与占位符后的执行计划行；校验不过返回 null。</summary>
    public IReadOnlyList<string>? DryRunPlan(WorkflowDefinition def, IReadOnlyDictionary<string, string>? overrides)
    {
        var ps = Prepare(def, overrides, out _);
        if (ps == null) return null;
        var lines = new List<string> { $"{WorkflowModel.Marker(def.Meta.Confidence)} {def.Name}（{def.Id}）· {def.Steps.Count} 步" };
        foreach (var s in def.Steps)
            lines.Add($"  [{s.Id}] {s.Title} → {Expand(s.Command, ps, new Dictionary<string, string>())}" +
                      (string.IsNullOrWhiteSpace(s.Condition) ? "" : $"（条件：{s.Condition}）"));
        return lines;
    }

    /// <summary>校验定义并合并参数（默认值 + 覆盖）；缺必填参数或取值非法返回 null。</summary>
    private static Dictionary<string, string>? Prepare(WorkflowDefinition def, IReadOnlyDictionary<string, string>? overrides, out string? error)
    {
        var v = WorkflowModel.Validate(def);
        if (!v.Valid) { error = string.Join("；", v.Errors); return null; }
        var ps = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var p in def.Parameters)
        {
            string? value = overrides != null && overrides.TryGetValue(p.Name, out var o) ? o : p.Default;
            if (value == null)
            {
                if (p.Required) { error = "缺少必填参数：" + p.Name; return null; }
                continue;
            }
            if (!WorkflowModel.ValueFits(p, value)) { error = $"参数 {p.Name} 取值非法：{value}"; return null; }
            ps[p.Name] = value;
        }
        error = null;
        return ps;
    }

    private string Launch(WorkflowDefinition def, IReadOnlyDictionary<string, string>? overrides, CliSource source, WorkflowRun? from, CancellationToken ct)
    {
        var ps = Prepare(def, overrides, out var error);
        if (ps == null)
        {
            Logger.Warning($"{Tag} 启动被拒 {def.Id}：{error}");
            return string.Empty;
        }
        var run = new WorkflowRun
        {
            RunId = "wf-" + Guid.NewGuid().ToString("N")[..12],
            DefinitionId = def.Id,
            Name = def.Name,
            Confidence = def.Meta.Confidence,
            Params = ps,
            StartedAt = Now,
            Steps = def.Steps.Select(s =>
            {
                var prev = from?.Steps.FirstOrDefault(p => p.StepId == s.Id && p.State is WorkflowStepState.Ok or WorkflowStepState.Skipped);
                return prev == null ? new WorkflowStepRun { StepId = s.Id, Command = s.Command } : new WorkflowStepRun
                {
                    StepId = s.Id, State = prev.State, Attempt = prev.Attempt, Command = prev.Command,
                    Output = prev.Output, StartedAt = prev.StartedAt, EndedAt = prev.EndedAt,
                };
            }).ToList(),
        };
        var confirmed = new HashSet<string>(from?.Steps.Where(s => s.State == WorkflowStepState.PendingConfirmation)
            .Select(s => s.StepId) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        _runs[run.RunId] = run;
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cts[run.RunId] = cts;
        Logger.Info($"{Tag} 启动 {run.RunId} def={def.Id}（{def.Steps.Count} 步，source={source}）");
        _ = Task.Run(() => ExecuteAsync(def, run, source, confirmed, cts.Token));
        return run.RunId;
    }

    private async Task ExecuteAsync(WorkflowDefinition def, WorkflowRun run, CliSource source, HashSet<string> confirmed, CancellationToken ct)
    {
        run.State = WorkflowRunState.Running;
        run.UpdatedAt = Now;
        var outputs = run.Steps.Where(s => s.State == WorkflowStepState.Ok)
            .ToDictionary(s => s.StepId, s => s.Output ?? string.Empty, StringComparer.Ordinal);
        try
        {
            for (int i = 0; i < def.Steps.Count; i++)
            {
                var step = def.Steps[i];
                var sr = run.Steps[i];
                if (sr.State is WorkflowStepState.Ok or WorkflowStepState.Skipped) continue;
                ct.ThrowIfCancellationRequested();

                bool depSkipped = step.DependsOn.Any(d => run.Steps.First(x => x.StepId == d).State == WorkflowStepState.Skipped);
                if (depSkipped || !EvaluateCondition(step.Condition, run))
                {
                    sr.State = WorkflowStepState.Skipped;
                    run.UpdatedAt = Now;
                    continue;
                }

                sr.Command = Expand(step.Command, run.Params, outputs);
                sr.State = WorkflowStepState.Running;
                sr.StartedAt = Now;
                sr.Error = null;
                await RunStepAsync(step, sr, source, confirmed.Contains(step.Id), ct);
                sr.EndedAt = Now;
                run.UpdatedAt = sr.EndedAt;
                if (sr.State == WorkflowStepState.Ok) { outputs[step.Id] = sr.Output ?? string.Empty; continue; }
                if (sr.State == WorkflowStepState.PendingConfirmation)
                {
                    Finish(run, WorkflowRunState.Failed, $"步骤 [{step.Id}] 待确认：{sr.Error}（workflow.resume {run.RunId} 确认后续跑）");
                    return;
                }
                if (!step.ContinueOnError)
                {
                    Finish(run, WorkflowRunState.Failed, $"步骤 [{step.Id}] 失败：{sr.Error}");
                    return;
                }
            }
            Finish(run, run.Steps.Any(s => s.State == WorkflowStepState.Failed)
                ? WorkflowRunState.PartialCompleted : WorkflowRunState.Completed, null);
        }
        catch (OperationCanceledException)
        {
            foreach (var s in run.Steps.Where(s => s.State is WorkflowStepState.Pending or WorkflowStepState.Running))
                s.State = WorkflowStepState.Cancelled;
            Finish(run, WorkflowRunState.Cancelled, "运行已取消");
        }
        catch (Exception ex)
        {
            Logger.Warning($"{Tag} 运行异常 {run.RunId}：{ex.Message}");
            Finish(run, WorkflowRunState.Failed, ex.Message);
        }
        finally
        {
            if (_cts.TryRemove(run.RunId, out var cts)) cts.Dispose();
        }
    }

    /// <summary>单步执行：经命令注册表（统一闸门），超时 + 重试；确认被要求（201）时不重试。</summary>
    private static async Task RunStepAsync(WorkflowStep step, WorkflowStepRun sr, CliSource source, bool confirmed, CancellationToken ct)
    {
        var line = confirmed ? sr.Command + " --yes" : sr.Command;
        // 步骤级 RiskOverride 高于命令自身风险时，先按该风险走 CLI 闸门的确认提供者；命令按 CLI 自己的解析认定，裁决如闸门一样记入审计
        var inv = CommandParser.Parse(line, source, CliCommandRegistry.Instance.ResolveCommand).Invocation;
        var cap = CliCommandRegistry.Instance.AllCapabilities().FirstOrDefault(c => c.CommandId == inv?.CommandId);
        CliResult? refused = null;
        if (Enum.TryParse<CliRiskLevel>(step.RiskOverride, true, out var raised) && cap?.RiskLevel < raised)
        {
            var allowed = await CliCommandRegistry.Instance.SecurityGate.ConfirmProvider.RequestConfirmAsync(inv!, raised, new[] { line }, ct);
            CliAuditLogger.Instance.LogDecision(inv!, raised, allowed, allowed ? "confirmed" : "confirm-denied");
            if (!allowed)
            {
                refused = CliResult.Fail(inv!.AssumeYes ? CliCode.ConfirmRejected : CliCode.ConfirmRequired, cap.CommandId,
                    $"{raised} 风险步骤未获确认" + (inv.AssumeYes ? "" : "（需 --yes 或交互确认）"));
                CliAuditLogger.Instance.LogResult(inv, refused);
            }
        }
        for (int attempt = 1; attempt <= 1 + Math.Max(0, step.MaxRetries); attempt++)
        {
            sr.Attempt = attempt;
            using var stepCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            if (step.TimeoutMs > 0) stepCts.CancelAfter(step.TimeoutMs);
            CliResult result;
            try { result = refused ?? await CliCommandRegistry.Instance.ExecuteAsync(line, source, stepCts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { result = CliResult.Fail(CliCode.Timeout, step.Command, $"步骤超时（>{step.TimeoutMs}ms）"); }
            ct.ThrowIfCancellationRequested();
            if (result.Success)
            {
                sr.State = WorkflowStepState.Ok;
                sr.Output = result.Message;
                return;
            }
            sr.Error = $"[{result.Code}] {result.Message}";
            if (result.Code == CliCode.ConfirmRequired)
            {
                sr.State = WorkflowStepState.PendingConfirmation;
                return;
            }
            sr.State = WorkflowStepState.Failed;
            if (attempt <= step.MaxRetries && step.RetryDelayMs > 0) await Task.Delay(step.RetryDelayMs, ct);
        }
    }

    private static void Finish(WorkflowRun run, WorkflowRunState state, string? error)
    {
        run.State = state;
        run.Error = error;
        run.UpdatedAt = Now;
        Logger.Info($"{Tag} 结束 {run.RunId} → {state}" + (error == null ? "" : "：" + error));
    }

    /// <summary>展开 {{param.x}} 与 {{step.id.output}}；未知占位符原样保留。</summary>
    private static string Expand(string command, IReadOnlyDictionary<string, string> ps, IReadOnlyDictionary<string, string> outputs)
        => Placeholder.Replace(command ?? string.Empty, m =>
        {
            var key = m.Groups[2].Value;
            if (m.Groups[1].Value == "param") return ps.TryGetValue(key, out var v) ? v : m.Value;
            var id = key.EndsWith(".output", StringComparison.Ordinal) ? key[..^".output".Length] : key;
            return outputs.TryGetValue(id, out var o) ? o : m.Value;
        });

    /// <summary>条件：空 = 真；param.x == v / param.x != v（忽略大小写）；step.id.ok。无法识别的条件为假。</summary>
    private static bool EvaluateCondition(string? condition, WorkflowRun run)
    {
        if (string.IsNullOrWhiteSpace(condition)) return true;
        var c = condition.Trim();
        var m = CompareCondition.Match(c);
        if (m.Success)
        {
            run.Params.TryGetValue(m.Groups[1].Value, out var actual);
            bool eq = string.Equals(actual ?? string.Empty, m.Groups[3].Value.Trim(), StringComparison.OrdinalIgnoreCase);
            return m.Groups[2].Value == "==" ? eq : !eq;
        }
        if (c.StartsWith("step.", StringComparison.Ordinal) && c.EndsWith(".ok", StringComparison.Ordinal))
        {
            var id = c[5..^3];
            return run.Steps.Any(s => s.StepId == id && s.State == WorkflowStepState.Ok);
        }
        return false;
    }
}
