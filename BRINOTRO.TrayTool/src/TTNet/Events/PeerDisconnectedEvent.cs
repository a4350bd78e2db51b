namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// Peer 断开连接事件
/// </summary>
public sealed record PeerDisconnectedEvent(
    string Ttid,
    bool WasGraceful,
    string? Reason = null) : TTNetEvent;
