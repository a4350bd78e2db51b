namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 传输错误事件
/// </summary>
public sealed record TransportErrorEvent(
    string Ttid,
    string ErrorCode,
    string Message,
    bool WillRetry) : TTNetEvent;
