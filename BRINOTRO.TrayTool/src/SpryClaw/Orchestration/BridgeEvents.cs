using BRINOTRO.TrayTool.SpryClaw.Hub;

namespace BRINOTRO.TrayTool.SpryClaw.Orchestration
{
    /// <summary>互转规则变更事件。总数 = 0 表示启用的规则集合为空（桥关闭）。</summary>
    public sealed record BridgeRulesChangedEvent(int TotalRules) : SpryEvent;

    /// <summary>成功转发一条消息事件。</summary>
    public sealed record BridgeRelayedEvent(BridgeRelayLog Log) : SpryEvent;

    /// <summary>单条消息转发失败事件。</summary>
    public sealed record BridgeRelayFailedEvent(string RuleId, string RuleLabel, string ErrorMessage) : SpryEvent;

    /// <summary>LobsterCLI 单实例快速连接完成事件（成功/失败）。</summary>
    public sealed record QuickConnectCompletedEvent(
        string InstanceId,
        string Label,
        bool Success,
        string? ErrorMessage) : SpryEvent;

    /// <summary>Hub 当前激活实例变更事件。</summary>
    public sealed record HubActiveInstanceChangedEvent(
        string? OldInstanceId,
        string? NewInstanceId) : SpryEvent;

    /// <summary>Hub 会话面板被选中事件。</summary>
    public sealed record HubSessionSelectedEvent(
        string InstanceId,
        string SessionKey) : SpryEvent;
}
