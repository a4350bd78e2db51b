using System.Net.WebSockets;

namespace BRINOTRO.TrayTool.TTNet.Plus.Signal;

public enum SignalHubRole { Standalone, Server, Client }

/// <summary>Message types of the signal hub channel (both ends use this enum).</summary>
public enum SignalMessageType
{
    SignalHello = 1, SignalHelloAck = 2, SignalPing = 3, SignalPong = 4, SignalError = 5,
    NodeJoined = 10, NodeLeft = 11, LeaderChanged = 12, CohortSnapshot = 13, ConfigPush = 14, PeerHint = 15,
}

/// <summary>One line of the hub's event log.</summary>
public sealed class SignalHubEventEntry
{
    public DateTime Time { get; init; }
    public string Type { get; init; } = "";
    public string Detail { get; init; } = "";
}

/// <summary>Point-in-time view of one hub client (diagnostics grid).</summary>
public sealed record HubClientSnapshot(string Ttid, string RemoteEndpoint, DateTime ConnectedAt, DateTime LastPingAt);

/// <summary>Server-side state of one connected hub client.</summary>
public sealed class HubServerSession : IAsyncDisposable
{
    public HubServerSession(WebSocket ws, string remoteEndpoint) { Ws = ws; RemoteEndpoint = remoteEndpoint; }
    public WebSocket Ws { get; }
    public string RemoteEndpoint { get; }
    public string Ttid { get; set; } = string.Empty;
    public DateTime ConnectedAt { get; } = DateTime.UtcNow;
    /// <summary>Last time the client was heard (pong); silence is measured from here.</summary>
    public DateTime LastPingAt { get; private set; } = DateTime.UtcNow;
    public DateTime LastPingSentAt { get; private set; }
    public void RecordPingSent() => LastPingSentAt = DateTime.UtcNow;
    public void RecordPongReceived() => LastPingAt = DateTime.UtcNow;
    public HubClientSnapshot ToSnapshot() => new(Ttid, RemoteEndpoint, ConnectedAt, LastPingAt);

    public async ValueTask DisposeAsync()
    {
        try
        {
            using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            if (Ws.State == WebSocketState.Open)
                await Ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", closeCts.Token).ConfigureAwait(false);
        }
        catch { }
        Ws.Dispose();
    }
}
