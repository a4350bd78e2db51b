/*
 * Holds one lazily created, process-wide instance of the tray tool's runtime state, which other
 * code reads and writes through properties and watches through PropertyChanged. Nearly every
 * writable property routes its setter through Set, which compares and stores under one lock and
 * then raises PropertyChanged outside it, using the calling property's name. Read-only properties
 * such as IsOperational or IsSapReady are computed on each read from the stored fields and raise
 * no events of their own. A few members differ: Volume and AffectionLevel clamp,
 * CanvasRouteLogEnabled starts or stops the canvas route logger, and the QR counter uses
 * Interlocked with hand-raised notifications. The two records at the end are immutable rows
 * carried by AvailableSkins and ActiveCronTasks.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Core;

/// <summary>
/// 应用全局共享状态，作为 MVVM 风格的状态中心。
/// 遵循 <see cref="INotifyPropertyChanged"/> 契约，属性变更会自动触发通知。
/// 线程安全：通过 lock 保护 <see cref="Set{T}"/>，可被多线程并发调用。
/// </summary>
public sealed class AppState : INotifyPropertyChanged
{
    /// <summary>
    /// 全局单例实例。
    /// </summary>
    public static AppState Instance => _lazy.Value;

    /// <summary>
    /// 字段更新锁，确保 <see cref="Set{T}"/> 在多线程环境下不会丢失写入或竞态。
    /// </summary>
    private readonly object _lock = new();

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    // ===== 字段 =====

    /// <summary>当前运行状态。</summary>
    private AppRunState _runState;

    /// <summary>Unity 进程 PID，-1 表示未启动。</summary>
    private int _unityProcessId = -1;

    /// <summary>Unity 可视化窗口是否可见。</summary>
    private bool _unityVisible;

    /// <summary>当前分辨率预设索引；-1 表示未通过预设发送过分辨率。</summary>
    private int _resolutionPresetIndex = -1;

    /// <summary>
    /// 当前角色情绪状态。
    /// </summary>
    private CharacterEmotion _emotion;

    /// <summary>当前皮肤 ID。</summary>
    private string _currentSkinId = string.Empty;

    /// <summary>当前皮肤显示名称。</summary>
    private string _currentSkinName = string.Empty;

    /// <summary>全局静音状态。</summary>
    private bool _isMuted;

    /// <summary>全局音量 0-100，UI 默认 100。</summary>
    private int _volume = 100;

    /// <summary>当前好感度等级 0-100。</summary>
    private int _affectionLevel;

    /// <summary>IPC 管道是否已连通。</summary>
    private bool _ipcConnected;

    /// <summary>最后一次收到 PONG 的时间（用于探活）。</summary>
    private DateTime _lastPongTime = DateTime.MinValue;

    /// <summary>Unity 端上报的 IPC 协议版本号。</summary>
    private string _unityIpcVersion = string.Empty;

    /// <summary>当前重启尝试次数。</summary>
    private int _restartAttempts;

    /// <summary>最近一次重启的时间。</summary>
    private DateTime _lastRestartTime = DateTime.MinValue;

    /// <summary>可用皮肤列表。</summary>
    private List<SkinEntry> _availableSkins = new();

    /// <summary>上一条皮肤错误信息。</summary>
    private string _lastSkinError = string.Empty;

    /// <summary>最近一次点击位置。</summary>
    private (int, int) _lastClickPos = (0, 0);

    // ----- 语音相关字段 -----

    /// <summary>Unity 端是否已请求启用语音交互。</summary>
    private bool _unityVoiceEnabled;

    /// <summary>握手是否已完成。</summary>
    private bool _voiceHandshakeCompleted;

    /// <summary>握手 RTT（毫秒）；-1 表示尚未测量。</summary>
    private float _voiceHandshakeRttMs = -1f;

    /// <summary>当前触发模式：ptt / wakeword / hybrid。</summary>
    private string _unityVoiceTriggerMode = string.Empty;

    /// <summary>PTT 按键是否正在按下。</summary>
    private bool _isPttHeld;

    /// <summary>语音录制是否正在进行中。</summary>
    private bool _isRecordingActive;

    /// <summary>上一次唤醒词是否刚触发。</summary>
    private bool _wakewordJustTriggered;

    /// <summary>最近检测到的唤醒词（空串表示未触发）。</summary>
    private string _lastWakeword = string.Empty;

    /// <summary>语音 WebSocket 当前会话 ID。</summary>
    private string _activeVoiceSessionId = string.Empty;

    /// <summary>语音服务当前状态摘要文本。</summary>
    private string _voiceServiceStatus = string.Empty;

    /// <summary>语音控制主开关。</summary>
    private bool _voiceControlEnabled;

    /// <summary>唤醒词功能开关（独立于语音控制主开关）。</summary>
    private bool _wakewordEnabled;

    /// <summary>是否被 Unity UI 远程静音。</summary>
    private bool _voiceInputMutedByUnity;

    /// <summary>百度 ASR 已用字符数。</summary>
    private long _baiduUsageChars;

    /// <summary>百度 ASR 配额上限。</summary>
    private long _baiduUsageQuota = 1000L;

    /// <summary>声控意图路由器。</summary>
    private Voice.VcIntentRouter? _vcRouter;

    /// <summary>语音输入服务引用。</summary>
    [JsonIgnore]
    public Voice.VoiceInputService? VoiceService { get; set; }

    /// <summary>声控意图路由器。</summary>
    public Voice.VcIntentRouter? VcRouter
    {
        get => _vcRouter;
        // Unlike the plain auto properties VoiceService, TtsOutputServiceRef and BranchListener,
        // this reference goes through Set, so replacing the router raises PropertyChanged for
        // "VcRouter". Assigning the same instance again raises nothing.
        set => Set(ref _vcRouter, value);
    }

    /// <summary>授权状态；初始为未知。</summary>
    private Auth.LicenseStatus _licenseStatus;

    /// <summary>三层桥接总状态。</summary>
    private BridgeState _bridgeState;

    /// <summary>ClawX 运行状态；默认未运行。</summary>
    private Bridge.ClawX.ClawXStatus _clawXStatus = Bridge.ClawX.ClawXStatus.NotRunning;

    /// <summary>RPA 管理器运行状态。</summary>
    private Bridge.Rpa.RpaManagerState _rpaState;

    /// <summary>当前 Agent 任务 ID。</summary>
    private string _activeAgentTaskId = string.Empty;

    /// <summary>当前任务的编排器实例 ID。</summary>
    private string _activeAgentOrchestratorId = string.Empty;

    /// <summary>全局 Agent 已完成任务数。</summary>
    private int _agentCompletedTaskCount;

    /// <summary>全局 Agent 累计获得好感度。</summary>
    private int _agentTotalAffectionEarned;

    /// <summary>OC指挥官状态。</summary>
    private SpryClaw.Orchestration.SpryClawXStatus _spryClawXStatus;

    /// <summary>OC指挥官当前活跃任务数。</summary>
    private int _spryClawXActiveSessions;

    /// <summary>OC指挥官最后错误信息。</summary>
    private string _spryClawXLastError = string.Empty;

    /// <summary>画布路由日志是否启用。</summary>
    private bool _canvasRouteLogEnabled;

    /// <summary>估算系统连接器状态。</summary>
    private Connectors.ConnectorStatus _sapStatus;

    /// <summary>AIRI 连接器状态。</summary>
    private Connectors.ConnectorStatus _airiStatus;

    /// <summary>估算系统最后错误信息。</summary>
    private string _sapLastError = string.Empty;

    /// <summary>AIRI 最后错误信息。</summary>
    private string _airiLastError = string.Empty;

    /// <summary>二维码刷新次数（达阈值解锁 O1 标签页）。</summary>
    private int _qrRefreshCount;

    /// <summary>TTS 引擎健康报告。</summary>
    private string _ttsEngineHealthReport = string.Empty;

    /// <summary>TextToSpeechService 引用。</summary>
    [JsonIgnore]
    public object? TtsOutputServiceRef { get; set; }

    /// <summary>mcpFox 是否可用。</summary>
    private bool _mcpFoxAvailable;

    /// <summary>mcpFox 版本号。</summary>
    private string _mcpFoxVersion = string.Empty;

    /// <summary>当前聊天窗口联系人名。</summary>
    private string _chatWindowContactName = string.Empty;

    /// <summary>当前聊天窗口平台（飞书/滴答清单/邮件/钉钉）。</summary>
    private string _chatWindowPlatform = string.Empty;

    /// <summary>当前活跃 Cron 任务列表。</summary>
    private IReadOnlyList<Core.RpaCronTaskSummary> _activeCronTasks = Array.Empty<Core.RpaCronTaskSummary>();

    /// <summary>Cron 任务总数。</summary>
    private int _totalCronTaskCount;

    /// <summary>网页小灵灵桥是否已启用。</summary>
    private bool _webCompanionEnabled;

    /// <summary>当前飞出卡的窗种；<see cref="WhisperCard"/> 按此切换显示。</summary>
    private WhisperCardTrigger _whisperCardTrigger;

    /// <summary>当前飞出卡的载荷。</summary>
    private WhisperCardPayload? _whisperCardPayload;

    // ===== 公开属性：每个属性 setter 均调用 Set<T>(ref field, value) =====

    /// <summary>当前运行状态。</summary>
    public AppRunState RunState
    {
        get => _runState;
        // IsOperational and IsIpcReady are computed from this value, but Set raises only
        // "RunState". A listener that shows either derived flag must re-read it when this name
        // arrives.
        set => Set(ref _runState, value);
    }

    /// <summary>Unity 进程 PID。</summary>
    public int UnityProcessId
    {
        get => _unityProcessId;
        // The field starts at -1, and IsUnityRunning is true only for values above zero, so both
        // -1 and 0 count as not running.
        set => Set(ref _unityProcessId, value);
    }

    /// <summary>Unity 可视化窗口是否可见。</summary>
    public bool UnityVisible
    {
        get => _unityVisible;
        set => Set(ref _unityVisible, value);
    }

    /// <summary>当前分辨率预设索引。</summary>
    public int ResolutionPresetIndex
    {
        get => _resolutionPresetIndex;
        // No range check is made. Any int is stored, and -1 keeps its starting meaning that no
        // preset has been sent.
        set => Set(ref _resolutionPresetIndex, value);
    }

    /// <summary>
    /// 当前角色情绪状态。
    /// </summary>
    public CharacterEmotion Emotion
    {
        get => _emotion;
        // The field has no initializer, so the emotion starts at the enum's zero value until
        // something assigns it.
        set => Set(ref _emotion, value);
    }

    /// <summary>当前皮肤 ID。</summary>
    public string CurrentSkinId
    {
        get => _currentSkinId;
        set => Set(ref _currentSkinId, value);
    }

    /// <summary>当前皮肤显示名称。</summary>
    public string CurrentSkinName
    {
        get => _currentSkinName;
        set => Set(ref _currentSkinName, value);
    }

    /// <summary>全局静音状态。</summary>
    public bool IsMuted
    {
        get => _isMuted;
        // Muting is kept separate from Volume. Toggling this flag leaves the stored volume
        // unchanged, so unmuting returns to the previous level.
        set => Set(ref _isMuted, value);
    }

    /// <summary>全局音量 0-100，UI 默认 100。</summary>
    public int Volume
    {
        get => _volume;
        // Clamping happens before Set, so the comparison uses the clamped value. For example,
        // assigning 150 while the volume is already 100 stores 100 and raises no event, and
        // assigning -20 stores 0.
        set => Set(ref _volume, Math.Clamp(value, 0, 100));
    }

    /// <summary>当前好感度等级 0-100。</summary>
    public int AffectionLevel
    {
        get => _affectionLevel;
        // Works the same way as Volume. Assigning 130 stores 100 and -5 stores 0, and an event is
        // raised only if the clamped result differs from the current level.
        set => Set(ref _affectionLevel, Math.Clamp(value, 0, 100));
    }

    /// <summary>IPC 管道是否已连通。</summary>
    public bool IpcConnected
    {
        get => _ipcConnected;
        // IsIpcReady also needs RunState to be Monitoring, so setting this flag to true alone does
        // not make the pipe count as ready.
        set => Set(ref _ipcConnected, value);
    }

    /// <summary>最后一次收到 PONG 的时间。</summary>
    public DateTime LastPongTime
    {
        get => _lastPongTime;
        // DateTime.MinValue is the starting value and means no PONG has been recorded. Equality
        // compares the stored ticks, so writing the same timestamp twice raises one event at most.
        set => Set(ref _lastPongTime, value);
    }

    /// <summary>Unity 端上报的 IPC 协议版本号。</summary>
    public string UnityIpcVersion
    {
        get => _unityIpcVersion;
        set => Set(ref _unityIpcVersion, value);
    }

    /// <summary>当前重启尝试次数。</summary>
    public int RestartAttempts
    {
        get => _restartAttempts;
        // The count is stored as given, with no clamp or auto-reset. Incrementing and resetting
        // are left to the caller.
        set => Set(ref _restartAttempts, value);
    }

    /// <summary>最近一次重启的时间。</summary>
    public DateTime LastRestartTime
    {
        get => _lastRestartTime;
        set => Set(ref _lastRestartTime, value);
    }

    /// <summary>可用皮肤列表。</summary>
    public List<SkinEntry> AvailableSkins
    {
        get => _availableSkins;
        // The default comparer uses reference equality for List<T>. Changing the current list in
        // place and assigning it back raises no event, while assigning a new list raises one even
        // when the contents are the same.
        set => Set(ref _availableSkins, value);
    }

    /// <summary>上一条皮肤错误信息。</summary>
    public string LastSkinError
    {
        get => _lastSkinError;
        set => Set(ref _lastSkinError, value);
    }

    /// <summary>最近一次点击位置。</summary>
    public (int, int) LastClickPos
    {
        get => _lastClickPos;
        // Value tuples compare element by element. Assigning (10, 20) while (10, 20) is already
        // stored raises nothing.
        set => Set(ref _lastClickPos, value);
    }

    // ----- 语音相关属性 -----

    /// <summary>Unity 端是否已请求启用语音交互。</summary>
    public bool UnityVoiceEnabled
    {
        get => _unityVoiceEnabled;
        set => Set(ref _unityVoiceEnabled, value);
    }

    /// <summary>握手是否已完成。</summary>
    public bool VoiceHandshakeCompleted
    {
        get => _voiceHandshakeCompleted;
        set => Set(ref _voiceHandshakeCompleted, value);
    }

    /// <summary>握手 RTT 测量值（毫秒）；-1 表示尚未测量。</summary>
    public float VoiceHandshakeRttMs
    {
        get => _voiceHandshakeRttMs;
        // The value -1 is the starting sentinel for not yet measured. No clamp is applied, so
        // callers must keep real measurements at zero or above for the sentinel to stay distinct.
        set => Set(ref _voiceHandshakeRttMs, value);
    }

    /// <summary>当前触发模式：ptt / wakeword / hybrid。</summary>
    public string UnityVoiceTriggerMode
    {
        get => _unityVoiceTriggerMode;
        // The string is stored as given. Nothing here checks that it is one of the three listed
        // modes, and an empty string is the starting state.
        set => Set(ref _unityVoiceTriggerMode, value);
    }

    /// <summary>PTT 按键是否正在按下。</summary>
    public bool IsPttHeld
    {
        get => _isPttHeld;
        set => Set(ref _isPttHeld, value);
    }

    /// <summary>语音录制是否正在进行中。</summary>
    public bool IsRecordingActive
    {
        get => _isRecordingActive;
        // This flag is independent of IsPttHeld. Set never links the two, so whatever drives
        // recording must update each one.
        set => Set(ref _isRecordingActive, value);
    }

    /// <summary>上一次唤醒词是否刚触发。</summary>
    public bool WakewordJustTriggered
    {
        get => _wakewordJustTriggered;
        set => Set(ref _wakewordJustTriggered, value);
    }

    /// <summary>最近一次检测到的唤醒词。</summary>
    public string LastWakeword
    {
        get => _lastWakeword;
        // An empty string means no wake word has been detected. Setting WakewordJustTriggered does
        // not change this value.
        set => Set(ref _lastWakeword, value);
    }

    /// <summary>语音 WebSocket 当前会话 ID。</summary>
    public string ActiveVoiceSessionId
    {
        get => _activeVoiceSessionId;
        // An empty string means no active session. String equality is by value, so re-assigning
        // the same ID raises no event.
        set => Set(ref _activeVoiceSessionId, value);
    }

    /// <summary>语音服务当前状态摘要文本。</summary>
    public string VoiceServiceStatus
    {
        get => _voiceServiceStatus;
        set => Set(ref _voiceServiceStatus, value);
    }

    /// <summary>
    /// 语音控制主开关。仅运行期状态（JSON 不持久化）。
    /// </summary>
    [JsonIgnore]
    public bool VoiceControlEnabled
    {
        get => _voiceControlEnabled;
        // JsonIgnore keeps this flag out of System.Text.Json output for this object, so it only
        // exists while the process runs and starts false each time.
        set => Set(ref _voiceControlEnabled, value);
    }

    /// <summary>唤醒词功能开关（独立于语音控制主开关）。仅运行期状态。</summary>
    [JsonIgnore]
    public bool WakewordEnabled
    {
        get => _wakewordEnabled;
        // This flag is stored on its own. Turning VoiceControlEnabled off does not change it here.
        set => Set(ref _wakewordEnabled, value);
    }

    /// <summary>是否被 Unity UI 远程静音。</summary>
    public bool VoiceInputMutedByUnity
    {
        get => _voiceInputMutedByUnity;
        // This is a separate flag from IsMuted. Setting one does not touch the other.
        set => Set(ref _voiceInputMutedByUnity, value);
    }

    /// <summary>百度 ASR 已用字符数。</summary>
    public long BaiduUsageChars
    {
        get => _baiduUsageChars;
        // No relation to BaiduUsageQuota is enforced here, so the used count can be stored above
        // the quota.
        set => Set(ref _baiduUsageChars, value);
    }

    /// <summary>百度 ASR 配额上限。</summary>
    public long BaiduUsageQuota
    {
        get => _baiduUsageQuota;
        // The quota starts at 1000 and can be replaced by any long, including zero or a negative
        // value.
        set => Set(ref _baiduUsageQuota, value);
    }

    // ----- 派生属性 -----

    /// <summary>Unity 进程是否已启动（PID > 0）。</summary>
    public bool IsUnityRunning => UnityProcessId > 0;

    /// <summary>当前是否处于可操作状态（就绪或监控中）。</summary>
    public bool IsOperational => RunState is AppRunState.Standby or AppRunState.Monitoring;

    /// <summary>IPC 管道是否就绪（已启动监控且已连通）。</summary>
    public bool IsIpcReady => RunState == AppRunState.Monitoring && IpcConnected;

    /// <summary>授权状态（初始 Unknown）。</summary>
    public Auth.LicenseStatus LicenseStatus
    {
        get => _licenseStatus;
        // IsLicensed is true for Valid, SoftWarning and Offline and false for every other status.
        // A status change raises only "LicenseStatus", not "IsLicensed".
        set => Set(ref _licenseStatus, value);
    }

    /// <summary>当前是否已获得合法授权。</summary>
    public bool IsLicensed => _licenseStatus is Auth.LicenseStatus.Valid or Auth.LicenseStatus.SoftWarning
        or Auth.LicenseStatus.Offline;

    /// <summary>三层桥接总状态。</summary>
    public BridgeState BridgeState
    {
        get => _bridgeState;
        // IsBridgeReady is true only when this value is BridgeState.Ready. The field starts at the
        // enum's zero value.
        set => Set(ref _bridgeState, value);
    }

    /// <summary>RPA 管理器运行状态。</summary>
    public Bridge.Rpa.RpaManagerState RpaState
    {
        get => _rpaState;
        // IsRpaReady checks for RpaManagerState.Ready and is recomputed on every read.
        set => Set(ref _rpaState, value);
    }

    /// <summary>当前 Agent 任务 ID。</summary>
    public string ActiveAgentTaskId
    {
        get => _activeAgentTaskId;
        // An empty string is the starting value. The ID is stored independently of
        // ActiveAgentOrchestratorId, so two assignments raise two events.
        set => Set(ref _activeAgentTaskId, value);
    }

    /// <summary>当前任务的编排器实例 ID。</summary>
    public string ActiveAgentOrchestratorId
    {
        get => _activeAgentOrchestratorId;
        set => Set(ref _activeAgentOrchestratorId, value);
    }

    /// <summary>全局 Agent 已完成任务数。</summary>
    public int AgentCompletedTaskCount
    {
        get => _agentCompletedTaskCount;
        // Stored as given, with no increment helper or overflow guard. Callers do the counting.
        set => Set(ref _agentCompletedTaskCount, value);
    }

    /// <summary>全局 Agent 累计获得好感度。</summary>
    public int AgentTotalAffectionEarned
    {
        get => _agentTotalAffectionEarned;
        set => Set(ref _agentTotalAffectionEarned, value);
    }

    /// <summary>桥接是否已就绪（派生属性）。</summary>
    [JsonIgnore]
    public bool IsBridgeReady => _bridgeState == BridgeState.Ready;

    /// <summary>RPA 管理器是否已就绪（派生属性）。</summary>
    [JsonIgnore]
    public bool IsRpaReady => _rpaState == Bridge.Rpa.RpaManagerState.Ready;

    /// <summary>ClawX 运行状态。</summary>
    public Bridge.ClawX.ClawXStatus ClawXStatus
    {
        get => _clawXStatus;
        // The field is set to NotRunning in its declaration rather than left at the enum's zero
        // value. IsClawXConnected is true only for Connected.
        set => Set(ref _clawXStatus, value);
    }

    /// <summary>ClawX 是否已连接（派生属性）。</summary>
    [JsonIgnore]
    public bool IsClawXConnected => _clawXStatus == Bridge.ClawX.ClawXStatus.Connected;

    /// <summary>OC指挥官状态。</summary>
    public SpryClaw.Orchestration.SpryClawXStatus SpryClawXStatus
    {
        get => _spryClawXStatus;
        // IsSpryClawXConnected compares against Connected only. Every other status counts as not
        // connected.
        set => Set(ref _spryClawXStatus, value);
    }

    /// <summary>OC指挥官当前活跃任务数。</summary>
    public int SpryClawXActiveSessions
    {
        get => _spryClawXActiveSessions;
        // Any int is stored, negative values included. No relation to the status is enforced.
        set => Set(ref _spryClawXActiveSessions, value);
    }

    /// <summary>OC指挥官最后错误信息。</summary>
    public string SpryClawXLastError
    {
        get => _spryClawXLastError;
        set => Set(ref _spryClawXLastError, value);
    }

    /// <summary>OC指挥官是否已连接（派生属性）。</summary>
    [JsonIgnore]
    public bool IsSpryClawXConnected => _spryClawXStatus == SpryClaw.Orchestration.SpryClawXStatus.Connected;

    /// <summary>多 OC 分支监听器。</summary>
    [JsonIgnore]
    public SpryClaw.MultiOc.OcBranchListener? BranchListener { get; set; }

    /// <summary>画布路由日志开关；切换时启动或停止路由日志记录。</summary>
    public bool CanvasRouteLogEnabled
    {
        get => _canvasRouteLogEnabled;
        set
        {
            // This early exit means assigning the current value never calls Start or Stop on the
            // logger again.
            if (_canvasRouteLogEnabled == value)
            {
                return;
            }
            // The change notification is raised inside Set, before the logger is started or
            // stopped. A listener that reacts to "CanvasRouteLogEnabled" therefore runs before the
            // logger has switched over.
            Set(ref _canvasRouteLogEnabled, value);
            if (value)
            {
                // Returning here keeps Stop from running right after Start when the new value is
                // true.
                UI.Canvas.CanvasRouteLogger.Instance.Start();
                return;
            }
            UI.Canvas.CanvasRouteLogger.Instance.Stop();
        }
    }

    /// <summary>是否处于开发者模式（读取当前配置）。</summary>
    [JsonIgnore]
    public bool IsDevMode => Config.ConfigurationManager.Instance.Current.General.IsDevMode;

    /// <summary>估算系统连接器状态。</summary>
    public Connectors.ConnectorStatus SapStatus
    {
        get => _sapStatus;
        // IsSapReady is true for both Connected and Live. Any other status counts as not ready.
        set => Set(ref _sapStatus, value);
    }

    /// <summary>估算系统最后错误信息。</summary>
    public string SapLastError
    {
        get => _sapLastError;
        // The error text is stored apart from SapStatus. A status change does not clear it.
        set => Set(ref _sapLastError, value);
    }

    /// <summary>估算系统是否已就绪（Connected 或 Live）。</summary>
    [JsonIgnore]
    public bool IsSapReady => _sapStatus is Connectors.ConnectorStatus.Connected or Connectors.ConnectorStatus.Live;

    /// <summary>AIRI 连接器状态。</summary>
    public Connectors.ConnectorStatus AiriStatus
    {
        get => _airiStatus;
        // IsAiriReady uses the same Connected-or-Live rule as the estimation connector.
        set => Set(ref _airiStatus, value);
    }

    /// <summary>AIRI 最后错误信息。</summary>
    public string AiriLastError
    {
        get => _airiLastError;
        set => Set(ref _airiLastError, value);
    }

    /// <summary>AIRI 是否已就绪（Connected 或 Live）。</summary>
    [JsonIgnore]
    public bool IsAiriReady => _airiStatus is Connectors.ConnectorStatus.Connected or Connectors.ConnectorStatus.Live;

    /// <summary>二维码刷新次数。</summary>
    [JsonIgnore]
    public int QrRefreshCount => _qrRefreshCount;

    /// <summary>二维码刷新次数解锁阈值。</summary>
    public const int QrRefreshUnlockThreshold = 5;

    /// <summary>O1 标签页是否已解锁（到达阈值后置 true）。</summary>
    [JsonIgnore]
    public bool LfvTabUnlocked { get; private set; }

    /// <summary>二维码刷新次数累加，到 <see cref="QrRefreshUnlockThreshold"/> 时触发 O1 标签页解锁事件。</summary>
    public void IncrementQrRefreshCount()
    {
        // Interlocked.Increment returns the value after the increment, so concurrent calls each
        // get a distinct count. For example, the fifth call gets 5.
        var newValue = System.Threading.Interlocked.Increment(ref _qrRefreshCount);
        // With a threshold of 5, the call that returns 5 sets the unlock flag. Later calls see the
        // flag already true and skip this block, so the count can keep growing without
        // re-announcing the unlock.
        if (!LfvTabUnlocked && newValue >= QrRefreshUnlockThreshold)
        {
            LfvTabUnlocked = true;
            // This event is raised by hand because LfvTabUnlocked has a private auto setter that
            // does not go through Set.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LfvTabUnlocked)));
        }
        // Raised on every call, even after the unlock, and after the unlock event when both occur.
        // Subscribers see "LfvTabUnlocked" before "QrRefreshCount".
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(QrRefreshCount)));
    }

    /// <summary>TTS 引擎健康报告。</summary>
    [JsonIgnore]
    public string TtsEngineHealthReport
    {
        get => _ttsEngineHealthReport;
        // JsonIgnore keeps this report text out of System.Text.Json output for this object. The
        // text is stored as given.
        set => Set(ref _ttsEngineHealthReport, value);
    }

    /// <summary>mcpFox 是否可用。</summary>
    public bool McpFoxAvailable
    {
        get => _mcpFoxAvailable;
        set => Set(ref _mcpFoxAvailable, value);
    }

    /// <summary>mcpFox 版本号。</summary>
    public string McpFoxVersion
    {
        get => _mcpFoxVersion;
        // An empty string is the starting value. The version is stored independently of
        // McpFoxAvailable.
        set => Set(ref _mcpFoxVersion, value);
    }

    /// <summary>当前聊天窗口联系人名。</summary>
    public string ChatWindowContactName
    {
        get => _chatWindowContactName;
        // IsChatWindowActive is true whenever this name is non-empty. Clearing it to an empty
        // string or null marks the chat window inactive, whatever ChatWindowPlatform holds.
        set => Set(ref _chatWindowContactName, value);
    }

    /// <summary>当前聊天窗口平台（飞书/滴答清单/邮件/钉钉）。</summary>
    public string ChatWindowPlatform
    {
        get => _chatWindowPlatform;
        // The platform text is free-form, and nothing checks it against the platforms listed in
        // the summary.
        set => Set(ref _chatWindowPlatform, value);
    }

    /// <summary>聊天窗口是否活跃（派生属性）。</summary>
    [JsonIgnore]
    public bool IsChatWindowActive => !string.IsNullOrEmpty(_chatWindowContactName);

    /// <summary>当前活跃 Cron 任务列表。</summary>
    public IReadOnlyList<RpaCronTaskSummary> ActiveCronTasks
    {
        get => _activeCronTasks;
        // The field starts as an empty array, not null. The default comparer falls back to
        // reference equality for arrays and lists, so a new list with the same rows still raises
        // an event.
        set => Set(ref _activeCronTasks, value);
    }

    /// <summary>Cron 任务总数。</summary>
    public int TotalCronTaskCount
    {
        get => _totalCronTaskCount;
        // This total is stored apart from ActiveCronTasks and is not derived from the list's
        // Count, so the two can differ.
        set => Set(ref _totalCronTaskCount, value);
    }

    /// <summary>网页小灵灵桥是否已启用。</summary>
    public bool WebCompanionEnabled
    {
        get => _webCompanionEnabled;
        set => Set(ref _webCompanionEnabled, value);
    }

    /// <summary>当前飞出卡的窗种；<see cref="WhisperCard"/> 按此切换显示。</summary>
    public WhisperCardTrigger WhisperCardTrigger
    {
        get => _whisperCardTrigger;
        // The trigger and WhisperCardPayload are separate properties. Updating both raises two
        // events, in the order the caller sets them.
        set => Set(ref _whisperCardTrigger, value);
    }

    /// <summary>当前飞出卡的载荷。</summary>
    [JsonIgnore]
    public WhisperCardPayload? WhisperCardPayload
    {
        get => _whisperCardPayload;
        // JsonIgnore keeps the payload out of System.Text.Json output for this object. Assigning
        // null is allowed and raises an event if a payload was set.
        set => Set(ref _whisperCardPayload, value);
    }

    // ===== 私有实现 =====

    /// <summary>
    /// Lazy 线程安全单例；由 <see cref="System.Lazy{T}"/> 默认保证构造只执行一次。
    /// </summary>
    private static readonly Lazy<AppState> _lazy = new(() => new AppState());

    /// <summary>私有构造函数，禁止外部实例化。</summary>
    private AppState()
    {
    }

    /// <summary>
    /// 通用属性更新方法：仅当新值与当前值不相等时，才写入并触发 <see cref="PropertyChanged"/>。
    /// 线程安全：整个 read-compare-write 操作由 <see cref="_lock"/> 保护；
    /// 事件触发在锁外进行，避免订阅者回调中的潜在重入死锁。
    /// </summary>
    /// <typeparam name="T">属性字段类型。</typeparam>
    /// <param name="field">目标字段引用。</param>
    /// <param name="value">新值。</param>
    /// <param name="name">属性名；默认值由编译器 <see cref="CallerMemberNameAttribute"/> 自动注入。</param>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // The comparison result is kept in this local so the event can be raised after the lock
        // has been released.
        bool changed;
        lock (_lock)
        {
            // The read, comparison and write run under one lock, so two concurrent Set calls
            // cannot interleave on the same field. Plain getters read the fields without taking
            // this lock.
            changed = !EqualityComparer<T>.Default.Equals(field, value);
            if (changed)
            {
                // The write happens only when the value differs, which lets repeated assignments
                // of the same value pass without any notification.
                field = value;
            }
        }
        if (changed)
        {
            // The null-conditional Invoke reads the delegate once, so a handler removed
            // concurrently does not cause a null call. Handlers run synchronously on the thread
            // that called the setter, with the lock already released, so a handler can set another
            // property without blocking on it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

/// <summary>
/// 皮肤条目记录。
/// </summary>
/// <param name="Id">皮肤唯一标识。</param>
/// <param name="Name">皮肤显示名称。</param>
/// <param name="Path">皮肤资源路径。</param>
/// <param name="IsCurrent">是否为当前使用中的皮肤。</param>
public sealed record SkinEntry(string Id, string Name, string Path, bool IsCurrent);

/// <summary>
/// RPA Cron 任务摘要记录，用于 AppState.ActiveCronTasks 展示。
/// </summary>
public sealed record RpaCronTaskSummary(
    string TaskId,
    string TaskName,
    string TargetUrl,
    string StatusText,
    bool IsActive,
    string NextRunText);
