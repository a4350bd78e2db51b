/*
 * Browser automation contracts: browser kinds, a protocol interface, element states, log tags and
 * the RPA manager states. An IBrowserProtocol is connected to a port and host, and most page calls
 * then take an optional targetId that defaults to null.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

public enum BrowserType
{
    Unknown = 0,
    Chrome = 1,
    Edge = 2,
    Chromium = 3,
    /// <summary>
    /// Firefox jumps to 10, leaving 4 to 9 unused, so the values are not contiguous.
    /// </summary>
    Firefox = 10,
}

public interface IBrowserProtocol : IAsyncDisposable
{
    BrowserType BrowserType { get; }

    bool IsConnected { get; }

    int DebugPort { get; }

    /// <summary>
    /// host defaults to "localhost", and the bool reports whether the connection was made.
    /// </summary>
    Task<bool> ConnectAsync(int port, string host = "localhost", CancellationToken ct = default);

    Task DisconnectAsync();

    Task<string> GetActiveTargetIdAsync(CancellationToken ct = default);

    Task<string> GetPageHtmlAsync(string targetId = null, CancellationToken ct = default);

    /// <summary>
    /// The result is a nullable JsonElement, so callers must handle null.
    /// </summary>
    Task<JsonElement?> EvaluateAsync(string expression, string targetId = null, CancellationToken ct = default);

    Task<bool> NavigateAsync(string url, string targetId = null, CancellationToken ct = default);

    Task<string> CaptureScreenshotBase64Async(string targetId = null, bool fullPage = false, CancellationToken ct = default);

    /// <summary>
    /// timeout defaults to null, which leaves the wait length to the implementation.
    /// </summary>
    Task<bool> WaitForSelectorAsync(string cssSelector, string targetId = null, TimeSpan? timeout = default, CancellationToken ct = default);

    Task<bool> PingAsync(CancellationToken ct = default);
}

public enum RpaElementState
{
    Visible = 0,
    Enabled = 1,
    Invisible = 2,
    Any = 3,
}

public enum RpaLogTag
{
    Action = 0,
    Fetch = 1,
    McpFox = 2,
    Fallback = 3,
    Cron = 4,
    FormMate = 5,
    Cdp = 6,
    Chat = 7,
    DynamicRpa = 8,
    Office = 9,
    Vision = 10,
    Rpa = 11,
}

public enum RpaManagerState
{
    NotInstalled = 0,
    Detected = 1,
    Initializing = 2,
    Ready = 3,
    NeedsInstall = 4,
    Starting = 5,
    Running = 6,
    Stopped = 7,
    Restarting = 8,
}
