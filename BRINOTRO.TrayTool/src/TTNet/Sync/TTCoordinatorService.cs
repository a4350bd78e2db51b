/*
 * Picks one node of the cluster as coordinator and, while that node is this one, writes the active
 * scene preset to the parameter sync bus every 30 seconds. Bus events wired in Start trigger
 * elections. Each election scores this node and the eligible peers from the registry, keeps the
 * highest score, and publishes a CoordinatorElectedEvent only when the winner changes. A TTID
 * pinned through ForceCoordinator replaces scoring until it is cleared with null. Winning starts
 * the broadcast loop and losing stops it; _electionLock guards the coordinator fields and
 * _broadcastStopLock serializes stopping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Social;

namespace BRINOTRO.TrayTool.TTNet.Sync
{
    /// <summary>
    /// 集群协调者服务 (TT-Link Coordinator Service)。
    ///
    /// 职责:
    ///   1. 选举: 在 TTNet 启动、Peer 连接/断开、节点状态变化、配对完成时
    ///      运行选举，选出集群协调者。
    ///   2. 心跳广播: 如果本机当选协调者，每隔 BroadcastIntervalSec (30s) 通过
    ///      TTParamSyncBus 发布当前激活的场景预设 (activePresetId, activePresetName)。
    ///
    /// 选举评分 (越高越优先):
    ///     - CoordinatorEligible (value 128) → +2000
    ///     - UnityEnabled        (value 2)   → +1000
    ///   RTT 奖励: rtt >= 0 时 +max(0, 1000 - min(rtt, 999))
    ///   同分时按 TTID 序数排序。
    ///
    /// 线程安全: 选举在 _electionLock 下执行；广播循环用独立 CancellationToken 控制。
    /// </summary>
    public sealed class TTCoordinatorService : IAsyncDisposable
    {
        // ------------------------------------------------------------------ singleton

        private static readonly Lazy<TTCoordinatorService> _inst =
            new Lazy<TTCoordinatorService>(() => new TTCoordinatorService());
        /// <summary>
        /// Lazy creates the single instance on first access; the constructor is private, so this is
        /// the only way to obtain one.
        /// </summary>
        public static TTCoordinatorService Instance => _inst.Value;

        // ------------------------------------------------------------------ constants

        private const string Tag = "[CoordSvc]";
        /// <summary>
        /// The first heartbeat comes one full interval after the loop starts, not at once.
        /// </summary>
        private const int BroadcastIntervalSec = 30;
        /// <summary>
        /// The local node always counts both bonuses, which gives it a fixed 3000.
        /// </summary>
        private const int CapScoreCoordEligible = 2000;
        /// <summary>
        /// Also the ceiling of the RTT bonus, so a peer's score ranges from 0 to 4000.
        /// </summary>
        private const int CapScoreUnityEnabled  = 1000;

        // ------------------------------------------------------------------ fields

        private string _localTtid = string.Empty;
        /// <summary>
        /// Winners are compared against this value to decide whether anything is published or
        /// switched.
        /// </summary>
        private string _coordinatorTtid = null;
        /// <summary>
        /// While this is non-null, RunElectionCore returns at once and this TTID stays coordinator.
        /// </summary>
        private string _forcedCoordinatorTtid = null;
        private readonly object _electionLock = new object();
        /// <summary>
        /// A non-null, uncancelled source means a loop is running; StartBroadcast and
        /// StopBroadcastAsync use it as the running flag.
        /// </summary>
        private CancellationTokenSource _broadcastCts;
        private Task _broadcastTask;
        /// <summary>
        /// Filled by Start and disposed in DisposeAsync.
        /// </summary>
        private readonly List<IDisposable> _subs = new List<IDisposable>();
        private bool _started;
        /// <summary>
        /// Lets only one StopBroadcastAsync run at a time, since it awaits the loop and so cannot
        /// run under _electionLock.
        /// </summary>
        private readonly SemaphoreSlim _broadcastStopLock = new SemaphoreSlim(1, 1);

        // ------------------------------------------------------------------ public properties

        /// <summary>Currently elected cluster coordinator TTID (null = no coordinator yet).</summary>
        public string CoordinatorTtid => _coordinatorTtid;

        /// <summary>True if this node is the elected cluster coordinator.</summary>
        public bool IsLocalCoordinator =>
            !string.IsNullOrEmpty(_localTtid) && _coordinatorTtid == _localTtid;


        // ------------------------------------------------------------------ constructor

        private TTCoordinatorService() { }

        // ------------------------------------------------------------------ Force Coordinator

        /// <summary>
        /// Cohort Session Leader override. Pins <paramref name="ttid"/> as the Coordinator
        /// regardless of election scoring, and suppresses self-election until
        /// <see cref="ForceCoordinator"/> is called with <c>null</c>.
        /// </summary>
        public void ForceCoordinator(string ttid)
        {
            lock (_electionLock)
            {
                // Null ends the override, and the election runs at once inside the same lock, so
                // no other election can slip in between clearing and re-electing.
                if (ttid == null)
                {
                    // Cohort dissolved — restore self-election
                    _forcedCoordinatorTtid = null;
                    TTNetLogger.Info(TTNetTag.General, $"{Tag} ForceCoordinator cleared — resuming self-election.");
                    // Core is called rather than RunElection because the lock is already held
                    // here.
                    RunElectionCore("cohort dissolved — restore");
                    return;
                }

                // Stored before applying, so every election triggered from now on is skipped.
                _forcedCoordinatorTtid = ttid;
                ApplyForcedCoordinator(ttid);
            }
        }

        private void ApplyForcedCoordinator(string ttid)
        {
            // Pinning the current coordinator again publishes nothing and leaves the broadcast
            // loop as it is.
            if (_coordinatorTtid == ttid) return;

            _coordinatorTtid = ttid;
            bool isLocal = ttid == _localTtid;

            // SafeShort shows the first 8 characters of a TTID, or "?" for null or empty; a
            // 12-character TTID prints as its first 8.
            TTNetLogger.Info(TTNetTag.General,
                $"{Tag} Coordinator forced → [{SafeShort(ttid)}…] isLocal={isLocal} (Cohort Session Leader)");

            try
            {
                // Score 9999 marks a forced choice, above the 4000 any scored candidate can reach.
                // The name is the local label when this node is pinned, and the TTID itself
                // otherwise.
                TTNetEventBus.Instance.Publish(new CoordinatorElectedEvent(
                    ttid, isLocal ? "（本机）" : ttid,
                    Score:   9999,
                    IsLocalNode: isLocal));
            }
            catch { }

            // The stop task is discarded because await is not allowed inside a lock statement; it
            // finishes on its own.
            if (isLocal) StartBroadcast();
            else _ = StopBroadcastAsync();
        }

        // ------------------------------------------------------------------ Start

        /// <summary>
        /// Wire up event subscriptions. Only the first call has an effect.
        /// </summary>
        /// <param name="localTtid">This node's TTID.</param>
        public void Start(string localTtid)
        {
            if (_started) return;
            _started = true;
            // This must be set before any election, because the self candidate and every isLocal
            // check compare against it.
            _localTtid = localTtid;

            var bus = TTNetEventBus.Instance;

            // Re-elect on TTNet start, peer connection changes, relevant state changes and pairing
            _subs.Add(bus.Subscribe<TTNetStartedEvent>(_ => RunElection("TTNet started")));

            // Every handler goes through RunElection, which takes the lock, so event-driven
            // elections run one at a time.
            _subs.Add(bus.Subscribe<PeerConnectedEvent>(e =>
                RunElection($"peer connected: {SafeShort(e.Ttid)}")));

            _subs.Add(bus.Subscribe<PeerDisconnectedEvent>(e =>
            {
                // Both branches run the same election; only the logged reason differs.
                if (_coordinatorTtid == e.Ttid)
                    RunElection($"coordinator disconnected: {SafeShort(e.Ttid)}");
                else
                    RunElection($"peer disconnected: {SafeShort(e.Ttid)}");
            }));

            _subs.Add(bus.Subscribe<NodeStateChangedEvent>(e =>
            {
                // Only changes into these four states trigger an election; Connected is not among
                // them, although connected peers still stand as candidates.
                if (e.NewState == TTNodeState.Paired   ||
                    e.NewState == TTNodeState.Verified ||
                    e.NewState == TTNodeState.Trusted  ||
                    e.NewState == TTNodeState.Active)
                {
                    RunElection($"state changed: {SafeShort(e.Ttid)} → {e.NewState}");
                }
            }));

            _subs.Add(bus.Subscribe<PairingCompletedEvent>(e =>
                RunElection($"pairing completed: {SafeShort(e.Ttid)}")));

            TTNetLogger.Info(TTNetTag.General,
                $"[CoordSvc] TTCoordinatorService started. LocalTtid={SafeShort(localTtid)}…");
        }

        // ------------------------------------------------------------------ Dispose

        public async ValueTask DisposeAsync()
        {
            // Subscriptions are dropped first so that events arriving from now on no longer run
            // elections.
            foreach (var s in _subs) s.Dispose();
            _subs.Clear();
            // The loop is stopped before the semaphore that StopBroadcastAsync waits on is
            // disposed.
            await StopBroadcastAsync().ConfigureAwait(false);
            _broadcastStopLock.Dispose();
            // Reset so a later Start call runs its body again.
            _started = false;
        }

        // ====================================================================
        // ELECTION
        // ====================================================================

        /// <summary>Trigger an immediate election. Thread-safe.</summary>
        public void RunElection(string reason)
        {
            // The lock serializes elections with ForceCoordinator, so _coordinatorTtid and the
            // broadcast switch are changed by one caller at a time.
            lock (_electionLock)
            {
                RunElectionCore(reason);
            }
        }

        private void RunElectionCore(string reason)
        {
            // ── Cohort override: skip normal election if leader is locked ──
            if (_forcedCoordinatorTtid != null)
            {
                // The override check comes first, so while a coordinator is pinned no scoring runs
                // and no broadcast state changes.
                TTNetLogger.Debug(TTNetTag.General,
                    $"[CoordSvc] Election skipped (Cohort override active): {reason}");
                return;
            }

            TTNetLogger.Debug(TTNetTag.General, $"[CoordSvc] Election triggered: {reason}");

            // ── Build candidate list ──────────────────────────────────────────

            // Include local node (use a synthetic score based on local capabilities)
            var candidates = new List<(string ttid, string name, int score)>();

            // Always include self — local node is the fallback
            int localScore = ComputeLocalScore();
            // Self always scores 3000 and is always present. A peer beats it only with more than
            // 3000, or with exactly 3000 and an ordinally smaller TTID.
            candidates.Add((_localTtid, "（本机）", localScore));

            // Connected, Paired, Verified, Trusted and Active peers can stand.
            var peers = TTPeerRegistry.Instance.GetAll()
                                      .Where(n => n.State == TTNodeState.Connected ||
                                                  n.State == TTNodeState.Paired    ||
                                                  n.State == TTNodeState.Verified  ||
                                                  n.State == TTNodeState.Trusted   ||
                                                  n.State == TTNodeState.Active)
                                      .ToList();

            // Example: a peer with bits 128 and 2 and an RTT of 50 ms scores 2000 + 1000 + 950 =
            // 3950 and beats self; a peer with only bit 128 and 100 ms scores 2900 and loses.
            foreach (var peer in peers)
            {
                int score = ComputePeerScore(peer);
                candidates.Add((peer.Ttid, peer.DisplayName, score));
                TTNetLogger.Trace(TTNetTag.General,
                    $"{Tag}   Candidate {peer.DisplayName} [{SafeShort(peer.Ttid)}…]: score={score}");
            }

            if (candidates.Count == 0)
            {
                TTNetLogger.Warning(TTNetTag.General, $"[CoordSvc] No candidates for election (all peers offline).");
                return;
            }

            // ── Pick winner: highest score, tie-break by TTID (stable) ────────
            candidates.Sort((a, b) =>
            {
                // Comparing b to a sorts scores in descending order. Equal scores fall back to
                // ascending ordinal TTID, so the winner depends neither on registry order nor on
                // culture.
                int cmp = b.score.CompareTo(a.score);
                return cmp != 0 ? cmp : string.Compare(a.ttid, b.ttid, StringComparison.Ordinal);
            });

            var winner = candidates[0];
            TTNetLogger.Trace(TTNetTag.General,
                $"{Tag} Election winner: {winner.name} [{SafeShort(winner.ttid)}…] score={winner.score}");

            // ── Publish event if coordinator changed ──────────────────────────
            string prev = _coordinatorTtid;
            // An unchanged winner ends the election here: no event, no Info log, and the broadcast
            // loop stays as it is.
            if (prev == winner.ttid) return;   // No change

            _coordinatorTtid = winner.ttid;
            // Before Start runs, _localTtid is the empty string, which also matches the self
            // candidate added with it.
            bool isLocal = winner.ttid == _localTtid;

            TTNetLogger.Info(TTNetTag.General,
                $"{Tag} Coordinator elected: {winner.name} [{SafeShort(winner.ttid)}…] " +
                $"score={winner.score} isLocal={isLocal} (reason: {reason})");

            try
            {
                // Exceptions from Publish are swallowed, so the broadcast switch below still runs
                // after a failed publish.
                TTNetEventBus.Instance.Publish(new CoordinatorElectedEvent(
                    winner.ttid, winner.name,
                    Score:   winner.score,
                    IsLocalNode: isLocal));
            }
            catch { }

            // ── Start/Stop heartbeat broadcast ────────────────────────────────
            if (isLocal)
                StartBroadcast();
            else
                _ = StopBroadcastAsync();
        }

        // ====================================================================
        // SCORE COMPUTATION
        // ====================================================================

        private int ComputeLocalScore()
        {
            // Local node is assumed CoordinatorEligible and UnityEnabled — always fallback
            return CapScoreCoordEligible + CapScoreUnityEnabled;
        }

        private static int ComputePeerScore(TTNode peer)
        {
            int score = 0;
            // Missing capabilities count as no flags, so such a peer gets at most the RTT bonus.
            var flags = peer.Capabilities?.CapabilityFlags ?? 0L;

            if ((flags & 128L) != 0) score += CapScoreCoordEligible;   // CoordinatorEligible
            // A negative RTT gets no bonus. Otherwise the bonus is 1000 minus the RTT capped at
            // 999: 0 ms gives 1000, 250 ms gives 750, and anything from 999 ms up gives 1.
            if ((flags & 2L)   != 0) score += CapScoreUnityEnabled;    // UnityEnabled

            // RTT bonus: lower latency = better
            if (peer.RttMs >= 0)
                score += Math.Max(0, CapScoreUnityEnabled - Math.Min(peer.RttMs, 999));

            return score;
        }

        // ====================================================================
        // BROADCAST LOOP
        // ====================================================================

        private void StartBroadcast()
        {
            var cts = _broadcastCts;
            // Repeated wins find the loop already running and return, so no second loop starts.
            if (cts != null && !cts.IsCancellationRequested) return;  // already running
            // A cancelled source left from an earlier run is disposed before a new one replaces
            // it.
            _broadcastCts?.Dispose();
            _broadcastCts  = new CancellationTokenSource();
            // The task is kept so StopBroadcastAsync can await the loop's end.
            _broadcastTask = BroadcastLoopAsync(_broadcastCts.Token);
            TTNetLogger.Info(TTNetTag.General, $"[CoordSvc] This node is Coordinator — broadcast loop started.");
        }

        /// <summary>
        /// Waits up to 4 seconds for the stop lock. On timeout it logs and returns, leaving the
        /// loop as it is.
        /// </summary>
        private async Task StopBroadcastAsync()
        {
            // Serialize concurrent stop calls
            if (!await _broadcastStopLock.WaitAsync(TimeSpan.FromSeconds(4)).ConfigureAwait(false))
            {
                TTNetLogger.Warning(TTNetTag.General, $"[CoordSvc] StopBroadcastAsync timed out waiting for stop lock.");
                return;
            }
            try
            {
                var cts  = _broadcastCts;
                var task = _broadcastTask;
                // With nothing running there is nothing to cancel; the finally still releases the
                // lock.
                if (cts == null) return;

                // Cancelling makes the timer wait throw OperationCanceledException, which ends the
                // loop and is caught below.
                cts.Cancel();
                if (task != null)
                {
                    try { await task.ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        TTNetLogger.Warning(TTNetTag.General, $"[CoordSvc] BroadcastLoop stop error: {ex.Message}");
                    }
                }
                // The awaited source is disposed whatever way the loop ended.
                cts.Dispose();
                // The fields are cleared only if they still hold the source stopped here. If
                // StartBroadcast installed a new one in the meantime, that new loop is left
                // running.
                if (ReferenceEquals(_broadcastCts, cts))
                {
                    _broadcastCts  = null;
                    _broadcastTask = null;
                }
            }
            finally
            {
                _broadcastStopLock.Release();
            }
        }

        private async Task BroadcastLoopAsync(CancellationToken ct)
        {
            // The timer is disposed when the method leaves, whether by cancellation or otherwise.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(BroadcastIntervalSec));
            // Cancellation during the wait throws out of the method rather than ending the while
            // loop; StopBroadcastAsync catches it.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    // A failed heartbeat is logged and the loop goes on; only cancellation stops
                    // it.
                    await BroadcastCoordinatorHeartbeatAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    TTNetLogger.Warning(TTNetTag.General,
                        $"[CoordSvc] BroadcastLoop error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Read the active preset from the preset store and publish its id and name
        /// on the coordinator keys of TTParamSyncBus.
        /// </summary>
        private static async Task BroadcastCoordinatorHeartbeatAsync(CancellationToken ct)
        {
            // Read the currently active preset from the preset store
            var activePreset = ScenePresetStore.Instance.GetActivePreset();
            // Without an active preset, nothing is written on this tick.
            if (activePreset == null) return;

            // Publish heartbeat via TTParamSyncBus
            TTParamSyncBus.Instance.SetParam("ttnet.coordinator.activePresetId", activePreset.Id);
            // Id and name are written as two separate params, one call each.
            TTParamSyncBus.Instance.SetParam("ttnet.coordinator.activePresetName", activePreset.Name);

            TTNetLogger.Debug(TTNetTag.General,
                $"[CoordSvc] Coordinator heartbeat broadcast: preset=[{activePreset.Name}]");

            await Task.CompletedTask.ConfigureAwait(false);
        }

        // ------------------------------------------------------------------ helpers

        private static string SafeShort(string s)
            => string.IsNullOrEmpty(s) ? "?" : s[..Math.Min(8, s.Length)];
    }
}
