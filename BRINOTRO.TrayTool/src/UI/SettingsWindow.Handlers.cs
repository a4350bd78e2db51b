/*
 * Event handlers for the settings window. Most of them only raise one of three dirty flags
 * (_dirty, _gatewayDirty, _unityDirty), and they skip that while _suppressDirty is set so that
 * loading values into controls is not counted as an edit. The slow actions (the connection test,
 * the reconnect and the install) disable their button, do their work off the UI thread or await
 * it, and then restore the button on the success path, on the failure path, or in a finally block.
 * The install flow subscribes to the service's output event only for the length of one run.
 * Applying a resolution sends a preset and then waits for either an IPC ack or a 5-second
 * DispatcherTimer fallback, and whichever comes first re-enables the button.
 */
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Gateway;
using BRINOTRO.TrayTool.Hotkey;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.SpryClaw;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Transport;
using BRINOTRO.TrayTool.Utils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using InputKeys = System.Windows.Input.Key;
using MessageBox = System.Windows.MessageBox;
using SysColor = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
namespace BRINOTRO.TrayTool.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Runs a full connection test against the typed URL using a throwaway config. A blank URL, or
    /// a missing text box, returns before any UI changes. Otherwise the button stays disabled until
    /// one of the two dispatcher callbacks below re-enables it.
    /// </summary>
    private void OnSpryRunConnectionTest(object sender, RoutedEventArgs e)
    {
        var url = SpryTestWsUrlBox?.Text?.Trim();
        if (string.IsNullOrEmpty(url)) return;

        SpryRunTestBtn.IsEnabled = false;
        SpryTestResultText.Text = "测试中…";
        SpryTestResultText.Foreground = new SolidColorBrush(SysColor.FromRgb(0xE8, 0xA8, 0x27));
        // Hides the steps from the previous run while a new test is in progress.
        SpryTestStepsPanel.Visibility = Visibility.Collapsed;

        // This is a fire-and-forget pool-thread task, so every control access inside it must go
        // through Dispatcher.InvokeAsync.
        _ = Task.Run(async () =>
        {
            // 临时构造一个测试用 OcInstanceConfig
            var testConfig = new OcInstanceConfig
            {
                InstanceId = "test-quick",
                Label = "快速测试",
                WsUrl = url,
                ConnectionMode = OcConnectionMode.ActiveRemote,
                ConnectTimeoutSec = 10,
            };

            OcConnectionTestResult result;
            try
            {
                // ConfigureAwait(false) keeps the continuation off the UI thread, so the step view
                // models below are built on the pool thread before the UI is touched.
                result = await MultiOcManager.TestFullAsync(testConfig).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The exception path re-enables the button itself and returns, so the rendering
                // block below never runs with an unassigned result.
                await Dispatcher.InvokeAsync(() =>
                {
                    SpryTestResultText.Text = "测试异常: " + ex.Message;
                    SpryTestResultText.Foreground = new SolidColorBrush(SysColor.FromRgb(0xE8, 0x5C, 0x5C));
                    SpryRunTestBtn.IsEnabled = true;
                });
                return;
            }

            // The steps are projected into view models before dispatching, so the UI callback only
            // has to assign ItemsSource.
            var stepVms = result.Steps.Select(s => new OcTestStepVm(s)).ToList();

            await Dispatcher.InvokeAsync(() =>
            {
                // AllPassed chooses the success text. Otherwise ErrorSummary is shown after a
                // cross mark.
                if (result.AllPassed)
                {
                    SpryTestResultText.Text = "✓ 全部通过";
                    SpryTestResultText.Foreground = new SolidColorBrush(SysColor.FromRgb(0x5C, 0xE6, 0x92));
                }
                else
                {
                    SpryTestResultText.Text = "✕ " + result.ErrorSummary;
                    SpryTestResultText.Foreground = new SolidColorBrush(SysColor.FromRgb(0xE8, 0x5C, 0x5C));
                }

                SpryTestStepsPanel.ItemsSource = stepVms;
                SpryTestStepsPanel.Visibility = Visibility.Visible;
                SpryRunTestBtn.IsEnabled = true;
            });
        });
    }

    /// <summary>
    /// Disables the reconnect button and, on a pool thread, restarts the orchestrator, waits 1.5 s,
    /// and then refreshes the token status. Failures are only logged and are not shown in the
    /// window.
    /// </summary>
    private void OnSpryReconnect(object sender, RoutedEventArgs e)
    {
        SpryReconnectBtn.IsEnabled = false;
        _ = Task.Run(async () =>
        {
            try
            {
                await SpryClawXOrchestrator.Instance.RestartAsync().ConfigureAwait(false);
                Logger.Info("[Settings] SpryClawX 内核重连请求已发送。", "OnSpryReconnect");
                // 等待 1.5 秒后刷新令牌状态
                await Task.Delay(1500).ConfigureAwait(false);
                await RefreshSpryTokenStatusAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Logger.Error($"[Settings] SpryClawX 重连失败: {ex.Message}", "OnSpryReconnect");
            }
            finally
            {
                // This runs in finally, so the button comes back even when RestartAsync or the
                // status refresh throws.
                await Dispatcher.InvokeAsync(() => SpryReconnectBtn.IsEnabled = true);
            }
        });
    }

    private void SpryRouteLogToggle_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a bool?, so comparing it with true maps both unchecked and null to false.
        // The value takes effect at once and does not mark the window dirty.
        AppState.Instance.CanvasRouteLogEnabled = SpryRouteLogToggle.IsChecked == true;
    }

    // ==================== 关于页构建时间辅助 ====================

    /// <summary>读取当前 exe 的最后写入时间（与发布包时间戳一致）。</summary>
    private static string GetBuildTimestamp()
    {
        try
        {
            // Uses the last write time, in local time, of the executing assembly's file, formatted
            // to the minute on a 24-hour clock. Any exception falls back to the localized
            // "unknown" text.
            var exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            var ts = File.GetLastWriteTime(exePath);
            return ts.ToString("yyyy-MM-dd HH:mm");
        }
        catch
        {
            return L10n.T("common.unknown");
        }
    }

    /// <summary>
    /// Counts a prompt as the default when it is null or whitespace, or when its trimmed text
    /// equals the trimmed default prompt of any of the three languages. For example, a default
    /// saved under en-US is still recognised after switching to ja-JP. Empty defaults are skipped.
    /// </summary>
    private static bool IsDefaultSystemPrompt(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return true;
        foreach (var lang in new[] { "zh-CN", "en-US", "ja-JP" })
        {
            var def = L10n.TLang(lang, "settings.gateway.prompt.default");
            if (!string.IsNullOrEmpty(def) && text.Trim() == def.Trim())
                return true;
        }
        return false;
    }

    // ==================== Gateway 状态实时刷新 ====================

    private void RefreshGatewayStatusUI(GatewayStatusPayload status)
    {
        // 颜色和文字映射
        var (dotColor, statusText) = status.State switch
        {
            "Connected"  => ("#4DCA65", L10n.T("gateway.status.connected",  status.Backend, status.Model)),
            "Streaming"  => ("#38B2F5", L10n.T("gateway.status.streaming",  status.Backend, status.Model)),
            "Connecting" => ("#F5A623", L10n.T("gateway.status.connecting")),
            "Fallback"   => ("#F5A623", L10n.T("gateway.status.fallback",   status.Backend)),
            "Error"      => ("#E74C3C", L10n.T("gateway.status.error",      status.ErrorMsg)),
            _            => ("#607080", L10n.T("gateway.status.disconnected")),
        };
        // The state string is matched case-sensitively, and any other value, including null, falls
        // to the disconnected branch. The same brush colours both the dot and the text.
        var brush = new SolidColorBrush((SysColor)ColorConverter.ConvertFromString(dotColor));
        GatewayDot.Fill               = brush;
        GatewayStatusText.Text        = statusText;
        GatewayStatusText.Foreground  = brush;
        // The latency is shown only when it is positive. F0 rounds it, so 123.6 becomes "124 ms".
        // Zero or a negative value clears the label.
        GatewayLatencyText.Text       = status.LatencyMs > 0 ? $"{status.LatencyMs:F0} ms" : string.Empty;
    }

    // ==================== 语言切换（即时生效）====================

    private void OnLangChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The guard means that loading settings into the combo neither switches the language nor
        // marks the window dirty.
        if (_suppressDirty) return;
        // The switch applies immediately. _dirty is set even when the selected item has no string
        // Tag.
        if (LangCombo.SelectedItem is ComboBoxItem item && item.Tag is string lang)
            LocalizationManager.Instance.SwitchLanguage(lang);
        _dirty = true;
    }

    // ==================== UI 详细程度切换（三档 Simple / Professional / Connect）====================

    private void OnUiModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressDirty) return;
        // The null-conditional covers events that fire before the control exists. An item that is
        // not a ComboBoxItem with a string Tag is ignored without marking dirty.
        if (UiModeCombo?.SelectedItem is not ComboBoxItem item || item.Tag is not string tag) return;
        var mode = UiModeState.ParseOrDefault(tag);
        // The mode is applied at once through UiModeState.Set, and its description is refreshed
        // before any save happens.
        UiModeState.Set(mode);
        RefreshUiModeDescription(mode);
        _dirty = true;
    }

    private void RefreshUiModeDescription(UiMode mode)
    {
        if (UiModeDesc == null) return;
        // Any UiMode value not listed shows the Professional description.
        UiModeDesc.Text = mode switch
        {
            UiMode.Simple       => L10n.T("settings.uimode.desc.simple"),
            UiMode.Professional => L10n.T("settings.uimode.desc.professional"),
            UiMode.Connect      => L10n.T("settings.uimode.desc.connect"),
            _                   => L10n.T("settings.uimode.desc.professional"),
        };
    }

    /// <summary>
    /// There are two overloads because routed events such as Click or Checked and SelectionChanged
    /// have different argument types. Both only set _dirty when not suppressed.
    /// </summary>
    private void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressDirty) return;
        _dirty = true;
    }

    private void OnSettingChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressDirty) return;
        _dirty = true;
    }

    /// <summary>总开关（HotkeysEnabled）切换时，刷新所有快捷键输入框的启用状态。</summary>
    private void OnHotkeysEnabledChanged(object sender, RoutedEventArgs e)
    {
        // The return comes before RefreshHotkeyBoxStates, so while _suppressDirty is set the box
        // enablement is not refreshed from this handler either.
        if (_suppressDirty) return;
        RefreshHotkeyBoxStates();
        _dirty = true;
    }

    /// <summary>
    /// 快捷键输入框获得焦点时自动全选，方便用户直接按键覆盖原有快捷键。
    /// </summary>
    private void OnHotkeyBoxGotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
            tb.SelectAll();
    }

    /// <summary>
    /// 在快捷键输入框中按键时，将其转成 "Modifier+Key" 格式，强制用户使用至少两键组合。
    /// 单独按下修饰键时忽略。
    /// 输入完成后自动触发 dirty 标记以激活保存按钮。
    /// </summary>
    private void OnHotkeyBoxKeyDown(object sender, KeyEventArgs e)
    {
        // 屏蔽系统对输入框的默认字符插入（如按字母就插入字母）
        e.Handled = true;

        // 按住 Alt 时实际按键在 SystemKey 中
        var key = e.Key == InputKeys.System ? e.SystemKey : e.Key;

        // 忽略修饰键本身（单独按下 Win/Shift/Ctrl/Alt 时不处理）
        if (key is InputKeys.LWin or InputKeys.RWin
            or InputKeys.LeftShift or InputKeys.RightShift
            or InputKeys.LeftCtrl or InputKeys.RightCtrl
            or InputKeys.LeftAlt or InputKeys.RightAlt
            or InputKeys.System)
            return;

        // Modifiers are collected first and the main key last, so the joined text always has
        // modifiers before the key.
        var parts = new List<string>();

        // 按固定顺序收集修饰键：Win -> Alt -> Ctrl -> Shift（与 HotkeyConfig.ParseModifiers 保持一致）
        if ((Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Windows) != 0) parts.Add("Win");
        if ((Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Alt) != 0)     parts.Add("Alt");
        if ((Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0) parts.Add("Ctrl");
        if ((Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Shift) != 0)   parts.Add("Shift");

        // 只记录字母、数字以及 F1-F12 功能键，并统一转大写
        var keyName = key is >= InputKeys.D0 and <= InputKeys.D9 ? (key - InputKeys.D0).ToString()
            : key is >= InputKeys.NumPad0 and <= InputKeys.NumPad9 ? (key - InputKeys.NumPad0).ToString()
            : key.ToString().ToUpper();
        // The top-row digits and the numpad digits both map to "0"–"9", so D5 and NumPad5 both
        // give "5". Other keys use their uppercased enum name and are kept only if that name is a
        // single letter or digit, or if the key is F1–F12. For example, Space gives "SPACE" and is
        // dropped.
        if ((keyName.Length == 1 && char.IsLetterOrDigit(keyName[0])) || (key >= InputKeys.F1 && key <= InputKeys.F12))
        {
            parts.Add(keyName);
        }

        // 强制至少两键：单键无效，不响应也不触发 dirty（用户可继续按）
        if (parts.Count < 2) return;

        // For example, holding Win and Alt and pressing F5 writes "Win+Alt+F5" and marks _dirty.
        if (sender is TextBox tb)
        {
            tb.Text = string.Join("+", parts);
            _dirty = true;
        }
    }

    /// <summary>
    /// The label is updated before the suppress guard, so it also follows values set during
    /// loading. The int cast truncates, so 3.7 is shown as "3".
    /// </summary>
    private void OnMaxRestartChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // 更新滑块右侧标签显示
        if (MaxRestartLabel != null)
            MaxRestartLabel.Text = ((int)e.NewValue).ToString();
        if (_suppressDirty) return;
        _dirty = true;
    }

    // ==================== 浏览按钮 ====================

    private void OnBrowseUnity(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title  = L10n.T("dialog.browse_unity.title"),
            Filter = L10n.T("dialog.browse_unity.filter")
        };

        // ShowDialog returns bool?, so only an explicit true (OK) applies the chosen file.
        if (dlg.ShowDialog(this) == true)
        {
            UnityPathBox.Text = dlg.FileName;
            _dirty = true;
        }
    }

    // ==================== OpenClaw 浏览 / 路径提示 ====================

    private void OnBrowseOpenClawPath(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title  = L10n.T("dialog.browse_openclaw.title"),
            Filter = L10n.T("dialog.browse_openclaw.filter")
        };

        if (dlg.ShowDialog(this) != true)
            return;

        // Stores the folder that contains the chosen file, not the file itself. If
        // GetDirectoryName returns null, the full file name is used instead. This marks
        // _gatewayDirty, not _dirty.
        var path = Path.GetDirectoryName(dlg.FileName) ?? dlg.FileName;
        OpenClawPathBox.Text = path;
        RefreshOpenClawPathHint(path);
        _gatewayDirty = true;
    }

    /// <summary>根据路径文本框内容刷新下方提示标签（绿=有效 / 橙=无效 / 灰=为空）。</summary>
    private void RefreshOpenClawPathHint(string path)
    {
        // Returns early if the hint control does not exist yet, so the method can be called before
        // the window is fully built.
        if (OpenClawPathHint == null) return;

        if (string.IsNullOrWhiteSpace(path))
        {
            OpenClawPathHint.Text       = L10n.T("settings.gateway.path.empty_hint");
            OpenClawPathHint.Foreground = new SolidColorBrush(
                (SysColor)ColorConverter.ConvertFromString("#607080"));
            return;
        }

        // The path can be a .json file used as-is, or a folder combined with openclaw.json. For
        // example, "tools\oc" is checked as "tools\oc\openclaw.json".
        var candidate   = path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                          ? path : Path.Combine(path, "openclaw.json");
        // Only the file's existence is checked, not its content.
        bool exists     = File.Exists(candidate);

        OpenClawPathHint.Text       = exists
            ? L10n.T("settings.gateway.path.found")
            : L10n.T("settings.gateway.path.not_found");
        OpenClawPathHint.Foreground = new SolidColorBrush(
            (SysColor)ColorConverter.ConvertFromString(exists ? "#4DCA65" : "#F5A623"));
    }

    // ==================== OpenClaw 一键安装 ====================

    /// <summary>
    /// "安装 OpenClaw"按钮点击：
    /// 1. 禁用按钮避免并发
    /// 2. 订阅 InstallOutput 事件 -> 追加输出到 InstallOutputBox
    /// 3. 调用 OpenClawInstallService.RunInstallAsync
    /// 4. 成功后重新读取配置 + 刷新路径提示 + 按 OpenClawPath 回填路径框
    /// 5. 任何异常 Logger.Exception + UI 状态提示
    /// </summary>
    private async void OnInstallOpenClaw(object sender, RoutedEventArgs e)
    {
        Logger.Info("[Settings] 用户触发 OpenClaw 一键安装", "OnInstallOpenClaw");

        // Uses the service's own state to refuse a second run while one is active.
        if (OpenClawInstallService.Instance.State == InstallState.Running)
        {
            Logger.Warning("[Settings] 安装已在进行中，忽略重复点击", "OnInstallOpenClaw");
            return;
        }

        // 进入安装态：禁用安装按钮、显示取消按钮与输出滚动区
        InstallOcButton.IsEnabled      = false;
        CancelInstallButton.IsEnabled  = true;
        CancelInstallButton.Visibility = Visibility.Visible;
        InstallOutputScroll.Visibility = Visibility.Visible;
        InstallStatusHint.Visibility   = Visibility.Collapsed;
        InstallOutputBox.Text          = "";
        UpdateInstallStatusHint(L10n.T("settings.gateway.install.running"), "#A0C8E8");

        // Subscribing before the install starts means early output is captured. The finally block
        // unsubscribes, so handlers do not pile up across runs.
        OpenClawInstallService.Instance.InstallOutput += OnOcInstallOutput;

        try
        {
            var cfg = ConfigurationManager.Instance.Current;
            // This is an async void handler, so the awaits resume on the WPF UI context and the
            // controls below can be set directly.
            bool ok = await OpenClawInstallService.Instance.RunInstallAsync(cfg, "", false, false);

            if (ok)
            {
                Logger.Info("[Settings] OpenClaw 安装成功，刷新路径提示", "OnInstallOpenClaw");
                UpdateInstallStatusHint(L10n.T("settings.gateway.install.success"), "#4DCA65");

                // 重新读取配置，刷新 OpenClawPath + 下方提示
                var updated = ConfigurationManager.Instance.Current;
                RefreshOpenClawPathHint(updated.Gateway.OpenClawPath);
                if (!string.IsNullOrEmpty(updated.Gateway.OpenClawPath))
                    OpenClawPathBox.Text = updated.Gateway.OpenClawPath;
            }
            else
            {
                // The exit code is optional. Without one, codeStr stays empty. With one, it is
                // appended in parentheses after the localized label.
                var exitCode = OpenClawInstallService.Instance.LastExitCode;
                var codeStr  = exitCode.HasValue
                    ? $" ({L10n.T("settings.gateway.install.exit_code")}{exitCode})"
                    : "";
                Logger.Warning($"[Settings] OpenClaw 安装失败{codeStr}", "OnInstallOpenClaw");
                UpdateInstallStatusHint(L10n.T("settings.gateway.install.failed", codeStr), "#F5A623");
            }
        }
        catch (Exception ex)
        {
            // Catching here keeps exceptions out of the async void handler and shows them in the
            // status hint.
            Logger.Exception(ex, "[Settings] OnInstallOpenClaw 异常", "OnInstallOpenClaw");
            UpdateInstallStatusHint(L10n.T("settings.gateway.install.error", ex.Message), "#E05050");
        }
        finally
        {
            // Restores the idle layout on every path. CancelInstallButton.IsEnabled is reset at
            // the start of the next run.
            OpenClawInstallService.Instance.InstallOutput -= OnOcInstallOutput;
            InstallOcButton.IsEnabled      = true;
            CancelInstallButton.Visibility = Visibility.Collapsed;
            InstallStatusHint.Visibility   = Visibility.Visible;
        }
    }

    /// <summary>
    /// "取消安装"按钮点击：打断后台安装流程。
    /// </summary>
    private void OnCancelInstall(object sender, RoutedEventArgs e)
    {
        Logger.Info("[Settings] 用户请求取消 OpenClaw 安装", "OnCancelInstall");
        // Only signals the service to cancel. The running install's finally block restores the
        // buttons, and disabling Cancel here stops repeated clicks.
        OpenClawInstallService.Instance.Cancel();
        CancelInstallButton.IsEnabled = false;
    }

    /// <summary>
    /// The text and visibility are set before the colour, so a hex string that cannot be parsed
    /// leaves the message visible with its previous brush.
    /// </summary>
    private void UpdateInstallStatusHint(string text, string hexColor)
    {
        if (InstallStatusHint == null) return;
        InstallStatusHint.Text       = text;
        InstallStatusHint.Visibility = Visibility.Visible;
        try
        {
            InstallStatusHint.Foreground =
                new SolidColorBrush((SysColor)ColorConverter.ConvertFromString(hexColor));
        }
        catch
        {
            // 颜色解析失败不致命，保持原色
        }
    }

    // ==================== 配置模板预设 ====================

    private async void OnApplyTemplate(object sender, RoutedEventArgs e)
    {
        // The property pattern requires a Button whose Tag is a string preset id. Anything else is
        // ignored.
        if (sender is not Button { Tag: string presetId }) return;

        // The confirm dialog shows the button's caption, or the preset id when the caption is
        // null.
        var presetName = (sender as Button)?.Content?.ToString() ?? presetId;
        var confirm = MessageBox.Show(
            L10n.T("dialog.template.confirm", presetName),
            L10n.T("dialog.template.title"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            // After the template is applied, the General tab is reloaded with _suppressDirty set,
            // so filling the controls does not mark the window dirty.
            await ConfigurationManager.Instance.ApplyTemplateAsync(presetId);
            // 重新加载配置到 UI
            _suppressDirty = true;
            LoadGeneralTab();
            _suppressDirty = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(L10n.T("dialog.template.error", ex.Message),
                            L10n.T("dialog.template.error_title"),
                            MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ==================== Unity 标签页事件 ====================

    private void OnUnitySettingChanged(object sender, RoutedEventArgs e)
    {
        // The separate overloads cover routed and SelectionChanged events. They set _unityDirty,
        // which is tracked apart from _dirty.
        if (_suppressDirty) return;
        _unityDirty = true;
    }

    private void OnUnitySettingChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressDirty) return;
        _unityDirty = true;
    }

    /// <summary>透明度滑块数值变化时更新右侧百分比标签并标记 Unity Profile dirty。</summary>
    private void OnOpacityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label is updated before the guard, so it also matches values set during loading.
        if (OpacityLabel != null)
            OpacityLabel.Text = FormatPercent(e.NewValue);
        if (_suppressDirty) return;
        _unityDirty = true;
    }

    /// <summary>界面缩放滑块变更：更新尾缀标签，_suppressDirty 时不标记 dirty。</summary>
    private void OnFontScaleChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // F2 gives two decimals, for example 1.25×.
        if (FontScaleLabel != null)
            FontScaleLabel.Text = $"{e.NewValue:F2}×";
        if (_suppressDirty) return;
        _unityDirty = true;
    }

    /// <summary>
    /// 全局穿透开关状态变化：联动提示卡片、预设按钮加粗、dirty 标记。
    /// </summary>
    private void OnGlobalClickThroughChanged(object sender, RoutedEventArgs e)
    {
        // The card and the highlight refresh even while suppressed, so programmatic toggles keep
        // the visuals in sync.
        var isOn = GlobalClickThroughToggle.IsChecked == true;
        RefreshClickThroughInfoCard(isOn);
        RefreshClickThroughPresetHighlight(isOn);
        if (_suppressDirty) return;
        _unityDirty = true;
    }

    /// <summary>
    /// 穿透预设按钮点击：置位 _suppressDirty 防递归，置位开关后恢复。
    /// 除 "display" 外的预设均关闭全局穿透。
    /// </summary>
    private void OnClickThroughPreset(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string presetTag }) return;

        // Setting IsChecked below can raise the toggle's change handlers. With the flag set, those
        // handlers skip dirty marking, and the single _unityDirty assignment after the finally
        // records the change.
        _suppressDirty = true;
        try
        {
            // Only the "display" tag turns global click-through on. Every other tag, including
            // unknown ones, turns it off.
            var globalOn = presetTag == "display";
            GlobalClickThroughToggle.IsChecked = globalOn;
            RefreshClickThroughInfoCard(globalOn);
            RefreshClickThroughPresetHighlight(globalOn);
        }
        finally
        {
            _suppressDirty = false;
        }
        _unityDirty = true;
    }

    /// <summary>刷新穿透提示卡片显隐（按 globalOn）。</summary>
    private void RefreshClickThroughInfoCard(bool isOn)
    {
        if (ClickThroughInfoCard != null)
            ClickThroughInfoCard.Visibility = isOn ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// 高亮预设按钮：当前预设视觉加粗（不实时识别自定义）。
    /// </summary>
    private void RefreshClickThroughPresetHighlight(bool globalClickThroughOn)
    {
        // Display is bold when global is on and Work is bold when it is off, while Interact is
        // never bold. So after the "interact" preset, the Work button is the one highlighted.
        if (ClickThroughPresetDisplayBtn != null)
            ClickThroughPresetDisplayBtn.FontWeight = globalClickThroughOn ? FontWeights.Bold : FontWeights.Normal;
        if (ClickThroughPresetWorkBtn != null)
            ClickThroughPresetWorkBtn.FontWeight = !globalClickThroughOn ? FontWeights.Bold : FontWeights.Normal;
        if (ClickThroughPresetInteractBtn != null)
            ClickThroughPresetInteractBtn.FontWeight = FontWeights.Normal;
    }

    // ==================== 分辨率解锁标签页事件 ====================

    /// <summary>
    /// 预设下拉框选中项变更。
    /// 仅作为联动回调，不直接触发 dirty 标记（预设是动作 ComboBox）。
    /// <para>
    /// 选中状态由 <c>OnApplyResolution</c> 直接读取 <c>SelectedItem</c>，
    /// 无需维护额外私有字段。
    /// </para>
    /// </summary>
    private void OnResolutionPresetSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // ComboBox 本身已维护 SelectedItem 状态，无需额外 dirty 标记。
    }

    /// <summary>
    /// "应用"按钮点击：
    /// 1. 读取当前选中预设中的 Index
    /// 2. 在 <see cref="Constants.ResolutionPresets"/> 中按 Index 查找对应条目
    /// 3. IPC 未连接时显示提示并返回
    /// 4. 禁用按钮（防重复触发），显示"应用中…"
    /// 5. 通过 <see cref="UnitySettingsBridge.PushResolutionPreset"/> 发送预设
    /// 6. 启动 5 秒兜底定时器；ACK 事件由 <see cref="OnResolutionAck"/> 驱动
    /// </summary>
    private void OnApplyResolution(object sender, RoutedEventArgs e)
    {
        // The selected item's Tag must be a string that parses as an int. Otherwise the "no
        // preset" status is shown.
        if (ResolutionPresetCombo.SelectedItem is not ComboBoxItem { Tag: string tagStr } item
            || !int.TryParse(tagStr, out var presetIndex))
        {
            ResolutionStatusText.Text       = L10n.T("resolution.status.no_preset");
            ResolutionStatusRow.Visibility  = Visibility.Visible;
            return;
        }

        // The Tag holds a preset's Index value, not its array position, so the entry is looked up
        // by matching Index.
        var entryIdx = Array.FindIndex(Constants.ResolutionPresets, p => p.Index == presetIndex);
        if (entryIdx < 0)
        {
            ResolutionStatusText.Text      = L10n.T("resolution.status.not_found", presetIndex);
            ResolutionStatusRow.Visibility = Visibility.Visible;
            return;
        }

        var entry = Constants.ResolutionPresets[entryIdx];

        // IPC 未连接时显示提示并返回
        if (IpcClient.Instance.State != IpcConnectionState.Connected)
        {
            ResolutionStatusText.Text       = L10n.T("resolution.status.no_ipc");
            // Clears any font-scale text left over from an earlier ack.
            ResolutionFontScaleLabel.Text   = string.Empty;
            ResolutionStatusRow.Visibility  = Visibility.Visible;
            return;
        }

        // 进入应用态：禁用按钮
        ResolutionApplyBtn.IsEnabled   = false;
        ResolutionStatusText.Text      = L10n.T("resolution.status.applying", entry.Label);
        ResolutionFontScaleLabel.Text  = string.Empty;
        ResolutionStatusRow.Visibility = Visibility.Visible;

        // 发送预设
        UnitySettingsBridge.Instance.PushResolutionPreset(entry);
        // The preset is always pushed, but the cohort sync service is notified only when the index
        // differs from AppState's current one.
        if (AppState.Instance.ResolutionPresetIndex != entry.Index)
            BRINOTRO.TrayTool.TTNet.Sync.TTNetCohortParamSyncService.Instance.NotifyResolutionChanged(entry.Index);

        // 超时兜底：5 秒内未收到 ACK 则恢复按钮，不阻塞 UI
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(5_000)
        };
        // The tick stops the timer first, so it fires once. It acts only if the button is still
        // disabled, meaning no ack has re-enabled it yet.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!ResolutionApplyBtn.IsEnabled)
            {
                // ACK 未到，恢复按钮并给出已发送字样（用户仍可再次点击）
                ResolutionApplyBtn.IsEnabled     = true;
                ResolutionStatusText.Text        = L10n.T("resolution.status.sent");
                ResolutionFontScaleLabel.Text    = string.Empty;
            }
        };
        timer.Start();
        // Stored so that OnResolutionAck can stop this timer.
        _resolutionPendingTimer = timer;
    }

    /// <summary>
    /// IPC ACK 回包：恢复按钮、更新 UI 反馈。
    /// 内部 InvokeAsync 切回 UI 线程操作控件。
    /// </summary>
    private void OnResolutionAck(object? sender, ResolutionAckPayload ack)
    {
        // 确保在 UI 线程操作控件
        Dispatcher.InvokeAsync(() =>
        {
            // The ack may arrive on a non-UI thread, hence the dispatcher. Stopping and clearing
            // the timer keeps the fallback from overwriting the ack's text.
            _resolutionPendingTimer?.Stop();
            _resolutionPendingTimer = null;

            ResolutionApplyBtn.IsEnabled = true;

            if (ack.Ok)
            {
                ResolutionStatusText.Text =
                    L10n.T("resolution.status.ok", ack.Label, ack.Width, ack.Height);
                // F3 shows three decimals, for example 0.875.
                ResolutionFontScaleLabel.Text =
                    L10n.T("resolution.fontscale", ack.FontScale.ToString("F3"));
            }
            else
            {
                ResolutionStatusText.Text     = L10n.T("resolution.status.fail", ack.Message);
                ResolutionFontScaleLabel.Text = string.Empty;
            }

            ResolutionStatusRow.Visibility = Visibility.Visible;
        });
    }
}
