/*
 * Starts a Chromium browser with remote debugging turned on, or confirms that one is already
 * answering, so that browser automation has a debug endpoint to attach to. EnsureDebugBrowserAsync
 * probes the port's /json/version endpoint first. If nothing answers, it takes a process-wide
 * lock, probes again, locates Chrome or Edge, and launches it with a dedicated profile directory.
 * It then polls the port until it answers or a fixed wait runs out. Every outcome, including
 * failure and cancellation, comes back as a BrowserDebugLaunchResult rather than an exception,
 * apart from a cancelled wait for the lock.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

public static class BrowserDebugLauncher
{
    /// <summary>
    /// Shared by every probe. The one-second timeout keeps each probe short, so one failed probe
    /// costs at most about a second.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(1),
    };

    /// <summary>
    /// Serialises launches across all callers, so concurrent requests cannot start several browsers
    /// on the same port.
    /// </summary>
    private static readonly SemaphoreSlim _launchLock = new(1, 1);

    /// <summary>
    /// With 500 ms between probes, the post-launch loop makes about 30 probe attempts. Each attempt
    /// can itself take up to the one-second HTTP timeout, so the loop ends at the 15-second
    /// deadline, not after a fixed count.
    /// </summary>
    private const int LaunchWaitTimeoutSec = 15;
    private const int ProbeIntervalMs = 500;

    /// <summary>
    /// A profile directory used only for the debug instance, which keeps it apart from any browser
    /// already running on the user's default profile.
    /// </summary>
    public static string DebugProfileDir =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BRINOTRO",
            "TrayTool",
            "BrowserDebugProfile");

    /// <summary>
    /// Returns true only when the endpoint returns a non-empty body. Connection refusal, timeout,
    /// HTTP errors and cancellation are all swallowed and reported as false, so callers cannot tell
    /// these cases apart.
    /// </summary>
    public static async Task<bool> ProbeAsync(int port, string host = "127.0.0.1", CancellationToken ct = default)
    {
        try
        {
            var content = await _http.GetStringAsync($"http://{host}:{port}/json/version", ct);
            return !string.IsNullOrEmpty(content);
        }
        catch
        {
            return false;
        }
    }

    public static async Task<BrowserDebugLaunchResult> EnsureDebugBrowserAsync(
        int port,
        string host = "127.0.0.1",
        string? startUrl = null,
        CancellationToken ct = default)
    {
        // This fast path skips the lock. Launched is still reported true here even though nothing
        // was started.
        if (await ProbeAsync(port, host, ct))
        {
            return new BrowserDebugLaunchResult(
                ProbeOk: true,
                Launched: true,
                BrowserPath: null,
                StatusLine: $"调试端口 {host}:{port} 已可达，无需拉起");
        }

        // The wait sits outside the try block, so a cancelled wait throws to the caller, and the
        // finally block never releases a semaphore that was not acquired.
        await _launchLock.WaitAsync(ct);
        try
        {
            // This second probe catches the case where another caller launched the browser while
            // this one waited for the lock.
            if (await ProbeAsync(port, host, ct))
            {
                return new BrowserDebugLaunchResult(
                    ProbeOk: true,
                    Launched: true,
                    BrowserPath: null,
                    StatusLine: $"调试端口 {host}:{port} 已可达（并发拉起完成）");
            }

            var browserPath = LocateBrowser();
            if (browserPath is null)
            {
                RpaLogger.Warn(RpaLogTag.Cdp, "BrowserDebugLauncher：未找到 Chrome/Edge 可执行文件");
                return new BrowserDebugLaunchResult(
                    ProbeOk: false,
                    Launched: false,
                    BrowserPath: null,
                    StatusLine: "未找到 Chrome 或 Edge 浏览器，请安装其中之一后重试");
            }

            try
            {
                // The profile directory must exist before the browser is pointed at it with
                // --user-data-dir.
                Directory.CreateDirectory(DebugProfileDir);
                var args =
                    $"--remote-debugging-port={port} " +
                    $"--user-data-dir=\"{DebugProfileDir}\" " +
                    $"--no-first-run --no-default-browser-check";

                if (!string.IsNullOrWhiteSpace(startUrl)
                    && Uri.TryCreate(startUrl, UriKind.Absolute, out var parsedUrl)
                    && (parsedUrl.Scheme == Uri.UriSchemeHttp || parsedUrl.Scheme == Uri.UriSchemeHttps))
                {
                    args += " \"" + parsedUrl.AbsoluteUri + "\"";
                }

                var psi = new ProcessStartInfo
                {
                    FileName = browserPath,
                    Arguments = args,
                    UseShellExecute = false,
                };
                // Process.Start does not wait for the browser to open its debug port, which is why
                // the polling loop below is needed.
                Process.Start(psi);
                RpaLogger.Info(RpaLogTag.Cdp, $"BrowserDebugLauncher：已拉起 {Path.GetFileName(browserPath)} port={port}");
            }
            catch (Exception ex)
            {
                RpaLogger.Warn(RpaLogTag.Cdp, $"BrowserDebugLauncher 拉起失败: {ex.Message}");
                return new BrowserDebugLaunchResult(
                    ProbeOk: false,
                    Launched: false,
                    BrowserPath: browserPath,
                    StatusLine: $"浏览器启动失败：{ex.Message}");
            }

            // The loop checks both the deadline and the token. A cancellation raised inside
            // Task.Delay surfaces as OperationCanceledException and is turned into the "cancelled"
            // result below.
            var deadline = DateTime.UtcNow.AddSeconds(LaunchWaitTimeoutSec);
            while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                if (await ProbeAsync(port, host, ct))
                {
                    return new BrowserDebugLaunchResult(
                        ProbeOk: true,
                        Launched: true,
                        BrowserPath: browserPath,
                        StatusLine: $"调试浏览器已就绪（{Path.GetFileNameWithoutExtension(browserPath)} · {host}:{port}）");
                }
                await Task.Delay(ProbeIntervalMs, ct);
            }

            // Reached when the deadline passes or cancellation is noticed at the loop condition. A
            // browser that was started is still reported with Launched false.
            return new BrowserDebugLaunchResult(
                ProbeOk: false,
                Launched: false,
                BrowserPath: browserPath,
                StatusLine: $"浏览器已启动但调试端口 {port} 在 {LaunchWaitTimeoutSec}s 内未就绪" +
                            "（可能存在同 profile 旧实例，请关闭所有调试浏览器窗口后重试）");
        }
        catch (OperationCanceledException)
        {
            return new BrowserDebugLaunchResult(
                ProbeOk: false,
                Launched: false,
                BrowserPath: null,
                StatusLine: "操作已取消");
        }
        finally
        {
            _launchLock.Release();
        }
    }

    /// <summary>
    /// Looks up the App Paths registration for Chrome, then Edge, and only after that checks fixed
    /// install folders. A registered Edge therefore wins over a Chrome found only in a folder.
    /// Returns null when no candidate file exists.
    /// </summary>
    private static string? LocateBrowser()
    {
        foreach (var exe in new[] { "chrome.exe", "msedge.exe" })
        {
            var fromRegistry = ReadAppPath(exe);
            if (fromRegistry != null && File.Exists(fromRegistry)) return fromRegistry;
        }

        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        var candidates = new[]
        {
            Path.Combine(pf,    "Google\\Chrome\\Application\\chrome.exe"),
            Path.Combine(pfx86, "Google\\Chrome\\Application\\chrome.exe"),
            Path.Combine(local, "Google\\Chrome\\Application\\chrome.exe"),
            Path.Combine(pf,    "Microsoft\\Edge\\Application\\msedge.exe"),
            Path.Combine(pfx86, "Microsoft\\Edge\\Application\\msedge.exe"),
        };
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Reads the default (unnamed) value of the HKLM App Paths key for the executable. A missing
    /// key, a non-string value or any registry exception all give null.
    /// </summary>
    private static string? ReadAppPath(string exeName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exeName);
            return key?.GetValue(null) as string;
        }
        catch { return null; }
    }
}

/// <summary>EnsureDebugBrowserAsync 的结果：端口是否可达、是否已拉起、所用浏览器路径与状态说明。</summary>
public sealed record BrowserDebugLaunchResult(bool ProbeOk, bool Launched, string? BrowserPath, string StatusLine)
{
    /// <summary>The status line as the plugin shows it in its toast.</summary>
    public string Message => StatusLine;
}
