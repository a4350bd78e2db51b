/*
 * Starts and stops a singleton stack of services in a fixed order. StartAsync reads the SpryClawX
 * config and then runs six phases: logging and monitors, a token check, the WebSocket transport,
 * the session manager and event dispatcher, a capability registry with adapters and the intent
 * router, and finally channel monitoring, history loading and the session bridge. StopAsync tears
 * these down in roughly the reverse order. One semaphore slot keeps StartAsync and StopAsync from
 * overlapping. Every status change passes through SetStatus, which mirrors the status and the last
 * error into AppState for the UI; once phase 3 runs, transport state events also drive the status.
 * A failed start schedules auto-restarts with doubling delays, capped at three, and StopAsync
 * cancels a pending one.
 */
using BRINOTRO.TrayTool.SpryClaw.Channel;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Intent;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;

namespace BRINOTRO.TrayTool.SpryClaw.Orchestration;

/// <summary>
/// 内核启动编排器。
/// 职责：读取配置 → 验证 Token → 启动 Transport → 初始化适配器 → 公开状态查询。
/// UI 通过读取 Status / 调用 Start/Stop 与之交互。
/// </summary>
public sealed class SpryClawXOrchestrator : IAsyncDisposable
{
    /// <summary>
    /// The default Lazy mode is thread-safe, so only one instance is ever built. The static
    /// UpdateAppState relies on this, because it reads the fields through Instance.
    /// </summary>
    private static readonly Lazy<SpryClawXOrchestrator> _instance = new(() => new SpryClawXOrchestrator());
    /// <summary>
    /// Held for the whole body of StartAsync and StopAsync. It is not reentrant, so RestartAsync
    /// and the auto-restart path call Start only after the previous holder has released it.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleSem = new(1, 1);

    private SpryClawXStatus _status = SpryClawXStatus.Stopped;
    private string? _lastError;
    /// <summary>
    /// Counts auto-restarts since the last success. It is reset to 0 by a complete StartAsync and
    /// when the transport reports Connected. With a cap of 3, the retry delays are 2 s, 4 s and 8
    /// s.
    /// </summary>
    private int _autoRestartAttempts;
    private const int MaxAutoRestartAttempts = 3;

    /// <summary>
    /// Replaced on each start and linked to the caller's token. StopAsync cancels it, which aborts
    /// any running phase and any pending auto-restart delay.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _disposed;
    private OcEventDispatcher? _dispatcher;
    private Adapters.CapabilityRegistry? _registry;
    /// <summary>
    /// These flags let StopAsync shut down ChannelMonitor and HistoryLoader only when phase 6
    /// actually got past their Initialize calls.
    /// </summary>
    private bool _channelMonitorInitialized;
    private bool _historyLoaderInitialized;

    public static SpryClawXOrchestrator Instance => _instance.Value;
    public SpryClawXStatus Status => _status;
    public string? LastError => _lastError;
    public Adapters.CapabilityRegistry? Registry => _registry;
    /// <summary>
    /// Stopped, Disabled, Error and any status not listed here count as not running, so StartAsync
    /// can be called again after an error.
    /// </summary>
    public bool IsRunning => _status is SpryClawXStatus.Initializing or SpryClawXStatus.Connecting or SpryClawXStatus.Authenticating or SpryClawXStatus.Connected or SpryClawXStatus.Reconnecting;

    private const string Tag = "[Orchestrator]";

    // ─── 启动 ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// 启动 SpryClawX 全栈。
    /// 若 Enabled=false，直接置为 Disabled，不启动任何组件。
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        // The wait is outside the try block. A token cancelled while waiting therefore throws to
        // the caller and skips the finally, which is correct because the slot was never taken.
        await _lifecycleSem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Only the statuses that count as running block a start; Stopped, Disabled and Error
            // all go through a full startup.
            if (IsRunning)
            {
                SpryLogger.Instance.Warn(Tag, $"StartAsync 被忽略：当前状态 {_status}");
                return;
            }

            var cfg = GetConfig();
            if (!cfg.Enabled)
            {
                SpryLogger.Instance.Info(Tag, "SpryClawX 未启用（Enabled=false），跳过启动。");
                // Disabled is not a running status, so a later StartAsync reads the config again
                // and can start once it is enabled.
                SetStatus(SpryClawXStatus.Disabled);
                return;
            }

            SpryLogger.Instance.Info(Tag, "SpryClawX 内核启动中...");
            SetStatus(SpryClawXStatus.Initializing);

            // The previous source is disposed before the new one replaces it, and the new one is
            // linked so that the caller's cancellation reaches every phase.
            _cts?.Dispose();
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            // Order matters: the dispatcher (phase 4) attaches to the transport started in phase
            // 3, and the executor and router in phase 5 receive the registry only after all
            // adapters are registered. No status is set after phase 6, so the status stays at
            // whatever the transport last reported.
            await Phase1_InfrastructureAsync(cfg, _cts.Token).ConfigureAwait(false);
            await Phase2_AuthAsync(cfg, _cts.Token).ConfigureAwait(false);
            await Phase3_TransportAsync(cfg, _cts.Token).ConfigureAwait(false);
            await Phase4_SessionAsync(cfg, _cts.Token).ConfigureAwait(false);
            await Phase5_AdaptersAsync(cfg, _cts.Token).ConfigureAwait(false);
            await Phase6_ChannelHistoryAsync(cfg, _cts.Token).ConfigureAwait(false);

            // A complete start restores the full budget of three auto-restarts for the next
            // failure.
            _autoRestartAttempts = 0;
            _lastError = null;
            SpryLogger.Instance.Info(Tag, "SpryClawX 内核启动完成。");
        }
        catch (OperationCanceledException)
        {
            SpryLogger.Instance.Info(Tag, "StartAsync 被取消。");
            // Cancellation marks the kernel Stopped and, unlike other failures, schedules no
            // auto-restart.
            SetStatus(SpryClawXStatus.Stopped);
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, "内核启动失败", ex);
            _lastError = ex.Message;
            SetStatus(SpryClawXStatus.Error);
            UpdateAppState();
            // Fire-and-forget. Both the caller's token and this start's token can cancel the
            // retry. The retry waits at least 2 s before calling StartAsync, and by then the
            // finally below has released the semaphore.
            _ = TryAutoRestartAsync(ex, ct, _cts?.Token ?? CancellationToken.None);
        }
        finally
        {
            _lifecycleSem.Release();
        }
    }

    // ─── 停止 ──────────────────────────────────────────────────────────────────

    public async Task StopAsync()
    {
        await _lifecycleSem.WaitAsync().ConfigureAwait(false);
        try
        {
            // The pattern binds first: this reads as (Stopped or Disabled) and dispatcher null and
            // registry null. After a failed start the status is Error, so cleanup always runs in
            // that case.
            if (_status is SpryClawXStatus.Stopped or SpryClawXStatus.Disabled && _dispatcher is null && _registry is null)
                return;

            SpryLogger.Instance.Info(Tag, "SpryClawX 内核停止中...");
            // Cancelling the start's token also ends a pending TryAutoRestartAsync delay, so a
            // retry cannot start again after a stop.
            _cts?.Cancel();

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                // 停止顺序与启动相反，确保依赖关系正确
                await Transport.OCWebSocketTransport.Instance.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A transport failure is only logged, so the cleanup of the remaining components
                // still runs.
                SpryLogger.Instance.Warn(Tag, "Transport 停止超时或异常: " + ex.Message);
            }

            // Phase 6 cleanup
            if (_channelMonitorInitialized)
            {
                // Each flag is cleared after its shutdown, so a second StopAsync does not shut the
                // component down twice.
                ChannelMonitor.Instance.Shutdown();
                _channelMonitorInitialized = false;
            }
            if (_historyLoaderInitialized)
            {
                HistoryLoader.Instance.Shutdown();
                _historyLoaderInitialized = false;
            }

            // Phase 5 cleanup
            Hub.OcSessionBridge.Instance.Stop();
            SemanticIntentClassifier.Instance.ClearCache();
            SpryClawXPerformanceMonitor.Instance.Stop();
            IntentRouter.Instance.Shutdown();
            // Nulling the registry and the dispatcher lets the early-return check at the top of
            // StopAsync see that nothing is left running.
            _registry?.Dispose();
            _registry = null;

            if (_dispatcher is not null)
            {
                // The dispatcher is detached from the singleton transport before the EventBus is
                // cleared, so it cannot forward transport events into the bus during teardown.
                _dispatcher.Unregister(Transport.OCWebSocketTransport.Instance);
                _dispatcher = null;
            }

            SessionManager.Instance.Shutdown();
            EventBus.Instance.Clear();

            SetStatus(SpryClawXStatus.Stopped);
            // SetStatus only updates AppState when the status changes. This call also covers the
            // case where the transport had already driven the status to Stopped, so AppState still
            // gets the current error text.
            UpdateAppState();
            SpryLogger.Instance.Info(Tag, "SpryClawX 内核已停止。");
        }
        finally
        {
            _lifecycleSem.Release();
        }
    }

    // ─── 重启 ──────────────────────────────────────────────────────────────────

    public async Task RestartAsync(CancellationToken ct = default)
    {
        // Stop and Start run under separate semaphore waits, so another lifecycle call may run
        // between them. If ct is cancelled during the delay, Task.Delay throws and the restart
        // never starts.
        SpryLogger.Instance.Info(Tag, "SpryClawX 内核重启中...");
        await StopAsync().ConfigureAwait(false);
        await Task.Delay(500, ct).ConfigureAwait(false);
        await StartAsync(ct).ConfigureAwait(false);
    }

    // ─── 配置变更重启 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 配置保存后调用，重新读取配置并按需重启。
    /// </summary>
    public async Task OnConfigChangedAsync(CancellationToken ct = default)
    {
        // The config is read fresh. A missing SpryClawX section falls back to default values.
        var newCfg = GetConfig();

        // Stop returns early when the status is already Stopped or Disabled and nothing is left
        // running. Forcing Disabled afterwards makes the UI show the config reason rather than
        // Stopped.
        if (!newCfg.Enabled && IsRunning)
        {
            SpryLogger.Instance.Info(Tag, "配置变更：Enabled=false，停止内核。");
            await StopAsync().ConfigureAwait(false);
            SetStatus(SpryClawXStatus.Disabled);
            return;
        }

        // Not running covers Stopped, Error and Disabled, so enabling the config after a failure
        // starts the kernel again.
        if (newCfg.Enabled && !IsRunning)
        {
            SpryLogger.Instance.Info(Tag, "配置变更：Enabled=true，启动内核。");
            await StartAsync(ct).ConfigureAwait(false);
            return;
        }

        // Also reached when the config is disabled and the kernel is not running. StopAsync may
        // return early, then StartAsync sees Enabled=false and sets Disabled.
        SpryLogger.Instance.Info(Tag, "配置变更：重启内核以应用新参数。");
        await RestartAsync(ct).ConfigureAwait(false);
    }

    // ─── 启动阶段 ──────────────────────────────────────────────────────────────

    private Task Phase1_InfrastructureAsync(SpryClawXConfig cfg, CancellationToken ct)
    {
        SpryLogger.Instance.Info(Tag, "[Phase 1] 初始化基础设施...");

        // 日志级别
        var level = SpryLogger.ParseLevel(cfg.LogLevel);
        // The level comes from the config string through ParseLevel and applies before any later
        // phase logs.
        SpryLogger.Instance.SetLevel(level);

        // 健康监控重置
        HealthMonitor.Instance.Reset();
        // The reset clears earlier component reports before this start reports its own components
        // again.
        HealthMonitor.Instance.Report("Infrastructure", ComponentHealth.Healthy, null);

        // 性能监控
        SpryClawXPerformanceMonitor.Instance.Start(flushIntervalSec: 60);
        HealthMonitor.Instance.Report("PerfMonitor", ComponentHealth.Healthy, null);

        SpryLogger.Instance.Info(Tag, "[Phase 1] 基础设施就绪。");
        return Task.CompletedTask;
    }

    private async Task Phase2_AuthAsync(SpryClawXConfig cfg, CancellationToken ct)
    {
        SpryLogger.Instance.Info(Tag, "[Phase 2] 验证 OC Token...");
        SetStatus(SpryClawXStatus.Authenticating);

        // Only Corrupted aborts the start. NotFound and Expired continue with a Degraded report,
        // and any result not listed here falls through without a health report.
        var tokenResult = await Auth.OCAuthManager.Instance.CheckTokenAsync(ct).ConfigureAwait(false);
        switch (tokenResult)
        {
            case Auth.TokenValidationResult.Valid:
                SpryLogger.Instance.Info(Tag, "[Phase 2] Token 有效。");
                HealthMonitor.Instance.Report("Auth", ComponentHealth.Healthy, null);
                break;
            case Auth.TokenValidationResult.NotFound:
                SpryLogger.Instance.Warn(Tag, "[Phase 2] Token 未配置。连接时将使用空 Token（OC 可能拒绝）。");
                HealthMonitor.Instance.Report("Auth", ComponentHealth.Degraded, "Token 未配置");
                break;
            case Auth.TokenValidationResult.Expired:
                SpryLogger.Instance.Warn(Tag, "[Phase 2] Token 已过期，请在 Settings 中重新配置。");
                HealthMonitor.Instance.Report("Auth", ComponentHealth.Degraded, "Token 已过期");
                break;
            case Auth.TokenValidationResult.Corrupted:
                SpryLogger.Instance.Error(Tag, "[Phase 2] Token 文件损坏，请重新配置。", null);
                HealthMonitor.Instance.Report("Auth", ComponentHealth.Unhealthy, "Token 损坏");
                // The throw lands in StartAsync's general catch, which sets Error and schedules an
                // auto-restart.
                throw new InvalidOperationException("OC Token 文件损坏，无法启动 SpryClawX。请在 Settings 中重新输入 Token。");
        }
    }

    private async Task Phase3_TransportAsync(SpryClawXConfig cfg, CancellationToken ct)
    {
        SpryLogger.Instance.Info(Tag, "[Phase 3] 启动 Transport...");
        // Connecting is set before the transport starts. From here on, the StateChanged events
        // shown below take over the status.
        SetStatus(SpryClawXStatus.Connecting);

        var transport = Transport.OCWebSocketTransport.Instance;
        transport.Configure(
            wsUrl: cfg.OcWsUrl,
            rpcTimeoutSec: cfg.RpcTimeoutSec,
            heartbeatSec: cfg.HeartbeatIntervalSec,
            heartbeatTimeoutSec: cfg.HeartbeatTimeoutSec,
            reconnectInitMs: cfg.ReconnectInitialDelayMs,
            reconnectMaxMs: cfg.ReconnectMaxDelayMs,
            reconnectJitter: cfg.ReconnectJitter,
            authProtocol: cfg.AuthProtocol);

        // The transport is a singleton that outlives restarts. Removing the handler before adding
        // it keeps exactly one subscription across repeated starts.
        transport.StateChanged -= OnTransportStateChanged;
        transport.StateChanged += OnTransportStateChanged;

        await transport.StartAsync(ct).ConfigureAwait(false);
        SpryLogger.Instance.Info(Tag, $"[Phase 3] Transport 启动完成。连接状态: {transport.State}");
    }

    private Task Phase4_SessionAsync(SpryClawXConfig cfg, CancellationToken ct)
    {
        SpryLogger.Instance.Info(Tag, "[Phase 4] 初始化 EventBus / SessionManager / Dispatcher...");

        // SessionManager 订阅 EventBus，按依赖顺序先初始化
        SessionManager.Instance.Initialize(cfg);
        HealthMonitor.Instance.Report("SessionManager", ComponentHealth.Healthy, null);

        // 创建并注册消息分发器
        _dispatcher?.Unregister(Transport.OCWebSocketTransport.Instance);
        // The unregister just before this keeps at most one dispatcher attached to the transport
        // when phase 4 runs again without a stop.
        _dispatcher = new OcEventDispatcher(EventBus.Instance, cfg.TraceRpcMessages);
        _dispatcher.Register(Transport.OCWebSocketTransport.Instance);
        HealthMonitor.Instance.Report("EventDispatcher", ComponentHealth.Healthy, null);

        SpryLogger.Instance.Info(Tag, "[Phase 4] EventBus / SessionManager / Dispatcher 就绪。");
        return Task.CompletedTask;
    }

    private Task Phase5_AdaptersAsync(SpryClawXConfig cfg, CancellationToken ct)
    {
        SpryLogger.Instance.Info(Tag, "[Phase 5] 初始化 CapabilityRegistry / Adapters / IntentRouter...");

        // Disposes a registry left over from an earlier start that was never stopped, before a new
        // one is built.
        _registry?.Dispose();
        _registry = new Adapters.CapabilityRegistry();

        // ChannelMessageAdapter is always registered and the other five depend on their flags, so
        // the count logged below is between 1 and 6.
        _registry.Register(new Adapters.ChannelMessageAdapter());
        SpryLogger.Instance.Info(Tag, "[Phase 5] ChannelMessageAdapter 已注册（内置命令处理）。");

        if (cfg.EnableAiAdapter)
        {
            _registry.Register(new Adapters.AiCapabilityAdapter(cfg));
            SpryLogger.Instance.Info(Tag, "[Phase 5] AiCapabilityAdapter 已注册。");
        }
        if (cfg.EnableSkillAdapter)
        {
            _registry.Register(new Adapters.SkillCapabilityAdapter());
            SpryLogger.Instance.Info(Tag, "[Phase 5] SkillCapabilityAdapter 已注册。");
        }
        if (cfg.EnableVoiceAdapter)
        {
            _registry.Register(new Adapters.VoiceCapabilityAdapter());
            SpryLogger.Instance.Info(Tag, "[Phase 5] VoiceCapabilityAdapter 已注册。");
        }
        if (cfg.EnableWebAdapter)
        {
            _registry.Register(new Adapters.WebCapabilityAdapter());
            SpryLogger.Instance.Info(Tag, "[Phase 5] WebCapabilityAdapter 已注册。");
        }
        if (cfg.EnableRpaAdapter)
        {
            _registry.Register(new Adapters.RpaCapabilityAdapter());
            SpryLogger.Instance.Info(Tag, "[Phase 5] RpaCapabilityAdapter 已注册。");
        }

        // 语义意图分类器
        SemanticIntentClassifier.Instance.Configure(cfg);
        HealthMonitor.Instance.Report("SemanticClassifier", ComponentHealth.Healthy, null);
        SpryLogger.Instance.Info(Tag, $"[Phase 5] SemanticIntentClassifier 已配置（enabled={cfg.EnableSemanticClassifier}）。");

        // 行动计划执行器
        ActionPlanExecutor.Instance.Configure(cfg, _registry);
        // ActionPlanExecutor and IntentRouter share the same registry instance, which is why both
        // are configured only after every adapter is registered.
        HealthMonitor.Instance.Report("ActionPlanExecutor", ComponentHealth.Healthy, null);
        SpryLogger.Instance.Info(Tag, $"[Phase 5] ActionPlanExecutor 已配置（enabled={cfg.EnableActionPlan} maxSteps={cfg.ActionPlanMaxSteps}）。");

        IntentRouter.Instance.Initialize(cfg, _registry);
        HealthMonitor.Instance.Report("IntentRouter", ComponentHealth.Healthy, null);

        SpryLogger.Instance.Info(Tag, $"[Phase 5] 能力注册完成。适配器数={_registry.Count}");
        return Task.CompletedTask;
    }

    private Task Phase6_ChannelHistoryAsync(SpryClawXConfig cfg, CancellationToken ct)
    {
        SpryLogger.Instance.Info(Tag, "[Phase 6] 初始化 ChannelMonitor / HistoryLoader...");

        // ChannelMonitor
        ChannelMonitor.Instance.Initialize(cfg.ChannelPollIntervalSec, cfg.RpcTimeoutSec);
        // Set only after Initialize returns. If Initialize throws, StopAsync skips the Shutdown
        // call.
        _channelMonitorInitialized = true;
        HealthMonitor.Instance.Report("ChannelMonitor", ComponentHealth.Healthy, null);

        // HistoryLoader
        HistoryLoader.Instance.Initialize();
        _historyLoaderInitialized = true;
        HealthMonitor.Instance.Report("HistoryLoader", ComponentHealth.Healthy, null);

        SpryLogger.Instance.Info(Tag, $"[Phase 6] ChannelMonitor（间隔={cfg.ChannelPollIntervalSec}s）+ HistoryLoader 就绪。");

        // OcSessionBridge（将 OC 渠道消息接入 LandalorHub 会话体系）
        Hub.OcSessionBridge.Instance.Start();
        // The bridge starts last and has no flag; StopAsync stops it on every full stop.
        SpryLogger.Instance.Info(Tag, "[Phase 6] OcSessionBridge 已启动。");
        return Task.CompletedTask;
    }

    // ─── Transport 状态变更 ────────────────────────────────────────────────────

    private void OnTransportStateChanged(object? sender, Transport.TransportStateChangedArgs e)
    {
        // Disconnected, Stopping, Stopped and unknown values all map to Stopped. A dropped
        // transport therefore makes IsRunning false, and a later StartAsync runs all phases again.
        var newStatus = MapTransportState(e.NewState);
        SetStatus(newStatus);
        UpdateAppState();

        if (e.NewState == Transport.TransportState.Connected)
        {
            // Reaching Connected restores the auto-restart budget and clears the error shown in
            // the UI.
            _autoRestartAttempts = 0;
            _lastError = null;
        }
    }

    private static SpryClawXStatus MapTransportState(Transport.TransportState ts) => ts switch
    {
        Transport.TransportState.Disconnected => SpryClawXStatus.Stopped,
        Transport.TransportState.Connecting => SpryClawXStatus.Connecting,
        Transport.TransportState.Authenticating => SpryClawXStatus.Authenticating,
        Transport.TransportState.Connected => SpryClawXStatus.Connected,
        Transport.TransportState.Reconnecting => SpryClawXStatus.Reconnecting,
        Transport.TransportState.Stopping => SpryClawXStatus.Stopped,
        Transport.TransportState.Stopped => SpryClawXStatus.Stopped,
        _ => SpryClawXStatus.Stopped
    };

    // ─── 自动重启（带指数退避） ────────────────────────────────────────────────

    private async Task TryAutoRestartAsync(Exception originalEx, CancellationToken ct, CancellationToken stopToken)
    {
        // The cap is checked before the increment: attempts 1, 2 and 3 wait 2, 4 and 8 s. A fourth
        // failure only logs and leaves the status at Error.
        if (_autoRestartAttempts >= MaxAutoRestartAttempts)
        {
            SpryLogger.Instance.Error(Tag, $"自动重启次数已达上限 ({MaxAutoRestartAttempts})，内核进入 Error 状态。");
            SetStatus(SpryClawXStatus.Error);
            UpdateAppState();
            return;
        }

        _autoRestartAttempts++;
        // Computed as 2 to the power of the attempt count, in seconds; for example, the second
        // attempt gives 2² = 4 s.
        var delay = TimeSpan.FromSeconds(Math.Pow(2, _autoRestartAttempts));
        SpryLogger.Instance.Info(Tag, $"内核将在 {delay.TotalSeconds}s 后自动重启 (尝试 {_autoRestartAttempts}/{MaxAutoRestartAttempts})...");

        try
        {
            // StopAsync cancels the failed start's _cts, which also cancels this pending retry.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, stopToken);
            await Task.Delay(delay, linked.Token).ConfigureAwait(false);
            // StartAsync handles its own failures, including scheduling the next retry. The catch
            // below only sees exceptions thrown before StartAsync's try, such as from waiting on
            // the semaphore.
            await StartAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"自动重启失败 (#{_autoRestartAttempts})", ex);
            _lastError = ex.Message;
            SetStatus(SpryClawXStatus.Error);
            UpdateAppState();
        }
    }

    // ─── 状态同步 ──────────────────────────────────────────────────────────────

    private void SetStatus(SpryClawXStatus status)
    {
        // Repeating the same status is a no-op: nothing is logged and AppState is not touched.
        if (_status == status) return;
        SpryLogger.Instance.Debug(Tag, $"Status: {_status} → {status}");
        _status = status;
        UpdateAppState();
    }

    private static void UpdateAppState()
    {
        // Reads the fields through the singleton because this method is static. An error of null
        // is shown as an empty string.
        Core.AppState.Instance.SpryClawXStatus = Instance._status;
        Core.AppState.Instance.SpryClawXLastError = Instance._lastError ?? string.Empty;
    }

    /// <summary>
    /// When the section is missing, the default config's Enabled value decides whether StartAsync
    /// runs.
    /// </summary>
    private static SpryClawXConfig GetConfig() =>
        BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.SpryClawX ?? new SpryClawXConfig();

    // ─── IAsyncDisposable ─────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // The flag makes a second DisposeAsync a no-op.
        _disposed = true;
        // The stop runs first while the transport is still alive; only then is the handler
        // detached and the transport disposed.
        await StopAsync().ConfigureAwait(false);
        Transport.OCWebSocketTransport.Instance.StateChanged -= OnTransportStateChanged;
        await Transport.OCWebSocketTransport.Instance.DisposeAsync().ConfigureAwait(false);
        _cts?.Dispose();
        // Disposed last, so any StartAsync or StopAsync call after this throws
        // ObjectDisposedException when it waits on the semaphore.
        _lifecycleSem.Dispose();
    }
}
