/*
 * Backs the Pro11B, Pro12 and Pro13 panels of the diagnostics window by driving and reading shared
 * network singletons. Pro11B handlers claim or release authority through TTAuthorityManager, then
 * read counters from TTAuthorityFastPath, TTPositionTracker and TTWindowSyncService to judge
 * whether the gates reacted. Pro12 shows race counters and the candidate pool from
 * TTNetProCandidatePool and runs the self-test to pull out item S2-06. Pro13 projects the stored
 * AQC config and current level into read-only fields and applies named templates. Each panel keeps
 * its own log StringBuilder with a line counter that is trimmed when it passes a limit, and every
 * await resumes on the UI thread so controls can be touched afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Pro;
using BRINOTRO.TrayTool.TTNet.Pro.Authority;
using BRINOTRO.TrayTool.TTNet.Pro.Connection;
using BRINOTRO.TrayTool.TTNet.Sync;

namespace BRINOTRO.TrayTool.UI
{
    public partial class DiagnosticsWindow : System.Windows.Window
    {
        // ============================================================
        // Pro11B — 模拟权位争夺
        // ============================================================

        private void BtnPro11B_SimMechanics_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The status is set before the try so it shows even if the claim throws; the catch
            // only reports the exception message and leaves the summary unrefreshed.
            this.SetPro11BStatus("模拟 GameMechanics(5) 权位升级…");
            try
            {
                bool granted = TTAuthorityManager.Instance.ClaimAuthority(
                    AuthReason.GameMechanics,
                    "DiagSimMechanics");
                // A false result is reported only as rate limiting, because this handler's status
                // text treats GameMechanics as the top priority and so never outranked.
                string msg = granted
                    ? "✓ GameMechanics 权位声明成功（最高优先级）"
                    : "⚠ 被速率限制";
                this.SetPro11BStatus(msg);
                this.AppendPro11Log($"[SimMechanics] {msg}");
                this.RefreshPro11Summary();
            }
            catch (Exception ex)
            {
                this.SetPro11BStatus($"✗ 失败：{ex.Message}");
                this.AppendPro11Log($"[SimMechanics] Error: {ex.Message}");
            }
        }

        private void BtnPro11B_SimCoordinator_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetPro11BStatus("模拟 Coordinator(1) 权位（最低优先级）…");
            try
            {
                bool granted = TTAuthorityManager.Instance.ClaimAuthority(
                    AuthReason.Coordinator,
                    "DiagSimCoord");
                // Unlike the GameMechanics case, a refusal here is reported as either being
                // outranked by a higher reason or being rate limited, since the bool cannot tell
                // the two apart.
                string msg = granted
                    ? "✓ Coordinator 权位声明成功"
                    : "⚠ 被更高优先级覆盖或速率限制";
                this.SetPro11BStatus(msg);
                this.AppendPro11Log($"[SimCoord] {msg}");
                this.RefreshPro11Summary();
            }
            catch (Exception ex)
            {
                this.SetPro11BStatus($"✗ 失败：{ex.Message}");
                this.AppendPro11Log($"[SimCoord] Error: {ex.Message}");
            }
        }

        private async void BtnPro11B_FpBenchmark_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int frames;
            // A missing box, empty or non-numeric text, or a value of zero or less all fall back
            // to 100; the null-conditional yields null, which TryParse rejects.
            if (!int.TryParse(this.TxtPro11B_FpFrames?.Text, out frames) || frames <= 0)
            {
                frames = 100;
            }
            // Keeps the run between 1 and 1000 frames, so an entry of 5000 becomes 1000.
            frames = Math.Clamp(frames, 1, 1000);

            this.SetPro11BStatus($"FastPath 基准测试：发送 {frames} 帧…");
            if (this.TxtPro11B_FpBenchResult != null)
            {
                this.TxtPro11B_FpBenchResult.Text = "运行中…";
            }

            var fp = TTAuthorityFastPath.Instance;
            // Counters are snapshotted so the result reports deltas for this run; any other
            // traffic through the fast path during the run is counted as well.
            long sendBefore = fp.SendCount;
            long suppBefore = fp.SuppressCount;

            // The stopwatch starts before the authority claim, so the claim's time is included in
            // the total.
            var sw = Stopwatch.StartNew();

            // ── 先声明本机为权位持有者，确保本机可主动出站 ──
            TTAuthorityManager.Instance.ClaimAuthority(
                AuthReason.UserInteraction, "FpBenchmark");

            // Each pass enqueues one point; how many are actually sent or suppressed is decided by
            // the fast path, so sent plus suppressed need not equal frames.
            for (int i = 0; i < frames; i++)
            {
                // nx cycles 0..1 over 100 steps and ny over 50 steps; for i = 149 both remainders
                // are 49, giving nx ≈ 0.495 and ny = 1.0.
                float nx = (i % 100) / 99f;
                float ny = (i % 50) / 49f;
                fp.EnqueuePositionUpdate(nx, ny, false);
                // The delay is at least 1 ms but commonly longer because of timer granularity, so
                // the total time is usually well above frames milliseconds; resuming on the UI
                // thread keeps the later control updates legal.
                await Task.Delay(1).ConfigureAwait(true); // 1ms 间隔
            }
            sw.Stop();

            long sendDelta = fp.SendCount - sendBefore;
            long suppDelta = fp.SuppressCount - suppBefore;
            // The average divides total elapsed time by frames actually sent, not frames enqueued;
            // 100 sent in 1600 ms gives 16.0, and with zero or one send it shows 0 instead of
            // dividing.
            double avgMs = sendDelta > 1 ? sw.Elapsed.TotalMilliseconds / sendDelta : 0;

            var result = $"发{sendDelta} 抑{suppDelta} 平均{avgMs:F1}ms/帧 ({sw.ElapsedMilliseconds}ms 总)";
            this.SetPro11BStatus($"✓ FastPath 基准完成：{result}");
            if (this.TxtPro11B_FpBenchResult != null)
            {
                this.TxtPro11B_FpBenchResult.Text = result;
            }
            this.AppendPro11Log($"[FpBenchmark] frames={frames} {result}");
            this.RefreshPro11Summary();
        }

        private async void BtnPro11B_ConcurrentClaim_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetPro11BStatus("并发权位仲裁测试（AuthReason 1–5 同时争夺）…");
            this.AppendPro11Log("[ConcurrentClaim] 开始并发仲裁测试");

            // 模拟多个优先级的并发 ClaimAuthority 调用
            var mgr = TTAuthorityManager.Instance;
            // The array order does not set the order of the claims, since each runs on its own
            // thread-pool task and they race.
            var reasons = new[] {
                AuthReason.Coordinator,
                AuthReason.ProgrammaticAPI,
                AuthReason.ManualLock,
                AuthReason.UserInteraction,
                AuthReason.GameMechanics
            };

            // The bool each claim returns is discarded; the outcome is judged only from the
            // manager's state once every task has finished.
            await Task.WhenAll(
                reasons.Select(r => Task.Run(() =>
                {
                    return mgr.ClaimAuthority(r, $"Concurrent_{r}");
                }))).ConfigureAwait(true);

            // Current is read after the race, so it shows whatever arbitration left, including any
            // change made by network traffic in the same moment.
            var winner = mgr.Current;
            string msg = $"仲裁完成 → 胜出 Reason={winner.Reason} Epoch={winner.Epoch} IsLocal={mgr.IsLocalAuthority}";
            this.SetPro11BStatus($"✓ {msg}");
            this.AppendPro11Log($"[ConcurrentClaim] {msg}");
            this.RefreshPro11Summary();
        }

        private async void BtnPro11B_TestOutGate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetPro11BStatus("出站门控测试：本机切换为 Follower，然后尝试发送位置广播…");
            this.AppendPro11Log("[OutGate] 开始出站门控测试");

            var mgr = TTAuthorityManager.Instance;
            var tracker = TTPositionTracker.Instance;

            // Baseline taken before releasing, so the comparison below counts only suppressions
            // from this test window.
            long before = tracker.AuthSuppressedCount;

            // 强制切换为 Follower 模式（模拟对端持权）
            mgr.ReleaseAuthority();
            // The 50 ms pauses give asynchronous processing time to run; if the counter updates
            // later than that, the test reports the warning message rather than success.
            await Task.Delay(50).ConfigureAwait(true);

            // 尝试触发一次本机位置更新 —— 门控应自动抑制出站
            tracker.SetLocalPosition(0.5f, 0.5f);
            await Task.Delay(50).ConfigureAwait(true);

            long after = tracker.AuthSuppressedCount;

            // Gate activity is inferred only from the counter rising; no send attempt result is
            // inspected.
            bool gateTriggered = after > before;
            string msg = gateTriggered
                ? $"✓ 出站门控正常：AuthSuppressedCount +{after - before}"
                : "⚠ 门控未触发（无权位竞争时正常，需对端持权）";
            this.SetPro11BStatus(msg);
            this.AppendPro11Log($"[OutGate] {msg}");
            this.RefreshPro11Summary();
        }

        private void BtnPro11B_TestInGate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetPro11BStatus("入站门控测试：本机持权后模拟收到低优先级更新…");
            this.AppendPro11Log("[InGate] 开始入站门控测试");

            var mgr = TTAuthorityManager.Instance;
            var sync = TTWindowSyncService.Instance;

            // 强制本机持权
            int loserBefore = sync.AuthInRejected;

            // This handler never awaits, so the counter can only change between the two reads if
            // another thread increments it; with no peer sending WindowPosition data the dash
            // message is the expected result.
            mgr.ClaimAuthority(AuthReason.UserInteraction, "InGateTest");

            // 入站门控会在收到更低 Reason 的包时自动拒绝
            // 此处无对端包可模拟，只做计数断言
            string msg = sync.AuthInRejected > loserBefore
                ? $"✓ 入站门控已拒绝 {sync.AuthInRejected - loserBefore} 次（实时网络数据验证）"
                : $"— 计数未变（本测试需对端发送 WindowPosition 数据）  当前 InRejected={sync.AuthInRejected}";
            this.SetPro11BStatus(msg);
            this.AppendPro11Log($"[InGate] {msg}");
            this.RefreshPro11Summary();
        }

        private async void BtnPro11B_TestNetworkRecovery_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Runs a fixed sequence: clear the manual lock, release authority, wait, then claim
            // again.
            this.SetPro11BStatus("网络中断恢复测试：清空权位 → 等待 IdleTimeout 触发重竞争…");
            this.AppendPro11Log("[NetRecovery] 开始中断恢复测试");

            var mgr = TTAuthorityManager.Instance;

            // 强制清空，模拟断网后状态丢失
            mgr.ClearManualLock();
            mgr.ReleaseAuthority();

            this.AppendPro11Log("[NetRecovery] 权位已清空，等待 IdleTimeout 后自动竞争…");
            // The wait is a fixed 300 ms; the claim below runs whether or not any automatic
            // re-election happened in that time.
            await Task.Delay(300).ConfigureAwait(true); // 等待一轮 IdleTimeout 触发

            // 重新手动竞争（模拟 Coordinator 选举）
            bool granted = mgr.ClaimAuthority(AuthReason.UserInteraction, "NetRecovery");
            // A refusal is reported as rate limiting only, since the bool does not say why the
            // claim failed.
            string msg = granted
                ? $"✓ 恢复后权位重新建立（UserInteraction）"
                : "⚠ 权位重建被阻（速率限制）";
            this.SetPro11BStatus(msg);
            this.AppendPro11Log($"[NetRecovery] {msg}");
            this.RefreshPro11Summary();
        }

        private void BtnPro11B_TestWin32Monitor_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.SetPro11BStatus("Win32 输入监控检测…");
            try
            {
                var mon = TTInputMonitor.Instance;
                // 强制触发一次 Win32 轮询
                mon.ForceWin32Poll();

                IntPtr hwnd = mon.LastKnownHwnd;
                // IntPtr.Zero is read as no window found; otherwise the handle is shown in
                // hexadecimal through ToInt64.
                string msg = hwnd == IntPtr.Zero
                    ? "⚠ Unity HWND 未找到（Unity 可能未运行）"
                    : $"✓ Unity HWND 已找到：0x{hwnd.ToInt64():X}  isDrag={mon.LastIsDrag}";
                this.SetPro11BStatus(msg);
                this.AppendPro11Log($"[Win32Poll] {msg}");
            }
            catch (Exception ex)
            {
                this.SetPro11BStatus($"✗ Win32 检测失败：{ex.Message}");
                this.AppendPro11Log($"[Win32Poll] Error: {ex.Message}");
            }
        }

        private void BtnPro11B_CopyDiagReport_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var mgr = TTAuthorityManager.Instance;
                // The token is read once so the holder, epoch and reason in the report come from
                // the same snapshot.
                var tok = mgr.Current;
                var fp = TTAuthorityFastPath.Instance;
                var sync = TTWindowSyncService.Instance;
                var track = TTPositionTracker.Instance;

                // Builds a Markdown report: current authority, fast-path metrics, gate counters,
                // fast-path summary, authority history as table rows, then the raw Pro11 log.
                var sb = new StringBuilder();
                sb.AppendLine("## §Pro11 动态权位令牌 (DAT) 诊断报告");
                sb.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
                sb.AppendLine();
                sb.AppendLine("### 当前权位状态");
                // A null or empty holder id is printed as no holder.
                sb.AppendLine($"- 权位持有者：{(string.IsNullOrEmpty(tok.AuthorityTtid) ? "无" : tok.AuthorityTtid)}");
                sb.AppendLine($"- 本机持权：{mgr.IsLocalAuthority}");
                sb.AppendLine($"- Epoch：{tok.Epoch}");
                sb.AppendLine($"- 获取原因：{tok.Reason}");
                sb.AppendLine($"- ManualFollow 模式：{mgr.IsManualFollowMode}");
                sb.AppendLine();
                sb.AppendLine("### FastPath 性能指标");
                sb.AppendLine($"- 已启用：{fp.Enabled}");
                sb.AppendLine($"- 发送帧数：{fp.SendCount}");
                sb.AppendLine($"- 抑制帧数：{fp.SuppressCount}");
                sb.AppendLine($"- 最小间隔：{fp.MinIntervalMs} ms");
                sb.AppendLine($"- 死区：{fp.DeadZone:F4}");
                sb.AppendLine();
                sb.AppendLine("### 反快照门控统计");
                sb.AppendLine($"- 出站抑制（TTPositionTracker）：{track.AuthSuppressedCount}");
                sb.AppendLine($"- 入站拒绝（TTWindowSyncService）：{sync.AuthInRejected}");
                sb.AppendLine($"- 出站抑制（TTWindowSyncService）：{sync.AuthOutSuppressed}");
                sb.AppendLine();
                sb.AppendLine("### FastPath 详细摘要");
                sb.AppendLine(fp.BuildDiagSummary());
                sb.AppendLine();
                sb.AppendLine("### 权位变更历史");
                foreach (var vm in _pro11History.Reverse())
                {
                    // A "★" in IsLocalStr marks a local entry; any other value is labeled remote.
                    sb.AppendLine($"| {vm.TimeStr} | {vm.TtidShort} | E={vm.Epoch} | {vm.ReasonStr} | {(vm.IsLocalStr == "★" ? "本机" : "远端")} |");
                }
                sb.AppendLine();
                sb.AppendLine("### 诊断测试日志");
                // The log buffer is appended verbatim, so it ends the report with whatever lines
                // survived trimming.
                sb.Append(_pro11LogSb);

                // Any failure while building or copying, including a clipboard error, lands in the
                // catch and is shown only in the status line, not in the log.
                Clipboard.SetText(sb.ToString());
                SetPro11BStatus("✓ 诊断报告已复制到剪贴板（Markdown 格式）。");
                AppendPro11Log("[Report] 诊断报告已复制。");
                TTNetLogger.Info(TTNetTag.Authority, "[DiagPro11] Diagnostics report copied.");
            }
            catch (Exception ex)
            {
                SetPro11BStatus($"✗ 复制失败：{ex.Message}");
            }
        }

        private void BtnPro11B_ResetCounters_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Resets the three service counters and the local test log; the authority history
                // used by the report is not cleared here.
                TTAuthorityFastPath.Instance.ResetCounters();
                TTPositionTracker.Instance.ResetAuthSuppressedCount();
                TTWindowSyncService.Instance.ResetAuthCounters();
                _pro11LogSb.Clear();
                // The line counter is zeroed together with the buffer so the trimming logic stays
                // in step with the actual contents.
                _pro11LogLines = 0;
                if (this.TxtPro11B_Log != null)
                {
                    this.TxtPro11B_Log.Text = "";
                }
                SetPro11BStatus("✓ 所有统计计数器已重置。");
                RefreshPro11Summary();
                TTNetLogger.Info(TTNetTag.Authority, "[DiagPro11] Counters reset by user.");
            }
            catch (Exception ex)
            {
                SetPro11BStatus($"✗ 重置失败：{ex.Message}");
            }
        }


        // ============================================================
        // Pro12 — 赛跑竞速实况
        // ============================================================

        private void BtnPro12_Refresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.RefreshPro12();
        }

        private void BtnPro12_Clear_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Buffer and counter are cleared together so the trim threshold in AppendPro12EventLog
            // starts again from zero.
            this._pro12EventLogSb.Clear();
            this._pro12EventLogLines = 0;
            if (this.TxtPro12_EventLog != null)
            {
                this.TxtPro12_EventLog.Text = "";
            }
            if (this.TxtPro12_SimStatus != null)
            {
                this.TxtPro12_SimStatus.Text = "— 已清空 —";
            }
            if (this.TxtPro12_SimDetail != null)
            {
                this.TxtPro12_SimDetail.Text = "";
            }
        }

        private async void BtnPro12_RunSim_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.TxtPro12_SimStatus != null)
            {
                this.TxtPro12_SimStatus.Text = "⏳ S2-06 竞速模拟运行中…";
            }
            if (this.TxtPro12_SimDetail != null)
            {
                this.TxtPro12_SimDetail.Text = "";
            }

            try
            {
                // 运行完整自检，再从报告中取出 S2-06
                var report = await TTNetProSelfTest.Instance.RunAllAsync(CancellationToken.None);
                ProTestItem? s2_06 = null;
                // Linear search that stops at the first item whose TestId is exactly "S2-06".
                foreach (var item in report.Items)
                {
                    if (item.TestId == "S2-06") { s2_06 = item; break; }
                }

                if (s2_06 == null)
                {
                    if (this.TxtPro12_SimStatus != null)
                    {
                        this.TxtPro12_SimStatus.Text = "⚠ S2-06 未在报告中找到（检查 SelfTest 注册）。";
                    }
                    // Returning early still runs the finally block, so the counters refresh even
                    // when the item is missing.
                    return;
                }

                string resultMark = s2_06.Passed ? "✅" : "❌";
                if (this.TxtPro12_SimStatus != null)
                {
                    this.TxtPro12_SimStatus.Text = $"{resultMark} {s2_06.Message}  ({s2_06.ElapsedMs}ms)";
                }
                if (this.TxtPro12_SimDetail != null)
                {
                    this.TxtPro12_SimDetail.Text = s2_06.Detail ?? "";
                }

                AppendPro12EventLog($"[S2-06] {resultMark} {s2_06.Message}  ({s2_06.ElapsedMs}ms)");
                if (!string.IsNullOrEmpty(s2_06.Detail))
                {
                    AppendPro12EventLog($"       Detail: {s2_06.Detail}");
                }
            }
            catch (Exception ex)
            {
                if (this.TxtPro12_SimStatus != null)
                {
                    this.TxtPro12_SimStatus.Text = $"✗ 运行 S2-06 异常：{ex.Message}";
                }
            }
            finally
            {
                // Runs after success, early return or exception, so the race counters and pool
                // always reflect the state after the simulation.
                this.RefreshPro12();
            }
        }

        private void RefreshPro12()
        {
            try
            {
                var cpool = TTNetProCandidatePool.Instance;

                // ── 竞速统计 ──
                if (this.TxtPro12_RaceStarted != null)
                {
                    this.TxtPro12_RaceStarted.Text = cpool.RaceStarted.ToString();
                }
                if (this.TxtPro12_RaceSucceeded != null)
                {
                    this.TxtPro12_RaceSucceeded.Text = cpool.RaceSucceeded.ToString();
                }
                if (this.TxtPro12_RaceFailed != null)
                {
                    this.TxtPro12_RaceFailed.Text = cpool.RaceFailed.ToString();
                }

                // The snapshot is grouped by key, with several candidates per key; the count shown
                // is the number of keys, not of candidates.
                var pool = cpool.GetPoolSnapshot();
                if (this.TxtPro12_PoolTtids != null)
                {
                    this.TxtPro12_PoolTtids.Text = pool.Count == 0 ? "0" : pool.Count.ToString();
                }

                // ── 候选池 DataGrid ──
                var rows = new List<CandidatePoolRowVm>();
                // Flattens the grouping into one row per candidate across all keys.
                foreach (var kvp in pool)
                {
                    foreach (var c in kvp.Value)
                    {
                        rows.Add(new CandidatePoolRowVm
                        {
                            TtidShort = c.Ttid.Length >= 8 ? c.Ttid.Substring(0, 8) + "…" : c.Ttid,
                            IpAddress = c.IpAddress,
                            Port = c.Port,
                            Source = c.Source.ToString(),
                            Priority = c.Priority,
                            LatencyLabel = c.LastProbeLatencyMs < 0 ? "—" : $"{c.LastProbeLatencyMs}ms",
                            DiscoveredAt = c.DiscoveredAt.ToLocalTime().ToString("HH:mm:ss"),
                        });
                    }
                }
                if (this.DgPro12_CandidatePool != null)
                {
                    // A fresh list is bound on each refresh, so the grid rebinds its rows instead
                    // of tracking changes.
                    this.DgPro12_CandidatePool.ItemsSource = rows;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged as warnings; controls already updated keep their new
                // values and the rest keep their old ones.
                TTNetLogger.Warning(TTNetTag.Pro,
                    $"[DiagPro12] RefreshPro12 error: {ex.Message}");
            }
        }

        private void AppendPro12EventLog(string msg)
        {
            // Without the text box the message is dropped entirely, not buffered for later.
            if (this.TxtPro12_EventLog == null)
            {
                return;
            }
            this._pro12EventLogSb.AppendLine($"{DateTime.Now:HH:mm:ss.fff}  {msg}");
            this._pro12EventLogLines++;
            // Once the count passes Pro12EventLogMax the buffer is rebuilt from its newest 40
            // lines; the counter is then set to 40, so the next trim comes after another
            // Pro12EventLogMax − 39 appends.
            if (this._pro12EventLogLines > Pro12EventLogMax)
            {
                var lines = this._pro12EventLogSb.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                this._pro12EventLogSb.Clear();
                foreach (var line in lines.TakeLast(40))
                {
                    this._pro12EventLogSb.AppendLine(line);
                }
                this._pro12EventLogLines = 40;
            }
            this.TxtPro12_EventLog.Text = this._pro12EventLogSb.ToString();
            // Scrolls so the newest entry stays visible.
            this.SvPro12_EventLog?.ScrollToBottom();
        }


        // ============================================================
        // Pro13 — ATE 感知采样精度实况
        // ============================================================

        private void RefreshPro13()
        {
            // These reads sit outside the try block, so only failures while loading or projecting
            // the config are caught and logged.
            var aqc = TTNetAqcService.Instance;
            if (this.TxtPro13_AqcStatus != null)
            {
                this.TxtPro13_AqcStatus.Text = aqc.IsRelayThrottled ? "⚠ 限速中" : "正常";
            }

            if (this.TxtPro13_CurrentLevel != null)
            {
                this.TxtPro13_CurrentLevel.Text = aqc.CurrentLevel.ToString();
            }

            // 读取当前配置并投影到各字段
            try
            {
                // Blocks the UI thread until the config load completes; GetResult rethrows the
                // original exception, which the catch below logs.
                var cfg = TTNetConfigStore.Instance.GetAsync(CancellationToken.None)
                    .GetAwaiter().GetResult();

                if (this.TxtPro13_ExcHz != null)
                    this.TxtPro13_ExcHz.Text = cfg.Pro.Aqc.ExcellentSyncHz.ToString();
                // Interval in ms is 1000 divided by the rate with integer division, so 30 Hz shows
                // 33; the positive check avoids dividing by zero and leaves the ms field
                // unchanged.
                if (this.TxtPro13_ExcMs != null && cfg.Pro.Aqc.ExcellentSyncHz > 0)
                    this.TxtPro13_ExcMs.Text = (1000 / cfg.Pro.Aqc.ExcellentSyncHz).ToString();

                if (this.TxtPro13_GoodHz != null)
                    this.TxtPro13_GoodHz.Text = cfg.Pro.Aqc.GoodSyncHz.ToString();
                if (this.TxtPro13_GoodMs != null && cfg.Pro.Aqc.GoodSyncHz > 0)
                    this.TxtPro13_GoodMs.Text = (1000 / cfg.Pro.Aqc.GoodSyncHz).ToString();

                if (this.TxtPro13_DegHz != null)
                    this.TxtPro13_DegHz.Text = cfg.Pro.Aqc.DegradedSyncHz.ToString();
                if (this.TxtPro13_DegMs != null && cfg.Pro.Aqc.DegradedSyncHz > 0)
                    this.TxtPro13_DegMs.Text = (1000 / cfg.Pro.Aqc.DegradedSyncHz).ToString();
                if (this.TxtPro13_DegRelay != null)
                    this.TxtPro13_DegRelay.Text = cfg.Pro.Aqc.RelayThrottleOnDegraded ? "限速" : "正常";

                if (this.TxtPro13_PoorHz != null)
                    this.TxtPro13_PoorHz.Text = cfg.Pro.Aqc.PoorSyncHz.ToString("F1");
                if (this.TxtPro13_PoorMs != null && cfg.Pro.Aqc.PoorSyncHz > 0)
                    this.TxtPro13_PoorMs.Text = ((int)(1000f / cfg.Pro.Aqc.PoorSyncHz)).ToString();
                if (this.TxtPro13_PoorRelay != null)
                    this.TxtPro13_PoorRelay.Text = cfg.Pro.Aqc.RelayThrottleOnDegraded ? "限速" : "正常";

                // 当前采样间隔和帧率实时计算
                if (this.TxtPro13_BroadcastMs != null)
                {
                    // The interval follows the current level; any level other than Excellent, Good
                    // or Degraded uses the Poor rate, and a rate of zero or less yields 0, shown
                    // as a dash.
                    int intervalMs = aqc.CurrentLevel switch
                    {
                        PeerStatusLevel.Excellent => cfg.Pro.Aqc.ExcellentSyncHz > 0
                            ? 1000 / cfg.Pro.Aqc.ExcellentSyncHz : 0,
                        PeerStatusLevel.Good => cfg.Pro.Aqc.GoodSyncHz > 0
                            ? 1000 / cfg.Pro.Aqc.GoodSyncHz : 0,
                        PeerStatusLevel.Degraded => cfg.Pro.Aqc.DegradedSyncHz > 0
                            ? 1000 / cfg.Pro.Aqc.DegradedSyncHz : 0,
                        _ => cfg.Pro.Aqc.PoorSyncHz > 0
                            ? (int)(1000f / cfg.Pro.Aqc.PoorSyncHz) : 0,
                    };
                    this.TxtPro13_BroadcastMs.Text = intervalMs > 0 ? $"{intervalMs} ms" : "—";
                }

                if (this.TxtPro13_ActiveTemplate != null)
                {
                    // An empty or missing template name is shown as custom.
                    this.TxtPro13_ActiveTemplate.Text = string.IsNullOrEmpty(cfg.Pro.ActiveTemplate)
                        ? "自定义" : cfg.Pro.ActiveTemplate;
                }
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Pro,
                    $"[DiagPro13] RefreshPro13 error: {ex.Message}");
            }
        }

        private void BtnPro13_Refresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.RefreshPro13();
        }

        private async void BtnPro13_ApplyTemplate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The template name comes from the selected item's Tag, not its visible text; no
            // selection or an empty Tag does nothing.
            var cmbItem = this.CmbPro13_Template?.SelectedItem as ComboBoxItem;
            if (cmbItem == null)
            {
                return;
            }
            string name = cmbItem.Tag as string ?? string.Empty;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // Resumes on the UI thread so the log and the refresh below can update controls.
            bool ok = await TTNetConfigTemplateService.Instance.ApplyTemplateAsync(name, CancellationToken.None)
                .ConfigureAwait(true);
            this.AppendPro13EventLog(ok
                ? $"{DateTime.Now:HH:mm:ss}  ✅ 模板 '{name}' 已应用。"
                : $"{DateTime.Now:HH:mm:ss}  ❌ 模板 '{name}' 应用失败。");
            // Refreshes so the fields show the values the template wrote to the config.
            this.RefreshPro13();
        }

        private void CmbPro13_Template_SelectionChanged(
            object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Trims like AppendPro12EventLog but keeps 30 lines; unlike it, lines are buffered even
        /// without the text box, and callers supply their own timestamps.
        /// </summary>
        private void AppendPro13EventLog(string line)
        {
            this._pro13EventLogSb.AppendLine(line);
            this._pro13EventLogLines++;
            if (this._pro13EventLogLines > Pro13EventLogMax)
            {
                var lines = this._pro13EventLogSb.ToString()
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries);
                this._pro13EventLogSb.Clear();
                foreach (var l in lines.TakeLast(30))
                {
                    this._pro13EventLogSb.AppendLine(l);
                }
                this._pro13EventLogLines = 30;
            }
            if (this.TxtPro13_EventLog != null)
            {
                this.TxtPro13_EventLog.Text = this._pro13EventLogSb.ToString();
            }
            this.SvPro13_EventLog?.ScrollToBottom();
        }
    }
}
