using System.Text.Json;
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Bridge.Skills;
using BRINOTRO.TrayTool.Bridge.Workflow;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Config;
using Xunit;

namespace BRINOTRO.Tests.Bridge;

/// <summary>agent.status / agent.cancel as the CLI runs them, for a task running on the bridge's omni assistant.</summary>
public class AgentCliTests
{
    private static Task<CliResult> Run(string line) => CliCommandRegistry.Instance.ExecuteAsync(line, CliSource.Internal);

    private static async Task<string> StateAsync(string taskId)
    {
        var r = await Run($"agent.status {taskId}");
        Assert.True(r.Success, r.Message);
        return JsonSerializer.SerializeToElement(r.Data).GetProperty("state").GetString()!;
    }

    // A skill whose trigger the input matches keeps the task running (a 30 s delay step) until it is cancelled.
    [Fact]
    public async Task Status_follows_a_running_task_and_cancel_ends_it_as_cancelled()
    {
        CliBootstrap.Initialize(appVersion: null);
        ConfigurationManager.Instance.Current.Agent = new AgentConfig { EnableOmniAssistant = true };
        await BRINOTROBridge.Instance.InitializeAsync();
        var skill = new SkillScript { SkillId = "test.agent-wait", Title = "wait", TriggerPhrases = { "zzagent qqwait" },
            Steps = { new SkillStep { StepId = "s1", Type = "delay", Value = "30000", TimeoutSec = 60 } } };
        SkillRegistry.Instance.Register(skill);
        try
        {
            Assert.Equal(103, (await Run("agent.status nosuch")).Code);
            Assert.Equal(103, (await Run("agent.cancel nosuch --yes")).Code);

            var started = await Run("agent.run \"zzagent qqwait\" --yes");
            Assert.True(started.Success, started.Message);
            var id = started.TaskId!;
            Assert.Equal("omni-assistant", BRINOTROBridge.Instance.GetTaskStatus(id)?.OrchestratorId);
            for (int i = 0; i < 50 && await StateAsync(id) == "Pending"; i++) await Task.Delay(50);
            await Task.Delay(300);
            Assert.Equal("Planning", await StateAsync(id));

            Assert.True((await Run($"agent.cancel {id} --yes")).Success);
            string state = "";
            for (int i = 0; i < 50 && (state = await StateAsync(id)) == "Planning"; i++) await Task.Delay(100);
            Assert.Equal("Cancelled", state);
        }
        finally { SkillRegistry.Instance.Unregister(skill.SkillId); }
    }

    private static async Task<JsonElement> FinalAsync(string input)
    {
        var id = (await Run($"agent.run \"{input}\" --yes")).TaskId!;
        for (int i = 0; i < 50; i++, await Task.Delay(100))
        {
            var data = JsonSerializer.SerializeToElement((await Run($"agent.status {id}")).Data);
            if (data.GetProperty("state").GetString() is not ("Pending" or "Planning" or "Executing")) return data;
        }
        throw new TimeoutException(input);
    }

    // The skill and workflow fast paths end the task themselves; a skill whose step fails, or a workflow that cannot
    // start, fails with its message as the error.
    [Fact]
    public async Task Skill_and_workflow_routed_tasks_reach_a_final_state()
    {
        CliBootstrap.Initialize(appVersion: null);
        ConfigurationManager.Instance.Current.Agent = new AgentConfig { EnableOmniAssistant = true };
        await BRINOTROBridge.Instance.InitializeAsync();
        var skill = new SkillScript { SkillId = "test.agent-quick", Title = "quick", TriggerPhrases = { "zzagent qqquick" },
            Steps = { new SkillStep { StepId = "s1", Type = "delay", Value = "10", TimeoutSec = 5 } } };
        SkillRegistry.Instance.Register(skill);
        var broken = new SkillScript { SkillId = "test.agent-broken", Title = "broken", TriggerPhrases = { "zzagent qqbroken" },
            Steps = { new SkillStep { StepId = "s1", Type = "launch", TimeoutSec = 5 } } };
        SkillRegistry.Instance.Register(broken);
        var wf = new WorkflowDefinition { Id = "wfx.only-routed", Name = "wfx",
            Parameters = { new WorkflowParam { Name = "need", Required = true } }, Steps = { new WorkflowStep { Id = "list", Command = "workflow.list" } } };
        Assert.True(WorkflowStore.Instance.Register(wf));
        try
        {
            Assert.Equal("Completed", (await FinalAsync("zzagent qqquick")).GetProperty("state").GetString());
            var skillFailed = await FinalAsync("zzagent qqbroken");
            Assert.Equal("Failed", skillFailed.GetProperty("state").GetString());
            Assert.Contains("launch: target 为空", skillFailed.GetProperty("error").GetString());
            Assert.Equal("Completed", (await FinalAsync(wf.Id + " need=1")).GetProperty("state").GetString());
            var failed = await FinalAsync(wf.Id);
            Assert.Equal("Failed", failed.GetProperty("state").GetString());
            Assert.Contains(wf.Name, failed.GetProperty("error").GetString());
        }
        finally { SkillRegistry.Instance.Unregister(skill.SkillId); SkillRegistry.Instance.Unregister(broken.SkillId); WorkflowStore.Instance.Remove(wf.Id); }
    }
}
