/*
 * Holds tutorial scripts in one process-wide registry keyed by id without regard to case, filled
 * by Register or by ScanDirectoryAsync, which hands each matching file to TutorialYamlLoader.
 * FindBestMatch lowercases the intent and keeps the scripts whose search text contains an intent
 * token. It then scores each survivor with ComputeTrigramSimilarity, which is built on Tokenize
 * and GetTrigrams, and the best score above 0.2 wins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Tutorial;

/// <summary>
/// 运行时教程脚本注册表（单例）
///
/// 职责:
///   1. Register: 注册教程脚本（相同 tutorialId 后者覆盖）
///   2. GetById: 按 ID 精确查找
///   3. GetAll: 列出所有（按难度排序，方便前端展示）
///   4. ScanDirectoryAsync: 扫描目录批量加载 YAML
///   5. FindBestMatch(intent): 启发式匹配
///
/// 线程安全: ConcurrentDictionary<string, TutorialScript>
/// </summary>
public sealed class TutorialRegistry
{
    /// <summary>
    /// Lazy&lt;T&gt; by default creates the instance once, even under concurrent first access.
    /// </summary>
    private static readonly Lazy<TutorialRegistry> _lazy = new(() => new TutorialRegistry());

    public static TutorialRegistry Instance => _lazy.Value;
    private TutorialRegistry() { }

    /// <summary>
    /// "Intro" and "intro" are the same key, so registering either replaces the other.
    /// </summary>
    private readonly ConcurrentDictionary<string, TutorialScript> _scripts =
        new(StringComparer.OrdinalIgnoreCase);

    public int Count => _scripts.Count;

    public void Register(TutorialScript script)
    {
        // Null scripts and empty ids are dropped silently; a known id is overwritten.
        if (script == null || string.IsNullOrEmpty(script.TutorialId)) return;
        _scripts[script.TutorialId] = script;
        Logger.Debug($"[TutorialRegistry] 注册  id={script.TutorialId}", "Register");
    }

    public void Unregister(string tutorialId)
    {
        // An unknown id is a no-op; a null id throws, because ConcurrentDictionary keys cannot be
        // null.
        _scripts.TryRemove(tutorialId, out _);
    }

    public TutorialScript? GetById(string tutorialId)
        => _scripts.TryGetValue(tutorialId, out var s) ? s : null;

    /// <summary>
    /// Returns a sorted snapshot list that later registrations do not change.
    /// </summary>
    public IReadOnlyList<TutorialScript> GetAll()
        => _scripts.Values.OrderBy(s => s.Difficulty).ThenBy(s => s.Title).ToList();

    public async Task<int> ScanDirectoryAsync(string directory, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            Logger.Info($"[TutorialRegistry] 教程目录不存在，跳过扫描: {directory}", "ScanDirectoryAsync");
            return 0;
        }

        var patterns = new[] { "*.yaml", "*.yml", "*.brinotro-tutorial" };
        // Files matching more than one pattern are removed once by path, case-insensitively. At
        // most 200 files load per scan, taken in pattern order, so a large tree may leave some
        // .brinotro-tutorial files unread.
        var files = patterns
            .SelectMany(p => Directory.EnumerateFiles(directory, p, SearchOption.AllDirectories))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(200)
            .ToList();

        int loaded = 0;
        foreach (var file in files)
        {
            // Cancellation is checked before each file; a null from the loader just skips that
            // file.
            ct.ThrowIfCancellationRequested();
            var script = await TutorialYamlLoader.LoadFromFileAsync(file, ct);
            if (script != null)
            {
                Register(script);
                // Counts registrations, so files sharing an id each count and loaded can exceed
                // the number of distinct ids added.
                loaded++;
            }
        }

        Logger.Info($"[TutorialRegistry] 扫描完成  dir={directory}  found={files.Count}  loaded={loaded}",
            "ScanDirectoryAsync");
        return loaded;
    }

    /// <summary>
    /// 启发式匹配: 根据 intent 文本找最佳教程脚本。
    /// 1. 先对意图分词，保留至少命中 1 个 token 的脚本作为候选
    /// 2. 对候选计算相似度，取分数最高者
    /// 匹配分数 [0, 1]，不高于 0.2 返回 null
    /// </summary>
    public TutorialScript? FindBestMatch(string intent)
    {
        if (string.IsNullOrWhiteSpace(intent) || _scripts.IsEmpty) return null;

        var intentLower = intent.Trim().ToLowerInvariant();
        var intentTokens = Tokenize(intentLower);

        var scripts = _scripts.Values.ToList();

        // 先按 intent token 粗筛(至少 1 个 token 在脚本 title/description 中出现)
        var candidates = scripts.Where(s =>
        {
            var scriptText = BuildSearchText(s).ToLowerInvariant();
            return intentTokens.Any(t => scriptText.Contains(t, StringComparison.Ordinal));
        }).ToList();

        // 如果没有 token 命中, 退回全量 trigram 计算(兜底)
        if (candidates.Count == 0) candidates = scripts;

        TutorialScript? best = null;
        // With the strict comparison below, a score of exactly 0.2 never wins, and on a tie the
        // earlier candidate stays.
        double bestScore = MinMatchScore; // 0.2

        foreach (var s in candidates)
        {
            var scriptText = BuildSearchText(s).ToLowerInvariant();
            var score = ComputeTrigramSimilarity(intentLower, scriptText);
            if (score > bestScore)
            {
                bestScore = score;
                best = s;
            }
        }

        if (best != null)
            Logger.Debug($"[TutorialRegistry] FindBestMatch  intent='{intent[..Math.Min(40, intent.Length)]}'  match={best.TutorialId}  score={bestScore:F2}",
                "FindBestMatch");

        return best;
    }

    private const double MinMatchScore = 0.2;

    /// <summary>
    /// Every step title is added to the scored text, so scripts with many steps carry more
    /// trigrams.
    /// </summary>
    private static string BuildSearchText(TutorialScript s)
    {
        return $"{s.TutorialId} {s.Title} {s.Description} {string.Join(" ", s.Steps.Select(st => st.Title))}";
    }

    /// <summary>
    /// 混合分词：CJK 字符切成单字 token，ASCII 连续字符串切成单词 token。
    /// 例如 "打开Firefox浏览器" → ["打","开","Firefox","浏","览","器"]
    /// </summary>
    private static IReadOnlyList<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        var buf = new System.Text.StringBuilder();
        foreach (var ch in text)
        {
            // With the 0xFF cut, Latin-1 letters such as é stay inside words, while any letter or
            // digit above it, CJK or not, becomes its own token; spaces and punctuation only end a
            // word. For example, "open vs代码" gives ["open","vs","代","码"].
            if (char.IsLetterOrDigit(ch))
            {
                if (ch > 0xFF)
                {
                    // CJK / 非 ASCII: 先 flush 缓冲, 再单字成 token
                    if (buf.Length > 0) { tokens.Add(buf.ToString()); buf.Clear(); }
                    tokens.Add(ch.ToString());
                }
                else
                {
                    buf.Append(ch);
                }
            }
            else if (buf.Length > 0)
            {
                tokens.Add(buf.ToString());
                buf.Clear();
            }
        }
        if (buf.Length > 0) tokens.Add(buf.ToString());
        return tokens.Where(t => t.Length >= 1).ToList();
    }

    /// <summary>
    /// 对称归一化相似度。
    /// 两段文本字符数均 >= 6: 字符级 trigram 余弦
    /// 否则: Token Jaccard
    /// </summary>
    private static double ComputeTrigramSimilarity(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0.0;

        const int MinCjkLength = 6;
        // If either text is under 6 characters, token-set Jaccard is used: intent "打开笔记" has 4
        // tokens, and against a script with 10 distinct tokens sharing 2 it scores 2/(4+10-2) ≈
        // 0.17, below the 0.2 cut.
        if (a.Length < MinCjkLength || b.Length < MinCjkLength)
        {
            var setA = new System.Collections.Generic.HashSet<string>(Tokenize(a));
            var setB = new System.Collections.Generic.HashSet<string>(Tokenize(b));
            if (setA.Count == 0 || setB.Count == 0) return 0.0;
            int common = setA.Count(t => setB.Contains(t));
            return (double)common / (setA.Count + setB.Count - common);
        }

        var dictA = GetTrigrams(a);
        var dictB = GetTrigrams(b);

        // Cosine of trigram count vectors; counts are non-negative, so the result lies in [0, 1],
        // and products use long to avoid int overflow.
        long dot = 0;
        foreach (var (gram, countA) in dictA)
            if (dictB.TryGetValue(gram, out int countB))
                dot += (long)countA * countB;

        double normA = Math.Sqrt(dictA.Values.Sum(v => (long)v * v));
        double normB = Math.Sqrt(dictB.Values.Sum(v => (long)v * v));
        if (normA < 1e-9 || normB < 1e-9) return 0.0;
        return dot / (normA * normB);
    }

    private static Dictionary<string, int> GetTrigrams(string s)
    {
        var dict = new Dictionary<string, int>(StringComparer.Ordinal);
        // Two spaces on each side give a text of n characters n + 2 trigrams, so edge characters
        // appear in three windows: "abc" yields "  a", " ab", "abc", "bc ", "c  ".
        var padded = "  " + s + "  ";
        for (var i = 0; i < padded.Length - 2; i++)
        {
            var gram = padded.Substring(i, 3);
            dict[gram] = dict.TryGetValue(gram, out int c) ? c + 1 : 1;
        }
        return dict;
    }
}
