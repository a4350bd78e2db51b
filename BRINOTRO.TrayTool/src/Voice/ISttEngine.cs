namespace BRINOTRO.TrayTool.Voice;

/// <summary>Unified STT (Speech-to-Text) engine interface. Sherpa ONNX is the primary implementation.</summary>
public interface ISttEngine : IDisposable
{
    /// <summary>Engine display name.</summary>
    string EngineName { get; }

    /// <summary>Whether the engine instance is created and model is loaded.</summary>
    bool IsAvailable { get; }

    /// <summary>Supported language list (BCP-47 format, e.g. "zh-CN", "en-US").</summary>
    string[] SupportedLanguages { get; }

    /// <summary>Initialize the engine and load the model.</summary>
    /// <param name="language">BCP-47 language code</param>
    Task InitializeAsync(string language, string modelPath = "", CancellationToken ct = default);

    /// <summary>
    /// Recognize PCM samples in one shot.
    /// Only available after InitializeAsync is complete.
    /// </summary>
    Task<SttResult> RecognizeAsync(float[] pcmFloat32, int sampleRate, CancellationToken ct = default);

    /// <summary>
    /// Streaming recognition: continuously pull PCM frames until ct is cancelled.
    /// Return interim results via onInterim, final result via return value.
    /// </summary>
    Task<SttResult> RecognizeStreamAsync(
        Func<CancellationToken, Task<float[]>> frameSource,
        Action<SttInterimResult> onInterim,
        CancellationToken ct = default);
}
