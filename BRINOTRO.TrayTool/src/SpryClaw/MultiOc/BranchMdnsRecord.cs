/*
 * Holds one branch found by mDNS on the local network. The advertised fields are set once when the
 * record is created. LastSeenAt stays settable so it can be refreshed when the same branch is seen
 * again.
 */
using System;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// Branch mDNS 广播记录（本地局域网发现）。
/// </summary>
public sealed class BranchMdnsRecord
{
    /// <summary>
    /// Identity of the record, built from three fields. For example, Host "h", Port 18880 and
    /// InstanceId "a" give "h:18880:a", so records that agree on these three share a Key.
    /// </summary>
    public string Key        => $"{Host}:{Port}:{InstanceId}";
    public string Host              { get; init; } = "";
    public int    Port              { get; init; } = 18880;
    public int    AgentPort         { get; init; } = 18881;
    public string ServiceInstanceName { get; init; } = "";
    public string InstanceId        { get; init; } = "";
    public string Version           { get; init; } = "";
    public string Hostname          { get; init; } = "";
    public string OcState           { get; init; } = "";
    public string Platform          { get; init; } = "";
    public DateTimeOffset FirstSeenAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset LastSeenAt  { get; set;  } = DateTimeOffset.UtcNow;

    public override string ToString()
        => $"[mDNS] {ServiceInstanceName} @ {Host}:{Port} agent={AgentPort} id={InstanceId}";
}
