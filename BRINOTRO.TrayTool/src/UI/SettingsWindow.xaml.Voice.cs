/*
 * Backs the audio, TTS and voice-control sections of the settings window: slider and checkbox
 * handlers, the TTS engine health cards, the IPC readiness banner, test/stop playback, and the
 * Baidu STT key badge and usage bar. Most handlers check _suppressDirty first, so values set in
 * code change labels but neither mark the window dirty nor send anything. Volume and TTS-rate
 * sliders only set _unityDirty. Voice-page changes set _dirty. TTS quick-config changes are sent
 * at once as single-field patches through SettingsIpcSaver. Status views read shared singletons
 * (TtsConfigStore, AppState, IpcClient, VoiceConfig) fresh on each refresh rather than caching
 * them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.Voice;

namespace BRINOTRO.TrayTool.UI;

public partial class SettingsWindow
{
    // =========================================================
    // Volume Master 全局信号链
    // =========================================================

    private void OnVolumeChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        // Senders are matched by reference, so one handler serves all four sliders. The null
        // checks cover ValueChanged firing before a label field is assigned, such as while the
        // XAML is still loading. Labels update before the suppression check, so they stay in step
        // with programmatic loads too.
        if (sender == VolMasterSlider && VolMasterLabel is not null)
            VolMasterLabel.Text = FormatPercent(e.NewValue);
        if (sender == VolVoiceSlider && VolVoiceLabel is not null)
            VolVoiceLabel.Text = FormatPercent(e.NewValue);
        if (sender == VolSfxSlider && VolSfxLabel is not null)
            VolSfxLabel.Text = FormatPercent(e.NewValue);
        if (sender == VolBgmSlider && VolBgmLabel is not null)
            VolBgmLabel.Text = FormatPercent(e.NewValue);
        // Only user-driven changes reach this point; _unityDirty is a separate flag from the
        // _dirty flag that the voice-page handlers set.
        if (_suppressDirty) return;
        _unityDirty = true;
    }

    // TTS 速率 / 音调滑块变化时更新显示标签
    private void OnTtsParamChanged(
        object sender,
        RoutedPropertyChangedEventArgs<double> e)
    {
        // Both rate and pitch show two decimals with a multiplier sign, e.g. a value of 1.25
        // displays "1.25×".
        if (sender == TtsSpeechRateSlider && TtsSpeechRateLabel is not null)
            TtsSpeechRateLabel.Text = $"{e.NewValue:F2}×";
        if (sender == TtsPitchSlider && TtsPitchLabel is not null)
            TtsPitchLabel.Text = $"{e.NewValue:F2}×";
        if (_suppressDirty) return;
        _unityDirty = true;
    }

    // =========================================================
    // TTS 托盘端・健康与配置
    // =========================================================

    /// <summary>从 TtsConfigStore 读取初始值到 TTS 区控件（必须在 UI 线程调用）。</summary>
    private void LoadTrayTtsConfig()
    {
        // Takes one snapshot of the tray TTS config, and every control below is filled from that
        // same object.
        var cfg = BRINOTRO.TrayTool.Voice.Tts.TtsConfigStore.Instance.Current;

        // 质量预设 ComboBox
        SelectComboByTag(TtsQualityPresetCombo, cfg.QualityPreset);

        // 主引擎 ComboBox
        SelectComboByTag(TtsPrimaryEngineCombo, cfg.PrimaryEngine);

        // 音色 ComboBox
        SelectComboByTag(TtsVoiceCombo, cfg.DefaultVoiceId);

        // 流式合成 CheckBox
        TtsStreamingCheck.IsChecked = cfg.EnableStreaming;

        // 音素序列缓存 CheckBox
        TtsPhonemeCheck.IsChecked = cfg.EnablePhonemes;

        // 音频缓存上限 Slider
        TtsCacheSizeSlider.Value      = cfg.CacheSize;
        // The label is set directly because assigning Value fires ValueChanged only when the value
        // actually differs, so an unchanged value would otherwise leave a stale label.
        TtsCacheSizeValueLabel.Text   = cfg.CacheSize.ToString();

        // 情绪档案预览表
        RefreshTtsEmotionProfileGrid(cfg);

        // 引擎健康卡片
        RefreshTtsEngineHealthCards();

        // IPC 就绪横幅
        RefreshTtsIpcReadyBanner();
    }

    /// <summary>刷新情绪档案预览 DataGrid 数据源。</summary>
    private void RefreshTtsEmotionProfileGrid(Voice.Tts.TtsConfig cfg)
    {
        if (TtsEmotionProfileGrid == null) return;
        // Projects each profile into a display row. Rate uses one decimal, e.g. 0.8 becomes
        // "0.8×". Volume is scaled by 100 and cast to int, which truncates rather than rounds
        // (0.75 becomes "75%"). Silent shows a check mark or stays empty.
        var items = cfg.EmotionProfiles.Select(p => new TtsEmotionProfileVm
        {
            EmotionId    = p.EmotionId,
            Style        = p.Style,
            RateDisplay  = $"{p.Rate:F1}×",
            VolumeDisplay = $"{(int)(p.Volume * 100f)}%",
            SilentDisplay = p.Silent ? "✓" : ""
        }).ToList();
        // The whole list replaces ItemsSource, so the grid rebuilds from scratch and needs no
        // change notifications.
        TtsEmotionProfileGrid.ItemsSource = items;
    }

    /// <summary>
    /// 刷新引擎健康小卡片 — 直接读取 <see cref="BRINOTRO.TrayTool.Core.AppState.TtsOutputServiceRef"/> 中的
    /// 服务实例当前活跃引擎。服务尚未初始化时全部显示"等待初始化"。
    /// </summary>
    private void RefreshTtsEngineHealthCards()
    {
        // AppState holds the service as a loosely typed reference; the as-cast yields null both
        // when it is unset and when it holds another type.
        var svc = BRINOTRO.TrayTool.Core.AppState.Instance.TtsOutputServiceRef as Voice.Tts.TtsOutputService;
        var cfg = Voice.Tts.TtsConfigStore.Instance.Current;

        // Without a service, only the Edge and SAPI cards are reset to the waiting state; the
        // other rows and the summary line keep whatever they last showed.
        if (svc == null)
        {
            TtsHealthDotEdge.Fill   = BrushFromHex("#56566A");
            TtsHealthEdgeDetail.Text = "等待初始化";
            TtsHealthDotSapi.Fill   = BrushFromHex("#56566A");
            TtsHealthSapiDetail.Text = "等待初始化";
            return;
        }

        // Engine names are compared case-sensitively against lowercase literals, while the
        // fallback names below are lowercased first.
        string activeEngine = svc.ActiveEngineName;
        bool isEdge        = activeEngine == "edge";
        bool isSapi        = activeEngine == "sapi";
        bool isBaidu       = activeEngine == "baidu";
        bool isXfyun       = activeEngine == "xfyun";
        bool isElevenLabs  = activeEngine == "elevenlabs";
        bool isNoop        = activeEngine == "noop";

        // Builds the set of fallback engine names, e.g. "Edge, sapi,," yields {"edge", "sapi"};
        // empty entries are dropped and surrounding spaces trimmed.
        var fallbackSet = cfg.FallbackChain
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => n.ToLowerInvariant())
            .ToHashSet();

        // Edge
        TtsHealthDotEdge.Fill = isEdge ? BrushFromHex("#4DCA65")
                              : fallbackSet.Contains("edge") ? BrushFromHex("#FFA500")
                              : BrushFromHex("#56566A");
        // Each card has three states in priority order: active engine, listed in the fallback
        // chain, or neither.
        TtsHealthEdgeDetail.Text = isEdge ? "活跃"
                                 : fallbackSet.Contains("edge") ? "降级备用"
                                 : "未启用";

        // SAPI
        TtsHealthDotSapi.Fill = isSapi ? BrushFromHex("#4DCA65")
                              : fallbackSet.Contains("sapi") ? BrushFromHex("#FFA500")
                              : BrushFromHex("#56566A");
        // The SAPI card adds an offline note when it is only a fallback.
        TtsHealthSapiDetail.Text = isSapi ? "活跃"
                                 : fallbackSet.Contains("sapi") ? "降级备用（离线）"
                                 : "未启用";

        // Baidu
        TtsHealthRowBaidu.Visibility = (isBaidu || fallbackSet.Contains("baidu"))
            ? Visibility.Visible : Visibility.Collapsed;
        // Unlike Edge and SAPI, whose rows are always shown, the Baidu row above collapses unless
        // Baidu is active or in the fallback chain.
        TtsHealthDotBaidu.Fill = isBaidu ? BrushFromHex("#4DCA65")
                               : fallbackSet.Contains("baidu") ? BrushFromHex("#FFA500")
                               : BrushFromHex("#56566A");
        TtsHealthBaiduDetail.Text = isBaidu ? "活跃"
                                  : fallbackSet.Contains("baidu") ? $"已配置（发音人 {cfg.BaiduTtsSpeaker}）"
                                  : "未配置";

        // 科大讯飞
        bool xfyunConfigured = !string.IsNullOrEmpty(cfg.XfyunAppId);
        // Xfyun and ElevenLabs count as configured when a credential field is non-empty, not by
        // fallback-chain membership, and their rows appear only when configured or active.
        TtsHealthRowXfyun.Visibility = (xfyunConfigured || isXfyun) ? Visibility.Visible : Visibility.Collapsed;
        TtsHealthDotXfyun.Fill = isXfyun ? BrushFromHex("#4DCA65") : xfyunConfigured ? BrushFromHex("#FFA500") : BrushFromHex("#56566A");
        // Shows at most the first six characters of the APPID followed by "***". An
        // eight-character id "abcdefgh" displays as "abcdef***", and a shorter id appears in full
        // before the stars.
        TtsHealthXfyunDetail.Text = isXfyun ? "活跃"
                                  : xfyunConfigured ? "已配置 APPID=" + cfg.XfyunAppId[..Math.Min(6, cfg.XfyunAppId.Length)] + "***  声线=" + cfg.XfyunVoiceName
                                  : "未配置 APPID";

        // ElevenLabs
        bool elConfigured = !string.IsNullOrEmpty(cfg.ElevenLabsApiKeyEncrypted);
        TtsHealthRowElevenLabs.Visibility = (elConfigured || isElevenLabs) ? Visibility.Visible : Visibility.Collapsed;
        TtsHealthDotElevenLabs.Fill = isElevenLabs ? BrushFromHex("#4DCA65") : elConfigured ? BrushFromHex("#FFA500") : BrushFromHex("#56566A");
        // The encrypted key is only tested for emptiness and never shown. The voice id is cut to
        // at most eight characters and followed by an ellipsis, along with the model id.
        TtsHealthElevenLabsDetail.Text = isElevenLabs ? "活跃"
                                       : elConfigured ? "已配置  声线=" + cfg.ElevenLabsVoiceId[..Math.Min(8, cfg.ElevenLabsVoiceId.Length)] + "…  模型=" + cfg.ElevenLabsModelId
                                       : "未配置 API Key";

        // 活跃引擎摘要行
        string activeLabel = activeEngine switch
        {
            "edge"       => "EdgeTTS（云端·微软）",
            "sapi"       => "Windows SAPI（离线）",
            "baidu"      => $"百度语音（发音人 {cfg.BaiduTtsSpeaker}）",
            "xfyun"      => $"科大讯飞（{cfg.XfyunVoiceName}）",
            "elevenlabs" => $"ElevenLabs（{cfg.ElevenLabsModelId}）",
            "noop"       => "空引擎（已禁用）",
            _            => activeEngine
        };
        // Engine names without a friendly label fall through the switch and are shown raw.
        TtsActiveEngineSummary.Text       = "当前活跃引擎：" + activeLabel;
        // The summary colour has three tiers: the noop engine first, then Edge or SAPI, then any
        // other engine.
        TtsActiveEngineSummary.Foreground = isNoop
            ? BrushFromHex("#CC4444")
            : isEdge || isSapi
                ? BrushFromHex("#5A9A7A")
                : BrushFromHex("#5A8ACA");
    }

    // ---------- TTS 快速配置事件 ----------
    private void OnTtsQualityPresetChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returning while suppressed keeps programmatic selection during load from sending a
        // patch. Only the changed field is sent, as an anonymous object, and an empty selection
        // falls back to "auto".
        if (_suppressDirty) return;
        var tag = (TtsQualityPresetCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
        // The task is discarded, so neither completion nor failure is observed here.
        _ = SettingsIpcSaver.PatchTtsConfigAsync(new
        {
            qualityPreset = tag
        });
    }

    private void OnTtsPrimaryEngineChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDirty) return;
        // Same pattern as the quality preset: a missing item or tag sends "auto".
        var tag = (TtsPrimaryEngineCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
        _ = SettingsIpcSaver.PatchTtsConfigAsync(new
        {
            primaryEngine = tag
        });
    }

    private void OnTtsVoiceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDirty) return;
        // When no voice item is selected, the patch sends the hard-coded default voice id instead.
        var tag = (TtsVoiceCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "zh-CN-XiaoxiaoNeural";
        _ = SettingsIpcSaver.PatchTtsConfigAsync(new
        {
            defaultVoiceId = tag
        });
    }

    private void OnTtsStreamingChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressDirty) return;
        // IsChecked is read on the UI thread and captured before Task.Run; WPF controls cannot be
        // read from a thread-pool thread.
        bool val = TtsStreamingCheck.IsChecked == true;
        _ = Task.Run(() => SettingsIpcSaver.PatchTtsConfigAsync(new
        {
            enableStreaming = val
        }));
    }

    private void OnTtsPhonemeChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressDirty) return;
        bool val = TtsPhonemeCheck.IsChecked == true;
        _ = Task.Run(() => SettingsIpcSaver.PatchTtsConfigAsync(new
        {
            enablePhonemes = val
        }));
    }

    private void OnTtsCacheSizeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label is updated before the suppression check and shows the value truncated to int,
        // e.g. 127.8 displays "127".
        if (TtsCacheSizeValueLabel is not null)
            TtsCacheSizeValueLabel.Text = ((int)e.NewValue).ToString();
        if (_suppressDirty) return;
        // The same truncated value is captured for the background patch, so the label and the sent
        // value always agree.
        int val = (int)e.NewValue;
        _ = Task.Run(() => SettingsIpcSaver.PatchTtsConfigAsync(new
        {
            cacheSize = val
        }));
    }

    private void BtnEditTtsEmotionProfiles_Click(object sender, RoutedEventArgs e)
    {
        // Informational only: the dialog prints the %APPDATA% path literally without expanding it,
        // and nothing is changed.
        System.Windows.MessageBox.Show(
            "情绪档案编辑器将在后续版本中提供。\n\n" +
            "当前可直接编辑：\n" +
            "%APPDATA%\\BRINOTRO\\tts_config.json",
            "情绪档案",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information);
    }

    // ---- IPC 就绪横幅辅助 ----
    /// <summary>根据当前 IPC + TTS 状态刷新就绪横幅（供 UpdateStateIndicators 和事件处理调用）。</summary>
    private void RefreshTtsIpcReadyBanner(IpcConnectionState? state = null)
    {
        // Returns early if the banner controls are not available yet.
        if (TtsIpcDot == null) return;

        // Callers reacting to a connection event can pass the new state; otherwise the client's
        // current state is read.
        var ipcState = state ?? IpcClient.Instance.State;
        var svc = Core.AppState.Instance.TtsOutputServiceRef as Voice.Tts.TtsOutputService;
        var cfg = Voice.Tts.TtsConfigStore.Instance.Current;

        // The global TTS switch takes priority: when it is off, the banner reports disabled
        // whatever the IPC state.
        if (!cfg.EnableTts)
        {
            TtsIpcDot.Fill          = HexToBrush("#56566A");
            TtsIpcReadyTitle.Text   = "TTS 已禁用（全局开关关闭）";
            TtsIpcReadyDetail.Text  = "在下方「启用 TTS」开关处打开即可激活";
            return;
        }

        switch (ipcState)
        {
            // This guarded case must stay before the plain Connected case. The null-conditional
            // makes a missing service fall through to "initialising".
            case IpcConnectionState.Connected when svc?.IsReady == true:
                TtsIpcDot.Fill         = HexToBrush("#4DCA65");
                TtsIpcReadyTitle.Text  = "Unity IPC · TTS 已就绪   引擎：" + svc.ActiveEngineName;
                TtsIpcReadyDetail.Text = "Unity 端可发送 tts_request 消息触发语音播报";
                break;

            case IpcConnectionState.Connected:
                TtsIpcDot.Fill         = HexToBrush("#FFA500");
                TtsIpcReadyTitle.Text  = "Unity IPC 已连接，TTS 引擎初始化中…";
                TtsIpcReadyDetail.Text = "引擎 Warmup 完成后自动就绪，请稍候";
                break;

            case IpcConnectionState.Connecting:
                TtsIpcDot.Fill         = HexToBrush("#F5A623");
                TtsIpcReadyTitle.Text  = "Unity IPC 连接中…";
                TtsIpcReadyDetail.Text = "连接成功后 TTS 状态将自动推送至 Unity 端";
                break;

            // Covers disconnected and any other state not listed above.
            default:
                TtsIpcDot.Fill         = HexToBrush("#56566A");
                TtsIpcReadyTitle.Text  = "Unity IPC · TTS 未连接";
                TtsIpcReadyDetail.Text = "请先在 Unity 端启动 BRINOTRO IPC 客户端后再使用 TTS";
                break;
        }
    }

    private void BtnTtsIpcRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Refreshing needs both a service and a live connection; the service is checked first, so
        // a missing service is reported even while disconnected.
        var svc = Core.AppState.Instance.TtsOutputServiceRef as Voice.Tts.TtsOutputService;
        if (svc == null)
        {
            System.Windows.MessageBox.Show("TTS 服务尚未初始化。", "TTS 刷新",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        if (IpcClient.Instance.State != IpcConnectionState.Connected)
        {
            System.Windows.MessageBox.Show("Unity 未连接，无法推送状态。", "TTS 刷新",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // Re-applies the current stored config to the service, then redraws the banner and cards
        // so they show any new active engine.
        svc.Reconfigure(Voice.Tts.TtsConfigStore.Instance.Current);
        RefreshTtsIpcReadyBanner();
        RefreshTtsEngineHealthCards();
    }

    // ---- TTS 测试 ----
    private void BtnTtsTest_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input trims to empty and returns before any button state changes.
        string? text = TtsTestInputBox?.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;

        // Test is disabled and Stop enabled for the duration of the send. The finally block
        // restores both through Dispatcher.Invoke, because it runs on a thread-pool thread.
        BtnTtsTest.IsEnabled = false;
        BtnTtsStop.IsEnabled = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // Only the en-US UI language maps to "en"; every other language setting sends
                // "zh".
                string lang = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.General.Language == "en-US"
                    ? "en" : "zh";
                // The test sends the phrase over IPC with a fixed "neutral" emotion rather than
                // speaking it through the local service.
                await IpcClient.Instance.SendAudioPlayTtsAsync(text, lang, "neutral", null, null);
            }
            finally
            {
                Dispatcher.Invoke(() =>
                {
                    BtnTtsTest.IsEnabled = true;
                    BtnTtsStop.IsEnabled = false;
                });
            }
        });
    }

    private void BtnTtsStop_Click(object sender, RoutedEventArgs e)
    {
        // Local playback stops synchronously on the UI thread, while cancelling the service's
        // queued work runs on the thread pool. Stop is disabled at once, and Test is re-enabled
        // only by the test task's finally block when its send returns.
        Voice.Tts.TtsLocalPlayer.Instance.StopCurrent();
        _ = Task.Run(() =>
        {
            (Core.AppState.Instance.TtsOutputServiceRef as Voice.Tts.TtsOutputService)?.CancelAll();
        });
        BtnTtsStop.IsEnabled = false;
    }

    private void BtnOpenTtsWizard_Click(object sender, RoutedEventArgs e)
    {
        TtsSetupAssistantWindow.OpenOrFocus(this);
    }

    // ============================================================
    // 语音控制（Voice）页
    // ============================================================

    // ---- 总开关 / 硬编译开关联动（变更即时生效 —— 不可逆操作除外）----
    // 总开关（Enabled）
    private void OnVoiceHardStartChanged(object sender, RoutedEventArgs e)
    {
        // Either flag blocks the handler: one is specific to this toggle, the other covers general
        // loading.
        if (_suppressVoiceHardStartCallback || _suppressDirty) return;
        bool next = VoiceHardStartToggle.IsChecked == true;

        var state = Core.AppState.Instance;
        // The in-memory switch takes effect immediately on the UI thread. Persistence is a
        // separate load-modify-save of VoiceConfig on a background thread, outside the _dirty save
        // path.
        state.VoiceControlEnabled = next;
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            var v = BRINOTRO.TrayTool.Voice.VoiceConfig.Load();
            v.HardStartEnabled = next;
            v.Save();
        });

        Utils.Logger.Info($"[Settings] VoiceControl 切换 → {next}（即时生效）", nameof(OnVoiceHardStartChanged));
    }

    private void OnVoiceEnableChanged(object sender, RoutedEventArgs e)
    {
        // The trigger mode comes from the selected item's tag, falling back to the saved
        // configuration when nothing is selected.
        bool isChecked = VoiceEnableToggle.IsChecked == true;
        string triggerMode = (VoiceTriggerCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                              ?? Config.ConfigurationManager.Instance.Current.Voice.TriggerMode;

        // The layout and status refreshes run before the suppression check, so loading values in
        // code also updates the visible rows.
        RefreshVoiceRowVisibility(isChecked, triggerMode);
        RefreshAudioIpcStatus(IpcClient.Instance.State);
        // Only the enable toggle refreshes the active-status indicator; the general settings
        // handler below does not.
        RefreshVoiceActiveStatus();

        if (_suppressDirty) return;
        _dirty = true;
    }

    private void OnVoiceSettingChanged(object sender, RoutedEventArgs e)
    {
        string triggerMode = (VoiceTriggerCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                              ?? Config.ConfigurationManager.Instance.Current.Voice.TriggerMode;

        bool isChecked = VoiceEnableToggle.IsChecked == true;
        RefreshVoiceRowVisibility(isChecked, triggerMode);
        RefreshAudioIpcStatus(IpcClient.Instance.State);

        if (_suppressDirty) return;
        _dirty = true;
    }
    /// <summary>
    /// Adapts SelectionChanged to the routed handler; the cast is valid because
    /// SelectionChangedEventArgs derives from RoutedEventArgs.
    /// </summary>
    private void OnVoiceSettingChanged(object sender, SelectionChangedEventArgs e) => OnVoiceSettingChanged(sender, (RoutedEventArgs)e);

    private void OnSttEngineChanged(object sender, SelectionChangedEventArgs e)
    {
        // A missing tag becomes "Auto". Any tag that does not parse as an enum name, e.g. "Foo",
        // also ends up as Auto.
        string engineStr = (SttEngineCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Auto";
        if (!Enum.TryParse<BRINOTRO.TrayTool.Voice.PreferredSttEngine>(engineStr, out var engine))
            engine = BRINOTRO.TrayTool.Voice.PreferredSttEngine.Auto;

        RefreshSttEnginePanels(engine);
        if (_suppressDirty) return;
        _dirty = true;
    }

    private void RefreshSttEnginePanels(BRINOTRO.TrayTool.Voice.PreferredSttEngine engine)
    {
        // Auto shows both the Baidu and the local-model panels, while each specific engine shows
        // only its own.
        if (BaiduConfigPanel is null || ModelMgrPanel is null) return;

        BaiduConfigPanel.Visibility = (engine == BRINOTRO.TrayTool.Voice.PreferredSttEngine.Auto ||
                                       engine == BRINOTRO.TrayTool.Voice.PreferredSttEngine.BaiduCloud)
            ? Visibility.Visible : Visibility.Collapsed;

        ModelMgrPanel.Visibility = (engine == BRINOTRO.TrayTool.Voice.PreferredSttEngine.Auto ||
                                    engine == BRINOTRO.TrayTool.Voice.PreferredSttEngine.LocalModel)
            ? Visibility.Visible : Visibility.Collapsed;

        // B 章节：百度用量进度条跟随启用状态
        if (BaiduUsagePanel is not null)
            BaiduUsagePanel.Visibility = (engine == BRINOTRO.TrayTool.Voice.PreferredSttEngine.Auto ||
                                          engine == BRINOTRO.TrayTool.Voice.PreferredSttEngine.BaiduCloud)
                ? Visibility.Visible : Visibility.Collapsed;

        // 官方 Key 注入徽章（只读单行）
        RefreshBaiduOfficialKeyBadge();
    }

    /// <summary>刷新官方 Key 徽章（只读单行）。</summary>
    private void RefreshBaiduOfficialKeyBadge()
    {
        if (BaiduOfficialKeyDot is null || BaiduOfficialKeyLabel is null) return;
        // The badge shows only whether an official key is present; nothing about the key itself is
        // displayed.
        bool ok = BRINOTRO.TrayTool.Voice.BaiduCredentialStore.HasOfficialKey();

        BaiduOfficialKeyDot.Fill = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(ok ? "#4DCA65" : "#E74C3C"));
        BaiduOfficialKeyLabel.Text = ok
            ? BRINOTRO.TrayTool.I18n.L10n.T("baidu.key.ready")
            : BRINOTRO.TrayTool.I18n.L10n.T("baidu.key.unavailable");
        BaiduOfficialKeyLabel.Foreground = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
                ok ? "#5ACA6A" : "#E05050"));
    }

    // ---- 用量进度条 ----

    /// <summary>刷新百度免费额度进度条。</summary>
    private void RefreshBaiduUsageBar()
    {
        if (BaiduUsageBar is null || BaiduUsageLabel is null) return;

        // Reloads VoiceConfig from the store on every refresh, so counts written elsewhere are
        // picked up.
        var cfg = BRINOTRO.TrayTool.Voice.VoiceConfig.Load();
        long usedChars  = cfg.BaiduUsageChars;
        long usedCalls  = cfg.BaiduUsageCalls;
        long quotaChars = cfg.BaiduUsageQuota;
        long quotaCalls = cfg.BaiduUsageCallsQuota;

        // 计算各项使用率（0.0 ~ 1.0）
        double charRatio  = quotaChars > 0 ? Math.Min(1.0, (double)usedChars / quotaChars) : 0.0;
        // A quota of zero or less counts as unlimited: its ratio is 0 and its label shows "∞".
        // With 30,000/50,000 chars (0.6) and 100/1,000 calls (0.1), the higher ratio of 0.6 drives
        // the bar.
        double callRatio  = quotaCalls > 0 ? Math.Min(1.0, (double)usedCalls / quotaCalls) : 0.0;
        double overallRatio = Math.Max(charRatio, callRatio);  // 以较高的维度为准

        // 进度条文案
        string charStr = quotaChars > 0 ? $"{quotaChars:N0}" : "∞";
        string callStr = quotaCalls > 0 ? $"{quotaCalls:N0}" : "∞";
        BaiduUsageLabel.Text = $"{usedChars:N0} / {charStr} 字符   {usedCalls:N0} / {callStr} 次";

        // 进度条宽度（容器实际宽度减去边距为满值）
        double containerWidth = BaiduUsagePanel.ActualWidth > 0
            ? BaiduUsagePanel.ActualWidth - 24  // 减去水平 padding
            : 200;
        // Before layout, ActualWidth is 0 and a fixed 200 is used. With a 324-pixel panel the full
        // width is 300, so a ratio of 0.6 gives a 180-pixel bar.
        BaiduUsageBar.Width = Math.Max(0, containerWidth * overallRatio);

        // 颜色联动：< 60% 绿色 / 60-90% 橙色 / >= 90% 红色
        string barColor;
        // The thresholds are lower-inclusive, so exactly 0.6 already uses the middle colour and
        // exactly 0.9 the top one.
        if (overallRatio >= 0.9)
            barColor = "#E74C3C";
        else if (overallRatio >= 0.6)
            barColor = "#F39C12";
        else
            barColor = "#2ECC71";

        BaiduUsageBar.Background = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(barColor));

        // 提示文字
        if (overallRatio >= 1.0 && (quotaChars > 0 || quotaCalls > 0))
        {
            // The full hint needs a ratio of 1.0 and at least one finite quota. Because ratios are
            // clamped at 1.0, when both are full the >= picks the calls message.
            string hintKey = callRatio >= charRatio
                ? "settings.audio.baidu.usage.hint.full.calls"
                : "settings.audio.baidu.usage.hint.full.chars";
            BaiduUsageHint.Text = BRINOTRO.TrayTool.I18n.L10n.T(hintKey);
            BaiduUsageHint.Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E74C3C"));
        }
        else if (overallRatio >= 0.6)
        {
            BaiduUsageHint.Text = BRINOTRO.TrayTool.I18n.L10n.T("settings.audio.baidu.usage.hint.high");
            BaiduUsageHint.Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F39C12"));
        }
        else
        {
            BaiduUsageHint.Text = BRINOTRO.TrayTool.I18n.L10n.T("settings.audio.baidu.usage.hint.normal");
            BaiduUsageHint.Foreground = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#404060"));
        }
    }

    /// <summary>用户手动重置百度用量计数（清零用量账本）。</summary>
    private void OnBaiduUsageReset(object sender, System.Windows.RoutedEventArgs e)
    {
        // Zeroes both counters and restarts the period at today's UTC date; the quotas are left
        // untouched.
        var cfg = BRINOTRO.TrayTool.Voice.VoiceConfig.Load();
        cfg.BaiduUsageChars       = 0;
        cfg.BaiduUsageCalls       = 0;
        cfg.BaiduUsagePeriodStart = DateTime.UtcNow.ToString("yyyy-MM-dd");
        cfg.Save();
        // Only the character count is mirrored into AppState before the bar is redrawn from the
        // saved config.
        BRINOTRO.TrayTool.Core.AppState.Instance.BaiduUsageChars = 0;
        RefreshBaiduUsageBar();
        BRINOTRO.TrayTool.Utils.Logger.Info("[Settings] 百度 STT 用量已手动重置", nameof(OnBaiduUsageReset));
    }

    /// <summary>清除用户自填百度 Key。</summary>
    private void OnBaiduClearUserKey(object sender, System.Windows.RoutedEventArgs e)
    {
        // Anything other than Yes, including closing the dialog, leaves the keys unchanged.
        var confirm = System.Windows.MessageBox.Show(
            BRINOTRO.TrayTool.I18n.L10n.T("dialog.baidu.clear.confirm"),
            BRINOTRO.TrayTool.I18n.L10n.T("dialog.baidu.clear.title"),
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;
        // Clears the text boxes and the stored config at once, so the key is removed immediately
        // without waiting for a save.
        BaiduAppIdBox.Text     = string.Empty;
        BaiduApiKeyBox.Text    = string.Empty;
        BaiduSecretKeyBox.Password = string.Empty;
        // 写入配置（空字符串）
        var cfg = BRINOTRO.TrayTool.Voice.VoiceConfig.Load();
        cfg.BaiduAppId     = string.Empty;
        cfg.BaiduApiKey    = string.Empty;
        cfg.BaiduSecretKey = string.Empty;
        cfg.Save();
        RefreshBaiduOfficialKeyBadge();
        // Sets _dirty without checking _suppressDirty, since this runs only after the user
        // confirms.
        _dirty = true;
    }

    /// <summary>密码框内容变化 → 标脏。</summary>
    private void OnBaiduSecretKeyChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        // PasswordBox offers no bindable text, so this event is the hook for marking secret-key
        // edits as unsaved.
        if (_suppressDirty) return;
        _dirty = true;
    }
}
