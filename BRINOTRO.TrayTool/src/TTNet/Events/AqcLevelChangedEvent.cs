#pragma warning disable IDE0130
namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>状态级别变更事件。</summary>
public sealed record AqcLevelChangedEvent(
	PeerStatusLevel OldLevel,
	PeerStatusLevel NewLevel,
	int BroadcastIntervalMs,
	bool RelayThrottled
) : TTNetEvent;
