/*
 * Drives the License and TTNet Pro parts of the settings window. The License part shows the local
 * CDKey card from a stored HMAC or the last verification result, lists and unbinds devices through
 * AuthService, and opens auth-site pages in the browser. The TTNet Pro part reads TTNetConfigStore
 * on a background task and fills the controls on the Dispatcher under _suppressDirty. It then
 * saves each later user edit at once through UpdateAsync, using SaveProSettings or
 * SaveAuthoritySettings. Event-bus subscriptions kept in _calibSubs reload the calibration tab
 * when node, peer or cohort events arrive.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Utils;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Speech.Synthesis;
using System.Timers;
using BRINOTRO.TrayTool.Auth;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Shows or hides the local CDKey card and, only while it is shown, rewrites its localized
    /// texts and status colour; every control is null-checked so the method can run before the
    /// tab's visual tree exists.
    /// </summary>
    private void UpdateLicenseCdKeyLocalSection()
    {
        // 本机 CDKey 卡片「展示条件」：
        //     a) 本机持久化的 HMAC 指纹存在；或
        //     b) 当前 CdKey 校验结果为 Activated
        // 两者任一成立即展示；都不成立 → 隐藏卡片
        bool hmacExists = Auth.Lfv.LfvCdKeyStore.HasCdKeyHmac();
        // The `== true` comparison makes a null _lastCdKeyVerifyResult, meaning no verification
        // has run yet, count as not activated.
        bool sessionOk = _lastCdKeyVerifyResult?.IsActivated == true;
        bool show = hmacExists || sessionOk;

        Logger.Debug(
            $"[Settings/License/CdKey] UpdateLicenseCdKeyLocalSection: hasCdKey={hmacExists} sessionOk={sessionOk} show={show} sectionNull={LicCdKeyLocalSection == null}",
            nameof(UpdateLicenseCdKeyLocalSection));

        // Returning here leaves visibility unchanged; calling the method again once the tab has
        // rendered applies the result.
        if (LicCdKeyLocalSection == null)
        {
            Logger.Warning(
                "[Settings/License/CdKey] LicCdKeyLocalSection 控件为 null，Tab 尚未渲染",
                nameof(UpdateLicenseCdKeyLocalSection));
            return;
        }

        LicCdKeyLocalSection.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        Logger.Debug(
            $"[Settings/License/CdKey] §5 Visibility={LicCdKeyLocalSection.Visibility}",
            nameof(UpdateLicenseCdKeyLocalSection));
        // A hidden card keeps its old texts; they are only written again on a later call where
        // show is true.
        if (!show)
        {
            return;
        }

        // 渲染卡片文案
        if (LicSectionCdKey != null)
        {
            LicSectionCdKey.Text = L10n.T("settings.license.cdkey_local.section");
        }
        if (LicCdKeyStatusLabel != null)
        {
            LicCdKeyStatusLabel.Text = L10n.T("settings.license.cdkey_local.status");
            // Any failure while building the brush is swallowed, so the label keeps whatever
            // foreground it already had.
            try
            {
                LicCdKeyStatusLabel.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#FBBF24"));
            }
            catch { /* 主题切换失败降级 */ }
        }
        if (LicCdKeyDot != null)
        {
            try
            {
                LicCdKeyDot.Fill = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#FBBF24"));
            }
            catch { /* 主题切换失败降级 */ }
        }
        if (LicCdKeyDescLabel != null)
        {
            LicCdKeyDescLabel.Text = L10n.T("settings.license.cdkey_local.desc");
        }
        if (BtnRegisterCdKey != null)
        {
            BtnRegisterCdKey.Content = L10n.T("settings.license.cdkey_local.register_btn");
        }
        if (BtnReportCdKey != null)
        {
            BtnReportCdKey.Content = L10n.T("settings.license.cdkey_local.report_btn");
            // §6.3 [报备状态] 当前后端无报备端点，默认隐藏
            BtnReportCdKey.Visibility = Visibility.Collapsed;
        }
    }

    // ==================== Device List ====================
    private async Task LoadDeviceListAsync()
    {
        // Failures from the auth service or the UI update are only logged, so the previously shown
        // list stays in place.
        try
        {
            var devices = await AuthService.Instance.LoadDevicesAsync();
            // A missing DeviceList control means the tab is not rendered; the loaded devices are
            // then dropped.
            if (DeviceList == null) return;

            // The dispatcher call is not awaited, so the returned Task can complete before the
            // list is filled; callers that await this method do not wait for the UI update.
            _ = Dispatcher.InvokeAsync(() =>
            {
                // Each device is wrapped in a DeviceListItem, and an empty result shows
                // NoDeviceHint in place of rows.
                var items = devices.Select(d => new DeviceListItem(d)).ToList();
                DeviceList.ItemsSource = items;
                if (NoDeviceHint != null)
                {
                    NoDeviceHint.Visibility = items.Count == 0
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            });
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Settings/License] 加载设备列表失败: {ex.Message}", nameof(LoadDeviceListAsync));
        }
    }

    // i18n: 解绑按钮 Content 在运行时替换
    private void OnUnbindButtonLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn)
        {
            btn.Content = L10n.T("settings.license.devices.unbind");
        }
    }

    private async void OnUnbindDevice(object sender, RoutedEventArgs e)
    {
        // The device id comes from the row button's Tag; a sender that is not a Button, or a Tag
        // that is not a string, is ignored without any message.
        if (sender is not Button btn || btn.Tag is not string deviceId) return;

        // 确认弹窗
        if (System.Windows.MessageBox.Show(
            L10n.T("dialog.unbind.confirm"),
            L10n.T("dialog.unbind.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // A false result shows the error dialog; a true result reloads the list and then
            // starts a license refresh without awaiting it, so errors from that refresh are not
            // caught here.
            if (await AuthService.Instance.UnbindDeviceAsync(deviceId))
            {
                await LoadDeviceListAsync();
                _ = AuthService.Instance.RefreshAsync();
            }
            else
            {
                System.Windows.MessageBox.Show(
                    L10n.T("dialog.unbind.error"),
                    L10n.T("dialog.unbind.error_title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are only logged here, unlike a false result, which gets a dialog.
            Logger.Warning($"[Settings/License] 解绑设备失败: {ex.Message}", nameof(OnUnbindDevice));
        }
    }

    /// <summary>
    /// The cast throws InvalidCastException if Application.Current is not a BRINOTROTrayApp.
    /// </summary>
    private void OnActivateBtnClick(object sender, RoutedEventArgs e)
    {
        ((App.BRINOTROTrayApp)System.Windows.Application.Current).OpenActivation();
    }

    private async void OnRefreshLicense(object sender, RoutedEventArgs e)
    {
        // The verifying text is set before the await so it shows while the refresh runs;
        // LoadLicenseTab then redraws the tab from the refreshed state.
        if (LicStatusLabel != null)
        {
            LicStatusLabel.Text = L10n.T("settings.license.status.verifying");
            try { LicStatusLabel.Foreground = new SolidColorBrush(Color.FromRgb(96, 165, 250)); }
            catch { }
        }

        try
        {
            await AuthService.Instance.RefreshAsync();
            // Runs only if RefreshAsync completes; on an exception just a warning is logged and
            // the label keeps the verifying text set above.
            LoadLicenseTab();
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Settings/License] 刷新授权失败: {ex.Message}", nameof(OnRefreshLicense));
        }
    }

    private void OnVerifyChain(object sender, RoutedEventArgs e)
    {
        var charId = AuthService.Instance.CurrentLicense?.CharacterId;
        // Without a character id on the current license, no page is opened.
        if (string.IsNullOrEmpty(charId)) return;

        var url = ConfigurationManager.Instance.Current.Auth.ResolvedAuthSiteUrl + "/verify/" + charId;
        try
        {
            // UseShellExecute = true makes the OS open the URL with its default handler; without
            // it Process.Start would try to run the URL as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Settings/License] 打开验证页失败: {ex.Message}", nameof(OnVerifyChain));
        }
    }

    /// <summary>
    /// Builds the CDKey register URL from the configured auth site and opens it through the shell,
    /// logging rather than throwing if that fails.
    /// </summary>
    private void OnRegisterCdKey(object sender, RoutedEventArgs e)
    {
        // §6.3 [去报备 ⭐] 按钮 → 报备页
        var url = ConfigurationManager.Instance.Current.Auth.ResolvedAuthSiteUrl + "/cdkey/register";
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Settings/License/CdKey] 打开 CDKey 报备页失败: {ex.Message}", nameof(OnRegisterCdKey));
        }
    }

    /// <summary>§6.3 [报备状态] 按钮（功能预留）。</summary>
    private void OnReportCdKeyStatus(object sender, RoutedEventArgs e)
    {
        // 后端尚无报备端点：功能预留，按钮仅弹出提示，不发送请求。
        Logger.Info(
            "[Settings/License/CdKey] 报备 CDKey 状态（功能预留，后端待实现）",
            nameof(OnReportCdKeyStatus));

        // Only informs the user; no request is sent and no state changes.
        System.Windows.MessageBox.Show(
            L10n.T("settings.license.cdkey_local.report_pending"),
            "BRINOTRO",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Opens the account dashboard on the configured auth site, with the same shell launch and
    /// logging-only error handling as the other page buttons.
    /// </summary>
    private void OnOpenAccountPortal(object sender, RoutedEventArgs e)
    {
        // 账号门户
        var url = ConfigurationManager.Instance.Current.Auth.ResolvedAuthSiteUrl + "/dashboard";
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Settings/License] 打开账号门户失败: {ex.Message}", nameof(OnOpenAccountPortal));
        }
    }

    // ==================== TTNet Pro ====================

    // 订阅 NodeStateChangedEvent / PeerConnectedEvent 自动刷新校准 Tab

    /// <summary>加载 TTNet Pro 设置 Tab — config load + PeerCache summary.</summary>
    private void LoadTTNetProTab()
    {
        // 订阅事件总线（只订阅一次，Window 生命周期内保持）
        if (_calibSubs.Count == 0)
        {
            // The Count == 0 guard keeps repeated tab loads from adding duplicate handlers; the
            // three subscriptions are kept in _calibSubs for the window's lifetime.
            _calibSubs.Add(TTNetEventBus.Instance.Subscribe<BRINOTRO.TrayTool.TTNet.Events.NodeStateChangedEvent>(
                evt =>
                {
                    // The calibration tab reloads only when Online or Degraded is the old or the
                    // new state; a change between two other states is ignored. Handlers may run
                    // off the UI thread, so the reload is marshalled through Dispatcher.
                    if (evt.NewState == BRINOTRO.TrayTool.TTNet.TTNodeState.Online ||
                        evt.NewState == BRINOTRO.TrayTool.TTNet.TTNodeState.Degraded ||
                        evt.OldState == BRINOTRO.TrayTool.TTNet.TTNodeState.Online ||
                        evt.OldState == BRINOTRO.TrayTool.TTNet.TTNodeState.Degraded)
                        _ = Dispatcher.InvokeAsync(() => LoadCalibTab());
                }));
            _calibSubs.Add(TTNetEventBus.Instance.Subscribe<BRINOTRO.TrayTool.TTNet.Events.PeerConnectedEvent>(
                e => _ = Dispatcher.InvokeAsync(() => LoadCalibTab())));
            // 联邦成员加入时刷新校准 Tab
            _calibSubs.Add(TTNetEventBus.Instance.Subscribe<BRINOTRO.TrayTool.TTNet.Events.CohortMemberJoinedEvent>(
                e => _ = Dispatcher.InvokeAsync(() => LoadCalibTab())));
        }

        // Config is read on the thread pool, and ConfigureAwait(false) leaves the continuation
        // there, which is why all control work below goes through Dispatcher.
        _ = Task.Run(async () =>
        {
            try
            {
                var cfg  = await BRINOTRO.TrayTool.TTNet.Config.TTNetConfigStore.Instance.GetAsync().ConfigureAwait(false);
                // A null config or Pro section falls back to a default TTNetProConfig, and a null
                // Authority to a default TTNetAuthorityConfig, so the rest of the load always has
                // objects to read.
                var pro  = cfg?.Pro ?? new BRINOTRO.TrayTool.TTNet.Config.TTNetProConfig();
                var disc = pro.Discovery;
                var conn = pro.Connection;
                var ph   = pro.PathHealth;
                var auth = pro.Authority ?? new BRINOTRO.TrayTool.TTNet.Config.TTNetAuthorityConfig();

                _ = Dispatcher.InvokeAsync(() =>
                {
                    // Setting control values raises their change handlers; with _suppressDirty
                    // set, those handlers return early instead of marking the window dirty and
                    // saving the values being loaded. The previous value is restored in finally,
                    // so an outer suppression is not cleared early.
                    var prevSuppress = _suppressDirty;
                    _suppressDirty = true;
                    try
                    {
                        if (ProEnabledToggle      != null) ProEnabledToggle.IsChecked      = pro.Enabled;
                        if (ProSsdpToggle         != null) ProSsdpToggle.IsChecked         = disc.SsdpEnabled;
                        if (ProPeerCacheToggle    != null) ProPeerCacheToggle.IsChecked    = disc.PeerCacheEnabled;
                        if (ProAdaptiveScanToggle != null) ProAdaptiveScanToggle.IsChecked = disc.AdaptiveScanEnabled;
                        if (ProUpnpToggle         != null) ProUpnpToggle.IsChecked         = conn.UpnpMappingEnabled;
                        if (ProPathHealthToggle   != null) ProPathHealthToggle.IsChecked   = ph.Enabled;

                        // Each label is refreshed by hand after its slider is set, because the
                        // slider handler returns early while suppression is on.
                        if (ProSsdpHighFreqSlider != null) { ProSsdpHighFreqSlider.Value = disc.SsdpHighFreqDurationSec; UpdateProSsdpHighFreqLabel(); }
                        if (ProScanDelaySlider    != null) { ProScanDelaySlider.Value    = disc.AdaptiveScanTriggerDelaySec;  UpdateProScanDelayLabel(); }
                        if (ProLanTimeoutSlider   != null) { ProLanTimeoutSlider.Value   = conn.LanConnectTimeoutMs;          UpdateProLanTimeoutLabel(); }
                        if (ProRttWarnSlider      != null) { ProRttWarnSlider.Value      = ph.RttWarnThresholdMs;             UpdateProRttWarnLabel(); }
                        if (ProRttSwitchSlider    != null) { ProRttSwitchSlider.Value    = ph.RttSwitchThresholdMs;           UpdateProRttSwitchLabel(); }
                        if (ProHysteresisSlider   != null) { ProHysteresisSlider.Value   = ph.SwitchHysteresisPercent;        UpdateProHysteresisLabel(); }

                        // The combo item is chosen by matching its Tag to the day count as a
                        // string, for example 7 selects the item tagged "7".
                        SelectComboByTag(ProCacheValidityCombo, disc.PeerCacheValidityDays.ToString());

                        var entries = BRINOTRO.TrayTool.TTNet.Pro.Discovery.TTNetProPeerCache.Instance.GetSnapshot();
                        // The summary shows the entry count and, if there are entries, the first
                        // entry's Alias or, when Alias is null, at most its first 8 Ttid
                        // characters; Math.Min keeps a Ttid shorter than 8, say 5 characters, from
                        // overrunning the range.
                        if (ProCacheCountHint != null)
                            ProCacheCountHint.Text = L10n.T("settings.ttnetpro.cache.summary", entries.Count)
                                + (entries.Count > 0
                                    ? L10n.T("settings.ttnetpro.cache.summary.recent",
                                        entries[0].Alias
                                        ?? entries[0].Ttid[..Math.Min(8, entries[0].Ttid.Length)])
                                    : "");

                        // Sub-controls follow the master toggle as loaded, matching what
                        // OnProMasterToggle does on user changes.
                        SetProControlsEnabled(pro.Enabled);

                        // 权威确认
                        LoadAuthoritySettings(auth);
                        // 联邦成员管理
                        LoadCohortSyncTab();

                        // 刷新校准 Tab
                        LoadCalibTab();
                    }
                    finally { _suppressDirty = prevSuppress; }
                });
            }
            catch (Exception ex)
            {
                // A failed load is reported in the cache hint text with the exception message; the
                // other controls keep their current values.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    if (ProCacheCountHint != null)
                        ProCacheCountHint.Text = L10n.T("settings.ttnetpro.cache.loadfail", ex.Message);
                });
            }
        });
    }

    /// <summary>启用/禁用所有 Pro 子控件（含 PeerCache 清除/导出按钮）。</summary>
    private void SetProControlsEnabled(bool enabled)
    {
        // Null controls are skipped. The master ProEnabledToggle is not in the list, so it stays
        // usable to turn the section back on.
        foreach (var el in new FrameworkElement?[]
        {
            ProSsdpToggle, ProPeerCacheToggle, ProAdaptiveScanToggle,
            ProUpnpToggle, ProPathHealthToggle,
            ProSsdpHighFreqSlider, ProScanDelaySlider, ProLanTimeoutSlider,
            ProRttWarnSlider, ProRttSwitchSlider, ProHysteresisSlider,
            ProCacheValidityCombo, ProRacePresetCombo,
            ProExportCacheBtn, ProClearCacheBtn
        })
        {
            if (el != null) el.IsEnabled = enabled;
        }
    }

    /// <summary>
    /// Reacts to the master switch only when the user changed it: it enables or disables the
    /// sub-controls, marks the window dirty and starts a save without awaiting it.
    /// </summary>
    private void OnProMasterToggle(object sender, RoutedEventArgs e)
    {
        if (_suppressDirty) return;
        var isOn = ProEnabledToggle?.IsChecked ?? false;
        SetProControlsEnabled(isOn);
        _dirty = true;
        _ = SaveProConfigAsync();
    }

    /// <summary>
    /// Three overloads let toggles, combos and sliders share one handler name. The sender is not
    /// inspected, so this overload and the slider one refresh all six value labels.
    /// </summary>
    private void OnProSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressDirty) return;
        UpdateProSsdpHighFreqLabel();
        UpdateProScanDelayLabel();
        UpdateProLanTimeoutLabel();
        UpdateProRttWarnLabel();
        UpdateProRttSwitchLabel();
        UpdateProHysteresisLabel();
        _dirty = true;
        _ = SaveProConfigAsync();
    }

    /// <summary>
    /// Combo changes have no value label to refresh and go straight to the save.
    /// </summary>
    private void OnProSettingChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDirty) return;
        _dirty = true;
        _ = SaveProConfigAsync();
    }

    private void OnProSettingChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressDirty) return;
        UpdateProSsdpHighFreqLabel();
        UpdateProScanDelayLabel();
        UpdateProLanTimeoutLabel();
        UpdateProRttWarnLabel();
        UpdateProRttSwitchLabel();
        UpdateProHysteresisLabel();
        _dirty = true;
        _ = SaveProConfigAsync();
    }

    private void OnProRacePresetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDirty) return;
        // Selections without a ComboBoxItem carrying a string Tag change nothing.
        if (ProRacePresetCombo?.SelectedItem is not ComboBoxItem item || item.Tag is not string tag) return;
        // The preset sets the LAN timeout: "fast" gives 1000 ms, "eco" 4000 ms, and any other tag
        // 2000 ms.
        var timeout = tag switch { "fast" => 1000, "eco" => 4000, _ => 2000 };
        if (ProLanTimeoutSlider != null) ProLanTimeoutSlider.Value = timeout;
        _dirty = true;
        _ = SaveProConfigAsync();
    }

    private async void OnProClearCache(object sender, RoutedEventArgs e)
    {
        var confirm = System.Windows.MessageBox.Show(
            "确定要清空 TTNet Pro 邻居缓存吗？\n\n清空后下次启动将重新发现节点，可能导致重连时间较长。",
            "清空 PeerCache",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Anything other than Yes cancels before the cache is touched.
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            await BRINOTRO.TrayTool.TTNet.Pro.Discovery.TTNetProPeerCache.Instance
                .ClearAsync().ConfigureAwait(false);
            // ClearAsync resumed with ConfigureAwait(false), so the hint update is sent back to
            // the UI thread through Dispatcher.
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (ProCacheCountHint != null) ProCacheCountHint.Text = L10n.T("settings.ttnetpro.cache.cleared");
            });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "清空缓存失败：" + ex.Message,
                "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void OnProExportCache(object sender, RoutedEventArgs e)
    {
        try
        {
            var snap = BRINOTRO.TrayTool.TTNet.Pro.Discovery.TTNetProPeerCache.Instance.GetSnapshot();
            // An empty snapshot ends the export with a notice, before any file dialog opens.
            if (snap.Count == 0)
            {
                System.Windows.MessageBox.Show(
                    "缓存为空，无数据可导出。",
                    "导出",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出 PeerCache",
                FileName = $"brinotro_peercache_{DateTime.Now:yyyyMMdd_HHmm}.json",
                DefaultExt = ".json",
                Filter = "JSON 文件 (*.json)|*.json",
            };
            // ShowDialog returns bool?, so both a cancel (false) and a null result end the export
            // without writing.
            if (dlg.ShowDialog(this) != true) return;

            // The snapshot is written as indented JSON; the write resumes off the UI thread, so
            // the success dialog is raised through Dispatcher.
            var json = JsonSerializer.Serialize(snap, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(dlg.FileName, json).ConfigureAwait(false);

            _ = Dispatcher.InvokeAsync(() =>
                System.Windows.MessageBox.Show(
                    $"已导出 {snap.Count} 条缓存到：\n{dlg.FileName}",
                    "导出成功",
                    MessageBoxButton.OK, MessageBoxImage.Information));
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "导出失败：" + ex.Message,
                "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Each caller discards this Task, so this catch is the only place a failed Pro save surfaces,
    /// and only as a log line; rapid edits each start their own UpdateAsync call with
    /// SaveProSettings.
    /// </summary>
    private async Task SaveProConfigAsync()
    {
        try
        {
            await BRINOTRO.TrayTool.TTNet.Config.TTNetConfigStore.Instance.UpdateAsync(SaveProSettings).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Utils.Logger.Error($"[Settings] TTNet Pro 配置保存失败：{ex.Message}", nameof(SaveProConfigAsync));
        }
    }

    // ==================== TTNet Pro Authority ====================

    private void LoadAuthoritySettings(BRINOTRO.TrayTool.TTNet.Config.TTNetAuthorityConfig auth)
    {
        // The mode combo is matched by the enum's integer value as text, for example a mode whose
        // value is 2 selects the item tagged "2".
        if (AuthModeCombo != null)
            SelectComboByTag(AuthModeCombo, ((int)auth.Mode).ToString());
        // A null follow-TTID shows as an empty box.
        if (AuthFollowTtidBox != null) AuthFollowTtidBox.Text = auth.AlwaysFollowTtid ?? "";
        if (AuthWin32Toggle != null) AuthWin32Toggle.IsChecked = auth.Win32DragDetection;
        if (AuthFastPathToggle != null) AuthFastPathToggle.IsChecked = auth.FastPathEnabled;
        if (AuthIdleUserSlider != null) { AuthIdleUserSlider.Value = auth.IdleTimeoutUserInteractionMs; UpdateAuthIdleUserLabel(); }
        if (AuthIdleMechSlider != null) { AuthIdleMechSlider.Value = auth.IdleTimeoutGameMechanicsMs; UpdateAuthIdleMechLabel(); }
        if (AuthIdleProgSlider != null) { AuthIdleProgSlider.Value = auth.IdleTimeoutProgrammaticApiMs; UpdateAuthIdleProgLabel(); }
        if (AuthClaimRateSlider != null) { AuthClaimRateSlider.Value = auth.ClaimRateLimitMs; UpdateAuthClaimRateLabel(); }
        if (AuthFpIntervalSlider != null) { AuthFpIntervalSlider.Value = auth.FastPathMinIntervalMs; UpdateAuthFpIntervalLabel(); }
        // The dead zone is stored as a fraction and shown on the slider scaled by 1000, with
        // truncation: 0.05 becomes 50 and 0.0559 becomes 55.
        if (AuthFpDeadZoneSlider != null) { AuthFpDeadZoneSlider.Value = (int)(auth.FastPathDeadZone * 1000); UpdateAuthFpDeadZoneLabel(); }
    }

    /// <summary>
    /// Authority handlers follow the Pro pattern: skip while suppressed, otherwise mark dirty and
    /// start a save without awaiting it.
    /// </summary>
    private void OnAuthoritySettingChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressDirty) return;
        _dirty = true;
        _ = SaveAuthorityConfigAsync();
    }

    private void OnAuthoritySettingChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressDirty) return;
        _dirty = true;
        _ = SaveAuthorityConfigAsync();
    }

    /// <summary>
    /// The sender is not inspected, so all six authority value labels are refreshed on every slider
    /// move.
    /// </summary>
    private void OnAuthoritySettingSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressDirty) return;
        UpdateAuthIdleUserLabel();
        UpdateAuthIdleMechLabel();
        UpdateAuthIdleProgLabel();
        UpdateAuthClaimRateLabel();
        UpdateAuthFpIntervalLabel();
        UpdateAuthFpDeadZoneLabel();
        _dirty = true;
        _ = SaveAuthorityConfigAsync();
    }

    /// <summary>
    /// Every text change, one per keystroke, starts its own authority save.
    /// </summary>
    private void OnAuthoritySettingTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressDirty) return;
        _dirty = true;
        _ = SaveAuthorityConfigAsync();
    }

    /// <summary>
    /// Failures are only logged, because callers discard the Task; the update delegate is
    /// SaveAuthoritySettings.
    /// </summary>
    private async Task SaveAuthorityConfigAsync()
    {
        try
        {
            await BRINOTRO.TrayTool.TTNet.Config.TTNetConfigStore.Instance.UpdateAsync(SaveAuthoritySettings).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Utils.Logger.Error($"[Settings] Authority 配置保存失败：{ex.Message}", nameof(SaveAuthorityConfigAsync));
        }
    }

    /// <summary>
    /// Shows the slider value truncated to whole milliseconds, for example 1234.7 becomes "1234
    /// ms"; nothing happens unless both controls exist.
    /// </summary>
    private void UpdateAuthIdleUserLabel()
    {
        if (AuthIdleUserLabel != null && AuthIdleUserSlider != null)
            AuthIdleUserLabel.Text = $"{(int)AuthIdleUserSlider.Value} ms";
    }

    /// <summary>
    /// Same truncating millisecond format as the user-interaction label, for the game-mechanics
    /// idle timeout.
    /// </summary>
    private void UpdateAuthIdleMechLabel()
    {
        if (AuthIdleMechLabel != null && AuthIdleMechSlider != null)
            AuthIdleMechLabel.Text = $"{(int)AuthIdleMechSlider.Value} ms";
    }

    /// <summary>
    /// Same truncating millisecond format, for the programmatic-API idle timeout.
    /// </summary>
    private void UpdateAuthIdleProgLabel()
    {
        if (AuthIdleProgLabel != null && AuthIdleProgSlider != null)
            AuthIdleProgLabel.Text = $"{(int)AuthIdleProgSlider.Value} ms";
    }

    /// <summary>
    /// Same truncating millisecond format, for the claim rate limit.
    /// </summary>
    private void UpdateAuthClaimRateLabel()
    {
        if (AuthClaimRateLabel != null && AuthClaimRateSlider != null)
            AuthClaimRateLabel.Text = $"{(int)AuthClaimRateSlider.Value} ms";
    }
}
