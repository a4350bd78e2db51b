namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 场景预设从模板创建时触发。订阅方：SettingsStore（持久化）+ ArbiterTick（广播刷新）。
/// </summary>
/// <param name="PresetId">新预设 guid</param>
/// <param name="PresetName">预设名称</param>
/// <param name="TemplateName">来源模板名称</param>
public sealed record ScenePresetCreatedFromTemplateEvent(
    string PresetId,
    string PresetName,
    string TemplateName) : TTNetEvent;
