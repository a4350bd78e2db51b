/*
 * JSON request to synthesize text as speech: the text, a style defaulting to "general", and an
 * optional referenced message id.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Voice.Tts
{
    /// <summary>
    /// 提交 TTS 合成任务载荷。
    /// </summary>
    public sealed class VcTtsRequestPayload
    {
        [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;
        /// <summary>合成风格，缺省为 general。</summary>
        [JsonPropertyName("style")] public string Style { get; set; } = "general";
        [JsonPropertyName("refMsgId")] public string? RefMsgId { get; set; }
    }
}
