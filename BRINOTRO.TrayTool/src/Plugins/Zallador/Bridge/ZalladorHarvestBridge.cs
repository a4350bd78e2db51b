/*
 * Captures story content and audio from an embedded WebView2 session into the local story store,
 * by three routes. Attach subscribes the download and response handlers. Intercepted downloads
 * pass origin, extension and size checks, are redirected to a unique temporary file under the
 * story directory, and are parsed and saved when they complete. Audio responses are read into
 * memory under a size cap, checked by their leading bytes, and saved as audio.
 * HarvestByPulseIdAsync instead runs a fetch inside the page and parses the returned JSON. All
 * routes share ActiveStoryId, report through Notice, and raise Harvested after a successful story
 * save.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Text;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;
using Microsoft.Web.WebView2.Core;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Bridge;

/// <summary>
/// 落地桥：把会话内容“截入本地库”的三条路之一。
///
///   C1（首选）下载截获 —— 挂 CoreWebView2.DownloadStarting，把页面原生导出钮的产物
///       （含 MP3、ZIP）改落到故事目录。按 DownloadOperation 关联，
///       天然支持“一次点击多文件下载”。
///   C3（伴生）视音频捕获 —— 挂 WebResourceResponseReceived，对 /voice/synthesize
///       等音频响应取 body 字节落盘。
///   C2（备选）会话内 fetch —— ExecuteScriptAsync 跑 fetch(relativeUrl)，复用站点
///       HttpOnly cookie；不带任何让页面 UI 失效的 header。
/// </summary>
internal sealed class ZalladorHarvestBridge
{
    /// <summary>
    /// The WebView2 core whose events this bridge subscribes to and whose page runs the session
    /// fetch script.
    /// </summary>
    private readonly CoreWebView2 _core;

    /// <summary>
    /// Supplies the current section id, read at each JSON parse and stored as SourceSection; a null
    /// result becomes an empty string.
    /// </summary>
    private readonly Func<string> _currentSectionId;

    /// <summary>
    /// The story that downloads and captured audio are filed under. Downloads fall back to a
    /// generated id when this is null or invalid, but audio capture does nothing in that case.
    /// </summary>
    public string? ActiveStoryId { get; set; }

    /// <summary>成功落地一个新故事 / 解析出详情后触发，供 UI 刷新与 StoryId 绑定。</summary>
    public event Action<HarvestedStory>? Harvested;
    /// <summary>
    /// Status message for the UI; the flag is true for rejections and failures and false for
    /// success.
    /// </summary>
    public event Action<string, bool>? Notice;

    public ZalladorHarvestBridge(CoreWebView2 core, Func<string> currentSectionId)
    {
        _core = core ?? throw new ArgumentNullException(nameof(core));
        _currentSectionId = currentSectionId;
    }

    #region 挂接

    /// <summary>
    /// Each call adds both handlers again, so two calls without a Detach between them would handle
    /// every event twice.
    /// </summary>
    public void Attach()
    {
        _core.DownloadStarting += OnDownloadStarting;
        _core.WebResourceResponseReceived += OnWebResourceResponseReceived;
        ZalladorLogger.Harvest.Info("落地桥已挂接（C1 下载截获 + C3 音频捕获）", null);
    }

    public void Detach()
    {
        // Each unsubscription has its own try, so a failure on the first one does not stop the
        // second.
        try { _core.DownloadStarting -= OnDownloadStarting; } catch { }
        try { _core.WebResourceResponseReceived -= OnWebResourceResponseReceived; } catch { }
    }

    #endregion

    #region C1 下载截获

    /// <summary>
    /// DownloadStarting 是 WebView2 的公开挂点（浏览器下载可控便利功能，
    /// 非逃逸，风险低）。设置落点并 Handled 后该下载不弹“另存为”窗口、不显示下载界面。
    /// </summary>
    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // One correlation id ties together every log line of this download, including the lines
        // from the progress and state callbacks registered below.
        var cid = ZalladorLogger.NewCorrelationId();
        var op = e.DownloadOperation;
        try
        {
            // 发起页 Origin 校验 —— 任何网页不可静默往本机落地。
            var initiator = _core.Source;
            // The check uses the page currently loaded in the view. When Source is not an absolute
            // URI, the check is skipped and the download moves on to the extension check.
            if (Uri.TryCreate(initiator, UriKind.Absolute, out var initUri) &&
                !ZalladorEndpointRegistry.Instance.Decide(initUri).IsAllowed)
            {
                ZalladorLogger.Harvest.Rejected("(download)", "origin",
                    "发起页不在白名单：" + ZalladorLogger.SafeHost(initiator), cid);
                e.Cancel = true;
                return;
            }

            // At this point ResultFilePath is the browser's suggested path and is used only for
            // its extension; a null becomes empty and is rejected as having no extension.
            var suggested = op.ResultFilePath ?? string.Empty;
            var ext = Path.GetExtension(suggested).ToLowerInvariant();
            if (string.IsNullOrEmpty(ext) || !ZalladorConstants.AllowedHarvestExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
            {
                ZalladorLogger.Harvest.Rejected("(download)", "type", "扩展名不在白名单：" + (string.IsNullOrEmpty(ext) ? "(无)" : ext), cid);
                e.Cancel = true;
                Notice?.Invoke("已拒绝下载：不支持的文件类型 " + ext, true);
                return;
            }

            // Audio extensions get the audio cap and everything else gets the story cap; the same
            // limit is reused by the runtime byte counter below.
            long limit = ZalladorConstants.AllowedAudioExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase)
                ? ZalladorConstants.MaxAudioBytes : ZalladorConstants.MaxStoryBytes;
            // A total of zero or an unknown total skips this early check, so enforcement is left
            // to BytesReceivedChanged.
            var total = (long)(op.TotalBytesToReceive ?? 0);
            if (total > 0 && total > limit)
            {
                ZalladorLogger.Harvest.Rejected("(download)", "size", $"{total} 字节超过上限 {limit}", cid);
                e.Cancel = true;
                Notice?.Invoke("已拒绝下载：文件超过大小上限", true);
                return;
            }

            // 落地目标：先暂落到故事目录下的唯一文件名（同类下载并发时互不覆盖），避免阻塞下载；完成后再解析处理。
            var storyId = ActiveStoryId;
            // Without a valid active story, an id is sanitized from the suggested path with the
            // current ticks appended to it.
            if (storyId == null || !HarvestedStory.IsValidStoryId(storyId))
                storyId = HarvestedStory.SanitizeStoryId(null, suggested + DateTime.UtcNow.Ticks);

            var storyDir = ZalladorConstants.StoryDir(storyId);
            // Example: a suggested name ending in '.JSON' gives ext '.json' and a target named
            // download- plus 32 hex digits plus '.json', so two downloads of the same type in one
            // story do not share a file.
            var target = Path.Combine(storyDir, "download-" + Guid.NewGuid().ToString("N") + ext);
            // The full path must resolve under the items root; otherwise the download is cancelled
            // before any directory is created.
            if (!IsInsideItems(target))
            {
                ZalladorLogger.Harvest.Rejected(storyId, "path", "落点越界：" + target, cid);
                e.Cancel = true;
                return;
            }
            Directory.CreateDirectory(storyDir);

            // SetPath：静默落地（不弹对话框）。
            e.ResultFilePath = target;
            e.Handled = true;

            ZalladorLogger.Harvest.Start("C1", storyId, cid);

            // The advertised size can be absent, so bytes are also counted during the transfer,
            // and crossing the limit cancels the operation.
            op.BytesReceivedChanged += (_, _) =>
            {
                if (op.BytesReceived > limit)
                {
                    ZalladorLogger.Harvest.Rejected(storyId, "size-runtime", $"传输中超过上限 {limit}", cid);
                    try { op.Cancel(); } catch { }
                }
            };

            // Only Completed passes the file on to post-processing; an interrupted download is
            // only logged.
            op.StateChanged += (_, _) =>
            {
                if (op.State == CoreWebView2DownloadState.Completed)
                    OnDownloadCompleted(storyId, target, ext, cid);
                else if (op.State == CoreWebView2DownloadState.Interrupted)
                    ZalladorLogger.Harvest.Warning($"下载中断 {storyId}：{op.InterruptReason}", cid);
            };
        }
        catch (Exception ex)
        {
            // If anything fails while the download is being configured, it is cancelled so that a
            // half-configured download does not go ahead.
            ZalladorLogger.Harvest.Error("下载截获异常：" + ex.Message, cid);
            try { e.Cancel = true; } catch { }
        }
    }

    /// <summary>
    /// Post-processes a finished download. Audio is saved through the store under a sniffed
    /// extension, while text or JSON is parsed into a story and saved.
    /// </summary>
    private void OnDownloadCompleted(string storyId, string path, string ext, string cid)
    {
        try
        {
            // If the file is missing, the method returns without saving anything or raising a
            // Notice.
            if (!File.Exists(path)) return;

            if (ZalladorConstants.AllowedAudioExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
            {
                var bytes = File.ReadAllBytes(path);
                // 按内容嗅探真实扩展名，保证扩展名与内容一致；嗅探不出时沿用下载扩展名。
                var actual = DetectAudioExtension(bytes) ?? ext;
                // Duration is passed as 0 because a download offers no duration here. A null
                // result means the store did not save the audio, and in that case the temporary
                // file is kept.
                if (ZalladorStoryStore.Instance.SaveAudio(storyId, bytes, actual, 0, cid) == null)
                {
                    Notice?.Invoke("音频未能落地", true);
                    return;
                }
                try { File.Delete(path); } catch { }   // 已转为命名文件，清掉暂存
                Notice?.Invoke("音频已落地", false);
                return;
            }

            // Every allowed non-audio extension is read as text. Only '.json' is parsed as
            // structured data; anything else becomes a plain-text story titled by its first line.
            var text = File.ReadAllText(path);
            var story = ext == ".json"
                ? ParseJsonStory(text, storyId, HarvestChannel.DownloadIntercept, cid)
                : BuildFromPlainText(text, storyId, HarvestChannel.DownloadIntercept);
            // Unparseable content leaves the temporary file in place and only logs a warning,
            // without a Notice.
            if (story == null)
            {
                ZalladorLogger.Harvest.Warning("下载内容无法解析为故事：" + storyId, cid);
                return;
            }

            // After the save attempt, whether it succeeded or not, the temporary file is deleted
            // below, and the store's message is reported on failure.
            var result = ZalladorStoryStore.Instance.Save(story, cid);
            if (result.Ok)
            {
                Harvested?.Invoke(story);
                Notice?.Invoke("已落地：" + story.Title, false);
            }
            else Notice?.Invoke(result.Message, true);

            // 处理完清掉暂下文件 —— 正式内容已交由存储保存。
            try { File.Delete(path); } catch { }
        }
        catch (Exception ex)
        {
            ZalladorLogger.Harvest.Error($"下载后处理失败 {storyId}：{ex.Message}", cid);
        }
    }

    #endregion

    #region C2 会话内 API

    /// <summary>
    /// 经用户当前会话拉取同源 API（fetch 体内置 cookie 自动随带、
    /// 不改任何 header，避免破坏站点认证/CSRF；不加载 _next/bundle、不改防护）。
    ///
    /// 【重要：必须双重 JSON 转义。】
    /// 响应体里嵌着 JSON 文本（\" 转义）。而 ExecuteScriptAsync 的返回值要再被 WebView2 编码一遍
    /// （\" → \\\"），把它当 JSON 文本再 parse 就会把那些嵌入转义吃掉 —— 解析出的字段体是半成品。
    /// 修正：只返回一个整体 JSON 字符串（双重编码），C# 再 JsonSerializer 反序列化一层完整还原。
    /// </summary>
    public async Task<string?> FetchViaSessionAsync(string relativeUrl, string? cid)
    {
        // Only paths beginning with '/' pass this check, so absolute URLs that carry a scheme are
        // refused here.
        if (string.IsNullOrEmpty(relativeUrl) || !relativeUrl.StartsWith('/'))
        {
            ZalladorLogger.Net.RequestError("GET", relativeUrl, "仅允许站内相对路径", 0, cid);
            return null;
        }

        // 仅允许 ASCII URL 字符白名单（拒绝 ; backtick ' ( )），内联后无注入风险。
        foreach (var ch in relativeUrl)
        {
            // The URL is pasted into a single-quoted JavaScript string, so any character outside
            // this set, including quotes, backslashes, spaces and parentheses, ends the call with
            // null. Example: '/api/x?id=1' passes, but a path containing a quote is rejected at
            // the quote.
            bool ok = (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')
                      || ch == ':' || ch == '/' || ch == '?' || ch == '&' || ch == '=' || ch == '-'
                      || ch == '_' || ch == '.' || ch == '%' || ch == ',';
            if (!ok) { ZalladorLogger.Net.RequestError("GET", relativeUrl, $"路径含非法字符 '{ch}'", 0, cid); return null; }
        }

        var sw = Stopwatch.StartNew();
        ZalladorLogger.Net.RequestStart("GET", relativeUrl, cid);

        try
        {
            // fetch 在页面上下文里执行：复用会话 cookie、不加任何篡改 header。返回值经最外层
            // JSON.stringify 编码一次，由 C# 这边 JsonSerializer 解一次 —— 见上方【重要】。
            var script = $@"
(async function () {{
  try {{
    const r = await fetch('{relativeUrl}', {{ credentials: 'same-origin' }});
    const t = await r.text();
    return JSON.stringify({{ ok: r.ok, status: r.status, body: t.slice(0, {200000}) }});
  }} catch (e) {{
    return JSON.stringify({{ ok: false, status: 0, body: '', error: String(e && e.message || e) }});
  }}
}})()";

            var task = _core.ExecuteScriptAsync(script);
            // Whichever task finishes first wins; on timeout the method returns null without
            // waiting any longer for the script.
            if (await Task.WhenAny(task, Task.Delay(ZalladorConstants.ApiCallTimeoutMs)) != task)
            {
                sw.Stop();
                ZalladorLogger.Net.Timeout("GET", relativeUrl, ZalladorConstants.ApiCallTimeoutMs, cid);
                return null;
            }

            // 外层编码（ExecuteScriptAsync 转义一次）+ 内层 C# 反序列化（还原整体 JSON 字符串）。
            var encoded = await task;
            sw.Stop();
            // ExecuteScriptAsync returns the script's string result JSON-encoded, so this first
            // deserialization recovers the text built by JSON.stringify, which is then parsed as
            // an object.
            var json = JsonSerializer.Deserialize<string>(encoded);
            if (string.IsNullOrEmpty(json))
                return null;

            using var doc = JsonDocument.Parse(json);
            var rootEl = doc.RootElement;
            // A missing or non-integer status becomes 0 and a missing body becomes an empty
            // string; ok counts only when it is literally true.
            var httpStatus = rootEl.TryGetProperty("status", out var statusEl)
                && statusEl.TryGetInt32(out var s) ? s : 0;
            var body = rootEl.TryGetProperty("body", out var bodyEl)
                ? (bodyEl.GetString() ?? "") : "";
            var fetchOk = rootEl.TryGetProperty("ok", out var okEl)
                && okEl.ValueKind == JsonValueKind.True;

            // On failure, the body is probed for an error object with code and requestId for the
            // log; a body that is not JSON is ignored.
            if (!fetchOk)
            {
                string? errCode = null, reqId = null;
                try
                {
                    using var errDoc = JsonDocument.Parse(body);
                    if (errDoc.RootElement.TryGetProperty("error", out var errObj))
                    {
                        if (errObj.TryGetProperty("code", out var c)) errCode = c.GetString();
                        if (errObj.TryGetProperty("requestId", out var r)) reqId = r.GetString();
                    }
                }
                catch { }
                ZalladorLogger.Net.RequestFail("GET", relativeUrl, httpStatus, errCode, reqId, sw.ElapsedMilliseconds, cid);
                return null;
            }

            // The logged size is the body's UTF-8 byte count, not its character count.
            var bytes = Encoding.UTF8.GetByteCount(body);
            ZalladorLogger.Net.RequestOk("GET", relativeUrl, httpStatus, bytes, sw.ElapsedMilliseconds, cid);
            return body;
        }
        catch (Exception ex)
        {
            sw.Stop();
            ZalladorLogger.Net.RequestError("GET", relativeUrl, ex.Message, sw.ElapsedMilliseconds, cid);
            return null;
        }
    }

    /// <summary>
    /// 会话内按 Pulse ID 抓取单个故事：
    ///   1) 经会话拉取 API `/api/pulse/v1/content/{id}`；
    ///   2) 只解析响应 JSON，不载入页面的任何打包脚本；
    ///   3) 成功 Save 后触发 Harvested（StoryId 绑定）。
    /// </summary>
    public async Task<HarvestOutcome> HarvestByPulseIdAsync(string pulseId, string? cid = null)
    {
        cid ??= ZalladorLogger.NewCorrelationId();
        // The sanitized id is used only for the start log and as the parse fallback; the URL is
        // built from the raw id, percent-escaped.
        var safeId = HarvestedStory.SanitizeStoryId(pulseId, pulseId ?? "");
        ZalladorLogger.Harvest.Start("C2", safeId, cid);

        var api = $"/api/pulse/v1/content/{Uri.EscapeDataString(pulseId ?? "")}";
        var body = await FetchViaSessionAsync(api, cid);
        if (body == null)
        {
            // A null from the fetch covers every failure: a rejected path, a timeout, an HTTP
            // error or an exception. The outcome points the user to the page's export button.
            ZalladorLogger.Harvest.Fallback("C2", "C1", "会话内 API 不可用（未登录或网络异常）", cid);
            return HarvestOutcome.Fail("云端拉取失败 —— 可改用页面导出按钮（会自动落地）");
        }

        var story = ParseJsonStory(body, safeId, HarvestChannel.SessionApi, cid);
        if (story == null)
            return HarvestOutcome.Fail("响应无法解析为故事");

        // The store's outcome is returned unchanged, and Harvested fires only when it reports
        // success.
        var result = ZalladorStoryStore.Instance.Save(story, cid);
        if (result.Ok)
            Harvested?.Invoke(story);
        return result;
    }

    #endregion

    #region C3 视音频捕获

    /// <summary>
    /// This is async void, so any exception must be caught inside it. The cheap settings and story
    /// checks run before any response data is touched.
    /// </summary>
    private async void OnWebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
    {
        if (!ZalladorSettingsStore.Instance.Current.KeepAudio) return;

        var storyId = ActiveStoryId;
        if (string.IsNullOrEmpty(storyId) || !HarvestedStory.IsValidStoryId(storyId)) return;

        var cid = ZalladorLogger.NewCorrelationId();
        try
        {
            var uri = e.Request?.Uri ?? string.Empty;
            var ct = TryGetHeader(e.Response, "Content-Type") ?? string.Empty;

            // 只截音频：Content-Type 为 audio/* 或路径含 /voice/synthesize。
            if (!ct.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) &&
                !uri.Contains("/voice/synthesize", StringComparison.OrdinalIgnoreCase))
                return;

            // Responses outside the 2xx range, redirects included, are skipped.
            if (e.Response == null || e.Response.StatusCode < 200 || e.Response.StatusCode >= 300)
                return;

            // 大小校验：逐块累计，超过上限即放弃。
            using var stream = await e.Response.GetContentAsync();
            if (stream == null) return;
            using var ms = new MemoryStream();
            var buf = new byte[81920];
            long total = 0;
            int read;
            // The stream is read in 80 KB chunks, and the total is checked before each write, so
            // the memory buffer never holds more than MaxAudioBytes.
            while ((read = await stream.ReadAsync(buf.AsMemory())) > 0)
            {
                total += read;
                if (total > ZalladorConstants.MaxAudioBytes)
                {
                    ZalladorLogger.Harvest.Rejected(storyId, "audio-size", $"音频流超过上限 {ZalladorConstants.MaxAudioBytes}", cid);
                    return;
                }
                ms.Write(buf, 0, read);
            }
            var bytes = ms.ToArray();
            if (bytes.Length == 0) return;

            ZalladorLogger.Net.AudioResponse(uri, ct, bytes.Length, cid);

            // 落地前校验音频魔数，伪装/损坏响应不得污染存储。
            var ext = DetectAudioExtension(bytes);
            if (ext == null)
            {
                ZalladorLogger.Harvest.Rejected(storyId, "audio-magic", "响应不是已知音频格式（魔数校验失败）", cid);
                return;
            }

            int durationMs = 0;
            var dur = TryGetHeader(e.Response, "X-Audio-Duration-Ms");
            // An absent or non-numeric duration header leaves durationMs at 0, because a failed
            // int.TryParse writes 0.
            if (!string.IsNullOrEmpty(dur)) int.TryParse(dur, out durationMs);
            // 只有“确实落地成功”才报“已留存”—— SaveAudio 未落地时返回 null。
            if (ZalladorStoryStore.Instance.SaveAudio(storyId, bytes, ext, durationMs, cid) != null)
                Notice?.Invoke("♪ 音频已留存，可离线重听", false);
        }
        catch (Exception ex)
        {
            ZalladorLogger.Harvest.Warning("音频捕获失败：" + ex.Message, cid);
        }
    }

    /// <summary>
    /// Returns null for a null response or whenever GetHeader throws, so callers treat a missing
    /// header and an unreadable one the same way.
    /// </summary>
    private static string? TryGetHeader(CoreWebView2WebResourceResponseView? resp, string name)
    {
        try { return resp?.Headers.GetHeader(name); }
        catch { return null; }
    }

    /// <summary>
    /// Identifies the container from the first twelve bytes; shorter input always gives null. The
    /// checks run in order and the first match wins, and the last check reads bytes 4 to 7 rather
    /// than the start.
    /// </summary>
    internal static string? DetectAudioExtension(byte[] b)
    {
        if (b.Length < 12) return null;
        if (b[0] == 0x49 && b[1] == 0x44 && b[2] == 0x33) return ".mp3";                         // "ID3"
        if (b[0] == 0xFF && (b[1] & 0xE0) == 0xE0) return ".mp3";                                 // MPEG sync
        if (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 &&
            b[8] == 0x57 && b[9] == 0x41 && b[10] == 0x56 && b[11] == 0x45) return ".wav";        // RIFF...WAVE
        if (b[0] == 0x4F && b[1] == 0x67 && b[2] == 0x67 && b[3] == 0x53) return ".ogg";          // OggS
        if (b[4] == 0x66 && b[5] == 0x74 && b[6] == 0x79 && b[7] == 0x70) return ".m4a";          // ftyp
        return null;
    }

    #endregion

    #region JSON / 纯文本 解析

    /// <summary>
    /// Supplies the live section id and owner hash to the static core; the self-test entry passes
    /// an empty section and a null owner instead.
    /// </summary>
    private HarvestedStory? ParseJsonStory(string json, string fallbackId, HarvestChannel channel, string cid)
    {
        return ParseJsonStoryCore(json, fallbackId, channel, cid,
            sectionId: _currentSectionId() ?? string.Empty,
            ownerHash: ZalladorAtlasPlugin.Instance.CurrentOwnerHash);
    }

    /// <summary>
    /// 解析层的静态内核：环境字段（归属区/别名标识）以参数注入，便于自检直接覆盖解析层；
    /// 实例方法 ParseJsonStory 薄转发至此。SelfTest 另以 <see cref="ParseForSelfTest"/> 调用本内核。
    /// </summary>
    private static HarvestedStory? ParseJsonStoryCore(string json, string fallbackId,
        HarvestChannel channel, string cid, string sectionId, string? ownerHash)
    {
        try
        {
            // Any parse or access exception is caught below and turns into a logged null.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // 某些端点把内容包一层 data。
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data))
                root = data;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var id = Str(root, "id");
            // The title prefers title, then brewer_note, then a placeholder, and is then cut to
            // its maximum. The body prefers ExtractBody, then the excerpt, then an empty string.
            var title = Trunc(Str(root, "title") ?? Str(root, "brewer_note") ?? "(无标题)", ZalladorConstants.MaxTitleChars);
            var excerpt = Trunc(Str(root, "excerpt"), ZalladorConstants.MaxExcerptChars);
            var body = ExtractBody(root) ?? excerpt ?? string.Empty;
            body = Trunc(body, ZalladorConstants.MaxBodyChars);

            double? lat = null, lng = null;
            string? place = null;
            // A coord object wins. Each value still missing is then filled separately from the
            // flat fields in the listed order, so lat and lng can come from different sources, and
            // numeric strings are accepted through Num.
            if (root.TryGetProperty("coord", out var coord) && coord.ValueKind == JsonValueKind.Object)
            {
                lat = Num(coord, "lat"); lng = Num(coord, "lng"); place = Str(coord, "label");
            }
            lat ??= Num(root, "resolved_lat") ?? Num(root, "target_lat") ?? Num(root, "lat");
            lng ??= Num(root, "resolved_lon") ?? Num(root, "target_lon") ?? Num(root, "lng");
            place ??= Str(root, "resolved_place_name") ?? Str(root, "place");

            // 坐标值域校验：越界坐标不得落地，防止污染地图。
            if (lat.HasValue && lng.HasValue &&
                !ZalladorGeoIndex.IsValidCoordinate(lat.Value, lng.Value))
            {
                ZalladorLogger.Harvest.Warning($"坐标越界已忽略：({lat},{lng})", cid);
                lat = lng = null;
            }

            // v2.2.2：storyId 与 Pulse brewId 分离。
            var storyId = HarvestedStory.IsValidStoryId(id) ? id
                : HarvestedStory.SanitizeStoryId(id, body + title);

            // The story is rejected only when body and title are both blank, so a story with a
            // title but no body is still kept.
            if (string.IsNullOrWhiteSpace(body) && string.IsNullOrWhiteSpace(title))
            {
                ZalladorLogger.Harvest.Warning("响应中既无标题也无正文，放弃落地", cid);
                return null;
            }

            // The word count and checksum are computed from the truncated body, so they match what
            // is stored.
            return new HarvestedStory
            {
                StoryId = storyId,
                BrewId = id,
                GeoId = Str(root, "geoId") ?? Str(root, "geo_id"),
                SourceSection = sectionId,
                Channel = channel,
                Lat = lat, Lng = lng,
                Place = Trunc(place, 200),
                Country = Trunc(Str(root, "country"), 200),
                CulturalCircle = Str(root, "circle") ?? Str(root, "preferred_circle") ?? Str(root, "cultural_circle"),
                Title = title,
                TitleEn = Trunc(Str(root, "titleEn") ?? Str(root, "title_en"), 200),
                Era = Trunc(Str(root, "era"), 200),
                Mood = Trunc(Str(root, "mood"), 32),
                Rarity = Trunc(Str(root, "rarity"), 8),
                Excerpt = excerpt,
                Body = body,
                WordCount = HarvestedStory.CountWords(body),
                Language = Str(root, "language") ?? Str(root, "lang"),
                Style = Str(root, "style") ?? Str(root, "audience_style"),
                OwnerHash = ownerHash,
                HarvestedAtUtc = DateTimeOffset.UtcNow,
                Checksum = HarvestedStory.ComputeChecksum(body),
                TraceId = cid
            };
        }
        catch (Exception ex)
        {
            ZalladorLogger.Harvest.Warning("JSON 解析失败：" + ex.Message, cid);
            return null;
        }
    }

    /// <summary>自检入口：以空归属区、无别名标识解析 JSON。</summary>
    internal static HarvestedStory? ParseForSelfTest(string json, string fallbackId)
        => ParseJsonStoryCore(json, fallbackId, HarvestChannel.SessionApi,
               cid: "selftest", sectionId: string.Empty, ownerHash: null);

    /// <summary>
    /// Segments without text are skipped, and a missing segment_index counts as 0. OrderBy is
    /// stable, so equal indexes keep their array order. Example: indexes 2 and 0 with texts B and A
    /// join as A, a blank line, then B.
    /// </summary>
    private static string? ExtractBody(JsonElement root)
    {
        // Pulse：brew_segments[].text_content 拼接。
        if (root.TryGetProperty("brew_segments", out var segs) && segs.ValueKind == JsonValueKind.Array)
        {
            var parts = new List<(int idx, string text)>();
            foreach (var s in segs.EnumerateArray())
            {
                var t = Str(s, "text_content");
                if (string.IsNullOrEmpty(t)) continue;
                var idx = (int)(Num(s, "segment_index") ?? 0);
                parts.Add((idx, t!));
            }
            if (parts.Count > 0)
                return string.Join("\n\n", parts.OrderBy(p => p.idx).Select(p => p.text));
        }
        // Without usable segments, the first string found among body, content, story and text is
        // used.
        return Str(root, "body") ?? Str(root, "content") ?? Str(root, "story") ?? Str(root, "text");
    }

    private static HarvestedStory? BuildFromPlainText(string text, string storyId, HarvestChannel ch)
    {
        var body = Trunc(text, ZalladorConstants.MaxBodyChars);
        // The title is the first line with its outer spaces and leading '#' marks removed, so the
        // heading '# River' becomes 'River'. The story gets no coordinates, section or trace id.
        var firstLine = body.Split('\n').FirstOrDefault()?.Trim().TrimStart('#', ' ') ?? "(无标题)";
        return new HarvestedStory
        {
            StoryId = storyId,
            Channel = ch,
            Title = Trunc(firstLine, ZalladorConstants.MaxTitleChars),
            Body = body,
            WordCount = HarvestedStory.CountWords(body),
            OwnerHash = ZalladorAtlasPlugin.Instance.CurrentOwnerHash,
            HarvestedAtUtc = DateTimeOffset.UtcNow,
            Checksum = HarvestedStory.ComputeChecksum(body)
        };
    }

    /// <summary>
    /// Returns null unless el is an object holding name as a JSON string; numbers and other kinds
    /// are not converted.
    /// </summary>
    private static string? Str(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// Accepts a JSON number or a string parsed with the invariant culture, so '48.85' reads as
    /// 48.85 whatever the system locale is.
    /// </summary>
    private static double? Num(JsonElement el, string name)
    {
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        if (v.ValueKind == JsonValueKind.String &&
            double.TryParse(v.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d2)) return d2;
        return null;
    }

    /// <summary>
    /// Null and empty strings pass through; otherwise the string is cut to max UTF-16 chars, so
    /// 'legendary' with max 8 gives 'legendar'.
    /// </summary>
    private static string? Trunc(string? s, int max)
        => string.IsNullOrEmpty(s) ? s : (s.Length <= max ? s : s[..max]);

    private static bool IsInsideItems(string candidate)
    {
        try
        {
            // The trailing separator stops a sibling folder whose name merely starts with the
            // root's name from matching; any exception from the path calls counts as outside.
            var root = Path.GetFullPath(ZalladorConstants.StoryItemsDir).TrimEnd(Path.DirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
            return Path.GetFullPath(candidate).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    #endregion
}
