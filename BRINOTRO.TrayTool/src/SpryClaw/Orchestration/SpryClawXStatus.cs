namespace BRINOTRO.TrayTool.SpryClaw.Orchestration;

/// <summary>SpryClawX 内核状态（AppState、托盘与设置页读取）。</summary>
public enum SpryClawXStatus
{
    /// <summary>
    /// Stopped has value 0, so a default-initialized status reads as Stopped.
    /// </summary>
    Stopped,
    Disabled,
    Initializing,
    Connecting,
    Authenticating,
    Connected,
    Degraded,
    Reconnecting,
    Error,
    NotConnected,
    Disconnected
}
