/*
 * Carriers for a relay-tunnel connection: RelayConnectionParams holds the endpoint, token, tunnel
 * id and timing inputs, and RelayConnectResult holds success, elapsed time, error text and the
 * local proxy URL.
 */
namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

// ── Relay models ────────────────────────────────────────

public sealed class RelayConnectionParams
{
    public string RelayWssEndpoint { get; init; } = "";
    public string RelayToken { get; init; } = "";
    public string TunnelId { get; init; } = "";
    /// <summary>
    /// Same default agent port that the diagnostic suggestions assume.
    /// </summary>
    public int AgentPort { get; init; } = 18789;
    public int ConnectTimeoutMs { get; init; } = 20000;
    public int PingIntervalMs { get; init; } = 30000;
    public bool AllowSelfSignedTls { get; init; }
}

public sealed class RelayConnectResult
{
    public bool Success { get; init; }
    public long ElapsedMs { get; init; }
    public string? ErrorMessage { get; init; }
    public string? RawDiag { get; init; }
    public string LocalProxyUrl { get; init; } = "";
    public string TunnelId { get; init; } = "";
}
