using BRINOTRO.TrayTool.Bridge.Kernel;

namespace BRINOTRO.TrayTool.Bridge.Orchestration;

/// <summary>
/// 意图复杂度分类结果：复杂度、预计步骤数、置信度与分类方式。
/// </summary>
public sealed record IntentClassification(
    TaskComplexity Complexity,
    int EstimatedSteps,
    double Confidence,
    string Method);
