/*
 * Defines the request, progress, result and diagnostic shapes for opening a connection to an
 * agent, plus the orchestrator that drives them. ConnectAsync walks the request's tier order and
 * skips tiers that are unknown or not applicable. It calls each remaining tier's TryConnectAsync
 * and stops at the first success. Every attempted tier leaves a TierAttemptDiagnostic, and
 * failures are also reported through the progress callback.
 */
using System.Net.Http;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// Immutable request, filled in with init setters. Its defaults give SSH port 22, password auth,
/// agent port 18881 and a LAN-then-SSH tier order.
/// </summary>
public sealed class ConnectionRequest
{
    public string Host { get; init; } = "";
    public int SshPort { get; init; } = 22;
    public string User { get; init; } = "";
    public SshAuthType AuthType { get; init; } = SshAuthType.Password;
    public string? Password { get; init; }
    public string? KeyPath { get; init; }
    public int AgentPort { get; init; } = 18881;
    /// <summary>
    /// Zero means no preference, and the SSH tier then asks the OS for a free loopback port.
    /// </summary>
    public int PreferredLocalPort { get; init; }
    public bool UseJumpHost { get; init; }
    public string? JumpHost { get; init; }
    public int JumpPort { get; init; } = 22;
    public string? JumpUser { get; init; }
    /// <summary>
    /// Relay is not in the default order, so the relay tier runs only when a caller lists it
    /// explicitly.
    /// </summary>
    public IReadOnlyList<ConnectionTierKind> TierOrder { get; init; } = [ConnectionTierKind.Lan, ConnectionTierKind.SshTunnel];
    /// <summary>
    /// Timeouts in milliseconds. The relay tier reuses SshProbeTimeoutMs as its tunnel connect
    /// timeout.
    /// </summary>
    public int SshProbeTimeoutMs { get; init; } = 14000;
    public int AgentProbeTimeoutMs { get; init; } = 20000;
    public int LanProbeTimeoutMs { get; init; } = 3000;
    /// <summary>Relay tunnel params (only used when ConnectionTierKind.Relay is in TierOrder)</summary>
    public string? RelayEndpoint { get; init; }          // WSS endpoint
    public string? RelayToken { get; init; }             // Bearer token
    public string? RelayTunnelId { get; init; }          // Pre-assigned tunnel ID
    public bool RelayAllowSelfSignedTls { get; init; }   // Dev/test only
    public string? TemplateId { get; init; }
    /// <summary>
    /// Matches the key format that ConnectionHistoryStore builds from user, host and port.
    /// </summary>
    public string Key => $"{User}@{Host}:{SshPort}";
}

/// <summary>
/// Each tier numbers its own phases: 2 for LAN, 5 for SSH and relay. The orchestrator's error
/// reports use 1 of 1.
/// </summary>
public sealed class ConnectionProgress
{
    public int Phase { get; init; }
    public int TotalPhases { get; init; }
    public string Message { get; init; } = "";
    public ConnectionTierKind Tier { get; init; }
    public bool IsError { get; init; }
}

public sealed class ConnectionResult
{
    public ConnectionOutcome Outcome { get; init; }
    public string AgentApiUrl { get; init; } = "";
    /// <summary>
    /// Null on failure. SshBackend is set only when the SSH tier wins.
    /// </summary>
    public ConnectionTierKind? WinningTier { get; init; }
    public SshBackendKind? SshBackend { get; init; }
    public int LocalPort { get; init; }
    public long ElapsedMs { get; init; }
    public IReadOnlyList<TierAttemptDiagnostic> TierDiagnostics { get; init; } = Array.Empty<TierAttemptDiagnostic>();
    public BranchDiscoveredInstance? DiscoveredInstance { get; init; }
    public bool Success => Outcome == ConnectionOutcome.Success;
}

public sealed class TierAttemptDiagnostic
{
    public ConnectionTierKind Tier { get; init; }
    public bool Succeeded { get; init; }
    public long ElapsedMs { get; init; }
    public string Summary { get; init; } = "";
    public string? RawOutput { get; init; }
}

/// <summary>
/// The per-tier outcome. The orchestrator copies it into a public ConnectionResult or a
/// TierAttemptDiagnostic.
/// </summary>
internal sealed class TierAttemptResult
{
    public bool Success { get; init; }
    public long ElapsedMs { get; init; }
    public string Summary { get; init; } = "";
    public string AgentApiUrl { get; init; } = "";
    public string? RawOutput { get; init; }
    public int LocalPort { get; init; }
    public SshBackendKind? SshBackend { get; init; }
    public BranchDiscoveredInstance? Discovered { get; init; }
}

/// <summary>
/// Tries the tiers in the request's TierOrder (LAN, SSH tunnel, relay), skipping those that do not
/// apply, and returns the first that reaches the agent, with a diagnostic for every attempt.
/// Cancellation is thrown to the caller.
/// </summary>
public sealed class ConnectionOrchestrator
{
    /// <summary>
    /// Shared instance, and the tier objects in it are shared across all calls too.
    /// </summary>
    public static ConnectionOrchestrator Instance { get; } = new();

    /// <summary>
    /// One tier per kind, keyed by its Kind. ToDictionary would throw at startup if two tiers
    /// reported the same kind.
    /// </summary>
    private readonly Dictionary<ConnectionTierKind, IConnectionTier> _tiers = new IConnectionTier[]
        { new LanConnectionTier(), new SshTunnelConnectionTier(), new RelayConnectionTier() }.ToDictionary(t => t.Kind);

    public async Task<ConnectionResult> ConnectAsync(
        ConnectionRequest req, IProgress<ConnectionProgress>? onProgress, CancellationToken ct = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var diags = new List<TierAttemptDiagnostic>();
        // Distinct means a tier listed twice is tried only once, in the position where it first
        // appears.
        foreach (var kind in req.TierOrder.Distinct())
        {
            ct.ThrowIfCancellationRequested();
            // Unknown or inapplicable tiers are skipped without a diagnostic, so TierDiagnostics
            // lists only tiers that actually ran.
            if (!_tiers.TryGetValue(kind, out var tier) || !tier.IsApplicable(req)) continue;
            TierAttemptResult r;
            // Cancellation is rethrown. Any other exception becomes a failed attempt with
            // ElapsedMs 0 and the exception message as its summary.
            try { r = await tier.TryConnectAsync(req, onProgress, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { r = new TierAttemptResult { Success = false, Summary = $"[{kind}] {ex.Message}" }; }
            // Logged before the success check, so the winning tier also appears in the
            // diagnostics.
            diags.Add(new TierAttemptDiagnostic { Tier = kind, Succeeded = r.Success, ElapsedMs = r.ElapsedMs, Summary = r.Summary, RawOutput = r.RawOutput });
            SpryLogger.Instance.Info("[Orchestrator]", $"{req.Key} tier {kind}: {(r.Success ? "ok" : "failed")} — {r.Summary}");
            if (!r.Success)
            {
                // Each failure is also sent to the UI as an error, and then the next tier is
                // tried.
                onProgress?.Report(new ConnectionProgress { Phase = 1, TotalPhases = 1, Message = r.Summary, Tier = kind, IsError = true });
                continue;
            }
            // ElapsedMs covers all tiers tried so far, not only the winning one.
            return new ConnectionResult
            {
                Outcome = ConnectionOutcome.Success, AgentApiUrl = r.AgentApiUrl, WinningTier = kind, SshBackend = r.SshBackend,
                LocalPort = r.LocalPort, ElapsedMs = sw.ElapsedMilliseconds, TierDiagnostics = diags, DiscoveredInstance = r.Discovered,
            };
        }
        // Reached when every tier failed or none applied. In the second case, TierDiagnostics is
        // empty.
        return new ConnectionResult { Outcome = ConnectionOutcome.Failed, ElapsedMs = sw.ElapsedMilliseconds, TierDiagnostics = diags };
    }
}
