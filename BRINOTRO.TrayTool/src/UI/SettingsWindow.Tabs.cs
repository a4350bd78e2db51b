using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Plugins.CubitBar.Services;
using BRINOTRO.TrayTool.Plugins.CubitBar.UI.Views;
using BRINOTRO.TrayTool.TTNet.Sync;

namespace BRINOTRO.TrayTool.UI;

// The Settings members that the other pieces call and that none of them holds: the value labels of
// the TTNet Pro and Authority sliders, the Cohort sync tab, the screen calibration tab and the Cubit.bar tab.
public partial class SettingsWindow
{
    private static void SetSliderLabel(TextBlock? label, Slider? slider, string unit)
    {
        if (label != null && slider != null) label.Text = $"{(int)slider.Value} {unit}";
    }

    private void UpdateProSsdpHighFreqLabel() => SetSliderLabel(ProSsdpHighFreqLabel, ProSsdpHighFreqSlider, "s");
    private void UpdateProScanDelayLabel() => SetSliderLabel(ProScanDelayLabel, ProScanDelaySlider, "s");
    private void UpdateProLanTimeoutLabel() => SetSliderLabel(ProLanTimeoutLabel, ProLanTimeoutSlider, "ms");
    private void UpdateProRttWarnLabel() => SetSliderLabel(ProRttWarnLabel, ProRttWarnSlider, "ms");
    private void UpdateProRttSwitchLabel() => SetSliderLabel(ProRttSwitchLabel, ProRttSwitchSlider, "ms");
    private void UpdateProHysteresisLabel() => SetSliderLabel(ProHysteresisLabel, ProHysteresisSlider, "%");
    private void UpdateAuthFpIntervalLabel() => SetSliderLabel(AuthFpIntervalLabel, AuthFpIntervalSlider, "ms");

    // The dead-zone slider is in thousandths (see SaveAuthoritySettings).
    private void UpdateAuthFpDeadZoneLabel()
    {
        if (AuthFpDeadZoneLabel != null && AuthFpDeadZoneSlider != null)
            AuthFpDeadZoneLabel.Text = (AuthFpDeadZoneSlider.Value / 1000.0).ToString("0.000");
    }

    // ── Cohort sync (TrayConfig.CohortSync, read by TTNetCohortParamSyncService) ──

    private void LoadCohortSyncTab()
    {
        if (CohortSyncPolicyCombo.Items.Count == 0)
            foreach (var p in new[] { "leader-only", "all", "majority" })
                CohortSyncPolicyCombo.Items.Add(new ComboBoxItem { Content = p, Tag = p });
        var c = ConfigurationManager.Instance.Current.CohortSync;
        var prev = _suppressDirty;
        _suppressDirty = true;
        try
        {
            CohortOneClickToggle.IsChecked = c.OneClick;
            CohortSyncEnabledToggle.IsChecked = c.Enabled;
            CohortSyncResolutionToggle.IsChecked = c.SyncResolution;
            CohortSyncHotkeysToggle.IsChecked = c.SyncHotkeys;
            CohortSyncClickThroughToggle.IsChecked = c.SyncClickThrough;
            CohortSyncCharDisplayToggle.IsChecked = c.SyncCharacterDisplay;
            CohortBroadcastLocalToggle.IsChecked = c.BroadcastLocal;
            SelectComboByTag(CohortSyncPolicyCombo, c.SyncPolicy);
            CohortAdvancedPanel.IsEnabled = c.Enabled;
            CohortSyncDot.Fill = HexToBrush(c.Enabled ? "#4DCA65" : "#56566A");
            CohortSyncStatusText.Text = L10n.T(c.Enabled ? "settings.cohortsync.enable" : "settings.cohortsync.enable.hint");
        }
        finally { _suppressDirty = prev; }
    }

    private void OnCohortSyncSettingChanged(object sender, SelectionChangedEventArgs e) => OnCohortSyncSettingChanged(sender, (RoutedEventArgs)e);

    private void OnCohortSyncSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressDirty) return;
        var policy = (CohortSyncPolicyCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        _ = ConfigurationManager.Instance.UpdateAsync(cfg =>
        {
            var c = cfg.CohortSync;
            c.OneClick = CohortOneClickToggle.IsChecked == true;
            c.Enabled = CohortSyncEnabledToggle.IsChecked == true;
            c.SyncResolution = CohortSyncResolutionToggle.IsChecked == true;
            c.SyncHotkeys = CohortSyncHotkeysToggle.IsChecked == true;
            c.SyncClickThrough = CohortSyncClickThroughToggle.IsChecked == true;
            c.SyncCharacterDisplay = CohortSyncCharDisplayToggle.IsChecked == true;
            c.BroadcastLocal = CohortBroadcastLocalToggle.IsChecked == true;
            if (policy != null) c.SyncPolicy = policy;
        });
        CohortAdvancedPanel.IsEnabled = CohortSyncEnabledToggle.IsChecked == true;
    }

    // The sync service sends the local parameters to the cohort each time it starts.
    private void OnCohortSyncBroadcastNow(object sender, RoutedEventArgs e)
    {
        TTNetCohortParamSyncService.Instance.Stop();
        TTNetCohortParamSyncService.Instance.Start();
        CohortSyncLastActionHint.Text = $"{L10n.T("settings.cohortsync.broadcast.now")} · {DateTime.Now:HH:mm:ss}";
    }

    private async void OnCohortSyncResetDefaults(object sender, RoutedEventArgs e)
    {
        await ConfigurationManager.Instance.UpdateAsync(cfg => cfg.CohortSync = new CohortSyncConfig());
        LoadCohortSyncTab();
        CohortSyncLastActionHint.Text = $"{L10n.T("settings.cohortsync.reset.defaults")} · {DateTime.Now:HH:mm:ss}";
    }

    // ── Screen calibration (ScreenCalibrationStore) ──

    private async void LoadCalibTab()
    {
        try
        {
            var pairs = (await ScreenCalibrationStore.Instance.LoadAsync()).Pairs.Values.ToList();
            CalibRecordGrid.ItemsSource = pairs.Select(p => new CalibRecordRow
            {
                RemoteAlias = string.IsNullOrEmpty(p.RemoteAlias) ? p.RemoteTtid : p.RemoteAlias,
                EdgeDesc = $"{p.LocalEdge} → {p.RemoteEdge}",
                QualityDesc = p.CalibrationQuality.ToString("P0"),
                MethodDesc = p.CalibrationMethod,
                DateDesc = DateTimeOffset.FromUnixTimeMilliseconds(p.CalibratedAt).LocalDateTime.ToString("yyyy-MM-dd HH:mm"),
                ActiveDesc = p.IsActive ? "✓" : "—",
            }).ToList();
            int active = pairs.Count(p => p.IsActive);
            CalibSummaryText.Text = $"{active} / {pairs.Count}";
            CalibSummaryDetailText.Text = string.Join("  ", pairs.Where(p => p.IsActive).Select(p => string.IsNullOrEmpty(p.RemoteAlias) ? p.RemoteTtid : p.RemoteAlias));
            CalibStatusDot.Fill = HexToBrush(active > 0 ? "#4DCA65" : "#56566A");
        }
        catch (Exception ex)
        {
            CalibSummaryText.Text = ex.Message;
        }
    }

    private void BtnOpenCalibWindow_Click(object sender, RoutedEventArgs e) => ScreenCalibrationWindow.ShowOrActivate();

    private void BtnRefreshCalibStatus_Click(object sender, RoutedEventArgs e) => LoadCalibTab();

    // The Cubit.bar settings page, on the plug-in's own settings file and library database; its content
    // is filled in once both are loaded, without blocking the UI thread (the tab is taken out if they fail).
    private async void AddCubitBarTab()
    {
        var settingsStore = new CubitBarSettingsStore();
        var store = new CubitBarStore();
        Closed += (_, _) => store.Dispose();
        var tab = new TabItem { Header = "Cubit.bar" };
        MainTabs.Items.Add(tab);
        try
        {
            await store.InitializeAsync();
            tab.Content = new CubitSettingsView(await settingsStore.LoadAsync(), settingsStore, store);
        }
        catch (Exception ex)
        {
            MainTabs.Items.Remove(tab);
            Utils.Logger.Warning($"[Settings] Cubit.bar Tab 添加失败（非致命）: {ex.Message}");
        }
    }
}
