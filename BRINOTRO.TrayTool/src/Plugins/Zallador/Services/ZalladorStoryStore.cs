/*
 * Keeps one in-memory, case-insensitive map of harvested stories behind a single lock, and mirrors
 * it to disk as a stories.json index plus one directory per story. Load rebuilds the map from the
 * index, drops entries with invalid IDs or no directory, then rebuilds the geo index if its entry
 * count differs from the map. Save, SaveAudio and Delete check the ID and that the target
 * directory resolves under the items root, write through temp files, update the map, then rewrite
 * the index. Save and Delete also save the geo index. Readers get copied lists, never the live
 * dictionary, and Save relies on the map loaded by Load to detect unchanged content.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>
/// 故事库（RIOT-ZALLADOR-HARVEST-SPEC v1.1 生存期冻结）—— 全部写入的唯一闸门。
/// 多篇 = 每篇一个子目录 + stories.json 索引，绝不逐篇写顶层文件；
/// 同 ID 以内容指纹判变更，变更保留旧版本；原子写（tmp→Replace）；路径遍历硬防护。
/// </summary>
internal sealed class ZalladorStoryStore
{
    /// <summary>
    /// Lazily created, and with the private constructor this is the only instance, so every caller
    /// shares one map and one lock.
    /// </summary>
    private static readonly Lazy<ZalladorStoryStore> _inst = new(() => new ZalladorStoryStore());
    public static ZalladorStoryStore Instance => _inst.Value;
    private readonly object _lock = new();
    /// <summary>
    /// Keys ignore case, so "Ab" and "ab" resolve to the same entry.
    /// </summary>
    private readonly Dictionary<string, HarvestedStory> _index =
        new(StringComparer.OrdinalIgnoreCase);

    private ZalladorStoryStore() { }

    public int Count
    {
        get { lock (_lock) return _index.Count; }
    }
    public int AudioCount
    {
        get { lock (_lock) return _index.Values.Count(s => s.HasAudio); }
    }
    public long TotalBytes
    {
        // An estimate: audio bytes plus two bytes per body character, e.g. a 1,000-character body
        // with 5,000 audio bytes counts as 7,000.
        get { lock (_lock) return _index.Values.Sum(s => s.AudioBytes + s.Body.Length * 2L); }
    }

    /// <summary>按采集时间倒序的全部故事的快照。</summary>
    public IReadOnlyList<HarvestedStory> All
    {
        get
        {
            // Returns a new list, so callers can enumerate it without holding the lock while other
            // threads save.
            lock (_lock)
                return _index.Values.OrderByDescending(s => s.HarvestedAtUtc).ToList();
        }
    }

    public HarvestedStory? Get(string storyId)
    {
        // Null and empty IDs return null before the lookup, since the dictionary would throw on a
        // null key.
        if (string.IsNullOrEmpty(storyId))
            return null;
        lock (_lock)
            return _index.TryGetValue(storyId, out var s) ? s : null;
    }

    public bool Contains(string storyId)
    {
        lock (_lock) return _index.ContainsKey(storyId);
    }

    // ------------------------------------------------------------------
    // 载入与容损
    // ------------------------------------------------------------------

    /// <summary>
    /// 启动时载入 stories.json；文件损坏则备份为 .bad-时间戳 并重建，
    /// 非法条目及对不上故事目录的悬空条目剔除。
    /// </summary>
    public void Load()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var dropped = 0;
        ZalladorGeoIndex geo;
        lock (_lock)
        {
            // Cleared first so a reload starts only from the file; if parsing then fails the map
            // stays empty, and the next SaveIndex writes a fresh index.
            _index.Clear();
            try
            {
                var path = ZalladorConstants.StoryIndexPath;
                if (File.Exists(path))
                {
                    // A JSON literal null deserializes to null and is treated as an empty list.
                    var list = JsonSerializer.Deserialize<List<HarvestedStory>>(File.ReadAllText(path), JsonOpts) ?? new();
                    foreach (var s in list)
                    {
                        // 防护不吃配置：id-format 不能被设置写坏
                        if (s is null || !HarvestedStory.IsValidStoryId(s.StoryId))
                        {
                            dropped++;
                            continue;
                        }
                        // 索引条目对不上 story 目录的悬空条目剔除并告警
                        if (!Directory.Exists(ZalladorConstants.StoryDir(s.StoryId)))
                        {
                            ZalladorLogger.Harvest.Warning($"索引条目悬空（目录不存在），已跳过：{s.StoryId}");
                            dropped++;
                            continue;
                        }
                        // The indexer lets a later entry with the same ID replace an earlier one
                        // instead of throwing.
                        _index[s.StoryId] = s;
                    }
                }
                else
                {
                    ZalladorLogger.Harvest.Info("故事索引不存在（首次使用）");
                }
            }
            catch (Exception ex)
            {
                // Deserialization runs before any entry is added, so a corrupt file leaves the map
                // empty rather than half filled.
                ZalladorLogger.Harvest.Warning($"故事索引损坏，将重建：{ex.Message}");
                TryBackupCorrupt(ZalladorConstants.StoryIndexPath);
            }
        }
        // 地理索引：线性与空间库条目数必须一致，否则重建
        geo = ZalladorGeoIndex.Instance;
        // Every story must be either in the grid or in the unlocated set, e.g. 10 stories against
        // 7 indexed plus 2 unlocated triggers a rebuild from the map.
        if (!geo.Load(ZalladorConstants.GeoIndexPath) || geo.IndexedCount + geo.UnlocatedCount != Count)
        {
            // The count message wins whenever the totals differ; otherwise the geo file failed to
            // load.
            var reason = (geo.IndexedCount + geo.UnlocatedCount) != Count
                ? $"条目数不一致（空间 {geo.IndexedCount + geo.UnlocatedCount} / 线性 {Count}）"
                : "索引缺失或损坏";
            geo.RebuildFrom(this.All, reason);
            geo.Save(ZalladorConstants.GeoIndexPath);
        }
        sw.Stop();
        ZalladorLogger.Emit(ZalladorTag.Harvest, ZalladorSeverity.Info, "harvest.load",
            $"故事库载入 ▸ {Count} 篇（有声 {AudioCount}）· 空间索引 {geo.CellCount} 格", null,
            ZalladorLogger.F(("stories", Count), ("withAudio", AudioCount),
                ("cells", geo.CellCount), ("unlocated", geo.UnlocatedCount), ("skipped", dropped)),
            sw.ElapsedMilliseconds);
        // dropped counts both invalid IDs and entries whose directory is missing.
        if (dropped > 0)
            ZalladorLogger.Harvest.Warning($"载入跳过 {dropped} 条非法/悬空索引条目（已容损）");
    }

    /// <summary>
    /// Renames the broken file to a local-time .bad-yyyyMMdd-HHmmss copy, overwriting a copy from
    /// the same second; errors are swallowed so Load still continues.
    /// </summary>
    private static void TryBackupCorrupt(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Move(path, path + $".bad-{DateTime.Now:yyyyMMdd-HHmmss}", overwrite: true);
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // 单篇落地
    // ------------------------------------------------------------------

    /// <summary>
    /// 落地一篇正文：防御校验 → 指纹判重 → 内容变更则旧版本化 → 原子写
    /// （tmp→Replace）→ 更新 stories.json。
    /// </summary>
    public HarvestOutcome Save(HarvestedStory story, string? cid = null)
    {
        // Created when the caller passes none, so every log line of this save shares one
        // correlation ID.
        cid ??= ZalladorLogger.NewCorrelationId();
        // 防御：id 格式 / 大小 / 路径遍历
        if (!HarvestedStory.IsValidStoryId(story.StoryId))
        {
            ZalladorLogger.Harvest.Rejected(story.StoryId ?? "(null)", "id-format", "storyId 不符合 ^[A-Za-z0-9_-]{1,64}$", cid);
            return HarvestOutcome.Fail("故事 ID 非法");
        }
        // 防护不吃配置：2MB 正文上限是 spec 冻结值，设置不可读写
        var bytes = Encoding.UTF8.GetByteCount(story.Body ?? string.Empty);
        if (bytes > ZalladorConstants.MaxStoryBytes)
        {
            ZalladorLogger.Harvest.Rejected(story.StoryId, "size", $"正文 {bytes} 字节超过上限 {ZalladorConstants.MaxStoryBytes}", cid);
            // Integer division, so the shown size rounds down to whole KB.
            return HarvestOutcome.Fail($"正文过大（{bytes / 1024}KB > 2MB）");
        }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var dir = ZalladorConstants.StoryDir(story.StoryId);
            // The ID pattern already excludes separators; this also checks the resolved full path
            // before anything is created.
            if (!IsInsideLibrary(dir))
            {
                ZalladorLogger.Harvest.Rejected(story.StoryId, "path", $"落点越出库根：{dir}", cid);
                return HarvestOutcome.Fail("落点路径非法");
            }

            // 判重 · 同指纹 = 已见未变，不重复落地
            var existing = Get(story.StoryId);
            if (existing is not null)
            {
                // Compares the checksum carried by the incoming story, not one computed here; a
                // match returns dup without touching files, map or index.
                if (string.Equals(existing.Checksum, story.Checksum, StringComparison.Ordinal))
                {
                    ZalladorLogger.Harvest.Info($"内容未变，跳过落地：{story.StoryId}", cid);
                    return HarvestOutcome.Success(story.StoryId, "内容未变，已跳过", dup: true);
                }
                // 指纹变 = 内容变更 → 旧版本化保留
                VersionizeExisting(dir, cid);
            }

            Directory.CreateDirectory(dir);
            var mdPath = Path.Combine(dir, "story.md");
            var jsonPath = Path.Combine(dir, "story.json");
            var metaPath = Path.Combine(dir, "meta.json");

            // Each file is replaced on its own, not as a group, so an exception here leaves
            // earlier files new and later ones old, and the catch returns before the map is
            // updated.
            AtomicWrite(mdPath, BuildMarkdown(story));
            AtomicWrite(jsonPath, JsonSerializer.Serialize(story, JsonOpts));
            AtomicWrite(metaPath, JsonSerializer.Serialize(
                new { story.StoryId, source = story.Channel.ToString(), story.SourceSection,
                      story.OwnerHash, story.TraceId, story.BrewId, story.GeoId, story.HarvestedAtUtc },
                JsonOpts));

            // The map changes only after all three files are written.
            lock (_lock) _index[story.StoryId] = story;
            // 地理索引：有坐标入网格，无坐标归无坐标集
            if (story.HasCoordinate)
                ZalladorGeoIndex.Instance.Add(story.StoryId, story.Lat!.Value, story.Lng!.Value);
            else
                ZalladorGeoIndex.Instance.AddUnlocated(story.StoryId);
            // SaveIndex logs and swallows its own errors, so Save still reports success if the
            // index write fails.
            SaveIndex();
            ZalladorGeoIndex.Instance.Save(ZalladorConstants.GeoIndexPath);

            sw.Stop();
            ZalladorLogger.Harvest.Done(story.Channel.ToString(), story.StoryId, story.WordCount, bytes, story.HasAudio, sw.ElapsedMilliseconds, cid);
            // Over quota only logs a warning; the story stays saved.
            CheckQuota();
            return HarvestOutcome.Success(story.StoryId, "已落地：" + story.Title, dup: false);
        }
        catch (Exception ex)
        {
            // Any exception from the directory or file steps becomes a Fail outcome carrying its
            // message.
            sw.Stop();
            ZalladorLogger.Harvest.Error($"落地失败 {story.StoryId}：{ex.Message}", cid);
            return HarvestOutcome.Fail("落地失败：" + ex.Message);
        }
    }

    /// <summary>旧版本化：story.v2.md / story.v2.json（保留变更，不覆盖）。</summary>
    private static void VersionizeExisting(string dir, string cid)
    {
        try
        {
            // Probes for the first free number from 2 using the .md file only, e.g. v2 and v3
            // present gives v4; the cap stops at 100, and later changes then overwrite v100.
            int v = 2;
            while (File.Exists(Path.Combine(dir, $"story.v{v}.md")) && v < 100)
                v++;
            foreach (var (src, suffix) in new[] { ("story.md", $"story.v{v}.md"), ("story.json", $"story.v{v}.json") })
            {
                var p = Path.Combine(dir, src);
                if (File.Exists(p))
                    File.Move(p, Path.Combine(dir, suffix), overwrite: true);
            }
            ZalladorLogger.Harvest.Info($"内容已变更，旧稿保留为 story.v{v}.*", cid);
        }
        catch (Exception ex)
        {
            // A failure is only logged and Save goes on, so the old content is then overwritten.
            ZalladorLogger.Harvest.Warning($"旧稿版本化失败（将被覆盖）：{ex.Message}", cid);
        }
    }

    // ------------------------------------------------------------------
    // 音频落地
    // ------------------------------------------------------------------

    public string? SaveAudio(string storyId, byte[] bytes, string extension, int durationMs, string? cid = null)
    {
        cid ??= ZalladorLogger.NewCorrelationId();
        // An invalid ID returns null without logging.
        if (!HarvestedStory.IsValidStoryId(storyId))
            return null;
        // 防护不吃配置：32MB 音频上限是 spec 冻结值，设置不可读写
        if (bytes.Length > ZalladorConstants.MaxAudioBytes)
        {
            ZalladorLogger.Harvest.Rejected(storyId, "audio-size", $"音频 {bytes.Length} 字节超过上限 {ZalladorConstants.MaxAudioBytes}", cid);
            return null;
        }
        try
        {
            var dir = ZalladorConstants.StoryDir(storyId);
            if (!IsInsideLibrary(dir))
                return null;
            Directory.CreateDirectory(dir);
            // The extension is appended as given, e.g. ".mp3" gives "audio.mp3".
            var fileName = "audio" + extension;
            var path = Path.Combine(dir, fileName);
            var tmp = path + ".tmp";
            // Same temp-then-Replace pattern as AtomicWrite, applied to raw bytes.
            File.WriteAllBytes(tmp, bytes);
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
            // 已在索引中的故事同步音频信息
            lock (_lock)
            {
                // Only a story already in the map gets the audio fields; the with expression
                // stores a new record carrying them.
                if (_index.TryGetValue(storyId, out var existing))
                    _index[storyId] = existing with { AudioFileName = fileName, AudioBytes = bytes.Length, AudioDurationMs = durationMs };
            }
            // Rewritten even when no entry changed.
            SaveIndex();
            ZalladorLogger.Emit(ZalladorTag.Harvest, ZalladorSeverity.Info, "harvest.audio",
                "音频已落地 ▸ " + storyId, cid,
                ZalladorLogger.F(("storyId", storyId), ("bytes", (long)bytes.Length), ("ms", durationMs), ("ext", extension)),
                0L);
            return fileName;
        }
        catch (Exception ex)
        {
            ZalladorLogger.Harvest.Warning($"音频落地失败 {storyId}：{ex.Message}", cid);
            return null;
        }
    }

    // ------------------------------------------------------------------
    // 删除 · 容损：只碰 items/{storyId}，绝不碰相邻进度文件
    // ------------------------------------------------------------------

    public bool Delete(string storyId, string? cid = null)
    {
        // Removes the whole story directory, versions and audio included; a directory that is
        // already gone still removes the entry and returns true.
        cid ??= ZalladorLogger.NewCorrelationId();
        if (!HarvestedStory.IsValidStoryId(storyId))
            return false;
        try
        {
            var dir = ZalladorConstants.StoryDir(storyId);
            if (!IsInsideLibrary(dir))
                return false;
            if (Directory.Exists(dir))
                Directory.Delete(dir, recursive: true);
            lock (_lock) _index.Remove(storyId);
            ZalladorGeoIndex.Instance.Remove(storyId);
            SaveIndex();
            ZalladorGeoIndex.Instance.Save(ZalladorConstants.GeoIndexPath);
            ZalladorLogger.Harvest.Info("已删除故事：" + storyId, cid);
            return true;
        }
        catch (Exception ex)
        {
            ZalladorLogger.Harvest.Warning($"删除失败 {storyId}：{ex.Message}", cid);
            return false;
        }
    }

    // ------------------------------------------------------------------
    // 读取 · 搜索
    // ------------------------------------------------------------------

    /// <summary>读取正文全文：内存中正文非空则直接返回；否则从 story.json 读回。</summary>
    public string? ReadBody(string storyId)
    {
        try
        {
            // Only IDs present in the map are read, so the directory lookup below uses a known ID.
            var s = Get(storyId);
            if (s is null)
                return null;
            if (!string.IsNullOrEmpty(s.Body))
                return s.Body;
            // Reached only when the in-memory body is empty; story.json holds the full record.
            var jsonPath = Path.Combine(ZalladorConstants.StoryDir(storyId), "story.json");
            if (!File.Exists(jsonPath))
                return null;
            var disk = JsonSerializer.Deserialize<HarvestedStory>(File.ReadAllText(jsonPath), JsonOpts);
            return disk?.Body;
        }
        catch (Exception ex)
        {
            ZalladorLogger.Harvest.Warning($"读取正文失败 {storyId}：{ex.Message}");
            return null;
        }
    }

    public IReadOnlyList<HarvestedStory> Search(string keyword, int limit = 50)
    {
        if (string.IsNullOrWhiteSpace(keyword))
            return Array.Empty<HarvestedStory>();
        // The trimmed keyword is matched as a case-insensitive substring of title, place, country,
        // era or English title; results are newest first, at most limit, and zero or negative
        // limit yields none.
        var k = keyword.Trim();
        lock (_lock)
        {
            return _index.Values
                .Where(s => ContainsIgnoreCase(s.Title, k) || ContainsIgnoreCase(s.Place, k) || ContainsIgnoreCase(s.Country, k)
                         || ContainsIgnoreCase(s.Era, k) || ContainsIgnoreCase(s.TitleEn, k))
                .OrderByDescending(s => s.HarvestedAtUtc)
                .Take(limit)
                .ToList();
        }
    }

    /// <summary>按 checksum 找已存在的故事（兜底判重）。</summary>
    public HarvestedStory? FindByChecksum(string checksum)
    {
        // Linear scan that returns the first match in dictionary order, not the newest.
        if (string.IsNullOrEmpty(checksum))
            return null;
        lock (_lock)
            return _index.Values.FirstOrDefault(s => string.Equals(s.Checksum, checksum, StringComparison.Ordinal));
    }

    // ------------------------------------------------------------------
    // 内部
    // ------------------------------------------------------------------

    private static bool IsInsideLibrary(string candidate)
    {
        try
        {
            // The trailing separator stops a sibling such as "items2" passing as inside "items";
            // paths that make GetFullPath throw count as outside.
            var root = Path.GetFullPath(ZalladorConstants.StoryItemsDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(candidate).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static void AtomicWrite(string path, string content)
    {
        // UTF-8 without BOM; a leftover .tmp from an earlier failure is overwritten.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, content, new UTF8Encoding(false));
        // File.Replace swaps the temp in when the target exists, and Move is used otherwise
        // because Replace needs an existing destination.
        if (File.Exists(path))
            File.Replace(tmp, path, null);
        else
            File.Move(tmp, path);
    }

    private void SaveIndex()
    {
        try
        {
            List<HarvestedStory> snapshot;
            // Only the copy happens under the lock; serializing and writing run outside it so
            // readers are not blocked by disk IO.
            lock (_lock)
                snapshot = _index.Values.ToList();
            Directory.CreateDirectory(ZalladorConstants.StoriesDir);
            AtomicWrite(ZalladorConstants.StoryIndexPath, JsonSerializer.Serialize(snapshot, JsonOptsCompact));
        }
        catch (Exception ex)
        {
            ZalladorLogger.Harvest.Warning($"索引保存失败：{ex.Message}");
        }
    }

    private void CheckQuota()
    {
        // The limit comes from settings, unlike the fixed per-story and per-audio limits.
        var quota = ZalladorSettingsStore.Instance.Current.LibraryQuotaBytes;
        var used = TotalBytes;
        if (used > quota)
            ZalladorLogger.Harvest.Warning($"故事库已用 {FormatSize(used)}，超过软上限 {FormatSize(quota)}（仅告警，不阻断）");
    }

    /// <summary>
    /// Binary units, one decimal below GB and two above, e.g. 1,536 gives "1.5 KB"; the decimal
    /// separator follows the current culture.
    /// </summary>
    public static string FormatSize(long bytes) =>
        bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
            < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB",
        };

    /// <summary>
    /// Produces YAML frontmatter, then an optional excerpt, then the trimmed body, each block
    /// separated by a blank line.
    /// </summary>
    private static string BuildMarkdown(HarvestedStory s)
    {
        // YAML frontmatter：供下游自动化读取
        var sb = new StringBuilder(s.Body.Length + 512);
        sb.AppendLine("---");
        Y(sb, "storyId", s.StoryId);
        Y(sb, "title", s.Title);
        Y(sb, "titleEn", s.TitleEn);
        if (s.HasCoordinate)
        {
            // Invariant culture keeps a dot as decimal separator in the frontmatter, whatever the
            // machine locale.
            sb.Append("lat: ").AppendLine(s.Lat!.Value.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append("lng: ").AppendLine(s.Lng!.Value.ToString("F6", System.Globalization.CultureInfo.InvariantCulture));
        }
        Y(sb, "place", s.Place);
        Y(sb, "country", s.Country);
        Y(sb, "era", s.Era);
        Y(sb, "mood", s.Mood);
        Y(sb, "rarity", s.Rarity);
        Y(sb, "circle", s.CulturalCircle);
        Y(sb, "lang", s.Language);
        // Written even when zero, unlike the string keys that Y skips when empty.
        sb.Append("words: ").AppendLine(s.WordCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (s.HasAudio)
            Y(sb, "audio", s.AudioFileName);
        sb.Append("harvestedAt: ").AppendLine(s.HarvestedAtUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
        Y(sb, "source", s.Channel.ToString());
        sb.AppendLine("---");
        sb.AppendLine();
        // Skipped when blank or identical to the body, so the body is not printed twice.
        if (!string.IsNullOrWhiteSpace(s.Excerpt) && !string.Equals(s.Excerpt, s.Body, StringComparison.Ordinal))
        {
            sb.AppendLine(s.Excerpt.Trim());
            sb.AppendLine();
        }
        sb.AppendLine(s.Body?.Trim() ?? string.Empty);
        return sb.ToString();
    }

    /// <summary>忽略大小写的子串检索；空字段不匹配。</summary>
    internal static bool ContainsIgnoreCase(string? hay, string needle)
    {
        if (string.IsNullOrEmpty(hay)) return false;
        return hay.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Skips null or empty values, folds line breaks into spaces, and quotes values YAML could
    /// misread, e.g. "Rome: the fall" is written as title: "Rome: the fall" with inner quotes
    /// backslash-escaped.
    /// </summary>
    private static void Y(StringBuilder sb, string key, string? val)
    {
        if (string.IsNullOrEmpty(val)) return;
        var v = val.Replace("\r", "").Replace("\n", " ").Trim();
        bool quote = v.Contains(':') || v.Contains('#') || v.Contains('"') || v.StartsWith('[') || v.StartsWith('{') || v.StartsWith('*') || v.StartsWith('&') || v.StartsWith('-');
        sb.Append(key).Append(": ");
        if (quote) sb.Append('"').Append(v.Replace("\"", "\\\"")).Append('"');
        else sb.Append(v);
        sb.AppendLine();
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    /// <summary>
    /// Same settings without indentation, used for the stories.json index that holds every story.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptsCompact = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
