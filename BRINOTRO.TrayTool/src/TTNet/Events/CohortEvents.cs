namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// Fired when a cohort is successfully formed and the leader sends CohortConfirm.
/// </summary>
/// <param name="CohortId">The cohort UUID (for correlation with logs).</param>
/// <param name="MemberCount">Number of confirmed members.</param>
public sealed record CohortJoinedEvent(
    string CohortId,
    int MemberCount)
    : TTNetEvent;

/// <summary>
/// Fired when a new member joins an established session cohort.
/// </summary>
/// <param name="Ttid">TTID of the member that just joined.</param>
/// <param name="DisplayName">Friendly name of the new member.</param>
/// <param name="TotalMembers">Total number of members in the cohort after this join.</param>
public sealed record CohortMemberJoinedEvent(
    string Ttid,
    string DisplayName,
    int TotalMembers)
    : TTNetEvent;

/// <summary>
/// Fired when a member leaves an established session cohort.
/// </summary>
/// <param name="Ttid">TTID of the member that left.</param>
/// <param name="DisplayName">Friendly name of the member that left.</param>
/// <param name="Reason">Reason for departure: "heartbeat-timeout", "graceful", "kicked".</param>
/// <param name="RemainingMembers">Number of members remaining in the cohort.</param>
public sealed record CohortMemberLeftEvent(
    string Ttid,
    string DisplayName,
    string Reason,
    int RemainingMembers)
    : TTNetEvent;

/// <summary>
/// Fired when the cohort session leader changes (election or handover).
/// </summary>
/// <param name="NewLeaderTtid">TTID of the new session leader.</param>
/// <param name="NewLeaderName">Friendly name of the new session leader.</param>
/// <param name="IsLocalNode">True if the local node is the new leader.</param>
public sealed record CohortSessionLeaderChangedEvent(
    string NewLeaderTtid,
    string NewLeaderName,
    bool IsLocalNode)
    : TTNetEvent;

/// <summary>
/// Fired when the cohort is about to dissolve.
/// </summary>
/// <param name="CohortId">The cohort that is dissolving.</param>
public sealed record CohortDissolvingEvent(
    string CohortId)
    : TTNetEvent;

/// <summary>
/// Progress event published during cohort-level Switch operations (VDS switch, audio switch, etc.).
/// Enables GUI progress dialog for cohort switch operations.
/// </summary>
/// <param name="Phase">Current phase of the operation.</param>
/// <param name="ProgressPercent">Overall progress 0–100.</param>
/// <param name="PeerName">Display name of the node being operated on (for remote contributions/votes).</param>
public sealed record CohortProgressEvent(
    CohortPhase Phase,
    int ProgressPercent,
    string? PeerName = null)
    : TTNetEvent;
