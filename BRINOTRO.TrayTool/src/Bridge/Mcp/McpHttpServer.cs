using System.Net;
using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.CLI.Core;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace BRINOTRO.TrayTool.Bridge.Mcp;

/// <summary>
/// MCP over Streamable HTTP (--mcp-http-serve [--port N]) on http://127.0.0.1:{port}/mcp, stateless: each
/// POST is served by its own server instance. Only a Bearer token issued by <see cref="McpTokenStore"/>
/// (mcp.token.issue) and neither revoked nor expired is accepted.
/// </summary>
public static class McpHttpServer
{
    public const int DefaultPort = 7432;

    public static async Task<int> RunHttpAsync(string[] args, CancellationToken ct)
    {
        CliBootstrap.Initialize(appVersion: null);
        var port = DefaultPort;
        var i = Array.FindIndex(args, a => a is "--port" or "/port");
        if (i >= 0 && (i + 1 >= args.Length || !int.TryParse(args[i + 1], out port) || port is <= 0 or > 65535))
        {
            Console.Error.WriteLine("[McpHttpServer] --port 需要 1-65535 的端口号");
            return 2;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        try { listener.Start(); }
        catch (HttpListenerException ex)
        {
            Console.Error.WriteLine($"[McpHttpServer] 端口 {port} 无法监听：{ex.Message}");
            return 1;
        }
        Console.Error.WriteLine($"[McpHttpServer] MCP HTTP 端点 http://127.0.0.1:{port}/mcp");
        using var reg = ct.Register(listener.Stop);
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch when (ct.IsCancellationRequested) { break; }
            _ = Task.Run(() => HandleAsync(ctx, ct));
        }
        listener.Close();
        return 0;
    }

    private static async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        var res = ctx.Response;
        try
        {
            if (ctx.Request.Url?.AbsolutePath.TrimEnd('/') != "/mcp") { Reply(res, 404, "not_found"); return; }
            var auth = ctx.Request.Headers["Authorization"];
            var token = auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : null;
            if (McpTokenStore.Validate(token) == null)
            {
                res.AddHeader("WWW-Authenticate", "Bearer");
                Reply(res, 401, token == null ? "auth_required" : "auth_revoked_or_invalid");
                return;
            }
            if (ctx.Request.HttpMethod != "POST") { Reply(res, 405, "method_not_allowed"); return; }
            var message = await JsonSerializer.DeserializeAsync<JsonRpcMessage>(ctx.Request.InputStream,
                ModelContextProtocol.McpJsonUtilities.DefaultOptions, ct);
            if (message == null) { Reply(res, 400, "invalid_json_rpc"); return; }

            await using var transport = new StreamableHttpServerTransport { Stateless = true };
            await using var server = McpServer.Create(transport, McpServerHost.CreateOptions());
            using var runCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var run = server.RunAsync(runCts.Token);
            res.ContentType = "text/event-stream";
            res.AddHeader("Cache-Control", "no-cache");
            var buffered = new MemoryStream();
            var wrote = await transport.HandlePostRequestAsync(message, buffered, ct);
            runCts.Cancel();
            try { await run; } catch (OperationCanceledException) { }
            if (!wrote) { res.StatusCode = 202; res.Close(); return; }
            res.StatusCode = 200;
            res.ContentLength64 = buffered.Length;
            buffered.Position = 0;
            await buffered.CopyToAsync(res.OutputStream, ct);
            res.Close();
        }
        catch (JsonException) { Reply(res, 400, "invalid_json_rpc"); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[McpHttpServer] {ex.Message}");
            try { Reply(res, 500, "internal_error"); } catch { /* client gone */ }
        }
    }

    private static void Reply(HttpListenerResponse res, int status, string error)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { error }));
        res.StatusCode = status;
        res.ContentType = "application/json";
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes);
        res.Close();
    }
}
