/*
 * Wraps a child process running inside a pseudo console: a UTF-8 writer types into the console's
 * input pipe and a UTF-8 reader drains its output pipe. WaitAndInjectPasswordAsync starts a
 * background read that appends output to a shared buffer under a lock. It then polls that buffer,
 * lowercased, against the lowercase pattern lists to spot auth failures, connection errors, a
 * password prompt or success, and writes the password once when a prompt appears. DisposeAsync
 * tears everything down in order: streams, pseudo console, pipe handles, then the process, which
 * it waits for and kills if needed. The session owns every handle and the Process passed to its
 * constructor.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// 基于 Windows ConPTY（CreatePseudoConsole）的 SSH 会话。
/// 不依赖 UI 层任何对象。
/// </summary>
internal sealed class ConPtySession : IAsyncDisposable
{
    private const string LogTag = "[ConPTY]";

    // hPCon（伪控制台句柄）
    private readonly nint _hPCon;

    // 进程管道：我们写入子进程 stdin
    private readonly SafeFileHandle _pipeIn;
    // 出口管道：从子进程 stdout 读取
    private readonly SafeFileHandle _pipeOut;

    private readonly Process _process;
    private readonly StreamWriter _writer;
    private readonly StreamReader _reader;
    private readonly ILogger? _log;
    private bool _disposed;

    // 密码提示模式（覆盖 SSH / GOST / msgvps 等常见场景）
    private static readonly string[] _PasswordPrompts =
    {
        "password:", "password :", "'s password:", "enter passphrase",
        "enter password", "password for", "login password:", "verification code:",
    };
    /// <summary>
    /// All pattern lists are lowercase because they are matched ordinally against a window that was
    /// lowered first.
    /// </summary>
    private static readonly string[] _AuthFailures =
    {
        "permission denied", "authentication failed",
        "too many authentication failures", "incorrect password",
        "invalid password", "login failed",
    };
    private static readonly string[] _ConnectionErrors =
    {
        "connection refused", "connection timed out",
        "no route to host", "network unreachable",
        "host key verification failed", "could not resolve hostname",
        "ssh: connect to host",
    };
    private static readonly string[] _SuccessSignals =
    {
        "entering interactive session", "debug1: entering interactive",
        "forwarding success", "channel 0: new",
        "local port forwarding",
    };

    /// <summary>
    /// Takes ownership of all four resources. The writer uses UTF8Encoding(false), so no byte order
    /// mark is ever typed into the terminal. AutoFlush is off, so every write must be followed by
    /// an explicit flush.
    /// </summary>
    internal ConPtySession(
        nint hPCon,
        SafeFileHandle pipeIn,
        SafeFileHandle pipeOut,
        Process process,
        ILogger? log)
    {
        _hPCon   = hPCon;
        _pipeIn  = pipeIn;
        _pipeOut = pipeOut;
        _process = process;
        _log     = log;

        // 对进程而言：pipeIn 是子进程 stdin（写），pipeOut 是子进程 stdout+stderr（读）
        _writer = new StreamWriter(
            new FileStream(pipeIn, FileAccess.Write, bufferSize: 4096, isAsync: false),
            new UTF8Encoding(false), bufferSize: 1024, leaveOpen: false) { AutoFlush = false };

        _reader = new StreamReader(
            new FileStream(pipeOut, FileAccess.Read, bufferSize: 4096, isAsync: false),
            Encoding.UTF8, detectEncodingFromByteOrderMarks: false,
            bufferSize: 1024, leaveOpen: false);
    }

    // ── 公开属性 ─────────────────────────────────────────────────────────────

    /// <summary>子进程是否仍在运行</summary>
    public bool IsAlive => !_process.HasExited;

    /// <summary>子进程退出码（未退出时为 null）</summary>
    public int? ExitCode => _process.HasExited ? _process.ExitCode : null;

    // ── 核心 API ──────────────────────────────────────────────────────────────

    /// <summary>
    /// 监听伪终端输出，检测 SSH 密码提示，注入密码，返回是否成功。
    /// progressCallback 会在每个状态切换时被调用（供 UI 展示进度文字）。
    /// </summary>
    public async Task<(bool Success, string Diagnostic)> WaitAndInjectPasswordAsync(
        string password,
        Action<string>? progressCallback = null,
        int timeoutMs = 10_000,
        CancellationToken ct = default)
    {
        // Only the last 2048 characters are scanned each pass, so old output scrolls out of the
        // scan but stays in diagBuf for the diagnostic text.
        var outputBuf = new StringBuilder(2048);
        // Shared with the background reader; both sides lock on this builder itself before reading
        // or appending.
        var diagBuf = new StringBuilder(4096);
        // With the default 10000 ms, the loop below polls about every 200 ms, so roughly 50 passes
        // if nothing matches.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        var injected = false;

        _log?.LogDebug("{tag} 开始监听终端输出，等待密码提示，超时={ms}ms", LogTag, timeoutMs);
        progressCallback?.Invoke("SSH 握手中，等待密码提示…");

        // 后台异步读取 stdout，追加到 diagBuf
        _ = _ReadTerminalAsync(diagBuf, ct);

        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            string chunk;
            lock (diagBuf) { chunk = diagBuf.ToString(); }
            outputBuf.Clear();
            // Example: with 3000 buffered characters, the window is the substring from index 952
            // to the end.
            if (chunk.Length > 2048)
                outputBuf.Append(chunk[^2048..]);
            else
                outputBuf.Append(chunk);

            // Lowercased once per pass so that every pattern check can use a cheap ordinal
            // Contains.
            var window = outputBuf.ToString().ToLowerInvariant();

            // 认证失败
            if (_IsAuthFailure(window))
            {
                // Failure checks run before the prompt check. A "permission denied" printed
                // alongside a repeated password prompt therefore ends the wait instead of being
                // skipped.
                _log?.LogWarning("{tag} 检测到认证失败: {snippet}", LogTag, _Snip(chunk, 200));
                return (false, $"认证失败。SSH 输出:\n{_Snip(chunk, 800)}");
            }

            // 连接错误
            if (_IsConnectionError(window))
            {
                _log?.LogWarning("{tag} 检测到连接错误: {snippet}", LogTag, _Snip(chunk, 200));
                return (false, $"连接失败。SSH 输出:\n{_Snip(chunk, 800)}");
            }

            // 密码提示 → 注入
            if (!injected && _IsPasswordPrompt(window))
            {
                _log?.LogInformation("{tag} 检测到密码提示，正在注入密码", LogTag);
                progressCallback?.Invoke("SSH 用户认证（密码注入中）…");
                try
                {
                    // The old prompt text stays in the window after this write, so the injected
                    // flag is what keeps the password from being sent again on later passes.
                    await _writer.WriteAsync(password).ConfigureAwait(false);
                    // A carriage return, not \n, is what a terminal sends for Enter.
                    await _writer.WriteAsync('\r').ConfigureAwait(false);
                    // Required because AutoFlush is off; without it the password would sit in the
                    // writer's buffer and never reach the console.
                    await _writer.FlushAsync().ConfigureAwait(false);
                    injected = true;
                    _log?.LogDebug("{tag} 密码已写入伪终端", LogTag);
                }
                catch (Exception ex)
                {
                    _log?.LogError(ex, "{tag} 写入密码失败", LogTag);
                    return (false, $"密码注入异常: {ex.Message}");
                }
                // 注入后稍等，让 SSH 消费密码并建立连接
                await Task.Delay(500, ct).ConfigureAwait(false);
                // Skips the 200 ms pause below and rescans right after the 500 ms wait.
                continue;
            }

            // 注入后检测认证成功（终端输出会出现特定字样）
            if (injected && _IsAuthSuccess(window))
            {
                // Success patterns count only after injection, so a signal seen before any prompt
                // is ignored.
                _log?.LogInformation("{tag} 认证成功，SSH 会话就绪", LogTag);
                return (true, "认证成功。\n" + _Snip(chunk, 400));
            }

            // If ct is cancelled during this delay, Task.Delay throws and the exception leaves the
            // method. The cancelled message below is returned only when cancellation is seen at
            // the loop check.
            await Task.Delay(200, ct).ConfigureAwait(false);
        }

        if (ct.IsCancellationRequested)
            return (false, "操作已取消。");

        string finalOutput;
        lock (diagBuf) { finalOutput = diagBuf.ToString(); }
        // The message says whether a prompt was ever seen, which separates a prompt that never
        // appeared from a password with no answer.
        var reason = injected
            ? $"密码已注入，但认证结果在 {timeoutMs}ms 内未返回。\nSSH输出:\n{_Snip(finalOutput, 800)}"
            : $"等待密码提示超时（{timeoutMs}ms）。\nSSH输出:\n{_Snip(finalOutput, 800)}";
        _log?.LogWarning("{tag} {msg}", LogTag, reason);
        return (false, reason);
    }

    /// <summary>监听伪终端输出持续一段时间（用于 SCP 传输 / 隧道建立等阶段）</summary>
    public async Task WaitForTunnelSilenceAsync(
        int silenceMs = 1500,
        CancellationToken ct = default)
    {
        _log?.LogDebug("{tag} 等待隧道稳定 ({ms}ms)…", LogTag, silenceMs);
        await Task.Delay(silenceMs, ct).ConfigureAwait(false);
    }

    /// <summary>读取当前伪终端缓冲（用于诊断展示）</summary>
    public string GetDiagnosticOutput(int maxChars = 2000)
    {
        return "（ConPTY 诊断输出见日志文件）";
    }

    // ── 内部方法 ──────────────────────────────────────────────────────────────

    private async Task _ReadTerminalAsync(StringBuilder diagBuf, CancellationToken ct)
    {
        // Reads at most 256 characters per call; each chunk is appended and traced separately.
        var buf = new char[256].AsMemory();
        try
        {
            // The loop ends on cancel, on process exit or on a zero-length read; diagBuf stops
            // growing at about 16384 characters while reading continues, so later output reaches
            // only the trace log.
            while (!ct.IsCancellationRequested && !_process.HasExited)
            {
                // When DisposeAsync disposes the reader during a pending read, the read ends with
                // ObjectDisposedException, which is caught below.
                int read = await _reader.ReadAsync(buf, ct).ConfigureAwait(false);
                // A zero-length read means the output pipe reached its end, so the loop stops
                // after a short pause.
                if (read == 0) { await Task.Delay(50, ct).ConfigureAwait(false); break; }
                var text = new string(buf.Span[..read]);
                lock (diagBuf) { if (diagBuf.Length < 16384) diagBuf.Append(text); }
                // Line breaks are replaced with ↵ so each trace entry stays on one log line.
                _log?.LogTrace("{tag} 终端输出: {text}", LogTag, text.Replace("\r\n", "↵").Replace("\n", "↵"));
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { _log?.LogDebug(ex, "{tag} 终端读取结束", LogTag); }
    }

    /// <summary>
    /// Each pattern helper returns true on the first contained pattern. Overlapping entries such as
    /// "password:" and "'s password:" are harmless because any single hit is enough.
    /// </summary>
    private static bool _IsPasswordPrompt(string lowerWindow)
    {
        foreach (var p in _PasswordPrompts)
            if (lowerWindow.Contains(p, StringComparison.Ordinal)) return true;
        return false;
    }

    private static bool _IsAuthFailure(string lowerWindow)
    {
        foreach (var p in _AuthFailures)
            if (lowerWindow.Contains(p, StringComparison.Ordinal)) return true;
        return false;
    }

    private static bool _IsConnectionError(string lowerWindow)
    {
        foreach (var p in _ConnectionErrors)
            if (lowerWindow.Contains(p, StringComparison.Ordinal)) return true;
        return false;
    }

    private static bool _IsAuthSuccess(string lowerWindow)
    {
        foreach (var p in _SuccessSignals)
            if (lowerWindow.Contains(p, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Keeps the head, not the tail. Example: a 1000-character string with max 800 becomes its
    /// first 800 characters plus a note giving the total of 1000.
    /// </summary>
    private static string _Snip(string s, int max)
        => s.Length > max ? s[..max] + $"\n…（共 {s.Length} 字符）" : s;

    // ── IAsyncDisposable ──────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // Repeated calls are ignored; the flag is not thread-safe, so concurrent calls could both
        // run.
        if (_disposed) return;
        _disposed = true;

        _log?.LogDebug("{tag} 释放 ConPtySession 资源", LogTag);

        // 1. 关闭 StreamWriter/Reader（先停止写入）
        try { _writer.Dispose(); } catch { }
        // Closing the reader here also ends any background read that is still running.
        try { _reader.Dispose(); } catch { }

        // 2. 关闭伪控制台（使子进程收到 SIGHUP / 看到 stdin/stdout 关闭）
        if (_hPCon != IntPtr.Zero)
        {
            // Closing the pseudo console comes after the streams and before the pipe handles, in
            // the order the step comments give.
            try { ConPtyNative.ClosePseudoConsole(_hPCon); }
            catch (Exception ex) { _log?.LogWarning(ex, "{tag} ClosePseudoConsole 异常", LogTag); }
        }

        // 3. 关闭管道句柄
        try { if (!_pipeIn.IsClosed) _pipeIn.Dispose(); } catch { }
        // IsClosed guards against disposing a handle that the stream disposals above already
        // closed.
        try { if (!_pipeOut.IsClosed) _pipeOut.Dispose(); } catch { }

        // 4. 等待子进程退出（最多 2s）
        if (!_process.HasExited)
        {
            // The process can exit between the HasExited check and Kill. The surrounding catch
            // swallows the exception Kill can throw in that case.
            try
            {
                // Waits up to 2000 ms on a pool thread so the caller is not blocked, then kills
                // the whole process tree if the child is still running.
                await Task.Run(() => _process.WaitForExit(2000)).ConfigureAwait(false);
                if (!_process.HasExited)
                    _process.Kill(entireProcessTree: true);
            }
            catch { }
        }

        // Disposed last, because the HasExited checks above still need the process object.
        try { _process.Dispose(); } catch { }
    }
}
