/// <summary>
/// Network enums, some in the global namespace and some in TTNet.Events: arbiter role, candidate
/// source, cohort phase, dead-connection action, path switch reason, and firewall and UPnP mapping
/// status. CohortPhase values are progress numbers and do not follow declaration order:
/// Reconnecting is 30 and PartialReady is 85, so sorting by value places them between the other
/// phases.
/// </summary>
public enum ArbiterRole
{
    Initiator = 0,
    Responder = 1,
}

public enum CandidateSource
{
    Mdns = 0,
    UdpBeacon = 1,
    Ssdp = 2,
    Cache = 3,
    UpnP = 4,
    AdaptiveScan = 5,
    /// <summary>A peer the user added by hand.</summary>
    AddUserGc = 6,
}

public enum CohortPhase
{
    Idle = 0,
    Discovering = 10,
    Probing = 20,
    Handshaking = 40,
    Pairing = 60,
    Joining = 80,
    Ready = 100,
    PartialReady = 85,
    Reconnecting = 30,
}

public enum DeadConnAction
{
    ReconnectTriggered = 0,
    ProbesSent = 1,
}

public enum PathSwitchReason
{
    RttExceeded = 0,
    PacketLoss = 1,
    Disconnected = 2,
    Manual = 3,
    ConnectionTimeout = 4,
    HighPacketLoss = 5,
    HighRtt = 6,
}

namespace BRINOTRO.TrayTool.TTNet.Events
{
    public enum FirewallStatus
    {
        OK = 0,
        RulesMissing = 1,
        Inaccessible = 2,
        NoAdminAccess = 3,
        Repaired = 4,
        PreInstalled = 5,
    }

    public enum UPnPMappingStatus
    {
        OK = 0,
        Partial = 1,
        Unsupported = 2,
        Disabled = 3,
        Failed = 4,
    }
}
