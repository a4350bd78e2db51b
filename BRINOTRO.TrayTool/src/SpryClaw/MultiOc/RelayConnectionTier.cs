/*
 * Reaches the agent through a relay service. It first checks that the relay is reachable, then
 * opens a relay tunnel that exposes a local proxy URL, then checks the agent's health through that
 * proxy. Relay must be listed in the request's tier order, and the endpoint, token and tunnel ID
 * must all be set. The relay client is disposed on every path except success.
 */
using System.Diagnostics;
using System.Net.Http;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// Relay connection tier.
///
/// Only applicable when:
///   1. ConnectionTierKind.Relay is in ConnectionRequest.TierOrder (user opted in)
///   2. Relay endpoint, token, and tunnel_id are all non-empty
///
/// Flow: reachability probe → relay tunnel → local proxy → agent probe.
/// </summary>
internal sealed class RelayConnectionTier : IConnectionTier
{
    public ConnectionTierKind Kind => ConnectionTierKind.Relay;

    public bool IsApplicable(ConnectionRequest req)
    {
        // Checked here as well as by the orchestrator, so the tier stays opt-in even when it is
        // called directly.
        if (!req.TierOrder.Contains(ConnectionTierKind.Relay)) return false;
        return !string.IsNullOrWhiteSpace(req.RelayEndpoint)
            && !string.IsNullOrWhiteSpace(req.RelayToken)
            && !string.IsNullOrWhiteSpace(req.RelayTunnelId);
    }

    public async Task<TierAttemptResult> TryConnectAsync(
        ConnectionRequest req, IProgress<ConnectionProgress>? progress, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        // ── 1. Reachability probe first (5s) — abort early if relay is unreachable ─────
        progress?.Report(new ConnectionProgress
        {
            Phase = 1, TotalPhases = 5,
            Message = "[Relay] 探测中继服务可达性: " + SafeHost(req.RelayEndpoint!),
            Tier = Kind
        });

        // A fixed 5-second check, independent of the request's timeouts, so an unreachable relay
        // fails quickly.
        var reachable = await BrinotroRelayClient.ProbeAsync(req.RelayEndpoint!, timeoutMs: 5_000, ct)
            .ConfigureAwait(false);

        if (!reachable)
        {
            sw.Stop();
            return new TierAttemptResult
            {
                Success = false,
                ElapsedMs = sw.ElapsedMilliseconds,
                Summary = "[Relay] 中继服务不可达: " + SafeHost(req.RelayEndpoint!),
                RawOutput = "HTTP /health 探测失败"
            };
        }

        // ── 2. Open relay tunnel ────────────────────
        progress?.Report(new ConnectionProgress
        {
            Phase = 2, TotalPhases = 5,
            Message = "[Relay] 建立中继隧道...",
            Tier = Kind
        });

        // The client is disposed in the finally block on failure; on success it stays open so the
        // local proxy keeps serving the returned URL.
        var client = new BrinotroRelayClient();
        // Set to true only just before the success return, so failures and exceptions all reach
        // the disposal in the finally block.
        var keepClient = false;
        try
        {
            // The tunnel connect timeout is taken from SshProbeTimeoutMs, 14000 ms by default.
            var relayParams = new RelayConnectionParams
            {
                RelayWssEndpoint = req.RelayEndpoint!,
                RelayToken       = req.RelayToken!,
                TunnelId         = req.RelayTunnelId!,
                AgentPort        = req.AgentPort,
                ConnectTimeoutMs = req.SshProbeTimeoutMs,
                AllowSelfSignedTls = req.RelayAllowSelfSignedTls
            };

            // The same progress callback is passed on, so the client can report its own steps
            // between phases 2 and 4.
            var relayResult = await client.ConnectAsync(relayParams, progress, ct)
                .ConfigureAwait(false);

            if (!relayResult.Success)
            {
                sw.Stop();
                return new TierAttemptResult
                {
                    Success = false,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    Summary = "[Relay] 隧道建立失败: " + relayResult.ErrorMessage,
                    RawOutput = relayResult.RawDiag
                };
            }

            // ── 3. Probe agent API through local proxy ────────────────────
            progress?.Report(new ConnectionProgress
            {
                Phase = 4, TotalPhases = 5,
                Message = "[Relay] 探测 Agent API: " + relayResult.LocalProxyUrl,
                Tier = Kind
            });

            var agentReachable = await ProbeAgentAsync(
                relayResult.LocalProxyUrl, req.AgentProbeTimeoutMs, ct).ConfigureAwait(false);

            // Elapsed time is fixed here, so the success summary and result show the same number.
            sw.Stop();

            if (!agentReachable)
            {
                return new TierAttemptResult
                {
                    Success = false,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    Summary = "[Relay] Agent API 无响应: " + relayResult.LocalProxyUrl,
                    RawOutput = "tunnel_id=" + relayResult.TunnelId
                };
            }

            progress?.Report(new ConnectionProgress
            {
                Phase = 5, TotalPhases = 5,
                Message = $"[Relay] ✓ Agent API 就绪  {sw.ElapsedMilliseconds}ms",
                Tier = Kind
            });

            SpryLogger.Instance.Info("[Orchestrator]",
                $"Relay tier succeeded: proxyUrl={relayResult.LocalProxyUrl}  {sw.ElapsedMilliseconds}ms");

            keepClient = true;
            // LocalPort stays 0 because the agent address is the proxy URL itself.
            return new TierAttemptResult
            {
                Success = true,
                ElapsedMs = sw.ElapsedMilliseconds,
                Summary = $"[Relay] 中继连接成功  {sw.ElapsedMilliseconds}ms",
                AgentApiUrl = relayResult.LocalProxyUrl,
                LocalPort = 0,
                RawOutput = "tunnel_id=" + relayResult.TunnelId
            };
        }
        finally
        {
            // Disposes the client on every non-success exit, including exceptions and
            // cancellation.
            if (!keepClient)
                await client.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<bool> ProbeAgentAsync(string proxyUrl, int timeoutMs, CancellationToken ct)
    {
        var probeUrl = proxyUrl.TrimEnd('/') + "/v1/health";
        // The timeout is capped at 10 seconds. The default AgentProbeTimeoutMs of 20000 therefore
        // becomes 10000.
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Math.Min(timeoutMs, 10_000)) };
        // Any error, including a timeout or cancellation, makes this return false instead of
        // throwing.
        try
        {
            using var resp = await http.GetAsync(probeUrl, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch { return false; }
    }

    private static string SafeHost(string url)
    {
        // Returns only the host part of the endpoint. A string that cannot be parsed as an
        // absolute URI is cut to 40 characters plus an ellipsis.
        try { return new Uri(url).Host; }
        catch { return url.Length > 40 ? url[..40] + "…" : url; }
    }
}
