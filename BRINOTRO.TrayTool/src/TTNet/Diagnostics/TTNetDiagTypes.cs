namespace BRINOTRO.TrayTool.TTNet.Diagnostics;

/// <summary>Subsystem tag prefixed to every TTNet log line.</summary>
public enum TTNetTag
{
    General, Facade, Transport, Discovery, Registry, Pairing, Heartbeat, Sync, Migration, Coordinator,
    Authority, Social, IpcBridge, SignalHub, Plus, Pro, Critical,
}

/// <summary>Trace=0 … Fatal=5; None silences everything.</summary>
public enum TTNetLogLevel { Trace, Debug, Info, Warn, Error, Fatal, None }

public enum TTNetConnEventType { Connected, Disconnected, MigrationCompleted }

/// <summary>One connection event kept by <see cref="TTNetDiagStore"/>.</summary>
public sealed class TTNetConnEvent
{
    public DateTime Time { get; init; }
    public string PeerTtid { get; init; } = "";
    public string PeerName { get; init; } = "";
    public TTNetConnEventType EventType { get; init; }
    public string? Detail { get; init; }
    public long LatencyMs { get; init; }
}

/// <summary>One RTT sample of a peer.</summary>
public sealed class LatencySample
{
    public DateTime At { get; init; }
    public long Ms { get; init; }
    public bool IsLost { get; init; }
}
