using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// TTNet Pro 专属配置聚合（v2.2.x 新增全部能力）。
/// 仅在 License.Plan == Pro 时生效。
/// </summary>
public sealed class TTNetProConfig
{
    /// <summary>Pro 功能总开关</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>Pro 发现（混合发现策略）</summary>
    [JsonPropertyName("discovery")]
    public TTNetProDiscoveryConfig Discovery { get; set; } = new();

    /// <summary>Pro 连接（联通性增强）</summary>
    [JsonPropertyName("connection")]
    public TTNetProConnectionConfig Connection { get; set; } = new();

    /// <summary>Pro 路径质量监控</summary>
    [JsonPropertyName("pathHealth")]
    public TTNetProPathHealthConfig PathHealth { get; set; } = new();

    /// <summary>CO 协调者 MainCohort</summary>
    [JsonPropertyName("co")]
    public TTNetProCoConfig Co { get; set; } = new();

    /// <summary>Authority 身份中心</summary>
    [JsonPropertyName("authority")]
    public TTNetAuthorityConfig Authority { get; set; } = new();

    /// <summary>Relay 中继转发</summary>
    [JsonPropertyName("relay")]
    public TTNetRelayConfig Relay { get; set; } = new();

    /// <summary>Cohort 成员管理</summary>
    [JsonPropertyName("cohort")]
    public TTNetCohortConfig Cohort { get; set; } = new();

    /// <summary>Health 全局健康监控</summary>
    [JsonPropertyName("health")]
    public TTNetHealthConfig Health { get; set; } = new();

    /// <summary>ConnModel + DegradeDecision 扩展</summary>
    [JsonPropertyName("connExt")]
    public TTNetConnectionExtConfig ConnExt { get; set; } = new();

    /// <summary>AQC 自适应质量控制</summary>
    [JsonPropertyName("aqc")]
    public TTNetAqcConfig Aqc { get; set; } = new();

    /// <summary>当前激活模板名称（可选："modern" | "classic" | "minimal"）</summary>
    [JsonPropertyName("activeTemplate")]
    public string ActiveTemplate { get; set; } = string.Empty;

    /// <summary>信令中心（中继 Hub）</summary>
    [JsonPropertyName("signalHub")]
    public TTNetSignalHubConfig SignalHub { get; set; } = new();
}
