using System.Drawing;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Web;

/// <summary>
/// Screenshots, HTML and URL of the browser page in front, over Chrome DevTools (the L2 executor on
/// the configured host and port). A page screenshot is cached for a few seconds; when CDP cannot be
/// reached the screenshot falls back to a GDI capture of the screen and the HTML and URL are empty.
/// </summary>
public sealed class WebPageCapture
{
    private static readonly Lazy<WebPageCapture> _lazy = new(() => new WebPageCapture());
    public static WebPageCapture Instance => _lazy.Value;

    private readonly RpaExecutorL2Cdp _cdp = new();
    private readonly SemaphoreSlim _lock = new(1, 1);
    private int _port = 9222;
    private string _host = "127.0.0.1";
    private TimeSpan _ttl = TimeSpan.FromSeconds(2);
    private bool _connected;
    private (string Base64, DateTime At)? _cache;

    private WebPageCapture() { }

    public void Configure(int cdpPort, string cdpHost, int cacheSeconds)
    {
        _port = cdpPort;
        _host = cdpHost;
        _ttl = TimeSpan.FromSeconds(Math.Max(0, cacheSeconds));
        _connected = false;
        InvalidateCache();
    }

    public void InvalidateCache() => _cache = null;

    /// <summary>PNG of the page as base64; the cached one while it is younger than the TTL.</summary>
    public async Task<string> CapturePageAsync(CancellationToken ct = default)
    {
        if (_cache is { } c && DateTime.UtcNow - c.At < _ttl) return c.Base64;
        string? b64 = null;
        if (await ConnectAsync(ct))
        {
            var shot = await _cdp.CaptureScreenAsync(null, ct);
            if (shot.Success) b64 = shot.Value;
        }
        if (string.IsNullOrEmpty(b64))
        {
            Logger.Debug($"[WebPageCapture] CDP {_host}:{_port} 不可用，降级 GDI 截图", "CapturePageAsync");
            var gdi = await new RpaExecutorL1Uia3().CaptureScreenAsync(null, ct);
            b64 = gdi.Success ? gdi.Value : null;
        }
        if (string.IsNullOrEmpty(b64)) return string.Empty;
        _cache = (b64, DateTime.UtcNow);
        return b64;
    }

    /// <summary>PNG (base64) of the element a CSS selector finds, or null when none is found.</summary>
    public async Task<string?> CaptureElementAsync(string cssSelector, CancellationToken ct = default)
    {
        if (!await ConnectAsync(ct)) return null;
        var css = cssSelector.Replace("\\", "\\\\").Replace("'", "\\'");
        var rect = await _cdp.EvalJsAsync(RpaSelector.ByCss(cssSelector),
            $"(function(){{ var el=document.querySelector('{css}'); if(!el) return ''; el.scrollIntoView({{block:'center'}}); var r=el.getBoundingClientRect(); return [r.left,r.top,r.width,r.height].map(Math.round).join(','); }})()", null, ct);
        var parts = rect.Success ? (rect.Value ?? string.Empty).Split(',') : Array.Empty<string>();
        if (parts.Length != 4) return null;
        var n = parts.Select(int.Parse).ToArray();
        if (n[2] <= 0 || n[3] <= 0) return null;
        var shot = await _cdp.CaptureScreenAsync(new Rectangle(n[0], n[1], n[2], n[3]), ct);
        return shot.Success ? shot.Value : null;
    }

    /// <summary>The page's outer HTML; empty when CDP is unavailable.</summary>
    public Task<string> GetPageHtmlAsync(CancellationToken ct = default)
        => EvalTextAsync("document.documentElement.outerHTML", ct);

    /// <summary>The page's URL; empty when CDP is unavailable.</summary>
    public Task<string> GetActiveTabUrlAsync(CancellationToken ct = default)
        => EvalTextAsync("location.href", ct);

    private async Task<string> EvalTextAsync(string expression, CancellationToken ct)
    {
        if (!await ConnectAsync(ct)) return string.Empty;
        // The text is no {ok} object, so the executor hands the raw value back.
        var r = await _cdp.EvalJsAsync(RpaSelector.ByCss("html"), expression, null, ct);
        return r.Success ? r.Value ?? string.Empty : string.Empty;
    }

    private async Task<bool> ConnectAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            if (!_connected) _connected = await _cdp.ConnectAsync(_port, _host, ct);
            return _connected;
        }
        finally { _lock.Release(); }
    }
}
