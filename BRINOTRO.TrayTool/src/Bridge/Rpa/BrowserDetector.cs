/*
 * Finds running browsers whose remote-debugging endpoint answers and describes each as a
 * BrowserSession. It walks the process list and keeps only names found in ProcessMap. For each
 * match it probes an HTTP endpoint on the configured port, chosen by browser type. The result list
 * is cached for five seconds behind a lock, so overlapping callers share one scan. The shared
 * HttpClient and the lock are released by Dispose.
 */
using System.Diagnostics;
using System.Net.Http;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

public sealed class BrowserDetector : IDisposable
{
    /// <summary>
    /// Keys are process names without ".exe", matched case-insensitively. Brave and Vivaldi are
    /// both treated as Chromium.
    /// </summary>
    private static readonly Dictionary<string, (BrowserType Type, int CdpPort)> ProcessMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["chrome"]   = (BrowserType.Chrome,   9222),
            ["msedge"]   = (BrowserType.Edge,     9222),
            ["chromium"] = (BrowserType.Chromium, 9222),
            ["brave"]    = (BrowserType.Chromium, 9222),
            ["vivaldi"]  = (BrowserType.Chromium, 9222),
            ["firefox"]  = (BrowserType.Firefox,  6000),
        };

    private readonly int _cdpPort;
    private readonly int _ffPort;
    private readonly string _host;
    private bool _disposed;

    // 加固：枚举结果缓存 5s TTL
    private readonly TimeSpan _cacheTtl = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Always holds a read-only list, empty before the first scan. While the expiry has not passed,
    /// every caller receives this same instance.
    /// </summary>
    private IReadOnlyList<BrowserSession> _cachedSessions = Array.Empty<BrowserSession>();
    /// <summary>
    /// MinValue guarantees that the first call, and any call after InvalidateCache, performs a
    /// fresh scan.
    /// </summary>
    private DateTime _cacheExpiry = DateTime.MinValue;
    private readonly SemaphoreSlim _cacheLock = new(1, 1);

    // 复用 HttpClient 避免 Socket 耗尽 (每次 using new HttpClient 会建立新 Socket,
    // TIME_WAIT 堆积可能耗尽本地端口)
    private readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(1),
    };

    public BrowserDetector(int cdpPort = 9222, int firefoxPort = 6000, string host = "localhost")
    {
        _cdpPort = cdpPort;
        _ffPort  = firefoxPort;
        _host    = host;
    }

    /// <summary>
    /// 扫描进程树，检测所有支持远程调试的浏览器。
    /// 使用 5s TTL 缓存，避免重复 Process.GetProcesses() 枚举开销。
    /// </summary>
    public async Task<IReadOnlyList<BrowserSession>> GetActiveBrowsersAsync(CancellationToken ct = default)
    {
        // Callers that arrive during a scan wait here and then hit the freshly filled cache
        // instead of scanning again.
        await _cacheLock.WaitAsync(ct);
        try
        {
            if (DateTime.UtcNow < _cacheExpiry)
            {
                return _cachedSessions;
            }

            var sessions = new List<BrowserSession>();
            foreach (var proc in Process.GetProcesses())
            {
                try
                {
                    // Errors from reading ProcessName or probing are caught below, so a process
                    // that exits mid-scan is skipped. Every process object is disposed whether or
                    // not it matched.
                    if (!ProcessMap.TryGetValue(proc.ProcessName, out var info)) continue;
                    // Only Firefox uses the Firefox port. Every other mapped browser probes the
                    // shared CDP port, so several matching processes all probe that same endpoint.
                    var port = info.Type == BrowserType.Firefox ? _ffPort : _cdpPort;
                    var session = await ProbeBrowserAsync(info.Type, port, _host, ct);
                    if (session != null)
                        sessions.Add(session);
                }
                catch { /* 进程已退出等 TOCTOU */ }
                finally { proc.Dispose(); }
            }

            // Sorts by the underlying value of BrowserType. GetPreferredBrowserAsync simply takes
            // the first entry.
            sessions.Sort((a, b) => a.BrowserType.CompareTo(b.BrowserType));

            _cachedSessions = sessions.AsReadOnly();
            _cacheExpiry = DateTime.UtcNow.Add(_cacheTtl);

            RpaLogger.Debug(RpaLogTag.Cdp, $"BrowserDetector 扫描完成: {sessions.Count} 个活跃浏览器");
            return _cachedSessions;
        }
        finally
        {
            _cacheLock.Release();
        }
    }

    /// <summary>获取首选浏览器（已按优先级排序的第一个）。</summary>
    public async Task<BrowserSession?> GetPreferredBrowserAsync(CancellationToken ct = default)
    {
        var browsers = await GetActiveBrowsersAsync(ct);
        return browsers.Count > 0 ? browsers[0] : null;
    }

    /// <summary>手动清除缓存（测试或强制刷新场景）。</summary>
    public void InvalidateCache()
    {
        // Only moves the expiry back; the list is left in place. It takes no lock, so a scan
        // already running still stores its own result afterwards.
        _cacheExpiry = DateTime.MinValue;
    }

    /// <summary>
    /// Returns null on any failure, such as no listener, a timeout or invalid JSON, so that browser
    /// is left out of the scan.
    /// </summary>
    private async Task<BrowserSession?> ProbeBrowserAsync(BrowserType type, int port, string host, CancellationToken ct)
    {
        try
        {
            var url = $"http://{host}:{port}/json/version";
            var json = await _http.GetStringAsync(url, ct);

            using var doc = System.Text.Json.JsonDocument.Parse(json);
            string? activeUrl = null;
            if (doc.RootElement.TryGetProperty("url", out var urlProp))
                activeUrl = urlProp.GetString();

            // When /json/version gives no "url", this falls back to the /json target list and uses
            // the first entry whose type is "page". If there is no such tab, activeUrl stays null.
            if (activeUrl == null)
            {
                var tabsUrl = $"http://{host}:{port}/json";
                using var tabsDoc = System.Text.Json.JsonDocument.Parse(await _http.GetStringAsync(tabsUrl, ct));
                if (tabsDoc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var tab in tabsDoc.RootElement.EnumerateArray())
                    {
                        if (tab.TryGetProperty("type", out var t) && t.GetString() == "page"
                            && tab.TryGetProperty("url", out var u))
                        {
                            activeUrl = u.GetString();
                            break;
                        }
                    }
                }
            }

            return new BrowserSession(type, port, host, Process.GetCurrentProcess().Id, activeUrl);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Safe to call more than once; only the first call disposes the HttpClient and the lock.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _http.Dispose();
        _cacheLock.Dispose();
    }
}
