/*
 * Ranks canvas nodes against a typed query and keeps a short list of recent queries on disk.
 * Search tokenizes the query, asks ScoreNode for a score per node, drops zero scores, sorts and
 * truncates. ScoreNode requires every term to hit the name, channel type, account ID, type label
 * or a channel alias, and also builds the bracketed highlight and the subtitle. The history list
 * is shared static state: EnsureHistoryLoaded reads it from a JSON file once, and each change
 * starts a save to that file without waiting for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 画布节点模糊搜索引擎 + 搜索历史持久化
/// 支持：名称匹配 / 类型标签 / 渠道类型 / 账户ID / 会话Key
/// 持久化：搜索历史 → AppData/BRINOTRO/Canvas/search_history.json
/// </summary>
public static class CanvasSearchEngine
{
    private const int DefaultMaxResults = 12;
    /// <summary>
    /// AddToHistory trims the list to this many entries after inserting at the front, so the oldest
    /// queries fall off the end.
    /// </summary>
    private const int MaxHistoryEntries = 20;
    private const string Tag = "[CanvasSearchEngine]";

    // 搜索历史持久化
    private static readonly string HistoryFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BRINOTRO", "Canvas", "search_history.json");

    /// <summary>
    /// Newest query first; replaced by the deserialized list on the first successful load.
    /// </summary>
    private static List<string> _history = new();
    private static bool _historyLoaded;

    /// <summary>获取搜索历史（最多20条，按时间倒序）</summary>
    public static IReadOnlyList<string> GetHistory()
    {
        EnsureHistoryLoaded();
        // AsReadOnly wraps the live list, so later AddToHistory calls show through a view returned
        // earlier.
        return _history.AsReadOnly();
    }

    /// <summary>记录一次搜索历史</summary>
    public static void AddToHistory(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return;
        EnsureHistoryLoaded();
        // Removing the exact string first moves a repeated query to the front instead of storing
        // it twice; string equality is ordinal, so "Foo" and "foo" are kept as separate entries.
        _history.Remove(query);
        _history.Insert(0, query);
        if (_history.Count > MaxHistoryEntries)
            _history.RemoveRange(MaxHistoryEntries, _history.Count - MaxHistoryEntries);
        // The save task is discarded: the caller does not wait for the write, and SaveHistoryAsync
        // catches and logs its own failures.
        _ = SaveHistoryAsync();
    }

    /// <summary>清除搜索历史</summary>
    public static void ClearHistory()
    {
        _history.Clear();
        _ = SaveHistoryAsync();
    }

    private static void EnsureHistoryLoaded()
    {
        if (_historyLoaded) return;
        // The flag is set before reading, so a missing or unreadable file is tried only once per
        // process and the in-memory list is used from then on.
        _historyLoaded = true;
        try
        {
            if (File.Exists(HistoryFilePath))
            {
                var json = File.ReadAllText(HistoryFilePath);
                var items = JsonSerializer.Deserialize<List<string>>(json);
                // A JSON literal null deserializes to null; the current list is kept in that case.
                if (items != null)
                    _history = items;
            }
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag, $"搜索历史加载失败: {ex.Message}");
        }
    }

    private static async Task SaveHistoryAsync()
    {
        try
        {
            // Creates the folder on first save; CreateDirectory does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryFilePath)!);
            var json = JsonSerializer.Serialize(_history);
            await File.WriteAllTextAsync(HistoryFilePath, json).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag, $"搜索历史保存失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 搜索匹配节点，返回按相关性排序的结果列表
    /// </summary>
    /// <param name="query">搜索关键词（支持模糊匹配）</param>
    /// <param name="nodes">所有候选节点</param>
    /// <param name="maxResults">最大返回数量</param>
    /// <returns>搜索结果列表</returns>
    public static List<CanvasSearchResult> Search(string query, IEnumerable<CanvasNodeVm> nodes, int maxResults = DefaultMaxResults)
    {
        // Empty or whitespace queries and a null node sequence give an empty list rather than an
        // error.
        if (string.IsNullOrWhiteSpace(query) || nodes == null)
            return new List<CanvasSearchResult>();

        // 将查询拆分为多个关键词（支持空格分隔多词搜索）
        var terms = Tokenize(query);
        if (terms.Length == 0)
            return new List<CanvasSearchResult>();

        var results = new List<CanvasSearchResult>();

        foreach (var node in nodes)
        {
            // ScoreNode returns 0 as soon as any term misses, so only nodes matching every term
            // are collected.
            var (score, highlight, subText) = ScoreNode(node, terms);
            if (score > 0)
            {
                results.Add(new CanvasSearchResult
                {
                    Node = node,
                    Score = score,
                    HighlightText = highlight,
                    SubText = subText,
                    TypeIcon = GetTypeIcon(node)
                });
            }
        }

        // 按分数降序排序，分数相同按名称字母序
        results.Sort((a, b) =>
        {
            var cmp = b.Score.CompareTo(a.Score);
            if (cmp != 0) return cmp;
            // Equal scores fall back to case-insensitive display-name order, so the list is stable
            // from one search to the next.
            return string.Compare(a.Node.DisplayName, b.Node.DisplayName, StringComparison.OrdinalIgnoreCase);
        });

        // 截断到最大结果数
        if (results.Count > maxResults)
            results.RemoveRange(maxResults, results.Count - maxResults);

        return results;
    }

    /// <summary>
    /// 单节点匹配评分（0=不匹配，越大越相关）
    /// </summary>
    private static (int score, string highlight, string subText) ScoreNode(CanvasNodeVm node, string[] terms)
    {
        // 各字段小写化
        var name = node.DisplayName.ToLowerInvariant();
        // Fields are lower-cased like the terms, so the ordinal comparisons below behave
        // case-insensitively.
        var channel = node.ChannelType.ToLowerInvariant();
        var account = node.AccountId.ToLowerInvariant();
        var typeLabel = GetNodeTypeLabel(node).ToLowerInvariant();

        int score = 0;
        foreach (var term in terms)
        {
            // termScore keeps the single best field hit for this term: 100 for a name prefix, 60
            // for a name substring, 30 for channel, account, type label or alias; hits within one
            // term do not add up.
            int termScore = 0;

            // 名称匹配（最高优先级）
            if (name.StartsWith(term, StringComparison.Ordinal)) termScore = Math.Max(termScore, 100);
            else if (name.Contains(term, StringComparison.Ordinal)) termScore = Math.Max(termScore, 60);

            // 渠道类型匹配
            if (channel.Contains(term, StringComparison.Ordinal)) termScore = Math.Max(termScore, 30);

            // 账户 ID 匹配
            if (account.Contains(term, StringComparison.Ordinal)) termScore = Math.Max(termScore, 30);

            // 节点类型标签匹配
            if (typeLabel.Contains(term, StringComparison.Ordinal)) termScore = Math.Max(termScore, 30);

            // 频道缩写匹配（wechat→微信/wx，telegram→tg/电报 等）
            if (termScore < 30 && MatchesChannelAlias(channel, term))
                termScore = Math.Max(termScore, 30);

            // 任一关键词未命中则整体不匹配
            if (termScore == 0)
                return (0, string.Empty, string.Empty);

            // Per-term scores are summed and later divided with integer division: "tel bot" on a
            // node named "Bot-Tel" with channel "telegram" gives 60 + 100 = 160, then 160 / 2 =
            // 80.
            score += termScore;
        }

        // 多词搜索时取平均分（避免短词拉低长词）
        if (terms.Length > 1)
            score /= terms.Length;

        // 高亮文本：替换匹配部分为 [xxx]
        var highlight = BuildHighlight(node.DisplayName, terms);

        // 副标题：类型 + 渠道
        var subText = BuildSubText(node);

        return (score, highlight, subText);
    }

    /// <summary>
    /// Brackets only the first term that appears in the name, at its first occurrence; if no term
    /// is in the name (a channel-only hit, say) the name comes back unchanged. Positions found in
    /// the lower-cased copy cut the original, so its casing is kept.
    /// </summary>
    private static string BuildHighlight(string displayName, string[] terms)
    {
        if (string.IsNullOrEmpty(displayName)) return displayName;
        var lower = displayName.ToLowerInvariant();
        foreach (var term in terms)
        {
            var index = lower.IndexOf(term, StringComparison.Ordinal);
            if (index >= 0)
            {
                var before = displayName.Substring(0, index);
                var matched = displayName.Substring(index, term.Length);
                var after = displayName[(index + term.Length)..];
                return $"{before}[{matched}]{after}";
            }
        }
        return displayName;
    }

    private static string BuildSubText(CanvasNodeVm node)
    {
        var type = GetNodeTypeLabel(node);
        // Capability nodes carry the fixed channel "capability", so their subtitle is the type
        // label alone; other nodes read like "会话 · telegram".
        if (!string.IsNullOrEmpty(node.ChannelType) && node.ChannelType != "capability")
            return $"{type} · {node.ChannelType}";
        return type;
    }

    /// <summary>频道类型别名映射（支持中英文缩写）</summary>
    private static readonly Dictionary<string, string[]> ChannelAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["wechat"]      = new[] { "微信", "wx", "wechat" },
        ["telegram"]    = new[] { "tg", "telegram", "电报" },
        ["discord"]     = new[] { "dc", "discord" },
        ["slack"]       = new[] { "slack" },
        ["email"]       = new[] { "邮件", "email", "mail" },
        ["whatsapp"]    = new[] { "wa", "whatsapp" },
        ["line"]        = new[] { "line" },
        ["twitter"]     = new[] { "推特", "twitter", "x" },
    };

    /// <summary>检查搜索词是否匹配频道类型（含别名）</summary>
    private static bool MatchesChannelAlias(string channelLower, string term)
    {
        // The node's channel decides which alias lists apply: only lists whose canonical key
        // appears in the channel string are checked.
        foreach (var (canonical, aliases) in ChannelAliases)
        {
            if (!channelLower.Contains(canonical, StringComparison.OrdinalIgnoreCase)) continue;
            foreach (var alias in aliases)
            {
                // Matching runs both ways, so a partial term "tel" hits "telegram" and a longer
                // term "tgbot" hits "tg"; the one-letter alias "x" therefore matches any term
                // containing x on a twitter channel.
                if (alias.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                    term.Contains(alias, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Splits on ASCII and ideographic spaces, then trims and lower-cases each piece; a tab between
    /// words stays inside one token.
    /// </summary>
    private static string[] Tokenize(string query) =>
        query.Replace('\u3000', ' ')  // 全角空格 → 空格
             .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
             .Select(t => t.ToLowerInvariant())
             .Where(t => t.Length >= 1)
             .ToArray();

    /// <summary>
    /// These labels feed both type-label matching and the subtitle, so typing "会话" finds session
    /// nodes.
    /// </summary>
    private static string GetNodeTypeLabel(CanvasNodeVm node) => node.NodeType switch
    {
        CanvasNodeType.ChannelAccount => "频道账户",
        CanvasNodeType.OcInstance     => "OC 实例",
        CanvasNodeType.Session        => "会话",
        CanvasNodeType.Capability     => "能力节点",
        CanvasNodeType.Router         => "路由器",
        _                             => "节点"
    };

    private static string GetTypeIcon(CanvasNodeVm node) => node.NodeType switch
    {
        CanvasNodeType.ChannelAccount => "💬",
        CanvasNodeType.OcInstance     => "🖥",
        CanvasNodeType.Session        => "🔗",
        CanvasNodeType.Capability     => "⚡",
        CanvasNodeType.Router         => "🔀",
        _                             => "●"
    };

    /// <summary>发布搜索执行事件到 EventBus（供 LocalMind 等订阅）</summary>
    public static void PublishSearchTelemetry(string query, int resultCount, bool navigated)
    {
        try
        {
            // Any exception from the bus is swallowed, so telemetry cannot interrupt a search.
            SpryClaw.Orchestration.EventBus.Instance.Publish(
                new SpryClaw.Orchestration.CanvasSearchExecutedEvent(query, resultCount, navigated));
        }
        catch { }
    }
}
