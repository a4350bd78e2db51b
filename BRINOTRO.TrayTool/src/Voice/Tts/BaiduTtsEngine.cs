/*
 * Sends text to Baidu's cloud text-to-speech service as a form-encoded POST and returns the whole
 * MP3 reply as one synthesis result. WarmupAsync must run first: it reads the effective
 * credentials, builds the nested token helper and proves that a token can be obtained. Only then
 * do IsAvailable and SynthesizeAsync accept work. The token helper caches the OAuth2 access token
 * in memory and in a file on disk, and it is shared by every synthesis call. Each success adds to
 * in-memory latency counters and to the persisted character and call usage in VoiceConfig.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// 百度语音合成引擎（Voice 2.1）
/// OAuth2 认证
///
/// 说明：
///   - 实现 <see cref="ITtsEngine"/> 接口
///   - <see cref="StreamAsync"/> 不支持（百度 API 为整体返回）
///   - 音素事件（<see cref="CanGeneratePhonemes"/>）不提供
///
/// 引擎就绪状态见 <see cref="IsAvailable"/>
/// </summary>
public sealed class BaiduTtsEngine : ITtsEngine, IAsyncDisposable
{
    private const string Tag = "[BaiduTts]";

    // ─── 常量 ───────────────────────────────────────────────────────────────

    private const string TtsUrl   = "https://tsn.baidu.com/text2audio";
    private const string TokenUrl = "https://openapi.baidu.com/oauth/2.0/token";

    // ─── 状态字段 ──────────────────────────────────────────────────────────────

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// These flags are volatile because WarmupAsync, SynthesizeAsync, IsAvailable and DisposeAsync
    /// may run on different threads.
    /// </summary>
    private volatile bool _available;
    private volatile bool _disposed;
    private BaiduTokenHelper? _tokenHelper;

    // ─── 统计 ──────────────────────────────────────────────────────────────────

    private long _totalRequests;
    private long _totalLatencyMs;

    /// <summary>
    /// Construction does no I/O, so the engine stays unavailable until WarmupAsync succeeds.
    /// </summary>
    public BaiduTtsEngine() { }

    // ─── ITtsEngine 接口实现 ─────────────────────────────────────────────────

    public string Name         => "baidu";

    public string DisplayName  => "百度语音合成（云端）";

    public bool SupportsStreaming => false; // 百度 API 为整体返回

    public bool CanGeneratePhonemes => false;

    /// <summary>
    /// 语速等级，默认 5
    /// </summary>
    public int SpeedLevel { get; set; } = 5;

    /// <summary>
    /// 音调等级，默认 5
    /// </summary>
    public int PitchLevel { get; set; } = 5;

    /// <summary>
    /// 音量等级，默认 7
    /// </summary>
    public int VolumeLevel { get; set; } = 7;

    /// <summary>
    /// 发音人 ID（百度 per 参数）
    /// </summary>
    public int Speaker { get; set; }

    /// <summary>
    /// 引擎是否已就绪（可同步查询）
    /// 需已完成预热、未释放且 Token 管理器已创建
    /// 完整异步检查请参考 <see cref="WarmupAsync"/>
    /// </summary>
    public bool IsAvailable => _available && !_disposed && _tokenHelper != null;

    // ─── 初始化 ───────────────────────────────────────────────────────────────

    /// <summary>
    /// 预热引擎（异步，失败不影响其他引擎）
    /// </summary>
    public async Task WarmupAsync(CancellationToken ct = default)
    {
        try
        {
            // Invalid credentials end warmup early without creating a token helper, so IsAvailable
            // stays false.
            var cred = BaiduCredentialStore.GetEffective();
            if (!cred.IsValid)
            {
                Logger.Warning($"[BaiduTts] 凭证无效，引擎不可用", nameof(WarmupAsync));
                _available = false;
                return;
            }

            // Each warmup replaces the token helper, and its constructor first tries to load a
            // token cached on disk.
            _tokenHelper = new BaiduTokenHelper(cred.ApiKey, cred.SecretKey, _http);
            var token = await _tokenHelper.GetValidTokenAsync(ct).ConfigureAwait(false);

            // Availability depends only on getting a non-empty token, whether from the cache or
            // from a fresh fetch.
            _available = !string.IsNullOrEmpty(token);

            if (_available)
            {
                Logger.Info($"{Tag} 初始化完成  speaker={Speaker}  credential={(cred.IsUserProvided ? "user" : "official")}", nameof(WarmupAsync));
            }
            else
            {
                Logger.Warning($"[BaiduTts] Token 获取失败，引擎不可用", nameof(WarmupAsync));
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so a broken Baidu setup leaves this engine
            // unavailable without stopping other engines from warming up.
            _available = false;
            Logger.Warning($"[BaiduTts] 初始化失败: {ex.Message}", nameof(WarmupAsync));
        }
    }

    // ─── 核心合成接口（异步）───────────────────────────────────────────────

    public async Task<TtsSynthesisResult> SynthesizeAsync(
        string text, TtsSynthesisOptions opts, CancellationToken ct = default)
    {
        // These are the same conditions as IsAvailable. A not-ready engine returns a failure
        // result rather than throwing.
        if (_disposed || !_available || _tokenHelper == null)
        {
            return TtsSynthesisResult.Failure("百度引擎未就绪（请先完成 WarmupAsync）");
        }

        var sw = Stopwatch.StartNew();

        // 百度限制单次合成文本长度 ≤ 1024 UTF-8 字节
        var textBytes = Encoding.UTF8.GetBytes(text);

        if (textBytes.Length > 1024)
        {
            // The text is cut to its first 1020 bytes and an ellipsis is appended; the ellipsis is
            // three bytes in UTF-8.
            text = Encoding.UTF8.GetString(textBytes, 0, 1020) + "…";
            Logger.Debug("[BaiduTts] 文本超过 1024 字节，已截断", nameof(SynthesizeAsync));
        }

        try
        {
            // The token is checked again on every call, so an expiring token is refreshed here and
            // callers never handle it.
            var token = await _tokenHelper.GetValidTokenAsync(ct).ConfigureAwait(false);

            if (string.IsNullOrEmpty(token))
            {
                return TtsSynthesisResult.Failure("Token 获取失败");
            }

            // 将 TtsSynthesisOptions 的语速/音调/音量映射到百度 0~15 格式
            var spd = BaiduSpeedMap(opts.Rate);
            var pit = BaiduPitchMap(opts.Pitch);
            var vol = BaiduVolumeMap(opts.Volume);

            // The current Speaker value is sent unchanged as per; it is not range-checked here.
            var per = Speaker;

            var postData = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("tok", token),
                new KeyValuePair<string, string>("tex", text),
                new KeyValuePair<string, string>("cuid", "brinotro-traytool"),
                new KeyValuePair<string, string>("ctp", "1"),
                new KeyValuePair<string, string>("lan", DetectLang(opts.Language)),
                new KeyValuePair<string, string>("spd", spd.ToString()),
                new KeyValuePair<string, string>("pit", pit.ToString()),
                new KeyValuePair<string, string>("vol", vol.ToString()),
                new KeyValuePair<string, string>("per", per.ToString()),
                new KeyValuePair<string, string>("aue", "3"), // 3 = mp3（较 6 wav 更省带宽）
            });

            using var req = new HttpRequestMessage(HttpMethod.Post, TtsUrl);
            req.Content = postData;

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // A missing content type becomes an empty string, so that reply takes the error
            // branch.
            var contentType = resp.Content.Headers.ContentType?.MediaType ?? "";
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

            // 成功：返回音频 / 失败：返回 JSON
            if (contentType.Contains("audio", StringComparison.OrdinalIgnoreCase))
            {
                sw.Stop();
                Interlocked.Increment(ref _totalRequests);
                Interlocked.Add(ref _totalLatencyMs, sw.ElapsedMilliseconds);

                // 记录用量
                IncrementUsage(text.Length);
                Logger.Info($"{Tag} 合成成功  bytes={bytes.Length}  latency={sw.ElapsedMilliseconds}ms  speaker={Speaker}", nameof(SynthesizeAsync));

                return new TtsSynthesisResult
                {
                    Audio = bytes,
                    AudioFormat = "mp3",
                    DurationMs = EstimateDurationMs(bytes),
                    Phonemes = Array.Empty<TtsPhonemeEvent>(), // 云端无音素事件
                    EngineUsed = Name,
                    LatencyMs = sw.ElapsedMilliseconds,
                };
            }
            else
            {
                var body = Encoding.UTF8.GetString(bytes);
                Logger.Warning($"[BaiduTts] API 返回错误: {body}", nameof(SynthesizeAsync));
                // When the body is not JSON or has no numeric err_no, the code is -1 and falls to
                // the generic message.
                var errCode = ParseErrorCode(body);

                return TtsSynthesisResult.Failure(errCode switch
                {
                    524 => "每日免费额度已耗尽（524）",
                    500 => "服务器内部错误（500）",
                    _ => $"API 错误 ({errCode}): {body[..Math.Min(80, body.Length)]}",
                });
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can tell it apart from a failed synthesis, which
            // comes back as a result.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[BaiduTts] 合成异常: {ex.Message}", nameof(SynthesizeAsync));
            return TtsSynthesisResult.Failure(ex.Message);
        }
    }

    // ─── ITtsEngine 接口兼容（流式：百度不支持）───────────

    /// <summary>
    /// 流式合成：百度 API 为整体返回，不支持流式输出。
    /// 请改用 <see cref="SynthesizeAsync"/>。
    /// </summary>
    public async IAsyncEnumerable<TtsAudioFrame> StreamAsync(
        string text,
        TtsSynthesisOptions opts,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        await Task.CompletedTask;
        // The exception is raised at the first MoveNextAsync, not when StreamAsync is called,
        // because async iterators run lazily.
        throw new NotSupportedException($"{Name} 不支持流式输出，请回退到 SynthesizeAsync");
        yield break; // 此行不会执行，仅用于编译器静态分析
    }

    // ─── 用量统计（持久化到 VoiceConfig）──────────────────────────────────

    private static void IncrementUsage(int charCount)
    {
        try
        {
            // This is a read-modify-write of the saved config on each success. A failure here is
            // only logged and does not affect the synthesis result.
            var cfg = VoiceConfig.Load();
            cfg.BaiduUsageChars += charCount;
            cfg.BaiduUsageCalls += 1;
            cfg.Save();

            // 同步内存中的用量字段
            BRINOTRO.TrayTool.Core.AppState.Instance.BaiduUsageChars = cfg.BaiduUsageChars;

            Logger.Debug($"{Tag} 用量: chars={cfg.BaiduUsageChars}/{cfg.BaiduUsageQuota}  calls={cfg.BaiduUsageCalls}", nameof(IncrementUsage));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[BaiduTts] 用量写入失败: {ex.Message}", nameof(IncrementUsage));
        }
    }

    // ─── 辅助方法 ───────────────────────────────────────────────────────────

    /// <summary>
    /// 将 "zh-CN" / "en-US" 转为百度 lan 参数。
    /// </summary>
    private static string DetectLang(string bcp47)
    {
        // Null, empty and any language other than English all map to "zh"; a check is
        // case-insensitive, so "EN-gb" gives "en".
        if (string.IsNullOrEmpty(bcp47)) return "zh";
        if (bcp47.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en";
        if (bcp47.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "zh";
        return "zh"; // 百度目前主要支持中英
    }

    /// <summary>语速映射：0.5~2.0 → 0~15（百度格式，15 最快）</summary>
    private static int BaiduSpeedMap(float rate) =>
        Math.Clamp((int)((rate - 0.5f) / 1.5f * 15), 0, 15);

    /// <summary>音调映射：0.5~1.5 → 0~10（百度格式）</summary>
    private static int BaiduPitchMap(float pitch) =>
        Math.Clamp((int)((pitch - 0.5f) / 1.0f * 10), 0, 15);

    /// <summary>音量映射：0.0~1.0 → 0~15</summary>
    private static int BaiduVolumeMap(float vol) =>
        Math.Clamp((int)(vol * 15), 0, 15);

    /// <summary>
    /// The estimate assumes 16 bytes per millisecond, which is 128 kbit/s; for example, 48000 bytes
    /// gives 3000 ms.
    /// </summary>
    private static int EstimateDurationMs(byte[] mp3Bytes) =>
        // 按字节数粗略估算（仅供参考）
        mp3Bytes.Length / 16;

    private static int ParseErrorCode(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("err_no", out var errNo))
            {
                // GetInt32 throws for a non-integer err_no, and the empty catch turns that into -1
                // as well.
                return errNo.GetInt32();
            }
        }
        catch { }
        return -1;
    }

    // ─── 状态描述（调试用）──────────────────────────────────────────────

    public string GetStatus()
    {
        // The average uses integer division; for example, 3 requests totalling 1000 ms show 333
        // ms.
        var avgLatency = _totalRequests > 0 ? _totalLatencyMs / _totalRequests : 0;
        return $"[{Name}] available={IsAvailable}  speaker={Speaker}  requests={_totalRequests}  avgLatency={avgLatency}ms";
    }

    public ValueTask DisposeAsync()
    {
        // A second call does nothing, so the shared HttpClient is disposed only once, and
        // _disposed then makes IsAvailable and SynthesizeAsync refuse work.
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        _http.Dispose();
        return ValueTask.CompletedTask;
    }

    // =========================================================================
    // BaiduTokenHelper — OAuth2 Token 管理
    // =========================================================================

    private sealed class BaiduTokenHelper
    {
        private readonly string _apiKey;
        private readonly string _secretKey;
        private readonly HttpClient _http;
        private string? _cachedToken;
        /// <summary>
        /// The semaphore lets one caller at a time check or refresh the token, so concurrent
        /// syntheses wait and then reuse the token the first one fetched instead of each fetching
        /// their own.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// MinValue, or a missing or unreadable cache file, makes the first GetValidTokenAsync
        /// fetch a new token.
        /// </summary>
        private DateTime _expiresAt = DateTime.MinValue;

        public BaiduTokenHelper(string apiKey, string secretKey, HttpClient http)
        {
            _apiKey = apiKey;
            _secretKey = secretKey;
            _http = http;
            TryLoadFromDisk();
        }

        public async Task<string?> GetValidTokenAsync(CancellationToken ct)
        {
            // Waiting honours the cancellation token, so a cancelled caller throws before it takes
            // the lock and never releases it.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // 提前 5 分钟刷新
                if (!string.IsNullOrEmpty(_cachedToken) && DateTime.UtcNow < _expiresAt.AddMinutes(-5))
                {
                    return _cachedToken;
                }

                return await FetchNewAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task<string?> FetchNewAsync(CancellationToken ct)
        {
            // Both keys are URL-escaped because they are placed in the query string.
            var url = $"{TokenUrl}?grant_type=client_credentials" +
                      $"&client_id={Uri.EscapeDataString(_apiKey)}&client_secret={Uri.EscapeDataString(_secretKey)}";

            try
            {
                using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
                // Any non-success status throws into the catch below, so network and HTTP failures
                // all return null.
                resp.EnsureSuccessStatusCode();

                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var tokenResp = JsonSerializer.Deserialize<BaiduTokenResponse>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (tokenResp == null || string.IsNullOrEmpty(tokenResp.AccessToken))
                {
                    return null;
                }

                _cachedToken = tokenResp.AccessToken;
                // For example, expires_in 2592000 sets the expiry 2591700 seconds from now. A
                // value of 300 or less sets it to now, so that token is never reused from the
                // cache.
                _expiresAt = DateTime.UtcNow.AddSeconds(Math.Max(tokenResp.ExpiresIn - 300, 0));
                // Saving after each refresh lets the next process start reuse the token through
                // TryLoadFromDisk.
                SaveToDisk();
                Logger.Debug($"[BaiduTtsToken] Token 刷新成功，有效期至 {_expiresAt:HH:mm}", nameof(FetchNewAsync));
                return _cachedToken;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[BaiduTtsToken] Token 获取失败: {ex.Message}", nameof(FetchNewAsync));
                return null;
            }
        }

        private void TryLoadFromDisk()
        {
            try
            {
                var path = Constants.BaiduTokenCacheFile;
                if (!File.Exists(path)) return;
                var cache = JsonSerializer.Deserialize<BaiduTokenDiskCache>(
                    File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (cache == null) return;
                // The loaded expiry is trusted as stored; GetValidTokenAsync decides whether it is
                // still usable.
                _cachedToken = cache.AccessToken;
                _expiresAt = cache.ExpiresAt;
            }
            catch { }
        }

        private void SaveToDisk()
        {
            try
            {
                var cache = new BaiduTokenDiskCache
                {
                    AccessToken = _cachedToken ?? string.Empty,
                    ExpiresAt = _expiresAt,
                };
                var json = JsonSerializer.Serialize(cache);
                // The whole cache file is overwritten, and write errors are ignored so that a
                // token fetch still succeeds in memory.
                File.WriteAllText(Constants.BaiduTokenCacheFile, json);
            }
            catch { }
        }

        /// <summary>
        /// Maps the token endpoint's JSON reply. A reply without expires_in keeps the 30-day
        /// default.
        /// </summary>
        private sealed class BaiduTokenResponse
        {
            [JsonPropertyName("access_token")]
            public string AccessToken { get; set; } = string.Empty;

            [JsonPropertyName("expires_in")]
            public int ExpiresIn { get; set; } = 2592000; // 30 天（秒）
        }

        /// <summary>
        /// Stores the token and its computed UTC expiry under camelCase names; it is read back when
        /// the token helper is constructed.
        /// </summary>
        private sealed class BaiduTokenDiskCache
        {
            [JsonPropertyName("accessToken")]
            public string AccessToken { get; set; } = string.Empty;
            [JsonPropertyName("expiresAt")]
            public DateTime ExpiresAt { get; set; }
        }
    }
}
