#pragma warning disable IDE0130
namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>LAN Hub Leader 变更（选举或 peer 掉线触发）。</summary>
public sealed record SignalHubLeaderChangedEvent(string NewLeaderTtid, int NewHubPort) : TTNetEvent;

/// <summary>任意 SignalHub 事件到达（本机产生 or 远端转发）。</summary>
public sealed record SignalHubEventReceivedEvent(
	BRINOTRO.TrayTool.TTNet.Plus.Signal.SignalHubEventEntry Entry
) : TTNetEvent;
