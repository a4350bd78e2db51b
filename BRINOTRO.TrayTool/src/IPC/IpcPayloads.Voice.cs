namespace BRINOTRO.TrayTool.Core;

// Voice IPC payloads: what the voice input service, the health monitor and the voice-control router
// send to Unity (and the Unity requests they read), with the fields their callers set.
// UserVoiceInputPayload and VoiceReadyPayload are in IpcPayloads.cs.

/// <summary>voice_input_start：会话开始。</summary>
public sealed class VoiceInputStartPayload
{
    public string SessionId { get; set; } = string.Empty;
    public string TriggerMode { get; set; } = string.Empty;
    public string Language { get; set; } = string.Empty;
}

/// <summary>voice_input_end：会话结束（cancelledBy 为 null 表示正常结束）。</summary>
public sealed class VoiceInputEndPayload
{
    public string SessionId { get; set; } = string.Empty;
    public int DurationMs { get; set; }
    public bool Recognized { get; set; }
    public string? CancelledBy { get; set; }
}

/// <summary>voice_input_error：会话失败。</summary>
public sealed class VoiceInputErrorPayload
{
    public string SessionId { get; set; } = string.Empty;
    public string ErrorCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool Retryable { get; set; }
}

/// <summary>wakeword_triggered：唤醒词命中。</summary>
public sealed class WakewordTriggeredPayload
{
    public string Word { get; set; } = string.Empty;
    public float Confidence { get; set; }
    public string SessionId { get; set; } = string.Empty;
}

/// <summary>voice_capability_report：语音能力上报。</summary>
public sealed class VoiceCapabilityReportPayload
{
    public bool MicAvailable { get; set; }
    public string MicDeviceName { get; set; } = string.Empty;
    public string ActiveSttEngine { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty array, so a report that lists no engines still carries [] rather than
    /// null.
    /// </summary>
    public string[] SttEngines { get; set; } = [];
    public bool SupportsVad { get; set; }
    public bool SupportsWakeword { get; set; }
    public string SupportedLangs { get; set; } = string.Empty;
    /// <summary>后端名 JSON 文本（stt / vad / kws）。</summary>
    public string Services { get; set; } = "{}";
}

/// <summary>service_health_ping：TrayTool → Unity 心跳。</summary>
public sealed class ServiceHealthPingPayload
{
    public string PingId { get; set; } = string.Empty;
    /// <summary>
    /// Unity sends this value back as OriginalSentMs in service_health_pong.
    /// </summary>
    public long SentAtMs { get; set; }
}

/// <summary>service_health_pong：Unity 对心跳的回应，回带 pingId 与发送时间。</summary>
public sealed class ServiceHealthPongPayload
{
    public string PingId { get; set; } = string.Empty;
    /// <summary>
    /// Copy of the ping's SentAtMs, so the round trip needs only the tray's clock: sent at 1000 and
    /// pong read at 1045 gives 45 ms.
    /// </summary>
    public long OriginalSentMs { get; set; }
}

/// <summary>voice_ready_ack：TrayTool 对 voice_ready 的回应。</summary>
public sealed class VoiceReadyAckPayload
{
    public bool Ok { get; set; }
    public bool TraytoolVoiceReady { get; set; }
    public string ActiveSttEngine { get; set; } = string.Empty;
    public long PingTs { get; set; }
    public long Ts { get; set; }
}

/// <summary>voice_config_push：当前语音配置。</summary>
public sealed class VoiceConfigPushPayload
{
    public string Language { get; set; } = string.Empty;
    public string TriggerMode { get; set; } = string.Empty;
    public string Wakeword { get; set; } = string.Empty;
    public float MinConfidence { get; set; }
    public bool ShowInterim { get; set; }
}

/// <summary>voice_input_mute / voice_input_unmute（双向）。</summary>
public sealed class VoiceInputMutePayload
{
    /// <summary>
    /// Mute carries the direction of the change, so one type serves both voice_input_mute and
    /// voice_input_unmute.
    /// </summary>
    public bool Mute { get; set; }
    public string Source { get; set; } = string.Empty;
    public long Ts { get; set; }
}

/// <summary>mic_start_request：Unity 请求开始 PTT 录音。</summary>
public sealed class MicStartRequestPayload
{
    /// <summary>
    /// These defaults apply when the request omits a field: language zh-CN and MaxSecs 30.
    /// </summary>
    public string Language { get; set; } = "zh-CN";
    public int MaxSecs { get; set; } = 30;
}

/// <summary>mic_stop_request：Unity 请求结束（或取消）PTT 录音。</summary>
public sealed class MicStopRequestPayload
{
    public string SessionId { get; set; } = string.Empty;
    public bool Cancel { get; set; }
}

/// <summary>vc_command：L1 语音控制命令。</summary>
public sealed class VcCommandPayload
{
    public string CmdType { get; set; } = string.Empty;
    public string CmdName { get; set; } = string.Empty;
    /// <summary>
    /// Param is nullable, unlike the other strings here, so it can be absent altogether.
    /// </summary>
    public string? Param { get; set; }
    public string Source { get; set; } = string.Empty;
    public float Confidence { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string RuleId { get; set; } = string.Empty;
    /// <summary>
    /// VcCommandAckPayload names the command it answers by this id, in OrigMsgId.
    /// </summary>
    public string MsgId { get; set; } = string.Empty;
    public long Ts { get; set; }
}

/// <summary>vc_confirm_request：请求 Unity 显示确认气泡，回复为 vc_confirm_response。</summary>
public sealed class VcConfirmRequestPayload
{
    public string CmdSummary { get; set; } = string.Empty;
    public string CmdType { get; set; } = string.Empty;
    public string CmdName { get; set; } = string.Empty;
    public string? Param { get; set; }
    public float Confidence { get; set; }
    public int TimeoutSec { get; set; }
    /// <summary>
    /// Comes back as OrigMsgId in vc_confirm_response, and that is how the reply is tied to this
    /// request.
    /// </summary>
    public string MsgId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
}

/// <summary>vc_state_push：路由器状态。</summary>
public sealed class VcStatePushPayload
{
    public bool VcRouterEnabled { get; set; }
    public string ActiveRuleSet { get; set; } = string.Empty;
    public string LastRouteResult { get; set; } = string.Empty;
    public int RuleCount { get; set; }
    public long Ts { get; set; }
}

/// <summary>vc_action_plan：动作组合。</summary>
public sealed class VcActionPlanPayload
{
    public string PlanId { get; set; } = string.Empty;
    public string PlanName { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, never null, so a plan with no steps serializes as [].
    /// </summary>
    public List<ActionPlanStepPayload> Steps { get; set; } = [];
    public int StepIntervalMs { get; set; }
    public int TimeoutSec { get; set; }
    public string DonePhrase { get; set; } = string.Empty;
    public string TriggerText { get; set; } = string.Empty;
    public string MsgId { get; set; } = string.Empty;
}

/// <summary>动作组合中的一步。</summary>
public sealed class ActionPlanStepPayload
{
    public string CmdType { get; set; } = string.Empty;
    public string CmdName { get; set; } = string.Empty;
    public string? Param { get; set; }
    public int DelayMs { get; set; }
    /// <summary>
    /// A step read without an intensity gets 1.0 rather than 0.
    /// </summary>
    public float Intensity { get; set; } = 1.0f;
}

/// <summary>vc_personality_push：当前角色 Personality。</summary>
public sealed class VcPersonalityPushPayload
{
    public string ProfileId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public float TtsRate { get; set; }
    public float TtsVolume { get; set; }
    public string DefaultStyle { get; set; } = string.Empty;
}
