using BRINOTRO.Stubs;
using BRINOTRO.Stubs.OcGateway;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Gateway;
using Xunit;

namespace BRINOTRO.Tests.Gateway;

/// <summary>
/// The settings window's auto-configure run with the FileHints strategy only: the gateway's runtime file and
/// Ollama's config name loopback ports, each checked before it is trusted, and the result is written into the
/// router settings. LocalScan (fixed ports 18789-18800, 11434) and ProcessPort (netstat) are not run.
/// </summary>
public class AutoConfigDiscoveryTests
{
    [Fact]
    public async Task FileHints_finds_the_local_gateway_and_ollama_from_their_files_and_applies_them()
    {
        await using var gw = new OcGatewayStub("oc-token");
        using var api = new ModelServer();
        using var ollama = new ModelServer { Model = "qwen2" };
        var runtime = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenClaw", "runtime.json");
        var olCfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ollama", "config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(runtime)!);
        Directory.CreateDirectory(Path.GetDirectoryName(olCfg)!);
        File.WriteAllText(runtime, $"{{\"ws_port\":{gw.Port},\"httpApiPort\":{api.Port},\"version\":\"t-1\"}}");
        File.WriteAllText(olCfg, $"{{\"port\":{ollama.Port}}}");
        var cfg = ConfigurationManager.Instance.Current;
        var savedRouter = cfg.Router;
        try
        {
            var r = await AutoConfigDiscovery.Instance.RunStrategyAsync(AutoDiscoverStrategy.FileHints);
            Assert.Equal($"ws://127.0.0.1:{gw.Port}", r.OcWsUrl);
            Assert.Equal(api.BaseUrl, r.OcHttpApiUrl);
            Assert.True(r.OcHttpEnabled);
            Assert.Equal("t-1", r.OcVersion);
            Assert.Equal(ollama.BaseUrl, r.OllamaBaseUrl);
            Assert.Equal("qwen2:latest", r.OllamaBestModel);

            cfg.Router = null;
            AutoConfigDiscovery.Instance.ApplyToConfig(r);
            Assert.Equal(new[] { gw.Port, gw.Port + 3 }, cfg.Router!.OcWs.PortScanRange);
            Assert.Equal(api.BaseUrl, cfg.Router.OcHttpApi.BaseUrl);
            Assert.Equal((ollama.BaseUrl, "qwen2:latest"), (cfg.Router.Ollama.BaseUrl, cfg.Router.Ollama.Model));

            // Within the 30 s cooldown the strategy does not run again: nothing is found or applied.
            Assert.False((await AutoConfigDiscovery.Instance.RunStrategyAsync(AutoDiscoverStrategy.FileHints)).IsAnyFound);
        }
        finally
        {
            cfg.Router = savedRouter;
            File.Delete(runtime);
            File.Delete(olCfg);
        }
    }
}
