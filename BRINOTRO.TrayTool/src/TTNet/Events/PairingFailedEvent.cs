namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 配对失败事件
/// </summary>
public sealed record PairingFailedEvent(
    string Ttid,
    string DisplayName,
    string ReasonCode,
    string? ReasonDetail = null) : TTNetEvent;
