/*
 * Wraps the HTTP calls to one proxy service: a health probe, a model listing, and a streamed chat
 * completion read as server-sent events. The constructor builds a single HttpClient that every
 * call shares, carrying the trimmed base URL, a JSON Accept header and an optional bearer token.
 * Its built-in timeout is turned off, so each call bounds itself through a cancellation token
 * instead. Failures are logged and become false, an empty list, or an early end of the delta
 * sequence rather than exceptions. The one exception is cancellation while a stream line is being
 * read, which reaches the caller. Dispose releases the shared client once.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Connectors.Sap
{
    /// <summary>
    /// SAP (sap-ai-proxy) HTTP 客户端封装。
    /// </summary>
    internal sealed class SapHttpClient : IDisposable
    {
        private readonly HttpClient _http;
        /// <summary>
        /// Stored without a trailing slash so that appending paths such as "/health" never produces
        /// a double slash.
        /// </summary>
        private readonly string     _baseUrl;
        private bool _disposed;

        internal SapHttpClient(SapConfig cfg)
        {
            _baseUrl = cfg.BaseUrl.TrimEnd('/');

            // Pooled connections older than five minutes are not reused, and ConnectTimeout limits
            // only establishing the connection, not the time spent reading a response.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout           = TimeSpan.FromMilliseconds(cfg.ConnectTimeoutMs),
            };

            // An infinite timeout stops long streamed answers from being cut off by HttpClient's
            // default limit; callers must pass a token if they want a bound.
            _http = new HttpClient(handler)
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            };
            _http.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            // Without a non-blank key, requests are sent with no Authorization header at all.
            if (!string.IsNullOrWhiteSpace(cfg.ApiKey))
            {
                _http.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", cfg.ApiKey);
            }
        }

        // ---------------------------------------------------------------
        // 健康检查
        // ---------------------------------------------------------------

        /// <summary>ping GET /health，返回是否可达。</summary>
        internal async Task<bool> CheckHealthAsync(int timeoutMs = 5000)
        {
            try
            {
                // The source cancels itself after timeoutMs; the resulting cancellation exception
                // is caught below and reported as unreachable.
                using var cts  = new CancellationTokenSource(timeoutMs);
                using var resp = await _http.GetAsync($"{_baseUrl}/health", cts.Token);
                // Any non-2xx status counts as unhealthy even though the server answered.
                return resp.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                Logger.Debug($"[SapHttpClient] 健康检查失败: {ex.Message}", nameof(CheckHealthAsync));
                return false;
            }
        }

        // ---------------------------------------------------------------
        // 模型列表  GET /v1/models
        // ---------------------------------------------------------------

        internal async Task<IReadOnlyList<SapModelInfo>> GetModelsAsync(CancellationToken ct = default)
        {
            try
            {
                using var resp    = await _http.GetAsync($"{_baseUrl}/v1/models", ct);
                // A non-2xx status throws here and ends in the catch, so callers cannot tell an
                // error response from an empty model list.
                resp.EnsureSuccessStatusCode();
                var json    = await resp.Content.ReadAsStringAsync(ct);
                var parsed  = JsonSerializer.Deserialize<SapModelsResponse>(json, _jsonOpts);
                // A body of JSON null or one without "data" yields an empty array, so the result
                // is never null.
                return parsed?.Data ?? (IReadOnlyList<SapModelInfo>)Array.Empty<SapModelInfo>();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[SapHttpClient] GetModels 失败: {ex.Message}", nameof(GetModelsAsync));
                return Array.Empty<SapModelInfo>();
            }
        }

        // ---------------------------------------------------------------
        // 流式 SSE  POST /v1/chat/completions  (stream=true)
        // 统一返回任意任务解析好的 delta 文本序列。
        // ---------------------------------------------------------------

        /// <summary>
        /// 已知上游对 null 值参数（如 <c>temperature: null</c>）会返回 502，
        /// 因此请求体中所有可选参数必须仅在显式设置时才写入。
        /// </summary>
        internal async IAsyncEnumerable<string> StreamChatRawAsync(
            SapChatCompletionRequest  request,
            [System.Runtime.CompilerServices.EnumeratorCancellation]
            CancellationToken         ct = default)
        {
            // With the shared options, Temperature is omitted when null, which satisfies the rule
            // above about never sending null parameters; the explicit JsonPropertyName attributes
            // take precedence over the snake_case policy.
            var body = JsonSerializer.Serialize(request, _jsonOpts);
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            Logger.Debug(
                $"[SapHttpClient] StreamChat → POST {_baseUrl}/v1/chat/completions" +
                $" model={request.Model} msgs={request.Messages.Count}" +
                $" bodyBytes={Encoding.UTF8.GetByteCount(body)}",
                nameof(StreamChatRawAsync));
            using var httpReq = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/v1/chat/completions")
            {
                Content = content
            };
            // Added per request, so the stream request sends both this and the default
            // application/json Accept value.
            httpReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

            // C# 不支持在 try-catch 块内 yield return（CS1626）
            HttpResponseMessage? resp = null;
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, letting deltas be
                // yielded while the body is still arriving instead of after it is fully buffered.
                resp = await _http.SendAsync(httpReq, HttpCompletionOption.ResponseHeadersRead, ct);
                Logger.Debug(
                    $"[SapHttpClient] StreamChat ← HTTP {(int)resp.StatusCode} Content-Type={resp.Content.Headers.ContentType}",
                    nameof(StreamChatRawAsync));
                resp.EnsureSuccessStatusCode();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[SapHttpClient] StreamChat 连接失败: {ex.Message}", nameof(StreamChatRawAsync));
                // Needed here because the using declaration below is not reached on this path.
                resp?.Dispose();
                yield break;
            }

            // From this point the response's lifetime is tied to the enumerator, so an early break
            // by the consumer still releases the connection.
            using var _ = resp;

            Stream stream;
            try
            {
                stream = await resp.Content.ReadAsStreamAsync(ct);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[SapHttpClient] StreamChat 读取响应流失败: {ex.Message}", nameof(StreamChatRawAsync));
                yield break;
            }

            await using var _stream = stream;
            {
                using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
                int deltaCount = 0, lineCount = 0;
                // Cancellation noticed between lines ends the sequence quietly; cancellation
                // during ReadLineAsync is excluded from the catch and propagates as
                // OperationCanceledException.
                while (!ct.IsCancellationRequested)
                {
                    string? line;
                    try { line = await reader.ReadLineAsync(ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Logger.Debug($"[SapHttpClient] SSE 读取中断 (lineCount={lineCount}): {ex.Message}", nameof(StreamChatRawAsync));
                        break;
                    }

                    // A null line means the server closed the stream without sending [DONE].
                    if (line is null)
                    {
                        Logger.Debug($"[SapHttpClient] SSE 流结束 lineCount={lineCount} deltaCount={deltaCount}", nameof(StreamChatRawAsync));
                        break;
                    }
                    lineCount++;

                    // Event, id, comment and blank separator lines are skipped; the prefix must
                    // include the single space after the colon.
                    if (!line.StartsWith("data: ")) continue;
                    // For "data: {\"choices\":[]}" the payload is "{\"choices\":[]}".
                    var payload = line["data: ".Length..];

                    if (payload == "[DONE]")
                    {
                        Logger.Debug($"[SapHttpClient] SSE [DONE] received deltaCount={deltaCount}", nameof(StreamChatRawAsync));
                        break;
                    }
                    if (string.IsNullOrWhiteSpace(payload)) continue;

                    string? delta = null;
                    try
                    {
                        using var doc = JsonDocument.Parse(payload);
                        var root      = doc.RootElement;
                        // Only the first choice is read; chunks that carry just a role, a finish
                        // reason or a non-string content produce no delta.
                        if (root.TryGetProperty("choices", out var choices) &&
                            choices.GetArrayLength() > 0)
                        {
                            var first = choices[0];
                            if (first.TryGetProperty("delta", out var d) &&
                                d.TryGetProperty("content", out var c) &&
                                c.ValueKind == JsonValueKind.String)
                            {
                                delta = c.GetString();
                            }
                        }
                    }
                    catch (JsonException ex)
                    {
                        // The payload is cut to at most 80 characters for the log; the bad line is
                        // dropped and reading continues.
                        Logger.Debug($"[SapHttpClient] SSE JSON 解析失败 payload={payload[..Math.Min(80, payload.Length)]}: {ex.Message}", nameof(StreamChatRawAsync));
                        continue;
                    }

                    // Empty content strings are not yielded and do not advance the counter.
                    if (string.IsNullOrEmpty(delta)) continue;
                    deltaCount++;
                    // Logs deltas 1, 2 and 3, then every twentieth (20, 40, …), so long answers do
                    // not flood the log.
                    if (deltaCount <= 3 || deltaCount % 20 == 0)
                        Logger.Debug($"[SapHttpClient] SSE delta#{deltaCount} len={delta.Length}", nameof(StreamChatRawAsync));
                    yield return delta;
                }
            }
        }

        /// <summary>
        /// Safe to call twice; the HttpClient constructed over the handler also disposes that
        /// handler.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _http.Dispose();
        }

        // ---------------------------------------------------------------
        // 内部：JSON 序列化选项
        // ---------------------------------------------------------------
        private static readonly JsonSerializerOptions _jsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true,
        };
    }

    // -------------------------------------------------------------------
    // 请求 / 响应 DTO
    // -------------------------------------------------------------------

    internal sealed class SapChatCompletionRequest
    {
        /// <summary>
        /// Stream defaults to true because StreamChatRawAsync only understands event-stream
        /// responses.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("model")]
        public string Model { get; init; } = "super-model";

        [System.Text.Json.Serialization.JsonPropertyName("messages")]
        public List<SapRawMessage> Messages { get; init; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("stream")]
        public bool Stream { get; init; } = true;

        // null 表示不发字段，使用引擎默认值——sap-ai-proxy 可能未必支持 temperature 参数
        [System.Text.Json.Serialization.JsonPropertyName("temperature")]
        public float? Temperature { get; init; }
    }

    /// <summary>
    /// Serialized with exactly the two keys "role" and "content"; both are non-nullable, so neither
    /// is dropped by the ignore-null rule.
    /// </summary>
    internal sealed record SapRawMessage(
        [property: System.Text.Json.Serialization.JsonPropertyName("role")]    string Role,
        [property: System.Text.Json.Serialization.JsonPropertyName("content")] string Content);

    /// <summary>
    /// Data may be null when the response has no "data" key; GetModelsAsync maps that to an empty
    /// list.
    /// </summary>
    internal sealed class SapModelsResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public List<SapModelInfo>? Data { get; init; }
    }

    /// <summary>
    /// Public because instances leave this class through GetModelsAsync; missing "id" or "object"
    /// keys deserialize as empty strings.
    /// </summary>
    public sealed class SapModelInfo
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; init; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("object")]
        public string Object { get; init; } = string.Empty;

        [System.Text.Json.Serialization.JsonPropertyName("created")]
        public long Created { get; init; }
    }
}
