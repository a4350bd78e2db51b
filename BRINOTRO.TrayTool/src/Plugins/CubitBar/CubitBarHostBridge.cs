/*
 * Gives the plugin one shared view of the host: whether it is running, the local id, the connected
 * peers and the game last announced. The local id is read live from the network facade and falls
 * back to the id in a snapshot, which is written to disk as JSON and read back at start. Calling
 * LoadSnapshotIfExistsAsync before GetLocalTtid therefore lets a run without a live id still
 * report the last known one. Peer lists are cached for two seconds, and Reset clears that cache
 * and the last game but keeps the snapshot.
 */
namespace BRINOTRO.TrayTool.Plugins.CubitBar;

using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.TTNet.Facade;

/// <summary>
/// Stored as indented JSON; SnapshotAt is local time and is compared with DateTime.Now when the
/// snapshot is loaded.
/// </summary>
internal sealed class HostStateSnapshot
{
    public string LocalTtid       { get; set; } = string.Empty;
    public string Theme           { get; set; } = "dark";
    public DateTime SnapshotAt    { get; set; } = DateTime.Now;
}

internal sealed class OnlinePeerInfo
{
    public string Ttid        { get; init; } = string.Empty;
    public bool   IsConnected { get; init; } = true;
    public string? CurrentGame { get; set; }
}

internal sealed class CubitBarHostBridge
{
    /// <summary>
    /// Lazy in its default mode creates the single instance once, even when it is first touched
    /// from several threads.
    /// </summary>
    private static readonly Lazy<CubitBarHostBridge> _inst = new(() => new());
    public static CubitBarHostBridge Instance => _inst.Value;

    private static readonly TimeSpan SnapshotWarnAge   = TimeSpan.FromHours(1);
    private static readonly TimeSpan SnapshotExpireAge = TimeSpan.FromHours(24);
    /// <summary>
    /// Case-insensitive reading lets a snapshot whose keys differ only in letter case still bind.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented          = true,
        PropertyNameCaseInsensitive = true,
    };

    private HostStateSnapshot? _snapshot;

    private IReadOnlyList<OnlinePeerInfo>? _peersCache;
    /// <summary>
    /// MinValue makes the first GetOnlinePeers call always query the facade.
    /// </summary>
    private DateTime                       _peersCacheExpiry = DateTime.MinValue;
    private const  int                     PeersCacheTtlMs   = 2_000;

    private string _lastBroadcastGame = string.Empty;

    private CubitBarHostBridge() { }

    public bool IsHostOperational
    {
        get
        {
            // Any exception while reading host state counts as not operational instead of reaching
            // the caller.
            try { return AppState.Instance.IsOperational; }
            catch { return false; }
        }
    }

    public string GetLocalTtid()
    {
        try
        {
            var live = TTNetFacade.Instance.LocalTtid;
            if (!string.IsNullOrEmpty(live)) return live;
        }
        catch (Exception ex) { CubitBarLogger.Bridge.Warning($"GetLocalTtid 读取 TTNetFacade 失败: {ex.Message}"); }

        // Reached when the live id is empty or the read threw; with no snapshot loaded or saved,
        // the result is an empty string.
        return _snapshot?.LocalTtid ?? string.Empty;
    }

    public IReadOnlyList<OnlinePeerInfo> GetOnlinePeers()
    {
        // Within 2 s of the last refresh, the same list instance is returned without asking the
        // facade.
        if (_peersCache != null && DateTime.UtcNow < _peersCacheExpiry)
            return _peersCache;

        try
        {
            var ids = TTNetFacade.Instance.GetConnectedPeers();
            var result = new List<OnlinePeerInfo>(ids.Count);
            foreach (var id in ids)
                result.Add(new OnlinePeerInfo { Ttid = id, IsConnected = true });

            CubitBarLogger.Bridge.Debug($"在线成员缓存更新: {result.Count} 个");
            _peersCache       = result;
            _peersCacheExpiry = DateTime.UtcNow.AddMilliseconds(PeersCacheTtlMs);
            return result;
        }
        catch (Exception ex) { CubitBarLogger.Bridge.Warning($"GetOnlinePeers 失败: {ex.Message}"); }

        // A failed query is cached too, as an empty list for the same 2 s, so callers see zero
        // peers and the facade is not retried on every call.
        _peersCache       = Array.Empty<OnlinePeerInfo>();
        _peersCacheExpiry = DateTime.UtcNow.AddMilliseconds(PeersCacheTtlMs);
        return _peersCache;
    }

    public int OnlinePeerCount => GetOnlinePeers().Count;

    public void BroadcastCurrentGame(string gameName)
    {
        var normalized = gameName ?? string.Empty;
        // Null and empty count as the same value, and a repeat of the last name returns early;
        // e.g. "A", "A", null logs once at Info for A and once at Debug for the clear.
        if (normalized == _lastBroadcastGame) return;

        _lastBroadcastGame = normalized;

        if (!string.IsNullOrEmpty(normalized))
            CubitBarLogger.Bridge.Info($"当前游戏广播: \"{normalized}\"");
        else
            CubitBarLogger.Bridge.Debug("当前游戏广播: 已清空");
    }

    public async Task SaveStandaloneSnapshotAsync()
    {
        try
        {
            var snapshot = new HostStateSnapshot
            {
                LocalTtid = GetLocalTtid(),
                Theme     = "dark",
                SnapshotAt = DateTime.Now,
            };

            // The in-memory copy is replaced before the disk write, so GetLocalTtid falls back to
            // this id even if writing fails below.
            _snapshot = snapshot;

            var dir = Path.GetDirectoryName(CubitBarConstants.SnapshotPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json    = JsonSerializer.Serialize(snapshot, _json);
            // Writing to a .tmp file and then moving it over the target means the snapshot file is
            // replaced only after the whole text has been written.
            var tmpPath = CubitBarConstants.SnapshotPath + ".tmp";
            await File.WriteAllTextAsync(tmpPath, json);
            File.Move(tmpPath, CubitBarConstants.SnapshotPath, overwrite: true);

            CubitBarLogger.Standalone.Info(
                $"快照已保存: ttid={snapshot.LocalTtid[..Math.Min(8, snapshot.LocalTtid.Length)]}…, " +
                $"时间={snapshot.SnapshotAt:HH:mm:ss}");
        }
        catch (Exception ex) { CubitBarLogger.Standalone.Error($"快照保存失败: {ex.Message}"); }
    }

    public async Task LoadSnapshotIfExistsAsync()
    {
        var path = CubitBarConstants.SnapshotPath;
        // A missing file is the normal first-run case and is logged at Debug only.
        if (!File.Exists(path))
        {
            CubitBarLogger.Standalone.Debug("快照文件不存在，跳过（首次运行或已清理）");
            return;
        }

        try
        {
            var json     = await File.ReadAllTextAsync(path);
            var snapshot = JsonSerializer.Deserialize<HostStateSnapshot>(json, _json);
            if (snapshot == null)
            {
                CubitBarLogger.Standalone.Warning("快照反序列化返回 null，跳过");
                return;
            }

            // Age decides the outcome: a snapshot 30 h old is ignored, one 2 h old loads with a
            // warning, and one 30 min old loads quietly.
            var age = DateTime.Now - snapshot.SnapshotAt;
            if (age > SnapshotExpireAge)
            {
                CubitBarLogger.Standalone.Warning(
                    $"快照已超过 {SnapshotExpireAge.TotalHours}小时（{age.TotalHours:F1}h），忽略过期数据");
                return;
            }

            if (age > SnapshotWarnAge)
            {
                CubitBarLogger.Standalone.Warning(
                    $"快照已 {age.TotalMinutes:F0} 分钟，部分数据可能过时 " +
                    $"（连接 TrayTool 后自动更新）");
            }

            // The snapshot is kept only after passing the null and age checks, so a rejected file
            // leaves any earlier snapshot in place.
            _snapshot = snapshot;
            CubitBarLogger.Standalone.Debug(
                $"快照加载: ttid={snapshot.LocalTtid[..Math.Min(8, snapshot.LocalTtid.Length)]}…, " +
                $"创建于 {snapshot.SnapshotAt:yyyy-MM-dd HH:mm} ({age.TotalMinutes:F0}分钟前)");
        }
        catch (JsonException ex)
        {
            // Parse errors and other failures are logged as warnings and swallowed, so startup
            // continues without a snapshot.
            CubitBarLogger.Standalone.Warning($"快照 JSON 解析失败（将继续运行）: {ex.Message}");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Standalone.Warning($"快照加载失败（将继续运行）: {ex.Message}");
        }
    }

    /// <summary>
    /// _snapshot is left as it is, so the fallback id survives a reset, while the next peer query
    /// goes straight to the facade.
    /// </summary>
    public void Reset()
    {
        _lastBroadcastGame = string.Empty;
        _peersCache        = null;
        _peersCacheExpiry  = DateTime.MinValue;
        CubitBarLogger.Bridge.Debug("CubitBarHostBridge 已重置");
    }
}
