using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Sync
{
    /// <summary>
    /// Tracks the NORMALIZED position of this agent (local) and all known peer agents.
    ///
    /// KEY DESIGN: Position is transmitted as NORMALIZED coordinates in [0..1],
    /// never as absolute pixels or Unity-scene world coordinates.
    ///
    /// Each machine has its own physical screen size and its own Unity camera FOV,
    /// so absolute coordinates are NOT comparable between machines.
    /// Normalized coordinates are always comparable regardless of screen size.
    ///
    /// Unity ParamSync keys:
    ///   "character.position"   = "0.5000,0.5000"   ← combined "x,y" (defined, not broadcast)
    ///   "character.position.x" = "0.5000"           ← X-only channel (efficient avatar sync)
    ///   "character.position.y" = "0.5000"           ← Y-only channel
    ///
    /// DEAD ZONE DEBOUNCE (anti-jitter):
    ///   Every call to SetLocalPosition() computes Δ = √((Δx)² + (Δy)²) against the last
    ///   position that was actually broadcast. If Δ &lt; DeadZone (default: 0.005) AND the last
    ///   broadcast was &lt; ForceBroadcastIntervalMs ago, the IPC write is SKIPPED.
    ///   This eliminates sub-pixel jitter spam from Unity at 60fps without any visual impact.
    ///
    /// DATA FLOW (outbound):
    ///   Unity writes char.move JSON to named pipe
    ///        ↓
    ///   TrayTool converts absolute → normalized [0..1]
    ///        ↓
    ///   Delta check: if Δ &lt; DeadZone && idle &lt; ForceInterval → SKIP
    ///        ↓ (passes delta check)
    ///   TrayTool calls TTParamSyncBus.SetParam(X) + SetParam(Y)
    ///        ↓
    ///   TTBroadcastHub broadcasts [TTMSG_CHAT][06][&lt;ttid&gt;][character.position.x][0.42]
    ///   TTBroadcastHub broadcasts [TTMSG_CHAT][06][&lt;ttid&gt;][character.position.y][0.67]
    ///        ↓
    ///   All peers' TTParamSyncBus sees match on TTParamSyncConfig → fires ParamSyncDeltaReceivedEvent
    ///
    /// DATA FLOW (inbound):
    ///   Receives ParamSyncDeltaReceivedEvent
    ///        ↓
    ///   Reads character.position.x  (TryGetValue, absent → keep previous value, or -1 if none)
    ///   Reads character.position.y
    ///        ↓
    ///   Stores NormPosition(x, y) in _peerPositions[srcTtid]
    ///        ↓
    ///   TrayTool reads NormPosition, denormalizes to local screen bounds, sends char.move to Unity
    ///
    /// USAGE FROM TRAYTOOL:
    ///   Each Unity char.move message:
    ///     TTPositionTracker.Instance.SetLocalPosition(normX, normY);
    ///
    ///   To get a peer's position for spawning their avatar:
    ///     var pos = TTPositionTracker.Instance.GetPeerPosition(peerTtid);
    /// </summary>
    public sealed class TTPositionTracker
    {
        private const string Tag = "[PosTracker]";

        // ── Position param keys ───────────────────────────────────────────
        private const string ParamKeyPos  = "character.position";     // combined "x,y" — for humans/debug
        private const string ParamKeyPosX = "character.position.x";   // X-only channel — efficient
        private const string ParamKeyPosY = "character.position.y";   // Y-only channel — efficient

        // ── Dead-zone debounce ────────────────────────────────────────────
        /// <summary>
        /// Minimum movement (in [0..1] normalized space) required to push a new
        /// character.position update to TTParamSyncBus. Default: 0.5% of screen.
        /// Movements below this threshold are suppressed unless ForceBroadcastIntervalMs has elapsed.
        /// Set to 0f to disable suppression entirely.
        /// </summary>
        public const float DefaultDeadZone = 0.005f;

        /// <summary>
        /// Maximum silence duration (ms) before an update is unconditionally broadcast,
        /// even if Δ &lt; DeadZone. Useful for "heartbeat" position sync — avoids a peer
        /// thinking a user has left just because they stood still.
        /// </summary>
        public const int ForceBroadcastIntervalMs = 2_000;

        /// <summary>
        /// Epoch-millisecond timestamp of the last actual SetParam broadcast (not local update).
        /// Used to evaluate whether ForceBroadcastIntervalMs has elapsed.
        /// </summary>
        private long _lastBroadcastMs;

        // ── Statistics (lock-free counters) ──────────────────────────────
        private long _broadcastCount;
        private long _suppressedCount;   // how many updates were skipped by dead-zone
        private long _authSuppressedCount; // how many dropped by Authority gate
        public  long BroadcastCount    => System.Threading.Interlocked.Read(ref _broadcastCount);
        public  long SuppressedCount   => System.Threading.Interlocked.Read(ref _suppressedCount);
        public  long AuthSuppressedCount => System.Threading.Interlocked.Read(ref _authSuppressedCount);

        /// <summary>Reset suppression counter. Called from
        /// TTNetService.OnUnityConnectionChanged so a fresh Unity session doesn't inherit
        /// stale suppression state.</summary>
        public void ResetAuthSuppressedCount()
            => System.Threading.Interlocked.Exchange(ref _authSuppressedCount, 0L);

        // ── Current configured dead-zone (mutable at runtime) ─────────────
        public float DeadZone { get; set; } = DefaultDeadZone;

        // ── Singleton ─────────────────────────────────────────────────────
        private static readonly Lazy<TTPositionTracker> _inst = new(() => new TTPositionTracker());
        public static TTPositionTracker Instance => _inst.Value;
        private TTPositionTracker() { }

        // ── State ─────────────────────────────────────────────────────────
        // Local position (normalized) of THIS agent — updated on every Unity char.move
        private NormPosition _localPos = NormPosition.Invalid;

        // Dead-zone debounce state
        private readonly object _broadcastStateLock = new();
        private NormPosition _lastBroadcastPos = NormPosition.Invalid;

        // Peer positions: peerTtid → latest NormPosition
        private readonly System.Threading.ReaderWriterLockSlim _peerLock = new(
            System.Threading.LockRecursionPolicy.NoRecursion);
        private readonly Dictionary<string, NormPosition> _peerPositions = new();

        // Event subscription
        private IDisposable? _paramSyncSub;

        // ───────────────────────────────────────────────────────────────────
        // Public startup method — subscribes to ParamSyncDeltaReceivedEvent
        // and begins tracking peer positions. Local pos is NOT reset here.
        // Call ResetLocalState() separately when Unity connection changes.
        // Safe to call multiple times (_started guards double-subscribe).
        // ───────────────────────────────────────────────────────────────────
        private bool _started;

        /// <summary>
        /// Start sets _started without a lock, so two threads calling it at once could each
        /// subscribe. After Stop clears the flag, Start may subscribe again.
        /// </summary>
        public void Start()
        {
            // Start subscribes to ParamSyncReceivedEvent, whatever the log line says. Peer
            // positions arrive only through that subscription.
            if (_started) return;
            _started = true;

            // Subscribe directly to the event bus. No parallel handler. No bypass.
            _paramSyncSub = Events.TTNetEventBus.Instance.Subscribe<Events.ParamSyncReceivedEvent>(OnPeerParamSync);

            TTNetLogger.Info(TTNetTag.Sync,
                $"{Tag} TTPositionTracker started — subscribing to ParamSyncDeltaReceivedEvent.");
        }

        /// <summary>
        /// Clear locally-cached position state — called on Unity pipe disconnect/connect.
        /// The PEER position cache is preserved (peers are separate processes whose positions
        /// remain valid across this Unity's lifecycle). Only local tracker state is wiped so the
        /// dead-zone computation on the next SetLocalPosition starts from a clean baseline.
        /// </summary>
        public void ResetLocalState()
        {
            // _localPos is written without the broadcast lock. Readers may see a stale value but
            // never a half-written struct reference.
            _localPos = NormPosition.Invalid;
            lock (_broadcastStateLock)
            {
                // Invalid makes the next SetLocalPosition take the first-position branch and
                // broadcast unconditionally, whatever the distance moved.
                _lastBroadcastPos = NormPosition.Invalid;
                // Zero keeps any later elapsed-time check at least the full epoch, so the
                // heartbeat condition is already met.
                _lastBroadcastMs  = 0;
            }
            TTNetLogger.Info(TTNetTag.Sync,
                $"{Tag} [IPC-002] Local position state reset (Unity restart / IPC reconnect).");
        }

        /// <summary>Stop subscription. Safe to call multiple times.</summary>
        public void Stop()
        {
            _paramSyncSub?.Dispose();
            _paramSyncSub = null;
            _started = false;
            TTNetLogger.Debug(TTNetTag.Sync, $"{Tag} Stopped.");
        }

        /// <summary>
        /// Called when Unity sends a char.move message.
        /// Broadcasts position as NORMALIZED coordinates to all network peers.
        /// normX, normY must be in [0..1].
        /// </summary>
        public void SetLocalPosition(float normX, float normY)
        {
            // Inputs are not clamped or checked for NaN. Whatever Unity sends is stored and
            // broadcast as is.
            var pos = new NormPosition { NormX = normX, NormY = normY, UpdatedAt = DateTimeOffset.UtcNow };
            _localPos = pos;

            TTNetLogger.Trace(TTNetTag.Sync, $"{Tag} Local position updated → {pos}");

            // ── Authority gate ──────────────────────────────────
            // If this machine is a follower under a remote-Unity session, suppress the
            // TX broadcast — the leader is the only source of truth and our writes would
            // produce a split-brain / race condition.
            //
            // Local UI state (_localPos) is still updated above for diagnostics; we just
            // skip the broadcast itself.
            try
            {
                var authMgr = TTNet.Pro.Authority.TTAuthorityManager.Instance;
                var authTok = authMgr.Current;
                // All four conditions must hold to suppress. An unset reason, epoch 0 or an empty
                // authority id counts as "no session", and the broadcast goes ahead.
                if (authTok.Reason != TTNet.Pro.Authority.AuthReason.None
                    && authTok.Epoch > 0
                    && !string.IsNullOrEmpty(authTok.AuthorityTtid)
                    && !authMgr.IsLocalAuthority)
                {
                    // This counter is separate from _suppressedCount, so dead-zone drops and
                    // authority drops can be told apart in diagnostics.
                    long aSupp = System.Threading.Interlocked.Increment(ref _authSuppressedCount);
                    TTNetLogger.Trace(TTNetTag.Sync,
                        $"{Tag} [AuthGate] Suppressed broadcast — follower of " +
                        $"[{authTok.AuthorityTtid.Substring(0, Math.Min(8, authTok.AuthorityTtid.Length))}…] " +
                        $"epoch={authTok.Epoch} (totalAuthSuppressed={aSupp})");

                    // Still record the local cached value so dead-zone math is consistent
                    // when authority returns.
                    lock (_broadcastStateLock)
                    {
                        // Recording the suppressed position as if it were broadcast means the
                        // first update after authority returns is measured from here. A small move
                        // right after handover can therefore be debounced until the 2 s heartbeat.
                        _lastBroadcastPos = pos;
                        _lastBroadcastMs  = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    }
                    return;
                }
            }
            catch (Exception exAuthGate)
            {
                // If the authority lookup throws, the code falls through to the normal broadcast
                // path, so a failing gate never silences this machine.
                TTNetLogger.Warning(TTNetTag.Sync, $"{Tag} [AuthGate] check failed (non-fatal): {exAuthGate.Message}");
            }

            // ── Dead-zone debounce ─────────────────────────────────────────
            // Decide whether to actually push this update via IPC.
            // Read _lastBroadcastPos under its own narrow lock.
            bool shouldBroadcast;
            float deltaDist = 0f;
            long msSinceLastBcast = 0;

            lock (_broadcastStateLock)
            {
                // A zero or negative DeadZone disables both the distance and the heartbeat checks.
                // Every call broadcasts.
                if (DeadZone <= 0f)
                {
                    // Dead-zone disabled — always broadcast
                    shouldBroadcast = true;
                }
                else if (!_lastBroadcastPos.IsValid)
                {
                    // First-ever local position — always broadcast
                    shouldBroadcast = true;
                }
                else
                {
                    float dx  = normX - _lastBroadcastPos.NormX;
                    float dy  = normY - _lastBroadcastPos.NormY;
                    // This is Euclidean distance in normalized space. For example, moving from
                    // (0.500,0.500) to (0.503,0.504) gives Δ = √(0.000009+0.000016) = 0.005, which
                    // equals the default dead zone and so broadcasts.
                    deltaDist     = MathF.Sqrt(dx * dx + dy * dy);
                    // This is wall-clock time, so a system clock jump backwards makes the value
                    // negative and delays the heartbeat until the clock catches up.
                    msSinceLastBcast = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _lastBroadcastMs;

                    // Broadcast if movement exceeds dead-zone OR heartbeat interval elapsed
                    shouldBroadcast = deltaDist >= DeadZone || msSinceLastBcast >= ForceBroadcastIntervalMs;
                }

                if (!shouldBroadcast)
                {
                    // The position is left unchanged so that slow drift accumulates. Five 0.001
                    // steps add up to 0.005 and trigger one broadcast, instead of each step being
                    // compared only to the previous one.
                    Interlocked.Increment(ref _suppressedCount);
                    // Don't update _lastBroadcastPos — next real movement is measured from last real broadcast
                }
                else
                {
                    // Bookkeeping is committed inside the lock before SetParam runs. If SetParam
                    // then throws, the position still counts as broadcast and is not retried until
                    // the next move or heartbeat.
                    _lastBroadcastPos = pos;
                    _lastBroadcastMs  = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
            }

            if (!shouldBroadcast)
            {
                // Log suppressed only at Trace — drowns log otherwise on busy Unity sessions
                TTNetLogger.Trace(TTNetTag.Sync,
                    $"{Tag} Δ={deltaDist:F4} < DeadZone={DeadZone:F4}, " +
                    $"silent={msSinceLastBcast}ms → suppressed (total={SuppressedCount})");
                return;
            }

            // Broadcast both channels independently — TTParamSyncBus.SetParam fans out to all peers
            try
            {
                // X and Y are sent as two separate params. A peer can receive one without the
                // other, which OnPeerParamSync handles by keeping the previous value of the
                // missing axis.
                TTParamSyncBus.Instance.SetParam(ParamKeyPosX, normX);
                TTParamSyncBus.Instance.SetParam(ParamKeyPosY, normY);

                // The counter is incremented only when both SetParam calls returned without
                // throwing.
                long count = Interlocked.Increment(ref _broadcastCount);
                TTNetLogger.Debug(TTNetTag.Sync,
                    $"{Tag} Broadcast #{count}: {pos}  Δ={deltaDist:F4}  silent={msSinceLastBcast}ms  (suppressed={SuppressedCount})");
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Sync, $"{Tag} SetParam failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the last known normalized position of this agent, or Invalid if not yet set.
        /// TrayTool calls this to get the position to include in arriving_with_sync.json.
        /// </summary>
        public NormPosition GetLocalPosition() => _localPos;

        /// <summary>
        /// Returns the last known normalized position of a peer agent.
        /// Returns null if this peer has never sent a position update.
        /// TrayTool calls this when a peer joins to know where to spawn their avatar.
        /// </summary>
        public NormPosition? GetPeerPosition(string peerTtid)
        {
            _peerLock.EnterReadLock();
            try
            {
                // NormPosition is nullable here, so a value-type default and "never seen" stay
                // distinguishable for callers.
                return _peerPositions.TryGetValue(peerTtid, out var pos) ? pos : null;
            }
            finally { _peerLock.ExitReadLock(); }
        }

        // ── Incoming peer position updates ─────────────────────────────────
        // We track both keys independently and compose into NormPosition on each event.

        private void OnPeerParamSync(ParamSyncReceivedEvent ev)
        {
            bool hasX = ev.Params.TryGetValue(ParamKeyPosX, out var xVal);
            bool hasY = ev.Params.TryGetValue(ParamKeyPosY, out var yVal);
            // Events carrying unrelated params are ignored without taking the write lock.
            if (!hasX && !hasY) return;

            _peerLock.EnterWriteLock();
            NormPosition updated;
            try
            {
                // If the peer is unknown, TryGetValue yields default(NormPosition), which is
                // treated as invalid, so both axes start at -1.
                _peerPositions.TryGetValue(ev.SrcTtid, out var existing);
                // -1 is outside [0..1] and marks an axis that has never been received. After only
                // an X update, a new peer reads as (x, -1).
                float x = existing.IsValid ? existing.NormX : -1f;
                float y = existing.IsValid ? existing.NormY : -1f;

                // A value that fails to parse leaves the previous coordinate in place instead of
                // overwriting it with 0.
                if (hasX && TryParseFloat(xVal, out float px)) x = px;
                if (hasY && TryParseFloat(yVal, out float py)) y = py;

                updated = new NormPosition { NormX = x, NormY = y, UpdatedAt = DateTimeOffset.UtcNow };
                // A new entry is always written, even when nothing parsed, so UpdatedAt refreshes
                // on any position-bearing event.
                _peerPositions[ev.SrcTtid] = updated;
            }
            finally { _peerLock.ExitWriteLock(); }

            TTNetLogger.Debug(TTNetTag.Sync,
                $"{Tag} Peer [{ev.SrcTtid[..Math.Min(8, ev.SrcTtid.Length)]}…] position → {updated}");

            // Fire a PositionSyncedEvent so TrayTool can react (e.g. move their avatar in Unity)
            try
            {
                // Publishing happens after the write lock is released, so subscribers can call
                // GetPeerPosition without deadlocking under NoRecursion.
                TTNetEventBus.Instance.Publish(
                    new PositionSyncedEvent(ev.SrcTtid, updated.NormX, updated.NormY));
            }
            catch
            {
                // Non-fatal — positions are still stored and accessible via GetPeerPosition().
            }
        }

        /// <summary>
        /// Returns a snapshot of all known peer positions.
        /// Useful for TrayTool when it needs to repopulate Unity avatars after reconnect.
        /// </summary>
        public IReadOnlyDictionary<string, NormPosition> GetAllPeerPositions()
        {
            _peerLock.EnterReadLock();
            // A copy is returned, so callers can enumerate it without holding _peerLock and
            // without seeing concurrent writes.
            try { return new Dictionary<string, NormPosition>(_peerPositions); }
            finally { _peerLock.ExitReadLock(); }
        }

        /// <summary>
        /// Clears the cached position for a peer (e.g. when they disconnect).
        /// </summary>
        public void ClearPeerPosition(string peerTtid)
        {
            _peerLock.EnterWriteLock();
            try { _peerPositions.Remove(peerTtid); }
            finally { _peerLock.ExitWriteLock(); }

            TTNetLogger.Debug(TTNetTag.Sync,
                $"{Tag} Cleared position cache for [{peerTtid[..Math.Min(8, peerTtid.Length)]}…].");
        }

        // ── Private helpers ───────────────────────────────────────────────

        private static bool TryParseFloat(object raw, out float value)
        {
            value = 0f;
            switch (raw)
            {
                // NaN is rejected for float and double. Infinity still passes and is stored.
                case float f: value = f; return !float.IsNaN(value);
                case double d: value = (float)d; return !float.IsNaN(value);
                // Invariant culture is used so "0.42" parses the same on machines that use a comma
                // as the decimal separator.
                case string s: return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
                case System.Text.Json.JsonElement je:
                    // Only JSON numbers are accepted. A JSON string such as "0.42" is rejected
                    // here, unlike a raw string.
                    if (je.ValueKind == System.Text.Json.JsonValueKind.Number)
                        return je.TryGetSingle(out value);
                    return false;
                default: return false;
            }
        }
    }
}
