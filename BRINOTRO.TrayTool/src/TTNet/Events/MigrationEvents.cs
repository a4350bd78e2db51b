/*
 * Immutable event records for moving something from a source TTID to a destination TTID, each tied
 * together by a MigrationId and derived from TTNetEvent.
 */
namespace BRINOTRO.TrayTool.TTNet.Events;

public sealed record MigrationProposedEvent(
    string SrcTtid,
    string DstTtid,
    string MigrationId,
    string TransitionType,
    int DstScreenIndex,
    float DstPosX,
    float DstPosY,
    DateTime ExpiresAt) : TTNetEvent;

public sealed record MigrationReadyEvent(
    string MigrationId,
    string SrcTtid,
    string DstTtid) : TTNetEvent;

/// <summary>
/// ReasonDetail defaults to null, so a nack can carry only a ReasonCode.
/// </summary>
public sealed record MigrationNackedEvent(
    string MigrationId,
    string DstTtid,
    string ReasonCode,
    string? ReasonDetail = null) : TTNetEvent;

/// <summary>
/// FailReason defaults to null and is separate from the Success flag.
/// </summary>
public sealed record MigrationCompletedEvent(
    string MigrationId,
    string SrcTtid,
    string DstTtid,
    bool Success,
    string? FailReason = null) : TTNetEvent;

public sealed record MigrationAbortedEvent(
    string MigrationId,
    string AbortingTtid,
    string ReasonCode) : TTNetEvent;
