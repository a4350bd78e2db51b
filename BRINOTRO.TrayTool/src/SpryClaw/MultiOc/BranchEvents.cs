using BRINOTRO.TrayTool.SpryClaw.Orchestration;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>Branch 连接状态变化事件</summary>
public sealed record BranchConnectionChangedEvent(
    string InstanceId,
    BranchConnectionStatus OldStatus,
    BranchConnectionStatus NewStatus,
    string Label,
    string Reason
) : SpryEvent;

/// <summary>收到新 snapshot 事件</summary>
public sealed record BranchSnapshotReceivedEvent(
    string InstanceId,
    BranchSnapshot Snapshot
) : SpryEvent;
