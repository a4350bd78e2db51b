/*
 * Keeps a JSON copy of the cohort view and each remote member's last-seen time on disk, and uses
 * it at startup to send reconnect hints to peers seen recently. Configure should run before Start,
 * because Start reads the config and local TTID that Configure sets. Start loads the cache when
 * persistence is on, then subscribes to cohort bus events. Join, leave and leader-change events
 * queue a background save. A dissolve event queues a file delete, and a leave caused by timeout or
 * disconnect also queues a rate-limited reconnect hint. All saves share one semaphore, and
 * DisposeAsync unsubscribes, makes a last save and disposes that lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Registry;

namespace BRINOTRO.TrayTool.TTNet.Pro.Co;

/// <summary>
/// Cohort persistence service: caches the CohortView to disk so the node can
/// auto-reconnect to its cohort after a restart.
///
/// ARCHITECTURE:
///   Disabling: set PersistCohortView = false in the Co configuration.
///
/// LIFECYCLE:
///   1. On startup: load cohort_cache.json, enqueue a reconnect hint for each
///      cached member that was recently seen (unseen > 10×timeout → skip).
///   2. On each membership change (join / leave / session-leader change):
///      persist the current CohortView and per-member lastSeenMs to disk.
///   3. When the cohort dissolves: delete the cache file.
///
/// DATA FLOW:
///   Bus event → CohortManager.GetSnapshot() → serialize → write file
///   Startup → read file → parse → per-member: skip if stale → enqueue reconnect hint
///
/// CONCURRENCY:
///   File write guarded by SemaphoreSlim. Bus handlers use Task.Run(async) pattern
///   to avoid blocking the bus dispatch thread on I/O.
///
/// PERSISTENCE:
///   Cache file READ on startup, WRITE on join/leave/leader-change, DELETE on dissolve.
/// </summary>
public sealed class TTNetProCoCohortPersistenceService : IAsyncDisposable
{
    private const string Tag           = "[CohortPersist]";
    /// <summary>
    /// At startup, a cache whose SavedAt stamp is older than this many hours is ignored completely.
    /// </summary>
    private const int    CacheMaxAgeH  = 24;
    /// <summary>
    /// Multiplies MemberOfflineTimeoutSec to get the startup reconnect window; for example, a
    /// 30-second timeout gives a 300 000 ms window.
    /// </summary>
    private const int    ReconnectMultiplier = 10; // 10× timeout window for cold-start

    // ---- Singleton ----
    private static readonly Lazy<TTNetProCoCohortPersistenceService> _inst
        = new(() => new TTNetProCoCohortPersistenceService());
    /// <summary>
    /// Lazy&lt;T&gt; with a factory is thread-safe by default, so concurrent first calls still
    /// build one instance.
    /// </summary>
    public  static TTNetProCoCohortPersistenceService Instance => _inst.Value;
    private TTNetProCoCohortPersistenceService() { }

    // ---- Cache file path ----
    private static readonly string CacheDir  = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BRINOTRO", "TrayTool");
    private static readonly string CachePath = Path.Combine(CacheDir, "cohort_cache.json");
    /// <summary>
    /// Bytes go to this temp file first and are then moved over CachePath, so a failed write leaves
    /// the previous cache in place.
    /// </summary>
    private static readonly string CacheTmpPath = Path.Combine(CacheDir, "cohort_cache.json.tmp");

    // ---- External seams ----
    /// <summary>
    /// Called with the remote IP when a cached member should be reconnected.
    /// If null, reconnect hints are not sent.
    /// </summary>
    public Action<string>? EnqueueReconnectHint { get; set; }

    // ---- State ----
    private BRINOTRO.TrayTool.TTNet.Config.TTNetProCoConfig _coConfig = new();
    private string _localTtid = string.Empty;

    private CancellationTokenSource? _cts;
    /// <summary>
    /// This single-slot lock serialises saves. Bus-triggered saves skip when it is held, while
    /// SaveNowAsync and DisposeAsync wait up to 2 seconds for it.
    /// </summary>
    private readonly SemaphoreSlim   _saveLock = new(1, 1);

    private readonly List<IDisposable> _subs = [];

    /// <summary>
    /// Both flags go from 0 to 1 through Interlocked, so the bodies of Start and DisposeAsync each
    /// run at most once.
    /// </summary>
    private int _started;
    private int _disposed;

    // ---- Status API ----
    private long _lastSaveAtMs;
    public  DateTimeOffset? LastSaveAt
    {
        get
        {
            // Interlocked.Read keeps this 64-bit read atomic on 32-bit runtimes; a value of 0
            // means no save has happened yet.
            var ms = Interlocked.Read(ref _lastSaveAtMs);
            return ms == 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(ms);
        }
    }

    /// <summary>
    /// Holds the number of remote members with a last-seen entry from the latest save or load; it
    /// drops to 0 when the cache file is deleted.
    /// </summary>
    private int _cachedMembers;
    public  int CachedMemberCount => Volatile.Read(ref _cachedMembers);

    /// <summary>
    /// Only the startup load sets this; runtime reconnect hints do not change it.
    /// </summary>
    private int _reconnectsSent;
    public  int ReconnectsSentCount => Volatile.Read(ref _reconnectsSent);

    // ---- Configure ----

    public void Configure(BRINOTRO.TrayTool.TTNet.Config.TTNetProCoConfig coConfig, string localTtid)
    {
        // A null config is replaced with defaults, so later reads of PersistCohortView cannot
        // throw.
        _coConfig = coConfig ?? new BRINOTRO.TrayTool.TTNet.Config.TTNetProCoConfig();
        _localTtid = localTtid;
    }

    // ---- Start ----

    public void Start()
    {
        // Only the first caller gets past this check, so repeated Start calls cannot add duplicate
        // bus subscriptions.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;

        _cts = new CancellationTokenSource();

        // Startup: load cache and send reconnect hints
        if (_coConfig.PersistCohortView)
        {
            // Runs synchronously on the caller's thread, including the file read and hint
            // callbacks, before any bus subscription exists.
            TryLoadCacheAndReconnect();
        }

        // Subscribe to cohort-view bus events
        var bus = TTNetEventBus.Instance;
        _subs.Add(bus.Subscribe<CohortMemberJoinedEvent>(_ => TriggerSaveAsync()));
        _subs.Add(bus.Subscribe<CohortMemberLeftEvent>(e =>
        {
            TriggerSaveAsync();
            // Other leave reasons only trigger a save; these two also ask for a reconnect to the
            // departed member.
            if (e.Reason == "timeout" || e.Reason == "disconnect")
                TryEnqueueRuntimeReconnect(e.Ttid);
        }));
        _subs.Add(bus.Subscribe<CohortSessionLeaderChangedEvent>(_ => TriggerSaveAsync()));
        // The delete is queued even when PersistCohortView is false, so a cache left from an
        // earlier run is still removed.
        _subs.Add(bus.Subscribe<CohortDissolvingEvent>(_ => TriggerDeleteCacheAsync()));

        TTNetLogger.Info(TTNetTag.Facade,
            $"{Tag} Started. PersistEnabled={_coConfig.PersistCohortView} " +
            $"CacheAge={GetCacheAgeHours():F1}h CachedMembers={CachedMemberCount}");
    }

    // ---- Manual save trigger ----

    /// <summary>Force an immediate save of the current CohortView to disk.</summary>
    public async Task SaveNowAsync()
    {
        if (!_coConfig.PersistCohortView) return;
        if (Volatile.Read(ref _disposed) == 1) return;
        // On a 2-second timeout this returns without saving and logs only a warning.
        if (!await _saveLock.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false))
        {
            TTNetLogger.Warning(TTNetTag.Facade, $"{Tag} SaveNow timed out waiting for lock — skipping.");
            return;
        }
        try
        {
            if (Volatile.Read(ref _disposed) == 1) return; // re-check after lock wait
            await SaveInternalAsync().ConfigureAwait(false);
        }
        finally
        {
            // DisposeAsync may already have disposed the semaphore, so Release can throw
            // ObjectDisposedException.
            try { _saveLock.Release(); }
            catch (ObjectDisposedException) { /* concurrent dispose */ }
        }
    }

    private void TriggerSaveAsync()
    {
        if (!_coConfig.PersistCohortView) return;
        if (Volatile.Read(ref _disposed) == 1) return;
        // The save is fire-and-forget on the thread pool, so bus dispatch never waits on file I/O.
        // SaveInternalAsync catches its own errors.
        _ = Task.Run(async () =>
        {
            if (Volatile.Read(ref _disposed) == 1) return;
            // Non-blocking: skip if lock currently held (another save in progress)
            bool acquired = false;
            try
            {
                // A timeout of 0 makes this return false at once when the lock is held; this event
                // then produces no save of its own.
                acquired = await _saveLock.WaitAsync(0).ConfigureAwait(false);
                if (!acquired) return;
                if (Volatile.Read(ref _disposed) == 1) return; // re-check after acquisition
                await SaveInternalAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                // DisposeAsync ran concurrently — safe to drop this save
            }
            finally
            {
                // Release only when the lock was acquired; releasing a 1-slot SemaphoreSlim it
                // does not hold throws SemaphoreFullException.
                if (acquired)
                {
                    try { _saveLock.Release(); }
                    catch (ObjectDisposedException) { /* safe */ }
                }
            }
        });
    }

    private void TriggerDeleteCacheAsync()
    {
        _ = Task.Run(() =>
        {
            try
            {
                if (File.Exists(CachePath))
                {
                    File.Delete(CachePath);
                    // The member count is reset only when a file existed and was deleted.
                    Interlocked.Exchange(ref _cachedMembers, 0);
                    TTNetLogger.Info(TTNetTag.Facade, $"{Tag} Cache deleted (Cohort dissolved).");
                }
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Facade, $"{Tag} Cache delete failed: {ex.Message}");
            }
        });
    }

    private async Task SaveInternalAsync()
    {
        try
        {
            // The snapshot and the active member list come from two separate calls to the cohort
            // manager.
            var view   = TTNetProCoCohortManager.Instance.GetSnapshot();
            var active = TTNetProCoCohortManager.Instance.GetActiveMembers();

            var cache = new CohortCacheFile
            {
                SavedAt   = DateTimeOffset.UtcNow.ToString("O"),
                LocalTtid = _localTtid,
                View      = view,
            };

            // The view keeps every member, but last-seen times are stored only for active
            // non-local members.
            foreach (var m in active)
            {
                if (m.IsLocal) continue;
                cache.LastSeenMs[m.Ttid] = m.LastSeenAt.ToUnixTimeMilliseconds();
            }

            // JsonIgnoreCondition.Never writes null properties as explicit nulls instead of
            // omitting them.
            var opts  = new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(cache, opts);

            Directory.CreateDirectory(CacheDir);
            await File.WriteAllBytesAsync(CacheTmpPath, bytes).ConfigureAwait(false);
            // overwrite: true replaces the previous cache in one move, after the full content is
            // already on disk.
            File.Move(CacheTmpPath, CachePath, overwrite: true);

            Interlocked.Exchange(ref _lastSaveAtMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Interlocked.Exchange(ref _cachedMembers, cache.LastSeenMs.Count);

            // The ?. operator short-circuits the whole slice, so a null CohortId logs as empty
            // instead of throwing.
            TTNetLogger.Debug(TTNetTag.Facade,
                $"{Tag} Saved CohortView: members={cache.LastSeenMs.Count} " +
                $"cohortId={view.CohortId?[..Math.Min(8, view.CohortId.Length)]}…");
        }
        catch (Exception ex)
        {
            // After a failure nothing is retried, and LastSaveAt and CachedMemberCount keep their
            // old values.
            TTNetLogger.Warning(TTNetTag.Facade, $"{Tag} Save failed: {ex.Message}");
        }
    }

    // ---- Startup load + reconnect ----

    private void TryLoadCacheAndReconnect()
    {
        if (!File.Exists(CachePath)) return;

        try
        {
            var json  = File.ReadAllBytes(CachePath);
            // Default options are used here; the save also uses default property naming, so names
            // round-trip.
            var cache = JsonSerializer.Deserialize<CohortCacheFile>(json);
            if (cache == null || cache.View == null)
            {
                TTNetLogger.Info(TTNetTag.Facade, $"{Tag} Cache file malformed — skipping.");
                return;
            }

            // SavedAt is written in round-trip "O" format, so it parses back with its offset.
            if (!DateTimeOffset.TryParse(cache.SavedAt, out var savedAt))
            {
                TTNetLogger.Info(TTNetTag.Facade, $"{Tag} Cache savedAt parse failed — skipping.");
                return;
            }
            // For example, a file saved 30 hours ago gives 30 > 24, so no hints are sent.
            var cacheAgeH = (DateTimeOffset.UtcNow - savedAt).TotalHours;

            if (cacheAgeH > CacheMaxAgeH)
            {
                TTNetLogger.Info(TTNetTag.Facade,
                    $"{Tag} Cache expired ({cacheAgeH:F1}h > {CacheMaxAgeH}h) — skipping reconnect.");
                return;
            }

            // Set from the file before filtering, so it counts members that may later be skipped
            // as stale.
            Interlocked.Exchange(ref _cachedMembers, cache.LastSeenMs.Count);

            int reconnectWindowMs = _coConfig.MemberOfflineTimeoutSec * ReconnectMultiplier * 1000;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            int sent = 0;

            foreach (var member in cache.View.Members)
            {
                if (member.Ttid == _localTtid) continue;

                // Skip if member was unseen for longer than reconnect window
                if (!cache.LastSeenMs.TryGetValue(member.Ttid, out var lastSeen)) lastSeen = 0;
                // A missing last-seen entry counts as 0, so now - 0 exceeds any window and the
                // member is skipped. A member seen 200 s ago within a 300 s window passes.
                if (now - lastSeen > reconnectWindowMs)
                {
                    TTNetLogger.Debug(TTNetTag.Facade,
                        $"{Tag} Skipping reconnect for {SafeShort(member.Ttid)}… " +
                        $"(offline {(now - lastSeen) / 1000}s, window={reconnectWindowMs / 1000}s)");
                    continue;
                }

                // Resolve IP from registry node
                var ip = LookupLastKnownIp(member.Ttid);
                // Members with no registry entry or no address are skipped without a log line.
                if (string.IsNullOrEmpty(ip)) continue;

                try
                {
                    EnqueueReconnectHint?.Invoke(ip);
                    sent++;
                    TTNetLogger.Info(TTNetTag.Facade,
                        $"{Tag} Reconnect hint → {ip} for {SafeShort(member.Ttid)}… ({member.DisplayName})");
                }
                catch (Exception ex)
                {
                    // A throwing callback is logged, and the loop goes on to the next member.
                    TTNetLogger.Warning(TTNetTag.Facade,
                        $"[CohortPersist] EnqueueReconnectHint failed: {ex.Message}");
                }
            }

            // Overwrites the count with this load's total instead of adding to it.
            Interlocked.Exchange(ref _reconnectsSent, sent);
            TTNetLogger.Info(TTNetTag.Facade,
                $"{Tag} Cache loaded: age={cacheAgeH:F1}h members={cache.LastSeenMs.Count} " +
                $"reconnectHints={sent} cohortId={SafeShort(cache.View.CohortId)}…");
        }
        catch (Exception ex)
        {
            // Read or parse failures are logged, and Start still goes on to subscribe.
            TTNetLogger.Warning(TTNetTag.Facade, $"{Tag} Cache load failed: {ex.Message}");
        }
    }

    // ---- IP resolution via peer registry ----

    private static string? LookupLastKnownIp(string ttid)
    {
        try
        {
            // An unknown TTID gives null, and so does any registry exception caught below.
            var node = TTPeerRegistry.Instance.GetByTtid(ttid);
            if (node == null) return null;

            // Prefer LastKnownIp over IpAddress.
            return !string.IsNullOrEmpty(node.LastKnownIp) ? node.LastKnownIp : node.IpAddress;
        }
        catch { return null; }
    }

    // ---- Runtime dynamic reconnect (CohortMemberLeftEvent timeout/disconnect) ----
    // Per-TTID cooldown prevents a reconnect storm.

    private readonly ConcurrentDictionary<string, long> _reconnectCooldown = new();

    /// <summary>
    /// Limits each TTID to one attempt per 60 seconds. For example, with events at 0 s, 45 s and 61
    /// s, the 45 s event is dropped and the 61 s event proceeds.
    /// </summary>
    private void TryEnqueueRuntimeReconnect(string ttid)
    {
        // Returns before touching the cooldown, so with no callback set no TTID enters the
        // cooldown.
        if (EnqueueReconnectHint == null) return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (_reconnectCooldown.TryGetValue(ttid, out var lastAttempt) && (now - lastAttempt) < 60_000L)
            return;

        // The stamp is recorded before the IP lookup, so an attempt with no known address still
        // starts the 60-second cooldown.
        _reconnectCooldown[ttid] = now;

        var ip = LookupLastKnownIp(ttid);
        if (string.IsNullOrEmpty(ip))
        {
            TTNetLogger.Debug(TTNetTag.Facade,
                $"[CohortPersist] RuntimeReconnect skipped {SafeShort(ttid)}… — no LastKnownIp in registry");
            return;
        }

        try
        {
            EnqueueReconnectHint(ip);
            TTNetLogger.Info(TTNetTag.Facade,
                $"{Tag} RuntimeReconnect hint → {ip} for {SafeShort(ttid)}… (timeout/disconnect eviction)");
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Facade,
                $"{Tag} RuntimeReconnect failed for {SafeShort(ttid)}…: {ex.Message}");
        }
    }

    // ---- Cache age (file modification time) ----

    public double GetCacheAgeHours()
    {
        try
        {
            // double.MaxValue stands for both "no file" and "error", and reads as far past any age
            // limit.
            if (!File.Exists(CachePath)) return double.MaxValue;
            var fi = new FileInfo(CachePath);
            // Uses the file's write time, whereas the startup load uses the SavedAt stamp inside
            // the file.
            return (DateTimeOffset.UtcNow - fi.LastWriteTimeUtc).TotalHours;
        }
        catch { return double.MaxValue; }
    }

    // ---- Utility ----

    private static string SafeShort(string s) => string.IsNullOrEmpty(s) ? "?" : s[..Math.Min(8, s.Length)];

    // ---- Dispose ----

    public async ValueTask DisposeAsync()
    {
        // _disposed is set first, so background saves still queued see it at their checks and
        // bail.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        // Unsubscribing before the final save stops new saves or deletes from being queued during
        // shutdown.
        foreach (var sub in _subs)
            sub.Dispose();
        _subs.Clear();

        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        // Final save before shutdown — only if cohort active
        if (_coConfig.PersistCohortView && TTNetProCoCohortManager.Instance.IsInCohort)
        {
            // The final save runs only if the lock is acquired within 2 seconds; otherwise it is
            // skipped.
            if (await _saveLock.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false))
            {
                try { await SaveInternalAsync().ConfigureAwait(false); }
                finally { _saveLock.Release(); }
            }
        }

        // Background saves that touch the lock after this point catch ObjectDisposedException.
        _saveLock.Dispose();
    }
}
