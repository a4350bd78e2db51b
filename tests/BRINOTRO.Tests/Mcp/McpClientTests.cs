using System.Diagnostics;
using BRINOTRO.TrayTool.Bridge.Mcp;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using Xunit;

namespace BRINOTRO.Tests.Mcp;

[Collection("Mcp")]
public class McpClientTests
{
    /// <summary>Builds stubs/McpServer once into a temp folder and returns its dll.</summary>
    private static readonly Lazy<string> StubDll = new(() => BuildStub());

    /// <summary>
    /// Built once per test run through the Lazy field. CallerFilePath puts the path of this source
    /// file into here.
    /// </summary>
    private static string BuildStub([System.Runtime.CompilerServices.CallerFilePath] string here = "")
    {
        // Walks up from this file's folder to the folder that holds BRINOTRO.sln.
        var root = Path.GetDirectoryName(here)!;
        while (!File.Exists(Path.Combine(root, "BRINOTRO.sln"))) root = Path.GetDirectoryName(root)!;
        var outDir = Path.Combine(Path.GetTempPath(), "brinotro-stub-mcp");
        // With --artifacts-path, the dll lands under outDir/bin/McpServer/debug, the path returned
        // below.
        var psi = new ProcessStartInfo("dotnet", ["build", Path.Combine(root, "stubs", "McpServer", "McpServer.csproj"), "--artifacts-path", outDir, "--nologo", "-v", "q"])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // build.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, output);
        return Path.Combine(outDir, "bin", "McpServer", "debug", "McpServer.dll");
    }

    [Fact]
    public async Task Connect_RegistersStubToolsAsCommands_CallsThem_AndDisconnectRemovesThem()
    {
        var dir = Directory.CreateTempSubdirectory("mcp-client-");
        var oldPath = McpServerConfigStore.ConfigPath;
        // ConfigPath is static. The finally block restores it so other tests see the usual path.
        McpServerConfigStore.ConfigPath = Path.Combine(dir.FullName, "mcp_servers.json");
        // $$ makes single braces literal. Backslashes in the dll path are doubled to stay valid
        // JSON.
        File.WriteAllText(McpServerConfigStore.ConfigPath, $$"""
            { "servers": [
              { "id": "stub", "command": "dotnet", "args": ["{{StubDll.Value.Replace("\\", "\\\\")}}"], "defaultRisk": "low" },
              { "id": "off", "command": "dotnet", "enabled": false }
            ] }
            """);
        var mgr = McpToolManager.Instance;
        try
        {
            mgr.LoadConfig();
            // A disabled server is refused as RiskDenied, and an unknown id as PayloadInvalid.
            Assert.Equal(CliExitCode.RiskDenied, (await mgr.ConnectAsync("off")).Code);
            Assert.Equal(CliExitCode.PayloadInvalid, (await mgr.ConnectAsync("missing")).Code);

            var connected = await mgr.ConnectAsync("stub");
            Assert.True(connected.Success, connected.Message);
            // Each tool is registered as the command "mcp.<server id>.<tool name>".
            Assert.True(CliCommandRegistry.Instance.Contains("mcp.stub.echo"));

            CliResult Run(string tool, string text) => CliCommandRegistry.Instance.ExecuteInvocationAsync(new CliInvocation
            {
                CommandId = "mcp.stub." + tool,
                Args = new CliArgs(new Dictionary<string, object?> { ["text"] = text }),
                Source = CliSource.Internal,
            }).GetAwaiter().GetResult();

            var echo = Run("echo", "hello mcp");
            Assert.True(echo.Success, echo.Message);
            Assert.Equal("hello mcp", echo.Message);
            var failed = Run("fail", "boom");
            Assert.False(failed.Success);
            Assert.Equal(CliReason.McpToolResultError, failed.Code);
            Assert.Contains("boom", failed.Message);
        }
        finally
        {
            // Disconnecting in finally unregisters the stub's commands even when an assertion
            // failed.
            await mgr.DisconnectAsync("stub");
            McpServerConfigStore.ConfigPath = oldPath;
            dir.Delete(true);
        }
        Assert.False(CliCommandRegistry.Instance.Contains("mcp.stub.echo"));
        Assert.Equal("stopped", mgr.GetSessionState("stub"));
    }
}
