/*
 * Implements three interchangeable web fetchers and chains them, using a null result to mean "try
 * the next source". The McpFOX strategy fetches through the bridge client, retries in render mode
 * when the quality report asks for it, drops results below its quality threshold and maps the rest
 * to BrinotroWebContent. The WebApi strategy wraps WebApiAdapter and assigns a fixed score. The
 * composite sends local URLs straight to the WebApi path; for other URLs it tries McpFOX first
 * when that is enabled and reachable, and falls back whenever McpFOX returns null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Bridge.Rpa.McpFox
{
    /// <summary>
    /// McpFOX 抓取策略 — 集成到 BRINOTRO RPA 采集层
    /// 
    /// 工作流程：
    /// 1. 首先调用 McpFOX fox_fetch
    /// 2. 如果页面带有需要渲染的信号，自动重试 Render 模式
    /// 3. QualityScore < 阈值（默认30）时返回 null，由调用方降级
    /// 4. 返回 BrinotroWebContent
    /// </summary>
    public sealed class McpFoxFetchStrategy : IWebFetchStrategy
    {
        private readonly McpFoxBridgeClient _fox;
        private readonly int _qualityThreshold;
        private readonly bool _enableRenderFallback;

        /// <summary>是否可用</summary>
        public bool IsAvailable => _fox.IsAvailable;

        /// <summary>
        /// Defaults: results scoring under 30 are rejected, and the render retry is on.
        /// </summary>
        public McpFoxFetchStrategy(
            McpFoxBridgeClient fox,
            int qualityThreshold = 30,
            bool enableRenderFallback = true)
        {
            _fox = fox;
            _qualityThreshold = qualityThreshold;
            _enableRenderFallback = enableRenderFallback;
        }

        /// <summary>
        /// 抓取 URL — 带降级的完整流程
        /// </summary>
        public async Task<BrinotroWebContent> FetchAsync(
            string url, CancellationToken ct = default)
        {
            // ── 第1步：HTTP 层抓取 ──
            FoxContentResult? result = await _fox.FetchAsync(
                url, format: "markdown", useCache: true, ct: ct);

            // Null here means the client was unavailable or the call failed, which the composite
            // treats as a reason to fall back.
            if (result is null)
                return null;

            // ── 第2步：需要渲染 → Render 重试 ──
            if (_enableRenderFallback && result.QualityReport?.QualityFlags.RenderRequired == true && !result.Metadata.AutoEscalatedToRender)
            {
                // The retry runs only when the report flags render as required and the server has
                // not already escalated on its own; a missing report counts as no flag.
                RpaLogger.Debug(RpaLogTag.McpFox, $"SPA 信号触发渲染模式重试: {url}");

                FoxContentResult? rendered = await _fox.FetchAsync(
                    url, format: "markdown", fetcher: "render", ct: ct);

                // The rendered result replaces the first only with a strictly higher score: 20
                // then 45 switches to the rendered page, which then passes the default threshold
                // of 30; a tie keeps the first.
                if (rendered is not null && (rendered.QualityReport?.QualityScore ?? 0) > (result.QualityReport?.QualityScore ?? 0))
                {
                    result = rendered;
                }
            }

            // ── 第3步：质量门 → 不达标返回 null（让调用方降级）──
            if ((result.QualityReport?.QualityScore ?? 0) < _qualityThreshold)
            {
                RpaLogger.Warn(RpaLogTag.McpFox, $"内容质量过低 (score={result.QualityReport?.QualityScore ?? 0}/{_qualityThreshold}), 降级", url);
                // Returning null rather than the weak result lets CompositeWebFetchStrategy try
                // WebApiAdapter.
                return null;
            }

            // ── 第4步：映射到 BRINOTRO 内容模型 ──
            return FoxContentToBrinotroMapper.Map(result);
        }
    }

    /// <summary>
    /// WebApiFetchStrategy — 降级到原有的 WebApiAdapter 管线
    /// </summary>
    public sealed class WebApiFetchStrategy : IWebFetchStrategy
    {
        public bool IsAvailable => true; // WebApiFetchStrategy 始终可用

        // 内部委托到 BRINOTRO.TrayTool.Bridge.Web.WebApiAdapter
        public async Task<BrinotroWebContent> FetchAsync(
            string url, CancellationToken ct = default)
        {
            try
            {
                var feiaResult = await BRINOTRO.TrayTool.Bridge.Web.WebApiAdapter.FetchPageAsync(url, ct);
                var content = feiaResult?.Content ?? string.Empty;
                if (string.IsNullOrWhiteSpace(content))
                    return null;

                // PlainText is the raw adapter content, not run through ExtractPlainText, and the
                // fixed score of 40 clears the default threshold of 30 in IsWorthArchiving.
                return new BrinotroWebContent
                {
                    Url = url,
                    Title = ExtractTitle(content),
                    MarkdownContent = content,
                    PlainText = content,
                    WordCount = FoxContentToBrinotroMapper.EstimateWordCount(content),
                    FetchedAt = DateTime.UtcNow,
                    QualityScore = 40, // 降级通道固定中低分
                    IsFromFox = false,
                    PageType = "generic",
                };
            }
            catch
            {
                // Any exception becomes null, and the composite hands that null to its own caller,
                // since this is the last source.
                return null;
            }
        }

        private static string ExtractTitle(string html)
        {
            // Worked example: for "<title> Home </title>" the slice starts 7 characters past the
            // tag start, the length of "<title>", giving "Home" after trimming; a tag with
            // attributes is not found and yields an empty title.
            var start = html.IndexOf("<title>", StringComparison.OrdinalIgnoreCase);
            var end = html.IndexOf("</title>", StringComparison.OrdinalIgnoreCase);
            if (start >= 0 && end > start)
                return html[(start + 7)..end].Trim();
            return string.Empty;
        }
    }
    /// <summary>
    /// Composite 抓取策略 — 组合 MCP-FOX + WebApiAdapter，自动降级
    /// 
    /// 工作流程:
    /// 1. 本机地址 → 直接走 WebApiAdapter
    /// 2. MCP-FOX 可用 → 调用 McpFoxFetchStrategy
    /// 3. MCP-FOX 不可用/质量不达标 → 降级 WebApiAdapter
    /// </summary>
    public sealed class CompositeWebFetchStrategy : IWebFetchStrategy
    {
        private readonly McpFoxFetchStrategy _mcpFox;
        private readonly WebApiFetchStrategy _fallback;
        private bool _enableMcpFox;

        /// <summary>
        /// Always true, because the fallback always reports itself available.
        /// </summary>
        public bool IsAvailable => _mcpFox.IsAvailable || _fallback.IsAvailable;

        public CompositeWebFetchStrategy(
            McpFoxFetchStrategy mcpFox,
            bool enableMcpFox = true)
        {
            _mcpFox = mcpFox;
            _fallback = new WebApiFetchStrategy();
            _enableMcpFox = enableMcpFox;
        }

        /// <summary>
        /// 切换 MCP-FOX 开关（UI 层可调）
        /// </summary>
        public void SetMcpFoxEnabled(bool enabled) => _enableMcpFox = enabled;

        /// <summary>
        /// 抓取网页 — 完整降级链路
        /// </summary>
        public async Task<BrinotroWebContent> FetchAsync(
            string url, CancellationToken ct = default)
        {
            // ── 第1步：检查本机 URL → 直接走 WebApiAdapter ──
            if (IsLocalUrl(url))
                return await _fallback.FetchAsync(url, ct);

            // ── 第2步：MCP-FOX 优先 ──
            if (_enableMcpFox && _mcpFox.IsAvailable)
            {
                // Null here covers both an unreachable service and a result under the quality
                // threshold.
                var result = await _mcpFox.FetchAsync(url, ct);
                if (result is not null)
                {
                    RpaLogger.Debug(RpaLogTag.McpFox, $"McpFOX 采集成功: score={result.QualityScore}", url);
                    BRINOTRO.TrayTool.Bridge.Kernel.PerformanceMonitor.Instance.RecordMcpFoxCall(true);
                    return result;
                }
                RpaLogger.LogFallback("fox", "webapi", "fox_fetch_failed", url);
                BRINOTRO.TrayTool.Bridge.Kernel.PerformanceMonitor.Instance.RecordMcpFoxCall(false, 0, true);
            }

            // ── 第3步：WebApiAdapter 降级 ──
            return await _fallback.FetchAsync(url, ct);
        }

        /// <summary>
        /// 检查 URL 是否为本机地址 (loopback/localhost)
        /// </summary>
        private static bool IsLocalUrl(string url)
        {
            try
            {
                var uri = new Uri(url);
                // A string that fails to parse counts as non-local, so it follows the normal
                // McpFOX-then-fallback chain.
                return uri.IsLoopback || uri.Host == "localhost";
            }
            catch
            {
                return false;
            }
        }
    }
}
