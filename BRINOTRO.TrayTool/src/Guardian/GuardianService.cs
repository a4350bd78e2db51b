/*
 * Keeps one Unity player process running. WatchProcess waits on the process handle, or polls by
 * PID, on a background task. When the process exits outside a shutdown, it collects Player.log if
 * the exit code is not zero, marks the shared AppState as Recovering and runs the restart loop.
 * The restart loop checks the config gates, waits a backoff delay and launches the exe set by
 * Configure. It then calls WatchProcess on the new PID, so the watch-and-restart cycle repeats.
 * The flags _isWatching and _isRestarting and one shared CancellationTokenSource coordinate these
 * tasks, and Stop and Configure cancel that source.
 */
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace BRINOTRO.TrayTool.Guardian;

/// <summary>
/// Singleton that watches one Unity PID at a time; Dispose stops the watch and releases the token
/// source.
/// </summary>
public sealed class GuardianService : IDisposable
{
    // ── 单例 ──────────────────────────────────────────────────
    private static readonly Lazy<GuardianService> _instance = new(() => new GuardianService());
    /// <summary>
    /// Lazy creates the single instance on first access, and the private constructor keeps any
    /// other instance from being made.
    /// </summary>
    public static GuardianService Instance => _instance.Value;

    // ── 事件 ──────────────────────────────────────────────────
    public event EventHandler<GuardianEventArgs>? GuardianEvent;

    /// <summary>
    /// Read again on every access, so changes to Enabled, MaxRestartAttempts or the other settings
    /// take effect at the next check without calling Configure.
    /// </summary>
    private Config.Guardian Cfg => ConfigurationManager.Instance.Current.Guardian;

    /// <summary>
    /// How long the restart loop waits after starting the new watch before it reports
    /// RestartSuccess and schedules the counter reset.
    /// </summary>
    private const int LaunchStabilizeMs = 2000;

    // ── 状态 ──────────────────────────────────────────────────
    private CancellationTokenSource? _cts;
    /// <summary>
    /// While this is set, a second WatchProcess call returns at once; it is cleared when the watch
    /// task ends, is cancelled or the service is stopped.
    /// </summary>
    private bool _isWatching;   // 监控重入防护
    private bool _isRestarting; // 防止 RunRestartLoopAsync 重入

    // ── Unity 进程路径（由 Configure 设置）─────────────
    private string _unityExePath = string.Empty;
    private string _unityWorkDir = string.Empty;
    private string _unityStartArgs = string.Empty;

    // ── 当前监控的 Unity 进程 PID ─────────────────────────────
    private int _watchedPid = -1;

    private GuardianService() { }

    // ── 配置路径 ──────────────────────────────────────────────

    /// <summary>设置 Unity 启动参数（必须在 WatchProcess 之前调用）</summary>
    public void Configure(string exePath, string workDir = "", string startArgs = "")
    {
        // Cancelling ends any running poll loop or restart delay before the paths change;
        // disposing and clearing the source makes the next WatchProcess create a new one.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts          = null;
        _isWatching   = false;
        _watchedPid   = -1;
        _isRestarting = false;

        _unityExePath   = exePath;
        // An empty workDir falls back to the exe's folder, so C:\Game\Player.exe gives C:\Game; a
        // path with no directory part leaves it empty.
        _unityWorkDir   = string.IsNullOrEmpty(workDir)
            ? Path.GetDirectoryName(exePath) ?? string.Empty
            : workDir;
        _unityStartArgs = startArgs;
        Logger.Info($"[Guardian] 守护已配置  path={exePath}", nameof(Configure));
    }

    /// <summary>停止对 Unity 进程的守护（不退出程序）</summary>
    public void Stop()
    {
        // Cancels the shared token but keeps the source, so a poll loop, restart backoff or
        // stabilise delay waiting on it returns; ManualRestartAsync installs a fresh source
        // afterwards.
        _cts?.Cancel();
        _isWatching   = false;
        _watchedPid   = -1;
        _isRestarting = false;
        Logger.Info("[Guardian] 守护已停止", nameof(Stop));
    }

    // ── 监控已有进程 ──────────────────────────────────────────

    /// <summary>
    /// 监控指定 PID 的 Unity 进程退出，退出后自动重启。
    /// 设计原则：Unity 进程存活检测是守护的唯一依据，不因 IPC 断链而判定 Unity 死亡。
    /// </summary>
    public void WatchProcess(int processId)
    {
        if (_isWatching)
        {
            Logger.Debug($"[Guardian] 已在监控 PID={_watchedPid}，忽略 PID={processId}", nameof(WatchProcess));
            return;
        }

        // The watch shares the service-wide token, so a later Stop or Configure also reaches this
        // watch and any restart loop it starts.
        if (_cts == null)
            _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _isWatching = true;
        _watchedPid = processId;

        // Published before the background task starts, so other components see the PID at once.
        AppState.Instance.UnityProcessId = processId;

        // 进程存活是守护主信号，不依赖 IPC 连通性。
        var state = AppState.Instance.RunState;
        // Only these three states move to Monitoring; any other state, such as Standby or
        // ShuttingDown, keeps its value.
        if (state == AppRunState.Connecting ||
            state == AppRunState.Attaching  ||
            state == AppRunState.Recovering)
        {
            AppState.Instance.RunState = AppRunState.Monitoring;
            Logger.Info($"[Guardian] 开始监控 PID={processId}，进入 Monitoring 状态（IPC 可选）", nameof(WatchProcess));
        }

        // The watch runs on the thread pool and WatchProcess returns at once; the task is
        // discarded, so the caller never observes its outcome.
        _ = Task.Run(async () =>
        {
            Logger.Info($"[Guardian] 开始监控进程 PID={processId}", nameof(WatchProcess));

            // SYNCHRONIZE lets the handle be waited on, and limited query rights let
            // GetExitCodeProcess read the exit code.
            const uint SYNCHRONIZE = 0x00100000u;
            const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000u;
            var hProc = Win32Api.OpenProcess(
                SYNCHRONIZE | PROCESS_QUERY_LIMITED_INFORMATION,
                false,
                processId);
            int? handleExitCode = null;

            if (hProc != IntPtr.Zero)
            {
                // The blocking infinite wait runs on its own pool thread so this task can await
                // it; WAIT_OBJECT_0 means the process has exited.
                uint waitResult = await Task.Run(() =>
                    Win32Api.WaitForSingleObject(hProc, Win32Api.INFINITE), ct)
                    .ConfigureAwait(false);

                // The exit code is read while the handle still holds the exited process.
                if (waitResult == Win32Api.WAIT_OBJECT_0 && Win32Api.GetExitCodeProcess(hProc, out int code))
                    handleExitCode = code;
                // The handle is closed right after the wait, before any of the early returns
                // below.
                Win32Api.CloseHandle(hProc);

                // Checked after the wait returns, so a stopped watch clears its state and neither
                // collects logs nor restarts.
                if (ct.IsCancellationRequested)
                {
                    Logger.Debug("[Guardian] 监控已取消（正常停止）", nameof(WatchProcess));
                    _isWatching = false;
                    _watchedPid = -1;
                    return;
                }

                // Any other wait result falls back to polling the PID until it exits.
                if (waitResult != Win32Api.WAIT_OBJECT_0)
                {
                    Logger.Warning($"[Guardian] WaitForSingleObject 异常返回 0x{waitResult:X}，切换轮询", nameof(WatchProcess));
                    await PollUntilExitAsync(processId, ct).ConfigureAwait(false);
                }
            }
            else
            {
                // OpenProcess fails for processes already gone or not accessible with these rights;
                // polling by PID then decides exit instead.
                int err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                Logger.Warning($"[Guardian] 句柄获取失败 PID={processId} err={err}，使用轮询监控", nameof(WatchProcess));
                await PollUntilExitAsync(processId, ct).ConfigureAwait(false);

                if (ct.IsCancellationRequested)
                {
                    _isWatching = false;
                    _watchedPid = -1;
                    return;
                }
            }

            // Cleared before the restart loop runs, so the WatchProcess call inside that loop is
            // not turned away by the watch guard.
            _isWatching = false;
            _watchedPid = -1;

            // 检查是否服务自身在退出
            if (ct.IsCancellationRequested ||
                AppState.Instance.RunState == AppRunState.ShuttingDown)
            {
                Logger.Info($"[Guardian] PID={processId} 退出，检测到退出信号（ct={ct.IsCancellationRequested} runState={AppState.Instance.RunState}），跳过重启", nameof(WatchProcess));
                return;
            }

            // Without the handle's code, the PID lookup returns -1 when the process object can no
            // longer be opened, so an unknown exit code is treated as a crash and always triggers
            // log collection.
            int exitCode = handleExitCode ?? TryGetExitCode(processId);
            // Only 0 counts as normal. A crash code or -1 leads to CollectPlayerLog and passes
            // normalExit=false, so RestartOnNormalExit is not consulted.
            bool normalExit = exitCode == 0;
            Logger.Warning($"[Guardian] 进程 PID={processId} 已退出，exitCode={exitCode}，normalExit={normalExit}", nameof(WatchProcess));

            // ── 崩溃诊断：在重置 UnityProcessId 之前用进程路径推算 Player.log 路径 ──
            if (!normalExit)
            {
                CollectPlayerLog(processId);
            }

            // Shared state is reset before restarting: no PID, no IPC, and the app is Recovering.
            AppState.Instance.UnityProcessId = -1;
            AppState.Instance.IpcConnected   = false;
            AppState.Instance.RunState       = AppRunState.Recovering;

            // Passing the same token lets Stop or Configure also end the restart loop started from
            // here.
            await RunRestartLoopAsync(ct, normalExit).ConfigureAwait(false);
        }, ct);
    }

    /// <summary>
    /// Checks every 2 s. It ends when the PID is unknown (GetProcessById throws ArgumentException),
    /// when HasExited is true, or when the token is cancelled.
    /// </summary>
    private static async Task PollUntilExitAsync(int pid, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                if (proc.HasExited) break;
            }
            catch (ArgumentException)
            {
                break; // 进程已退出
            }
            try { await Task.Delay(2000, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Returns the real code only when the Process object can still be found and reports it has
    /// exited; any exception or a running process gives -1.
    /// </summary>
    private static int TryGetExitCode(int pid)
    {
        try
        {
            using var proc = Process.GetProcessById(pid);
            return proc.HasExited ? proc.ExitCode : -1;
        }
        catch { return -1; }
    }

    // ── 重启循环 ──────────────────────────────────────────────

    /// <summary>
    /// 重启循环（含重入防护）。
    /// _isRestarting 防止两个 RunRestartLoopAsync Task 并发重启。
    /// </summary>
    private async Task RunRestartLoopAsync(CancellationToken ct, bool normalExit = false)
    {
        // 重入防护：同一时刻只允许一个重启循环
        if (_isRestarting)
        {
            Logger.Debug("[Guardian] RunRestartLoopAsync 已在运行，忽略重复调用", nameof(RunRestartLoopAsync));
            return;
        }
        // Cleared in finally on every return, and also early just before WatchProcess so the new
        // watcher's own restart call can enter.
        _isRestarting = true;
        try
        {
            var state = AppState.Instance;

            if (AppState.Instance.RunState == AppRunState.ShuttingDown || ct.IsCancellationRequested)
            {
                Logger.Info("[Guardian] TrayTool 正在退出，跳过重启", nameof(RunRestartLoopAsync));
                return;
            }
            // Each of these gates leaves the app in Standby, not Error, and returns without
            // launching.
            if (!Cfg.Enabled || !Cfg.AutoLaunchUnity)
            {
                Logger.Info("[Guardian] 守护已禁用或未启用自动重启，进入待机", nameof(RunRestartLoopAsync));
                state.RunState = AppRunState.Standby;
                return;
            }

            // 正常退出（exitCode=0）且用户配置了"不自动重启"时，跳过重启
            if (normalExit && !Cfg.RestartOnNormalExit)
            {
                Logger.Info("[Guardian] Unity 正常退出（exitCode=0），不触发重启，进入待机", nameof(RunRestartLoopAsync));
                state.RunState = AppRunState.Standby;
                return;
            }

            if (string.IsNullOrEmpty(_unityExePath) || !File.Exists(_unityExePath))
            {
                Logger.Warning($"[Guardian] Unity 路径无效 '{_unityExePath}'，无法重启，进入待机", nameof(RunRestartLoopAsync));
                state.RunState = AppRunState.Standby;
                return;
            }

            Logger.Info($"[Guardian] 进入重启循环（normalExit={normalExit}）...", nameof(RunRestartLoopAsync));
            // Raised once per loop entry with the current attempt count, including entries after a
            // normal exit and from a manual restart.
            GuardianEvent?.Invoke(this, new GuardianEventArgs(GuardianEventType.ProcessCrashed, state.RestartAttempts));

            while (!ct.IsCancellationRequested)
            {
                // RestartAttempts lives in AppState and carries over between loop runs. With
                // MaxRestartAttempts 3 and no reset, three exits are restarted and the fourth goes
                // to Error and GaveUp.
                if (state.RestartAttempts >= Cfg.MaxRestartAttempts)
                {
                    Logger.Error($"[Guardian] 已达最大重启次数 {Cfg.MaxRestartAttempts}，停止守护", nameof(RunRestartLoopAsync));
                    state.RunState = AppRunState.Error;
                    GuardianEvent?.Invoke(this, new GuardianEventArgs(GuardianEventType.GaveUp, state.RestartAttempts));
                    return;
                }

                // 退避延迟
                int attempt   = state.RestartAttempts;
                // The attempt count indexes the delay table, clamped to its last entry: with four
                // entries, attempt 7 uses entry 3. A zero entry skips the wait.
                int delayIdx  = Math.Min(attempt, Constants.RestartDelaysMs.Length - 1);
                int delayMs   = Constants.RestartDelaysMs[delayIdx];
                if (delayMs > 0)
                {
                    Logger.Info($"[Guardian] 退避等待 {delayMs}ms（第 {attempt + 1} 次）...", nameof(RunRestartLoopAsync));
                    try { await Task.Delay(delayMs, ct); }
                    catch (OperationCanceledException) { return; }
                }

                // Counted before the launch, so failed launches also use up attempts and reach the
                // maximum check.
                state.RestartAttempts++;
                state.LastRestartTime = DateTime.UtcNow;
                GuardianEvent?.Invoke(this, new GuardianEventArgs(GuardianEventType.RestartAttempt, state.RestartAttempts));

                Logger.Info($"[Guardian] 第 {state.RestartAttempts}/{Cfg.MaxRestartAttempts} 次重启...", nameof(RunRestartLoopAsync));

                int newPid = TryLaunchUnity();
                if (newPid <= 0)
                {
                    Logger.Error("[Guardian] Unity 启动失败，继续下一轮", nameof(RunRestartLoopAsync));
                    // A failed launch goes round again with the next, larger backoff index until
                    // the maximum is reached.
                    continue;
                }

                AppState.Instance.UnityProcessId = newPid;

                // 进程启动后立即开始进程监控，不阻塞等待 IPC 连接。
                Logger.Info($"[Guardian] Unity PID={newPid}，立即启动进程监控（IPC 为可选增强，不阻塞守护）...", nameof(RunRestartLoopAsync));
                // Must be called before the stabilize delay so a process that dies within the
                // first 2 s is still caught and restarted; the reentry guard is released first, as
                // the launch is done and the watcher's restart call would otherwise be ignored.
                _isRestarting = false;
                // Starts a new watch on the same token; when that process exits, its task calls
                // RunRestartLoopAsync again while this call may still be in its stabilise delay.
                WatchProcess(newPid);  // 先开始监控，再延迟等待

                // 启动稳定 2s 后退出本方法（监控已在 WatchProcess 中 Task.Run 运行）
                try { await Task.Delay(LaunchStabilizeMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }

                Logger.Info($"[Guardian] 第 {state.RestartAttempts} 次重启完成，进程 PID={newPid} 已由守护接管", nameof(RunRestartLoopAsync));
                // Reported once the 2 s delay passes without cancellation; the process is not
                // checked again here.
                GuardianEvent?.Invoke(this, new GuardianEventArgs(GuardianEventType.RestartSuccess, state.RestartAttempts));

                // 重置计数器（稳定运行 N 分钟后）
                ScheduleResetCounter(Cfg.ResetAfterMinutes, ct);
                // The loop ends after one successful launch; the counter reset was scheduled just
                // above.
                return;
            }
        }
        finally
        {
            _isRestarting = false;
        }
    }

    // ── 手动重启 ──────────────────────────────────────────────

    public async Task ManualRestartAsync()
    {
        Logger.Info("[Guardian] 用户手动触发重启", nameof(ManualRestartAsync));
        Stop();
        // The running process is ended after the watch is cancelled, so its exit starts no second
        // restart and the loop below does not launch a second instance beside it.
        int oldPid = AppState.Instance.UnityProcessId;
        if (oldPid > 0) TryKillProcess(oldPid);
        await Task.Delay(300).ConfigureAwait(false);  // 300ms 让旧进程句柄释放
        // The count is reset so a manual restart gets the full attempt budget and starts from the
        // first backoff entry.
        AppState.Instance.RestartAttempts = 0;
        AppState.Instance.UnityProcessId = -1;
        AppState.Instance.RunState = AppRunState.Recovering;
        AppState.Instance.IpcConnected = false;  // 重启前主动标记，防止其他组件误用旧连接
        // A fresh source replaces the one Stop cancelled, so the loop and the watch it starts are
        // not cancelled at once.
        _cts = new CancellationTokenSource();
        // Awaits the whole loop, including backoff and the 2 s stabilise wait, so the caller's
        // task completes after the relaunch, a gate exit or giving up.
        await RunRestartLoopAsync(_cts.Token).ConfigureAwait(false);
    }

    // ── 启动 Unity ────────────────────────────────────────────

    private int TryLaunchUnity()
    {
        if (string.IsNullOrEmpty(_unityExePath) || !File.Exists(_unityExePath))
        {
            Logger.Error($"[Guardian] ExePath 无效: '{_unityExePath}'", nameof(TryLaunchUnity));
            return -1;
        }

        try
        {
            // With UseShellExecute the exe is started through the shell using the configured
            // folder and arguments; the returned Process supplies the new PID.
            var psi = new ProcessStartInfo
            {
                FileName         = _unityExePath,
                WorkingDirectory = _unityWorkDir,
                Arguments        = _unityStartArgs,
                UseShellExecute  = true,
            };
            var proc = Process.Start(psi);
            if (proc is null)
            {
                Logger.Error("[Guardian] Process.Start 返回 null", nameof(TryLaunchUnity));
                return -1;
            }

            Logger.Info($"[Guardian] Unity 已启动 PID={proc.Id}", nameof(TryLaunchUnity));
            return proc.Id;
        }
        catch (Exception ex)
        {
            Logger.Exception(ex, "[Guardian] 启动 Unity 失败", nameof(TryLaunchUnity));
            return -1;
        }
    }

    // ── 强制终止进程 ──────────────────────────────────────────

    private static void TryKillProcess(int pid)
    {
        try
        {
            // Any failure, such as an unknown PID or refused access, is swallowed and the caller
            // carries on.
            Process.GetProcessById(pid).Kill();
            Logger.Info($"[Guardian] 已终止 PID={pid}", nameof(TryKillProcess));
        }
        catch { }
    }

    // ── Player.log 崩溃诊断 ──────────────────────────────────

    /// <summary>
    /// 进程非正常退出后，根据进程可执行文件路径推算 Player.log 候选位置并读取紧急日志。
    /// 候选路径顺序：
    ///   1. {exeDir}\output_log.txt、{exeDir}\Player.log
    ///   2. {exeDir}\{name}_Data\output_log.txt     （Unity 标准打包结构）
    ///   3. {exeDir}\Logs\Player.log
    ///   4. {AppData}\BRINOTRO\Player.log
    ///   5. {LocalLow}\{CompanyName}\{ProductName}\Player.log（扫描所有二级子目录）
    /// 读取末尾 80 行，以 WARNING 级别写入诊断日志，覆盖 Release 构建 Debug 过滤。
    /// </summary>
    private void CollectPlayerLog(int pid)
    {
        // Candidates come from the configured exe path and the user folders, not from the exited
        // PID, which is only logged.
        var candidates = BuildPlayerLogCandidates();
        Logger.Info($"[Guardian] 开始采集 Player.log  PID={pid}  候选数={candidates.Count}", nameof(CollectPlayerLog));

        // The first candidate that exists and reads without error wins; a read failure moves on to
        // the next one.
        foreach (var (path, tag) in candidates)
        {
            if (!File.Exists(path))
            {
                Logger.Debug($"[Guardian] Player.log 候选不存在  [{tag}] {path}", nameof(CollectPlayerLog));
                continue;
            }

            try
            {
                // Tail lines are logged at Warning level so they appear even where Debug output is
                // filtered.
                var lines = ReadTailLines(path, lines: 80);
                Logger.Warning($"[Guardian] ★ Player.log 采集成功  [{tag}] {path}  尾部{lines.Length}行如下:", nameof(CollectPlayerLog));
                Logger.Warning($"[Guardian] ══════════ Player.log BEGIN ({path}) ══════════", nameof(CollectPlayerLog));
                foreach (var line in lines)
                    Logger.Warning($"[Guardian] │ {line}", nameof(CollectPlayerLog));
                Logger.Warning($"[Guardian] ══════════ Player.log END ══════════", nameof(CollectPlayerLog));
                return; // 第一个存在的文件即为目标
            }
            catch (Exception ex)
            {
                Logger.Debug($"[Guardian] Player.log 读取失败  path={path}  err={ex.Message}", nameof(CollectPlayerLog));
            }
        }

        // 所有候选均未找到：输出完整候选路径，便于运维补充
        Logger.Warning($"[Guardian] Player.log 未找到（共搜索 {candidates.Count} 个候选路径）", nameof(CollectPlayerLog));
        // When nothing is found, every searched path is logged so the missing location can be
        // spotted.
        Logger.Warning("[Guardian] 候选路径列表:", nameof(CollectPlayerLog));
        foreach (var (path, tag) in candidates)
            Logger.Warning($"[Guardian]   [{tag}] {path}", nameof(CollectPlayerLog));
        Logger.Warning("[Guardian] 提示: 可在「设置 → 高级 → OpenClaw路径」中手动登记 Player.log 所在目录", nameof(CollectPlayerLog));
    }

    /// <summary>
    /// 根据当前进程路径推算所有 Player.log 候选位置，按优先级排序。
    /// </summary>
    private List<(string path, string tag)> BuildPlayerLogCandidates()
    {
        // Order sets priority: files in the exe folder, then the roaming AppData folder, then the
        // LocalLow scan.
        var list = new List<(string, string)>();

        // 1. EXE 所在目录下直接找 output_log.txt / Player.log
        string exeDir = string.IsNullOrEmpty(_unityExePath)
            ? string.Empty
            : Path.GetDirectoryName(_unityExePath) ?? string.Empty;

        if (!string.IsNullOrEmpty(exeDir))
        {
            list.Add((Path.Combine(exeDir, "output_log.txt"), "exe-dir/output_log.txt"));
            list.Add((Path.Combine(exeDir, "Player.log"),     "exe-dir/Player.log"));

            // 1b. {name}_Data 子目录（Unity 标准）
            string exeName = Path.GetFileNameWithoutExtension(_unityExePath);
            if (!string.IsNullOrEmpty(exeName))
            {
                list.Add((Path.Combine(exeDir, $"{exeName}_Data", "output_log.txt"),
                          $"exe-dir/{exeName}_Data/output_log.txt"));
            }

            // 1c. EXE 目录下的 Logs 子目录
            list.Add((Path.Combine(exeDir, "Logs", "Player.log"), "exe-dir/Logs/Player.log"));
        }

        // 2. BRINOTRO AppData 目录
        string appData  = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string brinotroDir = Path.Combine(appData, "BRINOTRO");
        list.Add((Path.Combine(brinotroDir, "Player.log"), "brinotro-appdata/Player.log"));

        // 3. LocalLow/{Company}/{Product}/Player.log
        //    扫描 LocalLow 下所有第二级目录（无需硬编码 Company/Product）
        string localLow = Path.Combine(appData, "..", "LocalLow");
        // LocalLow is reached as a sibling of the roaming AppData folder. Only product folders
        // that already hold a Player.log are added, in directory enumeration order, and they may
        // belong to any product.
        if (Directory.Exists(localLow))
        {
            // An enumeration error silently ends the scan but keeps the candidates already added.
            try
            {
                foreach (var companyDir in Directory.GetDirectories(localLow))
                {
                    foreach (var productDir in Directory.GetDirectories(companyDir))
                    {
                        string playerLog = Path.Combine(productDir, "Player.log");
                        if (File.Exists(playerLog))
                            list.Add((playerLog, $"LocalLow/{Path.GetFileName(companyDir)}/{Path.GetFileName(productDir)}"));
                    }
                }
            }
            catch { }
        }

        return list;
    }

    /// <summary>读取文件末尾最多 <paramref name="lines"/> 行，不锁定写入方（FILE_SHARE_READ|WRITE|DELETE）。</summary>
    private static string[] ReadTailLines(string path, int lines)
    {
        // Sharing ReadWrite and Delete lets a process still holding the log keep writing or
        // deleting it while this read runs.
        using var fs = new FileStream(
            path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // UTF-8 is the default; a byte-order mark at the start switches the encoding.
        using var reader = new StreamReader(fs, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);

        var all = new List<string>();
        string? line;
        while ((line = reader.ReadLine()) is not null)
            all.Add(line);

        int start = Math.Max(0, all.Count - lines);
        return all.Skip(start).ToArray();
    }

    // ── 自动重置计数器 ────────────────────────────────────────

    private void ScheduleResetCounter(int afterMinutes, CancellationToken ct)
    {
        // The delay uses the same token, so Stop or Configure cancels a pending reset, and
        // NotOnCanceled skips the continuation in that case.
        _ = Task.Delay(TimeSpan.FromMinutes(afterMinutes), ct).ContinueWith(t =>
        {
            // The count is zeroed only if the app is in Monitoring when the timer fires; any other
            // state keeps it.
            if (!t.IsCanceled && AppState.Instance.RunState == AppRunState.Monitoring)
            {
                AppState.Instance.RestartAttempts = 0;
                Logger.Info($"[Guardian] 重启计数已重置（稳定 {afterMinutes} 分钟）", nameof(ScheduleResetCounter));
            }
        }, ct, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
    }

    // ── IDisposable ───────────────────────────────────────────

    public void Dispose()
    {
        // Stop cancels any watch or loop first; the source is then disposed and cleared so later
        // calls build a new one.
        Stop();
        _cts?.Dispose();
        _cts = null;
        Logger.Info("[Guardian] 守护服务已释放", nameof(Dispose));
    }
}
