/*
 * Tries a direct connection to the agent over the local network. It applies to literal LAN or
 * loopback addresses, and to host names when no SSH credentials were supplied. A single discovery
 * probe on the agent port decides success and gives the agent URL.
 */
using System.Diagnostics;
using System.Net;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

internal sealed class LanConnectionTier : IConnectionTier
{
    public ConnectionTierKind Kind => ConnectionTierKind.Lan;

    public bool IsApplicable(ConnectionRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Host)) return false;
        // A literal IP address qualifies only when IsLanOrLoopback accepts it, whatever
        // credentials are set.
        if (IPAddress.TryParse(req.Host, out var ip))
            return ip.IsLanOrLoopback();
        // A host name qualifies only with default password auth and no password or key path,
        // meaning a request that carries no SSH credentials.
        return string.IsNullOrWhiteSpace(req.Password)
            && string.IsNullOrWhiteSpace(req.KeyPath)
            && req.AuthType == SshAuthType.Password;
    }

    public async Task<TierAttemptResult> TryConnectAsync(
        ConnectionRequest req, IProgress<ConnectionProgress>? progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        progress?.Report(new ConnectionProgress
        {
            Phase = 1, TotalPhases = 2,
            Message = $"[LAN] 探测 {req.Host}:{req.AgentPort}…",
            Tier = Kind
        });

        // Probes the agent port directly on the host within LanProbeTimeoutMs. A null result means
        // no agent answered.
        var discovered = await OcBranchDiscoveryService.Instance
            .ProbeViaTunnelAsync(req.Host, req.AgentPort, req.LanProbeTimeoutMs, ct)
            .ConfigureAwait(false);

        sw.Stop();
        if (discovered != null)
        {
            // No local port is used, so the result leaves LocalPort at 0.
            var url = $"http://{req.Host}:{req.AgentPort}/v1";
            progress?.Report(new ConnectionProgress
            {
                Phase = 2, TotalPhases = 2,
                Message = $"[LAN] 直连成功 {url}",
                Tier = Kind
            });
            return new TierAttemptResult
            {
                Success = true,
                ElapsedMs = sw.ElapsedMilliseconds,
                AgentApiUrl = url,
                Summary = $"LAN 直连 {req.Host}:{req.AgentPort} — {sw.ElapsedMilliseconds}ms",
                Discovered = discovered
            };
        }

        return new TierAttemptResult
        {
            Success = false,
            ElapsedMs = sw.ElapsedMilliseconds,
            Summary = $"LAN 探测无响应 {req.Host}:{req.AgentPort} ({sw.ElapsedMilliseconds}ms)"
        };
    }
}
