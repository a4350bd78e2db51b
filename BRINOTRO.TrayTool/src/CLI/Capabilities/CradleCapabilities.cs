/*
 * Registers CLI commands of two kinds, each defining an ID, a summary, parameter specs and a
 * handler. The ui.* commands turn arguments into payloads sent through the IpcClient singleton.
 * The workflow.* commands work in-process against the WorkflowStore, WorkflowEngine and
 * WorkflowPlanner singletons. Commands that override ValidateAsync return null to accept an
 * invocation or a Fail result to reject it. Their InvokeAsync and DryRunAsync use null-forgiving
 * lookups that depend on that check having already rejected unknown IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Workflow;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;

namespace BRINOTRO.TrayTool.CLI.Capabilities
{
    // ═══════ ui.* — UI 基础能力（走 IPC） ═══════

    public sealed class UiVolumeCommand : IpcCommandBase
    {
        public override string CommandId => "ui.volume";
        public override string Summary => "设置角色音量（0–100）";
        public override System.Collections.Generic.IReadOnlyList<ParamSpec> Parameters => new[]
        {
            new ParamSpec { Name = "value", Type = CliParamType.Int, Positional = true, Required = true, Min = 0, Max = 100, Help = "音量 0–100" },
        };
        /// <summary>
        /// The ParamSpec declares 0–100, and the clamp also keeps the payload in range if an
        /// out-of-range value reaches here. For example, 150 is sent as 100 and -5 as 0. The
        /// returned message echoes the clamped value, not the raw input.
        /// </summary>
        protected override CliResult BuildAndSend(CliInvocation inv)
        {
            int v = Math.Clamp(inv.Args.GetInt("value"), 0, 100);
            IpcClient.Instance.Send("audio_volume", new AudioVolumePayload { Value = v });
            return CliResult.Ok(CommandId, $"音量={v}");
        }
    }

    public sealed class UiMuteCommand : IpcCommandBase
    {
        public override string CommandId => "ui.mute";
        public override string Summary => "全局静音";
        /// <summary>
        /// Delegates to the base SendSimple with the IPC message name and the success text. The
        /// invocation is not read, because no arguments are needed.
        /// </summary>
        protected override CliResult BuildAndSend(CliInvocation inv) => SendSimple("audio_mute", "已静音");
    }

    public sealed class UiUnmuteCommand : IpcCommandBase
    {
        public override string CommandId => "ui.unmute";
        public override string Summary => "取消静音";
        /// <summary>
        /// Same pattern as ui.mute, with the opposite message name.
        /// </summary>
        protected override CliResult BuildAndSend(CliInvocation inv) => SendSimple("audio_unmute", "已取消静音");
    }

    // ═══════ workflow.* — 编排能力 ═══════

    /// <summary>workflow.* 的能力基类：在本进程内直接调用工作流引擎，不走 IPC；
    /// <see cref="RequiredBuild"/> 恒为 <see cref="CliBuildRequirement.Any"/>。</summary>
    public abstract class WorkflowCommandBase : CliCapabilityBase
    {
        public override CliBuildRequirement RequiredBuild => CliBuildRequirement.Any;
    }

    /// <summary>启动工作流 → 立即返回 <c>{status:"async", runId}</c>。
    /// 风险等级 Mid；干跑时只返回执行计划预览。</summary>
    public sealed class WorkflowRunCommand : WorkflowCommandBase
    {
        public override string CommandId => "workflow.run";
        public override string Summary => "启动工作流（异步返回 runId；--dryrun 预览执行计划）";
        public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;
        /// <summary>
        /// Async execution means the result comes back as soon as the engine returns a runId,
        /// before any step has finished.
        /// </summary>
        public override CliExecutionKind ExecutionKind => CliExecutionKind.Async;
        public override IReadOnlyList<ParamSpec> Parameters => new[]
        {
            new ParamSpec { Name = "workflowId", Type = CliParamType.String, Positional = true, Required = true,
                Help = "工作流 ID（workflow.list 查看）" },
            new ParamSpec { Name = "params", Type = CliParamType.String, Positional = true, Required = false,
                Help = "参数覆盖 k=v 对（空格/分号分隔，含空格整段加引号；声明见 workflow.show）" },
        };

        /// <summary>
        /// Checks only that the definition exists. Missing required parameters and invalid enum
        /// values are not caught here; Start or DryRunPlan rejects them later.
        /// </summary>
        public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
        {
            string id = inv.Args.GetString("workflowId");
            return Task.FromResult<CliResult?>(
                WorkflowStore.Instance.Find(id) == null
                    ? CliResult.Fail(CliCode.InvalidParam, CommandId, $"未找到工作流定义：{id}（用 workflow.list 查看可用流程）") : null);
        }

        public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            // The null-forgiving operator assumes ValidateAsync has already rejected unknown IDs.
            // If the definition were removed between the two lookups, this would dereference null.
            var def = WorkflowStore.Instance.Find(inv.Args.GetString("workflowId"))!;
            // The params argument is optional, so ParseParamPairs receives whatever GetString
            // yields when it is omitted. Pairs look like "interval=30" separated by spaces or
            // semicolons.
            var paramDict = WorkflowModel.ParseParamPairs(inv.Args.GetString("params"));
            // Task.Run moves the synchronous Start call off the caller's thread. The token is
            // passed both to Start and to Task.Run, so a token already cancelled stops the work
            // before it is scheduled.
            string runId = await Task.Run(() => WorkflowEngine.Instance.Start(def, paramDict, inv.Source, ct), ct);
            // An empty or null runId is how Start reports a failed definition or parameter check.
            // It is mapped to InvalidParam rather than thrown.
            if (string.IsNullOrEmpty(runId))
                return CliResult.Fail(CliCode.InvalidParam, CommandId, $"工作流 {def.Id} 启动失败：定义或参数校验未通过" +
                    "（缺必填参数 / 枚举非法；用 workflow.show " + def.Id + " 查看参数声明）");
            // The async result carries the runId, so the caller can poll with workflow.status or
            // agent.status.
            return CliResult.Async(CommandId, runId,
                $"工作流已启动（{WorkflowModel.Marker(def.Meta.Confidence)} {def.Name}），" +
                $"用 workflow.status {runId} 查询");
        }

        /// <summary>
        /// Repeats the lookup and parameter parsing of InvokeAsync, but asks only for a plan, so no
        /// run is created. A null plan means the same validation failure that makes Start return an
        /// empty runId.
        /// </summary>
        public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var def = WorkflowStore.Instance.Find(inv.Args.GetString("workflowId"))!;
            var paramDict = WorkflowModel.ParseParamPairs(inv.Args.GetString("params"));
            var plan = WorkflowEngine.Instance.DryRunPlan(def, paramDict);
            if (plan == null)
                return Task.FromResult(CliResult.Fail(CliCode.InvalidParam, CommandId, "干跑失败：定义或参数校验未通过（详见 workflow.show）"));
            return Task.FromResult(CliResult.DryRunResult(CommandId, plan, "干跑预览"));
        }
    }

    public sealed class WorkflowPlanCommand : WorkflowCommandBase
    {
        public override string CommandId => "workflow.plan";
        public override string Summary => "自然语言规划工作流（模板优先→AI 规划→降级模板，置信度标记）";
        public override IReadOnlyList<ParamSpec> Parameters => new[]
        {
            new ParamSpec { Name = "input", Type = CliParamType.String, Positional = true, Required = true,
                Help = "自然语言需求（可含 k=v 参数对，如 \"系统体检 interval=30\"）" },
        };

        /// <summary>
        /// Passes true to PlanAsync, while DryRunAsync passes false. That flag is the only
        /// difference in how the two methods call the planner.
        /// </summary>
        public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var result = await WorkflowPlanner.Instance.PlanAsync(inv.Args.GetString("input"), true, ct);
            // A null result means no template matched and AI planning produced nothing. There is
            // no partial plan.
            if (result == null)
                return CliResult.Fail(CliCode.InvalidParam, CommandId, "规划失败：无模板命中且 AI 规划不可用（用 workflow.list 查看现有模板）");
            var def = result.Definition;
            var data = new
            {
                id = def.Id,
                name = def.Name,
                route = result.Route,
                confidence = def.Meta.Confidence.ToString(),
                aiPlanned = def.Meta.Source == "ai-plan",
                steps = def.Steps.Select(s => new { id = s.Id, title = s.Title, command = s.Command }),
                @params = result.Params,
                definition = WorkflowModel.ToJson(def),
            };
            // Appends a ready-to-use workflow.run command built from the planned definition's Id.
            return CliResult.Ok(CommandId, result.Note + $" — 执行：workflow.run {def.Id}", data);
        }

        public override async Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        {
            var result = await WorkflowPlanner.Instance.PlanAsync(inv.Args.GetString("input"), false, ct);
            if (result == null)
                return CliResult.Fail(CliCode.InvalidParam, CommandId, "规划预览失败：无模板命中且 AI 规划不可用");
            var plan = new System.Collections.Generic.List<string>
            {
                result.Note,
                $"  步骤 {result.Definition.Steps.Count}：",
            };
            // Steps are numbered from 1 and shown after the note and the step-count line. For
            // example, a first step with Id "a", title "T" and command "c" becomes "    1. [a] T →
            // c".
            plan.AddRange(result.Definition.Steps.Select((s, i) => $"    {i + 1}. [{s.Id}] {s.Title} → {s.Command}"));
            return CliResult.DryRunResult(CommandId, plan, "干跑预览");
        }
    }

    public sealed class WorkflowStatusCommand : WorkflowCommandBase
    {
        public override string CommandId => "workflow.status";
        public override string Summary => "查询工作流运行状态与步骤级进度（只读）";
        public override IReadOnlyList<ParamSpec> Parameters => new[]
        {
            new ParamSpec { Name = "runId", Type = CliParamType.String, Positional = true, Required = true,
                Help = "workflow.run 返回的 runId（agent.status 同样可查）" },
        };

        /// <summary>
        /// There is no ValidateAsync override here, so an unknown or expired runId is reported by
        /// the null check below instead of being rejected earlier.
        /// </summary>
        public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            string id = inv.Args.GetString("runId");
            var run = WorkflowEngine.Instance.GetRun(id);
            return Task.FromResult(run == null
                ? CliResult.Fail(CliCode.InvalidParam, CommandId, $"未找到运行记录：{id}（可能已过期或 ID 错误）")
                : CliResult.Ok(CommandId, $"{WorkflowModel.Marker(run.Confidence)} {run.Name} [{run.State}] {run.CompletedSteps}/{run.Steps.Count}",
                    WorkflowObservability.ToDetailData(run)));
        }
    }

    public sealed class WorkflowListCommand : WorkflowCommandBase
    {
        public override string CommandId => "workflow.list";
        public override string Summary => "列出全部工作流定义（只读）";

        public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            // The list is fetched once and reused for both the rows and the counts, so the totals
            // match the rows returned.
            var all = WorkflowStore.Instance.All();
            var store = WorkflowStore.Instance;
            var rows = all.Select(d => new
            {
                id = d.Id,
                name = d.Name,
                category = d.Category,
                steps = d.Steps.Count,
                isBuiltin = store.IsBuiltin(d.Id),
                source = d.Meta.Source,
                confidence = d.Meta.Confidence.ToString(),
                description = d.Description,
            }).ToList();
            // IsBuiltin is asked again for the count. The user count is whatever is not built in;
            // for example, 7 definitions with 4 built in are reported as 4 built-in and 3 user.
            int builtin = all.Count(d => store.IsBuiltin(d.Id));
            return Task.FromResult(CliResult.Ok(CommandId,
                $"共 {all.Count} 个工作流（内置 {builtin} / 用户 {all.Count - builtin}）", rows));
        }
    }

    public sealed class WorkflowShowCommand : WorkflowCommandBase
    {
        public override string CommandId => "workflow.show";
        public override string Summary => "查看工作流定义详情（参数声明与步骤图，只读）";
        public override IReadOnlyList<ParamSpec> Parameters => new[]
        {
            new ParamSpec { Name = "workflowId", Type = CliParamType.String, Positional = true, Required = true,
                Help = "工作流 ID（workflow.list 查看）" },
        };

        /// <summary>
        /// Handles a missing definition itself instead of through ValidateAsync.
        /// </summary>
        public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            string id = inv.Args.GetString("workflowId");
            var def = WorkflowStore.Instance.Find(id);
            if (def == null)
                return Task.FromResult(CliResult.Fail(CliCode.InvalidParam, CommandId, $"未找到工作流定义：{id}（用 workflow.list 查看可用流程）"));
            // Projects parameter declarations and the step graph (dependencies, conditions, retry
            // and risk settings) into readable fields. The serialized definition is also attached.
            var data = new
            {
                id = def.Id,
                name = def.Name,
                version = def.Version,
                category = def.Category,
                description = def.Description,
                keywords = def.Keywords,
                isBuiltin = WorkflowStore.Instance.IsBuiltin(def.Id),
                source = def.Meta.Source,
                confidence = def.Meta.Confidence.ToString(),
                parameters = def.Parameters.Select(p => new
                {
                    name = p.Name,
                    type = p.Type,
                    required = p.Required,
                    @default = p.Default,
                    @enum = p.EnumValues,
                    help = p.Help,
                }),
                steps = def.Steps.Select(s => new
                {
                    id = s.Id,
                    title = s.Title,
                    command = s.Command,
                    dependsOn = s.DependsOn,
                    condition = s.Condition,
                    continueOnError = s.ContinueOnError,
                    maxRetries = s.MaxRetries,
                    riskOverride = s.RiskOverride,
                }),
                definition = WorkflowModel.ToJson(def),
            };
            return Task.FromResult(CliResult.Ok(CommandId,
                $"{WorkflowModel.Marker(def.Meta.Confidence)} {def.Name}（{def.Id}）· {def.Steps.Count} 步 · {def.Parameters.Count} 参数", data));
        }
    }

    public sealed class WorkflowResumeCommand : WorkflowCommandBase
    {
        public override string CommandId => "workflow.resume";
        public override string Summary => "从检查点续跑工作流（已完成步骤不重跑）";
        public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;

        public override IReadOnlyList<ParamSpec> Parameters => new[]
        {
            new ParamSpec { Name = "runId", Type = CliParamType.String, Positional = true, Required = true,
                Help = "要续跑的 runId" },
        };

        public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
        {
            string id = inv.Args.GetString("runId");
            return Task.FromResult<CliResult?>(
                WorkflowEngine.Instance.GetRun(id) == null
                    ? CliResult.Fail(CliCode.InvalidParam, CommandId, $"未找到运行记录：{id}") : null);
        }

        public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            string id = inv.Args.GetString("runId");
            var run = WorkflowEngine.Instance.GetRun(id)!;
            // This depends on the order of WorkflowRunState. Any state declared at or before
            // Running counts as still active and is refused; only later states can be resumed.
            if (run.State <= WorkflowRunState.Running)
                return Task.FromResult(CliResult.Fail(CliCode.InvalidParam, CommandId, $"运行 {id} 仍在执行中（{run.State}），无需续跑"));
            // Resume returns the ID of a new run that continues from the checkpoint. The old run
            // ID stays queryable as long as GetRun still finds it. An empty result means the
            // source definition is gone, which is reported as TargetUnavailable rather than
            // InvalidParam.
            string newRun = WorkflowEngine.Instance.Resume(id, inv.Source);
            if (string.IsNullOrEmpty(newRun))
                return Task.FromResult(CliResult.Fail(CliCode.TargetUnavailable, CommandId,
                    $"续跑失败：{run.DefinitionId} 定义已不存在（可能已被注销）"));
            // The completed count comes from the run object read before Resume was called.
            return Task.FromResult(CliResult.Ok(CommandId,
                $"检查点续跑已启动 {id} → {newRun}（已完成 {run.CompletedSteps}/{run.Steps.Count} 不重跑），用 workflow.status {newRun} 查询"));
        }

        /// <summary>
        /// Unlike InvokeAsync, the dry run does not check whether the run is still active. It
        /// describes a resume even for a run that InvokeAsync would refuse.
        /// </summary>
        public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        {
            string id = inv.Args.GetString("runId");
            var run = WorkflowEngine.Instance.GetRun(id)!;
            var plan = new[]
            {
                $"将续跑：{run.Name}（{run.DefinitionId}）",
                $"  已完成 {run.CompletedSteps}/{run.Steps.Count} 步骤保持原态，其余重新调度",
                "  参数（沿用检查点）：" + string.Join(" ", run.Params.Select(kv => kv.Key + "=" + kv.Value)),
            };
            return Task.FromResult(CliResult.DryRunResult(CommandId, plan, "干跑预览"));
        }
    }

    public sealed class WorkflowCancelCommand : WorkflowCommandBase
    {
        public override string CommandId => "workflow.cancel";
        public override string Summary => "取消正在执行的工作流运行";
        public override CliRiskLevel RiskLevel => CliRiskLevel.Mid;

        public override IReadOnlyList<ParamSpec> Parameters => new[]
        {
            new ParamSpec { Name = "runId", Type = CliParamType.String, Positional = true, Required = true,
                Help = "要取消的 runId" },
        };

        public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
        {
            string id = inv.Args.GetString("runId");
            return Task.FromResult<CliResult?>(
                WorkflowEngine.Instance.GetRun(id) == null
                    ? CliResult.Fail(CliCode.InvalidParam, CommandId, $"未找到运行记录：{id}") : null);
        }

        public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            string id = inv.Args.GetString("runId");
            var run = WorkflowEngine.Instance.GetRun(id)!; // ValidateAsync 已确保存在
            // Cancel is fire-and-forget from this command's side, so the reply says a cancellation
            // was requested, not that it finished. The state shown was read before Cancel was
            // called.
            WorkflowEngine.Instance.Cancel(id);
            return Task.FromResult(CliResult.Ok(CommandId,
                $"已请求取消 {WorkflowModel.Marker(run.Confidence)} {run.Name}（{id}，{run.State}）"));
        }

        /// <summary>
        /// Reads the same run as InvokeAsync, but only reports what would be cancelled; the engine
        /// is not touched.
        /// </summary>
        public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
        {
            string id = inv.Args.GetString("runId");
            var run = WorkflowEngine.Instance.GetRun(id)!;
            return Task.FromResult(CliResult.DryRunResult(CommandId, new[]
            {
                $"将取消运行：{run.Name}（{id}，当前 {run.State}）",
            }, "干跑预览"));
        }
    }
}
