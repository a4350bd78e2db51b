/*
 * Describes one saved remote connection entry, serialized to JSON under the property names given
 * in the attributes, that pairs an OcInstanceConfig with display and usage metadata. FromConfig
 * builds a new entry and derives its category and icon from the config's connection mode, TLS and
 * SSH settings. ModeDescription maps those same settings to a readable label. ToRedacted makes a
 * copy for export that carries every field over except Config, which is swapped for the result of
 * the config's CloneRedacted.
 */
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.SpryClaw.Hub;

/// <summary>
/// 连接配置文件 —— 一条保存的远程 OC 连接配置。
/// 持久化在 profiles.json 中。
/// </summary>
public sealed class OcConnectionProfile
{
    /// <summary>唯一标识符（自动生成，可手动指定固化）。</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];

    /// <summary>显示名称（如"台湾节点-高速"）。</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>分类标签（tls / lan / proxy / ssh / custom）。</summary>
    [JsonPropertyName("category")]
    public string Category { get; set; } = "custom";

    /// <summary>图标 emoji。</summary>
    [JsonPropertyName("icon")]
    public string Icon { get; set; } = "🔌";

    /// <summary>备注说明。</summary>
    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>排序权重（越小越靠前）。</summary>
    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }

    /// <summary>创建时间。</summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>最后更新时间。</summary>
    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>最后使用时间。</summary>
    [JsonPropertyName("lastUsedAt")]
    public DateTime? LastUsedAt { get; set; }

    /// <summary>使用次数。</summary>
    [JsonPropertyName("useCount")]
    public int UseCount { get; set; }

    /// <summary>连接配置。</summary>
    [JsonPropertyName("config")]
    public OcInstanceConfig Config { get; set; } = new();

    // ═══════ 便捷方法 ═══════

    /// <summary>连接模式的人类可读描述。</summary>
    [JsonIgnore]
    public string ModeDescription
    {
        // Only ActiveRemote and ActiveTunneled look deeper into the config. For example,
        // ActiveRemote with effective TLS and Permissive mode reads as self-signed TLS, and
        // ActiveTunneled with no SshConfig reads as a proxy. Any other mode falls to the custom
        // label.
        get => Config.ConnectionMode switch
        {
            OcConnectionMode.Active => "本地直连",
            OcConnectionMode.ActiveRemote =>
                Config.EffectiveUseTls ? (Config.TlsMode == OcTlsMode.Permissive ? "自签名 TLS" : "TLS 加密")
                                       : "LAN 直连",
            OcConnectionMode.ActiveTunneled =>
                Config.SshConfig != null ? "SSH 隧道" : "穿透代理",
            _ => "自定义"
        };
    }

    /// <summary>从已有配置快速创建。</summary>
    public static OcConnectionProfile FromConfig(OcInstanceConfig config, string? name = null)
    {
        // Category and icon come from the config alone. When no name is passed, the name falls
        // back to the config's Label.
        var (category, icon) = InferCategoryIcon(config);
        return new OcConnectionProfile
        {
            Name = name ?? config.Label,
            Category = category,
            Icon = icon,
            Description = config.Description,
            Config = config,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>克隆并脱敏（导出用）。</summary>
    public OcConnectionProfile ToRedacted()
    {
        // Id is copied, so the exported entry keeps the same identity as the source profile; only
        // Config is replaced, by the CloneRedacted result.
        return new OcConnectionProfile
        {
            Id = Id, Name = Name, Category = Category, Icon = Icon,
            Description = Description, SortOrder = SortOrder,
            CreatedAt = CreatedAt, UpdatedAt = UpdatedAt, LastUsedAt = LastUsedAt,
            UseCount = UseCount, Config = Config.CloneRedacted()
        };
    }

    /// <summary>
    /// Follows the same branches as ModeDescription. Permissive TLS gives tls with a key icon,
    /// other TLS gives tls with a lock, and a plain remote gives lan. A tunnel with SshConfig gives
    /// ssh, one without gives proxy, and every other mode gives custom.
    /// </summary>
    private static (string, string) InferCategoryIcon(OcInstanceConfig cfg)
    {
        return cfg.ConnectionMode switch
        {
            OcConnectionMode.ActiveRemote =>
                cfg.EffectiveUseTls && cfg.TlsMode == OcTlsMode.Permissive ? ("tls", "🔑") :
                cfg.EffectiveUseTls ? ("tls", "🔒") : ("lan", "🏠"),
            OcConnectionMode.ActiveTunneled =>
                cfg.SshConfig != null ? ("ssh", "🔑") : ("proxy", "🌐"),
            _ => ("custom", "🔌")
        };
    }
}
