using BRINOTRO.Stubs;
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Gateway;
using Xunit;

namespace BRINOTRO.Tests.Bridge;

// The bridge, the kernel and the router are process-wide singletons: the kernel's job runs in one test.
public class KernelTests
{
    [Fact]
    public async Task OmniAssistant_AnswersThroughTheModelServer_AndTheRedStepIsRefusedWhenConfirmationSaysNo()
    {
        using var model = new ModelServer();
        await BRINOTROBridge.Instance.InitializeAsync();
        await UnifiedAiRouter.Instance.ApplyNewConfigAsync(new RouterSection
        {
            Mode = "auto", AutoFailover = true, ProbeIntervalSec = 0,
            OcWs = new OcWsSlotConfig { Enabled = false }, OcHttpApi = new OcHttpApiSlotConfig { Enabled = false },
            Ollama = new OllamaSlotConfig { Enabled = false },
            CustomSlots = [new CustomSlotConfig { Id = "stub", DisplayName = "stub", Type = "openai-compat", BaseUrl = model.BaseUrl,
                Model = model.Model, Priority = 40, ProbeTimeoutMs = 2000, Enabled = true, EnabledForAgent = true }],
        });
        await UnifiedAiRouter.Instance.ProbeAllAsync();

        Assert.Contains("kernel-ping", await BRINOTROBridge.Instance.ExecuteAsync("omni-assistant", "kernel-ping"));
        Assert.True(model.Requests > 0);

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
