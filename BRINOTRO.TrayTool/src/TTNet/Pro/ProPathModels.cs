/*
 * Holds the data models for choosing and tracking connection paths to a peer. CandidateEntry is
 * one runtime address ranked by where it was found, and its Key (first 8 TTID characters plus
 * address and port) is used to drop duplicates. PeerCacheEntry is the JSON record of
 * peer_cache.json: RecordSuccess keeps its IP list ordered by most recent success, and LruScore
 * ranks entries by use and recency. ProConnectionState, PathHealthSnapshot and PathSwitchRecord
 * are plain snapshots; only their computed properties (label, color, summary) add logic.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace BRINOTRO.TrayTool.TTNet.Pro;
// ──────────────────────────────────────────────
// CandidateEntry — 候選路徑（運行時）
// ──────────────────────────────────────────────
/// <summary>運行時候選路徑。每個 PeerCacheEntry 的 ipList 元素展開為一個 CandidateEntry。</summary>
public sealed class CandidateEntry
{
    /// <summary>所屬 TTID。</summary>
    public string Ttid { get; init; } = string.Empty;
    /// <summary>候選 IP。</summary>
    public string IpAddress { get; init; } = string.Empty;
    /// <summary>候選 port。</summary>
    public int Port { get; init; }
    /// <summary>發現來源。</summary>
    public CandidateSource Source { get; init; }
    /// <summary>發現時間。</summary>
    public DateTime DiscoveredAt { get; init; } = DateTime.UtcNow;
    /// <summary>最近一次 probe 延遲（ms）。-1 表示未探測。</summary>
    public long LastProbeLatencyMs { get; set; } = -1;
    /// <summary>是否已通過 UDP probe 確認。</summary>
    public bool IsProbed { get; set; }
    /// <summary>來源優先級（數字越小越優先）。</summary>
    public int Priority => Source switch
    {
        CandidateSource.Cache => 0,
        CandidateSource.Mdns => 1,
        CandidateSource.UdpBeacon => 1,
        CandidateSource.Ssdp => 2,
        CandidateSource.UpnP => 3,
        CandidateSource.AdaptiveScan => 4,
        _ => 5,
    };
    /// <summary>唯一鍵（用於去重）。</summary>
    public string Key => $"{(Ttid.Length >= 8 ? Ttid.Substring(0, 8) : Ttid)}@{IpAddress}:{Port}";
    /// <summary>
    /// Shows the source together with its derived priority, so a Cache candidate that has not been
    /// probed prints as "[Cache→P0] ip:port probe=-1ms".
    /// </summary>
    public override string ToString() => $"[{Source}→P{Priority}] {IpAddress}:{Port} probe={LastProbeLatencyMs}ms";
}
// ──────────────────────────────────────────────
// PeerCacheEntry — peer_cache.json 序列化模型
// ──────────────────────────────────────────────
/// <summary>peer_cache.json 中的單一 peer 快取條目。</summary>
public sealed class PeerCacheEntry
{
    /// <summary>
    /// The fixed camelCase JSON names keep the peer_cache.json format separate from the C# property
    /// names.
    /// </summary>
    [JsonPropertyName("ttid")]
    public string Ttid { get; set; } = string.Empty;
    [JsonPropertyName("alias")]
    public string Alias { get; set; } = string.Empty;
    [JsonPropertyName("ipList")]
    public List<string> IpList { get; set; } = new List<string>();
    [JsonPropertyName("port")]
    public int Port { get; set; }
    /// <summary>
    /// The MinValue default makes a record that was never seen count as expired for any
    /// validityDays, and gives it an LruScore close to zero.
    /// </summary>
    [JsonPropertyName("lastSeenUtc")]
    public DateTime LastSeenUtc { get; set; } = DateTime.MinValue;
    [JsonPropertyName("successCount")]
    public int SuccessCount { get; set; }
    /// <summary>是否已過期（超過 validityDays）。</summary>
    public bool IsExpired(int validityDays) =>
        (DateTime.UtcNow - LastSeenUtc).TotalDays > validityDays;
    /// <summary>記錄成功連線，更新 IP 排序 + 成功計數。</summary>
    public void RecordSuccess(string ip, int port)
    {
        // One port is kept for all IPs in the list, so a success on one IP replaces the port used
        // by the others.
        Port = port;
        LastSeenUtc = DateTime.UtcNow;
        SuccessCount++;
        // 將此 IP 提到最前面
        IpList.Remove(ip);
        // The Remove above does nothing when the IP is new, and otherwise ensures the IP appears
        // only once, at the front. For example, [A,B,C,D,E] with a success on F becomes
        // [F,A,B,C,D,E] and is then cut to [F,A,B,C,D].
        IpList.Insert(0, ip);
        // 限制 IP 列表長度
        if (IpList.Count > 5) IpList.RemoveRange(5, IpList.Count - 5);
    }
    /// <summary>
    /// The score is computed and left out of the JSON, so it is never written to or read from
    /// peer_cache.json.
    /// </summary>
    [JsonIgnore]
    public double LruScore
    {
        get
        {
            double daysSinceSeen = (DateTime.UtcNow - LastSeenUtc).TotalDays;
            // The 1.0 avoids dividing by zero for an entry seen just now. For example, 10
            // successes seen 4 days ago give 10/5 = 2.0, and the same count seen today gives about
            // 10.
            return SuccessCount / (1.0 + daysSinceSeen);
        }
    }
}
// ──────────────────────────────────────────────
// ProConnectionState — 連線狀態（運行時）
// ──────────────────────────────────────────────
/// <summary>Pro Connect 的連線狀態快照。</summary>
public sealed class ProConnectionState
{
    /// <summary>目標 TTID。</summary>
    public string Ttid { get; init; } = string.Empty;
    /// <summary>目前連線路徑。</summary>
    public CandidateEntry? ActivePath { get; set; }
    /// <summary>平滑後的平均 RTT（ms）。</summary>
    public double AverageRttMs { get; set; }
    /// <summary>封包損失率（0.0–1.0）。</summary>
    public double PacketLossRate { get; set; }
    /// <summary>候選路徑列表（排序後）。</summary>
    public IReadOnlyList<CandidateEntry> BackupCandidates { get; set; } = Array.Empty<CandidateEntry>();
    /// <summary>最後路徑切換時間。</summary>
    public DateTime? LastPathSwitchedAt { get; set; }
    /// <summary>累計路徑切換次數。</summary>
    public int PathSwitchCount { get; set; }
    /// <summary>來源發現方式。</summary>
    public CandidateSource DiscoverySource { get; set; } = CandidateSource.UdpBeacon;
    /// <summary>是否使用了極速啟動快取。</summary>
    public bool CacheHit { get; set; }
}
// ──────────────────────────────────────────────
// PathHealthSnapshot — 路徑健康快照（用於前端）
// ──────────────────────────────────────────────
/// <summary>單一路徑的即時健康快照。</summary>
public sealed class PathHealthSnapshot
{
    public string PathKey { get; init; } = string.Empty;
    public double AverageRttMs { get; init; }
    public double PacketLossRate { get; init; }
    public double QualityScore { get; init; }
    public DateTime SampledAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// -1 means no RTT sample yet, the same convention CandidateEntry uses for an unprobed latency.
    /// </summary>
    public long LastRttMs { get; init; } = -1;
    public int ConsecutiveTimeouts { get; init; }
    /// <summary>
    /// Arms are checked top-down and the first match wins. 0.6 gives Good, exactly 0.3 gives
    /// Degraded, and negative scores or NaN fall through to Critical.
    /// </summary>
    public string QualityLabel => QualityScore switch
    {
        >= 0.8 => "Excellent",
        >= 0.55 => "Good",
        >= 0.3 => "Degraded",
        _ => "Critical",
    };
    /// <summary>
    /// Uses the same score bands as QualityLabel, so the label and color always agree, and returns
    /// a fixed ARGB hex string for each band.
    /// </summary>
    public string QualityColor => QualityScore switch
    {
        >= 0.8 => "#FF4CAF50",
        >= 0.55 => "#FF8BC34A",
        >= 0.3 => "#FFFF9800",
        _ => "#FFF44336",
    };
}
// ──────────────────────────────────────────────
// PathSwitchRecord — 路徑切換記錄
// ──────────────────────────────────────────────
public sealed class PathSwitchRecord
{
    public string Ttid { get; init; } = string.Empty;
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
    public string OldPath { get; init; } = string.Empty;
    public string NewPath { get; init; } = string.Empty;
    public PathSwitchReason Reason { get; init; }
    public long NewRttMs { get; init; }
    public bool Succeeded { get; init; }
    /// <summary>
    /// The TTID is cut to 8 characters only when it is longer than 8, but the ellipsis is always
    /// added. The result ends with ✓ or ✗ depending on Succeeded.
    /// </summary>
    public string Summary => $"[{OccurredAt:HH:mm:ss}] {(Ttid.Length > 8 ? Ttid.Substring(0, 8) : Ttid)}… {OldPath} → {NewPath} ({Reason}, {NewRttMs}ms) {(Succeeded ? "✓" : "✗")}";
}
