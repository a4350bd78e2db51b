/*
 * Holds the sync-layer settings: screen edge gap and overlap thresholds, primary eligibility, the
 * soft sync window and heartbeat timing. Only the two millimetre thresholds clamp, each to 1–200.
 * The integer timing properties are stored unchecked, so HeartbeatTimeoutSec is not derived from
 * HeartbeatIntervalSec and must be set alongside it.
 */
using System;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// 同步层配置（Sync Layer）。
/// 对应 v2.1.x 的 SyncConfig + SoftTransport 集成。
/// </summary>
public sealed class TTNetSyncConfig
{
    /// <summary>边界间隙阈值（mm），超过此值判定为 Gap，默认 40mm</summary>
    private float _edgeGapThresholdMm = 40f;
    [JsonPropertyName("edgeGapThresholdMm")]
    public float EdgeGapThresholdMm
    {
        get => _edgeGapThresholdMm;
        // Clamped to 1–200 mm; for example, 0 becomes 1 and 500 becomes 200.
        set => _edgeGapThresholdMm = Math.Clamp(value, 1f, 200f);
    }

    /// <summary>边界重叠阈值（mm），超过此值判定为 Overlap，默认 10mm</summary>
    private float _edgeOverlapThresholdMm = 10f;
    [JsonPropertyName("edgeOverlapThresholdMm")]
    public float EdgeOverlapThresholdMm
    {
        get => _edgeOverlapThresholdMm;
        // Clamped separately with the same 1–200 mm bounds; it is not compared with the gap
        // threshold.
        set => _edgeOverlapThresholdMm = Math.Clamp(value, 1f, 200f);
    }

    /// <summary>是否允许当前机器被选为主控（Primary）</summary>
    [JsonPropertyName("allowPrimary")]
    public bool AllowPrimary { get; set; } = true;

    /// <summary>软同步窗口（ms），用于 Input Lease 软等待超时</summary>
    [JsonPropertyName("softSyncWindowMs")]
    public int SoftSyncWindowMs { get; set; } = 500;

    /// <summary>协议层心跳发送间隔（秒）</summary>
    [JsonPropertyName("heartbeatIntervalSec")]
    public int HeartbeatIntervalSec { get; set; } = 10;

    /// <summary>协议层心跳超时判定（秒），通常为 2.5×HeartbeatIntervalSec</summary>
    [JsonPropertyName("heartbeatTimeoutSec")]
    public int HeartbeatTimeoutSec { get; set; } = 25;

    /// <summary>从 Degraded 升级为 Offline 的超时（秒）</summary>
    [JsonPropertyName("degradedToOfflineSec")]
    public int DegradedToOfflineSec { get; set; } = 60;
}
