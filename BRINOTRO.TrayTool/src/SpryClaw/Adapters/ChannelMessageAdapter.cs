/*
 * Answers builtin slash commands from card templates, session data and live service state, and
 * exposes static helpers for sending text through a chunk callback. ExecuteAsync maps the
 * lowercased command name to a response text and sends it with SendChunkedAsync. It then returns
 * Ok with that same text. Unrecognised names return Unhandled, so the registry moves on.
 * SendChunkedAsync sends short text as one final chunk and longer text as paragraph-packed pieces
 * from SplitByParagraph, marking only the last piece final. ForwardResultAsync turns Success,
 * Error and Aborted results into user-visible text.
 */
using BRINOTRO.TrayTool.SpryClaw.Intent;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;
using System;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Channel;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.Adapters;

/// <summary>
/// 内置命令适配器：处理系统内置的斜杠命令（/help、/status、/reset、/abort、/history）。
///
/// 这些命令不依赖 AI 模型，直接使用卡片模板和系统状态生成响应。
/// 响应文本会被分批调用 onChunk 回调发送（模拟流式）。
///
/// 此外还提供静态辅助方法供管线使用，用于将适配器结果格式化后发送。
/// </summary>
public sealed class ChannelMessageAdapter : ISpryCapabilityAdapter
{
    private const string Tag = "[ChannelAdapter]";

    /// <summary>单条回复最大长度（超出则分段发送）</summary>
    public const int MaxChunkLength = 4000;

    // ================================================================
    // ISpryCapabilityAdapter 实现
    // ================================================================

    public string Name => "ChannelMessageAdapter";

    /// <summary>
    /// Lower than AiCapabilityAdapter's 100, so the registry tries this adapter first.
    /// </summary>
    public int Priority => 5;

    public bool CanHandle(IntentResult intent)
        => intent.Category == IntentCategory.BuiltinCommand;

    public async Task<CapabilityResult> ExecuteAsync(
        CapabilityRequest request, StreamChunkCallback? onChunk, CancellationToken ct)
    {
        string sessionKey = request.Session.Key;
        // A null command name becomes "", which reaches the default case and returns Unhandled.
        // Matching ignores case, so "Help" selects the help case.
        string cmd = request.Intent.CommandOrSkillName?.ToLowerInvariant() ?? "";

        SpryLogger.Instance.Debug(Tag, $"内置命令处理: session={sessionKey} cmd={cmd}");

        string response;

        switch (cmd)
        {
            case "help":
                // The help card is always built with hasAiKey set to false.
                response = OcCardTemplates.HelpCard(hasAiKey: false);
                break;

            case "status":
                response = BuildStatusResponse();
                break;

            case "reset":
                // Clears the session's stored history, which also empties the context window that
                // the AI adapter builds its next request from.
                request.Session.ClearHistory();
                response = OcCardTemplates.ResetAck();
                SpryLogger.Instance.Info(Tag, $"会话历史已重置: session={sessionKey}");
                break;

            // Only an acknowledgement is produced here; no cancellation is triggered by this case.
            case "abort":
                // abort 由管线在更高层处理（传递中断信号），此适配器只返回确认
                response = "🛑 **已请求中止当前操作。**";
                break;

            case "history":
                response = BuildHistoryResponse(request);
                break;

            default:
                return CapabilityResult.Unhandled();
        }

        // 分段发送
        await SendChunkedAsync(onChunk, sessionKey, response, ct).ConfigureAwait(false);
        return CapabilityResult.Ok(response);
    }

    // ================================================================
    // 静态辅助方法（供管线使用）
    // ================================================================

    /// 将文本按 MaxChunkLength 分段，逐段通过 onChunk 发送。
    public static async Task SendChunkedAsync(
        StreamChunkCallback? onChunk, string sessionKey, string text, CancellationToken ct)
    {
        // With a null callback or empty text nothing is sent, but ExecuteAsync still returns the
        // response text in its result.
        if (onChunk is null || string.IsNullOrEmpty(text)) return;

        try
        {
            // Text of up to 4000 characters, including exactly 4000, goes out as a single final
            // chunk.
            if (text.Length <= MaxChunkLength)
            {
                await onChunk(sessionKey, text, true).ConfigureAwait(false);
            }
            else
            {
                var chunks = SplitByParagraph(text, MaxChunkLength);
                for (int i = 0; i < chunks.Count; i++)
                {
                    // Cancellation is checked only between pieces. The catch below swallows it, so
                    // the method returns normally with the remaining pieces unsent and no final
                    // chunk.
                    ct.ThrowIfCancellationRequested();
                    bool final = (i == chunks.Count - 1);
                    await onChunk(sessionKey, chunks[i], final).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // abort 时吞掉 cancel 异常
        }
    }

    /// 将 CapabilityResult 的内容合并发送（用于适配器返回的流式/批量结果）。
    public static async Task ForwardResultAsync(CapabilityResult result,
        StreamChunkCallback? onChunk, string sessionKey, CancellationToken ct)
    {
        // Without a callback there is nowhere to send, so every result type is ignored.
        if (onChunk is null) return;

        switch (result.Type)
        {
            case CapabilityResultType.Success:
                // Streaming successes already delivered their text through the callback, so only
                // non-streaming text is sent here.
                if (!result.IsStreaming && !string.IsNullOrEmpty(result.ResponseText))
                {
                    await SendChunkedAsync(onChunk, sessionKey,
                        result.ResponseText!, ct).ConfigureAwait(false);
                }
                break;

            // A null ErrorMessage is replaced by a generic message before being wrapped in an
            // error card.
            case CapabilityResultType.Error:
                // 错误结果也发送给用户
                string errorDetail = result.ErrorMessage ?? "发生未知错误，请稍后重试。";
                string errorCard = OcCardTemplates.ErrorCard("操作失败", errorDetail);
                await SendChunkedAsync(onChunk, sessionKey, errorCard, ct).ConfigureAwait(false);
                break;

            // NotHandled and any other type fall out of the switch and send nothing.
            case CapabilityResultType.Aborted:
                await SendChunkedAsync(onChunk, sessionKey, "🛑 **操作已中止。**", ct)
                    .ConfigureAwait(false);
                break;
        }
    }

    /// 从 OcRawMessage 提取纯文本内容。
    public static string ExtractText(OcRawMessage msg)
    {
        return msg.Content is string s ? s : string.Empty;
    }

    // ================================================================
    // 内部实现
    // ================================================================

    private static string BuildStatusResponse()
    {
        // Combines the orchestrator's status and last error, the number of session snapshots, and
        // the channel monitor's connection and dev-channel counts.
        var orchestrator = SpryClawXOrchestrator.Instance;
        var snapshots = SessionManager.Instance.GetAllSnapshots();
        var (connCount, devCount) = ChannelMonitor.Instance.GetCountSummary();

        return OcCardTemplates.StatusCard(
            status: orchestrator.Status.ToString(),
            sessionCount: snapshots.Count,
            channelCount: connCount,
            devChannelCount: devCount,
            error: orchestrator.LastError);
    }

    private static string BuildHistoryResponse(CapabilityRequest request)
    {
        var history = request.Session.GetHistory();
        if (history.Count == 0)
        {
            return "📭 **当前会话暂无历史记录。**";
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"📜 **会话历史摘要**（共 {history.Count} 条消息）");
        sb.AppendLine();

        // 只显示最近 10 条
        int start = Math.Max(0, history.Count - 10);
        for (int i = start; i < history.Count; i++)
        {
            var msg = history[i];
            string role = msg.Role switch
            {
                OcChatRole.User => "👤",
                OcChatRole.Assistant => "🤖",
                OcChatRole.System => "⚙\uFE0F",
                OcChatRole.Tool => "🔧",
                _ => "🔧"
            };

            // Non-string content appears as an empty line after the role icon. Text longer than 80
            // characters is cut to 80 characters plus an ellipsis.
            string text = ExtractText(msg);
            // 截断过长的消息
            if (text.Length > 80)
                text = text.Substring(0, 80) + "…";

            sb.AppendLine($"{role} {text}");
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// 按段落（空行）分割文本，使每段不超过 maxLen。
    private static System.Collections.Generic.IReadOnlyList<string> SplitByParagraph(
        string text, int maxLen)
    {
        var chunks = new System.Collections.Generic.List<string>();
        // Only the exact "\n\n" sequence counts as a paragraph break, and the pieces are rejoined
        // with the same separator.
        var paragraphs = text.Split(new[] { "\n\n" }, StringSplitOptions.None);
        var current = new System.Text.StringBuilder();

        foreach (string para in paragraphs)
        {
            // An oversized paragraph first flushes the pending buffer, then is cut into maxLen
            // slices. For example, a 9000-character paragraph with maxLen 4000 yields pieces of
            // 4000, 4000 and 1000.
            if (para.Length > maxLen)
            {
                // 单个段落超长时直接按字符截断
                if (current.Length > 0)
                {
                    chunks.Add(current.ToString().TrimEnd());
                    current.Clear();
                }

                for (int i = 0; i < para.Length; i += maxLen)
                {
                    chunks.Add(para.Substring(i, Math.Min(maxLen, para.Length - i)));
                }
            }
            else
            {
                // The +2 counts the "\n\n" re-inserted when joining. For example, 3000 buffered
                // plus a 999-character paragraph gives 3000 + 999 + 2 = 4001 > 4000, so the buffer
                // is flushed first. The length check on current avoids emitting an empty piece.
                if (current.Length + para.Length + 2 > maxLen && current.Length > 0)
                {
                    chunks.Add(current.ToString().TrimEnd());
                    current.Clear();
                }

                if (current.Length > 0) current.Append("\n\n");
                current.Append(para);
            }
        }

        // Emits the leftover buffer. TrimEnd strips trailing whitespace from each packed piece, so
        // the pieces together can be slightly shorter than the input.
        if (current.Length > 0)
            chunks.Add(current.ToString().TrimEnd());

        return chunks;
    }
}
