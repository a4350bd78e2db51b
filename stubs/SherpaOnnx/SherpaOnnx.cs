// Stand-in for the sherpa-onnx .NET binding (package org.k2fsa.sherpa.onnx, namespace SherpaOnnx), which is
// not served here. It holds only the members SherpaParaformerEngine and WakewordDetector call. Every call that
// would reach the native sherpa-onnx library fails with DllNotFoundException, as the binding does on a machine
// without that library, so the callers' own fallbacks (SAPI, Baidu, energy VAD) run.
namespace SherpaOnnx;

internal static class Native
{
    public const string Name = "sherpa-onnx-c-api";
    public static Exception Missing() => new DllNotFoundException($"Unable to load shared library '{Name}' or one of its dependencies.");
}

public struct FeatureConfig { public int SampleRate; public int FeatureDim; }

public struct OfflineParaformerModelConfig { public string Model; }

public struct OfflineModelConfig
{
    public OfflineParaformerModelConfig Paraformer;
    public string Tokens;
    public int NumThreads;
    public int Debug;
    public string Provider;
}

public struct OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig;
    public OfflineModelConfig ModelConfig;
    public string DecodingMethod;
}

public sealed class OfflineRecognizerResult { public string Text { get; } = string.Empty; }

public sealed class OfflineStream : IDisposable
{
    private OfflineStream() { }
    public OfflineRecognizerResult Result => throw Native.Missing();
    public void AcceptWaveform(int sampleRate, float[] samples) => throw Native.Missing();
    public void Dispose() { }
}

public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config) => throw Native.Missing();
    public OfflineStream CreateStream() => throw Native.Missing();
    public void Decode(OfflineStream stream) => throw Native.Missing();
    public void Dispose() { }
}

public struct OnlineTransducerModelConfig { public string Encoder; public string Decoder; public string Joiner; }

public struct OnlineModelConfig
{
    public OnlineTransducerModelConfig Transducer;
    public string Tokens;
    public int NumThreads;
    public string Provider;
    public int Debug;
}

public struct KeywordSpotterConfig
{
    public FeatureConfig FeatConfig;
    public OnlineModelConfig ModelConfig;
    public int MaxActivePaths;
    public int NumTrailingBlanks;
    public float KeywordsScore;
    public float KeywordsThreshold;
    public string KeywordsFile;
    public string KeywordsBuf;
    public int KeywordsBufSize;
}

public sealed class KeywordResult { public string Keyword { get; } = string.Empty; }

public sealed class OnlineStream : IDisposable
{
    private OnlineStream() { }
    public void AcceptWaveform(int sampleRate, float[] samples) => throw Native.Missing();
    public void Dispose() { }
}

public sealed class KeywordSpotter : IDisposable
{
    public KeywordSpotter(KeywordSpotterConfig config) => throw Native.Missing();
    public OnlineStream CreateStream() => throw Native.Missing();
    public bool IsReady(OnlineStream stream) => throw Native.Missing();
    public void Decode(OnlineStream stream) => throw Native.Missing();
    public KeywordResult GetResult(OnlineStream stream) => throw Native.Missing();
    public void Reset(OnlineStream stream) => throw Native.Missing();
    public void Dispose() { }
}
