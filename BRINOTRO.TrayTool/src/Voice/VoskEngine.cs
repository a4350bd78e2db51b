/*
 * Placeholder ISttEngine with no recognition library behind it: it never becomes available,
 * reports no languages, returns empty text for batch recognition and throws for streaming.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// Vosk 引擎桩（不引入 Vosk 依赖）。
///
/// 本引擎的 IsAvailable 恒为 false，识别总是返回空文本，不支持流式识别。
/// </summary>
public sealed class VoskEngine : ISttEngine, IDisposable
{
    private bool _disposed;

    public string EngineName => "vosk";
    public bool IsAvailable { get; private set; }
    public string[] SupportedLanguages => Array.Empty<string>();

    public Task InitializeAsync(string language, string modelPath = "", CancellationToken ct = default)
    {
        // Both arguments are ignored; initialization can never make this engine available.
        IsAvailable = false;
        return Task.CompletedTask;
    }

    public Task<SttResult> RecognizeAsync(float[] pcmFloat32, int sampleRate, CancellationToken ct = default)
    {
        // The audio is ignored, and the same empty result comes back before initialization or
        // after Dispose.
        return Task.FromResult(new SttResult { Text = string.Empty, EngineName = EngineName });
    }

    public Task<SttResult> RecognizeStreamAsync(
        Func<CancellationToken, Task<float[]>> frameSource,
        Action<SttInterimResult> onInterim,
        CancellationToken ct = default)
        => throw new NotSupportedException(EngineName + " 当前桩实现不支持流式识别");

    public void Dispose()
    {
        if (_disposed) return;
        // Only flags change, since there is nothing native to release.
        _disposed = true;
        IsAvailable = false;
    }
}
