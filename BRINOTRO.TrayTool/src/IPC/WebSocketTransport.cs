/*
 * Client end of the same frame-based IPC channel, carried over a WebSocket instead of a pipe. Each
 * outgoing frame goes out as one complete text message. An incoming message may arrive in several
 * chunks, and ReceiveFrameAsync decodes them and joins them in instance buffers until the last
 * chunk. These buffers are shared by every receive, so receives must not overlap. Close and
 * non-open states both show up to the caller as a null frame.
 */
using System.Net.WebSockets;
using System.Text;

namespace BRINOTRO.TrayTool.IPC;

/// <summary>
/// WebSocket IPC 传输层。
/// 作为客户端连接 CubitbarPlayground 提供的 localhost:17900 端点，复用现有 WebSocket 协议。
/// </summary>
internal sealed class WebSocketTransport : IIpcTransport, IAsyncDisposable
{
    private ClientWebSocket? _ws;
    private readonly byte[] _rxBuf = new byte[65536];
    private readonly StringBuilder _rxSb = new();
    /// <summary>
    /// A stateful decoder holds a UTF-8 character that is split across two chunks and finishes it
    /// on the next chunk, instead of producing replacement characters.
    /// </summary>
    private readonly Decoder _rxDecoder = Encoding.UTF8.GetDecoder();
    /// <summary>
    /// This buffer is sized for the worst case of decoding a full 64 KB chunk, so GetChars cannot
    /// run past its end.
    /// </summary>
    private readonly char[] _rxChars = new char[Encoding.UTF8.GetMaxCharCount(65536)];

    public async Task ConnectAsync(string endpoint, CancellationToken ct)
    {
        _ws = new ClientWebSocket();
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        await _ws.ConnectAsync(new Uri(endpoint), ct);
    }

    public async Task SendFrameAsync(string frame, CancellationToken ct)
    {
        if (_ws?.State != WebSocketState.Open) return;
        var bytes = Encoding.UTF8.GetBytes(frame);
        await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
    }

    public async Task<string?> ReceiveFrameAsync(CancellationToken ct)
    {
        if (_ws == null || _ws.State != WebSocketState.Open) return null;
        ValueWebSocketReceiveResult result;
        do
        {
            result = await _ws.ReceiveAsync(new Memory<byte>(_rxBuf), ct);
            // A Close message ends the receive with null, as a socket that is not open would.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            // The decoder is flushed only on the final chunk, so a partial multi-byte sequence
            // stays pending until the message ends.
            var charCount = _rxDecoder.GetChars(_rxBuf, 0, result.Count, _rxChars, 0, flush: result.EndOfMessage);
            _rxSb.Append(_rxChars, 0, charCount);
        } while (!result.EndOfMessage);

        var frame = _rxSb.ToString();
        // The builder is cleared so that the next call starts a fresh message.
        _rxSb.Clear();
        return frame;
    }

    public async Task CloseAsync()
    {
        if (_ws?.State == WebSocketState.Open)
        {
            try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); } catch { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        try { await CloseAsync(); } catch { }
        _ws?.Dispose();
        _ws = null;
    }
}
