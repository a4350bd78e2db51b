/*
 * Records one trusted peer as JSON-serialized metadata: its id, alias, block flag and whether a
 * token exists, without the token itself.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// 受信节点元数据（进程级隐私：只保存配对备注与基础元数据，不保存明文 token）。
/// </summary>
public sealed class TrustedNodeMeta
{
    [JsonPropertyName("ttid")]
    public string Ttid { get; set; } = string.Empty;

    [JsonPropertyName("alias")]
    public string Alias { get; set; } = string.Empty;

    [JsonPropertyName("blocked")]
    public bool Blocked { get; set; }

    [JsonPropertyName("hasToken")]
    public bool HasToken { get; set; }

    /// <summary>
    /// Timestamps are kept as strings with no format enforced here.
    /// </summary>
    [JsonPropertyName("pairedAt")]
    public string PairedAt { get; set; } = string.Empty;

    [JsonPropertyName("lastSeenAt")]
    public string LastSeenAt { get; set; } = string.Empty;
}
