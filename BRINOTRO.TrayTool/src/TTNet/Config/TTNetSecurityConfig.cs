using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// 安全层配置（Security Layer）。
/// 对应 v2.1.x 的 SecurityConfig。
/// </summary>
public sealed class TTNetSecurityConfig
{
    /// <summary>是否强制 TLS 加密传输（false 时明文，仅测试用）</summary>
    [JsonPropertyName("requireTls")]
    public bool RequireTls { get; set; } = true;

    /// <summary>TOFU pin 码有效期（秒）</summary>
    [JsonPropertyName("pinExpirySeconds")]
    public int PinExpirySeconds { get; set; } = 60;

    /// <summary>是否自动信任同机多开实例（FMates 子实例自动互信）</summary>
    [JsonPropertyName("autoTrustLocalInstances")]
    public bool AutoTrustLocalInstances { get; set; } = true;

    /// <summary>是否自动信任 LAN 内经过扫描确认的 BRINOTRO 节点（TOFU 自动配对）</summary>
    [JsonPropertyName("autoTrustLanPeers")]
    public bool AutoTrustLanPeers { get; set; } = true;

    /// <summary>
    /// 可信域标识（高级，v2.2.4）。
    /// 非空时仅允许 TrustDomain 匹配的对端建立连接；空表示不限域（v2.1.x 行为）。
    /// Pro 专属能力；Plus 用户设置此字段无效（Plus 环境无 Cohort，TrustDomain 无处查询）。
    /// </summary>
    [JsonPropertyName("trustDomain")]
    public string TrustDomain { get; set; } = string.Empty;
}
