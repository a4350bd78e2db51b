/*
 * Writes YAML tutorial scripts into a per-test temp folder, has the process-wide TutorialRegistry
 * scan it and checks the parsed steps, then saves and reads progress in a store file in the same
 * folder. The second test runs AutoTutorialOrchestrator on saved progress and polls its status
 * until it reaches Completed or a later state. The registry and progress store are singletons, so
 * each test scans and initializes them with its own folder.
 */
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Bridge.Orchestration;
using BRINOTRO.TrayTool.Bridge.Tutorial;
using Xunit;

namespace BRINOTRO.Tests.BridgeFeatures;

/// <summary>Tutorials: YAML scripts found by the registry, progress saved and resumed.</summary>
public sealed class TutorialTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test has its own folder, which Dispose deletes.
    /// </summary>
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
        // A malformed file is skipped: the scan counts 1 script, not 2, and does not fail.
        File.WriteAllText(Path.Combine(_dir, "broken.yaml"), "tutorial_id: [unclosed");
        Assert.Equal(1, await TutorialRegistry.Instance.ScanDirectoryAsync(_dir));

        var script = TutorialRegistry.Instance.FindBestMatch("记事本入门")!;
        Assert.Equal("notepad-basics", script.TutorialId);
        Assert.Equal(TutorialDemoType.Launch, script.Steps[0].Demo!.Type);
        // The snake_case YAML keys expected_text, timeout_seconds and success_phrase land in these
        // properties.
        Assert.Equal(("hello", 10, "做得好"), (script.Steps[1].Validation!.ExpectedText, script.Steps[1].Validation!.TimeoutSeconds, script.Steps[1].SuccessPhrase));

        var store = TutorialProgressStore.Instance;
        await store.InitializeAsync(Path.Combine(_dir, "memory.db"));
        Assert.Null(await store.GetProgressAsync(script.TutorialId));
        // Step 1 of Steps.Count (2) saved as not complete; the 2 of 2, true save below marks it
        // complete.
        await store.SaveProgressAsync(script.TutorialId, 1, script.Steps.Count, false, 0);
        var saved = await store.GetProgressAsync(script.TutorialId);
        Assert.Equal((1, false), (saved!.LastCompletedStep, saved.IsCompleted));
        await store.SaveProgressAsync(script.TutorialId, 2, 2, true, 4);
        Assert.True((await store.GetProgressAsync(script.TutorialId))!.IsCompleted);
    }

    [Fact]
    public async Task Resumed_tutorial_runs_to_completion()
    {
        // auto_advance_delay 0 lets each step move on without waiting.
        File.WriteAllText(Path.Combine(_dir, "resume.yaml"), """
            tutorial_id: resume-basics
            title: 续传教程
            steps:
              - title: 第一步
                auto_advance_delay: 0
              - title: 第二步
                auto_advance_delay: 0
            """);
        Assert.Equal(1, await TutorialRegistry.Instance.ScanDirectoryAsync(_dir));
        var store = TutorialProgressStore.Instance;
        await store.InitializeAsync(Path.Combine(_dir, "memory.db"));
        var orch = new AutoTutorialOrchestrator();
        var resume = new Dictionary<string, string> { ["tutorial_id"] = "resume-basics", ["resume"] = "true" };

        // Stopped after step 1 of 2; then a run whose last step was done but an earlier one was skipped.
        foreach (var saved in new[] { 1, 2 })
        {
            // Round one saves step 1 of 2, round two step 2 of 2 but not complete; each resumed
            // run must still end Completed and mark the progress complete.
            await store.SaveProgressAsync("resume-basics", saved, 2, false, 0);
            var task = await orch.ExecuteAsync("resume-basics", resume);
            // Polls up to 100 times at 100 ms, about 10 s.
            for (int i = 0; i < 100 && orch.GetStatus(task)!.State < AgentTaskState.Completed; i++) await Task.Delay(100);
            Assert.Equal(AgentTaskState.Completed, orch.GetStatus(task)!.State);
            Assert.True((await store.GetProgressAsync("resume-basics"))!.IsCompleted);
        }

        // A step whose user action fails all three waits is not counted: the run is not complete.
        File.WriteAllText(Path.Combine(_dir, "failing.yaml"), """
            tutorial_id: failing-basics
            title: 验证失败
            steps:
              - title: 等用户操作
                user_action_required: true
                validation: { type: screenshot_diff, timeout_seconds: 1 }
            """);
        // Rescanning picks up failing.yaml; its count is not checked as the folder now holds two
        // scripts.
        await TutorialRegistry.Instance.ScanDirectoryAsync(_dir);
        var failing = await orch.ExecuteAsync("failing-basics");
        for (int i = 0; i < 100 && orch.GetStatus(failing)!.State < AgentTaskState.Completed; i++) await Task.Delay(100);
        Assert.Equal(AgentTaskState.Cancelled, orch.GetStatus(failing)!.State);
        Assert.False((await store.GetProgressAsync("failing-basics"))!.IsCompleted);
    }
}
