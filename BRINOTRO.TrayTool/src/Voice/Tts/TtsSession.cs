/*
 * Holds one speech request: its text, options and priority, plus a CancellationTokenSource that
 * the session manager links with its own timeout and lifetime tokens, and timing and engine fields
 * that the manager and publisher fill in while the request runs.
 */
namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// 单个 TTS 会话：文本、合成选项、优先级与独立的取消令牌。
/// </summary>
public sealed class TtsSession
{
    public string SessionId { get; init; } = string.Empty;

    public string? RefMsgId { get; init; }

    public string Text { get; init; } = string.Empty;

    public TtsSynthesisOptions Options { get; init; } = new TtsSynthesisOptions();

    /// <summary>优先级：0 = 打断当前会话，1 = 普通，2 = 后台（繁忙时丢弃）。</summary>
    public int Priority { get; init; } = 1;

    public bool Streaming { get; init; } = true;

    /// <summary>
    /// Each session owns its own source. Cancelling it ends the session whether it is still queued
    /// or is already being synthesized.
    /// </summary>
    internal CancellationTokenSource Cts { get; } = new CancellationTokenSource();

    public CancellationToken CancellationToken => Cts.Token;

    internal TtsSessionState State { get; set; }

    internal DateTimeOffset StartTime { get; } = DateTimeOffset.UtcNow;

    internal DateTimeOffset? FirstFrameAt { get; set; }

    internal string? EngineUsed { get; set; }

    /// <summary>自会话创建起经过的毫秒数。</summary>
    public long ElapsedMs => (long)(DateTimeOffset.UtcNow - StartTime).TotalMilliseconds;
}

/// <summary>队列项：会话及其完成通知。</summary>
internal sealed class TtsQueueItem
{
    public TtsSession Session { get; init; }

    public TaskCompletionSource<TtsSynthesisResult> Tcs { get; init; } = new TaskCompletionSource<TtsSynthesisResult>();
}
