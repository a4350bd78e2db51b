/*
 * Helpers and small view models for SettingsWindow, turning settings controls and runtime data
 * into config values, strings and brushes for binding. Install log lines are moved onto the UI
 * thread and trimmed. Pro and authority settings are copied from the window's controls into a
 * TTNetConfig. SaveAuthoritySettings also writes its values straight into the TTAuthorityManager,
 * TTAuthorityFastPath and TTInputMonitor singletons, so it should run only once the controls hold
 * the values to apply. Router custom slot rows raise PropertyChanged through private setters, and
 * their commands call back into the window through RelayCommand.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Gateway;
using BRINOTRO.TrayTool.Auth;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Pro.Authority;

namespace BRINOTRO.TrayTool.UI;

public partial class SettingsWindow : Window
{
    private static readonly string DevCodeHash = "c65851afb4b23677f09a338ab6dcef1ca2a63099fa09b128996f77aaab1f16e4";
    private static readonly string AutoCfgColorPressed = "#0D2A18";
    private static readonly string AutoCfgBorderPressed = "#2ECC71";
    private static readonly string AutoCfgColorIdle = "#111820";
    private static readonly string AutoCfgBorderIdle = "#2A3A4A";

    // ── OC 安装日志 ────────────────────────────────────────────
    private void OnOcInstallOutput(InstallOutputArgs args)
    {
        // The output event can arrive off the UI thread, so the text box is touched only inside
        // the dispatcher call. The returned task is discarded, so the caller never waits for the
        // line to appear.
        _ = Dispatcher.InvokeAsync(() =>
        {
            var lines = InstallOutputBox.Text.Split('\n');
            // The log is trimmed before the append, so it holds at most 201 lines afterwards. For
            // example, 250 lines are cut to the last 200, and the new line makes 201.
            if (lines.Length > 200) InstallOutputBox.Text = string.Join('\n', lines[^200..]);
            // An empty box gets no leading newline, so the first line does not start with a blank
            // line.
            InstallOutputBox.Text += (InstallOutputBox.Text.Length > 0 ? "\n" : "") + args.Line;
            InstallOutputScroll.ScrollToEnd();
        });
    }

    /// <summary>
    /// ColorConverter parses a "#RRGGBB" style string into a Color, and each call returns a new
    /// brush.
    /// </summary>
    internal static SolidColorBrush BrushFromHex(string h)
        => new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h));

    internal static SolidColorBrush HexToBrush(string h)
        => new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h));

    /// <summary>
    /// Null or empty text collapses the TextBlock, so no bare label is shown. Otherwise the label
    /// is put before the text and the block is made visible.
    /// </summary>
    internal static void SetLabeledText(TextBlock tb, string text, string label)
    {
        if (!string.IsNullOrEmpty(text))
        {
            tb.Text = label + text;
            tb.Visibility = Visibility.Visible;
            return;
        }
        tb.Visibility = Visibility.Collapsed;
    }

    // ── Pro / TTAuthorityMgr 辅助 ─────────────────────────────
    private void SaveProSettings(TTNetConfig cfg)
    {
        // Creates the Pro section when it is missing, so the assignments below have an object to
        // write to.
        cfg.Pro ??= new TTNetProConfig();
        // Comparing the nullable IsChecked with true turns unchecked, indeterminate and a missing
        // control into false.
        cfg.Pro.Enabled = ProEnabledToggle?.IsChecked == true;
        cfg.Pro.Discovery.SsdpEnabled       = ProSsdpToggle?.IsChecked == true;
        cfg.Pro.Discovery.PeerCacheEnabled  = ProPeerCacheToggle?.IsChecked == true;
        cfg.Pro.Discovery.AdaptiveScanEnabled = ProAdaptiveScanToggle?.IsChecked == true;

        // The fallback numbers are used only when the slider is null. The int cast truncates the
        // slider's double, so 59.7 is stored as 59.
        cfg.Pro.Discovery.SsdpHighFreqDurationSec  = (int)(ProSsdpHighFreqSlider?.Value ?? 60);
        cfg.Pro.Discovery.AdaptiveScanTriggerDelaySec = (int)(ProScanDelaySlider?.Value ?? 30);

        // The validity days come from the selected item's string Tag. If there is no selection or
        // the Tag is not an integer, the earlier PeerCacheValidityDays stays as it was.
        if (ProCacheValidityCombo?.SelectedItem is ComboBoxItem cbi && cbi.Tag is string tagStr
            && int.TryParse(tagStr, out int days))
            cfg.Pro.Discovery.PeerCacheValidityDays = days;

        cfg.Pro.Connection.UpnpMappingEnabled   = ProUpnpToggle?.IsChecked == true;
        cfg.Pro.Connection.LanConnectTimeoutMs  = (int)(ProLanTimeoutSlider?.Value ?? 2000);

        cfg.Pro.PathHealth.Enabled              = ProPathHealthToggle?.IsChecked == true;
        cfg.Pro.PathHealth.RttWarnThresholdMs   = (int)(ProRttWarnSlider?.Value ?? 500);
        cfg.Pro.PathHealth.RttSwitchThresholdMs = (int)(ProRttSwitchSlider?.Value ?? 2000);
        cfg.Pro.PathHealth.SwitchHysteresisPercent = (int)(ProHysteresisSlider?.Value ?? 20);
    }

    private void SaveAuthoritySettings(TTNetConfig cfg)
    {
        // Both levels are created on demand, so a config saved before these sections existed can
        // still take authority settings.
        cfg.Pro ??= new TTNetProConfig();
        cfg.Pro.Authority ??= new TTNetAuthorityConfig();
        var a = cfg.Pro.Authority;

        // The combo item's Tag holds the enum's integer value. When the Tag does not parse, the
        // current Mode is kept.
        if (AuthModeCombo?.SelectedItem is ComboBoxItem cbi && cbi.Tag is string tagStr
            && int.TryParse(tagStr, out int tagInt))
            a.Mode = (AuthorityMode)tagInt;

        // A missing text box stores an empty string instead of null.
        a.AlwaysFollowTtid              = AuthFollowTtidBox?.Text.Trim() ?? string.Empty;
        a.Win32DragDetection            = AuthWin32Toggle?.IsChecked == true;
        a.FastPathEnabled               = AuthFastPathToggle?.IsChecked == true;

        a.IdleTimeoutUserInteractionMs  = (int)(AuthIdleUserSlider?.Value ?? 2000);
        a.IdleTimeoutGameMechanicsMs    = (int)(AuthIdleMechSlider?.Value ?? 1500);
        a.IdleTimeoutProgrammaticApiMs  = (int)(AuthIdleProgSlider?.Value ?? 1000);
        a.ClaimRateLimitMs              = (int)(AuthClaimRateSlider?.Value ?? 100);
        a.FastPathMinIntervalMs         = (int)(AuthFpIntervalSlider?.Value ?? 16);
        // The slider works in thousandths, so a value of 5 becomes a dead zone of 0.005.
        a.FastPathDeadZone              = (float)((AuthFpDeadZoneSlider?.Value ?? 5) / 1000.0);

        // hot-reload 至单例
        var mgr = TTAuthorityManager.Instance;
        // IdleTimeouts is indexed by the EventGroup value cast to int, one slot for each group
        // written here.
        mgr.IdleTimeouts[(int)EventGroup.UserInteraction]   = a.IdleTimeoutUserInteractionMs;
        mgr.IdleTimeouts[(int)EventGroup.GameMechanics]     = a.IdleTimeoutGameMechanicsMs;
        mgr.IdleTimeouts[(int)EventGroup.ProgrammaticApi]   = a.IdleTimeoutProgrammaticApiMs;
        mgr.ClaimRateLimitMs = a.ClaimRateLimitMs;

        // The fast path singleton gets the same values just stored in the config, so the running
        // instance matches what is saved.
        var fp = TTAuthorityFastPath.Instance;
        fp.Enabled        = a.FastPathEnabled;
        fp.MinIntervalMs  = a.FastPathMinIntervalMs;
        fp.DeadZone       = a.FastPathDeadZone;

        // Win32 拖拽检测开关
        TTInputMonitor.Instance.SetWin32PollEnabled(a.Win32DragDetection);
    }

    // ── 探活步骤 VM ─────────────────────────────────────────
    private sealed class OcTestStepVm
    {
        public string StepName { get; }
        public string Detail { get; }
        public string LatencyText { get; }
        public string Icon { get; }
        public System.Windows.Media.Brush IconColor { get; }
        /// <summary>
        /// Copies one connection test step into display form. Latency shows only when positive, so
        /// zero yields an empty string. Success picks a check glyph on a green brush, failure a
        /// cross on a red one.
        /// </summary>
        public OcTestStepVm(SpryClaw.Transport.OcConnectionTestStep step)
        {
            StepName = step.StepName;
            Detail = step.Detail;
            LatencyText = step.LatencyMs > 0 ? $"{step.LatencyMs}ms" : "";
            Icon = step.Success ? "✓" : "✕";
            IconColor = new System.Windows.Media.SolidColorBrush(
                step.Success ? System.Windows.Media.Color.FromRgb(92, 230, 146) : System.Windows.Media.Color.FromRgb(232, 92, 92));
        }
    }

    // ── TTS 情感 VM ──────────────────────────────────────────
    private sealed class TtsEmotionProfileVm
    {
        /// <summary>
        /// Preformatted display strings set once by the creator. They default to empty so the
        /// bindings never see null.
        /// </summary>
        public string EmotionId { get; init; } = "";
        public string Style { get; init; } = "";
        public string RateDisplay { get; init; } = "";
        public string VolumeDisplay { get; init; } = "";
        public string SilentDisplay { get; init; } = "";
    }

    /// <summary>
    /// Wraps a DeviceInfo for the license device list. A missing name falls back to a localized
    /// "unknown" text, and a missing OS shows as empty.
    /// </summary>
    private sealed record DeviceListItem(DeviceInfo Device)
    {
        public string RegId => Device.RegId;
        public string DeviceName => Device.DeviceName ?? L10n.T("settings.license.devices.unknown");
        public string OsInfo => Device.OsInfo ?? string.Empty;
        /// <summary>
        /// A default LastSeenAt counts as never seen. In that case the bound date is shown as a
        /// date only. Otherwise the last-seen time is shown with hours and minutes.
        /// </summary>
        public string LastSeenDisplay => Device.LastSeenAt == default
            ? $"{L10n.T("settings.license.devices.bound_at")}{Device.BoundAt:yyyy-MM-dd}"
            : $"{L10n.T("settings.license.devices.last_seen")}{Device.LastSeenAt:yyyy-MM-dd HH:mm}";
    }

    // ── Router WPF 辅助 ──────────────────────────────────────
    private sealed class RouterSlotViewModel
    {
        public string Label { get; }
        public string StatusSummary { get; }
        public string PriorityText { get; }
        public System.Windows.Media.Brush StatusColor { get; }

        /// <summary>
        /// Every display value is computed once from the snapshot, so the view model does not
        /// change when the backend does. The cooldown countdown shown is the one at construction
        /// time.
        /// </summary>
        public RouterSlotViewModel(BackendSlotSnapshot s)
        {
            // Labels over 20 characters are cut to 17 plus an ellipsis. For example, a
            // 25-character label becomes 18 characters.
            Label = s.Label.Length > 20 ? s.Label[..17] + "…" : s.Label;
            PriorityText = $"P{s.Priority}";
            bool isCooldown = s.IsInRateLimitCooldown;
            // Rate-limit cooldown takes priority over the status colour and shows amber even for a
            // Ready backend.
            StatusColor = isCooldown
                ? new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F5A623"))
                : s.Status switch
                {
                    BackendStatus.Ready       => new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4CAF50")),
                    BackendStatus.Error       => new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F44336")),
                    BackendStatus.Probing     => new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F5A623")),
                    BackendStatus.Unavailable => new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#607080")),
                    _ => new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#607080")),
                };

            if (isCooldown)
            {
                // The remaining time is truncated to whole seconds and held at zero, so an expiry
                // already past shows 0s rather than a negative number.
                int secs = (int)(s.CooldownExpiresAt - DateTimeOffset.UtcNow).TotalSeconds;
                StatusSummary = $"限速冷却 {Math.Max(0, secs)}s · {s.Model}";
            }
            else
            {
                StatusSummary = s.Status switch
                {
                    BackendStatus.Ready       => string.IsNullOrEmpty(s.Model) ? "就绪" : $"就绪 · {s.Model}",
                    BackendStatus.Error       => string.IsNullOrEmpty(s.LastError) ? "错误" : $"错误: {s.LastError[..Math.Min(30, s.LastError.Length)]}",
                    BackendStatus.Probing     => "探活中…",
                    BackendStatus.Unavailable => "不可用",
                    _ => "待探活"
                };
            }
        }
    }

    /// <summary>
    /// Row for a user-defined router slot. The name, priority and URL/model summary are fixed. The
    /// enable state and test result change later through SetTestProbing, ApplyProbeSnapshot and
    /// ApplyToggle, and those changes raise PropertyChanged for the bound controls.
    /// </summary>
    private sealed class RouterCustomSlotViewModel : INotifyPropertyChanged
    {
        // 颜色常量（静态缓存避免重复 alloc）
        private static readonly SolidColorBrush _clrReady    = new(System.Windows.Media.Color.FromRgb(76, 175, 80));
        /// <summary>
        /// These static brushes are shared by every row instance.
        /// </summary>
        private static readonly SolidColorBrush _clrError    = new(System.Windows.Media.Color.FromRgb(252, 96, 96));
        private static readonly SolidColorBrush _clrCooldown = new(System.Windows.Media.Color.FromRgb(255, 183, 64));
        private static readonly SolidColorBrush _clrProbing  = new(System.Windows.Media.Color.FromRgb(64, 160, 224));
        private static readonly SolidColorBrush _clrDisabled = new(System.Windows.Media.Color.FromRgb(80, 96, 112));
        private static readonly SolidColorBrush _clrDefault  = new(System.Windows.Media.Color.FromRgb(80, 96, 112));

        private SolidColorBrush _enabledColor;
        private string          _toggleLabel;
        private SolidColorBrush _toggleForeground;
        private SolidColorBrush _testForeground;
        private string          _testStatusText = string.Empty;
        private bool            _slotEnabled;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every private setter calls this after storing its value, so a binding reads the new
        /// value when notified.
        /// </summary>
        private void Notify(string prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        public string SlotId          { get; }
        public string DisplayName     { get; }
        public string PriorityLabel   { get; }
        public string UrlModelSummary { get; }

        public SolidColorBrush EnabledColor
        {
            get => _enabledColor;
            private set { _enabledColor = value; Notify(nameof(EnabledColor)); }
        }
        public string ToggleLabel
        {
            get => _toggleLabel;
            private set { _toggleLabel = value; Notify(nameof(ToggleLabel)); }
        }
        public SolidColorBrush ToggleForeground
        {
            get => _toggleForeground;
            private set { _toggleForeground = value; Notify(nameof(ToggleForeground)); }
        }
        public SolidColorBrush TestForeground
        {
            get => _testForeground;
            private set { _testForeground = value; Notify(nameof(TestForeground)); }
        }
        public string TestStatusText
        {
            get => _testStatusText;
            private set { _testStatusText = value; Notify(nameof(TestStatusText)); }
        }

        public ICommand EditCommand   { get; }
        public ICommand DeleteCommand { get; }
        public ICommand TestCommand   { get; }
        public ICommand ToggleCommand { get; }

        public RouterCustomSlotViewModel(
            CustomSlotConfig cfg,
            Action onEdit,
            Action onDelete,
            Action<RouterCustomSlotViewModel> onTest,
            Action<RouterCustomSlotViewModel> onToggle)
        {
            SlotId          = cfg.Id;
            // An empty display name falls back to the slot Id, so the row never has a blank title.
            DisplayName     = cfg.DisplayName.Length > 0 ? cfg.DisplayName : cfg.Id;
            PriorityLabel   = $"优先级 {cfg.Priority}";
            UrlModelSummary = cfg.BaseUrl + "  ·  " + cfg.Model;
            _slotEnabled    = cfg.Enabled;

            // The constructor writes the backing fields directly. No one can be subscribed yet, so
            // no notifications are raised.
            _enabledColor    = cfg.Enabled ? _clrReady : _clrDisabled;
            _toggleLabel     = cfg.Enabled ? "停用" : "启用";
            // When enabled, the button offers the disable action in orange. When disabled, it
            // offers the enable action in green, matching ApplyToggle.
            _toggleForeground = cfg.Enabled
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 128, 64))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
            _testForeground  = _clrDefault;

            // Edit and delete callbacks take no argument. Test and toggle receive this row, so the
            // window can update it with SetTestProbing, ApplyProbeSnapshot or ApplyToggle.
            EditCommand   = new RelayCommand(onEdit);
            DeleteCommand = new RelayCommand(onDelete);
            TestCommand   = new RelayCommand(() => onTest(this));
            ToggleCommand = new RelayCommand(() => onToggle(this));
        }

        public void SetTestProbing()
        {
            TestForeground = _clrProbing;
            TestStatusText = "探活中…";
        }

        public void ApplyProbeSnapshot(BackendSlotSnapshot snap)
        {
            // The colour is first chosen by status. A cooldown then replaces it, so a cooling-down
            // Error row is amber while its text still shows the error.
            TestForeground = snap.Status switch
            {
                BackendStatus.Ready       => _clrReady,
                BackendStatus.Error       => _clrError,
                BackendStatus.Probing     => _clrProbing,
                BackendStatus.Unavailable => _clrDisabled,
                _ => _clrDefault
            };
            bool cooldown = snap.IsInRateLimitCooldown;
            if (cooldown) TestForeground = _clrCooldown;

            // Errors longer than 40 characters are cut to 40 plus an ellipsis. Ready shows the
            // cooldown text when rate-limited.
            TestStatusText = snap.Status switch
            {
                BackendStatus.Ready       => cooldown ? "冷却中" : "✓ Ready",
                BackendStatus.Error       => $"✗ {(snap.LastError.Length > 40 ? snap.LastError[..40] + "…" : snap.LastError)}",
                BackendStatus.Unavailable => "已停用",
                BackendStatus.Probing     => "探活中…",
                _ => "未知"
            };
        }

        /// <summary>
        /// Updates all three bound values together, so the dot colour, label and button colour stay
        /// in step with the new enable state.
        /// </summary>
        public void ApplyToggle(bool nowEnabled)
        {
            _slotEnabled      = nowEnabled;
            EnabledColor      = nowEnabled ? _clrReady : _clrDisabled;
            ToggleLabel       = nowEnabled ? "停用" : "启用";
            ToggleForeground  = nowEnabled
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 128, 64))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80));
        }
    }

    /// <summary>
    /// Wraps a parameterless Action. The command parameter is ignored.
    /// </summary>
    private sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        public RelayCommand(Action execute) => _execute = execute;
        /// <summary>
        /// CanExecute is always true, so empty event accessors are enough. No subscriber ever needs
        /// a change notice.
        /// </summary>
        public bool CanExecute(object? p) => true;
        public void Execute(object? p) => _execute();
        public event EventHandler? CanExecuteChanged { add { } remove { } }
    }

    // ── 校准 VM ──────────────────────────────────────────────
    private sealed class CalibRecordRow
    {
        /// <summary>
        /// Calibration record fields are already formatted as display strings by the creator, and
        /// they default to empty for binding.
        /// </summary>
        public string RemoteAlias  { get; init; } = "";
        public string EdgeDesc     { get; init; } = "";
        public string QualityDesc  { get; init; } = "";
        public string MethodDesc   { get; init; } = "";
        public string DateDesc     { get; init; } = "";
        public string ActiveDesc   { get; init; } = "";
    }
}
