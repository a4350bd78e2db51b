namespace BRINOTRO.TrayTool.Voice;

/// <summary>Unified TTS engine interface.</summary>
public interface ITtsEngine : IDisposable
{
    /// <summary>Engine display name (e.g. "sapi", "piper", "kokoro", "cloud").</summary>
    string Name { get; }

    /// <summary>Return WAV bytes for the synthesized text.</summary>
    Task<byte[]> SynthesizeAsync(string text, TtsSynthesisOptions opts, CancellationToken ct = default);
}
