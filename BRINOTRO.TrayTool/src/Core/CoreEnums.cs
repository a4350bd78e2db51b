/*
 * App-wide enums and string constants: run state, bridge init state, character emotion, service
 * status, UI mode, voice error codes and whisper card triggers.
 */
namespace BRINOTRO.TrayTool.Core;

/// <summary>
/// Initializing is the zero default.
/// </summary>
public enum AppRunState
{
    Initializing = 0,
    Standby = 1,
    Connecting = 2,
    Attaching = 3,
    Monitoring = 4,
    IpcLost = 5,
    Recovering = 6,
    Error = 7,
    ShuttingDown = 8,
}

public enum BridgeState
{
    NotInitialized = 0,
    Initializing = 1,
    Ready = 2,
    InitFailed = 3,
}

/// <summary>
/// Offline is 0, so an unset emotion is Offline and not Neutral.
/// </summary>
public enum CharacterEmotion
{
    Offline = 0,
    Neutral = 1,
    Happy = 2,
    Sad = 3,
    Angry = 4,
    Think = 5,
    Surprise = 6,
    React = 7,
    Talking = 8,
    Muted = 9,
}

/// <summary>
/// Lowercase string values, compared as literals.
/// </summary>
public static class ServiceStatus
{
    public const string Ok = "ok";
    public const string Degraded = "degraded";
    public const string Error = "error";
}

public enum UiMode
{
    Simple = 0,
    Professional = 1,
    Connect = 2,
}

/// <summary>
/// The codes are uppercase snake_case strings and are matched exactly.
/// </summary>
public static class VoiceErrorCode
{
    public const string MicUnavailable = "MIC_UNAVAILABLE";
    public const string MicPermission = "MIC_PERMISSION_DENIED";
    public const string SttCrash = "STT_ENGINE_CRASH";
    public const string SttTimeout = "STT_TIMEOUT";
    public const string NoBridge = "NO_IPC_BRIDGE";
    public const string LowConfidence = "LOW_CONFIDENCE";
    public const string Cancelled = "CANCELLED";
    public const string VadError = "VAD_ERROR";
}

public enum WhisperCardTrigger
{
    None = 0,
    PageDwellSummary = 1,
    FormDetected = 2,
    ChatAssist = 3,
    CronTaskCompleted = 4,
    DynamicRpaCompleted = 5,
    Custom = 6,
}
