/*
 * Chat message roles and a connection status for ClawX, with NotSupported as the zero default.
 */
namespace BRINOTRO.TrayTool.Bridge.ClawX;

public enum ChatRole
{
    User = 0,
    Assistant = 1,
    System = 2,
    Tool = 3,
}

public enum ClawXStatus
{
    NotSupported = 0,
    NotInstalled = 1,
    NotRunning = 2,
    Starting = 3,
    Connecting = 4,
    BridgeConnected = 5,
    Connected = 6,
    Reconnecting = 7,
    Error = 8,
}
