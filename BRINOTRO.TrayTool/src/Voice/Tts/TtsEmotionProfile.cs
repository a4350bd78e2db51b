/*
 * Speech settings for one emotion, mapped to JSON: whether to speak at all, rate, pitch and volume
 * multipliers, and a speaking style with its strength. A missing JSON key leaves the default
 * shown.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// 情绪朗读配置快照
/// </summary>
public sealed class TtsEmotionProfile
{
    [JsonPropertyName("emotionId")]   public string EmotionId  { get; set; } = "default";
    [JsonPropertyName("silent")]       public bool   Silent     { get; set; } = false;
    [JsonPropertyName("rate")]         public float  Rate       { get; set; } = 1.0f;
    [JsonPropertyName("pitch")]        public float  Pitch      { get; set; } = 1.0f;
    [JsonPropertyName("volume")]       public float  Volume     { get; set; } = 0.85f;
    [JsonPropertyName("style")]        public string Style      { get; set; } = "general";
    [JsonPropertyName("styleDegree")] public float  StyleDegree { get; set; } = 1.0f;
}
