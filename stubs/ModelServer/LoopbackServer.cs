// Base of the loopback stand-in servers in stubs/ (model server, licence server, AIRI): an
// HttpListener on a free 127.0.0.1 port that hands each request, or WebSocket, to the subclass.
// Start() picks the port (a restart after Stop() keeps it); BaseUrl names it; Stop()/Dispose() end it.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BRINOTRO.Stubs;

public abstract class LoopbackServer : IDisposable
{
    private HttpListener? _listener;
    public int Port { get; private set; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public string WsUrl => $"ws://127.0.0.1:{Port}";

    protected LoopbackServer() => Start();

    public void Start()
    {
        if (_listener is not null) return;
        if (Port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _listener = new HttpListener();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = AcceptLoop(_listener);
    }

    /// <summary>Closes the port: later requests are refused, as by a server that went away.</summary>
    public void Stop()
    {
        var l = _listener;
        _listener = null;
        try { l?.Close(); } catch (ObjectDisposedException) { }
    }

    public void Dispose() => Stop();

    private async Task AcceptLoop(HttpListener l)
    {
        while (l.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await l.GetContextAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    if (ctx.Request.IsWebSocketRequest) await HandleWebSocket(ctx);
                    else await Handle(ctx);
                }
                catch { }
                finally { try { ctx.Response.Close(); } catch { } }
            });
        }
    }

    protected abstract Task Handle(HttpListenerContext ctx);

    protected virtual Task HandleWebSocket(HttpListenerContext ctx)
    {
        ctx.Response.StatusCode = 400;
        return Task.CompletedTask;
    }

    protected static async Task<JsonElement> ReadJson(HttpListenerRequest req)
    {
        using var r = new StreamReader(req.InputStream, Encoding.UTF8);
        var body = await r.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(body) ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    protected static async Task Json(HttpListenerResponse resp, int status, object body)
    {
        resp.StatusCode = status;
        resp.ContentType = "application/json";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
        await resp.OutputStream.WriteAsync(bytes);
    }

    protected static Task Send(WebSocket ws, object msg) => ws.SendAsync(
        JsonSerializer.SerializeToUtf8Bytes(msg), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>Next text message parsed as JSON; default when the peer closed.</summary>
    protected static async Task<JsonElement> Receive(WebSocket ws)
    {
        var buf = new byte[65536];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return default;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonDocument.Parse(ms.ToArray()).RootElement.Clone();
    }
}
