/*
 * Drives a WPF window for calibrating the local screen against a neighbouring peer's screen. A
 * quick mode sends two fixed right-edge points, and a manual mode collects a chosen number of
 * anchors. Button clicks start, feed and cancel sessions on TTScreenCalibrationService. That
 * service and the TT event bus report back through events, and every handler marshals onto the UI
 * thread before updating text, buttons and the topology canvas. A selected peer id, a session flag
 * and a list of collected anchors are shared between these handlers. Services must be subscribed
 * on load and released on closing, which also clears the single-instance reference.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Sync;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// 屏幕校准窗口 — 快速校准与手动锚点精调
/// </summary>
public partial class ScreenCalibrationWindow : Window
{
    private const string Tag = "[ScreenCalibWin]";
    /// <summary>
    /// Holds the one open window; ShowOrActivate reuses it, and Window_Closing sets it back to null
    /// so the next call builds a fresh window.
    /// </summary>
    private static ScreenCalibrationWindow? _instance;

    // 状态
    private bool _sessionActive = false;
    /// <summary>
    /// An empty string means no peer is selected; SetControlsForIdle reads this to enable or
    /// disable both start buttons.
    /// </summary>
    private string _selectedPeerTtid = "";
    private string _currentEdge = "Right"; // "Right", "Left", "Bottom", "Top"
    /// <summary>
    /// Anchor count passed to a manual session; it defaults to 4 and is set to 2 or 9 by the radio
    /// buttons, while quick sessions always request 2.
    /// </summary>
    private int _anchorCount = 4;
    /// <summary>
    /// Bound to AnchorGrid in the constructor, so clearing or adding rows updates the grid
    /// directly.
    /// </summary>
    private readonly ObservableCollection<AnchorRowVm> _anchorRows = new();

    // 已采集锚点
    private List<CalibrationAnchor> _collectedAnchors = new();

    /// <summary>
    /// A window that has been created but is not yet loaded, or one that has already closed, is
    /// replaced by a new instance rather than activated.
    /// </summary>
    public static void ShowOrActivate()
    {
        if (_instance == null || !_instance.IsLoaded)
        {
            _instance = new ScreenCalibrationWindow();
            _instance.Show();
        }
        else
        {
            _instance.Activate();
        }
    }

    public ScreenCalibrationWindow()
    {
        InitializeComponent();
        // Bound once here; later updates only mutate the same collection and never reassign
        // ItemsSource.
        AnchorGrid.ItemsSource = _anchorRows;
    }

    /// <summary>
    /// Subscribes first so that peer or state changes arriving during the initial refresh are not
    /// missed, then fills the peer list and the connection indicator.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        SubscribeServiceEvents();
        RefreshPeerList();
        RefreshConnectionStatus();
    }

    /// <summary>
    /// Unsubscribing here matters because the service and the bus are singletons that would
    /// otherwise keep this closed window alive and keep calling into it.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        UnsubscribeServiceEvents();
        _instance = null;
    }

    /// <summary>
    /// 节点在线（Online/Degraded）即可校准/拓扑绘制；其余状态排除。
    /// </summary>
    private static bool IsCalibReachable(TTNode p)
        => p.State == TTNodeState.Online || p.State == TTNodeState.Degraded;

    // ─── 服务事件订阅 ─────────────────────────────────────

    private readonly List<IDisposable> _ttSubs = new();

    /// <summary>
    /// Service events and bus events can be raised off the UI thread, so each handler below queues
    /// its work with Dispatcher.InvokeAsync instead of touching controls directly.
    /// </summary>
    private void SubscribeServiceEvents()
    {
        var svc = TTScreenCalibrationService.Instance;
        svc.StateChanged += OnStateChanged;
        svc.LocalAnchorRequested += OnLocalAnchorRequested;
        svc.RemoteMarkerRequested += OnRemoteMarkerRequested;
        svc.CalibrationCompleted += OnCalibrationCompleted;

        // 订阅 TT 事件总线 — 对端上/下线时刷新下拉列表与连接状态
        var bus = BRINOTRO.TrayTool.TTNet.Events.TTNetEventBus.Instance;
        // Only transitions into or out of a reachable state change what the list and canvas show;
        // for example, Stale to Dead is ignored, while Online to Stale triggers a refresh that
        // removes the peer.
        _ttSubs.Add(bus.Subscribe<BRINOTRO.TrayTool.TTNet.Events.NodeStateChangedEvent>(evt =>
        {
            var newState = evt.NewState;
            var oldState = evt.OldState;
            if (newState == TTNodeState.Online || newState == TTNodeState.Degraded ||
                oldState == TTNodeState.Online || oldState == TTNodeState.Degraded)
            {
                // InvokeAsync queues the refresh on the window's dispatcher thread without
                // blocking the bus publisher.
                Dispatcher.InvokeAsync(() =>
                {
                    RefreshPeerList();
                    RefreshConnectionStatus();
                    UpdateTopologyCanvas();
                });
            }
        }));
        // A newly connected peer may already be reachable, so the same three refreshes run as for
        // a state change.
        _ttSubs.Add(bus.Subscribe<BRINOTRO.TrayTool.TTNet.Events.PeerConnectedEvent>(_ =>
        {
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPeerList();
                RefreshConnectionStatus();
                UpdateTopologyCanvas();
            });
        }));
        _ttSubs.Add(bus.Subscribe<BRINOTRO.TrayTool.TTNet.Events.CohortMemberJoinedEvent>(_ =>
        {
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPeerList();
                RefreshConnectionStatus();
                UpdateTopologyCanvas();
            });
        }));
    }

    /// <summary>
    /// Mirrors SubscribeServiceEvents handler for handler; the list is cleared so a later subscribe
    /// cannot dispose the same tokens twice.
    /// </summary>
    private void UnsubscribeServiceEvents()
    {
        var svc = TTScreenCalibrationService.Instance;
        svc.StateChanged -= OnStateChanged;
        svc.LocalAnchorRequested -= OnLocalAnchorRequested;
        svc.RemoteMarkerRequested -= OnRemoteMarkerRequested;
        svc.CalibrationCompleted -= OnCalibrationCompleted;

        foreach (var sub in _ttSubs) sub.Dispose();
        _ttSubs.Clear();
    }

    /// <summary>
    /// Returning to Idle clears the session flag, which stops TopologyCanvas_MouseDown from
    /// reporting clicks.
    /// </summary>
    private void OnStateChanged(object? sender, CalibrationStateChangedEventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            UpdateStateDisplay(e.NewState, e.Message);
            if (e.NewState == CalibrationState.Idle)
                _sessionActive = false;
        });
    }

    /// <summary>
    /// The index is zero-based, so AnchorIndex 0 of 4 displays as "1 / 4"; HighlightNormY 0.5
    /// formatted with P0 shows as "50%". Enabling skip and cancel here is what lets the user leave
    /// a manual anchor step.
    /// </summary>
    private void OnLocalAnchorRequested(object? sender, AnchorCollectRequestEventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            CurrentAnchorLabel.Text = $"当前锚点：{e.AnchorIndex + 1} / {e.TotalAnchors}";
            AnchorStatusText.Text = e.Label;
            AnchorStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x4A, 0x90, 0xD9));
            QuickProgressText.Text = $"请移动鼠标到本机屏幕右边界的 Y≈{e.HighlightNormY:P0} 处，然后点击「提交此锚点」";
            BtnSkipAnchor.IsEnabled = true;
            BtnCancelManual.IsEnabled = true;
        });
    }

    /// <summary>
    /// Shows the peer's request in orange and writes the expected normalized position into the
    /// detail text through ShowClickableOverlay.
    /// </summary>
    private void OnRemoteMarkerRequested(object? sender, AnchorCollectRequestEventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            CurrentAnchorLabel.Text = $"邻机锚点请求：{e.AnchorIndex + 1} / {e.TotalAnchors}";
            AnchorStatusText.Text = "请点击本屏幕上与邻机参考点对应的位置  (" + e.Label + ")";
            AnchorStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00));

            ShowClickableOverlay(e.HighlightNormX, e.HighlightNormY);
        });
    }

    /// <summary>
    /// Resets session state before updating the display, so a new session starts with an empty
    /// anchor list.
    /// </summary>
    private void OnCalibrationCompleted(object? sender, CalibrationCompletedEventArgs e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            _sessionActive = false;
            _collectedAnchors = new List<CalibrationAnchor>();

            var qualityStr = $"{e.Quality:P0}";
            // Quality is a 0..1 fraction: 0.95 gives green, 0.8 gives orange, and 0.6 gives red.
            var colorHex = e.Quality >= 0.9f ? "#4CAF50" : (e.Quality >= 0.7f ? "#FF9800" : "#E53935");
            QualityText.Text = $"● {qualityStr}";
            QualityText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));

            RefreshCalibrationSummary(e.RemoteTtid);
            UpdateTopologyCanvas();
            // The wording depends on e.Success, not on the colour thresholds above.
            QuickProgressText.Text = e.Success
                ? "✓ 校准完成！精度 " + qualityStr + "，数据已自动保存。"
                : "⚠ 校准精度较低（" + qualityStr + "），建议使用「手动精调」重新校准。";

            // A finished calibration gives restore, reset and invalidate something to act on, so
            // all three are enabled.
            BtnRestoreLastCalib.IsEnabled = true;
            BtnResetToAuto.IsEnabled = true;
            BtnInvalidate.IsEnabled = true;

            SetControlsForIdle();
        });
    }

    // ─── 邻机下拉列表 ────────────────────────────────────

    /// <summary>
    /// 刷新邻机列表 — 仅包含「可直连」节点（Online/Degraded），
    /// 排除 Stale/Dead。同时始终展示 Degraded 节点并打 ⚠ 标记。
    /// </summary>
    private void RefreshPeerList()
    {
        // The previous id is captured before Items.Clear, because clearing drops the selection;
        // any SelectionChanged raised then carries no ComboBoxItem and is ignored by the handler.
        var peers = TTPeerRegistry.Instance.GetAll();
        var previousTtid = _selectedPeerTtid;

        PeerComboBox.Items.Clear();

        foreach (var peer in peers.Where(IsCalibReachable))
        {
            // Unnamed peers are shown by the first 8 characters of their Ttid, or the whole Ttid
            // if it is shorter, followed by a warning mark when Degraded.
            var label = peer.State == TTNodeState.Degraded ? " ⚠" : "";
            PeerComboBox.Items.Add(new ComboBoxItem
            {
                Content = $"{(string.IsNullOrEmpty(peer.DisplayName) ? peer.Ttid[..Math.Min(8, peer.Ttid.Length)] : peer.DisplayName)}{label} ({peer.IpAddress})",
                Tag = peer.Ttid
            });
        }

        // Setting SelectedIndex raises PeerComboBox_SelectionChanged, which is what writes
        // _selectedPeerTtid and refreshes the peer details.
        if (PeerComboBox.Items.Count > 0)
        {
            bool reselected = false;
            if (!string.IsNullOrEmpty(previousTtid))
            {
                for (int i = 0; i < PeerComboBox.Items.Count; i++)
                {
                    if (PeerComboBox.Items[i] is ComboBoxItem item &&
                        item.Tag is string ttid &&
                        ttid == previousTtid)
                    {
                        PeerComboBox.SelectedIndex = i;
                        reselected = true;
                        break;
                    }
                }
            }
            // If the previously chosen peer dropped out, the selection falls back to the first
            // reachable peer.
            if (!reselected)
                PeerComboBox.SelectedIndex = 0;
            PeerStatusHint.Text = "";
        }
        else
        {
            // With no items, no SelectionChanged can update the id, so it is cleared here to
            // disable both start buttons.
            _selectedPeerTtid = "";
            SetControlsForIdle();
            PeerStatusHint.Text = "当前无可用邻机，请先确保 Cohort 联机。";
        }
    }

    private void RefreshConnectionStatus()
    {
        // Online + Degraded 均计入「已连接」
        var all = TTPeerRegistry.Instance.GetAll();
        // Each call reads a fresh registry snapshot, so the counts match what RefreshPeerList
        // filtered a moment earlier.
        int online = all.Count(p => p.State == TTNodeState.Online);
        int degraded = all.Count(p => p.State == TTNodeState.Degraded);
        int reachable = online + degraded;

        // Orange appears only when every reachable peer is Degraded; one Online peer among
        // Degraded ones still shows green.
        ConnectionDot.Fill = new SolidColorBrush(reachable > 0
            ? (degraded > 0 && online == 0
                ? Color.FromRgb(0xFF, 0x98, 0x00)   // 仅有降级节点 → 橙
                : Color.FromRgb(0x4C, 0xAF, 0x50))   // 有在线节点 → 绿
            : Color.FromRgb(0x88, 0x66, 0x66));     // 无节点 → 灰红

        ConnectionStatusText.Text = reachable > 0
            ? $"已连接 {reachable} 台邻机{(degraded > 0 ? $"（{degraded} 台信号较弱）" : "")}"
            : "未检测到在线邻机";
    }

    /// <summary>
    /// A null summary resets all four fields to dashes, so details from a previously selected peer
    /// never linger.
    /// </summary>
    private void RefreshCalibrationSummary(string remoteTtid)
    {
        var summary = TTScreenCalibrationService.Instance.GetCalibrationSummary(remoteTtid);
        if (summary == null)
        {
            CalibMethodText.Text = "方法：—";
            CalibQualityText.Text = "精度：—";
            CalibDateText.Text = "时间：—";
            CalibAnchorCountText.Text = "锚点：—";
            return;
        }

        var method = summary.Method == "manual" ? "手动精调" : "快速校准";
        CalibMethodText.Text = $"方法：{method}";
        CalibQualityText.Text = $"精度：{summary.Quality:P0}";
        // CalibratedAt is read as Unix milliseconds; FromUnixTimeMilliseconds yields a zero UTC
        // offset, so the time shown is UTC.
        CalibDateText.Text = $"时间：{DateTimeOffset.FromUnixTimeMilliseconds(summary.CalibratedAt):MM-dd HH:mm}";
        CalibAnchorCountText.Text = $"锚点：{summary.AnchorCount} 个";

        // Only invalidate is enabled here; restore and reset are set in RefreshRemotePeerInfo and
        // OnCalibrationCompleted.
        BtnInvalidate.IsEnabled = true;
    }

    /// <summary>
    /// Maps each service state to a label, a dot colour and a four-step indicator; ScreenDiscovery
    /// and AnchorCollection both mark step 2 as current, and Idle, Failed or any other state shows
    /// no step marked.
    /// </summary>
    private void UpdateStateDisplay(CalibrationState state, string message)
    {
        var (text, color) = state switch
        {
            CalibrationState.Idle => ("空闲", "#556677"),
            CalibrationState.Connecting => ("连接中…", "#FF9800"),
            CalibrationState.ScreenDiscovery => ("交换信息", "#4A90D9"),
            CalibrationState.AnchorCollection => ("采集中", "#4A90D9"),
            CalibrationState.Calculating => ("计算中…", "#FF9800"),
            CalibrationState.Confirmed => ("已完成", "#4CAF50"),
            CalibrationState.Failed => ("失败", "#E53935"),
            _ => ("—", "#556677")
        };
        CalibStateText.Text = text;
        CalibStateDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));

        CalibDetailText.Text = message;

        StepIndicator.Text = state switch
        {
            CalibrationState.Connecting => "① 连接 ●  ② 采集  ③ 计算  ④ 完成",
            CalibrationState.ScreenDiscovery => "① 连接 ✓  ② 采集 ●  ③ 计算  ④ 完成",
            CalibrationState.AnchorCollection => "① 连接 ✓  ② 采集 ●  ③ 计算  ④ 完成",
            CalibrationState.Calculating => "① 连接 ✓  ② 采集 ✓  ③ 计算 ●  ④ 完成",
            CalibrationState.Confirmed => "① 连接 ✓  ② 采集 ✓  ③ 计算 ✓  ④ 完成 ✓",
            _ => "① 连接  ② 采集  ③ 计算  ④ 完成"
        };
    }

    /// <summary>
    /// This is the baseline every flow returns to: start buttons depend only on whether a peer is
    /// selected, and all in-session buttons are off.
    /// </summary>
    private void SetControlsForIdle()
    {
        BtnStartQuick.IsEnabled = !string.IsNullOrEmpty(_selectedPeerTtid);
        BtnStartManual.IsEnabled = !string.IsNullOrEmpty(_selectedPeerTtid);
        BtnSendMarkers.IsEnabled = false;
        BtnAlignDone.IsEnabled = false;
        BtnSkipAnchor.IsEnabled = false;
        BtnCancelManual.IsEnabled = false;
    }

    // ─── 拓扑画布 ────────────────────────────────────────

    private void UpdateTopologyCanvas()
    {
        // The canvas is rebuilt from scratch on every call, so repeated refreshes never stack
        // duplicate shapes.
        TopologyCanvas.Children.Clear();

        var snapshot = TTScreenTopology.Instance.GetLocalSnapshot();
        // Without a local snapshot the canvas is simply left empty.
        if (snapshot == null) return;

        // Before layout, ActualWidth and ActualHeight are 0, so fixed fallback sizes keep the
        // geometry usable.
        var canvasW = TopologyCanvas.ActualWidth > 0 ? TopologyCanvas.ActualWidth : 240;
        var canvasH = TopologyCanvas.ActualHeight > 0 ? TopologyCanvas.ActualHeight : 180;

        // With the 240×180 fallback, a box is min(80, 72) = 72 wide and min(55, 90) = 55 tall, and
        // the local box sits at x = 19.2, y = 62.5.
        var screenW = Math.Min(80, canvasW * 0.30);
        var screenH = Math.Min(55, canvasH * 0.50);

        var localX = canvasW * 0.08;
        var localY = (canvasH - screenH) / 2;

        DrawScreenBox(localX, localY, screenW, screenH, "本机", "#4A90D9", $"主屏");

        var peers = TTPeerRegistry.Instance.GetAll().Where(IsCalibReachable).ToList();
        if (peers.Count > 0)
        {
            // Peer boxes form one column with evenly spaced centres: with 2 peers and height 180,
            // rowH is 60 and the box centres fall at y = 60 and y = 120.
            var peerX = localX + screenW + canvasW * 0.12;
            var rowH = canvasH / (peers.Count + 1);
            var peerY = rowH - screenH / 2;

            foreach (var peer in peers)
            {
                // A calibrated peer gets a solid green link; an uncalibrated one gets a dashed
                // orange link.
                var calibrated = TTScreenCalibrationService.Instance.HasCalibration(peer.Ttid);
                var borderColor = calibrated ? "#4CAF50" : "#FF9800";
                var name = string.IsNullOrEmpty(peer.DisplayName)
                    ? peer.Ttid[..Math.Min(6, peer.Ttid.Length)]
                    : peer.DisplayName;

                var line = new Line
                {
                    X1 = localX + screenW,
                    Y1 = localY + screenH / 2,
                    X2 = peerX,
                    Y2 = peerY + screenH / 2,
                    Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderColor)),
                    StrokeThickness = 2,
                    StrokeDashArray = calibrated ? null : new DoubleCollection([4, 2])
                };
                TopologyCanvas.Children.Add(line);

                var summary = TTScreenCalibrationService.Instance.GetCalibrationSummary(peer.Ttid);
                var sublabel = summary != null ? $"{summary.Quality:P0}" : "未校准";
                var qualityText = new TextBlock
                {
                    Text = sublabel,
                    FontSize = 9,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderColor))
                };
                // The quality label is placed at the link's midpoint, shifted left 12 and up 8 to
                // roughly centre the short text on the line.
                System.Windows.Controls.Canvas.SetLeft(qualityText, (localX + screenW + peerX) / 2 - 12);
                System.Windows.Controls.Canvas.SetTop(qualityText, (localY + screenH / 2 + peerY + screenH / 2) / 2 - 8);
                TopologyCanvas.Children.Add(qualityText);

                DrawScreenBox(peerX, peerY, screenW, screenH, name, borderColor, $"主屏");
                peerY += rowH;
            }
        }
    }

    /// <summary>
    /// Positions a rounded, semi-transparent box with a two-line label at the given canvas
    /// coordinates.
    /// </summary>
    private void DrawScreenBox(double x, double y, double w, double h, string label, string borderColor, string subLabel)
    {
        var border = new Border
        {
            Width = w, Height = h,
            Background = new SolidColorBrush(Color.FromArgb(0x55, 0x3A, 0x3A, 0x60)),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(borderColor)),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(3)
        };
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(new TextBlock { Text = subLabel, FontSize = 9, Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x99, 0xAA)), HorizontalAlignment = HorizontalAlignment.Center });
        border.Child = stack;
        System.Windows.Controls.Canvas.SetLeft(border, x);
        System.Windows.Controls.Canvas.SetTop(border, y);
        TopologyCanvas.Children.Add(border);
    }

    // ─── 远端交互蒙版 ────────────────────────────────────

    private void ShowClickableOverlay(float normX, float normY)
    {
        // No overlay is drawn; the requested point is shown only as text, e.g. (0.25, 0.5) reads
        // as x≈25%, y≈50%.
        CalibDetailText.Text = $"请在对端屏幕上点击与本机参考点（x≈{normX:P0}, y≈{normY:P0}）对应的位置";
    }

    // ─── 锚点表格更新 ────────────────────────────────────

    private void UpdateAnchorGrid(List<CalibrationAnchor> anchors, float[]? affine)
    {
        // The affine is treated as a row-major 2×3 matrix mapping local to remote coordinates, and
        // each row's error is the Euclidean distance in normalized units. For example, a
        // prediction off by (0.01, 0.01) gives an error of about 0.0141, shown as 1.4% and marked
        // good because it is under 0.02.
        _anchorRows.Clear();
        float totalErr = 0;
        for (int i = 0; i < anchors.Count; i++)
        {
            var a = anchors[i];
            float px = a.RemoteNormX, py = a.RemoteNormY;
            // Without a six-element affine the prediction equals the measured point, so every
            // error is 0.
            if (affine != null && affine.Length == 6)
            {
                px = affine[0] * a.LocalNormX + affine[1] * a.LocalNormY + affine[2];
                py = affine[3] * a.LocalNormX + affine[4] * a.LocalNormY + affine[5];
            }

            var err = MathF.Sqrt(
                (px - a.RemoteNormX) * (px - a.RemoteNormX) +
                (py - a.RemoteNormY) * (py - a.RemoteNormY));
            totalErr += err;

            // A remote point of exactly (0, 0) is read as not yet received, so the row shows as
            // waiting instead of showing an error.
            var hasRemote = !(a.RemoteNormX == 0f && a.RemoteNormY == 0f);
            _anchorRows.Add(new AnchorRowVm
            {
                Index = i + 1,
                LocalCoord = $"({a.LocalNormX:F3}, {a.LocalNormY:F3})",
                RemoteCoord = hasRemote ? $"({a.RemoteNormX:F3}, {a.RemoteNormY:F3})" : "等待邻机…",
                ErrorText = hasRemote ? $"{err:P1}" : "—",
                StatusText = !hasRemote ? "等待" : (err < 0.02f ? "✓ 好" : "⚠ 误差较大")
            });
        }

        // Accuracy is computed only once every anchor has a remote point: 1 minus ten times the
        // mean error, floored at 0. For example, a mean of 0.015 gives 0.85, shown as 85% in
        // orange, and any mean of 0.1 or more gives 0.
        if (anchors.Count > 0 && !anchors.Any(a => a.RemoteNormX == 0f && a.RemoteNormY == 0f))
        {
            var avgErr = totalErr / anchors.Count;
            var accuracy = Math.Max(0, 1f - avgErr * 10f);
            AccuracyBar.Value = accuracy * 100;
            AccuracyText.Text = $"{accuracy:P0}";
            AccuracyText.Foreground = new SolidColorBrush(accuracy >= 0.9f
                ? Color.FromRgb(0x4C, 0xAF, 0x50)
                : Color.FromRgb(0xFF, 0x98, 0x00));
        }
    }

    // ─── 事件处理 ────────────────────────────────────────

    private void PeerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern check skips the null selection produced while the item list is being
        // rebuilt.
        if (PeerComboBox.SelectedItem is ComboBoxItem item && item.Tag is string ttid)
        {
            _selectedPeerTtid = ttid;
            SetControlsForIdle();
            RefreshRemotePeerInfo(ttid);
            RefreshCalibrationSummary(ttid);
        }
    }

    private void RefreshRemotePeerInfo(string ttid)
    {
        // A peer missing from the registry leaves only its name reset; the other detail fields
        // keep their previous text.
        var peer = TTPeerRegistry.Instance.GetByTtid(ttid);
        if (peer == null)
        {
            RemoteNameText.Text = "—";
            return;
        }

        RemoteNameText.Text = string.IsNullOrEmpty(peer.DisplayName)
            ? ttid[..Math.Min(12, ttid.Length)]
            : peer.DisplayName;

        var snapshot = TTScreenTopology.Instance.GetLocalSnapshot();
        // Only the first edge pair whose RemoteTtid matches this peer is shown.
        var pair = TTScreenTopology.Instance.GetEdgePairs().FirstOrDefault(p => p.RemoteTtid == ttid);
        if (pair != null)
        {
            RemoteResText.Text = $"分辨率：通过 EdgePair 已知";
            RemoteDpiText.Text = $"边界：{pair.LocalEdge} → {pair.RemoteEdge}";
            RemotePhysSizeText.Text = $"重叠：{pair.OverlapMm:F0} mm";
        }
        else
        {
            RemoteResText.Text = "分辨率：—";
            RemoteDpiText.Text = "DPI：—";
            RemotePhysSizeText.Text = "物理尺寸：—（需连线后自动交换）";
        }

        // Restore and reset are enabled only when the service reports an existing calibration for
        // this peer.
        BtnRestoreLastCalib.IsEnabled = TTScreenCalibrationService.Instance.HasCalibration(ttid);
        BtnResetToAuto.IsEnabled = BtnRestoreLastCalib.IsEnabled;
    }

    private void EdgeDirection_Checked(object sender, RoutedEventArgs e)
    {
        // The radio buttons can raise Checked while the XAML is still loading, so the
        // null-conditional checks avoid touching elements that are not assigned yet; Top is the
        // fallback when none of the first three is checked.
        _currentEdge = RadioRight?.IsChecked == true ? "Right" :
                        RadioLeft?.IsChecked == true ? "Left" :
                        RadioBelow?.IsChecked == true ? "Bottom" : "Top";
    }

    private void AnchorCount_Checked(object sender, RoutedEventArgs e)
    {
        // Any state other than the 2-point or 9-point radio resolves to 4.
        _anchorCount = Radio2Pts?.IsChecked == true ? 2 :
                        Radio9Pts?.IsChecked == true ? 9 : 4;
    }

    private void OffsetSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider can raise ValueChanged during XAML loading, before OffsetValueText exists.
        if (OffsetValueText == null) return;
        var val = e.NewValue;
        OffsetValueText.Text = val >= 0 ? $"+{val:P0}" : $"{val:P0}";

        if (RemotePreviewBox != null)
        {
            // The value is scaled by 40 into a top margin: 0.25 shows "+25%" and shifts the
            // preview 10 down, while any negative value leaves the margin at 0.
            var yOffset = val * 40;
            RemotePreviewBox.Margin = new Thickness(0, Math.Max(0, yOffset), 0, 0);
        }
    }

    // ─── 快速校准 ────────────────────────────────────────

    private void BtnStartQuick_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_selectedPeerTtid)) return;

        _sessionActive = true;
        _collectedAnchors = new();
        // Quick mode always requests 2 anchors, whatever _anchorCount holds.
        TTScreenCalibrationService.Instance.StartSession(_selectedPeerTtid, CalibrationMode.Quick, 2);

        BtnStartQuick.IsEnabled = false;
        BtnStartManual.IsEnabled = false;
        BtnSendMarkers.IsEnabled = true;
        QuickProgressText.Text = "正在等待邻机响应…";
    }

    private void BtnSendMarkers_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_selectedPeerTtid)) return;

        // Submits normalized (1, 0), the point at x = 1 and y = 0 on the local screen;
        // BtnAlignDone_Click later submits (1, 1), and the button enabling enforces that order.
        TTScreenCalibrationService.Instance.SubmitLocalAnchorPoint(1f, 0f);

        BtnSendMarkers.IsEnabled = false;
        BtnAlignDone.IsEnabled = true;
        QuickProgressText.Text = "角标已发送。请物理对齐两屏后点击「对齐完成」。";
    }

    private void BtnAlignDone_Click(object sender, RoutedEventArgs e)
    {
        TTScreenCalibrationService.Instance.SubmitLocalAnchorPoint(1f, 1f);
        BtnAlignDone.IsEnabled = false;
        QuickProgressText.Text = "正在计算校准参数…";
    }

    // ─── 手动精调 ────────────────────────────────────────

    private void BtnStartManual_Click(object sender, RoutedEventArgs e)
    {
        // Unlike quick mode, the anchor grid is also cleared so rows from an earlier session
        // disappear.
        if (string.IsNullOrEmpty(_selectedPeerTtid)) return;

        _sessionActive = true;
        _collectedAnchors = new();
        _anchorRows.Clear();

        TTScreenCalibrationService.Instance.StartSession(_selectedPeerTtid, CalibrationMode.Manual, _anchorCount);

        BtnStartManual.IsEnabled = false;
        BtnStartQuick.IsEnabled = false;
        // Skip stays off until OnLocalAnchorRequested enables it for an actual anchor step.
        BtnSkipAnchor.IsEnabled = false;
        BtnCancelManual.IsEnabled = true;
        AnchorStatusText.Text = "正在连接邻机…";
    }

    private void BtnSkipAnchor_Click(object sender, RoutedEventArgs e)
    {
        // Skipping reports the centre point (0.5, 0.5) as the remote click.
        TTScreenCalibrationService.Instance.ReportRemoteAnchorClick(0.5f, 0.5f, 0);
    }

    private void BtnCancelManual_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling resets the buttons immediately; _sessionActive is cleared only when the
        // service reports Idle.
        TTScreenCalibrationService.Instance.CancelSession();
        QuickProgressText.Text = "校准已取消。";
        SetControlsForIdle();
    }

    /// <summary>拓扑画布点击回调（上报远端锚点坐标）。</summary>
    private void TopologyCanvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks count only during a session. Canvas coordinates are divided by the canvas size
        // and clamped to 0..1, so a click at (120, 90) on a 240×180 canvas reports (0.5, 0.5).
        if (!_sessionActive) return;
        var pos = e.GetPosition(TopologyCanvas);
        var normX = (float)(pos.X / TopologyCanvas.ActualWidth);
        var normY = (float)(pos.Y / TopologyCanvas.ActualHeight);
        normX = Math.Clamp(normX, 0f, 1f);
        normY = Math.Clamp(normY, 0f, 1f);

        TTScreenCalibrationService.Instance.ReportRemoteAnchorClick(normX, normY, 0);
    }

    // ─── 撤销与恢复 ──────────────────────────────────────

    private void BtnRestoreLastCalib_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_selectedPeerTtid)) return;

        // Only a stored pair flagged IsActive is injected back into the topology.
        var stored = ScreenCalibrationStore.Instance.GetPair(_selectedPeerTtid);
        if (stored != null && stored.IsActive)
        {
            TTScreenTopology.Instance.SetCalibrationOverride(_selectedPeerTtid, stored);
            QuickProgressText.Text = "校准数据已恢复并注入。";
            RefreshCalibrationSummary(_selectedPeerTtid);
        }
        else
        {
            QuickProgressText.Text = "无可恢复的校准数据。";
        }
    }

    private void BtnResetToAuto_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_selectedPeerTtid)) return;

        // A null override drops the calibration from the topology; invalidating the store is
        // fire-and-forget, so the UI updates without waiting for it.
        TTScreenTopology.Instance.SetCalibrationOverride(_selectedPeerTtid, null);
        _ = ScreenCalibrationStore.Instance.InvalidatePairAsync(_selectedPeerTtid);

        QuickProgressText.Text = "已重置为自动估算模式。";
        BtnResetToAuto.IsEnabled = false;
        BtnRestoreLastCalib.IsEnabled = false;
        BtnInvalidate.IsEnabled = false;
        QualityText.Text = "— 已重置";
        UpdateTopologyCanvas();
    }

    private void BtnInvalidate_Click(object sender, RoutedEventArgs e)
    {
        // Invalidate shares the reset path exactly: clear the override, invalidate the store, and
        // disable all three buttons.
        BtnResetToAuto_Click(sender, e);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Closing raises Window_Closing, which unsubscribes and clears the single instance.
        Close();
    }

}
