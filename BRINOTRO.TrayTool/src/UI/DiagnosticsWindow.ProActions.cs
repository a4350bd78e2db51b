/*
 * Drives the Pro section of the diagnostics window: it starts an adaptive scan, runs a manual
 * connect, runs the self-test with progress, and copies Markdown reports to the clipboard from the
 * TTNet singletons. It also redraws the Pro9 peer-status and window-sync panels. Long work runs on
 * Task.Run, and every control update made after it goes back through Dispatcher.InvokeAsync. Every
 * control is null-checked before use. The one piece of state this file writes,
 * _lastSelfTestReport, is set by ApplySelfTestReport and read by CopyProSelfTestReport, so the
 * copy works only after a self-test has completed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Pro;
using BRINOTRO.TrayTool.TTNet.Pro.Discovery;
using BRINOTRO.TrayTool.TTNet.Pro.Connection;
using BRINOTRO.TrayTool.TTNet.Diagnostics;

namespace BRINOTRO.TrayTool.UI
{
    public partial class DiagnosticsWindow : Window
    {
        // ─── §Pro：动态发现 + 候选路径池 + 路径质量 + UPnP 诊断 ──────────
        private void TriggerProAdaptiveScan()
        {
            // The button is disabled before the scan starts so it cannot be pressed again while
            // the scan runs; the finally block below restores its label and enabled state whether
            // the scan succeeds or fails.
            if (BtnPro_TriggerScan != null)
            {
                BtnPro_TriggerScan.IsEnabled = false;
                BtnPro_TriggerScan.Content = "⏳ 扫描中…";
            }
            if (TxtPro_ScanResult != null)
                TxtPro_ScanResult.Text = "扫描进行中，请稍候…";

            // This is fire-and-forget. ConfigureAwait(false) lets the continuation run on a pool
            // thread, which is why both the error text and the button reset go through
            // Dispatcher.InvokeAsync. On success, this method writes no result text of its own.
            _ = Task.Run(async () =>
            {
                try { await TTNetProAdaptiveScan.Instance.TriggerNowAsync().ConfigureAwait(false); }
                catch (Exception ex) { await Dispatcher.InvokeAsync(() => { if (TxtPro_ScanResult != null) TxtPro_ScanResult.Text = "扫描失败：" + ex.Message; }); }
                finally { await Dispatcher.InvokeAsync(() => { if (BtnPro_TriggerScan != null) { BtnPro_TriggerScan.IsEnabled = true; BtnPro_TriggerScan.Content = "⚡ 立即扫描"; } }); }
            });
        }

        private void CopyProSwitchHistory()
        {
            // At most 50 records are fetched. If none come back, the user sees an information box
            // and returns early, so the clipboard keeps whatever it held before.
            var history = TTNetProPathHealthMonitor.Instance.GetSwitchHistory(50);
            if (history.Count == 0) { MessageBox.Show("切换历史为空。", "TTNet_Pro", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("# TTNet_Pro 路径切换历史");
            sb.AppendLine($"> 导出时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();
            // Each record contributes its Summary as one line, in the order GetSwitchHistory
            // returns them.
            foreach (var r in history) sb.AppendLine(r.Summary);
            Clipboard.SetText(sb.ToString());
            TTNetLogger.Info(TTNetTag.Pro, "[DiagPro] Switch history copied.");
        }

        private void CopyProReport()
        {
            // The five singletons are read once, and the report sections follow in a fixed order:
            // counters, candidate pool, path quality, then the last 20 switches.
            var discovery      = TTNetProDiscoveryEngine.Instance;
            var pool           = TTNetProCandidatePool.Instance;
            var healthMonitor  = TTNetProPathHealthMonitor.Instance;
            var upnp           = TTNetProUpnpMapper.Instance;
            var scan           = TTNetProAdaptiveScan.Instance;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"# TTNet_Pro 综合报告");
            sb.AppendLine($"> 生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            // 基本统计
            var connectedNodes = TTNetFacade.Instance.GetConnectedPeers();
            sb.AppendLine("## 模块统计");
            sb.AppendLine($"- **已握手连接节点：{connectedNodes.Count} 台**");
            // The TTID list is written only when there is at least one peer. Each ID is cut to its
            // first 8 characters, and shorter IDs are kept whole but still get the ellipsis, e.g.
            // "abc" becomes "abc…".
            if (connectedNodes.Count > 0)
                sb.AppendLine($"  - TTIDs: {string.Join(", ", connectedNodes.Select(t => (t.Length >= 8 ? t[..8] : t) + "…"))}");
            sb.AppendLine($"- SSDP 发现事件：{discovery.TotalDiscoveryEvents}");
            sb.AppendLine($"- 去重抑制：{discovery.DedupSuppressed}");
            sb.AppendLine($"- PeerCache 命中：{discovery.CacheHits}");
            // Race results are written as succeeded/started; for example, 3 wins out of 5 races
            // prints "3/5 成功".
            sb.AppendLine($"- CandidatePool 竞速：{pool.RaceSucceeded}/{pool.RaceStarted} 成功");
            sb.AppendLine($"- PathHealth 探测：{healthMonitor.TotalProbes}");
            sb.AppendLine($"- 质量劣化检测：{healthMonitor.TotalDegradedDetected}");
            sb.AppendLine($"- 路径切换：{healthMonitor.TotalSwitchSucceeded}/{healthMonitor.TotalSwitchAttempts}");
            sb.AppendLine($"- AdaptiveScan 完成轮次：{scan.ScansCompleted}");
            sb.AppendLine($"- UPnP 状态：{upnp.LastStatus}  外网={upnp.ExternalIp}");
            sb.AppendLine();

            // 候选池快照
            sb.AppendLine("## 候选池快照");
            // Each snapshot item is deconstructed into a TTID and its entry list. The TTID is
            // shortened the same way as above, and each entry line is the entry's own ToString
            // text.
            foreach (var (ttid, entries) in pool.GetPoolSnapshot())
            {
                sb.AppendLine($"  {(ttid.Length >= 8 ? ttid[..8] : ttid)}…  ({entries.Count} 条)");
                foreach (var e in entries) sb.AppendLine($"    {e}");
            }
            sb.AppendLine();

            // 路径质量快照
            sb.AppendLine("## 路径质量快照");
            var snapshots = healthMonitor.GetAllSnapshots();
            // F0 rounds the RTT to whole milliseconds and P0 prints the loss rate as a percentage
            // with no decimals. For example, a loss rate of 0.034 prints as about 3 %, with
            // spacing that depends on the current culture. Score keeps two decimals.
            foreach (var s in snapshots)
                sb.AppendLine($"  {s.PathKey}  RTT={s.AverageRttMs:F0}ms  " +
                              $"Loss={s.PacketLossRate:P0}  " +
                              $"Score={s.QualityScore:F2}  {s.QualityLabel}");
            sb.AppendLine();

            // 切换历史摘要
            sb.AppendLine("## 最近路径切换（最多20条）");
            // This is a separate call capped at 20 records, independent of the 50-record limit in
            // CopyProSwitchHistory.
            foreach (var r in healthMonitor.GetSwitchHistory(20))
                sb.AppendLine($"  {r.Summary}");

            Clipboard.SetText(sb.ToString());
            TTNetLogger.Info(TTNetTag.Pro, "[DiagPro] Pro report copied.");
        }

        // ─── §Pro：手动握手 ──────────────────────────────────────────────
        private static void SafeProSet(TextBlock tb, string text)
        {
            // Writing goes through this helper so that a control that is null does not throw.
            if (tb != null) tb.Text = text;
        }

        private void ExecuteManualConnect()
        {
            // The null-conditional chain turns a missing box or missing text into an empty string,
            // which the check below then rejects.
            var ipText   = TxtPro_ManualIp?.Text?.Trim()   ?? string.Empty;
            var portText = TxtPro_ManualPort?.Text?.Trim() ?? string.Empty;

            // Empty input, the placeholder text "192.168.x.x", and anything IPAddress.TryParse
            // refuses are all rejected. Because TryParse also accepts IPv6 text, this check on its
            // own does not limit the input to IPv4.
            if (string.IsNullOrEmpty(ipText) || ipText == "192.168.x.x" ||
                !System.Net.IPAddress.TryParse(ipText, out _))
            { SafeProSet(TxtPro_ManualStatus, "⚠️ 请填写有效 IPv4 地址（如 192.168.1.10）。"); return; }

            // Only whole numbers from 1 to 65535 pass. For example, "0", "70000" and "abc" all
            // stop here with the warning.
            if (!int.TryParse(portText, out var port) || port <= 0 || port > 65535)
            { SafeProSet(TxtPro_ManualStatus, "⚠️ 端口无效（1–65535），TTNet 默认端口为 57891。"); return; }

            // The button stays disabled until the background task posts its result back to the UI
            // thread.
            if (BtnPro_ManualConnect != null) BtnPro_ManualConnect.IsEnabled = false;
            SafeProSet(TxtPro_ManualStatus, $"⏳ 正在连接 {ipText}:{port}…");
            TTNetLogger.Info(TTNetTag.Transport, $"[ManualConnect] 用户发起手动握手 → {ipText}:{port}");

            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                string statusMsg;
                try
                {
                    var probeKey = $"probe-{ipText.Replace('.', '-')}-{port}";
                    await TTNetFacade.Instance.ConnectAsync(probeKey, ipText, port).ConfigureAwait(false);
                    statusMsg = $"✅ 连接指令已发出 → {ipText}:{port}" +
                                $"（probeKey={probeKey[..Math.Min(24, probeKey.Length)]}…）。" +
                                $"等待 Hello 握手，握手完成后节点将出现在综合报告中。";
                    TTNetLogger.Info(TTNetTag.Transport, $"[ManualConnect] ConnectAsync dispatched for {ipText}:{port}");
                }
                catch (Exception ex)
                {
                    statusMsg = $"❌ 连接失败：{ex.Message}";
                    TTNetLogger.Warning(TTNetTag.Transport, $"[ManualConnect] Failed for {ipText}:{port} — {ex.Message}");
                }
                // statusMsg is assigned on both the success and failure paths before this point,
                // and the button is re-enabled in either case.
                await Dispatcher.InvokeAsync(() =>
                {
                    SafeProSet(TxtPro_ManualStatus, statusMsg);
                    if (BtnPro_ManualConnect != null) BtnPro_ManualConnect.IsEnabled = true;
                });
            });
        }

        // ─── §Pro：自检测试 ─────────────────────────────────────────────
        private void RunProSelfTest()
        {
            if (BtnPro_RunSelfTest != null) BtnPro_RunSelfTest.IsEnabled = false;
            if (TxtPro_TestStatus  != null) TxtPro_TestStatus.Text  = "运行中…";
            if (TxtPro_TestSummary != null) TxtPro_TestSummary.Text = "";
            // The bar advances by one for each progress message, capped at Maximum, and
            // ApplySelfTestReport fills it completely at the end.
            if (PbPro_SelfTest     != null) { PbPro_SelfTest.Value = 0; PbPro_SelfTest.Maximum = 11; }
            if (DotPro_TestStatus  != null)
                DotPro_TestStatus.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x3B, 0x82, 0xF6));

            TTNetLogger.Info(TTNetTag.Pro, "[DiagPro] Self-test started.");

            var selfTest = TTNetProSelfTest.Instance;
            // The handler is attached before the run starts and removed in the finally block
            // below, so each run adds exactly one subscription and then takes it away.
            selfTest.OnProgress += OnSelfTestProgress;

            _ = Task.Run(async () =>
            {
                try
                {
                    ProTestReport report;
                    try
                    {
                        report = await selfTest.RunAllAsync().ConfigureAwait(false);
                        var r = report;
                        // The dispatcher call is not awaited. Progress updates queued earlier at
                        // the same priority run first, so the report's final values are applied
                        // after them.
                        _ = Dispatcher.InvokeAsync(() => ApplySelfTestReport(r));
                    }
                    catch (Exception ex)
                    {
                        // On failure, only the status text and the button are restored. The
                        // summary, the status dot and the progress bar keep the state set when the
                        // run began.
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            if (TxtPro_TestStatus != null)
                                TxtPro_TestStatus.Text = "自检运行异常：" + ex.Message;
                            if (BtnPro_RunSelfTest != null)
                                BtnPro_RunSelfTest.IsEnabled = true;
                        });
                    }
                }
                finally
                {
                    selfTest.OnProgress -= OnSelfTestProgress;
                }
            });
        }

        private void OnSelfTestProgress(string msg)
        {
            // The self-test raises this callback from its own thread. The dispatcher call moves
            // the update onto the UI thread, and Math.Min stops the bar from going past Maximum.
            this.Dispatcher.InvokeAsync(() =>
            {
                if (TxtPro_TestStatus != null) TxtPro_TestStatus.Text = msg;
                if (PbPro_SelfTest != null)
                    PbPro_SelfTest.Value = Math.Min(PbPro_SelfTest.Value + 1, PbPro_SelfTest.Maximum);
            });
        }

        private void ApplySelfTestReport(ProTestReport report)
        {
            // The report is kept here for CopyProSelfTestReport.
            _lastSelfTestReport = report;

            if (DgPro_SelfTest != null)
                DgPro_SelfTest.ItemsSource = report.Items;

            if (TxtPro_TestSummary != null)
            {
                TxtPro_TestSummary.Text       = report.OverallLabel;
                // OverallColor is a string that must be a format ColorConverter accepts, such as
                // "#RRGGBB" or a named color. The same parsed colour is used for both the summary
                // text and the status dot.
                TxtPro_TestSummary.Foreground  = new SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(report.OverallColor));
            }
            if (DotPro_TestStatus != null)
                DotPro_TestStatus.Background = new SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(report.OverallColor));

            if (TxtPro_TestStatus != null)
                TxtPro_TestStatus.Text = $"完成（{report.TotalMs}ms）— {report.Passed} 通过 / {report.Failed} 失败";
            // The bar is forced to full however many progress messages actually arrived.
            if (PbPro_SelfTest != null) PbPro_SelfTest.Value = PbPro_SelfTest.Maximum;
            if (BtnPro_RunSelfTest != null) BtnPro_RunSelfTest.IsEnabled = true;

            TTNetLogger.Info(TTNetTag.Pro, $"[DiagPro] Self-test done: {report.Passed} pass / {report.Failed} fail in {report.TotalMs}ms");
        }

        private void CopyProSelfTestReport()
        {
            // This stays null until a self-test has completed in this window instance.
            if (_lastSelfTestReport == null)
            {
                MessageBox.Show("请先运行自检测试。", "无测试报告", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Clipboard.SetText(_lastSelfTestReport.ToMarkdown());
            TTNetLogger.Info(TTNetTag.Pro, "[DiagPro] Self-test report copied.");
        }

        // ─── §Pro9 刷新 ─────────────────────────────────────────────────
        private void RefreshPro9PeerStatus(TTNetPeerStatusChangedEvent e = null)
        {
            try
            {
                var status = TTNetPeerStatusService.Instance;
                // When an event is passed in, its values win over the service's current values. A
                // null event, as in a manual refresh, reads everything from the service.
                int count = e?.ConnectedCount ?? status.ConnectedCount;
                var level = e?.Level ?? status.Level;
                // The label falls back to LevelToLabel if there is no event or the event carries
                // no label.
                var label = e?.LevelLabel
                            ?? TTNetPeerStatusService.LevelToLabel(level, count);
                bool scanning = status.IsScanning;

                if (TxtPro9_PeerCount != null) TxtPro9_PeerCount.Text = $"{count} 台";
                if (TxtPro9_Level     != null) TxtPro9_Level.Text     = label;
                if (TxtPro9_ScanStatus != null)
                    TxtPro9_ScanStatus.Text = scanning ? "扫描中…" : "就绪";

                // 等级色点
                if (DotPro9_Level != null)
                {
                    var col = TTNetPeerStatusService.LevelToColor(level);
                    DotPro9_Level.Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(col.R, col.G, col.B));
                }

                // 节点列表
                if (StkPro9_Peers != null)
                {
                    // The list is rebuilt from scratch on every refresh, so rows never pile up.
                    StkPro9_Peers.Children.Clear();
                    var peers = status.GetPeerSummaries();
                    if (peers.Count == 0)
                    {
                        StkPro9_Peers.Children.Add(new TextBlock
                        {
                            Text = "（无已握手节点）",
                            Foreground = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(0x80, 0x80, 0x90)),
                            FontSize = 10
                        });
                    }
                    else
                    {
                        foreach (var p in peers)
                        {
                            // A negative latency is shown as "—".
                            var latStr = p.LatencyMs >= 0 ? $"{p.LatencyMs}ms" : "—";
                            // 延迟色：<20ms 绿 / <80ms 蓝 / ≥80ms 橙
                            var latColor = p.LatencyMs < 20
                                ? System.Windows.Media.Color.FromRgb(0x4D, 0xCA, 0x65)
                                : p.LatencyMs < 80
                                    ? System.Windows.Media.Color.FromRgb(0x52, 0x88, 0xC1)
                                    : System.Windows.Media.Color.FromRgb(0xF5, 0xA6, 0x23);

                            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
                            var dot = new Border
                            {
                                Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
                                Background = new System.Windows.Media.SolidColorBrush(latColor),
                                VerticalAlignment = VerticalAlignment.Center,
                                Margin = new Thickness(0, 0, 5, 0)
                            };
                            var nameLatency = new TextBlock
                            {
                                Text = $"{p.DisplayName}  {latStr}",
                                Foreground = new System.Windows.Media.SolidColorBrush(
                                    System.Windows.Media.Color.FromRgb(0xD1, 0xD5, 0xDB)),
                                FontSize = 10,
                                VerticalAlignment = VerticalAlignment.Center
                            };
                            // The dot is docked to the left. The text is the last child, so with
                            // DockPanel's default LastChildFill it takes the remaining width.
                            DockPanel.SetDock(dot, Dock.Left);
                            row.Children.Add(dot);
                            row.Children.Add(nameLatency);
                            StkPro9_Peers.Children.Add(row);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error is logged and swallowed, which can leave the panel only partly
                // updated.
                BRINOTRO.TrayTool.TTNet.Diagnostics.TTNetLogger.Warning(
                    BRINOTRO.TrayTool.TTNet.Diagnostics.TTNetTag.Pro,
                    "[DiagPro9] RefreshPro9PeerStatus error: " + ex.Message);
            }
        }

        // ─── §Pro9 窗口同步状态刷新 ──────────────────────────────────────
        private void RefreshPro9WindowSync()
        {
            try
            {
                var sync = TTNet.Sync.TTWindowSyncService.Instance;
                // Each counter is written as plain ToString text, and a missing control simply
                // skips its field.
                if (TxtPro9_SyncMode      != null) TxtPro9_SyncMode.Text      = sync.SyncMode.ToString();
                if (TxtPro9_BroadcastCount != null) TxtPro9_BroadcastCount.Text = sync.BroadcastCount.ToString();
                if (TxtPro9_SuppressedCount != null) TxtPro9_SuppressedCount.Text = sync.SuppressedCount.ToString();
                if (TxtPro9_ReceivedCount  != null) TxtPro9_ReceivedCount.Text  = sync.ReceivedCount.ToString();
                if (TxtPro9_AppliedCount   != null) TxtPro9_AppliedCount.Text   = sync.AppliedCount.ToString();
            }
            catch (Exception ex)
            {
                BRINOTRO.TrayTool.TTNet.Diagnostics.TTNetLogger.Warning(
                    BRINOTRO.TrayTool.TTNet.Diagnostics.TTNetTag.Pro,
                    "[DiagPro9] RefreshPro9WindowSync error: " + ex.Message);
            }
        }

        // ─── §Pro9 按钮事件 ─────────────────────────────────────────────
        private void BtnPro9_Refresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The refresh is requested, then the panel is redrawn at once from the service's
            // current state without an event, so results that arrive later are not shown by this
            // redraw.
            TTNetPeerStatusService.Instance.RequestManualRefresh();
            RefreshPro9PeerStatus();
        }

        private void BtnPro9_Copy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var status = TTNetPeerStatusService.Instance;
                var sync   = TTNet.Sync.TTWindowSyncService.Instance;
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("## §Pro9 联机状态快照");
                sb.AppendLine($"> {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine();
                // These values come straight from the service, never from an event.
                sb.AppendLine($"- **联机数量**: {status.ConnectedCount}");
                sb.AppendLine($"- **等级**: {status.Level}  {TTNetPeerStatusService.LevelToLabel(status.Level, status.ConnectedCount)}");
                sb.AppendLine();
                sb.AppendLine("### 已握手节点");
                var peers = status.GetPeerSummaries();
                if (peers.Count == 0) sb.AppendLine("（无）");
                else foreach (var p in peers)
                    sb.AppendLine($"- {p.DisplayName}  TTID={p.Ttid.Substring(0, Math.Min(8, p.Ttid.Length))}  Lat={p.LatencyMs}ms");
                sb.AppendLine();
                sb.AppendLine("### 窗口同步");
                sb.AppendLine($"- 模式: {sync.SyncMode}");
                sb.AppendLine($"- 广播: {sync.BroadcastCount}  抑制: {sync.SuppressedCount}  接收: {sync.ReceivedCount}  应用: {sync.AppliedCount}");
                Clipboard.SetText(sb.ToString());
                TTNet.Diagnostics.TTNetLogger.Info(
                    TTNet.Diagnostics.TTNetTag.Pro, "[DiagPro9] Snapshot copied.");
            }
            catch (Exception ex)
            {
                TTNet.Diagnostics.TTNetLogger.Warning(
                    TTNet.Diagnostics.TTNetTag.Pro, "[DiagPro9] Copy snapshot error: " + ex.Message);
            }
        }

        // ─── §Pro9 同步模式按钮 ─────────────────────────────────────────
        private void BtnPro9_SyncMode_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The button's Tag must be a string that Enum.TryParse maps to a WindowSyncMode,
            // either by member name (case-sensitive in this overload) or by numeric text. Anything
            // else leaves the mode unchanged and logs nothing.
            if (sender is System.Windows.Controls.Button btn
                && btn.Tag is string tag
                && Enum.TryParse<TTNet.Sync.WindowSyncMode>(tag, out var mode))
            {
                // After the mode is set, the sync panel is redrawn immediately so it shows the new
                // mode.
                TTNet.Sync.TTWindowSyncService.Instance.SyncMode = mode;
                RefreshPro9WindowSync();
                TTNet.Diagnostics.TTNetLogger.Info(
                    TTNet.Diagnostics.TTNetTag.Pro,
                    $"[DiagPro9] SyncMode changed to {mode} via UI.");
            }
        }
    }
}
