namespace BRINOTRO.TrayTool.UI;

/// <summary>诊断窗口 Web Companion 页的定时任务行。</summary>
public sealed class CronTaskViewModel
{
    public string TaskId { get; init; } = "";
    public string TaskName { get; init; } = "";
    public string TargetUrl { get; init; } = "";
    public string CronExpression { get; init; } = "";
    public string Status { get; init; } = "";
}
