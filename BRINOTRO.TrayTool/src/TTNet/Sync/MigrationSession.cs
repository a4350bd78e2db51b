/*
 * Tracks one migration exchange with a peer: its id, role, current phase and an optional proposal,
 * plus a one-shot timer that runs the supplied callback when the timeout elapses unless it is
 * pushed out first. Phase writes go through a single-slot semaphore, so TryTransitionAsync works
 * as a compare-and-set that moves only from the expected phase.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.TTNet.Sync;

/// <summary>
/// Represents one active P2P migration session (either initiator or responder side).
/// Handles core migration state and timeout tracking.
/// </summary>
internal sealed class MigrationSession : IDisposable
{
public string MigrationId { get; }
public string PeerTtid    { get; }
public bool   IsInitiator { get; }
public MigrationPhase Phase { get; private set; }
public DateTime StartedAt   { get; } = DateTime.UtcNow;
public MigrationProposalBody? Proposal { get; set; }

private CancellationTokenSource? _timeoutCts;
private readonly SemaphoreSlim _lock = new(1, 1);

public MigrationSession(string migId, string peerTtid, bool isInitiator, int timeoutMs, Action onTimeout)
{
    MigrationId = migId;
    PeerTtid    = peerTtid;
    IsInitiator = isInitiator;
    _timeoutCts = new CancellationTokenSource();
    _timeoutCts.Token.Register(onTimeout);
    _timeoutCts.CancelAfter(timeoutMs);
}

public async Task<bool> TryTransitionAsync(MigrationPhase from, MigrationPhase to, CancellationToken ct = default)
{
    await _lock.WaitAsync(ct).ConfigureAwait(false);
    try
    {
        if (Phase != from) return false;
        Phase = to;
        return true;
    }
    finally { _lock.Release(); }
}

public void SetPhase(MigrationPhase phase)
{
    _lock.Wait();
    try { Phase = phase; }
    finally { _lock.Release(); }
}

/// <summary>
/// This pushes the timer to infinity instead of cancelling the source, because cancelling it would
/// run the registered timeout callback.
/// </summary>
public void CancelTimeout() => _timeoutCts?.CancelAfter(Timeout.Infinite);

public void Dispose()
{
    _timeoutCts?.Dispose();
    _timeoutCts = null;
    _lock.Dispose();
}
}
