namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 节点状态变化事件
/// </summary>
public sealed record NodeStateChangedEvent(
    string Ttid,
    TTNodeState OldState,
    TTNodeState NewState,
    string? Reason = null) : TTNetEvent;
