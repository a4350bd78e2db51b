/*
 * Holds one instance's connection state: the latest snapshot, connect and last-message times, the
 * message count and the live connection. Setters are internal, so only this assembly updates it.
 * IsStale compares UtcNow with LastMessageAt, defaulting to a 90-second limit when BranchConfig is
 * null. For example, a Connected session last heard from 120 s ago is stale, while a session never
 * heard from reports -1 and is never stale.
 */
using System;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// Branch 管理器中一个 instance 的连接会话
/// 管理连接状态、最后一次 snapshot、active connection 等
/// </summary>
public sealed class BranchSession
{
    public string InstanceId    { get; }
    public OcInstanceConfig Config { get; }

    public BranchConnectionStatus Status { get; internal set; }
    public BranchSnapshot? LatestSnapshot { get; internal set; }
    public DateTime?       ConnectedAt    { get; internal set; }
    public DateTime?       LastMessageAt  { get; internal set; }
    public long            TotalMessages  { get; internal set; }
    public string          RemoteAddress  { get; internal set; } = string.Empty;
    public string          ServiceVersion { get; internal set; } = string.Empty;
    public string          Label          { get; internal set; } = string.Empty;
    public string          LastError      { get; internal set; } = string.Empty;
    /// <summary>
    /// Kept internal so the live transport is not exposed on the public surface; it is null while
    /// no connection is attached.
    /// </summary>
    internal IBranchConnection? Connection { get; set; }

    public BranchSession(string instanceId, OcInstanceConfig cfg)
    {
        InstanceId = instanceId;
        Config     = cfg;
        // The label starts as the configured one and can later be replaced through the internal
        // setter.
        Label      = cfg.Label;
    }

    /// <summary>最后上报到现在的秒数；-1 = 从未上报</summary>
    public double SecondsSinceLastMessage =>
        LastMessageAt.HasValue
            ? (DateTime.UtcNow - LastMessageAt.Value).TotalSeconds
            : -1;

    /// <summary>是否超时（超过 alert_threshold_sec 未收到消息）</summary>
    public bool IsStale =>
        Status == BranchConnectionStatus.Connected &&
        SecondsSinceLastMessage > (Config.BranchConfig?.AlertThresholdSec ?? 90);
}
