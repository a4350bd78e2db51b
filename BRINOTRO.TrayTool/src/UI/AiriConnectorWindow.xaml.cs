/*
 * Settings window for the airi connector. On load it copies the saved airi config section into the
 * controls, subscribes to the connector's status events and shows the current status. Save turns
 * the controls back into a new AiriConfig, writes it through ConfigurationManager and then hands
 * it to the connector, which connects or disconnects according to Enabled. Test and auto-detect
 * probe the entered address without saving anything. The _isClosed flag is shared by every event
 * handler and async continuation, so none of them touches controls once closing has begun.
 */
using System;
using System.Windows;
using System.Windows.Media;
using BRINOTRO.TrayTool.Connectors;
using BRINOTRO.TrayTool.Connectors.Airi;
using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.UI
{
    public sealed partial class AiriConnectorWindow : Window
    {
        /// <summary>
        /// Status palette used by RefreshStatusDot. RefreshTokenStatus reuses ColorReady and
        /// ColorDisabled for its hint text, so changing them recolours both.
        /// </summary>
        private static readonly Color ColorReady      = Color.FromRgb(61, 214, 140);
        private static readonly Color ColorActive     = Color.FromRgb(123, 104, 238);
        private static readonly Color ColorConnecting = Color.FromRgb(240, 160, 32);
        private static readonly Color ColorError      = Color.FromRgb(224, 82, 82);
        private static readonly Color ColorDisabled   = Color.FromRgb(90, 90, 106);

        /// <summary>
        /// May stay null. The header then shows the Disabled state, and saving only persists the
        /// config without applying it to any connection.
        /// </summary>
        private AiriConnector? _connector;
        /// <summary>
        /// Volatile because OnConnectorStatusChanged can run on whatever thread raises
        /// StatusChanged, while the flag is set on the UI thread in Window_Closing.
        /// </summary>
        private volatile bool _isClosed;

        public AiriConnectorWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must be called before the window loads: the StatusChanged subscription happens only in
        /// Window_Loaded. A connector set later is still read by RefreshStatusDot and save, but the
        /// header won't update live.
        /// </summary>
        public void SetConnector(AiriConnector connector)
        {
            _connector = connector;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_connector != null)
            {
                // Paired with the unsubscribe in Window_Closing, so the connector stops calling
                // into this window after it closes.
                _connector.StatusChanged += OnConnectorStatusChanged;
            }

            ReadConfigToUi();
            RefreshStatusDot();

            // 首次打开（未启用）显示欢迎横幅
            var cfg = ConfigurationManager.Instance.Current.Connectors?.Airi;
            // The intro banner shows when the airi section is missing or disabled.
            // SaveAndApplyAsync hides it after a successful save.
            if (cfg == null || !cfg.Enabled)
            {
                BannerIntro.Visibility = Visibility.Visible;
            }

            Utils.Logger.Debug("[AiriConnectorWindow] 已打开", source: "Window_Loaded");
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The flag is set before unsubscribing, so a status callback already in flight, or a
            // pending test or detect continuation, sees it and leaves the controls alone.
            _isClosed = true;
            if (_connector != null)
            {
                _connector.StatusChanged -= OnConnectorStatusChanged;
            }
            Utils.Logger.Debug("[AiriConnectorWindow] 已关闭", source: "Window_Closing");
        }

        /// <summary>
        /// The status argument is ignored. RefreshStatusDot reads _connector.Status again when the
        /// dispatched call runs, so several quick events all show the latest state.
        /// </summary>
        private void OnConnectorStatusChanged(ConnectorStatus status)
        {
            if (_isClosed)
                return;

            // Marshals to the UI thread because the event may be raised elsewhere. The flag is
            // checked again inside, because the window can close between queueing and running.
            Dispatcher.InvokeAsync(() =>
            {
                if (_isClosed)
                    return;
                RefreshStatusDot();
            });
        }

        // ========== UI ↔ Config 双向映射 ==========

        private void ReadConfigToUi()
        {
            // With no saved section, the controls show AiriConfig.Default() values, and nothing is
            // written until Save.
            var cfg = ConfigurationManager.Instance.Current.Connectors?.Airi ?? AiriConfig.Default();

            ToggleEnabled.IsChecked = cfg.Enabled;
            TxtBaseUrl.Text = cfg.BaseUrl;
            TxtPreferredChatId.Text = cfg.PreferredChatId ?? string.Empty;
            ChkUseAiriAsBackend.IsChecked = cfg.UseAiriAsAiBackend;
            ChkEnableAvatarControl.IsChecked = cfg.EnableAvatarControl;
            ChkEnableTaskEvents.IsChecked = cfg.EnableTaskEvents;
            ChkEnableAudio.IsChecked = cfg.EnableAudioOutput;
            ChkEnableMultiDevice.IsChecked = cfg.EnableMultiDeviceSync;

            // Any auth mode other than EmailPassword or TokenAuth falls through to the None radio.
            if (cfg.AuthMode == AiriAuthMode.EmailPassword)
                RadioAuthEmail.IsChecked = true;
            else if (cfg.AuthMode == AiriAuthMode.TokenAuth)
                RadioAuthToken.IsChecked = true;
            else
                RadioAuthNone.IsChecked = true;

            // Set as a complementary pair: every mode except FullServer selects the runtime radio,
            // which ReadUiToConfig then reads back as DesktopRuntime.
            RadioBackendRuntime.IsChecked = cfg.BackendMode != AiriBackendMode.FullServer;
            RadioBackendServer.IsChecked = cfg.BackendMode == AiriBackendMode.FullServer;

            TxtEmail.Text = cfg.Email ?? string.Empty;
            // 密码框不回填（安全），仅靠 EncryptedPassword 判断是否已存在
            // Token 同理：直接 Token 不回填，仅 JWT 缓存状态提示
            RefreshTokenStatus(cfg);

            // Uses the BaseUrl and backend radio just filled in, so the WebSocket preview matches
            // the loaded config.
            RefreshResolvedWsUrl();
        }

        /// <summary>
        /// Builds a fresh AiriConfig instead of editing the saved one. Any property not assigned
        /// below gets whatever the AiriConfig initializer gives it, so a new bound or preserved
        /// field must be added here to survive a save.
        /// </summary>
        private AiriConfig ReadUiToConfig()
        {
            var existing = ConfigurationManager.Instance.Current.Connectors?.Airi
                           ?? AiriConfig.Default();

            // Checked in order Email, then Token, so if no radio is checked the mode becomes None.
            var authMode = RadioAuthEmail.IsChecked == true ? AiriAuthMode.EmailPassword
                         : RadioAuthToken.IsChecked == true ? AiriAuthMode.TokenAuth
                         : AiriAuthMode.None;

            var backendMode = RadioBackendServer.IsChecked == true
                              ? AiriBackendMode.FullServer
                              : AiriBackendMode.DesktopRuntime;

            var cfg = new AiriConfig
            {
                Enabled              = ToggleEnabled.IsChecked == true,
                BaseUrl              = TxtBaseUrl.Text.Trim().TrimEnd('/'),
                BackendMode          = backendMode,
                AuthMode             = authMode,
                Email                = TxtEmail.Text.Trim(),
                UseAiriAsAiBackend   = ChkUseAiriAsBackend.IsChecked == true,
                PreferredChatId      = string.IsNullOrWhiteSpace(TxtPreferredChatId.Text)
                                       ? null : TxtPreferredChatId.Text.Trim(),
                EnableAvatarControl  = ChkEnableAvatarControl.IsChecked == true,
                EnableTaskEvents     = ChkEnableTaskEvents.IsChecked == true,
                EnableAudioOutput    = ChkEnableAudio.IsChecked == true,
                EnableMultiDeviceSync= ChkEnableMultiDevice.IsChecked == true,
                // Advanced 字段保留现有值
                EmotionMode          = existing.EmotionMode,
                PluginId             = existing.PluginId,
                PluginName           = existing.PluginName,
                HeartbeatIntervalSec = existing.HeartbeatIntervalSec,
                ConnectTimeoutMs     = existing.ConnectTimeoutMs,
                ReconnectMaxDelaySec = existing.ReconnectMaxDelaySec,
                WsEndpointOverride   = existing.WsEndpointOverride,
            };

            // 密码：仅当用户输入了新密码时才重加密，否则保留旧密文
            string newPassword = TxtPassword.Password;
            // The password box is never filled on load, so an empty box means "unchanged" and the
            // old ciphertext is kept. A typed password is encrypted whichever auth mode is
            // selected.
            if (!string.IsNullOrEmpty(newPassword))
            {
                cfg.EncryptedPassword = Connectors.Airi.AiriConfig.EncryptSecret(newPassword);
                Utils.Logger.Debug("[AiriConnectorWindow] 新密码已加密存储",
                    source: "ReadUiToConfig");
            }
            else
            {
                cfg.EncryptedPassword = existing.EncryptedPassword;
            }

            // 直接 Token：仅 TokenAuth 模式且填了新 Token 时才重加密，否则保留旧密文
            if (authMode == AiriAuthMode.TokenAuth)
            {
                string newDirectToken = TxtDirectToken.Password;
                if (!string.IsNullOrEmpty(newDirectToken))
                {
                    // EncryptedToken also holds the cached JWT from email login (see
                    // RefreshTokenStatus), so a newly typed direct token replaces any cached JWT.
                    cfg.EncryptedToken = Connectors.Airi.AiriConfig.EncryptSecret(newDirectToken);
                    Utils.Logger.Debug("[AiriConnectorWindow] 直接 Token 已加密存储",
                        source: "ReadUiToConfig");
                }
                else
                {
                    // Same rule as the password: an empty token box keeps the stored ciphertext.
                    cfg.EncryptedToken = existing.EncryptedToken;
                }
            }
            else
            {
                // 非 TokenAuth 模式保留现有 JWT 缓存（EmailPassword 模式的缓存）
                cfg.EncryptedToken = existing.EncryptedToken;
            }

            return cfg;
        }

        // ========== 状态刷新 ==========

        private void RefreshStatusDot()
        {
            // A null connector counts as Disabled, so the header reads "not enabled".
            var status = _connector?.Status ?? ConnectorStatus.Disabled;

            Color color;
            // Deconstructed from the switch tuple. The discard arm covers Disabled and any other
            // status value with the grey colour.
            string label;
            (color, label) = status switch
            {
                ConnectorStatus.Ready      => (ColorReady,      "已就绪"),
                ConnectorStatus.Active     => (ColorActive,     "活跃中"),
                ConnectorStatus.Connecting => (ColorConnecting, "连接中…"),
                ConnectorStatus.Error      => (ColorError,      "连接失败"),
                _                          => (ColorDisabled,   "未启用"),
            };

            DotStatusBrush.Color = color;
            TxtHeaderStatus.Text = label;
            // A fresh brush on every refresh, so the label text takes the same colour as the dot.
            TxtHeaderStatus.Foreground = new System.Windows.Media.SolidColorBrush(color);

            // 错误时显示详情
            if (status == ConnectorStatus.Error && !string.IsNullOrEmpty(_connector?.LastError))
            {
                // Replaces the plain "connection failed" label with the connector's error text,
                // only when Status is Error and LastError is non-empty.
                TxtHeaderStatus.Text = $"连接失败: {_connector.LastError}";
            }
        }

        /// <summary>
        /// Works from the config passed in, not the controls, so it reflects stored state. It runs
        /// on load and after a successful save, not when the auth radios change.
        /// </summary>
        private void RefreshTokenStatus(AiriConfig cfg)
        {
            // Cleared first, so with auth mode None the hint stays empty and keeps its previous
            // colour.
            TxtTokenStatus.Text = string.Empty;

            if (cfg.AuthMode == AiriAuthMode.TokenAuth)
            {
                if (!string.IsNullOrEmpty(cfg.EncryptedToken))
                {
                    TxtTokenStatus.Text = "✓ 已存储 Token（DPAPI 加密）";
                    TxtTokenStatus.Foreground = new System.Windows.Media.SolidColorBrush(ColorReady);
                }
                else
                {
                    TxtTokenStatus.Text = "请输入 airi AUTHENTICATION_TOKEN";
                    TxtTokenStatus.Foreground = new System.Windows.Media.SolidColorBrush(ColorDisabled);
                }
            }
            else if (cfg.AuthMode == AiriAuthMode.EmailPassword)
            {
                if (!string.IsNullOrEmpty(cfg.EncryptedToken))
                {
                    TxtTokenStatus.Text = "✓ 已缓存 JWT Token（免重新登录）";
                    TxtTokenStatus.Foreground = new System.Windows.Media.SolidColorBrush(ColorReady);
                }
                else
                {
                    TxtTokenStatus.Text = "尚未缓存 Token，保存后首次连接时自动登录";
                    TxtTokenStatus.Foreground = new System.Windows.Media.SolidColorBrush(ColorDisabled);
                }
            }
        }

        private void RefreshResolvedWsUrl()
        {
            // The same trim and slash removal as ReadUiToConfig, so the preview is built from the
            // value that will be saved.
            string raw = TxtBaseUrl.Text.Trim().TrimEnd('/');
            if (string.IsNullOrEmpty(raw))
            {
                TxtResolvedWsUrl.Text = "—";
                return;
            }

            bool isServerMode = RadioBackendServer.IsChecked == true;
            string wsPath = isServerMode ? "/ws/chat" : "/ws";

            string wsUrl;
            if (raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                wsUrl = raw.Replace("https://", "wss://") + wsPath;
            else if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                wsUrl = raw.Replace("http://", "ws://") + wsPath;
            else
                wsUrl = "ws://localhost:6121" + wsPath;

            TxtResolvedWsUrl.Text = wsUrl;
        }

        /// <summary>
        /// One banner for both test and auto-detect results. The success flag picks the green or
        /// red set of background, border and text colours, and the banner is always made visible.
        /// </summary>
        private void ShowTestResult(string message, bool success)
        {
            TxtTestResult.Text = message;
            BannerTestResult.Background = new System.Windows.Media.SolidColorBrush(
                success ? System.Windows.Media.Color.FromRgb(26, 46, 26)
                        : System.Windows.Media.Color.FromRgb(42, 24, 24));
            BannerTestResult.BorderBrush = new System.Windows.Media.SolidColorBrush(
                success ? System.Windows.Media.Color.FromRgb(46, 110, 46)
                        : System.Windows.Media.Color.FromRgb(139, 46, 46));
            TxtTestResult.Foreground = new System.Windows.Media.SolidColorBrush(
                success ? System.Windows.Media.Color.FromRgb(61, 214, 140)
                        : System.Windows.Media.Color.FromRgb(224, 112, 112));
            BannerTestResult.Visibility = Visibility.Visible;
        }

        // ========== 控件事件 ==========

        private void ToggleEnabled_Changed(object sender, RoutedEventArgs e)
        {
            // 取消启用时隐藏「一键启用」横幅
            if (ToggleEnabled.IsChecked != true)
            {
                // Only hides the banner here. BtnTest_Click is the only place that shows it.
                BannerQuickEnable.Visibility = Visibility.Collapsed;
            }
        }

        private void RadioAuth_Changed(object sender, RoutedEventArgs e)
        {
            // Each panel follows its own radio, so with None both the token and credential panels
            // are collapsed.
            PanelAuthToken.Visibility = RadioAuthToken.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
            PanelAuthCredentials.Visibility = RadioAuthEmail.IsChecked == true
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RadioBackend_Changed(object sender, RoutedEventArgs e)
        {
            // Backend mode changes the WebSocket path, so the preview is rebuilt. An earlier test
            // result and the quick-enable offer no longer apply, so both banners are hidden.
            RefreshResolvedWsUrl();
            BannerTestResult.Visibility = Visibility.Collapsed;
            BannerQuickEnable.Visibility = Visibility.Collapsed;
        }

        private void TxtBaseUrl_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Same reasoning as a backend change: a new address makes the last test result stale.
            RefreshResolvedWsUrl();
            BannerTestResult.Visibility = Visibility.Collapsed;
            BannerQuickEnable.Visibility = Visibility.Collapsed;
        }

        /// <summary>🔍 自动检测：依次探测 6121/3000/8080，找到第一个响应的 airi 后填充 URL</summary>
        private async void BtnAutoDetect_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole scan so clicks can't start overlapping scans. The finally
            // block turns it back on.
            BtnAutoDetect.IsEnabled = false;
            SetStatus("正在扫描本机 airi 端口…");
            BannerTestResult.Visibility = Visibility.Collapsed;

            try
            {
                // async void handler, so every failure must be caught here. The catch and finally
                // below do that and skip UI work after close.
                string? detected = await AiriConnector.AutoDetectBaseUrlAsync();
                // The window may have closed while scanning. The rest would then write to controls
                // of a closed window.
                if (_isClosed)
                    return;

                if (detected != null)
                {
                    // Fills the address only. Nothing is saved until Save or quick-enable.
                    TxtBaseUrl.Text = detected;
                    RefreshResolvedWsUrl();
                    ShowTestResult($"✓ 检测到 airi 服务：{detected}", success: true);
                    SetStatus($"自动检测成功：{detected}");
                    Utils.Logger.Info($"[AiriConnectorWindow] 自动检测找到: {detected}",
                        source: "BtnAutoDetect_Click");
                }
                else
                {
                    ShowTestResult("✗ 未找到运行中的 airi 服务（已扫描 6121/3000/8080）",
                        success: false);
                    SetStatus("自动检测：未找到 airi 服务（请确认 stage-tamagotchi 已启动）");
                }
            }
            catch (Exception ex)
            {
                if (_isClosed)
                    return;

                ShowTestResult($"✗ 扫描异常: {ex.Message}", success: false);
                SetStatus($"自动检测异常: {ex.Message}");
                Utils.Logger.Warning($"[AiriConnectorWindow] 自动检测异常: {ex.Message}",
                    source: "BtnAutoDetect_Click");
            }
            finally
            {
                if (!_isClosed)
                    BtnAutoDetect.IsEnabled = true;
            }
        }

        /// <summary>
        /// Probes the entered address with the selected backend mode and never saves. On success it
        /// can offer the quick-enable banner.
        /// </summary>
        private async void BtnTest_Click(object sender, RoutedEventArgs e)
        {
            BtnTest.IsEnabled = false;
            BannerTestResult.Visibility = Visibility.Collapsed;
            BannerQuickEnable.Visibility = Visibility.Collapsed;
            SetStatus("正在测试 airi 连接…");

            // Normalized like the saved BaseUrl, so the address tested is the one that would be
            // stored.
            string baseUrl = TxtBaseUrl.Text.Trim().TrimEnd('/');
            if (string.IsNullOrEmpty(baseUrl))
            {
                ShowTestResult("✗ 服务地址不能为空", success: false);
                SetStatus("请填写服务地址");
                // This early return happens before the try/finally, so the button has to be
                // re-enabled here.
                BtnTest.IsEnabled = true;
                return;
            }

            var backendMode = RadioBackendServer.IsChecked == true
                              ? AiriBackendMode.FullServer
                              : AiriBackendMode.DesktopRuntime;

            // 根据 backendMode 确定探测用的 WS 路径
            string wsPath = backendMode == AiriBackendMode.FullServer ? "/ws/chat" : "/ws";
            string wsProbe = baseUrl.Replace("https://", "wss://")
                                    .Replace("http://", "ws://") + wsPath;

            try
            {
                // Timing covers client creation and the probe, and is shown in the result message.
                var sw = System.Diagnostics.Stopwatch.StartNew();

                // 根据 BackendMode 选探针方式
                bool healthOk;
                if (backendMode == AiriBackendMode.FullServer)
                {
                    // full server 有 /health 端点，HTTP 探活
                    using var tmp = new Connectors.Airi.AiriHttpClient(baseUrl);
                    // Each probe is capped at 5 seconds through the token. If the probe throws on
                    // cancellation, the catch block reports it as an exception.
                    using var cts = new System.Threading.CancellationTokenSource(5000);
                    healthOk = await tmp.CheckHealthAsync(cts.Token);
                }
                else
                {
                    // server-runtime 纯 WebSocket 服务，仅 TCP 探端口
                    using var cts = new System.Threading.CancellationTokenSource(5000);
                    // Runtime mode has no HTTP health check here; only the WebSocket URL built
                    // above is probed.
                    healthOk = await Connectors.Airi.AiriHttpClient.ProbeWsTcpAsync(wsProbe, cts.Token);
                }
                sw.Stop();

                if (_isClosed)
                    return;

                if (healthOk)
                {
                    string note = backendMode == AiriBackendMode.DesktopRuntime
                        ? "（server-runtime WS 探活）"
                        : "（/health 通过）";
                    ShowTestResult($"✓ airi 服务已就绪 {note}（{sw.ElapsedMilliseconds} ms）", success: true);
                    SetStatus($"测试通过（{sw.ElapsedMilliseconds} ms）");

                    Utils.Logger.Info($"[AiriConnectorWindow] 测试通过 {baseUrl} mode={backendMode} {sw.ElapsedMilliseconds}ms",
                        source: "BtnTest_Click");

                    // 检查是否需要显示快速启用横幅
                    var cfg = ConfigurationManager.Instance.Current.Connectors?.Airi;
                    // Checks the saved config, not the toggle, so the offer appears after a
                    // passing test whenever the stored section is missing or disabled.
                    if (cfg == null || !cfg.Enabled)
                    {
                        BannerQuickEnable.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // The failure hint names what was probed: the WebSocket URL in runtime mode,
                    // the /health endpoint in server mode.
                    string hint = backendMode == AiriBackendMode.DesktopRuntime
                        ? $"WS 连接 {wsProbe} 未响应"
                        : $"{baseUrl}/health 未返回 200";
                    ShowTestResult($"✗ airi 服务不可达（{hint}）", success: false);
                    SetStatus($"测试失败，请检查 airi 是否已启动");
                    BannerQuickEnable.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                if (_isClosed)
                    return;

                ShowTestResult($"✗ 连接异常: {ex.Message}", success: false);
                SetStatus($"测试异常: {ex.Message}");
                BannerQuickEnable.Visibility = Visibility.Collapsed;
                Utils.Logger.Warning($"[AiriConnectorWindow] 测试异常: {ex.Message}",
                    source: "BtnTest_Click");
            }
            finally
            {
                if (!_isClosed)
                    BtnTest.IsEnabled = true;
            }
        }

        private async void BtnQuickEnable_Click(object sender, RoutedEventArgs e)
        {
            // Ticks the toggle first, because SaveAndApplyAsync reads Enabled from the controls
            // through ReadUiToConfig.
            ToggleEnabled.IsChecked = true;
            BannerQuickEnable.Visibility = Visibility.Collapsed;
            await SaveAndApplyAsync();
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            await SaveAndApplyAsync();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The order matters: read the controls, persist, then apply to the connector. If
        /// persisting throws, the connector is untouched. If applying throws, the config is already
        /// saved but the status bar and message box report failure.
        /// </summary>
        private async System.Threading.Tasks.Task SaveAndApplyAsync()
        {
            BtnSave.IsEnabled = false;
            SetStatus("正在保存…");

            try
            {
                // Encryption runs inside ReadUiToConfig, so an encryption failure also lands in
                // the catch below before anything is written.
                var newCfg = ReadUiToConfig();

                // 写入配置
                await ConfigurationManager.Instance.UpdateAsync(cfg =>
                {
                    // Creates the connectors section on first save, so the assignment below can't
                    // hit a null section.
                    if (cfg.Connectors == null)
                        cfg.Connectors = new ConnectorsConfig();
                    cfg.Connectors.Airi = newCfg;
                });

                Utils.Logger.Info(
                    $"[AiriConnectorWindow] 配置已保存: baseUrl={newCfg.BaseUrl} enabled={newCfg.Enabled}",
                    source: "SaveAndApplyAsync");

                // 立即应用连接变更
                if (_connector != null)
                {
                    // The new config is handed to the connector before ConnectAsync or
                    // DisconnectAsync runs.
                    await _connector.UpdateConfigAsync(newCfg);
                    if (newCfg.Enabled)
                    {
                        SetStatus("配置已保存，正在启动连接…");
                        await _connector.ConnectAsync();
                    }
                    else
                    {
                        await _connector.DisconnectAsync();
                    }
                }

                // Updates the token hint from what was just saved. The password and token boxes
                // are not cleared, so saving again re-encrypts their contents.
                RefreshTokenStatus(newCfg);

                // 隐藏横幅
                BannerQuickEnable.Visibility = Visibility.Collapsed;
                // The intro banner is hidden after any successful save, including one with Enabled
                // off.
                BannerIntro.Visibility = Visibility.Collapsed;

                SetStatus("✓ 配置已保存");
                Utils.Logger.Info("[AiriConnectorWindow] 保存完成", source: "SaveAndApplyAsync");
            }
            catch (Exception ex)
            {
                Utils.Logger.Warning($"[AiriConnectorWindow] 保存失败: {ex.Message}",
                    source: "SaveAndApplyAsync");
                SetStatus($"✗ 保存失败: {ex.Message}");
                System.Windows.MessageBox.Show(
                    $"保存配置时发生错误：\n{ex.Message}",
                    "保存失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            finally
            {
                // Skipped after close. Otherwise the button stays disabled only while a save is
                // running, which blocks overlapping saves.
                if (!_isClosed)
                    BtnSave.IsEnabled = true;
            }
        }

        /// <summary>
        /// The single status-bar line, overwritten by each step above, so only the latest message
        /// is visible.
        /// </summary>
        private void SetStatus(string msg) => TxtStatusBar.Text = msg;
    }
}
