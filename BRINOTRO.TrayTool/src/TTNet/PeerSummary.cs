using System;
using System.Collections.Concurrent;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet;

/// <summary>
/// Peer 连接摘要数据结构。
/// </summary>
public sealed record PeerStatusSummary(
    string   Ttid,
    string   DisplayName,
    int      LatencyMs,
    bool     IsHandshaked,
    DateTime ConnectedAt);
/// <summary>
/// TTNet 节点连接状态变化事件。
/// </summary>
/// <param name="ConnectedCount">已连接节点数。</param>
/// <param name="Level">节点状态级别。</param>
/// <param name="LevelLabel">节点状态文字。</param>
public sealed record TTNetPeerStatusChangedEvent(
    int             ConnectedCount,
    PeerStatusLevel Level,
    string          LevelLabel) : TTNetEvent;
