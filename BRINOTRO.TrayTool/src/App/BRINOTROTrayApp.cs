/*
 * Hosts a WPF tray application. OnStartup runs a single-instance check, loads configuration,
 * applies the log level, UI mode and language, builds the tray icon and hotkeys, and then starts
 * many background services as fire-and-forget tasks whose failures are only logged. Tray menu
 * callbacks reach the Open* methods, which queue window creation onto the dispatcher at Loaded
 * priority. RequestShutdown unregisters hotkeys on the calling thread, then releases services one
 * at a time on a background task before calling Shutdown through the dispatcher, unless CubitBar
 * reports solo mode. Shared state sits in AppState and in the singletons, plus nullable fields
 * that startup tasks fill and the shutdown task reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Bridge.ClawX;
using BRINOTRO.TrayTool.CLI;
using BRINOTRO.TrayTool.Connectors;
using BRINOTRO.TrayTool.Connectors.Airi;
using BRINOTRO.TrayTool.Connectors.Sap;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Diagnostics;
using BRINOTRO.TrayTool.Guardian;
using BRINOTRO.TrayTool.Hotkey;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Tray;
using BRINOTRO.TrayTool.SpryClaw.Auth;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.Auth;
using BRINOTRO.TrayTool.Interop;
using BRINOTRO.TrayTool.Voice.Tts;
using BRINOTRO.TrayTool.UI;
using BRINOTRO.TrayTool.UI.Library;
using BRINOTRO.TrayTool.UI.PluginCenter;
using BRINOTRO.TrayTool.UI.WorkflowCenter;
using BRINOTRO.TrayTool.Gateway;
using BRINOTRO.TrayTool.Bridge.Mcp;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.FoxBridge;
using BRINOTRO.TrayTool.Integrations;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.Plugins;
using BRINOTRO.TrayTool.Plugins.FoxBridge;
using BRINOTRO.TrayTool.Plugins.LocMind;
using BRINOTRO.TrayTool.Plugins.WebCompanion;
using BRINOTRO.TrayTool.Plugins.CubitBar;
using BRINOTRO.TrayTool.Plugins.WtModule;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm;
using BRINOTRO.TrayTool.Plugins.OcLink;
using BRINOTRO.TrayTool.Plugins.Yunjie;
using BRINOTRO.TrayTool.Plugins.Zallador;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.Voice;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.UI.Sprite;

namespace BRINOTRO.TrayTool.App;

/// <summary>
/// BRINOTRO.TrayTool 托盘宿主应用程序。
///
/// - 启动序列：单实例保护、配置、国际化、托盘图标、热键、后台服务、内置插件
/// - 托盘菜单入口：各类窗口的打开方法
/// - 优雅退出：按顺序释放所有后台服务
/// - 支持参数：--silent / --lang &lt;code&gt; / --skin &lt;path&gt; / --template &lt;name&gt;
/// </summary>
public sealed partial class BRINOTROTrayApp : Application
{
    // ==================================================================
    // 字段
    // ==================================================================

    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// Created in step 7 of StartBackgroundServicesAsync. It stays null if construction fails, and
    /// it is left created but possibly not started if Start throws. Shutdown therefore disposes it
    /// through a null-conditional call.
    /// </summary>
    private CtlServer? _ctlServer;

    /// <summary>退出标志，防止重入 RequestShutdown。</summary>
    private bool _isShuttingDown;

    /// <summary>
    /// 语音输入服务。
    /// 启动阶段（<see cref="StartBackgroundServicesAsync"/>）异步初始化并触发 Start。
    /// 退出阶段（<see cref="RequestShutdown"/>）释放。
    /// </summary>
    private VoiceInputService? _voiceInputService;

    // ==================================================================
    // TTS 输出服务
    // ==================================================================

    private TtsOutputService? _ttsOutputService;

    // ==================================================================
    // SAP 连接器
    // ==================================================================

    private SapConnector?    _sapConnector;
    /// <summary>
    /// Holds the SAP status window opened by OpenSapConnector. The window's Closed handler resets
    /// this field to null, so the method reuses one loaded window instead of stacking new ones.
    /// </summary>
    private SapConnectorWindow? _sapConnectorWindow;

    /// <summary>
    /// Static copy of _sapConnector for code that cannot reach the app instance. It is assigned
    /// from a thread-pool task in step 15, so it is null until that task runs, and it stays null if
    /// the Connectors.Sap section is missing or construction throws.
    /// </summary>
    internal static SapConnector? SapConnectorInstance { get; private set; }

    // ==================================================================
    // Airi Connector
    // ==================================================================

    private AiriConnector?      _airiConnector;
    /// <summary>
    /// Same single-window pattern as _sapConnectorWindow: OpenSapChat creates it only when the
    /// field is null or the window is no longer loaded, and Closed clears it.
    /// </summary>
    private SapChatWindow?      _sapChatWindow;
    /// <summary>
    /// The panel receives both connector references only in its constructor. If it is opened before
    /// steps 15 and 16 have created the connectors, it is built with nulls, and those references
    /// are not handed to it again while it stays open.
    /// </summary>
    private ConnectorsPanel?    _connectorsPanel;
    /// <summary>
    /// Reused by OpenAiriConnector while it is loaded. SetConnector is called only when a new
    /// window is created.
    /// </summary>
    private AiriConnectorWindow? _airiConnectorWindow;

    /// <summary>
    /// Static copy of _airiConnector, assigned from the step 16 task. It is null before that task
    /// runs and when Connectors.Airi is missing.
    /// </summary>
    internal static AiriConnector? AiriConnectorInstance { get; private set; }

    // ==================================================================
    // 启动屏（外部注册，启动后关闭）
    // ==================================================================

    private static SplashWindow? _splash;

    /// <summary>
    /// 由外部调用，传入已打开的 SplashWindow 引用，
    /// 确保启动完成后能关闭它。
    /// </summary>
    public static void RegisterSplash(SplashWindow splash) => _splash = splash;

    /// <summary>
    /// The null-conditional call makes this a no-op when RegisterSplash was never called. The
    /// static field lets the startup code close a splash that some other caller opened.
    /// </summary>
    private static void CloseSplash()
    {
        _splash?.CloseSplash();
    }

    // ==================================================================
    // OnStartup — 启动序列
    // ==================================================================

    protected override async void OnStartup(StartupEventArgs e)
    {
        // Raises the base Startup event before the custom sequence, so any XAML-declared Startup
        // handlers run first.
        base.OnStartup(e);

        // WPF 无主窗口时默认关闭行为为 OnMainWindowClose，
        // 会导致 XAML 窗口关闭后触发 Application.Shutdown()。
        // 设为 OnExplicitShutdown 后，只有调用 Shutdown() 才会退出，
        // 主菜单的 Shutdown() 调用自然生效。
        ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

        // ----------------------------------------------------------------
        // 全局未捕获异常处理器（必须最早注册，防止启动阶段异常被吞）
        // ----------------------------------------------------------------
        RegisterGlobalExceptionHandlers();

        // 引导期临时日志：配置加载前的输出
        Logger.Initialize(Constants.LogFile, LogLevel.Debug); // 临时：等配置加载后覆盖
        // These lines are written while the temporary Debug level is active, so they appear even
        // when the configured level later raises the threshold.
        Logger.Info("[App] ======== BRINOTRO TrayTool v2.1.5.0 启动 ========");
        Logger.Info($"[App] PID={Environment.ProcessId}  OS={Environment.OSVersion}");
        Logger.Info($"[App] AppBase={Constants.AppBaseDir}");
        Logger.Info($"[App] AppData={Constants.AppDataDir}");

        // 安全包裹：顶层异常记录后退出
        try
        {
            // OnStartup is async void, so WPF regains control at the first incomplete await inside
            // StartupCoreAsync and starts the message loop while the rest of startup continues.
            // Awaiting here still routes any exception from the sequence into the catch below.
            await StartupCoreAsync(e);
        }
        catch (Exception ex)
        {
            Logger.Exception(ex, "[App] 启动序列发生未捕获异常，程序退出");
            // Environment.Exit ends the process at once with code 1. Application.Exit and
            // therefore OnExit do not run on this path, so RequestShutdown is not invoked for
            // services started before the failure.
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// 实际启动逻辑（从 OnStartup 分离以便统一异常处理）。
    /// </summary>
    private async Task StartupCoreAsync(StartupEventArgs e)
    {
        // 1. 单实例保护
        Logger.Info("[App] 检查单实例保护...");
        // The "Global\" prefix puts the mutex in the machine-wide namespace, so a second launch
        // from another session also sees it. With initiallyOwned true, the first process owns it
        // on the UI thread. A process whose create call finds an existing mutex gets isNewInstance
        // false and does not own it.
        _singleInstanceMutex = new Mutex(
            initiallyOwned: true,
            "Global\\BRINOTRO_TrayTool_SingleInstance",
            out bool isNewInstance);

        // Second-instance path: this process only forwards its arguments and exits, and it never
        // touches configuration or services.
        if (!isNewInstance)
        {
            Logger.Info("[App] 已有实例运行，转发命令后退出");
            // Forwards the command line to the running instance through CtlClient. With no
            // arguments, HandleExistingInstanceAsync returns without contacting anything.
            await HandleExistingInstanceAsync(e.Args);
            // Because ShutdownMode is OnExplicitShutdown, this call is what ends the second
            // process. It still leads to OnExit, which finds _isShuttingDown false and runs
            // RequestShutdown in this process as well.
            Shutdown(0);
            return;
        }

        Logger.Info("[App] 单实例保护通过");

        // 2. 加载配置
        Logger.Info("[App] 加载配置...");
        // Must finish before any read of Current. Every later step, including the background
        // tasks, works from the cfg snapshot taken on the next line.
        await ConfigurationManager.Instance.LoadAsync();
        var cfg = ConfigurationManager.Instance.Current;
        // The configured log level is logged here as a string. If it does not parse as a LogLevel
        // in the next step, the bootstrap Debug level stays in effect.
        Logger.Info($"[App] 配置加载完成  lang={cfg.General.Language}  logLevel={cfg.General.LogLevel}");

        // 将配置日志等级应用到运行中的 Logger
        if (Enum.TryParse<BRINOTRO.TrayTool.Utils.LogLevel>(cfg.General.LogLevel, out var logLvl))
            Logger.Initialize(Constants.LogFile, logLvl);

        // 日志纪律：读 Logging 节设置全局输出级；开关开启时打一条当次启动横幅。
        cfg.Logging.Apply();
        // The banner is written only when the Logging section's StartupBanner switch is on, after
        // Apply has set the global output level.
        if (cfg.Logging.StartupBanner)
        {
            TtMilestone.Banner("2.1.5.0", "FULL");
        }

        // 里程碑：记载「配置已加载」之启动要点
        TtMilestone.Mark(TtLogChannelId.Host, "配置加载", TtMilestoneState.Ok, $"lang={cfg.General.Language} logLevel={cfg.General.LogLevel}");

        // 2.3 UiModeState 初始化（必须在 LocalizationManager 之前，避免首屏界面模式滞后）
        UiModeState.InitializeFrom(cfg.General.UiMode);
        // UiModeState is set from config before localization starts, so the first UI built from
        // here on already reads the configured mode.
        Logger.Info($"[App] 界面模式：{UiModeState.Current}");

        // 3. 初始化国际化
        Logger.Info("[App] 初始化国际化...");
        // Starts with the configured language. ProcessStartupArgs runs right after, so a --lang
        // argument overrides it for this run through SwitchLanguage.
        LocalizationManager.Instance.Initialize(cfg.General.Language);
        Logger.Info("[App] 国际化完成");

        // 4. 处理启动参数
        ProcessStartupArgs(e.Args);

        // 5. 初始化托盘图标
        Logger.Info("[App] 初始化托盘图标...");
        // The tray icon exists before hotkeys and services, because later handlers (toasts, menu
        // rebuilds from connector status) call into TrayIconManager. The menu is rebuilt again at
        // the end of startup, once all handlers are wired.
        TrayIconManager.Instance.Initialize();
        Logger.Info("[App] 托盘图标初始化完成");

        // 5.5 启动屏延迟关闭（在主消息循环稳定后关闭，确保 UI 已渲染）
        _ = Task.Delay(2000).ContinueWith(_ => CloseSplash());

        // 6. 注册全局热键（从配置读取，非阻塞）
        Logger.Info("[App] 注册全局热键...");
        // Hotkey failures are logged as warnings and startup continues without global hotkeys.
        try
        {
            HotkeyService.Instance.Initialize();
            // The handler is attached only after Initialize returns. If Initialize throws, this
            // class never subscribes and OnHotkeyTriggered is not called for any hotkey.
            HotkeyService.Instance.HotkeyTriggered += OnHotkeyTriggered;
            Logger.Info("[App] 热键注册完成");
        }
        catch (Exception ex)
        {
            Logger.Warning("[App] 热键注册失败（非致命）: " + ex.Message);
        }

        // 6.5 CubitBar 热键早期注册
        try
        {
            // A separate registration with a fixed id, display text and action name. It is
            // attempted even if the configured hotkeys above failed, and its own failure is also
            // non-fatal.
            HotkeyService.Instance.TryRegisterCubitBar(4112, "Ctrl+Alt+G", "CubitBarToggle");
            Logger.Info("[App] CubitBar 热键早期注册: Ctrl+Alt+G");
        }
        catch (Exception ex)
        {
            Logger.Warning("[App] CubitBar 热键早期注册失败（非致命）: " + ex.Message);
        }

        // 6.6 初始化 WhisperCard 宿主管理器
        try
        {
            // Initialized on the UI thread during startup. A failure leaves the manager
            // uninitialized and is only logged.
            WhisperCardManager.Instance.Initialize();
            Logger.Info("[App] WhisperCardManager 初始化完成");
        }
        catch (Exception ex)
        {
            Logger.Warning("[App] WhisperCardManager 初始化失败（非致命）: " + ex.Message);
        }

        // 6.7 初始化授权服务（后台异步，不阻塞启动）
        Logger.Info("[App] 初始化授权服务...");
        // Licensing runs on the thread pool so a slow check does not delay the tray. StatusChanged
        // is subscribed before InitializeAsync, so a status raised during initialization already
        // reaches AppState.LicenseStatus. The handler runs on whatever thread raises the event.
        _ = Task.Run(async () =>
        {
            try
            {
                AuthService.Instance.StatusChanged += status =>
                {
                    AppState.Instance.LicenseStatus = status;
                    Logger.Info($"[App/Auth] 授权状态变更 → {status}");
                };
                await AuthService.Instance.InitializeAsync();
                Logger.Info($"[App/Auth] 授权初始化完成，状态={AuthService.Instance.Status}");
            }
            catch (Exception ex)
            {
                Logger.Warning("[App/Auth] 授权初始化失败（非致命）: " + ex.Message);
            }
        });

        // 6.8 卡顿检测
        try
        {
            // The detector receives the UI Dispatcher, which is the thread whose responsiveness it
            // watches. Its threshold and log directory are logged for later diagnosis.
            FreezeDetector.Instance.Start(Dispatcher);
            Logger.Info($"[App] 卡顿检测已启动  threshold={FreezeDetector.Instance.FreezeThresholdMs}ms" +
                        $"  logDir={Constants.FreezeLogDir}");
        }
        catch (Exception ex)
        {
            Logger.Warning("[App] 卡顿检测启动失败（非致命）: " + ex.Message);
        }

        // 7.5 启动后台服务（IPC 客户端 / Guardian）
        Logger.Info("[App] 启动后台服务（IPC/Guardian/CTL）...");
        // The method itself is synchronous. IPC, Guardian, CTL and the other inline steps finish
        // before it returns, but steps 9 to 17 are only queued with Task.Run, so the voice, TTS,
        // bridges and connectors may still be starting after startup logs completion.
        StartBackgroundServicesAsync(cfg);

        // 7.6 注册内置插件
        RegisterBuiltinPlugins();

        // 7.6.1 激活 CubitBar 插件
        try
        {
            // CubitBar is activated only after RegisterBuiltinPlugins has placed its entry in the
            // registry.
            Logger.Info("[App] 激活 Cubit.bar 插件...");
            // Unlike most services, this activation is awaited, so StartupCoreAsync waits for
            // CubitBar before it rebuilds the menu.
            await CubitBarPlugin.Instance.ActivateAsync();
            Logger.Info("[App] Cubit.bar 插件激活完成");
        }
        catch (Exception ex)
        {
            Logger.Warning("[App] Cubit.bar 插件激活失败（非致命）: " + ex.Message);
        }

        // 8. 现在菜单处理器已全部连线，重建菜单确保菜单可用
        TrayIconManager.Instance.RebuildContextMenu();

        // Background tasks started in StartBackgroundServicesAsync and plugin activations started
        // without await may still be running at this point.
        Logger.Info("[App] ======== 启动完成，进入消息循环 ========");
    }

    // ==================================================================
    // 后台服务初始化
    // ==================================================================

    private void StartBackgroundServicesAsync(BRINOTRO.TrayTool.Config.TrayConfig cfg)
    {
        // 0. 订阅守护事件
        GuardianService.Instance.GuardianEvent += OnGuardianEvent;

        // 1. 建立 IPC 连接
        IpcClient.Instance.StateChanged += OnIpcStateChanged;
        IpcClient.Instance.Start(cfg.Unity.UseNamedPipe, $"ws://127.0.0.1:{cfg.Unity.IpcPort}/");
        Logger.Info("[App] IPC 客户端已启动");

        // 2. 进程守护
        var exePath = cfg.Unity.ExePath;
        // Logs the configured path and the auto-launch flag before the three-way choice: attach to
        // a running process, auto-launch, or standby.
        Logger.Info($"[App] Unity 配置: exePath='{exePath}'  autoLaunch={cfg.Guardian.AutoLaunchUnity}");
        // Any exception in this block, including one thrown after attaching started, ends in
        // Standby through the catch below.
        try
        {
            // 先尝试接管已运行的 Unity 进程
            var proc = Process.GetProcessesByName("BRINOTRO").FirstOrDefault();
            // Only the first process named BRINOTRO is watched. If several are running, the rest
            // are not attached.
            if (proc != null)
            {
                // 未配置路径时回退到运行中进程的主模块路径
                string runtimePath;
                // With no configured path, the running process's module path becomes the restart
                // target, so the guardian can relaunch the same executable later. A configured
                // path takes priority even when it differs from the running one.
                if (string.IsNullOrEmpty(exePath))
                {
                    // Reading MainModule can throw for processes the current user cannot inspect.
                    // That exception lands in the outer catch and the app falls back to Standby.
                    runtimePath = proc.MainModule?.FileName ?? string.Empty;
                }
                else
                {
                    runtimePath = exePath;
                }
                Logger.Info($"[App] 检测到已运行的 Unity 进程 PID={proc.Id}，接管监控");
                GuardianService.Instance.Configure(
                    runtimePath,
                    cfg.Unity.WorkingDir,
                    cfg.Unity.StartArgs);
                // Watches the existing PID instead of starting a new process, and RunState moves
                // to Attaching.
                GuardianService.Instance.WatchProcess(proc.Id);
                AppState.Instance.RunState = AppRunState.Attaching;
            }
            else if (!string.IsNullOrEmpty(exePath) &&
                     File.Exists(exePath) &&
                     cfg.Guardian.AutoLaunchUnity)
            {
                // Auto-launch needs all three conditions: a non-empty path, an existing file, and
                // AutoLaunchUnity true. A stale path in config falls through to Standby.
                Logger.Info($"[App] 未找到 Unity 进程，自动启动: {exePath}");
                GuardianService.Instance.Configure(
                    exePath,
                    cfg.Unity.WorkingDir,
                    cfg.Unity.StartArgs);
                AppState.Instance.RunState = AppRunState.Connecting;
                // The restart counter is cleared before ManualRestartAsync so a fresh launch does
                // not inherit earlier failed attempts. Task.Run keeps the launch off the UI
                // thread.
                _ = Task.Run(async () =>
                {
                    AppState.Instance.RestartAttempts = 0;
                    await GuardianService.Instance.ManualRestartAsync().ConfigureAwait(false);
                });
            }
            else
            {
                // Standby is the state when no process is found and auto-launch cannot run. The
                // Browse menu entry is the way out of it.
                AppState.Instance.RunState = AppRunState.Standby;
                Logger.Info("[App] Unity 未运行，进入待机模式（可通过菜单指定路径或手动启动）");
            }
        }
        catch (Exception ex)
        {
            Logger.Warning($"[App] Unity 进程探测失败（非致命）: {ex.Message}");
            AppState.Instance.RunState = AppRunState.Standby;
        }

        // 3. 初始化 UnitySettingsBridge（订阅 gatewayStatus 推送）
        try
        {
            // Reading the property forces construction of the singleton before the event is
            // subscribed.
            _ = UnitySettingsBridge.Instance; // 强制初始化单例
            UnitySettingsBridge.Instance.GatewayStatusChanged += (_, status) =>
            {
                // The handler only logs gateway state, backend and latency. Latency is formatted
                // with no decimals.
                Logger.Info($"[App] Gateway: state={status.State}  backend={status.Backend}  latency={status.LatencyMs:F0}ms");
            };
        }
        catch (Exception ex)
        {
            Logger.Warning($"[App] UnitySettingsBridge 初始化失败（非致命）: {ex.Message}");
        }

        // 4. CLI 初始化（注入交互确认适配器）
        try
        {
            // The CLI gets an interactive confirmation provider. A failure here disables CLI
            // registration but nothing else.
            CliBootstrap.Initialize(new CliInteractiveConfirmProvider(30, null));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[App] CLI 命令注册失败（非致命）: {ex.Message}");
        }

        // 5. Companion IPC 登记装载 + ops/ 种子
        try
        {
            // LoadAndRegister runs synchronously and its report is logged.
            var loadReport = CompanionConfigLoader.Instance.LoadAndRegister();
            Logger.Info($"[App] 友伴登记装载完成  {loadReport}");

            // The returned task is neither awaited nor stored, so an exception after its first
            // await does not reach this catch. It surfaces only through the
            // UnobservedTaskException handler.
            CompanionConfigLoader.Instance.EnsureSeedAsync();
        }
        catch (Exception ex)
        {
            Logger.Warning($"[App] 友伴登记装载失败（非致命）: {ex.Message}");
        }

        // 6. MCP 工具管理器
        try
        {
            // The StartAsync task is discarded. This catch covers only exceptions thrown before
            // StartAsync returns its task.
            _ = McpToolManager.Instance.StartAsync();
        }
        catch (Exception ex)
        {
            Logger.Warning($"[App] MCP 工具管理器启动失败（非致命）: {ex.Message}");
        }

        // 7. 启动 CTL 服务器（供 ptctl 终端工具连接）
        try
        {
            // The server is created and started on the UI thread during startup. The field keeps
            // it for disposal in RequestShutdown.
            _ctlServer = new CtlServer();
            _ctlServer.Start();
            Logger.Info("[App] CTL 服务器已启动");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[App] CTL 服务器启动失败（非致命）: {ex.Message}");
        }

        // 8. 扫描皮肤
        try
        {
            // The scan result replaces AvailableSkins entirely, and its count is logged.
            AppState.Instance.AvailableSkins = Config.ConfigurationManager.Instance.ScanSkins();
            Logger.Info($"[App] 皮肤扫描完成，共 {AppState.Instance.AvailableSkins.Count} 个");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[App] 皮肤扫描失败（非致命）: {ex.Message}");
        }

        // 8.5 OpenClaw Gateway 集成服务
        //     启动时后台探活 + 自动生成配置
        try
        {
            // Both handlers are attached before Start, so availability changes and config writes
            // from the first probe are observed.
            GatewayIntegrationService.Instance.OpenClawAvailabilityChanged += alive =>
            {
                Logger.Info($"[App] OpenClaw 可用性变化 → {(alive ? "在线" : "离线")}");
            };
            GatewayIntegrationService.Instance.ConfigWritten += (path) =>
            {
                Logger.Debug($"[App] backend_config.json 已更新: {path}");
                ShowInstallGuideIfNeeded();
            };
            // Start receives the full TrayConfig snapshot taken during startup.
            GatewayIntegrationService.Instance.Start(cfg);
            Logger.Info("[App] Gateway 集成服务已启动（后台探活）");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[App] Gateway 集成服务启动失败（非致命）: {ex.Message}");
        }

        // 9. 启动 TTS 服务 - 监听 IPC tts_request 并合成输出
        _ = Task.Run(async () =>
        {
            // TTS setup runs on the thread pool. Only after it succeeds does the app subscribe to
            // tts_request and tts_cancel, so such messages arriving earlier are not handled by
            // this code.
            try
            {
                Logger.Info("[App] 初始化 TTS 语音合成服务…");
                var ttsConfigStore = BRINOTRO.TrayTool.Voice.Tts.TtsConfigStore.Instance;
                // The TTS config store must be loaded before Create, because the service is built
                // from it.
                await ttsConfigStore.LoadAsync();

                _ttsOutputService = BRINOTRO.TrayTool.Voice.Tts.TtsOutputService.Create(
                    BRINOTRO.TrayTool.IPC.IpcClient.Instance,
                    ttsConfigStore);

                // The service is started before the IPC handler below can hand it requests.
                await _ttsOutputService.StartAsync();

                // 绑定 TTS IPC 消息处理器（直接订阅 IpcClient 事件）
                BRINOTRO.TrayTool.IPC.IpcClient.Instance.MessageReceived += async msg =>
                {
                    // This is an async lambda on an event, so it runs as async void. The try/catch
                    // is what keeps a failed request from becoming an unhandled exception.
                    try
                    {
                        // Messages of any other type are ignored by this handler. Other
                        // subscribers to MessageReceived still see them.
                        if (msg.Type == "tts_request")
                        {
                            // A message whose data cannot be read as a TtsRequestPayload yields
                            // null and is dropped silently.
                            var payload = msg.GetData<BRINOTRO.TrayTool.Voice.Tts.TtsRequestPayload>();
                            if (payload != null)
                                await _ttsOutputService.HandleTtsRequestAsync(payload);
                        }
                        else if (msg.Type == "tts_cancel")
                        {
                            // Cancellation is handled synchronously, so it does not wait behind an
                            // ongoing synthesis.
                            var payload = msg.GetData<BRINOTRO.TrayTool.Voice.Tts.TtsCancelPayload>();
                            if (payload != null)
                                _ttsOutputService.HandleTtsCancel(payload);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"[App/TTS] IPC 消息处理异常: {ex.Message}");
                    }
                };

                // 将 TtsOutputService 注册到 AppState，供下游使用
                AppState.Instance.TtsOutputServiceRef = _ttsOutputService;

                // AppState.TtsOutputServiceRef is set only on success. After a failure it keeps
                // its previous value.
                Logger.Info($"[App] TTS 服务已启动（engine={_ttsOutputService.ActiveEngineName}）");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] TTS 服务启动失败（非致命）: {ex.Message}");
            }
        });

        // 10. 启动语音输入服务（受配置控制，enable=false 直接跳过）
        _ = Task.Run(async () =>
        {
            // Voice setup runs on the thread pool. A failure here leaves _voiceInputService null
            // or partly set up, and shutdown tolerates both.
            try
            {
                // ① 读取配置节
                var voiceSection = cfg.Voice;

                // VoiceConfig.Load supplies the defaults, then the fields below are overwritten
                // from the tray config's Voice section. The tray config wins for those fields, and
                // every other VoiceConfig field keeps its loaded value.
                var voiceCfg = BRINOTRO.TrayTool.Voice.VoiceConfig.Load();
                voiceCfg.EnableVoiceInput = voiceSection.Enable;
                voiceCfg.Language = voiceSection.Language;
                voiceCfg.PttHotkey = voiceSection.PttHotkey;
                voiceCfg.Wakeword = voiceSection.Wakeword;
                voiceCfg.ShowInterimResults = voiceSection.ShowInterim;
                voiceCfg.MinConfidence = voiceSection.MinConfidence;
                if (Enum.TryParse<BRINOTRO.TrayTool.Voice.VoiceTriggerMode>(
                        voiceSection.TriggerMode, ignoreCase: true, out var triggerMode))
                {
                    // TriggerMode parses case-insensitively, so "pushtotalk" and "PushToTalk"
                    // would map to the same member if that member exists. An unknown string leaves
                    // the mode loaded from VoiceConfig.
                    voiceCfg.TriggerMode = triggerMode;
                }

                // EnableVoiceInput was just copied from voiceSection.Enable, so this check follows
                // the tray config. When it is off, nothing is registered in AppState.
                if (!voiceCfg.EnableVoiceInput)
                {
                    Logger.Info("[App] 语音输入已禁用（config.voice.enable=false），跳过语音服务初始化");
                    return;
                }

                // ② enable=true 才执行 initialize + start 流程
                Logger.Info("[App] 初始化语音输入服务…");
                // The service is created and published in AppState before InitializeAsync, so
                // readers of AppState.VoiceService can see a service that is not yet started.
                _voiceInputService = new BRINOTRO.TrayTool.Voice.VoiceInputService(
                    BRINOTRO.TrayTool.IPC.IpcClient.Instance,
                    voiceCfg);
                AppState.Instance.VoiceService = _voiceInputService;
                // The router receives the IPC client plus the VcRouter and Gateway sections. It is
                // registered with the voice service and published in AppState before
                // FollowSettings applies its settings.
                var vcRouter = new BRINOTRO.TrayTool.Voice.VcIntentRouter(
                    BRINOTRO.TrayTool.IPC.IpcClient.Instance, cfg.VcRouter, cfg.Gateway);
                _voiceInputService.RegisterVcRouter(vcRouter);
                AppState.Instance.VcRouter = vcRouter;
                vcRouter.FollowSettings();

                // 注册 WT 命令钩子：先走 WT 路由，无匹配时交回对话通路
                _voiceInputService.RegisterWtCommandHook(
                    async (text, conf, sessionId) =>
                    {
                        // Each recognized utterance gets its own 8-second budget. The source is
                        // disposed when the hook returns.
                        using var hookCts = new System.Threading.CancellationTokenSource(
                            TimeSpan.FromSeconds(8));
                        // The hook contract: returning true means the text was handled by the WT
                        // route, and false hands it to the dialogue path.
                        BRINOTRO.TrayTool.CLI.Core.WtRouteOutcome wtOutcome;
                        try
                        {
                            wtOutcome = await BRINOTRO.TrayTool.CLI.Core.WtVoiceRouter.Instance
                                .RouteVoiceTextAsync(text, false, false, hookCts.Token);
                        }
                        catch (OperationCanceledException)
                        {
                            // A timeout counts as "not handled", so the utterance still reaches
                            // dialogue instead of being lost.
                            Logger.Warning("[App] WT 命令钩子超时（>8s），降级对话通路");
                            return false;
                        }

                        // WT 无匹配：通知状态灯回落，交由对话通路处理
                        if (wtOutcome.Kind == BRINOTRO.TrayTool.CLI.Core.WtRouteKind.NoMatch)
                        {
                            // For NoMatch the status light is told about the fallback before
                            // returning false. Every other outcome kind returns true and counts as
                            // consumed.
                            BRINOTRO.TrayTool.CLI.Core.CliLightController.Instance.OnWtFellBackToDialogue();
                            return false;
                        }
                        return true;
                    });

                // Initialization runs after both hooks are registered, so the first recognized
                // text already passes through the router and the WT hook.
                await _voiceInputService.InitializeAsync();

                // ③ 无条件 Start()
                _voiceInputService.Start();

                // ④ 按当前语音控制开关同步 WT 待命状态
                BRINOTRO.TrayTool.CLI.Core.CliLightController.Instance
                    .SetWtStandby(BRINOTRO.TrayTool.Core.AppState.Instance.VoiceControlEnabled);

                // Logs the engine name the service reports after Start.
                Logger.Info($"[App] 语音输入服务已启动（engine={_voiceInputService.ActiveEngine}，WT 外部通路已接线）");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] 语音输入服务启动失败（非致命）: {ex.Message}");
            }
        });

        // 11. 启动 BRINOTRO Bridge（Agent 管线）
        _ = Task.Run(async () =>
        {
            try
            {
                // A null Agent section counts as disabled, the same as an explicit false.
                if (cfg.Agent?.EnableAgentRuntime != true)
                {
                    Logger.Info("[App] BRINOTRO Bridge 未启用（config.agent.enableAgentRuntime=false）");
                    return;
                }

                Logger.Info("[App] 启动 BRINOTRO Bridge（Agent 管线 + RPA）...");
                // 等待 IPC 连接就绪（最多 30 秒）
                using var waitCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                try
                {
                    // Polls every 500 ms, so at most about 60 checks within the 30-second budget.
                    // The cancelled Delay throws OperationCanceledException, which the empty catch
                    // absorbs, and initialization then proceeds with or without IPC.
                    while (!AppState.Instance.IpcConnected && !waitCts.IsCancellationRequested)
                        await Task.Delay(500, waitCts.Token);
                }
                catch (OperationCanceledException) { /* 等待超时后继续 */ }

                // Runs even when IPC never connected within the wait.
                await BRINOTROBridge.Instance.InitializeAsync();
                Logger.Info("[App] BRINOTRO Bridge 已就绪");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] BRINOTRO Bridge 启动失败（非致命）: {ex.Message}");
            }
        });

        // 12. ClawX 集成
        //     config.clawx.enabled=true 时：可选自启 ClawX 进程 + 启动 ClawXBridge
        _ = Task.Run(async () =>
        {
            try
            {
                // A missing Clawx section and Enabled=false both skip the integration.
                var clawxCfg = cfg.Clawx;
                if (clawxCfg?.Enabled != true)
                {
                    Logger.Info("[App] ClawX 集成未启用（config.clawx.enabled=false）");
                    return;
                }

                Logger.Info($"[App] 初始化 ClawX 集成  port={clawxCfg.BridgePort}");

                // ① 取 Bridge 与进程管理器实例
                var bridge = ClawXBridge.Instance;
                var procMgr = ClawXProcessManager.Instance;

                // With auto-launch off, no process is started here and the bridge still listens,
                // so an externally started ClawX can connect.
                if (clawxCfg.AutoLaunchWithTrayTool)
                {
                    // ② 自启 ClawX 进程
                    var launched = await procMgr.LaunchAsync(
                        new ClawXLaunchOptions { ExePath = clawxCfg.ExePath });
                    Logger.Info($"[App] ClawX 进程自动启动: {launched}");
                    // A failed launch returns before the bridge starts and before the exit handler
                    // is attached.
                    if (!launched)
                    {
                        Logger.Warning("[App] ClawX 进程启动失败（未安装或路径错误），Bridge 连接已跳过");
                        return;
                    }
                }

                // ③ 进程退出时关闭 Bridge
                procMgr.OnExited += (_, args) =>
                {
                    // StopAsync is not awaited inside the handler, so the handler returns at once
                    // and the bridge stops in the background.
                    Logger.Warning($"[App] ClawX 进程已退出（exitCode={args.ExitCode}），停止 Bridge");
                    _ = bridge.StopAsync();
                };

                // ④ 启动 ClawXBridge（监听 port，等待 ClawX connect）
                await bridge.StartAsync(clawxCfg.BridgePort);
                // Reached after StartAsync on the configured BridgePort completes.
                Logger.Info("[App] ClawXBridge 已启动");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] ClawX 集成启动失败（非致命）: {ex.Message}");
            }
        });

        // 13. SpryClawX 内核
        //     config.spryClawX.enabled=true 时独立启动
        _ = Task.Run(async () =>
        {
            try
            {
                // Step 14 reads this same section in a separate task, and neither task waits for
                // the other.
                var sprCfg = cfg.SpryClawX;
                if (sprCfg?.Enabled != true)
                {
                    Logger.Info("[App] SpryClawX 未启用（config.spryClawX.enabled=false）");
                    // Recording Disabled matters at shutdown: RequestShutdown skips stopping the
                    // orchestrator for Disabled and Stopped.
                    AppState.Instance.SpryClawXStatus = SpryClawXStatus.Disabled;
                    return;
                }

                // 初始化 SpryClawX 日志系统
                var minLevel = SpryLogger.ParseLevel(sprCfg.LogLevel);
                // SpryLogger is initialized with a level parsed from the section before any
                // SpryClawX component runs.
                SpryLogger.Instance.Initialize(minLevel);

                // 检查并导入待导入的 token
                try
                {
                    // Token import has its own catch, so an import failure is logged and the
                    // kernel still starts.
                    var imported = await OCAuthManager.Instance.TryImportPendingTokenAsync();
                    if (imported) Logger.Info("[App] SpryClawX: 已从 brinotro_token_import.txt 导入新 Token");
                }
                catch (Exception ex2) { Logger.Warning($"[App] SpryClawX Token 中转导入失败（非阻塞）: {ex2.Message}"); }

                Logger.Info("[App] SpryClawX 内核启动中...");
                // MultiOcManager is initialized with the section before the orchestrator starts.
                await MultiOcManager.Instance.InitializeAsync(sprCfg);
                await SpryClawXOrchestrator.Instance.StartAsync();
                // The status logged here is whatever the orchestrator left in AppState.
                Logger.Info($"[App] SpryClawX 内核启动完成。状态={AppState.Instance.SpryClawXStatus}");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] SpryClawX 内核启动失败（非致命）: {ex.Message}");
                // Error status is not in the skip list at shutdown, so RequestShutdown still calls
                // StopAsync after a failed start.
                AppState.Instance.SpryClawXStatus = SpryClawXStatus.Error;
                AppState.Instance.SpryClawXLastError = ex.Message;
            }
        });

        // 14. Branch (多OC) — Reverse WebSocket 监听器
        //     config.spryClawX.enabled=true 时，扫描 OcInstances 中的 BranchReverse 实例，
        //     使用第一个实例的配置启动监听器；未配置 BranchReverse 实例时跳过。
        _ = Task.Run(async () =>
        {
            try
            {
                var sprCfg = cfg.SpryClawX;
                if (sprCfg?.Enabled != true)
                {
                    // Returns silently when SpryClawX is disabled. Step 13 has already logged that
                    // case.
                    return;
                }

                // 扫描 BranchReverse 实例
                var branchInstances = sprCfg.OcInstances?
                    .Where(i => i.IsBranchReverse)
                    .ToList() ?? new List<OcInstanceConfig>();

                // A null OcInstances list becomes an empty list above, so a missing list and a
                // list with no BranchReverse entries both end here.
                if (branchInstances.Count == 0)
                {
                    Logger.Info("[App] 未发现 BranchReverse 实例，跳过 BranchListener 启动");
                    return;
                }

                // 注册所有 BranchReverse 实例到管理器
                foreach (var instance in branchInstances)
                    await OcBranchManager.Instance.RegisterInstanceAsync(instance);

                // 使用第一个实例的 ListenPort 配置
                var primary = branchInstances[0];
                // Only the first instance's port is used. For example, with instances on 19000 and
                // 19100, one listener opens on 19000 and both instances are registered with the
                // manager. If BranchConfig or ListenPort is null, 18880 is used.
                var listenPort = primary.BranchConfig?.ListenPort ?? 18880;

                // The listener shares the OcBranchManager singleton that the instances were just
                // registered with.
                var listener = new OcBranchListener(listenPort, OcBranchManager.Instance);
                await listener.StartAsync();

                // Logs the port and instance count once StartAsync has completed.
                Logger.Info($"[App] BranchListener 已启动，端口={listenPort}，" +
                            $"实例数={branchInstances.Count}");

                // 将 BranchListener 引用存入 AppState 供 UI/调试用
                AppState.Instance.BranchListener = listener;
            }
            catch (Exception ex)
            {
                // A failure after registration leaves the instances registered without a listener,
                // and AppState.BranchListener stays unset.
                Logger.Warning($"[App] BranchListener 启动失败（非致命）: {ex.Message}");
            }
        });

        // 15. SAP 插件连接器
        //     配置节 Connectors.Sap 不存在时跳过。
        _ = Task.Run(async () =>
        {
            try
            {
                // Connectors being null and Sap being null both skip SAP creation.
                var sapCfg = cfg.Connectors?.Sap;
                if (sapCfg == null)
                {
                    Logger.Debug("[App] SAP 连接器：配置节不存在（v3.2 迁移未触发），跳过");
                    return;
                }

                // 创建 SapConnector 实例
                _sapConnector = new BRINOTRO.TrayTool.Connectors.Sap.SapConnector(sapCfg);
                // The static property is assigned together with the field so static callers see
                // the same instance.
                SapConnectorInstance = _sapConnector;
                Logger.Info($"[App] SAP 连接器实例已创建（BaseUrl={sapCfg.BaseUrl}，Enabled={sapCfg.Enabled}）");

                // 订阅状态变更 — 同步更新 AppState + 菜单 + IPC
                var sapInst = _sapConnector;
                // The handler captures the local sapInst instead of reading the field, so it
                // always reports on the connector it was attached to. It runs on whatever thread
                // raises StatusChanged.
                _sapConnector.StatusChanged += s =>
                {
                    Logger.Debug($"[App] SAP 状态变更 → {s}（LastError={sapInst.LastError ?? "none"}）");
                    AppState.Instance.SapStatus    = s;
                    AppState.Instance.SapLastError = sapInst.LastError ?? string.Empty;
                    // The tray menu is rebuilt on every status change so the SAP menu entries
                    // reflect the new state.
                    TrayIconManager.Instance?.RebuildContextMenu();
                    // The status is pushed over IPC only when IsIpcReady. Changes while IPC is
                    // down are not queued and are not resent later by this code.
                    if (AppState.Instance.IsIpcReady)
                    {
                        IpcClient.Instance.Send(
                            "connector_status",
                            new ConnectorStatusPayload("sap", s.ToString(), sapInst.LastError ?? string.Empty));
                    }
                };

                // 注册到 Registry
                await ConnectorRegistry.Instance.RegisterAsync(_sapConnector);

                // 启动连接（Enabled=true 时）
                if (sapCfg.Enabled)
                {
                    Logger.Info("[App] SAP 连接器：已启用，开始连接…");
                    // ConnectAsync is awaited, so the StatusChanged handler sees each transition
                    // it raises.
                    await _sapConnector.ConnectAsync();
                }
                else
                {
                    Logger.Debug("[App] SAP 连接器：Enabled=false，保持 Disabled 状态");
                    // Set directly on AppState without going through StatusChanged, so no menu
                    // rebuild or IPC notice follows from this line.
                    AppState.Instance.SapStatus = ConnectorStatus.Disabled;
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] SAP 连接器启动失败（非致命）: {ex.Message}");
            }
        });

        // 16. Airi 数字人连接器
        //     配置节 Connectors.Airi 不存在时跳过。
        _ = Task.Run(async () =>
        {
            try
            {
                // Same flow as the SAP step: a missing section skips, otherwise the connector is
                // created, wired, registered and connected only when Enabled.
                var airiCfg = cfg.Connectors?.Airi;
                if (airiCfg == null)
                {
                    Logger.Debug("[App] Airi 连接器：配置节不存在（v3.3 迁移未触发），跳过");
                    return;
                }

                // 创建实例（Enabled=false 时仍初始化，手动连接按钮可用）
                _airiConnector = new BRINOTRO.TrayTool.Connectors.Airi.AiriConnector(airiCfg);
                // Assigned from this task, so AiriConnectorInstance is null until it runs.
                AiriConnectorInstance = _airiConnector;
                Logger.Info($"[App] Airi 连接器实例已创建（BaseUrl={airiCfg.BaseUrl}，WsUrl={airiCfg.ResolvedWsUrl}，Enabled={airiCfg.Enabled}）");

                var airiInst = _airiConnector;
                // Captures airiInst for the same reason as sapInst. The IPC payload is tagged
                // "airi" so receivers can tell it apart from SAP updates.
                _airiConnector.StatusChanged += s =>
                {
                    Logger.Debug($"[App] Airi 状态变更 → {s}（LastError={airiInst.LastError ?? "none"}）");
                    AppState.Instance.AiriStatus    = s;
                    AppState.Instance.AiriLastError = airiInst.LastError ?? string.Empty;
                    TrayIconManager.Instance?.RebuildContextMenu();
                    if (AppState.Instance.IsIpcReady)
                    {
                        IpcClient.Instance.Send(
                            "connector_status",
                            new ConnectorStatusPayload("airi", s.ToString(), airiInst.LastError ?? string.Empty));
                    }
                };

                // Registered even when disabled, so manual connection and shutdown disposal still
                // work.
                await ConnectorRegistry.Instance.RegisterAsync(_airiConnector);

                if (airiCfg.Enabled)
                {
                    Logger.Info("[App] Airi 连接器：已启用，开始连接…");
                    await _airiConnector.ConnectAsync();
                }
                else
                {
                    Logger.Debug("[App] Airi 连接器：Enabled=false，保持 Disabled 状态");
                    // A direct AppState write, with no StatusChanged event involved.
                    AppState.Instance.AiriStatus = ConnectorStatus.Disabled;
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] Airi 连接器启动失败（非致命）: {ex.Message}");
            }
        });

        // 17. TT.NET 子系统
        _ = Task.Run(async () =>
        {
            try
            {
                // The IPC bridge is initialized before the facade starts.
                TTNetIpcBridge.Instance.Initialize();
                Logger.Info("[App] TTNetIpcBridge 已初始化");
                Logger.Info("[App] TTNet 子系统启动中...");
                await TTNetFacade.Instance.StartAsync().ConfigureAwait(false);
                // Logs the facade status reached after StartAsync.
                Logger.Info($"[App] TTNet 子系统启动完成。状态={TTNetFacade.Instance.Status}");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] TTNet 子系统启动失败（非致命）: {ex.Message}");
            }
        });
    }

    // ==================================================================
    // 全局异常处理器
    // ==================================================================

    /// <summary>
    /// 注册三个全局未捕获异常处理器，将未处理异常安全记录到日志文件，
    /// 防止异常被静默吞掉导致进程立即消失。
    /// 必须在 OnStartup 最早注册以覆盖整个启动序列。
    /// </summary>
    private void RegisterGlobalExceptionHandlers()
    {
        // WPF UI 线程异常（OnStartup/UI 回调/Binding)
        DispatcherUnhandledException += (_, ex) =>
        {
            // Logs every exception raised on the dispatcher, including ones from Loaded-priority
            // callbacks that escape their own catch.
            Logger.Exception(ex.Exception, "[App] WPF Dispatcher 未捕获异常");
            // Marking the exception handled keeps the dispatcher loop running. The operation that
            // threw is abandoned rather than retried.
            ex.Handled = true; // 不重新抛出，保持 UI 运行
        };

        // 非 UI 线程同步异常
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
        {
            // Logging is all this handler can do: when IsTerminating is true the process still
            // ends after it returns. Non-Exception throw objects are not logged.
            if (ex.ExceptionObject is Exception exc)
                Logger.Exception(exc, $"[App] AppDomain 未捕获异常 isTerminating={ex.IsTerminating}");
        };

        // 未被观察的 Task 异常（fire-and-forget 异步任务）
        TaskScheduler.UnobservedTaskException += (_, ex) =>
        {
            Logger.Warning($"[App] 未观察的 Task 异常: {ex.Exception?.Message}");
            // SetObserved marks the exception observed, so it is recorded only as a warning with
            // its message.
            ex.SetObserved(); // 防止进程被 Task 终止
        };

        Logger.Debug("[App] 全局异常处理器已注册");
    }

    // ==================================================================
    // 公开 API — 由托盘菜单回调调用
    // ==================================================================

    /// <summary>打开设置窗口（以 DispatcherPriority.Loaded 调度到 UI 线程，等渲染帧稳定后再创建窗口）。</summary>
    public void OpenSettings()
    {
        // InvokeAsync returns at once. The window is created later, when the dispatcher processes
        // Loaded-priority work.
        Logger.Info("[App] 调度打开设置窗口（DispatcherPriority.Loaded）");
        Dispatcher.InvokeAsync(() =>
        {
            Logger.Info("[App] 打开设置窗口（WPF 渲染帧稳定后）");
            try { SettingsWindow.ShowWindow(); Logger.Info("[App] SettingsWindow.ShowWindow() 调用成功"); }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开设置窗口失败");
                // The message box shows the chain formatted by BuildExceptionMessage, so the user
                // sees inner causes as well as the outer message.
                MessageBox.Show(BuildExceptionMessage("设置窗口打开失败", ex), "BRINOTRO — 错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>打开设置窗口并导航到指定 tab。</summary>
    public void OpenSettingsTab(string tabKey = "")
    {
        // An empty tabKey only shows the window. Failures here are logged without a message box,
        // unlike OpenSettings.
        Logger.Info("[App] 调度打开设置窗口 tab=" + tabKey + "（DispatcherPriority.Loaded）");
        Dispatcher.InvokeAsync(() =>
        {
            Logger.Info("[App] 打开设置窗口并导航到 tab=" + tabKey);
            try
            {
                SettingsWindow.ShowWindow();
                if (!string.IsNullOrEmpty(tabKey)) SettingsWindow.NavigateToTab(tabKey);
                Logger.Info("[App] SettingsWindow 导航到 tab=" + tabKey + " 成功");
            }
            catch (Exception ex) { Logger.Exception(ex, "[App] 打开设置窗口（tab=" + tabKey + "）失败"); }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>打开 Cron 任务简化对话框。</summary>
    public void OpenCronTaskDialog()
    {
        Logger.Info("[App] 调度打开 Cron 任务对话框（DispatcherPriority.Loaded）");
        Dispatcher.InvokeAsync(() =>
        {
            Logger.Info("[App] 打开 Cron 任务简化对话框");
            try
            {
                var dlg = new UI.CronTaskSimpleDialog();
                // The owner is the first application window other than the dialog itself, or null
                // when none exists. ShowDialog then blocks this dispatcher callback in a nested
                // loop until the dialog closes.
                dlg.Owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w != dlg);
                dlg.ShowDialog();
                Logger.Info("[App] CronTaskSimpleDialog 已关闭");
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 Cron 任务对话框失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Same deferred pattern as OpenSettings: creation is queued at Loaded priority, and errors are
    /// logged and shown with the full exception chain.
    /// </summary>
    public void OpenPluginCenter()
    {
        Logger.Info("[App] 调度打开插件中心（DispatcherPriority.Loaded）");
        Dispatcher.InvokeAsync(() =>
        {
            Logger.Info("[App] 打开插件中心（WPF 渲染帧稳定后）");
            try { PluginCenterWindow.ShowWindow(); Logger.Info("[App] PluginCenterWindow.ShowWindow() 调用成功"); }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开插件中心失败");
                MessageBox.Show(BuildExceptionMessage("插件中心打开失败", ex), "BRINOTRO — 错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Single-instance handling, if any, lives in SpriteWindow.ShowWindow. This method only defers
    /// the call and reports failures.
    /// </summary>
    public void OpenSprite()
    {
        Logger.Info("[App] 调度打开 TT 精灵（DispatcherPriority.Loaded）");
        Dispatcher.InvokeAsync(() =>
        {
            try { SpriteWindow.ShowWindow(); Logger.Info("[App] SpriteWindow.ShowWindow() 调用成功"); }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 TT 精灵失败");
                MessageBox.Show(BuildExceptionMessage("TT 精灵打开失败", ex), "BRINOTRO — 错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Deferred like the other windows. Errors appear in a message box through
    /// BuildExceptionMessage.
    /// </summary>
    public void OpenPluginLibrary()
    {
        Logger.Info("[App] 调度打开插件库（DispatcherPriority.Loaded）");
        Dispatcher.InvokeAsync(() =>
        {
            try { PluginLibraryWindow.ShowWindow(); Logger.Info("[App] PluginLibraryWindow.ShowWindow() 调用成功"); }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开插件库失败");
                MessageBox.Show(BuildExceptionMessage("插件库打开失败", ex), "BRINOTRO — 错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Deferred open of the workflow center, with the same error reporting as the other windows.
    /// </summary>
    public void OpenWorkflowCenter()
    {
        Logger.Info("[App] 调度打开模板中心（DispatcherPriority.Loaded）");
        Dispatcher.InvokeAsync(() =>
        {
            try { WorkflowCenterWindow.ShowWindow(); Logger.Info("[App] WorkflowCenterWindow.ShowWindow() 调用成功"); }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开模板中心失败");
                MessageBox.Show(BuildExceptionMessage("模板中心打开失败", ex), "BRINOTRO — 错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The optional page is passed unchanged to LocMindHost.OpenWindow. Null leaves the choice of
    /// page to the host.
    /// </summary>
    public void OpenLocMind(string? page = null)
    {
        Logger.Info("[App] 调度打开本地模型中枢（DispatcherPriority.Loaded）");
        Dispatcher.InvokeAsync(() =>
        {
            try { LocMindHost.Instance.OpenWindow(page); Logger.Info("[App] LocMindWindow 已打开"); }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开本地模型中枢失败");
                MessageBox.Show(BuildExceptionMessage("本地模型中枢打开失败", ex), "BRINOTRO — 错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }


    // ==================================================================
    // 内置插件注册
    // ==================================================================

    /// <summary>
    /// 注册内置插件到 PluginRegistry，并按配置自动激活部分插件。
    /// </summary>
    private static void RegisterBuiltinPlugins()
    {
        // Runs on the UI thread from StartupCoreAsync. Only the LocMind, WT, BrinotroTerm and
        // OcLink blocks have their own catch, so an exception in any other step skips every
        // registration after it.
        try
        {
            var registry = PluginRegistry.Instance;
            var cfg = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current;
            // A missing FoxBridge section counts as enabled, so FoxBridge auto-activates unless
            // the config explicitly sets Enabled=false.
            bool autoActivate = cfg.FoxBridge?.Enabled ?? true;
            var initialFoxStatus = autoActivate ? PluginStatus.Activating : PluginStatus.Inactive;

            // The entry starts in Activating when auto-activation is planned, so the plugin center
            // shows it as in progress from the first frame.
            var foxEntry = new PluginEntry(FoxBridgeDescriptor.Instance, initialFoxStatus)
            {
                Plugin = FoxBridgePluginAdapter.Instance,
            };
            // The adapter is initialized with the entry before it is registered, so status changes
            // made during activation have an entry to update.
            FoxBridgePluginAdapter.Instance.Initialize(foxEntry);
            registry.Register(foxEntry);
            Logger.Info($"[App] FoxBridge 已注册（autoActivate={autoActivate}）");

            // 根据开关决定是否自动激活 FoxBridge WebSocket 服务
            if (autoActivate)
            {
                // Copying the entry to a local gives the background task a fixed reference to read
                // and update.
                var capturedEntry = foxEntry;
                // ActivateAsync 内部 SetStatusAsync(Active) 会触发状态变更事件
                _ = Task.Run(async () =>
                {
                    try
                    {
                        Logger.Info("[App] FoxBridge 插件自动激活（配置 enabled=true）...");
                        await FoxBridgePluginAdapter.Instance.ActivateAsync().ConfigureAwait(false);
                        // 兜底检查：若激活后服务仍未启动，将停留在 Activating 的状态复位
                        Logger.Info($"[App] FoxBridge 自动激活完成  IsStarted={FoxBridgeService.Instance.IsStarted}");
                        // If the service is still not started after activation returns, the status
                        // is corrected so the entry does not stay in Activating.
                        if (!FoxBridgeService.Instance.IsStarted)
                        {
                            var dispatcher = System.Windows.Application.Current?.Dispatcher;
                            // The reset is skipped when there is no Application or the dispatcher
                            // is shutting down, so this task never queues work onto a closing UI.
                            if (dispatcher is not null && !dispatcher.HasShutdownStarted)
                                await dispatcher.InvokeAsync(() =>
                                {
                                    // Changed only while still Activating, so a status that
                                    // activation has already set, such as Active or Error, is
                                    // kept.
                                    if (capturedEntry.Status == PluginStatus.Activating)
                                    {
                                        capturedEntry.Status = PluginStatus.Inactive;
                                    }
                                });
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning($"[App] FoxBridge 自动激活异常（非致命）: {ex.Message}");
                        var dispatcher = System.Windows.Application.Current?.Dispatcher;
                        if (dispatcher is not null && !dispatcher.HasShutdownStarted)
                            await dispatcher.InvokeAsync(() =>
                            {
                                // Activating becomes Error with LastError set. Any other status
                                // set during the failed activation is left as it is.
                                if (capturedEntry.Status == PluginStatus.Activating)
                                {
                                    capturedEntry.Status = PluginStatus.Error;
                                    capturedEntry.LastError = ex.Message;
                                }
                            });
                    }
                });
            }

            // --- LocMind：本地模型感知插件 ---
            try
            {
                // Registered as Inactive, then activated without await. Activation failures after
                // its first await do not reach this catch.
                var locmindEntry = new PluginEntry(LocMindDescriptor.Instance, PluginStatus.Inactive)
                {
                    Plugin = LocMindPluginAdapter.Instance,
                };
                registry.Register(locmindEntry);
                _ = LocMindPluginAdapter.Instance.ActivateAsync();
                Logger.Info("[App] LocMind 本地模型中枢已注册（后台初始化）");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] LocMind 插件注册失败（非致命）：{ex.Message}");
            }

            // --- WebCompanion：网页助手 ---
            var agentCfg = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.Agent;
            // Both the web companion flag and the agent runtime flag must be true. A null Agent
            // section gives false.
            bool webMode = agentCfg?.EnableWebCompanion == true
                        && agentCfg?.EnableAgentRuntime == true;
            // In web mode the entry starts as Activating, but this method does not call
            // ActivateAsync for it. The value is only the entry's initial status.
            var wcEntry = new PluginEntry(WebCompanionDescriptor.Instance,
                webMode ? PluginStatus.Activating : PluginStatus.Inactive)
            {
                Plugin = WebCompanionPluginAdapter.Instance,
            };
            WebCompanionPluginAdapter.Instance.Initialize(wcEntry);
            registry.Register(wcEntry);
            Logger.Info($"[App] 网页助手已注册（autoActivate={webMode}）");

            // --- CubitBar：桌面可视化层（等待激活） ---
            registry.Register(new PluginEntry(CubitBarDescriptor.Instance, PluginStatus.Inactive)
            {
                Plugin = CubitBarPluginAdapter.Instance,
            });
            // Registered as Inactive here. StartupCoreAsync activates CubitBar right after this
            // method returns.
            Logger.Info("[App] Cubit.bar 已注册（CUBIT_BAR=true，IPlugin 完整，等待激活）");

            // --- WT：语音总控插件（enabled 由配置驱动） ---
            try
            {
                // If the Wt section is null, reading Enabled throws and the inner catch skips the
                // WT registration, while the plugins after it still register.
                var wtCfg = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.Wt;
                // 始终注册描述符（让「插件中心」可见、状态可控）；Enabled=true 时自动激活。
                var wtEntry = new PluginEntry(WtDescriptor.Instance, PluginStatus.Inactive)
                {
                    Plugin = WtPluginAdapter.Instance,
                };
                registry.Register(wtEntry);
                if (wtCfg.Enabled)
                {
                    // Activation is fire-and-forget and runs only when the config enables WT. The
                    // descriptor is registered either way.
                    _ = WtPluginAdapter.Instance.ActivateAsync();
                }
                Logger.Info($"[App] WT 语音总控插件已注册（自动装载={wtCfg.Enabled}）");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] WT 插件注册失败（非致命）：{ex.Message}");
            }

            // --- BrinotroTerm 夜航舱：多后端终端体验插件（启动时自动装载） ---
            try
            {
                // Registered and activated without await, with failures limited to this block.
                var termEntry = new PluginEntry(BrinotroTermDescriptor.Instance, PluginStatus.Inactive)
                {
                    Plugin = BrinotroTermPluginAdapter.Instance,
                };
                registry.Register(termEntry);
                _ = BrinotroTermPluginAdapter.Instance.ActivateAsync();
                Logger.Info("[App] BrinotroTerm 夜航舱已注册（自动装载，按需建立会话）");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] BrinotroTerm 插件注册失败（非致命）：{ex.Message}");
            }

            // --- OcLink OC 直连通讯（自动装载） ---
            try
            {
                // Same register-then-activate pattern as BrinotroTerm, with failures confined to
                // this block.
                var ocEntry = new PluginEntry(OcLinkDescriptor.Instance, PluginStatus.Inactive)
                {
                    Plugin = OcLinkPluginAdapter.Instance,
                };
                registry.Register(ocEntry);
                _ = OcLinkPluginAdapter.Instance.ActivateAsync();
                Logger.Info("[App] OC 直连通讯已注册（FULL，自动装载）");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] OC 直连通讯注册失败（非致命）：{ex.Message}");
            }

            // --- 蕴藉工坊（等待激活） ---
            registry.Register(new PluginEntry(YunjieStudioDescriptor.Instance, PluginStatus.Inactive)
            {
                Plugin = YunjieStudioPluginAdapter.Instance,
            });
            // Registered as Inactive. Nothing in this class activates it.
            Logger.Info("[App] 蕴藉工坊已注册（YUNJIE_STUDIO=true，IPlugin 完整，等待激活）");

            // --- 寰舆台（等待激活） ---
            registry.Register(new PluginEntry(ZalladorAtlasDescriptor.Instance, PluginStatus.Inactive)
            {
                Plugin = ZalladorAtlasPluginAdapter.Instance,
            });
            // Registered as Inactive, like the entry above.
            Logger.Info("[App] 寰舆台已注册（ZALLADOR_ATLAS=true，IPlugin 完整，等待激活）");

            // The count covers every entry in the registry, including any registered elsewhere
            // before this method.
            Logger.Info($"[App] 插件注册完成，共 {registry.Count} 个  CUBIT_BAR=True  BRINOTRO_FULL=True");
        }
        catch (Exception ex)
        {
            // Reached when an unguarded step throws (FoxBridge setup, WebCompanion, CubitBar, or
            // the last two). The plugins after the failing step stay unregistered.
            Logger.Warning($"[App] 插件注册失败（非致命）: {ex.Message}");
        }
    }

    /// <summary>
    /// Deferred open with the same error reporting as OpenSettings.
    /// </summary>
    public void OpenAbout()
    {
        Logger.Info("[App] 调度打开关于窗口（DispatcherPriority.Loaded）");
        Dispatcher.InvokeAsync(() =>
        {
            Logger.Info("[App] 打开关于窗口（WPF 渲染帧稳定后）");
            try { AboutWindow.ShowWindow(); Logger.Info("[App] AboutWindow.ShowWindow() 调用成功"); }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开关于窗口失败");
                MessageBox.Show(BuildExceptionMessage("关于窗口打开失败", ex), "BRINOTRO — 错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>打开激活窗口。</summary>
    public void OpenActivation()
    {
        // Failures are only logged. No message box is shown for the activation window.
        Logger.Info("[App] 打开激活窗口");
        Dispatcher.InvokeAsync(() =>
        {
            try { ActivationWindow.ShowWindow(); }
            catch (Exception ex) { Logger.Exception(ex, "[App] 打开激活窗口失败"); }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Same deferred pattern, with a message box showing the exception chain on failure.
    /// </summary>
    public void OpenDiagnostics()
    {
        Logger.Info("[App] 调度打开诊断控制台（DispatcherPriority.Loaded）");
        Dispatcher.InvokeAsync(() =>
        {
            Logger.Info("[App] 打开诊断控制台（WPF 渲染帧稳定后）");
            try { DiagnosticsWindow.ShowWindow(); Logger.Info("[App] DiagnosticsWindow.ShowWindow() 调用成功"); }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开诊断控制台失败");
                MessageBox.Show(BuildExceptionMessage("诊断控制台打开失败", ex), "BRINOTRO — 错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>打开 SAP 连接器状态窗口（Dispatcher.Loaded 调度，与 OpenDiagnostics 同模式）。</summary>
    public void OpenSapConnector()
    {
        Logger.Info("[App] 打开 SAP 连接器窗口");
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                // IsLoaded covers a window that was closed while the field still held it.
                // SetConnector may receive null if the menu is used before step 15 has created the
                // connector.
                if (_sapConnectorWindow == null || !_sapConnectorWindow.IsLoaded)
                {
                    _sapConnectorWindow = new SapConnectorWindow();
                    _sapConnectorWindow.SetConnector(_sapConnector);
                    _sapConnectorWindow.Closed += (_, _) => _sapConnectorWindow = null;
                    _sapConnectorWindow.Show();
                }
                else
                {
                    _sapConnectorWindow.Activate();
                    _sapConnectorWindow.Focus();
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 SapConnectorWindow 失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ==================================================================
    // Airi 连接器面板 + Chat 窗口
    // ==================================================================

    /// <summary>打开合并面板（SAP + Airi 同时可见，双标签页切换）。</summary>
    public void OpenConnectorsPanel()
    {
        // Reuses a loaded panel and brings it to the front. Otherwise it builds a new one with the
        // current connector fields, either of which may still be null.
        Logger.Info("[App] 打开连接器面板");
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                if (_connectorsPanel == null || !_connectorsPanel.IsLoaded)
                {
                    _connectorsPanel = new ConnectorsPanel(_sapConnector, _airiConnector);
                    _connectorsPanel.Closed += (_, _) => _connectorsPanel = null;
                    _connectorsPanel.Show();
                }
                else
                {
                    _connectorsPanel.Activate();
                    _connectorsPanel.Focus();
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 ConnectorsPanel 失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>打开 Airi 连接器设置窗口（独立，保留原入口）。</summary>
    public void OpenAiriConnector()
    {
        // Mirrors OpenSapConnector for Airi, including the possibility of passing a null
        // connector.
        Logger.Info("[App] 打开 Airi 连接器设置窗口");
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                if (_airiConnectorWindow == null || !_airiConnectorWindow.IsLoaded)
                {
                    _airiConnectorWindow = new AiriConnectorWindow();
                    _airiConnectorWindow.SetConnector(_airiConnector);
                    _airiConnectorWindow.Closed += (_, _) => _airiConnectorWindow = null;
                    _airiConnectorWindow.Show();
                }
                else
                {
                    _airiConnectorWindow.Activate();
                    _airiConnectorWindow.Focus();
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 AiriConnectorWindow 失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>打开 SAP 对话窗口。</summary>
    public void OpenSapChat()
    {
        // The chat window takes no connector. Creation and reuse follow the same IsLoaded rule as
        // the other connector windows.
        Logger.Info("[App] 打开 SAP 对话窗口");
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                if (_sapChatWindow == null || !_sapChatWindow.IsLoaded)
                {
                    _sapChatWindow = new SapChatWindow();
                    _sapChatWindow.Closed += (_, _) => _sapChatWindow = null;
                    _sapChatWindow.Show();
                }
                else
                {
                    _sapChatWindow.Activate();
                    _sapChatWindow.Focus();
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 SapChatWindow 失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }


    /// <summary>
    /// 打开 OpenClaw WebView Chat 窗口。
    /// 支持 Dispatcher.Loaded 延迟及深链接页面预导航。
    /// </summary>
    public void OpenClawChat(string? deepLinkPage = null)
    {
        // The deep-link page is passed to ClawChatWindow.OpenWindow. Null is logged as the default
        // page.
        Logger.Info($"[App] 打开 ClawChatUI，深链接页面={deepLinkPage ?? "默认"}");
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                ClawChatWindow.OpenWindow(deepLinkPage);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 ClawChatUI 失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// 打开 SpryClawX OC 聊天窗口。
    /// </summary>
    public void OpenSpryChat()
    {
        // Only defers the call to OcChatWindow.OpenWindow and logs failures.
        Logger.Info("[App] 打开 SpryClawX OC 聊天窗口");
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                OcChatWindow.OpenWindow();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 OcChatWindow 失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>打开 OC 通讯中枢窗口。</summary>
    public void OpenOcHub()
    {
        // Deferred call to OcHubWindow.Open. Errors are logged only.
        Logger.Info("[App] 打开 OC 通讯中枢");
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                BRINOTRO.TrayTool.UI.OcHubWindow.Open();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 OcHubWindow 失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>打开 RemoteNode-FBS 测试面板。</summary>
    public void OpenRnFbsTestPanel()
    {
        // Deferred open of the test panel, with failures logged.
        Logger.Info("[App] 打开 RemoteNode-FBS 测试面板");
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                BRINOTRO.TrayTool.UI.RnFbsTestPanel.ShowWindow();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 RnFbsTestPanel 失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// 打开 OC Canvas 画布窗口。
    /// </summary>
    public void OpenOcCanvas()
    {
        // Deferred call to OcCanvasWindow.OpenWindow.
        Logger.Info("[App] 打开 OC Canvas 画布窗口");
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                OcCanvasWindow.OpenWindow();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 OcCanvasWindow 失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// 打开 Branch 服务管理窗口。
    /// </summary>
    public void OpenBranchManager()
    {
        // OpenAndFocus decides whether to create a window or focus an existing one.
        Logger.Info("[App] 打开 Branch 服务管理窗口");
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                OcBranchWindow.OpenAndFocus();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 OcBranchWindow 失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// 打开 LAN 邻机测试面板。
    /// </summary>
    public void OpenLanTestPanel()
    {
        // OpenOrFocus decides between creating and focusing, and this method only adds deferral
        // and logging.
        Logger.Info("[App] 打开 LAN 邻机测试面板");
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                TTLanTestPanel.OpenOrFocus();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[App] 打开 TTLanTestPanel 失败");
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ==================================================================
    // Unity 操作
    // ==================================================================

    /// <summary>浏览选择 Unity 可执行文件并启动（托盘菜单 → Browse and Launch Unity...）。</summary>
    public async Task BrowseAndLaunchUnityAsync()
    {
        // Runs on the UI thread, because the file dialog below is modal on the caller's thread.
        Logger.Info("[App] 用户触发 Browse Unity 对话框");

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = L10n.T("dialog.browse_unity.title"),
            Filter = "BRINOTRO.exe|BRINOTRO.exe|可执行文件 (*.exe)|*.exe|所有文件 (*.*)|*.*",
            CheckFileExists = true,
            CheckPathExists = true,
            InitialDirectory = Constants.AppBaseDir,
        };

        // ShowDialog returns a nullable bool. Cancel, closing the dialog, and null all stop here
        // without changing config.
        if (dlg.ShowDialog() != true)
        {
            Logger.Debug("[App] 用户取消了 Browse Unity 对话框");
            return;
        }

        string exePath = dlg.FileName;
        // The working directory is the executable's folder, for example D:\Apps\BRINOTRO.exe gives
        // D:\Apps. A path without a folder part gives an empty string.
        string workDir = Path.GetDirectoryName(exePath) ?? string.Empty;

        Logger.Info($"[App] 用户选择 Unity 路径: {exePath}");

        // 持久化路径 + 开启 autoLaunch，避免下次启动再探测
        await ConfigurationManager.Instance.UpdateAsync(c =>
        {
            // The path is written together with PathUserSelected and AutoLaunchUnity=true, so the
            // next start takes the auto-launch branch in StartBackgroundServicesAsync when no
            // process is already running.
            c.Unity.ExePath = exePath;
            c.Unity.WorkingDir = workDir;
            c.Unity.PathUserSelected = true;
            c.Guardian.AutoLaunchUnity = true;
        });

        // 重置故障标志并设置 Connecting 状态，显示状态正在过渡
        AppState.Instance.RestartAttempts = 0;
        // RestartAttempts is cleared so the guardian's retry count starts from zero for the new
        // path.
        AppState.Instance.RunState = AppRunState.Connecting;

        // 让 Guardian 用新路径接管启动
        GuardianService.Instance.Configure(
            exePath,
            workDir,
            ConfigurationManager.Instance.Current.Unity.StartArgs);

        // Configure runs first so the restart uses the new path and the stored StartArgs. The
        // restart itself runs on the thread pool.
        _ = Task.Run(() => GuardianService.Instance.ManualRestartAsync());
    }

    // ==================================================================
    // OpenClaw 安装引导
    // ==================================================================

    /// <summary>当前是否已弹出过 OpenClaw 安装引导提示（防止反复弹出）。</summary>
    private volatile bool _installGuideShown;

    /// <summary>当 brinotro_token.txt 不存在且 OpenClaw 可达时，弹出托盘气泡引导用户安装。</summary>
    private void ShowInstallGuideIfNeeded()
    {
        // The flag is never cleared. Once the toast has been scheduled, later ConfigWritten events
        // return here.
        if (_installGuideShown) return;

        var tokenFile = Path.Combine(Constants.BrinotroRootDataDir, "brinotro_token.txt");
        // A token file with content counts as configured. A missing or empty file both mean the
        // guide may still be needed.
        if (File.Exists(tokenFile) && new FileInfo(tokenFile).Length > 0) return; // 已配置

        var probe = GatewayIntegrationService.Instance.LastResult;
        // No probe result yet, or a dead gateway, means no toast. The next ConfigWritten event
        // checks again.
        if (probe is null || !probe.IsAlive) return;

        // The flag is set before the delay, so a second call during the 2-second wait does not
        // schedule another toast.
        _installGuideShown = true;
        Logger.Info("[App] brinotro_token.txt 不存在且 OpenClaw 可达 → 显示安装引导提示");

        // 延迟 2 秒弹出（等待主界面渲染完成）
        _ = Task.Delay(2000).ContinueWith(_ =>
        {
            // Runs in a Task.Delay continuation rather than through the dispatcher, so
            // TrayIconManager.ShowToast is called from that continuation's thread.
            TrayIconManager.Instance.ShowToast(
                "BRINOTRO 集成配置未完成",
                "检测到 OpenClaw 正在运行，但尚未完成 BRINOTRO 集成。\n" +
                "点击托盘图标 → 设置 → AI 网关 → 一键安装并配置。",
                System.Windows.Forms.ToolTipIcon.Info,
                6000);
        });
    }

    // ==================================================================
    // 优雅退出
    // ==================================================================

    public void RequestShutdown()
    {
        // 防止重入
        if (_isShuttingDown)
        {
            // A second call, for example from OnExit after Shutdown, returns here and does not
            // start another teardown.
            return;
        }
        // The flag is set on the calling thread before any release begins. OnExit reads it to
        // decide whether to start the teardown itself.
        _isShuttingDown = true;

        Logger.Info("[App] 用户请求退出，开始优雅退出流程...");
        // With RunState at ShuttingDown, OnIpcStateChanged ignores the disconnect that disposing
        // IPC will cause later.
        AppState.Instance.RunState = AppRunState.ShuttingDown;

        // 0. 立刻注销全局热键（在 UI 线程，必须在 Shutdown 之前）
        SafeDispose("HotkeyService", () => HotkeyService.Instance.Dispose());

        // 其余资源在后台线程依次释放
        _ = Task.Run(async () =>
        {
            // 1. 发送 shutdown IPC 给 Unity
            if (AppState.Instance.IpcConnected)
            {
                // The signal is sent only while IPC reports connected. Otherwise Unity gets no
                // shutdown message from this code.
                try
                {
                    IpcClient.Instance.Send("shutdown");
                    // Math.Min(3000, 2000) evaluates to 2000, so the task waits 2 seconds after
                    // sending before it disposes anything else.
                    await Task.Delay(Math.Min(3000, 2000)).ConfigureAwait(false);
                    Logger.Info("[App] 已发送 Shutdown 信号给 Unity");
                }
                catch (Exception ex)
                {
                    Logger.Warning($"[App] 发送 Shutdown 信号失败: {ex.Message}");
                }
            }

            // 2. 释放后台服务（每次独立 try/catch）
            SafeDispose("AuthService", () => AuthService.Instance.StopPeriodicCheck());
            // AppState.VoiceService is cleared before the service is disposed, so readers of
            // AppState no longer pick it up.
            SafeDispose("VoiceInputService", () =>
            {
                AppState.Instance.VoiceService = null;
                _voiceInputService?.Dispose();
            });
            SafeDispose("TtsOutputService", () =>
            {
                // Reads the field once. When TTS never started it is null and nothing is done. The
                // blocking wait is acceptable here because this code runs on a thread-pool task,
                // not the UI thread.
                var svc = _ttsOutputService;
                if (svc is null) return;
                // SafeDispose 只接受同步 Action，此处同步等待异步释放完成
                svc.DisposeAsync().AsTask().GetAwaiter().GetResult();
            });

            // 3. CubitBar：告知宿主正在退出；若其进入独立运行模式则不关闭进程
            bool trayToolSoloMode = false;
            // Solo mode is decided before ClawChat, the bridges and the rest are closed. It only
            // affects the final step.
            try
            {
                // true means CubitBar will keep running on its own. In that case it is not
                // deactivated here.
                bool soloMode = await CubitBarPlugin.Instance.HandleHostShutdownAsync().ConfigureAwait(false);

                if (soloMode)
                {
                    trayToolSoloMode = true;
                    Logger.Info("[App] Cubit.bar 进入独立运行模式，TrayTool 关闭序列继续（跳过 Shutdown）");
                }
                else
                {
                    // With no solo mode, CubitBar is deactivated like any other plugin.
                    await CubitBarPlugin.Instance.DeactivateAsync().ConfigureAwait(false);
                    Logger.Info("[App] Cubit.bar 插件已停用");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] Cubit.bar 关闭处理失败（回退正常停用）: {ex.Message}");
                // A throw from either call falls back to plain deactivation. Any error from that
                // second attempt is swallowed so teardown continues.
                try { await CubitBarPlugin.Instance.DeactivateAsync().ConfigureAwait(false); } catch { }
                trayToolSoloMode = false;
            }

            // 4. 关闭 ClawChatUI（WebView2 窗口）
            try
            {
                // Called from the background shutdown task, so any switch to the UI thread happens
                // inside ForceClose.
                ClawChatWindow.ForceClose();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] ClawXChatUI.ForceClose 失败（非致命）: {ex.Message}");
            }

            // 5. 按需关闭 ClawX 进程（仅当 CloseWithTrayTool=true 显式开启）
            try
            {
                var clawxCfg = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.Clawx;
                // Both Enabled and CloseWithTrayTool must be true. Otherwise a ClawX process that
                // was auto-launched keeps running after the tray exits.
                if (clawxCfg?.Enabled == true && clawxCfg.CloseWithTrayTool)
                {
                    Logger.Info("[App] CloseWithTrayTool=true，正在关闭 ClawX 进程…");
                    // The process manager gets 5 seconds to close ClawX.
                    await ClawXProcessManager.Instance.CloseAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    Logger.Info("[App] ClawX 进程已关闭");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] ClawX 进程关闭失败（非致命）: {ex.Message}");
            }

            // 6. 关闭 ClawXBridge
            try
            {
                // Disposed whether or not the ClawX integration was enabled.
                await ClawXBridge.Instance.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] ClawXBridge.DisposeAsync: {ex.Message}");
            }

            // 7. 关闭 BRINOTROBridge（Agent 管线）
            try { await BRINOTROBridge.Instance.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { Logger.Warning($"[App] BRINOTROBridge.DisposeAsync: {ex.Message}"); }

            // 8. SpryClawX 内核停止
            if (AppState.Instance.SpryClawXStatus != SpryClawXStatus.Disabled &&
                AppState.Instance.SpryClawXStatus != SpryClawXStatus.Stopped)
            {
                // Only Disabled and Stopped skip this block. Error and any running state both lead
                // to a StopAsync call.
                try
                {
                    Logger.Info("[App] 停止 SpryClawX 内核...");
                    using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    // StopAsync is called without a token, so the stop is not bounded by the
                    // stopCts created above.
                    await SpryClawXOrchestrator.Instance.StopAsync().ConfigureAwait(false);
                    Logger.Info("[App] SpryClawX 内核已停止");
                }
                catch (Exception ex)
                {
                    Logger.Warning($"[App] SpryClawX 内核关闭失败（非致命）: {ex.Message}");
                }
            }

            // 9. 关闭所有插件连接器（SAP / Airi）
            try
            {
                // Disposes the connectors registered in steps 15 and 16, along with any others in
                // the registry.
                await ConnectorRegistry.Instance.DisposeAllAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] ConnectorRegistry.DisposeAllAsync: {ex.Message}");
            }

            // 10. 关闭 TT.NET 子系统
            try
            {
                Logger.Info("[App] TTNet 子系统关闭中...");
                using var tnCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // Disposal is awaited with no token, so stopping the subsystem is not bounded by
                // tnCts.
                await TTNetFacade.Instance.DisposeAsync().ConfigureAwait(false);
                Logger.Info("[App] TTNet 子系统已关闭");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[App] TTNet DisposeAsync: {ex.Message}");
            }

            // 释放 TTNetIpcBridge 与 TTNetLogger
            try { TTNetIpcBridge.Instance.Dispose(); }
            catch (Exception ex) { Logger.Warning($"[App] TTNetIpcBridge.Dispose: {ex.Message}"); }
            // The TTNet logger is released after the facade and the IPC bridge.
            try { TTNetLogger.Instance.Dispose(); }
            catch (Exception ex) { Logger.Warning($"[App] TTNetLogger.Dispose: {ex.Message}"); }

            // 11. 关闭 FoxBridge WebSocket 服务
            try { await FoxBridgeService.Instance.DisposeAsync().ConfigureAwait(false); }
            catch (Exception ex) { Logger.Warning($"[App] FoxBridgeService.DisposeAsync: {ex.Message}"); }

            // 12. LocMind 本地模型中枢（等待 HTTP 服务停止完成）
            try { await LocMindHost.Instance.ShutdownAsync(); }
            catch (Exception ex) { Logger.Warning($"[App] LocMind 关闭失败（非致命）: {ex.Message}"); }

            // Awaited without ConfigureAwait(false), which makes no difference on this thread-pool
            // task.
            try { await BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.BrinotroTermService.Instance.ShutdownAsync(); }
            catch (Exception ex) { Logger.Warning($"[App] BrinotroTerm 关闭失败（非致命）: {ex.Message}"); }

            // 13. 卡顿检测
            SafeDispose("FreezeDetector", () => FreezeDetector.Instance.Dispose());

            // 14. 释放托盘 UI
            SafeDispose("TrayIconManager", () => TrayIconManager.Instance.Dispose());

            // 15. 释放 Guardian
            SafeDispose("GuardianService", () => GuardianService.Instance.Dispose());

            // 16. 释放 IPC
            SafeDispose("IpcClient", () => IpcClient.Instance.Dispose());

            // 17. 释放 CTL 服务器
            SafeDispose("CtlServer", () => _ctlServer?.Dispose());

            // 18. 释放 CLI 审计日志器
            SafeDispose("CliAuditLogger", () => CliAuditLogger.Instance.Dispose());

            // 19. CLI 状态灯
            SafeDispose("CliLightController", () => CliLightController.Instance.Dispose());

            // 20. 释放 Gateway 集成服务
            SafeDispose("GatewayIntegration", () => GatewayIntegrationService.Instance.Dispose());

            // 21. 释放单实例 Mutex
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex. The empty
                // catch lets Dispose still run.
                _singleInstanceMutex?.ReleaseMutex();
            }
            catch { }
            try
            {
                // Disposing closes this process's handle, and a later launch then sees the mutex
                // as new once no other process holds it.
                _singleInstanceMutex?.Dispose();
                Logger.Debug("[App] Mutex 已释放");
            }
            catch (Exception ex)
            {
                Logger.Debug($"[App] Mutex Dispose 时出错（无害）: {ex.Message}");
            }

            // Logged after all releases, including those that only logged a warning.
            Logger.Info("[App] 所有资源已释放");

            // 22. 根据宿主模式决定是否退出进程
            // Solo mode is true only when CubitBar reported it from HandleHostShutdownAsync
            // without throwing. In that case Shutdown is never called here, so the process keeps
            // running after every service above has been released. With ShutdownMode set to
            // OnExplicitShutdown, the process ends only when something else calls Shutdown.
            if (trayToolSoloMode)
            {
                // 进程保持运行，等待 CubitBar 窗口关闭后退出。
                Logger.Info("[App] TrayTool 已停止（独立运行模式），等待 Cubit.bar 窗口关闭后退出");
            }
            else
            {
                // 通过 UI Dispatcher 调度 Shutdown，保证在 UI 线程上执行。
                Logger.Info("[App] 进程退出");
                // Shutdown is queued on the UI thread and awaited. It raises OnExit, which finds
                // _isShuttingDown already true and only logs.
                await Dispatcher.InvokeAsync(() => Shutdown(0));
            }
        });
    }

    /// <summary>将异常（含 InnerException 递归）格式化为可读诊断字符串。<br/>
    /// 用于窗口打开失败等 UI 报错路径。</summary>
    private static string BuildExceptionMessage(string prefix, Exception ex)
    {
        // The first line is the prefix followed by a full-width colon.
        var sb = new StringBuilder();
        sb.AppendLine(prefix + "：");

        Exception? cur = ex;
        int depth = 0;
        // Walks at most 6 levels, numbered 0 to 5. For example, an InvalidOperationException
        // wrapping an IOException produces "[0] InvalidOperationException: …" then "[1]
        // IOException: …", and anything beyond the sixth level is omitted.
        while (cur is not null && depth < 6)
        {
            sb.AppendLine($"[{depth}] {cur.GetType().Name}: {cur.Message}");
            cur = cur.InnerException;
            depth++;
        }

        // TrimEnd removes the newline left by the last AppendLine, so the message box text has no
        // blank final line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>单块资源释放，捕获异常后继续（不中断整个退出流程）</summary>
    private static void SafeDispose(string name, Action action)
    {
        try
        {
            // Each release runs in its own try, so one throwing service does not stop the ones
            // after it. Success is logged at Debug and failure at Warning with only the message.
            action();
            Logger.Debug($"[App] {name} 已释放");
        }
        catch (Exception ex)
        {
            Logger.Warning($"[App] {name} 释放时出错: {ex.Message}");
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The exit code is logged first, before any teardown starts.
        Logger.Info($"[App] OnExit 触发，ExitCode={e.ApplicationExitCode}");
        // RequestShutdown 调用后立即返回；
        // 实际资源释放在其后台任务中异步完成
        if (!_isShuttingDown)
            RequestShutdown();
        // When OnExit started the teardown above, base.OnExit does not wait for that background
        // task, so the process may end before every release completes.
        base.OnExit(e);
    }

    // ==================================================================
    // 事件处理
    // ==================================================================

    private void OnHotkeyTriggered(object? sender, HotkeyEventArgs args)
    {
        // Every trigger is logged with its id and name before dispatch.
        Logger.Debug($"[App] 热键触发: id={args.Id} name={args.Name}");
        // 冲突标记特殊处理：Name 以 "conflict:" 开头
        if (args.Name.StartsWith("conflict:"))
        {
            // The text after the prefix becomes the action name in the toast. For example,
            // "conflict:OpenSettings" gives "OpenSettings", and the id is not dispatched.
            var actionName = args.Name["conflict:".Length..];
            TrayIconManager.Instance.ShowToast(
                "BRINOTRO",
                L10n.T("toast.hotkey.conflict", actionName),
                System.Windows.Forms.ToolTipIcon.Info,
                3000);
            return;
        }
        // Names without the conflict prefix are dispatched by numeric id only.
        HotkeyService.HandleHotkeyAction(args.Id);
    }

    private void OnIpcStateChanged(IpcConnectionState state)
    {
        // RunState is read once so the logging and the branch below see the same value.
        var runState = AppState.Instance.RunState;
        Logger.Debug($"[App] IPC 状态变化: {state}  RunState={runState}  IpcConnected={AppState.Instance.IpcConnected}");

        // 关闭流程中不处理 IPC 状态变化，防止 IPC 断开覆盖 ShuttingDown
        if (runState == AppRunState.ShuttingDown) return;

        // Only Disconnected and Connected are logged. Any other state value falls through without
        // action.
        switch (state)
        {
            // The disconnect message is logged only in Monitoring or IpcLost. RunState is never
            // changed by this handler, so the guardian keeps its own state.
            case IpcConnectionState.Disconnected:
                // IPC 断开仅影响增强功能，不影响 Guardian 守护
                if (runState == AppRunState.Monitoring || runState == AppRunState.IpcLost)
                    Logger.Info("[App] IPC 通信断开，进程守护继续，增强功能暂时降级");
                break;

            // Nothing beyond a log line happens on connect. Features that depend on IPC check
            // AppState themselves.
            case IpcConnectionState.Connected:
                Logger.Info("[App] IPC 通信就绪（增强功能已激活）");
                break;
        }
    }

    private void OnGuardianEvent(object? sender, GuardianEventArgs e)
    {
        // Every guardian event is logged. Only GaveUp can show a toast.
        Logger.Info($"[App] 守护事件: {e.Type}  attempt={e.Attempt}");

        // The toast requires both GaveUp and the GuardianEvents notification switch. The attempt
        // count is passed into the localized text.
        if (e.Type == GuardianEventType.GaveUp &&
            ConfigurationManager.Instance.Current.Notifications.GuardianEvents)
        {
            TrayIconManager.Instance.ShowToast(
                L10n.T("app.name"),
                L10n.T("toast.guardian.give_up", e.Attempt),
                System.Windows.Forms.ToolTipIcon.Error,
                3000);
        }
    }

    // ==================================================================
    // 启动参数处理
    // ==================================================================

    private void ProcessStartupArgs(string[] args)
    {
        // Option names match case-insensitively, while values keep their case. Options that take a
        // value move i past it. For example, ["--lang","en","--silent"] switches to "en" and then
        // disables notifications. A value option at the end with nothing after it, or an unknown
        // argument, is ignored.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--template" when i + 1 < args.Length:
                    // The template is applied without await, so startup continues while it loads.
                    _ = ConfigurationManager.Instance.ApplyTemplateAsync(args[++i]);
                    break;

                case "--silent":
                    // Goes through UpdateAsync, the same call BrowseAndLaunchUnityAsync uses to
                    // persist settings, so the change is written to configuration rather than held
                    // only for this run.
                    _ = ConfigurationManager.Instance.UpdateAsync(c => c.Notifications.Enabled = false);
                    break;

                case "--skin" when i + 1 < args.Length:
                    // The path is captured for a send 5 seconds later. The skin change is fired
                    // whether or not IPC has connected by then.
                    var skinPath = args[++i];
                    // Unity 就绪后发送皮肤切换（延迟 5s）
                    _ = Task.Delay(5000).ContinueWith(_ =>
                        IpcClient.Instance.Send("skin_change", new SkinChangePayload { Path = skinPath }));
                    break;

                case "--lang" when i + 1 < args.Length:
                    // Runs after LocalizationManager.Initialize, so this language replaces the
                    // configured one for this run.
                    LocalizationManager.Instance.SwitchLanguage(args[++i]);
                    break;
            }
        }
    }

    /// <summary>
    /// Static, because it runs in the second process before any instance state exists.
    /// </summary>
    private static async Task HandleExistingInstanceAsync(string[] args)
    {
        // 转发命令行给已运行实例
        if (args.Length == 0) return;
        // Arguments are joined with single spaces, for example ["--lang","en"] becomes "--lang
        // en".
        var cmdLine = string.Join(" ", args);
        // The reply from the running instance is awaited and written to the console before this
        // process shuts down.
        var result  = await CtlClient.SendAsync(cmdLine, 3000);
        Console.WriteLine(result);
    }
}
