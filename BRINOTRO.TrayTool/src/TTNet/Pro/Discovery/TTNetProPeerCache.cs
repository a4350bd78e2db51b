/*
 * Keeps a map from peer identifier to cached address entry, saved as JSON under the user's
 * application data folder, so that known peers can be reached again quickly. StartAsync runs once
 * per instance. It loads the file into the map and then TCP-probes unexpired entries under a
 * deadline. The first address that connects for an entry invokes the hit callback; if every
 * address fails, a miss event is published on the bus. OnHandshakeCompleted queues background
 * tasks that update an entry, evict entries past the configured limit and rewrite the file. The
 * map is guarded by locking on itself, file access goes through a one-slot semaphore, and
 * DisposeAsync waits briefly for queued writes before disposing that semaphore.
 */
namespace BRINOTRO.TrayTool.TTNet.Pro.Discovery;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// TTNet-Pro 模块：基于 TTID 的局域网地址缓存，用于快速回连。
///
/// 职责：
/// - 加载 peer_cache.json → 对每条缓存做 TCP 热探测 → 成功触发命中回调，失败发布未命中事件
/// - 收集握手成功信息（TTID + IP + Port）→ 写回缓存
///
/// 持久化格式：JSON，路径为 %APPDATA%\BRINOTRO\ttnet\peer_cache.json
/// </summary>
public sealed class TTNetProPeerCache : IAsyncDisposable
{
    #region 基础标识

    private const string Tag = "[TTNetProPeerCache]";

    private const string CacheFileName = "peer_cache.json";

    #endregion

    #region 单例

    /// <summary>
    /// ExecutionAndPublication runs the private constructor exactly once, even when several threads
    /// first touch Instance at the same time.
    /// </summary>
    private static readonly Lazy<TTNetProPeerCache> _instance =
        new(() => new TTNetProPeerCache(), LazyThreadSafetyMode.ExecutionAndPublication);

    public static TTNetProPeerCache Instance => _instance.Value;

    #endregion

    #region 配置

    /// <summary>
    /// Replaced only in StartAsync, after the enabled check. Until then, or when the cache is
    /// disabled, RecordSuccessAsync uses this default-constructed config's limits.
    /// </summary>
    private TTNetProDiscoveryConfig _cfg = new();

    #endregion

    #region 内部状态

    /// <summary>内存缓存：TTID → PeerCacheEntry（以 _cache 为锁对象）</summary>
    private readonly Dictionary<string, PeerCacheEntry> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>写文件互斥锁（同一时刻只允许一个写操作）</summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    /// <summary>待完成写入任务的无序袋（线程安全，供 DisposeAsync 等待）</summary>
    private readonly ConcurrentBag<Task> _pendingWrites = new();

    /// <summary>
    /// Set to 1 by Interlocked.Exchange in StartAsync and never reset, so a second call is skipped
    /// even if the first returned early because of the config.
    /// </summary>
    private int _started;
    /// <summary>
    /// Set once by DisposeAsync. OnHandshakeCompleted and PersistAsync read it to stop starting new
    /// writes.
    /// </summary>
    private int _disposed;

    /// <summary>热探测成功回调</summary>
    private Action<PeerCacheHitEvent>? _hitCallback;

    private string? _cachePath;

    #endregion

    #region 构造

    private TTNetProPeerCache()
    {
    }

    /// <summary>缓存文件路径（首次访问时懒初始化）。</summary>
    private string CachePath => _cachePath ??= Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BRINOTRO", "ttnet", CacheFileName);

    /// <summary>
    /// Writes indented JSON and matches property names case-insensitively when the file is read
    /// back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    #endregion

    #region 公开 API

    /// <summary>
    /// 注册热探测成功回调。
    /// </summary>
    public void SetHitCallback(Action<PeerCacheHitEvent> callback) => _hitCallback = callback;

    /// <summary>
    /// 启动：加载缓存文件 + 对所有缓存条目做快速 TCP 探测。
    /// 热探测超过截止时间后直接返回让后续流程继续。
    /// </summary>
    /// <param name="cfg">发现配置</param>
    /// <param name="probeDeadlineSec">热探测最大耗时（秒）</param>
    /// <param name="ct">取消令牌</param>
    public async Task StartAsync(
        TTNetProDiscoveryConfig cfg,
        int probeDeadlineSec = 3,
        CancellationToken ct = default)
    {
        // The flag is claimed before the enabled check, so a later call with a config that enables
        // the cache is still skipped.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} Already started, skip.");
            return;
        }

        if (!cfg.PeerCacheEnabled)
        {
            TTNetLogger.Info(TTNetTag.Pro, $"{Tag} PeerCache disabled by config, skip.");
            return;
        }

        // Assigned before loading and probing, so ProbeAllAsync and TcpProbeAsync use these
        // validity and timeout values.
        _cfg = cfg;

        TTNetLogger.Info(TTNetTag.Pro,
            $"{Tag} Starting (MaxEntries={cfg.PeerCacheMaxEntries} ValidityDays={cfg.PeerCacheValidityDays} ProbeTimeout={cfg.PeerCacheProbeTimeoutMs}ms)…");

        // 1. 加载文件
        await LoadAsync(ct).ConfigureAwait(false);

        // The map is empty when the file is missing or unreadable, or when no entry survived the
        // filtering in LoadAsync.
        if (_cache.Count == 0)
        {
            TTNetLogger.Info(TTNetTag.Pro, $"{Tag} Cache empty, skipping hot-probe phase.");
            return;
        }

        TTNetLogger.Info(TTNetTag.Pro, $"{Tag} Hot-probing {_cache.Count} cached peer(s) (deadline={probeDeadlineSec}s)…");

        // 2. 热探测（带超时截止）
        using var deadlineCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on whichever comes first, caller cancellation or the deadline (3
        // seconds by default). Both end in the catch below, so StartAsync returns normally in
        // either case.
        deadlineCts.CancelAfter(TimeSpan.FromSeconds(probeDeadlineSec));

        try
        {
            // Hit callbacks already invoked before the deadline stay in effect; only the remaining
            // probes stop.
            await ProbeAllAsync(deadlineCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Hot-probe deadline reached, continuing startup.");
        }
    }

    /// <summary>
    /// 清空全部缓存（用户主动操作）。
    /// </summary>
    public async Task ClearAsync(CancellationToken ct = default)
    {
        lock (_cache)
        {
            _cache.Clear();
        }

        // Writes a store with an empty entry list. PersistAsync skips this silently after
        // disposal.
        await PersistAsync(ct).ConfigureAwait(false);
        TTNetLogger.Info(TTNetTag.Pro, $"{Tag} Cache cleared.");
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        // Awaited outside the try, so Release in finally only runs once the slot is actually held.
        // A cancellation here propagates to the caller of StartAsync.
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(CachePath))
            {
                TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Cache file not found, starting empty.");
                return;
            }

            var json  = await File.ReadAllTextAsync(CachePath, ct).ConfigureAwait(false);
            var store = JsonSerializer.Deserialize<PeerCacheStore>(json, JsonOpts);

            // Covers both a null document and an object that has no entry list.
            if (store?.Entries is null)
            {
                TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} Cache file parse returned null, starting empty.");
                return;
            }

            lock (_cache)
            {
                _cache.Clear();

                foreach (var entry in store.Entries)
                {
                    if (string.IsNullOrWhiteSpace(entry.Ttid)) continue;

                    List<string>? ipList = entry.IpList;
                    if (ipList is { Count: > 0 })
                    {
                        entry.IpList = ipList
                            .Where(ip => !string.IsNullOrWhiteSpace(ip) && System.Net.IPAddress.TryParse(ip, out _))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();
                    }

                    // The dictionary ignores case, so a later entry whose identifier differs only
                    // in case replaces the earlier one.
                    _cache[entry.Ttid] = entry;
                }
            }

            TTNetLogger.Info(TTNetTag.Pro,
                $"{Tag} Loaded {_cache.Count} cache entries (file v{store.Version}, saved {store.SavedAtUtc:u}).");
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} Failed to load cache file (will start empty): {ex.Message}");
            // Clearing here means a failure partway through the loop never leaves a half-loaded
            // map.
            lock (_cache) { _cache.Clear(); }
        }
        finally
        {
            _fileLock.Release();
        }
    }

    private async Task ProbeAllAsync(CancellationToken ct)
    {
        // 仅探测未过期的条目，按 LruScore 降序
        List<PeerCacheEntry> candidates;
        lock (_cache)
        {
            // Copied under the lock so that the slow network probes run without holding it.
            candidates = _cache.Values.ToList();
        }

        // Tasks are created in this order, so higher-scored entries ask for a concurrency slot
        // first.
        var toProbe = candidates
            .Where(e => !e.IsExpired(_cfg.PeerCacheValidityDays) && e.IpList.Count > 0)
            .OrderByDescending(e => e.LruScore)
            .ToList();

        if (toProbe.Count == 0)
        {
            TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} No valid cache entries for hot-probe.");
            return;
        }

        TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Probing {toProbe.Count} valid entries (concurrency=10)…");

        // The using disposes the gate only after WhenAll, which waits for every task, so no
        // Release can hit a disposed gate.
        using var concurrencyGate = new SemaphoreSlim(10, 10); // 最多 10 并发探测

        var tasks = toProbe.Select(entry => ProbeEntryAsync(entry, concurrencyGate, ct)).ToArray();
        await Task.WhenAll(tasks).ConfigureAwait(false);
    }

    private async Task ProbeEntryAsync(PeerCacheEntry entry, SemaphoreSlim concurrencyGate, CancellationToken ct)
    {
        // A cancelled wait throws before the try, so no Release happens for a slot that was never
        // taken. The exception reaches StartAsync's catch through WhenAll.
        await concurrencyGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Addresses are tried one after another, each up to the probe timeout. Three
            // unreachable addresses with a 500 ms timeout hold this slot for up to 1.5 s.
            foreach (var ip in entry.IpList)
            {
                // Stops without publishing a miss when cancellation is seen before the next
                // address.
                if (ct.IsCancellationRequested) return;

                var rttMs = await TcpProbeAsync(ip, entry.Port, _cfg.PeerCacheProbeTimeoutMs, ct)
                                    .ConfigureAwait(false);

                if (rttMs >= 0)
                {
                    TTNetLogger.Info(TTNetTag.Pro,
                        $"{Tag} Cache HIT: {Safe(entry.Ttid)} via {ip}:{entry.Port} rtt={rttMs}ms");
                    // Runs on the probing task's thread and may run concurrently for several
                    // entries.
                    _hitCallback?.Invoke(new PeerCacheHitEvent(entry.Ttid, ip, rttMs));
                    return;
                }
            }

            TTNetLogger.Debug(TTNetTag.Pro,
                $"{Tag} Cache MISS: {Safe(entry.Ttid)} (all {entry.IpList.Count} IP(s) unreachable)");
            // Reached when every address returned -1. This includes a last probe that was cut
            // short by cancellation.
            TTNetEventBus.Instance.Publish(new PeerCacheMissEvent(entry.Ttid));
        }
        finally
        {
            concurrencyGate.Release();
        }
    }

    /// <summary>
    /// TCP 快速探测（只做握手建连，立刻断开）。成功返回 RTT（毫秒），失败返回 -1。
    /// </summary>
    private static async Task<long> TcpProbeAsync(string ip, int port, int timeoutMs, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The per-probe timeout is linked to the outer token, so the overall deadline also ends a
        // connect that is still in progress.
        probeCts.CancelAfter(timeoutMs);

        try
        {
            // Disposing the client closes the connection right after a successful connect, so only
            // the handshake is measured.
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(ip, port, probeCts.Token).ConfigureAwait(false);
            sw.Stop();
            return sw.ElapsedMilliseconds;
        }
        catch (OperationCanceledException)
        {
            // Timeout and outer cancellation both map to -1, so callers never see an exception
            // from a probe.
            return -1;
        }
        catch (SocketException)
        {
            return -1;
        }
        catch (Exception ex)
        {
            TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} TcpProbe {ip}:{port} error: {ex.Message}");
            return -1;
        }
    }

    /// <summary>
    /// 握手成功时写回缓存。
    /// 在内部 Task 中异步完成，不阻塞调用方。
    /// </summary>
    public void OnHandshakeCompleted(string ttid, string? alias, string ip, int port)
    {
        // Checked only when a write is queued. PersistAsync checks again before writing.
        if (Volatile.Read(ref _disposed) == 1) return;

        // Returns to the caller immediately. Exceptions are logged inside, so the queued task
        // itself completes without faulting.
        var t = Task.Run(async () =>
        {
            try
            {
                await RecordSuccessAsync(ttid, alias, ip, port).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TTNetLogger.Error(TTNetTag.Pro, $"{Tag} Failed to save cache after handshake: {ex.Message}");
            }
        });
        // DisposeAsync awaits everything added to this bag.
        _pendingWrites.Add(t);
    }

    /// <summary>
    /// 返回当前缓存快照（只读）。
    /// </summary>
    public IReadOnlyList<PeerCacheEntry> GetSnapshot()
    {
        lock (_cache)
        {
            return [.. _cache.Values];
        }
    }

    private async Task RecordSuccessAsync(string ttid, string? alias, string ip, int port)
    {
        // Blank identifiers or addresses are ignored without logging.
        if (string.IsNullOrWhiteSpace(ttid) || string.IsNullOrWhiteSpace(ip)) return;

        lock (_cache)
        {
            if (!_cache.TryGetValue(ttid, out var entry))
            {
                entry = new PeerCacheEntry { Ttid = ttid, Alias = alias };
                _cache[ttid] = entry;
            }
            else if (!string.IsNullOrEmpty(alias))
            {
                // An existing alias is kept when the new one is null or empty.
                entry.Alias = alias; // 别名可能在握手时才可知
            }

            entry.RecordSuccess(ip, port);

            // LRU 淘汰：超过上限时删除评分最低的条目
            while (_cache.Count > _cfg.PeerCacheMaxEntries)
            {
                var lowest = _cache.OrderBy(kv => kv.Value.LruScore).First();
                _cache.Remove(lowest.Key);
                TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} LRU evicted: {Safe(lowest.Key)}");
            }
        }

        TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Recorded success: {Safe(ttid)} ip={ip}:{port}");
        // Runs outside the map lock and without a cancellation token.
        await PersistAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// 将当前内存缓存写回文件（写前锁内取快照，写文件时释放锁）。
    /// </summary>
    private async Task PersistAsync(CancellationToken ct = default)
    {
        if (Volatile.Read(ref _disposed) == 1) return;

        // 锁内快照
        List<PeerCacheEntry> snapshot;
        lock (_cache)
        {
            // Entries are saved in descending LruScore order.
            snapshot = _cache.Values.OrderByDescending(e => e.LruScore).ToList();
        }

        bool acquired = false;
        try
        {
            // The flag makes sure Release is called only when the slot was taken.
            // ObjectDisposedException arises when DisposeAsync has already disposed the semaphore.
            await _fileLock.WaitAsync(ct).ConfigureAwait(false);
            acquired = true;
        }
        catch (ObjectDisposedException)
        {
            TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} PersistAsync: _fileLock disposed, skip write.");
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            var store = new PeerCacheStore
            {
                Version = 1,
                Entries = snapshot,
                SavedAtUtc = DateTime.UtcNow,
            };

            // Creates the folder on every write; this is a no-op when it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            var json = JsonSerializer.Serialize(store, JsonOpts);
            // Replaces the whole file with the current snapshot.
            await File.WriteAllTextAsync(CachePath, json, ct).ConfigureAwait(false);
            TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Cache persisted ({snapshot.Count} entries) → {CachePath}");
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} Cache persist failed: {ex.Message}");
        }
        finally
        {
            if (acquired)
            {
                try { _fileLock.Release(); }
                catch (ObjectDisposedException) { /* already disposed */ }
            }
        }
    }

    /// <summary>释放所有资源（等待进行中的写任务完成）。</summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Disposing…");

        // Taken after _disposed is set, so later OnHandshakeCompleted calls return before adding
        // anything to the bag.
        var pending = _pendingWrites.ToArray();
        if (pending.Length > 0)
        {
            TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Waiting for {pending.Length} pending write(s)…");
            try
            {
                // WaitAsync throws TimeoutException after 3 seconds. The writes themselves keep
                // running.
                await Task.WhenAll(pending).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} DisposeAsync: pending write deadline exceeded (3s), proceeding.");
            }
            catch { /* 忽略 */ }
        }

        // Writes still waiting on or holding the semaphore handle ObjectDisposedException in
        // PersistAsync.
        _fileLock.Dispose();
        TTNetLogger.Debug(TTNetTag.Pro, $"{Tag} Disposed.");
    }

    #endregion

    #region 私有帮助

    private static string Safe(string ttid)
    {
        // Shows at most the first 8 characters of an identifier in logs. A 12-character identifier
        // becomes 8 characters plus "…"; one of exactly 8 also gets "…", and shorter ones are
        // shown whole.
        return ttid.Length >= 8 ? ttid[..8] + "…" : ttid;
    }

    #endregion
}
