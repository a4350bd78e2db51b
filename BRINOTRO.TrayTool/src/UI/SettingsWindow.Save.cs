/*
 * Saves, cancels and resets the settings window. OnSave calls ApplyAndSaveAsync, which first
 * records the IPC endpoint, the hotkeys and the Unity values shared with the cohort. It then runs
 * the Collect* methods inside ConfigurationManager.UpdateAsync, which copy control values into the
 * configuration. After the update it applies side effects: auto start, log level, the IPC
 * endpoint, cohort notifications, pushes to Unity and the voice hard-start state. Cancel, the
 * close button and Escape all go through OnCancel, which asks for confirmation when any dirty flag
 * is set. The LFV loader fills localized labels and values while _lfvSettingChanging is set.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Voice;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI
{

    /// <summary>
    /// SettingsWindow
    ///
    /// 保存时：ConfigurationManager.UpdateAsync() + UnitySettingsBridge.PushUserSettings()
    /// 关闭时：如果有未保存变更则确认
    /// </summary>
    public partial class SettingsWindow : Window
    {
        // ═══════════════════════════════════════════════
        // 事件处理
        // ═══════════════════════════════════════════════

        private async void OnResetConfig(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                L10n.T("dialog.reset.confirm"),
                L10n.T("dialog.reset.title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the box, leaves the configuration
            // untouched.
            if (result != MessageBoxResult.Yes) return;

            try
            {
                await ConfigurationManager.Instance.ResetToDefaultAsync();
                // The flag is set only while LoadCurrentConfig refills the controls from the reset
                // configuration, and it is cleared right after.
                _suppressDirty = true;
                LoadCurrentConfig();
                _suppressDirty = false;
            }
            catch (Exception ex)
            {
                // The exception message is passed into the localized text as its argument.
                MessageBox.Show(L10n.T("dialog.reset.error", ex.Message), L10n.T("dialog.reset.error_title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes into the configuration object passed in by UpdateAsync. A combo changes its field
        /// only when the selection is a ComboBoxItem with a string Tag; otherwise the previous
        /// value stays.
        /// </summary>
        private void CollectGeneralSettings(TrayConfig cfg)
        {
            if (UiModeCombo.SelectedItem is ComboBoxItem modeItem &&
                modeItem.Tag is string modeTag)
            {
                cfg.General.UiMode = modeTag;
            }

            if (LangCombo.SelectedItem is ComboBoxItem langItem &&
                langItem.Tag is string langTag)
            {
                cfg.General.Language = langTag;
            }

            // IsChecked == true maps both false and an indeterminate null to false.
            cfg.General.AutoStart = AutostartToggle.IsChecked == true;
            cfg.Notifications.Enabled = NotifyToggle.IsChecked == true;
            cfg.TrayIcon.Animated = AnimToggle.IsChecked == true;

            if (LeftClickCombo.SelectedItem is ComboBoxItem clickAction &&
                clickAction.Tag is string actionTag)
            {
                cfg.TrayIcon.LeftClickAction = actionTag;
            }

            cfg.Hotkeys.Enabled = HotkeysEnabledToggle.IsChecked == true;
            // A blank box keeps the existing binding, so a hotkey cannot be cleared to empty from
            // this window.
            if (!string.IsNullOrWhiteSpace(BossKeyBox.Text))
                cfg.Hotkeys.BossKey = BossKeyBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(MuteKeyBox.Text))
                cfg.Hotkeys.MuteKey = MuteKeyBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(NextSkinKeyBox.Text))
                cfg.Hotkeys.NextSkinKey = NextSkinKeyBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(SettingsKeyBox.Text))
                cfg.Hotkeys.SettingsKey = SettingsKeyBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(PassThroughKeyBox.Text))
                cfg.Hotkeys.PassThroughKey = PassThroughKeyBox.Text.Trim();

            cfg.Guardian.AutoLaunchUnity = AutoLaunchToggle.IsChecked == true;
            cfg.Guardian.RestartOnNormalExit = RestartOnCrashToggle.IsChecked == true;
            // The cast truncates the slider value, so 3.7 is stored as 3.
            cfg.Guardian.MaxRestartAttempts = (int)MaxRestartSlider.Value;

            string newPath = UnityPathBox.Text.Trim();
            cfg.Unity.ExePath = newPath;
            // The path counts as user-selected only when it is non-empty and differs, ignoring
            // case, from Constants.SideBySideUnityExe. For example, an empty box gives false, and
            // a path that names some other exe gives true.
            cfg.Unity.PathUserSelected = !string.IsNullOrEmpty(newPath)
                && !string.Equals(newPath, Constants.SideBySideUnityExe, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes straight into Current.UnityUserSettings rather than into the UpdateAsync
        /// argument. ApplyAndSaveAsync calls it only when _unityDirty is set.
        /// </summary>
        private void CollectUnitySettings()
        {
            var us = ConfigurationManager.Instance.Current.UnityUserSettings;

            us.CharacterDisplayName = CharNameBox.Text.Trim();
            us.ShowHUD = ShowHudToggle.IsChecked == true;
            us.ShowDialogueBubble = ShowBubbleToggle.IsChecked == true;
            us.WindowOpacity = (float)OpacitySlider.Value;
            us.UiFontScale = (float)FontScaleSlider.Value;
            us.EnableIdleBehavior = IdleBehaviorToggle.IsChecked == true;
            us.EnableBlinking = BlinkingToggle.IsChecked == true;
            us.EnableLipSync = LipSyncToggle.IsChecked == true;
            us.EnablePhysics = PhysicsToggle.IsChecked == true;
            us.ReduceMotion = ReduceMotionToggle.IsChecked == true;
            // When there is no selection or the tag does not parse, the fallbacks apply: 1 here, 2
            // for quality, 60 for the frame cap and 0 for the TTS engine.
            us.MouseFollowMode = GetComboIntTag(MouseFollowCombo, 1);
            us.GlobalClickThrough = GlobalClickThroughToggle.IsChecked == true;

            // perf, audio and tts all refer to the same UnityUserSettings object; they only group
            // the assignments.
            var perf = us;
            perf.QualityPreset = GetComboIntTag(QualityCombo, 2);
            perf.FrameRateCap = GetComboIntTag(FrameRateCombo, 60);
            perf.Vsync = VsyncToggle.IsChecked == true;

            var audio = us;
            audio.VolumeMaster = (float)VolMasterSlider.Value;
            audio.VolumeVoice = (float)VolVoiceSlider.Value;
            audio.VolumeSFX = (float)VolSfxSlider.Value;
            audio.VolumeBGM = (float)VolBgmSlider.Value;

            var tts = us;
            tts.TtsEngine = GetComboIntTag(TtsEngineCombo, 0);
            tts.TtsCustomEndpoint = TtsEndpointBox.Text.Trim();
            tts.TtsSpeechRate = (float)TtsSpeechRateSlider.Value;
            tts.TtsPitch = (float)TtsPitchSlider.Value;
        }

        /// <summary>
        /// Updates two stores on every save: Current.Voice, and a separate VoiceConfig that is
        /// loaded from and saved to its own storage. The trigger mode, language, enable flags, PTT
        /// hotkey and wakeword are copied from the first into the second.
        /// </summary>
        private void CollectVoiceSettings()
        {
            var vc = ConfigurationManager.Instance.Current.Voice;

            vc.Enable = VoiceEnableToggle.IsChecked == true;
            vc.HardStartEnabled = VoiceHardStartToggle.IsChecked == true;
            // If nothing is selected or the tag is null, the previous trigger mode and language
            // are kept.
            vc.TriggerMode = (VoiceTriggerCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? vc.TriggerMode;
            vc.Language = (VoiceLangCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? vc.Language;
            vc.PttHotkey = string.IsNullOrWhiteSpace(VoicePttBox.Text) ? vc.PttHotkey : VoicePttBox.Text.Trim();
            vc.Wakeword = string.IsNullOrWhiteSpace(VoiceWakewordBox.Text) ? vc.Wakeword : VoiceWakewordBox.Text.Trim();

            var voiceCfg = VoiceConfig.Load();
            // An unselected combo falls back to "Auto". A tag that does not parse as
            // PreferredSttEngine leaves PreferredEngine unchanged.
            var sttTag = (SttEngineCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Auto";
            if (Enum.TryParse<PreferredSttEngine>(sttTag, out var e)) voiceCfg.PreferredEngine = e;

            voiceCfg.BaiduAppId = BaiduAppIdBox.Text.Trim();
            // A token cached on disk for other Baidu keys would be reused until it expires, so
            // the cache is dropped when the keys change.
            if (voiceCfg.BaiduApiKey != BaiduApiKeyBox.Text.Trim() || voiceCfg.BaiduSecretKey != BaiduSecretKeyBox.Password)
                try { File.Delete(Constants.BaiduTokenCacheFile); } catch { /* 删除失败不影响保存 */ }
            // These assignments must stay after the comparison above. If they came first, the old
            // and new keys would always match and the token cache would never be deleted. The
            // secret key is taken from the password box untrimmed.
            voiceCfg.BaiduApiKey = BaiduApiKeyBox.Text.Trim();
            voiceCfg.BaiduSecretKey = BaiduSecretKeyBox.Password;
            voiceCfg.BaiduDevPid = GetComboIntTag(BaiduDevPidCombo, 1537);

            voiceCfg.Language = vc.Language;
            // Only the three listed tags are recognised; any other string, including an empty one,
            // maps to PTT.
            voiceCfg.TriggerMode = vc.TriggerMode switch
            {
                "ptt"      => VoiceTriggerMode.PTT,
                "wakeword" => VoiceTriggerMode.Wakeword,
                "both"     => VoiceTriggerMode.Both,
                _          => VoiceTriggerMode.PTT
            };
            voiceCfg.EnableVoiceInput = vc.Enable;
            voiceCfg.HardStartEnabled = vc.HardStartEnabled;
            voiceCfg.PttHotkey = vc.PttHotkey;
            voiceCfg.Wakeword = vc.Wakeword;
            // Persists VoiceConfig separately from the UpdateAsync result.
            voiceCfg.Save();
        }

        /// <summary>
        /// Writes into Current.Gateway and then into the router settings. ApplyAndSaveAsync calls
        /// it only when _gatewayDirty is set.
        /// </summary>
        private void CollectGatewaySettings()
        {
            var gw = ConfigurationManager.Instance.Current.Gateway;

            gw.OpenClawPath = OpenClawPathBox.Text.Trim();
            // An empty or missing tag falls back to "OpenClaw".
            gw.PrimaryBackend = GetComboStringTag(PrimaryBackendCombo, "OpenClaw");
            gw.PrimaryBaseUrl = PrimaryUrlBox.Text.Trim();
            gw.PrimaryModel = PrimaryModelBox.Text.Trim();
            gw.ApiKey = ApiKeyBox.Text.Trim();
            gw.Temperature = (float)TempSlider.Value;
            gw.TopP = (float)TopPSlider.Value;
            gw.MaxTokens = (int)MaxTokensSlider.Value;
            gw.MaxContextTurns = (int)ContextTurnsSlider.Value;
            // The system prompt is stored untrimmed, so leading and trailing whitespace in it is
            // kept.
            gw.SystemPrompt = SystemPromptBox.Text;
            gw.EnableFallback = FallbackToggle.IsChecked == true;
            gw.FallbackBaseUrl = FallbackUrlBox.Text.Trim();
            gw.FallbackModel = FallbackModelBox.Text.Trim();
            gw.EnableOfficialRelay = OfficialRelayToggle.IsChecked == true;

            CollectRouterSettings();
        }

        private void CollectAdvancedSettings(TrayConfig cfg)
        {
            // Every save turns the named-pipe mode off; the IPC check in ApplyAndSaveAsync relies
            // on this value.
            cfg.Unity.UseNamedPipe = false;
            // A port is accepted only when it parses and lies in 1024–65535. For example "80" or
            // "abc" leaves the previous port in place.
            if (int.TryParse(IpcPortBox.Text, out int port) && port >= 1024 && port <= 65535)
                cfg.Unity.IpcPort = port;
            cfg.Unity.StartArgs = UnityArgsBox.Text.Trim();

            if (LogLevelCombo.SelectedItem is ComboBoxItem logItem &&
                logItem.Tag is string logTag)
            {
                cfg.General.LogLevel = logTag;
            }

            // A missing Agent section is created before its flags are set.
            if (cfg.Agent == null) cfg.Agent = new AgentConfig();
            cfg.Agent.EnableOmniAssistant = AgentOmniToggle.IsChecked == true;
            cfg.Agent.EnableWebCompanion = AgentWebToggle.IsChecked == true;
            cfg.Agent.EnableVectorSearch = AgentVectorToggle.IsChecked == true;
            cfg.Agent.EnableTutorial = AgentTutorialToggle.IsChecked == true;
        }

        // ═══════════════════════════════════════════════
        // 保存 / 取消
        // ═══════════════════════════════════════════════

        private async void OnSave(object sender, RoutedEventArgs e)
        {
            // Disabled so a second click cannot start another save while this one is awaited. It
            // is re-enabled only on failure, because success closes the window.
            SaveButton.IsEnabled = false;
            try
            {
                await ApplyAndSaveAsync();
                Close();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "[Settings] 保存失败", nameof(OnSave));
                MessageBox.Show(L10n.T("dialog.save.error", ex.Message), L10n.T("dialog.save.error_title"), MessageBoxButton.OK, MessageBoxImage.Error);
                SaveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shared by the Cancel button, OnClose and the Escape key.
        /// </summary>
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            if (_dirty || _unityDirty || _gatewayDirty)
            {
                var confirm = MessageBox.Show(
                    L10n.T("dialog.cancel.unsaved"),
                    L10n.T("dialog.cancel.title"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Answering No keeps the window open with the edits intact.
                if (confirm != MessageBoxResult.Yes) return;
            }

            // 回滚预览中的语言修改
            if (_dirty)
            {
                // The language is read back from the stored configuration, because cancelling
                // never runs UpdateAsync.
                var persistedLang = ConfigurationManager.Instance.Current.General.Language;
                LocalizationManager.Instance.SwitchLanguage(persistedLang);
            }

            Close();
        }

        /// <summary>
        /// Order matters here. The baselines are taken before UpdateAsync so that each change can
        /// be detected afterwards by comparing old and new values.
        /// </summary>
        private async Task ApplyAndSaveAsync()
        {
            var cfg = ConfigurationManager.Instance.Current;

            int prevIpcPort = cfg.Unity.IpcPort;
            bool prevUsePipe = cfg.Unity.UseNamedPipe;
            // The values the cohort is told of when this save changes them.
            var hk = cfg.Hotkeys;
            // Tuples compare element by element with string equality. If only BossKey changes, the
            // tuples differ, and the cohort gets one notification carrying all the hotkeys.
            var prevHotkeys = (hk.BossKey, hk.MuteKey, hk.NextSkinKey, hk.SettingsKey, hk.PassThroughKey);
            var prevUnity = CohortUnityValues();

            // Unity and gateway settings are collected only when their dirty flags are set.
            // General, voice, advanced, ClawX, SpryClawX and LFV settings are collected on every
            // save.
            await ConfigurationManager.Instance.UpdateAsync(newCfg =>
            {
                CollectGeneralSettings(newCfg);
                if (_unityDirty) CollectUnitySettings();
                if (_gatewayDirty) CollectGatewaySettings();
                CollectVoiceSettings();
                CollectAdvancedSettings(newCfg);
                CollectClawXSettings(newCfg);
                CollectSpryClawXSettings(newCfg);
                CollectLfvSettings(newCfg);
            });

            // 同步开机自启注册表状态
            ConfigurationManager.Instance.SetAutoStart(
                ConfigurationManager.Instance.Current.General.AutoStart);

            // 立即应用日志级别
            if (System.Enum.TryParse<LogLevel>(
                ConfigurationManager.Instance.Current.General.LogLevel, true, out var savedLogLevel))
            {
                // The log level is parsed ignoring case. A value that does not parse leaves the
                // logger at its current level.
                Logger.Initialize(Constants.LogFile, savedLogLevel);
            }

            // IPC 端点变更检测（热切换）
            var updatedCfg = ConfigurationManager.Instance.Current;
            int newPort = updatedCfg.Unity.IpcPort;
            bool newUsePipe = updatedCfg.Unity.UseNamedPipe;

            if (newPort != prevIpcPort || newUsePipe != prevUsePipe)
            {
                // 命名管道模式已废弃：强制走 WebSocket
                var newEndpoint = $"ws://127.0.0.1:{newPort}/";
                Logger.Info($"[Settings] IPC 端点已变更  port: {prevIpcPort}→{newPort}  pipe: {prevUsePipe}→{newUsePipe}", nameof(ApplyAndSaveAsync));
                IpcClient.Instance.UpdateEndpoint(newEndpoint);
            }

            // 告知 Cohort 其他实例
            hk = updatedCfg.Hotkeys;
            if ((hk.BossKey, hk.MuteKey, hk.NextSkinKey, hk.SettingsKey, hk.PassThroughKey) != prevHotkeys)
                BRINOTRO.TrayTool.TTNet.Sync.TTNetCohortParamSyncService.Instance.NotifyHotkeysChanged(hk);
            // Compares the click-through and display values with the baseline from
            // CohortUnityValues.
            NotifyCohortUnityChanges(prevUnity);

            // 推送设置到 Unity
            if (_unityDirty)
            {
                // Pushes to Unity are gated by the same dirty flags that decided whether these
                // sections were collected.
                UnitySettingsBridge.Instance.PushUserSettings("tray");
            }
            if (_gatewayDirty)
            {
                UnitySettingsBridge.Instance.PushGatewayConfig();
            }

            var voiceCfgForCheck = VoiceConfig.Load();
            // The stored HardStartEnabled is forced to match AppState.VoiceControlEnabled. This
            // can override the value just saved from VoiceHardStartToggle, and the file is written
            // only when the two differ.
            if (voiceCfgForCheck.HardStartEnabled != AppState.Instance.VoiceControlEnabled)
            {
                voiceCfgForCheck.HardStartEnabled = AppState.Instance.VoiceControlEnabled;
                voiceCfgForCheck.Save();
            }
            Logger.Info("[Settings] 配置已保存并推送", nameof(ApplyAndSaveAsync));
        }

        // The click-through and character display values the cohort is told of when a save changes them.
        private static (bool ClickThrough, (float, float, float, int) Display) CohortUnityValues()
        {
            var us = ConfigurationManager.Instance.Current.UnityUserSettings;
            // The display values are nested into one tuple so that scale, the two offsets and the
            // mouse-follow mode compare as a single unit.
            return (us.GlobalClickThrough, (us.CharacterScale, us.CharacterOffsetX, us.CharacterOffsetY, us.MouseFollowMode));
        }

        private static void NotifyCohortUnityChanges((bool ClickThrough, (float, float, float, int) Display) prev)
        {
            var now = CohortUnityValues();
            var sync = BRINOTRO.TrayTool.TTNet.Sync.TTNetCohortParamSyncService.Instance;
            if (now.ClickThrough != prev.ClickThrough)
                sync.NotifyClickThroughChanged(now.ClickThrough);
            // A change in any of the four display values sends one notification that carries the
            // whole UnityUserSettings object.
            if (now.Display != prev.Display)
                sync.NotifyCharacterDisplayChanged(ConfigurationManager.Instance.Current.UnityUserSettings);
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // Uses the same confirmation and language rollback as Cancel.
            OnCancel(sender, new RoutedEventArgs());
        }

        private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // The event is marked handled before DragMove so it does not go on to the controls
                // under the title bar.
                e.Handled = true;
                DragMove();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape behaves like Cancel, and the key still reaches the base handler afterwards.
            if (e.Key == Key.Escape) OnCancel(this, new RoutedEventArgs());
            base.OnKeyDown(e);
        }

        // ═══════════════════════════════════════════════
        // 辅助方法
        // ═══════════════════════════════════════════════

        private static void SelectComboByTag(ComboBox combo, string tag)
        {
            // Every item must be a ComboBoxItem, because the foreach casts each one. Tags are
            // compared through ToString, and the first match wins.
            foreach (ComboBoxItem item in combo.Items)
            {
                if (item.Tag?.ToString() == tag)
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            // 未匹配时选择第一项作为默认
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>从 ComboBox Tag 读取 int，失败时返回 fallback</summary>
        private static int GetComboIntTag(ComboBox combo, int fallback)
        {
            // The Tag must be a string. "60" gives 60, while "abc" or a boxed int tag gives the
            // fallback.
            if (combo.SelectedItem is ComboBoxItem item &&
                item.Tag is string tag &&
                int.TryParse(tag, out int val))
                return val;
            return fallback;
        }

        /// <summary>从 ComboBox Tag 读取 string，失败时返回 fallback</summary>
        private static string GetComboStringTag(ComboBox combo, string fallback)
        {
            // An empty tag counts as missing and returns the fallback.
            if (combo.SelectedItem is ComboBoxItem item &&
                item.Tag is string tag && !string.IsNullOrEmpty(tag))
                return tag;
            return fallback;
        }

        /// <summary>
        /// P0 formats with no decimals in the current culture, so 0.75 becomes a 75 percent string.
        /// </summary>
        private static string FormatPercent(double v) => $"{v:P0}";

        private static void SetPushStatus(TextBlock label, string text, string hexColor)
        {
            if (label == null) return;
            label.Text = text;
            // If the color string is invalid, the text is still updated and the previous brush is
            // kept.
            try { label.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hexColor)); }
            catch { /* fallback to current */ }
        }

        // ── LFV Tab ──

        private void LoadLfvTab()
        {
            // The flag is set for the whole load and cleared in finally, so it is reset even if a
            // step throws.
            _lfvSettingChanging = true;
            try
            {
                // ─── 动态 section 头文案（随语言切换刷新） ───
                if (LfvSectionStatus != null)
                    LfvSectionStatus.Text = L10n.T("settings.lfv.section.status");
                if (LfvSectionSwitch != null)
                    LfvSectionSwitch.Text = L10n.T("settings.lfv.section.switch");
                if (LfvSectionFp != null)
                    LfvSectionFp.Text = L10n.T("settings.lfv.section.fp");
                if (LfvSectionGrace != null)
                    LfvSectionGrace.Text = L10n.T("settings.lfv.section.grace");
                if (LfvSectionDiag != null)
                    LfvSectionDiag.Text = L10n.T("settings.lfv.section.diag");
                if (LfvSectionFpInfo != null)
                    LfvSectionFpInfo.Text = L10n.T("settings.lfv.section.fp_info");

                // 状态卡
                UpdateLfvStatusCard();

                // 开关卡文案
                if (LfvEnableLabel != null)
                    LfvEnableLabel.Text = L10n.T("settings.lfv.enable");
                if (LfvEnableHint != null)
                    LfvEnableHint.Text = L10n.T("settings.lfv.enable.hint");
                if (BtnLfvRefresh != null)
                    BtnLfvRefresh.Content = L10n.T("settings.lfv.btn.refresh");
                if (LfvEnabledToggle != null)
                    LfvEnabledToggle.IsChecked = ConfigurationManager.Instance.Current.Lfv.Enabled;

                // 指纹卡文案
                if (LfvFpPassLabel != null)
                    LfvFpPassLabel.Text = L10n.T("settings.lfv.fp.pass_threshold");
                if (LfvFpPassHint != null)
                    LfvFpPassHint.Text = L10n.T("settings.lfv.fp.pass_threshold.hint");
                if (LfvFpDriftLabel != null)
                    LfvFpDriftLabel.Text = L10n.T("settings.lfv.fp.drift_threshold");
                if (LfvFpDriftHint != null)
                    LfvFpDriftHint.Text = L10n.T("settings.lfv.fp.drift_threshold.hint");
                if (LfvFpPassInput != null)
                    LfvFpPassInput.Text = ConfigurationManager.Instance.Current.Lfv.FpPassThreshold.ToString("F2");
                if (LfvFpDriftInput != null)
                    LfvFpDriftInput.Text = ConfigurationManager.Instance.Current.Lfv.FpDriftThreshold.ToString("F2");

                // 宽容卡
                if (LfvGraceWarnLabel != null)
                    LfvGraceWarnLabel.Text = L10n.T("settings.lfv.grace.warn_days");
                if (LfvGraceWarnHint != null)
                    LfvGraceWarnHint.Text = L10n.T("settings.lfv.grace.warn_days.hint");
                if (LfvGraceWarnInput != null)
                    LfvGraceWarnInput.Text = ConfigurationManager.Instance.Current.Lfv.GraceWarnDays.ToString();

                // 诊断卡
                if (LfvDiagLogLabel != null)
                    LfvDiagLogLabel.Text = L10n.T("settings.lfv.diag.log_enable");
                if (LfvDiagLogHint != null)
                    LfvDiagLogHint.Text = L10n.T("settings.lfv.diag.log_enable.hint");
                if (LfvDiagLogToggle != null)
                    LfvDiagLogToggle.IsChecked = ConfigurationManager.Instance.Current.Lfv.DiagnosticLogging;
                if (BtnLfvRefreshFp != null)
                    BtnLfvRefreshFp.Content = L10n.T("settings.lfv.fp.refresh");

                // The fingerprint load is not awaited; the method goes on to the CDKey card
                // without waiting for it.
                LoadLfvFingerprintAsync();   // 异步拉取指纹

                // CDKey 卡文案
                if (LfvSectionCdKey != null)
                    LfvSectionCdKey.Text = L10n.T("settings.lfv.section.cdkey");
                if (LfvCdKeyHint != null)
                    LfvCdKeyHint.Text = L10n.T("settings.lfv.cdkey.hint");
                if (LfvCdKeyBindingLabel != null)
                    LfvCdKeyBindingLabel.Text = L10n.T("settings.lfv.cdkey.binding_label");
                if (BtnLfvCdKeyVerify != null)
                    BtnLfvCdKeyVerify.Content = L10n.T("settings.lfv.cdkey.btn.verify");
                // Refreshes the CDKey status and button state after their labels are set.
                UpdateLfvCdKeyStatus();
                RefreshCdKeyButtonState();
            }
            finally
            {
                _lfvSettingChanging = false;
            }
        }
    }
}
