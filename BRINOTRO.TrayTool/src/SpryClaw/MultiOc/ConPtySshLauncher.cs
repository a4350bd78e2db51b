using System.Diagnostics;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// Opens an SSH local forward (127.0.0.1:LocalPort → 127.0.0.1:AgentPort on the host) and keeps the
/// ssh process until disposed. Password auth types the password into a ConPTY; key and agent auth run
/// ssh in batch mode; plink gets the password on its command line.
/// </summary>
public sealed class ConPtySshLauncher : IAsyncDisposable
{
    private readonly ILogger? _log;
    private ConPtySession? _session;
    private Process? _process;

    public ConPtySshLauncher(ILogger? log = null) => _log = log;

    /// <summary>ssh.exe from the usual install folders or PATH, else plink.exe from PATH; null when neither exists.</summary>
    public static (string? Path, SshBackendKind Backend) FindSshExecutable()
    {
        // Fixed locations are tried before PATH, so these win over any ssh.exe that appears
        // earlier on PATH. On a standard install the first two entries name the same file.
        var fixedPaths = new[]
        {
            @"C:\Windows\System32\OpenSSH\ssh.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh.exe"),
            @"C:\Program Files\Git\usr\bin\ssh.exe",
        };
        foreach (var p in fixedPaths) if (File.Exists(p)) return (p, SshBackendKind.ConPty);
        // An unset PATH gives no directories. Blank entries are dropped.
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The outer loop runs over executables, so ssh.exe anywhere on PATH beats a plink.exe in
        // an earlier PATH directory.
        foreach (var (exe, kind) in new[] { ("ssh.exe", SshBackendKind.ConPty), ("plink.exe", SshBackendKind.Plink) })
            foreach (var d in dirs)
            {
                // A malformed PATH entry can make Path.Combine throw. Such an entry is skipped.
                try { var full = Path.Combine(d, exe); if (File.Exists(full)) return (full, kind); } catch { }
            }
        // Backend carries no meaning when Path is null.
        return (null, SshBackendKind.ConPty);
    }

    public async Task<SshLaunchResult> LaunchAsync(SshLaunchParams p, Action<string, double>? progress = null, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var (exe, kind) = FindSshExecutable();
        if (exe == null) return Fail("未找到 SSH 客户端 (ssh.exe 或 plink.exe)", "", sw);
        var forward = $"-L {p.LocalPort}:127.0.0.1:{p.AgentPort}";
        var target = $"{p.User}@{p.Host}";
        var raw = "";
        // Plink is chosen by which executable was found, whatever AuthType is. -batch makes a
        // missing credential fail instead of waiting at a prompt.
        if (kind == SshBackendKind.Plink)
        {
            var pw = p.AuthType == SshAuthType.Password && p.Password != null ? $" -pw \"{p.Password}\"" : "";
            var key = !string.IsNullOrEmpty(p.KeyPath) ? $" -i \"{p.KeyPath}\"" : "";
            _process = StartProcess(exe, $"-ssh -batch -N {forward} -P {p.SshPort}{pw}{key} {target}");
        }
        else if (p.AuthType == SshAuthType.Password && ConPtyHelper.IsSupported)
        {
            progress?.Invoke("SSH 启动（ConPTY）…", 10);
            // ExitOnForwardFailure makes ssh exit when the forward cannot be set up, instead of
            // staying connected without a tunnel. accept-new stores unknown host keys but refuses
            // changed ones.
            var (session, fail) = ConPtyHelper.CreateSession(exe,
                $"-v -N {forward} -p {p.SshPort} -o StrictHostKeyChecking=accept-new -o ExitOnForwardFailure=yes {target}", null, _log);
            if (session == null) return Fail(fail, "", sw);
            _session = session;
            // A null password is typed as an empty string.
            var (ok, diag) = await session.WaitAndInjectPasswordAsync(p.Password ?? "",
                m => progress?.Invoke(m, 50), p.ProbeTimeoutMs, ct).ConfigureAwait(false);
            raw = diag;
            if (!ok) return Fail(diag, diag, sw);
        }
        else
        {
            // Key and agent auth land here, and so does password auth when ConPTY is not
            // available. BatchMode=yes makes any password prompt fail at once.
            kind = SshBackendKind.BatchMode;
            var key = !string.IsNullOrEmpty(p.KeyPath) ? $" -i \"{p.KeyPath}\"" : "";
            _process = StartProcess(exe,
                $"-N {forward} -p {p.SshPort}{key} -o BatchMode=yes -o StrictHostKeyChecking=accept-new -o ExitOnForwardFailure=yes {target}");
        }
        progress?.Invoke("等待本地端口转发…", 80);
        // Success is judged only by the local port accepting a TCP connection, not by the ssh exit
        // status.
        if (!await ProbeLocalPortAsync(p.LocalPort, p.ProbeTimeoutMs, ct).ConfigureAwait(false))
        {
            // stderr is read only after exit, because reading a live process's stream blocks until
            // it closes. On failure the process or session stays alive until DisposeAsync.
            if (_process is { HasExited: true }) raw += await _process.StandardError.ReadToEndAsync(ct).ConfigureAwait(false);
            return Fail($"本地端口 {p.LocalPort} 在 {p.ProbeTimeoutMs}ms 内未就绪", raw, sw);
        }
        progress?.Invoke("SSH 隧道就绪", 100);
        return new SshLaunchResult
        {
            Success = true, Backend = kind, BackendLabel = kind.ToString(), LocalPort = p.LocalPort,
            RawDiagnostics = raw, ElapsedMs = (int)sw.ElapsedMilliseconds,
        };
    }

    private static Process? StartProcess(string exe, string args) => Process.Start(new ProcessStartInfo
    {
        FileName = exe, Arguments = args, UseShellExecute = false, CreateNoWindow = true,
        RedirectStandardError = true, RedirectStandardOutput = true,
    });

    private SshLaunchResult Fail(string reason, string raw, Stopwatch sw)
    {
        _log?.LogWarning("[ConPtySshLauncher] {reason}", reason);
        return new SshLaunchResult { Success = false, FailReason = reason, RawDiagnostics = raw, ElapsedMs = (int)sw.ElapsedMilliseconds };
    }

    private static async Task<bool> ProbeLocalPortAsync(int port, int timeoutMs, CancellationToken ct)
    {
        // Example: timeoutMs 5000 allows about 16 attempts at 300 ms spacing, fewer when a connect
        // attempt itself takes time.
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            // Each attempt uses a fresh TcpClient. Cancellation propagates to the caller instead
            // of turning into a false result.
            try { using var tcp = new TcpClient(); await tcp.ConnectAsync("127.0.0.1", port, ct).ConfigureAwait(false); return true; }
            catch (OperationCanceledException) { throw; }
            catch { await Task.Delay(300, ct).ConfigureAwait(false); }
        }
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        // The session is closed before the process.
        if (_session != null) { await _session.DisposeAsync().ConfigureAwait(false); _session = null; }
        if (_process != null)
        {
            // The process can exit between the HasExited check and Kill, so errors from Kill are
            // ignored.
            try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); } catch { }
            _process.Dispose();
            _process = null;
        }
    }
}
