/*
 * A saved voice preset mapped to JSON: engine, voice, rate, pitch, volume and style, plus an id, a
 * display name, a creation time and a built-in flag.
 */
using System;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Voice.Tts;

public sealed class TtsVoicePreset
{
    /// <summary>
    /// A new preset gets the first 8 of the 32 hex digits of a dashless GUID; JSON that carries an
    /// id replaces it.
    /// </summary>
    [JsonPropertyName("id")]          public string Id          { get; set; } = Guid.NewGuid().ToString("N")[..8];
    [JsonPropertyName("name")]        public string Name        { get; set; } = "未命名预设";
    [JsonPropertyName("engine")]      public string Engine      { get; set; } = "edge";
    [JsonPropertyName("voiceId")]     public string VoiceId     { get; set; } = "zh-CN-XiaoxiaoNeural";
    [JsonPropertyName("rate")]        public float  Rate        { get; set; } = 1.0f;
    [JsonPropertyName("pitch")]       public float  Pitch       { get; set; } = 1.0f;
    [JsonPropertyName("volume")]      public float  Volume      { get; set; } = 0.85f;
    [JsonPropertyName("style")]       public string Style       { get; set; } = "general";
    /// <summary>
    /// Round-trip ISO 8601 text in UTC, taken when the object is constructed.
    /// </summary>
    [JsonPropertyName("createdAt")]   public string CreatedAt   { get; set; } = DateTimeOffset.UtcNow.ToString("O");
    [JsonPropertyName("isBuiltIn")]   public bool   IsBuiltIn   { get; set; } = false;
}
