/*
 * Sends voice-related messages over IPC without letting a send failure or delay reach the caller.
 * Each public method builds one typed payload, passes it with a message type string to SendAsync,
 * and then calls Log. SendAsync runs IpcClient.Send on a thread-pool task and swallows any
 * exception. Language, trigger mode, wakeword and thresholds come from the shared VoiceConfig and
 * are read at publish time, and user_voice_input takes its msg_id from the VoiceSessionManager
 * singleton. Each send is its own Task.Run, so two publishes made back to back have no guaranteed
 * delivery order.
 */
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 语音 IPC 发布者（负责所有语音相关 IPC 消息的 publish）。
/// publish 失败不阻塞语音主链路。
/// </summary>
public sealed class VoiceIpcPublisher
{
    private const string Tag = "[VoiceIPC]";
    /// <summary>
    /// Shared IPC client, on which Send can run from several thread-pool tasks at once, one per
    /// publish.
    /// </summary>
    private readonly IpcClient _ipc;
    /// <summary>
    /// Read again on every publish rather than copied at construction, so the values sent are the
    /// ones current at the time of each call.
    /// </summary>
    private readonly VoiceConfig _config;

    public VoiceIpcPublisher(IpcClient ipc, VoiceConfig config)
    {
        _ipc    = ipc;
        _config = config;
    }

    // ── 会话与状态 ─────────────────────────────────────────

    /// <summary>会话开始时发送 voice_input_start。</summary>
    public void PublishVoiceInputStart(string sessionId, string triggerMode)
    {
        var payload = new VoiceInputStartPayload
        {
            SessionId   = sessionId,
            TriggerMode = triggerMode,
            Language    = _config.Language
        };
        SendAsync("voice_input_start", payload);
        Log($"VoiceInputStart session={Short(sessionId)} mode={triggerMode} lang={_config.Language}");
    }

    /// <summary>会话结束时发送 voice_input_end。</summary>
    public void PublishVoiceInputEnd(string sessionId, int durationMs, bool recognized,
        string cancelledBy = null)
    {
        var payload = new VoiceInputEndPayload
        {
            SessionId   = sessionId,
            DurationMs  = durationMs,
            Recognized  = recognized,
            CancelledBy = cancelledBy
        };
        SendAsync("voice_input_end", payload);
        Log($"VoiceInputEnd session={Short(sessionId)} dur={durationMs}ms recognized={recognized}");
    }

    /// <summary>发送语音识别最终结果 user_voice_input。</summary>
    public void PublishUserVoiceInput(string sessionId, string text, float confidence, string sttEngine)
    {
        // Final recognition result. IsFinal is fixed to true, MsgId comes from the session
        // manager's shared counter, and Ts is the UTC send time in Unix milliseconds.
        var payload = new UserVoiceInputPayload
        {
            SessionId  = sessionId,
            Text       = text,
            IsFinal    = true,
            Confidence = confidence,
            Language   = _config.Language,
            SttEngine  = sttEngine,
            MsgId      = VoiceSessionManager.Instance.NextMsgId(),
            Ts         = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        SendAsync("user_voice_input", payload);
        Log($"UserVoiceInput session={Short(sessionId)} text=\"{Trunc(text, 30)}\" conf={confidence:F2} engine={sttEngine} isFinal=true");
    }

    /// <summary>会话失败时发送 voice_input_error。</summary>
    public void PublishVoiceInputError(string sessionId, string errorCode, string message,
        bool retryable = false)
    {
        var payload = new VoiceInputErrorPayload
        {
            SessionId = sessionId,
            ErrorCode = errorCode,
            Message   = message,
            Retryable = retryable
        };
        SendAsync("voice_input_error", payload);
        Log($"VoiceInputError session={Short(sessionId)} code={errorCode} msg={message}");
    }

    // ── 唤醒词 ─────────────────────────────────────────

    /// <summary>检测到唤醒词时发送 wakeword_triggered。</summary>
    public void PublishWakewordTriggered(string sessionId, string word, float confidence)
    {
        var payload = new WakewordTriggeredPayload
        {
            Word       = word,
            Confidence = confidence,
            SessionId  = sessionId
        };
        SendAsync("wakeword_triggered", payload);
        Log($"WakewordTriggered word=\"{word}\" conf={confidence:F2} session={Short(sessionId)}");
    }

    // ── 能力上报与健康检查 ─────────────────────────────────────

    /// <summary>发送能力上报 voice_capability_report。</summary>
    public void PublishCapabilityReport(bool micAvailable, string micDeviceName,
        string activeSttEngine, bool supportsVad, bool supportsWakeword,
        string supportedLangs = "zh-CN,en-US,ja-JP", string servicesJson = "{}")
    {
        // SttEngines is derived from the active engine alone. A null or empty name gives an empty
        // array, and any other name gives a one-element array holding it.
        var payload = new VoiceCapabilityReportPayload
        {
            MicAvailable    = micAvailable,
            MicDeviceName   = micDeviceName,
            ActiveSttEngine = activeSttEngine,
            SttEngines      = string.IsNullOrEmpty(activeSttEngine)
                              ? System.Array.Empty<string>()
                              : new[] { activeSttEngine },
            SupportsVad     = supportsVad,
            SupportsWakeword = supportsWakeword,
            SupportedLangs  = supportedLangs,
            Services        = servicesJson
        };
        SendAsync("voice_capability_report", payload);
        Log($"CapabilityReport mic={micAvailable} engine={activeSttEngine} vad={supportsVad} kws={supportsWakeword}");
    }

    /// <summary>发送健康检查 service_health_ping。</summary>
    public void PublishHealthPing(string pingId)
    {
        var payload = new ServiceHealthPingPayload
        {
            PingId   = pingId,
            SentAtMs = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        SendAsync("service_health_ping", payload);
        // Unlike the other publishes, health pings are logged only when DebugLog is set.
        if (_config.DebugLog) Log($"HealthPing pingId={Short(pingId)}");
    }

    // ── 就绪确认与配置下发 ─────────────────────────

    /// <summary>发送 trayTool 端语音就绪确认 voice_ready_ack。</summary>
    public void PublishVoiceReadyAck(long pingTs, bool traytoolVoiceReady, string activeSttEngine)
    {
        // Ok is always true. A null engine name becomes an empty string, and PingTs echoes the
        // caller's value next to this side's own send time in Ts.
        var payload = new VoiceReadyAckPayload
        {
            Ok                  = true,
            TraytoolVoiceReady  = traytoolVoiceReady,
            ActiveSttEngine     = activeSttEngine ?? string.Empty,
            PingTs              = pingTs,
            Ts                  = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        SendAsync("voice_ready_ack", payload);
        Log($"VoiceReadyAck traytoolReady={traytoolVoiceReady} engine={activeSttEngine} pingTs={pingTs}");
    }

    /// <summary>推送当前语音配置 voice_config_push。</summary>
    public void PublishVoiceConfigPush()
    {
        var payload = new VoiceConfigPushPayload
        {
            Language      = _config.Language,
            TriggerMode   = _config.TriggerMode.ToString().ToLowerInvariant(),
            Wakeword      = _config.Wakeword,
            MinConfidence = _config.MinConfidence,
            ShowInterim   = _config.ShowInterimResults
        };
        SendAsync("voice_config_push", payload);
        Log($"VoiceConfigPush lang={payload.Language} mode={payload.TriggerMode} ww=\"{payload.Wakeword}\"");
    }

    // ── 内部 ─────────────────────────────────────

    private void SendAsync<T>(string type, T payload) where T : class
    {
        // Returns at once and the caller never awaits the send. A slow or throwing IpcClient
        // therefore cannot hold up the voice path, and no failure is reported back.
        Task.Run(() =>
        {
            try
            {
                _ipc.Send(type, payload);
            }
            catch (System.Exception)
            {
                // IPC publish 失败不阻塞语音主链路
                _ = _config.DebugLog;
            }
        });
    }

    private void Log(string msg)
    {
        _ = _config.DebugLog;
    }

    /// <summary>
    /// Keeps the first 8 characters for log lines, so a 16-character session id 0123456789abcdef
    /// logs as 01234567. Ids of 8 or fewer characters are kept whole.
    /// </summary>
    private static string Short(string id)
        => id.Length > 8 ? id[..8] : id;

    /// <summary>
    /// Caps text at max characters plus an ellipsis. A 40-character text with max 30 becomes its
    /// first 30 characters followed by …, 31 characters in all.
    /// </summary>
    private static string Trunc(string text, int max = 30)
        => text.Length <= max ? text : text[..max] + "…";
}
