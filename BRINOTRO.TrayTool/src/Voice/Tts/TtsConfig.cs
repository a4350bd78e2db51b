/*
 * Defines every persisted text-to-speech setting as a JSON-serializable object whose property
 * initializers act as defaults for keys missing from the file. TtsConfigStore reads and writes it,
 * and TtsEngineSelector builds its engine chain from PrimaryEngine and FallbackChain and passes
 * the whole object on when creating each engine. GetEmotionProfile resolves an emotion name
 * against EmotionProfiles. The two static factories give each new instance its own default
 * collections.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// TTS 功能完整配置类
/// 序列化到 Constants.AppDataDir/tts_config.json
/// </summary>
public sealed class TtsConfig
{
    /// <summary>
    /// Each JsonPropertyName fixes the camelCase key written to the file. When a key is absent
    /// during deserialization, the property keeps the initializer shown, so a file missing newer
    /// keys still loads with defaults.
    /// </summary>
    [JsonPropertyName("baiduTtsSpeaker")] public int BaiduTtsSpeaker { get; set; } = 0;

    // ===== 全局开关 =====
    [JsonPropertyName("enableTts")] public bool EnableTts { get; set; } = true;

    // ===== 质量档位 =====
    [JsonPropertyName("qualityPreset")] public string QualityPreset { get; set; } = "auto";

    // ===== 引擎选择 =====
    [JsonPropertyName("primaryEngine")] public string PrimaryEngine { get; set; } = "auto";
    /// <summary>
    /// The selector splits this on commas, trims entries, drops empty ones and removes duplicates.
    /// It puts PrimaryEngine in front only when it is not "auto" and not already listed, so primary
    /// "openai" with this default gives openai, edge, sapi, noop.
    /// </summary>
    [JsonPropertyName("fallbackChain")] public string FallbackChain { get; set; } = "edge,sapi"; // 逗号分隔，noop 始终兜底

    // ===== 播放参数 =====
    [JsonPropertyName("defaultVoiceId")] public string DefaultVoiceId { get; set; } = "zh-CN-XiaoxiaoNeural";
    /// <summary>
    /// The built-in "default" emotion profile carries the same Rate, Pitch and Volume (1.00, 1.00,
    /// 0.85). The other profiles differ, for example happy uses 1.15, 1.10, 0.90.
    /// </summary>
    [JsonPropertyName("rate")] public float Rate { get; set; } = 1.0f;
    [JsonPropertyName("pitch")] public float Pitch { get; set; } = 1.0f;
    [JsonPropertyName("volume")] public float Volume { get; set; } = 0.85f;

    // ===== 流式/Phoneme =====
    [JsonPropertyName("enableStreaming")] public bool EnableStreaming { get; set; } = true;
    [JsonPropertyName("enablePhonemes")] public bool EnablePhonemes { get; set; } = true;

    // ===== 情感→声音映射（精细到音高/语速/emphasis）=====
    [JsonPropertyName("emotionProfiles")]
    public TtsEmotionProfile[] EmotionProfiles { get; set; } = DefaultEmotionProfiles();

    // ===== OpenAI 配置 =====
    [JsonPropertyName("openaiApiKeyEncrypted")] public string OpenaiApiKeyEncrypted { get; set; } = string.Empty;
    [JsonPropertyName("openaiModel")] public string OpenaiModel { get; set; } = "tts-1";
    [JsonPropertyName("openaiVoice")] public string OpenaiVoice { get; set; } = "nova";

    // ===== 讯飞配置 =====
    [JsonPropertyName("xfyunAppId")] public string XfyunAppId { get; set; } = string.Empty;
    [JsonPropertyName("xfyunApiKey")] public string XfyunApiKey { get; set; } = string.Empty;
    /// <summary>
    /// Fields ending in Encrypted are stored exactly as given. Nothing in this class encrypts or
    /// decrypts them, and they default to empty strings.
    /// </summary>
    [JsonPropertyName("xfyunApiSecretEncrypted")] public string XfyunApiSecretEncrypted { get; set; } = string.Empty;
    [JsonPropertyName("xfyunVoiceName")] public string XfyunVoiceName { get; set; } = "aisjiuxu";

    // ===== ElevenLabs 配置 =====
    [JsonPropertyName("elevenLabsApiKeyEncrypted")] public string ElevenLabsApiKeyEncrypted { get; set; } = string.Empty;
    [JsonPropertyName("elevenLabsVoiceId")] public string ElevenLabsVoiceId { get; set; } = "21m00Tcm4TlvDq8ikWAM";
    [JsonPropertyName("elevenLabsModelId")] public string ElevenLabsModelId { get; set; } = "eleven_multilingual_v2";

    // ===== 本地模型 =====
    [JsonPropertyName("localTtsEndpoint")] public string LocalTtsEndpoint { get; set; } = "http://127.0.0.1:7860";
    [JsonPropertyName("vitsModelPath")] public string VitsModelPath { get; set; } = string.Empty;

    // ===== 缓存 =====
    [JsonPropertyName("cacheSize")] public int CacheSize { get; set; } = 30;

    // ===== 用户自定义预设 =====
    [JsonPropertyName("voicePresets")]
    public List<TtsVoicePreset> VoicePresets { get; set; } = BuiltinVoicePresets();

    // ===== 版本号 =====
    [JsonPropertyName("configVersion")] public int ConfigVersion { get; set; } = 1;

    /// <summary>
    /// Resolves in three steps: first a case-insensitive match on EmotionId, then the entry whose
    /// EmotionId is exactly "default" (a case-sensitive comparison), then a freshly built
    /// TtsEmotionProfile. With the built-in list, "Happy" returns happy and "bored" returns
    /// default.
    /// </summary>
    public TtsEmotionProfile GetEmotionProfile(string emotionId)
    {
        // The first matching entry wins, so a duplicate EmotionId later in the array is never
        // returned.
        foreach (var p in EmotionProfiles)
            if (string.Equals(p.EmotionId, emotionId, StringComparison.OrdinalIgnoreCase))
                return p;

        // 回退到 default
        foreach (var p in EmotionProfiles)
            if (p.EmotionId == "default")
                return p;

        return new TtsEmotionProfile();
    }

    // ================================================================
    // ===== 静态默认值 =====
    // ================================================================

    public static TtsEmotionProfile[] DefaultEmotionProfiles() =>
    [
        new TtsEmotionProfile { EmotionId = "default", Rate = 1.00f, Pitch = 1.00f, Volume = 0.85f, Style = "general", StyleDegree = 1.0f },
        new TtsEmotionProfile { EmotionId = "happy", Rate = 1.15f, Pitch = 1.10f, Volume = 0.90f, Style = "cheerful", StyleDegree = 1.2f },
        new TtsEmotionProfile { EmotionId = "sad", Rate = 0.80f, Pitch = 0.92f, Volume = 0.80f, Style = "sad", StyleDegree = 1.0f },
        new TtsEmotionProfile { EmotionId = "angry", Rate = 1.25f, Pitch = 1.15f, Volume = 1.00f, Style = "angry", StyleDegree = 1.3f },
        new TtsEmotionProfile { EmotionId = "shy", Rate = 0.90f, Pitch = 1.05f, Volume = 0.78f, Style = "gentle", StyleDegree = 0.8f },
        new TtsEmotionProfile { EmotionId = "surprised", Rate = 1.30f, Pitch = 1.20f, Volume = 0.95f, Style = "excited", StyleDegree = 1.5f },
        new TtsEmotionProfile { EmotionId = "calm", Rate = 0.85f, Pitch = 0.95f, Volume = 0.80f, Style = "calm", StyleDegree = 1.0f },
        new TtsEmotionProfile { EmotionId = "focused", Rate = 0.95f, Pitch = 1.00f, Volume = 0.85f, Style = "newscast", StyleDegree = 0.9f },
        new TtsEmotionProfile { EmotionId = "sleeping", Rate = 0.70f, Pitch = 0.88f, Volume = 0.65f, Style = "whispering", StyleDegree = 1.0f, Silent = true },
        new TtsEmotionProfile { EmotionId = "excited", Rate = 1.40f, Pitch = 1.25f, Volume = 1.00f, Style = "excited", StyleDegree = 1.8f },
    ];

    /// <summary>
    /// Returns seven presets, builtin-01 to builtin-07, all with IsBuiltIn set; six use engine
    /// "edge" and the last uses "sapi" with an empty VoiceId and Style. Like
    /// DefaultEmotionProfiles, which returns ten profiles of which only sleeping sets Silent, it
    /// builds new objects on each call, so TtsConfig instances never share these collections. A
    /// voicePresets array in the file replaces this list as a whole.
    /// </summary>
    public static List<TtsVoicePreset> BuiltinVoicePresets() =>
    [
        new TtsVoicePreset { Id = "builtin-01", Name = "晓晓·自然", Engine = "edge", VoiceId = "zh-CN-XiaoxiaoNeural", Rate = 1.0f, Style = "general", IsBuiltIn = true },
        new TtsVoicePreset { Id = "builtin-02", Name = "晓伊·活泼", Engine = "edge", VoiceId = "zh-CN-XiaoyiNeural", Rate = 1.1f, Style = "cheerful", IsBuiltIn = true },
        new TtsVoicePreset { Id = "builtin-03", Name = "云扬·稳重", Engine = "edge", VoiceId = "zh-CN-YunjianNeural", Rate = 0.95f, Style = "newscast", IsBuiltIn = true },
        new TtsVoicePreset { Id = "builtin-04", Name = "云希·少年", Engine = "edge", VoiceId = "zh-CN-YunxiNeural", Rate = 1.0f, Style = "general", IsBuiltIn = true },
        new TtsVoicePreset { Id = "builtin-05", Name = "Nanami·日语", Engine = "edge", VoiceId = "ja-JP-NanamiNeural", Rate = 1.0f, Style = "general", IsBuiltIn = true },
        new TtsVoicePreset { Id = "builtin-06", Name = "Jenny·英语", Engine = "edge", VoiceId = "en-US-JennyNeural", Rate = 1.0f, Style = "general", IsBuiltIn = true },
        new TtsVoicePreset { Id = "builtin-07", Name = "SAPI·离线", Engine = "sapi", VoiceId = "", Rate = 1.0f, Style = "", IsBuiltIn = true },
    ];
}
