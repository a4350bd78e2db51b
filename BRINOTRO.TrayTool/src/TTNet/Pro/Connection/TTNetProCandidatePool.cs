/*
 * Keeps, for each peer ID (Ttid), a list of at most 15 candidate endpoints sorted by priority and
 * then probe latency, and races connection attempts across them. One lazily created instance holds
 * the pool. Initialize sets the config once; until it runs, default config objects are used.
 * InjectCandidate adds or updates entries under a per-ID lock object, and GetCandidates takes the
 * same lock to copy the list. RaceConnectAsync starts one task per candidate in a snapshot,
 * delayed by its tier; each does a TCP probe and then calls the supplied delegate, and the first
 * success wins and cancels the rest.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Pro.Discovery;

namespace BRINOTRO.TrayTool.TTNet.Pro.Connection;

public sealed class TTNetProCandidatePool : IAsyncDisposable
{
    /// <summary>
    /// Lazy with ExecutionAndPublication builds exactly one instance, even if the first accesses
    /// happen concurrently.
    /// </summary>
    public static TTNetProCandidatePool Instance => _instance.Value;
    private static readonly Lazy<TTNetProCandidatePool> _instance =
        new(() => new TTNetProCandidatePool(), LazyThreadSafetyMode.ExecutionAndPublication);

    private const string Tag = "[TTNetProPool]";

    /// <summary>
    /// Start delay per Priority tier. Tiers 0 and 1 start at once; any tier missing from this table
    /// waits 1000 ms.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, int> StaggerDelayMs =
        new Dictionary<int, int>
        {
            [0] = 0,     // Tier0 → 並發
            [1] = 0,     // Tier1 → 並發
            [2] = 200,   // Tier2 → 200ms 後
            [3] = 500,   // Tier3 → 500ms 後
            [4] = 1000,  // Tier4 → 1s 後
        };

    /// <summary>
    /// These 0/1 flags are flipped with Interlocked.Exchange, so only the first Initialize or
    /// DisposeAsync call does any work.
    /// </summary>
    private int _started;
    private int _disposed;
    /// <summary>
    /// Race counters are incremented with Interlocked and read with Volatile.Read, so the public
    /// properties need no lock.
    /// </summary>
    private int _raceStarted;
    private int _raceSucceeded;
    private int _raceFailed;

    private TTNetProConnectionConfig _cfg = new TTNetProConnectionConfig();
    private TTNetConnectionExtConfig _extCfg = new TTNetConnectionExtConfig();

    /// <summary>
    /// Keys compare case-insensitively, so "ab12" and "AB12" share one list. Each List is guarded
    /// by the object stored under the same key in _poolLockObjs.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<CandidateEntry>> _pool =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, object> _poolLockObjs =
        new(StringComparer.OrdinalIgnoreCase);

    private TTNetProCandidatePool()
    {
    }

    public int RaceStarted => Volatile.Read(ref _raceStarted);
    public int RaceSucceeded => Volatile.Read(ref _raceSucceeded);
    public int RaceFailed => Volatile.Read(ref _raceFailed);

    public void Initialize(TTNetProConnectionConfig cfg)
        => Initialize(cfg, null);

    public void Initialize(TTNetProConnectionConfig cfg, TTNetConnectionExtConfig? extCfg)
    {
        // Later calls only log a warning, so a second config passed here is ignored.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} Already initialized, skip.");
            return;
        }

        _cfg = cfg;
        // A null ext config is replaced by defaults, so later reads of _extCfg need no null check.
        _extCfg = extCfg ?? new TTNetConnectionExtConfig();
        TTNetLogger.Info(TTNetTag.Pro,
            $"{Tag} Initialized. LanTimeout={cfg.LanConnectTimeoutMs}ms " +
            $"WanMultiplier={_extCfg.WanTimeoutMultiplier:F1}x  " +
            $"DirectFirstMs={_extCfg.DirectFirstMs}  " +
            $"CandidatePoolEnabled={cfg.CandidatePoolEnabled}");
    }

    public void InjectCandidate(CandidateEntry entry)
    {
        // Entries without a Ttid or IP are dropped without logging.
        if (string.IsNullOrEmpty(entry.Ttid) || string.IsNullOrEmpty(entry.IpAddress)) return;

        // 取得或建立此 TTID 的 per-peer 鎖，確保 InjectCandidate 的「搜尋 → 更新/新增」是原子操作
        var peerLock = _poolLockObjs.GetOrAdd(entry.Ttid, _ => new object());
        // Waits at most 500 ms for the lock; on timeout the entry is discarded, not retried.
        if (!Monitor.TryEnter(peerLock, 500))
        {
            TTNetLogger.Warning(TTNetTag.Pro,
                $"[TTNetProPool] InjectCandidate: lock timeout for {entry.Ttid[..Math.Min(8, entry.Ttid.Length)]}…, skip.");
            return;
        }
        try
        {
            var list = _pool.GetOrAdd(entry.Ttid, _ => new List<CandidateEntry>());
            // A match is found by Key. For an existing entry, only latency and IsProbed are
            // copied, and only when the incoming entry is probed; its other fields are dropped.
            var existing = list.FindIndex(c => c.Key == entry.Key);
            if (existing >= 0)
            {
                if (entry.IsProbed)
                {
                    list[existing].LastProbeLatencyMs = entry.LastProbeLatencyMs;
                    list[existing].IsProbed = true;
                }
            }
            else
            {
                list.Add(entry);
            }

            // Lower Priority comes first, and ties go to lower latency. Example: (P1,40ms),
            // (P0,90ms), (P1,10ms) sorts to P0/90, P1/10, P1/40. Trimming then keeps the first 15,
            // so a new entry that sorts last in a full list is removed at once.
            list.Sort((a, b) =>
            {
                int cmp = a.Priority.CompareTo(b.Priority);
                return cmp == 0 ? a.LastProbeLatencyMs.CompareTo(b.LastProbeLatencyMs) : cmp;
            });
            while (list.Count > 15) list.RemoveAt(list.Count - 1);
        }
        finally
        {
            Monitor.Exit(peerLock);
        }

        TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Candidate injected: {entry}");
    }

    public IReadOnlyList<CandidateEntry> GetCandidates(string ttid)
    {
        // An unknown ID yields an empty array. Otherwise the copy is taken under the per-ID lock,
        // so callers can iterate it while InjectCandidate changes the list.
        if (!_pool.TryGetValue(ttid, out var list)) return Array.Empty<CandidateEntry>();
        // 回傳快照副本
        lock (_poolLockObjs.GetOrAdd(ttid, _ => new object()))
        {
            return [.. list];
        }
    }

    /// <summary>
    /// Returns the winning candidate, or null if the pool is disabled, the ID has no candidates, or
    /// no attempt succeeded. The delegate counts as successful when it completes without throwing.
    /// </summary>
    public async Task<CandidateEntry?> RaceConnectAsync(
        string ttid,
        Func<string, string, int, CancellationToken, Task> connectAsync,
        CancellationToken ct = default)
    {
        if (!_cfg.CandidatePoolEnabled) return null;

        var candidates = GetCandidates(ttid);
        if (candidates.Count == 0)
        {
            TTNetLogger.Debug(TTNetTag.Pro, $"[TTNetProPool] No candidates for {Safe(ttid)}, skip race.");
            return null;
        }

        Interlocked.Increment(ref _raceStarted);
        TTNetLogger.Info(TTNetTag.Pro,
            $"{Tag} Race start: {Safe(ttid)} ({candidates.Count} candidates) " +
            $"StaggerDelays={string.Join("/", StaggerDelayMs.Values.Distinct())}ms");

        // Linked to the caller's token. Cancelling it after a win stops pending delays, probes and
        // connects in the other tasks.
        using var raceCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        CandidateEntry? winner = null;
        // Serializes the winner check, so only the first successful connect sets winner and bumps
        // the success counter.
        var resultLock = new SemaphoreSlim(1, 1);

        // ── 依優先層級排序，Tier0/1 並發，Tier2~4 依層次加延遲 ──
        var tierGroups = candidates
            .GroupBy(c => c.Priority)
            .OrderBy(g => g.Key)
            .ToList();

        var tasks = new List<Task>();

        foreach (var tierGroup in tierGroups)
        {
            int tier = tierGroup.Key;
            // Example: Priority 3 waits 500 ms; Priority 7, not in the table, waits 1000 ms.
            int delayMs = StaggerDelayMs.TryGetValue(tier, out var d) ? d : 1000;

            foreach (var candidate in tierGroup)
            {
                var localCandidate = candidate;

                // Each task handles cancellation itself by returning or catching, so tasks end
                // normally and WhenAll does not fault because of the losers.
                var t = Task.Run(async () =>
                {
                    // 非 Tier0/1 候選先等待
                    if (delayMs > 0)
                    {
                        try { await Task.Delay(delayMs, raceCts.Token).ConfigureAwait(false); }
                        catch (OperationCanceledException) { return; }
                    }

                    // 等待後若已有勝者，跳過
                    if (raceCts.Token.IsCancellationRequested) return;

                    // 先做輕量 TCP 探測，確認候選可達再發完整握手
                    int timeoutMs = ResolveConnectTimeout(localCandidate.IpAddress);
                    // An unreachable or timed-out probe ends this candidate without calling the
                    // connect delegate.
                    bool reachable = await TcpProbeAsync(
                        localCandidate.IpAddress, localCandidate.Port, timeoutMs, raceCts.Token
                    ).ConfigureAwait(false);

                    if (!reachable || raceCts.Token.IsCancellationRequested)
                    {
                        TTNetLogger.Debug(TTNetTag.Pro,
                            $"{Tag} Candidate unreachable: {localCandidate}");
                        return;
                    }

                    TTNetLogger.Info(TTNetTag.Pro,
                        $"{Tag} Candidate reachable → connecting: {localCandidate}");

                    try
                    {
                        await connectAsync(ttid, localCandidate.IpAddress, localCandidate.Port, raceCts.Token)
                             .ConfigureAwait(false);

                        // Uses CancellationToken.None, so a connect that completed after another
                        // candidate won still reaches the check and is ignored here.
                        await resultLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                        try
                        {
                            if (winner == null)
                            {
                                winner = localCandidate;
                                localCandidate.IsProbed = true;
                                TTNetLogger.Info(TTNetTag.Pro, $"{Tag} Race WON by: {localCandidate}");
                                // Sets winner before cancelling, so the code after WhenAll sees
                                // the winner once all tasks finish.
                                raceCts.Cancel();
                                Interlocked.Increment(ref _raceSucceeded);
                            }
                        }
                        finally { resultLock.Release(); }
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex)
                    {
                        TTNetLogger.Warning(TTNetTag.Pro,
                            $"{Tag} Candidate connect error [{localCandidate}]: {ex.Message}");
                    }
                }, CancellationToken.None);

                tasks.Add(t);
            }
        }

        // ── Task.WhenAll(...).WaitAsync(ct)，外部取消（切換 Peer）時能正確結束 ──
        try
        {
            // WaitAsync(ct) stops waiting when the caller cancels, even while tasks still run. If
            // no winner is set by then, the race is counted as failed.
            await Task.WhenAll(tasks).WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // 外部 ct 取消（例如切換 Peer）時，raceCts 因連結而一併取消，不需額外處理
            TTNetLogger.Debug(TTNetTag.Pro, $"[TTNetProPool] Race cancelled externally for {Safe(ttid)}.");
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Pro, $"[TTNetProPool] Race WhenAll error: {ex.Message}");
        }

        if (winner == null)
        {
            Interlocked.Increment(ref _raceFailed);
            TTNetLogger.Warning(TTNetTag.Pro,
                $"{Tag} Race FAILED for {Safe(ttid)}: all {candidates.Count} candidates exhausted.");
        }

        return winner;
    }

    /// <summary>
    /// The port is taken from the argument, not from winner.Port. The event carries the list size
    /// as it is after the win.
    /// </summary>
    public void RecordWinner(string ttid, CandidateEntry winner, int port)
    {
        TTNetLogger.Info(TTNetTag.Pro,
            $"{Tag} Recording winner for {Safe(ttid)}: {winner.IpAddress}:{port} source={winner.Source}");

        TTNetProPeerCache.Instance.OnHandshakeCompleted(
            ttid, string.Empty, winner.IpAddress, port);

        TTNetEventBus.Instance.Publish(new CandidatePoolUpdatedEvent(
            ttid, GetCandidates(ttid).Count, winner.Source.ToString()));
    }

    public void ClearCandidates(string ttid)
    {
        // Only the candidate list is removed; the lock object stays, and a later InjectCandidate
        // for the same ID reuses it.
        if (_pool.TryRemove(ttid, out _))
            TTNetLogger.Debug(TTNetTag.Pro, $"[TTNetProPool] Candidates cleared for {Safe(ttid)}.");
    }

    /// <summary>
    /// Each list is copied under its own lock. A key removed during enumeration maps to an empty
    /// list.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<CandidateEntry>> GetPoolSnapshot()
    {
        var result = new Dictionary<string, IReadOnlyList<CandidateEntry>>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _pool)
        {
            result[kv.Key] = GetCandidates(kv.Key);
        }

        return result;
    }

    /// <summary>
    /// Private IPv4 addresses use the LAN timeout, at least 100 ms. Anything else, including IPv6,
    /// is scaled and capped: 800 ms × 2.5 gives 2000 ms, and 20000 ms × 2.0 is capped at 30000.
    /// </summary>
    private int ResolveConnectTimeout(string ip)
    {
        int baseMs = Math.Max(100, _cfg.LanConnectTimeoutMs);
        if (TTNetUtils.IsPrivateIpAddress(ip)) return baseMs;

        float multiplier = _extCfg.WanTimeoutMultiplier;
        return Math.Min((int)(baseMs * multiplier), 30000);
    }

    /// <summary>
    /// Returns false for a non-positive port, a timeout, cancellation or any connect error. The
    /// socket is closed as soon as the connect succeeds.
    /// </summary>
    private static async Task<bool> TcpProbeAsync(
        string ip, int port, int timeoutMs, CancellationToken ct)
    {
        if (port <= 0) return false;

        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        probeCts.CancelAfter(timeoutMs);

        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(ip, port, probeCts.Token).ConfigureAwait(false);
            return true;
        }
        catch { return false; }
    }

    public ValueTask DisposeAsync()
    {
        // A repeat call returns at once; the first call only logs the race stats.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return ValueTask.CompletedTask;

        TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Disposing… Stats: started={RaceStarted} won={RaceSucceeded} failed={RaceFailed}");

        TTNetLogger.Info(TTNetTag.Pro, "[TTNetProPool] Disposed.");
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Logs only the first 8 characters plus an ellipsis; shorter IDs are logged unchanged.
    /// </summary>
    private static string Safe(string ttid)
        => ttid.Length >= 8 ? ttid[..8] + "…" : ttid;
}
