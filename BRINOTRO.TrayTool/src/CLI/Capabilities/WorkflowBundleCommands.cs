/*
 * Provides two CLI commands that move workflow definitions in and out of shareable bundle files.
 * Export looks up a definition in WorkflowStore, packs it with WorkflowBundler, serializes it to
 * JSON and writes it to the given path. Import reads a file's text and passes it to
 * WorkflowBundleImporter, which returns an outcome with a per-step risk report. Both the export
 * InvokeAsync and DryRunAsync use the null-forgiving operator on the store lookup, so they depend
 * on ValidateAsync having already rejected unknown IDs. ToCliResult turns an import outcome into
 * the CLI result for both the real import and the dry-run pre-check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Workflow;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>把一个工作流定义打包成 <c>.t8flow</c> 分享文件（含参数预设与友伴引用）。</summary>
public sealed class WorkflowExportCommand : WorkflowCommandBase
{
    public override string CommandId { get { return "workflow.export"; } }
    public override string Summary { get { return "打包工作流为 .t8flow 分享文件（含参数预设与友伴引用）"; } }
    public override CliRiskLevel RiskLevel { get { return CliRiskLevel.Mid; } }

    public override IReadOnlyList<ParamSpec> Parameters
    {
        get
        {
            return new[]
            {
                new ParamSpec { Name = "workflowId", Type = CliParamType.String, Positional = true, Required = true,
                    Help = "工作流 ID（workflow.list 查看；内置模板同样可导出）" },
                new ParamSpec { Name = "out", Type = CliParamType.String, Required = true,
                    Help = "输出文件路径（建议 .t8flow 后缀；所在目录必须已存在）" },
            };
        }
    }

    /// <summary>
    /// Validation rejects an ID the store cannot find with InvalidParam and points to
    /// workflow.list. Returning null means the invocation may proceed.
    /// </summary>
    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var id = inv.Args.GetString("workflowId", "");
        var def = WorkflowStore.Instance.Find(id);
        return Task.FromResult<CliResult?>(def == null
            ? CliResult.Fail(CliCode.InvalidParam, CommandId, "未找到工作流定义：" + id + "（用 workflow.list 查看可用流程）")
            : null);
    }

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // The `!` holds only because ValidateAsync has already run. For an unknown ID, def would
        // be null here.
        var def = WorkflowStore.Instance.Find(inv.Args.GetString("workflowId", ""))!;
        var outPath = inv.Args.GetString("out", "");
        try
        {
            // Pack receives the tool name here, while DryRunAsync passes null. The preview only
            // reads the companion list from the bundle.
            var bundle = WorkflowBundler.Pack(def, "BRINOTRO TrayTool");
            // The path is resolved to a full path first, so a bare file name yields the current
            // directory rather than an empty directory name. CreateDirectory creates any missing
            // directories and does nothing if they already exist.
            var dir = Path.GetDirectoryName(Path.GetFullPath(outPath));
            Directory.CreateDirectory(dir!);
            // WriteAllText overwrites an existing file at the path without asking.
            File.WriteAllText(outPath, WorkflowBundler.ToJson(bundle));
            // The companion count appears in the message only when it is non-zero. The data object
            // always lists the companion IDs, which is empty when there are none.
            return Task.FromResult(CliResult.Ok(CommandId,
                $"已导出「{def.Name}」（{def.Id}，{def.Steps.Count} 步" +
                (bundle.Companions.Count > 0 ? $"，友伴引用 {bundle.Companions.Count}" : "") + "）→ " +
                Path.GetFullPath(outPath) + "。对方导入：workflow.import --file <该文件>",
                new
                {
                    path = Path.GetFullPath(outPath),
                    workflowId = def.Id,
                    name = def.Name,
                    steps = def.Steps.Count,
                    companions = bundle.Companions.Select(c => c.Id),
                }));
        }
        catch (Exception ex)
        {
            // Any exception from packing, directory creation or writing is reported as
            // TargetUnavailable, together with the exception message.
            return Task.FromResult(CliResult.Fail(CliCode.TargetUnavailable, CommandId,
                "导出失败：" + ex.Message + "（检查输出路径与磁盘权限）"));
        }
    }

    public override Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var def = WorkflowStore.Instance.Find(inv.Args.GetString("workflowId", ""))!;
        // The preview packs the definition only to learn its companions and writes nothing.
        var bundle = WorkflowBundler.Pack(def, null);
        var plan = new List<string>
        {
            $"将导出：{def.Name}（{def.Id}，v{def.Version}，{def.Steps.Count} 步，{def.Parameters.Count} 参数预设）",
            "  目标：" + inv.Args.GetString("out", ""),
        };
        // Each companion adds its own line, so two companions give two lines telling the importer
        // to register them in the config companions section. With none, a single "no companion
        // references" line is added.
        plan.AddRange(bundle.Companions.Count > 0
            ? bundle.Companions.Select(c => "  友伴引用：" + c.Id + "（导入方需登记 config companions 节）")
            : new[] { "  无友伴引用" });
        return Task.FromResult(CliResult.DryRunResult(CommandId, plan, "干跑预览"));
    }
}

/// <summary>导入 <c>.t8flow</c> 流程包：逐步骤风险重估；高危步骤在导入阶段强制确认。</summary>
public sealed class WorkflowImportCommand : WorkflowCommandBase
{
    /// <summary>导入计划干跑时永不确认（只走预检）。</summary>
    private sealed class RejectAllConfirmProvider : ICliConfirmProvider
    {
        /// <summary>
        /// A single shared instance is used because the provider has no state.
        /// </summary>
        public static readonly RejectAllConfirmProvider Instance = new RejectAllConfirmProvider();
        /// <summary>
        /// It always answers false, so any confirmation the importer requests during a dry run is
        /// declined instead of prompting the user.
        /// </summary>
        public Task<bool> RequestConfirmAsync(CliInvocation inv, CliRiskLevel risk, IReadOnlyList<string> planLines, CancellationToken ct)
            => Task.FromResult(false);
    }

    public override string CommandId { get { return "workflow.import"; } }
    public override string Summary { get { return "导入 .t8flow 流程包（逐步骤风险重估；高危步骤强制确认）"; } }
    public override CliRiskLevel RiskLevel { get { return CliRiskLevel.Mid; } }

    public override IReadOnlyList<ParamSpec> Parameters
    {
        get
        {
            return new[]
            {
                new ParamSpec { Name = "file", Type = CliParamType.String, Required = true,
                    Help = "流程包文件路径（.t8flow；由 workflow.export 生成或他人分享）" },
            };
        }
    }

    public override Task<CliResult?> ValidateAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var file = inv.Args.GetString("file", "");
        // Only the file's existence is checked here. Read errors are still caught separately in
        // InvokeAsync and DryRunAsync.
        return Task.FromResult<CliResult?>(File.Exists(file)
            ? null
            : CliResult.Fail(CliCode.InvalidParam, CommandId, "流程包文件不存在：" + file));
    }

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        string json;
        try { json = File.ReadAllText(inv.Args.GetString("file", "")); }
        catch (Exception ex)
        {
            return CliResult.Fail(CliCode.TargetUnavailable, CommandId, "读取流程包失败：" + ex.Message);
        }

        // The real import passes no confirm provider and sets save to true with
        // assumeConfirmHighSteps true. The success message built in ToCliResult therefore
        // describes high-risk steps as already confirmed.
        var outcome = await WorkflowBundleImporter.ImportAsync(json, inv.Source, null, save: true, ct, assumeConfirmHighSteps: true);
        return ToCliResult(CommandId, outcome, dryRun: false);
    }

    public override async Task<CliResult> DryRunAsync(CliInvocation inv, CancellationToken ct = default)
    {
        string json;
        try { json = File.ReadAllText(inv.Args.GetString("file", "")); }
        catch (Exception ex)
        {
            return CliResult.Fail(CliCode.TargetUnavailable, CommandId, "读取流程包失败：" + ex.Message);
        }

        // The dry run pairs the always-rejecting provider with save false and
        // assumeConfirmHighSteps false. This makes it a pre-check that asks the importer not to
        // store anything.
        var outcome = await WorkflowBundleImporter.ImportAsync(json, inv.Source,
            RejectAllConfirmProvider.Instance, save: false, ct, assumeConfirmHighSteps: false);
        return ToCliResult(CommandId, outcome, dryRun: true);
    }

    /// <summary>
    /// It returns a failure only when Error is set and Success is false. A rejected confirmation
    /// maps to ConfirmRejected and every other failure maps to InvalidParam. If a report exists,
    /// its plan lines are appended after the error so the user can see which steps caused it.
    /// </summary>
    internal static CliResult ToCliResult(string commandId, BundleImportOutcome o, bool dryRun)
    {
        if (o.Error != null && !o.Success)
        {
            var detail = o.ConfirmRejected ? CliCode.ConfirmRejected : CliCode.InvalidParam;
            return CliResult.Fail(detail, commandId, o.Error + (o.Report == null ? string.Empty
                : Environment.NewLine + string.Join(Environment.NewLine, o.Report.PlanLines())));
        }

        // The `!` assumes that any outcome reaching this point carries both the imported
        // definition and its report.
        var def = o.Imported!;
        var report = o.Report!;
        var lines = report.PlanLines();
        var data = new
        {
            workflowId = def.Id,
            name = def.Name,
            source = def.Meta.Source,
            confidence = def.Meta.Confidence.ToString(),
            steps = def.Steps.Count,
            highSteps = report.HighSteps,
            warnings = report.Warnings,
            stepReports = report.Steps.Select(s => new
            {
                stepId = s.StepId,
                command = s.Command,
                intrinsicRisk = s.IntrinsicRisk.ToString(),
                effectiveRisk = s.EffectiveRisk.ToString(),
                riskOverride = s.RiskOverride,
                note = s.Note,
            }),
            imported = !dryRun,
        };
        // The wording depends on the mode and on NeedsConfirm. For example, a dry run of a 5-step
        // flow with 2 high-risk steps reads "pre-check passed (not imported) … 5 steps, 2
        // high-risk steps (a real import will ask for confirmation)".
        var message = dryRun
            ? $"预检通过（未导入）：「{def.Name}」{def.Steps.Count} 步" +
              (report.NeedsConfirm ? $"，含 {report.HighSteps.Count} 个高危步骤（正式导入将要求确认）" : "")
            : $"已导入「{def.Name}」（{def.Id}）：" +
              (report.NeedsConfirm ? $"含 {report.HighSteps.Count} 个高危步骤（已确认），执行期步骤级确认照常生效" : "无高危步骤");
        // The plan lines follow the summary line, one per line, and are added only when the report
        // produced any.
        if (lines.Count > 0) message += Environment.NewLine + string.Join(Environment.NewLine, lines);
        return CliResult.Ok(commandId, message, data);
    }
}
