using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// Asks the installed OpenClaw command line for the gateway's listening port
/// (<c>openclaw gateway status --json</c>). Any failure, or no port in the output, gives 0.
/// </summary>
public static class OpenClawCli
{
    public static async Task<int> GetListeningPortAsync(string openClawPath, int timeoutMs = 3000)
    {
        // A configured path may name the executable or its folder; without one, "openclaw" on PATH is used.
        var exe = string.IsNullOrWhiteSpace(openClawPath) ? "openclaw"
            : Directory.Exists(openClawPath) ? Path.Combine(openClawPath, "openclaw") : openClawPath;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, "gateway status --json")
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            });
            if (p is null) return 0;
            using var cts = new CancellationTokenSource(timeoutMs);
            var output = await p.StandardOutput.ReadToEndAsync(cts.Token);
            await p.WaitForExitAsync(cts.Token);
            var m = Regex.Match(output, "\"port\"\\s*:\\s*(\\d+)");
            return m.Success && int.TryParse(m.Groups[1].Value, out var port) ? port : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
