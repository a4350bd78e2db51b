/*
 * Provides the WPF dialog for creating or editing a remote OC instance: it fills form controls
 * from an OcInstanceConfig, validates them, and turns them back into a config through BuildConfig.
 * Save writes the form into the caller's config object in place. Connection tests and profile save
 * requests work on a JSON-cloned copy instead. The connection test runs on a background task and
 * moves through four StepVm rows (TCP, TLS, WebSocket, RPC) in order, stopping at the first
 * failure. It posts every UI change back through the Dispatcher. The selected ModeDescriptors tag
 * decides the TLS flags, the connection mode and whether the SSH fields are read or validated.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Transport;

namespace BRINOTRO.TrayTool.UI;

public partial class OcRemoteInstanceDialog : Window
{
    /// <summary>
    /// The config passed in for editing, or null when creating a new instance; BuildConfig mutates
    /// this object directly unless a copy is requested.
    /// </summary>
    private readonly OcInstanceConfig? _editTarget;
    /// <summary>
    /// Set while a connection test runs so a second click on the test button returns at once;
    /// FinishTest clears it.
    /// </summary>
    private bool _testInProgress;
    /// <summary>
    /// True when the loaded config already has an encrypted token, which lets an empty token box
    /// mean "keep the existing token".
    /// </summary>
    private bool _hasStoredToken;
    /// <summary>
    /// Same idea as _hasStoredToken for the SSH password; OnSshAuthTypeChanged reads it to show the
    /// stored-password hint.
    /// </summary>
    private bool _hasStoredSshPassword;
    private readonly ValidationReport? _validationReport;

    /// <summary>
    /// Stays null unless OnSave passes validation, so callers should read it only after a true
    /// dialog result.
    /// </summary>
    public OcInstanceConfig? Result { get; private set; }

    /// <summary>
    /// Each combo box Tag maps to one row here: TLS on or off, strict or permissive certificate
    /// checking, and the connection mode. Two tags share ActiveTunneled and differ only by whether
    /// SSH settings are kept; for example, "ActiveTunneled_Proxy" yields ActiveTunneled with
    /// SshConfig cleared. Lookups by tag go through FirstOrDefault, so an unknown tag yields the
    /// default tuple (null Desc, UseTls false).
    /// </summary>
    private static readonly (string Tag, string Desc, bool UseTls, OcTlsMode TlsMode, OcConnectionMode Mode)[] ModeDescriptors =
    [
        ("ActiveRemote",         "局域网直连：OC 与 TrayTool 在同一内网，端口直达，延迟最低。",
         false, OcTlsMode.Strict, OcConnectionMode.ActiveRemote),
        ("ActiveRemote_TLS",     "TLS 加密：CA 签发证书，适合公网访问，需正确配置证书。",
         true,  OcTlsMode.Strict, OcConnectionMode.ActiveRemote),
        ("ActiveRemote_SelfSigned", "自签名 TLS：跳过根 CA 验证，仍验证域名，适合内网自签证书。",
         true,  OcTlsMode.Permissive, OcConnectionMode.ActiveRemote),
        ("ActiveTunneled",       "SSH 隧道：通过 SSH -L 本地转发，TrayTool 连接本地端口。",
         false, OcTlsMode.Strict, OcConnectionMode.ActiveTunneled),
        ("ActiveTunneled_Proxy", "frp / ngrok 穿透：通过 HTTP 代理或穿透地址访问远端 OC。",
         false, OcTlsMode.Strict, OcConnectionMode.ActiveTunneled),
    ];

    /// <summary>
    /// The optional validation report only adds field highlights and a banner; it never blocks
    /// saving.
    /// </summary>
    public OcRemoteInstanceDialog(OcInstanceConfig? config, Window owner,
        ValidationReport? validationReport = null)
    {
        // Fields are assigned before InitializeComponent so that handlers raised while the XAML
        // loads can see them.
        _editTarget       = config;
        _validationReport = validationReport;
        Owner             = owner;
        InitializeComponent();

        // Apply validation highlights after window is loaded (controls must be initialised first)
        if (validationReport is { OverallLevel: not ComplianceLevel.OK })
            Loaded += (_, _) => ApplyValidationHighlights(validationReport);

        // Edit mode copies every stored value into the form; the token and SSH password boxes stay
        // empty and only a "stored" hint is shown.
        if (config != null)
        {
            Title            = "编辑远程 OC 实例";
            LabelBox.Text    = config.Label;
            WsUrlBox.Text    = config.WsUrl;
            ProxyUrlBox.Text = config.ProxyUrl ?? "";
            // A stored timeout of zero or less is shown as 15.
            TimeoutBox.Text  = config.ConnectTimeoutSec > 0 ? config.ConnectTimeoutSec.ToString() : "15";
            DescBox.Text     = config.Description ?? "";
            _hasStoredToken  = !string.IsNullOrEmpty(config.TokenEncrypted);
            if (_hasStoredToken) TokenStoredHint.Visibility = Visibility.Visible;

            // SSH config
            if (config.SshConfig is { } ssh)
            {
                SshHostBox.Text        = ssh.SshHost;
                SshPortBox.Text        = ssh.SshPort.ToString();
                SshUserBox.Text        = ssh.SshUser;
                SshLocalPortBox.Text   = ssh.LocalBindPort.ToString();
                SshRemoteHostBox.Text  = ssh.RemoteOcHost;
                SshRemotePortBox.Text  = ssh.RemoteOcPort.ToString();
                SshSkipHostCheckBox.IsChecked = ssh.SkipHostKeyCheck;
                if (!string.IsNullOrEmpty(ssh.SshKeyPath))
                    SshKeyPathBox.Text = ssh.SshKeyPath;
                _hasStoredSshPassword = !string.IsNullOrEmpty(ssh.SshPassEncrypted);
                // The auth type combo is matched by comparing each item's Tag with the enum name,
                // e.g. SshAuthType.Password matches Tag "Password". If nothing matches, the
                // current selection is kept.
                for (int i = 0; i < SshAuthTypeCombo.Items.Count; i++)
                    if ((SshAuthTypeCombo.Items[i] as ComboBoxItem)?.Tag as string == ssh.AuthType.ToString())
                    { SshAuthTypeCombo.SelectedIndex = i; break; }
            }

            // Chosen last, after the SSH fields are filled, so that the mode-change handler's
            // panel toggling acts on a fully populated form.
            SelectModeComboFromConfig(config);
        }
        else
        {
            // New instances get a time-stamped default label and a sample LAN URL that the user is
            // expected to overwrite.
            ConnectionModeCombo.SelectedIndex = 0; // ActiveRemote
            LabelBox.Text   = $"远程OC-{DateTime.Now:MMddHHmm}";
            WsUrlBox.Text   = "ws://192.168.1.100:18789/";
            TimeoutBox.Text = "15";
        }
    }

    // ── Validation highlighting ───────────────────────────────────────────

    private void ApplyValidationHighlights(ValidationReport report)
    {
        // Show validation banner at top if not OK
        if (ValidationBanner is { } banner)
        {
            // The banner colour and icon follow the overall level. The fallback green branch is
            // reachable only if this is called with an OK report, which the constructor's Loaded
            // hook does not do.
            var (bg, fg, icon) = report.OverallLevel switch
            {
                ComplianceLevel.Error   => ("#1A0808", "#EF9A9A", "⛔"),
                ComplianceLevel.Warning => ("#1A1508", "#FFC107", "⚠"),
                _                       => ("#081A0A", "#4CAF50", "✓"),
            };
            banner.Background = MakeBrush(bg);
            banner.Visibility = Visibility.Visible;
            if (ValidationBannerIcon is { } icon2) { icon2.Text = icon; icon2.Foreground = MakeBrush(fg); }
            if (ValidationBannerText is { } icon3)
            {
                icon3.Text       = report.BuildSummaryText();
                icon3.Foreground = MakeBrush(fg);
            }
        }

        // Highlight individual fields
        foreach (var field in report.Fields)
        {
            // Only failing fields are marked. An Error gets a red border and a "required" prefix;
            // any other non-OK level gets amber. The suggestion, when present, is appended after a
            // blank line.
            if (field.IsOk) continue;
            var borderColor = field.Level == ComplianceLevel.Error ? "#EF5350" : "#FFC107";
            var tooltip     = (field.Level == ComplianceLevel.Error ? "⛔ 必填：" : "⚠ 建议：") +
                              field.Message +
                              (string.IsNullOrEmpty(field.Suggestion) ? "" : "\n\n" + field.Suggestion);

            // Field names with no entry in FindFieldControl are skipped silently, so a new report
            // field needs a mapping there to be highlighted.
            FrameworkElement? ctrl = FindFieldControl(field.Field);
            if (ctrl != null) HighlightControl(ctrl, borderColor, tooltip);
        }
    }

    /// <summary>Map field name to WPF control.</summary>
    private FrameworkElement? FindFieldControl(string field) => field switch
    {
        "WsUrl"              => WsUrlBox,
        "Label"              => LabelBox,
        "Token"              => TokenBox,
        "ConnectTimeoutSec"  => TimeoutBox,
        "SshHost"            => SshHostBox,
        "SshUser"            => SshUserBox,
        "SshPort"            => SshPortBox,
        "SshKeyPath"         => SshKeyPathBox,
        "SshPassword"        => SshPasswordBox,
        "SshLocalBindPort"   => SshLocalPortBox,
        "ConnectionMode"     => ConnectionModeCombo,
        _                    => null,
    };

    /// <summary>
    /// Only TextBox, PasswordBox and ComboBox are styled. Any other element type passes through the
    /// switch unchanged.
    /// </summary>
    private static void HighlightControl(FrameworkElement ctrl, string hexColor, string tooltip)
    {
        var brush = MakeBrush(hexColor);
        switch (ctrl)
        {
            case TextBox tb:
                tb.BorderBrush     = brush;
                tb.BorderThickness = new System.Windows.Thickness(1.5);
                tb.ToolTip         = tooltip;
                break;
            case PasswordBox pb:
                pb.BorderBrush     = brush;
                pb.BorderThickness = new System.Windows.Thickness(1.5);
                pb.ToolTip         = tooltip;
                break;
            case ComboBox cb:
                cb.BorderBrush     = brush;
                cb.BorderThickness = new System.Windows.Thickness(1.5);
                cb.ToolTip         = tooltip;
                break;
        }
    }

    /// <summary>
    /// A string the converter rejects produces a gray brush instead of an exception, so a bad
    /// colour literal cannot break the banner.
    /// </summary>
    private static SolidColorBrush MakeBrush(string hex)
    {
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
        catch { return new SolidColorBrush(Colors.Gray); }
    }

    // ── Event handlers ───────────────────────────────────────────────────

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // Cancel only closes the dialog; no save, no restart
        Close();
    }

    /// <summary>Update ModeHint text and SSH config panel visibility when the
    /// connection mode changes.</summary>
    private void OnConnectionModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null-pattern checks below let this handler skip quietly whenever the hint or SSH
        // panel elements are not set yet.
        var selected = (ConnectionModeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        var mode = ModeDescriptors.FirstOrDefault(m => m.Tag == selected);
        if (ModeHintText is { } hint)
            hint.Text = mode.Desc ?? "";
        if (SshConfigPanel is { } panel)
        {
            // The SSH panel shows only for the plain "ActiveTunneled" tag; the proxy variant
            // shares the mode enum but needs no SSH fields.
            bool isSsh = selected == "ActiveTunneled";
            panel.Visibility = isSsh ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Show/hide SSH private-key or password panels based on auth type.</summary>
    private void OnSshAuthTypeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns early unless both panels exist. An unknown or empty tag collapses both the key
        // panel and the password panel.
        if (SshKeyPanel is not { } keyPanel || SshPasswordPanel is not { } passPanel)
            return;
        var tag = (SshAuthTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        keyPanel.Visibility      = tag == "PrivateKey" ? Visibility.Visible : Visibility.Collapsed;
        passPanel.Visibility     = tag == "Password"   ? Visibility.Visible : Visibility.Collapsed;
        // 密码已加密存储时显示提示（与 TokenStoredHint 一致）
        if (SshPasswordStoredHint is { } passHint)
            passHint.Visibility = tag == "Password" && _hasStoredSshPassword
                ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// BuildConfig without copy means that, in edit mode, Result is the same object the caller
    /// passed in, already updated.
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (!ValidateInput(out var err))
        {
            MessageBox.Show(this, err, "输入错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Result = BuildConfig();
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Validation errors are shown inline in the test panel rather than in a message box, and no
    /// test is started.
    /// </summary>
    private void OnTestConn(object sender, RoutedEventArgs e)
    {
        if (_testInProgress) return;
        if (!ValidateInput(out var err))
        {
            TestSummaryText.Text = $"✕ 输入验证失败：{err}";
            TestSummaryText.Foreground = new SolidColorBrush(Color.FromRgb(232, 92, 92));
            TestResultPanel.Visibility = Visibility.Visible;
            EmptyTokenWarning.Visibility = Visibility.Collapsed;
            return;
        }

        // Both Test and Save stay disabled until FinishTest runs, so the form cannot be saved
        // halfway through a test.
        _testInProgress     = true;
        TestConnBtn.IsEnabled = false;
        SaveBtn.IsEnabled     = false;

        // An empty token box only warns here; RunTestWithLiveUpdateAsync still counts a stored
        // encrypted token as present.
        bool noToken = string.IsNullOrEmpty(TokenBox.Password);
        EmptyTokenWarning.Visibility = noToken ? Visibility.Visible : Visibility.Collapsed;

        TestSummaryText.Text       = "⌛  测试中…";
        TestSummaryText.Foreground = new SolidColorBrush(Color.FromRgb(232, 168, 39));
        TestProgressText.Text      = "0 / 4 步";
        TestResultPanel.Visibility = Visibility.Visible;

        // Build step list VM
        var pendingSteps = new ObservableCollection<StepVm>
        {
            new StepVm("TCP 可达性",   StepVmState.Pending),
            new StepVm("TLS 握手",     StepVmState.Pending),
            new StepVm("WebSocket 升级", StepVmState.Pending),
            new StepVm("OC 认证 & RPC",  StepVmState.Pending),
        };
        // The same collection instance is handed to the test runner, which mutates its items and
        // refreshes this panel.
        TestStepsPanel.ItemsSource = pendingSteps;

        // The config is built on the UI thread before Task.Run because it reads WPF controls. The
        // copy keeps the edited config untouched by a test.
        var config = BuildConfig(copy: true);

        // Run tests asynchronously and update UI
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await RunTestWithLiveUpdateAsync(config, pendingSteps)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception from the test sequence is reported on the UI thread, and
                // FinishTest re-enables the buttons.
                await Dispatcher.InvokeAsync(() =>
                {
                    TestSummaryText.Text = $"✕ 测试异常: {ex.Message}";
                    TestSummaryText.Foreground = new SolidColorBrush(Color.FromRgb(232, 92, 92));
                    FinishTest();
                });
            }
        });
    }

    /// <summary>Run the tiered connectivity test steps and update the step VM list
    /// on the UI thread as each step completes.</summary>
    private async System.Threading.Tasks.Task RunTestWithLiveUpdateAsync(
        OcInstanceConfig config,
        ObservableCollection<StepVm> steps)
    {
        // Runs the steps strictly in order. A failure marks every later step as skipped, posts a
        // red summary and returns, so FinishTest runs once on each exit path.
        int totalSteps = 4;
        int doneSteps  = 0;

        void UpdateStep(int idx, bool success, int latencyMs, string detail, string suggestion)
        {
            steps[idx].Update(
                success ? StepVmState.Pass : StepVmState.Fail,
                detail, suggestion, latencyMs);
            doneSteps++;
            // The text is captured before dispatching so the queued lambda shows this step's
            // count, not a later value of doneSteps.
            var progressText = $"{doneSteps} / {totalSteps} 步";
            // Update on UI thread
            _ = Dispatcher.InvokeAsync(() =>
            {
                TestProgressText.Text = progressText;
                TestStepsPanel.Items.Refresh();
            });
        }

        // Skipped steps count toward doneSteps, but only the list is refreshed; the progress text
        // is not updated here.
        void SkipStep(int idx, string reason)
        {
            steps[idx].Update(StepVmState.Skip, reason, null, 0);
            doneSteps++;
            _ = Dispatcher.InvokeAsync(() => TestStepsPanel.Items.Refresh());
        }

        // Used after marking a step Running, where no step has completed and the counter must not
        // move.
        void UpdateStepOnly()
        {
            _ = Dispatcher.InvokeAsync(() => TestStepsPanel.Items.Refresh());
        }

        // Mark step 0 as running
        steps[0].Update(StepVmState.Running, "测试中…", null, 0);
        // The StepVm objects are changed on this thread; only the ItemsControl refresh is
        // marshalled to the UI thread.
        _ = Dispatcher.InvokeAsync(() => TestStepsPanel.Items.Refresh());

        // The overall budget is the form timeout plus 15 seconds, but never less than 30. Timeout
        // 15 gives 30 s, 60 gives 75 s, and 0 gives 30 s.
        using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(
            Math.Max(config.ConnectTimeoutSec > 0 ? config.ConnectTimeoutSec + 15 : 30, 30)));

        // Step 0: TCP
        var tcpResult = await OcInstanceTransport.TestTcpStaticAsync(config, ct.Token)
            .ConfigureAwait(false);
        UpdateStep(0, tcpResult.Success, tcpResult.LatencyMs,
            tcpResult.Detail, tcpResult.Suggestion);

        // After a TCP failure the remaining three steps are skipped with empty reasons.
        if (!tcpResult.Success)
        {
            SkipStep(1, ""); SkipStep(2, ""); SkipStep(3, "");
            await Dispatcher.InvokeAsync(() =>
            {
                SetTestSummary(false, $"TCP 不可达：{tcpResult.Detail}");
                FinishTest();
            });
            return;
        }

        // Step 1: TLS (only if wss://)
        if (config.EffectiveUseTls)
        {
            // The TLS step runs only when the config's effective TLS flag is set; otherwise it is
            // skipped and the sequence goes straight to the WebSocket step.
            steps[1].Update(StepVmState.Running, "测试中…", null, 0);
            UpdateStepOnly();

            var tlsResult = await OcInstanceTransport.TestTlsStaticAsync(config, ct.Token)
                .ConfigureAwait(false);
            UpdateStep(1, tlsResult.Success, tlsResult.LatencyMs,
                tlsResult.Detail, tlsResult.Suggestion);

            if (!tlsResult.Success)
            {
                SkipStep(2, ""); SkipStep(3, "");
                await Dispatcher.InvokeAsync(() =>
                {
                    SetTestSummary(false, $"TLS 握手失败：{tlsResult.Detail}");
                    FinishTest();
                });
                return;
            }
        }
        else
        {
            // Skipping TLS still advances doneSteps so the final count covers four steps.
            SkipStep(1, "");
        }

        // Step 2: WS upgrade
        steps[2].Update(StepVmState.Running, "测试中…", null, 0);
        UpdateStepOnly();

        var wsResult = await OcInstanceTransport.TestWsStaticAsync(config, ct.Token)
            .ConfigureAwait(false);
        UpdateStep(2, wsResult.Success, wsResult.LatencyMs,
            wsResult.Detail, wsResult.Suggestion);

        if (!wsResult.Success)
        {
            SkipStep(3, "");
            await Dispatcher.InvokeAsync(() =>
            {
                SetTestSummary(false, $"WebSocket 失败：{wsResult.Detail}");
                FinishTest();
            });
            return;
        }

        // Step 3: RPC (needs token)
        bool hasToken = !string.IsNullOrEmpty(config.TokenPlaintext)
                     || !string.IsNullOrEmpty(config.TokenEncrypted);
        // Without any token the test ends as a partial pass (amber summary) instead of a failure,
        // since TCP and WebSocket have already succeeded.
        if (!hasToken)
        {
            SkipStep(3, "");
            await Dispatcher.InvokeAsync(() =>
            {
                SetTestSummary(true, "✓ TCP / WS 通过（Token 未填写，RPC 步骤已跳过）", isPartial: true);
                FinishTest();
            });
            return;
        }

        steps[3].Update(StepVmState.Running, "测试中…", null, 0);
        UpdateStepOnly();

        var rpcResult = await OcInstanceTransport.TestRpcStaticAsync(config, ct.Token)
            .ConfigureAwait(false);
        UpdateStep(3, rpcResult.Success, rpcResult.LatencyMs,
            rpcResult.Detail, rpcResult.Suggestion);

        // The final summary depends only on the RPC result, because every earlier failure has
        // already returned.
        await Dispatcher.InvokeAsync(() =>
        {
            bool all = rpcResult.Success;
            SetTestSummary(all,
                all ? "✓ 全部通过 — 连接就绪"
                    : $"✕ RPC 认证失败：{rpcResult.Detail}");
            FinishTest();
        });
    }

    // ── StepVm GUI model ────────────────────────────────────────────────

    internal sealed class StepVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Display model for one test step row. WPF bindings read its computed properties and are
        /// told to refresh them through PropertyChanged.
        /// </summary>
        public string StepName { get; }
        private StepVmState _state;
        private string      _detail = "";
        private string?     _suggestion;
        private int         _latencyMs;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Detail
        {
            get => _detail;
            private set { _detail = value; Notify(); }
        }

        public string? Suggestion
        {
            get => _suggestion;
            private set { _suggestion = value; Notify(); Notify(nameof(SuggestionVisibility)); }
        }

        /// <summary>
        /// The suggestion is shown only for failed steps that actually have one, so Pass or Skip
        /// rows never show advice text.
        /// </summary>
        public System.Windows.Visibility SuggestionVisibility =>
            _state == StepVmState.Fail && !string.IsNullOrEmpty(_suggestion)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

        /// <summary>
        /// Zero latency, used for Running and Skip updates, renders as an empty string rather than
        /// "0ms".
        /// </summary>
        public string LatencyText =>
            _latencyMs > 0 ? $"{_latencyMs}ms" : "";

        public string Icon => _state switch
        {
            StepVmState.Pass    => "✓",
            StepVmState.Fail    => "✕",
            StepVmState.Running => "⌛",
            StepVmState.Skip    => "─",
            _                   => "○",
        };

        /// <summary>
        /// A new brush is created on every read; the colours match the summary colours used in
        /// SetTestSummary and OnTestConn.
        /// </summary>
        public System.Windows.Media.Brush IconColor => _state switch
        {
            StepVmState.Pass    => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(92, 230, 146)),
            StepVmState.Fail    => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(232, 92, 92)),
            StepVmState.Running => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(232, 168, 39)),
            StepVmState.Skip    => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(80, 80, 112)),
            _                   => new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(64, 64, 96)),
        };

        /// <summary>
        /// Rows start Pending with empty detail, so Icon shows the hollow circle until the first
        /// Update.
        /// </summary>
        public StepVm(string stepName, StepVmState initialState = StepVmState.Pending)
        {
            StepName = stepName;
            _state   = initialState;
        }

        /// <summary>
        /// State and latency are stored before the Detail and Suggestion setters run. That way the
        /// SuggestionVisibility notification raised inside the Suggestion setter already sees the
        /// new state.
        /// </summary>
        public void Update(StepVmState state, string detail,
            string? suggestion, int latencyMs)
        {
            _state    = state;
            _latencyMs = latencyMs;
            Detail    = detail;
            Suggestion = suggestion;
            Notify(nameof(Icon));
            Notify(nameof(IconColor));
            Notify(nameof(LatencyText));
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name when the setters call Notify()
        /// with no argument.
        /// </summary>
        private void Notify([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Pending and Running are transient states; Pass, Fail and Skip are final for one test run.
    /// </summary>
    internal enum StepVmState { Pending, Running, Pass, Fail, Skip }

    /// <summary>
    /// Colour selection: ok and not partial gives green; isPartial gives amber whatever ok is;
    /// anything else gives red.
    /// </summary>
    private void SetTestSummary(bool ok, string message, bool isPartial = false)
    {
        TestSummaryText.Text = message;
        TestSummaryText.Foreground = new SolidColorBrush(
            ok && !isPartial ? Color.FromRgb(92, 230, 146) :
            isPartial         ? Color.FromRgb(232, 168, 39) :
                                Color.FromRgb(232, 92, 92));
    }

    /// <summary>
    /// The single point that ends a test run: it clears the in-progress flag, re-enables both
    /// buttons and blanks the step counter.
    /// </summary>
    private void FinishTest()
    {
        _testInProgress       = false;
        TestConnBtn.IsEnabled = true;
        SaveBtn.IsEnabled     = true;
        TestProgressText.Text = "";
    }

    // ── Profile bar ──────────────────────────────────────────────────────

    private void OnProfileLoadRequested(object? sender, ProfileLoadEventArgs e)
    {
        // Repeats the constructor's loading logic for a chosen profile. Here the token hint is
        // also hidden when the profile has no stored token.
        var cfg = e.Profile.Config;
        LabelBox.Text    = cfg.Label;
        WsUrlBox.Text    = cfg.WsUrl;
        ProxyUrlBox.Text = cfg.ProxyUrl ?? "";
        TimeoutBox.Text  = (cfg.ConnectTimeoutSec > 0 ? cfg.ConnectTimeoutSec : 15).ToString();
        DescBox.Text     = cfg.Description ?? "";
        _hasStoredToken  = !string.IsNullOrEmpty(cfg.TokenEncrypted);
        TokenStoredHint.Visibility = _hasStoredToken ? Visibility.Visible : Visibility.Collapsed;
        // SSH fields are overwritten only when the profile carries an SSH config; otherwise they
        // keep their current text.
        if (cfg.SshConfig is { } ssh)
        {
            SshHostBox.Text        = ssh.SshHost;
            SshPortBox.Text        = ssh.SshPort.ToString();
            SshUserBox.Text        = ssh.SshUser;
            SshLocalPortBox.Text   = ssh.LocalBindPort.ToString();
            SshRemoteHostBox.Text  = ssh.RemoteOcHost;
            SshRemotePortBox.Text  = ssh.RemoteOcPort.ToString();
            SshSkipHostCheckBox.IsChecked = ssh.SkipHostKeyCheck;
            if (!string.IsNullOrEmpty(ssh.SshKeyPath))
                SshKeyPathBox.Text = ssh.SshKeyPath;
            _hasStoredSshPassword = !string.IsNullOrEmpty(ssh.SshPassEncrypted);
            for (int i = 0; i < SshAuthTypeCombo.Items.Count; i++)
                if ((SshAuthTypeCombo.Items[i] as ComboBoxItem)?.Tag as string == ssh.AuthType.ToString())
                { SshAuthTypeCombo.SelectedIndex = i; break; }
        }
        SelectModeComboFromConfig(cfg);
    }

    /// <summary>
    /// Profiles receive a copy so that saving a profile does not modify the config being edited.
    /// </summary>
    private void OnProfileSaveAsRequested(object? sender, ProfileSaveEventArgs e)
        => e.SetConfig?.Invoke(BuildConfig(copy: true));

    private void OnProfileUpdateRequested(object? sender, ProfileSaveEventArgs e)
        => e.SetConfig?.Invoke(BuildConfig(copy: true));

    // ── Helpers ──────────────────────────────────────────────────────────

    private bool ValidateInput(out string errorMsg)
    {
        // Checks run in a fixed order and return the first failure message. SSH fields are checked
        // only when the plain tunnel tag is selected.
        if (string.IsNullOrWhiteSpace(LabelBox.Text))
        { errorMsg = "实例标识不能为空"; return false; }

        var url = WsUrlBox.Text.Trim();
        if (string.IsNullOrEmpty(url) ||
            (!url.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) &&
             !url.StartsWith("wss://", StringComparison.OrdinalIgnoreCase)))
        { errorMsg = "WebSocket 地址必须以 ws:// 或 wss:// 开头"; return false; }

        // The proxy is optional: an empty box passes, and a non-empty one must parse as an
        // absolute URI.
        if (!string.IsNullOrEmpty(ProxyUrlBox.Text.Trim()) &&
            !Uri.TryCreate(ProxyUrlBox.Text.Trim(), UriKind.Absolute, out _))
        { errorMsg = "HTTP 代理地址格式无效（示例：http://proxy.host:8080）"; return false; }

        // The timeout must be an integer from 1 to 120; for example, "0" or "121" are rejected.
        if (!int.TryParse(TimeoutBox.Text.Trim(), out int to) || to < 1 || to > 120)
        { errorMsg = "连接超时须为 1–120 之间的整数"; return false; }

        // SSH tunnel validation
        if (GetSelectedModeTag() == "ActiveTunneled")
        {
            if (string.IsNullOrWhiteSpace(SshHostBox.Text))
            { errorMsg = "SSH 跳板机地址不能为空"; return false; }
            if (string.IsNullOrWhiteSpace(SshUserBox.Text))
            { errorMsg = "SSH 用户名不能为空"; return false; }
            if (!int.TryParse(SshPortBox.Text.Trim(), out int sshPort) || sshPort < 1 || sshPort > 65535)
            { errorMsg = "SSH 端口无效（1-65535）"; return false; }
            var authTag = (SshAuthTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            if (authTag == "PrivateKey" && string.IsNullOrWhiteSpace(SshKeyPathBox.Text))
            { errorMsg = "使用私钥认证时须指定私钥文件路径"; return false; }
            // The local bind port is limited to 1024–65535, while the SSH and remote OC ports
            // accept 1–65535.
            if (!int.TryParse(SshLocalPortBox.Text.Trim(), out int localPort) || localPort < 1024 || localPort > 65535)
            { errorMsg = "SSH 本地监听端口无效（1024-65535）"; return false; }
            if (!int.TryParse(SshRemotePortBox.Text.Trim(), out int remotePort) || remotePort < 1 || remotePort > 65535)
            { errorMsg = "SSH 远端 OC 端口无效（1-65535）"; return false; }
        }

        errorMsg = "";
        return true;
    }

    /// <summary>
    /// With copy false this edits _editTarget directly. With copy true the edit target is cloned
    /// through a JSON serialize/deserialize round trip first. When no edit target exists, a fresh
    /// config is created either way.
    /// </summary>
    private OcInstanceConfig BuildConfig(bool copy = false)
    {
        var tag = GetSelectedModeTag();
        var (_, _, useTls, tlsMode, connMode) =
            ModeDescriptors.FirstOrDefault(m => m.Tag == tag);

        // The fallback of 15 applies only if parsing fails; callers run ValidateInput first, so
        // normally the parsed value is used.
        int timeout = int.TryParse(TimeoutBox.Text.Trim(), out int t) ? t : 15;

        // Only Save changes the caller's config in place; a test or a profile builds on a copy.
        var cfg = (copy && _editTarget != null
            ? System.Text.Json.JsonSerializer.Deserialize<OcInstanceConfig>(System.Text.Json.JsonSerializer.Serialize(_editTarget))
            : _editTarget) ?? new OcInstanceConfig
        {
            InstanceId     = Guid.NewGuid().ToString("N")[..12],
            ConnectionMode = OcConnectionMode.ActiveRemote,
        };
        // Values are taken from the selected mode descriptor, so the TLS flags always follow the
        // mode combo rather than the URL scheme.
        cfg.Label             = LabelBox.Text.Trim();
        cfg.ConnectionMode    = connMode;
        cfg.UseTls            = useTls;
        cfg.TlsMode           = tlsMode;
        cfg.ConnectTimeoutSec = timeout;
        cfg.ProxyUrl          = string.IsNullOrWhiteSpace(ProxyUrlBox.Text)
            ? null : ProxyUrlBox.Text.Trim();

        if (tag == "ActiveTunneled")
        {
            // Build SSH config from form fields
            _ = int.TryParse(SshPortBox.Text.Trim(), out int sshPort);
            // TryParse failures leave 0, which the defaults below replace: 22 for SSH, 19789 for
            // the local bind port, and 18789 for the remote OC port.
            _ = int.TryParse(SshLocalPortBox.Text.Trim(), out int localPort);
            _ = int.TryParse(SshRemotePortBox.Text.Trim(), out int remotePort);
            var authTag = (SshAuthTypeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "PrivateKey";
            var authType = authTag switch
            {
                "Password" => SshAuthType.Password,
                "SshAgent" => SshAuthType.SshAgent,
                _          => SshAuthType.PrivateKey,
            };
            var ssh = cfg.SshConfig ?? new OcSshConfig();
            ssh.SshHost             = SshHostBox.Text.Trim();
            ssh.SshPort             = sshPort > 0 ? sshPort : 22;
            ssh.SshUser             = SshUserBox.Text.Trim();
            ssh.AuthType            = authType;
            ssh.SshKeyPath          = authType == SshAuthType.PrivateKey
                ? SshKeyPathBox.Text.Trim() : null;
            ssh.LocalBindPort       = localPort > 0 ? localPort : 19789;
            ssh.RemoteOcHost        = string.IsNullOrWhiteSpace(SshRemoteHostBox.Text)
                ? "127.0.0.1" : SshRemoteHostBox.Text.Trim();
            ssh.RemoteOcPort        = remotePort > 0 ? remotePort : 18789;
            ssh.SkipHostKeyCheck    = SshSkipHostCheckBox.IsChecked == true;
            if (authType == SshAuthType.Password)
            {
                string newPass = SshPasswordBox.Password;
                if (!string.IsNullOrEmpty(newPass))
                {
                    ssh.SshPassPlaintext = newPass;
                    ssh.EncryptAndClearPassword();
                }
                // 空 = 保留原有加密密码
            }
            cfg.SshConfig = ssh;
            // Keep WsUrl pointing at the tunnel's local port (regenerated on Connect)
            cfg.WsUrl = $"ws://127.0.0.1:{ssh.LocalBindPort}/";
            cfg.Description = ssh.ToDisplayString();
        }
        else
        {
            // Leaving tunnel mode drops any SSH settings from the config.
            cfg.SshConfig = null;
            cfg.WsUrl     = WsUrlBox.Text.Trim();
            cfg.Description = string.IsNullOrWhiteSpace(DescBox.Text) ? null : DescBox.Text.Trim();
        }

        string newToken = TokenBox.Password;
        // An empty password box leaves the existing token as it is. A new value is put into
        // TokenPlaintext and then EncryptAndClearToken is called.
        if (!string.IsNullOrEmpty(newToken))
        {
            cfg.TokenPlaintext = newToken;
            cfg.EncryptAndClearToken();
        }
        // If empty: token field is untouched (write-only). TokenEncrypted preserved.

        return cfg;
    }

    /// <summary>
    /// With nothing selected, the form is treated as the plain LAN mode.
    /// </summary>
    private string GetSelectedModeTag() =>
        (ConnectionModeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "ActiveRemote";

    /// <summary>Map an existing OcInstanceConfig to the correct ConnectionMode ComboBox tag.</summary>
    private void SelectModeComboFromConfig(OcInstanceConfig cfg)
    {
        // Picks a tag in reverse of ModeDescriptors: a tunnel with SSH settings gives
        // "ActiveTunneled", a tunnel without them gives "ActiveTunneled_Proxy", and TLS with
        // Permissive gives "ActiveRemote_SelfSigned". If no combo item carries the tag, the first
        // item is selected.
        string tag;
        if (cfg.ConnectionMode == OcConnectionMode.ActiveTunneled)
            tag = cfg.SshConfig != null ? "ActiveTunneled" : "ActiveTunneled_Proxy";
        else if (cfg.EffectiveUseTls)
            tag = cfg.TlsMode == OcTlsMode.Permissive ? "ActiveRemote_SelfSigned" : "ActiveRemote_TLS";
        else
            tag = "ActiveRemote";

        for (int i = 0; i < ConnectionModeCombo.Items.Count; i++)
            if ((ConnectionModeCombo.Items[i] as ComboBoxItem)?.Tag as string == tag)
            { ConnectionModeCombo.SelectedIndex = i; return; }

        ConnectionModeCombo.SelectedIndex = 0;
    }
}
