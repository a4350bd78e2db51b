/*
 * Declares the per-window state and the named controls of a WPF diagnostics window; no logic is
 * written here, only fields, constants and one private enum. One static slot and a volatile flag
 * are shared by every instance in the process. Each instance carries run counters, cancellation
 * sources, the self-test states of four OC probe steps, optional handles to dynamically referenced
 * controls, and line caps for several event logs. Most of the body is internal fields typed to the
 * WPF controls they refer to, grouped by tab through their name prefixes.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// 诊断窗口
/// </summary>
public partial class DiagnosticsWindow : System.Windows.Window
{
    /// <summary>
    /// Static, so one slot is shared by every DiagnosticsWindow in the process rather than one per
    /// window. It starts as null.
    /// </summary>
    private static DiagnosticsWindow? _instance;
    /// <summary>
    /// Marked volatile, so a read on any thread sees the latest write, not a cached value. Volatile
    /// does not make a read followed by a write one atomic step, so two threads can both see false
    /// before either sets it. The explicit false only repeats the default value of bool.
    /// </summary>
    private static volatile bool _isCreating = false;

    /// <summary>
    /// The three counters start at zero. They use unchecked int arithmetic by default, so
    /// incrementing past 2,147,483,647 wraps to a negative number rather than throwing.
    /// </summary>
    private int _passCount = 0;
    private int _failCount = 0;
    private int _lineCount = 0;
    /// <summary>
    /// Left at its default of false until it is assigned.
    /// </summary>
    private bool _isRunning;
    /// <summary>
    /// Nullable because no source exists until one is created. CancellationTokenSource implements
    /// IDisposable. Cancelling it only signals tokens taken from this instance, and the _cbTestCts
    /// source further down is a separate object that this one does not reach.
    /// </summary>
    private System.Threading.CancellationTokenSource? _runCts;
    /// <summary>
    /// A DateTime field defaults to DateTime.MinValue. Any elapsed time taken from it before it is
    /// assigned would therefore come out as thousands of years.
    /// </summary>
    private DateTime _startTime;

    // ── OC probe diagnostics state ──────────────────────────────────────────
    private enum OcTestState { Idle, Running, Pass, Fail, Skip }
    /// <summary>
    /// Idle is the first enum member, so its underlying value is 0 and default(OcTestState) is
    /// Idle. The four fields for token, handshake, heartbeat and echo each hold their own state, so
    /// a Fail in one step leaves the others unchanged. Skip is a separate value and does not count
    /// as Fail.
    /// </summary>
    private OcTestState _ocTestToken = OcTestState.Idle;
    private OcTestState _ocTestHandshake = OcTestState.Idle;
    private OcTestState _ocTestHeartbeat = OcTestState.Idle;
    private OcTestState _ocTestEcho = OcTestState.Idle;

    /// <summary>
    /// Held as IDisposable, so the only operation available through this field is Dispose. It
    /// starts as null, so disposing it needs a null-conditional call.
    /// </summary>
    private IDisposable? _ttnetHealthSub;

    /// <summary>
    /// These six control references are declared nullable, unlike the named elements below. The
    /// compiler therefore warns wherever one is used without a null check. Each is null until
    /// assigned.
    /// </summary>
    private TextBlock? _tbL_Score;
    private TextBlock? _tbL_Label;
    private TextBlock? _tbL_Stats;
    /// <summary>
    /// A WPF ProgressBar defaults to Minimum 0 and Maximum 100, so a Value assigned without
    /// changing the range is read as a percentage.
    /// </summary>
    private ProgressBar? _pbL_Score;
    private ItemsControl? _icL_Peers;
    private TextBlock? _tbL_LastUpdate;

    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher thread it belongs to, so a handler can touch
    /// controls directly. It raises nothing until Start is called, and it keeps raising Tick until
    /// Stop is called.
    /// </summary>
    private DispatcherTimer? _proRefreshTimer;
    /// <summary>
    /// The interval is in milliseconds, so 1000 is one second. A TimeSpan built from it with
    /// TimeSpan.FromMilliseconds(1000) equals TimeSpan.FromSeconds(1).
    /// </summary>
    private const int ProRefreshIntervalMs = 1000;
    /// <summary>
    /// Holds the most recent self-test report and is null until one is stored. Code that reads it
    /// has to handle the case where no test has run yet.
    /// </summary>
    private BRINOTRO.TrayTool.TTNet.Pro.ProTestReport? _lastSelfTestReport;

    /// <summary>
    /// Caps of 10 history entries and 80 log lines for the Pro11 section. Like the other caps here,
    /// these are compile-time constants, so changing one means rebuilding.
    /// </summary>
    private const int Pro11HistoryMax = 10;
    private const int Pro11LogMaxLines = 80;
    /// <summary>
    /// The event-log line counters for Pro11 to Pro14 start at zero. Each sits next to its own cap:
    /// 80, 80, 60 and 100 lines. The fields and constants are declared in a different order for
    /// each section, so match each counter to its cap by section number, not by position.
    /// </summary>
    private int _pro11LogLines;
    private int _pro12EventLogLines;
    private const int Pro12EventLogMax = 80;
    private int _pro13EventLogLines;
    private const int Pro13EventLogMax = 60;
    private const int Pro14EventLogMax = 100;
    private int _pro14EventLogLines;

    #region RPA Dashboard Handlers

    /// <summary>
    /// A compile-time cap of 20 lines for the RPA action log. It is the only member in its region.
    /// </summary>
    private const int RpaActionLogMaxLines = 20;

    #endregion

    #region Cron Task Handlers

    /// <summary>
    /// Starts as an empty string, not null, so string methods can be called on it without a null
    /// check.
    /// </summary>
    private string _selectedCronTaskId = "";

    #endregion

    #region CubitBar Theme Handlers

    /// <summary>
    /// A cancellation source kept apart from _runCts. Cancelling the CubitBar test therefore leaves
    /// a run that depends on _runCts untouched, and the reverse also holds.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cbTestCts;

    #endregion

    #region Named elements

    /// <summary>
    /// These fields are non-nullable but have no initializers, so each holds null until something
    /// assigns it. Dereferencing one before then throws NullReferenceException. The internal access
    /// level makes them visible to the whole assembly, not just to this class.
    /// </summary>
    internal TextBlock TxtBuildBadge;
    internal Button BtnRunAll;
    internal Button BtnClose;
    internal TabControl MainTabs;
    internal Button BtnA_QuickAll;
    internal Button BtnA_IpcPing;
    internal Button BtnA_IpcStatus;
    internal Button BtnA_IpcReconnect;
    internal TextBox TxtA_IpcPort;
    internal TextBox TxtA_IpcTimeout;
    internal Button BtnA_SysInfo;
    internal Button BtnA_AppData;
    internal Button BtnA_ThreadModel;
    internal Button BtnA_AppVersion;
    internal Button BtnA_NetProbe;
    internal Button BtnA_OcProbe;
    internal Button BtnA_OllamaProbe;
    internal TextBox TxtA_OcHost;
    internal TextBox TxtA_OllamaHost;
    internal Button BtnA_Snapshot;
    internal Button BtnA_Config;
    internal TextBlock TxtSnapIpc;
    internal TextBlock TxtSnapVersion;
    internal TextBlock TxtSnapLicense;
    internal Button BtnB_QuickAll;
    internal Button BtnB_CdpProbe;
    internal Button BtnB_CdpTargets;
    internal TextBox TxtB_CdpPort;
    internal TextBox TxtB_CdpHost;
    internal Button BtnB_RpaL1;
    internal Button BtnB_RpaL2;
    internal Button BtnB_RpaList;
    internal Button BtnB_KernelInit;
    internal Button BtnB_OrchestratorStatus;
    internal Button BtnB_TriggerBridgeInit;
    internal Button BtnB_InvokeSimple;
    internal TextBox TxtB_Prompt;
    internal Button BtnB_VecSave;
    internal Button BtnB_VecSearch;
    internal Button BtnB_VecStats;
    internal TextBox TxtB_VecQuery;
    internal TextBox TxtB_VecTopK;
    internal TextBox TxtC_CdpPort;
    internal TextBox TxtC_CacheTtl;
    internal Button BtnC_CaptureCdp;
    internal Button BtnC_CaptureGdi;
    internal Button BtnC_InvalidateCache;
    internal TextBox TxtC_TargetUrl;
    internal TextBox TxtC_SumLen;
    internal TextBox TxtC_SumLang;
    internal Button BtnC_FetchAndSummarize;
    internal Button BtnC_FetchHtmlOnly;
    internal TextBox TxtD_FetchUrl;
    internal Button BtnD_FetchPage;
    internal Button BtnD_FetchRaw;
    internal Button BtnD_ArchiveStatus;
    internal Button BtnD_ArchiveManual;
    internal Button BtnD_ArchiveSearch;
    internal TextBox TxtD_ArchiveQuery;
    internal TextBox TxtD_CronUrl;
    internal TextBox TxtD_CronExpr;
    internal TextBox TxtD_Keywords;
    internal Button BtnD_AddSubscription;
    internal Button BtnE_EscapeTest;
    internal Button BtnE_ProfileLoad;
    internal Button BtnE_FieldMatch;
    internal Button BtnE_ListProfiles;
    internal Button BtnE_CreateProfile;
    internal Button BtnE_ExportProfile;
    internal Button BtnE_ImportProfile;
    internal Button BtnE_DeleteProfile;
    internal TextBox TxtE_ProfilePwd;
    internal TextBox TxtE_PbkdfIter;
    internal TextBox TxtE_FormUrl;
    internal TextBox TxtE_ProfileId;
    internal CheckBox ChkE_Rollback;
    internal Button BtnE_DetectForm;
    internal Button BtnE_FillForm;
    internal Button BtnE_Rollback;
    internal Button BtnE_FillScreenshot;
    /// <summary>
    /// Border and TextBlock are separate fields, so the banner's visibility and its text can be
    /// changed independently.
    /// </summary>
    internal Border BannerWebCompanion;
    internal TextBlock BannerWebCompanionText;
    internal Button BtnF_Refresh;
    internal Button BtnF_AddTask;
    internal Button BtnF_PauseAll;
    internal Button BtnF_ResumeAll;
    internal Button BtnF_ValidateCron;
    internal TextBox TxtF_TaskName;
    internal TextBox TxtF_CronExpr;
    internal TextBox TxtF_TaskUrl;
    internal TextBox TxtF_NotifyLevel;
    internal ListBox LstF_Tasks;
    internal TextBlock TxtF_TaskCount;
    internal TextBlock TxtF_RunningCount;
    internal Button BtnG_ListSkills;
    internal Button BtnG_FindByTrigger;
    internal Button BtnG_ReloadSkills;
    internal TextBox TxtG_Trigger;
    internal TextBox TxtG_SkillId;
    internal TextBox TxtG_SkillParams;
    internal Button BtnG_ExecuteSkill;
    internal Button BtnG_SkillHistory;
    internal Button BtnG_SkillWebMonitor;
    internal Button BtnG_SkillMorningReport;
    internal Button BtnG_SkillFormFill;
    internal Button BtnG_SkillProfileCreate;
    internal Button BtnG_KfCaptureCurrentPage;
    internal Button BtnG_KfExecuteFormFill;
    internal Button BtnG_KfExportProfile;
    internal Button BtnG_KfWebMonitorDashboard;
    internal Button BtnG_KfUpdateWebMonitor;
    internal Border ClawXProcCard;
    internal TextBlock TxtH_ProcStatus;
    internal TextBlock TxtH_Pid;
    internal TextBlock TxtH_Memory;
    internal TextBlock TxtH_Version;
    internal Button BtnH_RestartClawX;
    internal Button BtnH_StopClawX;
    internal Border ClawXGwCard;
    internal TextBlock TxtH_BridgeStatus;
    internal TextBlock TxtH_OcGwStatus;
    internal TextBlock TxtH_Uptime;
    internal Button BtnH_RefreshStatus;
    internal Button BtnH_ReconnectBridge;
    internal ItemsControl ClawXChannelList;
    internal TextBlock TxtH_ChannelCount;
    internal Button BtnH_RefreshChannels;
    internal TextBlock TxtH_LiteStub;
    internal Border SpryKernelCard;
    internal TextBlock TxtI_KernelStatus;
    internal TextBlock TxtI_TransportState;
    internal TextBlock TxtI_SessionCount;
    internal TextBlock TxtI_LastError;
    internal Button BtnI_RestartKernel;
    internal Button BtnI_RefreshKernel;
    internal TextBlock TxtI_ChannelTotal;
    internal TextBlock TxtI_ChannelConnected;
    internal TextBlock TxtI_ChannelLastPoll;
    internal ItemsControl SpryChannelList;
    internal Button BtnI_RefreshChannels;
    internal ItemsControl SprySessionList;
    internal TextBlock TxtI_SessionListEmpty;
    internal Button BtnI_RefreshSessions;
    internal ItemsControl SpryAdapterList;
    internal Button BtnI_TestAll;
    internal Button BtnI_TestToken;
    internal Button BtnI_TestHandshake;
    internal Button BtnI_TestHeartbeat;
    internal Button BtnI_TestEcho;
    internal Border OcTestResultCard;
    internal TextBlock TxtI_OcTestToken;
    internal TextBlock TxtI_OcTestHandshake;
    internal TextBlock TxtI_OcTestHeartbeat;
    internal TextBlock TxtI_OcTestEcho;
    internal TextBlock TxtI_OcTestLastRun;
    /// <summary>
    /// Ellipse comes from System.Windows.Shapes, which is the reason for that using directive. As a
    /// Shape, it is coloured through Fill rather than Background.
    /// </summary>
    internal Ellipse SpryDot;
    internal TextBlock TxtI_ChatConnLabel;
    internal ComboBox CmbI_ChatSession;
    internal Button BtnI_ChatClear;
    internal Button BtnI_ChatRefreshSessions;
    internal ScrollViewer SpryMsgScroll;
    internal StackPanel SpryMsgList;
    internal TextBlock TxtI_ChatStatus;
    internal TextBox TxtI_ChatInput;
    internal TextBlock TxtI_ChatPlaceholder;
    internal Button BtnI_ChatSend;
    internal Border SpryNotConnectedOverlay;
    internal TextBlock TxtI_NotConnTitle;
    internal TextBlock TxtI_NotConnDetail;
    internal Button BtnI_NotConnRunTest;
    internal TextBlock TxtI_LiteStub;
    internal TextBlock TxtJ_Title;
    internal TextBlock TxtJ_Desc;
    internal TextBlock TxtJ_SectionStatus;
    internal TextBlock TxtJ_StatusKey;
    internal Ellipse DotJ_Status;
    internal TextBlock TxtJ_StatusVal;
    internal TextBlock TxtJ_ConfKey;
    internal TextBlock TxtJ_ConfVal;
    internal TextBlock TxtJ_GraceKey;
    internal TextBlock TxtJ_GraceVal;
    internal TextBlock TxtJ_EvalTimeKey;
    internal TextBlock TxtJ_EvalTimeVal;
    internal Button BtnJ_Verify;
    internal TextBlock TxtJ_SectionKey;
    internal TextBlock TxtJ_KeyStateKey;
    internal TextBlock TxtJ_KeyStateVal;
    internal TextBlock TxtJ_KeyPathKey;
    internal TextBlock TxtJ_KeyPathVal;
    internal TextBlock TxtJ_SectionChain;
    internal TextBlock TxtJ_ChainBlocksKey;
    internal TextBlock TxtJ_ChainBlocksVal;
    internal TextBlock TxtJ_ChainLatestSeqKey;
    internal TextBlock TxtJ_ChainLatestSeqVal;
    internal TextBlock TxtJ_ChainLatestTimeKey;
    internal TextBlock TxtJ_ChainLatestTimeVal;
    internal TextBlock TxtJ_ChainAnchorKey;
    internal TextBlock TxtJ_ChainAnchorVal;
    internal TextBlock TxtJ_SectionFp;
    internal StackPanel LfvDiagFpPanel;
    internal TextBlock TxtJ_SectionAnchor;
    internal TextBlock TxtJ_AnchorUtcKey;
    internal TextBlock TxtJ_AnchorUtcVal;
    internal TextBlock TxtJ_AnchorElapsedKey;
    internal TextBlock TxtJ_AnchorElapsedVal;
    internal TextBlock TxtJ_AnchorRollbackKey;
    internal TextBlock TxtJ_AnchorRollbackVal;
    internal TextBlock TxtJ_SectionFullVerify;
    internal TextBlock TxtJ_FullVerifyHint;
    internal Button BtnJ_FullVerify;
    internal Button BtnJ_RefreshAll;
    internal TextBlock TxtJ_FullVerifyResult;
    internal TextBlock TxtJ_SectionCdKey;
    internal TextBlock TxtJ_CdKeyBindingKey;
    internal Ellipse DotJ_CdKeyBinding;
    internal TextBlock TxtJ_CdKeyBindingVal;
    internal TextBlock TxtJ_CdKeyRateLimitKey;
    internal TextBlock TxtJ_CdKeyRateLimitVal;
    internal TextBox TxtJ_CdKeyInput;
    internal TextBlock TxtJ_CdKeyPlaceholder;
    internal Button BtnJ_CdKeyVerify;
    internal TextBlock TxtJ_CdKeyResult;
    internal Ellipse K_StatusDot;
    internal TextBlock K_StatusText;
    internal TextBlock K_LocalTtid;
    internal TextBlock K_ListenPort;
    internal TextBlock K_OnlinePeers;
    internal TextBlock K_MsgStats;
    internal TextBlock K_ErrorCount;
    internal TextBlock K_Uptime;
    internal TextBlock K_MigrationCount;
    internal TextBlock K_LogBuffer;
    internal Ellipse K_CoordDot;
    internal TextBlock K_CoordName;
    internal TextBlock K_LocalPosition;
    internal TextBlock K_PeerPositionCount;
    internal Ellipse K_HeartbeatDot;
    internal TextBlock K_HeartbeatStatus;
    internal TextBlock K_CoordTerm;
    internal TextBlock K_PosBroadcastRatio;
    internal Button BtnK_OpenLanPanel;
    internal Button BtnK_Refresh;
    internal Button BtnK_ResetStats;
    /// <summary>
    /// DataGrid and the other input controls here come from System.Windows.Controls. A DataGrid
    /// shows whatever its ItemsSource is bound to or set to.
    /// </summary>
    internal DataGrid K_PeerGrid;
    internal Button BtnK_RefreshPeers;
    internal Button BtnK_PingSelected;
    internal DataGrid K_EventGrid;
    internal Button BtnK_RefreshEvents;
    internal Button BtnK_ClearEvents;
    internal ComboBox K_TagFilter;
    internal ComboBox K_LevelFilter;
    internal Button BtnK_RefreshLogs;
    internal Button BtnK_ClearLogs;
    internal TextBox K_LogViewer;
    internal Button BtnK_CopyLogs;
    internal Button BtnK_OpenLogFolder;
    internal ComboBox K_GlobalLevelPicker;
    internal Button BtnK_SetGlobalLevel;
    internal ItemsControl K_SubsystemOverrides;
    internal Button BtnK_ExportReport;
    internal Button BtnK_CopyReport;
    internal Button BtnK_SaveReport;
    internal TextBox K_ReportViewer;
    internal Button BtnK_RunLanTest;
    internal Button BtnK_CopyLanReport;
    internal Button BtnK_SaveLanReport;
    internal TextBlock K_LanTestStatus;
    internal TextBlock K_LanTested;
    internal TextBlock K_LanReachable;
    internal TextBlock K_LanAvgRtt;
    internal TextBlock K_LanLastTime;
    internal TextBox K_LanReportViewer;
    internal Ellipse TtsMActiveDot;
    internal TextBlock TtsMActiveEngine;
    internal TextBlock TtsMQueueCache;
    internal TextBlock TtsMDiagReport;
    internal Button BtnTtsMRefresh;
    internal DataGrid TtsMSessionGrid;
    internal TextBlock TtsMCurrentSessionId;
    internal TextBlock TtsMCurrentState;
    internal TextBlock TtsMCurrentText;
    internal Button BtnTtsMClearLog;
    internal Button BtnTtsMCopyLog;
    internal TextBox TtsMLogBox;
    internal TextBox TtsMTestText;
    internal ComboBox TtsMTestEmotionCombo;
    internal Button BtnTtsMTest;
    internal Button BtnTtsMStop;
    internal Button BtnTtsMCopyReport;
    internal Ellipse DotPro_Ssdp;
    internal TextBlock TxtPro_SsdpStatus;
    internal Ellipse DotPro_Upnp;
    internal TextBlock TxtPro_UpnpStatus;
    internal Ellipse DotPro_Scan;
    internal TextBlock TxtPro_ScanStatus;
    internal Ellipse DotPro_Health;
    internal TextBlock TxtPro_HealthStatus;
    internal TextBlock TxtPro_SsdpCount;
    internal TextBlock TxtPro_CacheHits;
    internal TextBlock TxtPro_RaceWon;
    internal TextBlock TxtPro_Probes;
    internal TextBlock TxtPro_Degraded;
    internal TextBlock TxtPro_Switches;
    internal Button BtnPro_RefreshPool;
    internal Button BtnPro_ClearPool;
    internal DataGrid DgPro_Candidates;
    internal Button BtnPro_ForceSwitch;
    internal DataGrid DgPro_PathHealth;
    internal Button BtnPro_CopySwitchHistory;
    internal DataGrid DgPro_SwitchHistory;
    internal TextBlock TxtPro_UpnpState;
    internal TextBlock TxtPro_GatewayIp;
    internal TextBlock TxtPro_ExternalIp;
    internal TextBlock TxtPro_MappedPorts;
    internal TextBlock TxtPro_ScanResult;
    internal Button BtnPro_TriggerScan;
    internal Button BtnPro_RefreshUpnp;
    internal Button BtnPro_CopyReport;
    internal TextBlock TxtPro_LastRefresh;
    internal TextBox TxtPro_ManualIp;
    internal TextBox TxtPro_ManualPort;
    internal Button BtnPro_ManualConnect;
    internal Button BtnPro_ManualScan;
    internal TextBlock TxtPro_ManualStatus;
    internal Button BtnPro_RunSelfTest;
    internal Button BtnPro_CopySelfTest;
    /// <summary>
    /// Typed as Border even though its name matches the Ellipse status dots. Its colour is
    /// therefore set through Background, since Border has no Fill property.
    /// </summary>
    internal Border DotPro_TestStatus;
    internal TextBlock TxtPro_TestStatus;
    internal TextBlock TxtPro_TestSummary;
    /// <summary>
    /// This ProgressBar keeps the 0 to 100 default range unless Minimum or Maximum is changed.
    /// </summary>
    internal ProgressBar PbPro_SelfTest;
    internal DataGrid DgPro_SelfTest;
    internal Button BtnPro9_Refresh;
    internal Button BtnPro9_Copy;
    internal TextBlock TxtPro9_PeerCount;
    /// <summary>
    /// Another status dot typed as Border, so Background sets its colour here as well.
    /// </summary>
    internal Border DotPro9_Level;
    internal TextBlock TxtPro9_Level;
    internal TextBlock TxtPro9_ScanStatus;
    internal StackPanel StkPro9_Peers;
    internal TextBlock TxtPro9_SyncMode;
    internal TextBlock TxtPro9_BroadcastCount;
    internal TextBlock TxtPro9_SuppressedCount;
    internal TextBlock TxtPro9_ReceivedCount;
    internal TextBlock TxtPro9_AppliedCount;
    internal Button BtnPro9_Mirror;
    internal Button BtnPro9_Follow;
    internal Button BtnPro9_Broadcast;
    internal Button BtnPro9_Receive;
    internal Button BtnPro9_Disabled;
    internal Button BtnPro10_Refresh;
    internal Button BtnPro10_Copy;
    internal TextBlock TxtPro10_State;
    internal TextBlock TxtPro10_MemberCount;
    internal TextBlock TxtPro10_CohortId;
    internal TextBlock TxtPro10_Leader;
    /// <summary>
    /// The default range of 0 to 100 applies here too unless it is changed.
    /// </summary>
    internal ProgressBar PbPro10_Progress;
    internal DataGrid DgPro10_Members;
    internal ListBox LbPro10_Events;
    internal TextBlock TxtPro10_BcastSent;
    internal TextBlock TxtPro10_BcastRecv;
    internal TextBlock TxtPro10_Conflicts;
    internal TextBlock TxtPro10_Interval;
    internal TextBlock TxtPro10_LastBcast;
    internal TextBlock TxtPro10_CacheStatus;
    internal TextBlock TxtPro10_ClockDrift;
    internal Button BtnPro10B_BroadcastPing;
    internal Button BtnPro10B_ReelectLeader;
    internal Button BtnPro10B_ResetCohort;
    internal TextBox TxtPro10B_JoinTtid;
    internal Button BtnPro10B_ManualJoin;
    internal ComboBox CmbPro10B_MarkLeftMember;
    internal Button BtnPro10B_ManualMarkLeft;
    internal TextBlock TxtPro10B_Status;
    internal DataGrid DgPro10B_PeerStats;
    internal Button BtnPro11_Refresh;
    internal TextBlock TxtPro11_AuthHolder;
    internal TextBlock TxtPro11_Epoch;
    internal TextBlock TxtPro11_Reason;
    internal TextBlock TxtPro11_IsLocal;
    internal TextBlock TxtPro11_Mode;
    internal TextBlock TxtPro11_ManualLock;
    internal TextBlock TxtPro11_FpSendCount;
    internal TextBlock TxtPro11_FpSuppressCount;
    internal TextBlock TxtPro11_OutSuppressed;
    internal TextBlock TxtPro11_InRejected;
    internal DataGrid DgPro11_AuthHistory;
    internal Button BtnPro11A_ManualLock;
    internal Button BtnPro11A_DynamicMode;
    internal Button BtnPro11A_ReleaseAuthority;
    internal TextBox TxtPro11A_FollowTtid;
    internal Button BtnPro11A_ManualFollow;
    internal TextBlock TxtPro11A_Status;
    internal Button BtnPro11B_SimUserDrag;
    internal Button BtnPro11B_SimMechanics;
    internal Button BtnPro11B_SimCoordinator;
    internal Button BtnPro11B_FpBenchmark;
    internal TextBox TxtPro11B_FpFrames;
    internal Button BtnPro11B_ConcurrentClaim;
    internal TextBlock TxtPro11B_FpBenchResult;
    internal Button BtnPro11B_TestOutGate;
    internal Button BtnPro11B_TestInGate;
    internal Button BtnPro11B_TestNetworkRecovery;
    internal Button BtnPro11B_TestWin32Monitor;
    internal Button BtnPro11B_CopyDiagReport;
    internal Button BtnPro11B_ResetCounters;
    internal TextBlock TxtPro11B_Status;
    internal ScrollViewer SvPro11B_Log;
    internal TextBlock TxtPro11B_Log;
    internal Button BtnPro12_Refresh;
    internal Button BtnPro12_RunSim;
    internal Button BtnPro12_Clear;
    internal TextBlock TxtPro12_RaceStarted;
    internal TextBlock TxtPro12_RaceSucceeded;
    internal TextBlock TxtPro12_RaceFailed;
    internal TextBlock TxtPro12_PoolTtids;
    internal DataGrid DgPro12_CandidatePool;
    internal TextBlock TxtPro12_SimStatus;
    internal ScrollViewer SvPro12_SimDetail;
    internal TextBlock TxtPro12_SimDetail;
    internal ScrollViewer SvPro12_EventLog;
    internal TextBlock TxtPro12_EventLog;
    internal Button BtnPro13_Refresh;
    internal Button BtnPro13_ApplyTemplate;
    internal TextBlock TxtPro13_AqcStatus;
    internal TextBlock TxtPro13_CurrentLevel;
    internal TextBlock TxtPro13_BroadcastMs;
    internal TextBlock TxtPro13_ActiveTemplate;
    internal TextBlock TxtPro13_ExcHz;
    internal TextBlock TxtPro13_ExcMs;
    internal TextBlock TxtPro13_GoodHz;
    internal TextBlock TxtPro13_GoodMs;
    internal TextBlock TxtPro13_DegHz;
    internal TextBlock TxtPro13_DegMs;
    internal TextBlock TxtPro13_DegRelay;
    internal TextBlock TxtPro13_PoorHz;
    internal TextBlock TxtPro13_PoorMs;
    internal TextBlock TxtPro13_PoorRelay;
    internal ComboBox CmbPro13_Template;
    internal ScrollViewer SvPro13_EventLog;
    internal TextBlock TxtPro13_EventLog;
    internal Button BtnPro14_Refresh;
    internal Button BtnPro14_Reconnect;
    internal Button BtnPro14_ClearLog;
    internal TextBlock TxtPro14_Role;
    internal TextBlock TxtPro14_Status;
    internal TextBlock TxtPro14_Endpoint;
    internal TextBlock TxtPro14_ClientCount;
    internal DataGrid DgPro14_Clients;
    internal ScrollViewer SvPro14_EventLog;
    internal TextBlock TxtPro14_EventLog;
    internal TabItem TabRpaDash;
    internal Ellipse DotRpa_L1;
    internal TextBlock TxtRpa_L1Rate;
    internal TextBlock TxtRpa_L1P50;
    internal Ellipse DotRpa_L2;
    internal TextBlock TxtRpa_L2Rate;
    internal TextBlock TxtRpa_L2P50;
    internal Ellipse DotRpa_Fox;
    internal TextBlock TxtRpa_FoxRate;
    internal TextBlock TxtRpa_FoxP50;
    internal Ellipse DotRpa_Cron;
    internal TextBlock TxtRpa_CronCount;
    internal TextBlock TxtRpa_CronNext;
    /// <summary>
    /// ToggleButton lives in System.Windows.Controls.Primitives, which is why that namespace is
    /// imported. Its IsChecked property is a nullable bool, so it can be true, false or null.
    /// </summary>
    internal ToggleButton TglRpa_LiveMode;
    internal Button BtnRpa_ClearLog;
    internal Button BtnRpa_ExportLog;
    internal DataGrid DgRpa_Metrics;
    internal TextBlock TxtRpa_ActionLog;
    internal Button BtnRpa_TestL1;
    internal Button BtnRpa_TestL2;
    internal Button BtnRpa_TestFox;
    internal Button BtnRpa_RefreshAll;
    internal Button BtnRpa_ExportBaseline;
    internal Border BorderRpa_TestResult;
    internal TextBlock TxtRpa_TestResult;
    internal TabItem TabRpaTask;
    internal Button BtnTask_AddCron;
    internal Button BtnTask_RefreshCron;
    internal DataGrid DgTask_Cron;
    internal Button BtnTask_RunNow;
    internal Button BtnTask_Pause;
    internal Button BtnTask_Resume;
    internal Button BtnTask_Delete;
    internal DataGrid DgTask_History;
    internal TabItem TabRpaLayer;
    internal Ellipse DotLayer_L1;
    internal TextBlock TxtLayer_L1Status;
    internal TextBlock TxtLayer_L1Rate;
    internal TextBlock TxtLayer_L1Detail;
    internal TextBlock TxtLayer_L1P50;
    internal TextBlock TxtLayer_L1P95;
    internal Button BtnLayer_TestL1;
    internal Button BtnLayer_TestL1Click;
    internal Ellipse DotLayer_L2;
    internal TextBlock TxtLayer_L2Status;
    internal TextBlock TxtLayer_L2Browser;
    internal TextBlock TxtLayer_L2Detail;
    internal TextBlock TxtLayer_L2P50;
    internal TextBlock TxtLayer_L2Pool;
    internal Button BtnLayer_ScanBrowser;
    internal Button BtnLayer_TestL2;
    internal Ellipse DotLayer_L3;
    internal TextBlock TxtLayer_L3Status;
    internal TextBlock TxtLayer_L3Config;
    internal Button BtnLayer_EnableL3;
    internal Ellipse DotLayer_Fox;
    internal TextBlock TxtLayer_FoxStatus;
    internal TextBlock TxtLayer_FoxVersion;
    internal TextBlock TxtLayer_FoxEndpoint;
    internal TextBlock TxtLayer_FoxP50;
    internal TextBlock TxtLayer_FoxRate;
    internal Button BtnLayer_TestFoxFetch;
    internal Button BtnLayer_TestFoxExtract;
    internal Button BtnLayer_FoxReconnect;
    internal TextBlock TxtLayer_RoutingViz;
    internal Border BorderLayer_TestResult;
    internal TextBlock TxtLayer_TestResult;
    internal TabItem TabCubitBar;
    internal TextBlock TxtCbVersion;
    internal Button BtnCbRunTest;
    internal Button BtnCbCopyReport;
    internal StackPanel CbTestItemsPanel;
    internal Border CbSummaryBorder;
    internal TextBlock TxtCbSummary;
    internal TextBlock TxtCbRunTime;
    internal TextBlock TxtCbPlaceholder;
    /// <summary>
    /// CheckBox.IsChecked is also a nullable bool. A check written as IsChecked == true treats both
    /// null and false as unchecked.
    /// </summary>
    internal CheckBox ChkAutoScroll;
    internal TextBlock TxtLineCount;
    internal Button BtnLog_ClearLog;
    internal Button BtnLog_SaveAs;
    internal Button BtnLog_SaveDesktop;
    /// <summary>
    /// The ScrollViewer wraps the log TextBlock declared next. Scrolling to the end is done through
    /// the viewer, for example with ScrollToEnd, not through the TextBlock.
    /// </summary>
    internal ScrollViewer LogScroller;
    internal TextBlock TxtLog;
    internal Ellipse EllStatus;
    internal TextBlock TxtStatus;
    /// <summary>
    /// The pass and fail count text blocks are display-only counterparts of the _passCount and
    /// _failCount fields. Changing a counter does not update its text block unless code assigns the
    /// text.
    /// </summary>
    internal TextBlock TxtPassCount;
    internal TextBlock TxtFailCount;
    internal TextBlock TxtElapsed;

    #endregion
}
