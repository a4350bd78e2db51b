/*
 * Synthesizes speech through the ElevenLabs REST API and returns whole MP3 clips through the
 * ITtsEngine contract. WarmupAsync must succeed first: it checks the API key with one GET /user
 * call and sets the availability flag, and SynthesizeAsync refuses to run until that flag is set.
 * Each synthesis POSTs the text, the model and voice settings derived from the emotion options,
 * then reads the whole audio body into memory. Streaming is not offered. Successful calls add to
 * shared request and latency counters, which GetStatus averages.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// ElevenLabs TTS 引擎 — 通过 ElevenLabs REST API 进行合成。
///
/// 特点：
///   · 支持多种声线（voice_id），可用于不同角色的 AI 对话
///   · 每个声线支持不同的人格（stability / similarity / style）
///   · 不需要本地模型，网络可用即可
///
/// 配置（通过 TtsManager 或直接设置属性）：
///   · ApiKey   — ElevenLabs API Key（必填）
///   · VoiceId  — 默认声线 ID（"21m00Tcm4TlvDq8ikWAM" = Rachel）
///   · ModelId  — 合成模型（"eleven_multilingual_v2" = 多语言，"eleven_turbo_v2" = 英语快）
/// </summary>
public sealed class ElevenLabsTtsEngine : ITtsEngine
{
    private const string Tag     = "[ElevenLabs]";
    private const string BaseUrl = "https://api.elevenlabs.io/v1";

    /// <summary>
    /// One client serves warmup, key checks and synthesis, so its 30-second timeout covers each
    /// request, including reading the response body.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private volatile bool _available;
    private volatile bool _disposed;
    /// <summary>
    /// Incremented only after a successful synthesis, with Interlocked, so concurrent calls do not
    /// lose counts.
    /// </summary>
    private long          _totalRequests;
    private long          _totalLatencyMs;

    // ── ITtsEngine 属性 ─────────────────────────────────────────────────────

    public string Name        { get; } = "elevenlabs";
    public string DisplayName { get; } = "ElevenLabs（AI 声线 · 云端）";
    /// <summary>
    /// Both capability flags have no initializer and stay false.
    /// </summary>
    public bool   SupportsStreaming    { get; }
    public bool   CanGeneratePhonemes  { get; }

    /// <summary>
    /// Requires a successful warmup, so a key set after WarmupAsync leaves the engine unavailable
    /// until warmup runs again.
    /// </summary>
    public bool IsAvailable => _available && !_disposed && !string.IsNullOrEmpty(ApiKey);

    /// <summary>ElevenLabs API Key（必须用 TtsManager 或属性设置）。</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>默认声线 ID（可通过 TtsSynthesisOptions.VoiceName 覆盖）。</summary>
    public string VoiceId { get; set; } = "21m00Tcm4TlvDq8ikWAM"; // Rachel

    /// <summary>合成模型 ID。</summary>
    public string ModelId { get; set; } = "eleven_multilingual_v2";

    // ── 初始化 ──────────────────────────────────────────────────────────────

    /// <summary>
    /// 初始化引擎 — 验证 API Key 是否有效（发一次轻量请求）。
    /// </summary>
    public async Task WarmupAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(ApiKey))
        {
            Utils.Logger.Warning($"[ElevenLabs] API Key 未配置，引擎不可用", nameof(WarmupAsync));
            _available = false;
            return;
        }

        // Cancellation is caught here as well, so a cancelled warmup marks the engine unavailable
        // instead of throwing.
        try
        {
            // 轻量验证：GET /user 返回成功状态码表示 Key 有效
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/user");
            req.Headers.Add("xi-api-key", ApiKey);

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // Any non-success status, not only 401, marks the engine unavailable.
            _available = resp.IsSuccessStatusCode;

            if (_available)
                Utils.Logger.Info($"{Tag} 初始化完成  voiceId={VoiceId}  model={ModelId}", nameof(WarmupAsync));
            else
                Utils.Logger.Warning($"{Tag} API Key 验证失败 (HTTP {(int)resp.StatusCode})", nameof(WarmupAsync));
        }
        catch (Exception ex)
        {
            _available = false;
            Utils.Logger.Warning($"[ElevenLabs] 初始化失败: {ex.Message}", nameof(WarmupAsync));
        }
    }

    // ── 批量合成 ─────────────────────────────────────────────────────────────

    public async Task<TtsSynthesisResult> SynthesizeAsync(
        string text, TtsSynthesisOptions opts, CancellationToken ct = default)
    {
        // These checks run in order, so a missing key or disposal is reported before a failed
        // warmup, and both before empty text.
        if (_disposed || string.IsNullOrEmpty(ApiKey))
            return TtsSynthesisResult.Failure("ElevenLabs 引擎未初始化（请先配置 API Key）");
        if (!_available)
            return TtsSynthesisResult.Failure("ElevenLabs API Key 验证失败，请检查 Key 是否有效");
        if (string.IsNullOrWhiteSpace(text))
            return TtsSynthesisResult.Failure("文本为空");

        // Started before the request is built and stopped after the full body is read, so the
        // recorded latency covers the whole download.
        var sw      = System.Diagnostics.Stopwatch.StartNew();
        // The shared default VoiceName, "zh-CN-XiaoxiaoNeural", has exactly 20 characters, but its
        // hyphens mark it as another engine's name, so it falls back to VoiceId, as do shorter or
        // empty names.
        var voiceId = !string.IsNullOrEmpty(opts.VoiceName) && opts.VoiceName.Length >= 20
                      && !opts.VoiceName.Contains('-')
                      ? opts.VoiceName   // 长 ID → 视为自定义声线 ID
                      : VoiceId;

        // ── 人格参数映射 ──────────────────────────────────────────────────
        float stability  = MapStyleToStability(opts.EmotionStyle);
        // Fixed for every call; only stability varies with the emotion.
        float similarity = 0.75f;
        // The style value is binary: the default degree of 1.0 gives 0, while 1.3 gives 0.5.
        float style      = opts.StyleDegree > 1.2f ? 0.5f : 0f;

        var reqBody = new ElRequest
        {
            Text    = text,
            ModelId = ModelId,
            VoiceSettings = new ElVoiceSettings
            {
                Stability       = stability,
                SimilarityBoost = similarity,
                Style           = style,
                UseSpeakerBoost = true,
            },
        };

        try
        {
            // The voice ID is escaped so that a custom ID cannot change the URL path.
            var url  = $"{BaseUrl}/text-to-speech/{Uri.EscapeDataString(voiceId)}";
            // The JsonPropertyName attributes set the field names, so the snake-case policy does
            // not affect the output.
            var json = JsonSerializer.Serialize(reqBody, _jsonOpts);

            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("xi-api-key", ApiKey);
            req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("audio/mpeg"));
            req.Content = new StringContent(json, Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);

            // Failures become result objects rather than exceptions, and nothing here changes the
            // availability flag.
            if (!resp.IsSuccessStatusCode)
            {
                var errBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // For an unmapped status such as 500 with a 250-character body, only the first 100
                // characters go into the message.
                var err     = (int)resp.StatusCode switch
                {
                    401 => "API Key 无效（401）",
                    422 => "参数错误（422）",
                    429 => "配额超限（429）— 本月免费字符已用完",
                    _   => $"HTTP {(int)resp.StatusCode}: {errBody[..Math.Min(100, errBody.Length)]}",
                };
                Utils.Logger.Warning($"[ElevenLabs] {err}", nameof(SynthesizeAsync));
                return TtsSynthesisResult.Failure(err);
            }

            // The response is treated as MP3 because the Accept header asked for audio/mpeg.
            var audio = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            sw.Stop();

            Interlocked.Increment(ref _totalRequests);
            Interlocked.Add(ref _totalLatencyMs, sw.ElapsedMilliseconds);

            Utils.Logger.Info($"{Tag} 合成成功  bytes={audio.Length}  latency={sw.ElapsedMilliseconds}ms  voice={voiceId}", nameof(SynthesizeAsync));

            // With the 16-bytes-per-millisecond estimate, 32,000 bytes are reported as 2,000 ms,
            // whatever the real bitrate is.
            return new TtsSynthesisResult
            {
                Audio       = audio,
                AudioFormat = "mp3",
                DurationMs  = audio.Length / 16,  // 粗略估算（128 kbps → bytes/16 ≈ ms）
                Phonemes    = Array.Empty<TtsPhonemeEvent>(),
                EngineUsed  = Name,
                LatencyMs   = sw.ElapsedMilliseconds,
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // The client's 30-second timeout also ends up here, because the caller's token was not
            // cancelled and the filter above does not match, so a timeout gives a failure result.
            Utils.Logger.Warning($"[ElevenLabs] 合成异常: {ex.Message}", nameof(SynthesizeAsync));
            return TtsSynthesisResult.Failure(ex.Message);
        }
    }

    // ── 流式合成 ─────────────────────────────────────────────────────────────

    public async IAsyncEnumerable<TtsAudioFrame> StreamAsync(
        string text,
        TtsSynthesisOptions opts,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The yield makes this an iterator, so the exception is thrown when enumeration starts,
        // not when the method is called.
        await Task.CompletedTask;
        throw new NotSupportedException($"{Name} 不支持流式输出");
        yield break;
    }

    // ── 人格参数映射 ─────────────────────────────────────────────────────────

    private static float MapStyleToStability(string style) => style switch
    {
        "angry"      => 0.30f,
        "excited"    => 0.30f,
        "happy"      => 0.40f,
        "cheerful"   => 0.40f,
        "sad"        => 0.45f,
        "whispering" => 0.65f,
        "newscast"   => 0.60f,
        "calm"       => 0.60f,
        _            => 0.50f,
    };

    // ── 验证 Key ─────────────────────────────────────────────────────────────

    /// <summary>验证 API Key 是否有效。</summary>
    public async Task<bool> ValidateKeyAsync(string apiKey, CancellationToken ct = default)
    {
        // Checks the key that is passed in, without changing ApiKey or the availability flag; any
        // exception, cancellation included, returns false.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/user");
            req.Headers.Add("xi-api-key", apiKey);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    // ── 状态 ─────────────────────────────────────────────────────────────────

    public string GetStatus()
    {
        // Integer division: 3 requests totalling 1,000 ms report 333 ms, and no requests report 0.
        var avgMs = _totalRequests > 0 ? _totalLatencyMs / _totalRequests : 0;
        return $"[{Name}] available={IsAvailable}  voice={VoiceId}  model={ModelId}  requests={_totalRequests}  avgLatency={avgMs}ms";
    }

    // ── Dispose ──────────────────────────────────────────────────────────────

    public ValueTask DisposeAsync()
    {
        // Once the flag is set, IsAvailable is false and SynthesizeAsync returns a failure before
        // it touches the disposed client.
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        _http.Dispose();
        return ValueTask.CompletedTask;
    }

    // ── DTO ──────────────────────────────────────────────────────────────────

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy      = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition    = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Request body for the text-to-speech POST.
    /// </summary>
    private sealed class ElRequest
    {
        [JsonPropertyName("text")]           public string        Text          { get; set; } = string.Empty;
        [JsonPropertyName("model_id")]       public string        ModelId       { get; set; } = "eleven_multilingual_v2";
        [JsonPropertyName("voice_settings")] public ElVoiceSettings? VoiceSettings { get; set; }
    }

    /// <summary>
    /// These defaults match the values SynthesizeAsync uses for similarity and for the neutral
    /// emotion, while the call itself always sets every field.
    /// </summary>
    private sealed class ElVoiceSettings
    {
        [JsonPropertyName("stability")]        public float Stability      { get; set; } = 0.50f;
        [JsonPropertyName("similarity_boost")] public float SimilarityBoost { get; set; } = 0.75f;
        [JsonPropertyName("style")]            public float Style          { get; set; } = 0.0f;
        [JsonPropertyName("use_speaker_boost")]public bool  UseSpeakerBoost { get; set; } = true;
    }
}
