namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 握手完成事件。订阅方：ArbiterService（写日志）。
/// </summary>
public sealed record HandshakeCompletedEvent(
    string Ttid,
    int DurationMs,
    int RetryCount) : TTNetEvent;
