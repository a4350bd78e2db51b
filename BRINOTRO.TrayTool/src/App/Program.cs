/*
 * Chooses one of five run modes from the command line: an MCP relay, a one-shot control command,
 * an MCP stdio server, an MCP HTTP server, or, when nothing matches, the WPF tray app with a
 * splash window. The flag modes match only args[0], checked in the order written, so a flag in a
 * later position falls through to the tray app. The three server modes block on their async entry
 * points and end the process through Environment.Exit with the returned code. The control mode
 * prints the reply and returns normally.
 */
using BRINOTRO.TrayTool.CLI;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.CLI.Tools;
using BRINOTRO.TrayTool.FoxBridge;
using System.Threading;
using System.Windows;

namespace BRINOTRO.TrayTool.App;

internal static class Program
{
    /// <summary>
    /// WPF windows need the main thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // FoxBridge MCP relay mode
        if (FoxBridgeRelayEntry.IsRelayMode(args))
        {
            // The relay runs with no cancellation, and its result becomes the process exit code.
            var relayExitCode = FoxBridgeRelayEntry.RunRelayAsync(CancellationToken.None).GetAwaiter().GetResult();
            Environment.Exit(relayExitCode);
            return; // unreachable
        }

        // Both spellings are accepted, and the comparison is exact and case-sensitive.
        if (args.Length > 0 && (args[0] == "/ctl" || args[0] == "--ctl"))
        {
            // For example, args {"--ctl","status","all"} sends "status all", while a bare "--ctl"
            // sends an empty string.
            var command = string.Join(" ", args.Skip(1));
            // SendAsync runs on the thread pool while the main thread blocks on GetResult, and
            // 3000 is passed as its second argument.
            var response = Task.Run(() => CtlClient.SendAsync(command, 3000)).GetAwaiter().GetResult();
            Console.WriteLine(response);
            return;
        }

        // MCP stdio 服务模式
        // stdout 必须保留给 MCP JSON-RPC，所有日志重定向到 stderr
        if (args.Length > 0 && (args[0] == "/mcp-serve" || args[0] == "--mcp-serve"))
        {
            Console.SetOut(Console.Error);
            var exitCode = Task.Run(async () =>
            {
                // Bootstrap runs inside the pool task after the redirect, so its output also goes
                // to stderr; appVersion is passed as null.
                CliBootstrap.Initialize(appVersion: null);
                return await BRINOTRO.TrayTool.Bridge.Mcp.McpServerHost.RunStdioAsync(CancellationToken.None);
            }).GetAwaiter().GetResult();
            Environment.Exit(exitCode);
            return; // unreachable but satisfies compiler
        }

        // MCP HTTP 服务端模式
        if (args.Length > 0 && (args[0] == "/mcp-http-serve" || args[0] == "--mcp-http-serve"))
        {
            // Unlike stdio mode, stdout stays as it is and CliBootstrap.Initialize is not called
            // here; the full args array goes to the HTTP server.
            var exitCode = Task.Run(() =>
            {
                return BRINOTRO.TrayTool.Bridge.Mcp.McpHttpServer.RunHttpAsync(args, CancellationToken.None);
            }).GetAwaiter().GetResult();
            Environment.Exit(exitCode);
            return; // unreachable but satisfies compiler
        }

        var app = new BRINOTROTrayApp();

        // The splash is created in Startup, once Run has begun, and handed to RegisterSplash.
        app.Startup += (_, _) =>
        {
            var splash = new BRINOTRO.TrayTool.UI.SplashWindow();
            splash.Show();
            BRINOTROTrayApp.RegisterSplash(splash);
        };

        // Blocks until the application shuts down.
        app.Run();
    }
}
