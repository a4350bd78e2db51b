/*
 * Handles the mouse and toolbar interaction of the node canvas window: zooming and panning the
 * view, dragging node cards, drawing and confirming new edges, selecting edges, and importing and
 * exporting canvas files. All graph data is read from and written to the shared
 * OcCanvasViewModel.Instance, while the window itself keeps only transient interaction state in
 * fields. A node drag runs as mouse-down, then mouse-move, then mouse-up, and each step depends on
 * the fields set by the one before. Edge creation runs as BeginEdgeCreation, then hover updates,
 * then FinishEdgeCreation, then the condition popup, and ends in either BtnConfirmEdge_Click or
 * CancelEdgeCreation.
 */
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.UI.Canvas;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// OC Canvas 主窗口 Code Behind。
/// 负责：画布缩放/平移、节点拖拽、连线创建与选中、导入导出 .occanvas、快速搜索。
/// </summary>
public partial class OcCanvasWindow
{
    // ── 缩放 ─────────────────────────────────────────────────────

    private void ApplyZoom(double delta)
    {
        // Zoom is centred on the middle of the visible container rather than on the mouse
        // position.
        var pivot = new Point(
            CanvasContainer.ActualWidth  / 2.0,
            CanvasContainer.ActualHeight / 2.0);

        double oldScale = CanvasScale.ScaleX;
        // The scale is clamped between ZoomMin and ZoomMax. Once it is already at a bound, a further
        // step yields the same value.
        double newScale = Math.Max(ZoomMin, Math.Min(ZoomMax, oldScale + delta));
        // Returns early when the clamp leaves the scale unchanged, so zooming at a bound leaves
        // the translation and the label as they are.
        if (Math.Abs(newScale - oldScale) < 0.000001) return;

        // The translation is rescaled about the pivot so that the canvas point under the pivot
        // stays put. Example: with screen = canvas × scale + translate, pivot 400, translate 100
        // and scale 1.0 → 1.5 give ratio 1.5 and a new translate of 400 − 1.5 × 300 = −50. Canvas
        // point 300 stays under the pivot, since (400 + 50) / 1.5 = 300.
        double ratio = newScale / oldScale;
        CanvasTranslate.X = pivot.X - ratio * (pivot.X - CanvasTranslate.X);
        CanvasTranslate.Y = pivot.Y - ratio * (pivot.Y - CanvasTranslate.Y);

        // Both axes get the same value, so the zoom is always uniform.
        CanvasScale.ScaleX = newScale;
        CanvasScale.ScaleY = newScale;

        UpdateZoomLabel();
    }

    /// <summary>
    /// Returns the view to scale 1 and zero offset. It changes only the transforms, not any node
    /// positions.
    /// </summary>
    private void ResetView()
    {
        CanvasScale.ScaleX = 1.0;
        CanvasScale.ScaleY = 1.0;
        CanvasTranslate.X = 0.0;
        CanvasTranslate.Y = 0.0;
        UpdateZoomLabel();
    }

    private void UpdateZoomLabel()
    {
        // The int cast truncates rather than rounds, so a scale of 1.256 shows as 125%.
        TxtZoomLevel.Text = $"{(int)(CanvasScale.ScaleX * 100)}%";
    }

    // ── 节点拖拽 ─────────────────────────────────────────────────

    private void NodeCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border card || card.Tag is not CanvasNodeVm node)
            return;

        // Selecting a node clears any edge selection. Only Router nodes can be deleted from the
        // toolbar.
        _selectedNode = node;
        _selectedNodeId = node.NodeId;
        BtnDeleteNode.IsEnabled = node.NodeType == CanvasNodeType.Router;
        BtnDeleteEdge.IsEnabled = false;
        _selectedEdgeId = null;

        ShowNodeDetail(node);
        if (_activeTab != 0)
            SwitchTab(0);

        // 记录拖拽起始位置（画布坐标）
        var canvasPos = CoordinateHelper.ScreenToCanvas(
            e.GetPosition(CanvasContainer), NodeCanvas);

        // A press only arms a drag. _isDraggingNode stays false until the move threshold is
        // crossed, so a plain click never moves the node.
        _draggingNode = node;
        _draggingCard = sender as Border;
        // The offset is the node's position minus the cursor's canvas position. Adding it back
        // during moves keeps the card at the same grab point instead of snapping its corner to the
        // cursor.
        _dragCanvasOffset = new Point(node.PositionX - canvasPos.X, node.PositionY - canvasPos.Y);
        _isDraggingNode = false;

        (sender as UIElement)?.CaptureMouse();
        // Marks the routed event handled so parent elements do not also react to the press.
        e.Handled = true;
    }

    private void NodeCard_MouseMove(object sender, MouseEventArgs e)
    {
        // Ignores moves when no press was armed on a card, or after the button was released
        // outside the captured element.
        if (_draggingNode == null || sender is not UIElement) return;
        if (e.LeftButton != MouseButtonState.Pressed) return;

        var currentCanvasPos = CoordinateHelper.ScreenToCanvas(
            e.GetPosition(CanvasContainer), NodeCanvas);

        double newX = currentCanvasPos.X + _dragCanvasOffset.X;
        double newY = currentCanvasPos.Y + _dragCanvasOffset.Y;

        // 拖拽阈值：移动超过 4px 才视为拖拽（避免误判单击）
        if (!_isDraggingNode)
        {
            // Because of the grab offset, newX equals PositionX until the cursor moves, so this
            // measures cursor travel in canvas units. Example: a move of (3, 3) gives √18 ≈ 4.24,
            // which starts the drag, while (2, 2) gives about 2.83 and is ignored.
            double dx = newX - _draggingNode.PositionX;
            double dy = newY - _draggingNode.PositionY;
            if (Math.Sqrt(dx * dx + dy * dy) < 4) return;
            _isDraggingNode = true;
        }

        // During the drag the position is written straight onto the node object. The ViewModel is
        // only told on release.
        _draggingNode.PositionX = newX;
        _draggingNode.PositionY = newY;

        // 更新卡片渲染位置（不重绘整个画布）
        System.Windows.Controls.Canvas.SetLeft(_draggingCard, newX);
        System.Windows.Controls.Canvas.SetTop(_draggingCard, newY);

        // 更新关联边
        if (_edgeRenderer != null)
        {
            // The id lookup is rebuilt on every move. Edges whose other endpoint is missing from
            // the node list are skipped rather than redrawn.
            var allNodes = OcCanvasViewModel.Instance.GetAllNodes().ToDictionary(n => n.NodeId, StringComparer.Ordinal);
            foreach (var edge in OcCanvasViewModel.Instance.GetEdges())
            {
                if (edge.SourceNodeId == _draggingNode.NodeId ||
                    edge.TargetNodeId == _draggingNode.NodeId)
                {
                    if (allNodes.TryGetValue(edge.SourceNodeId, out var src) &&
                        allNodes.TryGetValue(edge.TargetNodeId, out var dst))
                    {
                        _edgeRenderer.UpdateEdge(edge, src, dst);
                    }
                }
            }
        }

        // The minimap is refreshed on every move so its dots follow the card live.
        UpdateMinimapDots(OcCanvasViewModel.Instance.GetAllNodes());
        e.Handled = true;
    }

    private void NodeCard_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_draggingNode == null) return;

        (sender as UIElement)?.ReleaseMouseCapture();

        // The position is committed only if the threshold was crossed, so a click without a drag
        // leaves the stored position untouched.
        if (_isDraggingNode)
        {
            // 写入 ViewModel 并防抖保存
            OcCanvasViewModel.Instance.UpdateNodePosition(
                _draggingNode.NodeId, _draggingNode.PositionX, _draggingNode.PositionY);
            ScheduleDragSave();
        }

        // The drag fields are cleared whether or not a drag happened, so the next press starts
        // clean.
        _isDraggingNode = false;
        _draggingNode = null;
        _draggingCard = null;
        e.Handled = true;
    }

    /// <summary>
    /// Debounces saving. Each call stops the previous timer and starts a new 600 ms one, so a burst
    /// of drags within that window results in a single save.
    /// </summary>
    private void ScheduleDragSave()
    {
        _dragSaveTimer?.Stop();
        _dragSaveTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(600),
        };
        _dragSaveTimer.Tick += (_, _) =>
        {
            // The timer is stopped on its first tick, so each scheduled save runs once. It saves
            // the current pan and zoom values.
            _dragSaveTimer.Stop();
            OcCanvasViewModel.Instance.SaveLayoutAsync(
                CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
        };
        _dragSaveTimer.Start();
    }

    // ── 端口 Hover ───────────────────────────────────────────────

    private void UpdatePortHover(Point screenPos)
    {
        // Port hit testing uses a tolerance of 12 canvas units around each port. The first node in
        // list order that matches wins.
        var canvasPos = CoordinateHelper.ScreenToCanvas(screenPos, NodeCanvas);

        // 遍历所有节点检测端口命中
        var nodes = OcCanvasViewModel.Instance.GetNodes();
        CanvasNodeVm? matchedNode = null;

        foreach (var node in nodes)
        {
            if (CoordinateHelper.HitTestOutputPort(canvasPos, node, 12) ||
                CoordinateHelper.HitTestInputPort(canvasPos, node, 12))
            {
                matchedNode = node;
                break;
            }
        }

        // The highlight is rebuilt only when the hovered node id changes, including to or from
        // null, not on every mouse move.
        if (matchedNode?.NodeId != _hoveredPortNode?.NodeId)
        {
            _hoveredPortNode = matchedNode;
            UpdatePortHighlight(matchedNode, canvasPos);
        }

        // 更新预览边终点（随鼠标实时移动）
        if (_edgeSrcNode != null)
            UpdatePreviewEdge(canvasPos, matchedNode);
    }

    private void UpdatePortHighlight(CanvasNodeVm? node, Point canvasPos)
    {
        // 清除旧高亮
        if (_portHighlightDot != null)
        {
            HudLayer.Children.Remove(_portHighlightDot);
            _portHighlightDot = null;
        }

        if (node == null) return;

        // The output port is tested first, so if both ports are within tolerance the output port
        // is highlighted.
        bool isOutput = CoordinateHelper.HitTestOutputPort(canvasPos, node, 12);
        var portPos = isOutput ? node.OutputPort : node.InputPort;

        // Removing the old dot first keeps at most one highlight dot on the HUD. The dot is 12
        // wide, and the −6 offsets centre it on the port.
        _portHighlightDot = new Ellipse
        {
            Width = 12,
            Height = 12,
            Fill = MakeBrush(isOutput ? "#4DDB6F" : "#1B8FE0"),
            Opacity = 0.85,
            IsHitTestVisible = false
        };

        System.Windows.Controls.Canvas.SetLeft(_portHighlightDot, portPos.X - 6);
        System.Windows.Controls.Canvas.SetTop(_portHighlightDot, portPos.Y - 6);
        HudLayer.Children.Add(_portHighlightDot);
    }

    // ── 连线创建 ─────────────────────────────────────────────────

    private void BeginEdgeCreation(CanvasNodeVm srcNode)
    {
        // Setting _edgeSrcNode is what makes UpdatePortHover start driving the preview edge.
        _edgeSrcNode = srcNode;

        // 在 HUD 层创建临时预览边 Path
        _previewEdgePath = new System.Windows.Shapes.Path
        {
            Stroke = MakeBrush("#4DDB6F"),
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 5, 3 },
            IsHitTestVisible = false
        };
        HudLayer.Children.Add(_previewEdgePath);

        // Hit testing on the HUD layer is turned off so the preview path does not capture mouse
        // events meant for the canvas below.
        HudLayer.IsHitTestVisible = false; // 预览边由 Canvas MouseMove 处理
    }

    private void UpdatePreviewEdge(Point currentCanvasPos, CanvasNodeVm? hoveredTarget)
    {
        if (_previewEdgePath == null || _edgeSrcNode == null) return;

        // The preview always starts at the source's output port. It snaps to the hovered node's
        // input port and turns green, or otherwise follows the cursor in grey.
        var srcPort = _edgeSrcNode.OutputPort;
        var dstPort = hoveredTarget != null ? hoveredTarget.InputPort : currentCanvasPos;

        _previewEdgePath.Stroke = hoveredTarget != null
            ? MakeBrush("#4DDB6F")
            : MakeBrush("#607888");
        // The Bezier helper returns WPF path markup text, which Geometry.Parse turns into the
        // preview geometry.
        _previewEdgePath.Data = Geometry.Parse(
            CoordinateHelper.BuildBezierPathData(srcPort, dstPort));
    }

    private void FinishEdgeCreation(CanvasNodeVm targetNode)
    {
        if (_edgeSrcNode == null) return;

        // 自连接判断
        if (_edgeSrcNode.NodeId == targetNode.NodeId)
        {
            CancelEdgeCreation();
            return;
        }

        // The endpoints are kept in the pending fields because _edgeSrcNode is cleared below,
        // which stops hover updates while the popup is open.
        _pendingEdgeSrc = _edgeSrcNode;
        _pendingEdgeDst = targetNode;

        // 删除预览边
        ClearPreviewEdge();
        ClearPortHighlight();
        _edgeSrcNode = null;

        // 显示连线类型弹窗
        ShowEdgeConditionPopup(targetNode);
    }

    /// <summary>
    /// Clears both the in-progress state and the pending pair, so the popup's cancel and close
    /// buttons also discard a half-confirmed edge.
    /// </summary>
    private void CancelEdgeCreation()
    {
        ClearPreviewEdge();
        ClearPortHighlight();
        _edgeSrcNode = null;
        _pendingEdgeSrc = null;
        _pendingEdgeDst = null;
    }

    private void ClearPreviewEdge()
    {
        if (_previewEdgePath != null)
        {
            HudLayer.Children.Remove(_previewEdgePath);
            _previewEdgePath = null;
        }
    }

    private void ClearPortHighlight()
    {
        if (_portHighlightDot != null)
        {
            HudLayer.Children.Remove(_portHighlightDot);
            _portHighlightDot = null;
        }
    }

    // ── 连线创建弹窗 ─────────────────────────────────────────────

    private void ShowEdgeConditionPopup(CanvasNodeVm nearNode)
    {
        // 弹窗定位到目标节点右侧
        var nodeScreenPos = CoordinateHelper.CanvasToScreen(
            new Point(nearNode.PositionX + 160 + 10, nearNode.PositionY), NodeCanvas);

        // The popup is clamped to stay inside the container. Example: with an 800-wide container,
        // maxX is 800 − 280 = 520, so a target at x 700 is shown at 520. If the container is
        // narrower than the popup, maxX is negative and Math.Max pins the popup to 0.
        double popupW = 280, popupH = 220;
        double maxX = CanvasContainer.ActualWidth - popupW;
        double maxY = CanvasContainer.ActualHeight - popupH;

        var safePos = new Point(
            Math.Max(0, Math.Min(nodeScreenPos.X, maxX)),
            Math.Max(0, Math.Min(nodeScreenPos.Y, maxY)));

        EdgeConditionPopup.Margin = new Thickness(safePos.X, safePos.Y, 0, 0);
        EdgeConditionPopup.Visibility = Visibility.Visible;
        // Each opening resets the form to the first edge type and condition type, with an empty,
        // hidden condition value and the route panel hidden.
        CboEdgeType.SelectedIndex = 0;
        CboConditionType.SelectedIndex = 0;
        TxtConditionValue.Text = "";
        TxtConditionValue.Visibility = Visibility.Collapsed;
        RouteConditionPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Closing the popup and pressing cancel behave the same way: both hide it and discard the
    /// pending edge.
    /// </summary>
    private void BtnCloseEdgePopup_Click(object sender, RoutedEventArgs e)
    {
        EdgeConditionPopup.Visibility = Visibility.Collapsed;
        CancelEdgeCreation();
    }

    private void BtnCancelEdge_Click(object sender, RoutedEventArgs e)
    {
        EdgeConditionPopup.Visibility = Visibility.Collapsed;
        CancelEdgeCreation();
    }

    private void CboEdgeType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before later-named controls
        // are assigned. The null checks guard that case.
        if (RouteConditionPanel == null) return;
        if (CboEdgeType.SelectedItem is ComboBoxItem item)
            RouteConditionPanel.Visibility = item.Tag?.ToString() == "Route"
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CboConditionType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TxtConditionValue == null) return;
        if (CboConditionType.SelectedItem is ComboBoxItem item)
            TxtConditionValue.Visibility = item.Tag?.ToString() == "always"
                ? Visibility.Collapsed : Visibility.Visible;
    }

    private void BtnConfirmEdge_Click(object sender, RoutedEventArgs e)
    {
        // The popup is hidden before the pending check, so it closes even when there is nothing to
        // confirm.
        EdgeConditionPopup.Visibility = Visibility.Collapsed;

        if (_pendingEdgeSrc == null || _pendingEdgeDst == null) return;

        // The combo item's Tag selects the edge type. A missing or unknown tag falls back to
        // DataFlow.
        var edgeTypeTag = (CboEdgeType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "DataFlow";
        var edgeType = edgeTypeTag switch
        {
            "BelongsTo" => EdgeType.BelongsTo,
            "Route"     => EdgeType.Route,
            _           => EdgeType.DataFlow,
        };

        RouteConditionSpec? condition = null;
        // A condition is attached only to Route edges. Its value is the trimmed text box content,
        // which is empty for "always" because the popup cleared it.
        if (edgeType == EdgeType.Route)
        {
            var condTypeTag = (CboConditionType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "always";
            condition = new RouteConditionSpec
            {
                Type  = condTypeTag,
                Value = TxtConditionValue.Text.Trim(),
            };
        }

        var edge = new OcCanvasEdge
        {
            EdgeType       = edgeType,
            SourceNodeId   = _pendingEdgeSrc.NodeId,
            TargetNodeId   = _pendingEdgeDst.NodeId,
            Condition      = condition,
        };

        // The edge is added with recording enabled, and the undo/redo buttons are refreshed right
        // after so they reflect the new entry.
        OcCanvasViewModel.Instance.AddEdge(edge, record: true);
        UpdateUndoRedoButtons();
        OcCanvasViewModel.Instance.SaveLayoutAsync(
            CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);

        _pendingEdgeSrc = null;
        _pendingEdgeDst = null;
    }

    // ── 边 HitTest 选中与删除 ─────────────────────────────────────

    private void TrySelectEdge(Point screenPos)
    {
        var canvasPos = CoordinateHelper.ScreenToCanvas(screenPos, NodeCanvas);
        var edges = OcCanvasViewModel.Instance.GetEdges();
        var nodeMap = OcCanvasViewModel.Instance.GetNodes().ToDictionary(n => n.NodeId, StringComparer.Ordinal);
        // The edge renderer hit-tests with a tolerance of 8 canvas units. If no renderer exists,
        // hitId is null and the click counts as a miss.
        var hitId = _edgeRenderer?.HitTestEdge(canvasPos, edges, nodeMap, 8);

        if (hitId != null)
        {
            // The previous edge is visually deselected before the new one is highlighted, so only
            // one edge shows as selected. Clicking the same edge again deselects it and then
            // reselects it.
            if (_selectedEdgeId != null)
            {
                var prev = edges.FirstOrDefault(e => e.EdgeId == _selectedEdgeId);
                if (prev != null && nodeMap.TryGetValue(prev.SourceNodeId, out var ps) && nodeMap.TryGetValue(prev.TargetNodeId, out var pt))
                    _edgeRenderer?.SetEdgeSelected(_selectedEdgeId, false, prev, ps, pt);
            }
            _selectedEdgeId = hitId;
            var edge = edges.FirstOrDefault(e => e.EdgeId == hitId);
            if (edge != null && nodeMap.TryGetValue(edge.SourceNodeId, out var src) && nodeMap.TryGetValue(edge.TargetNodeId, out var dst))
                _edgeRenderer?.SetEdgeSelected(hitId, true, edge, src, dst);
            BtnDeleteEdge.IsEnabled = true;
            // Selecting an edge clears the node selection and switches the detail panel back to
            // its empty placeholder.
            _selectedNode = null;
            TxtNoSelection.Visibility = Visibility.Visible;
            NodeDetailContent.Visibility = Visibility.Collapsed;
        }
        else
        {
            BtnDeleteEdge.IsEnabled = false;
            _selectedEdgeId = null;
        }
    }

    private void BtnDeleteEdge_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedEdgeId == null) return;
        // Deletion and its confirmation are left to ConfirmAndDeleteEdge.
        ConfirmAndDeleteEdge(_selectedEdgeId);
    }

    // ── 布局重排 ──────────────────────────────────────────────────

    private void BtnLayout_Click(object sender, RoutedEventArgs e)
    {
        // 重排所有节点到默认坐标
        foreach (var node in OcCanvasViewModel.Instance.GetNodes())
            OcCanvasViewModel.Instance.UpdateNodePosition(node.NodeId, -1, -1);
        // Every node position is set to −1, −1 first, and RefreshNodes runs once after the loop
        // rather than once per node.
        OcCanvasViewModel.Instance.RefreshNodes();
        TxtStatusBar.Text = "节点布局已重排";
    }

    // ── 能力/实例节点同步 ─────────────────────────────────────────

    private void SyncCapabilityNodes()
    {
        // The full capability node set is rebuilt from the factory each time and passed to the
        // ViewModel along with its node type.
        var capNodes = CapabilityNodeVmFactory.BuildAll();
        OcCanvasViewModel.Instance.SyncSpecialNodes(capNodes, CanvasNodeType.Capability);
        SpryLogger.Instance.Info(Tag, $"能力节点同步: {capNodes.Count} 个");
    }

    private void SyncInstanceNodes()
    {
        var instNodes = OcInstanceNodeVmFactory.BuildAll();
        OcCanvasViewModel.Instance.SyncSpecialNodes(instNodes, CanvasNodeType.OcInstance);
        SpryLogger.Instance.Info(Tag, $"OC 实例节点同步: {instNodes.Count} 个");
    }

    private void OnOcInstanceStatusChanged(OcInstanceStatusChangedEvent e)
    {
        // Returns quietly if the instance is no longer registered or has no matching node on the
        // canvas.
        var conn = SpryClaw.MultiOc.MultiOcManager.Instance.Get(e.InstanceId);
        if (conn == null) return;

        var node = OcCanvasViewModel.Instance.GetNodes()
            .FirstOrDefault(n => n.NodeType == CanvasNodeType.OcInstance &&
                                 n.GetOcInstanceId() == e.InstanceId);
        if (node == null) return;

        OcInstanceNodeVmFactory.UpdateVm(node, conn);
        // Only the existing card is updated in place, and only if it is currently rendered. The
        // rest of the canvas is not redrawn.
        if (_nodeControlsById.TryGetValue(node.NodeId, out var b))
            CanvasNodeRenderer.UpdateInPlace(b, node);

        TxtStatusBar.Text = $"OC 实例 [{e.InstanceLabel}] 状态: {conn.Status}";
    }

    private void OnBridgeRelayed(BridgeRelayedEvent e)
    {
        // The node id is built from the rule id with the same helper the document sync service
        // uses, so it matches the id that bridge nodes were created with.
        var nodeId = CanvasDocumentSyncService.BuildBridgeNodeId(e.Log.RuleId);
        var node = OcCanvasViewModel.Instance.GetNodes()
            .FirstOrDefault(n => n.NodeId == nodeId);
        if (node == null) return;

        // Each relay event adds one to the node's count and stamps the current UTC time as its
        // last relay.
        node.SetBridgeForwardedCount(node.GetBridgeForwardedCount() + 1);
        node.SetBridgeLastRelayAt(DateTime.UtcNow);

        if (_nodeControlsById.TryGetValue(nodeId, out var b))
            CanvasNodeRenderer.UpdateInPlace(b, node);

        // The detail panel is redrawn only if the affected node is the one selected.
        if (_selectedNode?.NodeId == nodeId)
            ShowNodeDetail(node);
    }

    // ── 导入 / 导出 ──────────────────────────────────────────────

    private async void BtnExportCanvas_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Title      = "导出 OC Canvas",
            Filter     = "OC Canvas 文件 (*.occanvas)|*.occanvas|所有文件 (*.*)|*.*",
            FileName   = CanvasImportExport.GetDefaultExportFileName(),
            DefaultExt = ".occanvas",
            AddExtension = true,
        };

        // Cancelling the dialog leaves without exporting.
        if (dlg.ShowDialog() != true) return;

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the status bar and MessageBox
            // calls after the await need. Any exception from the export is shown to the user
            // rather than escaping this async void handler.
            await CanvasImportExport.ExportAsync(
                OcCanvasViewModel.Instance.GetDocument(),
                dlg.FileName,
                ExportedByLabel).ConfigureAwait(true);

            TxtStatusBar.Text = $"画布已导出: {Path.GetFileName(dlg.FileName)}";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"导出失败: {ex.Message}", "导出错误",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnImportCanvas_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title  = "导入 OC Canvas",
            Filter = "OC Canvas 文件 (*.occanvas)|*.occanvas|所有文件 (*.*)|*.*",
        };

        if (dlg.ShowDialog() != true) return;

        // Import failures come back through result.Success and ErrorMessage rather than as
        // exceptions.
        var result = await CanvasImportExport.ImportAsync(dlg.FileName).ConfigureAwait(true);

        if (!result.Success)
        {
            MessageBox.Show($"导入失败: {result.ErrorMessage}", "导入错误",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The document is non-null whenever Success is true. It is loaded first, and RefreshNodes
        // then runs so the view shows the imported graph.
        OcCanvasViewModel.Instance.LoadDocument(result.Document!);
        OcCanvasViewModel.Instance.RefreshNodes();
        TxtStatusBar.Text = $"画布已导入: {Path.GetFileName(dlg.FileName)} " +
                            $"(schema v{result.SchemaVersion})";
    }

    // ── 快速搜索 ─────────────────────────────────────────────────

    private void OpenQuickSearch()
    {
        // SearchPopup 在 XAML 中定义，此处激活并聚焦 SearchBox
        if (FindName("SearchPopup") is System.Windows.Controls.Primitives.Popup popup)
            popup.IsOpen = true;
        // Both controls are found by name. If either is missing, that step is skipped without
        // error. The search box is cleared before it is focused.
        if (FindName("SearchBox") is TextBox box) { box.Clear(); box.Focus(); }
    }
}
