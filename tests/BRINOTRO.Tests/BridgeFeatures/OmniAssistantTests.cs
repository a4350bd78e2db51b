using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Bridge.Orchestration;
using BRINOTRO.TrayTool.Bridge.Testing;
using Xunit;

namespace BRINOTRO.Tests.BridgeFeatures;

/// <summary>The omni assistant's Magentic mode: model rounds until the reply ends with the completion marker.</summary>
public sealed class OmniAssistantTests
{
    [Fact]
    public async Task Magentic_rounds_stop_at_a_long_reply_that_ends_with_the_marker()
    {
        // Two planning keywords route the task to Magentic without asking the model to classify it.
        var replies = new[] { new string('步', 450) + "[DONE]", "第二轮", "第三轮", "第四轮", "第五轮", "第六轮" };
        var model = FakeChatClient.RespondInSequence(replies);
        var omni = new OmniAssistantOrchestrator(model);
        var task = await omni.ExecuteAsync("端到端自动化季度报表");
        for (int i = 0; i < 50 && omni.GetStatus(task)!.State < AgentTaskState.Completed; i++) await Task.Delay(100);
        Assert.Equal(AgentTaskState.Completed, omni.GetStatus(task)!.State);

        // One round was asked, so the model's next reply is its second.
        Assert.Equal("第二轮", (await model.GetResponseAsync([])).Text);
    }
}
