/*
 * Keeps one shell process alive per node and runs commands through its stdin. Each command is
 * followed by a sentinel that prints a unique marker and the exit code, while background pumps
 * read stdout and stderr line by line until the marker appears. Derived classes supply validation,
 * start info and the sentinel and init text. RunAsync starts the process on demand, and
 * RunInternalAsync lets only one command wait at a time, sharing its marker, completion source and
 * buffers with the pumps under _sync. A process exit or kill completes the waiting command with
 * int.MinValue.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;

/// <summary>
/// 单例子进程会话：后台持续读取 stdout/stderr，按「前缀+GUID」标记解析完成事件。
/// 各类型只负责构建启动命令与哨兵内容；并发执行通过内部闸门序列化。
/// </summary>
public abstract class TerminalSessionBase : ITerminalSession, IAsyncDisposable
{
    protected const string LogTag = "[BrinotroTerm/Session]";

    public string NodeId { get; }
    public TerminalNodeProfile Profile { get; }
    public bool IsRunning => _process is { HasExited: false };
    public TerminalState State { get; private set; }

    public event EventHandler<TerminalOutputEventArgs>? Output;
    public event EventHandler<TerminalStateEventArgs>? StateChanged;

    private Process? _process;
    private StreamWriter? _stdin;
    private readonly object _sync = new();
    /// <summary>
    /// Only one command may be pending, because the pending fields hold a single marker and buffer
    /// pair.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    private readonly SemaphoreSlim _startGate = new(1, 1);
    private CancellationTokenSource? _pumpCts;
    private Task? _stdoutPump;
    private Task? _stderrPump;
    private Task? _exitWatch;

    /// <summary>
    /// Describes the one in-flight command and is set and cleared under _sync. While the marker is
    /// null, lines are still raised as Output but not captured.
    /// </summary>
    private string? _pendingMarker;
    private TaskCompletionSource<int>? _pendingDone;
    private System.Text.StringBuilder? _pendingOut;
    private System.Text.StringBuilder? _pendingErr;
    /// <summary>
    /// Recent stderr, kept up to about 16 KB, becomes the stop message when the process exits on
    /// its own.
    /// </summary>
    private readonly System.Text.StringBuilder _stderrTail = new();
    private bool _disposed;

    // 单条命令输出常驻总量上限，防御异常输出撑爆内存
    private const int MaxCapturedOutputChars = 2_000_000;

    protected TerminalSessionBase(TerminalNodeProfile profile)
    {
        Profile = profile;
        NodeId = profile.Id;
    }

    #region 子类扩展点

    protected abstract ProcessStartInfo CreateStartInfo();

    /// <summary>会话初始化脚本：cd 工作目录等。返回 null 表示无需初始化。</summary>
    protected virtual string? BuildInitScript() => null;

    /// <summary>构建"上一条命令之后"执行的哨兵脚本，需将 <paramref name="marker"/> 与退出码一并写入 stdout。</summary>
    protected abstract string BuildSentinel(string marker);

    /// <summary>会话关闭前执行的退出脚本（可选）。</summary>
    protected virtual string? BuildShutdownScript() => null;

    /// <summary>启动前的预检查；返回错误文案则阻止启动。</summary>
    protected virtual string? ValidateBeforeStart() => null;

    #endregion

    #region 启动与停止

    public async Task StartAsync(CancellationToken ct)
    {
        // Calling this again while the process is alive does nothing. RunAsync holds _startGate
        // around its start, so two runs cannot start two processes.
        if (IsRunning) return;

        // Validation failures stop the start before any process exists and leave the state at
        // Error.
        string? preflight = ValidateBeforeStart();
        if (preflight != null)
        {
            SetState(TerminalState.Error, preflight);
            throw new InvalidOperationException(preflight);
        }

        SetState(TerminalState.Starting);

        var psi = CreateStartInfo();
        var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        _process = proc;
        _pumpCts = new CancellationTokenSource();
        lock (_sync)
        {
            _stderrTail.Clear();
            ClearPendingLocked();
        }

        try
        {
            if (!proc.Start())
                throw new InvalidOperationException("进程未能启动。");

            _stdin = new StreamWriter(proc.StandardInput.BaseStream, psi.StandardInputEncoding ?? new UTF8Encoding(false))
            {
                AutoFlush = true
            };

            // The pumps and exit watcher start before the init script is written, so its sentinel
            // can be read back.
            _stdoutPump = PumpAsync(proc.StandardOutput, false, _pumpCts.Token);
            _stderrPump = PumpAsync(proc.StandardError, true, _pumpCts.Token);
            _exitWatch = WatchExitAsync(proc, _pumpCts.Token);

            string? init = BuildInitScript();
            if (!string.IsNullOrWhiteSpace(init))
            {
                // The init script has 20 s. A timed-out init is tolerated and the session still
                // becomes Ready; any other failure reports stderr text, or else the failure
                // reason.
                var wrapped = await RunInternalAsync(init, timeoutMs: 20_000, ct, suppressOutput: true).ConfigureAwait(false);
                if (!wrapped.Success && !wrapped.TimedOut)
                {
                    string failure = !string.IsNullOrWhiteSpace(wrapped.ErrorOutput)
                        ? wrapped.ErrorOutput.Trim()
                        : (wrapped.FailureReason ?? "初始化失败");
                    SetState(TerminalState.Error, failure);
                    throw new InvalidOperationException(failure);
                }
            }

            SetState(TerminalState.Ready);
        }
        catch (Exception ex)
        {
            // The init failure thrown above also lands here: the state is set to Error again, the
            // process is killed, and the exception is rethrown.
            Logger.Warning($"{LogTag} 启动失败 {Profile.Name}: {ex.Message}", nameof(StartAsync));
            SetState(TerminalState.Error, ex.Message);
            await SafeKillAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task<TerminalRunResult> RunAsync(string command, int timeoutMs, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(command))
            return TerminalRunResult.Fail("命令为空。", TimeSpan.Zero);
        if (!IsRunning)
        {
            try
            {
                // Rechecked under the gate, so a caller that waited while another started the
                // process does not start a second one.
                await _startGate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    if (!IsRunning)
                        await StartAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    _startGate.Release();
                }
            }
            catch (Exception ex)
            {
                // Start errors and a cancelled gate wait come back as a Fail result instead of an
                // exception.
                return TerminalRunResult.Fail(ex.Message, TimeSpan.Zero);
            }
        }
        return await RunInternalAsync(command, timeoutMs, ct, suppressOutput: false).ConfigureAwait(false);
    }

    private async Task<TerminalRunResult> RunInternalAsync(string command, int timeoutMs, CancellationToken ct, bool suppressOutput)
    {
        // Awaited outside the try, so a cancelled wait never releases a slot it did not take.
        await _runGate.WaitAsync(ct).ConfigureAwait(false);
        var sw = Stopwatch.StartNew();
        try
        {
            if (!IsRunning)
                return TerminalRunResult.Fail("会话已结束，请重新连接。", sw.Elapsed);

            // For example __FT_ plus 32 hex digits plus __. It is new for each call, so a sentinel
            // line from an earlier command cannot match it.
            string marker = $"__FT_{Guid.NewGuid():N}__";
            // Asynchronous continuations keep this method from resuming inline on the pump thread
            // that calls TrySetResult.
            var pending = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before anything is written, so even a fast sentinel line finds its
            // marker.
            lock (_sync)
            {
                _pendingMarker = marker;
                _pendingDone = pending;
                _pendingOut = new StringBuilder();
                _pendingErr = new StringBuilder();
            }
            SetState(TerminalState.Busy);

            // CRLF becomes LF and trailing newlines are cut, e.g. "ls\r\npwd\r\n" becomes
            // "ls\npwd". The sentinel then reports the status of the last line.
            string normalized = command.Replace("\r\n", "\n").TrimEnd('\n');
            await _stdin!.WriteLineAsync(normalized).ConfigureAwait(false);
            await _stdin!.WriteLineAsync(BuildSentinel(marker)).ConfigureAwait(false);
            await _stdin!.FlushAsync().ConfigureAwait(false);

            // A timeoutMs of zero or less waits on ct alone. Cancelling ct also completes
            // timeoutTask, and the IsCancellationRequested check tells the two cases apart.
            if (timeoutMs > 0)
            {
                var timeoutTask = Task.Delay(timeoutMs, ct);
                var completed = await Task.WhenAny(pending.Task, timeoutTask).ConfigureAwait(false);
                if (completed == timeoutTask)
                {
                    // After a timeout the pending slot is emptied, so this call captures no
                    // further output, and the state returns to Ready.
                    lock (_sync) { ClearPendingLocked(); }
                    SetState(TerminalState.Ready);
                    if (ct.IsCancellationRequested)
                        return TerminalRunResult.Fail("已取消等待；命令可能仍在远端运行。", sw.Elapsed);
                    return new TerminalRunResult
                    {
                        Success = false,
                        ExitCode = -1,
                        FailureReason = $"等待超时（{timeoutMs}ms）。命令可能仍在运行；可点「停止」重建会话，或调大超时。",
                        Duration = sw.Elapsed,
                        TimedOut = true
                    };
                }
            }

            // int.MinValue is the value SafeKillAsync and WatchExitAsync set when the process
            // ends.
            int code = await pending.Task.WaitAsync(ct).ConfigureAwait(false);
            if (code == int.MinValue)
                return TerminalRunResult.Fail("会话在命令执行期间结束。", sw.Elapsed);

            string stdout, stderr;
            lock (_sync)
            {
                stdout = _pendingOut?.ToString() ?? string.Empty;
                stderr = _pendingErr?.ToString() ?? string.Empty;
                // Cleared under the same lock as the copy, so the pumps stop appending to these
                // buffers.
                ClearPendingLocked();
            }

            SetState(TerminalState.Ready);

            return new TerminalRunResult
            {
                Success = code == 0,
                ExitCode = code,
                Output = stdout,
                ErrorOutput = stderr,
                Duration = sw.Elapsed
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation after the command was written, including while waiting for the
            // sentinel, clears the pending slot and returns a Fail result.
            lock (_sync) { ClearPendingLocked(); }
            SetState(TerminalState.Ready);
            return TerminalRunResult.Fail("已取消。", sw.Elapsed);
        }
        catch (Exception ex)
        {
            Logger.Warning($"{LogTag} 执行异常: {ex.Message}", nameof(RunInternalAsync));
            SetState(TerminalState.Error, ex.Message);
            return TerminalRunResult.Fail(ex.Message, sw.Elapsed);
        }
        finally
        {
            _runGate.Release();
        }
    }

    public async Task StopAsync()
    {
        try
        {
            // Writes the shell's exit line if the process is running, then kills it at once
            // without waiting; the state always ends as Stopped.
            if (_stdin != null && IsRunning)
            {
                string? bye = BuildShutdownScript();
                if (!string.IsNullOrWhiteSpace(bye))
                {
                    try { await _stdin.WriteLineAsync(bye).ConfigureAwait(false); } catch { /* ignore */ }
                }
            }
        }
        catch { /* ignore */ }
        await SafeKillAsync().ConfigureAwait(false);
        SetState(TerminalState.Stopped);
    }

    private async Task SafeKillAsync()
    {
        // Cancelling first makes the pumps and WatchExitAsync return quietly, so a deliberate stop
        // raises no exit message.
        try { _pumpCts?.Cancel(); } catch { /* ignore */ }
        var proc = _process;
        if (proc != null)
        {
            try
            {
                if (!proc.HasExited)
                {
                    proc.Kill(entireProcessTree: true);
                    // Kills the whole process tree and waits up to 2.5 s on the thread pool.
                    await Task.Run(() => proc.WaitForExit(2500)).ConfigureAwait(false);
                }
            }
            catch { /* ignore */ }
        }
        try { _stdin?.Dispose(); } catch { /* ignore */ }
        _stdin = null;
        lock (_sync)
        {
            // A command still waiting receives int.MinValue, so RunInternalAsync returns a
            // session-ended failure.
            _pendingDone?.TrySetResult(int.MinValue);
            ClearPendingLocked();
        }
        try { _process?.Dispose(); } catch { /* ignore */ }
        _process = null;
        try { _pumpCts?.Dispose(); } catch { /* ignore */ }
        _pumpCts = null;
    }

    #endregion

    #region 读取泵

    private async Task PumpAsync(StreamReader reader, bool isError, CancellationToken ct)
    {
        // Reads 2048-character chunks and splits them on '\n'. Characters past 32,768 in one line
        // are dropped until the next newline, and text left at the end of the stream is handled as
        // a final line.
        char[] charBuf = new char[2048];
        var lineBuf = new StringBuilder(512);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                int read = await reader.ReadAsync(charBuf.AsMemory(), ct).ConfigureAwait(false);
                if (read == 0) break;
                for (int i = 0; i < read; i++)
                {
                    char c = charBuf[i];
                    if (c == '\n')
                    {
                        HandleLine(lineBuf.ToString(), isError);
                        lineBuf.Clear();
                    }
                    else
                    {
                        if (lineBuf.Length < 32_768) lineBuf.Append(c);
                    }
                }
            }
            // 末尾残留内容（无换行符）
            if (lineBuf.Length > 0)
                HandleLine(lineBuf.ToString(), isError);
        }
        catch (OperationCanceledException) { return; }
        catch (ObjectDisposedException) { return; }
        catch (Exception ex)
        {
            Logger.Debug($"{LogTag} 读取泵结束（{Profile.Name} / {(isError ? "stderr" : "stdout")}）：{ex.Message}",
                nameof(PumpAsync));
        }
    }

    private void HandleLine(string rawLine, bool isError)
    {
        // Cleaned by AnsiStripper before marker matching, so the marker is looked for in the
        // cleaned text.
        string line = AnsiStripper.CleanLine(AnsiStripper.ApplyCarriageReturn(rawLine));
        string? marker;
        lock (_sync) { marker = _pendingMarker; }

        if (!string.IsNullOrEmpty(marker))
        {
            // The marker is matched on either stream. Digits after it give the code, e.g. "127"
            // gives 127 and "-2" gives -1; an empty tail, or digits too large for int, give 0.
            int idx = line.IndexOf(marker, StringComparison.Ordinal);
            if (idx >= 0)
            {
                string tail = line[(idx + marker.Length)..].Trim();
                int code = 0;
                string digits = new(tail.TakeWhile(char.IsDigit).ToArray());
                if (digits.Length > 0)
                    int.TryParse(digits, out code);
                else if (tail.Length > 0 && tail[0] == '-')
                    code = -1;

                TaskCompletionSource<int>? done;
                lock (_sync)
                {
                    done = _pendingDone;
                    _pendingDone = null;
                    _pendingMarker = null;
                }
                // The sentinel line itself is neither captured nor raised as Output.
                done?.TrySetResult(code);
                return;
            }
        }

        // Empty lines are dropped from both capture and events.
        if (line.Length == 0) return;

        lock (_sync)
        {
            var target = isError ? _pendingErr : _pendingOut;
            // The limit is checked before appending, so a buffer can pass 2,000,000 characters by
            // at most one line.
            if (target != null && target.Length < MaxCapturedOutputChars)
                target.AppendLine(line);
        }
        if (isError && _stderrTail.Length < 16_384)
            _stderrTail.AppendLine(line);

        try { Output?.Invoke(this, new TerminalOutputEventArgs(line, isError)); }
        catch (Exception ex) { Logger.Debug($"{LogTag} 输出订阅者异常: {ex.Message}", nameof(HandleLine)); }
    }

    private async Task WatchExitAsync(Process proc, CancellationToken ct)
    {
        try
        {
            // Runs until the process exits or SafeKillAsync cancels ct. On its own exit the
            // waiting command gets int.MinValue, and Stopped carries the stderr tail or the exit
            // code.
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;
            string tail = _stderrTail.ToString().Trim();
            string msg = string.IsNullOrWhiteSpace(tail) ? $"会话已退出（code={SafeExitCode(proc)}）。" : tail;
            lock (_sync)
            {
                _pendingDone?.TrySetResult(int.MinValue);
                ClearPendingLocked();
            }
            SetState(TerminalState.Stopped, msg);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Logger.Debug($"{LogTag} 退出监视异常: {ex.Message}", nameof(WatchExitAsync)); }
    }

    private static int SafeExitCode(Process p)
    {
        // ExitCode throws when it cannot be read; -1 is reported instead.
        try { return p.ExitCode; } catch { return -1; }
    }

    #endregion

    private void ClearPendingLocked()
    {
        _pendingMarker = null;
        _pendingDone = null;
        _pendingOut = null;
        _pendingErr = null;
    }

    private void SetState(TerminalState state, string? detail = null)
    {
        // Repeating the same state without detail raises nothing; any detail always raises the
        // event.
        if (State == state && detail == null) return;
        State = state;
        try { StateChanged?.Invoke(this, new TerminalStateEventArgs(state, detail)); }
        catch (Exception ex) { Logger.Debug($"{LogTag} 状态订阅者异常: {ex.Message}", nameof(SetState)); }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once; the first stops the session and then disposes both gates.
        if (_disposed) return;
        _disposed = true;
        await StopAsync().ConfigureAwait(false);
        _runGate.Dispose();
        _startGate.Dispose();
    }
}
