/*
 * Keeps a single screen calibration profile in memory and mirrors it to a JSON file in the user's
 * roaming application data folder. LoadAsync fills the cache once from disk. Later reads come from
 * that cached object, and the Save, Invalidate and Remove methods change it in place and then
 * rewrite the whole file. One semaphore serialises the disk read and each disk write. The
 * synchronous GetPair, GetSummary and HasActivePair see only the cache, so they return null or
 * false until LoadAsync has run at least once.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.TTNet.Sync;

/// <summary>
/// ScreenCalibrationStore — CalibrationProfile 读写 + 内存缓存。
///
/// 路径：%APPDATA%\BRINOTRO\TrayTool\screen_calibration.json
///
/// 使用规范：
///   通过 LoadAsync() 读取：首次访问异步加载，后续返回缓存。
///   禁止绕过本类直读文件绕过缓存！
/// </summary>
public sealed class ScreenCalibrationStore
{
    private const  string Tag       = "[ScreenCalibrationStore]";
    private const  string FileName  = "screen_calibration.json";
    /// <summary>
    /// Version string that MigrateIfNeeded stamps onto a loaded profile whose Version is null or
    /// empty.
    /// </summary>
    private const  string CurrentVer = "1.0";

    private volatile bool _disposed;
    /// <summary>
    /// Lazy singleton: the private constructor means every caller shares Instance and therefore the
    /// same cache.
    /// </summary>
    private static readonly Lazy<ScreenCalibrationStore> _inst = new(() => new ScreenCalibrationStore());
    public static ScreenCalibrationStore Instance => _inst.Value;

    /// <summary>
    /// Taken separately by LoadAsync and WriteProfileAsync, never nested. SavePairAsync relies on
    /// LoadAsync releasing it before WriteProfileAsync acquires it, because SemaphoreSlim is not
    /// reentrant.
    /// </summary>
    private readonly SemaphoreSlim _fileLock = new(1, 1);
    /// <summary>
    /// The one live profile object: callers of LoadAsync receive this same instance, so their edits
    /// change the cache directly.
    /// </summary>
    private CalibrationProfile? _cache;
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented               = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition      = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private ScreenCalibrationStore() { }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BRINOTRO",
        "TrayTool",
        FileName);

    // ── 读 ────────────────────────────────────────────────────────────────────

    /// <summary>异步加载配置（首次从磁盘读取，之后返回缓存）。</summary>
    public async Task<CalibrationProfile> LoadAsync(CancellationToken ct = default)
    {
        // Lock-free fast path once the cache is set; the check inside the lock covers callers that
        // raced here before the first load finished.
        if (_cache is not null) return _cache;

        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_cache is not null) return _cache; // Double-check

            var path = FilePath;
            if (!File.Exists(path))
            {
                // A missing file gives a fresh profile held only in memory; nothing is written to
                // disk until a later save.
                _cache = new CalibrationProfile
                {
                    CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                SpryLogger.Instance.Debug(Tag, "No calibration file found — starting fresh.");
                return _cache;
            }

            try
            {
                var json = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
                var loaded = System.Text.Json.JsonSerializer.Deserialize<CalibrationProfile>(json, JsonOpts);
                // A file whose JSON is the literal null deserializes to null; throwing routes it
                // into the catch below, which starts fresh.
                if (loaded is null) throw new InvalidDataException("Null deserialization result.");
                loaded = MigrateIfNeeded(loaded);
                _cache = loaded;
                SpryLogger.Instance.Info(Tag, $"Loaded: {loaded.Pairs.Count} pair(s), version={loaded.Version}");
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not IOException)
            {
                // A parse or migration failure replaces the cached profile with an empty one;
                // cancellation and read errors propagate without caching. The bad file stays on
                // disk until the next write overwrites it.
                SpryLogger.Warning(Tag, $"Load failed ({ex.Message}), starting fresh.");
                _cache = new CalibrationProfile
                {
                    CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
            }

            // Every branch above sets _cache or throws, so it is non-null here.
            return _cache!;
        }
        finally
        {
            _fileLock.Release();
        }
    }

    // ── 写 ────────────────────────────────────────────────────────────────────

    /// <summary>保存或更新一条 CalibrationPair（按 RemoteTtid 匹配）。</summary>
    public async Task SavePairAsync(string localTtid, CalibrationPair pair, CancellationToken ct = default)
    {
        if (_disposed) return;

        var profile = await LoadAsync(ct).ConfigureAwait(false);
        profile.LocalTtid             = localTtid;
        // Keyed by pair.RemoteTtid, so saving a pair with an existing remote id replaces the old
        // entry. localTtid overwrites the profile-wide value on every call.
        profile.Pairs[pair.RemoteTtid] = pair;
        profile.UpdatedAt             = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // WriteProfileAsync logs failures instead of throwing, so the cache keeps this change even
        // when the file was not updated.
        await WriteProfileAsync(profile, ct).ConfigureAwait(false);
    }

    /// <summary>直接保存整个 CalibrationProfile（用于初始化创建）。</summary>
    public async Task SaveProfileAsync(CalibrationProfile profile, CancellationToken ct = default)
    {
        if (_disposed) return;
        profile.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Replaces the cached object outright; references earlier callers got from LoadAsync no
        // longer point at the cached profile.
        _cache = profile;
        await WriteProfileAsync(profile, ct).ConfigureAwait(false);
    }

    // ── 查询 ──────────────────────────────────────────────────────────────────

    /// <summary>读取指定远端设备的校准对（null 表示未校准）。</summary>
    public CalibrationPair? GetPair(string remoteTtid)
    {
        // Reads only the cache and never triggers a load.
        if (_cache is null) return null;
        _cache.Pairs.TryGetValue(remoteTtid, out var p);
        return p;
    }

    /// <summary>获取 CalibrationSummary（轻量级全局展示数据）。</summary>
    public CalibrationSummary? GetSummary(string remoteTtid)
    {
        var pair = GetPair(remoteTtid);
        if (pair is null) return null;
        // Copies selected fields into a new summary object; AnchorCount is the anchor list's size
        // at this moment.
        return new CalibrationSummary
        {
            RemoteTtid        = pair.RemoteTtid,
            RemoteAlias       = pair.RemoteAlias,
            Quality           = pair.CalibrationQuality,
            Method            = pair.CalibrationMethod,
            IsActive          = pair.IsActive,
            AnchorCount       = pair.AnchorPoints.Count,
            LocalEdge         = pair.LocalEdge,
            RemoteEdge        = pair.RemoteEdge,
            CalibratedAt      = pair.CalibratedAt
        };
    }

    /// <summary>判断指定远端设备是否有活跃的有效校准。</summary>
    public bool HasActivePair(string remoteTtid)
    {
        var pair = GetPair(remoteTtid);
        return pair is not null && pair.IsActive;
    }

    // ── 失效检测 ──────────────────────────────────────────────────────────────

    /// <summary>
    /// 指定设备分辨率变更时，标记对应校准对为非活跃（强制重校准）。
    /// </summary>
    public async Task InvalidatePairAsync(string remoteTtid, CancellationToken ct = default)
    {
        // The pair comes from the cache, so when nothing has been loaded yet this returns without
        // marking or writing anything.
        var pair = GetPair(remoteTtid);
        if (pair is null) return;

        // The pair is the cached object itself, so clearing IsActive already changes the profile
        // that LoadAsync returns for writing.
        pair.IsActive = false;
        var profile   = await LoadAsync(ct).ConfigureAwait(false);
        await WriteProfileAsync(profile, ct).ConfigureAwait(false);

        SpryLogger.Warning(Tag, $"Calibration pair for {SafeShort(remoteTtid)}… invalidated (resolution change).");
    }

    /// <summary>
    /// 删除指定设备的校准对。
    /// </summary>
    public async Task RemovePairAsync(string remoteTtid, CancellationToken ct = default)
    {
        var profile = await LoadAsync(ct).ConfigureAwait(false);
        // Remove returns false for an unknown id, and then no write happens.
        if (!profile.Pairs.Remove(remoteTtid)) return;
        await WriteProfileAsync(profile, ct).ConfigureAwait(false);
        SpryLogger.Instance.Info(Tag, $"Calibration pair removed for {SafeShort(remoteTtid)}…");
    }

    // ── 内部 I/O ──────────────────────────────────────────────────────────────

    private async Task WriteProfileAsync(CalibrationProfile profile, CancellationToken ct)
    {
        if (_disposed) return;
        await _fileLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var path = FilePath;
            // Creates the BRINOTRO\TrayTool folder on first save; the call does nothing when the
            // folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json  = System.Text.Json.JsonSerializer.Serialize(profile, JsonOpts);
            // Writing to a .tmp file first and then moving it over the target means the real file
            // is only ever replaced by a completely written one.
            var tmp   = path + ".tmp";
            await File.WriteAllTextAsync(tmp, json, ct).ConfigureAwait(false);
            File.Move(tmp, path, overwrite: true);
            SpryLogger.Instance.Debug(Tag, $"Saved: {profile.Pairs.Count} pair(s) → {path}");
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, is logged and swallowed, so callers never see
            // a save error.
            SpryLogger.Warning(Tag, $"Save failed: {ex.Message}");
        }
        finally
        {
            _fileLock.Release();
        }
    }

    private static CalibrationProfile MigrateIfNeeded(CalibrationProfile p)
    {
        // Only fills an empty Version; any other value passes through unchanged.
        if (string.IsNullOrEmpty(p.Version)) p.Version = CurrentVer;
        return p;
    }

    // ── Dispose ───────────────────────────────────────────────────────────────

    public void Dispose()
    {
        _disposed = true;
        // After this the write paths return early. A later LoadAsync that reaches the semaphore
        // would hit the disposed lock.
        _fileLock.Dispose();
    }

    // ── 工具 ──────────────────────────────────────────────────────────────────

    private static string SafeShort(string s) =>
        s.Length >= 8 ? s[..8] : s;
}
