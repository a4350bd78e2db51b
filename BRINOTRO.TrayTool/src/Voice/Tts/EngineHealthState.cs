namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>TTS engine health state for fallback selection.</summary>
public enum EngineHealthState
{
    /// <summary>Health not yet checked.</summary>
    Unknown,
    /// <summary>Engine is healthy and ready.</summary>
    Healthy,
    /// <summary>Engine is degraded.</summary>
    Degraded,
    /// <summary>Engine has failed.</summary>
    Failed
}
