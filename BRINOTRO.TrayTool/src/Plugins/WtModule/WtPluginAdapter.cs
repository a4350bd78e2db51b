/*
 * Maps loading and unloading of the voice plugin onto three shared switches: the voice-control
 * flag in AppState, the CLI light standby heartbeat, and the router's active path. After each
 * change it mirrors the outcome into the registry entry for its id. Repeated activate or
 * deactivate calls only refresh the registry status, guarded by a volatile flag. The quick actions
 * flip the same shared flag directly without touching that guard. The config window is kept as a
 * single instance and always opened on the WPF dispatcher thread.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.UI;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.WtModule;

/// <summary>
/// WT 语音总控插件适配器。
/// 本插件只管「语音总控这一层」：
///   装载 = 启用语音→命令面通路（VoiceControlEnabled=true + 灯心跳 + 设当前通路）
///   卸载 = 停用语音通路（VoiceControlEnabled=false；命令面本身常驻不受影响）
/// 与 AppState.VoiceControlEnabled 状态严格同源，绝不再造影子字段。
/// </summary>
internal sealed class WtPluginAdapter : IPlugin, IPluginQuickActions, IPluginStatusProvider, IPluginConfigurable
{
    private const string Tag = "[WtPlugin]";
    private const string PluginId = "wt-voice";

    public static readonly WtPluginAdapter Instance = new();
    private WtPluginAdapter() { }

    /// <summary>
    /// Set only by ActivateAsync and DeactivateAsync. It is volatile so reads from other threads
    /// see the latest write. The quick-action toggle does not change it, so it can differ from
    /// AppState.VoiceControlEnabled.
    /// </summary>
    private volatile bool _activated;
    public bool IsActivated => _activated;

    public Task ActivateAsync()
    {
        // A repeated activation only refreshes the registry status; the config is not reread and
        // the path is not reset.
        if (_activated) { SetStatus(PluginStatus.Active); return Task.CompletedTask; }
        try
        {
            var cfg = ConfigurationManager.Instance.Current.Wt;
            // Any RoutePath other than exactly "internal" selects the external CLI path.
            WtVoiceRouter.Instance.SetActivePath(
                cfg.RoutePath == "internal" ? WtRoutePath.InternalAgent : WtRoutePath.ExternalCli);
            AppState.Instance.VoiceControlEnabled = true;
            CliLightController.Instance.SetWtStandby(cfg.LightsStandbyHeartbeat);
            // Set only after the route, flag and heartbeat steps all succeed, so an exception
            // above leaves the plugin marked inactive and a later call runs the steps again.
            _activated = true;
            SetStatus(PluginStatus.Active);
            Logger.Info($"{Tag} 已装载（通路={WtVoiceRouter.Instance.ActivePath} 心跳={cfg.LightsStandbyHeartbeat}）");
        }
        catch (System.Exception ex)
        {
            Logger.Warning($"[WtPlugin] 装载失败：{ex.Message}");
            SetStatus(PluginStatus.Error, ex.Message);
        }
        return Task.CompletedTask;
    }

    public Task DeactivateAsync()
    {
        // A repeated deactivation only refreshes the registry status.
        if (!_activated) { SetStatus(PluginStatus.Inactive); return Task.CompletedTask; }
        try
        {
            AppState.Instance.VoiceControlEnabled = false;
            CliLightController.Instance.SetWtStandby(false);   // 关待机心跳
            _activated = false;
            SetStatus(PluginStatus.Inactive);
            Logger.Info("[WtPlugin] 已卸载（语音总控停用，命令面常驻不受影响）");
        }
        catch (System.Exception ex) { Logger.Warning($"[WtPlugin] 卸载异常：{ex.Message}"); }
        return Task.CompletedTask;
    }

    // 打开窗口即打开配置窗
    public void OpenWindow() => OpenConfigWindow();

    public bool CanConfigureWhileActive => true;

    // ── IPluginConfigurable：插件化配置窗 ──
    public void OpenConfigWindow()
    {
        var app = System.Windows.Application.Current;
        if (app is null) return;
        // A call from a non-UI thread re-posts this same method to the dispatcher and returns at
        // once. If dispatcher shutdown has begun, the request is dropped.
        if (!app.Dispatcher.CheckAccess())
        {
            if (app.Dispatcher.HasShutdownStarted) return;
            app.Dispatcher.InvokeAsync(OpenConfigWindow);
            return;
        }
        try
        {
            // A window that is already loaded is restored from minimized and brought forward
            // instead of creating a second one.
            if (_configWindow is { IsLoaded: true })
            {
                if (_configWindow.WindowState == System.Windows.WindowState.Minimized)
                    _configWindow.WindowState = System.Windows.WindowState.Normal;
                _configWindow.Activate();
                return;
            }
            var created = new WtConfigWindow();
            _configWindow = created;
            created.Closed += (_, _) =>
            {
                // Clears the field only if it still points to this window, so a closing older
                // window cannot wipe a newer window's reference.
                if (ReferenceEquals(_configWindow, created)) _configWindow = null;
            };

            // 主窗可见时挂在主窗之下
            var main = app.MainWindow;
            // The owner is set only when the main window is visible and is a different window; WPF
            // does not allow a window to own itself.
            if (main is { IsVisible: true } && !ReferenceEquals(main, created)) created.Owner = main;
            created.Show();
            created.Activate();
        }
        catch (System.Exception ex)
        {
            Logger.Warning($"[WtPlugin] 打开配置窗失败：{ex.Message}");
            // Dropping the reference lets the next call build a fresh window.
            _configWindow = null;
        }
    }

    public IReadOnlyList<PluginQuickAction> GetQuickActions()
        => new[]
        {
            new PluginQuickAction(AppState.Instance.VoiceControlEnabled ? "停用语音" : "启用语音", "🎙",
                () =>
                {
                    // The toggle changes only the shared flag and the heartbeat. The heartbeat
                    // turns on only when enabling and when the config allows it; turning off
                    // always stops it.
                    var willEnable = !AppState.Instance.VoiceControlEnabled;
                    AppState.Instance.VoiceControlEnabled = willEnable;
                    CliLightController.Instance.SetWtStandby(willEnable
                        && ConfigurationManager.Instance.Current.Wt.LightsStandbyHeartbeat);
                }),
            new PluginQuickAction("配置", "⚙", OpenConfigWindow),
        };

    public string GetStatusSummary()
    {
        var enabled = AppState.Instance.VoiceControlEnabled;
        // Any path other than InternalAgent is shown as external.
        var path = WtVoiceRouter.Instance.ActivePath == WtRoutePath.InternalAgent ? "内部" : "外部";
        return enabled ? $"语音监听中 · {path}通路" : "语音已停用";
    }

    public IReadOnlyList<string> GetStatusDetails()
    {
        return new[]
        {
            $"语音总控：{(AppState.Instance.VoiceControlEnabled ? "开" : "关")}",
            $"指令通路：{WtVoiceRouter.Instance.ActivePath}",
            $"语音状态：{AppState.Instance.VoiceServiceStatus}",
        };
    }

    private static void SetStatus(PluginStatus status, string? err = null)
    {
        // Nothing happens if the registry has no entry for this id. An error text overwrites
        // LastError, while a null err leaves the previous error in place.
        var e = PluginRegistry.Instance.Get(PluginId);
        if (e == null) return;
        e.Status = status;
        if (err != null) e.LastError = err;
    }

    private WtConfigWindow? _configWindow;
}
