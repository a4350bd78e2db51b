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
