/*
 * Provides five diagnostic CLI commands. Each one derives from CliCapabilityBase, declares an id,
 * a summary and optional parameter specs, and answers InvokeAsync with a CliResult that carries a
 * one-line message plus an anonymous data object. Four of them only read existing state: the app
 * state singleton, the command registry, the audit logger and the workflow engine. diag.loglevel
 * changes the live logger and the stored config when a level is given.
 */
using System.Text.Json;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.CLI.Capabilities;

/// <summary>只读：汇总诊断报告（版本/构建/运行态/IPC/命令面）。</summary>
public sealed class DiagReportCommand : CliCapabilityBase
{
    public override string CommandId => "diag.report"; public override string Summary => "汇总诊断报告：版本/构建/命令面/运行态（只读）";

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // Reading AppState.Instance once means every runtime field in the report comes from the
        // same instance. The buildTier field collapses the CubitBarIncluded flag into one of two
        // fixed labels.
        var s = AppState.Instance;
        var r = new
        {
            version = BuildInfo.Version,
            fullVersion = BuildInfo.FullVersion,
            buildTier = BuildInfo.CubitBarIncluded ? "Full + CubitBar" : "Full (no CubitBar)",
            bridgePkg = BuildInfo.BridgePkgVersion,
            commands = CliCommandRegistry.Instance.Count,
            runState = s.RunState.ToString(), ipc = s.IpcConnected, unityPid = s.UnityProcessId,
            voiceControl = s.VoiceControlEnabled,
            auditLog = Constants.CliAuditLog, trayLog = Constants.LogFile
        };
        // The message combines version, registered command count and run state, so a single line
        // gives the headline while the data object holds the details.
        return Task.FromResult(CliResult.Ok(CommandId, $"BRINOTRO TrayTool {BuildInfo.Version} · {CliCommandRegistry.Instance.Count} 命令 · {s.RunState}", r));
    }
}

/// <summary>只读：回放最近 N 条审计记录（CliAuditLogger）。</summary>
public sealed class DiagAuditCommand : CliCapabilityBase
{
    public override string CommandId => "diag.audit"; public override string Summary => "回放最近 N 条 CLI 审计记录（只读，默认 20）";

    /// <summary>
    /// The spec declares bounds 1–500 and a default of 20. InvokeAsync repeats 20 as its fallback,
    /// so an omitted count reads as 20 on either path.
    /// </summary>
    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "count", Type = CliParamType.Int, Positional = true, Required = false, Min = 1, Max = 500, Default = 20, Help = "回放条数 1–500" }
    };

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        int n = inv.Args.GetInt("count", 20);
        // The raw lines are returned without parsing. requested and returned are reported
        // separately so a caller can compare how many it asked for with how many came back.
        var rows = CliAuditLogger.Instance.ReadRecent(n);
        // rows 是原始行 → 直接作为 data 返回（调用方可解析）
        var r = new { requested = n, returned = rows.Count, lines = rows };
        return Task.FromResult(CliResult.Ok(CommandId, $"最近 {rows.Count} 条审计记录", r));
    }
}

/// <summary>只读：列出全部命令及元数据（schema/风险/构建）。</summary>
public sealed class DiagCommandsCommand : CliCapabilityBase
{
    public override string CommandId => "diag.commands"; public override string Summary => "列出全部命令及元数据（风险/构建/可逆，只读）";

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // schema-export 已经产出完整元数据面；命令返回其内容便于离线消费
        var json = CliCommandRegistry.Instance.ExportSchemaJson();
        return Task.FromResult(CliResult.Ok(CommandId, $"命令面清单（{CliCommandRegistry.Instance.Count} 条）", new { schemaJson = json }));
    }
}

/// <summary>日志级别：查看/设置（即时调整记录器并写 general.logLevel）。</summary>
public sealed class DiagLogLevelCommand : CliCapabilityBase
{
    public override string CommandId => "diag.loglevel";
    public override string Summary => "查看或设置主日志级别（Debug/Info/Warning/Error）";

    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "level", Type = CliParamType.Enum, Positional = true, Required = false,
            EnumValues = new[] { "debug", "info", "warning", "error" }, Help = "省略=查看当前；指定=设置新级别" }
    };

    public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        // With no level, only the configured value is reported. The logger is not consulted or
        // touched.
        if (!inv.Args.Has("level"))
        {
            var cur = ConfigurationManager.Instance.Current.General.LogLevel;
            return CliResult.Ok(CommandId, "当前日志级别：" + cur, new { logLevel = cur });
        }

        // Any value outside the three named cases falls to Info, including "info" itself and the
        // empty fallback. normalized is the enum member name, so "warning" is stored as "Warning".
        string level = inv.Args.GetEnum("level", "");
        var lvl = level switch
        {
            "debug" => LogLevel.Debug,
            "warning" => LogLevel.Warning,
            "error" => LogLevel.Error,
            _ => LogLevel.Info
        };
        string normalized = lvl.ToString();
        // 即时调整进程内记录器（持久还写 config）
        Logger.Initialize(Constants.LogFile, lvl);
        await ConfigurationManager.Instance.UpdateAsync(c => c.General.LogLevel = normalized);
        return CliResult.Ok(CommandId, "日志级别已设为 " + normalized, new { logLevel = normalized });
    }
}

/// <summary>只读：编排运行观测。两种调用：无参 = 最近运行列表（新→旧，含执行信度标记）；
/// 带 runId = 该运行的**步骤级**状态（进行中/耗时/失败原因），故障时给出回放指引。
/// 所有字段来自运行记录的纯派生（WorkflowObservability）。</summary>
public sealed class DiagWorkflowCommand : CliCapabilityBase
{
    public override string CommandId => "diag.workflow";
    public override string Summary => "编排运行观测：运行列表与步骤级状态（进行中/耗时/失败原因，只读）";

    public override IReadOnlyList<ParamSpec> Parameters => new[]
    {
        new ParamSpec { Name = "runId", Type = CliParamType.String, Positional = true, Required = false,
            Help = "省略=最近运行列表；指定=该运行的步骤级状态视图（workflow.run/本命令返回的 runId）" }
    };

    public override Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
    {
        var eng = BRINOTRO.TrayTool.Bridge.Workflow.WorkflowEngine.Instance;
        if (!inv.Args.Has("runId"))
        {
            // 列表视图：最近运行（此处投影前 10 条）。
            var recent = eng.ListRuns().Take(10).ToList();
            var rows = recent.Select(r => new
            {
                runId = r.RunId,
                name = r.Name,
                state = r.State.ToString(),                     // 直阅串（Succeeded/Failed/.../Running/Pending）
                honesty = r.Confidence.ToString(),              // 实测/部分/模拟
                marker = BRINOTRO.TrayTool.Bridge.Workflow.WorkflowModel.Marker(r.Confidence),
                completed = r.CompletedSteps, total = r.Steps.Count,
                durationMs = BRINOTRO.TrayTool.Bridge.Workflow.WorkflowObservability.DurationMs(r.StartedAt, r.UpdatedAt),
                error = r.Error,
            }).ToList();
            var listData = new { count = recent.Count, runs = rows };
            // An empty list is still Ok, with a hint on how runs get recorded instead of a
            // failure.
            string listMsg = recent.Count == 0
                ? "暂无工作流运行记录（workflow.run 启动一次；语音/文字触发同样计入）"
                : $"最近 {recent.Count} 条运行（新→旧）：" +
                  string.Join("；", recent.Select(BRINOTRO.TrayTool.Bridge.Workflow.WorkflowObservability.RunLine));
            return Task.FromResult(CliResult.Ok(CommandId, listMsg, listData));
        }

        // 步骤级详情视图：指定 runId → 该运行的逐步状态（进行中/耗时/失败原因）+ 故障时的回放指引。
        var run = eng.GetRun(inv.Args.GetString("runId", ""));
        // An unknown runId is reported as InvalidParam and echoes the id back, pointing the user
        // to the no-argument listing.
        if (run == null)
        {
            return Task.FromResult(CliResult.Fail(
                CliCode.InvalidParam, CommandId, $"未找到运行记录：{inv.Args.GetString("runId", "")}（无参调用列出最近运行）"));
        }

        // A non-null failure line selects the failure message with a replay hint. Otherwise the
        // message shows state text and total duration. Both branches return the same ToDetailData
        // payload.
        string? failure = BRINOTRO.TrayTool.Bridge.Workflow.WorkflowObservability.FailureLine(run);
        string msg = failure != null
            ? $"{BRINOTRO.TrayTool.Bridge.Workflow.WorkflowModel.Marker(run.Confidence)} {run.Name} {failure}（diag.workflow 无参 回放运行列表）"
            : $"{BRINOTRO.TrayTool.Bridge.Workflow.WorkflowModel.Marker(run.Confidence)} {run.Name} " +
              $"[{BRINOTRO.TrayTool.Bridge.Workflow.WorkflowObservability.RunStateText(run)}] · 总耗时 {BRINOTRO.TrayTool.Bridge.Workflow.WorkflowObservability.RunDurationText(run)}";
        return Task.FromResult(CliResult.Ok(
            CommandId, msg, BRINOTRO.TrayTool.Bridge.Workflow.WorkflowObservability.ToDetailData(run)));
    }
}
