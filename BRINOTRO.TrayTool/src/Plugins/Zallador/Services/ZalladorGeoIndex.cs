/*
 * Keeps an in-memory spatial index of story positions, bucketed into one-degree latitude/longitude
 * cells, plus a separate set of stories that have no usable position. One lock guards three
 * tables: cell key to story ids, story id to coordinates, and the unlocated set. Add and
 * AddUnlocated move an id between the located and unlocated tables and clear its old cell first.
 * Nearby copies candidates out of a square window of cells under the lock, then computes
 * great-circle distances, filters, sorts and trims outside it. Load and Save round-trip
 * coordinates and the unlocated list through a JSON file, and RebuildFrom clears and refills the
 * tables from story records.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>地理索引的一条命中：story_id + 距查询点的大圆距离（km）。</summary>
internal readonly record struct GeoHit(
    string StoryId,
    double DistanceKm);

/// <summary>
/// ★ 空间索引：纯内存、1° 网格，检索只看邻近格——“用户在哪”直接查网格，
/// 不靠在正文里找地名（D-20260429-4）。
/// <para>
/// 坐标一律走离线元数据（ADR-004/005）：故事创作时解析好、入库时并入元数据；本索引从故事库重建，
/// 只服务 Nearby 检索，绝不在播放热路径上算坐标。
/// </para>
/// <para>
/// 为什么是 1° 网格：赤道每格约 111 km、中纬度更窄。先画「覆盖请求半径」的格子包围盒，
/// 再对候选精算大圆距离 + 半径过滤。这样真正要算的候选很小。
/// </para>
/// <para>
/// 索引缺失/过期可从故事库重建（Save·Load·RebuildFrom）。坐标越界 / NaN / Infinity 一律降级为
/// 「未定位」并记日志，绝不抛异常穿透 Add / Nearby / Save / Load / RebuildFrom（意图 §10：
/// 坐标缺失或冲突 → 降级 + 记录）。
/// </para>
/// </summary>
internal sealed class ZalladorGeoIndex
{
    /// <summary>进程级单例：与 <see cref="ZalladorDb"/> 同一把关——引用索引文件的进程里只能有一份实例。
    /// 插件初始化时尽早调用，避免 Builder（harvest）与 Plugin（查询）各自持有独立索引（ADR-005）。</summary>
    public static ZalladorGeoIndex Instance => _inst.Value;
    /// <summary>
    /// Lazy&lt;T&gt; built from a factory defaults to ExecutionAndPublication, so the private
    /// constructor runs once even if several threads read Instance at the same time.
    /// </summary>
    private static readonly Lazy<ZalladorGeoIndex> _inst = new(() => new ZalladorGeoIndex());

    /// <summary>
    /// Private so Instance is the only way to obtain an index.
    /// </summary>
    private ZalladorGeoIndex() { }

    /// <summary>网格尺寸（度）。检索即“看邻近格”（趋势.md 决策 #6 选 1°），不是近邻扩散。</summary>
    internal const double GridSizeDeg = 1.0;

    /// <summary>Nominal kilometres per latitude degree. Longitudinal spacing is corrected by cos(lat), not assumed constant.</summary>
    private const double EarthKmPerDegree = 111.32;

    /// <summary>地球平均半径（km），Haversine 用。</summary>
    internal const double EarthRadiusKm = 6371.0088;

    /// <summary>
    /// Every public reader and writer takes this lock, so the cell map and the coordinate map never
    /// disagree about where a story sits.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>网格 -> story_id 集合。一个故事只落在坐标所在的那一格。</summary>
    private readonly Dictionary<string, HashSet<string>> _cells = new(StringComparer.Ordinal);

    /// <summary>story_id -> 坐标。主键按 story_id 去重（一个故事同一时刻只一个定位）。</summary>
    private readonly Dictionary<string, (double Lat, double Lng)> _coords =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>没拿到坐标的故事。绝不因缺坐标丢故事。</summary>
    private readonly HashSet<string> _unlocated = new(StringComparer.OrdinalIgnoreCase);

    public int CellCount { get { lock (_lock) return _cells.Count; } }
    public int IndexedCount { get { lock (_lock) return _coords.Count; } }
    public int UnlocatedCount { get { lock (_lock) return _unlocated.Count; } }
    /// <summary>
    /// Returns a copy, so callers can enumerate it without holding the lock while the index
    /// changes.
    /// </summary>
    public IReadOnlyList<string> UnlocatedIds { get { lock (_lock) return _unlocated.ToList(); } }

    /// <summary>该点落在哪个 1° 网格（经纬度各自向下取整）。</summary>
    internal static string CellKey(double lat, double lng)
    {
        // Floor, not a cast, so negative values go to the cell below: -0.5 floors to -1, while
        // (int)-0.5 would be 0. For example, (39.9, 116.4) gives "39_116" and (-33.9, -151.2)
        // gives "-34_-152".
        var latCell = (int)Math.Floor(lat / GridSizeDeg);
        var lngCell = (int)Math.Floor(lng / GridSizeDeg);
        // Invariant formatting makes the key independent of the current culture, so keys written
        // here match those built by CellKeyFromCell during Nearby.
        return FormattableString.Invariant($"{latCell}_{lngCell}");
    }

    /// <summary>
    /// Uses the same key format as CellKey, so the integer cell indices computed in Nearby find the
    /// sets that Add stored.
    /// </summary>
    private static string CellKeyFromCell(int latCell, int lngCell) =>
        FormattableString.Invariant($"{latCell}_{lngCell}");

    /// <summary>Haversine 大圆距离（km）。地球半径 6371.0088 km。</summary>
    internal static double HaversineKm(double lat1, double lng1, double lat2, double lng2)
    {
        var dLat = ToRad(lat2 - lat1);
        var dLng = ToRad(lng2 - lng1);
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                Math.Cos(ToRad(lat1)) * Math.Cos(ToRad(lat2)) *
                Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
        // Min(1, …) keeps floating-point drift above 1 out of Asin, which would return NaN for
        // nearly antipodal points. For example, (0,0) to (0,1) gives about 111.2 km.
        return 2 * EarthRadiusKm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private static double ToRad(double deg) => deg * Math.PI / 180.0;

    /// <summary>加坐标；同一 story_id 重复加等价于更新（先把旧位置清掉）。
    /// <para>坐标非法（越界、NaN、Infinity）→ 降级记入「未定位」，不写入格子，绝不抛异常。</para></summary>
    public void Add(string storyId, double lat, double lng)
    {
        // Null or empty ids are dropped quietly and appear in neither the located table nor the
        // unlocated table.
        if (string.IsNullOrEmpty(storyId)) return;
        if (!IsValidCoordinate(lat, lng))
        {
            ZalladorLogger.Geo.EntrySkipped(storyId, $"坐标越界或非数 ({lat},{lng})，降级为未定位");
            // 非法坐标只能进未定位，绝不丢故事、绝不存进格子。
            AddUnlocated(storyId);
            return;
        }
        lock (_lock)
        {
            // Without this, a moved story would remain in its old cell's set as well as the new
            // one.
            RemoveCore(storyId); // 更新：先移除旧位置
            var key = CellKey(lat, lng);
            if (!_cells.TryGetValue(key, out var set))
            {
                // Cell sets are created on demand here, and RemoveCore deletes them once they are
                // empty, so CellCount counts only occupied cells.
                _cells[key] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            set.Add(storyId);
            _coords[storyId] = (lat, lng);
            // A story that gains coordinates leaves the unlocated set, which keeps each id in only
            // one of the two tables.
            _unlocated.Remove(storyId);
        }
    }

    /// <summary>故事元数据里没拿到坐标时：落「未定位」。</summary>
    public void AddUnlocated(string storyId)
    {
        if (string.IsNullOrEmpty(storyId)) return;
        lock (_lock)
        {
            // Dropping the coordinates first means an unlocated story can no longer be returned by
            // Nearby.
            RemoveCore(storyId);
            _unlocated.Add(storyId);
        }
    }

    /// <summary>把一条从索引里删掉（坐标与未定位两张表都清）。</summary>
    public void Remove(string storyId)
    {
        if (string.IsNullOrEmpty(storyId)) return;
        lock (_lock)
        {
            RemoveCore(storyId);
            _unlocated.Remove(storyId);
        }
    }

    /// <summary>
    /// The caller must already hold _lock. The old cell is recomputed from the stored coordinates,
    /// which gives the same key that Add used. It does not touch _unlocated.
    /// </summary>
    private void RemoveCore(string storyId)
    {
        if (!_coords.TryGetValue(storyId, out var old)) return;
        var key = CellKey(old.Lat, old.Lng);
        if (_cells.TryGetValue(key, out var set))
        {
            set.Remove(storyId);
            // Removes emptied cells so Nearby lookups and CellCount ignore them.
            if (set.Count == 0) _cells.Remove(key);
        }
        _coords.Remove(storyId);
    }

    public void Clear()
    {
        lock (_lock)
        {
            _cells.Clear();
            _coords.Clear();
            _unlocated.Clear();
        }
    }

    /// <summary>坐标是否在合法地理范围内：纬度 -90..90、经度 -180..180，且为有限数值。</summary>
    internal static bool IsValidCoordinate(double lat, double lng) =>
        !double.IsNaN(lat) && !double.IsNaN(lng) &&
        !double.IsInfinity(lat) && !double.IsInfinity(lng) &&
        lat is >= -90.0 and <= 90.0 &&
        lng is >= -180.0 and <= 180.0;

    /// <summary>检索：只看邻近网格，不算全库；非法中心或非法 limit→空集（不抛异常）。</summary>
    /// <remarks>
    /// 用户真实纬度下，经向圈经过 cos(lat) 折算后决定横跨格数；再做半径过滤，靠得很近但
    /// 跨格的故事仍会被撑大的网格覆盖到（趋势.md 决策 #6 的代价一并消除）。
    /// 即便 X 地面很近，超过横跨的格子也不会被计算到。
    /// </remarks>
    public IReadOnlyList<GeoHit> Nearby(double lat, double lng, double radiusKm, int limit)
    {
        // An invalid centre returns an empty list before any logging or timing.
        if (!IsValidCoordinate(lat, lng)) return Array.Empty<GeoHit>();
        if (limit <= 0) return Array.Empty<GeoHit>();
        // 半径上界约为半个地球周长（km）。
        radiusKm = Math.Clamp(radiusKm, 0, ZalladorConstants.MaxNearbyRadiusKm);

        var sw = Stopwatch.StartNew();

        // 经向覆盖：纬向 1° ≈ 111 km，但水平距离 × cos(lat) 才是实际形状，因此扫描范围必须按
        // 经向与纬向中较大的格数撑开。
        var latCells = (int)Math.Ceiling(radiusKm / EarthKmPerDegree / GridSizeDeg);
        // The cosine is floored at 1e-6 so the division cannot reach zero at the poles. There
        // lngCells grows very large and is then capped by the clamp two lines below.
        var cosLat = Math.Max(Math.Abs(Math.Cos(ToRad(lat))), 1.0e-6);
        var lngCells = (int)Math.Ceiling(radiusKm / (EarthKmPerDegree * cosLat) / GridSizeDeg);
        // Both axes use the larger span, giving a square window. For example, radius 200 km at
        // latitude 60: latCells = ceil(1.80) = 2, cos = 0.5, lngCells = ceil(3.59) = 4, so span 4
        // scans 9×9 = 81 cells.
        var latSpan = Math.Max(latCells, lngCells);
        // A lower bound of 1 means even a radius of 0 checks the neighbouring cells, which matters
        // when the query point lies near a cell edge. The upper bound of 180 caps the loop size
        // near the poles.
        latSpan = Math.Clamp(latSpan, 1, (int)Math.Ceiling(180.0 / GridSizeDeg));

        var baseLatCell = (int)Math.Floor(lat / GridSizeDeg);
        var baseLngCell = (int)Math.Floor(lng / GridSizeDeg);
        // 360 one-degree cells around any circle of latitude.
        var lngCycleCells = (int)Math.Round(360.0 / GridSizeDeg);

        // Candidates are copied out under the lock, so the trigonometry below runs without
        // blocking writers.
        var candidates = new List<(string StoryId, double Lat, double Lng)>();
        var cellsVisited = 0;

        lock (_lock)
        {
            for (var a = -latSpan; a <= latSpan; a++)
            {
                var latCell = baseLatCell + a;
                // Rows beyond the poles are skipped, not wrapped. A story at latitude exactly 90
                // sits in row 90, which is still scanned.
                if (latCell < -90 || latCell > 90) continue; // 纬向不绕行极点

                for (var b = -latSpan; b <= latSpan; b++)
                {
                    // 经度跨 ±180 绕行：先取模，再归一到 [-180,180)
                    var lngCell = (((baseLngCell + b) % lngCycleCells) + lngCycleCells) % lngCycleCells;
                    // Folds indices 180..359 onto -180..-1 to match the keys CellKey produces for
                    // negative longitudes.
                    if (lngCell >= lngCycleCells / 2) lngCell -= lngCycleCells;
                    // Counts every window position, whether the cell is occupied or not, for the
                    // query log.
                    cellsVisited++;

                    if (!_cells.TryGetValue(CellKeyFromCell(latCell, lngCell), out var ids)) continue;
                    foreach (var id in ids)
                    {
                        // Only ids that still have coordinates become candidates.
                        if (_coords.TryGetValue(id, out var c))
                        {
                            candidates.Add((id, c.Lat, c.Lng));
                        }
                    }
                }
            }
        }

        // 候选精算距离（在锁外做）
        var scored = new List<GeoHit>(candidates.Count);
        // With a span of 180 the window has 361 columns over a 360-cell ring, so a column can
        // repeat and an id can be collected twice. The set keeps the first occurrence, and its
        // case-insensitive comparer matches _coords.
        var dedupe = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, clat, clng) in candidates)
        {
            if (!dedupe.Add(id)) continue; // 经度绕行可能重复访问同一格，去重
            var d = HaversineKm(lat, lng, clat, clng);
            // The comparison is inclusive, so a story exactly at the radius is returned.
            if (d <= radiusKm) scored.Add(new GeoHit(id, d));
        }
        // Ascending by distance. List.Sort is not stable, so equally distant hits have no fixed
        // order.
        scored.Sort((a, b) => a.DistanceKm.CompareTo(b.DistanceKm));
        if (scored.Count > limit)
        {
            // After sorting, trimming the tail leaves the limit closest hits.
            scored.RemoveRange(limit, scored.Count - limit); // 按距离返回最近 N 条
        }

        sw.Stop();
        // The logged radius is the clamped value, not the one the caller passed.
        ZalladorLogger.Geo.Query(lat, lng, radiusKm, latSpan, cellsVisited,
            candidates.Count, scored.Count, sw.ElapsedMilliseconds);
        return scored;
    }

    /// <summary>取一个故事绑定的坐标（供外部判“是否疑似同一地点”等）。</summary>
    public bool TryGetCoordinate(string storyId, out double lat, out double lng)
    {
        // Case-insensitive lookup, matching the comparer on _coords.
        lock (_lock)
        {
            if (_coords.TryGetValue(storyId, out var c))
            {
                lat = c.Lat; lng = c.Lng; return true;
            }
        }
        // Zero is also a valid coordinate, so only the return value tells "not found" apart from a
        // story at (0, 0).
        lat = lng = 0;
        return false;
    }

    // ------------------------------------------------------------ 持久化（可从故事库重建）

    private sealed class GeoIndexFile
    {
        [JsonPropertyName("version")] public int Version { get; set; } = 1;
        /// <summary>
        /// Stored so that Load can reject a file built with a different cell size.
        /// </summary>
        [JsonPropertyName("cellSizeDeg")] public double CellSizeDeg { get; set; } = GridSizeDeg;
        // 只持久化「能直接重建格子」的坐标；格子本身可从坐标现算，不必存。
        [JsonPropertyName("coords")] public Dictionary<string, double[]> Coords { get; set; } = new();
        // 未定位表：也是不可直接从 Coords 重建的部分。
        [JsonPropertyName("unlocated")] public List<string> Unlocated { get; set; } = new();
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>从索引文件载入（缺失/损坏/网格尺寸不符 → false，由调用方决定是否重建）。
    /// 个别坏条目逐条跳过留日志，不因一条坏数据把整份载入丢掉；坐标图载入时先验范围。</summary>
    public bool Load(string path)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // A missing file returns false and leaves the in-memory index untouched.
            if (!File.Exists(path))
            {
                ZalladorLogger.Geo.Info("空间索引文件不存在，将由故事库重建", null);
                return false;
            }
            var json = File.ReadAllText(path);
            var f = JsonSerializer.Deserialize<GeoIndexFile>(json, JsonOpts);
            // A JSON literal null deserialises to null and is treated as "not loaded".
            if (f is null) return false;
            // 网格尺寸不符 → 本份索引作废，重建（避免错格误算）
            if (Math.Abs(f.CellSizeDeg - GridSizeDeg) > 1e-9)
            {
                ZalladorLogger.Geo.Warning(
                    $"索引网格尺寸不匹配（文件 {f.CellSizeDeg}° / 当前 {GridSizeDeg}°），需重建", null);
                // Rejects the file before clearing anything, so the current in-memory index
                // survives.
                return false;
            }
            var skipped = 0;
            lock (_lock)
            {
                // The existing contents are discarded here, before the file's entries are
                // validated one by one.
                _cells.Clear(); _coords.Clear(); _unlocated.Clear();
                foreach (var kv in f.Coords)
                {
                    // 逐条容损：id 与坐标各自校验，非法的跳过并记账，不拖垮其余条目（§10）
                    if (!HarvestedStory.IsValidStoryId(kv.Key))
                    {
                        // Bad ids are counted but not logged individually. Only coordinate range
                        // failures get their own log line.
                        skipped++; continue;
                    }
                    // The property pattern rejects both a null array and any array whose length is
                    // not exactly two.
                    if (kv.Value is not { Length: 2 })
                    {
                        skipped++; continue; // 坏数据：格式不对的坐标，跳过
                    }
                    var lat = kv.Value[0];
                    var lng = kv.Value[1];
                    if (!IsValidCoordinate(lat, lng))
                    {
                        ZalladorLogger.Geo.EntrySkipped(kv.Key, $"坐标越界 ({lat},{lng})");
                        skipped++; continue;
                    }
                    // Cells are rebuilt from the coordinates because the file stores no cell keys.
                    var key = CellKey(lat, lng);
                    if (!_cells.TryGetValue(key, out var set))
                    {
                        _cells[key] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }
                    set.Add(kv.Key);
                    _coords[kv.Key] = (lat, lng);
                }
                foreach (var u in f.Unlocated)
                {
                    // Unlocated ids get the same id check as coordinate entries, and failures add
                    // to the same skip counter.
                    if (HarvestedStory.IsValidStoryId(u)) _unlocated.Add(u);
                    else skipped++;
                }
            }
            sw.Stop();
            // The counts are read after the lock is released; each property takes the lock again
            // on its own.
            ZalladorLogger.Geo.Loaded(CellCount, IndexedCount, UnlocatedCount, sw.ElapsedMilliseconds);
            if (skipped > 0)
            {
                ZalladorLogger.Geo.Warning($"索引载入跳过 {skipped} 条非法记录（已容损，不影响其余条目）", null);
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any failure from reading or parsing ends here, and the method reports it through its
            // false return value without throwing.
            ZalladorLogger.Geo.Warning("空间索引载入失败，将重建：" + ex.Message, null);
            return false;
        }
    }

    /// <summary>落盘（tmp → rename，与缓存写入同原子约定）。</summary>
    public void Save(string path)
    {
        // The temporary file sits next to the target, so the rename at the end stays on the same
        // volume.
        var tmp = path + ".tmp";
        try
        {
            GeoIndexFile f;
            // The snapshot is copied under the lock, and all disk I/O happens afterwards, so Save
            // does not block queries while writing.
            lock (_lock)
            {
                f = new GeoIndexFile
                {
                    Coords = _coords.ToDictionary(kv => kv.Key, kv => new[] { kv.Value.Lat, kv.Value.Lng }),
                    Unlocated = _unlocated.ToList(),
                };
            }
            // Creates the target's parent directory if it does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(tmp, JsonSerializer.Serialize(f, JsonOpts));
            // File.Replace swaps in the new content over an existing file. File.Move covers the
            // first save, when there is nothing to replace.
            if (File.Exists(path))
                File.Replace(tmp, path, destinationBackupFileName: null);
            else
                File.Move(tmp, path);
        }
        catch (Exception ex)
        {
            ZalladorLogger.Geo.Warning("空间索引保存失败：" + ex.Message, null);
            // Best-effort removal of the temporary file. Errors here are swallowed, so Save never
            // throws.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    /// <summary>从故事列表重建（索引损坏/缺失或与故事库不一致时由调用方触发）。</summary>
    public void RebuildFrom(IEnumerable<HarvestedStory> stories, string reason)
    {
        var sw = Stopwatch.StartNew();
        // Each story below is added through Add or AddUnlocated, and each call takes the lock
        // separately. A concurrent Nearby can therefore observe a partly rebuilt index.
        Clear();
        var located = 0;
        var unlocated = 0;
        foreach (var s in stories)
        {
            // 坐标缺失 → 降级未定位（§10）
            if (s.HasCoordinate)
            {
                // Add still range-checks, so a pair that is out of range ends up unlocated even
                // though it passes HasCoordinate.
                Add(s.StoryId, s.Lat!.Value, s.Lng!.Value);
                located++;
            }
            else
            {
                AddUnlocated(s.StoryId);
                unlocated++;
            }
        }
        sw.Stop();
        // Reports the located counter from this loop, not IndexedCount.
        ZalladorLogger.Geo.Rebuilt(CellCount, located, reason, sw.ElapsedMilliseconds);
    }
}
