/*
 * Hosts a WebView2 browser control in a standalone WPF window, framed by a section rail, a side
 * list of locally stored stories, a toolbar and a status bar. The constructor restores saved
 * geometry and builds the rail and story list. Once the window loads, it checks for the runtime,
 * creates the environment, and attaches the navigation guard, session probe, harvest bridge and
 * player bridge to the core. Events from those objects are marshalled back through the Dispatcher
 * to update status text, toasts and the story list. View modes swap chrome visibility and window
 * style around a saved pre-immersive rectangle; Closing saves state and Closed detaches everything
 * and disposes the control.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using BRINOTRO.TrayTool.Plugins.Zallador.Bridge;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;

namespace BRINOTRO.TrayTool.Plugins.Zallador.UI
{
    /// <summary>
    /// 地球维度 独立承载窗口 —— 承载官方应用族。
    /// 模式：Normal 常规（含工具栏 + 区段侧栏 + 状态栏）/ Cinema 影院（全屏，仅保留内容）/ Clean 纯净（窗口内仅保留内容）。
    /// </summary>
    public partial class ZalladorAtlasWindow : Window
    {
        // ───────────────────────────────────────────── 服务与生命周期 ─

        private ZalladorNavigationGuard? _guard;
        /// <summary>
        /// These objects, like _guard above, stay null until ConfigureWebView runs after the core
        /// exists; later uses either null-check them or sit behind _webReady.
        /// </summary>
        private ZalladorSessionProbe? _sessionProbe;
        private ZalladorHarvestBridge? _harvest;
        private ZalladorPlayerBridge? _player;
        /// <summary>
        /// Maps section id to its rail button, ignoring case, so UpdateSectionSelection can re-tag
        /// buttons; two sections with the same Id would leave only the later button reachable here.
        /// </summary>
        private readonly Dictionary<string, Button> _sectionButtons = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Id of the last section passed to NavigateToSection, empty before the first one; the
        /// harvest bridge reads it through a lambda, so it always sees the latest value.
        /// </summary>
        private string _currentSectionId = string.Empty;
        /// <summary>
        /// Changed only by SetViewMode, including its fallback to Normal after an exception.
        /// </summary>
        private ZalladorViewMode _viewMode = ZalladorViewMode.Normal;

        // 沉浸前保存的窗口矩形 —— 退回常规时精确复位
        private (double L, double T, double W, double H, WindowState State)? _preImmersive;
        /// <summary>
        /// Becomes true only after the core is created and ConfigureWebView has finished;
        /// navigation, refresh, harvest and the core event unsubscription on close all check it.
        /// </summary>
        private bool _webReady;

        /// <summary>
        /// Hides the toast after three seconds; ShowToast restarts it, so each new message gets the
        /// full interval.
        /// </summary>
        private readonly DispatcherTimer _toastTimer;

        // 导航耗时计量（每次导航一次）
        private Stopwatch? _navWatch;
        /// <summary>
        /// Correlation id shared by the NavStart and NavDone log entries and by the session probe
        /// that follows a successful navigation.
        /// </summary>
        private string _navCid = string.Empty;

        /// <summary>
        /// InitializeComponent must run first because every later step touches named XAML elements.
        /// Geometry is applied before the window is shown so the size and startup location take
        /// effect. All WebView2 work waits for Loaded.
        /// </summary>
        internal ZalladorAtlasWindow()
        {
            InitializeComponent();
            _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // The handler stops the timer itself, so each ShowToast produces exactly one hide.
            _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); PanelToast.Visibility = Visibility.Collapsed; };

            RestoreWindowState();
            // The rail is built from the registry before any core exists; clicking a section
            // before the core is ready does nothing, because NavigateToSection returns early.
            BuildSectionRail();
            // Runs before the core is ready, so the UpdateLibraryStatus call in its finally block
            // leaves BtnHarvest disabled until the library is refreshed again.
            RefreshStoryPanel();

            // 窗口级快捷键：F11 全屏切换、Esc 退回常规、Ctrl+F 搜索、空格 播放/暂停
            // ⚠ 不拦 Ctrl+W —— 窗口须能正常关闭
            KeyDown += OnWindowKeyDown;

            // 沉浸模式下靠近顶部才显示"退出沉浸"提示
            ImmersiveOverlay.MouseEnter += ImmersiveOverlay_MouseEnter;
            ImmersiveOverlay.MouseLeave += ImmersiveOverlay_MouseLeave;

            // Loaded runs the asynchronous runtime setup; Closing saves geometry while the window
            // still holds its values; Closed tears down the bridges and the control.
            Loaded += OnWindowLoaded;
            Closing += (_, _) => SaveWindowState();
            Closed += OnWindowClosed;
        }

        // ───────────────────────────────────────────── 窗口状态持久化 ─

        /// <summary>恢复窗口位置/尺寸（脱离父窗口关联，独立存在）。</summary>
        private void RestoreWindowState()
        {
            // Any exception below falls back to the default size, centred on screen.
            try
            {
                var s = ZalladorSettingsStore.Instance.Current;
                var wa = SafeWorkArea();

                // 尺寸优先（逻辑分辨率像素）；工作区小于 minW/minH 时钳制最小尺寸
                double w = ZalladorConstants.DefaultWidth, h = ZalladorConstants.DefaultHeight;
                // A remembered size is used only if it meets the minimum, and each dimension is
                // checked separately; otherwise that dimension keeps its default.
                if (s.RememberWindowBounds)
                {
                    if (s.WindowWidth >= ZalladorConstants.MinWidth) w = s.WindowWidth;
                    if (s.WindowHeight >= ZalladorConstants.MinHeight) h = s.WindowHeight;
                }

                // Usable area is the work area less a 48-unit margin, never below 320×240. For
                // example, a 1366×728 work area gives 1318×680, and a larger remembered size is
                // clamped to that.
                var usableW = Math.Max(320, wa.Width - 48);
                var usableH = Math.Max(240, wa.Height - 48);
                w = Math.Min(w, usableW);
                h = Math.Min(h, usableH);

                // The minimum is lowered on small work areas. Otherwise WPF would coerce Width and
                // Height back up to MinWidth and MinHeight and push the window past the screen.
                MinWidth = Math.Min(ZalladorConstants.MinWidth, usableW);
                MinHeight = Math.Min(ZalladorConstants.MinHeight, usableH);
                Width = w; Height = h;

                // 位置：仅当能完整装进工作区时采纳记忆坐标；否则退回居中
                if (s.RememberWindowBounds
                    && s.WindowLeft is { } l && s.WindowTop is { } t
                    && TryFitIntoWorkArea(l, t, w, h, wa, out var fitL, out var fitT))
                {
                    // The remembered position is used only when both coordinates exist and the
                    // window fits after being shifted; otherwise the window is centred.
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = fitL;
                    Top = fitT;
                    // A shift of more than half a unit on either axis means the saved position was
                    // off the work area, so the move is logged.
                    if (Math.Abs(fitL - l) > 0.5 || Math.Abs(fitT - t) > 0.5)
                        ZalladorLogger.Ui.Info($"窗口位置已收敛回工作区：({l:F0},{t:F0}) → ({fitL:F0},{fitT:F0})");
                }
                else WindowStartupLocation = WindowStartupLocation.CenterScreen;

                // The story column starts at the remembered expanded or collapsed state.
                ColStoryPanel.Width = s.StoryPanelExpanded ? new GridLength(ZalladorConstants.StoryPanelWidth) : new GridLength(0);

                ZalladorLogger.Ui.Debug($"窗口几何 ▸ {w:F0}×{h:F0} @ " +
                    (WindowStartupLocation == WindowStartupLocation.Manual ? $"({Left:F0},{Top:F0})" : "居中") +
                    $"　工作区 {wa.Width:F0}×{wa.Height:F0}");
            }
            catch (Exception ex)
            {
                // The fallback sets only size and startup location; MinWidth, MinHeight and the
                // story column keep whatever was set before the failure.
                ZalladorLogger.Ui.Exception(ex, "恢复窗口状态失败（回落默认尺寸并居中）");
                Width = ZalladorConstants.DefaultWidth; Height = ZalladorConstants.DefaultHeight; WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        /// <summary>
        /// 将给定矩形约束进工作区（最短位移归位）。
        /// 能完整装进返回 true 并给出收敛后的坐标；装不下返回 false（调用方回落居中）。
        /// </summary>
        private static bool TryFitIntoWorkArea(double left, double top, double w, double h, Rect wa,
            out double fitLeft, out double fitTop)
        {
            // Outputs start at the input position, so they are assigned even when the method
            // returns false.
            fitLeft = left;
            fitTop = top;
            // A rectangle larger than the work area on either axis cannot fit at any position.
            if (w > wa.Width || h > wa.Height) return false;          // 比工作区还大 —— 再怎么挪也装不下

            // Right and bottom edges are corrected first, then left and top. Since the size fits,
            // the rectangle ends up inside. For example, with a work area of 0,0 1920×1040 and a
            // 400×300 window at (1800, 900), the result is (1520, 740).
            if (fitLeft + w > wa.Right) fitLeft = wa.Right - w;       // 越右缘 → 左移
            if (fitTop + h > wa.Bottom) fitTop = wa.Bottom - h;       // 越下缘 → 上移
            if (fitLeft < wa.Left) fitLeft = wa.Left;                 // 越左缘 → 右移
            if (fitTop < wa.Top) fitTop = wa.Top;                     // 越上缘 → 下移

            // The half-unit tolerance on the right and bottom edges absorbs floating-point
            // rounding from the subtraction above.
            return fitLeft >= wa.Left && fitTop >= wa.Top
                && fitLeft + w <= wa.Right + 0.5 && fitTop + h <= wa.Bottom + 0.5;
        }

        /// <summary>决策器的测试入口 ▸ 自检用，运行时勿调</summary>
        internal static bool TryFitForSelfTest(double left, double top, double w, double h, Rect wa,
            out double fitLeft, out double fitTop)
            => TryFitIntoWorkArea(left, top, w, h, wa, out fitLeft, out fitTop);

        /// <summary>安全取工作区（拿不到时给 1280×720 兜底）</summary>
        private static Rect SafeWorkArea()
        {
            try
            {
                // SystemParameters.WorkArea is the primary monitor's work area in
                // device-independent units, so a window remembered on another monitor is shifted
                // onto the primary one.
                var wa = SystemParameters.WorkArea;
                // A work area of 100 units or less on either side is treated as unusable and
                // replaced by the fallback below.
                if (wa.Width > 100 && wa.Height > 100) return wa;
            }
            catch { /* 拿不到就拿默认值；启动路径绝不崩 */ }
            return new Rect(0, 0, 1280, 720);
        }

        /// <summary>
        /// Called from the Closing handler; it writes into the shared settings object and saves it
        /// at once.
        /// </summary>
        internal void SaveWindowState()
        {
            try
            {
                var s = ZalladorSettingsStore.Instance.Current;
                // With remembering turned off, nothing is saved, not even the story column state.
                if (!s.RememberWindowBounds) return;
                // Bounds are recorded only in the Normal state. A window closed while maximized or
                // minimized, including Cinema mode, keeps the rectangle saved earlier.
                if (WindowState == WindowState.Normal)
                {
                    s.WindowLeft = Left; s.WindowTop = Top;
                    s.WindowWidth = Width; s.WindowHeight = Height;
                }
                // Read from the column width itself; ApplyChromeVisibility sets that width to zero
                // outside Normal mode, so closing in Cinema or Clean records the panel as
                // collapsed.
                s.StoryPanelExpanded = ColStoryPanel.Width.Value > 0;
                ZalladorSettingsStore.Instance.Save();
            }
            catch (Exception ex) { ZalladorLogger.Ui.Exception(ex, "保存窗口状态失败"); }
        }

        // ───────────────────────────────────────────── 区段侧栏 ─

        private void BuildSectionRail()
        {
            // Both the visual children and the id map are cleared, so the rail can be rebuilt
            // without duplicate entries.
            PanelSections.Children.Clear();
            _sectionButtons.Clear();

            // Buttons appear in the registry's RailSections order, each preceded by its group
            // header when one is set.
            foreach (var sec in ZalladorEndpointRegistry.Instance.RailSections)
            {
                // 分组标题
                if (!string.IsNullOrEmpty(sec.GroupHeader))
                {
                    PanelSections.Children.Add(new TextBlock
                    {
                        Text = sec.GroupHeader,
                        Style = (Style)FindResource("GroupHeaderStyle"),
                    });
                }

                // An empty Tag means not selected; UpdateSectionSelection sets it to "selected"
                // for the current section. The tooltip shows the handoff notice, the URL, or the
                // reason the section is disabled.
                var btn = new Button
                {
                    Style = (Style)FindResource("SectionButtonStyle"),
                    Content = BuildSectionContent(sec),
                    Tag = string.Empty,
                    IsEnabled = sec.Enabled,
                    ToolTip = sec.Enabled
                        ? (sec.Kind == SectionKind.Handoff ? "在系统浏览器中打开" : sec.Url)
                        : sec.DisabledReason,
                };
                // The closure binds this section, so each button reports its own section to
                // OnSectionClicked.
                var captured = sec;
                btn.Click += (_, _) => OnSectionClicked(captured);
                PanelSections.Children.Add(btn);
                _sectionButtons[sec.Id] = btn;
            }
            ZalladorLogger.Ui.Debug($"区段栏已构建：{_sectionButtons.Count} 项");
        }

        private static object BuildSectionContent(ZalladorSection sec)
        {
            // The glyph column has a fixed width of 18, so display names line up across rows
            // whatever glyph is used.
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock
            {
                Text = sec.Glyph, FontSize = 12, Width = 18, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(0x5F, 0xB8, 0xC7)),
            });
            row.Children.Add(new TextBlock
            {
                Text = sec.DisplayName, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            return row;
        }

        /// <summary>
        /// Shared by rail buttons, NavigateToSectionById and the session badge. The handoff check
        /// comes before the Enabled check, so a handoff section opened by id goes to the browser
        /// even if it is disabled.
        /// </summary>
        private void OnSectionClicked(ZalladorSection sec)
        {
            // 站外区段（登录）—— 系统浏览器外壳接住
            if (sec.Kind == SectionKind.Handoff)
            {
                // A fresh correlation id ties the handoff log entry to this click.
                var cid = ZalladorLogger.NewCorrelationId();
                ZalladorLogger.Guard.Handoff(sec.Url, "区段 " + sec.Id + " 为站外流程", cid);
                try
                {
                    // UseShellExecute must be true to open a URL with the default handler; on .NET
                    // Core it defaults to false and Process.Start would fail.
                    Process.Start(new ProcessStartInfo(sec.Url) { UseShellExecute = true });
                    ShowToast($"已在系统浏览器中打开：{sec.DisplayName}");
                }
                catch (Exception ex)
                {
                    ZalladorLogger.Ui.Exception(ex, "系统浏览器打开失败");
                    ShowToast("系统浏览器打开失败", warn: true);
                }
                return;
            }
            // A disabled section shows its reason, or a generic message when the reason is null,
            // and does not navigate.
            if (!sec.Enabled)
            {
                ShowToast(sec.DisabledReason ?? "该区段当前不可用", warn: true);
                return;
            }
            NavigateToSection(sec);
        }

        /// <summary>
        /// Compares every button's key with the id ignoring case; an unknown id leaves every button
        /// unselected.
        /// </summary>
        private void UpdateSectionSelection(string sectionId)
        {
            foreach (var kv in _sectionButtons)
                kv.Value.Tag = kv.Key.Equals(sectionId, StringComparison.OrdinalIgnoreCase) ? "selected" : string.Empty;
        }

        // ───────────────────────────────────────────── WebView2 初始化 ─

        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so the whole body sits inside one try block; nothing
            // escapes to the Dispatcher.
            try
            {
                // Without a runtime, the missing-runtime panel shows the detail text and a red
                // marker, and _webReady stays false. Every web feature stays inert after that.
                if (!IsWebView2RuntimeAvailable(out var runtimeInfo))
                {
                    ZalladorLogger.WebView.Runtime(null, available: false);
                    PanelRuntimeMissing.Visibility = Visibility.Visible;
                    TxtRuntimeDetail.Text = runtimeInfo;
                    TxtRuntime.Text = "WV2 ✗";
                    TxtRuntime.Foreground = new SolidColorBrush(Color.FromRgb(0xD9, 0x70, 0x70));
                    return;
                }
                ZalladorLogger.WebView.Runtime(runtimeInfo, available: true);
                TxtRuntime.Text = "WV2 ✓";

                // The loading panel stays up until OnNavigationCompleted, or the paths below that
                // hide it.
                PanelLoading.Visibility = Visibility.Visible;
                TxtLoading.Text = "正在初始化承载内核…";

                // 用户数据目录 —— 应用自有边界
                Directory.CreateDirectory(ZalladorConstants.WebView2DataDir);

                // ⚠ Chromium 自动播放策略（仅"启动时生效"）
                var opts = new CoreWebView2EnvironmentOptions();
                // The setting is read only here, when the environment is created; changing it
                // later does not alter this window's environment.
                bool autoplayOn = ZalladorSettingsStore.Instance.Current.AllowAutoplay;
                if (autoplayOn)
                    opts.AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required";
                ZalladorLogger.WebView.Info($"承载内核参数 ▸ 自动播放=" +
                    (autoplayOn ? "已放开（桌面壳层手势不传递）" : "浏览器默认策略"));

                // A null browserExecutableFolder selects the installed runtime; the user data
                // folder keeps cookies and storage in the application's own directory.
                var env = await CoreWebView2Environment.CreateAsync(
                    browserExecutableFolder: null, userDataFolder: ZalladorConstants.WebView2DataDir, options: opts);
                // Web.CoreWebView2 is null until this completes, so ConfigureWebView and any
                // navigation must come after it.
                await Web.EnsureCoreWebView2Async(env);

                // Handlers are wired before _webReady is set and before the first Navigate, so the
                // first NavigationCompleted is seen.
                ConfigureWebView();
                _webReady = true;
                Web.Visibility = Visibility.Visible;

                // 导航到默认区段
                var set = ZalladorSettingsStore.Instance.Current;
                // Uses the configured default section, or the first navigable one if that id is
                // unknown. With no sections at all, the loading panel is hidden and a warning is
                // shown.
                var start = ZalladorEndpointRegistry.Instance.GetSection(set.DefaultSectionId)
                            ?? ZalladorEndpointRegistry.Instance.NavigableSections.FirstOrDefault();
                if (start != null) NavigateToSection(start);
                else
                {
                    PanelLoading.Visibility = Visibility.Collapsed;
                    ShowToast("没有可用区段，请检查配置", warn: true);
                }
            }
            catch (Exception ex)
            {
                // Any failure during environment or core creation reuses the missing-runtime panel
                // to show the exception message.
                ZalladorLogger.WebView.Exception(ex, "WebView2 初始化失败");
                PanelLoading.Visibility = Visibility.Collapsed;
                PanelRuntimeMissing.Visibility = Visibility.Visible;
                TxtRuntimeDetail.Text = "初始化失败：" + ex.Message;
            }
        }

        private void ConfigureWebView()
        {
            // Called once from OnWindowLoaded, after EnsureCoreWebView2Async has created the core.
            var core = Web.CoreWebView2;

            // 承载需避免与桌面类上下文菜单冲突
            var settings = core.Settings;
            // Turning off the browser context menus, status bar, accelerator keys, swipe
            // navigation and autofill leaves the page with only its own content and behaviour.
            settings.AreDefaultContextMenusEnabled = false;
            settings.AreDevToolsEnabled = false;                  // 独立承载不暴露调试面
            settings.IsStatusBarEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsSwipeNavigationEnabled = false;            // 避免无意的手势返回冲掉当前会话
            settings.IsGeneralAutofillEnabled = false;            // 验证码类输入不自动填充
            settings.IsPasswordAutosaveEnabled = false;

            // 本地故事音频 —— 虚拟主机到故事目录的映射
            //   让页面里的相对路径在 https://zallador-local.invalid/ 下直接可用。
            //   只映射到应用自有边界（StoryItemsDir），不开放任意本地路径。
            try
            {
                // The folder is created before it is mapped. With DenyCors, pages from other
                // origins can still load files from the host as elements but cannot fetch them
                // with CORS requests.
                Directory.CreateDirectory(ZalladorConstants.StoryItemsDir);
                core.SetVirtualHostNameToFolderMapping(
                    "zallador-local.invalid",
                    ZalladorConstants.StoryItemsDir,
                    CoreWebView2HostResourceAccessKind.DenyCors);
                ZalladorLogger.WebView.Info("本地虚拟主机已映射 ▸ zallador-local.invalid → stories\\items\\");
            }
            catch (Exception ex)
            {
                // A mapping failure is logged and setup continues; only local audio is lost.
                ZalladorLogger.WebView.Warning("虚拟主机映射失败（本地音频播放将不可用）: " + ex.Message);
            }

            // 导航守卫
            _guard = new ZalladorNavigationGuard(core, () => ZalladorSettingsStore.Instance.Current.FilterSubResources);
            // Guard events reach the UI only through the Dispatcher, both in OnGuardBlocked and in
            // the HandedOff lambda.
            _guard.Blocked += OnGuardBlocked;
            _guard.HandedOff += msg => Dispatcher.InvokeAsync(() => ShowToast(msg));
            _guard.Attach();

            // 会话探测
            _sessionProbe = new ZalladorSessionProbe(core);
            // The probe reports through StateChanged, which OnSessionStateChanged forwards to the
            // UI thread.
            _sessionProbe.StateChanged += OnSessionStateChanged;

            // 故事落地
            _harvest = new ZalladorHarvestBridge(core, () => _currentSectionId);
            // A harvest refreshes the story list on the UI thread; the current section id is
            // passed as a getter rather than a value.
            _harvest.Harvested += _ => Dispatcher.InvokeAsync(RefreshStoryPanel);
            _harvest.Notice += (msg, warn) => Dispatcher.InvokeAsync(() => ShowToast(msg, warn));
            _harvest.Attach();

            // 播放桥 —— 本插件自有音频的播放承载
            _player = new ZalladorPlayerBridge(core);
            // The shared player state receives this window's bridge and a marshaller, so it can
            // run UI work on the Dispatcher; Closed detaches it again.
            ZalladorPlayerState.Instance.Attach(_player, MarshalToUiAsync);
            ZalladorPlayerState.Instance.Changed += OnPlayerStateChanged;

            // 导航完成 ▸ 状态栏 + 探测会话
            core.NavigationCompleted += OnNavigationCompleted;
            // These two core events are removed in OnWindowClosed, but only when _webReady is
            // true.
            core.ScriptDialogOpening += OnScriptDialogOpening;
        }

        private static bool IsWebView2RuntimeAvailable(out string info)
        {
            try
            {
                // When no runtime is installed this call throws, so both an exception and an empty
                // version count as missing; the message or a placeholder goes back as info.
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                info = string.IsNullOrEmpty(version) ? "未检测到运行时版本" : version;
                return !string.IsNullOrEmpty(version);
            }
            catch (Exception ex)
            {
                info = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Shared by rail clicks, startup and PlayStoryAsync; before the core is ready it returns
        /// silently, without logging or a toast.
        /// </summary>
        private void NavigateToSection(ZalladorSection sec)
        {
            if (!_webReady) return;
            try
            {
                // The guard supplies the correlation id when it exists, otherwise a new one is
                // made; the same id follows this navigation into NavDone and the session probe.
                _navCid = _guard?.BeginNavigation() ?? ZalladorLogger.NewCorrelationId();
                // Each navigation replaces the stopwatch, so an overlapping navigation's elapsed
                // time is measured from the newest start.
                _navWatch = Stopwatch.StartNew();
                // Updated before Navigate, so the harvest bridge sees the new section during
                // loading.
                _currentSectionId = sec.Id;
                ZalladorLogger.WebView.NavStart(sec.Id, sec.Url, _navCid);

                UpdateSectionSelection(sec.Id);
                TxtSection.Text = sec.DisplayName;
                TxtSectionTitle.Text = sec.DisplayName;
                TxtLoading.Text = "正在载入 " + sec.DisplayName + "…";
                PanelLoading.Visibility = Visibility.Visible;
                // Navigate returns at once; OnNavigationCompleted hides the loading panel and logs
                // the outcome.
                Web.CoreWebView2.Navigate(sec.Url);
            }
            catch (Exception ex)
            {
                ZalladorLogger.WebView.Exception(ex, "导航到 " + sec.Id + " 失败", _navCid);
                PanelLoading.Visibility = Visibility.Collapsed;
                ShowToast("导航失败：" + ex.Message, warn: true);
            }
        }

        private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // The loading panel is hidden on success and on failure alike.
            PanelLoading.Visibility = Visibility.Collapsed;
            // Elapsed time is 0 when no navigation was started from this window, for example after
            // an in-page link or a Reload.
            long elapsed = _navWatch?.ElapsedMilliseconds ?? 0;
            _navWatch?.Stop();
            // The error status is logged as its integer value, next to the section id that was
            // current when the navigation finished.
            ZalladorLogger.WebView.NavDone(_currentSectionId, e.IsSuccess, (int)e.WebErrorStatus, elapsed, _navCid);

            // A cancelled navigation returns here, before the guard counters refresh and before
            // the session probe, because a newer navigation will complete after it.
            if (!e.IsSuccess)
            {
                // 导航被取消（用户快速切换区段）不弹 toast —— 非异常
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
                ShowToast(DescribeWebError(e.WebErrorStatus), warn: true);
            }

            // The guard counters refresh after every completion that was not cancelled, successful
            // or not.
            UpdateGuardStatus();
            // Fire-and-forget: ProbeSessionAsync catches its own exceptions, and it runs only
            // after a successful load.
            if (e.IsSuccess) _ = ProbeSessionAsync();
        }

        private async Task ProbeSessionAsync()
        {
            // Before the core is ready the probe does not exist, so nothing is probed.
            if (_sessionProbe == null) return;
            try { await _sessionProbe.ProbeAsync(_navCid); }
            catch (Exception ex) { ZalladorLogger.Ui.Exception(ex, "会话探测调用失败"); }
        }

        private void OnSessionStateChanged(ZalladorSessionProbeResult r)
        {
            // The probe may raise this from any thread, so the shared plugin state and the badge
            // are updated together on the Dispatcher.
            Dispatcher.InvokeAsync(() =>
            {
                ZalladorAtlasPlugin.Instance.SessionState = r.State;
                ZalladorAtlasPlugin.Instance.SessionTier = r.Tier;
                ZalladorAtlasPlugin.Instance.CurrentOwnerHash = r.OwnerHash;
                UpdateSessionStatus(r);
            });
        }

        /// <summary>
        /// Always runs on the UI thread, from OnSessionStateChanged or ClearLocalSessionCoreAsync,
        /// because it touches controls and may show a toast.
        /// </summary>
        private void UpdateSessionStatus(ZalladorSessionProbeResult r)
        {
            TxtSession.Text = r.ToBadge();

            string tip;
            // Each known state has its own colour; any other state falls to the default.
            TxtSession.Foreground = new SolidColorBrush(r.State switch
            {
                ZalladorSessionState.SignedIn => Color.FromRgb(0x7B, 0xD8, 0x8F),
                ZalladorSessionState.Expired => Color.FromRgb(0xE0, 0xA4, 0x58),
                ZalladorSessionState.SignedOut => Color.FromRgb(0x8A, 0x97, 0xA8),
                _ => Color.FromRgb(0x5A, 0x66, 0x75),
            });

            // A signed-in session with fewer than 60 minutes left shows a countdown. For example,
            // 45 minutes and tier "A" gives "会话约 45 分钟后过期 · A"; 60 or more, or a null expiry,
            // gives the plain signed-in text.
            tip = r.State switch
            {
                ZalladorSessionState.SignedIn when r.ExpiresInMinutes is { } m && m < 60
                    => $"会话约 {m} 分钟后过期" + (string.IsNullOrEmpty(r.Tier) ? "" : " · " + r.Tier),
                ZalladorSessionState.SignedIn => $"已登录{(string.IsNullOrEmpty(r.Tier) ? "" : " · " + r.Tier)}" + "（点击可打开账户区段）",
                ZalladorSessionState.Expired => "会话已过期，请重新登录",
                ZalladorSessionState.SignedOut => "未登录 —— 点击前往登录",
                _ => r.FailureReason ?? "会话态未知",
            };
            TxtSession.ToolTip = tip;

            // Every Expired result shows the warning toast, so repeated probes repeat it.
            if (r.State == ZalladorSessionState.Expired)
                ShowToast("会话已过期 —— 请重新登录以继续生成与落地", warn: true);
        }

        /// <summary>
        /// All five certificate statuses share one message; any status not listed shows its enum
        /// name in the generic text.
        /// </summary>
        private static string DescribeWebError(CoreWebView2WebErrorStatus status) => status switch
        {
            CoreWebView2WebErrorStatus.HostNameNotResolved => "无法解析域名 —— 请检查网络连接或 DNS",
            CoreWebView2WebErrorStatus.CannotConnect => "无法连接到服务器 —— 站点可能暂时不可用",
            CoreWebView2WebErrorStatus.Timeout => "连接超时 —— 网络较慢或站点无响应",
            CoreWebView2WebErrorStatus.Disconnected => "网络连接已断开",
            CoreWebView2WebErrorStatus.ConnectionAborted => "连接被中断",
            CoreWebView2WebErrorStatus.ConnectionReset => "连接被重置",
            CoreWebView2WebErrorStatus.ServerUnreachable => "服务器不可达",
            CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect
                or CoreWebView2WebErrorStatus.CertificateExpired
                or CoreWebView2WebErrorStatus.ClientCertificateContainsErrors
                or CoreWebView2WebErrorStatus.CertificateRevoked
                or CoreWebView2WebErrorStatus.CertificateIsInvalid => "证书校验失败 —— 出于安全考虑已停止加载",
            CoreWebView2WebErrorStatus.RedirectFailed => "重定向失败",
            CoreWebView2WebErrorStatus.UnexpectedError => "发生未预期的错误",
            _ => $"加载失败（{status}）",
        };

        /// <summary>
        /// Handles alert, confirm and similar page dialogs by showing the message as a toast
        /// instead of a modal window.
        /// </summary>
        private void OnScriptDialogOpening(object? sender, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            // 页面以 alert/confirm 抛出的提示 —— 接管为状态条提示
            ZalladorLogger.WebView.Debug($"页面对话框已接管：{e.Kind}");
            ShowToast(string.IsNullOrWhiteSpace(e.Message) ? "页面提示" : e.Message);
            // Accept answers the dialog at once, so a confirm receives OK without any user input.
            e.Accept();
        }

        private void OnGuardBlocked(string message, bool hard)
        {
            // Blocks show as warning toasts marked with ⊘, and the counters are refreshed on the
            // UI thread.
            Dispatcher.InvokeAsync(() =>
            {
                ShowToast("⊘ " + message, warn: true);
                UpdateGuardStatus();
            });
        }

        private void UpdateGuardStatus()
        {
            if (_guard == null) return;
            var deny = _guard.DenyCount;
            var sub = _guard.SubResourceBlockedCount;
            // The sub-resource count appears only when it is above zero. For example, deny 3 and
            // sub 0 gives "守卫 3"; deny 3 and sub 2 gives "守卫 3（子资源 2）".
            TxtGuard.Text = sub > 0 ? $"守卫 {deny}（子资源 {sub}）" : $"守卫 {deny}";
        }

        // ═════════════════════════════════════════════════════════════════
        //  观看模式（Normal / Cinema / Clean）
        // ═════════════════════════════════════════════════════════════════

        internal ZalladorViewMode ViewMode => _viewMode;

        /// <summary>
        /// 切换观看模式。
        ///
        ///   此处只管"外壳" —— 工具栏/侧栏/状态栏/窗口形态，页面内容不做改动。
        ///
        /// 安全：任何一步失败，就退回常规窗口（Normal + WindowStyle.SingleBorderWindow）。
        /// 出口：Esc、F11、工具栏按钮、退出按钮。
        /// </summary>
        internal void SetViewMode(ZalladorViewMode mode)
        {
            // Asking for the current mode does nothing, so a repeated F11 or Esc causes no window
            // flicker or duplicate log entries.
            if (_viewMode == mode) return;
            var from = _viewMode;

            try
            {
                // 先还原窗口形态，再重建目标形态 —— 一步到位不留中间态
                if (mode == ZalladorViewMode.Normal) RestoreFromImmersive();
                // Shape per transition: to Normal restores the window; to Cinema maximizes it
                // without borders; Cinema to Clean restores it; Normal to Clean keeps the current
                // window shape.
                if (mode == ZalladorViewMode.Cinema) EnterCinema();
                if (mode == ZalladorViewMode.Clean && from == ZalladorViewMode.Cinema) RestoreFromImmersive();

                // The chrome changes before _viewMode is assigned. If it throws, the old mode is
                // still recorded and the catch below forces Normal.
                ApplyChromeVisibility(mode);
                _viewMode = mode;

                // 沉浸模式下把"当前模式"写在顶部提示里
                TxtImmersiveMode.Text = ZalladorViewModeInfo.Label(mode);
                // The button shows the glyph of the mode a click will switch to, not the current
                // mode.
                BtnViewMode.Content = ZalladorViewModeInfo.Glyph(ZalladorViewModeInfo.Next(mode));
                BtnViewMode.ToolTip = $"当前：{ZalladorViewModeInfo.Describe(mode)}{Environment.NewLine}点击切换到：" +
                                      $"{ZalladorViewModeInfo.Label(ZalladorViewModeInfo.Next(mode))}（F11 全屏 · Esc 退回常规）";

                ZalladorLogger.Emit(ZalladorTag.Ui, ZalladorSeverity.Info, "ui.viewmode",
                    $"观看模式 {ZalladorViewModeInfo.Label(from)} → {ZalladorViewModeInfo.Label(mode)}",
                    fields: ZalladorLogger.F(("from", from.ToString()), ("to", mode.ToString())));

                // The exit hint toast appears only when leaving Normal, not when moving between
                // Cinema and Clean.
                if (from == ZalladorViewMode.Normal && mode != ZalladorViewMode.Normal)
                    ShowToast($"{ZalladorViewModeInfo.Label(mode)}模式 —— 按 Esc 或移到顶部退出");
            }
            catch (Exception ex)
            {
                // The fallback restores the window shape, shows all chrome and records Normal, so
                // the window stays usable.
                ZalladorLogger.Ui.Exception(ex, $"切换观看模式失败（{from} → {mode}）");
                // 兜底：任何异常都先确保能退回可操作的常规窗口
                try { RestoreFromImmersive(); ApplyChromeVisibility(ZalladorViewMode.Normal); _viewMode = ZalladorViewMode.Normal; }
                catch { /* 连兜底都失败 —— 至少窗体仍然可关 */ }
            }
        }

        /// <summary>按模式显隐外壳。</summary>
        private void ApplyChromeVisibility(ZalladorViewMode mode)
        {
            // In Normal every panel and row is shown; in Cinema and Clean the toolbar, status bar
            // and rail collapse, and their grid rows and columns go to zero.
            var normal = mode == ZalladorViewMode.Normal;
            PanelToolbar.Visibility = normal ? Visibility.Visible : Visibility.Collapsed;
            PanelStatusBar.Visibility = normal ? Visibility.Visible : Visibility.Collapsed;
            PanelRail.Visibility = normal ? Visibility.Visible : Visibility.Collapsed;

            // 行列定义一并让出，内容顶到边
            RowToolbar.Height = normal ? new GridLength(40) : new GridLength(0);
            RowStatus.Height = normal ? new GridLength(ZalladorConstants.StatusBarHeight) : new GridLength(0);
            // Collapsing a panel alone would leave its fixed-size row or column as an empty band,
            // so the sizes are zeroed too.
            ColRail.Width = normal ? new GridLength(ZalladorConstants.SectionRailWidth) : new GridLength(0);
            // 故事侧栏延续常规态的展开偏好
            ColStoryPanel.Width = normal && ZalladorSettingsStore.Instance.Current.StoryPanelExpanded
                ? new GridLength(ZalladorConstants.StoryPanelWidth) : new GridLength(0);

            // 沉浸模式下才需要的顶部触发区与退出按钮
            ImmersiveOverlay.Visibility = normal ? Visibility.Collapsed : Visibility.Visible;
            // The hint is reset to transparent, so it does not show up at once on the next
            // immersive entry.
            if (normal) ImmersiveHint.Opacity = 0;
        }

        /// <summary>进入影院模式的窗口形态：无边框 + 最大化</summary>
        private void EnterCinema()
        {
            // ??= keeps the first captured rectangle. Going from Clean to Cinema after Cinema
            // keeps the pre-Cinema bounds until RestoreFromImmersive clears them.
            _preImmersive ??= (Left, Top, Width, Height, WindowState);
            WindowState = WindowState.Normal;   // 先还原，再改形态（最大化态下改样式会被覆盖）
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Maximizing a borderless, non-resizable window covers the whole screen, including the
            // taskbar area.
            WindowState = WindowState.Maximized;
        }

        /// <summary>退回普通窗口形态（复位标题栏/尺寸）</summary>
        private void RestoreFromImmersive()
        {
            // Runs even when nothing was saved, for example Clean to Normal; then only the border
            // style and resizing are reset.
            WindowState = WindowState.Normal;   // 先脱离全屏/最大化态
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            if (_preImmersive is { } p)
            {
                var wa = SafeWorkArea();
                // Same clamping as at startup. For example, a saved 1600×900 window on a 1280×680
                // work area returns as 1232×632.
                Width = Math.Min(p.W, Math.Max(320, wa.Width - 48));
                Height = Math.Min(p.H, Math.Max(240, wa.Height - 48));
                // The saved position is applied only if the window fits; otherwise it stays where
                // restoring the Normal state left it.
                if (TryFitIntoWorkArea(p.L, p.T, Width, Height, wa, out var fl, out var ft)) { Left = fl; Top = ft; }
                // A window that was maximized before Cinema goes back to maximized, with the
                // restored bounds as its normal size.
                if (p.State == WindowState.Maximized) WindowState = WindowState.Maximized;
                // Clearing the rectangle lets the next EnterCinema capture fresh bounds.
                _preImmersive = null;
            }
        }

        /// <summary>
        /// Cycles through the modes in the order given by ZalladorViewModeInfo.Next.
        /// </summary>
        private void BtnViewMode_Click(object sender, RoutedEventArgs e)
            => SetViewMode(ZalladorViewModeInfo.Next(_viewMode));

        private void BtnExitImmersive_Click(object sender, RoutedEventArgs e)
            => SetViewMode(ZalladorViewMode.Normal);

        private void ImmersiveOverlay_MouseEnter(object sender, MouseEventArgs e)
        {
            // The top hint appears only in Cinema or Clean; in Normal the overlay is collapsed
            // anyway.
            if (_viewMode == ZalladorViewMode.Normal) return;
            ImmersiveHint.Opacity = 1;
        }

        private void ImmersiveOverlay_MouseLeave(object sender, MouseEventArgs e)
            => ImmersiveHint.Opacity = 0;

        /// <summary>双击内容区 ▸ 影院⇄常规</summary>
        private void Web_DoubleClick()
            => SetViewMode(_viewMode == ZalladorViewMode.Cinema ? ZalladorViewMode.Normal : ZalladorViewMode.Cinema);

        /// <summary>
        /// Only keys handled here are marked handled; every other key, Ctrl+W included, passes on
        /// to the window.
        /// </summary>
        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Esc is taken only outside Normal, so in Normal it still reaches other controls.
                case Key.Escape when _viewMode != ZalladorViewMode.Normal:
                    SetViewMode(ZalladorViewMode.Normal);
                    e.Handled = true;
                    break;
                // F11 switches Cinema on or off; from Clean it goes to Cinema.
                case Key.F11:
                    SetViewMode(_viewMode == ZalladorViewMode.Cinema ? ZalladorViewMode.Normal : ZalladorViewMode.Cinema);
                    e.Handled = true;
                    break;
                // Space toggles playback only without modifiers and while the search box does not
                // have focus, so typing a space in the search stays possible.
                case Key.Space when Keyboard.Modifiers == ModifierKeys.None && !TxtSearch.IsKeyboardFocusWithin:
                    // 播放/暂停（搜索框内让位给空格输入）
                    _ = TogglePlayPauseAsync();
                    e.Handled = true;
                    break;
                // Ctrl+F must be exactly Control; Ctrl+Shift+F is not handled.
                case Key.F when Keyboard.Modifiers == ModifierKeys.Control:
                    // Ctrl+F ▸ 聚焦侧栏搜索
                    TxtSearch.Focus();
                    e.Handled = true;
                    break;
                    // ⚠ 刻意不拦 Ctrl+W —— 窗口须能正常关闭
            }
        }

        // ═════════════════════════════════════════════════════════════════
        //  播放
        // ═════════════════════════════════════════════════════════════════

        /// <summary>空格 ▸ 播放/暂停切换</summary>
        private async Task TogglePlayPauseAsync()
        {
            // A single snapshot drives the choice: pause if playing, otherwise replay the
            // snapshot's story, otherwise show a hint.
            var snap = ZalladorPlayerState.Instance.Snapshot;
            try
            {
                if (snap.Phase == PlayerPhase.Playing) { await ZalladorPlayerState.Instance.PauseAsync(); return; }
                if (!string.IsNullOrEmpty(snap.StoryId))
                {
                    // Only StoryId is set, so LocalOnly keeps its default; a failed result shows
                    // its message as a warning.
                    var r = await ZalladorPlayerState.Instance.PlayAsync(new PlayRequest { StoryId = snap.StoryId });
                    if (!r.Ok) ShowToast(r.Message, warn: true);
                    return;
                }
                ShowToast("还没有选中故事 —— 在侧栏双击一篇即可播放");
            }
            catch (Exception ex) { ZalladorLogger.Ui.Exception(ex, "播放切换失败"); }
        }

        /// <summary>状态栏播放指示器 ▸ 点击切换播放/暂停</summary>
        private async void TxtPlayer_Click(object sender, MouseButtonEventArgs e)
            => await TogglePlayPauseAsync();

        /// <summary>跨线程归位 Dispatcher 的播放事件（订阅者是 UI）</summary>
        private Task MarshalToUiAsync(Func<Task> action)
        {
            // On the UI thread the action runs inline.
            if (Dispatcher.CheckAccess()) return action();
            // InvokeAsync on a Func<Task> yields a task of a task; Unwrap makes the returned task
            // finish when the action's own task finishes, not when it starts.
            return Dispatcher.InvokeAsync(action).Task.Unwrap();
        }

        /// <summary>
        /// Player changes may come from other threads, so the status is updated through the
        /// Dispatcher.
        /// </summary>
        private void OnPlayerStateChanged(ZalladorPlayerSnapshot snap)
            => Dispatcher.InvokeAsync(() => UpdatePlayerStatus(snap));

        /// <summary>底栏播放指示器 ▸ 按播放阶段着色</summary>
        private void UpdatePlayerStatus(ZalladorPlayerSnapshot snap)
        {
            TxtPlayer.Text = snap.ToStatusLine();
            // Playing, paused and error each have their own colour; idle and any other phase use
            // the same colour as paused.
            TxtPlayer.Foreground = new SolidColorBrush(snap.Phase switch
            {
                PlayerPhase.Playing => Color.FromRgb(0x7B, 0xD8, 0x8F),    // 薄荷绿
                PlayerPhase.Paused => Color.FromRgb(0x8A, 0x97, 0xA8),     // 青霜灰
                PlayerPhase.Error => Color.FromRgb(0xD9, 0x70, 0x70),      // 赭红
                _ => Color.FromRgb(0x8A, 0x97, 0xA8),
            });
            TxtPlayer.ToolTip = snap.Phase switch
            {
                PlayerPhase.Playing => $"{snap.Title}（点击暂停）" + (snap.Source == PlayerSource.LocalAudio ? " · 本地音频" : " · 云端"),
                PlayerPhase.Paused => $"{snap.Title}（点击继续）",
                PlayerPhase.Error => snap.ErrorReason ?? "播放出错",
                _ => "未播放 —— 在侧栏双击一篇故事即可播放",
            };
        }

        /// <summary>双击故事行的播放入口（有本地音频 ▸ 直接播放）</summary>
        internal async Task<PlayResult> PlayStoryAsync(string storyId, bool localOnly)
        {
            // A story missing from the local store fails at once, with no navigation and no
            // playback.
            var st = ZalladorStoryStore.Instance.Get(storyId);
            if (st == null) return PlayResult.Fail("本地库中没有故事 " + storyId);

            // With local audio the story plays directly, and the current section is left alone.
            if (st.HasAudio)
                return await ZalladorPlayerState.Instance.PlayAsync(new PlayRequest { StoryId = storyId, LocalOnly = localOnly });

            // 无本地音频 ▸ 先跳到 sleep-player 区段再播放
            if (!string.Equals(_currentSectionId, "sleep-player", StringComparison.OrdinalIgnoreCase))
            {
                // Without local audio, the sleep-player section is opened first unless it is
                // already current; if the registry lacks it, playback is attempted anyway.
                var sec = ZalladorEndpointRegistry.Instance.GetSection("sleep-player");
                if (sec != null) NavigateToSection(sec);
            }
            // NavigateToSection only starts loading, so PlayAsync is called before that navigation
            // completes.
            return await ZalladorPlayerState.Instance.PlayAsync(new PlayRequest { StoryId = storyId, LocalOnly = localOnly });
        }

        // ═════════════════════════════════════════════════════════════════
        //  故事落地
        // ═════════════════════════════════════════════════════════════════

        /// <summary>刷新侧栏故事列表 —— 按国家分组 + 搜索（按坐标 / 按文本）</summary>
        private void RefreshStoryPanel()
        {
            try
            {
                // The whole list is rebuilt on each call: after a search keystroke, a harvest, a
                // cleared search and at startup.
                PanelStories.Children.Clear();
                var kw = TxtSearch.Text?.Trim() ?? string.Empty;

                IReadOnlyList<HarvestedStory> items;
                // A non-empty search returns early and skips the grouped view; the finally block
                // still updates the library status.
                if (kw.Length > 0)
                {
                    // 坐标搜索：「纬度, 经度」
                    if (TryParseCoordinate(kw, out var qLat, out var qLng))
                    {
                        // Coordinate search looks 50 km around the point and returns at most 50
                        // hits.
                        const double radiusKm = 50;
                        var hits = ZalladorGeoIndex.Instance.Nearby(qLat, qLng, radiusKm, 50);

                        // ToDictionary needs each StoryId to be unique ignoring case; a duplicate
                        // throws into the catch below and leaves only what was already added.
                        var distMap = hits.ToDictionary(h => h.StoryId, h => h.DistanceKm, StringComparer.OrdinalIgnoreCase);
                        // Hits whose story is no longer in the store are dropped, so the header
                        // count can be below the number of index hits.
                        var rich = hits.Select(h => ZalladorStoryStore.Instance.Get(h.StoryId)).Where(x => x != null).Select(x => x!).ToList();
                        RenderStoryList(rich, header: $"坐标附近 {rich.Count} 篇（{qLat:F4}, {qLng:F4} · {radiusKm:F0}km）", distMap);
                    }
                    else
                    {
                        // Text search returns at most 50 matches from the store.
                        items = ZalladorStoryStore.Instance.Search(kw, 50);
                        RenderStoryList(items, header: $"搜索「{kw}」命中 {items.Count} 篇");
                    }
                    return;
                }

                items = ZalladorStoryStore.Instance.All;
                // An empty library shows a help message instead of groups.
                if (items.Count == 0)
                {
                    PanelStories.Children.Add(new TextBlock
                    {
                        Text = "本地还没有故事。" + Environment.NewLine + Environment.NewLine + "在地球上选一个地方，听完点「落地当前」留下它 —— 之后断网也能重听。",
                        TextWrapping = TextWrapping.Wrap, FontSize = 11.5, LineHeight = 19,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x5A, 0x66, 0x75)),
                        Margin = new Thickness(2, 20, 2, 0),
                    });
                    return;
                }

                // The "未定位" group always comes last; the others are ordered by size, largest
                // first. For example, groups A(5), B(2) and 未定位(7) appear as A, B, 未定位.
                foreach (var grp in items
                    .GroupBy(GroupKeyOf)
                    .OrderBy(g => g.Key == "未定位" ? 1 : 0)
                    .ThenByDescending(g => g.Count()))
                {
                    PanelStories.Children.Add(new TextBlock
                    {
                        Text = $"{grp.Key}（{grp.Count()}）",
                        Style = (Style)FindResource("GroupHeaderStyle"),
                        Margin = new Thickness(2, 10, 0, 4),
                    });
                    // Within a group, the most recently harvested stories come first.
                    foreach (var st in grp.OrderByDescending(x => x.HarvestedAtUtc))
                        PanelStories.Children.Add(BuildStoryRow(st));
                }
            }
            catch (Exception ex) { ZalladorLogger.Ui.Exception(ex, "刷新故事侧栏失败"); }
            finally { UpdateLibraryStatus(); }
        }

        /// <summary>渲染一组故事（可附带距离，单位千米）</summary>
        private void RenderStoryList(IReadOnlyList<HarvestedStory> items, string header, IReadOnlyDictionary<string, double>? distances = null)
        {
            PanelStories.Children.Add(new TextBlock
            {
                Text = header,
                Style = (Style)FindResource("GroupHeaderStyle"),
                Margin = new Thickness(2, 10, 0, 4),
            });
            // An empty result still shows its header, followed by a hint about the accepted search
            // forms.
            if (items.Count == 0)
            {
                PanelStories.Children.Add(new TextBlock
                {
                    Text = "没有命中。试试地名、标题，或「纬度, 经度」。",
                    TextWrapping = TextWrapping.Wrap, FontSize = 11.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x5A, 0x66, 0x75)),
                    Margin = new Thickness(2, 4, 2, 0),
                });
                return;
            }
            // Stories missing from the distance map, or all stories when there is no map, get no
            // distance text.
            foreach (var st in items) PanelStories.Children.Add(BuildStoryRow(st, distances != null && distances.TryGetValue(st.StoryId, out var d) ? d : null));
        }

        /// <summary>
        /// Stories without coordinates go under "未定位"; located ones go under country, then place,
        /// then the generic located label. A place name can therefore sit in the same list as
        /// country names.
        /// </summary>
        private static string GroupKeyOf(HarvestedStory s)
        {
            if (!s.HasCoordinate) return "未定位";
            if (!string.IsNullOrWhiteSpace(s.Country)) return s.Country!;
            if (!string.IsNullOrWhiteSpace(s.Place)) return s.Place!;
            return "已定位";
        }

        private FrameworkElement BuildStoryRow(HarvestedStory st, double? distanceKm = null)
        {
            // 深色底卡片 + 左侧音符标注有音频
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x11, 0x16, 0x1D)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = (object?)st.Excerpt ?? st.Title,   // 悬停看原文摘录
            };

            // Three columns: fixed marker, flexible title block, and an auto-width column for the
            // rarity badge.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // ♪ in green marks stories with local audio; ○ in grey marks those without.
            grid.Children.Add(new TextBlock
            {
                Text = st.HasAudio ? "♪" : "○", FontSize = 11, Width = 16, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0),
                Foreground = new SolidColorBrush(st.HasAudio ? Color.FromRgb(0x7B, 0xD8, 0x8F) : Color.FromRgb(0x5A, 0x66, 0x75)),
            });

            var mid = new StackPanel();
            mid.Children.Add(new TextBlock
            {
                Text = st.Title, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(Color.FromRgb(0xD6, 0xDE, 0xE8)),
            });
            // 次行 ▸ 距离 · 年代 · 地点（都没有时显示字数）
            var sub = new List<string>(3);
            // Distances under 1 km are shown in metres. For example, 0.42 shows as "420m" and
            // 3.456 as "3.5km".
            if (distanceKm is { } d) sub.Add(d < 1 ? $"{d * 1000:F0}m" : $"{d:F1}km");
            if (!string.IsNullOrEmpty(st.Era)) sub.Add(st.Era!);
            if (!string.IsNullOrEmpty(st.Place)) sub.Add(st.Place!);
            // The word count is shown only when there is no distance, era or place, and only if it
            // is positive.
            if (sub.Count == 0 && st.WordCount > 0) sub.Add($"{st.WordCount} 字");
            // The second line is added only when it has at least one part.
            if (sub.Count > 0) mid.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", sub), FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = new SolidColorBrush(Color.FromRgb(0x5A, 0x66, 0x75)),
                Margin = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(mid, 1);
            grid.Children.Add(mid);

            // 右侧显示稀有度
            if (!string.IsNullOrEmpty(st.Rarity))
            {
                // The rarity badge is added only for a non-empty value.
                var badge = new TextBlock
                {
                    Text = st.Rarity, FontSize = 10, FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Top,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x5F, 0xB8, 0xC7)),
                };
                Grid.SetColumn(badge, 2);
                grid.Children.Add(badge);
            }

            border.Child = grid;
            border.MouseLeftButtonUp += (_, e) =>
            {
                // A click count of two or more starts playback, fire-and-forget, since that method
                // catches its own exceptions; anything else selects the story.
                if (e.ClickCount >= 2) _ = OnStoryRowDoubleClicked(st);
                else OnStoryRowClicked(st);
            };
            return border;
        }

        private void OnStoryRowClicked(HarvestedStory st)
        {
            // 单击 ▸ 将该故事设为当前目标 + 状态提示（不触发导航，避免打断当前播放）
            var coord = st.HasCoordinate ? $"（{st.Lat!.Value:F4}, {st.Lng!.Value:F4}）" : "（未定位）";
            // A single click only shows details and sets the active story; it neither navigates
            // nor plays.
            ShowToast($"{st.Title} {coord} · {st.WordCount} 字" + (st.HasAudio ? " · 含音频" : ""));
            // The active story is set on both the harvest bridge, if it exists, and the plugin, so
            // both agree.
            if (_harvest != null) _harvest.ActiveStoryId = st.StoryId;
            ZalladorAtlasPlugin.Instance.ActiveStoryId = st.StoryId;
        }

        /// <summary>
        /// 双击故事行 ▸ 播放
        ///
        ///   有音频 ▸ 直接播放本地音频
        ///   无音频 ▸ 跳到 sleep-player 区段后播放
        /// </summary>
        private async Task OnStoryRowDoubleClicked(HarvestedStory st)
        {
            try
            {
                // The active story is set before playback starts, even if playback then fails.
                if (_harvest != null) _harvest.ActiveStoryId = st.StoryId;
                ZalladorAtlasPlugin.Instance.ActiveStoryId = st.StoryId;

                var r = await PlayStoryAsync(st.StoryId, localOnly: false);
                if (!r.Ok) { ShowToast(r.Message, warn: true); return; }
                // A Noop result is a success that needs no "now playing" toast.
                if (!r.Noop) ShowToast($"▶ {st.Title}");
            }
            catch (Exception ex) { ZalladorLogger.Ui.Exception(ex, "双击播放失败"); }
        }

        /// <summary>解析坐标字符串（"纬度,经度" / "纬度，经度" / "纬度 经度"）</summary>
        internal static bool TryParseCoordinate(string input, out double lat, out double lng)
        {
            // Outputs are zero whenever the method returns false before parsing.
            lat = lng = 0; if (string.IsNullOrWhiteSpace(input)) return false;
            // Splits on ASCII comma, full-width comma, space and tab, dropping empty pieces. For
            // example, "31.23, 121.47" and "31.23，121.47" both give two parts.
            var parts = input.Split(new[] { ',', '，', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Anything other than exactly two numbers, such as a three-part input, falls through
            // to text search.
            if (parts.Length != 2) return false;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Invariant culture means the decimal separator is always a dot, whatever the system
            // locale.
            if (!double.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out lat)) return false;
            if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float, inv, out lng)) return false;
            // Parsed numbers out of range are rejected, so they are searched as text instead.
            return ZalladorGeoIndex.IsValidCoordinate(lat, lng);
        }

        private void UpdateLibraryStatus()
        {
            var store = ZalladorStoryStore.Instance;
            // The audio count is appended only when it is positive; an empty library shows 0.
            TxtLibrary.Text = store.Count == 0 ? "📚 0 篇" : $"📚 {store.Count} 篇" + (store.AudioCount > 0 ? $"（♪{store.AudioCount}）" : "");
            // The harvest button follows _webReady on each refresh, so it becomes usable at the
            // first refresh after the core is ready.
            BtnHarvest.IsEnabled = _webReady;
        }

        private void ShowToast(string message, bool warn = false)
        {
            TxtToast.Text = message;
            TxtToast.Foreground = new SolidColorBrush(warn ? Color.FromRgb(0xE0, 0xA4, 0x58) : Color.FromRgb(0x8A, 0x97, 0xA8));
            PanelToast.Visibility = Visibility.Visible;
            // Restarting the timer gives the newest message the full display time, even if an
            // earlier toast was still showing.
            _toastTimer.Stop(); _toastTimer.Start();
            ZalladorLogger.Ui.Toast(message, warn ? "warn" : "info");
        }

        /// <summary>
        /// Goes through OnSectionClicked, so the handoff and disabled rules apply; an unknown id is
        /// only logged.
        /// </summary>
        internal void NavigateToSectionById(string sectionId)
        {
            var sec = ZalladorEndpointRegistry.Instance.GetSection(sectionId);
            if (sec == null) { ZalladorLogger.Ui.Info("NavigateToSectionById：未知区段 " + sectionId); return; }
            OnSectionClicked(sec);
        }

        internal void RequestRefresh()
        {
            // Before the core is ready there is nothing to reload, so the request is ignored.
            if (!_webReady) return;
            try { Web.CoreWebView2.Reload(); }
            catch (Exception ex) { ZalladorLogger.Ui.Exception(ex, "刷新失败"); }
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => RequestRefresh();

        // ───────────────────────────────────────────── 退出登录 / 会话管理 ─

        private async void BtnClearSession_Click(object sender, RoutedEventArgs e)
        {
            // The default button is Cancel, and only an explicit OK goes on to clear the session.
            var ok = MessageBox.Show(this,
                "将清除本插件内保存的登录状态（不影响系统浏览器）。" + Environment.NewLine + Environment.NewLine +
                "下次打开需要重新用手机验证码登录。本地故事库不受影响。" + Environment.NewLine + Environment.NewLine + "确定继续？",
                "清除本地会话", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
            if (ok != MessageBoxResult.OK) return;
            await ClearLocalSessionAsync();
        }

        /// <summary>点击会话徽章 —— 前往账户区段</summary>
        private void TxtSession_Click(object sender, MouseButtonEventArgs e)
        {
            // The badge always opens the auth-login section through the normal click path, so a
            // handoff section opens in the browser.
            var sec = ZalladorEndpointRegistry.Instance.GetSection("auth-login");
            if (sec == null) { ShowToast("未找到账户区段", warn: true); return; }
            OnSectionClicked(sec);
        }

        /// <summary>
        /// The toast variant of ClearLocalSessionCoreAsync, for UI callers.
        /// </summary>
        internal async Task ClearLocalSessionAsync()
        {
            var cleared = await ClearLocalSessionCoreAsync();
            ShowToast(cleared ? "本地会话已清除 —— 下次打开需重新登录" : "清除本地会话失败", warn: !cleared);
        }

        /// <summary>清除本地会话 ▸ 返回结果的无提示路径</summary>
        internal async Task<bool> ClearLocalSessionCoreAsync()
        {
            // Before the core is ready there is no probe, and the result is false.
            if (_sessionProbe == null) return false;
            var cleared = await _sessionProbe.ClearLocalSessionAsync();
            // On success the plugin's state and tier are reset, the badge shows signed out, and
            // the page reloads so it drops any stale sign-in.
            if (cleared)
            {
                ZalladorAtlasPlugin.Instance.SessionState = ZalladorSessionState.SignedOut;
                ZalladorAtlasPlugin.Instance.SessionTier = null;
                UpdateSessionStatus(ZalladorSessionProbeResult.SignedOut());
                RequestRefresh();
            }
            return cleared;
        }

        // ───────────────────────────────────────────── 工具栏按钮 ─

        private void BtnTogglePanel_Click(object sender, RoutedEventArgs e)
        {
            // Only the column changes here; the setting that ApplyChromeVisibility reads is
            // updated by SaveWindowState, so leaving and re-entering Normal restores the saved
            // preference.
            var expanded = ColStoryPanel.Width.Value > 0;
            ColStoryPanel.Width = expanded ? new GridLength(0) : new GridLength(ZalladorConstants.StoryPanelWidth);
            ZalladorLogger.Ui.Debug("故事库侧栏 " + (expanded ? "折叠" : "展开"));
        }

        private void BtnConfig_Click(object sender, RoutedEventArgs e)
            => ZalladorAtlasPlugin.Instance.OpenConfigWindow();

        private void BtnOpenLibrary_Click(object sender, RoutedEventArgs e)
            => ZalladorAtlasPlugin.Instance.OpenStoryFolder();

        private async void BtnHarvest_Click(object sender, RoutedEventArgs e)
        {
            // Harvest needs both the bridge and a ready core.
            if (_harvest == null || !_webReady) { ShowToast("承载内核尚未就绪", warn: true); return; }
            ZalladorLogger.NewCorrelationId();
            // The button is disabled for the duration so a second click cannot start another
            // harvest; finally enables it again even after an exception.
            BtnHarvest.IsEnabled = false;
            try
            {
                ShowToast("正在落地…");
                var r = await HarvestCoreAsync();
                ShowToast(r.Message, warn: !r.Ok);
                if (r.Ok) RefreshStoryPanel();
            }
            catch (Exception ex) { ZalladorLogger.Ui.Exception(ex, "落地当前失败"); ShowToast("落地失败：" + ex.Message, warn: true); }
            finally { BtnHarvest.IsEnabled = true; }
        }

        /// <summary>
        /// 从当前页面推断故事 id 并落地 —— 工具栏与外部调用共用。
        /// <paramref name="explicitId"/> 非空时直接用它。
        /// </summary>
        internal async Task<HarvestOutcome> HarvestCoreAsync(string? explicitId = null)
        {
            // Shared by the toolbar and outside callers; returns a failure outcome, without a
            // toast, when the core is not ready.
            if (_harvest == null || !_webReady) return HarvestOutcome.Fail("承载内核尚未就绪");
            var cid = ZalladorLogger.NewCorrelationId();

            var id = explicitId;
            // Without an explicit id, the id is read from the current page by script.
            if (string.IsNullOrWhiteSpace(id)) id = await TryResolveCurrentContentIdAsync(cid);
            if (string.IsNullOrWhiteSpace(id)) return HarvestOutcome.Fail("未能识别当前故事 —— 可用页面的导出按钮，下载会自动落地");

            var outcome = await _harvest.HarvestByPulseIdAsync(id, cid);
            // On success the story list refreshes and the new story becomes active on both the
            // bridge and the plugin.
            if (outcome.Ok)
            {
                RefreshStoryPanel();
                _harvest.ActiveStoryId = outcome.StoryId;
                ZalladorAtlasPlugin.Instance.ActiveStoryId = outcome.StoryId;
            }
            return outcome;
        }

        private async Task<string?> TryResolveCurrentContentIdAsync(string cid)
        {
            try
            {
                // The script tries the id, story and pulse query parameters in turn, then a window
                // global, then a trailing path segment of at least 16 hex digits or dashes; any
                // script error yields a null id.
                var raw = await Web.CoreWebView2.ExecuteScriptAsync(@"
(function () {
  try {
    var u = new URL(location.href);
    var id = u.searchParams.get('id') || u.searchParams.get('story') || u.searchParams.get('pulse');
    if (!id && window.__ZALLADOR_CURRENT_STORY__) id = String(window.__ZALLADOR_CURRENT_STORY__);
    if (!id) {
      var m = location.pathname.match(/([0-9a-fA-F-]{16,})$/);
      if (m) id = m[1];
    }
    return JSON.stringify({ id: id || null });
  } catch (e) { return JSON.stringify({ id: null }); }
})()");
                // ExecuteScriptAsync returns the script result as JSON. Since the script returns a
                // JSON string, the value is decoded twice: first to a string, then as a document.
                var json = JsonSerializer.Deserialize<string>(raw);
                if (string.IsNullOrEmpty(json)) return null;
                using var doc = JsonDocument.Parse(json);
                // Only a string-valued id counts; a null or any other kind gives null.
                return doc.RootElement.TryGetProperty("id", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            }
            catch (Exception ex) { ZalladorLogger.Harvest.Warning("识别当前内容 id 失败：" + ex.Message, cid); return null; }
        }

        /// <summary>
        /// Every text change rebuilds the list, including the coordinate or text search.
        /// </summary>
        private void TxtSearch_Changed(object sender, TextChangedEventArgs e) => RefreshStoryPanel();

        /// <summary>
        /// Opens the runtime download page in the default browser; a failure is only logged.
        /// </summary>
        private void BtnInstallRuntime_Click(object sender, RoutedEventArgs e)
        {
            try { Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/") { UseShellExecute = true }); }
            catch (Exception ex) { ZalladorLogger.Ui.Exception(ex, "打开运行时下载页失败"); }
        }

        /// <summary>
        /// Teardown order matters: stop the timer, detach the guard and harvest bridges,
        /// unsubscribe from the player, detach the player, remove the core handlers, then dispose
        /// the control.
        /// </summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            try
            {
                _toastTimer.Stop();
                _guard?.Detach();
                _harvest?.Detach();
                // Unsubscribing before Detach keeps this closed window's handler from being called
                // during the shared player's teardown.
                ZalladorPlayerState.Instance.Changed -= OnPlayerStateChanged;   // 先退订，再断开播放桥
                ZalladorPlayerState.Instance.Detach();
                // Web.CoreWebView2 exists only after successful initialization, and each removal
                // has its own try so one failure cannot skip the next.
                if (_webReady)
                {
                    try { Web.CoreWebView2.NavigationCompleted -= OnNavigationCompleted; } catch { }
                    try { Web.CoreWebView2.ScriptDialogOpening -= OnScriptDialogOpening; } catch { }
                }
                // Disposing the control releases its browser process resources; it is the last
                // step, after every handler that uses the core is gone.
                Web.Dispose();
                ZalladorLogger.Ui.Info("寰舆台窗口已关闭");
            }
            catch (Exception ex) { ZalladorLogger.Ui.Exception(ex, "窗口关闭清理失败"); }
        }
    }
}
