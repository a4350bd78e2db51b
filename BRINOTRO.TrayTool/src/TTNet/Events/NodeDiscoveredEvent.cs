using System;

namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>节点被发现事件</summary>
/// <param name="Ttid">节点 TTID</param>
/// <param name="DisplayName">节点显示名</param>
/// <param name="Source">节点来源</param>
/// <param name="IpAddress">节点 IP 地址</param>
/// <param name="Port">节点端口</param>
public sealed record NodeDiscoveredEvent(string Ttid, string DisplayName, string Source, string IpAddress, int Port) : TTNetEvent;

/// <summary>节点丢失事件</summary>
/// <param name="Ttid">节点 TTID</param>
/// <param name="DisplayName">节点显示名</param>
/// <param name="LastSeenAt">最后见到时间</param>
public sealed record NodeLostEvent(string Ttid, string DisplayName, DateTime LastSeenAt) : TTNetEvent;
