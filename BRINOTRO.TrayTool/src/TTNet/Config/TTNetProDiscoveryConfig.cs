/*
 * Holds the Pro hybrid discovery settings for the SSDP phases, the peer cache and adaptive subnet
 * scanning. Each numeric setting keeps its default in a backing field and clamps in its setter, so
 * values from JSON or code land within fixed bounds. Each bound is checked alone, with no
 * cross-field checks: the high-frequency interval is not compared with the phase duration, and the
 * low-frequency interval is not compared with the high-frequency one. The enable switches are
 * stored unchanged.
 */
using System;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// Pro 混合发现配置（v2.2.x 新增）。
/// 包括 SSDP 自适应、缓存探测、自适应扫描三大子模块参数。
/// Plus 长期保持 mDNS+beacon；Pro 升级为本配置三链合一。
/// </summary>
public sealed class TTNetProDiscoveryConfig
{
    /// <summary>
    /// Defaults for the clamped properties below; each lies inside its setter's range.
    /// </summary>
    private int _ssdpHighFreqDurationSec = 60;
    private int _ssdpHighFreqIntervalSec = 10;
    private int _ssdpLowFreqIntervalSec  = 60;
    private int _peerCacheMaxEntries = 50;
    private int _peerCacheValidityDays = 7;
    private int _peerCacheProbeTimeoutMs = 500;
    private int _adaptiveScanTriggerDelaySec = 30;
    private int _adaptiveScanConcurrency = 32;
    private int _adaptiveScanPortTimeoutMs = 200;

    /// <summary>SSDP 第一阶段总时长（秒，默认 60）</summary>
    [JsonPropertyName("ssdpHighFreqDurationSec")]
    public int SsdpHighFreqDurationSec
    {
        get => _ssdpHighFreqDurationSec;
        // Clamped to 30–300 seconds; for example, 10 becomes 30.
        set => _ssdpHighFreqDurationSec = Math.Clamp(value, 30, 300);
    }

    /// <summary>SSDP 第一阶段发送间隔（秒，默认 10）</summary>
    [JsonPropertyName("ssdpHighFreqIntervalSec")]
    public int SsdpHighFreqIntervalSec
    {
        get => _ssdpHighFreqIntervalSec;
        // Clamped to 5–30 seconds; for example, 1 becomes 5 and 60 becomes 30.
        set => _ssdpHighFreqIntervalSec = Math.Clamp(value, 5, 30);
    }

    /// <summary>SSDP 第二阶段维护间隔（秒，默认 60）</summary>
    [JsonPropertyName("ssdpLowFreqIntervalSec")]
    public int SsdpLowFreqIntervalSec
    {
        get => _ssdpLowFreqIntervalSec;
        // Clamped to 30–300 seconds, the same bounds as the high-frequency duration but applied
        // separately.
        set => _ssdpLowFreqIntervalSec = Math.Clamp(value, 30, 300);
    }

    /// <summary>是否启用 SSDP 基础发现（v2.2.1，SSDP 多播 239.255.255.250:1900）</summary>
    [JsonPropertyName("ssdpEnabled")]
    public bool SsdpEnabled { get; set; } = true;

    /// <summary>是否启用 Peer Cache 三色标记（默认 true）</summary>
    [JsonPropertyName("peerCacheEnabled")]
    public bool PeerCacheEnabled { get; set; } = true;

    /// <summary>缓存最大条目数</summary>
    [JsonPropertyName("peerCacheMaxEntries")]
    public int PeerCacheMaxEntries
    {
        get => _peerCacheMaxEntries;
        // Clamped to 10–200 entries; 0 becomes 10, so the cache limit can never be zero.
        set => _peerCacheMaxEntries = Math.Clamp(value, 10, 200);
    }

    /// <summary>缓存有效期（天）</summary>
    [JsonPropertyName("peerCacheValidityDays")]
    public int PeerCacheValidityDays
    {
        get => _peerCacheValidityDays;
        // Clamped to 1–30 days.
        set => _peerCacheValidityDays = Math.Clamp(value, 1, 30);
    }

    /// <summary>单次缓存探测超时（ms）</summary>
    [JsonPropertyName("peerCacheProbeTimeoutMs")]
    public int PeerCacheProbeTimeoutMs
    {
        get => _peerCacheProbeTimeoutMs;
        // Clamped to 100–2000 ms.
        set => _peerCacheProbeTimeoutMs = Math.Clamp(value, 100, 2000);
    }

    /// <summary>自适应网段扫描是否启用（ManualOnly 触发，默认 true）</summary>
    [JsonPropertyName("adaptiveScanEnabled")]
    public bool AdaptiveScanEnabled { get; set; } = true;

    /// <summary>点击 Add Manual 后多久触发扫描（秒，默认 30）</summary>
    [JsonPropertyName("adaptiveScanTriggerDelaySec")]
    public int AdaptiveScanTriggerDelaySec
    {
        get => _adaptiveScanTriggerDelaySec;
        // Clamped to 10–120 seconds; for example, 5 becomes 10.
        set => _adaptiveScanTriggerDelaySec = Math.Clamp(value, 10, 120);
    }

    /// <summary>扫描并发数上限（默认 32）</summary>
    [JsonPropertyName("adaptiveScanConcurrency")]
    public int AdaptiveScanConcurrency
    {
        get => _adaptiveScanConcurrency;
        // Clamped to 4–128 concurrent probes; for example, 1000 becomes 128.
        set => _adaptiveScanConcurrency = Math.Clamp(value, 4, 128);
    }

    /// <summary>单端口 TCP 探测超时（ms，默认 200）</summary>
    [JsonPropertyName("adaptiveScanPortTimeoutMs")]
    public int AdaptiveScanPortTimeoutMs
    {
        get => _adaptiveScanPortTimeoutMs;
        // Clamped to 50–1000 ms per port probe.
        set => _adaptiveScanPortTimeoutMs = Math.Clamp(value, 50, 1000);
    }
}
