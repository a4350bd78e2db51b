/*
 * Builds, in code, the row template for route log entries. Arranges the canvas nodes into one of
 * four layouts, links the log toolbar buttons and filter box to the log panel view model, and adds
 * or removes a demo set of nodes and edges. Also opens a chat session for a node. Layout and demo
 * changes go through OcCanvasViewModel.Instance and then refit the view, and a layout also saves
 * the current pan and zoom. Demo nodes and edges all carry DemoNodePrefix in their ids, which is
 * how ClearDemoCanvas finds them. The log handlers do nothing when _logPanelVm is null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Session;
using BRINOTRO.TrayTool.UI.Canvas;
using Microsoft.Web.WebView2.Wpf;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// OC 智能调度画布窗口。
/// </summary>
public partial class OcCanvasWindow : Window
{
    // ════════════════════════════════════════════
    // DataTemplate — 日志条目
    // ════════════════════════════════════════════

    private static DataTemplate BuildLogItemTemplate()
    {
        // The tree is Border, then a vertical StackPanel holding a horizontal header (time and
        // condition label) and the display text below it. All bindings resolve against the
        // RouteLogEntry the row shows.
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));

        // Background 绑定 RowBackground
        border.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
            new System.Windows.Data.Binding("RowBackground"));

        // Only the bottom edge gets a 1-pixel line, so stacked rows are separated by a single
        // rule.
        border.SetValue(System.Windows.Controls.Border.BorderThicknessProperty,
            new Thickness(0, 0, 0, 1));
        border.SetValue(System.Windows.Controls.Border.BorderBrushProperty,
            MakeBrush("#0D1822"));
        border.SetValue(System.Windows.Controls.Border.PaddingProperty,
            new Thickness(8, 5, 8, 5));

        // ── 外层 StackPanel ──
        var outerStack = new FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
        outerStack.SetValue(System.Windows.Controls.StackPanel.OrientationProperty,
            System.Windows.Controls.Orientation.Vertical);

        // ── 第一行：时间 + 条件角标 ──
        var headerStack = new FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
        headerStack.SetValue(System.Windows.Controls.StackPanel.OrientationProperty,
            System.Windows.Controls.Orientation.Horizontal);
        headerStack.SetValue(System.Windows.FrameworkElement.MarginProperty,
            new Thickness(0, 0, 0, 2));

        var timeTb = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        timeTb.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
            new System.Windows.Data.Binding("TimeLabel"));
        timeTb.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty,
            MakeBrush("#2A4050"));
        // Header text is set to size 9, one point smaller than the display line below it.
        timeTb.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 9.0);
        timeTb.SetValue(System.Windows.FrameworkElement.MarginProperty,
            new Thickness(0, 0, 8, 0));

        var condTb = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        condTb.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
            new System.Windows.Data.Binding("ConditionLabel"));
        // Foreground is bound as well as text, so each entry supplies its own condition colour.
        condTb.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty,
            new System.Windows.Data.Binding("ConditionColor"));
        condTb.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 9.0);
        condTb.SetValue(System.Windows.FrameworkElement.MarginProperty,
            new Thickness(0, 0, 6, 0));

        headerStack.AppendChild(timeTb);
        headerStack.AppendChild(condTb);

        // ── 第二行：DisplayText ──
        var displayTb = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
        displayTb.SetBinding(System.Windows.Controls.TextBlock.TextProperty,
            new System.Windows.Data.Binding("DisplayText"));
        displayTb.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty,
            new System.Windows.Data.Binding("StatusColor"));
        displayTb.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 10.0);
        // Long text is cut with an ellipsis at the row width instead of growing the row.
        displayTb.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty,
            System.Windows.TextTrimming.CharacterEllipsis);

        outerStack.AppendChild(headerStack);
        outerStack.AppendChild(displayTb);
        border.AppendChild(outerStack);

        // The template is tied to RouteLogEntry, and the factory tree becomes its VisualTree.
        var template = new DataTemplate(typeof(RouteLogEntry));
        template.VisualTree = border;
        return template;
    }

    // ════════════════════════════════════════════
    // ═══ 布局模板 ═══
    // ════════════════════════════════════════════

    private void TplQuickStart_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        ApplyLayoutTemplate(LayoutTemplate.QuickStart);

    private void TplMultiChannel_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        ApplyLayoutTemplate(LayoutTemplate.MultiChannel);

    private void TplAiHub_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        ApplyLayoutTemplate(LayoutTemplate.AiRouterHub);

    private void TplMonitor_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        ApplyLayoutTemplate(LayoutTemplate.Monitor);

    /// <summary>
    /// The demo and clear buttons sit with the layout buttons but bypass ApplyLayoutTemplate, so
    /// they do not save the layout.
    /// </summary>
    private void TplQuickDemo_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        SeedDemoCanvas();

    private void TplClearDemo_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) =>
        ClearDemoCanvas();

    /// <summary>
    /// 应用快速开始布局模板 — 自动排列节点位置。
    /// </summary>
    private void ApplyLayoutTemplate(LayoutTemplate template)
    {
        // The nodes are copied to a list so they can be indexed. With no nodes the method returns
        // before the refresh, refit, save and status update.
        var allNodes = OcCanvasViewModel.Instance.GetNodes().ToList();
        if (allNodes.Count == 0) return;

        switch (template)
        {
            // Nodes go in one row, 200 apart, in list order. For example, the third node (i = 2)
            // lands at (460, 80).
            case LayoutTemplate.QuickStart:
                // 一行排列：按加入顺序横向铺开
                for (int i = 0; i < allNodes.Count; i++)
                    OcCanvasViewModel.Instance.UpdateNodePosition(allNodes[i].NodeId, 60 + i * 200, 80);
                break;

            case LayoutTemplate.MultiChannel:
                // 按频道分组竖向排列
                var groups = allNodes.GroupBy(n => n.ChannelType).ToList();
                // GroupBy keeps the order in which each ChannelType first appears, so group g
                // becomes column g, 200 apart, with rows 120 apart. For example, the third node of
                // the second group lands at (260, 320).
                for (int g = 0; g < groups.Count; g++)
                {
                    var group = groups[g].ToList();
                    for (int i = 0; i < group.Count; i++)
                        OcCanvasViewModel.Instance.UpdateNodePosition(
                            group[i].NodeId, 60 + g * 200, 80 + i * 120);
                }
                break;

            // Only the first Router node is centred at (400, 280). Any other Router nodes are left
            // out of both the centre and the ring, so they keep their positions.
            case LayoutTemplate.AiRouterHub:
                // 找到路由节点作为中心，其他节点环绕
                var routerNode = allNodes.FirstOrDefault(n => n.NodeType == CanvasNodeType.Router);
                var others = allNodes.Where(n => n.NodeType != CanvasNodeType.Router).ToList();

                double cx = 400, cy = 280;
                if (routerNode != null)
                    OcCanvasViewModel.Instance.UpdateNodePosition(routerNode.NodeId, cx, cy);

                // The radius stays at 200 until there are 6 or more surrounding nodes (6 × 35 =
                // 210). With 8 nodes it is 280.
                double radius = Math.Max(200, others.Count * 35);
                for (int i = 0; i < others.Count; i++)
                {
                    // The ring starts at the top (−π/2) and spaces nodes evenly. Each point is
                    // then moved 80 left and 45 up. For example, with 4 nodes at radius 200, the
                    // first lands at (320, 35).
                    double angle = 2 * Math.PI * i / Math.Max(1, others.Count) - Math.PI / 2;
                    double x = cx + radius * Math.Cos(angle) - 80;
                    double y = cy + radius * Math.Sin(angle) - 45;
                    OcCanvasViewModel.Instance.UpdateNodePosition(others[i].NodeId, x, y);
                }
                break;

            // The column count is the square root of the node count, rounded up. With 5 nodes that
            // gives 3 columns, so node 4 is in column 1, row 1, at (236, 182), on a 176 × 102
            // grid.
            case LayoutTemplate.Monitor:
                // 网格铺开（列数取节点数平方根向上取整）
                int cols = (int)Math.Ceiling(Math.Sqrt(allNodes.Count));
                for (int i = 0; i < allNodes.Count; i++)
                    OcCanvasViewModel.Instance.UpdateNodePosition(
                        allNodes[i].NodeId, 60 + (i % cols) * 176, 80 + (i / cols) * 102);
                break;
        }

        // The new positions are published, the view is fitted, and then the save reads
        // CanvasTranslate and CanvasScale. The save call's task is not awaited.
        OcCanvasViewModel.Instance.RefreshNodes();
        FitViewToAll();
        OcCanvasViewModel.Instance.SaveLayoutAsync(CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
        // The enum member name of the template is shown as is.
        TxtStatusBar.Text = $"已应用模板: {template}";
    }

    // ════════════════════════════════════════════
    // ═══ 日志工具栏交互 ═══
    // ════════════════════════════════════════════

    private void BtnClearLog_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The summary reads 已清空 even when there is no log view model to clear.
        _logPanelVm?.Clear();
        TxtLogSummary.Text = "已清空";
    }

    private void BtnScrollLock_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_logPanelVm == null) return;
        // The label is set after the toggle, so it shows the new IsScrollLocked state.
        _logPanelVm.ToggleScrollLock();
        if (sender is System.Windows.Controls.Button btn)
            btn.Content = _logPanelVm.IsScrollLocked ? "🔒 解锁" : "🔓 锁定";
    }

    private void BtnLogFilter_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_logPanelVm == null) return;
        if (sender is not System.Windows.Controls.Button btn) return;

        // A button with no Tag counts as "all". Any tag other than "pass" or "fail" also maps to
        // LogFilterMode.All.
        var tag = btn.Tag?.ToString() ?? "all";
        _logPanelVm.FilterMode = tag switch
        {
            "pass" => LogFilterMode.PassOnly,
            "fail" => LogFilterMode.FailOnly,
            _      => LogFilterMode.All
        };

        // 高亮激活按钮
        if (FindName("LogFilterPanel") is System.Windows.Controls.StackPanel panel)
        {
            // Each button's Tag is compared with the chosen tag, so only the clicked filter is
            // bold. A button with no Tag is never bold, because its null tag never equals "all".
            foreach (var child in panel.Children.OfType<System.Windows.Controls.Button>())
                child.FontWeight = child.Tag?.ToString() == tag
                    ? System.Windows.FontWeights.Bold
                    : System.Windows.FontWeights.Normal;
        }
    }

    private void TxtLogFilter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_logPanelVm == null) return;
        if (sender is not System.Windows.Controls.TextBox tb) return;
        // Each text change passes the whole box text straight to FilterKeyword.
        _logPanelVm.FilterKeyword = tb.Text;
    }

    private void UpdateLogSummary()
    {
        if (_logPanelVm == null) return;
        // The label is empty for All. For example, 12 processed, 10 successes, 2 failures and
        // FailOnly give "共 12 条  ✓10  ✗2  [仅失败]".
        string filterLabel = _logPanelVm.FilterMode switch
        {
            LogFilterMode.PassOnly => "  [仅成功]",
            LogFilterMode.FailOnly => "  [仅失败]",
            _ => ""
        };
        TxtLogSummary.Text =
            $"共 {_logPanelVm.TotalProcessed} 条  " +
            $"✓{_logPanelVm.TotalSuccess}  ✗{_logPanelVm.TotalFailed}{filterLabel}";
    }

    // ════════════════════════════════════════════
    // ═══ 演示通道 ═══
    // ════════════════════════════════════════════

    private void SeedDemoCanvas()
    {
        // The main instance node is marked primary with 4 channels, and its last-seen time is set
        // to now in UTC.
        var oc = new CanvasNodeVm
        {
            NodeId = $"{DemoNodePrefix}oc-main",
            NodeType = CanvasNodeType.OcInstance,
            DisplayName = "OC 主实例 (演示)",
            AccountId = "demo-oc-001",
            ChannelType = "system",
            State = CanvasNodeState.Connected,
            PositionX = 80, PositionY = 80
        };
        oc.SetOcInstanceId("demo-oc-001");
        oc.SetOcStatus(OcConnectionStatus.Connected);
        oc.SetOcIsPrimary(true);
        oc.SetOcChannelCount(4);
        oc.SetOcLastSeen(DateTime.UtcNow);

        // The router has 3 port labels in port order. Its account and channel type are empty
        // strings.
        var router = new CanvasNodeVm
        {
            NodeId = $"{DemoNodePrefix}router-main",
            NodeType = CanvasNodeType.Router,
            DisplayName = "智能路由器",
            RouterLabel = "DEMO",
            RouterPortCount = 3,
            RouterPortLabels = new List<string> { "Telegram", "Discord", "默认" },
            AccountId = string.Empty,
            ChannelType = string.Empty,
            State = CanvasNodeState.Connected,
            PositionX = 300, PositionY = 140
        };

        // Each tuple is (accountId, channelType, displayName, state, x, y). The four channel nodes
        // form a column at x = 520, 110 apart, each in a different connection state.
        var channels = new[]
        {
            ("demo-tg-001",  "telegram", "Telegram 客服群",   CanvasNodeState.Connected,    520.0, 80.0),
            ("demo-dc-001",  "discord",  "Discord 玩家频道",  CanvasNodeState.ActiveSession, 520.0, 190.0),
            ("demo-wx-001",  "wechat",   "企业微信 助手",     CanvasNodeState.Connecting,   520.0, 300.0),
            ("demo-sl-001",  "slack",    "Slack 团队通知",    CanvasNodeState.Disconnected,  520.0, 410.0),
        };

        var channelNodes = new List<CanvasNodeVm>();
        foreach (var (accountId, channelType, displayName, state, x, y) in channels)
        {
            // HasSession is true only for the ActiveSession state, which here is the Discord node.
            channelNodes.Add(new CanvasNodeVm
            {
                NodeId = $"{DemoNodePrefix}{accountId}",
                NodeType = CanvasNodeType.ChannelAccount,
                ChannelType = channelType,
                AccountId = accountId,
                DisplayName = displayName,
                State = state,
                HasSession = state == CanvasNodeState.ActiveSession,
                PositionX = x, PositionY = y
            });
        }

        // All nodes are added before the edges that name them as source or target.
        OcCanvasViewModel.Instance.AddTempNode(oc);
        OcCanvasViewModel.Instance.AddTempNode(router);
        foreach (var node in channelNodes)
            OcCanvasViewModel.Instance.AddTempNode(node);

        // This BelongsTo edge links the instance to the router. No condition is set on it.
        OcCanvasViewModel.Instance.AddEdge(new OcCanvasEdge
        {
            EdgeId = $"{DemoNodePrefix}edge-oc-router",
            EdgeType = EdgeType.BelongsTo,
            SourceNodeId = oc.NodeId,
            TargetNodeId = router.NodeId
        });

        // The route edges use channelNodes[0] (Telegram) and channelNodes[1] (Discord). The
        // keyword route has priority 10 and the always route has priority 100.
        OcCanvasViewModel.Instance.AddEdge(new OcCanvasEdge
        {
            EdgeId = $"{DemoNodePrefix}edge-router-tg",
            EdgeType = EdgeType.Route,
            SourceNodeId = router.NodeId,
            TargetNodeId = channelNodes[0].NodeId,
            Condition = new RouteConditionSpec { Type = "keyword", Value = "投诉", Priority = 10 }
        });

        OcCanvasViewModel.Instance.AddEdge(new OcCanvasEdge
        {
            EdgeId = $"{DemoNodePrefix}edge-router-dc",
            EdgeType = EdgeType.Route,
            SourceNodeId = router.NodeId,
            TargetNodeId = channelNodes[1].NodeId,
            Condition = new RouteConditionSpec { Type = "always", Priority = 100 }
        });

        // This DataFlow edge runs back from Telegram to the router, against the route direction.
        var dataFlowEdge = new OcCanvasEdge
        {
            EdgeId = $"{DemoNodePrefix}edge-tg-router",
            EdgeType = EdgeType.DataFlow,
            SourceNodeId = channelNodes[0].NodeId,
            TargetNodeId = router.NodeId
        };
        // IsActive is set after the object initializer, on the built edge, before it is added.
        dataFlowEdge.IsActive = true;
        OcCanvasViewModel.Instance.AddEdge(dataFlowEdge);

        // FitViewToAll is queued at Loaded priority. It therefore runs after pending
        // higher-priority dispatcher work, such as layout and render of the new nodes.
        Dispatcher.InvokeAsync(FitViewToAll, System.Windows.Threading.DispatcherPriority.Loaded);
        TxtStatusBar.Text = "演示模式已激活  ·  6 个演示节点 + 3 条连线已注入（仅本次会话，不持久化）";
    }

    private void ClearDemoCanvas()
    {
        // Edges are removed before nodes. Each query is copied with ToList before removal starts,
        // so the source is not changed while it is being enumerated. Only ids with the demo
        // prefix, compared ordinally, are touched.
        foreach (var edge in OcCanvasViewModel.Instance.GetEdges()
            .Where(e => e.EdgeId.StartsWith(DemoNodePrefix, StringComparison.Ordinal)).ToList())
        {
            OcCanvasViewModel.Instance.RemoveEdge(edge.EdgeId);
        }

        foreach (var node in OcCanvasViewModel.Instance.GetAllNodes()
            .Where(n => n.NodeId.StartsWith(DemoNodePrefix, StringComparison.Ordinal)).ToList())
        {
            // Nodes are taken from GetAllNodes, not GetNodes, and removed with RemoveTempNode.
            OcCanvasViewModel.Instance.RemoveTempNode(node.NodeId);
        }

        // The refit is deferred in the same way as when seeding, once the demo items are gone.
        Dispatcher.InvokeAsync(FitViewToAll, System.Windows.Threading.DispatcherPriority.Loaded);
        TxtStatusBar.Text = "演示节点已清除";
    }
    // ════════════════════════════════════════════
    // ═══ 聊天消息 ═══
    private void OpenNodeChat(CanvasNodeVm node)
    {
        // The key is built from the node's channel type and account id only for the log line.
        // GetOrCreate gets the same two values and null, and its result is discarded.
        var sessionKey = SessionManager.BuildSessionKey(node.ChannelType, node.AccountId);
        SessionManager.Instance.GetOrCreate(node.ChannelType, node.AccountId, null);
        SpryLogger.Instance.Info(Tag, $"OpenNodeChat: sessionKey={sessionKey}");

        // The chat window opens only when the running application is BRINOTROTrayApp; otherwise
        // the session still exists but no window appears.
        if (System.Windows.Application.Current is App.BRINOTROTrayApp app)
            app.OpenSpryChat();
    }
}
