/*
 * Sends a phrase to a remote intent endpoint and turns the reply into a command of the same type,
 * name and param shape the rule engine uses. ClassifyAsync reads the current gateway and config
 * once, checks that a primary backend is configured, then posts the text with a fixed candidate
 * list under a per-call timeout taken from SemanticTimeoutMs. The reply's intent string is split
 * on ':' into type, name and an optional param. Status on the returned VcSemanticResult tells
 * Success, Failed, Timeout and Unavailable apart; cancellation through the caller's own token is
 * not turned into a result and propagates instead.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>语义分类结果。</summary>
public sealed class VcSemanticResult
{
    /// <summary>
    /// A shared instance for a disposed classifier or an unconfigured gateway; LatencyMs stays 0
    /// because no request is made.
    /// </summary>
    public static readonly VcSemanticResult Unavailable = new() { Status = VcSemanticStatus.Unavailable };

    /// <summary>
    /// Defaults to Failed, so a result built without a Status never reads as Success.
    /// </summary>
    public VcSemanticStatus Status { get; init; } = VcSemanticStatus.Failed;
    public string CmdType { get; init; } = string.Empty;
    public string CmdName { get; init; } = string.Empty;
    public string? Param { get; init; }
    public float Confidence { get; init; }
    public int LatencyMs { get; init; }

    public static VcSemanticResult Fail(int latencyMs = 0) =>
        new() { Status = VcSemanticStatus.Failed, LatencyMs = latencyMs };

    public static VcSemanticResult TimedOut(int latencyMs) =>
        new() { Status = VcSemanticStatus.Timeout, LatencyMs = latencyMs };
}

/// <summary>意图 API 请求体。</summary>
internal sealed class VcIntentRequest
{
    /// <summary>
    /// The attributes fix the JSON names in lowercase, whatever naming settings the serializer
    /// uses.
    /// </summary>
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;

    [JsonPropertyName("candidates")]
    public string[] Candidates { get; set; } = Array.Empty<string>();

    [JsonPropertyName("language")]
    public string Language { get; set; } = "zh-CN";
}

/// <summary>意图 API 响应体。</summary>
internal sealed class VcIntentResponse
{
    [JsonPropertyName("intent")]
    public string Intent { get; set; } = string.Empty;

    [JsonPropertyName("confidence")]
    public float Confidence { get; set; }

    [JsonPropertyName("param")]
    public string? Param { get; set; }
}

/// <summary>
/// VC 语义分类器 — 通过 OC 意图 API 做语义映射。
/// </summary>
public sealed class VcSemanticClassifier : IDisposable
{
    private const string Tag = "[VcSemantic]";
    private const string ApiPath = "/api/vc/intent";

    /// <summary>
    /// Mirrors the commands in BuiltinRules as "type:name" or "type:name:param"; for example, the
    /// volume_up rule becomes "property:volume:+20".
    /// </summary>
    private static readonly string[] Candidates = new[]
    {
        "emotion:happy", "emotion:sad", "emotion:angry",
        "emotion:think", "emotion:surprise", "emotion:neutral", "emotion:react",
        "action:walk", "action:sit", "action:stand",
        "action:wave", "action:nod", "action:shake_head",
        "property:volume:+20", "property:volume:-20", "property:volume:mute",
        "property:visibility:hide", "property:visibility:show",
    };

    private readonly HttpClient _http;
    private volatile GatewaySection _gateway;
    private volatile VcRouterConfig _config;
    private bool _disposed;

    public VcSemanticClassifier(GatewaySection gateway, VcRouterConfig config)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        // Infinite, so only the per-call timeoutCts in ClassifyAsync limits a request, and its
        // expiry is reported as Timeout.
        _http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Swaps both references without a lock. A call already in progress keeps the pair it read when
    /// it started.
    /// </summary>
    public void Reconfigure(GatewaySection gateway, VcRouterConfig config)
    { _gateway = gateway; _config = config; }

    public async Task<VcSemanticResult> ClassifyAsync(string text, CancellationToken ct = default)
    {
        // Once disposed, calls return Unavailable instead of using the disposed HttpClient.
        if (_disposed) return VcSemanticResult.Unavailable;

        // Each field is read once, so a concurrent Reconfigure cannot pair an old gateway with a
        // new timeout.
        var cfg = _config;
        var gw  = _gateway;

        if (!IsOcAvailable(gw))
        {
            Logger.Debug("[VcSemantic] OC 不在线，跳过语义分类");
            return VcSemanticResult.Unavailable;
        }

        // Trailing slashes are trimmed so that appending ApiPath does not produce a doubled slash.
        var baseUrl = gw.PrimaryBaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl)) return VcSemanticResult.Unavailable;

        var url = baseUrl + ApiPath;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The timer starts now, before the request is sent. A value of -1 means no limit, and
        // other negative values throw ArgumentOutOfRangeException here, outside the try.
        using var timeoutCts = new CancellationTokenSource(cfg.SemanticTimeoutMs);
        // Cancels when either the caller's token or the timeout fires; the catch filters below use
        // the two sources to tell these cases apart.
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        try
        {
            var reqBody = new VcIntentRequest
            {
                Text = text,
                Candidates = Candidates,
                Language = "zh-CN",
            };

            using var resp = await _http.PostAsJsonAsync(url, reqBody, combined.Token).ConfigureAwait(false);
            // The latency covers the request up to the response headers; reading the body below is
            // not included.
            sw.Stop();
            var latency = (int)sw.ElapsedMilliseconds;

            // Any non-success status becomes Failed with the measured latency, and the body is not
            // read.
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warning($"{Tag} OC API 返回 {(int)resp.StatusCode}，分类失败 latency={latency}ms");
                return VcSemanticResult.Fail(latency);
            }

            // Malformed JSON throws here and ends in the general catch as Failed.
            var body = await resp.Content.ReadFromJsonAsync<VcIntentResponse>(combined.Token).ConfigureAwait(false);
            if (body is null || string.IsNullOrWhiteSpace(body.Intent))
            {
                Logger.Warning($"{Tag} OC API 返回空意图，latency={latency}ms");
                return VcSemanticResult.Fail(latency);
            }

            // The intent is not checked against Candidates; any value with at least two non-empty
            // ':' parts is accepted.
            var parsed = ParseIntent(body.Intent, body.Param);
            if (parsed is null)
            {
                Logger.Warning($"{Tag} 意图解析失败 intent='{body.Intent}'");
                return VcSemanticResult.Fail(latency);
            }

            // Confidence is only passed on; no threshold is applied here.
            Logger.Info($"{Tag} 语义命中 intent={body.Intent} conf={body.Confidence:F2} latency={latency}ms");
            // Param is the third intent part when there is one, else the response's param field;
            // the ?? below repeats that fallback.
            return new VcSemanticResult
            {
                Status    = VcSemanticStatus.Success,
                CmdType   = parsed.Value.cmdType,
                CmdName   = parsed.Value.cmdName,
                Param     = parsed.Value.param ?? body.Param,
                Confidence = body.Confidence,
                LatencyMs = latency,
            };
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
        {
            // Reached only when timeoutCts has fired. HttpClient's TaskCanceledException counts,
            // because it derives from OperationCanceledException, and this branch also wins when
            // the caller's token fired at the same time.
            sw.Stop();
            Logger.Warning($"{Tag} OC API 超时 ({cfg.SemanticTimeoutMs}ms)");
            return VcSemanticResult.TimedOut((int)sw.ElapsedMilliseconds);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Reached for network, HTTP and JSON errors. When the caller's own token was
            // cancelled, the filter is false and the exception propagates to the caller.
            sw.Stop();
            Logger.Warning($"{Tag} OC API 异常 {ex.GetType().Name}: {ex.Message}");
            return VcSemanticResult.Fail((int)sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// PrimaryBaseUrl and PrimaryBackend must both be non-blank, and the backend must not be
    /// exactly "none"; that comparison is case-sensitive.
    /// </summary>
    private static bool IsOcAvailable(GatewaySection gateway) =>
        !string.IsNullOrWhiteSpace(gateway.PrimaryBaseUrl) &&
        !string.IsNullOrWhiteSpace(gateway.PrimaryBackend) &&
        gateway.PrimaryBackend != "none";

    private static (string cmdType, string cmdName, string? param)? ParseIntent(string intent, string? paramOverride)
    {
        if (string.IsNullOrWhiteSpace(intent)) return null;
        // Examples: "property:volume:mute" gives ("property", "volume", "mute"), and
        // "emotion:happy" gives ("emotion", "happy", paramOverride). "emotion:" leaves one part
        // and returns null, and parts after the third are ignored.
        var parts = intent.Split(':', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return null;

        // The type and name are lowercased; the param keeps its case.
        var cmdType = parts[0].ToLowerInvariant();
        var cmdName = parts[1].ToLowerInvariant();
        var param   = parts.Length >= 3 ? parts[2] : paramOverride;

        return (cmdType, cmdName, param);
    }

    /// <summary>
    /// The flag is set before the client is disposed, so later ClassifyAsync calls stop at their
    /// first check.
    /// </summary>
    public void Dispose()
    { _disposed = true; _http.Dispose(); }
}
