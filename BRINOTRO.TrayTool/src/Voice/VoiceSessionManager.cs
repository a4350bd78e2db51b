/*
 * Tracks the single active voice session and supplies message ids and duplicate-id checks.
 * VoiceSessionManager is a process-wide singleton whose one lock guards the active session, the
 * msg_id counter and the dedup window together. BeginSession creates a session in the Recording
 * state, and MarkProcessing may move it to Processing. The session leaves the manager through
 * EndSession or CancelSession, after which CurrentState reports Idle.
 */
namespace BRINOTRO.TrayTool.Voice;

/// <summary>语音会话数据类。</summary>
public sealed class VoiceSession
{
    public string SessionId   { get; }
    /// <summary>
    /// Starts as Recording, and only code in this assembly can change it.
    /// </summary>
    public VoiceSessionState State { get; internal set; }
    public System.DateTime StartedAt { get; }
    public string Language    { get; }
    public string TriggerMode { get; }

    internal VoiceSession(string sessionId, string language, string triggerMode)
    {
        SessionId   = sessionId;
        Language    = language;
        TriggerMode = triggerMode;
        StartedAt   = System.DateTime.UtcNow;
        State       = VoiceSessionState.Recording;
    }
}

/// <summary>
/// 语音会话管理器（单例，同一时间仅有一个活跃会话）。
/// sessionId 格式：16 位十六进制字符（GUID 无横线截取）。
/// </summary>
public sealed class VoiceSessionManager
{
    /// <summary>
    /// The single instance is created eagerly, and the private constructor stops any other instance
    /// from being made.
    /// </summary>
    public static VoiceSessionManager Instance { get; } = new VoiceSessionManager();

    private VoiceSessionManager() { }

    private readonly object _lock = new object();
    private const int MsgIdWindowSize = 50;
    /// <summary>
    /// This queue and _msgIdSet together form a sliding window. The queue keeps arrival order for
    /// eviction, and the set gives fast lookup.
    /// </summary>
    private readonly Queue<string> _msgIdQueue = new Queue<string>(MsgIdWindowSize + 4);
    private readonly HashSet<string> _msgIdSet = new HashSet<string>();
    private int _msgSeq;
    private VoiceSession _active;

    // ── 属性 ─────────────────────────────────────

    public VoiceSession ActiveSession
    {
        get { lock (_lock) return _active; }
    }

    public VoiceSessionState CurrentState
    {
        // Reports Idle whenever there is no active session.
        get { lock (_lock) return _active?.State ?? VoiceSessionState.Idle; }
    }

    // ── 生命周期 ─────────────────────────────────────

    /// <summary>开始新会话（清空旧会话）。返回新创建的会话。</summary>
    public VoiceSession BeginSession(string language, string triggerMode)
    {
        lock (_lock)
        {
            _active = null; // 先清空旧会话
            // The id is the GUID in N format (32 hex digits, no hyphens) cut to its first 16. Any
            // previous session is dropped without being returned or marked.
            var id = System.Guid.NewGuid().ToString("N")[..16];
            _active = new VoiceSession(id, language, triggerMode);
            return _active;
        }
    }

    /// <summary>状态从录音切换到处理中。</summary>
    public void MarkProcessing()
    {
        lock (_lock)
        {
            // Only a Recording session moves to Processing. Other states, or no session at all,
            // are left as they are.
            if (_active?.State == VoiceSessionState.Recording)
                _active.State = VoiceSessionState.Processing;
        }
    }

    /// <summary>结束当前会话（正常完成）。返回结束的会话；给出 sessionId 而它已不是当前会话时返回 null。</summary>
    public VoiceSession EndSession(string? sessionId = null)
    {
        lock (_lock)
        {
            // With a sessionId, only that exact session is ended. A stale id, or any id when no
            // session is active, returns null and leaves the current session alone. With null,
            // whatever session is active is ended.
            if (sessionId != null && _active?.SessionId != sessionId) return null;
            var session = _active;
            _active = null;
            return session;
        }
    }

    /// <summary>取消当前会话。返回被取消的会话。</summary>
    public VoiceSession CancelSession()
    {
        lock (_lock)
        {
            var session = _active;
            // Unlike EndSession, this marks the cancelled session Idle before releasing it.
            if (session != null)
                session.State = VoiceSessionState.Idle;
            _active = null;
            return session;
        }
    }

    // ── 消息 ID ─────────────────────────────────────

    /// <summary>
    /// 生成 traytool 端唯一 msg_id。
    /// 格式：tray-{unix_ms}-{seq:D4}
    /// </summary>
    public string NextMsgId()
    {
        lock (_lock)
        {
            var ms  = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var seq = ++_msgSeq;
            // D4 pads the sequence to at least four digits, so sequence 7 gives tray-<ms>-0007.
            // From 10000 on, the number simply grows wider. The counter is shared by all callers
            // and never resets.
            return $"tray-{ms}-{seq:D4}";
        }
    }

    /// <summary>
    /// 判断 msgId 是否在最近的窗口内重复出现。
    /// 重复时返回 true 且不加入窗口。
    /// </summary>
    public bool IsDuplicateMsgId(string msgId)
    {
        // Null or empty ids are never treated as duplicates and are not recorded.
        if (string.IsNullOrEmpty(msgId)) return false;
        lock (_lock)
        {
            if (_msgIdSet.Contains(msgId)) return true;
            _msgIdSet.Add(msgId);
            _msgIdQueue.Enqueue(msgId);
            // Keeps the last 50 distinct ids. When the 51st is added, the oldest is evicted from
            // both collections, so a later repeat of that oldest id counts as new.
            if (_msgIdQueue.Count > MsgIdWindowSize)
            {
                var old = _msgIdQueue.Dequeue();
                _msgIdSet.Remove(old);
            }
            return false;
        }
    }

    /// <summary>返回当前会话的诊断信息字符串。</summary>
    public string GetDiagnosticInfo()
    {
        lock (_lock)
        {
            var s = _active;
            // Elapsed time is measured from StartedAt in UTC and shown in seconds to one decimal,
            // for example 12.3s.
            return s != null
                ? $"[VoiceSM] sessionId={s.SessionId} state={s.State} lang={s.Language} " +
                  $"trigger={s.TriggerMode} elapsed={(System.DateTime.UtcNow - s.StartedAt).TotalSeconds:F1}s"
                : "[VoiceSM] 当前无活跃会话";
        }
    }
}
