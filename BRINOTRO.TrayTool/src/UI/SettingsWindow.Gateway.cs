/*
 * Drives the settings window's voice status badges, the push of Unity settings, the AI gateway and
 * official relay controls, the local model status line and the router panel. Most edit handlers
 * mark the gateway dirty only when _suppressDirty is false, and LoadRouterSection raises that flag
 * while it writes config values into controls. Router settings go from
 * ConfigurationManager.Instance.Current into controls in LoadRouterSection and back in
 * CollectRouterSettings. Status refreshes read singletons and repaint dots and labels. Work that
 * runs off the UI thread hands its control updates back through Dispatcher.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using BRINOTRO.TrayTool.App;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Gateway;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.I18n;
namespace BRINOTRO.TrayTool.UI
{
    public partial class SettingsWindow
    {
        // 5.2：状态指示条 / 唤醒词状态
        // 语音状态刷新逻辑（PTT/唤醒词/录音）
        private void RefreshVoiceActiveStatus()
        {
            // Only PttActiveBadge is checked here. The other badges and dots below are
            // dereferenced without checks, so the method assumes they exist whenever this badge
            // does.
            if (PttActiveBadge == null) return;

            // State is read once. Each section below takes one flag from it and uses that flag to
            // choose between a bright and a dim colour for every brush in the group.
            var state = AppState.Instance;

            // ---- PTT 按住语音 ----
            bool pttHeld = state.IsPttHeld;
            PttActiveBadge.Background = new SolidColorBrush(pttHeld
                ? Color.FromRgb(26, 58, 26)
                : Color.FromRgb(30, 42, 30));
            PttActiveBadge.BorderBrush = new SolidColorBrush(pttHeld
                ? Color.FromRgb(77, 202, 101)
                : Color.FromRgb(42, 74, 42));
            PttActiveDot.Fill = new SolidColorBrush(pttHeld
                ? Color.FromRgb(77, 202, 101)
                : Color.FromRgb(42, 74, 42));
            if (PttActiveHotkeyLabel != null)
            {
                var voiceCfg = ConfigurationManager.Instance.Current.Voice;
                // Falls back to "LeftAlt" when either the Voice section or its PttHotkey is null.
                PttActiveHotkeyLabel.Text = voiceCfg?.PttHotkey ?? "LeftAlt";
                PttActiveHotkeyLabel.Foreground = new SolidColorBrush(pttHeld
                    ? Color.FromRgb(77, 202, 101)
                    : Color.FromRgb(42, 74, 42));
            }

            // ---- 唤醒词 ----
            bool wwJustTriggered = state.WakewordJustTriggered;
            WakewordActiveBadge.Background = new SolidColorBrush(wwJustTriggered
                ? Color.FromRgb(30, 18, 48)
                : Color.FromRgb(30, 26, 42));
            WakewordActiveBadge.BorderBrush = new SolidColorBrush(wwJustTriggered
                ? Color.FromRgb(155, 89, 182)
                : Color.FromRgb(46, 42, 62));
            WakewordActiveDot.Fill = new SolidColorBrush(wwJustTriggered
                ? Color.FromRgb(155, 89, 182)
                : Color.FromRgb(58, 42, 90));
            if (WakewordActiveLabel != null)
            {
                // The last wake word is shown only while the trigger flag is set and a word is
                // stored. For example, a set flag with an empty LastWakeword still shows the
                // localized waiting text.
                WakewordActiveLabel.Text = wwJustTriggered && !string.IsNullOrEmpty(state.LastWakeword)
                    ? state.LastWakeword
                    : L10n.T("settings.audio.stt.status.waiting");
                WakewordActiveLabel.Foreground = new SolidColorBrush(wwJustTriggered
                    ? Color.FromRgb(195, 155, 211)
                    : Color.FromRgb(58, 48, 96));
            }

            // ---- 录音激活 ----
            bool recording = state.IsRecordingActive;
            RecordingActiveBadge.Background = new SolidColorBrush(recording
                ? Color.FromRgb(58, 10, 10)
                : Color.FromRgb(42, 26, 26));
            RecordingActiveBadge.BorderBrush = new SolidColorBrush(recording
                ? Color.FromRgb(231, 76, 60)
                : Color.FromRgb(74, 42, 42));
            RecordingActiveDot.Fill = new SolidColorBrush(recording
                ? Color.FromRgb(231, 76, 60)
                : Color.FromRgb(74, 42, 42));
            if (RecordingActiveLabel != null)
            {
                RecordingActiveLabel.Text = recording
                    ? L10n.T("settings.audio.stt.status.recording")
                    : L10n.T("settings.audio.stt.status.idle");
                RecordingActiveLabel.Foreground = new SolidColorBrush(recording
                    ? Color.FromRgb(255, 107, 107)
                    : Color.FromRgb(74, 48, 48));
            }

            // ---- 语音服务状态 ----
            if (VoiceServiceStatusLabel != null)
            {
                var statusText = state.VoiceServiceStatus;
                // A null or empty service status is replaced by the localized "uninit" text before
                // any prefix is added.
                if (string.IsNullOrEmpty(statusText))
                    statusText = L10n.T("settings.audio.stt.status.uninit");

                // The hard-start prefix follows the toggle's current state in the UI, not the
                // saved config.
                bool hardStart = VoiceHardStartToggle?.IsChecked ?? false;
                if (hardStart) statusText = L10n.T("settings.audio.stt.status.hardstart_prefix") + statusText;

                VoiceServiceStatusLabel.Text = statusText;
                // Colour priority: any active flag (recording, wake word or PTT) gives blue.
                // Otherwise hard-start gives orange, and the dim colour is used last. So
                // hard-start with PTT held still shows blue.
                VoiceServiceStatusLabel.Foreground = new SolidColorBrush(
                    recording || wwJustTriggered || pttHeld
                    ? Color.FromRgb(158, 203, 255)
                    : (hardStart
                        ? Color.FromRgb(232, 137, 74)
                        : Color.FromRgb(58, 58, 90)));
            }
            if (UnityRequestBadge != null)
            {
                bool completed = state.VoiceHandshakeCompleted;
                // The badge is made visible on every refresh whatever the handshake state. Only
                // its text and colours change with completion.
                UnityRequestBadge.Visibility = Visibility.Visible;
                if (UnityRequestLabel != null)
                {
                    UnityRequestLabel.Text = completed
                        ? $"Unity 语音握手完成 · 触发模式: {state.UnityVoiceTriggerMode}"
                        : "等待 Unity 语音握手…";
                    UnityRequestLabel.Foreground = new SolidColorBrush(completed
                        ? Color.FromRgb(245, 166, 35)
                        : Color.FromRgb(74, 74, 58));
                }
                if (UnityRequestDot != null)
                {
                    UnityRequestDot.Fill = new SolidColorBrush(completed
                        ? Color.FromRgb(245, 166, 35)
                        : Color.FromRgb(58, 58, 42));
                }
            }
        }
        // 6. Push & save
        private async void OnPushUnitySettings(object sender, RoutedEventArgs e)
        {
            // When IPC is not connected, both status texts show the error and the method returns
            // before collecting or saving anything.
            if (IpcClient.Instance.State != IpcConnectionState.Connected)
            {
                var txt = L10n.T("push.not_connected");
                SetPushStatus(PushStatusText, txt, "#E74C3C");
                SetPushStatus(AudioPushStatusText, txt, "#E74C3C");
                Logger.Warning("[Settings] 同步执行：IPC 未连接，已取消推送", "OnPushUnitySettings");
                return;
            }

            // Both push buttons stay disabled through the save, the push and the 5-second wait, so
            // a second click cannot start an overlapping push. The finally block re-enables them
            // on every exit path.
            if (PushUnityBtn != null) PushUnityBtn.IsEnabled = false;
            if (AudioPushUnityBtn != null) AudioPushUnityBtn.IsEnabled = false;
            try
            {
                // Settings are collected and saved before the push, so the bridge sends what is
                // already on disk. If the save throws, nothing is pushed and the finally block
                // still re-enables both buttons. The cohort is told of a click-through or character
                // display change here, as a later Save no longer sees it.
                var prevUnity = CohortUnityValues();
                CollectUnitySettings();
                await ConfigurationManager.Instance.SaveAsync();
                NotifyCohortUnityChanges(prevUnity);
                var pushingTxt = L10n.T("push.status.pushing");
                SetPushStatus(PushStatusText, pushingTxt, "#F5A623");
                SetPushStatus(AudioPushStatusText, pushingTxt, "#F5A623");

                UnitySettingsBridge.Instance.PushUserSettings("tray");
                // The Unity dirty flag is cleared as soon as the push is issued, before any
                // acknowledgement arrives.
                _unityDirty = false;

                // 最多等 5 秒 ack
                var ackReceived = false;
                // The local handler only records that an ack arrived and ignores the payload. The
                // delay always runs the full 5 seconds, even if the ack comes at once, and the
                // handler is then detached.
                void OnAck(object? _, BRINOTRO.TrayTool.Core.SettingsAckPayload ack) { ackReceived = true; }
                UnitySettingsBridge.Instance.SettingsAcknowledged += OnAck;
                await System.Threading.Tasks.Task.Delay(5000);
                UnitySettingsBridge.Instance.SettingsAcknowledged -= OnAck;

                // When an ack did arrive, this method writes no further status. The texts keep
                // whatever was last set on them.
                if (!ackReceived)
                {
                    var noAckTxt = L10n.T("push.status.sent_no_ack");
                    SetPushStatus(PushStatusText, noAckTxt, "#F5A623");
                    SetPushStatus(AudioPushStatusText, noAckTxt, "#F5A623");
                }
            }
            finally
            {
                if (PushUnityBtn != null) PushUnityBtn.IsEnabled = true;
                if (AudioPushUnityBtn != null) AudioPushUnityBtn.IsEnabled = true;
            }
        }

        // §体验优化：脏态/直接生效——AI·网关 UI 事件
        private void OnGatewaySettingChanged(object sender, RoutedEventArgs e)
        {
            // Same logic as the SelectionChanged overload below. The two signatures exist so
            // routed events and selection events can bind to one handler name.
            if (_suppressDirty) return;
            _gatewayDirty = true;
        }

        private void OnSystemPromptTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressDirty) return;
            // Any user edit of the prompt text marks it as no longer the default. Unlike the other
            // handlers, it does not set _gatewayDirty.
            _systemPromptIsDefault = false;
        }

        private void OnGatewaySettingChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressDirty) return;
            _gatewayDirty = true;
        }

        private void OnOfficialRelayToggleChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressDirty) return;
            _gatewayDirty = true;

            // 立即切换中转服务开关并刷新 UI
            bool enabled = OfficialRelayToggle.IsChecked == true;
            // The relay switch takes effect on the service at once, without waiting for Save.
            // Enabling also starts the health monitor, while disabling only sets IsEnabled.
            OfficialRelayService.Instance.IsEnabled = enabled;
            if (enabled)
            {
                OfficialRelayService.Instance.StartHealthMonitor();
            }
            RefreshOfficialRelayStatusUI();
        }

        private void RefreshOfficialRelayStatusUI()
        {
            // When the toggle is off, the dot turns grey and the disabled text is shown with no
            // health check.
            if (OfficialRelayToggle.IsChecked != true)
            {
                OfficialRelayDot.Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55));
                OfficialRelayStatusText.Text = L10n.T("relay.status.disabled");
                return;
            }

            // The health check runs on the thread pool. Its result is applied through
            // Dispatcher.InvokeAsync because the dot and the text must be changed on the UI
            // thread.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                var health = await OfficialRelayService.Instance.CheckHealthAsync();
                await Dispatcher.InvokeAsync(() =>
                {
                    // Branch order matters. Healthy with at least one token gives green with the
                    // counts. Zero tokens, healthy or not, gives orange. Anything else is red: for
                    // example, unhealthy with 3 tokens is red, and healthy with 0 tokens is
                    // orange.
                    if (health.IsHealthy && health.AvailableTokens > 0)
                    {
                        OfficialRelayDot.Fill = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50));
                        OfficialRelayStatusText.Text =
                            L10n.T("relay.status.healthy", health.AvailableTokens, health.TotalTokens);
                    }
                    else if (health.AvailableTokens == 0)
                    {
                        OfficialRelayDot.Fill = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xFF, 0x98, 0x00));
                        OfficialRelayStatusText.Text = L10n.T("relay.status.no_tokens");
                    }
                    else
                    {
                        OfficialRelayDot.Fill = new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromRgb(0xF4, 0x43, 0x36));
                        OfficialRelayStatusText.Text = L10n.T("relay.status.unhealthy");
                    }
                });
            });
        }

        private void OnPrimaryBackendChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returning here also skips the presets, so loading values into the combo never
            // overwrites the URL and model boxes.
            if (_suppressDirty) return;
            _gatewayDirty = true;
            // 预置 URL/Model
            if (PrimaryBackendCombo.SelectedItem is ComboBoxItem cbi &&
                cbi.Tag is string backendTag)
            {
                (string Url, string Model) preset = backendTag switch
                {
                    "OpenClaw"   => ("http://127.0.0.1:11435", "openclaw"),
                    "Ollama"     => ("http://127.0.0.1:11434", "llama3"),
                    "OpenAI"     => ("https://api.openai.com/v1", "gpt-4o-mini"),
                    _            => (PrimaryUrlBox.Text, PrimaryModelBox.Text),
                };
                // 非 Custom 时覆写；Custom 时仅在为空时填入
                if (string.IsNullOrWhiteSpace(PrimaryUrlBox.Text) || backendTag != "Custom")
                    PrimaryUrlBox.Text = preset.Url;
                if (string.IsNullOrWhiteSpace(PrimaryModelBox.Text) || backendTag != "Custom")
                    PrimaryModelBox.Text = preset.Model;
            }
        }

        private void OnGatewaySliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Labels update even while dirty tracking is suppressed, so loaded values are
            // displayed. Temperature and top-p show two decimals (0.7 gives "0.70"), and the token
            // and turn counts are truncated (512.9 gives "512").
            if (sender == TempSlider && TempLabel != null)
                TempLabel.Text = e.NewValue.ToString("F2");
            if (sender == TopPSlider && TopPLabel != null)
                TopPLabel.Text = e.NewValue.ToString("F2");
            if (sender == MaxTokensSlider && MaxTokensLabel != null)
                MaxTokensLabel.Text = ((int)e.NewValue).ToString();
            if (sender == ContextTurnsSlider && ContextTurnsLabel != null)
                ContextTurnsLabel.Text = ((int)e.NewValue).ToString();
            if (_suppressDirty) return;
            _gatewayDirty = true;
        }

        private void OnRefreshGatewayStatus(object sender, RoutedEventArgs e)
        {
            // Sets the querying text and an orange dot, then only sends the status request. This
            // method does not update the display again.
            GatewayStatusText.Text = L10n.T("gateway.status.querying");
            GatewayDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5A623"));
            UnitySettingsBridge.Instance.RequestGatewayStatus();
        }

        private void OnOpenLocMind(object sender, RoutedEventArgs e)
        {
            // 统一通过 App.OpenLocMind 打开面板
            (Application.Current as BRINOTROTrayApp)?.OpenLocMind(null);
        }

        private void OnLocMindStatusChanged(object? sender, BRINOTRO.LocMind.Core.ServerStatus status)
        {
            // The status event may be raised off the UI thread, so the refresh is queued on the
            // Dispatcher instead of run inline.
            Dispatcher.InvokeAsync(RefreshLocMindStatus);
        }

        private void RefreshLocMindStatus()
        {
            // Calls from a background thread re-queue the method on the UI thread and return, so
            // the control access below always happens on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(RefreshLocMindStatus);
                return;
            }
            if (LocMindDot == null || LocMindHintText == null) return;
            try
            {
                // StateColor is parsed as a colour string. A failure in GetStatus or in that parse
                // goes to the catch block, which shows fixed "unavailable" text, logs the message
                // and leaves the dot unchanged.
                var s = BRINOTRO.LocMind.Core.LocMindService.Instance.GetStatus();
                LocMindDot.Fill = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(s.StateColor));
                LocMindHintText.Text = s.IsRunning
                    ? $"运行中 · {s.ModelName} · {s.EndpointUrl}"
                    : $"{s.StateLabel} · 离线推理 · GGUF 模型库";
            }
            catch (Exception ex)
            {
                LocMindHintText.Text = "本地模型模块不可用";
                BRINOTRO.TrayTool.Utils.Logger.Warning($"[Settings] 刷新 LocMind 状态失败: {ex.Message}");
            }
        }

        // ==================== TrayTool Router 面板 ====================

        /// <summary>加载 Router 配置 → UI 控件</summary>
        private void LoadRouterSection()
        {
            var cfg = ConfigurationManager.Instance.Current;
            // When no Router section exists, one is built from the Gateway section. Loading does
            // not store it back; only CollectRouterSettings assigns it to the config.
            var router = cfg.Router ?? Gateway.RouterSection.MigrateFromGateway(cfg.Gateway);
            // Suppression keeps the control writes below from marking anything dirty. The finally
            // block lowers the flag even if a write throws.
            _suppressDirty = true;
            try
            {
                SelectComboByTag(RouterModeCombo, router.Mode);
                // The stored interval is clamped to 10–300 seconds before display, for example 5
                // becomes 10 and 600 becomes 300. Collect later reads the slider, so the clamped
                // value is what gets written back.
                RouterProbeIntervalSlider.Value = Math.Clamp(router.ProbeIntervalSec, 10, 300);
                RouterProbeIntervalText.Text = $"{(int)RouterProbeIntervalSlider.Value}s";
                RouterAutoFailoverToggle.IsChecked = router.AutoFailover;
                RouterAutoPromoteToggle.IsChecked = router.AutoPromote;
                RouterOllamaUrlBox.Text = router.Ollama.BaseUrl;
                RouterOllamaModelBox.Text = router.Ollama.Model;
            }
            finally
            {
                _suppressDirty = false;
            }
            // These refreshes run after suppression is lifted. The last call fills the four
            // strategy flags from the stored bit value.
            RefreshRouterStatusUI();
            RefreshRouterCustomSlotList();
            LoadAutoConfigButtonStates(router.AutoDiscoverStrategy);

            // 地域标题刷新
            ChinaRegionTitle.Text = L10n.T("settings.gateway.router.cn.title");
            ChinaRegionSubtitle.Text = L10n.T("settings.gateway.router.cn.subtitle");
            ChinaRegionCount.Text = L10n.T("settings.gateway.router.cn.count");
            GlobalRegionTitle.Text = L10n.T("settings.gateway.router.gl.title");
            GlobalRegionSubtitle.Text = L10n.T("settings.gateway.router.gl.subtitle");
            GlobalRegionCount.Text = L10n.T("settings.gateway.router.gl.count");
        }

        /// <summary>收集 UI 控件 → Router 配置</summary>
        private void CollectRouterSettings()
        {
            var cfg = ConfigurationManager.Instance.Current;
            var router = cfg.Router ?? Gateway.RouterSection.MigrateFromGateway(cfg.Gateway);
            // "auto" is passed as the fallback mode for when the combo yields no tag.
            router.Mode = GetComboStringTag(RouterModeCombo, "auto");
            router.ProbeIntervalSec = (int)RouterProbeIntervalSlider.Value;
            router.AutoFailover = RouterAutoFailoverToggle.IsChecked == true;
            router.AutoPromote = RouterAutoPromoteToggle.IsChecked == true;
            router.Ollama.BaseUrl = RouterOllamaUrlBox.Text.Trim();
            router.Ollama.Model = RouterOllamaModelBox.Text.Trim();
            // The four strategy flags are packed into the enum and stored as an int.
            router.AutoDiscoverStrategy = (int)CollectAutoConfigStrategy();
            // Assigning the section back makes a section migrated above part of the current
            // config.
            cfg.Router = router;
        }

        /// <summary>刷新 Router 状态指示器 + 槽位列表</summary>
        private void RefreshRouterStatusUI()
        {
            var router = Gateway.UnifiedAiRouter.Instance;
            // Before the router is initialized, the dot is grey, the agent text is cleared and the
            // slot list is emptied.
            if (!router.IsInitialized)
            {
                RouterStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#607080"));
                RouterStatusText.Text = "路由器未初始化（等待后台探活完成）";
                RouterActiveAgentText.Text = string.Empty;
                RouterSlotList.ItemsSource = null;
                return;
            }

            var snapshot = router.GetCurrentStatus();
            // A single slot in Ready state makes the router show green. For example, slots that
            // are only in Error or another non-Ready state give red and "no available backend".
            var anyAvailable = snapshot.Slots.Any(s =>
                s.Status == Gateway.BackendStatus.Ready);

            RouterStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                anyAvailable ? "#4CAF50" : "#F44336"));
            RouterStatusText.Text = anyAvailable
                ? $"路由器就绪  模式={snapshot.Mode}"
                : "路由器：无可用后端";
            RouterActiveAgentText.Text =
                $"Agent: {snapshot.ActiveAgentSlotId}  " +
                $"Chat: {snapshot.ActiveChatSlotId}";

            // The slot list is rebuilt with new view models on every refresh instead of being
            // updated in place.
            RouterSlotList.ItemsSource = snapshot.Slots
                .Select(s => new RouterSlotViewModel(s))
                .ToList();
        }

        private void RefreshRouterCustomSlotList()
        {
            var cfg = ConfigurationManager.Instance.Current;
            var router = cfg.Router ?? Gateway.RouterSection.MigrateFromGateway(cfg.Gateway);
            // Each row's callbacks capture its own config entry c. Edit and delete act on that
            // entry or its Id, while test and toggle receive the row's view model.
            RouterCustomSlotList.ItemsSource = router.CustomSlots
                .Select(c => new RouterCustomSlotViewModel(
                    c,
                    onEdit: () => ShowCustomSlotEditor(c),
                    onDelete: () => DeleteCustomSlot(c.Id),
                    onTest: vm => TestSlot(vm),
                    onToggle: vm => ToggleSlot(vm)))
                .ToList();
        }

        // ---------- 测试 / 停用-启用 ----------

        private async void TestSlot(RouterCustomSlotViewModel vm)
        {
            // The row shows its probing state first. The probe is cancelled after 15 seconds, and
            // that cancellation arrives in the catch block below.
            vm.SetTestProbing();
            try
            {
                using var cts = new System.Threading.CancellationTokenSource(
                    TimeSpan.FromSeconds(15));
                var snap = await Gateway.UnifiedAiRouter.Instance
                    .ProbeSlotAsync(vm.SlotId, cts.Token);
                // A null snapshot means the router has no slot with this id. It is shown as an
                // Error snapshot with Enabled false, built like the one used for exceptions.
                if (snap != null)
                    vm.ApplyProbeSnapshot(snap);
                else
                    vm.ApplyProbeSnapshot(new Gateway.BackendSlotSnapshot(
                        vm.SlotId, Gateway.BackendKind.CustomOpenAiCompat, 0,
                        vm.DisplayName, Gateway.BackendStatus.Error,
                        string.Empty, string.Empty, string.Empty,
                        DateTimeOffset.UtcNow, "槽位不存在于路由器",
                        Enabled: false, CooldownExpiresAt: DateTimeOffset.MinValue));
            }
            catch (Exception ex)
            {
                // Exceptions, including the timeout, are logged and shown on the row rather than
                // escaping the async void method.
                Logger.Warning(
                    $"[RouterUI] 单槽探活异常 slot={vm.SlotId}: {ex.Message}",
                    nameof(TestSlot));
                vm.ApplyProbeSnapshot(new Gateway.BackendSlotSnapshot(
                    vm.SlotId, Gateway.BackendKind.CustomOpenAiCompat, 0,
                    vm.DisplayName, Gateway.BackendStatus.Error,
                    string.Empty, string.Empty, string.Empty,
                    DateTimeOffset.UtcNow, ex.Message,
                    Enabled: false, CooldownExpiresAt: DateTimeOffset.MinValue));
            }
        }

        private async void ToggleSlot(RouterCustomSlotViewModel vm)
        {
            try
            {
                // A null result leaves the row's enabled state unchanged. Only a returned value is
                // applied to the view model.
                var newEnabled = await Gateway.UnifiedAiRouter.Instance
                    .ToggleSlotEnabledAsync(vm.SlotId);
                if (newEnabled.HasValue)
                    vm.ApplyToggle(newEnabled.Value);
            }
            catch (Exception ex)
            {
                // Errors are only logged. The row keeps its previous enabled state.
                Logger.Warning(
                    $"[RouterUI] 停用/启用槽位异常 slot={vm.SlotId}: {ex.Message}",
                    nameof(ToggleSlot));
            }
        }

        // ----------自动发现策略 A/B/C/D ----------

        private void LoadAutoConfigButtonStates(int strategy)
        {
            // Each of the four buttons takes one bit. For example, a value combining UnityIpc and
            // FileHints sets A and D and clears B and C.
            var s = (Gateway.AutoDiscoverStrategy)strategy;
            _autoConfigA = s.HasFlag(Gateway.AutoDiscoverStrategy.UnityIpc);
            _autoConfigB = s.HasFlag(Gateway.AutoDiscoverStrategy.LocalScan);
            _autoConfigC = s.HasFlag(Gateway.AutoDiscoverStrategy.ProcessPort);
            _autoConfigD = s.HasFlag(Gateway.AutoDiscoverStrategy.FileHints);
            ApplyAutoConfigButtonVisuals();
        }

        /// <summary>
        /// The reverse of the load step: it starts from None and ORs in one flag per set button.
        /// Bits outside these four flags are dropped in a load-and-collect round trip.
        /// </summary>
        private Gateway.AutoDiscoverStrategy CollectAutoConfigStrategy()
        {
            var result = Gateway.AutoDiscoverStrategy.None;
            if (_autoConfigA) result |= Gateway.AutoDiscoverStrategy.UnityIpc;
            if (_autoConfigB) result |= Gateway.AutoDiscoverStrategy.LocalScan;
            if (_autoConfigC) result |= Gateway.AutoDiscoverStrategy.ProcessPort;
            if (_autoConfigD) result |= Gateway.AutoDiscoverStrategy.FileHints;
            return result;
        }
    }
}
