namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>v2.1.5：手动添加对端事件</summary>
public sealed record ManualPeerAddedEvent(string IpOrHost) : TTNetEvent;

/// <summary>v2.1.5：移除手动对端事件</summary>
public sealed record ManualPeerRemovedEvent(string IpOrHost) : TTNetEvent;
