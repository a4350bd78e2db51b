/*
 * Turns text into MP3 audio through the Xfyun (iFlytek) TTS WebSocket v2 service, using one
 * connection per whole sentence. Callers set AppId, ApiKey and ApiSecret, then call WarmupAsync,
 * which latches _available. IsAvailable needs that latch, all three credentials and no disposal.
 * SynthesizeAsync builds a signed wss URL with BuildAuthUrl and sends one JSON request holding the
 * Base64 text and the mapped speed and volume. It then gathers Base64 audio frames until the
 * server marks the last one. Successful calls feed the counters that GetStatus reports, and
 * StreamAsync always throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice.Tts;

public sealed class XfyunTtsEngine : ITtsEngine, IAsyncDisposable
{
    private const string Tag = "[XfyunTts]";

    public string Name { get; } = "xfyun";
    public string DisplayName { get; } = "科大讯飞语音合成（云端）";
    public bool SupportsStreaming { get; } = false;   // 流式未实现，用整句合成
    public bool CanGeneratePhonemes { get; } = false;

    public string AppId { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string ApiSecret { get; set; } = string.Empty;
    public string VoiceName { get; set; } = "aisjiuxu";   // 发音人
    public int SampleRate { get; set; } = 16000;

    /// <summary>
    /// _available is written only by WarmupAsync and _disposed only by DisposeAsync; volatile makes
    /// a write on one thread visible to synthesis running on another.
    /// </summary>
    private volatile bool _available;
    private volatile bool _disposed;

    /// <summary>
    /// Checks the credentials again on every read, so clearing one after warmup makes the engine
    /// unavailable without another warmup.
    /// </summary>
    public bool IsAvailable =>
        _available && !_disposed
        && !string.IsNullOrEmpty(AppId)
        && !string.IsNullOrEmpty(ApiKey)
        && !string.IsNullOrEmpty(ApiSecret);

    // ── 初始化 ────────────────────────────────────────────────
    public Task WarmupAsync(System.Threading.CancellationToken ct = default)
    {
        // Credentials are only checked for being non-empty here; wrong values show up later,
        // during SynthesizeAsync.
        _available = !string.IsNullOrEmpty(AppId)
                  && !string.IsNullOrEmpty(ApiKey)
                  && !string.IsNullOrEmpty(ApiSecret);

        // The log shows at most the first six characters of AppId, so a 4-character id is printed
        // in full.
        if (_available)
            Logger.Info($"{Tag} 初始化完成  appId={AppId[..Math.Min(6, AppId.Length)]}***  vcn={VoiceName}", nameof(WarmupAsync));
        else
            Logger.Warning($"{Tag} 凭证未配置，引擎不可用（需要 APPID/APIKey/APISecret）", nameof(WarmupAsync));

        return Task.CompletedTask;
    }

    // ── 同步合成 ──────────────────────────────────────────────
    public async Task<TtsSynthesisResult> SynthesizeAsync(
        string text, TtsSynthesisOptions opts, System.Threading.CancellationToken ct = default)
    {
        if (_disposed || !IsAvailable)
            return TtsSynthesisResult.Failure("讯飞引擎未初始化（请先配置 APPID/APIKey/APISecret）");
        if (string.IsNullOrWhiteSpace(text))
            return TtsSynthesisResult.Failure("文本为空");
        // Long text is cut to 7,999 characters plus an ellipsis, exactly 8,000; a 9,000-character
        // text loses its last 1,001.
        if (text.Length > 8000) { text = text[..7999] + "…"; Logger.Debug($"{Tag} 文本超过 8000 字，已截断", nameof(SynthesizeAsync)); }

        var sw = Stopwatch.StartNew();

        try
        {
            // WebSocket 鉴权 URL
            var url = BuildAuthUrl();

            // A fresh socket for each call; the using disposes it on every return path, including
            // failures.
            using var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Origin", "https://tts-api.xfyun.cn");

            await ws.ConnectAsync(new Uri(url), ct).ConfigureAwait(false);

            // 构造请求
            var vcn   = string.IsNullOrEmpty(opts.VoiceName) ? VoiceName : opts.VoiceName;
            // Rate 1.0 maps to (1.0−0.5)/1.5×100 = 33, and 3.0 gives 166, which is clamped to 100;
            // volume 0.85 maps to 85.
            var speed = MapRate(opts.Rate);
            var vol   = MapVolume(opts.Volume);
            var pitch = 50; // 讯飞 pitch 0-100，50 默认

            // This is the only message sent; the payload text is marked status 2 and carries the
            // whole text as Base64 of its UTF-8 bytes, matching Tte and Encoding.
            var req = new XfyunTtsRequest
            {
                Header    = new XfyunTtsRequest.HeaderSection { AppId = AppId, Status = 0 },
                Parameter = new XfyunTtsRequest.ParamSection
                {
                    Tts = new XfyunTtsRequest.TtsParam
                    {
                        Vcn    = vcn,
                        Speed  = speed,
                        Volume = vol,
                        Pitch  = pitch,
                        Rdn    = "0",
                        Auf    = $"audio/L16;rate={SampleRate}",
                        Aue    = "lame",    // 强制返回 MP3，方便播放
                        Tte    = "UTF8",
                    }
                },
                Payload   = new XfyunTtsRequest.PayloadSection
                {
                    Text = new XfyunTtsRequest.TextData
                    {
                        Encoding = "UTF8",
                        Compress = "raw",
                        Format   = "plain",
                        Status   = 2,
                        Text     = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)),
                        Seq      = 0,
                    }
                }
            };

            // The JsonPropertyName attributes fix the wire names, so the camel-case policy has no
            // effect on these types; WhenWritingNull drops Rdn if it is null.
            var reqJson = JsonSerializer.Serialize(req, _jsonOpts);
            var reqBytes = Encoding.UTF8.GetBytes(reqJson);
            await ws.SendAsync(new ArraySegment<byte>(reqBytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);

            // 接收音频数据
            var audioBuf = new List<byte>(32768);
            // 8 KB receive chunks; one server message can span several, so the chunks are appended
            // to msgMs until EndOfMessage.
            var recvBuf  = new byte[8192];

            // The loop ends on a Close frame, a status-2 frame, a socket that is no longer open or
            // cancellation; a nonzero code returns from inside it.
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // 先收完整帧（EndOfMessage 为 true 才是完整消息）
                using var msgMs = new MemoryStream();
                WebSocketReceiveResult recv;
                do
                {
                    recv = await ws.ReceiveAsync(new ArraySegment<byte>(recvBuf), ct).ConfigureAwait(false);
                    msgMs.Write(recvBuf, 0, recv.Count);
                } while (!recv.EndOfMessage);

                // On a Close message, the audio collected so far is what gets returned.
                if (recv.MessageType == WebSocketMessageType.Close) break;

                var respJson = msgMs.ToArray();
                // Case-insensitive matching applies to the response; malformed JSON throws into
                // the catch below and becomes a failure result.
                var resp     = JsonSerializer.Deserialize<XfyunTtsResponse>(respJson, _jsonOpts);

                // A message without a header gives the loop nothing to check, so it is skipped.
                if (resp?.Header == null) continue;

                // 检查 API 错误
                if (resp.Header.Code != 0)
                {
                    // Any nonzero code ends the call and discards the audio collected so far; the
                    // close uses CancellationToken.None so it is still sent when ct is already
                    // cancelled.
                    var errMsg = $"讯飞 API 错误 ({resp.Header.Code}): {resp.Header.Message}";
                    Logger.Warning($"{Tag} {errMsg}", nameof(SynthesizeAsync));
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "error", System.Threading.CancellationToken.None).ConfigureAwait(false);
                    return TtsSynthesisResult.Failure(errMsg);
                }

                // 解析 base64 音频
                if (resp.Payload?.Audio?.Audio != null)
                {
                    // Each frame carries Base64 audio; the decoded bytes are appended in arrival
                    // order.
                    var audioBytes = Convert.FromBase64String(resp.Payload.Audio.Audio);
                    audioBuf.AddRange(audioBytes);
                }

                // status=2 表示最后一帧
                if (resp.Header.Status == 2)
                {
                    // The client closes the socket itself before leaving, again without ct.
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", System.Threading.CancellationToken.None).ConfigureAwait(false);
                    break;
                }
            }

            sw.Stop();
            // Interlocked keeps the counters consistent when syntheses run at once; only calls
            // that reach this point are counted, so errors and exceptions do not enter the
            // average.
            Interlocked.Increment(ref _totalRequests);
            Interlocked.Add(ref _totalLatencyMs, sw.ElapsedMilliseconds);

            var audio = audioBuf.ToArray();
            Logger.Info($"{Tag} 合成成功  bytes={audio.Length}  latency={sw.ElapsedMilliseconds}ms  vcn={vcn}", nameof(SynthesizeAsync));

            // DurationMs assumes 128 kbps, which is 16 bytes per millisecond, so 32,000 bytes give
            // 2,000 ms; Phonemes is always empty because this engine generates none.
            return new TtsSynthesisResult
            {
                Audio      = audio,
                AudioFormat= "mp3",
                DurationMs = audio.Length / 16,  // 估算（按 128kbps 计）
                Phonemes   = Array.Empty<TtsPhonemeEvent>(),
                EngineUsed = Name,
                LatencyMs  = sw.ElapsedMilliseconds,
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Connection, socket, JSON and Base64 exceptions become a failure result; cancellation
            // is rethrown above, so callers can tell it apart.
            Logger.Warning($"{Tag} 合成异常: {ex.Message}", nameof(SynthesizeAsync));
            return TtsSynthesisResult.Failure(ex.Message);
        }
    }

    // ── 流式（暂不支持）────────────────────────────────────────
    public async IAsyncEnumerable<TtsAudioFrame> StreamAsync(
        string text, TtsSynthesisOptions opts,
        [EnumeratorCancellation] System.Threading.CancellationToken ct = default)
    {
        // 讯飞引擎不支持流式
        await Task.CompletedTask;
        // An async iterator runs nothing until the first MoveNextAsync, so this exception comes
        // from enumerating, not from calling StreamAsync.
        throw new NotSupportedException($"{Name} 不支持流式输出");
#pragma warning disable CS0162
        yield break;
#pragma warning restore CS0162
    }

    // ── WebSocket URL 鉴权 ────────────────────────────────────
    private string BuildAuthUrl()
    {
        // An RFC 1123 date with InvariantCulture keeps English day and month names; the same
        // string is both signed and sent, so the two always agree.
        var date = DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                        System.Globalization.CultureInfo.InvariantCulture);

        // The signed text is the host line, the date line and the request line joined by newlines,
        // in the order named in the headers field below.
        var signature = $"host: {WssHost}\ndate: {date}\nGET {WssPath} HTTP/1.1";

        // HMAC-SHA256 keyed with ApiSecret; the Base64 of the digest becomes the signature.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ApiSecret));
        var sigResult  = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signature)));

        var authOrigin = $"api_key=\"{ApiKey}\", algorithm=\"hmac-sha256\", " +
                         $"headers=\"host date request-line\", signature=\"{sigResult}\"";

        // The whole authorization string is Base64-encoded, then URL-escaped and sent as a query
        // parameter together with date and host.
        var authHeader = Convert.ToBase64String(Encoding.UTF8.GetBytes(authOrigin));

        return $"wss://{WssHost}{WssPath}?" +
               $"authorization={Uri.EscapeDataString(authHeader)}&" +
               $"date={Uri.EscapeDataString(date)}&" +
               $"host={Uri.EscapeDataString(WssHost)}";
    }

    /// <summary>
    /// Host and path feed both the signed text and the URL, so changing one without the other
    /// breaks authentication.
    /// </summary>
    private const string WssHost = "tts-api.xfyun.cn";
    private const string WssPath = "/v2/tts";

    // ── 参数映射 ──────────────────────────────────────────────
    // 0.5 → 讯飞 speed 0，2.0 → 100（线性）
    private static int MapRate(float rate)
        => Math.Clamp((int)((rate - 0.5f) / 1.5f * 100), 0, 100);
    // 0.0 → 0，1.0 → 100
    private static int MapVolume(float vol)
        => Math.Clamp((int)(vol * 100), 0, 100);

    // ── 状态 ──────────────────────────────────────────────────
    private long _totalRequests;
    private long _totalLatencyMs;

    public string GetStatus()
    {
        // Integer average: 3 requests totalling 1,000 ms report 333 ms, and zero requests report 0
        // instead of dividing by zero.
        var avg = _totalRequests > 0 ? _totalLatencyMs / _totalRequests : 0L;
        return $"[{Name}] available={IsAvailable}  vcn={VoiceName}  requests={_totalRequests}  avgLatency={avg}ms";
    }

    public ValueTask DisposeAsync()
    {
        // Only sets the flag; nothing stays open between calls, because each synthesis owns its
        // socket.
        _disposed = true;
        return ValueTask.CompletedTask;
    }

    // ── JSON 请求/响应结构（讯飞 TTS WebSocket v2 协议）─────────
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy     = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition   = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Request layout: a header with the app id, parameter.tts with the voice and audio settings,
    /// and payload.text with the Base64 text.
    /// </summary>
    private sealed class XfyunTtsRequest
    {
        [JsonPropertyName("header")]   public HeaderSection Header   { get; set; } = new();
        [JsonPropertyName("parameter")] public ParamSection  Parameter { get; set; } = new();
        [JsonPropertyName("payload")]  public PayloadSection Payload  { get; set; } = new();

        public sealed class HeaderSection
        {
            [JsonPropertyName("app_id")] public string AppId    { get; set; } = string.Empty;
            [JsonPropertyName("status")] public int    Status   { get; set; }
        }

        public sealed class ParamSection
        {
            [JsonPropertyName("tts")] public TtsParam Tts { get; set; } = new();
        }

        public sealed class TtsParam
        {
            /// <summary>
            /// These defaults matter only for fields left unset; SynthesizeAsync sets all eight.
            /// </summary>
            [JsonPropertyName("vcn")]    public string Vcn    { get; set; } = "aisjiuxu";
            [JsonPropertyName("speed")]  public int    Speed  { get; set; } = 50;
            [JsonPropertyName("volume")] public int    Volume { get; set; } = 50;
            [JsonPropertyName("pitch")]  public int    Pitch  { get; set; } = 50;
            [JsonPropertyName("rdn")]    public string? Rdn   { get; set; } = "0";
            [JsonPropertyName("auf")]    public string  Auf    { get; set; } = "audio/L16;rate=16000";
            [JsonPropertyName("aue")]    public string  Aue    { get; set; } = "lame";
            [JsonPropertyName("tte")]    public string  Tte    { get; set; } = "UTF8";
        }

        public sealed class PayloadSection
        {
            [JsonPropertyName("text")] public TextData Text { get; set; } = new();
        }

        public sealed class TextData
        {
            [JsonPropertyName("encoding")] public string Encoding { get; set; } = "UTF8";
            [JsonPropertyName("compress")] public string Compress { get; set; } = "raw";
            [JsonPropertyName("format")]   public string Format   { get; set; } = "plain";
            [JsonPropertyName("status")]   public int    Status   { get; set; } = 2;
            [JsonPropertyName("seq")]      public int    Seq      { get; set; }
            [JsonPropertyName("text")]     public string Text     { get; set; } = string.Empty;
        }
    }

    /// <summary>
    /// Every part is nullable so partial messages still deserialize; SynthesizeAsync reads only the
    /// header code, message and status, and payload.audio.audio.
    /// </summary>
    private sealed class XfyunTtsResponse
    {
        [JsonPropertyName("header")]  public RespHeader? Header  { get; set; }
        [JsonPropertyName("payload")] public RespPayload? Payload { get; set; }

        public sealed class RespHeader
        {
            [JsonPropertyName("code")]    public int    Code    { get; set; }
            [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
            [JsonPropertyName("status")]  public int    Status  { get; set; }
        }

        public sealed class RespPayload
        {
            [JsonPropertyName("audio")] public AudioData? Audio { get; set; }
        }

        public sealed class AudioData
        {
            [JsonPropertyName("audio")]    public string? Audio    { get; set; }
            [JsonPropertyName("encoding")] public string? Encoding { get; set; }
            [JsonPropertyName("status")]   public int     Status   { get; set; }
        }
    }
}
