using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BRINOTRO.Stubs.OcGateway;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Transport;
using Xunit;

namespace BRINOTRO.Tests.SpryClaw;

internal static class Loopback
{
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    public static async Task<bool> WaitUntilAsync(Func<bool> cond, int timeoutMs = 20_000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < end) { if (cond()) return true; await Task.Delay(100); }
        return cond();
    }
}

public class MultiOcInstanceTests
{
    [Fact]
    public async Task RemoteInstance_AddConnectRemove_EndsInAuthFailedWithoutDecryptableToken()
    {
        // The per-instance token is DPAPI-protected (Windows only); here it cannot be read, so the
        // transport must refuse to send a connect and trip its breaker after three tries.
        await using var gw = new OcGatewayStub("tok");
        var cfg = new OcInstanceConfig { InstanceId = "remote-" + Guid.NewGuid().ToString("N"), Label = "test", WsUrl = gw.WsUrl, ConnectionMode = OcConnectionMode.ActiveRemote };
        var mgr = MultiOcManager.Instance;
        var conn = await mgr.AddRemoteInstanceAsync(cfg);
        Assert.Same(conn, mgr.GetConnector(cfg.InstanceId));
        Assert.True(await Loopback.WaitUntilAsync(() => conn.LastTransportState == TransportState.AuthFailed, 30_000));
        Assert.Equal(OcConnectionStatus.Error, conn.Status);
        Assert.NotNull(conn.LastErrorMessage);
        Assert.DoesNotContain("connect", gw.RequestsSeen);
        Assert.True(await mgr.RemoveAsync(cfg.InstanceId));
        Assert.Null(mgr.GetConnector(cfg.InstanceId));
        Assert.False(await mgr.RemoveAsync(cfg.InstanceId));
        Assert.False(await mgr.RemoveAsync(MultiOcManager.PrimaryInstanceId));
    }

    [Fact]
    public async Task TestFull_StepList_StopsAtLoginWithoutToken_AndAtTcpWhenPortClosed()
    {
        await using var gw = new OcGatewayStub("tok");
        var cfg = new OcInstanceConfig { InstanceId = Guid.NewGuid().ToString("N"), Label = "t", WsUrl = gw.WsUrl, ConnectionMode = OcConnectionMode.ActiveRemote };
        var r = await MultiOcManager.TestFullAsync(cfg);
        Assert.True(r.Steps.Count == 4, string.Join(" | ", r.Steps.Select(x => $"{x.StepName}:{x.Success}:{x.Detail}")));
        Assert.True(r.Steps[0].Success);          // TCP
        Assert.True(r.Steps[1].Success);          // TLS skipped for ws://
        Assert.True(r.Steps[2].Success);          // WebSocket upgrade + connect.challenge
        Assert.False(r.Steps[3].Success);         // login needs the token
        Assert.False(r.AllPassed);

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
        cfg.WsUrl = "ws://127.0.0.1:18789";
        Assert.True(cfg.IsValid(out _));
    }
}

public class BranchTests
{
    private static JsonObject Signed(JsonObject msg, string secret)
    {
        msg["_ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var sorted = new SortedDictionary<string, JsonNode?>();
        foreach (var kv in msg) sorted[kv.Key] = kv.Value?.DeepClone();
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        msg["_sig"] = Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(sorted)))).ToLowerInvariant();
        return msg;
    }

    private static async Task<ClientWebSocket> HelloAsync(int port, JsonObject hello)
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/branch/"), CancellationToken.None);
        await ws.SendAsync(Encoding.UTF8.GetBytes(hello.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        return ws;
    }

    [Fact]
    public async Task Listener_AcceptsSignedHello_RefusesBadSignature()
    {
        var id = "br-" + Guid.NewGuid().ToString("N")[..8];
        var cfg = OcInstanceConfig.TemplateBranchReverse("branch", "s3cret");
        cfg.InstanceId = id;
        await OcBranchManager.Instance.RegisterInstanceAsync(cfg);
        var port = Loopback.FreePort();
        var listener = new OcBranchListener(port, OcBranchManager.Instance);
        await listener.StartAsync();
        await Task.Delay(200);
        try
        {
            Assert.True(listener.IsListening);
            var bad = Signed(new JsonObject { ["type"] = "branch.hello", ["data"] = new JsonObject { ["instance_id"] = id } }, "wrong");
            using (var ws = await HelloAsync(port, bad))
            {
                var buf = new byte[1024];
                var r = await ws.ReceiveAsync(buf, new CancellationTokenSource(10_000).Token);
                Assert.Equal(WebSocketMessageType.Close, r.MessageType);
                Assert.Equal("auth_failed", ws.CloseStatusDescription);
            }
            Assert.NotEqual(BranchConnectionStatus.Connected, OcBranchManager.Instance.GetSession(id)!.Status);

            var good = Signed(new JsonObject { ["type"] = "branch.hello", ["data"] = new JsonObject { ["instance_id"] = id, ["service_version"] = "1.2" } }, "s3cret");
            using var ok = await HelloAsync(port, good);
            Assert.True(await Loopback.WaitUntilAsync(() => OcBranchManager.Instance.GetSession(id)!.Status == BranchConnectionStatus.Connected, 10_000));
            Assert.Equal("1.2", OcBranchManager.Instance.GetSession(id)!.ServiceVersion);
        }
        finally
        {
            await listener.StopAsync();
            await OcBranchManager.Instance.UnregisterInstanceAsync(id);
        }
    }
}

/// <summary>Plays the branch agent's HTTP API (/v1/health) on a free loopback port.</summary>
internal sealed class AgentApiStandIn : IDisposable
{
    private readonly HttpListener _http = new();
    public int Port { get; } = Loopback.FreePort();
    public AgentApiStandIn(string instanceId)
    {
        _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _http.Start();
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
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
        Assert.Equal("node-1", (await OcBranchDiscoveryService.Instance.ProbeOneAsync("127.0.0.1", agent.Port))?.InstanceId);

        var req = new ConnectionRequest { Host = "127.0.0.1", AgentPort = agent.Port, LanProbeTimeoutMs = 5000 };
        var ok = await ConnectionOrchestrator.Instance.ConnectAsync(req, null);
        Assert.True(ok.Success);
        Assert.Equal(ConnectionTierKind.Lan, ok.WinningTier);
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
