/*
 * Finds .gguf model files under a models root and any extra external roots, and turns each into an
 * InstalledModel record. It also copies folders of models into the root and deletes models from
 * it. ScanAsync walks each root with EnumerateGguf and drops files that are too small or are later
 * split parts. BuildModel then either reuses a cached entry or reads the GGUF header, and lets a
 * JSON sidecar next to the file override some fields. Every scan rebuilds the cache from only the
 * files it found and writes it to the index file, so entries for vanished files drop out.
 * ImportFolderAsync and DeleteModelAsync work on the same split-part naming
 * ("-00001-of-00003.gguf") that the regexes below describe.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Text.Json;
namespace BRINOTRO.LocMind.Core;

/// <summary>
/// 本地模型库：扫描 Models 目录与已登记的外部目录中的 .gguf 文件，缓存元数据索引，
/// 支持导入（复制进 Models）与删除模型文件。
/// </summary>
public sealed class ModelLibrary
{
    /// <summary>
    /// Matches the tail of any split part, such as "-00002-of-00005.gguf", while FirstSplitRegex
    /// matches only part one. So "x-00001-of-00003.gguf" matches both and "x-00002-of-00003.gguf"
    /// matches only this one.
    /// </summary>
    private static readonly Regex SplitRegex = new(@"-\d{5}-of-\d{5}\.gguf$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex FirstSplitRegex = new(@"-00001-of-\d{5}\.gguf$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Cap on the number of models collected in one scan, checked before each new model is added.
    /// </summary>
    private const int MaxFiles = 3000;

    /// <summary>扫描设置中的模型根目录 + 外部目录。读取文件头元数据后写入索引缓存。</summary>
    public async Task<ModelScanResult> ScanAsync(
        string modelsRoot,
        IReadOnlyList<string> externalRoots,
        bool force = false,
        CancellationToken ct = default)
    {
        // With force the lookup cache starts empty, so BuildModel rereads every header; otherwise
        // the saved index is loaded.
        var result = new ModelScanResult();
        var cache = force
            ? new Dictionary<string, CachedModel>(StringComparer.OrdinalIgnoreCase)
            : await LoadCacheAsync(ct).ConfigureAwait(false);

        // The models root is searched four directory levels deep and external roots three. An
        // external root is left out when it equals modelsRoot, compared as a case-insensitive
        // string rather than as a normalized path.
        var roots = new List<(string Path, bool External)>();
        if (Directory.Exists(modelsRoot)) roots.Add((modelsRoot, false));
        foreach (var ext in externalRoots)
        {
            if (Directory.Exists(ext) && !ext.Equals(modelsRoot, StringComparison.OrdinalIgnoreCase))
                roots.Add((ext, true));
        }

        // Holds only the files seen in this scan; it is what gets saved, so it replaces the old
        // index rather than merging with it.
        var next = new Dictionary<string, CachedModel>(StringComparer.OrdinalIgnoreCase);
        // Stops a file from being counted twice when the same path string is reached from two
        // roots, for example an external root inside the models root.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (root, external) in roots)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                foreach (var file in EnumerateGguf(root, external ? 3 : 4))
                {
                    ct.ThrowIfCancellationRequested();
                    if (!visited.Add(file)) continue;
                    // The cap check ends only the current root's loop; later roots still run and
                    // each hits the check on its first new file.
                    if (result.Models.Count >= MaxFiles)
                    {
                        result.Warnings.Add($"模型数量超过 {MaxFiles}，已停止扫描");
                        break;
                    }
                    var fi = new FileInfo(file);
                    // Files smaller than 512 KiB (524,288 bytes), or gone since they were listed,
                    // are counted as skipped rather than treated as models.
                    if (!fi.Exists || fi.Length < 512 * 1024) { result.Skipped++; continue; }

                    var name = fi.Name;
                    var isSplit = SplitRegex.IsMatch(name);
                    var isFirstPart = FirstSplitRegex.IsMatch(name);
                    // 分片模型只保留第一片，其余跳过
                    if (isSplit && !isFirstPart) { result.Skipped++; continue; }

                    var sidecar = ReadSidecar(file);
                    // isFirstPart is passed as the multi-part flag, so it is true only for part
                    // one of a split model and false for single files.
                    var model = BuildModel(file, fi, root, external, isFirstPart, sidecar, cache, force);
                    result.Models.Add(model);
                    // Keyed by the enumerated path, while the stored entry carries the full path
                    // that LoadCacheAsync later uses as its key.
                    next[file] = CachedModel.From(model);
                }
            }
            catch (Exception ex)
            {
                // A failure inside one root becomes a warning and the scan carries on with the
                // next root.
                result.Warnings.Add($"扫描 {root} 失败：{ex.Message}");
                LmLog.Warn($"模型库扫描失败 {root}", ex);
            }
        }

        // 可用的排前面，再按修改时间倒序
        result.Models = result.Models
            .OrderByDescending(m => m.IsAvailable)
            .ThenByDescending(m => m.ModifiedUtc)
            .ToList();

        // Runs on every completed scan, including forced ones, so the index ends up holding
        // exactly this scan's files.
        await SaveCacheAsync(next, ct).ConfigureAwait(false);
        LmLog.Info($"模型库扫描完成：{result.Models.Count} 个，跳过 {result.Skipped}");
        return result;
    }

    private static InstalledModel BuildModel(
        string file, FileInfo fi, string root, bool external, bool isMultiPart,
        Sidecar? sidecar, Dictionary<string, CachedModel> cache, bool force)
    {
        // The full path serves as the cache key and as the input to StableId, so the same file
        // reached through different relative paths maps to one entry.
        var fullPath = Path.GetFullPath(file);

        // 命中缓存则跳过重读头元数据（模型文件头部很大，省 IO）
        if (!force && cache.TryGetValue(fullPath, out var cached)
            && cached.Size == fi.Length && cached.ModifiedTicks == fi.LastWriteTimeUtc.Ticks)
        {
            // A cache hit needs both the byte size and the last-write ticks to match. Sidecar
            // fields are still read fresh and take precedence over cached values.
            return new InstalledModel
            {
                Id = cached.Id,
                Path = fullPath,
                FileName = fi.Name,
                DisplayName = sidecar?.DisplayName ?? cached.DisplayName,
                SizeBytes = fi.Length,
                Quant = cached.Quant,
                ParamsB = cached.ParamsB,
                ContextLength = cached.ContextLength,
                BlockCount = cached.BlockCount,
                Architecture = cached.Architecture ?? string.Empty,
                Root = root,
                IsExternal = external,
                IsMultiPart = isMultiPart,
                SourceRepo = sidecar?.SourceRepo ?? cached.SourceRepo,
                License = sidecar?.License ?? cached.License,
                ModifiedUtc = fi.LastWriteTimeUtc,
                ScannedAt = DateTime.Now
            };
        }

        // Cache miss: the GGUF header is read for name, file type, parameter count, context length
        // and block count.
        var meta = GgufReader.Read(file);
        var quant = ModelMetrics.DetectQuant(fi.Name, meta.FileType);
        // A header count of 7,241,732,096 gives 7.24 after the rounding below. Without it the
        // billions come from the file name, and failing that from the file size and the quant's
        // bits per weight.
        var paramsB = meta.ParameterCount is > 0
            ? meta.ParameterCount.Value / 1_000_000_000.0
            : (ModelMetrics.ParseParamsB(fi.Name) ?? ModelMetrics.EstimateParamsB(fi.Length, quant.BitsPerWeight));
        // Display name priority: sidecar name, then the GGUF name, then a name cleaned from the
        // file name.
        var displayName = sidecar?.DisplayName;
        if (string.IsNullOrWhiteSpace(displayName))
            displayName = string.IsNullOrWhiteSpace(meta.Name) ? PrettifyName(fi.Name) : meta.Name;

        return new InstalledModel
        {
            Id = StableId(fullPath),
            Path = fullPath,
            FileName = fi.Name,
            DisplayName = displayName,
            SizeBytes = fi.Length,
            Quant = quant.Key,
            ParamsB = Math.Round(paramsB, 2),
            ContextLength = meta.ContextLength ?? 4096,
            BlockCount = meta.BlockCount ?? 32,
            Architecture = meta.Architecture ?? string.Empty,
            Root = root,
            IsExternal = external,
            IsMultiPart = isMultiPart,
            SourceRepo = sidecar?.SourceRepo,
            License = sidecar?.License,
            ModifiedUtc = fi.LastWriteTimeUtc,
            ScannedAt = DateTime.Now
        };
    }

    /// <summary>
    /// Depth-first walk using an explicit stack instead of recursion; the root is depth 0. Results
    /// are yielded lazily, so the caller's checks run between files, and a directory that cannot be
    /// listed is skipped silently.
    /// </summary>
    private static IEnumerable<string> EnumerateGguf(string root, int maxDepth)
    {
        var stack = new Stack<(string Dir, int Depth)>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            var (dir, depth) = stack.Pop();
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(dir, "*.gguf"); }
            catch { continue; }
            foreach (var f in files)
            {
                if (f.EndsWith(".part", StringComparison.OrdinalIgnoreCase)) continue;
                yield return f;
            }
            // Files at the depth limit are still returned, but the walk does not go below that
            // directory.
            if (depth >= maxDepth) continue;
            IEnumerable<string> subs;
            try { subs = Directory.EnumerateDirectories(dir); }
            catch { continue; }
            foreach (var sub in subs)
            {
                var name = Path.GetFileName(sub);
                // Skips tool and build directories by exact, case-sensitive name.
                if (name == ".git" || name == "node_modules" || name == "obj" || name == "bin") continue;
                try
                {
                    // 跳过符号链接 / 挂载点，避免环路
                    if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) != 0) continue;
                }
                catch { continue; }
                // Subdirectories are pushed in listing order and popped in reverse, so traversal
                // order is not alphabetical.
                stack.Push((sub, depth + 1));
            }
        }
    }

    /// <summary>从外部文件夹导入模型：把所有分片复制进 Models 目录，或仅扫描为外部来源。</summary>
    public async Task<IReadOnlyList<InstalledModel>> ImportFolderAsync(
        string folder, bool copyIntoLibrary, string modelsRoot,
        IProgress<ImportProgress>? progress, CancellationToken ct = default)
    {
        // Validation errors are thrown before any copying starts.
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("文件夹不存在");
        var files = EnumerateGguf(folder, 4).ToList();
        if (files.Count == 0) throw new InvalidOperationException("该文件夹中未找到 .gguf 模型文件");

        // 每个模型只取第一片（或单文件）作为候选，其余分片通过 FirstSplit 补齐
        var candidates = files.Where(f => !SplitRegex.IsMatch(f) || FirstSplitRegex.IsMatch(f)).ToList();
        if (candidates.Count == 0) throw new InvalidOperationException("只找到分片模型，暂不支持导入");

        if (!copyIntoLibrary)
        {
            // 不复制时只扫描该文件夹，结果标记为外部来源
            var scan = await ScanAsync(folder, Array.Empty<string>(), force: true, ct).ConfigureAwait(false);
            // The folder was scanned as the main root, which marks models non-external, so the
            // flag is set here afterwards. This forced scan also rewrites the index with only this
            // folder's entries.
            foreach (var m in scan.Models) m.IsExternal = true;
            return scan.Models;
        }

        Directory.CreateDirectory(modelsRoot);
        // With 4 candidates the loop reports 0, 25, 50 and 75 percent before each copy, and 100 is
        // reported after the loop.
        var total = Math.Max(1, candidates.Count);
        var index = 0;
        foreach (var source in candidates)
        {
            ct.ThrowIfCancellationRequested();
            index++;
            progress?.Report(new ImportProgress((index - 1) * 100.0 / total, "导入 " + Path.GetFileName(source) + "…"));

            // The target name is passed through SafeFileName, so it may differ from the source
            // name.
            var target = Path.Combine(modelsRoot, LocMindPaths.SafeFileName(Path.GetFileName(source)));
            // An existing target that looks different (by size or write time) forces a new name;
            // split models are renamed as a whole set so their parts stay matched.
            if (File.Exists(target) && !FilesEqual(source, target))
                target = FirstSplitRegex.IsMatch(target) ? UniqueSplitPath(target) : UniquePath(target);

            // A target that exists and looks identical is not copied again, but its remaining
            // parts and sidecar are still handled.
            if (!File.Exists(target))
                await CopyFileAsync(source, target, null, ct).ConfigureAwait(false);

            // 复制同批次的后续分片
            if (FirstSplitRegex.IsMatch(source))
                await CopyRemainingSplitsAsync(source, target, ct).ConfigureAwait(false);

            // 携带 sidecar
            var sc = ReadSidecar(source);
            if (sc != null) WriteSidecar(target, sc);
        }

        progress?.Report(new ImportProgress(100, "导入完成"));
        // Forced rescan of only the models root; its result is returned and it also becomes the
        // whole index.
        var rescan = await ScanAsync(modelsRoot, Array.Empty<string>(), force: true, ct).ConfigureAwait(false);
        return rescan.Models;
    }

    /// <summary>
    /// Takes the prefix and part count from part one's name. For "m-00001-of-00003.gguf" it looks
    /// for parts 2 and 3 in the same folder and skips any that are missing.
    /// </summary>
    private static async Task CopyRemainingSplitsAsync(string firstPart, string targetFirst, CancellationToken ct)
    {
        var dir = Path.GetDirectoryName(firstPart);
        if (string.IsNullOrEmpty(dir)) return;
        var name = Path.GetFileName(firstPart);
        var m = Regex.Match(name, @"^(.*)-00001-of-(\d{5})\.gguf$", RegexOptions.IgnoreCase);
        if (!m.Success) return;
        var prefix = m.Groups[1].Value;
        var count = int.Parse(m.Groups[2].Value);
        for (var i = 2; i <= count; i++)
        {
            var part = Path.Combine(dir, $"{prefix}-{i:00000}-of-{count:00000}.gguf");
            if (!File.Exists(part)) continue;
            // Swaps the part tail on the target path, so "t (2)-00001-of-00003.gguf" becomes "t
            // (2)-00002-of-00003.gguf" for part 2.
            var target = FirstSplitRegex.Replace(targetFirst, $"-{i:00000}-of-{count:00000}.gguf");
            // Later parts take the first part's target name with their own part number. A part
            // already present with that name is not copied again.
            if (!File.Exists(target))
                await CopyFileAsync(part, target, null, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Called only for targets that match the first-part pattern; the match is used without
    /// checking it.
    /// </summary>
    private static string UniqueSplitPath(string target)
    {
        var dir = Path.GetDirectoryName(target)!;
        var m = Regex.Match(Path.GetFileName(target), @"^(.*)-00001-of-(\d{5})\.gguf$", RegexOptions.IgnoreCase);
        var count = int.Parse(m.Groups[2].Value);
        // "llama-00001-of-00003.gguf" becomes "llama (2)-00001-of-00003.gguf", but a suffix is
        // taken only if none of its 3 part names exists yet. After 999 tries a GUID is added to
        // the prefix instead.
        for (var i = 2; i < 1000; i++)
        {
            var prefix = $"{m.Groups[1].Value} ({i})";
            if (!Enumerable.Range(1, count).Any(p => File.Exists(Path.Combine(dir, $"{prefix}-{p:00000}-of-{count:00000}.gguf"))))
                return Path.Combine(dir, $"{prefix}-00001-of-{count:00000}.gguf");
        }
        return Path.Combine(dir, $"{m.Groups[1].Value}-{Guid.NewGuid():N}-00001-of-{count:00000}.gguf");
    }

    private static async Task CopyFileAsync(string source, string target, IProgress<double>? progress, CancellationToken ct)
    {
        // Data goes to a ".importing" temp file first, so the target name only appears once the
        // full copy succeeds.
        var tmp = target + ".importing";
        try
        {
            // 1 MiB buffers with sequential, asynchronous I/O; reads and writes both observe the
            // cancellation token.
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            await using (var output = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                var buffer = new byte[1024 * 1024];
                long done = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
                    if (read <= 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    // Percent of the source length copied so far; nothing is reported for an empty
                    // source.
                    if (input.Length > 0) progress?.Report(done * 100.0 / input.Length);
                }
                await output.FlushAsync(ct).ConfigureAwait(false);
            }
            // File.Move without overwrite throws if the destination exists, so any existing target
            // is deleted first.
            if (File.Exists(target)) File.Delete(target);
            File.Move(tmp, target);
            // Copying the source's write time lets FilesEqual treat a later import of the same
            // file as already present.
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
        }
        catch
        {
            // On any failure, including cancellation, the partial temp file is removed as far as
            // possible and the original exception is rethrown.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// "model.gguf" becomes "model (2).gguf", then "(3)", up to 999; after that a GUID is appended.
    /// </summary>
    private static string UniquePath(string target)
    {
        var dir = Path.GetDirectoryName(target)!;
        var name = Path.GetFileNameWithoutExtension(target);
        var ext = Path.GetExtension(target);
        for (var i = 2; i < 1000; i++)
        {
            var c = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(c)) return c;
        }
        return Path.Combine(dir, $"{name}-{Guid.NewGuid():N}{ext}");
    }

    /// <summary>
    /// Files count as equal by length and last-write time only, not by content. Any error returns
    /// false, which leads to a renamed copy.
    /// </summary>
    private static bool FilesEqual(string a, string b)
    {
        try
        {
            var fa = new FileInfo(a);
            var fb = new FileInfo(b);
            return fa.Length == fb.Length && fa.LastWriteTimeUtc == fb.LastWriteTimeUtc;
        }
        catch { return false; }
    }

    /// <summary>删除模型文件（连同分片和 sidecar）。仅允许删除 Models 目录内的文件。</summary>
    public async Task DeleteModelAsync(InstalledModel model, string modelsRoot, CancellationToken ct = default)
    {
        // Models outside modelsRoot, or marked external, are left alone without an error.
        if (!model.IsExternal && LocMindPaths.IsUnder(model.Path, modelsRoot))
        {
            try
            {
                if (File.Exists(model.Path)) File.Delete(model.Path);
                TryDelete(model.Path + ".brinotro.json");
                // 同批次分片
                if (model.IsMultiPart)
                {
                    var dir = Path.GetDirectoryName(model.Path);
                    if (dir != null)
                    {
                        // Strips the part tail from the name without extension, so
                        // "m-00001-of-00003" yields the prefix "m".
                        var prefix = Regex.Replace(
                            Path.GetFileNameWithoutExtension(model.Path), @"-00001-of-\d{5}$", "",
                            RegexOptions.IgnoreCase);
                        // The exact-prefix regex keeps the wider glob from catching other models,
                        // such as "m-extra-00001-of-00003.gguf" when deleting "m".
                        var partRegex = new Regex("^" + Regex.Escape(prefix) + @"-\d{5}-of-\d{5}\.gguf$", RegexOptions.IgnoreCase);
                        foreach (var part in Directory.EnumerateFiles(dir, prefix + "-*.gguf"))
                            if (partRegex.IsMatch(Path.GetFileName(part))) TryDelete(part);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the main file or the folder listing are wrapped in an IOException,
                // while failures on single parts or the sidecar are swallowed by TryDelete.
                throw new IOException("删除模型失败：" + ex.Message, ex);
            }
        }
        // All work above is synchronous; this only keeps the awaitable signature.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <summary>写入/更新模型 sidecar（模型来源 / 显示名等，不修改 GGUF 本体）。</summary>
    public static void WriteSidecar(string modelPath, Sidecar sidecar)
    {
        try
        {
            var json = JsonSerializer.Serialize(sidecar, AtomicFile.JsonOptions);
            // Saved as "<model path>.brinotro.json" in UTF-8 without a byte-order mark; a failure
            // is logged and not thrown.
            File.WriteAllText(modelPath + ".brinotro.json", json, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            LmLog.Warn("写入模型来源信息失败", ex);
        }
    }

    private static Sidecar? ReadSidecar(string modelPath)
    {
        try
        {
            var p = modelPath + ".brinotro.json";
            if (!File.Exists(p)) return null;
            // A missing, unreadable or malformed sidecar returns null and is treated as no
            // sidecar.
            return JsonSerializer.Deserialize<Sidecar>(File.ReadAllText(p), AtomicFile.JsonOptions);
        }
        catch { return null; }
    }

    private static string StableId(string path)
    {
        // The full path is lower-cased before SHA-1 hashing, so paths that differ only in case
        // share an ID. Moving the file changes the ID.
        var bytes = System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
        // Keeps the first 16 hex characters, which is 64 bits of the hash.
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    private static string PrettifyName(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        // 去掉量化标记与分片后缀，让展示更干净
        name = Regex.Replace(name, @"(?i)[-_.]?(IQ\d+[_A-Z0-9]+|Q\d+_K_[SML]|Q\d+_K|Q\d+_\d|BF16|F16|F32)", " ");
        name = name.Replace('_', ' ').Replace('-', ' ').Trim();
        name = Regex.Replace(name, @"\s+", " ");
        // If stripping leaves nothing, the raw name without extension is used.
        return string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(fileName) : name;
    }

    // ── 索引缓存：models-index.json ──────────────────────

    private async Task<Dictionary<string, CachedModel>> LoadCacheAsync(CancellationToken ct)
    {
        try
        {
            // No file or empty text means an empty cache, which just forces header reads.
            var json = await AtomicFile.ReadAllTextOrNullAsync(LocMindPaths.LibraryIndexFile, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, CachedModel>(StringComparer.OrdinalIgnoreCase);
            var file = JsonSerializer.Deserialize<LibraryCacheFile>(json, AtomicFile.JsonOptions);
            // Duplicate paths in the file make ToDictionary throw; the catch below then returns an
            // empty cache.
            return file?.Models?.ToDictionary(m => m.Path, m => m, StringComparer.OrdinalIgnoreCase)
                   ?? new Dictionary<string, CachedModel>(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            return new Dictionary<string, CachedModel>(StringComparer.OrdinalIgnoreCase);
        }
    }

    private async Task SaveCacheAsync(Dictionary<string, CachedModel> cache, CancellationToken ct)
    {
        try
        {
            // Schema is written as 1 and is not checked when loading.
            var file = new LibraryCacheFile { Schema = 1, ScannedAt = DateTime.Now, Models = cache.Values.ToList() };
            var json = JsonSerializer.Serialize(file, AtomicFile.JsonOptions);
            await AtomicFile.WriteAllTextAsync(LocMindPaths.LibraryIndexFile, json, ct).ConfigureAwait(false);
        }
        catch
        {
            // 索引是缓存，写失败不影响功能
        }
    }

    private static void TryDelete(string path)
    {
        // Missing files and delete errors are both ignored.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    // ── Sidecar / 缓存数据结构 ──────────────────────────

    public sealed class Sidecar
    {
        /// <summary>
        /// BuildModel reads only DisplayName, SourceRepo and License from a sidecar; the other
        /// fields are stored but not used by the scan.
        /// </summary>
        public string? DisplayName { get; set; }
        public string? SourceRepo { get; set; }
        public string? License { get; set; }
        public DateTime? DownloadedAt { get; set; }
        public string? Quant { get; set; }
        public double? ParamsB { get; set; }
    }

    internal sealed class LibraryCacheFile
    {
        /// <summary>
        /// Layout of the index file that SaveCacheAsync writes and LoadCacheAsync reads.
        /// </summary>
        public int Schema { get; set; }
        public DateTime ScannedAt { get; set; }
        public List<CachedModel> Models { get; set; } = new();
    }

    internal sealed class CachedModel
    {
        /// <summary>
        /// Full model path, used as the lookup key after loading.
        /// </summary>
        public string Path { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public long Size { get; set; }
        /// <summary>
        /// Last-write time in UTC ticks; together with Size it decides whether a cached entry is
        /// reused.
        /// </summary>
        public long ModifiedTicks { get; set; }
        public string Quant { get; set; } = "GGUF";
        public double ParamsB { get; set; }
        public int ContextLength { get; set; } = 4096;
        public int BlockCount { get; set; } = 32;
        public string? Architecture { get; set; }
        public string? SourceRepo { get; set; }
        public string? License { get; set; }

        /// <summary>
        /// Copies the built model back into cache form; ModifiedTicks comes from the file's
        /// last-write UTC time, the same value BuildModel compares against.
        /// </summary>
        public static CachedModel From(InstalledModel m) => new()
        {
            Path = m.Path,
            Id = m.Id,
            DisplayName = m.DisplayName,
            Size = m.SizeBytes,
            ModifiedTicks = m.ModifiedUtc.Ticks,
            Quant = m.Quant,
            ParamsB = m.ParamsB,
            ContextLength = m.ContextLength,
            BlockCount = m.BlockCount,
            Architecture = m.Architecture,
            SourceRepo = m.SourceRepo,
            License = m.License
        };
    }
}
