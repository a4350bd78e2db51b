/*
 * Records that carry chat data: a ChatMessage snapshot, a ChatSession bound to a window handle,
 * and a ChatContext bundle of recent messages, contact, platform and detected mood. Two sessions
 * count as one conversation by platform and contact name alone.
 */
namespace BRINOTRO.TrayTool.Bridge.Chat;

/// <summary>
/// 单条聊天消息快照
/// </summary>
public sealed record ChatMessage(
    string Sender,
    string Content,
    DateTime Timestamp,
    bool IsFromSelf,
    bool IsFromContact);

/// <summary>
/// 多平台聊天会话
/// </summary>
public sealed record ChatSession(
    SupportedPlatforms Platform,
    IntPtr WindowHandle,
    string ContactName,
    IReadOnlyList<ChatMessage> RecentMessages,
    IntPtr? InputBoxHandle,
    DateTime DetectedAt)
{
    /// <summary>
    /// Valid needs a nonzero window handle and a contact name that is not null, empty or
    /// whitespace.
    /// </summary>
    public bool IsValid => WindowHandle != IntPtr.Zero && !string.IsNullOrWhiteSpace(ContactName);

    public bool IsSameConversation(ChatSession other) =>
        other is not null && Platform == other.Platform && ContactName == other.ContactName;
}

/// <summary>
/// LLM 上下文包
/// </summary>
public sealed record ChatContext(
    IReadOnlyList<ChatMessage> RecentMessages,
    string ContactName,
    SupportedPlatforms Platform,
    MoodTag DetectedMood,
    string? ConversationGoal = null);
