namespace BRINOTRO.TrayTool.Plugins.Yunjie.Services;

// ==================== 工作流出口抽象 ====================

/// <summary>
/// 工作流出口结果（避免 HarvestOutcome 与 SendResult 的同名嵌套）。
/// </summary>
internal readonly record struct WorkflowSinkResult(bool Success, string? Message)
{
    /// <summary>
    /// Success may carry no message; Fail always expects one.
    /// </summary>
    public static WorkflowSinkResult Ok(string? msg = null) => new(true, msg);
    public static WorkflowSinkResult Fail(string msg) => new(false, msg);
}
