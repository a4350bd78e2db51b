using BRINOTRO.Stubs;
using BRINOTRO.Stubs.OcGateway;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Gateway;
using Xunit;

namespace BRINOTRO.Tests.Gateway;

public class OpenClawTests
{
    // The gateway config names the stand-in gateway (WS) and a stand-in model server (HTTP API);
    // the tray's token file holds the gateway token. One probe cycle handshakes and writes
    // backend_config.json.
    [Fact]
    public async Task Probe_finds_gateway_from_its_config_handshakes_and_writes_backend_config()
    {
        await using var gw = new OcGatewayStub("oc-token");
        using var api = new ModelServer();
        var ocDir = Directory.CreateTempSubdirectory("oc").FullName;
        // The token file sits in the fixed per-user data folder, not in the temp folder, so the
        // finally block deletes it on its own.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOTRO");
        Directory.CreateDirectory(root);
        var tokenFile = Path.Combine(root, "brinotro_token.txt");
        // Doubled braces in the interpolated string produce
        // {"gateway":{"port":P,"httpPort":H,"auth":{"token":"oc-token"}}}.
        File.WriteAllText(Path.Combine(ocDir, "openclaw.json"),
            $"{{\"gateway\":{{\"port\":{gw.Port},\"httpPort\":{api.Port},\"auth\":{{\"token\":\"oc-token\"}}}}}}");
        File.WriteAllText(tokenFile, "oc-token");
        try
        {
            var cfg = new TrayConfig();
            cfg.Gateway.OpenClawPath = ocDir;
            // With fallback off, the result can only come from this config.
            cfg.Gateway.EnableFallback = false;
            // The service is a singleton. The handler captures the path of the backend_config.json
            // it writes.
            var service = GatewayIntegrationService.Instance;
            string? written = null;
            service.ConfigWritten += p => written = p;
            await service.ForceReprobeAsync(cfg);

            var r = service.LastResult!;
            Assert.True(r.IsAlive);
            Assert.Equal(gw.Port, r.Port);
            Assert.True(r.HttpApiAlive);
            // TrimEnd lets a trailing '/' on HttpApiUrl still match the server's base URL.
            Assert.Equal(api.BaseUrl, r.HttpApiUrl.TrimEnd('/'));
            // At least one, since a probe cycle may connect more than once.
            Assert.True(gw.AcceptedConnects >= 1);
            var json = File.ReadAllText(written!);
            Assert.Contains("\"activeBackend\": \"openclaw-webchat\"", json);
            Assert.Contains($"\"port\": {gw.Port}", json);
        }
        finally { File.Delete(tokenFile); Directory.Delete(ocDir, true); }
    }
}
