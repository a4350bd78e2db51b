/*
 * Shows the live state of the Pro networking layer on one tab of the diagnostics window, and
 * offers manual actions on it. InitProTab wires the buttons, subscribes to event-bus events and
 * starts a timer. Each event handler hops onto the Dispatcher and redraws only the section the
 * event concerns. The timer and the refresh buttons instead call RefreshProTab, which pulls fresh
 * snapshots from the engine singletons and rebuilds every section. The manual actions change the
 * candidate pool or the path monitor, then show the result through the same refresh path or a
 * message box.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Pro;
using BRINOTRO.TrayTool.TTNet.Pro.Connection;
using BRINOTRO.TrayTool.TTNet.Pro.Discovery;
using WpfColor = System.Windows.Media.Color;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// DiagnosticsWindow 的 TTNet_Pro 标签页部分（partial class）。
///
/// 功能：
///   1. 订阅事件总线事件，实时刷新面板
///   2. 概览 Dot 指示灯（SSDP/UPnP/Adaptive/PathHealth）
///   3. 运行统计卡片
///   4. UPnP 状态区
///   5. 候选池 / 路径健康 / 切换历史表格
///   6. 手动控制：刷新候选池 / 清空等
///   7. 复制诊断报告
/// </summary>
public partial class DiagnosticsWindow
{
    // ─────────────────────────────────────────────────────
    // 初始化
    // ─────────────────────────────────────────────────────

    private void InitProTab()
    {
        // 绑定手动操作按钮事件
        if (BtnPro_RefreshPool != null) BtnPro_RefreshPool.Click += (_, _) => RefreshProTab();
        if (BtnPro_ClearPool != null) BtnPro_ClearPool.Click += (_, _) => ClearProCandidatePool();
        if (BtnPro_ForceSwitch != null) BtnPro_ForceSwitch.Click += (_, _) => ForceProSwitch();
        if (BtnPro_CopySwitchHistory != null) BtnPro_CopySwitchHistory.Click += (_, _) => CopyProSwitchHistory();
        if (BtnPro_TriggerScan != null) BtnPro_TriggerScan.Click += (_, _) => TriggerProAdaptiveScan();
        if (BtnPro_RefreshUpnp != null) BtnPro_RefreshUpnp.Click += (_, _) => RefreshProTab();
        if (BtnPro_CopyReport != null) BtnPro_CopyReport.Click += (_, _) => CopyProReport();
        if (BtnPro_RunSelfTest != null) BtnPro_RunSelfTest.Click += (_, _) => RunProSelfTest();
        if (BtnPro_CopySelfTest != null) BtnPro_CopySelfTest.Click += (_, _) => CopyProSelfTestReport();
        if (BtnPro_ManualConnect != null) BtnPro_ManualConnect.Click += (_, _) => ExecuteManualConnect();
        if (BtnPro_ManualScan != null) BtnPro_ManualScan.Click += (_, _) => TriggerProAdaptiveScan();

        // 订阅事件总线
        _proSubs.Add(TTNetEventBus.Instance.Subscribe<TTNetPeerStatusChangedEvent>(_ =>
            Dispatcher.InvokeAsync(() => RefreshPro9PeerStatus(_))));

        // Every subscription handle is kept in _proSubs. Each handler only queues work through
        // Dispatcher.InvokeAsync, so the controls are touched on the UI thread whichever thread
        // publishes the event.
        _proSubs.Add(TTNetEventBus.Instance.Subscribe<UPnPMappingStatusEvent>(e =>
            Dispatcher.InvokeAsync(() => UpdateProUpnpSection(e))));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<PathSwitchedEvent>(_ =>
            Dispatcher.InvokeAsync(() => RefreshProSwitchHistory())));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<PathQualityDegradedEvent>(_ =>
            Dispatcher.InvokeAsync(() => RefreshProPathHealth())));

        // Only a scan-completed event writes the last-scan summary line; the periodic refresh
        // never touches it, so the text keeps the most recent event's values.
        _proSubs.Add(TTNetEventBus.Instance.Subscribe<AdaptiveScanCompletedEvent>(e =>
            Dispatcher.InvokeAsync(() =>
            {
                if (TxtPro_ScanResult != null)
                    TxtPro_ScanResult.Text = $"最近扫描：找到 {e.FoundCount} 节点，策略={e.Strategy}，耗时={e.DurationMs}ms";
            })));

        // ── 共生集群事件订阅 ──────────────────────────────────
        _proSubs.Add(TTNetEventBus.Instance.Subscribe<CohortProgressEvent>(e =>
            Dispatcher.InvokeAsync(() => RefreshPro10Progress(e))));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<CohortMemberJoinedEvent>(e =>
            Dispatcher.InvokeAsync(() => RefreshPro10Members())));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<CohortMemberLeftEvent>(e =>
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPro10Members();
                AppendPro10Event($"离开  {e.DisplayName}  原因：{e.Reason}  剩余：{e.RemainingMembers}台");
            })));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<CohortSessionLeaderChangedEvent>(e =>
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPro10Summary();
                AppendPro10Event($"Session Leader → {e.NewLeaderName}" + (e.IsLocalNode ? "（本机）" : ""));
            })));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<CohortJoinedEvent>(e =>
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPro10Summary();
                // The slice shortens the cohort ID to at most 8 characters without going out of
                // range. For example, a 20-character ID shows its first 8 characters, while "abc"
                // is shown whole; the ellipsis is appended in both cases.
                AppendPro10Event($"✓ 加入共享圈  圈ID={e.CohortId[..Math.Min(8, e.CohortId.Length)]}…  成员={e.MemberCount}台");
            })));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<CohortDissolvingEvent>(e =>
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPro10Summary();
                AppendPro10Event($"共享圈解散  圈ID={e.CohortId[..Math.Min(8, e.CohortId.Length)]}…");
            })));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<CohortBidirectionalLinkEvent>(e =>
            Dispatcher.InvokeAsync(() =>
                AppendPro10Event($"⟳ 双向补丁  → {e.DisplayName}  建立出站传输"))));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<CohortMemberDegradedEvent>(e =>
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPro10Members();
                AppendPro10Event($"⚠ 降级  {e.DisplayName}  空闲 {e.IdleSeconds}s → Degraded");
            })));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<CohortSyncStatsEvent>(e =>
            Dispatcher.InvokeAsync(() => RefreshPro10SyncStats(e))));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<CohortKeepAliveEvent>(e =>
            Dispatcher.InvokeAsync(() =>
                AppendPro10Event($"♡ KeepAlive  peers={e.ActivePeerCount}"))));

        // ── Authority / Focus Arbitration 事件订阅 ─────────────
        _proSubs.Add(TTNetEventBus.Instance.Subscribe<AuthorityClaimedEvent>(e =>
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPro11Summary();
                AddPro11HistoryEntry(e.AuthorityTtid, e.Epoch, e.Reason, e.IsLocal);
            })));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<AuthorityReleasedEvent>(e =>
            Dispatcher.InvokeAsync(() => RefreshPro11Summary())));

        _proSubs.Add(TTNetEventBus.Instance.Subscribe<LocalInputActiveEvent>(e =>
            Dispatcher.InvokeAsync(() =>
                AppendPro11Log(
                    $"输入活动  type={e.InputType}  ({e.NormX:F3},{e.NormY:F3})  active={e.Active}"))));

        // ── CandidatePool 快照订阅 ─────────────────────────
        _proSubs.Add(TTNetEventBus.Instance.Subscribe<CandidatePoolUpdatedEvent>(e =>
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPro12();
                // Each pool update both redraws the pool section and appends a log line. A burst
                // of updates therefore gives one log line per event, even though the redraws all
                // show the same latest state.
                AppendPro12EventLog(
                    $"Update  ttid={e.Ttid[..Math.Min(8, e.Ttid.Length)]}…  " +
                    $"candidates={e.CandidateCount}  bestSrc={e.BestCandidateSource}");
            })));

        // ── AQC / Remote Tick Throttling ────────────────────
        _proSubs.Add(TTNetEventBus.Instance.Subscribe<AqcLevelChangedEvent>(e =>
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPro13();
                AppendPro13EventLog(
                    $"{DateTime.Now:HH:mm:ss}  {e.OldLevel} → {e.NewLevel}  " +
                    $"broadcastMs={e.BroadcastIntervalMs}  relayThrottled={e.RelayThrottled}");
            })));

        // ── Cloudflare SignalHub 事件订阅 ───────────────────
        _proSubs.Add(TTNetEventBus.Instance.Subscribe<SignalHubEventReceivedEvent>(e =>
            Dispatcher.InvokeAsync(() =>
            {
                RefreshPro14();
                // The entry time is converted to local time before formatting, matching the other
                // HH:mm:ss stamps on this tab.
                var ts = e.Entry.Time.ToLocalTime().ToString("HH:mm:ss");
                AppendPro14EventLog($"{ts}  [{e.Entry.Type}]  {e.Entry.Detail}");
            })));

        // 定时刷新（每 1s 刷新整个标签页）
        _proRefreshTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(ProRefreshIntervalMs)
        };
        // The timer is a DispatcherTimer, so each Tick, and with it the whole RefreshProTab pass,
        // runs on the UI thread without any extra marshalling.
        _proRefreshTimer.Tick += (_, _) => RefreshProTab();
        _proRefreshTimer.Start();

        // 首次立即刷新
        RefreshProTab();
    }

    // ─────────────────────────────────────────────────────
    // 刷新整个 Pro 标签页
    // ─────────────────────────────────────────────────────
    private void RefreshProTab()
    {
        // A single try covers every section in order. An exception in one section skips all the
        // sections after it, including the last-refresh stamp, for that pass only. The error is
        // logged, so it never escapes the timer tick or button handler, and the next tick tries
        // again from the start.
        try
        {
            RefreshProOverview();
            RefreshProStats();
            RefreshProCandidates();
            RefreshProPathHealth();
            RefreshProSwitchHistory();
            RefreshPro9WindowSync();

            // 共生集群
            RefreshPro10Summary();
            RefreshPro10Members();
            RefreshPro10SyncStats(null);

            // Authority
            RefreshPro11Summary();

            // CandidatePool
            RefreshPro12();

            // AQC Throttling
            RefreshPro13();

            // Cloudflare
            RefreshPro14();

            if (TxtPro_LastRefresh != null)
                TxtPro_LastRefresh.Text = $"最后刷新：{DateTime.Now:HH:mm:ss}";
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Pro, $"[DiagPro] RefreshProTab error: {ex.Message}");
        }
    }

    private void RefreshProOverview()
    {
        var disc    = TTNetProDiscoveryEngine.Instance;
        var mapper  = TTNetProUpnpMapper.Instance;
        var scan    = TTNetProAdaptiveScan.Instance;
        var health  = TTNetProPathHealthMonitor.Instance;

        // A lamp is lit on cumulative counters, not on current activity, so once discovery, a scan
        // or a probe has happened, that lamp stays on.
        bool active_disc    = disc.TotalDiscoveryEvents > 0;
        // UPnP is shown as active only for the OK and Partial statuses; every other status leaves
        // the lamp off, while the label still shows the status name.
        bool active_upnp    = mapper.LastStatus == UPnPMappingStatus.OK
                           || mapper.LastStatus == UPnPMappingStatus.Partial;
        bool active_scan    = scan.ScansCompleted > 0;
        bool active_health  = health.TotalProbes > 0;

        SetProDot(DotPro_Ssdp,   TxtPro_SsdpStatus,   active_disc,
            active_disc ? $"活跃 总发现={disc.TotalDiscoveryEvents}" : "待机");
        SetProDot(DotPro_Upnp,   TxtPro_UpnpStatus,   active_upnp,
            mapper.LastStatus.ToString());
        SetProDot(DotPro_Scan,   TxtPro_ScanStatus,   active_scan,
            active_scan ? $"已完成×{scan.ScansCompleted}" : "守护中");
        SetProDot(DotPro_Health, TxtPro_HealthStatus, active_health,
            active_health ? $"探测×{health.TotalProbes}" : "等待连接");
    }

    private static void SetProDot(System.Windows.Shapes.Ellipse? dot,
                                   TextBlock? txt, bool active, string label)
    {
        // Both colours are fixed: one for active, another for idle. A fresh brush is created on
        // every call, which happens once per lamp per refresh pass.
        var color = active ? WpfColor.FromRgb(0x4C, 0xAF, 0x50) : WpfColor.FromRgb(0x60, 0x60, 0x70);
        if (dot != null) dot.Fill = new SolidColorBrush(color);
        if (txt != null) txt.Text = label;
    }

    private void RefreshProStats()
    {
        var disc   = TTNetProDiscoveryEngine.Instance;
        var pool   = TTNetProCandidatePool.Instance;
        var health = TTNetProPathHealthMonitor.Instance;

        SafeProSet(TxtPro_SsdpCount,  disc.TotalDiscoveryEvents.ToString());
        SafeProSet(TxtPro_CacheHits,  disc.CacheHits.ToString());
        SafeProSet(TxtPro_RaceWon,    pool.RaceSucceeded.ToString());
        SafeProSet(TxtPro_Probes,     health.TotalProbes.ToString());
        SafeProSet(TxtPro_Degraded,   health.TotalDegradedDetected.ToString());
        // The switch counter is shown as successes over attempts, e.g. "3/5" for 3 successful
        // switches out of 5 attempts.
        SafeProSet(TxtPro_Switches,   $"{health.TotalSwitchSucceeded}/{health.TotalSwitchAttempts}");
    }

    private void RefreshProCandidates()
    {
        if (DgPro_Candidates == null) return;

        var pool = TTNetProCandidatePool.Instance;
        // The per-TTID candidate lists are flattened into one table. Rows are ordered by priority,
        // then by last probe latency, with a negative latency (not yet measured) mapped to
        // long.MaxValue so it sorts last. For example, with equal priority, latencies 30, -1 and
        // 12 come out as 12, 30, -1.
        var rows = pool.GetPoolSnapshot().Values
            .SelectMany(list => list)
            .OrderBy(c => c.Priority)
            .ThenBy(c => c.LastProbeLatencyMs < 0 ? long.MaxValue : c.LastProbeLatencyMs)
            .Select(e => new
            {
                TTID     = e.Ttid.Length >= 8 ? e.Ttid[..8] + "…" : e.Ttid,
                地址      = $"{e.IpAddress}:{e.Port}",
                来源      = e.Source.ToString(),
                优先级    = e.Priority,
                探测延迟ms = e.LastProbeLatencyMs >= 0 ? $"{e.LastProbeLatencyMs}" : "--",
                探测状态  = e.IsProbed ? "✓" : "○",
                发现时间  = e.DiscoveredAt.ToLocalTime().ToString("HH:mm:ss")
            })
            .ToList();

        // The grid gets a new list each refresh rather than being updated in place.
        DgPro_Candidates.ItemsSource = rows;
    }

    private void RefreshProPathHealth()
    {
        if (DgPro_PathHealth == null) return;

        var monitor = TTNetProPathHealthMonitor.Instance;
        var pool    = TTNetProCandidatePool.Instance;

        // There is one row per TTID currently in the candidate pool. A TTID with no health
        // snapshot returns null and is filtered out, so peers the monitor has not yet seen do not
        // appear.
        var rows = pool.GetPoolSnapshot().Keys
            .Select(ttid => { var s = monitor.GetSnapshot(ttid); return s == null ? null : new
            {
                TTID       = ttid.Length >= 8 ? ttid[..8] + "…" : ttid,
                路径       = s.PathKey,
                平均RTTms  = $"{s.AverageRttMs:F0}",
                最近RTTms  = s.LastRttMs >= 0 ? $"{s.LastRttMs}" : "--",
                丢包率     = $"{s.PacketLossRate:P0}",
                质量分     = $"{s.QualityScore:F2}",
                质量等级   = s.QualityLabel,
                超时次数   = $"{s.ConsecutiveTimeouts}"
            }; })
            .Where(v => v != null)
            .ToList();

        DgPro_PathHealth.ItemsSource = rows;
    }

    private void RefreshProSwitchHistory()
    {
        if (DgPro_SwitchHistory == null) return;

        // The value 50 is passed as the size of history requested.
        var history = TTNetProPathHealthMonitor.Instance.GetSwitchHistory(50);
        DgPro_SwitchHistory.ItemsSource = history.Select(r => new
        {
            时间    = r.OccurredAt.ToLocalTime().ToString("HH:mm:ss"),
            TTID    = r.Ttid.Length >= 8 ? r.Ttid[..8] + "…" : r.Ttid,
            旧路径  = r.OldPath,
            新路径  = r.NewPath,
            原因    = r.Reason.ToString(),
            新RTTms = $"{r.NewRttMs}",
            结果    = r.Succeeded ? "✓" : "✗"
        }).ToList();
    }

    private void UpdateProUpnpSection(UPnPMappingStatusEvent e)
    {
        SafeProSet(TxtPro_UpnpState, e.Status.ToString());
        SafeProSet(TxtPro_GatewayIp, string.IsNullOrEmpty(e.GatewayIp) ? "--" : e.GatewayIp);
        SafeProSet(TxtPro_ExternalIp, string.IsNullOrEmpty(e.ExternalIp) ? "--" : e.ExternalIp);
        // A null port array makes the conditional comparison false, so both null and empty arrays
        // show "--".
        SafeProSet(TxtPro_MappedPorts, e.MappedPorts?.Length > 0
            ? string.Join(", ", e.MappedPorts) : "--");
    }

    // ─────────────────────────────────────────────────────
    // 手动操作
    // ─────────────────────────────────────────────────────

    private void ClearProCandidatePool()
    {
        // Candidates are cleared TTID by TTID, using the keys of a snapshot taken before the loop.
        // The whole tab is then rebuilt at once, so the user sees the cleared state without
        // waiting for the next timer tick.
        var pool = TTNetProCandidatePool.Instance;
        foreach (var ttid in pool.GetPoolSnapshot().Keys)
            pool.ClearCandidates(ttid);
        RefreshProTab();
        TTNetLogger.Info(TTNetTag.Pro, "[DiagPro] CandidatePool cleared by user.");
    }

    private void ForceProSwitch()
    {
        // 取候选池第一个 ttid 做强制切换
        var keys = TTNetProCandidatePool.Instance.GetPoolSnapshot().Keys.ToList();
        // With an empty pool there is nothing to switch, so the user is told and no work is
        // started.
        if (keys.Count == 0)
        {
            MessageBox.Show("候选池为空，无可切换的节点。", "TTNet_Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string ttid = keys[0];
        // The switch runs on the thread pool so the UI thread stays responsive while it is
        // awaited. ConfigureAwait(false) leaves the continuation off the UI thread, which is why
        // the message box is sent back through the Dispatcher.
        Task.Run(async () =>
        {
            bool ok = await TTNetProPathHealthMonitor.Instance
                .ForcePathSwitchAsync(ttid).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
                MessageBox.Show($"强制切换 {ttid[..Math.Min(8, ttid.Length)]}…: {(ok ? "成功" : "失败/无备用路径")}",
                    "TTNet_Pro", MessageBoxButton.OK,
                    ok ? MessageBoxImage.Information : MessageBoxImage.Warning));
        });
    }
}
