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
