/*
 * Builds the function-calling pipeline once per process and wires the optional agent, web, chat,
 * RPA and McpFOX services around it, all driven by one snapshot of the current TrayConfig.
 * InitializeAsync starts the AI router first, then creates the pipeline with its two filters and
 * built-in plugins, and then runs the feature steps in a fixed order. Most steps check a config
 * flag, and most log and swallow their own exceptions so that one failing feature does not stop
 * the others. Steps such as ChatMate, DynamicRPA, Office and McpFOX read Pipeline or its
 * ChatClient, so Pipeline must be assigned before they run. EnsureWebCompanionAsync and
 * SuspendWebCompanionAsync switch the web features on and off at runtime under one semaphore, and
 * DisposeAsync stops the chat detector, the McpFOX health loop and the shared singletons.
 */
using System.Linq;
using BRINOTRO.TrayTool.Bridge.Filters;
using BRINOTRO.TrayTool.Bridge.Orchestration;
using BRINOTRO.TrayTool.Bridge.Plugins;
using BRINOTRO.TrayTool.Bridge.Skills;
using BRINOTRO.TrayTool.Bridge.Web;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Gateway;
using BRINOTRO.TrayTool.Utils;

using BRINOTRO.TrayTool.Bridge.Chat;
using BRINOTRO.TrayTool.Bridge.Chat.Detectors;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Bridge.Vision;
using BRINOTRO.TrayTool.SpryClaw;

namespace BRINOTRO.TrayTool.Bridge.Kernel;

/// <summary>
/// BRINOTRO 函数调用式智能化管线的启动引导程序。
///
/// 在 BRINOTROHost.InitializeAsync 完成后调用，负责：
/// - 构建 BRINOTROInvocationPipeline 实例
/// - 注册 Filter 链（AgentIpcFilter + RiskCheckFilter）
/// - 注册 Plugin（FilePlugin, SystemPlugin, CharacterPlugin, SkillsPlugin, MemoryPlugin）
/// - 加载内置技能脚本（SkillRegistry）
/// - 初始化 VectorMemoryService
/// </summary>
public sealed class BRINOTROKernelBootstrap : IAsyncDisposable
{
    /// <summary>
    /// Lazy&lt;T&gt; built with only a factory is thread-safe, so concurrent first reads of
    /// Instance still produce a single bootstrap object. The private constructor makes Instance the
    /// only way to get one.
    /// </summary>
    private static readonly Lazy<BRINOTROKernelBootstrap> _lazy =
        new(() => new BRINOTROKernelBootstrap());

    public static BRINOTROKernelBootstrap Instance => _lazy.Value;

    /// <summary>
    /// The first DisposeAsync call sets this flag, so a second call returns at once instead of
    /// cancelling and disposing the McpFOX token source again.
    /// </summary>
    private bool _disposed;

    // ── 可选运行时服务引用（V1.2.7）────────────────────
    private BRINOTRO.TrayTool.Bridge.Chat.ChatWindowDetector?              _chatDetector;
    /// <summary>
    /// This source is created eagerly so that DisposeAsync can call Cancel and Dispose on it even
    /// when McpFOX integration was never enabled. RegisterMcpFoxIntegrationAsync replaces it with a
    /// fresh source when it starts the health loop.
    /// </summary>
    private CancellationTokenSource                                    _mcpFoxHealthCts  = new();
    /// <summary>
    /// This timer stays null unless RegisterMcpFoxIntegrationAsync starts the health loop. For that
    /// reason DisposeAsync disposes it through a null-conditional call.
    /// </summary>
    private System.Threading.PeriodicTimer?                             _mcpFoxHealthTimer;

    private BRINOTROKernelBootstrap() { }

    /// <summary>构建完成的管线实例（InitializeAsync 完成后有效）。</summary>
    public BRINOTROInvocationPipeline? Pipeline { get; private set; }

    /// <summary>已注册的插件函数总数（不含技能动态函数）。</summary>
    public int RegisteredPluginCount { get; private set; }

    /// <summary>DynamicRPA 编排器（EnableDynamicRpa 时由 RegisterDynamicRpaAsync 创建）。</summary>
    public BRINOTRO.TrayTool.Bridge.Orchestration.DynamicRpaOrchestrator? DynamicRpa { get; private set; }

    /// <summary>Bootstrap 是否已完成初始化。</summary>
    public bool IsInitialized { get; private set; }

    // ── 公共方法 ─────────────────────────────────────

    /// <summary>Web Companion（21/22 层）是否已完成懒加载挂载。</summary>
    public bool IsWebCompanionMounted { get; private set; }

    /// <summary>信号量：防止并发热挂载竞态。</summary>
    private readonly SemaphoreSlim _webMountLock = new(1, 1);

    /// <summary>
    /// 构建管线并注册所有插件，在 BRINOTROHost.InitializeAsync 之后调用。
    /// 幂等：重复调用无副作用。
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // IsInitialized is set only at the very end, after every step has returned. If a step that
        // does not catch its own exceptions throws, the flag stays false and a later call runs
        // every step again, building a new Pipeline.
        if (IsInitialized) return;

        // One config snapshot is read here and passed to every step, so all startup steps see the
        // same settings. EnsureWebCompanionAsync reads Current afresh instead.
        var cfg = ConfigurationManager.Instance.Current;
        Logger.Info("[KernelBootstrap] 开始构建函数调用管线...", source: nameof(InitializeAsync));

        // 初始化统一 AI 路由器（OpenClaw + Ollama fallback）
        try
        {
            // A router failure is logged and skipped. The pipeline below is still built, and
            // BrinotroTextGenerationService receives the same cfg whether or not the router came
            // up.
            await UnifiedAiRouter.Instance.InitializeAsync(cfg, ct);
            Logger.Info(
                $"[KernelBootstrap] UnifiedAiRouter 初始化完成  agent={UnifiedAiRouter.Instance.ActiveAgentSlotId}  chat={UnifiedAiRouter.Instance.ActiveChatSlotId}",
                source: nameof(InitializeAsync));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] UnifiedAiRouter 初始化失败（非阻断，降级兼容路径）: {ex.Message}",
                source: nameof(InitializeAsync));
        }

        // 基于 UnifiedAiRouter 状态构建真实路由服务注入管线。
        var textGenerationService = new BrinotroTextGenerationService(cfg);
        // Pipeline must be assigned before RegisterBuiltinPlugins, RegisterOrchestratorsAsync and
        // the later Register steps, because they read it or its ChatClient. The first two return
        // early when it is null.
        Pipeline = new BRINOTROInvocationPipeline(textGenerationService);
        Logger.Info(
            $"[KernelBootstrap] BrinotroTextGenerationService 已接入管线（OpenClaw+Ollama fallback）",
            source: nameof(InitializeAsync));

        // 注册 Filter 链（Ipc → Risk，按执行顺序）
        Pipeline.AddFilter(new AgentIpcFilter());
        Pipeline.AddFilter(new RiskCheckFilter());
        Logger.Info("[KernelBootstrap] Filter 链注册完成（Ipc→Risk）", source: nameof(InitializeAsync));

        // 注册内置插件；有技能失败不应阻断核心
        var pluginCount = RegisterBuiltinPlugins(cfg);
        // RegisteredPluginCount starts from the built-in total. ChatMate, Office, McpFOX and
        // EnsureWebCompanionAsync then add the value each of their RegisterPlugin calls returns. A
        // registration that throws adds nothing.
        RegisteredPluginCount = pluginCount;
        Logger.Info($"[KernelBootstrap] Plugin 注册完成，共 {pluginCount} 个函数", source: nameof(InitializeAsync));

        // 加载内置技能 + 本地技能目录
        if (cfg.Agent?.EnableSkillStore ?? true)
        {
            try
            {
                // Built-in skills load first. The local directory is scanned only when its
                // configured path is non-empty and exists, so a missing folder is skipped without
                // raising an error.
                await SkillRegistry.Instance.LoadBuiltinSkillsAsync(ct);
                var localDir = cfg.Agent?.LocalSkillsDir ?? string.Empty;
                if (!string.IsNullOrEmpty(localDir) && System.IO.Directory.Exists(localDir))
                    await SkillRegistry.Instance.ScanDirectoryAsync(localDir, ct);
                Logger.Info("[KernelBootstrap] SkillRegistry 加载完成", source: nameof(InitializeAsync));
                // SetRpaExecutor runs before SkillExecutor.InitializeAsync, and both sit in the
                // same try as skill loading. A failure while loading skills therefore leaves
                // SkillExecutor uninitialised for this run.
                SkillExecutor.Instance.SetRpaExecutor(CompositeRpaExecutor.Instance);
                await SkillExecutor.Instance.InitializeAsync(cfg.Agent?.VectorMemoryDbPath ?? string.Empty, ct);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[KernelBootstrap] SkillRegistry 加载失败（非阻断）: {ex.Message}", source: nameof(InitializeAsync));
            }
        }

        // 初始化向量记忆服务
        if (cfg.Agent?.EnableVectorSearch ?? true)
        {
            try
            {
                var dbPath = cfg.Agent?.VectorMemoryDbPath ?? string.Empty;
                // The usage snapshot below depends on this call. If it throws, the catch skips the
                // snapshot and SetUsageCounts is never called.
                await VectorMemoryService.Instance.InitializeAsync(dbPath, ct);
                Logger.Info("[KernelBootstrap] VectorMemoryService 初始化完成", source: nameof(InitializeAsync));

                // 装载技能使用频次 → SkillRegistry（ranked 检索权重）
                var snapshot = await VectorMemoryService.Instance.GetSkillUsageSnapshotAsync(ct);
                // Only SuccessCount is carried over. For example, a snapshot entry for skill "x"
                // with SuccessCount 5 becomes x → 5 in SkillRegistry. An empty snapshot skips the
                // call entirely.
                if (snapshot.Count > 0)
                {
                    SkillRegistry.Instance.SetUsageCounts(
                        snapshot.ToDictionary(kv => kv.Key, kv => kv.Value.SuccessCount));
                    Logger.Info($"[KernelBootstrap] 技能使用频次快照装载完成（{snapshot.Count} 技能）",
                               source: nameof(InitializeAsync));
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[KernelBootstrap] VectorMemoryService 初始化失败（非阻断）: {ex.Message}",
                               source: nameof(InitializeAsync));
            }
        }

        // 打开 Agent 短期记忆库（OCGroupManager / MemoryPlugin 经它读写）
        try { await AgentMemoryService.Instance.InitializeAsync(AutoTutorialOrchestrator.MemoryDbPath(cfg.Agent), ct); }
        catch (Exception ex)
        {
            // AgentMemoryService is opened regardless of any feature flag, using the path from
            // AutoTutorialOrchestrator.MemoryDbPath. That method receives cfg.Agent even when it
            // is null. A failure here is only logged.
            Logger.Warning($"[KernelBootstrap] AgentMemoryService 初始化失败（非阻断）: {ex.Message}", source: nameof(InitializeAsync));
        }

        // 启动性能监控（全局资源预警）
        if (cfg.Agent?.EnablePerfMonitor ?? true)
        {
            try
            {
                _ = PerformanceMonitor.Instance;   // 触发单例启动
                Logger.Info("[KernelBootstrap] PerformanceMonitor 已启动", source: nameof(InitializeAsync));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[KernelBootstrap] PerformanceMonitor 启动失败（非阻断）: {ex.Message}",
                               source: nameof(InitializeAsync));
            }
        }

        // ── 自动教程 + 聊天辅助 + Web 辅助 ──────
        // Web Companion 初始化（条件执行）
        if (cfg.Agent?.EnableWebCompanion ?? false)
        {
            // InitWebCompanionServicesAsync sets IsWebCompanionMounted only when it completes. If
            // it throws here, the flag stays false, and a later EnsureWebCompanionAsync performs
            // the full mount instead of the resume path.
            try { await InitWebCompanionServicesAsync(cfg, ct); }
            catch (Exception ex) { Logger.Warning($"[KernelBootstrap] Web Companion 初始化失败（非阻断）: {ex.Message}"); }
        }

        // 注册 Orchestrators（Tutorial/OmniAi/GroupManager/Workflow）
        await RegisterOrchestratorsAsync(cfg, ct);

        // 根据开关恢复 Cron 与各类跟踪器
        if ((cfg.Agent?.EnableWebCompanion ?? false))
        {
            // This block runs under the same EnableWebCompanion flag even when the web
            // initialisation above failed and was only logged. The FormMate learning switch below
            // is applied whenever the flag is on, defaulting to enabled with a minimum count of 3.
            if (cfg.Agent?.CronRecoverOnRestart ?? false)
            {
                try
                {
                    // The scheduler receives the recovery and missed-run compensation flags just
                    // before RecoverTasksAsync, so the recovery pass runs with them. Recovery
                    // happens only when CronRecoverOnRestart is true.
                    WebCronScheduler.Instance.Configure(
                        cfg.Agent?.CronRecoverOnRestart        ?? true,
                        cfg.Agent?.CronCompensateMissedRuns     ?? false);
                    await WebCronScheduler.Instance.RecoverTasksAsync(ct);
                }
                catch (Exception ex) { Logger.Warning($"[KernelBootstrap] Cron 任务恢复失败（非阻断）: {ex.Message}"); }
            }

            // 回写 FormMate 表单学习开关（初始化默认已注册，这里只是切换状态）
            FormMateService.Instance.ConfigureLearning(
                cfg.Agent?.FormFieldLearningEnabled ?? true,
                cfg.Agent?.FormFieldLearningMinCount ?? 3);
        }

        // 注册聊天伴侣插件（微信/QQ读取 + 回复辅助）
        await RegisterChatMateAsync(cfg, ct);

        // 初始化 CDP 连接池（L2 RPA）
        await RegisterCdpConnectionPoolAsync(cfg, ct);

        // 注入 L3 视觉层
        await RegisterL3VisionAsync(cfg, ct);

        // 注册动态 RPA 编排器
        await RegisterDynamicRpaAsync(cfg, ct);

        // 注册 OfficePlugin（Office 辅助操作）
        await RegisterOfficePluginAsync(cfg, ct);

        // ── McpFOX ↔ TrayTool 深度整合 ─────────
        await RegisterMcpFoxIntegrationAsync(cfg, ct);

        // ── RpaStateSync — RPA 状态统一通知/感知层 ──
        await RegisterRpaStateSyncAsync(cfg, ct);

        IsInitialized = true;
        Logger.Info("[KernelBootstrap] 全量初始化完成（Web + Chat + CDP + L3Vision + DynamicRPA + Office + McpFOX + RpaStateSync）",
                    source: nameof(InitializeAsync));
    }

    // ── 聊天伴侣插件注册 ─────────────────

    private async Task RegisterChatMateAsync(TrayConfig cfg, CancellationToken ct)
    {
        // The guard passes only when cfg.Agent is non-null and EnableChatAssist is true. That is
        // what lets the body read cfg.Agent members without further null checks.
        if (!(cfg.Agent?.EnableChatAssist == true)) return;
        try
        {
            var platforms  = SupportedPlatformsHelper.FromConfig(cfg.Agent.ChatAssistPlatforms);
            var maxMessages = cfg.Agent.ChatContextMessages;

            // 构建检测器列表
            var detectors = new List<IChatPlatformDetector>
            {
                new WeChatDesktopDetector(),
                new QQDesktopDetector(),
                new OfficeDocDetector()
            };

            // All three detectors are created whichever platforms are enabled; the platform
            // selection is passed through Configure. The message limit goes to both the
            // constructor and Configure.
            var chatDetector = new ChatWindowDetector(detectors, maxMessages: maxMessages);
            chatDetector.Configure(platforms, maxMessages);

            // 回复辅助服务
            var replyService = new BRINOTRO.TrayTool.Bridge.Chat.ReplyAssistService(Pipeline!.ChatClient!, chatDetector);
            replyService.Configure(cfg.Agent.ChatAssistCharDelayMs);

            // 注册插件
            var chatPlugin = new BRINOTRO.TrayTool.Bridge.Chat.ChatSkillPlugin(replyService, chatDetector);
            // The plugin is registered before the detector starts, and _chatDetector is assigned
            // only after StartAsync returns. If StartAsync throws, the plugin stays registered but
            // no detector is kept, so DisposeAsync has nothing to stop.
            RegisteredPluginCount += Pipeline.RegisterPlugin("ChatCompanion", chatPlugin);

            // 启动检测器
            await chatDetector.StartAsync(ct);
            _chatDetector = chatDetector;

            Logger.Info(
                $"[KernelBootstrap] Step37 ChatMate 初始化完成 " +
                $"platforms={platforms} maxMsg={maxMessages}",
                source: nameof(RegisterChatMateAsync));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] Step37 ChatMate 初始化失败（非阻断）: {ex.Message}",
                           source: nameof(RegisterChatMateAsync));
        }
    }

    // ── L2 CDP 连接池注册 ─────────────────

    private Task RegisterCdpConnectionPoolAsync(TrayConfig cfg, CancellationToken ct)
    {
        // This step works synchronously and returns a completed task, so the await in
        // InitializeAsync does not yield, and the token is not consulted. Missing values fall back
        // to CDP port 9222, Firefox debug port 6000, host "localhost" and a pool size of 2.
        if (cfg.Rpa?.EnableL2Cdp != true) return Task.CompletedTask;

        try
        {
            var detector = new BrowserDetector(
                cdpPort:        cfg.Rpa?.CdpPort         ?? 9222,
                firefoxPort:    cfg.Rpa?.FirefoxDebugPort ?? 6000,
                host:           cfg.Rpa?.CdpHost         ?? "localhost");

            CdpConnectionPool.Instance.Initialize(detector, maxPoolSize: cfg.Rpa?.CdpConnectionPoolSize ?? 2);
            Logger.Info("[KernelBootstrap] Step38 CdpConnectionPool 初始化完成",
                        source: nameof(RegisterCdpConnectionPoolAsync));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] Step38 CdpConnectionPool 初始化失败（非阻断）: {ex.Message}",
                           source: nameof(RegisterCdpConnectionPoolAsync));
        }
        return Task.CompletedTask;
    }

    // ── L3 Vision 注入 ────────────────────

    private Task RegisterL3VisionAsync(TrayConfig cfg, CancellationToken ct)
    {
        if (cfg.Rpa?.EnableVisionLayer != true) return Task.CompletedTask;

        try
        {
            // The template match threshold falls back to 0.8. The layer is handed to
            // CompositeRpaExecutor.Instance, the same accessor passed to
            // SkillExecutor.SetRpaExecutor earlier in InitializeAsync.
            var l3 = new RpaExecutorL3Vision(
                templateMatchThreshold: cfg.Rpa?.TemplateMatchThreshold ?? 0.8);

            CompositeRpaExecutor.Instance.ConfigureL3(l3);
            Logger.Info("[KernelBootstrap] Step39 L3 视觉识别层已注入",
                        source: nameof(RegisterL3VisionAsync));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] Step39 L3 Vision 注入失败（非阻断）: {ex.Message}",
                           source: nameof(RegisterL3VisionAsync));
        }
        return Task.CompletedTask;
    }

    // ── DynamicRPA 编排器注册 ────────────

    private Task RegisterDynamicRpaAsync(TrayConfig cfg, CancellationToken ct)
    {
        if (cfg.Rpa?.EnableDynamicRpa != true) return Task.CompletedTask;

        try
        {
            // The McpFOX client goes to both the observer and the orchestrator only when
            // EnableMcpFoxIntegration is true; otherwise both get null.
            // RegisterMcpFoxIntegrationAsync, which calls Configure on that client, runs later in
            // InitializeAsync. The observe interval defaults to 2000 and is used as cacheMs.
            var observer = new ScreenStateObserver(
                cacheMs: cfg.Rpa?.ScreenObserveIntervalMs ?? 2000,
                foxClient: (cfg.Rpa?.EnableMcpFoxIntegration ?? false)
                            ? BRINOTRO.TrayTool.Bridge.Rpa.McpFox.McpFoxBridgeClient.Instance
                            : null);

            // Kept on DynamicRpa so the orchestrator outlives this registration step.
            DynamicRpa = new BRINOTRO.TrayTool.Bridge.Orchestration.DynamicRpaOrchestrator(
                    chatClient:      Pipeline!.ChatClient,
                    rpa:             CompositeRpaExecutor.Instance,
                    screenObs:       observer,
                    mcpFox:          (cfg.Rpa?.EnableMcpFoxIntegration ?? false)
                                     ? BRINOTRO.TrayTool.Bridge.Rpa.McpFox.McpFoxBridgeClient.Instance
                                     : null,
                    riskPreference:  cfg.Rpa?.DynamicRpaRiskPreference ?? "standard");

            // DynamicRpa stays null when the flag is off or when construction throws, so callers
            // of the property must handle null.
            Logger.Info("[KernelBootstrap] Step40 DynamicRPA 编排器已注册",
                        source: nameof(RegisterDynamicRpaAsync));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] Step40 DynamicRPA 注册失败（非阻断）: {ex.Message}",
                           source: nameof(RegisterDynamicRpaAsync));
        }
        return Task.CompletedTask;
    }

    // ── Office 插件注册 ──────────────────

    private Task RegisterOfficePluginAsync(TrayConfig cfg, CancellationToken ct)
    {
        if (cfg.Rpa?.EnableOfficeAssist != true) return Task.CompletedTask;

        try
        {
            // The interop mode falls back to "openxml_only". The functions register under
            // "OfficeAssistant", and their count is added only if RegisterPlugin returns without
            // throwing.
            var plugin = new BRINOTRO.TrayTool.Bridge.Plugins.OfficePlugin(
                interopMode: cfg.Rpa?.OfficeInteropMode ?? "openxml_only");

            RegisteredPluginCount += Pipeline!.RegisterPlugin("OfficeAssistant", plugin);
            Logger.Info("[KernelBootstrap] Step41 OfficePlugin 已注册",
                        source: nameof(RegisterOfficePluginAsync));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] Step41 OfficePlugin 注册失败（非阻断）: {ex.Message}",
                           source: nameof(RegisterOfficePluginAsync));
        }
        return Task.CompletedTask;
    }

    // ── McpFOX ↔ TrayTool 深度整合 ─────────────────────

    /// <summary>
    /// 初始化 McpFOX 整合：启动健康检查 + 注册降级包装。
    /// 开关默认 false，不影响现有流程。
    /// </summary>
    private async Task RegisterMcpFoxIntegrationAsync(TrayConfig cfg, CancellationToken ct)
    {
        // Everything is skipped unless cfg.Rpa exists with EnableMcpFoxIntegration true. In that
        // case no health loop starts and _mcpFoxHealthTimer stays null.
        if (cfg.Rpa?.EnableMcpFoxIntegration != true)
        {
            return;
        }

        try
        {
            // Configure runs before the first health check and before the plugin is built, so both
            // use the configured base URL and token. An unset base URL falls back to a built-in
            // default.
            var foxClient = BRINOTRO.TrayTool.Bridge.Rpa.McpFox.McpFoxBridgeClient.Instance;

            // 配置
            foxClient.Configure(
                baseUrl:        cfg.Rpa?.McpFoxBaseUrl      ?? "http://localhost:7431",
                bearerToken:    cfg.Rpa?.McpFoxBearerToken  ?? string.Empty);

            // 首次健康检查（非阻塞，失败不影响正常流程）
            _ = foxClient.CheckHealthAsync(ct).ContinueWith(t =>
            {
                // The continuation runs however the first check ends, whether by success, fault or
                // cancellation. It reports from foxClient.IsAvailable rather than from the task,
                // and InitializeAsync does not wait for this probe.
                if (foxClient.IsAvailable)
                    Logger.Info("[KernelBootstrap] McpFOX 已就绪: v" + foxClient.FoxVersion,
                                source: nameof(RegisterMcpFoxIntegrationAsync));
                else
                    Logger.Warning("[KernelBootstrap] McpFOX 不可用，WebRPA 降级至原有路径",
                                   source: nameof(RegisterMcpFoxIntegrationAsync));
            }, TaskContinuationOptions.None);

            // 注册 McpFoxPlugin（运行时是否可用以 foxClient.IsAvailable 为准）
            if (cfg.Rpa?.EnableMcpFoxPlugin ?? false)
            {
                // The plugin is registered as soon as EnableMcpFoxPlugin is on, even before the
                // first health check finishes. The quality threshold is 30 when unset.
                var plugin = new BRINOTRO.TrayTool.Bridge.Plugins.McpFoxPlugin(
                    fox:              foxClient,
                    qualityThreshold: cfg.Rpa?.McpFoxQualityScoreThreshold ?? 30);

                RegisteredPluginCount += Pipeline!.RegisterPlugin("McpFOX", plugin);
                Logger.Info("[KernelBootstrap] Step42-C McpFoxPlugin 注册完成 (\"McpFOX\")",
                            source: nameof(RegisterMcpFoxIntegrationAsync));
            }

            // 替换 WebRPA 采集后端（配置驱动）
            if (cfg.Rpa?.McpFoxAsWebBackend ?? false)
            {
                // 此处仅记录一条日志
                Logger.Info("[KernelBootstrap] Step42-D McpFOX 已设置为 WebRPA 主采集后端",
                            source: nameof(RegisterMcpFoxIntegrationAsync));
            }

            // 启动健康轮询（每 30 秒探测一次）
            _mcpFoxHealthCts  = new CancellationTokenSource();
            // A PeriodicTimer first ticks 30 seconds after creation, so the loop's first probe
            // comes about that long after the one-off check above. Each tick runs a health check
            // and then pushes the result through RpaStateSync.RefreshMcpFoxStatus.
            _mcpFoxHealthTimer = new System.Threading.PeriodicTimer(TimeSpan.FromSeconds(30));
            _ = Task.Run(async () =>
            {
                var fox = BRINOTRO.TrayTool.Bridge.Rpa.McpFox.McpFoxBridgeClient.Instance;
                // The loop ends in one of two ways. If DisposeAsync cancels the token, the pending
                // wait throws OperationCanceledException. If the timer is disposed,
                // WaitForNextTickAsync returns false. The task is discarded, so neither ending is
                // observed here.
                while (await _mcpFoxHealthTimer.WaitForNextTickAsync(_mcpFoxHealthCts.Token))
                {
                    await fox.CheckHealthAsync(_mcpFoxHealthCts.Token);
                    BRINOTRO.TrayTool.Bridge.Rpa.RpaStateSync.RefreshMcpFoxStatus();
                }
            }, _mcpFoxHealthCts.Token);

            Logger.Info("[KernelBootstrap] Step42 McpFOX 整合初始化完成",
                        source: nameof(RegisterMcpFoxIntegrationAsync));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] Step42 McpFOX 整合失败（非阻断）: {ex.Message}",
                           source: nameof(RegisterMcpFoxIntegrationAsync));
        }
    }

    // ── RpaStateSync 注册 ──────────────────────────────────────

    /// <summary>
    /// 初始化 RpaStateSync：在 Cron 就绪后启动摘要/告警刷新循环，
    /// 并同步 McpFOX 初始可用状态。
    /// 放在 RegisterMcpFoxIntegrationAsync 之后调用，确保 Cron 已可用。
    /// </summary>
    private async Task RegisterRpaStateSyncAsync(TrayConfig cfg, CancellationToken ct)
    {
        try
        {
            // This step runs after RegisterMcpFoxIntegrationAsync, so RefreshMcpFoxStatus sees a
            // client that has already been configured. It runs after
            // InitWebCompanionServicesAsync, so the scheduler is initialised before the refresh
            // loop starts.
            var sync = BRINOTRO.TrayTool.Bridge.Rpa.RpaStateSync.Instance;

            // Web Companion 启动后立即拉取一次 Cron 状态并启动刷新循环
            if (cfg.Agent?.EnableWebCompanion ?? false)
            {
                // StartAsync runs before MarkWebCompanionEnabled. Both sit in one try with the
                // McpFOX sync, so if StartAsync throws, the mark and the sync are both skipped.
                await sync.StartAsync(ct);
                BRINOTRO.TrayTool.Bridge.Rpa.RpaStateSync.MarkWebCompanionEnabled();
                Logger.Info("[KernelBootstrap] Step43-A RpaStateSync 已启动（Cron 摘要刷新）",
                            source: nameof(RegisterRpaStateSyncAsync));
            }

            // McpFOX 可用时立即同步一次状态
            if (cfg.Rpa?.EnableMcpFoxIntegration ?? false)
            {
                BRINOTRO.TrayTool.Bridge.Rpa.RpaStateSync.RefreshMcpFoxStatus();
                Logger.Info("[KernelBootstrap] Step43-B McpFOX 状态已同步到 AppState",
                            source: nameof(RegisterRpaStateSyncAsync));
            }

            Logger.Info("[KernelBootstrap] Step43 RpaStateSync 注册完成",
                        source: nameof(RegisterRpaStateSyncAsync));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] Step43 RpaStateSync 注册失败（非阻断）: {ex.Message}",
                           source: nameof(RegisterRpaStateSyncAsync));
        }
    }

    /// <summary>初始化 Web Companion 所有服务。</summary>
    private async Task InitWebCompanionServicesAsync(TrayConfig cfg, CancellationToken ct)
    {
        // Members of cfg.Agent are read directly, so cfg.Agent must be non-null; the
        // InitializeAsync call site ensures this through its EnableWebCompanion check. The
        // database path is WebCompanionDbPath when non-empty, otherwise VectorMemoryDbPath.
        var webDbPath    = string.IsNullOrEmpty(cfg.Agent.WebCompanionDbPath)
            ? (cfg.Agent.VectorMemoryDbPath ?? string.Empty)
            : cfg.Agent.WebCompanionDbPath;
        // A positive CronHeartbeatSec is used as is, and zero or a negative value falls back to
        // 30. For example, 0 → 30, -5 → 30, 15 → 15.
        var heartbeatSec = cfg.Agent.CronHeartbeatSec > 0 ? cfg.Agent.CronHeartbeatSec : 30;

        // The services start in sequence: scheduler, archiver, profile cards, FormMate. A throw
        // stops the remaining starts and leaves IsWebCompanionMounted false, so the next attempt
        // repeats the whole sequence.
        await WebCronScheduler.Instance.InitializeAsync(webDbPath, heartbeatSec, ct);
        ContentArchiver.Instance.Initialize();
        await ProfileCardStore.Instance.InitializeAsync(ct);
        await FormMateService.Instance.InitializeAsync(webDbPath, ct);

        // WebPageCapture CDP 参数 + 截图缓存
        var cdpPort   = cfg.Rpa?.CdpPort         > 0 ? cfg.Rpa.CdpPort         : 9222;
        var cdpHost   = !string.IsNullOrEmpty(cfg.Rpa?.CdpHost)
                        ? cfg.Rpa.CdpHost                                    : "127.0.0.1";
        // Zero is accepted here, unlike for the heartbeat. For example, 0 → 0 and -1 → 2, and a
        // null Agent also gives 2 because null >= 0 is false.
        var cacheSec  = cfg.Agent?.ScreenshotCacheSec  >= 0 ? cfg.Agent.ScreenshotCacheSec : 2;
        WebPageCapture.Instance.Configure(cdpPort, cdpHost, cacheSec);

        // S-解锁：FormMateExecutor 填写回滚开关
        var enableFill = cfg.Agent?.EnableFillRollback ?? true;
        // Fill rollback is enabled unless the setting is explicitly false.
        FormMateExecutor.Instance.Configure(enableFill);

        // The mounted flag is set only after every service above has started.
        // EnsureWebCompanionAsync relies on it to choose between resuming and mounting.
        IsWebCompanionMounted = true;
        Logger.Info($"[KernelBootstrap] Web Companion 模块初始化完成（S01–S04 heartbeat={heartbeatSec}s db={webDbPath} cdp={cdpHost}:{cdpPort} rollback={cfg.Agent?.EnableFillRollback} screenshotCache={cfg.Agent?.ScreenshotCacheSec}s)",
                    source: nameof(InitWebCompanionServicesAsync));
    }

    /// <summary>热挂载 Web Companion：管线已运行时动态启用 Web 功能，无需重启。</summary>
    public async Task<bool> EnsureWebCompanionAsync(CancellationToken ct = default)
    {
        // A hot mount needs InitializeAsync to have finished. Before that, or after DisposeAsync
        // has cleared IsInitialized and Pipeline, this returns false without taking the lock.
        if (!IsInitialized || Pipeline == null)
        {
            Logger.Warning("[KernelBootstrap] EnsureWebCompanion：管线未初始化，无法热挂载（请先确保 EnableAgentRuntime=true 且 Bridge 已启动）",
                           source: nameof(EnsureWebCompanionAsync));
            return false;
        }
        // The lock is taken outside the try. If cancellation fires during WaitAsync, the exception
        // leaves the method without reaching finally, so a semaphore that was never acquired is
        // not released.
        await _webMountLock.WaitAsync(ct);
        try
        {
            // Config is read fresh here, so web settings changed after startup apply to this
            // mount.
            var cfg = ConfigurationManager.Instance.Current;
            // The already-mounted path restarts state sync and resumes the Cron scheduler paused
            // by SuspendWebCompanionAsync, without rerunning service initialisation. Repeated
            // calls only repeat these resume steps.
            if (IsWebCompanionMounted)
            {
                // 已挂载但 Cron 可能被 Suspend 过，需要 Resume
                RpaStateSync.MarkWebCompanionEnabled();
                await RpaStateSync.Instance.StartAsync(ct);
                WebCronScheduler.Instance.Resume();
                Logger.Info("[KernelBootstrap] EnsureWebCompanion：已挂载，恢复运行（Resume + StateSync）",
                            source: nameof(EnsureWebCompanionAsync));
                return true;
            }

            Logger.Info("[KernelBootstrap] EnsureWebCompanion：开始热挂载 Web Companion…",
                        source: nameof(EnsureWebCompanionAsync));

            // ① 注册 WebSkillPlugin（如尚未注册）
            var pipeline = Pipeline;
            // This check prevents a second registration in one case: startup had
            // EnableWebCompanion on and RegisterBuiltinPlugins added the plugin, but
            // InitWebCompanionServicesAsync then failed. IsWebCompanionMounted is still false, so
            // this path runs with the plugin already present.
            if (!pipeline.HasPlugin("WebCompanion"))
            {
                // The plugin is built from the singletons before InitWebCompanionServicesAsync
                // initialises them below.
                var webPlugin = new BRINOTRO.TrayTool.Bridge.Web.WebSkillPlugin(
                    WebCronScheduler.Instance,
                    FormMateService.Instance,
                    ProfileCardStore.Instance,
                    ContentArchiver.Instance);
                RegisteredPluginCount += pipeline.RegisterPlugin("WebCompanion", webPlugin);
                Logger.Info("[KernelBootstrap] EnsureWebCompanion：WebSkillPlugin 已热注册到管线",
                            source: nameof(EnsureWebCompanionAsync));
            }

            // ② 初始化三层存储（CronScheduler / ProfileCardStore / FormMate）
            await InitWebCompanionServicesAsync(cfg, ct);

            // ③ 恢复 Cron 持久化任务
            if (cfg.Agent?.CronRecoverOnRestart ?? false)
            {
                // This follows the same recovery rule as startup: tasks are recovered only when
                // CronRecoverOnRestart is true, after the scheduler is configured with both flags.
                WebCronScheduler.Instance.Configure(
                    cfg.Agent?.CronRecoverOnRestart    ?? true,
                    cfg.Agent?.CronCompensateMissedRuns ?? false);
                await WebCronScheduler.Instance.RecoverTasksAsync(ct);
            }

            // ④ 应用表单学习开关
            FormMateService.Instance.ConfigureLearning(
                cfg.Agent?.FormFieldLearningEnabled ?? true,
                cfg.Agent?.FormFieldLearningMinCount ?? 3);

            // ⑤ 标记已挂载并启动状态同步
            await RpaStateSync.Instance.StartAsync(ct);
            // IsWebCompanionMounted was already set inside InitWebCompanionServicesAsync. If a
            // later step throws, this call returns false while the flag stays true, and the next
            // call takes the resume path.
            RpaStateSync.MarkWebCompanionEnabled();
            Logger.Info("[KernelBootstrap] EnsureWebCompanion：热挂载完成 ✅", source: nameof(EnsureWebCompanionAsync));
            return true;
        }
        catch (Exception ex)
        {
            // Any exception after the lock is taken, cancellation included, is logged and turned
            // into false. The finally block then releases the lock.
            Logger.Warning($"[KernelBootstrap] EnsureWebCompanion 热挂载失败: {ex.Message}",
                           source: nameof(EnsureWebCompanionAsync));
            return false;
        }
        finally
        {
            _webMountLock.Release();
        }
    }

    /// <summary>软停用 Web Companion：暂停 Cron 心跳并停止状态同步，但不释放资源。</summary>
    public async Task SuspendWebCompanionAsync()
    {
        // The wait takes no token, so a suspend queued behind a hot mount waits for that mount to
        // finish. Suspending leaves IsWebCompanionMounted true, so a later EnsureWebCompanionAsync
        // resumes instead of remounting.
        await _webMountLock.WaitAsync();
        try
        {
            // The steps run in order: Cron is paused, then state sync stops, then Web Companion is
            // marked disabled. If StopAsync throws, the disabled mark is not set and the failure
            // is only logged.
            WebCronScheduler.Instance.Suspend();
            await RpaStateSync.Instance.StopAsync();
            RpaStateSync.MarkWebCompanionDisabled();
            Logger.Info("[KernelBootstrap] Web Companion 已软停用（心跳暂停 + StateSync 停止）",
                        source: nameof(SuspendWebCompanionAsync));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] SuspendWebCompanion 失败: {ex.Message}",
                           source: nameof(SuspendWebCompanionAsync));
        }
        finally
        {
            _webMountLock.Release();
        }
    }

    // ── 私有方法 ─────────────────────────────────────

    private int RegisterBuiltinPlugins(TrayConfig cfg)
    {
        // Without a pipeline nothing can be registered, so the method returns 0 and
        // RegisteredPluginCount starts at zero.
        var pipeline = Pipeline;
        if (pipeline is null) return 0;

        var count = 0;

        // Each registration has its own try, so one failing plugin adds nothing to count and does
        // not block the rest. For example, if System throws, count holds only the File, Character
        // and later totals.
        try
        {
            count += pipeline.RegisterPlugin("File", new FilePlugin());
            Logger.Info("[KernelBootstrap] FilePlugin 注册成功", source: nameof(RegisterBuiltinPlugins));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] FilePlugin 注册失败: {ex.Message}", source: nameof(RegisterBuiltinPlugins));
        }

        try
        {
            count += pipeline.RegisterPlugin("System", new SystemPlugin());
            Logger.Info("[KernelBootstrap] SystemPlugin 注册成功", source: nameof(RegisterBuiltinPlugins));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] SystemPlugin 注册失败: {ex.Message}", source: nameof(RegisterBuiltinPlugins));
        }

        try
        {
            count += pipeline.RegisterPlugin("Character", new CharacterPlugin());
            Logger.Info("[KernelBootstrap] CharacterPlugin 注册成功", source: nameof(RegisterBuiltinPlugins));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] CharacterPlugin 注册失败: {ex.Message}", source: nameof(RegisterBuiltinPlugins));
        }

        // These gates match InitializeAsync. Skills and Memory default to on when Agent or the
        // flag is missing, while WebCompanion and SpryClawX default to off.
        if (cfg.Agent?.EnableSkillStore ?? true)
        {
            try
            {
                count += pipeline.RegisterPlugin("Skills", new SkillsPlugin());
                Logger.Info("[KernelBootstrap] SkillsPlugin 注册成功", source: nameof(RegisterBuiltinPlugins));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[KernelBootstrap] SkillsPlugin 注册失败: {ex.Message}", source: nameof(RegisterBuiltinPlugins));
            }
        }

        if (cfg.Agent?.EnableVectorSearch ?? true)
        {
            try
            {
                count += pipeline.RegisterPlugin("Memory", new MemoryPlugin());
                Logger.Info("[KernelBootstrap] MemoryPlugin 注册成功", source: nameof(RegisterBuiltinPlugins));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[KernelBootstrap] MemoryPlugin 注册失败: {ex.Message}", source: nameof(RegisterBuiltinPlugins));
            }
        }

        // WebCompanion WebSkillPlugin
        if (cfg.Agent?.EnableWebCompanion ?? false)
        {
            try
            {
                var webPlugin = new BRINOTRO.TrayTool.Bridge.Web.WebSkillPlugin(
                    BRINOTRO.TrayTool.Bridge.Web.WebCronScheduler.Instance,
                    BRINOTRO.TrayTool.Bridge.Web.FormMateService.Instance,
                    BRINOTRO.TrayTool.Bridge.Web.ProfileCardStore.Instance,
                    BRINOTRO.TrayTool.Bridge.Web.ContentArchiver.Instance);
                count += pipeline.RegisterPlugin("WebCompanion", webPlugin);
                Logger.Info("[KernelBootstrap] WebSkillPlugin 注册成功（WebCompanion）",
                            source: nameof(RegisterBuiltinPlugins));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[KernelBootstrap] WebSkillPlugin 注册失败: {ex.Message}",
                               source: nameof(RegisterBuiltinPlugins));
            }
        }

        // SpryClawX 插件：默认关闭，需手动启用
        if (cfg.SpryClawX?.Enabled ?? false)
        {
            try
            {
                count += pipeline.RegisterPlugin("SpryClawX", new SpryClawXPlugin());
                Logger.Info("[KernelBootstrap] SpryClawXPlugin 注册成功", source: nameof(RegisterBuiltinPlugins));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[KernelBootstrap] SpryClawXPlugin 注册失败: {ex.Message}", source: nameof(RegisterBuiltinPlugins));
            }
        }

        // The returned count covers only this method; later steps add to RegisteredPluginCount
        // themselves.
        return count;
    }

    // ── Orchestrator 注册 ───────────────

    private async Task RegisterOrchestratorsAsync(TrayConfig cfg, CancellationToken ct)
    {
        // A null pipeline returns before any orchestrator is created, including the unconditional
        // WorkflowOrchestrator.
        var pipeline = Pipeline;
        if (pipeline is null) return;

        // AutoTutorialOrchestrator
        if (cfg.Agent?.EnableTutorial ?? false)
        {
            try
            {
                // Each orchestrator is initialised before it is registered, so one whose
                // InitializeAsync throws is never handed to BRINOTROBridge.
                var tutorialOrch = new AutoTutorialOrchestrator();
                await tutorialOrch.InitializeAsync(ct);
                BRINOTROBridge.Instance.RegisterOrchestrator(tutorialOrch);
                Logger.Info("[KernelBootstrap] AutoTutorialOrchestrator 注册完成",
                            source: nameof(RegisterOrchestratorsAsync));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[KernelBootstrap] AutoTutorialOrchestrator 注册失败: {ex.Message}",
                               source: nameof(RegisterOrchestratorsAsync));
            }
        }

        // OmniAssistantOrchestrator
        if (cfg.Agent?.EnableOmniAssistant ?? false)
        {
            try
            {
                // The Omni and group manager orchestrators both receive pipeline.ChatClient as it
                // stands after filter and plugin registration.
                var omniOrch = new OmniAssistantOrchestrator(pipeline.ChatClient);
                await omniOrch.InitializeAsync(ct);
                BRINOTROBridge.Instance.RegisterOrchestrator(omniOrch);
                Logger.Info("[KernelBootstrap] OmniAssistantOrchestrator 注册完成",
                            source: nameof(RegisterOrchestratorsAsync));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[KernelBootstrap] OmniAssistantOrchestrator 注册失败: {ex.Message}",
                               source: nameof(RegisterOrchestratorsAsync));
            }
        }

        // OCGroupManagerOrchestrator
        if (cfg.Agent?.EnableGroupManager ?? false)
        {
            try
            {
                var groupOrch = new OCGroupManagerOrchestrator(pipeline.ChatClient);
                await groupOrch.InitializeAsync(ct);
                BRINOTROBridge.Instance.RegisterOrchestrator(groupOrch);
                Logger.Info("[KernelBootstrap] OCGroupManagerOrchestrator 注册完成",
                            source: nameof(RegisterOrchestratorsAsync));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[KernelBootstrap] OCGroupManagerOrchestrator 注册失败: {ex.Message}",
                               source: nameof(RegisterOrchestratorsAsync));
            }
        }

        // WorkflowOrchestrator（默认注册，无额外开关）
        try
        {
            // WorkflowOrchestrator needs no flag and no initialisation call; it is registered
            // whenever a pipeline exists.
            BRINOTROBridge.Instance.RegisterOrchestrator(new BRINOTRO.TrayTool.Bridge.Workflow.WorkflowOrchestrator());
            Logger.Info("[KernelBootstrap] WorkflowOrchestrator 注册完成",
                        source: nameof(RegisterOrchestratorsAsync));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[KernelBootstrap] WorkflowOrchestrator 注册失败: {ex.Message}",
                           source: nameof(RegisterOrchestratorsAsync));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The guard is set first, so a second call returns at once. Clearing IsInitialized makes
        // EnsureWebCompanionAsync refuse hot mounts from now on.
        if (_disposed) return;
        _disposed = true;
        IsInitialized = false;
        Logger.Info("[KernelBootstrap] 开始释放...", source: nameof(DisposeAsync));

        // 释放 UnifiedAiRouter 持有的 Ollama HttpClient
        try { await UnifiedAiRouter.Instance.DisposeAsync(); }
        catch (Exception ex) { Logger.Warning($"[KernelBootstrap] UnifiedAiRouter.DisposeAsync: {ex.Message}", source: nameof(DisposeAsync)); }

        // 停止聊天检测（优雅关闭，非 Abort）
        if (_chatDetector != null)
        {
            // The detector is stopped only when ChatMate started one. A failure is logged so the
            // remaining releases still run.
            try { await _chatDetector.StopAsync(); }
            catch (Exception ex) { Logger.Warning($"[KernelBootstrap] ChatDetector.StopAsync: {ex.Message}", source: nameof(DisposeAsync)); }
        }

        // 释放 McpFOX 资源
        _mcpFoxHealthCts.Cancel();
        // Cancel runs first so a pending tick wait throws, and disposing the timer makes later
        // waits return false. The token source is disposed only after both.
        _mcpFoxHealthTimer?.Dispose();
        _mcpFoxHealthCts.Dispose();

        // 释放 CDP 连接池
        try { await BRINOTRO.TrayTool.Bridge.Rpa.CdpConnectionPool.Instance.DisposeAsync(); }
        catch (Exception ex) { Logger.Warning($"[KernelBootstrap] CdpConnectionPool.DisposeAsync: {ex.Message}", source: nameof(DisposeAsync)); }

        // McpFOX 客户端释放
        try { await BRINOTRO.TrayTool.Bridge.Rpa.McpFox.McpFoxBridgeClient.Instance.DisposeAsync(); }
        catch (Exception ex) { Logger.Warning($"[KernelBootstrap] McpFoxBridgeClient.DisposeAsync: {ex.Message}", source: nameof(DisposeAsync)); }

        // RpaStateSync 释放
        try { await BRINOTRO.TrayTool.Bridge.Rpa.RpaStateSync.Instance.DisposeAsync(); }
        catch (Exception ex) { Logger.Warning($"[KernelBootstrap] RpaStateSync.DisposeAsync: {ex.Message}", source: nameof(DisposeAsync)); }

        Pipeline = null;   // 释放对管线的引用（不调用 Pipeline.Dispose，避免双重释放）
        Logger.Info("[KernelBootstrap] 释放完成（含 ChatMate + McpFOX + CdpPool + RpaStateSync）", source: nameof(DisposeAsync));
    }
}
