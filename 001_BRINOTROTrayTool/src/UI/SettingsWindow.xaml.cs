using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.McpGateway;
using BRINOTRO.TrayTool.Memory;
using BRINOTRO.TrayTool.Native;
using BRINOTRO.TrayTool.Services;
using BRINOTRO.TrayTool.Skin;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.Voice;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// 设置窗口 — 多分页设置界面 (通用 / 角色 / 音频 / 网关 / 助手 / 高级 等).
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Static, so one slot is shared by every SettingsWindow in the process. Null means no window
    /// is held in it. Unlike _isCreating it is not volatile, so reads from another thread get no
    /// ordering guarantee.
    /// </summary>
    private static SettingsWindow? _instance;
    /// <summary>
    /// Volatile makes every read see the latest write from any thread and keeps reads and writes
    /// from being reordered around it. A check followed by a set is still two separate steps,
    /// though, not one atomic operation.
    /// </summary>
    private static volatile bool _isCreating;

    /// <summary>
    /// The three dirty flags are independent. A change can mark one without the others, and
    /// clearing one leaves the rest as they are.
    /// </summary>
    private bool _dirty;
    private bool _unityDirty;
    private bool _gatewayDirty;
    /// <summary>
    /// DispatcherTimer raises Tick on the dispatcher thread that created it, so its handler can
    /// update the title bar controls directly. Null until created. Once started it keeps ticking,
    /// and keeps its handler's target alive, until it is stopped.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _ipcStatusTimer;
    /// <summary>
    /// Nullable, so it is null whenever no mic test service is held, and every use needs a null
    /// check.
    /// </summary>
    private BRINOTRO.TrayTool.Voice.MicTestService? _micTestService;
    /// <summary>
    /// Null until the bars are built, so every use needs a null check. The array length and
    /// MicTestBarCount are separate values, so any loop that takes its bound from the constant
    /// relies on the two agreeing.
    /// </summary>
    private System.Windows.Controls.Border[]? _vuBars;
    /// <summary>
    /// Starts at 0, the default for an int field.
    /// </summary>
    private int _micTestResultCount;
    /// <summary>
    /// A const is copied into each use at compile time, so changing it only affects code that is
    /// recompiled.
    /// </summary>
    private const int MicTestBarCount = 16;

    /// <summary>分辨率预设待应用 timer.</summary>
    private System.Windows.Threading.DispatcherTimer? _resolutionPendingTimer;

    /// <summary>
    /// A plain field with no locking. It stays coherent because control event handlers run on the
    /// UI thread, where it is both set and read.
    /// </summary>
    private bool _suppressDirty;
    private bool _suppressVoiceHardStartCallback;  // VoiceHardStart Checked/Unchecked handler 内部赋值期间抑制事件传播
    private bool _systemPromptIsDefault;  // SystemPrompt 为默认 Prompt

    // 后台自动配置 (探测本地AI服务)
    private bool _autoConfigA = false; // A: OpenClaw WS
    private bool _autoConfigB = false; // B: OpenClaw HTTP
    private bool _autoConfigC = false; // C: Ollama AI
    /// <summary>
    /// A to D are four separate bools, so these fields do not keep them mutually exclusive. D can
    /// be true alongside A to C unless the code that sets it clears the others. The explicit false
    /// matches the default a bool field would get anyway.
    /// </summary>
    private bool _autoConfigD = false; // D: No AI backend found

    private bool _lfvSettingChanging;
    private BRINOTRO.TrayTool.Auth.Lfv.CdKeyVerifyResult _lastCdKeyVerifyResult;

    // ═══════════════════ Title Bar ═══════════════════

    internal Grid TitleBar;
    /// <summary>
    /// None of the control fields below has an initializer, so each one is null until something
    /// assigns it. Reading any of them before that throws NullReferenceException. Being internal,
    /// they can be reached from anywhere in this assembly, not only from this window.
    /// </summary>
    internal TextBlock TitleLabel;
    internal System.Windows.Shapes.Ellipse TitleIpcDot;
    internal TextBlock TitleIpcLabel;
    internal TextBlock TitleIpcDetail;
    /// <summary>
    /// The TabItem order inside MainTabs sets each tab's SelectedIndex. Code that selects a tab by
    /// index depends on that order.
    /// </summary>
    internal TabControl MainTabs;

    // ═══════════════════ Tab General ═══════════════════

    internal TabItem TabGeneral;
    internal TextBlock SectionUiMode;
    internal TextBlock UiModeLabel;
    internal TextBlock UiModeHint;
    /// <summary>
    /// Three fixed items. Code that maps SelectedIndex to a mode depends on their order, and
    /// SelectedIndex is -1 when nothing is selected.
    /// </summary>
    internal ComboBox UiModeCombo;
    internal ComboBoxItem UiModeItemProfessional;
    internal ComboBoxItem UiModeItemSimple;
    internal ComboBoxItem UiModeItemConnect;
    internal TextBlock UiModeDesc;
    internal TextBlock UiModeSwitchNote;
    internal TextBlock SectionBasic;
    internal TextBlock LangLabel;
    internal ComboBox LangCombo;
    internal ComboBoxItem LangAutoItem;
    internal TextBlock AutostartLabel;
    internal TextBlock AutostartHint;
    internal CheckBox AutostartToggle;
    internal TextBlock NotifyLabel;
    internal CheckBox NotifyToggle;
    internal TextBlock SectionTray;
    internal TextBlock AnimToggleLabel;
    internal CheckBox AnimToggle;
    internal TextBlock LeftClickLabel;
    internal ComboBox LeftClickCombo;
    internal ComboBoxItem LeftClickToggleItem;
    internal ComboBoxItem LeftClickShowItem;
    internal ComboBoxItem LeftClickSettingsItem;
    internal TextBlock SectionHotkeys;
    internal TextBlock HotkeysHint;
    internal TextBlock HotkeysEnabledLabel;
    internal CheckBox HotkeysEnabledToggle;
    internal TextBlock BossKeyLabel;
    /// <summary>
    /// Each hotkey lives in its own TextBox, so these fields do not stop the same combination from
    /// being entered in two boxes. The text still has to be parsed into a key.
    /// </summary>
    internal TextBox BossKeyBox;
    internal TextBlock MuteKeyLabel;
    internal TextBox MuteKeyBox;
    internal TextBox NextSkinKeyBox;
    internal TextBlock SettingsKeyLabel;
    internal TextBox SettingsKeyBox;
    internal TextBlock PassThroughKeyLabel;
    internal TextBlock PassThroughKeyHint;
    internal TextBox PassThroughKeyBox;
    internal TextBlock SectionGuardian;
    internal TextBlock AutoLaunchLabel;
    internal TextBlock AutoLaunchHint;
    internal CheckBox AutoLaunchToggle;
    internal TextBlock RestartOnCrashLabel;
    internal TextBlock RestartOnCrashHint;
    internal CheckBox RestartOnCrashToggle;
    internal TextBlock MaxRestartTextLabel;
    /// <summary>
    /// Slider.Value is a double and moves continuously unless snapping to ticks is on, so a restart
    /// count read from it needs rounding.
    /// </summary>
    internal Slider MaxRestartSlider;
    internal TextBlock MaxRestartLabel;
    internal TextBlock SectionUnityPath;
    internal TextBox UnityPathBox;
    internal Button BrowseUnityBtn;
    internal TextBlock SectionTemplates;
    internal TextBlock TemplatesHint;
    internal Button TplStandardBtn;
    internal Button TplMinimalBtn;
    internal Button TplOfficeBtn;
    internal Button TplPresentBtn;
    internal Button TplDeveloperBtn;

    // ═══════════════════ Tab Character ═══════════════════

    internal TabItem TabCharacter;
    internal TextBlock CharHintText;
    internal TextBlock CharSectionAppearance;
    internal TextBlock CharNameLabel;
    internal TextBox CharNameBox;
    internal TextBlock ShowHudLabel;
    internal CheckBox ShowHudToggle;
    internal TextBlock ShowBubbleLabel;
    internal CheckBox ShowBubbleToggle;
    internal TextBlock OpacityTextLabel;
    /// <summary>
    /// Slider coerces Value into the Minimum to Maximum range, so code that assigns a loaded
    /// setting out of range gets the clamped value back.
    /// </summary>
    internal Slider OpacitySlider;
    internal TextBlock OpacityLabel;
    internal TextBlock FontScaleTextLabel;
    internal Slider FontScaleSlider;
    internal TextBlock FontScaleLabel;
    internal TextBlock CharSectionAnimation;
    internal TextBlock IdleBehaviorLabel;
    internal CheckBox IdleBehaviorToggle;
    internal TextBlock BlinkingLabel;
    internal CheckBox BlinkingToggle;
    internal TextBlock LipSyncLabel;
    internal CheckBox LipSyncToggle;
    internal TextBlock PhysicsLabel;
    internal TextBlock PhysicsHint;
    internal CheckBox PhysicsToggle;
    internal TextBlock ReduceMotionLabel;
    internal TextBlock ReduceMotionHint;
    internal CheckBox ReduceMotionToggle;
    internal TextBlock MouseFollowLabel;
    internal ComboBox MouseFollowCombo;
    internal ComboBoxItem MouseFollowOffItem;
    internal ComboBoxItem MouseFollowEyesItem;
    internal ComboBoxItem MouseFollowHeadItem;
    internal ComboBoxItem MouseFollowBodyItem;
    internal TextBlock CharSectionVisual;
    internal TextBlock ClickThroughLabel;
    internal TextBlock ClickThroughHint;
    /// <summary>
    /// IsChecked is bool?, so reads need == true or GetValueOrDefault. Null is the indeterminate
    /// state, which code can set even when clicks only ever produce true or false.
    /// </summary>
    internal CheckBox GlobalClickThroughToggle;
    internal Border ClickThroughInfoCard;
    internal TextBlock ClickThroughPresetLabel;
    internal TextBlock ClickThroughPresetHint;
    internal Button ClickThroughPresetDisplayBtn;
    internal Button ClickThroughPresetWorkBtn;
    internal Button ClickThroughPresetInteractBtn;
    internal TextBlock ResolutionSectionLabel;
    internal TextBlock ResolutionPresetLabel;
    internal TextBlock ResolutionCurrentHint;
    internal ComboBox ResolutionPresetCombo;
    internal Button ResolutionApplyBtn;
    internal Grid ResolutionStatusRow;
    internal TextBlock ResolutionStatusText;
    internal TextBlock ResolutionFontScaleLabel;
    internal TextBlock CharSectionPerformance;
    internal TextBlock QualityLabel;
    /// <summary>
    /// Five quality items from very low to ultra. Index-based reads depend on that order, and
    /// SelectedIndex is -1 with no selection.
    /// </summary>
    internal ComboBox QualityCombo;
    internal ComboBoxItem QualityVeryLowItem;
    internal ComboBoxItem QualityLowItem;
    internal ComboBoxItem QualityBalancedItem;
    internal ComboBoxItem QualityHighItem;
    internal ComboBoxItem QualityUltraItem;
    internal TextBlock FrameRateLabel;
    /// <summary>
    /// The uncapped item carries no number, so it cannot be parsed from its text like the 30, 60
    /// and 120 items.
    /// </summary>
    internal ComboBox FrameRateCombo;
    internal ComboBoxItem FrameRate30Item;
    internal ComboBoxItem FrameRate60Item;
    internal ComboBoxItem FrameRate120Item;
    internal ComboBoxItem FrameRateUncapItem;
    internal TextBlock VsyncLabel;
    internal CheckBox VsyncToggle;
    internal TextBlock PushStatusText;
    internal TextBlock PushTimeLabel;
    internal Button PushUnityBtn;

    // ═══════════════════ Tab Audio ═══════════════════

    internal TabItem TabAudio;
    internal TextBlock AudioSectionVolume;
    internal TextBlock VolMasterTextLabel;
    /// <summary>
    /// The volume sliders clamp the same way, so a stored volume outside the range comes back
    /// clamped after a load and save.
    /// </summary>
    internal Slider VolMasterSlider;
    internal TextBlock VolMasterLabel;
    internal TextBlock VolVoiceTextLabel;
    internal Slider VolVoiceSlider;
    internal TextBlock VolVoiceLabel;
    internal TextBlock VolSfxTextLabel;
    internal Slider VolSfxSlider;
    internal TextBlock VolSfxLabel;
    internal TextBlock VolBgmTextLabel;
    internal Slider VolBgmSlider;
    internal TextBlock VolBgmLabel;
    internal TextBlock AudioSectionTts;
    internal Border TtsStatusCard;
    internal System.Windows.Shapes.Ellipse TtsDot;
    internal TextBlock TtsStatusLabel;
    internal TextBlock TtsEngineDetail;
    internal TextBlock TtsEngineLabel;
    internal ComboBox TtsEngineCombo;
    internal ComboBoxItem TtsEngineOffItem;
    internal ComboBoxItem TtsEngineSystemItem;
    internal ComboBoxItem TtsEngineCustomItem;
    internal TextBlock TtsEndpointLabel;
    internal TextBox TtsEndpointBox;
    internal TextBlock TtsSpeechRateTextLabel;
    internal Slider TtsSpeechRateSlider;
    internal TextBlock TtsSpeechRateLabel;
    internal TextBlock TtsPitchTextLabel;
    internal Slider TtsPitchSlider;
    internal TextBlock TtsPitchLabel;
    internal TextBlock AudioSectionTtsTray;
    internal Button BtnOpenTtsWizard;
    internal Border TtsIpcReadyBanner;
    internal System.Windows.Shapes.Ellipse TtsIpcDot;
    internal TextBlock TtsIpcReadyTitle;
    internal TextBlock TtsIpcReadyDetail;
    internal Button BtnTtsIpcRefresh;
    internal TextBlock TtsQualityPresetLabel;
    internal TextBlock TtsQualityPresetHint;
    internal ComboBox TtsQualityPresetCombo;
    internal TextBlock TtsPrimaryEngineLabel;
    internal TextBlock TtsPrimaryEngineHint;
    internal ComboBox TtsPrimaryEngineCombo;
    internal Border TtsEngineHealthCard;
    internal TextBlock TtsEngineHealthTitle;
    internal System.Windows.Shapes.Ellipse TtsHealthDotEdge;
    internal TextBlock TtsHealthEdgeDetail;
    internal TextBlock TtsHealthEdgeLatency;
    internal System.Windows.Shapes.Ellipse TtsHealthDotSapi;
    internal TextBlock TtsHealthSapiDetail;
    internal Grid TtsHealthRowBaidu;
    internal System.Windows.Shapes.Ellipse TtsHealthDotBaidu;
    internal TextBlock TtsHealthBaiduDetail;
    internal Grid TtsHealthRowXfyun;
    internal System.Windows.Shapes.Ellipse TtsHealthDotXfyun;
    internal TextBlock TtsHealthXfyunDetail;
    internal Grid TtsHealthRowElevenLabs;
    internal System.Windows.Shapes.Ellipse TtsHealthDotElevenLabs;
    internal TextBlock TtsHealthElevenLabsDetail;
    internal TextBlock TtsActiveEngineSummary;
    internal TextBlock TtsVoiceLabel;
    internal TextBlock TtsVoiceHint;
    internal ComboBox TtsVoiceCombo;
    internal TextBlock TtsStreamingLabel;
    internal TextBlock TtsStreamingHint;
    internal CheckBox TtsStreamingCheck;
    internal TextBlock TtsPhonemeLabel;
    internal TextBlock TtsPhonemeHint;
    internal CheckBox TtsPhonemeCheck;
    internal TextBlock TtsCacheSizeLabel;
    internal Slider TtsCacheSizeSlider;
    internal TextBlock TtsCacheSizeValueLabel;
    internal TextBlock TtsEmotionProfilesLabel;
    internal Button BtnEditTtsEmotionProfiles;
    /// <summary>
    /// DataGrid edits stay pending until the cell or row edit is committed. Code that reads the
    /// bound items while an edit is still open does not see the new value.
    /// </summary>
    internal DataGrid TtsEmotionProfileGrid;
    internal TextBox TtsTestInputBox;
    internal Button BtnTtsTest;
    internal Button BtnTtsStop;
    internal TextBlock TtsDiagStatusBar;
    internal TextBlock AudioSectionStt;
    internal Border VoiceStatusCard;
    internal System.Windows.Shapes.Ellipse VoiceDot;
    internal TextBlock VoiceStatusLabel;
    internal TextBlock VoiceMicDetail;
    internal TextBlock VoiceEnableLabel;
    internal TextBlock VoiceEnableHint;
    internal CheckBox VoiceEnableToggle;
    internal Grid VoiceHardStartRow;
    internal TextBlock VoiceHardStartLabel;
    internal TextBlock VoiceHardStartHint;
    /// <summary>
    /// Setting IsChecked from code raises Checked or Unchecked just as a click does. That is why
    /// _suppressVoiceHardStartCallback is needed while the handler assigns the value itself.
    /// </summary>
    internal CheckBox VoiceHardStartToggle;
    internal Grid VoiceTriggerRow;
    internal TextBlock VoiceTriggerLabel;
    internal TextBlock VoiceTriggerHint;
    /// <summary>
    /// Three trigger items: push-to-talk, wake word and both. Code that reads SelectedIndex depends
    /// on that order.
    /// </summary>
    internal ComboBox VoiceTriggerCombo;
    internal ComboBoxItem VoiceTriggerPttItem;
    internal ComboBoxItem VoiceTriggerWakewordItem;
    internal ComboBoxItem VoiceTriggerBothItem;
    internal Grid VoiceLangRow;
    internal TextBlock VoiceLangLabel;
    internal ComboBox VoiceLangCombo;
    internal ComboBoxItem VoiceLangZhItem;
    internal Grid VoicePttRow;
    internal TextBlock VoicePttLabel;
    internal TextBlock VoicePttHint;
    internal TextBox VoicePttBox;
    internal Grid VoiceWakewordRow;
    internal TextBlock VoiceWakewordLabel;
    internal TextBlock VoiceWakewordHint;
    internal TextBox VoiceWakewordBox;
    internal TextBlock AudioSectionEngine;
    internal Grid SttEngineRow;
    internal TextBlock SttEngineLabelText;
    internal TextBlock SttEngineHint;
    /// <summary>
    /// Four engine items with auto first. An index-based mapping breaks if the items are reordered.
    /// </summary>
    internal ComboBox SttEngineCombo;
    internal ComboBoxItem SttEngineAutoItem;
    internal ComboBoxItem SttEngineBaiduItem;
    internal ComboBoxItem SttEngineSherpaItem;
    internal ComboBoxItem SttEngineSapiItem;
    internal Border BaiduConfigPanel;
    internal Border BaiduOfficialKeyBadge;
    internal System.Windows.Shapes.Ellipse BaiduOfficialKeyDot;
    internal TextBlock BaiduOfficialKeyLabel;
    internal Button BaiduClearUserKeyBtn;
    internal TextBox BaiduAppIdBox;
    internal TextBox BaiduApiKeyBox;
    /// <summary>
    /// PasswordBox.Password is not a dependency property, so it cannot be data-bound. The value has
    /// to be read and written in code.
    /// </summary>
    internal PasswordBox BaiduSecretKeyBox;
    internal ComboBox BaiduDevPidCombo;
    internal Border BaiduUsagePanel;
    internal TextBlock BaiduUsageLabel;
    internal Button BaiduUsageResetBtn;
    internal Border BaiduUsageBar;
    internal TextBlock BaiduUsageHint;
    internal Border ModelMgrPanel;
    internal Button ModelRefreshBtn;
    internal ItemsControl ModelListPanel;
    /// <summary>
    /// Each language row is a fixed set of seven controls: row, status, progress grid, bar, label,
    /// download and delete. Another language needs the same set declared.
    /// </summary>
    internal Grid ModelRowZhCN;
    internal TextBlock ModelStatusZhCN;
    internal Grid ModelProgressZhCN;
    /// <summary>
    /// ProgressBar also coerces Value into its range. A progress report above Maximum shows as full
    /// rather than throwing.
    /// </summary>
    internal ProgressBar ModelBarZhCN;
    internal TextBlock ModelProgressLabelZhCN;
    internal Button ModelDownloadZhCN;
    internal Button ModelDeleteZhCN;
    internal Grid ModelRowEnUS;
    internal TextBlock ModelStatusEnUS;
    internal Grid ModelProgressEnUS;
    internal ProgressBar ModelBarEnUS;
    internal TextBlock ModelProgressLabelEnUS;
    internal Button ModelDownloadEnUS;
    internal Button ModelDeleteEnUS;
    internal Grid ModelRowJaJP;
    internal TextBlock ModelStatusJaJP;
    internal Grid ModelProgressJaJP;
    internal ProgressBar ModelBarJaJP;
    internal TextBlock ModelProgressLabelJaJP;
    internal Button ModelDownloadJaJP;
    internal Button ModelDeleteJaJP;
    internal TextBlock ModelStorageHint;
    internal TextBlock MicTestSectionLabel;
    internal ComboBox MicTestDeviceCombo;
    internal Button MicTestToggleBtn;
    internal System.Windows.Shapes.Ellipse MicTestEngineDot;
    internal TextBlock MicTestEngineLabel;
    internal ItemsControl MicVuBar;
    internal TextBlock MicVuRmsLabel;
    internal Button MicTestClearBtn;
    internal TextBlock MicTestResultText;
    internal TextBlock MicTestResultMeta;
    internal TextBlock MicTranscriptPathLabel;
    internal TextBlock VoiceActiveSectionLabel;
    internal Border VoiceActiveStatusCard;
    internal Border PttActiveBadge;
    internal System.Windows.Shapes.Ellipse PttActiveDot;
    internal TextBlock PttActiveHotkeyLabel;
    internal Border WakewordActiveBadge;
    internal System.Windows.Shapes.Ellipse WakewordActiveDot;
    internal TextBlock WakewordActiveLabel;
    internal Border RecordingActiveBadge;
    internal System.Windows.Shapes.Ellipse RecordingActiveDot;
    internal TextBlock RecordingActiveLabel;
    internal TextBlock VoiceServiceStatusLabel;
    internal Border UnityRequestBadge;
    internal System.Windows.Shapes.Ellipse UnityRequestDot;
    internal TextBlock UnityRequestLabel;
    internal TextBlock AudioPushStatusText;
    internal Button AudioPushUnityBtn;

    // ═══════════════════ Tab Gateway ═══════════════════

    internal TabItem TabGateway;
    internal System.Windows.Shapes.Ellipse GatewayDot;
    internal TextBlock GatewayStatusText;
    internal TextBlock GatewayLatencyText;
    internal Button GatewayRefreshBtn;
    internal System.Windows.Shapes.Ellipse LocMindDot;
    internal TextBlock LocMindHintText;
    internal TextBlock GatewaySectionPath;
    internal TextBlock OpenClawPathDirLabel;
    internal TextBox OpenClawPathBox;
    internal Button BrowseOpenClawBtn;
    internal TextBlock OpenClawPathHint;
    internal TextBlock InstallerTitleLabel;
    internal Button InstallOcButton;
    internal Button CancelInstallButton;
    internal ScrollViewer InstallOutputScroll;
    /// <summary>
    /// The output TextBlock sits inside InstallOutputScroll. A ScrollViewer does not follow new
    /// content on its own, so showing the latest appended line needs an explicit scroll to the end.
    /// </summary>
    internal TextBlock InstallOutputBox;
    internal TextBlock InstallStatusHint;
    internal TextBlock GatewaySectionPrimary;
    internal TextBlock BackendTypeLabel;
    /// <summary>
    /// Four backend items. An index-based mapping depends on their order, and SelectedItem is null
    /// when nothing is selected.
    /// </summary>
    internal ComboBox PrimaryBackendCombo;
    internal ComboBoxItem BackendOpenClawItem;
    internal ComboBoxItem BackendOllamaItem;
    internal ComboBoxItem BackendOpenAiItem;
    internal ComboBoxItem BackendCustomItem;
    internal TextBlock ApiEndpointLabel;
    internal TextBox PrimaryUrlBox;
    internal TextBlock ModelNameLabel;
    internal TextBox PrimaryModelBox;
    internal TextBox ApiKeyBox;
    internal TextBlock ApiKeyHintLabel;
    internal TextBlock GatewaySectionParams;
    internal TextBlock TempHintLabel;
    internal Slider TempSlider;
    internal TextBlock TempLabel;
    internal TextBlock TopPHintLabel;
    internal Slider TopPSlider;
    internal TextBlock TopPLabel;
    internal TextBlock MaxTokensTextLabel;
    /// <summary>
    /// Token counts are whole numbers but Value is a double. Convert with rounding rather than
    /// truncation so that a reading like 511.9 becomes 512.
    /// </summary>
    internal Slider MaxTokensSlider;
    internal TextBlock MaxTokensLabel;
    internal TextBlock ContextTurnsTextLabel;
    /// <summary>
    /// The context turn count comes from a double Value and needs the same rounding as the other
    /// count sliders.
    /// </summary>
    internal Slider ContextTurnsSlider;
    internal TextBlock ContextTurnsLabel;
    internal TextBlock SystemPromptHint;
    /// <summary>
    /// _systemPromptIsDefault is a separate field from this box's Text. Changing the text does not
    /// update the flag by itself.
    /// </summary>
    internal TextBox SystemPromptBox;
    internal TextBlock GatewaySectionFallback;
    internal TextBlock FallbackEnableLabel;
    internal TextBlock FallbackEnableHint;
    internal CheckBox FallbackToggle;
    internal TextBlock FallbackEndpointLabel;
    internal TextBox FallbackUrlBox;
    internal TextBlock FallbackModelLabel;
    internal TextBox FallbackModelBox;
    internal TextBlock AutoConfigSectionLabel;
    internal TextBlock AutoConfigSectionHint;
    /// <summary>
    /// A Border has no Click event, so these bordered option tiles take clicks through mouse events
    /// rather than a Command or Click handler.
    /// </summary>
    internal Border AutoCfgBtnA_Border;
    internal TextBlock AutoCfgBtnA_Icon;
    internal TextBlock AutoCfgBtnA_Sub;
    internal Border AutoCfgBtnB_Border;
    internal TextBlock AutoCfgBtnB_Icon;
    internal TextBlock AutoCfgBtnB_Sub;
    internal Border AutoCfgBtnC_Border;
    internal TextBlock AutoCfgBtnC_Icon;
    internal TextBlock AutoCfgBtnC_Sub;
    internal Border AutoCfgBtnD_Border;
    internal TextBlock AutoCfgBtnD_Icon;
    internal TextBlock AutoCfgBtnD_Sub;
    internal Button AutoCfgRunBtn;
    internal Button AutoCfgRunAllBtn;
    internal Button AutoCfgClearBtn;
    internal Border AutoCfgResultBorder;
    internal System.Windows.Shapes.Ellipse AutoCfgResultDot;
    internal TextBlock AutoCfgResultTitle;
    internal StackPanel AutoCfgResultDetail;
    internal TextBlock AutoCfgResultOcWs;
    internal TextBlock AutoCfgResultOcHttp;
    internal TextBlock AutoCfgResultOllama;
    internal TextBlock AutoCfgResultOllamaModel;
    internal TextBlock AutoCfgResultNotFound;
    internal TextBlock RouterSectionLabel;
    internal TextBlock RouterSectionHint;
    internal System.Windows.Shapes.Ellipse RouterStatusDot;
    internal TextBlock RouterStatusText;
    internal TextBlock RouterActiveAgentText;
    internal ItemsControl RouterSlotList;
    internal Button RouterProbeBtn;
    internal TextBlock RouterModeLabel;
    internal ComboBox RouterModeCombo;
    internal TextBlock RouterProbeIntervalLabel;
    internal Slider RouterProbeIntervalSlider;
    internal TextBlock RouterProbeIntervalText;
    internal TextBlock RouterFailoverLabel;
    internal TextBlock RouterFailoverHint;
    internal CheckBox RouterAutoFailoverToggle;
    internal TextBlock RouterAutoPromoteLabel;
    internal TextBlock RouterAutoPromoteHint;
    internal CheckBox RouterAutoPromoteToggle;
    internal TextBlock RouterOllamaLabel;
    internal TextBlock RouterOllamaUrlLabel;
    internal TextBox RouterOllamaUrlBox;
    internal TextBlock RouterOllamaModelLabel;
    internal TextBox RouterOllamaModelBox;
    internal TextBlock RouterCustomLabel;
    internal TextBlock RouterCustomHint;
    internal Border ChinaProviderHeader;
    internal TextBlock ChinaRegionTitle;
    internal TextBlock ChinaRegionSubtitle;
    internal TextBlock ChinaRegionCount;
    internal TextBlock ChinaExpandIcon;
    internal StackPanel ChinaProviderList;
    internal Grid RowDeepSeek;
    internal Grid RowQwen;
    internal Grid RowGlm;
    internal Grid RowErnie;
    internal Grid RowKimi;
    internal Grid RowDoubao;
    internal Grid RowMiniMax;
    internal Grid RowSenseNova;
    internal Grid RowBaichuan;
    internal Grid RowYiAi;
    internal Border GlobalProviderHeader;
    internal TextBlock GlobalRegionTitle;
    internal TextBlock GlobalRegionSubtitle;
    internal TextBlock GlobalRegionCount;
    internal TextBlock GlobalExpandIcon;
    internal StackPanel GlobalProviderList;
    internal Grid RowOpenAI;
    internal Grid RowClaude;
    internal Grid RowGemini;
    internal Grid RowMistral;
    internal Grid RowGroq;
    internal Grid RowTogether;
    internal Grid RowPerplexity;
    internal Grid RowCohere;
    internal Grid RowOpenRouter;
    internal Grid RowFireworks;
    internal ItemsControl RouterCustomSlotList;
    internal TextBlock RouterPresetLabel;
    internal ComboBox RouterPresetCombo;
    internal Button RouterApplyPresetBtn;
    internal TextBlock OfficialRelaySectionLabel;
    internal TextBlock OfficialRelayHintText;
    internal CheckBox OfficialRelayToggle;
    internal System.Windows.Shapes.Ellipse OfficialRelayDot;
    internal TextBlock OfficialRelayStatusText;
    internal TextBlock GatewayPushStatusText;
    internal Button GatewayPushBtn;

    // ═══════════════════ Tab Assistant ═══════════════════

    internal TabItem TabAssistant;
    internal TextBlock AssistantSectionLabel;
    internal TextBlock AssistantSectionHint;
    internal TextBlock AssistantEnabledLabel;
    internal TextBlock AssistantStatusHint;
    internal CheckBox AssistantEnabledToggle;
    internal TextBlock AssistantSectionWebLabel;
    internal TextBlock AssistantSummaryLabel;
    internal TextBlock AssistantSummaryHint;
    internal CheckBox AssistantSummaryToggle;
    internal TextBlock AssistantArchiveLabel;
    internal TextBlock AssistantArchiveHint;
    internal CheckBox AssistantArchiveToggle;
    internal TextBlock AssistantFormLabel;
    internal TextBlock AssistantFormHint;
    internal TextBlock AssistantProfileCaption;
    internal TextBlock AssistantProfileLabel;
    internal CheckBox AssistantFormToggle;
    internal TextBlock AssistantSectionCronLabel;
    internal TextBlock AssistantCronCountLabel;
    internal Border AssistantCronListContainer;
    internal StackPanel AssistantCronList;
    internal TextBlock AssistantCronEmptyText;
    internal Button AssistantAddCronBtn;
    internal TextBlock AssistantSectionChatLabel;
    internal TextBlock AssistantChatReplyLabel;
    internal TextBlock AssistantChatReplyHint;
    /// <summary>
    /// The platform boxes are separate CheckBoxes, so any combination, including none, can be
    /// checked at once.
    /// </summary>
    internal CheckBox ChatPlatformWeChat;
    internal CheckBox ChatPlatformQQ;
    internal CheckBox ChatPlatformTelegram;
    internal CheckBox ChatPlatformDiscord;
    internal CheckBox AssistantChatToggle;
    internal TextBlock AssistantSectionFoxLabel;
    internal System.Windows.Shapes.Ellipse McpFoxDot;
    internal TextBlock McpFoxStatusLabel;
    internal TextBlock McpFoxDetailLabel;
    internal Button McpFoxTestBtn;
    internal TextBlock AssistantSectionKbLabel;
    internal TextBlock KbArchiveCaption;
    internal TextBlock KbArchiveCount;
    internal TextBlock KbFormCaption;
    internal TextBlock KbFormCount;
    internal TextBlock KbPrivacyNote;
    internal Button KbClearBtn;

    // ═══════════════════ Tab Advanced ═══════════════════

    internal TabItem TabAdvanced;
    internal TextBlock AdvancedSectionIpc;
    internal TextBlock AdvancedIpcHint;
    internal TextBlock NamedPipeLabel;
    internal TextBlock NamedPipeHint;
    internal CheckBox UseNamedPipeToggle;
    internal TextBlock IpcPortLabel;
    internal TextBlock IpcPortHint;
    /// <summary>
    /// Raw text. A TCP port has to parse as an integer from 0 to 65535, so empty, non-numeric or
    /// overflowing input has to be handled wherever it is parsed.
    /// </summary>
    internal TextBox IpcPortBox;
    internal TextBlock IpcEndpointLabel;
    internal TextBlock IpcEndpointHint;
    internal TextBlock IpcCurrentEndpointText;
    internal TextBlock UnityArgsLabel;
    internal TextBlock UnityArgsHint;
    internal TextBox UnityArgsBox;
    internal TextBlock AdvancedSectionDebug;
    internal TextBlock LogLevelTextLabel;
    internal TextBlock LogLevelHint;
    /// <summary>
    /// Four log levels from debug to error. An index-based mapping depends on that order.
    /// </summary>
    internal ComboBox LogLevelCombo;
    internal ComboBoxItem LogLevelDebugItem;
    internal ComboBoxItem LogLevelInfoItem;
    internal ComboBoxItem LogLevelWarningItem;
    internal ComboBoxItem LogLevelErrorItem;
    internal TextBlock LogPathLabel;
    internal Button OpenLogFileBtn;
    internal TextBlock AdvancedSectionAgent;
    internal TextBlock AdvancedSectionAgentHint;
    internal TextBlock AgentOmniLabel;
    internal TextBlock AgentOmniHint;
    internal CheckBox AgentOmniToggle;
    internal TextBlock AgentWebLabel;
    internal TextBlock AgentWebHint;
    internal CheckBox AgentWebToggle;
    internal TextBlock AgentVectorLabel;
    internal TextBlock AgentVectorHint;
    internal CheckBox AgentVectorToggle;
    internal TextBlock AgentTutorialLabel;
    internal TextBlock AgentTutorialHint;
    internal CheckBox AgentTutorialToggle;
    internal TextBlock AdvancedSectionDev;
    internal TextBlock DevModeStatusLabel;
    internal TextBlock DevModeStatusHint;
    internal Border DevModeBadge;
    internal TextBlock DevModeBadgeText;
    internal Grid DevModeUnlockRow;
    internal TextBlock DevCodeInputLabel;
    internal TextBlock DevCodeInputHint;
    /// <summary>
    /// Also a PasswordBox, so the entered code is only available through the Password property in
    /// code, not through a binding.
    /// </summary>
    internal PasswordBox DevCodeInputBox;
    internal Button DevModeToggleBtn;
    internal TextBlock DevModeMsg;
    internal TextBlock AdvancedSectionData;
    internal TextBlock ExportConfigLabel;
    internal TextBlock ExportConfigHint;
    internal Button ExportConfigBtn;
    internal TextBlock ImportConfigLabel;
    internal TextBlock ImportConfigHint;
    internal Button ImportConfigBtn;
    internal TextBlock ResetConfigLabel;
    internal TextBlock ResetConfigHint;
    internal Button ResetConfigBtn;
    internal TextBlock VersionLabel;
    internal TextBlock BuildInfoLabel;

    // ═══════════════════ Tab RPA Pro ═══════════════════

    internal TabItem TabRpaPro;
    internal ComboBox CbRpa_Profile;
    internal Button BtnRpa_SaveProfile;
    internal Button BtnRpa_ImportProfile;
    internal Button BtnRpa_ExportProfile;
    internal CheckBox RpaL1EnabledToggle;
    /// <summary>
    /// Same port rule as IpcPortBox: the text only becomes a port once it parses into 0 to 65535.
    /// </summary>
    internal TextBox RpaCdpPortBox;
    internal CheckBox RpaL2EnabledToggle;
    /// <summary>
    /// Holds raw text. Any number read from it comes through a parse step, and that step has to
    /// handle empty or non-numeric input.
    /// </summary>
    internal TextBox RpaL3ThresholdBox;
    internal CheckBox RpaL3EnabledToggle;
    internal TextBlock RpaFoxStatusHint;
    internal CheckBox RpaFoxEnabledToggle;
    internal TextBox RpaFoxBaseUrlBox;
    internal Button BtnRpa_TestFoxConn;
    internal CheckBox RpaFoxAsBackendToggle;
    internal TextBox RpaFoxQualityBox;
    internal CheckBox RpaChatEnabledToggle;
    internal TextBox RpaChatContextBox;
    internal CheckBox RpaDynamicEnabledToggle;
    internal ComboBox CbRpa_RiskPreference;
    internal TextBlock RpaL1RateLabel;
    internal TextBlock RpaL2RateLabel;
    internal TextBlock RpaFoxRateLabel;
    internal TextBlock RpaP50Label;
    internal TextBlock RpaFormLearnLabel;
    internal Button BtnRpa_OpenDiag;

    // ═══════════════════ Tab ClawX ═══════════════════

    internal TabItem TabClawX;
    internal TextBlock ClawXSectionMain;
    internal TextBlock ClawXSectionHint;
    internal TextBlock ClawXEnabledLabel;
    internal TextBlock ClawXEnabledHint;
    internal CheckBox ClawXEnabledToggle;
    internal TextBlock ClawXSectionProcess;
    internal TextBlock ClawXExeLabel;
    internal TextBlock ClawXExeHint;
    internal TextBox ClawXExePathBox;
    internal Button ClawXExeBrowseBtn;
    internal TextBlock ClawXAutoLaunchLabel;
    internal TextBlock ClawXAutoLaunchHint;
    internal CheckBox ClawXAutoLaunchToggle;
    internal TextBlock ClawXCloseWithLabel;
    internal TextBlock ClawXCloseWithHint;
    internal CheckBox ClawXCloseWithToggle;
    internal TextBlock ClawXSectionBridge;
    internal TextBlock ClawXBridgePortLabel;
    internal TextBlock ClawXBridgePortHint;
    /// <summary>
    /// The bridge port is also free text and needs the same parse and range check.
    /// </summary>
    internal TextBox ClawXBridgePortBox;
    internal Border ClawXBridgeStatusCard;
    internal TextBlock ClawXBridgeStatusText;
    internal Button ClawXReconnectBtn;
    internal TextBlock ClawXSectionChat;
    internal TextBlock ClawXDeepLinkLabel;
    internal TextBlock ClawXDeepLinkHint;
    internal ComboBox ClawXDeepLinkCombo;
    internal TextBlock ClawXToastLabel;
    internal TextBlock ClawXToastHint;
    internal CheckBox ClawXToastToggle;
    internal TextBlock ClawXChatUiLabel;
    internal TextBlock ClawXChatUiHint;
    internal CheckBox ClawXChatUiToggle;
    internal Border ClawXLiteNotice;
    internal TextBlock ClawXLiteNoticeText;

    // ═══════════════════ Tab License ═══════════════════

    internal TabItem LicenseTab;
    internal StackPanel LicensePanel;
    internal TextBlock LicSectionStatus;
    internal System.Windows.Shapes.Ellipse LicStatusDot;
    internal TextBlock LicStatusLabel;
    internal Button BtnActivate;
    internal TextBlock LicEditionLabel;
    internal TextBlock LicCharIdLabel;
    internal TextBlock LicSectionDevices;
    internal TextBlock LicDevicesBoundLabel;
    internal TextBlock DeviceSlotsLabel;
    internal Border DeviceSlotBar;
    internal TextBlock LicDevicesCurrentLabel;
    internal ItemsControl DeviceList;
    internal TextBlock NoDeviceHint;
    internal TextBlock LicSectionChain;
    internal TextBlock ChainStatusLabel;
    internal TextBlock ChainDetailLabel;
    internal Button BtnVerifyChain;
    internal StackPanel LicCdKeyLocalSection;
    internal TextBlock LicSectionCdKey;
    internal System.Windows.Shapes.Ellipse LicCdKeyDot;
    internal TextBlock LicCdKeyStatusLabel;
    internal Button BtnReportCdKey;
    internal TextBlock LicCdKeyDescLabel;
    internal Button BtnRegisterCdKey;
    internal TextBlock LicSectionAccount;
    internal Button BtnRefreshLicense;
    internal Button BtnPortal;

    // ═══════════════════ Tab LFV ═══════════════════

    internal TabItem TabLfv;
    internal StackPanel LfvPanel;
    internal TextBlock LfvSectionStatus;
    internal System.Windows.Shapes.Ellipse LfvStatusDot;
    internal TextBlock LfvStatusLabel;
    internal TextBlock LfvConfidenceLabel;
    internal TextBlock LfvGraceLabel;
    internal Button BtnLfvRefresh;
    internal TextBlock LfvSectionSwitch;
    internal TextBlock LfvEnableLabel;
    internal TextBlock LfvEnableHint;
    internal CheckBox LfvEnabledToggle;
    internal TextBlock LfvSectionFp;
    internal TextBlock LfvFpPassLabel;
    internal TextBlock LfvFpPassHint;
    /// <summary>
    /// The fingerprint pass, drift and grace fields are TextBoxes too, so their numbers exist only
    /// after parsing and failed parses must be handled there.
    /// </summary>
    internal TextBox LfvFpPassInput;
    internal TextBlock LfvFpDriftLabel;
    internal TextBlock LfvFpDriftHint;
    internal TextBox LfvFpDriftInput;
    internal TextBlock LfvSectionGrace;
    internal TextBlock LfvGraceWarnLabel;
    internal TextBlock LfvGraceWarnHint;
    internal TextBox LfvGraceWarnInput;
    internal TextBlock LfvSectionDiag;
    internal TextBlock LfvDiagLogLabel;
    internal TextBlock LfvDiagLogHint;
    internal CheckBox LfvDiagLogToggle;
    internal TextBlock LfvSectionFpInfo;
    internal StackPanel LfvFpInfoPanel;
    internal Button BtnLfvRefreshFp;
    internal TextBlock LfvSectionCdKey;
    internal TextBlock LfvCdKeyHint;
    internal TextBlock LfvCdKeyBindingLabel;
    internal System.Windows.Shapes.Ellipse DotLfvCdKeyBinding;
    internal TextBlock TxtLfvCdKeyBinding;
    internal TextBlock TxtLfvCdKeyRateLimit;
    /// <summary>
    /// A WPF TextBox has no built-in placeholder, so LfvCdKeyPlaceholder is a separate TextBlock.
    /// Its visibility has to follow whether Text is empty.
    /// </summary>
    internal TextBox LfvCdKeyInput;
    internal TextBlock LfvCdKeyPlaceholder;
    internal Button BtnLfvCdKeyVerify;
    internal TextBlock TxtLfvCdKeyResult;

    // ═══════════════════ Tab Spry ClawX ═══════════════════

    internal TabItem TabSpryClawX;
    internal TextBlock SpryEnabledLabel;
    internal TextBlock SpryEnabledHint;
    internal CheckBox SpryEnabledToggle;
    internal TextBlock SpryAutoConnectLabel;
    internal CheckBox SpryAutoConnectToggle;
    internal TextBlock SpryOcWsUrlLabel;
    internal TextBox SpryOcWsUrlBox;
    /// <summary>
    /// The token box is a PasswordBox too, so loading and saving the token go through Password in
    /// code.
    /// </summary>
    internal PasswordBox SpryTokenBox;
    internal Button SprySaveTokenBtn;
    internal TextBlock SpryTokenStatusText;
    internal Button SpryReconnectBtn;
    internal CheckBox SpryEnableAiToggle;
    internal CheckBox SpryEnableSkillToggle;
    /// <summary>
    /// Poll interval and RPC timeout are entered as text and only become numbers after parsing.
    /// Zero or negative results need handling wherever they are used.
    /// </summary>
    internal TextBox SpryChannelPollBox;
    internal TextBox SpryRpcTimeoutBox;
    internal ComboBox SpryLogLevelCombo;
    internal CheckBox SpryTraceRpcToggle;
    internal CheckBox SpryRouteLogToggle;
    internal TextBlock SpryRemoteOcSectionHeader;
    internal TextBlock SpryRemoteOcSectionHint;
    internal TextBlock SpryOcInstanceSummaryText;
    internal Button SpryAddRemoteOcBtn;
    internal Border SpryRemoteTestPanel;
    internal TextBox SpryTestWsUrlBox;
    internal Button SpryRunTestBtn;
    internal TextBlock SpryTestResultText;
    internal ItemsControl SpryTestStepsPanel;
    internal Border SpryLiteNotice;

    // ═══════════════════ Tab TTNet Pro ═══════════════════

    internal TabItem TabTTNetPro;
    internal TextBlock ProSectionLabel;
    internal TextBlock ProSectionHint;
    internal TextBlock ProEnableLabel;
    internal TextBlock ProEnableHint;
    internal CheckBox ProEnabledToggle;
    internal TextBlock ProSectionDiscovery;
    internal TextBlock ProSsdpLabel;
    internal TextBlock ProSsdpHint;
    internal CheckBox ProSsdpToggle;
    internal TextBlock ProSsdpHighFreqTitle;
    internal TextBlock ProSsdpHighFreqHint;
    internal Slider ProSsdpHighFreqSlider;
    internal TextBlock ProSsdpHighFreqLabel;
    internal TextBlock ProPeerCacheLabel;
    internal TextBlock ProPeerCacheHint;
    internal CheckBox ProPeerCacheToggle;
    internal TextBlock ProCacheValidityLabel;
    internal TextBlock ProCacheValidityHint;
    internal ComboBox ProCacheValidityCombo;
    internal TextBlock ProAdaptiveScanLabel;
    internal TextBlock ProAdaptiveScanHint;
    internal CheckBox ProAdaptiveScanToggle;
    internal TextBlock ProScanDelayTitle;
    internal TextBlock ProScanDelayHint;
    internal Slider ProScanDelaySlider;
    internal TextBlock ProScanDelayLabel;
    internal TextBlock ProSectionConn;
    internal TextBlock ProUpnpLabel;
    internal TextBlock ProUpnpHint;
    internal CheckBox ProUpnpToggle;
    internal TextBlock ProLanTimeoutTitle;
    internal TextBlock ProLanTimeoutHint;
    internal Slider ProLanTimeoutSlider;
    internal TextBlock ProLanTimeoutLabel;
    internal TextBlock ProRacePresetTitle;
    internal TextBlock ProRacePresetHint;
    internal ComboBox ProRacePresetCombo;
    internal TextBlock ProSectionPath;
    internal TextBlock ProPathHealthLabel;
    internal TextBlock ProPathHealthHint;
    internal CheckBox ProPathHealthToggle;
    internal TextBlock ProRttWarnTitle;
    internal TextBlock ProRttWarnHint;
    /// <summary>
    /// The warning and switch RTT sliders are independent controls. Any ordering between their
    /// values has to be enforced in code, not by the sliders.
    /// </summary>
    internal Slider ProRttWarnSlider;
    internal TextBlock ProRttWarnLabel;
    internal TextBlock ProRttSwitchTitle;
    internal TextBlock ProRttSwitchHint;
    internal Slider ProRttSwitchSlider;
    internal TextBlock ProRttSwitchLabel;
    internal TextBlock ProHysteresisTitle;
    internal TextBlock ProHysteresisHint;
    internal Slider ProHysteresisSlider;
    internal TextBlock ProHysteresisLabel;
    internal TextBlock ProSectionCache;
    internal TextBlock ProCacheCountTitle;
    internal TextBlock ProCacheCountHint;
    internal Button ProExportCacheBtn;
    internal Button ProClearCacheBtn;
    internal Border ProLiteNotice;
    internal TextBlock ProLiteNoticeText;

    // ═══════════════════ Tab Cohort Sync ═══════════════════

    internal TabItem TabCohortSync;
    internal TextBlock CohortSyncTitle;
    internal Border CohortSyncStatusBanner;
    internal System.Windows.Shapes.Ellipse CohortSyncDot;
    internal TextBlock CohortSyncStatusText;
    internal TextBlock CohortSectionMode;
    internal TextBlock CohortOneClickLabel;
    internal TextBlock CohortOneClickHint;
    internal CheckBox CohortOneClickToggle;
    internal TextBlock CohortSectionMain;
    internal TextBlock CohortEnableLabel;
    internal TextBlock CohortEnableHint;
    internal CheckBox CohortSyncEnabledToggle;
    internal TextBlock CohortAdvancedLabel;
    internal Border CohortAdvancedPanel;
    internal TextBlock CohortSyncResolutionLabel;
    internal TextBlock CohortSyncResolutionHint;
    internal CheckBox CohortSyncResolutionToggle;
    internal TextBlock CohortSyncHotkeysLabel;
    internal TextBlock CohortSyncHotkeysHint;
    internal CheckBox CohortSyncHotkeysToggle;
    internal TextBlock CohortSyncClickThroughLabel;
    internal TextBlock CohortSyncClickThroughHint;
    internal CheckBox CohortSyncClickThroughToggle;
    internal TextBlock CohortSyncCharDisplayLabel;
    internal TextBlock CohortSyncCharDisplayHint;
    internal CheckBox CohortSyncCharDisplayToggle;
    internal TextBlock CohortSectionPolicy;
    internal TextBlock CohortPolicySourceLabel;
    internal TextBlock CohortPolicySourceHint;
    internal ComboBox CohortSyncPolicyCombo;
    internal TextBlock CohortSectionBroadcast;
    internal TextBlock CohortBroadcastLabel;
    internal TextBlock CohortBroadcastHint;
    internal CheckBox CohortBroadcastLocalToggle;
    internal TextBlock CohortSectionManual;
    internal Button CohortSyncBroadcastNowBtn;
    internal Button CohortSyncApplyDefaultsBtn;
    internal TextBlock CohortSyncLastActionHint;
    internal Border CohortSyncLiteNotice;
    internal TextBlock CohortSyncLiteNoticeText;

    // ═══════════════════ Tab Authority ═══════════════════

    internal TabItem TabAuthority;
    internal TextBlock AuthorityTitle;
    internal TextBlock AuthorityTitleHint;
    internal TextBlock AuthoritySectionMode;
    internal TextBlock AuthorityModeLabel;
    internal TextBlock AuthorityModeHint;
    internal ComboBox AuthModeCombo;
    /// <summary>
    /// A separate row from AuthModeCombo. Its visibility has to be kept in step with the selected
    /// mode in code.
    /// </summary>
    internal Grid AuthFollowTtidRow;
    internal TextBlock AuthorityFollowTtidLabel;
    internal TextBlock AuthorityFollowTtidHint;
    internal TextBox AuthFollowTtidBox;
    internal TextBlock AuthoritySectionIdle;
    internal TextBlock AuthorityIdleIntro;
    internal TextBlock AuthorityIdleUserLabel;
    internal TextBlock AuthorityIdleUserHint;
    internal Slider AuthIdleUserSlider;
    internal TextBlock AuthIdleUserLabel;
    internal TextBlock AuthorityIdleMechLabel;
    internal TextBlock AuthorityIdleMechHint;
    internal Slider AuthIdleMechSlider;
    internal TextBlock AuthIdleMechLabel;
    internal TextBlock AuthorityIdleProgLabel;
    internal TextBlock AuthorityIdleProgHint;
    internal Slider AuthIdleProgSlider;
    internal TextBlock AuthIdleProgLabel;
    internal TextBlock AuthoritySectionWin32;
    internal TextBlock AuthorityWin32Label;
    internal TextBlock AuthorityWin32Hint;
    internal CheckBox AuthWin32Toggle;
    internal TextBlock AuthorityClaimRateLabel;
    internal TextBlock AuthorityClaimRateHint;
    internal Slider AuthClaimRateSlider;
    internal TextBlock AuthClaimRateLabel;
    internal TextBlock AuthoritySectionFastPath;
    internal TextBlock AuthorityFastPathIntro;
    internal TextBlock AuthorityFastPathLabel;
    internal TextBlock AuthorityFastPathEnableHint;
    internal CheckBox AuthFastPathToggle;
    internal TextBlock AuthorityFpIntervalLabel;
    internal TextBlock AuthorityFpIntervalHint;
    internal Slider AuthFpIntervalSlider;
    internal TextBlock AuthFpIntervalLabel;
    internal TextBlock AuthorityFpDeadZoneLabel;
    internal TextBlock AuthorityFpDeadZoneHint;
    internal Slider AuthFpDeadZoneSlider;
    internal TextBlock AuthFpDeadZoneLabel;
    internal Border AuthLiteNotice;
    internal TextBlock AuthLiteNoticeText;

    // ═══════════════════ Tab Screen Calibration ═══════════════════

    internal TabItem TabScreenCalib;
    internal TextBlock CalibTitle;
    internal TextBlock CalibTitleHint;
    internal TextBlock CalibStatusCaption;
    internal TextBlock CalibSummaryText;
    internal TextBlock CalibSummaryDetailText;
    internal System.Windows.Shapes.Ellipse CalibStatusDot;
    internal TextBlock CalibSectionAction;
    internal Button BtnOpenCalibWindow;
    internal Button BtnRefreshCalibStatus;
    internal TextBlock CalibSectionRecords;
    /// <summary>
    /// As with the emotion profile grid, an open cell edit is not in the bound item until it is
    /// committed.
    /// </summary>
    internal DataGrid CalibRecordGrid;
    internal TextBlock CalibSectionGuide;
    internal TextBlock CalibGuideQuick;
    internal TextBlock CalibGuideManual4;
    internal TextBlock CalibGuideManual9;
    internal TextBlock CalibGuidePersist;
    internal Border CalibLiteNotice;
    internal TextBlock CalibLiteNoticeText;

    // ═══════════════════ Footer ═══════════════════

    internal Button CancelButton;
    internal Button SaveButton;
}
