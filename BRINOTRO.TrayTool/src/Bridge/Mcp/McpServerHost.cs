using System.Text.Json;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.CLI.Tools;
using BRINOTRO.TrayTool.Core;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace BRINOTRO.TrayTool.Bridge.Mcp;

/// <summary>
/// MCP server (--mcp-serve): exposes the CLI commands of the external face (<see cref="CliToolCatalog.For"/>,
/// High risk and non-exposable commands left out) as MCP tools; each call runs through the command
/// registry and its security gate with source <see cref="CliSource.McpExternal"/>.
/// </summary>
public static class McpServerHost
{
    /// <summary>Serves MCP on stdin/stdout until the client closes its side; returns the exit code.</summary>
    public static Task<int> RunStdioAsync(CancellationToken ct)
        => RunAsync(Console.OpenStandardInput(), Console.OpenStandardOutput(), ct);

    /// <summary>Serves MCP over any stream pair (stdin/stdout in production).</summary>
    public static async Task<int> RunAsync(Stream input, Stream output, CancellationToken ct)
    {
        try
        {
            await using var server = McpServer.Create(new StreamServerTransport(input, output, "brinotro-traytool"), CreateOptions());
            await server.RunAsync(ct);
            return 0;
        }
        catch (OperationCanceledException) { return 0; }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[McpServerHost] {ex.Message}");
            return 1;
        }
    }

    /// <summary>Server options shared by the stdio and HTTP hosts.</summary>
    internal static McpServerOptions CreateOptions() => new()
    {
        ServerInfo = new Implementation { Name = "BRINOTRO-TrayTool", Version = Constants.AppVersion },
        Capabilities = new ServerCapabilities { Tools = new ToolsCapability() },
        Handlers = new McpServerHandlers
        {
            ListToolsHandler = (_, _) => ValueTask.FromResult(new ListToolsResult
            {
                Tools = CliToolCatalog.For(CliToolExposure.External).Select(ToTool).ToList(),
            }),
            CallToolHandler = async (req, ct) => await CallAsync(req.Params?.Name ?? "", req.Params?.Arguments, ct),
        },
    };

    private static Tool ToTool(CliToolDescriptor t) => new()
    {
        Name = t.Name,
        Description = t.Description,
        InputSchema = JsonSerializer.Deserialize<JsonElement>(t.JsonSchemaText),
        Annotations = new ToolAnnotations { ReadOnlyHint = t.ReadOnlyHint, DestructiveHint = t.DestructiveHint },
    };

    /// <summary>An unknown or unexposed tool is a protocol error; a failed command is a tool result with isError.</summary>
    internal static async Task<CallToolResult> CallAsync(string name, IDictionary<string, JsonElement>? arguments, CancellationToken ct)
    {
        var tool = CliToolCatalog.For(CliToolExposure.External)
            .FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?? throw new McpProtocolException($"未知工具：{name}", McpErrorCode.InvalidParams);
        var outcome = CommandParser.BuildInvocation(tool.Name, tool.Parameters, arguments?.ToDictionary(), CliSource.McpExternal, json: true);
        var result = outcome.Success ? await CliCommandRegistry.Instance.ExecuteInvocationAsync(outcome.Invocation!, ct) : outcome.Error!;
        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = result.ToJson() }],
            IsError = !result.Success,
        };
    }
}
