/*
 * Keeps one process-wide, in-memory table of skills, keyed by skill id ignoring case. The table is
 * filled by scanning folders of YAML skill files, and each skill must pass a minimum-version
 * check. Lookup by id, listing and category filtering run under a reader lock and return
 * already-completed tasks; registering and removing take the writer lock. Free-text matching
 * copies the skills, keeps those sharing a token with the input, and scores each by trigram cosine
 * or token overlap. It then scales that score by a log-based usage boost and returns the best
 * score above 0.2. Usage counts live in a separate concurrent dictionary that the lock does not
 * guard.
 */
using System.Collections.Concurrent;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Skills;

/// <summary>
/// 技能中心注册表。
/// 启动时扫描技能包目录，构建内存注册表，支持按 trigger 短语模糊匹配。
/// </summary>
public sealed class SkillRegistry
{
    /// <summary>
    /// The default Lazy&lt;T&gt; mode runs the factory once, even under concurrent first access to
    /// Instance, so every caller shares one registry.
    /// </summary>
    private static readonly Lazy<SkillRegistry> _lazy =
        new(() => new SkillRegistry());

    public static SkillRegistry Instance => _lazy.Value;

    /// <summary>
    /// Keys compare ignoring case, so "Foo" and "foo" are one skill, and registering again replaces
    /// the earlier entry.
    /// </summary>
    private readonly Dictionary<string, SkillScript> _skills =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// With NoRecursion, no method may re-enter the lock it holds, so each method releases the lock
    /// before calling anything that locks again.
    /// </summary>
    private readonly ReaderWriterLockSlim _lock = new(LockRecursionPolicy.NoRecursion);

    private SkillRegistry() { }

    /// <summary>已注册技能数量。</summary>
    public int Count
    {
        get
        {
            _lock.EnterReadLock();
            try { return _skills.Count; }
            finally { _lock.ExitReadLock(); }
        }
    }

    // ── 注册 / 注销 ───────────────────────────────────────────────────

    public void Register(SkillScript skill)
    {
        // Skills with a null or empty id are dropped silently. A duplicate id in any casing
        // overwrites the old entry, so the file scanned last wins.
        if (skill is null || string.IsNullOrEmpty(skill.SkillId)) return;
        _lock.EnterWriteLock();
        try { _skills[skill.SkillId] = skill; }
        finally { _lock.ExitWriteLock(); }
        // Logging runs after the write lock is released, so slow logging never blocks readers.
        Logger.Debug($"[SkillRegistry] 注册  id={skill.SkillId}  category={skill.Category}",
            nameof(Register));
    }

    public void Unregister(string skillId)
    {
        _lock.EnterWriteLock();
        // Removing an id that is not present does nothing.
        try { _skills.Remove(skillId); }
        finally { _lock.ExitWriteLock(); }
    }

    // ── 查询 ─────────────────────────────────────────────────────────

    public Task<SkillScript?> FindByIdAsync(string skillId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(skillId))
            return Task.FromResult<SkillScript?>(null);

        _lock.EnterReadLock();
        try
        {
            // On a miss, TryGetValue leaves skill null, so the caller gets a completed task whose
            // result is null.
            _skills.TryGetValue(skillId, out var skill);
            return Task.FromResult(skill);
        }
        finally { _lock.ExitReadLock(); }
    }

    public Task<IReadOnlyList<SkillScript>> GetAllSkillsAsync(
        CancellationToken ct = default)
    {
        _lock.EnterReadLock();
        try
        {
            // ToList materialises the result while the read lock is held. Callers get a list that
            // later Register or Unregister calls cannot change, sorted by category and then by
            // title, ignoring case.
            var list = _skills.Values
                .OrderBy(s => s.Category, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return Task.FromResult<IReadOnlyList<SkillScript>>(list);
        }
        finally { _lock.ExitReadLock(); }
    }

    public Task<IReadOnlyList<SkillScript>> GetByCategoryAsync(
        string category, CancellationToken ct = default)
    {
        _lock.EnterReadLock();
        try
        {
            // When nothing matches, the result is an empty list, never null.
            var list = _skills.Values
                .Where(s => s.Category.Equals(category, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return Task.FromResult<IReadOnlyList<SkillScript>>(list);
        }
        finally { _lock.ExitReadLock(); }
    }

    // ── 扫描加载 ──────────────────────────────────────────────────────

    /// <summary>扫描目录加载所有技能包。</summary>
    public async Task<int> ScanDirectoryAsync(string directory, CancellationToken ct = default)
    {
        // A blank or missing directory is logged and yields 0 instead of throwing.
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
        {
            Logger.Info($"[SkillRegistry] 技能目录不存在，跳过扫描: {directory}",
                nameof(ScanDirectoryAsync));
            return 0;
        }

        var patterns = new[] { "*.yaml", "*.yml", "*.brinotro-skill" };
        // Each pattern walks the whole directory tree, and Distinct drops paths found twice.
        // Take(200) keeps only the first 200 in enumeration order, so "found" in the log is at
        // most 200.
        var files = patterns
            .SelectMany(p => Directory.EnumerateFiles(directory, p, SearchOption.AllDirectories))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(200)  // 防止扫描海量文件撑爆内存
            .ToList();

        int loaded = 0, skipped = 0, skippedVer = 0;

        foreach (var filePath in files)
        {
            // Cancellation is checked before each file. Skills registered before the cancel stay
            // registered.
            ct.ThrowIfCancellationRequested();

            // A null result from the loader counts as a parse skip, and the loop goes on to the
            // next file.
            var skill = await SkillYamlLoader.LoadFromFileAsync(filePath, ct);

            if (skill is null) { skipped++; continue; }

            // minBrinotroVersion 兼容性检查
            if (!IsVersionCompatible(skill.MinBrinotroVersion))
            {
                Logger.Warning($"[SkillRegistry] 技能版本不兼容，跳过" +
                    $"  id={skill.SkillId}" +
                    $"  requires={skill.MinBrinotroVersion}" +
                    $"  current={Core.Constants.BRINOTRO_VERSION}",
                    nameof(ScanDirectoryAsync));
                skippedVer++;
                continue;
            }

            Register(skill);
            loaded++;
        }

        Logger.Info($"[SkillRegistry] 扫描完成" +
            $"  dir={directory}  found={files.Count}  loaded={loaded}" +
            $"  skipped_parse={skipped}  skipped_version={skippedVer}",
            nameof(ScanDirectoryAsync));

        // The count covers registered skills only; parse skips and version skips are excluded.
        return loaded;
    }

    /// <summary>加载内置技能（SpryClaw/BrinotroSkills/ 下的标准技能包）。</summary>
    public async Task<int> LoadBuiltinSkillsAsync(CancellationToken ct = default)
    {
        // The built-in folder sits under the application base directory. If it is missing, only a
        // debug message is written and 0 is returned.
        var builtinDir = Path.Combine(Core.Constants.AppBaseDir, "SpryClaw", "BrinotroSkills");
        if (!Directory.Exists(builtinDir))
        {
            Logger.Debug($"[SkillRegistry] 内置技能目录不存在，跳过: {builtinDir}",
                nameof(LoadBuiltinSkillsAsync));
            return 0;
        }

        Logger.Info($"[SkillRegistry] 加载内置技能  dir={builtinDir}",
            nameof(LoadBuiltinSkillsAsync));
        return await ScanDirectoryAsync(builtinDir, ct);
    }

    // ── 模糊触发搜索（trigram 相似度）──────────────

    /// <summary>
    /// 在所有技能中搜索最匹配输入文本的技能（模糊匹配）。
    /// 算法：先做关键词预过滤（快速缩小候选集），再对候选集做 trigram 余弦相似度精排，
    /// 命中分数超过阈值时返回。
    /// 比旧版 Jaccard 字符集方法的改进：
    ///   1. 同样支持中文连续匹配（不依赖空格分词）
    ///   2. 引入字符 k-gram 顺序信息，区分相同字符集但不同词序的输入
    ///   3. 余弦相似度（考虑频率）比纯集合相交更具区分力
    /// </summary>
    public Task<SkillScript?> FindByTriggerAsync(string input, CancellationToken ct = default)
    {
        // Blank input returns null before any lock is taken.
        if (string.IsNullOrWhiteSpace(input))
            return Task.FromResult<SkillScript?>(null);

        _lock.EnterReadLock();
        List<SkillScript> all;
        // The snapshot is taken under the read lock so that the costly scoring runs unlocked.
        // Skills registered after this point are not seen by this call.
        try { all = _skills.Values.ToList(); }
        finally { _lock.ExitReadLock(); }

        if (all.Count == 0) return Task.FromResult<SkillScript?>(null);

        // The input is trimmed and lowercased once; each skill's search text is lowercased the
        // same way below.
        var inputNorm = input.Trim().ToLowerInvariant();
        var inputTokens = Tokenize(inputNorm);

        // 1. 关键词预过滤：候选集只保留至少有一个 token 子串命中的技能
        //    避免对全部技能做 trigram 计算（O(N) -> O(M), M << N 常见）
        var candidates = all.Where(s =>
        {
            var searchText = BuildSearchText(s).ToLowerInvariant();
            return inputTokens.Any(t => searchText.Contains(t, StringComparison.Ordinal));
        }).ToList();

        // 关键词预过滤若完全落空，兜底对全量技能做一次精排（避免冷启动漏检）
        if (candidates.Count == 0) candidates = all;

        // 2. 对候选集做 trigram 余弦相似度精排
        SkillScript? best = null;
        // Seeding bestScore with the threshold means a skill must score strictly above 0.2 after
        // boosting. On a tie, the candidate seen first keeps the win.
        double bestScore = MinMatchScore;

        foreach (var skill in candidates)
        {
            // The search text is built and lowercased a second time here for each candidate.
            var score = ComputeTrigramSimilarity(
                inputNorm, BuildSearchText(skill).ToLowerInvariant());

            // Usage-boosted retrieval:
            // 原始片段分数（0-1 区间）× 使用频次系数
            // freqBoost = 1 + 0.1 × log(1 + count)。

            var count = _usageCounts.TryGetValue(skill.SkillId, out var c) ? c : 0;
            // Only positive counts boost the score. Count 9 gives 1 + 0.1 × ln 10 ≈ 1.23, so a raw
            // 0.17 becomes about 0.209 and clears the threshold. Boosted scores can exceed 1.
            if (count > 0)
            {
                var freqBoost = 1.0 + UsageBoostWeight * Math.Log(1 + count);
                score *= freqBoost;
            }

            if (score > bestScore)
            {
                bestScore = score;
                best = skill;
            }
        }

        // The logged score is the boosted value, not the raw similarity.
        if (best is not null)
            Logger.Debug($"[SkillRegistry] FindByTrigger" +
                $"  input='{input.TruncateLog(40)}'" +
                $"  match={best.SkillId}  score={bestScore:F2}" +
                $"  uses={(_usageCounts.TryGetValue(best.SkillId, out var _c) ? _c : 0)}",
                nameof(FindByTriggerAsync));

        // Returns null when no candidate beats the threshold.
        return Task.FromResult(best);
    }

    // ── 使用频次统计（基于使用频次的自进化）─────────────────
    //
    // 为实现「基于使用频次的自进化」提供基础记录：
    // - 记录技能被触发/执行的次数（全内存，会话级别）
    // - FindByTriggerAsync 按频次加权后返回更高分的命中
    //
    // 注入方式：外部调用 RecordUsage(skillId) 记录每次使用。

    private readonly ConcurrentDictionary<string, int> _usageCounts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 设置初始使用频次。
    /// 替换当前快照而非增量更新，避免与 RecordUsage 竞态。
    /// </summary>
    public void SetUsageCounts(IReadOnlyDictionary<string, int> counts)
    {
        // Entries with blank keys or non-positive counts are discarded. Keys differing only in
        // case collapse into one, and the last value enumerated wins.
        _usageCounts.Clear();
        foreach (var (k, v) in counts)
            if (!string.IsNullOrWhiteSpace(k) && v > 0) _usageCounts[k] = v;

        if (_usageCounts.Count > 0)
            Logger.Debug($"[SkillRegistry] 使用频次快照已装载  skills={_usageCounts.Count}",
                nameof(SetUsageCounts));
    }

    /// <summary>记录技能使用（线程安全）。</summary>
    public void RecordUsage(string skillId)
    {
        if (string.IsNullOrWhiteSpace(skillId)) return;
        // A missing id starts at 1; otherwise the count goes up by 1, with ids compared ignoring
        // case.
        _usageCounts.AddOrUpdate(skillId, 1, (_, c) => c + 1);
    }

    /// <summary>获取技能使用次数（用于排序和加权）。</summary>
    public int GetUsageCount(string skillId)
        => _usageCounts.TryGetValue(skillId, out var c) ? c : 0;

    /// <summary>获取所有技能的使用计数（只读快照）。</summary>
    public IReadOnlyDictionary<string, int> GetAllUsageCounts()
        => new Dictionary<string, int>(_usageCounts, StringComparer.OrdinalIgnoreCase);

    /// <summary>使用频次加权系数（freqBoost = 1 + 0.1 × ln(1 + count)）。</summary>
    public const double UsageBoostWeight = 0.1;

    /// <summary>
    /// The threshold is compared against the boosted score.
    /// </summary>
    private const double MinMatchScore = 0.2;   // 降低阈值：trigram 比 Jaccard 抑制噪声更强

    /// <summary>
    /// 简易版本兼容性检查。
    /// 格式：X.Y.Z（semver），缺省部分补 0 后按完整版本号比较。
    /// 技能要求的最小版本高于当前版本时返回 false。
    /// </summary>
    private static bool IsVersionCompatible(string minVersion)
    {
        // A blank minimum version never blocks loading.
        if (string.IsNullOrWhiteSpace(minVersion)) return true; // 未声明则不限制
        try
        {
            var current  = Version.Parse(Core.Constants.BRINOTRO_VERSION
                .Count(c => c == '.') >= 3 ? Core.Constants.BRINOTRO_VERSION : Core.Constants.BRINOTRO_VERSION + ".0");
            var required = Version.Parse(minVersion.Count(c => c == '.') switch
            {
                0 => minVersion + ".0.0.0",
                1 => minVersion + ".0.0",
                2 => minVersion + ".0",
                _ => minVersion
            });
            return current >= required;
        }
        catch
        {
            // Any parse failure lets the skill load, for example "1.0.0-beta", which Version.Parse
            // rejects.
            return true; // 解析失败则放行
        }
    }

    /// <summary>构建搜索文本：skillId + title + description + trigger_phrases 连接。</summary>
    private static string BuildSearchText(SkillScript s)
        => string.Join(" ",
            s.SkillId,
            s.Title,
            s.TitleEn,
            s.Description,
            string.Join(" ", s.TriggerPhrases));

    /// <summary>
    /// 精简 tokenize：连续英文/数字作为一个 token；
    /// 中文每字符作为独立 token（处理 2-char 以上后续会按 trigram 重叠）。
    /// 用于关键词预过滤，把候选集从 N 缩小到 M（M << N 常见）。
    /// </summary>
    private static IReadOnlyList<string> Tokenize(string text)
    {
        // Letters and digits up to U+00FF build multi-character words, and each character above
        // U+00FF becomes a separate token.
        var tokens = new List<string>();
        var word = new System.Text.StringBuilder();
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch))
            {
                // CJK 字符作为独立 token（避免长英文单词吞没中文）
                if (ch > 0xFF)
                {
                    // A pending word is flushed first, so "打开notepad2" yields "打", "开",
                    // "notepad2".
                    if (word.Length > 0) { tokens.Add(word.ToString()); word.Clear(); }
                    tokens.Add(ch.ToString());
                }
                else
                {
                    word.Append(ch);
                }
            }
            else if (word.Length > 0)
            {
                // Any other character ends the current word and is itself dropped, so "skill_id"
                // splits into "skill" and "id".
                tokens.Add(word.ToString());
                word.Clear();
            }
        }
        if (word.Length > 0) tokens.Add(word.ToString());
        return tokens.Where(t => t.Length >= 1).ToList();
    }

    /// <summary>
    /// 字符三元组（trigram）余弦相似度。
    /// 优势：
    ///   1. 同字符集但顺序不同会得到不同分数（Jaccard 对此无法区分）
    ///   2. 一个字符的差异对 trigram 影响有限（中文常见场景）
    ///   3. 短文本（< 6 字符）自动回退到 token 重叠比
    /// </summary>
    private static double ComputeTrigramSimilarity(string a, string b)
    {
        // An empty side scores 0.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0.0;

        // 短文本回退：用 token 重叠比（避免 trigram 在 < 6 字符时区分力不足）
        if (a.Length < 6 || b.Length < 6)
        {
            // If either string is under 6 characters, the score is the Jaccard ratio of distinct
            // tokens. For example, "open" against search text with 10 distinct tokens, "open"
            // among them, scores 1/10 = 0.1, below the threshold unless boosted.
            var ta = new HashSet<string>(Tokenize(a));
            var tb = new HashSet<string>(Tokenize(b));
            if (ta.Count == 0 || tb.Count == 0) return 0.0;
            var ix = ta.Count(t => tb.Contains(t));
            return ix / (double)(ta.Count + tb.Count - ix);
        }

        // 长文本：余弦相似度
        var tga = GetTrigrams(a);
        var tgb = GetTrigrams(b);

        // Trigram counts are multiplied as long values so the dot product cannot overflow int.
        long dot = 0;
        foreach (var (tri, ca) in tga)
            if (tgb.TryGetValue(tri, out var cb)) dot += (long)ca * cb;

        // Counts are never negative, so the cosine falls between 0 and 1.
        double normA = Math.Sqrt(tga.Values.Sum(v => (long)v * v));
        double normB = Math.Sqrt(tgb.Values.Sum(v => (long)v * v));
        double denom = normA * normB;
        return denom < 1e-9 ? 0.0 : dot / denom;
    }

    /// <summary>预构建字符三元组 → 出现次数。</summary>
    private static Dictionary<string, int> GetTrigrams(string s)
    {
        var dict = new Dictionary<string, int>(StringComparer.Ordinal);
        // 前后各补 2 个空格，确保首尾两端也参与三元组匹配
        var padded = "  " + s + "  ";
        for (int i = 0; i <= padded.Length - 3; i++)
        {
            var tri = padded.Substring(i, 3);
            // Each trigram maps to its number of occurrences, which keeps repeated trigrams
            // weighted in the cosine.
            dict[tri] = dict.TryGetValue(tri, out var c) ? c + 1 : 1;
        }
        return dict;
    }
}

internal static class SkillRegistryStringExt
{
    /// <summary>
    /// Cuts the string to maxLen characters and adds "…" only when it is longer; a 50-character
    /// input with maxLen 40 keeps 40 characters plus "…".
    /// </summary>
    public static string TruncateLog(this string s, int maxLen)
        => s.Length > maxLen ? s[..maxLen] + "…" : s;
}
