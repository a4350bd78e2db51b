/*
 * Holds the Pro connectivity settings: the candidate pool, the self-test unreachable endpoint, the
 * LAN connect timeout and UPnP lease timing. Timeouts and lease values clamp in their setters. The
 * self-test address and port are plain properties with no validation. Defaults come from the
 * backing field initializers.
 */
using System;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// Pro 联通性增强配置（v2.2.x 新增）。
/// 包括 LAN-Direct、UPnP 端口映射、候选池先到先用三大子模块参数。
/// </summary>
public sealed class TTNetProConnectionConfig
{
    private int _lanConnectTimeoutMs = 2000;
    private int _upnpLeaseSeconds = 1800;
    private int _upnpRenewBeforeExpirySeconds = 60;

    /// <summary>是否启用候选池先到先用（默认 true）</summary>
    [JsonPropertyName("candidatePoolEnabled")]
    public bool CandidatePoolEnabled { get; set; } = true;

    /// <summary>自检 S2-06 竞速中永不应答的候选地址（默认 192.0.2.1，RFC 5737 TEST-NET-1）</summary>
    [JsonPropertyName("selfTestUnreachableIp")]
    public string SelfTestUnreachableIp { get; set; } = "192.0.2.1";

    /// <summary>自检 S2-06 竞速中永不应答的候选端口（默认 57891）</summary>
    [JsonPropertyName("selfTestUnreachablePort")]
    public int SelfTestUnreachablePort { get; set; } = 57891;

    /// <summary>LAN-Direct 单路径连接超时（ms，默认 2000）</summary>
    [JsonPropertyName("lanConnectTimeoutMs")]
    public int LanConnectTimeoutMs
    {
        get => _lanConnectTimeoutMs;
        // Clamped to 500–10000 ms; for example, 100 becomes 500.
        set => _lanConnectTimeoutMs = Math.Clamp(value, 500, 10000);
    }

    /// <summary>是否允许 UPnP 端口映射（默认 true，失败降级）</summary>
    [JsonPropertyName("upnpMappingEnabled")]
    public bool UpnpMappingEnabled { get; set; } = true;

    /// <summary>UPnP AddPortMapping LeaseDuration（秒，默认 1800）</summary>
    [JsonPropertyName("upnpLeaseSeconds")]
    public int UpnpLeaseSeconds
    {
        get => _upnpLeaseSeconds;
        // Clamped to 300–86400 seconds, that is, 5 minutes to 24 hours.
        set => _upnpLeaseSeconds = Math.Clamp(value, 300, 86400);
    }

    /// <summary>距过期前多久自动续期（秒，默认 60）</summary>
    [JsonPropertyName("upnpRenewBeforeExpirySeconds")]
    public int UpnpRenewBeforeExpirySeconds
    {
        get => _upnpRenewBeforeExpirySeconds;
        // Clamped to 30–300 seconds on its own; the setter does not compare it with
        // UpnpLeaseSeconds.
        set => _upnpRenewBeforeExpirySeconds = Math.Clamp(value, 30, 300);
    }
}
