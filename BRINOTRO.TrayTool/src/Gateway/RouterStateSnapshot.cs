namespace BRINOTRO.TrayTool.Gateway;

using System;
using System.Collections.Generic;

/// <summary>
/// Immutable snapshot of the unified AI router state — safe to pass across thread boundaries.
/// </summary>
public sealed record RouterStateSnapshot(
    string ActiveAgentSlotId,
    string ActiveChatSlotId,
    IReadOnlyList<BackendSlotSnapshot> Slots,
    DateTimeOffset LastFullProbeTime,
    string Mode);

/// <summary>
/// Event payload for router state changes.
/// </summary>
public sealed class RouterStateChangedEventArgs : EventArgs
{
    public RouterStateSnapshot Snapshot { get; }
    public string Reason { get; }

    /// <summary>
    /// Holds the references as given; the snapshot and reason are not checked for null, so handlers
    /// should not assume either is set.
    /// </summary>
    public RouterStateChangedEventArgs(RouterStateSnapshot snapshot, string reason)
    {
        Snapshot = snapshot;
        Reason = reason;
    }
}
