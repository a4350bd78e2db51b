/*
 * Event argument types for ClawX bridge notifications. They cover status transitions with an
 * optional reason, streamed chat chunks keyed by message id, complete received messages with an
 * optional session id, and per-channel status updates. All properties are init-only, so handlers
 * receive fixed values.
 */
using System.Windows;
using System.Windows.Threading;

namespace BRINOTRO.TrayTool.Bridge.ClawX;

// ── 事件参数 ──────────────────────────────────────────────────

public sealed class ClawXStatusChangedArgs : EventArgs
{
    public ClawXStatus OldStatus { get; init; }
    public ClawXStatus NewStatus { get; init; }
    public string? Reason { get; init; }
}

public sealed class ChatMessageChunkArgs : EventArgs
{
    public string MessageId { get; init; } = string.Empty;
    public string Chunk { get; init; } = string.Empty;
    public bool IsDone { get; init; }
}

public sealed class ChatMessageReceivedArgs : EventArgs
{
    /// <summary>
    /// null! gives no real default, so whoever raises the event must supply Message.
    /// </summary>
    public ClawXChatMessage Message { get; init; } = null!;
    public string? SessionId { get; init; }
}

public sealed class ChannelStatusChangedArgs : EventArgs
{
    public string ChannelId { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string? ErrorMsg { get; init; }
}
