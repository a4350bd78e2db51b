/*
 * Chooses which AI backend serves each of two request paths, agent and chat, from a
 * priority-sorted list of backend slots built from configuration. InitializeAsync builds the
 * slots, then starts a background probe round followed by a periodic timer. Probe results,
 * injected OC results, manual toggles and consumer failure reports all lead to RefreshActiveSlots,
 * which rescans the list; when either path's choice changes, it raises RouterStateChanged and
 * pushes the agent endpoint over IPC. The two getters only read memory: they reuse the cached slot
 * while it is still usable and otherwise rescan. ApplyNewConfigAsync updates or rebuilds slots and
 * restarts probing, and DisposeAsync stops the timer and releases the slots.
 */
using System.ComponentModel;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// 统一 AI 后端路由服务（L2）。
/// 单例，App 启动时初始化，App 退出时释放。
/// 职责：对各后端槽位探活；支持 agent/chat 双路径独立选路。
/// </summary>
public sealed class UnifiedAiRouter : IAsyncDisposable
{
    // ── 单例 ──────────────────────────────────────────────────────────────────

    private static readonly Lazy<UnifiedAiRouter> _lazy = new(() => new UnifiedAiRouter());
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode creates the instance once, even when the first accesses
    /// happen at the same time; the private constructor keeps other code from creating a second
    /// router.
    /// </summary>
    public static UnifiedAiRouter Instance => _lazy.Value;

    // ── 状态 ──────────────────────────────────────────────────────────────────

    private volatile bool _initialized;

    /// <summary>是否已完成初始化（条件注入守卫用）。</summary>
    public bool IsInitialized => _initialized;
    /// <summary>
    /// Set only by DisposeAsync. The timer callback checks it, so a tick that fires during disposal
    /// does not start another probe round.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Starts as a default section so that Mode and ProbeIntervalSec can be read before
    /// InitializeAsync; InitializeAsync and ApplyNewConfigAsync replace it.
    /// </summary>
    private RouterSection _routerCfg = new();
    private TrayConfig? _trayCfg;

    /// <summary>
    /// Holds only the probeable slots, sorted by ascending Priority, so a lower number is
    /// preferred. The offline slot is kept apart and is never returned by the resolvers, which
    /// report "offline" by returning null.
    /// </summary>
    private List<BackendSlot> _slots = [];
    private BackendSlot? _offlineSlot;

    /// <summary>
    /// Volatile because the getters, the timer thread and background tasks read and replace these
    /// references without holding _switchLock; null means that path is offline.
    /// </summary>
    private volatile BackendSlot? _activeAgentSlot;
    private volatile BackendSlot? _activeChatSlot;

    /// <summary>当前 Agent 路径活跃槽 ID（诊断/UI 展示用）。</summary>
    public string ActiveAgentSlotId => _activeAgentSlot?.SlotId ?? "offline";

    /// <summary>当前 Chat 路径活跃槽 ID（诊断/UI 展示用）。</summary>
    public string ActiveChatSlotId => _activeChatSlot?.SlotId ?? "offline";

    /// <summary>最近一次全量探活时间（UTC）。</summary>
    private DateTimeOffset _lastFullProbeTime = DateTimeOffset.MinValue;

    /// <summary>最近一次注入的 OC 探活结果（重建槽位后恢复 OC 槽状态用）。</summary>
    private OpenClawProbeResult? _lastOcProbe;

    private System.Threading.Timer? _probeTimer;
    /// <summary>
    /// Serializes HotSwitchAsync only; RefreshActiveSlots and the two getters write the active
    /// slots without taking it.
    /// </summary>
    private readonly SemaphoreSlim _switchLock = new(1, 1);

    // ── 事件 ──────────────────────────────────────────────────────────────────

    /// <summary>路由器活跃槽发生变化时触发（热切换/探活切换均会触发）。</summary>
    public event EventHandler<RouterStateChangedEventArgs>? RouterStateChanged;

    /// <summary>单个槽位探活状态变更时触发。</summary>
    public event EventHandler<(string SlotId, BackendStatus Status)>? BackendStatusChanged;

    private UnifiedAiRouter() { }

    // ── 初始化 ────────────────────────────────────────────────────────────────

    /// <summary>
    /// 初始化路由器（App 启动时调用）。
    /// 含：构建 BackendSlot 列表 → 启动后台探活。
    /// </summary>
    public async Task InitializeAsync(TrayConfig cfg, CancellationToken ct = default)
    {
        // Repeated calls return early; the flag is set only after the background probe task has
        // been queued.
        if (_initialized) return;

        _trayCfg = cfg;
        // When the config has no Router section, one is derived from the Gateway section.
        _routerCfg = cfg.Router ?? RouterSection.MigrateFromGateway(cfg.Gateway);

        RouterDiagLog.WriteSessionBanner();
        RouterDiagLog.Info("router", "INIT",
            $"初始化 UnifiedAiRouter  mode={_routerCfg.Mode}  probeInterval={_routerCfg.ProbeIntervalSec}s");

        // The slots must exist before the probe task starts, because ProbeAllAsync iterates
        // _slots.
        BuildSlots(cfg);

        // 后台启动探活（不阻塞主线程）
        _ = Task.Run(async () =>
        {
            // This task is not awaited, so InitializeAsync returns before any slot is Ready, and
            // until the first round finishes both getters resolve to offline. The timer is started
            // only after this first full round.
            await ProbeAllAsync(ct);
            StartProbeTimer();
        }, ct);

        _initialized = true;
        Logger.Info("[UnifiedAiRouter] 初始化完成，后台探活已启动");
    }

    // ── 槽位构建 ──────────────────────────────────────────────────────────────

    private void BuildSlots(TrayConfig cfg)
    {
        // Slots are collected in a local list and published to _slots in a single assignment after
        // sorting, so readers never see a partly built list.
        var slots = new List<BackendSlot>();
        var r = _routerCfg;

        // 主槽位：OC WS（对话路径，优先级 10）
        if (r.OcWs.Enabled)
        {
            // This slot has no HTTP URL and is skipped by ProbeAllAsync; its status comes only
            // from InjectOcProbeResultAsync.
            var slot = new BackendSlot(
                slotId:            "oc-ws",
                kind:              BackendKind.OcWs,
                priority:          10,
                label:             "OpenClaw WS（对话路径）",
                baseUrl:           string.Empty,         // WS 槽无 HTTP URL
                model:             cfg.Gateway.PrimaryModel,
                apiKey:            cfg.Gateway.ApiKey,
                probeTimeoutMs:    r.OcWs.ProbeTimeoutMs,
                enabled:           true,
                wsUrl:             "");
            slots.Add(slot);
            RouterDiagLog.Info("oc-ws", "BUILD", "槽位已建立  priority=10  host=" + r.OcWs.Host);
        }

        // 主槽位：OC HTTP API（Agent 路径，优先级 20）
        if (r.OcHttpApi.Enabled)
        {
            // The last two arguments are positional: true and VerifyWithModelList.
            var slot = new BackendSlot(
                slotId:            "oc-http-api",
                kind:              BackendKind.OcHttpApi,
                priority:          20,
                label:             "OpenClaw HTTP API（Agent 路径）",
                baseUrl:           r.OcHttpApi.BaseUrl,
                model:             r.OcHttpApi.Model,
                apiKey:            r.OcHttpApi.ApiKey,
                probeTimeoutMs:    r.OcHttpApi.ProbeTimeoutMs,
                enabled:           true,
                wsUrl:             "",
                true,
                r.OcHttpApi.VerifyWithModelList);
            slots.Add(slot);
            RouterDiagLog.Info("oc-http-api", "BUILD",
                "槽位已建立  priority=20  url=" + r.OcHttpApi.BaseUrl + "  model=" + r.OcHttpApi.Model);
        }

        // 兜底槽位：Custom 列表（优先级取自配置）
        foreach (var custom in r.CustomSlots)
        {
            // Entries with an empty Id or Enabled false are skipped. HasCustomSlotsChanged applies
            // the same filter to new config, so the two ID sets can be compared.
            if (string.IsNullOrEmpty(custom.Id) || !custom.Enabled) continue;
            // Any Type other than "ollama" or "azure-openai", including an unknown value, maps to
            // the OpenAI-compatible kind.
            var kind = custom.Type switch
            {
                "ollama"       => BackendKind.CustomOllama,
                "azure-openai" => BackendKind.AzureOpenAi,
                _              => BackendKind.CustomOpenAiCompat,
            };
            var slot = new BackendSlot(
                slotId:             custom.Id,
                kind:               kind,
                priority:           custom.Priority,
                label:              custom.DisplayName,
                baseUrl:            custom.BaseUrl,
                model:              custom.Model,
                apiKey:             custom.ApiKey,
                probeTimeoutMs:     custom.ProbeTimeoutMs,
                enabled:            custom.Enabled,
                wsUrl:              "",
                extraHeaders:       custom.ExtraHeaders,
                enabledForAgent:    custom.EnabledForAgent);
            slots.Add(slot);
            RouterDiagLog.Info(custom.Id, "BUILD",
                $"自定义槽位  priority={custom.Priority}  type={custom.Type}  url={custom.BaseUrl}");
        }

        // 兜底槽位：Native Ollama（优先级 30）
        if (r.Ollama.Enabled)
        {
            var slot = new BackendSlot(
                slotId:            "ollama-local",
                kind:              BackendKind.OllamaLocal,
                priority:          30,
                label:             "Ollama 本地（全功能兜底）",
                baseUrl:           r.Ollama.BaseUrl,
                model:             r.Ollama.Model,
                apiKey:            string.Empty,
                probeTimeoutMs:    r.Ollama.ProbeTimeoutMs,
                enabled:           true,
                wsUrl:             "",
                r.Ollama.VerifyModelExists);
            slots.Add(slot);
            RouterDiagLog.Info("ollama-local", "BUILD",
                "槽位已建立  priority=30  url=" + r.Ollama.BaseUrl + "  model=" + r.Ollama.Model);
        }

        // 兜底槽位：官方 GPU 中转（优先级 50）
        if (cfg.Gateway.EnableOfficialRelay)
        {
            // Enabling the relay also starts OfficialRelayService's health monitor while the slots
            // are being built; the else branch only clears IsEnabled.
            OfficialRelayService.Instance.IsEnabled = true;
            OfficialRelayService.Instance.StartHealthMonitor();

            var slot = new BackendSlot(
                slotId:            "official-relay",
                kind:              BackendKind.OfficialRelay,
                priority:          50,
                label:             "官方兜底中转（内置 Token 池）",
                baseUrl:           "http://127.0.0.1:3001/v1/chat/completions",
                model:             "brinotro-chat",
                apiKey:            string.Empty,
                probeTimeoutMs:    8000,
                enabled:           true,
                wsUrl:             "");
            slots.Add(slot);
            RouterDiagLog.Info("official-relay", "BUILD",
                "官方中转兜底槽位已建立  priority=50  url=TDC  tokenPool=20");
        }
        else
        {
            OfficialRelayService.Instance.IsEnabled = false;
        }

        // 离线兜底槽位（优先级 99，不参与探活，仅在所有槽位不可用时使用）
        _offlineSlot = new BackendSlot(
            slotId:         "offline",
            kind:           BackendKind.OfflineFallback,
            priority:       99,
            label:          "离线文本兜底",
            baseUrl:        string.Empty,
            model:          string.Empty,
            apiKey:         string.Empty,
            probeTimeoutMs: 100,
            enabled:        true,
            wsUrl:          "");

        // Ascending sort puts 10 before 20, 30 and 50. Custom slots keep their configured
        // priority, so a custom slot at 15 lands between the two OC slots. List.Sort is not
        // stable, so slots that share a priority have no fixed relative order.
        slots.Sort((a, b) => a.Priority.CompareTo(b.Priority));
        _slots = slots;
        RouterDiagLog.Info("router", "BUILD", $"共构建 {slots.Count} 个可用槽位（+1 离线兜底）");
    }

    // ── 路由出口（同步，读内存 _active，不发任何探活） ─────────────────────────

    /// <summary>
    /// Agent 路径路由出口。
    /// 优先级：当前 Agent 活跃槽（若可用）→ 首个 Agent 能力 Ready 槽 → 离线兜底。
    /// 纯内存读，不发起 I/O。
    /// </summary>
    public EndpointInfo GetEndpointForAgent()
    {
        // The volatile field is read once into a local so that the checks and the returned
        // endpoint refer to the same slot, even if another thread swaps it.
        var current = _activeAgentSlot;
        if (current is { IsReady: true, IsInRateLimitCooldown: false })
        {
            var ep = current.GetEndpointInfo();
            if (ep is not null && !ep.IsOffline) return ep;
        }

        // Rescans when the cached slot is null, not Ready, cooling down or yields no online
        // endpoint. The result is cached, but unlike RefreshActiveSlots no event fires and nothing
        // is pushed over IPC.
        var resolved = ResolveAgentSlot();
        _activeAgentSlot = resolved;
        // A null result means no slot qualifies, so the static offline endpoint is returned;
        // nothing comes from _offlineSlot.
        return resolved?.GetEndpointInfo() ?? EndpointInfo.Offline;
    }

    /// <summary>
    /// Chat 路径路由出口。
    /// 优先级：当前 Chat 活跃槽 → 首个 Ready 槽 → 离线兜底。
    /// 纯内存读，不发起 I/O。
    /// </summary>
    public EndpointInfo GetEndpointForChat()
    {
        var current = _activeChatSlot;
        if (current is { IsReady: true, IsInRateLimitCooldown: false })
        {
            var ep = current.GetEndpointInfo();
            if (ep is not null && !ep.IsOffline) return ep;
        }

        // Unlike the agent path, this rescan also accepts the OC WS slot and custom slots that are
        // not enabled for agent.
        var resolved = ResolveChatSlot();
        _activeChatSlot = resolved;
        return resolved?.GetEndpointInfo() ?? EndpointInfo.Offline;
    }

    /// <summary>
    /// 获取当前路由状态快照（主界面 UI / IPC 推送用）。
    /// </summary>
    public RouterStateSnapshot GetCurrentStatus()
    {
        // The offline slot is appended last, so the snapshot lists it after every probeable slot.
        var allSlots = _slots
            .Concat(_offlineSlot is not null ? [_offlineSlot] : [])
            .Select(s => s.GetSnapshot())
            .ToList();

        return new RouterStateSnapshot(
            ActiveAgentSlotId: ActiveAgentSlotId,
            ActiveChatSlotId:  ActiveChatSlotId,
            Slots:             allSlots,
            LastFullProbeTime: _lastFullProbeTime,
            Mode:              _routerCfg.Mode);
    }

    // ── 探活管理 ─────────────────────────────────────────────────────────────

    /// <summary>
    /// 触发所有非 OC 槽位的全量探活（并发）。
    /// 完成后触发 RefreshActiveSlots() → 可能发布 RouterStateChanged。
    /// </summary>
    public async Task ProbeAllAsync(CancellationToken ct = default)
    {
        RouterDiagLog.Step("router", "PROBE", "开始全量探活...");

        // Both OC kinds are excluded because their status arrives through
        // InjectOcProbeResultAsync. The other slots are probed concurrently, and each raises
        // BackendStatusChanged as soon as its own probe completes. ToList takes a copy, so a
        // rebuild of _slots during this round does not affect it.
        await Task.WhenAll(_slots
            .Where(s => s.Kind != BackendKind.OcWs && s.Kind != BackendKind.OcHttpApi)
            .ToList()
            .Select(s => ProbeSlotAndNotify(s, ct)));

        // Recorded before the refresh, so a snapshot sent with RouterStateChanged already carries
        // the new time.
        _lastFullProbeTime = DateTimeOffset.UtcNow;
        await RefreshActiveSlots("全量探活完成");

        RouterDiagLog.Ok("router", "PROBE", "全量探活完成  agent=" + ActiveAgentSlotId + "  chat=" + ActiveChatSlotId);
    }

    /// <summary>
    /// 将 OC 探活结果注入主路由，触发 OC WS + OC HTTP API 槽位状态更新。
    /// </summary>
    public async Task InjectOcProbeResultAsync(OpenClawProbeResult result)
    {
        RouterDiagLog.Info("router", "INJECT", $"注入 OC 探活结果  isAlive={result.IsAlive}  httpApiAlive={result.HttpApiAlive}");
        // Kept so that ApplyNewConfigAsync can restore OC slot state after it rebuilds the slot
        // objects.
        _lastOcProbe = result;

        var ocWsSlot   = _slots.FirstOrDefault(s => s.Kind == BackendKind.OcWs);
        var ocHttpSlot = _slots.FirstOrDefault(s => s.Kind == BackendKind.OcHttpApi);

        // Either OC slot may be absent when disabled in config; status events fire only for the
        // slots that exist.
        ocWsSlot?.InjectOcProbeResult(result);
        ocHttpSlot?.InjectOcProbeResult(result);

        if (ocWsSlot is not null)
            BackendStatusChanged?.Invoke(this, (ocWsSlot.SlotId, ocWsSlot.Status));
        if (ocHttpSlot is not null)
            BackendStatusChanged?.Invoke(this, (ocHttpSlot.SlotId, ocHttpSlot.Status));

        await RefreshActiveSlots("OC 探活结果注入");
    }

    // ── 运行时热切换 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 热切换活跃槽（手动路径，无需重启）。
    /// 若目标槽非 Ready 则先触发槽位探活。
    /// pathType: "agent"、"chat" 或 "both"。
    /// 成功后触发 RouterStateChanged 并 IPC 推送。
    /// </summary>
    public async Task<bool> HotSwitchAsync(string slotId, string pathType = "both", CancellationToken ct = default)
    {
        // The lookup happens before the lock is taken, so an unknown ID returns false without
        // waiting.
        var slot = _slots.FirstOrDefault(s => s.SlotId == slotId);
        if (slot is null)
        {
            RouterDiagLog.Fail("router", "HOTSWITCH", $"槽位 '{slotId}' 不存在");
            return false;
        }

        await _switchLock.WaitAsync(ct);
        try
        {
            // A Ready slot is switched without probing. A non-Ready slot must reach Ready on a
            // fresh probe; otherwise the switch is cancelled and both active slots stay unchanged.
            if (!slot.IsReady)
            {
                RouterDiagLog.Info(slotId, "HOTSWITCH", "槽位非 Ready，触发探活...");
                var status = await slot.ProbeAsync(ct);
                if (status != BackendStatus.Ready)
                {
                    RouterDiagLog.Fail(slotId, "HOTSWITCH", $"探活失败，热切换取消  status={status}");
                    return false;
                }
            }

            // The agent path takes the slot only if IsAgentCapable passes, so "both" with the OC
            // WS slot changes only chat and still returns true. Any other pathType value changes
            // neither path but still reports success.
            if ((pathType == "agent" || pathType == "both") && IsAgentCapable(slot))
                _activeAgentSlot = slot;
            if (pathType == "chat" || pathType == "both")
                _activeChatSlot = slot;

            RouterDiagLog.Ok(slotId, "HOTSWITCH", $"热切换成功  path={pathType}  url={slot.BaseUrl}  model={slot.Model}");

            // The manual choice lasts only until the next RefreshActiveSlots, such as after a
            // timer probe, which rescans by priority and may replace it.
            FireRouterStateChanged("手动热切换至 " + slot.Label);
            PushGatewayConfigToUnity();
            return true;
        }
        finally
        {
            // If WaitAsync is cancelled it throws before the try block, so no release is owed in
            // that case.
            _switchLock.Release();
        }
    }

    /// <summary>
    /// 手动触发单个槽位探活（Settings 模型测试按钮调用）。
    /// 探活完成后刷新活跃槽路由。
    /// </summary>
    public async Task<BackendSlotSnapshot?> ProbeSlotAsync(string slotId, CancellationToken ct = default)
    {
        // Returns null for an unknown ID, so callers can tell that case apart from a slot whose
        // probe failed.
        var slot = _slots.FirstOrDefault(s => s.SlotId == slotId);
        if (slot is null) return null;

        RouterDiagLog.Step(slotId, "PROBE", "手动单槽探活（Settings 测试按钮）");
        var status = await slot.ProbeAsync(ct);
        BackendStatusChanged?.Invoke(this, (slotId, status));
        await RefreshActiveSlots($"手动探活完成（{slotId}）");
        return slot.GetSnapshot();
    }

    /// <summary>
    /// 切换槽位启用/停用状态（Settings 路由设置按钮调用）。
    /// </summary>
    public async Task<bool?> ToggleSlotEnabledAsync(string slotId, CancellationToken ct = default)
    {
        var slot = _slots.FirstOrDefault(s => s.SlotId == slotId);
        if (slot is null) return null;

        // Reuses the slot's current settings and flips only Enabled.
        var newEnabled = !slot.Enabled;
        slot.UpdateConfig(slot.BaseUrl, slot.Model, slot.ApiKey, slot.ProbeTimeoutMs, newEnabled, slot.EnabledForAgent);

        RouterDiagLog.Info(slotId, "TOGGLE", "槽位已" + (newEnabled ? "启用" : "停用"));

        // ── 持久化 Custom 槽位到磁盘（防止重启丢失） ─────────────
        var cfg = Config.ConfigurationManager.Instance.Current.Router;
        // Only custom slots are written to the saved configuration; a toggled built-in slot keeps
        // its new state only in memory.
        if (cfg is not null)
        {
            var customCfg = cfg.CustomSlots.FirstOrDefault(c => c.Id == slotId);
            if (customCfg is not null)
            {
                customCfg.Enabled = newEnabled;
                await Config.ConfigurationManager.Instance.SaveAsync();
            }
        }

        await RefreshActiveSlots($"槽位 {(newEnabled ? "启用" : "停用")}（{slotId}）");
        return newEnabled;
    }

    /// <summary>
    /// 上报调用失败（消费者在 HTTP 异常时回调）。
    /// 429/502/503 时槽位进入冷却并切换到下一可用槽；其它错误在自动模式下重新探活并故障切换。
    /// </summary>
    public void NotifyCallFailure(string slotId, string errorMessage, int httpStatusCode = 0)
    {
        // Reports for unknown slot IDs are ignored.
        var slot = _slots.FirstOrDefault(s => s.SlotId == slotId);
        if (slot is null) return;

        // 429 或 502/503：进入 30-60s 冷却（Rate limit 路由绕转机制，让其它热槽顶上，保障持续对话）
        if (httpStatusCode == 429 || httpStatusCode == 502 || httpStatusCode == 503)
        {
            // For example, a 429 cools the slot for 60 seconds and a 502 for 30. The first refresh
            // moves traffic to the next ready slot. The cooldown is cleared 61 or 31 seconds
            // later, one second after it ends, and a second refresh may route back to the slot if
            // it has the higher priority.
            int cooldownSec = httpStatusCode == 429 ? 60 : 30;
            slot.EnterRateLimitCooldown(cooldownSec);

            _ = Task.Run(async () =>
            {
                await RefreshActiveSlots($"限速冷却切换（{slotId} HTTP {httpStatusCode}）");
                await Task.Delay(TimeSpan.FromSeconds(cooldownSec + 1));
                slot.ClearRateLimitCooldown();
                await RefreshActiveSlots($"冷却结束恢复（{slotId}）");
            });
        }
        else
        {
            // Other codes, including the default 0 for non-HTTP errors, trigger a re-probe and
            // reroute only when Mode is "auto" and AutoFailover is on; otherwise they are only
            // logged.
            RouterDiagLog.Warn(slotId, "FAILURE",
                $"消费者报告调用失败 HTTP={httpStatusCode}: {errorMessage}");

            if (_routerCfg.Mode == "auto" && _routerCfg.AutoFailover)
            {
                _ = Task.Run(async () =>
                {
                    // The probe uses no cancellation token, so it runs to completion regardless of
                    // the caller.
                    await slot.ProbeAsync(default);
                    await RefreshActiveSlots($"故障切换（{slotId}: {errorMessage}）");
                });
            }
        }
    }

    // ── 内部路由逻辑 ─────────────────────────────────────────────────────────

    private async Task RefreshActiveSlots(string reason)
    {
        // The previous IDs are captured first so the change check compares against the state
        // before resolution.
        var prevAgent = _activeAgentSlot?.SlotId ?? "offline";
        var prevChat  = _activeChatSlot?.SlotId  ?? "offline";

        var newAgentSlot = ResolveAgentSlot();
        var newChatSlot  = ResolveChatSlot();

        _activeAgentSlot = newAgentSlot;
        _activeChatSlot  = newChatSlot;

        var newAgent = newAgentSlot?.SlotId ?? "offline";
        var newChat  = newChatSlot?.SlotId  ?? "offline";

        // Events and the IPC push happen only when at least one path's slot ID changes, so probe
        // rounds that keep the same choice raise nothing.
        if (newAgent != prevAgent || newChat != prevChat)
        {
            RouterDiagLog.Ok("router", "ROUTE",
                $"路由更新  agent: {prevAgent}→{ActiveAgentSlotId}  chat: {prevChat}→{ActiveChatSlotId}  reason={reason}");
            FireRouterStateChanged(reason);
            PushGatewayConfigToUnity();
        }

        // The method contains no real awaits and completes synchronously.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Agent 路径槽位选择：
    /// 取具备 Agent 能力、Ready 且不在冷却中的最高优先级槽。
    /// </summary>
    private BackendSlot? ResolveAgentSlot()
    {
        // Because _slots is sorted by priority, the first match is the preferred slot; a slot
        // whose endpoint reports offline is skipped.
        foreach (var slot in _slots)
        {
            if (slot.IsReady && !slot.IsInRateLimitCooldown && IsAgentCapable(slot))
            {
                var ep = slot.GetEndpointInfo();
                if (ep is not null && !ep.IsOffline) return slot;
            }
        }
        return null;
    }

    /// <summary>
    /// Chat 路径槽位选择：
    /// 取 Ready 且不在冷却中的最高优先级槽。
    /// </summary>
    private BackendSlot? ResolveChatSlot()
    {
        // Differs from ResolveAgentSlot only in not requiring agent capability.
        foreach (var slot in _slots)
        {
            if (slot.IsReady && !slot.IsInRateLimitCooldown)
            {
                var ep = slot.GetEndpointInfo();
                if (ep is not null && !ep.IsOffline) return slot;
            }
        }
        return null;
    }

    private EndpointInfo? ResolveAgentEndpoint()  => ResolveAgentSlot()?.GetEndpointInfo();
    private EndpointInfo? ResolveChatEndpoint()   => ResolveChatSlot()?.GetEndpointInfo();

    /// <summary>
    /// 判断某槽位是否具备 Agent 路径能力。
    /// OC WS 仅用于对话路径；自定义端点查 EnabledForAgent 配置项；其余槽位均具备。
    /// </summary>
    private static bool IsAgentCapable(BackendSlot slot)
    {
        // For example, a custom Ollama slot with EnabledForAgent false serves chat only, while
        // OcHttpApi, OllamaLocal and OfficialRelay always qualify for the agent path.
        return slot.Kind switch
        {
            BackendKind.OcWs           => false,
            BackendKind.CustomOpenAiCompat or
                BackendKind.CustomOllama or
                BackendKind.AzureOpenAi => slot.EnabledForAgent,
            _                          => true,
        };
    }

    // ── 后台探活定时器 ────────────────────────────────────────────────────────

    private void StartProbeTimer()
    {
        // A zero or negative interval turns periodic probing off. Other values are clamped to
        // 10–300 seconds, so 5 becomes 10 and 600 becomes 300, while the log line shows the
        // configured value.
        if (_routerCfg.ProbeIntervalSec <= 0) return;
        var interval = TimeSpan.FromSeconds(Math.Clamp(_routerCfg.ProbeIntervalSec, 10, 300));
        // The first tick comes one interval after start, then repeats at that interval.
        _probeTimer = new System.Threading.Timer(async _ =>
        {
            if (_disposed) return;
            RouterDiagLog.Info("router", "TIMER", "定时复探触发");
            await ProbeAllAsync();
        }, null, interval, interval);
        RouterDiagLog.Info("router", "TIMER", $"定时复探已启动  interval={_routerCfg.ProbeIntervalSec}s");
    }

    // ── 辅助方法 ─────────────────────────────────────────────────────────────

    private async Task ProbeSlotAndNotify(BackendSlot slot, CancellationToken ct)
    {
        // The event is raised with each probe result, even when the status did not change.
        var status = await slot.ProbeAsync(ct);
        BackendStatusChanged?.Invoke(this, (slot.SlotId, status));
    }

    private void PushGatewayConfigToUnity()
    {
        // Without the tray config there is no source for the sampling parameters, so nothing is
        // pushed before InitializeAsync.
        if (_trayCfg is null) return;
        try
        {
            // Both getters also refresh the cached active slots; the chat result is discarded, so
            // only the agent endpoint goes into the payload.
            var agent = GetEndpointForAgent();
            GetEndpointForChat();

            // ApiKey is sent empty, and the fallback is always the offline backend.
            var payload = new Core.GatewayConfigPayload
            {
                PrimaryBackend        = agent.IsOffline ? "offline" : agent.SlotId,
                PrimaryBaseUrl        = agent.IsOffline ? string.Empty : agent.Url,
                PrimaryModel          = agent.Model,
                ApiKey                = string.Empty,
                EnableFallback        = true,
                FallbackBackend       = "offline",
                FallbackBaseUrl       = string.Empty,
                FallbackModel         = string.Empty,
                Temperature           = _trayCfg.Gateway.Temperature,
                MaxTokens             = _trayCfg.Gateway.MaxTokens,
                TopP                  = _trayCfg.Gateway.TopP,
                MaxContextTurns       = _trayCfg.Gateway.MaxContextTurns,
                SystemPrompt          = _trayCfg.Gateway.SystemPrompt,
            };

            IPC.IpcClient.Instance.Send("gateway_config_push", payload);
            RouterDiagLog.Info("router", "IPC",
                $"gateway_config_push  agent={agent.SlotId}  model={agent.Model}");
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so a routing change never fails because the IPC
            // push failed.
            RouterDiagLog.Warn("router", "IPC", $"IPC 推送失败: {ex.Message}");
        }
    }

    private void FireRouterStateChanged(string reason)
    {
        try
        {
            // Handler exceptions are caught and logged so they do not propagate into the probe,
            // switch or refresh that raised the event.
            RouterStateChanged?.Invoke(this,
                new RouterStateChangedEventArgs(GetCurrentStatus(), reason));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[UnifiedAiRouter] RouterStateChanged 事件处理异常: {ex.Message}");
        }
    }

    /// <summary>
    /// 应用新配置（Settings 保存后调用）。
    /// 更新槽位参数 + 必要时重建 CustomSlot + 触发一次全量探活。
    /// </summary>
    public async Task ApplyNewConfigAsync(RouterSection newConfig, CancellationToken ct = default)
    {
        // Replaced first, so the later probe round and timer use the new Mode and interval.
        _routerCfg = newConfig;

        RouterDiagLog.Info("router", "RECONFIG",
            $"配置已更新  mode={newConfig.Mode}  interval={newConfig.ProbeIntervalSec}s");

        // 更新已有槽位参数
        var ocWs   = _slots.FirstOrDefault(s => s.Kind == BackendKind.OcWs);
        var ocHttp = _slots.FirstOrDefault(s => s.Kind == BackendKind.OcHttpApi);
        var ollama = _slots.FirstOrDefault(s => s.Kind == BackendKind.OllamaLocal);

        // The OC WS slot keeps its model and key from the Gateway section, not from the router
        // section.
        ocWs?.UpdateConfig(string.Empty, _trayCfg?.Gateway.PrimaryModel ?? string.Empty,
            _trayCfg?.Gateway.ApiKey ?? string.Empty,
            newConfig.OcWs.ProbeTimeoutMs, newConfig.OcWs.Enabled, true);

        ocHttp?.UpdateConfig(newConfig.OcHttpApi.BaseUrl, newConfig.OcHttpApi.Model,
            newConfig.OcHttpApi.ApiKey, newConfig.OcHttpApi.ProbeTimeoutMs, newConfig.OcHttpApi.Enabled, true);

        ollama?.UpdateConfig(newConfig.Ollama.BaseUrl, newConfig.Ollama.Model,
            string.Empty, newConfig.Ollama.ProbeTimeoutMs, newConfig.Ollama.Enabled, true);

        // CustomSlot ID 集合变化或新启用内置槽位时完整重建，否则只更新参数
        if (HasCustomSlotsChanged(newConfig.CustomSlots)
            || (ocWs is null && newConfig.OcWs.Enabled)
            || (ocHttp is null && newConfig.OcHttpApi.Enabled)
            || (ollama is null && newConfig.Ollama.Enabled))
        {
            // A rebuild happens when the set of enabled custom IDs differs, or when a built-in
            // slot with no current object is now enabled. Disabling a built-in slot only updates
            // its parameters. In this branch, the parameter updates made just above are discarded
            // along with the old objects.
            RouterDiagLog.Info("router", "RECONFIG", "自定义槽位配置已变更，重建槽位列表");
            // 释放旧 CustomSlot
            foreach (var old in _slots.Where(s => s.Kind == BackendKind.CustomOpenAiCompat
                                               || s.Kind == BackendKind.CustomOllama
                                               || s.Kind == BackendKind.AzureOpenAi).ToList())
                old.Dispose();

            // 重建
            if (_trayCfg is not null)
            {
                // Keeps the tray config's Router in step with _routerCfg. The rebuilt OC slots
                // start fresh, so the last injected OC result is applied to them again before
                // probing.
                _trayCfg.Router = newConfig;
                BuildSlots(_trayCfg);
                if (_lastOcProbe is { } lastOc)
                    foreach (var s in _slots.Where(s => s.Kind == BackendKind.OcWs || s.Kind == BackendKind.OcHttpApi))
                        s.InjectOcProbeResult(lastOc);
            }
        }
        else
        {
            // 只更新参数
            foreach (var customCfg in newConfig.CustomSlots)
            {
                // Config entries whose ID has no matching slot are skipped by the null-conditional
                // call.
                _slots.FirstOrDefault(s => s.SlotId == customCfg.Id)?.UpdateConfig(
                    customCfg.BaseUrl, customCfg.Model, customCfg.ApiKey,
                    customCfg.ProbeTimeoutMs, customCfg.Enabled, customCfg.EnabledForAgent);
            }
        }

        // The timer is stopped before the probe round and restarted after it, so the new interval
        // takes effect and the next tick comes one interval after this reconfiguration.
        _probeTimer?.Dispose();
        _probeTimer = null;
        await ProbeAllAsync(ct);
        StartProbeTimer();
    }

    private bool HasCustomSlotsChanged(List<CustomSlotConfig> newCustomSlots)
    {
        // Both sides are sorted, so the order in config does not matter. For example, current [a,
        // b] against a new config with b disabled gives [a], which differs and forces a rebuild.
        var currentIds = _slots
            .Where(s => s.Kind == BackendKind.CustomOpenAiCompat
                     || s.Kind == BackendKind.CustomOllama
                     || s.Kind == BackendKind.AzureOpenAi)
            .Select(s => s.SlotId)
            .OrderBy(id => id)
            .ToList();

        var newIds = newCustomSlots
            .Where(c => c.Enabled && !string.IsNullOrEmpty(c.Id))
            .Select(c => c.Id)
            .OrderBy(id => id)
            .ToList();

        return !currentIds.SequenceEqual(newIds);
    }

    // ── IAsyncDisposable ──────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (_disposed) return;
        _disposed = true;

        // The timer is disposed first so no new probe round starts while the slots are being
        // disposed.
        _probeTimer?.Dispose();
        _probeTimer = null;

        foreach (var slot in _slots)
            slot.Dispose();
        _offlineSlot?.Dispose();
        // After clearing, the resolvers find no slot and both getters return the offline endpoint;
        // Instance keeps returning this disposed object.
        _slots.Clear();

        _switchLock.Dispose();

        RouterDiagLog.Info("router", "DISPOSE", "UnifiedAiRouter 已释放");
        await ValueTask.CompletedTask;
    }
}
