/*
 * Defines seven expert roles numbered 0 to 6, plus a record binding one role to its id, display
 * name, prompt, traits, default emotion and specializations.
 */
namespace BRINOTRO.TrayTool.Bridge.Orchestration;

/// <summary>
/// 专家智能体角色类型
/// </summary>
public enum ExpertRole
{
    Cortex = 0,

    Argus = 1,

    FoxExec = 2,

    Lynx = 3,

    Tiger = 4,

    Pangolin = 5,

    Lion = 6,
}

/// <summary>
/// 专家智能体配置
/// </summary>
public sealed record ExpertAgentConfig(
    ExpertRole Role,
    string AgentId,
    string DisplayName,
    string SystemPrompt,
    TraitsVector Traits,
    string DefaultEmotion,
    string[] Specializations
);
