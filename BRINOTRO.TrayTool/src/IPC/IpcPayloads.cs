namespace BRINOTRO.TrayTool.Core;

// IPC payloads (namespace Core: callers name them Core.GatewayConfigPayload, Core.SettingsAckPayload).
// Sent by the tray, the CLI and the App; or received from the character app by IpcClient and
// UnitySettingsBridge. Other parts keep theirs in IpcPayloads.<Part>.cs, same namespace.

// ── tray → character app ──
public sealed class EmotionPayload { public string Tag { get; set; } = ""; public float Intensity { get; set; } public float Duration { get; set; } }
public sealed class SkinChangePayload { public string Path { get; set; } = ""; }
public sealed class AudioVolumePayload { public int Value { get; set; } }
/// <summary>
/// This is a positional record, unlike the classes around it: its properties come from the
/// constructor and are init-only.
/// </summary>
public sealed record ConnectorStatusPayload(string Connector, string State, string Error);
public sealed class UserVoiceInputPayload
{
    public string SessionId { get; set; } = ""; public string Text { get; set; } = ""; public bool IsFinal { get; set; }
    public float Confidence { get; set; } public string Language { get; set; } = ""; public string SttEngine { get; set; } = "";
    public string MsgId { get; set; } = ""; public long Ts { get; set; }
}
/// <summary>
/// Settings is a single string, so the whole settings object travels as one text field rather than
/// as nested fields.
/// </summary>
public sealed class SettingsPushPayload { public string Source { get; set; } = ""; public long Ts { get; set; } public string Settings { get; set; } = ""; }
public sealed class ResolutionApplyPayload { public int PresetIndex { get; set; } public string Label { get; set; } = ""; public int Width { get; set; } public int Height { get; set; } }
public sealed class GatewayConfigPayload
{
    public string PrimaryBackend { get; set; } = ""; public string PrimaryBaseUrl { get; set; } = ""; public string PrimaryModel { get; set; } = "";
    public string ApiKey { get; set; } = ""; public bool EnableFallback { get; set; } public string FallbackBackend { get; set; } = "";
    public string FallbackBaseUrl { get; set; } = ""; public string FallbackModel { get; set; } = ""; public float Temperature { get; set; }
    public int MaxTokens { get; set; } public float TopP { get; set; } public int MaxContextTurns { get; set; }
    public string SystemPrompt { get; set; } = ""; public float RequestTimeoutSec { get; set; } public bool EnableKeepAlive { get; set; }
}

// ── character app → tray ──
public sealed class ReadyPayload { public string? Version { get; set; } public string? UnityVersion { get; set; } }
public sealed class StateUpdatePayload
{
    public bool Visible { get; set; } public bool Muted { get; set; } public int Volume { get; set; }
    public string SkinId { get; set; } = ""; public string Emotion { get; set; } = "";
}
public sealed class WindowVisibilityPayload { public bool Visible { get; set; } }
public sealed class SkinChangedPayload { public string Id { get; set; } = ""; public string Name { get; set; } = ""; }
public sealed class SkinErrorPayload { public string Reason { get; set; } = ""; public string Path { get; set; } = ""; }
public sealed class CharacterClickPayload { public int X { get; set; } public int Y { get; set; } }
public sealed class VolumeStatePayload { public bool Muted { get; set; } public int Volume { get; set; } }
public sealed class AffectionUpdatePayload { public int Level { get; set; } public int Delta { get; set; } }
public sealed class VoiceReadyPayload
{
    /// <summary>
    /// Everything except VoiceEnabled and Ts is nullable, so a voice_ready without a trigger mode,
    /// language or IPC version still reads.
    /// </summary>
    public bool VoiceEnabled { get; set; } public string? TriggerMode { get; set; } public string? Lang { get; set; }
    public string? IpcVersion { get; set; } public long Ts { get; set; }
}
/// <summary>
/// OrigMsgId carries the MsgId of the vc_confirm_request being answered; Action is nullable and may
/// be absent.
/// </summary>
public sealed class VcConfirmResponsePayload { public string OrigMsgId { get; set; } = ""; public string? Action { get; set; } }
/// <summary>
/// Answers a vc_command by its MsgId.
/// </summary>
public sealed class VcCommandAckPayload { public string OrigMsgId { get; set; } = ""; public string? Result { get; set; } }
public sealed class AgentConfirmResponsePayload { public string TaskId { get; set; } = ""; public bool Confirmed { get; set; } }
public sealed class SettingsAckPayload { public bool Ok { get; set; } public long Ts { get; set; } public string? Message { get; set; } }
/// <summary>
/// Same fields as SettingsPushPayload, sent in the opposite direction.
/// </summary>
public sealed class SettingsSnapshotPayload { public string Source { get; set; } = ""; public long Ts { get; set; } public string Settings { get; set; } = ""; }
public sealed class GatewayStatusPayload
{
    public string State { get; set; } = ""; public string Backend { get; set; } = ""; public string Model { get; set; } = "";
    /// <summary>
    /// LatencyMs is a double, so fractional milliseconds are kept.
    /// </summary>
    public double LatencyMs { get; set; } public bool IsFallback { get; set; } public string? ErrorMsg { get; set; }
}
public sealed class GatewayConfigAckPayload { public bool Ok { get; set; } public string? Message { get; set; } }
public sealed class ResolutionAckPayload
{
    public bool Ok { get; set; } public int PresetIndex { get; set; } public string Label { get; set; } = ""; public int Width { get; set; }
    /// <summary>
    /// Echoes the applied preset and size; Message is the only nullable field.
    /// </summary>
    public int Height { get; set; } public float FontScale { get; set; } public string? Message { get; set; }
}

/// <summary>Content of the whisper card (AppState.WhisperCardPayload); never sent over IPC.</summary>
public sealed class WhisperCardPayload
{
    public string Title { get; set; } = ""; public string Description { get; set; } = "";
    public string PrimaryAction { get; set; } = ""; public string SecondaryAction { get; set; } = "";
    public string CustomMessage { get; set; } = "";
    /// <summary>
    /// The callbacks are delegates, which a serialized message cannot carry.
    /// </summary>
    public Action? OnPrimary { get; set; } public Action? OnSecondary { get; set; }
}
