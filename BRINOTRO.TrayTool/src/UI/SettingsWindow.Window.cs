/*
 * Opens, focuses and configures a single settings window, kept in the static _instance, and wires
 * it to the app's shared services for as long as it is open. ShowWindow either reuses the live
 * window or builds a new one. NavigateToTab queues tab selection on that window's dispatcher. The
 * constructor loads config while dirty tracking is off, then subscribes to events, adds extra tabs
 * and starts a 5-second IPC status poll; each optional step is isolated so its failure does not
 * stop the window from opening. The Closed handler undoes every subscription, stops the timer and
 * mic test, and clears _instance so the next ShowWindow call builds a fresh window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Voice;
using BRINOTRO.LocMind.Core;

namespace BRINOTRO.TrayTool.UI
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Keeps at most one window: a live instance is only activated and focused, and a call
        /// arriving while the constructor or Show is still running returns without doing anything.
        /// </summary>
        public static void ShowWindow()
        {
            Utils.Logger.Info($"[Settings] ShowWindow 调用，_instance={(_instance == null ? "null" : "已存在")}", nameof(ShowWindow));

            if (_isCreating)
            {
                Utils.Logger.Info("[Settings] 窗口正在创建中，忽略重复请求", nameof(ShowWindow));
                return;
            }

            if (_instance != null)
            {
                Utils.Logger.Info("[Settings] 窗口已存在，激活并聚焦", nameof(ShowWindow));
                _instance.Activate();
                _instance.Focus();
                return;
            }

            // The flag is set before construction and cleared in finally, so a constructor that
            // throws leaves _instance null and does not block later requests.
            _isCreating = true;
            try
            {
                Utils.Logger.Info("[Settings] 创建新 SettingsWindow 实例", nameof(ShowWindow));
                _instance = new SettingsWindow();
                Utils.Logger.Info("[Settings] 调用 Show()", nameof(ShowWindow));
                _instance.Show();
                Utils.Logger.Info("[Settings] Show() 返回，窗口应已显示", nameof(ShowWindow));
            }
            finally
            {
                _isCreating = false;
            }
        }

        /// <summary>
        /// 从托盘菜单直接导航到指定设置 Tab。
        /// tabKey 取值：assistant / general / character / audio / gateway / advanced
        /// </summary>
        public static void NavigateToTab(string tabKey)
        {
            // Does not create the window; the tab request is dropped if nothing is open.
            if (_instance == null)
            {
                Utils.Logger.Warning($"[Settings] NavigateToTab: 窗口未创建 tabKey={tabKey}", nameof(NavigateToTab));
                return;
            }

            Utils.Logger.Info($"[Settings] NavigateToTab: tabKey={tabKey}", nameof(NavigateToTab));

            // 确保在 UI 线程执行
            _instance.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // An unrecognised key maps to null, so a typo or unsupported key leaves the
                    // current tab selected.
                    var target = tabKey switch
                    {
                        "assistant" => _instance.TabAssistant,
                        "general"   => _instance.TabGeneral,
                        "character" => _instance.TabCharacter,
                        "audio"     => _instance.TabAudio,
                        "gateway"   => _instance.TabGateway,
                        "advanced"  => _instance.TabAdvanced,
                        _           => null
                    };

                    if (target != null)
                    {
                        // The tab is made visible before selection because a collapsed tab item
                        // would otherwise be selected without showing.
                        target.Visibility = Visibility.Visible;
                        _instance.MainTabs.SelectedItem = target;
                        Utils.Logger.Info($"[Settings] 已导航到 tabKey={tabKey}", nameof(NavigateToTab));
                    }
                    else

                    {
                        // 找不到对应 Tab 时保持当前 Tab 不变
                        Utils.Logger.Debug($"[Settings] NavigateToTab: 未找到 Tab tabKey={tabKey}，保持当前 Tab", nameof(NavigateToTab));
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged here rather than escaping into the dispatcher callback.
                    Utils.Logger.Exception(ex, $"[Settings] NavigateToTab '{tabKey}' 失败", nameof(NavigateToTab));
                }
            }, DispatcherPriority.Loaded);
        }

        // ─── 状态 ────────────────────────────────────────────────────
        private readonly List<IDisposable> _calibSubs = new();

        // ─── 构造 ────────────────────────────────────────────────────
        private SettingsWindow()
        {
            Utils.Logger.Info("[Settings] SettingsWindow 构造开始", ".ctor");
            // While this is true, control changes raised by LoadCurrentConfig do not count as user
            // edits; it is reset before SubscribeEvents so later changes are tracked.
            _suppressDirty = true;

            try
            {
                InitializeComponent();
                Utils.Logger.Info("[Settings] InitializeComponent 完成", ".ctor");
            }
            catch (Exception ex)
            {
                Utils.Logger.Exception(ex, "[Settings] InitializeComponent 失败", ".ctor");
                // A markup load failure is fatal: it propagates to ShowWindow, where _instance
                // stays null and _isCreating is reset.
                throw;
            }

            // 热键捕获框：禁止粘贴
            foreach (var box in new[] { BossKeyBox, MuteKeyBox, NextSkinKeyBox, SettingsKeyBox, PassThroughKeyBox })
                DataObject.AddPastingHandler(box, (_, e) => e.CancelCommand());


            try
            {
                // A config load failure is logged and the window still opens, with controls
                // holding whatever values they had after InitializeComponent.
                LoadCurrentConfig();
                Utils.Logger.Info("[Settings] LoadCurrentConfig 完成", ".ctor");
            }
            catch (Exception ex)
            {
                Utils.Logger.Exception(ex, "[Settings] LoadCurrentConfig 失败（非致命，继续）", ".ctor");
            }

            _suppressDirty = false;
            SubscribeEvents();

            // ── 智能助手 Tab ──
            try
            {
                // The assistant tab is forced visible when it exists; its handler is removed again
                // in the Closed callback.
                if (TabAssistant != null)
                {
                    TabAssistant.Visibility = Visibility.Visible;
                    Utils.Logger.Info("[Settings] 智能助手 Tab 已设为可见（BRINOTRO_FULL）", ".ctor");
                }

                AppState.Instance.PropertyChanged += OnAppStateChanged_Assistant;
                // Queued at Loaded priority so the refresh runs after the window's visual tree is
                // built.
                Dispatcher.InvokeAsync(RefreshAssistantTab, DispatcherPriority.Loaded);

                // 初始化 RPA Pro Tab
                InitRpaProTab();
            }
            catch (Exception ex)
            {
                // An exception anywhere in this block also skips the later steps in it, such as
                // InitRpaProTab, but the window keeps opening.
                Utils.Logger.Warning($"[Settings] 智能助手 Tab 初始化失败（非致命）: {ex.Message}", ".ctor");
            }

            // 初始化 Cubit.bar Tab
            try
            {
                AddCubitBarTab();
                Utils.Logger.Info("[Settings] Cubit.bar Tab 已添加", ".ctor");
            }
            catch (Exception ex)
            {
                Utils.Logger.Warning($"[Settings] Cubit.bar Tab 添加失败（非致命）: {ex.Message}", ".ctor");
            }

            // 每 5 秒刷新标题栏 IPC 状态胶囊（保底轮询，防止事件丢失）
            _ipcStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // Each tick re-reads IpcClient's current state, so a missed StateChanged event is
            // corrected within about 5 seconds.
            _ipcStatusTimer.Tick += (_, _) =>
                RefreshTitleIpcStatus(IpcClient.Instance.State);
            _ipcStatusTimer.Start();


            // Applied on SourceInitialized because the native window handle exists only from that
            // point.
            SourceInitialized += (_, _) => WindowShadow.Apply(this);

            // Cleanup mirrors the constructor: timer, event handlers, mic test service and the
            // assistant handler are released, and _instance is cleared so ShowWindow will build a
            // new window.
            Closed += (_, _) =>
            {
                _ipcStatusTimer?.Stop();
                _ipcStatusTimer = null;
                UnsubscribeEvents();
                _micTestService?.Stop();
                _micTestService?.Dispose();
                _micTestService = null;

                AppState.Instance.PropertyChanged -= OnAppStateChanged_Assistant;
                _instance = null;
                Utils.Logger.Info("[Settings] SettingsWindow 已关闭", ".ctor");
            };
            Utils.Logger.Info("[Settings] SettingsWindow 构造完成，即将显示", ".ctor");
        }

        // ─── 事件订阅 ────────────────────────────────────────────────
        private void SubscribeEvents()
        {
            try
            {
                // Every handler attached here has a matching removal in UnsubscribeEvents; adding
                // one here without removing it there keeps the closed window referenced by
                // long-lived singletons.
                UnitySettingsBridge.Instance.GatewayStatusChanged += OnGatewayStatusReceived;
                UnitySettingsBridge.Instance.SettingsSnapshotReceived += OnSettingsSnapshotReceived;
                UnitySettingsBridge.Instance.ResolutionAcknowledged += OnResolutionAck;
                IpcClient.Instance.StateChanged += OnIpcStateChanged;
                LocalizationManager.Instance.LanguageChanged += OnLanguageChangedRefresh;
                AppState.Instance.PropertyChanged += OnAppStatePropertyChanged;
                LocMindService.Instance.StatusChanged += OnLocMindStatusChanged;

                // One immediate refresh of every status area, so the UI reflects current state
                // without waiting for the first event.
                var ipcState = IpcClient.Instance.State;
                RefreshTitleIpcStatus(ipcState);
                RefreshAudioIpcStatus(ipcState);
                RefreshSettingsWindowStrings();
                RefreshVoiceActiveStatus();
                RefreshLocMindStatus();

                Utils.Logger.Info("[Settings] 事件订阅完成", nameof(SubscribeEvents));
            }
            catch (Exception ex)
            {
                // If a subscription throws partway, the earlier handlers stay attached; removing
                // handlers in UnsubscribeEvents still covers them.
                Utils.Logger.Exception(ex, "[Settings] SubscribeEvents 失败（非致命，IPC 功能降级）", nameof(SubscribeEvents));
            }
        }

        private void UnsubscribeEvents()
        {
            try
            {
                UnitySettingsBridge.Instance.GatewayStatusChanged -= OnGatewayStatusReceived;
                UnitySettingsBridge.Instance.SettingsSnapshotReceived -= OnSettingsSnapshotReceived;
                UnitySettingsBridge.Instance.ResolutionAcknowledged -= OnResolutionAck;
                IpcClient.Instance.StateChanged -= OnIpcStateChanged;
                LocalizationManager.Instance.LanguageChanged -= OnLanguageChangedRefresh;
                AppState.Instance.PropertyChanged -= OnAppStatePropertyChanged;
                LocMindService.Instance.StatusChanged -= OnLocMindStatusChanged;
                // Calibration subscriptions are disposed and the list emptied, so a second call
                // does not dispose them again.
                foreach (var d in _calibSubs) d.Dispose();
                _calibSubs.Clear();
            }
            catch (Exception ex)
            {
                Utils.Logger.Warning($"[Settings] UnsubscribeEvents 失败（可忽略）: {ex.Message}", nameof(UnsubscribeEvents));
            }
        }
        /// <summary>
        /// The work runs on the window's dispatcher so controls are touched on the UI thread
        /// whatever thread raises LanguageChanged.
        /// </summary>
        private void OnLanguageChangedRefresh()
        {
            Dispatcher.InvokeAsync(() =>
            {
                RefreshSettingsWindowStrings();
                // 强制音频设备列表刷新字符串（DataTemplate 已绑定 L[...]）
                if (DeviceList?.ItemsSource is IList il && il.Count > 0)
                {
                    // The items are copied into a new list and ItemsSource is set to null and
                    // back, which makes the list rebuild its item containers. Their templates then
                    // re-read the localized strings. An empty or non-IList source is left alone.
                    var items = new System.Collections.ArrayList(il);
                    DeviceList.ItemsSource = null;
                    DeviceList.ItemsSource = items;
                }
            });
        }
    }
}
