/*
 * Serves the JavaScript bridge that gets injected into the web view. It tries an in-memory copy
 * first, then a conditional HTTP download checked by ETag, then the copy on disk, and finally an
 * embedded minimal script. GetBridgeJsAsync is the entry point: BuildV2InjectionScriptAsync wraps
 * its result in a run-once guard, and WarmUpAsync calls it on a pool thread so the first fetch can
 * finish early. A single-slot semaphore lets one caller download at a time, and the result is
 * published to the memory field with volatile writes. On disk, the script sits next to a sibling
 * ".etag" file that holds the last validator.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

/// <summary>
/// Bridge.js 缓存服务（v2.1.5）。
///
/// 其职责：
/// 1. 优先读内存缓存，其次读磁盘缓存
/// 2. 尝试从 melbeno 更新（HTTP ETag 增量校验）
/// 3. 缓存未命中时降级到内嵌最小垫片，不影响 WebView2 启动
/// 4. 线程安全：后台获取 Bridge.js 时另一线程若读到旧缓存不会混乱
/// </summary>
internal sealed class BridgeCacheService : IDisposable
{
    // ── 单例 ───────────────────────────────────────────────────
    private static BridgeCacheService? _instance;
    /// <summary>
    /// The instance is created on first access. Create replaces it through SetInstance, so later
    /// reads of Instance return the newly created service.
    /// </summary>
    internal static BridgeCacheService Instance => _instance ??= new BridgeCacheService();

    // ── 状态 ───────────────────────────────────────────────────
    private string? _cachedBridgeJs;
    /// <summary>
    /// Once set, GetBridgeJsAsync returns the embedded fallback and no longer touches the cache or
    /// the semaphore.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Only one slot exists, so at most one caller runs DownloadOrLoadAsync at a time, and waiters
    /// either get the slot or time out.
    /// </summary>
    private readonly SemaphoreSlim _downloadLock = new(1, 1);
    /// <summary>
    /// The client is static, so every instance shares it, and Dispose does not dispose it. The
    /// 10-second request timeout is below the 12-second lock wait, so a waiter can normally still
    /// get the lock after a stalled download gives up.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private BridgeCacheService() { }

    internal static BridgeCacheService Create()
    {
        var svc = new BridgeCacheService();
        SetInstance(svc);
        return svc;
    }

    internal static void SetInstance(BridgeCacheService svc) => _instance = svc;

    // ── 公开 API ─────────────────────────────────────────────────

    /// <summary>
    /// 获取 bridge.js 内容。
    /// - 优先返回内存缓存
    /// - 其次读磁盘缓存
    /// - 缓存缺失时触发后台下载
    /// - 若全部失败，返回内嵌最小垫片（不会让启动挂住）
    /// </summary>
    internal async Task<string> GetBridgeJsAsync(CancellationToken ct = default)
    {
        // After Dispose the semaphore no longer exists, so this returns before any code could wait
        // on it.
        if (_disposed) return MinimalBridgeFallback;

        // 1. 内存缓存命中
        var cached = Volatile.Read(ref _cachedBridgeJs);
        // This fast path reads without the lock. Volatile.Read guarantees that a string stored by
        // another thread is seen completely or not at all.
        if (cached is not null) return cached;

        // 2. 磁盘缓存 + 后台更新（带超时，不阻塞启动）
        bool entered = false;
        try
        {
            // This returns false on timeout. If ct is cancelled, WaitAsync throws, entered stays
            // false, and the finally block does not release.
            entered = await _downloadLock.WaitAsync(TimeSpan.FromSeconds(12), ct);
            if (!entered)
            {
                // 超时，返回磁盘缓存或最小垫片
                return LoadFromDiskOrFallback();
            }

            // Double-check 内存缓存
            var again = Volatile.Read(ref _cachedBridgeJs);
            // Another caller may have filled the cache while this one waited, so checking again
            // avoids a second download.
            if (again is not null) return again;

            var result = await DownloadOrLoadAsync(ct);
            // The fallback is not stored, so the next call tries the network again. A disk or
            // downloaded copy is kept for the rest of the process.
            if (result != MinimalBridgeFallback)
                Volatile.Write(ref _cachedBridgeJs, result);
            return result;
        }
        finally
        {
            // The semaphore is released only if it was acquired. Releasing an unacquired
            // single-slot semaphore throws SemaphoreFullException.
            if (entered) _downloadLock.Release();
        }
    }

    /// <summary>
    /// 获取 Bridge.js 内容，并包装为 V2 内置注入脚本。
    /// 固定流程：IIFE → 单例防重注入 → bridge.js。
    /// </summary>
    internal async Task<string> BuildV2InjectionScriptAsync(
        CancellationToken ct = default)
    {
        // The result is
        // "(function(){if(window.__XMP_HOST_BRIDGE__)return;window.__XMP_HOST_BRIDGE__=true;" +
        // bridge + "})();", so a second injection into the same window returns before running the
        // bridge again.
        var bridge = await GetBridgeJsAsync(ct);
        return
            $"(function(){{" +
            $"if(window.__XMP_HOST_BRIDGE__)return;" +
            $"window.__XMP_HOST_BRIDGE__=true;" +
            bridge +
            $"}})();";
    }

    /// <summary>
    /// 后台预热：SplashWindow 显示期间调用，不阻塞主线程。
    /// </summary>
    internal void WarmUpAsync()
    {
        // The method returns at once and cannot be awaited. Failures are only logged, and a later
        // GetBridgeJsAsync call retries.
        _ = Task.Run(async () =>
        {
            try { await GetBridgeJsAsync(); }
            catch (Exception ex)
            { CubitBarLogger.BridgeCache.Warning($"BridgeCacheService 预热失败: {ex.Message}"); }
        });
    }

    // ── 后台下载 ─────────────────────────────────────────────────

    private async Task<string> DownloadOrLoadAsync(CancellationToken ct)
    {
        var cachePath = CubitBarConstants.BridgeJsCachePath;
        var etagPath = cachePath + ".etag";

        // Trim drops any surrounding whitespace or newline from the file. With no ETag file, the
        // request carries no If-None-Match and is unconditional.
        string? existingEtag = File.Exists(etagPath)
            ? File.ReadAllText(etagPath).Trim()
            : null;

        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Get, "https://melbeno.example/xmplay/bridge.js");

            // TryAddWithoutValidation sends the stored tag exactly as saved, quotes included,
            // without header parsing.
            if (!string.IsNullOrEmpty(existingEtag))
                req.Headers.TryAddWithoutValidation("If-None-Match", existingEtag);

            using var resp = await _http.SendAsync(req, ct);

            // A 304 response means the server copy still matches the stored ETag, so the script is
            // read from disk instead.
            if (resp.StatusCode == HttpStatusCode.NotModified)
            {
                CubitBarLogger.BridgeCache.Debug("Bridge.js ETag 匹配，使用磁盘缓存");
                return LoadFromDiskOrFallback();
            }

            // Any other non-2xx status throws HttpRequestException, which the catch below turns
            // into a disk read or the fallback.
            resp.EnsureSuccessStatusCode();
            var content = await resp.Content.ReadAsStringAsync(ct);

            // A body that is blank or shorter than 100 characters is rejected. The existing script
            // and ETag files are left as they were.
            if (string.IsNullOrWhiteSpace(content) || content.Length < 100)
            {
                CubitBarLogger.BridgeCache.Warning("Bridge.js 下载内容异常，使用旧缓存或降级");
                return LoadFromDiskOrFallback();
            }

            EnsureCacheDir();
            // The script is written before the ETag. If the ETag write then throws, the catch
            // reads back the script that was just written.
            File.WriteAllText(cachePath, content);

            var newEtag = resp.Headers.ETag?.Tag;
            if (!string.IsNullOrEmpty(newEtag))
                File.WriteAllText(etagPath, newEtag);

            CubitBarLogger.BridgeCache.Info($"Bridge.js 已更新: {content.Length} 字符");
            return content;
        }
        catch (Exception ex)
        {
            CubitBarLogger.BridgeCache.Warning(
                $"Bridge.js 下载失败: {ex.Message}，降级使用本地缓存");
            // Every exception ends here, including cancellation through ct, so a cancelled
            // download returns disk content or the fallback instead of throwing.
            return LoadFromDiskOrFallback();
        }
    }

    // ── 本地文件读取 ─────────────────────────────────────────────

    private static string LoadFromDiskOrFallback()
    {
        var path = CubitBarConstants.BridgeJsCachePath;
        // A missing, unreadable, or whitespace-only file all fall through to the fallback. Read
        // errors are swallowed.
        if (File.Exists(path))
        {
            try
            {
                var content = File.ReadAllText(path);
                if (!string.IsNullOrWhiteSpace(content)) return content;
            }
            catch { /* 读取失败降级 */ }
        }

        // 磁盘失败 → 返回最小垫片（保证 SDK 握手链可以建立，不会挂住启动）
        CubitBarLogger.BridgeCache.Warning(
            "Bridge.js 磁盘缓存不可用，使用内嵌最小降级垫片");
        return MinimalBridgeFallback;
    }

    private static void EnsureCacheDir()
    {
        var dir = CubitBarConstants.CacheDir;
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
    }

    // ── 内嵌最小垫片（bridge.js 完全不可用时的最后一条路）────────
    // 与 GetBridgeJsAsync 的磁盘失败分支配对：磁盘读取也失败时进入此路。
    private const string MinimalBridgeFallback = """
        (function(){
          'use strict';
          var TARGET=window.parent;
          var send=function(m){TARGET.postMessage(m,'*');};
          window.__XMP_PARAMS__={};
          window.addEventListener('message',function(e){
            if(!e.data||e.data.type!=='xmp_param')return;
            window.__XMP_PARAMS__=Object.assign({},window.__XMP_PARAMS__,e.data.params);
            window.dispatchEvent(new CustomEvent('xmp_param_update',{detail:e.data.params}));
          });
          send({type:'xmp_ready',ts:Date.now()});
          if(typeof window.__XMP_READY__==='function'){setTimeout(window.__XMP_READY__,0);}
        })();
        """;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _downloadLock.Dispose();
    }
}
