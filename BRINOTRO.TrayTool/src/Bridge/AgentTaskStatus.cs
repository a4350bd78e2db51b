using System;

namespace BRINOTRO.TrayTool.Bridge;

/// <summary>
/// 子 Agent 任务状态（对应 TS 的 AgentTaskStatus）。
/// </summary>
/// <param name="TaskId">Monitor 分配的全局任务 ID</param>
/// <param name="OrchestratorId">执行该任务的子 Agent ID</param>
/// <param name="State">当前阶段状态</param>
/// <param name="CompletedSteps">已完成步骤数（供进度条）</param>
/// <param name="TotalSteps">总步骤数</param>
/// <param name="CurrentStepDescription">当前步骤的人类可读描述</param>
/// <param name="StartedAt">任务开始时间</param>
/// <param name="UpdatedAt">最近一次状态更新时间</param>
/// <param name="ErrorMessage">Failed 状态时的错误信息</param>
public sealed record AgentTaskStatus(
    string TaskId,
    string OrchestratorId,
    AgentTaskState State,
    int CompletedSteps,
    int TotalSteps,
    string CurrentStepDescription,
    DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt,
    string? ErrorMessage = null);
