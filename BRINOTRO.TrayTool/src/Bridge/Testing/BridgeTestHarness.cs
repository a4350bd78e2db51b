/*
 * Runs test scenarios against the tray bridge and records the messages they produce as (type,
 * data) pairs in a list guarded by one lock. Each Run or Simulate method owns a
 * CancellationTokenSource built from its timeout, and turns cancellation or any exception into a
 * logged false or empty result. Several of them add a completion or error entry to that list,
 * which WaitForIpcMessageAsync polls. TestScenario packages a name, expected message types, a
 * timeout and a delegate that drives a harness.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Plugins;
using Microsoft.Extensions.AI;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Testing;

/// <summary>BridgeTestHarness：IPC 消息捕获与测试专用 AIPipeline 构建，
/// 用于在测试中验证完整链路。</summary>
public sealed class BridgeTestHarness : IAsyncDisposable
{
    private readonly FakeChatClient _fakeLlm;
    private readonly string _dbPath;

    public string DbPath => _dbPath;
    public FakeChatClient FakeLlm => _fakeLlm;

    /// <summary>
    /// With no fake supplied, every reply is the same fixed sentence, and each instance gets its
    /// own freshly named in-memory database path.
    /// </summary>
    public BridgeTestHarness(FakeChatClient? fake = null)
    {
        _fakeLlm = fake ?? FakeChatClient.AlwaysRespond("好的，测试任务完成。");
        _dbPath = InMemoryDbPath();
    }

    /// <summary>
    /// Static and independent of any harness instance; the default fake matches the constructor's.
    /// </summary>
    public static BRINOTROInvocationPipeline BuildTestPipeline(FakeChatClient? fake = null)
    {
        var client = fake ?? FakeChatClient.AlwaysRespond("好的，测试任务完成。");
        return new BRINOTROInvocationPipeline(client);
    }

    /// <summary>
    /// The 32-hex-digit Guid makes each call name a distinct database, while
    /// mode=memory&amp;cache=shared lets connections opened with the same string share it.
    /// </summary>
    public static string InMemoryDbPath()
        => $"file:testdb_{Guid.NewGuid():N}?mode=memory&cache=shared";

    private readonly object _captureLock = new();
    private readonly List<(string Type, string Data)> _capturedMessages = new();

    public IReadOnlyList<(string Type, string Data)> CapturedIpcMessages
    {
        // Returns a copied array, so the caller can enumerate it while other threads keep
        // capturing.
        get { lock (_captureLock) return _capturedMessages.ToArray(); }
    }

    public void CaptureMessage(string type, string data)
    {
        lock (_captureLock) _capturedMessages.Add((type, data));
    }

    public void ClearCapturedMessages()
    {
        lock (_captureLock) _capturedMessages.Clear();
    }

    /// <summary>
    /// Polls every 50 ms until an entry of the given type appears, matching case-insensitively, or
    /// the timeout passes. An entry captured before the call also counts, so clear the list first
    /// when only new messages matter. With the default 10000 ms this is about 200 checks, and
    /// because the delay ignores the token the last wait can overrun by up to 50 ms.
    /// </summary>
    public async Task<bool> WaitForIpcMessageAsync(string expectedType, int timeoutMs = 10000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        while (!cts.Token.IsCancellationRequested)
        {
            lock (_captureLock)
            {
                foreach (var msg in _capturedMessages)
                    if (string.Equals(msg.Type, expectedType, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            await Task.Delay(50).ConfigureAwait(false);
        }
        return false;
    }

    public async Task<bool> RunSkillScenarioAsync(string skillId,
        Dictionary<string, string> paramValues, int timeoutMs = 10000)
    {
        // Bounds only the skill execution; a cancellation from it lands in the first catch and is
        // recorded as a timeout.
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            Logger.Info($"[TestHarness] RunSkillScenario: skillId={skillId}", "RunSkillScenarioAsync");
            var plugin = new SkillsPlugin();
            // A fresh plugin and a context id of test_ plus eight hex digits keep runs apart.
            var ctxId = $"test_{Guid.NewGuid().ToString("N")[..8]}";
            plugin.SetContext(ctxId);

            var paramsJson = JsonSerializer.Serialize(paramValues);
            var result = await plugin.ExecuteSkillAsync(skillId, paramsJson, cts.Token).ConfigureAwait(false);

            // Recorded only after ExecuteSkillAsync returns, with its result placed in the data
            // string.
            CaptureMessage("skill_execute_done", $"{{\"skillId\":\"{skillId}\",\"result\":\"{result}\"}}");
            return true;
        }
        catch (OperationCanceledException)
        {
            Logger.Warning($"[TestHarness] RunSkillScenario timed out: skillId={skillId}", "RunSkillScenarioAsync");
            CaptureMessage("skill_execute_error", $"{{\"skillId\":\"{skillId}\",\"error\":\"timeout\"}}");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[TestHarness] RunSkillScenario failed: skillId={skillId} ex={ex.Message}",
                "RunSkillScenarioAsync");
            // Other failures carry the exception message under the same error type as a timeout.
            CaptureMessage("skill_execute_error", $"{{\"skillId\":\"{skillId}\",\"error\":\"{ex.Message}\"}}");
            return false;
        }
    }

    public async Task<bool> RunTutorialScenarioAsync(string input, int timeoutMs = 15000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            Logger.Info($"[TestHarness] RunTutorialScenario: input={input[..Math.Min(40, input.Length)]}",
                "RunTutorialScenarioAsync");
            var orchestrator = new Orchestration.AutoTutorialOrchestrator();

            await orchestrator.ExecuteAsync(input, null, cts.Token).ConfigureAwait(false);

            // Waits on this harness's captured list, so completion counts only if something called
            // CaptureMessage on this instance. The budget is split: with 15000 ms,
            // tutorial_complete gets 7500 ms, then agent_task_complete gets the other 7500 ms.
            var completed = await WaitForIpcMessageAsync("tutorial_complete", timeoutMs / 2);
            if (!completed)
                completed = await WaitForIpcMessageAsync("agent_task_complete", timeoutMs / 2);

            await orchestrator.DisposeAsync().ConfigureAwait(false);
            return completed;
        }
        catch (OperationCanceledException)
        {
            Logger.Warning("[TestHarness] RunTutorialScenario timed out", "RunTutorialScenarioAsync");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[TestHarness] RunTutorialScenario failed: {ex.Message}",
                "RunTutorialScenarioAsync");
            return false;
        }
    }

    public async Task<string> RunSimpleAssistantAsync(string input, int timeoutMs = 5000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            var pipeline = BuildTestPipeline(_fakeLlm);
            var client = pipeline.ChatClient;
            var messages = new List<ChatMessage>
            {
                new(ChatRole.System, "你是 BRINOTRO 桌面助手。测试模式。"),
                new(ChatRole.User, input),
            };
            var response = await client.GetResponseAsync(messages, null, cts.Token).ConfigureAwait(false);
            // A null Text becomes empty, which callers cannot tell apart from a timeout or
            // failure.
            var text = response.Text ?? string.Empty;

            // Data holds the input cut to its first 40 characters and the reply cut to its first
            // 100.
            CaptureMessage("agent_task_complete", $"{{\"input\":\"{input[..Math.Min(40, input.Length)]}\",\"response\":\"{text[..Math.Min(100, text.Length)]}\"}}");
            return text;
        }
        catch (OperationCanceledException)
        {
            Logger.Warning("[TestHarness] RunSimpleAssistantAsync timed out", "RunSimpleAssistantAsync");
            return string.Empty;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[TestHarness] RunSimpleAssistantAsync failed: {ex.Message}", "RunSimpleAssistantAsync");
            return string.Empty;
        }
    }

    public async Task<bool> SimulateHiLTimeoutAsync(string taskId = "hil_test_t07",
        int simulatedTimeoutSec = 1, int timeoutMs = 5000)
    {
        Logger.Info($"[TestHarness] T07 SimulateHiLTimeout: taskId={taskId} timeout={simulatedTimeoutSec}s",
            "SimulateHiLTimeoutAsync");
        using var outerCts = new CancellationTokenSource(timeoutMs);

        try
        {
            // The singleton is shared process-wide, so PendingConfirmCount also counts
            // confirmations that other work on the same bridge is waiting for.
            var bridge = BRINOTROBridge.Instance;

            // 等待超时后，检查返回 false（表示拒绝/超时）且注册表已自动清理
            var confirmed = await bridge.WaitForConfirmAsync(taskId, simulatedTimeoutSec, outerCts.Token).ConfigureAwait(false);

            // A true result means a confirmation arrived within the short timeout, which this
            // check treats as a failed run.
            if (confirmed)
            {
                Logger.Warning($"[TestHarness] T07: HiL 返回 true（未超时），测试设计有误 taskId={taskId}",
                    "SimulateHiLTimeoutAsync");
                return false;
            }

            // 验证注册表已清理: PendingConfirmCount 应为 0（因为 WaitForConfirmAsync 会在超时时自动清理）
            var pending = bridge.PendingConfirmCount;
            Logger.Info($"[TestHarness] T07: 超时后 PendingConfirmCount={pending} taskId={taskId}",
                "SimulateHiLTimeoutAsync");
            return pending == 0;
        }
        catch (OperationCanceledException)
        {
            Logger.Warning($"[TestHarness] T07: 外层超时（{timeoutMs}ms），HiL 测试未完成",
                "SimulateHiLTimeoutAsync");
            return false;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[TestHarness] T07: 异常 {ex.Message}", "SimulateHiLTimeoutAsync");
            return false;
        }
    }

    /// <summary>T07 N次重复，每次独立 taskId，验证多轮超时的稳定性</summary>
    public async Task<bool[]> SimulateHiLTimeoutMultipleAsync(int repeatCount = 3,
        int simulatedTimeoutSec = 1, int timeoutMs = 15000)
    {
        // A repeatCount of zero returns an empty array and never reaches the division.
        var results = new bool[repeatCount];
        for (int i = 0; i < repeatCount; i++)
        {
            // The round index plus a fresh Guid gives each round a taskId that no earlier round
            // used.
            var taskId = $"hil_test_t07_{i:D2}_{Guid.NewGuid():N}";
            // Rounds run one after another and split the outer budget evenly: the default 15000 ms
            // over 3 rounds gives 5000 ms each.
            results[i] = await SimulateHiLTimeoutAsync(taskId, simulatedTimeoutSec, timeoutMs / repeatCount).ConfigureAwait(false);
            Logger.Info($"[TestHarness] T07 Round {i + 1}/{repeatCount}: pass={results[i]}", "SimulateHiLTimeoutMultipleAsync");
        }
        return results;
    }

    public async ValueTask DisposeAsync()
    {
        // Repeat calls return at once; only the first clears the captured messages.
        if (_disposed) return;
        _disposed = true;
        lock (_captureLock) _capturedMessages.Clear();
        Logger.Info("[TestHarness] BridgeTestHarness disposed.", "DisposeAsync");
    }

    private bool _disposed;
}

public sealed class TestScenario
{
    public string Name { get; init; } = string.Empty;
    public string[] ExpectedIpcTypes { get; init; } = Array.Empty<string>();
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(10);
    public Func<BridgeTestHarness, Task<bool>>? RunAsync { get; init; }
    public string[] FakeResponses { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Expression-bodied, so each access builds a new TestScenario.
    /// </summary>
    public static TestScenario NotepadWrite => new()
    {
        Name = "Notepad Write",
        ExpectedIpcTypes = new[] { "skill_execute_start", "skill_execute_step", "skill_execute_done" },
        FakeResponses = new[] { "我将帮您打开记事本并输入内容。" },
        Timeout = TimeSpan.FromSeconds(15),
        RunAsync = async h => await h.RunSkillScenarioAsync("open_notepad_write",
            new Dictionary<string, string> { ["content"] = "BRINOTRO 测试写入内容" }, 15000),
    };

    /// <summary>
    /// Ignores the harness passed in and runs on its own harness built with
    /// FakeChatClient.SimulateConsensus, disposed in finally even when the run throws.
    /// </summary>
    public static TestScenario GroupChatConsensus => new()
    {
        Name = "Group Chat Consensus",
        ExpectedIpcTypes = new[] { "oc_group_dialog", "agent_task_complete" },
        FakeResponses = new[] { "我建议使用微服务架构。", "我同意，LGTM" },
        Timeout = TimeSpan.FromSeconds(20),
        RunAsync = async h =>
        {
            var fake = FakeChatClient.SimulateConsensus();
            var harness2 = new BridgeTestHarness(fake);
            try
            {
                var result = await harness2.RunSimpleAssistantAsync("请团队讨论最佳系统架构方案", 20000);
                // Any non-empty reply counts as a pass.
                return !string.IsNullOrEmpty(result);
            }
            finally { await harness2.DisposeAsync(); }
        },
    };

    public static TestScenario OmniSimpleTask => new()
    {
        Name = "Omni Simple Task",
        ExpectedIpcTypes = new[] { "agent_task_start", "agent_thinking_stream", "agent_task_complete" },
        FakeResponses = new[] { "好的，我来帮您完成这个任务。" },
        Timeout = TimeSpan.FromSeconds(10),
        RunAsync = async h =>
        {
            // Uses the passed harness's own fake client, so the reply depends on how that harness
            // was built.
            var result = await h.RunSimpleAssistantAsync("帮我列出桌面上的文件", 10000);
            return !string.IsNullOrEmpty(result);
        },
    };
}
