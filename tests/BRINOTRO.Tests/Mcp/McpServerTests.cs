using System.IO.Pipelines;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.Bridge.Mcp;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.CLI.Tools;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

namespace BRINOTRO.Tests.Mcp;

[Collection("Mcp")]
public class McpServerTests
{

    /// <summary>
    /// Prefers "status" and otherwise takes the first "alias.list" tool; both run with empty
    /// arguments.
    /// </summary>
    private static string PickTool(IEnumerable<string> names) =>
        names.Contains("status") ? "status" : names.First(n => n.StartsWith("alias.list", StringComparison.Ordinal));

    [Fact]
    public async Task McpServe_OverStreamPair_ListsAndRunsCliTools_AndRejectsBadArgumentsAndUnknownTool()
    {
        // The CLI commands must be registered before the server lists them as tools.
        CliBootstrap.Initialize(appVersion: null);
        // The server reads toServer and writes toClient. The client uses the other ends of the
        // same two pipes.
        var toServer = new Pipe();
        var toClient = new Pipe();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var serverTask = McpServerHost.RunAsync(toServer.Reader.AsStream(), toClient.Writer.AsStream(), cts.Token);

        await using (var client = await McpClient.CreateAsync(
            new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()), cancellationToken: cts.Token))
        {
            var tools = await client.ListToolsAsync(cancellationToken: cts.Token);
            var expected = CliToolCatalog.For(CliToolExposure.External).Select(t => t.Name).ToList();
            Assert.NotEmpty(expected);
            // Compared in sorted order: exactly the externally exposed tools, no more and no
            // fewer.
            Assert.Equal(expected.OrderBy(n => n), tools.Select(t => t.Name).OrderBy(n => n));

            var name = PickTool(expected);
            var result = await client.CallToolAsync(name, new Dictionary<string, object?>(), cancellationToken: cts.Token);
            // IsError is nullable, so both null and false count as success.
            Assert.NotEqual(true, result.IsError);
            var text = Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text;
            Assert.Contains("\"ok\": true", text);
            Assert.Contains($"\"command\": \"{name}\"", text);

            // Arguments are checked as the text route checks them: missing, out of range, unknown.
            foreach (var (tool, args, code) in new[] { ("alias.show", "{}", 102), ("config.get", """{"key":"bogus"}""", 103), ("config.get", """{"nope":1}""", 103) })
            {
                // Code 102 stands for a missing argument, and 103 for an out-of-range or unknown
                // one.
                var bad = await client.CallToolAsync(tool, JsonSerializer.Deserialize<Dictionary<string, object?>>(args)!, cancellationToken: cts.Token);
                Assert.True(bad.IsError);
                Assert.Contains($"\"code\": {code}", Assert.IsType<TextContentBlock>(Assert.Single(bad.Content)).Text);
            }

            // An unknown tool is a protocol error with InvalidParams, not a tool result with
            // IsError set.
            var ex = await Assert.ThrowsAsync<McpProtocolException>(() =>
                client.CallToolAsync("no.such.tool", new Dictionary<string, object?>(), cancellationToken: cts.Token).AsTask());
            Assert.Equal(McpErrorCode.InvalidParams, ex.ErrorCode);
        }
        // Completing the server's input ends the session, and the server returns 0.
        toServer.Writer.Complete();
        Assert.Equal(0, await serverTask.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task McpHttpServe_AcceptsIssuedToken_RefusesMissingAndRevokedToken()
    {
        var dir = Directory.CreateTempSubdirectory("mcp-http-");
        var oldStore = McpTokenStore.StorePath;
        McpTokenStore.StorePath = Path.Combine(dir.FullName, "tokens.json");
        var port = Loopback.FreePort();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // The server runs in-process, taking the same arguments as the command line.
        var serverTask = McpHttpServer.RunHttpAsync(["--mcp-http-serve", "--port", port.ToString()], cts.Token);
        try
        {
            var (_, secret, err) = McpTokenStore.Issue("test-client", 1);
            Assert.Null(err);
            var endpoint = new Uri($"http://127.0.0.1:{port}/mcp");
            await using (var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
            {
                Endpoint = endpoint,
                TransportMode = HttpTransportMode.StreamableHttp,
                AdditionalHeaders = new Dictionary<string, string> { ["Authorization"] = "Bearer " + secret },
            }), cancellationToken: cts.Token))
            {
                var tools = await client.ListToolsAsync(cancellationToken: cts.Token);
                Assert.Contains(tools, t => t.Name == PickTool(tools.Select(x => x.Name)));
                // Bad arguments still come back as a tool error over authenticated HTTP.
                Assert.True((await client.CallToolAsync("config.get", new Dictionary<string, object?> { ["key"] = "bogus" }, cancellationToken: cts.Token)).IsError);
            }
            // A token that has been used records LastUsedAt.
            Assert.NotNull(McpTokenStore.List().Single().LastUsedAt);

            using var http = new HttpClient();
            async Task<HttpStatusCode> Post(string? bearer)
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}""", Encoding.UTF8, "application/json"),
                };
                // Streamable HTTP needs the client to accept both JSON and an event stream.
                req.Headers.Accept.ParseAdd("application/json, text/event-stream");
                if (bearer != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                using var res = await http.SendAsync(req, cts.Token);
                return res.StatusCode;
            }
            Assert.Equal(HttpStatusCode.OK, await Post(secret));
            Assert.Equal(HttpStatusCode.Unauthorized, await Post(null));
            // The "ttk_" prefix alone does not make a secret valid.
            Assert.Equal(HttpStatusCode.Unauthorized, await Post("ttk_not-issued"));
            // Revoke returns null on success and an error text otherwise.
            Assert.Null(McpTokenStore.Revoke("test-client"));
            Assert.Equal(HttpStatusCode.Unauthorized, await Post(secret));
        }
        finally
        {
            // Waiting for the server to stop releases the store before its path is restored.
            cts.Cancel();
            await serverTask.WaitAsync(TimeSpan.FromSeconds(10));
            McpTokenStore.StorePath = oldStore;
            dir.Delete(true);
        }
    }

    [Fact]
    public void TokenStore_RefusesBadNames_DuplicateActiveNames_AndExpiredTokens()
    {
        var dir = Directory.CreateTempSubdirectory("mcp-tok-");
        var oldStore = McpTokenStore.StorePath;
        McpTokenStore.StorePath = Path.Combine(dir.FullName, "tokens.json");
        try
        {
            // "Bad_Name" is refused as a token name.
            Assert.NotNull(McpTokenStore.Issue("Bad_Name", 1).Error);
            // An expiry argument of 0 issues a token that never expires.
            var (entry, secret, _) = McpTokenStore.Issue("agent-one", 0);
            Assert.Null(entry!.ExpiresAt);
            Assert.StartsWith("ttk_", secret);
            // A name that is still active cannot be issued again.
            Assert.NotNull(McpTokenStore.Issue("agent-one", 1).Error);
            // The store file never holds the plain secret.
            Assert.DoesNotContain(secret!, File.ReadAllText(McpTokenStore.StorePath));
            Assert.NotNull(McpTokenStore.Validate(secret));

            // An entry whose expiry has passed no longer validates.
            File.WriteAllText(McpTokenStore.StorePath, File.ReadAllText(McpTokenStore.StorePath)
                .Replace("\"expiresAt\": null", "\"expiresAt\": \"2000-01-01 00:00:00\""));
            // The edit above depends on the store writing "expiresAt": null in exactly that form.
            Assert.Null(McpTokenStore.Validate(secret));
            Assert.NotNull(McpTokenStore.Revoke("nobody"));
        }
        finally
        {
            McpTokenStore.StorePath = oldStore;
            dir.Delete(true);
        }
    }

    [Fact]
    public async Task TokenStore_IssuingWhileAnotherProcessValidates_LosesNoToken()
    {
        var dir = Directory.CreateTempSubdirectory("mcp-tok-");
        var oldStore = McpTokenStore.StorePath;
        McpTokenStore.StorePath = Path.Combine(dir.FullName, "tokens.json");
        // A second copy of the program's assembly has its own statics and lock, as the HTTP server process has.
        var process2 = new AssemblyLoadContext("mcp-http-serve", isCollectible: true);
        try
        {
            // Reflection is needed because types from the second load context are distinct from
            // this one's.
            var store2 = process2.LoadFromAssemblyPath(typeof(McpTokenStore).Assembly.Location).GetType(typeof(McpTokenStore).FullName!)!;
            // Both copies point at the same store file, so only file-level coordination keeps them
            // consistent.
            store2.GetProperty(nameof(McpTokenStore.StorePath))!.SetValue(null, McpTokenStore.StorePath);
            var (_, secret, _) = McpTokenStore.Issue("http-client", 0);
            using var stop = new CancellationTokenSource();
            var requests = Task.Run(() =>
            {
                // Every validate must succeed while issues run. If a write ever left the file
                // unreadable, the secret would be lost.
                while (!stop.IsCancellationRequested)
                    Assert.NotNull(store2.GetMethod(nameof(McpTokenStore.Validate))!.Invoke(null, [secret]));
            });
            for (var i = 0; i < 30; i++) Assert.Null(McpTokenStore.Issue($"agent-{i:00}", 1).Error);
            stop.Cancel();
            await requests;
            // 31 means the http-client token plus the 30 agent tokens.
            Assert.Equal(31, McpTokenStore.List().Count);
        }
        finally
        {
            // The collectible context is unloaded so its copy of the assembly and its statics are
            // released.
            process2.Unload();
            McpTokenStore.StorePath = oldStore;
            dir.Delete(true);
        }
    }
}
