/*
 * Wraps a McpFoxBridgeClient as nine Kernel-callable browser tools, which FunctionCount reports:
 * fetching one or many pages, search, current-page extraction, screenshots, scripted interaction,
 * cache lookup, a monitoring prompt and status. Every tool first checks the client's IsAvailable
 * and returns a fallback message when it is false. Otherwise it awaits one client call and turns
 * the result into a length-limited text reply. Single-page fetches go through FormatResult, which
 * uses the constructor's quality threshold to choose between a normal reply and a low-quality
 * reply.
 */
using System.ComponentModel;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Bridge.Rpa.McpFox;

namespace BRINOTRO.TrayTool.Bridge.Plugins;

/// <summary>
/// McpFOX 智能浏览器 Skill 插件
/// 为 LLM 提供 9 个可调用工具，将网页采集/搜索/截图/交互能力暴露给 Kernel
/// </summary>
public sealed class McpFoxPlugin
{
    private readonly McpFoxBridgeClient _fox;
    private readonly int _qualityThreshold;
    /// <summary>
    /// This text is returned as the tool result rather than thrown, so the caller gets plain text
    /// whenever the browser helper is down.
    /// </summary>
    private const string UnavailableMsg = "我的浏览器助手（McpFOX）现在不可用，请确认 Chrome 已打开且 McpFOX 插件已启用。我会用备用方式帮你，可能效果稍差一些。";

    /// <summary>
    /// 注册到 Kernel 的主核函数数量
    /// </summary>
    public int FunctionCount => 9;

    /// <summary>
    /// The threshold is compared with QualityReport.QualityScore in FormatResult. With the default
    /// of 30, a page scoring 29 gets the low-quality reply.
    /// </summary>
    public McpFoxPlugin(McpFoxBridgeClient fox, int qualityThreshold = 30)
    {
        // A null client is refused here, so the other methods use _fox without further null
        // checks.
        _fox = fox ?? throw new ArgumentNullException(nameof(fox));
        _qualityThreshold = qualityThreshold;
    }

    // ════════════════════════════════════════════════════════
    // FetchWebPageAsync — 采集单个 URL
    // ════════════════════════════════════════════════════════

    [BrinotroFunction("FetchWebPage")]
    [Description("采集指定 URL 的网页内容，自动处理反爬、Session 复用。支持 format 参数（markdown/text/json/html）和 fetcher 参数（auto/direct/render）。")]
    public async Task<string> FetchWebPageAsync(
        [Description("目标 URL")] string url,
        [Description("输出格式（markdown/text/json/html，默认 markdown）")] string format = "markdown",
        [Description("等待 DOM 元素出现再采集（CSS 选择器，可空）")] string? waitSelector = null,
        [Description("采集器类型（auto/direct/render/stream，默认 auto）")] string? fetcher = null,
        CancellationToken ct = default)
    {
        if (!_fox.IsAvailable)
        {
            RpaLogger.Warn(RpaLogTag.McpFox, "FetchWebPage: McpFOX 不可用");
            return UnavailableMsg;
        }

        // FormatResult receives the requested url only for its no-result and failure messages.
        var result = await _fox.FetchAsync(url, format, waitSelector, fetcher, true, ct);
        return FormatResult(result, url);
    }

    // ════════════════════════════════════════════════════════
    // FetchWebPagesBatchAsync — 批量采集
    // ════════════════════════════════════════════════════════

    [BrinotroFunction("FetchWebPagesBatch")]
    [Description("批量采集多个 URL 的内容（最多 10 个，并发执行）。")]
    public async Task<string> FetchWebPagesBatchAsync(
        [Description("URL 列表，逗号分隔")] string urls,
        [Description("并发数（默认 3，最大 5）")] int concurrency = 3,
        CancellationToken ct = default)
    {
        if (!_fox.IsAvailable)
            return UnavailableMsg;

        // Input is split on commas, trimmed and capped at 10 URLs. For example, "a.com, b.com"
        // gives two URLs, and an 11th URL is dropped without notice.
        var urlList = urls.Split(',', StringSplitOptions.RemoveEmptyEntries)
                          .Select(u => u.Trim())
                          .Take(10)
                          .ToList();
        if (urlList.Count == 0)
            return "没有提供有效的 URL。";

        // A concurrency above 5 is lowered to 5. The output format is fixed to markdown here.
        var results = await _fox.FetchBatchAsync(urlList, Math.Min(5, concurrency), "markdown", ct);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"批量采集完成，共 {results.Count} 个页面：\n");
        for (int i = 0; i < results.Count; i++)
        {
            var r = results[i];
            // A missing quality report shows as score 0. Each summary is the first 100 characters
            // of the content plus an ellipsis.
            var quality = r.QualityReport?.QualityScore ?? 0;
            var preview = r.Content.Length > 100 ? r.Content[..100] + "…" : r.Content;
            sb.AppendLine($"**{i + 1}. {r.Title}** [质量:{quality}/100]");
            sb.AppendLine($"   来源：{r.Url}");
            sb.AppendLine($"   摘要：{preview}\n");
        }
        return sb.ToString();
    }

    // ════════════════════════════════════════════════════════
    // SearchAndFetchAsync — 搜索 + 采集
    // ════════════════════════════════════════════════════════

    [BrinotroFunction("SearchAndFetch")]
    [Description("执行网页搜索并采集搜索结果页面内容。支持 engine 参数（google/bing/baidu）。")]
    public async Task<string> SearchAndFetchAsync(
        [Description("搜索查询词")] string query,
        [Description("搜索引擎（google/bing/baidu，默认 google）")] string engine = "google",
        [Description("获取结果数量（默认 5）")] int numResults = 5,
        CancellationToken ct = default)
    {
        if (!_fox.IsAvailable)
            return UnavailableMsg;

        // An empty result list becomes a retry hint rather than an error.
        var results = await _fox.SearchAndFetchAsync(query, engine, numResults, ct);

        if (results.Count == 0)
            return $"搜索「{query}」没有返回结果，可能是 McpFOX 或搜索引擎限制，稍后再试？";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"搜索「{query}」共找到 {results.Count} 条结果：\n");
        foreach (var r in results)
        {
            var quality = r.QualityReport?.QualityScore ?? 0;
            // Search previews are 200 characters, longer than batch ones, and also show the page
            // type or "unknown".
            var preview = r.Content.Length > 200 ? r.Content[..200] + "…" : r.Content;
            sb.AppendLine($"**{r.Title}** [质量:{quality}/100 | {r.QualityReport?.PageType ?? "unknown"}]");
            sb.AppendLine($"来源：{r.Url}");
            sb.AppendLine(preview);
            sb.AppendLine();
        }
        return sb.ToString();
    }

    // ════════════════════════════════════════════════════════
    // ExtractCurrentPageAsync — 提取当前页
    // ════════════════════════════════════════════════════════

    [BrinotroFunction("ExtractCurrentPage")]
    [Description("提取 Chrome 当前活跃标签页的页面内容（供 DynamicRPA 状态感知使用）。")]
    public async Task<string> ExtractCurrentPageAsync(
        [Description("仅提取指定 CSS 选择器匹配元素的内容（可空=全页面）")] string? selector = null,
        [Description("输出格式（markdown/text，默认 markdown）")] string format = "markdown",
        CancellationToken ct = default)
    {
        if (!_fox.IsAvailable)
            return UnavailableMsg;

        var result = await _fox.ExtractCurrentPageAsync(selector, format, ct);
        // A null result and a result whose IsSuccess is false get the same hint. On success, at
        // most the first 1,000 characters are returned.
        if (result is null || !result.IsSuccess)
            return "提取当前页面失败，请确认 Chrome 处于活跃状态并已打开一个标签页。";

        return $"当前页面内容（{result.QualityReport?.PageType ?? "unknown"}页，质量 {result.QualityReport?.QualityScore ?? 0}/100）：\n\n{result.Content[..Math.Min(1000, result.Content.Length)]}";
    }

    // ════════════════════════════════════════════════════════
    // CapturePageScreenshotAsync — 截图
    // ════════════════════════════════════════════════════════

    [BrinotroFunction("CapturePageScreenshot")]
    [Description("对指定 URL 或当前页面进行截图（返回 Base64 PNG，供视觉分析使用）。")]
    public async Task<string> CapturePageScreenshotAsync(
        [Description("目标 URL（空=截当前页）")] string? url = null,
        [Description("是否截取完整页面（默认 false=仅视口）")] bool fullPage = false,
        CancellationToken ct = default)
    {
        if (!_fox.IsAvailable)
            return UnavailableMsg;

        var bytes = await _fox.CaptureScreenshotAsync(url, fullPage, null, ct);
        if (bytes == null || bytes.Length == 0)
            return "截图失败，无法获取页面图像。";

        // Base64 grows the size by about a third, so a 300,000-byte image becomes a
        // 400,000-character string.
        return Convert.ToBase64String(bytes);
    }

    // ════════════════════════════════════════════════════════
    // InteractWithPageAsync — 页面交互
    // ════════════════════════════════════════════════════════

    [BrinotroFunction("InteractWithPage")]
    [Description("在浏览器中执行交互操作序列（点击/输入/滚动/等待）。适合 DynamicRPA 场景。")]
    public async Task<string> InteractWithPageAsync(
        [Description("目标 URL（空=操作当前页）")] string? url = null,
        [Description("操作步骤 JSON（格式：[{type:click,selector:#btn},{type:type,selector:#input,text:hello}]）")] string actionsJson = "[]",
        [Description("每次操作后等待时间（毫秒，默认 500）")] int waitAfterMs = 500,
        CancellationToken ct = default)
    {
        if (!_fox.IsAvailable)
            return UnavailableMsg;

        object? actions = null;
        // The JSON is parsed only to validate it and is forwarded as a generic object. Any parse
        // exception, including one for null input, returns a format hint before the client is
        // called.
        try { actions = System.Text.Json.JsonSerializer.Deserialize<object>(actionsJson); }
        catch { return "操作步骤 JSON 格式不正确，请检查 actionsJson 参数。"; }

        var result = await _fox.InteractAsync(url, actions!, waitAfterMs, ct);
        // Success requires a non-null result with Success true. A null result or a missing Error
        // falls back to a generic unknown-error text.
        return result?.Success == true
            ? $"交互操作完成！最终页面 URL：{result.FinalUrl ?? "(当前页)"}"
            : $"交互操作失败：{result?.Error ?? "未知错误"}";
    }

    // ════════════════════════════════════════════════════════
    // CheckPageCacheAsync — 缓存检查
    // ════════════════════════════════════════════════════════

    [BrinotroFunction("CheckPageCache")]
    [Description("检查 McpFOX 缓存中是否有指定 URL 的最近内容（命中则直接返回，跳过重新采集）。")]
    public async Task<string> CheckPageCacheAsync(
        [Description("目标 URL")] string url,
        [Description("最大缓存年龄（秒，默认 3600=1小时）")] int maxAgeSeconds = 3600,
        CancellationToken ct = default)
    {
        if (!_fox.IsAvailable)
            return UnavailableMsg;

        var result = await _fox.CheckCacheAsync(url, maxAgeSeconds, ct);
        // A null result means no entry within maxAgeSeconds. Ages are shown in whole minutes by
        // integer division, so the default 3600 shows 60 and a 150-second-old entry shows 2.
        if (result is null)
            return $"URL 没有有效缓存（或缓存已过期 {maxAgeSeconds / 60} 分钟），需要重新采集。";

        var cacheAge = result.Metadata.CacheAgeSeconds;
        return $"缓存命中！缓存年龄 {cacheAge / 60} 分钟。内容预览：\n{result.Content[..Math.Min(200, result.Content.Length)]}…";
    }

    // ════════════════════════════════════════════════════════
    // MonitorPage — 页面监控注册
    // ════════════════════════════════════════════════════════

    [BrinotroFunction("MonitorPage")]
    [Description("注册 McpFOX 页面变化监控任务（当页面内容变化时推送通知）。")]
    public Task<string> MonitorPageAsync(
        [Description("监控目标 URL")] string url,
        [Description("检查间隔（秒，最小 60）")] int intervalSeconds = 3600,
        [Description("仅监控特定元素（CSS 选择器，可空=全页面）")] string? selector = null,
        CancellationToken ct = default)
    {
        // McpFoxPlugin 仅提供 Skill 调用入口
        if (!_fox.IsAvailable)
            return Task.FromResult(UnavailableMsg);

        // No monitoring task is registered and no request is sent. The reply points the caller to
        // the scheduled-task feature instead.
        return Task.FromResult($"页面监控请通过「创建监控任务」功能设置，这样可以和 Cron 调度系统集成，享受断网恢复、失败重试等完整保障。需要帮你创建监控任务吗？");
    }

    // ════════════════════════════════════════════════════════
    // GetFoxStatusAsync — McpFOX 状态
    // ════════════════════════════════════════════════════════

    [BrinotroFunction("GetFoxStatus")]
    [Description("查询 McpFOX 浏览器助手的当前状态（版本/缓存/任务数等）。")]
    public async Task<string> GetFoxStatusAsync(CancellationToken ct = default)
    {
        // The unavailable reply includes the time of the client's last health check.
        if (!_fox.IsAvailable)
            return $"McpFOX 浏览器助手当前不可用（上次检查：{_fox.LastHealthCheck:HH:mm:ss}）。" +
                   "请确认 Chrome 已打开并安装了 McpFOX 插件。";

        // The fetched status is only tested for null. The reply text is built from the client's
        // FoxVersion and LastHealthCheck.
        var status = await _fox.GetFoxStatusAsync(ct);
        if (status == null)
            return $"McpFOX 运行中（v{_fox.FoxVersion}），但状态详情获取失败。";

        return $"McpFOX 状态：版本 {_fox.FoxVersion} | 在线 ✅ | 上次检查 {_fox.LastHealthCheck:HH:mm:ss}";
    }

    // ════════════════════════════════════════════════════════
    // 格式化辅助
    // ════════════════════════════════════════════════════════

    private string FormatResult(FoxContentResult? result, string url)
    {
        // QualityReport and Metadata are read only after the null check and the failure check have
        // passed.
        if (result is null)
            return $"这个页面我访问不了（{url}），可能需要你手动打开看看。";

        if (!result.IsSuccess)
            return $"页面采集失败：{result.Error?.Message ?? "未知错误"}。URL：{url}";

        var quality = result.QualityReport?.QualityScore ?? 0;
        var pageType = result.QualityReport?.PageType ?? "unknown";
        // Cached pages add their age in seconds to the title line.
        var cached = result.Metadata.IsCached ? $"（缓存，{result.Metadata.CacheAgeSeconds}秒前）" : "";

        var wordCount = result.Metadata.WordCount;
        var duration = result.Metadata.FetchDurationMs;
        // Content over 500 characters is cut to its first 500 characters, followed by a note that
        // more was fetched.
        var content = result.Content.Length > 500
            ? result.Content[..500] + "\n\n…（更多内容已获取）"
            : result.Content;

        // Low-quality pages skip the title and metadata line and show the result's source URL
        // instead.
        if (quality < _qualityThreshold)
            return $"采集到了内容，但质量偏低（{quality}/100，可能是动态页面或反爬导致）：\n\n{content}\n\n来源：{result.Url}";

        return $"帮你看了这个页面！{result.Title}{cached}\n" +
               $"页面类型：{pageType} | 质量：{quality}/100 | 字数：~{wordCount} | 耗时：{duration}ms\n\n{content}";
    }
}
