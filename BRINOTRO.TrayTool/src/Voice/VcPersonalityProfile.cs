using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Logger = BRINOTRO.TrayTool.Utils.Logger;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 声音人格配置。
///
/// 每个 <see cref="VcPersonalityProfile"/> 控制命令执行后的 TTS 人设：
///   <list type="bullet">
///     <item><term>StyleMap</term><description>(cmd_type:cmd_name) → TTS style 值。
///       <c>"default"</c> key 作为全局回落风格，未匹配命中时使用。</description></item>
///     <item><term>PhraseSuffix</term><description>附加在确认短语尾部的强调词
///       （如 "〜！"）。加入前自动去除原尾部标点以保持语义自然。</description></item>
///     <item><term>TtsRate/TtsVolume</term><description>语速/音量覆盖值。</description></item>
///   </list>
/// </summary>
public sealed class VcPersonalityProfile
{
    /// <summary>Profile ID。</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>显示名（诊断/日志）。</summary>
    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>TTS 引擎（profile 覆盖）。</summary>
    [JsonPropertyName("ttsEngine")]
    public string TtsEngine { get; set; } = string.Empty;

    /// <summary>系统语音名（profile 覆盖）。</summary>
    [JsonPropertyName("voiceName")]
    public string VoiceName { get; set; } = string.Empty;

    /// <summary>语速覆盖（0=不覆盖）。</summary>
    [JsonPropertyName("ttsRate")]
    public float TtsRate { get; set; }

    /// <summary>音量覆盖（0=不覆盖）。</summary>
    [JsonPropertyName("ttsVolume")]
    public float TtsVolume { get; set; }

    /// <summary>StyleMap 未命中时的回落 style。</summary>
    [JsonPropertyName("defaultStyle")]
    public string DefaultStyle { get; set; } = "general";

    /// <summary>命令映射：(cmd_type:cmd_name) 或 "default" → style 字符串。</summary>
    [JsonPropertyName("styleMap")]
    public Dictionary<string, string> StyleMap { get; set; } = new();

    /// <summary>确认短语末尾强调词（如 "〜！"），空 = 不追加。</summary>
    [JsonPropertyName("phraseSuffix")]
    public string PhraseSuffix { get; set; } = string.Empty;

    /// <summary>此 profile 是否启用。</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// 根据命令解析 TTS style。
    /// 先查精确 key（"cmd_type:cmd_name"），再查 "default" 键，最后返回 DefaultStyle。
    /// </summary>
    public string ResolveStyle(string cmdType, string cmdName)
    {
        var key = $"{cmdType}:{cmdName}";
        // A blank entry is treated as absent and falls through to "default", then DefaultStyle.
        if (StyleMap.TryGetValue(key, out var style) && !string.IsNullOrWhiteSpace(style))
            return style;
        if (StyleMap.TryGetValue("default", out var def) && !string.IsNullOrWhiteSpace(def))
            return def;
        return DefaultStyle;
    }

    /// <summary>
    /// 将 <see cref="PhraseSuffix"/> 附加在 <paramref name="phrase"/> 末尾。
    /// 会先去除原尾部的常见标点（。！？.!?），避免"〜。！"这种不自然组合。
    /// </summary>
    public string ApplySuffix(string phrase)
    {
        // A blank suffix returns the phrase unchanged, including its punctuation.
        if (string.IsNullOrWhiteSpace(PhraseSuffix))
            return phrase;
        // Removes every trailing mark in the set, so "好的！？" becomes "好的" before the suffix is
        // added; other punctuation is kept.
        var trimmed = phrase.TrimEnd('。', '！', '？', '.', '!', '?');
        return trimmed + PhraseSuffix;
    }
}

// ── 文件结构 ─────────────────────────────────────────────────────────────────

internal sealed class VcPersonalityFileRoot
{
    /// <summary>
    /// Defaults apply when the key is missing from the JSON.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0";

    [JsonPropertyName("profiles")]
    public List<VcPersonalityProfile> Profiles { get; set; } = new();
}
