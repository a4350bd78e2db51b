/*
 * Resolves a game's parameter schema through a disk cache first, then a per-game semaphore, then a
 * network fetch chosen by the game's format. Advanced games read a manifest, its schema file and
 * concurrently fetched preset files. Other games use inline data, or else a JSON block embedded in
 * the play page's HTML. A fetched result is written back to the disk cache. Cancellation and
 * errors fall back to the inline data, or to an empty schema, without caching. A single shared
 * instance, created lazily or installed by Create, serves all callers.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

internal sealed class XmpSchemaService : IDisposable
{
    /// <summary>
    /// Static, so all instances share one client. Dispose does not touch it.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMilliseconds(CubitBarConstants.ApiTimeoutMs),
    };

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private static readonly Regex _xmpParamsRegex = new(
        @"/\*\s*@xmp-params\s*([\s\S]*?)\*/",
        RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>Per-gameId 并发锁，防止同一游戏被重复拉取</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _fetchLocks = new();

    private static XmpSchemaService? _instance;

    private bool _disposed;

    /// <summary>
    /// Created on first access unless Create or SetInstance has already installed an instance.
    /// </summary>
    internal static XmpSchemaService Instance => _instance ??= new XmpSchemaService();

    internal static void SetInstance(XmpSchemaService svc) => _instance = svc;

    private XmpSchemaService() { }

    internal static XmpSchemaService Create()
    {
        var svc = new XmpSchemaService();
        SetInstance(svc);
        return svc;
    }

    /// <summary>
    /// These caps are passed to FetchTextAsync: 1 MB for JSON files and 3 MB for play pages.
    /// </summary>
    private const int MaxJsonResponseBytes = 1 * 1024 * 1024;   // 1MB
    private const int MaxHtmlResponseBytes = 3 * 1024 * 1024;   // 3MB

    internal async Task<XmpGameSchema> GetSchemaAsync(XmpGameEntry game, CancellationToken ct = default)
    {
        // After Dispose the result is an empty schema, not the inline data.
        if (_disposed)
            return XmpGameSchema.Empty(game.Id, game.XmpVersion);

        // 优先走缓存（无锁快路径）
        var diskCache = TryLoadFromDiskCache(game.Id);
        if (diskCache != null)
        {
            CubitBarLogger.Schema.Debug($"Schema 磁盘缓存命中: {game.Id}");
            return diskCache;
        }

        // 缓存未命中：获取 per-gameId 锁，确保同一时刻只有一个拉取
        var sem = _fetchLocks.GetOrAdd(game.Id, _ => new SemaphoreSlim(1, 1));
        bool entered = false;
        try
        {
            // If ct is cancelled while waiting, WaitAsync throws out of this method with entered
            // still false, so the finally block does not release the semaphore.
            entered = await sem.WaitAsync(TimeSpan.FromSeconds(15), ct);
            if (!entered)
            {
                CubitBarLogger.Schema.Warning($"Schema 拉取锁等待超时: {game.Id}");
                // On a timeout the fallback result is returned without being cached.
                return BuildFromInlineOrEmpty(game);
            }

            // 持锁后 double-check 缓存（可能另一个线程刚写入）
            diskCache = TryLoadFromDiskCache(game.Id);
            if (diskCache != null) return diskCache;

            return await FetchSchemaAsync(game, ct);
        }
        finally
        {
            if (entered) sem.Release();
        }
    }

    private async Task<XmpGameSchema> FetchSchemaAsync(XmpGameEntry game, CancellationToken ct)
    {
        try
        {
            XmpGameSchema schema;

            // Advanced format always uses the manifest. Otherwise, inline params or presets win
            // over parsing the play page.
            if (game.Format == XmpFormat.Advanced)
                schema = await FetchV2SchemaAsync(game, ct);
            else if (game.ParamPreview?.Count > 0 || game.BuiltinPresets?.Count > 0)
            {
                schema = XmpGameSchema.FromInline(game);
                CubitBarLogger.Schema.Info($"Schema v1.0 内联加载完成: {game.Id} ({schema.Params.Count} 参数, {schema.BuiltinPresets.Count} 预设)");
            }
            else
                schema = await FetchV1HtmlSchemaAsync(game, ct);

            // Every schema that reaches this point is cached, including empty ones, such as an
            // Advanced game without a manifest URL. Those stay empty until the TTL expires or
            // InvalidateCache runs.
            SaveToDiskCache(game.Id, schema);
            return schema;
        }
        catch (OperationCanceledException)
        {
            CubitBarLogger.Schema.Debug($"Schema 拉取已取消: {game.Id}");
            return BuildFromInlineOrEmpty(game);
        }
        catch (Exception ex)
        {
            CubitBarLogger.Schema.Warning($"Schema 拉取失败: {game.Id} → {ex.GetType().Name}: {ex.Message}");
            return BuildFromInlineOrEmpty(game);
        }
    }

    private async Task<XmpGameSchema> FetchV2SchemaAsync(XmpGameEntry game, CancellationToken ct)
    {
        // The manifest URL also serves as the base for resolving the schema and preset paths.
        if (string.IsNullOrEmpty(game.ManifestAbsoluteUrl))
        {
            CubitBarLogger.Schema.Warning($"v2.0 游戏缺少 manifestUrl: {game.Id}");
            return XmpGameSchema.Empty(game.Id, game.XmpVersion);
        }

        CubitBarLogger.Schema.Info($"Schema v2.0 拉取开始: {game.Id}");

        var manifestJson = await FetchTextAsync(game.ManifestAbsoluteUrl, ct, MaxJsonResponseBytes);
        var manifest = JsonSerializer.Deserialize<XmpManifestRoot>(manifestJson, _jsonOpts);

        // A manifest without a params block yields an empty schema, and FetchSchemaAsync then
        // caches it.
        if (manifest?.Params == null)
        {
            CubitBarLogger.Schema.Warning($"manifest 无 params 块: {game.Id}");
            return XmpGameSchema.Empty(game.Id, game.XmpVersion);
        }

        var flatParams = new List<XmpParamDef>();
        var paramGroups = new List<XmpParamGroup>();

        // 解析 schema/default.json
        if (!string.IsNullOrEmpty(manifest.Params.SchemaFile))
        {
            var schemaUrl = ResolveUrl(game.ManifestAbsoluteUrl, manifest.Params.SchemaFile);
            var schemaJson = await FetchTextAsync(schemaUrl, ct, MaxJsonResponseBytes);
            var schemaFile = JsonSerializer.Deserialize<XmpSchemaFile>(schemaJson, _jsonOpts);

            if (schemaFile?.Groups != null)
            {
                foreach (var group in schemaFile.Groups)
                {
                    // Each group's list is added to the group as-is and also appended to the flat
                    // list, so Params contains every parameter of every group, in group order.
                    var groupParams = group.Params ?? new List<XmpParamDef>();
                    paramGroups.Add(new XmpParamGroup
                    {
                        Id        = group.Id,
                        Label     = group.Label,
                        Icon      = group.Icon,
                        Collapsed = group.Collapsed,
                        Params    = groupParams,
                    });
                    flatParams.AddRange(groupParams);
                }
            }
        }

        // 并发拉取所有预设文件
        var builtinPresets = new List<XmpPreset>();
        string? defaultPresetId = manifest.Params.DefaultPreset;

        if (manifest.Params.Presets?.Count > 0)
        {
            // All preset downloads start before any is awaited. Task.WhenAll keeps manifest order,
            // and each failed preset comes back null and is skipped.
            var presetTasks = manifest.Params.Presets
                .Select(ref_ => FetchPresetAsync(game, ref_, ct))
                .ToArray();
            var presetResults = await Task.WhenAll(presetTasks);
            foreach (var p in presetResults)
                if (p != null) builtinPresets.Add(p);
        }

        CubitBarLogger.Schema.Info($"Schema v2.0 加载完成: {game.Id} ({flatParams.Count} 参数, {builtinPresets.Count} 预设)");

        return new XmpGameSchema
        {
            GameId          = game.Id,
            XmpVersion      = game.XmpVersion,
            Params          = flatParams,
            ParamGroups     = paramGroups,
            BuiltinPresets  = builtinPresets,
            DefaultPresetId = defaultPresetId,
            Source          = "manifest",
        };
    }

    private async Task<XmpPreset?> FetchPresetAsync(XmpGameEntry game, XmpManifestPresetRef presetRef, CancellationToken ct)
    {
        // Entries with no file path are skipped instead of failing the whole schema.
        if (string.IsNullOrWhiteSpace(presetRef.File))
        {
            CubitBarLogger.Schema.Warning($"预设条目 '{presetRef.Id}' 的 file 字段为空，已跳过");
            return null;
        }
        try
        {
            var presetUrl  = ResolveUrl(game.ManifestAbsoluteUrl!, presetRef.File);
            var presetJson = await FetchTextAsync(presetUrl, ct, MaxJsonResponseBytes);
            var presetFile = JsonSerializer.Deserialize<XmpPresetFile>(presetJson, _jsonOpts);
            if (presetFile == null) return null;
            // The preset file's own id and label win, and the manifest entry only fills them in
            // when they are empty.
            if (string.IsNullOrEmpty(presetFile.Id))    presetFile.Id    = presetRef.Id;
            if (string.IsNullOrEmpty(presetFile.Label)) presetFile.Label = presetRef.Label;
            return presetFile.ToRuntimePreset(game.Id);
        }
        catch (Exception ex)
        {
            CubitBarLogger.Schema.Warning($"预设文件拉取失败: {presetRef.File} → {ex.Message}（已跳过）");
            return null;
        }
    }

    private async Task<XmpGameSchema> FetchV1HtmlSchemaAsync(XmpGameEntry game, CancellationToken ct)
    {
        var playUrl = game.PlayUrl;
        if (string.IsNullOrEmpty(playUrl))
            return XmpGameSchema.Empty(game.Id, game.XmpVersion);

        CubitBarLogger.Schema.Info($"Schema v1.0 HTML 解析开始: {game.Id} → {playUrl}");

        try
        {
            var html = await FetchTextAsync(playUrl, ct, MaxHtmlResponseBytes);
            // Only the first @xmp-params block in the page is used.
            var match = _xmpParamsRegex.Match(html);

            if (!match.Success)
            {
                CubitBarLogger.Schema.Debug($"HTML 中未找到 @xmp-params 块: {game.Id}");
                return XmpGameSchema.Empty(game.Id, game.XmpVersion);
            }

            var json     = match.Groups[1].Value.Trim();
            var paramDefs = JsonSerializer.Deserialize<List<XmpParamDef>>(json, _jsonOpts)
                            ?? new List<XmpParamDef>();

            CubitBarLogger.Schema.Info($"Schema v1.0 HTML 解析完成: {game.Id} ({paramDefs.Count} 参数)");

            // Wraps the parsed definitions in a new entry so FromInline can build the schema. Only
            // the id, version and params are carried over.
            return XmpGameSchema.FromInline(new XmpGameEntry
            {
                Id           = game.Id,
                XmpVersion   = game.XmpVersion,
                ParamPreview = paramDefs,
            });
        }
        catch (Exception ex) when (ex is not HttpRequestException and not OperationCanceledException)
        {
            CubitBarLogger.Schema.Warning($"HTML @xmp-params 解析失败: {game.Id} → {ex.Message}");
            return XmpGameSchema.Empty(game.Id, game.XmpVersion);
        }
    }

    /// <summary>使缓存失效（XMP 版本变化时调用）</summary>
    internal void InvalidateCache(string gameId)
    {
        // Deleting the file makes the next GetSchemaAsync miss the cache and fetch again. A failed
        // delete is only logged.
        var path = GetCachePath(gameId);
        try
        {
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
        }
        catch (Exception ex)
        {
            CubitBarLogger.Schema.Warning($"Schema 缓存删除失败: {ex.Message}");
        }
    }

    // ─── HTTP Helpers ─────────────────────────────────

    private async Task<string> FetchTextAsync(string url, CancellationToken ct,
        int maxBytes = 1 * 1024 * 1024)
    {
        using var response = await _http.GetAsync(url, ct);
        // Throws HttpRequestException for non-success status codes before the body is read.
        response.EnsureSuccessStatusCode();

        // 检查 Content-Length 防止巨大响应
        if (response.Content.Headers.ContentLength is { } len && len > maxBytes)
            throw new InvalidOperationException($"响应过大: {len / 1024}KB > {maxBytes / 1024}KB 限制 ({url})");

        var content = await response.Content.ReadAsStringAsync(ct);
        // 二次检查（某些 Content-Length 不可信时）
        if (content.Length > maxBytes)
            throw new InvalidOperationException($"响应过大: {content.Length / 1024}KB > {maxBytes / 1024}KB 限制 ({url})");

        return content;
    }

    private static string ResolveUrl(string baseUrl, string relative)
    {
        if (string.IsNullOrEmpty(relative)) return baseUrl;
        // Absolute http and https paths are returned as they are.
        if (relative.StartsWith("http://") || relative.StartsWith("https://")) return relative;
        try
        {
            var baseUri = new Uri(baseUrl);
            // Relative paths resolve against the base URL's folder, so ".../a/manifest.json" with
            // "presets/p1.json" becomes ".../a/presets/p1.json".
            return new Uri(baseUri, relative).AbsoluteUri;
        }
        catch (UriFormatException)
        {
            // 相对路径解析失败：使用简单拼接作为 fallback
            var lastSlash = baseUrl.LastIndexOf('/');
            // Fallback: keeps the base up to and including its last '/' and appends the relative
            // path. With no '/', it appends "/" and the relative path to the whole base.
            return (lastSlash >= 0 ? baseUrl[..(lastSlash + 1)] : baseUrl + "/") + relative;
        }
    }

    // ─── Disk Cache ───────────────────────────────────

    private static string GetCachePath(string gameId)
        => System.IO.Path.Combine(CubitBarConstants.SchemaCacheDir, $"{gameId}.json");

    private static XmpGameSchema? TryLoadFromDiskCache(string gameId)
    {
        var path = GetCachePath(gameId);
        if (!System.IO.File.Exists(path)) return null;

        var writeTimeUtc = System.IO.File.GetLastWriteTimeUtc(path);
        var age = DateTimeOffset.UtcNow - writeTimeUtc;
        // Age comes from the file's last write time. With a 60-minute TTL, a file written 61
        // minutes ago is ignored and the schema is fetched again.
        if (age.TotalMinutes > CubitBarConstants.SchemaCacheTtlMinutes) return null;

        try
        {
            var json = System.IO.File.ReadAllText(path);
            // Unreadable or malformed cache files return null here, which the callers treat as a
            // miss.
            return JsonSerializer.Deserialize<XmpGameSchema>(json, _jsonOpts);
        }
        catch (Exception ex)
        {
            CubitBarLogger.Schema.Warning($"Schema 磁盘缓存读取失败: {gameId} → {ex.Message}");
            return null;
        }
    }

    private static void SaveToDiskCache(string gameId, XmpGameSchema schema)
    {
        try
        {
            var dir = CubitBarConstants.SchemaCacheDir;
            if (!System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);

            var path = GetCachePath(gameId);
            // The schema is written to a temporary file and then moved over the target, so readers
            // see either the old file or the complete new one.
            var tmp  = path + ".tmp";
            var json = JsonSerializer.Serialize(schema, _jsonOpts);
            System.IO.File.WriteAllText(tmp, json);
            System.IO.File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            // A failed write is only logged, and the fetched schema is still returned to the
            // caller.
            CubitBarLogger.Schema.Warning($"Schema 磁盘缓存写入失败: {gameId} → {ex.Message}");
        }
    }

    // ─── Fallback Helpers ─────────────────────────────

    private static XmpGameSchema BuildFromInlineOrEmpty(XmpGameEntry game)
    {
        // Uses the same inline test as FetchSchemaAsync.
        if (game.ParamPreview?.Count > 0 || game.BuiltinPresets?.Count > 0)
            return XmpGameSchema.FromInline(game);
        return XmpGameSchema.Empty(game.Id, game.XmpVersion);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting the flag makes later GetSchemaAsync calls return empty schemas. The per-game
        // semaphores are then disposed and forgotten.
        _disposed = true;
        foreach (var sem in _fetchLocks.Values)
            sem.Dispose();
        _fetchLocks.Clear();
    }
}
