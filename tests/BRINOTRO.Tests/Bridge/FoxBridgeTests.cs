/*
 * Exercises the native-messaging bridge end to end, with in-memory pipes standing in for the
 * browser extension. Frames in both directions are a four-byte little-endian length followed by
 * UTF-8 JSON, written and read by the two helpers. An HTTP client posts to the service's /mcp
 * endpoint, and the service hands the request to a relay started by
 * FoxBridgeRelayEntry.RunRelayAsync. The test reads that request off the relay's output and writes
 * the answer back on its input, matched by requestId. The tests cover the token check, the frame
 * size bound, relay shutdown on sleep, stop and restart, a second relay taking over, and a first
 * start from a config with no bridge section.
 */
using System.Buffers.Binary;
using System.IO.Pipelines;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BRINOTRO.Tests.Mcp;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.FoxBridge;
using Xunit;

namespace BRINOTRO.Tests.Bridge;

/// <summary>
/// The tests share the singleton FoxBridgeService.Instance and its pipe, so they sit in one xUnit
/// collection, which keeps them from running at the same time.
/// </summary>
[Collection("FoxBridge")]
public class FoxBridgeTests
{
    /// <summary>
    /// Writes one frame: the payload's byte count as a little-endian uint, then the bytes. For
    /// {"type":"hello"} (16 bytes) the head is 10 00 00 00.
    /// </summary>
    private static async Task WriteFrameAsync(Stream s, string json, CancellationToken ct)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        var head = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(head, (uint)payload.Length);
        await s.WriteAsync(head, ct);
        await s.WriteAsync(payload, ct);
        await s.FlushAsync(ct);
    }

    /// <summary>
    /// Reads the four-byte length, then exactly that many bytes. ReadExactlyAsync throws if the
    /// stream ends first, so a relay that closes mid-frame fails the test instead of yielding a
    /// short string.
    /// </summary>
    private static async Task<string> ReadFrameAsync(Stream s, CancellationToken ct)
    {
        var head = new byte[4];
        await s.ReadExactlyAsync(head, ct);
        var payload = new byte[BinaryPrimitives.ReadUInt32LittleEndian(head)];
        await s.ReadExactlyAsync(payload, ct);
        return Encoding.UTF8.GetString(payload);
    }

    [Fact]
    public async Task HttpMcpRequest_TravelsThroughPipeAndRelay_AndTheExtensionAnswerComesBack_AndAStoppedServiceTakesNoRelay()
    {
        var svc = FoxBridgeService.Instance;
        var config = FoxBridgeConfig.Default();
        config.Port = Loopback.FreePort();
        config.AutoRegisterOnInstall = false;
        config.Auth.Token = "fox-test-token";
        config.RequestTimeoutSeconds = 5;
        // chromeIn plays the browser writing to the relay's stdin; chromeOut is the relay's stdout
        // that the browser reads.
        var chromeIn = new Pipe();
        var chromeOut = new Pipe();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await svc.StartAsync(config).WaitAsync(cts.Token);
        Task<int>? relay = null;
        try
        {
            // The status summary's error message explains a failed start in the assertion output.
            Assert.True(svc.IsStarted, svc.Reporter.GetStatusSummary().ErrorMessage);
            // The relay's result code is checked later: 0 when its input ends or it is replaced, 1
            // when it finds no running service.
            relay = FoxBridgeRelayEntry.RunRelayAsync(cts.Token, chromeIn.Reader.AsStream(), chromeOut.Writer.AsStream());
            // The extension speaks first once its native port opens.
            await WriteFrameAsync(chromeIn.Writer.AsStream(), """{"type":"hello"}""", cts.Token);

            using var http = new HttpClient();
            var url = $"http://127.0.0.1:{config.Port}/mcp";
            HttpRequestMessage Request(string token) => new(HttpMethod.Post, url)
            {
                Content = new StringContent("""{"jsonrpc":"2.0","id":7,"method":"tools/call","params":{"name":"page_text"}}""", Encoding.UTF8, "application/json"),
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
            };

            // A wrong bearer token is refused with 401 before anything is written to the relay.
            using (var refused = await http.SendAsync(Request("wrong"), cts.Token))
                Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

            // Left pending on purpose: it completes only after the test answers the frame the
            // service writes through the relay.
            var pending = http.SendAsync(Request("fox-test-token"), cts.Token);
            var frame = JsonDocument.Parse(await ReadFrameAsync(chromeOut.Reader.AsStream(), cts.Token)).RootElement;
            Assert.Equal("http_request", frame.GetProperty("type").GetString());
            Assert.Equal("/mcp", frame.GetProperty("path").GetString());
            Assert.Equal("tools/call", frame.GetProperty("body").GetProperty("method").GetString());
            // The answer must carry the same requestId, since the service matches it to the
            // waiting HTTP request by that id.
            var requestId = frame.GetProperty("requestId").GetString();
            await WriteFrameAsync(chromeIn.Writer.AsStream(),
                JsonSerializer.Serialize(new { requestId, status = 200, body = new { jsonrpc = "2.0", id = 7, result = new { content = new[] { new { type = "text", text = "page body" } } } } }), cts.Token);

            using var answer = await pending;
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            Assert.Contains("page body", await answer.Content.ReadAsStringAsync(cts.Token));
            var summary = svc.Reporter.GetStatusSummary();
            // One call, one success, no failures: the refused request above is not counted.
            Assert.Equal((1, 1, 0), (summary.ToolCallCount, summary.ToolSuccessCount, summary.ToolFailCount));

            // A request too large for one frame never reaches the extension and times out; the next one still goes out.
            (await http.SendAsync(new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent($"\"{new string('x', 10 * 1024 * 1024)}\"", Encoding.UTF8, "application/json"),
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", "fox-test-token") },
            }, cts.Token)).Dispose();
            // The body above is 10,485,760 x's plus two quotes, 10,485,762 bytes, over the bound;
            // it waits out the 5-second RequestTimeoutSeconds and its status is not checked.
            // Reading this request's frame as the very next one shows the large body was never
            // written to the relay.
            pending = http.SendAsync(Request("fox-test-token"), cts.Token);
            requestId = JsonDocument.Parse(await ReadFrameAsync(chromeOut.Reader.AsStream(), cts.Token)).RootElement.GetProperty("requestId").GetString();
            await WriteFrameAsync(chromeIn.Writer.AsStream(), JsonSerializer.Serialize(new { requestId, status = 200, body = new { } }), cts.Token);
            using (var next = await pending)
                Assert.Equal(HttpStatusCode.OK, next.StatusCode);

            // The extension's worker sleeps: its relay ends and the service waits for the next one.
            chromeIn.Writer.Complete();
            // Completing chromeIn gives the relay end of input, so it returns 0; the service then
            // reports SwAsleep instead of stopping.
            Assert.Equal(0, await relay.WaitAsync(cts.Token));
            Assert.True(await Loopback.WaitUntilAsync(() => svc.Status == FoxBridgeStatus.SwAsleep, 10_000));
            // Stopped, as a restart first stops it, the service leaves no pipe: a relay started then finds no main
            // instance, instead of attaching to a pipe that the next start does not serve.
            await svc.StopAsync().WaitAsync(cts.Token);
            using var gap = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // With the service stopped, a relay finds no pipe and returns 1; the 2-second token
            // bounds its search and the outer token bounds the test.
            Assert.Equal(1, await FoxBridgeRelayEntry.RunRelayAsync(gap.Token, new Pipe().Reader.AsStream(), Stream.Null).WaitAsync(cts.Token));
        }
        finally
        {
            // Completing again covers a failure before the earlier Complete; every wait is bounded
            // so a stuck relay or stop cannot hang the run.
            chromeIn.Writer.Complete();
            if (relay != null) await relay.WaitAsync(TimeSpan.FromSeconds(10));
            await svc.StopAsync().WaitAsync(TimeSpan.FromSeconds(20));
        }
        // Checked after the finally block, so it also confirms the cleanup stop took effect.
        Assert.False(svc.IsStarted);
    }

    [Fact]
    public async Task Relay_StopsOnAFrameOverTenMegabytes()
    {
        var svc = FoxBridgeService.Instance;
        var config = FoxBridgeConfig.Default();
        config.Port = Loopback.FreePort();
        config.AutoRegisterOnInstall = false;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await svc.StartAsync(config).WaitAsync(cts.Token);
        try
        {
            var chromeIn = new Pipe();
            var relay = FoxBridgeRelayEntry.RunRelayAsync(cts.Token, chromeIn.Reader.AsStream(), Stream.Null);
            var head = new byte[4];
            // The head claims 10,485,761 bytes, one over the 10 MiB bound, and no payload follows.
            BinaryPrimitives.WriteUInt32LittleEndian(head, 10 * 1024 * 1024 + 1);
            await chromeIn.Writer.WriteAsync(head, cts.Token);
            // The input stays open: only the size bound can end the relay before cts does.
            Assert.Equal(0, await relay.WaitAsync(cts.Token));
            // cts not yet cancelled shows the relay returned on the size check, not on the
            // 20-second timeout.
            Assert.False(cts.IsCancellationRequested);
        }
        finally { await svc.StopAsync().WaitAsync(TimeSpan.FromSeconds(20)); }
    }

    [Fact]
    public async Task Relay_EndsWhenTheServiceRestarts_ThoughTheExtensionWritesNothingMore()
    {
        var svc = FoxBridgeService.Instance;
        var config = FoxBridgeConfig.Default();
        config.Port = Loopback.FreePort();
        config.AutoRegisterOnInstall = false;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var chromeIn = new Pipe();
        // Read as the console's stdin is (Stream.ReadAsync over a blocking Read): a read once started ignores the cancel.
        var stdin = Stream.Synchronized(chromeIn.Reader.AsStream());
        await svc.StartAsync(config).WaitAsync(cts.Token);
        try
        {
            var relay = FoxBridgeRelayEntry.RunRelayAsync(cts.Token, stdin, Stream.Null);
            await WriteFrameAsync(chromeIn.Writer.AsStream(), """{"type":"hello"}""", cts.Token);
            Assert.True(await Loopback.WaitUntilAsync(() => svc.Status == FoxBridgeStatus.Connected, 10_000));
            // The status panel's restart: the relay ends with its pipe, so the extension can start the next one.
            await svc.RestartAsync().WaitAsync(cts.Token);
            // Returning 0 within 5 seconds shows the restart ended the relay though its stdin
            // stayed silent.
            Assert.Equal(0, await relay.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally
        {
            chromeIn.Writer.Complete();   // EOF ends the read still waiting on the silent stdin
            await svc.StopAsync().WaitAsync(TimeSpan.FromSeconds(20));
        }
    }

    [Fact]
    public async Task ASecondRelay_TakesOverWhileTheFirstSessionIsBusy_AndItsFramesArriveWhole()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Drives NativeMessageChannel's pipe server directly, without FoxBridgeService.
        var channel = new NativeMessageChannel(FoxBridgeConfig.Default());
        var busy = new TaskCompletionSource();
        var release = new TaskCompletionSource();
        var got = System.Threading.Channels.Channel.CreateUnbounded<string>();
        // Frame n:0 blocks its handler until release, keeping the first session busy; every other
        // frame goes into got in arrival order.
        channel.MessageReceived += (_, e) =>
        {
            if (e.Json != """{"n":0}""") { got.Writer.TryWrite(e.Json); return; }
            busy.SetResult();
            release.Task.Wait(cts.Token);   // the first session is still handling its frame
        };
        channel.StartPipeServer();
        var in1 = new Pipe();
        var in2 = new Pipe();
        try
        {
            var relay1 = FoxBridgeRelayEntry.RunRelayAsync(cts.Token, in1.Reader.AsStream(), Stream.Null);
            await WriteFrameAsync(in1.Writer.AsStream(), """{"n":0}""", cts.Token);
            // Waiting on busy ensures the first session is inside its handler before the second
            // relay starts.
            await busy.Task.WaitAsync(cts.Token);
            // The extension's worker restarts and its next relay connects.
            var relay2 = FoxBridgeRelayEntry.RunRelayAsync(cts.Token, in2.Reader.AsStream(), Stream.Null);
            await WriteFrameAsync(in2.Writer.AsStream(), """{"n":1}""", cts.Token);
            Assert.Equal("""{"n":1}""", await got.Reader.ReadAsync(cts.Token));
            // relay1 returns 0 once replaced, while its handler is still blocked.
            Assert.Equal(0, await relay1.WaitAsync(cts.Token));   // the new relay replaced the first
            release.SetResult();
            // After release, frames 2 to 4 must each arrive intact and in order; with i = 2 the
            // raw string yields {"n":2}.
            for (var i = 2; i < 5; i++)
            {
                await WriteFrameAsync(in2.Writer.AsStream(), $$"""{"n":{{i}}}""", cts.Token);
                Assert.Equal($$"""{"n":{{i}}}""", await got.Reader.ReadAsync(cts.Token));
            }
        }
        finally
        {
            // Released before disposal so the blocked handler can return.
            release.TrySetResult();
            in1.Writer.Complete();
            in2.Writer.Complete();
            await channel.DisposeAsync();
        }
    }

    [Fact]
    public async Task StartedAsTheAppStartsIt_WithNoSection_SavesItsToken_WritesTheClientConfig_AndLetsTheTokenIn()
    {
        var cm = ConfigurationManager.Instance;
        var svc = FoxBridgeService.Instance;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        Directory.CreateDirectory(Path.GetDirectoryName(Constants.ConfigFile)!);
        // A config whose foxBridge is null stands for one with no bridge section.
        await File.WriteAllTextAsync(Constants.ConfigFile, """{ "version": "3.4", "foxBridge": null }""", cts.Token);
        await cm.LoadAsync().WaitAsync(cts.Token);
        // Starting from the ConfigurationManager fills in the missing section with a new token and
        // saves it to the config file.
        await svc.StartAsync(cm).WaitAsync(cts.Token);   // the section's default port; whether it binds does not matter here
        await svc.StopAsync().WaitAsync(cts.Token);
        var token = JsonDocument.Parse(File.ReadAllText(Constants.ConfigFile)).RootElement.GetProperty("foxBridge").GetProperty("auth").GetProperty("token").GetString();
        // The token is read back from the file, showing it was persisted and not only held in
        // memory.
        Assert.StartsWith("fbt_", token);

        // The next start reads the saved token; a client sends it to the port set in the config.
        var port = Loopback.FreePort();
        // The new port is saved and reloaded, so the second start takes both port and token from
        // the file.
        cm.Current.FoxBridge!.Port = port;
        await cm.SaveAsync().WaitAsync(cts.Token);
        await cm.LoadAsync().WaitAsync(cts.Token);
        var chromeIn = new Pipe();
        var chromeOut = new Pipe();
        await svc.StartAsync(cm).WaitAsync(cts.Token);
        var relay = FoxBridgeRelayEntry.RunRelayAsync(cts.Token, chromeIn.Reader.AsStream(), chromeOut.Writer.AsStream());
        try
        {
            Assert.Equal(token, cm.Current.FoxBridge!.Auth.Token);
            var claude = File.ReadAllText(new ClaudeDesktopIntegration().ConfigPath);
            Assert.Contains($"http://127.0.0.1:{port}/mcp", claude);
            Assert.Contains($"Bearer {token}", claude);
            // The first byte must be '{', so the client config is written without a UTF-8
            // byte-order mark.
            Assert.Equal((byte)'{', File.ReadAllBytes(new ClaudeDesktopIntegration().ConfigPath)[0]);   // no byte-order mark before the JSON

            // Sent at once after the relay's first frame, the request may come before the channel connects: it then
            // waits in the buffer and is replayed when the channel connects.
            await WriteFrameAsync(chromeIn.Writer.AsStream(), """{"type":"hello"}""", cts.Token);
            using var http = new HttpClient();
            var pending = http.SendAsync(new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/mcp")
            {
                Content = new StringContent("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}""", Encoding.UTF8, "application/json"),
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) },
            }, cts.Token);
            // Whether it was buffered and replayed or sent directly, the request shows up as the
            // next frame on the relay's output.
            var requestId = JsonDocument.Parse(await ReadFrameAsync(chromeOut.Reader.AsStream(), cts.Token)).RootElement.GetProperty("requestId").GetString();
            await WriteFrameAsync(chromeIn.Writer.AsStream(), JsonSerializer.Serialize(new { requestId, status = 200, body = new { jsonrpc = "2.0", id = 1, result = new { } } }), cts.Token);
            using var answer = await pending;
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        }
        finally
        {
            chromeIn.Writer.Complete();
            await relay.WaitAsync(TimeSpan.FromSeconds(10));
            await svc.StopAsync().WaitAsync(TimeSpan.FromSeconds(20));
        }
    }
}
