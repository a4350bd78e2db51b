/*
 * Exposes the hub window and chat window as a plugin whose only state is an activation flag.
 * Activation sets the flag. Deactivation clears it and closes the hub window on the UI dispatcher,
 * and neither step touches the SpryClawX connection. Status text maps
 * AppState.Instance.SpryClawXStatus to labels and notes whether the hub window is open. Window
 * openings are sent to the WPF dispatcher: they run inline on the UI thread, are posted
 * asynchronously from other threads, and are dropped when no application exists or shutdown has
 * begun.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.UI;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.OcLink
{
    /// <summary>
    /// ocLink / WpfSpryClaw 插件适配器：
    ///   · 把 OpenClaw 中枢（OcHubWindow）+ SpryClawX 桥接状态接进插件管理
    ///   · 单一数据源 = AppState.Instance.SpryClawXStatus，避免插件自算一套状态机
    ///   · 不接管 SpryClawXHost 启停；只暴露「打开中枢」「对话」入口
    /// </summary>
    public sealed class OcLinkPluginAdapter : IPlugin, IPluginQuickActions, IPluginStatusProvider
    {
        private const string Tag      = "[OcLink]";
        private const string PluginId = "oc-link";

        public static OcLinkPluginAdapter Instance { get; } = new();
        private OcLinkPluginAdapter() { }

        private volatile bool _activated;
        public bool IsActivated => _activated;

        public Task ActivateAsync()
        {
            // A repeated activation only publishes Active again.
            if (_activated) { SetStatus(PluginStatus.Active); return Task.CompletedTask; }

            try
            {
                // The flag is set before the registry update, so it stays true even if SetStatus
                // or logging throws into the catch below.
                _activated = true;
                SetStatus(PluginStatus.Active);
                Logger.Info($"{Tag} 已装载（SpryClawX={AppState.Instance.SpryClawXStatus}）", nameof(ActivateAsync));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[OcLink] 装载失败：{ex.Message}", nameof(ActivateAsync));
                SetStatus(PluginStatus.Error, ex.Message);
            }

            return Task.CompletedTask;
        }

        public Task DeactivateAsync()
        {
            try
            {
                // 中枢窗口是 WPF 单例；关掉它让用户感知插件已卸载（SpryClawX 连接本身不归插件管）
                var app = System.Windows.Application.Current;
                // Invoke is synchronous, so the hub window is closed before the flag is cleared;
                // this step is skipped once dispatcher shutdown has started.
                if (app is not null && !app.Dispatcher.HasShutdownStarted)
                {
                    app.Dispatcher.Invoke(() =>
                    {
                        // Close errors are swallowed so that deactivation still clears the flag.
                        try { OcHubWindow.Current?.Close(); } catch { }
                    });
                }
                _activated = false;
                SetStatus(PluginStatus.Inactive);
                Logger.Info($"[OcLink] 已卸载（中枢窗口关闭，独立对话窗口保留）", nameof(DeactivateAsync));
            }
            catch (Exception ex)
            {
                // Only logged: the registry status is not changed here, and the flag keeps
                // whatever value it had when the exception occurred.
                Logger.Warning($"[OcLink] 卸载异常：{ex.Message}", nameof(DeactivateAsync));
            }
            return Task.CompletedTask;
        }

        /// <summary>打开 OC 中枢窗口（复用 OcHubWindow.Open 单例逻辑）。</summary>
        public void OpenWindow()
        {
            void Run()
            {
                try { OcHubWindow.Open(); }
                catch (Exception ex) { Logger.Warning($"[OcLink] 打开中枢失败：{ex.Message}", nameof(OpenWindow)); }
            }

            var app = System.Windows.Application.Current;
            if (app is null) return;

            // CheckAccess picks the path: it runs directly on the UI thread and posts without
            // waiting from any other thread.
            if (app.Dispatcher.CheckAccess()) Run();
            else if (!app.Dispatcher.HasShutdownStarted) app.Dispatcher.InvokeAsync(Run);
        }

        /// <summary>
        /// The fourth argument is a delegate that reads _activated each time it is called, so it
        /// follows the current flag rather than its value when the list was built.
        /// </summary>
        public IReadOnlyList<PluginQuickAction> GetQuickActions() => new[]
        {
            new PluginQuickAction("中枢", "◉", OpenWindow,                () => _activated),
            new PluginQuickAction("对话", "✉", () => OpenChat(),          () => _activated)
        };

        /// <summary>打开独立对话窗口（与中枢窗口并存）。</summary>
        private static void OpenChat()
        {
            void Run()
            {
                try { OcChatWindow.OpenWindow(); }
                catch (Exception ex) { Logger.Warning($"[OcLink] 打开对话失败：{ex.Message}", nameof(OpenChat)); }
            }

            var app = System.Windows.Application.Current;
            if (app is null) return;

            if (app.Dispatcher.CheckAccess()) Run();
            else if (!app.Dispatcher.HasShutdownStarted) app.Dispatcher.InvokeAsync(Run);
        }

        public string? GetStatusSummary()
        {
            // Returns no summary while the plugin is inactive.
            if (!_activated) return null;

            // Authenticating and Connecting share one label, and any status not listed falls
            // through to "待命".
            var s = AppState.Instance.SpryClawXStatus switch
            {
                SpryClawXStatus.Connected     => "已连接",
                SpryClawXStatus.Authenticating => "连接中",
                SpryClawXStatus.Connecting    => "连接中",
                SpryClawXStatus.Reconnecting  => "重连中",
                SpryClawXStatus.Degraded      => "降级运行",
                SpryClawXStatus.Error         => "异常",
                SpryClawXStatus.Disabled      => "未启用",
                SpryClawXStatus.Stopped       => "已停止",
                SpryClawXStatus.Initializing  => "初始化",
                _                             => "待命"
            };

            var openFlag = OcHubWindow.Current is not null ? " · 中枢已打开" : "";
            // For example, Connected with the hub window open gives "◉ OC 中枢 · 已连接 · 中枢已打开".
            return $"◉ OC 中枢 · {s}{openFlag}";
        }

        /// <summary>
        /// Unlike the summary, these details are returned whether or not the plugin is active.
        /// </summary>
        public IReadOnlyList<string> GetStatusDetails() => new List<string>
        {
            $"SpryClawX：{AppState.Instance.SpryClawXStatus}",
            $"中枢窗口：{(OcHubWindow.Current is not null ? "已打开" : "未打开")}",
            $"配置入口：设置 → 通讯 / spryclawX.enabled",
            "构建要求：BRINOTRO_FULL（-p:BrinotroFull=true）"
        };

        private static void SetStatus(PluginStatus status, string? err = null)
        {
            // A missing registry entry is ignored, and LastError changes only when err is
            // supplied.
            var entry = PluginRegistry.Instance.Get(PluginId);
            if (entry is null) return;
            entry.Status = status;
            if (err is not null) entry.LastError = err;
        }
    }
}
