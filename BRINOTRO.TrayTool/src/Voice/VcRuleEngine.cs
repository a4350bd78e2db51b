/*
 * Matches a phrase against an ordered keyword rule table and returns the first hit as a
 * VcRuleMatch. Build merges BuiltinRules.All with the custom rules from VcRouterConfig, drops
 * disabled ones and sorts by Priority, highest first. The sort is stable, so at equal priority the
 * rule added earlier stays ahead: built-ins first, then custom rules in config order. Classify
 * walks that order rule by rule and keyword by keyword, so both the rule order and the keyword
 * order inside a rule decide the result. The list is fixed after Build, so a config change means
 * building a new engine; GetSummaries exposes the same order read-only.
 */
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>规则匹配结果。</summary>
public sealed class VcRuleMatch
{
    /// <summary>
    /// A shared result for empty input and for no match. Category None is what tells callers
    /// nothing matched; its strings are empty and Priority is 0.
    /// </summary>
    public static readonly VcRuleMatch None = new() { Category = VcMatchCategory.None };

    public VcMatchCategory Category { get; init; }
    public string RuleId { get; init; } = string.Empty;
    public string CmdType { get; init; } = string.Empty;
    public string CmdName { get; init; } = string.Empty;
    public string? Param { get; init; }
    /// <summary>
    /// Holds the keyword as written in the rule, not lowercased, so callers see the original
    /// spelling of what matched.
    /// </summary>
    public string Keyword { get; init; } = string.Empty;
    public int Priority { get; init; }
}

/// <summary>单条 VC 规则（内置或用户自定义）。</summary>
internal sealed class VcRule
{
    public string Id { get; init; } = string.Empty;
    public VcMatchCategory Category { get; init; }
    public string CmdType { get; init; } = string.Empty;
    public string CmdName { get; init; } = string.Empty;
    public string? Param { get; init; }
    public string[] Keywords { get; init; } = Array.Empty<string>();
    public VcMatchMode MatchMode { get; init; }
    /// <summary>
    /// These defaults apply only to a rule built without the values; BuiltinRules and Build both
    /// set Priority and Enabled explicitly.
    /// </summary>
    public int Priority { get; init; } = 100;
    public bool Enabled { get; init; } = true;
    public bool IsBuiltin { get; init; } = true;
}

/// <summary>VC 规则引擎 — 内置 + 自定义规则统一排序匹配。</summary>
public sealed class VcRuleEngine
{
    /// <summary>
    /// Already filtered to enabled rules and sorted. Classify relies on this order and never
    /// re-sorts.
    /// </summary>
    private readonly IReadOnlyList<VcRule> _sortedRules;

    /// <summary>
    /// Private, so instances come only from Build, which guarantees the sort.
    /// </summary>
    private VcRuleEngine(IReadOnlyList<VcRule> rules) => _sortedRules = rules;
    public int RuleCount => _sortedRules.Count;

    /// <summary>
    /// 从内置规则 + 用户 config 合并构建规则引擎。
    /// 规则按 Priority 降序排序；同 Priority 内内置优先于用户。
    /// </summary>
    public static VcRuleEngine Build(VcRouterConfig config)
    {
        var allRules = new List<VcRule>();
        allRules.AddRange(BuiltinRules.All);

        // 追加用户自定义规则
        if (config.CustomRules?.Count > 0)
        {
            foreach (var cr in config.CustomRules)
            {
                // A custom rule is skipped when it is disabled, its Id is blank, or it has no
                // keywords. A custom Id equal to a built-in Id is not merged; both rules stay in
                // the table.
                if (!cr.Enabled || string.IsNullOrWhiteSpace(cr.Id) || cr.Keywords == null || cr.Keywords.Length == 0)
                    continue;

                // Category and MatchMode strings are parsed leniently, so an unknown value falls
                // back to L1 and Contains instead of failing the build. Priority is taken as
                // given: a custom rule at 201 runs before every built-in, and one at 100 runs
                // after all of them.
                allRules.Add(new VcRule
                {
                    Id          = cr.Id,
                    Category    = ParseCategory(cr.Category),
                    CmdType     = cr.CmdType ?? string.Empty,
                    CmdName     = cr.CmdName ?? string.Empty,
                    Param       = cr.Param,
                    Keywords    = cr.Keywords,
                    MatchMode   = ParseMatchMode(cr.MatchMode),
                    Priority    = cr.Priority,
                    Enabled     = true,
                    IsBuiltin   = false,
                });
            }
        }

        // 按 Priority 降序排（高优先级先匹配），同优先级内置优先于用户
        var sorted = allRules.Where(r => r.Enabled).OrderByDescending(r => r.Priority).ToList();
        return new VcRuleEngine(sorted);
    }

    /// <summary>对一段文本做分类判定。命中第一条规则即返回；全部不命中返回 None。</summary>
    public VcRuleMatch Classify(string text)
    {
        // Null, empty or whitespace input returns None without scanning any rule.
        if (string.IsNullOrWhiteSpace(text))
            return VcRuleMatch.None;

        // The text is trimmed and lowercased once, and each keyword is lowercased before
        // comparison, so Latin letters match regardless of case and Chinese characters are
        // unaffected. For example, "  不高兴 " becomes "不高兴", which the angry rule matches before
        // happy's "高兴" is tried.
        var lower = text.Trim().ToLowerInvariant();

        foreach (var rule in _sortedRules)
        {
            foreach (var keyword in rule.Keywords)
            {
                // Blank keywords are skipped; under Contains an empty keyword would otherwise
                // match every input.
                if (string.IsNullOrWhiteSpace(keyword))
                    continue;

                var kw = keyword.ToLowerInvariant();
                // Comparisons are ordinal on the lowered strings, and Contains also handles any
                // MatchMode value not listed.
                bool matched = rule.MatchMode switch
                {
                    VcMatchMode.Exact     => lower == kw,
                    VcMatchMode.StartsWith=> lower.StartsWith(kw, StringComparison.Ordinal),
                    VcMatchMode.EndsWith  => lower.EndsWith(kw, StringComparison.Ordinal),
                    VcMatchMode.Regex     => RegexMatches(lower, keyword, kw),
                    _                     => lower.Contains(kw, StringComparison.Ordinal),
                };

                // The first hit wins. No later rule is checked, even one at the same priority with
                // a longer keyword.
                if (matched)
                {
                    return new VcRuleMatch
                    {
                        Category = rule.Category,
                        RuleId   = rule.Id,
                        CmdType  = rule.CmdType,
                        CmdName  = rule.CmdName,
                        Param    = rule.Param,
                        Keyword  = keyword,
                        Priority = rule.Priority,
                    };
                }
            }
        }

        return VcRuleMatch.None;
    }

    /// <summary>正则匹配；无效的正则按普通文本包含匹配。</summary>
    private static bool RegexMatches(string text, string pattern, string literal)
    {
        // The pattern is the keyword as written, and IgnoreCase takes the place of lowering. An
        // invalid pattern throws ArgumentException and falls back to an ordinal Contains on the
        // lowered keyword, so "(开心" still matches text containing "(开心".
        try { return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant); }
        catch (ArgumentException) { return text.Contains(literal, StringComparison.Ordinal); }
    }

    /// <summary>把当前规则表导出为只读摘要快照。</summary>
    public IReadOnlyList<VcRuleSummary> GetSummaries()
    {
        // The summaries keep the sorted order, so the first entry is the first rule Classify
        // tries; each rule's keywords are joined into one string with " / ".
        return _sortedRules.Select(r => new VcRuleSummary
        {
            Id          = r.Id,
            Category    = r.Category.ToString(),
            CmdType     = r.CmdType,
            CmdName     = r.CmdName,
            Keywords    = string.Join(" / ", r.Keywords),
            Priority    = r.Priority,
            IsBuiltin   = r.IsBuiltin,
        }).ToList();
    }

    /// <summary>字符串 → VcMatchCategory。容忍大小写和常见简写。</summary>
    private static VcMatchCategory ParseCategory(string? s) => s?.ToLowerInvariant() switch
    {
        "l1" or "l1command" => VcMatchCategory.L1,
        "l2" or "l2force"   => VcMatchCategory.L2Force,
        "l3" or "l3tui"     => VcMatchCategory.L3Tui,
        _                   => VcMatchCategory.L1,
    };

    /// <summary>字符串 → VcMatchMode。容忍大小写和常见简写。</summary>
    private static VcMatchMode ParseMatchMode(string? s) => s?.ToLowerInvariant() switch
    {
        "exact"       => VcMatchMode.Exact,
        "startswith"  => VcMatchMode.StartsWith,
        "endswith"    => VcMatchMode.EndsWith,
        "regex"       => VcMatchMode.Regex,
        _             => VcMatchMode.Contains,
    };
}

/// <summary>
/// VC 规则表摘要 — 只读给 SettingsView 显示用。
/// </summary>
public sealed class VcRuleSummary
{
    public string Id { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string CmdType { get; init; } = string.Empty;
    public string CmdName { get; init; } = string.Empty;
    /// <summary>
    /// Holds one display string, not an array.
    /// </summary>
    public string Keywords { get; init; } = string.Empty;
    public int Priority { get; init; }
    public bool IsBuiltin { get; init; }
}
