/*
 * Enums for Airi authentication, backend and emotion modes.
 */
namespace BRINOTRO.TrayTool.Connectors.Airi;

public enum AiriAuthMode
{
    None = 0,
    TokenAuth = 1,
    EmailPassword = 2,
}

public enum AiriBackendMode
{
    ServerRuntime = 0,
    FullServer = 1,
    /// <summary>
    /// DesktopRuntime shares value 0 with ServerRuntime.
    /// </summary>
    DesktopRuntime = ServerRuntime,
}

public enum AiriEmotionMode
{
    NativeMapping = 0,
    Disabled = 1,
}
