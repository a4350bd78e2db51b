// SpryClaw/Infrastructure/InputSanitizer.cs
// Input validation and sanitization for SpryClaw public entry points.
// Ensures all external input is bounded, well-formed, and free of injection vectors
// BEFORE it crosses into the local execution domain (LocMind, plugin system, file I/O).
//
// This module addresses OWASP Top 10 risks:
//   A03:2021 — Injection (command, path, log injection)
//   A04:2021 — Insecure Design (external JSON must be validated before use)

using System.Text.RegularExpressions;

namespace BRINOTRO.TrayTool.SpryClaw.Infrastructure;

/// <summary>
/// Result of an input validation check.
/// </summary>
/// <param name="IsValid">True if the input passed all checks.</param>
/// <param name="Reason">Human-readable rejection reason (null if valid).</param>
public sealed record SanitizeResult(bool IsValid, string? Reason)
{
    /// <summary>Shared passing validation result.</summary>
    public static readonly SanitizeResult Ok = new(true, null);

    /// <summary>Factory for a failing validation result.</summary>
    public static SanitizeResult Reject(string reason) => new(false, reason);
}

/// <summary>
/// Stateless input validator for SpryClaw.
/// Every public method is safe to call from any thread — no shared mutable state.
/// </summary>
public static class InputSanitizer
{
    private const string Tag = "[InputSanitizer]";

    // ── Intent text limits ──
    /// <summary>Maximum accepted length for user intent text (chars).</summary>
    public const int MaxIntentTextLength = 4_096;

    // ── Session key limits ──
    /// <summary>Maximum session key length (prevents memory exhaustion in SessionManager).</summary>
    public const int MaxSessionKeyLength = 256;

    // ── Channel message limits ──
    /// <summary>Maximum message body length for Channel (WeChat) inbound.</summary>
    public const int MaxMessageLength = 8_192;

    // ── ActionPlan limits ──
    /// <summary>Maximum ActionStep.Action identifier length.</summary>
    public const int MaxActionLength = 256;

    /// <summary>Maximum ActionStep.Args JSON length.</summary>
    public const int MaxArgsLength = 2_048;

    /// <summary>Maximum ActionStep.Description length.</summary>
    public const int MaxDescriptionLength = 512;

    /// <summary>Maximum ActionPlan.Goal length.</summary>
    public const int MaxGoalLength = 1_024;

    // ── ActionPlan step count ──
    /// <summary>Hard cap on steps per plan (independent of configurable MaxSteps).</summary>
    public const int MaxActionPlanSteps = 50;

    // ── Log field truncation ──
    /// <summary>Maximum length of a single log field value body (prevents log flooding).</summary>
    public const int MaxLogFieldLength = 512;

    // ── Compiled regex patterns ──
    /// <summary>
    /// ASCII control characters (excluding tab, newline and carriage return) plus Unicode
    /// directional override/isolate chars that cause terminal spoofing.
    /// U+200B-U+200F = zero-width chars, U+202A-U+202E = bidi, U+2066-U+2069 = isolate, U+FEFF = BOM.
    /// </summary>
    private static readonly Regex _controlChars = new(
        @"[\x00-\x08\x0B\x0C\x0E-\x1F\x7F\x80-\x9F\u200B-\u200F\u202A-\u202E\u2066-\u2069\uFEFF]",
        RegexOptions.Compiled);

    /// <summary>
    /// Valid session key format: alphanumeric, hyphens, underscores, dots, at-signs, colons
    /// (keys are "agent:main:{channel}-{account}"). Prevents path traversal: '/' and '\' are
    /// excluded, so "weixin:../../../etc/passwd" fails.
    /// </summary>
    private static readonly Regex _sessionKeyPattern = new(
        @"^[A-Za-z0-9\-_\.@:]{1,256}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Validate user intent text before processing.
    /// Rejects null, empty, overly long, or control-char-laden input.
    /// </summary>
    public static SanitizeResult ValidateIntentText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return SanitizeResult.Reject("intent text is null or empty");

        if (text.Length > MaxIntentTextLength)
        {
            // Logs only the length, never the text, so oversized input does not flood the log.
            SpryLogger.Instance.Warn(Tag,
                $"意图文本超长被拒绝: len={text.Length} max={MaxIntentTextLength}");
            return SanitizeResult.Reject(
                $"intent text too long ({text.Length} > {MaxIntentTextLength})");
        }

        // The pattern excludes tab, LF and CR, so multi-line intent text passes while other C0/C1
        // controls and zero-width, bidi and BOM characters reject it.
        if (_controlChars.IsMatch(text))
        {
            // The offending text is deliberately left out of the log entry.
            SpryLogger.Instance.Warn(Tag,
                "意图文本包含控制字符，已拒绝");
            return SanitizeResult.Reject(
                "intent text contains control characters");
        }

        return SanitizeResult.Ok;
    }

    /// <summary>
    /// Validate ActionPlan goal text.
    /// </summary>
    public static SanitizeResult ValidateActionPlanGoal(string? goal)
    {
        if (string.IsNullOrWhiteSpace(goal))
            return SanitizeResult.Reject("ActionPlan goal is null or empty");

        if (goal.Length > MaxGoalLength)
            return SanitizeResult.Reject(
                $"ActionPlan goal too long ({goal.Length} > {MaxGoalLength})");

        return SanitizeResult.Ok;
    }

    /// <summary>
    /// Validate ActionPlan step count against both configurable and hard limits.
    /// The lower of the two limits is enforced.
    /// </summary>
    public static SanitizeResult ValidateActionPlanStepCount(int count, int configuredMax)
    {
        // Zero and negative counts are both rejected before the limit check.
        if (count <= 0)
            return SanitizeResult.Reject("ActionPlan has no steps");

        // The smaller limit wins, so a configured maximum above 50 has no effect. Example:
        // configuredMax 80 gives a limit of 50; configuredMax 10 gives 10.
        int limit = Math.Min(configuredMax, MaxActionPlanSteps);
        if (count > limit)
        {
            SpryLogger.Instance.Warn(Tag,
                $"ActionPlan 步骤数超限: steps={count} max={limit}");
            return SanitizeResult.Reject(
                $"ActionPlan step count {count} exceeds max {limit}");
        }

        return SanitizeResult.Ok;
    }

    /// <summary>
    /// Validate a single ActionStep's fields for field-length bounds and control chars.
    /// Does NOT validate the Action identifier against the known command table.
    /// </summary>
    public static SanitizeResult ValidateActionStep(
        string? category, string? action, string? args, string? description)
    {
        if (string.IsNullOrWhiteSpace(category))
            return SanitizeResult.Reject("ActionStep.Category is required");

        if (string.IsNullOrWhiteSpace(action))
            return SanitizeResult.Reject("ActionStep.Action is required");

        if (action.Length > MaxActionLength)
            return SanitizeResult.Reject(
                $"ActionStep.Action too long ({action.Length} > {MaxActionLength})");

        // Args and description are optional: null passes both length checks and the
        // control-character check.
        if (args is { Length: > MaxArgsLength })
            return SanitizeResult.Reject(
                $"ActionStep.Args too long ({args.Length} > {MaxArgsLength})");

        if (description is { Length: > MaxDescriptionLength })
            return SanitizeResult.Reject(
                $"ActionStep.Description too long ({description.Length} > {MaxDescriptionLength})");

        // Check for control chars in args (JSON payload) — these can be injected
        // into shell commands or plugin invocations.
        if (args is not null && _controlChars.IsMatch(args))
        {
            SpryLogger.Instance.Warn(Tag,
                $"ActionStep.Args 包含控制字符: action={SanitizeForLog(action)}");
            return SanitizeResult.Reject(
                "ActionStep.Args contains control characters");
        }

        return SanitizeResult.Ok;
    }

    /// <summary>
    /// Validate a session key before use as filesystem path or hashtable key.
    /// Prevents path traversal and filesystem-unsafe characters.
    /// </summary>
    public static SanitizeResult ValidateSessionKey(string? sessionKey)
    {
        if (string.IsNullOrWhiteSpace(sessionKey))
            return SanitizeResult.Reject("sessionKey is required");

        // The pattern below also caps at 256; this check gives a length-specific reason instead of
        // the generic invalid-characters one.
        if (sessionKey.Length > MaxSessionKeyLength)
            return SanitizeResult.Reject(
                $"sessionKey too long ({sessionKey.Length} > {MaxSessionKeyLength})");

        // Anchored whole-string match: slash, backslash and spaces all fail, but dots and colons
        // are allowed, so a key such as ".." still matches.
        if (!_sessionKeyPattern.IsMatch(sessionKey))
        {
            SpryLogger.Instance.Warn(Tag,
                $"sessionKey 格式非法: {SanitizeForLog(sessionKey)}");
            return SanitizeResult.Reject(
                "sessionKey contains invalid characters");
        }

        return SanitizeResult.Ok;
    }

    /// <summary>
    /// Validate an inbound Channel (WeChat) message.
    /// </summary>
    public static SanitizeResult ValidateChannelMessage(string? message)
    {
        // Whitespace-only messages count as empty. No control-character check is applied to
        // channel messages.
        if (string.IsNullOrWhiteSpace(message))
            return SanitizeResult.Reject("message is required");

        if (message.Length > MaxMessageLength)
        {
            SpryLogger.Instance.Warn(Tag,
                $"Channel message 超长被拒绝: len={message.Length}");
            return SanitizeResult.Reject(
                $"message too long ({message.Length} > {MaxMessageLength})");
        }

        return SanitizeResult.Ok;
    }

    /// <summary>
    /// Produce a safe log-friendly version of an arbitrary string.
    /// Replaces control chars with placeholders, truncates long values.
    /// </summary>
    public static string SanitizeForLog(string? input)
    {
        if (input is null) return "(null)";
        // Every matched control character becomes a single question mark, so the length is
        // unchanged before truncation.
        var sanitized = _controlChars.Replace(input, "?");
        // Replace CR/LF/Tab with spaces to keep log lines readable
        sanitized = sanitized.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
        if (sanitized.Length > MaxLogFieldLength)
            sanitized = sanitized[..(MaxLogFieldLength - 1)] + "…";
        return sanitized;
    }

    /// <summary>
    /// Validate raw message bytes before JSON deserialization.
    /// Rejects empty or oversized payloads.
    /// </summary>
    /// <param name="byteLength">Raw message length in bytes.</param>
    /// <param name="maxBytes">Maximum accepted raw message size in bytes.</param>
    public static SanitizeResult ValidateRawMessageBytes(int byteLength, int maxBytes)
    {
        // Zero and negative lengths are both treated as empty; maxBytes itself is accepted.
        if (byteLength <= 0)
            return SanitizeResult.Reject("raw message is empty");

        if (byteLength > maxBytes)
        {
            SpryLogger.Instance.Warn(Tag,
                $"原始消息字节超限: bytes={byteLength} max={maxBytes}");
            return SanitizeResult.Reject(
                $"raw message too large ({byteLength} > {maxBytes} bytes)");
        }

        return SanitizeResult.Ok;
    }
}
