/*
 * Defines the JSON shapes for speech requests, cancellations, status reports and engine lists.
 * JsonPropertyName maps each property to a camelCase field, and properties a sender leaves unset
 * serialize their initializer defaults.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Voice.Tts
{
    public sealed class TtsRequestPayload
    {
        /// <summary>
        /// TtsCancelPayload carries a field of the same name.
        /// </summary>
        [JsonPropertyName("sessionId")]    public string SessionId    { get; set; } = string.Empty;
        [JsonPropertyName("text")]         public string Text         { get; set; } = string.Empty;
        [JsonPropertyName("language")]     public string Language     { get; set; } = "zh-CN";
        [JsonPropertyName("speed")]        public float  Speed        { get; set; } = 1.0f;
        [JsonPropertyName("pitch")]        public float  Pitch        { get; set; } = 1.0f;
        [JsonPropertyName("volume")]       public float  Volume       { get; set; } = 0.85f;
        [JsonPropertyName("emotionStyle")] public string EmotionStyle { get; set; } = "general";
        [JsonPropertyName("styleDegree")]  public float  StyleDegree  { get; set; } = 1.0f;

        /// <summary>
        /// 情绪提示词。
        /// 非空时优先于 EmotionStyle；为空时使用 EmotionStyle 字段。
        /// </summary>
        [JsonPropertyName("emotionHint")] public string? EmotionHint { get; set; }

        /// <summary>
        /// Both flags default to true, so a bare request asks for streaming and phoneme output
        /// unless the sender clears them.
        /// </summary>
        [JsonPropertyName("streaming")]    public bool   Streaming    { get; set; } = true;
        [JsonPropertyName("phonemeOutput")] public bool  PhonemeOutput { get; set; }  = true;
        [JsonPropertyName("priority")]     public int    Priority     { get; set; } = 1;
        [JsonPropertyName("voiceId")]      public string? VoiceId      { get; set; }
        [JsonPropertyName("outputFormat")] public string OutputFormat  { get; set; } = "audio-24khz-48kbitrate-mono-mp3";

        /// <summary>
        /// Null unless the sender sets it.
        /// </summary>
        [JsonPropertyName("refMsgId")]     public string? RefMsgId     { get; set; }

        /// <summary>
        /// 返回有效情绪标签。
        /// 优先级: EmotionHint > EmotionStyle > "general"。
        /// </summary>
        [JsonIgnore] public string ResolvedEmotion =>
            string.IsNullOrWhiteSpace(EmotionHint) ? (string.IsNullOrWhiteSpace(EmotionStyle) ? "general" : EmotionStyle) : EmotionHint!;
    }

    public sealed class TtsCancelPayload
    {
        [JsonPropertyName("sessionId")] public string SessionId { get; set; } = string.Empty;
        [JsonPropertyName("reason")]    public string Reason    { get; set; } = "cancelled";
    }

    public sealed class TtsStatusPayload
    {
        [JsonPropertyName("isReady")]         public bool     IsReady         { get; set; }
        [JsonPropertyName("activeEngine")]    public string   ActiveEngine    { get; set; } = string.Empty;
        [JsonPropertyName("availableEngines")]public string[] AvailableEngines { get; set; } = System.Array.Empty<string>();
        /// <summary>
        /// Null when no fallback reason is reported.
        /// </summary>
        [JsonPropertyName("fallbackReason")]  public string?  FallbackReason  { get; set; }
        [JsonPropertyName("cacheHitRate")]    public float    CacheHitRate    { get; set; }
    }

    /// <summary>
    /// 引擎列表中的一项：引擎名称、显示名、是否为当前激活引擎及是否可用。
    /// </summary>
    public sealed class TtsEngineEntry
    {
        [JsonPropertyName("name")]         public string Name { get; set; } = string.Empty;
        [JsonPropertyName("displayName")]  public string DisplayName { get; set; } = string.Empty;
        [JsonPropertyName("isActive")]     public bool IsActive { get; set; }
        [JsonPropertyName("isAvailable")]  public bool IsAvailable { get; set; }
    }

    public sealed class TtsEngineListPayload
    {
        /// <summary>
        /// Defaults to an empty array rather than null when the payload omits the field.
        /// </summary>
        [JsonPropertyName("engines")]      public TtsEngineEntry[] Engines { get; set; } = System.Array.Empty<TtsEngineEntry>();
        [JsonPropertyName("activeEngine")] public string ActiveEngine      { get; set; } = string.Empty;
    }
}
