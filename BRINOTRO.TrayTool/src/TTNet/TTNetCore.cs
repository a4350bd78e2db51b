using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.TTNet;

/// <summary>Lifecycle of a peer in <see cref="Registry.TTPeerRegistry"/>.</summary>
public enum TTNodeState
{
    Unknown, Discovered, Pairing, Paired, Online, Degraded, Offline, Blocked, Removed,
    Trusted, AutoTrusted, Verified, Connected, Active, Disconnected, Unreachable, Error,
}

/// <summary>Wire message types of the TT-Net envelope (<c>type</c> field).</summary>
public enum TTNetMessageType
{
    Hello = 1, HelloAck = 2, Goodbye = 3, EnvironmentParamChanged = 4,
    Heartbeat = 20, HeartbeatAck = 21,
    PairingRequest = 30, PairingPin = 31, PairingConfirm = 32, PairingComplete = 33, PairingReject = 34,
    MigrationProposal = 40, MigrationReadyAck = 41, MigrationNack = 42, StateSnapshotTransfer = 43,
    MigrationCommit = 44, MigrationAbort = 45,
    RelayRequest = 60, RelayAccept = 61, RelayReject = 62,
    SocialInteraction = 70, InstanceShutdownRequest = 71, ScenePresetActivate = 72, EnvChangeRequest = 73,
    ParamSyncDelta = 100, ParamSyncDigest = 101, ParamSync = 102, ParamSyncFullRequest = 103, ParamSyncFull = 104,
    CalibrationSessionStart = 120, CalibrationSessionAck = 121, CalibrationAnchorCollect = 122,
    CalibrationAnchorReport = 123, CalibrationDataSync = 124, CalibrationDataQuery = 125,
}

/// <summary>Inbound handler registered with <see cref="Transport.TTMessageRouter"/>.</summary>
public delegate Task TTMessageHandler(string srcTtid, string rawJson, CancellationToken ct);

/// <summary>Overall network quality shown in the tray.</summary>
public enum PeerStatusLevel { Offline, Scanning, Idle, Excellent, Good, Degraded, Poor, Error }

/// <summary>State of one <see cref="Transport.TTTransport"/>.</summary>
public enum TTTransportState { Stopped, Connecting, Connected, Reconnecting }

[Flags]
public enum TTNodeCapabilityFlags : long
{
    None = 0, SupportsScreenMigration = 1, SupportsParamSync = 2, SupportsFMates = 4, IsMultiMonitor = 8,
}

/// <summary>What a node announces it can do (Hello body).</summary>
public sealed class NodeCapabilityManifest
{
    [JsonPropertyName("flags")] public long CapabilityFlags { get; set; }
}

/// <summary>Character role of a node (Hello/Heartbeat body).</summary>
public enum CharacterRoleState { None, Primary, Secondary }

/// <summary>A TT-Net peer as the registry knows it.</summary>
public sealed class TTNode
{
    public string Ttid { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>The address the peer was last reached at (the registry keeps it in IpAddress).</summary>
    public string LastKnownIp => IpAddress;
    public List<string> IpAddresses { get; set; } = new();
    public int Port { get; set; }
    public int TtNetPort { get; set; }
    public TTNodeState State { get; set; }
    public DateTime LastSeen { get; set; }
    public string DiscoverySource { get; set; } = string.Empty;
    public int RttMs { get; set; } = -1;
    public bool IsBlocked { get; set; }
    public NodeCapabilityManifest Capabilities { get; set; } = new();
}

/// <summary>Generic TT-Net envelope; serialises as {type, srcTtid, body, ts}.</summary>
public sealed record TTNetMessage<TType, TSrc, TBody, TTs>(
    [property: JsonPropertyName("type")] TType Type,
    [property: JsonPropertyName("srcTtid")] TSrc SrcTtid,
    [property: JsonPropertyName("body")] TBody Body,
    [property: JsonPropertyName("ts")] TTs Ts);
