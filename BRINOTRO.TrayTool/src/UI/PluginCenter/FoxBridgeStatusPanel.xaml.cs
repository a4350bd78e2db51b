/*
 * Shows a tool window that reports the state of the FoxBridge service singleton and edits its
 * stored settings. A two-second dispatcher timer runs only while the window is visible and redraws
 * status, endpoint, auth and call counts from FoxBridgeService.Instance. Registration is checked
 * on load, whenever the window becomes visible and after re-registering. LoadConfig copies
 * settings into the inputs, edits set a dirty flag, and SaveConfigAsync validates the inputs,
 * writes them back into ConfigurationManager.Instance.Current.FoxBridge and saves, offering a
 * restart when the port or extension ID changed. Closing only hides the window, so the same
 * instance can be shown again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.FoxBridge;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI.PluginCenter
{
    public partial class FoxBridgeStatusPanel : Window
    {
        /// <summary>
        /// Polls service state; started and stopped by OnIsVisibleChanged so a hidden window does
        /// no refresh work.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;
        /// <summary>
        /// True once any watched input has been edited since the last load or save; it gates
        /// OnConfigChanged so only the first edit sets the hint.
        /// </summary>
        private bool _configDirty;

        public FoxBridgeStatusPanel()
        {
            InitializeComponent();

            // DataBind priority keeps ticks behind input and render work on the UI thread; the
            // timer is created stopped and first starts when the window becomes visible.
            _refreshTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.DataBind)
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _refreshTimer.Tick += (_, _) => RefreshStatus();

            IsVisibleChanged += OnIsVisibleChanged;
            // The first fill of the inputs and both status reads wait until the window's controls
            // exist.
            Loaded += (_, _) => { LoadConfig(); RefreshStatus(); RefreshRegistration(); };
        }

        public void ShowConfigTab()
        {
            Show();
            Activate();
            // Queued at Loaded priority so the scroll runs after the just-shown window has done
            // its layout; called directly, the section may not have a position yet.
            Dispatcher.InvokeAsync(() =>
            {
                ConfigSection.BringIntoView();
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps this instance and its timer usable for later
            // Show calls.
            e.Cancel = true;
            Hide();
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            OnClosing(e);
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Visible: start polling and refresh at once instead of waiting up to two seconds for
            // the first tick.
            if ((bool)e.NewValue)
            {
                _refreshTimer.Start();
                RefreshStatus();
                RefreshRegistration();
            }
            else
            {
                _refreshTimer.Stop();
            }
        }

        private void RefreshStatus()
        {
            var service = FoxBridgeService.Instance;
            var status = service.Status;
            var port   = service.BoundPort;

            // Maps each service state to a dot color and label; Error and Disabled read the
            // reporter's error message. Disabled with a non-empty message shows it as a
            // pending-configuration note, otherwise a plain disabled label.
            var (dotColor, statusText) = status switch
            {
                FoxBridgeStatus.Connected         => ("#40D0A0", "McpFOX 已连接"),
                FoxBridgeStatus.WaitingForChrome  => ("#8888A8", "等待 Chrome McpFOX 扩展连接"),
                FoxBridgeStatus.SwAsleep          => ("#E8B84B", "SW 休眠，请求缓冲中"),
                FoxBridgeStatus.Starting          => ("#8888A8", "正在启动…"),
                FoxBridgeStatus.Stopping          => ("#8888A8", "正在停止…"),
                FoxBridgeStatus.Error             => ("#E05060", $"错误：{service.Reporter.GetStatusSummary().ErrorMessage}"),
                FoxBridgeStatus.Disabled          => ("#404055",
                    service.Reporter.GetStatusSummary().ErrorMessage is { Length: > 0 } msg
                        ? $"待配置：{msg}"
                        : "已禁用（插件未激活）"),
                _                                 => ("#606070", "未知状态")
            };

            StatusDot.Fill = TryParseBrush(dotColor);
            StatusText.Text = statusText;

            // The endpoint is shown only when the service is started and has bound a port; a port
            // of 0 shows a dash.
            EndpointText.Text = service.IsStarted && port > 0
                ? $"http://127.0.0.1:{port}/mcp"
                : "—";

            var cfg = ConfigurationManager.Instance.Current.FoxBridge;
            AuthText.Text = cfg?.Auth.Enabled == true ? "Bearer 已启用" : "未启用";

            var summary = service.Reporter.GetStatusSummary();
            StatsText.Text = service.IsStarted
                ? $"{summary.ToolCallCount} 次（成功 {summary.ToolSuccessCount}  失败 {summary.ToolFailCount}）"
                : "—";

            RestartBtn.IsEnabled = service.IsStarted;
            CopyUrlBtn.IsEnabled = service.IsStarted && port > 0;
            // Copying the token needs a running service, auth enabled and a non-empty token, the
            // same token check CopyTokenBtn_Click repeats.
            CopyTokenBtn.IsEnabled = service.IsStarted && cfg?.Auth.Enabled == true && !string.IsNullOrEmpty(cfg?.Auth.Token);
        }

        private void RefreshRegistration()
        {
            // Any exception from the check changes only the status text; the previous color and
            // hint stay as they were.
            try
            {
                var verified = FoxBridgeService.Instance.VerifyRegistration();
                RegStatusText.Text = verified ? "✓ 已注册（路径一致）" : "⚠ 未注册或路径失效";
                RegStatusText.Foreground = TryParseBrush(verified ? "#40D0A0" : "#E8B84B");
                RegHintText.Text = verified ? "" : "点击「重新注册」修复";
            }
            catch
            {
                RegStatusText.Text = "检测失败";
            }
        }

        private void LoadConfig()
        {
            var cfg = ConfigurationManager.Instance.Current.FoxBridge;
            if (cfg == null) return;

            PortInput.Text = cfg.Port.ToString();
            // Only the first 8 characters of a token are displayed; a GUID token in "D" format has
            // 36, so it shows 8 plus the suffix. A missing token, or one of 8 characters or fewer,
            // shows the not-generated label.
            TokenInput.Text = cfg.Auth.Token?.Length > 8
                ? cfg.Auth.Token![..8] + "…（使用「复制 Token」获取完整值）"
                : "(未生成)";
            // No origins, or a null list, is displayed as "*".
            CorsInput.Text = cfg.Http.CorsOrigins?.Count > 0
                ? string.Join(", ", cfg.Http.CorsOrigins)
                : "*";
            ExtensionIdInput.Text = cfg.Chrome.ExtensionId ?? string.Empty;

            // The text changes above happen before the handlers below are attached, so loading
            // does not mark the form dirty.
            _configDirty = false;
            SaveHintText.Text = "";

            PortInput.TextChanged += (_, _) => OnConfigChanged("端口修改后需重启服务生效");
            CorsInput.TextChanged += (_, _) => OnConfigChanged("CORS 来源修改后热更新生效");
            ExtensionIdInput.TextChanged += (_, _) => OnConfigChanged("扩展 ID 修改后需重新注册并重启服务");
        }

        private void OnConfigChanged(string hint)
        {
            // Only the first edit writes the hint: editing the port and then CORS leaves the
            // port's restart hint in place.
            if (_configDirty) return;
            _configDirty = true;
            SaveHintText.Text = $"* 未保存  ·  {hint}";
            SaveBtn.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x2A, 0x28, 0x0C));
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Hide();

        private void RestartBtn_Click(object sender, RoutedEventArgs e)
        {
            RestartBtn.IsEnabled = false;
            RestartBtn.Content = "↺  重启中…";

            // The restart runs on the thread pool so the UI thread stays free; control returns
            // through the Dispatcher because ConfigureAwait(false) leaves the continuation off the
            // UI thread.
            _ = Task.Run(async () =>
            {
                await FoxBridgeService.Instance.RestartAsync().ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    RestartBtn.IsEnabled = true;
                    RestartBtn.Content = "↺  重启服务";
                    RefreshStatus();
                });
            });
        }

        private void CopyUrlBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Builds the URL from the live bound port, as RefreshStatus does; the button is
                // enabled only while that port is above 0.
                System.Windows.Clipboard.SetText($"http://127.0.0.1:{FoxBridgeService.Instance.BoundPort}/mcp");
                FlashBtn(CopyUrlBtn, "⎘  已复制！", "⎘  复制接入地址");
            }
            catch (Exception ex) { BRINOTRO.TrayTool.Utils.Logger.Debug("[FoxBridge] 复制接入地址失败: " + ex.Message, "CopyUrlBtn_Click"); }
        }

        private void CopyTokenBtn_Click(object sender, RoutedEventArgs e)
        {
            var token = ConfigurationManager.Instance.Current.FoxBridge?.Auth.Token;
            if (string.IsNullOrEmpty(token)) return;

            var confirmed = System.Windows.MessageBox.Show(
                "Auth Token 是访问 FoxBridge 服务的凭证，请仅将其配置到受信任的 MCP 客户端中。\n\n" +
                "Token 已复制，30 秒后将自动清除剪贴板。",
                "复制 Auth Token",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Information);
            if (confirmed != System.Windows.MessageBoxResult.OK) return;

            try
            {
                System.Windows.Clipboard.SetText(token);
                FlashBtn(CopyTokenBtn, "🔑  已复制！", "🔑  复制 Token");

                // After 30 seconds the clipboard is cleared only if it still holds this token, so
                // anything the user copied since is left alone. Clipboard calls go through the
                // Dispatcher to run on the UI thread, and their failures are swallowed.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(30_000).ConfigureAwait(false);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            if (System.Windows.Clipboard.GetText() == token)
                                System.Windows.Clipboard.Clear();
                        }
                        catch { }
                    });
                });
            }
            catch (Exception ex) { BRINOTRO.TrayTool.Utils.Logger.Debug("[FoxBridge] 复制 Token 失败: " + ex.Message, "CopyTokenBtn_Click"); }
        }

        private void RegenerateTokenBtn_Click(object sender, RoutedEventArgs e)
        {
            var confirmed = System.Windows.MessageBox.Show(
                "重新生成 Auth Token 后，当前 Token 立即失效。\n" +
                "所有使用旧 Token 的 MCP 客户端需更新配置。\n\n" +
                "确认继续？",
                "重新生成 Token",
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning);
            if (confirmed != System.Windows.MessageBoxResult.OK) return;

            var cfg = ConfigurationManager.Instance.Current.FoxBridge;
            if (cfg == null) return;

            // A new GUID in "D" format (36 characters) replaces the token in the live config. The
            // save is started but not awaited, and the masked display updates at once.
            cfg.Auth.Token = Guid.NewGuid().ToString("D");
            ConfigurationManager.Instance.SaveAsync();

            // Substring(0, 8) is safe here because the GUID just assigned always has 36
            // characters.
            TokenInput.Text = cfg.Auth.Token!.Substring(0, 8) + "…（使用「复制 Token」获取完整值）";
            SaveHintText.Text = "✓ 新 Token 已生成并保存";
        }

        /// <summary>
        /// The async void handler catches everything so a failed save shows in the hint text
        /// instead of escaping to the dispatcher.
        /// </summary>
        private async void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            try { await SaveConfigAsync(); }
            catch (Exception ex) { BRINOTRO.TrayTool.Utils.Logger.Warning("[FoxBridge] SaveBtn_Click 异常: " + ex.Message, "SaveBtn_Click"); SaveHintText.Text = "保存失败: " + ex.Message; }
        }

        private async Task SaveConfigAsync()
        {
            var cfg = ConfigurationManager.Instance.Current.FoxBridge;
            if (cfg == null) return;

            var needRestart = false;
            var hints = new List<string>();

            // Ports below 1025 or above 65535, or text that is not an integer, stop the save with
            // a message: "80" is rejected and "8080" is accepted.
            if (!int.TryParse(PortInput.Text.Trim(), out int port) || port is < 1025 or > 65535)
            {
                System.Windows.MessageBox.Show(
                    "端口号无效，请输入 1025–65535 范围内的整数。",
                    "无效输入", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                return;
            }
            // Settings are compared before being assigned, so hints list only fields that really
            // changed and needRestart stays false when nothing did.
            if (cfg.Port != port)
            {
                cfg.Port = port;
                needRestart = true;
                hints.Add("端口");
            }

            var extId = ExtensionIdInput.Text.Trim();
            // An empty ID skips validation and is stored as null; a non-empty ID must be exactly
            // 32 characters, each a lowercase letter or a digit.
            if (!string.IsNullOrEmpty(extId))
            {
                const int CHROME_EXT_ID_LEN = 32;
                var isChromeFormat = extId.Length == CHROME_EXT_ID_LEN
                    && extId.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9');
                if (!isChromeFormat)
                {
                    System.Windows.MessageBox.Show(
                        "扩展 ID 格式无效。\n\n应为 32 位小写字母（a-z 或 a-p，Chrome 使用 base-26 编码）。\n留空表示启动时自动发现 McpFOX 扩展。",
                        "无效输入", System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }
            // Empty input is normalized to null on both sides of the comparison, so clearing an
            // already-null ID does not count as a change.
            if (cfg.Chrome.ExtensionId != (string.IsNullOrEmpty(extId) ? null : extId))
            {
                cfg.Chrome.ExtensionId = string.IsNullOrEmpty(extId) ? null : extId;
                needRestart = true;
                hints.Add("扩展 ID");
            }

            var corsOrigins = CorsInput.Text.Trim();
            // CORS changes never set needRestart. Exactly "*" becomes ["*"]; otherwise the text is
            // split on commas with entries trimmed and blanks dropped, so "a, b,,c" gives three
            // origins and empty text gives an empty list.
            cfg.Http.CorsOrigins = corsOrigins == "*"
                ? ["*"]
                : corsOrigins.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                              .ToList();

            // With ConfigureAwait(false) the code after the save may run on a pool thread, so
            // every control update below goes through the Dispatcher.
            await ConfigurationManager.Instance.SaveAsync().ConfigureAwait(false);

            await Dispatcher.InvokeAsync(() =>
            {
                _configDirty = false;
                SaveBtn.ClearValue(System.Windows.Controls.Button.BackgroundProperty);
                SaveHintText.Text = needRestart
                    ? $"✓ 已保存  ·  {string.Join("、", hints)} 变更需重启服务生效"
                    : "✓ 配置已保存";

                // A restart is offered only if a restart-requiring field changed and the service
                // is running; it then runs on the thread pool.
                if (needRestart && FoxBridgeService.Instance.IsStarted)
                {
                    var result = System.Windows.MessageBox.Show(
                        $"{string.Join("、", hints)} 已更改，是否立即重启 FoxBridge 服务以应用？",
                        "重启确认", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                    if (result == System.Windows.MessageBoxResult.Yes)
                        _ = Task.Run(() => FoxBridgeService.Instance.RestartAsync());
                }
            });
        }

        private void ReRegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FoxBridgeService.Instance.ForceRegister();
                // Re-verifying after the forced registration updates the status line; the success
                // hint then overwrites the hint RefreshRegistration set.
                RefreshRegistration();
                RegHintText.Text = "✓ 注册成功";
            }
            catch (Exception ex)
            {
                RegStatusText.Text = $"注册失败: {ex.Message}";
                RegHintText.Text = "";
            }
        }

        /// <summary>
        /// Each call makes its own timer that stops after its first tick, restoring the button's
        /// text two seconds later.
        /// </summary>
        private void FlashBtn(System.Windows.Controls.Button btn, string flashText, string originalText)
        {
            btn.Content = flashText;
            var t = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            t.Tick += (_, _) =>
            {
                btn.Content = originalText;
                t.Stop();
            };
            t.Start();
        }

        /// <summary>
        /// An unparsable color string falls back to a gray brush instead of throwing from a
        /// refresh.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush TryParseBrush(string hex)
        {
            try
            {
                return new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            }
            catch
            {
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            }
        }
    }
}
