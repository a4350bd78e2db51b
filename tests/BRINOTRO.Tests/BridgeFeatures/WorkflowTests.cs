using BRINOTRO.TrayTool.Bridge.Workflow;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using Xunit;

namespace BRINOTRO.Tests.BridgeFeatures;

/// <summary>workflow.* as the CLI runs them: plan → run through the engine → export .t8flow → import.</summary>
[Collection("Cli")]
public sealed class WorkflowTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temp folder and a random workflow id, so it cannot collide with
    /// definitions already in the shared store. Dispose removes both.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("wf").FullName;
    private readonly string _id = "test.wf-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Bootstrap fills the process-wide registry. Classes in the "Cli" collection run one at a
    /// time, so they never register into it concurrently.
    /// </summary>
    public WorkflowTests() => CliBootstrap.Initialize(appVersion: null);

    public void Dispose()
    {
        // This also runs after a test has already removed the id; the return value is ignored
        // here.
        WorkflowStore.Instance.Remove(_id);
        Directory.Delete(_dir, true);
    }

    private static Task<CliResult> Run(string line) => CliCommandRegistry.Instance.ExecuteAsync(line, CliSource.Internal);

    private WorkflowDefinition Define(params WorkflowStep[] steps) => new()
    {
        Id = _id, Name = "测试流程",
        Parameters = { new WorkflowParam { Name = "mode", Type = "enum", Default = "a", EnumValues = new() { "a", "b" } } },
        Steps = steps.ToList(),
    };

    /// <summary>
    /// Polls every 50 ms, up to 200 times (about 10 s).
    /// </summary>
    private static async Task<WorkflowRun> WaitAsync(string runId)
    {
        for (int i = 0; i < 200; i++)
        {
            var run = WorkflowEngine.Instance.GetRun(runId)!;
            // Any state ordered after Running counts as finished, so this relies on the end states
            // being declared after Running.
            if (run.State > WorkflowRunState.Running) return run;
            await Task.Delay(50);
        }
        throw new TimeoutException(runId);
    }

    [Fact]
    public async Task Plan_run_export_and_import_a_workflow()
    {
        // The planner must map the request to the daily-brief workflow.
        var plan = await Run("workflow.plan 早会前来个速览");
        Assert.True(plan.Success, plan.Message);
        Assert.Contains("efficiency.daily-brief", plan.Message);

        // "onlyb" runs only when mode is b. With mode=a below, it must come back Skipped and the
        // run must still end Completed.
        Assert.True(WorkflowStore.Instance.Register(Define(
            new WorkflowStep { Id = "list", Command = "workflow.list" },
            new WorkflowStep { Id = "show", Command = "workflow.show efficiency.daily-brief", DependsOn = { "list" } },
            new WorkflowStep { Id = "onlyb", Command = "workflow.show {{param.mode}}", Condition = "param.mode == b" })));

        // --yes is honoured because the source is Internal.
        var started = await Run($"workflow.run {_id} mode=a --yes");
        Assert.True(started.Success, started.Message);
        var run = await WaitAsync(started.TaskId!);
        Assert.Equal(WorkflowRunState.Completed, run.State);
        // run.Steps keeps the definition's step order.
        Assert.Equal(new[] { WorkflowStepState.Ok, WorkflowStepState.Ok, WorkflowStepState.Skipped }, run.Steps.Select(s => s.State));
        Assert.Contains("全局速览", run.Steps[1].Output);

        var file = Path.Combine(_dir, "flow.t8flow");
        Assert.True((await Run($"workflow.export {_id} --out {file} --yes")).Success);
        // Removing the definition first proves the import recreates it. The imported copy is
        // marked with source "shared-import".
        Assert.True(WorkflowStore.Instance.Remove(_id));
        var imported = await Run($"workflow.import --file {file} --yes");
        Assert.True(imported.Success, imported.Message);
        var def = WorkflowStore.Instance.Find(_id)!;
        Assert.Equal("shared-import", def.Meta.Source);
        Assert.Equal(3, def.Steps.Count);
    }

    [Fact]
    public async Task Import_recheck_flags_a_high_risk_step_and_refuses_without_confirmation()
    {
        var def = Define(new WorkflowStep { Id = "risky", Command = "workflow.list", RiskOverride = "high" });
        var file = Path.Combine(_dir, "risky.t8flow");
        File.WriteAllText(file, WorkflowBundler.ToJson(WorkflowBundler.Pack(def)));

        // --dryrun without --yes: the high-risk step is flagged, the import is refused with
        // ConfirmRejected, and nothing is stored.
        var r = await Run($"workflow.import --file {file} --dryrun");
        Assert.Equal(CliCode.ConfirmRejected, r.Code);
        Assert.Contains("【高危】 [risky]", r.Message);
        Assert.Null(WorkflowStore.Instance.Find(_id));

        var unknown = Define(new WorkflowStep { Id = "x", Command = "no.such.command" });
        // A step naming an unknown command blocks the import even when it is not being saved.
        var outcome = await WorkflowBundleImporter.ImportAsync(WorkflowBundler.ToJson(WorkflowBundler.Pack(unknown)), save: false);
        Assert.True(outcome.Report!.Blocked);
        Assert.False(outcome.Success);
    }

    [Fact]
    public async Task Engine_stops_on_a_failed_step_continues_past_tolerated_ones_and_rejects_bad_params()
    {
        var def = Define(
            new WorkflowStep { Id = "bad", Command = "workflow.show no.such.flow", ContinueOnError = true },
            new WorkflowStep { Id = "echo", Command = "workflow.show {{step.bad.output}}", DependsOn = { "bad" } },
            new WorkflowStep { Id = "after", Command = "workflow.list" });
        // "bad" fails but is tolerated. "echo" depends on it and fails the run, so "after" stays
        // Pending and the error names [echo]. Null parameters mean the defaults are used.
        var partial = await WaitAsync(WorkflowEngine.Instance.Start(def, null, CliSource.Internal));
        Assert.Equal(WorkflowRunState.Failed, partial.State);
        Assert.Equal(WorkflowStepState.Failed, partial.Steps[1].State);
        Assert.Equal(WorkflowStepState.Pending, partial.Steps[2].State);
        Assert.Contains("[echo]", partial.Error);

        // Without "echo", only the tolerated failure remains, so the run ends PartialCompleted
        // rather than Completed.
        def.Steps.RemoveAt(1);
        var tolerated = await WaitAsync(WorkflowEngine.Instance.Start(def, null, CliSource.Internal));
        Assert.Equal(WorkflowRunState.PartialCompleted, tolerated.State);

        // "z" is not one of mode's enum values, so Start returns an empty run id instead of
        // starting a run.
        Assert.Equal(string.Empty, WorkflowEngine.Instance.Start(def, new Dictionary<string, string> { ["mode"] = "z" }, CliSource.Internal));
        // DependsOn names a step id that does not exist, so validation fails.
        def.Steps.Add(new WorkflowStep { Id = "loop", Command = "workflow.list", DependsOn = { "later" } });
        Assert.False(WorkflowModel.Validate(def).Valid);
    }

    // The command is the one the CLI resolves the line to (a leading flag, the "module action" form), and the refusal is
    // audited as the gate's own are.
    [Fact]
    public async Task A_step_raised_to_high_risk_waits_for_confirmation()
    {
        // The step command carries no --yes. Even from Internal, the raised risk leaves the step
        // PendingConfirmation and the run Failed.
        var run = await WaitAsync(WorkflowEngine.Instance.Start(Define(
            new WorkflowStep { Id = "risky", Command = "-q workflow list", RiskOverride = "high" }), null, CliSource.Internal));
        Assert.Equal(WorkflowRunState.Failed, run.State);
        Assert.Equal(WorkflowStepState.PendingConfirmation, run.Steps[0].State);
        Assert.Contains("[risky] 待确认", run.Error);
        Assert.Contains(CliAuditLogger.Instance.ReadRecent(500), l => l.Contains("\"phase\":\"Denied\"") && l.Contains("\"cmd\":\"workflow.list\"") && l.Contains("High"));
    }

    [Fact]
    public void Param_pairs_keep_quoted_spaces_and_ignore_plain_words()
    {
        // Pairs may be separated by spaces or ';'. A quoted value keeps its space, and words
        // without '=' are dropped.
        var p = WorkflowModel.ParseParamPairs("体检一下 section=all;apply=on msg=\"a b\"");
        Assert.Equal(new Dictionary<string, string> { ["section"] = "all", ["apply"] = "on", ["msg"] = "a b" }, p);
    }
}
