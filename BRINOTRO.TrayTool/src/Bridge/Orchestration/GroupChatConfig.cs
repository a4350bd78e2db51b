namespace BRINOTRO.TrayTool.Bridge.Orchestration;

/// <summary>
/// 大五人格五维向量 + Dominance + Empathy + Creativity
/// </summary>
public sealed class TraitsVector
{
    /// <summary>
    /// Traits are expected in 0..1, with 0.5 as neutral; nothing here clamps them.
    /// </summary>
    public float Openness { get; init; } = 0.5f;        // O — 开放性/创造力
    public float Conscientiousness { get; init; } = 0.5f;// C — 尽责性/组织性
    public float Extraversion { get; init; } = 0.5f;    // E — 外向性/自信度
    public float Agreeableness { get; init; } = 0.5f;   // A — 亲和性
    /// <summary>
    /// Default is 0.3 rather than the 0.5 midpoint used by every other trait.
    /// </summary>
    public float Neuroticism { get; init; } = 0.3f;     // N — 神经质/风险厌恶
    public float Dominance { get; init; } = 0.5f;       // D — 主导性
    public float Empathy { get; init; } = 0.5f;         // Em — 共情能力
    public float Creativity { get; init; } = 0.5f;      // Cr — 创造性思考

    /// <summary>综合发言优先级计算</summary>
    public float ComputeSpeakingPriority() =>
        Dominance * 0.5f + Extraversion * 0.3f + Conscientiousness * 0.2f;

    // ── 预设人格 ──

    /// <summary>分析师：高尽责性 + 高开放性，适合 Researcher 角色</summary>
    public static readonly TraitsVector Analyst = new()
    {
        Openness = 0.7f, Conscientiousness = 0.9f,
        Extraversion = 0.3f, Agreeableness = 0.5f,
        Neuroticism = 0.2f, Dominance = 0.4f,
        Empathy = 0.5f, Creativity = 0.6f
    };

    /// <summary>执行者：高外向性 + 高主导性，适合 Executor 角色</summary>
    public static readonly TraitsVector Executor = new()
    {
        Openness = 0.5f, Conscientiousness = 0.8f,
        Extraversion = 0.7f, Agreeableness = 0.5f,
        Neuroticism = 0.2f, Dominance = 0.8f,
        Empathy = 0.4f, Creativity = 0.5f
    };

    /// <summary>审查者：高尽责性 + 高亲和性 + 高共情，适合 Reviewer 角色</summary>
    public static readonly TraitsVector Reviewer = new()
    {
        Openness = 0.6f, Conscientiousness = 0.9f,
        Extraversion = 0.4f, Agreeableness = 0.8f,
        Neuroticism = 0.3f, Dominance = 0.3f,
        Empathy = 0.7f, Creativity = 0.4f
    };
}

/// <summary>
/// 多智能体组配置，描述单个 Agent 的角色、特征、模型和系统提示词。
/// </summary>
public sealed class GroupAgentConfig
{
    /// <summary>智能体 ID</summary>
    public string AgentId { get; set; } = string.Empty;
    public string AgentName { get; set; } = string.Empty;
    public string SystemPrompt { get; set; } = string.Empty;
    public string DefaultEmotion { get; set; } = "neutral";

    /// <summary>人格特征向量</summary>
    public TraitsVector Traits { get; set; } = new();

    /// <summary>每轮最大发言次数</summary>
    public int MaxReplies { get; set; } = 1;

    /// <summary>此 Agent 可跳过</summary>
    public bool CanSkip { get; set; }
}
