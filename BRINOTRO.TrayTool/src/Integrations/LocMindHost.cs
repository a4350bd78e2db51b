/*
 * Hosts the LocMind local-model service inside the tray process. It starts the service once in the
 * background, mirrors its endpoint into a custom slot of the unified AI router's configuration,
 * and exposes start, stop, window and shutdown calls. Initialization subscribes to the service's
 * endpoint, status and config-saved events, and the endpoint and config events trigger a router
 * slot sync. Slot sync and removal share one semaphore and a signature of the last written values,
 * so overlapping triggers run one at a time and an unchanged state skips the save and the router
 * reload. ShutdownAsync sets a flag that blocks later syncs, unsubscribes, stops the service and
 * closes the window.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Gateway;
using BRINOTRO.TrayTool.Hotkey;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Integrations;

/// <summary>
/// BRINOTRO 侧对 LocMind 本地模型模块的集成门面。
///
/// 本类把 LocMind 的生命周期绑在 BRINOTRO 进程内，并把 LocMind 的能力接入既有管线：
///
/// 1. <b>统一路由器（可选增强）</b> —— LocMind 路由槽位记在 `locmind`。
///    总开关 `RouterSlotEnabled` 决定槽位是否存在；槽位存在时始终保持 Enabled，
///    就绪与否由 Router 的可用性探测决定。主 AI 不可用时透明降级。
///    LocMind 服务异常停止时通过 <c>NotifyCallFailure</c> 通知路由器。
/// 2. <b>LocMind 窗口</b> —— 打开/关闭 LocMind 模型管理窗口，可选跳转到指定页面。
/// 3. <b>启停控制</b> —— 启动最优已安装模型 / 停止本地模型服务。
///
/// 设计边界：
/// - LocMind 初始化永远在线程池上跑，异常只记日志，绝不波及托盘主线程；
/// - BRINOTRO 退出路径调用 <see cref="ShutdownAsync"/>，负责关闭服务、取消事件订阅并关闭窗口。
/// </summary>
public sealed class LocMindHost
{
    /// <summary>
    /// Eagerly created singleton; the private constructor keeps it the only instance.
    /// </summary>
    public static LocMindHost Instance { get; } = new();

    private const string Tag = "[LocMindHost]";

    /// <summary>BRINOTRO 在统一路由器中为 LocMind 占用的槽位 Id（本地模型 · 可选增强序列）。</summary>
    /// <remarks>模块六十五身份统一：原槽位 Id `localmind` 与品牌名 LocMind（DisplayName "LocMind 本地模型"）
    /// 不符；改为 `locmind`。存量用户槽位的一次性迁移见 <see cref="MigrateLegacySlot"/>。</remarks>
    private const string SlotId = "locmind";
    /// <summary>旧槽位 Id（迁移存量用户配置用；见 MigrateLegacySlot）。</summary>
    private const string LegacySlotId = "localmind";
    /// <summary>对用户展示的槽位名称。</summary>
    private const string SlotName = "LocMind 本地模型";

    /// <summary>
    /// The single initialization task shared by every EnsureInitializedAsync caller; it is null
    /// until the first call.
    /// </summary>
    private Task _initTask;
    /// <summary>
    /// Prevents the three handlers from being attached twice and tells ShutdownAsync whether there
    /// is anything to detach.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// Once ShutdownAsync sets this, SyncRouterSlotAsync returns at once and a second ShutdownAsync
    /// does nothing. It is never cleared.
    /// </summary>
    private bool _shutdown;
    /// <summary>
    /// Running state from the previous StatusChanged event, used to detect the running-to-faulted
    /// transition.
    /// </summary>
    private bool _wasRunning;
    // 模块六十五：同步签名去重。SyncRouterSlotAsync 由多条路径触发（启动 / 端点事件 /
    // ConfigSaved），每次都会序列化整份路由配置并可能重启 Router。
    // 签名一致即跳过；null = 下一次必须执行。
    private (bool enabled, bool available, string baseUrl, string model, string key, int priority)? _lastSynced;

    /// <summary>
    /// 初始化 Reentrancy 防护：填充 <see cref="EnsureInitializedAsync"/> 的首次串行化
    /// （见 <see cref="EnsureInitializedAsync"/> 文档字符串的竞态修复说明）。
    /// </summary>
    private readonly object _initLock = new();

    /// <summary>
    /// 串行化 <see cref="SyncRouterSlotAsync"/> 与 <see cref="RemoveRouterSlotAsync"/>。
    /// 模块六十五：该方法跨 await 执行"构造→移除→保存→Router 探活"四步，
    /// 多条触发路径（启动后台 Task.Run / OnEndpointChanged / ConfigSaved）
    /// 可在任意 await 分片交织，导致槽位重复与 ConfigSaved↔SyncRouterSlotAsync 互相触发。
    /// </summary>
    private readonly SemaphoreSlim _syncGate = new(1, 1);

    private LocMindHost() { }

    /// <summary>LocMind 核心服务单例（托盘侧共享这一个实例，由本类整体管理）。</summary>
    public LocMind.Core.LocMindService Service => LocMind.Core.LocMindService.Instance;

    /// <summary>LocMind 核心服务是否已就绪。</summary>
    public bool IsAvailable => Service.IsInitialized;

    /// <summary>
    /// 初始化 LocMind 并按配置启动模型（后台），随后同步路由槽位与事件订阅。
    /// _initTask 赋值在 _initLock 内完成，重复调用等同等待同一个初始化任务。
    /// </summary>
    public Task EnsureInitializedAsync(bool autoStart = false)
    {
        // Only the first call's autoStart is used. Later calls get the same task whatever they
        // pass, even after a failed initialization, because failures are caught inside and the
        // task still completes normally.
        lock (_initLock)
        {
            _initTask ??= Task.Run(() => InitializeCoreAsync(autoStart));
            return _initTask;
        }
    }

    private async Task InitializeCoreAsync(bool autoStart)
    {
        try
        {
            // Order matters: subscription and the first sync need an initialized service, since
            // SyncRouterSlotAsync returns early while Service.IsInitialized is false.
            await Service.InitializeAsync().ConfigureAwait(false);
            Subscribe();
            // force skips the signature comparison, so this first sync always reaches the save
            // path unless the slot is off and absent.
            await SyncRouterSlotAsync(probe: true, force: true).ConfigureAwait(false);
            if (autoStart)
            {
                // Auto-start comes last. Any exception above skips it, and the error ends up only
                // in the warning log.
                var r = await Service.TryAutoStartAsync().ConfigureAwait(false);
                Logger.Info($"{Tag} 自动启动：{r.Message}");
            }
        }
        catch (Exception ex)
        {
            Logger.Warning($"{Tag} 初始化失败（宿主继续运行）：{ex.Message}");
        }
    }

    // ── 路由器 / 事件 ─────────────────────────────────────────────

    private void Subscribe()
    {
        if (_subscribed) return;
        _subscribed = true;
        Service.EndpointChanged += OnEndpointChanged;
        Service.StatusChanged += OnStatusChanged;
        Service.ConfigSaved += OnConfigSaved;
    }

    /// <summary>
    /// The returned task is discarded; SyncRouterSlotAsync catches and logs its own errors inside
    /// its try block.
    /// </summary>
    private void OnEndpointChanged(object sender, LocMind.Core.LocMindEndpoint endpoint)
    {
        Logger.Info($"{Tag} 端点变化 → {(endpoint == null ? "离线" : endpoint.BaseUrl)}");
        _ = SyncRouterSlotAsync(probe: true);
    }

    private void OnStatusChanged(object sender, LocMind.Core.ServerStatus status)
    {
        // Only a transition from running to stopped in the Faulted state is reported. A normal
        // stop, or a fault while not running, does nothing. 503 is passed as the failure code for
        // the slot.
        if (_wasRunning && !status.IsRunning && status.State == LocMind.Core.LocMindState.Faulted)
        {
            try
            {
                if (UnifiedAiRouter.Instance.IsInitialized)
                    UnifiedAiRouter.Instance.NotifyCallFailure(
                        SlotId, "本地模型服务已停止", 503);
            }
            catch (Exception ex)
            {
                Logger.Debug($"{Tag} 通知路由失败（非致命）：{ex.Message}");
            }
        }
        // Updated on every event, including after a notification, so a single fault is reported
        // once per run.
        _wasRunning = status.IsRunning;
    }

    private void OnConfigSaved(object sender, EventArgs e)
    {
        // When nothing in the signature has changed, this call returns right after the comparison
        // without saving.
        _ = SyncRouterSlotAsync(probe: true);
    }

    /// <summary>将 LocMind 状态写入统一路由器的本地模型槽位。</summary>
    /// <remarks>可选增强。槽位是否存在 = 总开关 RouterSlotEnabled；
    /// 就绪与否不由 Enabled 表达，而由 Router 的可用性探测决定。
    /// 这样主 AI 宕机时本地模型槽位仍存在，Router 可在本地模型就绪后透明降级。</remarks>
    /// <param name="probe">
    /// true 时同步完成 <c>ApplyNewConfigAsync</c>：槽位变化立即生效。
    /// 为 false 时只写入配置，不通知 Router。
    /// </param>
    /// <param name="force">true 时忽略签名去重，强制执行同步。</param>
    public async Task SyncRouterSlotAsync(bool probe = true, bool force = false)
    {
        // Checked before taking the gate, so no sync starts after shutdown; a sync already waiting
        // on the gate still runs.
        if (_shutdown) return;
        // Allows one sync or removal at a time. The finally block releases the gate on every path,
        // including the early returns inside try.
        await _syncGate.WaitAsync().ConfigureAwait(false);
        try
        {
        if (!Service.IsInitialized) return;

        var cfg = Service.Config;
        var ep = Service.Endpoint;
        // A null endpoint means the model server is not serving. The slot is still written,
        // pointing at the configured port.
        var available = ep != null;
        var enabled = cfg.RouterSlotEnabled;
        // 模块六十五去重签名：任一可见字段不同才真正序列化+ApplyNewConfigAsync（Router 重启）。
        var signature = (enabled, available,
                         baseUrl: available ? ep!.BaseUrl : $"http://127.0.0.1:{cfg.Port}/v1",
                         model: available ? ep!.Model : SlotId,
                         key: available ? ep!.ApiKey : string.Empty,
                         priority: cfg.RouterPriority);
        if (!force && _lastSynced is { } prev
            && prev.enabled == signature.enabled && prev.available == signature.available
            && prev.baseUrl == signature.baseUrl && prev.model == signature.model
            && prev.key == signature.key && prev.priority == signature.priority)
            return;

        // When no router section exists yet, one is built from the gateway settings before
        // cloning. The live config changes only when a finished clone is assigned to its Router
        // property.
        var trayCfg = ConfigurationManager.Instance.Current;
        // 必须深拷贝（序列化往返）——浅拷贝会把同一个 CustomSlot 引用写进新老列表，
        // 对新列表的修改会直接改动当前配置。
        var router = CloneRouter(trayCfg.Router ?? RouterSection.MigrateFromGateway(trayCfg.Gateway));

        // 存量用户的 localmind 槽位先迁移改名 locmind，避免出现两个指向
        // 同一端点的本地槽位（见 MigrateLegacySlot 文档）。
        var migrated = MigrateLegacySlot(router);

        // Looked up after migration, so a renamed legacy slot is found here and treated as the
        // current one.
        var slot = router.CustomSlots.FirstOrDefault(s => s.Id == SlotId);

        // 槽位的存在与端点是否可用无关——可用性判定由 Router 在运行时探测完成。
        if (!enabled)
        {
            // With the slot off and nothing to remove or rename, nothing is saved and the router
            // is not reloaded; only the signature is recorded.
            if (slot == null && !migrated)
            {
                _lastSynced = signature;  // 状态稳定（关且无槽）：无需动 Router
                return;
            }
            if (slot != null)
                router.CustomSlots.Remove(slot);
            trayCfg.Router = router;
            await ConfigurationManager.Instance.SaveAsync().ConfigureAwait(false);
            if (probe && UnifiedAiRouter.Instance.IsInitialized)
                await UnifiedAiRouter.Instance.ApplyNewConfigAsync(router).ConfigureAwait(false);
            _lastSynced = signature;  // 仅成功改完才记账（失败下次照常重试）
            Logger.Info($"{Tag} 路由槽位已移除（本地集成关闭）");
            return;
        }

        // Defaults for a new slot. URL, model, key and priority are filled in below from the
        // signature, for new and existing slots alike.
        if (slot == null)
        {
            slot = new CustomSlotConfig
            {
                Id = SlotId,
                DisplayName = SlotName,
                Type = "openai-compat",
                EnabledForAgent = true,
                EnabledForChat = true,
            };
            router.CustomSlots.Add(slot);
        }

        // Overwrites values on an existing slot, so its endpoint fields always follow LocMind.
        slot.BaseUrl = signature.baseUrl;
        slot.Model = signature.model;
        slot.ApiKey = signature.key;
        slot.Priority = signature.priority;
        // 槽位必须保持 Enabled：禁用 = 永久不可用。LocMind 未启动时由 Router 的
        // 可用性探测判定不可用，服务启动后即可恢复。
        slot.EnabledForAgent = true;
        slot.EnabledForChat = true;
        slot.Enabled = true;

        trayCfg.Router = router;
        await ConfigurationManager.Instance.SaveAsync().ConfigureAwait(false);
        // Without probe the change is only saved, and the running router keeps its old slots until
        // it is next reloaded.
        if (probe && UnifiedAiRouter.Instance.IsInitialized)
            await UnifiedAiRouter.Instance.ApplyNewConfigAsync(router).ConfigureAwait(false);
        _lastSynced = signature;  // 仅成功改完才记账（失败下次照常重试）
        Logger.Info($"{Tag} 路由槽位已同步  priority={slot.Priority}  url={slot.BaseUrl}  model={slot.Model}");
        }
        catch (Exception ex)
        {
            // 非致命：本地模型作为"可选增强"不提供时，不影响在线 AI 主路
            Logger.Warning($"{Tag} 路由槽位同步失败（非致命）：{ex.Message}");
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>从统一路由器移除本地模型槽位（模块停用 / 禁用时调用）。</summary>
    public async Task RemoveRouterSlotAsync(bool probe = true)
    {
        // Shares the gate with SyncRouterSlotAsync, but unlike it does not check _shutdown or
        // whether the service is initialized.
        await _syncGate.WaitAsync().ConfigureAwait(false);
        try
        {
        var trayCfg = ConfigurationManager.Instance.Current;
        if (trayCfg.Router == null) return;
        var router = CloneRouter(trayCfg.Router);  // 深拷贝（见 SyncRouterSlotAsync 注释）
        // Removes both the current and the legacy id. It returns without saving when there is no
        // router section or neither id is present.
        if (router.CustomSlots.RemoveAll(s => s.Id == SlotId || s.Id == LegacySlotId) == 0) return;

        trayCfg.Router = router;
        await ConfigurationManager.Instance.SaveAsync().ConfigureAwait(false);
        // Cleared before the reload, so even if ApplyNewConfigAsync throws, the next sync has no
        // signature to compare against and rebuilds the slot.
        _lastSynced = null;  // 模块六十五：槽位形状变了，下一次 Sync 必须真正执行
        if (probe && UnifiedAiRouter.Instance.IsInitialized)
            await UnifiedAiRouter.Instance.ApplyNewConfigAsync(router).ConfigureAwait(false);
        Logger.Info($"{Tag} 路由槽位已移除（模块停用）");
        }
        catch (Exception ex)
        {
            Logger.Warning($"{Tag} 移除路由槽位失败（非致命）：{ex.Message}");
        }
        finally
        {
            _syncGate.Release();
        }
    }

    /// <summary>
    /// 一次性迁移：把存量用户配置里的旧槽位 id <c>localmind</c> 并入
    /// <see cref="SlotId"/> (<c>locmind</c>)。
    ///
    /// 若 `locmind` 已存在则旧槽位视为重复删除；否则把第一个旧槽位原地改名为
    /// `locmind`（沿用其其余配置，显示名更正为 "LocMind 本地模型"），其余旧槽位删除。
    /// </summary>
    /// <returns>是否发生了迁移（驱动调用方重写配置）。</returns>
    private static bool MigrateLegacySlot(RouterSection router)
    {
        // Copied to a list first because the loop below removes items from CustomSlots.
        var legacy = router.CustomSlots.Where(s => s.Id == LegacySlotId).ToList();
        if (legacy.Count == 0) return false;

        // Example: [localmind A, localmind B] with no locmind renames A to locmind, keeping its
        // other settings, and removes B. If locmind already exists, both A and B are removed.
        if (router.CustomSlots.All(s => s.Id != SlotId))
        {
            // 把第一个旧槽位改造成新身份（沿用其启用/优先级/模型等用户配置）
            var kept = legacy[0];
            kept.Id = SlotId;
            kept.DisplayName = SlotName;
            legacy.RemoveAt(0);
        }
        foreach (var dup in legacy) router.CustomSlots.Remove(dup);

        Logger.Info($"{Tag} 旧路由槽位已迁移：localmind → locmind");
        // A true result makes the disabled branch of SyncRouterSlotAsync save even when there
        // would otherwise be nothing to do.
        return true;
    }

    /// <summary>深拷贝 <see cref="RouterSection"/>（序列化往返）——见 SyncRouterSlotAsync 注释。</summary>
    private static RouterSection CloneRouter(RouterSection src)
    {
        // The copy holds what System.Text.Json serializes, and a null result yields an empty
        // RouterSection rather than null.
        var json = System.Text.Json.JsonSerializer.Serialize(src);
        return System.Text.Json.JsonSerializer.Deserialize<RouterSection>(json) ?? new RouterSection();
    }

    // ── 启停控制 ─────────────────────────────────────────────────

    /// <summary>启动当前最优已下载模型（已运行则直接返回真）。</summary>
    public async Task<bool> StartBestModelAsync()
    {
        // Initialization errors are swallowed inside, so reaching the next line does not mean
        // initialization succeeded.
        await EnsureInitializedAsync(false).ConfigureAwait(false);
        if (Service.Server.IsRunning) return true;
        var best = Service.GetBestInstalledModel();
        if (best == null)
        {
            Logger.Warning($"{Tag} 启动失败：模型库为空");
            return false;
        }

        // Returns true once StartModelAsync completes without throwing; its exceptions propagate
        // to the caller.
        await Service.StartModelAsync(best).ConfigureAwait(false);
        return true;
    }

    /// <summary>停止本地模型服务。</summary>
    public async Task StopModelAsync()
    {
        // Does not wait for initialization and returns at once when the server is not running.
        if (!Service.Server.IsRunning) return;
        await Service.StopServerAsync().ConfigureAwait(false);
    }
    // ── 窗口 ─────────────────────────────────────────────────────

    /// <summary>打开 LocMind 模型管理窗口。</summary>
    /// <param name="page">可选跳转目标页面。</param>
    public void OpenWindow(string? page = null)
    {
        // Null outside a running WPF application, in which case nothing opens.
        var app = System.Windows.Application.Current;
        if (app == null) return;

        // From another thread, the call is queued to the UI dispatcher and repeats itself there,
        // so this method returns before the window shows. Nothing is queued once dispatcher
        // shutdown has begun.
        if (!app.Dispatcher.CheckAccess())
        {
            if (!app.Dispatcher.HasShutdownStarted)
                app.Dispatcher.InvokeAsync(() => OpenWindow(page));
            return;
        }

        try
        {
            // Navigation runs only for a non-blank page name; activation follows in either case.
            var wnd = LocMind.UI.LocMindWindow.ShowWindow();
            if (!string.IsNullOrWhiteSpace(page))
                wnd.ViewModel.NavigateCommand.Execute(page);
            wnd.Activate();
        }
        catch (Exception ex)
        {
            Logger.Warning($"{Tag} 打开窗口失败：{ex.Message}");
        }
    }

    // ── 退出 ────────────────────────────────────────────────────

    /// <summary> BRINOTRO 退出清理 —— 取消事件订阅 + 关闭服务 + 关闭窗口。 </summary>
    public async Task ShutdownAsync()
    {
        // Later calls return at once. Setting the flag first also stops new router syncs.
        if (_shutdown) return;
        _shutdown = true;

        try
        {
            // Handlers are removed before the service shuts down, so events it raises while
            // stopping no longer trigger router syncs.
            if (_subscribed)
            {
                Service.EndpointChanged -= OnEndpointChanged;
                Service.StatusChanged -= OnStatusChanged;
                Service.ConfigSaved -= OnConfigSaved;
                _subscribed = false;
            }

            // Only the service is stopped; the router slot stays in the saved configuration.
            await Service.ShutdownAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warning($"{Tag} 关闭服务失败（非致命）：{ex.Message}");
        }

        // 关闭 LocMind 窗口
        try
        {
            // Closing the window is attempted even if the service shutdown above threw. It runs on
            // the dispatcher thread and is awaited, and it is skipped when there is no application
            // or its dispatcher is shutting down.
            var app = System.Windows.Application.Current;
            if (app != null && !app.Dispatcher.HasShutdownStarted)
                await app.Dispatcher.InvokeAsync(LocMind.UI.LocMindWindow.CloseWindow);
        }
        catch (Exception ex)
        {
            Logger.Debug($"{Tag} 关闭窗口失败：{ex.Message}");
        }
    }
}
