using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using BRINOTRO.TrayTool.Bridge.Rpa.McpFox;

namespace BRINOTRO.TrayTool.Bridge.Vision;

/// <summary>What is on screen: the foreground window and, when McpFOX is available, the page it shows.</summary>
public sealed record ScreenState(DateTime CapturedAt, string WindowTitle, string ProcessName, string? PageUrl = null);

/// <summary>
/// Watches the foreground window (Windows, user32) while a dynamic RPA task runs; the state is
/// refreshed every cacheMs and read through CurrentState.
/// </summary>
public sealed class ScreenStateObserver
{
    private readonly int _cacheMs;
    private readonly McpFoxBridgeClient? _fox;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    /// <summary>
    /// The MinValue timestamp makes the first CurrentState read always refresh.
    /// </summary>
    private ScreenState _state = new(DateTime.MinValue, string.Empty, string.Empty);

    public ScreenStateObserver(int cacheMs = 2000, McpFoxBridgeClient? foxClient = null)
    {
        // Floors the interval at 100 ms, so a zero or negative cacheMs cannot turn the loop into a
        // busy poll.
        _cacheMs = Math.Max(100, cacheMs);
        _fox = foxClient;
    }

    /// <summary>The last observed state; read fresh when it is older than cacheMs.</summary>
    public ScreenState CurrentState
    {
        get
        {
            // An on-demand refresh reads only the window and reuses the last page URL, because
            // only the background loop queries McpFox.
            if ((DateTime.UtcNow - _state.CapturedAt).TotalMilliseconds > _cacheMs)
                _state = ReadForeground(_state.PageUrl);
            return _state;
        }
    }

    public Task StartObserving(CancellationToken ct = default)
    {
        // A second call while running does nothing. The returned task completes at once and the
        // loop keeps running in the background.
        if (_loop != null) return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;
        _loop = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                string? url = null;
                if (_fox?.IsAvailable == true)
                    try { url = (await _fox.ExtractCurrentPageAsync(ct: token))?.Url; } catch (Exception) when (!token.IsCancellationRequested) { }
                _state = ReadForeground(url);
                // A cancelled wait is swallowed, so the loop leaves through its while condition.
                try { await Task.Delay(_cacheMs, token); } catch (OperationCanceledException) { }
            }
        }, token);
        return Task.CompletedTask;
    }

    public async Task StopObserving()
    {
        var loop = _loop;
        if (loop == null) return;
        _cts?.Cancel();
        try { await loop; } catch (OperationCanceledException) { }
        _cts?.Dispose();
        _cts = null;
        // Clearing both fields lets StartObserving start a fresh loop later.
        _loop = null;
    }

    private static ScreenState ReadForeground(string? pageUrl)
    {
        var hwnd = GetForegroundWindow();
        // At most 255 title characters plus the terminator fit, so longer titles are cut.
        var sb = new StringBuilder(256);
        var len = GetWindowText(hwnd, sb, sb.Capacity);
        GetWindowThreadProcessId(hwnd, out var pid);
        string process;
        try { process = pid == 0 ? string.Empty : Process.GetProcessById((int)pid).ProcessName; }
        catch (ArgumentException) { process = string.Empty; }
        return new ScreenState(DateTime.UtcNow, len > 0 ? sb.ToString(0, len) : string.Empty, process, pageUrl);
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder s, int max);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
}
