using System.Diagnostics;
using System.Runtime.InteropServices;
using BRINOTRO.TrayTool.Bridge.Rpa;

namespace BRINOTRO.TrayTool.Bridge.Chat;

/// <summary>
/// Watches the foreground window (Windows, user32) and, when it belongs to an enabled chat platform,
/// reads its conversation through that platform's detector; the last valid session is CurrentSession.
/// </summary>
public sealed class ChatWindowDetector
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(1500);
    private readonly IReadOnlyList<IChatPlatformDetector> _detectors;
    private SupportedPlatforms _platforms = SupportedPlatforms.WeChat | SupportedPlatforms.QQ | SupportedPlatforms.OfficeDoc;
    private int _maxMessages;
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public ChatWindowDetector(IEnumerable<IChatPlatformDetector> detectors, int maxMessages = 20)
    {
        _detectors = detectors.ToList();
        _maxMessages = maxMessages;
    }

    public ChatSession? CurrentSession { get; private set; }

    public void Configure(SupportedPlatforms platforms, int maxMessages)
    {
        _platforms = platforms;
        _maxMessages = maxMessages > 0 ? maxMessages : 20;
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        if (_loop != null) return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;
        _loop = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try { await PollAsync(token); }
                catch (Exception ex) when (ex is not OperationCanceledException) { RpaLogger.Error(RpaLogTag.Chat, "ChatWindowDetector 轮询异常", ex); }
                try { await Task.Delay(PollInterval, token); } catch (OperationCanceledException) { }
            }
        }, token);
        RpaLogger.Info(RpaLogTag.Chat, $"ChatWindowDetector 已启动: platforms={_platforms}");
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        var loop = _loop;
        if (loop == null) return;
        _cts?.Cancel();
        try { await loop; } catch (OperationCanceledException) { }
        _cts?.Dispose();
        _cts = null;
        _loop = null;
    }

    private async Task PollAsync(CancellationToken ct)
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return;
        GetWindowThreadProcessId(hwnd, out var pid);
        string process;
        try { process = Process.GetProcessById((int)pid).ProcessName; }
        catch (ArgumentException) { return; }

        var detector = _detectors.FirstOrDefault(d => (_platforms & d.Platform) != 0 && d.CanHandle(process));
        if (detector == null) return;
        var session = await detector.DetectAsync(hwnd, process, _maxMessages, ct);
        if (session is { IsValid: true }) CurrentSession = session;
    }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
}
