using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.IPC;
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

    /// <summary>
    /// None of the control fields below has an initializer, so each one is null until something
    /// assigns it. Reading any of them before that throws NullReferenceException. Being internal,
    /// they can be reached from anywhere in this assembly, not only from this window.
    /// </summary>
    /// <summary>
    /// The TabItem order inside MainTabs sets each tab's SelectedIndex. Code that selects a tab by
    /// index depends on that order.
    /// </summary>

    // ═══════════════════ Tab General ═══════════════════

    /// <summary>
    /// Three fixed items. Code that maps SelectedIndex to a mode depends on their order, and
    /// SelectedIndex is -1 when nothing is selected.
    /// </summary>
    /// <summary>
    /// Each hotkey lives in its own TextBox, so these fields do not stop the same combination from
    /// being entered in two boxes. The text still has to be parsed into a key.
    /// </summary>
    /// <summary>
    /// Slider.Value is a double and moves continuously unless snapping to ticks is on, so a restart
    /// count read from it needs rounding.
    /// </summary>

    // ═══════════════════ Tab Character ═══════════════════

    /// <summary>
    /// Slider coerces Value into the Minimum to Maximum range, so code that assigns a loaded
    /// setting out of range gets the clamped value back.
    /// </summary>
    /// <summary>
    /// IsChecked is bool?, so reads need == true or GetValueOrDefault. Null is the indeterminate
    /// state, which code can set even when clicks only ever produce true or false.
    /// </summary>
    /// <summary>
    /// Five quality items from very low to ultra. Index-based reads depend on that order, and
    /// SelectedIndex is -1 with no selection.
    /// </summary>
    /// <summary>
    /// The uncapped item carries no number, so it cannot be parsed from its text like the 30, 60
    /// and 120 items.
    /// </summary>

    // ═══════════════════ Tab Audio ═══════════════════

    /// <summary>
    /// The volume sliders clamp the same way, so a stored volume outside the range comes back
    /// clamped after a load and save.
    /// </summary>
    /// <summary>
    /// DataGrid edits stay pending until the cell or row edit is committed. Code that reads the
    /// bound items while an edit is still open does not see the new value.
    /// </summary>
    /// <summary>
    /// Setting IsChecked from code raises Checked or Unchecked just as a click does. That is why
    /// _suppressVoiceHardStartCallback is needed while the handler assigns the value itself.
    /// </summary>
    /// <summary>
    /// Three trigger items: push-to-talk, wake word and both. Code that reads SelectedIndex depends
    /// on that order.
    /// </summary>
    /// <summary>
    /// Four engine items with auto first. An index-based mapping breaks if the items are reordered.
    /// </summary>
    /// <summary>
    /// PasswordBox.Password is not a dependency property, so it cannot be data-bound. The value has
    /// to be read and written in code.
    /// </summary>
    /// <summary>
    /// Each language row is a fixed set of seven controls: row, status, progress grid, bar, label,
    /// download and delete. Another language needs the same set declared.
    /// </summary>
    /// <summary>
    /// ProgressBar also coerces Value into its range. A progress report above Maximum shows as full
    /// rather than throwing.
    /// </summary>

    // ═══════════════════ Tab Gateway ═══════════════════

    /// <summary>
    /// The output TextBlock sits inside InstallOutputScroll. A ScrollViewer does not follow new
    /// content on its own, so showing the latest appended line needs an explicit scroll to the end.
    /// </summary>
    /// <summary>
    /// Four backend items. An index-based mapping depends on their order, and SelectedItem is null
    /// when nothing is selected.
    /// </summary>
    /// <summary>
    /// Token counts are whole numbers but Value is a double. Convert with rounding rather than
    /// truncation so that a reading like 511.9 becomes 512.
    /// </summary>
    /// <summary>
    /// The context turn count comes from a double Value and needs the same rounding as the other
    /// count sliders.
    /// </summary>
    /// <summary>
    /// _systemPromptIsDefault is a separate field from this box's Text. Changing the text does not
    /// update the flag by itself.
    /// </summary>
    /// <summary>
    /// A Border has no Click event, so these bordered option tiles take clicks through mouse events
    /// rather than a Command or Click handler.
    /// </summary>

    // ═══════════════════ Tab Assistant ═══════════════════

    /// <summary>
    /// The platform boxes are separate CheckBoxes, so any combination, including none, can be
    /// checked at once.
    /// </summary>

    // ═══════════════════ Tab Advanced ═══════════════════

    /// <summary>
    /// Raw text. A TCP port has to parse as an integer from 0 to 65535, so empty, non-numeric or
    /// overflowing input has to be handled wherever it is parsed.
    /// </summary>
    /// <summary>
    /// Four log levels from debug to error. An index-based mapping depends on that order.
    /// </summary>
    /// <summary>
    /// Also a PasswordBox, so the entered code is only available through the Password property in
    /// code, not through a binding.
    /// </summary>

    // ═══════════════════ Tab RPA Pro ═══════════════════

    /// <summary>
    /// Same port rule as IpcPortBox: the text only becomes a port once it parses into 0 to 65535.
    /// </summary>
    /// <summary>
    /// Holds raw text. Any number read from it comes through a parse step, and that step has to
    /// handle empty or non-numeric input.
    /// </summary>

    // ═══════════════════ Tab ClawX ═══════════════════

    /// <summary>
    /// The bridge port is also free text and needs the same parse and range check.
    /// </summary>

    // ═══════════════════ Tab License ═══════════════════


    // ═══════════════════ Tab LFV ═══════════════════

    /// <summary>
    /// The fingerprint pass, drift and grace fields are TextBoxes too, so their numbers exist only
    /// after parsing and failed parses must be handled there.
    /// </summary>
    /// <summary>
    /// A WPF TextBox has no built-in placeholder, so LfvCdKeyPlaceholder is a separate TextBlock.
    /// Its visibility has to follow whether Text is empty.
    /// </summary>

    // ═══════════════════ Tab Spry ClawX ═══════════════════

    /// <summary>
    /// The token box is a PasswordBox too, so loading and saving the token go through Password in
    /// code.
    /// </summary>
    /// <summary>
    /// Poll interval and RPC timeout are entered as text and only become numbers after parsing.
    /// Zero or negative results need handling wherever they are used.
    /// </summary>

    // ═══════════════════ Tab TTNet Pro ═══════════════════

    /// <summary>
    /// The warning and switch RTT sliders are independent controls. Any ordering between their
    /// values has to be enforced in code, not by the sliders.
    /// </summary>

    // ═══════════════════ Tab Cohort Sync ═══════════════════


    // ═══════════════════ Tab Authority ═══════════════════

    /// <summary>
    /// A separate row from AuthModeCombo. Its visibility has to be kept in step with the selected
    /// mode in code.
    /// </summary>

    // ═══════════════════ Tab Screen Calibration ═══════════════════

    /// <summary>
    /// As with the emotion profile grid, an open cell edit is not in the bound item until it is
    /// committed.
    /// </summary>

    // ═══════════════════ Footer ═══════════════════

}
