/*
 * Runs a system tray icon on its own STA message-pump thread and keeps its icon, tooltip and
 * right-click menu in step with application state. Initialize renders the icon frames and starts
 * the thread. It then waits up to five seconds for the thread to create the NotifyIcon, the
 * optional animation timer and a hidden marshalling control, and subscribes to state, language,
 * mode, plugin, local-model and TTNet events, each of which hands its work to RunOnWfThread. Every
 * rebuild creates a fresh ContextMenuStrip section by section, each section guarded so a failure
 * drops only that section, then trims it by UI mode, attaches it and releases the old menu later.
 * Two UI threads share this object: tray controls are touched on the STA thread, while clicks that
 * open windows or write voice state are passed to the WPF dispatcher through InvokeOnWpfThread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.Tray
{
    public sealed class TrayIconManager : IDisposable
    {
        /// <summary>
        /// Lazy with its default thread-safety mode builds the single instance on first access to
        /// Instance, and the private constructor keeps other code from creating a second one, so
        /// every event handler and the tray thread work against one shared set of fields.
        /// </summary>
        private static readonly Lazy<TrayIconManager> _instance = new(() => new TrayIconManager());
        public static TrayIconManager Instance => _instance.Value;

        /// <summary>
        /// Created on the STA thread inside Initialize; RunOnWfThread treats a null value as "tray
        /// thread not ready" and drops every request, which is also the state left after an
        /// initialization timeout.
        /// </summary>
        private ApplicationContext?   _wfContext;
        /// <summary>
        /// Compared against Thread.CurrentThread in RunOnWfThread to decide whether an action may
        /// run inline, and joined for up to three seconds in Dispose.
        /// </summary>
        private Thread?               _wfThread;
        /// <summary>
        /// Holds only the TTNet event bus subscription tokens; Dispose releases each one and clears
        /// the list.
        /// </summary>
        private readonly List<IDisposable> _eventSubs = new();

        // 认知负荷仪进度条：由 WF 线程写入与读取
        private System.Windows.Forms.ToolStripProgressBar? _cohortProgressBar;
        /// <summary>
        /// Both references point at items inside the menu that is currently attached, so
        /// UpdateCohortProgressBar can repaint them in place without a full rebuild; they are
        /// replaced whenever a rebuild includes the TTNet section, and the previous ones are
        /// disposed along with the old menu.
        /// </summary>
        private System.Windows.Forms.ToolStripMenuItem?    _cohortProgressLabel;
        private volatile int _cohortProgressPercent;  // 0–100
        /// <summary>
        /// The phase is kept as an int and cast back to CohortPhase when the menu is built; both
        /// fields are written by UpdateCohortProgressBar before its null and disposed checks, so a
        /// rebuild shows the latest reported values even when no bar was attached at the time.
        /// </summary>
        private volatile int _cohortPhaseInt;         // CohortPhase 枚举值
        /// <summary>
        /// Created, read and disposed only on the tray thread; it is null before initialization and
        /// after the message loop's cleanup, which is why most paths check it first.
        /// </summary>
        private NotifyIcon?              _notifyIcon;
        /// <summary>
        /// Filled once by BuildProgrammaticIcons before the tray thread starts, read by
        /// GetStateIcon and AdvanceAnimFrame, and disposed in Dispose.
        /// </summary>
        private readonly Dictionary<TrayIconState, BitmapIconSet> _iconSets = new();
        private TrayIconState _currentState;
        /// <summary>
        /// Index of the frame currently shown for _currentState; RefreshIcon resets it to 0 when
        /// the state changes and AdvanceAnimFrame wraps it by the frame count.
        /// </summary>
        private int _animFrame;
        private System.Windows.Forms.Timer? _animTimer;
        /// <summary>
        /// One tick every 125 ms is eight frames per second, so a six-frame state loops every 750
        /// ms and a four-frame state every 500 ms.
        /// </summary>
        private const int AnimIntervalMs = 125;
        /// <summary>
        /// Set first thing in Dispose and read by RebuildContextMenuInternal on the tray thread, so
        /// any rebuild that runs after Dispose begins returns without creating a new menu.
        /// </summary>
        private volatile bool _disposing;

        // STA 线程上用于跨线程 Invoke 的 Control（替代 WPF Dispatcher.Invoke）
        private System.Windows.Forms.Control? _invokeHelper;

        private TrayIconManager() { }

        /// <summary>
        /// Must run once before the other members do any work, because until the tray thread is
        /// ready RunOnWfThread silently drops actions. It throws InvalidOperationException only
        /// when the tray thread reported an exception within the five-second wait; a timeout is
        /// logged and execution carries on to the event subscriptions.
        /// </summary>
        public void Initialize()
        {
            Logger.Info("[Tray] 开始初始化，预渲染图标...", "Initialize");
            // Frames are built here on the calling thread before the tray thread starts, because
            // that thread's first step reads them through GetStateIcon when it creates the
            // NotifyIcon.
            BuildProgrammaticIcons();
            Logger.Debug("[Tray] 图标帧预渲染完成", "Initialize");

            // 等待 WinForms 线程初始化完成的信号
            using var ready = new ManualResetEventSlim(false);
            // Written by the tray thread and read here after the wait; ready.Set in the finally
            // block is what publishes it, so the check below runs only after the event is
            // signalled or the wait has timed out.
            Exception? initError = null;

            // WinForms 消息泵必须在专用 STA 线程中运行
            _wfThread = new Thread(() =>
            {
                // Everything up to ready.Set runs before any message loop exists; an exception
                // anywhere in this block is recorded in initError and the thread ends without
                // entering Application.Run.
                try
                {
                    Logger.Info("[Tray/WF] WinForms STA 线程启动", "Initialize");
                    // 启用在当前线程启动的那些应用程序的可视化样式
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Logger.Info("[Tray/WF] EnableVisualStyles 完成", "Initialize");
                    // The same context is passed to Application.Run later, and its non-null value
                    // is the first readiness flag RunOnWfThread checks.
                    _wfContext = new ApplicationContext();

                    // Visible is set at creation, so the icon appears as soon as the thread
                    // reaches this point, showing the pre-rendered frame for the current state.
                    _notifyIcon = new NotifyIcon
                    {
                        Visible = true,
                        Icon    = GetStateIcon(_currentState),
                        Text    = BuildTooltip()
                    };
                    Logger.Info("[Tray/WF] NotifyIcon 已创建，Visible=true", "Initialize");

                    _notifyIcon.MouseClick      += OnMouseClick;
                    _notifyIcon.MouseDoubleClick += OnMouseDoubleClick;

                    // The animation timer exists only when the config flag is set at startup;
                    // without it, multi-frame states keep showing the frame GetStateIcon picked.
                    if (ConfigurationManager.Instance.Current.TrayIcon.Animated)
                    {
                        // A Windows Forms timer raises Tick on the thread running its message
                        // loop, so AdvanceAnimFrame touches the NotifyIcon only from this thread.
                        _animTimer          = new System.Windows.Forms.Timer { Interval = AnimIntervalMs };
                        _animTimer.Tick    += (_, _) => AdvanceAnimFrame();
                        _animTimer.Start();
                        Logger.Info($"[Tray/WF] 动画计时器已启动，帧间隔={AnimIntervalMs}ms", "Initialize");
                    }

                    // 创建跨线程 Invoke 用的 Control（必须在 STA 线程上）
                    _invokeHelper = new System.Windows.Forms.Control();
                    // Reading Handle forces the window handle to be created on this STA thread;
                    // BeginInvoke then posts to this thread's queue, and the IsHandleCreated check
                    // in RunOnWfThread passes.
                    _ = _invokeHelper.Handle;  // 强制创建 HWND，确保 Invoke 可用
                    Logger.Info("[Tray/WF] 跨线程 InvokeHelper Control 已创建", "Initialize");

                    // The first menu is built before ready is signalled, so when initialization
                    // succeeds the caller gets a tray icon that already has a menu.
                    RebuildContextMenuInternal();
                    Logger.Info("[Tray/WF] 初始化完成，通知主线程", "Initialize");
                }
                catch (Exception ex)
                {
                    initError = ex;
                    Logger.Exception(ex, "[Tray/WF] WinForms 线程初始化失败", "Initialize");
                }
                finally { ready.Set(); }

                if (initError != null) return;

                Logger.Info("[Tray/WF] 进入 WinForms 消息泵 (Application.Run)", "Initialize");
                // Application.Run blocks until Application.ExitThread is called on this thread, as
                // Dispose does, and the finally block then hides and disposes the NotifyIcon and
                // marshalling control on the thread that owns them.
                try   { Application.Run(_wfContext); }
                catch (Exception ex) { Logger.Exception(ex, "[Tray/WF] WinForms 消息泵异常退出", "Initialize"); }
                finally
                {
                    Logger.Info("[Tray/WF] WinForms 消息泵退出，清理资源", "Initialize");
                    // Setting Visible to false before Dispose takes the icon out of the
                    // notification area at once; each cleanup step has its own empty catch so one
                    // failure does not stop the other.
                    try { if (_notifyIcon != null) { _notifyIcon.Visible = false; _notifyIcon.Dispose(); _notifyIcon = null; } } catch { }
                    try { _invokeHelper?.Dispose(); _invokeHelper = null; } catch { }
                }
            })
            {
                // As a background thread it does not keep the process alive by itself.
                Name         = "BRINOTRO-WinForms-STA",
                IsBackground = true
            };
            // SetApartmentState has to be called before Start; Windows Forms controls and the
            // shell notification icon need a single-threaded apartment.
            _wfThread.SetApartmentState(ApartmentState.STA);
            _wfThread.Start();

            // 等待 WinForms 线程初始化完成（最多 5 秒）
            if (!ready.Wait(TimeSpan.FromSeconds(5)))
            {
                // No exception is thrown on timeout; the subscriptions below are still registered,
                // and their actions are dropped by RunOnWfThread until the context and helper
                // control exist.
                Logger.Error("[Tray] WinForms 线程初始化超时（5秒），托盘图标可能不可用", "Initialize");
            }
            else if (initError != null)
            {
                Logger.Error($"[Tray] WinForms 线程初始化失败: {initError.Message}", "Initialize");
                // The tray thread's exception becomes InnerException, and leaving here means none
                // of the event subscriptions below are registered.
                throw new InvalidOperationException("托盘图标初始化失败", initError);
            }
            else
            {
                Logger.Info("[Tray] WinForms STA 线程就绪，托盘图标可用", "Initialize");
            }

            // 订阅应用状态变化
            AppState.Instance.PropertyChanged += (_, e) =>
            {
                // Only these AppState properties cause a refresh; any other property name is
                // ignored. A change to IsMuted, for example, repaints the icon, updates the
                // tooltip and rebuilds the whole menu, in that order, as one action on the tray
                // thread.
                bool triggerRebuild = e.PropertyName is nameof(AppState.RunState)
                                                     or nameof(AppState.Emotion)
                                                     or nameof(AppState.IsMuted)
                                                     or nameof(AppState.UnityVisible)
                                                     or nameof(AppState.IpcConnected)
                                                     or nameof(AppState.LicenseStatus)
                                                     or nameof(AppState.VoiceControlEnabled)
                                                     or nameof(AppState.WakewordEnabled)
                                                     or nameof(AppState.VoiceInputMutedByUnity);
                if (triggerRebuild)
                {
                    RunOnWfThread(() => { RefreshIcon(); RefreshTooltip(); RebuildContextMenuInternal(); });
                }
            };

            // 菜单文本绑定 L10n.T(...)，语言切换时需要重建菜单
            I18n.LocalizationManager.Instance.LanguageChanged += () =>
            {
                // Language, UI mode, plugin status, local model status and TTNet membership
                // changes only rebuild the menu; they leave the icon and tooltip untouched.
                RunOnWfThread(RebuildContextMenuInternal);
            };
            Core.UiModeState.ModeChanged += _ =>
            {
                RunOnWfThread(RebuildContextMenuInternal);
            };

            // 订阅插件状态变化，同步更新托盘菜单徽章（Active 计数）
            BRINOTRO.TrayTool.Plugins.PluginRegistry.Instance.PluginStatusChanged += (_, _) =>
            {
                RunOnWfThread(RebuildContextMenuInternal);
            };


            // 订阅 LocMind 状态变化，确保托盘菜单项根据状态即时调色
            BRINOTRO.LocMind.Core.LocMindService.Instance.StatusChanged += (_, _) =>
            {
                RunOnWfThread(RebuildContextMenuInternal);
            };

            // 订阅 TTNet 对端状态变化，动态更新菜单中的在线状态区块
            _eventSubs.Add(TTNet.Events.TTNetEventBus.Instance.Subscribe<TTNet.TTNetPeerStatusChangedEvent>(_ =>
            {
                // Subscribe returns a disposable token kept in _eventSubs, unlike the += handlers
                // above, so Dispose can detach these TTNet handlers.
                RunOnWfThread(RebuildContextMenuInternal);
            }));

            // 认知负荷仪：订阅进度事件，更新托盘菜单内嵌进度条
            _eventSubs.Add(TTNet.Events.TTNetEventBus.Instance.Subscribe<TTNet.Events.CohortProgressEvent>(evt =>
            {
                // Progress events repaint the existing bar and label in place instead of
                // rebuilding the menu; the event object is captured and read later on the tray
                // thread.
                RunOnWfThread(() => UpdateCohortProgressBar(evt));
            }));

            // 认知负荷仪：成员加入/离去后触发完整菜单重建（成员列表区需要重建）
            _eventSubs.Add(TTNet.Events.TTNetEventBus.Instance.Subscribe<TTNet.Events.CohortMemberJoinedEvent>(_ =>
                RunOnWfThread(RebuildContextMenuInternal)));
            // Joins and leaves need a full rebuild because the member rows are created only inside
            // RebuildContextMenuCore.
            _eventSubs.Add(TTNet.Events.TTNetEventBus.Instance.Subscribe<TTNet.Events.CohortMemberLeftEvent>(_ =>
                RunOnWfThread(RebuildContextMenuInternal)));
        }

        // ── 线程封送工具 ─────────────────────────────────────────

        /// <summary>
        /// 在 WinForms 消息泵线程执行 action（线程安全）
        /// WinForms NotifyIcon / ContextMenuStrip 必须从其 STA 线程访问
        /// 从 ThreadPool / WPF 线程调用时通过 Control.BeginInvoke 封送
        /// </summary>
        private void RunOnWfThread(Action action)
        {
            // Three outcomes: dropped when the tray thread has no context yet, run at once when
            // already on the tray thread, or posted through the helper control. Only the inline
            // path has finished when this method returns, so callers from other threads must not
            // expect the effect to be visible right away.
            if (_wfContext == null)
            {
                Logger.Debug("[Tray] RunOnWfThread: WinForms 上下文未就绪，跳过", "RunOnWfThread");
                return;   // 线程尚未启动或初始化失败，静默跳过
            }

            // 已经在 WF 线程上 → 直接执行
            if (Thread.CurrentThread == _wfThread)
            {
                // Exceptions are logged and swallowed on both paths, so a failing action never
                // escapes into an event publisher or the message loop.
                try   { action(); }
                catch (Exception ex) { Logger.Exception(ex, "[Tray/WF] 直接执行操作时异常", "RunOnWfThread"); }
                return;
            }

            // 从其他线程 → 通过 InvokeHelper Control 跨线程封送
            var helper = _invokeHelper;
            // The local copy guards against the message loop's cleanup setting _invokeHelper to
            // null between this check and the BeginInvoke call.
            if (helper == null || !helper.IsHandleCreated)
            {
                Logger.Debug("[Tray] RunOnWfThread: InvokeHelper 未就绪，跳过", "RunOnWfThread");
                return;
            }
            // BeginInvoke does not wait; the action is queued behind any messages already pending
            // on the tray thread.
            helper.BeginInvoke(() =>
            {
                try   { action(); }
                catch (Exception ex) { Logger.Exception(ex, "[Tray/WF] BeginInvoke 执行操作时异常", "RunOnWfThread"); }
            });
        }

        // ── 图标刷新 ──────────────────────────────────────────────

        private void RefreshIcon()
        {
            // The frame index is reset only on an actual state change, so refreshing the same
            // state again keeps the animation where it was.
            var next = DetermineIconState();
            if (next != _currentState) { _currentState = next; _animFrame = 0; }
            if (_notifyIcon != null) _notifyIcon.Icon = GetStateIcon(_currentState);
        }

        private void RefreshTooltip()
        {
            if (_notifyIcon != null) _notifyIcon.Text = BuildTooltip();
        }

        /// <summary>
        /// Monitoring and IpcLost use a fixed priority: muted wins over every emotion, then Happy
        /// or React, then Talking, then Think, else Idle. For example IsMuted true with Emotion
        /// Talking gives Muted, while unmuted Talking gives Talking. Standby, Initializing,
        /// Recovering and any unlisted run state show Offline.
        /// </summary>
        private TrayIconState DetermineIconState()
        {
            var s = AppState.Instance;
            return s.RunState switch
            {
                AppRunState.Standby    => TrayIconState.Offline,
                AppRunState.Initializing => TrayIconState.Offline,
                AppRunState.Recovering   => TrayIconState.Offline,
                AppRunState.Connecting => TrayIconState.Connecting,
                AppRunState.Attaching  => TrayIconState.Connecting,
                AppRunState.Error      => TrayIconState.Error,
                AppRunState.Monitoring or AppRunState.IpcLost =>
                    s.IsMuted        ? TrayIconState.Muted :
                    s.Emotion is CharacterEmotion.Happy or CharacterEmotion.React ? TrayIconState.Happy :
                    s.Emotion == CharacterEmotion.Talking  ? TrayIconState.Talking :
                    s.Emotion == CharacterEmotion.Think    ? TrayIconState.Thinking : TrayIconState.Idle,
                _ => TrayIconState.Offline
            };
        }

        /// <summary>
        /// A null or empty skin name falls back to the fixed default label. Only the online key
        /// receives the name, and Recovering uses the connecting key here even though
        /// DetermineIconState shows it as Offline.
        /// </summary>
        private string BuildTooltip()
        {
            var skinName = AppState.Instance.CurrentSkinName;
            var name     = string.IsNullOrEmpty(skinName) ? "BRINOTRO" : skinName;
            return AppState.Instance.RunState switch
            {
                AppRunState.Monitoring => I18n.L10n.T("app.tooltip.online", name),
                AppRunState.IpcLost    => I18n.L10n.T("app.tooltip.online", name),
                AppRunState.Connecting  => I18n.L10n.T("app.tooltip.connecting"),
                AppRunState.Attaching  => I18n.L10n.T("app.tooltip.connecting"),
                AppRunState.Recovering => I18n.L10n.T("app.tooltip.connecting"),
                AppRunState.Error      => I18n.L10n.T("app.tooltip.error"),
                _                      => I18n.L10n.T("app.tooltip.offline")
            };
        }

        /// <summary>
        /// 从任意线程请求重建右键菜单（线程安全）
        /// WinForms ContextMenuStrip 必须从其 STA 线程写入
        /// </summary>
        public void RebuildContextMenu() => RunOnWfThread(RebuildContextMenuInternal);

        /// <summary>
        /// 在 WinForms 线程上执行菜单重建（失败时使用备用菜单）
        /// </summary>
        private void RebuildContextMenuInternal()
        {
            // Both guards return silently: during disposal, or once the NotifyIcon has been
            // cleaned up, there is nothing to attach a menu to.
            if (_disposing) return;
            if (_notifyIcon == null) return;
            Logger.Debug($"[Tray/WF] 重建菜单，RunState={AppState.Instance.RunState}", "RebuildContextMenuInternal");

            try
            {
                // Section failures are caught inside the core builder, so an exception reaching
                // this catch comes from code outside the sections, and the tray then falls back to
                // a menu with a single quit item.
                RebuildContextMenuCore();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[Tray/WF] 重建菜单失败，使用安全备用菜单", "RebuildContextMenuInternal");
                ApplyFallbackMenu();
            }
        }

        /// <summary>
        /// 出现最外层异常时应用最小化备用菜单（仅含退出项，保证托盘可用）
        /// </summary>
        private void ApplyFallbackMenu()
        {
            if (_notifyIcon == null) return;
            try
            {
                // The new strip is attached before the old one is disposed, so the icon never
                // refers to a disposed menu; its only item asks the WPF app to shut down on the
                // dispatcher.
                var minimal = new ContextMenuStrip();
                var fallbackExit = new ToolStripMenuItem(I18n.L10n.T("menu.quit"));
                fallbackExit.Click += (_, _) => InvokeOnWpfThread(() =>
                    (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.RequestShutdown());
                fallbackExit.ForeColor = UI.DS.Danger;
                minimal.Items.Add(fallbackExit);
                var old = _notifyIcon.ContextMenuStrip;
                _notifyIcon.ContextMenuStrip = minimal;
                old?.Dispose();
            }
            catch (Exception ex2)
            {
                Logger.Exception(ex2, "[Tray/WF] 备用菜单也构建失败", "ApplyFallbackMenu");
            }
        }

        /// <summary>
        /// 菜单构建核心：按功能分区构建，各区之间用 Separator 划分；
        /// 每个区块独立捕获异常，单个区块失败不阻断整个菜单。
        /// 非线程安全方法，仅能由 WF 线程调用。
        /// </summary>
        private void RebuildContextMenuCore()
        {
            if (_notifyIcon == null) return;

            // A MinimumSize height of 0 fixes only the width at 240 pixels; the height still
            // follows the items.
            var menu = new ContextMenuStrip
            {
                MinimumSize = new Size(240, 0)
            };

            // ── 渲染器安全降级：渲染器异常不应阻断菜单构建 ────────────
            try   { UI.MenuFactory.ApplyRenderer(menu); }
            catch (Exception exR) { Logger.Info($"[Tray/WF] 自定义渲染器降级为系统样式: {exR.Message}", "RebuildContextMenuCore"); }

            // Read once per build, so every item whose Enabled depends on it uses the same value
            // even if AppState changes mid-build; a later rebuild picks up the change.
            bool operational = AppState.Instance.IsOperational;

            // ── 标题区 ────────────────────────────────────────────────
            try
            {
                var skin      = AppState.Instance.CurrentSkinName;
                var skinLabel = string.IsNullOrEmpty(skin) ? "BRINOTRO" : skin;
                // The key is built from the run state name in lower case, so RunState.Monitoring
                // looks up "status.monitoring"; renaming an enum member changes the key it needs.
                var statusLbl = I18n.L10n.T($"status.{AppState.Instance.RunState.ToString().ToLower()}");
                menu.Items.Add(UI.MenuFactory.SectionHeader($"{skinLabel}  ·  {statusLbl}"));
                menu.Items.Add(UI.MenuFactory.Separator());
            }
            catch (Exception exH) { Logger.Warning($"[Tray/WF] 标题区构建失败: {exH.Message}", "RebuildContextMenuCore"); }

            // ── 主操作区 ─────────────────────────────────────────────
            try
            {
                // Show and hide only send IPC commands; both are disabled while not operational,
                // and hide also needs the UnityVisible flag to be true.
                var itemShow = UI.MenuFactory.Item(I18n.L10n.T("menu.show"),
                    (_, _) => IPC.IpcClient.Instance.Send("window_show"),
                    UI.MenuItemMeta.Bold);
                itemShow.Enabled = operational;
                menu.Items.Add(itemShow);

                var itemHide = UI.MenuFactory.Item(I18n.L10n.T("menu.hide"),
                    (_, _) => IPC.IpcClient.Instance.Send("window_hide"),
                    UI.MenuItemMeta.NoIcon);
                itemHide.Enabled = operational && AppState.Instance.UnityVisible;
                menu.Items.Add(itemHide);

                menu.Items.Add(UI.MenuFactory.Separator());
            }
            catch (Exception exQ) { Logger.Warning($"[Tray/WF] 主操作区构建失败: {exQ.Message}", "RebuildContextMenuCore"); }

            // ── 音频区 ───────────────────────────────────────────────
            try
            {
                bool muted = AppState.Instance.IsMuted;
                // Label and colour reflect the state at build time, but the click handler re-reads
                // IsMuted when clicked, so it always sends the opposite of the current state even
                // from a stale menu.
                string muteLabel = muted
                    ? I18n.L10n.T("menu.unmute")
                    : I18n.L10n.T("menu.mute");
                var muteColor = muted ? UI.DS.EmoMuted : UI.DS.Online;

                var itemMute = UI.MenuFactory.ItemWithDot(muteLabel, muteColor, (_, _) =>
                {
                    var req = AppState.Instance.IsMuted ? "audio_unmute" : "audio_mute";
                    IPC.IpcClient.Instance.Send(req);
                });
                itemMute.Enabled = operational;
                menu.Items.Add(itemMute);
                menu.Items.Add(UI.MenuFactory.Separator());
            }
            catch (Exception exA) { Logger.Warning($"[Tray/WF] 音频区构建失败: {exA.Message}", "RebuildContextMenuCore"); }

            // ── 语音区（桌面语音控制 + 唤醒词开关） ─────────────────────────
            // 托盘内一键切换语音控制，状态色点由 AppState.VoiceControlEnabled 驱动。
            try
            {
                // The label is chosen in order: no VoiceService gives "unavailable", control on
                // while VoiceInputMutedByUnity is set gives "muted", control on gives "listening",
                // anything else gives "off". For example VoiceControlEnabled true with the muted
                // flag false yields the listening label and the Online colour.
                bool wakeAvailable = AppState.Instance.VoiceService != null;
                bool voiceCtrlOn   = AppState.Instance.VoiceControlEnabled;
                bool voiceMuted    = AppState.Instance.VoiceInputMutedByUnity;

                string voiceLab;
                Color  voiceCol;
                if (!wakeAvailable)        { voiceLab = I18n.L10n.T("menu.voice.unavailable"); voiceCol = UI.DS.EmoMuted; }
                else if (voiceCtrlOn && voiceMuted) { voiceLab = I18n.L10n.T("menu.voice.muted"); voiceCol = UI.DS.Warning; }
                else if (voiceCtrlOn)      { voiceLab = I18n.L10n.T("menu.voice.listening"); voiceCol = UI.DS.Online; }
                else                       { voiceLab = I18n.L10n.T("menu.voice.off");       voiceCol = Color.FromArgb(180, 60, 60); }

                var itemVoice = UI.MenuFactory.ItemWithDot(voiceLab, voiceCol, (_, _) =>
                {
                    if (AppState.Instance.VoiceService == null) return;
                    // The new value is computed on the tray thread from the live state at click
                    // time, not from the label shown, then written on the WPF thread.
                    var next = !AppState.Instance.VoiceControlEnabled;
                    // 此处在 WF ContextMenu click 路径上，
                    // 通过 InvokeOnWpfThread 切到 WPF Dispatcher 再写 AppState，避免 cross-thread
                    InvokeOnWpfThread(() =>
                    {
                        AppState.Instance.VoiceControlEnabled = next;
                        // 持久化到 VoiceConfig.HardStartEnabled
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            // Load, change and save run on a thread-pool task so disk work does
                            // not block the dispatcher; AppState already holds the new value when
                            // it runs, and the task is not awaited.
                            var cfg = Voice.VoiceConfig.Load();
                            cfg.HardStartEnabled = next;
                            cfg.Save();
                        });
                        Logger.Info($"[Tray] VoiceControl 切换 → {next}", "RebuildContextMenuCore");
                    });
                });
                itemVoice.Enabled = wakeAvailable;
                menu.Items.Add(itemVoice);

                // Wakeword 子开关（独立于 VoiceControl 主开关）
                try
                {
                    bool wakeAvail2 = AppState.Instance.VoiceService != null;
                    bool wakeOn     = AppState.Instance.WakewordEnabled;
                    string wakeLab;
                    Color  wakeCol;
                    // The left side of || short-circuits, so IsWakewordAvailable is only read
                    // after VoiceService was found non-null; labels then follow WakewordEnabled.
                    if (!wakeAvail2 || !AppState.Instance.VoiceService!.IsWakewordAvailable) { wakeLab = I18n.L10n.T("menu.wakeword.unavailable"); wakeCol = UI.DS.EmoMuted; }
                    else if (wakeOn)                       { wakeLab = I18n.L10n.T("menu.wakeword.listening"); wakeCol = UI.DS.Online; }
                    else                                    { wakeLab = I18n.L10n.T("menu.wakeword.off");        wakeCol = Color.FromArgb(180, 60, 60); }

                    var itemWake = UI.MenuFactory.ItemWithDot(wakeLab, wakeCol, (_, _) =>
                    {
                        if (AppState.Instance.VoiceService == null) return;
                        // Like the voice item, the toggle reads WakewordEnabled at click time and
                        // writes the inverse on the WPF thread; it leaves VoiceControlEnabled
                        // alone and saves no config.
                        var next = !AppState.Instance.WakewordEnabled;
                        InvokeOnWpfThread(() =>
                        {
                            AppState.Instance.WakewordEnabled = next;
                            Logger.Info($"[Tray] Wakeword 切换 → {next}", "RebuildContextMenuCore");
                        });
                    });
                    itemWake.Enabled = wakeAvail2;
                    menu.Items.Add(itemWake);
                }
                catch (Exception exWW) { Logger.Warning($"[Tray/WF] 唤醒词开关构建失败: {exWW.Message}", "RebuildContextMenuCore"); }

                menu.Items.Add(UI.MenuFactory.Separator());
            }
            catch (Exception exVA) { Logger.Warning($"[Tray/WF] 语音开关构建失败: {exVA.Message}", "RebuildContextMenuCore"); }

            // ── 皮肤子菜单 ───────────────────────────────────────────
            try
            {
                // The skin and emotion parents are always created; when not operational the parent
                // item itself is disabled, but its children are still built.
                var skinParent = UI.MenuFactory.Item(I18n.L10n.T("menu.skins"), null, UI.MenuItemMeta.NoIcon);
                skinParent.Enabled = operational;
                BuildSkinSubMenu(skinParent);
                menu.Items.Add(skinParent);
            }
            catch (Exception exSk) { Logger.Warning($"[Tray/WF] 皮肤菜单构建失败: {exSk.Message}", "RebuildContextMenuCore"); }

            // ── 情感子菜单 ───────────────────────────────────────────
            try
            {
                var emotionParent = UI.MenuFactory.Item(I18n.L10n.T("menu.emotions"), null, UI.MenuItemMeta.NoIcon);
                emotionParent.Enabled = operational;
                BuildEmotionSubMenu(emotionParent);
                menu.Items.Add(emotionParent);
                menu.Items.Add(UI.MenuFactory.Separator());
            }
            catch (Exception exEm) { Logger.Warning($"[Tray/WF] 情感菜单构建失败: {exEm.Message}", "RebuildContextMenuCore"); }

            // ── 守护区 ───────────────────────────────────────────────
            try
            {
                // The restart item exists only in dev mode and hands the restart to the thread
                // pool through the helper near the end of this class.
                if (AppState.Instance.IsDevMode)
                {
                    var itemRestart = UI.MenuFactory.Item(I18n.L10n.T("menu.restart_unity"),
                        (_, _) => RestartUnity());
                    itemRestart.Enabled = true;
                    menu.Items.Add(itemRestart);
                }

                // When the app is not operational the browse item uses the Bold meta, otherwise
                // NoIcon; it stays enabled in every state.
                var bold = !operational ? UI.MenuItemMeta.Bold : UI.MenuItemMeta.NoIcon;
                var itemBrowse = UI.MenuFactory.Item(I18n.L10n.T("menu.browse_unity"),
                    (_, _) => InvokeOnWpfThread(() =>
                    {
                        _ = (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.BrowseAndLaunchUnityAsync();
                    }),
                    bold);
                itemBrowse.Enabled = true;
                menu.Items.Add(itemBrowse);
                menu.Items.Add(UI.MenuFactory.Separator());
            }
            catch (Exception exG) { Logger.Warning($"[Tray/WF] 守护区构建失败: {exG.Message}", "RebuildContextMenuCore"); }

            // ── 授权状态区 ───────────────────────────────────────────
            try
            {
                var licStatus = AppState.Instance.LicenseStatus;
                // Each license status picks a key and colour for a disabled, information-only row.
                // NotActivated and Frozen add a second, clickable row: "activate" for NotActivated
                // and "manage" for Frozen, both opening the activation window.
                var (licKey, licColor) = licStatus switch
                {
                    Auth.LicenseStatus.Valid        => ("menu.lic.valid",          UI.DS.Online),
                    Auth.LicenseStatus.SoftWarning  => ("menu.lic.soft_warning",   UI.DS.Warning),
                    Auth.LicenseStatus.Frozen       => ("menu.lic.frozen",         UI.DS.Danger),
                    Auth.LicenseStatus.NotActivated => ("menu.lic.not_activated",  UI.DS.EmoMuted),
                    Auth.LicenseStatus.Offline      => ("menu.lic.offline",        UI.DS.Warning),
                    Auth.LicenseStatus.Checking     => ("menu.lic.checking",       UI.DS.EmoMuted),
                    _                               => ("menu.lic.unknown",        UI.DS.EmoMuted),
                };
                var licItem = UI.MenuFactory.Item(I18n.L10n.T(licKey), null, UI.MenuItemMeta.NoIcon);
                licItem.ForeColor = licColor;
                licItem.Enabled = false;
                menu.Items.Add(licItem);

                // 未激活或冻结时显示「激活」快捷入口
                if (licStatus is Auth.LicenseStatus.NotActivated or Auth.LicenseStatus.Frozen)
                {
                    var actItem = UI.MenuFactory.Item(
                        licStatus == Auth.LicenseStatus.NotActivated ? I18n.L10n.T("menu.lic.activate") : I18n.L10n.T("menu.lic.manage"),
                        (_, _) => InvokeOnWpfThread(() =>
                        {
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenActivation();
                        }),
                        UI.MenuItemMeta.Bold);
                    actItem.ForeColor = UI.DS.BrandPrimary;
                    menu.Items.Add(actItem);
                }
                menu.Items.Add(UI.MenuFactory.Separator());
            }
            catch (Exception exL) { Logger.Warning($"[Tray/WF] 授权状态区构建失败: {exL.Message}", "RebuildContextMenuCore"); }

            // ── 内嵌 Web 助手（RPA 触发器面板） ───────────────
            try
            {
                // The section appears when either the config flag or the runtime
                // WebCompanionEnabled flag is true; a missing Agent section counts as false.
                bool webHostEnabled =
                    (ConfigurationManager.Instance.Current.Agent?.EnableWebCompanion ?? false)
                    || AppState.Instance.WebCompanionEnabled;
                if (webHostEnabled)
                {
                    BuildRpaAssistantSubMenu(menu);
                }
            }
            catch (Exception exRpa) { Logger.Warning($"[Tray/WF] RPA 助手菜单构建失败: {exRpa.Message}", "RebuildContextMenuCore"); }

            // ── ClawX 助手（可选） ─────────────────────────────────
            try
            {
                bool cfgEnabled = ConfigurationManager.Instance.Current.Clawx?.Enabled ?? false;
                // Two conditions must both hold: the Clawx config section exists with Enabled
                // true, and the app is in dev mode. The status then picks a glyph and colour: ●
                // for Connected or BridgeConnected, ◌ while connecting, starting or reconnecting,
                // ○ for not running, ✕ for not installed or error.
                if (cfgEnabled && AppState.Instance.IsDevMode)
                {
                    var clawxStatus = AppState.Instance.ClawXStatus;
                    var (clawxDot, clawxColor) = clawxStatus switch
                    {
                        Bridge.ClawX.ClawXStatus.Connected       => ("●", UI.DS.Online),
                        Bridge.ClawX.ClawXStatus.BridgeConnected => ("●", UI.DS.Info),
                        Bridge.ClawX.ClawXStatus.Connecting      => ("◌", UI.DS.Warning),
                        Bridge.ClawX.ClawXStatus.Reconnecting    => ("◌", UI.DS.Warning),
                        Bridge.ClawX.ClawXStatus.Starting        => ("◌", UI.DS.Warning),
                        Bridge.ClawX.ClawXStatus.NotRunning      => ("○", UI.DS.EmoMuted),
                        Bridge.ClawX.ClawXStatus.NotInstalled    => ("✕", UI.DS.Danger),
                        Bridge.ClawX.ClawXStatus.Error           => ("✕", UI.DS.Danger),
                        _                                        => ("○", UI.DS.EmoMuted),
                    };
                    // Only Connected uses the "connected" key; every other status, BridgeConnected
                    // included, uses the plain key with the glyph passed in.
                    var chatLabel = clawxStatus == Bridge.ClawX.ClawXStatus.Connected
                        ? I18n.L10n.T("menu.clawx.chat.connected", clawxDot)
                        : I18n.L10n.T("menu.clawx.chat", clawxDot);
                    var clawxItem = UI.MenuFactory.Item(chatLabel, (_, _) =>
                        InvokeOnWpfThread(() =>
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenClawChat()),
                        UI.MenuItemMeta.Bold);
                    clawxItem.ForeColor = clawxColor;
                    menu.Items.Add(clawxItem);

                    // 导航子菜单
                    if (clawxStatus is Bridge.ClawX.ClawXStatus.Connected or
                                       Bridge.ClawX.ClawXStatus.BridgeConnected)
                    {
                        var navParent = UI.MenuFactory.Item(I18n.L10n.T("menu.clawx.more"), null, UI.MenuItemMeta.NoIcon);
                        // The navigation submenu exists only in Connected or BridgeConnected, and
                        // each entry passes a fixed path string to OpenClawChat.
                        foreach (var (label, path) in new[]
                        {
                            (I18n.L10n.T("menu.clawx.nav.chat"),     "chat"),
                            (I18n.L10n.T("menu.clawx.nav.channels"), "channels"),
                            (I18n.L10n.T("menu.clawx.nav.cron"),     "cron"),
                            (I18n.L10n.T("menu.clawx.nav.skills"),   "skills"),
                            (I18n.L10n.T("menu.clawx.nav.settings"), "settings"),
                        })
                        {
                            // foreach variables are already fresh per iteration in C# 5 and later,
                            // so this copy only makes the capture explicit.
                            var p = path;
                            navParent.DropDownItems.Add(UI.MenuFactory.Item(label, (_, _) =>
                                InvokeOnWpfThread(() =>
                                    (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenClawChat(p))));
                        }
                        menu.Items.Add(navParent);
                    }
                    menu.Items.Add(UI.MenuFactory.Separator());
                }
            }
            catch (Exception exCx) { Logger.Warning($"[Tray/WF] ClawX 菜单构建失败: {exCx.Message}", "RebuildContextMenuCore"); }

            // ── SpryClawX ──
            // 仅当 cfg.SpryClawX.Enabled = true 时显示。
            try
            {
                var spCfg = ConfigurationManager.Instance.Current.SpryClawX;
                // == true treats a missing SpryClawX section and a false flag alike. The status
                // row is disabled, and a reconnect item appears only when the status is none of
                // Connected, Connecting or Reconnecting, so Error and every other status offer a
                // restart.
                if (spCfg?.Enabled == true)
                {
                    var spStatus = AppState.Instance.SpryClawXStatus;
                    var (spDot, spColor) = spStatus switch
                    {
                        SpryClaw.Orchestration.SpryClawXStatus.Connected      => (I18n.L10n.T("menu.spryclaw.status.connected"),      UI.DS.Online),
                        SpryClaw.Orchestration.SpryClawXStatus.Connecting     => (I18n.L10n.T("menu.spryclaw.status.connecting"),     UI.DS.Warning),
                        SpryClaw.Orchestration.SpryClawXStatus.Reconnecting   => (I18n.L10n.T("menu.spryclaw.status.reconnecting"),   UI.DS.Warning),
                        SpryClaw.Orchestration.SpryClawXStatus.Error          => (I18n.L10n.T("menu.spryclaw.status.error"),          UI.DS.Danger),
                        _                                                     => (I18n.L10n.T("menu.spryclaw.status.disabled"),       UI.DS.EmoMuted),
                    };

                    // SpryClawX 状态标题项
                    var spTitleItem = UI.MenuFactory.Item(spDot, null, UI.MenuItemMeta.NoIcon);
                    spTitleItem.ForeColor = spColor;
                    spTitleItem.Enabled = false;
                    menu.Items.Add(spTitleItem);

                    // 重连按钮（未处于连接/连接中/重连中时显示）
                    bool canReconnect = spStatus is not (SpryClaw.Orchestration.SpryClawXStatus.Connected
                                              or SpryClaw.Orchestration.SpryClawXStatus.Connecting
                                              or SpryClaw.Orchestration.SpryClawXStatus.Reconnecting);
                    if (canReconnect)
                    {
                        var spReconnect = UI.MenuFactory.Item(I18n.L10n.T("menu.spryclaw.reconnect"), (_, _) =>
                        {
                            // RestartAsync runs on the thread pool and is not awaited by the click
                            // handler, so the menu closes at once and a failure is only logged.
                            _ = System.Threading.Tasks.Task.Run(async () =>
                            {
                                try { await SpryClaw.Orchestration.SpryClawXOrchestrator.Instance.RestartAsync().ConfigureAwait(false); }
                                catch (Exception ex) { Logger.Warning($"[Tray/WF] SpryClawX 重连失败: {ex.Message}", "RebuildContextMenuCore"); }
                            });
                        });
                        menu.Items.Add(spReconnect);
                    }

                    // SpryNext 对话
                    if (spStatus == SpryClaw.Orchestration.SpryClawXStatus.Connected)
                    {
                        var spDialog = UI.MenuFactory.Item(I18n.L10n.T("menu.spryclaw.chat"), (_, _) =>
                            InvokeOnWpfThread(() =>
                                (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenSpryChat()));
                        menu.Items.Add(spDialog);
                    }

                    // OpenClaw 远程编辑 / 联动画布入口
                    {
                        // The hub and canvas entries are shown for every status once the section
                        // is enabled, unlike the chat entry, which needs Connected.
                        var ocHubItem = UI.MenuFactory.Item(I18n.L10n.T("menu.spryclaw.hub"), (_, _) =>
                            InvokeOnWpfThread(() =>
                                (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenOcHub()));
                        menu.Items.Add(ocHubItem);

                        var ocCanvasItem = UI.MenuFactory.Item(I18n.L10n.T("menu.spryclaw.canvas"), (_, _) =>
                            InvokeOnWpfThread(() =>
                                (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenOcCanvas()));
                        menu.Items.Add(ocCanvasItem);
                    }

                    // 配置按钮（始终可见）
                    var spSettings = UI.MenuFactory.Item(I18n.L10n.T("menu.spryclaw.settings"), (_, _) =>
                        InvokeOnWpfThread(() =>
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenSettings()));
                    menu.Items.Add(spSettings);

                    menu.Items.Add(UI.MenuFactory.Separator());
                }
            }
            catch (Exception exSp) { Logger.Warning($"[Tray/WF] SpryClawX 菜单构建失败: {exSp.Message}", "RebuildContextMenuCore"); }

            // ── 数字伴侣连接器（SAP / Airi / …） ─────────────────
            try
            {
                // Null-conditional access with == true makes a missing Connectors block, a missing
                // entry or a false flag all count as disabled. With at least one enabled, each
                // enabled connector gets a "name · status" row followed by a shared settings item;
                // with none, only a settings item is added.
                var connectors = ConfigurationManager.Instance.Current.Connectors;
                bool sapOn = connectors?.Sap?.Enabled == true;
                bool airiOn = connectors?.Airi?.Enabled == true;
                if (sapOn || airiOn)
                {
                    // ── Airi 连接器菜单 ────────────────────────────────
                    if (airiOn)
                    {
                        var airiStatus = AppState.Instance.AiriStatus;
                        // Statuses outside the four listed fall to the disabled key and colour, so
                        // a new enum value shows as disabled until it is added here.
                        var (airiDot, airiKey) = airiStatus switch
                        {
                            Connectors.ConnectorStatus.Ready      => (UI.DS.Online,       "menu.connector.airi.status_ready"),
                            Connectors.ConnectorStatus.Active     => (UI.DS.BrandPrimary, "menu.connector.airi.status_active"),
                            Connectors.ConnectorStatus.Connecting => (UI.DS.Warning,      "menu.connector.airi.status_connecting"),
                            Connectors.ConnectorStatus.Error      => (UI.DS.Danger,       "menu.connector.airi.status_error"),
                            _                                     => (UI.DS.TextDisabled, "menu.connector.airi.status_disabled"),
                        };
                        var airiLabel = $"{I18n.L10n.T("menu.connector.airi")}  ·  {I18n.L10n.T(airiKey)}";
                        var airiItem = UI.MenuFactory.ItemWithDot(airiLabel, airiDot, (_, _) =>
                            InvokeOnWpfThread(() =>
                                (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenConnectorsPanel()));
                        menu.Items.Add(airiItem);
                    }

                    // ── SAP 连接器菜单 ────────────────────────────────
                    if (sapOn)
                    {
                        var sapStatus = AppState.Instance.SapStatus;
                        var (sapDot, sapKey) = sapStatus switch
                        {
                            Connectors.ConnectorStatus.Ready      => (UI.DS.Online,       "menu.connector.sap.status_ready"),
                            Connectors.ConnectorStatus.Active     => (UI.DS.BrandPrimary, "menu.connector.sap.status_active"),
                            Connectors.ConnectorStatus.Connecting => (UI.DS.Warning,      "menu.connector.sap.status_connecting"),
                            Connectors.ConnectorStatus.Error      => (UI.DS.Danger,       "menu.connector.sap.status_error"),
                            _                                     => (UI.DS.TextDisabled, "menu.connector.sap.status_disabled"),
                        };
                        var sapLabel = $"{I18n.L10n.T("menu.connector.sap")}  ·  {I18n.L10n.T(sapKey)}";
                        var sapItem = UI.MenuFactory.ItemWithDot(sapLabel, sapDot, (_, _) =>
                            InvokeOnWpfThread(() =>
                                (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenSapConnector()));
                        menu.Items.Add(sapItem);

                        // The chat entry appears only when this connector is Ready or Error;
                        // Active and Connecting hide it.
                        bool sapInteractive = sapStatus is Connectors.ConnectorStatus.Ready or Connectors.ConnectorStatus.Error;
                        if (sapInteractive)
                        {
                            var sapChat = UI.MenuFactory.Item(I18n.L10n.T("menu.connector.sap.chat"), (_, _) =>
                                InvokeOnWpfThread(() =>
                                    (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenSapChat()));
                            sapChat.ForeColor = UI.DS.BrandPrimary;
                            menu.Items.Add(sapChat);
                        }
                    }

                    // ── 共享连接器设置入口 ─────────────────────────────
                    var connSettings = UI.MenuFactory.Item(I18n.L10n.T("menu.connector.settings"), (_, _) =>
                        InvokeOnWpfThread(() =>
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenConnectorsPanel()));
                    connSettings.ForeColor = UI.DS.TextSecondary;
                    menu.Items.Add(connSettings);
                    menu.Items.Add(UI.MenuFactory.Separator());
                }
                else
                {
                    // 连接器均未启用但连接器设置入口仍可达
                    var connSettings = UI.MenuFactory.Item(I18n.L10n.T("menu.connector.settings"), (_, _) =>
                        InvokeOnWpfThread(() =>
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenSapConnector()));
                    connSettings.ForeColor = UI.DS.TextDisabled;
                    menu.Items.Add(connSettings);
                    menu.Items.Add(UI.MenuFactory.Separator());
                }
            }
            catch (Exception exCn) { Logger.Warning($"[Tray/WF] 连接器菜单构建失败: {exCn.Message}", "RebuildContextMenuCore"); }

            // ── 当前联机状态区（TTNet） ──────────────────
            // 用户无需打开其他面板就能看到当前 peer 连接状态；详细信息通过诊断面板查阅。
            try
            {
                // The whole block, cohort progress bar included, appears whenever TTNetFacade
                // reports any status other than Disabled, regardless of how many peers are
                // actually connected.
                var tt       = TTNet.Facade.TTNetFacade.Instance;
                var ttPeers  = TTNet.TTNetPeerStatusService.Instance;
                bool hasPeer = tt.Status != TTNet.Facade.TTNetStatus.Disabled;

                if (hasPeer)
                {
                    // ── 认知负荷仪：进度条 + 阶段标签 ──────────────────
                    {
                        // The bar is built from the cached percent and phase rather than by
                        // querying TTNet, so it shows the last CohortProgressEvent; before any
                        // event both are 0, which casts to whichever CohortPhase member has value
                        // 0.
                        int  dispPct  = _cohortProgressPercent;
                        var  dispPhase = (CohortPhase)_cohortPhaseInt;

                        // 进度条
                        var pb2 = new System.Windows.Forms.ToolStripProgressBar
                        {
                            Minimum = 0, Maximum = 100,
                            Size    = new Size(180, 12),
                            Margin  = new System.Windows.Forms.Padding(4, 3, 4, 1),
                            Style   = System.Windows.Forms.ProgressBarStyle.Continuous,
                        };
                        // Clamp keeps the assignment inside Minimum..Maximum, because
                        // ProgressBar.Value outside that range throws ArgumentOutOfRangeException
                        // and would abort this section; a reported 130 is drawn as a full bar
                        // while the label below prints the raw number.
                        pb2.Value     = Math.Clamp(dispPct, 0, 100);
                        pb2.ForeColor = PhaseToProgressColor(dispPhase);
                        // Storing the new bar and label lets UpdateCohortProgressBar repaint them
                        // directly; the previous pair belongs to the old menu and is disposed
                        // after the swap.
                        _cohortProgressBar = pb2;
                        menu.Items.Add(pb2);

                        // 阶段文字
                        string phaseLabel = CohortPhaseLabel(dispPhase);
                        // Rebuilt labels carry no peer name; only UpdateCohortProgressBar passes
                        // one to CohortPhaseLabel.
                        var lbl2 = new System.Windows.Forms.ToolStripMenuItem($"{phaseLabel}  {dispPct}%")
                        {
                            Enabled     = false,
                            ForeColor   = PhaseToProgressColor(dispPhase),
                            Font        = new Font(System.Drawing.SystemFonts.MenuFont?.FontFamily ?? FontFamily.GenericSansSerif, 8.5f),
                        };
                        _cohortProgressLabel = lbl2;
                        menu.Items.Add(lbl2);
                        menu.Items.Add(UI.MenuFactory.Separator());
                    }

                    // ── 认知负荷仪：成员列表（前 3 个）──
                    var cohort = TTNet.Pro.Co.TTNetProCoCohortManager.Instance;
                    // Member rows appear only while in a cohort: at most three, then a disabled
                    // "more" row with the hidden count, so seven members give three rows and a
                    // count of 4.
                    if (cohort.IsInCohort)
                    {
                        var sessionLeaderTtid = TTNet.Pro.Co.TTNetProCoCohortSessionLeaderBridge.Instance.SessionLeaderTtid;
                        var members = cohort.GetActiveMembers();
                        int show = 3;
                        int total = members.Count;
                        foreach (var m in members.Take(show))
                        {
                            // Ordinal comparison matches TTIDs exactly, case included. The leader
                            // gets a star prefix and the Online text colour; the local row shows a
                            // local label instead of latency; other rows show latency only when it
                            // is above 0.
                            bool isLead  = string.Equals(m.Ttid, sessionLeaderTtid, StringComparison.Ordinal);
                            bool isLocal = string.Equals(m.Ttid, tt.LocalTtid, StringComparison.Ordinal);
                            var flag = isLead ? "★ " : "  ";
                            var right = isLocal ? I18n.L10n.T("menu.cohort.local") : m.LatencyMs > 0 ? $"  {m.LatencyMs}ms" : "";
                            var line = $"{flag}{m.DisplayName}{right}";
                            // Colour by latency: 0 or below gives Info, under 20 ms Online, under
                            // 80 ms Info, otherwise Warning. For example 12 ms gives Online, 45 ms
                            // Info and 120 ms Warning.
                            var col  = m.LatencyMs <= 0 ? UI.DS.Info
                                     : m.LatencyMs < 20  ? UI.DS.Online
                                     : m.LatencyMs < 80  ? UI.DS.Info
                                     : UI.DS.Warning;
                            var item = UI.MenuFactory.ItemWithDot(line, col);
                            item.Enabled = false;
                            item.ForeColor = isLead ? UI.DS.Online : UI.DS.TextSecondary;
                            // The range with Math.Min takes at most the first 12 characters, so a
                            // shorter TTID is shown whole instead of throwing; the second tooltip
                            // line names the role, leader checked before local.
                            item.ToolTipText = $"TTID: {m.Ttid[..Math.Min(12, m.Ttid.Length)]}…"
                                             + "\n" + (isLead ? I18n.L10n.T("menu.cohort.leader") : isLocal ? I18n.L10n.T("menu.cohort.local_role") : I18n.L10n.T("menu.cohort.member"));
                            menu.Items.Add(item);
                        }
                        if (total > show)
                        {
                            var more = new System.Windows.Forms.ToolStripMenuItem(
                                I18n.L10n.T("menu.conn.more", (total - show)))
                            { Enabled = false, ForeColor = UI.DS.TextCaption };
                            menu.Items.Add(more);
                        }
                        menu.Items.Add(UI.MenuFactory.Separator());
                    }

                    var peerLevel = ttPeers.Level;
                    var peerColor = TTNet.TTNetPeerStatusService.LevelToColor(peerLevel);
                    // Only the three connected levels put ConnectedCount into the label; Scanning,
                    // Error and any other level use fixed keys. Clicking the row opens diagnostics
                    // on the WPF thread.
                    var peerLabel = peerLevel switch
                    {
                        TTNet.PeerStatusLevel.Excellent => I18n.L10n.T("menu.conn.excellent", ttPeers.ConnectedCount),
                        TTNet.PeerStatusLevel.Good      => I18n.L10n.T("menu.conn.good", ttPeers.ConnectedCount),
                        TTNet.PeerStatusLevel.Degraded  => I18n.L10n.T("menu.conn.degraded", ttPeers.ConnectedCount),
                        TTNet.PeerStatusLevel.Scanning  => I18n.L10n.T("menu.conn.scanning"),
                        TTNet.PeerStatusLevel.Error     => I18n.L10n.T("menu.conn.error"),
                        _                               => I18n.L10n.T("menu.conn.none")
                    };
                    var peerItem = UI.MenuFactory.ItemWithDot(peerLabel, peerColor, (_, _) =>
                        InvokeOnWpfThread(() =>
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenDiagnostics()));

                    // Tooltip: 显示已发现 peer 列表及延迟
                    var summaries = ttPeers.GetPeerSummaries();
                    // The tooltip lists every summary, not only the five shown as rows below; a
                    // negative latency is shown with the "connecting" text, and an empty list
                    // becomes a single empty-state line.
                    var tooltipLines = summaries.Count > 0
                        ? string.Join("\n", summaries.Select(p =>
                            $"  {p.DisplayName}  {(p.LatencyMs >= 0 ? $"{p.LatencyMs}ms" : I18n.L10n.T("menu.conn.connecting"))}"))
                        : I18n.L10n.T("menu.conn.empty");
                    peerItem.ToolTipText = I18n.L10n.T("menu.conn.tooltip", peerLevel, tooltipLines);

                    // 加粗显示当前联机状态
                    peerItem.Font = new Font(peerItem.Font.FontFamily, peerItem.Font.Size, FontStyle.Bold);
                    menu.Items.Add(peerItem);

                    // 刷新动作（手动刷新）
                    bool scanning = ttPeers.IsScanning;
                    // While a scan is running the item is relabelled and disabled. Clicking
                    // requests a refresh and then rebuilds right away, so the label reflects
                    // IsScanning as it stands after the request; it does not wait for the scan.
                    var refreshLabel = scanning ? I18n.L10n.T("menu.conn.refreshing") : I18n.L10n.T("menu.conn.refresh");
                    var refresh = UI.MenuFactory.Item(refreshLabel, (_, _) =>
                    {
                        TTNet.Diagnostics.TTNetLogger.Info(TTNet.Diagnostics.TTNetTag.Pro, "[TrayMenu] Manual refresh triggered by user.");
                        TTNet.TTNetPeerStatusService.Instance.RequestManualRefresh();
                        RunOnWfThread(RebuildContextMenuInternal);
                    });
                    refresh.ForeColor = scanning ? UI.DS.TextDisabled : UI.DS.TextSecondary;
                    refresh.Enabled = !scanning;
                    menu.Items.Add(refresh);

                    // ── 在线 peer 名单预览（前 5 个，其余折叠）──────────────
                    if (summaries.Count > 0)
                    {
                        menu.Items.Add(UI.MenuFactory.Separator());
                        // Up to five summary rows, then a "more" row with the remainder, so eight
                        // peers give five rows and a count of 3. Here a latency of exactly 0 is
                        // printed as "0ms" in the Online colour, whereas the member rows above
                        // print no latency text for 0.
                        int show = 5;
                        int total = summaries.Count;
                        foreach (var p in summaries.Take(show))
                        {
                            var lat = p.LatencyMs >= 0 ? $"  {p.LatencyMs}ms" : "";
                            var col = p.LatencyMs < 0     ? UI.DS.Info
                                    : p.LatencyMs < 20    ? UI.DS.Online
                                    : p.LatencyMs < 80    ? UI.DS.Info
                                    : UI.DS.Warning;
                            var line = $"  {p.DisplayName}{lat}";
                            var summaryItem = UI.MenuFactory.ItemWithDot(line, col);
                            summaryItem.Enabled = false;
                            summaryItem.ForeColor = UI.DS.TextSecondary;
                            summaryItem.ToolTipText = $"TTID: {p.Ttid[..Math.Min(12, p.Ttid.Length)]}";
                            menu.Items.Add(summaryItem);
                        }
                        if (total > show)
                        {
                            var more = new System.Windows.Forms.ToolStripMenuItem(
                                I18n.L10n.T("menu.conn.more", (total - show)))
                            { Enabled = false, ForeColor = UI.DS.TextCaption };
                            menu.Items.Add(more);
                        }
                    }

                    menu.Items.Add(UI.MenuFactory.Separator());

                    // ── TTNet 二级菜单：更多联机/配对操作 ───────────
                    // 承载一键连接 / 配对向导 / 场景预设 / 协调者与权威状态 / Pro 诊断等低频操作。
                    var ttMore = new System.Windows.Forms.ToolStripMenuItem(I18n.L10n.T("menu.ttnet.more"))
                    {
                        ForeColor = UI.DS.TextSecondary
                    };

                    // 1) 最优配置 + 一键连接
                    var cmdOneClick = UI.MenuFactory.Item(I18n.L10n.T("menu.ttnet.one_click_connect"), async (_, _) =>
                    {
                        // The handler is async, so the click event returns at the first await
                        // before the config is written; any exception from the update or the steps
                        // after it is caught and logged here, since nothing else observes it.
                        try
                        {
                            var store = TTNet.Config.TTNetConfigStore.Instance;
                            await store.UpdateAsync(cfg =>
                            {
                                // The update creates the Pro and Security sections when they are
                                // null and then turns every listed discovery, connection,
                                // path-health and LAN trust switch on, so it also works on a fresh
                                // config.
                                cfg.Pro ??= new TTNet.Config.TTNetProConfig();
                                cfg.Pro.Enabled                      = true;
                                cfg.Pro.Discovery.SsdpEnabled        = true;
                                cfg.Pro.Discovery.PeerCacheEnabled   = true;
                                cfg.Pro.Discovery.AdaptiveScanEnabled = true;
                                cfg.Pro.Connection.UpnpMappingEnabled = true;
                                cfg.Pro.PathHealth.Enabled           = true;
                                cfg.Security ??= new TTNet.Config.TTNetSecurityConfig();
                                cfg.Security.AutoTrustLanPeers       = true;
                            }).ConfigureAwait(false);

                            // The immediate scan is fire-and-forget and its exceptions are
                            // swallowed, so a failed scan leaves the written config in place.
                            _ = System.Threading.Tasks.Task.Run(async () =>
                            {
                                try { await TTNet.Pro.Discovery.TTNetProAdaptiveScan.Instance.TriggerNowAsync().ConfigureAwait(false); }
                                catch { }
                            });

                            // ConfigureAwait(false) lets the code after the await run on a
                            // thread-pool thread, which is why the rebuild goes through
                            // RunOnWfThread instead of calling RebuildContextMenuInternal
                            // directly.
                            RunOnWfThread(RebuildContextMenuInternal);
                            TTNet.Diagnostics.TTNetLogger.Info(TTNet.Diagnostics.TTNetTag.Discovery, "[TrayMenu] 一键连接：已应用最优 LAN 联机配置，触发立即扫描。");
                        }
                        catch (Exception ex)
                        {
                            Utils.Logger.Warning($"[Tray] 一键连接配置写入失败: {ex.Message}", "RebuildContextMenuCore");
                        }
                    });
                    cmdOneClick.ForeColor = UI.DS.Online;
                    ttMore.DropDownItems.Add(cmdOneClick);
                    ttMore.DropDownItems.Add(UI.MenuFactory.Separator());

                    // 2) 配对向导 / LAN 测试
                    var cmdPair = UI.MenuFactory.Item(
                        I18n.L10n.T("menu.ttnet.pair_new"),
                        (_, _) => InvokeOnWpfThread(() =>
                        {
                            UI.TTPairingWizardWindow.ShowWindow();
                        })
                    );
                    ttMore.DropDownItems.Add(cmdPair);

                    var cmdTest = UI.MenuFactory.Item(
                        I18n.L10n.T("menu.ttnet.lan_test"),
                        (_, _) =>
                        {
                            TTNet.Diagnostics.TTNetLogger.Info(TTNet.Diagnostics.TTNetTag.Discovery, "[TrayMenu] Opening LAN test panel from tray menu.");
                            InvokeOnWpfThread(() => (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenLanTestPanel());
                        });
                    ttMore.DropDownItems.Add(cmdTest);
                    ttMore.DropDownItems.Add(UI.MenuFactory.Item(I18n.L10n.T("menu.ttnet.peer_manager"),
                        (_, _) => InvokeOnWpfThread(UI.TTPeerManagerWindow.ShowWindow)));

                    // 3) 多实例场景预设（仅已连接/已认证时展示）+ 预设管理
                    if (tt.Status is TTNet.Facade.TTNetStatus.Connected or TTNet.Facade.TTNetStatus.Authenticated)
                    {
                        // Presets are offered only while TTNet is Connected or Authenticated;
                        // BuildTTNetPresetSubMenu fills the submenu and catches its own errors.
                        var presetMenu = new System.Windows.Forms.ToolStripMenuItem(I18n.L10n.T("menu.ttnet.scene_presets"))
                        {
                            ForeColor = UI.DS.TextSecondary
                        };
                        BuildTTNetPresetSubMenu(presetMenu);   // 内含预设列表 / 新建向导 / 管理入口
                        ttMore.DropDownItems.Add(presetMenu);

                        var manage = UI.MenuFactory.Item(I18n.L10n.T("menu.ttnet.manage_presets"), (_, _) =>
                        {
                            InvokeOnWpfThread(() => UI.ScenePresetWindow.OpenAndManage());
                        });
                        ttMore.DropDownItems.Add(manage);
                    }

                    // 4) 协调者状态
                    var coordTtid = TTNet.Sync.TTCoordinatorService.Instance.CoordinatorTtid;
                    var coordIsLocal = TTNet.Sync.TTCoordinatorService.Instance.IsLocalCoordinator;
                    // A coordinator row appears only when a coordinator TTID exists. A local
                    // coordinator gets a star and a fixed label; a remote one shows its registry
                    // display name, or the first 8 characters of its TTID when the registry has no
                    // entry.
                    if (coordTtid != null)
                    {
                        ttMore.DropDownItems.Add(UI.MenuFactory.Separator());
                        var coordLabel = coordIsLocal ? "★ " + I18n.L10n.T("menu.ttnet.coordinator.local")
                                                : $"→ {TTNet.Registry.TTPeerRegistry.Instance.GetByTtid(coordTtid)?.DisplayName ?? coordTtid[..Math.Min(8, coordTtid.Length)]} ({I18n.L10n.T("menu.ttnet.coordinator.remote")})";
                        var coordItem = UI.MenuFactory.ItemWithDot(coordLabel,
                            coordIsLocal ? UI.DS.Online : UI.DS.Info,
                            (_, _) => InvokeOnWpfThread(() => (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenDiagnostics()));
                        coordItem.ToolTipText = $"Coordinator: {coordTtid}";
                        ttMore.DropDownItems.Add(coordItem);
                    }

                    // 5) 当前 Authority 身份行 + 锁定/解除入口
                    //    - 展示当前持有者的 DisplayName（或 TTID 前 8 位）+ epoch + reason
                    try
                    {
                        // This block has its own catch, so a failure in the authority manager
                        // removes only these rows. The rows appear when the current authority has
                        // any reason other than None, or when the local instance is the authority.
                        var authMgr = TTNet.Pro.Authority.TTAuthorityManager.Instance;
                        var curAuth = authMgr.Current;
                        bool localIsAuth = authMgr.IsLocalAuthority;
                        bool hasAnyAuth = curAuth.Reason != TTNet.Pro.Authority.AuthReason.None || localIsAuth;
                        if (hasAnyAuth)
                        {
                            ttMore.DropDownItems.Add(UI.MenuFactory.Separator());
                            // Without a registry name at most 8 characters are kept and an
                            // ellipsis is always appended, so an id "abc" shows as "abc…".
                            var holderName = localIsAuth
                                ? I18n.L10n.T("menu.auth.holder_local")
                                : (TTNet.Registry.TTPeerRegistry.Instance.GetByTtid(curAuth.AuthorityTtid)?.DisplayName
                                    ?? (curAuth.AuthorityTtid.Length >= 8 ? curAuth.AuthorityTtid[..8] : curAuth.AuthorityTtid) + "…");
                            var authLabel = I18n.L10n.T("menu.auth.label", holderName, curAuth.Epoch, curAuth.Reason);
                            var authItem = UI.MenuFactory.ItemWithDot(authLabel,
                                localIsAuth ? UI.DS.Online : UI.DS.Info,
                                (_, _) => InvokeOnWpfThread(() => (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenDiagnostics()));
                            authItem.ToolTipText = I18n.L10n.T("menu.auth.tooltip", curAuth.Epoch, curAuth.Reason);
                            ttMore.DropDownItems.Add(authItem);

                            // 手动锁定 / 解除入口
                            var manualLockLabel = curAuth.Reason == TTNet.Pro.Authority.AuthReason.ManualLock
                                ? I18n.L10n.T("menu.auth.unlock")
                                : I18n.L10n.T("menu.auth.lock");
                            // The label is picked at build time, but the handler re-reads
                            // Current.Reason when clicked: ManualLock clears the lock, any other
                            // reason sets one. The rebuild runs inline because click handlers are
                            // raised on the tray thread.
                            var manualLockItem = UI.MenuFactory.Item(manualLockLabel, (_, _) =>
                            {
                                var mgr = TTNet.Pro.Authority.TTAuthorityManager.Instance;
                                if (mgr.Current.Reason == TTNet.Pro.Authority.AuthReason.ManualLock)
                                    mgr.ClearManualLock();
                                else
                                    mgr.ManualLock();
                                RunOnWfThread(RebuildContextMenuInternal);
                            });
                            manualLockItem.ForeColor = UI.DS.TextSecondary;
                            ttMore.DropDownItems.Add(manualLockItem);

                            // The restore item shows in follow mode or under a manual lock and
                            // always calls ClearManualLock, so under a manual lock it does the
                            // same as the unlock item above.
                            if (authMgr.IsManualFollowMode || curAuth.Reason == TTNet.Pro.Authority.AuthReason.ManualLock)
                            {
                                var clearTetherItem = UI.MenuFactory.Item(
                                    I18n.L10n.T("menu.auth.restore_dynamic"), (_, _) =>
                                {
                                    TTNet.Pro.Authority.TTAuthorityManager.Instance.ClearManualLock();
                                    RunOnWfThread(RebuildContextMenuInternal);
                                });
                                clearTetherItem.ForeColor = UI.DS.TextSecondary;
                                ttMore.DropDownItems.Add(clearTetherItem);
                            }
                        }
                    }
                    catch { /* 设备间协调不影响菜单主路径 */ }

                    // 6) Pro 诊断摘要（折叠进「更多」）
                    ttMore.DropDownItems.Add(UI.MenuFactory.Separator());
                    // The Pro summary has its own empty catch, so a failure in any of the three
                    // Pro services drops only this row.
                    try
                    {
                        var proDisc  = TTNet.Pro.Discovery.TTNetProDiscoveryEngine.Instance;
                        var proUpnp  = TTNet.Pro.Connection.TTNetProUpnpMapper.Instance;
                        var proPath  = TTNet.Pro.Connection.TTNetProPathHealthMonitor.Instance;
                        // Three marker forms: OK, Partial, and every other status shown with ✗;
                        // the row is disabled, in a monospace font, with discovery event and cache
                        // hit counts.
                        var upnpIcon = proUpnp.LastStatus switch { UPnPMappingStatus.OK => "UPnP✓", UPnPMappingStatus.Partial => "UPnP~", _ => "UPnP✗" };
                        var proLine  = $"Pro: SSDP={proDisc.TotalDiscoveryEvents} "
                                     + $"Cache={proDisc.CacheHits} {upnpIcon}";
                        var proItem = new System.Windows.Forms.ToolStripMenuItem(proLine)
                        {
                            Enabled = false,
                            ForeColor = UI.DS.TextCaption,
                            Font = new Font("Consolas", 8f)
                        };
                        ttMore.DropDownItems.Add(proItem);
                    }
                    catch { /* Pro 诊断本身不影响菜单主路径 */ }

                    var proDashboard = UI.MenuFactory.Item(I18n.L10n.T("menu.ttnet.pro.dashboard"), (_, _) =>
                    {
                        // Pro 面板统一指向诊断面板
                        InvokeOnWpfThread(() =>
                        {
                            TTNet.Diagnostics.TTNetLogger.Info(TTNet.Diagnostics.TTNetTag.Pro, "[TrayMenu] Opening Pro dashboard.");
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenDiagnostics();
                        });
                    });
                    ttMore.DropDownItems.Add(proDashboard);

                    // The submenu is attached only after all its children are built; the single
                    // separator after it closes the TTNet block.
                    menu.Items.Add(ttMore);
                    // 分割线只加一次，放在「更多」下面（区块结束）
                    menu.Items.Add(UI.MenuFactory.Separator());
                }
            }
            catch (Exception exPc)
            {
                Logger.Warning($"[Tray/WF] TTNet 联机状态菜单构建失败: {exPc.Message}", "RebuildContextMenuCore");
                TTNet.Diagnostics.TTNetLogger.Warning(TTNet.Diagnostics.TTNetTag.Pro, $"[TrayMenu] TTNet section build error: {exPc.Message}");
            }

            // ── 开发者工具（DevMode 条件显示） ──────────────────────
            try
            {
                // The developer submenu is built only in dev mode.
                if (AppState.Instance.IsDevMode)
                {
                    var subDev = new System.Windows.Forms.ToolStripMenuItem(I18n.L10n.T("menu.dev_tools"))
                    {
                        ForeColor = UI.DS.TextSecondary,
                    };
                    // Creating a Font from the item's current font with Regular style clears any
                    // inherited bold or italic on the submenu header.
                    subDev.Font = new Font(subDev.Font, System.Drawing.FontStyle.Regular);

                    // ── 启动诊断 ─────────────────────────
                    var diagnosticsItem = UI.MenuFactory.Item(I18n.L10n.T("menu.dev_tools.diag"), (_, _) =>
                    {
                        InvokeOnWpfThread(() =>
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenDiagnostics());
                    }, UI.MenuItemMeta.Bold);
                    diagnosticsItem.ForeColor = UI.DS.BrandPrimary;
                    diagnosticsItem.ToolTipText = I18n.L10n.T("menu.dev_tools.diag.tooltip");
                    subDev.DropDownItems.Add(diagnosticsItem);
                    subDev.DropDownItems.Add(UI.MenuFactory.Separator());

                    // 1) IPC Ping（显示当前连接状态与握手 RTT）
                    var pingItem = UI.MenuFactory.Item(I18n.L10n.T("menu.dev_tools.ipc_ping"), (_, _) =>
                    {
                        // Connection state and handshake RTT are read on the tray thread at click
                        // time and captured, while the version shown in the box is read later on
                        // the WPF thread when the dialog is built.
                        bool connected = AppState.Instance.IpcConnected;
                        float rtt      = AppState.Instance.VoiceHandshakeRttMs;
                        Logger.Info($"[Tray/Diag] IPC Ping  ·  connected={connected}  rtt≈{rtt:F0}ms", "RebuildContextMenuCore");
                        InvokeOnWpfThread(() =>
                            System.Windows.MessageBox.Show(connected
                                    ? I18n.L10n.T("menu.dev_tools.ipc.connected",
                                                  AppState.Instance.UnityIpcVersion, rtt)
                                    : I18n.L10n.T("menu.dev_tools.ipc.disconnected"),
                                I18n.L10n.T("menu.dev_tools.ipc.title"),
                                System.Windows.MessageBoxButton.OK,
                                connected
                                    ? System.Windows.MessageBoxImage.Information
                                    : System.Windows.MessageBoxImage.Warning));
                    });
                    subDev.DropDownItems.Add(pingItem);

                    // 2) 环境快照（OS / .NET / 路径一览）
                    var envItem = UI.MenuFactory.Item(I18n.L10n.T("menu.dev_tools.env"), (_, _) =>
                    {
                        // Runtime facts are gathered on the tray thread at click time, while the
                        // AppState values in the text are read when the dispatcher runs the box;
                        // "x64" or "x86" comes only from Is64BitProcess.
                        string netVer   = Environment.Version.ToString();
                        var    osv      = Environment.OSVersion;
                        int    pid      = Environment.ProcessId;
                        bool   is64     = Environment.Is64BitProcess;
                        var    variant  = "BRINOTRO_FULL";

                        InvokeOnWpfThread(() =>
                            System.Windows.MessageBox.Show(
                                $".NET Runtime : {netVer}\n" +
                                $"OS           : {osv.Version}  (Build {osv.Version.Build})\n" +
                                $"Process      : {pid}  ({(is64 ? "x64" : "x86")})\n" +
                                $"Build Variant: {variant}\n" +
                                $"AppData      : {Constants.AppDataDir}\n" +
                                $"IPC          : {(AppState.Instance.IpcConnected ? I18n.L10n.T("menu.dev_tools.env.connected") : I18n.L10n.T("menu.dev_tools.env.disconnected"))}\n" +
                                $"Bridge       : {AppState.Instance.BridgeState}\n" +
                                $"License      : {AppState.Instance.LicenseStatus}",
                                I18n.L10n.T("menu.dev_tools.env.title"),
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Information));
                    });
                    subDev.DropDownItems.Add(envItem);
                    subDev.DropDownItems.Add(UI.MenuFactory.Separator());

                    // 3) 打开日志文件
                    var logItem = UI.MenuFactory.Item(I18n.L10n.T("menu.dev_tools.log"), (_, _) =>
                    {
                        try
                        {
                            // The log is opened through the shell only if the file exists; a
                            // missing file does nothing, and a failure to start is logged as a
                            // warning.
                            if (File.Exists(Constants.LogFile))
                                Process.Start(new ProcessStartInfo(Constants.LogFile) { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning($"[Tray/Diag] 打开日志失败: {ex.Message}", "RebuildContextMenuCore");
                        }
                    });
                    subDev.DropDownItems.Add(logItem);
                    subDev.DropDownItems.Add(UI.MenuFactory.Separator());

                    // 4) RN-FBS 联调测试面板
                    var rnItem = UI.MenuFactory.Item(I18n.L10n.T("menu.dev_tools.rn_fbs"), (_, _) =>
                    {
                        InvokeOnWpfThread(() =>
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenRnFbsTestPanel());
                    });
                    rnItem.ForeColor = Color.FromArgb(100, 181, 246);
                    rnItem.ToolTipText = I18n.L10n.T("menu.dev_tools.rn_fbs.tooltip");
                    subDev.DropDownItems.Add(rnItem);

                    menu.Items.Add(subDev);
                    menu.Items.Add(UI.MenuFactory.Separator());
                }
            }
            catch (Exception exDev) { Logger.Warning($"[Tray/WF] 开发者工具菜单构建失败: {exDev.Message}", "RebuildContextMenuCore"); }

            // ── 插件中心 ─────────────────────────
            try
            {
                // Both counts come from one GetAll snapshot; the item is bold when at least one
                // plugin is Active, and the colour passed for its dot switches on whether any
                // plugin is in Error.
                var pluginList = Plugins.PluginRegistry.Instance.GetAll();
                int activeCount = pluginList.Count(e => e.Status == Plugins.PluginStatus.Active);
                int errorCount  = pluginList.Count(e => e.Status == Plugins.PluginStatus.Error);
                var pluginMsg = errorCount > 0 ? I18n.L10n.T("menu.plugincenter.active") : I18n.L10n.T("menu.plugincenter");
                var pluginColor = errorCount > 0
                    ? Color.FromArgb(224, 80, 96)
                    : Color.FromArgb(91, 110, 245);
                var pluginItem = UI.MenuFactory.ItemWithDot(pluginMsg, pluginColor, (_, _) =>
                {
                    InvokeOnWpfThread(() =>
                    {
                        Logger.Info("[Tray/WPF] 打开插件中心", "RebuildContextMenuCore");
                        (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenPluginCenter();
                    });
                });
                pluginItem.Font      = new Font(pluginItem.Font.FontFamily, pluginItem.Font.Size,
                                                 activeCount > 0 ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
                pluginItem.ForeColor = Color.FromArgb(91, 110, 245);
                // Tag "keep" marks items that ApplyModeTrim leaves in place outside Connect mode;
                // any top-level item without this exact string, other than a separator, is removed
                // in those modes.
                pluginItem.Tag = "keep";
                menu.Items.Add(pluginItem);

                // ── TT 精灵入口 ──
                // 于托盘菜单直接唤起精灵，无需先打开插件中心。
                if (Core.TrayMenuProfile.IsVisible(Core.TrayMenuProfile.Section.Sprite))
                {
                    // Both optional entries are added only when TrayMenuProfile.IsVisible returns
                    // true for their section, and both carry the keep tag.
                    var tiktokItem = UI.MenuFactory.ItemWithDot(I18n.L10n.T("menu.sprite"), Color.FromArgb(56, 225, 216), (_, _) =>
                    {
                        InvokeOnWpfThread(() =>
                        {
                            Logger.Info("[Tray/WPF] 打开 TT 精灵", "RebuildContextMenuCore");
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenSprite();
                        });
                    });
                    tiktokItem.ForeColor = Color.FromArgb(56, 225, 216);
                    tiktokItem.Tag = "keep";
                    menu.Items.Add(tiktokItem);
                }

                // ── 插件库入口 ──
                if (Core.TrayMenuProfile.IsVisible(Core.TrayMenuProfile.Section.Library))
                {
                    var libraryItem = UI.MenuFactory.ItemWithDot(I18n.L10n.T("menu.library"), Color.FromArgb(91, 110, 245), (_, _) =>
                    {
                        InvokeOnWpfThread(() =>
                        {
                            Logger.Info("[Tray/WPF] 打开插件库", "RebuildContextMenuCore");
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenPluginLibrary();
                        });
                    });
                    libraryItem.ForeColor = Color.FromArgb(138, 154, 248);
                    libraryItem.Tag = "keep";
                    menu.Items.Add(libraryItem);
                }
                menu.Items.Add(UI.MenuFactory.Separator());
            }
            catch (Exception exPl) { Logger.Warning($"[Tray/WF] 插件中心菜单项构建失败: {exPl.Message}", "RebuildContextMenuCore"); }

            // ── 本地模型中枢（LocMind） ────
            try
            {
                // Downloading and ClawInstalling share one colour, Running and Error each have
                // their own, and every other state falls back to a neutral one.
                var locMindStatus = BRINOTRO.LocMind.Core.LocMindService.Instance.GetStatus();
                var locMindColor = locMindStatus.State switch
                {
                    BRINOTRO.LocMind.Core.LocMindState.Running    => Color.FromArgb(61, 214, 140),
                    BRINOTRO.LocMind.Core.LocMindState.Error      => Color.FromArgb(224, 82, 82),
                    BRINOTRO.LocMind.Core.LocMindState.Downloading       => Color.FromArgb(240, 160, 32),
                    BRINOTRO.LocMind.Core.LocMindState.ClawInstalling         => Color.FromArgb(240, 160, 32),
                    _                           => Color.FromArgb(124, 124, 144)
                };
                var locMindItem = UI.MenuFactory.ItemWithDot(I18n.L10n.T("menu.locmind"), locMindColor, (_, _) =>
                {
                    InvokeOnWpfThread(() =>
                    {
                        Logger.Info("[Tray/WPF] 打开本地模型中枢", "RebuildContextMenuCore");
                        (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenLocMind();
                    });
                });
                menu.Items.Add(locMindItem);
                menu.Items.Add(UI.MenuFactory.Separator());
            }
            catch (Exception exLm) { Logger.Warning($"[Tray/WF] 本地模型菜单项构建失败: {exLm.Message}", "RebuildContextMenuCore"); }

            // ── Cubit.bar 快捷项 ──
            // 仅在插件处于 Active 状态时显示
            try
            {
                // The shortcut pair appears only when the plugin looked up by that id is
                // registered and Active; a missing plugin makes the null-conditional comparison
                // false.
                var cubit = BRINOTRO.TrayTool.Plugins.PluginRegistry.Instance.Get("cubit-bar");
                if (cubit?.Status == BRINOTRO.TrayTool.Plugins.PluginStatus.Active)
                {
                    var cubitItem = UI.MenuFactory.ItemWithDot("🎮 Cubit.bar", Color.FromArgb(64, 208, 160), (_, _) =>
                    {
                        InvokeOnWpfThread(() =>
                        {
                            Logger.Info("[Tray/WPF] 快捷打开 Cubit.bar", "RebuildContextMenuCore");
                            BRINOTRO.TrayTool.Plugins.CubitBar.CubitBarPlugin.Instance.OpenWindow();
                        });
                    });
                    menu.Items.Add(cubitItem);
                    menu.Items.Add(UI.MenuFactory.Item(I18n.L10n.T("menu.cubitbar.toggle_bar"),
                        (_, _) => InvokeOnWpfThread(BRINOTRO.TrayTool.Plugins.CubitBar.CubitBarPlugin.Instance.ToggleBar)));
                    menu.Items.Add(UI.MenuFactory.Separator());
                }
            }
            catch (Exception exCb) { Logger.Warning($"[Tray/WF] Cubit.bar 快捷项构建失败: {exCb.Message}", "RebuildContextMenuCore"); }

            // ── 设置/关于（保持独立区块） ────────────────────────────
            try
            {
                var itemSettings = UI.MenuFactory.ItemWithShortcut(I18n.L10n.T("menu.settings"),
                    ConfigurationManager.Instance.Current.Hotkeys.BossKey,
                    (_, _) => 
                    {
                        // The two log lines, one on each thread, show whether a failure happened
                        // before or after the hop to the WPF dispatcher.
                        Logger.Info("[Tray/WF] 用户点击「设置」菜单项，准备 InvokeOnWpfThread", "RebuildContextMenuCore");
                        InvokeOnWpfThread(() =>
                        {
                            Logger.Info("[Tray/WPF] 正在调用 OpenSettings()", "RebuildContextMenuCore");
                            (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenSettings();
                        });
                    });
                // 设置和关于永远保持「可点击」，且不被模式裁剪
                itemSettings.Tag = "keep";
                menu.Items.Add(itemSettings);

                var itemAbout = UI.MenuFactory.Item(I18n.L10n.T("menu.about"), (_, _) =>
                {
                    Logger.Info("[Tray/WF] 用户点击「关于」菜单项，准备 InvokeOnWpfThread", "RebuildContextMenuCore");
                    InvokeOnWpfThread(() =>
                    {
                        Logger.Info("[Tray/WPF] 正在调用 OpenAbout()", "RebuildContextMenuCore");
                        (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenAbout();
                    });
                },
                UI.MenuItemMeta.NoIcon);
                itemAbout.Tag = "keep";   // 同上
                menu.Items.Add(itemAbout);
                menu.Items.Add(UI.MenuFactory.Separator());
            }
            catch (Exception exStab) { Logger.Warning($"[Tray/WF] 设置区构建失败: {exStab.Message}", "RebuildContextMenuCore"); }

            // ── 退出 ──────────────────────────────────────────────────
            try
            {
                // Quit is built last so it ends the menu; if the factory throws, the catch adds a
                // plain ToolStripMenuItem with the same handler and keep tag, so a quit entry is
                // present either way.
                var itemExit = UI.MenuFactory.Item(I18n.L10n.T("menu.quit"), (_, _) =>
                    InvokeOnWpfThread(() =>
                        (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.RequestShutdown()));
                itemExit.ForeColor = UI.DS.Danger;
                itemExit.Enabled = true;
                itemExit.Tag = "keep";
                menu.Items.Add(itemExit);
            }
            catch (Exception exRay) { Logger.Warning($"[Tray/WF] 退出项工厂构建失败，使用纯原生退出项: {exRay.Message}", "RebuildContextMenuCore");
                var raw = new System.Windows.Forms.ToolStripMenuItem(I18n.L10n.T("menu.quit"));
                raw.Click += (_, _) => InvokeOnWpfThread(() => (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.RequestShutdown());
                raw.Tag = "keep";
                menu.Items.Add(raw);
            }

            // ── 模式裁剪 ──────────────────
            // UiModeState.Current 决定裁剪；ApplyModeTrim 在菜单末尾按 keep 标记裁剪。
            // 任何异常都降级为「不裁剪」（完整菜单），绝不阻断托盘。
            try   { ApplyModeTrim(menu); }
            catch (Exception exMode) { Logger.Warning($"[Tray/WF] 模式裁剪失败，降级为完整菜单: {exMode.Message}", "RebuildContextMenuCore"); }

            // The summary joins the text of every non-separator item after trimming, for example
            // "A | B | C"; if reading Text throws, the catch still logs the item count.
            try
            {
                var reg = string.Join(" | ", menu.Items.Cast<ToolStripItem>()
                    .Where(i => i is not ToolStripSeparator).Select(i => i.Text));
                Logger.Info($"[Tray/WF] 菜单构建完成，共 {menu.Items.Count} 项（模式={Core.UiModeState.Current}）：{reg}", "RebuildContextMenuCore");
            }
            catch { Logger.Info($"[Tray/WF] 菜单构建完成，共 {menu.Items.Count} 项（模式={Core.UiModeState.Current}）", "RebuildContextMenuCore"); }
            // ── 赋值 + 安全释放旧菜单 ────────────────────────────────
            var old = _notifyIcon.ContextMenuStrip;
            // The new menu is attached before the old one is released, so the icon never refers to
            // a disposed menu.
            _notifyIcon.ContextMenuStrip = menu;
            if (old != null)
            {
                var toDispose = old;
                // Disposal is posted rather than done inline because a rebuild can start from a
                // click on the old menu, whose handler is still running; the posted dispose runs
                // after the current message has been handled.
                _invokeHelper?.BeginInvoke(() => { try { toDispose.Dispose(); } catch { } });
            }

        }

        /// <summary>
        /// 模式裁剪：
        ///   - Connect 模式保留所有项
        ///   - 其他模式只保留 `Tag = "keep"` 的菜单项（及分割线）
        ///   - 随后折叠连续分割线并去除首尾分割线
        /// </summary>
        private static void ApplyModeTrim(System.Windows.Forms.ContextMenuStrip menu)
        {
            if (menu == null) return;

            // Connect = 保留全部
            if (Core.UiModeState.Current == Core.UiMode.Connect) return;

            // 1) 移除未标记 keep 的普通菜单项
            var toRemove = new List<System.Windows.Forms.ToolStripItem>();
            // Items are collected first and removed after the loop, because changing the
            // collection inside foreach breaks the enumeration. Only top-level items are checked,
            // so dropdown children of a kept item stay, and the tag must equal the string "keep"
            // exactly.
            foreach (System.Windows.Forms.ToolStripItem item in menu.Items)
            {
                if (item is System.Windows.Forms.ToolStripSeparator)            continue;
                if (item.Tag as string == "keep")                                continue;
                toRemove.Add(item);
            }
            foreach (var item in toRemove) menu.Items.Remove(item);

            // 2) 折叠连续分割线 + 去除首尾分割线
            var sepsToRemove = new List<System.Windows.Forms.ToolStripItem>();
            // Starting with prevWasSep true removes a separator at the top; after that every
            // separator that follows another is marked, keeping the first of each run. For [Sep,
            // A, Sep, Sep, Sep, C, Sep] the first, fourth, fifth and last items are marked,
            // leaving [A, Sep, C].
            bool prevWasSep = true;
            foreach (System.Windows.Forms.ToolStripItem item in menu.Items)
            {
                if (item is System.Windows.Forms.ToolStripSeparator)
                {
                    if (prevWasSep) sepsToRemove.Add(item);
                    prevWasSep = true;
                }
                else
                {
                    prevWasSep = false;
                }
            }
            // The trailing check looks at the last item before any removal; if that separator was
            // already marked by the loop it appears in the list twice, which the Contains check
            // below absorbs.
            if (menu.Items.Count > 0)
            {
                if (menu.Items[menu.Items.Count - 1] is System.Windows.Forms.ToolStripSeparator trailing)
                    sepsToRemove.Add(trailing);
            }
            foreach (var item in sepsToRemove)
            {
                if (menu.Items.Contains(item)) menu.Items.Remove(item);
            }
        }

        /// <summary>
        /// 在 WPF Dispatcher 线程上安全执行一个操作，并捕获一切异常以弹出诊断弹窗。
        /// </summary>
        private static void InvokeOnWpfThread(Action action)
        {
            // Static and fire-and-forget: InvokeAsync queues the action on the WPF dispatcher and
            // returns without waiting. With no WPF Application the action is dropped with a
            // warning.
            var app = System.Windows.Application.Current;
            if (app == null)
            {
                Logger.Warning("[Tray] InvokeOnWpfThread: WPF Application.Current 为 null，跳过", "InvokeOnWpfThread");
                return;
            }

            app.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "[Tray/WPF] InvokeOnWpfThread 执行操作时异常", "InvokeOnWpfThread");
                    // A failure is logged and then shown in a message box on the WPF thread: the
                    // body text, then one line per exception while walking InnerException, at most
                    // six levels. An exception with two nested inner ones produces lines [0], [1]
                    // and [2].
                    var sb = new System.Text.StringBuilder(I18n.L10n.T("menu.error.body"));
                    Exception? e = ex;
                    for (int i = 0; e != null && i < 6; i++, e = e.InnerException)
                        sb.AppendLine($"[{i}] {e.GetType().Name}: {e.Message}");
                    System.Windows.MessageBox.Show(sb.ToString().TrimEnd(),
                        I18n.L10n.T("menu.error.title"), System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                }
            });
        }

        // ── 子菜单构建（同样运行在 WF 线程） ────────────────────────

        private void BuildRpaAssistantSubMenu(System.Windows.Forms.ContextMenuStrip parentMenu)
        {
            // Enabled states come from AppState at build time: morning report, fill form,
            // summarize and add-task need WebCompanionEnabled, while reply needs
            // IsChatWindowActive; when reply is available its text is replaced by the label that
            // carries the platform name.
            var s = AppState.Instance;

            var parent = UI.MenuFactory.Item(I18n.L10n.T("menu.assistant.root"), null, UI.MenuItemMeta.Bold);
            parent.ForeColor = UI.DS.BrandPrimary;

            // ① 立即生成晨报
            var morningItem = UI.MenuFactory.Item(I18n.L10n.T("menu.assistant.morning"), (_, _) =>
                InvokeOnWpfThread(() => TriggerRpaAction("morning_report")));
            morningItem.Enabled = s.WebCompanionEnabled;
            if (!s.WebCompanionEnabled)
            {
                morningItem.ForeColor = UI.DS.TextDisabled;
            }
            parent.DropDownItems.Add(morningItem);

            // ② 立即填表
            var fillFormItem = UI.MenuFactory.Item(I18n.L10n.T("menu.assistant.fill_form"), (_, _) =>
                InvokeOnWpfThread(() => TriggerRpaAction("fill_form_now")));
            fillFormItem.Enabled = s.WebCompanionEnabled;
            if (!s.WebCompanionEnabled)
            {
                fillFormItem.ForeColor = UI.DS.TextDisabled;
            }
            parent.DropDownItems.Add(fillFormItem);

            // ③ 立即自动回复（仅聊天窗口活跃时可用）
            var replyItem = UI.MenuFactory.Item(I18n.L10n.T("menu.assistant.reply"), (_, _) =>
                InvokeOnWpfThread(() => TriggerRpaAction("reply_assist")));
            replyItem.Enabled = s.IsChatWindowActive;
            if (!s.IsChatWindowActive)
            {
                replyItem.ForeColor = UI.DS.TextDisabled;
                replyItem.ToolTipText = I18n.L10n.T("menu.assistant.reply.hint");
            }
            else
            {
                replyItem.Text = I18n.L10n.T("menu.assistant.reply.platform", s.ChatWindowPlatform);
            }
            parent.DropDownItems.Add(replyItem);

            // ④ 立即归纳页面
            var summarizeItem = UI.MenuFactory.Item(I18n.L10n.T("menu.assistant.summarize"), (_, _) =>
                InvokeOnWpfThread(() => TriggerRpaAction("summarize_page")));
            summarizeItem.Enabled = s.WebCompanionEnabled;
            if (!s.WebCompanionEnabled)
            {
                summarizeItem.ForeColor = UI.DS.TextDisabled;
            }
            parent.DropDownItems.Add(summarizeItem);

            // ── 定时任务区（列出活动任务 + 已注册总数） ──────────────────
            parent.DropDownItems.Add(UI.MenuFactory.Separator());

            // Two counts are used: cronTasks is the list shown as rows, totalCron is the number of
            // all registered tasks. With totalCron 0 a disabled empty row appears; otherwise a
            // header with the total, the rows, and a "more" link when the total exceeds the rows,
            // for example 9 registered and 3 listed.
            var cronTasks = s.ActiveCronTasks;
            int totalCron = s.TotalCronTaskCount;
            if (totalCron == 0)
            {
                var emptyItem = UI.MenuFactory.Item(I18n.L10n.T("menu.assistant.cron.empty"), null, UI.MenuItemMeta.Caption);
                emptyItem.Enabled = false;
                emptyItem.ForeColor = UI.DS.TextDisabled;
                parent.DropDownItems.Add(emptyItem);
            }
            else
            {
                var cronHeader = UI.MenuFactory.Item(I18n.L10n.T("menu.assistant.cron.header", totalCron), null, UI.MenuItemMeta.Caption);
                cronHeader.Enabled = false;
                cronHeader.ForeColor = UI.DS.TextSecondary;
                parent.DropDownItems.Add(cronHeader);

                foreach (var task in cronTasks)
                {
                    // taskId is copied per task so each handler triggers its own task; the tooltip
                    // joins the target URL with the next-run text.
                    var taskId = task.TaskId;
                    var cronItem = UI.MenuFactory.Item(
                        $"   {task.StatusText} {task.TaskName}",
                        (_, _) => InvokeOnWpfThread(() => TriggerCronTaskAction(taskId)));
                    cronItem.ToolTipText = $"{task.TargetUrl}\n{I18n.L10n.T("menu.assistant.cron.next", task.NextRunText)}";
                    parent.DropDownItems.Add(cronItem);
                }

                if (totalCron > cronTasks.Count)
                {
                    var moreItem = UI.MenuFactory.Item(I18n.L10n.T("menu.assistant.cron.more", totalCron), (_, _) =>
                        InvokeOnWpfThread(() => OpenSmartAssistantTab()));
                    moreItem.ForeColor = UI.DS.BrandPrimary;
                    parent.DropDownItems.Add(moreItem);
                }
            }

            // 快速添加定时任务
            var addCronItem = UI.MenuFactory.Item(I18n.L10n.T("menu.assistant.cron.add"), (_, _) =>
                InvokeOnWpfThread(() => OpenAddCronTaskDialog()));
            addCronItem.Enabled = s.WebCompanionEnabled;
            addCronItem.ForeColor = s.WebCompanionEnabled ? UI.DS.BrandPrimary : UI.DS.TextDisabled;
            parent.DropDownItems.Add(addCronItem);

            // ── Fox Core 连接状态 ──────────────
            parent.DropDownItems.Add(UI.MenuFactory.Separator());
            // The status row is disabled and includes the version only when McpFoxAvailable is
            // true.
            bool foxOk = s.McpFoxAvailable;
            var foxStatusItem = UI.MenuFactory.Item(
                foxOk
                    ? I18n.L10n.T("menu.assistant.fox.connected", s.McpFoxVersion)
                    : I18n.L10n.T("menu.assistant.fox.disconnected"),
                null, UI.MenuItemMeta.NoIcon);
            foxStatusItem.Enabled = false;
            foxStatusItem.ForeColor = foxOk ? UI.DS.Online : UI.DS.TextDisabled;
            parent.DropDownItems.Add(foxStatusItem);

            // 打开 SmartAssistant 设置 Tab
            var settingsItem = UI.MenuFactory.Item(I18n.L10n.T("menu.assistant.settings"), (_, _) =>
                InvokeOnWpfThread(() => OpenSmartAssistantTab()));
            settingsItem.ForeColor = UI.DS.TextSecondary;
            parent.DropDownItems.Add(settingsItem);

            // The parent and a trailing separator are appended to the root menu here, so the
            // caller only decides whether to call this method.
            parentMenu.Items.Add(parent);
            parentMenu.Items.Add(UI.MenuFactory.Separator());

            Logger.Debug($"[Tray/WF] RPA 助手菜单构建完成 cronTasks={cronTasks.Count} foxOk={foxOk} chat={s.IsChatWindowActive}", "BuildRpaAssistantSubMenu");
        }

        /// <summary>RPA 助手菜单 · 立即执行回调（WPF 线程）</summary>
        private static void TriggerRpaAction(string actionType)
        {
            // This and the three helpers below run on the WPF thread via InvokeOnWpfThread and
            // catch their own exceptions, so a failure is logged as a warning and the error dialog
            // in InvokeOnWpfThread is not shown for them.
            Logger.Info($"[Tray/WPF] TriggerRpaAction: {actionType}", "TriggerRpaAction");
            try
            {
                Bridge.BRINOTROBridge.Instance.TriggerQuickRpaAction(actionType);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[Tray/WPF] TriggerRpaAction '{actionType}' 失败: {ex.Message}", "TriggerRpaAction");
            }
        }

        /// <summary>RPA 助手菜单 · 触发指定 CronTask 立即运行</summary>
        private static void TriggerCronTaskAction(string taskId)
        {
            Logger.Info($"[Tray/WPF] TriggerCronTaskAction: taskId={taskId}", "TriggerCronTaskAction");
            try
            {
                Bridge.BRINOTROBridge.Instance.TriggerCronTaskNow(taskId);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[Tray/WPF] TriggerCronTaskAction '{taskId}' 失败: {ex.Message}", "TriggerCronTaskAction");
            }
        }

        /// <summary>RPA 助手菜单 · 打开设置面板的 SmartAssistant Tab</summary>
        private static void OpenSmartAssistantTab()
        {
            Logger.Info("[Tray/WPF] OpenSmartAssistantTab", "OpenSmartAssistantTab");
            try
            {
                (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenSettingsTab("assistant");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[Tray/WPF] OpenSmartAssistantTab 失败: {ex.Message}", "OpenSmartAssistantTab");
            }
        }

        /// <summary>RPA 助手菜单 · 快捷添加定时任务</summary>
        private static void OpenAddCronTaskDialog()
        {
            Logger.Info("[Tray/WPF] OpenAddCronTaskDialog", "OpenAddCronTaskDialog");
            try
            {
                (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenCronTaskDialog();
            }
            catch (Exception ex)
            {
                Logger.Warning($"[Tray/WPF] OpenAddCronTaskDialog 失败: {ex.Message}", "OpenAddCronTaskDialog");
            }
        }

        private void BuildSkinSubMenu(System.Windows.Forms.ToolStripMenuItem parent)
        {
            // One row per skin: the current one is checked and gets the brand colour, the others a
            // transparent colour; clicking sends a skin_change IPC message with that skin's path.
            // An empty list gives a single disabled row.
            var skins = AppState.Instance.AvailableSkins;

            if (skins.Count == 0)
            {
                var emptyItem = UI.MenuFactory.Item(I18n.L10n.T("menu.skins.empty"), null, UI.MenuItemMeta.Caption);
                emptyItem.Enabled = false;
                parent.DropDownItems.Add(emptyItem);
            }
            else
            {
                foreach (var skin in skins)
                {
                    // 当前皮肤：高亮色点 + 勾选
                    var dotColor = skin.IsCurrent ? UI.DS.BrandPrimary : Color.Transparent;
                    var item = UI.MenuFactory.ItemWithDot(skin.Name, dotColor, null);
                    item.Checked   = skin.IsCurrent;
                    // 为点击回调捕获当前皮肤
                    var capSkin = skin;
                    item.Click    += (_, _) =>
                    {
                        IPC.IpcClient.Instance.Send("skin_change", new SkinChangePayload { Path = capSkin.Path });
                    };
                    parent.DropDownItems.Add(item);
                }
            }

            parent.DropDownItems.Add(UI.MenuFactory.Separator());
            // Rescan replaces AvailableSkins and rebuilds at once; calling
            // RebuildContextMenuInternal directly is allowed because click handlers run on the
            // tray thread.
            var rescanItem = UI.MenuFactory.Item(I18n.L10n.T("menu.skins.rescan"), (_, _) =>
            {
                var rescanned = ConfigurationManager.Instance.ScanSkins();
                AppState.Instance.AvailableSkins = rescanned;
                RebuildContextMenuInternal();
            });
            parent.DropDownItems.Add(rescanItem);
        }

        /// <summary>
        /// Five fixed emotions; each click sends an "emotion" IPC message with its tag and a fixed
        /// intensity of 0.8.
        /// </summary>
        private static void BuildEmotionSubMenu(System.Windows.Forms.ToolStripMenuItem parent)
        {
            // 可手动触发的角色情感：标签 / 本地化键 / 色点颜色
            foreach (var (tag, labelKey, color) in new[]
            {
                ("happy",    "menu.emotions.happy",    UI.DS.EmoHappy),
                ("think",    "menu.emotions.think",    UI.DS.EmoThinking),
                ("surprise", "menu.emotions.surprise", UI.DS.EmoTalking),
                ("react",    "menu.emotions.react",    UI.DS.BrandLight),
                ("neutral",  "menu.emotions.neutral",  UI.DS.EmoIdle),
            })
            {
                var item    = UI.MenuFactory.ItemWithDot(I18n.L10n.T(labelKey), color, null);
                // 闭包捕获需要的值
                string capTag = tag;
                item.Click += (_, _) => IPC.IpcClient.Instance.Send("emotion", new EmotionPayload
                {
                    Tag       = capTag,
                    Intensity = 0.8f
                });
                parent.DropDownItems.Add(item);
            }
        }


        // ── 认知负荷仪：进度更新 ────────────────────────────────

        /// <summary>
        /// 在 WF 线程上更新菜单内嵌进度条与阶段文字
        /// </summary>
        private void UpdateCohortProgressBar(TTNet.Events.CohortProgressEvent evt)
        {
            // The cache fields are written before the null and disposed checks, so even when no
            // bar is attached the next rebuild shows this progress.
            _cohortProgressPercent = evt.ProgressPercent;
            _cohortPhaseInt        = (int)evt.Phase;

            // Local copies are read once; the checks below cover a menu built without the TTNet
            // section and bars from a menu that was already replaced and disposed.
            var pb  = _cohortProgressBar;
            var lbl = _cohortProgressLabel;

            // 菜单未构建或已销毁 → 跳过（下次 RebuildContextMenu 重读 _cohortProgressPercent）
            if (pb == null || pb.IsDisposed || lbl == null || lbl.IsDisposed) return;

            var color = PhaseToProgressColor(evt.Phase);
            pb.Value     = Math.Clamp(evt.ProgressPercent, 0, 100);
            pb.ForeColor = color;

            // Unlike rebuilds, live updates pass the peer name, which CohortPhaseLabel appends
            // only during Discovering and Joining.
            string phaseLabel = CohortPhaseLabel(evt.Phase, evt.PeerName);
            lbl.Text      = $"{phaseLabel}  {evt.ProgressPercent}%";
            lbl.ForeColor = color;
        }

        /// <summary>进度条颜色（按阶段）</summary>
        private static Color PhaseToProgressColor(CohortPhase phase) => phase switch
        {
            CohortPhase.Idle           => Color.FromArgb(100, 100, 100),
            CohortPhase.Discovering    => Color.FromArgb( 80, 140, 210),
            CohortPhase.Probing        => Color.FromArgb( 60, 160, 200),
            CohortPhase.Handshaking    => Color.FromArgb( 60, 160, 200),
            CohortPhase.Pairing        => Color.FromArgb( 60, 180, 140),
            CohortPhase.Joining        => Color.FromArgb( 80, 200, 100),
            CohortPhase.Ready          => Color.FromArgb( 60, 200,  80),
            CohortPhase.PartialReady   => Color.FromArgb(180, 200,  60),
            CohortPhase.Reconnecting   => Color.FromArgb(210, 140,  60),
            _                                => Color.Gray
        };

        /// <summary>阶段文字（含已连接成员数）</summary>
        private static string CohortPhaseLabel(CohortPhase phase, string? peerName = null)
        {
            // The active member count is read from the cohort manager on every call, but only
            // Ready and PartialReady put it into the label; an unlisted phase gives an empty
            // label, leaving just the percentage.
            int active = TTNet.Pro.Co.TTNetProCoCohortManager.Instance.ActiveMemberCount;
            var baseLabel = phase switch
            {
                CohortPhase.Idle         => I18n.L10n.T("menu.cohort.idle"),
                CohortPhase.Discovering  => I18n.L10n.T("menu.cohort.discovering"),
                CohortPhase.Probing      => I18n.L10n.T("menu.cohort.probing"),
                CohortPhase.Handshaking  => I18n.L10n.T("menu.cohort.handshaking"),
                CohortPhase.Pairing      => I18n.L10n.T("menu.cohort.pairing"),
                CohortPhase.Joining      => I18n.L10n.T("menu.cohort.joining"),
                CohortPhase.Ready        => I18n.L10n.T("menu.cohort.ready", active),
                CohortPhase.PartialReady => I18n.L10n.T("menu.cohort.partial_ready", active),
                CohortPhase.Reconnecting => I18n.L10n.T("menu.cohort.reconnecting"),
                _                              => ""
            };
            // For example Joining with peerName "Desk" returns the Joining text followed by "
            // Desk", while Ready ignores the name and a null or empty name adds nothing.
            return (phase == CohortPhase.Discovering || phase == CohortPhase.Joining)
                && !string.IsNullOrEmpty(peerName)
                ? $"{baseLabel} {peerName}"
                : baseLabel;
        }

        // ── TTNet 场景预设子菜单 ─────────────────────────────────

        private void BuildTTNetPresetSubMenu(System.Windows.Forms.ToolStripMenuItem parent)
        {
            // The whole submenu is guarded; on an exception, items added so far stay and the rest
            // are skipped.
            try
            {
                var store  = TTNet.Social.ScenePresetStore.Instance;
                var all    = store.GetAll();
                var active = store.ActivePresetId;

                if (all.Count == 0)
                {
                    var empty = new System.Windows.Forms.ToolStripMenuItem(I18n.L10n.T("menu.ttnet.scene_presets.empty"))
                    {
                        Enabled   = false,
                        ForeColor = UI.DS.TextDisabled
                    };
                    parent.DropDownItems.Add(empty);
                }
                else
                {
                    foreach (var preset in all)
                    {
                        // The active preset gets a check mark and the brand colour; the others are
                        // padded with spaces so the names line up, and a null description becomes
                        // an empty tooltip.
                        bool isActive = preset.Id == active;
                        var item = new System.Windows.Forms.ToolStripMenuItem(
                            isActive ? "✓  " + preset.Name : "     " + preset.Name)
                        {
                            ForeColor = isActive ? UI.DS.BrandPrimary : UI.DS.TextPrimary,
                            ToolTipText = preset.Description ?? ""
                        };
                        string capturedId = preset.Id;
                        item.Click += (_, _) =>
                        {
                            // Activation runs on the thread pool; afterwards the rebuild hops to
                            // the WPF dispatcher, and RebuildContextMenu then marshals again to
                            // the tray thread. Success or failure is only logged.
                            _ = System.Threading.Tasks.Task.Run(async () =>
                            {
                                try
                                {
                                    bool ok = await TTNet.Social.MultiInstanceLauncher.Instance
                                        .ActivatePresetAsync(capturedId).ConfigureAwait(false);
                                    TTNet.Diagnostics.TTNetLogger.Info(TTNet.Diagnostics.TTNetTag.Social,
                                        $"[TrayMenu] Preset activation {(ok ? "succeeded" : "failed")}: {capturedId}");
                                    InvokeOnWpfThread(RebuildContextMenu);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Warning($"[Tray/WF] 预设激活失败: {ex.Message}", "BuildTTNetPresetSubMenu");
                                }
                            });
                        };
                        parent.DropDownItems.Add(item);
                    }
                }

                parent.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());

                // 使用向导创建预设
                var wizardItem = new System.Windows.Forms.ToolStripMenuItem(I18n.L10n.T("menu.ttnet.new_preset_wizard"))
                {
                    ForeColor = UI.DS.BrandPrimary
                };
                wizardItem.Click += (_, _) =>
                {
                    InvokeOnWpfThread(() =>
                    {
                        // The wizard receives the WPF MainWindow as its owner, which is null when
                        // there is no application or main window.
                        UI.ScenePresetWizardDialog.ShowWizard(
                            System.Windows.Application.Current?.MainWindow);
                    });
                };
                parent.DropDownItems.Add(wizardItem);

                // 管理预设
                var manageItem = new System.Windows.Forms.ToolStripMenuItem(I18n.L10n.T("menu.ttnet.manage_presets"))
                {
                    ForeColor = UI.DS.TextSecondary
                };
                manageItem.Click += (_, _) =>
                    InvokeOnWpfThread(() => UI.ScenePresetWindow.OpenAndManage());
                parent.DropDownItems.Add(manageItem);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[Tray/WF] TTNet 预设子菜单构建失败: {ex.Message}", "BuildTTNetPresetSubMenu");
            }
        }

        // ── 通知 / Toast ──────────────────────────────────────

        /// <summary>
        /// 显示托盘气泡通知（线程安全）
        /// 尊重 config.notifications.enabled 开关（用户在设置中可禁用）
        /// </summary>
        /// <param name="title">通知标题</param>
        /// <param name="message">通知正文</param>
        /// <param name="icon">气泡图标类型</param>
        /// <param name="durationMs">显示时长毫秒</param>
        public void ShowToast(string title, string message,
                              ToolTipIcon icon = ToolTipIcon.Info,
                              int durationMs = 3000)
        {
            // The notifications switch is checked on the calling thread before marshalling, and
            // the balloon is then shown on the tray thread with the given duration in
            // milliseconds.
            if (!ConfigurationManager.Instance.Current.Notifications.Enabled) return;

            RunOnWfThread(() =>
            {
                if (_notifyIcon == null) return;
                try
                {
                    _notifyIcon.ShowBalloonTip(durationMs, title, message, icon);
                    Logger.Debug($"[Tray] Toast: {title} — {message}", "ShowToast");
                }
                catch (Exception ex)
                {
                    Logger.Warning($"[Tray] Toast 显示失败: {ex.Message}", "ShowToast");
                }
            });
        }

        // ── 动画 ─────────────────────────────────────────────────

        private void AdvanceAnimFrame()
        {
            // States with a single frame, or without a set, are skipped so static icons are not
            // reassigned on every tick. For a four-frame state the index runs 0, 1, 2, 3, 0.
            if (!_iconSets.TryGetValue(_currentState, out var set) || set.FrameCount <= 1) return;
            _animFrame = (_animFrame + 1) % set.FrameCount;
            if (_notifyIcon != null) _notifyIcon.Icon = set.GetFrame(_animFrame);
        }

        // ── 图标渲染 ──────────────────────────────────────────────

        private void BuildProgrammaticIcons()
        {
            // Each entry passes background, dot colour, frame count and a muted flag to
            // BitmapIconSet; the counts fix the animation lengths, for example 6 frames for Idle
            // and Thinking and 1 for Offline and Muted.
            foreach (var (state, bg, dot, ds, muted) in new[]
            {
                (TrayIconState.Offline,    UI.DS.BgDeep,     UI.DS.EmoOffline, 1, false),
                (TrayIconState.Connecting, UI.DS.BgElevated, UI.DS.Warning,     4, false),
                (TrayIconState.Idle,       UI.DS.BgElevated, UI.DS.EmoIdle,      6, false),
                (TrayIconState.Talking,    UI.DS.BgElevated, UI.DS.EmoTalking,   4, false),
                (TrayIconState.Happy,      UI.DS.BgElevated, UI.DS.EmoHappy,     4, false),
                (TrayIconState.Thinking,   UI.DS.BgElevated, UI.DS.EmoThinking,  6, false),
                (TrayIconState.Muted,      UI.DS.BgDeep,     UI.DS.EmoMuted,     1, true),
                (TrayIconState.Error,      UI.DS.BgElevated, UI.DS.EmoError,     2, false),
            })
                _iconSets[state] = new BitmapIconSet(bg, dot, ds, muted);
        }

        private Icon GetStateIcon(TrayIconState state)
        {
            // Math.Min clamps the shared frame index to the set's last frame, so an index left
            // from a longer set cannot go out of range; a state without a set falls back to
            // Offline's first frame.
            if (_iconSets.TryGetValue(state, out var set))
                return set.GetFrame(Math.Min(_animFrame, set.FrameCount - 1));
            return _iconSets[TrayIconState.Offline].GetFrame(0);
        }

        // ── 动作 ──────────────────────────────────────────────────

        private void OnMouseClick(object? sender, MouseEventArgs e)
        {
            // Only left clicks act. In Standby or Error the click starts the browse-and-launch
            // flow instead of the configured action; otherwise LeftClickAction selects toggle,
            // show or settings, and any other value does nothing.
            if (e.Button != MouseButtons.Left) return;

            // 离线 / 启动失败 → 左键直接打开 Unity 选择与启动
            var runState = AppState.Instance.RunState;
            if (runState == AppRunState.Standby || runState == AppRunState.Error)
            {
                InvokeOnWpfThread(() =>
                    (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.BrowseAndLaunchUnityAsync());
                return;
            }

            var action = ConfigurationManager.Instance.Current.TrayIcon.LeftClickAction;
            switch (action)
            {
                case "toggle":
                    IPC.IpcClient.Instance.Send("window_toggle");
                    break;
                case "show":
                    IPC.IpcClient.Instance.Send("window_show");
                    break;
                case "settings":
                    InvokeOnWpfThread(() =>
                        (System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp)?.OpenSettings());
                    break;
            }
        }

        private void OnMouseDoubleClick(object? sender, MouseEventArgs e)
        {
            // A left double-click always sends window_show, whatever LeftClickAction is set to.
            if (e.Button == MouseButtons.Left)
                IPC.IpcClient.Instance.Send("window_show");
        }

        private void RestartUnity()
        {
            Logger.Info("[Tray] 用户手动触发 Unity 重启", "RestartUnity");
            // The restart runs on the thread pool and its task is discarded, so the menu handler
            // returns at once.
            _ = Task.Run(() => Guardian.GuardianService.Instance.ManualRestartAsync());
        }

        public void Dispose()
        {
            // Order matters: the flag stops further menu builds, the posted action stops the timer
            // and ends the message loop on its own thread, whose finally block disposes the
            // NotifyIcon, and the icon sets are disposed only after the join or its three-second
            // timeout.
            _disposing = true;
            RunOnWfThread(() =>
            {
                _animTimer?.Stop();
                _animTimer?.Dispose();
                _animTimer = null;

                // 在 WF 线程停止消息泵
                // NotifyIcon.Dispose() 和 _invokeHelper 的清理由 Application.Run finally 块完成
                Application.ExitThread();
            });

            _wfThread?.Join(TimeSpan.FromSeconds(3));
            // _wfContext is owned by the STA thread; do not dispose cross-thread

            foreach (var set in _iconSets.Values) set.Dispose();
            _iconSets.Clear();
            // Only the TTNet bus subscriptions held in _eventSubs are released here.
            foreach (var sub in _eventSubs) sub.Dispose();
            _eventSubs.Clear();
            Logger.Info("[Tray] 托盘图标已销毁", "Dispose");
        }
    }
}
