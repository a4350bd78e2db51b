namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// Peer 连接成功事件
/// </summary>
public sealed record PeerConnectedEvent(
    string Ttid,
    string IpAddress,
    int Port) : TTNetEvent;
