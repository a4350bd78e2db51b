/*
 * Gateway enums: discovery strategies as flags, backend kinds and status, log categories, install
 * state and an internal probe result.
 */
using System;

namespace BRINOTRO.TrayTool.Gateway;

[Flags]
public enum AutoDiscoverStrategy
{
    None = 0,
    UnityIpc = 1,
    LocalScan = 2,
    ProcessPort = 4,
    FileHints = 8,
    /// <summary>
    /// All is 15, the OR of the four strategy bits, so a new strategy also needs All raised.
    /// </summary>
    All = 15,
}

public enum BackendKind
{
    OcWs = 0,
    OcHttpApi = 1,
    OllamaLocal = 2,
    CustomOpenAiCompat = 3,
    CustomOllama = 4,
    AzureOpenAi = 5,
    OfficialRelay = 6,
    OfflineFallback = 7,
}

public enum BackendStatus
{
    Unknown = 0,
    Probing = 1,
    Ready = 2,
    Error = 3,
    Unavailable = 4,
}

public enum GatewayLogCategory
{
    Step = 0,
    Ok = 1,
    Fail = 2,
    Warn = 3,
    Info = 4,
    Data = 5,
    Diag = 6,
}

public enum InstallState
{
    Idle = 0,
    Running = 1,
    Succeeded = 2,
    Failed = 3,
}

internal enum WsProbeStatus
{
    NotOcPort = 0,
    WebchatOk = 1,
    Timeout = 2,
}
