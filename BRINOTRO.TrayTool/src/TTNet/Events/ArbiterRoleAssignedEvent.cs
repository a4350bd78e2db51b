
namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// Arbiter 主动对已连接的节点下发角色（自动/手动均触发，AlreadyConnected=true）。
/// 订阅方：ArbiterService（写日志）+ 未来 UI 自适应面板（"已下发 Watcher 到 PC-B"）。
/// </summary>
public sealed record ArbiterRoleAssignedEvent(
    string Ttid,
    ArbiterRole Role,
    bool AlreadyConnected) : TTNetEvent;
