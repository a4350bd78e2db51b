/*
 * Exposes vector-memory operations as string-returning functions that an AI agent can call. Each
 * function is built so that an input or service failure comes back as readable text instead of an
 * exception. The session and orchestrator ids are held per instance and set through SetContext.
 * Every function reads them, so calls made before SetContext use the defaults. Writing, searching,
 * forgetting, promoting and skill statistics go through the VectorMemoryService singleton, while
 * recent conversation context comes from AgentMemoryService.
 */
using System.ComponentModel;
using System.Text;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Kernel;

/// <summary>
/// 记忆技能插件：将向量记忆能力暴露为可被 AI Agent 通过 Function Calling 调用的 BRINOTRO 技能。
/// 与 AgentMemoryService（异步后台）不同，此插件提供 Agent 主动触发的同步记忆操作。
/// </summary>
public sealed class MemoryPlugin
{
    // ── 当前会话上下文 ─────────────────────────────────────────

    private string _sessionId      = "global";
    /// <summary>
    /// These defaults stay in effect until SetContext replaces them, and all the skill functions on
    /// this instance share whichever values are current.
    /// </summary>
    private string _orchestratorId = "omni-assistant";

    /// <summary>设置当前会话与编排器上下文。</summary>
    public void SetContext(string sessionId, string orchestratorId)
    {
        // Blank or whitespace ids fall back to the defaults, so neither field ever holds an empty
        // string that later slicing or lookups would have to handle.
        _sessionId      = string.IsNullOrWhiteSpace(sessionId)      ? "global"         : sessionId;
        _orchestratorId = string.IsNullOrWhiteSpace(orchestratorId) ? "omni-assistant" : orchestratorId;
        // Only the first eight characters of the session id are logged; Math.Min keeps the slice
        // in range for shorter ids such as the six-character "global".
        Logger.Debug($"[MemoryPlugin] 上下文已设置  session={_sessionId[..Math.Min(8, _sessionId.Length)]}  orchestrator={_orchestratorId}",
            "SetContext");
    }

    // ── 核心技能函数 ────────────────────────────────────────────

    /// <summary>
    /// 将一条事实或用户偏好写入记忆。Agent 可在确认用户信息后主动调用此函数。
    /// tier 可选：short（24 小时）/ mid（7 天）/ long（永久）。
    /// importance 为 1~10 的整数，默认 5。
    /// </summary>
    [BrinotroFunction("RememberFact")]
    [Description("将一条事实或用户偏好写入记忆。tier 可填 short/mid/long，importance 为 1-10 的整数。")]
    public async Task<string> RememberFact(
        [Description("要记忆的事实或用户偏好（自然语言描述）")] string fact,
        [Description("重要性，1-10 的整数字符串，默认 5")]      string importance = "5",
        [Description("记忆层级：short（24h）/ mid（7天）/ long（永久）")] string tier = "short")
    {
        // Rejecting empty input early means nothing is stored and the agent gets an explanation
        // instead of a silent no-op.
        if (string.IsNullOrWhiteSpace(fact))
            return "错误：fact 不能为空。";

        // ParseTier trims and lowercases the input, maps "long"/"l"/"3" to Long and "mid"/"m"/"2"
        // to Mid, and turns anything else, null included, into Short.
        var parsedTier = ParseTier(tier);
        // Parsed values are clamped into 1–10 and unparsable ones default to 5, e.g. "15" becomes
        // 10, "0" becomes 1, and "high" becomes 5.
        var parsedImportance = int.TryParse(importance, out var imp) ? Math.Clamp(imp, 1, 10) : 5;

        try
        {
            // The fact is stored under the current session with the source tag "agent_fact".
            await VectorMemoryService.Instance.SaveAsync(
                _sessionId, fact, parsedTier, parsedImportance, "agent_fact");
            Logger.Debug($"[MemoryPlugin] RememberFact  tier={parsedTier}  imp={parsedImportance}  len={fact.Length}", "RememberFact");
            // The confirmation echoes at most 80 characters of the fact to keep the agent's reply
            // short.
            return $"已记住（层级={parsedTier}, 重要性={parsedImportance}）：{fact[..Math.Min(80, fact.Length)]}";
        }
        catch (Exception ex)
        {
            Logger.Warning($"[MemoryPlugin] RememberFact 失败: {ex.Message}", "RememberFact");
            // Returning the exception message lets the agent see and report the failure without
            // the call throwing into the function-calling pipeline.
            return $"记忆写入失败: {ex.Message}";
        }
    }

    /// <summary>
    /// 根据查询文本语义检索最相关的记忆片段，返回格式化的历史上下文。
    /// Agent 在需要回忆用户偏好或历史事实时可调用。
    /// </summary>
    [BrinotroFunction("RecallFacts")]
    [Description("根据查询文本语义检索最相关的已知事实或用户偏好，返回格式化列表。")]
    public async Task<string> RecallFacts(
        [Description("查询关键词或完整问题")] string query,
        [Description("最多返回结果数，1-20 的整数字符串，默认 5")] string topK = "5")
    {
        if (string.IsNullOrWhiteSpace(query))
            return "错误：query 不能为空。";

        // topK is clamped into 1–20 and non-numeric input falls back to 5, e.g. "50" becomes 20
        // and "" becomes 5.
        var k = int.TryParse(topK, out var kVal) ? Math.Clamp(kVal, 1, MaxRecallResults) : DefaultTopK;

        try
        {
            // The 0.05 score floor drops near-unrelated matches, and the search is restricted to
            // the current session.
            var results = await VectorMemoryService.Instance.SearchAsync(
                query, k, minScore: MinRecallScore, sessionId: _sessionId);

            if (results.Count == 0)
                return "未找到相关记忆。";

            var sb = new StringBuilder();
            sb.AppendLine("[检索到的记忆]");
            foreach (var r in results)
            {
                // Any tier other than Mid or Long, Short included, is labelled as short-term.
                var tierTag = r.Tier switch
                {
                    MemoryTier.Mid  => "中期",
                    MemoryTier.Long => "长期",
                    _               => "短期"
                };
                // Each hit becomes one bullet line with its tier, its score to two decimals, its
                // importance and its content.
                sb.AppendLine($"• [{tierTag} 相似度:{r.Score:F2} 重要性:{r.Importance}] {r.Content}");
            }
            Logger.Debug($"[MemoryPlugin] RecallFacts  query={query[..Math.Min(40, query.Length)]}  results={results.Count}",
                "RecallFacts");
            // TrimEnd strips the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            Logger.Warning($"[MemoryPlugin] RecallFacts 失败: {ex.Message}", "RecallFacts");
            return $"记忆检索失败: {ex.Message}";
        }
    }

    /// <summary>
    /// 获取当前会话的最近对话上下文摘要（来自短期记忆）。
    /// 在对话初期或 Agent 需要回忆之前交互时调用。
    /// </summary>
    [BrinotroFunction("GetRecentContext")]
    [Description("获取当前会话最近的对话摘要上下文（来自短期记忆，可用于理解对话历史）。")]
    public async Task<string> GetRecentContext()
    {
        try
        {
            // This is the only function that uses the orchestrator id, passing it together with
            // the session id to the background memory service.
            var ctx = await AgentMemoryService.Instance.GetContextAsync(
                _sessionId, _orchestratorId);

            // A null or whitespace context is turned into an explicit "no history" message rather
            // than an empty return.
            if (string.IsNullOrWhiteSpace(ctx))
                return "当前会话暂无历史记忆上下文。";

            Logger.Debug($"[MemoryPlugin] GetRecentContext  session={_sessionId[..Math.Min(8,_sessionId.Length)]}  len={ctx.Length}",
                "GetRecentContext");
            return ctx;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[MemoryPlugin] GetRecentContext 失败: {ex.Message}", "GetRecentContext");
            return $"获取上下文失败: {ex.Message}";
        }
    }

    /// <summary>
    /// 遗忘一条记忆：搜索最相似的记忆条目并将其标记为过期（软删除）。
    /// Agent 在用户说"不要记住"或"请忘掉"时调用。
    /// </summary>
    [BrinotroFunction("ForgetFact")]
    [Description("遗忘最相似的记忆：找到与描述最匹配的记忆条目，将其标记为过期（软删除）。")]
    public async Task<string> ForgetFact(
        [Description("要遗忘的事实描述（用于语义匹配）")] string factDescription)
    {
        if (string.IsNullOrWhiteSpace(factDescription))
            return "错误：factDescription 不能为空。";

        try
        {
            // Only the single best match is requested, and minScore 0 accepts it however low its
            // score, so the nearest entry in the session is chosen whenever the search returns
            // anything.
            var results = await VectorMemoryService.Instance.SearchAsync(
                factDescription, 1, minScore: 0f, sessionId: _sessionId);

            if (results.Count == 0)
                return "未找到匹配的记忆，无需遗忘。";

            var target = results[0];
            // Forgetting sets the entry's expiry instead of deleting the row, which is why it
            // counts as a soft delete.
            await SetExpiresNowAsync(target.Id);

            // This is logged at Info rather than Debug because it changes stored memory.
            Logger.Info($"[MemoryPlugin] ForgetFact  id={target.Id}  score={target.Score:F2}  content={target.Content[..Math.Min(60, target.Content.Length)]}",
                "ForgetFact");
            return $"已遗忘（相似度={target.Score:F2}）：{target.Content[..Math.Min(80, target.Content.Length)]}";
        }
        catch (Exception ex)
        {
            Logger.Warning($"[MemoryPlugin] ForgetFact 失败: {ex.Message}", "ForgetFact");
            return $"遗忘操作失败: {ex.Message}";
        }
    }

    /// <summary>
    /// 将最相似的记忆晋升为长期层（永久保留）。
    /// Agent 在用户说"请记住这个"或"这很重要"时调用。
    /// </summary>
    [BrinotroFunction("MarkImportant")]
    [Description("将最相似的记忆晋升为长期层（永久保留，不会过期）。")]
    public async Task<string> MarkImportant(
        [Description("要晋升的事实描述（用于语义匹配）")] string factDescription)
    {
        if (string.IsNullOrWhiteSpace(factDescription))
            return "错误：factDescription 不能为空。";

        try
        {
            // The lookup matches ForgetFact's: the top match in the session with no score floor.
            var results = await VectorMemoryService.Instance.SearchAsync(
                factDescription, 1, minScore: 0f, sessionId: _sessionId);

            if (results.Count == 0)
                return "未找到匹配的记忆，无法晋升。";

            var target = results[0];
            // Promotion addresses the entry by the current session and the id of the search hit.
            await VectorMemoryService.Instance.MarkLongTermAsync(_sessionId, target.Id);

            Logger.Info($"[MemoryPlugin] MarkImportant  id={target.Id}  score={target.Score:F2}  content={target.Content[..Math.Min(60, target.Content.Length)]}",
                "MarkImportant");
            return $"已晋升为长期记忆（相似度={target.Score:F2}）：{target.Content[..Math.Min(80, target.Content.Length)]}";
        }
        catch (Exception ex)
        {
            Logger.Warning($"[MemoryPlugin] MarkImportant 失败: {ex.Message}", "MarkImportant");
            return $"晋升操作失败: {ex.Message}";
        }
    }

    /// <summary>
    /// 查看用户平时使用频次最高的技能排行。
    /// Agent 在个性化排序建议时可调用，返回最近使用最频繁的技能及成功率。
    /// </summary>
    [BrinotroFunction("GetSkillStats")]
    [Description("获取用户使用频次最高的技能排行（跨会话统计，反映用户偏好）。在为用户规划任务时可参考：优先考虑高频技能。")]
    public async Task<string> GetSkillStats(
        [Description("返回条数，1-20 的整数字符串，默认 5")] string topN = "5")
    {
        // The same 1–20 clamp and default of 5 used by RecallFacts apply here.
        var n = int.TryParse(topN, out var v) ? Math.Clamp(v, 1, MaxRecallResults) : DefaultTopK;
        try
        {
            var snapshot = await VectorMemoryService.Instance.GetSkillUsageSnapshotAsync();
            if (snapshot.Count == 0)
                return "暂无技能使用记录。";

            // Skills are ranked by success count only, with the most recent use breaking ties;
            // failures lower the displayed rate but never the rank.
            var top = snapshot.Values
                .OrderByDescending(s => s.SuccessCount)
                .ThenByDescending(s => s.LastUsedAt)
                .Take(n);

            var sb = new StringBuilder();
            sb.AppendLine("[技能使用排行]");
            foreach (var s in top)
            {
                // The success rate is success divided by all attempts. For example, 3 successes
                // and 1 failure give 0.75, shown as "75%". With no attempts the rate is 0.
                var total = s.SuccessCount + s.FailCount;
                var rate  = total > 0 ? (double)s.SuccessCount / total : 0;
                // LastUsedAt is converted to local time before formatting as month-day
                // hour:minute.
                sb.AppendLine($"• {s.SkillId}  成功 {s.SuccessCount} 次" +
                               $"（成功率 {rate:P0}，最近 {s.LastUsedAt.LocalDateTime:MM-dd HH:mm}）");
            }
            Logger.Debug($"[MemoryPlugin] GetSkillStats  topN={n}  total={snapshot.Count}", "GetSkillStats");
            return sb.ToString().TrimEnd();
        }
        catch (Exception ex)
        {
            Logger.Warning($"[MemoryPlugin] GetSkillStats 失败: {ex.Message}", "GetSkillStats");
            return $"获取技能统计失败: {ex.Message}";
        }
    }

    // ── 默认常量 ────────────────────────────────────────────────

    private const int DefaultTopK         = 5;
    /// <summary>
    /// This is the upper clamp shared by RecallFacts and GetSkillStats.
    /// </summary>
    private const int MaxRecallResults    = 20;
    /// <summary>
    /// This is the minimum similarity for RecallFacts; ForgetFact and MarkImportant search with 0
    /// instead.
    /// </summary>
    private const float MinRecallScore    = 0.05f;

    // ── 私有帮助方法 ─────────────────────────────────────────────

    private static MemoryTier ParseTier(string tier) => tier?.Trim().ToLowerInvariant() switch
    {
        "long"  or "l" or "3" => MemoryTier.Long,
        "mid"   or "m" or "2" => MemoryTier.Mid,
        _                      => MemoryTier.Short
    };

    /// <summary>
    /// The expiry change is delegated with only the memory id, so the session scoping comes from
    /// the preceding search.
    /// </summary>
    private static Task SetExpiresNowAsync(int memoryId, CancellationToken ct = default)
        => VectorMemoryService.Instance.SetExpiresAsync(memoryId, ct);
}
