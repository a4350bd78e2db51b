using System.Net;
using System.Net.Sockets;
using BRINOTRO.Stubs;
using BRINOTRO.TrayTool.Connectors;
using BRINOTRO.TrayTool.Connectors.Airi;
using BRINOTRO.TrayTool.Connectors.Sap;
using Xunit;

namespace BRINOTRO.Tests.Gateway;

public class ConnectorTests
{
    /// <summary>
    /// Polls every 100 ms for about 10 s. It then asserts once more, so a timeout fails with the
    /// condition still false.
    /// </summary>
    private static async Task Until(Func<bool> cond)
    {
        for (int i = 0; i < 100 && !cond(); i++) await Task.Delay(100);
        Assert.True(cond());
    }

    private static async Task<(string Text, bool Finished)> Collect(IExternalConnector c, string user)
    {
        var text = ""; var finished = false;
        // The reply is compared with the user text exactly, so no emotion prompt is added to the
        // request.
        var req = new ExternalChatRequest { Messages = [new("system", "be brief"), new("user", user)], InjectEmotionPrompt = false };
        // finished is OR-ed, so a finish flag on any chunk counts, not only on the last one.
        await foreach (var chunk in c.StreamChatAsync(req)) { text += chunk.Text; finished |= chunk.IsFinish; }
        return (text, finished);
    }

    [Fact]
    public async Task Sap_connects_lists_models_and_streams_chat()
    {
        using var server = new ModelServer { Model = "super-model" };
        await using var sap = new SapConnector(new SapConfig { Enabled = true, BaseUrl = server.BaseUrl });
        Assert.True(await sap.CheckHealthAsync());
        await sap.ConnectAsync();
        // The status is polled rather than read at once after ConnectAsync.
        await Until(() => sap.Status == ConnectorStatus.Ready);
        Assert.Contains(await sap.GetModelsAsync(), m => m.Id == "super-model");

        var (text, finished) = await Collect(sap, "hello from the tray");
        Assert.Equal("hello from the tray", text);
        Assert.True(finished);
    }

    [Fact]
    public async Task Sap_refuses_chat_until_connected()
    {
        using var server = new ModelServer();
        await using var sap = new SapConnector(new SapConfig { Enabled = true, BaseUrl = server.BaseUrl });
        // Before ConnectAsync the stream yields no text and only a finish, and no request reaches
        // the server.
        var (text, finished) = await Collect(sap, "too early");
        Assert.Equal("", text);
        Assert.True(finished);
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task Airi_authenticates_announces_and_relays_chat()
    {
        using var server = new AiriServer { Token = "airi-token" };
        var cfg = new AiriConfig { Enabled = true, BaseUrl = server.BaseUrl, AuthMode = AiriAuthMode.TokenAuth, EncryptedToken = "airi-token" };
        await using var airi = new AiriConnector(cfg);
        await airi.ConnectAsync();
        Assert.Equal(ConnectorStatus.Ready, airi.Status);
        Assert.Contains(cfg.PluginName, server.Announced);

        var (text, finished) = await Collect(airi, "hi there");
        Assert.Equal("hi there", text.Trim());
        Assert.True(finished);
    }

    [Fact]
    public async Task Airi_reconnects_when_the_server_comes_back_on_its_port()
    {
        using var server = new AiriServer();
        // A 1 s reconnect ceiling keeps the retries well inside the roughly 10 s window of Until.
        await using var airi = new AiriConnector(new AiriConfig { Enabled = true, BaseUrl = server.BaseUrl, ReconnectMaxDelaySec = 1, ConnectTimeoutMs = 3000 });
        await airi.ConnectAsync();
        Assert.Equal(ConnectorStatus.Ready, airi.Status);
        server.Stop();
        await Until(() => airi.Status == ConnectorStatus.Error);
        server.Start();
        await Until(() => airi.Status == ConnectorStatus.Ready);
        // One announcement per successful connect, so the second one proves the reconnect
        // announced the plugin again.
        Assert.Equal(2, server.Announced.Count);
    }

    [Fact]
    public async Task Airi_told_to_disconnect_while_connecting_stays_disabled()
    {
        var silent = new TcpListener(IPAddress.Loopback, 0);   // the backlog accepts; nothing ever answers
        silent.Start();
        try
        {
            var url = $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}";
            await using var airi = new AiriConnector(new AiriConfig { Enabled = true, BaseUrl = url, ReconnectMaxDelaySec = 1, ConnectTimeoutMs = 1000 });
            var seen = new List<ConnectorStatus>();
            airi.StatusChanged += s => { lock (seen) seen.Add(s); };
            var connecting = airi.ConnectAsync();
            // Disconnect only once the connect attempt is in flight; this is the race under test.
            await Until(() => airi.Status == ConnectorStatus.Connecting);
            await airi.DisconnectAsync();
            await connecting.WaitAsync(TimeSpan.FromSeconds(5));
            await Task.Delay(2500);   // past the first retry's 1 s back-off and its connect timeout
            // The aborted attempt gives Error, then Disabled. No Connecting follows, so no retry
            // started after the disconnect.
            lock (seen) Assert.Equal(new[] { ConnectorStatus.Connecting, ConnectorStatus.Error, ConnectorStatus.Disabled }, seen);
        }
        finally { silent.Stop(); }
    }

    [Fact]
    public async Task Airi_with_a_wrong_token_ends_in_error()
    {
        using var server = new AiriServer { Token = "airi-token" };
        await using var airi = new AiriConnector(new AiriConfig
        {
            Enabled = true, BaseUrl = server.BaseUrl, AuthMode = AiriAuthMode.TokenAuth, EncryptedToken = "wrong", ConnectTimeoutMs = 3000,
        });
        await airi.ConnectAsync();
        Assert.Equal(ConnectorStatus.Error, airi.Status);
        Assert.NotEmpty(airi.LastError);
        // A rejected token never reaches the announcement.
        Assert.Empty(server.Announced);
    }
}
