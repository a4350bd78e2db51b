/*
 * Handles chat, unknown, help and status intents by sending the session's recent history plus the
 * user's text to the kernel pipeline's chat client. ExecuteAsync admits each call through a
 * semaphore sized from config. GenerateAsync then builds the message list and streams the reply
 * through the chunk callback when one is given, or collects it into a single text otherwise. Both
 * paths read the model's streaming response and append the assembled reply to the session as an
 * assistant message. On failure they report the router's chat endpoint slot and return an error
 * result, while cancellation becomes an Abort result.
 */
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Intent;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;
using Microsoft.Extensions.AI;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using EP = BRINOTRO.TrayTool.Gateway.EndpointInfo;
using R = BRINOTRO.TrayTool.Gateway.UnifiedAiRouter;

namespace BRINOTRO.TrayTool.SpryClaw.Adapters;

/// <summary>
/// 默认能力适配器：接管普通聊天意图（Chat）、帮助查询（HelpQuery）及状态查询（StatusQuery），
/// 将请求转发到 AI 管线完成生成。
///
/// 支持上下文记忆（MaxContextTurns）、最大并发控制（AiMaxConcurrency），
/// 生成过程中检查 CancellationToken，以支持 /abort 中断。
/// </summary>
public sealed class AiCapabilityAdapter : ISpryCapabilityAdapter
{
    // ---- 常量 & 字段 ----

    private readonly SemaphoreSlim _concurrencySem;
    /// <summary>
    /// Semaphore capacity. Config values below 1 are raised to 1, so AiMaxConcurrency=0 still
    /// allows one generation at a time.
    /// </summary>
    private readonly int _maxConcurrency;
    /// <summary>
    /// Turn count passed to session.GetContextWindow, also floored at 1.
    /// </summary>
    private readonly int _contextTurns;
    /// <summary>
    /// Set only from DefaultSystemPrompt in the constructor; it becomes the first message of every
    /// history.
    /// </summary>
    private readonly string _systemPrompt;

    private const string Tag = "[AiAdapter]";

    private const string DefaultSystemPrompt =
        "你是 BRINOTRO（brirolix），一个友善、智能的虚拟助手。" +
        "你通过多种即时通讯频道为用户提供帮助和对话服务。" +
        "请保持回答简洁、准确，善用 Markdown 格式提高可读性。" +
        "如遇无法处理的请求，请礼貌告知用户。";

    // ---- 构造函数 ----

    public AiCapabilityAdapter(SpryClawXConfig cfg)
    {
        _maxConcurrency = Math.Max(1, cfg.AiMaxConcurrency);
        _contextTurns = Math.Max(1, cfg.MaxContextTurns);
        // Initial and maximum count are equal, so every permit starts free, and a Release without
        // a matching wait would exceed maxCount and throw.
        _concurrencySem = new SemaphoreSlim(initialCount: _maxConcurrency, maxCount: _maxConcurrency);
        _systemPrompt = DefaultSystemPrompt;

        SpryLogger.Instance.Info(Tag,
            $"AI 适配器已创建。MaxConcurrency={_maxConcurrency} ContextTurns={_contextTurns}");
    }

    // ---- ISpryCapabilityAdapter 实现 ----

    public string Name => "AiCapabilityAdapter";

    /// 处理以下意图类别：
    /// - Chat（普通聊天）
    /// - Unknown（未知意图，兜底）
    /// - HelpQuery（帮助查询）
    /// - StatusQuery（状态查询）
    public bool CanHandle(SpryClaw.Intent.IntentResult intent) =>
        intent.Category is
            IntentCategory.Chat or
            IntentCategory.Unknown or
            IntentCategory.HelpQuery or
            IntentCategory.StatusQuery;

    /// 优先级 100
    public int Priority => 100;

    /// <summary>
    /// Waits up to 3 seconds for a permit; on timeout it returns an Err result without calling the
    /// model. If ct is cancelled during the wait, WaitAsync throws OperationCanceledException out
    /// of this method, which the registry turns into an Abort result.
    /// </summary>
    public async Task<CapabilityResult> ExecuteAsync(
        CapabilityRequest request,
        StreamChunkCallback? onChunk,
        CancellationToken ct)
    {
        // --- 并发控制 ---
        if (!await _concurrencySem.WaitAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false))
        {
            SpryLogger.Instance.Warn(Tag,
                $"AI 并发达上限（{_maxConcurrency}），拒绝新请求。session={request.Session.Key}");

            return CapabilityResult.Err("AI 助手当前较忙，请稍后再试。",
                "并发信号量超时");
        }

        // This block is reached only after a permit was acquired, because the timeout path returns
        // earlier, so the finally releases exactly one permit per successful wait.
        try
        {
            return await GenerateAsync(request, onChunk, ct).ConfigureAwait(false);
        }
        finally
        {
            _concurrencySem.Release();
        }
    }

    // ---- 内部实现 ----

    private async Task<CapabilityResult> GenerateAsync(
        CapabilityRequest request, StreamChunkCallback? onChunk, CancellationToken ct)
    {
        SprySession session = request.Session;

        // 构建带上下文的消息历史
        // 将用户的当前消息作为最后一条 user 消息的 Text
        List<ChatMessage> chatHistory = BuildChatHistory(session, request.UserText);

        SpryLogger.Instance.Debug(Tag,
            $"AI 生成开始: session={session.Key} historyLen={chatHistory.Count}");

        // 获取 AI 服务
        IChatClient? aiService = BRINOTROKernelBootstrap.Instance.Pipeline?.ChatClient;
        // The null-conditional access means a missing pipeline and a pipeline without a client
        // both end here with an Err result rather than an exception.
        if (aiService is null)
        {
            SpryLogger.Instance.Warn(Tag, $"管线未就绪，无法执行 AI 生成: session={session.Key}");
            return CapabilityResult.Err("AI 服务当前不可用，请稍后重试。", "管线未初始化");
        }

        // ---- 流式生成 ----
        if (onChunk is not null)
        {
            // A non-null callback selects streaming. The reply text reaches the user only through
            // onChunk, and the returned Streaming result carries no text.
            return await StreamGenerateAsync(
                session, chatHistory, aiService, onChunk, ct).ConfigureAwait(false);
        }

        // ---- 批量生成 ----
        return await BatchGenerateAsync(
            session, chatHistory, aiService, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards each non-empty update as it arrives with isFinal=false, then sends one empty chunk
    /// with isFinal=true to close the stream.
    /// </summary>
    private async Task<CapabilityResult> StreamGenerateAsync(
        SprySession session,
        List<ChatMessage> chatHistory,
        IChatClient aiService,
        StreamChunkCallback onChunk,
        CancellationToken ct)
    {
        StringBuilder fullText = new StringBuilder();
        int chunkCount = 0;

        try
        {
            await foreach (ChatResponseUpdate? chunk in
                           aiService.GetStreamingResponseAsync(chatHistory, null, ct).ConfigureAwait(false))
            {
                // Checked between updates, so an abort stops forwarding even while the client is
                // still yielding updates.
                if (ct.IsCancellationRequested)
                    ct.ThrowIfCancellationRequested();

                string? text = chunk.Text;
                // Updates without text are neither counted nor forwarded, so chunkCount reflects
                // only text the callback actually received.
                if (string.IsNullOrEmpty(text)) continue;

                fullText.Append(text);
                chunkCount++;

                // The assistant message is appended to the session only after the whole stream
                // succeeds, so an aborted or failed reply leaves no assistant entry in the
                // history.
                await onChunk(session.Key, text, false).ConfigureAwait(false);
            }

            // 流结束: 追加一个空的完成标记
            await onChunk(session.Key, string.Empty, true).ConfigureAwait(false);

            SpryLogger.Instance.Debug(Tag,
                $"AI 流式生成完成: session={session.Key} chunks={chunkCount} totalLen={fullText.Length}");

            // 追加完整回复历史
            session.AppendMessage(new OcRawMessage
            {
                Role = OcChatRole.Assistant,
                Content = fullText.ToString(),
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Id = Guid.NewGuid().ToString("N"),
            });

            return CapabilityResult.Streaming();
        }
        catch (OperationCanceledException)
        {
            // 确保最后一块标记为完成
            if (chunkCount > 0)
            {
                // The closing marker is sent only when at least one chunk went out, so a listener
                // that received nothing is not sent a lone empty final chunk.
                await onChunk(session.Key, string.Empty, true).ConfigureAwait(false);
            }

            SpryLogger.Instance.Info(Tag, $"AI 生成被中止: session={session.Key}");
            return CapabilityResult.Abort();
        }
        catch (Exception ex)
        {
            // Looks up the router's current chat endpoint and, when it has a slot id, reports this
            // failure to the router with the exception message.
            EP ep0 = R.Instance.GetEndpointForChat();
            if (!string.IsNullOrEmpty(ep0.SlotId))
            {
                R.Instance.NotifyCallFailure(ep0.SlotId, ex.Message, 0);
            }
            SpryLogger.Instance.Error(Tag,
                $"AI 流式生成失败: session={session.Key}", ex);

            // 确保流被正确终止
            if (chunkCount > 0)
            {
                // Closes a partially delivered stream so the receiver is not left waiting for a
                // final chunk.
                await onChunk(session.Key, string.Empty, true).ConfigureAwait(false);
            }

            return CapabilityResult.Err("AI 生成失败，请稍后重试。", ex.Message);
        }
    }

    /// <summary>
    /// Reads the same streaming API without a callback and joins the text. No per-update
    /// cancellation check is made here, so aborting relies on the client observing ct.
    /// </summary>
    private async Task<CapabilityResult> BatchGenerateAsync(
        SprySession session,
        List<ChatMessage> chatHistory,
        IChatClient aiService,
        CancellationToken ct)
    {
        try
        {
            // 使用流式 API 但不回调，然后合并
            StringBuilder sb = new StringBuilder();

            await foreach (ChatResponseUpdate? chunk in
                           aiService.GetStreamingResponseAsync(chatHistory, null, ct).ConfigureAwait(false))
            {
                string? text = chunk.Text;
                if (!string.IsNullOrEmpty(text))
                    sb.Append(text);
            }

            // When the model yields no text, this is an empty string; an empty assistant message
            // is still appended and Ok is returned.
            string result = sb.ToString();

            // 追加助手回复
            session.AppendMessage(new OcRawMessage
            {
                Role = OcChatRole.Assistant,
                Content = result,
                Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Id = Guid.NewGuid().ToString("N"),
            });

            return CapabilityResult.Ok(result);
        }
        catch (OperationCanceledException)
        {
            // Cancellation here returns Abort without logging and without reporting the endpoint.
            return CapabilityResult.Abort();
        }
        catch (Exception ex)
        {
            EP ep1 = R.Instance.GetEndpointForChat();
            if (!string.IsNullOrEmpty(ep1.SlotId))
            {
                R.Instance.NotifyCallFailure(ep1.SlotId, ex.Message, 0);
            }
            SpryLogger.Instance.Error(Tag,
                $"AI 批量生成失败: session={session.Key}", ex);

            return CapabilityResult.Err("AI 生成失败，请稍后重试。", ex.Message);
        }
    }

    // ---- 辅助方法 ----

    /// 构建发送给 AI 服务的消息历史。
    /// 系统提示 + 当前会话上下文窗口中的历史消息 + 当前用户消息
    private List<ChatMessage> BuildChatHistory(
        SprySession session, string currentUserText)
    {
        // Order of the result: system prompt, then context-window messages in session order, then
        // the current user text unless it is already last.
        List<ChatMessage> history = new();

        // 系统提示
        history.Add(new ChatMessage(ChatRole.System, _systemPrompt));

        // 上下文历史
        IReadOnlyList<OcRawMessage> windowMessages = session.GetContextWindow(_contextTurns);
        foreach (OcRawMessage msg in windowMessages)
        {
            // Content that is not a string yields empty text and the message is skipped. Roles
            // outside the four cases below are dropped as well.
            string text = ExtractText(msg);
            if (string.IsNullOrWhiteSpace(text)) continue;

            switch (msg.Role)
            {
                case OcChatRole.User:
                    history.Add(new ChatMessage(ChatRole.User, text));
                    break;
                case OcChatRole.Assistant:
                    history.Add(new ChatMessage(ChatRole.Assistant, text));
                    break;
                case OcChatRole.System:
                    history.Add(new ChatMessage(ChatRole.System, text));
                    break;
                // Tool entries are sent as system messages with a bracketed prefix ahead of their
                // text.
                case OcChatRole.Tool:
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        history.Add(new ChatMessage(ChatRole.System, "[工具调用结果] " + text));
                    }
                    break;
            }
        }

        // 追加当前用户消息（确保放在最后）
        bool hasCurrentMsg = windowMessages.Count > 0;
        // Avoids duplicating the user turn when the session already stores it as its last entry.
        // For example, a window ending with User "hi" and currentUserText "hi" leaves that single
        // user message last. A window ending with an Assistant reply gets "hi" appended. The
        // comparison is exact string equality.
        if (hasCurrentMsg)
        {
            OcRawMessage last = windowMessages[windowMessages.Count - 1];
            if (last.Role == OcChatRole.User && ExtractText(last) == currentUserText)
            {
                // 已经在历史的末尾了，不需要再追加
            }
            else
            {
                history.Add(new ChatMessage(ChatRole.User, currentUserText));
            }
        }
        else
        {
            history.Add(new ChatMessage(ChatRole.User, currentUserText));
        }

        return history;
    }

    /// <summary>
    /// Non-string Content yields an empty string, which BuildChatHistory treats as a message to
    /// skip.
    /// </summary>
    private static string ExtractText(OcRawMessage msg)
    {
        return msg.Content is string s ? s : string.Empty;
    }
}
