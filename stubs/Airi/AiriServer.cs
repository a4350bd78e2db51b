// Stand-in for an AIRI server (server-runtime WebSocket at /ws, GET /health). With a Token set, an
// upgrade without "Authorization: Bearer <Token>" gets 401 and a wrong module:authenticate token gets
// an error frame. It answers module:authenticate / module:announce, and relays each input:text back
// as output:gen-ai:chat:message frames (one per word) closed by output:gen-ai:chat:complete.
using System.Net;

namespace BRINOTRO.Stubs;

public sealed class AiriServer : LoopbackServer
{
    public string? Token { get; set; }
    /// <summary>Names of the modules that announced themselves.</summary>
    public List<string> Announced { get; } = [];

    protected override Task Handle(HttpListenerContext ctx)
        => Json(ctx.Response, ctx.Request.Url!.AbsolutePath == "/health" ? 200 : 404, new { status = "ok" });

    protected override async Task HandleWebSocket(HttpListenerContext ctx)
    {
        if (Token is not null && ctx.Request.Headers["Authorization"] != "Bearer " + Token)
        {
            ctx.Response.StatusCode = 401;
            return;
        }
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        if (Token is null) await Send(ws, new { type = "module:authenticated", data = new { } });
        while (true)
        {
            var msg = await Receive(ws);
            if (msg.ValueKind == default) return;
            var data = msg.TryGetProperty("data", out var d) ? d : default;
            switch (msg.GetProperty("type").GetString())
            {
                case "module:authenticate":
                    await Send(ws, data.GetProperty("token").GetString() == Token
                        ? new { type = "module:authenticated", data = (object)new { } }
                        : new { type = "error", data = (object)new { message = "invalid token" } });
                    break;
                case "module:announce":
                    var name = data.GetProperty("name").GetString() ?? "";
                    lock (Announced) Announced.Add(name);
                    await Send(ws, new { type = "module:announced", data = new { name } });
                    break;
                case "input:text":
                    foreach (var word in (data.GetProperty("text").GetString() ?? "").Split(' '))
                        await Send(ws, new { type = "output:gen-ai:chat:message", data = new { message = new { content = word + " " } } });
                    await Send(ws, new { type = "output:gen-ai:chat:complete", data = new { message = new { content = "" } } });
                    break;
            }
        }
    }
}
