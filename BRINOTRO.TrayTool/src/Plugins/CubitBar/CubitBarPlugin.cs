/*
 * Drives the plugin's lifecycle as a lazily created singleton. ActivateAsync registers the hotkey,
 * creates the data folders, initializes the skin manager, host bridge and store, builds the
 * services and starts cache warm-ups. Only then does it set the activation flag that every other
 * entry point checks. DeactivateAsync undoes this: it closes the windows, removes the hotkey,
 * disposes the services and resets the shared singletons. The window and bar are created on demand
 * and drop their fields when closed. The Game3P service is shared on demand.
 * HandleHostShutdownAsync lets the user choose whether the plugin keeps running after the host
 * exits.
 */
using System.Windows.Threading;
using BRINOTRO.TrayTool.Hotkey;
using BRINOTRO.TrayTool.Plugins.CubitBar.Services;
using BRINOTRO.TrayTool.Plugins.CubitBar.Skin;
using BRINOTRO.TrayTool.Plugins.CubitBar.UI;
using BRINOTRO.TrayTool.Plugins.CubitBar.UI.Controls;
using BRINOTRO.TrayTool.UI.PluginCenter;

namespace BRINOTRO.TrayTool.Plugins.CubitBar;

internal sealed class CubitBarPlugin
{
    /// <summary>
    /// The Lazy factory runs once, on the first read of Instance.
    /// </summary>
    private static readonly Lazy<CubitBarPlugin> _inst = new(() => new CubitBarPlugin());
    public static CubitBarPlugin Instance => _inst.Value;

    /// <summary>
    /// Becomes true only after every activation step succeeds and false only at the end of a
    /// successful deactivation; the public methods return early while it is false.
    /// </summary>
    private volatile bool _activated;
    private CubitBarWindow?           _window;              // CubitBarWindow
    private CubitBarBar?             _barWindow;            // CubitBarBar
    private GameLibraryService?       _libraryService;
    private CubitBarStore?            _store;
    private Game3pService?            _game3pService;
    private XmpSchemaService?         _schemaService;
    private BridgeCacheService?       _bridgeCache;

    private CubitBarPlugin() { }

    public bool IsActivated => _activated;

    public async Task ActivateAsync()
    {
        if (_activated)
        {
            CubitBarLogger.Core.Warning("ActivateAsync 被重复调用，跳过");
            return;
        }
        CubitBarLogger.Core.Info("Cubit.bar v1.0.0 激活开始");

        try
        {
            RegisterHotkey();

            // The folders are created before the skin manager, host bridge and store initialize.
            EnsureDirectories();
            SkinManager.Instance.EnsureInitialized();
            await CubitBarHostBridge.Instance.LoadSnapshotIfExistsAsync();
            CubitBarLogger.Core.Debug("HostBridge 初始化完成");

            _store = new CubitBarStore();
            await _store.InitializeAsync();

            _libraryService = new GameLibraryService();
            _schemaService  = XmpSchemaService.Create();
            _bridgeCache    = BridgeCacheService.Create();

            // The library cache fills on the thread pool without being awaited. A failure there is
            // only logged and does not fail activation.
            _ = Task.Run(async () =>
            {
                try { await _libraryService.EnsureCacheAsync(); }
                catch (Exception ex) { CubitBarLogger.Net.Warning($"游戏库预热失败: {ex.Message}"); }
            });
            // Not awaited, so activation finishes without waiting for the bridge cache.
            _bridgeCache.WarmUpAsync();

            // The flag is set only after all earlier steps complete, so a throw above leaves the
            // plugin inactive.
            _activated = true;
            var entry = PluginRegistry.Instance.Get("cubit-bar");
            if (entry != null) entry.Status = PluginStatus.Active;
            CubitBarLogger.Core.Info("Cubit.bar 激活完成");
        }
        catch (Exception ex)
        {
            // On failure the registry entry records the message and Error status, and the store is
            // disposed. _activated stays false, so a later ActivateAsync call runs the steps
            // again.
            CubitBarLogger.Core.Exception(ex, "激活失败，Cubit.bar 将以禁用状态运行");
            var entry = PluginRegistry.Instance.Get("cubit-bar");
            if (entry != null) { entry.LastError = ex.Message; entry.Status = PluginStatus.Error; }

            _store?.Dispose(); _store = null; _libraryService = null;
        }
    }

    public async Task DeactivateAsync()
    {
        if (!_activated) return;
        CubitBarLogger.Core.Info("Cubit.bar 停用开始");
        try
        {
            // Skin detach and state saving happen before the close, while the window still exists.
            if (_window is not null)
            {
                _window.DetachSkin();
                _window.SaveWindowState();
                // The close is marshalled to the window's dispatcher from a pool thread and raced
                // against a 3000 ms delay. If it does not finish in time, teardown continues and
                // the field is cleared anyway.
                await Task.WhenAny(
                    Task.Run(() => _window.Dispatcher.Invoke(() => _window.Close())),
                    Task.Delay(3000));
                _window = null;
            }

            if (_barWindow is not null)
            {
                // Unlike the main window, the bar closes synchronously with no timeout.
                _barWindow.Dispatcher.Invoke(() => _barWindow.Close());
                _barWindow = null;
            }

            UnregisterHotkey();
            _game3pService?.Dispose(); _game3pService = null;
            _schemaService?.Dispose(); _schemaService = null;
            _bridgeCache?.Dispose();   _bridgeCache   = null;
            // The shared singletons are reset after the services that may use them are disposed.
            // The store is released last.
            CubitBarHostBridge.Instance.Reset();
            SkinManager.Instance.Reset();
            _store?.Dispose(); _store = null; _libraryService = null;

            _activated = false;
            var entry = PluginRegistry.Instance.Get("cubit-bar");
            if (entry != null) entry.Status = PluginStatus.Inactive;
            CubitBarLogger.Core.Info("Cubit.bar 停用完成");
        }
        catch (Exception ex)
        {
            // If a step throws, the rest is skipped, _activated stays true and the registry status
            // is unchanged.
            CubitBarLogger.Core.Exception(ex, "停用时发生异常");
        }
    }

    /// <summary>宿主是否允许 Cubit.bar 在退出后独立运行。</summary>
    public async Task<bool> HandleHostShutdownAsync()
    {
        // False means "do not keep running". The method returns false here, when the plugin is
        // inactive, and also when any step throws.
        if (!_activated)
        {
            CubitBarLogger.Core.Debug("HandleHostShutdownAsync: 插件未激活，跳过");
            return false;
        }

        CubitBarLogger.Standalone.Info("宿主关闭信号已接收，处理 Cubit.bar 独立运行决策");

        try
        {
            // 在询问决策前先保存一次 HostBridge 快照，确保快照存在
            await CubitBarHostBridge.Instance.SaveStandaloneSnapshotAsync();

            // 询问用户并标记独立运行标志
            var accepted = await CubitBarStandaloneCoordinator.Instance.RequestStandaloneAsync(_window);

            if (accepted)
            {
                CubitBarLogger.Standalone.Info("用户选择独立运行，Cubit.bar 将在宿主退出后继续运行");
            }
            else
            {
                CubitBarLogger.Standalone.Info("用户选择随宿主退出，进入正常停用流程");
            }

            return accepted;
        }
        catch (Exception ex)
        {
            CubitBarLogger.Standalone.Exception(ex, "HandleHostShutdownAsync 异常");
            return false;
        }
    }

    /// <summary>获取或创建当前插件进程内的共享 Game3P 数据服务。</summary>
    public Game3pService GetOrCreateGame3pService()
    {
        // Built on the first call and reused. DeactivateAsync disposes and clears it, so a call
        // after that builds a new one. This method does not check _activated.
        if (_game3pService == null)
        {
            _game3pService = new Game3pService();
            CubitBarLogger.G3p.Info("Game3pService 已创建");
        }
        return _game3pService;
    }

    // ── 面板快捷操作（供插件中心调用）────────────────────────────

    /// <summary>打开 Bar 悬浮条。</summary>
    public void OpenBar()
    {
        if (!_activated) return;
        try
        {
            // An unloaded window cannot be shown again, so a new one is built. The Closed handler
            // clears the field so the next call rebuilds it.
            if (_barWindow == null || !_barWindow.IsLoaded)
            {
                CubitBarLogger.Core.Info("创建 CubitBarBar");
                _barWindow = new CubitBarBar(_store);
                _barWindow.Closed += (_, _) =>
                {
                    _barWindow = null;
                };
            }

            // Show runs only when the bar is hidden. Activate then brings it to the front in
            // either case.
            if (!_barWindow.IsVisible)  _barWindow.Show();
            _barWindow.Activate();
            CubitBarLogger.Core.Debug("CubitBarBar 已显示");
        }
        catch (Exception ex) { CubitBarLogger.Core.Exception(ex, "OpenBar 失败"); }
    }

    /// <summary>切换 Bar 悬浮条（供热键回调使用）。</summary>
    public void ToggleBar()
    {
        if (!_activated) return;
        // Hiding keeps the loaded bar for reuse. The open path covers null, unloaded and hidden
        // bars.
        if (_barWindow == null || !_barWindow.IsLoaded || !_barWindow.IsVisible)
            OpenBar();
        else
        {
            _barWindow.Hide();
            CubitBarLogger.Core.Debug("CubitBarBar 已隐藏");
        }
    }

    /// <summary>Bar 触发游戏启动：先开 CubitBarWindow 并切到 XMP Play，再执行启动。</summary>
    public async Task LaunchGameFromBarAsync(string gameId)
    {
        CubitBarLogger.Core.Info($"Bar 触发游戏启动: gameId={gameId}");
        OpenWindow();

        // 等待窗口加载完成（最多 2 秒）
        for (var i = 0; i < 20 && _window is not { IsLoaded: true }; i++)
            await Task.Delay(100);

        // Only a null window aborts; a window still not loaded after the wait is used anyway.
        if (_window is null)
        {
            CubitBarLogger.Core.Warning("LaunchGameFromBarAsync: 主窗口未就绪");
            return;
        }

        // The tab control and view belong to the window's UI thread, so they are touched through
        // its dispatcher.
        await _window.Dispatcher.InvokeAsync(async () =>
        {
            _window.MainTabs.SelectedIndex = 0; // 切到 XMP Play
            if (_window.XmpView is { } xmpView)
                await xmpView.LaunchGameByIdAsync(gameId);
        });
    }

    /// <summary>打开 CubitBarWindow。</summary>
    public void OpenWindow()
    {
        if (!_activated)
        {
            CubitBarLogger.Core.Warning("OpenWindow 调用时插件未激活");
            return;
        }
        try
        {
            // Same rebuild rule as the bar. The window receives the library service and store
            // created during activation.
            if (_window == null || !_window.IsLoaded)
            {
                CubitBarLogger.Core.Info("创建 CubitBarWindow");
                _window = new CubitBarWindow(_libraryService, _store);
                _window.Closed += (_, _) =>
                {
                    CubitBarLogger.Core.Info("CubitBarWindow 已关闭");
                    _window = null;
                };
            }

            if (!_window.IsVisible) _window.Show();
            _window.Activate();
            // Restores a minimized window so that showing and activating it is visible.
            _window.WindowState = System.Windows.WindowState.Normal;
            CubitBarLogger.Core.Debug("CubitBarWindow 已显示并激活");
        }
        catch (Exception ex)
        {
            CubitBarLogger.Core.Exception(ex, "OpenWindow 失败");
        }
    }

    /// <summary>切换 CubitBarWindow 的显示/隐藏状态。</summary>
    public void ToggleVisibility()
    {
        if (!_activated)
        {
            // 插件未激活时，回落打开插件中心，避免热键/Dead Click
            CubitBarLogger.Core.Warning("ToggleVisibility: 插件未激活，回落打开插件中心");
            try { PluginCenterWindow.ShowWindow(); }
            catch (Exception ex) { CubitBarLogger.Core.Warning($"ToggleVisibility 回落打开插件中心失败: {ex.Message}"); }
            return;
        }
        try
        {
            if (_window == null || !_window.IsLoaded || !_window.IsVisible)
            {
                OpenWindow();
            }
            else
            {
                // Hide rather than Close, so the next toggle only has to show the existing window.
                _window.Hide();
                CubitBarLogger.Core.Debug("CubitBarWindow 已隐藏");
            }
        }
        catch (Exception ex)
        {
            CubitBarLogger.Core.Exception(ex, "ToggleVisibility 失败");
        }
    }

    // ── 内部 ─────────────────────────────────────────────────────

    private void RegisterHotkey()
    {
        try
        {
            // The id 4112 must match the one passed to UnregisterHotkey. A false result and a
            // thrown exception are both only logged, so activation continues without the hotkey.
            var ok = HotkeyService.Instance.TryRegisterCubitBar(
                4112,
                "Ctrl+Alt+G",
                "CubitBarToggle");
            if (ok)
                CubitBarLogger.Core.Info("全局热键注册成功: Ctrl+Alt+G");
            else
                CubitBarLogger.Core.Warning("全局热键注册失败: Ctrl+Alt+G（可能已被占用）");
        }
        catch (Exception ex) { CubitBarLogger.Core.Warning($"热键注册异常（非致命）: {ex.Message}"); }
    }

    private void UnregisterHotkey()
    {
        try { HotkeyService.Instance.UnregisterCubitBar(4112); }
        catch (Exception ex) { CubitBarLogger.Core.Warning($"热键注销异常: {ex.Message}"); }
    }

    private static void EnsureDirectories()
    {
        // Each missing folder is created. Directory.CreateDirectory also creates any missing
        // parent folders, and the existence check only controls the log line.
        foreach (var dir in new[]
        {
            CubitBarConstants.PluginDataRoot,
            CubitBarConstants.PresetsDir,
            CubitBarConstants.CacheDir,
            CubitBarConstants.SchemaCacheDir,
            CubitBarConstants.WebView2DataDir,
            CubitBarConstants.SkinsDir
        })
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                CubitBarLogger.Core.Debug($"创建目录: {dir}");
            }
        }
    }
}
