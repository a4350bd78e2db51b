using System.Diagnostics;
using System.Text;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Interop;

/// <summary>One registered companion program (from config "companions").</summary>
public sealed record CompanionSpec(string Id, string DisplayName, string ExecutablePath,
    IReadOnlyList<string> AllowedSubcommands, int TimeoutMs, string? WorkingDir);

/// <summary>Outcome of one companion run; ExitCode -2 means it was killed at the timeout, -1 that it never started.</summary>
public sealed record CompanionRunResult(bool Success, int ExitCode, long ElapsedMs,
    string StdOut, string StdErr, string? Error, IReadOnlyList<string> Trace);

/// <summary>
/// Starts registered companion CLIs for companion.run: only enabled entries, only whitelisted
/// subcommands, arguments passed one by one (no shell), one run at a time, killed at the timeout.
/// </summary>
public static class CompanionRunner
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Matched on the file name without its extension, so cmd.exe, C:\x\bash and pwsh.exe all count
    /// as shells.
    /// </summary>
    private static readonly string[] ShellNames = { "cmd", "powershell", "pwsh", "bash", "sh", "wscript", "cscript" };
    /// <summary>
    /// Script types are refused by extension, whatever the file name is.
    /// </summary>
    private static readonly string[] ShellExts = { ".cmd", ".bat", ".ps1", ".vbs", ".js" };

    /// <summary>Enabled entries with an id and a path; none while the section is switched off.</summary>
    public static IReadOnlyList<CompanionSpec> List()
    {
        var sec = ConfigurationManager.Instance.Current.Companions;
        // When the section is missing or disabled there are no companions at all, even enabled
        // entries.
        if (sec is null || !sec.Enabled) return Array.Empty<CompanionSpec>();
        return sec.Entries
            .Where(e => e.Enabled && !string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Path))
            .Where(e => !sec.RejectShell || !IsShell(e.Path))
            .Select(e => new CompanionSpec(e.Id, e.DisplayName, e.Path, e.Subcommands.ToList(), e.TimeoutMs, e.WorkingDir))
            .ToList();
    }

    /// <summary>
    /// Re-reads the config on every call, so edits apply to the next run. The id is trimmed and
    /// matched case-insensitively; a null id matches nothing.
    /// </summary>
    public static CompanionSpec? Get(string id)
        => List().FirstOrDefault(s => string.Equals(s.Id, id?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static bool IsShell(string path)
        => ShellNames.Contains(Path.GetFileNameWithoutExtension(path), StringComparer.OrdinalIgnoreCase)
           || ShellExts.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    public static async Task<CompanionRunResult> RunAsync(string id, string sub, string[] args,
        int? timeoutMs, Action<string>? onOutput, CancellationToken ct)
    {
        var trace = new List<string>();
        var spec = Get(id);
        if (spec is null) return Fail(-1, $"companion not registered: {id}", trace);
        if (!spec.AllowedSubcommands.Contains(sub, StringComparer.OrdinalIgnoreCase))
            return Fail(-1, $"subcommand not allowed: {sub}", trace);
        if (!File.Exists(spec.ExecutablePath)) return Fail(-1, $"executable not found: {spec.ExecutablePath}", trace);

        int timeout = timeoutMs ?? spec.TimeoutMs;
        // Acquired before the try, so the finally never releases a slot it did not take; a cancel
        // while waiting throws to the caller.
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        var sw = Stopwatch.StartNew();
        try
        {
            var psi = new ProcessStartInfo(spec.ExecutablePath)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = string.IsNullOrWhiteSpace(spec.WorkingDir)
                    ? Path.GetDirectoryName(spec.ExecutablePath) ?? "" : spec.WorkingDir,
            };
            // ArgumentList quotes each item separately: the subcommand goes first, and no argument
            // is split or interpreted by a shell.
            psi.ArgumentList.Add(sub);
            foreach (var a in args) psi.ArgumentList.Add(a);
            trace.Add($"start {spec.Id} {sub} ({args.Length} args, timeout {timeout} ms)");
            TtLogChannel.Interop.Info($"companion.run {spec.Id} {sub}", nameof(RunAsync));

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            using var p = new Process { StartInfo = psi };
            // onOutput runs on the reader thread, outside the lock; stderr is only collected,
            // never forwarded.
            p.OutputDataReceived += (_, e) => { if (e.Data is null) return; lock (stdout) stdout.AppendLine(e.Data); onOutput?.Invoke(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data is null) return; lock (stderr) stderr.AppendLine(e.Data); };
            if (!p.Start()) return Fail(-1, "process did not start", trace);
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // With a linked token, both the caller's cancel and the timeout end the wait; ct tells
            // the two apart afterwards.
            cts.CancelAfter(timeout);
            try { await p.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // Kill can throw if the process has already exited; the whole tree is ended so
                // that child processes do not outlive the run.
                try { p.Kill(entireProcessTree: true); } catch { }
                trace.Add(ct.IsCancellationRequested ? "cancelled" : $"timeout after {timeout} ms, killed");
                return new CompanionRunResult(false, -2, sw.ElapsedMilliseconds, stdout.ToString(), stderr.ToString(),
                    ct.IsCancellationRequested ? "cancelled" : $"timeout ({timeout} ms)", trace);
            }
            p.WaitForExit(); // drains the redirected streams
            trace.Add($"exit {p.ExitCode} after {sw.ElapsedMilliseconds} ms");
            bool ok = p.ExitCode == 0;
            return new CompanionRunResult(ok, p.ExitCode, sw.ElapsedMilliseconds, stdout.ToString(), stderr.ToString(),
                ok ? null : $"exit code {p.ExitCode}", trace);
        }
        catch (Exception ex)
        {
            return Fail(-1, ex.Message, trace);
        }
        finally { Gate.Release(); }
    }

    private static CompanionRunResult Fail(int code, string error, List<string> trace)
    {
        trace.Add(error);
        TtLogChannel.Interop.Warn($"companion.run refused/failed: {error}", nameof(RunAsync));
        return new CompanionRunResult(false, code, 0, "", "", error, trace);
    }
}
