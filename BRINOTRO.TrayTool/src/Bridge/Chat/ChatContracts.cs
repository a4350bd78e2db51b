/*
 * Chat contracts: per-platform detectors that claim a process by name and read a ChatSession from
 * a window handle, plus mood and reply-style tags and a flag set of platforms.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Bridge.Chat;

public interface IChatPlatformDetector
{
    SupportedPlatforms Platform { get; }

    bool CanHandle(string processName);

    Task<ChatSession> DetectAsync(nint hwnd, string processName, int maxMessages = 20, CancellationToken ct = default);
}

public enum MoodTag
{
    Casual = 0,
    Serious = 1,
    Emotional = 2,
    Transactional = 3,
    Unknown = 99,
}

public enum ReplyStyle
{
    Warm = 0,
    Professional = 1,
    Gentle = 2,
    Humorous = 3,
    Concise = 4,
    UserDefined = 99,
}

/// <summary>
/// Each value is a power of two so platforms combine with bitwise OR; None is 0.
/// </summary>
[Flags]
public enum SupportedPlatforms
{
    None = 0,
    WeChat = 1,
    QQ = 2,
    WeChatWeb = 4,
    Telegram = 8,
    Discord = 16,
    EnterpriseWeChat = 32,
    OfficeDoc = 64,
}
