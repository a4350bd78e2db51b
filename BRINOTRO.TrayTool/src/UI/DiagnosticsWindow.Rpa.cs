/*
 * Drives the diagnostics window's signal-hub, sharing-circle and RPA tabs. It reads state from
 * process-wide singletons such as TTNetSignalHub, the cohort services, PerformanceMonitor,
 * AppState and WebCronScheduler, and writes it into named controls, most of which are null-checked
 * before use. Several paths resume off the UI thread after awaits that use ConfigureAwait(false),
 * so they reach controls through Dispatcher.InvokeAsync, either directly or through helpers such
 * as AppendRpaActionLog and SetRpaTestResult that marshal internally. InitRpaTabs must run first:
 * it subscribes to AppState.PropertyChanged, locks the cron buttons and does the first load of the
 * dashboard, cron list and layer status.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Bridge.Rpa.McpFox;
using BRINOTRO.TrayTool.Bridge.Web;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Plus.Signal;
using BRINOTRO.TrayTool.TTNet.Pro.Co;

namespace BRINOTRO.TrayTool.UI
{
    public partial class DiagnosticsWindow : Window
    {
        // ============================================================
        // §Pro14 Tab — 信令中心状态
        // （Pro10：共享圈）
        // ============================================================
        private void RefreshPro14()
        {
            // Any exception from the hub or the controls is only logged as a warning, so a failed
            // refresh leaves the previous texts on screen.
            try
            {
                var hub = TTNetSignalHub.Instance;

                // Role
                var role = hub.Role;
                // Roles without a matching arm display "Unknown" and then fall to the default
                // branch below, where every field shows a dash.
                var roleStr = role switch
                {
                    SignalHubRole.Server     => "Server（Session Leader）",
                    SignalHubRole.Client     => "Client（Cohort 成员）",
                    SignalHubRole.Standalone => "Standalone（独立发现）",
                    _                       => "Unknown",
                };
                if (TxtPro14_Role != null) TxtPro14_Role.Text = roleStr;

                // Status + Endpoint + ClientCount
                string statusStr, endpointStr, countStr;
                switch (role)
                {
                    // Only the Server role fills the connected-client grid, using a snapshot from
                    // the hub.
                    case SignalHubRole.Server:
                        statusStr   = hub.IsRunning ? "✅ 运行中" : "⚠ 未运行";
                        endpointStr = $":{hub.HubPort} /signal/";
                        countStr    = $"客户端={hub.ServerClientCount}";

                        if (DgPro14_Clients != null)
                            DgPro14_Clients.ItemsSource = hub.GetServerClientSnapshots();
                        break;

                    // For a Client the endpoint is the leader's address, and the count field shows
                    // when a NodeJoined last arrived, not a client count.
                    case SignalHubRole.Client:
                        statusStr   = hub.ClientIsConnected
                            ? "✅ 已连接"
                            : "⚠ 重连中…";
                        endpointStr = $"{hub.ClientLeaderIp}:{hub.ClientLeaderPort}";
                        // DateTime.MinValue means no NodeJoined has been received yet and is shown
                        // as "从未". Any other value is converted to local time as HH:mm:ss.
                        var lastNodeStr = hub.ClientLastNodeJoined == DateTime.MinValue
                            ? "从未"
                            : hub.ClientLastNodeJoined.ToLocalTime().ToString("HH:mm:ss");
                        countStr    = $"最近 NodeJoined={lastNodeStr}";
                        break;

                    default:
                        statusStr   = "—";
                        endpointStr = "—";
                        countStr    = "—";
                        break;
                }

                // The three texts are assigned after the switch so that every role path, including
                // the default, sets all of them.
                if (TxtPro14_Status != null)      TxtPro14_Status.Text      = statusStr;
                if (TxtPro14_Endpoint != null)    TxtPro14_Endpoint.Text    = endpointStr;
                if (TxtPro14_ClientCount != null) TxtPro14_ClientCount.Text = countStr;
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Pro,
                    "[DiagPro14] RefreshPro14 error: " + ex.Message);
            }
        }

        // ── Pro14 按钮事件 ────────────────────────────────────────────

        private void BtnPro14_Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshPro14();
        }

        private async void BtnPro14_Reconnect_Click(object sender, RoutedEventArgs e)
        {
            // The log line is written before the await, so it appears even if the reconnect later
            // fails or takes long.
            AppendPro14EventLog($"{DateTime.Now:HH:mm:ss}  手动触发重连 Hub…");
            // ConfigureAwait(true) brings the continuation back to the UI thread, which
            // RefreshPro14 needs because it touches controls directly.
            await TTNetSignalHub.Instance.ForceReconnectClientAsync().ConfigureAwait(true);
            RefreshPro14();
        }

        private void BtnPro14_ClearLog_Click(object sender, RoutedEventArgs e)
        {
            // Both the hub-side log and the local buffer are cleared. Resetting the line counter
            // keeps the trim threshold in AppendPro14EventLog measured from the now-empty buffer.
            TTNetSignalHub.Instance.ClearEventLog();
            _pro14EventLogSb.Clear();
            _pro14EventLogLines = 0;
            if (TxtPro14_EventLog != null) TxtPro14_EventLog.Text = string.Empty;
        }

        /// <summary>
        /// 追加 Pro14 事件日志行。
        /// </summary>
        private void AppendPro14EventLog(string line)
        {
            // The counter tracks appended calls alongside the StringBuilder, so the trim check
            // does not have to split the text on every call.
            _pro14EventLogSb.AppendLine(line);
            _pro14EventLogLines++;

            // Once the count passes Pro14EventLogMax, the buffer is split on '\n' with empty
            // entries dropped, and only the last 50 pieces are kept. The counter is set back to
            // 50, so the next trim happens Pro14EventLogMax − 50 appends later.
            if (_pro14EventLogLines > Pro14EventLogMax)
            {
                // 只保留后 50 行
                var lines = _pro14EventLogSb.ToString()
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries);
                _pro14EventLogSb.Clear();
                foreach (var l in lines.TakeLast(50))
                    _pro14EventLogSb.AppendLine(l);
                _pro14EventLogLines = 50;
            }

            if (TxtPro14_EventLog != null)
                TxtPro14_EventLog.Text = _pro14EventLogSb.ToString();

            // ScrollToBottom keeps the newest line visible after the text is replaced.
            SvPro14_EventLog?.ScrollToBottom();
        }

        // ── Pro10 Copy Snapshot ───────────────────────────────────────

        private void BtnPro10_Copy_Click(object sender, RoutedEventArgs e)
        {
            // The snapshot is built as Markdown with headings and bullet points and placed on the
            // clipboard. Any failure, including a clipboard error, is only logged.
            try
            {
                var cm = TTNetProCoCohortManager.Instance;
                var sb = new StringBuilder();

                sb.AppendLine("## §Pro10 共享圈快照");
                sb.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                sb.AppendLine();
                sb.AppendLine($"- **状态**: {(cm.IsInCohort ? "Active" : "Standalone")}");
                sb.AppendLine($"- **成员数**: {cm.ActiveMemberCount}");
                sb.AppendLine($"- **圈 ID**: {cm.CohortId}");
                // " (本机)" is appended when the local node is the session leader.
                sb.AppendLine($"- **Session Leader**: {cm.SessionLeaderTtid}{(cm.IsLocalLeader ? " (本机)" : "")}");
                sb.AppendLine();

                sb.AppendLine("### 成员列表");
                foreach (var m in cm.GetActiveMembers())
                    sb.AppendLine($"- {m.DisplayName}  {m.State}  RTT={m.LatencyMs}ms  TTID={m.Ttid}");
                sb.AppendLine();

                // P3 广播统计
                sb.AppendLine("### P3 广播统计");
                var broadcaster = TTNetProCoCohortSyncBroadcaster.Instance;
                sb.AppendLine($"- 已发广播：{broadcaster.BroadcastSent}");
                sb.AppendLine($"- 已收广播：{broadcaster.BroadcastReceived}");
                sb.AppendLine($"- LWW 丢弃：{broadcaster.ConflictsResolved}");
                sb.AppendLine($"- 广播间隔：{broadcaster.CurrentIntervalMs} ms");
                var lastMs = broadcaster.LastBroadcastAtMs;
                // A LastBroadcastAtMs of 0 means nothing has been broadcast and shows "—".
                // Otherwise the Unix-millisecond value is shown in local time to the millisecond.
                sb.AppendLine($"- 最近广播：{(lastMs == 0 ? "—" : DateTimeOffset.FromUnixTimeMilliseconds(lastMs).LocalDateTime.ToString("HH:mm:ss.fff"))}");
                sb.AppendLine();

                // P5 持久化统计
                sb.AppendLine("### P5 持久化缓存");
                var persist = TTNetProCoCohortPersistenceService.Instance;
                sb.AppendLine($"- 缓存成员数：{persist.CachedMemberCount}");
                var ageH = persist.GetCacheAgeHours();
                // A cache age above 9999 hours is treated as no cache at all. Smaller ages print
                // with one decimal, for example 3.25 → "3.3h".
                sb.AppendLine($"- 缓存年龄：{(ageH > 9999 ? "无缓存" : $"{ageH:F1}h")}");
                var lastSave = persist.LastSaveAt;
                // LastSaveAt is nullable; null means no save yet and shows "—".
                sb.AppendLine($"- 最后保存：{(lastSave.HasValue ? lastSave.Value.LocalDateTime.ToString("HH:mm:ss") : "—")}");
                sb.AppendLine($"- 重连 Hint 数：{persist.ReconnectsSentCount}");

                Clipboard.SetText(sb.ToString());
                TTNetLogger.Info(TTNetTag.Pro, "[DiagPro10] Snapshot copied.");
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Pro,
                    "[DiagPro10] Copy error: " + ex.Message);
            }
        }

        // ============================================================================
        // ██ §RPA — Diagnostics Tab Handlers ██
        // ============================================================================

        private void InitRpaTabs()
        {
            // 1) Tab 可见性 ＋ 订阅 AppState 属性变更（§9.1 IPC 事件）
            if (TabRpaDash != null) TabRpaDash.Visibility = Visibility.Visible;
            // All three RPA tabs are made visible unconditionally here.
            if (TabRpaTask != null) TabRpaTask.Visibility = Visibility.Visible;
            if (TabRpaLayer != null) TabRpaLayer.Visibility = Visibility.Visible;

            // The handler is attached to the AppState singleton, so it keeps receiving AppState
            // changes for as long as this subscription stays attached.
            BRINOTRO.TrayTool.Core.AppState.Instance.PropertyChanged += OnAppStatePropertyChanged_Rpa;

            // 2) Task Tab Cron 按钮：初始全部锁定（IsTaskSel=False）
            UpdateRpaTaskCronButtons(null);

            // 3) 写入初始化日志
            AppendLog("[Diag/RPA] §RPA Tabs 初始化完成（BRINOTRO_FULL）");

            // 3.5) 同步加载 Dashboard 数据（避免 Tab 切换前空白）
            RefreshRpaDash();            // 异步更新 Metrics + CronCounter
            // The dashboard refresh starts the metrics load without awaiting it, while the cron
            // list and layer indicators are filled synchronously during initialisation.
            RefreshRpaTaskCronList();     // 同步加载 Cron 列表
            RefreshRpaLayerStatus();      // 立即更新 L1/L2/Fox 指示器
        }

        // ── AppState.PropertyChanged 路由 ─────────────────────────────────────────
        private void OnAppStatePropertyChanged_Rpa(object? sender, PropertyChangedEventArgs e)
        {
            // Only these five AppState properties trigger a refresh; changes to any other property
            // are ignored.
            if (e.PropertyName is
                nameof(BRINOTRO.TrayTool.Core.AppState.McpFoxAvailable) or
                nameof(BRINOTRO.TrayTool.Core.AppState.McpFoxVersion) or
                nameof(BRINOTRO.TrayTool.Core.AppState.ActiveCronTasks) or
                nameof(BRINOTRO.TrayTool.Core.AppState.TotalCronTaskCount) or
                nameof(BRINOTRO.TrayTool.Core.AppState.WebCompanionEnabled))
            {
                // The work is queued on the window's dispatcher at Background priority, so the
                // controls are updated on the UI thread whatever thread raised the event. Bursts
                // of changes each queue their own refresh.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    RefreshRpaDash();
                    RefreshRpaLayerStatus();
                    // The cron grid is rebuilt only when the active task list changes, because
                    // replacing ItemsSource also resets the grid's selection.
                    if (e.PropertyName == nameof(BRINOTRO.TrayTool.Core.AppState.ActiveCronTasks))
                        RefreshRpaTaskCronList();
                }, DispatcherPriority.Background);
            }
        }

        // ── ① Dashboard Refresh ───────────────────────────────────────────────────
        private void RefreshRpaDash()
        {
            // If the dashboard tab is absent, none of the three dashboard parts are refreshed.
            if (TabRpaDash == null) return;
            // The returned task is discarded; RefreshRpaMetricsAsync catches and logs its own
            // errors, so nothing is lost by not awaiting it.
            _ = RefreshRpaMetricsAsync();               // 异步拉取性能快照
            RefreshRpaHealthIndicators();               // 立即更新健康色
            RefreshRpaCronCounter();                    // 更新 CronTask 计数
        }

        private async Task RefreshRpaMetricsAsync()
        {
            try
            {
                // ConfigureAwait(false) lets the snapshot continue off the UI thread, which is why
                // the grid update below goes through Dispatcher.InvokeAsync.
                var snapshot = await PerformanceMonitor.Instance
                    .GetSnapshotAsync().ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    if (DgRpa_Metrics == null) return;
                    // Negative values mean no data and render as "--". For example P50Ms = -1 →
                    // "--", P95Ms = 120 → "120ms", and SuccessRate 0.973 → "97.3%" with the
                    // culture's percent format "P1".
                    var rows = snapshot.Metrics.Select(m => new RpaMetricVm
                    {
                        Name = m.Name,
                        P50Display = m.P50Ms >= 0 ? $"{m.P50Ms}ms" : "--",
                        P95Display = m.P95Ms >= 0 ? $"{m.P95Ms}ms" : "--",
                        SuccessRateDisplay = m.SuccessRate >= 0 ? m.SuccessRate.ToString("P1") : "--",
                        SampleCount = m.SampleCount,
                    }).ToList();
                    DgRpa_Metrics.ItemsSource = rows;
                });
            }
            catch (Exception ex)
            {
                AppendLog($"[Diag/RPA] RefreshRpaMetricsAsync: {ex.Message}");
            }
        }

        /// <summary>
        /// The L1 and L2 dots are set to fixed colours and texts, and their P50 labels are reset to
        /// "--". Only the McpFOX dot reflects live AppState.
        /// </summary>
        private void RefreshRpaHealthIndicators()
        {
            // L1 UIA3
            SetRpaDot(DotRpa_L1, TxtRpa_L1Rate, "#4DCA65", "就绪");
            if (TxtRpa_L1P50 != null) TxtRpa_L1P50.Text = "P50: --ms";

            // L2 Playwright
            SetRpaDot(DotRpa_L2, TxtRpa_L2Rate, "#F5A623", "待连接");
            if (TxtRpa_L2P50 != null) TxtRpa_L2P50.Text = "P50: --ms";

            // McpFOX
            var foxAvail = BRINOTRO.TrayTool.Core.AppState.Instance.McpFoxAvailable;
            // The Fox dot is green with "v" plus McpFoxVersion when McpFoxAvailable is true, and
            // grey with "未连接" otherwise.
            SetRpaDot(DotRpa_Fox, TxtRpa_FoxRate,
                      foxAvail ? "#4DCA65" : "#606070",
                      foxAvail ? $"v{BRINOTRO.TrayTool.Core.AppState.Instance.McpFoxVersion}" : "未连接");
            if (TxtRpa_FoxP50 != null) TxtRpa_FoxP50.Text = "P50: --ms";
        }

        private void RefreshRpaCronCounter()
        {
            var total = BRINOTRO.TrayTool.Core.AppState.Instance.TotalCronTaskCount;
            var tasks = BRINOTRO.TrayTool.Core.AppState.Instance.ActiveCronTasks;

            // The dot is green only when TotalCronTaskCount is above zero; zero tasks give grey.
            var dotColor = total > 0 ? "#4DCA65" : "#606070";
            if (DotRpa_Cron != null)
                DotRpa_Cron.Fill = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(dotColor));
            if (TxtRpa_CronCount != null)
                TxtRpa_CronCount.Text = $"{total} 个";
            if (TxtRpa_CronNext != null)
            {
                // The "next run" text comes from the first entry in ActiveCronTasks, as the list
                // is ordered by AppState. An empty list shows "下次: --".
                var nextTask = tasks.FirstOrDefault();
                TxtRpa_CronNext.Text = nextTask != null
                    ? $"下次: {nextTask.NextRunText}" : "下次: --";
            }
        }

        /// <summary>
        /// The same brush colours the dot and the label text, so a status reads in one colour;
        /// either control may be null.
        /// </summary>
        private static void SetRpaDot(Ellipse? dot, TextBlock? label, string colorHex, string text)
        {
            var brush = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(colorHex));
            if (dot != null) dot.Fill = brush;
            if (label != null) { label.Text = text; label.Foreground = brush; }
        }

        // ── ② Action Log ──────────────────────────────────────────────────────────
        private void AppendRpaActionLog(string line)
        {
            // Entries are stored newest-first. When the list grows past RpaActionLogMaxLines, the
            // oldest entry at the end is removed, so the size stays at the maximum.
            _rpaActionLog.Insert(0, $"[{DateTime.Now:HH:mm:ss}] {line}");
            if (_rpaActionLog.Count > RpaActionLogMaxLines)
                _rpaActionLog.RemoveAt(_rpaActionLog.Count - 1);

            // With live mode off, the entry is still recorded in the local list but the text box
            // is left unchanged.
            if (!_rpaLiveModeEnabled) return;

            _ = Dispatcher.InvokeAsync(() =>
            {
                if (TxtRpa_ActionLog != null)
                {
                    // §Pro12 Batch 6：优先用 RpaAuditLog ring buffer 真实数据
                    var entries = RpaAuditLog.GetRecentLogs(RpaActionLogMaxLines)
                                             .Select(e => e.ToDisplayLine()).ToList();
                    // RpaAuditLog's recent entries are shown when it holds any. The local
                    // _rpaActionLog is used only when the audit log returns nothing, so entries
                    // added here may not appear while the audit log is non-empty.
                    TxtRpa_ActionLog.Text = entries.Count > 0
                        ? string.Join("\n", entries)
                        : string.Join("\n", _rpaActionLog);
                }
            });
        }

        private void SetRpaTestResult(string text, string colorHex)
        {
            // Marshalled through the dispatcher so that handlers that resumed off the UI thread
            // can call it. The result border stays visible once shown.
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (BorderRpa_TestResult != null)
                    BorderRpa_TestResult.Visibility = Visibility.Visible;
                if (TxtRpa_TestResult != null)
                {
                    TxtRpa_TestResult.Text = text;
                    TxtRpa_TestResult.Foreground = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString(colorHex));
                }
            });
        }

        // ── Action Log 按钮 ────────────────────────────────────────────────────────
        private void TglRpa_LiveMode_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; only an explicit true enables live mode, so an
            // indeterminate state counts as off.
            _rpaLiveModeEnabled = TglRpa_LiveMode?.IsChecked == true;
            // 切换时立即刷新
            if (_rpaLiveModeEnabled && TxtRpa_ActionLog != null)
                TxtRpa_ActionLog.Text = string.Join("\n", _rpaActionLog);
        }

        private void BtnRpa_ClearLog_Click(object sender, RoutedEventArgs e)
        {
            // Both the local list and the audit-log ring buffer are cleared, so neither source can
            // refill the live view with old entries.
            _rpaActionLog.Clear();
            BRINOTRO.TrayTool.Bridge.Rpa.RpaAuditLog.Clear();   // §Pro12 Batch 6：同步清空 ring buffer
            if (TxtRpa_ActionLog != null) TxtRpa_ActionLog.Text = "（日志已清空）";
        }

        private async void BtnRpa_ExportLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // After FlushToLogAsync the continuation may run off the UI thread, but the two
                // calls below marshal their own UI work.
                await BRINOTRO.TrayTool.Bridge.Kernel.PerformanceMonitor.Instance
                    .FlushToLogAsync().ConfigureAwait(false);
                // The directory shown to the user is composed here from
                // %AppData%\BRINOTRO\TrayTool\Logs\perf rather than returned by the flush call.
                var logDir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BRINOTRO", "TrayTool", "Logs", "perf");
                AppendRpaActionLog($"✓ 性能日志已写入: {logDir}");
                SetRpaTestResult($"✓ 性能基线已导出到:\n{logDir}", "#4DCA65");
            }
            catch (Exception ex) { AppendRpaActionLog($"✗ 导出失败: {ex.Message}"); }
        }

        // ── ③ Layer Test ──────────────────────────────────────────────────────────
        private async void BtnRpa_TestL1_Click(object sender, RoutedEventArgs e)
        {
            // The log line and the amber "in progress" result are shown before the timed call, so
            // the stopwatch measures only the capture.
            AppendRpaActionLog("→ 测试 L1 UIA3...");
            SetRpaTestResult("测试 L1 UIA3 中...", "#F5A623");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, because the P50
                // label below is set directly.
                var result = await CompositeRpaExecutor.Instance
                    .CaptureScreenAsync().ConfigureAwait(true);
                sw.Stop();
                var line = result.Success
                    ? $"✓ L1 UIA3 正常  截图成功  {sw.ElapsedMilliseconds}ms"
                    : $"✗ L1 UIA3 失败: {result.ErrorMessage}";
                // The outcome and elapsed time are recorded under the "l1" key whether the capture
                // succeeded or failed. An exception skips this recording and shows only in the
                // result panel.
                PerformanceMonitor.Instance.RecordRpaLayerOutcome("l1", result.Success, sw.ElapsedMilliseconds);
                AppendRpaActionLog(line);
                SetRpaTestResult(line, result.Success ? "#4DCA65" : "#E74C3C");
                // The "P50" label shows this single run's elapsed time, not a percentile over
                // samples.
                if (TxtRpa_L1P50 != null) TxtRpa_L1P50.Text = $"P50: {sw.ElapsedMilliseconds}ms";
            }
            catch (Exception ex) { SetRpaTestResult($"✗ 异常: {ex.Message}", "#E74C3C"); }
        }

        private async void BtnRpa_TestL2_Click(object sender, RoutedEventArgs e)
        {
            AppendRpaActionLog("→ 测试 L2 CDP...");
            SetRpaTestResult("测试 L2 CDP 中...", "#F5A623");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // L2 is probed by reading the text of the CSS selector "title" with a 5-second
                // timeout.
                var result = await CompositeRpaExecutor.Instance.GetTextAsync(
                    RpaSelector.ByCss("title"), TimeSpan.FromSeconds(5))
                    .ConfigureAwait(true);
                sw.Stop();
                // A successful value longer than 40 characters is cut to its first 40 plus "…", so
                // a 55-character title shows 40 characters and an ellipsis. An L2 failure is shown
                // in amber rather than red.
                var line = result.Success
                    ? $"✓ L2 CDP 正常  '{(result.Value?.Length > 40 ? result.Value[..40] + "…" : result.Value)}'  {sw.ElapsedMilliseconds}ms"
                    : $"⚠ L2 CDP 无响应  {sw.ElapsedMilliseconds}ms";
                PerformanceMonitor.Instance.RecordRpaLayerOutcome("l2", result.Success, sw.ElapsedMilliseconds);
                AppendRpaActionLog(line);
                SetRpaTestResult(line, result.Success ? "#4DCA65" : "#F5A623");
                if (TxtRpa_L2P50 != null) TxtRpa_L2P50.Text = $"P50: {sw.ElapsedMilliseconds}ms";
            }
            catch (Exception ex) { SetRpaTestResult($"✗ 异常: {ex.Message}", "#E74C3C"); }
        }

        private async void BtnRpa_TestFox_Click(object sender, RoutedEventArgs e)
        {
            AppendRpaActionLog("→ 测试 McpFOX...");
            SetRpaTestResult("测试 McpFOX 中...", "#F5A623");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var client = McpFoxBridgeClient.Instance;
                // The health check updates the client's own state; IsAvailable and FoxVersion are
                // read only after it completes.
                await client.CheckHealthAsync().ConfigureAwait(true);
                sw.Stop();
                var line = client.IsAvailable
                    ? $"✓ McpFOX 已连接  v{client.FoxVersion}  {sw.ElapsedMilliseconds}ms"
                    : $"✗ McpFOX 不可用  {sw.ElapsedMilliseconds}ms";
                // The McpFOX probe is recorded through its own PerformanceMonitor method, not the
                // layer-outcome one used for L1 and L2.
                PerformanceMonitor.Instance.RecordMcpFoxCall(client.IsAvailable, sw.ElapsedMilliseconds);
                AppendRpaActionLog(line);
                SetRpaTestResult(line, client.IsAvailable ? "#4DCA65" : "#E74C3C");
                // Writing these AppState properties feeds the dashboard: both names are watched by
                // OnAppStatePropertyChanged_Rpa. A null FoxVersion is stored as an empty string.
                BRINOTRO.TrayTool.Core.AppState.Instance.McpFoxAvailable = client.IsAvailable;
                BRINOTRO.TrayTool.Core.AppState.Instance.McpFoxVersion = client.FoxVersion ?? "";
                if (TxtRpa_FoxP50 != null) TxtRpa_FoxP50.Text = $"P50: {sw.ElapsedMilliseconds}ms";
            }
            catch (Exception ex) { SetRpaTestResult($"✗ 异常: {ex.Message}", "#E74C3C"); }
        }

        private void BtnRpa_RefreshAll_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the same three areas that InitRpaTabs loads at start-up.
            RefreshRpaDash();
            RefreshRpaTaskCronList();
            RefreshRpaLayerStatus();
            AppendRpaActionLog("↺ 全部 RPA 状态已刷新");
        }

        private async void BtnRpa_ExportBaseline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The snapshot is taken before the dialog opens, so the file reflects the moment
                // of the click. ConfigureAwait(true) is needed because ShowDialog must run on the
                // UI thread.
                var snapshot = await PerformanceMonitor.Instance
                    .GetSnapshotAsync().ConfigureAwait(true);
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "JSON 文件|*.json",
                    FileName = $"brinotro_rpa_baseline_{DateTime.Now:yyyyMMdd_HHmmss}.json",
                };
                // ShowDialog returns a nullable bool; cancel or close gives false or null and
                // writes nothing.
                if (dlg.ShowDialog() == true)
                {
                    var path = dlg.FileName;
                    var json = JsonSerializer.Serialize(snapshot,
                        new JsonSerializerOptions { WriteIndented = true });
                    // After this await the code may be off the UI thread; the following helpers
                    // marshal their UI work themselves.
                    await File.WriteAllTextAsync(path, json).ConfigureAwait(false);
                    AppendRpaActionLog($"✓ 性能基线已保存: {System.IO.Path.GetFileName(dlg.FileName)}");
                    SetRpaTestResult($"✓ 已保存:\n{dlg.FileName}", "#4DCA65");
                }
            }
            catch (Exception ex) { AppendRpaActionLog($"✗ 导出失败: {ex.Message}"); }
        }

        // ── ④ Cron Management Tab ────────────────────────────────────────────────

        private void RefreshRpaTaskCronList()
        {
            // Without the cron grid nothing is loaded; a scheduler that is not yet initialised
            // clears the grid instead of showing stale rows.
            if (DgTask_Cron == null) return;
            try
            {
                var scheduler = WebCronScheduler.Instance;
                if (!scheduler.IsInitialized)
                {
                    DgTask_Cron.ItemsSource = null;
                    return;
                }
                var vms = scheduler.GetAllTasks()
                    .Select(ToCronTaskVm).ToList();
                DgTask_Cron.ItemsSource = vms;
            }
            catch (Exception ex)
            {
                AppendLog($"[Diag/RPA] RefreshRpaTaskCronList: {ex.Message}");
            }
        }

        private void DgTask_Cron_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected task id is cached in _selectedCronTaskId, and the run and pause
            // handlers act on that field rather than re-reading the grid. A cleared selection
            // stores null.
            var vm = (DgTask_Cron as Selector)?.SelectedItem as CronTaskVm;
            _selectedCronTaskId = vm?.TaskId;
            UpdateRpaTaskCronButtons(vm);
        }

        /// <summary>
        /// With no selection every button is disabled, because comparing a null status with an enum
        /// value is false. Run and Delete need a selected task that is not Running; Pause needs
        /// Scheduled, and Resume needs Paused.
        /// </summary>
        private void UpdateRpaTaskCronButtons(CronTaskVm? vm)
        {
            bool hasSel = vm != null;
            bool isRunning = vm?.Status == CronTaskStatus.Running;

            if (BtnTask_RunNow != null) BtnTask_RunNow.IsEnabled = hasSel && !isRunning;
            if (BtnTask_Pause != null) BtnTask_Pause.IsEnabled = vm?.Status == CronTaskStatus.Scheduled;
            if (BtnTask_Resume != null) BtnTask_Resume.IsEnabled = vm?.Status == CronTaskStatus.Paused;
            if (BtnTask_Delete != null) BtnTask_Delete.IsEnabled = hasSel && !isRunning;
        }

        private void BtnTask_AddCron_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog is modal and owned by this window. The list is reloaded only when it
                // returns true.
                var dialog = new CronTaskSimpleDialog { Owner = this };
                if (dialog.ShowDialog() == true)
                {
                    RefreshRpaTaskCronList();
                    AppendRpaActionLog("✓ 新 Cron 任务已添加");
                }
            }
            catch (Exception ex) { AppendLog($"[Diag/RPA] AddCron: {ex.Message}"); }
        }

        private void BtnTask_RefreshCron_Click(object sender, RoutedEventArgs e)
            => RefreshRpaTaskCronList();

        /// <summary>
        /// The button is disabled for the duration of the run to prevent a second start, and the
        /// finally block re-enables it whether the run succeeded, failed or threw.
        /// </summary>
        private async void BtnTask_RunNow_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedCronTaskId)) return;
            AppendRpaActionLog($"→ 立即执行 Cron: {_selectedCronTaskId[..8]}…");
            if (BtnTask_RunNow != null) BtnTask_RunNow.IsEnabled = false;
            try
            {
                // ConfigureAwait(false) means the rest of this method may run on a pool thread, so
                // the list refresh and the button re-enable are sent through the dispatcher.
                var ok = await BRINOTRO.TrayTool.Bridge.Web.WebCronScheduler.Instance
                    .ExecuteTaskNowAsync(_selectedCronTaskId).ConfigureAwait(false);
                AppendRpaActionLog(ok ? "✓ Cron 执行完成" : "✗ Cron 执行失败");
                await Dispatcher.InvokeAsync(RefreshRpaTaskCronList);
            }
            catch (Exception ex) { AppendRpaActionLog($"✗ 异常: {ex.Message}"); }
            finally
            {
                if (BtnTask_RunNow != null)
                    _ = Dispatcher.InvokeAsync(() => BtnTask_RunNow.IsEnabled = true);
            }
        }

        /// <summary>
        /// Exits quietly when nothing is selected. After the pause the list refresh is queued on
        /// the dispatcher, because the continuation may not be on the UI thread.
        /// </summary>
        private async void BtnTask_Pause_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedCronTaskId)) return;
            try
            {
                await BRINOTRO.TrayTool.Bridge.Web.WebCronScheduler.Instance
                    .PauseTaskAsync(_selectedCronTaskId).ConfigureAwait(false);
                AppendRpaActionLog("⏸ Cron 已暂停");
                _ = Dispatcher.InvokeAsync(RefreshRpaTaskCronList);
            }
            catch (Exception ex) { AppendRpaActionLog($"✗ 异常: {ex.Message}"); }
        }
    }
}
