/*
 * Turns book exports from the site in a WebView2 page into stored harvests through two paths:
 * downloads the page starts, and session requests the tray makes itself. Attach subscribes the
 * download and web-message handlers. An accepted download is redirected to a random staging file,
 * and when it finishes PromoteStagedFile reads it, adds metadata and passes it to
 * YunjieHarvestStore. RefreshCloudBooksAsync and HarvestBookAsync run synchronous requests inside
 * the page and unwrap the script results with the static parsers. Results go back to the host
 * through the On* callbacks, which Dispose clears along with both subscriptions.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Bridge;

/// <summary>
/// 成书落地桥接（BD-7）。
///
/// 只使用两条 WebView2 官方通道：
///  1. DownloadStarting 截获 —— 页面点「导出」触发的下载由此接管，读暂存文件落地；
///  2. 会话 API 拉取 —— 走 GET /internal/yunjie/books/{id}/export?format=...，
///     站点自身复用登录 cookie，托盘只搬字节。
/// 不解析登录态、不模拟登录、不接触凭据。
/// </summary>
internal sealed class YunjieHarvestBridge : IDisposable
{
    /// <summary>
    /// Nullable because Dispose clears it; the public async methods check it first and return early
    /// once it is cleared.
    /// </summary>
    private CoreWebView2? _core;
    /// <summary>
    /// Settings are read through a delegate on each use, so changes to AutoHarvest or
    /// HarvestFormats apply to the next download or harvest without reattaching.
    /// </summary>
    private readonly Func<Models.YunjieSettings> _settings;
    private readonly Func<string> _currentSectionId;

    /// <summary>一次落地完成（成功或失败）后回调，宿主据此刷新 UI / 转发服务器。</summary>
    public Action<Services.HarvestOutcome, string>? OnHarvested { get; set; }
    /// <summary>云端书目拉取完成后回调（宿主刷新书目区）。</summary>
    public Action<CloudBooksResult>? OnCloudBooks { get; set; }
    /// <summary>HMR 已拦截自动刷新后回调，原始 JSON 交宿主解析为托盘事件。</summary>
    public Action<string>? OnHmrMessage { get; set; }
    /// <summary>站点进入/离开后台长任务时回调（yj.task），参数为任务标签。</summary>
    public Action<string>? OnTaskState { get; set; }

    /// <summary>
    /// Private, so every instance comes from Attach and has both handlers subscribed.
    /// </summary>
    private YunjieHarvestBridge(Func<Models.YunjieSettings> settings, Func<string> currentSectionId)
    {
        _settings = settings;
        _currentSectionId = currentSectionId;
    }

    /// <summary>挂载到 CoreWebView2 之后调用，订阅下载与页面消息两个事件。</summary>
    public static YunjieHarvestBridge Attach(CoreWebView2 core,
        Func<Models.YunjieSettings> settings, Func<string> currentSectionId)
    {
        var bridge = new YunjieHarvestBridge(settings, currentSectionId) { _core = core };
        core.DownloadStarting += bridge.OnDownloadStarting;
        core.WebMessageReceived += bridge.OnWebMessageReceived;
        YunjieLogger.Harvest.Debug("落地桥已附加");
        return bridge;
    }

    /// <summary>
    /// Any return before e.Handled is set leaves the download to WebView2's normal behaviour. This
    /// covers a disallowed extension, AutoHarvest being off, and any exception.
    /// </summary>
    private void OnDownloadStarting(object? _, CoreWebView2DownloadStartingEventArgs e)
    {
        try
        {
            var op = e.DownloadOperation;
            var uri = op.Uri;
            var suggestedName = Path.GetFileName(op.ResultFilePath);
            var ext = Path.GetExtension(suggestedName);

            // The extension is lowercased before the lookup, so "Book.JSON" is checked as ".json".
            var allowed = YunjieConstants.AllowedHarvestExtensions.Contains(ext.ToLowerInvariant());
            if (!allowed)
            {
                YunjieLogger.Harvest.Debug($"下载未接管（扩展名 {ext}）: {YunjieLogger.SafeUrl(uri)}");
                return;
            }

            var settings = _settings();
            if (!settings.AutoHarvest)
            {
                YunjieLogger.Harvest.Debug("自动落地已关闭，下载交回默认行为");
                return;
            }

            // 截获：把目标路径导向随机暂存文件，避免与将来托盘自己的文件名冲突
            var bookId = ExtractBookIdFromExportUrl(uri);
            var title = Path.GetFileNameWithoutExtension(suggestedName);
            if (string.IsNullOrWhiteSpace(title)) title = "未命名书稿";
            // The book id comes from the URL first, then from the sanitized file title, and
            // finally from "unknown". For example, ".../books/abc/export" gives "abc".
            bookId ??= Services.YunjieHarvestStore.SanitizeBookId(title) ?? "unknown";

            var stagingDir = Path.Combine(YunjieConstants.CacheDir, "downloads");
            Directory.CreateDirectory(stagingDir);
            // The staging name is a 32-hex-digit GUID plus the original extension, or ".txt" when
            // there is none. This lets parallel downloads of the same book never share a file.
            var staging = Path.Combine(stagingDir, $"{Guid.NewGuid():N}" +
                                                   (string.IsNullOrEmpty(ext) ? ".txt" : ext));
            e.ResultFilePath = staging;
            // Handled hides WebView2's own download UI. The download itself continues, writing to
            // the staging path.
            e.Handled = true;

            var fmt = Services.YunjieHarvestStore.FormatOfExtension(ext);
            // The section id and the other locals are captured now, at interception time, so a
            // section switch during the download does not change where the finished file is
            // attributed.
            var sectionId = _currentSectionId();

            // 下载状态变化：完成后转正落地，取消/中断则清理暂存
            op.StateChanged += (s, _) =>
            {
                if (s is not CoreWebView2DownloadOperation dl) return;
                // StateChanged can fire while the download is still running; only a final state
                // leads to promoting or deleting the file.
                if (dl.State == CoreWebView2DownloadState.InProgress) return;
                if (dl.State == CoreWebView2DownloadState.Completed)
                {
                    PromoteStagedFile(staging, bookId, title, fmt, sectionId);
                }
                else
                {
                    // Any final state other than Completed, such as an interruption, discards the
                    // staging file without calling OnHarvested.
                    YunjieLogger.Harvest.Warning($"下载未完成（{dl.State}），已放弃落地");
                    TryDelete(staging);
                }
            };

            YunjieLogger.Harvest.Info($"下载已接管 → 暂存待落地: 《{title}》[{fmt}] bookId={bookId}");
        }
        catch (Exception ex)
        {
            // 截获异常绝不可把用户的下载也卡死：放弃接管，让默认行为继续
            YunjieLogger.Harvest.Warning($"下载截获异常（已放行默认行为）: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs on the download's StateChanged callback. Any failure is reported through OnHarvested
    /// with the file-name title rather than thrown.
    /// </summary>
    private void PromoteStagedFile(string staging, string bookId, string title,
        Models.HarvestFormat fmt, string sectionId)
    {
        try
        {
            if (!File.Exists(staging))
            {
                YunjieLogger.Harvest.Warning("暂存文件不存在，落地放弃");
                return;
            }
            var info = new FileInfo(staging);
            // The size is checked from file metadata before ReadAllBytes, so an oversized file is
            // never loaded into memory.
            if (info.Length > YunjieConstants.MaxHarvestFileBytes)
            {
                YunjieLogger.Harvest.Warning(
                    $"暂存文件 {Services.YunjieHarvestStore.FormatSize(info.Length)} 超上限，落地放弃");
                TryDelete(staging);
                OnHarvested?.Invoke(Services.HarvestOutcome.Fail("文件超过大小上限"), title);
                return;
            }

            var bytes = File.ReadAllBytes(staging);
            // 头信息优先从内容取（站点导出 JSON 自带 title/genre/totalWordCount）
            var (innerTitle, genre, words) = TryEnrichFromContent(bytes, fmt, title);

            // The store receives the title taken from the content when one was found. The host's
            // callback gets that same title.
            var writeOutcome = Services.YunjieHarvestStore.Instance.Write(
                bookId, innerTitle, fmt, bytes,
                Models.HarvestChannel.DownloadIntercept,
                _settings(), genre: genre, wordCount: words, sourceSectionId: sectionId);

            // The staging file is removed after Write returns, whether the write succeeded or
            // failed.
            TryDelete(staging);
            OnHarvested?.Invoke(writeOutcome, innerTitle);
        }
        catch (Exception ex)
        {
            YunjieLogger.Harvest.Warning($"暂存转正失败: {ex.Message}");
            OnHarvested?.Invoke(Services.HarvestOutcome.Fail(ex.Message), title);
        }
    }

    /// <summary>
    /// 从站点导出内容里抠出书名/题材/字数，供版本头填充。
    /// 解析失败一律返回兜底值 —— 落地不依赖这一步，元数据只是增强。
    /// </summary>
    private static (string title, string? genre, int words) TryEnrichFromContent(
        byte[] bytes, Models.HarvestFormat fmt, string fallbackTitle)
    {
        // Only the Json format is parsed as JSON. Every other format is treated as UTF-8 text.
        try
        {
            if (fmt == Models.HarvestFormat.Json)
            {
                using var doc = JsonDocument.Parse(bytes);
                var root = doc.RootElement;
                var t = root.TryGetProperty("title", out var tEl) ? tEl.GetString() : null;
                var g = root.TryGetProperty("genre", out var gEl) ? gEl.GetString() : null;
                // A totalWordCount that is missing, not a number, or outside Int32 range gives 0.
                var w = root.TryGetProperty("totalWordCount", out var wEl)
                        && wEl.TryGetInt32(out var wi) ? wi : 0;
                // An empty or whitespace title in the JSON falls back to the file-name title.
                return (string.IsNullOrWhiteSpace(t) ? fallbackTitle : t!, g, w);
            }
            // Markdown：按非空白字符数粗估
            var text = System.Text.Encoding.UTF8.GetString(bytes);
            // The count is of non-whitespace characters. For example, "ab c\n" gives 3.
            var words = 0;
            foreach (var ch in text)
                if (!char.IsWhiteSpace(ch)) words++;
            return (fallbackTitle, null, words);
        }
        catch { return (fallbackTitle, null, 0); }
    }

    /// <summary>截获时下载 URL 路径含 `/books/{id}/...`，反推 bookId。</summary>
    private static string? ExtractBookIdFromExportUrl(string uri)
    {
        try
        {
            var path = new Uri(uri).AbsolutePath;
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // The loop stops one segment early so parts[i + 1] always exists. A path ending in
            // "books" returns null.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (parts[i] == "books")
                {
                    // Only the first "books" segment counts. The id is passed through
                    // SanitizeBookId, which may itself return null.
                    return Services.YunjieHarvestStore.SanitizeBookId(parts[i + 1]);
                }
            }
        }
        catch { /* 非法 URL：交回兜底 */ }
        return null;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* 暂存清理失败无碍 */ }
    }

    /// <summary>
    /// 通过站点会话 API 拉取「我的书目」列表（BD-7 方案 B）。
    /// 列表本身不含正文，只取元数据；正文在点「落地」时才拉。
    /// </summary>
    public async Task RefreshCloudBooksAsync()
    {
        // After Dispose, nothing is reported, not even a failure.
        if (_core == null) return;
        try
        {
            // 脚本内全程接住异常并返回字符串；失败、非 200、非 JSON 都据实回传，
            // 绝不吞成"空书目"。
            const string js = """
                (() => {
                  try {
                    const r = new XMLHttpRequest();
                    r.open('GET', '/internal/yunjie/books', false);
                    r.setRequestHeader('accept', 'application/json');
                    r.send();
                    if (r.status < 200 || r.status > 299) return JSON.stringify({ ok: false, status: r.status });
                    const j = JSON.parse(r.responseText);
                    return JSON.stringify({ ok: true, data: j });
                  } catch (e) {
                    return JSON.stringify({ ok: false, error: String(e) });
                  }
                })()
                """;
            // The XHR is synchronous (the third argument is false), so the IIFE returns its JSON
            // string directly. ExecuteScriptAsync then hands it back JSON-encoded a second time.
            var raw = await _core.ExecuteScriptAsync(js);
            var res = ParseCloudBooksResult(raw);

            if (res.Success)
                YunjieLogger.Harvest.Info($"云端书目已刷新：{res.Books.Count} 本");
            else
                YunjieLogger.Harvest.Warning($"云端书目拉取未成功：HTTP {res.HttpStatus} {res.Error}");
            // The host gets a result for success and for failure alike; only exceptions take the
            // catch path below.
            OnCloudBooks?.Invoke(res);
        }
        catch (Exception ex)
        {
            YunjieLogger.Harvest.Warning($"云端书目刷新失败: {ex.Message}");
            // Status 0 marks a failure that happened before any HTTP status was known.
            OnCloudBooks?.Invoke(CloudBooksResult.Failed(0, ex.Message));
        }
    }

    /// <summary>
    /// 解析云端书目状态（纯函数，便于测试）。
    /// ok 为假 / 解析失败 → Success=false（据实上报，绝不吞成"空书目"）。
    /// </summary>
    internal static CloudBooksResult ParseCloudBooksResult(string rawScriptResult)
    {
        // "null" is what ExecuteScriptAsync returns when the script produced undefined or null.
        if (string.IsNullOrWhiteSpace(rawScriptResult) || rawScriptResult == "null")
            return CloudBooksResult.Failed(0, "脚本无返回");
        try
        {
            // The first decode turns the JSON string literal back into the text the script built
            // with JSON.stringify.
            var inner = JsonSerializer.Deserialize<string>(rawScriptResult);
            if (string.IsNullOrWhiteSpace(inner))
                return CloudBooksResult.Failed(0, "脚本返回为空");
            using var doc = JsonDocument.Parse(inner);
            var root = doc.RootElement;
            // A missing "ok" counts as failure. A non-boolean "ok" throws, and the catch below
            // reports it as a failure.
            bool ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            if (!ok)
            {
                int status = root.TryGetProperty("status", out var stEl)
                             && stEl.TryGetInt32(out var s) ? s : 0;
                string? err = root.TryGetProperty("error", out var erEl) ? erEl.GetString() : null;
                return CloudBooksResult.Failed(status, err);
            }
            // The book list is parsed again from the raw result by ParseCloudBooks. That method
            // repeats the unwrap and the ok check.
            var books = ParseCloudBooks(rawScriptResult);
            return CloudBooksResult.Ok(books);
        }
        catch (Exception ex)
        {
            YunjieLogger.Harvest.Warning($"云端书目状态解析失败: {ex.Message}");
            return CloudBooksResult.Failed(0, ex.Message);
        }
    }

    /// <summary>
    /// 解析 ExecuteScriptAsync 返回的 JSON 字符串字面量。
    /// 期望结构：["...stringified..."] -> {"ok":true,"data":{...}}
    /// </summary>
    internal static List<Models.CloudBookEntry> ParseCloudBooks(string rawScriptResult)
    {
        // Every failure path returns the list built so far, which is empty unless the loop had
        // started, instead of throwing.
        var list = new List<Models.CloudBookEntry>();
        if (string.IsNullOrWhiteSpace(rawScriptResult) || rawScriptResult == "null") return list;
        try
        {
            // ExecuteScriptAsync 返回 JSON 字面量，先剥一层
            var inner = JsonSerializer.Deserialize<string>(rawScriptResult);
            if (string.IsNullOrWhiteSpace(inner)) return list;
            using var doc = JsonDocument.Parse(inner);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean()) return list;
            if (!root.TryGetProperty("data", out var data)) return list;

            // 允许 data 直接是数组，或 { books: [...] } / { items: [...] } / { data: [...] } / { records: [...] }
            JsonElement? arr = FindBookArray(data);
            if (arr == null) return list;

            foreach (var el in arr.Value.EnumerateArray())
            {
                // An id that is missing, empty or not a JSON string (a number, for example) skips
                // that entry.
                var id = GetStr(el, "id");
                if (string.IsNullOrEmpty(id)) continue;
                // 字段：genre / confirmedAt / totalWordCount
                var entry = new Models.CloudBookEntry
                {
                    Id = id!,
                    Title = GetStr(el, "title") ?? "未命名",
                    Genre = GetStr(el, "genre"),
                    Status = GetStr(el, "status"),
                    ConfirmedAt = GetStr(el, "confirmedAt"),
                    TotalWordCount = el.TryGetProperty("totalWordCount", out var twEl)
                                     && twEl.TryGetInt32(out var tw) ? tw : 0
                };
                list.Add(entry);
            }
        }
        catch (Exception ex)
        {
            YunjieLogger.Harvest.Warning($"云端书目解析失败: {ex.Message}");
        }
        return list;
    }

    /// <summary>
    /// Returns the first array found. An array at the top is used as is. Otherwise the keys books,
    /// items, data and records are tried in that order, and object values are searched recursively.
    /// For example, {"data":{"records":[…]}} gives the records array.
    /// </summary>
    private static JsonElement? FindBookArray(JsonElement data)
    {
        if (data.ValueKind == JsonValueKind.Array) return data;
        if (data.ValueKind != JsonValueKind.Object) return null;

        // 常见外壳字段依次探测
        string[] containers = { "books", "items", "data", "records" };
        foreach (var key in containers)
        {
            if (data.TryGetProperty(key, out var inner))
            {
                if (inner.ValueKind == JsonValueKind.Array) return inner;
                if (inner.ValueKind == JsonValueKind.Object)
                {
                    var deep = FindBookArray(inner);
                    if (deep != null) return deep;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns null for a missing property, for JSON null, and for any non-string value.
    /// </summary>
    private static string? GetStr(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// 用会话 API 拉取指定书稿的各设置格式并落地。
    /// 站点自身复用登录 cookie，托盘只搬字节；
    /// 不解析登录态、不模拟登录、不触碰凭据。
    /// </summary>
    public async Task<Services.HarvestOutcome> HarvestBookAsync(Models.CloudBookEntry book)
    {
        // The preconditions return a failure outcome without invoking OnHarvested.
        if (_core == null) return Services.HarvestOutcome.Fail("WebView2 未就绪");
        if (!book.IsHarvestable)
            return Services.HarvestOutcome.Fail("书稿尚未生成完成或未经作者确认");

        var settings = _settings();
        var sectionId = _currentSectionId();
        // This initial failure is what comes back when HarvestFormats is empty.
        var lastOutcome = Services.HarvestOutcome.Fail("无可用格式");

        // 落地策略：按设置中的格式逐一拉取
        foreach (var fmt in settings.HarvestFormats.Distinct())
        {
            try
            {
                var apiFmt = Services.YunjieHarvestStore.ApiFormatOf(fmt);
                // 路径经 JSON 序列化后再嵌入脚本，防御脚本注入
                var path = $"/internal/yunjie/books/{book.Id}/export?format={apiFmt}";
                // Serialize turns the path into a quoted JavaScript string literal, so quotes or
                // backslashes in the path cannot end the string.
                var js = $$"""
(() => {
  try {
    const r = new XMLHttpRequest();
    r.open('GET', {{System.Text.Json.JsonSerializer.Serialize(path)}}, false);
    r.send();
    if (r.status < 200 || r.status > 299) return JSON.stringify({ ok: false, status: r.status });
    const t = r.responseText;
    return JSON.stringify({ ok: true, text: t });
  } catch (e) {
    return JSON.stringify({ ok: false, error: String(e) });
  }
})()
""";
                var raw = await _core.ExecuteScriptAsync(js);
                var extracted = ExtractText(raw);
                if (extracted == null)
                {
                    lastOutcome = Services.HarvestOutcome.Fail($"{apiFmt} 导出请求失败");
                    YunjieLogger.Harvest.Warning($"《{book.Title}》{apiFmt} 导出失败");
                    // A failed request is recorded and the next format is still tried. A failed
                    // store write stops the loop instead.
                    continue;     // 单格式失败不阻断另一种
                }
                // The stored bytes are the UTF-8 encoding of the text decoded by r.responseText, not the
                // original response bytes.
                lastOutcome = Services.YunjieHarvestStore.Instance.Write(
                    book.Id, book.Title, fmt,
                    System.Text.Encoding.UTF8.GetBytes(extracted),
                    Models.HarvestChannel.SessionApi,
                    settings, genre: book.Genre, wordCount: book.TotalWordCount,
                    sourceSectionId: sectionId);
                if (!lastOutcome.Success) break;   // 落地失败则停止（磁盘/大小限制）
            }
            catch (Exception ex)
            {
                // An exception is logged and the loop moves on to the next format.
                lastOutcome = Services.HarvestOutcome.Fail(ex.Message);
                YunjieLogger.Harvest.Warning($"《{book.Title}》落地异常: {ex.Message}");
            }
        }
        // The reported outcome is the one from the last format attempted. A later failure replaces
        // an earlier success.
        OnHarvested?.Invoke(lastOutcome, book.Title);
        return lastOutcome;
    }

    /// <summary>
    /// 提取 ExecuteScriptAsync 返回值里的文本主体。
    /// 返回结构为 {"ok":true,"text":"..."} 的 JSON 字符串字面量，先剥一层。
    /// </summary>
    internal static string? ExtractText(string rawScriptResult)
    {
        // Returns null for any failed request or malformed reply. An ok reply with an empty text
        // returns "" rather than null.
        if (string.IsNullOrWhiteSpace(rawScriptResult) || rawScriptResult == "null") return null;
        try
        {
            var inner = JsonSerializer.Deserialize<string>(rawScriptResult);
            if (string.IsNullOrWhiteSpace(inner)) return null;
            using var doc = JsonDocument.Parse(inner);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean()) return null;
            return root.TryGetProperty("text", out var txtEl) ? txtEl.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// 处理页面 postMessage。
    ///
    /// ⚠️ WebMessageReceived 可被页面 origin 内任意脚本伪造 ——
    /// 这里只据此改善 UI 反馈，绝不作为状态依据。
    /// 收信源 URL 必须先过 YunjieEndpointRegistry 源校验。
    /// </summary>
    private void OnWebMessageReceived(object? _, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The source check runs before any parsing, so messages from sources that are not
            // allowed are never parsed.
            var decision = Services.YunjieEndpointRegistry.Instance.Decide(e.Source);
            if (!decision.IsAllowed)
            {
                YunjieLogger.Harvest.Warning($"WebMessage 源校验失败，已丢弃: {YunjieLogger.SafeUrl(e.Source)}");
                return;
            }
            var json = e.WebMessageAsJson;
            // 页面以字符串形式 postMessage 时，取出其中的 JSON 文本
            if (json.StartsWith('"')) json = e.TryGetWebMessageAsString();
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("type", out var typeEl)) return;
            // A non-string "type" makes GetString throw, and the catch below logs it.
            var type = typeEl.GetString();
            switch (type)
            {
                case "yj_hmr_suppressed":
                    // The JSON text is forwarded unchanged; this class does not interpret it.
                    OnHmrMessage?.Invoke(json);
                    break;
                case "yj.task":
                    if (doc.RootElement.TryGetProperty("label", out var lbl))
                        OnTaskState?.Invoke(lbl.GetString() ?? string.Empty);
                    break;
                default:
                    YunjieLogger.Harvest.Debug($"未识别的 WebMessage 类型: {type}");
                    break;
            }
        }
        catch (Exception ex)
        {
            YunjieLogger.Harvest.Warning($"WebMessage 处理异常: {ex.Message}");
        }
    }

    public void Dispose()
    {
        // A second call returns here because _core is already null. Downloads intercepted earlier
        // still finish, but the cleared OnHarvested means their outcome is not reported.
        if (_core == null) return;
        _core.DownloadStarting -= OnDownloadStarting;
        _core.WebMessageReceived -= OnWebMessageReceived;
        _core = null;
        OnHarvested = null;
        OnCloudBooks = null;
        OnTaskState = null;
        OnHmrMessage = null;
        YunjieLogger.Harvest.Debug("落地桥已移除");
    }
}
