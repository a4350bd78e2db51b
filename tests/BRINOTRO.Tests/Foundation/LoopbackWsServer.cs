using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace BRINOTRO.Tests.Foundation;

/// <summary>Plays the character app's IPC server: a WebSocket server on a free 127.0.0.1 port.</summary>
internal sealed class LoopbackWsServer : IAsyncDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port; Endpoint reads it back after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Channel<WebSocket> _accepted = Channel.CreateUnbounded<WebSocket>();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Kept so DisposeAsync can close every accepted connection.
    /// </summary>
    private readonly List<TcpClient> _clients = new();

    public LoopbackWsServer()
    {
        _listener.Start();
        // Fire-and-forget; the loop ends when DisposeAsync cancels it.
        _ = AcceptLoop();
    }

    public string Endpoint => $"ws://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";

    private async Task AcceptLoop()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync(_cts.Token);
                lock (_clients) _clients.Add(client);
                var stream = client.GetStream();
                var head = new StringBuilder();
                var one = new byte[1];
                while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, _cts.Token) == 1) head.Append((char)one[0]);
                // 18 is the length of "Sec-WebSocket-Key:".
                var key = head.ToString().Split("\r\n").First(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))[18..].Trim();
                // The handshake appends this fixed GUID to the key; SHA-1, then Base64, gives the
                // accept value the client checks.
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), _cts.Token);
                // The channel is unbounded, so TryWrite does not fail for lack of room.
                _accepted.Writer.TryWrite(WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true }));
            }
        }
        catch { /* stopped */ }
    }

    public async Task<WebSocket> NextClientAsync()
    {
        // Waits at most 10 s, then throws OperationCanceledException.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await _accepted.Reader.ReadAsync(cts.Token);
    }

    public static async Task SendAsync(WebSocket ws, string text)
        => await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next text frame, or null once the client closed.</summary>
    public static async Task<string?> ReceiveAsync(WebSocket ws)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Frames larger than the buffer are joined until EndOfMessage.
        var buf = new byte[65536];
        using var ms = new MemoryStream();
        ValueWebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf.AsMemory(), cts.Token);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
        } while (!r.EndOfMessage);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling ends the accept loop, whose exception is swallowed there.
        _cts.Cancel();
        _listener.Stop();
        lock (_clients) foreach (var c in _clients) c.Dispose();
        await Task.CompletedTask;
    }
}
