/*
 * Keeps one OpenSSH master connection per user, host and port, and opens local port forwards
 * through it by running short-lived ssh -O commands against a control socket file in the temp
 * directory. GetOrCreate hands out the shared instance from a static registry, and EstablishAsync
 * must reach Ready before ForwardPortAsync will do anything. EstablishAsync, StopAsync and
 * CheckHealthAsync serialize on one semaphore, while ForwardPortAsync holds it only to read the
 * state and may mark the master Stale on failure. Password logins pass the secret through a
 * temporary askpass batch file and password file that are deleted once the start fails or the
 * socket wait ends.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using Microsoft.Win32.SafeHandles;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

// ══════════════════════════════════════════════════════════════════════════════
//  SshControlMasterService
//
//  One instance per SSH server session.
//
//  Lifecycle
//  ----------
//  1. EstablishAsync()  — spawn ssh.exe as master, wait for ControlPath socket.
//  2. ForwardPortAsync() — for each tunnel, run a zero-spawn "ssh -O forward"
//                          first; fall back to full spawn if mux fails.
//  3. StopAsync()       — ssh -O exit; terminate master process.
//
//  ControlMaster survives tunnel stop/start (ControlPersist=60).
//  If multiple tunnels share the same SSH server they all reuse one TCP connection.
// ══════════════════════════════════════════════════════════════════════════════

public sealed record ControlMasterForwardResult
{
    /// <summary>
    /// False on every failure path; the other fields then carry the reason and the time spent so
    /// far.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>
    /// Set only on success; failed results leave it at 0.
    /// </summary>
    public int LocalPort { get; init; }
    /// <summary>
    /// Milliseconds since ForwardPortAsync began, including the lock wait, the ssh -O run and the
    /// port probe.
    /// </summary>
    public long ElapsedMs { get; init; }
    public string? FailReason { get; init; }
}

/// <summary>
/// Instances come only from GetOrCreate because the constructor is private, and the constructor
/// only fixes identity and the socket path, so no ssh process exists until EstablishAsync runs.
/// </summary>
public sealed class SshControlMasterService : IAsyncDisposable
{
    // ── Diagnostics ───────────────────────────────────────────────────────────

    private const string LogTag = "[CtrlMaster]";

    // ── Instance identity ─────────────────────────────────────────────────────

    public string Host { get; }
    public int Port { get; }
    public string User { get; }
    public string SshExe { get; }
    public string ControlPath { get; }
    /// <summary>
    /// Read without the lock; the backing field is volatile, so readers see the latest write.
    /// </summary>
    public ControlMasterState State => _state;

    // ── Internal state ────────────────────────────────────────────────────────

    private volatile ControlMasterState _state = ControlMasterState.None;
    /// <summary>
    /// Single-slot semaphore and not reentrant, so the private helpers called while it is held
    /// never wait on it again.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// The running ssh -M process; _KillMaster disposes it and resets it to null.
    /// </summary>
    private Process? _masterProcess;
    /// <summary>
    /// Set by the first DisposeAsync so later calls return at once.
    /// </summary>
    private bool _disposed;

    // ── Static registry: one master per SSH endpoint ──────────────────────────

    private static readonly ConcurrentDictionary<string, SshControlMasterService> _registry
        = new(StringComparer.OrdinalIgnoreCase);

    // ── ControlMaster supported? (OpenSSH >= 8.9) ─────────────────────────────

    public static bool IsSupported { get; } = _DetectSupport();

    /// <summary>
    /// Computed once for IsSupported. Example: a banner containing OpenSSH_for_Windows_8.9p1 gives
    /// major 8, minor 9 and true; 9.5 passes on the major alone; 8.8 gives false. A banner without
    /// the OpenSSH_for_Windows_ prefix, no ssh.exe found, or any exception also gives false.
    /// </summary>
    private static bool _DetectSupport()
    {
        // On non-Windows we consider it supported (Linux/macOS default OpenSSH >= 7.x).
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return true;

        try
        {
            // Probes the ssh.exe found on disk, not the SshExe later passed to GetOrCreate.
            var ssh = _FindOpenSsh();
            if (ssh is null) return false;

            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName               = ssh,
                Arguments              = "-V",
                UseShellExecute        = false,
                RedirectStandardError  = true,
                RedirectStandardOutput = true,
                CreateNoWindow         = true
            });
            // ssh -V prints its banner to stderr, so both streams are read and joined before
            // matching.
            var output = (proc?.StandardError.ReadToEnd() ?? "")
                       + (proc?.StandardOutput.ReadToEnd() ?? "");
            proc?.WaitForExit(3_000);

            // Windows OpenSSH emits e.g. "OpenSSH_for_Windows_8.9p1" or "_9.5p2"
            var m = Regex.Match(output, @"OpenSSH_for_Windows_(\d+)\.(\d+)", RegexOptions.IgnoreCase);
            if (!m.Success) return false;

            int major = int.Parse(m.Groups[1].Value);
            int minor = int.Parse(m.Groups[2].Value);
            bool supported = major > 8 || (major == 8 && minor >= 9);
            SpryLogger.Instance.Debug(LogTag,
                $"OpenSSH version: {output.Trim()}  ControlMaster supported={supported}");
            return supported;
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(LogTag, "ControlMaster support check failed: " + ex.Message);
            return false;
        }
    }

    // ── Static factory / registry access ─────────────────────────────────────

    /// <summary>
    /// Return (or create) the singleton ControlMasterService for the given SSH endpoint.
    /// </summary>
    public static SshControlMasterService GetOrCreate(
        string host, int port, string user, string sshExe)
    {
        var key = _MakeKey(host, port, user);
        // For an existing key the sshExe argument is ignored. Under contention GetOrAdd may build
        // an extra instance and drop it, which starts nothing because the constructor launches no
        // process.
        return _registry.GetOrAdd(key, _ => new SshControlMasterService(host, port, user, sshExe));
    }

    /// <summary>Remove and dispose the master for this endpoint (call before disconnect).</summary>
    public static async Task DisposeAndRemoveAsync(string host, int port, string user)
    {
        // Removing before disposing means a GetOrCreate that follows builds a fresh instance
        // instead of returning the stopped one.
        var key = _MakeKey(host, port, user);
        if (_registry.TryRemove(key, out var master))
            await master.DisposeAsync().ConfigureAwait(false);
    }

    // ── Constructor ───────────────────────────────────────────────────────────

    private SshControlMasterService(string host, int port, string user, string sshExe)
    {
        Host        = host;
        Port        = port;
        User        = user;
        SshExe      = sshExe;
        // Derived only from the endpoint, so every instance for the same user, host and port
        // points at the same socket file.
        ControlPath = _BuildControlPath(host, port, user);
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  Establish ControlMaster
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Spawn the ssh master process and wait for the ControlPath socket to appear.
    /// Idempotent — returns true immediately if already Ready.
    /// </summary>
    public async Task<(bool ok, string? error)> EstablishAsync(
        string?      password,
        SshAuthType  authType,
        string?      keyPath,
        CancellationToken ct = default)
    {
        // Checked before taking the lock; the state becomes Unsupported and no process is started.
        if (!IsSupported)
        {
            _state = ControlMasterState.Unsupported;
            return (false, "ControlMaster 不支持（OpenSSH < 8.9）");
        }

        // Done before the lock, so rejected input changes no state. Host and user go onto the
        // command line unquoted, so a leading dash, whitespace or a quote is refused; the key path
        // is later wrapped in quotes, so only a quote is refused there.
        if (!_IsSafeArg(Host) || !_IsSafeArg(User) || (keyPath != null && keyPath.Contains('"')))
            return (false, "SSH 连接参数包含非法字符");

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Already up and healthy?
            if (_state == ControlMasterState.Ready)
            {
                // A Ready state is confirmed with ssh -O check; a master that does not answer is
                // killed and replaced.
                bool alive = await _CheckHealthAsync(ct).ConfigureAwait(false);
                if (alive)
                {
                    SpryLogger.Instance.Debug(LogTag,
                        $"ControlMaster already ready for {User}@{Host}:{Port}");
                    return (true, null);
                }
                // stale — fall through and spawn a fresh master
                _state = ControlMasterState.Stale;
                _KillMaster();
            }

            _state = ControlMasterState.Starting;
            SpryLogger.Instance.Info(LogTag,
                $"Establishing ControlMaster: {User}@{Host}:{Port}  path={ControlPath}");

            // Remove stale socket.
            _TryDeleteSocket();

            // -M makes this process the master and -N runs no remote command; the per-auth options
            // are chosen in _BuildMasterArgs.
            var args = _BuildMasterArgs(authType, keyPath);
            SpryLogger.Instance.Debug(LogTag, "ssh args: " + args);

            // Stdin is redirected only for password logins; stdout and stderr are redirected and
            // drained below.
            var psi = new ProcessStartInfo
            {
                FileName               = SshExe,
                Arguments              = args,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                RedirectStandardInput  = authType == SshAuthType.Password,
            };

            var authToken = password;

            // Write password to temp file if needed (StdinInput can't always be used
            // because ControlPath needs some startup output first).
            string? askpassToken = null;
            // With Password auth and a null password no askpass is set up, leaving ssh with only
            // the redirected stdin.
            if (authType == SshAuthType.Password && authToken is not null)
            {
                askpassToken = _CreateAskpassToken(authToken);
                // The token is batFile|pwFile; the first part is the batch file ssh runs to obtain
                // the password.
                var parts = askpassToken.Split('|');
                psi.EnvironmentVariables["SSH_ASKPASS"]         = parts[0];
                // force tells ssh to use the askpass program for the prompt whether or not a
                // terminal is present.
                psi.EnvironmentVariables["SSH_ASKPASS_REQUIRE"] = "force";
                psi.EnvironmentVariables["DISPLAY"]             = "dummy";
            }

            Process? proc;
            try
            {
                proc = Process.Start(psi);
            }
            catch (Exception ex)
            {
                // Back to None so a later EstablishAsync starts over from scratch.
                _state = ControlMasterState.None;
                // On every failed start the token files are deleted at once, because the cleanup
                // after the socket wait below is only reached after a successful start.
                if (askpassToken != null) _DeleteAskpassToken(askpassToken);
                return (false, "无法启动 ssh.exe: " + ex.Message);
            }

            if (proc == null)
            {
                _state = ControlMasterState.None;
                if (askpassToken != null) _DeleteAskpassToken(askpassToken);
                return (false, "ssh.exe 进程启动失败");
            }

            // Askpass temp files are deleted once the socket wait below ends, i.e. after the
            // master has authenticated or failed (ControlMaster keeps the session alive).

            proc.ErrorDataReceived += (_, ev) =>
            {
                if (ev.Data != null)
                    SpryLogger.Instance.Debug(LogTag, "ssh stderr: " + ev.Data);
            };
            // Both streams are read asynchronously so the long-running master does not stall on a
            // full pipe; with LogLevel=VERBOSE the stderr lines in the debug log include the
            // authentication steps.
            proc.BeginErrorReadLine();
            proc.OutputDataReceived += (_, __) => { };
            proc.BeginOutputReadLine();
            // Stored before the wait so _WaitForSocketAsync can notice an early exit and
            // _KillMaster can clean up.
            _masterProcess = proc;

            // Wait up to 12 s for the ControlPath socket to appear.
            bool sockOk;
            // The finally removes the password files on success, timeout, early exit and
            // cancellation alike.
            try { sockOk = await _WaitForSocketAsync(timeoutMs: 12_000, ct).ConfigureAwait(false); }
            finally { if (askpassToken != null) _DeleteAskpassToken(askpassToken); }
            if (!sockOk)
            {
                // Read before _KillMaster disposes the process; it selects the message, since an
                // exit code means ssh quit on its own and none means the 12 s wait ran out.
                int? exitCode = proc.HasExited ? (int?)proc.ExitCode : null;
                _KillMaster();
                _state = ControlMasterState.None;
                string reason = exitCode.HasValue
                    ? $"ssh.exe 退出码 {exitCode} — 请检查认证配置"
                    : "ControlPath socket 在 12s 内未出现: " + ControlPath;
                return (false, reason);
            }

            // Smoke-test the socket.
            bool healthy = await _CheckHealthAsync(ct).ConfigureAwait(false);
            // A socket file alone is not taken as proof; ssh -O check must also succeed.
            if (!healthy)
            {
                _KillMaster();
                _state = ControlMasterState.None;
                return (false, "ControlMaster socket check 失败");
            }

            _state = ControlMasterState.Ready;
            SpryLogger.Instance.Info(LogTag,
                $"ControlMaster ready: {User}@{Host}:{Port}  path={ControlPath}");
            return (true, null);
        }
        finally
        {
            _lock.Release();
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  Forward a port via the existing ControlMaster (zero auth, zero latency)
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>
    /// Ask the running ControlMaster to open a local-port forward via "-O forward".
    /// This takes >50ms instead of 2-15 s because no new SSH session is spawned.
    /// </summary>
    public async Task<ControlMasterForwardResult> ForwardPortAsync(
        int localPort, int remotePort,
        string remoteHost = "127.0.0.1",
        int probeTimeoutMs = 8000,
        CancellationToken ct = default)
    {
        // Started before the lock wait, so ElapsedMs includes time queued behind EstablishAsync or
        // StopAsync.
        var sw = Stopwatch.StartNew();

        // The lock is held only for the snapshot; the forward itself runs unlocked, so StopAsync
        // can run at the same time.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        ControlMasterState snap;
        try { snap = _state; }
        finally { _lock.Release(); }

        if (snap != ControlMasterState.Ready)
        {
            return new ControlMasterForwardResult
            {
                Success   = false,
                ElapsedMs = sw.ElapsedMilliseconds,
                FailReason= $"ControlMaster 未就绪（当前状态: {snap}）"
            };
        }

        if (!_IsSafeArg(remoteHost))
        {
            return new ControlMasterForwardResult
            {
                Success   = false,
                ElapsedMs = sw.ElapsedMilliseconds,
                FailReason= "远程主机名包含非法字符"
            };
        }

        SpryLogger.Instance.Info(LogTag,
            $"MuxForward: localhost:{localPort} → {remoteHost}:{remotePort} via {User}@{Host}:{Port}");

        // -O forward opens a local port forward on the EXISTING session — no new TCP.
        var args = $"-O forward -L {localPort}:{remoteHost}:{remotePort}" +
                   $" -o ControlPath=\"{ControlPath}\"" +
                   $" -p {Port} {User}@{Host}";

        SpryLogger.Instance.Debug(LogTag, "ssh mux args: " + args);

        var psi = new ProcessStartInfo
        {
            FileName               = SshExe,
            Arguments              = args,
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
        };

        Process? proc;
        int seExit;
        try   { proc = Process.Start(psi); }
        catch (Exception ex)
        {
            return new ControlMasterForwardResult
            {
                Success   = false,
                ElapsedMs = sw.ElapsedMilliseconds,
                FailReason= "ssh mux 启动失败: " + ex.Message
            };
        }

        if (proc == null)
        {
            return new ControlMasterForwardResult
            {
                Success   = false,
                ElapsedMs = sw.ElapsedMilliseconds,
                FailReason= "ssh mux 进程启动失败"
            };
        }

        // A process still running after the wait is killed and counted as a failed forward.
        bool exited = proc.WaitForExit(5_000);
        // Kill failures are ignored; the exit code is then taken as -1.
        if (!exited) { try { proc.Kill(); } catch { } }
        // -1 marks the timeout case, so it lands in the failure branch below.
        seExit = exited ? proc.ExitCode : -1;
        proc.Dispose();

        // Any non-zero exit marks the whole master Stale without taking the lock, so the next
        // EstablishAsync re-checks and respawns it; choosing a fallback is left to the caller.
        if (seExit != 0)
        {
            // Socket might be stale — mark and let caller decide if fallback is OK.
            _state = ControlMasterState.Stale;
            return new ControlMasterForwardResult
            {
                Success   = false,
                ElapsedMs = sw.ElapsedMilliseconds,
                FailReason= $"ssh -O forward 失败（退出码 {seExit}）。ControlMaster 已标记 Stale。"
            };
        }

        // Verify the local port is actually listening.
        bool portReady = await _ProbeLocalPortAsync(localPort, probeTimeoutMs, ct).ConfigureAwait(false);
        // ElapsedMs in the results below also covers the probe.
        sw.Stop();

        // A failed probe after a successful -O forward leaves the state at Ready.
        if (!portReady)
        {
            return new ControlMasterForwardResult
            {
                Success   = false,
                ElapsedMs = sw.ElapsedMilliseconds,
                FailReason= $"端口 {localPort} 在 {probeTimeoutMs}ms 内未就绪"
            };
        }

        SpryLogger.Instance.Info(LogTag,
            $"MuxForward ready in {sw.ElapsedMilliseconds}ms  localPort={localPort}");

        return new ControlMasterForwardResult
        {
            Success   = true,
            LocalPort = localPort,
            ElapsedMs = sw.ElapsedMilliseconds
        };
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  Stop ControlMaster
    // ══════════════════════════════════════════════════════════════════════════

    public async Task StopAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // None and Stopped mean there is no master to end; every other state, including
            // Unsupported and Stale, runs the shutdown.
            if (_state == ControlMasterState.None || _state == ControlMasterState.Stopped)
                return;

            SpryLogger.Instance.Info(LogTag, $"Stopping ControlMaster for {User}@{Host}:{Port}");

            // Ask ssh master to exit via mux protocol.
            try
            {
                // -O exit asks the master over its socket to close; failures and the 3 s limit are
                // ignored because the kill below follows either way.
                var args = $"-O exit -o ControlPath=\"{ControlPath}\" -p {Port} {User}@{Host}";
                var psi  = new ProcessStartInfo
                {
                    FileName               = SshExe,
                    Arguments              = args,
                    UseShellExecute        = false,
                    CreateNoWindow         = true,
                    RedirectStandardError  = true,
                    RedirectStandardOutput = true
                };
                using var p = Process.Start(psi);
                p?.WaitForExit(3_000);
            }
            catch { /* best-effort */ }

            // Kills the process tree even if -O exit worked, then removes the socket file so the
            // next EstablishAsync finds no leftover.
            _KillMaster();
            _TryDeleteSocket();
            _state = ControlMasterState.Stopped;
        }
        finally
        {
            _lock.Release();
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  Health check
    // ══════════════════════════════════════════════════════════════════════════

    /// <summary>Check whether the ControlMaster socket is up (runs "ssh -O check").</summary>
    public async Task<bool> CheckHealthAsync(CancellationToken ct = default)
    {
        // Holds the lock so the check cannot overlap an establish or stop; the result does not
        // change State.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try   { return await _CheckHealthAsync(ct).ConfigureAwait(false); }
        finally { _lock.Release(); }
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  IAsyncDisposable
    // ══════════════════════════════════════════════════════════════════════════

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        await StopAsync().ConfigureAwait(false);
        // After this, any call on the instance that waits on the lock throws
        // ObjectDisposedException.
        _lock.Dispose();
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  Private helpers
    // ══════════════════════════════════════════════════════════════════════════

    private async Task<bool> _CheckHealthAsync(CancellationToken ct)
    {
        // A missing socket file returns false without starting ssh.
        if (!File.Exists(ControlPath)) return false;
        try
        {
            var args = $"-O check -o ControlPath=\"{ControlPath}\" -p {Port} {User}@{Host}";
            var psi  = new ProcessStartInfo
            {
                FileName               = SshExe,
                Arguments              = args,
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardError  = true,
                RedirectStandardOutput = true
            };
            using var p = Process.Start(psi);
            if (p is null) return false;

            // WaitForExit runs on a pool thread so the 3 s delay can race it; cancelling ct ends
            // the delay early, which leads to the kill branch.
            var tcs   = Task.Run(() => p.WaitForExit(), ct);
            var timeout = Task.Delay(3_000, ct);
            await Task.WhenAny(tcs, timeout).ConfigureAwait(false);
            // Still running means timeout or cancellation; the process is killed and the master
            // counts as dead.
            if (!p.HasExited) { p.Kill(); return false; }

            // Exit code 0 is the only value taken as alive.
            bool alive = p.ExitCode == 0;
            SpryLogger.Instance.Debug(LogTag,
                $"ControlMaster health check: exitCode={p.ExitCode}  alive={alive}");
            return alive;
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Debug(LogTag, "ControlMaster health check exception: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Polls every 200 ms for the socket file until timeoutMs passes, so 12 000 ms gives about 60
    /// checks. Returns true as soon as the file exists and false early if the master has exited.
    /// Cancellation seen at the top of a pass throws, while cancellation during the delay returns
    /// false.
    /// </summary>
    private async Task<bool> _WaitForSocketAsync(int timeoutMs, CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(ControlPath)) return true;
            if (_masterProcess is { HasExited: true })
            {
                SpryLogger.Instance.Warn(LogTag,
                    $"ControlMaster process exited early: code={_masterProcess.ExitCode}");
                return false;
            }
            try   { await Task.Delay(200, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return false; }
        }
        SpryLogger.Instance.Warn(LogTag,
            $"ControlMaster socket did not appear within {timeoutMs}ms at: {ControlPath}");
        return false;
    }

    /// <summary>
    /// Kills the whole process tree, waits up to 2 s, and in the finally disposes and clears
    /// _masterProcess, so a second call returns at the null check.
    /// </summary>
    private void _KillMaster()
    {
        if (_masterProcess is null) return;
        try
        {
            if (!_masterProcess.HasExited)
                _masterProcess.Kill(entireProcessTree: true);
            _masterProcess.WaitForExit(2_000);
        }
        catch { /* already exited */ }
        finally
        {
            _masterProcess.Dispose();
            _masterProcess = null;
        }
    }

    /// <summary>
    /// Errors are swallowed, so callers carry on even if the file stays.
    /// </summary>
    private void _TryDeleteSocket()
    {
        try { if (File.Exists(ControlPath)) File.Delete(ControlPath); }
        catch { /* may be locked */ }
    }

    /// <summary>
    /// ControlPersist=60 keeps the master running 60 s after its last client leaves, and
    /// ServerAliveInterval=15 with ServerAliveCountMax=3 drops a dead link after about 45 s of
    /// unanswered keepalives. Password logins use BatchMode=no so the askpass prompt may run; key
    /// and agent logins use BatchMode=yes so ssh fails instead of prompting.
    /// </summary>
    private string _BuildMasterArgs(SshAuthType authType, string? keyPath)
    {
        var sb = new StringBuilder();
        sb.Append($"-M -N -p {Port} {User}@{Host}");
        sb.Append($" -o ControlPath=\"{ControlPath}\"");
        sb.Append(" -o ControlPersist=60");
        sb.Append(" -o StrictHostKeyChecking=accept-new");
        sb.Append(" -o ServerAliveInterval=15");
        sb.Append(" -o ServerAliveCountMax=3");
        sb.Append(" -o ConnectTimeout=15");
        sb.Append(" -o LogLevel=VERBOSE");

        switch (authType)
        {
            case SshAuthType.Password:
                sb.Append(" -o BatchMode=no");
                sb.Append(" -o PasswordAuthentication=yes");
                sb.Append(" -o PubkeyAuthentication=no");
                sb.Append(" -o NumberOfPasswordPrompts=1");
                break;

            case SshAuthType.PrivateKey:
                if (keyPath != null)
                {
                    // Only paths containing a space are wrapped in quotes; paths containing a
                    // quote were already refused in EstablishAsync.
                    var quoted = keyPath.Contains(' ') ? "\"" + keyPath + "\"" : keyPath;
                    sb.Append($" -i {quoted}");
                }
                sb.Append(" -o BatchMode=yes");
                sb.Append(" -o PasswordAuthentication=no");
                break;

            case SshAuthType.SshAgent:
                sb.Append(" -o BatchMode=yes");
                break;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Null or empty passes. Otherwise the first character must not be '-' and no character may be
    /// whitespace or a double quote. Example: host.example passes, while -oProxyCommand=x and "a b"
    /// fail.
    /// </summary>
    private static bool _IsSafeArg(string? value)
        => string.IsNullOrEmpty(value)
           || (value[0] != '-' && !value.Any(ch => char.IsWhiteSpace(ch) || ch == '"'));

    private static async Task<bool> _ProbeLocalPortAsync(
        int port, int timeoutMs, CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync("127.0.0.1", port, ct).ConfigureAwait(false);
                return true;
            }
            catch
            {
                await Task.Delay(300, ct).ConfigureAwait(false);
            }
        }
        return false;
    }

    /// <summary>
    /// Characters other than letters, digits, dots and hyphens in the host become underscores, and
    /// the file sits in the current user's temp directory.
    /// </summary>
    private static string _BuildControlPath(string host, string port, string user)
    {
        // Safe filename chars for Windows temp.
        var safeHost = Regex.Replace(host, @"[^A-Za-z0-9.\-]", "_");
        // Dots are kept in the host but replaced in the user. Example: host "a.b" and user "x.y"
        // on port 22 give "brinotro_cm_a.b_22_x_y.sock".
        var safeUser = Regex.Replace(user, @"[^A-Za-z0-9\-]", "_");
        var name     = $"brinotro_cm_{safeHost}_{port}_{safeUser}.sock";
        return Path.Combine(Path.GetTempPath(), name);
    }

    private static string _BuildControlPath(string host, int port, string user)
        => _BuildControlPath(host, port.ToString(), user);

    private static string _MakeKey(string host, int port, string user)
        => $"{user}@{host}:{port}".ToLowerInvariant();

    /// <summary>
    /// Returns the first existing file from four fixed candidates, then ssh.exe in each PATH entry
    /// in order. PATH is split on ';', blank entries are skipped, entries that make Path.Combine
    /// throw are passed over, and null means none was found.
    /// </summary>
    private static string? _FindOpenSsh()
    {
        foreach (var root in new[]
        {
            @"C:\Windows\System32\OpenSSH\ssh.exe",
            @"C:\Windows\SysWOW64\OpenSSH\ssh.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh.exe"),
            @"C:\Program Files\Git\usr\bin\ssh.exe",
        })
        {
            if (File.Exists(root)) return root;
        }
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            try
            {
                var c = Path.Combine(dir.Trim(), "ssh.exe");
                if (File.Exists(c)) return c;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Writes the password to an owner-only temp file and a batch file that types it to stdout,
    /// which ssh reads as the askpass answer. GUID names keep concurrent logins apart. The returned
    /// token joins both paths with '|', batch file first, the format that EstablishAsync and
    /// _DeleteAskpassToken split.
    /// </summary>
    private static string _CreateAskpassToken(string password)
    {
        var tmpDir = Path.GetTempPath();

        var pwFile = Path.Combine(tmpDir, $"brinotro_cmpw_{Guid.NewGuid():N}.tmp");
        // No byte order mark, so the file holds only the password's bytes.
        _WriteOwnerOnlyFile(pwFile, password, new UTF8Encoding(false));

        var batFile = Path.Combine(tmpDir, $"brinotro_cmask_{Guid.NewGuid():N}.bat");
        // Quotes are doubled so the path stays one quoted argument to type.
        var batPath = pwFile.Replace("\"", "\"\"");
        File.WriteAllText(batFile,
            "@echo off\r\ntype \"" + batPath + "\"\r\n",
            Encoding.ASCII);

        return batFile + "|" + pwFile;
    }

    /// <summary>
    /// CreateNew throws if the file already exists, and FileShare.None blocks other opens during
    /// the write. Off Windows the file is created with owner read and write only; on Windows no
    /// mode is set.
    /// </summary>
    private static void _WriteOwnerOnlyFile(string path, string text, Encoding encoding)
    {
        var options = new FileStreamOptions
        {
            Mode   = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share  = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        using var fs     = new FileStream(path, options);
        using var writer = new StreamWriter(fs, encoding);
        writer.Write(text);
    }

    /// <summary>
    /// Deletes each '|'-separated path and ignores failures, so one missing file does not stop the
    /// other.
    /// </summary>
    private static void _DeleteAskpassToken(string token)
    {
        var parts = token.Split('|');
        foreach (var f in parts)
        {
            try { File.Delete(f); } catch { }
        }
    }
}
