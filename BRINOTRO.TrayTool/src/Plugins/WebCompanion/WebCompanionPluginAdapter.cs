/*
 * Exposes the web companion feature as a plugin that the host can turn on and off. Activation sets
 * the config flags to true and saves them. It then starts the bridge if the kernel is not yet
 * initialized, or mounts the companion on the running kernel. Deactivation suspends the companion
 * and saves the flag as false. The plugin entry's status mirrors AppState through a
 * PropertyChanged subscription made in Initialize, and every entry write is sent through
 * InvokeOnWpfThread because the async paths resume off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BRINOTRO.TrayTool.App;
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Bridge.Web;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Tray;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.WebCompanion;

/// <summary>
/// v2.0 插件化：Web Companion 适配器（对标 SoulHub AssistantPluginAdapter）
///
/// 把 Web Companion 改造为一个与 <c>AssistantPlugin</c> 同构的、
/// 可被 <c>PluginHost</c> 统一管理的常驻型**软插件**：
///
///   1. 生命周期由 PluginHost 统一调度（Activate / Deactivate）；
///   2. 声明 IPluginStatusProvider（主控中心运行状态摘要）与
///      IPluginConfigurable（插件卡片「设置」按钮 → 跳转诊断控制台）；
///   3. 内核级联动：激活时写入 EnableWebCompanion=true，内核未初始化则启动 BRINOTROBridge，
///      否则热挂载 Web Companion；
///      停用时软停，配置层写 EnableWebCompanion=false 并持久化。
///   4. 停用时仅在插件确已激活时暂停监控调度。
///
/// 设计约束：
///   - 有效激活态从 AppState.Instance.WebCompanionEnabled 派生。
///   - 插件实体状态随 AppState 相关属性变化同步。
/// </summary>
internal sealed class WebCompanionPluginAdapter : IPlugin, IPluginStatusProvider,
                                                    IPluginConfigurable, IPluginQuickActions
{
    /// <summary>
    /// Single shared instance; the private constructor keeps callers from creating others.
    /// </summary>
    public static readonly WebCompanionPluginAdapter Instance = new();

    /// <summary>
    /// Stays null until Initialize runs, and every entry update returns early while it is null.
    /// </summary>
    private PluginEntry? _entry;

    private WebCompanionPluginAdapter() { }

    /// <summary>由 PluginHost 在 Register 时注入内部状态对象引用（供托盘菜单实时绑定）。</summary>
    internal void Initialize(PluginEntry entry)
    {
        // The entry is assigned before subscribing and before the first sync, so the cold-start
        // sync has a target to write to.
        _entry = entry;
        // 监听内核级联动：AppState 的相关属性变化 → 同步插件实体状态
        AppState.Instance.PropertyChanged += OnAppStateChanged;
        // 冷启动：按当前 AppState 同步一次插件实体状态
        SyncEntryFromAppState();
    }

    // ---- IPlugin ----
    /// <summary>有效激活态 = AppState.WebCompanionEnabled。
    /// 内核是否就绪由 BridgeState 单独表达；配置层开关由 Current.Agent.EnableWebCompanion 单独表达。</summary>
    public bool IsActivated => AppState.Instance.WebCompanionEnabled;

    /// <summary>激活流程：写入配置 EnableWebCompanion=true（必要时同步 EnableAgentRuntime=true）并保存 →
    /// (内核已初始化 ? BRINOTROKernelBootstrap.EnsureWebCompanionAsync() : BRINOTROBridge.InitializeAsync())
    /// → 以 <see cref="IsActivated"/> 判定成功并更新插件实体 Status。</summary>
    public async Task ActivateAsync()
    {
        // Returns at once when the companion is already running, so nothing is saved or started
        // again.
        if (IsActivated) return;

        try
        {
            // 配置层：写入 EnableWebCompanion，并同步点亮旧开关 EnableAgentRuntime
            var cfgMgr = ConfigurationManager.Instance;
            var current = cfgMgr.Current;
            // Creates the agent section when it is missing, so the flag writes below always have
            // an object to land on.
            current.Agent ??= new AgentConfig();
            current.Agent.EnableWebCompanion = true;
            if (!current.Agent.EnableAgentRuntime)
            {
                current.Agent.EnableAgentRuntime = true;
                Logger.Info(
                    "[WebCompanionPlugin] EnableAgentRuntime=false → true（激活联动写入）",
                    "ActivateAsync");
            }
            // ConfigureAwait(false) lets the rest of the method continue on a pool thread, which
            // is why entry updates go through the dispatcher.
            await cfgMgr.SaveAsync().ConfigureAwait(false);

            // 内核尚未初始化 → 热启动 BRINOTROBridge；
            // 已就绪时直接挂载网页助手即可。
            if (!BRINOTROKernelBootstrap.Instance.IsInitialized)
            {
                Logger.Info(
                    "[WebCompanionPlugin] Bridge 未初始化 → 热启动 BRINOTROBridge…",
                    "ActivateAsync");
                await BRINOTROBridge.Instance.InitializeAsync().ConfigureAwait(false);
            }
            else
            {
                Logger.Info(
                    "[WebCompanionPlugin] Bridge 已就绪 → 热挂载 Web Companion…",
                    "ActivateAsync");
                await BRINOTROKernelBootstrap.Instance.EnsureWebCompanionAsync().ConfigureAwait(false);
            }

            // 以 AppState 真值为单一判据（WebCompanionEnabled == 插件实体 Active）
            if (!IsActivated)
            {
                // The error text depends on BridgeState: InitFailed gets the gateway hint, and any
                // other state gets the generic mount message.
                var reason = AppState.Instance.BridgeState == Core.BridgeState.InitFailed
                    ? "Bridge 初始化失败（请在诊断控制台 Tab B 查看根因，常见：AI 网关未配置）"
                    : "Web Companion 挂载未完成，请查看日志";
                SetEntryError(reason);
                // Returns before SyncEntryFromAppState so the Error status just set is not
                // replaced.
                return;
            }

            SyncEntryFromAppState();
            Logger.Info("[WebCompanionPlugin] 激活完成 ✅", "ActivateAsync");
        }
        catch (Exception ex)
        {
            // A failure in saving, init or mounting ends in Error with the exception message,
            // while the flags already saved stay true.
            Logger.Warning($"[WebCompanionPlugin] 激活异常: {ex.Message}", "ActivateAsync");
            SetEntryError(ex.Message);
        }
    }

    /// <summary>停用 = 软停：插件已激活时暂停网页助手运行态，
    /// 设 EnableWebCompanion=false 并持久化，完全卸载留待下次启动。</summary>
    public async Task DeactivateAsync()
    {
        try
        {
            // 软停插件级运行态，仅当插件确已激活
            if (IsActivated)
            {
                // Suspend runs only while the companion is running, but the config write and the
                // Inactive status below happen either way.
                await BRINOTROKernelBootstrap.Instance.SuspendWebCompanionAsync().ConfigureAwait(false);
            }

            // 配置层：直接将配置层开关置为 false 并持久化
            var cfgMgr = ConfigurationManager.Instance;
            var current = cfgMgr.Current;
            // When the agent section is missing, nothing is saved, and SyncEntryFromAppState
            // already treats a missing section as disabled.
            if (current.Agent != null)
            {
                current.Agent.EnableWebCompanion = false;
                await cfgMgr.SaveAsync().ConfigureAwait(false);
            }

            // Sets Inactive directly and clears LastError, without going through the
            // transitional-state guard in SyncEntryFromAppState.
            InvokeOnWpfThread(() =>
            {
                if (_entry is null) return;
                _entry.Status = PluginStatus.Inactive;
                _entry.StatusSummary = "已软停用 · 完全卸载将在下次启动生效";
                _entry.LastError = null;
            });
            Logger.Info("[WebCompanionPlugin] 停用完成（软停 + 配置持久化）", "DeactivateAsync");
        }
        catch (Exception ex)
        {
            // Failures are only logged, so if suspend or save throws, the entry keeps whatever
            // status it had.
            Logger.Warning($"[WebCompanionPlugin] 停用异常: {ex.Message}", "DeactivateAsync");
        }
    }

    /// <summary>
    /// Opens the same assistant settings tab as OpenConfigWindow, and does nothing if the current
    /// application is not a BRINOTROTrayApp.
    /// </summary>
    public void OpenWindow()
    {
        // 复用诊断控制台（「智能助手」Tab），与 SoulHub 同源
        (System.Windows.Application.Current as BRINOTROTrayApp)?.OpenSettingsTab("assistant");
    }

    // ---- IPluginStatusProvider（主控中心实时状态语义化）----
    public string? GetStatusSummary()
    {
        // A null result tells the caller there is no summary to show while the plugin is inactive.
        if (!IsActivated) return null;
        return BuildStatusSummary();
    }

    /// <summary>
    /// The array is rebuilt on every call from live state. The CDP port falls back to 9222 when the
    /// Rpa section is null or its port is not positive, because the lifted comparison is then
    /// false.
    /// </summary>
    public IReadOnlyList<string> GetStatusDetails() => new[]
    {
        $"Bridge 状态：{AppState.Instance.BridgeState}",
        $"监控任务：{AppState.Instance.TotalCronTaskCount} 个活跃",
        $"McpFOX：{(AppState.Instance.McpFoxAvailable ? "已连接 " + AppState.Instance.McpFoxVersion : "未连接")}",
        $"CDP 调试端口：{(ConfigurationManager.Instance.Current.Rpa?.CdpPort > 0 ? ConfigurationManager.Instance.Current.Rpa!.CdpPort : 9222)}（用「启动调试浏览器」一键拉起）",
        $"Cron 调度：{(WebCronScheduler.Instance.IsSuspended ? "已暂停" : "运行中")}",
    };

    // ---- IPluginConfigurable ----
    public bool CanConfigureWhileActive => true;
    public void OpenConfigWindow()
    {
        // 复用诊断控制台（「智能助手」Tab）
        (System.Windows.Application.Current as BRINOTROTrayApp)?.OpenSettingsTab("assistant");
    }

    // ---- IPluginQuickActions ----
    public IReadOnlyList<PluginQuickAction> GetQuickActions() => new[]
    {
        new PluginQuickAction("启动调试浏览器", "🌐",
            () => LaunchDebugBrowser(),
            () => true),
        new PluginQuickAction("添加监控任务", "＋",
            () => (System.Windows.Application.Current as BRINOTROTrayApp)?.OpenCronTaskDialog(),
            () => IsActivated),
        new PluginQuickAction("打开 RPA 诊断", "🩺",
            () => (System.Windows.Application.Current as BRINOTROTrayApp)?.OpenDiagnostics(),
            () => true),
    };

    /// <summary>AppState 属性变化 → 关键字段变化时同步插件实体状态。</summary>
    private void OnAppStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four properties trigger a resync. Changes to the config flag alone reach the
        // entry only through these events or through the explicit calls in Activate and
        // Deactivate.
        switch (e.PropertyName)
        {
            case nameof(AppState.WebCompanionEnabled):
            case nameof(AppState.BridgeState):
            case nameof(AppState.TotalCronTaskCount):
            case nameof(AppState.McpFoxAvailable):
                SyncEntryFromAppState();
                break;
        }
    }

    /// <summary>主控中心实时状态同源：
    /// WebCompanionEnabled→Active(<see cref="BuildStatusSummary"/>)、配置未开→Inactive、
    /// Initializing→Activating、InitFailed→Error、其余→Inactive；
    /// Activating/Deactivating 过渡态不被 Inactive 覆盖。</summary>
    private void SyncEntryFromAppState()
    {
        if (_entry is null) return;
        var s = AppState.Instance;
        var configEnabled = ConfigurationManager.Instance.Current.Agent?.EnableWebCompanion ?? false;
        // Order matters: the runtime flag wins over everything, and a config flag that is off
        // forces Inactive even when the bridge failed. For example, with WebCompanionEnabled
        // false, the config on and BridgeState InitFailed, the result is Error with a null summary
        // and the bridge error text.
        var status = s.WebCompanionEnabled ? PluginStatus.Active
                   : !configEnabled ? PluginStatus.Inactive
                   : s.BridgeState == Core.BridgeState.Initializing ? PluginStatus.Activating
                   : s.BridgeState == Core.BridgeState.InitFailed ? PluginStatus.Error
                   : PluginStatus.Inactive;
        var summary = status == PluginStatus.Active ? BuildStatusSummary() : null;
        string? error = status == PluginStatus.Error ? "Bridge 初始化失败（诊断控制台 Tab B 可查看根因）" : null;
        InvokeOnWpfThread(() =>
        {
            // The check is repeated because the action may run later on the dispatcher.
            if (_entry is null) return;
            // 避免覆盖 Activating/Deactivating 过渡态
            if ((_entry.Status == PluginStatus.Activating ||
                 _entry.Status == PluginStatus.Deactivating) &&
                status == PluginStatus.Inactive)
                return;
            // A computed Active, Activating or Error overwrites a transitional status; only
            // Inactive is blocked. Inactive and Activating leave the previous LastError in place.
            _entry.Status = status;
            _entry.StatusSummary = summary;
            // 仅 Error 覆盖 LastError，Active 清 null
            if (error is not null) _entry.LastError = error;
            else if (status == PluginStatus.Active) _entry.LastError = null;
        });
    }

    /// <summary>副标题：监控任务数前置 + McpFOX 连接状态。</summary>
    private static string BuildStatusSummary()
    {
        // Reads the same AppState fields whose changes trigger a resync, so the subtitle updates
        // whenever they change.
        var s = AppState.Instance;
        int tasks = s.TotalCronTaskCount;
        var mcpHint = s.McpFoxAvailable ? "McpFOX 已连接" : "McpFOX 未连接";
        // With 3 tasks and McpFOX connected this gives "3 个监控任务运行中 · McpFOX 已连接". A count of zero
        // or less gives the "就绪" form.
        return tasks <= 0 ? $"就绪 · {mcpHint}" : $"{tasks} 个监控任务运行中 · {mcpHint}";
    }

    /// <summary>激活失败 → 错误态 Status + LastError。</summary>
    private void SetEntryError(string message)
    {
        InvokeOnWpfThread(() =>
        {
            if (_entry is null) return;
            // StatusSummary is left as it was; only Status and LastError change.
            _entry.Status = PluginStatus.Error;
            _entry.LastError = message;
        });
    }

    /// <summary>一键启动调试浏览器：后台调用 BrowserDebugLauncher，结果走 Toast。</summary>
    private void LaunchDebugBrowser()
    {
        // Runs on the thread pool so the quick action returns immediately. An exception skips the
        // result toast and is only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                var rpa = ConfigurationManager.Instance.Current.Rpa;
                // A null Rpa section makes the lifted comparison false, so port 9222 is used.
                var port = rpa?.CdpPort > 0 ? rpa.CdpPort : 9222;
                // A missing or empty host falls back to the loopback address.
                var host = !string.IsNullOrEmpty(rpa?.CdpHost) ? rpa!.CdpHost : "127.0.0.1";
                ShowToast("正在准备调试浏览器…");
                var outcome = await Bridge.Rpa.BrowserDebugLauncher
                    .EnsureDebugBrowserAsync(port, host)
                    .ConfigureAwait(false);
                ShowToast(outcome.Message);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[WebCompanionPlugin] 启动调试浏览器失败: {ex.Message}",
                    nameof(LaunchDebugBrowser));
            }
        });
    }

    /// <summary>将 WPF UI 更新调度到 Dispatcher 线程。</summary>
    private static void InvokeOnWpfThread(Action action)
    {
        // With no running Application there is no dispatcher, and the update is dropped.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Updates arriving during dispatcher shutdown are dropped silently instead of being
        // queued.
        if (dispatcher is null || dispatcher.HasShutdownStarted) return;
        // On the UI thread the action runs inline. Otherwise it is queued asynchronously at
        // DataBind priority, so the caller does not wait for it.
        if (dispatcher.CheckAccess()) action();
        else dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.DataBind);
    }

    /// <summary>托盘 Toast。</summary>
    private static void ShowToast(string message)
    {
        // Any exception from the tray toast is swallowed, so a toast failure never interrupts the
        // browser launch flow.
        try
        {
            TrayIconManager.Instance.ShowToast("网页助手", message,
                System.Windows.Forms.ToolTipIcon.Info, 2500);
        }
        catch { }
    }
}
