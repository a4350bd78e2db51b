/*
 * Holds the display state of one peer connectivity test card so a WPF view can bind to it, and
 * every property setter raises PropertyChanged. A card starts idle. SetTesting moves it into a
 * running state, and SetResult or SetError then fills in the outcome from a LanTestPeerResultEvent
 * or an error message. UpdateCohortBadge sets the role badge separately from the test flow. All
 * cards share the static brushes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// 单个 Peer 连通性测试卡的显示状态 ViewModel（MVVM，INPC）。
/// 所有属性均支持 UI 线程绑定更新。
/// </summary>
public sealed class PeerTestCardVm : INotifyPropertyChanged
{
    // ── 身份信息（只读）──────────────────────────────────────────────
    public string PeerTtid { get; init; } = string.Empty;
    /// <summary>
    /// Identity values are init-only, so they are fixed when the card is created and raise no
    /// change notifications.
    /// </summary>
    public string PeerName { get; init; } = string.Empty;
    public string AddressDisplay { get; init; } = string.Empty;

    // ── 状态 ────────────────────────────────────────────────────────
    public CardState State { get; private set; }

    // ── 颜色常量 ─────────────────────────────────────────────────────
    private static readonly Brush ColIdle = new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x60));
    /// <summary>
    /// Each status brush is a static field, so every card instance uses the same brush objects.
    /// </summary>
    private static readonly Brush ColTesting = new SolidColorBrush(Color.FromRgb(0x4a, 0x9a, 0xe0));
    private static readonly Brush ColPass = new SolidColorBrush(Color.FromRgb(0x4c, 0xaf, 0x50));
    private static readonly Brush ColFail = new SolidColorBrush(Color.FromRgb(0xe0, 0x60, 0x60));
    private static readonly Brush ColPartial = new SolidColorBrush(Color.FromRgb(0xff, 0xa0, 0x26));
    private static readonly Brush ColText = new SolidColorBrush(Color.FromRgb(0xd0, 0xd0, 0xe8));
    private static readonly Brush ColMuted = new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x60));

    // ── cohort 徽章颜色 ─────────────────────────────────────────────
    private static readonly Brush ColLeader = new SolidColorBrush(Color.FromRgb(0xff, 0xd7, 0x00)); // 金色 ★
    /// <summary>
    /// The active and degraded badge colours use the same RGB values as the pass and partial status
    /// colours.
    /// </summary>
    private static readonly Brush ColActive = new SolidColorBrush(Color.FromRgb(0x4c, 0xaf, 0x50)); // 绿色 ● normal
    private static readonly Brush ColDegrade = new SolidColorBrush(Color.FromRgb(0xff, 0xa0, 0x26)); // 黄色 △ degraded

    // ── 绑定属性 ─────────────────────────────────────────────────────
    private Brush _statusColor = ColIdle;
    public Brush StatusColor
    {
        get => _statusColor;
        // This setter and the others raise PropertyChanged on every assignment, even when the new
        // value equals the old one.
        set { _statusColor = value; Notify(); }
    }

    private string _statusText = "等待中";
    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; Notify(); }
    }

    private Brush _statusTextColor = ColMuted;
    public Brush StatusTextColor
    {
        get => _statusTextColor;
        set { _statusTextColor = value; Notify(); }
    }

    private string _tcpResult = "—";
    public string TcpResult
    {
        get => _tcpResult;
        set { _tcpResult = value; Notify(); }
    }

    private Brush _tcpColor = ColMuted;
    public Brush TcpColor
    {
        get => _tcpColor;
        set { _tcpColor = value; Notify(); }
    }

    private string _udpResult = "—";
    public string UdpResult
    {
        get => _udpResult;
        set { _udpResult = value; Notify(); }
    }

    private Brush _udpColor = ColMuted;
    public Brush UdpColor
    {
        get => _udpColor;
        set { _udpColor = value; Notify(); }
    }

    // 融合 RTT 绑定属性（探测均失败时显示 N/A）
    private string _rttDisplay = "—";
    public string RttDisplay
    {
        get => _rttDisplay;
        set { _rttDisplay = value; Notify(); }
    }

    private Brush _rttColor = ColMuted;
    public Brush RttColor
    {
        get => _rttColor;
        set { _rttColor = value; Notify(); }
    }

    private double _progressPct;
    public double ProgressPct
    {
        get => _progressPct;
        set { _progressPct = value; Notify(); }
    }

    private Visibility _progressVisible = Visibility.Collapsed;
    public Visibility ProgressVisible
    {
        get => _progressVisible;
        set { _progressVisible = value; Notify(); }
    }

    // ── Cohort 成员角色徽章 ─────────────────────────────────────────
    private string _cohortBadge = string.Empty;  // "" | "★" | "●" | "△"
    public string CohortBadge
    {
        get => _cohortBadge;
        // A null badge is stored as empty. CohortBadgeVisible is also notified because it is
        // computed from this field and has no setter of its own.
        set { _cohortBadge = value ?? string.Empty; Notify(); Notify(nameof(CohortBadgeVisible)); }
    }

    private Brush _cohortBadgeColor = ColMuted;
    public Brush CohortBadgeColor
    {
        get => _cohortBadgeColor;
        set { _cohortBadgeColor = value; Notify(); }
    }

    /// <summary>
    /// The badge collapses whenever it is empty, so clearing the badge also hides it.
    /// </summary>
    public Visibility CohortBadgeVisible => string.IsNullOrEmpty(_cohortBadge) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// 更新 cohort 角色徽章。
    /// isMember=false → 隐藏；isLeader=true → ★；否则 ● 或 △（degraded）。
    /// </summary>
    public void UpdateCohortBadge(bool isMember, bool isLeader, string stateLabel)
    {
        if (!isMember)
        {
            CohortBadge = string.Empty;
            CohortBadgeColor = ColMuted;
            return;
        }
        // The leader check comes before the degraded check, so a leader always shows ★ whatever
        // its state label says.
        if (isLeader)
        {
            CohortBadge = "★";
            CohortBadgeColor = ColLeader;
            return;
        }
        // This is an ordinal, case-sensitive substring match, so a label such as "CohortDegraded"
        // also gets △. The label must be non-null when isMember is true and isLeader is false.
        if (stateLabel.Contains("Degraded"))
        {
            CohortBadge = "△";
            CohortBadgeColor = ColDegrade;
            return;
        }
        CohortBadge = "●";
        CohortBadgeColor = ColActive;
    }

    // ── 状态转换方法 ────────────────────────────────────────────────

    public void SetTesting()
    {
        State = CardState.Testing;
        StatusColor = ColTesting;
        StatusText = "测试中…";
        StatusTextColor = ColTesting;
        ProgressVisible = Visibility.Visible;
        // Progress is set to a fixed 30 because no intermediate progress is reported.
        ProgressPct = 30;
        TcpResult = "—";
        UdpResult = "—";
        // Only the result texts are reset here. The TCP, UDP and RTT colours from an earlier
        // result stay until SetResult or SetError replaces them.
        RttDisplay = "—";
    }

    public void SetResult(LanTestPeerResultEvent e)
    {
        ProgressVisible = Visibility.Collapsed;
        ProgressPct = 100;

        TcpResult = e.Reachable ? "✅" : "❌";
        TcpColor = e.Reachable ? ColPass : ColFail;
        UdpResult = e.BeaconReachable ? "✅" : "❌";
        UdpColor = e.BeaconReachable ? ColPass : ColFail;

        // A negative AvgRttMs means no RTT was measured.
        if (e.AvgRttMs >= 0)
        {
            RttDisplay = $"{e.AvgRttMs} ms";
            // For example, 15 ms is shown in the pass colour, 20 or 50 ms in the text colour, and
            // 150 ms in the partial colour.
            RttColor = e.AvgRttMs < 20 ? ColPass : e.AvgRttMs < 100 ? ColText : ColPartial;
        }
        else
        {
            RttDisplay = "N/A"; // 双探针均丢包时显示 N/A，禁止空白
            RttColor = ColMuted;
        }

        // TCP reachability alone decides between failure and success. The beacon result only
        // separates Pass from Partial, so a peer reached by beacon but not by TCP is still Fail.
        if (e.Reachable)
        {
            State = e.BeaconReachable ? CardState.Pass : CardState.Partial;
            StatusColor = e.BeaconReachable ? ColPass : ColPartial;
            StatusText = e.BeaconReachable ? "✓ 全通" : "~ TCP 通";
            // StatusTextColor is read from StatusColor after StatusColor has been set just above.
            StatusTextColor = StatusColor;
        }
        else
        {
            State = CardState.Fail;
            StatusColor = ColFail;
            StatusText = "✗ 不可达";
            StatusTextColor = ColFail;
        }
    }

    public void SetError(string reason)
    {
        State = CardState.Error;
        ProgressVisible = Visibility.Collapsed;
        StatusColor = ColFail;
        StatusText = "错误";
        StatusTextColor = ColFail;
        TcpResult = "⚠";
        TcpColor = ColPartial;
        // Reasons longer than 20 characters are cut to their first 20 plus "…". For example, a
        // 25-character reason keeps 20 characters. A null reason would throw here.
        RttDisplay = reason.Length > 20 ? reason[..20] + "…" : reason;
        // UdpResult and ProgressPct are left as they were before the error.
        RttColor = ColMuted;
    }

    // ── INPC ────────────────────────────────────────────────────────

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call Notify() with no
    /// argument.
    /// </summary>
    private void Notify([CallerMemberName] string? prop = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
}

/// <summary>测试卡的阶段；Idle（默认）为尚未测试。</summary>
public enum CardState { Idle, Testing, Pass, Partial, Fail, Error }
