/*
 * Root of the TTNet configuration, serialized to JSON with the camelCase names given in the
 * attributes. Each section property starts as a new instance, so a document that omits a section
 * still deserializes to usable defaults, while Plus and Pro sections sit beside the shared ones.
 * Trusted nodes are kept as metadata entries only.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// BRINOTRO TTNet 真源配置聚合根。
/// </summary>
public sealed class TTNetConfig
{
    // Shared
    [JsonPropertyName("configVersion")]
    public string ConfigVersion { get; set; } = "1.0";

    /// <summary>
    /// Empty by default; nothing in this class fills it in, so it holds whatever the loaded JSON or
    /// other code sets.
    /// </summary>
    [JsonPropertyName("localTtid")]
    public string LocalTtid { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("discovery")]
    public TTNetDiscoveryConfig Discovery { get; set; } = new();

    [JsonPropertyName("security")]
    public TTNetSecurityConfig Security { get; set; } = new();

    [JsonPropertyName("sync")]
    public TTNetSyncConfig Sync { get; set; } = new();

    [JsonPropertyName("fmates")]
    public TTNetFMatesConfig FMates { get; set; } = new();

    [JsonPropertyName("advanced")]
    public TTNetAdvancedConfig Advanced { get; set; } = new();

    // Plus
    [JsonPropertyName("plus")]
    public TTNetPlusConfig Plus { get; set; } = new();

    // Pro
    [JsonPropertyName("pro")]
    public TTNetProConfig Pro { get; set; } = new();

    // 受信节点元数据（不包含 token 明文）
    [JsonPropertyName("trustedNodes")]
    public List<TrustedNodeMeta> TrustedNodes { get; set; } = new();
}
