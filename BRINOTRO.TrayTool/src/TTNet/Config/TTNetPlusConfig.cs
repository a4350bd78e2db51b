/*
 * Holds the Plus-tier HELLO handshake and connection hardening settings. The three numeric
 * properties clamp in their setters, and System.Text.Json calls those setters when loading, so
 * out-of-range JSON values are pulled into range instead of rejected. The field defaults are
 * assigned directly and already fall inside the ranges. The boolean switches are stored as given.
 */
using System;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// TTNet Plus 专属配置（兼容 v2.1.x 的 3 项加固字段）。
/// 对应 v2.1.x 的 HardeningConfig 中 Plus 部分。
/// </summary>
public sealed class TTNetPlusConfig
{
    /// <summary>OnConnected HELLO_ACK 超时（秒）</summary>
    private int _helloTimeoutSec = 5;
    [JsonPropertyName("helloTimeoutSec")]
    public int HelloTimeoutSec
    {
        get => _helloTimeoutSec;
        // Clamped to 1–60 seconds; for example, 0 becomes 1 and 120 becomes 60.
        set => _helloTimeoutSec = Math.Clamp(value, 1, 60);
    }

    /// <summary>HELLO 交换失败重试次数</summary>
    private int _helloMaxRetries = 3;
    [JsonPropertyName("helloMaxRetries")]
    public int HelloMaxRetries
    {
        get => _helloMaxRetries;
        // Clamped to 1–10, so at least one attempt is always configured; for example, -1 becomes
        // 1.
        set => _helloMaxRetries = Math.Clamp(value, 1, 10);
    }

    /// <summary>死连接主动探测间隔（分钟）</summary>
    private int _deadConnectionProbeIntervalMin = 5;
    [JsonPropertyName("deadConnectionProbeIntervalMin")]
    public int DeadConnectionProbeIntervalMin
    {
        get => _deadConnectionProbeIntervalMin;
        // Clamped to 1–60 minutes, so a 0 in the JSON becomes 1 minute instead of disabling
        // probing.
        set => _deadConnectionProbeIntervalMin = Math.Clamp(value, 1, 60);
    }

    /// <summary>本机是否参与 SEQ_CONFLICT_ARBITER 序列号仲裁</summary>
    [JsonPropertyName("arbiterEnabled")]
    public bool ArbiterEnabled { get; set; } = true;

    /// <summary>是否启用防火墙检测与自动修复（FIREWALL_BLOCKED）</summary>
    [JsonPropertyName("firewallGuardEnabled")]
    public bool FirewallGuardEnabled { get; set; } = true;

    /// <summary>CreateFluentRule 失败时是否自动降级到 netsh</summary>
    [JsonPropertyName("firewallAutoRepair")]
    public bool FirewallAutoRepair { get; set; } = true;

    /// <summary>NetworkMonitor 是否过滤 IsVirtual=true 的网卡</summary>
    [JsonPropertyName("virtualNicFilterEnabled")]
    public bool VirtualNicFilterEnabled { get; set; } = true;

    /// <summary>discovery_active 状态下是否启用定向广播</summary>
    [JsonPropertyName("directedBroadcastEnabled")]
    public bool DirectedBroadcastEnabled { get; set; } = true;
}
