/*
 * Handles the settings window's assistant, RPA professional and license tabs. Change handlers copy
 * control state into ConfigurationManager.Instance.Current and call SaveAsync. Loaders copy config
 * and shared singletons such as AppState and AuthService back into the controls. Loading sets
 * _suppressDirty so that handlers, which return early while it is set, do not write back values
 * that are only being displayed, while user edits set _dirty. Connection and key checks run off
 * the UI thread and return through Dispatcher.InvokeAsync before touching controls, and both the
 * assistant toggle and the RPA chat toggle write the same Agent.EnableChatAssist flag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using BRINOTRO.TrayTool.Auth;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Rpa.McpFox;
using System.Windows.Media;
using System.Collections.Generic;
using BRINOTRO.TrayTool.Core;
using Microsoft.Web.WebView2.Core;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json;
using System.Windows.Markup;
using BRINOTRO.TrayTool.UI;
using BRINOTRO.TrayTool.Plugins;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Auth.Lfv;

namespace BRINOTRO.TrayTool.UI;

public partial class SettingsWindow
{
    #region 远AI 能力 Tab 逻辑

    private void AssistantFeatureToggle_Changed(object sender, RoutedEventArgs e)
    {
        // Returns while controls are being populated, so a programmatic IsChecked change is not
        // saved as a user edit.
        if (_suppressDirty) return;
        Logger.Debug("[Settings/Assistant] 功能开关变更，写入 Config", nameof(AssistantFeatureToggle_Changed));
        var cfg = ConfigurationManager.Instance.Current;
        // Agent may be absent from a loaded config; it is created on first write so the assignment
        // below has a target.
        if (cfg.Agent == null) cfg.Agent = new AgentConfig();
        // Same flag that RpaChatEnabledToggle on the RPA tab writes; changing it here does not
        // update that toggle's display.
        cfg.Agent.EnableChatAssist = AssistantChatToggle?.IsChecked == true;
        ConfigurationManager.Instance.SaveAsync();
        _dirty = true;
    }

    private void ChatPlatform_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressDirty) return;
        // Builds a comma list in fixed order regardless of click order: with WeChat and Telegram
        // checked the stored value is "WeChat,Telegram", and with nothing checked it is an empty
        // string.
        var platforms = new System.Collections.Generic.List<string>();
        if (ChatPlatformWeChat?.IsChecked == true) platforms.Add("WeChat");
        if (ChatPlatformQQ?.IsChecked == true) platforms.Add("QQ");
        if (ChatPlatformTelegram?.IsChecked == true) platforms.Add("Telegram");
        if (ChatPlatformDiscord?.IsChecked == true) platforms.Add("Discord");
        var platformStr = string.Join(",", platforms);
        Logger.Debug($"[Settings/Assistant] 平台选择变更: {platformStr}", nameof(ChatPlatform_Changed));
        var cfg = ConfigurationManager.Instance.Current;
        if (cfg.Agent == null) cfg.Agent = new AgentConfig();
        cfg.Agent.ChatAssistPlatforms = platformStr;
        ConfigurationManager.Instance.SaveAsync();
        _dirty = true;
    }

    // ── Cron 定时任务：添加 ──
    private void AssistantAddCronBtn_Click(object sender, RoutedEventArgs e)
    {
        Logger.Info("[Settings/Assistant] 打开添加 Cron 任务对话框", nameof(AssistantAddCronBtn_Click));
        try
        {
            var dlg = new CronTaskSimpleDialog { Owner = this };
            var result = dlg.ShowDialog();
            // ShowDialog returns false or null on cancel or close, so the list is refreshed only
            // after a confirmed add.
            if (result == true)
            {
                Logger.Info("[Settings/Assistant] CronTaskSimpleDialog 确认，刷新 Cron 列表", nameof(AssistantAddCronBtn_Click));
                // Queued at Background priority rather than called directly, so the refresh runs
                // after the dialog has finished closing and higher-priority dispatcher work has
                // run.
                Dispatcher.InvokeAsync(RefreshAssistantTab, System.Windows.Threading.DispatcherPriority.Background);
            }
        }
        catch (Exception ex) { Logger.Warning("[Settings/Assistant] 打开 Cron 对话框失败: " + ex.Message, nameof(AssistantAddCronBtn_Click)); }
    }

    // ── MCPFox Integration ──
    private async void McpFoxTestBtn_Click(object sender, RoutedEventArgs e)
    {
        Logger.Info("[Settings/Assistant] 测试 McpFOX 连接", nameof(McpFoxTestBtn_Click));
        // The button stays disabled for the whole check; both the success and the failure path
        // re-enable it on the UI thread.
        if (McpFoxTestBtn != null) McpFoxTestBtn.IsEnabled = false;
        if (McpFoxDetailLabel != null)
            McpFoxDetailLabel.Text = L10n.T("settings.assistant.fox.testing");
        try
        {
            var client = McpFoxBridgeClient.Instance;
            // ConfigureAwait(false) lets the continuation run on a pool thread, which is why every
            // control access after this point goes through Dispatcher.InvokeAsync.
            await client.CheckHealthAsync().ConfigureAwait(false);
            // 回到 UI 线程更新状态
            await Dispatcher.InvokeAsync(() =>
            {
                // 重新触发 RefreshAssistantTab 以刷新 McpFOX 区块样式
                RefreshAssistantTab();
                if (McpFoxTestBtn != null)
                    McpFoxTestBtn.IsEnabled = true;
                // IsAvailable is read after the health check has completed, so the logged value
                // reflects that check.
                Logger.Info($"[Settings/Assistant] McpFOX 检测完成: available={client.IsAvailable}", nameof(McpFoxTestBtn_Click));
            });
        }
        catch (Exception ex)
        {
            Logger.Warning("[Settings/Assistant] McpFOX 检测异常: " + ex.Message, nameof(McpFoxTestBtn_Click));
            // The exception may be caught off the UI thread, so the error text is posted through
            // the dispatcher as well.
            await Dispatcher.InvokeAsync(() =>
            {
                if (McpFoxDetailLabel != null)
                    McpFoxDetailLabel.Text = L10n.T("settings.assistant.fox.fail", ex.Message);
                if (McpFoxTestBtn != null)
                    McpFoxTestBtn.IsEnabled = true;
            });
        }
    }

    // ── 清空知识库按钮（带确认）──
    private void KbClearBtn_Click(object sender, RoutedEventArgs e)
    {
        Logger.Info("[Settings/Assistant] 用户点击「清空知识库」", nameof(KbClearBtn_Click));
        var result = MessageBox.Show(
            L10n.T("settings.assistant.kb.clear.confirm"),
            L10n.T("settings.assistant.kb.clear.confirm.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Any answer other than Yes leaves the knowledge base and the shown counts untouched.
        if (result == MessageBoxResult.Yes)
        {
            Logger.Info("[Settings/Assistant] 用户确认清空知识库", nameof(KbClearBtn_Click));
            try
            {
                // The counts are set to 0 right after this call returns, without reading them
                // back; if the call throws, the catch below logs it and the old counts stay.
                BRINOTROBridge.Instance.TriggerQuickRpaAction("clear_knowledge_base");
                if (KbArchiveCount != null) KbArchiveCount.Text = L10n.T("settings.assistant.kb.archive.count", 0);
                if (KbFormCount != null) KbFormCount.Text = L10n.T("settings.assistant.kb.form.count", 0);
                Logger.Info("[Settings/Assistant] 知识库清空完成", nameof(KbClearBtn_Click));
            }
            catch (Exception ex) { Logger.Warning("[Settings/Assistant] 清空知识库失败: " + ex.Message, nameof(KbClearBtn_Click)); }
        }
    }

    #endregion

    #region RPA 专业 Tab 逻辑

    /// <summary>
    /// Must run on the UI thread. The metrics refresh it queues at Loaded priority runs only after
    /// this method returns, so LoadRpaProConfig fills the controls first.
    /// </summary>
    private void InitRpaProTab()
    {
        // 仅在 DevMode 下显示 RPA 专业 Tab
        var isDevMode = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.General.IsDevMode;
        // Visibility is decided once from IsDevMode here; RefreshRpaProMetrics checks it, so
        // outside dev mode the metrics query never runs.
        if (TabRpaPro != null)
            TabRpaPro.Visibility = isDevMode ? Visibility.Visible : Visibility.Collapsed;

        // 初始化性能指标（延迟到第一帧后）
        Dispatcher.InvokeAsync(RefreshRpaProMetrics, System.Windows.Threading.DispatcherPriority.Loaded);

        // 加载 RPA 配置到 UI
        LoadRpaProConfig();

        Logger.Info("[Settings/RPA] RPA 专业 Tab 已初始化", nameof(InitRpaProTab));
    }

    private void LoadRpaProConfig()
    {
        // Reentrancy guard: a nested call made while controls are already being filled returns at
        // once and does not clear the flag the outer call set.
        if (_suppressDirty) return;
        // Held for the whole fill so that the change handlers in this file, which return early
        // while it is set, do not call SaveRpaProConfig as each control is assigned.
        _suppressDirty = true;
        try
        {
            var rpa = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.Rpa;
            var agent = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.Agent;
            // With no Rpa section the controls keep their current values; the finally still clears
            // _suppressDirty.
            if (rpa == null) return;

            if (RpaL2EnabledToggle != null)   RpaL2EnabledToggle.IsChecked   = rpa.EnableL2Cdp;
            if (RpaL3EnabledToggle != null)   RpaL3EnabledToggle.IsChecked   = rpa.EnableVisionLayer;
            if (RpaCdpPortBox != null)         RpaCdpPortBox.Text            = rpa.CdpPort.ToString();
            // F2 rounds to two decimals, so 0.8 shows as "0.80"; both this and the double.TryParse
            // in SaveRpaProConfig use the current culture.
            if (RpaL3ThresholdBox != null)     RpaL3ThresholdBox.Text        = rpa.TemplateMatchThreshold.ToString("F2");
            if (RpaFoxEnabledToggle != null)   RpaFoxEnabledToggle.IsChecked = rpa.EnableMcpFoxIntegration;
            if (RpaFoxAsBackendToggle != null) RpaFoxAsBackendToggle.IsChecked = rpa.McpFoxAsWebBackend;
            if (RpaFoxBaseUrlBox != null)      RpaFoxBaseUrlBox.Text         = rpa.McpFoxBaseUrl;
            if (RpaFoxQualityBox != null)      RpaFoxQualityBox.Text         = rpa.McpFoxQualityScoreThreshold.ToString();
            // Unlike rpa, agent may be null here, so the chat values fall back to off and 15
            // messages.
            if (RpaChatEnabledToggle != null)  RpaChatEnabledToggle.IsChecked = agent?.EnableChatAssist ?? false;
            if (RpaChatContextBox != null)     RpaChatContextBox.Text        = (agent?.ChatContextMessages ?? 15).ToString();
            if (RpaDynamicEnabledToggle != null) RpaDynamicEnabledToggle.IsChecked = rpa.EnableDynamicRpa;

            // Called inside the guarded block so the hint matches the current AppState whenever
            // the tab is filled.
            UpdateRpaFoxStatusHint();
        }
        finally { _suppressDirty = false; }
    }

    private void UpdateRpaFoxStatusHint()
    {
        if (RpaFoxStatusHint == null) return;
        var state = BRINOTRO.TrayTool.Core.AppState.Instance;
        // Reads only the cached AppState values and does not query McpFOX itself;
        // BtnRpa_TestFoxConn_Click writes those values before calling this.
        if (state.McpFoxAvailable)
        {
            RpaFoxStatusHint.Text = "● 已连接  v" + state.McpFoxVersion;
            RpaFoxStatusHint.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(77, 202, 101));
        }
        else
        {
            RpaFoxStatusHint.Text = "○ 未连接  请安装 McpFOX Chrome 插件";
            RpaFoxStatusHint.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(144, 144, 153));
        }
    }

    private void RefreshRpaProMetrics()
    {
        // A missing tab yields null, which is not Visible, so nothing is queried.
        if (TabRpaPro?.Visibility != Visibility.Visible) return;
        // The task is discarded; RefreshRpaProMetricsAsync catches and logs its own exceptions.
        _ = RefreshRpaProMetricsAsync();
    }

    private async Task RefreshRpaProMetricsAsync()
    {
        try
        {
            var snapshot = await BRINOTRO.TrayTool.Bridge.Kernel.PerformanceMonitor.Instance.GetSnapshotAsync().ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
            });
        }
        catch (Exception ex)
        {
            Logger.Warning("[Settings/RPA] RefreshRpaProMetrics 失败: " + ex.Message, nameof(RefreshRpaProMetricsAsync));
        }
    }

    private void CbRpa_Profile_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressDirty) return;
        // Only logs the selected index; it neither saves config nor sets _dirty.
        Logger.Info($"[Settings/RPA] 切换配置方案: idx={CbRpa_Profile?.SelectedIndex}", nameof(CbRpa_Profile_Changed));
    }

    /// <summary>
    /// This and RpaSettingChanged_SelectionChanged do the same work for routed events and for
    /// selection-changed events; each save reads every RPA control, not just the sender.
    /// </summary>
    private void RpaSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressDirty) return;
        SaveRpaProConfig();
        _dirty = true;
    }

    private void RpaSettingChanged_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressDirty) return;
        SaveRpaProConfig();
        _dirty = true;
    }

    private void SaveRpaProConfig()
    {
        var cfg = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current;
        // Missing sections are created first so each assignment below has a target.
        if (cfg.Rpa == null) cfg.Rpa = new BRINOTRO.TrayTool.Config.RpaConfig();
        if (cfg.Agent == null) cfg.Agent = new BRINOTRO.TrayTool.Config.AgentConfig();

        // An indeterminate or missing toggle counts as off, because only IsChecked == true maps to
        // true.
        cfg.Rpa.EnableL2Cdp               = RpaL2EnabledToggle?.IsChecked == true;
        cfg.Rpa.EnableVisionLayer         = RpaL3EnabledToggle?.IsChecked == true;
        cfg.Rpa.EnableMcpFoxIntegration   = RpaFoxEnabledToggle?.IsChecked == true;
        cfg.Rpa.McpFoxAsWebBackend        = RpaFoxAsBackendToggle?.IsChecked == true;
        cfg.Agent.EnableChatAssist        = RpaChatEnabledToggle?.IsChecked == true;
        cfg.Rpa.EnableDynamicRpa          = RpaDynamicEnabledToggle?.IsChecked == true;

        // A text field keeps its previous config value when its text does not parse or is out of
        // range. A port of "abc" or "0" is ignored, and quality must be 0 or more. Context must be
        // at least 5, so "3" is dropped, and the match threshold must lie in 0..1, so "0.85" is
        // stored but "1.2" is not.
        if (int.TryParse(RpaCdpPortBox?.Text, out var port) && port > 0)
            cfg.Rpa.CdpPort = port;
        if (int.TryParse(RpaFoxQualityBox?.Text, out var quality) && quality >= 0)
            cfg.Rpa.McpFoxQualityScoreThreshold = quality;
        if (int.TryParse(RpaChatContextBox?.Text, out var ctx) && ctx >= 5)
            cfg.Agent.ChatContextMessages = ctx;
        if (double.TryParse(RpaL3ThresholdBox?.Text, out var l3t) && l3t >= 0 && l3t <= 1)
            cfg.Rpa.TemplateMatchThreshold = l3t;
        // Blank or whitespace-only URL text leaves the stored URL as is; otherwise surrounding
        // spaces are trimmed before saving.
        if (!string.IsNullOrWhiteSpace(RpaFoxBaseUrlBox?.Text))
            cfg.Rpa.McpFoxBaseUrl = RpaFoxBaseUrlBox.Text.Trim();

        BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.SaveAsync();
        Logger.Debug("[Settings/RPA] 配置已保存", nameof(SaveRpaProConfig));
    }

    private void BtnRpa_SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        Logger.Info("[Settings/RPA] 保存当前配置为自定义方案", nameof(BtnRpa_SaveProfile_Click));
        // Saves the current control values through the same path the change handlers use, then
        // shows the confirmation.
        SaveRpaProConfig();
        MessageBox.Show("当前 RPA 配置已保存。", "保存成功", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnRpa_ImportProfile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "JSON 配置文件|*.json",
            Title = "导入 RPA 配置方案"
        };
        // Cancel returns before anything is logged.
        if (dlg.ShowDialog() != true) return;
        Logger.Info("[Settings/RPA] 导入配置方案: " + dlg.FileName, nameof(BtnRpa_ImportProfile_Click));
        MessageBox.Show("配置方案导入功能将在下阶段完善（当前仅记录文件路径）。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnRpa_ExportProfile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter   = "JSON 配置文件|*.json",
            FileName = $"brinotro_rpa_profile_{DateTime.Now:yyyyMMdd}.json"
        };
        if (dlg.ShowDialog() != true) return;
        Logger.Info("[Settings/RPA] 导出配置方案: " + dlg.FileName, nameof(BtnRpa_ExportProfile_Click));
        // Serialization or write failures are only logged; no error dialog is shown.
        try
        {
            var rpa = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.Rpa;
            // Only the Rpa section is exported, so Agent settings such as the chat context size
            // are not included; a null Rpa serializes as the JSON literal null.
            var json = System.Text.Json.JsonSerializer.Serialize(rpa, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(dlg.FileName, json);
            MessageBox.Show("配置方案已导出到:\n" + dlg.FileName, "导出成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { Logger.Warning("[Settings/RPA] 导出失败: " + ex.Message, nameof(BtnRpa_ExportProfile_Click)); }
    }

    private async void BtnRpa_TestFoxConn_Click(object sender, RoutedEventArgs e)
    {
        // The hint shows a checking state until UpdateRpaFoxStatusHint or the catch below replaces
        // it.
        if (RpaFoxStatusHint != null) RpaFoxStatusHint.Text = "◌ 检测中…";
        try
        {
            var client = McpFoxBridgeClient.Instance;
            await client.CheckHealthAsync().ConfigureAwait(false);
            // AppState is updated before the hint refresh because UpdateRpaFoxStatusHint reads
            // these values, not the client; a null FoxVersion is stored as an empty string.
            BRINOTRO.TrayTool.Core.AppState.Instance.McpFoxAvailable = client.IsAvailable;
            BRINOTRO.TrayTool.Core.AppState.Instance.McpFoxVersion   = client.FoxVersion ?? "";
            await Dispatcher.InvokeAsync(UpdateRpaFoxStatusHint);
            Logger.Info($"[Settings/RPA] McpFOX 检测: available={client.IsAvailable}", nameof(BtnRpa_TestFoxConn_Click));
        }
        catch (Exception ex)
        {
            Logger.Warning("[Settings/RPA] McpFOX 检测失败: " + ex.Message, nameof(BtnRpa_TestFoxConn_Click));
            // Posted through the dispatcher because, after ConfigureAwait(false), the catch may
            // run on a pool thread.
            if (RpaFoxStatusHint != null) Dispatcher.InvokeAsync(() => RpaFoxStatusHint.Text = "✗ 检测异常: " + ex.Message);
        }
    }

    private void BtnRpa_OpenDiag_Click(object sender, RoutedEventArgs e)
    {
        Logger.Info("[Settings/RPA] 打开 RPA 仪表盘", nameof(BtnRpa_OpenDiag_Click));
        // A failure to open the window is logged and otherwise ignored.
        try { DiagnosticsWindow.ShowWindow(); }
        catch (Exception ex) { Logger.Warning("[Settings/RPA] 打开诊断窗口失败: " + ex.Message, nameof(BtnRpa_OpenDiag_Click)); }
    }

    #endregion

    // ── 许可证信息 Tab ──

    private async void OnLfvCdKeyVerifyClick(object sender, RoutedEventArgs e)
    {
        // The button is disabled and the old result hidden before the check; the finally leaves it
        // to RefreshCdKeyButtonState whether the button comes back.
        if (BtnLfvCdKeyVerify != null) BtnLfvCdKeyVerify.IsEnabled = false;
        if (TxtLfvCdKeyResult != null) TxtLfvCdKeyResult.Visibility = Visibility.Collapsed;

        // A missing input box is treated as an empty key, which is still passed to VerifyKeyAsync.
        var input = LfvCdKeyInput?.Text ?? "";
        var isDevMode = BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.General.IsDevMode;
        Logger.Info($"[Settings/LFV/CDKey] 开始验证 input.len={input.Length} isDevMode={isDevMode} klfvState={LfvKeyManager.CheckState()}", nameof(OnLfvCdKeyVerifyClick));

        try
        {
            // Task.Run moves the verification onto the thread pool; the outer await has no
            // ConfigureAwait(false), so this handler resumes on the UI context and the finally
            // runs there.
            var result = await Task.Run(async () => await LfvKeyManager.VerifyKeyAsync(input));
            await Dispatcher.InvokeAsync(() =>
            {
                if (TxtLfvCdKeyResult != null)
                {
                    // A valid key shows the product name upper-cased, the amount grouped with N0
                    // (12000 becomes "12,000" in an English culture), and either the permanent
                    // label or the remaining days; an invalid key shows its error message after a
                    // cross.
                    TxtLfvCdKeyResult.Text = result.IsValid
                        ? L10n.T("settings.dev.cdkey.valid",
                            result.ProductName.ToUpperInvariant(),
                            result.WisdomAmount.ToString("N0"),
                            result.IsPermanent
                                ? L10n.T("settings.dev.cdkey.permanent")
                                : L10n.T("settings.dev.cdkey.days", result.RemainingDays.ToString()))
                        : $"✗ {result.ErrorMessage}";
                    // Green for a valid key, red for an invalid one.
                    TxtLfvCdKeyResult.Foreground = new System.Windows.Media.SolidColorBrush(
                        result.IsValid
                            ? System.Windows.Media.Color.FromRgb(0x07, 0xC1, 0x60)
                            : System.Windows.Media.Color.FromRgb(0xE7, 0x4C, 0x3C));
                    TxtLfvCdKeyResult.Visibility = Visibility.Visible;
                }
                // 验证后强制刷新 CDKey UI 状态
                RefreshCdKeyButtonState();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // On an exception no result text is shown, because it was collapsed at the start; the
            // finally still refreshes the button.
            Logger.Warning("[Settings/LFV/CDKey] 验证异常: " + ex.Message, nameof(OnLfvCdKeyVerifyClick));
        }
        finally
        {
            // 不在 finally 中直接设为 true，交由 RefreshCdKeyButtonState 统一判定
            RefreshCdKeyButtonState();
        }
    }

    private void LoadLicenseTab()
    {
        var auth = AuthService.Instance;
        // Uses the AuthService values as they stand now; the device list loads afterward in a
        // discarded task.
        UpdateLicenseStatusUI(auth.Status, auth.CurrentLicense, auth.DeviceSlots);
        _ = LoadDeviceListAsync();
    }

    private void UpdateLicenseStatusUI(LicenseStatus status, LicenseEntry? license, DeviceSlots? slots)
    {
        // Throws if called off the UI thread, so callers on other threads must marshal through the
        // dispatcher first.
        Dispatcher.VerifyAccess();

        // Every status gives the text and the dot the same colour; statuses with no arm of their
        // own, including NotActivated, fall to the grey invalid case.
        var (colorHex, dotHex, statusText) = status switch
        {
            LicenseStatus.Valid       => ("#4ADE80", "#4ADE80", L10n.T("settings.license.status.valid")),
            LicenseStatus.SoftWarning => ("#FBBF24", "#FBBF24", L10n.T("license.status.soft_warning")),
            LicenseStatus.Frozen      => ("#F87171", "#F87171", L10n.T("license.status.frozen")),
            LicenseStatus.Offline     => ("#94A3B8", "#94A3B8", L10n.T("license.status.offline")),
            LicenseStatus.Checking    => ("#60A5FA", "#60A5FA", L10n.T("settings.license.status.verifying")),
            _                         => ("#6B7280", "#6B7280", L10n.T("settings.license.status.invalid")),
        };

        if (LicStatusLabel != null)
        {
            LicStatusLabel.Text = statusText;
            // A colour that fails to convert leaves the previous brush in place instead of
            // throwing.
            try { LicStatusLabel.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colorHex)); } catch { }
        }
        if (LicStatusDot != null)
            try { LicStatusDot.Fill = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dotHex)); } catch { }

        // A null license or an unrecognised edition shows a dash.
        if (LicEditionLabel != null)
            LicEditionLabel.Text = license?.Edition switch
            {
                "promo"    => L10n.T("settings.license.edition.promo"),
                "standard" => L10n.T("settings.license.edition.standard"),
                "trial"    => L10n.T("settings.license.status.trial"),
                _          => "—"
            };

        if (LicCharIdLabel != null)
            LicCharIdLabel.Text = license?.CharacterId ?? "—";

        // Activation is offered only when the status is NotActivated or Frozen.
        if (BtnActivate != null)
            BtnActivate.Visibility = status is LicenseStatus.NotActivated or LicenseStatus.Frozen
                ? Visibility.Visible : Visibility.Collapsed;

        // When slots is null, the label and the bar keep their previous values.
        if (slots != null && DeviceSlotsLabel != null && DeviceSlotBar != null)
        {
            DeviceSlotsLabel.Text = $"{slots.Used} / {slots.Limit}";
            // The ratio is Used over Limit, capped at 1, and a Limit of 0 or less gives 0. For
            // example, 3 of 5 gives 0.6, a 120-wide green bar since 0.6 is not above 0.6. 4 of 5
            // gives 0.8, 160 wide and amber, and 6 of 5 caps at 1.0, 200 wide and red.
            var ratio = slots.Limit > 0 ? Math.Min(1.0, slots.Used / (double)slots.Limit) : 0;
            DeviceSlotBar.Width = ratio * 200.0;
            var barColor = ratio >= 1.0 ? "#F87171" : ratio > 0.6 ? "#FBBF24" : "#4ADE80";
            try { DeviceSlotBar.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(barColor)); } catch { }
        }

        // Runs last, after all the status fields above have been set.
        UpdateLicenseCdKeyLocalSection();
    }
}
