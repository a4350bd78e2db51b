/*
 * Adapts the FoxBridgeService singleton to the host's plugin contracts: activation, deactivation,
 * status text, configuration and tray quick actions. Calls through IPlugin reach the explicit
 * ActivateAsync, which saves the enabled flag, starts the service and can show a failure dialog.
 * Calls on the concrete type reach the public ActivateAsync, which only starts the service.
 * Service status changes arrive in OnFoxBridgeStatusChanged, are mapped to plugin states and are
 * then marshalled to the WPF thread before they touch the PluginEntry stored by Initialize. The
 * status window and the config window share one lazily built panel.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.FoxBridge;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.UI.PluginCenter;
using System.Windows;

namespace BRINOTRO.TrayTool.Plugins.FoxBridge
{
    /// <summary>
    /// FoxBridge 插件适配器 - 将 FoxBridgeService 包装为符合 IPlugin 接口和 TrayPlugin 契约的插件
    /// 主窗口仅查询摘要（<see cref="GetStatusSummary"/>），详细信息通知详情窗等待用户读取
    /// </summary>
    internal sealed class FoxBridgePluginAdapter : IPlugin, IPluginStatusProvider, IPluginConfigurable, IPluginQuickActions
    {
        /// <summary>
        /// This is the only instance, because the constructor is private.
        /// </summary>
        public static readonly FoxBridgePluginAdapter Instance = new();

        /// <summary>
        /// This stays null until Initialize runs. Every write checks it for null, so status updates
        /// that arrive before wiring are dropped.
        /// </summary>
        private PluginEntry? _entry;
        /// <summary>
        /// OpenWindow and OpenConfigWindow share this panel. EnsureStatusPanel replaces it whenever
        /// it is null or not loaded.
        /// </summary>
        private BRINOTRO.TrayTool.UI.PluginCenter.FoxBridgeStatusPanel? _statusPanel;

        private FoxBridgePluginAdapter() { }
		
		/// <summary>
        /// Called by PluginEntry.FromPlugin to wire the status change callback.
        /// </summary>
        internal void Initialize(PluginEntry entry)
        {
            _entry = entry;
        }

        // ------------------------------------------------------------------ //
        // IPlugin 实现
        // ------------------------------------------------------------------ //
        
        public bool IsActivated => FoxBridgeService.Instance.IsStarted;

        /// <summary>
        /// This runs only when the caller holds the concrete adapter type. Because
        /// IPlugin.ActivateAsync is implemented explicitly, calls through the interface bypass this
        /// method.
        /// </summary>
        public async Task ActivateAsync()
        {
            // TrayPlugin/PluginManager 的开启路径：禁止任何弹窗（App 未启动时会触发 TaskDialog 崩溃）。
            await ActivateCoreAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// This explicit implementation wins whenever the adapter is used as IPlugin, so interface
        /// callers always get the interactive path.
        /// </summary>
        async Task IPlugin.ActivateAsync()
        {
            // 设置窗「用户手动启动插件」：允许启动失败后弹窗。
            await ActivateInteractiveAsync().ConfigureAwait(false);
        }

        private async Task ActivateCoreAsync()
        {
            var service = FoxBridgeService.Instance;

            // 注册状态变更回调 — 托盘通知时序交由 PluginEntry.Status 单一来源驱动
            service.StatusChangedCallback = OnFoxBridgeStatusChanged;

            // The callback must be set before starting, so status changes raised during startup
            // already reach the PluginEntry.
            await service.StartAsync(ConfigurationManager.Instance).ConfigureAwait(false);

            // StartAsync 内部异常会被捕获并转为 FoxBridgeStatus.Error，这里把错误同步到 PluginEntry
            // 让托盘通知预览里能看到具体原因而不是空白。
            if (!IsActivated && _entry != null)
            {
                var summary = service.Reporter.GetStatusSummary();
                // An empty ErrorMessage counts as missing and is replaced by the generic
                // start-failure text.
                var errMsg = summary.ErrorMessage.Length > 0
                    ? summary.ErrorMessage
                    : "FoxBridge 服务启动失败，请检查端口或日志";
                InvokeOnWpfThread(() =>
                {
                    // This fills LastError only when it is empty, so a more specific message
                    // already written, for example by ApplyStatusToEntry, is not overwritten.
                    if (_entry?.LastError == null)
                    {
                        _entry.LastError = errMsg;
                    }
                });
            }
        }

        /// <summary>
        /// 用户在设置/管理器中手动开启本插件（与托盘「精简」、<see cref="ActivateCoreAsync"/> 区分）。
        /// 行为：
        /// <list type="bullet">
        ///   <item>在启动前把 <b>foxBridge.enabled</b> 同步为 true 并持久化，
        ///         让下次进程启动的自动激活路径（PluginManager.InitializeAsync）能够生效。</item>
        ///   <item>在启动失败后弹出「启动失败 — 详情与操作」对话框，并把操作指引
        ///         写进详细的错误内容（具体原因 + 通信机制 + 修复步骤）。</item>
        /// </list>
        /// </summary>
        private async Task ActivateInteractiveAsync()
        {
            // If the service is already running, nothing happens: the flag is not saved and the
            // service is not started again.
            if (IsActivated)
            {
                return;
            }

            // This runs before the start. It swallows its own failures, so the start below always
            // proceeds.
            await PersistEnabledTrueAsync().ConfigureAwait(false);
            await ActivateCoreAsync().ConfigureAwait(false);

            // The service's own state decides whether the start failed, because ActivateCoreAsync
            // does not throw on failure.
            if (!IsActivated)
            {
                await ShowActivationFailureDialogAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 用户手动启动时，把 <c>foxBridge.enabled = true</c> 落盘，使下次进程启动的自动激活生效。
        /// 失败仅记录日志，不影响本次启动（<see cref="FoxBridgeService.StartAsync"/> 已独立读取内存配置）。
        /// </summary>
        private static async Task PersistEnabledTrueAsync()
        {
            try
            {
                var config = ConfigurationManager.Instance;
                var fb = config.Current.FoxBridge;
                // A write happens only when the FoxBridge section exists and is disabled. A
                // missing section or an already enabled flag leaves the file untouched.
                if (fb != null && !fb.Enabled)
                {
                    fb.Enabled = true;
                    await config.SaveAsync().ConfigureAwait(false);
                    Logger.Info("[FoxBridge] 用户显式开启插件，已持久化 foxBridge.enabled=true", "PersistEnabledTrueAsync");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"[FoxBridge] 持久化 foxBridge.enabled 失败（非致命）: {ex.Message}", "PersistEnabledTrueAsync");
            }
        }

        /// <summary>
        /// 启动失败后弹出详细对话框。
        /// 仅在 WPF 已启动（<see cref="System.Windows.Application.Current"/> 非空且 Dispatcher 未关闭）
        /// 时弹窗，避免在 UI 未就绪阶段触发 <see cref="System.Windows.Application"/> 竞态。
        /// 弹窗包含：
        ///   1) 失败的具体原因（来自 FoxBridge 状态摘要的 ErrorMessage）
        ///   2) 与 Chrome 扩展的通信机制（Native Messaging / 命名管道 / HTTP MCP）
        ///   3) 修复指引（重新注册原生主机 / 修改端口 / 在 Chrome 商店更新扩展等）
        /// </summary>
        private async Task ShowActivationFailureDialogAsync()
        {
            var app = System.Windows.Application.Current;
            // Without a live, non-closing dispatcher there is nowhere to show a dialog, so the
            // failure is only recorded by ActivateCoreAsync.
            if (app?.Dispatcher == null || app.Dispatcher.HasShutdownStarted)
                return;

            // 原因：直接从 Reporter 读取，绕过 StatusChangedCallback 的时序竞态
            var summary = FoxBridgeService.Instance.Reporter.GetStatusSummary();
            var rawError = summary.ErrorMessage.Length > 0
                ? summary.ErrorMessage
                : "未知错误（详见日志）";

            var report = BuildFailureReport(rawError);

            // The message box runs on the dispatcher thread, and awaiting the operation's Task
            // yields true only when the user clicks Yes.
            var openConfig = await app.Dispatcher.InvokeAsync(() =>
                MessageBox.Show(report, "FoxBridge — 启动失败",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes).Task.ConfigureAwait(false);

            if (openConfig)
            {
                // OpenConfigWindow marshals itself to the UI thread, so calling it from this
                // continuation's thread is fine.
                OpenConfigWindow();
            }
        }

        /// <summary>构造失败详情报告（具体原因 + 通信机制 + 操作指南）。</summary>
        private static string BuildFailureReport(string rawError)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("FoxBridge 启动失败，以下是具体原因与修复指南。");
            sb.AppendLine();
            sb.AppendLine($"【失败原因】{rawError}");
            sb.AppendLine();
            sb.AppendLine("【与 Chrome 扩展的通讯机制】");
            sb.AppendLine("FoxBridge 依托 Chrome Native Messaging 协议与 McpFOX 扩展协作：");
            sb.AppendLine("  1. Chrome 侧 McpFOX 扩展通过原生消息主机 com.mcpfox.bridge");
            sb.AppendLine("     （注册表指向 TrayTool）建立持久通道；");
            sb.AppendLine("  2. TrayTool 主实例以命名管道 fox-bridge-ipc 接收中继帧，");
            // The port is read when the report is built, so it shows the port the service is bound
            // to at that moment.
            sb.AppendLine($"     并在 127.0.0.1:{FoxBridgeService.Instance.BoundPort} 提供 HTTP MCP 端点（/mcp）供 AI 客户端调用；");
            sb.AppendLine("  3. 任一环节缺失（扩展未安装 / 主机未注册 / 端口被占用）都会导致链路不通。");
            sb.AppendLine();
            sb.AppendLine("【操作指南】");
            // The guidance block is chosen from the error text; see AppendGuidance.
            AppendGuidance(sb, rawError);
            sb.AppendLine();
            // This is the roaming AppData path. It is only printed in the report, not opened.
            string ctx = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BRINOTRO", "TrayTool", "traytool.log");
            sb.AppendLine("点击「是」打开 FoxBridge 配置面板进行修改。");
            sb.AppendLine("完整日志："+ ctx +"");
            return sb.ToString();
            
        }

        /// <summary>根据错误文本追加差异化的修复建议。</summary>
        private static void AppendGuidance(System.Text.StringBuilder sb, string rawError)
        {
            // The text is not lowercased; matching ignores case through OrdinalIgnoreCase. A null
            // error becomes empty and falls through to the general steps.
            var lower = rawError ?? "";
            // The extension check runs first, so an error mentioning both "extension" and "port"
            // gets only the extension guidance.
            if (lower.Contains("扩展ID", StringComparison.OrdinalIgnoreCase)
                || lower.Contains("extension", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("▸ 扩展 ID 未配置或无效（最常见的首次使用问题）：");
                sb.AppendLine("  1. 打开 Chrome，地址栏输入 chrome://extensions；");
                sb.AppendLine("  2. 开启右上角「开发者模式」，找到 McpFOX 扩展卡片；");
                sb.AppendLine("  3. 复制卡片上的 32 位扩展 ID；");
                sb.AppendLine("  4. 粘贴到 FoxBridge 配置面板的「扩展 ID」输入框并保存；");
                sb.AppendLine("  5. 点击「重新注册原生主机」，然后重新开启本插件。");
                return;
            }
            // Any one of these keywords selects the port guidance. For example, "bind failed"
            // matches "bind".
            if (lower.Contains("端口", StringComparison.OrdinalIgnoreCase)
                || lower.Contains("port", StringComparison.OrdinalIgnoreCase)
                || lower.Contains("bind", StringComparison.OrdinalIgnoreCase)
                || lower.Contains("conflict", StringComparison.OrdinalIgnoreCase)
                || lower.Contains("占用", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("▸ HTTP 端口不可用：");
                sb.AppendLine("  1. FoxBridge 会自动尝试备用端口（+1/+2/+3）；全部失败说明端口段被占用；");
                sb.AppendLine("  2. 在配置面板修改「端口」为其他值（默认 7431）后重试；");
                sb.AppendLine("  3. 或以管理员运行 netstat -ano | findstr 7431 查看占用进程。");
                return;
            }
            // This is the fallback when no keyword matched.
            sb.AppendLine("▸ 通用排查步骤：");
            sb.AppendLine("  1. 确认 Chrome 已安装并启用 McpFOX 扩展；");
            sb.AppendLine("  2. 打开 FoxBridge 配置面板，检查端口与扩展 ID 设置；");
            sb.AppendLine("  3. 点击「重新注册原生主机」刷新注册表与清单文件；");
            sb.AppendLine("  4. 重新开启本插件；若仍失败，请将日志提交给技术支持。");
        }
		
        /// <summary>
        /// This returns early when the service is not started, leaving the entry as it is.
        /// </summary>
        public async Task DeactivateAsync()
        {
            if (!IsActivated) return;
            // The callback is detached before stopping, so this adapter stops receiving changes
            // through it. The entry is reset by hand below instead.
            FoxBridgeService.Instance.StatusChangedCallback = null;
            await FoxBridgeService.Instance.StopAsync().ConfigureAwait(false);

            InvokeOnWpfThread(() =>
            {
                if (_entry != null)
                {
                    // Status and summary are cleared directly, because no status callback remains
                    // to report the stop.
                    _entry.Status = PluginStatus.Inactive;
                    _entry.StatusSummary = null;
                }
            });
        }

        public void OpenWindow()
        {
            // Off the UI thread, the method re-invokes itself through the dispatcher. With no live
            // application, InvokeOnWpfThread drops the call and no window opens.
            if (!IsOnWpfThread())
            {
                InvokeOnWpfThread(OpenWindow);
                return;
            }
            EnsureStatusPanel();
            // A visible panel is only brought forward; calling Show again is not needed.
            if (_statusPanel.IsVisible) { _statusPanel.Activate(); return; }
            _statusPanel.Show();
            _statusPanel.Activate();
        }

        // ------------------------------------------------------------------ //
        // IPluginStatusProvider 实现
        // ------------------------------------------------------------------ //

        public string? GetStatusSummary()
        {
            // A stopped service gives no summary. BuildStatusSummary also returns null for states
            // it has no text for, such as Error.
            if (!IsActivated) return null;
            return BuildStatusSummary(
                FoxBridgeService.Instance.Status,
                FoxBridgeService.Instance.BoundPort);
        }

        /// <summary>
        /// 提供给详细窗口渲染的环境信息列表
        /// </summary>
        public IReadOnlyList<string> GetStatusDetails()
        {
            var svc = FoxBridgeService.Instance;
            var summary = svc.Reporter.GetStatusSummary();
            // This returns five lines. The hh format shows only the hours component, so 90061
            // seconds (one day plus 1:01:01) prints as 01:01:01.
            return
            [
                $"HTTP 端点：http://127.0.0.1:{svc.BoundPort}/mcp",
                "Chrome 扩展：" + (svc.Status == FoxBridgeStatus.Connected ? "已连接" : "未连接"),
                "认证状态：" + (ConfigurationManager.Instance.Current.FoxBridge?.Auth.Enabled == true ? "Bearer 已启用" : "未启用"),
                $"工具调用：{summary.ToolCallCount} 次（成功 {summary.ToolSuccessCount}，失败 {summary.ToolFailCount}）",
                $"在线时长：{TimeSpan.FromSeconds(summary.UptimeSeconds):hh\\:mm\\:ss}",
            ];
        }

        /// <summary>
        /// FoxBridge 的配置属于 JSON 热更新范畴（端口/认证/扩展ID 均在运行中生效，无需重启），
        /// 因此「启停配置互斥」不适用于本插件——运行中也允许打开配置页全局编辑。
        /// 后端是否对高危操作按启停状态熔断由各自实现负责，与前端"不上锁"无关。
        /// </summary>
        public bool CanConfigureWhileActive => true;

        public void OpenConfigWindow()
        {
            if (!IsOnWpfThread()) { InvokeOnWpfThread(OpenConfigWindow); return; }
            EnsureStatusPanel();
            // The config tab is selected before the panel is shown or activated, so the panel
            // opens on that tab.
            _statusPanel.ShowConfigTab();
            if (!_statusPanel.IsVisible) _statusPanel.Show();
            _statusPanel.Activate();
        }

        // ---------------------------------------------------------------- //
        // IPluginQuickActions 实现 —— 托盘 popup 中插件行的快捷动作
        // 重启/复制端点/复制 Token 等从插件行直接浮现，不进设置菜单
        // ---------------------------------------------------------------- //

        public IReadOnlyList<PluginQuickAction> GetQuickActions()
        {
            // Each action pairs a label and glyph with a delegate and a predicate that reads live
            // service and config state. The token action also requires auth to be enabled and the
            // token to be non-empty.
            return new[]
            {
                new PluginQuickAction("重启服务", "↺",
                    () => System.Threading.Tasks.Task.Run(() => FoxBridgeService.Instance.RestartAsync()),
                    () => FoxBridgeService.Instance.IsStarted),
                new PluginQuickAction("复制接入地址", "⎘", CopyEndpointUrl,
                    () => FoxBridgeService.Instance.IsStarted && FoxBridgeService.Instance.BoundPort > 0),
                new PluginQuickAction("复制 Auth Token", "🔑", CopyAuthToken,
                    () => FoxBridgeService.Instance.IsStarted
                          && ConfigurationManager.Instance.Current.FoxBridge?.Auth.Enabled == true
                          && !string.IsNullOrEmpty(ConfigurationManager.Instance.Current.FoxBridge?.Auth.Token)),
            };
        }

        // ------------------------------------------------------------------ //
        // FoxBridgeService 状态变更回调
        // ------------------------------------------------------------------ //

        private void OnFoxBridgeStatusChanged(FoxBridgeStatus fbStatus)
        {
            // Before Initialize there is no entry, so the update is discarded.
            if (_entry == null) return;

            // Mapping and summary text are computed on the callback's thread; only the write to
            // the entry is moved to the UI thread.
            var pluginStatus = MapToPluginStatus(fbStatus);
            var summary = BuildStatusSummary(fbStatus,
                FoxBridgeService.Instance.BoundPort);

            // 错误状态要把详情写进 LastError，方便托盘预览时直接看到原因；
            // 推到 UI 线程再触碰 PluginEntry，避免与 WPF Binding / UI 事件驱动并发读写。
            string? errorMsg = fbStatus == FoxBridgeStatus.Error
                ? (FoxBridgeService.Instance.Reporter.GetStatusSummary().ErrorMessage is { Length: > 0 } em
                    ? em
                    : "FoxBridge 错误")
                : null;

            // The entry is written asynchronously, so ApplyStatusToEntry checks _entry again when
            // it runs.
            InvokeOnWpfThread(() => ApplyStatusToEntry(pluginStatus, summary, errorMsg));
        }

        /// <summary>在 WPF 线程上将状态写入 PluginEntry。</summary>
        private void ApplyStatusToEntry(PluginStatus pluginStatus, string? summary, string? error)
        {
            // The entry is re-checked because this may run later than the callback that queued it.
            if (_entry == null) return;

            _entry.Status = pluginStatus;
            _entry.StatusSummary = summary;
            // An error message always overwrites LastError. Active clears it. Any other status,
            // such as Activating, leaves the previous message in place.
            if (error != null)
            {
                _entry.LastError = error;
            }
            // 启动成功则清空之前可能残留的启动失败信息，避免状态面板读到陈旧 LastError
            else if (pluginStatus == PluginStatus.Active)
            {
                _entry.LastError = null;
            }
        }

        // ------------------------------------------------------------------ //
        // 工具方法
        // ------------------------------------------------------------------ //

        /// <summary>如果当前线程不是 WPF 线程，以 DataBind 优先级异步封送到主线程</summary>
        private static void InvokeOnWpfThread(Action action)
        {
            // With no application or a dispatcher that is shutting down, the action is silently
            // dropped.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted) return;
            // On the UI thread the action runs synchronously. Otherwise it is queued at DataBind
            // priority and not awaited.
            if (dispatcher.CheckAccess()) action();
            else dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.DataBind);
        }

        /// <summary>
        /// This is false when no application exists, which sends callers into InvokeOnWpfThread,
        /// where the call is then dropped.
        /// </summary>
        private static bool IsOnWpfThread() => System.Windows.Application.Current?.Dispatcher?.CheckAccess() == true;

        /// <summary>
        /// WaitingForChrome and SwAsleep both count as Active, since the service is running even
        /// without a live extension. Unlisted values fall back to Inactive.
        /// </summary>
        private static PluginStatus MapToPluginStatus(FoxBridgeStatus fbStatus) => fbStatus switch
        {
            FoxBridgeStatus.Starting          => PluginStatus.Activating,
            FoxBridgeStatus.WaitingForChrome  => PluginStatus.Active,
            FoxBridgeStatus.Connected         => PluginStatus.Active,
            FoxBridgeStatus.SwAsleep          => PluginStatus.Active,
            FoxBridgeStatus.Error             => PluginStatus.Error,
            FoxBridgeStatus.Stopping          => PluginStatus.Deactivating,
            FoxBridgeStatus.Disabled          => PluginStatus.Inactive,
            _                                 => PluginStatus.Inactive,
        };

        /// <summary>
        /// 生成状态摘要文本。
        /// </summary>
        private static string? BuildStatusSummary(FoxBridgeStatus fbStatus, int port) => fbStatus switch
        {
            FoxBridgeStatus.WaitingForChrome => "等待 Chrome McpFOX 扩展连接…",
            FoxBridgeStatus.Connected        => $"McpFOX 已连接 · HTTP 127.0.0.1:{port}",
            FoxBridgeStatus.SwAsleep         => "SW 休眠，请求缓冲中…",
            FoxBridgeStatus.Starting         => null,
            FoxBridgeStatus.Stopping         => null,
            _                                => null,
        };

        private void EnsureStatusPanel()
        {
            // A panel that was never shown, or has been closed, reports IsLoaded as false and is
            // rebuilt; a closed WPF window cannot be shown again.
            if (_statusPanel == null || !_statusPanel.IsLoaded)
            {
                _statusPanel = new BRINOTRO.TrayTool.UI.PluginCenter.FoxBridgeStatusPanel();
            }
        }

        // ------------------------------------------------------------------ //
        // 快捷动作的实际执行体（仅在 WPF 线程被 GetQuickActions 的 action 调用）
        // ------------------------------------------------------------------ //

        /// <summary>把 FoxBridge 的 MCP 接入地址写进剪贴板，方便粘到 Claude Desktop/Code 等客户端。</summary>
        private static void CopyEndpointUrl()
        {
            try
            {
                // The quick-action predicate requires BoundPort to be greater than 0 before this
                // is offered.
                var endpoint = $"http://127.0.0.1:{FoxBridgeService.Instance.BoundPort}/mcp";
                // Clipboard access can throw, for example when another process holds the
                // clipboard; that is caught below and logged at debug level.
                System.Windows.Clipboard.SetText(endpoint);
                ShowToast($"接入地址已复制  {endpoint}");
            }
            catch (Exception ex) { Logger.Debug($"[FoxBridge] 复制接入地址失败: {ex.Message}",
                "CopyEndpointUrl"); }
        }

        /// <summary>把 Auth Token 写进剪贴板，并在 30 秒后自动清除（若仍是同一份，防泄漏）。</summary>
        private static void CopyAuthToken()
        {
            try
            {
                var token = ConfigurationManager.Instance.Current.FoxBridge?.Auth.Token;
                // With no token, nothing is copied and no toast appears.
                if (string.IsNullOrEmpty(token)) return;
                System.Windows.Clipboard.SetText(token);
                ShowToast("Auth Token 已复制，30 秒后自动清除剪贴板");
                var tokenSnapshot = token;
                // This is fire-and-forget. After 30000 ms it clears the clipboard on the
                // dispatcher, but only if the clipboard still holds exactly this token, so
                // anything copied since is kept.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(30000).ConfigureAwait(false);
                    var app = System.Windows.Application.Current;
                    if (app?.Dispatcher?.HasShutdownStarted == false)
                        await app.Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                if (System.Windows.Clipboard.ContainsText()
                                    && System.Windows.Clipboard.GetText() == tokenSnapshot)
                                    System.Windows.Clipboard.Clear();
                            }
                            catch { }
                        });
                });
            }
            catch (Exception ex) { Logger.Debug($"[FoxBridge] 复制 Token 失败: {ex.Message}",
                "CopyAuthToken"); }
        }

        private static void ShowToast(string message)
        {
            try
            {
                // The toast shows for 2500 ms. Any failure to show it is swallowed, so the copy
                // actions never fail because of it.
                BRINOTRO.TrayTool.Tray.TrayIconManager.Instance.ShowToast("FoxBridge", message,
                    System.Windows.Forms.ToolTipIcon.Info, 2500);
            }
            catch { }
        }
    }
}
