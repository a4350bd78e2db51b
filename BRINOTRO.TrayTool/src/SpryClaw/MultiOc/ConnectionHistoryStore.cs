/*
 * Keeps a capped list of successful SSH connection records and persists it as indented JSON in the
 * user's roaming application-data folder. Each public method first loads the file once through
 * EnsureLoadedAsync, then reads or changes the in-memory list under one SemaphoreSlim. Once the
 * lock is released, it writes the whole list back through SaveAsync. Records are keyed by a
 * "user@host:port" string. Success calls create or update a record, while failure, label and
 * remove calls only touch records that already exist.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// 连接历史持久化存储。
/// 存储路径：%APPDATA%\BRINOTRO\connection_history.json
/// 最多保留 MaxEntries 条（新增条目超出时淘汰最旧条目）。
///
/// 线程安全：内存中的条目通过 SemaphoreSlim 锁保护。
/// </summary>
public sealed class ConnectionHistoryStore : System.IAsyncDisposable
{
    /// <summary>
    /// Lazy creation plus the private constructor give one shared store per process, so every
    /// caller works on the same list and lock.
    /// </summary>
    private static readonly Lazy<ConnectionHistoryStore> _lazy = new(() => new ConnectionHistoryStore());
    public static ConnectionHistoryStore Instance => _lazy.Value;

    /// <summary>
    /// SemaphoreSlim is not reentrant, and EnsureLoadedAsync and SaveAsync take this lock
    /// themselves. Callers must therefore load before acquiring it and save only after releasing
    /// it, or the call waits on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// New keys are inserted at the front, but the list is not kept sorted. Readers sort by
    /// LastSuccessAt themselves, and LoadAsync replaces the whole list.
    /// </summary>
    private List<ConnectionHistoryEntry> _entries = new();
    /// <summary>
    /// Set to true after the first load attempt, whether or not it succeeds, and also by
    /// ClearAsync. From then on, the file is never read again.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Writes indented output, leaves out null properties such as an unset KeyPath or Label, and
    /// stores enums by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private static readonly string LogTag = "[ConnHistory]";

    /// <summary>
    /// When a new record makes the count 21, one record, the one with the oldest LastSuccessAt, is
    /// dropped to bring it back to 20.
    /// </summary>
    public const int MaxEntries = 20;
    /// <summary>
    /// Built again on every access from the ApplicationData folder, with a BRINOTRO subfolder.
    /// </summary>
    private static string StorePath =>
        Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOTRO", "connection_history.json");

    private ConnectionHistoryStore() { }

    // ── 公共 API ──────────────────────────────────────────────────────────────

    /// <summary>获取全部历史（按 LastSuccessAt 降序）。</summary>
    public async Task<IReadOnlyList<ConnectionHistoryEntry>> GetAllAsync(CancellationToken ct = default)
    {
        // Loading has to finish before this method takes the lock, because the load acquires the
        // same lock.
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Returns a new list sorted newest first, so callers cannot change the stored order.
            // The entry objects inside it are the stored ones.
            return _entries.OrderByDescending(e => e.LastSuccessAt).ToList();
        }
        finally { _lock.Release(); }
    }

    /// <summary>记录一次连接成功（upsert）。</summary>
    public async Task RecordSuccessAsync(
        string host, int port, string user,
        SshAuthType authType, string? keyPath,
        int localPort, int agentPort, long elapsedMs,
        SshBackendKind backend,
        CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Same shape as ConnectionRequest.Key, so a key taken from a request finds the record
            // through FindAsync, SetLabelAsync or RemoveAsync.
            var key = $"{user}@{host}:{port}";
            var existing = _entries.FirstOrDefault(e => e.Key == key);
            if (existing != null)
            {
                // 更新运行平均值
                var newTotal = (long)existing.AvgConnectMs * existing.SuccessCount + elapsedMs;
                // Running mean: average 100 ms over 3 successes plus a new 200 ms gives a total of
                // 300 + 200 = 500. The count becomes 4 and the average becomes 125.
                existing.SuccessCount++;
                existing.AvgConnectMs     = newTotal / existing.SuccessCount;
                // Connection details are overwritten with the latest ones. Label and FailCount are
                // left as they were.
                existing.LastSuccessAt    = DateTimeOffset.UtcNow;
                existing.LastSshBackend   = backend;
                existing.AuthType         = authType;
                existing.KeyPath          = keyPath;
                existing.LocalPort        = localPort;
                existing.AgentPort        = agentPort;

                SpryLogger.Instance.Debug(LogTag,
                    $"Updated entry {key}  backend={backend}  avgMs={existing.AvgConnectMs}");
            }
            else
            {
                // A brand-new key always starts with one success and zero failures. It sits at the
                // front and carries the current time, so the eviction below never removes it.
                _entries.Insert(0, new ConnectionHistoryEntry
                {
                    Host          = host,
                    Port          = port,
                    User          = user,
                    AuthType      = authType,
                    KeyPath       = keyPath,
                    LocalPort     = localPort,
                    AgentPort     = agentPort,
                    LastSuccessAt = DateTimeOffset.UtcNow,
                    AvgConnectMs  = elapsedMs,
                    SuccessCount  = 1,
                    FailCount     = 0,
                    LastSshBackend = backend,
                });

                SpryLogger.Instance.Debug(LogTag,
                    $"New entry {key}  backend={backend}  elapsedMs={elapsedMs}");

                // 淘汰最旧条目（按 LastSuccessAt 升序取多余部分）
                if (_entries.Count > MaxEntries)
                {
                    // Picks the surplus records, oldest LastSuccessAt first. With 22 records, the
                    // two oldest are removed.
                    var evict = _entries
                        .OrderBy(e => e.LastSuccessAt)
                        .Take(_entries.Count - MaxEntries)
                        .ToList();
                    foreach (var e in evict) _entries.Remove(e);

                    SpryLogger.Instance.Debug(LogTag,
                        $"Evicted {evict.Count} oldest entries (cap={MaxEntries})");
                }
            }
        }
        finally { _lock.Release(); }

        // The save runs after the lock is released and ignores the caller's token, so a change
        // already made in memory is still written to disk.
        await SaveAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>记录一次连接失败（仅增加 FailCount，不改变其他字段）。</summary>
    public async Task RecordFailureAsync(
        string host, int port, string user,
        CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        // Records whether anything changed, so the save can happen after the lock is released
        // instead of inside the try block.
        bool needSave = false;
        try
        {
            var key = $"{user}@{host}:{port}";
            var existing = _entries.FirstOrDefault(e => e.Key == key);
            // A key with no earlier success is ignored. Failures are only counted for hosts that
            // already have a record.
            if (existing != null)
            {
                existing.FailCount++;
                needSave = true;
                SpryLogger.Instance.Debug(LogTag,
                    $"Failure recorded for {key}  failCount={existing.FailCount}");
            }
        }
        finally { _lock.Release(); }

        if (needSave) await SaveAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>更新条目标签（用户手动标注）。</summary>
    public async Task SetLabelAsync(string key, string? label, CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        bool needSave = false;
        try
        {
            var existing = _entries.FirstOrDefault(e => e.Key == key);
            // A null label is allowed, and because of the JSON options it is left out of the saved
            // file.
            if (existing != null) { existing.Label = label; needSave = true; }
        }
        finally { _lock.Release(); }

        if (needSave) await SaveAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>删除指定条目。</summary>
    public async Task RemoveAsync(string key, CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        bool needSave = false;
        try
        {
            var existing = _entries.FirstOrDefault(e => e.Key == key);
            if (existing != null) { _entries.Remove(existing); needSave = true;
                SpryLogger.Instance.Debug(LogTag, $"Removed entry {key}"); }
        }
        finally { _lock.Release(); }

        if (needSave) await SaveAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>清空所有历史条目。</summary>
    public async Task ClearAsync(CancellationToken ct = default)
    {
        // Skips EnsureLoadedAsync on purpose, since whatever the file held is discarded anyway.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _entries.Clear();
            // Marking the store loaded stops a later call from reading back an old file if the
            // delete below fails.
            _loaded = true;
            SpryLogger.Instance.Info(LogTag, "History cleared");
        }
        finally { _lock.Release(); }

        // Runs outside the lock. A failed delete is only logged, and the next save overwrites the
        // file with the empty list.
        try { if (File.Exists(StorePath)) File.Delete(StorePath); }
        catch (Exception ex)
        { SpryLogger.Instance.Warn(LogTag, "Failed to delete store file: " + ex.Message); }
    }

    /// <summary>搜索匹配 key 的条目（null 若无匹配）。</summary>
    public async Task<ConnectionHistoryEntry?> FindAsync(string key, CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        // Returns the stored entry object itself, not a copy.
        try { return _entries.FirstOrDefault(e => e.Key == key); }
        finally { _lock.Release(); }
    }

    // ── IAsyncDisposable ──────────────────────────────────────────────────────

    public ValueTask DisposeAsync()
    {
        // After this call, any method of the singleton that waits on the lock throws
        // ObjectDisposedException.
        _lock.Dispose();
        return ValueTask.CompletedTask;
    }

    // ── 持久化 ────────────────────────────────────────────────────────────────

    private async Task EnsureLoadedAsync(CancellationToken ct)
    {
        // Fast path that avoids the lock once loading has happened.
        if (_loaded) return;
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again inside the lock, so concurrent first callers load the file only once.
            if (_loaded) return; // double-checked
            await LoadAsync().ConfigureAwait(false);
            _loaded = true;
        }
        finally { _lock.Release(); }
    }

    private async Task LoadAsync()
    {
        // A missing file is normal on first use and gives an empty history.
        if (!File.Exists(StorePath))
        {
            SpryLogger.Instance.Debug(LogTag, "Store file not found, starting empty: " + StorePath);
            _entries = new List<ConnectionHistoryEntry>();
            return;
        }

        try
        {
            var text = await File.ReadAllTextAsync(StorePath).ConfigureAwait(false);
            // A file containing the JSON literal null comes back as null, and the next line turns
            // that into an empty list.
            var loaded = JsonSerializer.Deserialize<List<ConnectionHistoryEntry>>(text, _jsonOpts);
            _entries = loaded ?? new List<ConnectionHistoryEntry>();
            SpryLogger.Instance.Info(LogTag, $"Loaded {_entries.Count} entries from {StorePath}");
        }
        catch (Exception ex)
        {
            // Unreadable or malformed JSON gives an empty list. The next save then replaces the
            // file with whatever is in memory.
            SpryLogger.Instance.Warn(LogTag, "Failed to load store, resetting to empty: " + ex.Message);
            _entries = new List<ConnectionHistoryEntry>();
        }
    }

    private async Task SaveAsync(CancellationToken ct = default)
    {
        try
        {
            // Creates the BRINOTRO folder if it is missing, so the first save can succeed.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            // 取快照（避免持锁做 I/O）
            List<ConnectionHistoryEntry> snapshot;
            // Copies the list under the lock, so serialisation and file I/O happen without holding
            // it.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try { snapshot = _entries.ToList(); }
            finally { _lock.Release(); }

            var json = JsonSerializer.Serialize(snapshot, _jsonOpts);
            // Replaces the whole file each time. The callers in this class always pass
            // CancellationToken.None.
            await File.WriteAllTextAsync(StorePath, json, ct).ConfigureAwait(false);
            SpryLogger.Instance.Debug(LogTag, $"Saved {snapshot.Count} entries to {StorePath}");
        }
        catch (Exception ex)
        {
            // Save errors are logged and never thrown, so memory can be ahead of the file until a
            // later save succeeds.
            SpryLogger.Instance.Warn(LogTag, "Save failed: " + ex.Message);
        }
    }
}
