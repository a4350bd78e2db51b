using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.UI.Canvas;

namespace BRINOTRO.TrayTool.UI;

/// <summary>OcCanvasWindow 的辅助成员：画刷、状态栏、小地图、画布鼠标交互、左侧列表与快速搜索。</summary>
public partial class OcCanvasWindow
{
    /// <summary>卡片上记录节点 Id 的附加属性。</summary>
    public static readonly DependencyProperty PortTagProperty =
        DependencyProperty.RegisterAttached("PortTag", typeof(string), typeof(OcCanvasWindow));

    private int _mobileNodeSeq;
    private int _smartDeviceNodeSeq;

    /// <summary>"#RRGGBB"、"#AARRGGBB"，以及颜色后接透明度的 "#RRGGBB" + "AA"。</summary>
    private static SolidColorBrush MakeBrush(string hex)
    {
        if (hex.Length == 9 && hex[0] == '#') hex = "#" + hex[7..] + hex[1..7];
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    private static string TruncateId(string? id, int maxLen) =>
        string.IsNullOrEmpty(id) ? "—" : id.Length > maxLen ? id[..maxLen] + "…" : id;

    private void UpdateStatusBar(IReadOnlyList<CanvasNodeVm> nodes)
    {
        int connected = nodes.Count(n => n.State is CanvasNodeState.Connected or CanvasNodeState.ActiveSession or CanvasNodeState.Streaming);
        TxtCanvasInfo.Text = $"{nodes.Count} 节点 · {connected} 在线 · {OcCanvasViewModel.Instance.GetEdges().Count} 连线 · {_lastRefreshAt:HH:mm:ss}";
        NodeListBox.ItemsSource = nodes;
        NodeTree.ItemsSource = nodes;
    }

    private void UpdateMinimapDots(IReadOnlyList<CanvasNodeVm> nodes)
    {
        MinimapCanvas.Children.Clear();
        if (nodes.Count == 0) return;
        double minX = nodes.Min(n => n.PositionX), minY = nodes.Min(n => n.PositionY);
        double w = Math.Max(1, nodes.Max(n => n.PositionX) + 160 - minX), h = Math.Max(1, nodes.Max(n => n.PositionY) + 90 - minY);
        double k = Math.Min((MinimapCanvas.Width - 8) / w, (MinimapCanvas.Height - 8) / h);
        foreach (var n in nodes)
        {
            var dot = new System.Windows.Shapes.Ellipse { Width = 4, Height = 4, Fill = MakeBrush(CanvasNodeRenderer.StateColor(n.State)) };
            System.Windows.Controls.Canvas.SetLeft(dot, 2 + (n.PositionX - minX) * k);
            System.Windows.Controls.Canvas.SetTop(dot, 2 + (n.PositionY - minY) * k);
            MinimapCanvas.Children.Add(dot);
        }
    }

    private void UpdateConnectionStatus(SpryClawXStatus status)
    {
        TxtConnectionStatus.Text = $"SpryClawX: {status}";
        ConnectionDot.Fill = MakeBrush(status switch
        {
            SpryClawXStatus.Connected => "#4CAF50",
            SpryClawXStatus.Error => "#F44336",
            SpryClawXStatus.NotConnected or SpryClawXStatus.Disconnected => "#757575",
            _ => "#FFC107",
        });
    }

    // ── 画布鼠标：连线拖拽、选边、平移、滚轮缩放 ─────────────────────

    private void CanvasContainer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(CanvasContainer);
        var canvasPos = CoordinateHelper.ScreenToCanvas(pos, NodeCanvas);
        var src = OcCanvasViewModel.Instance.GetAllNodes().FirstOrDefault(n => CoordinateHelper.HitTestOutputPort(canvasPos, n));
        if (src != null) BeginEdgeCreation(src);
        else
        {
            TrySelectEdge(pos);
            if (_selectedEdgeId == null)
            {
                _isPanning = true;
                _panStart = pos;
                _panStartX = CanvasTranslate.X;
                _panStartY = CanvasTranslate.Y;
            }
        }
        ((UIElement)sender).CaptureMouse();
    }

    private void CanvasContainer_MouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(CanvasContainer);
        if (_isPanning)
        {
            CanvasTranslate.X = _panStartX + pos.X - _panStart.X;
            CanvasTranslate.Y = _panStartY + pos.Y - _panStart.Y;
        }
        else UpdatePortHover(pos);
    }

    private void CanvasContainer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ((UIElement)sender).ReleaseMouseCapture();
        if (_isPanning)
        {
            _isPanning = false;
            _ = OcCanvasViewModel.Instance.SaveLayoutAsync(CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
        }
        if (_edgeSrcNode == null) return;
        var canvasPos = CoordinateHelper.ScreenToCanvas(e.GetPosition(CanvasContainer), NodeCanvas);
        var dst = OcCanvasViewModel.Instance.GetAllNodes().FirstOrDefault(n =>
            CoordinateHelper.HitTestInputPort(canvasPos, n) || CoordinateHelper.HitTestNode(canvasPos, n));
        if (dst != null) FinishEdgeCreation(dst);
        else CancelEdgeCreation();
        HudLayer.IsHitTestVisible = true;
    }

    private void CanvasContainer_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        ApplyZoom(e.Delta > 0 ? ZoomStep : -ZoomStep);
        e.Handled = true;
    }

    // ── 左侧面板 ─────────────────────────────────────────────────

    private void LeftTab_Click(object sender, RoutedEventArgs e)
    {
        bool tree = (sender as Button)?.Tag as string == "Tree";
        NodeListBox.Visibility = tree ? Visibility.Collapsed : Visibility.Visible;
        NodeTree.Visibility = tree ? Visibility.Visible : Visibility.Collapsed;
        TabNodeList.Foreground = MakeBrush(tree ? "#507888" : "#22D3EE");
        TabNodeTree.Foreground = MakeBrush(tree ? "#22D3EE" : "#507888");
    }

    private void NodeListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => SelectNode(NodeListBox.SelectedItem as CanvasNodeVm);

    private void NodeTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) => SelectNode(e.NewValue as CanvasNodeVm);

    /// <summary>日志行：选中该路由的目标节点。</summary>
    private void LogListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LogListBox.SelectedItem is RouteLogEntry entry)
            SelectNode(OcCanvasViewModel.Instance.GetAllNodes().FirstOrDefault(n => n.NodeId == entry.Event.TargetNodeId));
    }

    /// <summary>调色板：按所选项添加对应节点。</summary>
    private void PaletteListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var index = PaletteListBox.SelectedIndex;
        if (index < 0) return;
        PaletteListBox.SelectedIndex = -1;
        switch (index)
        {
            case 0: BtnAddRouter_Click(sender, e); break;
            case 1: BtnAddRemote_Click(sender, e); break;
            case 2: BtnAddMobile_Click(sender, e); break;
            case 3: BtnAddSmartDevice_Click(sender, e); break;
            case 4: BtnOpenTTPairing_Click(sender, e); break;
        }
    }

    private void SelectNode(CanvasNodeVm? node)
    {
        if (node == null) return;
        _selectedNode = node;
        _selectedNodeId = node.NodeId;
        _selectedEdgeId = null;
        BtnDeleteEdge.IsEnabled = false;
        ShowNodeDetail(node);
        if (_activeTab != 0) SwitchTab(0);
        FitViewToSelected();
    }

    // ── 快速搜索（Ctrl+K） ───────────────────────────────────────

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _searchDebounceTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Tick -= OnSearchDebounce;
        _searchDebounceTimer.Tick += OnSearchDebounce;
        _searchDebounceTimer.Start();
    }

    private void OnSearchDebounce(object? sender, EventArgs e)
    {
        _searchDebounceTimer?.Stop();
        _lastSearchQuery = SearchBox.Text.Trim();
        var results = CanvasSearchEngine.Search(_lastSearchQuery, OcCanvasViewModel.Instance.GetAllNodes());
        SearchResultList.ItemsSource = results;
        CanvasSearchEngine.PublishSearchTelemetry(_lastSearchQuery, results.Count, false);
    }

    private void SearchResultList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SearchResultList.SelectedItem is not CanvasSearchResult r) return;
        CanvasSearchEngine.AddToHistory(_lastSearchQuery);
        CanvasSearchEngine.PublishSearchTelemetry(_lastSearchQuery, SearchResultList.Items.Count, true);
        SearchPopup.IsOpen = false;
        SelectNode(r.Node);
    }
}
