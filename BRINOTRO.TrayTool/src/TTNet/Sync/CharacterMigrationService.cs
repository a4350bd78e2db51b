/*
 * Runs a message-driven handshake that moves a character's state from one device to another, with
 * this device acting as either the initiator or the receiver of each migration. ProposeAsync
 * starts the initiator side. HandleMessageAsync then routes each incoming message to a handler
 * that checks the migration id, the sending peer and the session phase before moving on. Every
 * migration is tracked as a MigrationSession in a shared dictionary keyed by migration id,
 * alongside a shared active-migration counter. CleanupSessionAsync is where a session is normally
 * removed, the counter given back and the completed or aborted event published. Initialize must
 * run first so outgoing envelopes carry the local id, and the SendAsync and Unity hooks must be
 * set for messages and state to actually move.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Sync
{
    /// <summary>
    /// CharacterMigrationService.
    /// Coordinates cross-device character migration: full handshake lifecycle.
    ///
    /// Lifecycle (initiator side):
    ///   ProposeAsync() → WaitingReadyAck → SendSnapshot → WaitingCommit → HideCharacter → Cleanup
    ///
    /// Lifecycle (receiver side):
    ///   HandleProposal → SendReadyAck → ReceiveSnapshot → ApplySnapshot → SendCommit → Cleanup
    ///
    /// Thread model: all public methods async; network I/O through the send callback;
    /// timeout managed per-session via MigrationSession.
    /// </summary>
    public sealed class CharacterMigrationService : IAsyncDisposable
    {
        /// <summary>
        /// Prefix on every log line written by this class.
        /// </summary>
        private const string Tag = "[CharMigration]";

        // Singleton
        private static readonly Lazy<CharacterMigrationService> _inst = new(
            () => new CharacterMigrationService());
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, even when it is first
        /// touched from several threads; the private constructor makes this the only way to get an
        /// instance.
        /// </summary>
        public static CharacterMigrationService Instance => _inst.Value;

        // ---- Send callback ----
        /// <summary>Sends a serialized message to the remote device.</summary>
        public Func<string /*dstTtid*/, string /*json*/, CancellationToken,
            Task>? SendAsync { get; set; }

        // ---- Unity bridge hooks (null until wired) ----
        /// <summary>Initiator: collect current Unity character state for shipping.</summary>
        public Func<Task<StateSnapshotBody?>>? UnitySnapshotCollector { get; set; }

        /// <summary>Receiver: apply received Unity character state.</summary>
        public Func<StateSnapshotBody, Task<bool>>? UnitySnapshotApplier { get; set; }

        /// <summary>Initiator: hide the character from current device.</summary>
        public Func<string /*migId*/, Task>? UnityHideCharacter { get; set; }

        /// <summary>
        /// Count of migrations in flight in either role. The initiator increments it
        /// unconditionally in ProposeAsync, the receiver only claims it when it is zero, and
        /// CleanupSessionAsync gives it back, so a device with its own proposal outstanding refuses
        /// incoming proposals.
        /// </summary>
        private int _activeMigrations = 0;
        /// <summary>
        /// Empty until Initialize runs. ProposeAsync refuses to start while it is empty, and
        /// BuildMessage reads it at send time as srcTtid, so a later Initialize changes the source
        /// of every message sent afterwards.
        /// </summary>
        private string _localTtid = string.Empty;

        /// <summary>
        /// Live sessions keyed by migration id. Handlers that cannot find an id here ignore the
        /// message, so a session must be registered before any reply for it can arrive.
        /// </summary>
        private readonly ConcurrentDictionary<string, MigrationSession> _sessions = new();

        // ---- Construction ----

        private CharacterMigrationService()
        {
        }

        /// <summary>
        /// Only stores the id and logs its first eight characters; nothing else is set up here.
        /// </summary>
        public void Initialize(string localTtid)
        {
            _localTtid = localTtid;
            SpryLogger.Instance.Info(Tag, $"Initialized. TTID={SafeShort(localTtid)}…");
        }

        // ---------------------------------------------------------------
        // Initiator API
        // ---------------------------------------------------------------

        /// <summary>
        /// Propose migrating this device's character to <paramref name="dstTtid"/>.
        /// Returns migId on success.
        /// </summary>
        public async Task<string?> ProposeAsync(
            string dstTtid,
            int dstScreenIndex = 0,
            float dstPosX = 0.5f,
            float dstPosY = 0.8f,
            string transitionType = "walk",
            CancellationToken ct = default)
        {
            // Without a local id the envelope would carry an empty source, so no session is
            // created and null is returned.
            if (string.IsNullOrEmpty(_localTtid))
            {
                SpryLogger.Warning(Tag, "ProposeAsync: not initialized.");
                return null;
            }

            // A new GUID in its hyphenated text form, so migId[..8] in the logs is its first hex
            // group.
            var migId   = Guid.NewGuid().ToString();
            // The initiator always uses a fixed 15,000 ms timeout, the same value advertised to
            // the peer in the proposal below; the timeout callback handed to the session is
            // OnSessionTimeout.
            var session = new MigrationSession(migId, dstTtid, isInitiator: true, 15_000,
                () => OnSessionTimeout(migId));

            // The session is disposed if registration fails, so its timer is not left running for
            // an id that is not in the dictionary.
            if (!_sessions.TryAdd(migId, session))
            {
                session.Dispose();
                SpryLogger.Warning(Tag, $"Failed to register session {migId[..8]}");
                return null;
            }

            var proposal = new MigrationProposalBody
            {
                MigrationId    = migId,
                SrcTtid        = _localTtid,
                DstTtid        = dstTtid,
                DstScreenIndex = dstScreenIndex,
                DstPosX        = dstPosX,
                DstPosY        = dstPosY,
                TimeoutMs      = 15_000,
                TransitionType = transitionType,
            };

            session.Proposal = proposal;
            session.SetPhase(MigrationPhase.Proposing);

            // Counted only after registration succeeds, so the early returns above never leave the
            // counter raised.
            Interlocked.Increment(ref _activeMigrations);

            // Built and sent before the phase moves to WaitingReadyAck. If SendAsync is unset
            // nothing goes out, but the session is still registered and is left to its timer.
            var proposalJson = BuildMessage(TTNetMessageType.MigrationProposal, dstTtid, proposal);
            if (SendAsync != null)
                await SendAsync(dstTtid, proposalJson, ct).ConfigureAwait(false);

            // HandleReadyAckAsync accepts an ack only while the session is in this phase.
            session.SetPhase(MigrationPhase.WaitingReadyAck);

            SpryLogger.Instance.Info(Tag,
                $"Migration proposed: migId={migId[..8]} → {SafeShort(dstTtid)} " +
                $"screen={dstScreenIndex} pos=({dstPosX:F2},{dstPosY:F2}) type={transitionType}");

            // The id is returned as soon as the proposal is sent; the outcome arrives later
            // through the event bus as a completed, nacked or aborted event.
            return migId;
        }

        // ---------------------------------------------------------------
        // Message handler entry point
        // ---------------------------------------------------------------

        public async Task HandleMessageAsync(
            int msgType, string srcTtid, string rawJson, CancellationToken ct)
        {
            // The integer type code from the transport is cast straight to the enum; any code
            // other than the six migration messages is only logged.
            switch ((TTNetMessageType)msgType)
            {
                case TTNetMessageType.MigrationProposal:
                    await HandleProposalAsync(srcTtid, rawJson, ct).ConfigureAwait(false);
                    break;

                case TTNetMessageType.MigrationReadyAck:
                    await HandleReadyAckAsync(srcTtid, rawJson, ct).ConfigureAwait(false);
                    break;

                case TTNetMessageType.MigrationNack:
                    HandleNack(srcTtid, rawJson);
                    break;

                case TTNetMessageType.StateSnapshotTransfer:
                    await HandleSnapshotAsync(srcTtid, rawJson, ct).ConfigureAwait(false);
                    break;

                case TTNetMessageType.MigrationCommit:
                    HandleCommit(srcTtid, rawJson);
                    break;

                case TTNetMessageType.MigrationAbort:
                    HandleAbort(srcTtid, rawJson);
                    break;

                default:
                    SpryLogger.Warning(Tag, $"Unknown migration msgType={msgType}");
                    break;
            }
        }

        // ---------------------------------------------------------------
        // Receiver: handle proposal
        // ---------------------------------------------------------------
        private async Task HandleProposalAsync(string srcTtid, string rawJson, CancellationToken ct)
        {
            // Every handler parses the same way: the envelope's body property is re-serialized and
            // deserialized with JsonOpts. Any failure, such as malformed JSON or a missing body,
            // is swallowed, leaving the body null so the message is dropped.
            MigrationProposalBody? proposal = null;
            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                var body = doc.RootElement.GetProperty("body");
                proposal = JsonSerializer.Deserialize<MigrationProposalBody>(body.GetRawText(), JsonOpts);
            }
            catch { }

            // A proposal without a migration id gets no reply, since there is no id to put in a
            // Nack.
            if (proposal?.MigrationId == null) return;

            var migId = proposal.MigrationId;
            SpryLogger.Instance.Info(Tag,
                $"Migration proposal received: migId={SafeShort(migId)} from {SafeShort(srcTtid)}");

            // Validate: accept only one active migration at a time (receiver side)
            if (Interlocked.CompareExchange(ref _activeMigrations, 1, 0) != 0)
            {
                // CompareExchange moves the counter from 0 to 1 atomically, so two proposals
                // arriving together cannot both pass. Any non-zero value, including an outgoing
                // migration of this device, gets a busy Nack; no session is created, so there is
                // nothing to release.
                await SendNackAsync(srcTtid, migId, "busy",
                    "Already handling a migration", ct).ConfigureAwait(false);
                return;
            }

            // Check if we have a Unity hook registered (otherwise we can't handle state)
            if (UnitySnapshotApplier == null)
            {
                // The counter slot claimed by the CompareExchange must be released here, because
                // no session exists yet whose cleanup would give it back.
                Interlocked.Decrement(ref _activeMigrations);
                await SendNackAsync(srcTtid, migId, "no_unity",
                    "No Unity applier registered", ct).ConfigureAwait(false);
                return;
            }

            // The receiver uses the initiator's timeout when it is positive; zero or a negative
            // value falls back to 15,000 ms.
            var session = new MigrationSession(migId, srcTtid, isInitiator: false,
                proposal.TimeoutMs > 0 ? proposal.TimeoutMs : 15_000,
                () => OnSessionTimeout(migId));
            session.Proposal = proposal;
            session.SetPhase(MigrationPhase.SendingReadyAck);

            // If the id is already registered, the new session is disposed and the counter slot
            // claimed above is returned, with no reply sent.
            if (!_sessions.TryAdd(migId, session))
            {
                session.Dispose();
                Interlocked.Decrement(ref _activeMigrations);
                return;
            }

            // Publish event
            TTNetEventBus.Instance.Publish(new MigrationProposedEvent(
                SrcTtid: srcTtid, DstTtid: _localTtid,
                MigrationId: migId, TransitionType: proposal.TransitionType,
                DstScreenIndex: proposal.DstScreenIndex,
                DstPosX: proposal.DstPosX, DstPosY: proposal.DstPosY,
                ExpiresAt: DateTime.UtcNow.AddMilliseconds(proposal.TimeoutMs)));

            // Send ReadyAck
            var ack = new MigrationReadyAckBody
            {
                MigrationId   = migId,
                DstTtid       = _localTtid,
                AdjustedPosY  = proposal.DstPosY,
            };

            // The ack passes the proposed vertical position back unchanged as AdjustedPosY.
            var ackJson = BuildMessage(TTNetMessageType.MigrationReadyAck, srcTtid, ack);
            if (SendAsync != null)
                await SendAsync(srcTtid, ackJson, ct).ConfigureAwait(false);

            // The next message this session accepts is the snapshot, which HandleSnapshotAsync
            // takes only in this phase.
            session.SetPhase(MigrationPhase.ReceivingSnapshot);

            SpryLogger.Instance.Info(Tag, $"ReadyAck sent for migId={SafeShort(migId)}");
        }

        // ---------------------------------------------------------------
        // Initiator: handle ReadyAck — collect + send snapshot
        // ---------------------------------------------------------------
        private async Task HandleReadyAckAsync(string srcTtid, string rawJson, CancellationToken ct)
        {
            MigrationReadyAckBody? ack = null;
            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                var body = doc.RootElement.GetProperty("body");
                ack = JsonSerializer.Deserialize<MigrationReadyAckBody>(body.GetRawText(), JsonOpts);
            }
            catch { }

            if (ack?.MigrationId == null) return;

            // The ack is honoured only for a session this device started, and only from the device
            // it proposed to; anything else is dropped silently.
            if (!_sessions.TryGetValue(ack.MigrationId, out var session) || !session.IsInitiator
                || session.PeerTtid != srcTtid)
                return;

            // The phase check-and-set rejects a repeated or late ack that finds the session
            // already past WaitingReadyAck, so such an ack does not start a second snapshot
            // collection.
            if (!await session.TryTransitionAsync(MigrationPhase.WaitingReadyAck, MigrationPhase.TransferringState, ct).ConfigureAwait(false))
            {
                SpryLogger.Warning(Tag, $"ReadyAck phase mismatch for migId={SafeShort(ack.MigrationId)}");
                return;
            }

            TTNetEventBus.Instance.Publish(new MigrationReadyEvent(ack.MigrationId, _localTtid, srcTtid));

            SpryLogger.Instance.Info(Tag,
                $"ReadyAck from {SafeShort(srcTtid)} for migId={SafeShort(ack.MigrationId)}. " +
                $"Collecting state snapshot…");

            // Collect Unity snapshot
            StateSnapshotBody? snapshot = null;
            // With no collector hook the snapshot stays null, and the migration is aborted below.
            if (UnitySnapshotCollector != null)
            {
                try
                {
                    // Timeout to prevent deadlock: Unity main thread may be blocked
                    // on DLL load or other synchronous work. Without this timeout,
                    // the migration hangs forever waiting for Unity to respond.
                    snapshot = await UnitySnapshotCollector()
                        .WaitAsync(TimeSpan.FromSeconds(30), ct)
                        .ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    SpryLogger.Warning(Tag, $"[IPC-004] SnapshotCollector timed out (30s) for migId={SafeShort(ack.MigrationId)} — Unity busy/unresponsive. Aborting migration.");
                }
                catch (OperationCanceledException)
                {
                    SpryLogger.Warning(Tag, $"[IPC-004] SnapshotCollector cancelled for migId={SafeShort(ack.MigrationId)}.");
                }
                catch (Exception ex)
                {
                    SpryLogger.Warning(Tag, $"SnapshotCollector error: {ex.Message}");
                }
            }

            // Every failure path above ends here: a timeout, a cancellation, a thrown error or a
            // collector that returned null. The peer is told to abort, then the local session is
            // cleaned up.
            if (snapshot == null)
            {
                await SendAbortAsync(srcTtid, ack.MigrationId, "no_snapshot",
                    "Failed to collect Unity state", ct).ConfigureAwait(false);
                await CleanupSessionAsync(ack.MigrationId, success: false, "no_snapshot").ConfigureAwait(false);
                return;
            }

            // The collector's own id is overwritten so the receiver matches the snapshot to the
            // session negotiated in this handshake.
            snapshot.MigrationId = ack.MigrationId;

            // Compute checksum over serialized params
            var snapshotJson = JsonSerializer.Serialize(snapshot.Params);
            // The checksum is the first 16 lowercase hex characters (64 bits) of the SHA-256 of
            // Params serialized with default options. HandleSnapshotAsync recomputes it the same
            // way over the Params it receives, so the check passes only when both sides serialize
            // Params to the same text.
            snapshot.Checksum     = ComputeSha256Hex(snapshotJson)[..16];
            // Size in UTF-8 bytes of the same serialized Params, for the log lines on both ends;
            // for example, a 10-character ASCII JSON text counts as 10 bytes.
            snapshot.PayloadBytes = Encoding.UTF8.GetByteCount(snapshotJson);

            var msg = BuildMessage(TTNetMessageType.StateSnapshotTransfer, srcTtid, snapshot);
            if (SendAsync != null)
                await SendAsync(srcTtid, msg, ct).ConfigureAwait(false);

            // From here the initiator only waits: the receiver's Commit, an Abort, a Nack or the
            // session timer decides the outcome.
            session.SetPhase(MigrationPhase.WaitingCommit);

            SpryLogger.Instance.Info(Tag,
                $"StateSnapshot sent to {SafeShort(srcTtid)}: {snapshot.Params.Count} params, {snapshot.PayloadBytes} bytes, " +
                $"checksum={snapshot.Checksum}");
        }

        // ---------------------------------------------------------------
        // Receiver: handle snapshot → apply → commit
        // ---------------------------------------------------------------
        private async Task HandleSnapshotAsync(string srcTtid, string rawJson, CancellationToken ct)
        {
            StateSnapshotBody? snapshot = null;
            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                var body = doc.RootElement.GetProperty("body");
                snapshot = JsonSerializer.Deserialize<StateSnapshotBody>(body.GetRawText(), JsonOpts);
            }
            catch { }

            // Dropped unless the snapshot parses and carries an id.
            if (snapshot?.MigrationId == null) return;

            // Accepted only by a receiver-side session whose peer is the sender of this snapshot.
            if (!_sessions.TryGetValue(snapshot.MigrationId, out var session)
                || session.IsInitiator
                || session.PeerTtid != srcTtid)
                return;

            // Moving from ReceivingSnapshot to Committing makes a second copy of the snapshot fail
            // this check instead of being applied twice.
            if (!await session.TryTransitionAsync(MigrationPhase.ReceivingSnapshot, MigrationPhase.Committing, ct).ConfigureAwait(false))
                return;

            SpryLogger.Instance.Info(Tag,
                $"Snapshot received from {SafeShort(srcTtid)}: migId={SafeShort(snapshot.MigrationId)} " +
                $"params={snapshot.Params.Count} bytes={snapshot.PayloadBytes}");

            // Verify checksum
            if (!string.IsNullOrEmpty(snapshot.Checksum))
            {
                // An empty checksum skips verification entirely. Otherwise the received Params are
                // re-serialized and hashed exactly as the sender did, and only the first 16 hex
                // characters are compared.
                var verify = ComputeSha256Hex(JsonSerializer.Serialize(snapshot.Params))[..16];
                if (snapshot.Checksum != verify)
                {
                    SpryLogger.Warning(Tag,
                        $"Snapshot checksum MISMATCH migId={SafeShort(snapshot.MigrationId)} " +
                        $"expected={verify} got={snapshot.Checksum}");
                    await SendAbortAsync(srcTtid, snapshot.MigrationId, "checksum_fail",
                        "StateSnapshot checksum verification failed", ct).ConfigureAwait(false);
                    await CleanupSessionAsync(snapshot.MigrationId, success: false, "checksum_fail").ConfigureAwait(false);
                    return;
                }
            }

            // Apply to Unity
            bool applied = false;
            if (UnitySnapshotApplier != null)
            {
                try
                {
                    applied = await UnitySnapshotApplier(snapshot).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    SpryLogger.Warning(Tag, $"SnapshotApplier error: {ex.Message}");
                }
            }
            else
            {
                // HandleProposalAsync refuses proposals while no applier is registered, so this
                // branch is reached only if the hook was cleared after the proposal was accepted.
                applied = true; // no Unity hook → mock success path
            }

            // A false return or an exception from the applier aborts the migration on both ends.
            if (!applied)
            {
                await SendAbortAsync(srcTtid, snapshot.MigrationId, "apply_failed",
                    "Unity snapshot application failed", ct).ConfigureAwait(false);
                await CleanupSessionAsync(snapshot.MigrationId, success: false, "apply_failed").ConfigureAwait(false);
                return;
            }

            // The timer is stopped before the Commit is sent, so a timeout cannot abort a
            // migration whose state has already been applied.
            session.CancelTimeout();

            var commit = new MigrationCommitBody
            {
                MigrationId = snapshot.MigrationId,
                DstTtid     = _localTtid,
                AppliedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };

            var commitJson = BuildMessage(TTNetMessageType.MigrationCommit, srcTtid, commit);
            if (SendAsync != null)
                await SendAsync(srcTtid, commitJson, ct).ConfigureAwait(false);

            SpryLogger.Instance.Info(Tag,
                $"MigrationCommit sent to {SafeShort(srcTtid)} migId={SafeShort(snapshot.MigrationId)}");

            // The receiver treats the migration as done once the Commit is sent; it waits for no
            // further reply.
            await CleanupSessionAsync(snapshot.MigrationId, success: true).ConfigureAwait(false);
        }

        // ---------------------------------------------------------------
        // Initiator: handle MigrationCommit — hide local character
        // ---------------------------------------------------------------
        private void HandleCommit(string srcTtid, string rawJson)
        {
            MigrationCommitBody? commit = null;
            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                var body = doc.RootElement.GetProperty("body");
                commit = JsonSerializer.Deserialize<MigrationCommitBody>(body.GetRawText(), JsonOpts);
            }
            catch { }

            if (commit?.MigrationId == null) return;

            // Only the initiator session that proposed to this sender reacts to the Commit.
            if (!_sessions.TryGetValue(commit.MigrationId, out var session)
                || !session.IsInitiator
                || session.PeerTtid != srcTtid)
                return;

            // Stops the timer so it cannot send an abort to a peer that has already applied the
            // state.
            session.CancelTimeout();

            SpryLogger.Instance.Info(Tag,
                $"MigrationCommit received from {SafeShort(srcTtid)}: migId={SafeShort(commit.MigrationId)}");

            // Signal Unity to hide this character
            UnityHideCharacter?.Invoke(commit.MigrationId);

            // The hide hook's task is not awaited, so cleanup and the completed event follow at
            // once. Cleanup runs synchronously, so discarding its task loses nothing.
            _ = CleanupSessionAsync(commit.MigrationId, success: true);
        }

        // ---------------------------------------------------------------
        // Handle Nack
        // ---------------------------------------------------------------
        private void HandleNack(string srcTtid, string rawJson)
        {
            MigrationNackBody? nack = null;
            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                var body = doc.RootElement.GetProperty("body");
                nack = JsonSerializer.Deserialize<MigrationNackBody>(body.GetRawText(), JsonOpts);
            }
            catch { }

            if (nack?.MigrationId == null) return;

            SpryLogger.Warning(Tag,
                $"MigrationNack from {SafeShort(srcTtid)}: migId={SafeShort(nack.MigrationId)} " +
                $"reason={nack.ReasonCode} detail={nack.ReasonDetail}");

            // The Nacked event is published only when a session exists whose peer is the sender. A
            // Nack from any other device for a known id returns before cleanup, leaving the
            // session running.
            if (_sessions.TryGetValue(nack.MigrationId, out var session))
            {
                if (session.PeerTtid != srcTtid) return;
                session.CancelTimeout();
                TTNetEventBus.Instance.Publish(new MigrationNackedEvent(
                    nack.MigrationId, srcTtid, nack.ReasonCode, nack.ReasonDetail));
            }

            // Also reached when no local session exists; CleanupSessionAsync then finds nothing to
            // remove and does nothing, so an unknown id has no effect beyond the log line.
            _ = CleanupSessionAsync(nack.MigrationId, success: false, nack.ReasonCode);
        }

        // ---------------------------------------------------------------
        // Handle Abort
        // ---------------------------------------------------------------
        private void HandleAbort(string srcTtid, string rawJson)
        {
            MigrationAbortBody? abort = null;
            try
            {
                using var doc = JsonDocument.Parse(rawJson);
                var body = doc.RootElement.GetProperty("body");
                abort = JsonSerializer.Deserialize<MigrationAbortBody>(body.GetRawText(), JsonOpts);
            }
            catch { }

            if (abort?.MigrationId == null) return;

            SpryLogger.Warning(Tag,
                $"MigrationAbort from {SafeShort(srcTtid)}: migId={SafeShort(abort.MigrationId)} " +
                $"reason={abort.ReasonCode}");

            if (_sessions.TryGetValue(abort.MigrationId, out var session))
            {
                // The same peer check as in HandleNack: an abort from a different device leaves
                // the session running.
                if (session.PeerTtid != srcTtid) return;
                session.CancelTimeout();
            }
            // Cleanup publishes the aborted event with this device as AbortingTtid and the peer's
            // reason code.
            _ = CleanupSessionAsync(abort.MigrationId, success: false, abort.ReasonCode);
        }

        // ---------------------------------------------------------------
        // Session timeout handler
        // ---------------------------------------------------------------
        private void OnSessionTimeout(string migId)
        {
            // The session may already have been cleaned up when the timer fires; then there is
            // nothing to do.
            if (!_sessions.TryGetValue(migId, out var session)) return;

            SpryLogger.Warning(Tag,
                $"Migration timeout: migId={SafeShort(migId)} phase={session.Phase}");

            // Send abort to peer (best-effort)
            var abort = new MigrationAbortBody
            {
                MigrationId  = migId,
                AbortingTtid = _localTtid,
                ReasonCode   = "timeout",
                ReasonDetail = $"Timed out in phase {session.Phase}",
            };
            var msg = BuildMessage(TTNetMessageType.MigrationAbort, session.PeerTtid, abort);
            // Not awaited and not cancellable, so a failed or slow send does not hold up local
            // cleanup.
            SendAsync?.Invoke(session.PeerTtid, msg, CancellationToken.None);

            _ = CleanupSessionAsync(migId, success: false, "timeout");
        }

        // ---------------------------------------------------------------
        // Cleanup
        // ---------------------------------------------------------------
        private Task CleanupSessionAsync(string migId, bool success, string? reason = null)
        {
            // TryRemove makes cleanup idempotent. When a Commit, Abort, Nack or timeout race for
            // the same id, only the first caller sets the final phase, disposes the session,
            // decrements the counter and publishes an event.
            if (!_sessions.TryRemove(migId, out var session))
                return Task.CompletedTask;

            session.SetPhase(success ? MigrationPhase.Completed : MigrationPhase.Aborted);
            session.Dispose();
            Interlocked.Decrement(ref _activeMigrations);

            if (success)
            {
                // Source and destination depend on the role: on the initiator the character went
                // from this device to the peer, and on the receiver it came from the peer to this
                // device.
                TTNetEventBus.Instance.Publish(new MigrationCompletedEvent(
                    MigrationId: migId,
                    SrcTtid:     session.IsInitiator ? _localTtid : session.PeerTtid,
                    DstTtid:     session.IsInitiator ? session.PeerTtid : _localTtid,
                    Success:     true,
                    FailReason:  null));
                SpryLogger.Instance.Info(Tag,
                    $"Migration completed: migId={SafeShort(migId)} " +
                    $"{(session.IsInitiator ? "→ " + SafeShort(session.PeerTtid) : "← " + SafeShort(session.PeerTtid))}");
            }
            else
            {
                // Abort events always name this device as the aborting side, even when the reason
                // code came from the peer's message.
                TTNetEventBus.Instance.Publish(new MigrationAbortedEvent(
                    MigrationId:  migId,
                    AbortingTtid: _localTtid,
                    ReasonCode:   reason ?? "unknown"));
                SpryLogger.Instance.Info(Tag,
                    $"Migration aborted: migId={SafeShort(migId)} reason={reason}");
            }

            // All the work above is synchronous; returning a Task only lets callers await or
            // discard the call uniformly.
            return Task.CompletedTask;
        }

        // ---------------------------------------------------------------
        // Nack / Abort senders
        // ---------------------------------------------------------------
        private async Task SendNackAsync(string dstTtid, string migId,
            string reasonCode, string detail, CancellationToken ct)
        {
            // Nacks carry only the id and the reason; they are sent before any session exists and
            // create none.
            var nack = new MigrationNackBody
            {
                MigrationId  = migId,
                ReasonCode   = reasonCode,
                ReasonDetail = detail,
            };
            var msg = BuildMessage(TTNetMessageType.MigrationNack, dstTtid, nack);
            if (SendAsync != null)
                await SendAsync(dstTtid, msg, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Sending an abort does not touch local state, so each caller follows it with
        /// CleanupSessionAsync.
        /// </summary>
        private async Task SendAbortAsync(string dstTtid, string migId,
            string reasonCode, string detail, CancellationToken ct)
        {
            var abort = new MigrationAbortBody
            {
                MigrationId  = migId,
                AbortingTtid = _localTtid,
                ReasonCode   = reasonCode,
                ReasonDetail = detail,
            };
            var msg = BuildMessage(TTNetMessageType.MigrationAbort, dstTtid, abort);
            if (SendAsync != null)
                await SendAsync(dstTtid, msg, ct).ConfigureAwait(false);
        }

        // ---------------------------------------------------------------
        // JSON message builder
        // ---------------------------------------------------------------
        private string BuildMessage<T>(TTNetMessageType type, string dstTtid, T body)
        {
            // Envelope field names are the wire format the transport and router read: v, type,
            // msgId, srcTtid, dstTtid, tMs and body. msgId is the first 12 hex characters of a GUID.
            var env = new
            {
                v     = 1,
                type  = (int)type,
                msgId = Guid.NewGuid().ToString("N")[..12],
                srcTtid = _localTtid,
                dstTtid,
                tMs   = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                body,
            };
            // Serialized with default options rather than JsonOpts, so the anonymous type's
            // property names are written exactly as declared.
            return JsonSerializer.Serialize(env);
        }

        // ---------------------------------------------------------------
        // Crypto helpers
        // ---------------------------------------------------------------
        private static string ComputeSha256Hex(string input)
        {
            // Produces 64 lowercase hex characters; the callers in this class keep only the first
            // 16.
            using var sha = System.Security.Cryptography.SHA256.Create();
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Shortens ids for logs to at most eight characters; for example, "abcdef123456" becomes
        /// "abcdef12", and shorter strings pass through whole.
        /// </summary>
        private static string SafeShort(string ttid) =>
            ttid.Length >= 8 ? ttid[..8] : ttid;

        // ---------------------------------------------------------------
        // Dispose
        // ---------------------------------------------------------------
        public async ValueTask DisposeAsync()
        {
            // Each unfinished session gets a shutdown abort, sent without awaiting, and is then
            // disposed. Unlike CleanupSessionAsync, this loop neither publishes events nor
            // decrements the counter.
            foreach (var (migId, session) in _sessions)
            {
                if (session.Phase is not (MigrationPhase.Completed or MigrationPhase.Aborted))
                {
                    var abort = new MigrationAbortBody
                    {
                        MigrationId  = migId,
                        AbortingTtid = _localTtid,
                        ReasonCode   = "shutdown",
                        ReasonDetail = "TrayTool shutting down",
                    };
                    var msg = BuildMessage(TTNetMessageType.MigrationAbort, session.PeerTtid, abort);
                    SendAsync?.Invoke(session.PeerTtid, msg, CancellationToken.None);
                }
                session.Dispose();
            }
            _sessions.Clear();
            SpryLogger.Instance.Info(Tag, "Disposed.");
            // Nothing here is asynchronous; awaiting a completed task only satisfies the async
            // ValueTask signature.
            await Task.CompletedTask.ConfigureAwait(false);
        }

        // ---------------------------------------------------------------
        // JSON serializer options
        // ---------------------------------------------------------------
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition      = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        };
    }
}
