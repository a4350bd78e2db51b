using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 等待用户确认的 pending 条目（VcL1Confirmer 内部使用）
/// </summary>
/// <remarks>
/// 完成方式：通过 Tcs 设置确认结果；超时由 TimeoutCts 取消。
/// </remarks>
internal sealed class PendingConfirm
{
    /// <summary>消息 ID</summary>
    public string  MsgId           { get; init; } = string.Empty;

    /// <summary>待确认的 cmd_type（语义字符串，对齐 Core.Decision 协议）</summary>
    public string  CmdType         { get; init; } = string.Empty;

    /// <summary>待确认的业务名（date_week_in_year 等）</summary>
    public string  CmdName         { get; init; } = string.Empty;

    /// <summary>L1 规则匹配时提取的参数</summary>
    public string? Param           { get; init; }

    /// <summary>L1 规则的原始置信度</summary>
    public float   Confidence      { get; init; }

    /// <summary>当前 VC 会话 ID</summary>
    public string  SessionId       { get; init; } = string.Empty;

    /// <summary>
    /// 完成源（确认结果 / 超时结果）。
    /// </summary>
    public TaskCompletionSource<VcConfirmAction> Tcs { get; init; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>超时取消源。</summary>
    public CancellationTokenSource TimeoutCts { get; init; } = new();

    /// <summary>创建时间（用于审计/诊断）</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
