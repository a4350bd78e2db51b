/*
 * Wraps the licensing server's HTTP API: activation, license status checks, QR login sessions, and
 * listing and unbinding devices. Every call goes through BuildSignedRequest, which adds a
 * timestamp, a random nonce and an HMAC signature over method, path and body before the request is
 * sent on one shared HttpClient. Replies are read as snake_case JSON into private DTOs and copied
 * into the public result records. Base address and secret come from ConfigurationManager's current
 * Auth settings unless a base URL is passed in. After SetAccessToken, later requests carry a
 * bearer header; network errors and timeouts from SendAsync are not caught here and reach the
 * caller.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.Auth;

/// <summary>
/// 授权中心 HTTP 客户端。
/// 封装授权中心全部接口调用, 统一做请求签名 / 解析 JSON。
/// 所有请求都带 X-BRINOTRO-Timestamp / X-BRINOTRO-Nonce / X-BRINOTRO-Signature。
/// </summary>
public sealed class AuthClient : IDisposable
{
    /// <summary>
    /// One client per instance: its default headers (User-Agent, and Authorization once set) apply
    /// to every request, and Dispose releases it.
    /// </summary>
    private readonly HttpClient _http;
    private string? _accessToken;

    /// <summary>
    /// Both are read from the live configuration on each access. The base URL only matters at
    /// construction, but the secret is fetched again for every signed request.
    /// </summary>
    private static string DefaultBaseUrl => ConfigurationManager.Instance.Current.Auth.ResolvedBackendUrl;
    private static string HmacSecret => ConfigurationManager.Instance.Current.Auth.HmacSecret;

    /// <summary>
    /// A null baseUrl falls back to the configured backend URL; a relative or malformed value makes
    /// the Uri constructor throw here.
    /// </summary>
    public AuthClient(string? baseUrl = null)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl ?? DefaultBaseUrl),
        };
        _http.DefaultRequestHeaders.Add("User-Agent", "BRINOTRO-TrayTool/1.0");
        // A request slower than 15 seconds makes SendAsync throw TaskCanceledException, which
        // callers must handle.
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    public void SetAccessToken(string token)
    {
        _accessToken = token;
        // Removing first means repeated calls replace the bearer value instead of adding a second
        // Authorization entry; the header then rides on every later request.
        _http.DefaultRequestHeaders.Remove("Authorization");
        _http.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
    }

    // ---------- device/activate ----------
    public async Task<ActivateResponse?> ActivateAsync(
        string cdkey,
        string deviceFpHash,
        string deviceName,
        string osInfo,
        bool isVm,
        string clientVersion,
        CancellationToken ct = default)
    {
        // The property names are already snake_case, so the naming policy leaves them as written;
        // these become the JSON keys sent and hashed into the signature.
        var body = new
        {
            cdkey,
            device_fp_hash = deviceFpHash,
            device_name = deviceName,
            os_info = osInfo,
            is_vm = isVm,
            client_version = clientVersion,
        };

        using var req = BuildSignedRequest(HttpMethod.Post, "/api/v1/auth/activate", body);
        using var resp = await _http.SendAsync(req, ct);

        // The body is parsed whatever the HTTP status, so an error reply with a JSON body still
        // yields a result carrying Success, Code and Message; the result is null only when parsing
        // fails or the body is JSON null.
        var dto = await DeserializeAsync<ActivateResponseDto>(resp, ct);
        if (dto is null) return null;

        return new ActivateResponse(
            dto.Success,
            dto.LicenseToken,
            dto.Edition,
            dto.CharacterId,
            dto.IsNewAccount,
            dto.DeviceSlots is null ? null : new DeviceSlots(dto.DeviceSlots.Used, dto.DeviceSlots.Limit),
            dto.Code,
            dto.Message,
            dto.IsSoftWarning,
            dto.LfvMaterials);
    }

    // ---------- license/status ----------
    public async Task<LicenseStatusResponse?> CheckLicenseStatusAsync(
        string licenseToken,
        string deviceFpHash,
        CancellationToken ct = default)
    {
        // The query string is part of the signed path, so the exact text built here, escapes
        // included, is what the signature covers; only the license token is URI-escaped.
        var path = $"/api/v1/auth/license/status?license_token={Uri.EscapeDataString(licenseToken)}&device_fp_hash={deviceFpHash}";
        using var req = BuildSignedRequest(HttpMethod.Get, path, null);
        using var resp = await _http.SendAsync(req, ct);

        var dto = await DeserializeAsync<LicenseStatusDto>(resp, ct);
        if (dto is null) return null;

        // A missing code becomes an empty string; the other optional fields stay null.
        return new LicenseStatusResponse(
            dto.Status,
            dto.Code ?? "",
            dto.Edition,
            dto.CharacterId,
            dto.DeviceSlots is null ? null : new DeviceSlots(dto.DeviceSlots.Used, dto.DeviceSlots.Limit),
            dto.GraceDaysRemaining,
            dto.IsSoftWarning,
            dto.UnfreezeUrl,
            dto.Message);
    }

    // ---------- QR ----------
    public async Task<QrCreateResponse?> CreateQrSessionAsync(string deviceFpHash, CancellationToken ct = default)
    {
        var body = new { device_fp_hash = deviceFpHash };
        using var req = BuildSignedRequest(HttpMethod.Post, "/api/v1/qr/create", body);
        using var resp = await _http.SendAsync(req, ct);

        var dto = await DeserializeAsync<QrCreateDto>(resp, ct);
        if (dto is null) return null;
        return new QrCreateResponse(dto.SessionToken, dto.ExpiresAt, dto.TtlSec, dto.QrContent);
    }

    /// <summary>
    /// Takes the session token from CreateQrSessionAsync; FetchConfirmedTokenAsync reads the /token
    /// endpoint of the same session into the same result shape.
    /// </summary>
    public async Task<QrStatusResponse?> PollQrStatusAsync(string sessionToken, CancellationToken ct = default)
    {
        var path = $"/api/v1/qr/{sessionToken}/status";
        using var req = BuildSignedRequest(HttpMethod.Get, path, null);
        using var resp = await _http.SendAsync(req, ct);

        var dto = await DeserializeAsync<QrStatusDto>(resp, ct);
        if (dto is null) return null;
        return new QrStatusResponse(dto.Found, dto.Status, dto.LicenseToken, dto.Edition, dto.CharacterId);
    }

    public async Task<QrStatusResponse?> FetchConfirmedTokenAsync(string sessionToken, CancellationToken ct = default)
    {
        var path = $"/api/v1/qr/{sessionToken}/token";
        using var req = BuildSignedRequest(HttpMethod.Get, path, null);
        using var resp = await _http.SendAsync(req, ct);

        var dto = await DeserializeAsync<QrStatusDto>(resp, ct);
        if (dto is null) return null;
        return new QrStatusResponse(dto.Found, dto.Status, dto.LicenseToken, dto.Edition, dto.CharacterId);
    }

    // ---------- devices ----------
    public async Task<List<DeviceInfo>?> ListDevicesAsync(CancellationToken ct = default)
    {
        using var req = BuildSignedRequest(HttpMethod.Get, "/api/v1/auth/devices", null);
        using var resp = await _http.SendAsync(req, ct);

        // Unlike the other calls, this one checks the status first and returns null on any non-2xx
        // reply. It also reads JSON directly, so a malformed body throws instead of being logged
        // and turned into null.
        if (!resp.IsSuccessStatusCode) return null;

        var dto = await resp.Content.ReadFromJsonAsync<DeviceListDto>(JsonOpts, ct);
        if (dto is null) return null;

        return dto.Devices.Select(d => new DeviceInfo(
            d.RegId,
            d.DeviceName,
            d.OsInfo,
            d.IsVm,
            d.BoundAt,
            d.LastSeenAt,
            d.IsActive)).ToList();
    }

    /// <summary>
    /// Returns true only for a 2xx reply; the registration id is appended to the path, and that
    /// path is what gets signed.
    /// </summary>
    public async Task<bool> UnbindDeviceAsync(string regId, CancellationToken ct = default)
    {
        using var req = BuildSignedRequest(HttpMethod.Delete, "/api/v1/auth/devices/" + regId, null);
        using var resp = await _http.SendAsync(req, ct);
        return resp.IsSuccessStatusCode;
    }

    // ---------- 内部: 签名请求构建 ----------
    private HttpRequestMessage BuildSignedRequest(HttpMethod method, string path, object? body)
    {
        // Unix seconds as a decimal string; the nonce is 8 random bytes, giving 16 lowercase hex
        // characters.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

        // The serialized string is computed once and used both for the hash and as the request
        // content, so the signed text matches what is sent; JsonOpts drops null properties. With
        // no body, the hash is taken over an empty string.
        var bodyJson = body is null ? "" : JsonSerializer.Serialize(body, JsonOpts);
        var bodyHash = DeviceFingerprint.ComputeSha256Hex(bodyJson);
        // Five newline-joined fields: method, path with query, timestamp, nonce and body hash. For
        // example, a GET of /api/v1/auth/devices signs "GET", that path, the timestamp, the nonce
        // and the hash of an empty body.
        var canonical = $"{method.Method}\n{path}\n{timestamp}\n{nonce}\n{bodyHash}";
        var sig = DeviceFingerprint.ComputeHmacSha256Hex(canonical, HmacSecret);

        var req = new HttpRequestMessage(method, path);
        req.Headers.Add("X-BRINOTRO-Timestamp", timestamp);
        req.Headers.Add("X-BRINOTRO-Nonce", nonce);
        req.Headers.Add("X-BRINOTRO-Signature", sig);

        if (body is not null)
        {
            // Requests without a body, such as GET and DELETE here, carry no content and no
            // Content-Type.
            req.Content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
        }
        return req;
    }

    /// <summary>
    /// Used by most calls: any read or JSON error is written to stderr and swallowed, returning
    /// null. Cancellation exceptions raised while reading are swallowed the same way.
    /// </summary>
    private static async Task<T?> DeserializeAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            return await resp.Content.ReadFromJsonAsync<T>(JsonOpts, ct);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[AuthClient] 反序列化失败: " + ex.Message);
            return default;
        }
    }

    public void Dispose() => _http.Dispose();

    // ---------- 私有 DTO ----------
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        // 序列化时忽略 null 字段
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Mirrors the activation reply. With JsonOpts, LicenseToken maps to license_token and so on,
    /// and absent booleans read as false.
    /// </summary>
    private sealed class ActivateResponseDto
    {
        public bool Success { get; set; }
        public string? LicenseToken { get; set; }
        public string? Edition { get; set; }
        public string? CharacterId { get; set; }
        public bool IsNewAccount { get; set; }
        public SlotsDto? DeviceSlots { get; set; }
        public string? Code { get; set; }
        public string? Message { get; set; }
        public bool IsSoftWarning { get; set; }
        public BRINOTRO.TrayTool.Auth.Lfv.LfvInitMaterials? LfvMaterials { get; set; }
    }

    /// <summary>
    /// Status defaults to empty when the reply omits it; GraceDaysRemaining stays null rather than
    /// zero when absent.
    /// </summary>
    private sealed class LicenseStatusDto
    {
        public string Status { get; set; } = "";
        public string? Code { get; set; }
        public string? Edition { get; set; }
        public string? CharacterId { get; set; }
        public SlotsDto? DeviceSlots { get; set; }
        public int? GraceDaysRemaining { get; set; }
        public bool IsSoftWarning { get; set; }
        public string? UnfreezeUrl { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// The string defaults keep the mapped record's fields non-null even if the reply lacks them;
    /// ExpiresAt is kept as the raw string.
    /// </summary>
    private sealed class QrCreateDto
    {
        public string SessionToken { get; set; } = "";
        public string ExpiresAt { get; set; } = "";
        public int TtlSec { get; set; }
        public string QrContent { get; set; } = "";
    }

    /// <summary>
    /// Shared by the status and token endpoints; a reply lacking these fields reads as Found false
    /// with an empty Status.
    /// </summary>
    private sealed class QrStatusDto
    {
        public bool Found { get; set; }
        public string Status { get; set; } = "";
        public string? LicenseToken { get; set; }
        public string? Edition { get; set; }
        public string? CharacterId { get; set; }
    }

    /// <summary>
    /// Copied into DeviceSlots by both the activation and status mappings when present.
    /// </summary>
    private sealed class SlotsDto
    {
        public int Used { get; set; }
        public int Limit { get; set; }
    }

    private sealed class DeviceListDto
    {
        public List<DeviceDto> Devices { get; set; } = new();
    }

    /// <summary>
    /// DeviceName falls back to "My PC" when the key is missing; the timestamps must parse as
    /// DateTime or the whole list read throws.
    /// </summary>
    private sealed class DeviceDto
    {
        public string RegId { get; set; } = "";
        public string DeviceName { get; set; } = "My PC";
        public string? OsInfo { get; set; }
        public bool IsVm { get; set; }
        public DateTime BoundAt { get; set; }
        public DateTime LastSeenAt { get; set; }
        public bool IsActive { get; set; }
    }
}
