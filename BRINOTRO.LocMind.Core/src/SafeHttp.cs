/*
 * Builds HTTP clients and checks download targets before use. CreateClient sets up decompression,
 * redirects, an optional proxy and the caller's timeout. IsAllowedDownloadUrl accepts only
 * absolute HTTPS URLs, and only when IsHostAllowed matches the host against a fixed list, the
 * configured Hugging Face endpoint or a loopback name. IsValidRepoId and NormalizeEndpoint
 * separately check user-supplied repository ids and endpoint strings.
 */
using System;
using System.Net;
using System.Net.Http;

namespace BRINOTRO.LocMind.Core;

public static class SafeHttp
{
    public static HttpClient CreateClient(string? proxy, TimeSpan timeout)
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10
        };
        // A proxy string that is blank or not an absolute URI is silently ignored, and
        // handler.Proxy stays unset.
        if (!string.IsNullOrWhiteSpace(proxy) && Uri.TryCreate(proxy.Trim(), UriKind.Absolute, out var proxyUri))
        {
            handler.Proxy = new WebProxy(proxyUri) { BypassProxyOnLocal = true };
        }
        return new HttpClient(handler) { Timeout = timeout };
    }

    private static readonly string[] FixedAllowedHosts =
    [
        "huggingface.co", "hf.co", "hf-mirror.com", "www.hf-mirror.com", "xethub.hf.co",
        "github.com", "www.github.com", "githubusercontent.com", "objects.githubusercontent.com",
        "release-assets.githubusercontent.com",
        "ghfast.top", "gh-proxy.com", "ghproxy.net", "hub.gitmirror.com"
    ];

    public static bool IsAllowedDownloadUrl(string url, string hfEndpoint, out string error)
    {
        error = string.Empty;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            error = "下载地址无效";
            return false;
        }
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            error = "仅允许 HTTPS 下载";
            return false;
        }
        if (IsHostAllowed(uri.Host, hfEndpoint)) return true;
        error = $"不在下载白名单中的主机：{uri.Host}";
        return false;
    }

    private static bool IsHostAllowed(string host, string hfEndpoint)
    {
        // Lowercasing first lets the exact == comparisons below ignore case, matching the
        // OrdinalIgnoreCase suffix check.
        host = host.ToLowerInvariant();
        foreach (var allowed in FixedAllowedHosts)
        {
            // The suffix check includes a leading dot, so 'cdn.github.com' passes through
            // 'github.com' while 'notgithub.com' does not.
            if (host == allowed || host.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase)) return true;
        }
        // The endpoint's host must match exactly, with no subdomain matching, and an endpoint that
        // does not parse adds nothing.
        if (Uri.TryCreate(hfEndpoint, UriKind.Absolute, out var hf) && host.Equals(hf.Host, StringComparison.OrdinalIgnoreCase)) return true;
        if (host == "localhost" || host == "127.0.0.1" || host == "::1") return true;
        return false;
    }

    public static bool IsValidRepoId(string? repo)
    {
        // A repo id must be exactly one 'owner/name' pair, at most 160 characters in total, with
        // each part 1 to 96 characters; 'a/b/c' splits into three parts and fails.
        if (string.IsNullOrWhiteSpace(repo) || repo.Length > 160) return false;
        var parts = repo.Split('/');
        if (parts.Length != 2) return false;
        foreach (var part in parts)
        {
            if (part.Length > 96 || part.Length == 0) return false;
            // The first character may be a letter, digit, '_' or '-' but not '.', while later
            // characters may also be '.'.
            if (!char.IsLetterOrDigit(part[0]) && part[0] != '_' && part[0] != '-') return false;
            foreach (var ch in part)
            {
                if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '.' && ch != '_') return false;
            }
        }
        return true;
    }

    public static string NormalizeEndpoint(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint)) return "https://huggingface.co";
        var v = endpoint.Trim().TrimEnd('/');
        if (!Uri.TryCreate(v, UriKind.Absolute, out var uri) || uri.Scheme != "https") return "https://huggingface.co";
        return v;
    }
}
