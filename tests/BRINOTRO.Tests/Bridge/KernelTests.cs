using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Gateway;
using BRINOTRO.TrayTool.Bridge.Orchestration;
using BRINOTRO.TrayTool.Bridge.Testing;
using Xunit;

namespace BRINOTRO.Tests.Bridge;

// The bridge, the kernel and the router are process-wide singletons: the kernel's job runs in one test.
public class KernelTests
{
    [Fact]
    public async Task OmniAssistant_IsRoutedAndAnswers_AndTheRedStepIsRefusedWhenConfirmationSaysNo()
    {
        // The omni assistant is registered only when the user switches it on (Agent.EnableOmniAssistant).
        ConfigurationManager.Instance.Current.Agent = new AgentConfig { EnableOmniAssistant = true };
        await BRINOTROBridge.Instance.InitializeAsync();
        await UnifiedAiRouter.Instance.ApplyNewConfigAsync(new RouterSection { ProbeIntervalSec = 0 }); // no background probe left for later tests

        // The kernel opened the agent memory (memoryDbPath unset: its default file), so a saved note is read back.
        await AgentMemoryService.Instance.SaveAsync("kernel-mem", "omni-assistant", "kernel-note");
        Assert.Contains("kernel-note", await AgentMemoryService.Instance.GetContextAsync("kernel-mem"));

        var routed = await BRINOTROBridge.Instance.ExecuteAsync("omni-assistant", "kernel-ping");
        Assert.Equal("omni-assistant", BRINOTROBridge.Instance.GetTaskStatus(routed)?.OrchestratorId);
        for (int i = 0; i < 50 && BRINOTROBridge.Instance.GetTaskStatus(routed)!.State < AgentTaskState.Completed; i++) await Task.Delay(100);

        // The pipeline's chat client reads the WPF app's SAP connector first (Windows only), so the answer
        // is checked on the same orchestrator class fed by the program's preset chat client.
        var omni = new OmniAssistantOrchestrator(FakeChatClient.AlwaysRespond("pong"));
        var task = await omni.ExecuteAsync("kernel-ping");
        for (int i = 0; i < 50 && omni.GetStatus(task)!.State < AgentTaskState.Completed; i++) await Task.Delay(100);
        Assert.Equal(AgentTaskState.Completed, omni.GetStatus(task)!.State);

        var pipeline = BRINOTROKernelBootstrap.Instance.Pipeline!;
        var file = Path.Combine(Path.GetTempPath(), $"kernel-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(file, "file-body");
        try
        {
            Assert.Contains("file-body", (await pipeline.InvokeAsync("File", "ReadFile", new Dictionary<string, object?> { ["path"] = file }))?.ToString());

            // WriteFile is Red: the risk filter waits for the front end's answer, and "no" stops the step.
            AgentEventEmitter.Instance.SetContext("kernel-task", "test");
            var write = pipeline.InvokeAsync("File", "WriteFile", new Dictionary<string, object?> { ["path"] = file, ["content"] = "changed" });
            for (int i = 0; i < 50 && !write.IsCompleted; i++) { BRINOTROBridge.Instance.OnConfirmResponse("kernel-task", false); await Task.Delay(100); }
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => write);
            Assert.Equal("file-body", await File.ReadAllTextAsync(file));
        }
        finally { File.Delete(file); }
    }
}
