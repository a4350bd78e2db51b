/*
 * Manages one external ClawX process through a single lazily created shared instance: it finds the
 * executable, starts it with arguments from launch options, brings its window forward, closes it
 * and restarts it. The tracked Process lives in _process and is read and written under _lock.
 * Launch stores it, and the Exited handler clears it only while the sender is still the stored
 * process. Status goes to AppState.Instance.ClawXStatus: NotInstalled, Starting or Error from
 * launch, and NotRunning on exit. Restart is close, a 500 ms pause, then launch.
 */
using System.Diagnostics;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;
using Microsoft.Win32;

namespace BRINOTRO.TrayTool.Bridge.ClawX;

/// <summary>
/// ClawX 进程生命周期管理器（单例）。
/// 负责启动、关闭、重启 ClawX.exe 外部进程。
/// </summary>
public sealed class ClawXProcessManager
{
    /// <summary>
    /// Lazy&lt;T&gt; with a factory defaults to thread-safe creation, so the private constructor
    /// runs once.
    /// </summary>
    private static readonly Lazy<ClawXProcessManager> _lazy = new(() => new ClawXProcessManager());
    public static ClawXProcessManager Instance => _lazy.Value;

    /// <summary>
    /// Guards _process; the HasExited and Id reads below also run inside it.
    /// </summary>
    private readonly object _lock = new();
    private Process? _process;
    private CancellationTokenSource? _startCts;

    private ClawXProcessManager() { }

    /// <summary>
    /// ClawX 是否正在运行
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (_lock)
            {
                // Any exception from HasExited is reported as not running.
                try { return _process is not null && !_process.HasExited; }
                catch { return false; }
            }
        }
    }

    /// <summary>
    /// 当前进程 ID（null 表示未运行）
    /// </summary>
    public int? ProcessId
    {
        get
        {
            lock (_lock)
            {
                // Null means no live process, including when reading HasExited or Id throws.
                try { return (_process is not null && !_process.HasExited) ? _process.Id : null; }
                catch { return null; }
            }
        }
    }

    /// <summary>
    /// ClawX 退出事件
    /// </summary>
    public event EventHandler<ClawXExitedArgs>? OnExited;

    /// <summary>
    /// 自动探测 ClawX.exe 路径
    /// </summary>
    public async Task<string?> DetectExePathAsync(string? userConfiguredPath = null)
    {
        // 1. 如果用户显式配置了路径且文件存在，优先使用
        if (!string.IsNullOrWhiteSpace(userConfiguredPath) && File.Exists(userConfiguredPath))
            return userConfiguredPath;

        // 2. 尝试从注册表探测（HKCU\Software\ClawX）
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\ClawX");
            // Only a non-empty string InstallLocation value is used, and ClawX.exe must exist in
            // that folder; otherwise the search falls through to the fixed paths.
            if (key?.GetValue("InstallLocation") is string installLoc && !string.IsNullOrEmpty(installLoc))
            {
                var exePath = Path.Combine(installLoc, "ClawX.exe");
                if (File.Exists(exePath)) return exePath;
            }
        }
        catch (Exception ex)
        {
            Logger.Debug($"[ClawXProcessManager] 注册表探测失败: {ex.Message}", nameof(DetectExePathAsync));
        }

        // 3. 常见路径硬编码探测
        foreach (var path in _candidatePaths)
        {
            // Candidates are checked in array order and the first existing file wins, so
            // LocalApplicationData\Programs beats the other two when several exist.
            if (File.Exists(path)) return path;
        }

        // Null when no source yields an existing file; the task is already completed.
        return await Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Built once when the type initialises, from the current user's folders.
    /// </summary>
    private static readonly string[] _candidatePaths = new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ClawX", "ClawX.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClawX", "ClawX.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClawX", "ClawX.exe"),
    };

    /// <summary>
    /// 启动 ClawX 进程
    /// </summary>
    /// <param name="options">启动参数</param>
    /// <param name="ct">取消令牌（目前未使用，保留接口）</param>
    /// <returns>是否成功启动</returns>
    public async Task<bool> LaunchAsync(ClawXLaunchOptions options, CancellationToken ct = default)
    {
        // An already running process is reused: the window is brought forward and true is
        // returned, whatever the options say.
        if (IsRunning)
        {
            Logger.Info($"[ClawXProcessManager] ClawX 已在运行，前置窗口", nameof(LaunchAsync));
            await BringToFrontAsync();
            return true;
        }

        if (!File.Exists(options.ExePath))
        {
            Logger.Error($"[ClawXProcessManager] 可执行文件不存在: {options.ExePath}", nameof(LaunchAsync));
            AppState.Instance.ClawXStatus = ClawXStatus.NotInstalled;
            return false;
        }

        try
        {
            // Arguments go through ArgumentList so each is escaped by the runtime; the quoted join
            // below is only for the log line, with the token value masked.
            var argList = options.ToArguments().ToList();
            // Example: for the list --token, abc, --path, C:\My Dir the log reads --token ***
            // --path "C:\My Dir".
            var args = string.Join(" ", argList.Select((a, i) => i > 0 && argList[i - 1] == "--token" ? "***" : QuoteArg(a)));
            Logger.Info($"[ClawXProcessManager] 启动 ClawX: {options.ExePath} {args}", nameof(LaunchAsync));

            // A successful start leaves the status at Starting; this method sets no later value.
            AppState.Instance.ClawXStatus = ClawXStatus.Starting;

            // An empty working directory results when GetDirectoryName returns null, and the
            // process then starts in the current directory.
            var psi = new ProcessStartInfo(options.ExePath)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(options.ExePath) ?? string.Empty,
                RedirectStandardOutput = false,
                RedirectStandardError = false
            };
            foreach (var arg in argList)
                psi.ArgumentList.Add(arg);

            Process? proc;
            // Start and store happen under the lock, so IsRunning and the exit handler never see a
            // started process before it is stored.
            lock (_lock)
            {
                proc = Process.Start(psi);
                if (proc is null)
                {
                    Logger.Error($"[ClawXProcessManager] Process.Start 返回 null", nameof(LaunchAsync));
                    AppState.Instance.ClawXStatus = ClawXStatus.Error;
                    return false;
                }
                _process = proc;
            }

            // 监听进程退出
            proc.EnableRaisingEvents = true;
            // _process already points at proc here, so the sender check in OnProcessExited matches
            // this process.
            proc.Exited += OnProcessExited;

            Logger.Info($"[ClawXProcessManager] ClawX 已启动 PID={proc.Id}", nameof(LaunchAsync));
            return true;
        }
        catch (Exception ex)
        {
            // Any failure while starting sets Error and reports false instead of throwing.
            Logger.Error($"[ClawXProcessManager] 启动失败: {ex.Message}", nameof(LaunchAsync));
            AppState.Instance.ClawXStatus = ClawXStatus.Error;
            return false;
        }
    }

    /// <summary>
    /// 前置 ClawX 窗口
    /// </summary>
    public async Task<bool> BringToFrontAsync()
    {
        Process? proc;
        // The process is copied under the lock and used outside it, so the polling below never
        // holds the lock.
        lock (_lock) { proc = _process; }
        if (proc is null || proc.HasExited) return false;

        try
        {
            // 等待窗口可见（首次启动可能有白屏预热延迟）
            var hwnd = proc.MainWindowHandle;
            if (hwnd == IntPtr.Zero)
            {
                // 等待最多 5 秒
                var deadline = DateTime.UtcNow.AddSeconds(5);
                // Polls every 200 ms for up to 5 s, about 25 tries; Refresh drops cached process
                // data so MainWindowHandle is read again.
                while (hwnd == IntPtr.Zero && DateTime.UtcNow < deadline)
                {
                    await Task.Delay(200);
                    proc.Refresh();
                    hwnd = proc.MainWindowHandle;
                }
            }

            // No window after the wait returns false without logging.
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }

            // 使用 Win32 API 前置
            if (IsIconic(hwnd)) // 最小化时先还原
                ShowWindow(hwnd, SW_RESTORE);
            // The result of SetForegroundWindow is not checked; true only means a window was found
            // and the calls were made.
            SetForegroundWindow(hwnd);

            Logger.Debug($"[ClawXProcessManager] ClawX 窗口已前置", nameof(BringToFrontAsync));
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[ClawXProcessManager] 前置窗口失败: {ex.Message}", nameof(BringToFrontAsync));
            return false;
        }
    }

    /// <summary>
    /// Win32 ShowWindow command that restores a minimized window.
    /// </summary>
    private const int SW_RESTORE = 9;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// 关闭 ClawX 进程（优雅关闭 → 超时则强制 kill）
    /// </summary>
    /// <param name="gracePeriod">优雅关闭超时时间（默认 3 秒）</param>
    public async Task CloseAsync(TimeSpan? gracePeriod = null)
    {
        // Null grace period means 3 seconds.
        var timeout = gracePeriod ?? TimeSpan.FromSeconds(3);
        Process? proc;
        lock (_lock) { proc = _process; }

        if (proc is null || proc.HasExited)
        {
            Logger.Debug($"[ClawXProcessManager] ClawX 未运行，无需关闭", nameof(CloseAsync));
            return;
        }

        Logger.Info($"[ClawXProcessManager] 优雅关闭 ClawX PID={proc.Id}，超时={timeout.TotalSeconds}s", nameof(CloseAsync));

        // This source cancels after the timeout, which makes WaitForExitAsync throw
        // OperationCanceledException and leads to the kill.
        var cts = new CancellationTokenSource(timeout);
        try
        {
            // 尝试优雅关闭（CloseMainWindow 后等待进程退出）
            try { proc.CloseMainWindow(); }
            catch (InvalidOperationException) { }
            // With a 3 s timeout, a process that ignores CloseMainWindow is killed after 3 s.
            await proc.WaitForExitAsync(cts.Token);
            Logger.Info($"[ClawXProcessManager] ClawX 已优雅退出", nameof(CloseAsync));
        }
        catch (OperationCanceledException)
        {
            Logger.Warning($"[ClawXProcessManager] 优雅退出超时，强制 Kill", nameof(CloseAsync));
            try
            {
                // Kills the child processes too; the method does not wait afterwards, and _process
                // is cleared later by the exit handler.
                proc.Kill(entireProcessTree: true);
            }
            catch (Exception kex)
            {
                Logger.Error($"[ClawXProcessManager] Kill 失败: {kex.Message}", nameof(CloseAsync));
            }
        }
        finally
        {
            // The source is disposed on every path, whether the exit was graceful, forced or
            // failed.
            cts.Dispose();
        }
    }

    /// <summary>
    /// 重启 ClawX（配置改动后）
    /// </summary>
    public async Task<bool> RestartAsync(ClawXLaunchOptions options, CancellationToken ct = default)
    {
        Logger.Info($"[ClawXProcessManager] 重启 ClawX...", nameof(RestartAsync));
        // CloseAsync catches timeouts itself, so restart continues to launch even when the kill
        // failed.
        await CloseAsync(TimeSpan.FromSeconds(3));
        // Cancelling ct here throws out of RestartAsync before any launch.
        await Task.Delay(500, ct); // 给进程一点退出缓冲时间
        return await LaunchAsync(options, ct);
    }

    /// <summary>
    /// 进程退出回调
    /// </summary>
    private void OnProcessExited(object? sender, EventArgs e)
    {
        int exitCode;
        lock (_lock)
        {
            // An exit from a process that is no longer tracked (replaced by a relaunch) is ignored.
            if (!ReferenceEquals(sender, _process)) return;
            // ExitCode is read under the lock while the process is still tracked.
            exitCode = _process?.ExitCode ?? -1;
            // Clearing it makes IsRunning false and lets the next launch start a new process.
            _process = null;
        }

        Logger.Info($"[ClawXProcessManager] ClawX 进程退出，exitCode={exitCode}", nameof(OnProcessExited));
        // Status and event are raised after the lock is released, so handlers that read IsRunning
        // already see false.
        AppState.Instance.ClawXStatus = ClawXStatus.NotRunning;
        OnExited?.Invoke(this, new ClawXExitedArgs { ExitCode = exitCode });
    }

    /// <summary>
    /// Only spaces trigger quoting, and the result is used only for the log line; for example,
    /// C:\My Dir becomes "C:\My Dir".
    /// </summary>
    private static string QuoteArg(string arg)
    {
        // 含空格的参数用双引号包裹（用于日志显示）
        if (arg.Contains(' '))
            return $"\"{arg}\"";
        return arg;
    }
}

/// <summary>
/// ClawX 进程退出事件参数
/// </summary>
public sealed class ClawXExitedArgs : EventArgs
{
    /// <summary>
    /// -1 when the handler could not read a code from the tracked process.
    /// </summary>
    public int ExitCode { get; init; }
}
