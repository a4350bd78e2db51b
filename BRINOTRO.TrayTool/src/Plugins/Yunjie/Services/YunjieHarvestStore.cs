/*
 * Keeps an index of harvested book files in memory and in index.json, alongside the files
 * themselves under the books directory. Load fills the index at start-up, and SaveIndexLocked
 * rewrites it after each change. Write renders the templates, cleans them, and confirms the
 * resolved path stays under the books root. It then writes the bytes through a temporary file,
 * hashes them, and records the file under the book's entry. Write, Delete, RemoveFromIndex and
 * VerifyIntegrity all change _index and save while holding _lock. Delete does its file work before
 * taking the lock, and all four raise IndexChanged after releasing it. Queries copy the record
 * list under the lock, so callers filter and sort a separate list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Plugins.Yunjie.Models;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Services;

/// <summary>
/// 成果库磁盘门卫 + 索引读写（v2.1.2）。
///
/// 单例；磁盘真相 = 文件系统，index.json 是加速镜像。两者不一致时以磁盘为准，
/// 由 <see cref="VerifyIntegrity"/> 清理失效条目。
///
/// 多线程契约：
/// - 任何写索引都走 <see cref="_lock"/>（保护 _index 读写）；
/// - 磁盘 IO 不在锁内做（写大文件可能耗时数十 ms，不阻塞 UI 列表渲染）；
/// - 列表查询返回快照副本（<see cref="Records"/>），外部拿副本随便排序不影响内部状态。
/// </summary>
internal sealed class YunjieHarvestStore
{
    /// <summary>
    /// Lazy's default thread-safe mode builds the single instance on the first read of Instance.
    /// The private constructor stops any other instance being made.
    /// </summary>
    private static readonly Lazy<YunjieHarvestStore> _inst = new(() => new());
    public static YunjieHarvestStore Instance => _inst.Value;

    /// <summary>索引变更时触发（主线程以外订阅自行 Dispatcher.Invoke）。</summary>
    public event Action? IndexChanged;

    /// <summary>
    /// Load reads and SaveIndexLocked writes with these same options. Enums go to disk as names and
    /// must be read back with the same converter; null properties are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Every read or write of _index and its Records list in this class happens inside lock blocks
    /// on this object.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Starts empty and stays empty until Load replaces it, so members called before Load see zero
    /// records.
    /// </summary>
    private HarvestIndex _index = new();

    private YunjieHarvestStore() { }

    // ============================================================
    // 加载
    // ============================================================

    /// <summary>启动时调用；index.json 损坏 → 忽略损坏文件重建空索引（保留原文件以便人工排查）。</summary>
    public void Load()
    {
        // Both the file read and the parse sit inside this try, so an IO error reading the file
        // also takes the corrupt-file branch.
        try
        {
            var path = YunjieConstants.HarvestIndexPath;
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // The JSON literal null deserializes to null, and that case falls back to an empty
                // index without taking the corrupt-file branch.
                var idx = JsonSerializer.Deserialize<HarvestIndex>(json, JsonOpts);
                lock (_lock) _index = idx ?? new HarvestIndex();
                YunjieLogger.Harvest.Info($"成果索引已加载：{Count} 本 / {FormatSize(TotalBytes)}");
            }
            else
            {
                lock (_lock) _index = new HarvestIndex();
                YunjieLogger.Harvest.Info("成果索引不存在，初始化为空");
            }
        }
        catch (Exception ex)
        {
            // 原文件另存副本（用户可人工排查，下次保存不会覆盖副本），重建空索引
            try
            {
                // The copy is named with a suffix down to the second; with overwrite true, two
                // failures in the same second keep only the later copy. The damaged index.json
                // stays in place until the next save replaces it.
                var src = YunjieConstants.HarvestIndexPath;
                if (File.Exists(src))
                    File.Copy(src, $"{src}.corrupt-{DateTime.Now:yyyyMMddHHmmss}", overwrite: true);
            }
            catch (Exception copyEx)
            {
                YunjieLogger.Harvest.Warning($"成果索引副本保存失败: {copyEx.Message}");
            }
            // The index is reset even when the backup copy failed, so later Writes start from
            // empty.
            lock (_lock) _index = new HarvestIndex();
            YunjieLogger.Harvest.Warning($"成果索引损坏，已重建为空（原文件保留）: {ex.Message}");
        }
    }

    /// <summary>内部：序列化并落盘（调用方已持 _lock）。</summary>
    private void SaveIndexLocked()
    {
        // Failures are only logged, so after a failed save the in-memory index keeps the change
        // and the file on disk lags behind until the next successful save.
        try
        {
            // Stamped before serializing, so the saved file carries the time of this save.
            _index.UpdatedAt = DateTimeOffset.UtcNow;
            Directory.CreateDirectory(YunjieConstants.HarvestDir);
            var json = JsonSerializer.Serialize(_index, JsonOpts);
            YunjieSettingsStore.AtomicWrite(YunjieConstants.HarvestIndexPath, json);
        }
        catch (Exception ex)
        {
            YunjieLogger.Harvest.Warning($"成果索引保存失败: {ex.Message}");
        }
    }

    // ============================================================
    // 查询
    // ============================================================

    /// <summary>返回快照列表；轮询线程/UI 线程都可调。</summary>
    public IReadOnlyList<HarvestRecord> Records
    {
        get
        {
            // ToList makes a new list but holds the same HarvestRecord objects. A later Write that
            // updates an existing entry changes records already handed out in a snapshot.
            lock (_lock) return _index.Records.ToList();
        }
    }

    public long TotalBytes
    {
        get
        {
            lock (_lock) return _index.TotalBytes;
        }
    }

    public int Count
    {
        get
        {
            lock (_lock) return _index.Records.Count;
        }
    }

    /// <summary>按 BookId 查索引条目（无则 null）。</summary>
    public HarvestRecord? Get(string bookId)
    {
        // A linear scan with ordinal equality. Ids are stored after SanitizeBookId, so a raw id
        // such as "bk 12" finds nothing once Write has stored it as "bk12".
        lock (_lock) return _index.Records.FirstOrDefault(r => r.BookId == bookId);
    }

    /// <summary>判断书是否已收录（按 BookId，不看文件是否还在）。</summary>
    public bool IsHarvested(string bookId) => Get(bookId) is not null;

    // ============================================================
    // 落地收录（API 通道 / 临时通道统一入口）
    // ============================================================

    /// <summary>
    /// 把书籍内容写入成果库并登记索引。API 通道 / 临时通道共用同一入口，保证成果结构一致。
    ///
    /// <para><b>路径计算 &amp; 防穿越</b>：相对目录与文件名由 <see cref="YunjieSettings.DirectoryTemplate"/> /
    /// <see cref="YunjieSettings.FileNameTemplate"/> 模板填充 →
    /// 字符集净化（<see cref="SanitizeRelativeDir"/> / <see cref="SanitizeFileName"/>）→
    /// 拼到 <see cref="YunjieConstants.HarvestBooksDir"/> 基目录 →
    /// <see cref="Path.GetFullPath(string)"/> 归一化 →
    /// 校验归一化结果仍在基目录下（IsWithin）；越界则拒绝写盘。模板变量大小写不敏感（{id}/{ID} 都行）。</para>
    ///
    /// <para><b>写盘</b>：目录按需 CreateDirectory → 先写 <c>.tmp</c> 临时文件 → flush →
    /// <see cref="File.Move(string,string,bool)"/> 覆盖目标。SHA256 在内存里算（content 全在内存）。</para>
    ///
    /// <para><b>索引登记</b>：按 BookId 查找或新建条目；已有条目更新元数据（类型/作者为 null、字数为 0 时
    /// 保留旧值），通道以本次为准；同一相对路径的旧文件记录先剔除再登记。</para>
    ///
    /// <para><b>容量护栏</b>：文件 &gt; 64 MB 直接拒绝（防 HTML 页面被误当小说落地）。库总量超过
    /// <see cref="YunjieSettings.LibraryQuotaBytes"/> 时只记警告，不自动清理。</para>
    ///
    /// <para><b>线程模型</b>：方法内含磁盘 IO，调用方可在 Task.Run 里调用以避免卡 UI。</para>
    /// </summary>
    /// <param name="bookId">网页分配的图书 ID（bk_XXXXXX）；经 <see cref="SanitizeBookId"/> 过滤</param>
    /// <param name="title">书名（会进文件名，受 120 字符限制）</param>
    /// <param name="format">落地格式（Markdown / PlainText / Json）</param>
    /// <param name="content">字节内容</param>
    /// <param name="channel">来源通道（登记到索引）</param>
    /// <param name="settings">当前设置（模板、容量上限）</param>
    /// <param name="genre">类型（可空，匹配 {genre} 模板变量时落地 "未分类"）</param>
    /// <param name="byline">作者（可空）</param>
    /// <param name="wordCount">字数（HarvestRecord 字段）</param>
    /// <param name="sourceSectionId">章节 ID（新建条目时登记）</param>
    public HarvestOutcome Write(string bookId, string title, HarvestFormat format, byte[] content,
                                HarvestChannel channel, YunjieSettings settings,
                                string? genre = null, string? byline = null, int wordCount = 0,
                                string? sourceSectionId = null)
    {
        // 硬上限守门（防误将 HTML 当内容落地）
        const long maxFileBytes = 64L * 1024 * 1024;
        // Checked before any path or disk work, so oversized content never reaches the disk. The
        // limit is 67,108,864 bytes, and content of exactly that length passes.
        if (content.Length > maxFileBytes)
            return HarvestOutcome.Fail($"文件超过 {FormatSize(maxFileBytes)} 上限");

        // ---- 路径构造 + 防穿越校验 ------------------------------------------------
        var safeId = SanitizeBookId(bookId);
        // The raw id goes into the message cut to 60 characters, because it may be long or odd.
        if (safeId is null)
            return HarvestOutcome.Fail($"书 ID 非法: {Trunc(bookId, 60)}");

        string relPath, fullPath, sha;
        try
        {
            // The context gets the cleaned id, so {id} is already safe. Title and genre are raw
            // and are cleaned only after rendering, by the directory and file-name cleaners.
            var ctx = new TemplateContext(safeId, title, genre, wordCount);
            var relDir = SanitizeRelativeDir(RenderTemplate(settings.DirectoryTemplate, ctx));
            // SanitizeFileName drops '/', so a title such as "a/b" stays one file name. The same
            // title in DirectoryTemplate would be split into two directory levels.
            var relFileName = SanitizeFileName(RenderTemplate(settings.FileNameTemplate, ctx), ExtensionOf(format));
            if (relFileName is null)
                return HarvestOutcome.Fail("文件名净化后为空");

            // relPath always uses '/', and this form is what the index stores and what
            // ResolveFullPath later converts back.
            relPath = string.IsNullOrEmpty(relDir) ? relFileName : $"{relDir}/{relFileName}";

            var root = Path.GetFullPath(YunjieConstants.HarvestBooksDir);
            // GetFullPath folds any "." or ".." left over, so the check below tests the path the
            // OS would really use.
            fullPath = Path.GetFullPath(Path.Combine(root, relPath.Replace('/', Path.DirectorySeparatorChar)));
            // IsWithin requires a separator right after the root. A sibling such as "BooksX"
            // fails, and so does the root itself.
            if (!IsWithin(root, fullPath))
            {
                YunjieLogger.Harvest.Warning($"路径穿越已拦截: bookId={safeId} rel={Trunc(relPath, 60)}");
                return HarvestOutcome.Fail("目标路径越出成果库范围，已拒绝");
            }
        }
        catch (Exception ex)
        {
            return HarvestOutcome.Fail($"路径构造失败: {ex.Message}");
        }

        // ---- 落盘（IO，不持 _lock）-----------------------------------------------
        try
        {
            // Creates the template's nested directories on first use; the lock is not held during
            // this or the write.
            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            // 临时文件 + 覆盖，防中断写坏已有成果
            var tmp = fullPath + ".tmp";
            // FileMode.Create truncates a .tmp left from an earlier interrupted run.
            // FileShare.None keeps other handles off the file while it is written.
            using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                s.Write(content, 0, content.Length);
                // Flushing to the device before the move keeps the rename from replacing an
                // existing file with data that is still only in the OS cache.
                s.Flush(flushToDisk: true);
            }
            // Overwrite replaces any earlier file with this name in one call. If the move throws,
            // the .tmp file stays on disk and the catch below reports the failure.
            File.Move(tmp, fullPath, overwrite: true);

            // SHA256：在内存算，不重新读文件（省 IO，content 全在内存）
            sha = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            // On any write failure the method returns before the lock, so the index is left
            // unchanged.
            YunjieLogger.Harvest.Warning($"落地写盘失败: {ex.Message}");
            return HarvestOutcome.Fail($"写入失败: {ex.Message}");
        }

        // One timestamp feeds FirstHarvestedAt, LastHarvestedAt and HarvestedAt, so for a new
        // entry all three are equal.
        var now = DateTimeOffset.UtcNow;

        // ---- 索引登记（持锁）------------------------------------------------------
        lock (_lock)
        {
            // Looked up again under the lock, because another thread may have added this book
            // while the file was being written.
            var rec = _index.Records.FirstOrDefault(r => r.BookId == safeId);
            if (rec is null)
            {
                rec = new HarvestRecord
                {
                    BookId = safeId,
                    Title = title,
                    Genre = genre,
                    Byline = byline,
                    WordCount = wordCount,
                    Channel = channel,
                    SourceSectionId = sourceSectionId,
                    FirstHarvestedAt = now,
                    LastHarvestedAt = now,
                };
                _index.Records.Add(rec);
            }
            else
            {
                // 更新元数据（书还在榜，网页可能刷了字数/类型）
                rec.Title = title;
                // Missing metadata keeps the stored value. For example, a stored WordCount of
                // 124000 survives a call with wordCount 0, but Title is always replaced.
                if (genre is not null) rec.Genre = genre;
                if (byline is not null) rec.Byline = byline;
                if (wordCount > 0) rec.WordCount = wordCount;
                rec.LastHarvestedAt = now;
                // 通道以本次为准（上次若 API 失败改走 Temp，落地的就是 Temp 格式）
                rec.Channel = channel;
            }

            // 同相对路径先剔除（覆盖写入）
            rec.Files.RemoveAll(f => f.RelativePath == relPath);
            // A book can list several files, one per relative path. Writing the same book as .md
            // and then as .json gives two entries, while rewriting .md replaces its own entry.
            rec.Files.Add(new HarvestFile
            {
                RelativePath = relPath,
                Format = format,
                SizeBytes = content.Length,
                Sha256 = sha,
                HarvestedAt = now,
            });

            // Saved inside the lock, so two concurrent Writes each serialize a complete,
            // consistent index.
            SaveIndexLocked();
        }

        YunjieLogger.Harvest.Info(
            $"已落地《{Trunc(title, 60)}》[{format}] {FormatSize(content.Length)} → {Trunc(relPath, 60)}");

        // TotalBytes takes the lock again and may include other threads' writes made since. Going
        // over the quota only logs a warning.
        var total = TotalBytes;
        if (total > settings.LibraryQuotaBytes)
            YunjieLogger.Harvest.Warning(
                $"成果库已超软上限：{FormatSize(total)} / {FormatSize(settings.LibraryQuotaBytes)}");

        // Raised after the lock is released, so slow subscribers don't hold up callers waiting on
        // _lock.
        RaiseIndexChanged();
        return HarvestOutcome.Ok(relPath);
    }

    // ============================================================
    // 从索引移除条目（不动磁盘文件）
    // ============================================================

    public void RemoveFromIndex(string bookId)
    {
        lock (_lock)
        {
            // Files on disk are left alone. No save and no event happen when no entry matched, and
            // VerifyIntegrity never adds an entry back.
            if (_index.Records.RemoveAll(r => r.BookId == bookId) == 0) return;
            SaveIndexLocked();
        }
        YunjieLogger.Harvest.Info($"已从索引移除: {bookId}");
        RaiseIndexChanged();
    }

    // ============================================================
    // 删除（单本整本）
    // ============================================================

    /// <summary>删除结果：成功时带已删文件数与释放字节数，失败时带错误信息。</summary>
    internal readonly record struct DeleteOutcome(bool Success, int FilesDeleted, long BytesFreed, string? Error)
    {
        /// <summary>
        /// Success carries the count and byte total, while a failure carries zeros and the message.
        /// </summary>
        public static DeleteOutcome Ok(int n, long b) => new(true, n, b, null);
        public static DeleteOutcome Fail(string e) => new(false, 0, 0, e);
    }

    /// <summary>
    /// 单本成果删除：<paramref name="deleteFiles"/> 为 true 时遍历该条目的 Files →
    /// 相对路径解析为绝对路径并做越界校验 → File.Delete（越界路径跳过）→
    /// <see cref="TryPruneEmptyDirectory"/> 清理该书所在的空目录。
    /// 任一文件删除失败（被占用/无权限）→ 立即返回 Success=false，索引不动。
    /// 否则从索引移除该 BookId → SaveIndexLocked → IndexChanged 广播。
    /// </summary>
    /// <returns>FilesDeleted = 已删磁盘文件数；条目不存在或 IO 异常 → Success=false</returns>
    public DeleteOutcome Delete(string bookId, bool deleteFiles = true)
    {
        HarvestRecord? rec;
        // Only the lookup is locked; the file loop below runs without the lock.
        lock (_lock) rec = _index.Records.FirstOrDefault(r => r.BookId == bookId);
        if (rec is null) return DeleteOutcome.Fail("条目不存在");

        var deletedCount = 0;
        long deletedBytes = 0;
        if (deleteFiles)
        {
            // Iterates a copy of Files.
            foreach (var file in rec.Files.ToList())
            {
                try
                {
                    // Paths outside the books root come back as null and are skipped, so a
                    // hand-edited index cannot delete files elsewhere.
                    var full = ResolveFullPath(file.RelativePath);
                    // 越界兜底（以防索引里的相对路径被外部改坏）
                    if (full is null) { YunjieLogger.Harvest.Warning($"跳过越界路径: {file.RelativePath}"); continue; }
                    // Files already missing are neither counted nor errors. Bytes freed come from
                    // the indexed SizeBytes, not from the file on disk.
                    if (File.Exists(full))
                    {
                        File.Delete(full);
                        deletedCount++;
                        deletedBytes += file.SizeBytes;
                    }
                    // 文件已不在磁盘 → 不报错（跳过，稍后从索引移除）
                }
                catch (Exception ex)
                {
                    // 文件被占用 / 无权限 / IO 错误 → 报 false。注意：此时索引不清、UI 仍显示；用户可重试
                    YunjieLogger.Harvest.Warning($"删除文件失败 {file.RelativePath}: {ex.Message}");
                    // Files deleted earlier in this loop are gone, but the entry still lists them
                    // until a retry or VerifyIntegrity removes them.
                    return DeleteOutcome.Fail($"文件被占用或无权限：{ex.Message}");
                }
            }
            // 文件删完后，若该书所在目录已成空壳则一并删除（不碰非空目录，也不碰 YunjieBooks 根本身）
            TryPruneEmptyDirectory(rec);
        }

        // Removes by id and saves even when nothing matched, for example when another thread
        // removed the entry during the file loop.
        lock (_lock)
        {
            _index.Records.RemoveAll(r => r.BookId == bookId);
            SaveIndexLocked();
        }
        // rec is still the object taken earlier, so its Title can be logged after removal.
        YunjieLogger.Harvest.Info($"已删除《{rec.Title}》：{deletedCount} 文件 / {FormatSize(deletedBytes)}");
        RaiseIndexChanged();
        return DeleteOutcome.Ok(deletedCount, deletedBytes);
    }

    /// <summary>
    /// 删除单本成果后的旁支清理：取该书第一个文件所在的父目录（模板可能无 {id}，例如 {genre}/{title}）：
    /// 该目录若完全为空（Directory.EnumerateFileSystemEntries 返回空）→ Directory.Delete 该目录；
    /// 非空 → 不碰（决不删他人文件）。成果库根目录本身永不删除。失败只记 Debug 日志。
    /// </summary>
    private static void TryPruneEmptyDirectory(HarvestRecord rec)
    {
        try
        {
            // Only the first file's parent is examined. When a book's files sit in different
            // directories, the others' directories are left even if empty.
            var first = rec.Files.FirstOrDefault();
            if (first is null) return;
            var full = ResolveFullPath(first.RelativePath);
            if (full is null) return;
            var parent = Path.GetDirectoryName(full);
            if (parent is null || !Directory.Exists(parent)) return;

            var root = Path.GetFullPath(YunjieConstants.HarvestBooksDir);
            // Compared as full paths ignoring case, so the books root is never removed even when
            // it is empty.
            if (string.Equals(Path.GetFullPath(parent), root, StringComparison.OrdinalIgnoreCase)) return;

            // 只在该目录完全空时才删（不碰兄弟书）
            if (!Directory.EnumerateFileSystemEntries(parent).Any())
                Directory.Delete(parent);
        }
        catch (Exception ex)
        {
            // Failures here don't affect Delete's result, because the files and the index are
            // handled separately.
            YunjieLogger.Harvest.Debug($"空目录清理跳过: {ex.Message}");
        }
    }

    /// <summary>相对路径（POSIX 正斜杠）→ 绝对路径 + 防穿越校验；越界或异常返回 null。</summary>
    internal static string? ResolveFullPath(string relativePath)
    {
        try
        {
            // Blank paths return null before any path call.
            if (string.IsNullOrWhiteSpace(relativePath)) return null;
            var root = Path.GetFullPath(YunjieConstants.HarvestBooksDir);
            var full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));

            // 越界兜底：GetFullPath 消化 ../ 后结果必须仍在 root 之下
            var separator = Path.DirectorySeparatorChar;
            // GetFullPath usually gives a root with no trailing separator, but a drive root such
            // as "C:\" already ends in one. Both cases end up with exactly one separator.
            var withSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : $"{root}{separator}";
            // Only paths strictly under root pass. For example, "a/../../x" resolves above root
            // and gives null, and "" or "." never get here or resolve to root itself and fail.
            return full.StartsWith(withSep, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch { return null; }
    }

    // ============================================================
    // 完整性校验
    // ============================================================

    /// <summary>
    /// 扫描索引与磁盘一致性（只看 RelativePath，不校验 Sha256）：磁盘上已不存在的文件从条目的
    /// Files 中剔除；一个文件都不剩的条目整条移除并保存索引。
    /// </summary>
    /// <returns>实际清理的条目数（0 表示一致）。</returns>
    public int VerifyIntegrity()
    {
        // Collects the ids of entries with no surviving file, so removal happens after the loop
        // over Records.
        var stale = new List<string>();
        lock (_lock)
        {
            foreach (var rec in _index.Records)
            {
                var anyAlive = false;
                // Iterates a copy because missing files are removed from rec.Files during the
                // loop.
                foreach (var f in rec.Files.ToList())
                {
                    // A path that fails ResolveFullPath counts as missing, so out-of-root entries
                    // are dropped as well.
                    var full = ResolveFullPath(f.RelativePath);
                    if (full is not null && File.Exists(full))
                    {
                        anyAlive = true;
                        continue;
                    }
                    // These removals persist only if some whole entry is stale and the index is
                    // saved below. If a book keeps its .md but lost its .json, the .json entry
                    // leaves memory but the file keeps it until some later save.
                    rec.Files.Remove(f);
                }
                // An entry that already had an empty Files list is counted as stale too.
                if (!anyAlive) stale.Add(rec.BookId);
            }

            if (stale.Count > 0)
            {
                _index.Records.RemoveAll(r => stale.Contains(r.BookId));
                SaveIndexLocked();
            }
        }

        // The count is of whole entries removed, not of individual files dropped.
        if (stale.Count > 0)
        {
            YunjieLogger.Harvest.Info($"完整性校验：清理 {stale.Count} 条失效条目");
            RaiseIndexChanged();
        }
        return stale.Count;
    }

    // ============================================================
    // 搜索过滤（仅索引，不扫描磁盘）
    // ============================================================

    internal enum LibrarySort { Recent, Title, Size, WordCount }

    /// <summary>
    /// 关键词过滤（书名 / 类型 / 作者的文本含匹配，大小写不敏感）+ 排序。
    /// 空关键词 → 返回全列表排序后的结果。
    /// </summary>
    public IReadOnlyList<HarvestRecord> Query(string? keyword = null, LibrarySort sort = LibrarySort.Recent)
    {
        List<HarvestRecord> list;
        lock (_lock) list = _index.Records.ToList();

        // A null or whitespace-only keyword skips filtering; otherwise surrounding spaces are
        // trimmed before matching.
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            var k = keyword.Trim();
            list = list.Where(r =>
                    ContainsText(r.Title, k) ||
                    ContainsText(r.Genre, k) ||
                    ContainsText(r.Byline, k))
                .ToList();
        }

        // Recent is the default arm, so unknown values also sort newest first. Title sorts
        // ascending by current culture, and the rest descend. OrderBy is stable, so ties keep
        // index order.
        return sort switch
        {
            LibrarySort.Title => list.OrderBy(r => r.Title, StringComparer.CurrentCulture).ToList(),
            LibrarySort.Size => list.OrderByDescending(r => r.TotalBytes).ToList(),
            LibrarySort.WordCount => list.OrderByDescending(r => r.WordCount).ToList(),
            _ => list.OrderByDescending(r => r.LastHarvestedAt).ToList(),
        };
    }

    /// <summary>文本非空且包含关键词（当前文化，大小写不敏感）。</summary>
    internal static bool ContainsText(string? haystack, string needle)
        => haystack is not null && haystack.Contains(needle, StringComparison.CurrentCultureIgnoreCase);

    // ============================================================
    // 预览路径（设置页实时预览）
    // ============================================================

    /// <summary>
    /// 基于当前模板还原一本示例书的相对路径（设置里让人看到实际会落到哪里）。
    /// 样例：{id}=bk_a1b2 · {title}=长夜行 · {genre}/{date}/{wordcount} 可配置。模板渲染
    /// 出的路径走 sanitize（IsWithin 校验在 Write 环节兜底，此处不再重复）。
    /// </summary>
    public static string PreviewPath(YunjieSettings s, string sampleId = "bk_a1b2",
                                     string sampleTitle = "长夜行", string sampleGenre = "悬疑",
                                     int sampleWords = 124000)
    {
        try
        {
            // Uses the same render-and-clean path as Write, so the preview matches what Write
            // would store for the sample book.
            var ctx = new TemplateContext(sampleId, sampleTitle, sampleGenre, sampleWords);
            var dir = SanitizeRelativeDir(RenderTemplate(s.DirectoryTemplate, ctx));
            // The preview uses the first configured format, and Markdown when the list is empty;
            // Write uses whatever format it is passed.
            var fmt = s.HarvestFormats.Count > 0 ? s.HarvestFormats[0] : HarvestFormat.Markdown;
            // A template that cleans to an empty name shows a placeholder here where Write would
            // fail.
            var fn = SanitizeFileName(RenderTemplate(s.FileNameTemplate, ctx), ExtensionOf(fmt)) ?? "(文件名无效)";
            return string.IsNullOrEmpty(dir) ? fn : $"{dir}/{fn}";
        }
        catch { return "(模板无效)"; }
    }

    /// <summary>替换模板变量（大小写不敏感）→ 相对路径骨架。</summary>
    private static string RenderTemplate(string template, TemplateContext c)
        => template
            .Replace("{id}", c.Id, StringComparison.OrdinalIgnoreCase)
            .Replace("{title}", c.Title, StringComparison.OrdinalIgnoreCase)
            .Replace("{genre}", c.Genre ?? "未分类", StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"), StringComparison.OrdinalIgnoreCase)
            .Replace("{wordcount}", c.WordCount.ToString(), StringComparison.OrdinalIgnoreCase);

    // ============================================================
    // 模板上下文 / 净化 / 校验
    // ============================================================

    private readonly record struct TemplateContext(string Id, string Title, string? Genre, int WordCount);

    // ---------- 书 ID 净化 ----------

    /// <summary>只留 [a-zA-Z0-9-_]，超过 64 字符截断；净化后为空返回 null。</summary>
    internal static string? SanitizeBookId(string? raw)
    {
        // Keeps only ASCII letters, digits, '-' and '_', so non-ASCII letters are dropped. For
        // example, "bk_a1b2/../x" becomes "bk_a1b2x".
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (ch is (>= '0' and <= '9') or (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or '-' or '_')
                sb.Append(ch);
        }
        if (sb.Length == 0) return null;
        // Cut to the configured maximum after filtering, so the limit applies to the cleaned id.
        return sb.Length <= YunjieConstants.MaxBookIdLength ? sb.ToString() : sb.ToString(0, YunjieConstants.MaxBookIdLength);
    }

    // ---------- 文件名 / 文件夹净化 ----------

    /// <summary>
    /// 剔除控制字符与文件名非法字符，连续空白合并、
    /// 尾部句点 / 空格裁剪、120 字符界限（含 extension）。净化后为空返回 null。
    /// </summary>
    internal static string? SanitizeFileName(string? raw, string extension)
    {
        // Blank input returns null, and Write turns that into a failure.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var sb = new StringBuilder(raw.Length);
        var lastWasSpace = false;
        foreach (var ch in raw)
        {
            if (char.IsControl(ch)) continue;
            if (ch is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|') continue;
            // Runs of whitespace, including ones broken only by dropped characters, become one
            // space. For example, "  长夜行 :  第1卷.. " becomes "长夜行 第1卷" after Trim and TrimEnd.
            if (char.IsWhiteSpace(ch))
            {
                if (lastWasSpace) continue;
                lastWasSpace = true;
                sb.Append(' ');
            }
            else
            {
                lastWasSpace = false;
                sb.Append(ch);
            }
        }
        var renamed = sb.ToString().Trim().TrimEnd('.');
        if (renamed.Length == 0) return null;

        // An extension not in the allowed set is replaced by ".txt", so a name always ends with an
        // allowed extension.
        var ext = YunjieConstants.AllowedHarvestExtensions.Contains(extension) ? extension : ".txt";
        // Length is counted in UTF-16 characters. With a limit L and ".md", names longer than L−3
        // are cut to L−3.
        var budget = YunjieConstants.MaxFileNameLength - ext.Length;
        // Keeps at least one name character even if the extension uses up the whole limit.
        if (budget < 1) budget = 1;
        if (renamed.Length > budget) renamed = renamed[..budget];
        return renamed + ext;
    }

    /// <summary>
    /// 净化相对目录段（DirectoryTemplate：`{genre}/{date}` 这类写法）。
    /// 按 <c>/</c> 分段 → 每段用 SanitizeSegment（非法字符 + 控制字符 + 尾部句点剥除);
    /// "." / ".." / 空段一律剔除（IsWithin 前的第一道闸）。
    /// 空结果 → 返回空字符串（表示直接落根）。
    /// </summary>
    internal static string SanitizeRelativeDir(string? raw)
    {
        // Blank input means files go straight into the books root.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // Backslashes are treated as separators too, so "a\..\b" is split the same way as
        // "a/../b".
        var parts = raw.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var safe = new List<string>(parts.Length);
        foreach (var p in parts)
        {
            // SanitizeSegment would also reduce a bare "." or ".." to empty, but forms such as "
            // .." are caught only there, after Trim. For example, "悬疑/../x" becomes "悬疑/x".
            if (p == "." || p == "..") continue; // 显式拒绝（IsWithin 兜底前）
            var clean = SanitizeSegment(p);
            if (clean.Length > 0) safe.Add(clean);
        }
        return string.Join('/', safe);
    }

    /// <summary>
    /// Unlike SanitizeFileName, this keeps runs of whitespace and sets no length limit.
    /// </summary>
    private static string SanitizeSegment(string raw)
    {
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (char.IsControl(ch)) continue;
            if (ch is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|') continue;
            sb.Append(ch);
        }
        return sb.ToString().Trim().TrimEnd('.');
    }

    /// <summary>candidate 是否完全位于 root 之下（防路径穿越）。大小写不敏感。</summary>
    internal static bool IsWithin(string root, string candidate)
    {
        // Trims any trailing separators before adding exactly one, so roots given with or without
        // a trailing slash behave the same.
        var withSep = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                      + Path.DirectorySeparatorChar;
        return candidate.StartsWith(withSep, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An unknown format falls back to ".txt", which is also SanitizeFileName's fallback.
    /// </summary>
    internal static string ExtensionOf(HarvestFormat f) => f switch
    {
        HarvestFormat.Markdown => ".md",
        HarvestFormat.PlainText => ".txt",
        HarvestFormat.Json => ".json",
        _ => ".txt",
    };

    /// <summary>
    /// Unknown formats map to "md" here, unlike ExtensionOf, which falls back to ".txt".
    /// </summary>
    internal static string ApiFormatOf(HarvestFormat f) => f switch
    {
        HarvestFormat.Markdown => "md",
        HarvestFormat.PlainText => "txt",
        HarvestFormat.Json => "json",
        _ => "md",
    };

    /// <summary>
    /// Matching ignores case through ToLowerInvariant. Null, ".txt" and any other value give
    /// PlainText.
    /// </summary>
    internal static HarvestFormat FormatOfExtension(string? ext) =>
        (ext?.ToLowerInvariant()) switch
        {
            ".md" => HarvestFormat.Markdown,
            ".json" => HarvestFormat.Json,
            _ => HarvestFormat.PlainText,
        };

    /// <summary>
    /// Each step uses the unit below the next threshold. 1536 gives "1.5 KB" and 1023 gives "1023
    /// B", while 1048575 rounds to "1024.0 KB". The decimal separator follows the current culture.
    /// </summary>
    internal static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    /// <summary>
    /// Counts UTF-16 characters and appends an ellipsis, so a cut result is n+1 characters long.
    /// </summary>
    private static string Trunc(string s, int n = 60) => s.Length <= n ? s : s[..n] + "…";

    /// <summary>触发订阅方刷新，订阅异常不影响抓取线程。</summary>
    private void RaiseIndexChanged()
    {
        // When one subscriber throws, later subscribers in the delegate's invocation list are not
        // called, and the exception is only logged.
        try { IndexChanged?.Invoke(); }
        catch (Exception ex) { YunjieLogger.Harvest.Warning($"IndexChanged 订阅方异常: {ex.Message}"); }
    }
}
