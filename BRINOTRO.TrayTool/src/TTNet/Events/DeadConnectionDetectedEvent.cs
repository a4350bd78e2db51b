
namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 死连接检测事件。订阅方：ArbiterService（执行重建）。
/// </summary>
public sealed record DeadConnectionDetectedEvent(
    string Ttid,
    DeadConnAction Action) : TTNetEvent;
