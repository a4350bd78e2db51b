/*
 * Turns a mono float PCM clip into text through the Baidu short-speech REST service, as one
 * ISttEngine. InitializeAsync must run first: it reads credentials and settings, builds a
 * BaiduTokenCache, and sets IsAvailable only if an access token can be obtained. RecognizeAsync
 * then takes a token from that cache (memory, then a disk file, then the auth endpoint), converts
 * the samples to 16-bit little-endian bytes, posts them as base64 JSON and maps the reply to an
 * SttResult. Failures inside the request path are logged and return an empty SttResult instead of
 * throwing. Auth error codes clear IsAvailable, so the engine has to be initialized again.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 百度语音识别 STT 引擎（云端短语音 REST 接口）。
///
/// 凭证由 BaiduCredentialStore 提供（用户自有优先，其次项目默认），
/// dev_pid 与超时取自 VoiceConfig。
///
/// API 协议（短语音 REST）：
///   POST https://vop.baidu.com/server_api
///   Headers: Content-Type: application/json
///   Body:
///     {
///       "format": "pcm",
///       "rate": 16000,
///       "channel": 1,
///       "cuid": "...",
///       "token": "&lt;access_token&gt;",
///       "dev_pid": 1537,              // 中文普通话
///       "speech": "&lt;base64_pcm&gt;",     // base64 编码的音频
///       "len": &lt;pcm_bytes_length&gt;
///     }
///   Response:
///     { "err_no": 0,
///       "result": ["你好世界"],
///       "err_msg": "success.",
///       "sn": "...",
///       "corpus_no": "..."
///     }
///   err_no 3300~3302 / 3305 视为鉴权失败，引擎标记不可用。
///
/// Token 获取：
///   GET https://openapi.baidu.com/oauth/2.0/token?grant_type=client_credentials
///       &amp;client_id=&lt;API_KEY&gt;&amp;client_secret=&lt;SECRET_KEY&gt;
///   Response: { "access_token": "...", "expires_in": 2592000 }
/// </summary>
public sealed class BaiduSttEngine : ISttEngine
{
    private const string ServerUrl = "https://vop.baidu.com/server_api";

    /// <summary>
    /// Built by InitializeAsync and null until then; while it is null, RecognizeAsync returns an
    /// empty result.
    /// </summary>
    private BaiduTokenCache? _tokenCache;

    // 账号信息（运行时从 VoiceConfig + BaiduCredentialStore 读取）
    private string _appId     = string.Empty;
    private string _apiKey    = string.Empty;
    private string _secretKey = string.Empty;
    /// <summary>
    /// Default that VoiceConfig.BaiduDevPid replaces once a valid credential is loaded.
    /// </summary>
    private int    _devPid    = 1537;   // 中文普通话
    /// <summary>
    /// Per-request limit for the recognition POST in milliseconds, applied through a linked token
    /// source; replaced by VoiceConfig.BaiduTimeoutMs on init.
    /// </summary>
    private int    _timeoutMs = 8000;

    private string _language  = "zh-CN";
    /// <summary>
    /// Serializes creation of the token cache and the first token fetch in InitializeAsync.
    /// </summary>
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private bool _disposed;

    /// <summary>
    /// One instance serves every engine and its token cache. Its 30-second Timeout is an outer
    /// bound on top of the shorter per-call limits.
    /// </summary>
    private static readonly HttpClient _httpClient = CreateHttpClient();
    /// <summary>
    /// SnakeCaseLower applies only to properties without JsonPropertyName, and every DTO property
    /// here has one. Reading is case-insensitive, and null properties are skipped when writing.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // ─── ISttEngine ───────────────────────────────────────────

    public string EngineName => "baidu-cloud";
    public bool   IsAvailable { get; private set; }
    /// <summary>
    /// InitializeAsync does not check the requested language against this list.
    /// </summary>
    public string[] SupportedLanguages => ["zh-CN", "en-US", "zh-yue", "zh-SC"];

    public async Task InitializeAsync(string language, string modelPath = "", CancellationToken ct = default)
    {
        // After an earlier attempt failed, IsAvailable is false, so calling again retries the
        // whole initialization.
        if (_disposed) return;
        if (IsAvailable) return; // 已初始化

        // A null or empty language falls back to zh-CN. The value goes into logs and
        // SttResult.Language and is not sent in the request.
        _language = string.IsNullOrEmpty(language) ? "zh-CN" : language;

        // 优先级：用户输入 > 项目默认。
        var cfg        = VoiceConfig.Load();
        var credential = BaiduCredentialStore.GetEffective();
        // An invalid credential ends initialization before any network call.
        if (!credential.IsValid)
        {
            Logger.Info("[BaiduSTT] 百度凭证不可用（IsValid=false），引擎跳过", "InitializeAsync");
            IsAvailable = false;
            return;
        }
        _appId     = credential.AppId;
        _apiKey    = credential.ApiKey;
        _secretKey = credential.SecretKey;
        _devPid    = cfg.BaiduDevPid;
        _timeoutMs = cfg.BaiduTimeoutMs;
        var source = credential.IsUserProvided ? "用户自有" : "项目官方";
        // At most the first six characters of the app id are logged, fewer if the id is shorter.
        Logger.Info($"[BaiduSTT] 初始化（语言={_language} devPid={_devPid} 凭证来源={source} appId={_appId[..Math.Min(6, _appId.Length)]}***）", "InitializeAsync");

        // The wait sits outside the try, so a cancellation here goes straight to the caller and
        // skips the handler below; no Release runs for a lock never taken.
        await _initLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Each initialization gets a fresh cache. Its constructor may restore a still-valid
            // token from disk, in which case no HTTP request is made.
            _tokenCache = new BaiduTokenCache(_apiKey, _secretKey, _httpClient);
            var token = await _tokenCache.GetValidTokenAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                Logger.Warning("[BaiduSTT] 获取 Access Token 失败（API Key 可能无效或网络不通）", "InitializeAsync");
                IsAvailable = false;
                return;
            }
            IsAvailable = true;
            Logger.Info($"[BaiduSTT] 初始化成功，Access Token 已就绪", "InitializeAsync");
        }
        catch (OperationCanceledException)
        {
            // IsAvailable is left as it was, which is false on this path, so a later
            // InitializeAsync tries again.
            Logger.Warning("[BaiduSTT] 初始化被取消", "InitializeAsync");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[BaiduSTT] 初始化异常：{ex.GetType().Name}: {ex.Message}", "InitializeAsync");
            IsAvailable = false;
        }
        finally
        {
            _initLock.Release();
        }
    }

    public async Task<SttResult> RecognizeAsync(
        float[] pcmFloat32,
        int sampleRate,
        CancellationToken ct = default)
    {
        // Returns an empty result with only EngineName set if the engine is not initialized, is
        // disposed, or gets no samples; callers can detect this through SttResult.IsEmpty.
        if (!IsAvailable || _disposed ||
            _tokenCache is null || pcmFloat32.Length == 0)
            return new SttResult { EngineName = EngineName };

        // Used only for logging; for example, 32000 samples at 16000 Hz give 2000 ms.
        double durationMs = pcmFloat32.Length * 1000.0 / sampleRate;
        Logger.Info($"[BaiduSTT] 开始 STT  samples={pcmFloat32.Length}  dur={durationMs:F0}ms  devPid={_devPid}", "RecognizeAsync");

        try
        {
            // Every call goes through the cache, which refreshes over HTTP only when the token is
            // within five minutes of expiry.
            var token = await _tokenCache.GetValidTokenAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
            {
                Logger.Warning("[BaiduSTT] Token 获取失败", "RecognizeAsync");
                // A failed refresh disables the engine until InitializeAsync runs again.
                IsAvailable = false;
                return new SttResult { EngineName = EngineName };
            }

            // 16-bit PCM [-1,1] → short[] → 字节 → base64
            var pcmShort = Float32ToInt16Bytes(pcmFloat32);
            var base64   = Convert.ToBase64String(pcmShort);

            // Rate is the caller's sampleRate, not a fixed 16000. Len is the byte count before
            // base64, two bytes per sample, so 8000 samples send Len 16000.
            var request = new BaiduSttRequest
            {
                Format  = "pcm",
                Rate    = sampleRate,
                Channel = 1,
                Cuid    = "brinotro-traytool",
                Token   = token,
                DevPid  = _devPid,
                Speech  = base64,
                Len     = pcmShort.Length
            };
            var json = JsonSerializer.Serialize(request, _jsonOpts);

            using var content    = new StringContent(json, Encoding.UTF8, "application/json");
            // Cancels on either the caller's token or after _timeoutMs. Both cases land in the
            // OperationCanceledException handler, which leaves IsAvailable unchanged.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(_timeoutMs);

            // The HTTP status code is not checked; the reply is judged only by its parsed JSON
            // body.
            var response = await _httpClient.PostAsync(ServerUrl, content, timeoutCts.Token).ConfigureAwait(false);
            var body     = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
            // Logs at most the first 200 characters of the body.
            Logger.Debug($"[BaiduSTT] HTTP {(int)response.StatusCode}  body={body[..Math.Min(200, body.Length)]}", "RecognizeAsync");

            // Malformed JSON throws and is caught by the general handler below; a literal null
            // body gives null here.
            var resp = JsonSerializer.Deserialize<BaiduSttResponse>(body, _jsonOpts);
            if (resp is null)
            {
                Logger.Warning("[BaiduSTT] 响应解析失败", "RecognizeAsync");
                return new SttResult { EngineName = EngineName };
            }

            if (resp.ErrNo != 0)
            {
                // The pattern groups as (3300 to 3302) or 3305, so 3300, 3301, 3302 and 3305 count
                // as auth failures, while 3303 does not.
                if (resp.ErrNo is >= 3300 and <= 3302 or 3305)
                {
                    Logger.Warning($"[BaiduSTT] 认证失败（errNo={resp.ErrNo}），触发降级", "RecognizeAsync");
                    IsAvailable = false;
                    // Deleting the saved token stops the next BaiduTokenCache, built by the next
                    // InitializeAsync, from reloading the rejected token from disk.
                    try { File.Delete(Constants.BaiduTokenCacheFile); } catch { /* 删除失败不影响主流程 */ }
                }
                else
                {
                    Logger.Warning($"[BaiduSTT] API 错误 errNo={resp.ErrNo} msg={resp.ErrMsg}", "RecognizeAsync");
                }
                return new SttResult { EngineName = EngineName };
            }

            if (resp.Result is null || resp.Result.Length == 0)
            {
                Logger.Info("[BaiduSTT] 无识别结果（静音或噪声）", "RecognizeAsync");
                return new SttResult { EngineName = EngineName };
            }

            // Segments are joined with no separator and then trimmed; for example, ["ab", "cd "]
            // becomes "abcd".
            var text = string.Join("", resp.Result).Trim();
            Logger.Info($"[BaiduSTT] STT 成功：\"{text}\"", "RecognizeAsync");
            // BaiduSttResponse has no score field, so Confidence is the fixed 0.93.
            return new SttResult
            {
                Text       = text,
                Confidence = 0.93f,
                Language   = _language,
                EngineName = EngineName
            };
        }
        catch (OperationCanceledException)
        {
            Logger.Debug("[BaiduSTT] STT 被取消或超时", "RecognizeAsync");
        }
        catch (HttpRequestException ex)
        {
            // Network failures leave IsAvailable set, so the next call tries the service again.
            Logger.Warning($"[BaiduSTT] 网络请求失败：{ex.Message}（将降级到本地引擎）", "RecognizeAsync");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[BaiduSTT] 未知异常：{ex.GetType().Name}: {ex.Message}", "RecognizeAsync");
        }

        // Reached only after one of the handled exceptions.
        return new SttResult { EngineName = EngineName };
    }

    /// <summary>
    /// Always throws; recognition is offered only for whole clips through RecognizeAsync.
    /// </summary>
    public Task<SttResult> RecognizeStreamAsync(
        Func<CancellationToken, Task<float[]>> frameSource,
        Action<SttInterimResult>               onInterim,
        CancellationToken                      ct = default)
        => throw new NotSupportedException("BaiduSttEngine 使用短语音接口，不支持流式识别");

    // ─── 内部工具 ──────────────────────────────────────────────

    private static byte[] Float32ToInt16Bytes(float[] samples)
    {
        // Two bytes per sample, so the output length is always twice the input length.
        var buf = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // Scales by 32767 and clamps, then the cast truncates toward zero. For example, 0.5
            // gives 16383.5, which becomes 16383 (0x3FFF); -1.0 gives -32767; 1.5 is clamped to
            // 32767.
            var s = (short)Math.Clamp(samples[i] * 32767f, -32768f, 32767f);
            // Low byte first (little-endian), so 16383 is written as 0xFF then 0x3F.
            buf[i * 2]     = (byte)(s & 0xFF);
            buf[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }
        return buf;
    }

    private static HttpClient CreateHttpClient()
    {
        var http = new HttpClient();
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        http.DefaultRequestHeaders.Add("User-Agent", "BRINOTRO-TrayTool/1.2");
        http.Timeout = TimeSpan.FromSeconds(30);
        return http;
    }

    /// <summary>
    /// Safe to call twice. It marks the engine unavailable so RecognizeAsync returns empty results,
    /// and it disposes only the init lock.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed   = true;
        IsAvailable = false;
        _initLock.Dispose();
        // _httpClient 是静态共享实例，不在此 Dispose（其他实例仍在用）
    }

    // ─── 请求/响应记录类型 ─────────────────────────────────────

    private sealed class BaiduSttRequest
    {
        // 字段名与百度 REST 协议一致
        [JsonPropertyName("format")]     public string Format  { get; set; } = "pcm";
        /// <summary>
        /// These defaults are never sent as is, because RecognizeAsync sets every property of the
        /// request.
        /// </summary>
        [JsonPropertyName("rate")]      public int    Rate    { get; set; } = 16000;
        [JsonPropertyName("channel")]   public int    Channel { get; set; } = 1;
        [JsonPropertyName("cuid")]       public string Cuid    { get; set; } = "brinotro";
        [JsonPropertyName("token")]     public string Token   { get; set; } = string.Empty;
        [JsonPropertyName("dev_pid")]   public int    DevPid  { get; set; } = 1537;
        [JsonPropertyName("speech")]     public string Speech  { get; set; } = string.Empty;
        [JsonPropertyName("len")]       public int    Len     { get; set; }
    }

    private sealed class BaiduSttResponse
    {
        /// <summary>
        /// Zero means success; a reply without err_no also reads as zero.
        /// </summary>
        [JsonPropertyName("err_no")]   public int    ErrNo   { get; set; }
        [JsonPropertyName("result")] public string[]? Result { get; set; }
        [JsonPropertyName("err_msg")]  public string ErrMsg  { get; set; } = string.Empty;
        [JsonPropertyName("corpus_no")] public string CorpusNo { get; set; } = string.Empty;
        [JsonPropertyName("sn")] public string Sn { get; set; } = string.Empty;
    }

    // ─── Access Token 缓存 ─────────────────────────────────────

    /// <summary>
    /// 百度 Access Token 缓存（到期前 5 分钟刷新）。
    /// 磁盘持久化：重启后仍有效的 Token 不需重新获取，减少冷启动延迟。
    /// </summary>
    private sealed class BaiduTokenCache
    {
        private const string AuthUrl = "https://openapi.baidu.com/oauth/2.0/token";

        private readonly string      _apiKey;
        private readonly string      _secretKey;
        private readonly HttpClient  _http;
        private string?              _cachedToken;
        private readonly SemaphoreSlim _tokenCacheLock  = new(1, 1);
        /// <summary>
        /// MinValue together with a null _cachedToken means no token, so the first
        /// GetValidTokenAsync fetches one.
        /// </summary>
        private DateTime             _expiresAt   = DateTime.MinValue;

        public BaiduTokenCache(string apiKey, string secretKey, HttpClient http)
        {
            _apiKey    = apiKey;
            _secretKey = secretKey;
            _http      = http;
            // Runs synchronously in the constructor. Any failure is swallowed and leaves the cache
            // empty.
            TryLoadFromDisk();
        }

        public async Task<string?> GetValidTokenAsync(CancellationToken ct)
        {
            // Concurrent callers wait here, so only one fetch runs at a time and later waiters
            // reuse the token it stored.
            await _tokenCacheLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Reuses the token until five minutes before expiry. With expires_in 2592000 s (30
                // days), a token fetched at time T is refreshed on the first call after T + 30
                // days − 5 min.
                if (!string.IsNullOrEmpty(_cachedToken) && DateTime.UtcNow < _expiresAt.AddMinutes(-5))
                    return _cachedToken;

                return await FetchNewTokenAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _tokenCacheLock.Release();
            }
        }

        private async Task<string?> FetchNewTokenAsync(CancellationToken ct)
        {
            // The key and secret are URL-escaped, so reserved characters in them cannot break the
            // query string.
            var url = $"{AuthUrl}?grant_type=client_credentials" +
                      $"&client_id={Uri.EscapeDataString(_apiKey)}&client_secret={Uri.EscapeDataString(_secretKey)}";

            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The token fetch has its own 5-second limit, linked to the caller's token.
                cts.CancelAfter(5000);

                var resp = await _http.GetAsync(url, cts.Token).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

                var parsed = JsonSerializer.Deserialize<BaiduTokenResponse>(body, _tokenJsonOpts);

                // Error replies from the auth endpoint carry no access_token, so they end here and
                // return null.
                if (parsed is null || string.IsNullOrEmpty(parsed.AccessToken))
                {
                    Logger.Warning(
                        $"[BaiduSTT] Token 刷新失败：{body[..Math.Min(200, body.Length)]}",
                        "FetchNewTokenAsync");
                    return null;
                }

                _cachedToken = parsed.AccessToken;
                // ExpiresIn defaults to 2592000 when the field is missing, so an expiry is always
                // set.
                _expiresAt   = DateTime.UtcNow.AddSeconds(parsed.ExpiresIn);

                Logger.Debug($"[BaiduSTT] Token 已刷新，有效至 {_expiresAt:yyyy-MM-dd HH:mm}（UTC）", "FetchNewTokenAsync");
                // Runs after every successful fetch, so the file always holds the newest token.
                SaveToDisk();
                return _cachedToken;
            }
            catch (Exception ex)
            {
                // Every exception ends here, including caller cancellation and the 5-second limit,
                // and becomes a null token instead of propagating.
                Logger.Warning($"[BaiduSTT] Token 获取异常：{ex.Message}", "FetchNewTokenAsync");
                return null;
            }
        }

        // ── 磁盘持久化 ───────────────────────────────────────────
        private static readonly JsonSerializerOptions _tokenJsonOpts = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Written with _tokenJsonOpts, which has no naming policy, so the file keys are Token and
        /// ExpiresAt. ExpiresAt holds the UTC expiry.
        /// </summary>
        private sealed class BaiduTokenDiskCache
        {
            public string   Token     { get; set; } = string.Empty;
            public DateTime ExpiresAt { get; set; }
        }

        private void TryLoadFromDisk()
        {
            try
            {
                var path = Constants.BaiduTokenCacheFile;
                if (!File.Exists(path)) return;
                var json = File.ReadAllText(path, Encoding.UTF8);
                var disk = JsonSerializer.Deserialize<BaiduTokenDiskCache>(json, _tokenJsonOpts);
                if (disk is null) return;
                if (string.IsNullOrEmpty(disk.Token)) return;
                // Uses the same five-minute margin as GetValidTokenAsync. A token close to expiry
                // is not restored, and the first call fetches a new one.
                if (DateTime.UtcNow < disk.ExpiresAt.AddMinutes(-5))
                {
                    _cachedToken = disk.Token;
                    _expiresAt   = disk.ExpiresAt;
                    Logger.Debug($"[BaiduSTT] 从磁盘恢复 Token（有效至 {_expiresAt:MM-dd HH:mm} UTC）", "TryLoadFromDisk");
                }
            }
            catch { /* 磁盘加载失败不影响主流程 */ }
        }

        private void SaveToDisk()
        {
            try
            {
                var path = Constants.BaiduTokenCacheFile;
                // Creates the parent folder if needed. Any I/O error is swallowed, and the token
                // then stays cached in memory only.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var disk = new BaiduTokenDiskCache
                {
                    Token     = _cachedToken ?? string.Empty,
                    ExpiresAt = _expiresAt
                };
                File.WriteAllText(path, JsonSerializer.Serialize(disk, _tokenJsonOpts), Encoding.UTF8);
            }
            catch { /* 磁盘保存失败不影响主流程 */ }
        }

        private sealed class BaiduTokenResponse
        {
            [JsonPropertyName("access_token")] public string AccessToken { get; set; } = string.Empty;
            /// <summary>
            /// Default used when the reply omits expires_in.
            /// </summary>
            [JsonPropertyName("expires_in")]   public int    ExpiresIn   { get; set; } = 2592000;
        }
    }
}
