namespace BRINOTRO.TrayTool.SpryClaw.Transport;

/// <summary>Transport lifecycle; AuthFailed is final until the next start (per-instance transports only).</summary>
public enum TransportState { Stopped, Disconnected, Connecting, Authenticating, Connected, Reconnecting, Stopping, AuthFailed }
