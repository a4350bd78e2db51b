/*
 * Runs a three-step pairing wizard for TT-Net peers in a WPF window: pick a node, confirm a PIN,
 * then optionally rename the paired node. Node cards come from the peer registry at startup, from
 * discovery events and from manual IP entry. Event-bus handlers and button clicks move the window
 * between steps by way of GoToStep, and `_currentStep` gates which events still change the UI.
 * `_selectedNode` is the node that PIN confirmation, rejection, cancel and expiry act on. The PIN
 * countdown timer and scan cancellation source are per-window state, torn down on close together
 * with the bus subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Security;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// TT-Net 三步配对向导。
/// 步骤1：局域网扫描 → 选择目标节点
/// 步骤2：发起配对 → 确认 PIN
/// 步骤3：配对成功 → 设置别名
/// </summary>
public partial class TTNetPairingWindow : Window
{
    /// <summary>
    /// Prefix passed to every log call from this window.
    /// </summary>
    private const string Tag = "[TTNetPairingWindow]";

    // ── 颜色常量 ─────────────────────────────────────────────────

    private static readonly SolidColorBrush BrushOnline      = new(Color.FromRgb(0x4C, 0xAF, 0x50));
    private static readonly SolidColorBrush BrushPairing     = new(Color.FromRgb(0x21, 0x96, 0xF3));
    private static readonly SolidColorBrush BrushDiscovered  = new(Color.FromRgb(0xFF, 0xC1, 0x07));
    private static readonly SolidColorBrush BrushOffline     = new(Color.FromRgb(0x60, 0x60, 0x80));
    private static readonly SolidColorBrush BrushSuccess     = new(Color.FromRgb(0x4C, 0xAF, 0x50));

    // ── 状态 ─────────────────────────────────────────────────────

    private int _currentStep = 1;
    /// <summary>
    /// Target of confirm, reject, cancel and PIN expiry; replaced by SelectNode, by a manual
    /// connect, or by an incoming non-auto-trust pairing request.
    /// </summary>
    private DiscoveredNodeVm? _selectedNode;
    /// <summary>
    /// Set only by OnPairingCompleted; BtnFinish_Click saves an alias only when this is non-null,
    /// and compares the alias against `_pairedName`.
    /// </summary>
    private string? _pairedTtid;
    private string? _pairedName;

    /// <summary>
    /// Recreated by each StartPinCountdown; ticks once per second and counts `_pinRemainingSeconds`
    /// down to zero.
    /// </summary>
    private DispatcherTimer? _pinTimer;
    private int _pinRemainingSeconds;

    /// <summary>
    /// Replaced on every scan click after the previous one is cancelled; cancelled and disposed in
    /// CleanupTimerAndScan.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    // ── 事件订阅 ──────────────────────────────────────────────────

    private readonly List<IDisposable> _subscriptions = new();

    /// <summary>
    /// Subscribes before loading known nodes, so discovery events that arrive during the deferred
    /// load still add cards; AddOrUpdateNodeCard dedupes by TTID either way.
    /// </summary>
    public TTNetPairingWindow()
    {
        InitializeComponent();
        SubscribeToEvents();
        LoadKnownNodesAsync();
        // Shows the local capability bitmask as four uppercase hex digits, e.g. a value of 5
        // displays as "0x0005".
        TxtCapFlags.Text = $"0x{TTNetFacade.Instance.LocalCapabilityFlags:X4}";
    }

    /// <summary>
    /// Stops the PIN timer and any running scan first, then disposes every bus subscription so no
    /// handler touches this window's controls after it has closed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        CleanupTimerAndScan();
        foreach (var d in _subscriptions) d.Dispose();
        _subscriptions.Clear();
        base.OnClosed(e);
    }

    /// <summary>预选目标节点（按 TTID 或 IP）。</summary>
    public void PresetTarget(string ttid, string? ip)
    {
        // 优先按 TTID 查注册表
        if (!string.IsNullOrEmpty(ttid))
        {
            // A registry hit puts a card in the list and selects it; the IP fallback below only
            // runs when the TTID is empty or unknown.
            var node = TTPeerRegistry.Instance.GetByTtid(ttid);
            if (node != null)
            {
                // IP falls back from the last known address to the first recorded address, then to
                // the caller's IP, then to an empty string. IsPaired relies on the enum ordering,
                // so any state at or past Paired counts as paired.
                var vm = new DiscoveredNodeVm
                {
                    Ttid        = node.Ttid,
                    DisplayName = node.DisplayName,
                    IpAddress   = node.LastKnownIp ?? node.IpAddresses.FirstOrDefault() ?? ip ?? string.Empty,
                    Port        = node.TtNetPort,
                    Source      = "Canvas",
                    IsPaired    = node.State >= TTNodeState.Paired,
                    RttMs       = node.RttMs
                };
                AddOrUpdateNodeCard(vm);
                SelectNode(vm);
                BtnStep1Next.IsEnabled = true;
                SetStatus($"已选中节点 [{node.DisplayName}]，点击「下一步」重新配对。");
                return;
            }
        }

        // IP 兜底：预填手动输入框
        if (!string.IsNullOrEmpty(ip))
        {
            // Only pre-fills the manual panel; the user still has to press connect, which then
            // builds a "manual-" node.
            TxtManualIp.Text = ip;
            ManualIpPanel.Visibility = Visibility.Visible;
            SetStatus($"请确认 IP [{ip}] 后点击「连接」。");
        }
    }

    // ── 初始化 ───────────────────────────────────────────────────

    private void SubscribeToEvents()
    {
        // Each handler is queued to the window's dispatcher because it updates controls; the
        // returned disposables are kept so OnClosed can unsubscribe.
        _subscriptions.Add(TTNetEventBus.Instance.Subscribe<NodeDiscoveredEvent>(e =>
            Dispatcher.InvokeAsync(() => OnNodeDiscovered(e))));

        _subscriptions.Add(TTNetEventBus.Instance.Subscribe<PairingRequestedEvent>(e =>
            Dispatcher.InvokeAsync(() => OnPairingRequested(e))));

        _subscriptions.Add(TTNetEventBus.Instance.Subscribe<PairingCompletedEvent>(e =>
            Dispatcher.InvokeAsync(() => OnPairingCompleted(e))));

        _subscriptions.Add(TTNetEventBus.Instance.Subscribe<PairingFailedEvent>(e =>
            Dispatcher.InvokeAsync(() => OnPairingFailed(e))));
    }

    /// <summary>
    /// async void so the constructor can start it without awaiting; Task.Yield lets the constructor
    /// finish before the registry is read.
    /// </summary>
    private async void LoadKnownNodesAsync()
    {
        await Task.Yield();
        // Removed and Blocked peers are excluded; a peer with no known address shows "—" instead
        // of an IP.
        var known = TTPeerRegistry.Instance.GetAll()
            .Where(n => n.State != TTNodeState.Removed && n.State != TTNodeState.Blocked)
            .Select(n => new DiscoveredNodeVm
            {
                Ttid        = n.Ttid,
                DisplayName = n.DisplayName,
                IpAddress   = n.LastKnownIp ?? n.IpAddresses.FirstOrDefault() ?? "—",
                Port        = n.TtNetPort,
                Source      = "Registry",
                IsPaired    = n.State >= TTNodeState.Paired,
                RttMs       = n.RttMs
            });

        foreach (var vm in known)
            AddOrUpdateNodeCard(vm);

        UpdateStep1Status();
    }

    // ── 步骤1 事件处理 ────────────────────────────────────────────

    private void BtnScan_Click(object sender, RoutedEventArgs e)
    {
        // Cancels a scan still in progress before starting a new one, so only the latest scan owns
        // `_scanCts`.
        _scanCts?.Cancel();
        _scanCts = new CancellationTokenSource();

        BtnScan.IsEnabled = false;
        ScanProgress.Visibility = Visibility.Visible;
        ScanHint.Visibility = Visibility.Collapsed;
        SetStatus("正在扫描局域网 TT 节点…");

        // The scan runs off the UI thread; cancellation is swallowed silently, other errors are
        // only logged, and the finally block always re-enables the scan button on the dispatcher.
        _ = Task.Run(async () =>
        {
            try
            {
                await TTNetFacade.Instance.TriggerDiscoveryScanAsync(_scanCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { /* 用户取消 */ }
            catch (Exception ex)
            {
                SpryLogger.Warning(Tag, $"Discovery scan error: {ex.Message}");
            }
            finally
            {
                Dispatcher.InvokeAsync(() =>
                {
                    BtnScan.IsEnabled = true;
                    ScanProgress.Visibility = Visibility.Collapsed;
                    // The reported count is every card in the list, including known registry
                    // nodes, not only nodes found by this scan.
                    SetStatus($"扫描完成，发现 {CountNodeCards()} 个节点。");
                });
            }
        }, _scanCts.Token);
    }

    private void BtnManualAdd_Click(object sender, RoutedEventArgs e)
    {
        ManualIpPanel.Visibility = ManualIpPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void BtnManualConnect_Click(object sender, RoutedEventArgs e)
    {
        var ip = TxtManualIp.Text.Trim();
        // A port that is empty or not an integer falls back to 57891 without any message.
        var port = int.TryParse(TxtManualPort.Text.Trim(), out var p) ? p : 57891;

        if (string.IsNullOrEmpty(ip))
        {
            SetStatus("请输入目标 IP 地址。");
            return;
        }

        // The synthetic TTID "manual-ip:port" identifies this node for pairing; no card is added,
        // so SelectNode highlights no card for it.
        var vm = new DiscoveredNodeVm
        {
            Ttid        = $"manual-{ip}:{port}",
            DisplayName = $"{ip}:{port}",
            IpAddress   = ip,
            Port        = port,
            Source      = "Manual",
            IsPaired    = false
        };

        SelectNode(vm);
        ManualIpPanel.Visibility = Visibility.Collapsed;
        BtnStep1Next.IsEnabled = true;
        SetStatus($"手动添加：{ip}:{port}，点击「下一步」发起配对。");
    }

    /// <summary>
    /// Does nothing until a node is selected; the button is enabled by SelectNode, PresetTarget and
    /// manual connect.
    /// </summary>
    private void BtnStep1Next_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNode == null) return;

        GoToStep(2);
        InitiatePairing(_selectedNode);
    }

    // ── 步骤2 ────────────────────────────────────────────────────

    private void InitiatePairing(DiscoveredNodeVm target)
    {
        // Resets the step-2 panel: PIN buttons stay disabled until ShowPin reports a PIN, and the
        // placeholder matches FormatPin's empty output.
        PairingTargetName.Text = target.DisplayName;
        PairingTargetIp.Text   = $"{target.IpAddress} : {target.Port}";
        PairingStateDot.Fill   = BrushPairing;
        SetStatus("正在连接目标节点…");
        BtnConfirmPin.IsEnabled = false;
        BtnRejectPin.IsEnabled  = false;
        PinCodeDisplay.Text     = "— — — — — —";

        _ = Task.Run(async () =>
        {
            try
            {
                // Runs on a thread-pool thread; success only updates the status text, and the PIN
                // itself arrives later through the PairingRequested event.
                await TTNetFacade.Instance.InitiatePairingAsync(
                    target.Ttid, target.DisplayName).ConfigureAwait(false);

                // PairingRequested 事件会由 OnPairingRequested 接手更新 UI
                Dispatcher.InvokeAsync(() =>
                    SetStatus($"配对请求已发送，等待 PIN 码…"));
            }
            catch (Exception ex)
            {
                // On failure the step stays at 2 with the dot shown offline; the user leaves
                // through cancel.
                Dispatcher.InvokeAsync(() =>
                {
                    SetStatus($"无法连接目标节点：{ex.Message}");
                    PairingStateDot.Fill = BrushOffline;
                    BtnConfirmPin.IsEnabled = false;
                });
            }
        });
    }

    /// <summary>
    /// Requests are accepted only while on step 1 or 2, so a request arriving on step 3 is ignored.
    /// </summary>
    private void OnPairingRequested(PairingRequestedEvent e)
    {
        // 只处理当前正在配对中的节点（或手动连接的节点）
        if (_currentStep != 1 && _currentStep != 2) return;
        // Auto-trust requests are accepted at once with no PIN and leave the wizard's step and
        // selection untouched.
        if (e.IsAutoTrust)
        {
            // 已有历史配对 → 静默续配，不需要 PIN
            _ = TTNetFacade.Instance.ConfirmPairingAsync(e.Ttid, true);
            return;
        }

        // The incoming peer replaces any earlier selection, so confirm, reject, cancel and expiry
        // all act on the requesting TTID.
        _selectedNode = new DiscoveredNodeVm
        {
            Ttid        = e.Ttid,
            DisplayName = e.DisplayName,
            Source      = "Incoming"
        };

        GoToStep(2);
        PairingTargetName.Text = e.DisplayName;
        // Incoming peers carry no address here, so the first eight TTID characters are shown
        // instead.
        PairingTargetIp.Text   = $"TTID: {SafeShort(e.Ttid)}…";
        PairingStateDot.Fill   = BrushPairing;

        ShowPin(e.Ttid);
        StartPinCountdown(e.ExpiresAt);
        SetStatus("收到配对请求，请确认 PIN 码一致后点击「确认配对」。");
    }

    /// <summary>
    /// The confirm button is enabled only when the pairing service returns a PIN for this peer;
    /// reject is always available.
    /// </summary>
    private void ShowPin(string peerTtid)
    {
        var pin = TTPairingService.Instance.GetDisplayPin(peerTtid);
        PinCodeDisplay.Text     = FormatPin(pin);
        BtnConfirmPin.IsEnabled = pin != null;
        BtnRejectPin.IsEnabled  = true;
    }

    /// <summary>
    /// expiresAt is compared with UtcNow, so it must be in UTC. Fractions are truncated and the
    /// floor is one second: an expiry 30.7 s away gives 30, and an already past expiry still gives
    /// 1 so the bar is valid.
    /// </summary>
    private void StartPinCountdown(DateTime expiresAt)
    {
        _pinRemainingSeconds = Math.Max(1, (int)(expiresAt - DateTime.UtcNow).TotalSeconds);
        PinExpiryBar.Maximum = _pinRemainingSeconds;
        PinExpiryBar.Value   = _pinRemainingSeconds;
        PinExpiryLabel.Text  = $"PIN 有效期：{_pinRemainingSeconds} 秒";

        // The previous timer is stopped before a new one is created, so two countdowns never tick
        // together.
        _pinTimer?.Stop();
        _pinTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _pinTimer.Tick += PinTimer_Tick;
        _pinTimer.Start();
    }

    /// <summary>
    /// When the count reaches zero the timer stops, the PIN is blanked and a rejection is sent for
    /// the selected node; the step stays at 2.
    /// </summary>
    private void PinTimer_Tick(object? sender, EventArgs e)
    {
        _pinRemainingSeconds--;
        PinExpiryBar.Value  = Math.Max(0, _pinRemainingSeconds);
        PinExpiryLabel.Text = $"PIN 有效期：{_pinRemainingSeconds} 秒";

        if (_pinRemainingSeconds <= 0)
        {
            _pinTimer?.Stop();
            SetStatus("PIN 已过期。请重新发起配对。");
            BtnConfirmPin.IsEnabled = false;
            PinCodeDisplay.Text = "已过期";
            PinExpiryLabel.Text = "PIN 已失效";

            if (_selectedNode != null)
                _ = TTNetFacade.Instance.ConfirmPairingAsync(_selectedNode.Ttid, false);
        }
    }

    /// <summary>
    /// Only sends the confirmation; moving to step 3 happens when PairingCompleted arrives, and a
    /// failure comes back through OnPairingFailed.
    /// </summary>
    private void BtnConfirmPin_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNode == null) return;
        _pinTimer?.Stop();
        BtnConfirmPin.IsEnabled = false;
        BtnRejectPin.IsEnabled  = false;
        SetStatus("正在确认配对…");

        _ = TTNetFacade.Instance.ConfirmPairingAsync(_selectedNode.Ttid, true);
        // 等待 OnPairingCompleted 事件驱动步骤切换
    }

    /// <summary>
    /// The rejection is fire-and-forget; the wizard returns to step 1 without waiting for it.
    /// </summary>
    private void BtnRejectPin_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNode == null) return;
        _pinTimer?.Stop();
        SetStatus("已拒绝配对请求。");
        _ = TTNetFacade.Instance.ConfirmPairingAsync(_selectedNode.Ttid, false);
        GoToStep(1);
    }

    /// <summary>
    /// Sends a rejection only when a node is selected, then always returns to step 1.
    /// </summary>
    private void BtnCancelPairing_Click(object sender, RoutedEventArgs e)
    {
        _pinTimer?.Stop();
        if (_selectedNode != null)
            _ = TTNetFacade.Instance.ConfirmPairingAsync(_selectedNode.Ttid, false);
        GoToStep(1);
    }

    // ── 步骤3 ────────────────────────────────────────────────────

    private void OnPairingCompleted(PairingCompletedEvent e)
    {
        // Runs whatever the current step is; stores the TTID and name that BtnFinish_Click later
        // uses for the alias.
        _pinTimer?.Stop();
        _pairedTtid = e.Ttid;
        _pairedName = e.DisplayName;

        // 显示配对结果
        PairedNodeInfo.Text = $"已与「{e.DisplayName}」建立受信任连接";
        // Pre-filled with the display name, so leaving it unchanged saves nothing.
        TxtAlias.Text       = e.DisplayName;

        // 能力摘要
        var peer = TTPeerRegistry.Instance.GetByTtid(e.Ttid);
        // The capability summary stays as it was when the peer is not in the registry.
        if (peer != null)
            PairedCapSummary.Text = BuildCapSummary(peer.Capabilities.CapabilityFlags);

        GoToStep(3);
        SetStatus("配对成功！");
    }

    /// <summary>
    /// The timer stops on any failure, but the step-2 panel is updated only while on step 2.
    /// </summary>
    private void OnPairingFailed(PairingFailedEvent e)
    {
        _pinTimer?.Stop();
        if (_currentStep == 2)
        {
            SetStatus($"配对失败：{FriendlyErrorCode(e.ReasonCode)}");
            BtnConfirmPin.IsEnabled = false;
            BtnRejectPin.IsEnabled  = false;
            PairingStateDot.Fill    = BrushOffline;
            PinCodeDisplay.Text     = "✕ 失败";
        }
    }

    private void BtnViewPaired_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Saves the alias only when it is non-empty after trimming and differs from the paired name;
    /// the window closes only after the save has been awaited.
    /// </summary>
    private async void BtnFinish_Click(object sender, RoutedEventArgs e)
    {
        // 保存别名
        if (_pairedTtid != null)
        {
            var alias = TxtAlias.Text.Trim();
            if (!string.IsNullOrEmpty(alias) && alias != _pairedName)
            {
                await TTNetConfigStore.Instance.SetNodeAliasAsync(_pairedTtid, alias);
                SpryLogger.Instance.Info(Tag, $"Alias saved for {SafeShort(_pairedTtid)}…: \"{alias}\"");
            }
        }
        Close();
    }

    // ── 高级配置 ─────────────────────────────────────────────────

    private void BtnToggleAdvanced_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the advanced panel and swaps the arrow on the button label to match.
        var visible = AdvancedPanel.Visibility == Visibility.Visible;
        AdvancedPanel.Visibility      = visible ? Visibility.Collapsed : Visibility.Visible;
        BtnToggleAdvanced.Content     = visible ? "▾ 高级配置" : "▴ 高级配置";
    }

    // ── 拖拽 ─────────────────────────────────────────────────────

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Single clicks on the title bar drag the window; double clicks are ignored here.
        if (e.ClickCount == 1) DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // ── 辅助：节点卡片管理 ──────────────────────────────────────────

    private void OnNodeDiscovered(NodeDiscoveredEvent e)
    {
        // The registry is checked only to mark paired state and reuse RTT; a node absent from it
        // has IsPaired false, because the lifted comparison on null is false, and RTT 0, which
        // hides the RTT badge.
        var existing = TTPeerRegistry.Instance.GetByTtid(e.Ttid);
        var vm = new DiscoveredNodeVm
        {
            Ttid        = e.Ttid,
            DisplayName = e.DisplayName,
            IpAddress   = e.IpAddress,
            Port        = e.Port,
            Source      = e.Source,
            IsPaired    = existing?.State >= TTNodeState.Paired,
            RttMs       = existing?.RttMs ?? 0
        };

        AddOrUpdateNodeCard(vm);
        UpdateStep1Status();
    }

    /// <summary>
    /// Cards are keyed by the TTID stored in each card's Tag; the first matching card is removed
    /// before the rebuilt one is placed, so a TTID has at most one card.
    /// </summary>
    private void AddOrUpdateNodeCard(DiscoveredNodeVm vm)
    {
        ScanHint.Visibility = Visibility.Collapsed;

        // 移除旧卡片
        for (var i = NodeListPanel.Children.Count - 1; i >= 0; i--)
        {
            if (NodeListPanel.Children[i] is FrameworkElement fe &&
                fe.Tag is string tag && tag == vm.Ttid)
            {
                NodeListPanel.Children.RemoveAt(i);
                break;
            }
        }

        // Paired nodes go to the top and others to the bottom, so an updated card can change
        // position.
        var card = BuildNodeCard(vm);
        if (vm.IsPaired)
            NodeListPanel.Children.Insert(0, card);
        else
            NodeListPanel.Children.Add(card);
    }

    /// <summary>
    /// The card's Tag holds the TTID for lookup and counting, while the action button's Tag holds
    /// the whole view model for selection.
    /// </summary>
    private Border BuildNodeCard(DiscoveredNodeVm vm)
    {
        var isPaired = vm.IsPaired;
        var dotColor = isPaired ? BrushOnline : BrushDiscovered;

        // Zero or negative RTT means unknown: the text becomes "—" and the badge below is
        // collapsed.
        var rttText  = vm.RttMs > 0 ? $"{vm.RttMs} ms" : "—";

        var dot = new Ellipse
        {
            Width = 8, Height = 8,
            Fill = dotColor,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var nameBlock = new TextBlock
        {
            Text       = vm.DisplayName,
            Foreground = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xF0)),
            FontSize   = 13,
            FontWeight = FontWeights.SemiBold
        };

        var ipBlock = new TextBlock
        {
            Text      = $"{vm.IpAddress}:{vm.Port}",
            Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0xAA)),
            FontSize  = 11,
            Margin    = new Thickness(0, 2, 0, 0)
        };

        // Known source codes map to short labels; any other source, such as "Canvas" or
        // "Incoming", is shown as is.
        var sourceBlock = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x2E, 0x2E, 0x4E)),
            Padding    = new Thickness(5, 2, 5, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin     = new Thickness(8, 0, 4, 0),
            Child      = new TextBlock
            {
                Text       = vm.Source is "mDNS" ? "mDNS"
                           : vm.Source is "UDP"  ? "UDP"
                           : vm.Source is "Pipe" ? "本机"
                           : vm.Source is "Manual" ? "手动"
                           : vm.Source is "Registry" ? "已知"
                           : vm.Source,
                Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x99)),
                FontSize   = 10
            }
        };

        var rttBlock = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x2E, 0x1E)),
            Padding    = new Thickness(5, 2, 5, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Margin     = new Thickness(0, 0, 0, 0),
            Visibility = vm.RttMs > 0 ? Visibility.Visible : Visibility.Collapsed,
            Child      = new TextBlock
            {
                Text       = rttText,
                Foreground = RttColor(vm.RttMs),
                FontSize   = 10
            }
        };

        var actionBtn = new Button
        {
            Content    = isPaired ? "重新配对" : "选择",
            Padding    = new Thickness(12, 4, 12, 4),
            FontSize   = 11,
            Cursor     = System.Windows.Input.Cursors.Hand,
            Background = isPaired
                ? new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x35))
                : new SolidColorBrush(Color.FromRgb(0x5E, 0x6A, 0xD2)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Tag        = vm
        };
        actionBtn.Click += NodeSelectBtn_Click;

        var infoStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        infoStack.Children.Add(sourceBlock);
        infoStack.Children.Add(rttBlock);
        infoStack.Children.Add(new FrameworkElement { Width = 8 });
        infoStack.Children.Add(actionBtn);

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(nameBlock);
        textStack.Children.Add(ipBlock);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(dot,       0);
        Grid.SetColumn(textStack, 1);
        Grid.SetColumn(infoStack, 2);

        grid.Children.Add(dot);
        grid.Children.Add(textStack);
        grid.Children.Add(infoStack);

        var card = new Border
        {
            Tag         = vm.Ttid,
            Background  = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x2E)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x2E, 0x3E)),
            BorderThickness = new Thickness(1),
            Margin      = new Thickness(0, 0, 0, 6),
            Padding     = new Thickness(12, 10, 12, 10),
            Cursor      = System.Windows.Input.Cursors.Hand,
            Child       = grid
        };

        card.MouseEnter += (_, _) =>
        {
            card.BorderBrush = new SolidColorBrush(Color.FromRgb(0x5E, 0x6A, 0xD2));
            card.Background  = new SolidColorBrush(Color.FromRgb(0x22, 0x22, 0x3A));
        };
        // Leaving the card restores the highlighted border only when this card's TTID is the
        // current selection.
        card.MouseLeave += (_, _) =>
        {
            var sel = _selectedNode?.Ttid == vm.Ttid;
            card.BorderBrush = sel
                ? new SolidColorBrush(Color.FromRgb(0x5E, 0x6A, 0xD2))
                : new SolidColorBrush(Color.FromRgb(0x2E, 0x2E, 0x3E));
            card.Background  = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x2E));
        };

        return card;
    }

    /// <summary>
    /// Reads the view model from the button's Tag set in BuildNodeCard.
    /// </summary>
    private void NodeSelectBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is DiscoveredNodeVm vm)
            SelectNode(vm);
    }

    /// <summary>
    /// Recolors every card border so only the card whose TTID matches the selection is highlighted.
    /// </summary>
    private void SelectNode(DiscoveredNodeVm vm)
    {
        _selectedNode = vm;

        // 刷新所有卡片选中高亮
        foreach (var child in NodeListPanel.Children)
        {
            if (child is Border b && b.Tag is string ttid)
            {
                var selected = ttid == vm.Ttid;
                b.BorderBrush = selected
                    ? new SolidColorBrush(Color.FromRgb(0x5E, 0x6A, 0xD2))
                    : new SolidColorBrush(Color.FromRgb(0x2E, 0x2E, 0x3E));
            }
        }

        BtnStep1Next.IsEnabled = true;
        SetStatus($"已选择：{vm.DisplayName}（{vm.IpAddress}:{vm.Port}）");
    }

    // ── 辅助：步骤切换 ───────────────────────────────────────────

    private void GoToStep(int step)
    {
        // Exactly one of the three panels is visible after this call.
        _currentStep = step;

        PanelStep1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
        PanelStep2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
        PanelStep3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;

        UpdateStepIndicator(step);
    }

    /// <summary>
    /// Step 1 is active only on step 1 and done afterwards; steps 2 and 3 are pending before they
    /// are reached; labels brighten once their step is reached, so step 1's label is always bright.
    /// </summary>
    private void UpdateStepIndicator(int currentStep)
    {
        // Step 1 circle
        Step1Circle.Style = currentStep == 1
            ? (Style)Resources["StepIndicatorActive"]
            : (Style)Resources["StepIndicatorDone"];
        Step1Label.Foreground = currentStep >= 1
            ? new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xCC))
            : new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x77));

        // Step 2
        Step2Circle.Style = currentStep < 2
            ? (Style)Resources["StepIndicatorPending"]
            : currentStep == 2
                ? (Style)Resources["StepIndicatorActive"]
                : (Style)Resources["StepIndicatorDone"];
        Step2Label.Foreground = currentStep >= 2
            ? new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xCC))
            : new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x77));

        // Step 3
        Step3Circle.Style = currentStep < 3
            ? (Style)Resources["StepIndicatorPending"]
            : (Style)Resources["StepIndicatorActive"];
        Step3Label.Foreground = currentStep >= 3
            ? new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xCC))
            : new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x77));
    }

    // ── 辅助：状态栏 ───────────────────────────────────────────

    private void SetStatus(string msg)
    {
        StatusBar.Text = msg;
    }

    /// <summary>
    /// Shows the card count, or clears the text when there are no cards.
    /// </summary>
    private void UpdateStep1Status()
    {
        var count = CountNodeCards();
        Step1Status.Text = count > 0 ? $"已发现 {count} 个节点" : string.Empty;
    }

    /// <summary>
    /// Counts only Borders whose Tag is a string, which are the node cards built by BuildNodeCard.
    /// </summary>
    private int CountNodeCards() =>
        NodeListPanel.Children.OfType<Border>().Count(b => b.Tag is string);

    // ── 辅助：工具方法 ───────────────────────────────────────────

    private void CleanupTimerAndScan()
    {
        _pinTimer?.Stop();
        _pinTimer = null;
        _scanCts?.Cancel();
        _scanCts?.Dispose();
        _scanCts = null;
    }

    /// <summary>
    /// Returns the first eight characters, or the whole TTID when it is shorter.
    /// </summary>
    private static string SafeShort(string ttid)
        => ttid.Length >= 8 ? ttid[..8] : ttid;

    /// <summary>格式化 PIN 显示：12345678 → "12 34 56 78"</summary>
    private static string FormatPin(string? pin)
    {
        // Null or empty gives the same placeholder InitiatePairing shows. Six or more characters
        // are split into Length/2 pairs: "123456" becomes "12 34 56", and a seven-character PIN
        // shows only its first three pairs. Shorter PINs are shown unchanged.
        if (string.IsNullOrEmpty(pin)) return "— — — — — —";
        // 6 位及以上：每2位一组
        if (pin.Length >= 6)
            return string.Join(" ", Enumerable.Range(0, pin.Length / 2).Select(i => pin.Substring(i * 2, 2)));
        return pin;
    }

    /// <summary>
    /// Bands: up to 30 ms, up to 100 ms, then anything higher; 45 ms falls in the second band.
    /// </summary>
    private static SolidColorBrush RttColor(int rttMs) =>
        rttMs <= 30             ? new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50))
        : rttMs <= 100          ? new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07))
        :                         new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36));

    /// <summary>
    /// The long is cast straight to the flags enum, and only the four listed flags are reported;
    /// with none set, only the heartbeat text is returned.
    /// </summary>
    private static string BuildCapSummary(long capFlags)
    {
        var flags = (TTNodeCapabilityFlags)capFlags;
        var parts = new List<string>();
        if (flags.HasFlag(TTNodeCapabilityFlags.SupportsScreenMigration)) parts.Add("支持跨屏迁移");
        if (flags.HasFlag(TTNodeCapabilityFlags.SupportsParamSync))        parts.Add("支持参数同步");
        if (flags.HasFlag(TTNodeCapabilityFlags.SupportsFMates))           parts.Add("FMates 社交");
        if (flags.HasFlag(TTNodeCapabilityFlags.IsMultiMonitor))           parts.Add("多显示器");
        return parts.Count > 0 ? "已建立心跳连接 · " + string.Join(" · ", parts) : "已建立心跳连接";
    }

    /// <summary>
    /// Known reason codes get localized text; any other code is shown raw.
    /// </summary>
    private static string FriendlyErrorCode(string code) => code switch
    {
        "USER_REJECTED" => "对方已拒绝",
        "PIN_MISMATCH"  => "PIN 码不匹配",
        "TIMEOUT"       => "配对超时",
        "ECDH_FAILED"   => "密钥交换失败",
        _               => code
    };
}
