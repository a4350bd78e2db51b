/*
 * Backs three diagnostic tabs of a WPF window: the TTNet report and LAN reachability test tab, a
 * TTNet health tab, and a TTS status panel. The LAN test runs on a background task, and its
 * progress and final result come back through the OnK_ event handlers, which fill the summary
 * fields and re-enable the button. The health tab is built entirely in code by InitTTNetHealthTab
 * and keeps its controls in fields. The apply methods update those fields and return early while
 * they are still null. Background tasks send their UI changes back to the UI thread through
 * Dispatcher.InvokeAsync.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Discovery;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.Voice.Tts;
using Microsoft.Win32;

#pragma warning disable CS1591

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// DiagnosticsWindow — 诊断工具（开发调试用）。
///
/// §M tab（TTS 播报诊断）— 诊断子系统，**不影响用户正常使用**。
///   显示引擎状态 + 日志 + 朗读测试按钮。
/// </summary>
public partial class DiagnosticsWindow
{
    #region §K — TTNet Diagnostics Actions

    /// <summary>
    /// A null report viewer and empty text both count as no report, so either case only logs a
    /// warning telling the user to generate a report first.
    /// </summary>
    private void CopyK_Report()
    {
        var report = K_ReportViewer?.Text;
        if (!string.IsNullOrEmpty(report))
        {
            System.Windows.Clipboard.SetText(report);
            AppendLog("[TTNet] 报告已复制到剪贴板。", "INFO");
        }
        else
        {
            AppendLog("[TTNet] 请先点击「生成报告」。", "WARN");
        }
    }

    /// <summary>
    /// Nothing is written unless the dialog returns true, and a write failure is logged as FAIL
    /// instead of being thrown to the caller.
    /// </summary>
    private void SaveK_Report()
    {
        var report = K_ReportViewer?.Text;
        if (string.IsNullOrEmpty(report))
        {
            AppendLog("[TTNet] 请先点击「生成报告」。", "WARN");
            return;
        }

        // The proposed file name carries a local timestamp down to the second, so two saves made
        // in the same second propose the same name.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存 TTNet 诊断报告",
            Filter = "Markdown 文件 (*.md)|*.md|文本文件 (*.txt)|*.txt",
            FileName = $"ttnet_diag_{DateTime.Now:yyyyMMdd_HHmmss}.md",
            DefaultDirectory = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.Desktop),
        };
        if (dlg.ShowDialog() == true)
        {
            try
            {
                // Encoding.UTF8 makes File.WriteAllText put a byte order mark before the text.
                System.IO.File.WriteAllText(dlg.FileName, report,
                    System.Text.Encoding.UTF8);
                AppendLog("[TTNet] 报告已保存: " + dlg.FileName, "PASS");
            }
            catch (Exception ex)
            {
                AppendLog("[TTNet] 报告保存失败: " + ex.Message, "FAIL");
            }
        }
    }

    // ── §7: LAN Test ─────────────────────────────────────────────────────────

    /// <summary>§7: 手动触发 LAN 探活。异步，不阻塞 UI。</summary>
    private void RunK_LanTest()
    {
        // The button stays disabled until OnK_LanTestCompleted or the catch block below re-enables
        // it. The success path of the task re-enables nothing by itself.
        var btn = this.BtnK_RunLanTest;
        if (btn != null) btn.IsEnabled = false;   // 防止连击

        var statusText = this.K_LanTestStatus;
        if (statusText != null) statusText.Text = "⏳ 探活中…";

        var reportBox = this.K_LanReportViewer;
        if (reportBox != null) reportBox.Text = "正在探活，请稍候…";

        TTNetLogger.Info(TTNetTag.Discovery, "[DiagWin] §7 LAN 测试由用户启动。");

        // The task is discarded, so the method returns at once and exceptions are seen only by the
        // catch inside it. ConfigureAwait(false) lets the continuation run off the UI thread,
        // which is why the catch goes through the Dispatcher.
        _ = Task.Run(async () =>
        {
            try
            {
                await TTLanTestService.Instance.RunTestAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // 异常路径不会触发 LanTestCompletedEvent，需兜底重置 UI
                await Dispatcher.InvokeAsync(() =>
                {
                    // Only the status text and the button are reset here. The report viewer keeps
                    // its please-wait text.
                    if (K_LanTestStatus != null) K_LanTestStatus.Text = "❌ 测试失败: " + ex.Message;
                    if (BtnK_RunLanTest != null) BtnK_RunLanTest.IsEnabled = true;
                });
            }
        });
    }

    /// <summary>§7: 局域网探活单节点完成（实时进度）。</summary>
    private void OnK_LanTestPeerResult(LanTestPeerResultEvent e)
    {
        // 可选：实时显示当前正在测的节点
        if (K_LanTestStatus != null)
            K_LanTestStatus.Text = "⏳ 已测 " + e.PeerName + "…";
    }

    /// <summary>§7: 局域网探活全部完成。</summary>
    private void OnK_LanTestCompleted(LanTestCompletedEvent e)
    {
        // 更新报告
        if (K_LanReportViewer != null)
            K_LanReportViewer.Text = e.ReportMarkdown;

        // 更新摘要列
        if (K_LanTested != null)
            K_LanTested.Text = e.TestedCount.ToString();
        // The colour is green when every tested peer was reachable, red when none was, and amber
        // otherwise. With zero peers tested, 0 == 0 matches the first branch, so an empty test
        // shows a green "0/0".
        if (K_LanReachable != null)
        {
            K_LanReachable.Text = $"{e.ReachableCount}/{e.TestedCount}";
            K_LanReachable.Foreground = e.ReachableCount == e.TestedCount
                ? new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50))
                : e.ReachableCount == 0
                    ? new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36))
                    : new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));
        }
        // A negative overall average means there is no RTT value and shows "N/A". Zero is still
        // shown as "0 ms".
        if (K_LanAvgRtt != null)
            K_LanAvgRtt.Text = e.AvgRttMsOverall >= 0 ? $"{e.AvgRttMsOverall} ms" : "N/A";
        // DateTimeOffset.MinValue from the service means no test time has been recorded, which is
        // shown as a dash. Otherwise the time is converted to local time and shown as hours,
        // minutes and seconds only.
        if (K_LanLastTime != null)
            K_LanLastTime.Text = TTLanTestService.Instance.LastTestAt == DateTimeOffset.MinValue
                ? "—"
                : TTLanTestService.Instance.LastTestAt.LocalDateTime.ToString("HH:mm:ss");

        if (K_LanTestStatus != null)
            K_LanTestStatus.Text = $"✅ 完成 ({e.ReachableCount}/{e.TestedCount} 可达)";
        if (BtnK_RunLanTest != null)
            BtnK_RunLanTest.IsEnabled = true;

        // The log line prints the raw average, so a negative average that shows "N/A" in the
        // column appears here as its number.
        AppendLog($"[TTNet] LAN 测试完成: {e.ReachableCount}/{e.TestedCount} 可达, " +
                  $"avg RTT={e.AvgRttMsOverall}ms",
            "PASS");
    }

    /// <summary>
    /// Unlike CopyK_Report, an empty viewer logs nothing here, and clipboard exceptions are caught
    /// and logged as FAIL.
    /// </summary>
    private void CopyK_LanReport()
    {
        var report = K_LanReportViewer?.Text;
        if (!string.IsNullOrEmpty(report))
        {
            try
            {
                System.Windows.Clipboard.SetText(report);
                AppendLog("[TTNet] LAN 报告已复制到剪贴板。", "PASS");
            }
            catch (Exception ex)
            {
                AppendLog("[TTNet] 复制失败: " + ex.Message, "FAIL");
            }
        }
    }

    /// <summary>
    /// Follows the same flow as SaveK_Report, with a LAN-specific file name prefix and a warning
    /// that asks the user to run the test first.
    /// </summary>
    private void SaveK_LanReport()
    {
        var report = K_LanReportViewer?.Text;
        if (string.IsNullOrEmpty(report))
        {
            AppendLog("[TTNet] 请先运行 LAN 测试。", "WARN");
            return;
        }

        var dlg = new SaveFileDialog
        {
            Title = "保存 LAN 测试报告",
            Filter = "Markdown 文件 (*.md)|*.md|文本文件 (*.txt)|*.txt",
            FileName = $"ttnet_lan_test_{DateTime.Now:yyyyMMdd_HHmmss}.md",
            DefaultDirectory = System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.Desktop),
        };
        if (dlg.ShowDialog() == true)
        {
            try
            {
                System.IO.File.WriteAllText(dlg.FileName, report,
                    System.Text.Encoding.UTF8);
                AppendLog("[TTNet] LAN 报告已保存: " + dlg.FileName, "PASS");
            }
            catch (Exception ex)
            {
                AppendLog("[TTNet] 报告保存失败: " + ex.Message, "FAIL");
            }
        }
    }

    #endregion

    // =====================================================================
    // §L — TTNet Health Tab
    // =====================================================================

    /// <summary>
    /// 插入 §L Tab（在 TabMain 末尾添加）。
    /// </summary>
    private void InitTTNetHealthTab()
    {
        // The controls stored in the _tbL_, _pbL_ and _icL_ fields are the ones the apply methods
        // later update, so no health data can appear until this method has run.
        var tabItem = new TabItem { Header = "L. TTNet Health" };

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0) };
        var sp     = new StackPanel { Margin = new Thickness(12, 10, 12, 10), Orientation = Orientation.Vertical };

        // 标题
        sp.Children.Add(new TextBlock { Text = "TTNet 网络健康", FontSize = 15, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });

        // 评分行
        var scoreRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        // The grid has a fixed 90-wide caption column, a star column so the progress bar takes the
        // remaining width, and a fixed 80-wide label column.
        scoreRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });   // 健康分:
        scoreRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 进度条
        scoreRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });   // 标签

        _tbL_Score = new TextBlock { Text = "健康分：", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
        Grid.SetColumn(_tbL_Score, 0);
        scoreRow.Children.Add(_tbL_Score);

        // The bar ranges from 0 to 1, the same scale as the health score. Callers clamp scores
        // into this range before assigning them.
        _pbL_Score = new ProgressBar { Minimum = 0, Maximum = 1, Value = 0, Height = 14, Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(_pbL_Score, 1);
        scoreRow.Children.Add(_pbL_Score);

        _tbL_Label = new TextBlock { Text = "—", FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right };
        Grid.SetColumn(_tbL_Label, 2);
        scoreRow.Children.Add(_tbL_Label);

        sp.Children.Add(scoreRow);

        // 统计行
        _tbL_Stats = new TextBlock { Text = "—", Foreground = new SolidColorBrush(Color.FromRgb(0x96,0x96,0xA0)), Margin = new Thickness(0, 0, 0, 8), FontSize = 11 };
        sp.Children.Add(_tbL_Stats);

        sp.Children.Add(new Separator { Margin = new Thickness(0, 0, 0, 8) });

        // 节点表格
        sp.Children.Add(new TextBlock { Text = "各节点状态", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        _icL_Peers = new ItemsControl { Margin = new Thickness(0, 0, 0, 8) };
        sp.Children.Add(_icL_Peers);

        // 最后更新
        _tbL_LastUpdate = new TextBlock { Text = "—", FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(0x82,0x82,0x8C)), Margin = new Thickness(0, 4, 0, 8) };
        sp.Children.Add(_tbL_LastUpdate);

        // 操作按钮
        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };

        var btnRefresh = new Button { Content = "刷新 Refresh", Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
        // Refresh builds a new report on demand. Copy Report uses the cached report if there is
        // one.
        btnRefresh.Click += (_, _) => RefreshL_HealthNow();
        btnRow.Children.Add(btnRefresh);

        var btnCopyReport = new Button { Content = "复制报告 Copy Report", Padding = new Thickness(10, 4, 10, 4) };
        btnCopyReport.Click += (_, _) => CopyL_HealthReport();
        btnRow.Children.Add(btnCopyReport);

        sp.Children.Add(btnRow);

        scroll.Content = sp;
        // The tab is added only if the element named TabMain is a TabControl. Otherwise it is
        // built and subscribed but never shown.
        tabItem.Content = scroll;

        // 找到 TabControl，添加 Tab
        if (FindName("TabMain") is TabControl tabControl)
            tabControl.Items.Add(tabItem);

        // 订阅健康更新事件
        _ttnetHealthSub = TTNetEventBus.Instance.Subscribe<TTNetHealthUpdatedEvent>(e =>
        {
            // Each event is queued onto the UI thread before any control is touched, so the thread
            // that publishes the event does not matter.
            Dispatcher.InvokeAsync(() => OnL_HealthUpdated(e));
        });
        // 自动刷新一次
        var report = TTNetHealthService.Instance.LatestReport;
        // Shows the service's cached report at once if one exists. Otherwise the fields keep their
        // dash placeholders until an update event arrives or Refresh is clicked.
        if (report != null) ApplyL_Report(report);
    }

    private void OnL_HealthUpdated(TTNetHealthUpdatedEvent e)
    {
        // Header values come from the event, but the peer rows are rebuilt from the service's
        // LatestReport, and that step is skipped when LatestReport is null. Unlike ApplyL_Report,
        // this path has no NoNodes case.
        if (_pbL_Score == null) return;
        // The score is clamped into the bar's range: 1.3 becomes 1 and -0.2 becomes 0. The colour
        // uses the unclamped score.
        _pbL_Score.Value = Math.Max(0, Math.Min(1, e.HealthScore));
        _tbL_Label.Text  = e.HealthLabel;
        _tbL_Label.Foreground = new SolidColorBrush(HealthScoreToColor(e.HealthScore));
        // Degraded and offline peers are not separated here. With 5 total and 3 online, the text
        // shows 2 for the two groups combined.
        _tbL_Stats.Text  = $"{e.OnlinePeers} 在线 / {e.TotalPeers - e.OnlinePeers} 离线+降级  |  平均延迟：{e.AvgRttMs} ms";
        _tbL_LastUpdate.Text = $"最后更新：{DateTime.Now:HH:mm:ss}";

        // 刷新节点列表
        var report = TTNetHealthService.Instance.LatestReport;
        if (report != null) ApplyL_PeerList(report);
    }

    private void RefreshL_HealthNow()
    {
        // Builds a fresh report synchronously on the UI thread instead of waiting for the next
        // health event.
        var report = TTNetHealthService.Instance.GenerateReport();
        ApplyL_Report(report);
    }

    private void ApplyL_Report(TTNetHealthReport report)
    {
        if (_pbL_Score == null) return;
        // NoNodes is matched as an exact string. In that case the bar is shown full with a
        // grey-blue label and a hint, instead of a score colour and statistics.
        var isNoNodes = report.HealthLabel == "NoNodes";
        _pbL_Score.Value = isNoNodes ? 1.0 : Math.Max(0, Math.Min(1, report.HealthScore));
        _tbL_Label.Text  = isNoNodes ? "无节点" : report.HealthLabel;
        _tbL_Label.Foreground = isNoNodes
            ? new SolidColorBrush(Color.FromRgb(0x78,0x90,0xA0))
            : new SolidColorBrush(HealthScoreToColor(report.HealthScore));
        _tbL_Stats.Text  = isNoNodes
            ? "尚未发现任何 TTNet 节点。请确认局域网内其他主机已启动 BRINOTRO TrayTool。"
            : $"{report.OnlinePeers} 在线 / {report.DegradedPeers} 降级 / {report.OfflinePeers} 离线  |  " +
              $"平均延迟：{report.AvgRttMs} ms  最高：{report.MaxRttMs} ms";
        _tbL_LastUpdate.Text = $"最后更新：{DateTime.Now:HH:mm:ss}";
        ApplyL_PeerList(report);
    }

    private void ApplyL_PeerList(TTNetHealthReport report)
    {
        if (_icL_Peers == null) return;
        // Rows are rebuilt from scratch on every call, so repeated updates never duplicate
        // entries.
        _icL_Peers.Items.Clear();

        foreach (var p in report.Peers)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };

            // Any state other than the four listed falls to grey.
            var stateColor = p.State switch
            {
                TTNodeState.Online   => "#4CAF50",
                TTNodeState.Degraded => "#FF9800",
                TTNodeState.Offline  => "#F44336",
                TTNodeState.Paired   => "#2196F3",
                _                    => "#9E9E9E",
            };

            row.Children.Add(new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(stateColor)), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            // A non-empty Alias is shown as it is. Otherwise up to the first 8 characters of Ttid
            // are shown followed by an ellipsis: a 20-character Ttid shows 8 characters, and a
            // 5-character one shows all 5 plus the ellipsis.
            row.Children.Add(new TextBlock { Text = p.Alias.Length > 0 ? p.Alias : p.Ttid.Substring(0, Math.Min(8, p.Ttid.Length)) + "…", Width = 140, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = p.State.ToString(), Width = 80, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(stateColor)), VerticalAlignment = VerticalAlignment.Center });

            // An RTT of zero or less is shown as a dash, not "0 ms".
            var rttText = p.RttMs > 0 ? $"{p.RttMs} ms" : "—";
            row.Children.Add(new TextBlock { Text = rttText, Width = 70, VerticalAlignment = VerticalAlignment.Center });

            // The loss text is added only when the estimate is positive, so rows can have
            // different numbers of children.
            if (p.PacketLossEst > 0)
                row.Children.Add(new TextBlock { Text = $"丢包 {p.PacketLossEst}%", Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00)), FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });

            _icL_Peers.Items.Add(row);
        }

        // An empty peer list gets a grey placeholder row so the section is not left blank.
        if (report.Peers.Count == 0)
            _icL_Peers.Items.Add(new TextBlock { Text = "（暂无节点）", Foreground = new SolidColorBrush(Color.FromRgb(0x82,0x82,0x8C)), Margin = new Thickness(0, 4, 0, 4) });
    }

    private void CopyL_HealthReport()
    {
        // Uses the cached report when it exists and generates one otherwise, so copying never
        // waits for a health event.
        var report = TTNetHealthService.Instance.LatestReport
                  ?? TTNetHealthService.Instance.GenerateReport();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# BRINOTRO TTNet — 健康报告");
        sb.AppendLine($"> 生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        // F2 prints the score with two decimals, for example 0.9 becomes "0.90".
        sb.AppendLine($"**健康分**：{report.HealthScore:F2} — {report.HealthLabel}");
        sb.AppendLine($"**节点**：{report.OnlinePeers} 在线 / {report.DegradedPeers} 降级 / {report.OfflinePeers} 离线 / 合计 {report.TotalPeers}");
        sb.AppendLine($"**平均延迟**：{report.AvgRttMs} ms  最高：{report.MaxRttMs} ms");
        sb.AppendLine();
        sb.AppendLine("| 节点 | 状态 | RTT | 平均RTT | 丢包 |");
        sb.AppendLine("|------|------|-----|---------|------|");
        foreach (var p in report.Peers)
            sb.AppendLine($"| {p.Alias} | {p.State} | {p.RttMs} ms | {p.AvgRttMs} ms | {p.PacketLossEst}% |");

        // Clipboard exceptions are ignored without logging.
        try { System.Windows.Clipboard.SetText(sb.ToString()); } catch { }
        AppendLog("[TTNet Health] 报告已复制到剪贴板。", "PASS");
    }

    /// <summary>
    /// Lower bounds are inclusive: exactly 0.9 is green, 0.75 is light green, 0.5 is orange and
    /// 0.39 is red.
    /// </summary>
    private static Color HealthScoreToColor(double score)
        => score >= 0.9 ? Color.FromRgb(0x4C,0xAF,0x50)
         : score >= 0.7 ? Color.FromRgb(0x8B,0xC3,0x4A)
         : score >= 0.4 ? Color.FromRgb(0xFF,0x98,0x00)
         : Color.FromRgb(0xF4,0x43,0x36);






    #region §M — TTS Diagnostics (V8.1.10-F7)
    /// <summary>
    /// 刷新 Tab M 引擎状态。
    /// 通过 AppState 获取 TtsOutputService 当前状态，**只读**，不触发用户侧操作。
    /// </summary>
    private void RefreshTtsMStatus()
    {
        // The pattern match fails both when the reference is null and when it holds some other
        // type. Either way the panel shows the grey not-initialised state and clears the report.
        if (Core.AppState.Instance.TtsOutputServiceRef is not Voice.Tts.TtsOutputService svc)
        {
            this.TtsMActiveDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x56, 0x56, 0x6a));
            this.TtsMActiveEngine.Text = "TtsOutputService 未初始化";
            this.TtsMQueueCache.Text = "—";
            this.TtsMDiagReport.Text = "";
            return;
        }

        // IsReady is read once so the dot colour and the "unavailable" suffix always agree.
        var isReady = svc.IsReady;
        this.TtsMActiveDot.Fill = isReady
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4d, 0xca, 0x65))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xe5, 0x55, 0x55));
        this.TtsMActiveEngine.Text = svc.ActiveEngineName + (isReady ? "" : "（不可用）");
        this.TtsMQueueCache.Text = $"队列 {svc.QueuedCount} 条";
        this.TtsMDiagReport.Text = svc.GetDiagnosticReport();
    }

    /// <summary>向 TtsMLogBox 追加一行（供事件订阅或手动调用）。</summary>
    private void AppendTtsMLog(string msg)
    {
        // Each line goes into the buffer first, so the log is kept even while the text box is
        // absent, and the whole buffer is copied into the box on every call.
        _ttsMLogBuffer.AppendLine($"[{DateTime.Now:HH:mm:ss.fff}] {msg}");
        if (this.TtsMLogBox is not null)
        {
            this.TtsMLogBox.Text = _ttsMLogBuffer.ToString();
            this.TtsMLogBox.ScrollToEnd();
        }
    }

    private void BtnTtsMRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        RefreshTtsMStatus();
        AppendTtsMLog("手动刷新引擎状态");
    }

    private void BtnTtsMClearLog_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clears both the buffer and the box so the next append starts from an empty log.
        _ttsMLogBuffer.Clear();
        this.TtsMLogBox.Text = "";
    }

    private void BtnTtsMCopyLog_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            // Copies the buffer, not the text box. Clipboard exceptions are ignored.
            System.Windows.Clipboard.SetText(_ttsMLogBuffer.ToString());
        }
        catch { }
    }

    private void BtnTtsMCopyReport_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Does nothing when no speech service is set in AppState.
        var svc = Core.AppState.Instance.TtsOutputServiceRef as Voice.Tts.TtsOutputService;
        if (svc is null) return;
        try
        {
            System.Windows.Clipboard.SetText(svc.GetDiagnosticReport());
        }
        catch { }
    }

    private void BtnTtsMTest_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Text that is empty or only whitespace trims to empty and cancels the test.
        var text = this.TtsMTestText?.Text?.Trim();
        if (string.IsNullOrEmpty(text)) return;
        // The emotion comes from the Tag of the selected ComboBoxItem. No selection, or an item
        // with no Tag, falls back to "general".
        var emotion = (this.TtsMTestEmotionCombo?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString()
                      ?? "general";
        // The button is re-enabled only inside the dispatcher callback at the end of the task.
        this.BtnTtsMTest.IsEnabled = false;
        this.TtsMCurrentText.Text = text;
        this.TtsMCurrentState.Text = "合成中…";
        Task.Run(async () =>
        {
            // This speaks through TtsOutputService.Instance, not the AppState reference the other
            // handlers use. The loop then polls the session every 100 ms, at most 100 times (about
            // 10 s), while its state is Synthesizing, DispatchedToPlayer or Playing. A null status
            // or any other state ends the loop at once.
            TtsOutputService.Instance.SpeakAsync(text, emotion, "zh");
            // 等会话完成（最多 10s，防止 IsAvailable=false 时挂死）
            for (int i = 0; i < 100 && TtsOutputService.Instance.CurrentSessionStatus?.State is
                      TtsLifecycleState.Synthesizing
                      or TtsLifecycleState.DispatchedToPlayer
                      or TtsLifecycleState.Playing; i++)
                await Task.Delay(100);
            // The completion text is set whether the loop ended on a final state or on the time
            // limit.
            await Dispatcher.InvokeAsync(() =>
            {
                BtnTtsMTest.IsEnabled = true;
                TtsMCurrentState.Text = "完成（请查看报告区）";
                // Only the first 20 characters are logged, so a 50-character test text appears cut
                // to 20.
                AppendTtsMLog($"朗读测试完成: {text[..Math.Min(20, text.Length)]}");
            });
        });
    }

    private void BtnTtsMStop_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // CancelAll runs on a pool thread. The label and the log update at once without waiting
        // for it, and nothing happens there if the service is not set.
        Task.Run(() =>
        {
            (Core.AppState.Instance.TtsOutputServiceRef as Voice.Tts.TtsOutputService)?.CancelAll();
        });
        this.TtsMCurrentState.Text = "已停止";
        AppendTtsMLog("手动停止所有 TTS 会话");
    }
    #endregion
}
