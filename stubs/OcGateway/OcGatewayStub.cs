// Stand-in for the OC (OpenClaw) gateway, which can't be had here: a WebSocket server on a free
// loopback port speaking protocol v3 frames ({"type":"req"|"res"|"event"}). It sends
// connect.challenge, checks the token of the connect request, and answers chat.send (the message is
// kept as the user turn; the reply, "echo: " and the message, is streamed as chat events and kept),
// chat.history, chat.abort (a live run by runId, or a session's live runs; unknown ones are refused)
// and channels.status.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BRINOTRO.Stubs.OcGateway;

public sealed class OcGatewayStub : IAsyncDisposable
{
    private readonly HttpListener _http = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<WebSocket, SemaphoreSlim> _clients = new();
    private readonly ConcurrentDictionary<string, List<JsonObject>> _history = new();
    private readonly ConcurrentDictionary<string, string> _liveRuns = new();   // runId -> sessionKey
    private long _seq;

    public OcGatewayStub(string token)
    {
        Token = token;
        for (Port = 0; ;)
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            try { _http.Prefixes.Clear(); _http.Prefixes.Add($"http://127.0.0.1:{Port}/"); _http.Start(); break; }
            catch (HttpListenerException) { }
        }
        _ = AcceptLoopAsync();
    }

    public string Token { get; }
    public int Port { get; }
    public string WsUrl => $"ws://127.0.0.1:{Port}/";
    /// <summary>Channel accounts reported by channels.status.</summary>
    public List<JsonObject> Accounts { get; } = new();
    public ConcurrentQueue<string> RequestsSeen { get; } = new();
    public int RejectedConnects;
    public int AcceptedConnects;

    /// <summary>A user message arriving from a channel: stored, announced, and a run started for it.</summary>
    public async Task InboundAsync(string sessionKey, string text)
    {
        var msg = Message("user", text);
        Store(sessionKey, msg);
        await BroadcastAsync("chat.message_received", new JsonObject { ["sessionKey"] = sessionKey, ["message"] = msg });
        var runId = NextId("run");
        _liveRuns[runId] = sessionKey;
        await BroadcastAsync("chat", new JsonObject { ["sessionKey"] = sessionKey, ["runId"] = runId, ["state"] = "started" });
    }

    public IReadOnlyList<JsonObject> History(string sessionKey)
        => _history.TryGetValue(sessionKey, out var l) ? l.ToList() : new List<JsonObject>();

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); } catch { return; }
            if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 404; ctx.Response.Close(); continue; }
            _ = ServeAsync(ctx);
        }
    }

    private async Task ServeAsync(HttpListenerContext ctx)
    {
        var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        var sendLock = new SemaphoreSlim(1, 1);
        bool authed = false;
        try
        {
            await SendAsync(ws, sendLock, Event("connect.challenge", new JsonObject { ["nonce"] = NextId("n"), ["ts"] = Now() }));
            while (ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                var raw = await ReceiveAsync(ws);
                if (raw is null) break;
                if (JsonNode.Parse(raw) is not JsonObject f || (string?)f["type"] != "req") continue;
                var id = (string?)f["id"]; var method = (string?)f["method"] ?? ""; var p = f["params"] as JsonObject;
                RequestsSeen.Enqueue(method);
                if (method == "connect")
                {
                    authed = (string?)p?["auth"]?["token"] == Token;
                    if (!authed)
                    {
                        Interlocked.Increment(ref RejectedConnects);
                        await SendAsync(ws, sendLock, Res(id, null, "UNAUTHORIZED", "invalid token"));
                        await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unauthorized", CancellationToken.None);
                        break;
                    }
                    Interlocked.Increment(ref AcceptedConnects);
                    _clients[ws] = sendLock;
                    await SendAsync(ws, sendLock, Res(id, new JsonObject { ["protocol"] = 3 }));
                    continue;
                }
                if (!authed) { await SendAsync(ws, sendLock, Res(id, null, "UNAUTHORIZED", "connect first")); continue; }
                await SendAsync(ws, sendLock, await HandleAsync(id, method, p));
            }
        }
        catch (WebSocketException) { }
        finally
        {
            _clients.TryRemove(ws, out _);
            // A client that closed first gets the close handshake answered.
            if (ws.State == WebSocketState.CloseReceived)
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch (WebSocketException) { }
            ws.Dispose();
        }
    }

    private async Task<JsonObject> HandleAsync(string? id, string method, JsonObject? p)
    {
        var sessionKey = (string?)p?["sessionKey"] ?? "agent:main:main";
        switch (method)
        {
            case "chat.send":
            {
                var text = (string?)p?["message"] ?? "";
                Store(sessionKey, Message("user", text));
                var reply = Message("assistant", "echo: " + text);
                Store(sessionKey, reply);
                var runId = NextId("run");
                _ = Task.Run(async () =>
                {
                    await BroadcastAsync("chat", new JsonObject { ["sessionKey"] = sessionKey, ["runId"] = runId, ["state"] = "delta", ["chunk"] = (string?)reply["content"] });
                    await BroadcastAsync("chat", new JsonObject { ["sessionKey"] = sessionKey, ["runId"] = runId, ["state"] = "final", ["message"] = reply.DeepClone() });
                });
                return Res(id, new JsonObject { ["runId"] = runId, ["status"] = "ok" });
            }
            case "chat.history":
            {
                int limit = (int?)p?["limit"] ?? 200;
                var arr = new JsonArray(History(sessionKey).TakeLast(limit).Select(m => m.DeepClone()).ToArray());
                return Res(id, new JsonObject { ["sessionKey"] = sessionKey, ["messages"] = arr });
            }
            case "chat.abort":
            {
                var runId = (string?)p?["runId"];
                var runs = _liveRuns.Where(r => runId is null ? r.Value == (string?)p?["sessionKey"] : r.Key == runId).ToList();
                if (runs.Count == 0) return Res(id, null, "INVALID_REQUEST", $"no live run {runId ?? (string?)p?["sessionKey"]}");
                foreach (var (run, key) in runs)
                {
                    _liveRuns.TryRemove(run, out _);
                    await BroadcastAsync("chat", new JsonObject { ["sessionKey"] = key, ["runId"] = run, ["state"] = "aborted" });
                }
                return Res(id, new JsonObject { ["aborted"] = true, ["runIds"] = new JsonArray(runs.Select(r => (JsonNode)r.Key).ToArray()) });
            }
            case "channels.status":
                return Res(id, new JsonObject { ["accounts"] = new JsonArray(Accounts.Select(a => a.DeepClone()).ToArray()) });
            default:
                return Res(id, null, "INVALID_REQUEST", $"unknown method {method}");
        }
    }

    private void Store(string sessionKey, JsonObject msg)
    {
        var l = _history.GetOrAdd(sessionKey, _ => new List<JsonObject>());
        lock (l) l.Add(msg);
    }

    private JsonObject Message(string role, string text)
        => new() { ["id"] = NextId("m"), ["role"] = role, ["content"] = text, ["timestamp"] = Now() };

    private async Task BroadcastAsync(string evt, JsonObject payload)
    {
        foreach (var (ws, lk) in _clients)
            try { await SendAsync(ws, lk, Event(evt, (JsonObject)payload.DeepClone())); } catch { }
    }

    private JsonObject Event(string evt, JsonObject payload)
        => new() { ["type"] = "event", ["event"] = evt, ["payload"] = payload, ["seq"] = Interlocked.Increment(ref _seq) };

    private static JsonObject Res(string? id, JsonObject? payload, string? code = null, string? message = null)
        => code is null
            ? new() { ["type"] = "res", ["id"] = id, ["ok"] = true, ["payload"] = payload }
            : new() { ["type"] = "res", ["id"] = id, ["ok"] = false, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    private static async Task SendAsync(WebSocket ws, SemaphoreSlim lk, JsonObject frame)
    {
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());
        await lk.WaitAsync();
        try { if (ws.State == WebSocketState.Open) await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { lk.Release(); }
    }

    private static async Task<string?> ReceiveAsync(WebSocket ws)
    {
        var buf = new byte[16 * 1024]; using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private string NextId(string prefix) => $"{prefix}-{Interlocked.Increment(ref _seq)}";
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        foreach (var ws in _clients.Keys)
            try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
        _http.Close();
    }
}
