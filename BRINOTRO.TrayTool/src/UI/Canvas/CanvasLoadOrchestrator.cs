/*
 * Loads the canvas at startup in three phases on a background task, reporting each phase to
 * listeners on the UI dispatcher. Phase 1 draws skeleton instance nodes from the last-known status
 * saved in each connector's config. Phase 2 fetches channels from the primary instance and probes
 * every other instance under one shared timeout, updating those config fields. It then rebuilds
 * the nodes and starts saving the configuration. Phase 3 runs the optional viewport fit on the
 * dispatcher and reports Ready or Degraded, while any exception escaping a phase ends the run with
 * a Degraded report.
 */
using System.Threading;
using System.Windows.Threading;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// LoadedNodeCount is the number of canvas nodes at the moment the phase was reported, or 0 where
/// none is counted.
/// </summary>
public sealed record CanvasLoadPhaseChangedArgs(
    CanvasLoadPhase Phase,
    string StatusText,
    int LoadedNodeCount);

public sealed class CanvasLoadOrchestrator
{
    private const string Tag = "[CanvasLoadOrchestrator]";
    /// <summary>
    /// Milliseconds; one budget covers all phase 2 requests together, not each instance separately.
    /// </summary>
    private const int FetchTimeout = 8000;

    private readonly OcCanvasViewModel _vm;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// 0 until Start runs, then set to 1 atomically so that only the first call launches the load.
    /// </summary>
    private int _started;

    public event Action<CanvasLoadPhaseChangedArgs>? PhaseChanged;
    /// <summary>
    /// Supplied by the view and invoked on the dispatcher in phase 3; it returns whether the
    /// viewport was changed, and a null delegate counts as false.
    /// </summary>
    public Func<bool>? FitAllIfNeeded { get; set; }

    public CanvasLoadOrchestrator(OcCanvasViewModel vm, Dispatcher dispatcher)
    {
        _vm         = vm         ?? throw new ArgumentNullException(nameof(vm));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public void Start()
    {
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
        {
            SpryLogger.Instance.Warn(Tag, "Start() 被重复调用，已忽略");
            return;
        }
        // Fire-and-forget on the thread pool; RunAsync catches exceptions from the phases itself.
        _ = Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        try
        {
            // Phases run strictly in order, and phase 3 receives phase 2's combined success flag.
            await RunPhase1Async().ConfigureAwait(false);
            var p2 = await RunPhase2Async().ConfigureAwait(false);
            await RunPhase3Async(p2).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, "装载流程异常: " + ex.Message, ex);
            NotifyPhase(CanvasLoadPhase.Degraded, "数据装载失败，显示上次已知状态", 0);
        }
    }

    private Task RunPhase1Async()
    {
        SpryLogger.Instance.Info(Tag, "Phase 1: 骨架渲染开始");
        NotifyPhase(CanvasLoadPhase.Skeleton, "正在初始化画布...", 0);

        _vm.RefreshNodes();

        var skeleton = BuildSkeletonInstanceNodes();
        // With no connectors, or when building failed, no sync is made and the existing nodes stay
        // as they are.
        if (skeleton.Count > 0)
            _vm.SyncSpecialNodes(skeleton, CanvasNodeType.OcInstance);

        var count = _vm.GetAllNodes().Count;
        SpryLogger.Instance.Info(Tag, $"Phase 1 完成: 渲染 {count} 个骨架节点");
        return Task.CompletedTask;
    }

    private async Task<bool> RunPhase2Async()
    {
        SpryLogger.Instance.Info(Tag, "Phase 2: 主动数据拉取开始");

        var skeletonCount = _vm.GetAllNodes().Count;
        NotifyPhase(CanvasLoadPhase.Fetching,
            $"正在连接 OC 并拉取最新数据...  （当前 {skeletonCount} 个骨架节点）",
            skeletonCount);

        // Cancels after 8000 ms; it is disposed only after every task has finished, because the
        // method awaits them before returning.
        using var cts = new CancellationTokenSource(FetchTimeout);

        var tasks = new List<Task<bool>>();

        var primaryConnector = MultiOcManager.Instance.Primary;
        if (primaryConnector is not null)
            tasks.Add(FetchPrimaryChannelsAsync(primaryConnector, cts.Token));

        // Non-primary connectors are probed for reachability only, while the primary gets a full
        // channel fetch.
        foreach (var conn in MultiOcManager.Instance.GetAll())
        {
            if (!conn.IsPrimary)
                tasks.Add(ProbeAdditionalInstanceAsync(conn, cts.Token));
        }

        // With no connectors at all the flag stays true, so phase 3 reports Ready.
        bool allSuccess = true;
        if (tasks.Count > 0)
        {
            var results = await Task.WhenAll(tasks).ConfigureAwait(false);
            // The helper methods catch their own exceptions and return false, so WhenAll completes
            // and one false result makes the run Degraded.
            allSuccess = Array.TrueForAll(results, r => r);
            SpryLogger.Instance.Info(Tag, $"Phase 2: 全部任务完成 ({results.Length} 个实例, 全部成功={allSuccess})");
        }

        // Nodes are re-read after the fetches changed connector state, then instance nodes are
        // synced again from the factory.
        _vm.RefreshNodes();
        var finalCount = _vm.GetAllNodes().Count;

        var enriched = OcInstanceNodeVmFactory.BuildAll();
        if (enriched.Count > 0)
            _vm.SyncSpecialNodes(enriched, CanvasNodeType.OcInstance);

        foreach (var conn in MultiOcManager.Instance.GetAll())
            conn.ForcePublishStatus();

        // Not awaited, so phase 3 proceeds while saving is still running; FlushConfigAsync logs
        // its own failures.
        _ = FlushConfigAsync();
        SpryLogger.Instance.Info(Tag, $"Phase 2 完成: {finalCount} 个节点就绪, 成功={allSuccess}");
        return allSuccess;
    }

    private async Task RunPhase3Async(bool phase2Success)
    {
        SpryLogger.Instance.Info(Tag, "Phase 3: 就绪确认 + 视口校正");

        var fittedViewport = false;
        // Awaited at Render priority so that fittedViewport is set before it is read below.
        await _dispatcher.InvokeAsync(() =>
        {
            fittedViewport = FitAllIfNeeded?.Invoke() ?? false;
        }, DispatcherPriority.Render).Task.ConfigureAwait(false);

        var finalCount = _vm.GetAllNodes().Count;
        var phase = phase2Success ? CanvasLoadPhase.Ready : CanvasLoadPhase.Degraded;
        // For example, success with a fitted viewport and 12 nodes gives the ready text with the
        // auto-correction suffix.
        var statusText = phase2Success
            ? $"画布已就绪  {finalCount} 个节点{(fittedViewport ? "  [视口已自动校正]" : "")}"
            : $"部分数据不可用，显示上次已知状态  {finalCount} 个节点";

        // After a failure, only instance nodes still flagged as skeleton are marked degraded.
        if (!phase2Success)
        {
            foreach (var n in _vm.GetAllNodes())
            {
                if (n.NodeType == CanvasNodeType.OcInstance && n.GetOcIsSkeleton())
                    n.SetOcIsDegraded(true);
            }
        }

        NotifyPhase(phase, statusText, finalCount);
        SpryLogger.Instance.Info(Tag, $"Phase 3 完成: {statusText}");
    }

    /// <summary>
    /// Builds one node per connector from its persisted config, with the node id formed as
    /// "oc-instance-" plus the instance id; any exception yields an empty list.
    /// </summary>
    private static List<CanvasNodeVm> BuildSkeletonInstanceNodes()
    {
        try
        {
            var connectors = MultiOcManager.Instance.GetAll();
            if (connectors.Count == 0) return new List<CanvasNodeVm>();

            var list = new List<CanvasNodeVm>();
            foreach (var conn in connectors)
            {
                var cfg = conn.Config;
                var status = cfg.LastKnownStatus;
                var vm = new CanvasNodeVm
                {
                    NodeId      = "oc-instance-" + cfg.InstanceId,
                    NodeType    = CanvasNodeType.OcInstance,
                    ChannelType = "oc-instance",
                    AccountId   = cfg.InstanceId,
                    DisplayName = cfg.Label,
                    State       = ToCanvasState(status),
                    ErrorMessage = status == OcConnectionStatus.Error
                        ? "上次连接异常，正在重试..."
                        : null,
                };
                vm.SetOcInstanceId(cfg.InstanceId);
                vm.SetOcWsUrl(cfg.WsUrl);
                vm.SetOcColorTag(cfg.ColorTag);
                vm.SetOcConnectionMode(cfg.ConnectionMode);
                vm.SetOcStatus(status);
                vm.SetOcIsPrimary(conn.IsPrimary);
                vm.SetOcIsSkeleton(true);
                // A negative saved count is not copied, and neither is an absent last-seen time.
                if (cfg.LastChannelCount >= 0) vm.SetOcChannelCount(cfg.LastChannelCount);
                if (cfg.LastSeenAt.HasValue)   vm.SetOcLastSeen(cfg.LastSeenAt);
                list.Add(vm);
            }
            return list;
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag, "骨架节点构建失败: " + ex.Message);
            return new List<CanvasNodeVm>();
        }
    }

    /// <summary>
    /// Every status other than Connected, Connecting and Error, including Disconnected, maps to
    /// Disconnected.
    /// </summary>
    private static CanvasNodeState ToCanvasState(OcConnectionStatus s) =>
        s switch
        {
            OcConnectionStatus.Connected  => CanvasNodeState.Connected,
            OcConnectionStatus.Connecting => CanvasNodeState.Connecting,
            OcConnectionStatus.Error      => CanvasNodeState.Error,
            _                             => CanvasNodeState.Disconnected,
        };

    private static async Task<bool> FetchPrimaryChannelsAsync(
        OcInstanceConnector connector, CancellationToken ct)
    {
        try
        {
            // A primary that is not connected counts as a phase 2 failure without any RPC being
            // attempted.
            if (connector.Status != OcConnectionStatus.Connected)
            {
                SpryLogger.Instance.Info(Tag, $"主实例未连接（Status={connector.Status}），跳过 channels.status RPC");
                return false;
            }

            var channels = await connector.GetChannelsAsync(ct).ConfigureAwait(false);
            // Writes both the persisted config fields and the live count; FlushConfigAsync later
            // saves the config fields.
            connector.Config.LastChannelCount = channels.Count;
            connector.Config.LastKnownStatus  = OcConnectionStatus.Connected;
            connector.Config.LastSeenAt       = DateTime.UtcNow;
            connector.ChannelCount            = channels.Count;
            SpryLogger.Instance.Info(Tag, $"主实例 channels.status 拉取成功: {channels.Count} 个频道");
            return true;
        }
        catch (OperationCanceledException)
        {
            SpryLogger.Instance.Warn(Tag, "主实例 RPC 已超时/取消");
            return false;
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag, "主实例频道拉取失败: " + ex.Message);
            return false;
        }
    }

    private static async Task<bool> ProbeAdditionalInstanceAsync(
        OcInstanceConnector connector, CancellationToken ct)
    {
        try
        {
            var (success, ms, error) = await connector.TestConnectionAsync(ct).ConfigureAwait(false);
            // Failure records Error and leaves LastSeenAt at its previous value; the exception
            // paths below change neither field.
            connector.Config.LastKnownStatus = success ? OcConnectionStatus.Connected : OcConnectionStatus.Error;
            if (success) connector.Config.LastSeenAt = DateTime.UtcNow;
            SpryLogger.Instance.Info(Tag, $"附加实例 [{connector.Config.Label}] 探活: " +
                (success ? $"通过 {ms}ms" : $"失败 {error}"));
            return success;
        }
        catch (OperationCanceledException)
        {
            SpryLogger.Instance.Warn(Tag, $"附加实例 [{connector.Config.Label}] 探活已超时/取消");
            return false;
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag, $"附加实例 [{connector.Config.Label}] 探活异常: " + ex.Message);
            return false;
        }
    }

    private static async Task FlushConfigAsync()
    {
        try
        {
            // The update delegate is empty because phase 2 already changed the connector config
            // objects in place, so this call only serves to save them.
            await BRINOTRO.TrayTool.Config.ConfigurationManager.Instance
                .UpdateAsync(_ => { })
                .ConfigureAwait(false);
            SpryLogger.Instance.Info(Tag, "Phase 2 运行时字段已持久化到 config.json");
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag, "Phase 2 持久化失败: " + ex.Message);
        }
    }

    private void NotifyPhase(CanvasLoadPhase phase, string statusText, int nodeCount)
    {
        var args = new CanvasLoadPhaseChangedArgs(phase, statusText, nodeCount);

        // On the UI thread handlers run synchronously; from other threads they are queued at
        // Normal priority without waiting, so they may run after the caller continues.
        if (_dispatcher.CheckAccess())
            PhaseChanged?.Invoke(args);
        else
            _dispatcher.InvokeAsync(() => PhaseChanged?.Invoke(args), DispatcherPriority.Normal);
    }
}
