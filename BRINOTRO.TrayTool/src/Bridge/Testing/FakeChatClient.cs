/*
 * Implements the Microsoft.Extensions.AI chat client entirely in memory. Each request is answered
 * with the next preset string, wrapping back to the first when the list runs out. The single-shot
 * and streaming calls share one counter, so mixing them advances a single common sequence.
 * Streaming sends the chosen text one character per update, with a short delay between updates.
 * Static factories build clients for common test scenarios, including a compact JSON list of
 * numbered steps.
 */
using Microsoft.Extensions.AI;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace BRINOTRO.TrayTool.Bridge.Testing;

/// <summary>
/// 可预设响应序列的假 IChatClient，用于端到端回归测试。
///
/// 设计目标：
/// 1. 零网络依赖 —— 不调用任何远程 LLM，纯内存模拟
/// 2. 响应可预设 —— 传入字符串数组，按顺序循环返回
/// 3. 支持流式 —— 按字符逐片输出，模拟 LLM 的增量返回体验
/// 4. 支持共识检测验证 —— 预设"同意"类文本
///
/// 使用方式：
///   var fake = new FakeChatClient("建议采用方案A", "我同意这个方案，LGTM");
/// </summary>
public sealed class FakeChatClient : Microsoft.Extensions.AI.IChatClient
{
    /// <summary>预设的响应数组（按创建顺序循环消费）</summary>
    private readonly string[] _responses;
    /// <summary>
    /// Starts at -1 so the first Interlocked.Increment yields index 0.
    /// </summary>
    private int _callIndex = -1;

    /// <summary>
    /// 构造假客户端
    /// </summary>
    /// <param name="responses">按顺序消费的响应文本数组（至少包含 1 条）</param>
    public FakeChatClient(params string[] responses)
    {
        // Rejects null or empty input, since an empty array would make the modulo in
        // PickNextResponse divide by zero.
        if (responses == null || responses.Length == 0)
            throw new ArgumentException("至少需要提供一条预设响应。", nameof(responses));
        _responses = responses;
    }

    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        var text = PickNextResponse();
        var msgs = new List<ChatMessage> { new(ChatRole.Assistant, text) };
        // The incoming messages and options are ignored, so the reply depends only on call order.
        var resp = new ChatResponse(msgs) { ModelId = "fake-llm-test" };
        return Task.FromResult(resp);
    }

    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var text = PickNextResponse();
        // Each update carries one UTF-16 char, and an empty preset string produces no updates at
        // all.
        foreach (var chunk in text)
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return new ChatResponseUpdate(ChatRole.Assistant, chunk.ToString());
            // The 5 ms delay also observes the token, so a cancellation during the pause throws.
            await Task.Delay(5, cancellationToken).ConfigureAwait(false);
        }
    }

    public object? GetService(Type serviceType, object? serviceKey = null)
    {
        // Returns itself only for an unkeyed request of a type it can be assigned to, such as
        // IChatClient, and otherwise returns null.
        if (serviceKey is not null || !serviceType.IsInstanceOfType(this))
            return null;
        return this;
    }

    public void Dispose()
    {
    }

    /// <summary>线程安全地按顺序循环取下一条响应</summary>
    private string PickNextResponse()
    {
        var idx = Interlocked.Increment(ref _callIndex);
        // With three responses, calls one to four get indexes 0, 1, 2, 0.
        return _responses[idx % _responses.Length];
    }

    // ---- 静态工厂：常用测试场景快捷方法 ----

    /// <summary>
    /// 创建总是返回相同响应的 Fake 客户端
    /// </summary>
    public static FakeChatClient AlwaysRespond(string response)
    {
        return new FakeChatClient(response);
    }

    /// <summary>
    /// 创建按顺序返回预设响应的 Fake 客户端
    /// </summary>
    public static FakeChatClient RespondInSequence(string[] responses)
    {
        return new FakeChatClient(responses);
    }

    /// <summary>
    /// 创建含 [DONE] 标记的完成响应客户端
    /// </summary>
    public static FakeChatClient RespondWithDone()
    {
        return new FakeChatClient("[DONE]");
    }

    /// <summary>
    /// 模拟产生共识的场景：总是返回表示"同意"的响应
    /// </summary>
    public static FakeChatClient SimulateConsensus()
    {
        return new FakeChatClient("我同意这个方案，LGTM");
    }

    /// <summary>
    /// 模拟执行步骤格式化输出的完整 JSON 列表（1 到 20 步）
    /// </summary>
    public static FakeChatClient SimulateSteps(int n)
    {
        // Clamps n into 1 to 20, so 0 becomes 1 and 25 becomes 20.
        if (n < 1) n = 1;
        if (n > 20) n = 20;

        var steps = new List<object>();
        for (int i = 1; i <= n; i++)
        {
            // For step 1 this gives agent-2 and SystemPlugin-RunCommand, for step 2 agent-3 and
            // FilePlugin-WriteFile, and step 3 gives agent-1.
            steps.Add(new
            {
                seq = i,
                step = $"执行步骤 {i}：调用工具完成子任务",
                assignedAgent = $"agent-{(i % 3) + 1}",
                toolUsed = i % 2 == 0 ? "FilePlugin-WriteFile" : "SystemPlugin-RunCommand"
            });
        }

        // The whole list becomes one unindented JSON array, which is the client's only preset
        // response.
        var json = System.Text.Json.JsonSerializer.Serialize(steps, new JsonSerializerOptions { WriteIndented = false });
        return new FakeChatClient(json);
    }
}
