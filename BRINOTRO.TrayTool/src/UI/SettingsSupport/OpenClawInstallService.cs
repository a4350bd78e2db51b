using System.Diagnostics;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Gateway;

namespace BRINOTRO.TrayTool.UI;

/// <summary>One line of installer output.</summary>
internal sealed record InstallOutputArgs(string Line);

/// <summary>
/// The gateway tab's one-click OpenClaw install: runs <c>npm install -g openclaw</c>, streams its output,
/// and on success writes the global npm folder (where the openclaw command lands) to Gateway.OpenClawPath.
/// </summary>
internal sealed class OpenClawInstallService
{
    public static OpenClawInstallService Instance { get; } = new();

    public InstallState State { get; private set; } = InstallState.Idle;
    public int? LastExitCode { get; private set; }
    public event Action<InstallOutputArgs>? InstallOutput;
    private CancellationTokenSource? _cts;

    /// <param name="version">npm version or tag; empty means latest.</param>
    /// <param name="useMirror">use the npmmirror.com registry.</param>
    /// <param name="force">pass --force to npm.</param>
    public async Task<bool> RunInstallAsync(TrayConfig cfg, string version, bool useMirror, bool force)
    {
        if (State == InstallState.Running) return false;
        State = InstallState.Running;
        LastExitCode = null;
        _cts = new CancellationTokenSource();
        try
        {
            var args = "install -g openclaw@" + (string.IsNullOrWhiteSpace(version) ? "latest" : version.Trim())
                + (useMirror ? " --registry=https://registry.npmmirror.com" : "") + (force ? " --force" : "");
            var (code, _) = await RunNpmAsync(args, _cts.Token);
            LastExitCode = code;
            if (code != 0) { State = InstallState.Failed; return false; }
            var (_, prefix) = await RunNpmAsync("prefix -g", _cts.Token);
            var dir = prefix.Trim();
            if (!OperatingSystem.IsWindows()) dir = Path.Combine(dir, "bin");
            if (dir.Length > 0 && string.IsNullOrEmpty(cfg.Gateway.OpenClawPath))
                await ConfigurationManager.Instance.UpdateAsync(c => c.Gateway.OpenClawPath = dir);
            State = InstallState.Succeeded;
            return true;
        }
        catch (OperationCanceledException)
        {
            Emit("已取消");
            State = InstallState.Failed;
            return false;
        }
        catch (Exception ex)
        {
            Emit(ex.Message);
            State = InstallState.Failed;
            return false;
        }
    }

    public void Cancel() => _cts?.Cancel();

    private void Emit(string line) => InstallOutput?.Invoke(new InstallOutputArgs(line));

    private async Task<(int Code, string LastLine)> RunNpmAsync(string args, CancellationToken ct)
    {
        var psi = OperatingSystem.IsWindows() ? new ProcessStartInfo("cmd.exe", "/c npm " + args) : new ProcessStartInfo("npm", args);
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        using var p = Process.Start(psi)!;
        string last = "";
        p.OutputDataReceived += (_, e) => { if (e.Data != null) { last = e.Data; Emit(e.Data); } };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) Emit(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try { await p.WaitForExitAsync(ct); }
        catch (OperationCanceledException) { try { p.Kill(true); } catch { } throw; }
        return (p.ExitCode, last);
    }
}
