using BRINOTRO.TrayTool.SpryClaw.Protocol;

namespace BRINOTRO.TrayTool.SpryClaw.Orchestration;

/// <summary>A chat event (started / delta / final / error / aborted) of one session.</summary>
public sealed record OcChatMessageEvent(
    string SessionKey,
    string? RunId,
    string? Chunk,
    object? Message,
    bool IsComplete,
    string? State,
    string? ErrorMessage,
    IReadOnlyList<object>? ToolStatus,
    string? SourceInstanceId = null) : SpryEvent;

/// <summary>A channel account's runtime pushed by the gateway.</summary>
public sealed record OcChannelStatusEvent(
    string ChannelType,
    string AccountId,
    OcChannelRuntimeSnapshot? Runtime) : SpryEvent;
