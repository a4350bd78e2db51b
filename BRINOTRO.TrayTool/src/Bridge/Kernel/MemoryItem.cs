namespace BRINOTRO.TrayTool.Bridge.Kernel;

/// <summary>
/// 记忆条目 DTO。
/// - SessionId: 关联来源会话
/// - OrchestratorId: 所属编排器
/// - Content: 自然语言记忆文本
/// - Importance: 重要度分
/// - CreatedAt: 创建时间
/// - ExpiresAt: 过期时间
/// </summary>
public sealed record MemoryItem(
    string SessionId,
    string OrchestratorId,
    string Content,
    int Importance,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt);

/// <summary>向量记忆检索命中一条（<see cref="VectorMemoryService.SearchAsync"/>）。</summary>
public sealed record MemorySearchResult(int Id, string Content, float Score, MemoryTier Tier, int Importance, string Category);

/// <summary>某会话的记忆分层计数（过期的短/中期记忆不计）。</summary>
public sealed record MemoryStats(int ShortCount, int MidCount, int LongCount, DateTime? OldestAt, DateTime? NewestAt);

/// <summary>技能使用频次（skill_usage 表一行）。</summary>
public sealed record SkillUsageStat(string SkillId, int SuccessCount, int FailCount, DateTimeOffset LastUsedAt, string LastSessionId);
