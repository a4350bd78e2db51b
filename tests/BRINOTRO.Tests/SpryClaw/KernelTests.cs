using System.Text.Json;
using System.Text.Json.Nodes;
using BRINOTRO.Stubs.OcGateway;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.SpryClaw;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Session;
using BRINOTRO.TrayTool.SpryClaw.Transport;
using Xunit;

namespace BRINOTRO.Tests.SpryClaw;

/// <summary>
/// The kernel as BRINOTROTrayApp starts it, against the stand-in gateway. The primary token is kept
/// with DPAPI (Windows only), so on this machine no token can be put in place and the kernel sends
/// an empty one: a gateway with an empty token accepts it, one with a token refuses it.
/// </summary>
public class KernelTests
{
    private static void UseGateway(OcGatewayStub gw)
        => ConfigurationManager.Instance.Current.SpryClawX = new SpryClawXConfig { Enabled = true, OcWsUrl = gw.WsUrl };

    [Fact]
    public async Task KernelStart_ConnectsAndServesPluginFunctions_WrongTokenNeverConnects()
    {
        var orch = SpryClawXOrchestrator.Instance;
        await using (var refusing = new OcGatewayStub("tok"))
        {
            UseGateway(refusing);
            await orch.StartAsync();
            Assert.True(await Loopback.WaitUntilAsync(() => refusing.RejectedConnects > 0, 20_000));
            await Task.Delay(500);
            Assert.False(OCWebSocketTransport.Instance.IsConnected);
            Assert.NotEqual(SpryClawXStatus.Connected, AppState.Instance.SpryClawXStatus);
            await orch.StopAsync();
        }

        await using var gw = new OcGatewayStub("");
        gw.Accounts.Add(new JsonObject { ["channelType"] = "telegram", ["accountId"] = "bot1", ["name"] = "Bot", ["connected"] = true });
        UseGateway(gw);
        await MultiOcManager.Instance.InitializeAsync(ConfigurationManager.Instance.Current.SpryClawX!);
        await orch.StartAsync();
        try
        {
            Assert.True(await Loopback.WaitUntilAsync(() => AppState.Instance.SpryClawXStatus == SpryClawXStatus.Connected, 20_000));
            Assert.True(OCWebSocketTransport.Instance.IsConnected);

            // The program's own key form ("agent:main:{channel}-{account}") passes the sanitizer and
            // reaches the gateway; a key with '/' is refused before the wire.
            var plugin = new SpryClawXPlugin();
            var key = SessionManager.BuildSessionKey("telegram", "bot1");
            var sent = JsonNode.Parse(await plugin.SendChannelMessageAsync(key, "hello there"))!;
            Assert.True((bool?)sent["ok"], sent.ToJsonString());
            Assert.True(await Loopback.WaitUntilAsync(() => gw.History(key).Any(m => (string?)m["content"] == "hello there")));
            Assert.True(await Loopback.WaitUntilAsync(() => (string?)JsonNode.Parse(plugin.GetSessionStatus(key))!["sessionKey"] == key));
            const string traversal = "agent:main:../../etc/passwd";
            Assert.False((bool?)JsonNode.Parse(await plugin.SendChannelMessageAsync(traversal, "x"))!["ok"] ?? true);
            Assert.Empty(gw.History(traversal));

            Assert.True(await Loopback.WaitUntilAsync(() => JsonNode.Parse(plugin.GetChannelList()) is JsonArray { Count: > 0 }));
            var ch = JsonNode.Parse(plugin.GetChannelList())!.AsArray()[0]!;
            Assert.Equal("bot1", (string?)ch["accountId"]);
            Assert.Equal("connected", (string?)ch["status"]);

            Assert.NotNull(JsonNode.Parse(plugin.ListActiveSessions()));
            Assert.Equal("Connected", (string?)JsonNode.Parse(plugin.GetKernelStatus())!["status"]);

            // The gateway's side of the connection goes away: the transport connects again.
            int accepted = gw.AcceptedConnects;
            var clients = (System.Collections.IDictionary)typeof(OcGatewayStub)
                .GetField("_clients", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(gw)!;
            foreach (System.Collections.DictionaryEntry c in clients)
            {
                var (ws, sendLock) = ((System.Net.WebSockets.WebSocket)c.Key, (SemaphoreSlim)c.Value!);
                await sendLock.WaitAsync();
                try { await ws.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "restart", default); }
                finally { sendLock.Release(); }
                ws.Abort();
            }
            Assert.True(await Loopback.WaitUntilAsync(() => gw.AcceptedConnects > accepted && OCWebSocketTransport.Instance.IsConnected));
        }
        finally { await orch.StopAsync(); }
    }
}
