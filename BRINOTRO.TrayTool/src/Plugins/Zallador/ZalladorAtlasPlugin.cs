/*
 * Runs the plugin's lifecycle and exposes its services through one lazily built singleton.
 * ActivateAsync runs eight ordered steps: hotkey, data directories, file logging, settings,
 * endpoint registry, story store, template store and workflow sinks. Only after all of them does
 * it set the activated flag, mark the registry entry Active and possibly open the window. Most
 * public services check that flag and the main window first, then marshal the work onto the UI
 * thread through WpfDispatch and hand it to the window. DeactivateAsync stops playback, closes the
 * config and main windows, unregisters the hotkey, clears the sinks and session fields, and turns
 * file logging off last.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using BRINOTRO.TrayTool;
using BRINOTRO.TrayTool.Hotkey;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;
using BRINOTRO.TrayTool.Plugins.Zallador.UI;
using BRINOTRO.TrayTool.UI.PluginCenter;

namespace BRINOTRO.TrayTool.Plugins.Zallador
{
    /// <summary>
    /// 寰舆台插件：激活时注册热键、建立数据目录、载入设置、端点注册表、故事库与场景模板；
    /// 对外提供窗口、播放、观看模式与落地采集等公共服务。
    /// </summary>
    internal sealed class ZalladorAtlasPlugin
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safety mode builds exactly one instance even under
        /// concurrent first access, and the private constructor leaves Instance as the only way to
        /// get it.
        /// </summary>
        private static readonly Lazy<ZalladorAtlasPlugin> _inst = new(() => new ZalladorAtlasPlugin());
        public static ZalladorAtlasPlugin Instance => _inst.Value;

        /// <summary>
        /// Volatile so that reads on any thread see the latest write. It becomes true only at the
        /// end of a successful activation and false again on failure or deactivation.
        /// </summary>
        private volatile bool _activated;
        /// <summary>
        /// Null before the first open, after the window's Closed handler runs, and after
        /// deactivation; a non-null value can still be a window that is no longer loaded.
        /// </summary>
        private ZalladorAtlasWindow? _window;

        /// <summary>起播时解析出的故事。</summary>
        private string? _lastPickedStoryId;

        public bool IsActivated => _activated;

        /// <summary>
        /// Set by other code; deactivation resets it to Unknown, and GetStatusSummary maps it to a
        /// display string.
        /// </summary>
        public ZalladorSessionState SessionState { get; internal set; }
        public string? SessionTier { get; internal set; }

        private ZalladorConfigWindow? _configWindow;

        private ZalladorAtlasPlugin() { }

        public async Task ActivateAsync()
        {
            if (_activated)
            {
                ZalladorLogger.Core.Warning("ActivateAsync 被重复调用，跳过");
                return;
            }

            // Kept in a field rather than a local so that RegisterHotkey, called during step 1,
            // tags its log lines with the same correlation id.
            _activationCid = ZalladorLogger.NewCorrelationId();
            var sw = Stopwatch.StartNew();
            // The status moves to Active only after every step succeeds; a failure in any step
            // turns it into Error in the catch block below.
            UpdateRegistryStatus(PluginStatus.Activating);

            try
            {
                // 步 1：全局热键。
                ZalladorLogger.Core.ActivateStep(1, "注册全局热键", _activationCid);
                RegisterHotkey();

                // 步 2：数据目录。
                ZalladorLogger.Core.ActivateStep(2, "建立数据目录", _activationCid);
                // Must run before step 3, because DiagLogPath lives inside LogsDir and this step
                // creates that directory.
                EnsureDirectories();

                // 步 3：诊断日志开始落盘。
                ZalladorLogger.Core.ActivateStep(3, "启用诊断日志", _activationCid);
                ZalladorLogger.EnableFileLogging();
                ZalladorLogger.Core.Info($"寰舆台 v{ZalladorConstants.PluginVersion} 激活开始 · 数据根 {ZalladorConstants.PluginDataRoot}", _activationCid);

                // 步 4：设置。
                ZalladorLogger.Core.ActivateStep(4, "载入设置", _activationCid);
                // Loading settings here is what makes the ShouldOpenWindowOnActivate read at the
                // end of activation see the stored value.
                ZalladorSettingsStore.Instance.Load();

                // 步 5：端点注册表。
                ZalladorLogger.Core.ActivateStep(5, "端点注册表就绪", _activationCid);
                var reg = ZalladorEndpointRegistry.Instance;
                ZalladorLogger.Emit(ZalladorTag.Config, ZalladorSeverity.Info, "config.registry.ready",
                    $"端点就绪 ▸ 区段 {reg.Sections.Count}（窗内 {reg.NavigableSections.Count()}）· 源 {reg.Origins.Count}", _activationCid,
                    ZalladorLogger.F(("sections", reg.Sections.Count),
                                  ("navigable", reg.NavigableSections.Count()),
                                  ("origins", reg.Origins.Count)));

                // 步 6：故事库与空间索引。
                ZalladorLogger.Core.ActivateStep(6, "载入故事库与空间索引", _activationCid);
                ZalladorStoryStore.Instance.Load();

                // 步 7：场景模板。
                ZalladorLogger.Core.ActivateStep(7, "载入场景模板", _activationCid);
                ZalladorTemplateStore.Instance.Load();

                // 步 8：工作流出口注册表。
                ZalladorLogger.Core.ActivateStep(8, "注册工作流出口", _activationCid);
                // Clearing first leaves exactly one FileSystemSink registered, even when
                // activation runs again in the same process.
                ZalladorWorkflowSinkRegistry.Instance.Clear();
                ZalladorWorkflowSinkRegistry.Instance.Register(new FileSystemSink());

                // Set before the OpenWindow call below, because OpenWindow refuses to do anything
                // while the flag is false.
                _activated = true;
                UpdateRegistryStatus(PluginStatus.Active);
                sw.Stop();
                ZalladorLogger.Emit(ZalladorTag.Core, ZalladorSeverity.Info, "core.activate.ok",
                    $"寰舆台激活完成（本地 {StoryCount} 篇）", _activationCid,
                    ZalladorLogger.F(("stories", StoryCount), ("version", ZalladorConstants.PluginVersion)), sw.ElapsedMilliseconds);

                // 按设置在激活后打开窗口。
                if (ShouldOpenWindowOnActivate)
                {
                    OpenWindow();
                }

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Any step that throws lands here. The registry entry gets Error and the exception
                // message, and the flag stays false, so the services that check it refuse or fall
                // back to the plugin center.
                ZalladorLogger.Core.Exception(ex, "激活失败，寰舆台将以禁用状态运行", _activationCid);
                var entry = PluginRegistry.Instance.Get(ZalladorConstants.PluginId);
                if (entry != null) { entry.LastError = ex.Message; entry.Status = PluginStatus.Error; }
                _activated = false;
            }
        }

        public async Task DeactivateAsync()
        {
            // Does nothing unless activated, so a failed activation followed by deactivation skips
            // all teardown.
            if (!_activated) return;
            var cid = ZalladorLogger.NewCorrelationId();
            ZalladorLogger.Core.Info("寰舆台停用开始", cid);

            try
            {
                UpdateRegistryStatus(PluginStatus.Deactivating);

                // 先停播，避免窗口关闭后残留播放。
                try { await ZalladorPlayerState.Instance.ShutdownAsync(); }
                catch (Exception ex) { ZalladorLogger.Player.Warning($"停播失败（关窗将兜底）：{ex.Message}", cid); }

                // 配置窗先关（在其 UI 线程上关闭）
                if (_configWindow != null)
                {
                    var cw = _configWindow;
                    // Task.Run plus Dispatcher.Invoke runs Close on the window's own UI thread
                    // without blocking the awaiting caller. Close errors are swallowed, and the
                    // field is cleared either way.
                    try { await Task.Run(() => cw.Dispatcher.Invoke(() => cw.Close())); } catch { }
                    _configWindow = null;
                }

                if (_window != null)
                {
                    // Saved before Close so the state is read while the window still exists. A
                    // failure here does not stop the close.
                    try { _window.SaveWindowState(); } catch { }
                    var w = _window;
                    // 关闭主窗口，最多等待 3 秒
                    await Task.WhenAny(Task.Run(() => w.Dispatcher.Invoke(() => w.Close())), Task.Delay(3000));
                    // Cleared even if the 3-second wait timed out with Close still pending, so
                    // teardown always proceeds.
                    _window = null;
                }

                UnregisterHotkey();
                ZalladorWorkflowSinkRegistry.Instance.Clear();

                // Reset so that status output after a later reactivation does not show the old
                // session's state, tier or owner hash.
                SessionState = ZalladorSessionState.Unknown;
                SessionTier = null;
                CurrentOwnerHash = null;
                _activated = false;

                UpdateRegistryStatus(PluginStatus.Inactive);
                ZalladorLogger.Core.Info("寰舆台停用完成", cid);
                // Runs after the completion message so that message is still written while file
                // logging is on.
                ZalladorLogger.DisableFileLogging();
            }
            catch (Exception ex)
            {
                ZalladorLogger.Core.Exception(ex, "停用时发生异常", cid);
            }
        }

        public void OpenWindow()
        {
            if (!_activated)
            {
                ZalladorLogger.Core.Warning("OpenWindow 调用时插件未激活");
                return;
            }
            try
            {
                // A closed WPF window cannot be shown again, so a window that is no longer loaded
                // is replaced with a new one instead of being reused.
                if (_window == null || !_window.IsLoaded)
                {
                    ZalladorLogger.Core.Info("创建 ZalladorAtlasWindow");
                    _window = new ZalladorAtlasWindow();
                    // The static lambda captures nothing and clears the field through the
                    // singleton, so the next OpenWindow builds a fresh window.
                    _window.Closed += static (_, _) => { ZalladorLogger.Core.Info("ZalladorAtlasWindow 已关闭"); _inst.Value._window = null; };
                }
                if (!_window.IsVisible)
                {
                    _window.Show();
                }
                // Activate brings an already visible window to the front as well as a newly shown
                // one.
                _window.Activate();
                // 拉起即复位窗口状态（避免停留在最小化）
                _window.WindowState = WindowState.Normal;
            }
            catch (Exception ex)
            {
                ZalladorLogger.Core.Exception(ex, "OpenWindow 失败");
            }
        }

        public void ToggleVisibility()
        {
            if (!_activated)
            {
                // 未激活时回落打开插件中心，便于查看激活错误。
                ZalladorLogger.Core.Warning("ToggleVisibility: 插件未激活，回落打开插件中心");
                try { PluginCenterWindow.ShowWindow(); }
                catch (Exception ex) { ZalladorLogger.Core.Warning($"回落打开插件中心失败: {ex.Message}"); }
                return;
            }
            try
            {
                // The window is only hidden, not closed, so a second toggle reuses the same loaded
                // window through OpenWindow's Show branch.
                if (_window == null || !_window.IsLoaded || !_window.IsVisible)
                {
                    OpenWindow();
                }
                else
                {
                    _window.Hide();
                }
            }
            catch (Exception ex)
            {
                ZalladorLogger.Core.Exception(ex, "ToggleVisibility 失败");
            }
        }

        public void OpenStoryFolder()
        {
            try
            {
                var path = ZalladorConstants.StoryItemsDir;
                // CreateDirectory does nothing if the folder exists, and it ensures the shell
                // launch below always has a real folder to open.
                Directory.CreateDirectory(path);
                // UseShellExecute = true makes the shell open the folder path in the file browser;
                // without it, Process.Start would try to run the path as an executable.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                ZalladorLogger.Core.Info("已打开故事库目录");
            }
            catch (Exception ex)
            {
                ZalladorLogger.Core.Warning($"打开故事库目录失败: {ex.Message}");
            }
        }

        public void OpenLogFolder()
        {
            try
            {
                Directory.CreateDirectory(ZalladorConstants.LogsDir);
                // Same pattern as OpenStoryFolder: create if missing, then let the shell open the
                // folder. Failures are only logged as warnings.
                Process.Start(new ProcessStartInfo(ZalladorConstants.LogsDir) { UseShellExecute = true });
                ZalladorLogger.Core.Info("已打开诊断日志目录");
            }
            catch (Exception ex)
            {
                ZalladorLogger.Core.Warning($"打开诊断日志目录失败: {ex.Message}");
            }
        }

        public void NavigateTo(string sectionId)
        {
            if (!_activated)
            {
                ZalladorLogger.Core.Warning($"NavigateTo({sectionId}) 调用时插件未激活");
                return;
            }
            try
            {
                if (_window == null || !_window.IsLoaded)
                {
                    // OpenWindow catches its own exceptions, so _window can still be null
                    // afterwards; the null-conditional call below then makes navigation a silent
                    // no-op.
                    OpenWindow();
                }
                _window?.NavigateToSectionById(sectionId);
            }
            catch (Exception ex)
            {
                ZalladorLogger.Core.Exception(ex, $"NavigateTo({sectionId}) 失败");
            }
        }

        /// <summary>
        /// 清除本地会话（配置窗按钮与 CLI 共用）。窗口未打开时返回 false。
        /// </summary>
        public async Task<bool> ClearLocalSessionAsync()
        {
            if (!_activated || _window == null)
            {
                ZalladorLogger.Auth.Warning("清除本地会话：窗口未打开，无法操作 WebView2 存储");
                return false;
            }
            try
            {
                // WebView2 操作需在 UI 线程上执行：经 WpfDispatch 派到 UI 线程。
                var ok = false;
                // The delegate is async, so InvokeTaskAsync is used to await its inner task rather
                // than just its dispatch.
                await WpfDispatch.InvokeTaskAsync(async () =>
                {
                    // The field is re-read on the UI thread because the window may have closed
                    // between the check at the top and this point; that case leaves ok false.
                    var w = _window;
                    if (w == null || !w.IsLoaded) return;
                    ok = await w.ClearLocalSessionCoreAsync();
                });
                return ok;
            }
            catch (Exception ex)
            {
                ZalladorLogger.Auth.Warning($"清除本地会话失败：{ex.Message}");
                return false;
            }
        }

        // ===== 播放公共服务 =====

        /// <summary>播放器快照。</summary>
        public ZalladorPlayerSnapshot PlayerSnapshot => ZalladorPlayerState.Instance.Snapshot;

        /// <summary>播放公共服务：按 storyId 播放，省略时恢复上一条。插件未激活时返回失败而非空转。</summary>
        public async Task<PlayResult> PlayAsync(string? storyId, bool localOnly, double? volume)
        {
            if (!_activated)
            {
                return PlayResult.Fail("寰舆台未激活");
            }
            // With no story id, the player snapshot's last story is replayed. For example, a call
            // with null after playing story "abc" plays "abc" again; with no snapshot story, the
            // call fails with a hint instead.
            if (string.IsNullOrEmpty(storyId))
            {
                // 无参数时复播上一条
                var p = ZalladorPlayerState.Instance.Snapshot;
                if (string.IsNullOrEmpty(p.StoryId))
                {
                    return PlayResult.Fail("未指定故事，且当前没有可恢复的播放 —— 用 zallador.where 找一篇");
                }
                storyId = p.StoryId;
            }
            try
            {
                var result = PlayResult.Fail("未执行");
                await WpfDispatch.InvokeTaskAsync(async () =>
                {
                    if (_window == null || !_window.IsLoaded)
                    {
                        OpenWindow();
                    }
                    if (_window == null)
                    {
                        result = PlayResult.Fail("窗口打开失败");
                        return;
                    }
                    // 指定了音量则先设置音量
                    if (volume.HasValue)
                    {
                        // The volume is applied before PlayStoryAsync, so the new playback starts
                        // at the requested level.
                        await ZalladorPlayerState.Instance.SetVolumeAsync(volume.Value);
                    }
                    // localOnly is passed through unchanged; the window decides how it restricts
                    // the source.
                    result = await _window.PlayStoryAsync(storyId, localOnly);
                });
                return result;
            }
            catch (Exception ex)
            {
                ZalladorLogger.Player.Warning($"播放调用失败：{ex.Message}");
                return PlayResult.Fail("播放失败：" + ex.Message);
            }
        }

        /// <summary>切换观看模式 · 窗未开返回 null。</summary>
        public async Task<ZalladorViewMode?> SetViewModeAsync(string? modeArg)
        {
            if (!_activated || _window == null)
            {
                return null;
            }
            try
            {
                ZalladorViewMode? applied = null;
                // The delegate returns a dummy 0 only because InvokeAsync here takes a
                // value-returning function; the real output is written into applied.
                await WpfDispatch.InvokeAsync(() =>
                {
                    var w = _window;
                    if (w == null || !w.IsLoaded)
                    {
                        return 0;
                    }
                    // Matching ignores case. A null or unrecognised argument does not fail; it
                    // advances to ZalladorViewModeInfo.Next of the current mode.
                    var mode = (modeArg?.ToLowerInvariant()) switch
                    {
                        "normal" => ZalladorViewMode.Normal,
                        "clean" => ZalladorViewMode.Clean,
                        "cinema" => ZalladorViewMode.Cinema,
                        _ => ZalladorViewModeInfo.Next(w.ViewMode)
                    };
                    w.SetViewMode(mode);
                    // The mode is read back from the window after setting it, so callers get the
                    // window's actual mode rather than an echo of the request.
                    applied = w.ViewMode;
                    return 0;
                });
                return applied;
            }
            catch (Exception ex)
            {
                ZalladorLogger.Ui.Exception(ex, $"切换观看模式失败（{modeArg}）");
                return null;
            }
        }

        public Task<PlayResult> PausePlaybackAsync()
        {
            // Unlike PlayAsync, these pass-throughs do not check activation or the window; they go
            // straight to the player state.
            return ZalladorPlayerState.Instance.PauseAsync();
        }

        public Task<PlayResult> StopPlaybackAsync()
        {
            return ZalladorPlayerState.Instance.StopAsync();
        }

        // ===== 中心解析 =====

        /// <summary>最近一次锚定的中心。</summary>
        public (double Lat, double Lon)? LastQueryCenter { get; internal set; }

        /// <summary>播放锚点·故事 ID：优先取播放器当前故事，否则取上次解析出的故事。</summary>
        public string? ActiveStoryId { get => ZalladorPlayerState.Instance.ActiveStoryId ?? _lastPickedStoryId; internal set => _lastPickedStoryId = value; }

        /// <summary>解析中心 · 返回 null = 无中心。</summary>
        /// <param name="from">playing = 播放中故事的坐标（无坐标则 null）；其余（含 home 与省略）= 最近一次锚定的中心。</param>
        public (double Lat, double Lon)? ResolveCenter(string? from)
        {
            // Matching ignores case, and null falls to the default branch. "playing" uses
            // ActiveStoryId, which prefers the player's current story over _lastPickedStoryId, and
            // returns null when there is no id or the geo index has no coordinate for it. "home"
            // and every other value return LastQueryCenter, which may itself be null.
            switch (from?.ToLowerInvariant())
            {
                case "playing":
                    if (!string.IsNullOrEmpty(ActiveStoryId)
                        && ZalladorGeoIndex.Instance.TryGetCoordinate(ActiveStoryId, out var alat, out var alon))
                    {
                        return (alat, alon);
                    }
                    return null;
                case "home":
                    return LastQueryCenter;
                default:
                    return LastQueryCenter;
            }
        }

        /// <summary>落地 · 采集当前阅读产物并本地化落盘。
        /// 插件未激活或窗口未打开时返回失败而非抛出。</summary>
        public async Task<HarvestOutcome> HarvestAsync(string? explicitId)
        {
            // Same guard-and-dispatch shape as ClearLocalSessionAsync. It checks outside the UI
            // thread, then re-checks the window inside because it may have closed in between.
            if (!_activated || _window == null)
            {
                return HarvestOutcome.Fail("窗口未打开 —— 请先 zallador.open bedtime-main");
            }
            try
            {
                var result = HarvestOutcome.Fail("未执行");
                // 调度到 UI 线程执行采集。
                await WpfDispatch.InvokeTaskAsync(async () =>
                {
                    var w = _window;
                    if (w == null || !w.IsLoaded)
                    {
                        result = HarvestOutcome.Fail("窗口未打开");
                        return;
                    }
                    result = await w.HarvestCoreAsync(explicitId);
                });
                return result;
            }
            catch (Exception ex)
            {
                ZalladorLogger.Harvest.Error("落地调用失败：" + ex.Message);
                return HarvestOutcome.Fail("落地失败：" + ex.Message);
            }
        }

        public void RequestRefresh()
        {
            try
            {
                // No activation check or dispatch: the call runs on the caller's thread and is a
                // no-op while no window exists.
                _window?.RequestRefresh();
            }
            catch (Exception ex)
            {
                ZalladorLogger.Core.Warning($"刷新请求失败: {ex.Message}");
            }
        }

        public void OpenConfigWindow()
        {
            try
            {
                // A single config window is kept. A live one is brought forward and restored from
                // minimized instead of a second one being created.
                if (_configWindow != null && _configWindow.IsLoaded)
                {
                    _configWindow.Activate();
                    if (_configWindow.WindowState == WindowState.Minimized)
                    {
                        _configWindow.WindowState = WindowState.Normal;
                    }
                    return;
                }

                _configWindow = new ZalladorConfigWindow
                {
                    // 仅当主窗口已加载且可见时挂 Owner。
                    Owner = _window is { IsLoaded: true, IsVisible: true } ? _window : null
                };
                // The static lambda clears the field through the singleton, so the next call
                // creates a new window after this one closes.
                _configWindow.Closed += static (_, _) => _inst.Value._configWindow = null;
                _configWindow.Show();
                ZalladorLogger.Ui.Info("配置窗口已打开");
            }
            catch (Exception ex)
            {
                ZalladorLogger.Core.Exception(ex, "打开配置窗口失败");
                // Reset on failure so that the next call retries creation instead of activating a
                // half-built window.
                _configWindow = null;
            }
        }


        // ===== 状态汇总 =====

        private static int StoryCount => ZalladorStoryStore.Instance.Count;

        /// <summary>当前会话身份哈希；停用时清空。</summary>
        public string? CurrentOwnerHash { get; internal set; }

        /// <summary>
        /// The current settings are read on every access, so the value reflects what step 4 loaded
        /// and any later changes.
        /// </summary>
        private static bool ShouldOpenWindowOnActivate =>
            ZalladorSettingsStore.Instance.Current.OpenWindowOnActivate;

        public string? GetStatusSummary()
        {
            if (!_activated) return null;
            // Example: SignedIn with tier "Pro" and 12 stored stories gives "⬤ 已登录 · Pro · 本地 12
            // 篇". With an empty tier, the " · Pro" part is dropped.
            var session = SessionState switch
            {
                ZalladorSessionState.SignedIn => string.IsNullOrEmpty(SessionTier) ? "⬤ 已登录" : "⬤ 已登录 · " + SessionTier,
                ZalladorSessionState.SignedOut => "○ 未登录",
                ZalladorSessionState.Expired => "◐ 会话过期",
                _ => "◌ 未检测"
            };
            return $"{session} · 本地 {StoryCount} 篇";
        }

        public IReadOnlyList<string> GetStatusDetails()
        {
            if (!_activated) return Array.Empty<string>();
            // Counters are summed by event key: blocks are deny plus harddeny. Network errors
            // below are fail plus error plus timeout, as recorded by the logger.
            var denied = ZalladorLogger.CountOf("guard.deny") + ZalladorLogger.CountOf("guard.harddeny");
            var handoff = ZalladorLogger.CountOf("guard.handoff");
            var netErrs = ZalladorLogger.CountOf("net.fail") + ZalladorLogger.CountOf("net.error") + ZalladorLogger.CountOf("net.timeout");

            // Returns seven fixed lines in display order, or an empty array while inactive.
            return
            [
                $"会话：{SessionState}" + (string.IsNullOrEmpty(SessionTier) ? string.Empty : $"（{SessionTier}）"),
                $"本地故事：{StoryCount} 篇（有声 {ZalladorStoryStore.Instance.AudioCount}）· {ZalladorStoryStore.FormatSize(ZalladorStoryStore.Instance.TotalBytes)}",
                $"空间索引：{ZalladorGeoIndex.Instance.CellCount} 格 / {ZalladorGeoIndex.Instance.IndexedCount} 篇（未定位 {ZalladorGeoIndex.Instance.UnlocatedCount}）",
                $"守卫：拦截 {denied} · 外部打开 {handoff}",
                $"网络异常累计：{netErrs}",
                $"数据目录：{ZalladorConstants.PluginDataRoot}",
                $"诊断日志：{ZalladorConstants.DiagLogPath}"
            ];
        }

        // ===== 私有 =====

        private static void UpdateRegistryStatus(PluginStatus status)
        {
            var entry = PluginRegistry.Instance.Get(ZalladorConstants.PluginId);
            // Does nothing when the registry has no entry for this plugin id.
            if (entry != null) entry.Status = status;
        }

        private static void EnsureDirectories()
        {
            string[] dirs =
            [
                ZalladorConstants.PluginDataRoot, ZalladorConstants.StoriesDir, ZalladorConstants.StoryItemsDir,
                ZalladorConstants.CacheDir, ZalladorConstants.LogsDir, ZalladorConstants.WebView2DataDir
            ];
            // CreateDirectory also creates missing parents and tolerates existing folders; the
            // Exists check only serves to log actual creations. Any IO exception propagates to
            // ActivateAsync's catch and fails activation.
            foreach (var d in dirs)
            {
                if (!Directory.Exists(d))
                {
                    Directory.CreateDirectory(d);
                    ZalladorLogger.Core.Debug($"创建目录: {d}");
                }
            }
        }

        /// <summary>
        /// Replaced with a new correlation id at the start of every activation attempt.
        /// </summary>
        private string _activationCid = string.Empty;

        private void RegisterHotkey()
        {
            try
            {
                // A failed or throwing registration is logged but never aborts activation.
                // Registering under the constant HotkeyId lets UnregisterHotkey release the same
                // binding.
                if (HotkeyService.Instance.TryRegisterCubitBar(
                    ZalladorConstants.HotkeyId,
                    ZalladorConstants.HotkeyStr,
                    ZalladorConstants.HotkeyName))
                {
                    ZalladorLogger.Core.Info($"全局热键注册成功: {ZalladorConstants.HotkeyStr}", _activationCid);
                }
                else
                {
                    ZalladorLogger.Core.Warning($"全局热键注册失败（可能已被其他程序占用）: {ZalladorConstants.HotkeyStr}", _activationCid);
                }
            }
            catch (Exception ex)
            {
                ZalladorLogger.Core.Warning($"热键注册异常（非致命）: {ex.Message}", _activationCid);
            }
        }

        private static void UnregisterHotkey()
        {
            try
            {
                HotkeyService.Instance.UnregisterCubitBar(ZalladorConstants.HotkeyId);
            }
            catch (Exception ex)
            {
                ZalladorLogger.Core.Warning($"热键注销异常: {ex.Message}");
            }
        }
    }
}
