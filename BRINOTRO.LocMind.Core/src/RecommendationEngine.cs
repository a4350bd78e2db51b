/*
 * Ranks every catalog entry for a given hardware profile, goal and context length, and returns the
 * best few. Each entry gets a fit assessment from ModelMetrics, which is blended with speed, goal,
 * quality, language and size sub-scores into one weighted score. Entries that can run sort ahead
 * of those that cannot, whatever their score. The installed flag comes from matching installed
 * file names against the entry's display name or id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRINOTRO.LocMind.Core;

public sealed record CatalogRecommendation(
    CatalogEntry Entry,
    FitAssessment Fit,
    double Score,
    IReadOnlyList<string> Reasons,
    bool Installed);

public static class RecommendationEngine
{
    public static IReadOnlyList<CatalogRecommendation> Recommend(
        HardwareProfile hw,
        RecommendationGoal goal,
        bool gpuRuntime,
        int context,
        IEnumerable<string>? installedPaths = null,
        int top = 3)
    {
        // Only file names are kept, compared case-insensitively; empty names are dropped and a
        // null argument gives an empty set.
        var installed = new HashSet<string>(
            (installedPaths ?? Enumerable.Empty<string>()).Select(p => System.IO.Path.GetFileName(p) ?? "")
                .Where(p => p.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        var rows = new List<CatalogRecommendation>();

        foreach (var entry in ModelCatalog.All)
        {
            var quant = ModelMetrics.DetectQuant(entry.PreferredQuant);
            // The requested context is capped at the entry's own maximum before fit is assessed.
            var fit = ModelMetrics.AssessFit(hw, (long)entry.ApproxSizeBytes, entry.ParamsB, quant,
                Math.Min(context, entry.ContextLength), gpuRuntime: gpuRuntime);

            // Log scale in base 8 from 5: a SpeedHigh of 5 maps to 0, 40 maps to 1 and 10 gives
            // about 0.33; values above 40 clamp to 1.
            double speed = fit.SpeedHigh <= 0
                ? 0
                : Clamp01(Math.Log(Math.Max(fit.SpeedHigh, 1) / 5) / Math.Log(8));

            double goalFit = ScoreRole(entry, goal);
            // For example, a 4B model outside the Qwen repos gets 0.35 + 0.25 = 0.6; the Qwen
            // bonus adds 0.08, and the result is clamped at 1.
            double quality = Clamp01(0.35 + entry.ParamsB / 16.0
                + (entry.Repo.Contains("Qwen", StringComparison.OrdinalIgnoreCase) ? 0.08 : 0));
            double langFit = entry.Languages.Contains("zh", StringComparison.OrdinalIgnoreCase) ? 1.0 : 0.45;

            // Size bands: up to 3.5e9 bytes scores 1.0, up to 6e9 scores 0.8, and anything larger
            // scores 0.55.
            double sizeFit = entry.ApproxSizeBytes <= 3.5e9 ? 1.0
                : entry.ApproxSizeBytes <= 6e9 ? 0.8 : 0.55;

            // 许可证略微降权（仅提示）
            if (entry.License is not "Apache-2.0" and not "MIT")
                sizeFit *= 0.9;

            // The weights sum to 1.0, and fit.Score carries the largest share.
            double overall = 0.40 * fit.Score + 0.18 * speed + 0.18 * goalFit
                           + 0.10 * quality + 0.08 * langFit + 0.06 * sizeFit;

            var reasons = new List<string>(fit.Reasons);
            reasons.Add(GoalReason(entry, goal, langFit));
            if (entry.License is not "Apache-2.0" and not "MIT")
                reasons.Add($"许可证：{entry.License}，下载前需确认");

            // Substring match, so an installed file name containing either the display name
            // without spaces or the id counts as installed.
            bool inst = installed.Any(p => p.Contains(entry.DisplayName.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)
                                        || p.Contains(entry.Id, StringComparison.OrdinalIgnoreCase));

            // Fit reasons come first and the list is cut to four, so the goal or license reason
            // can be dropped when fit already supplies four.
            rows.Add(new CatalogRecommendation(entry, fit, overall, reasons.Take(4).ToList(), inst));
        }

        // Entries rated Tight or better come first, then higher score, then smaller download size
        // as the tie-break.
        var ordered = rows
            .OrderByDescending(r => r.Fit.Level >= FitLevel.Tight) // 能跑的优先
            .ThenByDescending(r => r.Score)
            .ThenBy(r => r.Entry.ApproxSizeBytes)
            .ToList();

        // At least one entry is returned even when top is zero or negative.
        var picked = ordered.Take(Math.Max(1, top)).ToList();
        if (picked.Count == 0)
        {
            var fallback = ModelCatalog.All.OrderBy(e => e.ApproxSizeBytes).First();
            var q = ModelMetrics.DetectQuant(fallback.PreferredQuant);
            var f = ModelMetrics.AssessFit(hw, (long)fallback.ApproxSizeBytes, fallback.ParamsB, q, context);
            picked.Add(new CatalogRecommendation(fallback, f, 0, f.Reasons.Append("设备受限，建议优先考虑云端对话").ToList(), false));
        }

        return picked;
    }

    private static string GoalReason(CatalogEntry entry, RecommendationGoal goal, double languageScore)
    {
        // The 0.9 threshold separates the 1.0 score for catalogs listing "zh" from the 0.45 score
        // for the rest.
        string lang = languageScore >= 0.9 ? "中文表达稳定" : "中文能力一般";
        return goal switch
        {
            RecommendationGoal.Companion => $"{lang}，适合玩偶日常闲聊与情绪陪伴",
            RecommendationGoal.Light => $"体量 {entry.SizeText}，低配设备也能快速启动",
            RecommendationGoal.Quality => $"参数量 {entry.ParamsB:0.#}B，换来更完整的表达与推理",
            RecommendationGoal.Reasoning => $"带推理能力，适合问题拆解与工具型对话",
            _ => $"{lang}，在体积与质量之间取得平衡",
        };
    }

    /// <summary>
    /// The Light goal ignores roles and uses parameter bands, so a 3B model gets 0.75. The Quality
    /// goal reaches 1 at 4.4B parameters or more.
    /// </summary>
    private static double ScoreRole(CatalogEntry entry, RecommendationGoal goal)
    {
        bool Has(ModelRole r) => entry.Roles.Contains(r);
        return goal switch
        {
            RecommendationGoal.Companion => Has(ModelRole.Companion) ? 1.0
                : Has(ModelRole.Light) ? 0.72 : Has(ModelRole.Assistant) ? 0.6 : 0.3,
            RecommendationGoal.Light => entry.ParamsB switch { <= 1 => 1.0, <= 2 => 0.95, <= 3.5 => 0.75, <= 5 => 0.45, _ => 0.2 },
            RecommendationGoal.Quality => Clamp01(0.45 + entry.ParamsB / 8.0),
            RecommendationGoal.Reasoning => Has(ModelRole.Reasoning) ? 1.0
                : Has(ModelRole.Assistant) ? 0.7 : 0.35,
            _ => Has(ModelRole.Assistant) || Has(ModelRole.Companion) ? 0.9 : 0.6,
        };
    }

    private static double Clamp01(double v) => Math.Clamp(v, 0, 1);
}
