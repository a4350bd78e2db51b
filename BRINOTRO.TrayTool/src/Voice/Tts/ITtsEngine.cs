namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// 一次合成请求的选项（引擎无关）。
/// <para>各引擎自行解释这些参数；不支持的选项静默忽略。</para>
/// </summary>
public sealed record TtsSynthesisOptions
{
    /// <summary>
    /// 声線名称。各引擎含义不同：
    ///   Azure   → ShortName，如 "zh-CN-XiaoxiaoNeural"、"en-US-AriaNeural"
    ///   Windows → SAPI 语音名称（Speech.Synthesis.InstalledVoice.VoiceInfo.Name）
    /// </summary>
    public string VoiceName { get; init; } = "zh-CN-XiaoxiaoNeural";

    /// <summary>语速倍率（0.5 = 慢一倍，2.0 = 快一倍）。默认 1.0。</summary>
    public float Rate { get; init; } = 1.0f;

    /// <summary>音调倍率。默认 1.0。Azure 支持细腻调节，Windows 只有粗粒度。</summary>
    public float Pitch { get; init; } = 1.0f;

    /// <summary>音量（0.0 – 1.0）。默认 0.85（留 5dB 余量避免削顶）。</summary>
    public float Volume { get; init; } = 0.85f;

    /// <summary>
    /// 情感风格（Azure 专用）："general"（默认）、"cheerful"、"angry"、"sad"、"whispering" 等。
    /// Windows SAPI 不支持，静默忽略。
    /// </summary>
    public string EmotionStyle { get; init; } = "general";

    /// <summary>情感强度（0.01 – 2.0，Azure 专用）。</summary>
    public float StyleDegree { get; init; } = 1.0f;

    /// <summary>
    /// 请求的输出音频格式（Azure 格式字符串）。
    /// 建议使用 "audio-24khz-48kbitrate-mono-mp3"（平衡质量与体积）。
    /// </summary>
    public string OutputFormat { get; init; } = "audio-24khz-48kbitrate-mono-mp3";

    /// <summary>是否请求逐 viseme（视位）事件（Azure 专用）。</summary>
    public bool RequestPhonemes { get; init; } = true;

    /// <summary>语言（如 "zh-CN"、"en-US"）。部分引擎用于选择合成模型。</summary>
    public string Language { get; init; } = "zh-CN";
}

/// <summary>单个 viseme（视位）事件。</summary>
public sealed class TtsPhonemeEvent
{
    /// <summary>声韵母字符串（如 "sil"、"PP"、"FF"、"TH"、"DD"）。</summary>
    public string Phoneme  { get; init; } = string.Empty;

    /// <summary>相对音频开始的毫秒偏移。</summary>
    public int StartMs { get; init; }

    /// <summary>相对音频开始的毫秒偏移。</summary>
    public int EndMs   { get; init; }
}

/// <summary>批量合成结果。</summary>
public sealed class TtsSynthesisResult
{
    /// <summary>音频字节流。格式由 AudioFormat 指定（如 "mp3"、"wav"）。</summary>
    public byte[] Audio { get; init; } = Array.Empty<byte>();

    /// <summary>音频格式字符串（"mp3"、"wav"）。</summary>
    public string AudioFormat { get; init; } = "mp3";

    /// <summary>音频时长（ms）。</summary>
    public int DurationMs { get; init; }

    /// <summary>逐 viseme 事件（用于口型同步）。不支持时为空数组。</summary>
    public TtsPhonemeEvent[] Phonemes { get; init; } = Array.Empty<TtsPhonemeEvent>();

    /// <summary>引擎名称（"azure" | "windows" | "kokoro" | ...）。</summary>
    public string EngineUsed { get; init; } = string.Empty;

    /// <summary>首包延迟（ms）— 从请求到音频开始的时间。</summary>
    public long LatencyMs { get; init; }

    /// <summary>是否成功（有音频数据）。</summary>
    public bool IsSuccess => Audio.Length > 0;

    /// <summary>错误信息（IsSuccess == false 时有效）。</summary>
    public string ErrorMessage { get; init; } = string.Empty;

    /// <summary>
    /// IsSuccess depends only on Audio being empty, so a failure result must keep Audio empty;
    /// "error" marks that no engine produced the result.
    /// </summary>
    public static TtsSynthesisResult Failure(string reason) => new()
    {
        Audio        = Array.Empty<byte>(),
        ErrorMessage = reason,
        EngineUsed   = "error",
    };
}

/// <summary>
/// 流式合成的一帧音频（用于低延迟输出场景）。
/// </summary>
public sealed class TtsAudioFrame
{
    /// <summary>原始 PCM16 mono 字节（24kHz 或引擎原生采样率）。</summary>
    public byte[] PcmData    { get; init; } = Array.Empty<byte>();
    /// <summary>
    /// Defaults for engines that do not set their own rate; readers should use these fields rather
    /// than assume 24 kHz mono.
    /// </summary>
    public int    SampleRate { get; init; } = 24000;
    public int    Channels   { get; init; } = 1;

    /// <summary>此帧是否为最后一帧。</summary>
    public bool IsLast { get; init; }

    /// <summary>帧序号（调试用）。</summary>
    public int Seq { get; set; }
}

// ═══════════════════════════════════════════════════════════════════════════
// ITtsEngine — 接口定义
// ═══════════════════════════════════════════════════════════════════════════

/// <summary>
/// TTS 引擎抽象（策略模式）。
/// 实现此接口以将新的 TTS 后端接入 BRINOTRO 语音流水线：
/// <list type="bullet">
///   <item><description><see cref="AzureCogTtsEngine"/> — Azure Cognitive Speech（云端，音质最佳）</description></item>
///   <item><description><see cref="WindowsSapiTtsEngine"/> — Windows SAPI5（离线系统兜底）</description></item>
///   <item><description><see cref="ElevenLabsTtsEngine"/> — ElevenLabs（云端 AI 声线）</description></item>
/// </list>
/// </summary>
public interface ITtsEngine : IAsyncDisposable
{
    /// <summary>引擎名称（与 <c>TtsBackendAssignment.Tts</c> 匹配）。</summary>
    string Name { get; }

    /// <summary>UI 显示名。</summary>
    string DisplayName { get; }

    /// <summary>引擎是否已初始化且可用（网络/模型就绪）。</summary>
    bool IsAvailable { get; }

    /// <summary>是否支持流式（边合成边输出），而不是等完整结果。</summary>
    bool SupportsStreaming { get; }

    /// <summary>
    /// 引擎是否能生成 viseme/phoneme 事件（用于口型同步）。
    /// <c>false</c> 时 <see cref="TtsSynthesisResult.Phonemes"/> 始终为空数组。
    /// </summary>
    bool CanGeneratePhonemes { get; }

    // ── 批量合成（一次性返回完整结果）────────────────────────────────────

    /// <summary>
    /// 合成完整语音，返回音频字节流 + viseme 事件。
    /// 适用于短文本（&lt; 30 秒）。
    /// </summary>
    Task<TtsSynthesisResult> SynthesizeAsync(
        string text,
        TtsSynthesisOptions opts,
        CancellationToken ct = default);

    // ── 流式合成（边合成边 yield 音频帧）─────────────────────────────────

    /// <summary>
    /// 流式合成 — 逐帧 yield 音频数据（降低首包延迟）。
    /// </summary>
    IAsyncEnumerable<TtsAudioFrame> StreamAsync(
        string text,
        TtsSynthesisOptions opts,
        CancellationToken ct = default);

    // ── 初始化与状态（默认实现）──────────────────────────────────────────

    /// <summary>预热引擎。默认无操作。</summary>
    Task WarmupAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>引擎状态摘要。</summary>
    string GetStatus() => $"[{Name}] available={IsAvailable}";
}
