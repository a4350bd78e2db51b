/*
 * Serves one fixed page from a local HTTP listener and starts headless chromium with its DevTools
 * on a free loopback port, then waits until chromium's /json list shows the page. The tests drive
 * that page through the L2 CDP executor, the pool's CDP protocol, the web page capture and the
 * composite executor. xUnit runs InitializeAsync and DisposeAsync around each test, so every test
 * gets its own browser, ports and profile folder. The second class restarts the RPA state sync
 * after a caller's token ended its loop.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Config;
using Xunit;

namespace BRINOTRO.Tests.BridgeFeatures;

/// <summary>
/// RPA over Chrome DevTools: Debian's chromium, headless on a free loopback port, opens a page this
/// test serves on 127.0.0.1; the L2 executor reads, fills and clicks it.
/// </summary>
public sealed class RpaCdpTests : IAsyncLifetime
{
    /// <summary>
    /// The button's onclick writes "hi " plus the #name input's value into #out, which the click
    /// test reads back; the textarea checks typing into a multi-line field.
    /// </summary>
    private const string Page = """
        <html><head><title>RPA 测试页</title></head><body>
        <p id="msg">你好 RPA</p><input id="name"><button id="go" onclick="document.getElementById('out').textContent='hi '+document.getElementById('name').value">Go</button>
        <p id="out"></p><textarea id="note"></textarea></body></html>
        """;

    private readonly HttpListener _http = new();
    private readonly string _profile = Directory.CreateTempSubdirectory("chromium").FullName;
    private Process? _chromium;
    private int _cdpPort;
    private string _url = string.Empty;


    public async Task InitializeAsync()
    {
        // HttpListener prefixes must end in a slash; the same string is chromium's start URL, the
        // text looked for in /json and the URL the capture test expects back as the active tab.
        _url = $"http://127.0.0.1:{Loopback.FreePort()}/";
        _http.Prefixes.Add(_url);
        _http.Start();
        // The serve loop runs in the background until DisposeAsync stops the listener, answering
        // each request with the page whatever its path.
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                var ctx = await _http.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(Page);
                ctx.Response.ContentType = "text/html; charset=utf-8";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        _cdpPort = Loopback.FreePort();
        // The page URL as the last argument opens it as chromium's first tab;
        // --remote-debugging-address keeps the DevTools endpoint on loopback.
        _chromium = Process.Start(new ProcessStartInfo("chromium",
            $"--headless --no-sandbox --disable-gpu --disable-dev-shm-usage --no-first-run --remote-debugging-address=127.0.0.1 " +
            $"--remote-debugging-port={_cdpPort} --user-data-dir={_profile} {_url}") { RedirectStandardError = true });
        using var probe = new HttpClient();
        // Up to 100 tries at 100 ms, about 10 s: an HttpRequestException means the DevTools port
        // is not listening yet. If the page never shows up, setup ends quietly and the tests fail
        // at ConnectAsync.
        for (int i = 0; i < 100; i++)
        {
            try { if ((await probe.GetStringAsync($"http://127.0.0.1:{_cdpPort}/json")).Contains(_url)) return; }
            catch (HttpRequestException) { }
            await Task.Delay(100);
        }
    }

    public Task DisposeAsync()
    {
        _chromium?.Kill(entireProcessTree: true);
        _chromium?.WaitForExit(5000);
        _http.Stop();
        // An IOException is ignored since files of the killed browser may still be held for a
        // moment.
        try { Directory.Delete(_profile, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    [Fact]
    public async Task L2_reads_fills_and_clicks_a_served_page()
    {
        await using var l2 = new RpaExecutorL2Cdp();
        Assert.True(await l2.ConnectAsync(_cdpPort, "127.0.0.1"));

        Assert.True((await l2.WaitForElementAsync(RpaSelector.ByCss("#go"))).Success);
        var read = await l2.GetTextAsync(RpaSelector.ByCss("#msg"));
        Assert.True(read.Success, read.ErrorMessage);
        Assert.Equal("你好 RPA", read.Value);
        Assert.True((await l2.TypeTextAsync(RpaSelector.ByCss("#name"), "小明")).Success);
        Assert.True((await l2.ClickAsync(RpaSelector.ByCss("#go"))).Success);
        Assert.Equal("hi 小明", (await l2.GetTextAsync(RpaSelector.ByCss("#out"))).Value);
        Assert.True((await l2.TypeTextAsync(RpaSelector.ByCss("#note"), "第一行")).Success);
        Assert.Equal("第一行", (await l2.GetTextAsync(RpaSelector.ByCss("#note"))).Value);
        var eval = await l2.EvalJsAsync(RpaSelector.ByCss("html"), "({ title: document.title })");
        Assert.True(eval.Success, eval.ErrorMessage);
        Assert.Equal("RPA 测试页", System.Text.Json.Nodes.JsonNode.Parse(eval.Value!)!["title"]!.GetValue<string>());

        // A 1-second timeout makes the missing element fail quickly.
        var missing = await l2.ClickAsync(RpaSelector.ByCss("#nope"), TimeSpan.FromSeconds(1));
        Assert.False(missing.Success);
        var shot = await l2.CaptureScreenAsync();
        Assert.True(shot.Success && Convert.FromBase64String(shot.Value!).Length > 100);

        // The connection pool's CDP protocol, dialled as the pool dials it, reads the same page.
        await using var cdp = new ChromiumCdpProtocol();
        // This second connection runs while l2 is still open, since await using disposes both only
        // at the method's end.
        Assert.True(await cdp.ConnectAsync(_cdpPort, "127.0.0.1"));
        Assert.True(await cdp.WaitForSelectorAsync("#msg"));
        Assert.Contains("你好 RPA", await cdp.GetPageHtmlAsync());
        Assert.True(Convert.FromBase64String((await cdp.CaptureScreenshotBase64Async())!).Length > 100);
    }

    [Fact]
    public async Task Web_page_capture_reads_html_url_and_element_of_the_page()
    {
        // The using block only waits for the page and closes l2 before the capture opens its own
        // connection.
        await using (var l2 = new RpaExecutorL2Cdp())
            Assert.True(await l2.ConnectAsync(_cdpPort, "127.0.0.1") && (await l2.WaitForElementAsync(RpaSelector.ByCss("#go"))).Success);
        var capture = BRINOTRO.TrayTool.Bridge.Web.WebPageCapture.Instance;
        capture.Configure(_cdpPort, "127.0.0.1", 2);
        Assert.Contains("你好 RPA", await capture.GetPageHtmlAsync());
        Assert.Equal(_url, await capture.GetActiveTabUrlAsync());
        var page = await capture.CapturePageAsync();
        // A second capture returns the same object, not a new one.
        Assert.Same(page, await capture.CapturePageAsync());
        Assert.True(Convert.FromBase64String((await capture.CaptureElementAsync("#msg"))!).Length > 50);
        Assert.Null(await capture.CaptureElementAsync("#nope"));
    }

    [Fact]
    public async Task Composite_executor_reads_over_the_configured_browser_and_fails_a_missing_element()
    {
        // The composite's L2 dials the config's rpa.cdpPort/cdpHost; a CSS selector routes to it.
        ConfigurationManager.Instance.Current.Rpa = new RpaConfig { CdpPort = _cdpPort, CdpHost = "127.0.0.1" };
        var rpa = CompositeRpaExecutor.Instance;
        Assert.True((await rpa.WaitForElementAsync(RpaSelector.ByCss("#msg"))).Success);
        var read = await rpa.GetTextAsync(RpaSelector.ByCss("#msg"));
        Assert.Equal((true, "你好 RPA", "cdp"), (read.Success, read.Value, read.Layer));

        // L2 finds nothing and the L1 retry cannot take a CSS selector: the L2 failure comes back.
        var missing = await rpa.GetTextAsync(RpaSelector.ByCss("#nope"), TimeSpan.FromSeconds(1));
        Assert.Equal((false, "cdp"), (missing.Success, missing.Layer));
    }

}

/// <summary>The RPA state sync as the kernel's Web Companion mount and suspend drive it.</summary>
public sealed class RpaStateSyncTests
{
    [Fact]
    public async Task State_sync_starts_again_after_the_callers_token_ended_its_loop()
    {
        var sync = RpaStateSync.Instance;
        using (var cts = new CancellationTokenSource())
        {
            await sync.StartAsync(cts.Token);
            cts.Cancel();
            for (int i = 0; i < 100 && sync.IsRunning; i++) await Task.Delay(20);
        }
        await sync.StopAsync();
        await sync.StartAsync();
        // The finally stops the process-wide sync so it is not left running for other tests.
        try { Assert.True(sync.IsRunning); }
        finally { await sync.StopAsync(); }
    }
}
