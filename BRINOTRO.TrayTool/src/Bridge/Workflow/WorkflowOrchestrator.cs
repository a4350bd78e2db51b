/*
 * Exposes stored workflow definitions through the IAgentOrchestrator interface. ExecuteAsync
 * resolves a definition id and its parameters from the context or the input text, looks the
 * definition up in WorkflowStore, and starts it on the shared WorkflowEngine. It returns the
 * string from Start as the task id, and the other members pass that id back to the engine as a run
 * id. Status, cancel and resume are forwarded to the same engine, and run states are translated
 * into AgentTaskState. An unresolvable request yields an empty string instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Workflow
{
    /// <summary>
    /// <see cref="IAgentOrchestrator"/> 的工作流实现。
    /// 按 workflowId 查找已存储的 Definition 并驱动
    /// <see cref="WorkflowEngine"/>（复用现有 Agent 状态 UI，不建平行编排栈）。
    /// 输入约定：input=workflowId，或 context["workflowId"]。
    /// </summary>
    public sealed class WorkflowOrchestrator : IAgentOrchestrator
    {
        private const string Tag = "[WorkflowOrchestrator]";

        public string OrchestratorId => "workflow";

        public Task<string> ExecuteAsync(string input,
            IReadOnlyDictionary<string, string>? context = null, CancellationToken ct = default)
        {
            // The "workflowId" key is matched case-insensitively, and if several keys match, the
            // last one wins. Every other context entry becomes a run parameter, with a null value
            // stored as an empty string.
            string? defId = null;
            var runParams = new Dictionary<string, string>(StringComparer.Ordinal);
            if (context is not null)
                foreach (var kv in context)
                    if (kv.Key.Equals("workflowId", StringComparison.OrdinalIgnoreCase))
                        defId = kv.Value?.Trim();
                    else
                        runParams[kv.Key] = kv.Value ?? string.Empty; // Invoker 经 context 传 k=v 参数
            // The input text is used only when the context supplied no id, and its parameters then
            // replace everything gathered from the context. For example, "deploy a=1;b=2" splits
            // on spaces and semicolons into deploy, a=1 and b=2, so the id is "deploy" and "a=1
            // b=2" is passed to ParseParamPairs.
            if (string.IsNullOrWhiteSpace(defId) && !string.IsNullOrWhiteSpace(input))
            {
                var parts = input.Trim().Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                defId = parts.FirstOrDefault();
                runParams = WorkflowModel.ParseParamPairs(string.Join(" ", parts.Skip(1)));
            }
            if (string.IsNullOrWhiteSpace(defId))
            {
                // A missing id is logged as a warning, and an empty task id is returned rather
                // than throwing.
                Logger.Warning($"{Tag} 缺少 workflowId：'{input.TruncateLog(50)}'", nameof(ExecuteAsync));
                return Task.FromResult(string.Empty);
            }
            var def = WorkflowStore.Instance.Find(defId);
            if (def is null)
            {
                Logger.Warning($"{Tag} 未找到工作流定义：{defId}", nameof(ExecuteAsync));
                return Task.FromResult(string.Empty);
            }
            // The engine's result is returned as an already-completed task, and the cancellation
            // token is passed to the engine.
            return Task.FromResult(WorkflowEngine.Instance.Start(def, runParams, CliSource.Agent, ct));
        }

        public AgentTaskStatus? GetStatus(string taskId)
        {
            // An unknown id returns null. Timestamps are converted from unix milliseconds, so an
            // unset value of 0 becomes the Unix epoch.
            var run = WorkflowEngine.Instance.GetRun(taskId);
            return run is null ? null : new AgentTaskStatus(
                run.RunId, OrchestratorId, MapState(run.State),
                run.CompletedSteps, run.Steps.Count, Describe(run),
                DateTimeOffset.FromUnixTimeMilliseconds(run.StartedAt),
                DateTimeOffset.FromUnixTimeMilliseconds(run.UpdatedAt), run.Error);
        }

        public Task CancelAsync(string taskId)
        {
            WorkflowEngine.Instance.Cancel(taskId);
            return Task.CompletedTask;
        }

        public Task ResumeWithConfirmAsync(string taskId, bool confirmed)
        {
            // Confirming resumes the run with the Agent source, while declining cancels it instead
            // of leaving it paused.
            if (confirmed) WorkflowEngine.Instance.Resume(taskId, CliSource.Agent);
            else WorkflowEngine.Instance.Cancel(taskId);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing needs releasing here, because the engine and the store are shared instances that
        /// this class does not own.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        /// <summary>
        /// Running maps to Executing, and any state not listed, including Cancelled, maps to
        /// Cancelled.
        /// </summary>
        private static AgentTaskState MapState(WorkflowRunState s) => s switch
        {
            WorkflowRunState.Pending => AgentTaskState.Pending,
            WorkflowRunState.Running => AgentTaskState.Executing,
            WorkflowRunState.Completed => AgentTaskState.Completed,
            WorkflowRunState.PartialCompleted => AgentTaskState.PartialCompleted,
            WorkflowRunState.Failed => AgentTaskState.Failed,
            _ => AgentTaskState.Cancelled,
        };

        /// <summary>双引擎摘要：带同等级优先级标志（🔵/🟢/🟡）；失败时点出步骤（违则有声）。</summary>
        private static string Describe(WorkflowRun run)
        {
            var marker = WorkflowModel.Marker(run.Confidence);
            // PendingConfirmation is matched along with Failed, so a run waiting for confirmation
            // names the waiting step, as in "marker name · stepId（2/5）".
            var failed = run.Steps.FirstOrDefault(s => s.State is WorkflowStepState.Failed
                or WorkflowStepState.PendingConfirmation);
            return failed is null
                ? $"{marker} {run.Name}（{run.CompletedSteps}/{run.Steps.Count}）"
                : $"{marker} {run.Name} · {failed.StepId}（{run.CompletedSteps}/{run.Steps.Count}）";
        }
    }
}
