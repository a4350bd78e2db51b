/*
 * Connects a terminal-builder service to the tray host's plugin contracts: activation, tray quick
 * actions, status text and a settings entry. ActivateAsync initializes the shared
 * BrinotroTermService and sets the activated flag, and DeactivateAsync closes the window, stops
 * the service and clears the flag. Each lifecycle step writes its status to the registry entry
 * found by the plugin id. Every window-opening path goes through Show, which moves onto the WPF
 * dispatcher thread and then runs an optional callback on the shown window. The summary and detail
 * methods read the service's active node, terminal state and latest health check.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.UI;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm
{
    /// <summary>
    /// 菲娅终端构建器的封装插件入口（接入 TrayTool PluginRegistry）。
    /// 公开静态属性 Instance 返回插件单例。
    /// </summary>
    public sealed class BrinotroTermPluginAdapter : IPlugin, IPluginQuickActions, IPluginStatusProvider, IPluginConfigurable
    {
        /// <summary>
        /// Prefix for every log message written by this adapter.
        /// </summary>
        private const string Tag = "[BrinotroTerm/Plugin]";
        /// <summary>
        /// Must match the id this plugin is registered under in PluginRegistry, otherwise SetStatus
        /// finds no entry and drops every status update.
        /// </summary>
        private const string PluginId = "brinotro-term";
        /// <summary>
        /// Volatile because tray callbacks read the flag, and it is written after
        /// ConfigureAwait(false) awaits that can resume on a thread-pool thread.
        /// </summary>
        private volatile bool _activated;

        /// <summary>插件装载后由宿主调用 Instance 获取单例。</summary>
        public static BrinotroTermPluginAdapter Instance { get; } = new BrinotroTermPluginAdapter();

        private BrinotroTermPluginAdapter() { }

        public bool IsActivated => _activated;

        public async Task ActivateAsync()
        {
            // A repeated activation skips re-initialization and only reasserts Active.
            if (_activated)
            {
                SetStatus(PluginStatus.Active);
                return;
            }
            try
            {
                SetStatus(PluginStatus.Activating);
                await BrinotroTermService.Instance.InitializeAsync().ConfigureAwait(false);
                // Set only after InitializeAsync succeeds, so if it throws the flag stays false
                // and the next ActivateAsync retries initialization.
                _activated = true;
                SetStatus(PluginStatus.Active);
                Logger.Info($"{Tag} 已装载（{BrinotroTermService.Instance.Nodes.Count} 个节点）", nameof(ActivateAsync));
            }
            catch (Exception ex)
            {
                // Failure is logged and recorded on the registry entry instead of propagating to
                // the host.
                Logger.Warning($"{Tag} 装载失败：{ex.Message}", nameof(ActivateAsync));
                SetStatus(PluginStatus.Error, ex.Message);
            }
        }

        public async Task DeactivateAsync()
        {
            if (!_activated)
            {
                SetStatus(PluginStatus.Inactive);
                return;
            }
            try
            {
                // The window is closed first, then the service's processes are stopped.
                BrinotroTermWindow.CloseIfOpen();
                await BrinotroTermService.Instance.StopAllAsync().ConfigureAwait(false);
                // If StopAllAsync throws, the flag stays true and the status is left unchanged, so
                // a later DeactivateAsync runs the stop path again.
                _activated = false;
                SetStatus(PluginStatus.Inactive);
                Logger.Info($"{Tag} 已卸载（子进程已回收）", nameof(DeactivateAsync));
            }
            catch (Exception ex)
            {
                Logger.Warning($"{Tag} 卸载异常：{ex.Message}", nameof(DeactivateAsync));
            }
        }

        // ================= 宿主入口 =================

        /// <summary>托盘「打开窗口」。</summary>
        public void OpenWindow()
        {
            Show(w => w.FocusComposer());
        }

        /// <summary>已装载后仍显示齿轮，打开航标设置抽屉。</summary>
        public bool CanConfigureWhileActive => true;

        /// <summary>配置入口。</summary>
        public void OpenConfigWindow()
        {
            Show(w => w.OpenSettingsDrawer());
        }

        // ================= 托盘快捷操作 =================

        public IReadOnlyList<PluginQuickAction> GetQuickActions()
        {
            // The first action passes null as its availability predicate, while scan and add-node
            // are gated on the activated flag.
            return new[]
            {
                new PluginQuickAction("登船", "⌁", () => Show(), null),
                new PluginQuickAction(
                    "巡检",
                    "◎",
                    () => Show(w => w.RequestScan()),
                    () => _activated),
                new PluginQuickAction(
                    "新节点",
                    "+",
                    () => Show(w => w.RequestAddNode()),
                    () => _activated)
            };
        }

        // ================= 托盘摘要 =================

        public string? GetStatusSummary()
        {
            if (!_activated)
            {
                return null;
            }
            try
            {
                var svc = BrinotroTermService.Instance;
                var active = svc.ActiveNode;
                if (active == null)
                {
                    return "尚无航标";
                }
                // Any state not listed here, including idle values, falls back to the standby
                // label.
                var state = svc.GetState(active.Id) switch
                {
                    TerminalState.Ready => "在线",
                    TerminalState.Busy => "执行中",
                    TerminalState.Starting => "连接中",
                    TerminalState.Error => "异常",
                    _ => "待命"
                };
                var health = svc.GetHealth(active.Id);
                // A null health result means no check has run yet; otherwise Ok picks success or
                // failure, giving text such as "⌁ name · 在线 · 3 个节点 · 已巡检".
                var hSeg = health == null ? "未巡检" : health.Ok ? "已巡检" : "巡检失败";
                return $"⌁ {active.Name} · {state} · {svc.Nodes.Count} 个节点 · {hSeg}";
            }
            catch
            {
                // Any exception while reading service state yields no summary rather than escaping
                // into the tray.
                return null;
            }
        }

        public IReadOnlyList<string>? GetStatusDetails()
        {
            if (!_activated)
            {
                return new[] { "插件未装载" };
            }
            var svc = BrinotroTermService.Instance;
            var lines = new List<string>
            {
                $"节点总数：{svc.Nodes.Count}",
                $"当前航标：{svc.ActiveNode?.Name ?? "—"}（{svc.ActiveNode?.DisplayTarget ?? "—"}）",
                "菲娅解读：" + (svc.IsExplainerAvailable ? "可用" : "LITE 构建不可用")
            };
            // The last-check line appears only when there is an active node with a recorded health
            // result.
            var health = svc.ActiveNode == null ? null : svc.GetHealth(svc.ActiveNode.Id);
            if (health != null)
            {
                lines.Add($"最近巡检：{health.CapturedAt:HH:mm:ss} · {health.Summary}");
            }
            return lines;
        }

        private static void Show(Action<BrinotroTermWindow>? onUi = null)
        {
            // With no current WPF Application there is no dispatcher to show the window on, so the
            // call does nothing.
            var app = Application.Current;
            if (app == null)
            {
                return;
            }
            // On the UI thread the window opens synchronously; otherwise it is queued without
            // awaiting, so Show returns before it appears, and during dispatcher shutdown the
            // request is dropped.
            if (app.Dispatcher.CheckAccess())
            {
                ShowOnUi();
                return;
            }
            if (!app.Dispatcher.HasShutdownStarted)
            {
                app.Dispatcher.InvokeAsync(ShowOnUi);
            }

            void ShowOnUi()
            {
                try
                {
                    // Exceptions from showing the window or from the callback are logged here, not
                    // rethrown.
                    var win = BrinotroTermWindow.ShowWindow();
                    onUi?.Invoke(win);
                }
                catch (Exception ex)
                {
                    Logger.Warning($"{Tag} 打开窗口失败：{ex.Message}", nameof(Show));
                }
            }
        }

        private static void SetStatus(PluginStatus status, string? err = null)
        {
            var entry = PluginRegistry.Instance.Get(PluginId);
            if (entry == null)
            {
                return;
            }
            entry.Status = status;
            // LastError is only overwritten when a message is given, so a later Active status
            // leaves the previous error text in place.
            if (err != null)
            {
                entry.LastError = err;
            }
        }
    }
}
