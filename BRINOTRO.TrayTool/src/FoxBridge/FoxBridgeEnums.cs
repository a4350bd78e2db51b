/*
 * Bridge and native-channel states; each zero default is the inactive state.
 */
namespace BRINOTRO.TrayTool.FoxBridge;

public enum FoxBridgeStatus
{
    Disabled = 0,
    Starting = 1,
    WaitingForChrome = 2,
    Connected = 3,
    SwAsleep = 4,
    Error = 5,
    Stopping = 6,
}

public enum NativeChannelState
{
    NotInitialized = 0,
    /// <summary>
    /// Numbered 1 here but 2 in FoxBridgeStatus.
    /// </summary>
    WaitingForChrome = 1,
    Connected = 2,
    Communicating = 3,
    Disconnected = 4,
    Reconnecting = 5,
    Stopped = 6,
    ExtensionModeActive = 7,
}
