// Stand-in for an OpenAI-compatible / Ollama model server (and for SAP, which speaks the same API
// plus GET /health). It answers from its input: a chat reply is the last user message, streamed
// word by word when asked (SSE for OpenAI, NDJSON for Ollama).
// Endpoints: GET /health, GET /v1/models, POST /v1/chat/completions, GET /api/tags, POST /api/chat.
// RateLimited = true makes every request answer 429; Stop() closes the port.
using System.Net;
using System.Text;
using System.Text.Json;

namespace BRINOTRO.Stubs;

public sealed class ModelServer : LoopbackServer
{
    public string Model { get; set; } = "stub-model";
    public bool RateLimited { get; set; }
    private int _requests;
    public int Requests => _requests;

    protected override async Task Handle(HttpListenerContext ctx)
    {
        Interlocked.Increment(ref _requests);
        var (req, resp) = (ctx.Request, ctx.Response);
        if (RateLimited) { await Json(resp, 429, new { error = new { message = "rate limited" } }); return; }
        switch (req.HttpMethod + " " + req.Url!.AbsolutePath.TrimEnd('/'))
        {
            case "GET /health": await Json(resp, 200, new { status = "ok" }); break;
            case "GET /v1/models": await Json(resp, 200, new { @object = "list", data = new[] { new { id = Model, @object = "model", created = 0 } } }); break;
            case "GET /api/tags": await Json(resp, 200, new { models = new[] { new { name = Model + ":latest" } } }); break;
            case "POST /v1/chat/completions": await Chat(req, resp, ollama: false); break;
            case "POST /api/chat": await Chat(req, resp, ollama: true); break;
            default: await Json(resp, 404, new { error = "not found" }); break;
        }
    }

    private async Task Chat(HttpListenerRequest req, HttpListenerResponse resp, bool ollama)
    {
        var body = await ReadJson(req);
        string answer = "";
        foreach (var m in body.GetProperty("messages").EnumerateArray())
            if (m.GetProperty("role").GetString() == "user") answer = m.GetProperty("content").GetString() ?? "";
        bool stream = body.TryGetProperty("stream", out var s) && s.ValueKind == JsonValueKind.True;
        if (!stream)
        {
            await Json(resp, 200, ollama
                ? new { model = Model, message = new { role = "assistant", content = answer }, done = true }
                : new { model = Model, choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, finish_reason = "stop" } } });
            return;
        }
        resp.StatusCode = 200;
        resp.ContentType = ollama ? "application/x-ndjson" : "text/event-stream";
        resp.SendChunked = true;
        var words = answer.Split(' ');
        for (int i = 0; i < words.Length; i++)
        {
            var piece = i == 0 ? words[i] : " " + words[i];
            var line = ollama
                ? JsonSerializer.Serialize(new { model = Model, message = new { role = "assistant", content = piece }, done = false }) + "\n"
                : "data: " + JsonSerializer.Serialize(new { choices = new[] { new { index = 0, delta = new { content = piece } } } }) + "\n\n";
            await resp.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(line));
            await resp.OutputStream.FlushAsync();
        }
        var end = ollama ? JsonSerializer.Serialize(new { model = Model, done = true }) + "\n" : "data: [DONE]\n\n";
        await resp.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(end));
    }
}
