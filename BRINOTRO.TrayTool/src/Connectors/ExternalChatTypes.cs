namespace BRINOTRO.TrayTool.Connectors;

/// <summary>
/// 外部连接器聊天请求。
/// </summary>
public sealed class ExternalChatRequest
{
    /// <summary>
    /// 消息列表（system / user / assistant）。
    /// </summary>
    public List<ExternalChatMessage> Messages { get; init; } = [];

    /// <summary>
    /// 采样温度。null 表示使用默认值。
    /// </summary>
    public float? Temperature { get; init; }

    /// <summary>
    /// 是否自动注入情感提示。默认 true。
    /// </summary>
    public bool InjectEmotionPrompt { get; init; } = true;

    /// <summary>
    /// 附加系统提示后缀。
    /// </summary>
    public string? SystemPromptSuffix { get; init; }
}

/// <summary>
/// 外部连接器聊天消息（OpenAI 兼容格式）。
/// </summary>
public sealed record ExternalChatMessage(string Role, string Content);

/// <summary>
/// 流式聊天输出的分片数据。
/// </summary>
public sealed class ExternalChatChunk
{
    /// <summary>
    /// 纯文本内容。
    /// </summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// 本 chunk 携带的情感列表；无情感时为空集合。
    /// </summary>
    public IReadOnlyList<string> Emotions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 是否为流结束标记。
    /// </summary>
    public bool IsFinish { get; init; }
}
