using System.Net;
using System.Text;
using BRINOTRO.Stubs;
using BRINOTRO.TrayTool.Bridge.Rpa.McpFox;
using Xunit;

namespace BRINOTRO.Tests.BridgeFeatures;

/// <summary>
/// The McpFOX client against a small MCP web-fetch service this test serves on 127.0.0.1: /health says
/// healthy, fox_status answers at once, fox_extract never answers.
/// </summary>
public sealed class McpFoxTests : IDisposable
{
    private sealed class FoxService : LoopbackServer
    {
        protected override async Task Handle(HttpListenerContext ctx)
        {
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            if (body.Contains("fox_extract")) await Task.Delay(Timeout.Infinite); // held until the client gives up
            var reply = ctx.Request.Url!.AbsolutePath == "/health"
                ? """{"status":"healthy","version":"1.0"}"""
                : """{"jsonrpc":"2.0","id":"1","result":{"content":[{"type":"text","text":"{\"uptime\":1}"}]}}""";
            await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
        }
    }

    private readonly FoxService _service = new();

    public void Dispose() => _service.Dispose();

    [Fact]
    public async Task Configured_client_calls_a_tool_and_a_callers_cancel_leaves_it_available()
    {
        var fox = McpFoxBridgeClient.Instance;
        fox.Configure(_service.BaseUrl);
        await fox.CheckHealthAsync();
        Assert.Equal((true, "1.0"), (fox.IsAvailable, fox.FoxVersion));
        Assert.Contains("uptime", (await fox.GetFoxStatusAsync())!.Keys);

        // A caller that gives up on its own call leaves the service available; a call that times out does not.
        using (var cts = new CancellationTokenSource(200))
            Assert.Null(await fox.ExtractCurrentPageAsync(ct: cts.Token));
        Assert.True(fox.IsAvailable);
        Assert.NotNull(await fox.GetFoxStatusAsync());
        Assert.Null(await fox.ExtractCurrentPageAsync());
        Assert.False(fox.IsAvailable);
    }
}
