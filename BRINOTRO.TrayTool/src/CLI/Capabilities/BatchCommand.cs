/*
 * Runs a semicolon-separated script of CLI commands one after another by passing each step back to
 * the shared command registry, then combines the per-step outcomes into one result. ValidateAsync
 * rejects an empty script, a script longer than MaxSteps, and any step whose first word is batch.
 * InvokeAsync splits the same script again, appends the parent's dry-run, yes and timeout settings
 * to each step, and stops at the first failure unless continue is set. DryRunAsync only lists the
 * steps and does not run them.
 */
using System.Linq;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// batch — 顺序执行多步 CLI 命令（递归自身流水线，每步独立过安全门）
/// 脚本格式：用 ; 分隔多条命令，例如 "state.get ; group.switch BU-WORK ; app.restart --dryrun"
/// 每步形如 "<commandId> [参数...]"，支持 --dryrun --yes 等全局指令。
/// 关键：内部复用 CliCommandRegistry.ExecuteAsync，使每步都经完整执行流程，
/// 不会绕过审批。默认遇错即停；--continue 则全部执行后统一报告。
/// </summary>
public sealed class BatchCommand : CliCapabilityBase
{
    public override string CommandId => "batch";
    public override string Summary => "顺序执行多条命令（; 分隔）。默认遇错即停，--continue 尽力执行";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "script", Type = CliParamType.String, Positional = true, Required = true, Help = "以 ; 分隔的命令序列，整体用双引号包裹" },
        new ParamSpec { Name = "continue", Type = CliParamType.Bool, Positional = false, Required = false, Default = false, Help = "true=遇错继续执行后续步骤（默认 false 遇错即停）" }
    };

    private const int MaxSteps = 32; // 防误触发的安全上限（防止一坨 ; 把 Shell 卡死）

    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Validation, invocation and dry run each split the raw script argument on their own, so
        // all three see the same step list only because SplitSteps is a pure function of that
        // string.
        var steps = SplitSteps(inv.Args.GetString("script", ""));
        if (steps.Count == 0) return Task.FromResult<CliResult?>(CliResult.Fail(CliCode.InvalidParam, CommandId, "batch 脚本为空"));
        if (steps.Count > MaxSteps) return Task.FromResult<CliResult?>(CliResult.Fail(
            CliCode.InvalidParam, CommandId, $"步数过多：{steps.Count} > 上限 {MaxSteps}"));
        foreach (var s in steps)
        {
            // Only the first space-separated word is checked, after lowercasing, so a step such as
            // "Batch state.get" is rejected as well.
            var first = s.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.ToLowerInvariant();
            if (first == CommandId) return Task.FromResult<CliResult?>(CliResult.Fail(
                CliCode.PermissionDenied, CommandId, "batch 不可嵌套 batch（防递归）"));
        }
        return Task.FromResult<CliResult?>(null);
    }

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var steps = SplitSteps(inv.Args.GetString("script", ""));
        bool cont = inv.Args.GetBool("continue", false);
        var reg = CliCommandRegistry.Instance;
        var results = new List<BatchStepResult>(steps.Count);
        bool allOk = true;
        int executed = 0;
        bool cancelled = false;

        for (int i = 0; i < steps.Count; i++)
        {
            // A cancelled token is caught either here, before the next step starts, or as the
            // OperationCanceledException below. In both cases the pending step gets no entry in
            // results.
            if (ct.IsCancellationRequested) { cancelled = true; allOk = false; break; }
            var step = steps[i];
            // 新输入：step 字符串 + 沿用 --yes --dryrun --timeout 等方式传入（避免二次解析）
            var subInput = BuildSubInput(step, inv);
            CliResult r;
            try { r = await reg.ExecuteAsync(subInput, inv.Source, ct); }
            catch (OperationCanceledException) { cancelled = true; allOk = false; break; }
            // executed counts every step that returned a result, failures included. With three
            // steps in continue mode where the second fails, executed is 3 and allOk is false.
            executed++;
            results.Add(new BatchStepResult { Step = i + 1, Command = step, Ok = r.Success, Code = r.Code, Message = r.Message });
            if (!r.Success) { allOk = false; if (!cont) break; }
        }

        var data = new
        {
            total = steps.Count,
            executed,
            allOk,
            cancelled,
            steps = results
        };
        // Cancellation is checked before allOk, so a run that had a failure and was then cancelled
        // is reported as cancelled.
        if (cancelled)  return new CliResult { Success = false, Code = 408, Command = CommandId, Message = $"批处理已取消：{executed}/{steps.Count} 步已执行（后续未运行）", Data = data };
        if (allOk)      return CliResult.Ok(CommandId, $"批处理完成：{executed}/{steps.Count} 步全部成功", data);
        return new CliResult { Success = false, Code = CliCode.ExecutionFailed, Command = CommandId, Message = $"批处理结束：{executed}/{steps.Count} 步执行，存在失败{(cont ? "（continue 模式）" : "（遇错即停）")}", Data = data };
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var steps = SplitSteps(inv.Args.GetString("script", ""));
        var lines = steps.Select((s, i) => $"步骤 {i + 1}：{s}").ToList();
        // The header is inserted at index 0 after numbering, so "步骤 1" ends up on the second line.
        // The steps themselves are not validated or dry-run here.
        lines.Insert(0, $"将顺序执行 {steps.Count} 步（{(inv.Args.GetBool("continue", false) ? "尽力执行" : "遇错即停")}），每步独立过安全门：");
        return Task.FromResult(CliResult.DryRunResult(CommandId, lines));
    }

    // ---------- 内部 ----------
    private static List<string> SplitSteps(string? script) =>
        string.IsNullOrWhiteSpace(script)
            ? new List<string>()
            : script.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>把父命令的全局指令（--dryrun --yes --timeout）按子步骤语义透传。</summary>
    private static string BuildSubInput(string sub, CliInvocation parent)
    {
        var extra = new System.Text.StringBuilder();
        // Flags go after the step text. For step "app.restart" with parent dry-run and TimeoutMs
        // 5000, the result is "app.restart --dryrun --timeout 5000".
        if (parent.DryRun) extra.Append(" --dryrun");
        if (parent.AssumeYes) extra.Append(" --yes");
        // A step that already carries --timeout, matched case-insensitively anywhere in its text,
        // keeps its own value. --dryrun and --yes are appended even if the step already has them.
        if (parent.TimeoutMs > 0 && !sub.Contains("--timeout", StringComparison.OrdinalIgnoreCase))
            extra.Append($" --timeout {parent.TimeoutMs}");
        return sub + extra;
    }
}
