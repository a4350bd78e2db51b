/*
 * Builds the rows of the remote-instance picker and places, locates, frames and animates nodes on
 * the zoomable canvas. Canvas positions map to screen positions through the shared CanvasScale and
 * CanvasTranslate transforms, where screen equals canvas times scale plus translate. The add
 * methods invert this mapping to find the canvas point under the viewport centre, while
 * ScrollToRemoteNode and FitNodesToViewport solve it for a new translate. Nodes go into
 * OcCanvasViewModel.Instance, either directly or as temporary nodes, and OnTempNodesChanged
 * redraws all nodes and animates the cards of the nodes it is given. Selection is held in
 * _selectedNode and _selectedNodeId, which the delete button and the fit-view command read.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BRINOTRO.LocMind;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Session;
using BRINOTRO.TrayTool.UI.Canvas;
using BRINOTRO.TrayTool.UI.Design;
using Microsoft.Web.WebView2.Core;
using Path = System.IO.Path;

namespace BRINOTRO.TrayTool.UI;

public partial class OcCanvasWindow
{
    /// <summary>
    /// Builds one clickable picker row for a connector: a status dot, the label with an SSH or WS
    /// tag, the endpoint, latency, channel count and an action button. isOnCanvas chooses both the
    /// styling and the action: true locates the existing node and false adds a new one, and the row
    /// click and the button run the same action.
    /// </summary>
    private Border BuildPickerRow(OcInstanceConnector connector, bool isOnCanvas)
    {
        var cfg = connector.Config;
        // Every display value is worked out once from the connector. A negative LatencyMs or
        // ChannelCount shows a dash, latency under 10 reads "<10ms", and the latency colour steps
        // at 100 and 300, so 250 ms gets the middle colour. The tag is SSH only when an SshConfig
        // exists and the mode is ActiveTunneled; either condition alone gives WS.
        var (statusDot, modeTag, modeColor, latStr, latColor, chStr) = (
            connector.Status switch
            {
                OcConnectionStatus.Connected => "#4CAF50",
                OcConnectionStatus.Connecting => "#FFC107",
                OcConnectionStatus.Error => "#F44336",
                _ => "#4A5A68"
            },
            cfg.SshConfig != null && cfg.ConnectionMode == OcConnectionMode.ActiveTunneled ? "SSH" : "WS",
            cfg.SshConfig != null && cfg.ConnectionMode == OcConnectionMode.ActiveTunneled ? "#E6790A" : "#1E88E5",
            connector.LatencyMs < 0 ? "–" : connector.LatencyMs < 10 ? "<10ms" : $"{connector.LatencyMs}ms",
            connector.LatencyMs < 0 ? "#3A5060" : connector.LatencyMs < 100 ? "#4CAF50" : connector.LatencyMs < 300 ? "#FFC107" : "#F44336",
            connector.ChannelCount >= 0 ? $"{connector.ChannelCount}ch" : "–"
        );

        // These background and border colours are the idle colours that the MouseLeave handler at
        // the end restores, so the two places must stay in step.
        var row = new Border
        {
            Background = MakeBrush(isOnCanvas ? "#0A1E2A" : "#0B1820"),
            BorderBrush = MakeBrush(isOnCanvas ? "#1A4060" : "#152530"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 4),
            Padding = new Thickness(10, 8, 10, 8),
            Cursor = System.Windows.Input.Cursors.Hand,
            Tag = cfg.InstanceId,
        };

        // The dot and button columns size to their content, and the star column in the middle
        // takes whatever width is left.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 状态点
        var dot = new Ellipse { Width = 8, Height = 8, Fill = MakeBrush(isOnCanvas ? "#4CAF50" : statusDot), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // For rows already on the canvas the dot uses a fixed colour; only rows not yet added show
        // the live statusDot colour.
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        // 中间：名称 + URL + 延迟
        var mid = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var nameRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        nameRow.Children.Add(new TextBlock { Text = cfg.Label, Foreground = MakeBrush("#D0E8F4"), FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = System.Windows.VerticalAlignment.Center });

        // 类型标签
        nameRow.Children.Add(new Border
        {
            Background = MakeBrush(modeColor + "30"),
            BorderBrush = MakeBrush(modeColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(4, 1, 4, 1),
            Child = new TextBlock { Text = modeTag, Foreground = MakeBrush(modeColor), FontSize = 9, FontWeight = FontWeights.Bold },
        });
        mid.Children.Add(nameRow);

        // Tunnelled SSH instances show the SSH host and the local bind port instead of the
        // WebSocket URL, and every other row shows WsUrl cut to 28 characters by TruncateUrl.
        var urlStr = cfg.SshConfig != null && cfg.ConnectionMode == OcConnectionMode.ActiveTunneled
            ? $"{cfg.SshConfig.SshHost}  →  :{cfg.SshConfig.LocalBindPort}"
            : TruncateUrl(cfg.WsUrl, 28);
        var infoRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        infoRow.Children.Add(new TextBlock { Text = urlStr, Foreground = MakeBrush("#3A5A6A"), FontSize = 10, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        infoRow.Children.Add(new TextBlock { Text = "  " + latStr, Foreground = MakeBrush(latColor), FontSize = 10, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        // The channel block is only added when the count is zero or more, so the dash fallback in
        // chStr never shows here.
        if (connector.ChannelCount >= 0)
            infoRow.Children.Add(new TextBlock { Text = "  " + chStr, Foreground = MakeBrush("#2A5060"), FontSize = 10, VerticalAlignment = System.Windows.VerticalAlignment.Center });
        mid.Children.Add(infoRow);

        Grid.SetColumn(mid, 1);
        grid.Children.Add(mid);

        // 操作按钮
        var btnText = isOnCanvas ? "🔍 定位" : "＋ 添加";
        var btnBg = isOnCanvas ? "#2A6080" : "#0F6E9A";
        var btn = new Button
        {
            Content = btnText,
            Height = 24,
            FontSize = 10,
            Padding = new Thickness(8, 2, 8, 2),
            Tag = cfg.InstanceId,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        btn.Background = MakeBrush(btnBg + "40");
        btn.Foreground = MakeBrush(isOnCanvas ? "#68B8D8" : "#60C8E8");
        btn.BorderBrush = MakeBrush(btnBg);
        btn.BorderThickness = new Thickness(1);
        btn.Cursor = System.Windows.Input.Cursors.Hand;
        btn.Click += (s, _) =>
        {
            // The button reads the instance id back from its own Tag, which holds the same
            // InstanceId the row click uses.
            var id = (string)((Button)s!).Tag;
            if (isOnCanvas) ScrollToRemoteNode(id);
            else AddRemoteNodeToCanvas(id);
        };
        Grid.SetColumn(btn, 2);
        grid.Children.Add(btn);

        row.Child = grid;

        // 点击行 = 执行默认操作
        row.MouseLeftButtonUp += (_, _) =>
        {
            if (isOnCanvas) ScrollToRemoteNode(cfg.InstanceId);
            else AddRemoteNodeToCanvas(cfg.InstanceId);
        };
        // Hover swaps the background, and leaving restores the colour the row was built with.
        row.MouseEnter += (_, _) => row.Background = MakeBrush(isOnCanvas ? "#0D2535" : "#0E2030");
        row.MouseLeave += (_, _) => row.Background = MakeBrush(isOnCanvas ? "#0A1E2A" : "#0B1820");

        return row;
    }

    /// <summary>
    /// Adds a remote instance's node at the canvas point under the viewport centre. The node is
    /// created on a pool thread, and the result is added, selected and shown back on the UI thread.
    /// </summary>
    private void AddRemoteNodeToCanvas(string instanceId)
    {
        // 在画布可视中心放节点
        var cx = (CanvasContainer.ActualWidth / 2 - CanvasTranslate.X) / CanvasScale.ScaleX - 110;
        // Both lines invert screen = canvas × scale + translate. With an 800-wide viewport, X
        // translate 100 and scale 2, cx = (400 − 100) / 2 − 110 = 40. The 110 and 60 offsets move
        // the node's top-left corner up and to the left of the centre point.
        var cy = (CanvasContainer.ActualHeight / 2 - CanvasTranslate.Y) / CanvasScale.ScaleY - 60;

        // An unknown instance id ends here, before the status text changes.
        var connector = MultiOcManager.Instance.Get(instanceId);
        if (connector == null) return;

        TxtStatusBar.Text = $"正在添加节点 [{connector.Config.Label}]…";
        // The task is not awaited, so this method returns as soon as the work is queued.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            var node = await OcCanvasNodeFactory.CreateRemoteOcNodeAsync(connector, cx, cy)
                .ConfigureAwait(false);
            // ConfigureAwait(false) lets the continuation run on a pool thread, but controls such
            // as TxtStatusBar can only be touched on the UI thread, so this work is marshalled
            // back through Invoke.
            Dispatcher.Invoke(() =>
            {
                OcCanvasViewModel.Instance.AddNode(node);
                _selectedNode = node;
                TxtStatusBar.Text = $"已添加节点 [{connector.Config.Label}]";
                ShowNodeDetail(node);
                if (_activeTab != 0) SwitchTab(0);
            });
        });
    }

    private void ScrollToRemoteNode(string instanceId)
    {
        // Remote nodes are found by the id form "remote-oc:" followed by the instance id.
        var nodeId = $"remote-oc:{instanceId}";
        var nodes = OcCanvasViewModel.Instance.GetAllNodes();
        var node  = nodes.FirstOrDefault(n => n.NodeId == nodeId);
        // When the node is absent, the status bar asks the user to add it first and nothing else
        // changes.
        if (node == null)
        {
            TxtStatusBar.Text = "节点不在画布上，请先添加";
            return;
        }

        // 动画平移到居中
        var ts        = CanvasScale.ScaleX;
        var vpW       = CanvasContainer.ActualWidth;
        var vpH       = CanvasContainer.ActualHeight;
        // The card centre uses a fixed half-width of 80, matching the 160 card width that
        // FitNodesToViewport assumes, and half of the card's measured height.
        var cardCenterX = node.PositionX + 80;
        var cardCenterY = node.PositionY + node.ActualCardHeight / 2;
        // This solves the mapping for the viewport centre. For example, an 800 viewport, a card
        // centre at 300 and scale 1.5 give 400 − 450 = −50.
        var targetTx  = vpW / 2 - cardCenterX * ts;
        var targetTy  = vpH / 2 - cardCenterY * ts;

        // Both axes animate from the current translate over 280 ms, and the X scale is used for
        // both axes because the fit code always sets X and Y to the same value.
        var aX = new System.Windows.Media.Animation.DoubleAnimation(CanvasTranslate.X, targetTx, TimeSpan.FromMilliseconds(280))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }, FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop };
        var aY = new System.Windows.Media.Animation.DoubleAnimation(CanvasTranslate.Y, targetTy, TimeSpan.FromMilliseconds(280))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }, FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop };
        // These animations stop at their end (FillBehavior.Stop), leaving the local X and Y,
        // set to the targets, in effect for later assignments.
        CanvasTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, aX);
        CanvasTranslate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, aY);
        CanvasTranslate.X = targetTx;
        CanvasTranslate.Y = targetTy;

        _selectedNode = node;
        _selectedNodeId = node.NodeId;
        BtnDeleteNode.IsEnabled = false;
        ShowNodeDetail(node);
        if (_activeTab != 0) SwitchTab(0);
        CloseRemotePicker();
        TxtStatusBar.Text = $"已定位到 [{node.DisplayName}]";
    }

    /// <summary>
    /// The picker closes first. If the current application is not the tray app, only the picker
    /// closes.
    /// </summary>
    private void BtnPickerOpenSettings_Click(object sender, RoutedEventArgs e)
    {
        CloseRemotePicker();
        (Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenSettings();
    }

    private static string TruncateUrl(string url, int maxLen)
    {
        if (string.IsNullOrEmpty(url)) return "–";
        var h = url.Replace("wss://", "").Replace("ws://", "");
        return h.Length > maxLen ? h[..maxLen] + "…" : h;
    }


    /// <summary>
    /// Adds a temporary mobile node at the viewport centre, filled with fixed sample values.
    /// </summary>
    private void BtnAddMobile_Click(object sender, RoutedEventArgs e)
    {
        var cx = (CanvasContainer.ActualWidth / 2 - CanvasTranslate.X) / CanvasScale.ScaleX - 105;
        var cy = (CanvasContainer.ActualHeight / 2 - CanvasTranslate.Y) / CanvasScale.ScaleY - 50;
        // Interlocked gives each click a unique sequence number, and seq also drives the fields.
        // Even numbers are android and odd are ios, and seq mod 3 picks 5g, wifi or 4g, so seq 4
        // gives android on wifi. D3 pads the id, so 7 becomes 007.
        var seq = System.Threading.Interlocked.Increment(ref _mobileNodeSeq);
        var deviceId = $"mobile-demo-{seq:D3}";
        var platform = seq % 2 == 0 ? "android" : "ios";
        // Math.Max clamps both coordinates at zero, so the node never gets a negative canvas
        // position even when the view is panned past the origin.
        var node = new CanvasNodeVm
        {
            NodeId      = $"mobile-brinotro:{deviceId}",
            NodeType    = CanvasNodeType.MobileBrinotro,
            DisplayName = $"手机 {seq}",
            PositionX   = Math.Max(0, cx),
            PositionY   = Math.Max(0, cy),
            State       = CanvasNodeState.Connecting,
        };
        node.SetMobileDeviceId(deviceId);
        node.SetMobileDeviceName($"BRINOTRO Phone {seq}");
        node.SetMobilePlatform(platform);
        node.SetMobileAppVersion("1.0.0");
        node.SetMobileConnectMode("direct");
        node.SetMobileNetworkType(seq % 3 == 0 ? "5g" : seq % 3 == 1 ? "wifi" : "4g");
        node.SetMobileSignalDbm(-58);
        node.SetMobileLatencyMs(-1);
        node.SetMobileBatteryPct(78);
        node.SetMobileIsCharging(false);
        node.SetMobileSessionCount(0);
        node.SetMobileEndpointUrl("ws://relay.brinotro.local:18789");
        node.SetMobileLastHeartbeat(DateTime.UtcNow);
        OcCanvasViewModel.Instance.AddTempNode(node);
        TxtStatusBar.Text = $"已添加手机 BRINOTRO 节点 [{node.DisplayName}]（演示模式）";
        SpryLogger.Instance.Debug("[Canvas]", $"AddMobileBrinotroDemo: id={deviceId} platform={platform}");
    }

    private void BtnAddSmartDevice_Click(object sender, RoutedEventArgs e)
    {
        var cx = (CanvasContainer.ActualWidth / 2 - CanvasTranslate.X) / CanvasScale.ScaleX - 100;
        var cy = (CanvasContainer.ActualHeight / 2 - CanvasTranslate.Y) / CanvasScale.ScaleY - 48;

        var seq = System.Threading.Interlocked.Increment(ref _smartDeviceNodeSeq);
        var deviceId = $"hw-demo-{seq:D3}";
        var platforms = new[] { "esp32", "rpi", "arduino", "generic" };
        var protocols = new[] { "mqtt", "coap", "ws", "ble" };
        // Platform and protocol use the same modulus of 4, so they move in step: seq 1 gives rpi
        // with coap, and seq 4 gives esp32 with mqtt. Below, an even seq means usb power with
        // battery −1, and an odd seq means battery power at 65.
        var platform  = platforms[seq % platforms.Length];
        var protocol  = protocols[seq % protocols.Length];

        var node = new CanvasNodeVm
        {
            NodeId      = $"smart-device:{deviceId}",
            NodeType    = CanvasNodeType.SmartDevice,
            DisplayName = $"硬件 {seq}",
            PositionX   = Math.Max(0, cx),
            PositionY   = Math.Max(0, cy),
            State       = CanvasNodeState.Connecting,
        };
        node.SetHwDeviceId(deviceId);
        node.SetHwDeviceName($"BRINOTRO HW-{seq:D3}");
        node.SetHwPlatform(platform);
        node.SetHwFirmwareVersion("1.0.0");
        node.SetHwProtocol(protocol);
        node.SetHwBrokerUrl(protocol == "mqtt" ? "mqtt://broker.brinotro.local:1883" : string.Empty);
        node.SetHwTopicPrefix($"brinotro/hw/{deviceId}");
        node.SetHwLatencyMs(-1);
        node.SetHwSensorTypes("temp,humi");
        node.SetHwPowerMode(seq % 2 == 0 ? "usb" : "battery");
        node.SetHwBatteryPct(seq % 2 == 0 ? -1 : 65);
        node.SetHwGroupTag("demo");
        node.SetHwLastReportAt(DateTime.UtcNow);
        OcCanvasViewModel.Instance.AddTempNode(node);
        TxtStatusBar.Text = $"已添加智能硬件节点 [{node.DisplayName}]（演示模式，{platform}/{protocol.ToUpperInvariant()}）";
        SpryLogger.Instance.Debug("[Canvas]", $"AddSmartDeviceDemo: id={deviceId} platform={platform} protocol={protocol}");
    }

    /// <summary>删除按钮点击：调用带弹窗确认+级联删除的方法</summary>
    private void BtnDeleteNode_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no node id is selected.
        if (_selectedNodeId == null) return;
        ConfirmAndDeleteNode(_selectedNodeId);
    }

    /// <summary>
    /// 主动注入会话节点，并添加其到所属渠道节点的归属边。
    /// </summary>
    private void SpawnSessionNode(string sessionKey, string channelId)
    {
        // Finds the channel node by rebuilding each node's session key from its channel type and
        // account id and comparing it with sessionKey. When nothing matches, no node or edge is
        // added.
        var channelNode = OcCanvasViewModel.Instance.GetNodes()
            .FirstOrDefault(n => SessionManager.BuildSessionKey(n.ChannelType, n.AccountId) == sessionKey);

        if (channelNode == null) return;

        // The session node is placed 380 to the right of its channel node and 10 lower, and its id
        // is "session-" followed by the key.
        var sessionNode = new CanvasNodeVm
        {
            NodeId = $"session-{sessionKey}",
            NodeType = CanvasNodeType.Session,
            PositionX = channelNode.PositionX + 160 + 220,
            PositionY = channelNode.PositionY + 10,
            DisplayName = "会话",
            ChannelType = channelNode.ChannelType,
            AccountId = channelNode.AccountId,
            State = CanvasNodeState.ActiveSession
        };

        OcCanvasViewModel.Instance.AddTempNode(sessionNode);

        // The edge gets a fresh GUID id in "N" format, which is 32 hex digits without hyphens, and
        // it runs from the channel node to the session node.
        var edge = new OcCanvasEdge
        {
            EdgeId = Guid.NewGuid().ToString("N"),
            EdgeType = EdgeType.BelongsTo,
            SourceNodeId = channelNode.NodeId,
            TargetNodeId = sessionNode.NodeId
        };

        // The session node is added before this edge, so the edge's target is already in the view
        // model.
        OcCanvasViewModel.Instance.AddEdge(edge);
    }

    // ─── 临时节点变化处理 ───────────────────────────────────────────────────

    private void OnTempNodesChanged(IReadOnlyList<CanvasNodeVm> tempNodes)
    {
        // InvokeAsync at Render priority lets this be called from any thread and queues the
        // redraw. RenderNodes runs first so the lookup can find these nodes' cards, and a
        // temporary node without a card is skipped.
        Dispatcher.InvokeAsync(() =>
        {
            var allNodes = OcCanvasViewModel.Instance.GetAllNodes();
            RenderNodes(allNodes);

            foreach (var temp in tempNodes)
            {
                if (_nodeControlsById.TryGetValue(temp.NodeId, out var card))
                    PlaySpawnAnimation(card);
            }
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>入场动画：ScaleX/ScaleY 0→1，300ms Ease-Out。</summary>
    private static void PlaySpawnAnimation(Border card)
    {
        // The centre origin makes the card grow from its middle. A new ScaleTransform replaces any
        // existing render transform and starts at zero size, and both axes animate to 1 over 300
        // ms.
        card.RenderTransformOrigin = new Point(0.5, 0.5);
        card.RenderTransform = new ScaleTransform(0.0, 0.0);

        var scaleAnim = new System.Windows.Media.Animation.DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(300))) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
        var opacityAnim = new System.Windows.Media.Animation.DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(300))) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
        ((ScaleTransform)card.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        ((ScaleTransform)card.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, opacityAnim);
    }
    private void BtnFitView_Click(object sender, RoutedEventArgs e) => FitViewToSelected();

    /// <summary>
    /// Frames the selected node, or all nodes when nothing is selected. It returns early when the
    /// canvas has no nodes, even if a node is still selected.
    /// </summary>
    private void FitViewToSelected()
    {
        var allNodes = OcCanvasViewModel.Instance.GetAllNodes();
        if (allNodes.Count == 0) return;

        IReadOnlyList<CanvasNodeVm> target = _selectedNode == null
            ? allNodes.ToList()
            : new[] { _selectedNode };

        FitNodesToViewport(target);

    }

    private void FitViewToAll()
    {
        var allNodes = OcCanvasViewModel.Instance.GetAllNodes();
        if (allNodes.Count == 0) return;

        FitNodesToViewport(allNodes);
    }

    private void FitNodesToViewport(IReadOnlyList<CanvasNodeVm> nodes)
    {
        if (nodes.Count == 0) return;

        // The box adds a 60 margin on each side, assumes a card width of 160 and uses each card's
        // measured height. For example, nodes at x 0 and 500 give minX −60 and maxX 720, so boxW
        // is 780.
        var minX = nodes.Min(n => n.PositionX) - 60;
        var minY = nodes.Min(n => n.PositionY) - 60;
        var maxX = nodes.Max(n => n.PositionX + 160) + 60;
        var maxY = nodes.Max(n => n.PositionY + n.ActualCardHeight) + 60;

        // Math.Max(1, …) keeps width and height above zero so the divisions below stay finite.
        var boxW = Math.Max(1, maxX - minX);
        var boxH = Math.Max(1, maxY - minY);

        var scaleX = CanvasContainer.ActualWidth / boxW;
        var scaleY = CanvasContainer.ActualHeight / boxH;
        // The 0.9 factor leaves about 10% of the viewport as border. The result is clamped between
        // ZoomMin and ZoomMax. For example, an 800 viewport and a 400 box give 2 × 0.9 = 1.8.
        var scale = Math.Max(ZoomMin, Math.Min(ZoomMax, Math.Min(scaleX, scaleY) * 0.9));

        CanvasScale.ScaleX = scale;
        CanvasScale.ScaleY = scale;
        // The translate centres the scaled box in the viewport. With minX −60, scale 1, an
        // 900-wide viewport and a 780 box, X = 60 + 60 = 120.
        CanvasTranslate.X = -minX * scale + (CanvasContainer.ActualWidth - boxW * scale) / 2;
        CanvasTranslate.Y = -minY * scale + (CanvasContainer.ActualHeight - boxH * scale) / 2;

        UpdateZoomLabel();
    }
}
