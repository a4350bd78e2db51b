using System;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Models;

/// <summary>
/// PassportSessionProbe 探活结果。
/// </summary>
internal readonly record struct ZalladorSessionProbeResult
{
    /// <summary>探活后的会话态。</summary>
    public ZalladorSessionState State { get; init; }

    /// <summary>会话过期时间戳(可空)。</summary>
    public DateTimeOffset? ExpiresAtUtc { get; init; }

    /// <summary>距过期分钟数(可空)。</summary>
    public long? ExpiresInMinutes =>
        ExpiresAtUtc.HasValue
            ? (long)(ExpiresAtUtc.Value - DateTimeOffset.UtcNow).TotalMinutes
            : null;

    /// <summary>会话持有者标识散列(可空)。</summary>
    public string? OwnerHash { get; init; }

    /// <summary>会话等级(可空)。</summary>
    public string? Tier { get; init; }

    /// <summary>探活失败原因(可空)。</summary>
    public string? FailureReason { get; init; }

    /// <summary>探活是否指示会话可用。</summary>
    public bool IsUsable => State == ZalladorSessionState.SignedIn;

    /// <summary>构建 Unknown 态探活结果。</summary>
    public static ZalladorSessionProbeResult Unknown(string reason) =>
        new() { State = ZalladorSessionState.Unknown, FailureReason = reason };

    /// <summary>构建 SignedOut 态探活结果。</summary>
    public static ZalladorSessionProbeResult SignedOut() =>
        new() { State = ZalladorSessionState.SignedOut };

    /// <summary>
    /// 构建 SignedIn 态探活结果;expiresAt 已过则降级为 Expired。
    /// </summary>
    public static ZalladorSessionProbeResult SignedIn(DateTimeOffset? expiresAt, string? ownerHash, string? tier) =>
        new()
        {
            State = expiresAt.HasValue && expiresAt.Value <= DateTimeOffset.UtcNow
                ? ZalladorSessionState.Expired
                : ZalladorSessionState.SignedIn,
            ExpiresAtUtc = expiresAt,
            OwnerHash = ownerHash,
            Tier = tier,
        };

    /// <summary>转为内部探针徽章文本。</summary>
    public string ToBadge() => State switch
    {
        ZalladorSessionState.SignedIn => "⊙ 已登录",
        ZalladorSessionState.SignedOut => "⊗ 未登录",
        ZalladorSessionState.Expired => "◐ 会话过期",
        _ => "◌ 未检测",
    };
}
