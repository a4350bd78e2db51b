/*
 * Implements the speech engine contract without producing sound: synthesis completes at once with
 * a result that carries only the engine name, and streaming yields no frames, so callers can still
 * drive animation with no audio dependency.
 */
using System.Runtime.CompilerServices;

namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// 零输出 TTS 引擎 - 不产生任何音频，仅触发动画
///
/// 设计要点：
///   • SynthesizeAsync 立即返回空 Audio
///   • StreamAsync 立即结束
/// </summary>
public sealed class NoopTtsEngine : ITtsEngine
{
    public string Name { get; } = "noop";
    public string DisplayName { get; } = "禁用（仅动画）";
    public bool IsAvailable { get; } = true;   // 无外部依赖，永远可用
    public bool SupportsStreaming { get; } = false;
    public bool CanGeneratePhonemes { get; } = false;

    public Task<TtsSynthesisResult> SynthesizeAsync(string text, TtsSynthesisOptions opts, CancellationToken ct = default) =>
        Task.FromResult(new TtsSynthesisResult { EngineUsed = Name });

    public async IAsyncEnumerable<TtsAudioFrame> StreamAsync(string text, TtsSynthesisOptions opts,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The await only makes this an async iterator; the sequence ends on the first
        // MoveNextAsync without yielding any frame.
        await Task.CompletedTask;
        yield break;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public string GetStatus() => $"[{Name}] TTS 已禁用，仅触发动画";
}
