using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Bridge.Orchestration;
using BRINOTRO.TrayTool.Bridge.Testing;
using Microsoft.Extensions.AI;
using Xunit;

namespace BRINOTRO.Tests.BridgeFeatures;

/// <summary>The omni assistant's Magentic and Handoff modes, each fed the caller's context.</summary>
public sealed class OmniAssistantTests
{
    private static readonly Dictionary<string, string> Context = new() { ["file"] = "q3.xlsx" };

    /// <summary>Runs the task with the caller's context; every prompt the model sees is kept in seen.</summary>
    private static async Task Run(FakeChatClient model, string input, List<string> seen)
    {
        var client = new ChatClientBuilder(model).Use(async (msgs, opts, next, ct) =>
        {
            seen.Add(string.Join("\n", msgs.Select(m => m.Text)));
            await next(msgs, opts, ct);
        }).Build();
        var omni = new OmniAssistantOrchestrator(client);
        var task = await omni.ExecuteAsync(input, Context);
        for (int i = 0; i < 50 && omni.GetStatus(task)!.State < AgentTaskState.Completed; i++) await Task.Delay(100);
        Assert.Equal(AgentTaskState.Completed, omni.GetStatus(task)!.State);
    }

    [Fact]
    public async Task Magentic_rounds_stop_at_a_long_reply_that_ends_with_the_marker()
    {
        // Two planning keywords route the task to Magentic without asking the model to classify it.
        var replies = new[] { new string('步', 450) + "[DONE]", "第二轮", "第三轮", "第四轮", "第五轮", "第六轮" };
        var model = FakeChatClient.RespondInSequence(replies);
        var seen = new List<string>();
        await Run(model, "端到端自动化季度报表", seen);

        // One round was asked, so the model's next reply is its second; that round saw the context.
        Assert.Equal("第二轮", (await model.GetResponseAsync([])).Text);
        Assert.Contains("q3.xlsx", Assert.Single(seen));
    }

    [Fact]
    public async Task Handoff_runs_every_planned_step_with_the_context()
    {
        // Four sequence keywords give a Handoff estimate of 4 steps; the planner returns 5.
        var model = FakeChatClient.RespondInSequence(["1. 甲\n2. 乙\n3. 丙\n4. 丁\n5. 戊", "r1", "r2", "r3", "r4", "r5", "next"]);
        var seen = new List<string>();
        await Run(model, "先整理笔记然后汇总", seen);

        Assert.Equal("next", (await model.GetResponseAsync([])).Text);
        Assert.Equal(6, seen.Count);
        Assert.All(seen, prompt => Assert.Contains("q3.xlsx", prompt));
    }
}
