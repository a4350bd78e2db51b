using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using BRINOTRO.Stubs.OcGateway;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Transport;
using Xunit;

namespace BRINOTRO.Tests.SpryClaw;

public class MultiOcInstanceTests
{
    [Fact]
    public async Task RemoteInstance_AddStartRemove_SendsNoConnectWithoutDecryptableToken()
    {
        // The per-instance token is DPAPI-protected (Windows only); here it cannot be read, so the
        // transport must not send a connect with an empty token: the attempt fails as an auth
        // failure and the transport waits to retry (after three, it would stop in AuthFailed).
        await using var gw = new OcGatewayStub("tok");
        // The Guid keeps the id unique, since the manager is a singleton that outlives a single
        // test.
        var cfg = new OcInstanceConfig { InstanceId = "remote-" + Guid.NewGuid().ToString("N"), Label = "test", WsUrl = gw.WsUrl, ConnectionMode = OcConnectionMode.ActiveRemote };
        var mgr = MultiOcManager.Instance;
        var conn = await mgr.AddRemoteInstanceAsync(cfg);
        Assert.Same(conn, mgr.GetConnector(cfg.InstanceId));
        Assert.True(await Loopback.WaitUntilAsync(() => conn.LastTransportState == TransportState.Reconnecting, 20_000));
        Assert.NotEqual(OcConnectionStatus.Connected, conn.Status);
        Assert.DoesNotContain("connect", gw.RequestsSeen);
        Assert.True(await mgr.RemoveAsync(cfg.InstanceId));
        Assert.Null(mgr.GetConnector(cfg.InstanceId));
        // Removing an id a second time returns false, and the primary instance is never removed
        // this way.
        Assert.False(await mgr.RemoveAsync(cfg.InstanceId));
        Assert.False(await mgr.RemoveAsync(MultiOcManager.PrimaryInstanceId));
    }

    [Fact]
    public async Task TestFull_StepList_StopsAtLoginWithoutToken_AndAtTcpWhenPortClosed()
    {
        await using var gw = new OcGatewayStub("tok");
        var cfg = new OcInstanceConfig { InstanceId = Guid.NewGuid().ToString("N"), Label = "t", WsUrl = gw.WsUrl, ConnectionMode = OcConnectionMode.ActiveRemote };
        var r = await MultiOcManager.TestFullAsync(cfg);
        // Four steps run against this gateway; only login fails, because it needs the token.
        Assert.Equal(4, r.Steps.Count);
        Assert.True(r.Steps[0].Success);          // TCP
        Assert.True(r.Steps[1].Success);          // TLS skipped for ws://
        Assert.True(r.Steps[2].Success);          // WebSocket upgrade + connect.challenge
        Assert.False(r.Steps[3].Success);         // login needs the token
        Assert.False(r.AllPassed);

        // Nothing listens on this port, so only the TCP step is reported and the later steps are
        // not attempted.
        cfg.WsUrl = $"ws://127.0.0.1:{Loopback.FreePort()}/";
        var down = await MultiOcManager.TestFullAsync(cfg);
        Assert.Single(down.Steps);
        Assert.False(down.Steps[0].Success);
    }

    [Fact]
    public void Validation_RejectsEmptyUrl()
    {
        var cfg = new OcInstanceConfig { Label = "prod", WsUrl = "", ConnectionMode = OcConnectionMode.ActiveRemote };
        Assert.False(cfg.IsValid(out var err));
        Assert.NotNull(err);
        var report = OcInstanceValidator.Validate(cfg);
        Assert.True(report.HasBlockingErrors);
        Assert.True(report.GetField("WsUrl").IsError);
        // An address not yet filled in (null) is reported the same way.
        cfg.WsUrl = null!;
        Assert.True(OcInstanceValidator.Validate(cfg).GetField("WsUrl").IsError);
        cfg.WsUrl = "ws://127.0.0.1:18789";
        Assert.True(cfg.IsValid(out _));
    }
}

/// <summary>Plays the branch agent's HTTP API (/v1/health) on a free loopback port.</summary>
internal sealed class AgentApiStandIn : IDisposable
{
    private readonly HttpListener _http = new();
    public int Port { get; } = Loopback.FreePort();
    /// <summary>
    /// Answers /v1/health with JSON carrying the given instance id and 404 for any other path.
    /// </summary>
    public AgentApiStandIn(string instanceId)
    {
        _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _http.Start();
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                // Dispose closes the listener, which makes GetContextAsync throw; the catch ends
                // the loop quietly.
                try { c = await _http.GetContextAsync(); } catch { return; }
                var body = c.Request.Url!.AbsolutePath == "/v1/health"
                    ? $"{{\"service\":\"BranchService\",\"version\":\"1.0\",\"instance_id\":\"{instanceId}\",\"branch_port\":18880}}" : null;
                c.Response.StatusCode = body is null ? 404 : 200;
                if (body is not null) await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                c.Response.Close();
            }
        });
    }
    public void Dispose() => _http.Close();
}

public class ConnectionOrchestratorTests
{
    [Fact]
    public async Task LanTier_ReachesAgent_AndFailsWithDiagnosticWhenNothingListens()
    {
        using var agent = new AgentApiStandIn("node-1");
        // ProbeOneAsync reads the instance_id field of the health answer.
        Assert.Equal("node-1", (await OcBranchDiscoveryService.Instance.ProbeOneAsync("127.0.0.1", agent.Port))?.InstanceId);

        var req = new ConnectionRequest { Host = "127.0.0.1", AgentPort = agent.Port, LanProbeTimeoutMs = 5000 };
        var ok = await ConnectionOrchestrator.Instance.ConnectAsync(req, null);
        Assert.True(ok.Success);
        Assert.Equal(ConnectionTierKind.Lan, ok.WinningTier);
        // The agent URL is built from host and port with /v1 appended.
        Assert.Equal($"http://127.0.0.1:{agent.Port}/v1", ok.AgentApiUrl);
        Assert.Equal("node-1", ok.DiscoveredInstance?.InstanceId);

        // No user: the SSH tier does not apply, so only the LAN attempt is reported.
        var down = await ConnectionOrchestrator.Instance.ConnectAsync(
            new ConnectionRequest { Host = "127.0.0.1", AgentPort = Loopback.FreePort(), LanProbeTimeoutMs = 3000 }, null);
        Assert.Equal(ConnectionOutcome.Failed, down.Outcome);
        var d = Assert.Single(down.TierDiagnostics);
        Assert.Equal(ConnectionTierKind.Lan, d.Tier);
        Assert.False(d.Succeeded);
    }
}
