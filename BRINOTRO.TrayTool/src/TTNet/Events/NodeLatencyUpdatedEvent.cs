namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 节点延迟更新事件
/// </summary>
public sealed record NodeLatencyUpdatedEvent(
    string Ttid,
    int RttMs,
    int AvgRttMs = 0) : TTNetEvent;
