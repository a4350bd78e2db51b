/*
 * Rewrites words in an input phrase to canonical words from a synonym table. Build lowercases the
 * built-in seed pairs and the enabled custom groups into one list of (key, canonical) pairs, keeps
 * the first entry for each key, and sorts the list by key length, longest first. Expand scans the
 * lowercased text from left to right; at each position it replaces the longest key that starts
 * there, and it copies unmatched characters one at a time.
 */
using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// VC 同义词扩展器 — 把用户输入中的各种同义表达统一为图谱标准词。
///
/// 设计原则：
/// - 内置种子 + 用户自定义条目合并，用户条目同标准词时合并而非替换
/// - 按 longest-key 优先匹配，避免 "开心" 和 "高兴" 冲突
/// - 空输入 / 空字典时原样返回
/// </summary>
public sealed class VcSynonymExpander
{
    /// <summary>内置静态实例（空字典）。</summary>
    public static readonly VcSynonymExpander Empty = new(Array.Empty<(string, string)>());

    /// <summary>存储 (原文变体, 标准词) 列表，按 key 长度降序排列。</summary>
    private readonly IReadOnlyList<(string Key, string Canonical)> _table;

    /// <summary>
    /// Private, so the table either comes sorted from Build or is empty, as in Empty.
    /// </summary>
    private VcSynonymExpander(IReadOnlyList<(string Key, string Canonical)> table) => _table = table;

    /// <summary>
    /// 从内置种子 + 用户配置构建扩展器。
    /// 冲突处理：同一 key 被多个同义组包含时，以先添加（内置优先）的为准。
    /// </summary>
    public static VcSynonymExpander Build(VcRouterConfig config)
    {
        // Built-ins are added first, so they win over custom entries with the same key in
        // DistinctBy below. Custom synonyms for an existing canonical word add keys instead of
        // replacing the built-in ones.
        var entries = new List<(string key, string canonical)>();

        // 内置种子
        foreach (var seed in BuiltinSynonyms.All)
        {
            foreach (var syn in seed.Synonyms)
            {
                if (!string.IsNullOrWhiteSpace(syn))
                    entries.Add((syn.ToLowerInvariant(), seed.Canonical.ToLowerInvariant()));
            }
        }

        // 用户自定义
        if (config.CustomSynonymGroups?.Count > 0)
        {
            foreach (var group in config.CustomSynonymGroups)
            {
                // A group is skipped when it is disabled, its canonical word is blank, or it has
                // no synonym list.
                if (!group.Enabled || string.IsNullOrWhiteSpace(group.Canonical) || group.Synonyms == null)
                    continue;
                foreach (var syn in group.Synonyms)
                {
                    if (!string.IsNullOrWhiteSpace(syn))
                        entries.Add((syn.ToLowerInvariant(), group.Canonical.ToLowerInvariant()));
                }
            }
        }

        // 去重（同 key 只保留第一个），再按 key 长度降序（优先匹配更长的短语）
        var deduped = entries
            .DistinctBy(e => e.key)
            .OrderByDescending(e => e.key.Length)
            .ToList();

        // OrderByDescending is stable, so keys of equal length keep their insertion order,
        // built-ins before custom ones.
        return new VcSynonymExpander(deduped);
    }

    /// <summary>
    /// 扩展输入文本：把其中的同义词替换为标准词。
    /// 未匹配的段落原样保留。不区分大小写。
    /// </summary>
    public string Expand(string text)
    {
        // Null or blank input, or an empty table, returns the input unchanged.
        if (string.IsNullOrWhiteSpace(text) || _table.Count == 0)
            return text;

        // 从左到右做最长匹配替换
        var lower = text.ToLowerInvariant();
        var sb = new System.Text.StringBuilder(lower.Length);
        int i = 0;

        // Example with keys "不开心"→"难过" and "开心"→"高兴": in "我不开心", position 0 matches nothing and
        // copies "我". At position 1 the three-character key is tried first and appends "难过",
        // giving "我难过".
        while (i < lower.Length)
        {
            bool replaced = false;
            // 贪心匹配 _table（已按 key 降序排列 = 优先最长匹配）
            foreach (var (key, canonical) in _table)
            {
                if (i + key.Length > lower.Length)
                    continue;
                if (lower.AsSpan(i, key.Length).SequenceEqual(key.AsSpan()))
                {
                    sb.Append(canonical);
                    // Moving past the key means the inserted canonical word is never scanned
                    // again, so a canonical that is itself a key is not expanded a second time.
                    i += key.Length;
                    replaced = true;
                    break;
                }
            }
            if (!replaced)
            {
                // Unmatched characters are copied from the lowered text, so once any replacement
                // happens the whole result is lowercase.
                sb.Append(lower[i]);
                i++;
            }
        }

        var result = sb.ToString();
        // 只在有实际替换时返回替换结果，否则返回原文
        return result != lower ? result : text;
    }

    /// <summary>当前字典条目数（诊断用）。</summary>
    public int EntryCount => _table.Count;
}

/// <summary>同义词组条目。</summary>
internal sealed class SynonymEntry
{
    public string Canonical { get; init; } = string.Empty;
    public string[] Synonyms { get; init; } = Array.Empty<string>();
}
