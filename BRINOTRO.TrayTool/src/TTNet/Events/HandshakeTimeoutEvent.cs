namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 握手超时事件。订阅方：ArbiterService（写日志）+ 未来 UI 自适应护盾。
/// </summary>
public sealed record HandshakeTimeoutEvent(
    string Ttid,
    int RetryCount,
    bool WillRetry) : TTNetEvent;
