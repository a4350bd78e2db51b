using System.Text.Json.Serialization;
using Security = System.Security.Cryptography;

namespace BRINOTRO.TrayTool.Auth.Lfv;

// ===============================================================
// P2A-9 | LFV 诊断日志级别
// ===============================================================

/// <summary>LFV 诊断日志级别。</summary>
public enum LfvLogLevel
{
    /// <summary>
    /// The numbers rise with severity, and the logger maps any unknown value to INF.
    /// </summary>
    Debug   = 0,
    Info    = 1,
    Warning = 2,
    Error   = 3,
}

/// <summary>
/// LFV 校验结果的不可变结构。
/// 包含判定状态、置信度、宽限期剩余天数和是否需要联网同步。
/// </summary>
/// <param name="Status">最终判定状态。</param>
/// <param name="ConfidenceScore">置信度分数（0.0～1.0，仅 BornActivated 有效）。</param>
/// <param name="RemainingGraceDays">
/// 宽限期内剩余有效天数。
/// <c>-1</c> 表示永久激活（DD-REL-Rev2-009 Promo 版本）。
/// </param>
/// <param name="RequiresNetworkSync">
/// 若为 <c>true</c>，提示上层调度一次联网在线校验（离线宽限期内生效）。
/// </param>
/// <param name="FailureReason">校验失败时的原因描述（供调试日志使用）。</param>
/// <param name="EvaluatedAt">评估发生的本地 UTC 时间戳。</param>
public sealed record LfvAuthResult(
    LfvAuthStatus Status,
    double ConfidenceScore,
    int RemainingGraceDays,
    bool RequiresNetworkSync,
    string? FailureReason,
    DateTime EvaluatedAt)
{
    /// <summary>未初始化状态的占位实例（校验前的初始值）。</summary>
    public static readonly LfvAuthResult Unknown = new(
        LfvAuthStatus.Unknown, 0.0, 0, false, null, DateTime.MinValue);

    /// <summary>是否为硬失败状态（触发需立即联网验证或强制停止）。</summary>
    public bool IsHardFailure =>
        Status
            is LfvAuthStatus.LfvExpired
            or LfvAuthStatus.DeviceLimitExhausted
            or LfvAuthStatus.EditionMismatch
            or LfvAuthStatus.DeviceMismatch
            or LfvAuthStatus.VmEnvironment;

    /// <summary>是否为授权通过（含两种宽松状态）。</summary>
    public bool IsAuthorized =>
        Status is LfvAuthStatus.LfvActive or LfvAuthStatus.LfvWarning;

    /// <summary>是否为 Promo 永久激活（RemainingGraceDays == -1）。</summary>
    public bool IsPromoUnlimited => RemainingGraceDays == -1;

    /// <summary>Promo 永久激活的宽限期标记值。</summary>
    public const int PromoGraceSentinel = -1;
}
