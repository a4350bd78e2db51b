namespace BRINOTRO.TrayTool.Contracts;

/// <summary>Classified cause of a failed remote connection (SSH, tunnel, relay, agent).</summary>
public enum ConnectionErrorCode
{
    /// <summary>
    /// Unknown is the zero value and is the default for a finding whose Code was never set.
    /// </summary>
    Unknown, AuthFailed, HostKeyMismatch, ConnectionTimeout, NetworkUnreachable, DnsResolutionFailed,
    SshClientNotFound, SshProcessCrashed, PortForwardDenied, LocalPortConflict, InvalidPortConfig,
    JumpHostFailed, PasswordInjectTimeout, ControlMasterStale, AgentApiNoResponse, CertificateError,
    InsufficientPermission, MdnsTimeout, RelayUnreachable, RelayAuthFailed, FbsVersionMismatch
}

public enum DiagnosticSeverity { Info, Warning, Error }

/// <summary>One diagnosed cause with its explanation and remedies.</summary>
public sealed class DiagnosticFinding
{
    public ConnectionErrorCode Code { get; init; }
    public DiagnosticSeverity Severity { get; init; }
    public string Summary { get; init; } = string.Empty;
    public string RootCause { get; init; } = string.Empty;
    public IReadOnlyList<string> Suggestions { get; init; } = Array.Empty<string>();
    public string? TechnicalDetail { get; init; }
    /// <summary>
    /// Null when the finding is not tied to a connection tier.
    /// </summary>
    public BRINOTRO.TrayTool.SpryClaw.MultiOc.ConnectionTierKind? Tier { get; init; }
    /// <summary>
    /// The label is the enum member name, so renaming a member changes the shown text.
    /// </summary>
    public string CodeLabel => Code.ToString();
}
