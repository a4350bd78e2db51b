/*
 * Keeps the settings window's connection, text-to-speech and voice indicators in step with the IPC
 * client, and fills the settings tabs from the current configuration. State-change, gateway-status
 * and settings-snapshot events are re-posted onto the window's dispatcher before any control is
 * touched. The status methods read IpcClient.Instance, AppState.Instance and
 * ConfigurationManager.Instance.Current directly instead of keeping copies, so each refresh shows
 * what those hold at that moment. LoadCurrentConfig runs the tab loaders and then clears the dirty
 * flags, while an incoming settings snapshot reloads only the character and audio tabs, and only
 * when no Unity-side edits are pending.
 */
using System.Windows.Controls;
using System.Windows;
using System.Text.Json;
using System.Windows.Media;
using HtmlAgilityPack;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.I18n;

namespace BRINOTRO.TrayTool.UI;

/// <summary>Partial: IPC / audio status refresh + state-changed wiring.</summary>
public partial class SettingsWindow
{
    /// <summary>
    /// Runs the four refreshes as one batch on the window's dispatcher thread, since the controls
    /// can only be changed there; the title and audio refreshes get the state passed in with the
    /// event, while the endpoint display reads the client's state itself.
    /// </summary>
    private void OnIpcStateChanged(IpcConnectionState state)
    {
        Dispatcher.InvokeAsync(() =>
        {
            // Skips the whole refresh while the window is not loaded, so a queued event never
            // writes to controls of a window that is not shown.
            if (!IsLoaded) return;
            RefreshTitleIpcStatus(state);
            RefreshAudioIpcStatus(state);
            RefreshIpcEndpointDisplay();
            RefreshTtsIpcReadyBanner(state);
        });
    }

    /// <summary>
    /// Builds the title-bar indicator: a dot and a label sharing one brush, plus a detail line
    /// whose content depends on whether the connection is up.
    /// </summary>
    private void RefreshTitleIpcStatus(IpcConnectionState state)
    {
        var ipc = IpcClient.Instance;
        // Any state other than Connected or Connecting, including values added later, falls
        // through to the disconnected look.
        var (color, text) = state switch
        {
            IpcConnectionState.Connected   => ("#4DCA65", L10n.T("ipc.state.connected")),
            IpcConnectionState.Connecting  => ("#F5A623", L10n.T("ipc.state.connecting")),
            _                              => ("#607080", L10n.T("ipc.state.disconnected")),
        };
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        TitleIpcDot.Fill    = brush;
        TitleIpcLabel.Text  = text;
        TitleIpcLabel.Foreground = brush;

        if (state == IpcConnectionState.Connected)
        {
            // Detail when connected, traced: version "1.4" and a session of 90 seconds give "v1.4"
            // followed by two spaces and the online text with "1m 30s". With an empty version and
            // no session, the detail is empty and the line is collapsed.
            var version = AppState.Instance.UnityIpcVersion;
            var session = ipc.SessionDuration;
            var detail = version.Length > 0 ? $"v{version}" : string.Empty;
            if (session.HasValue)
                detail += (detail.Length > 0 ? "  " : "") + L10n.T("ipc.detail.online", FormatDuration(session.Value));
            TitleIpcDetail.Text = detail;
            TitleIpcDetail.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3A6E4A"));
            TitleIpcDetail.Visibility = detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            var endpoint = ipc.CurrentEndpoint;
            var port = System.Text.RegularExpressions.Regex.Match(endpoint, @":\d+").Value;
            var portInfo = port.Length > 0 ? L10n.T("ipc.detail.port", port) : endpoint;
            if (ipc.BackoffSeconds > 0)
                portInfo += "  " + L10n.T("ipc.detail.backoff", ipc.BackoffSeconds);
            // DateTime.MinValue marks "never disconnected"; the elapsed time is measured against
            // UtcNow, so LastDisconnectedAt has to be a UTC timestamp for the "ago" figure to be
            // right.
            if (ipc.LastDisconnectedAt != DateTime.MinValue)
            {
                var ago = DateTime.UtcNow - ipc.LastDisconnectedAt;
                portInfo += "  " + L10n.T("ipc.detail.disconnected_ago", FormatDuration(ago));
            }
            TitleIpcDetail.Text = portInfo;
            TitleIpcDetail.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4A4A5A"));
            // Unlike the connected branch, this detail line is always visible because it always
            // holds at least the port or endpoint text.
            TitleIpcDetail.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Sets the TTS and voice indicators from the saved configuration plus the connection state.
    /// The engine and voice flags come from config, not from the live process, so they show what is
    /// stored.
    /// </summary>
    private void RefreshAudioIpcStatus(IpcConnectionState state)
    {
        var connected = state == IpcConnectionState.Connected;
        var ttsEngine = ConfigurationManager.Instance.Current.UnityUserSettings.TtsEngine;
        // Computed before the branches even though only the ready branch uses it; an engine number
        // outside 0 to 2 is passed into the unknown-engine text.
        string engineName = ttsEngine switch
        {
            0 => L10n.T("tts.engine.disabled"),
            1 => L10n.T("tts.engine.system"),
            2 => L10n.T("tts.engine.custom"),
            _ => L10n.T("tts.engine.unknown", ttsEngine)
        };

        // For TTS a missing connection takes precedence: a configured engine still shows "waiting"
        // until the link is up.
        if (!connected)
        {
            TtsDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#56566A"));
            TtsStatusLabel.Text = L10n.T("tts.status.waiting");
            TtsEngineDetail.Text = string.Empty;
            TtsEngineDetail.Visibility = Visibility.Collapsed;
        }
        else if (ttsEngine == 0)
        {
            TtsDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#56566A"));
            TtsStatusLabel.Text = L10n.T("tts.status.disabled");
            TtsEngineDetail.Text = L10n.T("tts.detail.enable_hint");
            TtsEngineDetail.Visibility = Visibility.Visible;
        }
        else
        {
            TtsDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4DCA65"));
            TtsStatusLabel.Text = L10n.T("tts.status.ready", engineName);
            TtsEngineDetail.Text = L10n.T("tts.detail.live");
            TtsEngineDetail.Visibility = Visibility.Visible;
        }
        var voiceEnabled = ConfigurationManager.Instance.Current.Voice.Enable;
        // For voice the order is reversed: a disabled voice feature shows disabled whether or not
        // the connection is up, and only an enabled one distinguishes waiting from connected.
        if (!voiceEnabled)
        {
            VoiceDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#56566A"));
            VoiceStatusLabel.Text = L10n.T("stt.status.disabled");
            VoiceMicDetail.Text = string.Empty;
            VoiceMicDetail.Visibility = Visibility.Collapsed;
        }
        else if (!connected)
        {
            VoiceDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5A623"));
            VoiceStatusLabel.Text = L10n.T("stt.status.enabled_waiting");
            VoiceMicDetail.Text = L10n.T("stt.detail.ready");
            VoiceMicDetail.Visibility = Visibility.Visible;
        }
        else
        {
            var voice = ConfigurationManager.Instance.Current.Voice;
            VoiceDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4DCA65"));
            VoiceStatusLabel.Text = L10n.T("stt.status.enabled_connected");
            // Always shows mode and language; "ptt" adds the hotkey, "wakeword" adds the wake
            // word, and "both" adds both. Any other mode string shows only mode and language.
            VoiceMicDetail.Text = L10n.T("stt.detail.mode", voice.TriggerMode) + "  " +
                                  L10n.T("stt.detail.lang", voice.Language) +
                                  (voice.TriggerMode is "ptt" or "both"
                                      ? "  " + L10n.T("stt.detail.ptt", voice.PttHotkey)
                                      : "") +
                                  (voice.TriggerMode is "wakeword" or "both"
                                      ? "  " + L10n.T("stt.detail.wakeword", voice.Wakeword)
                                      : "");
            VoiceMicDetail.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Shows the endpoint the client is currently using, marked with a tick when connected and an
    /// ellipsis while connecting. It reads ipc.State itself, because the advanced-tab loader calls
    /// it without a state argument.
    /// </summary>
    private void RefreshIpcEndpointDisplay()
    {
        // Guards against the text block not existing yet, so the method is harmless when called
        // before that control is available.
        if (IpcCurrentEndpointText == null) return;
        var ipc = IpcClient.Instance;
        string endpoint = ipc.CurrentEndpoint;
        string suffix = ipc.State switch
        {
            IpcConnectionState.Connected => " ✓",
            IpcConnectionState.Connecting => " …",
            _ => ""
        };
        // A blank endpoint shows a dash with no suffix, even while connected.
        IpcCurrentEndpointText.Text = string.IsNullOrWhiteSpace(endpoint) ? "—" : endpoint + suffix;
        IpcCurrentEndpointText.Foreground = ipc.State == IpcConnectionState.Connected
            ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4DCA65"))
            : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9AA0A6"));
    }

    /// <summary>
    /// Formats an elapsed time at its two largest units, truncating rather than rounding: 3725 s
    /// gives "1h 2m", 90 s gives "1m 30s", 45.8 s gives "45s". Hours use TotalHours, so 26 hours
    /// prints "26h 0m" rather than rolling over into days.
    /// </summary>
    private static string FormatDuration(TimeSpan ts)
    {
        // A negative span can arise when the disconnect time lies ahead of the current clock;
        // clamping makes that print "0s".
        if (ts < TimeSpan.Zero) ts = TimeSpan.Zero;
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        if (ts.TotalMinutes >= 1) return $"{(int)ts.TotalMinutes}m {ts.Seconds}s";
        return $"{(int)ts.TotalSeconds}s";
    }    private void OnGatewayStatusReceived(object? sender, GatewayStatusPayload status)
    {
        // Only re-posts the payload to the dispatcher; RefreshGatewayStatusUI does the drawing on
        // the UI thread.
        Dispatcher.InvokeAsync(() => RefreshGatewayStatusUI(status));
    }

    private void OnSettingsSnapshotReceived(object? sender, UnityUserSettings snapshot)
    {
        // The dirty check happens when the event arrives, before queuing. A snapshot that comes
        // while the user has unsaved character or audio edits is dropped, so the edits are not
        // overwritten.
        if (!_unityDirty)
        {
            Dispatcher.InvokeAsync(() =>
            {
                // Raised around the reload so the change events fired by setting controls in code
                // are not treated as user edits; it has to be lowered afterwards or real edits
                // would go unnoticed.
                _suppressDirty = true;
                LoadCharacterTab();
                LoadAudioTab();
                _suppressDirty = false;
            });
        }
    }

    /// <summary>
    /// Fills the tabs from the current configuration in a fixed order.
    /// </summary>
    private void LoadCurrentConfig()
    {
        LoadGeneralTab();
        LoadCharacterTab();
        LoadAudioTab();
        LoadGatewayTab();
        LoadAdvancedTab();
        LoadClawXTab();
        LoadSpryClawXTab();
        LoadTTNetProTab();
        LoadLicenseTab();
        LoadLfvTab();

        // Cleared only after all loaders have run, because filling the controls can trigger their
        // change handlers and set these flags.
        _dirty = _unityDirty = _gatewayDirty = false;
    }

    private void LoadGeneralTab()
    {
        var cfg = ConfigurationManager.Instance.Current;

        // The hotkey boxes are filled before RefreshHotkeyBoxStates, which reads the already-set
        // enable toggle to enable or disable them.
        SelectComboByTag(UiModeCombo, cfg.General.UiMode);
        RefreshUiModeDescription(UiModeState.ParseOrDefault(cfg.General.UiMode));
        SelectComboByTag(LangCombo, cfg.General.Language);
        AutostartToggle.IsChecked = cfg.General.AutoStart;
        NotifyToggle.IsChecked = cfg.Notifications.Enabled;
        AnimToggle.IsChecked = cfg.TrayIcon.Animated;
        SelectComboByTag(LeftClickCombo, cfg.TrayIcon.LeftClickAction);

        HotkeysEnabledToggle.IsChecked = cfg.Hotkeys.Enabled;
        BossKeyBox.Text = cfg.Hotkeys.BossKey;
        MuteKeyBox.Text = cfg.Hotkeys.MuteKey;
        NextSkinKeyBox.Text = cfg.Hotkeys.NextSkinKey;
        SettingsKeyBox.Text = cfg.Hotkeys.SettingsKey;
        PassThroughKeyBox.Text = cfg.Hotkeys.PassThroughKey;
        RefreshHotkeyBoxStates();

        AutoLaunchToggle.IsChecked = cfg.Guardian.AutoLaunchUnity;
        RestartOnCrashToggle.IsChecked = cfg.Guardian.RestartOnNormalExit;
        MaxRestartSlider.Value = cfg.Guardian.MaxRestartAttempts;
        MaxRestartLabel.Text = cfg.Guardian.MaxRestartAttempts.ToString();
        // A null executable path becomes an empty box rather than a null Text.
        UnityPathBox.Text = cfg.Unity.ExePath ?? string.Empty;

        HighlightActiveTemplate(cfg.General.Template);
    }

    private void RefreshHotkeyBoxStates()
    {
        bool enabled = HotkeysEnabledToggle.IsChecked == true;
        BossKeyBox.IsEnabled = enabled;
        MuteKeyBox.IsEnabled = enabled;
        NextSkinKeyBox.IsEnabled = enabled;
        SettingsKeyBox.IsEnabled = enabled;
        PassThroughKeyBox.IsEnabled = enabled;
    }

    /// <summary>
    /// Bolds the template button whose Tag text equals the active template and resets the others to
    /// normal weight. If nothing matches, every button ends up normal; null buttons are skipped.
    /// </summary>
    private void HighlightActiveTemplate(string active)
    {
        foreach (var btn in new[] { TplStandardBtn, TplMinimalBtn, TplOfficeBtn, TplPresentBtn, TplDeveloperBtn })
        {
            if (btn == null) continue;
            btn.FontWeight = btn.Tag?.ToString() == active ? FontWeights.Bold : FontWeights.Normal;
        }
    }

    private void LoadCharacterTab()
    {
        var us = ConfigurationManager.Instance.Current.UnityUserSettings;

        CharNameBox.Text = us.CharacterDisplayName;
        ShowHudToggle.IsChecked = us.ShowHUD;
        ShowBubbleToggle.IsChecked = us.ShowDialogueBubble;
        OpacitySlider.Value = us.WindowOpacity;
        OpacityLabel.Text = FormatPercent(us.WindowOpacity);
        FontScaleSlider.Value = us.UiFontScale;
        FontScaleLabel.Text = $"{us.UiFontScale:F2}×";
        IdleBehaviorToggle.IsChecked = us.EnableIdleBehavior;
        BlinkingToggle.IsChecked = us.EnableBlinking;
        LipSyncToggle.IsChecked = us.EnableLipSync;
        PhysicsToggle.IsChecked = us.EnablePhysics;
        ReduceMotionToggle.IsChecked = us.ReduceMotion;
        SelectComboByTag(MouseFollowCombo, us.MouseFollowMode.ToString());
        GlobalClickThroughToggle.IsChecked = us.GlobalClickThrough;
        RefreshClickThroughInfoCard(us.GlobalClickThrough);
        RefreshClickThroughPresetHighlight(us.GlobalClickThrough);

        // The preset list is not taken from the settings. The previous selection is saved before
        // the items are cleared, then restored after the rebuild, so reloading keeps the user's
        // pick.
        var prevPreset = (ResolutionPresetCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString();

        ResolutionPresetCombo.Items.Clear();
        foreach (var entry in Constants.ResolutionPresets)
        {
            var item = new ComboBoxItem { Tag = entry.Index.ToString(), Content = entry.Label };
            ResolutionPresetCombo.Items.Add(item);
        }
        // With no previous selection, such as on first load, the item tagged "4" is selected; tags
        // are the preset indices written as strings.
        var targetPreset = prevPreset ?? 4.ToString();
        SelectComboByTag(ResolutionPresetCombo, targetPreset);
        ResolutionStatusRow.Visibility = Visibility.Collapsed;

        SelectComboByTag(QualityCombo, us.QualityPreset.ToString());
        SelectComboByTag(FrameRateCombo, us.FrameRateCap.ToString());
        VsyncToggle.IsChecked = us.Vsync;
        // Status texts from an earlier push are cleared so a reload never shows a stale result.
        PushStatusText.Text = string.Empty;
        PushTimeLabel.Text = string.Empty;
    }

    private void LoadAudioTab()
    {
        var us = ConfigurationManager.Instance.Current.UnityUserSettings;
        VolMasterSlider.Value = us.VolumeMaster;
        VolMasterLabel.Text = FormatPercent(us.VolumeMaster);
        VolVoiceSlider.Value = us.VolumeVoice;
        VolVoiceLabel.Text = FormatPercent(us.VolumeVoice);
        VolSfxSlider.Value = us.VolumeSFX;
        VolSfxLabel.Text = FormatPercent(us.VolumeSFX);
        VolBgmSlider.Value = us.VolumeBGM;
        VolBgmLabel.Text = FormatPercent(us.VolumeBGM);
        SelectComboByTag(TtsEngineCombo, us.TtsEngine.ToString());
        TtsEndpointBox.Text = us.TtsCustomEndpoint;
        TtsSpeechRateSlider.Value = us.TtsSpeechRate;
        TtsSpeechRateLabel.Text = $"{us.TtsSpeechRate:F2}×";
        TtsPitchSlider.Value = us.TtsPitch;
        TtsPitchLabel.Text = $"{us.TtsPitch:F2}×";

        var voice = ConfigurationManager.Instance.Current.Voice;
        VoiceEnableToggle.IsChecked = voice.Enable;
        // Wrapped so that setting the toggle from code does not run its changed handler. The
        // toggle mirrors AppState's runtime voice-control flag, not the saved voice config.
        _suppressVoiceHardStartCallback = true;
        VoiceHardStartToggle.IsChecked = AppState.Instance.VoiceControlEnabled;
        _suppressVoiceHardStartCallback = false;
        SelectComboByTag(VoiceTriggerCombo, voice.TriggerMode);
        SelectComboByTag(VoiceLangCombo, voice.Language);
        VoicePttBox.Text = voice.PttHotkey;
        VoiceWakewordBox.Text = voice.Wakeword;
        RefreshVoiceRowVisibility(voice.Enable, voice.TriggerMode);

        // Speech-recognition settings are loaded from VoiceConfig on each call rather than from
        // the main configuration object.
        var stt = Voice.VoiceConfig.Load();
        SelectComboByTag(SttEngineCombo, stt.PreferredEngine.ToString());
        BaiduAppIdBox.Text = stt.BaiduAppId;
        BaiduApiKeyBox.Text = stt.BaiduApiKey;
        BaiduSecretKeyBox.Password = stt.BaiduSecretKey;
        SelectComboByTag(BaiduDevPidCombo, stt.BaiduDevPid.ToString());
        RefreshSttEnginePanels(stt.PreferredEngine);
        RefreshModelStatusAsync();

        LoadTrayTtsConfig();
        // Refreshes the indicators last, using the client's current state, so they match the
        // values that were just loaded.
        RefreshAudioIpcStatus(IpcClient.Instance.State);
        AudioPushStatusText.Text = string.Empty;

        InitMicTestPanel();
        RefreshBaiduUsageBar();
    }

    /// <summary>
    /// The trigger and language rows follow the enable flag alone. The PTT row also needs "ptt" or
    /// "both", and the wake-word row needs "wakeword" or "both". A disabled voice feature hides all
    /// four rows whatever the mode.
    /// </summary>
    private void RefreshVoiceRowVisibility(bool enabled, string triggerMode)
    {
        var pttVisible = triggerMode is "ptt" or "both";
        var wwVisible = triggerMode is "wakeword" or "both";
        VoiceTriggerRow.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        VoiceLangRow.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        VoicePttRow.Visibility = (enabled && pttVisible) ? Visibility.Visible : Visibility.Collapsed;
        VoiceWakewordRow.Visibility = (enabled && wwVisible) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LoadGatewayTab()
    {
        var gw = ConfigurationManager.Instance.Current.Gateway;
        OpenClawPathBox.Text = gw.OpenClawPath;
        RefreshOpenClawPathHint(gw.OpenClawPath);

        SelectComboByTag(PrimaryBackendCombo, gw.PrimaryBackend);
        PrimaryUrlBox.Text = gw.PrimaryBaseUrl;
        PrimaryModelBox.Text = gw.PrimaryModel;
        ApiKeyBox.Text = gw.ApiKey;

        TempSlider.Value = gw.Temperature;
        TempLabel.Text = gw.Temperature.ToString("F2");
        TopPSlider.Value = gw.TopP;
        TopPLabel.Text = gw.TopP.ToString("F2");
        MaxTokensSlider.Value = gw.MaxTokens;
        MaxTokensLabel.Text = gw.MaxTokens.ToString();
        ContextTurnsSlider.Value = gw.MaxContextTurns;
        ContextTurnsLabel.Text = gw.MaxContextTurns.ToString();

        // An empty or blank stored prompt shows the localized default text and is flagged as
        // default. A stored prompt is shown as is and flagged only if IsDefaultSystemPrompt
        // recognises it.
        if (string.IsNullOrWhiteSpace(gw.SystemPrompt))
        {
            SystemPromptBox.Text = L10n.T("settings.gateway.prompt.default");
            _systemPromptIsDefault = true;
        }
        else
        {
            SystemPromptBox.Text = gw.SystemPrompt;
            _systemPromptIsDefault = IsDefaultSystemPrompt(gw.SystemPrompt);
        }

        FallbackToggle.IsChecked = gw.EnableFallback;
        FallbackUrlBox.Text = gw.FallbackBaseUrl;
        FallbackModelBox.Text = gw.FallbackModel;

        GatewayPushStatusText.Text = string.Empty;
        // A fresh gateway status is requested only over a live connection. Meanwhile any cached
        // status is drawn at once, so the tab is not blank while waiting.
        if (IpcClient.Instance.State == IpcConnectionState.Connected)
            UnitySettingsBridge.Instance.RequestGatewayStatus();
        if (UnitySettingsBridge.Instance.LastGatewayStatus is { } lastGw)
            RefreshGatewayStatusUI(lastGw);

        OfficialRelayToggle.IsChecked = gw.EnableOfficialRelay;
        RefreshOfficialRelayStatusUI();

        LoadRouterSection();
    }

    private void LoadAdvancedTab()
    {
        var cfg = ConfigurationManager.Instance.Current;
        UseNamedPipeToggle.IsChecked = cfg.Unity.UseNamedPipe;
        IpcPortBox.Text = cfg.Unity.IpcPort.ToString();
        UnityArgsBox.Text = cfg.Unity.StartArgs;
        RefreshIpcEndpointDisplay();

        SelectComboByTag(LogLevelCombo, cfg.General.LogLevel);
        LogPathLabel.Text = Constants.LogFile;
        VersionLabel.Text = "BRINOTRO TrayTool  v2.1.5.0";
        BuildInfoLabel.Text = $"{L10n.T("settings.advanced.build.time")}{GetBuildTimestamp()}  {L10n.T("settings.advanced.build.platform")}{System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier}";

        var agent = cfg.Agent;
        // With no agent section, every agent toggle defaults to off except vector search, which
        // defaults to on.
        AgentOmniToggle.IsChecked = agent?.EnableOmniAssistant ?? false;
        AgentWebToggle.IsChecked = agent?.EnableWebCompanion ?? false;
        AgentVectorToggle.IsChecked = agent?.EnableVectorSearch ?? true;
        AgentTutorialToggle.IsChecked = agent?.EnableTutorial ?? false;

        RefreshDevModeUi(cfg.General.IsDevMode);
    }

}
