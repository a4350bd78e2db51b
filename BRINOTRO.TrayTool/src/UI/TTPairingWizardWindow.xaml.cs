/*
 * A singleton WPF window walks the user through pairing with a network node in five panels: pick
 * or add a peer, connect, compare PINs, set a nickname, and done. Loaded subscribes to four
 * TTNetEventBus events, and Closed disposes those subscriptions. Events arrive on other threads
 * and are marshalled onto the Dispatcher, where _isWindowAlive drops late callbacks after the
 * window has closed. The wizard seldom advances on its own: InitiateForPeer and the button
 * handlers start pairing work in the background, and the PairingRequested, Completed and Failed
 * events move the panels through GoToStep. Fields such as _activePeerTtid and _currentStep carry
 * the session between these handlers.
 */
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Security;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace BRINOTRO.TrayTool.UI
{
    public partial class TTPairingWizardWindow : Window
    {
        private const string Tag = "[PairingWizard]";
        /// <summary>
        /// Holds the single open wizard; ShowWindowForPeer reuses it and Window_Closed clears it
        /// only when it still points at the closing window.
        /// </summary>
        private static TTPairingWizardWindow? _instance;
        /// <summary>
        /// Kept as an int (1 alive, 0 closed) so Interlocked and Volatile can set and read it from
        /// any thread; every dispatched callback checks it before touching controls.
        /// </summary>
        private int _isWindowAlive = 1;

        // ── 单例入口 ──────────────────────────────────────────────
        public static void ShowWindow()
        {
            ShowWindowForPeer(null);
        }

        /// <summary>
        /// 打开向导并直接聚焦到指定 TTID 对应的目标节点。
        /// 如果 ttid 为 null 则打开通用发现页。
        /// </summary>
        public static void ShowWindowForPeer(string? ttid)
        {
            // A window that was closed is no longer loaded, so a fresh instance is created instead
            // of reshowing the dead one.
            if (_instance == null || !_instance.IsLoaded)
            {
                _instance = new TTPairingWizardWindow();
            }
            _instance.Show();
            _instance.Activate();
            _instance.Focus();

            // Calls InitiateForPeer with an empty display name, so the status text falls back to
            // showing the raw ttid.
            if (ttid != null)
                _instance.InitiateForPeer(ttid);
        }

        // ── 向导步骤 ──────────────────────────────────────────────
        private int _currentStep = 1;
        private string? _activePeerTtid;
        private string? _activePeerName;
        private string? _activePairingPin;
        /// <summary>
        /// Fallback countdown length in seconds; OnPairingRequested replaces it with the time left
        /// before the request expires.
        /// </summary>
        private int _pinSecondsLeft = 120;
        private CancellationTokenSource? _wizardCts;
        private DispatcherTimer? _pinTimer;

        /// <summary>
        /// Bound to PeerListView, so it must only be changed on the UI thread; all shown writers
        /// run there or inside Dispatcher.InvokeAsync.
        /// </summary>
        private readonly ObservableCollection<DiscoveredPeerVm> _discoveredPeers = new();

        public TTPairingWizardWindow()
        {
            InitializeComponent();
            PeerListView.ItemsSource = _discoveredPeers;
        }

        // ── 窗口生命周期 ──────────────────────────────────────────
        private IDisposable? _subDiscovered;
        private IDisposable? _subPairingRequested;
        private IDisposable? _subPairingCompleted;
        private IDisposable? _subPairingFailed;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The returned IDisposable handles are kept so Window_Closed can dispose them; the
            // handlers can be called from non-UI threads.
            _subDiscovered       = TTNetEventBus.Instance.Subscribe<NodeDiscoveredEvent>(OnNodeDiscovered);
            _subPairingRequested = TTNetEventBus.Instance.Subscribe<PairingRequestedEvent>(OnPairingRequested);
            _subPairingCompleted = TTNetEventBus.Instance.Subscribe<PairingCompletedEvent>(OnPairingCompleted);
            _subPairingFailed    = TTNetEventBus.Instance.Subscribe<PairingFailedEvent>(OnPairingFailed);

            UpdateStepVisibility(_currentStep);
            // Fire-and-forget; StartScanAsync logs its own exceptions instead of throwing them.
            _ = StartScanAsync();
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            // Cleared first so any callback already queued on the Dispatcher sees the window as
            // dead and returns early.
            Interlocked.Exchange(ref _isWindowAlive, 0);

            _subDiscovered?.Dispose();
            _subPairingRequested?.Dispose();
            _subPairingCompleted?.Dispose();
            _subPairingFailed?.Dispose();
            _subDiscovered       = null;
            _subPairingRequested = null;
            _subPairingCompleted = null;
            _subPairingFailed    = null;

            StopPinTimer();
            _wizardCts?.Cancel();
            _wizardCts?.Dispose();
            _wizardCts = null;
            if (ReferenceEquals(_instance, this))
                _instance = null;
        }

        private async Task StartScanAsync()
        {
            try
            {
                // Rebuilds the list from scratch each time, so rows added by earlier discovery
                // events are dropped until those nodes show up again.
                _discoveredPeers.Clear();

                // 先加载 Registry 中已知节点
                var knownPeers = TTPeerRegistry.Instance.GetAll();
                foreach (var peer in knownPeers)
                {
                    // Only these four states are listed; a peer in any other state, AutoTrusted
                    // included, gets no row.
                    if (peer.State == TTNet.TTNodeState.Discovered ||
                        peer.State == TTNet.TTNodeState.Online    ||
                        peer.State == TTNet.TTNodeState.Paired    ||
                        peer.State == TTNet.TTNodeState.Degraded)
                    {
                        _discoveredPeers.Add(new DiscoveredPeerVm
                        {
                            Ttid        = peer.Ttid,
                            DisplayName = peer.DisplayName,
                            IpPort      = $"{peer.IpAddress}:{peer.Port}",
                            StateColor  = peer.State == TTNet.TTNodeState.Online   ? "#FF4CAF50" :
                                          peer.State == TTNet.TTNodeState.Paired    ? "#FF2196F3" : "#FF9E9E9E",
                            IsPaired    = peer.State == TTNet.TTNodeState.Paired ||
                                          peer.State == TTNet.TTNodeState.AutoTrusted ||
                                          peer.State == TTNet.TTNodeState.Degraded
                        });
                    }
                }

                // Nothing runs after this delay, so continuing off the UI thread touches no
                // controls.
                await Task.Delay(200).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Only the message is logged; the stack trace is discarded.
                SpryLogger.Instance.Error(Tag, "StartScanAsync error: " + ex.Message);
            }
        }

        // ── 事件回调 ──────────────────────────────────────────────
        private void OnNodeDiscovered(NodeDiscoveredEvent e)
        {
            // Removing duplicates happens on the UI thread, so checking and adding cannot race
            // with StartScanAsync or another discovery event.
            Dispatcher.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _isWindowAlive) == 0) return;

                // 去重
                foreach (var existing in _discoveredPeers)
                {
                    // A known ttid updates its row in place; Notify raises change notices so bound
                    // cells repaint, because the collection itself does not change.
                    if (existing.Ttid == e.Ttid)
                    {
                        existing.DisplayName = e.DisplayName;
                        existing.IpPort      = $"{e.IpAddress}:{e.Port}";
                        existing.Notify("DisplayName");
                        existing.Notify("IpPort");
                        return;
                    }
                }
                // Newly seen nodes start grey and unpaired whatever their real state; a later
                // rescan from the registry can recolour them.
                _discoveredPeers.Add(new DiscoveredPeerVm
                {
                    Ttid        = e.Ttid,
                    DisplayName = e.DisplayName,
                    IpPort      = $"{e.IpAddress}:{e.Port}",
                    StateColor  = "#FF9E9E9E",
                    IsPaired    = false,
                });
            });
        }

        private void OnPairingRequested(PairingRequestedEvent e)
        {
            // Checked before dispatching, so requests marked for automatic trust never change the
            // wizard's state.
            if (e.IsAutoTrust) return; // loopback/auto 不弹向导

            Dispatcher.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _isWindowAlive) == 0) return;

                _activePeerTtid  = e.Ttid;
                _activePeerName  = e.DisplayName;

                // A null PIN from the service is shown as four dashes, and the input box is
                // cleared for the new attempt.
                string? pin = TTPairingService.Instance.GetDisplayPin(e.Ttid);
                _activePairingPin = pin;
                PinDisplay.Text   = pin ?? "----";
                PinInputBox.Text  = string.Empty;

                // Truncated seconds until expiry, e.g. 90.7 s left gives 90; an expired or
                // sub-second request (under 1) falls back to 120.
                _pinSecondsLeft = (int)(e.ExpiresAt - DateTime.UtcNow).TotalSeconds;
                if (_pinSecondsLeft < 1) _pinSecondsLeft = 120;
                // Maximum must be set before StartPinTimer, which reads it back to reset the
                // counter.
                PinCountdown.Maximum = _pinSecondsLeft;
                PinCountdown.Value   = _pinSecondsLeft;

                GoToStep(3);
                StartPinTimer();
            });
        }

        private void OnPairingCompleted(PairingCompletedEvent e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _isWindowAlive) == 0) return;
                // With no active peer every completion is accepted; otherwise completions for
                // other ttids are ignored.
                if (_activePeerTtid != null && e.Ttid != _activePeerTtid) return;

                StopPinTimer();

                var peer = TTPeerRegistry.Instance.GetByTtid(e.Ttid);
                // A nickname typed on step 4 takes priority over the name reported by the event.
                DonePeerName.Text    = !string.IsNullOrEmpty(AliasBox.Text) ? AliasBox.Text : e.DisplayName;
                // Ids of 12 or more characters are cut to their first 12 plus an ellipsis, e.g. a
                // 20-char id shows 12 chars and "…"; a 12-char id also gets the ellipsis.
                DoneTtidShort.Text   = e.Ttid.Length >= 12 ? e.Ttid[..12] + "…" : e.Ttid;
                DoneCapabilities.Text = "TTNet 节点";

                GoToStep(5);
            });
        }

        private void OnPairingFailed(PairingFailedEvent e)
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _isWindowAlive) == 0) return;

                // The countdown stops before the ttid filter below, so a failure event for any
                // peer halts it.
                StopPinTimer();

                if (e.Ttid != _activePeerTtid) return;

                MessageBox.Show(
                    "配对失败\n" +
                    $"设备：{e.DisplayName}\n" +
                    $"原因：{e.ReasonCode}" + (e.ReasonDetail != null ? $"\n{e.ReasonDetail}" : ""),
                    "TTNet 配对失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                // Clearing the active peer lets the next PairingCompleted from any ttid pass the
                // filter in OnPairingCompleted.
                _activePeerTtid = null;
                GoToStep(1);
                _ = StartScanAsync();
            });
        }

        // ── 按钮事件 ──────────────────────────────────────────────
        private void BtnPairRow_Click(object sender, RoutedEventArgs e)
        {
            // Each row's Pair button carries its DiscoveredPeerVm in Tag.
            if (sender is System.Windows.Controls.Button btn && btn.Tag is DiscoveredPeerVm vm)
            {
                InitiateForPeer(vm.Ttid, vm.DisplayName);
            }
        }

        /// <summary>
        /// Dot-separated labels of 1 to 63 characters, each starting and ending with a letter or
        /// digit, with hyphens only inside.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _hostnameRegex = new(
            @"^(?:[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?\.)*[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?$",
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        private static bool IsValidIpOrHostname(string input)
        {
            // IPv4 and IPv6 literals are accepted by IPAddress.TryParse before the hostname
            // pattern is tried.
            if (System.Net.IPAddress.TryParse(input, out _)) return true;
            // Caps the whole name at 253 characters, which the per-label regex cannot enforce.
            return input.Length <= 253 && _hostnameRegex.IsMatch(input);
        }

        private void BtnManualAdd_Click(object sender, RoutedEventArgs e)
        {
            var ip = ManualIpBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(ip))
            {
                System.Windows.MessageBox.Show("请输入 IP 地址或主机名。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }
            if (!IsValidIpOrHostname(ip))
            {
                System.Windows.MessageBox.Show(
                    $"「{ip}」不是有效的 IP 地址或主机名。\n\n示例：\n  192.168.1.100（IPv4）\n  fe80::1（IPv6）\n  my-pc.local（主机名）",
                    "格式错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Only publishes the address; step 2 then waits for later events, and nothing here
            // times out.
            TTNetEventBus.Instance.Publish(new ManualPeerAddedEvent(ip));
            ConnectingStatus.Text = $"正在探活 {ip}，等待响应…";
            GoToStep(2);
        }

        private void BtnCancelConnect_Click(object sender, RoutedEventArgs e)
        {
            // The pairing task started by InitiateForPeer runs with CancellationToken.None, so
            // going back does not stop it, and its failure dialog can still appear later.
            _wizardCts?.Cancel();
            GoToStep(1);
        }

        private void BtnConfirmPin_Click(object sender, RoutedEventArgs e)
        {
            string entered = PinInputBox.Text.Trim();
            if (string.IsNullOrEmpty(entered))
            {
                System.Windows.MessageBox.Show("请先输入 PIN 码。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_activePeerTtid == null) return;
            // The ttid is copied into a local so the background call is not affected if the field
            // changes while it runs.
            var ttid = _activePeerTtid;
            // The result is discarded; success or failure comes back only through
            // PairingCompletedEvent or PairingFailedEvent.
            _ = Task.Run(async () => await TTPairingService.Instance.UserConfirmPinAsync(ttid, true, entered).ConfigureAwait(false));
            // Moves on at once without waiting for the service, and the PIN countdown keeps
            // running here, so a timeout can still send the user back to step 1.
            GoToStep(4); // 去填昵称
        }

        private void BtnRejectPin_Click(object sender, RoutedEventArgs e)
        {
            if (_activePeerTtid == null) return;
            var ttid = _activePeerTtid;
            // Rejection sends false with no PIN; the UI returns to step 1 without waiting for the
            // service.
            _ = Task.Run(async () => await TTPairingService.Instance.UserConfirmPinAsync(ttid, false).ConfigureAwait(false));
            StopPinTimer();
            GoToStep(1);
        }

        private void BtnOpenHealth_Click(object sender, RoutedEventArgs e)
        {
            (Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenDiagnostics();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Steps are stepped through by number only, so Back from step 3 returns to the
            // connecting panel.
            if (_currentStep > 1) GoToStep(_currentStep - 1);
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // Step 5 is the last panel, so Next there closes the window.
            if (_currentStep < 5)
                GoToStep(_currentStep + 1);
            else
                Close();
        }

        private void BtnWizardCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // ── 步骤管理 ──────────────────────────────────────────────
        /// <summary>
        /// 从 ContextMenu / 主动发现列表直接进入某个 Peer 的配对流程。
        /// </summary>
        private void InitiateForPeer(string ttid, string displayName = "")
        {
            // These fields are written on the UI thread before the background task starts, and the
            // task only reads its captured parameters.
            _activePeerTtid = ttid;
            _activePeerName = displayName;
            ConnectingStatus.Text = $"正在向 {(string.IsNullOrEmpty(displayName) ? ttid : displayName)} 发起配对请求…";
            GoToStep(2);

            _ = Task.Run(async () =>
            {
                bool hasSession = false;

                // ① 轻量连通性探测：尽量把目标节点变成 NodeDiscovered，让 UI 里有行可点。
                try
                {
                    var tn = TTNetFacade.Instance;
                    // A peer that already has a live connection skips the probe and goes straight
                    // to pairing.
                    hasSession = tn.GetConnectedPeers().Contains(ttid);
                    if (!hasSession)
                    {
                        var knownPeer = TTPeerRegistry.Instance.GetByTtid(ttid);
                        // The address comes from IpAddress, or else from the first entry of
                        // IpAddresses; the port comes from Port, or else from TtNetPort when Port
                        // is not positive.
                        var ip = knownPeer?.IpAddress ?? string.Empty;
                        if (string.IsNullOrEmpty(ip) && knownPeer?.IpAddresses is { Count: > 0 })
                            ip = knownPeer.IpAddresses[0];
                        int port = knownPeer != null
                            ? (knownPeer.Port > 0 ? knownPeer.Port : knownPeer.TtNetPort)
                            : 0;

                        // An unknown peer gets port 0 here, so it skips the probe and goes
                        // straight to InitiatePairingAsync with no connection.
                        if (!string.IsNullOrEmpty(ip) && port > 0)
                        {
                            await Dispatcher.InvokeAsync(() =>
                            {
                                if (Volatile.Read(ref _isWindowAlive) == 0) return;
                                ConnectingStatus.Text = "正在建立连接通道…";
                            });
                            // Publishing a discovery event with source "PairingWizard" also
                            // reaches this window's OnNodeDiscovered, adding or refreshing the row
                            // for the target.
                            TTNetEventBus.Instance.Publish(new NodeDiscoveredEvent(
                                ttid, string.IsNullOrEmpty(displayName) ? ttid : displayName,
                                "PairingWizard", ip, port));

                            // 轮询 HasSessions，最多 8 秒
                            for (int i = 0; i < 16 && !hasSession; i++)
                            {
                                await Task.Delay(500).ConfigureAwait(false);
                                // Checks at most 16 times at 500 ms intervals, about 8 seconds,
                                // stopping as soon as the ttid is connected.
                                hasSession = tn.GetConnectedPeers().Contains(ttid);
                            }
                        }
                    }
                }
                catch
                {
                    // 探测异常不阻断配对流程
                }

                // ② 发起配对
                bool ok = await TTPairingService.Instance.InitiatePairingAsync(
                    ttid, displayName, ct: CancellationToken.None).ConfigureAwait(false);

                // Exceptions from InitiatePairingAsync are not caught, so they end the discarded
                // task and show no dialog; only a false result reaches the user.
                if (!ok)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (Volatile.Read(ref _isWindowAlive) == 0) return;

                        // hasSession picks the message: with a connection the peer likely declined
                        // or timed out, and without one the channel itself failed.
                        MessageBox.Show(
                            hasSession
                                ? "配对请求被拒绝或超时，请在对端确认配对提示。"
                                : "无法与目标设备建立连接通道。请确认对端 TrayTool 已启动且与本机同网段，或先在托盘菜单使用\"一键连接\"。",
                            "配对失败", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        GoToStep(1);
                    });
                }
            });
        }

        private void GoToStep(int step)
        {
            // The only place that changes _currentStep, so the panels, dots and buttons always
            // match it.
            _currentStep = step;
            UpdateStepVisibility(step);
        }

        private void UpdateStepVisibility(int step)
        {
            PanelStep1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            PanelStep2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            PanelStep3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            PanelStep4.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
            PanelStep5.Visibility = step == 5 ? Visibility.Visible : Visibility.Collapsed;

            // 进度点颜色
            var goldBrush    = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF2196F3"));
            var greenBrush   = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF4CAF50"));
            var greyBrush    = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FF404060"));

            // Dots before the current step are green, the current one blue, later ones grey; e.g.
            // step 3 gives green, green, blue, grey, grey. Dot5 is never green.
            Dot1.Fill = step == 1 ? goldBrush : (step > 1 ? greenBrush : greyBrush);
            Dot2.Fill = step == 2 ? goldBrush : (step > 2 ? greenBrush : greyBrush);
            Dot3.Fill = step == 3 ? goldBrush : (step > 3 ? greenBrush : greyBrush);
            Dot4.Fill = step == 4 ? goldBrush : (step > 4 ? greenBrush : greyBrush);
            Dot5.Fill = step == 5 ? goldBrush : greyBrush;

            StepLabel.Text = $"第 {step} 步 / 共 5 步";
            BtnBack.Visibility = step > 1 && step < 5 ? Visibility.Visible : Visibility.Collapsed;
            // Next appears only on steps 4 and 5; the earlier steps move on through events or the
            // buttons inside each panel.
            BtnNext.Visibility = (step == 4 || step == 5) ? Visibility.Visible : Visibility.Collapsed;
            BtnNext.Content    = step == 5 ? "关闭" : "下一步";
        }

        // ── PIN 倒计时 ────────────────────────────────────────────
        private void StartPinTimer()
        {
            // Stopping first ensures only one timer ticks, so a second pairing request does not
            // count down twice as fast.
            StopPinTimer();
            _pinSecondsLeft = (int)PinCountdown.Maximum;
            _pinTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // DispatcherTimer ticks on the UI thread, so controls are updated directly without
            // Dispatcher marshalling.
            _pinTimer.Tick += (_, _) =>
            {
                _pinSecondsLeft--;
                // The bar is clamped at 0 while the counter itself may go below it.
                PinCountdown.Value = Math.Max(0, _pinSecondsLeft);
                if (_pinSecondsLeft <= 0)
                {
                    StopPinTimer();
                    System.Windows.MessageBox.Show("PIN 验证超时，请重新发起配对。", "超时", MessageBoxButton.OK, MessageBoxImage.Warning);
                    GoToStep(1);
                }
            };
            _pinTimer.Start();
        }

        private void StopPinTimer()
        {
            // Safe to call repeatedly; a null timer is skipped and the field is cleared so
            // StartPinTimer builds a new one.
            _pinTimer?.Stop();
            _pinTimer = null;
        }
    }
}
