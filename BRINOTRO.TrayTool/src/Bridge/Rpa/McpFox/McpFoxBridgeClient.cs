/*
 * Wraps a local McpFOX MCP server behind a process-wide singleton that sends JSON-RPC 2.0
 * tools/call requests over HTTP. Configure must run first to set the base URL and headers. A
 * successful CheckHealthAsync is then needed, because availability starts false and every public
 * tool method returns null or an empty list while it is false. Each tool method builds its
 * arguments with BuildArgs and goes through CallToolRawAsync, which posts the envelope and returns
 * the first text item of the result as a stream; CallToolAsync deserializes that stream into the
 * requested type. Network failures and timeouts clear availability until the next healthy check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Bridge.Rpa.McpFox
{
    /// <summary>
    /// ═══════════════════════════════════════════════════════════════
    /// McpFoxBridgeClient — BRINOTRO ↔ McpFOX MCP Server 通信桥梁
    /// ═══════════════════════════════════════════════════════════════
    /// 
    /// 职责：
    ///   1. 封装 McpFOX MCP JSON-RPC 2.0 协议 → BRINOTRO 友好的 C# API
    ///   2. 将 BRINOTRO 的网页采集需求委托给 McpFOX 处理
    ///   3. 提供能力：Fetch / Search / Extract / Interact / Screenshot / Cache / Status
    /// 
    /// 通信方式：
    ///   HTTP POST http://localhost:7431/mcp（JSON-RPC）
    ///   一问一答的请求/响应模式
    /// 
    /// 容错策略：
    ///   调用不可达时标记为不可用，所有方法返回空结果
    /// </summary>
    public sealed class McpFoxBridgeClient : IAsyncDisposable
    {
        /// <summary>
        /// Lazy creates the single instance on first access to Instance, in its default thread-safe
        /// mode, so concurrent first callers share one object.
        /// </summary>
        private static readonly Lazy<McpFoxBridgeClient> _lazy = new(() => new McpFoxBridgeClient());

        /// <summary>全局单例</summary>
        public static McpFoxBridgeClient Instance => _lazy.Value;

        // ── 配置 ──────────────────────────────────────────────────
        private volatile bool _isAvailable;
        /// <summary>
        /// Set once under _configureLock; CallToolRawAsync refuses to send anything until it is
        /// true.
        /// </summary>
        private bool _initialized;
        private bool _disposed; // 防止 Dispose 后继续调用
        private string _bearerToken;

        /// <summary>
        /// One HttpClient serves every request; its default headers are fixed in Configure, and
        /// per-call time limits come from linked cancellation tokens.
        /// </summary>
        private readonly HttpClient _http = new();
        private readonly object _configureLock = new();

        /// <summary>McpFOX 是否可用（经过健康检查）</summary>
        public bool IsAvailable => _isAvailable;

        /// <summary>McpFOX 当前版本</summary>
        public string FoxVersion { get; private set; }

        /// <summary>最后健康检查时间</summary>
        public DateTime LastHealthCheck { get; private set; }

        /// <summary>MCP Server 地址</summary>
        public string BaseUrl { get; private set; }

        // ─── 超时常量 ─────────────────────────────────────────────
        private static readonly TimeSpan FetchTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Also used for cache lookups in CheckCacheAsync.
        /// </summary>
        private static readonly TimeSpan ExtractTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Also caps the fox_status call in GetFoxStatusAsync.
        /// </summary>
        private static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan BatchItemTimeout = TimeSpan.FromSeconds(20);

        // ─── JSON 序列化选项 ──────────────────────────────────────
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// 配置连接参数
        /// </summary>
        public void Configure(string baseUrl = "http://localhost:7431", string bearerToken = "")
        {
            // Double-checked pattern: once configured, later calls return here and their arguments
            // are ignored, so the first caller's URL and token stay for the life of the instance.
            if (_initialized) return;

            lock (_configureLock)
            {
                if (_initialized) return;

                BaseUrl = baseUrl.TrimEnd('/');
                _bearerToken = bearerToken;

                _http.DefaultRequestHeaders.Accept.Clear();
                _http.DefaultRequestHeaders.Accept.Add(
                    new MediaTypeWithQualityHeaderValue("application/json"));

                // Without a non-blank token no Authorization header is sent.
                if (!string.IsNullOrWhiteSpace(_bearerToken))
                    _http.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", _bearerToken);

                _initialized = true;
            }

            // Runs only for the call that did the configuring, since a racing caller returns while
            // still inside the lock.
            RpaLogger.Info(RpaLogTag.McpFox, "McpFoxBridgeClient 配置: url=" + BaseUrl);
        }

        // ═══════════════════════════════════════════════════════════
        // ① 健康检查
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// 检查 McpFOX 是否在线并更新 IsAvailable 状态
        /// </summary>
        public async Task CheckHealthAsync(CancellationToken ct = default)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Health checks are capped at three seconds even if the caller's token never
                // fires.
                cts.CancelAfter(HealthTimeout);

                var response = await _http.GetStringAsync(BaseUrl + "/health", cts.Token);
                using var doc = JsonDocument.Parse(response);
                var root = doc.RootElement;

                // Availability requires a status property whose string is exactly "healthy"; any
                // other well-formed reply marks the service unavailable without throwing.
                bool available = root.TryGetProperty("status", out var s) && s.GetString() == "healthy";
                FoxVersion = root.TryGetProperty("version", out var v) ? v.GetString() : null;
                var wasAvailable = _isAvailable;
                _isAvailable = available;
                LastHealthCheck = DateTime.UtcNow;

                // Events fire only on a change of state, so repeated polls in the same state emit
                // nothing.
                if (!wasAvailable && available)
                {
                    RpaLogger.Info(RpaLogTag.McpFox, $"McpFOX 已就绪: v{FoxVersion}");
                    AgentEventEmitter.Instance.Emit("mcpfox_available",
                        new { version = FoxVersion, at = LastHealthCheck.ToString("O") });
                }
                else if (wasAvailable && !available)
                {
                    RpaLogger.Warn(RpaLogTag.McpFox, "McpFOX 变为不可用");
                    AgentEventEmitter.Instance.Emit("mcpfox_unavailable",
                        new { at = LastHealthCheck.ToString("O") });
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                // Timeouts and caller cancellation land here as well as connection errors; an
                // unavailable event is emitted only if the service was available before.
                var wasAvailable = _isAvailable;
                _isAvailable = false;
                LastHealthCheck = DateTime.UtcNow;
                FoxVersion = null;

                if (wasAvailable)
                {
                    RpaLogger.Warn(RpaLogTag.McpFox, "McpFOX 健康检查失败（服务不可达）");
                    AgentEventEmitter.Instance.Emit("mcpfox_unavailable",
                        new { error = ex.Message, at = LastHealthCheck.ToString("O") });
                }
            }
            catch (Exception ex)
            {
                // Any other exception, such as a malformed health body, also clears availability
                // but emits no event and is logged as an error.
                _isAvailable = false;
                RpaLogger.Error(RpaLogTag.McpFox, "McpFOX 健康检查异常", ex);
            }
        }

        // ═══════════════════════════════════════════════════════════
        // ② MCP 工具调用 — fox_* 系列
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// fox_fetch — 获取单个 URL，返回 Markdown 内容
        /// </summary>
        public async Task<FoxContentResult?> FetchAsync(
            string url, string format = "markdown", string? waitSelector = null,
            string? fetcher = null, bool useCache = true, CancellationToken ct = default)
        {
            // Every tool method starts with this guard, so nothing is sent until a health check
            // has succeeded.
            if (!_isAvailable) return null;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // BuildArgs drops null entries, so wait_selector and fetcher are left out of the
            // request when not given.
            var args = BuildArgs(
                ("url", url), ("format", format), ("wait_selector", waitSelector),
                ("fetcher", fetcher), ("use_cache", useCache)
            );

            var result = await CallToolAsync<FoxContentResult>("fox_fetch", args, FetchTimeout, ct);
            sw.Stop();

            // Metrics, the call log and the audit entry are written for every attempt past the
            // guard, with success meaning a non-null result.
            BRINOTRO.TrayTool.Bridge.Kernel.PerformanceMonitor.Instance.RecordMcpFoxCall(result is not null, sw.ElapsedMilliseconds);
            RpaLogger.LogFoxCall("fox_fetch", result is not null, url, sw.ElapsedMilliseconds, result?.QualityReport?.QualityScore, result?.Metadata.IsCached);
            RpaAuditLog.Record(RpaAuditEntry.ForFox("fox_fetch", result is not null, sw.ElapsedMilliseconds, url));

            return result;
        }

        /// <summary>
        /// fox_fetch_batch — 并发批量获取 URL
        /// </summary>
        public async Task<IReadOnlyList<FoxContentResult>> FetchBatchAsync(
            IEnumerable<string> urls, int concurrency = 3, string format = "markdown",
            CancellationToken ct = default)
        {
            if (!_isAvailable) return Array.Empty<FoxContentResult>();

            // The sequence is enumerated once here, and this list is what gets serialized.
            var urlList = urls.ToList();
            var args = BuildArgs(
                ("urls", urlList), ("concurrency", concurrency), ("format", format)
            );

            // One 60-second limit covers the whole batch; concurrency is only forwarded to the
            // server.
            var results = await CallToolAsync<List<FoxContentResult>>(
                "fox_fetch_batch", args, TimeSpan.FromSeconds(60), ct);

            // A failed call returns an empty list, never null.
            return results?.AsReadOnly() ?? (IReadOnlyList<FoxContentResult>)Array.Empty<FoxContentResult>();
        }

        /// <summary>
        /// fox_search_fetch — 搜索并批量获取结果详情
        /// </summary>
        public async Task<IReadOnlyList<FoxContentResult>> SearchAndFetchAsync(
            string query, string engine = "google", int numResults = 5,
            CancellationToken ct = default)
        {
            if (!_isAvailable) return Array.Empty<FoxContentResult>();

            var args = BuildArgs(
                ("query", query), ("engine", engine), ("num_results", numResults),
                ("fetch_content", true)
            );

            // fetch_content is always sent as true; as with the batch call, the whole request has
            // a single 60-second limit.
            var results = await CallToolAsync<List<FoxContentResult>>(
                "fox_search_fetch", args, TimeSpan.FromSeconds(60), ct);

            return results?.AsReadOnly() ?? (IReadOnlyList<FoxContentResult>)Array.Empty<FoxContentResult>();
        }

        /// <summary>
        /// fox_extract — 从当前浏览器页面提取内容
        /// </summary>
        public async Task<FoxContentResult?> ExtractCurrentPageAsync(
            string? selector = null, string format = "markdown",
            CancellationToken ct = default)
        {
            if (!_isAvailable) return null;

            var args = BuildArgs(("selector", selector), ("format", format));
            return await CallToolAsync<FoxContentResult>("fox_extract", args, ExtractTimeout, ct);
        }

        /// <summary>
        /// fox_interact — 页面交互
        /// </summary>
        public async Task<FoxInteractResult?> InteractAsync(
            string? url = null, object? actions = null,
            int waitAfterMs = 500, CancellationToken ct = default)
        {
            if (!_isAvailable) return null;

            // actions is typed as object and is serialized by its runtime type inside the
            // arguments dictionary.
            var args = BuildArgs(
                ("url", url), ("actions", actions), ("wait_after", waitAfterMs)
            );

            return await CallToolAsync<FoxInteractResult>("fox_interact", args,
                TimeSpan.FromSeconds(30), ct);
        }

        /// <summary>
        /// fox_screenshot — 页面截图
        /// </summary>
        public async Task<byte[]?> CaptureScreenshotAsync(
            string? url = null, bool fullPage = false, string? selector = null,
            CancellationToken ct = default)
        {
            if (!_isAvailable) return null;

            var args = BuildArgs(("url", url), ("full_page", fullPage), ("selector", selector));
            // The raw stream is parsed directly because the payload is an object with a
            // screenshot_base64 field rather than a FoxContentResult.
            using var respStream = await CallToolRawAsync("fox_screenshot", args,
                TimeSpan.FromSeconds(15), ct);
            if (respStream is null) return null;

            using var doc = await JsonDocument.ParseAsync(respStream, cancellationToken: ct);
            if (doc.RootElement.TryGetProperty("screenshot_base64", out var b64))
            {
                var base64Str = b64.GetString();
                // A missing or null field returns null; otherwise the Base64 text is decoded into
                // image bytes.
                return base64Str is not null ? Convert.FromBase64String(base64Str) : null;
            }

            return null;
        }

        /// <summary>
        /// 检查 URL 是否在 McpFOX 缓存中命中
        /// </summary>
        public async Task<FoxContentResult?> CheckCacheAsync(
            string url, int? maxAgeSeconds = null, CancellationToken ct = default)
        {
            if (!_isAvailable) return null;

            // With no maxAgeSeconds the key is omitted from the request.
            var args = BuildArgs(("url", url), ("max_age_seconds", maxAgeSeconds));
            return await CallToolAsync<FoxContentResult>("fox_cache_get", args, ExtractTimeout, ct);
        }

        /// <summary>
        /// 获取 McpFOX 状态信息
        /// </summary>
        public async Task<Dictionary<string, object>?> GetFoxStatusAsync(CancellationToken ct = default)
        {
            if (!_isAvailable) return null;

            return await CallToolAsync<Dictionary<string, object>>("fox_status",
                new Dictionary<string, object>(), HealthTimeout, ct);
        }

        // ═══════════════════════════════════════════════════════════
        // 内部工作方法
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// MCP JSON-RPC 2.0 工具调用 — 核心方法
        /// </summary>
        private async Task<T?> CallToolAsync<T>(string toolName,
            Dictionary<string, object> arguments, TimeSpan timeout,
            CancellationToken ct) where T : class
        {
            // Only deserialization errors are handled here; transport and protocol failures
            // already come back from CallToolRawAsync as a null stream.
            try
            {
                using var stream = await CallToolRawAsync(toolName, arguments, timeout, ct);
                if (stream is null) return null;

                // The stream holds the text of the first result content item, so T must match the
                // JSON the tool puts in that text.
                return await JsonSerializer.DeserializeAsync<T>(stream, JsonOpts, ct);
            }
            catch (JsonException jex)
            {
                RpaLogger.Error(RpaLogTag.McpFox, $"JSON 反序列化失败: {toolName}", jex);
                return null;
            }
        }

        private async Task<Stream?> CallToolRawAsync(string toolName,
            Dictionary<string, object> arguments, TimeSpan timeout,
            CancellationToken ct)
        {
            // Nothing is sent before Configure has run or after DisposeAsync.
            if (!_initialized || _disposed) return null;

            // JSON-RPC 2.0 请求
            var requestId = Guid.NewGuid().ToString("N")[..8];
            // Envelope: a short random id, method tools/call, and params holding the tool name and
            // its arguments; the id is not compared with the reply.
            var requestBody = new
            {
                jsonrpc = "2.0",
                id = requestId,
                method = "tools/call",
                @params = new { name = toolName, arguments },
            };

            var content = new StringContent(
                JsonSerializer.Serialize(requestBody),
                Encoding.UTF8, "application/json");

            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(timeout);

                // The timeout and the caller's token both cancel the post; a timeout lands in the
                // handler below and marks the service unavailable, a caller's cancel does not.
                var response = await _http.PostAsync(BaseUrl + "/mcp", content, cts.Token);

                // A non-success status returns null but, unlike a network error, leaves
                // availability unchanged.
                if (!response.IsSuccessStatusCode)
                {
                    RpaLogger.Warn(RpaLogTag.McpFox, $"MCP 调用失败: {toolName} HTTP {(int)response.StatusCode}");
                    return null;
                }

                var respJson = await response.Content.ReadAsStringAsync(cts.Token);

                using var doc = JsonDocument.Parse(respJson);
                var root = doc.RootElement;

                // 检查 JSON-RPC 错误
                if (root.TryGetProperty("error", out var rpcError))
                {
                    // A JSON-RPC error object is logged with its message, or "unknown" when it has
                    // none, and the call yields null.
                    var errMsg = rpcError.TryGetProperty("message", out var m) ? m.GetString() : "unknown";
                    RpaLogger.Warn(RpaLogTag.McpFox, $"MCP 工具错误: {toolName} → {errMsg}");
                    return null;
                }

                // 提取 result.content[0].text
                if (!root.TryGetProperty("result", out var result))
                    return null;

                string? jsonText = null;
                // Only the first content item is read, and only its text property; an empty array
                // or a missing text yields null.
                if (result.TryGetProperty("content", out var contentArray) &&
                    contentArray.ValueKind == JsonValueKind.Array &&
                    contentArray.GetArrayLength() > 0)
                {
                    var firstContent = contentArray[0];
                    if (firstContent.TryGetProperty("text", out var textProp))
                        jsonText = textProp.GetString();
                }

                if (jsonText is null)
                    return null;

                // The inner text is itself JSON, re-encoded as UTF-8 so callers can deserialize or
                // parse it as a stream.
                return new MemoryStream(Encoding.UTF8.GetBytes(jsonText));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // This clause must stay above the next one; otherwise a caller's own cancellation
                // would also be treated as an outage.
                return null;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                // Network errors and timeouts mark the service unavailable until the next
                // successful health check.
                _isAvailable = false;
                // Only the exception type name is logged for these expected failures.
                RpaLogger.Warn(RpaLogTag.McpFox, $"McpFOX 不可达: {toolName} → {ex.GetType().Name}");
                return null;
            }
            catch (Exception ex)
            {
                // Anything else, such as a malformed reply envelope, is logged as an error and
                // returns null without changing availability.
                RpaLogger.Error(RpaLogTag.McpFox, $"MCP 调用异常: {toolName}", ex);
                return null;
            }
        }

        /// <summary>
        /// Worked example: pairs (url, "a"), (fetcher, null), (use_cache, true) give a dictionary
        /// of url "a" and use_cache true; a repeated key keeps the later value.
        /// </summary>
        private static Dictionary<string, object> BuildArgs(
            params (string Key, object? Value)[] pairs)
        {
            var dict = new Dictionary<string, object>();
            foreach (var (key, value) in pairs)
            {
                if (value is not null)
                    dict[key] = value;
            }
            return dict;
        }

        public ValueTask DisposeAsync()
        {
            // Disposal is idempotent; afterwards every tool call on the shared singleton returns
            // null, since _disposed is never reset and the HttpClient has been disposed.
            if (_disposed) return ValueTask.CompletedTask;
            _disposed = true;
            _http.Dispose();
            RpaLogger.Info(RpaLogTag.McpFox, "McpFoxBridgeClient 已释放");
            return ValueTask.CompletedTask;
        }
    }
}
