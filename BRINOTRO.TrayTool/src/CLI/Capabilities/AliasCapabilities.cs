/*
 * Manages named command templates and runs them. alias.list, alias.show, alias.add and
 * alias.remove read and write the CliAliasStore singleton. alias.run looks a template up by name
 * and turns its semicolon-separated steps into one batch command line, which it passes back to the
 * command registry, so each step takes the same registry path as a typed command. BatchStepResult
 * is the JSON record for one step of a batch result.
 */
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>用户自定义"命令别名/模板"：把一簇命令命名封装，一键触发预设命令序列（无需逐条交互）。
/// 原语：一模板 = 名称 + 描述 + 命令序列（`;` 分隔），执行经 batch 逐条过安全门（白名单/确认/审计/节流）。
/// 防递归：step 含 alias.run / batch 直接拒绝；子命令走白名单，不绕安全门。</summary>
public sealed class AliasListCommand : CliCapabilityBase
{
    public override string CommandId => "alias.list";
    public override string Summary => "列出全部命令模板（预置+用户，只读）";

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Projects each template to its name, description, builtin flag and raw step string; count
        // repeats the list length so callers need not count.
        var arr = CliAliasStore.Instance.All().Select(a => new { a.Name, a.Desc, a.Builtin, a.Steps }).ToList();
        return Task.FromResult(CliResult.Ok(CommandId, $"模板 {arr.Count} 个", new { count = arr.Count, templates = arr }));
    }
}

public sealed class AliasShowCommand : CliCapabilityBase
{
    public override string CommandId => "alias.show";
    public override string Summary => "查看模板的命令序列（只读）";
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "name", Type = CliParamType.String, Positional = true, Required = true, Help = "模板名" },
    };

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Resolve returns null for an unknown name, which becomes an InvalidParam failure pointing
        // at alias.list.
        var tmpl = CliAliasStore.Instance.Resolve(inv.Args.GetString("name"));
        if (tmpl is null) return Task.FromResult(CliResult.Fail(CliCode.InvalidParam, CommandId, $"未找到模板：{inv.Args.GetString("name")}（用 alias.list 查看）"));
        return Task.FromResult(CliResult.Ok(CommandId, $"{tmpl.Name}: {tmpl.Steps}", new { name = tmpl.Name, steps = tmpl.Steps, desc = tmpl.Desc, builtin = tmpl.Builtin }));
    }
}

public sealed class AliasAddCommand : CliCapabilityBase
{
    public override string CommandId => "alias.add";
    public override string Summary => "新增/覆盖用户模板（steps 为 ; 分隔的命令序列）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Low;
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "name", Type = CliParamType.String, Positional = true, Required = true, Help = "模板名（字母/数字/_/-）" },
        new ParamSpec { Name = "steps", Type = CliParamType.String, Positional = true, Required = true, Help = "命令序列，; 分隔，整体用双引号包裹" },
        new ParamSpec { Name = "desc", Type = CliParamType.String, Positional = false, Required = false, Default = "", Help = "模板描述" },
    };

    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // The check is a case-insensitive substring match over the whole step string, so "Batch"
        // or "ALIAS.RUN" anywhere is refused, even inside an argument; both the dotted and the
        // spaced form of alias run are caught.
        var steps = inv.Args.GetString("steps").ToLowerInvariant();
        if (steps.Contains("alias.run") || steps.Contains("alias run") || steps.Contains("batch"))
            return Task.FromResult<CliResult?>(CliResult.Fail(CliCode.PermissionDenied, CommandId, "模板步骤不可包含 alias.run / batch（防止模板递归）"));
        return Task.FromResult<CliResult?>(null);
    }

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // The store decides whether the name and steps are accepted; its message is passed
        // through, with a generic fallback when it returns none.
        var (ok, msg) = CliAliasStore.Instance.Upsert(inv.Args.GetString("name"), inv.Args.GetString("steps"), inv.Args.GetString("desc"));
        return Task.FromResult(ok ? CliResult.Ok(CommandId, $"模板已保存：{inv.Args.GetString("name")}") : CliResult.Fail(CliCode.InvalidParam, CommandId, msg ?? "保存失败"));
    }
}

public sealed class AliasRemoveCommand : CliCapabilityBase
{
    public override string CommandId => "alias.remove";
    public override string Summary => "删除用户模板";
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "name", Type = CliParamType.String, Positional = true, Required = true, Help = "模板名" },
    };

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Same pattern as add: a false result from the store becomes InvalidParam with the store's
        // message or a generic one.
        var (ok, msg) = CliAliasStore.Instance.Remove(inv.Args.GetString("name"));
        return Task.FromResult(ok ? CliResult.Ok(CommandId, $"模板已删除：{inv.Args.GetString("name")}") : CliResult.Fail(CliCode.InvalidParam, CommandId, msg ?? "删除失败"));
    }
}

public sealed class AliasRunCommand : CliCapabilityBase
{
    public override string CommandId => "alias.run";
    public override string Summary => "执行命令模板（一键触发预设序列）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "name", Type = CliParamType.String, Positional = true, Required = true, Help = "模板名（alias.list 查看）" },
        // 透传 batch 参数：--dryrun（只预览每步）/ --yes / --timeout
    };

    /// <summary>
    /// Only checks that the name resolves; the steps themselves are not inspected here.
    /// </summary>
    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var tmpl = CliAliasStore.Instance.Resolve(inv.Args.GetString("name"));
        return Task.FromResult<CliResult?>(tmpl is null
            ? CliResult.Fail(CliCode.InvalidParam, CommandId, $"未找到模板：{inv.Args.GetString("name")}（用 alias.list 查看）")
            : null);
    }

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Looks the template up again instead of relying on validation, so a template removed in
        // between still yields a failure result rather than a null dereference.
        var tmpl = CliAliasStore.Instance.Resolve(inv.Args.GetString("name"));
        if (tmpl is null) return CliResult.Fail(CliCode.InvalidParam, CommandId, "模板不存在");

        // 用 batch 逐步执行：每步独立过安全门（白名单/确认/审计/节流），结构化返回
        var input = BuildBatchInput(tmpl.Steps, inv);
        // The batch line runs under the caller's source and token. The result is copied with this
        // command's ID, and the template name is prefixed to the message, while code, data,
        // dry-run flag and plan are kept.
        var result = await CliCommandRegistry.Instance.ExecuteAsync(input, inv.Source, ct);
        return new CliResult
        {
            Success = result.Success, Code = result.Code, Command = CommandId,
            Message = $"模板 {tmpl.Name}：{result.Message}", Data = result.Data,
            DryRun = result.DryRun, Plan = result.Plan,
        };
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var tmpl = CliAliasStore.Instance.Resolve(inv.Args.GetString("name"));
        if (tmpl is null) return Task.FromResult(CliResult.Fail(CliCode.InvalidParam, CommandId, "模板不存在"));
        // Empty pieces are dropped and each piece is trimmed, so "a; ;b " plans two steps, a and
        // b; the header is inserted at the front after counting.
        var steps = tmpl.Steps.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var plan = steps.Select((s, i) => $"步骤 {i + 1}：{s}").ToList();
        plan.Insert(0, $"模板 {tmpl.Name} 将顺序执行 {steps.Length} 步（每步独立过安全门）：");
        return Task.FromResult(CliResult.DryRunResult(CommandId, plan));
    }

    /// <summary>
    /// Builds a command line in the same form a user would type. Double quotes are stripped from
    /// the steps so the whole sequence stays one quoted argument: steps a "x y";b with AssumeYes
    /// and TimeoutMs 5000 become batch "a x y;b" --yes --timeout 5000. A zero or negative timeout
    /// adds no flag.
    /// </summary>
    private static string BuildBatchInput(string steps, CliInvocation inv)
    {
        var input = $"batch \"{steps.Replace("\"", "")}\"";
        if (inv.DryRun) input += " --dryrun";
        if (inv.AssumeYes) input += " --yes";
        if (inv.TimeoutMs > 0) input += $" --timeout {inv.TimeoutMs}";
        return input;
    }
}

/// <summary>批量结果中的单步记录。</summary>
public sealed class BatchStepResult
{
    /// <summary>
    /// Property names are pinned to short lowercase JSON keys, so renaming a property does not
    /// change the serialized output.
    /// </summary>
    [JsonPropertyName("step")] public int Step { get; init; }
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("code")] public int Code { get; init; }
    [JsonPropertyName("command")] public string Command { get; init; } = string.Empty;
    [JsonPropertyName("message")] public string Message { get; init; } = string.Empty;
}
