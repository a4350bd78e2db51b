/*
 * Supplies the XMP game library from three tiers in turn. First is an in-memory list kept five
 * minutes. Next is a JSON file in CubitBarConstants.CacheDir, trusted for LibraryCacheTtlHours
 * after its last write. Last is the library HTTP endpoint. Network fetches run one at a time
 * behind _fetchLock and check the file again after waiting. On success they write the file through
 * a temporary copy and refresh memory. A failed fetch falls back to memory, then to the file
 * regardless of TTL but no older than 30 days, then to an empty list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Plugins.CubitBar.Models;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services
{
    // XMP 游戏库服务：拉取 → JSON 磁盘缓存 → 24h 有效期
    internal sealed class GameLibraryService : IDisposable
    {
        /// <summary>
        /// Shared by all instances. Its timeout surfaces as a TaskCanceledException, which the
        /// fetch handles like cancellation.
        /// </summary>
        private static readonly HttpClient _http = new()
        {
            Timeout = TimeSpan.FromMilliseconds(CubitBarConstants.ApiTimeoutMs),
        };

        /// <summary>
        /// Static, so only the first instance adds headers to the shared client; later instances
        /// reuse them.
        /// </summary>
        private static bool _httpConfigured;

        private readonly string _cacheFile;
        // HTTP 响应体大小上限 — 防止服务端返回超大 JSON 撑爆内存
        private const int MaxResponseBytes = 4 * 1024 * 1024; // 4 MB
        // 备用警告/过期门限 — 过期 7 天警告，30 天直接弃用
        // 逻辑：正常流程联网→拉新刷盘→永远新鲜；断网时旧缓存总比没有强，只在极端陈旧时警告/弃用
        private static readonly TimeSpan StaleWarnAge = TimeSpan.FromDays(7);
        /// <summary>
        /// Applied only to fallback reads: a file last written 10 days ago is returned with a
        /// warning, one 31 days old is ignored.
        /// </summary>
        private static readonly TimeSpan StaleExpireAge = TimeSpan.FromDays(30);
        /// <summary>
        /// Set together with _memCacheTime. The list is returned by reference, so all callers share
        /// one instance.
        /// </summary>
        private List<XmpGameEntry>? _memCache;
        private DateTime _memCacheTime = DateTime.MinValue;

        // 线程安全 — 防止并发拉取导致重复请求
        private readonly SemaphoreSlim _fetchLock = new(1, 1);

        // 复用序列化选项 — API 返回 camelCase，JSON 文件用 PascalCase
        // 反序列化时统一用 PropertyNameCaseInsensitive 兜底
        private static readonly JsonSerializerOptions _jsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
        };

        // ─── XMP API 响应包装 ──────────────────────────────────────────
        private sealed class LibraryApiResponse
        {
            /// <summary>
            /// Maps the lowercase API keys; only Items is read when parsing.
            /// </summary>
            [JsonPropertyName("items")]
            public List<XmpGameEntry>? Items { get; set; }

            [JsonPropertyName("total")]
            public int Total { get; set; }

            [JsonPropertyName("pages")]
            public int Pages { get; set; }
        }

        public GameLibraryService()
        {
            // 全局静态配置只执行一次（线程安全：WPF 在 UI 线程构造）
            if (!_httpConfigured)
            {
                _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
                _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "CubitBar/1.0.0 BRINOTRO-TrayTool");
                _httpConfigured = true;
            }
            // A fixed file name, so every instance shares one cache file and one last-write time.
            _cacheFile = Path.Combine(CubitBarConstants.CacheDir, "library.json");
        }

        // ─── 公开 API ───────────────────────────────────────────────────

        // 获取游戏库：
        // 1. 内存缓存命中（5 分钟内）→ 直接返回
        // 2. 磁盘缓存有效（24h）→ 加载 JSON
        // 3. 否则拉取；任何阶段失败 → 返回内存缓存或空列表
        public async Task<List<XmpGameEntry>> GetAllAsync(CancellationToken ct = default)
        {
            // 1. 内存缓存（5 分钟内有效）— 避免每次调用都读磁盘
            if (_memCache != null && (DateTime.UtcNow - _memCacheTime).TotalMinutes < 5)
                return _memCache;

            // 2. 磁盘缓存（24h 有效）
            var diskData = TryLoadDiskCache();
            // The file is checked without the lock, so two callers can both miss and both reach
            // FetchAndCacheAsync, where the second finds the freshly written file.
            if (diskData != null)
            {
                _memCache = diskData;
                _memCacheTime = DateTime.UtcNow;
                return diskData;
            }

            // 3. 拉取（带锁防并发）
            return await FetchAndCacheAsync(ct);
        }

        // 预热磁盘缓存
        // 磁盘有效 → 立即返回；磁盘无效 → 阻塞拉取写盘
        public async Task EnsureCacheAsync(CancellationToken ct = default)
        {
            // A valid file skips the fetch without being loaded into memory; GetAllAsync loads it
            // later.
            if (IsDiskCacheValid()) return;
            await FetchAndCacheAsync(ct);
        }

        // 强制刷新：忽略所有缓存，直接拉新并覆盖磁盘
        public async Task<List<XmpGameEntry>> ForceRefreshAsync(CancellationToken ct = default)
        {
            // Clearing memory alone does not force a fetch, so force makes FetchAndCacheAsync
            // skip the disk cache less than 24 h old.
            _memCache = null;
            // Offline with memory cleared, the result falls back to the file up to 30 days old, or
            // an empty list.
            return await FetchAndCacheAsync(ct, force: true);
        }

        // ─── 拉取 + 写盘 ───────────────────────────────────────────────

        // 成功  → 写 JSON + 更新内存缓存 → 返回库数据
        // 失败  → 返回现有内存缓存 ?? 磁盘旧缓存 ?? 空列表
        private async Task<List<XmpGameEntry>> FetchAndCacheAsync(CancellationToken ct, bool force = false)
        {
            // 防止并发拉取导致重复请求 + 竞态覆盖 _memCache
            // 加超时防止无限阻塞
            bool entered = false;
            try
            {
                // A wait bounded at 10 seconds; on timeout the fallback chain answers instead of
                // sending a second request.
                entered = await _fetchLock.WaitAsync(TimeSpan.FromSeconds(10), ct);
                if (!entered)
                {
                    CubitBarLogger.Net.Warning("游戏库拉取：等待锁超时（10s），返回缓存/空列表");
                    return _memCache ?? TryLoadDiskCache(true) ?? new();
                }

                // 锁内重新检查磁盘缓存 — 其他线程可能刚写入成功
                var diskAfterLock = force ? null : TryLoadDiskCache();
                if (diskAfterLock != null)
                {
                    _memCache = diskAfterLock;
                    _memCacheTime = DateTime.UtcNow;
                    return diskAfterLock;
                }

                var sw = System.Diagnostics.Stopwatch.StartNew();
                const string apiUrl = "https://catalog-portal.example/api/play/library?pageSize=100&sort=newest";
                CubitBarLogger.Net.Info($"XMP 游戏库拉取开始: {apiUrl}");
                using var response = await _http.GetAsync(apiUrl, ct);
                // A non-2xx status throws HttpRequestException, which is caught below and answered
                // from the fallback chain.
                response.EnsureSuccessStatusCode();

                // 响应体积上限 — 防止服务端返回超大 JSON 撑爆内存
                if (response.Content.Headers.ContentLength is > MaxResponseBytes)
                {
                    // A declared length over 4,194,304 bytes is rejected before the body is read.
                    // With no Content-Length the pattern is false, and the body is read and
                    // measured below instead.
                    CubitBarLogger.Net.Warning($"游戏库响应过大: {response.Content.Headers.ContentLength / 1024}KB > {MaxResponseBytes / 1024}KB, 跳过缓存");
                    return _memCache ?? TryLoadDiskCache(true) ?? new();
                }

                var json = await response.Content.ReadAsStringAsync(ct);

                // Measured in characters after decoding, against the same 4,194,304 limit.
                if (json.Length > MaxResponseBytes)
                {
                    CubitBarLogger.Net.Warning($"游戏库响应体积超限: {json.Length / 1024}KB, 跳过缓存");
                    return _memCache ?? TryLoadDiskCache(true) ?? new();
                }
                // XMP API 返回 { "items": [...], "total": N, "pages": N }
                var games = ParseLibraryJson(json);
                sw.Stop();
                CubitBarLogger.Net.Info($"XMP 游戏库拉取完成: {games.Count} 条目, 耗时 {sw.ElapsedMilliseconds}ms");

                // 写磁盘缓存（PascalCase）— 用临时文件 + 原子替换，防止半截写
                var cacheJson = JsonSerializer.Serialize(games, _jsonOpts);
                // Write failures are logged inside and not thrown, so memory is still updated and
                // the fetched list returned.
                await WriteDiskCacheAtomicAsync(cacheJson);

                // 更新内存缓存
                _memCache = games;
                _memCacheTime = DateTime.UtcNow;

                return games;
            }
            catch (OperationCanceledException)
            {
                // An HttpClient timeout also arrives here and is logged at Debug, like a caller
                // cancel.
                CubitBarLogger.Net.Debug("游戏库拉取已取消");
                // 取消不是错误，返回缓存
                return _memCache ?? TryLoadDiskCache(true) ?? [];
            }
            catch (Exception ex)
            {
                CubitBarLogger.Net.Error($"游戏库拉取失败 → {ex.GetType().Name}: {ex.Message} → 回退磁盘缓存");
                return _memCache ?? TryLoadDiskCache(true) ?? [];
            }
            finally
            {
                // Released only when acquired, so a timed-out wait never releases another caller's
                // hold.
                if (entered) _fetchLock.Release();
            }
        }

        // ─── JSON 解析 ──────────────────────────────────────────────────

        // 解析 XMP API 返回的复杂 JSON
        // 格式: { "items": [...], "total": N, "pages": N } 或 直接数组
        private List<XmpGameEntry> ParseLibraryJson(string json)
        {
            // 检查是否以 [ 开头（可能直接是数组）
            if (json.TrimStart().StartsWith('['))
            {
                // The disk file is written as a bare array, so cache reads take this branch; API
                // responses may take either branch.
                var direct = JsonSerializer.Deserialize<List<XmpGameEntry>>(json, _jsonOpts);
                return direct ?? [];
            }

            // 包装对象格式
            var response = JsonSerializer.Deserialize<LibraryApiResponse>(json, _jsonOpts);
            // A wrapper without items, or a JSON null, gives an empty list. A body of the wrong
            // shape throws JsonException to the caller's catch.
            return response?.Items ?? [];
        }

        // ─── 磁盘缓存工具 ───────────────────────────────────────────────

        // 磁盘缓存是否在 24h 有效期内
        private bool IsDiskCacheValid()
        {
            if (!File.Exists(_cacheFile)) return false;
            // Age comes from the last write time; with a TTL of 24, a file written 23.9 hours ago
            // is valid and one written 24 hours ago is not.
            return (DateTime.UtcNow - File.GetLastWriteTimeUtc(_cacheFile)).TotalHours < CubitBarConstants.LibraryCacheTtlHours;
        }

        // 尝试从磁盘加载（ignoreExpiry=true 时忽略 24h 过期，只要文件存在就读）
        private List<XmpGameEntry>? TryLoadDiskCache(bool ignoreExpiry = false)
        {
            if (!File.Exists(_cacheFile)) return null;

            if (!ignoreExpiry && !IsDiskCacheValid()) return null;

            // 过期时间检查（仅在忽略有效期时生效）
            if (ignoreExpiry)
            {
                var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(_cacheFile);
                if (age > StaleExpireAge)
                {
                    CubitBarLogger.Net.Warning($"游戏库缓存过于陈旧 ({age.TotalDays:F0}天)，忽略并以空列表回退");
                    return null;
                }
                if (age > StaleWarnAge)
                    CubitBarLogger.Net.Warning($"游戏库缓存已 {age.TotalDays:F0} 天，数据可能过期（联网后自动更新）");
            }

            try
            {
                // Read synchronously on the calling thread. Read or parse errors become null, so
                // the caller moves on to the next fallback.
                var json = File.ReadAllText(_cacheFile);
                var games = ParseLibraryJson(json);
                CubitBarLogger.Net.Debug($"游戏库磁盘缓存加载: {games.Count} 条目");
                return games;
            }
            catch (Exception ex)
            {
                CubitBarLogger.Net.Warning($"游戏库磁盘缓存读取失败: {ex.Message}");
                return null;
            }
        }

        // 原子写缓存：写 .tmp → File.Move 覆盖旧文件
        // 若进程在写 tmp 时崩溃，下次启动时 .tmp 残留不影响正式缓存
        private async Task WriteDiskCacheAtomicAsync(string json)
        {
            // A fixed temporary name beside the cache file; a leftover from an earlier failure is
            // overwritten by the next write.
            var tmpPath = _cacheFile + ".tmp";
            try
            {
                // 确保缓存目录存在
                var dir = Path.GetDirectoryName(_cacheFile);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // 写 .tmp
                await File.WriteAllTextAsync(tmpPath, json);
                // 原子替换 — 已有文件会被覆盖，无则创建
                File.Move(tmpPath, _cacheFile, overwrite: true);
                CubitBarLogger.Net.Debug($"游戏库磁盘缓存已写入: {_cacheFile}");
            }
            catch (Exception ex)
            {
                CubitBarLogger.Net.Warning($"游戏库磁盘缓存写入失败: {ex.Message}");
                // 清理残留 .tmp（尽力而为）
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
            }
        }

        public void Dispose()
        {
            // Only the lock belongs to the instance; the static HttpClient stays alive for other
            // instances.
            _fetchLock.Dispose();
        }
    }
}
