
namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 场景预设已激活事件（C.6 + C.7 共用）。
/// 订阅方：UI（Toast 提示 / 主页预设列表高亮）+ 未来审计展板。
/// </summary>
/// <param name="PresetId">预设 guid</param>
/// <param name="PresetName">预设名</param>
/// <param name="AppliedNodeCount">成功应用角色的节点数</param>
/// <param name="PartialSuccess">是否部分应用（部分节点不在线 → 模式不一致）</param>
public sealed record ScenePresetActivatedEvent(
    string PresetId,
    string PresetName,
    int AppliedNodeCount,
    bool PartialSuccess) : TTNetEvent;
