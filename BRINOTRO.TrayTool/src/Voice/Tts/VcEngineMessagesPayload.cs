/*
 * Defines the JSON shape of a synthesized-speech result: the text and style, the audio bytes as
 * base64 with their format, the duration and engine name, and optional timed phonemes for lip
 * sync. Each property is mapped to a camelCase key through System.Text.Json attributes.
 * Non-nullable strings start as empty strings, so a missing key leaves them non-null.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Voice.Tts
{
    /// <summary>与 TrayToolTts 的 MessageEnvelope 对齐的业务载荷。</summary>
    public sealed class VcTtsAudioPayload
    {
        [JsonPropertyName("sessionId")] public string SessionId { get; set; } = string.Empty;
        [JsonPropertyName("refMsgId")] public string? RefMsgId { get; set; }
        [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;
        [JsonPropertyName("style")] public string Style { get; set; } = "general";
        [JsonPropertyName("audioBase64")] public string AudioBase64 { get; set; } = string.Empty;
        [JsonPropertyName("audioFormat")] public string AudioFormat { get; set; } = "mp3";
        /// <summary>
        /// Left at 0 when the key is absent.
        /// </summary>
        [JsonPropertyName("durationMs")] public int DurationMs { get; set; }
        [JsonPropertyName("engineUsed")] public string EngineUsed { get; set; } = string.Empty;

        // 口型同步用的可选字段，带默认值，缺省时为空数组。
        [JsonPropertyName("phonemes")] public VcPhonemeEventPayload[] Phonemes { get; set; } = System.Array.Empty<VcPhonemeEventPayload>();
    }

    /// <summary>与 TrayToolTts 的 PhonemeEvent 对齐。</summary>
    public sealed class VcPhonemeEventPayload
    {
        [JsonPropertyName("startMs")] public int StartMs { get; set; }
        [JsonPropertyName("endMs")] public int EndMs { get; set; }
        [JsonPropertyName("phoneme")] public string Phoneme { get; set; } = string.Empty;
    }
}
