using System;
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// 从 BranchService 插件通过 WebSocket 推过来的结构化快照
/// 每次收到 branch.snapshot / branch.health / branch.update 消息都会生成一份
/// </summary>
public sealed class BranchSnapshot
{
    /// <summary>
    /// Defaults to empty rather than null, so readers can compare it without a null check.
    /// </summary>
    public string InstanceId  { get; init; } = string.Empty;
    public string SnapshotId  { get; init; } = string.Empty;  // 幂等去重用
    public string ProbedAt    { get; init; } = string.Empty;

    // 核心健康
    public int    HealthScore { get; init; }          // 0-100，-1 表示未知
    public string OcState     { get; init; } = "Unknown"; // Running / Stopped / Unknown
    public string HealthLabel { get; init; } = "Unknown"; // 健康 / 警告 / 不健康 / Unknown

    // WS 信息（来自插件 branch 内部的 ws.ts 状态）
    public double WsLatencyMs { get; init; } = -1;       // WS RTT ms；-1 = 未知
    public bool   WsConnected { get; init; }             // 插件当前是否连着 oc WS

    // 实例信息
    public int    ChannelCount { get; init; } = -1;
    /// <summary>
    /// -1 means not reported, the same convention as ChannelCount.
    /// </summary>
    public int    AgentCount   { get; init; } = -1;
    public string OcVersion    { get; init; } = string.Empty;
    public string LocalIp      { get; init; } = string.Empty;
    public string PublicIp     { get; init; } = string.Empty;
    public string Hostname     { get; init; } = string.Empty;
    public string ServerOs     { get; init; } = string.Empty;

    // 配对 / 认证状态
    public bool   AuthOk       { get; init; }

    // 告警
    public List<BranchAlert> Alerts { get; init; } = new();

    // 趋势窗口（最近 N 次 snapshot 的统计）
    public BranchTrend? Trend { get; init; }

    // 服务版本（来自插件）
    public string ServiceVersion { get; init; } = string.Empty;

    // 收到时间
    public DateTime ReceivedAt { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// One alert carried inside a snapshot; Level falls back to INFO when it is not set.
/// </summary>
public sealed class BranchAlert
{
    public string Key        { get; init; } = string.Empty;
    public string Level      { get; init; } = "INFO";   // DANGER / WARNING / INFO
    public string Message    { get; init; } = string.Empty;
    public string Suggestion { get; init; } = string.Empty;
}

/// <summary>
/// Window statistics attached to a snapshot; Trend is nullable on the snapshot, so null means no
/// trend was sent.
/// </summary>
public sealed class BranchTrend
{
    public int    Count       { get; init; }
    public double AvgScore    { get; init; }
    public int    MinScore    { get; init; }
    public int    MaxScore    { get; init; }
    public double RecentAvg   { get; init; }
    public int    RecentMin   { get; init; }
}
