/*
 * Shows one card per connector, SAP and Airi, with its status, endpoint, last error and button
 * states, and lets the user connect, disconnect, health-check or open related windows.
 * StatusChanged handlers are attached on load and removed on closing; they queue a card redraw on
 * the UI thread, and both redraws share MapStatusDisplay. Connect and disconnect handlers never
 * redraw a card themselves, so a card changes only when its connector raises StatusChanged.
 * Messages go to Logger and to a capped in-memory log shown in TxtLog, and the shared _isClosed
 * flag stops UI writes once closing starts.
 */
using System;
using System.ComponentModel;
using System.Windows;
using BRINOTRO.TrayTool.Connectors;
using BRINOTRO.TrayTool.Connectors.Airi;
using BRINOTRO.TrayTool.Connectors.Sap;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI
{
    /// <summary>
    /// 连接器管理面板
    /// SAP + Airi 连接状态 / 连接 / 断开 / 测试
    /// </summary>
    public sealed partial class ConnectorsPanel : Window
    {
        // ──────────────────────────────────────────────
        // 构造
        // ──────────────────────────────────────────────
        private readonly SapConnector _sap;
        private readonly AiriConnector _airi;
        /// <summary>
        /// Written on the UI thread in Window_Closing but read by status handlers that may run on
        /// another thread, hence volatile; once true, the handlers, AppendLog and SetStatus stop
        /// touching controls.
        /// </summary>
        private volatile bool _isClosed;

        /// <summary>
        /// Either connector may be null; the refresh methods then show that card as uninitialized
        /// with its connect, disconnect and test buttons disabled.
        /// </summary>
        public ConnectorsPanel(SapConnector sap, AiriConnector airi)
        {
            _sap = sap;
            _airi = airi;
            InitializeComponent();
        }

        // ──────────────────────────────────────────────
        // 窗口生命周期
        // ──────────────────────────────────────────────

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 订阅连接器状态变更事件
            if (_airi != null) _airi.StatusChanged += OnAiriStatusChanged;
            if (_sap != null) _sap.StatusChanged += OnSapStatusChanged;

            // 初始化卡片显示
            RefreshAiriCard();
            // Both cards are drawn here because nothing else draws them before the first
            // StatusChanged event arrives.
            RefreshSapCard();

            AppendLog("[面板] 连接器管理面板已打开");
            Logger.Debug("[ConnectorsPanel] 已打开");
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _isClosed = true;
            // 取消事件订阅，防止在窗口关闭后仍尝试 Dispatcher.Invoke
            if (_airi != null) _airi.StatusChanged -= OnAiriStatusChanged;
            if (_sap != null) _sap.StatusChanged -= OnSapStatusChanged;
            Logger.Debug("[ConnectorsPanel] 已关闭");
        }

        // ──────────────────────────────────────────────
        // 事件处理
        // ──────────────────────────────────────────────

        private void OnAiriStatusChanged(ConnectorStatus status)
        {
            if (_isClosed) return;
            // The event may come from a non-UI thread, so the redraw is queued on the Dispatcher;
            // _isClosed is checked again inside because the window can begin closing between
            // queueing and running.
            Dispatcher.InvokeAsync(() =>
            {
                if (_isClosed) return;
                RefreshAiriCard();
                AppendLog($"[Airi] 状态变更 → {status}");
            });
        }

        /// <summary>
        /// Same marshalling and double close check as the Airi handler.
        /// </summary>
        private void OnSapStatusChanged(ConnectorStatus status)
        {
            if (_isClosed) return;
            Dispatcher.InvokeAsync(() =>
            {
                if (_isClosed) return;
                RefreshSapCard();
                AppendLog($"[SAP] 状态变更 → {status}");
            });
        }

        // ──────────────────────────────────────────────
        // UI 刷新
        // ──────────────────────────────────────────────

        private void RefreshAiriCard()
        {
            // A null connector is treated as Disabled, so MapStatusDisplay falls through to its
            // default branch.
            var status = _airi?.Status ?? ConnectorStatus.Disabled;
            var (dotColor, statusText, statusColor) = MapStatusDisplay(status);

            DotAiriBrush.Color = dotColor;
            TxtAiriStatus.Text = statusText;
            TxtAiriStatus.Foreground = new System.Windows.Media.SolidColorBrush(statusColor);

            // Endpoint
            if (_airi != null)
            {
                // The endpoint comes from the current configuration on every refresh, not from the
                // connector; a missing Connectors or Airi section shows a dash.
                var cfg = Config.ConfigurationManager.Instance.Current.Connectors?.Airi;
                TxtAiriUrl.Text = cfg?.ResolvedWsUrl ?? "—";
            }
            else
            {
                TxtAiriUrl.Text = "（连接器未初始化）";
            }

            // 错误提示
            var lastError = _airi?.LastError;
            // The error panel shows only for Error with a non-empty message; Error with an empty
            // LastError just hides it.
            if (status == ConnectorStatus.Error && !string.IsNullOrEmpty(lastError))
            {
                TxtAiriError.Text = lastError;
                PanelAiriError.Visibility = Visibility.Visible;
            }
            else
            {
                PanelAiriError.Visibility = Visibility.Collapsed;
            }

            // 按钮状态
            var busy = status == ConnectorStatus.Ready || status == ConnectorStatus.Active;
            // Ready or Active disables Connect and enables Disconnect; Connecting disables both;
            // Error, Disabled and any other status enable Connect only.
            BtnAiriConnect.IsEnabled = _airi != null && !busy && status != ConnectorStatus.Connecting;
            BtnAiriDisconnect.IsEnabled = _airi != null && busy;
            // Test stays enabled in every status, including Connecting and Error, as long as the
            // connector exists.
            BtnAiriTest.IsEnabled = _airi != null;
        }

        private void RefreshSapCard()
        {
            var status = _sap?.Status ?? ConnectorStatus.Disabled;
            var (dotColor, statusText, statusColor) = MapStatusDisplay(status);

            DotSapBrush.Color = dotColor;
            TxtSapStatus.Text = statusText;
            TxtSapStatus.Foreground = new System.Windows.Media.SolidColorBrush(statusColor);

            // Endpoint
            if (_sap != null)
            {
                var cfg = Config.ConfigurationManager.Instance.Current.Connectors?.Sap;
                // SAP shows BaseUrl where the Airi card shows ResolvedWsUrl; the dash fallback is
                // the same.
                TxtSapUrl.Text = cfg?.BaseUrl ?? "—";
            }
            else
            {
                TxtSapUrl.Text = "（连接器未初始化）";
            }

            // 错误提示
            var lastError = _sap?.LastError;
            if (status == ConnectorStatus.Error && !string.IsNullOrEmpty(lastError))
            {
                TxtSapError.Text = lastError;
                PanelSapError.Visibility = Visibility.Visible;
            }
            else
            {
                PanelSapError.Visibility = Visibility.Collapsed;
            }

            // 按钮状态
            var busy = status == ConnectorStatus.Ready || status == ConnectorStatus.Active;
            BtnSapConnect.IsEnabled = _sap != null && !busy && status != ConnectorStatus.Connecting;
            BtnSapDisconnect.IsEnabled = _sap != null && busy;
            BtnSapTest.IsEnabled = _sap != null;
            // Chat depends only on busy; a null connector maps to Disabled, so busy is false and
            // Chat stays disabled as well.
            BtnSapChat.IsEnabled = busy;
        }

        /// <summary>将 ConnectorStatus 映射为显示颜色（圆点色、文字、文字色）</summary>
        private static (System.Windows.Media.Color dotColor, string text, System.Windows.Media.Color textColor)
            MapStatusDisplay(ConnectorStatus status) => status switch
            {
                ConnectorStatus.Ready      => (System.Windows.Media.Color.FromRgb(0x3D, 0xD6, 0x8C), "已就绪",   System.Windows.Media.Color.FromRgb(0x3D, 0xD6, 0x8C)),
                ConnectorStatus.Active     => (System.Windows.Media.Color.FromRgb(0x7B, 0x68, 0xEE), "活跃中",   System.Windows.Media.Color.FromRgb(0x7B, 0x68, 0xEE)),
                ConnectorStatus.Connecting => (System.Windows.Media.Color.FromRgb(0xF0, 0xA0, 0x20), "连接中…", System.Windows.Media.Color.FromRgb(0xF0, 0xA0, 0x20)),
                ConnectorStatus.Error      => (System.Windows.Media.Color.FromRgb(0xE0, 0x52, 0x52), "连接失败", System.Windows.Media.Color.FromRgb(0xE0, 0x52, 0x52)),
                _                          => (System.Windows.Media.Color.FromRgb(0x5A, 0x5A, 0x6A), "未启用",   System.Windows.Media.Color.FromRgb(0x5A, 0x5A, 0x6A)),
            };

        // ──────────────────────────────────────────────
        // Airi 按钮
        // ──────────────────────────────────────────────

        private async void BtnAiriConnect_Click(object sender, RoutedEventArgs e)
        {
            if (_airi == null) return;
            // Disabled to block repeat clicks; this handler never re-enables it, so it becomes
            // clickable again only when a status event runs RefreshAiriCard.
            BtnAiriConnect.IsEnabled = false;
            SetStatus("正在连接 Airi…");
            AppendLog("[Airi] 用户触发连接");
            try
            {
                // Exceptions are caught here because in an async void handler they would otherwise
                // escape to the dispatcher.
                await _airi.ConnectAsync();
            }
            catch (Exception ex)
            {
                AppendLog($"[Airi] 连接失败: {ex.Message}");
                SetStatus($"Airi 连接失败: {ex.Message}");
            }
        }

        private async void BtnAiriDisconnect_Click(object sender, RoutedEventArgs e)
        {
            if (_airi == null) return;
            BtnAiriDisconnect.IsEnabled = false;
            SetStatus("正在断开 Airi…");
            AppendLog("[Airi] 用户触发断开");
            try
            {
                await _airi.DisconnectAsync();
                // Reported as disconnected only after the awaited call returns without throwing;
                // the card itself still waits for the status event.
                SetStatus("Airi 已断开");
            }
            catch (Exception ex)
            {
                AppendLog($"[Airi] 断开失败: {ex.Message}");
                SetStatus($"Airi 断开失败: {ex.Message}");
            }
        }

        private async void BtnAiriTest_Click(object sender, RoutedEventArgs e)
        {
            if (_airi == null) return;
            BtnAiriTest.IsEnabled = false;
            SetStatus("正在测试 Airi 连接…");
            AppendLog("[Airi] 开始健康检查…");

            try
            {
                // The stopwatch covers the whole CheckHealthAsync call, up to the 5000 ms timeout,
                // and its reading is shown only when the check passes; failure or exception shows
                // a dash.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                bool ok = await _airi.CheckHealthAsync(timeoutMs: 5000);
                sw.Stop();

                if (ok)
                {
                    TxtAiriLatency.Text = $"{sw.ElapsedMilliseconds} ms";
                    AppendLog($"[Airi] 健康检查通过 ({sw.ElapsedMilliseconds} ms)");
                    SetStatus("Airi 测试通过");
                }
                else
                {
                    TxtAiriLatency.Text = "—";
                    AppendLog("[Airi] 健康检查失败（服务不可达）");
                    SetStatus("Airi 测试失败");
                }
            }
            catch (Exception ex)
            {
                TxtAiriLatency.Text = "—";
                AppendLog($"[Airi] 健康检查异常: {ex.Message}");
                SetStatus($"Airi 测试异常: {ex.Message}");
            }
            finally
            {
                // Unlike connect and disconnect, Test is re-enabled in every outcome, including an
                // exception.
                BtnAiriTest.IsEnabled = true;
            }
        }

        /// <summary>
        /// The cast gives null when the application object is not BRINOTROTrayApp, and the open
        /// call is then skipped without notice; the log line is written either way.
        /// </summary>
        private void BtnAiriSettings_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[Airi] 打开 Airi 连接器设置窗口");
            (System.Windows.Application.Current as App.BRINOTROTrayApp)?.OpenAiriConnector();
        }

        // ──────────────────────────────────────────────
        // SAP 按钮
        // ──────────────────────────────────────────────

        private async void BtnSapConnect_Click(object sender, RoutedEventArgs e)
        {
            if (_sap == null) return;
            BtnSapConnect.IsEnabled = false;
            SetStatus("正在连接 SAP…");
            AppendLog("[SAP] 用户触发连接");
            try
            {
                // Same flow as the Airi connect handler: the button stays disabled until a status
                // event redraws the SAP card.
                await _sap.ConnectAsync();
            }
            catch (Exception ex)
            {
                AppendLog($"[SAP] 连接失败: {ex.Message}");
                SetStatus($"SAP 连接失败: {ex.Message}");
            }
        }

        private async void BtnSapDisconnect_Click(object sender, RoutedEventArgs e)
        {
            if (_sap == null) return;
            BtnSapDisconnect.IsEnabled = false;
            SetStatus("正在断开 SAP…");
            AppendLog("[SAP] 用户触发断开");
            try
            {
                await _sap.DisconnectAsync();
                SetStatus("SAP 已断开");
            }
            catch (Exception ex)
            {
                AppendLog($"[SAP] 断开失败: {ex.Message}");
                SetStatus($"SAP 断开失败: {ex.Message}");
            }
        }

        private async void BtnSapTest_Click(object sender, RoutedEventArgs e)
        {
            if (_sap == null) return;
            BtnSapTest.IsEnabled = false;
            SetStatus("正在测试 SAP 连接…");
            AppendLog("[SAP] 开始健康检查…");

            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Same timing and 5000 ms timeout as the Airi test; only a passing check shows a
                // latency.
                bool ok = await _sap.CheckHealthAsync(timeoutMs: 5000);
                sw.Stop();

                if (ok)
                {
                    TxtSapLatency.Text = $"{sw.ElapsedMilliseconds} ms";
                    AppendLog($"[SAP] 健康检查通过 ({sw.ElapsedMilliseconds} ms)");
                    SetStatus("SAP 测试通过");
                }
                else
                {
                    TxtSapLatency.Text = "—";
                    AppendLog("[SAP] 健康检查失败（服务不可达）");
                    SetStatus("SAP 测试失败");
                }
            }
            catch (Exception ex)
            {
                TxtSapLatency.Text = "—";
                AppendLog($"[SAP] 健康检查异常: {ex.Message}");
                SetStatus($"SAP 测试异常: {ex.Message}");
            }
            finally
            {
                BtnSapTest.IsEnabled = true;
            }
        }

        private void BtnSapSettings_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[SAP] 打开 SAP 连接器设置窗口");
            (System.Windows.Application.Current as App.BRINOTROTrayApp)?.OpenSapConnector();
        }

        /// <summary>
        /// No connector null check is needed here because RefreshSapCard enables this button only
        /// while SAP is Ready or Active.
        /// </summary>
        private void BtnSapChat_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("[SAP] 打开 SAP 对话窗口");
            (System.Windows.Application.Current as App.BRINOTROTrayApp)?.OpenSapChat();
        }

        // ──────────────────────────────────────────────
        // 日志面板
        // ──────────────────────────────────────────────

        private readonly System.Text.StringBuilder _logBuf = new();
        /// <summary>
        /// Counts lines appended since the last trim or clear, so the buffer needs splitting only
        /// when the cap is passed, not on every append.
        /// </summary>
        private int _logLineCount;
        /// <summary>
        /// Once the count goes past this cap, the buffer is cut back to its newest 400 lines.
        /// </summary>
        private const int MaxLogLines = 500;

        private void BtnClearLog_Click(object sender, RoutedEventArgs e)
        {
            // Buffer and counter are reset together so the counter keeps matching the buffer's
            // line count.
            _logBuf.Clear();
            _logLineCount = 0;
            TxtLog.Text = string.Empty;
            SetStatus("日志已清除");
        }

        private void AppendLog(string msg)
        {
            if (_isClosed) return;
            var line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
            Logger.Debug("[ConnectorsPanel] " + msg);
            // A call from another thread re-queues itself on the Dispatcher and returns, so
            // _logBuf, _logLineCount and TxtLog are changed only on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(() => AppendLog(msg));
                return;
            }
            _logLineCount++;
            _logBuf.AppendLine(line);
            if (_logLineCount > MaxLogLines)
            {
                // Example: the 501st append makes the count 501; the split yields 501 entries (the
                // empty piece after the final newline is dropped), the range keeps the last 400,
                // and Math.Min keeps the range valid if fewer entries exist.
                var all = _logBuf.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var keep = all[^Math.Min(400, all.Length)..];
                _logBuf.Clear();
                _logBuf.AppendJoin('\n', keep);
                _logBuf.AppendLine();
                // The counter is reset to the kept entries, so the next trim happens after another
                // 101 appends.
                _logLineCount = keep.Length;
            }
            // The whole buffer is copied into TxtLog on every append, at most about 500 lines.
            TxtLog.Text = _logBuf.ToString();
            TxtLog.ScrollToEnd();
        }

        private void SetStatus(string msg)
        {
            // No thread check here, unlike AppendLog, so this must be called on the UI thread, as
            // every button handler in the window does.
            if (_isClosed) return;
            TxtStatusBar.Text = msg;
        }
    }
}
