/*
 * Holds the Pro path-quality thresholds: RTT warning and switch levels, a packet-loss switch ratio
 * and the improvement needed before switching. Each value clamps in its setter. The warn and
 * switch RTT ranges overlap and are not compared with each other.
 */
using System;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// Pro 路径质量监控配置（v2.2.x 新增）。
/// 包括 RTT 测量、丢包率统计、降级自动切换参数。
/// </summary>
public sealed class TTNetProPathHealthConfig
{
    private int _rttWarnThresholdMs = 500;
    private int _rttSwitchThresholdMs = 2000;
    /// <summary>
    /// Stored as a fraction, not a percentage; 0.1 means 10%.
    /// </summary>
    private double _packetLossSwitchThreshold = 0.1; // 10%
    private int _switchHysteresisPercent = 20;

    /// <summary>是否启用路径质量监控（默认 true）</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>RTT 警告阈值（ms，默认 500）</summary>
    [JsonPropertyName("rttWarnThresholdMs")]
    public int RttWarnThresholdMs
    {
        get => _rttWarnThresholdMs;
        set => _rttWarnThresholdMs = Math.Clamp(value, 100, 5000);
    }

    /// <summary>RTT 切换阈值（ms，默认 2000）</summary>
    [JsonPropertyName("rttSwitchThresholdMs")]
    public int RttSwitchThresholdMs
    {
        get => _rttSwitchThresholdMs;
        set => _rttSwitchThresholdMs = Math.Clamp(value, 200, 10000);
    }

    /// <summary>丢包率切换阈值（0.0-1.0，默认 0.1 = 10%）</summary>
    [JsonPropertyName("packetLossSwitchThreshold")]
    public double PacketLossSwitchThreshold
    {
        get => _packetLossSwitchThreshold;
        // Clamped to 0.01–0.99, so 0 becomes 0.01 and 1.0 becomes 0.99; a value of 10 meaning 10%
        // would become 0.99.
        set => _packetLossSwitchThreshold = Math.Clamp(value, 0.01, 0.99);
    }

    /// <summary>新路径需比当前路径好多少百分比才切换（默认 20%）</summary>
    [JsonPropertyName("switchHysteresisPercent")]
    public int SwitchHysteresisPercent
    {
        get => _switchHysteresisPercent;
        // Clamped to 5–50 percent as a whole number, unlike the loss threshold, which is a
        // fraction.
        set => _switchHysteresisPercent = Math.Clamp(value, 5, 50);
    }
}
