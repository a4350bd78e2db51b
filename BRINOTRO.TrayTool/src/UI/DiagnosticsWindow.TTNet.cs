/*
 * Runs the TTNet tab of the diagnostics window: it reads the TTNet singletons (facade, diag store,
 * peer registry, position tracker, logger, LAN test service) and writes their state into named
 * controls, each of which may be absent, so every write is null-guarded. InitTTNetTab is the entry
 * point and must run before anything else: it hooks the store's events and the event bus, wires
 * every button and fills all grids once. Callbacks from the store and the bus are sent to the UI
 * thread through Dispatcher.InvokeAsync before any control is touched. Position events share the
 * _lastPositionRefresh timestamp, and bus subscriptions are collected in _ttSubs6.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.App;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Discovery;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Sync;

namespace BRINOTRO.TrayTool.UI;

public partial class DiagnosticsWindow
{
    // --------------------------------------------------------
    // TTNet 初始化
    // --------------------------------------------------------

    private void InitTTNetTab()
    {
        // 订阅 DiagStore 事件
        TTNetDiagStore.Instance.NewEntry   += OnTTNetNewLogEntry;
        // NewConnEvent only triggers a full rebuild of the event grid; the event argument itself
        // is not read.
        TTNetDiagStore.Instance.NewConnEvent += OnTTNetNewConnEvent;

        // 绑定操作按钮
        if (BtnK_Refresh         != null) BtnK_Refresh.Click         += (_, _)      => RefreshK_Status();
        if (BtnK_ResetStats      != null) BtnK_ResetStats.Click      += (_, _)      => ResetK_Stats();
        if (BtnK_RefreshPeers    != null) BtnK_RefreshPeers.Click    += (_, _)      => RefreshK_PeerGrid();
        if (BtnK_PingSelected    != null) BtnK_PingSelected.Click    += (_, _)      => PingK_SelectedPeer();
        if (BtnK_RefreshEvents   != null) BtnK_RefreshEvents.Click   += (_, _)      => RefreshK_EventGrid();
        if (BtnK_ClearEvents     != null) BtnK_ClearEvents.Click     += (_, _)      => ClearK_Events();
        if (BtnK_RefreshLogs     != null) BtnK_RefreshLogs.Click     += (_, _)      => RefreshK_LogViewer();
        if (BtnK_ClearLogs       != null) BtnK_ClearLogs.Click       += (_, _)      => ClearK_Logs();
        if (BtnK_CopyLogs        != null) BtnK_CopyLogs.Click        += (_, _)      => CopyK_Logs();
        if (BtnK_OpenLogFolder   != null) BtnK_OpenLogFolder.Click   += (_, _)      => OpenK_LogFolder();
        if (BtnK_SetGlobalLevel  != null) BtnK_SetGlobalLevel.Click  += (_, _)      => ApplyK_GlobalLevel();
        if (BtnK_ExportReport    != null) BtnK_ExportReport.Click    += (_, _)      => GenerateK_Report();
        if (BtnK_CopyReport      != null) BtnK_CopyReport.Click      += (_, _)      => CopyK_Report();
        if (BtnK_SaveReport      != null) BtnK_SaveReport.Click      += (_, _)      => SaveK_Report();

        if (BtnK_RunLanTest      != null) BtnK_RunLanTest.Click      += (_, _)      => RunK_LanTest();
        if (BtnK_CopyLanReport   != null) BtnK_CopyLanReport.Click   += (_, _)      => CopyK_LanReport();
        if (BtnK_SaveLanReport   != null) BtnK_SaveLanReport.Click   += (_, _)      => SaveK_LanReport();
        if (BtnK_OpenLanPanel    != null) BtnK_OpenLanPanel.Click    += (_, _)      =>
            (Application.Current as BRINOTROTrayApp)?.OpenLanTestPanel();

        // Each bus handler wraps its work in Dispatcher.InvokeAsync, because WPF controls may only
        // be updated on the dispatcher thread. The returned subscriptions are stored in _ttSubs6.
        _ttSubs6.Add(TTNetEventBus.Instance.Subscribe<LanTestPeerResultEvent>(e =>
            Dispatcher.InvokeAsync(() => OnK_LanTestPeerResult(e))));
        _ttSubs6.Add(TTNetEventBus.Instance.Subscribe<LanTestCompletedEvent>(e =>
            Dispatcher.InvokeAsync(() => OnK_LanTestCompleted(e))));

        _ttSubs6.Add(TTNetEventBus.Instance.Subscribe<CoordinatorElectedEvent>(_ =>
            Dispatcher.InvokeAsync(() => RefreshK_Status())));
        // Position events can arrive often, so the status row refreshes at most once per second.
        // The time check and the update of _lastPositionRefresh happen in the bus callback, before
        // anything is dispatched. Events that land inside the one-second window are dropped rather
        // than queued.
        _ttSubs6.Add(TTNetEventBus.Instance.Subscribe<PositionSyncedEvent>(_ =>
        {
            if ((DateTime.UtcNow - _lastPositionRefresh).TotalSeconds >= 1)
            {
                _lastPositionRefresh = DateTime.UtcNow;
                Dispatcher.InvokeAsync(() => RefreshK_StatusRow());
            }
        }));

        // The subsystem rows and the global level picker are filled before the first refresh, so
        // the settings page shows the logger's current level.
        InitK_SubsystemOverrides();

        // 初始刷新
        RefreshK_Status();
        RefreshK_PeerGrid();
        RefreshK_EventGrid();
        RefreshK_StatusRow();
    }

    // --------------------------------------------------------
    // 事件回调
    // --------------------------------------------------------

    private void OnTTNetNewLogEntry(object? sender, TTNetLogEntry e)
    {
        Dispatcher.InvokeAsync(() => AppendTTNetLogLine(e.Line));
    }

    private void OnTTNetNewConnEvent(object? sender, TTNetConnEvent e)
    {
        Dispatcher.InvokeAsync(() => RefreshK_EventGrid());
    }

    // --------------------------------------------------------
    // 连接状态页
    // --------------------------------------------------------

    private void RefreshK_Status()
    {
        // Status is built from three sources: the facade's live state, a point-in-time snapshot of
        // the diag store counters, and the registry's peer list.
        var facade   = TTNetFacade.Instance;
        var snap     = TTNetDiagStore.Instance.GetSnapshot();
        var registry = TTPeerRegistry.Instance;

        // 状态指示灯
        var (dotColor, statusText) = facade.Status switch
        {
            TTNetStatus.Ready    => ("#4ADE80", $"● {facade.Status}"),
            TTNetStatus.Starting => ("#FBBF24", $"◌ {facade.Status}"),
            TTNetStatus.Degraded => ("#F97316", $"⚠ {facade.Status}"),
            TTNetStatus.Error    => ("#F87171", $"✕ {facade.Status}"),
            TTNetStatus.Stopping => ("#9CA3AF", $"⏹ {facade.Status}"),
            _                    => ("#6B7280", $"○ {facade.Status}"),
        };

        // The switch above produces hex strings such as "#4ADE80", which are parsed into a Color
        // here. Any status not named in the switch falls into the grey default.
        if (K_StatusDot  != null) K_StatusDot.Fill = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(dotColor));
        if (K_StatusText != null) K_StatusText.Text = statusText;

        // TTID 截断显示
        var ttid = facade.LocalTtid;
        // Long TTIDs are shortened to their first 8 characters plus "…". The last 4 characters are
        // added only when the TTID is longer than 28. For example, a 32-character id shows as 8 +
        // "…" + 4, a 20-character id as 8 + "…", and an id of 8 or fewer characters is shown
        // unchanged.
        if (K_LocalTtid != null)
            K_LocalTtid.Text = ttid.Length > 8 ? ttid[..8] + "…" + (ttid.Length > 28 ? ttid[^4..] : "") : ttid;

        // A port of zero or less means nothing is listening, so a dash is shown.
        if (K_ListenPort  != null) K_ListenPort.Text  = facade.ListenPort > 0 ? facade.ListenPort.ToString() : "—";

        // Both Online and Paired peers count as online here.
        var onlineCount = registry.GetAll()
            .Count(p => p.State is TTNodeState.Online or TTNodeState.Paired);
        if (K_OnlinePeers != null) K_OnlinePeers.Text  = onlineCount.ToString();
        if (K_MsgStats    != null) K_MsgStats.Text      = $"{snap.TotalMsgIn:N0} / {snap.TotalMsgOut:N0}";
        if (K_ErrorCount  != null)
        {
            K_ErrorCount.Text       = snap.TotalErrors.ToString("N0");
            // Red when any error has been recorded, green at zero.
            K_ErrorCount.Foreground = snap.TotalErrors > 0
                ? new SolidColorBrush(Color.FromRgb(248, 113, 113))
                : new SolidColorBrush(Color.FromRgb( 74, 222, 128));
        }

        // Hours are taken from TotalHours and cast to int, so uptimes over a day do not wrap. For
        // example, 26 h 5 m 9 s shows as "26:05:09".
        var uptime = TimeSpan.FromMilliseconds(snap.SessionUptimeMs);
        if (K_Uptime         != null) K_Uptime.Text         = $"{(int)uptime.TotalHours:D2}:{uptime.Minutes:D2}:{uptime.Seconds:D2}";
        if (K_MigrationCount != null) K_MigrationCount.Text = snap.TotalMigrations.ToString();
        // Shows how full the log ring buffer is against the store's fixed capacity.
        if (K_LogBuffer      != null) K_LogBuffer.Text      = $"{snap.LogBufferCount}/{TTNetDiagStore.MaxLogEntries}";

        // The coordinator and position row is refreshed as part of every full status refresh. It
        // can also be refreshed alone, by the throttled position events.
        RefreshK_StatusRow();
    }

    /// <summary>
    /// Reads the coordinator, local position, heartbeat and broadcast counters straight from the
    /// facade and tracker; the diag snapshot is not used here.
    /// </summary>
    private void RefreshK_StatusRow()
    {
        var facade = TTNetFacade.Instance;

        // 协调员
        var coordTtid = facade.CoordinatorTtid;
        var isSelf    = facade.IsLocalCoordinator;

        // 指示灯：为空=灰，本机=绿，远端=蓝
        if (K_CoordDot != null)
            K_CoordDot.Fill = coordTtid == null
                ? new SolidColorBrush(Color.FromRgb(107, 114, 128))
                : new SolidColorBrush(isSelf
                    ? Color.FromRgb( 76, 175,  80)
                    : Color.FromRgb( 33, 150, 243));

        if (K_CoordName != null)
        {
            if (coordTtid == null)
            {
                K_CoordName.Text = "—";
            }
            else if (isSelf)
            {
                K_CoordName.Text       = "本机 ★";
                K_CoordName.Foreground = new SolidColorBrush(Color.FromRgb( 76, 175, 80));
            }
            else
            {
                // A remote coordinator is shown by its registry display name. If the registry does
                // not know the TTID, the TTID is shortened to 8 characters plus "…".
                var node = TTPeerRegistry.Instance.GetByTtid(coordTtid);
                K_CoordName.Text       = node?.DisplayName ?? (coordTtid.Length > 8 ? coordTtid[..8]+"…" : coordTtid);
                K_CoordName.Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 184));
            }
        }

        // NormPosition
        var pos = TTPositionTracker.Instance.GetLocalPosition();
        // A position that is not valid shows a placeholder until positions start arriving.
        if (K_LocalPosition != null)
            K_LocalPosition.Text = pos.IsValid
                ? $"{pos.NormX:F2}, {pos.NormY:F2}"
                : "—（等待 Unity）";

        // 已知 Peer 位置数
        var peerCount = TTPositionTracker.Instance.GetAllPeerPositions().Count;
        if (K_PeerPositionCount != null) K_PeerPositionCount.Text = peerCount.ToString();

        // 指标
        // 心跳
        var alive = facade.IsCoordinatorHeartbeatAlive;
        if (K_HeartbeatDot != null)
            K_HeartbeatDot.Fill = new SolidColorBrush(alive
                ? Color.FromRgb( 76, 175,  80)
                : Color.FromRgb(107, 114, 128));
        if (K_HeartbeatStatus != null)
            K_HeartbeatStatus.Text = alive ? "活跃" : "—";

        // 任期
        if (K_CoordTerm != null)
            K_CoordTerm.Text = facade.CoordinatorTerm.ToString();

        // 位置广播比
        var broadcastCount = facade.PositionBroadcastCount;
        var suppressedCount = facade.PositionSuppressedCount;
        // The ratio counts broadcasts against all possible sends, broadcast plus suppressed. It
        // uses integer division, so the percentage is truncated: 2 broadcast and 1 suppressed
        // gives "2 / 3  (66%)". A zero total shows a dash, which also avoids dividing by zero.
        var totalPossible  = broadcastCount + suppressedCount;
        if (K_PosBroadcastRatio != null)
            K_PosBroadcastRatio.Text = totalPossible > 0
                ? $"{broadcastCount} / {totalPossible}  ({100 * broadcastCount / totalPossible}%)"
                : "—";
    }

    private void ResetK_Stats()
    {
        // After the store is reset, the status page is rebuilt at once so the counters on screen
        // match it.
        TTNetDiagStore.Instance.Reset();
        RefreshK_Status();
        AppendLog("[TTNet] DiagStore 统计已重置。", "INFO");
    }

    // --------------------------------------------------------
    // 节点列表页
    // --------------------------------------------------------

    private void RefreshK_PeerGrid()
    {
        // The grid is rebuilt from scratch on each refresh by replacing its ItemsSource with a new
        // list of row view models.
        if (K_PeerGrid == null) return;

        // Only the first IP address of each peer is shown. A LastSeen of DateTime.MinValue means
        // the peer has never been seen, and it is shown as a dash.
        var rows = TTPeerRegistry.Instance.GetAll()
            .Select(p => new TTNetPeerRowVm
            {
                TtidShort   = p.Ttid.Length >= 8 ? p.Ttid[..8] + "…" : p.Ttid,
                DisplayName = p.DisplayName,
                StateText   = p.State.ToString(),
                IpAddress   = p.IpAddresses.FirstOrDefault() ?? "—",
                Port        = p.TtNetPort.ToString(),
                LatencyText = GetPeerLatencyText(p.Ttid),
                LastSeenText = p.LastSeen == DateTime.MinValue
                    ? "—"
                    : p.LastSeen.ToLocalTime().ToString("HH:mm:ss"),
            })
            .ToList();

        K_PeerGrid.ItemsSource = rows;
    }

    /// <summary>
    /// Uses the last entry of the peer's latency history. A lost probe shows as a timeout, and an
    /// empty history shows a dash.
    /// </summary>
    private string GetPeerLatencyText(string ttid)
    {
        var history = TTNetDiagStore.Instance.GetLatencyHistory(ttid);
        if (history.Count == 0) return "—";
        var last = history.Last();
        return last.IsLost ? "×超时" : $"{last.Ms}ms";
    }

    private void PingK_SelectedPeer()
    {
        // The selected row is used only to name the peer in the log. The work below runs the LAN
        // test service's RunTestAsync with no cancellation.
        var selected = K_PeerGrid?.SelectedItem as TTNetPeerRowVm;
        if (selected == null)
        {
            AppendLog("[TTNet] 请先选择一个节点。", "WARN");
            return;
        }

        AppendLog($"[TTNet] 开始探活 {selected.DisplayName} ({selected.TtidShort}…)…", "INFO");
        // The test is fire-and-forget on the thread pool. ConfigureAwait(false) lets the code
        // after the await run off the UI thread, so both the success and the failure messages go
        // back through the Dispatcher.
        _ = Task.Run(async () =>
        {
            try
            {
                await TTLanTestService.Instance.RunTestAsync(CancellationToken.None)
                    .ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                    AppendLog("[TTNet] 探活完成，见 §7 LAN 测试面板。", "PASS"));
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                    AppendLog("[TTNet] 探活失败: " + ex.Message, "FAIL"));
            }
        });
    }

    // --------------------------------------------------------
    // 事件时间线页
    // --------------------------------------------------------

    private void RefreshK_EventGrid()
    {
        if (K_EventGrid == null) return;

        // Shows at most the 30 most recent connection events, passing null as the filter. A row
        // uses the peer name when there is one, and otherwise the shortened TTID.
        var rows = TTNetDiagStore.Instance.GetRecentConnEvents(30, null)
            .Select(e => new TTNetConnEventRowVm
            {
                TimeText     = e.Time.ToString("HH:mm:ss.fff"),
                PeerLabel    = string.IsNullOrEmpty(e.PeerName)
                    ? (e.PeerTtid.Length >= 8 ? e.PeerTtid[..8] + "…" : e.PeerTtid)
                    : e.PeerName,
                EventTypeText = e.EventType.ToString(),
                LatencyText = e.LatencyMs > 0 ? $"{e.LatencyMs}ms" : "—",
                Detail      = e.Detail ?? "—",
            })
            .ToList();

        K_EventGrid.ItemsSource = rows;
    }

    /// <summary>
    /// The buffer is not cleared here; this only writes the log line and rebuilds the grid.
    /// </summary>
    private void ClearK_Events()
    {
        // 只刷新显示（事件缓冲区由 Store 内部管理）
        AppendLog("[TTNet] 事件时间线视图已刷新（历史数据保留在缓冲区）。", "INFO");
        RefreshK_EventGrid();
    }

    // --------------------------------------------------------
    // 日志滚动页
    // --------------------------------------------------------

    private void RefreshK_LogViewer()
    {
        if (K_LogViewer == null) return;

        var tagFilter   = GetK_TagFilter();
        var levelFilter = GetK_LevelFilter();

        // Takes the latest 200 entries that pass the tag and level filters chosen in the combo
        // boxes. It replaces the whole text and scrolls to the bottom.
        var logs = TTNetDiagStore.Instance.GetRecentLogs(200, tagFilter, levelFilter);
        K_LogViewer.Text = string.Join(Environment.NewLine, logs.Select(e => e.Line));
        K_LogViewer.ScrollToEnd();
    }

    /// <summary>
    /// A new entry is not appended directly: the whole view is rebuilt from the store with the
    /// current filters. The new line therefore appears only if it passes the filters, and the view
    /// never grows past 200 lines.
    /// </summary>
    private void AppendTTNetLogLine(string line)
    {
        if (K_LogViewer == null) return;

        var tagFilter   = GetK_TagFilter();
        var levelFilter = GetK_LevelFilter();

        RefreshK_LogViewer();
    }

    private void ClearK_Logs()
    {
        if (K_LogViewer != null) K_LogViewer.Text = "";
        // Calls the same store Reset as ResetK_Stats, not a reset limited to logs.
        TTNetDiagStore.Instance.Reset();
        AppendLog("[TTNet] 日志缓冲区已清空。", "INFO");
    }

    private void CopyK_Logs()
    {
        if (K_LogViewer == null) return;
        System.Windows.Clipboard.SetText(K_LogViewer.Text);
        AppendLog("[TTNet] 日志已复制到剪贴板。", "INFO");
    }

    private void OpenK_LogFolder()
    {
        // The folder is under the user's roaming AppData, in BRINOTRO\Logs\ttnet. It is created
        // first so Explorer always has an existing folder to open. Any failure, whether creating
        // the folder or starting Explorer, is only logged.
        var logDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BRINOTRO", "Logs", "ttnet");
        try
        {
            if (!System.IO.Directory.Exists(logDir))
                System.IO.Directory.CreateDirectory(logDir);
            Process.Start("explorer.exe", logDir);
        }
        catch (Exception ex)
        {
            AppendLog("[TTNet] 打开日志目录失败: " + ex.Message, "FAIL");
        }
    }

    private TTNetTag? GetK_TagFilter()
    {
        // Returns null when nothing is selected, when the item's Tag is empty, or when the Tag is
        // not a TTNetTag name. Null is then passed to GetRecentLogs as the tag filter.
        if (K_TagFilter?.SelectedItem is not ComboBoxItem item) return null;
        var tag = item.Tag as string;
        return (tag != null && !string.IsNullOrEmpty(tag)
            && Enum.TryParse<TTNetTag>(tag, out var t)) ? t : null;
    }

    /// <summary>
    /// The level items carry the numeric enum value as a string Tag. No selection, or a Tag that
    /// does not parse, falls back to Info.
    /// </summary>
    private TTNetLogLevel GetK_LevelFilter()
    {
        if (K_LevelFilter?.SelectedItem is not ComboBoxItem item)
            return TTNetLogLevel.Info;
        var tag = item.Tag as string;
        if (tag != null && int.TryParse(tag, out int lv))
            return (TTNetLogLevel)lv;
        return TTNetLogLevel.Info;
    }

    // --------------------------------------------------------
    // 设置页 — 子系统级别覆盖
    // --------------------------------------------------------

    private void InitK_SubsystemOverrides()
    {
        if (K_SubsystemOverrides == null) return;

        // Nine subsystems get a level-override row. Each row view model is built from its tag
        // alone.
        var modules = new[]
        {
            TTNetTag.Transport, TTNetTag.Discovery, TTNetTag.Registry,
            TTNetTag.Heartbeat, TTNetTag.Pairing,   TTNetTag.Migration,
            TTNetTag.Sync,      TTNetTag.Social,    TTNetTag.IpcBridge,
        };

        var rows = modules.Select(t => new TTNetSubsystemLevelVm(t)).ToList();
        K_SubsystemOverrides.ItemsSource = rows;

        // 初始化全局级别的 ComboBox 默认选中
        if (K_GlobalLevelPicker != null)
        {
            var current = TTNetLogger.Instance.GetGlobalLevel();
            // Selects the picker item whose numeric Tag equals the logger's current global level.
            // If no item matches, the selection is left as it was.
            foreach (ComboBoxItem ci in K_GlobalLevelPicker.Items)
            {
                if (ci.Tag is string s && int.TryParse(s, out int v)
                    && v == (int)current)
                {
                    K_GlobalLevelPicker.SelectedItem = ci;
                    break;
                }
            }
        }
    }

    private void ApplyK_GlobalLevel()
    {
        if (K_GlobalLevelPicker?.SelectedItem is not ComboBoxItem item) return;
        // A selection whose Tag is missing or not an integer is ignored without any log message.
        if (item.Tag is not string tagStr || !int.TryParse(tagStr, out int lv)) return;

        var level = (TTNetLogLevel)lv;
        TTNetLogger.Instance.SetGlobalLevel(level);
        AppendLog($"[TTNet] 全局日志级别已设置为 {level}。", "INFO");
    }

    // --------------------------------------------------------
    // 报告页
    // --------------------------------------------------------

    private void GenerateK_Report()
    {
        var facade     = TTNetFacade.Instance;
        var appVersion = "2.1.5.0";

        // The report text comes entirely from the diag store, given the local TTID and the app
        // version string above. The viewer then scrolls to the top so the report starts at its
        // header.
        var report = TTNetDiagStore.Instance.GenerateReport(facade.LocalTtid, appVersion);

        if (K_ReportViewer != null)
        {
            K_ReportViewer.Text = report;
            K_ReportViewer.ScrollToHome();
        }

        AppendLog("[TTNet] 诊断报告已生成。", "INFO");
    }
}
