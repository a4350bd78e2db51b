/*
 * Manages the developer-mode, ClawX and SpryClawX sections of the settings window. Each tab has a
 * Load method that copies configuration into controls and a Collect method that writes control
 * values back into the TrayConfig it is given; master toggles enable or disable the dependent
 * controls. Developer mode is unlocked by comparing the SHA-256 hex of the typed code with
 * DevCodeHash, saved through ConfigurationManager.UpdateAsync, and then shown in tab visibility
 * and a rebuilt tray menu. Bridge restarts, token saves and OC connection tests run on Task.Run
 * and return to the UI thread through Dispatcher.InvokeAsync before touching controls.
 */
using System;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.I18n;
using System.Runtime;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.Tray;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI;

public partial class SettingsWindow : Window
{
    // ==================================================================
    // 高级选项 Tab — Dev Code 开发者权限管理
    // ==================================================================

    private void RefreshDevModeUi(bool isDevMode)
    {
        // Both branches set the same controls, so the result depends only on isDevMode. In dev
        // mode the code box is cleared and disabled because relocking needs no code; off mode
        // re-enables the box but keeps any text already typed.
        if (isDevMode)
        {
            DevModeStatusLabel.Text        = L10n.T("settings.advanced.devmode.status.on");
            DevModeStatusHint.Text         = L10n.T("settings.advanced.devmode.hint.on");
            DevModeBadge.Background        = new SolidColorBrush(Color.FromRgb(30, 58, 30));
            DevModeBadgeText.Text          = L10n.T("settings.advanced.devmode.badge.dev");
            DevModeBadgeText.Foreground    = new SolidColorBrush(Color.FromRgb(92, 230, 146));
            DevModeToggleBtn.Content       = L10n.T("settings.advanced.devmode.btn.lock");
            DevCodeInputBox.Password       = string.Empty;
            DevCodeInputBox.IsEnabled      = false;
        }
        else
        {
            DevModeStatusLabel.Text        = L10n.T("settings.advanced.devmode.status.off");
            DevModeStatusHint.Text         = L10n.T("settings.advanced.devmode.hint.off");
            DevModeBadge.Background        = new SolidColorBrush(Color.FromRgb(30, 42, 30));
            DevModeBadgeText.Text          = L10n.T("settings.advanced.devmode.badge.prod");
            DevModeBadgeText.Foreground    = new SolidColorBrush(Color.FromRgb(90, 138, 90));
            DevModeToggleBtn.Content       = L10n.T("settings.advanced.devmode.btn.unlock");
            DevCodeInputBox.IsEnabled      = true;
        }

        // 开发者标签页 + ClawX 标签页 + SpryClawX 标签页：dev mode 或 LFV 解锁后可见
        TabClawX.Visibility      = isDevMode ? Visibility.Visible : Visibility.Collapsed;
        TabSpryClawX.Visibility  = isDevMode ? Visibility.Visible : Visibility.Collapsed;
        // Unlike the ClawX and SpryClawX tabs, the LFV tab stays visible after relocking if
        // AppState.Instance.LfvTabUnlocked is set, so turning dev mode off does not always hide
        // it.
        TabLfv.Visibility        = (isDevMode || AppState.Instance.LfvTabUnlocked)
                                   ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The button is usable when dev mode is already on, since relocking needs no code, or when at
    /// least one character is typed. Whitespace-only input still enables it and is rejected later
    /// in OnDevModeToggle.
    /// </summary>
    private void OnDevCodeChanged(object sender, RoutedEventArgs e)
    {
        var isDevMode = ConfigurationManager.Instance.Current.General.IsDevMode;
        DevModeToggleBtn.IsEnabled =
            isDevMode || DevCodeInputBox.Password.Length > 0;
    }

    /// <summary>
    /// The lock-or-unlock choice comes from the persisted IsDevMode flag, not from the UI. Each
    /// path awaits the config update before refreshing the tab and rebuilding the tray menu, so
    /// both happen only after the new value is written.
    /// </summary>
    private async void OnDevModeToggle(object sender, RoutedEventArgs e)
    {
        var currentConfig = ConfigurationManager.Instance.Current;

        if (currentConfig.General.IsDevMode)
        {
            // ── 当前已开启 → 关闭（无需密码）──
            await ConfigurationManager.Instance.UpdateAsync(c => c.General.IsDevMode = false);
            Logger.Info("[Settings] 开发者模式已撤销", nameof(OnDevModeToggle));
            ShowDevMsg(L10n.T("settings.advanced.devmode.msg.locked"), isError: false);
            RefreshDevModeUi(false);
            // 立刻重建托盘菜单，去掉开发者选项
            TrayIconManager.Instance.RebuildContextMenu();
        }
        else
        {
            // ── 当前未开启 → 验证密码后解锁 ──
            var input = DevCodeInputBox.Password;
            // Empty or whitespace-only input is refused before hashing, with an error message and
            // no log entry.
            if (string.IsNullOrWhiteSpace(input))
            {
                ShowDevMsg(L10n.T("settings.advanced.devmode.msg.empty"), isError: true);
                return;
            }

            // 比对输入的 SHA-256 与 DevCodeHash（忽略大小写）
            var inputHash = ComputeSha256Hex(input);
            // OrdinalIgnoreCase accepts DevCodeHash in either hex case, while ComputeSha256Hex
            // always returns lowercase. The input is hashed exactly as typed, so leading or
            // trailing spaces produce a different hash and fail.
            var match = string.Equals(inputHash, DevCodeHash,
                                      StringComparison.OrdinalIgnoreCase);

            if (!match)
            {
                Logger.Warning("[Settings] Dev Code 验证失败（密码错误）", nameof(OnDevModeToggle));
                ShowDevMsg(L10n.T("settings.advanced.devmode.msg.wrong"), isError: true);
                // A wrong code clears the box but leaves it enabled, so the user can retry at
                // once. The config is not touched.
                DevCodeInputBox.Password = string.Empty;
                return;
            }

            // 密码正确 → 持久化到配置文件
            await ConfigurationManager.Instance.UpdateAsync(c => c.General.IsDevMode = true);
            Logger.Info("[Settings] 开发者模式已解锁并持久化", nameof(OnDevModeToggle));
            ShowDevMsg(L10n.T("settings.advanced.devmode.msg.unlocked"), isError: false);
            RefreshDevModeUi(true);
            // 立刻重建托盘菜单，让开发者选项入口出现
            TrayIconManager.Instance.RebuildContextMenu();
        }
    }

    /// <summary>
    /// Shows the text in red for errors or green otherwise, then collapses it 2.5 seconds later.
    /// Because the method is async void, callers continue immediately and never wait for the hide.
    /// The hide sits in an empty catch, so any exception raised then is swallowed.
    /// </summary>
    private async void ShowDevMsg(string msg, bool isError)
    {
        DevModeMsg.Text       = msg;
        DevModeMsg.Foreground = new SolidColorBrush(isError
            ? Color.FromRgb(252, 165, 165)
            : Color.FromRgb(92, 230, 146));
        DevModeMsg.Visibility = Visibility.Visible;
        await Task.Delay(2500);
        try { DevModeMsg.Visibility = Visibility.Collapsed; } catch { }
    }

    private static string ComputeSha256Hex(string input)
    {
        // The UTF-8 bytes of the input hash to 32 bytes. Convert.ToHexString turns these into 64
        // uppercase hex characters, which are then lowercased.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    // ==================================================================
    // ClawX Tab 加载 / 收集
    // ==================================================================

    private void LoadClawXTab()
    {
        // A null Clawx section falls back to a new ClawxConfig, so the tab shows that type's
        // defaults instead of throwing.
        var c = ConfigurationManager.Instance.Current.Clawx ?? new ClawxConfig();

        ClawXEnabledToggle.IsChecked         = c.Enabled;
        ClawXExePathBox.Text                 = c.ExePath;
        ClawXAutoLaunchToggle.IsChecked      = c.AutoLaunchWithTrayTool;
        ClawXCloseWithToggle.IsChecked       = c.CloseWithTrayTool;
        ClawXBridgePortBox.Text              = c.BridgePort.ToString();
        SelectComboByTag(ClawXDeepLinkCombo, c.DeepLinkOnOpen);
        ClawXToastToggle.IsChecked           = c.ShowToastOnMessage;
        ClawXChatUiToggle.IsChecked          = c.EnableClawChatUi;

        // 根据主开关状态禁用/启用其余控件
        SetClawXControlsEnabled(c.Enabled);

        // 加载状态显示
        RefreshClawXBridgeStatus();
    }

    private void SetClawXControlsEnabled(bool enabled)
    {
        ClawXExePathBox.IsEnabled      = enabled;
        ClawXExeBrowseBtn.IsEnabled    = enabled;
        ClawXAutoLaunchToggle.IsEnabled = enabled;
        ClawXCloseWithToggle.IsEnabled  = enabled;
        ClawXBridgePortBox.IsEnabled    = enabled;
        ClawXReconnectBtn.IsEnabled     = enabled;
        ClawXDeepLinkCombo.IsEnabled    = enabled;
        ClawXToastToggle.IsEnabled      = enabled;
        ClawXChatUiToggle.IsEnabled     = enabled;
    }

    private void RefreshClawXBridgeStatus()
    {
        try
        {
            var status = AppState.Instance.ClawXStatus;
            // The port only feeds the displayed address; when the Clawx section is null, 18789 is
            // used.
            var port   = ConfigurationManager.Instance.Current.Clawx?.BridgePort ?? 18789;
            // Only Connected and BridgeConnected count as healthy and turn the text green. Every
            // other status, including values that reach the switch's default arm, is grey.
            var isOk   = status is Bridge.ClawX.ClawXStatus.Connected
                                or Bridge.ClawX.ClawXStatus.BridgeConnected;

            // The discard arm covers any status not listed and shows it as not connected.
            ClawXBridgeStatusText.Text = status switch
            {
                Bridge.ClawX.ClawXStatus.Connected      => $"已连接  ws://127.0.0.1:{port}",
                Bridge.ClawX.ClawXStatus.BridgeConnected => $"Bridge 已连接  ws://127.0.0.1:{port}",
                Bridge.ClawX.ClawXStatus.Connecting      => "连接中…",
                Bridge.ClawX.ClawXStatus.Reconnecting    => "重新连接中…",
                Bridge.ClawX.ClawXStatus.Starting        => "ClawX 启动中…",
                Bridge.ClawX.ClawXStatus.Error           => "连接失败",
                Bridge.ClawX.ClawXStatus.NotInstalled    => "未安装（路径探测失败）",
                Bridge.ClawX.ClawXStatus.NotRunning      => "未运行",
                _                                         => "未连接",
            };
            ClawXBridgeStatusText.Foreground = isOk
                ? new SolidColorBrush(Color.FromRgb(92, 230, 146))   // 绿色
                : new SolidColorBrush(Color.FromRgb(154, 160, 166));  // 灰色
        }
        catch
        {
            // An exception while reading status only replaces the text; the foreground keeps its
            // previous colour.
            ClawXBridgeStatusText.Text = "状态未知";
        }
    }

    /// <summary>主开关切换时：联动禁用/启用子控件。</summary>
    private void OnClawXMasterToggle(object sender, RoutedEventArgs e)
    {
        // IsChecked is a bool?, so comparing with true treats the null (indeterminate) state as
        // off.
        var enabled = ClawXEnabledToggle.IsChecked == true;
        SetClawXControlsEnabled(enabled);
        OnSettingChanged(sender, e);
    }

    /// <summary>打开文件浏览器选择 ClawX.exe 路径。</summary>
    private void OnClawXExeBrowse(object sender, RoutedEventArgs e)
    {
        // The start folder is the directory of the typed path. If the path has no directory part,
        // GetDirectoryName gives an empty string, and a null result is turned into empty too. With
        // the box empty, Program Files is used.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title      = "选择 ClawX 可执行文件",
            Filter     = "可执行文件 (*.exe)|*.exe|所有文件 (*.*)|*.*",
            CheckFileExists = true,
            CheckPathExists = true,
            // 若当前路径已有值则将初始目录跳到该路径所在文件夹
            InitialDirectory = !string.IsNullOrEmpty(ClawXExePathBox.Text)
                ? System.IO.Path.GetDirectoryName(ClawXExePathBox.Text) ?? string.Empty
                : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };
        if (dlg.ShowDialog(this) == true)
        {
            ClawXExePathBox.Text = dlg.FileName;
            // This handler sets _dirty directly rather than calling OnSettingChanged. The chosen
            // path reaches the config only when CollectClawXSettings runs.
            _dirty = true;
        }
    }

    /// <summary>重连按钮：重启 Bridge Server，触发重新连接 ClawX。</summary>
    private void OnClawXReconnect(object sender, RoutedEventArgs e)
    {
        // The button is disabled at once and re-enabled in the finally block on the UI thread. A
        // second click therefore cannot start another restart while one is running. The work runs
        // on a thread-pool thread so the window stays responsive.
        ClawXReconnectBtn.IsEnabled = false;
        Task.Run(async () =>
        {
            try
            {
                // The port comes from the saved config, not the text box, so an unsaved port edit
                // takes effect only after saving and reconnecting again.
                var port = ConfigurationManager.Instance.Current.Clawx?.BridgePort ?? 18789;
                await Bridge.ClawX.ClawXBridge.Instance.StopAsync();
                await Task.Delay(300);
                await Bridge.ClawX.ClawXBridge.Instance.StartAsync(port);
                Logger.Info($"[Settings] ClawX Bridge 重连请求已发送  port={port}", nameof(OnClawXReconnect));
                // 给状态刷新留一点时间
                await Task.Delay(1000);
                // The status is re-read about one second after start. If the bridge has not
                // settled by then, the label shows an intermediate state such as connecting.
                await Dispatcher.InvokeAsync(RefreshClawXBridgeStatus);
            }
            catch (Exception ex)
            {
                // A failed stop or start is only logged; the status label is not updated in this
                // path.
                Logger.Warning($"[Settings] ClawX 重连失败: {ex.Message}", nameof(OnClawXReconnect));
            }
            finally
            {
                await Dispatcher.InvokeAsync(() => ClawXReconnectBtn.IsEnabled = true,
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        });
    }

    /// <summary>从界面收集 ClawX 配置并写回 cfg。</summary>
    private void CollectClawXSettings(TrayConfig cfg)
    {
        // Creates the section if it is missing, so every assignment below has a target.
        cfg.Clawx            ??= new ClawxConfig();
        cfg.Clawx.Enabled                = ClawXEnabledToggle.IsChecked == true;
        cfg.Clawx.ExePath                = ClawXExePathBox.Text.Trim();
        cfg.Clawx.AutoLaunchWithTrayTool = ClawXAutoLaunchToggle.IsChecked == true;
        cfg.Clawx.CloseWithTrayTool      = ClawXCloseWithToggle.IsChecked  == true;

        // The port must parse and lie within 1024–65535. For example, "8080" is stored and the
        // border is cleared. With "80" or "abc", BridgePort keeps its previous value, such as
        // 18789, and only a warning is logged.
        if (int.TryParse(ClawXBridgePortBox.Text, out var port) && port is >= 1024 and <= 65535)
        {
            cfg.Clawx.BridgePort = port;
            ClawXBridgePortBox.BorderBrush = null;
        }
        else
        {
            Logger.Warning(
                $"[Settings] ClawX Bridge 端口值无效（输入：'{ClawXBridgePortBox.Text}'），已保留原端口 {cfg.Clawx.BridgePort}",
                nameof(CollectClawXSettings));
        }

        // DeepLink 语言
        if (ClawXDeepLinkCombo.SelectedItem is ComboBoxItem dlItem &&
            dlItem.Tag is string dlLang)
        {
            // If nothing is selected or the Tag is not a string, the previous DeepLinkOnOpen is
            // kept.
            cfg.Clawx.DeepLinkOnOpen = dlLang;
        }

        cfg.Clawx.ShowToastOnMessage = ClawXToastToggle.IsChecked  == true;
        cfg.Clawx.EnableClawChatUi   = ClawXChatUiToggle.IsChecked == true;
    }

    /// <summary>端口输入框内容变化时验证输入。</summary>
    private void OnClawXBridgePortChanged(object sender, TextChangedEventArgs e)
    {
        // 视觉反馈：合法显示中性色，非法显示红边
        var isValid = int.TryParse(ClawXBridgePortBox.Text, out var p)
                      && p >= 1024 && p <= 65535;
        // Uses the same 1024–65535 range as CollectClawXSettings. A valid value sets the border
        // brush to null; an invalid one sets it to red.
        ClawXBridgePortBox.BorderBrush = isValid
            ? null
            : new SolidColorBrush(Color.FromRgb(248, 113, 113)); // 红色

        // The window is marked changed even for invalid input; such a value is later dropped by
        // CollectClawXSettings.
        OnSettingChanged(sender, e);
    }

    // ==================================================================
    // SpryClawX Tab
    // ==================================================================

    private void LoadSpryClawXTab()
    {
        var cfg = ConfigurationManager.Instance.Current.SpryClawX ?? new SpryClawXConfig();

        SpryEnabledToggle.IsChecked       = cfg.Enabled;
        SpryAutoConnectToggle.IsChecked   = cfg.AutoConnect;
        SpryOcWsUrlBox.Text               = cfg.OcWsUrl;
        SpryEnableAiToggle.IsChecked      = cfg.EnableAiAdapter;
        SpryEnableSkillToggle.IsChecked   = cfg.EnableSkillAdapter;
        SpryChannelPollBox.Text           = cfg.ChannelPollIntervalSec.ToString();
        SpryRpcTimeoutBox.Text            = cfg.RpcTimeoutSec.ToString();
        SelectComboByTag(SpryLogLevelCombo, cfg.LogLevel);
        SpryTraceRpcToggle.IsChecked      = cfg.TraceRpcMessages;
        // The route-log toggle reads AppState rather than the SpryClawX config, and
        // CollectSpryClawXSettings does not write it back.
        SpryRouteLogToggle.IsChecked      = AppState.Instance.CanvasRouteLogEnabled;

        // Token 状态（异步加载，不阻塞 UI）
        _ = Task.Run(async () => await RefreshSpryTokenStatusAsync());

        // Controls are enabled or disabled from the saved Enabled flag; the token status fills in
        // later from the background task.
        SetSpryControlsEnabled(cfg.Enabled);
    }

    private void CollectSpryClawXSettings(TrayConfig cfg)
    {
        cfg.SpryClawX ??= new SpryClawXConfig();

        cfg.SpryClawX.Enabled             = SpryEnabledToggle.IsChecked == true;
        cfg.SpryClawX.AutoConnect         = SpryAutoConnectToggle.IsChecked == true;
        cfg.SpryClawX.OcWsUrl             = SpryOcWsUrlBox.Text.Trim();
        cfg.SpryClawX.EnableAiAdapter     = SpryEnableAiToggle.IsChecked == true;
        cfg.SpryClawX.EnableSkillAdapter  = SpryEnableSkillToggle.IsChecked == true;
        cfg.SpryClawX.TraceRpcMessages    = SpryTraceRpcToggle.IsChecked == true;

        // Non-numbers, or values below 5 for polling and below 3 for the RPC timeout, keep the
        // previous setting without any log entry. For example, a timeout of "2" leaves
        // RpcTimeoutSec unchanged.
        if (int.TryParse(SpryChannelPollBox.Text, out var poll) && poll >= 5)
            cfg.SpryClawX.ChannelPollIntervalSec = poll;
        if (int.TryParse(SpryRpcTimeoutBox.Text, out var timeout) && timeout >= 3)
            cfg.SpryClawX.RpcTimeoutSec = timeout;

        // The log level is taken from the selected item's Tag; with no string tag the old level
        // stays.
        if (SpryLogLevelCombo.SelectedItem is ComboBoxItem item && item.Tag is string level)
            cfg.SpryClawX.LogLevel = level;
    }

    private void SetSpryControlsEnabled(bool enabled)
    {
        SpryAutoConnectToggle.IsEnabled  = enabled;
        SpryOcWsUrlBox.IsEnabled         = enabled;
        SpryTokenBox.IsEnabled           = enabled;
        SprySaveTokenBtn.IsEnabled       = enabled;
        SpryEnableAiToggle.IsEnabled     = enabled;
        SpryEnableSkillToggle.IsEnabled  = enabled;
        SpryChannelPollBox.IsEnabled     = enabled;
        SpryRpcTimeoutBox.IsEnabled      = enabled;
        SpryLogLevelCombo.IsEnabled      = enabled;
        SpryTraceRpcToggle.IsEnabled     = enabled;
        SpryRouteLogToggle.IsEnabled     = true; // 路线日志开关始终可操作
        SpryReconnectBtn.IsEnabled       = enabled;
    }

    /// <summary>
    /// May run off the UI thread. It awaits the token metadata, builds the text and colour locally,
    /// and only the final assignment to controls goes through the Dispatcher.
    /// </summary>
    private async Task RefreshSpryTokenStatusAsync()
    {
        var meta = await SpryClaw.Auth.OCAuthManager.Instance.GetTokenMetaAsync();
        var spryStatus = AppState.Instance.SpryClawXStatus;
        // Only the Connected status counts. Any other state with a stored token is shown in grey.
        bool isConnected = spryStatus == SpryClaw.Orchestration.SpryClawXStatus.Connected;

        string text;
        var color = Color.FromRgb(0x9a, 0xa0, 0xa6); // 默认灰
        if (meta == null)
        {
            text = L10n.T("settings.spryclaw.token.status.none");
        }
        else
        {
            // The connected label is localized, while any other state is shown as the raw enum
            // name.
            var stateLabel = isConnected
                ? L10n.T("diag.i.status.connected")
                : spryStatus.ToString();
            // The issue time is converted from UTC to local time and formatted to the minute
            // before being passed into the localized template.
            text = L10n.T("settings.spryclaw.token.status.ok",
                stateLabel,
                meta.IssuedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
            color = isConnected
                ? Color.FromRgb(0x5c, 0xe6, 0x92) // 绿色 = 实际已建立连接
                : Color.FromRgb(0x9a, 0xa0, 0xa6); // 灰色 = 有 Token 但连接已断开
        }

        await Dispatcher.InvokeAsync(() =>
        {
            SpryTokenStatusText.Text       = text;
            SpryTokenStatusText.Foreground = new SolidColorBrush(color);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void OnSpryMasterToggle(object sender, RoutedEventArgs e)
    {
        var enabled = SpryEnabledToggle.IsChecked == true;
        SetSpryControlsEnabled(enabled);
        OnSettingChanged(sender, e);
    }

    private void OnSpryTokenChanged(object sender, RoutedEventArgs e)
    {
        // Any non-empty password enables saving. Whitespace-only input is then ignored silently by
        // OnSprySaveToken.
        SprySaveTokenBtn.IsEnabled = SpryTokenBox.Password.Length > 0;
    }

    private void OnSprySaveToken(object sender, RoutedEventArgs e)
    {
        var token = SpryTokenBox.Password;
        if (string.IsNullOrWhiteSpace(token)) return;
        // The button stays disabled while the token is saved on a background thread.
        SprySaveTokenBtn.IsEnabled = false;
        _ = Task.Run(async () =>
        {
            await SpryClaw.Auth.OCAuthManager.Instance.SavePrimaryTokenAsync(token);
            // The box is cleared and the button re-enabled before the status refresh, which reads
            // the newly saved metadata.
            await Dispatcher.InvokeAsync(() =>
            {
                SpryTokenBox.Password      = string.Empty;
                SprySaveTokenBtn.IsEnabled = true;
            });
            await RefreshSpryTokenStatusAsync();
            Logger.Info("[Settings] SpryClawX Token 已保存", nameof(OnSprySaveToken));
        });
    }

    // ──────────────────────────────────────────────────────────────────
    // 多 OC 实例管理
    // ──────────────────────────────────────────────────────────────────

    /// <summary>刷新主界面上展示的多 OC 实例摘要行。</summary>
    private void RefreshOcInstancesSummary()
    {
        try
        {
            var mgr = SpryClaw.MultiOc.MultiOcManager.Instance;
            // For example, 3 additional instances with 1 connected gives "3 个附加实例 · 1 已连接". A
            // total of 0 shows the primary-only text whatever the connected count is.
            int total = mgr.AdditionalCount;
            int connected = mgr.GetAll().Count(c =>
                c.Status == SpryClaw.MultiOc.OcConnectionStatus.Connected);

            string text = total == 0
                ? "无附加 OC 实例（仅主实例）"
                : $"{total} 个附加实例 · {connected} 已连接";

            // The summary control is found by name, so if no TextBlock with that name exists,
            // nothing is updated and no error is raised.
            if (FindName("SpryOcInstanceSummaryText") is System.Windows.Controls.TextBlock tb)
                tb.Text = text;
        }
        catch { /* 静默降级 */ }
    }

    /// <summary>异步测试指定配置的 OC 实例连接，并更新 UI 标签。</summary>
    private void TestOcInstanceConnection(
        SpryClaw.MultiOc.OcInstanceConfig config,
        System.Windows.Controls.TextBlock? resultLabel)
    {
        // A null label is allowed: the test still runs and is logged, but no UI is changed.
        if (resultLabel != null)
        {
            resultLabel.Text       = "测试中...";
            resultLabel.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xe8, 0xa8, 0x27));
        }

        _ = Task.Run(async () =>
        {
            // ConfigureAwait(false) keeps the continuation on the thread pool. UI changes are
            // marshalled explicitly below.
            var (success, latency, errMsg) = await
                BRINOTRO.TrayTool.SpryClaw.MultiOc.MultiOcManager.Instance
                    .TestConnectionAsync(config).ConfigureAwait(false);

            string text;
            System.Windows.Media.Color color;
            if (success)
            {
                text  = $"连接成功 ({latency}ms)";
                color = System.Windows.Media.Color.FromRgb(0x5c, 0xe6, 0x92);
            }
            else
            {
                text  = $"连接失败: {errMsg}";
                color = System.Windows.Media.Color.FromRgb(0xe8, 0x5c, 0x5c);
            }

            await Dispatcher.InvokeAsync(() =>
            {
                if (resultLabel != null)
                {
                    resultLabel.Text       = text;
                    resultLabel.Foreground = new System.Windows.Media.SolidColorBrush(color);
                }
            }, System.Windows.Threading.DispatcherPriority.Background);

            // The log entry is written after the label update has been queued, and it includes the
            // latency or error text.
            Utils.Logger.Info($"[Settings] OC 实例连接测试 [{config.Label}]: " +
                (success ? $"成功 {latency}ms" : $"失败 {errMsg}"),
                nameof(TestOcInstanceConnection));
        });
    }

    /// <summary>添加远程 OC 实例。</summary>
    private void OnSpryAddRemoteOc(object sender, RoutedEventArgs e)
    {
        var dialog = new OcRemoteInstanceDialog(null, this);
        // The instance is added only when the dialog returns true and produced a Result.
        // Cancelling adds nothing.
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            _ = Task.Run(async () =>
            {
                await SpryClaw.MultiOc.MultiOcManager.Instance.AddRemoteInstanceAsync(dialog.Result);
                // The summary is refreshed on the UI thread only after the add has completed.
                await Dispatcher.InvokeAsync(RefreshOcInstancesSummary);
            });
        }
    }
}
