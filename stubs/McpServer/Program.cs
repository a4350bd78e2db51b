// Stand-in for an external stdio MCP server (any server a user lists in mcp_servers.json).
// Built on the ModelContextProtocol package; its one tool, "echo", answers with the text it is given,
// and "fail" returns a tool error, so the client's result and error paths both run for real.
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

var schema = JsonSerializer.Deserialize<JsonElement>(
    """{"type":"object","properties":{"text":{"type":"string"}},"required":["text"]}""");
var options = new McpServerOptions
{
    ServerInfo = new Implementation { Name = "stub-mcp-server", Version = "1.0" },
    Capabilities = new ServerCapabilities { Tools = new ToolsCapability() },
    Handlers = new McpServerHandlers
    {
        ListToolsHandler = (_, _) => ValueTask.FromResult(new ListToolsResult
        {
            Tools =
            [
                new Tool { Name = "echo", Description = "Returns the text it is given", InputSchema = schema },
                new Tool { Name = "fail", Description = "Returns the text as a tool error", InputSchema = schema },
            ],
        }),
        CallToolHandler = (req, _) =>
        {
            var text = req.Params?.Arguments is { } a && a.TryGetValue("text", out var t) ? t.ToString() : "";
            return ValueTask.FromResult(new CallToolResult
            {
                Content = [new TextContentBlock { Text = text }],
                IsError = req.Params?.Name != "echo",
            });
        },
    },
};
await using var server = McpServer.Create(new StdioServerTransport("stub-mcp-server"), options);
await server.RunAsync();
