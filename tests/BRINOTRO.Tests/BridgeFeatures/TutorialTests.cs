using BRINOTRO.TrayTool.Bridge.Tutorial;
using Xunit;

namespace BRINOTRO.Tests.BridgeFeatures;

/// <summary>Tutorials: YAML scripts found by the registry, progress saved and resumed.</summary>
public sealed class TutorialTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tut").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task Yaml_tutorial_loads_steps_and_progress_resumes()
    {
        File.WriteAllText(Path.Combine(_dir, "notepad.yaml"), """
            tutorial_id: notepad-basics
            title: 记事本入门
            description: 打开记事本并输入文字
            steps:
              - title: 打开记事本
                instruction: 我来帮你打开
                demo: { type: launch, target: notepad.exe }
              - title: 输入文字
                user_action_required: true
                validation: { type: text_matches, selector: Edit, expected_text: hello, timeout_seconds: 10 }
                success_phrase: 做得好
            """);
        File.WriteAllText(Path.Combine(_dir, "broken.yaml"), "tutorial_id: [unclosed");
        Assert.Equal(1, await TutorialRegistry.Instance.ScanDirectoryAsync(_dir));

        var script = TutorialRegistry.Instance.FindBestMatch("记事本入门")!;
        Assert.Equal("notepad-basics", script.TutorialId);
        Assert.Equal(TutorialDemoType.Launch, script.Steps[0].Demo!.Type);
        Assert.Equal(("hello", 10, "做得好"), (script.Steps[1].Validation!.ExpectedText, script.Steps[1].Validation!.TimeoutSeconds, script.Steps[1].SuccessPhruse));

        var store = TutorialProgressStore.Instance;
        await store.InitializeAsync(Path.Combine(_dir, "memory.db"));
        Assert.Null(await store.GetProgressAsync(script.TutorialId));
        await store.SaveProgressAsync(script.TutorialId, 1, script.Steps.Count, false, 0);
        var saved = await store.GetProgressAsync(script.TutorialId);
        Assert.Equal((1, false), (saved!.LastCompletedStep, saved.IsCompleted));
        await store.SaveProgressAsync(script.TutorialId, 2, 2, true, 4);
        Assert.True((await store.GetProgressAsync(script.TutorialId))!.IsCompleted);
    }
}
