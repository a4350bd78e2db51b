/*
 * Defines what a command capability exposes: its id and summary, parameter table, risk,
 * reversibility, build requirement and execution style, plus validate, invoke and dry-run entry
 * points. CliCapabilityBase gives every metadata member a low-risk, irreversible, synchronous,
 * any-build default, so a subclass needs only the id, the summary and InvokeAsync.
 */
namespace BRINOTRO.TrayTool.CLI.Contracts;

/// <summary>
/// CLI 能力统一接口。新入口应优先通过它执行能力。
/// </summary>
public interface ICliCapability
{
    string CommandId { get; }
    string Summary { get; }
    Task<CliResult> ValidateAsync(CliInvocation invocation, CancellationToken ct = default);
    Task<CliResult> InvokeAsync(CliInvocation invocation, CancellationToken ct = default);
    Task<CliResult> DryRunAsync(CliInvocation invocation, CancellationToken ct = default);

    /// <summary>参数定义表；空表示能力吃 arg0 旧字符串。</summary>
    IReadOnlyList<ParamSpec> Parameters { get; }

    /// <summary>风险等级。</summary>
    CliRiskLevel RiskLevel { get; }

    /// <summary>是否可逆；可逆操作产出 CliResult.UndoToken。</summary>
    bool Reversible { get; }

    /// <summary>构建要求。</summary>
    CliBuildRequirement RequiredBuild { get; }

    /// <summary>执行方式：Sync 立即返回，Async 通过 taskId 查询。</summary>
    CliExecutionKind ExecutionKind { get; }

    /// <summary>能力操作面提示（仅元数据，默认 true）：标记能力是否面向外部操作面导出。
    /// 不影响能力的执行。</summary>
    bool ExternalExposable => true;
}

/// <summary>能力元数据抽象基类。默认元数据安全且无副作用。</summary>
public abstract class CliCapabilityBase : ICliCapability
{
    public abstract string CommandId { get; }
    public abstract string Summary { get; }

    /// <summary>
    /// The empty table is a cached instance shared by every capability that does not override it.
    /// </summary>
    public virtual IReadOnlyList<ParamSpec> Parameters => Array.Empty<ParamSpec>();
    public virtual CliRiskLevel RiskLevel => CliRiskLevel.Low;
    public virtual bool Reversible => false;
    public virtual CliBuildRequirement RequiredBuild => CliBuildRequirement.Any;
    public virtual CliExecutionKind ExecutionKind => CliExecutionKind.Sync;

    /// <summary>能力操作面提示，默认对外暴露；子类可 override 为 false。仅提示，不影响执行。</summary>
    public virtual bool ExternalExposable => true;

    /// <summary>
    /// By default validation raises no objection and returns a null result.
    /// </summary>
    public virtual Task<CliResult?> ValidateAsync(CliInvocation invocation, CancellationToken ct = default)
        => Task.FromResult<CliResult?>(null);

    public abstract Task<CliResult> InvokeAsync(CliInvocation invocation, CancellationToken ct = default);

    /// <summary>
    /// The default preview runs nothing; it returns a one-step plan built from the current
    /// metadata, such as "将执行 x（风险=Low，可逆=False）".
    /// </summary>
    public virtual Task<CliResult> DryRunAsync(CliInvocation invocation, CancellationToken ct = default)
        => Task.FromResult(CliResult.DryRunResult(CommandId,
            new[] { $"将执行 {CommandId}（风险={RiskLevel}，可逆={Reversible}）" }));
}
