using System;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 麦克风试麦 - 频谱能量推送参数。
/// 每个音频帧触发一次。
/// </summary>
public sealed class MicLevelEventArgs : EventArgs
{
    /// <summary>每条频谱条的能量值 0.0 ~ 1.0（已按当前条数归一化）。</summary>
    public float[] Bars { get; init; } = Array.Empty<float>();

    /// <summary>原始 RMS 能量（0.0 ~ ~1.0），调试/日志用。</summary>
    public float RmsRaw { get; init; }

    /// <summary>是否被 VAD 判定为语音段（用于驱动「检测到说话」状态灯）。</summary>
    public bool IsSpeaking { get; init; }
}

/// <summary>
/// 语音识别结果推送参数（试麦 STT 触发）。
/// </summary>
public sealed class MicTestSttResultEventArgs : EventArgs
{
    /// <summary>识别文本（可为空 = 本次无识别结果，如静音/噪音）。</summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>置信度 0.0 ~ 1.0。</summary>
    public float Confidence { get; init; }

    /// <summary>使用的引擎名称（异常且无引擎时为 "unknown"）。</summary>
    public string Engine { get; init; } = string.Empty;

    /// <summary>本次触发是否成功（false = 无结果或 STT 异常）。</summary>
    public bool IsSuccess { get; init; }
}

/// <summary>试麦状态变化参数。</summary>
public sealed class MicTestStateEventArgs : EventArgs
{
    /// <summary>
    /// The state the service just switched to.
    /// </summary>
    public MicTestState State { get; init; }
    /// <summary>
    /// Optional text for the UI. It is null for plain Listening and Idle transitions, and set for
    /// Error and Recognizing.
    /// </summary>
    public string? Message { get; init; }
}
