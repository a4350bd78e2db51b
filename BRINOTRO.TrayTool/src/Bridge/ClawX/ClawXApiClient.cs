/*
 * Defines the data shapes for the ClawX side. Health, channels, tool calls and sessions are
 * immutable records. The chat message is a class: its identity and role are fixed at creation,
 * while its content and status flags can change afterwards.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Services;

namespace BRINOTRO.TrayTool.Bridge.ClawX;

// ── 数据模型 ──────────────────────────────────────────────────

public sealed record ClawXHealth(
    bool IsAlive,
    string Version,
    int UptimeSeconds,
    int ConnectedChannels,
    string OcGatewayStatus);

public sealed record ClawXChannel(
    string Id,
    string Type,
    string Name,
    string Status,
    string ErrorMessage);

public sealed record ToolCallInfo(
    string Id,
    string Name,
    string ArgumentsJson,
    string ResultJson,
    bool IsCompleted,
    long ElapsedMs);

public sealed class ClawXChatMessage
{
    /// <summary>
    /// Formatting a GUID with "N" gives 32 hex digits with no hyphens, and the range keeps the
    /// first 12 of them.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N")[..12];
    public ChatRole Role { get; init; }
    /// <summary>
    /// Content has a public setter, unlike Id and Role, so text can be replaced after the message
    /// exists.
    /// </summary>
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Uses local time rather than UTC.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;

    /// <summary>正在流式生成中</summary>
    public bool IsStreaming { get; set; }

    /// <summary>发送失败（连接不可用等）</summary>
    public bool IsFailed { get; set; }
    public string? FailReason { get; set; }

    /// <summary>使用的模型简称（Assistant 消息）</summary>
    public string? ModelLabel { get; init; }

    /// <summary>Tool 调用信息</summary>
    public ToolCallInfo? ToolCall { get; init; }
}

public sealed record ClawXSession(
    string Id,
    string Name,
    DateTime LastMessageAt,
    string LastMessagePreview);
