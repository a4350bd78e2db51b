/*
 * Builds the whole settings window in code. Each control is a named field created by its own
 * initializer. InitializeComponent places those fields into panels, adds the combo box items,
 * subscribes the event handlers and then makes a three-row Grid the window's content. Each tab
 * comes from AddTab, which wraps a StackPanel in a ScrollViewer and appends the tab to MainTabs,
 * so tabs appear in the order AddTab is called. Fill, ProviderRow, AddItems, HookToggle and
 * HookHotkeyBox keep the per-tab code to a layout list followed by a block of subscriptions.
 * Instance field initializers run before any constructor body, so every field already exists when
 * InitializeComponent runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;

namespace BRINOTRO.TrayTool.UI;

public partial class SettingsWindow : Window
{
    // Title bar
    internal Grid TitleBar = new() { Name = nameof(TitleBar) };
    /// <summary>
    /// TitleBar is a Grid, and none of its children get a row or column, so all title-bar children
    /// share cell 0,0. They are drawn in the order Fill adds them, with the drag area first and the
    /// close button last and on top.
    /// </summary>
    internal TextBlock TitleLabel = new() { Name = nameof(TitleLabel) };
    /// <summary>
    /// Added after TitleLabel in that shared cell. Like every Ellipse field, it gets no size or
    /// brush in InitializeComponent, so its look depends on whatever sets those properties at run
    /// time.
    /// </summary>
    internal Ellipse TitleIpcDot = new() { Name = nameof(TitleIpcDot) };
    internal TextBlock TitleIpcLabel = new() { Name = nameof(TitleIpcLabel) };
    /// <summary>
    /// Last named child of the title bar. The unnamed close button added after it is right-aligned
    /// and wired to OnClose; being a local, it is reachable later only through TitleBar.Children.
    /// </summary>
    internal TextBlock TitleIpcDetail = new() { Name = nameof(TitleIpcDetail) };
    /// <summary>
    /// AddTab appends to its Items, so the tab strip follows the call order in InitializeComponent:
    /// fifteen tabs, from General to Screen calibration. The control sits in root row 1, the only
    /// star-sized row, so it takes whatever height the title bar and footer rows leave.
    /// </summary>
    internal TabControl MainTabs = new() { Name = nameof(MainTabs) };

    // General
    internal TabItem TabGeneral = new() { Name = nameof(TabGeneral) };
    /// <summary>
    /// First child of the General tab's StackPanel. Each tab stacks its children top to bottom in
    /// exactly the order they are passed to Fill, so moving a control on screen means moving its
    /// name in that argument list, not its field declaration.
    /// </summary>
    internal TextBlock SectionUiMode = new() { Name = nameof(SectionUiMode) };
    internal TextBlock UiModeLabel = new() { Name = nameof(UiModeLabel) };
    internal TextBlock UiModeHint = new() { Name = nameof(UiModeHint) };
    /// <summary>
    /// Its SelectionChanged goes to OnUiModeChanged rather than the shared OnSettingChanged. The
    /// subscription is made after AddItems, so filling the list raises nothing, and SelectedIndex
    /// stays -1 until code or the user picks an item.
    /// </summary>
    internal ComboBox UiModeCombo = new() { Name = nameof(UiModeCombo) };
    /// <summary>
    /// Added first, so it is index 0, with Simple at 1 and Connect at 2. Inserting an item ahead of
    /// it in the AddItems call would shift every later index, which matters to any code that reads
    /// SelectedIndex.
    /// </summary>
    internal ComboBoxItem UiModeItemProfessional = new() { Name = nameof(UiModeItemProfessional) };
    internal ComboBoxItem UiModeItemSimple = new() { Name = nameof(UiModeItemSimple) };
    internal ComboBoxItem UiModeItemConnect = new() { Name = nameof(UiModeItemConnect) };
    internal TextBlock UiModeDesc = new() { Name = nameof(UiModeDesc) };
    internal TextBlock UiModeSwitchNote = new() { Name = nameof(UiModeSwitchNote) };
    internal TextBlock SectionBasic = new() { Name = nameof(SectionBasic) };
    internal TextBlock LangLabel = new() { Name = nameof(LangLabel) };
    /// <summary>
    /// Receives only LangAutoItem, at index 0, in InitializeComponent, and its changes go to
    /// OnLangChanged. Any other language entries have to be added later for the list to hold more
    /// than one choice.
    /// </summary>
    internal ComboBox LangCombo = new() { Name = nameof(LangCombo) };
    internal ComboBoxItem LangAutoItem = new() { Name = nameof(LangAutoItem) };
    internal TextBlock AutostartLabel = new() { Name = nameof(AutostartLabel) };
    internal TextBlock AutostartHint = new() { Name = nameof(AutostartHint) };
    /// <summary>
    /// Wired with HookToggle, so OnSettingChanged runs for both Checked and Unchecked. That
    /// includes changes made by setting IsChecked from code, for example while stored values are
    /// loaded into the form.
    /// </summary>
    internal CheckBox AutostartToggle = new() { Name = nameof(AutostartToggle) };
    internal TextBlock NotifyLabel = new() { Name = nameof(NotifyLabel) };
    /// <summary>
    /// Same wiring as AutostartToggle. NotifyToggle, AutostartToggle and AnimToggle all funnel into
    /// one OnSettingChanged, which gets the toggle as sender.
    /// </summary>
    internal CheckBox NotifyToggle = new() { Name = nameof(NotifyToggle) };
    internal TextBlock SectionTray = new() { Name = nameof(SectionTray) };
    internal TextBlock AnimToggleLabel = new() { Name = nameof(AnimToggleLabel) };
    internal CheckBox AnimToggle = new() { Name = nameof(AnimToggle) };
    internal TextBlock LeftClickLabel = new() { Name = nameof(LeftClickLabel) };
    /// <summary>
    /// SelectionChanged is wired straight to OnSettingChanged. Its items are Toggle, Show and
    /// Settings at indexes 0, 1 and 2.
    /// </summary>
    internal ComboBox LeftClickCombo = new() { Name = nameof(LeftClickCombo) };
    internal ComboBoxItem LeftClickToggleItem = new() { Name = nameof(LeftClickToggleItem) };
    internal ComboBoxItem LeftClickShowItem = new() { Name = nameof(LeftClickShowItem) };
    internal ComboBoxItem LeftClickSettingsItem = new() { Name = nameof(LeftClickSettingsItem) };
    internal TextBlock SectionHotkeys = new() { Name = nameof(SectionHotkeys) };
    internal TextBlock HotkeysHint = new() { Name = nameof(HotkeysHint) };
    internal TextBlock HotkeysEnabledLabel = new() { Name = nameof(HotkeysEnabledLabel) };
    /// <summary>
    /// Goes to OnHotkeysEnabledChanged instead of the shared handler, still through HookToggle, so
    /// both directions of the check state reach it.
    /// </summary>
    internal CheckBox HotkeysEnabledToggle = new() { Name = nameof(HotkeysEnabledToggle) };
    internal TextBlock BossKeyLabel = new() { Name = nameof(BossKeyLabel) };
    /// <summary>
    /// One of five hotkey boxes passed to HookHotkeyBox, and all five get the same three handlers.
    /// The sender is the box itself, and its Name, set from nameof, is the only per-box identity
    /// assigned here.
    /// </summary>
    internal TextBox BossKeyBox = new() { Name = nameof(BossKeyBox) };
    internal TextBlock MuteKeyLabel = new() { Name = nameof(MuteKeyLabel) };
    internal TextBox MuteKeyBox = new() { Name = nameof(MuteKeyBox) };
    /// <summary>
    /// Listed right after MuteKeyBox with no label field of its own in the Fill list, and wired
    /// like the other hotkey boxes.
    /// </summary>
    internal TextBox NextSkinKeyBox = new() { Name = nameof(NextSkinKeyBox) };
    internal TextBlock SettingsKeyLabel = new() { Name = nameof(SettingsKeyLabel) };
    internal TextBox SettingsKeyBox = new() { Name = nameof(SettingsKeyBox) };
    internal TextBlock PassThroughKeyLabel = new() { Name = nameof(PassThroughKeyLabel) };
    internal TextBlock PassThroughKeyHint = new() { Name = nameof(PassThroughKeyHint) };
    /// <summary>
    /// The fifth box given to HookHotkeyBox. Its hint text sits just above it in the General stack.
    /// </summary>
    internal TextBox PassThroughKeyBox = new() { Name = nameof(PassThroughKeyBox) };
    internal TextBlock SectionGuardian = new() { Name = nameof(SectionGuardian) };
    internal TextBlock AutoLaunchLabel = new() { Name = nameof(AutoLaunchLabel) };
    internal TextBlock AutoLaunchHint = new() { Name = nameof(AutoLaunchHint) };
    /// <summary>
    /// AutoLaunchToggle and RestartOnCrashToggle both use HookToggle with OnSettingChanged, so
    /// either flip lands in the same handler.
    /// </summary>
    internal CheckBox AutoLaunchToggle = new() { Name = nameof(AutoLaunchToggle) };
    internal TextBlock RestartOnCrashLabel = new() { Name = nameof(RestartOnCrashLabel) };
    internal TextBlock RestartOnCrashHint = new() { Name = nameof(RestartOnCrashHint) };
    internal CheckBox RestartOnCrashToggle = new() { Name = nameof(RestartOnCrashToggle) };
    internal TextBlock MaxRestartTextLabel = new() { Name = nameof(MaxRestartTextLabel) };
    /// <summary>
    /// ValueChanged goes to OnMaxRestartChanged. No Minimum, Maximum or Value is set in
    /// InitializeComponent, so the range comes from code that sets it or from Slider's defaults.
    /// ValueChanged fires for each intermediate value while the thumb is dragged, not only on
    /// release.
    /// </summary>
    internal Slider MaxRestartSlider = new() { Name = nameof(MaxRestartSlider) };
    internal TextBlock MaxRestartLabel = new() { Name = nameof(MaxRestartLabel) };
    internal TextBlock SectionUnityPath = new() { Name = nameof(SectionUnityPath) };
    /// <summary>
    /// Commits through LostFocus, so OnSettingChanged runs once when focus leaves instead of on
    /// every keystroke. An edit never followed by a focus change raises nothing.
    /// </summary>
    internal TextBox UnityPathBox = new() { Name = nameof(UnityPathBox) };
    /// <summary>
    /// Click goes to OnBrowseUnity. The browse result and the text box are separate controls, and
    /// only the box's LostFocus is wired to OnSettingChanged.
    /// </summary>
    internal Button BrowseUnityBtn = new() { Name = nameof(BrowseUnityBtn) };
    internal TextBlock SectionTemplates = new() { Name = nameof(SectionTemplates) };
    internal TextBlock TemplatesHint = new() { Name = nameof(TemplatesHint) };
    /// <summary>
    /// All five template buttons share OnApplyTemplate. The clicked button arrives as sender, and
    /// its Name, such as TplStandardBtn or TplMinimalBtn, is the only distinguishing value assigned
    /// to it here.
    /// </summary>
    internal Button TplStandardBtn = new() { Name = nameof(TplStandardBtn) };
    internal Button TplMinimalBtn = new() { Name = nameof(TplMinimalBtn) };
    internal Button TplOfficeBtn = new() { Name = nameof(TplOfficeBtn) };
    internal Button TplPresentBtn = new() { Name = nameof(TplPresentBtn) };
    internal Button TplDeveloperBtn = new() { Name = nameof(TplDeveloperBtn) };

    // Character
    internal TabItem TabCharacter = new() { Name = nameof(TabCharacter) };
    /// <summary>
    /// Top of the Character tab. Most inputs below it report through OnUnitySettingChanged rather
    /// than OnSettingChanged, which keeps this tab's changes on a separate path from the General
    /// tab's.
    /// </summary>
    internal TextBlock CharHintText = new() { Name = nameof(CharHintText) };
    internal TextBlock CharSectionAppearance = new() { Name = nameof(CharSectionAppearance) };
    internal TextBlock CharNameLabel = new() { Name = nameof(CharNameLabel) };
    /// <summary>
    /// Commits on LostFocus to OnUnitySettingChanged, the same way UnityPathBox commits on the
    /// General tab.
    /// </summary>
    internal TextBox CharNameBox = new() { Name = nameof(CharNameBox) };
    internal TextBlock ShowHudLabel = new() { Name = nameof(ShowHudLabel) };
    /// <summary>
    /// ShowHudToggle and ShowBubbleToggle use HookToggle, so they also fire when their state is set
    /// from code.
    /// </summary>
    internal CheckBox ShowHudToggle = new() { Name = nameof(ShowHudToggle) };
    internal TextBlock ShowBubbleLabel = new() { Name = nameof(ShowBubbleLabel) };
    internal CheckBox ShowBubbleToggle = new() { Name = nameof(ShowBubbleToggle) };
    internal TextBlock OpacityTextLabel = new() { Name = nameof(OpacityTextLabel) };
    /// <summary>
    /// Has its own handler, OnOpacityChanged, and like every Slider here it raises ValueChanged on
    /// each step of a drag. Nothing sets its range in InitializeComponent.
    /// </summary>
    internal Slider OpacitySlider = new() { Name = nameof(OpacitySlider) };
    internal TextBlock OpacityLabel = new() { Name = nameof(OpacityLabel) };
    internal TextBlock FontScaleTextLabel = new() { Name = nameof(FontScaleTextLabel) };
    /// <summary>
    /// Wired to OnFontScaleChanged, separately from opacity, even though both are Character-tab
    /// sliders.
    /// </summary>
    internal Slider FontScaleSlider = new() { Name = nameof(FontScaleSlider) };
    internal TextBlock FontScaleLabel = new() { Name = nameof(FontScaleLabel) };
    internal TextBlock CharSectionAnimation = new() { Name = nameof(CharSectionAnimation) };
    internal TextBlock IdleBehaviorLabel = new() { Name = nameof(IdleBehaviorLabel) };
    /// <summary>
    /// The five animation toggles, from IdleBehaviorToggle to ReduceMotionToggle, all use
    /// HookToggle with OnUnitySettingChanged.
    /// </summary>
    internal CheckBox IdleBehaviorToggle = new() { Name = nameof(IdleBehaviorToggle) };
    internal TextBlock BlinkingLabel = new() { Name = nameof(BlinkingLabel) };
    internal CheckBox BlinkingToggle = new() { Name = nameof(BlinkingToggle) };
    internal TextBlock LipSyncLabel = new() { Name = nameof(LipSyncLabel) };
    internal CheckBox LipSyncToggle = new() { Name = nameof(LipSyncToggle) };
    internal TextBlock PhysicsLabel = new() { Name = nameof(PhysicsLabel) };
    internal TextBlock PhysicsHint = new() { Name = nameof(PhysicsHint) };
    internal CheckBox PhysicsToggle = new() { Name = nameof(PhysicsToggle) };
    internal TextBlock ReduceMotionLabel = new() { Name = nameof(ReduceMotionLabel) };
    internal TextBlock ReduceMotionHint = new() { Name = nameof(ReduceMotionHint) };
    internal CheckBox ReduceMotionToggle = new() { Name = nameof(ReduceMotionToggle) };
    internal TextBlock MouseFollowLabel = new() { Name = nameof(MouseFollowLabel) };
    /// <summary>
    /// Items are Off, Eyes, Head and Body at indexes 0 to 3, in the order given to AddItems.
    /// SelectionChanged goes to OnUnitySettingChanged.
    /// </summary>
    internal ComboBox MouseFollowCombo = new() { Name = nameof(MouseFollowCombo) };
    internal ComboBoxItem MouseFollowOffItem = new() { Name = nameof(MouseFollowOffItem) };
    internal ComboBoxItem MouseFollowEyesItem = new() { Name = nameof(MouseFollowEyesItem) };
    internal ComboBoxItem MouseFollowHeadItem = new() { Name = nameof(MouseFollowHeadItem) };
    internal ComboBoxItem MouseFollowBodyItem = new() { Name = nameof(MouseFollowBodyItem) };
    internal TextBlock CharSectionVisual = new() { Name = nameof(CharSectionVisual) };
    internal TextBlock ClickThroughLabel = new() { Name = nameof(ClickThroughLabel) };
    internal TextBlock ClickThroughHint = new() { Name = nameof(ClickThroughHint) };
    /// <summary>
    /// Routed to OnGlobalClickThroughChanged through HookToggle, so a check or uncheck from code
    /// also reaches that handler.
    /// </summary>
    internal CheckBox GlobalClickThroughToggle = new() { Name = nameof(GlobalClickThroughToggle) };
    /// <summary>
    /// A Border holds a single Child and is not a Panel, so Fill cannot populate it. It is added to
    /// the tab with no child, and the preset label, hint and buttons listed after it remain direct
    /// children of the tab's StackPanel.
    /// </summary>
    internal Border ClickThroughInfoCard = new() { Name = nameof(ClickThroughInfoCard) };
    internal TextBlock ClickThroughPresetLabel = new() { Name = nameof(ClickThroughPresetLabel) };
    internal TextBlock ClickThroughPresetHint = new() { Name = nameof(ClickThroughPresetHint) };
    /// <summary>
    /// The three preset buttons share OnClickThroughPreset. Display, Work and Interact are told
    /// apart only by the sender's Name.
    /// </summary>
    internal Button ClickThroughPresetDisplayBtn = new() { Name = nameof(ClickThroughPresetDisplayBtn) };
    internal Button ClickThroughPresetWorkBtn = new() { Name = nameof(ClickThroughPresetWorkBtn) };
    internal Button ClickThroughPresetInteractBtn = new() { Name = nameof(ClickThroughPresetInteractBtn) };
    internal TextBlock ResolutionSectionLabel = new() { Name = nameof(ResolutionSectionLabel) };
    internal TextBlock ResolutionPresetLabel = new() { Name = nameof(ResolutionPresetLabel) };
    internal TextBlock ResolutionCurrentHint = new() { Name = nameof(ResolutionCurrentHint) };
    /// <summary>
    /// InitializeComponent gives it no items. Selecting an entry raises OnResolutionPresetSelected,
    /// while ResolutionApplyBtn has a separate OnApplyResolution handler, so selection and apply
    /// are two distinct events.
    /// </summary>
    internal ComboBox ResolutionPresetCombo = new() { Name = nameof(ResolutionPresetCombo) };
    internal Button ResolutionApplyBtn = new() { Name = nameof(ResolutionApplyBtn) };
    /// <summary>
    /// This Grid is added empty. ResolutionStatusText and ResolutionFontScaleLabel follow it as
    /// siblings in the stack, not inside it.
    /// </summary>
    internal Grid ResolutionStatusRow = new() { Name = nameof(ResolutionStatusRow) };
    internal TextBlock ResolutionStatusText = new() { Name = nameof(ResolutionStatusText) };
    internal TextBlock ResolutionFontScaleLabel = new() { Name = nameof(ResolutionFontScaleLabel) };
    internal TextBlock CharSectionPerformance = new() { Name = nameof(CharSectionPerformance) };
    internal TextBlock QualityLabel = new() { Name = nameof(QualityLabel) };
    /// <summary>
    /// Five items, from VeryLow at index 0 to Ultra at index 4. Choices go to
    /// OnUnitySettingChanged.
    /// </summary>
    internal ComboBox QualityCombo = new() { Name = nameof(QualityCombo) };
    internal ComboBoxItem QualityVeryLowItem = new() { Name = nameof(QualityVeryLowItem) };
    internal ComboBoxItem QualityLowItem = new() { Name = nameof(QualityLowItem) };
    internal ComboBoxItem QualityBalancedItem = new() { Name = nameof(QualityBalancedItem) };
    internal ComboBoxItem QualityHighItem = new() { Name = nameof(QualityHighItem) };
    internal ComboBoxItem QualityUltraItem = new() { Name = nameof(QualityUltraItem) };
    internal TextBlock FrameRateLabel = new() { Name = nameof(FrameRateLabel) };
    /// <summary>
    /// Items for 30, 60, 120 and uncapped sit at indexes 0 to 3. Only the field names carry the
    /// rates; no numeric value is attached to the items here.
    /// </summary>
    internal ComboBox FrameRateCombo = new() { Name = nameof(FrameRateCombo) };
    internal ComboBoxItem FrameRate30Item = new() { Name = nameof(FrameRate30Item) };
    internal ComboBoxItem FrameRate60Item = new() { Name = nameof(FrameRate60Item) };
    internal ComboBoxItem FrameRate120Item = new() { Name = nameof(FrameRate120Item) };
    internal ComboBoxItem FrameRateUncapItem = new() { Name = nameof(FrameRateUncapItem) };
    internal TextBlock VsyncLabel = new() { Name = nameof(VsyncLabel) };
    /// <summary>
    /// VsyncToggle uses HookToggle with OnUnitySettingChanged, like the other Character toggles.
    /// </summary>
    internal CheckBox VsyncToggle = new() { Name = nameof(VsyncToggle) };
    internal TextBlock PushStatusText = new() { Name = nameof(PushStatusText) };
    internal TextBlock PushTimeLabel = new() { Name = nameof(PushTimeLabel) };
    /// <summary>
    /// Shares OnPushUnitySettings with AudioPushUnityBtn on the Audio tab, so both buttons run the
    /// same handler, and only the sender tells them apart.
    /// </summary>
    internal Button PushUnityBtn = new() { Name = nameof(PushUnityBtn) };

    // Audio
    internal TabItem TabAudio = new() { Name = nameof(TabAudio) };
    internal TextBlock AudioSectionVolume = new() { Name = nameof(AudioSectionVolume) };
    internal TextBlock VolMasterTextLabel = new() { Name = nameof(VolMasterTextLabel) };
    /// <summary>
    /// The four volume sliders share OnVolumeChanged, which receives the slider as sender.
    /// ValueChanged also fires when Value is set from code, not only when the user drags.
    /// </summary>
    internal Slider VolMasterSlider = new() { Name = nameof(VolMasterSlider) };
    internal TextBlock VolMasterLabel = new() { Name = nameof(VolMasterLabel) };
    internal TextBlock VolVoiceTextLabel = new() { Name = nameof(VolVoiceTextLabel) };
    internal Slider VolVoiceSlider = new() { Name = nameof(VolVoiceSlider) };
    internal TextBlock VolVoiceLabel = new() { Name = nameof(VolVoiceLabel) };
    internal TextBlock VolSfxTextLabel = new() { Name = nameof(VolSfxTextLabel) };
    internal Slider VolSfxSlider = new() { Name = nameof(VolSfxSlider) };
    internal TextBlock VolSfxLabel = new() { Name = nameof(VolSfxLabel) };
    internal TextBlock VolBgmTextLabel = new() { Name = nameof(VolBgmTextLabel) };
    internal Slider VolBgmSlider = new() { Name = nameof(VolBgmSlider) };
    internal TextBlock VolBgmLabel = new() { Name = nameof(VolBgmLabel) };
    internal TextBlock AudioSectionTts = new() { Name = nameof(AudioSectionTts) };
    /// <summary>
    /// Added empty, as a Border cannot take Fill. TtsDot, TtsStatusLabel and TtsEngineDetail are
    /// its siblings, not its content.
    /// </summary>
    internal Border TtsStatusCard = new() { Name = nameof(TtsStatusCard) };
    internal Ellipse TtsDot = new() { Name = nameof(TtsDot) };
    internal TextBlock TtsStatusLabel = new() { Name = nameof(TtsStatusLabel) };
    internal TextBlock TtsEngineDetail = new() { Name = nameof(TtsEngineDetail) };
    internal TextBlock TtsEngineLabel = new() { Name = nameof(TtsEngineLabel) };
    /// <summary>
    /// Items Off, System and Custom sit at indexes 0, 1 and 2. Its changes go to the generic
    /// OnUnitySettingChanged, unlike TtsPrimaryEngineCombo further down, which has its own handler.
    /// </summary>
    internal ComboBox TtsEngineCombo = new() { Name = nameof(TtsEngineCombo) };
    internal ComboBoxItem TtsEngineOffItem = new() { Name = nameof(TtsEngineOffItem) };
    internal ComboBoxItem TtsEngineSystemItem = new() { Name = nameof(TtsEngineSystemItem) };
    internal ComboBoxItem TtsEngineCustomItem = new() { Name = nameof(TtsEngineCustomItem) };
    internal TextBlock TtsEndpointLabel = new() { Name = nameof(TtsEndpointLabel) };
    /// <summary>
    /// Commits on LostFocus to OnUnitySettingChanged.
    /// </summary>
    internal TextBox TtsEndpointBox = new() { Name = nameof(TtsEndpointBox) };
    internal TextBlock TtsSpeechRateTextLabel = new() { Name = nameof(TtsSpeechRateTextLabel) };
    /// <summary>
    /// TtsSpeechRateSlider and TtsPitchSlider both go to OnTtsParamChanged, and like every slider
    /// here they fire on each drag step.
    /// </summary>
    internal Slider TtsSpeechRateSlider = new() { Name = nameof(TtsSpeechRateSlider) };
    internal TextBlock TtsSpeechRateLabel = new() { Name = nameof(TtsSpeechRateLabel) };
    internal TextBlock TtsPitchTextLabel = new() { Name = nameof(TtsPitchTextLabel) };
    internal Slider TtsPitchSlider = new() { Name = nameof(TtsPitchSlider) };
    internal TextBlock TtsPitchLabel = new() { Name = nameof(TtsPitchLabel) };
    internal TextBlock AudioSectionTtsTray = new() { Name = nameof(AudioSectionTtsTray) };
    internal Button BtnOpenTtsWizard = new() { Name = nameof(BtnOpenTtsWizard) };
    /// <summary>
    /// Another Border added with no child. The dot, title, detail and refresh button after it are
    /// separate tab children.
    /// </summary>
    internal Border TtsIpcReadyBanner = new() { Name = nameof(TtsIpcReadyBanner) };
    internal Ellipse TtsIpcDot = new() { Name = nameof(TtsIpcDot) };
    internal TextBlock TtsIpcReadyTitle = new() { Name = nameof(TtsIpcReadyTitle) };
    internal TextBlock TtsIpcReadyDetail = new() { Name = nameof(TtsIpcReadyDetail) };
    /// <summary>
    /// Click goes to BtnTtsIpcRefresh_Click.
    /// </summary>
    internal Button BtnTtsIpcRefresh = new() { Name = nameof(BtnTtsIpcRefresh) };
    internal TextBlock TtsQualityPresetLabel = new() { Name = nameof(TtsQualityPresetLabel) };
    internal TextBlock TtsQualityPresetHint = new() { Name = nameof(TtsQualityPresetHint) };
    /// <summary>
    /// Has no items after InitializeComponent. SelectionChanged goes to OnTtsQualityPresetChanged.
    /// </summary>
    internal ComboBox TtsQualityPresetCombo = new() { Name = nameof(TtsQualityPresetCombo) };
    internal TextBlock TtsPrimaryEngineLabel = new() { Name = nameof(TtsPrimaryEngineLabel) };
    internal TextBlock TtsPrimaryEngineHint = new() { Name = nameof(TtsPrimaryEngineHint) };
    /// <summary>
    /// Also empty at construction. OnTtsPrimaryEngineChanged handles selection.
    /// </summary>
    internal ComboBox TtsPrimaryEngineCombo = new() { Name = nameof(TtsPrimaryEngineCombo) };
    internal Border TtsEngineHealthCard = new() { Name = nameof(TtsEngineHealthCard) };
    internal TextBlock TtsEngineHealthTitle = new() { Name = nameof(TtsEngineHealthTitle) };
    internal Ellipse TtsHealthDotEdge = new() { Name = nameof(TtsHealthDotEdge) };
    internal TextBlock TtsHealthEdgeDetail = new() { Name = nameof(TtsHealthEdgeDetail) };
    internal TextBlock TtsHealthEdgeLatency = new() { Name = nameof(TtsHealthEdgeLatency) };
    internal Ellipse TtsHealthDotSapi = new() { Name = nameof(TtsHealthDotSapi) };
    internal TextBlock TtsHealthSapiDetail = new() { Name = nameof(TtsHealthSapiDetail) };
    /// <summary>
    /// This row Grid is a sibling of the dot and detail text listed after it. Visibility set on the
    /// Grid does not carry over to TtsHealthDotBaidu or TtsHealthBaiduDetail. The same holds for
    /// the other two health row grids.
    /// </summary>
    internal Grid TtsHealthRowBaidu = new() { Name = nameof(TtsHealthRowBaidu) };
    internal Ellipse TtsHealthDotBaidu = new() { Name = nameof(TtsHealthDotBaidu) };
    internal TextBlock TtsHealthBaiduDetail = new() { Name = nameof(TtsHealthBaiduDetail) };
    internal Grid TtsHealthRowXfyun = new() { Name = nameof(TtsHealthRowXfyun) };
    internal Ellipse TtsHealthDotXfyun = new() { Name = nameof(TtsHealthDotXfyun) };
    internal TextBlock TtsHealthXfyunDetail = new() { Name = nameof(TtsHealthXfyunDetail) };
    internal Grid TtsHealthRowElevenLabs = new() { Name = nameof(TtsHealthRowElevenLabs) };
    internal Ellipse TtsHealthDotElevenLabs = new() { Name = nameof(TtsHealthDotElevenLabs) };
    internal TextBlock TtsHealthElevenLabsDetail = new() { Name = nameof(TtsHealthElevenLabsDetail) };
    /// <summary>
    /// Plain text with no subscriptions. It closes the engine-health block of the Audio stack.
    /// </summary>
    internal TextBlock TtsActiveEngineSummary = new() { Name = nameof(TtsActiveEngineSummary) };
    internal TextBlock TtsVoiceLabel = new() { Name = nameof(TtsVoiceLabel) };
    internal TextBlock TtsVoiceHint = new() { Name = nameof(TtsVoiceHint) };
    /// <summary>
    /// InitializeComponent gives it no items. OnTtsVoiceChanged handles selection.
    /// </summary>
    internal ComboBox TtsVoiceCombo = new() { Name = nameof(TtsVoiceCombo) };
    internal TextBlock TtsStreamingLabel = new() { Name = nameof(TtsStreamingLabel) };
    internal TextBlock TtsStreamingHint = new() { Name = nameof(TtsStreamingHint) };
    /// <summary>
    /// TtsStreamingCheck and TtsPhonemeCheck each get their own handler through HookToggle.
    /// </summary>
    internal CheckBox TtsStreamingCheck = new() { Name = nameof(TtsStreamingCheck) };
    internal TextBlock TtsPhonemeLabel = new() { Name = nameof(TtsPhonemeLabel) };
    internal TextBlock TtsPhonemeHint = new() { Name = nameof(TtsPhonemeHint) };
    internal CheckBox TtsPhonemeCheck = new() { Name = nameof(TtsPhonemeCheck) };
    internal TextBlock TtsCacheSizeLabel = new() { Name = nameof(TtsCacheSizeLabel) };
    /// <summary>
    /// ValueChanged goes to OnTtsCacheSizeChanged. TtsCacheSizeValueLabel follows it in the stack.
    /// </summary>
    internal Slider TtsCacheSizeSlider = new() { Name = nameof(TtsCacheSizeSlider) };
    internal TextBlock TtsCacheSizeValueLabel = new() { Name = nameof(TtsCacheSizeValueLabel) };
    internal TextBlock TtsEmotionProfilesLabel = new() { Name = nameof(TtsEmotionProfilesLabel) };
    internal Button BtnEditTtsEmotionProfiles = new() { Name = nameof(BtnEditTtsEmotionProfiles) };
    /// <summary>
    /// A DataGrid given no columns or ItemsSource here. With WPF's default of generated columns,
    /// any items bound later produce columns from their public properties.
    /// </summary>
    internal DataGrid TtsEmotionProfileGrid = new() { Name = nameof(TtsEmotionProfileGrid) };
    /// <summary>
    /// No event is subscribed on this box, so editing it raises nothing by itself.
    /// </summary>
    internal TextBox TtsTestInputBox = new() { Name = nameof(TtsTestInputBox) };
    internal Button BtnTtsTest = new() { Name = nameof(BtnTtsTest) };
    /// <summary>
    /// BtnTtsTest and BtnTtsStop have separate handlers, BtnTtsTest_Click and BtnTtsStop_Click.
    /// </summary>
    internal Button BtnTtsStop = new() { Name = nameof(BtnTtsStop) };
    internal TextBlock TtsDiagStatusBar = new() { Name = nameof(TtsDiagStatusBar) };
    internal TextBlock AudioSectionStt = new() { Name = nameof(AudioSectionStt) };
    internal Border VoiceStatusCard = new() { Name = nameof(VoiceStatusCard) };
    internal Ellipse VoiceDot = new() { Name = nameof(VoiceDot) };
    internal TextBlock VoiceStatusLabel = new() { Name = nameof(VoiceStatusLabel) };
    internal TextBlock VoiceMicDetail = new() { Name = nameof(VoiceMicDetail) };
    internal TextBlock VoiceEnableLabel = new() { Name = nameof(VoiceEnableLabel) };
    internal TextBlock VoiceEnableHint = new() { Name = nameof(VoiceEnableHint) };
    /// <summary>
    /// Wired to OnVoiceEnableChanged through HookToggle, so both states and changes made from code
    /// reach it.
    /// </summary>
    internal CheckBox VoiceEnableToggle = new() { Name = nameof(VoiceEnableToggle) };
    /// <summary>
    /// Added empty, like the other row grids on this tab. The hard-start label, hint and toggle
    /// after it are tab children, and the toggle goes to OnVoiceHardStartChanged.
    /// </summary>
    internal Grid VoiceHardStartRow = new() { Name = nameof(VoiceHardStartRow) };
    internal TextBlock VoiceHardStartLabel = new() { Name = nameof(VoiceHardStartLabel) };
    internal TextBlock VoiceHardStartHint = new() { Name = nameof(VoiceHardStartHint) };
    internal CheckBox VoiceHardStartToggle = new() { Name = nameof(VoiceHardStartToggle) };
    internal Grid VoiceTriggerRow = new() { Name = nameof(VoiceTriggerRow) };
    internal TextBlock VoiceTriggerLabel = new() { Name = nameof(VoiceTriggerLabel) };
    internal TextBlock VoiceTriggerHint = new() { Name = nameof(VoiceTriggerHint) };
    /// <summary>
    /// Items are push-to-talk, wakeword and both, at indexes 0, 1 and 2. OnVoiceSettingChanged is
    /// shared with the language combo, the push-to-talk and wakeword boxes, and several of the key
    /// and engine inputs.
    /// </summary>
    internal ComboBox VoiceTriggerCombo = new() { Name = nameof(VoiceTriggerCombo) };
    internal ComboBoxItem VoiceTriggerPttItem = new() { Name = nameof(VoiceTriggerPttItem) };
    internal ComboBoxItem VoiceTriggerWakewordItem = new() { Name = nameof(VoiceTriggerWakewordItem) };
    internal ComboBoxItem VoiceTriggerBothItem = new() { Name = nameof(VoiceTriggerBothItem) };
    internal Grid VoiceLangRow = new() { Name = nameof(VoiceLangRow) };
    internal TextBlock VoiceLangLabel = new() { Name = nameof(VoiceLangLabel) };
    /// <summary>
    /// Gets a single item, VoiceLangZhItem, at index 0.
    /// </summary>
    internal ComboBox VoiceLangCombo = new() { Name = nameof(VoiceLangCombo) };
    internal ComboBoxItem VoiceLangZhItem = new() { Name = nameof(VoiceLangZhItem) };
    internal Grid VoicePttRow = new() { Name = nameof(VoicePttRow) };
    internal TextBlock VoicePttLabel = new() { Name = nameof(VoicePttLabel) };
    internal TextBlock VoicePttHint = new() { Name = nameof(VoicePttHint) };
    /// <summary>
    /// A plain TextBox with only LostFocus wired. Unlike the General hotkey boxes, it gets no
    /// KeyDown or GotFocus handlers, so keys typed into it stay ordinary text input.
    /// </summary>
    internal TextBox VoicePttBox = new() { Name = nameof(VoicePttBox) };
    internal Grid VoiceWakewordRow = new() { Name = nameof(VoiceWakewordRow) };
    internal TextBlock VoiceWakewordLabel = new() { Name = nameof(VoiceWakewordLabel) };
    internal TextBlock VoiceWakewordHint = new() { Name = nameof(VoiceWakewordHint) };
    /// <summary>
    /// Commits on LostFocus to OnVoiceSettingChanged.
    /// </summary>
    internal TextBox VoiceWakewordBox = new() { Name = nameof(VoiceWakewordBox) };
    internal TextBlock AudioSectionEngine = new() { Name = nameof(AudioSectionEngine) };
    internal Grid SttEngineRow = new() { Name = nameof(SttEngineRow) };
    internal TextBlock SttEngineLabelText = new() { Name = nameof(SttEngineLabelText) };
    internal TextBlock SttEngineHint = new() { Name = nameof(SttEngineHint) };
    /// <summary>
    /// Items Auto, Baidu, Sherpa and Sapi sit at indexes 0 to 3. SelectionChanged goes to
    /// OnSttEngineChanged rather than the shared voice handler.
    /// </summary>
    internal ComboBox SttEngineCombo = new() { Name = nameof(SttEngineCombo) };
    internal ComboBoxItem SttEngineAutoItem = new() { Name = nameof(SttEngineAutoItem) };
    internal ComboBoxItem SttEngineBaiduItem = new() { Name = nameof(SttEngineBaiduItem) };
    internal ComboBoxItem SttEngineSherpaItem = new() { Name = nameof(SttEngineSherpaItem) };
    internal ComboBoxItem SttEngineSapiItem = new() { Name = nameof(SttEngineSapiItem) };
    /// <summary>
    /// A Border with no child. The key badge, clear button, ID boxes and combo listed after it are
    /// direct tab children.
    /// </summary>
    internal Border BaiduConfigPanel = new() { Name = nameof(BaiduConfigPanel) };
    internal Border BaiduOfficialKeyBadge = new() { Name = nameof(BaiduOfficialKeyBadge) };
    internal Ellipse BaiduOfficialKeyDot = new() { Name = nameof(BaiduOfficialKeyDot) };
    internal TextBlock BaiduOfficialKeyLabel = new() { Name = nameof(BaiduOfficialKeyLabel) };
    /// <summary>
    /// Click goes to OnBaiduClearUserKey.
    /// </summary>
    internal Button BaiduClearUserKeyBtn = new() { Name = nameof(BaiduClearUserKeyBtn) };
    /// <summary>
    /// BaiduAppIdBox and BaiduApiKeyBox commit only on LostFocus to OnVoiceSettingChanged.
    /// </summary>
    internal TextBox BaiduAppIdBox = new() { Name = nameof(BaiduAppIdBox) };
    internal TextBox BaiduApiKeyBox = new() { Name = nameof(BaiduApiKeyBox) };
    /// <summary>
    /// A PasswordBox has no TextChanged, and its Password is not a dependency property, so edits
    /// are observed through PasswordChanged. That makes OnBaiduSecretKeyChanged run on every
    /// keystroke, while the two boxes above report once on LostFocus.
    /// </summary>
    internal PasswordBox BaiduSecretKeyBox = new() { Name = nameof(BaiduSecretKeyBox) };
    /// <summary>
    /// InitializeComponent gives it no items. Its SelectionChanged goes to OnVoiceSettingChanged.
    /// </summary>
    internal ComboBox BaiduDevPidCombo = new() { Name = nameof(BaiduDevPidCombo) };
    internal Border BaiduUsagePanel = new() { Name = nameof(BaiduUsagePanel) };
    internal TextBlock BaiduUsageLabel = new() { Name = nameof(BaiduUsageLabel) };
    /// <summary>
    /// Click goes to OnBaiduUsageReset. BaiduUsageBar after it is an empty Border.
    /// </summary>
    internal Button BaiduUsageResetBtn = new() { Name = nameof(BaiduUsageResetBtn) };
    internal Border BaiduUsageBar = new() { Name = nameof(BaiduUsageBar) };
    internal TextBlock BaiduUsageHint = new() { Name = nameof(BaiduUsageHint) };
    internal Border ModelMgrPanel = new() { Name = nameof(ModelMgrPanel) };
    internal Button ModelRefreshBtn = new() { Name = nameof(ModelRefreshBtn) };
    /// <summary>
    /// An ItemsControl added empty. The ModelRow grids for the three languages follow it as
    /// siblings rather than as its items.
    /// </summary>
    internal ItemsControl ModelListPanel = new() { Name = nameof(ModelListPanel) };
    /// <summary>
    /// Each language gets the same seven controls: row, status, progress grid, bar, progress label,
    /// download and delete. All seven are direct tab children in that order.
    /// </summary>
    internal Grid ModelRowZhCN = new() { Name = nameof(ModelRowZhCN) };
    internal TextBlock ModelStatusZhCN = new() { Name = nameof(ModelStatusZhCN) };
    internal Grid ModelProgressZhCN = new() { Name = nameof(ModelProgressZhCN) };
    /// <summary>
    /// Nothing sets its range here, so ProgressBar's default range of 0 to 100 applies unless code
    /// changes it.
    /// </summary>
    internal ProgressBar ModelBarZhCN = new() { Name = nameof(ModelBarZhCN) };
    internal TextBlock ModelProgressLabelZhCN = new() { Name = nameof(ModelProgressLabelZhCN) };
    /// <summary>
    /// The three download buttons share OnModelDownload, and the three delete buttons share
    /// OnModelDelete. The ZhCN, EnUS or JaJP suffix of the sender's Name is the only per-language
    /// value attached to them here.
    /// </summary>
    internal Button ModelDownloadZhCN = new() { Name = nameof(ModelDownloadZhCN) };
    internal Button ModelDeleteZhCN = new() { Name = nameof(ModelDeleteZhCN) };
    internal Grid ModelRowEnUS = new() { Name = nameof(ModelRowEnUS) };
    internal TextBlock ModelStatusEnUS = new() { Name = nameof(ModelStatusEnUS) };
    internal Grid ModelProgressEnUS = new() { Name = nameof(ModelProgressEnUS) };
    internal ProgressBar ModelBarEnUS = new() { Name = nameof(ModelBarEnUS) };
    internal TextBlock ModelProgressLabelEnUS = new() { Name = nameof(ModelProgressLabelEnUS) };
    /// <summary>
    /// Same shared download handler as ModelDownloadZhCN.
    /// </summary>
    internal Button ModelDownloadEnUS = new() { Name = nameof(ModelDownloadEnUS) };
    internal Button ModelDeleteEnUS = new() { Name = nameof(ModelDeleteEnUS) };
    internal Grid ModelRowJaJP = new() { Name = nameof(ModelRowJaJP) };
    internal TextBlock ModelStatusJaJP = new() { Name = nameof(ModelStatusJaJP) };
    internal Grid ModelProgressJaJP = new() { Name = nameof(ModelProgressJaJP) };
    internal ProgressBar ModelBarJaJP = new() { Name = nameof(ModelBarJaJP) };
    internal TextBlock ModelProgressLabelJaJP = new() { Name = nameof(ModelProgressLabelJaJP) };
    /// <summary>
    /// Same shared download handler. The matching delete button follows directly.
    /// </summary>
    internal Button ModelDownloadJaJP = new() { Name = nameof(ModelDownloadJaJP) };
    internal Button ModelDeleteJaJP = new() { Name = nameof(ModelDeleteJaJP) };
    internal TextBlock ModelStorageHint = new() { Name = nameof(ModelStorageHint) };
    internal TextBlock MicTestSectionLabel = new() { Name = nameof(MicTestSectionLabel) };
    /// <summary>
    /// InitializeComponent gives it no items. OnMicTestDeviceChanged handles selection.
    /// </summary>
    internal ComboBox MicTestDeviceCombo = new() { Name = nameof(MicTestDeviceCombo) };
    /// <summary>
    /// Click goes to OnMicTestToggle, while clearing the result is a separate button with
    /// OnMicTestClearResult.
    /// </summary>
    internal Button MicTestToggleBtn = new() { Name = nameof(MicTestToggleBtn) };
    internal Ellipse MicTestEngineDot = new() { Name = nameof(MicTestEngineDot) };
    internal TextBlock MicTestEngineLabel = new() { Name = nameof(MicTestEngineLabel) };
    /// <summary>
    /// An empty ItemsControl with no ItemsSource set. MicVuRmsLabel follows it in the stack.
    /// </summary>
    internal ItemsControl MicVuBar = new() { Name = nameof(MicVuBar) };
    internal TextBlock MicVuRmsLabel = new() { Name = nameof(MicVuRmsLabel) };
    internal Button MicTestClearBtn = new() { Name = nameof(MicTestClearBtn) };
    internal TextBlock MicTestResultText = new() { Name = nameof(MicTestResultText) };
    internal TextBlock MicTestResultMeta = new() { Name = nameof(MicTestResultMeta) };
    internal TextBlock MicTranscriptPathLabel = new() { Name = nameof(MicTranscriptPathLabel) };
    internal TextBlock VoiceActiveSectionLabel = new() { Name = nameof(VoiceActiveSectionLabel) };
    internal Border VoiceActiveStatusCard = new() { Name = nameof(VoiceActiveStatusCard) };
    /// <summary>
    /// The badge Borders and the dots and labels after them are siblings, so each badge's
    /// Visibility affects only itself.
    /// </summary>
    internal Border PttActiveBadge = new() { Name = nameof(PttActiveBadge) };
    internal Ellipse PttActiveDot = new() { Name = nameof(PttActiveDot) };
    internal TextBlock PttActiveHotkeyLabel = new() { Name = nameof(PttActiveHotkeyLabel) };
    internal Border WakewordActiveBadge = new() { Name = nameof(WakewordActiveBadge) };
    internal Ellipse WakewordActiveDot = new() { Name = nameof(WakewordActiveDot) };
    internal TextBlock WakewordActiveLabel = new() { Name = nameof(WakewordActiveLabel) };
    internal Border RecordingActiveBadge = new() { Name = nameof(RecordingActiveBadge) };
    internal Ellipse RecordingActiveDot = new() { Name = nameof(RecordingActiveDot) };
    internal TextBlock RecordingActiveLabel = new() { Name = nameof(RecordingActiveLabel) };
    internal TextBlock VoiceServiceStatusLabel = new() { Name = nameof(VoiceServiceStatusLabel) };
    internal Border UnityRequestBadge = new() { Name = nameof(UnityRequestBadge) };
    internal Ellipse UnityRequestDot = new() { Name = nameof(UnityRequestDot) };
    internal TextBlock UnityRequestLabel = new() { Name = nameof(UnityRequestLabel) };
    internal TextBlock AudioPushStatusText = new() { Name = nameof(AudioPushStatusText) };
    /// <summary>
    /// Wired to the same OnPushUnitySettings as PushUnityBtn, so the Audio and Character tabs share
    /// one push handler.
    /// </summary>
    internal Button AudioPushUnityBtn = new() { Name = nameof(AudioPushUnityBtn) };

    // Gateway
    internal TabItem TabGateway = new() { Name = nameof(TabGateway) };
    internal Ellipse GatewayDot = new() { Name = nameof(GatewayDot) };
    internal TextBlock GatewayStatusText = new() { Name = nameof(GatewayStatusText) };
    internal TextBlock GatewayLatencyText = new() { Name = nameof(GatewayLatencyText) };
    /// <summary>
    /// Click goes to OnRefreshGatewayStatus.
    /// </summary>
    internal Button GatewayRefreshBtn = new() { Name = nameof(GatewayRefreshBtn) };
    internal Ellipse LocMindDot = new() { Name = nameof(LocMindDot) };
    /// <summary>
    /// Followed in the Gateway stack by an unnamed local button wired to OnOpenLocMind. Since it
    /// has no field, that button is reachable only through the panel's children or as the handler's
    /// sender.
    /// </summary>
    internal TextBlock LocMindHintText = new() { Name = nameof(LocMindHintText) };
    internal TextBlock GatewaySectionPath = new() { Name = nameof(GatewaySectionPath) };
    internal TextBlock OpenClawPathDirLabel = new() { Name = nameof(OpenClawPathDirLabel) };
    /// <summary>
    /// Commits on LostFocus to OnGatewaySettingChanged. The browse button next to it has its own
    /// OnBrowseOpenClawPath.
    /// </summary>
    internal TextBox OpenClawPathBox = new() { Name = nameof(OpenClawPathBox) };
    internal Button BrowseOpenClawBtn = new() { Name = nameof(BrowseOpenClawBtn) };
    internal TextBlock OpenClawPathHint = new() { Name = nameof(OpenClawPathHint) };
    internal TextBlock InstallerTitleLabel = new() { Name = nameof(InstallerTitleLabel) };
    internal Button InstallOcButton = new() { Name = nameof(InstallOcButton) };
    /// <summary>
    /// InstallOcButton and CancelInstallButton have separate handlers, OnInstallOpenClaw and
    /// OnCancelInstall.
    /// </summary>
    internal Button CancelInstallButton = new() { Name = nameof(CancelInstallButton) };
    /// <summary>
    /// Its Content is set to InstallOutputBox before the scroll viewer joins the tab. Only the
    /// scroll viewer is listed in Fill, and listing the text block there too would give it a second
    /// parent, which WPF rejects.
    /// </summary>
    internal ScrollViewer InstallOutputScroll = new() { Name = nameof(InstallOutputScroll) };
    internal TextBlock InstallOutputBox = new() { Name = nameof(InstallOutputBox) };
    internal TextBlock InstallStatusHint = new() { Name = nameof(InstallStatusHint) };
    internal TextBlock GatewaySectionPrimary = new() { Name = nameof(GatewaySectionPrimary) };
    internal TextBlock BackendTypeLabel = new() { Name = nameof(BackendTypeLabel) };
    /// <summary>
    /// Items are OpenClaw, Ollama, OpenAi and Custom at indexes 0 to 3. OnPrimaryBackendChanged
    /// handles selection.
    /// </summary>
    internal ComboBox PrimaryBackendCombo = new() { Name = nameof(PrimaryBackendCombo) };
    internal ComboBoxItem BackendOpenClawItem = new() { Name = nameof(BackendOpenClawItem) };
    internal ComboBoxItem BackendOllamaItem = new() { Name = nameof(BackendOllamaItem) };
    internal ComboBoxItem BackendOpenAiItem = new() { Name = nameof(BackendOpenAiItem) };
    internal ComboBoxItem BackendCustomItem = new() { Name = nameof(BackendCustomItem) };
    internal TextBlock ApiEndpointLabel = new() { Name = nameof(ApiEndpointLabel) };
    /// <summary>
    /// PrimaryUrlBox, PrimaryModelBox and ApiKeyBox all commit on LostFocus to
    /// OnGatewaySettingChanged.
    /// </summary>
    internal TextBox PrimaryUrlBox = new() { Name = nameof(PrimaryUrlBox) };
    internal TextBlock ModelNameLabel = new() { Name = nameof(ModelNameLabel) };
    internal TextBox PrimaryModelBox = new() { Name = nameof(PrimaryModelBox) };
    internal TextBox ApiKeyBox = new() { Name = nameof(ApiKeyBox) };
    internal TextBlock ApiKeyHintLabel = new() { Name = nameof(ApiKeyHintLabel) };
    internal TextBlock GatewaySectionParams = new() { Name = nameof(GatewaySectionParams) };
    internal TextBlock TempHintLabel = new() { Name = nameof(TempHintLabel) };
    /// <summary>
    /// TempSlider, TopPSlider, MaxTokensSlider and ContextTurnsSlider share OnGatewaySliderChanged,
    /// with the sender identifying the slider.
    /// </summary>
    internal Slider TempSlider = new() { Name = nameof(TempSlider) };
    internal TextBlock TempLabel = new() { Name = nameof(TempLabel) };
    internal TextBlock TopPHintLabel = new() { Name = nameof(TopPHintLabel) };
    internal Slider TopPSlider = new() { Name = nameof(TopPSlider) };
    internal TextBlock TopPLabel = new() { Name = nameof(TopPLabel) };
    internal TextBlock MaxTokensTextLabel = new() { Name = nameof(MaxTokensTextLabel) };
    internal Slider MaxTokensSlider = new() { Name = nameof(MaxTokensSlider) };
    internal TextBlock MaxTokensLabel = new() { Name = nameof(MaxTokensLabel) };
    internal TextBlock ContextTurnsTextLabel = new() { Name = nameof(ContextTurnsTextLabel) };
    internal Slider ContextTurnsSlider = new() { Name = nameof(ContextTurnsSlider) };
    internal TextBlock ContextTurnsLabel = new() { Name = nameof(ContextTurnsLabel) };
    internal TextBlock SystemPromptHint = new() { Name = nameof(SystemPromptHint) };
    /// <summary>
    /// Has two subscriptions: OnSystemPromptTextChanged on every edit and OnGatewaySettingChanged
    /// when focus leaves. Typing three characters and then tabbing away raises the first handler
    /// three times and the second once.
    /// </summary>
    internal TextBox SystemPromptBox = new() { Name = nameof(SystemPromptBox) };
    internal TextBlock GatewaySectionFallback = new() { Name = nameof(GatewaySectionFallback) };
    internal TextBlock FallbackEnableLabel = new() { Name = nameof(FallbackEnableLabel) };
    internal TextBlock FallbackEnableHint = new() { Name = nameof(FallbackEnableHint) };
    /// <summary>
    /// Wired to OnGatewaySettingChanged through HookToggle, the same handler the fallback URL and
    /// model boxes use on LostFocus.
    /// </summary>
    internal CheckBox FallbackToggle = new() { Name = nameof(FallbackToggle) };
    internal TextBlock FallbackEndpointLabel = new() { Name = nameof(FallbackEndpointLabel) };
    internal TextBox FallbackUrlBox = new() { Name = nameof(FallbackUrlBox) };
    internal TextBlock FallbackModelLabel = new() { Name = nameof(FallbackModelLabel) };
    internal TextBox FallbackModelBox = new() { Name = nameof(FallbackModelBox) };
    internal TextBlock AutoConfigSectionLabel = new() { Name = nameof(AutoConfigSectionLabel) };
    internal TextBlock AutoConfigSectionHint = new() { Name = nameof(AutoConfigSectionHint) };
    /// <summary>
    /// These four Borders act as buttons through MouseLeftButtonUp, each with its own handler. A
    /// Border has no Click, command or keyboard activation, so they respond only to a left-button
    /// release over them.
    /// </summary>
    internal Border AutoCfgBtnA_Border = new() { Name = nameof(AutoCfgBtnA_Border) };
    internal TextBlock AutoCfgBtnA_Icon = new() { Name = nameof(AutoCfgBtnA_Icon) };
    internal TextBlock AutoCfgBtnA_Sub = new() { Name = nameof(AutoCfgBtnA_Sub) };
    internal Border AutoCfgBtnB_Border = new() { Name = nameof(AutoCfgBtnB_Border) };
    internal TextBlock AutoCfgBtnB_Icon = new() { Name = nameof(AutoCfgBtnB_Icon) };
    internal TextBlock AutoCfgBtnB_Sub = new() { Name = nameof(AutoCfgBtnB_Sub) };
    internal Border AutoCfgBtnC_Border = new() { Name = nameof(AutoCfgBtnC_Border) };
    internal TextBlock AutoCfgBtnC_Icon = new() { Name = nameof(AutoCfgBtnC_Icon) };
    internal TextBlock AutoCfgBtnC_Sub = new() { Name = nameof(AutoCfgBtnC_Sub) };
    internal Border AutoCfgBtnD_Border = new() { Name = nameof(AutoCfgBtnD_Border) };
    internal TextBlock AutoCfgBtnD_Icon = new() { Name = nameof(AutoCfgBtnD_Icon) };
    internal TextBlock AutoCfgBtnD_Sub = new() { Name = nameof(AutoCfgBtnD_Sub) };
    /// <summary>
    /// AutoCfgRunBtn, AutoCfgRunAllBtn and AutoCfgClearBtn each have a distinct handler.
    /// </summary>
    internal Button AutoCfgRunBtn = new() { Name = nameof(AutoCfgRunBtn) };
    internal Button AutoCfgRunAllBtn = new() { Name = nameof(AutoCfgRunAllBtn) };
    internal Button AutoCfgClearBtn = new() { Name = nameof(AutoCfgClearBtn) };
    /// <summary>
    /// A Border added with no child. AutoCfgResultDot, AutoCfgResultTitle and AutoCfgResultDetail
    /// follow it as siblings.
    /// </summary>
    internal Border AutoCfgResultBorder = new() { Name = nameof(AutoCfgResultBorder) };
    internal Ellipse AutoCfgResultDot = new() { Name = nameof(AutoCfgResultDot) };
    internal TextBlock AutoCfgResultTitle = new() { Name = nameof(AutoCfgResultTitle) };
    /// <summary>
    /// Filled with its five result text blocks before it is added to the tab. The order OcWs,
    /// OcHttp, Ollama, OllamaModel, NotFound is their top-to-bottom order inside it.
    /// </summary>
    internal StackPanel AutoCfgResultDetail = new() { Name = nameof(AutoCfgResultDetail) };
    internal TextBlock AutoCfgResultOcWs = new() { Name = nameof(AutoCfgResultOcWs) };
    internal TextBlock AutoCfgResultOcHttp = new() { Name = nameof(AutoCfgResultOcHttp) };
    internal TextBlock AutoCfgResultOllama = new() { Name = nameof(AutoCfgResultOllama) };
    internal TextBlock AutoCfgResultOllamaModel = new() { Name = nameof(AutoCfgResultOllamaModel) };
    internal TextBlock AutoCfgResultNotFound = new() { Name = nameof(AutoCfgResultNotFound) };
    internal TextBlock RouterSectionLabel = new() { Name = nameof(RouterSectionLabel) };
    internal TextBlock RouterSectionHint = new() { Name = nameof(RouterSectionHint) };
    internal Ellipse RouterStatusDot = new() { Name = nameof(RouterStatusDot) };
    internal TextBlock RouterStatusText = new() { Name = nameof(RouterStatusText) };
    internal TextBlock RouterActiveAgentText = new() { Name = nameof(RouterActiveAgentText) };
    /// <summary>
    /// An ItemsControl added empty. RouterProbeBtn after it calls OnRouterProbeAll.
    /// </summary>
    internal ItemsControl RouterSlotList = new() { Name = nameof(RouterSlotList) };
    internal Button RouterProbeBtn = new() { Name = nameof(RouterProbeBtn) };
    internal TextBlock RouterModeLabel = new() { Name = nameof(RouterModeLabel) };
    /// <summary>
    /// InitializeComponent gives it no items. OnRouterSettingChanged is shared with the failover
    /// and promote toggles and the two Ollama boxes on LostFocus.
    /// </summary>
    internal ComboBox RouterModeCombo = new() { Name = nameof(RouterModeCombo) };
    internal TextBlock RouterProbeIntervalLabel = new() { Name = nameof(RouterProbeIntervalLabel) };
    /// <summary>
    /// Has its own OnRouterProbeIntervalChanged instead of the shared router handler.
    /// </summary>
    internal Slider RouterProbeIntervalSlider = new() { Name = nameof(RouterProbeIntervalSlider) };
    internal TextBlock RouterProbeIntervalText = new() { Name = nameof(RouterProbeIntervalText) };
    internal TextBlock RouterFailoverLabel = new() { Name = nameof(RouterFailoverLabel) };
    internal TextBlock RouterFailoverHint = new() { Name = nameof(RouterFailoverHint) };
    internal CheckBox RouterAutoFailoverToggle = new() { Name = nameof(RouterAutoFailoverToggle) };
    internal TextBlock RouterAutoPromoteLabel = new() { Name = nameof(RouterAutoPromoteLabel) };
    internal TextBlock RouterAutoPromoteHint = new() { Name = nameof(RouterAutoPromoteHint) };
    internal CheckBox RouterAutoPromoteToggle = new() { Name = nameof(RouterAutoPromoteToggle) };
    internal TextBlock RouterOllamaLabel = new() { Name = nameof(RouterOllamaLabel) };
    internal TextBlock RouterOllamaUrlLabel = new() { Name = nameof(RouterOllamaUrlLabel) };
    internal TextBox RouterOllamaUrlBox = new() { Name = nameof(RouterOllamaUrlBox) };
    internal TextBlock RouterOllamaModelLabel = new() { Name = nameof(RouterOllamaModelLabel) };
    internal TextBox RouterOllamaModelBox = new() { Name = nameof(RouterOllamaModelBox) };
    internal TextBlock RouterCustomLabel = new() { Name = nameof(RouterCustomLabel) };
    internal TextBlock RouterCustomHint = new() { Name = nameof(RouterCustomHint) };
    /// <summary>
    /// A Border used as a click target through MouseLeftButtonUp, calling OnToggleChinaProviders.
    /// ChinaProviderList is a separate sibling below the title, subtitle, count and icon.
    /// </summary>
    internal Border ChinaProviderHeader = new() { Name = nameof(ChinaProviderHeader) };
    internal TextBlock ChinaRegionTitle = new() { Name = nameof(ChinaRegionTitle) };
    internal TextBlock ChinaRegionSubtitle = new() { Name = nameof(ChinaRegionSubtitle) };
    internal TextBlock ChinaRegionCount = new() { Name = nameof(ChinaRegionCount) };
    internal TextBlock ChinaExpandIcon = new() { Name = nameof(ChinaExpandIcon) };
    /// <summary>
    /// Filled with ten provider rows before it joins the tab, each built by ProviderRow with
    /// OnAddChinaApiPreset as the add handler. The rows appear in the order they are passed to
    /// Fill.
    /// </summary>
    internal StackPanel ChinaProviderList = new() { Name = nameof(ChinaProviderList) };
    /// <summary>
    /// Like every Row field, it goes through ProviderRow, which puts an unnamed link button and a
    /// right-aligned add button directly into this Grid.
    /// </summary>
    internal Grid RowDeepSeek = new() { Name = nameof(RowDeepSeek) };
    internal Grid RowQwen = new() { Name = nameof(RowQwen) };
    internal Grid RowGlm = new() { Name = nameof(RowGlm) };
    internal Grid RowErnie = new() { Name = nameof(RowErnie) };
    internal Grid RowKimi = new() { Name = nameof(RowKimi) };
    internal Grid RowDoubao = new() { Name = nameof(RowDoubao) };
    internal Grid RowMiniMax = new() { Name = nameof(RowMiniMax) };
    internal Grid RowSenseNova = new() { Name = nameof(RowSenseNova) };
    internal Grid RowBaichuan = new() { Name = nameof(RowBaichuan) };
    internal Grid RowYiAi = new() { Name = nameof(RowYiAi) };
    /// <summary>
    /// Works like ChinaProviderHeader but calls OnToggleGlobalProviders.
    /// </summary>
    internal Border GlobalProviderHeader = new() { Name = nameof(GlobalProviderHeader) };
    internal TextBlock GlobalRegionTitle = new() { Name = nameof(GlobalRegionTitle) };
    internal TextBlock GlobalRegionSubtitle = new() { Name = nameof(GlobalRegionSubtitle) };
    internal TextBlock GlobalRegionCount = new() { Name = nameof(GlobalRegionCount) };
    internal TextBlock GlobalExpandIcon = new() { Name = nameof(GlobalExpandIcon) };
    /// <summary>
    /// Holds the other ten rows, all built with OnAddGlobalApiPreset. Both lists share the single
    /// OnOpenProviderLink for their link buttons.
    /// </summary>
    internal StackPanel GlobalProviderList = new() { Name = nameof(GlobalProviderList) };
    internal Grid RowOpenAI = new() { Name = nameof(RowOpenAI) };
    internal Grid RowClaude = new() { Name = nameof(RowClaude) };
    internal Grid RowGemini = new() { Name = nameof(RowGemini) };
    internal Grid RowMistral = new() { Name = nameof(RowMistral) };
    internal Grid RowGroq = new() { Name = nameof(RowGroq) };
    internal Grid RowTogether = new() { Name = nameof(RowTogether) };
    internal Grid RowPerplexity = new() { Name = nameof(RowPerplexity) };
    internal Grid RowCohere = new() { Name = nameof(RowCohere) };
    internal Grid RowOpenRouter = new() { Name = nameof(RowOpenRouter) };
    internal Grid RowFireworks = new() { Name = nameof(RowFireworks) };
    /// <summary>
    /// An ItemsControl added empty, right after GlobalProviderList.
    /// </summary>
    internal ItemsControl RouterCustomSlotList = new() { Name = nameof(RouterCustomSlotList) };
    internal TextBlock RouterPresetLabel = new() { Name = nameof(RouterPresetLabel) };
    /// <summary>
    /// No items and no SelectionChanged subscription. Of the preset controls, only
    /// RouterApplyPresetBtn, through OnRouterApplyPreset, raises anything.
    /// </summary>
    internal ComboBox RouterPresetCombo = new() { Name = nameof(RouterPresetCombo) };
    internal Button RouterApplyPresetBtn = new() { Name = nameof(RouterApplyPresetBtn) };
    internal TextBlock OfficialRelaySectionLabel = new() { Name = nameof(OfficialRelaySectionLabel) };
    internal TextBlock OfficialRelayHintText = new() { Name = nameof(OfficialRelayHintText) };
    /// <summary>
    /// Wired to OnOfficialRelayToggleChanged through HookToggle.
    /// </summary>
    internal CheckBox OfficialRelayToggle = new() { Name = nameof(OfficialRelayToggle) };
    internal Ellipse OfficialRelayDot = new() { Name = nameof(OfficialRelayDot) };
    internal TextBlock OfficialRelayStatusText = new() { Name = nameof(OfficialRelayStatusText) };
    internal TextBlock GatewayPushStatusText = new() { Name = nameof(GatewayPushStatusText) };
    /// <summary>
    /// Click goes to OnPushGatewayConfig, the last subscription on the Gateway tab.
    /// </summary>
    internal Button GatewayPushBtn = new() { Name = nameof(GatewayPushBtn) };

    // Assistant
    internal TabItem TabAssistant = new() { Name = nameof(TabAssistant) };
    internal TextBlock AssistantSectionLabel = new() { Name = nameof(AssistantSectionLabel) };
    internal TextBlock AssistantSectionHint = new() { Name = nameof(AssistantSectionHint) };
    internal TextBlock AssistantEnabledLabel = new() { Name = nameof(AssistantEnabledLabel) };
    internal TextBlock AssistantStatusHint = new() { Name = nameof(AssistantStatusHint) };
    /// <summary>
    /// Has its own AssistantEnabledToggle_Changed. The summary, archive, form and chat toggles all
    /// share AssistantFeatureToggle_Changed, and all five use HookToggle.
    /// </summary>
    internal CheckBox AssistantEnabledToggle = new() { Name = nameof(AssistantEnabledToggle) };
    internal TextBlock AssistantSectionWebLabel = new() { Name = nameof(AssistantSectionWebLabel) };
    internal TextBlock AssistantSummaryLabel = new() { Name = nameof(AssistantSummaryLabel) };
    internal TextBlock AssistantSummaryHint = new() { Name = nameof(AssistantSummaryHint) };
    internal CheckBox AssistantSummaryToggle = new() { Name = nameof(AssistantSummaryToggle) };
    internal TextBlock AssistantArchiveLabel = new() { Name = nameof(AssistantArchiveLabel) };
    internal TextBlock AssistantArchiveHint = new() { Name = nameof(AssistantArchiveHint) };
    internal CheckBox AssistantArchiveToggle = new() { Name = nameof(AssistantArchiveToggle) };
    internal TextBlock AssistantFormLabel = new() { Name = nameof(AssistantFormLabel) };
    internal TextBlock AssistantFormHint = new() { Name = nameof(AssistantFormHint) };
    internal TextBlock AssistantProfileCaption = new() { Name = nameof(AssistantProfileCaption) };
    internal TextBlock AssistantProfileLabel = new() { Name = nameof(AssistantProfileLabel) };
    internal CheckBox AssistantFormToggle = new() { Name = nameof(AssistantFormToggle) };
    internal TextBlock AssistantSectionCronLabel = new() { Name = nameof(AssistantSectionCronLabel) };
    internal TextBlock AssistantCronCountLabel = new() { Name = nameof(AssistantCronCountLabel) };
    /// <summary>
    /// A Border added empty. AssistantCronList and AssistantCronEmptyText after it are siblings in
    /// the tab stack.
    /// </summary>
    internal Border AssistantCronListContainer = new() { Name = nameof(AssistantCronListContainer) };
    /// <summary>
    /// A StackPanel that InitializeComponent never fills, so it starts with no children.
    /// </summary>
    internal StackPanel AssistantCronList = new() { Name = nameof(AssistantCronList) };
    internal TextBlock AssistantCronEmptyText = new() { Name = nameof(AssistantCronEmptyText) };
    /// <summary>
    /// Click goes to AssistantAddCronBtn_Click.
    /// </summary>
    internal Button AssistantAddCronBtn = new() { Name = nameof(AssistantAddCronBtn) };
    internal TextBlock AssistantSectionChatLabel = new() { Name = nameof(AssistantSectionChatLabel) };
    internal TextBlock AssistantChatReplyLabel = new() { Name = nameof(AssistantChatReplyLabel) };
    internal TextBlock AssistantChatReplyHint = new() { Name = nameof(AssistantChatReplyHint) };
    /// <summary>
    /// The four ChatPlatform checkboxes share ChatPlatform_Changed through HookToggle, with the
    /// sender's Name as the only thing setting them apart here.
    /// </summary>
    internal CheckBox ChatPlatformWeChat = new() { Name = nameof(ChatPlatformWeChat) };
    internal CheckBox ChatPlatformQQ = new() { Name = nameof(ChatPlatformQQ) };
    internal CheckBox ChatPlatformTelegram = new() { Name = nameof(ChatPlatformTelegram) };
    internal CheckBox ChatPlatformDiscord = new() { Name = nameof(ChatPlatformDiscord) };
    /// <summary>
    /// Shares AssistantFeatureToggle_Changed with the summary, archive and form toggles rather than
    /// the platform handler.
    /// </summary>
    internal CheckBox AssistantChatToggle = new() { Name = nameof(AssistantChatToggle) };
    internal TextBlock AssistantSectionFoxLabel = new() { Name = nameof(AssistantSectionFoxLabel) };
    internal Ellipse McpFoxDot = new() { Name = nameof(McpFoxDot) };
    internal TextBlock McpFoxStatusLabel = new() { Name = nameof(McpFoxStatusLabel) };
    internal TextBlock McpFoxDetailLabel = new() { Name = nameof(McpFoxDetailLabel) };
    /// <summary>
    /// Click goes to McpFoxTestBtn_Click.
    /// </summary>
    internal Button McpFoxTestBtn = new() { Name = nameof(McpFoxTestBtn) };
    internal TextBlock AssistantSectionKbLabel = new() { Name = nameof(AssistantSectionKbLabel) };
    internal TextBlock KbArchiveCaption = new() { Name = nameof(KbArchiveCaption) };
    internal TextBlock KbArchiveCount = new() { Name = nameof(KbArchiveCount) };
    internal TextBlock KbFormCaption = new() { Name = nameof(KbFormCaption) };
    internal TextBlock KbFormCount = new() { Name = nameof(KbFormCount) };
    internal TextBlock KbPrivacyNote = new() { Name = nameof(KbPrivacyNote) };
    /// <summary>
    /// Click goes to KbClearBtn_Click, the last subscription on the Assistant tab.
    /// </summary>
    internal Button KbClearBtn = new() { Name = nameof(KbClearBtn) };

    // Advanced
    internal TabItem TabAdvanced = new() { Name = nameof(TabAdvanced) };
    internal TextBlock AdvancedSectionIpc = new() { Name = nameof(AdvancedSectionIpc) };
    internal TextBlock AdvancedIpcHint = new() { Name = nameof(AdvancedIpcHint) };
    internal TextBlock NamedPipeLabel = new() { Name = nameof(NamedPipeLabel) };
    internal TextBlock NamedPipeHint = new() { Name = nameof(NamedPipeHint) };
    internal CheckBox UseNamedPipeToggle = new() { Name = nameof(UseNamedPipeToggle) };
    internal TextBlock IpcPortLabel = new() { Name = nameof(IpcPortLabel) };
    internal TextBlock IpcPortHint = new() { Name = nameof(IpcPortHint) };
    /// <summary>
    /// Commits on LostFocus to OnSettingChanged. No key filtering is attached, so the box itself
    /// accepts any text.
    /// </summary>
    internal TextBox IpcPortBox = new() { Name = nameof(IpcPortBox) };
    internal TextBlock IpcEndpointLabel = new() { Name = nameof(IpcEndpointLabel) };
    internal TextBlock IpcEndpointHint = new() { Name = nameof(IpcEndpointHint) };
    internal TextBlock IpcCurrentEndpointText = new() { Name = nameof(IpcCurrentEndpointText) };
    internal TextBlock UnityArgsLabel = new() { Name = nameof(UnityArgsLabel) };
    internal TextBlock UnityArgsHint = new() { Name = nameof(UnityArgsHint) };
    /// <summary>
    /// Also committed on LostFocus to OnSettingChanged.
    /// </summary>
    internal TextBox UnityArgsBox = new() { Name = nameof(UnityArgsBox) };
    internal TextBlock AdvancedSectionDebug = new() { Name = nameof(AdvancedSectionDebug) };
    internal TextBlock LogLevelTextLabel = new() { Name = nameof(LogLevelTextLabel) };
    internal TextBlock LogLevelHint = new() { Name = nameof(LogLevelHint) };
    /// <summary>
    /// Items run Debug, Info, Warning, Error at indexes 0 to 3, so the index rises with severity.
    /// SelectionChanged goes to OnSettingChanged.
    /// </summary>
    internal ComboBox LogLevelCombo = new() { Name = nameof(LogLevelCombo) };
    internal ComboBoxItem LogLevelDebugItem = new() { Name = nameof(LogLevelDebugItem) };
    internal ComboBoxItem LogLevelInfoItem = new() { Name = nameof(LogLevelInfoItem) };
    internal ComboBoxItem LogLevelWarningItem = new() { Name = nameof(LogLevelWarningItem) };
    internal ComboBoxItem LogLevelErrorItem = new() { Name = nameof(LogLevelErrorItem) };
    internal TextBlock LogPathLabel = new() { Name = nameof(LogPathLabel) };
    /// <summary>
    /// Click goes to OnOpenLogFile.
    /// </summary>
    internal Button OpenLogFileBtn = new() { Name = nameof(OpenLogFileBtn) };
    internal TextBlock AdvancedSectionAgent = new() { Name = nameof(AdvancedSectionAgent) };
    internal TextBlock AdvancedSectionAgentHint = new() { Name = nameof(AdvancedSectionAgentHint) };
    internal TextBlock AgentOmniLabel = new() { Name = nameof(AgentOmniLabel) };
    internal TextBlock AgentOmniHint = new() { Name = nameof(AgentOmniHint) };
    /// <summary>
    /// Wired through Click, not HookToggle. Click is raised only by user interaction, so setting
    /// IsChecked from code does not call OnSettingChanged, unlike the toggles wired with HookToggle
    /// on earlier tabs. The same holds for the three agent toggles below.
    /// </summary>
    internal CheckBox AgentOmniToggle = new() { Name = nameof(AgentOmniToggle) };
    internal TextBlock AgentWebLabel = new() { Name = nameof(AgentWebLabel) };
    internal TextBlock AgentWebHint = new() { Name = nameof(AgentWebHint) };
    internal CheckBox AgentWebToggle = new() { Name = nameof(AgentWebToggle) };
    internal TextBlock AgentVectorLabel = new() { Name = nameof(AgentVectorLabel) };
    internal TextBlock AgentVectorHint = new() { Name = nameof(AgentVectorHint) };
    internal CheckBox AgentVectorToggle = new() { Name = nameof(AgentVectorToggle) };
    internal TextBlock AgentTutorialLabel = new() { Name = nameof(AgentTutorialLabel) };
    internal TextBlock AgentTutorialHint = new() { Name = nameof(AgentTutorialHint) };
    internal CheckBox AgentTutorialToggle = new() { Name = nameof(AgentTutorialToggle) };
    internal TextBlock AdvancedSectionDev = new() { Name = nameof(AdvancedSectionDev) };
    internal TextBlock DevModeStatusLabel = new() { Name = nameof(DevModeStatusLabel) };
    internal TextBlock DevModeStatusHint = new() { Name = nameof(DevModeStatusHint) };
    internal Border DevModeBadge = new() { Name = nameof(DevModeBadge) };
    internal TextBlock DevModeBadgeText = new() { Name = nameof(DevModeBadgeText) };
    internal Grid DevModeUnlockRow = new() { Name = nameof(DevModeUnlockRow) };
    internal TextBlock DevCodeInputLabel = new() { Name = nameof(DevCodeInputLabel) };
    internal TextBlock DevCodeInputHint = new() { Name = nameof(DevCodeInputHint) };
    /// <summary>
    /// PasswordChanged calls OnDevCodeChanged on every keystroke. The separate DevModeToggleBtn
    /// runs OnDevModeToggle.
    /// </summary>
    internal PasswordBox DevCodeInputBox = new() { Name = nameof(DevCodeInputBox) };
    internal Button DevModeToggleBtn = new() { Name = nameof(DevModeToggleBtn) };
    internal TextBlock DevModeMsg = new() { Name = nameof(DevModeMsg) };
    internal TextBlock AdvancedSectionData = new() { Name = nameof(AdvancedSectionData) };
    internal TextBlock ExportConfigLabel = new() { Name = nameof(ExportConfigLabel) };
    internal TextBlock ExportConfigHint = new() { Name = nameof(ExportConfigHint) };
    /// <summary>
    /// ExportConfigBtn, ImportConfigBtn and ResetConfigBtn each have their own handler.
    /// </summary>
    internal Button ExportConfigBtn = new() { Name = nameof(ExportConfigBtn) };
    internal TextBlock ImportConfigLabel = new() { Name = nameof(ImportConfigLabel) };
    internal TextBlock ImportConfigHint = new() { Name = nameof(ImportConfigHint) };
    internal Button ImportConfigBtn = new() { Name = nameof(ImportConfigBtn) };
    internal TextBlock ResetConfigLabel = new() { Name = nameof(ResetConfigLabel) };
    internal TextBlock ResetConfigHint = new() { Name = nameof(ResetConfigHint) };
    internal Button ResetConfigBtn = new() { Name = nameof(ResetConfigBtn) };
    internal TextBlock VersionLabel = new() { Name = nameof(VersionLabel) };
    internal TextBlock BuildInfoLabel = new() { Name = nameof(BuildInfoLabel) };

    // RPA Pro
    internal TabItem TabRpaPro = new() { Name = nameof(TabRpaPro) };
    /// <summary>
    /// InitializeComponent gives it no items. CbRpa_Profile_Changed handles selection, and saving,
    /// import and export are separate buttons.
    /// </summary>
    internal ComboBox CbRpa_Profile = new() { Name = nameof(CbRpa_Profile) };
    internal Button BtnRpa_SaveProfile = new() { Name = nameof(BtnRpa_SaveProfile) };
    internal Button BtnRpa_ImportProfile = new() { Name = nameof(BtnRpa_ImportProfile) };
    internal Button BtnRpa_ExportProfile = new() { Name = nameof(BtnRpa_ExportProfile) };
    internal CheckBox RpaL1EnabledToggle = new() { Name = nameof(RpaL1EnabledToggle) };
    /// <summary>
    /// RpaSettingChanged serves both LostFocus and HookToggle subscriptions, which share the
    /// RoutedEventHandler type. The risk combo uses the separate
    /// RpaSettingChanged_SelectionChanged.
    /// </summary>
    internal TextBox RpaCdpPortBox = new() { Name = nameof(RpaCdpPortBox) };
    internal CheckBox RpaL2EnabledToggle = new() { Name = nameof(RpaL2EnabledToggle) };
    internal TextBox RpaL3ThresholdBox = new() { Name = nameof(RpaL3ThresholdBox) };
    internal CheckBox RpaL3EnabledToggle = new() { Name = nameof(RpaL3EnabledToggle) };
    internal TextBlock RpaFoxStatusHint = new() { Name = nameof(RpaFoxStatusHint) };
    /// <summary>
    /// RpaFoxEnabledToggle and RpaFoxAsBackendToggle both go through HookToggle to
    /// RpaSettingChanged.
    /// </summary>
    internal CheckBox RpaFoxEnabledToggle = new() { Name = nameof(RpaFoxEnabledToggle) };
    internal TextBox RpaFoxBaseUrlBox = new() { Name = nameof(RpaFoxBaseUrlBox) };
    /// <summary>
    /// Click goes to BtnRpa_TestFoxConn_Click.
    /// </summary>
    internal Button BtnRpa_TestFoxConn = new() { Name = nameof(BtnRpa_TestFoxConn) };
    internal CheckBox RpaFoxAsBackendToggle = new() { Name = nameof(RpaFoxAsBackendToggle) };
    internal TextBox RpaFoxQualityBox = new() { Name = nameof(RpaFoxQualityBox) };
    internal CheckBox RpaChatEnabledToggle = new() { Name = nameof(RpaChatEnabledToggle) };
    internal TextBox RpaChatContextBox = new() { Name = nameof(RpaChatContextBox) };
    internal CheckBox RpaDynamicEnabledToggle = new() { Name = nameof(RpaDynamicEnabledToggle) };
    /// <summary>
    /// InitializeComponent gives it no items. Selection goes to RpaSettingChanged_SelectionChanged.
    /// </summary>
    internal ComboBox CbRpa_RiskPreference = new() { Name = nameof(CbRpa_RiskPreference) };
    internal TextBlock RpaL1RateLabel = new() { Name = nameof(RpaL1RateLabel) };
    internal TextBlock RpaL2RateLabel = new() { Name = nameof(RpaL2RateLabel) };
    internal TextBlock RpaFoxRateLabel = new() { Name = nameof(RpaFoxRateLabel) };
    internal TextBlock RpaP50Label = new() { Name = nameof(RpaP50Label) };
    internal TextBlock RpaFormLearnLabel = new() { Name = nameof(RpaFormLearnLabel) };
    /// <summary>
    /// Click goes to BtnRpa_OpenDiag_Click. The rate and percentile labels before it have no
    /// subscriptions.
    /// </summary>
    internal Button BtnRpa_OpenDiag = new() { Name = nameof(BtnRpa_OpenDiag) };

    // ClawX
    internal TabItem TabClawX = new() { Name = nameof(TabClawX) };
    internal TextBlock ClawXSectionMain = new() { Name = nameof(ClawXSectionMain) };
    internal TextBlock ClawXSectionHint = new() { Name = nameof(ClawXSectionHint) };
    internal TextBlock ClawXEnabledLabel = new() { Name = nameof(ClawXEnabledLabel) };
    internal TextBlock ClawXEnabledHint = new() { Name = nameof(ClawXEnabledHint) };
    /// <summary>
    /// Click goes to OnClawXMasterToggle. Because it uses Click, a state change made from code
    /// raises nothing.
    /// </summary>
    internal CheckBox ClawXEnabledToggle = new() { Name = nameof(ClawXEnabledToggle) };
    internal TextBlock ClawXSectionProcess = new() { Name = nameof(ClawXSectionProcess) };
    internal TextBlock ClawXExeLabel = new() { Name = nameof(ClawXExeLabel) };
    internal TextBlock ClawXExeHint = new() { Name = nameof(ClawXExeHint) };
    /// <summary>
    /// TextChanged calls OnSettingChanged on every edit, and also when Text is set from code.
    /// UnityPathBox, by contrast, reports only on LostFocus.
    /// </summary>
    internal TextBox ClawXExePathBox = new() { Name = nameof(ClawXExePathBox) };
    internal Button ClawXExeBrowseBtn = new() { Name = nameof(ClawXExeBrowseBtn) };
    internal TextBlock ClawXAutoLaunchLabel = new() { Name = nameof(ClawXAutoLaunchLabel) };
    internal TextBlock ClawXAutoLaunchHint = new() { Name = nameof(ClawXAutoLaunchHint) };
    internal CheckBox ClawXAutoLaunchToggle = new() { Name = nameof(ClawXAutoLaunchToggle) };
    internal TextBlock ClawXCloseWithLabel = new() { Name = nameof(ClawXCloseWithLabel) };
    internal TextBlock ClawXCloseWithHint = new() { Name = nameof(ClawXCloseWithHint) };
    internal CheckBox ClawXCloseWithToggle = new() { Name = nameof(ClawXCloseWithToggle) };
    internal TextBlock ClawXSectionBridge = new() { Name = nameof(ClawXSectionBridge) };
    internal TextBlock ClawXBridgePortLabel = new() { Name = nameof(ClawXBridgePortLabel) };
    internal TextBlock ClawXBridgePortHint = new() { Name = nameof(ClawXBridgePortHint) };
    /// <summary>
    /// TextChanged runs OnClawXBridgePortChanged on every edit. Typing 1234 raises it four times,
    /// with 1, 12, 123 and 1234 in turn.
    /// </summary>
    internal TextBox ClawXBridgePortBox = new() { Name = nameof(ClawXBridgePortBox) };
    /// <summary>
    /// A Border added empty. ClawXBridgeStatusText and ClawXReconnectBtn are siblings below it.
    /// </summary>
    internal Border ClawXBridgeStatusCard = new() { Name = nameof(ClawXBridgeStatusCard) };
    internal TextBlock ClawXBridgeStatusText = new() { Name = nameof(ClawXBridgeStatusText) };
    internal Button ClawXReconnectBtn = new() { Name = nameof(ClawXReconnectBtn) };
    internal TextBlock ClawXSectionChat = new() { Name = nameof(ClawXSectionChat) };
    internal TextBlock ClawXDeepLinkLabel = new() { Name = nameof(ClawXDeepLinkLabel) };
    internal TextBlock ClawXDeepLinkHint = new() { Name = nameof(ClawXDeepLinkHint) };
    /// <summary>
    /// InitializeComponent gives it no items. Its SelectionChanged goes to OnSettingChanged.
    /// </summary>
    internal ComboBox ClawXDeepLinkCombo = new() { Name = nameof(ClawXDeepLinkCombo) };
    internal TextBlock ClawXToastLabel = new() { Name = nameof(ClawXToastLabel) };
    internal TextBlock ClawXToastHint = new() { Name = nameof(ClawXToastHint) };
    /// <summary>
    /// ClawXToastToggle and ClawXChatUiToggle use Click with OnSettingChanged.
    /// </summary>
    internal CheckBox ClawXToastToggle = new() { Name = nameof(ClawXToastToggle) };
    internal TextBlock ClawXChatUiLabel = new() { Name = nameof(ClawXChatUiLabel) };
    internal TextBlock ClawXChatUiHint = new() { Name = nameof(ClawXChatUiHint) };
    internal CheckBox ClawXChatUiToggle = new() { Name = nameof(ClawXChatUiToggle) };
    /// <summary>
    /// A Border with no child. ClawXLiteNoticeText follows it as the last child of the ClawX tab.
    /// </summary>
    internal Border ClawXLiteNotice = new() { Name = nameof(ClawXLiteNotice) };
    internal TextBlock ClawXLiteNoticeText = new() { Name = nameof(ClawXLiteNoticeText) };

    // License
    internal TabItem LicenseTab = new() { Name = nameof(LicenseTab) };
    /// <summary>
    /// Passed to AddTab, so it becomes the License tab's scrolling panel and stays reachable as a
    /// field. The License and LFV tabs are the only ones whose panel is kept this way.
    /// </summary>
    internal StackPanel LicensePanel = new() { Name = nameof(LicensePanel) };
    internal TextBlock LicSectionStatus = new() { Name = nameof(LicSectionStatus) };
    internal Ellipse LicStatusDot = new() { Name = nameof(LicStatusDot) };
    internal TextBlock LicStatusLabel = new() { Name = nameof(LicStatusLabel) };
    /// <summary>
    /// Click goes to OnActivateBtnClick.
    /// </summary>
    internal Button BtnActivate = new() { Name = nameof(BtnActivate) };
    internal TextBlock LicEditionLabel = new() { Name = nameof(LicEditionLabel) };
    internal TextBlock LicCharIdLabel = new() { Name = nameof(LicCharIdLabel) };
    internal TextBlock LicSectionDevices = new() { Name = nameof(LicSectionDevices) };
    internal TextBlock LicDevicesBoundLabel = new() { Name = nameof(LicDevicesBoundLabel) };
    internal TextBlock DeviceSlotsLabel = new() { Name = nameof(DeviceSlotsLabel) };
    /// <summary>
    /// A Border added empty, between DeviceSlotsLabel and LicDevicesCurrentLabel.
    /// </summary>
    internal Border DeviceSlotBar = new() { Name = nameof(DeviceSlotBar) };
    internal TextBlock LicDevicesCurrentLabel = new() { Name = nameof(LicDevicesCurrentLabel) };
    /// <summary>
    /// An empty ItemsControl. NoDeviceHint follows it as a separate sibling.
    /// </summary>
    internal ItemsControl DeviceList = new() { Name = nameof(DeviceList) };
    internal TextBlock NoDeviceHint = new() { Name = nameof(NoDeviceHint) };
    internal TextBlock LicSectionChain = new() { Name = nameof(LicSectionChain) };
    internal TextBlock ChainStatusLabel = new() { Name = nameof(ChainStatusLabel) };
    internal TextBlock ChainDetailLabel = new() { Name = nameof(ChainDetailLabel) };
    /// <summary>
    /// Click goes to OnVerifyChain.
    /// </summary>
    internal Button BtnVerifyChain = new() { Name = nameof(BtnVerifyChain) };
    /// <summary>
    /// A nested StackPanel that is added to LicensePanel first and filled with six CD-key controls
    /// afterwards. Those six appear between BtnVerifyChain and LicSectionAccount. A panel already
    /// in the tree can still take children, so the order of the two Fill calls does not change the
    /// result.
    /// </summary>
    internal StackPanel LicCdKeyLocalSection = new() { Name = nameof(LicCdKeyLocalSection) };
    internal TextBlock LicSectionCdKey = new() { Name = nameof(LicSectionCdKey) };
    internal Ellipse LicCdKeyDot = new() { Name = nameof(LicCdKeyDot) };
    internal TextBlock LicCdKeyStatusLabel = new() { Name = nameof(LicCdKeyStatusLabel) };
    /// <summary>
    /// BtnReportCdKey and BtnRegisterCdKey run OnReportCdKeyStatus and OnRegisterCdKey.
    /// </summary>
    internal Button BtnReportCdKey = new() { Name = nameof(BtnReportCdKey) };
    internal TextBlock LicCdKeyDescLabel = new() { Name = nameof(LicCdKeyDescLabel) };
    internal Button BtnRegisterCdKey = new() { Name = nameof(BtnRegisterCdKey) };
    internal TextBlock LicSectionAccount = new() { Name = nameof(LicSectionAccount) };
    internal Button BtnRefreshLicense = new() { Name = nameof(BtnRefreshLicense) };
    /// <summary>
    /// BtnRefreshLicense and BtnPortal run OnRefreshLicense and OnOpenAccountPortal, closing the
    /// License tab's wiring.
    /// </summary>
    internal Button BtnPortal = new() { Name = nameof(BtnPortal) };

    // LFV
    internal TabItem TabLfv = new() { Name = nameof(TabLfv) };
    /// <summary>
    /// Passed to AddTab like LicensePanel, so the LFV tab's content panel is this named field.
    /// </summary>
    internal StackPanel LfvPanel = new() { Name = nameof(LfvPanel) };
    internal TextBlock LfvSectionStatus = new() { Name = nameof(LfvSectionStatus) };
    internal Ellipse LfvStatusDot = new() { Name = nameof(LfvStatusDot) };
    internal TextBlock LfvStatusLabel = new() { Name = nameof(LfvStatusLabel) };
    internal TextBlock LfvConfidenceLabel = new() { Name = nameof(LfvConfidenceLabel) };
    internal TextBlock LfvGraceLabel = new() { Name = nameof(LfvGraceLabel) };
    /// <summary>
    /// Click goes to OnLfvRefreshClick.
    /// </summary>
    internal Button BtnLfvRefresh = new() { Name = nameof(BtnLfvRefresh) };
    internal TextBlock LfvSectionSwitch = new() { Name = nameof(LfvSectionSwitch) };
    internal TextBlock LfvEnableLabel = new() { Name = nameof(LfvEnableLabel) };
    internal TextBlock LfvEnableHint = new() { Name = nameof(LfvEnableHint) };
    /// <summary>
    /// Goes through HookToggle to OnLfvSettingChanged, which is shared with the three LFV inputs'
    /// TextChanged and the diagnostic-log toggle.
    /// </summary>
    internal CheckBox LfvEnabledToggle = new() { Name = nameof(LfvEnabledToggle) };
    internal TextBlock LfvSectionFp = new() { Name = nameof(LfvSectionFp) };
    internal TextBlock LfvFpPassLabel = new() { Name = nameof(LfvFpPassLabel) };
    internal TextBlock LfvFpPassHint = new() { Name = nameof(LfvFpPassHint) };
    /// <summary>
    /// TextChanged runs OnLfvSettingChanged on every edit. Typing 0.85 raises it four times, with
    /// 0, 0., 0.8 and 0.85, so partial values reach the handler.
    /// </summary>
    internal TextBox LfvFpPassInput = new() { Name = nameof(LfvFpPassInput) };
    internal TextBlock LfvFpDriftLabel = new() { Name = nameof(LfvFpDriftLabel) };
    internal TextBlock LfvFpDriftHint = new() { Name = nameof(LfvFpDriftHint) };
    /// <summary>
    /// Same per-keystroke wiring as LfvFpPassInput.
    /// </summary>
    internal TextBox LfvFpDriftInput = new() { Name = nameof(LfvFpDriftInput) };
    internal TextBlock LfvSectionGrace = new() { Name = nameof(LfvSectionGrace) };
    internal TextBlock LfvGraceWarnLabel = new() { Name = nameof(LfvGraceWarnLabel) };
    internal TextBlock LfvGraceWarnHint = new() { Name = nameof(LfvGraceWarnHint) };
    /// <summary>
    /// Same per-keystroke wiring, again to OnLfvSettingChanged.
    /// </summary>
    internal TextBox LfvGraceWarnInput = new() { Name = nameof(LfvGraceWarnInput) };
    internal TextBlock LfvSectionDiag = new() { Name = nameof(LfvSectionDiag) };
    internal TextBlock LfvDiagLogLabel = new() { Name = nameof(LfvDiagLogLabel) };
    internal TextBlock LfvDiagLogHint = new() { Name = nameof(LfvDiagLogHint) };
    internal CheckBox LfvDiagLogToggle = new() { Name = nameof(LfvDiagLogToggle) };
    internal TextBlock LfvSectionFpInfo = new() { Name = nameof(LfvSectionFpInfo) };
    /// <summary>
    /// A StackPanel that InitializeComponent leaves empty. BtnLfvRefreshFp runs
    /// OnLfvRefreshFpClick.
    /// </summary>
    internal StackPanel LfvFpInfoPanel = new() { Name = nameof(LfvFpInfoPanel) };
    internal Button BtnLfvRefreshFp = new() { Name = nameof(BtnLfvRefreshFp) };
    internal TextBlock LfvSectionCdKey = new() { Name = nameof(LfvSectionCdKey) };
    internal TextBlock LfvCdKeyHint = new() { Name = nameof(LfvCdKeyHint) };
    internal TextBlock LfvCdKeyBindingLabel = new() { Name = nameof(LfvCdKeyBindingLabel) };
    internal Ellipse DotLfvCdKeyBinding = new() { Name = nameof(DotLfvCdKeyBinding) };
    internal TextBlock TxtLfvCdKeyBinding = new() { Name = nameof(TxtLfvCdKeyBinding) };
    internal TextBlock TxtLfvCdKeyRateLimit = new() { Name = nameof(TxtLfvCdKeyRateLimit) };
    /// <summary>
    /// TextChanged goes to OnLfvCdKeyInputChanged. LfvCdKeyPlaceholder is a separate text block
    /// listed after it, not part of the box.
    /// </summary>
    internal TextBox LfvCdKeyInput = new() { Name = nameof(LfvCdKeyInput) };
    internal TextBlock LfvCdKeyPlaceholder = new() { Name = nameof(LfvCdKeyPlaceholder) };
    /// <summary>
    /// Click goes to OnLfvCdKeyVerifyClick. TxtLfvCdKeyResult follows it.
    /// </summary>
    internal Button BtnLfvCdKeyVerify = new() { Name = nameof(BtnLfvCdKeyVerify) };
    internal TextBlock TxtLfvCdKeyResult = new() { Name = nameof(TxtLfvCdKeyResult) };

    // Spry
    internal TabItem TabSpryClawX = new() { Name = nameof(TabSpryClawX) };
    internal TextBlock SpryEnabledLabel = new() { Name = nameof(SpryEnabledLabel) };
    internal TextBlock SpryEnabledHint = new() { Name = nameof(SpryEnabledHint) };
    /// <summary>
    /// Click goes to OnSpryMasterToggle, so a change made from code does not call it.
    /// </summary>
    internal CheckBox SpryEnabledToggle = new() { Name = nameof(SpryEnabledToggle) };
    internal TextBlock SpryAutoConnectLabel = new() { Name = nameof(SpryAutoConnectLabel) };
    internal CheckBox SpryAutoConnectToggle = new() { Name = nameof(SpryAutoConnectToggle) };
    internal TextBlock SpryOcWsUrlLabel = new() { Name = nameof(SpryOcWsUrlLabel) };
    /// <summary>
    /// TextChanged runs OnSettingChanged on each keystroke and on code-set text.
    /// </summary>
    internal TextBox SpryOcWsUrlBox = new() { Name = nameof(SpryOcWsUrlBox) };
    /// <summary>
    /// PasswordChanged runs OnSpryTokenChanged on every edit. Saving is a separate button,
    /// SprySaveTokenBtn, with OnSprySaveToken.
    /// </summary>
    internal PasswordBox SpryTokenBox = new() { Name = nameof(SpryTokenBox) };
    internal Button SprySaveTokenBtn = new() { Name = nameof(SprySaveTokenBtn) };
    internal TextBlock SpryTokenStatusText = new() { Name = nameof(SpryTokenStatusText) };
    /// <summary>
    /// Click goes to OnSpryReconnect.
    /// </summary>
    internal Button SpryReconnectBtn = new() { Name = nameof(SpryReconnectBtn) };
    internal CheckBox SpryEnableAiToggle = new() { Name = nameof(SpryEnableAiToggle) };
    internal CheckBox SpryEnableSkillToggle = new() { Name = nameof(SpryEnableSkillToggle) };
    /// <summary>
    /// SpryChannelPollBox and SpryRpcTimeoutBox run OnSettingChanged on every keystroke through
    /// TextChanged.
    /// </summary>
    internal TextBox SpryChannelPollBox = new() { Name = nameof(SpryChannelPollBox) };
    internal TextBox SpryRpcTimeoutBox = new() { Name = nameof(SpryRpcTimeoutBox) };
    /// <summary>
    /// InitializeComponent gives it no items. SelectionChanged goes to OnSettingChanged.
    /// </summary>
    internal ComboBox SpryLogLevelCombo = new() { Name = nameof(SpryLogLevelCombo) };
    internal CheckBox SpryTraceRpcToggle = new() { Name = nameof(SpryTraceRpcToggle) };
    /// <summary>
    /// Has its own SpryRouteLogToggle_Click, while SpryTraceRpcToggle beside it uses the shared
    /// OnSettingChanged.
    /// </summary>
    internal CheckBox SpryRouteLogToggle = new() { Name = nameof(SpryRouteLogToggle) };
    internal TextBlock SpryRemoteOcSectionHeader = new() { Name = nameof(SpryRemoteOcSectionHeader) };
    internal TextBlock SpryRemoteOcSectionHint = new() { Name = nameof(SpryRemoteOcSectionHint) };
    internal TextBlock SpryOcInstanceSummaryText = new() { Name = nameof(SpryOcInstanceSummaryText) };
    internal Button SpryAddRemoteOcBtn = new() { Name = nameof(SpryAddRemoteOcBtn) };
    /// <summary>
    /// A Border added empty. SpryTestWsUrlBox after it has no subscription, and only SpryRunTestBtn
    /// runs anything: OnSpryRunConnectionTest.
    /// </summary>
    internal Border SpryRemoteTestPanel = new() { Name = nameof(SpryRemoteTestPanel) };
    internal TextBox SpryTestWsUrlBox = new() { Name = nameof(SpryTestWsUrlBox) };
    internal Button SpryRunTestBtn = new() { Name = nameof(SpryRunTestBtn) };
    internal TextBlock SpryTestResultText = new() { Name = nameof(SpryTestResultText) };
    /// <summary>
    /// An empty ItemsControl. SpryLiteNotice after it is the last child of the tab.
    /// </summary>
    internal ItemsControl SpryTestStepsPanel = new() { Name = nameof(SpryTestStepsPanel) };
    internal Border SpryLiteNotice = new() { Name = nameof(SpryLiteNotice) };

    // Network Pro
    internal TabItem TabTTNetPro = new() { Name = nameof(TabTTNetPro) };
    internal TextBlock ProSectionLabel = new() { Name = nameof(ProSectionLabel) };
    internal TextBlock ProSectionHint = new() { Name = nameof(ProSectionHint) };
    internal TextBlock ProEnableLabel = new() { Name = nameof(ProEnableLabel) };
    internal TextBlock ProEnableHint = new() { Name = nameof(ProEnableHint) };
    /// <summary>
    /// Click goes to OnProMasterToggle. Every other Network Pro input except the race preset combo
    /// and the two cache buttons shares OnProSettingChanged.
    /// </summary>
    internal CheckBox ProEnabledToggle = new() { Name = nameof(ProEnabledToggle) };
    internal TextBlock ProSectionDiscovery = new() { Name = nameof(ProSectionDiscovery) };
    internal TextBlock ProSsdpLabel = new() { Name = nameof(ProSsdpLabel) };
    internal TextBlock ProSsdpHint = new() { Name = nameof(ProSsdpHint) };
    internal CheckBox ProSsdpToggle = new() { Name = nameof(ProSsdpToggle) };
    internal TextBlock ProSsdpHighFreqTitle = new() { Name = nameof(ProSsdpHighFreqTitle) };
    internal TextBlock ProSsdpHighFreqHint = new() { Name = nameof(ProSsdpHighFreqHint) };
    /// <summary>
    /// ValueChanged shares OnProSettingChanged with Click and SelectionChanged subscriptions. Since
    /// one method binds to RoutedEventHandler, RoutedPropertyChangedEventHandler&lt;double&gt; and
    /// SelectionChangedEventHandler, its second parameter must be RoutedEventArgs or a base type of
    /// it.
    /// </summary>
    internal Slider ProSsdpHighFreqSlider = new() { Name = nameof(ProSsdpHighFreqSlider) };
    internal TextBlock ProSsdpHighFreqLabel = new() { Name = nameof(ProSsdpHighFreqLabel) };
    internal TextBlock ProPeerCacheLabel = new() { Name = nameof(ProPeerCacheLabel) };
    internal TextBlock ProPeerCacheHint = new() { Name = nameof(ProPeerCacheHint) };
    internal CheckBox ProPeerCacheToggle = new() { Name = nameof(ProPeerCacheToggle) };
    internal TextBlock ProCacheValidityLabel = new() { Name = nameof(ProCacheValidityLabel) };
    internal TextBlock ProCacheValidityHint = new() { Name = nameof(ProCacheValidityHint) };
    /// <summary>
    /// InitializeComponent gives it no items. SelectionChanged goes to OnProSettingChanged.
    /// </summary>
    internal ComboBox ProCacheValidityCombo = new() { Name = nameof(ProCacheValidityCombo) };
    internal TextBlock ProAdaptiveScanLabel = new() { Name = nameof(ProAdaptiveScanLabel) };
    internal TextBlock ProAdaptiveScanHint = new() { Name = nameof(ProAdaptiveScanHint) };
    internal CheckBox ProAdaptiveScanToggle = new() { Name = nameof(ProAdaptiveScanToggle) };
    internal TextBlock ProScanDelayTitle = new() { Name = nameof(ProScanDelayTitle) };
    internal TextBlock ProScanDelayHint = new() { Name = nameof(ProScanDelayHint) };
    /// <summary>
    /// Fires on every drag step, like every Network Pro slider.
    /// </summary>
    internal Slider ProScanDelaySlider = new() { Name = nameof(ProScanDelaySlider) };
    internal TextBlock ProScanDelayLabel = new() { Name = nameof(ProScanDelayLabel) };
    internal TextBlock ProSectionConn = new() { Name = nameof(ProSectionConn) };
    internal TextBlock ProUpnpLabel = new() { Name = nameof(ProUpnpLabel) };
    internal TextBlock ProUpnpHint = new() { Name = nameof(ProUpnpHint) };
    internal CheckBox ProUpnpToggle = new() { Name = nameof(ProUpnpToggle) };
    internal TextBlock ProLanTimeoutTitle = new() { Name = nameof(ProLanTimeoutTitle) };
    internal TextBlock ProLanTimeoutHint = new() { Name = nameof(ProLanTimeoutHint) };
    internal Slider ProLanTimeoutSlider = new() { Name = nameof(ProLanTimeoutSlider) };
    internal TextBlock ProLanTimeoutLabel = new() { Name = nameof(ProLanTimeoutLabel) };
    internal TextBlock ProRacePresetTitle = new() { Name = nameof(ProRacePresetTitle) };
    internal TextBlock ProRacePresetHint = new() { Name = nameof(ProRacePresetHint) };
    /// <summary>
    /// InitializeComponent gives it no items, and it has its own OnProRacePresetChanged.
    /// </summary>
    internal ComboBox ProRacePresetCombo = new() { Name = nameof(ProRacePresetCombo) };
    internal TextBlock ProSectionPath = new() { Name = nameof(ProSectionPath) };
    internal TextBlock ProPathHealthLabel = new() { Name = nameof(ProPathHealthLabel) };
    internal TextBlock ProPathHealthHint = new() { Name = nameof(ProPathHealthHint) };
    internal CheckBox ProPathHealthToggle = new() { Name = nameof(ProPathHealthToggle) };
    internal TextBlock ProRttWarnTitle = new() { Name = nameof(ProRttWarnTitle) };
    internal TextBlock ProRttWarnHint = new() { Name = nameof(ProRttWarnHint) };
    /// <summary>
    /// ProRttWarnSlider, ProRttSwitchSlider and ProHysteresisSlider all share OnProSettingChanged.
    /// </summary>
    internal Slider ProRttWarnSlider = new() { Name = nameof(ProRttWarnSlider) };
    internal TextBlock ProRttWarnLabel = new() { Name = nameof(ProRttWarnLabel) };
    internal TextBlock ProRttSwitchTitle = new() { Name = nameof(ProRttSwitchTitle) };
    internal TextBlock ProRttSwitchHint = new() { Name = nameof(ProRttSwitchHint) };
    internal Slider ProRttSwitchSlider = new() { Name = nameof(ProRttSwitchSlider) };
    internal TextBlock ProRttSwitchLabel = new() { Name = nameof(ProRttSwitchLabel) };
    internal TextBlock ProHysteresisTitle = new() { Name = nameof(ProHysteresisTitle) };
    internal TextBlock ProHysteresisHint = new() { Name = nameof(ProHysteresisHint) };
    internal Slider ProHysteresisSlider = new() { Name = nameof(ProHysteresisSlider) };
    internal TextBlock ProHysteresisLabel = new() { Name = nameof(ProHysteresisLabel) };
    internal TextBlock ProSectionCache = new() { Name = nameof(ProSectionCache) };
    internal TextBlock ProCacheCountTitle = new() { Name = nameof(ProCacheCountTitle) };
    internal TextBlock ProCacheCountHint = new() { Name = nameof(ProCacheCountHint) };
    /// <summary>
    /// ProExportCacheBtn and ProClearCacheBtn have separate handlers, OnProExportCache and
    /// OnProClearCache.
    /// </summary>
    internal Button ProExportCacheBtn = new() { Name = nameof(ProExportCacheBtn) };
    internal Button ProClearCacheBtn = new() { Name = nameof(ProClearCacheBtn) };
    /// <summary>
    /// A Border added with no child. ProLiteNoticeText after it is the tab's last child.
    /// </summary>
    internal Border ProLiteNotice = new() { Name = nameof(ProLiteNotice) };
    internal TextBlock ProLiteNoticeText = new() { Name = nameof(ProLiteNoticeText) };

    // Cohort sync
    internal TabItem TabCohortSync = new() { Name = nameof(TabCohortSync) };
    internal TextBlock CohortSyncTitle = new() { Name = nameof(CohortSyncTitle) };
    /// <summary>
    /// A Border added empty. CohortSyncDot and CohortSyncStatusText follow it as siblings.
    /// </summary>
    internal Border CohortSyncStatusBanner = new() { Name = nameof(CohortSyncStatusBanner) };
    internal Ellipse CohortSyncDot = new() { Name = nameof(CohortSyncDot) };
    internal TextBlock CohortSyncStatusText = new() { Name = nameof(CohortSyncStatusText) };
    internal TextBlock CohortSectionMode = new() { Name = nameof(CohortSectionMode) };
    internal TextBlock CohortOneClickLabel = new() { Name = nameof(CohortOneClickLabel) };
    internal TextBlock CohortOneClickHint = new() { Name = nameof(CohortOneClickHint) };
    /// <summary>
    /// All eight cohort inputs share OnCohortSyncSettingChanged, seven through Click and the policy
    /// combo through SelectionChanged.
    /// </summary>
    internal CheckBox CohortOneClickToggle = new() { Name = nameof(CohortOneClickToggle) };
    internal TextBlock CohortSectionMain = new() { Name = nameof(CohortSectionMain) };
    internal TextBlock CohortEnableLabel = new() { Name = nameof(CohortEnableLabel) };
    internal TextBlock CohortEnableHint = new() { Name = nameof(CohortEnableHint) };
    internal CheckBox CohortSyncEnabledToggle = new() { Name = nameof(CohortSyncEnabledToggle) };
    internal TextBlock CohortAdvancedLabel = new() { Name = nameof(CohortAdvancedLabel) };
    /// <summary>
    /// A Border added empty. The four sync label, hint and toggle triples after it are direct tab
    /// children.
    /// </summary>
    internal Border CohortAdvancedPanel = new() { Name = nameof(CohortAdvancedPanel) };
    internal TextBlock CohortSyncResolutionLabel = new() { Name = nameof(CohortSyncResolutionLabel) };
    internal TextBlock CohortSyncResolutionHint = new() { Name = nameof(CohortSyncResolutionHint) };
    internal CheckBox CohortSyncResolutionToggle = new() { Name = nameof(CohortSyncResolutionToggle) };
    internal TextBlock CohortSyncHotkeysLabel = new() { Name = nameof(CohortSyncHotkeysLabel) };
    internal TextBlock CohortSyncHotkeysHint = new() { Name = nameof(CohortSyncHotkeysHint) };
    internal CheckBox CohortSyncHotkeysToggle = new() { Name = nameof(CohortSyncHotkeysToggle) };
    internal TextBlock CohortSyncClickThroughLabel = new() { Name = nameof(CohortSyncClickThroughLabel) };
    internal TextBlock CohortSyncClickThroughHint = new() { Name = nameof(CohortSyncClickThroughHint) };
    internal CheckBox CohortSyncClickThroughToggle = new() { Name = nameof(CohortSyncClickThroughToggle) };
    internal TextBlock CohortSyncCharDisplayLabel = new() { Name = nameof(CohortSyncCharDisplayLabel) };
    internal TextBlock CohortSyncCharDisplayHint = new() { Name = nameof(CohortSyncCharDisplayHint) };
    internal CheckBox CohortSyncCharDisplayToggle = new() { Name = nameof(CohortSyncCharDisplayToggle) };
    internal TextBlock CohortSectionPolicy = new() { Name = nameof(CohortSectionPolicy) };
    internal TextBlock CohortPolicySourceLabel = new() { Name = nameof(CohortPolicySourceLabel) };
    internal TextBlock CohortPolicySourceHint = new() { Name = nameof(CohortPolicySourceHint) };
    /// <summary>
    /// InitializeComponent gives it no items. SelectionChanged goes to OnCohortSyncSettingChanged.
    /// </summary>
    internal ComboBox CohortSyncPolicyCombo = new() { Name = nameof(CohortSyncPolicyCombo) };
    internal TextBlock CohortSectionBroadcast = new() { Name = nameof(CohortSectionBroadcast) };
    internal TextBlock CohortBroadcastLabel = new() { Name = nameof(CohortBroadcastLabel) };
    internal TextBlock CohortBroadcastHint = new() { Name = nameof(CohortBroadcastHint) };
    internal CheckBox CohortBroadcastLocalToggle = new() { Name = nameof(CohortBroadcastLocalToggle) };
    internal TextBlock CohortSectionManual = new() { Name = nameof(CohortSectionManual) };
    /// <summary>
    /// Click goes to OnCohortSyncBroadcastNow.
    /// </summary>
    internal Button CohortSyncBroadcastNowBtn = new() { Name = nameof(CohortSyncBroadcastNowBtn) };
    /// <summary>
    /// Click goes to OnCohortSyncResetDefaults. CohortSyncLastActionHint follows it.
    /// </summary>
    internal Button CohortSyncApplyDefaultsBtn = new() { Name = nameof(CohortSyncApplyDefaultsBtn) };
    internal TextBlock CohortSyncLastActionHint = new() { Name = nameof(CohortSyncLastActionHint) };
    internal Border CohortSyncLiteNotice = new() { Name = nameof(CohortSyncLiteNotice) };
    internal TextBlock CohortSyncLiteNoticeText = new() { Name = nameof(CohortSyncLiteNoticeText) };

    // Authority
    internal TabItem TabAuthority = new() { Name = nameof(TabAuthority) };
    internal TextBlock AuthorityTitle = new() { Name = nameof(AuthorityTitle) };
    internal TextBlock AuthorityTitleHint = new() { Name = nameof(AuthorityTitleHint) };
    internal TextBlock AuthoritySectionMode = new() { Name = nameof(AuthoritySectionMode) };
    internal TextBlock AuthorityModeLabel = new() { Name = nameof(AuthorityModeLabel) };
    internal TextBlock AuthorityModeHint = new() { Name = nameof(AuthorityModeHint) };
    /// <summary>
    /// InitializeComponent gives it no items. OnAuthoritySettingChanged is shared with the Click of
    /// AuthWin32Toggle and AuthFastPathToggle.
    /// </summary>
    internal ComboBox AuthModeCombo = new() { Name = nameof(AuthModeCombo) };
    /// <summary>
    /// A Grid added empty. The TTID label, hint and box after it are siblings.
    /// </summary>
    internal Grid AuthFollowTtidRow = new() { Name = nameof(AuthFollowTtidRow) };
    internal TextBlock AuthorityFollowTtidLabel = new() { Name = nameof(AuthorityFollowTtidLabel) };
    internal TextBlock AuthorityFollowTtidHint = new() { Name = nameof(AuthorityFollowTtidHint) };
    /// <summary>
    /// TextChanged runs OnAuthoritySettingTextChanged on every keystroke.
    /// </summary>
    internal TextBox AuthFollowTtidBox = new() { Name = nameof(AuthFollowTtidBox) };
    internal TextBlock AuthoritySectionIdle = new() { Name = nameof(AuthoritySectionIdle) };
    internal TextBlock AuthorityIdleIntro = new() { Name = nameof(AuthorityIdleIntro) };
    internal TextBlock AuthorityIdleUserLabel = new() { Name = nameof(AuthorityIdleUserLabel) };
    internal TextBlock AuthorityIdleUserHint = new() { Name = nameof(AuthorityIdleUserHint) };
    /// <summary>
    /// The six authority sliders share OnAuthoritySettingSliderChanged, which identifies each one
    /// by its sender.
    /// </summary>
    internal Slider AuthIdleUserSlider = new() { Name = nameof(AuthIdleUserSlider) };
    internal TextBlock AuthIdleUserLabel = new() { Name = nameof(AuthIdleUserLabel) };
    internal TextBlock AuthorityIdleMechLabel = new() { Name = nameof(AuthorityIdleMechLabel) };
    internal TextBlock AuthorityIdleMechHint = new() { Name = nameof(AuthorityIdleMechHint) };
    internal Slider AuthIdleMechSlider = new() { Name = nameof(AuthIdleMechSlider) };
    internal TextBlock AuthIdleMechLabel = new() { Name = nameof(AuthIdleMechLabel) };
    internal TextBlock AuthorityIdleProgLabel = new() { Name = nameof(AuthorityIdleProgLabel) };
    internal TextBlock AuthorityIdleProgHint = new() { Name = nameof(AuthorityIdleProgHint) };
    internal Slider AuthIdleProgSlider = new() { Name = nameof(AuthIdleProgSlider) };
    internal TextBlock AuthIdleProgLabel = new() { Name = nameof(AuthIdleProgLabel) };
    internal TextBlock AuthoritySectionWin32 = new() { Name = nameof(AuthoritySectionWin32) };
    internal TextBlock AuthorityWin32Label = new() { Name = nameof(AuthorityWin32Label) };
    internal TextBlock AuthorityWin32Hint = new() { Name = nameof(AuthorityWin32Hint) };
    /// <summary>
    /// Click-wired, so a state change from code does not raise OnAuthoritySettingChanged.
    /// </summary>
    internal CheckBox AuthWin32Toggle = new() { Name = nameof(AuthWin32Toggle) };
    internal TextBlock AuthorityClaimRateLabel = new() { Name = nameof(AuthorityClaimRateLabel) };
    internal TextBlock AuthorityClaimRateHint = new() { Name = nameof(AuthorityClaimRateHint) };
    internal Slider AuthClaimRateSlider = new() { Name = nameof(AuthClaimRateSlider) };
    internal TextBlock AuthClaimRateLabel = new() { Name = nameof(AuthClaimRateLabel) };
    internal TextBlock AuthoritySectionFastPath = new() { Name = nameof(AuthoritySectionFastPath) };
    internal TextBlock AuthorityFastPathIntro = new() { Name = nameof(AuthorityFastPathIntro) };
    internal TextBlock AuthorityFastPathLabel = new() { Name = nameof(AuthorityFastPathLabel) };
    internal TextBlock AuthorityFastPathEnableHint = new() { Name = nameof(AuthorityFastPathEnableHint) };
    /// <summary>
    /// Same Click wiring as AuthWin32Toggle.
    /// </summary>
    internal CheckBox AuthFastPathToggle = new() { Name = nameof(AuthFastPathToggle) };
    internal TextBlock AuthorityFpIntervalLabel = new() { Name = nameof(AuthorityFpIntervalLabel) };
    internal TextBlock AuthorityFpIntervalHint = new() { Name = nameof(AuthorityFpIntervalHint) };
    internal Slider AuthFpIntervalSlider = new() { Name = nameof(AuthFpIntervalSlider) };
    internal TextBlock AuthFpIntervalLabel = new() { Name = nameof(AuthFpIntervalLabel) };
    internal TextBlock AuthorityFpDeadZoneLabel = new() { Name = nameof(AuthorityFpDeadZoneLabel) };
    internal TextBlock AuthorityFpDeadZoneHint = new() { Name = nameof(AuthorityFpDeadZoneHint) };
    internal Slider AuthFpDeadZoneSlider = new() { Name = nameof(AuthFpDeadZoneSlider) };
    internal TextBlock AuthFpDeadZoneLabel = new() { Name = nameof(AuthFpDeadZoneLabel) };
    /// <summary>
    /// A Border added with no child. AuthLiteNoticeText follows it as the tab's last child.
    /// </summary>
    internal Border AuthLiteNotice = new() { Name = nameof(AuthLiteNotice) };
    internal TextBlock AuthLiteNoticeText = new() { Name = nameof(AuthLiteNoticeText) };

    // Screen calibration
    internal TabItem TabScreenCalib = new() { Name = nameof(TabScreenCalib) };
    internal TextBlock CalibTitle = new() { Name = nameof(CalibTitle) };
    internal TextBlock CalibTitleHint = new() { Name = nameof(CalibTitleHint) };
    internal TextBlock CalibStatusCaption = new() { Name = nameof(CalibStatusCaption) };
    internal TextBlock CalibSummaryText = new() { Name = nameof(CalibSummaryText) };
    internal TextBlock CalibSummaryDetailText = new() { Name = nameof(CalibSummaryDetailText) };
    internal Ellipse CalibStatusDot = new() { Name = nameof(CalibStatusDot) };
    internal TextBlock CalibSectionAction = new() { Name = nameof(CalibSectionAction) };
    /// <summary>
    /// Click goes to BtnOpenCalibWindow_Click. The refresh button after it has
    /// BtnRefreshCalibStatus_Click.
    /// </summary>
    internal Button BtnOpenCalibWindow = new() { Name = nameof(BtnOpenCalibWindow) };
    internal Button BtnRefreshCalibStatus = new() { Name = nameof(BtnRefreshCalibStatus) };
    internal TextBlock CalibSectionRecords = new() { Name = nameof(CalibSectionRecords) };
    /// <summary>
    /// A DataGrid with no columns or ItemsSource set in InitializeComponent.
    /// </summary>
    internal DataGrid CalibRecordGrid = new() { Name = nameof(CalibRecordGrid) };
    internal TextBlock CalibSectionGuide = new() { Name = nameof(CalibSectionGuide) };
    internal TextBlock CalibGuideQuick = new() { Name = nameof(CalibGuideQuick) };
    internal TextBlock CalibGuideManual4 = new() { Name = nameof(CalibGuideManual4) };
    internal TextBlock CalibGuideManual9 = new() { Name = nameof(CalibGuideManual9) };
    internal TextBlock CalibGuidePersist = new() { Name = nameof(CalibGuidePersist) };
    /// <summary>
    /// A Border with no child. CalibLiteNoticeText after it ends the last tab.
    /// </summary>
    internal Border CalibLiteNotice = new() { Name = nameof(CalibLiteNotice) };
    internal TextBlock CalibLiteNoticeText = new() { Name = nameof(CalibLiteNoticeText) };

    // Footer
    internal Button CancelButton = new() { Name = nameof(CancelButton) };
    /// <summary>
    /// Click goes to OnSave. The footer row is auto-sized, so it keeps these buttons' height while
    /// MainTabs takes the rest.
    /// </summary>
    internal Button SaveButton = new() { Name = nameof(SaveButton) };

    /// <summary>
    /// Builds each tab in the same order: place controls, add combo items, then subscribe handlers,
    /// so filling the lists raises nothing. It finishes by setting a new root Grid as Content. It
    /// must run once: a second call re-adds the title-bar children that already have a parent,
    /// which WPF rejects with an exception.
    /// </summary>
    public void InitializeComponent()
    {
        // Title bar
        var dragArea = new Border();
        dragArea.MouseLeftButtonDown += OnTitleBarDrag;
        var closeButton = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        closeButton.Click += OnClose;
        Fill(TitleBar, dragArea, TitleLabel, TitleIpcDot, TitleIpcLabel, TitleIpcDetail, closeButton);

        // General
        Fill(AddTab(TabGeneral),
            SectionUiMode, UiModeLabel, UiModeHint, UiModeCombo, UiModeDesc, UiModeSwitchNote,
            SectionBasic, LangLabel, LangCombo, AutostartLabel, AutostartHint, AutostartToggle,
            NotifyLabel, NotifyToggle, SectionTray, AnimToggleLabel, AnimToggle, LeftClickLabel, LeftClickCombo,
            SectionHotkeys, HotkeysHint, HotkeysEnabledLabel, HotkeysEnabledToggle, BossKeyLabel, BossKeyBox,
            MuteKeyLabel, MuteKeyBox, NextSkinKeyBox, SettingsKeyLabel, SettingsKeyBox,
            PassThroughKeyLabel, PassThroughKeyHint, PassThroughKeyBox,
            SectionGuardian, AutoLaunchLabel, AutoLaunchHint, AutoLaunchToggle,
            RestartOnCrashLabel, RestartOnCrashHint, RestartOnCrashToggle,
            MaxRestartTextLabel, MaxRestartSlider, MaxRestartLabel,
            SectionUnityPath, UnityPathBox, BrowseUnityBtn,
            SectionTemplates, TemplatesHint, TplStandardBtn, TplMinimalBtn, TplOfficeBtn, TplPresentBtn, TplDeveloperBtn);
        AddItems(UiModeCombo, UiModeItemProfessional, UiModeItemSimple, UiModeItemConnect);
        AddItems(LangCombo, LangAutoItem);
        AddItems(LeftClickCombo, LeftClickToggleItem, LeftClickShowItem, LeftClickSettingsItem);

        UiModeCombo.SelectionChanged += OnUiModeChanged;
        LangCombo.SelectionChanged += OnLangChanged;
        HookToggle(AutostartToggle, OnSettingChanged);
        HookToggle(NotifyToggle, OnSettingChanged);
        HookToggle(AnimToggle, OnSettingChanged);
        LeftClickCombo.SelectionChanged += OnSettingChanged;
        HookToggle(HotkeysEnabledToggle, OnHotkeysEnabledChanged);
        HookHotkeyBox(BossKeyBox);
        HookHotkeyBox(MuteKeyBox);
        HookHotkeyBox(NextSkinKeyBox);
        HookHotkeyBox(SettingsKeyBox);
        HookHotkeyBox(PassThroughKeyBox);
        HookToggle(AutoLaunchToggle, OnSettingChanged);
        HookToggle(RestartOnCrashToggle, OnSettingChanged);
        MaxRestartSlider.ValueChanged += OnMaxRestartChanged;
        UnityPathBox.LostFocus += OnSettingChanged;
        BrowseUnityBtn.Click += OnBrowseUnity;
        TplStandardBtn.Click += OnApplyTemplate;
        TplMinimalBtn.Click += OnApplyTemplate;
        TplOfficeBtn.Click += OnApplyTemplate;
        TplPresentBtn.Click += OnApplyTemplate;
        TplDeveloperBtn.Click += OnApplyTemplate;

        // Character
        Fill(AddTab(TabCharacter),
            CharHintText, CharSectionAppearance, CharNameLabel, CharNameBox,
            ShowHudLabel, ShowHudToggle, ShowBubbleLabel, ShowBubbleToggle,
            OpacityTextLabel, OpacitySlider, OpacityLabel, FontScaleTextLabel, FontScaleSlider, FontScaleLabel,
            CharSectionAnimation, IdleBehaviorLabel, IdleBehaviorToggle, BlinkingLabel, BlinkingToggle,
            LipSyncLabel, LipSyncToggle, PhysicsLabel, PhysicsHint, PhysicsToggle,
            ReduceMotionLabel, ReduceMotionHint, ReduceMotionToggle, MouseFollowLabel, MouseFollowCombo,
            CharSectionVisual, ClickThroughLabel, ClickThroughHint, GlobalClickThroughToggle, ClickThroughInfoCard,
            ClickThroughPresetLabel, ClickThroughPresetHint,
            ClickThroughPresetDisplayBtn, ClickThroughPresetWorkBtn, ClickThroughPresetInteractBtn,
            ResolutionSectionLabel, ResolutionPresetLabel, ResolutionCurrentHint, ResolutionPresetCombo, ResolutionApplyBtn,
            ResolutionStatusRow, ResolutionStatusText, ResolutionFontScaleLabel,
            CharSectionPerformance, QualityLabel, QualityCombo, FrameRateLabel, FrameRateCombo,
            VsyncLabel, VsyncToggle, PushStatusText, PushTimeLabel, PushUnityBtn);
        AddItems(MouseFollowCombo, MouseFollowOffItem, MouseFollowEyesItem, MouseFollowHeadItem, MouseFollowBodyItem);
        AddItems(QualityCombo, QualityVeryLowItem, QualityLowItem, QualityBalancedItem, QualityHighItem, QualityUltraItem);
        AddItems(FrameRateCombo, FrameRate30Item, FrameRate60Item, FrameRate120Item, FrameRateUncapItem);

        CharNameBox.LostFocus += OnUnitySettingChanged;
        HookToggle(ShowHudToggle, OnUnitySettingChanged);
        HookToggle(ShowBubbleToggle, OnUnitySettingChanged);
        OpacitySlider.ValueChanged += OnOpacityChanged;
        FontScaleSlider.ValueChanged += OnFontScaleChanged;
        HookToggle(IdleBehaviorToggle, OnUnitySettingChanged);
        HookToggle(BlinkingToggle, OnUnitySettingChanged);
        HookToggle(LipSyncToggle, OnUnitySettingChanged);
        HookToggle(PhysicsToggle, OnUnitySettingChanged);
        HookToggle(ReduceMotionToggle, OnUnitySettingChanged);
        MouseFollowCombo.SelectionChanged += OnUnitySettingChanged;
        HookToggle(GlobalClickThroughToggle, OnGlobalClickThroughChanged);
        ClickThroughPresetDisplayBtn.Click += OnClickThroughPreset;
        ClickThroughPresetWorkBtn.Click += OnClickThroughPreset;
        ClickThroughPresetInteractBtn.Click += OnClickThroughPreset;
        ResolutionPresetCombo.SelectionChanged += OnResolutionPresetSelected;
        ResolutionApplyBtn.Click += OnApplyResolution;
        QualityCombo.SelectionChanged += OnUnitySettingChanged;
        FrameRateCombo.SelectionChanged += OnUnitySettingChanged;
        HookToggle(VsyncToggle, OnUnitySettingChanged);
        PushUnityBtn.Click += OnPushUnitySettings;

        // Audio
        Fill(AddTab(TabAudio),
            AudioSectionVolume,
            VolMasterTextLabel, VolMasterSlider, VolMasterLabel, VolVoiceTextLabel, VolVoiceSlider, VolVoiceLabel,
            VolSfxTextLabel, VolSfxSlider, VolSfxLabel, VolBgmTextLabel, VolBgmSlider, VolBgmLabel,
            AudioSectionTts, TtsStatusCard, TtsDot, TtsStatusLabel, TtsEngineDetail, TtsEngineLabel, TtsEngineCombo,
            TtsEndpointLabel, TtsEndpointBox, TtsSpeechRateTextLabel, TtsSpeechRateSlider, TtsSpeechRateLabel,
            TtsPitchTextLabel, TtsPitchSlider, TtsPitchLabel,
            AudioSectionTtsTray, BtnOpenTtsWizard, TtsIpcReadyBanner, TtsIpcDot, TtsIpcReadyTitle, TtsIpcReadyDetail, BtnTtsIpcRefresh,
            TtsQualityPresetLabel, TtsQualityPresetHint, TtsQualityPresetCombo,
            TtsPrimaryEngineLabel, TtsPrimaryEngineHint, TtsPrimaryEngineCombo,
            TtsEngineHealthCard, TtsEngineHealthTitle, TtsHealthDotEdge, TtsHealthEdgeDetail, TtsHealthEdgeLatency,
            TtsHealthDotSapi, TtsHealthSapiDetail, TtsHealthRowBaidu, TtsHealthDotBaidu, TtsHealthBaiduDetail,
            TtsHealthRowXfyun, TtsHealthDotXfyun, TtsHealthXfyunDetail,
            TtsHealthRowElevenLabs, TtsHealthDotElevenLabs, TtsHealthElevenLabsDetail, TtsActiveEngineSummary,
            TtsVoiceLabel, TtsVoiceHint, TtsVoiceCombo, TtsStreamingLabel, TtsStreamingHint, TtsStreamingCheck,
            TtsPhonemeLabel, TtsPhonemeHint, TtsPhonemeCheck, TtsCacheSizeLabel, TtsCacheSizeSlider, TtsCacheSizeValueLabel,
            TtsEmotionProfilesLabel, BtnEditTtsEmotionProfiles, TtsEmotionProfileGrid,
            TtsTestInputBox, BtnTtsTest, BtnTtsStop, TtsDiagStatusBar,
            AudioSectionStt, VoiceStatusCard, VoiceDot, VoiceStatusLabel, VoiceMicDetail,
            VoiceEnableLabel, VoiceEnableHint, VoiceEnableToggle,
            VoiceHardStartRow, VoiceHardStartLabel, VoiceHardStartHint, VoiceHardStartToggle,
            VoiceTriggerRow, VoiceTriggerLabel, VoiceTriggerHint, VoiceTriggerCombo,
            VoiceLangRow, VoiceLangLabel, VoiceLangCombo,
            VoicePttRow, VoicePttLabel, VoicePttHint, VoicePttBox,
            VoiceWakewordRow, VoiceWakewordLabel, VoiceWakewordHint, VoiceWakewordBox,
            AudioSectionEngine, SttEngineRow, SttEngineLabelText, SttEngineHint, SttEngineCombo,
            BaiduConfigPanel, BaiduOfficialKeyBadge, BaiduOfficialKeyDot, BaiduOfficialKeyLabel, BaiduClearUserKeyBtn,
            BaiduAppIdBox, BaiduApiKeyBox, BaiduSecretKeyBox, BaiduDevPidCombo,
            BaiduUsagePanel, BaiduUsageLabel, BaiduUsageResetBtn, BaiduUsageBar, BaiduUsageHint,
            ModelMgrPanel, ModelRefreshBtn, ModelListPanel,
            ModelRowZhCN, ModelStatusZhCN, ModelProgressZhCN, ModelBarZhCN, ModelProgressLabelZhCN, ModelDownloadZhCN, ModelDeleteZhCN,
            ModelRowEnUS, ModelStatusEnUS, ModelProgressEnUS, ModelBarEnUS, ModelProgressLabelEnUS, ModelDownloadEnUS, ModelDeleteEnUS,
            ModelRowJaJP, ModelStatusJaJP, ModelProgressJaJP, ModelBarJaJP, ModelProgressLabelJaJP, ModelDownloadJaJP, ModelDeleteJaJP,
            ModelStorageHint,
            MicTestSectionLabel, MicTestDeviceCombo, MicTestToggleBtn, MicTestEngineDot, MicTestEngineLabel,
            MicVuBar, MicVuRmsLabel, MicTestClearBtn, MicTestResultText, MicTestResultMeta, MicTranscriptPathLabel,
            VoiceActiveSectionLabel, VoiceActiveStatusCard,
            PttActiveBadge, PttActiveDot, PttActiveHotkeyLabel,
            WakewordActiveBadge, WakewordActiveDot, WakewordActiveLabel,
            RecordingActiveBadge, RecordingActiveDot, RecordingActiveLabel,
            VoiceServiceStatusLabel, UnityRequestBadge, UnityRequestDot, UnityRequestLabel,
            AudioPushStatusText, AudioPushUnityBtn);
        AddItems(TtsEngineCombo, TtsEngineOffItem, TtsEngineSystemItem, TtsEngineCustomItem);
        AddItems(VoiceTriggerCombo, VoiceTriggerPttItem, VoiceTriggerWakewordItem, VoiceTriggerBothItem);
        AddItems(VoiceLangCombo, VoiceLangZhItem);
        AddItems(SttEngineCombo, SttEngineAutoItem, SttEngineBaiduItem, SttEngineSherpaItem, SttEngineSapiItem);

        VolMasterSlider.ValueChanged += OnVolumeChanged;
        VolVoiceSlider.ValueChanged += OnVolumeChanged;
        VolSfxSlider.ValueChanged += OnVolumeChanged;
        VolBgmSlider.ValueChanged += OnVolumeChanged;
        TtsEngineCombo.SelectionChanged += OnUnitySettingChanged;
        TtsEndpointBox.LostFocus += OnUnitySettingChanged;
        TtsSpeechRateSlider.ValueChanged += OnTtsParamChanged;
        TtsPitchSlider.ValueChanged += OnTtsParamChanged;
        BtnOpenTtsWizard.Click += BtnOpenTtsWizard_Click;
        BtnTtsIpcRefresh.Click += BtnTtsIpcRefresh_Click;
        TtsQualityPresetCombo.SelectionChanged += OnTtsQualityPresetChanged;
        TtsPrimaryEngineCombo.SelectionChanged += OnTtsPrimaryEngineChanged;
        TtsVoiceCombo.SelectionChanged += OnTtsVoiceChanged;
        HookToggle(TtsStreamingCheck, OnTtsStreamingChanged);
        HookToggle(TtsPhonemeCheck, OnTtsPhonemeChanged);
        TtsCacheSizeSlider.ValueChanged += OnTtsCacheSizeChanged;
        BtnEditTtsEmotionProfiles.Click += BtnEditTtsEmotionProfiles_Click;
        BtnTtsTest.Click += BtnTtsTest_Click;
        BtnTtsStop.Click += BtnTtsStop_Click;
        HookToggle(VoiceEnableToggle, OnVoiceEnableChanged);
        HookToggle(VoiceHardStartToggle, OnVoiceHardStartChanged);
        VoiceTriggerCombo.SelectionChanged += OnVoiceSettingChanged;
        VoiceLangCombo.SelectionChanged += OnVoiceSettingChanged;
        VoicePttBox.LostFocus += OnVoiceSettingChanged;
        VoiceWakewordBox.LostFocus += OnVoiceSettingChanged;
        SttEngineCombo.SelectionChanged += OnSttEngineChanged;
        BaiduClearUserKeyBtn.Click += OnBaiduClearUserKey;
        BaiduAppIdBox.LostFocus += OnVoiceSettingChanged;
        BaiduApiKeyBox.LostFocus += OnVoiceSettingChanged;
        BaiduSecretKeyBox.PasswordChanged += OnBaiduSecretKeyChanged;
        BaiduDevPidCombo.SelectionChanged += OnVoiceSettingChanged;
        BaiduUsageResetBtn.Click += OnBaiduUsageReset;
        ModelRefreshBtn.Click += OnModelRefresh;
        ModelDownloadZhCN.Click += OnModelDownload;
        ModelDeleteZhCN.Click += OnModelDelete;
        ModelDownloadEnUS.Click += OnModelDownload;
        ModelDeleteEnUS.Click += OnModelDelete;
        ModelDownloadJaJP.Click += OnModelDownload;
        ModelDeleteJaJP.Click += OnModelDelete;
        MicTestDeviceCombo.SelectionChanged += OnMicTestDeviceChanged;
        MicTestToggleBtn.Click += OnMicTestToggle;
        MicTestClearBtn.Click += OnMicTestClearResult;
        AudioPushUnityBtn.Click += OnPushUnitySettings;

        // Gateway
        var locMindButton = new Button();
        locMindButton.Click += OnOpenLocMind;
        InstallOutputScroll.Content = InstallOutputBox;
        Fill(AutoCfgResultDetail,
            AutoCfgResultOcWs, AutoCfgResultOcHttp, AutoCfgResultOllama, AutoCfgResultOllamaModel, AutoCfgResultNotFound);
        Fill(ChinaProviderList,
            ProviderRow(RowDeepSeek, OnAddChinaApiPreset), ProviderRow(RowQwen, OnAddChinaApiPreset),
            ProviderRow(RowGlm, OnAddChinaApiPreset), ProviderRow(RowErnie, OnAddChinaApiPreset),
            ProviderRow(RowKimi, OnAddChinaApiPreset), ProviderRow(RowDoubao, OnAddChinaApiPreset),
            ProviderRow(RowMiniMax, OnAddChinaApiPreset), ProviderRow(RowSenseNova, OnAddChinaApiPreset),
            ProviderRow(RowBaichuan, OnAddChinaApiPreset), ProviderRow(RowYiAi, OnAddChinaApiPreset));
        Fill(GlobalProviderList,
            ProviderRow(RowOpenAI, OnAddGlobalApiPreset), ProviderRow(RowClaude, OnAddGlobalApiPreset),
            ProviderRow(RowGemini, OnAddGlobalApiPreset), ProviderRow(RowMistral, OnAddGlobalApiPreset),
            ProviderRow(RowGroq, OnAddGlobalApiPreset), ProviderRow(RowTogether, OnAddGlobalApiPreset),
            ProviderRow(RowPerplexity, OnAddGlobalApiPreset), ProviderRow(RowCohere, OnAddGlobalApiPreset),
            ProviderRow(RowOpenRouter, OnAddGlobalApiPreset), ProviderRow(RowFireworks, OnAddGlobalApiPreset));
        Fill(AddTab(TabGateway),
            GatewayDot, GatewayStatusText, GatewayLatencyText, GatewayRefreshBtn, LocMindDot, LocMindHintText, locMindButton,
            GatewaySectionPath, OpenClawPathDirLabel, OpenClawPathBox, BrowseOpenClawBtn, OpenClawPathHint,
            InstallerTitleLabel, InstallOcButton, CancelInstallButton, InstallOutputScroll, InstallStatusHint,
            GatewaySectionPrimary, BackendTypeLabel, PrimaryBackendCombo, ApiEndpointLabel, PrimaryUrlBox,
            ModelNameLabel, PrimaryModelBox, ApiKeyBox, ApiKeyHintLabel,
            GatewaySectionParams, TempHintLabel, TempSlider, TempLabel, TopPHintLabel, TopPSlider, TopPLabel,
            MaxTokensTextLabel, MaxTokensSlider, MaxTokensLabel, ContextTurnsTextLabel, ContextTurnsSlider, ContextTurnsLabel,
            SystemPromptHint, SystemPromptBox,
            GatewaySectionFallback, FallbackEnableLabel, FallbackEnableHint, FallbackToggle,
            FallbackEndpointLabel, FallbackUrlBox, FallbackModelLabel, FallbackModelBox,
            AutoConfigSectionLabel, AutoConfigSectionHint,
            AutoCfgBtnA_Border, AutoCfgBtnA_Icon, AutoCfgBtnA_Sub, AutoCfgBtnB_Border, AutoCfgBtnB_Icon, AutoCfgBtnB_Sub,
            AutoCfgBtnC_Border, AutoCfgBtnC_Icon, AutoCfgBtnC_Sub, AutoCfgBtnD_Border, AutoCfgBtnD_Icon, AutoCfgBtnD_Sub,
            AutoCfgRunBtn, AutoCfgRunAllBtn, AutoCfgClearBtn,
            AutoCfgResultBorder, AutoCfgResultDot, AutoCfgResultTitle, AutoCfgResultDetail,
            RouterSectionLabel, RouterSectionHint, RouterStatusDot, RouterStatusText, RouterActiveAgentText,
            RouterSlotList, RouterProbeBtn, RouterModeLabel, RouterModeCombo,
            RouterProbeIntervalLabel, RouterProbeIntervalSlider, RouterProbeIntervalText,
            RouterFailoverLabel, RouterFailoverHint, RouterAutoFailoverToggle,
            RouterAutoPromoteLabel, RouterAutoPromoteHint, RouterAutoPromoteToggle,
            RouterOllamaLabel, RouterOllamaUrlLabel, RouterOllamaUrlBox, RouterOllamaModelLabel, RouterOllamaModelBox,
            RouterCustomLabel, RouterCustomHint,
            ChinaProviderHeader, ChinaRegionTitle, ChinaRegionSubtitle, ChinaRegionCount, ChinaExpandIcon, ChinaProviderList,
            GlobalProviderHeader, GlobalRegionTitle, GlobalRegionSubtitle, GlobalRegionCount, GlobalExpandIcon, GlobalProviderList,
            RouterCustomSlotList, RouterPresetLabel, RouterPresetCombo, RouterApplyPresetBtn,
            OfficialRelaySectionLabel, OfficialRelayHintText, OfficialRelayToggle, OfficialRelayDot, OfficialRelayStatusText,
            GatewayPushStatusText, GatewayPushBtn);
        AddItems(PrimaryBackendCombo, BackendOpenClawItem, BackendOllamaItem, BackendOpenAiItem, BackendCustomItem);

        GatewayRefreshBtn.Click += OnRefreshGatewayStatus;
        OpenClawPathBox.LostFocus += OnGatewaySettingChanged;
        BrowseOpenClawBtn.Click += OnBrowseOpenClawPath;
        InstallOcButton.Click += OnInstallOpenClaw;
        CancelInstallButton.Click += OnCancelInstall;
        PrimaryBackendCombo.SelectionChanged += OnPrimaryBackendChanged;
        PrimaryUrlBox.LostFocus += OnGatewaySettingChanged;
        PrimaryModelBox.LostFocus += OnGatewaySettingChanged;
        ApiKeyBox.LostFocus += OnGatewaySettingChanged;
        TempSlider.ValueChanged += OnGatewaySliderChanged;
        TopPSlider.ValueChanged += OnGatewaySliderChanged;
        MaxTokensSlider.ValueChanged += OnGatewaySliderChanged;
        ContextTurnsSlider.ValueChanged += OnGatewaySliderChanged;
        SystemPromptBox.LostFocus += OnGatewaySettingChanged;
        SystemPromptBox.TextChanged += OnSystemPromptTextChanged;
        HookToggle(FallbackToggle, OnGatewaySettingChanged);
        FallbackUrlBox.LostFocus += OnGatewaySettingChanged;
        FallbackModelBox.LostFocus += OnGatewaySettingChanged;
        AutoCfgBtnA_Border.MouseLeftButtonUp += OnAutoConfigBtnA_Click;
        AutoCfgBtnB_Border.MouseLeftButtonUp += OnAutoConfigBtnB_Click;
        AutoCfgBtnC_Border.MouseLeftButtonUp += OnAutoConfigBtnC_Click;
        AutoCfgBtnD_Border.MouseLeftButtonUp += OnAutoConfigBtnD_Click;
        AutoCfgRunBtn.Click += OnAutoConfigRun;
        AutoCfgRunAllBtn.Click += OnAutoConfigRunAll;
        AutoCfgClearBtn.Click += OnAutoConfigClear;
        RouterProbeBtn.Click += OnRouterProbeAll;
        RouterModeCombo.SelectionChanged += OnRouterSettingChanged;
        RouterProbeIntervalSlider.ValueChanged += OnRouterProbeIntervalChanged;
        HookToggle(RouterAutoFailoverToggle, OnRouterSettingChanged);
        HookToggle(RouterAutoPromoteToggle, OnRouterSettingChanged);
        RouterOllamaUrlBox.LostFocus += OnRouterSettingChanged;
        RouterOllamaModelBox.LostFocus += OnRouterSettingChanged;
        ChinaProviderHeader.MouseLeftButtonUp += OnToggleChinaProviders;
        GlobalProviderHeader.MouseLeftButtonUp += OnToggleGlobalProviders;
        RouterApplyPresetBtn.Click += OnRouterApplyPreset;
        HookToggle(OfficialRelayToggle, OnOfficialRelayToggleChanged);
        GatewayPushBtn.Click += OnPushGatewayConfig;

        // Assistant
        Fill(AddTab(TabAssistant),
            AssistantSectionLabel, AssistantSectionHint, AssistantEnabledLabel, AssistantStatusHint, AssistantEnabledToggle,
            AssistantSectionWebLabel, AssistantSummaryLabel, AssistantSummaryHint, AssistantSummaryToggle,
            AssistantArchiveLabel, AssistantArchiveHint, AssistantArchiveToggle,
            AssistantFormLabel, AssistantFormHint, AssistantProfileCaption, AssistantProfileLabel, AssistantFormToggle,
            AssistantSectionCronLabel, AssistantCronCountLabel, AssistantCronListContainer, AssistantCronList,
            AssistantCronEmptyText, AssistantAddCronBtn,
            AssistantSectionChatLabel, AssistantChatReplyLabel, AssistantChatReplyHint,
            ChatPlatformWeChat, ChatPlatformQQ, ChatPlatformTelegram, ChatPlatformDiscord, AssistantChatToggle,
            AssistantSectionFoxLabel, McpFoxDot, McpFoxStatusLabel, McpFoxDetailLabel, McpFoxTestBtn,
            AssistantSectionKbLabel, KbArchiveCaption, KbArchiveCount, KbFormCaption, KbFormCount, KbPrivacyNote, KbClearBtn);

        HookToggle(AssistantEnabledToggle, AssistantEnabledToggle_Changed);
        HookToggle(AssistantSummaryToggle, AssistantFeatureToggle_Changed);
        HookToggle(AssistantArchiveToggle, AssistantFeatureToggle_Changed);
        HookToggle(AssistantFormToggle, AssistantFeatureToggle_Changed);
        AssistantAddCronBtn.Click += AssistantAddCronBtn_Click;
        HookToggle(ChatPlatformWeChat, ChatPlatform_Changed);
        HookToggle(ChatPlatformQQ, ChatPlatform_Changed);
        HookToggle(ChatPlatformTelegram, ChatPlatform_Changed);
        HookToggle(ChatPlatformDiscord, ChatPlatform_Changed);
        HookToggle(AssistantChatToggle, AssistantFeatureToggle_Changed);
        McpFoxTestBtn.Click += McpFoxTestBtn_Click;
        KbClearBtn.Click += KbClearBtn_Click;

        // Advanced
        Fill(AddTab(TabAdvanced),
            AdvancedSectionIpc, AdvancedIpcHint, NamedPipeLabel, NamedPipeHint, UseNamedPipeToggle,
            IpcPortLabel, IpcPortHint, IpcPortBox, IpcEndpointLabel, IpcEndpointHint, IpcCurrentEndpointText,
            UnityArgsLabel, UnityArgsHint, UnityArgsBox,
            AdvancedSectionDebug, LogLevelTextLabel, LogLevelHint, LogLevelCombo, LogPathLabel, OpenLogFileBtn,
            AdvancedSectionAgent, AdvancedSectionAgentHint,
            AgentOmniLabel, AgentOmniHint, AgentOmniToggle, AgentWebLabel, AgentWebHint, AgentWebToggle,
            AgentVectorLabel, AgentVectorHint, AgentVectorToggle, AgentTutorialLabel, AgentTutorialHint, AgentTutorialToggle,
            AdvancedSectionDev, DevModeStatusLabel, DevModeStatusHint, DevModeBadge, DevModeBadgeText,
            DevModeUnlockRow, DevCodeInputLabel, DevCodeInputHint, DevCodeInputBox, DevModeToggleBtn, DevModeMsg,
            AdvancedSectionData, ExportConfigLabel, ExportConfigHint, ExportConfigBtn,
            ImportConfigLabel, ImportConfigHint, ImportConfigBtn, ResetConfigLabel, ResetConfigHint, ResetConfigBtn,
            VersionLabel, BuildInfoLabel);
        AddItems(LogLevelCombo, LogLevelDebugItem, LogLevelInfoItem, LogLevelWarningItem, LogLevelErrorItem);

        IpcPortBox.LostFocus += OnSettingChanged;
        UnityArgsBox.LostFocus += OnSettingChanged;
        LogLevelCombo.SelectionChanged += OnSettingChanged;
        OpenLogFileBtn.Click += OnOpenLogFile;
        AgentOmniToggle.Click += OnSettingChanged;
        AgentWebToggle.Click += OnSettingChanged;
        AgentVectorToggle.Click += OnSettingChanged;
        AgentTutorialToggle.Click += OnSettingChanged;
        DevCodeInputBox.PasswordChanged += OnDevCodeChanged;
        DevModeToggleBtn.Click += OnDevModeToggle;
        ExportConfigBtn.Click += OnExportConfig;
        ImportConfigBtn.Click += OnImportConfig;
        ResetConfigBtn.Click += OnResetConfig;

        // RPA Pro
        Fill(AddTab(TabRpaPro),
            CbRpa_Profile, BtnRpa_SaveProfile, BtnRpa_ImportProfile, BtnRpa_ExportProfile,
            RpaL1EnabledToggle, RpaCdpPortBox, RpaL2EnabledToggle, RpaL3ThresholdBox, RpaL3EnabledToggle,
            RpaFoxStatusHint, RpaFoxEnabledToggle, RpaFoxBaseUrlBox, BtnRpa_TestFoxConn, RpaFoxAsBackendToggle, RpaFoxQualityBox,
            RpaChatEnabledToggle, RpaChatContextBox, RpaDynamicEnabledToggle, CbRpa_RiskPreference,
            RpaL1RateLabel, RpaL2RateLabel, RpaFoxRateLabel, RpaP50Label, RpaFormLearnLabel, BtnRpa_OpenDiag);

        CbRpa_Profile.SelectionChanged += CbRpa_Profile_Changed;
        BtnRpa_SaveProfile.Click += BtnRpa_SaveProfile_Click;
        BtnRpa_ImportProfile.Click += BtnRpa_ImportProfile_Click;
        BtnRpa_ExportProfile.Click += BtnRpa_ExportProfile_Click;
        RpaCdpPortBox.LostFocus += RpaSettingChanged;
        HookToggle(RpaL2EnabledToggle, RpaSettingChanged);
        RpaL3ThresholdBox.LostFocus += RpaSettingChanged;
        HookToggle(RpaL3EnabledToggle, RpaSettingChanged);
        HookToggle(RpaFoxEnabledToggle, RpaSettingChanged);
        RpaFoxBaseUrlBox.LostFocus += RpaSettingChanged;
        BtnRpa_TestFoxConn.Click += BtnRpa_TestFoxConn_Click;
        HookToggle(RpaFoxAsBackendToggle, RpaSettingChanged);
        RpaFoxQualityBox.LostFocus += RpaSettingChanged;
        HookToggle(RpaChatEnabledToggle, RpaSettingChanged);
        RpaChatContextBox.LostFocus += RpaSettingChanged;
        HookToggle(RpaDynamicEnabledToggle, RpaSettingChanged);
        CbRpa_RiskPreference.SelectionChanged += RpaSettingChanged_SelectionChanged;
        BtnRpa_OpenDiag.Click += BtnRpa_OpenDiag_Click;

        // ClawX
        Fill(AddTab(TabClawX),
            ClawXSectionMain, ClawXSectionHint, ClawXEnabledLabel, ClawXEnabledHint, ClawXEnabledToggle,
            ClawXSectionProcess, ClawXExeLabel, ClawXExeHint, ClawXExePathBox, ClawXExeBrowseBtn,
            ClawXAutoLaunchLabel, ClawXAutoLaunchHint, ClawXAutoLaunchToggle,
            ClawXCloseWithLabel, ClawXCloseWithHint, ClawXCloseWithToggle,
            ClawXSectionBridge, ClawXBridgePortLabel, ClawXBridgePortHint, ClawXBridgePortBox,
            ClawXBridgeStatusCard, ClawXBridgeStatusText, ClawXReconnectBtn,
            ClawXSectionChat, ClawXDeepLinkLabel, ClawXDeepLinkHint, ClawXDeepLinkCombo,
            ClawXToastLabel, ClawXToastHint, ClawXToastToggle, ClawXChatUiLabel, ClawXChatUiHint, ClawXChatUiToggle,
            ClawXLiteNotice, ClawXLiteNoticeText);

        ClawXEnabledToggle.Click += OnClawXMasterToggle;
        ClawXExePathBox.TextChanged += OnSettingChanged;
        ClawXExeBrowseBtn.Click += OnClawXExeBrowse;
        ClawXAutoLaunchToggle.Click += OnSettingChanged;
        ClawXCloseWithToggle.Click += OnSettingChanged;
        ClawXBridgePortBox.TextChanged += OnClawXBridgePortChanged;
        ClawXReconnectBtn.Click += OnClawXReconnect;
        ClawXDeepLinkCombo.SelectionChanged += OnSettingChanged;
        ClawXToastToggle.Click += OnSettingChanged;
        ClawXChatUiToggle.Click += OnSettingChanged;

        // License
        Fill(AddTab(LicenseTab, LicensePanel),
            LicSectionStatus, LicStatusDot, LicStatusLabel, BtnActivate, LicEditionLabel, LicCharIdLabel,
            LicSectionDevices, LicDevicesBoundLabel, DeviceSlotsLabel, DeviceSlotBar, LicDevicesCurrentLabel,
            DeviceList, NoDeviceHint,
            LicSectionChain, ChainStatusLabel, ChainDetailLabel, BtnVerifyChain,
            LicCdKeyLocalSection, LicSectionAccount, BtnRefreshLicense, BtnPortal);
        Fill(LicCdKeyLocalSection,
            LicSectionCdKey, LicCdKeyDot, LicCdKeyStatusLabel, BtnReportCdKey, LicCdKeyDescLabel, BtnRegisterCdKey);

        BtnActivate.Click += OnActivateBtnClick;
        BtnVerifyChain.Click += OnVerifyChain;
        BtnReportCdKey.Click += OnReportCdKeyStatus;
        BtnRegisterCdKey.Click += OnRegisterCdKey;
        BtnRefreshLicense.Click += OnRefreshLicense;
        BtnPortal.Click += OnOpenAccountPortal;

        // LFV
        Fill(AddTab(TabLfv, LfvPanel),
            LfvSectionStatus, LfvStatusDot, LfvStatusLabel, LfvConfidenceLabel, LfvGraceLabel, BtnLfvRefresh,
            LfvSectionSwitch, LfvEnableLabel, LfvEnableHint, LfvEnabledToggle,
            LfvSectionFp, LfvFpPassLabel, LfvFpPassHint, LfvFpPassInput, LfvFpDriftLabel, LfvFpDriftHint, LfvFpDriftInput,
            LfvSectionGrace, LfvGraceWarnLabel, LfvGraceWarnHint, LfvGraceWarnInput,
            LfvSectionDiag, LfvDiagLogLabel, LfvDiagLogHint, LfvDiagLogToggle,
            LfvSectionFpInfo, LfvFpInfoPanel, BtnLfvRefreshFp,
            LfvSectionCdKey, LfvCdKeyHint, LfvCdKeyBindingLabel, DotLfvCdKeyBinding, TxtLfvCdKeyBinding, TxtLfvCdKeyRateLimit,
            LfvCdKeyInput, LfvCdKeyPlaceholder, BtnLfvCdKeyVerify, TxtLfvCdKeyResult);

        BtnLfvRefresh.Click += OnLfvRefreshClick;
        HookToggle(LfvEnabledToggle, OnLfvSettingChanged);
        LfvFpPassInput.TextChanged += OnLfvSettingChanged;
        LfvFpDriftInput.TextChanged += OnLfvSettingChanged;
        LfvGraceWarnInput.TextChanged += OnLfvSettingChanged;
        HookToggle(LfvDiagLogToggle, OnLfvSettingChanged);
        BtnLfvRefreshFp.Click += OnLfvRefreshFpClick;
        LfvCdKeyInput.TextChanged += OnLfvCdKeyInputChanged;
        BtnLfvCdKeyVerify.Click += OnLfvCdKeyVerifyClick;

        // Spry
        Fill(AddTab(TabSpryClawX),
            SpryEnabledLabel, SpryEnabledHint, SpryEnabledToggle, SpryAutoConnectLabel, SpryAutoConnectToggle,
            SpryOcWsUrlLabel, SpryOcWsUrlBox, SpryTokenBox, SprySaveTokenBtn, SpryTokenStatusText, SpryReconnectBtn,
            SpryEnableAiToggle, SpryEnableSkillToggle, SpryChannelPollBox, SpryRpcTimeoutBox, SpryLogLevelCombo,
            SpryTraceRpcToggle, SpryRouteLogToggle,
            SpryRemoteOcSectionHeader, SpryRemoteOcSectionHint, SpryOcInstanceSummaryText, SpryAddRemoteOcBtn,
            SpryRemoteTestPanel, SpryTestWsUrlBox, SpryRunTestBtn, SpryTestResultText, SpryTestStepsPanel, SpryLiteNotice);

        SpryEnabledToggle.Click += OnSpryMasterToggle;
        SpryAutoConnectToggle.Click += OnSettingChanged;
        SpryOcWsUrlBox.TextChanged += OnSettingChanged;
        SpryTokenBox.PasswordChanged += OnSpryTokenChanged;
        SprySaveTokenBtn.Click += OnSprySaveToken;
        SpryReconnectBtn.Click += OnSpryReconnect;
        SpryEnableAiToggle.Click += OnSettingChanged;
        SpryEnableSkillToggle.Click += OnSettingChanged;
        SpryChannelPollBox.TextChanged += OnSettingChanged;
        SpryRpcTimeoutBox.TextChanged += OnSettingChanged;
        SpryLogLevelCombo.SelectionChanged += OnSettingChanged;
        SpryTraceRpcToggle.Click += OnSettingChanged;
        SpryRouteLogToggle.Click += SpryRouteLogToggle_Click;
        SpryAddRemoteOcBtn.Click += OnSpryAddRemoteOc;
        SpryRunTestBtn.Click += OnSpryRunConnectionTest;

        // Network Pro
        Fill(AddTab(TabTTNetPro),
            ProSectionLabel, ProSectionHint, ProEnableLabel, ProEnableHint, ProEnabledToggle,
            ProSectionDiscovery, ProSsdpLabel, ProSsdpHint, ProSsdpToggle,
            ProSsdpHighFreqTitle, ProSsdpHighFreqHint, ProSsdpHighFreqSlider, ProSsdpHighFreqLabel,
            ProPeerCacheLabel, ProPeerCacheHint, ProPeerCacheToggle,
            ProCacheValidityLabel, ProCacheValidityHint, ProCacheValidityCombo,
            ProAdaptiveScanLabel, ProAdaptiveScanHint, ProAdaptiveScanToggle,
            ProScanDelayTitle, ProScanDelayHint, ProScanDelaySlider, ProScanDelayLabel,
            ProSectionConn, ProUpnpLabel, ProUpnpHint, ProUpnpToggle,
            ProLanTimeoutTitle, ProLanTimeoutHint, ProLanTimeoutSlider, ProLanTimeoutLabel,
            ProRacePresetTitle, ProRacePresetHint, ProRacePresetCombo,
            ProSectionPath, ProPathHealthLabel, ProPathHealthHint, ProPathHealthToggle,
            ProRttWarnTitle, ProRttWarnHint, ProRttWarnSlider, ProRttWarnLabel,
            ProRttSwitchTitle, ProRttSwitchHint, ProRttSwitchSlider, ProRttSwitchLabel,
            ProHysteresisTitle, ProHysteresisHint, ProHysteresisSlider, ProHysteresisLabel,
            ProSectionCache, ProCacheCountTitle, ProCacheCountHint, ProExportCacheBtn, ProClearCacheBtn,
            ProLiteNotice, ProLiteNoticeText);

        ProEnabledToggle.Click += OnProMasterToggle;
        ProSsdpToggle.Click += OnProSettingChanged;
        ProSsdpHighFreqSlider.ValueChanged += OnProSettingChanged;
        ProPeerCacheToggle.Click += OnProSettingChanged;
        ProCacheValidityCombo.SelectionChanged += OnProSettingChanged;
        ProAdaptiveScanToggle.Click += OnProSettingChanged;
        ProScanDelaySlider.ValueChanged += OnProSettingChanged;
        ProUpnpToggle.Click += OnProSettingChanged;
        ProLanTimeoutSlider.ValueChanged += OnProSettingChanged;
        ProRacePresetCombo.SelectionChanged += OnProRacePresetChanged;
        ProPathHealthToggle.Click += OnProSettingChanged;
        ProRttWarnSlider.ValueChanged += OnProSettingChanged;
        ProRttSwitchSlider.ValueChanged += OnProSettingChanged;
        ProHysteresisSlider.ValueChanged += OnProSettingChanged;
        ProExportCacheBtn.Click += OnProExportCache;
        ProClearCacheBtn.Click += OnProClearCache;

        // Cohort sync
        Fill(AddTab(TabCohortSync),
            CohortSyncTitle, CohortSyncStatusBanner, CohortSyncDot, CohortSyncStatusText,
            CohortSectionMode, CohortOneClickLabel, CohortOneClickHint, CohortOneClickToggle,
            CohortSectionMain, CohortEnableLabel, CohortEnableHint, CohortSyncEnabledToggle,
            CohortAdvancedLabel, CohortAdvancedPanel,
            CohortSyncResolutionLabel, CohortSyncResolutionHint, CohortSyncResolutionToggle,
            CohortSyncHotkeysLabel, CohortSyncHotkeysHint, CohortSyncHotkeysToggle,
            CohortSyncClickThroughLabel, CohortSyncClickThroughHint, CohortSyncClickThroughToggle,
            CohortSyncCharDisplayLabel, CohortSyncCharDisplayHint, CohortSyncCharDisplayToggle,
            CohortSectionPolicy, CohortPolicySourceLabel, CohortPolicySourceHint, CohortSyncPolicyCombo,
            CohortSectionBroadcast, CohortBroadcastLabel, CohortBroadcastHint, CohortBroadcastLocalToggle,
            CohortSectionManual, CohortSyncBroadcastNowBtn, CohortSyncApplyDefaultsBtn, CohortSyncLastActionHint,
            CohortSyncLiteNotice, CohortSyncLiteNoticeText);

        CohortOneClickToggle.Click += OnCohortSyncSettingChanged;
        CohortSyncEnabledToggle.Click += OnCohortSyncSettingChanged;
        CohortSyncResolutionToggle.Click += OnCohortSyncSettingChanged;
        CohortSyncHotkeysToggle.Click += OnCohortSyncSettingChanged;
        CohortSyncClickThroughToggle.Click += OnCohortSyncSettingChanged;
        CohortSyncCharDisplayToggle.Click += OnCohortSyncSettingChanged;
        CohortSyncPolicyCombo.SelectionChanged += OnCohortSyncSettingChanged;
        CohortBroadcastLocalToggle.Click += OnCohortSyncSettingChanged;
        CohortSyncBroadcastNowBtn.Click += OnCohortSyncBroadcastNow;
        CohortSyncApplyDefaultsBtn.Click += OnCohortSyncResetDefaults;

        // Authority
        Fill(AddTab(TabAuthority),
            AuthorityTitle, AuthorityTitleHint, AuthoritySectionMode, AuthorityModeLabel, AuthorityModeHint, AuthModeCombo,
            AuthFollowTtidRow, AuthorityFollowTtidLabel, AuthorityFollowTtidHint, AuthFollowTtidBox,
            AuthoritySectionIdle, AuthorityIdleIntro,
            AuthorityIdleUserLabel, AuthorityIdleUserHint, AuthIdleUserSlider, AuthIdleUserLabel,
            AuthorityIdleMechLabel, AuthorityIdleMechHint, AuthIdleMechSlider, AuthIdleMechLabel,
            AuthorityIdleProgLabel, AuthorityIdleProgHint, AuthIdleProgSlider, AuthIdleProgLabel,
            AuthoritySectionWin32, AuthorityWin32Label, AuthorityWin32Hint, AuthWin32Toggle,
            AuthorityClaimRateLabel, AuthorityClaimRateHint, AuthClaimRateSlider, AuthClaimRateLabel,
            AuthoritySectionFastPath, AuthorityFastPathIntro, AuthorityFastPathLabel, AuthorityFastPathEnableHint, AuthFastPathToggle,
            AuthorityFpIntervalLabel, AuthorityFpIntervalHint, AuthFpIntervalSlider, AuthFpIntervalLabel,
            AuthorityFpDeadZoneLabel, AuthorityFpDeadZoneHint, AuthFpDeadZoneSlider, AuthFpDeadZoneLabel,
            AuthLiteNotice, AuthLiteNoticeText);

        AuthModeCombo.SelectionChanged += OnAuthoritySettingChanged;
        AuthFollowTtidBox.TextChanged += OnAuthoritySettingTextChanged;
        AuthIdleUserSlider.ValueChanged += OnAuthoritySettingSliderChanged;
        AuthIdleMechSlider.ValueChanged += OnAuthoritySettingSliderChanged;
        AuthIdleProgSlider.ValueChanged += OnAuthoritySettingSliderChanged;
        AuthWin32Toggle.Click += OnAuthoritySettingChanged;
        AuthClaimRateSlider.ValueChanged += OnAuthoritySettingSliderChanged;
        AuthFastPathToggle.Click += OnAuthoritySettingChanged;
        AuthFpIntervalSlider.ValueChanged += OnAuthoritySettingSliderChanged;
        AuthFpDeadZoneSlider.ValueChanged += OnAuthoritySettingSliderChanged;

        // Screen calibration
        Fill(AddTab(TabScreenCalib),
            CalibTitle, CalibTitleHint, CalibStatusCaption, CalibSummaryText, CalibSummaryDetailText, CalibStatusDot,
            CalibSectionAction, BtnOpenCalibWindow, BtnRefreshCalibStatus,
            CalibSectionRecords, CalibRecordGrid,
            CalibSectionGuide, CalibGuideQuick, CalibGuideManual4, CalibGuideManual9, CalibGuidePersist,
            CalibLiteNotice, CalibLiteNoticeText);

        BtnOpenCalibWindow.Click += BtnOpenCalibWindow_Click;
        BtnRefreshCalibStatus.Click += BtnRefreshCalibStatus_Click;

        // Footer
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        Fill(footer, CancelButton, SaveButton);
        CancelButton.Click += OnCancel;
        SaveButton.Click += OnSave;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(MainTabs, 1);
        Grid.SetRow(footer, 2);
        Fill(root, TitleBar, MainTabs, footer);
        Content = root;
    }

    /// <summary>
    /// Uses the given StackPanel, or a new one when none is passed. It wraps the panel in a
    /// ScrollViewer as the tab's content, appends the tab to MainTabs and returns the panel for
    /// Fill. A ScrollViewer by default shows a vertical bar and disables horizontal scrolling, so a
    /// long tab scrolls vertically within the window's width.
    /// </summary>
    private StackPanel AddTab(TabItem tab, StackPanel? panel = null)
    {
        // The ??= keeps the panel a caller passes, as the License and LFV tabs do with their named
        // fields. Otherwise a new anonymous panel is made, reachable only through the tab's
        // content.
        panel ??= new StackPanel();
        // Setting Content here is the only place a tab gets its content, so each tab shows exactly
        // one scrolling stack.
        tab.Content = new ScrollViewer { Content = panel };
        // Items order is tab order, so General, added first, is the leftmost tab in the strip.
        MainTabs.Items.Add(tab);
        // Returning the panel lets the caller write Fill(AddTab(tab), ...), keeping creation and
        // population of a tab in one statement.
        return panel;
    }

    /// <summary>
    /// Turns a named provider Grid into a two-button row. A link button is wired to
    /// OnOpenProviderLink, shared by all twenty rows, and an add button to the region handler
    /// passed in. The buttons get no Name, Tag or Content here, so the row Grid, named from nameof,
    /// is the one per-provider value attached.
    /// </summary>
    private Grid ProviderRow(Grid row, RoutedEventHandler onAddPreset)
    {
        // A local, not a field, so after this call the link button is reachable only as the row's
        // first child or as a handler's sender.
        var linkButton = new Button();
        linkButton.Click += OnOpenProviderLink;
        // Both buttons go into the Grid with no row or column set, so they share cell 0,0. The add
        // button is right-aligned, while the link button keeps Button's default stretch across the
        // cell.
        var addButton = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        addButton.Click += onAddPreset;
        // Fill appends, so calling ProviderRow twice on the same Grid would add a second pair of
        // buttons.
        Fill(row, linkButton, addButton);
        // Returns the same Grid, so the call can sit inline in the region list's Fill arguments.
        return row;
    }

    /// <summary>
    /// Gives a hotkey TextBox three subscriptions: LostFocus commits through OnSettingChanged,
    /// KeyDown goes to OnHotkeyBoxKeyDown and GotFocus to OnHotkeyBoxGotFocus. Only the five
    /// General hotkey boxes use it; VoicePttBox is wired by hand with LostFocus alone.
    /// </summary>
    private void HookHotkeyBox(TextBox box)
    {
        // Each event here has a single subscriber, so the order of these three lines does not
        // change which handler runs for which event.
        box.LostFocus += OnSettingChanged;
        box.KeyDown += OnHotkeyBoxKeyDown;
        box.GotFocus += OnHotkeyBoxGotFocus;
    }

    /// <summary>
    /// Subscribes one handler to both Checked and Unchecked of any ToggleButton, CheckBox included,
    /// so the handler runs for either change and must read IsChecked to tell which. Indeterminate
    /// is not subscribed, so moving a three-state toggle to null raises nothing through this
    /// helper.
    /// </summary>
    private static void HookToggle(ToggleButton toggle, RoutedEventHandler handler)
    {
        // Checked is raised whenever IsChecked becomes true, from a user click or from code. The
        // Click subscriptions on later tabs fire only for user actions.
        toggle.Checked += handler;
        // Setting IsChecked from true to false raises Unchecked once. Setting it to false again
        // raises nothing, because the value did not change.
        toggle.Unchecked += handler;
    }

    /// <summary>
    /// Appends children to any Panel in argument order: stacking order in a StackPanel, drawing
    /// order in a Grid whose children share a cell. An element can have only one parent, so listing
    /// the same field twice, or in two Fill calls, makes WPF throw.
    /// </summary>
    private static void Fill(Panel panel, params UIElement[] children)
    {
        // Adds one child at a time, keeping the argument order exactly. An empty argument list
        // leaves the panel unchanged.
        foreach (var child in children)
            panel.Children.Add(child);
    }

    /// <summary>
    /// Appends ComboBoxItems in argument order, so the first one listed has index 0. Adding items
    /// selects nothing, so SelectedIndex stays -1, and an item may belong to only one combo box.
    /// </summary>
    private static void AddItems(ComboBox combo, params ComboBoxItem[] items)
    {
        // Adds straight to Items, so the combo must have no ItemsSource. WPF throws when Items is
        // changed while ItemsSource is in use.
        foreach (var item in items)
            combo.Items.Add(item);
    }
}
