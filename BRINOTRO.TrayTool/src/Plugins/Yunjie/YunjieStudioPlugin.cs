/*
 * The plugin's lazy singleton, which owns its lifecycle and its one studio window. ActivateAsync
 * registers the hotkey, creates folders, loads settings and the harvest store, clears workflow
 * sinks, then sets _activated and the registry status. The _activated flag gates window opening,
 * toggling and the status texts. DeactivateAsync saves and closes the window, removes the hotkey,
 * clears sinks and resets the session. _window is replaced when stale and cleared by its Closed
 * handler.
 */
using BRINOTRO.TrayTool.Plugins.Yunjie.Bridge;
using BRINOTRO.TrayTool.Plugins.Yunjie.UI;

namespace BRINOTRO.TrayTool.Plugins.Yunjie;

/// <summary>
/// 蕴藉工坊插件主对象（enable-pi-desktop-yunjie-workshop §2.1）。
/// 单例 · 懒初始化 · 独立激活/停用。
///
/// 激活顺序：
/// <list type="number">
///   <item>热键注册</item>
///   <item>目录初始化（plugin-data/yunjie/*）</item>
///   <item>配置与成果索引加载</item>
///   <item>工作流 Sink 清空</item>
/// </list>
/// </summary>
internal sealed class YunjieStudioPlugin
{
    private static readonly Lazy<YunjieStudioPlugin> _inst =
        new(() => new YunjieStudioPlugin());

    public static YunjieStudioPlugin Instance => _inst.Value;

    /// <summary>
    /// Volatile, so a read on another thread sees the latest value; it is written only by
    /// activation and deactivation.
    /// </summary>
    private volatile bool _activated;
    public bool IsActivated => _activated;

    /// <summary>会话状态由窗口导航事件与 JS 桥推送；插件层只读。</summary>
    public YunjieSessionState SessionState { get; internal set; }

    private YunjieStudioWindow? _window;

    private YunjieStudioPlugin() { }

    // ─── 激活 / 停用 ──────────────────────────────────────────

    public async Task ActivateAsync()
    {
        if (_activated)
        {
            YunjieLogger.Core.Warning("ActivateAsync 被重复调用，跳过");
            return;
        }

        YunjieLogger.Core.Info("蕴藉工坊 v1.2.0 激活开始");

        try
        {
            // RegisterHotkey catches and logs its own failures, so a busy hotkey does not abort
            // activation.
            RegisterHotkey();
            EnsureDirectories();
            // 落地已就绪才进门——配置与索引先于窗口（§4.3）
            Services.YunjieSettingsStore.Instance.Load();
            Services.YunjieHarvestStore.Instance.Load();
            Services.YunjieWorkflowSinkRegistry.Instance.Clear();

            // Set before OpenWindow below, because OpenWindow returns at once while the plugin is
            // inactive.
            _activated = true;
            UpdateRegistryStatus(PluginStatus.Active);

            YunjieLogger.Core.Info(
                $"蕴藉工坊激活完成（本地成果 {Services.YunjieHarvestStore.Instance.Count} 本）");

            if (Services.YunjieSettingsStore.Instance.Current.OpenWindowOnActivate)
                OpenWindow();

            // No step here is asynchronous; this await only keeps the Task-returning signature.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            YunjieLogger.Core.Exception(ex, "激活失败，蕴藉工坊将以禁用状态运行");
            // On failure the registry entry, if present, gets Error status and the exception
            // message.
            var entry = PluginRegistry.Instance.Get("yunjie-studio");
            if (entry != null)
            {
                entry.LastError = ex.Message;
                entry.Status = PluginStatus.Error;
            }
            _activated = false;
        }
    }

    public async Task DeactivateAsync()
    {
        if (!_activated) return;
        YunjieLogger.Core.Info("蕴藉工坊停用开始");

        try
        {
            // Window state is saved before the window is closed.
            if (_window != null)
            {
                // 先落盘窗口状态
                _window.SaveWindowState();
                var win = _window;
                // Close runs on the window's dispatcher from a pool thread. WhenAny with a 3000 ms
                // delay lets deactivation go on after three seconds even if the close has not
                // finished.
                await Task.WhenAny(
                    Task.Run(() => win.Dispatcher.Invoke(() =>
                    {
                        win.Close();
                    })),
                    Task.Delay(3000));
                // Cleared whether or not the close completed in time.
                _window = null;
            }

            UnregisterHotkey();

            Services.YunjieWorkflowSinkRegistry.Instance.Clear();
            // Reset so that a later activation shows the session as not yet checked until new
            // events report it.
            SessionState = YunjieSessionState.Unknown;

            _activated = false;
            UpdateRegistryStatus(PluginStatus.Inactive);

            YunjieLogger.Core.Info("蕴藉工坊停用完成");
        }
        catch (Exception ex)
        {
            YunjieLogger.Core.Exception(ex, "停用时发生异常");
        }
    }

    // ─── 窗口管理 ─────────────────────────────────────────────

    public void OpenWindow()
    {
        if (!_activated)
        {
            YunjieLogger.Core.Warning("OpenWindow 调用时插件未激活");
            return;
        }

        try
        {
            // A window that was created but is not loaded, or whose reference was cleared by
            // Closed, is replaced by a new one.
            if (_window == null || !_window.IsLoaded)
            {
                YunjieLogger.Core.Info("创建 YunjieStudioWindow");
                _window = new YunjieStudioWindow();
                _window.Closed += (_, _) =>
                {
                    YunjieLogger.Core.Info("YunjieStudioWindow 已关闭");
                    _window = null;
                };
            }

            // Shows the window if hidden, brings it to the front, then restores it if minimized.
            if (!_window.IsVisible) _window.Show();
            _window.Activate();
            _window.WindowState = System.Windows.WindowState.Normal;
        }
        catch (Exception ex)
        {
            YunjieLogger.Core.Exception(ex, "OpenWindow 失败");
        }
    }

    /// <summary>热键 Ctrl+Alt+Y → 可见性切换；未激活时回落打开插件中心。</summary>
    public void ToggleVisibility()
    {
        if (!_activated)
        {
            YunjieLogger.Core.Warning("ToggleVisibility: 插件未激活，回落打开插件中心");
            try
            {
                global::BRINOTRO.TrayTool.UI.PluginCenter.PluginCenterWindow.ShowWindow();
            }
            catch (Exception ex)
            {
                YunjieLogger.Core.Warning($"回落打开插件中心失败: {ex.Message}");
            }
            return;
        }

        try
        {
            // A missing, unloaded or hidden window is opened; a visible one is hidden, not closed,
            // so its state is kept.
            if (_window == null || !_window.IsLoaded || !_window.IsVisible)
                OpenWindow();
            else
                _window.Hide();
        }
        catch (Exception ex)
        {
            YunjieLogger.Core.Exception(ex, "ToggleVisibility 失败");
        }
    }

    public void OpenHarvestFolder()
    {
        try
        {
            var dir = YunjieConstants.HarvestBooksDir;
            // The folder is created first so that the shell open does not fail on a missing path;
            // UseShellExecute opens the folder with the default handler.
            Directory.CreateDirectory(dir);
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
            YunjieLogger.Core.Info("已打开成果库目录");
        }
        catch (Exception ex)
        {
            YunjieLogger.Core.Warning($"打开成果库目录失败: {ex.Message}");
        }
    }

    public void RequestRefresh()
    {
        // Does nothing when no window exists.
        try { _window?.RequestRefresh(); }
        catch (Exception ex) { YunjieLogger.Core.Warning($"刷新请求失败: {ex.Message}"); }
    }

    /// <summary>打开插件配置窗口</summary>
    public void OpenConfigWindow()
    {
        try
        {
            var win = new UI.YunjieConfigWindow { Owner = _window! };
            win.Show();
        }
        catch (Exception ex)
        {
            YunjieLogger.Core.Exception(ex, "打开配置窗口失败");
        }
    }

    // ─── 状态摘要 ─────────────────────────────────────────────

    public string? GetStatusSummary()
    {
        if (!_activated) return null;
        // Any state other than SignedIn or SignedOut, such as Unknown, shows the "not checked"
        // text.
        var sessionText = SessionState switch
        {
            YunjieSessionState.SignedIn => "⬤ 已登录",
            YunjieSessionState.SignedOut => "○ 未登录",
            _ => "◌ 未检测",
        };
        return $"{sessionText} · 本地 {Services.YunjieHarvestStore.Instance.Count} 本";
    }

    /// <summary>详情面板：会话、成果、自动落地、区段（插件中心底部详情区）。</summary>
    public IReadOnlyList<string> GetStatusDetails()
    {
        if (!_activated)
            return Array.Empty<string>();
        var store = Services.YunjieHarvestStore.Instance;
        var s = Services.YunjieSettingsStore.Instance.Current;
        // A new array is built on each call from the current store, settings and endpoint
        // registry.
        return new[]
        {
            $"会话：{SessionState}",
            $"本地成果：{store.Count} 本 / {Services.YunjieHarvestStore.FormatSize(store.TotalBytes)}",
            $"自动落地：{(s.AutoHarvest ? "开" : "关")}",
            $"默认区段：{s.DefaultSectionId}",
            $"区段数：{Services.YunjieEndpointRegistry.Instance.NavigableSections.Count()}（窗内）",
        };
    }

    // ─── 辅助 ─────────────────────────────────────────────────

    private static void UpdateRegistryStatus(PluginStatus status)
    {
        // A missing registry entry is ignored.
        var entry = PluginRegistry.Instance.Get("yunjie-studio");
        if (entry != null) entry.Status = status;
    }

    private static void EnsureDirectories()
    {
        foreach (var dir in new[]
        {
            YunjieConstants.PluginDataRoot,
            YunjieConstants.HarvestDir,
            YunjieConstants.HarvestBooksDir,
            YunjieConstants.CacheDir,
            YunjieConstants.WebView2DataDir,
        })
        {
            // The existence check lets only newly created folders be logged.
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
                YunjieLogger.Core.Debug($"创建目录: {dir}");
            }
        }
    }

    private void RegisterHotkey()
    {
        // UnregisterHotkey releases the same literal id, so the two values must stay equal.
        const int HotkeyId = 4113;
        const string HotkeyText = "Ctrl+Alt+Y";
        try
        {
            // 走 HotkeyService 的 CubitBar 注册通道
            if (Hotkey.HotkeyService.Instance.TryRegisterCubitBar(
                    HotkeyId, HotkeyText, "YunjieStudioToggle"))
                YunjieLogger.Core.Info($"全局热键注册成功: {HotkeyText}");
            else
                YunjieLogger.Core.Warning($"全局热键注册失败（可能已被占用）: {HotkeyText}");
        }
        catch (Exception ex)
        {
            YunjieLogger.Core.Warning($"热键注册异常（非致命）: {ex.Message}");
        }
    }

    private void UnregisterHotkey()
    {
        try
        {
            Hotkey.HotkeyService.Instance.UnregisterCubitBar(4113);
        }
        catch (Exception ex)
        {
            YunjieLogger.Core.Warning($"热键注销异常: {ex.Message}");
        }
    }
}
