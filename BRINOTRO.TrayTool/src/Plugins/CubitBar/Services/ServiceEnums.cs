/*
 * Test result status and connection state for CubitBar services.
 */
namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

public enum CubitTestStatus
{
    Pending = 0,
    Running = 1,
    Pass = 2,
    Warn = 3,
    Fail = 4,
}

public enum G3pConnectionState
{
    Idle = 0,
    Checking = 1,
    Online = 2,
    Offline = 3,
    Error = 4,
}
