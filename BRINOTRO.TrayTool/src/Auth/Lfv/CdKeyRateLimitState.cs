/*
 * A per-day CD key attempt counter with a running failure total, stored as JSON; IsExhausted
 * reports whether today's UTC attempts have reached a limit.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Auth.Lfv;

/// <summary>限流状态</summary>
public sealed class CdKeyRateLimitState
{
    [JsonPropertyName("attemptsToday")]
    public int AttemptsToday { get; set; }

    [JsonPropertyName("date")]
    public DateOnly Date { get; set; }

    [JsonPropertyName("totalFailures")]
    public int TotalFailures { get; set; }

    /// <summary>检查今日是否已被限流耗尽</summary>
    public bool IsExhausted(int maxAttempts)
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // An earlier Date is never exhausted, so a stale count needs no reset before this check.
        return Date == today && AttemptsToday >= maxAttempts;
    }
}
