/*
 * Shows a WPF window for managing TTNet peers: a grid of trusted nodes read from the peer registry
 * and a list of manual peer addresses read from the config store. Only one window is open at a
 * time; ShowWindow reuses it or creates a new one, and Window_Closed releases it. Each change runs
 * on the thread pool, updates the registry, token store or config, and then goes back through the
 * Dispatcher to rebuild or edit the bound collections. While the window is loaded, any
 * NodeStateChangedEvent on the event bus reloads the trusted grid.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Security;

namespace BRINOTRO.TrayTool.UI;

/// <summary>ViewModel for a single trusted TTNet peer row.</summary>
internal sealed class TrustedNodeVm : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name = "") =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public string Ttid { get; set; } = string.Empty;
    /// <summary>
    /// The cut applies at 12 characters or more, so a 12-character id still shows all 12 characters
    /// plus an ellipsis, and an 8-character id shows unchanged.
    /// </summary>
    public string TtidShort => Ttid.Length >= 12 ? Ttid[..12] + "…" : Ttid;
    private string _alias = string.Empty;
    public string Alias
    {
        get => _alias;
        set { if (_alias != value) { _alias = value; OnPropertyChanged(); } }
    }
    /// <summary>
    /// This property and the others with plain setters raise no change notification, so they are
    /// set only in the initializer, and LoadTrustedNodes replaces rows rather than editing them.
    /// </summary>
    public string StateLabel { get; set; } = string.Empty;
    public string StateColor { get; set; } = "#FF9E9E9E";
    public string LastSeenAt { get; set; } = string.Empty;
    private int _rttMs;
    public int RttMs
    {
        get => _rttMs;
        // RttDisplay depends on _rttMs, so it is notified here too, or bound text would go stale.
        set { if (_rttMs != value) { _rttMs = value; OnPropertyChanged(); OnPropertyChanged(nameof(RttDisplay)); } }
    }
    /// <summary>
    /// Zero or negative values show a dash instead of a time.
    /// </summary>
    public string RttDisplay => _rttMs > 0 ? $"{_rttMs} ms" : "—";
    private bool _isBlocked;
    public bool IsBlocked
    {
        get => _isBlocked;
        set { if (_isBlocked != value) { _isBlocked = value; OnPropertyChanged(); OnPropertyChanged(nameof(BlockLabel)); } }
    }
    public string BlockLabel => _isBlocked ? "解封" : "封禁";
    public string DisplayName { get; set; } = string.Empty;
}

/// <summary>
/// TTNet Peer Manager Window.
/// Manages trusted node list and manual peer additions.
/// Singleton via ShowWindow().
/// </summary>
public partial class TTPeerManagerWindow
{
    private const string Tag = "[PeerManager]";
    /// <summary>
    /// This holds the one live window; Window_Closed clears it.
    /// </summary>
    private static TTPeerManagerWindow? _instance;

    // Precompiled regex: validates DNS labels (≤63 chars each)
    private static readonly Regex _hostnameRegex = new(
        @"^(?:[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?\.)*[a-zA-Z0-9](?:[a-zA-Z0-9\-]{0,61}[a-zA-Z0-9])?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// This is the event-bus subscription made in Window_Loaded; it is disposed on close so the bus
    /// stops calling a dead window.
    /// </summary>
    private IDisposable? _subStateChanged;

    private readonly ObservableCollection<TrustedNodeVm> _trustedNodes = [];
    private readonly ObservableCollection<string> _manualPeers = [];

    public static void ShowWindow()
    {
        // A closed window reports IsLoaded false, and a WPF window cannot be shown again after
        // Close, so a fresh instance is built.
        if (_instance == null || !_instance.IsLoaded)
            _instance = new TTPeerManagerWindow();
        _instance.Show();
        _instance.Activate();
        _instance.Focus();
    }

    public TTPeerManagerWindow()
    {
        InitializeComponent();
        // The collections are bound once; later loads clear and refill them in place.
        TrustedGrid.ItemsSource = _trustedNodes;
        ManualPeersList.ItemsSource = _manualPeers;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The event may arrive on any thread, and the bound collection must change on the UI
        // thread, so the reload is marshalled. The event payload is ignored and the whole list is
        // reloaded.
        _subStateChanged = BRINOTRO.TrayTool.TTNet.Events.TTNetEventBus.Instance
            .Subscribe<NodeStateChangedEvent>(_ => Dispatcher.InvokeAsync(LoadTrustedNodes));
        LoadTrustedNodes();
        LoadManualPeers();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _subStateChanged?.Dispose();
        // The check keeps an older closed window from clearing a newer instance.
        if (_instance == this) _instance = null;
    }

    private void LoadTrustedNodes()
    {
        _trustedNodes.Clear();
        foreach (var node in TTPeerRegistry.Instance.GetAll())
        {
            // Filter: only show trusted nodes (Paired/Online/Degraded/Offline/Blocked)
            var isTrusted = TTPairingTokenStore.Instance.Exists(node.Ttid) ||
                            node.State is TTNodeState.Paired or TTNodeState.Online
                                       or TTNodeState.Degraded or TTNodeState.Offline
                                       or TTNodeState.Blocked;
            if (!isTrusted) continue;

            var stateColor = node.State switch
            {
                TTNodeState.Online   => "#FF4CAF50",
                TTNodeState.Paired   => "#FF2196F3",
                TTNodeState.Degraded => "#FFFFC107",
                TTNodeState.Offline  => "#FF9E9E9E",
                TTNodeState.Blocked  => "#FFF44336",
                _ => "#FF9E9E9E"
            };
            var stateLabel = node.State switch
            {
                TTNodeState.Online   => "在线",
                TTNodeState.Paired   => "已配对",
                TTNodeState.Degraded => "降级",
                TTNodeState.Offline  => "离线",
                TTNodeState.Blocked  => "已封禁",
                _ => node.State.ToString()
            };
            // A default LastSeen means the node was never seen, and it shows a dash.
            var lastSeenAt = node.LastSeen != default
                ? node.LastSeen.ToLocalTime().ToString("MM-dd HH:mm")
                : "—";

            _trustedNodes.Add(new TrustedNodeVm
            {
                Ttid = node.Ttid,
                Alias = node.DisplayName,
                StateLabel = stateLabel,
                StateColor = stateColor,
                LastSeenAt = lastSeenAt,
                RttMs = node.RttMs,
                IsBlocked = node.IsBlocked,
                DisplayName = node.DisplayName
            });
        }
    }

    private void LoadManualPeers()
    {
        // The config read runs off the UI thread. The list is cleared before the null check, so a
        // missing config or peer list leaves it empty.
        _ = Task.Run(async () =>
        {
            var config = await TTNetConfigStore.Instance.GetAsync();
            await Dispatcher.InvokeAsync(() =>
            {
                _manualPeers.Clear();
                if (config?.Discovery?.ManualPeers == null) return;
                foreach (var p in config.Discovery.ManualPeers)
                    _manualPeers.Add(p);
            });
        });
    }

    private void BtnRefreshTrusted_Click(object sender, RoutedEventArgs e) => LoadTrustedNodes();

    private void BtnBlockToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // The button's Tag must carry the row's TTID; a missing or empty Tag makes the click do
        // nothing.
        var ttid = btn.Tag as string;
        if (string.IsNullOrEmpty(ttid)) return;

        var node = TTPeerRegistry.Instance.GetByTtid(ttid);
        if (node == null) return;

        _ = Task.Run(async () =>
        {
            // The registry node is read at click time, and its IsBlocked decides whether to
            // unblock or block.
            if (node.IsBlocked)
                await TTPeerRegistry.Instance.UnblockNodeAsync(ttid);
            else
                await TTPeerRegistry.Instance.BlockNodeAsync(ttid);
            await Dispatcher.InvokeAsync(LoadTrustedNodes);
        });
    }

    private void BtnRemovePeer_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        var ttid = btn.Tag as string;
        if (string.IsNullOrEmpty(ttid)) return;

        var result = MessageBox.Show(
            $"确定要移除此节点并撤销配对令牌吗？\nTTID: {ttid[..Math.Min(12, ttid.Length)]}…\n\n此操作不可撤销。",
            "移除节点",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        _ = Task.Run(async () =>
        {
            // The token goes first because LoadTrustedNodes still lists any node with a token. If
            // the token stayed, the Removed node would remain in the grid.
            await TTPairingTokenStore.Instance.DeleteAsync(ttid);
            await TTPeerRegistry.Instance.ForceStateAsync(ttid, TTNodeState.Removed, "User removed");
            await TTPeerRegistry.Instance.SyncToConfigAsync();
            await Dispatcher.InvokeAsync(LoadTrustedNodes);
        });
    }

    private static bool IsValidIpOrHostname(string input) =>
        IPAddress.TryParse(input, out _)
        || (input.Length <= 253 && _hostnameRegex.IsMatch(input));

    private void BtnAddManual_Click(object sender, RoutedEventArgs e)
    {
        var raw = ManualPeerInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            MessageBox.Show("请输入 IP 地址或主机名。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Validate: must be a valid IP address or a safe DNS hostname
        if (!IsValidIpOrHostname(raw))
        {
            MessageBox.Show(
                $"「{raw}」不是有效的 IP 地址或主机名。\n\n示例：\n  192.168.1.100（IPv4）\n  fe80::1（IPv6）\n  my-pc.local（主机名）",
                "格式错误", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // This duplicate check is an exact, case-sensitive match against the displayed list; the
        // config update checks again before adding.
        if (_manualPeers.Contains(raw)) return;

        _ = Task.Run(async () =>
        {
            await TTNetConfigStore.Instance.UpdateAsync(cfg =>
            {
                if (!cfg.Discovery.ManualPeers.Contains(raw))
                    cfg.Discovery.ManualPeers.Add(raw);
            });
            // The event is published only after the config update has finished.
            TTNetEventBus.Instance.Publish(new ManualPeerAddedEvent(raw));
            await Dispatcher.InvokeAsync(() =>
            {
                _manualPeers.Add(raw);
                // The input is cleared only after a successful add, so rejected text stays for
                // editing.
                ManualPeerInput.Text = string.Empty;
            });
        });
    }

    private void BtnRemoveManual_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless a string item is selected.
        if (ManualPeersList.SelectedItem is not string selected) return;

        _ = Task.Run(async () =>
        {
            await TTNetConfigStore.Instance.UpdateAsync(cfg =>
                cfg.Discovery.ManualPeers.Remove(selected));
            // The removal event is published even if the address was not in the stored config.
            TTNetEventBus.Instance.Publish(new ManualPeerRemovedEvent(selected));
            await Dispatcher.InvokeAsync(() => _manualPeers.Remove(selected));
        });
    }
}
