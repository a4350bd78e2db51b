/*
 * Carries the result of one routing attempt: whether a command ran, which matcher hit, the command
 * line that was executed, and its CliResult.
 */
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Core;

/// <summary>
/// Wt 语音路由结果类型 — 区分"已执行"/"未匹配"两种状态。
/// </summary>
public sealed class WtRouteOutcome
{
    public WtRouteKind Kind { get; init; }
    public string MatchedBy { get; init; } = string.Empty;
    public string ResolvedCmd { get; init; } = string.Empty;
    public CliResult? Result { get; init; }

    public string ConfidenceGlyph { get; init; } = string.Empty;

    /// <summary>
    /// The glyph is "◆" for a trigger match and "⚡" for a direct or exact alias match. None, below,
    /// leaves the other fields empty and Result null.
    /// </summary>
    public static WtRouteOutcome Hit(string matchedBy, string cmd, CliResult r)
        => new()
        {
            Kind = WtRouteKind.Executed,
            MatchedBy = matchedBy,
            ResolvedCmd = cmd,
            Result = r,
            ConfidenceGlyph = matchedBy == "trigger" ? "◆" : "⚡",
        };

    public static WtRouteOutcome None() => new() { Kind = WtRouteKind.NoMatch };
}
