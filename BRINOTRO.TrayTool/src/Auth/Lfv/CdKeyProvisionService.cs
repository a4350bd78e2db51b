/*
 * Defines the possible outcomes of a CD key check and an immutable result record that pairs a
 * status with the remaining attempts, a reset time and the evaluation time.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Auth.Lfv;

/// <summary>
/// CdKey 验证结果
/// </summary>
public enum CdKeyVerifyStatus
{
    ActivatedColdStart,
    ActivatedWarmRestart,
    CdKeyMatch,
    CdKeyMismatch,
    CdKeyRateLimited,
    LfvDegraded,
    InternalError,
    FormatValidated,
    OfflineActivated,
    NoMatch,
    InvalidFormat,
    RateLimited
}

public sealed record CdKeyVerifyResult(
    CdKeyVerifyStatus Status,
    int RemainingAttempts,
    DateTime ResetAtUtc,
    DateTime EvaluatedAt)
{
    /// <summary>
    /// True only for the two Activated statuses and CdKeyMatch; OfflineActivated and
    /// FormatValidated are not counted.
    /// </summary>
    public bool IsActivated => Status is
        CdKeyVerifyStatus.ActivatedColdStart or
        CdKeyVerifyStatus.ActivatedWarmRestart or
        CdKeyVerifyStatus.CdKeyMatch;

    public bool IsMatch => Status == CdKeyVerifyStatus.CdKeyMatch;

    /// <summary>
    /// Fallback result with InternalError, zero attempts and DateTime.MinValue times, so
    /// IsActivated is false.
    /// </summary>
    public static readonly CdKeyVerifyResult Unknown =
        new(CdKeyVerifyStatus.InternalError, 0, DateTime.MinValue, DateTime.MinValue);
}
