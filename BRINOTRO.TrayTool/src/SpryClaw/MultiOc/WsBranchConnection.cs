/*
 * Sends JSON messages to one branch instance over an already-accepted WebSocket. SendAsync wraps
 * the data in an envelope of type, data and a Unix-seconds _ts, serializes it with camelCase names
 * and writes one complete text frame. A one-slot semaphore serializes concurrent sends, because a
 * WebSocket allows only one send in progress at a time.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// WebSocket 分连接实现，发送时把包装成文档约定的格式：
/// { "type": "...", "data": {...}, "_ts": unix }
/// 这里只做序列化和发送。
/// </summary>
internal sealed class WsBranchConnection : IBranchConnection
{
    private readonly WebSocket _ws;
    private readonly string    _instanceId;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public string RemoteAddress { get; }
    public bool   IsOpen => _ws.State == WebSocketState.Open;

    /// <summary>
    /// camelCase renames the data object's properties; the envelope names are already lowercase and
    /// _ts keeps its underscore.
    /// </summary>
    private static readonly JsonSerializerOptions _opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public WsBranchConnection(WebSocket ws, string remoteAddr, string instanceId)
    {
        _ws         = ws;
        RemoteAddress = remoteAddr;
        _instanceId = instanceId;
    }

    public async Task SendAsync(string msgType, object data, CancellationToken ct = default)
    {
        // If the socket is not open, the message is dropped without an error, so the caller gets
        // no signal.
        if (!IsOpen) return;

        var payload = new
        {
            type = msgType,
            data = data,
            _ts  = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };

        var json  = JsonSerializer.Serialize(payload, _opts);
        var bytes = Encoding.UTF8.GetBytes(json);
        var segment = new ArraySegment<byte>(bytes);

        // The lock is taken after serializing, so the JSON work happens outside it; cancelling
        // while waiting throws before anything is sent.
        await _sendLock.WaitAsync(ct);
        try
        {
            await _ws.SendAsync(segment, WebSocketMessageType.Text, true, ct);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async Task CloseAsync(string reason = "")
    {
        if (!IsOpen) return;
        try
        {
            // Any exception thrown while closing is caught and ignored.
            await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, reason, CancellationToken.None);
        }
        catch { }
    }
}
