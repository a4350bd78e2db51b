namespace BRINOTRO.TrayTool.Bridge.Rpa;

/// <summary>已连接的浏览器会话信息</summary>
public sealed record BrowserSession(
    BrowserType BrowserType,
    int         DebugPort,
    string      Host,
    int         ProcessId,
    string?     ActiveTabUrl
);
