namespace BRINOTRO.TrayTool.Voice;

/// <summary>Voice Control session state.</summary>
public enum VoiceSessionState
{
    /// <summary>Idle, no voice input.</summary>
    Idle,
    /// <summary>Recording user voice input.</summary>
    Recording,
    /// <summary>Processing recorded input (STT/VC pipeline).</summary>
    Processing
}
