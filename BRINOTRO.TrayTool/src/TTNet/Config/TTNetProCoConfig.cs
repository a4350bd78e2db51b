/*
 * Holds the Pro coordinator cohort settings. Every numeric property keeps its value in a private
 * backing field and clamps it in the setter, so both JSON loading and code assignments stay in
 * range. The field initializers supply the defaults without going through the clamps.
 * SessionLeaderStrategy is a free-form string that this class does not validate.
 */
using System;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet.Config;

/// <summary>
/// Pro 协调者（CO）MainCohort 配置（v2.2.x 新增）。
/// 仅在 License.Plan == Pro 且 Enabled=true 时参与组网。
/// </summary>
public sealed class TTNetProCoConfig
{
    /// <summary>
    /// Backing fields hold the defaults directly; each is within its setter's range.
    /// </summary>
    private int _syncBroadcastIntervalMs = 100;
    private int _idlePingIntervalSec = 5;
    private int _memberOfflineTimeoutSec = 60;
    private int _biDirCooldownMs = 5000;

    /// <summary>是否启用 CO MainCohort（默认 true）</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    /// <summary>是否自动组队（HELLO_ACK Ok=true 后触发，默认 true）</summary>
    [JsonPropertyName("autoJoinOnPaired")]
    public bool AutoJoinOnPaired { get; set; } = true;

    /// <summary>SYNC 活动态广播间隔（ms，默认 100）</summary>
    [JsonPropertyName("syncBroadcastIntervalMs")]
    public int SyncBroadcastIntervalMs
    {
        get => _syncBroadcastIntervalMs;
        // Clamped to 50–5000 ms; for example, 10 becomes 50 and 10000 becomes 5000.
        set => _syncBroadcastIntervalMs = Math.Clamp(value, 50, 5000);
    }

    /// <summary>空闲心跳间隔（秒，默认 5）</summary>
    [JsonPropertyName("idlePingIntervalSec")]
    public int IdlePingIntervalSec
    {
        get => _idlePingIntervalSec;
        set => _idlePingIntervalSec = Math.Clamp(value, 2, 30);
    }

    /// <summary>成员离线判定超时（秒，默认 60）</summary>
    [JsonPropertyName("memberOfflineTimeoutSec")]
    public int MemberOfflineTimeoutSec
    {
        get => _memberOfflineTimeoutSec;
        // Clamped to 15–300 seconds; each range here is applied independently of
        // IdlePingIntervalSec.
        set => _memberOfflineTimeoutSec = Math.Clamp(value, 15, 300);
    }

    /// <summary>Leader 选举策略：MinTtid（字典序最小）/ LongestUptime（最久运行）</summary>
    [JsonPropertyName("sessionLeaderStrategy")]
    public string SessionLeaderStrategy { get; set; } = "MinTtid";

    /// <summary>COHORT_BIND 双向防抖冷却（ms，默认 5000）</summary>
    [JsonPropertyName("biDirCooldownMs")]
    public int BiDirCooldownMs
    {
        get => _biDirCooldownMs;
        // Clamped to 1000–30000 ms; for example, 0 becomes 1000.
        set => _biDirCooldownMs = Math.Clamp(value, 1000, 30000);
    }

    /// <summary>是否启用 CohortView 持久化（v2.2.x，默认 true）</summary>
    [JsonPropertyName("persistCohortView")]
    public bool PersistCohortView { get; set; } = true;
}
