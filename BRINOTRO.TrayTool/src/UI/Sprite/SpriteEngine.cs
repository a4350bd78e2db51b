/*
 * Turns free-text input into a ranked list of command candidates drawn from the CLI registry,
 * lists every registered capability grouped by domain, and runs a chosen candidate through the
 * registry by rebuilding a command line from its CommandId. Triage and BuildCapabilityList each
 * read a fresh capability snapshot from CliCommandRegistry.Instance, and the engine keeps no state
 * of its own. A caller is expected to triage, let the user pick a SpriteCandidate, and then pass
 * it to ExecuteAsync. The other types are display records whose computed properties map confidence
 * and risk to glyphs, labels and colours for binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI.Sprite;

/// <summary>
/// CLI 精灵引擎：将「识意图→出候选→用户确认→通过 CliCommandRegistry 执行」串联。
///
/// 职责（只做编排，所有业务逻辑仍在 Cli 模块）：
/// 1. Triage(input)：将自然语言解析成 SpriteCandidate 列表（带 Confidence 字段，供 UI 气泡区分层级）
/// 2. ExecuteAsync(candidate, dryRun)：对候选执行命令（dryRun=true 只预览）
/// 3. BuildCapabilityList()：返回按 Domain 分组的能力清单（供 Dashboard 展示）
///
/// 分诊策略（按优先级）：
/// 1. Rule：精确 CommandId 匹配 → 注入 confidence=Rule
/// 2. Template：关键字/参数结构启发式（scoring），返回最匹配的至多 MaxCandidates 个候选
/// 3. AI：如果本地无法命中，返回空列表（不自动调用 AI）
/// </summary>
public static class SpriteEngine
{
    // ────────── 分诊（Triage）────────

    /// <summary>
    /// 将用户自然语言输入解析成候选列表。
    /// 当前实现：完全离线本地启发式（关键字 + 子串命中评分）。
    /// </summary>
    public static IReadOnlyList<SpriteCandidate> Triage(string input)
    {
        // Null and whitespace-only input both become an empty string, so any input with no visible
        // characters returns no candidates.
        string text = (input ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return Array.Empty<SpriteCandidate>();
        }

        // Matching runs only on the first MaxInputChars characters, which caps the cost of every
        // Contains check in ScoreOf.
        if (text.Length > MaxInputChars)
        {
            text = text[..MaxInputChars];
        }

        try
        {
            // The snapshot is taken once per call, so the Rule and Template passes see the same
            // capability set.
            IReadOnlyList<ICliCapability> caps = CliCommandRegistry.Instance.AllCapabilities();
            if (caps.Count == 0)
            {
                return Array.Empty<SpriteCandidate>();
            }

            var list = new List<SpriteCandidate>(16);

            // 1) Rule：精确 CommandId 前缀命中
            string head = text.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].ToLowerInvariant();
            // head is the first space-separated word and cannot be missing, because the trimmed
            // text is non-empty. Only an exact, case-insensitive CommandId match counts as a Rule
            // hit; a prefix such as "desk" falls through to scoring.
            ICliCapability? exact = caps.FirstOrDefault(c =>
                string.Equals(c.CommandId, head, StringComparison.OrdinalIgnoreCase));
            if (exact is not null)
            {
                list.Add(Make(exact, SpriteConfidence.Rule, 1000));
            }

            // 2) Template：关键字评分
            foreach (ICliCapability cap in caps)
            {
                // The Rule hit is skipped here so the same command never appears twice in the
                // result.
                if (exact is not null && string.Equals(cap.CommandId, exact.CommandId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                double score = ScoreOf(cap, text);
                if (score <= 0)
                {
                    continue;
                }

                list.Add(Make(cap, SpriteConfidence.Template, score));
            }

            // Rule candidates always sort first, whatever their score. After that, the highest
            // score wins, and CommandId breaks ties so the order is stable. The list is then cut
            // to MaxCandidates.
            return list
                .OrderByDescending(r => r.Confidence == SpriteConfidence.Rule)
                .ThenByDescending(r => r.Score)
                .ThenBy(r => r.CommandId, StringComparer.OrdinalIgnoreCase)
                .Take(MaxCandidates)
                .ToList();
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as an empty list, which callers cannot tell apart
            // from "no match".
            TtLogChannel.Sprite.Exception(ex, "精灵分诊异常", nameof(Triage));
            return Array.Empty<SpriteCandidate>();
        }
    }

    /// <summary>
    /// Scores are additive. For example, if the text is "desktop" and the CommandId is
    /// "desktop.launch", the prefix hit gives 500 and the single token "desktop" found in the id
    /// adds 40, for 540. If the summary also contains "desktop", it adds 150 + 60, for 750. Any
    /// score of zero or less drops the capability.
    /// </summary>
    private static double ScoreOf(ICliCapability c, string text)
    {
        string cid = c.CommandId ?? string.Empty;
        string sum = c.Summary ?? string.Empty;
        double s = 0;

        // A prefix hit and a substring hit on the id exclude each other, so the id adds at most
        // 500 from the whole-text check.
        if (cid.StartsWith(text, StringComparison.OrdinalIgnoreCase))
        {
            s += 500;
        }
        else if (cid.Contains(text, StringComparison.OrdinalIgnoreCase))
        {
            s += 200;
        }

        if (sum.Contains(text, StringComparison.OrdinalIgnoreCase))
        {
            s += 150;
        }

        // The separators include the full-width comma and the enumeration comma, so
        // Chinese-punctuated input also splits into tokens.
        string[] tokens = text.Split(new[] { ' ', '，', ',', '、' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string tok in tokens)
        {
            // One-character tokens are ignored, because they would match almost any summary.
            if (tok.Length < 2)
            {
                continue;
            }

            if (sum.Contains(tok, StringComparison.OrdinalIgnoreCase))
            {
                s += 60;
            }

            if (cid.Contains(tok, StringComparison.OrdinalIgnoreCase))
            {
                s += 40;
            }
        }

        return s;
    }

    /// <summary>
    /// Copies only the fields the UI needs. Score is kept for ordering, and Rule hits pass a fixed
    /// 1000.
    /// </summary>
    private static SpriteCandidate Make(ICliCapability c, SpriteConfidence conf, double score) =>
        new()
        {
            CommandId = c.CommandId,
            Summary = c.Summary,
            Confidence = conf,
            Risk = c.RiskLevel,
            Reversible = c.Reversible,
            Score = score
        };

    // ────────── 能力清单（Capability List）────────

    /// <summary>
    /// 返回按 Domain 分组的能力清单（供 Dashboard 卡片展示）。
    /// Domain = CommandId 的第一段（如 cli.desktop.launch → cli）。
    /// </summary>
    public static IReadOnlyList<SpriteCapabilityItem> BuildCapabilityList()
    {
        // Failures are logged and return an empty list instead of throwing into the dashboard.
        try
        {
            return CliCommandRegistry.Instance.AllCapabilities()
                .Select(c =>
                {
                    string cid = c.CommandId ?? string.Empty;
                    int dot = cid.IndexOf('.');
                    // The domain is the text before the first dot: "cli.desktop.launch" gives
                    // "cli". An id with no dot, or one that starts with a dot, falls into the
                    // "(通用)" group.
                    string domain = dot > 0 ? cid[..dot] : "(通用)";
                    // Every item is marked available here and UnavailableReason is left unset.
                    return new SpriteCapabilityItem
                    {
                        CommandId = cid,
                        Summary = c.Summary ?? string.Empty,
                        Domain = domain,
                        Risk = c.RiskLevel,
                        ParamCount = c.Parameters?.Count ?? 0,
                        IsAvailable = true
                    };
                })
                .OrderBy(x => x.Domain, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.CommandId, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            TtLogChannel.Sprite.Exception(ex, "构建能力清单失败", nameof(BuildCapabilityList));
            return Array.Empty<SpriteCapabilityItem>();
        }
    }

    // ────────── 执行（Execute）────────

    /// <summary>
    /// 执行一个候选命令（dryRun=true 时只返回预览）。
    /// 走 CliCommandRegistry.ExecuteAsync（CliSource.Internal）。
    /// </summary>
    public static async Task<CliResult> ExecuteAsync(
        SpriteCandidate candidate,
        bool dryRun,
        bool userConfirmed = false,
        CancellationToken ct = default)
    {
        // A null candidate returns an InvalidParam result instead of throwing.
        if (candidate is null)
        {
            return CliResult.Fail(CliCode.InvalidParam, "sprite", "候选为空");
        }

        // A dry run produces "id --dryrun". A confirmed real run produces "id --yes". An
        // unconfirmed real run produces the bare id. userConfirmed has no effect when dryRun is
        // true.
        string line = candidate.CommandId + (dryRun ? " --dryrun" : string.Empty)
            + (!dryRun && userConfirmed ? " --yes" : string.Empty);

        using TtMilestoneScope ms = TtMilestone.Begin(TtLogChannelId.Sprite, dryRun ? "精灵干跑" : "精灵执行", candidate.CommandId);
        try
        {
            // ConfigureAwait(true) resumes on the captured synchronization context, so the code
            // after the await runs back on the caller's context.
            CliResult r = await CliCommandRegistry.Instance.ExecuteAsync(line, CliSource.Internal, ct).ConfigureAwait(true);
            // A failed CliResult is recorded as degraded, not failed. Only exceptions mark the
            // milestone as failed.
            if (r.Success)
            {
                ms.Ok($"code={r.Code}");
            }
            else
            {
                ms.Degraded($"code={r.Code} {r.Message}");
            }

            return r;
        }
        catch (Exception ex)
        {
            // The exception is turned into an InternalError result, so callers always receive a
            // CliResult. The milestone scope is disposed by the using block on every path.
            ms.Fail(ex.Message);
            TtLogChannel.Sprite.Exception(ex, $"精灵执行异常：{candidate.CommandId}", nameof(ExecuteAsync));
            return CliResult.Fail(CliCode.InternalError, candidate.CommandId, ex.Message);
        }
    }

    /// <summary>
    /// This caps the total candidate count, including the Rule hit.
    /// </summary>
    private const int MaxCandidates = 8;

    /// <summary>
    /// Longer input is truncated, not rejected.
    /// </summary>
    private const int MaxInputChars = 512;
}

/// <summary>精灵候选命令（分诊结果）。</summary>
public sealed class SpriteCandidate
{
    /// <summary>命令 ID（如 cli.desktop.launch）。</summary>
    public string CommandId { get; init; } = string.Empty;

    /// <summary>能力一句话说明。</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>置信度（驱动气泡外观：规则=电青，模板=云杉蓝，AI=琥珀）。</summary>
    public SpriteConfidence Confidence { get; init; }

    /// <summary>风险等级（UI 气泡标签色）。</summary>
    public CliRiskLevel Risk { get; init; }

    /// <summary>是否可撤销（UI 预览层展示）。</summary>
    public bool Reversible { get; init; }

    /// <summary>启发式得分（只用于排序，不展示给用户）。</summary>
    public double Score { get; init; }

    // ────────── UI 快捷属性 ──────────

    /// <summary>置信度对应的字形标签（用于气泡左侧图标）。</summary>
    public string ConfidenceGlyph => Confidence switch
    {
        SpriteConfidence.Rule     => "⚡",  // 规则命中：电闪
        SpriteConfidence.Template => "◆",  // 模板匹配：菱形
        _ => "◌"                           // AI：空心圆
    };

    /// <summary>置信度对应的中文标签。</summary>
    public string ConfidenceLabel => Confidence switch
    {
        SpriteConfidence.Rule     => "规则命中",
        SpriteConfidence.Template => "模板匹配",
        _ => "AI 推断"
    };

    /// <summary>置信度对应的颜色（供 Binding Style 使用）。</summary>
    public string ConfidenceColor => Confidence switch
    {
        SpriteConfidence.Rule     => "#38E1D8",   // 电青
        SpriteConfidence.Template => "#4A7CC7",   // 云杉蓝
        _ => "#E0A850"                            // 琥珀
    };

    /// <summary>风险等级对应的中文标签（用于 RiskBadge）。</summary>
    public string RiskLabel => Risk switch
    {
        CliRiskLevel.Mid    => "中风险",
        CliRiskLevel.High   => "高风险",
        _                   => "低风险"
    };

    /// <summary>风险等级对应的颜色（用于 RiskBadge）。</summary>
    public string RiskColor => Risk switch
    {
        CliRiskLevel.Mid    => BRINOTRO.TrayTool.UI.Design.TtStatusTokens.ColorOf(BRINOTRO.TrayTool.UI.Design.TtTone.Caution),
        CliRiskLevel.High   => BRINOTRO.TrayTool.UI.Design.TtStatusTokens.ColorOf(BRINOTRO.TrayTool.UI.Design.TtTone.Negative),
        _                   => BRINOTRO.TrayTool.UI.Design.TtStatusTokens.ColorOf(BRINOTRO.TrayTool.UI.Design.TtTone.Neutral)
    };

    /// <summary>预扫描摘要（风险 + 可撤销）。供预览层展示。</summary>
    public string PreflightSummary => $"{RiskLabel} · {(Reversible ? "可撤销" : "不可撤销")}";

    /// <summary>是否需要确认（Mid/High 都需要，仅 Low 可免确认）。</summary>
    public bool RequiresConfirm => Risk != CliRiskLevel.Low;

    /// <summary>是否需要完整预览（High 强制）。</summary>
    public bool RequiresFullReview => Risk == CliRiskLevel.High;
}

/// <summary>精灵执行历史</summary>
public sealed class SpriteHistoryItem
{
    /// <summary>
    /// Defaults to local time at the moment the item is created, unless the creator sets it.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string Input { get; init; } = string.Empty;
    public string CommandId { get; init; } = string.Empty;
    public bool Success { get; init; }
    public int Code { get; init; }
    public string Message { get; init; } = string.Empty;
    public SpriteConfidence Confidence { get; init; }

    /// <summary>
    /// Shows a 24-hour time of day with no date, so items from different days can show the same
    /// time.
    /// </summary>
    public string TimeDisplay => Timestamp.ToString("HH:mm:ss");
    public string ResultGlyph => Success ? "✦" : "⚠";
    public string ResultColor => Success
        ? BRINOTRO.TrayTool.UI.Design.TtStatusTokens.ColorOf(BRINOTRO.TrayTool.UI.Design.TtTone.Positive)
        : BRINOTRO.TrayTool.UI.Design.TtStatusTokens.ColorOf(BRINOTRO.TrayTool.UI.Design.TtTone.Negative);
    /// <summary>
    /// Uses the same glyph mapping as SpriteCandidate.ConfidenceGlyph; keep the two in step when
    /// adding a confidence level.
    /// </summary>
    public string ConfidenceGlyph => Confidence switch
    {
        SpriteConfidence.Rule     => "⚡",
        SpriteConfidence.Template => "◆",
        _ => "◌"
    };
    /// <summary>
    /// Uses the same colours as SpriteCandidate.ConfidenceColor, with any value other than Rule or
    /// Template falling back to amber.
    /// </summary>
    public string ConfidenceColor => Confidence switch
    {
        SpriteConfidence.Rule     => "#38E1D8",
        SpriteConfidence.Template => "#4A7CC7",
        _ => "#E0A850"
    };
}

/// <summary>精灵能力清单条目（供 Dashboard 网格展示）</summary>
public sealed class SpriteCapabilityItem
{
    public string CommandId { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    /// <summary>能力域（CommandId 第一段，如 cli）。</summary>
    public string Domain { get; init; } = string.Empty;
    /// <summary>是否可用。</summary>
    public bool IsAvailable { get; init; } = true;
    /// <summary>风险等级（UI 小标签，绿/黄/红染色）。</summary>
    public CliRiskLevel Risk { get; init; }
    /// <summary>参数数量（UI 显示：「N 个参数」）。</summary>
    public int ParamCount { get; init; }
    /// <summary>不可用原因（可为 null）。</summary>
    public string? UnavailableReason { get; init; }

    /// <summary>
    /// These single-character labels are a compact form of SpriteCandidate.RiskLabel. Any level
    /// other than Mid or High shows as low.
    /// </summary>
    public string RiskLabel => Risk switch
    {
        CliRiskLevel.Mid  => "中",
        CliRiskLevel.High => "高",
        _                 => "低"
    };

    /// <summary>
    /// Uses the same tone mapping as SpriteCandidate.RiskColor: Mid is caution, High is negative,
    /// and anything else is neutral.
    /// </summary>
    public string RiskColor => Risk switch
    {
        CliRiskLevel.Mid  => BRINOTRO.TrayTool.UI.Design.TtStatusTokens.ColorOf(BRINOTRO.TrayTool.UI.Design.TtTone.Caution),
        CliRiskLevel.High => BRINOTRO.TrayTool.UI.Design.TtStatusTokens.ColorOf(BRINOTRO.TrayTool.UI.Design.TtTone.Negative),
        _                 => BRINOTRO.TrayTool.UI.Design.TtStatusTokens.ColorOf(BRINOTRO.TrayTool.UI.Design.TtTone.Neutral)
    };

    /// <summary>
    /// A count of zero shows "无参数"; any other value is shown as "N 个参数".
    /// </summary>
    public string ParamSummary => ParamCount != 0 ? $"{ParamCount} 个参数" : "无参数";
}
