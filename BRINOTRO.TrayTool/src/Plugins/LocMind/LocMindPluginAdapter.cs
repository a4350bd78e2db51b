/*
 * Wraps the LocMind host singleton as a plugin that the registry can activate, deactivate, query
 * and act on. Activation initializes the host, may auto-start the local server, then syncs the
 * router slot. Deactivation stops the model and removes that slot. Quick actions and status text
 * read live host state on each call, and each is guarded so a failing host yields a fallback value
 * instead of an exception. Lifecycle changes are written to the registry entry "locmind" through
 * SetStatus, which does nothing when that entry is missing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Integrations;
using BRINOTRO.TrayTool.Tray;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.LocMind
{
    /// <summary>
    /// LocMind 本地大模型中枢 — 插件管理器桥接（10.116.241, System.xml v3.38.00 Section 30）。
    /// 把 LocMind 服务化为可启停、可观测、带快捷动作的 BRINOTRO 插件，
    /// 由 PluginRegistry 统一纳管生命周期（与 VTS 同款）。
    /// </summary>
    internal sealed class LocMindPluginAdapter : IPlugin, IPluginQuickActions, IPluginStatusProvider, IPluginConfigurable
    {
        private const string Tag      = "[LocMindPlugin]";
        private const string PluginId = "locmind";

        public static readonly LocMindPluginAdapter Instance = new();
        private LocMindPluginAdapter() { }

        /// <summary>
        /// _activated is volatile so status readers on other threads see the latest value;
        /// _activating only blocks a second ActivateAsync while the first is still awaiting.
        /// </summary>
        private volatile bool _activated;
        private bool _activating;

        public bool IsActivated => _activated;

        public async Task ActivateAsync()
        {
            // Returns without touching status when the plugin is already active or is activating,
            // so host initialization and slot sync do not run twice.
            if (_activated || _activating) return;
            _activating = true;
            SetStatus(PluginStatus.Activating);
            try
            {
                var host = LocMindHost.Instance;
                // ConfigureAwait(true) resumes on the caller's context, so the status updates and
                // logging that follow run on that same context.
                await host.EnsureInitializedAsync().ConfigureAwait(true);

                // ① 配置开启自动启动且服务未运行时，尝试自动启动本地服务
                if (host.Service.Config.AutoStartServer && !host.Service.Server.IsRunning)
                    await host.Service.TryAutoStartAsync(default).ConfigureAwait(true);

                // ② 声明路由槽位 → 离线时 OpenClaw 的请求能落到本地端点
                await host.SyncRouterSlotAsync(force: true).ConfigureAwait(true);

                _activated = true;
                SetStatus(PluginStatus.Active);
                Logger.Info($"{Tag} 已装载  state={host.Service.GetStatus().StateLabel}", nameof(ActivateAsync));
            }
            catch (Exception ex)
            {
                // A failure in any step leaves the plugin inactive and records the message as
                // Error; steps that already succeeded, such as a started server, are not undone.
                _activated = false;
                Logger.Warning($"{Tag} 装载失败：{ex.Message}", nameof(ActivateAsync));
                SetStatus(PluginStatus.Error, ex.Message);
            }
            finally { _activating = false; }
        }

        public async Task DeactivateAsync()
        {
            // Deactivating a plugin that is not active only resets the registry status to Inactive
            // and leaves the host untouched.
            if (!_activated)
            {
                SetStatus(PluginStatus.Inactive);
                return;
            }
            SetStatus(PluginStatus.Deactivating);
            try
            {
                var host = LocMindHost.Instance;

                // The model is stopped first, and the router slot is removed after it.
                await host.StopModelAsync().ConfigureAwait(true);
                await host.RemoveRouterSlotAsync().ConfigureAwait(true);

                _activated = false;
                SetStatus(PluginStatus.Inactive);
                Logger.Info($"{Tag} 已卸载（本地服务停止，路由槽位移除）", nameof(DeactivateAsync));
            }
            catch (Exception ex)
            {
                // On failure _activated stays true, so a later DeactivateAsync runs both steps
                // again.
                Logger.Warning($"{Tag} 卸载异常：{ex.Message}", nameof(DeactivateAsync));
                SetStatus(PluginStatus.Error, ex.Message);
            }
        }

        public void OpenWindow() => LocMindHost.Instance.OpenWindow();

        // ── 插件配置（端点 / 托管 / 硬件 / 权限 / Codex）──
        public bool CanConfigureWhileActive => true;

        public void OpenConfigWindow() => LocMindHost.Instance.OpenWindow("settings");

        // ── 快捷动作 ──
        public IReadOnlyList<PluginQuickAction> GetQuickActions()
        {
            // The label and icon reflect the running state at the moment the list is built.
            // ToggleServerAsync re-reads IsRunning itself, so an out-of-date label still toggles
            // correctly.
            var running = SafeIsRunning();
            return new[]
            {
                new PluginQuickAction(running ? "停止服务" : "启动模型", running ? "■" : "▶",
                    () => _ = ToggleServerAsync()),
                new PluginQuickAction("打开中枢", "◉", OpenWindow),
                new PluginQuickAction("设置", "⚙", OpenConfigWindow)
            };
        }

        private static async Task ToggleServerAsync()
        {
            try
            {
                var host = LocMindHost.Instance;
                if (host.Service.Server.IsRunning)
                {
                    await host.StopModelAsync().ConfigureAwait(true);
                    return;
                }
                // A false result is treated as an empty model library: a warning toast appears and
                // the models page opens.
                if (!await host.StartBestModelAsync().ConfigureAwait(true))
                {
                    Toast("本地模型", "模型库为空，请先在模型库下载或导入 GGUF 模型",
                          System.Windows.Forms.ToolTipIcon.Warning);
                    host.OpenWindow("models");
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"{Tag} 服务切换失败：{ex.Message}", nameof(ToggleServerAsync));
                Toast("本地模型启动失败", ex.Message, System.Windows.Forms.ToolTipIcon.Error);
            }
        }

        /// <summary>
        /// A toast failure is logged at debug level and swallowed, so showing a notification can
        /// never throw out of an action.
        /// </summary>
        private static void Toast(string title, string message, System.Windows.Forms.ToolTipIcon icon)
        {
            try { TrayIconManager.Instance.ShowToast(title, message, icon); }
            catch (Exception ex) { Logger.Debug($"{Tag} Toast 失败：{ex.Message}", nameof(Toast)); }
        }

        // ── 状态 ──
        public string? GetStatusSummary()
        {
            try
            {
                var host = LocMindHost.Instance;
                // Until the host is available, a fixed placeholder is returned.
                if (!host.IsAvailable) return "正在初始化…";
                var s = host.Service.GetStatus();
                var model = string.IsNullOrWhiteSpace(s.ModelName) ? "未加载模型" : s.ModelName;
                var exposure = host.Service.Config.EnableLan ? "局域网" : "127.0.0.1";
                return s.IsRunning ? $"运行中 · {model} · {exposure}:{s.Port}" : $"{s.StateLabel} · {model}";
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns one line per field, with "—", "未安装", "未探测" or 0 where host data is missing; any
        /// exception yields an empty list.
        /// </summary>
        public IReadOnlyList<string> GetStatusDetails()
        {
            try
            {
                var host = LocMindHost.Instance;
                if (!host.IsAvailable) return new List<string> { "模块初始化中" };
                var svc = host.Service;
                var s   = svc.GetStatus();
                var hw  = svc.Hardware;
                return new List<string>
                {
                    $"状态：{s.StateLabel}",
                    $"端点：{s.EndpointUrl}",
                    $"模型：{(string.IsNullOrWhiteSpace(s.ModelName) ? "—" : s.ModelName)}",
                    $"运行时：{s.RuntimeVariant ?? "未安装"}",
                    $"硬件：{(hw is null ? "未探测" : $"{hw.CpuName} · {hw.RamTotalGb:0.#}GB RAM")}",
                    $"模型库：{svc.Library?.Models.Count ?? 0} 个"
                };
            }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Reports false when the host throws, so building quick actions never fails.
        /// </summary>
        private static bool SafeIsRunning()
        {
            try { return LocMindHost.Instance.Service.Server.IsRunning; }
            catch { return false; }
        }

        private static void SetStatus(PluginStatus status, string? err = null)
        {
            // Writes status to the registry entry, or does nothing if no entry exists. LastError
            // is overwritten only when err is given, so a later success leaves the previous error
            // text in place.
            var entry = PluginRegistry.Instance.Get(PluginId);
            if (entry is null) return;
            entry.Status = status;
            if (err is not null) entry.LastError = err;
        }
    }
}
