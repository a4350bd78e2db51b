/*
 * Picks an orchestration mode (Simple, Handoff or Magentic) for a user request. A
 * keyword-and-length heuristic runs first, and its result is returned directly when confident
 * enough. Otherwise the chat client is asked to label the task with a prompt that requests JSON.
 * The JSON fields are pulled out with a regex under a five-second timeout linked to the caller's
 * token. If the call fails, times out or gives unparsable text, the heuristic result is used
 * instead.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Orchestration;

/// <summary>
/// OmniRoute 混合复杂度分类器。
/// 每次用户请求进入时，运行分类决定使用哪种编排模式。
///
/// 第4层路由：启发式快速判断（<15ms）
/// 低置信度时触发 LLM JSON 分类（5s超时，Cascade fallback）
/// </summary>
public sealed class OmniIntentClassifier
{
    // 超时自动 fallback 启发式
    private const int LlmClassifyTimeoutSec = 5;
    /// <summary>
    /// The heuristic only produces confidences of 0.90, 0.85, 0.80, 0.70 and 0.60, so just the 0.70
    /// and 0.60 cases reach the LLM.
    /// </summary>
    private const double LlmTriggerThreshold = 0.75;

    // ─── 关键词表 ────────────────────────────────────────────

    // Magentic 信号：多步骤规划、自动化、复杂流程
    private static readonly string[] _magenticKeywords =
    [
        "多步", "自动化", "流程", "规划", "系统性", "复杂",
        "全面", "从头到尾", "端到端", "批量处理", "一整套", "完整流程",
        "optimize", "automate", "workflow", "pipeline", "systematic", "comprehensive",
        "end-to-end", "from scratch"
    ];

    // Handoff 信号：顺序步骤、多操作流程
    private static readonly string[] _handoffKeywords =
    [
        "然后", "接着", "之后", "步骤", "第一步", "再", "先",
        "并且", "分析", "检查", "整理", "汇总", "比较", "总结",
        "then", "next", "after", "step", "analyze", "compare", "summarize"
    ];

    // LLM 分类器 Prompt
    /*  输出示例：
     *  {"complexity":"magentic","steps":8,"confidence":0.91}
     *  {"complexity":"handoff","steps":4,"confidence":0.78}
     *  {"complexity":"simple","steps":1,"confidence":0.95}
     */
    private static readonly string _classifyPrompt =
        "你是任务复杂度分析器。分析以下用户任务，返回JSON（不含代码块）：\n" +
        "{\"complexity\":\"simple/handoff/magentic\",\"steps\":数字,\"confidence\":0.0到1.0}\n" +
        "\n" +
        "分类标准：\n" +
        "- simple: 1-2步可完成的简单问题或单一操作\n" +
        "- handoff: 3-10步的顺序操作，每步目标明确\n" +
        "- magentic: 超过10步或需要动态规划的复杂任务\n" +
        "\n" +
        "只返回JSON，不要解释。\n" +
        "\n" +
        "任务：";

    /// <summary>
    /// Keys must appear in the order complexity, steps, confidence inside a single brace pair with
    /// no nested braces; groups 1–3 capture their raw values.
    /// </summary>
    private static readonly Regex _jsonRegex = new(
        @"\{[^{}]*""complexity""\s*:\s*""([^""]+)""[^{}]*""steps""\s*:\s*(\d+)[^{}]*""confidence""\s*:\s*([0-9.]+)[^{}]*\}",
        RegexOptions.Compiled | RegexOptions.Singleline);

    private readonly Microsoft.Extensions.AI.IChatClient _chatClient;

    public OmniIntentClassifier(Microsoft.Extensions.AI.IChatClient chatClient)
    {
        _chatClient = chatClient;
    }

    // ─── 公共入口 ────────────────────────────────────────────

    /// <summary>
    /// 分类用户任务的执行模式。
    /// 先用启发式快速判断，低置信度时触发 LLM 精确分类（5s超时 fallback）。
    /// </summary>
    public async Task<IntentClassification> ClassifyAsync(
        string input,
        CancellationToken ct = default)
    {
        // Blank input is treated as a certain one-step Simple task and never reaches the LLM.
        if (string.IsNullOrWhiteSpace(input))
            return new IntentClassification(TaskComplexity.Simple, 1, 1.0, "heuristic");

        // ① 启发式快速分类
        var heuristic = ClassifyHeuristic(input);
        Logger.Debug($"[IntentClassifier] 启发式  complexity={heuristic.Complexity}  conf={heuristic.Confidence:F2}  input='{input[..Math.Min(40, input.Length)]}'");

        // 高置信度直接返回
        if (heuristic.Confidence >= LlmTriggerThreshold)
            return heuristic;

        // ② 低置信度 → LLM JSON 分类
        Logger.Debug($"[IntentClassifier] 启发式置信度低（{heuristic.Confidence:F2}），触发 LLM 分类");
        // An OperationCanceledException while the caller's token is still uncancelled comes from
        // the internal timeout, so it falls back; a caller cancellation is rethrown by the next
        // catch.
        try
        {
            var llmResult = await ClassifyWithLlmAsync(input, ct);
            if (llmResult is not null)
            {
                Logger.Debug($"[IntentClassifier] LLM 分类  complexity={llmResult.Complexity}  steps={llmResult.EstimatedSteps}  conf={llmResult.Confidence:F2}");
                return llmResult;
            }

            Logger.Warning("[IntentClassifier] LLM 分类：JSON 解析失败，回退启发式");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Logger.Warning($"[IntentClassifier] LLM 分类超时（>{LlmClassifyTimeoutSec}s），回退启发式  input='{input[..Math.Min(40, input.Length)]}'");
        }
        catch (OperationCanceledException) { throw; } // 外部取消，向上传播
        catch (Exception ex)
        {
            Logger.Warning($"[IntentClassifier] LLM 分类异常，回退启发式: {ex.GetType().Name}: {ex.Message}");
        }

        return heuristic;
    }

    // ─── 启发式分类 ──────────────────────────────────────────

    private IntentClassification ClassifyHeuristic(string input)
    {
        var lower = input.ToLowerInvariant();
        // Text with no spaces or listed punctuation counts as one word, so an unpunctuated Chinese
        // sentence gives wordCount 1.
        var wordCount = lower.Split([' ', ',', '，', '。', '！', '？', '\n'],
                                     StringSplitOptions.RemoveEmptyEntries).Length;

        // Each keyword counts at most once however often it occurs; matching is ordinal against
        // the lowercased input.
        var magenticSignals = _magenticKeywords.Count(kw => lower.Contains(kw, StringComparison.Ordinal));
        var handoffSignals = _handoffKeywords.Count(kw => lower.Contains(kw, StringComparison.Ordinal));

        // 1. 多步骤关键词或长输入 → Magentic
        if (magenticSignals >= 1 || wordCount > 30)
        {
            // Example: 35 words and one Magentic keyword give 35/5 + 3 = 10 steps at 0.70
            // confidence, which still triggers the LLM; steps never exceed 20.
            var steps = Math.Min(wordCount / 5 + magenticSignals * 3, 20);
            double conf = magenticSignals >= 2 ? 0.90 : 0.70;
            return new IntentClassification(TaskComplexity.Magentic, steps, conf, "heuristic");
        }
        // 2. 短输入、无顺序关键词 → Simple
        if (wordCount <= 6 && handoffSignals == 0)
            return new IntentClassification(TaskComplexity.Simple, 1, 0.85, "heuristic");
        // 3. 其余 → Handoff
        var estimatedSteps = Math.Clamp(handoffSignals + (wordCount / 8), 3, 10);
        // Example: two Handoff keywords in 10 words give Clamp(2 + 1, 3, 10) = 3 steps at 0.80,
        // which is returned without the LLM.
        double conf2 = handoffSignals >= 2 ? 0.80 : 0.60;
        return new IntentClassification(TaskComplexity.Handoff, estimatedSteps, conf2, "heuristic");
    }

    // ─── LLM 分类 ────────────────────────────────────────────

    private async Task<IntentClassification?> ClassifyWithLlmAsync(string input, CancellationToken ct)
    {
        // The linked source cancels on either the caller's token or the timeout, and `using`
        // disposes it when the method exits.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(LlmClassifyTimeoutSec));

        var response = await _chatClient.GetResponseAsync(
            [new Microsoft.Extensions.AI.ChatMessage(
                Microsoft.Extensions.AI.ChatRole.User,
                _classifyPrompt + input.Trim())],
            cancellationToken: timeoutCts.Token);

        // A null reply becomes an empty string, which fails the regex and yields null, so the
        // caller falls back.
        var raw = response.Text ?? string.Empty;
        Logger.Debug($"[IntentClassifier] LLM raw: '{(raw.Length > 100 ? raw[..100] + "…" : raw)}'");

        var match = _jsonRegex.Match(raw);
        if (!match.Success) return null;

        var complexityStr = match.Groups[1].Value.ToLowerInvariant();
        // Steps are clamped to 1–20; digits too large for int fail TryParse and become 3.
        var steps = int.TryParse(match.Groups[2].Value, out var s) ? Math.Clamp(s, 1, 20) : 3;
        // Invariant culture keeps '.' as the decimal separator; a malformed value such as "0.9.1"
        // becomes 0.70, and anything else is clamped to 0–1.
        var confidence = double.TryParse(
            match.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var conf)
            ? Math.Clamp(conf, 0.0, 1.0) : 0.70;

        // Any label other than "simple" or "magentic", including the echoed
        // "simple/handoff/magentic" template, maps to Handoff.
        var complexity = complexityStr switch
        {
            "simple" => TaskComplexity.Simple,
            "magentic" => TaskComplexity.Magentic,
            _ => TaskComplexity.Handoff
        };

        return new IntentClassification(complexity, steps, confidence, "llm");
    }
}
