/*
 * Drives the LFV licence status card, the device fingerprint panel, the LFV settings inputs, the
 * CDKey section and the Web assistant tab of the settings window. Status views read shared
 * singletons such as AuthService, LfvKeyManager, LfvCdKeyStore, AppState and ConfigurationManager,
 * then rebuild text, brushes and child rows on the UI thread. Slow work runs on the thread pool
 * and comes back through the Dispatcher; this covers verification, fingerprint collection and
 * plugin activation. Input handlers set the shared _dirty flag unless _suppressDirty or
 * _lfvSettingChanging is set. CollectLfvSettings later copies control values into the config and
 * keeps the old value for any number outside its range, the same ranges that
 * ValidateLfvNumericInputs marks in the UI.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Bridge;
using System.Threading.Tasks;
using System;
using System.ComponentModel;

namespace BRINOTRO.TrayTool.UI;

public partial class SettingsWindow
{
    // ==================== LFV 反盗版 UI ====================

    /// <summary>刷新顶部状态卡：读取 AuthService.LfvResult.</summary>
    private void UpdateLfvStatusCard()
    {
        // VerifyAccess throws InvalidOperationException when called off the dispatcher thread, so
        // callers on other threads must go through Dispatcher.InvokeAsync, as OnLfvRefreshClick
        // does.
        Dispatcher.VerifyAccess();
        // Each listed Status maps to a dot color and a localized label. Any status not listed
        // falls to the default unknown pair, NotEvaluated included.
        var result = BRINOTRO.TrayTool.Auth.AuthService.Instance.LfvResult;

        // 状态色点 + 文本
        var (dotColor, statusText) = result.Status switch
        {
            BRINOTRO.TrayTool.Auth.Lfv.LfvAuthStatus.LfvActive => ("#4ADE80", BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.active")),
            BRINOTRO.TrayTool.Auth.Lfv.LfvAuthStatus.LfvWarning => ("#FBBF24", BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.warning")),
            BRINOTRO.TrayTool.Auth.Lfv.LfvAuthStatus.LfvExpired => ("#F87171", BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.expired")),
            BRINOTRO.TrayTool.Auth.Lfv.LfvAuthStatus.LfvDeviceDrift => ("#F59E0B", BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.device_drift")),
            BRINOTRO.TrayTool.Auth.Lfv.LfvAuthStatus.LfvDeviceMismatch => ("#EF4444", BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.device_mismatch")),
            BRINOTRO.TrayTool.Auth.Lfv.LfvAuthStatus.LfvKeyMissing => ("#9CA3AF", BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.key_missing")),
            BRINOTRO.TrayTool.Auth.Lfv.LfvAuthStatus.LfvRevoked => ("#DC2626", BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.revoked")),
            BRINOTRO.TrayTool.Auth.Lfv.LfvAuthStatus.LfvChainCorrupted => ("#EF4444", BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.chain_corrupted")),
            _ => ("#6B7280", BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.unknown"))
        };

        // Every control is null-checked, so a missing element only skips its own part of the card.
        if (LfvStatusLabel != null) LfvStatusLabel.Text = statusText;
        if (LfvStatusDot != null)
        {
            // The color strings are fixed literals. If conversion ever throws, the empty catch
            // leaves the previous Fill in place.
            try { LfvStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dotColor)); }
            catch { }
        }
        // ConfidenceScore is formatted with P0, so 0.873 shows as about 87%; spacing and the
        // percent sign follow the current culture.
        if (LfvConfidenceLabel != null)
            LfvConfidenceLabel.Text = result.Status == BRINOTRO.TrayTool.Auth.Lfv.LfvAuthStatus.NotEvaluated
                ? BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.not_evaluated")
                : BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.confidence", $"{result.ConfidenceScore:P0}");
        // An unlimited promo wins over every status, even NotEvaluated. Otherwise NotEvaluated
        // shows a dash and any other status shows RemainingGraceDays.
        if (LfvGraceLabel != null)
            LfvGraceLabel.Text = result.IsPromoUnlimited
                ? BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.grace_unlimited")
                : result.Status == BRINOTRO.TrayTool.Auth.Lfv.LfvAuthStatus.NotEvaluated ? "—"
                : BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.status.grace_days", result.RemainingGraceDays);
    }

    /// <summary>异步采集并渲染指纹概览.</summary>
    private async Task LoadLfvFingerprintAsync()
    {
        // Without the panel nothing is collected at all.
        if (LfvFpInfoPanel == null) return;
        // Clearing before the await removes stale rows at once, while the collection is still
        // running.
        LfvFpInfoPanel.Children.Clear();

        try
        {
            // The UI work below is posted through Dispatcher.InvokeAsync at Background priority,
            // so it runs on the UI thread wherever this await resumes.
            var fp = await BRINOTRO.TrayTool.Auth.Lfv.LfvDeviceFingerprint7D.CollectAsync(false);

            // 切回 UI 线程
            await Dispatcher.InvokeAsync(() =>
            {
                if (LfvFpInfoPanel == null) return;
                // Cleared again inside the callback: if two loads overlap, each clears before
                // appending, so the panel ends with one set of seven rows.
                LfvFpInfoPanel.Children.Clear();

                // The order must match the index order of fp.DimensionValues, because row i pairs
                // dimNames[i] with DimensionValues[i].
                string[] dimNames = {
                    BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.fp.dim.machine_guid"),
                    BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.fp.dim.mobo_serial"),
                    BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.fp.dim.cpu_id"),
                    BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.fp.dim.os_version"),
                    BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.fp.dim.username"),
                    BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.fp.dim.disk_serial"),
                    BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.fp.dim.network_mac"),
                };

                // The row count is fixed at seven, so DimensionValues needs at least seven entries
                // or the indexing throws.
                for (int i = 0; i < 7; i++)
                {
                    // Each row is a two-column grid: a fixed 140-unit label column and a star
                    // column that takes the remaining width for the value.
                    var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var keyTb = new TextBlock
                    {
                        Text = dimNames[i],
                        Foreground = new SolidColorBrush(Color.FromRgb(155, 156, 176)),
                        FontSize = 11,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(keyTb, 0);

                    string val = fp.DimensionValues[i];
                    // The comparison is exact and case-sensitive. A value equal to "UNKNOWN" is
                    // shown as localized text in a dimmer brush with no tooltip.
                    bool isUnknown = val == "UNKNOWN";
                    // Long values are cut with an ellipsis, so the tooltip carries the full
                    // string.
                    var valTb = new TextBlock
                    {
                        Text = isUnknown ? BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.fp.dim.unknown") : val,
                        Foreground = isUnknown
                            ? new SolidColorBrush(Color.FromRgb(107, 114, 128))
                            : new SolidColorBrush(Color.FromRgb(208, 208, 224)),
                        FontSize = 11,
                        FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        ToolTip = isUnknown ? null : val
                    };
                    Grid.SetColumn(valTb, 1);

                    row.Children.Add(keyTb);
                    row.Children.Add(valTb);
                    LfvFpInfoPanel.Children.Add(row);
                }

                // The VM warning is appended after the seven rows only when IsVm is true.
                if (fp.IsVm)
                {
                    var vmTb = new TextBlock
                    {
                        Text = BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.fp.vm_warning"),
                        Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                        FontSize = 11,
                        Margin = new Thickness(0, 8, 0, 0),
                        TextWrapping = TextWrapping.Wrap
                    };
                    LfvFpInfoPanel.Children.Add(vmTb);
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            // Failures are only logged. When collection itself fails, the panel stays as cleared
            // above, so the user sees it empty rather than showing old data.
            BRINOTRO.TrayTool.Utils.Logger.Warning($"[Settings/LFV] 指纹采集失败: {ex.Message}",
                nameof(LoadLfvFingerprintAsync));
        }
    }

    /// <summary>从 LFV 控件读取值并写入 config.Lfv.</summary>
    private void CollectLfvSettings(TrayConfig cfg)
    {
        // IsChecked null maps to false, so an indeterminate toggle counts as disabled.
        if (LfvEnabledToggle != null)
            cfg.Lfv.Enabled = LfvEnabledToggle.IsChecked ?? false;

        // 可调阈值（高级）：范围校验，超出则保留原值（不破坏现有配置）
        if (LfvFpPassInput != null
            && double.TryParse(LfvFpPassInput.Text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var fpPass)
            && fpPass >= 0.5 && fpPass <= 1.0)
        {
            // The value is rounded to two places, so 0.856 becomes 0.86. Inputs like 0.45 or 1.2
            // fail the range test and leave FpPassThreshold unchanged. Invariant culture means the
            // decimal separator must be '.'.
            cfg.Lfv.FpPassThreshold = Math.Round(fpPass, 2);
        }
        if (LfvFpDriftInput != null
            && double.TryParse(LfvFpDriftInput.Text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var fpDrift)
            && fpDrift >= 0.3 && fpDrift <= 0.9)
        {
            // Same pattern for drift, inclusive range 0.3 to 0.9. For example, 0.95 keeps the
            // stored FpDriftThreshold.
            cfg.Lfv.FpDriftThreshold = Math.Round(fpDrift, 2);
        }
        if (LfvGraceWarnInput != null
            && int.TryParse(LfvGraceWarnInput.Text, out var graceWarn)
            && graceWarn >= 1 && graceWarn <= 30)
        {
            // int.TryParse uses the current culture and default styles. "7.5" fails to parse and
            // 31 fails the 1 to 30 range, and both keep the old GraceWarnDays.
            cfg.Lfv.GraceWarnDays = graceWarn;
        }
        // As with the enable toggle, a null IsChecked turns diagnostic logging off.
        if (LfvDiagLogToggle != null)
            cfg.Lfv.DiagnosticLogging = LfvDiagLogToggle.IsChecked ?? false;
    }

    /// <summary>标记 LFV 设置为脏（控件任意变更即调用）。</summary>
    private void OnLfvSettingChanged(object sender, RoutedEventArgs e)
    {
        // When either flag is set the change is ignored and _dirty keeps its current value.
        if (_lfvSettingChanging || _suppressDirty) return;
        _dirty = true;
    }

    /// <summary>变更 + 范围校验.</summary>
    private void OnLfvSettingChanged(object sender, TextChangedEventArgs e)
    {
        // Under the same guard the validation is skipped too, so borders are only refreshed for
        // changes that count.
        if (_lfvSettingChanging || _suppressDirty) return;
        _dirty = true;
        // All three numeric boxes are revalidated, not only the one that raised the event.
        ValidateLfvNumericInputs();
    }

    /// <summary>验证 LFV 数值输入框(输入非法 / 超界 → 红框).</summary>
    private void ValidateLfvNumericInputs()
    {
        // FpPass: [0.5, 1.0], 输入非法 / 超界视为红框(与 CollectLfvSettings 范围校验对齐)
        bool fpPassErr = !double.TryParse(LfvFpPassInput?.Text ?? "",
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var fpPass)
            || fpPass < 0.5 || fpPass > 1.0;
        // A missing control yields "" and fails to parse, but SetInputBorderError then returns on
        // null. An empty box that is present is marked as an error.
        SetInputBorderError(LfvFpPassInput, fpPassErr);

        // FpDrift: [0.3, 0.9]
        bool fpDriftErr = !double.TryParse(LfvFpDriftInput?.Text ?? "",
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var fpDrift)
            || fpDrift < 0.3 || fpDrift > 0.9;
        // Same check as FpPass, with the drift range used by CollectLfvSettings.
        SetInputBorderError(LfvFpDriftInput, fpDriftErr);

        // GraceWarn: int [1, 30]
        bool graceWarnErr = !int.TryParse(LfvGraceWarnInput?.Text ?? "", out var graceWarn)
            || graceWarn < 1 || graceWarn > 30;
        // An integer check with current-culture parsing, matching int.TryParse in
        // CollectLfvSettings.
        SetInputBorderError(LfvGraceWarnInput, graceWarnErr);
    }

    /// <summary>设置输入框红框状态（isError=true 红框边框）.</summary>
    private static void SetInputBorderError(TextBox? tb, bool isError)
    {
        if (tb == null) return;
        // A new brush is made on each call. Passing false restores the normal border, so a
        // corrected input loses its error color.
        tb.BorderBrush = isError
            ? new SolidColorBrush(Color.FromRgb(248, 113, 113))
            : new SolidColorBrush(Color.FromRgb(58, 61, 78));
    }

    /// <summary>
    /// async void event handler: every awaited step sits inside try/catch/finally, so exceptions
    /// from the verification are logged rather than left to escape.
    /// </summary>
    private async void OnLfvRefreshClick(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole run, so repeated clicks cannot start overlapping
        // verifications.
        if (BtnLfvRefresh != null) BtnLfvRefresh.IsEnabled = false;

        try
        {
            // Task.Run keeps any synchronous part of VerifyAsync off the UI thread. Because
            // Task.Run unwraps a task-returning lambda, the await waits for the verification to
            // finish.
            await Task.Run(() => BRINOTRO.TrayTool.Auth.Lfv.LfvAuthority.Instance.VerifyAsync());
            // UpdateLfvStatusCard calls VerifyAccess, so it is run through the Dispatcher rather
            // than called directly.
            await Dispatcher.InvokeAsync(UpdateLfvStatusCard, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            BRINOTRO.TrayTool.Utils.Logger.Warning($"[Settings/LFV] 手动刷新验证失败: {ex.Message}",
                nameof(OnLfvRefreshClick));
        }
        finally
        {
            // Re-enabled in finally, so a failed verification still gives the button back.
            if (BtnLfvRefresh != null) BtnLfvRefresh.IsEnabled = true;
        }
    }

    private async void OnLfvRefreshFpClick(object sender, RoutedEventArgs e)
    {
        if (BtnLfvRefreshFp != null) BtnLfvRefreshFp.IsEnabled = false;
        try
        {
            // The invalidation must come before the reload, because LoadLfvFingerprintAsync starts
            // collecting right away.
            BRINOTRO.TrayTool.Auth.Lfv.LfvDeviceFingerprint7D.InvalidateCache();
            await LoadLfvFingerprintAsync();
        }
        finally
        {
            // LoadLfvFingerprintAsync catches its own failures, and the finally re-enables the
            // button in any case.
            if (BtnLfvRefreshFp != null) BtnLfvRefreshFp.IsEnabled = true;
        }
    }

    // ==================== CDKey UI ====================

    private void UpdateLfvCdKeyStatus()
    {
        // Same UI-thread requirement as UpdateLfvStatusCard.
        Dispatcher.VerifyAccess();
        bool cdKeyPresent = BRINOTRO.TrayTool.Auth.Lfv.LfvKeyManager.CheckState() ==
                            BRINOTRO.TrayTool.Auth.Lfv.LfvKeyState.Present;

        // Bound means the key state is Present and a stored HMAC exists. A stored HMAC with the
        // key absent still counts as not bound.
        bool isBound = cdKeyPresent && BRINOTRO.TrayTool.Auth.Lfv.LfvCdKeyStore.HasCdKeyHmac();

        var rl = BRINOTRO.TrayTool.Auth.Lfv.LfvCdKeyStore.LoadRateLimit();
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // The stored counter applies only to today's UTC date. A record from an earlier day counts
        // as zero attempts.
        int attemptsToday = rl.Date == today ? rl.AttemptsToday : 0;
        // The limit is ten per day. With 3 attempts stored for today, 7 remain; with 12 stored,
        // the result is clamped to 0.
        int remaining = Math.Max(0, 10 - attemptsToday);

        // The hint text depends only on whether the key is present.
        if (LfvCdKeyHint != null)
            LfvCdKeyHint.Text = cdKeyPresent
                ? BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.cdkey.hint")
                : BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.cdkey.hint.ready");

        // The binding label and its dot are shown only when a key is present.
        if (LfvCdKeyBindingLabel != null)
            LfvCdKeyBindingLabel.Visibility = cdKeyPresent ? Visibility.Visible : Visibility.Collapsed;
        if (DotLfvCdKeyBinding != null)
            DotLfvCdKeyBinding.Visibility = cdKeyPresent ? Visibility.Visible : Visibility.Collapsed;
        if (TxtLfvCdKeyBinding != null)
        {
            // The text stays visible in both branches. With a key it shows bound or not bound in
            // two colors; without a key it shows the ready status.
            if (cdKeyPresent)
            {
                TxtLfvCdKeyBinding.Visibility = Visibility.Visible;
                string statusColor = isBound ? "#4ADE80" : "#6B7280";
                try
                {
                    TxtLfvCdKeyBinding.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(statusColor));
                }
                catch { }
                TxtLfvCdKeyBinding.Text = isBound
                    ? BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.cdkey.binding.bound")
                    : BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.cdkey.binding.not_bound");
            }
            else
            {
                // 无 CDKey 时显示"就绪"状态（而不是隐藏）
                TxtLfvCdKeyBinding.Visibility = Visibility.Visible;
                try
                {
                    TxtLfvCdKeyBinding.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#4ADE80"));
                }
                catch { }
                TxtLfvCdKeyBinding.Text = BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.cdkey.status.ready");
            }
        }

        // DateTime.UtcNow.Date.AddDays(1) is midnight, so the HH:mm part is always "00:00" and the
        // message reads "00:00 UTC".
        if (TxtLfvCdKeyRateLimit != null)
            TxtLfvCdKeyRateLimit.Text = remaining > 0
                ? BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.cdkey.attempts_remaining", remaining)
                : BRINOTRO.TrayTool.I18n.L10n.T("settings.lfv.cdkey.rate_limited",
                    DateTime.UtcNow.Date.AddDays(1).ToString("HH:mm") + " UTC");
    }

    /// <summary>实时格式校验 + 认证按钮状态</summary>
    private void OnLfvCdKeyInputChanged(object sender, TextChangedEventArgs e)
    {
        // When either control is missing, the method returns before touching the border, the
        // placeholder or the result text.
        if (BtnLfvCdKeyVerify == null || LfvCdKeyInput == null)
            return;

        // The format is checked here only for the border. RefreshCdKeyButtonState repeats the
        // check for the button.
        bool hasText = LfvCdKeyInput.Text.Length > 0;
        bool isFormatValid = BRINOTRO.TrayTool.Auth.Lfv.LfvCdKeyVerifier.IsValidFormat(LfvCdKeyInput.Text);
        RefreshCdKeyButtonState();

        // 有输入且格式非法时显示红框
        SetInputBorderError(LfvCdKeyInput, hasText && !isFormatValid);

        // The placeholder is visible only while the box is empty.
        if (LfvCdKeyPlaceholder != null)
            LfvCdKeyPlaceholder.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;

        // Any earlier verification result is hidden as soon as the text changes, so it never sits
        // next to a different key.
        if (TxtLfvCdKeyResult != null)
            TxtLfvCdKeyResult.Visibility = Visibility.Collapsed;
    }

    /// <summary>根据开发模式/格式校验设置认证按钮状态</summary>
    private void RefreshCdKeyButtonState()
    {
        if (BtnLfvCdKeyVerify == null || LfvCdKeyInput == null)
            return;
        // Dev mode is read from the current config on every call, so toggling it takes effect at
        // the next refresh.
        bool isDevMode = ConfigurationManager.Instance.Current.General.IsDevMode;
        bool hasText = LfvCdKeyInput.Text.Length > 0;
        bool isFormatValid = BRINOTRO.TrayTool.Auth.Lfv.LfvCdKeyVerifier.IsValidFormat(LfvCdKeyInput.Text);
        // In dev mode any non-empty text enables the button; otherwise IsValidFormat must pass.
        // Empty text leaves the button disabled in both cases.
        bool enabled = isDevMode ? hasText : isFormatValid;
        BtnLfvCdKeyVerify.IsEnabled = enabled;
        // This is logged on every keystroke, because OnLfvCdKeyInputChanged calls this method each
        // time.
        BRINOTRO.TrayTool.Utils.Logger.Debug(
            $"[Settings/LFV/CDKey] 按钮状态刷新: isDevMode={isDevMode} hasText={hasText} valid={isFormatValid} → IsEnabled={enabled}",
            nameof(RefreshCdKeyButtonState));
    }

    // =====================================================================
    // Web 助手独立 Tab logic (激活/停用 + 状态刷新 + Cron 管理).
    //
    // 设计要点:
    //  - AppState 实时刷新(ActiveCronTasks 变化自动刷 UI)
    //  - 激活/停用委托 WebCompanionPluginAdapter
    // =====================================================================

    private void OnAppStateChanged_Assistant(object? sender, PropertyChangedEventArgs e)
    {
        // 仅在 Web 助手相关字段变化时刷 UI,避免每个 AppState 属性变化都跑
        switch (e.PropertyName)
        {
            // The listed property names fall through to the refresh. Any other property, or a null
            // name, returns without work.
            case nameof(AppState.McpFoxAvailable):
            case nameof(AppState.McpFoxVersion):
            case nameof(AppState.ActiveCronTasks):
            case nameof(AppState.TotalCronTaskCount):
            case nameof(AppState.WebCompanionEnabled):
            case nameof(AppState.IsChatWindowActive):
                break;
            default:
                return;
        }
        // The refresh is posted and not awaited, at Background priority. It runs on the UI thread
        // whichever thread raised PropertyChanged.
        Dispatcher.InvokeAsync(RefreshAssistantTab, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>刷新「Web 助手」Tab 的所有展示元素(基于 AppState 实时数据).</summary>
    private void RefreshAssistantTab()
    {
        // TabAssistant is checked first, so an unloaded tab gets no refresh and no log.
        if (TabAssistant == null) return;  // 节点未加载时不刷新
        BRINOTRO.TrayTool.Utils.Logger.Debug("[Settings/Assistant] RefreshAssistantTab 开始", nameof(RefreshAssistantTab));
        var state = AppState.Instance;
        var cfg = ConfigurationManager.Instance.Current.Agent;

        // This is checked after the start message, so while _suppressDirty is set only the start
        // message is logged and nothing is refreshed.
        if (_suppressDirty) return;
        // The three sections have separate try blocks, so a failure in one is logged and the later
        // sections still refresh.
        try
        {
            // 总开关
            if (AssistantEnabledToggle != null)
            {
                // The toggle mirrors the saved config, not AppState.
                AssistantEnabledToggle.IsChecked = cfg?.EnableWebCompanion ?? false;
            }

            // 状态提示
            string status = state.WebCompanionEnabled
                ? BRINOTRO.TrayTool.I18n.L10n.T("settings.assistant.status.enabled")
                : (cfg?.EnableWebCompanion == true)
                    ? BRINOTRO.TrayTool.I18n.L10n.T("settings.assistant.status.initializing")
                    : BRINOTRO.TrayTool.I18n.L10n.T("settings.assistant.status.disabled");
            // There are three states. Enabled when AppState reports it; initializing when the
            // config asks for it but AppState is not yet enabled; disabled otherwise.
            if (AssistantStatusHint != null) AssistantStatusHint.Text = status;
        }
        catch (Exception ex)
        {
            BRINOTRO.TrayTool.Utils.Logger.Warning($"[Settings/Assistant] 总开关刷新失败: {ex.Message}", nameof(RefreshAssistantTab));
        }

        try
        {
            // McpFOX 状态
            bool foxAvail = state.McpFoxAvailable;
            if (McpFoxDot != null)
            {
                McpFoxDot.Fill = new System.Windows.Media.SolidColorBrush(
                    foxAvail
                        ? System.Windows.Media.Color.FromRgb(0x0E, 0xA3, 0x45)
                        : System.Windows.Media.Color.FromRgb(0x60, 0x60, 0x70));
            }
            if (McpFoxStatusLabel != null)
            {
                // The version is prefixed with "v" and shown only while McpFOX is available.
                McpFoxStatusLabel.Text = foxAvail
                    ? BRINOTRO.TrayTool.I18n.L10n.T("settings.assistant.fox.title.versioned", "v" + state.McpFoxVersion)
                    : BRINOTRO.TrayTool.I18n.L10n.T("settings.assistant.fox.title");
            }
            if (McpFoxDetailLabel != null)
            {
                McpFoxDetailLabel.Text = foxAvail
                    ? BRINOTRO.TrayTool.I18n.L10n.T("settings.assistant.fox.connected")
                    : BRINOTRO.TrayTool.I18n.L10n.T("settings.assistant.fox.disconnected");
            }
        }
        catch (Exception ex)
        {
            BRINOTRO.TrayTool.Utils.Logger.Warning($"[Settings/Assistant] McpFOX 状态刷新失败: {ex.Message}", nameof(RefreshAssistantTab));
        }

        try
        {
            // Cron 任务列表
            var tasks = state.ActiveCronTasks;
            // The count label and the empty or non-empty choice use TotalCronTaskCount, while the
            // rows are built from ActiveCronTasks.
            int totalCount = state.TotalCronTaskCount;
            if (AssistantCronCountLabel != null)
            {
                AssistantCronCountLabel.Text = totalCount > 0
                    ? BRINOTRO.TrayTool.I18n.L10n.T("settings.assistant.cron.count", totalCount)
                    : BRINOTRO.TrayTool.I18n.L10n.T("settings.assistant.cron.none");
            }

            if (AssistantCronList != null)
            {
                // Clear also detaches AssistantCronEmptyText if it was in the list, which is why
                // the empty branch adds it back.
                AssistantCronList.Children.Clear();
                if (totalCount == 0)
                {
                    if (AssistantCronEmptyText != null)
                    {
                        AssistantCronEmptyText.Visibility = Visibility.Visible;
                        AssistantCronList.Children.Add(AssistantCronEmptyText);
                    }
                }
                else
                {
                    // With tasks present, the empty text is collapsed and is not re-added after
                    // the Clear.
                    if (AssistantCronEmptyText != null) AssistantCronEmptyText.Visibility = Visibility.Collapsed;
                    foreach (var task in tasks)
                    {
                        // Each task gets a freshly built row, replacing all rows from the previous
                        // refresh.
                        var row = BuildCronTaskRow(task);
                        AssistantCronList.Children.Add(row);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            BRINOTRO.TrayTool.Utils.Logger.Warning($"[Settings/Assistant] Cron 列表刷新失败: {ex.Message}", nameof(RefreshAssistantTab));
        }
        BRINOTRO.TrayTool.Utils.Logger.Debug("[Settings/Assistant] RefreshAssistantTab 完成", nameof(RefreshAssistantTab));
    }

    /// <summary>构建单个 Cron 任务行 (用 Grid 排版 + 「立即执行」按钮).</summary>
    private FrameworkElement BuildCronTaskRow(RpaCronTaskSummary task)
    {
        // Two columns: the star column holds the name and next run; the auto column fits the run
        // button.
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 左列:任务名 + 下次执行时间
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The dot fill follows IsActive, and the run button below uses the same flag for
        // IsEnabled.
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 6,
            Height = 6,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new System.Windows.Media.SolidColorBrush(
                task.IsActive
                    ? System.Windows.Media.Color.FromRgb(0x0E, 0xA3, 0x45)
                    : System.Windows.Media.Color.FromRgb(0x90, 0x90, 0x99))
        };
        var nameText = new System.Windows.Controls.TextBlock
        {
            Text = task.TaskName,
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xF0, 0xF0, 0xF5)),
            VerticalAlignment = VerticalAlignment.Center
        };
        nameRow.Children.Add(dot);
        nameRow.Children.Add(nameText);
        // The left margin of 12 equals the 6-unit dot plus its 6-unit right margin, so the
        // next-run text lines up under the task name.
        var subText = new System.Windows.Controls.TextBlock
        {
            Text = task.NextRunText,
            FontSize = 11,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x90, 0x90, 0x99)),
            Margin = new Thickness(12, 1, 0, 0)
        };
        info.Children.Add(nameRow);
        info.Children.Add(subText);
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        // 右列:「▶ 立即执行」按钮
        var runBtn = new System.Windows.Controls.Button
        {
            Content = "▶",
            FontSize = 10,
            Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "立即执行：" + task.TaskName,
            IsEnabled = task.IsActive
        };
        // Only the id string is captured by the click handler. The button is disabled for inactive
        // tasks, so only active ones can be triggered from here.
        string taskId = task.TaskId;
        runBtn.Click += (_, _) =>
        {
            BRINOTRO.TrayTool.Utils.Logger.Info($"[Settings/Assistant] 立即执行 Cron taskId={taskId}", nameof(BuildCronTaskRow));
            try
            {
                // The trigger is called synchronously inside the click handler on the UI thread.
                // Any exception is logged and the row is left unchanged.
                BRINOTRO.TrayTool.Bridge.BRINOTROBridge.Instance.TriggerCronTaskNow(taskId);
            }
            catch (Exception ex)
            {
                BRINOTRO.TrayTool.Utils.Logger.Warning($"[Settings/Assistant] TriggerCronTaskNow 失败: {ex.Message}", nameof(BuildCronTaskRow));
            }
        };
        Grid.SetColumn(runBtn, 1);
        grid.Children.Add(runBtn);
        return grid;
    }

    /// <summary>用户翻转「启用互动模式」开关 → 走统一路由到适配器激活/停用.</summary>
    private void AssistantEnabledToggle_Changed(object sender, RoutedEventArgs e)
    {
        // While _suppressDirty is set, toggle changes neither route to the adapter nor mark the
        // window dirty.
        if (_suppressDirty) return;  // 加载期间不触发
        bool enabled = AssistantEnabledToggle?.IsChecked ?? false;
        BRINOTRO.TrayTool.Utils.Logger.Info($"[Settings/Assistant] 总开关变更: {enabled}", nameof(AssistantEnabledToggle_Changed));
        // The task is started and not awaited, so the handler returns at once while activation or
        // deactivation runs on the thread pool. A failure is only logged and the toggle is not
        // reverted.
        System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                if (enabled)
                    await BRINOTRO.TrayTool.Plugins.WebCompanion.WebCompanionPluginAdapter.Instance
                        .ActivateAsync().ConfigureAwait(false);
                else
                    await BRINOTRO.TrayTool.Plugins.WebCompanion.WebCompanionPluginAdapter.Instance
                        .DeactivateAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                BRINOTRO.TrayTool.Utils.Logger.Warning($"[Settings/Assistant] 总开关路由到插件适配器失败: {ex.Message}", nameof(AssistantEnabledToggle_Changed));
            }
        });
        // _dirty is set right after scheduling, whatever the outcome of the adapter call.
        _dirty = true;
    }
}
