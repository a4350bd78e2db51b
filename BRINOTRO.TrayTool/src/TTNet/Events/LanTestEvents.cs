namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>v2.1.5：LAN 互连测试开始事件</summary>
public sealed record LanTestStartedEvent(
    string TestBatchId,
    int PeerCount)
    : TTNetEvent;

/// <summary>v2.1.5：单次 peer 测试结果事件</summary>
public sealed record LanTestPeerResultEvent(
    string TestBatchId,
    string PeerTtid,
    string PeerName,
    bool Reachable,
    int AvgRttMs,
    bool BeaconReachable,
    string? ErrorDetail = null)
    : TTNetEvent;

/// <summary>v2.1.5：LAN 互连测试完成事件</summary>
public sealed record LanTestCompletedEvent(
    string TestBatchId,
    int TestedCount,
    int ReachableCount,
    int AvgRttMsOverall,
    string ReportMarkdown)
    : TTNetEvent;
