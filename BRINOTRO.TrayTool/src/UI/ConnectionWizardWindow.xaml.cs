/*
 * Runs a three-step WPF dialog that collects connection settings, makes a connection attempt and
 * shows the outcome. Step 1 picks a template, either from the cards or from a recent-history row
 * that prefills the form, and step 2 validates the form. Step 3 turns the form into a
 * ConnectionRequest through _BuildRequest, passes it to
 * ConnectionOrchestrator.Instance.ConnectAsync and appends progress rows to the phase list. The
 * result goes through DiagnosticEngine.Analyse, and _GoToStep recomputes panels and buttons from
 * _currentStep, _connectDone and _lastResult, so those fields must be set before it is called.
 * Callers read FinalResult and LastRequest after the dialog closes; the password box is cleared on
 * cancel and on closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.UI
{
    /// <summary>
    /// Connection Wizard UI
    ///
    /// 3-step wizard:
    ///   Step 1: Template selection (6 template visual cards)
    ///   Step 2: Parameter form (template-specific fields)
    ///   Step 3: Connection progress + result + diagnostics
    /// </summary>
    public partial class ConnectionWizardWindow : Window
    {
        /// <summary>
        /// Prefix passed to every SpryLogger call in this window, so its warnings and errors can be
        /// told apart in the log.
        /// </summary>
        private static readonly string LogTag = "[WizardWindow]";

        // ── Template IDs ─────────────────────────────────────────────────────

        private const string TPL_LAN     = "LAN";
        /// <summary>
        /// These IDs double as the string Tag values read by TplCard_Click; a card whose Tag
        /// differs from all of them selects an ID that every switch below sends to its default
        /// (custom) branch.
        /// </summary>
        private const string TPL_SSH_PWD = "SSH_PWD";
        private const string TPL_SSH_KEY = "SSH_KEY";
        private const string TPL_SSH_JUMP = "SSH_JUMP";
        private const string TPL_MDNS    = "MDNS";
        private const string TPL_CUSTOM  = "CUSTOM";

        // ── State ────────────────────────────────────────────────────────────

        private int _currentStep = 1;
        /// <summary>
        /// Defaults to password SSH, so pressing Next on step 1 without clicking a card opens the
        /// password form.
        /// </summary>
        private string _selectedTpl = TPL_SSH_PWD;
        /// <summary>
        /// True once an attempt has ended, whether by success, failure, cancellation or internal
        /// error; _GoToStep combines it with _lastResult to choose between Next, Finish and Retry.
        /// </summary>
        private bool _connectDone;
        /// <summary>
        /// Non-null only while a connect run is in flight; Back, Cancel and closing cancel through
        /// it, and the finally block of _StartConnectAsync disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _connectCts;
        /// <summary>
        /// Diagnostics for the latest result; export does nothing while this is null.
        /// </summary>
        private DiagnosticReport? _lastReport;
        /// <summary>
        /// Latest ConnectionResult; null until an attempt completes and reset again by Back, Retry
        /// and each new run.
        /// </summary>
        private ConnectionResult? _lastResult;
        /// <summary>
        /// History entry handed to the constructor; when set, OnWindowLoaded skips step 1 and opens
        /// the form prefilled.
        /// </summary>
        private ConnectionHistoryEntry? _prefillEntry;

        /// <summary>Final connection result, available to caller after dialog closes.</summary>
        public ConnectionResult? FinalResult { get; private set; }

        /// <summary>
        /// The original request used for the final connection attempt.
        /// Available to caller after dialog closes.
        /// Null if window was cancelled before connecting.
        /// </summary>
        public ConnectionRequest? LastRequest { get; private set; }

        // ── Constructor ──────────────────────────────────────────────────────

        public ConnectionWizardWindow(ConnectionHistoryEntry? prefill = null)
        {
            // Must run first so the named controls exist before OnWindowLoaded or any handler
            // touches them.
            InitializeComponent();
            // Prefill and history loading wait for Loaded; the constructor only stores the entry.
            Loaded += OnWindowLoaded;
            _prefillEntry = prefill;
        }

        /// <summary>
        /// Opens the wizard pre-filled to Step 2 with connection parameters sourced from an
        /// existing <see cref="ConnectionRequest"/>.
        /// </summary>
        public ConnectionWizardWindow(ConnectionRequest prefillRequest)
            : this(new ConnectionHistoryEntry
            {
                Host       = prefillRequest.Host,
                Port       = prefillRequest.SshPort,
                User       = prefillRequest.User,
                AgentPort  = prefillRequest.AgentPort > 0 ? prefillRequest.AgentPort : 18789,
                KeyPath    = prefillRequest.KeyPath,
                AuthType   = string.IsNullOrWhiteSpace(prefillRequest.KeyPath)
                                 ? SshAuthType.Password
                                 : SshAuthType.Key,
                LocalPort  = 0,
            })
        {
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Not awaited: the history list fills in later on the UI thread while the user already
            // sees a step, and failures are only logged inside _LoadHistoryAsync.
            _ = _LoadHistoryAsync();

            if (_prefillEntry != null)
            {
                // Prefill runs before _GoToStep(2) so the step-2 form setup sees the template
                // chosen from the entry.
                _ApplyPrefill(_prefillEntry);
                _GoToStep(2);
            }
            else
            {
                _GoToStep(1);
            }
        }

        /// <summary>
        /// Copies host, port, user and agent port into the form and picks the key template only
        /// when the entry is key auth with a non-null path; any other entry falls back to password
        /// SSH. The password box is left as it is.
        /// </summary>
        private void _ApplyPrefill(ConnectionHistoryEntry entry)
        {
            TxtHost.Text      = entry.Host;
            TxtPort.Text      = entry.Port.ToString();
            TxtUser.Text      = entry.User;
            TxtAgentPort.Text = entry.AgentPort.ToString();

            if (entry.AuthType == SshAuthType.Key && entry.KeyPath != null)
            {
                _selectedTpl = TPL_SSH_KEY;
                TxtKeyPath.Text = entry.KeyPath;
            }
            else
            {
                _selectedTpl = TPL_SSH_PWD;
            }

            // Refreshes layout and card highlight immediately; _GoToStep(2) calls
            // _UpdateFormForTemplate again, so both entry paths end with the same form.
            _UpdateFormForTemplate(_selectedTpl);
            _HighlightTemplateCard(_selectedTpl);
        }

        // ── History loading ───────────────────────────────────────────────────

        private async Task _LoadHistoryAsync()
        {
            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, hence the
                // Dispatcher hop before touching any control.
                var entries = await ConnectionHistoryStore.Instance.GetAllAsync().ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    // The window may have closed while the store was read; the UI update is
                    // skipped then.
                    if (!IsLoaded) return;
                    _PopulateHistory(entries);
                });
            }
            catch (Exception ex)
            {
                // History is optional, so a failure is only logged as a warning and the wizard
                // keeps working with an empty list.
                SpryLogger.Instance.Warn(LogTag, $"Failed to load history: {ex.Message}");
            }
        }

        private void _PopulateHistory(IReadOnlyList<ConnectionHistoryEntry> entries)
        {
            // Clears earlier rows so a repeated call does not stack duplicates.
            HistoryPanel.Children.Clear();

            // With no entries only the placeholder text is shown.
            if (entries.Count == 0)
            {
                TxtNoHistory.Visibility = Visibility.Visible;
                return;
            }

            TxtNoHistory.Visibility = Visibility.Collapsed;

            // Show top 8
            foreach (var e in entries.Take(8))
            {
                // Only the first eight entries, in the order the store returns them, get a row.
                var row = _BuildHistoryRow(e);
                HistoryPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Builds one clickable history row: auth icon, display name and stats on the left, backend
        /// badge and relative age on the right. The entry itself is kept in Tag so the click
        /// handler can prefill from it.
        /// </summary>
        private FrameworkElement _BuildHistoryRow(ConnectionHistoryEntry entry)
        {
            // Age since the last successful connect, shown in whole minutes under an hour, whole
            // hours under a day, else whole days; e.g. 90 minutes gives TotalHours 1.5, shown as 1
            // hour, and 30 hours gives 1 day.
            var lastUsed = DateTimeOffset.UtcNow - entry.LastSuccessAt;
            string timeStr = lastUsed.TotalMinutes < 60
                ? $"{(int)lastUsed.TotalMinutes}分钟前"
                : lastUsed.TotalHours < 24
                    ? $"{(int)lastUsed.TotalHours}小时前"
                    : $"{(int)lastUsed.TotalDays}天前";

            // Short badge for the SSH backend used last time; any kind not listed shows a dash.
            var backendStr = entry.LastSshBackend switch
            {
                SshBackendKind.BatchMode   => "SSH",
                SshBackendKind.ConPty      => "PTY",
                SshBackendKind.AskPass     => "ASK",
                SshBackendKind.Plink       => "PLK",
                SshBackendKind.StdinPipe   => "PIPE",
                _                          => "—",
            };

            // Key-auth entries get one icon; every other auth type gets the other.
            var authStr = entry.AuthType == SshAuthType.Key ? "🗝" : "🔑";

            var border = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(15, 52, 96)),
                CornerRadius    = new CornerRadius(5),
                Padding         = new Thickness(10, 7, 10, 7),
                Margin          = new Thickness(0, 0, 0, 4),
                Cursor          = Cursors.Hand,
                Tag             = entry,
            };

            var dock = new DockPanel();

            // Badge strip on right
            var rightStack = new StackPanel
            {
                Orientation       = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // backend badge
            var backendBorder = new Border
            {
                Background   = new SolidColorBrush(Color.FromRgb(13, 71, 161)),
                CornerRadius = new CornerRadius(3),
                Padding      = new Thickness(4, 2, 4, 2),
                Margin       = new Thickness(0, 0, 8, 0),
            };
            backendBorder.Child = new TextBlock { Text = backendStr, FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(144, 202, 249)) };
            rightStack.Children.Add(backendBorder);
            rightStack.Children.Add(new TextBlock { Text = timeStr, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)), VerticalAlignment = VerticalAlignment.Center });
            // The right stack is docked and added first, so the left stack, added last, fills the
            // remaining width of the DockPanel.
            DockPanel.SetDock(rightStack, Dock.Right);
            dock.Children.Add(rightStack);

            // Left side: auth icon + name + sub info
            var leftStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
            };
            leftStack.Children.Add(new TextBlock
            {
                Text              = authStr,
                FontSize          = 14,
                Margin            = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var textStack = new StackPanel();
            textStack.Children.Add(new TextBlock
            {
                Text       = entry.DisplayName,
                FontSize   = 13,
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
            });
            textStack.Children.Add(new TextBlock
            {
                Text       = $"{entry.User}@{entry.HostPort}  · 成功 {entry.SuccessCount}次  · 平均 {entry.AvgConnectMs}ms",
                FontSize   = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)),
            });
            leftStack.Children.Add(textStack);
            dock.Children.Add(leftStack);

            border.Child = dock;

            // Clicking a history row prefills the form and jumps straight to step 2, skipping
            // template selection.
            border.MouseLeftButtonUp += (s, e) =>
            {
                if (s is Border b && b.Tag is ConnectionHistoryEntry h)
                {
                    _ApplyPrefill(h);
                    _GoToStep(2);
                }
            };

            return border;
        }

        // ── Template card click ───────────────────────────────────────────────

        private void TplCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Only a Border with a string Tag is honoured; the form is not rebuilt here, that
            // happens when _GoToStep(2) runs.
            if (sender is Border b && b.Tag is string tplId)
            {
                _selectedTpl = tplId;
                _HighlightTemplateCard(tplId);
            }
        }

        /// <summary>
        /// Walks all six cards and gives only the one whose ID equals tplId the blue fill and a 2px
        /// border; all others are reset, so an unknown ID leaves every card unhighlighted.
        /// </summary>
        private void _HighlightTemplateCard(string tplId)
        {
            var selectedBg   = new SolidColorBrush(Color.FromRgb(33, 150, 243));
            var defaultBg    = new SolidColorBrush(Color.FromRgb(15, 52, 96));

            foreach (var (card, id) in new[]
            {
                (TplCardLan,     TPL_LAN),
                (TplCardSshPwd,  TPL_SSH_PWD),
                (TplCardSshKey,  TPL_SSH_KEY),
                (TplCardJump,    TPL_SSH_JUMP),
                (TplCardMdns,    TPL_MDNS),
                (TplCardCustom,  TPL_CUSTOM),
            })
            {
                card.Background  = id == tplId ? selectedBg : defaultBg;
                card.BorderBrush = id == tplId ? new SolidColorBrush(Color.FromRgb(100, 181, 246)) : null;
                card.BorderThickness = id == tplId ? new Thickness(2) : new Thickness(0);
            }
        }

        // ── Step navigation ───────────────────────────────────────────────────

        private void _GoToStep(int step)
        {
            // BtnNext_Click and BtnBack_Click branch on _currentStep, so it is stored before any
            // UI changes.
            _currentStep = step;

            // Panel visibility
            PanelStep1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            PanelStep2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            PanelStep3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

            // Step indicators
            _SetStepStyle(1, step);
            _SetStepStyle(2, step);
            _SetStepStyle(3, step);

            // Connectors
            Connector12.Fill = new SolidColorBrush(step >= 2
                ? Color.FromRgb(76, 175, 80)
                : Color.FromRgb(68, 68, 102));
            // Each connector turns green once the step it leads to is reached: at step 2 only the
            // first, at step 3 both.
            Connector23.Fill = new SolidColorBrush(step >= 3
                ? Color.FromRgb(76, 175, 80)
                : Color.FromRgb(68, 68, 102));

            // Buttons
            BtnBack.IsEnabled = step > 1 && !(_connectDone && _lastResult?.Success == true);
            // Button rules: Back is off on step 1 and after a successful connect; Next shows on
            // steps 1 and 2 until an attempt is done; Finish only after success; Retry after any
            // finished attempt without a success, including cancellation, where _lastResult stays
            // null.
            BtnNext.Visibility   = step < 3 && !_connectDone ? Visibility.Visible : Visibility.Collapsed;
            BtnFinish.Visibility = _connectDone && (_lastResult?.Success ?? false) ? Visibility.Visible : Visibility.Collapsed;
            BtnRetry.Visibility  = _connectDone && _lastResult?.Success != true ? Visibility.Visible : Visibility.Collapsed;

            // Status text
            TxtNavStatus.Text = step switch
            {
                1 => "选择模板后点击下一步",
                2 => "填写参数后点击下一步",
                _ => "",
            };

            // When moving to step 2, populate template-specific form fields
            if (step == 2)
            {
                // Re-applies the template layout every time step 2 is entered, so a template
                // changed on step 1 takes effect.
                _UpdateFormForTemplate(_selectedTpl);
            }
        }

        /// <summary>
        /// Colours a step circle green when passed, blue when current and gray when ahead, and
        /// whitens labels of steps reached; e.g. at step 2, circle 1 is green, circle 2 blue and
        /// circle 3 gray.
        /// </summary>
        private void _SetStepStyle(int stepNum, int currentStep)
        {
            // Any stepNum other than 1 or 2 maps to the step-3 controls.
            var circle = stepNum switch { 1 => Step1Circle, 2 => Step2Circle, _ => Step3Circle };
            var label  = stepNum switch { 1 => Step1Label,  2 => Step2Label,  _ => Step3Label  };

            Color circleColor;
            if (stepNum < currentStep)
                circleColor = Color.FromRgb(76, 175, 80);    // done → green
            else if (stepNum == currentStep)
                circleColor = Color.FromRgb(33, 150, 243);   // active → blue
            else
                circleColor = Color.FromRgb(68, 68, 102);    // future → gray

            circle.Fill  = new SolidColorBrush(circleColor);
            label.Foreground = stepNum <= currentStep
                ? Brushes.White
                : new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
        }

        /// <summary>Updates form fields & layout based on selected template.</summary>
        private void _UpdateFormForTemplate(string tplId)
        {
            // Only visibility, the badge and tooltips change; values typed for another template
            // stay in the boxes, and _BuildRequest still reads the jump host box whatever the
            // template.
            bool isLan       = tplId == TPL_LAN;
            bool isSshKey    = tplId == TPL_SSH_KEY;
            bool isJump      = tplId == TPL_SSH_JUMP;
            bool isMdns      = tplId == TPL_MDNS;

            // Template badge
            TxtTplBadge.Text = tplId switch
            {
                TPL_LAN    => "T001 · 局域网直连",
                TPL_SSH_PWD  => "T002 · SSH 密码登录",
                TPL_SSH_KEY  => "T003 · SSH 密钥登录",
                TPL_SSH_JUMP => "T004 · SSH 跳板机",
                TPL_MDNS     => "T005 · mDNS 自动发现",
                _            => "T006 · 手动自定义",
            };

            // Password / key auth fields
            LblPassword.Visibility = isSshKey ? Visibility.Collapsed : Visibility.Visible;
            // Password and key-path controls are mutually exclusive: the key template shows the
            // key path and browse button, every other template shows the password.
            PwdPassword.Visibility = isSshKey ? Visibility.Collapsed : Visibility.Visible;
            LblKeyPath.Visibility  = isSshKey ? Visibility.Visible : Visibility.Collapsed;
            TxtKeyPath.Visibility  = isSshKey ? Visibility.Visible : Visibility.Collapsed;
            BtnBrowseKey.Visibility = isSshKey ? Visibility.Visible : Visibility.Collapsed;

            // Jump host advanced panel
            if (isJump && string.IsNullOrWhiteSpace(TxtJumpHost.Text))
            {
                // The jump template forces the advanced panel open while the jump host is empty,
                // because _ValidateStep2 only demands a jump host while that panel is visible.
                PanelAdvanced.Visibility = Visibility.Visible;
                BtnToggleAdvanced.Content = "▼ 高级选项";
                BtnToggleAdvanced.IsChecked = true;
            }

            // Host hint
            if (isMdns)
            {
                // Host is optional for mDNS, matching _ValidateStep2, which accepts mDNS with no
                // fields at all.
                TxtHost.ToolTip = "（留空 = 自动发现，或指定主机限制范围）";
                TxtUser.ToolTip = "（可选）";
            }
            else if (isLan)
            {
                TxtHost.ToolTip = "192.168.x.x 局域网 IP";
            }
            else
            {
                TxtHost.ToolTip = "192.168.1.100 或 my-server.com";
                TxtUser.ToolTip = "root / ubuntu / brinotro";
            }
        }

        // ── Step button handlers ──────────────────────────────────────────────

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // Step 1 to 2 needs no checks; step 2 to 3 validates and then starts the attempt
            // without awaiting it, so the UI stays responsive while progress rows arrive.
            if (_currentStep == 1)
            {
                _GoToStep(2);
                return;
            }

            if (_currentStep == 2)
            {
                // Basic validation
                if (!_ValidateStep2()) return;
                // The step switches before the connect starts, so the step-3 panel is already
                // shown when _StartConnectAsync resets and fills it.
                _GoToStep(3);
                _ = _StartConnectAsync();
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Leaving step 3 cancels any running attempt and drops its result and report, so the
            // form can be edited and a fresh attempt made.
            if (_currentStep == 3)
            {
                _connectCts?.Cancel();
                _connectDone = false;
                _lastResult = null;
                _lastReport = null;
                _GoToStep(2);
            }
            else if (_currentStep == 2)
            {
                _GoToStep(1);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancels a running attempt before closing and wipes the password box; DialogResult
            // false tells the opener nothing was confirmed.
            _connectCts?.Cancel();
            _ClearSensitiveData();
            DialogResult = false;
            Close();
        }

        private void BtnFinish_Click(object sender, RoutedEventArgs e)
        {
            // FinalResult is set only here, and Finish is only visible after a successful result,
            // so any other way of closing leaves it null.
            FinalResult = _lastResult;
            DialogResult = true;
            Close();
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            // Clears the last outcome and reruns with the current form values; _StartConnectAsync
            // repeats this reset itself.
            _connectDone = false;
            _lastResult = null;
            _lastReport = null;
            _GoToStep(3);
            _ = _StartConnectAsync();
        }

        private void BtnBrowseKey_Click(object sender, RoutedEventArgs e)
        {
            // The filter lists common private-key file names first with an all-files fallback; the
            // chosen path is only written into the box, not read or checked here.
            var dlg = new OpenFileDialog
            {
                Title  = "选择 SSH 私钥文件",
                Filter = "私钥文件|id_rsa;id_ed25519;*.pem;*.key|所有文件|*.*",
            };
            if (dlg.ShowDialog() == true)
                TxtKeyPath.Text = dlg.FileName;
        }

        private void BtnToggleAdvanced_Checked(object sender, RoutedEventArgs e)
        {
            // Expanded state shows the panel with a down-arrow caption; the unchecked handler
            // reverses both.
            PanelAdvanced.Visibility = Visibility.Visible;
            BtnToggleAdvanced.Content = "▼ 高级选项";
        }

        private void BtnToggleAdvanced_Unchecked(object sender, RoutedEventArgs e)
        {
            PanelAdvanced.Visibility = Visibility.Collapsed;
            BtnToggleAdvanced.Content = "▶ 高级选项";
        }

        private void BtnToggleTechDetail_Checked(object sender, RoutedEventArgs e)
        {
            // Shows the technical detail text of the top finding under the diagnostics panel.
            TxtDiagTechDetail.Visibility = Visibility.Visible;
            BtnToggleTechDetail.Content = "▼ 技术细节";
        }

        private void BtnToggleTechDetail_Unchecked(object sender, RoutedEventArgs e)
        {
            TxtDiagTechDetail.Visibility = Visibility.Collapsed;
            BtnToggleTechDetail.Content = "▶ 技术细节";
        }

        // ── Form validation ───────────────────────────────────────────────────

        private bool _ValidateStep2()
        {
            if (_selectedTpl == TPL_MDNS) return true; // zero params required

            // LAN needs only a host; port and user are not checked for it.
            if (_selectedTpl == TPL_LAN)
            {
                if (string.IsNullOrWhiteSpace(TxtHost.Text))
                {
                    // Each check writes its message, focuses the field and returns false at the
                    // first failure, so only one message shows at a time.
                    _ShowValidationError("请填写目标主机地址");
                    TxtHost.Focus();
                    return false;
                }
                return true;
            }

            // SSH templates
            if (string.IsNullOrWhiteSpace(TxtHost.Text))
            {
                _ShowValidationError("请填写 SSH 主机地址");
                TxtHost.Focus();
                return false;
            }

            // Rejects non-numeric text and ports outside 1–65535, e.g. 0 or 70000; without this
            // _BuildRequest would quietly fall back to 22.
            if (!int.TryParse(TxtPort.Text, out var sshPort) || sshPort < 1 || sshPort > 65535)
            {
                _ShowValidationError("SSH 端口号无效（1–65535）");
                TxtPort.Focus();
                return false;
            }

            if (string.IsNullOrWhiteSpace(TxtUser.Text))
            {
                _ShowValidationError("请填写 SSH 用户名");
                TxtUser.Focus();
                return false;
            }

            if (_selectedTpl == TPL_SSH_KEY && string.IsNullOrWhiteSpace(TxtKeyPath.Text))
            {
                _ShowValidationError("请选择 SSH 私钥文件");
                TxtKeyPath.Focus();
                return false;
            }

            // The jump host is only required while the advanced panel is shown; with the panel
            // collapsed the jump template passes without one.
            if (_selectedTpl == TPL_SSH_JUMP && PanelAdvanced.Visibility == Visibility.Visible
                && string.IsNullOrWhiteSpace(TxtJumpHost.Text))
            {
                _ShowValidationError("跳板机模板需要填写跳板机地址（高级选项）");
                TxtJumpHost.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reuses the nav status line in orange; _GoToStep replaces the text on the next step
        /// change.
        /// </summary>
        private void _ShowValidationError(string msg)
        {
            TxtNavStatus.Text       = "⚠ " + msg;
            TxtNavStatus.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0));
        }

        // ── Build ConnectionRequest from form fields ──────────────────────────

        private ConnectionRequest _BuildRequest()
        {
            // Parse failures leave 0, which the range checks below turn into defaults: e.g. an
            // empty agent port becomes 18789 and an empty timeout 15 seconds. The local port is
            // passed on as parsed, 0 included.
            int.TryParse(TxtPort.Text,       out var sshPort);
            int.TryParse(TxtAgentPort.Text,  out var agentPort);
            int.TryParse(TxtLocalPort.Text,  out var localPort);
            int.TryParse(TxtTimeout.Text,    out var timeoutSecs);

            if (sshPort <= 0 || sshPort > 65535) sshPort = 22;
            if (agentPort <= 0 || agentPort > 65535) agentPort = 18789;
            if (timeoutSecs <= 0) timeoutSecs = 15;

            // Parse tier order
            ConnectionTierKind[] tierOrder = _selectedTpl switch
            {
                TPL_LAN  => new[] { ConnectionTierKind.Lan },
                TPL_MDNS => new[] { ConnectionTierKind.Lan, ConnectionTierKind.SshTunnel },
                _        => new[] { ConnectionTierKind.SshTunnel, ConnectionTierKind.Lan },
            };

            // Override with advanced panel selection
            if (CmbTierOrder.SelectedItem is ComboBoxItem tierItem)
            {
                // A selected advanced option with a known Tag replaces the template's tier order;
                // any other tag, or a null Tag, keeps the template default. For example SSH_ONLY
                // with the LAN template yields just SshTunnel.
                var tag = tierItem.Tag?.ToString();
                tierOrder = tag switch
                {
                    "LAN_ONLY" => new[] { ConnectionTierKind.Lan },
                    "SSH_ONLY" => new[] { ConnectionTierKind.SshTunnel },
                    "SSH_FIRST" => new[] { ConnectionTierKind.SshTunnel, ConnectionTierKind.Lan },
                    _          => tierOrder,
                };
            }

            // Custom and jump templates also use password auth; only the key template switches to
            // a key file.
            var authType = _selectedTpl == TPL_SSH_KEY ? SshAuthType.Key : SshAuthType.Password;

            // Parse jump host
            string? jumpHost = null;
            int jumpPort = 22;
            string? jumpUser = null;
            bool useJump = false;

            // Any non-blank jump host text enables the jump host, whatever template is selected.
            if (!string.IsNullOrWhiteSpace(TxtJumpHost.Text))
            {
                useJump = true;
                var jhRaw = TxtJumpHost.Text.Trim();
                // Support user@host:port format
                int atIdx = jhRaw.LastIndexOf('@');
                // Splits on the last '@', then the last ':'; e.g. 'admin@gw:2222' gives user
                // 'admin', host 'gw', port 2222. Without a port the default 22 stays, and if the
                // text after ':' is not a number the colon stays in the host.
                if (atIdx >= 0) { jumpUser = jhRaw[..atIdx]; jhRaw = jhRaw[(atIdx + 1)..]; }
                int colonIdx = jhRaw.LastIndexOf(':');
                if (colonIdx >= 0 && int.TryParse(jhRaw[(colonIdx + 1)..], out var jp))
                { jumpPort = jp; jhRaw = jhRaw[..colonIdx]; }
                jumpHost = jhRaw;
            }

            // Probe timeouts derive from the one timeout field: 15 seconds gives SSH 15000 ms and
            // agent 20000 ms, while the LAN probe is fixed at 3000 ms. Password is null for key
            // auth and KeyPath null otherwise.
            return new ConnectionRequest
            {
                Host                = TxtHost.Text.Trim(),
                SshPort             = sshPort,
                User                = TxtUser.Text.Trim(),
                AuthType            = authType,
                Password            = _selectedTpl == TPL_SSH_KEY ? null : PwdPassword.Password,
                KeyPath             = _selectedTpl == TPL_SSH_KEY ? TxtKeyPath.Text.Trim() : null,
                AgentPort           = agentPort,
                PreferredLocalPort  = localPort,
                UseJumpHost         = useJump,
                JumpHost            = jumpHost,
                JumpPort            = jumpPort,
                JumpUser            = jumpUser,
                TierOrder           = tierOrder,
                SshProbeTimeoutMs   = timeoutSecs * 1000,
                AgentProbeTimeoutMs = (timeoutSecs + 5) * 1000,
                LanProbeTimeoutMs   = 3000,
                TemplateId          = _selectedTpl,
            };
        }

        // ── Connect (Step 3) ──────────────────────────────────────────────────

        private async Task _StartConnectAsync()
        {
            // Reset per-run state
            _connectDone    = false;
            // Clears the outcome, hides the success and diagnostic panels and all nav buttons so
            // each run starts from a blank step 3; this part runs on the UI thread before the
            // first await.
            _lastResult     = null;
            _lastReport     = null;
            PhaseListPanel.Children.Clear();
            SuccessCard.Visibility = Visibility.Collapsed;
            DiagPanel.Visibility   = Visibility.Collapsed;
            ConnProgressBar.Value  = 0;
            BtnNext.Visibility     = Visibility.Collapsed;
            BtnBack.IsEnabled      = false;
            BtnFinish.Visibility   = Visibility.Collapsed;
            BtnRetry.Visibility    = Visibility.Collapsed;

            ConnectionRequest req;
            try
            {
                // Building reads controls, so it happens here on the UI thread; a failure is
                // logged and shown as the step title, and no connect is attempted.
                req = _BuildRequest();
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(LogTag, $"BuildRequest failed: {ex.Message}");
                TxtStep3Title.Text = "参数构建失败";
                return;
            }

            // mDNS shows a fixed target line since host and user may be empty; others show
            // user@host:port and the agent port.
            TxtConnTarget.Text   = _selectedTpl == TPL_MDNS
                ? "mDNS 自动发现 → Agent"
                : $"{req.User}@{req.Host}:{req.SshPort} → Agent:{req.AgentPort}";
            // Falls back to the custom ID when the request carries no template ID.
            TxtConnTemplate.Text = req.TemplateId ?? TPL_CUSTOM;
            TxtStep3Title.Text   = "正在连接...";

            // A fresh source per run; Back, Cancel and Window_Closing cancel it through the field.
            _connectCts = new CancellationTokenSource();
            var ct = _connectCts.Token;

            // Progress<T> is created on the UI thread, so its callback is posted back there and
            // _OnProgress can touch controls directly.
            var progress = new Progress<ConnectionProgress>(p => _OnProgress(p));

            try
            {
                var orch   = ConnectionOrchestrator.Instance;
                // ConfigureAwait(false) lets the rest resume off the UI thread, so every UI change
                // below goes through Dispatcher.InvokeAsync and checks IsLoaded first.
                var result = await orch.ConnectAsync(req, progress, ct).ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsLoaded) return;
                    _HandleResult(req, result);
                });
            }
            catch (OperationCanceledException)
            {
                // Cancellation counts as a finished attempt with no result, so _GoToStep shows
                // Retry and no Finish.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsLoaded) return;
                    TxtStep3Title.Text = "连接已取消";
                    _connectDone = true;
                    _GoToStep(3);
                });
            }
            catch (Exception ex)
            {
                // Any other exception is logged in full and shown as an internal error, again
                // leaving Retry as the way forward.
                SpryLogger.Instance.Error(LogTag, $"ConnectAsync exception: {ex}");
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsLoaded) return;
                    TxtStep3Title.Text = $"内部错误: {ex.Message}";
                    _connectDone = true;
                    _GoToStep(3);
                });
            }
            finally
            {
                // Takes the source out of the field before disposing, so later Cancel calls
                // through _connectCts find null.
                var cts = _connectCts;
                _connectCts = null;
                cts?.Dispose();
            }
        }

        private void _OnProgress(ConnectionProgress p)
        {
            // Progress may arrive after the window closed; then nothing is added.
            if (!IsLoaded) return;

            // Each report appends one row, so the panel becomes a running log of phases.
            var row = _BuildPhaseRow(p);
            PhaseListPanel.Children.Add(row);

            // Update progress bar
            double pct = p.TotalPhases > 0 ? (double)p.Phase / p.TotalPhases * 100 : 50;
            // The bar tracks Phase over TotalPhases, e.g. phase 2 of 4 gives 50; with TotalPhases
            // 0 it sits at 50.
            ConnProgressBar.Value = pct;

            TxtStep3Title.Text = p.IsError
                ? "连接中（遇到错误）..."
                : "正在连接...";
        }

        private FrameworkElement _BuildPhaseRow(ConnectionProgress p)
        {
            // An error row gets a cross in red, the final phase (Phase equal to TotalPhases) a
            // check, any other phase a waiting mark.
            var icon = p.IsError ? "❌" : p.Phase == p.TotalPhases ? "✅" : "⏳";
            var color = p.IsError
                ? Color.FromRgb(244, 67, 54)
                : Color.FromRgb(144, 202, 249);

            var border = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(15, 52, 96)),
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(10, 6, 10, 6),
                Margin          = new Thickness(0, 0, 0, 4),
            };

            var dock = new DockPanel();

            var tierBorder = new Border
            {
                Background   = new SolidColorBrush(Color.FromRgb(1, 87, 155)),
                CornerRadius = new CornerRadius(3),
                Padding      = new Thickness(4, 1, 4, 1),
                Margin       = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            tierBorder.Child = new TextBlock
            {
                Text       = p.Tier.ToString(),
                FontSize   = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(129, 212, 250)),
            };
            dock.Children.Add(tierBorder);
            dock.Children.Add(new TextBlock
            {
                Text              = $"{icon}  {p.Message}",
                FontSize          = 12,
                Foreground        = new SolidColorBrush(color),
                VerticalAlignment = VerticalAlignment.Center,
            });

            border.Child = dock;
            return border;
        }

        private void _HandleResult(ConnectionRequest req, ConnectionResult result)
        {
            // Records the result, marks the run done and fills the bar before analysis, and builds
            // a diagnostic report for success and failure alike so _lastReport is set either way.
            _lastResult = result;
            // LastRequest is set on every completed result, success or not, so callers can see
            // what was tried even when FinalResult stays null.
            LastRequest = req;
            _connectDone = true;
            ConnProgressBar.Value = 100;

            _lastReport = DiagnosticEngine.Analyse(req, result);

            if (result.Success)
            {
                TxtStep3Title.Text = "连接成功 ✅";
                SuccessCard.Visibility = Visibility.Visible;
                TxtResultAgentUrl.Text  = result.AgentApiUrl;
                TxtResultTier.Text      = result.WinningTier?.ToString() ?? "—";
                TxtResultLocalPort.Text = result.LocalPort > 0
                    ? result.LocalPort.ToString()
                    : "（直连，无隧道）";
                ConnProgressBar.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else
            {
                TxtStep3Title.Text = "连接失败 ❌";
                DiagPanel.Visibility = Visibility.Visible;

                // Picks the finding with the highest Severity value; among equal severities the
                // earliest in the list wins, since the ordering is stable.
                var topFinding = _lastReport.Findings
                    .OrderByDescending(f => (int)f.Severity)
                    .FirstOrDefault();

                if (topFinding != null)
                {
                    TxtDiagTitle.Text       = $"错误 {topFinding.CodeLabel} — {topFinding.Summary}";
                    TxtDiagSummary.Text     = topFinding.Summary;
                    TxtDiagCause.Text       = topFinding.RootCause;
                    TxtDiagSuggestions.Text = string.Join("\n", topFinding.Suggestions);
                    TxtDiagTechDetail.Text  = topFinding.TechnicalDetail ?? "（无额外技术信息）";
                }
                else
                {
                    // Without findings only the title and cause are written; summary, suggestions
                    // and detail keep whatever text they already held.
                    TxtDiagTitle.Text   = "连接失败 — 未知原因";
                    TxtDiagCause.Text   = "无法获取错误详情";
                }

                ConnProgressBar.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }

            // Runs after _connectDone and _lastResult are set, so it shows Finish or Retry for
            // this outcome.
            _GoToStep(3);
        }

        /// <summary>
        /// async void because it is an event handler; the button is disabled during export so
        /// exports cannot overlap, and re-enabled in finally.
        /// </summary>
        private async void BtnExportReport_Click(object sender, RoutedEventArgs e)
        {
            if (_lastReport == null) return;

            BtnExportReport.IsEnabled = false;
            try
            {
                // The continuation may run off the UI thread, so the message boxes and the
                // re-enable go through the Dispatcher.
                var path = await _lastReport.ExportToFileAsync().ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsLoaded) return;
                    MessageBox.Show(
                        $"诊断报告已导出至：\n{path}",
                        "导出成功",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                });
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsLoaded) return;
                    MessageBox.Show(
                        $"导出失败：{ex.Message}",
                        "导出错误",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                });
            }
            finally
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsLoaded) return;
                    BtnExportReport.IsEnabled = true;
                });
            }
        }

        // ── Cleanup ───────────────────────────────────────────────────────────

        private void _ClearSensitiveData()
        {
            // Only the password box is wiped; key path and the other fields stay.
            PwdPassword.Password = string.Empty;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancels any in-flight run and clears the password before the window goes away.
            _connectCts?.Cancel();
            _connectCts?.Dispose();
            // Nulled after disposal so the connect task's finally block finds null and does not
            // dispose it again.
            _connectCts = null;
            _ClearSensitiveData();
        }
    }
}
