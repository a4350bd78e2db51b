using System.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Plus.Firewall;

/// <summary>
/// Checks the Windows Firewall inbound rules TTNet needs (mDNS, beacon, WebSocket) with
/// <c>netsh advfirewall</c>. Where netsh cannot run the status is <see cref="FirewallStatus.Inaccessible"/>.
/// </summary>
public sealed class TTNetPlusFirewallGuard
{
    private static readonly Lazy<TTNetPlusFirewallGuard> _inst = new(() => new());
    public static TTNetPlusFirewallGuard Instance => _inst.Value;
    private TTNetPlusFirewallGuard() { }

    /// <summary>
    /// These names are passed verbatim to "netsh advfirewall firewall show rule name=", so they
    /// must match the installed rule names exactly or the rule reads as missing.
    /// </summary>
    public const string RuleMdns = "BRINOTRO-TTNet-mDNS", RuleBeacon = "BRINOTRO-TTNet-Beacon", RuleWs = "BRINOTRO-TTNet-WS";

    /// <summary>Not checked yet until <see cref="CheckAsync"/> has run (a value outside the enum).</summary>
    public FirewallStatus LastStatus { get; private set; } = (FirewallStatus)(-1);
    public IReadOnlyList<string> LastMissingRules { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Rules are checked one by one, and a non-zero netsh exit code marks a rule as missing.
    /// Cancellation propagates, leaving LastStatus unchanged and publishing no event.
    /// </summary>
    public async Task<FirewallStatus> CheckAsync(CancellationToken ct = default)
    {
        var missing = new List<string>();
        try
        {
            foreach (var rule in new[] { RuleMdns, RuleBeacon, RuleWs })
                if (await NetshAsync($"advfirewall firewall show rule name=\"{rule}\"", ct).ConfigureAwait(false) != 0) missing.Add(rule);
            LastStatus = missing.Count == 0 ? FirewallStatus.OK : FirewallStatus.RulesMissing;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TTNetLogger.Warning(TTNetTag.Plus, $"[FirewallGuard] netsh unavailable: {ex.Message}");
            LastStatus = FirewallStatus.Inaccessible;
        }
        // When netsh fails partway, this still holds any rules already found missing before the
        // failure.
        LastMissingRules = missing;
        TTNetEventBus.Instance.Publish(new FirewallStatusChangedEvent(LastStatus, missing.ToArray(), IsAdmin()));
        return LastStatus;
    }

    private static async Task<int> NetshAsync(string args, CancellationToken ct)
    {
        using var p = Process.Start(new ProcessStartInfo("netsh", args)
        { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })!;
        // Standard output is drained before waiting for exit, so netsh cannot stall on a full
        // output pipe.
        await p.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
        await p.WaitForExitAsync(ct).ConfigureAwait(false);
        return p.ExitCode;
    }

    private static bool IsAdmin()
    {
        // Any failure to query the identity yields false.
        try { return new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                  .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }
}
