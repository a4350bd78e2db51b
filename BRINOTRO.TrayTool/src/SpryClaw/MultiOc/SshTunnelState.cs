/*
 * Lists the states a tunnel can be in, plus the event arguments that carry one state change, old
 * and new value with an optional message, to listeners.
 */
namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

public enum SshTunnelState
{
    Idle,

    Connecting,

    HttpPending,

    Connected,

    Reconnecting,

    Disconnecting,

    Lost,

    Failed,

    Disposed,

    // States of the single-tunnel service (SshTunnelService) and its callers.
    Stopped,
    Starting,
    Tunneling,
    Restoring,
    Stopping,
    Active,
    Disconnected
}

public sealed class SshTunnelStateChangedArgs : EventArgs
{
    public SshTunnelState OldState { get; init; }
    public SshTunnelState NewState { get; init; }
    public string? Message { get; init; }
}
