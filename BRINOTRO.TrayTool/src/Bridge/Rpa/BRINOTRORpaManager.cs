/*
 * Detects an installed OpenRPA executable and runs it on demand as a headless child process that
 * talks to the tray over a named pipe, with one JSON object per line. PrepareAsync only resolves
 * the path and sets Detected or NotInstalled. RunTaskAsync goes through EnsureStartedAsync, which
 * starts the child under a semaphore and connects the pipe; it then writes a run_workflow request
 * and reads replies until the matching task completes or fails, relaying progress and results over
 * IpcClient. Each assignment through State is logged and copied to AppState. An unexpected exit
 * triggers a delayed restart, and StopAsync detaches that handler before asking the child to quit.
 */
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

// ══════════════════════════════════════════════════════════════════
//  BRINOTRORpaManager  v2.1.5
//
//  职责：按需启动/管理 OpenRPA 子进程
//
//    · 启动时调用 PrepareAsync() 仅检测安装情况（不启动子进程）
//    · 执行任务时调用 EnsureStartedAsync() → 首次调用启动子进程
//    · 子进程通过 Named Pipe 与 Tray 通信
//    · 崩溃后最多重启 3 次，退避间隔 0s / 5s / 15s
// ══════════════════════════════════════════════════════════════════

/// <summary>OpenRPA 子进程管理器</summary>
public sealed class BRINOTRORpaManager : IAsyncDisposable
{
    // ---- 单例 ----
    private static readonly Lazy<BRINOTRORpaManager> _lazy = new(() => new BRINOTRORpaManager());
    /// <summary>
    /// Lazy&lt;T&gt; with its default thread-safety mode builds the single instance on first
    /// access, even when several threads read Instance at once.
    /// </summary>
    public static BRINOTRORpaManager Instance => _lazy.Value;

    /// <summary>
    /// Private, so Instance is the only way to get a manager and all state lives on that one
    /// object.
    /// </summary>
    private BRINOTRORpaManager()
    {
    }

    // ---- 状态 ----
    private readonly object _stateLock = new();
    /// <summary>
    /// Starts at NotInstalled, so IsAvailable stays false until PrepareAsync has found an
    /// executable.
    /// </summary>
    private RpaManagerState _state = RpaManagerState.NotInstalled;
    /// <summary>
    /// Set only by PrepareAsync; StartRpaProcessAsync launches whatever path is stored here.
    /// </summary>
    private string _rpaExePath    = string.Empty;

    public RpaManagerState State
    {
        get { lock (_stateLock) return _state; }
        // Every transition goes through this setter. The field is updated under _stateLock, and
        // the change is then logged and copied to AppState.Instance.RpaState outside the lock.
        private set
        {
            lock (_stateLock) _state = value;
            Logger.Info($"[RpaManager] 状态 → {value}");
            AppState.Instance.RpaState = value;
        }
    }

    /// <summary>
    /// True for every state except NotInstalled, including Stopped after a failed start or after
    /// restarts are exhausted.
    /// </summary>
    public bool IsAvailable => State != RpaManagerState.NotInstalled;
    public bool IsReady     => State == RpaManagerState.Ready;

    // ---- 进程管理 ----
    private Process?      _rpaProcess;
    /// <summary>
    /// Counts restarts since the last successful start. OnRpaProcessExited raises it, and
    /// StartRpaProcessAsync clears it once the pipe connects.
    /// </summary>
    private int           _restartCount = 0;
    private const int     MaxRestarts   = 3;
    /// <summary>
    /// Indexed by _restartCount - 1, so the first restart waits 0 ms, the second 5000 ms and the
    /// third 15000 ms.
    /// </summary>
    private static readonly int[] RestartDelaysMs = { 0, 5000, 15000 };

    // ---- Named Pipe ----
    private NamedPipeClientStream? _pipe;
    private StreamWriter?          _pipeWriter;
    private StreamReader?          _pipeReader;
    /// <summary>
    /// Serialises writes so that a quit message and a task request never interleave on the pipe.
    /// </summary>
    private readonly SemaphoreSlim _pipeLock = new(1, 1);

    // ---- 启动信号量（防止多个任务并发触发 EnsureStartedAsync）----
    private readonly SemaphoreSlim _startSemaphore = new(1, 1);

    // ══════════════════════════════════════════════════════════════
    //  公开 API
    // ══════════════════════════════════════════════════════════════

    /// <summary>
    /// 启动时预检：仅检查 OpenRPA 是否安装，设置 State 为 Detected 或 NotInstalled。
    /// 不启动子进程。
    /// </summary>
    public Task PrepareAsync(CancellationToken ct = default)
    {
        // The file-system probe and the version read run on a thread-pool thread, so the caller is
        // not blocked.
        return Task.Run(() =>
        {
            try
            {
                var path = ResolveRpaExePath(ConfigurationManager.Instance.Current);
                // An empty path means none of the three candidate locations held an existing file.
                if (string.IsNullOrEmpty(path))
                {
                    State = RpaManagerState.NotInstalled;
                    Logger.Info("[RpaManager] OpenRPA 未安装（未找到可执行文件）");
                    return;
                }
                _rpaExePath = path;
                State       = RpaManagerState.Detected;
                Logger.Info("[RpaManager] OpenRPA 已检测到: " + _rpaExePath);

                // The readiness notice is sent only after the state is Detected; the capability
                // list is fixed here and is not read from the executable.
                IpcClient.Instance.Send("rpa_engine_ready",
                    new RpaEngineReadyPayload(
                        true,
                        _rpaExePath,
                        GetRpaVersion(_rpaExePath),
                        new[] { "windows-ui", "image-recognition", "script" }));
            }
            catch (Exception ex)
            {
                Logger.Warning("[RpaManager] PrepareAsync 失败: " + ex.Message);
                // Any exception in this block leaves the manager marked NotInstalled.
                State = RpaManagerState.NotInstalled;
            }
        }, ct);
    }

    /// <summary>
    /// 确保 OpenRPA 子进程已启动（首次调用时真正启动子进程）。
    /// </summary>
    public async Task<bool> EnsureStartedAsync(CancellationToken ct = default)
    {
        // Fast path without the semaphore. Running counts as started, so a second task shares the
        // live process.
        if (State == RpaManagerState.Ready || State == RpaManagerState.Running) return true;
        // PrepareAsync must have run first: without a detected path the child is never launched.
        if (State == RpaManagerState.NotInstalled) return false;

        await _startSemaphore.WaitAsync(ct);
        try
        {
            // Re-checked after the wait because another caller, or the restart task from
            // OnRpaProcessExited, may have finished starting while this one waited. For example,
            // in Restarting state a caller blocks until the background restart releases the
            // semaphore. It then returns true if that restart reached Ready, or tries a fresh
            // start if it ended in Stopped.
            if (State == RpaManagerState.Ready || State == RpaManagerState.Running) return true;
            return await StartRpaProcessAsync(ct);
        }
        finally
        {
            _startSemaphore.Release();
        }
    }

    /// <summary>
    /// 执行单个 RPA 任务（通过 Named Pipe 通信）。
    /// </summary>
    public async Task<RpaTaskResult> RunTaskAsync(RpaTask task, CancellationToken ct = default)
    {
        // A false result becomes a failed RpaTaskResult without changing State or sending any IPC
        // message.
        if (!await EnsureStartedAsync(ct))
            return new RpaTaskResult(task.TaskId, false, null,
                "OpenRPA 子进程未就绪或未安装", 0);

        // Running is set for the whole task and reset to Ready afterwards, unless the exit handler
        // changed the state meanwhile. EnsureStartedAsync also short-circuits on Running, so a
        // second task arriving during Running reuses the current process.
        State = RpaManagerState.Running;
        IpcClient.Instance.Send("rpa_task_start",
            new RpaTaskStartPayload(task.TaskId, task.WorkflowId));

        Logger.Info($"[RpaManager] 执行 RPA 任务 taskId={task.TaskId}  workflow={task.WorkflowId}");

        try
        {
            // The five-minute reply timeout, caller cancellation and pipe errors all surface here
            // as exceptions and are handled by the catch below.
            var result = await SendTaskViaPipeAsync(task, ct);
            if (result.Success)
                IpcClient.Instance.Send("rpa_task_complete",
                    new RpaTaskCompletePayload(task.TaskId, true, task.WorkflowId, result.Output ?? string.Empty));
            else
                IpcClient.Instance.Send("rpa_task_failed",
                    new RpaTaskFailedPayload(task.TaskId, result.ErrorMessage ?? "未知错误", task.WorkflowId));
            if (State == RpaManagerState.Running) State = RpaManagerState.Ready;
            return result;
        }
        catch (Exception ex)
        {
            // The task is reported to the IPC peer as failed, using the exception message as its
            // error text.
            Logger.Warning($"[RpaManager] RunTaskAsync 异常: {ex.Message}");
            if (State == RpaManagerState.Running) State = RpaManagerState.Ready;
            IpcClient.Instance.Send("rpa_task_failed",
                new RpaTaskFailedPayload(task.TaskId, ex.Message, task.WorkflowId));
            return new RpaTaskResult(task.TaskId, false, null, ex.Message, 0);
        }
    }

    /// <summary>停止 OpenRPA 子进程（应用关闭时调用）。</summary>
    public async Task StopAsync()
    {
        // Nothing happens if the child was never started or has already exited, and State is then
        // left unchanged.
        if (_rpaProcess is null || _rpaProcess.HasExited) return;

        Logger.Info("[RpaManager] 正在停止 OpenRPA 子进程...");
        // Detached first so that this deliberate shutdown does not trigger the automatic restart
        // in OnRpaProcessExited.
        _rpaProcess.Exited -= OnRpaProcessExited;
        try
        {
            // 发送优雅退出信号
            await SendPipeMessageAsync("{\"type\":\"quit\"}", CancellationToken.None);
            // The child gets five seconds after the quit message. On timeout the cancellation
            // exception is swallowed and the process tree is killed below.
            using var graceCts = new CancellationTokenSource(5000);
            await _rpaProcess.WaitForExitAsync(graceCts.Token);
        }
        catch { /* 忽略，直接 Kill */ }

        if (!_rpaProcess.HasExited)
        {
            try { _rpaProcess.Kill(entireProcessTree: true); } catch { }
        }

        State = RpaManagerState.Stopped;
        // Disposes and nulls the pipe objects, so later SendPipeMessageAsync calls do nothing.
        CleanupPipe();
        Logger.Info("[RpaManager] OpenRPA 子进程已停止");
    }

    // ══════════════════════════════════════════════════════════════
    //  进程启动
    // ══════════════════════════════════════════════════════════════

    private async Task<bool> StartRpaProcessAsync(CancellationToken ct)
    {
        // The attempt number sent is 1-based: 1 for a first start, and at most 4 when
        // _restartCount is 3.
        State = RpaManagerState.Starting;
        IpcClient.Instance.Send("rpa_engine_restarting",
            new RpaEngineRestartingPayload(_restartCount + 1));

        // 退避延迟
        if (_restartCount > 0 && _restartCount <= RestartDelaysMs.Length)
        {
            // A first start (count 0) has no delay. After an exit the count is 1 to 3, which picks
            // 0, 5000 or 15000 ms; the bounds check keeps the index inside the three-entry table.
            int delayMs = RestartDelaysMs[_restartCount - 1];
            Logger.Info($"[RpaManager] 第 {_restartCount} 次重启，等待 {delayMs}ms...");
            await Task.Delay(delayMs, ct);
        }

        // The name includes this tray's process id, so each tray instance gets its own pipe. The
        // child receives the name through --ipc-pipe, and the tray connects to it as the client.
        var pipeName = $"brinotro-rpa-{Environment.ProcessId}";
        var psi = new ProcessStartInfo
        {
            FileName        = _rpaExePath,
            Arguments       = $"--ipc-pipe {pipeName} --headless",
            UseShellExecute = false,
            CreateNoWindow  = true,
        };

        try
        {
            _rpaProcess = Process.Start(psi);
            if (_rpaProcess is null) { State = RpaManagerState.Stopped; return false; }

            // Without EnableRaisingEvents the Exited event never fires, and the automatic restart
            // could not run.
            _rpaProcess.EnableRaisingEvents = true;
            _rpaProcess.Exited += OnRpaProcessExited;

            State = RpaManagerState.Initializing;

            Logger.Info($"[RpaManager] OpenRPA 已启动 PID={_rpaProcess.Id}  pipe={pipeName}");

            // 等待 Named Pipe 连接（超时 15s）
            bool connected = await ConnectPipeAsync(pipeName, 15_000, ct);
            // The child must open the pipe server within 15 seconds; otherwise the launch is
            // treated as failed.
            if (!connected)
            {
                Logger.Warning("[RpaManager] Named Pipe 连接超时");
                // Unhooked before the kill so that this forced exit is not handled as a crash and
                // restarted.
                _rpaProcess.Exited -= OnRpaProcessExited;
                try { _rpaProcess.Kill(entireProcessTree: true); } catch { }
                State = RpaManagerState.Stopped;
                return false;
            }

            State = RpaManagerState.Ready;
            // A successful connection resets the restart count, so the crash budget starts over
            // after each good start.
            _restartCount = 0;
            Logger.Info("[RpaManager] OpenRPA 子进程就绪");
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning("[RpaManager] 启动 OpenRPA 失败: " + ex.Message);
            State = RpaManagerState.Stopped;
            return false;
        }
    }

    // ══════════════════════════════════════════════════════════════
    //  Named Pipe 通信
    // ══════════════════════════════════════════════════════════════

    private async Task<bool> ConnectPipeAsync(string pipeName, int timeoutMs, CancellationToken ct)
    {
        try
        {
            _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked token fires on whichever comes first: the caller's cancellation or
            // timeoutMs elapsing (15000 when called from StartRpaProcessAsync).
            timeoutCts.CancelAfter(timeoutMs);
            await _pipe.ConnectAsync(timeoutCts.Token);
            // UTF-8 without a byte-order mark, so the first line the child reads begins with the
            // JSON itself. AutoFlush pushes each WriteLineAsync onto the pipe immediately.
            _pipeWriter = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
            _pipeReader = new StreamReader(_pipe, Encoding.UTF8);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning("[RpaManager] Pipe 连接失败: " + ex.Message);
            // Disposes the half-built pipe so that no stale stream is left for later sends.
            CleanupPipe();
            return false;
        }
    }

    private async Task<RpaTaskResult> SendTaskViaPipeAsync(RpaTask task, CancellationToken ct)
    {
        // For a task with null parameters the line looks like
        // {"method":"run_workflow","taskId":…,"workflowId":…,"parameters":{}}, with an empty
        // object in place of null.
        var json = JsonSerializer.Serialize(new
        {
            method  = "run_workflow",
            taskId  = task.TaskId,
            workflowId = task.WorkflowId,
            parameters = task.Parameters ?? new Dictionary<string, string>(),
        }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

        await SendPipeMessageAsync(json, ct);

        // 等待响应（带进度回调）
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Bounds the whole wait for a reply to five minutes, in addition to the caller's token.
        timeoutCts.CancelAfter(TimeSpan.FromMinutes(5));

        while (true)
        {
            var line = await _pipeReader!.ReadLineAsync(timeoutCts.Token);
            // A null line means the child closed its end of the pipe.
            if (line is null) break;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root      = doc.RootElement;
                var msgType   = root.GetProperty("type").GetString();
                var msgTaskId = root.TryGetProperty("taskId", out var t) ? t.GetString() : null;
                // Lines without a taskId, or for another task, are skipped, so only this task's
                // replies can end the loop.
                if (msgTaskId != task.TaskId) continue;

                if (msgType == "task_progress")
                {
                    // Missing fields default to 0 percent and an empty step, and each update is
                    // forwarded as rpa_task_progress.
                    var pct  = root.TryGetProperty("progress", out var p) ? p.GetInt32()    : 0;
                    var step = root.TryGetProperty("step",     out var s) ? s.GetString()   : "";
                    IpcClient.Instance.Send("rpa_task_progress",
                        new RpaTaskProgressPayload(task.TaskId, pct, step ?? ""));
                }
                else if (msgType == "task_complete")
                {
                    // A completion with no success field, or with success false, counts as failed
                    // and carries whatever output and error were sent.
                    bool success = root.TryGetProperty("success", out var s) && s.GetBoolean();
                    string? output = root.TryGetProperty("output", out var o) ? o.GetString() : null;
                    string? error  = root.TryGetProperty("error",  out var e) ? e.GetString() : null;
                    return new RpaTaskResult(task.TaskId, success, output, error, 0);
                }
                else if (msgType == "task_error")
                {
                    // A task_error without a message still ends the task, with the error text
                    // Unknown.
                    string? message = root.TryGetProperty("message", out var m) ? m.GetString() : "Unknown";
                    return new RpaTaskResult(task.TaskId, false, null, message, 0);
                }
            }
            catch (JsonException) { /* 忽略非 JSON 行 */ }
        }

        // Reached only when the child closed the pipe before reporting a result for this task.
        return new RpaTaskResult(task.TaskId, false, null, "子进程连接中断", 0);
    }

    private async Task SendPipeMessageAsync(string json, CancellationToken ct)
    {
        await _pipeLock.WaitAsync(ct);
        try
        {
            // After CleanupPipe the writer is null, so the message is dropped without an
            // exception.
            if (_pipeWriter is null) return;
            await _pipeWriter.WriteLineAsync(json.AsMemory(), ct);
        }
        finally { _pipeLock.Release(); }
    }

    // ══════════════════════════════════════════════════════════════
    //  进程退出处理（自动重启）
    // ══════════════════════════════════════════════════════════════

    private void OnRpaProcessExited(object? sender, EventArgs e)
    {
        // Runs only while the handler is attached, so it does not run for StopAsync or for a
        // pipe-connect timeout, which both detach it first.
        Logger.Warning($"[RpaManager] OpenRPA 子进程意外退出  exitCode={_rpaProcess?.ExitCode}");
        CleanupPipe();

        // Once three restarts have been counted without a successful start resetting the count, a
        // further exit leaves the manager Stopped.
        if (_restartCount >= MaxRestarts)
        {
            Logger.Warning("[RpaManager] 已达重启上限，停止重启");
            State = RpaManagerState.Stopped;
            return;
        }

        _restartCount++;
        State = RpaManagerState.Restarting;
        // The restart runs in the background under _startSemaphore, so an EnsureStartedAsync
        // caller waits for it instead of launching a second process.
        _ = Task.Run(async () =>
        {
            await _startSemaphore.WaitAsync();
            try { await StartRpaProcessAsync(CancellationToken.None); }
            finally { _startSemaphore.Release(); }
        });
    }

    // ══════════════════════════════════════════════════════════════
    //  工具方法
    // ══════════════════════════════════════════════════════════════

    private static string ResolveRpaExePath(TrayConfig cfg)
    {
        // 1. 配置路径
        var cfgPath = cfg.Rpa?.ExePath ?? string.Empty;
        // Lookup order is the configured path, then openrpa\OpenRPA.exe under the application
        // directory, then OpenRPA\OpenRPA.exe under Program Files; the first existing file wins. A
        // configured path that does not exist falls through to the next candidate.
        if (!string.IsNullOrEmpty(cfgPath) && File.Exists(cfgPath)) return cfgPath;

        // 2. openrpa/ 本地内嵌
        var localPath = System.IO.Path.Combine(Constants.AppBaseDir, "openrpa", "OpenRPA.exe");
        if (File.Exists(localPath)) return localPath;

        // 3. 常见安装路径
        var progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var standardPath = System.IO.Path.Combine(progFiles, "OpenRPA", "OpenRPA.exe");
        if (File.Exists(standardPath)) return standardPath;

        return string.Empty;
    }

    private static string GetRpaVersion(string exePath)
    {
        // Returns "unknown" when the file has no version string or cannot be read.
        try { return FileVersionInfo.GetVersionInfo(exePath).FileVersion ?? "unknown"; }
        catch { return "unknown"; }
    }

    /// <summary>
    /// Each dispose swallows its own exception so the remaining objects are still released. The
    /// fields are nulled so that repeated calls do nothing.
    /// </summary>
    private void CleanupPipe()
    {
        try { _pipeWriter?.Dispose(); } catch { }
        try { _pipeReader?.Dispose(); } catch { }
        try { _pipe?.Dispose(); }       catch { }
        _pipeWriter = null;
        _pipeReader = null;
        _pipe       = null;
    }

    public async ValueTask DisposeAsync()
    {
        // The child is stopped first because StopAsync still uses _pipeLock to send the quit
        // message before the semaphores are disposed.
        await StopAsync();
        _startSemaphore.Dispose();
        _pipeLock.Dispose();
    }
}
