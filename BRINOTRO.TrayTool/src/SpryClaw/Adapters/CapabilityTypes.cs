using BRINOTRO.TrayTool.SpryClaw.Intent;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;

namespace BRINOTRO.TrayTool.SpryClaw.Adapters;

/// <summary>
/// NotHandled is the zero value, so a result whose Type was never set reads as NotHandled.
/// </summary>
public enum CapabilityResultType { NotHandled, Success, Error, Aborted }

/// <summary>What an adapter did with a request.</summary>
public sealed class CapabilityResult
{
    public CapabilityResultType Type { get; init; }
    /// <summary>True when the reply already went out chunk by chunk.</summary>
    public bool IsStreaming { get; init; }
    public string? ResponseText { get; init; }
    public string? ErrorMessage { get; init; }
    /// <summary>Detail for the log only, never shown to the user.</summary>
    public string? InternalDetail { get; init; }

    public static CapabilityResult Ok(string text) => new() { Type = CapabilityResultType.Success, ResponseText = text };
    /// <summary>
    /// Streaming results carry no ResponseText, because the text already went out through the chunk
    /// callback.
    /// </summary>
    public static CapabilityResult Streaming() => new() { Type = CapabilityResultType.Success, IsStreaming = true };
    public static CapabilityResult Err(string message, string? internalDetail = null)
        => new() { Type = CapabilityResultType.Error, ErrorMessage = message, InternalDetail = internalDetail };
    public static CapabilityResult Unhandled() => new() { Type = CapabilityResultType.NotHandled };
    public static CapabilityResult Abort() => new() { Type = CapabilityResultType.Aborted };
}

/// <summary>Speech output the voice adapter calls (implemented over VcTtsService by the voice part).</summary>
public interface ITtsServiceProxy
{
    string EngineName { get; }
    Task SpeakAsync(string text, string emotion, string? voice, CancellationToken ct);
}

/// <summary>Markdown reply cards sent back to a channel.</summary>
public static class OcCardTemplates
{
    /// <summary>
    /// hasAiKey only changes the closing line.
    /// </summary>
    public static string HelpCard(bool hasAiKey) =>
        "**SpryClawX 帮助**\n\n" +
        "- `/help` 显示帮助\n- `/status` 系统状态\n- `/reset` 清空会话\n- `/abort` 中止生成\n" +
        "- `/sessions` 活跃会话\n- `/history` 会话历史\n- `/skill <名称>` 执行技能\n- `/tts <文本>` 语音播报\n- `/web <URL>` 网页操作\n\n" +
        (hasAiKey ? "直接发送文本即可与 AI 对话。" : "AI 对话需先在设置中配置模型。");

    /// <summary>
    /// devChannelCount is shown as the connected count. The error line is left out when the error
    /// is null or empty.
    /// </summary>
    public static string StatusCard(string status, int sessionCount, int channelCount, int devChannelCount, string? error) =>
        $"**SpryClawX 状态**\n\n- 内核：`{status}`\n- 会话：{sessionCount}\n- 频道账户：{channelCount}（已连接 {devChannelCount}）" +
        (string.IsNullOrEmpty(error) ? "" : $"\n- 最近错误：{error}");

    public static string ResetAck() => "✅ 当前会话历史已清空。";

    /// <summary>
    /// The code follows the title as inline code and the hint ends the card as a quote. Each is
    /// omitted when null.
    /// </summary>
    public static string ErrorCard(string title, string detail, string? hint = null, string? code = null) =>
        $"⚠️ **{title}**{(code is null ? "" : $" `{code}`")}\n\n{detail}" + (hint is null ? "" : $"\n\n> {hint}");

    public static string BusyCard(string what) => $"⏳ {what}，请稍后重试。";

    /// <summary>
    /// A null engine is shown as "tts".
    /// </summary>
    public static string TtsAck(string text, bool success, string? engine) =>
        success ? $"🔊 正在播报（{engine ?? "tts"}）：{text}" : $"🔇 播报失败：{text}";

    /// <summary>
    /// OCR text is appended only when non-null. On failure a null errorMsg leaves an empty body.
    /// </summary>
    public static string WebCaptureCard(string url, bool success, string? ocrText = null, string? errorMsg = null) =>
        success ? $"📸 已截图：{url}" + (ocrText is null ? "" : $"\n\n{ocrText}") : $"⚠️ 截图失败：{url}\n\n{errorMsg}";
}

/// <summary>Desktop automation requests from a channel: asks the tray user to confirm before acting.</summary>
public sealed class RpaCapabilityAdapter : ISpryCapabilityAdapter
{
    public string Name => "Rpa";
    public int Priority => 40;
    public bool CanHandle(IntentResult intent) => intent.Category == IntentCategory.Rpa;

    public Task<CapabilityResult> ExecuteAsync(CapabilityRequest request, StreamChunkCallback? onChunk, CancellationToken ct)
    {
        // UserText must be non-null. Whitespace-only input counts as empty.
        var action = request.UserText.Trim();
        if (action.Length == 0) return Task.FromResult(CapabilityResult.Err("请提供要执行的操作，格式：`/rpa <操作>`"));
        // This only publishes a confirmation request and returns Ok without waiting for the user.
        // The 60 here must match the seconds stated in the reply.
        EventBus.Instance.Publish(new RpaConfirmRequestedEvent(request.Session.Key, "RPA", action, 60));
        return Task.FromResult(CapabilityResult.Ok($"🖱️ 已请求本机确认 RPA 操作：{action}（60 秒内有效）"));
    }
}
