/*
 * Shows and drives the cohort and authority state in the diagnostics window. Refresh methods read
 * process-wide singletons such as the cohort manager, persistence service, sync broadcaster,
 * facade and authority manager, and copy their values into labels, grids, a combo box and a
 * progress bar. Any control that is null is skipped. Button handlers call one command inside a
 * try/catch, report the outcome on a timestamped status line, and then re-run the refreshes for
 * the state they touched. Three bounded in-memory logs (_pro10EventLog, _pro11History, and
 * _pro11LogSb with its line counter) are trimmed on each append. The peer-stats refresh also fills
 * the combo box that the mark-left handler reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Pro.Authority;
using BRINOTRO.TrayTool.TTNet.Pro.Co;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Sync;

namespace BRINOTRO.TrayTool.UI
{
    /// <summary>
    /// DiagnosticsWindow partial — Pro 1.0 Cohort Panel and Pro 1.0-C/D Authority Control Panel.
    /// </summary>
    public partial class DiagnosticsWindow
    {
        // ── Summary refresh ───────────────────────────────────────────────────
        private void RefreshPro10Summary()
        {
            // Nothing is cached here: every label is rebuilt from the live cohort manager on each
            // call. RefreshPro10Progress also calls this method, so every progress event updates
            // these labels too.
            var cohort = TTNetProCoCohortManager.Instance;

            // Each control is null-checked, so a label that is null is skipped instead of
            // throwing.
            if (TxtPro10_State != null)
            {
                TxtPro10_State.Text = cohort.IsInCohort ? "● Active" : "○ Standalone";
                // Green marks membership in a cohort and grey marks standalone; a new brush is
                // created on each refresh.
                TxtPro10_State.Foreground = cohort.IsInCohort
                    ? new SolidColorBrush(Color.FromRgb(80, 200, 100))
                    : new SolidColorBrush(Color.FromRgb(120, 120, 140));
            }

            if (TxtPro10_MemberCount != null)
                TxtPro10_MemberCount.Text = $"{cohort.ActiveMemberCount} 台";

            // A null or empty id shows a dash. Otherwise up to 12 characters are shown, plus an
            // ellipsis even when nothing was cut, so "abcde" shows as "abcde…".
            if (TxtPro10_CohortId != null)
                TxtPro10_CohortId.Text = string.IsNullOrEmpty(cohort.CohortId)
                    ? "—" : cohort.CohortId[..Math.Min(12, cohort.CohortId.Length)] + "…";

            if (TxtPro10_Leader != null)
            {
                string leaderTtid = cohort.SessionLeaderTtid;
                // There are three outcomes. An empty leader id gives a dash. A local leader gives
                // the local-machine label, checked before the length. Otherwise an id of 8 or more
                // characters shows its first 8 plus an ellipsis, and a shorter id shows whole with
                // no ellipsis.
                TxtPro10_Leader.Text = string.IsNullOrEmpty(leaderTtid)
                    ? "—"
                    : cohort.IsLocalLeader
                        ? "（本机）"
                        : leaderTtid.Length >= 8 ? leaderTtid[..8] + "…" : leaderTtid;
            }

            // Pro 1.2: show cohort snapshot cache status + clock drift hints.
            var persist = TTNetProCoCohortPersistenceService.Instance;
            if (TxtPro10_CacheStatus != null)
            {
                // An age of positive infinity or above 9999 hours counts as no cache. Otherwise
                // the member count and age are shown to one decimal, for example 2.345 shows as
                // "2.3h". The local save time is added only when LastSaveAt has a value.
                double ageH = persist.GetCacheAgeHours();
                int    cachedN = persist.CachedMemberCount;
                var    lastSave = persist.LastSaveAt;
                if (double.IsPositiveInfinity(ageH) || ageH > 9999)
                    TxtPro10_CacheStatus.Text = "无缓存";
                else if (lastSave != null)
                    TxtPro10_CacheStatus.Text = $"已缓存 {cachedN} 成员 · {ageH:F1}h 前 · {lastSave.Value.LocalDateTime:HH:mm:ss}";
                else
                    TxtPro10_CacheStatus.Text = $"磁盘缓存 {cachedN} 成员 · {ageH:F1}h 前";
            }

            if (TxtPro10_ClockDrift != null)
            {
                var facade = TTNet.Facade.TTNetFacade.Instance;
                int driftCount = facade.UdpBeaconLargeDriftHintCount;
                // A count of zero gives a muted green no-drift line. Any other count gives an
                // amber warning that lists the node ids joined with ", ".
                if (driftCount == 0)
                {
                    TxtPro10_ClockDrift.Text = "— 无时钟漂移告警";
                    TxtPro10_ClockDrift.Foreground = new SolidColorBrush(Color.FromRgb(100, 120, 100));
                }
                else
                {
                    string nodes = string.Join(", ", facade.UdpBeaconLargeDriftNodeIds);
                    TxtPro10_ClockDrift.Text = $"⚠ 时钟漂移 ×{driftCount}  节点：{nodes}（已转 TCP 探针）";
                    TxtPro10_ClockDrift.Foreground = new SolidColorBrush(Color.FromRgb(220, 150, 50));
                }
            }
        }

        // ── Members grid refresh ──────────────────────────────────────────────
        private void RefreshPro10Members()
        {
            // Without the grid nothing is read from the cohort manager at all.
            if (DgPro10_Members == null) return;

            var members = TTNetProCoCohortManager.Instance.GetActiveMembers();
            var vms = new List<CohortMemberVm>();
            foreach (var m in members)
            {
                // Each active member becomes a row. Its state maps to a symbol label, with "?" for
                // any unlisted state, and a negative latency shows as a dash. The local member
                // gets a star, and the id is cut to 12 characters plus an ellipsis when it is at
                // least that long.
                vms.Add(new CohortMemberVm
                {
                    DisplayName  = m.DisplayName,
                    StateLabel   = m.State switch
                    {
                        CohortMemberState.Active    => "✓ Active",
                        CohortMemberState.Joining   => "⟳ Joining",
                        CohortMemberState.Degraded  => "△ Degraded",
                        CohortMemberState.Left      => "✗ Left",
                        _                           => "?"
                    },
                    LatencyMs    = m.LatencyMs >= 0 ? m.LatencyMs.ToString() : "—",
                    IsLocalLabel = m.IsLocal ? "★" : "",
                    TtidShort    = m.Ttid.Length >= 12 ? m.Ttid[..12] + "…" : m.Ttid
                });
            }

            // A new list is assigned on every call, so the grid redraws from the fresh rows
            // without needing change notifications.
            DgPro10_Members.ItemsSource = vms;
        }

        // ── Progress bar update ───────────────────────────────────────────────
        private void RefreshPro10Progress(CohortProgressEvent e)
        {
            if (PbPro10_Progress == null) return;

            // The percent is clamped into 0..100 before it reaches the bar, so 130 shows as 100
            // and -5 shows as 0.
            PbPro10_Progress.Value = Math.Clamp(e.ProgressPercent, 0, 100);

            // Probing and Handshaking share one colour, and any phase not listed falls back to
            // grey.
            var color = e.Phase switch
            {
                CohortPhase.Idle          => Color.FromRgb(80,  80,  90),
                CohortPhase.Discovering   => Color.FromRgb(80,  140, 210),
                CohortPhase.Probing       => Color.FromRgb(60,  160, 200),
                CohortPhase.Handshaking   => Color.FromRgb(60,  160, 200),
                CohortPhase.Pairing       => Color.FromRgb(60,  180, 140),
                CohortPhase.Joining       => Color.FromRgb(80,  200, 100),
                CohortPhase.Ready         => Color.FromRgb(60,  210, 80),
                CohortPhase.PartialReady  => Color.FromRgb(180, 200, 60),
                CohortPhase.Reconnecting  => Color.FromRgb(210, 140, 60),
                _                         => Color.FromRgb(100, 100, 120)
            };
            PbPro10_Progress.Foreground = new SolidColorBrush(color);

            // Re-running the summary keeps the state, leader and member labels in step with each
            // progress event.
            RefreshPro10Summary();
        }

        // ── Event log append ──────────────────────────────────────────────────
        private void AppendPro10Event(string msg)
        {
            if (LbPro10_Events == null) return;
            // The timestamp uses local time to the second.
            string line = $"{DateTime.Now:HH:mm:ss}  {msg}";
            // The newest entry goes first. Once the list is over 20 entries, the entry
            // at index 20 (the oldest) is dropped, so the list never grows past the cap.
            _pro10EventLog.Insert(0, line);
            if (_pro10EventLog.Count > 20) _pro10EventLog.RemoveAt(20);
            // The same list object is assigned again after each change. Clearing ItemsSource first
            // makes the list box re-read the contents, because setting an identical reference
            // would not refresh it.
            LbPro10_Events.ItemsSource = null;
            LbPro10_Events.ItemsSource = _pro10EventLog;
        }

        // ── Sync stats refresh ────────────────────────────────────────────────
        private void RefreshPro10SyncStats(CohortSyncStatsEvent? stats = null)
        {
            // With no event argument, as from the refresh button, the counters are snapshotted
            // from the broadcaster. With an event, its values are shown as given.
            if (stats == null)
            {
                var b = TTNetProCoCohortSyncBroadcaster.Instance;
                stats = new CohortSyncStatsEvent(
                    BroadcastSent:       b.BroadcastSent,
                    BroadcastReceived:   b.BroadcastReceived,
                    ConflictsResolved:   b.ConflictsResolved,
                    CurrentIntervalMs:   b.CurrentIntervalMs,
                    LastBroadcastAtMs:   b.LastBroadcastAtMs);
            }

            // "N0" adds group separators for the current culture, for example 12345 shows as
            // "12,345" in en-US.
            if (TxtPro10_BcastSent != null)
                TxtPro10_BcastSent.Text = stats.BroadcastSent.ToString("N0");
            if (TxtPro10_BcastRecv != null)
                TxtPro10_BcastRecv.Text = stats.BroadcastReceived.ToString("N0");
            if (TxtPro10_Conflicts != null)
                TxtPro10_Conflicts.Text = stats.ConflictsResolved.ToString("N0");
            if (TxtPro10_Interval != null)
                TxtPro10_Interval.Text = $"{stats.CurrentIntervalMs} ms";
            // LastBroadcastAtMs is read as Unix milliseconds. Zero shows a dash, and any other
            // value shows as local time with milliseconds.
            if (TxtPro10_LastBcast != null)
                TxtPro10_LastBcast.Text = stats.LastBroadcastAtMs == 0
                    ? "—"
                    : DateTimeOffset.FromUnixTimeMilliseconds(stats.LastBroadcastAtMs)
                        .LocalDateTime.ToString("HH:mm:ss.fff");
        }

        // ── Refresh button handler ────────────────────────────────────────────
        private void BtnPro10_Refresh_Click(object sender, RoutedEventArgs e)
        {
            // The four local refreshes draw the current values first; PublishStats on the
            // broadcaster is called only after them.
            RefreshPro10Summary();
            RefreshPro10Members();
            RefreshPro10SyncStats();
            RefreshPro10BPeerStats();
            TTNetProCoCohortSyncBroadcaster.Instance.PublishStats();
            TTNetLogger.Info(TTNetTag.Pro, "[DiagPro10] Manual refresh.");
        }

        // ── Pro 1.0-B: manual debug commands ──────────────────────────────────

        private void BtnPro10B_BroadcastPing_Click(object sender, RoutedEventArgs e)
        {
            // The status line is set before the call and then overwritten by the success or
            // failure text from the same handler.
            SetPro10BStatus("正在广播 Ping…");
            try
            {
                TTNetProCoCohortSyncBroadcaster.Instance.ForceBroadcastNow();
                SetPro10BStatus("✓ Ping 广播已发出。等待回包…");
            }
            catch (Exception ex)
            {
                SetPro10BStatus($"✗ 广播失败：{ex.Message}");
                TTNetLogger.Warning(TTNetTag.Pro, $"[DiagPro10B] BroadcastPing error: {ex.Message}");
            }
            // This runs after the try/catch, so the peer table is refreshed whether or not the
            // broadcast threw.
            RefreshPro10BPeerStats();
        }

        /// <summary>
        /// Asks the cohort manager to re-elect the session leader, but only while this machine is
        /// in a cohort.
        /// </summary>
        private void BtnPro10B_ReelectLeader_Click(object sender, RoutedEventArgs e)
        {
            var cohort = TTNetProCoCohortManager.Instance;
            // Outside a cohort the handler returns before calling ForceReelect or refreshing
            // anything.
            if (!cohort.IsInCohort)
            {
                SetPro10BStatus("⚠ 共享圈未激活，无法重新选举。");
                return;
            }
            SetPro10BStatus("正在重新选举 Session Leader…");
            try
            {
                cohort.ForceReelect();
                // The new leader is read from the facade, not from the cohort manager. A null id
                // shows "?" and otherwise up to 8 characters are shown; the ellipsis is appended
                // in both cases, so a null gives "?…".
                string newLeader = $"✓ 重选完成。新 Leader = " +
                    (TTNet.Facade.TTNetFacade.Instance.SessionLeaderTtid?[..Math.Min(8, TTNet.Facade.TTNetFacade.Instance.SessionLeaderTtid?.Length ?? 0)] ?? "?") + "…";
                SetPro10BStatus(newLeader);
            }
            catch (Exception ex)
            {
                SetPro10BStatus($"✗ 选举失败：{ex.Message}");
                TTNetLogger.Warning(TTNetTag.Pro, $"[DiagPro10B] ReelectLeader error: {ex.Message}");
            }
            // The summary and peer stats refresh after success or failure, so the leader label and
            // star move with the election.
            RefreshPro10Summary();
            RefreshPro10BPeerStats();
        }

        /// <summary>
        /// Dissolves the current cohort after the user confirms in a modal dialog.
        /// </summary>
        private void BtnPro10B_ResetCohort_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "确认解散当前共享圈？\n所有成员将退出圈，本机恢复独立 Coordinator 选举。",
                "重置共享圈",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);

            // Any result other than OK, including closing the dialog, counts as cancel, and
            // nothing is dissolved.
            if (confirm != MessageBoxResult.OK)
            {
                SetPro10BStatus("已取消重置。");
                return;
            }

            SetPro10BStatus("正在解散共享圈…");
            try
            {
                // "manual-reset" is the reason string passed to Dissolve.
                TTNetProCoCohortManager.Instance.Dissolve("manual-reset");
                SetPro10BStatus("✓ 共享圈已解散。");
            }
            catch (Exception ex)
            {
                SetPro10BStatus($"✗ 解散失败：{ex.Message}");
                TTNetLogger.Warning(TTNetTag.Pro, $"[DiagPro10B] ResetCohort error: {ex.Message}");
            }
            RefreshPro10Summary();
            RefreshPro10BPeerStats();
        }

        /// <summary>
        /// Calls TryJoin for a TTID typed into the text box.
        /// </summary>
        private void BtnPro10B_ManualJoin_Click(object sender, RoutedEventArgs e)
        {
            // A null text box or text gives an empty string, and whitespace-only input trims to
            // empty, so both lead to the warning below.
            string ttid = TxtPro10B_JoinTtid?.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(ttid))
            {
                SetPro10BStatus("⚠ 请先填写目标 TTID。");
                return;
            }
            // The status shows at most 12 characters of the id, plus an ellipsis even when the id
            // is shorter.
            SetPro10BStatus($"手动 TryJoin → {ttid[..Math.Min(12, ttid.Length)]}…");
            try
            {
                // 使用 peer registry 中已知的节点信息构造 join 参数
                var peer = TTNet.Registry.TTPeerRegistry.Instance.GetByTtid(ttid);
                // The registry lookup is optional. For an unknown peer the display name falls back
                // to the TTID itself and the capability flags fall back to 0.
                TTNetProCoCohortManager.Instance.TryJoin(
                    ttid,
                    peer?.DisplayName ?? ttid,
                    peer?.Capabilities?.CapabilityFlags ?? 0);
                SetPro10BStatus($"✓ TryJoin 已调用 → {ttid[..Math.Min(12, ttid.Length)]}…");
            }
            catch (Exception ex)
            {
                SetPro10BStatus($"✗ TryJoin 失败：{ex.Message}");
                TTNetLogger.Warning(TTNetTag.Pro, $"[DiagPro10B] ManualJoin error: {ex.Message}");
            }
            // Both tables refresh whether or not TryJoin threw, so any new member row appears
            // right away.
            RefreshPro10Members();
            RefreshPro10BPeerStats();
        }

        /// <summary>
        /// The combo items are CohortPeerStatsVm rows that hold only a shortened id. The member is
        /// therefore found again by display name among the active members, and the first match is
        /// used. An empty selection or a null combo box only sets a warning.
        /// </summary>
        private void BtnPro10B_ManualMarkLeft_Click(object sender, RoutedEventArgs e)
        {
            // 使用下拉框选中的成员
            if (CmbPro10B_MarkLeftMember?.SelectedItem is not CohortPeerStatsVm selected)
            {
                SetPro10BStatus("⚠ 请先在下拉列表中选择成员。");
                return;
            }

            var cohort = TTNetProCoCohortManager.Instance;
            var member = cohort.GetActiveMembers()
                .FirstOrDefault(m => m.DisplayName == selected.DisplayName);
            // The selected row can be stale, for example if the member left after the last
            // peer-stats refresh; that case is reported instead of calling MarkLeft.
            if (member == null)
            {
                SetPro10BStatus($"⚠ 未找到成员：{selected.DisplayName}");
                return;
            }

            SetPro10BStatus($"手动 MarkLeft → {member.DisplayName}…");
            try
            {
                // The full TTID of the matched member is passed, not the shortened one from the
                // row.
                cohort.MarkLeft(member.Ttid, "manual-mark-left");
                SetPro10BStatus($"✓ MarkLeft 已调用 → {member.DisplayName}。");
            }
            catch (Exception ex)
            {
                SetPro10BStatus($"✗ MarkLeft 失败：{ex.Message}");
                TTNetLogger.Warning(TTNetTag.Pro, $"[DiagPro10B] ManualMarkLeft error: {ex.Message}");
            }
            RefreshPro10Members();
            RefreshPro10BPeerStats();
        }

        // ── Pro 1.0-B: peer stats + interval + leader status refresh ─────────

        private void RefreshPro10BPeerStats()
        {
            // With a null grid the method returns early, so the mark-left combo box is not
            // refreshed either.
            if (DgPro10B_PeerStats == null) return;

            var cohort = TTNetProCoCohortManager.Instance;
            // A null leader id becomes an empty string, so the ordinal comparison below needs no
            // null handling.
            string leaderTtid = TTNet.Facade.TTNetFacade.Instance.SessionLeaderTtid ?? "";
            var members = cohort.GetActiveMembers();
            var now = DateTimeOffset.UtcNow;

            var vms = new List<CohortPeerStatsVm>();
            foreach (var m in members)
            {
                var elapsed = now - m.LastSeenAt;
                // Elapsed time is bucketed and truncated. Under 2 s shows "just now", under a
                // minute shows whole seconds (45.7 s gives "45s"), under an hour shows whole
                // minutes (95 s gives "1m"), and anything longer shows whole hours.
                string lastSeenAgo = elapsed.TotalSeconds < 2
                    ? "刚刚"
                    : elapsed.TotalMinutes < 1
                        ? $"{(int)elapsed.TotalSeconds}s 前"
                        : elapsed.TotalHours < 1
                            ? $"{(int)elapsed.TotalMinutes}m 前"
                            : $"{(int)elapsed.TotalHours}h 前";

                vms.Add(new CohortPeerStatsVm
                {
                    DisplayName            = m.DisplayName,
                    TtidShort              = m.Ttid.Length >= 12 ? m.Ttid[..12] + "…" : m.Ttid,
                    StateLabel             = m.State switch
                    {
                        CohortMemberState.Active   => "✓ Active",
                        CohortMemberState.Joining  => "⟳ Joining",
                        CohortMemberState.Degraded => "△ Degraded",
                        CohortMemberState.Left     => "✗ Left",
                        _                          => "?"
                    },
                    IsLeaderStr            = string.Equals(m.Ttid, leaderTtid, StringComparison.Ordinal) ? "★" : "",
                    LatencyMs              = m.LatencyMs >= 0 ? m.LatencyMs.ToString() : "—",
                    ReceivedBroadcastCount = m.ReceivedBroadcastCount.ToString("N0"),
                    LastSeenAgo            = lastSeenAgo,
                });
            }

            // As in the members grid, a new list replaces the old one on each refresh.
            DgPro10B_PeerStats.ItemsSource = vms;

            // ── Also refresh ForceMarkLeft card (exclude local member) ──
            if (CmbPro10B_MarkLeftMember != null)
            {
                // Only non-local members are allowed to be MarkLeft-ed
                var nonLocal = new List<CohortPeerStatsVm>();
                // For each non-local member, the grid row with the same display name is reused, so
                // the combo items are the same objects as the grid rows.
                foreach (var m in members)
                    if (!m.IsLocal) nonLocal.Add(vms.First(v => v.DisplayName == m.DisplayName));
                CmbPro10B_MarkLeftMember.ItemsSource = nonLocal;
                // DisplayMemberPath makes the combo show each row's DisplayName rather than the
                // type name.
                CmbPro10B_MarkLeftMember.DisplayMemberPath = "DisplayName";
            }
        }

        /// <summary>
        /// All Pro10B handlers report through this one line, so each message replaces the previous
        /// one.
        /// </summary>
        private void SetPro10BStatus(string msg)
        {
            if (TxtPro10B_Status == null) return;
            TxtPro10B_Status.Text = $"{DateTime.Now:HH:mm:ss}  {msg}";
        }

        // ── Refresh button ────────────────────────────────────────────────────

        private void BtnPro11_Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshPro11Summary();
        }

        // ── Summary refresh ───────────────────────────────────────────────────

        private void RefreshPro11Summary()
        {
            // The token is read once, so every label below describes the same authority snapshot
            // even if the manager changes meanwhile.
            var mgr   = TTAuthorityManager.Instance;
            var token = mgr.Current;

            var fp      = TTAuthorityFastPath.Instance;
            var syncSvc = TTWindowSyncService.Instance;
            var tracker = TTPositionTracker.Instance;

            // An empty holder shows a "none" label, and a local holder gets a star prefix before
            // its id.
            string authHolderLabel = string.IsNullOrEmpty(token.AuthorityTtid)
                ? "— 无 —"
                : mgr.IsLocalAuthority
                    ? $"★ {token.AuthorityTtid}"
                    : token.AuthorityTtid;

            if (TxtPro11_AuthHolder != null)
                TxtPro11_AuthHolder.Text = authHolderLabel;
            // An epoch of 0 shows a dash.
            if (TxtPro11_Epoch != null)
                TxtPro11_Epoch.Text = token.Epoch == 0 ? "—" : token.Epoch.ToString();
            if (TxtPro11_Reason != null)
                TxtPro11_Reason.Text = token.Reason == AuthReason.None ? "— None —" : token.Reason.ToString();
            if (TxtPro11_IsLocal != null)
                TxtPro11_IsLocal.Text = mgr.IsLocalAuthority ? "✓ 是" : "✗ 否";
            // ManualFollow is checked first, then a ManualLock reason, and anything else is
            // Dynamic. A ManualLock token while in follow mode therefore shows as ManualFollow.
            if (TxtPro11_Mode != null)
                TxtPro11_Mode.Text = mgr.IsManualFollowMode    ? "ManualFollow"
                                   : token.Reason == AuthReason.ManualLock ? "ManualLock"
                                   : "Dynamic";
            if (TxtPro11_ManualLock != null)
                TxtPro11_ManualLock.Text = token.Reason == AuthReason.ManualLock ? "✓ 已锁定" : "✗ 未锁定";

            // The fast-path send and suppress counters are shown as raw totals.
            if (TxtPro11_FpSendCount != null)
                TxtPro11_FpSendCount.Text = fp.SendCount.ToString();
            if (TxtPro11_FpSuppressCount != null)
                TxtPro11_FpSuppressCount.Text = fp.SuppressCount.ToString();

            // PositionTracker 抑制计数（AuthSuppressed）
            if (TxtPro11_OutSuppressed != null)
                TxtPro11_OutSuppressed.Text = tracker.AuthSuppressedCount.ToString();

            // WindowSyncService 非权位方收口计数（AuthRejected）
            if (TxtPro11_InRejected != null)
                TxtPro11_InRejected.Text = syncSvc.AuthInRejected.ToString();
        }

        // ── Authority history append ──────────────────────────────────────────

        private void AddPro11HistoryEntry(string ttid, long epoch, AuthReason reason, bool isLocal)
        {
            // Each row records the local time to the millisecond, the id cut to 12 characters, the
            // reason name and a local star. The alias comes from the peer registry.
            var vm = new AuthHistoryVm
            {
                TimeStr      = DateTime.Now.ToString("HH:mm:ss.fff"),
                TtidShort    = ttid.Length >= 12 ? ttid[..12] + "…" : ttid,
                Epoch        = epoch,
                ReasonStr    = reason.ToString(),
                IsLocalStr   = isLocal ? "★" : "",
                ClaimerAlias = GetPeerAlias(ttid),
            };

            // The queue is kept at or under Pro11HistoryMax by dropping the oldest entries first.
            // The grid gets the entries reversed, so the newest row is at the top.
            _pro11History.Enqueue(vm);
            while (_pro11History.Count > Pro11HistoryMax) _pro11History.Dequeue();

            // 刷新 DataGrid（用 ToList 避免在视觉树枚举时修改集合）
            if (DgPro11_AuthHistory != null)
                DgPro11_AuthHistory.ItemsSource = _pro11History.Reverse().ToList();
        }

        /// <summary>
        /// Returns the registry display name when the peer is known. Otherwise it returns the first
        /// 8 characters of the id plus an ellipsis, and the same fallback applies when the lookup
        /// throws.
        /// </summary>
        private static string GetPeerAlias(string ttid)
        {
            try
            {
                var peer = TTPeerRegistry.Instance.GetByTtid(ttid);
                return peer?.DisplayName ?? ttid[..Math.Min(8, ttid.Length)] + "…";
            }
            catch { return ttid[..Math.Min(8, ttid.Length)] + "…"; }
        }

        // ── Pro 1.0-B event log append ────────────────────────────────────────

        private void AppendPro11Log(string msg)
        {
            if (TxtPro11B_Log == null) return;
            string line = $"{DateTime.Now:HH:mm:ss.fff}  {msg}";

            // _pro11LogLines counts appended lines alongside the builder, so the text is not
            // re-split on every append.
            _pro11LogSb.AppendLine(line);
            _pro11LogLines++;
            // Once the count passes Pro11LogMaxLines, the builder is rebuilt from only its last 40
            // lines. Empty pieces from the split are dropped and the trailing '\r' left by
            // AppendLine is trimmed before each line is re-added. The counter is then reset to 40
            // to match.
            if (_pro11LogLines > Pro11LogMaxLines)
            {
                // 裁剪：保留最近 40 行
                var lines = _pro11LogSb.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                _pro11LogSb.Clear();
                foreach (var l in lines.TakeLast(40)) _pro11LogSb.AppendLine(l.TrimEnd('\r'));
                _pro11LogLines = 40;
            }

            // The whole text is assigned again on each append and then scrolled to the bottom, so
            // the newest line stays visible.
            TxtPro11B_Log.Text = _pro11LogSb.ToString();
            SvPro11B_Log?.ScrollToBottom();
        }

        /// <summary>
        /// Status line for the authority-control card; it does nothing when the text block is null.
        /// </summary>
        private void SetPro11AStatus(string msg)
        {
            if (TxtPro11A_Status != null)
                TxtPro11A_Status.Text = $"{DateTime.Now:HH:mm:ss}  {msg}";
        }

        /// <summary>
        /// Status line for the authority-simulation card, with the same timestamp format.
        /// </summary>
        private void SetPro11BStatus(string msg)
        {
            if (TxtPro11B_Status != null)
                TxtPro11B_Status.Text = $"{DateTime.Now:HH:mm:ss}  {msg}";
        }

        // ── Pro 1.0-C: Authority manipulation handlers ────────────────────────

        /// <summary>
        /// ManualLock：强制本机进入 ManualLock 模式，防止被远端抢夺权位。
        /// </summary>
        private void BtnPro11A_ManualLock_Click(object sender, RoutedEventArgs e)
        {
            // On failure only the status changes. No log line is written and the summary is not
            // refreshed.
            try
            {
                var mgr = TTAuthorityManager.Instance;
                mgr.ManualLock();
                SetPro11AStatus("✓ ManualLock 已激活（本机强制持有权位）。");
                AppendPro11Log("→ 手动锁定本机权位（ManualLock）");
                RefreshPro11Summary();
            }
            catch (Exception ex)
            {
                SetPro11AStatus($"✗ ManualLock 失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 恢复动态竞争模式。
        /// </summary>
        private void BtnPro11A_DynamicMode_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as ManualLock: status, log and refresh happen only when ClearManualLock
            // returns without throwing.
            try
            {
                var mgr = TTAuthorityManager.Instance;
                mgr.ClearManualLock();
                SetPro11AStatus("✓ 已恢复动态竞争模式（ClearManualLock）。");
                AppendPro11Log("→ 清除手动锁定，恢复 Dynamic 模式");
                RefreshPro11Summary();
            }
            catch (Exception ex)
            {
                SetPro11AStatus($"✗ ClearManualLock 失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 主动释放本机权位。
        /// </summary>
        private void BtnPro11A_ReleaseAuthority_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var mgr = TTAuthorityManager.Instance;
                // This guard returns inside the try, so a machine that does not hold authority
                // never calls ReleaseAuthority.
                if (!mgr.IsLocalAuthority)
                {
                    SetPro11AStatus("⚠ 本机未持有权位，无需释放。");
                    return;
                }
                mgr.ReleaseAuthority();
                SetPro11AStatus("✓ 权位已主动释放。");
                AppendPro11Log("→ 主动释放本机权位（ReleaseAuthority）");
                RefreshPro11Summary();
            }
            catch (Exception ex)
            {
                SetPro11AStatus($"✗ ReleaseAuthority 失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 手动跟随指定节点（ManualFollow）。
        /// </summary>
        private void BtnPro11A_ManualFollow_Click(object sender, RoutedEventArgs e)
        {
            // An empty id only warns, and ManualFollow is not called.
            string targetTtid = TxtPro11A_FollowTtid?.Text.Trim() ?? "";
            if (string.IsNullOrEmpty(targetTtid))
            {
                SetPro11AStatus("⚠ 请先输入目标节点 TTID。");
                return;
            }
            try
            {
                TTAuthorityManager.Instance.ManualFollow(targetTtid);
                // The status shows up to 12 characters of the id, while the log line below keeps
                // the full id.
                SetPro11AStatus($"✓ ManualFollow → {targetTtid[..Math.Min(12, targetTtid.Length)]}… 已激活。");
                AppendPro11Log($"→ ManualFollow → {targetTtid}");
                RefreshPro11Summary();
            }
            catch (Exception ex)
            {
                SetPro11AStatus($"✗ ManualFollow 失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 模拟 UserInteraction 权位争夺。
        /// </summary>
        private void BtnPro11B_SimUserDrag_Click(object sender, RoutedEventArgs e)
        {
            SetPro11BStatus("模拟 UserInteraction 权位争夺…");
            try
            {
                var mgr   = TTAuthorityManager.Instance;
                // ClaimAuthority returns a bool. A false result is reported as rate-limited or
                // overridden by a higher priority, and both outcomes go to the status and the log.
                bool claimed = mgr.ClaimAuthority(AuthReason.UserInteraction, "DiagSimUserDrag");
                string result = claimed
                    ? "✓ 权位声明成功（UserInteraction）"
                    : "⚠ 被速率限制或更高优先级覆盖";
                SetPro11BStatus(result);
                AppendPro11Log($"[SimUserDrag] {result}");
                RefreshPro11Summary();
            }
            catch (Exception ex)
            {
                SetPro11BStatus($"✗ 失败：{ex.Message}");
                // Unlike the authority-control handlers, failures here are also written to the
                // log.
                AppendPro11Log($"[SimUserDrag] Error: {ex.Message}");
            }
        }
    }
}
