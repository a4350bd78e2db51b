/*
 * Keeps a local TCP port forwarded to a remote OC endpoint through an ssh.exe child process.
 * StartAsync runs under a one-slot semaphore: it finds ssh.exe, builds the command line and, for
 * password auth, supplies the password through a temporary askpass batch file. It enters Tunneling
 * only once the local port accepts connections. A background monitor then probes the process and
 * the port, and relaunches ssh.exe with backoff when either fails. Every state change goes through
 * SetState, and StopAsync and DisposeAsync cancel the monitor before they kill the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

public sealed class SshTunnelService : IAsyncDisposable
{
    private const string Tag = "[SshTunnel]";
    /// <summary>
    /// The single live ssh.exe child. KillSshProcess disposes it and sets it to null, and the
    /// monitor reads null as a dead process.
    /// </summary>
    private Process? _sshProcess;
    /// <summary>
    /// Serializes StartAsync and StopAsync; the monitor loop and DisposeAsync do not take it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Created on each successful start. Cancelling it ends MonitorLoopAsync, and StopInternalAsync
    /// waits for _monitorTask before disposing it.
    /// </summary>
    private CancellationTokenSource? _runCts;
    private Task? _monitorTask;
    private bool _disposed;

    public OcSshConfig Config { get; }
    public SshTunnelState State { get; private set; } = SshTunnelState.Stopped;
    public string? LastError { get; private set; }

    public event EventHandler<SshTunnelStateChangedArgs>? StateChanged;

    public SshTunnelService(OcSshConfig config) { Config = config ?? throw new ArgumentNullException(nameof(config)); }

    public async Task<(bool Ok, string? Error)> StartAsync(CancellationToken ct = default)
    {
        if (_disposed) return (false, "SshTunnelService 已释放");
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A tunnel that is already up reports success. One that is still starting or restoring
            // is refused, so two starts cannot run over each other.
            if (State == SshTunnelState.Tunneling) return (true, null);
            if (State is SshTunnelState.Starting or SshTunnelState.Restoring) return (false, "SSH 隧道正在建立中，请稍候");
            SetState(SshTunnelState.Starting);
            LastError = null;
            string? sshExe = FindSshExecutable();
            if (sshExe == null)
            {
                LastError = "未找到 ssh.exe。请安装 Windows OpenSSH 客户端（设置→应用→可选功能）。";
                SetState(SshTunnelState.Failed, LastError);
                return (false, LastError);
            }
            SpryLogger.Instance.Info(Tag, $"ssh.exe = {sshExe} | 隧道: {Config.ToDisplayString()}");
            // Clears any leftover monitor and process, for example after Failed, so only one
            // monitor and one ssh.exe exist after this start.
            await StopInternalAsync().ConfigureAwait(false);
            var psi = BuildProcessStartInfo(sshExe);
            string? askpassScript = null;
            if (Config.AuthType == SshAuthType.Password)
            {
                string? plain = Config.DecryptPassword();
                if (string.IsNullOrEmpty(plain)) { LastError = "SSH 密码未配置或解密失败"; SetState(SshTunnelState.Failed, LastError); return (false, LastError); }
                askpassScript = CreateAskpassScript(plain);
                // The token has the form "bat|pw". Only the batch path goes to ssh; the password
                // file path is kept for TryDeleteAskpassToken.
                string askBat = askpassScript.Split('|')[0];
                psi.EnvironmentVariables["SSH_ASKPASS"]         = askBat;
                // force tells OpenSSH to use SSH_ASKPASS even when there is no terminal.
                psi.EnvironmentVariables["SSH_ASKPASS_REQUIRE"] = "force";
                psi.EnvironmentVariables["DISPLAY"]             = "dummy";
            }
            try
            {
                _sshProcess = Process.Start(psi);
                if (_sshProcess == null) { LastError = "无法启动 ssh.exe 进程"; SetState(SshTunnelState.Failed, LastError); return (false, LastError); }
                // A negative StabilizeMs is clamped to 0, which skips the wait. The probe below
                // then allows up to 10 s for the forward to come up.
                int stabMs = Math.Max(0, Config.StabilizeMs);
                if (stabMs > 0) await Task.Delay(stabMs, ct).ConfigureAwait(false);
                if (!await ProbeLocalPortAsync(Config.LocalBindPort, 10000, ct).ConfigureAwait(false))
                {
                    // If ssh.exe has already exited, the message reports its exit code. If it is
                    // still running, the message blames the unreachable port instead.
                    int? exitCode = TryGetExitCode(_sshProcess);
                    LastError = exitCode.HasValue ? $"SSH 隧道建立失败（ssh.exe 退出码 {exitCode}）。请检查主机/用户/密钥配置。" : $"SSH 隧道建立后本地端口 {Config.LocalBindPort} 不可达（超时 10s）。";
                    KillSshProcess();
                    SetState(SshTunnelState.Failed, LastError);
                    return (false, LastError);
                }
                SpryLogger.Instance.Info(Tag, $"隧道就绪: localhost:{Config.LocalBindPort} → {Config.SshUser}@{Config.SshHost}:{Config.SshPort}");
                SetState(SshTunnelState.Tunneling);
                _runCts = new CancellationTokenSource();
                _monitorTask = Task.Run(() => MonitorLoopAsync(_runCts.Token), _runCts.Token);
                return (true, null);
            }
            catch (Exception ex)
            {
                // Also reached when the stabilize delay is cancelled. The process is killed and
                // Failed is set before the exception goes on to the caller.
                KillSshProcess();
                LastError = ex.Message;
                SetState(SshTunnelState.Failed, LastError);
                throw;
            }
            finally
            {
                // Runs on success, failure and exception alike, so the password and batch files
                // exist only while this start attempt is in progress.
                if (askpassScript != null) TryDeleteAskpassToken(askpassScript);
            }
        }
        finally { _lock.Release(); }
    }

    public async Task StopAsync()
    {
        if (_disposed) return;
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (State is SshTunnelState.Stopped or SshTunnelState.Stopping) return;
            await StopInternalAsync().ConfigureAwait(false);
            SetState(SshTunnelState.Stopped);
        }
        finally { _lock.Release(); }
    }

    private async Task MonitorLoopAsync(CancellationToken ct)
    {
        // The interval is at least 5 s: ProbeIntervalSec 3 gives 5000 ms, and 30 gives 30000 ms.
        int intervalMs = Math.Max(5, Config.ProbeIntervalSec) * 1000;
        SpryLogger.Instance.Debug(Tag, $"健康监控启动，探活间隔 {Config.ProbeIntervalSec}s，端口 {Config.LocalBindPort}");
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(intervalMs, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // A null process includes one cleared by KillSshProcess after a failed restore. So,
            // until cancelled, the loop tries to restore again on every tick, even after Failed.
            if (_sshProcess == null || _sshProcess.HasExited)
            { SpryLogger.Instance.Warn(Tag, $"[{Config.SshUser}@{Config.SshHost}] ssh.exe 进程意外退出，尝试重建隧道..."); await TryRestoreAsync(ct).ConfigureAwait(false); continue; }
            bool portAlive = await ProbeLocalPortAsync(Config.LocalBindPort, 1500, ct).ConfigureAwait(false);
            if (!portAlive)
            { SpryLogger.Instance.Warn(Tag, $"端口 {Config.LocalBindPort} 探活失败，尝试重建隧道..."); KillSshProcess(); await TryRestoreAsync(ct).ConfigureAwait(false); }
        }
        SpryLogger.Instance.Debug(Tag, "健康监控已退出。");
    }

    private async Task TryRestoreAsync(CancellationToken ct)
    {
        // Runs on the monitor task. The password is decrypted once here and reused for all three
        // attempts.
        SetState(SshTunnelState.Restoring);
        string? passwordPlain = null;
        if (Config.AuthType == SshAuthType.Password)
        {
            passwordPlain = Config.DecryptPassword();
            if (string.IsNullOrEmpty(passwordPlain)) { SpryLogger.Instance.Error(Tag, "SSH 密码解密失败，无法重建隧道。"); KillSshProcess(); SetState(SshTunnelState.Failed, "SSH 密码解密失败"); return; }
        }
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            if (ct.IsCancellationRequested) break;
            SpryLogger.Instance.Info(Tag, $"重建隧道（尝试 {attempt}/3）...");
            // Backoff before each attempt: attempt 1 waits 2^1*1000-1000 = 1000 ms, attempt 2
            // waits 3000 ms and attempt 3 waits 7000 ms.
            int delayMs = (int)Math.Pow(2, attempt) * 1000 - 1000;
            if (delayMs > 0) { try { await Task.Delay(delayMs, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; } }
            string? sshExe = FindSshExecutable();
            if (sshExe == null) break;
            KillSshProcess();
            var psi = BuildProcessStartInfo(sshExe);
            string? askpassScript = null;
            if (Config.AuthType == SshAuthType.Password && passwordPlain != null)
            { askpassScript = CreateAskpassScript(passwordPlain); string askBat = askpassScript.Split('|')[0]; psi.EnvironmentVariables["SSH_ASKPASS"] = askBat; psi.EnvironmentVariables["SSH_ASKPASS_REQUIRE"] = "force"; psi.EnvironmentVariables["DISPLAY"] = "dummy"; }
            try
            {
                // A launch exception or a null process uses up the attempt; the finally block
                // still deletes that attempt's askpass files.
                try { _sshProcess = Process.Start(psi); }
                catch (Exception ex) { SpryLogger.Instance.Warn(Tag, $"重建失败（尝试 {attempt}）: {ex.Message}"); continue; }
                if (_sshProcess == null) continue;
                if (Config.StabilizeMs > 0) { try { await Task.Delay(Config.StabilizeMs, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; } }
                // Each attempt gets an 8 s probe. On failure, this attempt's process is killed at
                // the start of the next attempt or after the loop.
                bool ok = await ProbeLocalPortAsync(Config.LocalBindPort, 8000, ct).ConfigureAwait(false);
                if (ok) { SpryLogger.Instance.Info(Tag, $"隧道重建成功（尝试 {attempt}）。"); SetState(SshTunnelState.Tunneling); return; }
            }
            finally { if (askpassScript != null) TryDeleteAskpassToken(askpassScript); askpassScript = null; }
        }
        SpryLogger.Instance.Error(Tag, "3 次尝试均失败，隧道进入 Failed 状态。");
        KillSshProcess();
        SetState(SshTunnelState.Failed, "隧道重建失败（3/3），请检查 SSH 配置或网络。");
    }

    private ProcessStartInfo BuildProcessStartInfo(string sshExe)
    {
        string args = BuildSshArguments();
        SpryLogger.Instance.Debug(Tag, $"ssh.exe 参数: {args}");
        return new ProcessStartInfo { FileName = sshExe, Arguments = args, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = false };
    }

    private string BuildSshArguments()
    {
        var b = new StringBuilder();
        b.Append($"-L {Config.LocalBindPort}:{Config.RemoteOcHost}:{Config.RemoteOcPort}");
        b.Append(" -N");
        string sshHostArg = Config.SshHost.Contains(' ') ? $"\"{Config.SshHost}\"" : Config.SshHost;
        b.Append($" -p {Config.SshPort}");
        b.Append($" {Config.SshUser}@{sshHostArg}");
        if (Config.KeepaliveInterval > 0) b.Append($" -o ServerAliveInterval={Config.KeepaliveInterval} -o ServerAliveCountMax=3");
        if (Config.SkipHostKeyCheck) b.Append(" -o StrictHostKeyChecking=no -o UserKnownHostsFile=/dev/null");
        else                         b.Append(" -o StrictHostKeyChecking=yes");
        if (Config.AuthType == SshAuthType.PrivateKey)
        { string? keyPath = Config.ExpandedKeyPath; if (!string.IsNullOrEmpty(keyPath)) { string keyArg = keyPath.Contains(' ') ? $"\"{keyPath}\"" : keyPath; b.Append($" -i {keyArg}"); } }
        // Password auth needs BatchMode=no so that ssh asks through askpass. Key auth uses yes, so
        // ssh fails instead of waiting for input.
        if (Config.AuthType == SshAuthType.Password) b.Append(" -o BatchMode=no");
        else                                         b.Append(" -o BatchMode=yes");
        b.Append(" -o LogLevel=ERROR");
        // ssh.exe exits when the local bind fails, so a busy port shows up as an exit code instead
        // of a process that keeps running.
        b.Append(" -o ExitOnForwardFailure=yes");
        return b.ToString();
    }

    private static async Task<bool> ProbeLocalPortAsync(int port, int timeoutMs, CancellationToken ct)
    {
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        probeCts.CancelAfter(timeoutMs);
        try { using var tcp = new TcpClient(); await tcp.ConnectAsync("127.0.0.1", port, probeCts.Token).ConfigureAwait(false); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Returns the first path that exists: fixed OpenSSH and Git locations in order, then each PATH
    /// entry. Entries that Path.Combine rejects are skipped, and the result is null if nothing
    /// matches.
    /// </summary>
    private static string? FindSshExecutable()
    {
        string[] candidates = {
            @"C:\Windows\System32\OpenSSH\ssh.exe",
            @"C:\Windows\SysWOW64\OpenSSH\ssh.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh.exe"),
            @"C:\Program Files\Git\usr\bin\ssh.exe",
            @"C:\Program Files (x86)\Git\usr\bin\ssh.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Git", "usr", "bin", "ssh.exe"),
        };
        foreach (string c in candidates) if (File.Exists(c)) return c;
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (string dir in path.Split(';'))
        { if (string.IsNullOrWhiteSpace(dir)) continue; try { string full = Path.Combine(dir.Trim(), "ssh.exe"); if (File.Exists(full)) return full; } catch { } }
        return null;
    }

    /// <summary>
    /// Writes the password to a temp file without a BOM, so ssh reads exactly those bytes, and
    /// writes a batch file that types it. Quotes in the path are doubled. Returns "bat|pw", which
    /// can be split because Windows paths cannot contain '|'.
    /// </summary>
    private static string CreateAskpassScript(string password)
    {
        string tempDir = Path.GetTempPath();
        string pwFile  = Path.Combine(tempDir, $"brinotro_sshpw_{Guid.NewGuid():N}.tmp");
        File.WriteAllText(pwFile, password, new UTF8Encoding(false));
        string batFile = Path.Combine(tempDir, $"brinotro_sshask_{Guid.NewGuid():N}.bat");
        string safeTxt = pwFile.Replace("\"", "\"\"");
        File.WriteAllText(batFile, "@echo off\r\ntype \"" + safeTxt + "\"\r\n", Encoding.ASCII);
        return $"{batFile}|{pwFile}";
    }

    private static void TryDeleteAskpassToken(string token) { foreach (string p in token.Split('|')) TryDeleteFile(p); }
    private static void TryDeleteFile(string path) { try { File.Delete(path); } catch { } }

    /// <summary>
    /// Kills the whole process tree and waits up to 2 s. _sshProcess is disposed and cleared even
    /// when Kill throws.
    /// </summary>
    private void KillSshProcess()
    {
        if (_sshProcess == null) return;
        try { if (!_sshProcess.HasExited) { _sshProcess.Kill(entireProcessTree: true); _sshProcess.WaitForExit(2000); } }
        catch { } finally { _sshProcess.Dispose(); _sshProcess = null; }
    }

    private static int? TryGetExitCode(Process? proc) { try { return proc?.HasExited == true ? proc.ExitCode : null; } catch { return null; } }

    private async Task StopInternalAsync()
    {
        if (_runCts != null)
        {
            _runCts.Cancel();
            if (_monitorTask != null)
            {
                // A failure inside the monitor is logged and not rethrown, so stopping still goes
                // on to kill the process.
                try { await _monitorTask.ConfigureAwait(false); } catch (OperationCanceledException) { } catch (Exception ex) { SpryLogger.Instance.Warn(Tag, $"监控 Task 退出异常: {ex.Message}"); }
                _monitorTask = null;
            }
            _runCts.Dispose();
            _runCts = null;
        }
        KillSshProcess();
    }

    /// <summary>
    /// Setting the same state again with no message is ignored, and a message also updates
    /// LastError. Handler exceptions are swallowed so a subscriber cannot break a transition.
    /// </summary>
    private void SetState(SshTunnelState newState, string? message = null)
    {
        var old = State;
        if (old == newState && message == null) return;
        State = newState; if (message != null) LastError = message;
        try { StateChanged?.Invoke(this, new SshTunnelStateChangedArgs { OldState = old, NewState = newState, Message = message }); } catch { }
        SpryLogger.Instance.Info(Tag, $"状态变化: {old} → {newState}" + (message == null ? "" : $"  | {message}"));
    }

    public async ValueTask DisposeAsync()
    {
        // _disposed is set before stopping, so later StartAsync and StopAsync calls return early
        // instead of using the disposed _lock.
        if (_disposed) return; _disposed = true;
        await StopInternalAsync().ConfigureAwait(false);
        _lock.Dispose();
        SpryLogger.Instance.Debug(Tag, "SshTunnelService 已释放。");
    }
}
