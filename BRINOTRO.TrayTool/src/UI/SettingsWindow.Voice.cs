/*
 * Drives the voice part of the settings window: per-language offline model rows (status, download
 * with progress, delete), reactions to shared app-state changes, and a microphone test panel with
 * a VU meter and recognition output. Model rows are found from a language code, and any code other
 * than en-US or ja-JP falls back to the zh-CN row. Work raised by the model manager, AppState and
 * the mic test service is queued onto the window's Dispatcher before any control is touched. The
 * mic test handlers do nothing until InitMicTestPanel has created the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Voice;

namespace BRINOTRO.TrayTool.UI;

public partial class SettingsWindow
{
    #region Local Sherpa Model Management

    /// <summary>
    /// Runs the language list query on a thread-pool thread so the UI stays responsive, then
    /// updates every row in one dispatcher call. Example: 52,428,800 installed bytes / 1,048,576 =
    /// 50, shown as "50 MB"; zero bytes gives an empty size string.
    /// </summary>
    private async Task RefreshModelStatusAsync()
    {
        var infoList = await Task.Run(() => Voice.ModelManager.Instance.GetLanguageInfoList());

        await Dispatcher.InvokeAsync(() =>
        {
            foreach (var info in infoList)
            {
                string sizeStr = info.InstalledSizeBytes > 0
                    ? $"{info.InstalledSizeBytes / (1024.0 * 1024.0):F0} MB"
                    : string.Empty;

                // An empty version string is turned into null so UpdateModelRowUI picks the
                // no-version text.
                UpdateModelRowUI(
                    info.Language,
                    info.IsInstalled,
                    string.IsNullOrEmpty(info.InstalledVersion) ? null : info.InstalledVersion,
                    sizeStr);
            }
        });
    }

    /// <summary>
    /// Sets one row to either the installed state (delete visible) or the not-installed state
    /// (download visible). The progress grid is always collapsed at the end, so a refresh also
    /// clears a finished download's progress display.
    /// </summary>
    private void UpdateModelRowUI(string lang, bool installed, string? version, string sizeStr)
    {
        // The default arm catches zh-CN and any unknown code, so an unexpected tag updates the
        // zh-CN row rather than failing.
        var (statusLabel, progressGrid, downloadBtn, deleteBtn) = lang switch
        {
            "en-US" => (ModelStatusEnUS, ModelProgressEnUS, ModelDownloadEnUS, ModelDeleteEnUS),
            "ja-JP" => (ModelStatusJaJP, ModelProgressJaJP, ModelDownloadJaJP, ModelDeleteJaJP),
            _ => (ModelStatusZhCN, ModelProgressZhCN, ModelDownloadZhCN, ModelDeleteZhCN)
        };

        if (installed)
        {
            statusLabel.Text = version != null
                ? L10n.T("model.status.installed", version, sizeStr)
                : L10n.T("model.status.installed_noversion", sizeStr);
            statusLabel.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#4DCA65")!);
            downloadBtn.Visibility = Visibility.Collapsed;
            deleteBtn.Visibility = Visibility.Visible;
        }
        else
        {
            statusLabel.Text = L10n.T("model.status.not_installed");
            statusLabel.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#6A6A8A")!);
            downloadBtn.Visibility = Visibility.Visible;
            deleteBtn.Visibility = Visibility.Collapsed;
        }

        progressGrid.Visibility = Visibility.Collapsed;
    }

    private void OnModelRefresh(object sender, RoutedEventArgs e)
    {
        // The task is discarded, so the click returns at once and the rows update whenever the
        // refresh completes.
        _ = RefreshModelStatusAsync();
    }

    /// <summary>
    /// Downloads one language's model, with the language taken from the button's Tag (zh-CN when
    /// there is none). The two button slots of the tuple are discarded because the clicked button
    /// itself is the one disabled and re-enabled.
    /// </summary>
    private async void OnModelDownload(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        var lang = btn.Tag?.ToString() ?? "zh-CN";

        var (statusLabel, progressGrid, progressBar, progressLabel, _, _) = lang switch
        {
            "en-US" => (ModelStatusEnUS, ModelProgressEnUS, ModelBarEnUS, ModelProgressLabelEnUS, ModelDownloadEnUS, ModelDeleteEnUS),
            "ja-JP" => (ModelStatusJaJP, ModelProgressJaJP, ModelBarJaJP, ModelProgressLabelJaJP, ModelDownloadJaJP, ModelDeleteJaJP),
            _ => (ModelStatusZhCN, ModelProgressZhCN, ModelBarZhCN, ModelProgressLabelZhCN, ModelDownloadZhCN, ModelDeleteZhCN)
        };

        // 切换到下载中 UI
        btn.IsEnabled = false;
        // The bar and label are reset to 0 so a second download does not start from the previous
        // run's value.
        progressGrid.Visibility = Visibility.Visible;
        progressBar.Value = 0;
        progressLabel.Text = "0%";
        statusLabel.Text = L10n.T("model.status.downloading");
        statusLabel.Foreground = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString("#F5A623")!);

        // Progress events may be raised off the UI thread, so each update is queued to the
        // dispatcher. Example: ProgressPct 42.7 with F0 shows "43%" followed by the file name.
        EventHandler<ModelDownloadProgress> handler = (s, p) =>
        {
            Dispatcher.InvokeAsync(() =>
            {
                progressBar.Value = p.ProgressPct;
                progressLabel.Text = $"{p.ProgressPct:F0}%  {p.FileName}";
            });
        };

        // The handler is attached to the singleton manager only for the length of this download
        // and detached in finally.
        Voice.ModelManager.Instance.OnProgress += handler;

        try
        {
            // On success the refresh that follows collapses the download button and shows delete
            // instead; the button is re-enabled after it (in finally) so it works again once the
            // model is deleted.
            var ok = await Voice.ModelManager.Instance.DownloadModelAsync(lang);

            // A false result leaves the row in an error state with the download button still
            // visible, so the user can retry.
            if (ok)
            {
                await RefreshModelStatusAsync();
            }
            else
            {
                statusLabel.Text = L10n.T("model.status.download_fail");
                statusLabel.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#E74C3C")!);
                progressGrid.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            // Exceptions get their own message text but the same red colour and collapsed progress
            // as a false result.
            statusLabel.Text = L10n.T("model.status.download_error", ex.Message);
            statusLabel.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#E74C3C")!);
            progressGrid.Visibility = Visibility.Collapsed;
        }
        finally
        {
            btn.IsEnabled = true;
            // Detaching here on every path stops the singleton from keeping a reference to this
            // window's controls after the download ends.
            Voice.ModelManager.Instance.OnProgress -= handler;
        }
    }

    /// <summary>
    /// Removes an installed model after a Yes/No confirmation. The display name comes from the key
    /// "lang.name." plus the code, e.g. "lang.name.ja-JP". Uninstall runs synchronously on the UI
    /// thread, and the status refresh follows it.
    /// </summary>
    private void OnModelDelete(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        var lang = btn.Tag?.ToString() ?? "zh-CN";

        var langName = L10n.T("lang.name." + lang);
        var result = MessageBox.Show(
            L10n.T("dialog.model.delete.confirm", langName, lang),
            L10n.T("dialog.model.delete.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        Voice.ModelManager.Instance.UninstallModel(lang);
        _ = RefreshModelStatusAsync();
    }

    #endregion

    /// <summary>
    /// Routes AppState property changes to the matching refresh. Each refresh is queued at
    /// Background priority because the event may come from another thread, and properties not
    /// listed are ignored.
    /// </summary>
    private void OnAppStatePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AppState.IsPttHeld):
            case nameof(AppState.IsRecordingActive):
            case nameof(AppState.WakewordJustTriggered):
            case nameof(AppState.UnityVoiceTriggerMode):
            case nameof(AppState.LastWakeword):
            case nameof(AppState.VoiceServiceStatus):
            case nameof(AppState.VoiceHandshakeCompleted):
                Dispatcher.InvokeAsync(RefreshVoiceActiveStatus, System.Windows.Threading.DispatcherPriority.Background);
                break;

            case nameof(AppState.BaiduUsageChars):
                Dispatcher.InvokeAsync(RefreshBaiduUsageBar, System.Windows.Threading.DispatcherPriority.Background);
                break;

            case nameof(AppState.VoiceControlEnabled):
            case nameof(AppState.VoiceInputMutedByUnity):
                Dispatcher.InvokeAsync(SyncVoiceControlToggle, System.Windows.Threading.DispatcherPriority.Background);
                break;

            case nameof(AppState.LfvTabUnlocked):
                Dispatcher.InvokeAsync(() =>
                {
                    // Dev-mode UI is rebuilt from the current configuration each time the unlock
                    // flag changes.
                    var cfg2 = Config.ConfigurationManager.Instance.Current;
                    RefreshDevModeUi(cfg2.General.IsDevMode);
                }, System.Windows.Threading.DispatcherPriority.Background);
                break;
        }
    }

    /// <summary>
    /// Mirrors the engine-enabled flag into the hard-start toggle and picks one of three hints:
    /// muted (enabled but muted by Unity), on, or off. Returns early if the toggle does not exist
    /// yet.
    /// </summary>
    private void SyncVoiceControlToggle()
    {
        if (VoiceHardStartToggle == null) return;
        bool engineEnabled = AppState.Instance.VoiceControlEnabled;
        bool unityMuted = AppState.Instance.VoiceInputMutedByUnity;
        // The suppress flag is true only while IsChecked is assigned, marking that change as
        // coming from state sync rather than from the user.
        _suppressVoiceHardStartCallback = true;
        VoiceHardStartToggle.IsChecked = engineEnabled;
        _suppressVoiceHardStartCallback = false;
        if (VoiceHardStartHint != null)
        {
            if (engineEnabled && unityMuted)
                VoiceHardStartHint.Text = L10n.T("settings.audio.stt.hardstart.hint.muted");
            else if (engineEnabled)
                VoiceHardStartHint.Text = L10n.T("settings.audio.stt.hardstart.hint.on");
            else
                VoiceHardStartHint.Text = L10n.T("settings.audio.stt.hardstart.hint.off");
        }
        RefreshVoiceActiveStatus();
    }

    #region Mic Test Panel

    /// <summary>
    /// Prepares the mic test panel. The VU bars and the service are each created only once, which
    /// keeps the event handlers from being attached twice. The device list is re-enumerated on
    /// every call. InitializeAsync is started on every call without awaiting, and the engine status
    /// shown right after reflects the service state at that moment, with later changes arriving
    /// through OnStateChanged.
    /// </summary>
    private void InitMicTestPanel()
    {
        // 初始化 16 条 VU Bar
        if (_vuBars == null)
        {
            // The array keeps indexed references to the bars for MicTest_OnLevel, while the list
            // is what the ItemsControl displays.
            _vuBars = new Border[MicTestBarCount];
            var items = new List<Border>();
            for (int i = 0; i < MicTestBarCount; i++)
            {
                var bar = new Border
                {
                    Width = 10,
                    Height = 18,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2A2A3A")!)
                };
                _vuBars[i] = bar;
                items.Add(bar);
            }
            MicVuBar.ItemsSource = items;
        }

        // 枚举设备
        RefreshMicDeviceList();

        // 初始化服务
        if (_micTestService == null)
        {
            var cfg = Config.ConfigurationManager.Instance.Current.Voice;
            _micTestService = new MicTestService(MicTestBarCount, 0.2f);
            _micTestService.OnLevel += MicTest_OnLevel;
            _micTestService.OnSttResult += MicTest_OnSttResult;
            _micTestService.OnStateChanged += MicTest_OnStateChanged;
        }

        var langCode = Config.ConfigurationManager.Instance.Current.Voice.Language;
        var voiceCfg = VoiceConfig.Load();
        _ = _micTestService.InitializeAsync(langCode, voiceCfg.PreferredEngine);

        // 更新 transcript.log 路径标签
        if (MicTranscriptPathLabel != null)
        {
            MicTranscriptPathLabel.Text = L10n.T("mictest.transcript.path", Core.Constants.VoiceTranscriptLog);
        }

        UpdateMicTestEngineStatus();

        RefreshVoiceActiveStatus();
    }

    /// <summary>
    /// Rebuilds the device combo. The first entry's empty Tag stands for the system default device
    /// and is passed to Start as "". The default device is marked with a star, and the device Id
    /// goes in the tooltip. If enumeration throws, only the default entry remains and a warning is
    /// logged.
    /// </summary>
    private void RefreshMicDeviceList()
    {
        if (MicTestDeviceCombo == null) return;
        MicTestDeviceCombo.Items.Clear();
        MicTestDeviceCombo.Items.Add(new ComboBoxItem { Tag = "", Content = L10n.T("mictest.device.default") });

        try
        {
            var devices = MicrophoneCapture.EnumerateDevices();
            foreach (var dev in devices)
            {
                MicTestDeviceCombo.Items.Add(new ComboBoxItem
                {
                    Tag = dev.Name,
                    Content = dev.IsDefault ? $"★ {dev.Name}" : dev.Name,
                    ToolTip = dev.Id
                });
            }
            Utils.Logger.Debug($"[Settings/MicTest] 枚举设备完成：{devices.Count} 个", "RefreshMicDeviceList");
        }
        catch (Exception ex)
        {
            Utils.Logger.Warning("[Settings/MicTest] 枚举麦克风设备失败：" + ex.Message, "RefreshMicDeviceList");
        }

        // Selection is always reset to the default entry, whatever was selected before.
        MicTestDeviceCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// EngineReady is checked before State, so a ready engine shows green even if State says
    /// something else. Any state other than Initializing or Error shows the grey not-ready look.
    /// </summary>
    private void UpdateMicTestEngineStatus()
    {
        if (MicTestEngineDot == null || MicTestEngineLabel == null || _micTestService == null) return;

        if (_micTestService.EngineReady)
        {
            MicTestEngineDot.Fill = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#4DCA65")!);
            MicTestEngineLabel.Text = L10n.T("mictest.engine.ready", _micTestService.EngineName);
        }
        else if (_micTestService.State == MicTestState.Initializing)
        {
            MicTestEngineDot.Fill = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#F5A623")!);
            MicTestEngineLabel.Text = L10n.T("mictest.engine.initializing");
        }
        else if (_micTestService.State == MicTestState.Error)
        {
            MicTestEngineDot.Fill = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#E74C3C")!);
            MicTestEngineLabel.Text = L10n.T("mictest.engine.error");
        }
        else
        {
            MicTestEngineDot.Fill = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#56566A")!);
            MicTestEngineLabel.Text = L10n.T("mictest.engine.not_ready");
        }
    }

    /// <summary>
    /// Starts or stops capture on the selected device. The button text set here can later be
    /// replaced by MicTest_OnStateChanged.
    /// </summary>
    private void OnMicTestToggle(object sender, RoutedEventArgs e)
    {
        if (_micTestService == null) return;

        if (_micTestService.IsListening)
        {
            _micTestService.Stop();
            MicTestToggleBtn.Content = L10n.T("mictest.btn.start");
        }
        else
        {
            var selectedTag = (MicTestDeviceCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            _micTestService.Start(selectedTag);
            MicTestToggleBtn.Content = L10n.T("mictest.btn.stop");
        }
    }

    /// <summary>
    /// Capture restarts only while it is listening. Otherwise the new selection takes effect at the
    /// next start.
    /// </summary>
    private void OnMicTestDeviceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_micTestService?.IsListening == true)
        {
            // 切换设备时自动重新捕获
            _micTestService.Stop();
            var selectedTag = (MicTestDeviceCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";
            _micTestService.Start(selectedTag);
        }
    }

    private void OnMicTestClearResult(object sender, RoutedEventArgs e)
    {
        if (MicTestResultText != null)
            MicTestResultText.Text = L10n.T("mictest.result.placeholder");
        if (MicTestResultMeta != null) { MicTestResultMeta.Text = string.Empty; MicTestResultMeta.Visibility = Visibility.Collapsed; }
        // Resetting the counter makes the next result's meta line start again at #1.
        _micTestResultCount = 0;
    }

    /// <summary>
    /// Repaints the bars from the level event at Background priority. Bars beyond either array's
    /// length are skipped.
    /// </summary>
    private void MicTest_OnLevel(object? sender, MicLevelEventArgs e)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (_vuBars == null) return;

            for (int i = 0; i < _vuBars.Length && i < e.Bars.Length; i++)
            {
                float level = e.Bars[i];
                // 按条形位置分段着色：前 75% 绿、75%~90% 橙、其余红；电平 > 0.1 时点亮
                string hexColor;
                // Example with 16 bars: i=11 gives 0.6875 (green), i=12 gives 0.75 and i=14 gives
                // 0.875 (orange), and i=15 gives 0.9375 (red), so the split is 12 green, 3 orange
                // and 1 red.
                float normalizedPos = (float)i / _vuBars.Length;
                if (normalizedPos < 0.75f)
                    hexColor = level > 0.1f ? "#4DCA65" : "#1E3A1E";
                else if (normalizedPos < 0.90f)
                    hexColor = level > 0.1f ? "#F5A623" : "#3A2A0A";
                else
                    hexColor = level > 0.1f ? "#E74C3C" : "#3A1010";

                _vuBars[i].Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(hexColor)!);
                // Level 0 gives opacity 0.3 and level 1 gives 1.0, so unlit bars stay faintly
                // visible.
                _vuBars[i].Opacity = 0.3f + 0.7f * level;
            }

            if (MicVuRmsLabel != null)
                MicVuRmsLabel.Text = $"RMS: {e.RmsRaw:F4}  score×10: {e.RmsRaw * 10f:F2}  {(e.IsSpeaking ? L10n.T("mictest.vu.speaking") : "—")}";
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Adds a recognition result to the panel. The counter counts every result, including failed or
    /// empty ones.
    /// </summary>
    private void MicTest_OnSttResult(object? sender, MicTestSttResultEventArgs e)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (MicTestResultText == null) return;

            _micTestResultCount++;

            if (e.IsSuccess && !string.IsNullOrWhiteSpace(e.Text))
            {
                var existing = MicTestResultText.Text;
                // Text wrapped in full-width parentheses counts as the placeholder and is
                // replaced. Anything else, such as an earlier result or an error line, has the new
                // text appended on a new line.
                bool isPlaceholder = existing.StartsWith("（") && existing.EndsWith("）");

                MicTestResultText.Text = isPlaceholder ? e.Text : existing + "\n" + e.Text;

                if (MicTestResultMeta != null)
                {
                    // Confidence uses P0, e.g. 0.87 shows as "87%".
                    MicTestResultMeta.Text = $"#{_micTestResultCount}  {L10n.T("mictest.result.confidence")}{e.Confidence:P0}  {L10n.T("mictest.result.engine")}{e.Engine}";
                    MicTestResultMeta.Visibility = Visibility.Visible;
                }
            }
            else if (MicTestResultMeta != null && _micTestResultCount > 0)
            {
                MicTestResultMeta.Text = $"#{_micTestResultCount}  {L10n.T("mictest.result.no_speech")}";
                MicTestResultMeta.Visibility = Visibility.Visible;
            }
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    /// <summary>
    /// Refreshes the engine indicator first, then sets the toggle button for the new state. It
    /// stays disabled while initializing or recognizing so Start and Stop cannot be pressed
    /// mid-operation.
    /// </summary>
    private void MicTest_OnStateChanged(object? sender, MicTestStateEventArgs e)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            UpdateMicTestEngineStatus();

            if (MicTestToggleBtn == null) return;

            switch (e.State)
            {
                case MicTestState.Listening:
                    MicTestToggleBtn.Content = L10n.T("mictest.btn.stop");
                    MicTestToggleBtn.IsEnabled = true;
                    break;
                case MicTestState.Recognizing:
                    MicTestToggleBtn.Content = L10n.T("mictest.btn.recognizing");
                    MicTestToggleBtn.IsEnabled = false;
                    break;
                case MicTestState.Initializing:
                    MicTestToggleBtn.Content = L10n.T("mictest.btn.start");
                    MicTestToggleBtn.IsEnabled = false;
                    break;
                case MicTestState.Error:
                    MicTestToggleBtn.Content = L10n.T("mictest.btn.start");
                    MicTestToggleBtn.IsEnabled = true;
                    // The warning line has no full-width parentheses, so the next successful
                    // result is appended below it instead of replacing it.
                    if (MicTestResultText != null && e.Message != null)
                        MicTestResultText.Text = $"⚠ {e.Message}";
                    break;
                // Any other state, such as idle after stopping, re-enables Start and dims every
                // bar back to the unlit colour.
                default:
                    MicTestToggleBtn.Content = L10n.T("mictest.btn.start");
                    MicTestToggleBtn.IsEnabled = true;
                    // 停止后重置 VU Bar 颜色
                    if (_vuBars != null)
                    {
                        foreach (var bar in _vuBars)
                        {
                            bar.Background = new SolidColorBrush(
                                (Color)ColorConverter.ConvertFromString("#2A2A3A")!);
                        }
                    }
                    break;
            }
        }, System.Windows.Threading.DispatcherPriority.Normal);
    }

    #endregion
}
