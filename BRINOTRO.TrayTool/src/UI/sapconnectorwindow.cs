/*
 * Lets the user edit, test and apply the connector settings, and shows a diagnostics log. Values
 * go from the stored configuration into the controls through LoadConfigToUi. ReadUiToConfig builds
 * a new SapConfig from the controls. Save, quick enable and force reconnect all do the same three
 * things in order: persist through ConfigurationManager.UpdateAsync, pass the config to the live
 * connector, then connect or disconnect. Connector status arrives through the StatusChanged event
 * and is marshalled onto the UI thread. The _isClosed flag is checked after every await and in
 * every queued callback, so that work finishing after the window has closed does not touch its
 * controls.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Connectors;
using BRINOTRO.TrayTool.Connectors.Sap;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;
using Color   = System.Windows.Media.Color;
using SapColorConverter = System.Windows.Media.ColorConverter;

namespace BRINOTRO.TrayTool.UI
{
    /// <summary>
    /// SAP 连接器配置窗口
    /// 配置写入通过 ConfigurationManager.Instance.UpdateAsync
    /// 诊断面板：展示模型列表 GET 结果 + 连接器状态 + 最近错误
    /// </summary>
    public sealed partial class SapConnectorWindow : Window
    {
        /// <summary>
        /// Live connector supplied by SetConnector; it may be null. Every handler that uses it
        /// checks for null first, and when it is null, status falls back to AppState.
        /// </summary>
        private SapConnector? _connector;
        /// <summary>
        /// Volatile because it is read from thread-pool continuations in ShowStatusText and from
        /// dispatcher callbacks, not only from the UI thread.
        /// </summary>
        private volatile bool _isClosed;
        /// <summary>
        /// Tracks whether BtnDiag_Click should show the report or hide the panel. OpenDiagPanel
        /// also sets it to true.
        /// </summary>
        private bool _diagPanelOpen;
        /// <summary>
        /// Timestamped runtime messages collected by OpenDiagPanel. The log is trimmed to its most
        /// recent lines once it grows past 50.
        /// </summary>
        private readonly StringBuilder _diagLog = new();
        /// <summary>
        /// Holds the pending auto-clear of the status label, so only one timer can be active at a
        /// time. Replacing or cancelling it stops an old timer from wiping a newer message.
        /// </summary>
        private CancellationTokenSource? _statusClearCts;

        public SapConnectorWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Detaches from the previous connector before attaching to the new one, so the handler is
        /// never registered twice. Passing null only detaches.
        /// </summary>
        public void SetConnector(SapConnector connector)
        {
            if (_connector != null)
                _connector.StatusChanged -= OnConnectorStatusChanged;
            _connector = connector;
            if (_connector != null)
                _connector.StatusChanged += OnConnectorStatusChanged;
        }

        // ── 初始化 ────────────────────────────────────────────────

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Loads the controls first, then shows status. Status comes from the connector, or
            // from the app-wide state when no connector has been set.
            LoadConfigToUi();
            var status = _connector?.Status ?? AppState.Instance.SapStatus;
            RefreshStatusUi(status);
            if (status == ConnectorStatus.Error)
                OpenDiagPanel($"检测到连接错误：{_connector?.LastError ?? AppState.Instance.SapLastError}");
        }

        /// <summary>
        /// Sets the flag first, so dispatcher callbacks and timers that are already queued return
        /// without touching controls. Then it cancels the pending label clear and unsubscribes from
        /// the connector.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _isClosed = true;
            _statusClearCts?.Cancel();
            _statusClearCts?.Dispose();
            _statusClearCts = null;
            if (_connector != null)
                _connector.StatusChanged -= OnConnectorStatusChanged;
        }

        private void LoadConfigToUi()
        {
            // Falls back to default settings when the configuration has no connectors section or
            // no entry for this connector.
            var cfg = ConfigurationManager.Instance.Current.Connectors?.Sap 
                      ?? SapConfig.Default();

            ToggleEnabled.IsChecked       = cfg.Enabled;
            TxtBaseUrl.Text               = cfg.BaseUrl;
            // The stored key is never shown. ReadUiToConfig keeps the existing key whenever this
            // box is left empty.
            PwdApiKey.Password            = string.Empty;
            ChkUseSapAsAiBackend.IsChecked = cfg.UseSapAsAiBackend;
            CmbModel.Text                 = cfg.PreferredModel;
            // Uses the invariant culture, so the text parses back in ReadUiToConfig. Example: 1
            // shows as "1.0" and 1.25 as "1.25". A null value leaves the box empty.
            TxtTemperature.Text           = cfg.Temperature.HasValue
                ? cfg.Temperature.Value.ToString("0.0##", CultureInfo.InvariantCulture)
                : string.Empty;
            // The index order matches the mapping in CmbEmotionMode_SelectionChanged and
            // ReadUiToConfig. An unknown mode shows as index 0.
            CmbEmotionMode.SelectedIndex  = cfg.EmotionMode switch
            {
                SapEmotionMode.PromptInjection   => 0,
                SapEmotionMode.SemanticInference => 1,
                SapEmotionMode.Disabled          => 2,
                _ => 0
            };
            TxtCustomEmotionPrompt.Text   = cfg.CustomEmotionPrompt ?? string.Empty;
            // Called directly because SelectionChanged does not fire when the index was already at
            // the assigned value.
            UpdateCustomPromptVisibility(cfg.EmotionMode);
            ChkEnableTaskPoller.IsChecked = cfg.EnableTaskPoller;
            TxtPollInterval.Text          = cfg.TaskPollIntervalSec.ToString();
        }

        // ── 状态 UI ───────────────────────────────────────────────

        private void RefreshStatusUi(ConnectorStatus status)
        {
            // May be called from whatever thread raises StatusChanged, so the update is queued on
            // the dispatcher. The flag is checked again inside the callback because the window can
            // close between queueing and running.
            if (_isClosed) return;
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (_isClosed) return;
                // Maps status to a colour and label. Any status not listed here, including
                // Disabled, shows in grey as not enabled.
                var (hex, label) = status switch
                {
                    ConnectorStatus.Ready      => ("#3DD68C", "已就绪"),
                    ConnectorStatus.Active     => ("#7B68EE", "对话中"),
                    ConnectorStatus.Connecting => ("#F0A020", "连接中…"),
                    ConnectorStatus.Error      => ("#E05252", "连接失败"),
                    _                          => ("#56566A", "未启用")
                };

                var brush = MakeBrush(hex);
                StatusDot.Fill          = brush;
                StatusLabel.Text        = $"  ·  {label}";
                StatusLabel.Foreground  = brush;

                // Error 时自动弹诊断
                if (status == ConnectorStatus.Error)
                {
                    // Each Error status with non-empty error text adds another timestamped line to
                    // the log and forces the panel open. Empty error text changes only the colour
                    // and label.
                    var err = _connector?.LastError ?? AppState.Instance.SapLastError;
                    if (!string.IsNullOrEmpty(err))
                        OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] 连接失败：{err}");
                }
            });
        }

        /// <summary>
        /// Runs on the thread that raised the event; RefreshStatusUi takes care of the dispatching.
        /// </summary>
        private void OnConnectorStatusChanged(ConnectorStatus s)
            => RefreshStatusUi(s);

        // ── 诊断面板 ──────────────────────────────────────────────

        private void BtnDiag_Click(object sender, RoutedEventArgs e)
        {
            // A second click hides the panel. The log itself is kept.
            if (_diagPanelOpen)
            {
                DiagPanel.Visibility = Visibility.Collapsed;
                _diagPanelOpen = false;
                return;
            }

            // Builds a fresh report on every open: config version, the saved settings, connector
            // status, fixed setup steps, then the runtime log. This replaces whatever the panel
            // showed before.
            var sb = new StringBuilder();
            sb.AppendLine($"[{DateTime.Now:HH:mm:ss}] === SAP 连接器诊断 ===");
            sb.AppendLine($"  配置版本  : {ConfigurationManager.Instance.Current.Version}");
            var cfg = ConfigurationManager.Instance.Current.Connectors?.Sap;
            if (cfg is null)
            {
                sb.AppendLine("  ⚠ 配置节不存在！v3.2 迁移可能未触发。");
                sb.AppendLine("  建议：删除 config.json 让 BRINOTRO 重新生成默认配置。");
            }
            else
            {
                sb.AppendLine($"  SAP 启用  : {cfg.Enabled}");
                sb.AppendLine($"  服务地址  : {cfg.BaseUrl}");
                // Shows only whether a key is set, never the key itself.
                sb.AppendLine($"  API Key   : {(string.IsNullOrEmpty(cfg.ApiKey) ? "（未设置）" : "●●●●●●")}");
                sb.AppendLine($"  首选模型  : {cfg.PreferredModel}");
                sb.AppendLine($"  情感模式  : {cfg.EmotionMode}");
            }
            // A missing connector is reported as Disabled.
            var st = _connector?.Status ?? ConnectorStatus.Disabled;
            sb.AppendLine($"  连接器状态: {st}");
            if (!string.IsNullOrEmpty(_connector?.LastError))
                sb.AppendLine($"  最近错误  : {_connector.LastError}");
            sb.AppendLine();
            sb.AppendLine("  测试步骤：");
            sb.AppendLine("  1. 确认 SAP 服务正在运行（默认端口 3456）");
            sb.AppendLine("  2. 在「服务地址」栏输入正确地址后点「测试连接」");
            sb.AppendLine("  3. 测试成功后勾选「启用 SAP 连接器」并保存");
            sb.AppendLine("  4. 保存后点「重新连接」验证完整连接流程");

            if (_diagLog.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine("─── 运行时日志 ───");
                sb.Append(_diagLog);
            }

            TxtDiagLog.Text        = sb.ToString();
            DiagPanel.Visibility   = Visibility.Visible;
            _diagPanelOpen         = true;
        }

        private void OpenDiagPanel(string message)
        {
            if (_isClosed) return;
            // Appends the message, then trims the log. Example: after 50 single-line entries the
            // text ends in a newline, so the split gives 51 pieces with an empty last one. It is
            // cut to the last 40 pieces, which is 39 entries. Multi-line messages count once per
            // line.
            _diagLog.AppendLine(message);
            var lines = _diagLog.ToString().Split('\n');
            if (lines.Length > 50)
            {
                _diagLog.Clear();
                _diagLog.AppendLine(string.Join('\n', lines[^40..]));
            }
            // The panel text is replaced with the raw log, and the panel is shown.
            if (TxtDiagLog != null)
                TxtDiagLog.Text = _diagLog.ToString();
            // Forces the panel visible even if the user had just hidden it.
            DiagPanel.Visibility = Visibility.Visible;
            _diagPanelOpen       = true;
        }

        private void BtnCopyDiag_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard failures are swallowed, so nothing is shown when the copy does not
                // happen.
                Clipboard.SetText(TxtDiagLog.Text);
                ShowStatusText("诊断日志已复制到剪贴板", false, 3000);
            }
            catch { }
        }

        /// <summary>
        /// Requires a live connector; without one it only logs and shows a message. Otherwise it
        /// turns the toggle on, so the config built from the form always has Enabled true. It then
        /// persists, applies and connects, and re-enables the button only if the window is still
        /// open.
        /// </summary>
        private async void BtnForceReconnect_Click(object sender, RoutedEventArgs e)
        {
            if (_connector == null)
            {
                OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] ⚠ 连接器未初始化（BRINOTROTrayApp 可能尚未完成 SAP 启动块）");
                ShowStatusText("连接器未初始化，请重启 BRINOTRO", true, 3000);
                return;
            }

            BtnForceReconnect.IsEnabled = false;
            OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] 强制重连：读取当前 UI 配置并强制启用…");

            try
            {
                // 先强制 enabled=true，再用当前 UI 值构建配置（用户点「重新连接」时意味着要连）
                ToggleEnabled.IsChecked = true;
                var newCfg = ReadUiToConfig();

                OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] 应用配置：baseUrl={newCfg.BaseUrl}, enabled={newCfg.Enabled}");

                // The save comes before the connector update. If the connector later throws, the
                // new settings are still stored. A missing connectors section is created here.
                await ConfigurationManager.Instance.UpdateAsync(cfg => { cfg.Connectors ??= new ConnectorsConfig(); cfg.Connectors.Sap = newCfg; });
                await _connector.UpdateConfigAsync(newCfg);
                // The outcome of the connection reaches the window later through StatusChanged and
                // RefreshStatusUi.
                await _connector.ConnectAsync();
                OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] ConnectAsync 已触发，等待连接器状态更新…");

                if (!_isClosed)
                {
                    ShowStatusText("已强制启用并触发重连", false, 3000);
                }
            }
            catch (Exception ex)
            {
                OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] ✗ 强制重连异常：{ex.Message}");
                if (!_isClosed) ShowStatusText("重连失败：" + ex.Message, true, 3000);
            }
            finally
            {
                if (!_isClosed) BtnForceReconnect.IsEnabled = true;
            }
        }

        // ── Quick Enable（一键启用 Banner）─────────────────────────

        private async void BtnQuickEnable_Click(object sender, RoutedEventArgs e)
        {
            // Unlike force reconnect, this persists the config even when there is no connector. On
            // success the button stays disabled and the banner is hidden. Only a failure
            // re-enables the button.
            BtnQuickEnable.IsEnabled = false;
            // 强制勾选 Enabled 并保存 + 连接（横幅点击 = 用户明确要启用）
            ToggleEnabled.IsChecked = true;
            OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] 一键启用：保存配置并连接…");

            try
            {
                var newCfg = ReadUiToConfig();   // 此时 Enabled=true
                await ConfigurationManager.Instance.UpdateAsync(cfg => {
                    cfg.Connectors ??= new ConnectorsConfig();
                    cfg.Connectors.Sap = newCfg;
                });

                if (_connector != null)
                {
                    await _connector.UpdateConfigAsync(newCfg);
                    await _connector.ConnectAsync();
                    OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] ConnectAsync 已触发，SAP 连接器正在就绪…");
                }
                else
                {
                    OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] ⚠ _connector 为 null，配置已保存。请重启 BRINOTRO。");
                }

                if (!_isClosed)
                {
                    BannerQuickEnable.Visibility = Visibility.Collapsed;
                    ShowStatusText("已启用并正在连接…", false, 3000);
                }
                // Logged after the connector steps, including when no connector existed and only
                // the save happened.
                Logger.Info("[SapConnectorWindow] 一键启用并连接成功", "BtnQuickEnable_Click");
            }
            catch (Exception ex)
            {
                OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] ✗ 一键启用失败：{ex.Message}");
                if (!_isClosed)
                {
                    ShowStatusText("启用失败：" + ex.Message, true, 3000);
                    BtnQuickEnable.IsEnabled = true;
                }
            }
        }

        // ── 事件处理 ──────────────────────────────────────────────

        private void ToggleEnabled_Checked(object sender, RoutedEventArgs e) { }
        /// <summary>
        /// The toggle state is read only by ReadUiToConfig when a save or connect happens. These
        /// handlers do nothing.
        /// </summary>
        private void ToggleEnabled_Unchecked(object sender, RoutedEventArgs e) { }

        private void CmbEmotionMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the XAML is loading, before named controls are
            // assigned, hence the null guards here and in UpdateCustomPromptVisibility.
            if (CmbEmotionMode == null) return;
            var mode = CmbEmotionMode.SelectedIndex switch
            {
                1 => SapEmotionMode.SemanticInference,
                2 => SapEmotionMode.Disabled,
                _ => SapEmotionMode.PromptInjection
            };
            UpdateCustomPromptVisibility(mode);
        }

        private void UpdateCustomPromptVisibility(SapEmotionMode mode)
        {
            if (PanelCustomPrompt == null) return;
            // The custom prompt box is shown only for PromptInjection, the one mode that uses it.
            PanelCustomPrompt.Visibility =
                mode == SapEmotionMode.PromptInjection
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        private async void BtnTest_Click(object sender, RoutedEventArgs e)
        {
            // Tests the address as typed, trimmed of whitespace only. ReadUiToConfig also strips
            // trailing slashes, but this step does not.
            var url = TxtBaseUrl.Text.Trim();
            if (string.IsNullOrEmpty(url))
            {
                ShowTestResult(false, "请先填写服务地址");
                return;
            }

            BtnTest.IsEnabled        = false;
            LblTestResult.Foreground = MakeBrush("#78788C");
            LblTestResult.Text       = "正在测试…";

            bool alive = false;
            string diagMsg;
            try
            {
                // A throwaway client with a 5-second timeout. Its config carries only the address
                // and timeout; every other field keeps its initializer value.
                var cfg    = new SapConfig { BaseUrl = url, ConnectTimeoutMs = 5000 };
                using var client = new SapHttpClient(cfg);
                alive = await client.CheckHealthAsync(5000);
                diagMsg = alive
                    ? $"[{DateTime.Now:HH:mm:ss}] ✓ GET {url}/health → 200 OK"
                    : $"[{DateTime.Now:HH:mm:ss}] ✗ GET {url}/health → 不可达或非 2xx";
            }
            catch (Exception ex)
            {
                diagMsg = $"[{DateTime.Now:HH:mm:ss}] ✗ GET {url}/health 异常：{ex.Message}";
            }

            // The window may have closed during the await. In that case no result is shown and the
            // button is left as it is.
            if (_isClosed) return;
            OpenDiagPanel(diagMsg);
            ShowTestResult(alive,
                alive ? $"连接成功！SAP 服务响应正常（{url}）"
                      : $"连接失败：{url}/health 不可达，请检查地址/端口/防火墙");

            // The quick-enable banner appears only when the service answered and the enabled
            // toggle is off; every other outcome hides it.
            if (alive && !(ToggleEnabled.IsChecked ?? false))
                BannerQuickEnable.Visibility = Visibility.Visible;
            else
                BannerQuickEnable.Visibility = Visibility.Collapsed;

            BtnTest.IsEnabled = true;
        }

        private void ShowTestResult(bool ok, string msg)
        {
            if (_isClosed) return;
            LblTestResult.Foreground = MakeBrush(ok ? "#3DD68C" : "#E05252");
            LblTestResult.Text       = msg;
        }

        private async void BtnRefreshModels_Click(object sender, RoutedEventArgs e)
        {
            BtnRefreshModels.IsEnabled = false;
            BtnRefreshModels.Content   = "加载…";

            // Starts as empty. A failure, or an empty address with no ready connector, ends in the
            // "no models" message.
            IReadOnlyList<SapModelInfo> models = Array.Empty<SapModelInfo>();
            try
            {
                // 优先用已运行的连接器客户端
                if (_connector != null && _connector.Status is ConnectorStatus.Ready or ConnectorStatus.Active)
                {
                    models = await _connector.GetModelsAsync();
                    OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] GET /v1/models → {models.Count} 个模型");
                }
                else
                {
                    // 未连接时用 UI 上临时输入的 URL 创建临时客户端
                    var url = TxtBaseUrl.Text.Trim();
                    if (!string.IsNullOrEmpty(url))
                    {
                        var tmpCfg = new SapConfig { BaseUrl = url, ConnectTimeoutMs = 5000 };
                        using var client = new SapHttpClient(tmpCfg);
                        models = await client.GetModelsAsync();
                        OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] GET {url}/v1/models → {models.Count} 个模型（临时客户端）");
                    }
                }
            }
            catch (Exception ex)
            {
                OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] ✗ GET /v1/models 失败：{ex.Message}");
            }

            if (_isClosed) return;
            // Clearing Items can reset the combo box text, so the typed model name is saved first
            // and restored afterwards.
            var current = CmbModel.Text;
            CmbModel.Items.Clear();
            foreach (var m in models)
                CmbModel.Items.Add(m.Id);
            CmbModel.Text = current;
            // A result of zero models is shown in the error colour.
            ShowStatusText(models.Count > 0 ? $"已获取 {models.Count} 个模型" : "未获取到模型（SAP 服务可能未启动）", models.Count == 0, 3000);
            BtnRefreshModels.IsEnabled = true;
            BtnRefreshModels.Content   = "刷新";
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            BtnSave.IsEnabled = false;
            // An autoClearMs of 0 keeps this message until the next ShowStatusText call replaces
            // it.
            ShowStatusText("正在保存…", false, 0);

            try
            {
                // Persists first, then hands the config to the connector, then connects or
                // disconnects to match the Enabled toggle.
                var newCfg = ReadUiToConfig();
                OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] 保存配置：enabled={newCfg.Enabled}, baseUrl={newCfg.BaseUrl}");

                await ConfigurationManager.Instance.UpdateAsync(cfg => { cfg.Connectors ??= new ConnectorsConfig(); cfg.Connectors.Sap = newCfg; });

                if (_connector != null)
                {
                    await _connector.UpdateConfigAsync(newCfg);
                    if (newCfg.Enabled)
                    {
                        OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] 触发 ConnectAsync（enabled=true）…");
                        await _connector.ConnectAsync();
                    }
                    else
                    {
                        await _connector.DisconnectAsync();
                        OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] 已断开（enabled=false）");
                    }
                }
                else
                {
                    OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] ⚠ _connector 为 null，配置已保存但连接器未初始化。" +
                                  $"请重启 BRINOTRO 以完成连接器初始化。");
                }

                if (!_isClosed)
                {
                    // Reads the status right after the connect or disconnect returns. Any later
                    // change still arrives through StatusChanged.
                    RefreshStatusUi(_connector?.Status ?? ConnectorStatus.Disabled);
                    ShowStatusText("已保存并应用", false, 3000);
                }
                Logger.Info("[SapConnectorWindow] 配置已保存并应用", "BtnSave_Click");
            }
            catch (Exception ex)
            {
                // The failure can happen after UpdateAsync has already stored the new settings,
                // for example when the connector throws.
                var msg = "保存失败：" + ex.Message;
                if (!_isClosed) ShowStatusText(msg, true, 3000);
                OpenDiagPanel($"[{DateTime.Now:HH:mm:ss}] ✗ {msg}");
                Logger.Warning($"[SapConnectorWindow] 保存失败: {ex.Message}", "BtnSave_Click");
            }
            finally
            {
                if (!_isClosed) BtnSave.IsEnabled = true;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
            => Close();

        /// <summary>
        /// Builds a new SapConfig from the form. Fields that have no control (VRM bridge, connect
        /// timeout, reconnect delay) are copied from the stored config. A blank address falls back
        /// to a localhost default, and a blank model falls back to a fixed default name.
        /// </summary>
        private SapConfig ReadUiToConfig()
        {
            // 读取 UI 值前先取已有配置（PasswordBox 在编辑模式下不显示已有值，读出来是空）
            var existing = ConfigurationManager.Instance.Current.Connectors?.Sap
                           ?? SapConfig.Default();

            // Trailing slashes are trimmed from the address, so a URL ending in "//" is saved
            // without them.
            var cfg = new SapConfig
            {
                Enabled           = ToggleEnabled.IsChecked ?? false,
                BaseUrl           = string.IsNullOrWhiteSpace(TxtBaseUrl.Text)
                    ? "http://localhost:3456"
                    : TxtBaseUrl.Text.Trim().TrimEnd('/'),
                UseSapAsAiBackend = ChkUseSapAsAiBackend.IsChecked ?? false,
                PreferredModel    = string.IsNullOrWhiteSpace(CmbModel.Text)
                    ? "super-model"
                    : CmbModel.Text.Trim(),
                EmotionMode       = CmbEmotionMode.SelectedIndex switch
                {
                    1 => SapEmotionMode.SemanticInference,
                    2 => SapEmotionMode.Disabled,
                    _ => SapEmotionMode.PromptInjection
                },
                CustomEmotionPrompt = string.IsNullOrWhiteSpace(TxtCustomEmotionPrompt.Text)
                    ? null
                    : TxtCustomEmotionPrompt.Text.Trim(),
                EnableVrmBridge    = existing.EnableVrmBridge,
                EnableTaskPoller  = ChkEnableTaskPoller.IsChecked ?? false,
                ConnectTimeoutMs   = existing.ConnectTimeoutMs,
                ReconnectMaxDelaySec = existing.ReconnectMaxDelaySec
            };

            // float? Temperature
            if (float.TryParse(TxtTemperature.Text, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float temp))
                cfg.Temperature = Math.Clamp(temp, 0f, 2f);
            else
                cfg.Temperature = null;

            // int TaskPollIntervalSec
            if (int.TryParse(TxtPollInterval.Text, out int poll) && poll >= 5)
                cfg.TaskPollIntervalSec = poll;
            else
                cfg.TaskPollIntervalSec = existing.TaskPollIntervalSec;

            // API Key：留空则保留原值（PasswordBox 编辑态不回填）
            var pwd = PwdApiKey.Password;
            // Because an empty box falls back to the stored key, saving from this form never
            // clears a key.
            cfg.ApiKey = !string.IsNullOrEmpty(pwd) ? pwd : existing.ApiKey;

            return cfg;
        }

        /// <summary>
        /// Cancels and discards any earlier auto-clear first, so an old timer cannot blank this
        /// newer message.
        /// </summary>
        private void ShowStatusText(string msg, bool isError = false, int autoClearMs = 3000)
        {
            if (_isClosed) return;
            _statusClearCts?.Cancel();
            _statusClearCts?.Dispose();
            _statusClearCts = null;

            LblSaveStatus.Foreground = MakeBrush(isError ? "#E05252" : "#56566A");
            LblSaveStatus.Text       = msg;

            // A value of zero or less leaves the message in place without a timer.
            if (autoClearMs <= 0) return;
            _statusClearCts = new CancellationTokenSource();
            var cts = _statusClearCts;
            // The continuation runs on the thread pool even when the delay was cancelled, so it
            // checks the captured token and the closed flag before queueing the clear on the
            // dispatcher. It captures the local cts because the field may have been replaced by
            // then.
            _ = Task.Delay(autoClearMs, cts.Token).ContinueWith(_ =>
            {
                if (!_isClosed && !cts.IsCancellationRequested)
                    Dispatcher.InvokeAsync(() => { if (!_isClosed) LblSaveStatus.Text = string.Empty; });
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Parses a colour string with the WPF ColorConverter and returns a new brush on each call.
        /// An unparseable string throws, but every caller passes a fixed "#RRGGBB" literal.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush MakeBrush(string hex)
            => new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    }
}
