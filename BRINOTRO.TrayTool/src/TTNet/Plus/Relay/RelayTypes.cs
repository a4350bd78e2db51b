namespace BRINOTRO.TrayTool.TTNet.Plus.Relay
{
    /// <summary>
    /// Waiting lasts until both sides pass the token handshake; the second side's arrival switches
    /// the session to Forwarding.
    /// </summary>
    public enum RelaySessionState { Waiting, Forwarding }
    public enum RelayRejectReason { NotSessionLeader, Disabled, CapacityExceeded }
    /// <summary>
    /// Carried in RelaySessionClosedEvent.
    /// </summary>
    public enum RelayCloseReason { Normal, IdleTimeout, P2pUpgraded, HostShutdown, Error }

    /// <summary>RelayRequest body: the initiator asks the session leader to relay to the target.</summary>
    public sealed class RelayRequestBody
    {
        public string SessionId { get; set; } = string.Empty;
        public string InitiatorTtid { get; set; } = string.Empty;
        public string TargetTtid { get; set; } = string.Empty;
    }

    /// <summary>RelayAccept body: where both sides dial and the token they present.</summary>
    public sealed class RelayAcceptBody
    {
        public string SessionId { get; set; } = string.Empty;
        /// <summary>
        /// Either the configured RelayPort or, when that is 0, the listen port plus 2.
        /// </summary>
        public int RelayPort { get; set; }
        /// <summary>
        /// Base64 of 32 random bytes; the client sends the decoded raw bytes in the TCP handshake.
        /// </summary>
        public string Token { get; set; } = string.Empty;
    }

    public sealed class RelayRejectBody
    {
        public string SessionId { get; set; } = string.Empty;
        public RelayRejectReason Reason { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    public sealed class RelayCloseBody
    {
        public string SessionId { get; set; } = string.Empty;
        public RelayCloseReason Reason { get; set; }
    }
}

namespace BRINOTRO.TrayTool.TTNet.Events
{
    using BRINOTRO.TrayTool.TTNet.Plus.Relay;

    /// <summary>
    /// Published by the initiator once RelayAccept arrives and again by the leader once both sides
    /// connect.
    /// </summary>
    public sealed record RelaySessionEstablishedEvent(string SessionId, string InitiatorTtid, string TargetTtid, string RelayHostTtid, int RelayPort) : TTNetEvent;
    public sealed record RelaySessionClosedEvent(string SessionId, string InitiatorTtid, string TargetTtid, RelayCloseReason Reason, TimeSpan Duration) : TTNetEvent;
    public sealed record RelayP2pUpgradeEvent(string SessionId, string PeerTtid, bool KeepRelay) : TTNetEvent;
    public sealed record RelayStatusChangedEvent(bool IsServerRunning, int ActiveSessions, int RelayPort, string Role) : TTNetEvent;
}
