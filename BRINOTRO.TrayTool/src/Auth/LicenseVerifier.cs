/*
 * Checks a three-part, dot-separated license token offline. The header and payload segments are
 * Base64Url-decoded and parsed as JSON, and the payload must carry type "license" and an exp that
 * has not passed. The signature is checked with RSA-SHA256 only when the settings enable RS256 and
 * hold a PEM key. FetchAndUpdatePublicKeyAsync fills those settings from a JWKS document,
 * converting the chosen key's modulus and exponent to PEM through JwkToPem. Either that call or a
 * configured PEM is needed before Verify checks signatures, and every failure comes back as a
 * result carrying an error code rather than as an exception.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Config;


namespace BRINOTRO.TrayTool.Auth;

/// <summary>
/// 离线 License Token 验证结果。
/// </summary>
public sealed record LicenseVerifyResult(
    bool IsValid,
    string? Error,
    string? AccountId,
    string? Edition,
    string? CharacterId,
    string? DeviceFpHash,
    bool IsExpired,
    DateTime? ExpiresAt,
    /// <summary>当前验证使用的算法（RS256 / HS256 / UNVERIFIED）。</summary>
    string Algorithm);

/// <summary>
/// JWKS 端点响应结构。
/// </summary>
internal sealed class JwksResponse
{
    /// <summary>
    /// Starts as an empty list, so a document without "keys" deserializes to zero keys, which the
    /// fetch treats as failure.
    /// </summary>
    [JsonPropertyName("keys")] public List<JwkKey> Keys { get; set; } = new();
}

/// <summary>
/// One entry of the JWKS key set; only the RSA fields are read, with N and E holding the Base64Url
/// big-endian modulus and exponent.
/// </summary>
internal sealed class JwkKey
{
    [JsonPropertyName("kid")]    public string Kid { get; set; } = "";
    [JsonPropertyName("kty")]    public string Kty { get; set; } = "";
    [JsonPropertyName("alg")]    public string Alg { get; set; } = "";
    [JsonPropertyName("n")]      public string N   { get; set; } = "";
    [JsonPropertyName("e")]      public string E   { get; set; } = "";
}


/// <summary>
/// License Token 离线验证工具：解析 payload，配置了 RS256 公钥时校验签名。
/// </summary>
public static class LicenseVerifier
{
    /// <summary>
    /// 验证 License Token。
    /// 
    /// ✅ RS256（有 PEM 公钥时）— 推荐，私钥不出服务器
    /// ⚠️ HS256（无公钥时）  — 开发fallback，不校验签名
    /// </summary>
    public static LicenseVerifyResult Verify(string token, bool skipSignature = false)
    {
        try
        {
            // A token with a missing or extra dot, such as "a.b" or "a.b.c.d", stops here before
            // any decoding.
            var parts = token.Split('.');
            if (parts.Length != 3)
                return Fail("MALFORMED_TOKEN");

            var header  = DecodeBase64Url(parts[0]);
            var payload = DecodeBase64Url(parts[1]);

            if (header == null || payload == null)
                return Fail("DECODE_ERROR");

            // Invalid JSON, a header without "alg", or claims that are not strings throw here and
            // end up in the PARSE_ERROR catch below.
            var hdr = JsonDocument.Parse(header).RootElement;
            var algorithm = hdr.GetProperty("alg").GetString() ?? "";
            string? kid = hdr.TryGetProperty("kid", out var kidEl) ? kidEl.GetString() : null;

            var pay = JsonDocument.Parse(payload).RootElement;
            var sub = GetString(pay, "sub");
            var tokenType = GetString(pay, "type");
            var edition = GetString(pay, "edition");
            var cid = GetString(pay, "cid");
            var dfp = GetString(pay, "dfp");
            // A non-numeric exp throws from GetInt64 and is reported as PARSE_ERROR, while a
            // missing exp means no expiry check is made.
            var expClaim = pay.TryGetProperty("exp", out var expEl) ? expEl.GetInt64() : (long?)null;

            // The type is checked before expiry, so an expired token of another type reports
            // WRONG_TOKEN_TYPE.
            if (tokenType != "license")
                return Fail("WRONG_TOKEN_TYPE");

            // 检查过期
            bool isExpired = false;
            DateTime? expiresAt = null;
            if (expClaim != null)
            {
                // exp counts seconds since the Unix epoch; exp = 0 maps to the epoch itself, which
                // is past, so the token fails as TOKEN_EXPIRED but still returns its claims.
                expiresAt = DateTimeOffset.FromUnixTimeSeconds(expClaim.Value).UtcDateTime;
                isExpired = DateTime.UtcNow > expiresAt.Value;
                // Because expired tokens return here, isExpired is false in every result built
                // further down.
                if (isExpired)
                    return new LicenseVerifyResult(false, "TOKEN_EXPIRED", sub, edition, cid, dfp, true, expiresAt, algorithm);
            }

            // ── 签名验证 ──
            if (!skipSignature)
            {
                // The settings are read on each call, so a key saved by
                // FetchAndUpdatePublicKeyAsync applies to the next Verify.
                var authCfg = ConfigurationManager.Instance.Current.Auth;
                if (authCfg.UseRs256 && !string.IsNullOrEmpty(authCfg.RsaPublicKeyPem))
                {
                    // With a key configured, the header must also name RS256, so a token whose
                    // header says HS256 is rejected without its signature being checked. The
                    // signed input is the original encoded header and payload joined by a dot, not
                    // the decoded JSON.
                    if (algorithm != "RS256" || !VerifyRs256(parts[0] + "." + parts[1], parts[2], authCfg.RsaPublicKeyPem))
                        return Fail("SIGNATURE_INVALID", sub, edition, cid, dfp, isExpired, expiresAt, "RS256");
                    return new LicenseVerifyResult(true, null, sub, edition, cid, dfp, isExpired, expiresAt, "RS256");
                }
                // HS256：开发环境 fallback，不校验签名
            }
            // Reached when skipSignature is set or RS256 is not configured; the token is then
            // accepted on its claims alone and labelled UNVERIFIED or HS256 respectively.
            return new LicenseVerifyResult(true, null, sub, edition, cid, dfp, isExpired, expiresAt, skipSignature ? "UNVERIFIED" : "HS256");
        }
        catch (Exception ex)
        {
            // Catches JSON, missing-property and type errors from the parsing above and appends
            // their message to the code.
            return Fail($"PARSE_ERROR: {ex.Message}");
        }
    }

    /// <summary>
    /// 用 RS256 公钥 (PEM) 验证 token 签名。
    /// </summary>
    public static bool VerifyRs256(string headerDotPayload, string signatureB64Url, string publicKeyPem)
    {
        try
        {
            // A bad PEM, malformed Base64Url or wrong-length signature throws, and the catch turns
            // it into false, so callers only see a yes or no.
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem.AsSpan());
            // RS256 signs the ASCII bytes of the encoded segments, hashed with SHA-256 and padded
            // with PKCS#1 v1.5.
            var dataBytes = System.Text.Encoding.ASCII.GetBytes(headerDotPayload);
            var sigBytes  = Base64UrlDecode(signatureB64Url);
            return rsa.VerifyData(dataBytes, sigBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch { return false; }
    }

    /// <summary>
    /// 从授权服务器 JWKS 端点拉取 RS256 公钥并自动保存到设置。
    /// </summary>
    public static async Task<bool> FetchAndUpdatePublicKeyAsync(string jwksUrl, CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            // Uses a ten-second timeout; network, HTTP status and JSON errors all reach the catch
            // and return false with the settings untouched.
            var jwks = await http.GetFromJsonAsync<JwksResponse>(jwksUrl, JsonOpts, ct);
            if (jwks?.Keys == null || jwks.Keys.Count == 0) return false;

            var cfg = ConfigurationManager.Instance.Current.Auth;
            // With no key id configured, the predicate matches every key, so the first one wins;
            // an id that no key carries also falls back to the first key.
            var key = jwks.Keys.FirstOrDefault(k => string.IsNullOrEmpty(cfg.RsaKeyId) || k.Kid == cfg.RsaKeyId)
                      ?? jwks.Keys[0];
            if (key.Kty != "RSA" || string.IsNullOrEmpty(key.N) || string.IsNullOrEmpty(key.E)) return false;

            var pem = JwkToPem(key);
            if (string.IsNullOrEmpty(pem)) return false;

            // These settings change in memory before SaveAsync, so if saving throws they stay
            // changed for this run even though false is returned.
            cfg.RsaPublicKeyPem = pem;
            cfg.RsaKeyId        = key.Kid;
            cfg.UseRs256        = true;
            await ConfigurationManager.Instance.SaveAsync();
            Console.WriteLine($"[LicenseVerifier] RS256 公钥已更新 kid={key.Kid}");
            return true;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[LicenseVerifier] JWKS 获取失败: {ex.Message}");
            return false;
        }
    }

    // ── JWK → PEM 转换 ──
    private static string JwkToPem(JwkKey jwk)
    {
        try
        {
            // 用 .NET 内置处理，不依赖第三方库
            var rsa = RSA.Create();
            var p = new RSAParameters
            {
                Modulus  = Base64UrlDecode(jwk.N),
                Exponent = Base64UrlDecode(jwk.E),
            };
            rsa.ImportParameters(p);
            // Exports SubjectPublicKeyInfo PEM, the form that ImportFromPem reads back in
            // VerifyRs256.
            return rsa.ExportSubjectPublicKeyInfoPem();
        }
        catch { return string.Empty; }
    }

    private static byte[] Base64UrlDecode(string input)
    {
        // Maps the URL-safe alphabet back to standard Base64 and restores stripped padding. A
        // 6-character segment has remainder 2 and gets "==" to reach 8, while remainder 1 gets
        // nothing and makes FromBase64String throw.
        input = input.Replace('-', '+').Replace('_', '/');
        switch (input.Length % 4)
        {
            case 2: input += "=="; break;
            case 3: input += "=";  break;
        }
        return Convert.FromBase64String(input);
    }

    private static string? DecodeBase64Url(string input)
    {
        try
        {
            // Decoding and UTF-8 errors become null, so Verify reports DECODE_ERROR instead of a
            // parse error.
            return Encoding.UTF8.GetString(Base64UrlDecode(input)!);
        }
        catch { return null; }
    }

    private static string? GetString(JsonElement el, string prop) =>
        el.TryGetProperty(prop, out var v) ? v.GetString() : null;

    /// <summary>
    /// Failures that have no known claims get null claim fields and the algorithm label UNKNOWN.
    /// </summary>
    private static LicenseVerifyResult Fail(
        string error,
        string? sub = null, string? edition = null, string? cid = null, string? dfp = null,
        bool isExpired = false, DateTime? expiresAt = null, string alg = "UNKNOWN") =>
        new(false, error, sub, edition, cid, dfp, isExpired, expiresAt, alg);

    /// <summary>
    /// Used only for the JWKS download; case-insensitive matching also accepts member names such as
    /// "Keys".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() {
        PropertyNameCaseInsensitive = true,
    };
}
