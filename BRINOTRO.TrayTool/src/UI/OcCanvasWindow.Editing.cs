/*
 * Keeps the node canvas window's cards, tabs, keyboard shortcuts, deletion, undo/redo and toolbar
 * actions in step with the shared OcCanvasViewModel.Instance. RenderNodes diffs the incoming nodes
 * against _nodeControlsById, updating or building cards and then rebuilding edges. Each edit
 * (delete, undo, redo, add router) goes through the view model, then refreshes the undo/redo
 * buttons and starts SaveLayoutAsync with the current pan and zoom. Deletion takes two Delete
 * presses within three seconds, tracked by the pending id fields and a DispatcherTimer. The remote
 * picker lists configured MultiOcManager instances and marks the ones already on the canvas.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.UI.Canvas;

namespace BRINOTRO.TrayTool.UI;

public partial class OcCanvasWindow : Window
{
    // ── 渲染 ───────────────────────────────────────────────────────────────────

    private void RenderNodes(IReadOnlyList<CanvasNodeVm> nodes)
    {
        // With no nodes, every card and the id map are cleared and the empty hint is shown. The
        // minimap, refresh time and status bar are still updated so they do not keep stale values.
        // Edges are not rebuilt in this branch.
        if (nodes.Count == 0)
        {
            NodeLayer.Children.Clear();
            _nodeControlsById.Clear();
            EmptyHint.Visibility = Visibility.Visible;
            TxtNodeCount.Text = "0 节点";
            UpdateMinimapDots(nodes);
            _lastRefreshAt = DateTime.Now;
            UpdateStatusBar(nodes);
            return;
        }

        EmptyHint.Visibility = Visibility.Collapsed;
        TxtNodeCount.Text = $"{nodes.Count} 节点";

        // Ordinal comparison, so ids that differ only in case get separate cards. The stale ids
        // are copied into a list first because removing entries from the dictionary while its Keys
        // are still being enumerated would throw.
        var newIds = nodes.Select(n => n.NodeId).ToHashSet(StringComparer.Ordinal);
        var staleIds = _nodeControlsById.Keys.Except(newIds).ToList();
        foreach (var id in staleIds)
        {
            NodeLayer.Children.Remove(_nodeControlsById[id]);
            _nodeControlsById.Remove(id);
        }

        foreach (var node in nodes)
        {
            // Existing cards are updated and moved in place rather than rebuilt, so the same
            // Border and its wired mouse handlers are kept.
            if (_nodeControlsById.TryGetValue(node.NodeId, out var existing))
            {
                UpdateNodeCardInPlace(existing, node);
                System.Windows.Controls.Canvas.SetLeft(existing, node.PositionX);
                System.Windows.Controls.Canvas.SetTop(existing, node.PositionY);
            }
            else
            {
                // New cards are registered in _nodeControlsById, which is the map the next refresh
                // diffs against.
                var card = BuildNodeCard(node);
                System.Windows.Controls.Canvas.SetLeft(card, node.PositionX);
                System.Windows.Controls.Canvas.SetTop(card, node.PositionY);
                NodeLayer.Children.Add(card);
                _nodeControlsById[node.NodeId] = card;
            }
        }

        // Edges are rebuilt only after every card has been placed. ToDictionary throws if two
        // nodes in the list share a NodeId.
        if (_edgeRenderer is not null)
        {
            var edges = OcCanvasViewModel.Instance.GetEdges();
            var nodeMap = nodes.ToDictionary(n => n.NodeId, StringComparer.Ordinal);
            _edgeRenderer.RebuildEdges(edges, nodeMap);
        }

        UpdateMinimapDots(nodes);
        _lastRefreshAt = DateTime.Now;
        UpdateStatusBar(nodes);

        // The detail panel is refreshed with the new instance of the selected node. If that node
        // is gone, the panel is left as it was.
        if (_selectedNode is not null)
        {
            var updated = nodes.FirstOrDefault(n => n.NodeId == _selectedNode.NodeId);
            if (updated is not null) ShowNodeDetail(updated);
        }
    }

    private static void UpdateNodeCardInPlace(Border card, CanvasNodeVm node)
    {
        CanvasNodeRenderer.UpdateInPlace(card, node);
    }

    /// <summary>
    /// 节点渲染委托给 CanvasNodeRenderer.Build。
    /// </summary>
    private Border BuildNodeCard(CanvasNodeVm node)
    {
        // The double-click handler below expects card.Tag to hold the CanvasNodeVm. The node id is
        // stored separately in PortTagProperty.
        var card = CanvasNodeRenderer.Build(node,
            NodeCard_MouseLeftButtonDown,
            NodeCard_MouseLeftButtonUp,
            NodeCard_MouseMove,
            NodeCard_DoubleClick);
        card.SetValue(PortTagProperty, node.NodeId);
        return card;
    }

    private void NodeCard_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border card) return;
        if (card.Tag is not CanvasNodeVm node) return;

        // A remote-instance node with a non-empty instance id opens the hub editor through the app
        // dispatcher and skips the chat. If Application.Current is not BRINOTROTrayApp, nothing
        // opens, but the event is still handled. Remote nodes without an id fall through to
        // OpenNodeChat.
        if (node.NodeType == CanvasNodeType.RemoteOcInstance)
        {
            var instanceId = node.GetRemoteInstanceId();
            if (!string.IsNullOrEmpty(instanceId))
            {
                (Application.Current as App.BRINOTROTrayApp)?.Dispatcher.InvokeAsync(() =>
                    OcHubWindow.OpenAndEditInstance(instanceId));
                e.Handled = true;
                return;
            }
        }

        OpenNodeChat(node);
        e.Handled = true;
    }

    // ── 标签切换 ───────────────────────────────────────────────────────────────

    private void Tab_Detail_Click(object sender, RoutedEventArgs e) => SwitchTab(0);
    private void Tab_Log_Click(object sender, RoutedEventArgs e) => SwitchTab(1);
    private void Tab_Template_Click(object sender, RoutedEventArgs e) => SwitchTab(2);

    /// <summary>
    /// Index 0 is detail, 1 is log and 2 is template. Any other index collapses all three panels
    /// and deactivates every tab, but it is still stored in _activeTab.
    /// </summary>
    private void SwitchTab(int index)
    {
        _activeTab = index;
        PanelDetail.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        PanelLog.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        PanelTemplate.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;

        SetTabActive(TabDetailBorder, TabDetail, index == 0);
        SetTabActive(TabLogBorder, TabLog, index == 1);
        SetTabActive(TabTemplateBorder, TabTemplate, index == 2);
    }

    /// <summary>
    /// Inactive tabs get a transparent background and border and a dimmer text brush.
    /// </summary>
    private static void SetTabActive(Border border, Button btn, bool active)
    {
        border.Background = active ? MakeBrush("#0D1A24") : Brushes.Transparent;
        border.BorderBrush = active ? MakeBrush("#1B6B9E") : Brushes.Transparent;
        btn.Foreground = active ? MakeBrush("#78B0C8") : MakeBrush("#507888");
    }

    // ── 键盘 ───────────────────────────────────────────────────────────────────

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        var focus = e.OriginalSource as TextBox;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a TextBox are left alone, so Delete, F, Ctrl+Z and the rest edit text
        // normally there.
        if (e.OriginalSource is TextBox) return;

        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        // Each shortcut below is a separate if rather than an else-if, so every matching block
        // runs for one key press.
        switch (e.Key)
        {
            case Key.Delete:
                DeleteSelected();
                e.Handled = true;
                break;
        }

        // Esc: 取消连线创建，或清空当前选中
        if (e.Key == Key.Escape)
        {
            // Esc first cancels an edge drag that is in progress. Only when no drag is active does
            // it clear the edge and node selection. The condition popup is hidden in both cases.
            if (_edgeSrcNode is not null) { CancelEdgeCreation(); }
            else
            {
                _selectedEdgeId = null;
                _selectedNodeId = null;
                _selectedNode = null;
                BtnDeleteEdge.IsEnabled = false;
                TxtNoSelection.Visibility = Visibility.Visible;
                NodeDetailContent.Visibility = Visibility.Collapsed;
            }
            EdgeConditionPopup.Visibility = Visibility.Collapsed;
            e.Handled = true;
        }

        // Ctrl+S
        if (ctrl && e.Key == Key.S)
        {
            // The save is started without awaiting it, using the pan offset and horizontal scale,
            // and the status text shows the time immediately.
            _ = OcCanvasViewModel.Instance.SaveLayoutAsync(
                CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
            TxtStatusBar.Text = $"已保存  {DateTime.Now:HH:mm:ss}";
            e.Handled = true;
        }

        // Ctrl+Z / Ctrl+Shift+Z — 撤销 / 重做
        if (ctrl && !shift && e.Key == Key.Z)
        {
            // Ctrl+Z needs Shift to be up so that Ctrl+Shift+Z reaches the redo branch. A failed
            // undo leaves the status and buttons unchanged, but the key is still consumed.
            if (OcCanvasViewModel.Instance.Undo())
            {
                TxtStatusBar.Text = "已撤销";
                UpdateUndoRedoButtons();
                OcCanvasViewModel.Instance.SaveLayoutAsync(
                    CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
            }
            e.Handled = true;
        }
        // Redo is reached by Ctrl+Shift+Z or by Ctrl+Y, with or without Shift.
        if ((ctrl && shift && e.Key == Key.Z) || (ctrl && e.Key == Key.Y))
        {
            if (OcCanvasViewModel.Instance.Redo())
            {
                TxtStatusBar.Text = "已重做";
                UpdateUndoRedoButtons();
                OcCanvasViewModel.Instance.SaveLayoutAsync(
                    CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
            }
            e.Handled = true;
        }

        // 视图居中
        if (e.Key == Key.F && !ctrl) { FitViewToSelected(); e.Handled = true; }
        // F without Ctrl, with Shift allowed, fits the view to the selection. Ctrl+Shift+F fits
        // all nodes. Ctrl+F alone is not handled.
        if (ctrl && shift && e.Key == Key.F) { FitViewToAll(); e.Handled = true; }

        // Ctrl+K
        if (ctrl && e.Key == Key.K) { OpenQuickSearch(); e.Handled = true; }
    }

    // ── 删除 ───────────────────────────────────────────────────────────────────

    private void DeleteSelected()
    {
        // A selected edge takes priority, so when both an edge and a node are selected, only the
        // edge is offered for deletion.
        if (_selectedEdgeId is not null)
        {
            ConfirmAndDeleteEdge(_selectedEdgeId);
            return;
        }

        if (_selectedNodeId is not null)
        {
            ConfirmAndDeleteNode(_selectedNodeId);
        }
    }

    private void ConfirmAndDeleteNode(string nodeId)
    {
        // The first press arms the node and the second press on the same id executes the delete.
        // For example, Delete on A arms A and a second Delete removes A. Delete on B in between
        // moves the pending target to B and restarts the timer.
        if (_pendingDeleteNodeId == nodeId)
            ExecuteDeleteNode(nodeId);
        else
        {
            var node = OcCanvasViewModel.Instance.GetNodes().FirstOrDefault(n => n.NodeId == nodeId);
            if (node is null) return;

            // Only Router and RemoteOcInstance nodes can be deleted by hand. Other types are
            // reported and are not armed.
            if (node.NodeType is not (CanvasNodeType.Router or CanvasNodeType.RemoteOcInstance))
            {
                TxtStatusBar.Text = "此类型节点不可手动删除（由系统管理）";
                return;
            }

            // Arming a node clears any pending edge, so at most one target is pending at a time.
            _pendingDeleteNodeId = nodeId;
            _pendingDeleteEdgeId = null;
            TxtStatusBar.Text = $"确认删除节点「{node.DisplayName}」？再次按 Delete 确认，3 秒后自动取消";
            StartDeleteConfirmTimer();
        }
    }

    private void ConfirmAndDeleteEdge(string edgeId)
    {
        // Edges have no type restriction, so any edge id can be armed.
        if (_pendingDeleteEdgeId == edgeId)
            ExecuteDeleteEdge(edgeId);
        else
        {
            _pendingDeleteEdgeId = edgeId;
            _pendingDeleteNodeId = null;
            TxtStatusBar.Text = "确认删除此连线？再次按 Delete 确认，3 秒后自动取消";
            StartDeleteConfirmTimer();
        }
    }

    private void StartDeleteConfirmTimer()
    {
        // The old timer is stopped before it is replaced. Its Tick would otherwise fire and cancel
        // the newly armed request early.
        _deleteConfirmTimer?.Stop();
        _deleteConfirmTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        // On expiry both pending ids are cleared, so the next Delete press arms again instead of
        // executing.
        _deleteConfirmTimer.Tick += (_, _) =>
        {
            _deleteConfirmTimer?.Stop();
            _deleteConfirmTimer = null;
            _pendingDeleteNodeId = null;
            _pendingDeleteEdgeId = null;
            TxtStatusBar.Text = "删除已取消";
        };
        _deleteConfirmTimer.Start();
    }

    private void ExecuteDeleteNode(string nodeId)
    {
        // Pending state is cleared before the existence check, so a request for a vanished node
        // does not stay armed.
        _deleteConfirmTimer?.Stop();
        _deleteConfirmTimer = null;
        _pendingDeleteNodeId = null;
        _pendingDeleteEdgeId = null;

        // The node is looked up again because it may have been removed between the two presses.
        var node = OcCanvasViewModel.Instance.GetNodes().FirstOrDefault(n => n.NodeId == nodeId);
        if (node is null)
        {
            TxtStatusBar.Text = "节点已不存在";
            return;
        }

        // After removal, both delete buttons are disabled and the detail panel is hidden. The undo
        // buttons are then refreshed to match the new history.
        OcCanvasViewModel.Instance.RemoveNode(nodeId);
        _selectedNodeId = null;
        BtnDeleteNode.IsEnabled = false;
        BtnDeleteEdge.IsEnabled = false;
        TxtNoSelection.Visibility = Visibility.Visible;
        NodeDetailContent.Visibility = Visibility.Collapsed;
        UpdateUndoRedoButtons();
        OcCanvasViewModel.Instance.SaveLayoutAsync(
            CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
        TxtStatusBar.Text = $"节点已删除  Ctrl+Z 可撤销";
    }

    private void ExecuteDeleteEdge(string edgeId)
    {
        _deleteConfirmTimer?.Stop();
        _deleteConfirmTimer = null;
        _pendingDeleteEdgeId = null;
        _pendingDeleteNodeId = null;

        var edges = OcCanvasViewModel.Instance.GetEdges();
        // All returns true on an empty list, so with no edges left this reports that the edge no
        // longer exists.
        if (edges.All(e => e.EdgeId != edgeId))
        {
            TxtStatusBar.Text = "连线已不存在";
            return;
        }

        OcCanvasViewModel.Instance.RemoveEdge(edgeId, record: true);
        _selectedEdgeId = null;
        BtnDeleteEdge.IsEnabled = false;
        UpdateUndoRedoButtons();
        OcCanvasViewModel.Instance.SaveLayoutAsync(
            CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
        TxtStatusBar.Text = $"连线已删除  Ctrl+Z 可撤销";
    }

    // ── 撤销 / 重做 ───────────────────────────────────────────────────────────

    private void BtnUndo_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as the Ctrl+Z shortcut: the layout is saved only when Undo reports success.
        if (OcCanvasViewModel.Instance.Undo())
        {
            TxtStatusBar.Text = "已撤销";
            UpdateUndoRedoButtons();
            OcCanvasViewModel.Instance.SaveLayoutAsync(
                CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
        }
    }

    private void BtnRedo_Click(object sender, RoutedEventArgs e)
    {
        if (OcCanvasViewModel.Instance.Redo())
        {
            TxtStatusBar.Text = "已重做";
            UpdateUndoRedoButtons();
            OcCanvasViewModel.Instance.SaveLayoutAsync(
                CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
        }
    }

    /// <summary>
    /// Called after every action in this window that changes the history, so the toolbar matches
    /// CanUndo and CanRedo.
    /// </summary>
    private void UpdateUndoRedoButtons()
    {
        var vm = OcCanvasViewModel.Instance;
        BtnUndo.IsEnabled = vm.CanUndo;
        BtnRedo.IsEnabled = vm.CanRedo;
    }

    // ── 工具栏按钮 ─────────────────────────────────────────────────────────────

    private void BtnAddRouter_Click(object sender, RoutedEventArgs e)
    {
        // Converts the viewport centre to world coordinates by removing the pan and dividing by
        // the scale. The node is then shifted up and left by 80 and 40. For example, an 800x600
        // container with translate (100, 50) and scale 2 gives cx 300 and cy 250, so world (150 −
        // 80, 125 − 40) = (70, 85).
        var cx = CanvasContainer.ActualWidth / 2 - CanvasTranslate.X;
        var cy = CanvasContainer.ActualHeight / 2 - CanvasTranslate.Y;
        var worldX = cx / CanvasScale.ScaleX - 80;
        var worldY = cy / CanvasScale.ScaleY - 40;

        // The id is a hyphen-free GUID. The two ports come with two labels, and positions are
        // clamped to be at least zero. AccountId has one-second resolution, so routers added
        // within the same second share it.
        var routerNode = new CanvasNodeVm
        {
            NodeId = Guid.NewGuid().ToString("N"),
            NodeType = CanvasNodeType.Router,
            RouterLabel = "路由节点",
            RouterPortCount = 2,
            RouterPortLabels = ["分支 A", "分支 B"],
            PositionX = Math.Max(0, worldX),
            PositionY = Math.Max(0, worldY),
            DisplayName = "路由",
            ChannelType = "router",
            AccountId = $"router-{DateTime.Now:HHmmss}",
            State = CanvasNodeState.Connected,
        };
        OcCanvasViewModel.Instance.AddRouterNode(routerNode);
        UpdateUndoRedoButtons();
        OcCanvasViewModel.Instance.SaveLayoutAsync(
            CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
        TxtStatusBar.Text = $"已添加路由节点 [{routerNode.RouterLabel}]";
    }

    private void BtnAddRemote_Click(object sender, RoutedEventArgs e)
    {
        // The button toggles the picker: a second click closes it.
        if (RemoteNodePicker.Visibility == Visibility.Visible)
        {
            CloseRemotePicker();
            return;
        }
        // The picker is positioned, its search is reset and its list rebuilt before it is shown,
        // and then the search box takes focus.
        PositionRemotePicker();
        TxtPickerSearch.Text = string.Empty;
        _pickerSearchTerm = string.Empty;
        RefreshRemotePickerList();
        RemoteNodePicker.Visibility = Visibility.Visible;
        TxtPickerSearch.Focus();
    }

    private void PositionRemotePicker()
    {
        try
        {
            // Aligns the picker 8 units left of the button's position in container coordinates,
            // clamped at 0 and 44 from the top. TransformToAncestor throws when CanvasContainer is
            // not an ancestor, and the fallback margin is used then.
            var origin = BtnAddRemote.TransformToAncestor(CanvasContainer).Transform(new Point(0, 0));
            var left = Math.Max(0, origin.X - 8);
            RemoteNodePicker.Margin = new Thickness(left, 44, 0, 0);
        }
        catch
        {
            RemoteNodePicker.Margin = new Thickness(80, 44, 0, 0);
        }
    }

    private void CloseRemotePicker()
        => RemoteNodePicker.Visibility = Visibility.Collapsed;

    private void BtnCloseRemotePicker_Click(object sender, RoutedEventArgs e)
        => CloseRemotePicker();

    private void TxtPickerSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The search term is trimmed, and the placeholder shows only while it is empty.
        _pickerSearchTerm = TxtPickerSearch.Text.Trim();
        TxtPickerSearchPlaceholder.Visibility = string.IsNullOrEmpty(_pickerSearchTerm)
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshRemotePickerList();
    }

    private void RefreshRemotePickerList()
    {
        // The list is rebuilt from scratch on every call.
        PickerInstanceList.Children.Clear();

        var allNodes = OcCanvasViewModel.Instance.GetAllNodes();
        // Collects the instance ids of remote nodes already on the canvas, compared
        // case-insensitively.
        var onCanvasIds = new HashSet<string>(
            allNodes.Where(n => n.NodeType == CanvasNodeType.RemoteOcInstance)
                    .Select(n => n.GetRemoteInstanceId()!),
            StringComparer.OrdinalIgnoreCase);

        // Instances whose id is exactly "primary" (case-sensitive) are never listed.
        var all = MultiOcManager.Instance.GetAll()
            .Where(c => c.Config.InstanceId != "primary")
            .ToList();

        // Matches label, WsUrl or SSH host, ignoring case. A missing SSH config counts as an empty
        // host.
        if (!string.IsNullOrEmpty(_pickerSearchTerm))
        {
            var term = _pickerSearchTerm;
            all = all.Where(c =>
                c.Config.Label.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                c.Config.WsUrl.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                (c.Config.SshConfig?.SshHost ?? "").Contains(term, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Instances not yet on the canvas come first, then those already on it, each group sorted
        // by label. For example, B on the canvas with A and C off it gives the order A, C, B.
        all = all.OrderBy(c => onCanvasIds.Contains(c.Config.InstanceId) ? 1 : 0)
                 .ThenBy(c => c.Config.Label)
                 .ToList();

        // The empty-state message differs between having no instances configured and having no
        // match for the search term.
        if (all.Count == 0)
        {
            PickerEmptyState.Visibility = Visibility.Visible;
            PickerInstanceList.Visibility = Visibility.Collapsed;
            TxtPickerEmptyMsg.Text = string.IsNullOrEmpty(_pickerSearchTerm)
                ? "尚未配置远程 OC 实例"
                : $"无匹配 \"{_pickerSearchTerm}\"";
            TxtPickerSubtitle.Text = "远程 OC 节点选择器";
            TxtPickerFooter.Text = "前往 设置 → SpryClawX → 远程 OC 添加实例";
            return;
        }

        PickerEmptyState.Visibility = Visibility.Collapsed;
        PickerInstanceList.Visibility = Visibility.Visible;
        // The on-canvas count covers every remote node on the canvas, not just the filtered rows.
        // For example, a search showing 3 rows with 5 remote nodes present reads "3 个实例 · 5 已在画布".
        TxtPickerSubtitle.Text = $"{all.Count} 个实例 · {onCanvasIds.Count} 已在画布";
        TxtPickerFooter.Text = "点击添加 · 绿点 = 已在画布 · 点击已有行可定位节点";

        foreach (var conn in all)
        {
            // Each row is built with its on-canvas flag, using the same case-insensitive set.
            var isOnCanvas = onCanvasIds.Contains(conn.Config.InstanceId);
            PickerInstanceList.Children.Add(BuildPickerRow(conn, isOnCanvas));
        }
    }
}
