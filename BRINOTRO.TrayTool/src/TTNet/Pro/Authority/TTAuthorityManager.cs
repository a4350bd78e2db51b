/*
 * Decides which node in a cohort holds authority by using epoch-numbered tokens that are claimed
 * locally, weighed against peer claims and sent out through a pluggable broadcast callback. Start
 * records the local TTID, subscribes to cohort-state deltas and peer disconnections, and starts a
 * 100 ms loop that releases idle local authority and clears remote holders that have gone silent.
 * Each local claim increments a Lamport-style epoch. Observed peer epochs below the overflow guard
 * also raise that epoch, so the next local claim exceeds the highest such epoch seen. The current
 * token sits in one volatile field that readers snapshot once, and epoch changes are serialized by
 * locking the instance. Manual follow mode blocks most local claims, and accepted changes are
 * published on the event bus.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Pro.Authority;

public sealed class TTAuthorityManager : IAsyncDisposable
{
    /// <summary>
    /// Lazy singleton behind a private constructor. Start and DisposeAsync each run their bodies at
    /// most once, so a disposed Instance cannot be started again.
    /// </summary>
    private static readonly Lazy<TTAuthorityManager> _inst = new(() => new());
    public static TTAuthorityManager Instance => _inst.Value;

    /// <summary>
    /// Idle timeout in milliseconds for each claim reason, indexed by the reason's integer value. A
    /// negative entry means the hold never times out. The six entries match the 0..5 clamp in
    /// AuthorityClaimBody.ToToken. Entries can be changed in place, but the length cannot.
    /// </summary>
    public long[] IdleTimeouts { get; } = [0, 5_000, 3_000, -1, 2_000, 500];

    /// <summary>
    /// Minimum gap between claims that reach the epoch increment. For example, with 100, a claim at
    /// 1000 ms followed by one at 1050 ms is refused because 50 &lt; 100.
    /// </summary>
    public int ClaimRateLimitMs { get; set; } = 100;

    private const string Tag = "[AuthMgr]";
    private const int ScanIntervalMs = 100;

    /// <summary>
    /// Hint carried by the zero-epoch claim that is broadcast after the local epoch hits the
    /// overflow guard and is reset. Peers receiving it reset their own epoch if it is also
    /// close to the limit.
    /// </summary>
    private const string EpochResetHint = "epoch-reset";
    private volatile AuthorityToken _current  = AuthorityToken.Empty;
    private volatile string         _localTtid = string.Empty;
    /// <summary>
    /// Lamport-style counter. It is only modified under lock(this), in ClaimAuthority, OnPeerClaim
    /// and MergeObservedEpoch.
    /// </summary>
    private          long           _localEpoch;
    /// <summary>
    /// Leaves a billion of headroom below long.MaxValue. Once the epoch reaches this value, the
    /// next local claim restarts from SafeEpochResetBase.
    /// </summary>
    private const    long           EpochHardLimit      = long.MaxValue - 1_000_000_000L;
    private const    long           SafeEpochResetBase  = 1_000_000L;
    private          long           _lastClaimMs;
    /// <summary>
    /// Time of the last local grant or same-reason refresh. Both the idle timeout and the held time
    /// in the diagnostic summary are measured from it.
    /// </summary>
    private          long           _authorityGrantedAtMs;
    /// <summary>
    /// Non-null while following a chosen TTID. Only GameMechanics claims get through in that mode.
    /// </summary>
    private volatile string?        _manualFollowTtid;

    /// <summary>
    /// Tracks the UTC millisecond timestamp of the most recent claim received from the current
    /// remote authority holder. Used by the stale-authority sweep in
    /// <see cref="CheckIdleTimeout"/> to release cached authority from peers that went silent.
    /// </summary>
    private long _remoteTokenSeenAtMs;

    /// <summary>
    /// Maximum silence before a cached remote authority token is considered stale.
    /// </summary>
    private const long RemoteTokenStaleMs = 35_000L;

    /// <summary>When a higher-epoch peer claim is accepted, it is re-broadcast once so the new
    /// authority reaches all direct peers. Dedup prevents relay storms.</summary>
    private volatile string         _lastRelayedKey = string.Empty;

    /// <summary>
    /// Diagnostic counters. They are written with Interlocked and read through Volatile.Read in the
    /// public properties.
    /// </summary>
    private int _claimsSent;
    private int _claimsReceived;
    private int _claimsYielded;
    private int _epochContested;

    private IDisposable? _cohortDeltaSub;
    private IDisposable? _peerDiscSub;
    private CancellationTokenSource? _cts;
    private Task? _scanTask;
    /// <summary>
    /// Stored as ints so that CompareExchange and Exchange can gate Start and DisposeAsync.
    /// </summary>
    private volatile int _started;
    private volatile int _disposed;

    private TTAuthorityManager() { }

    /// <summary>Callback for broadcasting a local claim to peers.</summary>
    public Func<AuthorityClaimBody, CancellationToken, Task>? BroadcastClaimAsync { get; set; }

    /// <summary>Returns the local Cohort TTID hex.</summary>
    public Func<string?>? GetLocalTtid { get; set; }

    public AuthorityToken Current => _current;
    public bool IsLocalAuthority
    {
        get
        {
            // Snapshot the token once so that all three checks see the same token.
            var token = _current;
            return !string.IsNullOrEmpty(token.AuthorityTtid) &&
                   token.AuthorityTtid == _localTtid &&
                   token.Reason != AuthReason.None;
        }
    }

    public bool IsManualFollowMode => _manualFollowTtid is not null;
    /// <summary>
    /// An explicit follow target takes precedence over the cached holder. The result is null while
    /// this node holds authority.
    /// </summary>
    public string? FollowingTtid => !IsLocalAuthority ? (_manualFollowTtid ?? _current.AuthorityTtid) : null;

    public int ClaimsSent => Volatile.Read(ref _claimsSent);
    public int ClaimsReceived => Volatile.Read(ref _claimsReceived);
    public int ClaimsYielded => Volatile.Read(ref _claimsYielded);
    public int EpochContested => Volatile.Read(ref _epochContested);

    public void Start(string localTtid)
    {
        // A second call is ignored, even when it passes a different TTID.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
        // Set before subscribing, so OnCohortStateDelta can filter out this node's own token from
        // the first event onward.
        _localTtid = localTtid;

        _cohortDeltaSub = TTNetEventBus.Instance.Subscribe<CohortStateDeltaReceivedEvent>(OnCohortStateDelta);
        _peerDiscSub    = TTNetEventBus.Instance.Subscribe<PeerDisconnectedEvent>(OnPeerDisconnected);
        _cts      = new CancellationTokenSource();
        _scanTask = Task.Run(() => IdleScanLoopAsync(_cts.Token), _cts.Token);

        TTNetLogger.Info(TTNetTag.Authority, $"{Tag} Started. LocalTtid={SafeShort(localTtid)}… Epoch=0");
    }

    /// <summary>
    /// Returns true when authority is newly granted or refreshed. Returns false when disposed, not
    /// started, blocked by manual follow or rate-limited.
    /// </summary>
    public bool ClaimAuthority(AuthReason reason, string? hint = null)
    {
        if (Volatile.Read(ref _disposed) != 0) return false;
        var local = _localTtid;
        if (string.IsNullOrEmpty(local)) return false;
        if (_manualFollowTtid is not null && reason != AuthReason.GameMechanics)
        {
            TTNetLogger.Debug(TTNetTag.Authority, $"{Tag} ClaimAuthority({reason}) blocked: ManualFollow to {SafeShort(_manualFollowTtid)}…");
            return false;
        }

        var now      = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var lastMs   = Volatile.Read(ref _lastClaimMs);
        if (now - lastMs < ClaimRateLimitMs)
        {
            TTNetLogger.Trace(TTNetTag.Authority, $"{Tag} ClaimAuthority({reason}) rate-limited ({now - lastMs}ms < {ClaimRateLimitMs}ms)");
            return false;
        }

        var current = _current;
        // When already held at an equal or higher reason, only the idle timer is refreshed: no new
        // epoch, no broadcast, no rate-limit stamp. The comparison relies on the enum's numeric
        // order. ManualLock always goes on to take a fresh epoch.
        if (current.AuthorityTtid == local && current.Reason >= reason && reason != AuthReason.ManualLock)
        {
            Interlocked.Exchange(ref _authorityGrantedAtMs, now);
            return true;
        }

        Interlocked.Exchange(ref _lastClaimMs, now);

        bool epochResetPending = false;
        long nextEpoch;
        // The reset and the increment share one lock so that a peer merge or reset cannot slip
        // between them. For example, at the limit the epoch becomes 1_000_000 and this claim gets
        // 1_000_001.
        lock (this)
        {
            if (_localEpoch >= EpochHardLimit)
            {
                TTNetLogger.Warning(TTNetTag.Authority,
                    $"{Tag} Epoch overflow guard triggered: resetting from {_localEpoch} → {SafeEpochResetBase}");
                _localEpoch     = SafeEpochResetBase;
                epochResetPending = true;
            }
            nextEpoch = Interlocked.Increment(ref _localEpoch);
        }

        // The zero-epoch reset notice is handed to BroadcastClaim before the new token.
        // MergeObservedEpoch on peers ignores its epoch of 0.
        if (epochResetPending)
        {
            BroadcastClaim(new AuthorityToken
            {
                AuthorityTtid = local,
                Epoch         = 0L,
                Reason        = AuthReason.None,
                GrantedAtMs   = now,
                Hint          = EpochResetHint,
            });
        }

        var token = new AuthorityToken
        {
            AuthorityTtid = local,
            Epoch         = nextEpoch,
            GrantedAtMs   = now,
            Reason        = reason,
            Hint          = hint
        };

        // The token is stored before the event and the broadcast, so handlers and IsLocalAuthority
        // already see it.
        _current = token;
        Interlocked.Exchange(ref _authorityGrantedAtMs, now);
        Interlocked.Increment(ref _claimsSent);

        TTNetLogger.Info(TTNetTag.Critical,
            $"{Tag} ClaimAuthority → Epoch={nextEpoch} Reason={reason} Hint={hint ?? "—"} " +
            $"local={SafeShort(local)}…");

        TTNetEventBus.Instance.Publish(new AuthorityClaimedEvent(local, nextEpoch, reason, hint, IsLocal: true));
        BroadcastClaim(token);
        return true;
    }

    /// <summary>
    /// Only the local holder can release. The outgoing token keeps the held epoch but carries
    /// Reason None, so peers take OnPeerClaim's release path and drop their cached copy.
    /// </summary>
    public void ReleaseAuthority()
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        var current = _current;
        var local   = _localTtid;

        if (current.AuthorityTtid != local) return;
        var releaseMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _current = AuthorityToken.Empty;

        TTNetLogger.Info(TTNetTag.Authority,
            $"{Tag} ReleaseAuthority. Epoch={current.Epoch} Reason={current.Reason} " +
            $"held={releaseMs - current.GrantedAtMs}ms");

        TTNetEventBus.Instance.Publish(new AuthorityReleasedEvent(local, current.Epoch, current.Reason));
        BroadcastClaim(new AuthorityToken
        {
            AuthorityTtid = local,
            Epoch         = current.Epoch,
            Reason        = AuthReason.None,
            GrantedAtMs   = releaseMs,
            Hint          = "release"
        });
    }

    /// <summary>
    /// Returns true only when the peer token replaces the current one and is relayed.
    /// </summary>
    public bool OnPeerClaim(AuthorityToken peerToken)
    {
        if (Volatile.Read(ref _disposed) != 0) return false;
        var local = _localTtid;

        Interlocked.Increment(ref _claimsReceived);
        // Merged before any decision, so even releases and rejected claims push the local epoch
        // up.
        MergeObservedEpoch(peerToken.Epoch);

        var current = _current;

        // The same remote holder re-asserting the same epoch acts as a heartbeat that keeps the
        // stale sweep away.
        if (!string.IsNullOrEmpty(current.AuthorityTtid) &&
            current.AuthorityTtid != local &&
            peerToken.AuthorityTtid == current.AuthorityTtid &&
            peerToken.Epoch == current.Epoch)
        {
            Interlocked.Exchange(ref _remoteTokenSeenAtMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        if (peerToken.Reason == AuthReason.None)
        {
            if (peerToken.Hint == EpochResetHint)
            {
                lock (this)
                {
                    // The reset is adopted only when the local epoch is at least half the hard
                    // limit, so nodes far from overflow keep their counters.
                    if (_localEpoch >= EpochHardLimit / 2)
                    {
                        TTNetLogger.Warning(TTNetTag.Authority,
                            $"{Tag} Peer {SafeShort(peerToken.AuthorityTtid)}… signalled epoch-reset; " +
                            $"adopting local reset {_localEpoch} → {SafeEpochResetBase}");
                        _localEpoch = SafeEpochResetBase;
                    }
                }
                if (current.AuthorityTtid == peerToken.AuthorityTtid)
                    _current = AuthorityToken.Empty;
                return false;
            }
            // A plain release clears the token only if the releasing node is the one cached as
            // holder.
            if (current.AuthorityTtid == peerToken.AuthorityTtid)
            {
                _current = AuthorityToken.Empty;
                TTNetLogger.Debug(TTNetTag.Authority,
                    $"{Tag} Peer {SafeShort(peerToken.AuthorityTtid)}… released authority (Epoch={peerToken.Epoch})");
            }
            return false;
        }

        // While this node holds authority, Win decides. A tie on epoch is counted as contested
        // whichever side wins.
        if (current.AuthorityTtid == local)
        {
            if (current.Win(peerToken) == current)
            {
                if (current.Epoch == peerToken.Epoch)
                    Interlocked.Increment(ref _epochContested);

                TTNetLogger.Debug(TTNetTag.Authority,
                    $"{Tag} Peer claim rejected: {current} beats {peerToken}");
                return false;
            }
            else
            {
                Interlocked.Increment(ref _claimsYielded);
                TTNetLogger.Info(TTNetTag.Authority,
                    $"{Tag} Yielding to peer: {peerToken} beats {current}");
            }
        }
        else if (current.Win(peerToken) == current &&
                 !string.IsNullOrEmpty(current.AuthorityTtid))
        {
            // A different remote holder that wins stays in place. An empty current skips this
            // branch, so any claim with a reason is accepted when nobody holds authority.
            TTNetLogger.Debug(TTNetTag.Authority,
                $"{Tag} Peer claim {peerToken} loses to current {current} (not local)");
            return false;
        }

        // Stamping the seen time here makes the 35 s stale window count from acceptance.
        _current = peerToken;
        Interlocked.Exchange(ref _remoteTokenSeenAtMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        TTNetLogger.Info(TTNetTag.Critical,
            $"{Tag} Authority accepted from peer {SafeShort(peerToken.AuthorityTtid)}… " +
            $"Epoch={peerToken.Epoch} Reason={peerToken.Reason} Hint={peerToken.Hint ?? "—"}");

        TTNetEventBus.Instance.Publish(new AuthorityClaimedEvent(
            peerToken.AuthorityTtid, peerToken.Epoch, peerToken.Reason, peerToken.Hint, IsLocal: false));

        RelayAcceptedClaim(peerToken);
        return true;
    }

    /// <summary>
    /// Broadcast a locally-accepted remote claim to direct peers so all nodes converge.
    /// Idempotent per <c>TTID:Epoch</c> — <see cref="BroadcastClaim"/> is called at most once per pair.
    /// </summary>
    private void RelayAcceptedClaim(AuthorityToken token)
    {
        // Only the most recent key is remembered. A:5 then A:5 relays once, but A:5, B:6, A:5
        // forwards A:5 again.
        var key = $"{token.AuthorityTtid}:{token.Epoch}";
        if (_lastRelayedKey == key) return;
        _lastRelayedKey = key;

        TTNetLogger.Debug(TTNetTag.Authority,
            $"{Tag} [Relay] Forwarding accepted claim {SafeShort(token.AuthorityTtid)}… " +
            $"Epoch={token.Epoch} to direct peers (once).");

        BroadcastClaim(token);
    }

    public void ManualLock()
    {
        // Follow mode is cleared first, otherwise ClaimAuthority would refuse ManualLock.
        // ManualLock also skips the already-held shortcut, so a new epoch is broadcast unless the
        // claim is rate-limited.
        _manualFollowTtid = null;
        ClaimAuthority(AuthReason.ManualLock, "UserManualLock");
        TTNetLogger.Info(TTNetTag.Authority, $"{Tag} ManualLock activated.");
    }

    public void ManualFollow(string ttid)
    {
        // The follow target is set before releasing, so a claim attempted right after is already
        // blocked.
        _manualFollowTtid = ttid;
        if (IsLocalAuthority) ReleaseAuthority();
        TTNetLogger.Info(TTNetTag.Authority,
            $"{Tag} ManualFollow → {SafeShort(ttid)}… activated.");
    }

    public void ClearManualLock()
    {
        // Only follow mode is cleared. A held ManualLock token stays until it is released or
        // beaten by a peer.
        var wasManual = _manualFollowTtid is not null;
        _manualFollowTtid = null;
        TTNetLogger.Info(TTNetTag.Authority,
            $"{Tag} Manual override cleared. Mode=Dynamic (was {(wasManual ? "ManualFollow" : "ManualLock")})");
    }

    /// <summary>
    /// Raises the local epoch to the highest observed value. Zero epochs (reset notices) and values
    /// at or above the hard limit are ignored. For example, local 5 and observed 12 give 12, so the
    /// next local claim is 13. Jumps larger than 1000 are logged.
    /// </summary>
    private void MergeObservedEpoch(long observedEpoch)
    {
        if (observedEpoch <= 0) return;
        lock (this)
        {
            if (observedEpoch > _localEpoch && observedEpoch < EpochHardLimit)
            {
                if (observedEpoch - _localEpoch > 1_000)
                {
                    TTNetLogger.Info(TTNetTag.Authority,
                        $"{Tag} Lamport merge: localEpoch {_localEpoch} → {observedEpoch} " +
                        $"(observed from peer claim)");
                }
                _localEpoch = observedEpoch;
            }
        }
    }

    /// <summary>
    /// Listens for peer disconnections and immediately clears any cached authority token
    /// that originated from that node.
    /// </summary>
    private void OnPeerDisconnected(PeerDisconnectedEvent evt)
    {
        if (_disposed != 0) return;
        if (string.IsNullOrEmpty(evt.Ttid)) return;

        var current = _current;
        // Acts only when the node that disconnected is the cached holder. Any other disconnect
        // leaves the token alone.
        if (current.AuthorityTtid != evt.Ttid) return;

        _current = AuthorityToken.Empty;

        TTNetLogger.Info(TTNetTag.Authority,
            $"{Tag} [AU-002] Authority holder {SafeShort(evt.Ttid)}… disconnected " +
            $"(graceful={evt.WasGraceful}) — dangling token cleared " +
            $"(Epoch={current.Epoch} Reason={current.Reason}). Re-arbitration open.");

        TTNetEventBus.Instance.Publish(new AuthorityReleasedEvent(evt.Ttid, current.Epoch, current.Reason));
    }

    private void OnCohortStateDelta(CohortStateDeltaReceivedEvent evt)
    {
        if (evt.Authority is null) return;
        var token = evt.Authority;
        if (string.IsNullOrEmpty(token.AuthorityTtid)) return;
        // This node's own token is dropped so that its claims echoed back in deltas are not
        // treated as peer claims.
        if (token.AuthorityTtid == _localTtid) return;
        OnPeerClaim(token);
    }

    private async Task IdleScanLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay comes first. Cancellation throws here and ends the loop quietly.
                await Task.Delay(ScanIntervalMs, ct).ConfigureAwait(false);
                CheckIdleTimeout();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good, after which no idle releases or stale
            // sweeps run.
            TTNetLogger.Warning(TTNetTag.Authority, $"{Tag} IdleScanLoop unexpected error: {ex.Message}");
        }
    }

    private void CheckIdleTimeout()
    {
        var current = _current;
        var local   = _localTtid;

        // Stale remote authority sweep: a cached token from a remote peer that has not been
        // re-asserted within RemoteTokenStaleMs is cleared so re-arbitration can complete.
        if (!string.IsNullOrEmpty(current.AuthorityTtid) &&
            current.AuthorityTtid != local &&
            current.Reason != AuthReason.None)
        {
            var seenAt = Interlocked.Read(ref _remoteTokenSeenAtMs);
            var now    = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A seen time of 0 means the token was never stamped and is skipped. Otherwise, seen
            // at 100_000 and now 136_000 gives 36_000 > 35_000, so the token is cleared.
            if (seenAt > 0 && (now - seenAt) > RemoteTokenStaleMs)
            {
                _current = AuthorityToken.Empty;
                TTNetLogger.Warning(TTNetTag.Authority,
                    $"{Tag} [StaleSweep] Remote authority {SafeShort(current.AuthorityTtid)}… " +
                    $"Epoch={current.Epoch} not re-asserted for {(now - seenAt) / 1000}s — " +
                    $"token cleared, re-arbitration open.");
                TTNetEventBus.Instance.Publish(
                    new AuthorityReleasedEvent(current.AuthorityTtid, current.Epoch, current.Reason));
            }
            // Remote holders never reach the idle-timeout logic below, whether stale or not.
            return;
        }

        if (current.AuthorityTtid != local) return;
        if (current.Reason == AuthReason.None) return;

        int reasonIndex = (int)current.Reason;
        // The clamp in ToToken keeps peer reasons in range, so this guard only matters for reasons
        // outside 0..5.
        if (reasonIndex < 0 || reasonIndex >= IdleTimeouts.Length)
        {
            TTNetLogger.Warning(TTNetTag.Authority,
                $"{Tag} IdleTimeouts array out-of-range: Reason={current.Reason}(idx={reasonIndex}) " +
                $"array.Length={IdleTimeouts.Length}. Treating as no-timeout (infinite).");
            return;
        }

        long timeout = IdleTimeouts[reasonIndex];
        // A negative entry, such as index 3, holds authority until it is released or beaten.
        if (timeout < 0) return;

        long grantedAt = Volatile.Read(ref _authorityGrantedAtMs);
        long elapsed   = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - grantedAt;

        // For example, a reason mapped to 500 ms and granted at 10_000 is released at 10_500 or
        // later, unless a same-reason refresh moved grantedAt forward.
        if (elapsed >= timeout)
        {
            TTNetLogger.Debug(TTNetTag.Authority,
                $"{Tag} IdleTimeout: Reason={current.Reason} elapsed={elapsed}ms >= timeout={timeout}ms → releasing");
            ReleaseAuthority();
        }
    }

    /// <summary>
    /// Copies the token into the wire body, with the reason as a plain int.
    /// </summary>
    private void BroadcastClaim(AuthorityToken token)
    {
        var body = new AuthorityClaimBody
        {
            AuthorityTtid = token.AuthorityTtid,
            Epoch         = token.Epoch,
            Reason        = (int)token.Reason,
            GrantedAtMs   = token.GrantedAtMs,
            Hint          = token.Hint,
        };
        // Without a callback the claim is silently dropped.
        var fn = BroadcastClaimAsync; if (fn is null) return;
        // After dispose _cts is null, so None is used.
        var ct = _cts?.Token ?? CancellationToken.None;
        // Fire-and-forget on the thread pool: callers never wait, so back-to-back broadcasts may
        // complete in any order. Failures are only logged.
        _ = Task.Run(async () =>
        {
            try { await fn(body, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Authority, $"{Tag} BroadcastClaim failed: {ex.Message}");
            }
        }, ct);
    }

    /// <summary>
    /// Builds a one-line status: holder label (none, local or peer), epoch, reason, and held time
    /// for a local holder only. It also shows the sent, yielded and contested counters, plus the
    /// follow target when one is set.
    /// </summary>
    public string BuildDiagSummary()
    {
        var cur    = _current;
        var local  = _localTtid;
        var isLocal = IsLocalAuthority;
        var holder = string.IsNullOrEmpty(cur.AuthorityTtid) ? "— 无权位"
                   : cur.AuthorityTtid == local             ? "本机 ★"
                   : $"对端 {SafeShort(cur.AuthorityTtid)}…";
        var heldMs = isLocal
            ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Volatile.Read(ref _authorityGrantedAtMs)
            : 0L;

        return $"权位={holder}  Epoch={cur.Epoch}  Reason={cur.Reason}  持续={heldMs}ms  " +
               $"声明={ClaimsSent}  覆盖={ClaimsYielded}  竞争={EpochContested}" +
               (_manualFollowTtid is not null ? $"  [强制跟随 {SafeShort(_manualFollowTtid)}…]" : "");
    }

    /// <summary>
    /// Unsubscribes first so that no new events arrive, then stops the scan loop.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        _cohortDeltaSub?.Dispose(); _cohortDeltaSub = null;
        _peerDiscSub?.Dispose();    _peerDiscSub    = null;

        try
        {
            _cts?.Cancel();
            // Waits at most two seconds. A timeout or a loop fault is swallowed by the empty
            // catch.
            if (_scanTask is not null)
                await _scanTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch { } finally { _cts?.Dispose(); _cts = null; }

        TTNetLogger.Info(TTNetTag.Authority, $"{Tag} Disposed.");
    }

    /// <summary>
    /// Shortens IDs to their first 8 characters for logs, with "?" for null or empty.
    /// </summary>
    private static string SafeShort(string? s) =>
        string.IsNullOrEmpty(s) ? "?" : s[..Math.Min(8, s.Length)];
}

/// <summary>Authority claim body exchanged with peers.</summary>
public sealed class AuthorityClaimBody
{
    /// <summary>
    /// These JSON names form the wire contract with peers.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("ttid")]
    public string AuthorityTtid { get; set; } = string.Empty;
    [System.Text.Json.Serialization.JsonPropertyName("epoch")]
    public long Epoch { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("reason")]
    public int Reason { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("grantedAt")]
    public long GrantedAtMs { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("hint")]
    public string? Hint { get; set; }

    /// <summary>
    /// The reason is clamped to 0..5 so that peer values stay within IdleTimeouts. For example, 9
    /// becomes 5 and -2 becomes 0.
    /// </summary>
    public AuthorityToken ToToken() => new()
    {
        AuthorityTtid = AuthorityTtid,
        Epoch         = Epoch,
        GrantedAtMs   = GrantedAtMs,
        Reason        = (AuthReason)Math.Clamp(Reason, 0, 5),
        Hint          = Hint,
    };
}
