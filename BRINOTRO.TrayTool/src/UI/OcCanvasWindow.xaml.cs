/*
 * Hosts a pannable, zoomable node canvas as a single window instance. The constructor restores the
 * saved viewport and hooks view-model and event-bus handlers. The Loaded handler builds the edge
 * renderer, route engine, log panel model and load orchestrator, then starts document sync. Bus
 * and view-model events are passed to the dispatcher, where they re-render nodes and edges or
 * update the connection state. The Closed handler unhooks every subscription, stops and disposes
 * the services, clears temporary nodes, saves the viewport and clears the instance so the next
 * open builds a new window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.UI.Canvas;
using BRINOTRO.TrayTool.Core;
using System.Linq;

namespace BRINOTRO.TrayTool.UI
{
    /// <summary>
    /// 下一代画布主窗口。
    /// ZoomPanHandler 体系重建缩放/平移/快捷键；
    /// NodeLayer 渲染 + 节点拖拽；
    /// 详情面板 + 操作面板 + 验证按钮 + 边条件编辑 + OC 会话发现。
    /// </summary>
    public partial class OcCanvasWindow : Window
    {
        /// <summary>
        /// Prefix written in front of every log message from this window.
        /// </summary>
        private const string Tag = "[OcCanvasWindow]";
        private const double ZoomStep = 0.1;
        private const double ZoomMin = 0.2;
        private const double ZoomMax = 3.0;

        /// <summary>
        /// Volatile because the bus callbacks below may run off the UI thread. Set by OpenWindow
        /// and cleared by OnClosed, or when construction fails.
        /// </summary>
        private static volatile OcCanvasWindow? _instance;

        // ── 平移 + 网格点 ───────────────────────────────────
        private bool _isPanning;
        private System.Windows.Point _panStart;
        private double _panStartX;
        private double _panStartY;

        // ── 节点拖拽 ────────────────────────────────────────
        private CanvasNodeVm? _selectedNode;
        private bool _isDraggingNode;
        private CanvasNodeVm? _draggingNode;
        private Border? _draggingCard;
        private System.Windows.Point _dragCanvasOffset; // mouse - card 位置 在 canvas 坐标系中的差值
        /// <summary>
        /// Stopped in OnClosed so a pending save tick cannot fire after the window is gone.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _dragSaveTimer;

        // ── 连线渲染 + 拖拽连线 ────────────────────────────
        private EdgeRenderer? _edgeRenderer;
        private CanvasNodeVm? _edgeSrcNode;   // 暂存"开始拖拽连线"时的源节点
        private System.Windows.Shapes.Path? _previewEdgePath; // 拖拽预览线

        // ── 端口高亮光点（悬浮节点边缘） ──────────────────
        private CanvasNodeVm? _hoveredPortNode;
        private System.Windows.Shapes.Ellipse? _portHighlightDot;

        // ── 详情面板 + 操作 + 验证 ────────────────────────
        private string? _selectedEdgeId;
        /// <summary>
        /// The pending edge endpoints are reset to null on close, together with the edge drag
        /// source.
        /// </summary>
        private CanvasNodeVm? _pendingEdgeSrc;
        private CanvasNodeVm? _pendingEdgeDst;
        private CanvasRouteEngine? _routeEngine;
        private LogPanelViewModel? _logPanelVm;
        private int _activeTab;           // 0=详情 1=日志 2=模板

        private string? _selectedNodeId;
        private DispatcherTimer? _searchDebounceTimer;
        private const string ExportedByLabel = "BRINOTRO TrayTool v2.1.5.0";

        // ── 加载 Phase 编排 ──
        private CanvasLoadOrchestrator? _loadOrchestrator;

        // ── Detail 旁 Conditional 块当前详情节点类型 ──
        private CanvasNodeType _detailNodeType;

        // ── 二次确认删除 ──
        private string? _pendingDeleteNodeId;
        private string? _pendingDeleteEdgeId;
        private System.Windows.Threading.DispatcherTimer? _deleteConfirmTimer;

        // ── 模板演示节点 ──
        private const string DemoNodePrefix = "demo:";

        /// <summary>
        /// Keeps at most one live window: a loaded instance is brought to the front and restored
        /// from minimised instead of being duplicated.
        /// </summary>
        public static void OpenWindow()
        {
            // The field is read once into a local, so the null check and the IsLoaded check see
            // the same object.
            var cur = _instance;
            if (cur != null && cur.IsLoaded)
            {
                _instance!.Activate();
                _instance.WindowState = System.Windows.WindowState.Normal;
                return;
            }

            // The instance is assigned before Show, so a reentrant OpenWindow during Show finds
            // it.
            try
            {
                var win = new OcCanvasWindow();
                _instance = win;
                win.Show();
            }
            catch (Exception ex)
            {
                // A failed constructor or Show leaves no stale instance behind, so the next call
                // retries; the exception is still rethrown to the caller.
                _instance = null;
                SpryLogger.Instance.Error(Tag, $"OcCanvasWindow 创建失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>TT 配对窗口单例</summary>
        private static TTNetPairingWindow? _ttPairingWindow;

        // EventBus 订阅 token（用于 Closed 时取消）
        private readonly System.Collections.Generic.List<int> _eventTokens = new();
        private DateTime _lastRefreshAt = DateTime.MinValue;
        /// <summary>画布节点 UI 索引：O(1) 更新特定节点</summary>
        private readonly Dictionary<string, Border> _nodeControlsById = new();
        private string _lastSearchQuery = string.Empty;
        private string _pickerSearchTerm = string.Empty;
        private bool _probeRunning;
        private DispatcherTimer? _probeTimer;

        /// <summary>
        /// Order matters: InitializeComponent creates CanvasScale and CanvasTranslate, and
        /// LoadLayout must run before GetSavedViewport reads the stored values.
        /// </summary>
        public OcCanvasWindow()
        {
            InitializeComponent();

            // 加载保存的布局
            OcCanvasViewModel.Instance.LoadLayout();
            // The tuple is the translate offset plus one zoom factor, applied to both axes. For
            // example (-200, 50, 1.5) shifts the canvas left 200 and down 50 at 150% zoom.
            var (x, y, z) = OcCanvasViewModel.Instance.GetSavedViewport();
            CanvasScale.ScaleX = z;
            CanvasScale.ScaleY = z;
            CanvasTranslate.X = x;
            CanvasTranslate.Y = y;
            UpdateZoomLabel();

            // The subscription tokens go into _eventTokens, which OnClosed walks to unsubscribe.
            SubscribeEvents();
            // NodesRefreshed + ≥2s 去抖，禁止在此构建 UI 卡片
            OcCanvasViewModel.Instance.NodesRefreshed += OnNodesRefreshed;
            OcCanvasViewModel.Instance.EdgesChanged += OnEdgesChanged;
            OcCanvasViewModel.Instance.TempNodesChanged += OnTempNodesChanged;
            Loaded += OnLoaded;
            Closed += OnClosed;
            // If focus is lost mid edge drag, the creation is cancelled so no preview line is left
            // hanging.
            Deactivated += (_, _) =>
            {
                if (_edgeSrcNode is not null)
                    CancelEdgeCreation();
            };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Until this runs, OnEdgesChanged returns early because _edgeRenderer is still null.
            _edgeRenderer = new EdgeRenderer(EdgeCanvas, NodeCanvas);

            UpdateConnectionStatus(AppState.Instance.SpryClawXStatus);

            var edges = OcCanvasViewModel.Instance.GetEdges();
            // ToDictionary throws if two nodes share a NodeId.
            var nodeDict = OcCanvasViewModel.Instance.GetNodes()
                .ToDictionary(n => n.NodeId);
            _edgeRenderer.RebuildEdges(edges, nodeDict);

            _routeEngine = new CanvasRouteEngine(OcCanvasViewModel.Instance, Dispatcher);
            _routeEngine.Start();

            _logPanelVm = new LogPanelViewModel(Dispatcher);
            _logPanelVm.Start();
            // Removed again in OnClosed, before the log panel model is stopped and disposed.
            _logPanelVm.StatsChanged += UpdateLogSummary;
            LogListBox.ItemsSource = _logPanelVm.Entries;
            LogListBox.ItemTemplate = BuildLogItemTemplate();

            StartLoadOrchestrator();
            // 画布文档双向同步（与 BridgeEngine 规则、桥接石二向一致）
            CanvasDocumentSyncService.Instance.Start();
            // The full sync is not awaited; Loaded returns at once and the sync result is not
            // observed here.
            _ = CanvasDocumentSyncService.Instance.RequestFullSyncAsync();
        }

        // ─────────────────────────────────────────────────────────────────
        //  加载 Phase 编排 + 渲染判据
        // ─────────────────────────────────────────────────────────────────

        private void StartLoadOrchestrator()
        {
            _loadOrchestrator = new CanvasLoadOrchestrator(OcCanvasViewModel.Instance, Dispatcher);
            // The orchestrator calls back into this window to decide whether a one-time fit of the
            // view is needed.
            _loadOrchestrator.FitAllIfNeeded = TryFitAllIfViewportEmpty;
            _loadOrchestrator.PhaseChanged += OnLoadPhaseChanged;
            _loadOrchestrator.Start();
        }

        private void OnLoadPhaseChanged(CanvasLoadPhaseChangedArgs args)
        {
            // 状态栏
            TxtStatusBar.Text = args.StatusText;

            // loadingOverlay 仅在 Phase 0/1 显示
            if (FindName("LoadingOverlay") is FrameworkElement overlay)
            {
                // The overlay shows only in the NotStarted and FastPathRendering phases and is
                // collapsed in every other phase. FindName returning null simply skips it.
                overlay.Visibility = args.Phase is CanvasLoadPhase.NotStarted
                                     or CanvasLoadPhase.FastPathRendering
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            if (FindName("TxtLoadingStatus") is TextBlock st)
                st.Text = args.StatusText;

            // 节点加载到达时，与 OnNodesRefreshed 双保险触发能力同步
            if (args.Phase is CanvasLoadPhase.FullyReady
                or CanvasLoadPhase.RefreshingLive)
            {
                // Runs for both the FullyReady and RefreshingLive phases, so capability nodes are
                // synced again on each live refresh.
                SyncCapabilityNodes();
                SpryLogger.Instance.Info(Tag,
                    $"Canvas 装载完成: Phase={args.Phase} 节点={args.LoadedNodeCount}");
            }
        }

        /// <summary>
        /// 节点加载后，若视口内不可见则一次性 FitAll，禁止自动回退 origin。
        /// </summary>
        private bool TryFitAllIfViewportEmpty()
        {
            // Returns true only when it actually refitted the view. An empty graph or an
            // unmeasured container (under 10 px) returns false with no change.
            var nodes = OcCanvasViewModel.Instance.GetAllNodes();
            if (nodes.Count == 0) return false;
            if (CanvasContainer.ActualWidth < 10 || CanvasContainer.ActualHeight < 10)
                return false;

            // The scale is clamped to 0.01 so the divisions below cannot divide by zero.
            var scale = Math.Max(0.01, CanvasScale.ScaleX);
            var scaleY = Math.Max(0.01, CanvasScale.ScaleY);
            // Converts the visible screen area into canvas coordinates. Example: translate (-400,
            // -200), scale 2 and an 800x600 container give left 200, top 100, right 600 and bottom
            // 400.
            double vpLeft = -CanvasTranslate.X / scale;
            double vpTop = -CanvasTranslate.Y / scaleY;
            double vpRight = vpLeft + CanvasContainer.ActualWidth / scale;
            double vpBottom = vpTop + CanvasContainer.ActualHeight / scaleY;

            // A box-overlap test that takes the card width as 160. A node at X=590 is counted as
            // visible in that example, because 590 < 600 and 750 > 200.
            bool anyVisible = nodes.Any(n =>
                n.PositionX < vpRight && (n.PositionX + 160) > vpLeft &&
                n.PositionY < vpBottom && (n.PositionY + n.ActualCardHeight) > vpTop);

            if (!anyVisible)
            {
                FitViewToAll();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Teardown mirrors setup. Timers stop first so none fire during disposal, then every
        /// subscription is removed before the services they feed are stopped.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            _dragSaveTimer?.Stop();
            _searchDebounceTimer?.Stop();
            _deleteConfirmTimer?.Stop();
            _deleteConfirmTimer = null;
            _pendingDeleteNodeId = null;
            _pendingDeleteEdgeId = null;
            foreach (var token in _eventTokens)
                EventBus.Instance.Unsubscribe(token);
            _eventTokens.Clear();
            OcCanvasViewModel.Instance.NodesRefreshed -= OnNodesRefreshed;
            OcCanvasViewModel.Instance.EdgesChanged -= OnEdgesChanged;
            OcCanvasViewModel.Instance.TempNodesChanged -= OnTempNodesChanged;
            if (_logPanelVm != null) _logPanelVm.StatsChanged -= UpdateLogSummary;
            if (_loadOrchestrator != null) _loadOrchestrator.PhaseChanged -= OnLoadPhaseChanged;
            ClearPreviewEdge();
            _edgeSrcNode = null;
            _pendingEdgeSrc = null;
            _pendingEdgeDst = null;
            CanvasDocumentSyncService.Instance.Stop();
            _routeEngine?.Stop();
            _routeEngine?.Dispose();
            _logPanelVm?.Stop();
            _logPanelVm?.Dispose();
            // Temporary nodes live only as long as this window.
            OcCanvasViewModel.Instance.ClearTempNodes();
            _edgeRenderer?.Dispose();
            // 关闭前保存布局
            _ = OcCanvasViewModel.Instance.SaveLayoutAsync(
                CanvasTranslate.X, CanvasTranslate.Y, CanvasScale.ScaleX);
            // Cleared last, so OpenWindow builds a fresh window afterwards.
            _instance = null;
        }

        private void Window_Closing(object? sender, CancelEventArgs e) { }

        // ── 事件订阅 ──────────────────────────────────────────────────

        private void SubscribeEvents()
        {
            var bus = EventBus.Instance;
            // Calls RefreshNodes straight from the publisher without the dispatcher. Rendering
            // happens in OnNodesRefreshed, which does marshal to the UI thread.
            _eventTokens.Add(bus.Subscribe<ChannelStatusRefreshedEvent>(
                _ => OcCanvasViewModel.Instance.RefreshNodes()));

            _eventTokens.Add(bus.Subscribe<TransportStateEvent>(e =>
            {
                // Marshalled because it touches status UI and the callback thread is not
                // guaranteed.
                Dispatcher.InvokeAsync(() =>
                {
                    // 连接中状态不触发节点刷新（避免不必要的 UI 抖动）
                    UpdateConnectionStatus(AppState.Instance.SpryClawXStatus);
                    // 当传输层回到 NotConnected/Error/Disconnected 时，清除节点的验证状态
                    var st = AppState.Instance.SpryClawXStatus;
                    // Only these three states clear the verified marks; other states, such as
                    // connecting, just update the status display.
                    if (st == SpryClawXStatus.NotConnected
                        || st == SpryClawXStatus.Error
                        || st == SpryClawXStatus.Disconnected)
                        OcCanvasViewModel.Instance.ClearVerifiedState();
                }, DispatcherPriority.Normal);
            }));
            _eventTokens.Add(bus.Subscribe<SessionCreatedEvent>(e =>
            {
                OcCanvasViewModel.Instance.RefreshNodes();
                // 父子联动：在父卡片旁自动生成 OC 会话子卡片 + 绑定连线
                _ = Dispatcher.InvokeAsync(() => SpawnSessionNode(e.SessionKey, e.ChannelId), DispatcherPriority.Background);
            }));
            _eventTokens.Add(bus.Subscribe<OcChatMessageEvent>(e =>
            {
                // The edge for this session is active only while the state is "started" or
                // "delta"; any other state switches it off.
                var isActive = e.State is "started" or "delta";
                // A "final" message also passes a null filter with true, which marks every edge as
                // verified.
                OcCanvasViewModel.Instance.SetEdgeActive(e.SessionKey, isActive);
                // 仅在 final 时将所有边标记为已验证
                if (e.State == "final")
                    OcCanvasViewModel.Instance.SetEdgesVerified(null, true);
            }));

            _eventTokens.Add(bus.Subscribe<OcInstanceStatusChangedEvent>(e =>
            {
                // Instance status changes are handled on the UI thread at Background priority.
                Dispatcher.InvokeAsync(() => OnOcInstanceStatusChanged(e), DispatcherPriority.Background);
            }));

            _eventTokens.Add(bus.Subscribe<BridgeRelayedEvent>(e =>
            {
                // Relay events follow the same Background dispatch as instance status changes.
                Dispatcher.InvokeAsync(() => OnBridgeRelayed(e), DispatcherPriority.Background);
            }));

            _eventTokens.Add(bus.Subscribe<BridgeRulesChangedEvent>(evt =>
            {
                // 桥接石/文档变更 → 与画布节点双向同步
                _ = CanvasDocumentSyncService.Instance.RequestFullSyncAsync();
            }));

        }

        /// <summary>
        /// The passed list is ignored. The dispatched work reads GetAllNodes when it actually runs,
        /// so the newest node set is rendered even if several refreshes queue up.
        /// </summary>
        private void OnNodesRefreshed(IReadOnlyList<CanvasNodeVm> nodes)
        {
            // 节点数量 / 位置变化时重绘；刷新到达后由 OnLoadPhaseChanged 推进 FullyReady
            // ≥2s 去抖由 CanvasLoadOrchestrator 完成
            _ = Dispatcher.InvokeAsync(() =>
            {
                IReadOnlyList<CanvasNodeVm> connNodes = OcCanvasViewModel.Instance.GetAllNodes();
                RenderNodes(connNodes);
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Uses the edges it is given, but looks up their endpoints in the node set current when
        /// the dispatched work runs.
        /// </summary>
        private void OnEdgesChanged(IReadOnlyList<OcCanvasEdge> edges)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (_edgeRenderer is null) return;
                // Like the lookup in OnLoaded, a duplicate NodeId here makes ToDictionary throw
                // inside the dispatched callback.
                var nodeDict = OcCanvasViewModel.Instance.GetAllNodes().ToDictionary(n => n.NodeId);
                _edgeRenderer.RebuildEdges(edges, nodeDict);
            }, DispatcherPriority.Render);
        }
    }
}
