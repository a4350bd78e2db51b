namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// Voice Control trigger mode: PTT only, Wake Word only, or both.
/// </summary>
public enum VoiceTriggerMode
{
    /// <summary>Use Push-To-Talk only</summary>
    PTT,

    /// <summary>Use wake-word listener only</summary>
    Wakeword,

    /// <summary>Use both PTT and wake-word simultaneously</summary>
    Both
}
