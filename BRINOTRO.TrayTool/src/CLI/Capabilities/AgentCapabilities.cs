/*
 * Exposes the agent task lifecycle as three CLI commands. agent.run submits a task through the
 * shared BRINOTROBridge singleton and returns a task ID, agent.status reads that ID back as a
 * progress snapshot, and agent.cancel asks the bridge to stop the task. The commands keep no state
 * of their own: the task ID returned by run is their only link, and status and cancel look it up
 * again on every call.
 */
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>
/// Marked asynchronous because success means the task was accepted, not finished, so callers poll
/// agent.status with the returned ID.
/// </summary>
public sealed class AgentRunCommand : AgentCommandBase
{
    public override string CommandId => "agent.run";
    public override string Summary => "提交任务给 Agent 编排器执行（异步，返回 taskId）";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    public override CliExecutionKind ExecutionKind => CliExecutionKind.Async;

    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "task", Type = CliParamType.String, Positional = true, Required = true,
            Help = "任务描述（含空格用双引号）" },
        new ParamSpec { Name = "orch", Type = CliParamType.String, Positional = false, Required = false,
            Default = "omni-assistant", Help = "编排器 ID（默认 omni-assistant）" },
    };

    /// <summary>
    /// A null result means the arguments passed; a blank or whitespace-only task such as "   "
    /// becomes an InvalidParam failure.
    /// </summary>
    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(inv.Args.GetString("task")))
            return Task.FromResult<CliResult?>(CliResult.Fail(CliCode.InvalidParam, CommandId, "任务描述为空"));
        return Task.FromResult<CliResult?>(null);
    }

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // The task is trimmed before submission, so "  backup  " is sent as "backup"; orch falls
        // back to omni-assistant when not given.
        var task = inv.Args.GetString("task", "").Trim(); var orch = inv.Args.GetString("orch", "omni-assistant");
        var taskId = await BRINOTROBridge.Instance.ExecuteAsync(orch, task, null, ct);
        // An empty or null ID from the bridge is the only failure signal here, reported as the
        // agent or orchestrator being unavailable.
        if (string.IsNullOrEmpty(taskId))
            return CliResult.Fail(CliCode.TargetUnavailable, CommandId, $"Agent 未就绪或编排器不存在（orch={orch}）");
        return CliResult.Async(CommandId, taskId, $"任务已提交（orch={orch}），用 agent.status {taskId} 查询");
    }

    /// <summary>
    /// Previews without contacting the bridge, and shows the task as given, before trimming.
    /// </summary>
    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult(CliResult.DryRunResult(CommandId, new[]
        {
            $"将提交任务给编排器 {inv.Args.GetString("orch", "omni-assistant")}：",
            $"  \"{inv.Args.GetString("task", "")}\"",
        }));
}

public sealed class AgentStatusCommand : AgentCommandBase
{
    public override string CommandId => "agent.status";
    public override string Summary => "查询 Agent 任务状态与进度（只读）";
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "taskId", Type = CliParamType.String, Positional = true, Required = true,
            Help = "agent.run 返回的 taskId" },
    };

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var taskId = inv.Args.GetString("taskId", "");
        // Null means the bridge has no record of the ID, reported as expired or mistyped.
        var s = BRINOTROBridge.Instance.GetTaskStatus(taskId);
        if (s is null)
            return Task.FromResult(CliResult.Fail(CliCode.InvalidParam, CommandId, $"未找到任务：{taskId}（可能已过期或 ID 错误）"));
        // Times become Unix milliseconds and the state becomes its enum name, so the payload holds
        // only plain values; the message reads as the state followed by [2/5] when 2 of 5 steps
        // are done.
        object data = new
        {
            taskId = s.TaskId, orchestratorId = s.OrchestratorId, state = s.State.ToString(),
            completedSteps = s.CompletedSteps, totalSteps = s.TotalSteps,
            currentStep = s.CurrentStepDescription, error = s.ErrorMessage,
            startedAt = s.StartedAt.ToUnixTimeMilliseconds(), updatedAt = s.UpdatedAt.ToUnixTimeMilliseconds(),
        };
        return Task.FromResult(CliResult.Ok(CommandId, $"{s.State} [{s.CompletedSteps}/{s.TotalSteps}]", data));
    }
}

public sealed class AgentCancelCommand : AgentCommandBase
{
    public override string CommandId => "agent.cancel";
    public override string Summary => "取消 Agent 任务";
    public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "taskId", Type = CliParamType.String, Positional = true, Required = true,
            Help = "要取消的 taskId" },
    };

    /// <summary>
    /// An unknown ID produces an InvalidParam failure, using the same lookup as agent.status.
    /// </summary>
    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult<CliResult?>(BRINOTROBridge.Instance.GetTaskStatus(inv.Args.GetString("taskId", "")) is null
            ? CliResult.Fail(CliCode.InvalidParam, CommandId, $"未找到任务：{inv.Args.GetString("taskId", "")}")
            : null);

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var taskId = inv.Args.GetString("taskId", "");
        // The existence check is not repeated here, and the reply only says cancellation was
        // requested, not that the task stopped.
        await BRINOTROBridge.Instance.CancelTaskAsync(taskId);
        return CliResult.Ok(CommandId, $"已请求取消任务 {taskId}");
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        => Task.FromResult(CliResult.DryRunResult(CommandId, new[] { $"将取消任务：{inv.Args.GetString("taskId", "")}" }));
}
