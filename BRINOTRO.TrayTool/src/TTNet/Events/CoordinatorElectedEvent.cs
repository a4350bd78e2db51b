namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>v2.1.5: Coordinator 选主完成事件</summary>
public sealed record CoordinatorElectedEvent(
    string CoordinatorTtid,
    string CoordinatorName,
    int Score,
    bool IsLocalNode)
    : TTNetEvent;
