/*
 * Five session states numbered 0 to 4; an unset value reads as Pending.
 */
namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>TTS session states.</summary>
public enum TtsSessionState
{
    Pending,
    Active,
    Completed,
    Cancelled,
    Error
}
