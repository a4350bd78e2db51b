namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>v2.1.5：Coordinator 失连事件</summary>
public sealed record CoordinatorLostEvent(
    string PreviousCoordinatorTtid,
    string Reason)
    : TTNetEvent;
