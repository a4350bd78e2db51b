/*
 * Gathers peer discovery reports from the event bus (mDNS and other sources), SSDP, an adaptive
 * scan and a peer cache into one candidate list per TTID, kept sorted best first. Real TTIDs are
 * also passed on to a connection candidate pool. SSDP and scan hits are re-published as
 * NodeDiscoveredEvent with a "Pro/" source, limited by a shared 5 second dedup map that a
 * background loop prunes. StartAsync must run first: it wires the callbacks and bus subscriptions,
 * then starts the peer cache and the SSDP amplifier. DisposeAsync cancels work, unsubscribes,
 * waits briefly for handlers and the cleanup loop, then disposes those two services.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Pro.Discovery;

public sealed class TTNetProDiscoveryEngine : IAsyncDisposable
{
    private const string Tag = "[TTNetProEngine]";
    private const int DedupWindowSec = 5;
    private const int CleanupIntervalSec = 10;
    private const int CleanupEarlyTrigger = 1000;   // _recentDiscovered.Count at or above this → trigger cleanup early

    /// <summary>
    /// ExecutionAndPublication means only one engine is ever built, even when several threads first
    /// read Instance at the same time.
    /// </summary>
    private static readonly Lazy<TTNetProDiscoveryEngine> _instance = new(() => new TTNetProDiscoveryEngine(), LazyThreadSafetyMode.ExecutionAndPublication);
    public static TTNetProDiscoveryEngine Instance => _instance.Value;

    private readonly List<IDisposable> _subscriptions = new();
    /// <summary>
    /// 0 or 1, flipped with Interlocked.Exchange so StartAsync does its work only once; it is never
    /// reset, so later calls only log.
    /// </summary>
    private int _started;
    private int _disposed;
    /// <summary>
    /// Holds the handler tasks started from bus subscriptions so DisposeAsync can wait on them;
    /// entries are only added, never removed.
    /// </summary>
    private readonly ConcurrentBag<Task> _inflight = new();
    private CancellationTokenSource? _cts;
    private Task? _cleanupTask;

    // Pure ConcurrentDictionary, no coarse lock
    private readonly ConcurrentDictionary<string, DateTime> _recentDiscovered = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps a TTID to its candidates, sorted by Priority and then latency, capped at 10 entries.
    /// Each list is read or changed only while holding that TTID's lock from _candidateLocks.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<CandidateEntry>> _candidates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One lock object per TTID, created on first use and never removed, so work on different TTIDs
    /// does not contend.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> _candidateLocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Counters are changed with Interlocked and read with Volatile.Read through the properties
    /// below, so stats can be read from any thread.
    /// </summary>
    private int _totalDiscoveryEvents;
    private int _dedupSuppressed;
    private int _cacheHits;

    private TTNetProDiscoveryEngine()
    { }

    public int TotalDiscoveryEvents => Volatile.Read(ref _totalDiscoveryEvents);
    public int DedupSuppressed => Volatile.Read(ref _dedupSuppressed);
    public int CacheHits => Volatile.Read(ref _cacheHits);

    public async Task StartAsync(string localTtid, int ttNetPort, TTNetProDiscoveryConfig cfg, CancellationToken ct = default)
    {
        // A second call, including one made after DisposeAsync, logs a warning and returns without
        // rewiring anything.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} Already started, skip.");
            return;
        }

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        TTNetLogger.Info(TTNetTag.Pro, $"{Tag} Starting Discovery Engine. DedupWindow={DedupWindowSec}s");

        // Callbacks are registered before the peer cache and amplifier start, so hits they produce
        // during startup already reach this engine.
        TTNetProPeerCache.Instance.SetHitCallback(OnCacheHit);
        TTNetProSsdpAmplifier.Instance.SetDiscoveryCallback(OnSsdpDiscovered);

        // Route C IP hint → adaptive scan queue
        TTNetProSsdpAmplifier.Instance.SetIpHintCallback((ip) =>
            TTNetProAdaptiveScan.Instance.EnqueueIpHint(ip));

        // Adaptive scan hit → inject into candidate pool
        // Matches SSDP path: candidate added, NodeDiscoveredEvent published for tracking
        TTNetProAdaptiveScan.Instance.SetDiscoveryCallback(OnAdaptiveScanDiscovered);

        // The bus handler only queues work on the thread pool and records the task, so the
        // publisher's thread is not held up by AddCandidate.
        _subscriptions.Add(TTNetEventBus.Instance.Subscribe<NodeDiscoveredEvent>(e =>
        {
            // If _cts is already cancelled, Task.Run does not start the handler and the task ends
            // up cancelled.
            var task = Task.Run(() => OnNodeDiscoveredAsync(e), _cts?.Token ?? default);
            _inflight.Add(task);
            task.ContinueWith(_ => { }, TaskContinuationOptions.ExecuteSynchronously);
        }));

        // Handshake completion is CPU-bound (cache write + IP lookup).
        // Offload to threadpool so message-pump thread is not blocked.
        _subscriptions.Add(TTNetEventBus.Instance.Subscribe<HandshakeCompletedEvent>(e =>
        {
            var task = Task.Run(() => OnHandshakeCompleted(e), _cts?.Token ?? default);
            _inflight.Add(task);
        }));

        await TTNetProPeerCache.Instance.StartAsync(cfg, 3, _cts.Token).ConfigureAwait(false);
        await TTNetProSsdpAmplifier.Instance.StartAsync(localTtid, ttNetPort, cfg, _cts.Token).ConfigureAwait(false);

        // Not awaited here; the task is kept so DisposeAsync can wait for the loop to stop.
        _cleanupTask = CleanupLoopAsync(_cts.Token);

        TTNetLogger.Info(TTNetTag.Pro, $"{Tag} === Discovery Engine started ===");
    }

    public IReadOnlyList<CandidateEntry> GetCandidates(string ttid)
    {
        if (_candidates.TryGetValue(ttid, out var list))
        {
            // Returns a copy taken under the TTID lock, so callers can enumerate it while
            // AddCandidate keeps sorting and trimming the live list. An unknown TTID gives an
            // empty array.
            lock (GetCandidateLock(ttid)) return [.. list];
        }
        return Array.Empty<CandidateEntry>();
    }

    /// <summary>
    /// A snapshot of TTIDs that have ever had a candidate; lists are never removed.
    /// </summary>
    public IReadOnlyList<string> GetKnownTtids() =>
        [.. _candidates.Keys];

    private async Task OnNodeDiscoveredAsync(NodeDiscoveredEvent e)
    {
        Interlocked.Increment(ref _totalDiscoveryEvents);

        // Skip events we just published ourselves
        if (e.Source?.StartsWith("Pro/", StringComparison.OrdinalIgnoreCase) == true) return;

        // No dedup here.
        var source = e.Source?.Equals("mDNS", StringComparison.OrdinalIgnoreCase) == true
            ? CandidateSource.Mdns : CandidateSource.AddUserGc;

        var entry = new CandidateEntry
        {
            Ttid = e.Ttid,
            IpAddress = e.IpAddress ?? string.Empty,
            Port = e.Port,
            Source = source
        };

        AddCandidate(entry);
        await Task.CompletedTask.ConfigureAwait(false);
    }

    // Adaptive scan → inject candidate into pool.
    // Matches SSDP handler pattern.
    private void OnAdaptiveScanDiscovered(SsdpNodeDiscoveredEvent e)
    {
        Interlocked.Increment(ref _totalDiscoveryEvents);

        var entry = new CandidateEntry
        {
            Ttid = e.Ttid,
            IpAddress = e.IpAddress,
            Port = e.Port,
            Source = CandidateSource.Ssdp
        };

        // The candidate is stored before the dedup check, so its data is refreshed even when
        // re-publishing is suppressed.
        AddCandidate(entry);

        // Dedup: same (ip,port) tuple within window → skip downstream
        string dedupKey = $"{e.IpAddress}:{e.Port}";
        if (!CheckDedup(dedupKey)) return;

        TTNetLogger.Info(TTNetTag.Pro,
            $"{Tag} AdaptiveScan hit → publishing NodeDiscoveredEvent for {e.IpAddress}:{e.Port}");

        TTNetEventBus.Instance.Publish(new NodeDiscoveredEvent(
            Ttid: e.Ttid,                    // scan-{ip}-{port} or real TTID
            DisplayName: string.Empty,        // resolved after TCP probe
            Source: "Pro/AdaptiveScan",
            IpAddress: e.IpAddress,
            Port: e.Port));
    }

    private void OnSsdpDiscovered(SsdpNodeDiscoveredEvent e)
    {
        Interlocked.Increment(ref _totalDiscoveryEvents);

        var entry = new CandidateEntry
        {
            Ttid = e.Ttid,
            IpAddress = e.IpAddress,
            Port = e.Port,
            Source = CandidateSource.Ssdp
        };

        AddCandidate(entry);

        // SSDP is deduplicated by TTID instead of by address. Both key kinds share
        // _recentDiscovered.
        if (CheckDedup(e.Ttid))
        {
            TTNetLogger.Info(TTNetTag.Pro, $"{Tag} SSDP triggered NodeDiscoveredEvent for {Safe(e.Ttid)} at {e.IpAddress}:{e.Port}");
            TTNetEventBus.Instance.Publish(new NodeDiscoveredEvent(
                Ttid: e.Ttid,
                DisplayName: string.Empty,
                Source: "Pro/SSDP",
                IpAddress: e.IpAddress,
                Port: e.Port));
        }
    }

    private void OnCacheHit(PeerCacheHitEvent e)
    {
        Interlocked.Increment(ref _cacheHits);
        Interlocked.Increment(ref _totalDiscoveryEvents);

        TTNetLogger.Info(TTNetTag.Pro, $"{Tag} PeerCache hit: {Safe(e.Ttid)} via {e.CachedIp} ({e.HitLatencyMs}ms)");

        var entry = new CandidateEntry
        {
            Ttid = e.Ttid,
            IpAddress = e.CachedIp,
            Port = 0,
            Source = CandidateSource.Cache,
            LastProbeLatencyMs = e.HitLatencyMs,
            IsProbed = true
        };

        AddCandidate(entry);
        // The hit is sent on to the bus as a new event with the same TTID, IP and latency.
        TTNetEventBus.Instance.Publish(new PeerCacheHitEvent(e.Ttid, e.CachedIp, e.HitLatencyMs));
    }

    private void OnHandshakeCompleted(HandshakeCompletedEvent e)
    {
        TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} HandshakeCompleted for {Safe(e.Ttid)}, updating PeerCache…");

        string bestIp = string.Empty;
        int bestPort = 0;

        if (_candidates.TryGetValue(e.Ttid, out var list))
        {
            lock (GetCandidateLock(e.Ttid))
            {
                // After AddCandidate's sort, index 0 is the lowest Priority and then the lowest
                // latency. It is read inside the lock because the list may be re-sorted at any
                // moment.
                var best = list.Count > 0 ? list[0] : null;
                bestIp = best?.IpAddress ?? string.Empty;
                bestPort = best?.Port ?? 0;
            }
        }

        // The cache is updated only with a usable address. If the top candidate came from a cache
        // hit, its Port is 0 and nothing is written.
        if (!string.IsNullOrEmpty(bestIp) && bestPort > 0)
        {
            TTNetProPeerCache.Instance.OnHandshakeCompleted(e.Ttid, string.Empty, bestIp, bestPort);
        }
    }

    // Pure ConcurrentDictionary — no coarse lock.
    // Each key has independent dedup tracking, no cross-key interference.
    private bool CheckDedup(string ttid)
    {
        // An empty key is treated as a duplicate, so nothing is published for it.
        if (string.IsNullOrEmpty(ttid))
            return false;

        var now = DateTime.UtcNow;

        if (_recentDiscovered.TryGetValue(ttid, out var last))
        {
            // Suppressed repeats do not refresh the timestamp. For a key accepted at t=0, a repeat
            // at t=3 is dropped and one at t=6 is accepted, which restarts the window.
            if ((now - last).TotalSeconds < DedupWindowSec)
            {
                Interlocked.Increment(ref _dedupSuppressed);
                TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Dedup suppressed: {Safe(ttid)} " +
                    $"(last={last:HH:mm:ss.fff}, window={DedupWindowSec}s)");
                return false;
            }
        }

        // The check and this write are separate steps, not one atomic update.
        _recentDiscovered[ttid] = now;
        return true;
    }

    private void AddCandidate(CandidateEntry entry)
    {
        // Entries without a TTID or IP are dropped before any lock is taken or any event is
        // published.
        if (string.IsNullOrEmpty(entry.Ttid) || string.IsNullOrEmpty(entry.IpAddress))
            return;

        lock (GetCandidateLock(entry.Ttid))
        {
            // GetOrAdd runs inside the TTID lock, so the list is created and changed under the
            // same lock that GetCandidates and OnHandshakeCompleted use.
            var list = _candidates.GetOrAdd(entry.Ttid, _ => new List<CandidateEntry>());
            // A candidate matching on Key only has its latency and probe flag updated; its source
            // and other fields stay as first stored.
            var existing = list.FindIndex(c => c.Key == entry.Key);
            if (existing >= 0)
            {
                list[existing].LastProbeLatencyMs = entry.LastProbeLatencyMs;
                list[existing].IsProbed = entry.IsProbed;
            }
            else
            {
                list.Add(entry);
            }
            list.Sort((a, b) =>
            {
                int c = a.Priority.CompareTo(b.Priority);
                if (c != 0) return c;
                return a.LastProbeLatencyMs.CompareTo(b.LastProbeLatencyMs);
            });

            // Keeps at most CleanupIntervalSec (10) entries, removing from the end, which after
            // the sort holds the highest Priority and latency.
            while (list.Count > CleanupIntervalSec)
                list.RemoveAt(list.Count - 1);
        }

        TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Candidate added: {entry}");

        // Skip scan-probe/adaptive-scan entries — not real TTIDs.
        // Only route real TTID discoveries (mDNS, SSDP, Cache) to connection pool.
        if (!entry.Ttid.StartsWith("scan-", StringComparison.OrdinalIgnoreCase))
        {
            Connection.TTNetProCandidatePool.Instance.InjectCandidate(entry);
        }

        // Reports the current count and the top candidate's source name, or "None" when the list
        // is empty.
        TTNetEventBus.Instance.Publish(new CandidatePoolUpdatedEvent(entry.Ttid, GetCandidates(entry.Ttid).Count, GetCandidates(entry.Ttid).Count > 0 ? GetCandidates(entry.Ttid)[0].Source.ToString() : "None"));
    }

    private object GetCandidateLock(string ttid) =>
        _candidateLocks.GetOrAdd(ttid, _ => new object());

    private async Task CleanupLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Adaptive cleanup — triggers early if dict size reaches threshold.
                // Wait 1s when size is 1000 or more, otherwise wait full 10s.
                if (_recentDiscovered.Count < CleanupEarlyTrigger)
                {
                    await Task.Delay(TimeSpan.FromSeconds(CleanupIntervalSec), ct).ConfigureAwait(false);
                }
                else
                {
                    TTNetLogger.Warning(TTNetTag.Pro,
                        $"{Tag} Dedup dict size={_recentDiscovered.Count} exceeded {CleanupEarlyTrigger}, forcing early cleanup.");
                    await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
                }

                var now = DateTime.UtcNow;
                // Entries last accepted more than 10 seconds ago (twice the dedup window) are
                // removed. They are already outside the window, so removing them does not change
                // what CheckDedup accepts.
                var threshold = now.AddSeconds(-DedupWindowSec * 2);
                int removed = 0;

                // Enumerating a ConcurrentDictionary while removing from it does not throw;
                // entries added during the pass may or may not be seen.
                foreach (var kvp in _recentDiscovered)
                {
                    if (kvp.Value < threshold)
                    {
                        _recentDiscovered.TryRemove(kvp.Key, out _);
                        removed++;
                    }
                }

                if (removed > 0)
                {
                    TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Cleanup: removed {removed} expired dedup entries " +
                        $"(remaining={_recentDiscovered.Count}).");
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} Cleanup error: {ex.Message}");
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Disposing… Stats: total={TotalDiscoveryEvents} " +
            $"dedup={DedupSuppressed} cacheHits={CacheHits}");

        // Cancelling first stops the cleanup delay and blocks handler tasks that have not started
        // yet.
        _cts?.Cancel();

        // Subscriptions are removed before waiting on _inflight, so no new handler tasks are added
        // while waiting.
        foreach (var sub in _subscriptions)
        {
            try { sub.Dispose(); } catch { }
        }
        _subscriptions.Clear();

        var tasks = _inflight.ToArray();
        if (tasks.Length > 0)
        {
            // Waits at most 2 seconds; timeouts and handler exceptions are swallowed so disposal
            // always goes on.
            try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { }
        }

        try { await (_cleanupTask ?? Task.CompletedTask).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
        catch { }

        // The amplifier and peer cache are disposed only after the handlers have had a chance to
        // finish, since those handlers call into them.
        await TTNetProSsdpAmplifier.Instance.DisposeAsync().ConfigureAwait(false);
        await TTNetProPeerCache.Instance.DisposeAsync().ConfigureAwait(false);
        _cts?.Dispose();
        TTNetLogger.Info(TTNetTag.Pro, $"{Tag} Disposed.");
    }

    /// <summary>
    /// Cuts TTIDs of 8 or more characters to their first 8 plus "…" for logs; a 12-character TTID
    /// shows as 8 characters and the ellipsis, while shorter ones are shown whole.
    /// </summary>
    private static string Safe(string ttid) => ttid.Length >= 8 ? ttid[..8] + "…" : ttid;
}
