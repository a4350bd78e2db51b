namespace BRINOTRO.TrayTool.Bridge.Orchestration;

public enum ExpertRole
{
    SystemArchitect = 0,
    CodeReviewer = 1,
    UserResearcher = 2,
    ProductManager = 3,
    QAEngineer = 4,
    SecurityAdvisor = 5,
    DataAnalyst = 6,
    ProjectManager = 7,
    CreativeDirector = 8,
    LegalAdvisor = 9,
}

/// <summary>
/// The values are ordered by complexity, from Simple to Magentic.
/// </summary>
public enum TaskComplexity
{
    Simple = 0,
    Handoff = 1,
    Magentic = 2,
}

/// <summary>
/// 专家智能体配置。ExpertRole.cs holds an older form of this record (AgentId, DefaultEmotion) beside a
/// second ExpertRole enum; ExpertAgentRegistry builds this one.
/// </summary>
public sealed record ExpertAgentConfig(
    ExpertRole Role,
    string Id,
    string DisplayName,
    string SystemPrompt,
    TraitsVector Traits,
    string Motion,
    string[] Specializations
)
{
    /// <summary>The group-chat orchestrator's names for Id and Motion.</summary>
    public string AgentId => Id;
    public string DefaultEmotion => Motion;
}
