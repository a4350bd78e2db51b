using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Rpa;
using Microsoft.Extensions.AI;
using System.Linq;

namespace BRINOTRO.TrayTool.Bridge.Chat;

/// <summary>
/// 聊天回复辅助服务 —— 读取对话 → 理解语境 → 生成回复 → 注入输入框
/// 
/// 设计逻辑：
/// 1. 从 ChatDetector 获取当前聊天会话
/// 2. 构建带上下文的 LLM 提示词（整洁、紧凑、方便摘录）
/// 3. 生成 3 条不同风格的回复建议
/// 4. 通过 RPA 将选定回复注入输入框
/// </summary>
public sealed class ReplyAssistService
{
    private readonly IChatClient _chatClient;
    private readonly ChatWindowDetector _detector;
    private ReplyCard? _lastCard;
    private int _charDelayMs = 30;
    private int _maxTokens = 600;
    private double _temperature = 0.8;
    private readonly object _cardLock = new();

    public ReplyAssistService(IChatClient chatClient, ChatWindowDetector detector)
    {
        _chatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));
        _detector = detector ?? throw new ArgumentNullException(nameof(detector));
    }

    public void Configure(int charDelayMs = 30)
    {
        // Delays below 10 ms are raised to 10.
        _charDelayMs = Math.Max(10, charDelayMs);
        RpaLogger.Debug(RpaLogTag.Chat, $"ReplyAssist 配置: charDelay={_charDelayMs}ms");
    }

    // ──── 核心职责：生成回复建议 ────

    /// <summary>
    /// 基于当前聊天上下文生成回复建议（3 条不同风格）
    /// </summary>
    public async Task<ReplyCard> GenerateSuggestionsAsync(
        ChatContext? context = null,
        ReplyStyle style = ReplyStyle.Warm,
        CancellationToken ct = default)
    {
        // 优先用传入的 context，其次用当前检测到的会话
        if (context is null)
        {
            var session = _detector.CurrentSession;
            if (session is null || !session.IsValid)
            {
                RpaLogger.Debug(RpaLogTag.Chat, "GenerateSuggestions: 无活跃聊天会话");
                return EmptyCard(style);
            }

            context = new ChatContext(
                session.RecentMessages,
                session.ContactName,
                session.Platform,
                DetectMood(session.RecentMessages));
        }

        if (!BRINOTROKernelBootstrap.Instance.IsInitialized)
        {
            RpaLogger.Warn(RpaLogTag.Chat, "AI 管线未就绪，无法生成建议");
            return EmptyCard(style);
        }

        // Any exception here, including cancellation through ct, is logged and returned as an
        // empty card, so callers never see a throw.
        try
        {
            var prompt = BuildPrompt(context!, style);
            var sw = System.Diagnostics.Stopwatch.StartNew();

            var raw = (await _chatClient.GetTextAsync(prompt, ct)).Trim();

            sw.Stop();

            // BasedOnMessages is the full context count, even though the prompt only carries the
            // last 10 messages.
            var card = ParseSuggestions(raw, style, context!.RecentMessages.Count);

            RpaLogger.Info(RpaLogTag.Chat, $"回复建议生成成功: {card.Suggestions.Count} 条", durationMs: sw.ElapsedMilliseconds);

            // Only this path replaces the cached card. Early returns and failures leave the
            // previous card in place, but a reply that parses to nothing still replaces it.
            lock (_cardLock)
                _lastCard = card;

            AgentEventEmitter.Instance.Emit("reply_suggestion_ready", new
            {
                suggestions = card.Suggestions.Select(s => new { s.Text, s.StyleTag, s.Confidence }),
                style = style.ToString(),
                basedOn = card.BasedOnMessages,
                contact = context.ContactName,
                timestamp = card.GeneratedAt.ToString("O")
            });

            return card;
        }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.Chat, "回复建议生成失败", ex);
            return EmptyCard(style);
        }
    }

    /// <summary>
    /// 润色用户自定义的回复草稿
    /// </summary>
    public async Task<string> RefineSuggestionAsync(
        string draft,
        string refinementRequest,
        CancellationToken ct = default)
    {
        // The draft comes back unchanged when the pipeline is not ready, the draft is blank, the
        // model answers empty, or the call fails.
        if (!BRINOTROKernelBootstrap.Instance.IsInitialized || string.IsNullOrWhiteSpace(draft))
            return draft;

        try
        {
            var refined = (await _chatClient.GetTextAsync(
                $"请将以下回复草稿按照要求修改，只返回修改后的文字，不要任何解释：\n\n草稿：{draft}\n修改要求：{refinementRequest}", ct)).Trim();

            if (string.IsNullOrEmpty(refined)) refined = draft;

            // Only the first 30 characters go to the log.
            RpaLogger.Debug(RpaLogTag.Chat, $"回复润色完成: '{refined[..Math.Min(30, refined.Length)]}…'");
            return refined;
        }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.Chat, "回复润色失败", ex);
            return draft;
        }
    }

    /// <summary>
    /// 将回复文本注入到聊天输入框
    /// 
    /// 通过 CompositeRpaExecutor.TypeTextAsync 把文字键入输入框，不自动发送
    /// </summary>
    public async Task<bool> ApplySuggestionAsync(string text,
        ChatSession? session = null,
        CancellationToken ct = default)
    {
        session ??= _detector.CurrentSession;
        if (session is null || !session.IsValid)
        {
            RpaLogger.Warn(RpaLogTag.Chat, "ApplySuggestion: 无活跃会话");
            return false;
        }

        if (string.IsNullOrWhiteSpace(text))
            return false;

        try
        {
            // 确定输入框选择器
            RpaSelector inputSelector = session.InputBoxHandle is not null && session.InputBoxHandle != IntPtr.Zero
                ? new RpaSelector { AutomationId = "input_cached" }
                : new RpaSelector { ClassName = "Edit" };

            // The box is not cleared first and the wait is capped at 5 seconds. Nothing here presses send.
            var result = await CompositeRpaExecutor.Instance.TypeTextAsync(
                inputSelector, text, clearFirst: false,
                TimeSpan.FromSeconds(5), ct);

            if (result.Success)
            {
                RpaLogger.Info(RpaLogTag.Chat, $"回复已填入输入框: platform={session.Platform} contact={session.ContactName}");
                // The event carries at most the first 100 characters of the text.
                AgentEventEmitter.Instance.Emit("chat_draft_applied", new
                {
                    text = text[..Math.Min(100, text.Length)],
                    platform = session.Platform.ToString(),
                    contact = session.ContactName,
                    autoSend = false
                });
            }
            else
            {
                RpaLogger.Warn(RpaLogTag.Chat, $"回复注入失败: {result.ErrorMessage}");
            }

            return result.Success;
        }
        catch (Exception ex)
        {
            RpaLogger.Error(RpaLogTag.Chat, "ApplySuggestion 异常", ex);
            return false;
        }
    }

    public ReplyCard? GetLastCard()
    {
        lock (_cardLock) return _lastCard;
    }

    // ──── Prompt 构建（整洁、紧凑、方便人工摘录） ────

    private static string BuildPrompt(ChatContext context, ReplyStyle style)
    {
        // Gentle has its own description here but no entry in GetStyleTag, so its tags fall back
        // to the enum name. Unlisted styles get the generic description.
        var styleDesc = style switch
        {
            ReplyStyle.Warm => "温暖亲切，有温度，适合亲密朋友",
            ReplyStyle.Professional => "礼貌正式，清晰简洁，适合职场同事",
            ReplyStyle.Gentle => "温柔体贴，细心，适合亲近的人",
            ReplyStyle.Humorous => "轻松幽默，有梗，自然不刻意",
            ReplyStyle.Concise => "简洁直接，不废话，效率优先",
            _ => "自然真诚"
        };

        // Only the last 10 messages go in, in their original order, so the newest ends up last as
        // the prompt says.
        var recent = string.Join("\n", context.RecentMessages
            .TakeLast(10)
            .Select(m => $"  {m.Sender}：{m.Content}"));

        return $"""
你是一个聊天回复助手，请根据以下对话上下文生成 3 条不同角度的回复建议。

对话对象：{context.ContactName}
回复风格：{styleDesc}
当前情绪氛围：{context.DetectedMood}

最近对话（最新在下）：
{recent}

请生成 3 条回复，格式如下（严格按此格式，不要额外内容）：
建议1: [回复文字]
建议2: [回复文字]
建议3: [回复文字]
""";
    }

    /// <summary>
    /// Lines are checked against the prefixes in order, and only the first match counts, so one
    /// line gives at most one suggestion. Only an ASCII colon after a numbered prefix matches.
    /// Confidence drops by 0.05 for each accepted line: 0.85, 0.80, 0.75, and a fourth matching
    /// line would get 0.70.
    /// </summary>
    private static ReplyCard ParseSuggestions(string raw, ReplyStyle style, int basedOn)
    {
        var suggestions = new List<ReplySuggestion>();

        foreach (var line in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            foreach (var prefix in new[] { "建议1:", "建议2:", "建议3:", "1.", "2.", "3." })
            {
                if (trimmed.StartsWith(prefix, StringComparison.Ordinal))
                {
                    var text = trimmed[prefix.Length..].Trim();
                    if (string.IsNullOrEmpty(text)) break;
                    suggestions.Add(new ReplySuggestion(
                        text,
                        GetStyleTag(style, suggestions.Count),
                        Confidence: 0.85 - suggestions.Count * 0.05));
                    break;
                }
            }
        }

        // 回退：如果解析失败，把整段作为一条
        if (suggestions.Count == 0 && !string.IsNullOrWhiteSpace(raw))
        {
            // The fallback tags the whole reply with the style name at a fixed confidence of 0.7.
            suggestions.Add(new ReplySuggestion(raw, style.ToString(), 0.7));
        }

        return new ReplyCard(suggestions.AsReadOnly(), style, DateTime.UtcNow, basedOn);
    }

    /// <summary>
    /// Indexes 0 and 1 pick the first two tags, and every later index gets the third. Concise uses
    /// one tag for all.
    /// </summary>
    private static string GetStyleTag(ReplyStyle style, int index) => style switch
    {
        ReplyStyle.Warm => index switch { 0 => "温暖", 1 => "关心", _ => "亲切" },
        ReplyStyle.Professional => index switch { 0 => "正式", 1 => "礼貌", _ => "专业" },
        ReplyStyle.Humorous => index switch { 0 => "幽默", 1 => "轻松", _ => "有趣" },
        ReplyStyle.Concise => "简洁",
        _ => style.ToString()
    };

    /// <summary>
    /// Fewer than 3 messages always gives Unknown. Only the last 5 messages are scanned, and the
    /// first keyword group is checked before the second, so text matching both is Transactional.
    /// </summary>
    private static MoodTag DetectMood(IReadOnlyList<ChatMessage> msgs)
    {
        if (msgs.Count < 3) return MoodTag.Unknown;
        var last = string.Join(" ", msgs.TakeLast(5).Select(m => m.Content));
        if (last.Contains("急") || last.Contains("问题") || last.Contains("怎么"))
            return MoodTag.Transactional;
        if (last.Contains("开心") || last.Contains("哈哈") || last.Contains("棒"))
            return MoodTag.Casual;
        return MoodTag.Unknown;
    }

    /// <summary>
    /// No suggestions and BasedOnMessages 0. The same card is returned for no session, pipeline not
    /// ready and failure.
    /// </summary>
    private static ReplyCard EmptyCard(ReplyStyle style) =>
        new(Array.Empty<ReplySuggestion>(), style, DateTime.UtcNow, 0);
}
