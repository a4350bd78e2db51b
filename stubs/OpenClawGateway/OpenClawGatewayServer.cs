// Stand-in for an OpenClaw gateway (WebSocket protocol v3 connect handshake only). HTTP GET answers
// 200; a WebSocket at / first gets a connect.challenge event, then each "connect" request gets a
// "res": ok when params.auth.token equals Token, else error UNAUTHORIZED. RequireDeviceId makes a
// connect without client.deviceId answer NOT_PAIRED, as a gateway that pairs devices does.
using System.Net;

namespace BRINOTRO.Stubs;

public sealed class OpenClawGatewayServer : LoopbackServer
{
    public string Token { get; set; } = "";
    public bool RequireDeviceId { get; set; }
    private int _connects;
    public int Connects => _connects;

    protected override Task Handle(HttpListenerContext ctx) => Json(ctx.Response, 200, new { ok = true });

    protected override async Task HandleWebSocket(HttpListenerContext ctx)
    {
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        await Send(ws, new { type = "event", @event = "connect.challenge", payload = new { nonce = Guid.NewGuid().ToString("N") } });
        while (true)
        {
            var msg = await Receive(ws);
            if (msg.ValueKind == default) return;
            if (msg.GetProperty("method").GetString() != "connect") continue;
            Interlocked.Increment(ref _connects);
            var p = msg.GetProperty("params");
            var id = msg.GetProperty("id").GetString();
            string? code = p.GetProperty("auth").GetProperty("token").GetString() != Token ? "UNAUTHORIZED"
                : RequireDeviceId && !p.GetProperty("client").TryGetProperty("deviceId", out _) ? "NOT_PAIRED" : null;
            await Send(ws, code is null
                ? new { type = "res", id, ok = true, payload = (object)new { protocol = 3 } }
                : new { type = "res", id, ok = false, error = (object)new { code, message = code } });
        }
    }
}
