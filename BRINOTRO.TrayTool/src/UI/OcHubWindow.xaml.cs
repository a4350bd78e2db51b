/*
 * Runs the hub window that shows OC instances as tabs, the sessions of the active instance in a
 * sidebar, and a chat panel for the selected session, plus side panels for bridge rules and a
 * status log. Control comes in from button handlers and from EventBus events subscribed in the
 * constructor. Bus handlers filter on _activeInstanceId and _selectedSessionKey, then queue their
 * work on the dispatcher, where panels are rebuilt from MultiOcManager, SessionManager,
 * ChannelMonitor and OcSessionBridge snapshots. A sent message goes out as a chat.send frame, and
 * the reply comes back as started, delta and final chat events that grow one streaming bubble.
 * Configuration changes run on the thread pool, save through ConfigurationManager, reconnect
 * through MultiOcManager and post UI updates back with Dispatcher.InvokeAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Channel;
using BRINOTRO.TrayTool.SpryClaw.Hub;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;
using BRINOTRO.TrayTool.SpryClaw.Transport;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// OC 中枢 — 上枢 UI 主窗口（第二阶段强化版）。
/// 整合：多实例管理、消息桥接、全局上下文频道、OC Canvas、SubAgent 任务分支入口。
/// </summary>
public partial class OcHubWindow : Window
{
    // ── 单例 ───────────────────────────────────────────────────────────────
    private static readonly object _instanceLock = new();
    /// <summary>
    /// The one live window, or null. Open and the Closed handler change it only while holding
    /// _instanceLock.
    /// </summary>
    private static OcHubWindow? _instance;

    /// <summary>
    /// Returns the stored window without taking the lock and never creates one, unlike Open.
    /// </summary>
    public static OcHubWindow? Current => _instance;

    /// <summary>
    /// Creates and shows a window when none is stored or the stored one is not loaded; otherwise
    /// activates the existing one. In both cases the result is the window stored in _instance. It
    /// builds and shows a WPF window, so it has to be called on the UI thread.
    /// </summary>
    public static OcHubWindow Open()
    {
        lock (_instanceLock)
        {
            // A closed window reports IsLoaded false, so a stale reference is replaced rather than
            // activated.
            if (_instance == null || !_instance.IsLoaded)
            {
                _instance = new OcHubWindow();
                // Clearing the slot on Closed makes the next Open build a fresh window. The
                // handler takes the same lock as Open.
                _instance.Closed += (_, _) => { lock (_instanceLock) { _instance = null; } };
                _instance.Show();
            }
            else
            {
                _instance.Activate();
            }
            return _instance;
        }
    }

    // ── 跨窗口编辑辅助 ────────────────────────────────────────────────────────

    /// <summary>
    /// 从外部窗口（如 SettingsWindow）直接打开配置编辑弹窗。
    /// 确保 OcHubWindow 已显示后再调用。
    /// </summary>
    public static void OpenAndEditInstance(string instanceId)
    {
        // Opens or reuses the window and switches to the instance. The edit dialog is then queued
        // at Loaded priority, so on a newly shown window it runs after loading finishes instead of
        // inside Open.
        var hub = Open();
        hub.SelectInstance(instanceId);
        hub.Dispatcher.InvokeAsync(() => hub.EditInstanceWithValidation(instanceId),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ── 内部状态 ───────────────────────────────────────────────────────────
    private string  _activeInstanceId    = "primary";
    /// <summary>
    /// Session shown in the chat panel. Null means the welcome panel is up and sending is refused.
    /// It is cleared whenever the active instance changes; _activeInstanceId above starts as
    /// primary, the id also assumed for chat events with no source instance.
    /// </summary>
    private string? _selectedSessionKey;
    /// <summary>
    /// Run id from the most recent started chat event, which the abort button sends in chat.abort.
    /// It stays set after the run ends.
    /// </summary>
    private string? _activeRunId;
    /// <summary>
    /// Bubble that takes delta chunks between a started event and the end of the reply. Null when
    /// nothing is streaming.
    /// </summary>
    private Border? _streamingBubble;
    /// <summary>
    /// Filled from BuildAiBubble's out parameter and reset along with _streamingBubble. Delta text
    /// is written into the bubble's TextBox, not into this Run.
    /// </summary>
    private Run?    _streamingRun;
    /// <summary>
    /// Number of delta chunks in the current streaming bubble. FinalizeStreamingBubble treats zero
    /// as an empty reply and drops the bubble.
    /// </summary>
    private int     _chunkCount;
    /// <summary>
    /// Mirrors whether the bridge column is shown. Relay events are not drawn while it is false.
    /// </summary>
    private bool    _bridgePanelVisible;
    // 事件订阅 token，窗口关闭时取消
    private int _tokChat = -1, _tokHistory = -1, _tokChannel = -1,
                _tokPhase = -1, _tokSession = -1, _tokInstStatus = -1,
                _tokBridge = -1, _tokQC = -1;

    /// <summary>
    /// Prefix passed to every SpryLogger call made by this window.
    /// </summary>
    private const string Tag = "[OcHubWindow]";

    // ── 气泡色彩常量 ───────────────────────────────────────────────────────
    private const string HexUserBg  = "#0D2A4A";
    /// <summary>
    /// Colour pairs for each bubble kind, parsed each time a bubble is built. The user, error,
    /// system and phase pairs feed BuildColoredBubble, and the AI pair feeds both BuildAiBubble and
    /// BuildMessageBubble.
    /// </summary>
    private const string HexUserFg  = "#C8DCF0";
    private const string HexAiBg    = "#0A1E30";
    private const string HexAiFg    = "#E0EEF8";
    private const string HexErrBg   = "#2E0D0D";
    private const string HexErrFg   = "#FF7070";
    private const string HexThinkBg = "#0A1A10";
    private const string HexThinkFg = "#50A060";
    private const string HexPhaseBg = "#0A1828";
    private const string HexPhaseFg = "#4A7090";
    private const string HexSysBg   = "#0E1A0E";
    private const string HexSysFg   = "#507050";
    private const string HexBridgeLg = "#141428";
    private const string HexBridgeFg = "#4A4A80";

    // ── 状态日志 ───────────────────────────────────────────────────────────
    private const int MaxStatusLogEntries = 200;
    /// <summary>
    /// Tracks whether the status log row is open. The toggle button flips it, and PushStatus reads
    /// it before auto-expanding.
    /// </summary>
    private bool _statusLogExpanded;
    /// <summary>
    /// Counts every entry pushed since the last clear, not the rows on screen. After 250 pushes the
    /// panel holds 200 rows while the counter reads 250.
    /// </summary>
    private int  _statusLogCount;

    // ── 构造 / 关闭 ────────────────────────────────────────────────────────

    public OcHubWindow()
    {
        // InitializeComponent has to come first because every Refresh call below touches named
        // XAML elements. Handlers subscribed here queue their work on the dispatcher, so events
        // raised during construction are handled after the constructor returns.
        InitializeComponent();
        SubscribeEvents();
        RefreshInstanceTabs();
        RefreshSessionList();
        RefreshBridgeRules();
        UpdateStatusBar("就绪");
    }

    /// <summary>
    /// Keeps each EventBus token so UnsubscribeEvents removes exactly these eight handlers. Each
    /// handler does its UI work through Dispatcher.InvokeAsync instead of touching controls on the
    /// calling thread.
    /// </summary>
    private void SubscribeEvents()
    {
        _tokChat       = EventBus.Instance.Subscribe<OcChatMessageEvent>(             OnBusChatMessage);
        _tokHistory    = EventBus.Instance.Subscribe<SessionHistoryLoadedEvent>(       OnBusHistory);
        _tokChannel    = EventBus.Instance.Subscribe<ChannelStatusRefreshedEvent>(     OnBusChannel);
        _tokPhase      = EventBus.Instance.Subscribe<AgentPhaseEvent>(                 OnBusPhase);
        _tokSession    = EventBus.Instance.Subscribe<SessionCreatedEvent>(             OnBusSession);
        _tokInstStatus = EventBus.Instance.Subscribe<OcInstanceStatusChangedEvent>(    OnBusInstStatus);
        _tokBridge     = EventBus.Instance.Subscribe<BridgeRelayedEvent>(              OnBusBridgeRelayed);
        _tokQC         = EventBus.Instance.Subscribe<QuickConnectCompletedEvent>(      OnBusQuickConnect);
    }

    /// <summary>
    /// Removes all eight subscriptions and resets the tokens to -1, the value the fields start
    /// with, so they again mean "not subscribed".
    /// </summary>
    private void UnsubscribeEvents()
    {
        EventBus.Instance.Unsubscribe(_tokChat);
        EventBus.Instance.Unsubscribe(_tokHistory);
        EventBus.Instance.Unsubscribe(_tokChannel);
        EventBus.Instance.Unsubscribe(_tokPhase);
        EventBus.Instance.Unsubscribe(_tokSession);
        EventBus.Instance.Unsubscribe(_tokInstStatus);
        EventBus.Instance.Unsubscribe(_tokBridge);
        EventBus.Instance.Unsubscribe(_tokQC);
        _tokChat = _tokHistory = _tokChannel = _tokPhase = _tokSession =
            _tokInstStatus = _tokBridge = _tokQC = -1;
    }

    /// <summary>
    /// Unsubscribing while the window closes stops later bus events from reaching handlers that
    /// update this window's controls.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        UnsubscribeEvents();
        SpryLogger.Instance.Debug(Tag, "OcHubWindow 已关闭。");
    }

    // ══════════════════════════════════════════════════════════════════════
    // 标题栏 — 实例标签管理
    // ══════════════════════════════════════════════════════════════════════

    private void RefreshInstanceTabs()
    {
        // Rebuilds the tab strip from scratch: one tab per MultiOcManager connection, then the
        // trailing add button. It runs after any instance or status change, and after
        // SelectInstance to move the highlight.
        InstanceTabStrip.Children.Clear();
        var all = MultiOcManager.Instance.GetAll();
        foreach (var conn in all)
        {
            var vm = new InstanceTabVm
            {
                InstanceId = conn.Config.InstanceId,
                Label      = conn.Config.Label,
                Status     = conn.Status,
                IsPrimary  = conn.IsPrimary,
            };
            InstanceTabStrip.Children.Add(BuildInstanceTab(vm));
        }

        // 精细配置按钮（完整参数，适合高级用户）
        var caBtn = new Button
        {
            Content    = "+ 精细配置",
            Style      = (Style)Resources["InstanceTabBtn"],
            Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x8E, 0xF0)),
            ToolTip    = "精细配置：完整参数配置新 OC 实例（接入模式/TLS/SSH/Token/配置卡）",
        };
        // The add button reuses the add-instance click handler. That handler reads neither
        // argument, so passing null! is harmless.
        caBtn.Click += (_, _) => BtnAddInstance_Click(this, null!);
        InstanceTabStrip.Children.Add(caBtn);
    }

    /// <summary>
    /// Builds one tab: a status dot and a label inside a button whose Tag carries the instance id,
    /// which OnInstanceTabClicked reads back. The primary instance's label gets a fixed prefix, and
    /// the tab matching _activeInstanceId is drawn in highlight colours.
    /// </summary>
    private Button BuildInstanceTab(InstanceTabVm vm)
    {
        var dot = new Ellipse
        {
            Width  = 7,
            Height = 7,
            Fill   = vm.DotFill,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        };

        var label = new TextBlock
        {
            Text       = vm.IsPrimary ? $"主实例 · {vm.Label}" : vm.Label,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize   = 12,
        };

        var innerPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
        };
        innerPanel.Children.Add(dot);
        innerPanel.Children.Add(label);

        var btn = new Button
        {
            Content = innerPanel,
            Style   = (Style)Resources["InstanceTabBtn"],
            ToolTip = $"{vm.InstanceId} — {vm.StatusTip}",
            Tag     = vm.InstanceId,
        };

        if (vm.InstanceId == _activeInstanceId)
        {
            btn.BorderBrush = new SolidColorBrush(Color.FromRgb(0x5C, 0x8E, 0xF0));
            btn.Foreground  = new SolidColorBrush(Color.FromRgb(0xC0, 0xC0, 0xE0));
            btn.Background  = new SolidColorBrush(Color.FromRgb(0x18, 0x18, 0x30));
        }

        btn.Click += OnInstanceTabClicked;

        // 右键菜单：编辑 / 重连 / 复制地址 / 移除
        AttachInstanceTabContextMenu(btn, vm.InstanceId);

        return btn;
    }

    private void OnInstanceTabClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string id)
            SelectInstance(id);
    }

    /// <summary>
    /// Switches to another instance. It drops the session selection, rebuilds the tabs and sidebar,
    /// returns to the welcome panel and publishes the old and new ids. Selecting the instance that
    /// is already active does nothing, so OpenAndEditInstance can call it without checking first.
    /// </summary>
    private void SelectInstance(string instanceId)
    {
        if (_activeInstanceId == instanceId) return;
        var prev = _activeInstanceId;
        _activeInstanceId = instanceId;
        // Cleared before RefreshSessionList so no row of the new instance is drawn as selected.
        _selectedSessionKey = null;
        RefreshInstanceTabs();
        RefreshSessionList();
        ShowChatPanel(false);
        UpdateStatusBar($"已切换到实例：{instanceId}");
        EventBus.Instance.Publish(new HubActiveInstanceChangedEvent(prev, instanceId));
        SpryLogger.Instance.Debug(Tag, $"实例标签切换: {prev} → {instanceId}");
    }

    // ══════════════════════════════════════════════════════════════════════
    // 会话侧栏
    // ══════════════════════════════════════════════════════════════════════

    private void RefreshSessionList(string? filterText = null)
    {
        // Rebuilds the sidebar for the active instance with an optional case-insensitive filter.
        // The connection summary is updated first and shows the row count only while the instance
        // is connected. An empty result shows a hint whose wording depends on whether a filter was
        // given.
        SessionListPanel.Children.Clear();
        var vms = BuildSessionVms(_activeInstanceId, filterText);
        var connStatus = GetInstanceConnectionStatus(_activeInstanceId);

        UpdateConnSummary(connStatus, vms.Count);

        if (vms.Count == 0)
        {
            var empty = new TextBlock
            {
                Text       = string.IsNullOrEmpty(filterText) ? "暂无会话\n（点击 ＋ 新建）" : "无匹配会话",
                Foreground = new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x60)),
                FontSize   = 11,
                TextAlignment = TextAlignment.Center,
                Margin     = new Thickness(12, 16, 12, 0),
                TextWrapping = TextWrapping.Wrap,
            };
            SessionListPanel.Children.Add(empty);
            return;
        }

        foreach (var vm in vms)
            SessionListPanel.Children.Add(BuildSessionRow(vm));
    }

    /// <summary>
    /// Merges two sources into one list keyed by session key: sessions SessionManager already
    /// holds, then ChannelMonitor accounts with no local session. Through the seen set the first
    /// occurrence wins, so a local session hides the channel-only row with the same key, and
    /// duplicate keys collapse to one row. instanceId is only copied onto each row; the snapshots
    /// read here are not narrowed by it.
    /// </summary>
    private List<HubSessionVm> BuildSessionVms(string instanceId, string? filter)
    {
        var result = new List<HubSessionVm>();

        // 来自本地会话管理器
        var sessionSnapshots = SessionManager.Instance.GetAllSnapshots();
        var channelGroups    = ChannelMonitor.Instance.GetSnapshot();

        var seen = new HashSet<string>();
        foreach (var s in sessionSnapshots)
        {
            if (seen.Contains(s.Key)) continue;
            // For local sessions the filter is matched against the key and the channel type.
            // Channel-only rows below are matched on display name or account id instead. So with
            // filter abc, a local session whose key contains ABC is kept, but one whose display
            // name alone contains it is not.
            if (!string.IsNullOrEmpty(filter) &&
                !s.Key.Contains(filter, StringComparison.OrdinalIgnoreCase) &&
                !s.ChannelType.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;

            seen.Add(s.Key);
            // An empty display name falls back to the account id.
            var displayName = string.IsNullOrEmpty(s.DisplayName) ? s.AccountId : s.DisplayName;
            // Local sessions are always marked connected, and count as streaming whenever their
            // stream state is anything other than Idle.
            result.Add(new HubSessionVm
            {
                InstanceId    = instanceId,
                SessionKey    = s.Key,
                ChannelType   = s.ChannelType,
                AccountId     = s.AccountId,
                DisplayName   = displayName,
                SubLabel      = s.ChannelType,
                DotColor      = HubSessionVm.ChannelBrush(s.ChannelType),
                IsStreaming   = s.StreamState != StreamingState.Idle,
                IsChannelOnly = false,
                IsConnected   = true,
            });
        }

        // 来自 ChannelMonitor（服务端有账户，但本地尚无会话）
        foreach (var g in channelGroups)
        {
            foreach (var acct in g.Accounts)
            {
                // The key is built with the same SessionManager helper used for local sessions, so
                // the seen check can match an account to its existing session.
                var key = SessionManager.BuildSessionKey(g.ChannelType, acct.AccountId);
                if (seen.Contains(key)) continue;
                // A null account name falls back to the account id.
                var dName = acct.Name ?? acct.AccountId;
                if (!string.IsNullOrEmpty(filter) &&
                    !dName.Contains(filter, StringComparison.OrdinalIgnoreCase) &&
                    !acct.AccountId.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
                seen.Add(key);
                // Channel-only rows count as connected only when the account's Connected value is
                // true. False and null both give the grey dot in the chat header.
                result.Add(new HubSessionVm
                {
                    InstanceId    = instanceId,
                    SessionKey    = key,
                    ChannelType   = g.ChannelType,
                    AccountId     = acct.AccountId,
                    DisplayName   = dName,
                    SubLabel      = g.ChannelType,
                    DotColor      = HubSessionVm.ChannelBrush(g.ChannelType),
                    IsStreaming   = false,
                    IsChannelOnly = true,
                    IsConnected   = acct.Connected == true,
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Builds one clickable sidebar row whose Tag holds the view model. A selected row gets a
    /// highlighted background and a brighter name. The two branches differ only in the extra marker
    /// that streaming sessions show after the labels.
    /// </summary>
    private Border BuildSessionRow(HubSessionVm vm)
    {
        bool isSelected = vm.SessionKey == _selectedSessionKey;

        var dot = new Ellipse
        {
            Width  = 8,
            Height = 8,
            Fill   = vm.DotColor,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };

        var nameLabel = new TextBlock
        {
            Text       = vm.DisplayName,
            FontSize   = 12,
            Foreground = isSelected
                ? new SolidColorBrush(Color.FromRgb(0xC8, 0xDC, 0xF0))
                : new SolidColorBrush(Color.FromRgb(0xA0, 0xA0, 0xC0)),
            TextTrimming      = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var subLabel = new TextBlock
        {
            Text       = vm.SubLabel,
            FontSize   = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x80)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin     = new Thickness(0, 2, 0, 0),
        };

        var info = new StackPanel();
        info.Children.Add(nameLabel);
        info.Children.Add(subLabel);

        if (vm.IsStreaming)
        {
            var streamIcon = new TextBlock
            {
                Text       = "●",
                FontSize   = 8,
                Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x8E, 0xF0)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin     = new Thickness(4, 0, 0, 0),
                ToolTip    = "AI 回复生成中",
            };
            var withIcon = new StackPanel { Orientation = Orientation.Horizontal };
            withIcon.Children.Add(dot);
            withIcon.Children.Add(info);
            withIcon.Children.Add(streamIcon);

            var border2 = new Border
            {
                Child           = withIcon,
                Padding         = new Thickness(12, 6, 8, 6),
                Background      = isSelected
                    ? new SolidColorBrush(Color.FromRgb(0x14, 0x1E, 0x38))
                    : Brushes.Transparent,
                Cursor          = System.Windows.Input.Cursors.Hand,
                Tag             = vm,
            };
            // A click goes through SelectSession, which rebuilds the whole list, so this row
            // object is thrown away right after the click.
            border2.MouseDown += (_, _) => SelectSession(vm);
            return border2;
        }

        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(dot);
        inner.Children.Add(info);

        var border = new Border
        {
            Child      = inner,
            Padding    = new Thickness(12, 6, 8, 6),
            Background = isSelected
                ? new SolidColorBrush(Color.FromRgb(0x14, 0x1E, 0x38))
                : Brushes.Transparent,
            Cursor     = System.Windows.Input.Cursors.Hand,
            Tag        = vm,
        };
        border.MouseDown += (_, _) => SelectSession(vm);
        return border;
    }

    /// <summary>
    /// Order matters here. The key is stored first so the rebuilt list highlights this row, and the
    /// current filter text is passed so the list keeps its filter. The chat is loaded before the
    /// panel is shown and the selection event is published.
    /// </summary>
    private void SelectSession(HubSessionVm vm)
    {
        _selectedSessionKey = vm.SessionKey;
        RefreshSessionList(SessionFilterBox.Text);
        LoadSessionChat(vm);
        ShowChatPanel(true);
        EventBus.Instance.Publish(new HubSessionSelectedEvent(vm.InstanceId, vm.SessionKey));
    }

    /// <summary>
    /// Fills the chat panel for a session: header text, a connection dot taken from the row's
    /// IsConnected, and the disconnected overlay taken from the active instance's live status.
    /// Bubbles are rebuilt from SessionManager history when a local session exists; otherwise a
    /// single system hint is shown.
    /// </summary>
    private void LoadSessionChat(HubSessionVm vm)
    {
        ChatHeaderTitle.Text = vm.DisplayName;
        ChatHeaderSub.Text   = $"{vm.ChannelType} · {vm.AccountId}";

        bool connected = vm.IsConnected;
        ChatConnDot.Fill = connected
            ? new SolidColorBrush(Color.FromRgb(0x5C, 0xE6, 0x92))
            : new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x60));

        var connStatus = MultiOcManager.Instance.Get(_activeInstanceId)?.Status;
        // The overlay follows the instance status, not the account flag above, so a connected
        // account on a disconnected instance still shows it. An unknown instance gives a null
        // status, which also shows the overlay.
        DisconnectedOverlay.Visibility = connStatus == OcConnectionStatus.Connected
            ? Visibility.Collapsed : Visibility.Visible;

        BubblePanel.Children.Clear();
        // Clearing the panel discards any streaming bubble from the previous session, so the
        // streaming fields are reset too. A later delta then finds no bubble and is ignored until
        // the next started event.
        _streamingBubble = null;
        _streamingRun    = null;
        _chunkCount      = 0;

        var localSession = SessionManager.Instance.Get(vm.SessionKey);
        if (localSession != null)
        {
            foreach (var msg in localSession.GetHistory())
                BubblePanel.Children.Add(BuildMessageBubble(msg));
            ScrollBubblesToEnd();
        }
        else
        {
            BubblePanel.Children.Add(BuildSystemBubble(
                $"频道账户 {vm.AccountId}（{vm.ChannelType}）\n点击发送，发起新对话。"));
        }

        SpryLogger.Instance.Debug(Tag, $"会话已加载: {vm.SessionKey}");
    }

    // ══════════════════════════════════════════════════════════════════════
    // 消息气泡
    // ══════════════════════════════════════════════════════════════════════

    private void BtnSend_Click(object sender, RoutedEventArgs e) => SendMessage();

    /// <summary>
    /// Marking the key handled stops the TextBox from also inserting a newline for the Enter that
    /// sends. Any modifier, not only Shift, leaves the key to the TextBox.
    /// </summary>
    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter 发送，Shift+Enter 换行
        if (e.Key == Key.Enter && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            SendMessage();
        }
    }

    /// <summary>
    /// Send stays disabled until there is non-blank text and a selected session. SendMessage checks
    /// both again because the Enter path never looks at the button.
    /// </summary>
    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        BtnSend.IsEnabled = !string.IsNullOrWhiteSpace(InputBox.Text) && _selectedSessionKey != null;
    }

    /// <summary>
    /// Declared async void because it is called from UI events. Every failure after validation
    /// becomes an error bubble. The user bubble is added before the connection check, so a message
    /// to a disconnected instance still appears, followed by an error bubble.
    /// </summary>
    private async void SendMessage()
    {
        if (_selectedSessionKey == null) return;
        var text = InputBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;

        // 输入净化
        try { InputSanitizer.ValidateChannelMessage(text); }
        catch (Exception vex) { SetStatus($"✕ {vex.Message}", isError: true); return; }

        // Validation runs before the box is cleared, so rejected text stays in the input for
        // editing. Accepted text is cleared, and Send stays disabled until the next edit or until
        // the reply ends.
        InputBox.Text     = "";
        BtnSend.IsEnabled = false;
        BubblePanel.Children.Add(BuildUserBubble(text));
        ScrollBubblesToEnd();

        try
        {
            // The primary instance sends through the shared OCWebSocketTransport and other
            // instances through their own Transport. A non-primary connection without a transport
            // is reported as a send failure.
            var conn = MultiOcManager.Instance.Get(_activeInstanceId);
            if (conn == null || conn.Status != OcConnectionStatus.Connected)
            {
                BubblePanel.Children.Add(BuildErrorBubble("实例未连接，无法发送消息。"));
                return;
            }

            // The frame carries the session key, the trimmed text and a new idempotency key on
            // every send. Guid format N writes 32 hex digits with no hyphens.
            var frame = new JsonObject
            {
                ["sessionKey"]     = _selectedSessionKey,
                ["message"]        = text,
                ["idempotencyKey"] = Guid.NewGuid().ToString("N"),
            };

            // ConfigureAwait(false) lets the code after the call resume off the UI thread, which
            // is why the catch block reaches the panel only through Dispatcher.InvokeAsync. The
            // call's result is not used; the reply comes back as chat events handled by
            // OnBusChatMessage.
            if (conn.IsPrimary)
                await OCWebSocketTransport.Instance.CallAsync("chat.send", frame)
                    .ConfigureAwait(false);
            else if (conn.Transport != null)
                await conn.Transport.CallAsync("chat.send", frame)
                    .ConfigureAwait(false);
            else
                throw new InvalidOperationException("实例 transport 不可用");

            SpryLogger.Instance.Debug(Tag, $"消息已发送: session={_selectedSessionKey}");
        }
        catch (Exception ex)
        {
            await Dispatcher.InvokeAsync(() =>
            {
                BubblePanel.Children.Add(BuildErrorBubble($"发送失败: {ex.Message}"));
                ScrollBubblesToEnd();
                SetStatus($"✕ 发送失败: {ex.Message}", isError: true);
            });
        }
    }

    // ══════════════════════════════════════════════════════════════════════
    // EventBus 事件处理
    // ══════════════════════════════════════════════════════════════════════

    private void OnBusChatMessage(OcChatMessageEvent evt)
    {
        // 过滤：只处理当前实例
        var eventInstance = evt.SourceInstanceId ?? "primary";
        // Both filters read the window fields on the thread that raised the event. Only events
        // that pass them are queued to the dispatcher.
        if (eventInstance != _activeInstanceId) return;
        if (evt.SessionKey != _selectedSessionKey) return;

        Dispatcher.InvokeAsync(() => HandleChatMessage(evt));
    }

    /// <summary>
    /// Moves one streaming reply through its states. started creates an empty AI bubble and shows
    /// the tool strip and abort button. delta appends text. final, error and aborted hide the strip
    /// and restore Send. Any other state string is ignored.
    /// </summary>
    private void HandleChatMessage(OcChatMessageEvent evt)
    {
        switch (evt.State)
        {
            case "started":
                _activeRunId  = evt.RunId;
                _chunkCount   = 0;
                _streamingBubble = BuildAiBubble("", streaming: true, out _streamingRun);
                BubblePanel.Children.Add(_streamingBubble);
                ToolStripBar.Visibility = Visibility.Visible;
                ToolStripText.Text      = "AI 生成中…";
                BtnAbort.Visibility     = Visibility.Visible;
                ScrollBubblesToEnd();
                break;

            case "delta":
                // Deltas that arrive with no streaming bubble, such as after LoadSessionChat reset
                // the fields, are dropped. For example, deltas He, ll and o leave the bubble
                // reading Hello and the strip showing 3 chunks.
                if (_streamingBubble != null && evt.Chunk != null)
                {
                    AppendDeltaToStreamingBubble(evt.Chunk);
                    _chunkCount++;
                    ToolStripText.Text = $"生成中… ({_chunkCount} chunks)";
                    ScrollBubblesToEnd();
                }
                break;

            case "final":
                FinalizeStreamingBubble(evt);
                ToolStripBar.Visibility = Visibility.Collapsed;
                BtnAbort.Visibility     = Visibility.Collapsed;
                BtnSend.IsEnabled       = _selectedSessionKey != null;
                break;

            case "error":
                // An error discards the partial text: the streaming bubble is removed and replaced
                // by an error bubble holding the event's message or a default text.
                if (_streamingBubble != null)
                {
                    BubblePanel.Children.Remove(_streamingBubble);
                    _streamingBubble = null;
                    _streamingRun    = null;
                }
                BubblePanel.Children.Add(BuildErrorBubble(
                    evt.ErrorMessage ?? "AI 生成错误"));
                ToolStripBar.Visibility = Visibility.Collapsed;
                BtnAbort.Visibility     = Visibility.Collapsed;
                BtnSend.IsEnabled       = _selectedSessionKey != null;
                ScrollBubblesToEnd();
                break;

            // An abort keeps whatever text already streamed. _streamingBubble stays set until the
            // next started event replaces it.
            case "aborted":
                ToolStripBar.Visibility = Visibility.Collapsed;
                BtnAbort.Visibility     = Visibility.Collapsed;
                BtnSend.IsEnabled       = _selectedSessionKey != null;
                break;
        }
    }

    /// <summary>
    /// There are three outcomes at final. If the event carries a full OcRawMessage, the streamed
    /// bubble is replaced by one rendered from it, thinking blocks included. With no message and no
    /// chunks, the empty bubble is removed. With no message but some chunks, the streamed text
    /// stays as the finished bubble, and _streamingBubble keeps pointing at it.
    /// </summary>
    private void FinalizeStreamingBubble(OcChatMessageEvent evt)
    {
        if (_streamingBubble != null)
        {
            if (evt.Message is OcRawMessage msg)
            {
                BubblePanel.Children.Remove(_streamingBubble);
                _streamingBubble = null;
                _streamingRun    = null;
                BubblePanel.Children.Add(BuildMessageBubble(msg));
            }
            else if (_chunkCount == 0)
            {
                BubblePanel.Children.Remove(_streamingBubble);
                _streamingBubble = null;
                _streamingRun    = null;
            }
        }
        ScrollBubblesToEnd();
    }

    /// <summary>
    /// Replaces all bubbles with the stored history when a load is reported for the selected
    /// session. The selection is checked before queuing, and a session missing from SessionManager
    /// leaves the panel unchanged.
    /// </summary>
    private void OnBusHistory(SessionHistoryLoadedEvent evt)
    {
        if (evt.SessionKey != _selectedSessionKey) return;
        Dispatcher.InvokeAsync(() =>
        {
            var session = SessionManager.Instance.Get(evt.SessionKey);
            if (session == null) return;
            BubblePanel.Children.Clear();
            foreach (var msg in session.GetHistory())
                BubblePanel.Children.Add(BuildMessageBubble(msg));
            ScrollBubblesToEnd();
        });
    }

    /// <summary>
    /// Refreshes the sidebar with the current filter, then overwrites the summary with the event's
    /// TotalAccounts. After a channel refresh, the count shown is that total rather than the number
    /// of rows in the list.
    /// </summary>
    private void OnBusChannel(ChannelStatusRefreshedEvent evt)
    {
        Dispatcher.InvokeAsync(() =>
        {
            RefreshSessionList(SessionFilterBox.Text);
            var connStatus = GetInstanceConnectionStatus(_activeInstanceId);
            UpdateConnSummary(connStatus, evt.TotalAccounts);
        });
    }

    /// <summary>
    /// Shows each agent phase of the selected session as a small bubble. The completed, done and
    /// finished phases are skipped, so no bubble marks the end of a run.
    /// </summary>
    private void OnBusPhase(AgentPhaseEvent evt)
    {
        if (evt.SessionKey != _selectedSessionKey) return;
        Dispatcher.InvokeAsync(() =>
        {
            var phase = evt.Phase;
            if (phase is "completed" or "done" or "finished") return;
            var phaseBubble = BuildPhaseBubble(evt.Phase);
            BubblePanel.Children.Add(phaseBubble);
            ScrollBubblesToEnd();
        });
    }

    /// <summary>
    /// Rebuilds the sidebar so a newly created session appears, keeping the current filter.
    /// </summary>
    private void OnBusSession(SessionCreatedEvent evt)
    {
        Dispatcher.InvokeAsync(() => RefreshSessionList(SessionFilterBox.Text));
    }

    /// <summary>
    /// Each status change rebuilds the tabs so their dots update, and logs a line whose level
    /// matches the new status; statuses outside the four cases add no line. For the active
    /// instance, the overlay is shown only while the chat panel is open and the status is not
    /// Connected, so it stays collapsed behind the welcome panel.
    /// </summary>
    private void OnBusInstStatus(OcInstanceStatusChangedEvent evt)
    {
        Dispatcher.InvokeAsync(() =>
        {
            RefreshInstanceTabs();
            var label = string.IsNullOrEmpty(evt.InstanceLabel) ? evt.InstanceId : evt.InstanceLabel;
            switch (evt.Status)
            {
                case OcConnectionStatus.Connected:
                    PushStatus($"✓ {label} — 连接已建立", StatusLevel.Success);
                    break;
                case OcConnectionStatus.Connecting:
                    PushStatus($"⌛ {label} — 正在连接…", StatusLevel.Info);
                    break;
                case OcConnectionStatus.Error:
                    PushStatus($"✕ {label} — 连接失败（检查 Token / 防火墙 / OC 是否运行）", StatusLevel.Error);
                    break;
                case OcConnectionStatus.Disconnected:
                    PushStatus($"○ {label} — 已断开", StatusLevel.Warn);
                    break;
            }

            if (evt.InstanceId == _activeInstanceId)
            {
                bool connected = evt.Status == OcConnectionStatus.Connected;
                DisconnectedOverlay.Visibility = ChatPanel.Visibility == Visibility.Visible && !connected
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        });
    }

    /// <summary>
    /// Relays are not drawn while the panel is hidden. ToggleBridgePanel reloads the recent log
    /// from OcSessionBridge when the panel opens.
    /// </summary>
    private void OnBusBridgeRelayed(BridgeRelayedEvent evt)
    {
        if (!_bridgePanelVisible) return;
        Dispatcher.InvokeAsync(() => AppendBridgeLog(evt.Log));
    }

    /// <summary>
    /// QuickConnect 完成回调。
    /// 无论成功还是失败，都为用户推送明确状态文案，并在成功时自动刷新实例列表。
    /// </summary>
    private void OnBusQuickConnect(QuickConnectCompletedEvent evt)
    {
        // Runs entirely on the dispatcher. On success the tabs and sidebar are rebuilt so the new
        // instance shows up.
        Dispatcher.InvokeAsync(() =>
        {
            if (evt.Success)
            {
                PushStatus($"✓ 快速接入成功 — {evt.Label}", StatusLevel.Success);
                RefreshInstanceTabs();
                RefreshSessionList();
            }
            else
            {
                PushStatus($"✕ 快速接入失败：{evt.ErrorMessage}", StatusLevel.Error);
            }
        });
    }

    // ══════════════════════════════════════════════════════════════════════
    // 工具栏操作
    // ══════════════════════════════════════════════════════════════════════

    private async void BtnAbort_Click(object sender, RoutedEventArgs e)
    {
        // Needs a run id from a started event. The button is disabled during the call and
        // re-enabled in finally through the dispatcher, because ConfigureAwait(false) may leave
        // the continuation off the UI thread. A failed abort is only logged, and an unknown
        // instance sends nothing.
        if (_activeRunId == null) return;
        BtnAbort.IsEnabled = false;
        try
        {
            var conn = MultiOcManager.Instance.Get(_activeInstanceId);
            if (conn != null)
            {
                var frame = new JsonObject { ["runId"] = _activeRunId };
                if (conn.IsPrimary)
                    await OCWebSocketTransport.Instance.CallAsync("chat.abort", frame).ConfigureAwait(false);
                else if (conn.Transport != null)
                    await conn.Transport.CallAsync("chat.abort", frame).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag, $"abort 失败: {ex.Message}");
        }
        finally
        {
            await Dispatcher.InvokeAsync(() => BtnAbort.IsEnabled = true);
        }
    }

    /// <summary>
    /// Shows the quick-connect dialog modally and, if it is confirmed with a request, runs
    /// QuickConnectAsync under a 30 second token. The result is applied on the dispatcher: success
    /// refreshes the lists and selects the new instance, while failure logs an error line and shows
    /// a message box listing checks to try.
    /// </summary>
    private async void BtnQuickConnect_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OcQuickConnectDialog(owner: this);
        if (dialog.ShowDialog() == true && dialog.ResultRequest != null)
        {
            PushStatus($"⌛ 快速接入中… → {dialog.ResultRequest.WsUrl}", StatusLevel.Info);
            SetStatusLogExpanded(true);  // 自动展开日志面板

            // 30s 总超时
            var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            var result = await OcQuickConnectService.Instance
                .QuickConnectAsync(dialog.ResultRequest, timeoutCts.Token)
                .ConfigureAwait(false);

            // 回调固定在 UI 线程，捕获结果引用
            var capturedResult = result;
            await Dispatcher.InvokeAsync(() =>
            {
                if (capturedResult.Success)
                {
                    RefreshInstanceTabs();
                    RefreshSessionList();
                    // SelectInstance runs after the refresh so the new tab already exists and gets
                    // highlighted. A null InstanceId leaves the current instance active.
                    if (capturedResult.InstanceId != null) SelectInstance(capturedResult.InstanceId);
                    PushStatus($"✓ 快速接入成功 — {capturedResult.Label}", StatusLevel.Success);
                }
                else
                {
                    PushStatus($"✕ 快速接入失败：{capturedResult.ErrorMessage}", StatusLevel.Error);
                    MessageBox.Show(this,
                        $"接入失败：{capturedResult.ErrorMessage}\n\n排查建议：\n" +
                        "1. 确认 OC 已启动且端口（默认 18789）可达\n" +
                        "2. 检查 Token 是否为 operator.admin 权限\n" +
                        "3. 确认 OC 绑定地址为 0.0.0.0（非 127.0.0.1）",
                        "快速接入失败",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
        }
    }

    /// <summary>
    /// Opens the instance dialog with no existing config. After confirmation, saving, connecting
    /// and refreshing the UI run on the thread pool, so the handler returns without waiting for the
    /// network.
    /// </summary>
    private void BtnAddInstance_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OcRemoteInstanceDialog(null, this, null);
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            var cfg = dialog.Result;
            _ = Task.Run(async () =>
            {
                try
                {
                    // Saves by id: any stored instance with the same InstanceId is removed and the
                    // new config appended, so saving twice with one id leaves one entry. Missing
                    // SpryClawX or OcInstances objects are created first.
                    await ConfigurationManager.Instance.UpdateAsync(c =>
                    {
                        if (c.SpryClawX == null) c.SpryClawX = new SpryClaw.Config.SpryClawXConfig();
                        c.SpryClawX.OcInstances ??= new System.Collections.Generic.List<OcInstanceConfig>();
                        c.SpryClawX.OcInstances.RemoveAll(i => i.InstanceId == cfg.InstanceId);
                        c.SpryClawX.OcInstances.Add(cfg);
                    }).ConfigureAwait(false);

                    // The connection is created only after the save succeeds. If saving throws, no
                    // connection is made and the error box is shown instead.
                    await MultiOcManager.Instance.GetOrCreateAsync(cfg).ConfigureAwait(false);

                    await Dispatcher.InvokeAsync(() =>
                    {
                        RefreshInstanceTabs();
                        RefreshSessionList();
                        SelectInstance(cfg.InstanceId);
                        PushStatus($"✓ 实例已添加：{cfg.Label} → {cfg.WsUrl}", StatusLevel.Success);
                    });
                }
                catch (Exception ex)
                {
                    SpryLogger.Instance.Error(Tag, "添加实例失败", ex);
                    await Dispatcher.InvokeAsync(() =>
                        MessageBox.Show(this, $"添加实例失败：{ex.Message}", "错误",
                            MessageBoxButton.OK, MessageBoxImage.Error));
                }
            });
        }
    }

    // ── 节点导入 ─────────────────────────────────────────────────────────
    private void BtnImportProbe_Click(object sender, RoutedEventArgs e)
    {
        // Import has two phases. First the file is read and parsed on the UI thread only to read
        // its top-level encrypted flag, and a key is requested if the flag is true. Then
        // ImportAsync runs on the thread pool, with the button disabled until the result comes
        // back.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title             = "选择 BRINOTRO 节点探针文件",
            Filter            = "BRINOTRO 节点文件 (*.brinotro_node)|*.brinotro_node|所有文件 (*.*)|*.*",
            CheckFileExists   = true,
            Multiselect       = false,
        };
        if (dlg.ShowDialog(this) != true) return;

        // 先读取文件头判断是否加密，再决定是否需要密钥输入
        string? decryptKey = null;
        try
        {
            var headerEnv     = JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonObject>(
                System.IO.File.ReadAllText(dlg.FileName, System.Text.Encoding.UTF8));
            // A missing or null encrypted field counts as unencrypted. A non-boolean value makes
            // GetValue throw, and the catch then shows the same read-failure box as for an
            // unreadable or non-JSON file.
            var isEncrypted   = headerEnv?["encrypted"]?.GetValue<bool>() ?? false;

            if (isEncrypted)
            {
                var keyDlg = new ProbeDecryptKeyDialog(this);
                // Cancelling the key prompt or leaving it empty stops here, before ImportAsync is
                // called.
                if (keyDlg.ShowDialog() != true || string.IsNullOrEmpty(keyDlg.ResultKey))
                {
                    PushStatus("导入已取消（未提供解密密钥）", StatusLevel.Info);
                    return;
                }
                decryptKey = keyDlg.ResultKey;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"读取节点文件失败：{ex.Message}",
                "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        BtnImportProbe.IsEnabled = false;
        PushStatus("正在导入节点…", StatusLevel.Info);

        var capturedKey = decryptKey;
        _ = Task.Run(async () =>
        {
            // Passing CancellationToken.None means the import cannot be cancelled from this window
            // once it starts.
            var importResult = await OcProbeImporter.ImportAsync(
                dlg.FileName, capturedKey, CancellationToken.None).ConfigureAwait(false);

            await Dispatcher.InvokeAsync(() =>
            {
                BtnImportProbe.IsEnabled = true;
                if (importResult.Success)
                {
                    RefreshInstanceTabs();
                    RefreshSessionList();
                    if (!string.IsNullOrEmpty(importResult.InstanceId))
                        SelectInstance(importResult.InstanceId);
                    PushStatus($"✓ {importResult.Message}", StatusLevel.Success);

                    // T-SEC：若有缺失参数，提醒用户补全后才能真正使用此节点
                    if (importResult.MissingParams.Count > 0)
                    {
                        // Parameter names are joined with a newline and a bullet, and the first
                        // bullet is already in the message template. For example, A and B appear
                        // as "• A" and "• B" on separate lines. Answering Yes opens the validating
                        // editor for the imported instance.
                        var missing = string.Join("\n• ", importResult.MissingParams);
                        var r = MessageBox.Show(this,
                            $"节点已导入，但以下参数需要手动补全才能建立连接：\n\n• {missing}\n\n是否立即打开编辑对话框补全？",
                            "节点参数不完整",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);
                        if (r == MessageBoxResult.Yes && !string.IsNullOrEmpty(importResult.InstanceId))
                            EditInstanceWithValidation(importResult.InstanceId);
                    }
                }
                else
                {
                    PushStatus($"✗ 导入失败：{importResult.Message}", StatusLevel.Error);
                    MessageBox.Show(this, importResult.Message, "节点导入失败",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
        });
    }

    private void BtnToggleBridgePanel_Click(object sender, RoutedEventArgs e)
        => ToggleBridgePanel(!_bridgePanelVisible);

    private void BtnRefreshAll_Click(object sender, RoutedEventArgs e)
    {
        RefreshInstanceTabs();
        RefreshSessionList();
        UpdateStatusBar("已刷新");
    }

    private void BtnOpenSettings_Click(object sender, RoutedEventArgs e)
        => SettingsWindow.ShowWindow();

    private void BtnOpenCanvas_Click(object sender, RoutedEventArgs e)
        => OcCanvasWindow.OpenWindow();

    private void BtnOpenBranch_Click(object sender, RoutedEventArgs e)
        => OcBranchWindow.OpenAndFocus();

    /// <summary>
    /// Each click creates a new ConnectionSessionWindow owned by this window.
    /// </summary>
    private void BtnOpenSessions_Click(object sender, RoutedEventArgs e)
        => new ConnectionSessionWindow { Owner = this }.Show();

    // ── 新建会话 ──────────────────────────────────────────────────────────
    private void BtnNewSession_Click(object sender, RoutedEventArgs e)
    {
        // The picker returns a session key. Channel and account are recovered from its third
        // colon-separated segment by splitting at the last hyphen. a:b:chat-42 gives channel chat
        // and account 42. a:b:c:d uses only c. A key with fewer than three segments is parsed
        // whole. With no hyphen, or one at the start, the channel is direct and the whole segment
        // is the account.
        var dialog = new OcSessionPickerDialog(_activeInstanceId, owner: this);
        if (dialog.ShowDialog() == true && dialog.SelectedSessionKey != null)
        {
            var key    = dialog.SelectedSessionKey;
            var parts  = key.Split(':');
            var rest   = parts.Length >= 3 ? parts[2] : key;
            var idx    = rest.LastIndexOf('-');
            var ch     = idx > 0 ? rest[..idx] : "direct";
            var acc    = idx > 0 ? rest[(idx+1)..] : rest;

            // SelectSession selects this key even if the sidebar has no row for it.
            // LoadSessionChat then shows history if SessionManager holds the session, and the
            // start hint otherwise.
            var vm = new HubSessionVm
            {
                InstanceId    = _activeInstanceId,
                SessionKey    = key,
                ChannelType   = ch,
                AccountId     = acc,
                DisplayName   = acc,
                DotColor      = HubSessionVm.ChannelBrush(ch),
                IsChannelOnly = true,
            };
            SelectSession(vm);
        }
    }

    private void SessionFilterBox_TextChanged(object sender, TextChangedEventArgs e)
        => RefreshSessionList(SessionFilterBox.Text);

    // ══════════════════════════════════════════════════════════════════════
    // 聊天面板操作
    // ══════════════════════════════════════════════════════════════════════

    private void BtnClearHistory_Click(object sender, RoutedEventArgs e)
    {
        // Clears only the bubbles on screen. SessionManager's history is untouched, so reselecting
        // the session or the next history event brings the messages back.
        if (_selectedSessionKey == null) return;
        var result = MessageBox.Show(this,
            "确认清空本地聊天记录？（不影响 OC 服务端历史）",
            "清空记录", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            BubblePanel.Children.Clear();
            UpdateStatusBar("本地记录已清空");
        }
    }

    /// <summary>
    /// Exports the stored history of the selected session as Markdown, with one heading per
    /// message. Only text blocks are written; thinking blocks are left out, and every role other
    /// than User is labelled AI. Nothing happens if no session is selected or SessionManager does
    /// not hold it.
    /// </summary>
    private void BtnExportChat_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSessionKey == null) return;
        var session = SessionManager.Instance.Get(_selectedSessionKey);
        if (session == null) return;

        var sb = new StringBuilder();
        sb.AppendLine($"# 对话导出 — {_selectedSessionKey}");
        sb.AppendLine($"> 导出时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        foreach (var msg in session.GetHistory())
        {
            string role = msg.Role == OcChatRole.User ? "**用户**" : "**AI**";
            sb.AppendLine($"### {role}");
            // Content that is not an OcContentBlock array is treated as empty, so such a message
            // adds only its heading.
            foreach (var blk in msg.Content as OcContentBlock[] ?? [])
                if (blk.Type == OcContentBlockType.Text && blk.Text != null)
                    sb.AppendLine(blk.Text);
            sb.AppendLine();
        }

        // The suggested name uses at most the first 20 characters of the key. For a 35-character
        // key, that is chat_ plus 20 characters plus .md.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter   = "Markdown 文件 (*.md)|*.md|文本文件 (*.txt)|*.txt",
            FileName = $"chat_{_selectedSessionKey[..Math.Min(20, _selectedSessionKey.Length)]}.md",
            DefaultExt = ".md",
        };
        if (dlg.ShowDialog(this) == true)
        {
            System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            UpdateStatusBar($"已导出到 {dlg.FileName}");
        }
    }

    private void BtnCopySession_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSessionKey == null) return;
        // Copies the raw key, the same value sent as sessionKey in chat frames.
        Clipboard.SetText(_selectedSessionKey);
        UpdateStatusBar($"✓ SessionKey 已复制");
    }

    // ══════════════════════════════════════════════════════════════════════
    // 消息桥接
    // ══════════════════════════════════════════════════════════════════════

    private void ToggleBridgePanel(bool show)
    {
        // Shows or hides the bridge column by setting its width to 260 or 0 and the splitter to 1
        // or 0, and collapses the inner grid and border line to match. Rules and logs are reloaded
        // each time it opens, because relays were not drawn while it was hidden.
        _bridgePanelVisible          = show;
        BridgeColDef.Width           = show ? new GridLength(260) : new GridLength(0);
        BridgeSplitter.Width         = show ? new GridLength(1)   : new GridLength(0);
        BridgePanelGrid.Visibility   = show ? Visibility.Visible  : Visibility.Collapsed;
        BridgeBorderLine.Visibility  = show ? Visibility.Visible  : Visibility.Collapsed;
        BtnToggleBridgePanel.Foreground = show
            ? new SolidColorBrush(Color.FromRgb(0x5C, 0x8E, 0xF0))
            : new SolidColorBrush(Color.FromRgb(0x98, 0x98, 0xB4));
        if (show)
        {
            RefreshBridgeRules();
            RefreshBridgeLogs();
        }
    }

    /// <summary>
    /// Rebuilds the rule list from OcSessionBridge. With no rules it shows a card whose button is
    /// wired to BtnAddBridgeRule_Click, the same dialog path as adding a rule normally.
    /// </summary>
    private void RefreshBridgeRules()
    {
        BridgeRulesPanel.Children.Clear();
        var rules = OcSessionBridge.Instance.GetRules();

        if (rules.Count == 0)
        {
            // ── 空态卡片：引导用户添加第一条规则 ────────────────────
            var emptyCard = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x0E, 0x0E, 0x1C)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x38)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(10, 10, 10, 10),
                Margin          = new Thickness(4, 8, 4, 0),
            };
            var emptyPanel = new StackPanel();
            emptyPanel.Children.Add(new TextBlock
            {
                Text       = "暂无桥接规则",
                Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x60, 0x90)),
                FontSize   = 12,
                FontWeight = FontWeights.SemiBold,
                Margin     = new Thickness(0, 0, 0, 6),
            });
            emptyPanel.Children.Add(new TextBlock
            {
                Text         = "桥接规则可将一个 OC 实例的消息自动转发到另一实例，适用于多服务器备份、跨渠道聚合或测试镜像。",
                Foreground   = new SolidColorBrush(Color.FromRgb(0x48, 0x48, 0x70)),
                FontSize     = 10,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 0, 0, 8),
            });
            var addBtn = new Button
            {
                Content    = "＋ 添加第一条规则",
                Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x38)),
                Foreground = new SolidColorBrush(Color.FromRgb(0x5C, 0x8E, 0xF0)),
                BorderThickness = new Thickness(0),
                Padding    = new Thickness(10, 5, 10, 5),
                FontSize   = 11,
                Cursor     = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            addBtn.Click += BtnAddBridgeRule_Click;
            emptyPanel.Children.Add(addBtn);
            emptyCard.Child = emptyPanel;
            BridgeRulesPanel.Children.Add(emptyCard);
            return;
        }

        foreach (var rule in rules)
        {
            BridgeRulesPanel.Children.Add(BuildBridgeRuleRow(rule));
        }
    }

    /// <summary>
    /// Builds one row per rule. The label is dimmed when the rule is disabled, and the counters
    /// turn red once any error is counted. The checkbox toggles the rule in OcSessionBridge on
    /// every change without rebuilding the row, so the counters keep the values from when the list
    /// was built.
    /// </summary>
    private Border BuildBridgeRuleRow(BridgeRule rule)
    {
        var label = new TextBlock
        {
            Text       = rule.Label,
            FontSize   = 12,
            Foreground = rule.IsEnabled
                ? new SolidColorBrush(Color.FromRgb(0xC0, 0xC0, 0xD8))
                : new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x70)),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var statsLabel = new TextBlock
        {
            Text       = $"↑{rule.RelayedCount} ✕{rule.ErrorCount}",
            FontSize   = 10,
            Foreground = rule.ErrorCount > 0
                ? new SolidColorBrush(Color.FromRgb(0xE8, 0x5C, 0x5C))
                : new SolidColorBrush(Color.FromRgb(0x40, 0x60, 0x40)),
        };

        var chk = new CheckBox
        {
            IsChecked         = rule.IsEnabled,
            VerticalAlignment = VerticalAlignment.Center,
            Margin            = new Thickness(4, 0, 0, 0),
            ToolTip           = "启用 / 禁用此规则",
        };
        chk.Checked   += (_, _) => OcSessionBridge.Instance.ToggleRule(rule.RuleId, true);
        chk.Unchecked += (_, _) => OcSessionBridge.Instance.ToggleRule(rule.RuleId, false);

        var innerPanel = new StackPanel();
        innerPanel.Children.Add(label);
        innerPanel.Children.Add(statsLabel);

        var grid = new DockPanel { Margin = new Thickness(4, 2, 4, 2) };
        // A DockPanel fills the remaining space with its last child. So the checkbox is docked
        // right and added first, and the label stack added last takes the rest.
        DockPanel.SetDock(chk, Dock.Right);
        grid.Children.Add(chk);
        grid.Children.Add(innerPanel);

        return new Border
        {
            Child           = grid,
            Padding         = new Thickness(8, 6, 8, 6),
            Background      = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x28)),
            Margin          = new Thickness(0, 1, 0, 0),
            CornerRadius    = new CornerRadius(3),
        };
    }

    /// <summary>
    /// Loads at most 100 recent entries. Because AppendBridgeLog inserts each one at the top, the
    /// last entry taken ends up first on screen.
    /// </summary>
    private void RefreshBridgeLogs()
    {
        BridgeLogPanel.Children.Clear();
        var logs = OcSessionBridge.Instance.GetRecentLogs();
        foreach (var log in logs.Take(100))
            AppendBridgeLog(log);
    }

    /// <summary>
    /// Adds one relay line at the top, with icon and colour chosen by success. It then trims from
    /// the bottom so at most 150 lines remain: a 151st line removes the bottom one.
    /// </summary>
    private void AppendBridgeLog(BridgeRelayLog log)
    {
        string icon    = log.Success ? "↗" : "✕";
        var    iconBrush = log.Success
            ? new SolidColorBrush(Color.FromRgb(0x40, 0x80, 0x40))
            : new SolidColorBrush(Color.FromRgb(0xE8, 0x5C, 0x5C));

        var txt = new TextBlock
        {
            Foreground  = iconBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin      = new Thickness(0, 1, 0, 0),
            FontSize    = 10,
        };
        txt.Inlines.Add(new Run($"{icon} [{log.RuleLabel}] ") { Foreground = iconBrush });
        txt.Inlines.Add(new Run(log.MessagePreview) { Foreground = new SolidColorBrush(Color.FromRgb(0x70, 0x70, 0xA0)) });

        BridgeLogPanel.Children.Insert(0, txt);

        while (BridgeLogPanel.Children.Count > 150)
            BridgeLogPanel.Children.RemoveAt(BridgeLogPanel.Children.Count - 1);
    }

    /// <summary>
    /// AddRule explains a refusal through its out reason, which is shown as a warning. The list is
    /// rebuilt only when the rule is accepted.
    /// </summary>
    private void BtnAddBridgeRule_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OcBridgeRuleDialog(owner: this);
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            if (OcSessionBridge.Instance.AddRule(dialog.Result, out var reason))
                RefreshBridgeRules();
            else
                MessageBox.Show(this, reason, "规则无效", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Clears only the lines on screen. OcSessionBridge's recent log is reloaded the next time the
    /// panel opens.
    /// </summary>
    private void BtnClearBridgeLogs_Click(object sender, RoutedEventArgs e)
        => BridgeLogPanel.Children.Clear();

    // ══════════════════════════════════════════════════════════════════════
    // UI 构建工具方法
    // ══════════════════════════════════════════════════════════════════════

    private Border BuildUserBubble(string text) =>
        BuildColoredBubble(text, HexUserBg, HexUserFg, isUser: true);

    /// <summary>
    /// Each helper only picks a colour pair and a side. User bubbles are indented from the left,
    /// and every other kind from the right.
    /// </summary>
    private Border BuildErrorBubble(string text) =>
        BuildColoredBubble(text, HexErrBg, HexErrFg, isUser: false);

    private Border BuildSystemBubble(string text) =>
        BuildColoredBubble(text, HexSysBg, HexSysFg, isUser: false);

    /// <summary>
    /// A phase bubble shows the raw phase string after a gear sign.
    /// </summary>
    private Border BuildPhaseBubble(string phase) =>
        BuildColoredBubble($"⚙ {phase}", HexPhaseBg, HexPhaseFg, isUser: false);

    /// <summary>
    /// Puts the text in a borderless read-only TextBox so it can be selected and copied. The
    /// 60-unit margin sits on the left for user bubbles and on the right for all others, which
    /// separates the two sides of the conversation. The background falls back to transparent if the
    /// hex does not convert to a Brush.
    /// </summary>
    private static Border BuildColoredBubble(string text, string bgHex, string fgHex,
        bool isUser)
    {
        var bg = new BrushConverter().ConvertFrom(bgHex) as Brush
                 ?? System.Windows.Media.Brushes.Transparent;
        var tb = new TextBox
        {
            Text         = text,
            IsReadOnly   = true,
            TextWrapping = TextWrapping.Wrap,
            Background   = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground   = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fgHex)!),
            FontSize     = 13,
            Padding      = new Thickness(0),
            Cursor       = System.Windows.Input.Cursors.IBeam,
            SelectionBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3A, 0x6A, 0xAA)),
        };
        return new Border
        {
            Child           = tb,
            Background      = bg,
            Padding         = new Thickness(10, 7, 10, 7),
            Margin          = isUser
                ? new Thickness(60, 4, 0, 4)
                : new Thickness(0, 4, 60, 4),
            CornerRadius    = new CornerRadius(6),
        };
    }

    /// <summary>
    /// Builds the bubble that streaming grows. The TextBox is stored in the border's Tag, which is
    /// how AppendDeltaToStreamingBubble finds it. The out Run is built from the same initial text
    /// and handed back to the caller.
    /// </summary>
    private Border BuildAiBubble(string initial, bool streaming,
        out Run contentRun)
    {
        contentRun = new Run(initial);
        var tb = new TextBox
        {
            Text         = initial,
            IsReadOnly   = true,
            TextWrapping = TextWrapping.Wrap,
            Background   = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground   = new SolidColorBrush((Color)ColorConverter.ConvertFromString(HexAiFg)!),
            FontSize     = 13,
            Padding      = new Thickness(0),
            Cursor       = System.Windows.Input.Cursors.IBeam,
            SelectionBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3A, 0x6A, 0xAA)),
        };
        var bg2 = new BrushConverter().ConvertFrom(HexAiBg) as Brush
                  ?? System.Windows.Media.Brushes.Transparent;
        var border = new Border
        {
            Child           = tb,
            Background      = bg2,
            Padding         = new Thickness(10, 7, 10, 7),
            Margin          = new Thickness(0, 4, 60, 4),
            CornerRadius    = new CornerRadius(6),
            Tag             = tb,
        };
        return border;
    }

    /// <summary>
    /// Flattens content blocks into one string with no separator: text blocks as they are, thinking
    /// blocks behind a fixed prefix, other block types dropped. Text A, thinking B and text C give
    /// A[思考] BC. User messages get the user colours; every other role gets the AI colours.
    /// </summary>
    private Border BuildMessageBubble(OcRawMessage msg)
    {
        var sb = new StringBuilder();
        foreach (var block in msg.Content as OcContentBlock[] ?? [])
        {
            if (block.Type == OcContentBlockType.Text && block.Text != null)
                sb.Append(block.Text);
            else if (block.Type == OcContentBlockType.Thinking && block.Thinking != null)
                sb.Append($"[思考] {block.Thinking}");
        }

        bool isUser = msg.Role == OcChatRole.User;
        return isUser
            ? BuildUserBubble(sb.ToString())
            : BuildColoredBubble(sb.ToString(), HexAiBg, HexAiFg, isUser: false);
    }

    /// <summary>
    /// Finds the TextBox through the Tag set in BuildAiBubble and leaves any other bubble, or none,
    /// untouched. Each chunk rebuilds the whole Text string, so the cost grows with the length of
    /// the reply.
    /// </summary>
    private void AppendDeltaToStreamingBubble(string chunk)
    {
        var tb = (_streamingBubble?.Tag as TextBox);
        if (tb != null)
        {
            tb.Text += chunk;
        }
    }

    // ── 面板切换 ───────────────────────────────────────────────────────────

    private void ShowChatPanel(bool show)
    {
        // The welcome and chat panels are always opposite, so exactly one is visible.
        WelcomePanel.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        ChatPanel.Visibility    = show ? Visibility.Visible   : Visibility.Collapsed;
    }

    /// <summary>
    /// UpdateLayout measures bubbles that were just added, so ScrollToEnd uses the new extent
    /// rather than the one from before the add.
    /// </summary>
    private void ScrollBubblesToEnd()
    {
        BubbleScroller.UpdateLayout();
        BubbleScroller.ScrollToEnd();
    }

    // ── 状态栏 ────────────────────────────────────────────────────────────

    private enum StatusLevel { Info, Warn, Error, Success, Debug }

    /// <summary>
    /// Can be called from any thread: off the UI thread it re-posts itself to the dispatcher and
    /// returns. On the UI thread it updates the one-line bar, inserts a timestamped row at the top
    /// of the log, trims the log to MaxStatusLogEntries, and opens the log for Warn and Error if it
    /// is closed.
    /// </summary>
    private void PushStatus(string text, StatusLevel level = StatusLevel.Info)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.InvokeAsync(() => PushStatus(text, level));
            return;
        }

        var ts    = DateTime.Now;
        var stamp = ts.ToString("HH:mm:ss");

        // 更新底栏最新一行
        StatusBarText.Text      = text;
        StatusBarTimestamp.Text = stamp;
        StatusLevelDot.Fill     = LevelDotBrush(level);
        StatusBarText.Foreground = LevelTextBrush(level);

        // 添加日志列表条目
        var entry = BuildStatusLogEntry(stamp, level, text);
        StatusLogEntries.Children.Insert(0, entry);  // 最新在顶部
        _statusLogCount++;

        // 超限时移除最旧条目
        while (StatusLogEntries.Children.Count > MaxStatusLogEntries)
            StatusLogEntries.Children.RemoveAt(StatusLogEntries.Children.Count - 1);

        StatusLogCountText.Text = $"共 {_statusLogCount} 条  (最多显示 {MaxStatusLogEntries})";

        // 警告/错误时自动展开（不打扰正常操作）
        if (level is StatusLevel.Warn or StatusLevel.Error && !_statusLogExpanded)
            SetStatusLogExpanded(true);
    }

    /// <summary>
    /// Builds a log row with three columns. Fixed widths of 60 and 36 in a monospace font keep the
    /// timestamps and four-character level labels aligned, and the message wraps in the space left.
    /// Info falls through to the default arm.
    /// </summary>
    private UIElement BuildStatusLogEntry(string stamp, StatusLevel level, string text)
    {
        var (levelLabel, levelColor) = level switch
        {
            StatusLevel.Error   => ("ERR ", Color.FromRgb(0xE8, 0x5C, 0x5C)),
            StatusLevel.Warn    => ("WARN", Color.FromRgb(0xE8, 0xA8, 0x27)),
            StatusLevel.Success => (" OK ", Color.FromRgb(0x5C, 0xE6, 0x92)),
            StatusLevel.Debug   => ("DBG ", Color.FromRgb(0x38, 0x38, 0x60)),
            _                   => ("INFO", Color.FromRgb(0x50, 0x58, 0x90)),
        };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(0, 0, 0, 1),
        };

        // 时间戳
        row.Children.Add(new TextBlock
        {
            Text       = stamp,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize   = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x58)),
            Width      = 60,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // 级别标签
        row.Children.Add(new TextBlock
        {
            Text       = levelLabel,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize   = 10,
            Foreground = new SolidColorBrush(levelColor),
            Width      = 36,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // 消息文本
        row.Children.Add(new TextBlock
        {
            Text            = text,
            FontSize        = 10,
            Foreground      = new SolidColorBrush(Color.FromRgb(0x60, 0x68, 0xA0)),
            TextWrapping    = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });

        return row;
    }

    /// <summary>
    /// The dot and text colours differ slightly for each level. For Info, both use the default arm.
    /// </summary>
    private static Brush LevelDotBrush(StatusLevel level) => new SolidColorBrush(level switch
    {
        StatusLevel.Error   => Color.FromRgb(0xE8, 0x5C, 0x5C),
        StatusLevel.Warn    => Color.FromRgb(0xE8, 0xA8, 0x27),
        StatusLevel.Success => Color.FromRgb(0x5C, 0xE6, 0x92),
        StatusLevel.Debug   => Color.FromRgb(0x28, 0x28, 0x50),
        _                   => Color.FromRgb(0x40, 0x50, 0x80),
    });

    private static Brush LevelTextBrush(StatusLevel level) => new SolidColorBrush(level switch
    {
        StatusLevel.Error   => Color.FromRgb(0xE8, 0x5C, 0x5C),
        StatusLevel.Warn    => Color.FromRgb(0xD8, 0x98, 0x20),
        StatusLevel.Success => Color.FromRgb(0x5C, 0xD6, 0x82),
        StatusLevel.Debug   => Color.FromRgb(0x38, 0x38, 0x60),
        _                   => Color.FromRgb(0x60, 0x68, 0xA0),
    });

    // 日志面板展开/收起
    private void SetStatusLogExpanded(bool expand)
    {
        // When expanded, the log row takes star height and shares the leftover space. When
        // collapsed, it gets zero height and the panel is collapsed as well.
        _statusLogExpanded = expand;
        LogPanelRow.Height       = expand ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        StatusLogPanel.Visibility = expand ? Visibility.Visible : Visibility.Collapsed;
        StatusLogToggleIcon.Text  = expand ? "▼" : "▲";
    }

    private void BtnToggleStatusLog_Click(object sender, RoutedEventArgs e)
        => SetStatusLogExpanded(!_statusLogExpanded);

    /// <summary>
    /// Resets both the rows and the running count. The count text stays blank until the next push
    /// writes it again.
    /// </summary>
    private void BtnClearStatusLog_Click(object sender, RoutedEventArgs e)
    {
        StatusLogEntries.Children.Clear();
        _statusLogCount         = 0;
        StatusLogCountText.Text = "";
    }

    // 保留旧 API 兼容（内部调用 PushStatus）
    private void UpdateStatusBar(string text, bool isError = false)
        => PushStatus(text, isError ? StatusLevel.Error : StatusLevel.Info);

    // SetStatus 与内部调用保持兼容
    private void SetStatus(string text, bool isError = false)
        => PushStatus(text, isError ? StatusLevel.Error : StatusLevel.Info);

    // ══════════════════════════════════════════════════════════════════════
    // 辅助
    // ══════════════════════════════════════════════════════════════════════

    private static OcConnectionStatus GetInstanceConnectionStatus(string instanceId)
        => MultiOcManager.Instance.Get(instanceId)?.Status ?? OcConnectionStatus.Disconnected;

    /// <summary>
    /// A connected instance shows the session count. Any other status, Connecting included, shows
    /// the not-connected text.
    /// </summary>
    private void UpdateConnSummary(OcConnectionStatus status, int sessionCount)
    {
        bool connected = status == OcConnectionStatus.Connected;
        ConnDot.Fill = connected
            ? new SolidColorBrush(Color.FromRgb(0x5C, 0xE6, 0x92))
            : new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x60));
        ConnSummaryText.Text = connected
            ? $"{sessionCount} 个会话"
            : "未连接";
    }

    // ── 右键菜单（实例标签）────────────────────────────────────────────────────

    /// <summary>为实例标签按钮附加右键菜单（编辑/重连/复制URL/移除）。</summary>
    private void AttachInstanceTabContextMenu(Button btn, string instanceId)
    {
        // A new menu is built with each tab. The remove item is added only when the connection
        // exists at build time and is not primary; RemoveInstance checks both again before acting.
        var ctx = new ContextMenu();

        var editItem = new MenuItem { Header = "✎  编辑配置…" };
        editItem.Click += (_, _) => OpenEditInstanceDialog(instanceId);
        ctx.Items.Add(editItem);

        var reconnItem = new MenuItem { Header = "↺  重新连接" };
        reconnItem.Click += (_, _) => StartReconnectWithLog(instanceId);
        ctx.Items.Add(reconnItem);

        var copyItem = new MenuItem { Header = "⎘  复制 WebSocket 地址" };
        copyItem.Click += (_, _) =>
        {
            // An unknown instance gives an empty string. Nothing is copied, but the status line
            // still reports the copy.
            var url = MultiOcManager.Instance.Get(instanceId)?.Config.WsUrl ?? "";
            if (!string.IsNullOrEmpty(url)) Clipboard.SetText(url);
            UpdateStatusBar($"✓ 已复制：{url}");
        };
        ctx.Items.Add(copyItem);

        var conn = MultiOcManager.Instance.Get(instanceId);
        if (conn != null && !conn.IsPrimary)
        {
            ctx.Items.Add(new Separator());
            var removeItem = new MenuItem
            {
                Header     = "✕  移除实例",
                Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0x5C, 0x5C)),
            };
            removeItem.Click += (_, _) => RemoveInstance(instanceId);
            ctx.Items.Add(removeItem);
        }

        btn.ContextMenu = ctx;
    }

    /// <summary>打开编辑实例配置对话框，保存后写入配置并重新连接。</summary>
    private void OpenEditInstanceDialog(string instanceId)
    {
        // Edits an existing instance and does nothing for an unknown id. After the dialog, the
        // stored config is replaced in place by id or appended, then the instance is reconnected,
        // all on the thread pool. A failure in either step is logged and shown in a box.
        var conn = MultiOcManager.Instance.Get(instanceId);
        if (conn == null) return;

        var dialog = new OcRemoteInstanceDialog(conn.Config, this, null);
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            var cfg = dialog.Result;
            _ = Task.Run(async () =>
            {
                try
                {
                    await ConfigurationManager.Instance.UpdateAsync(c =>
                    {
                        // With no stored instance list, the saved config is left as it is, but the
                        // reconnect below still runs.
                        if (c.SpryClawX?.OcInstances == null) return;
                        var idx = c.SpryClawX.OcInstances.FindIndex(i => i.InstanceId == cfg.InstanceId);
                        if (idx >= 0) c.SpryClawX.OcInstances[idx] = cfg;
                        else          c.SpryClawX.OcInstances.Add(cfg);
                    }).ConfigureAwait(false);

                    await MultiOcManager.Instance.ReconnectAsync(
                        cfg.InstanceId, CancellationToken.None);

                    await Dispatcher.InvokeAsync(() =>
                    {
                        RefreshInstanceTabs();
                        UpdateStatusBar($"✓ 实例配置已更新：{cfg.Label}");
                    });
                }
                catch (Exception ex)
                {
                    SpryLogger.Instance.Error(Tag, "更新实例配置失败", ex);
                    await Dispatcher.InvokeAsync(() =>
                        MessageBox.Show(this, $"更新配置失败：{ex.Message}", "错误",
                            MessageBoxButton.OK, MessageBoxImage.Error));
                }
            });
        }
    }

    /// <summary>
    /// 打开实例编辑对话框，并对空缺/非法参数给出明确提示（强制校验）。
    /// 连接断开时：仍然打开对话框，用户可以先保存修复配置。
    /// </summary>
    internal void EditInstanceWithValidation(string instanceId)
    {
        // Takes the config from the live connection first and falls back to the saved config, so
        // an instance that MultiOcManager does not hold can still be edited. The validator's
        // report is passed to the dialog along with the config.
        var cfg = MultiOcManager.Instance.Get(instanceId)?.Config
                  ?? ConfigurationManager.Instance.Current?.SpryClawX?.OcInstances
                      ?.FirstOrDefault(i => i.InstanceId == instanceId);

        if (cfg == null)
        {
            PushStatus($"找不到实例 {instanceId}，请先在「Remote OC」设置页添加", StatusLevel.Error);
            return;
        }

        var report = OcInstanceValidator.Validate(cfg);
        var dialog = new OcRemoteInstanceDialog(cfg, this, report);
        if (dialog.ShowDialog() == true && dialog.Result != null)
        {
            var updated = dialog.Result;
            _ = Task.Run(async () =>
            {
                try
                {
                    // Uses the same remove-then-add save as adding an instance, then calls
                    // UpdateConfigAsync instead of reconnecting. SelectInstance runs afterwards so
                    // the edited instance becomes active.
                    await ConfigurationManager.Instance.UpdateAsync(c =>
                    {
                        c.SpryClawX.OcInstances ??= new System.Collections.Generic.List<OcInstanceConfig>();
                        c.SpryClawX.OcInstances.RemoveAll(i => i.InstanceId == updated.InstanceId);
                        c.SpryClawX.OcInstances.Add(updated);
                    }).ConfigureAwait(false);

                    await MultiOcManager.Instance.UpdateConfigAsync(
                        updated.InstanceId, updated).ConfigureAwait(false);

                    await Dispatcher.InvokeAsync(() =>
                    {
                        RefreshInstanceTabs();
                        SelectInstance(updated.InstanceId);
                        PushStatus($"✓ 实例「{updated.Label}」已更新并重新连接", StatusLevel.Success);
                    });
                }
                catch (Exception ex)
                {
                    SpryLogger.Instance.Error(Tag, "更新实例失败", ex);
                    await Dispatcher.InvokeAsync(() =>
                        MessageBox.Show(this, $"更新失败：{ex.Message}", "错误",
                            MessageBoxButton.OK, MessageBoxImage.Error));
                }
            });
        }
    }

    /// <summary>移除指定实例（断开连接 + 从配置删除）。</summary>
    private void RemoveInstance(string instanceId)
    {
        // The primary instance cannot be removed, matching the menu, which has no remove item for
        // it. After confirmation, the connection is removed before the config entry, off the UI
        // thread.
        var conn = MultiOcManager.Instance.Get(instanceId);
        if (conn == null || conn.IsPrimary) return;

        var label = conn.Config.Label;
        var answer = MessageBox.Show(this,
            $"确认移除实例「{label}」？\n此操作不可撤销，配置将从 config.json 删除。",
            "移除实例",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;

        _ = Task.Run(async () =>
        {
            try
            {
                await MultiOcManager.Instance.RemoveAsync(instanceId).ConfigureAwait(false);
                await ConfigurationManager.Instance.UpdateAsync(c =>
                    c.SpryClawX?.OcInstances?.RemoveAll(i => i.InstanceId == instanceId));

                await Dispatcher.InvokeAsync(() =>
                {
                    // 如果当前正在查看该实例，切回主实例
                    if (_activeInstanceId == instanceId)
                    {
                        // The switch back to primary sets the fields directly instead of calling
                        // SelectInstance, so no HubActiveInstanceChangedEvent is published for it.
                        _activeInstanceId   = "primary";
                        _selectedSessionKey = null;
                        ShowChatPanel(false);
                    }
                    RefreshInstanceTabs();
                    RefreshSessionList();
                    UpdateStatusBar($"✓ 实例已移除：{label}");
                });
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, "移除实例失败", ex);
                await Dispatcher.InvokeAsync(() =>
                    MessageBox.Show(this, $"移除失败：{ex.Message}", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error));
            }
        });
    }

    // ── 断连覆盖层交互（编辑 + 重连）──────────────────────────────────────

    private void BtnEditInstanceFromOverlay_Click(object sender, RoutedEventArgs e)
        => OpenEditInstanceDialog(_activeInstanceId);

    private void BtnReconnectInstance_Click(object sender, RoutedEventArgs e)
        => StartReconnectWithLog(_activeInstanceId);

    // ── 实时重连叙事日志 ──────────────────────────────────────────────

    private void StartReconnectWithLog(string instanceId)
    {
        // 先显示日志区
        ReconnectLogBorder.Visibility = Visibility.Visible;
        // Clears the overlay's log and marks it as connecting, then runs the reconnect on the
        // thread pool and adds a step line to the log at each stage. The reconnect button stays
        // disabled until one of the outcome branches below re-enables it.
        ReconnectLogPanel.Children.Clear();
        BtnReconnectInstance.IsEnabled = false;
        ReconnectStatusIcon.Text       = "↺";
        ReconnectStatusIcon.Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xA8, 0x27));
        DisconnectedText.Text          = "连接中…";
        DisconnectedText.Foreground    = new SolidColorBrush(Color.FromRgb(0xE8, 0xA8, 0x27));

        var instanceLabel = MultiOcManager.Instance.Get(instanceId)?.Config.Label ?? instanceId;
        PushStatus($"⌛ 正在重连 {instanceLabel}…", StatusLevel.Info);
        SetStatusLogExpanded(true);

        // 叙事第一步
        AppendReconnectLog("→", "初始化重连请求…", "#6060A0");

        _ = Task.Run(async () =>
        {
            try
            {
                var conn  = MultiOcManager.Instance.Get(instanceId);
                if (conn == null)
                {
                    await Dispatcher.InvokeAsync(() => AppendReconnectLog("✕", "实例不存在，请重新添加", "#E85C5C"));
                    return;
                }

                var cfg = conn.Config;

                // ActiveTunneled：叙事 SSH 隧道步骤
                if (cfg.ConnectionMode == OcConnectionMode.ActiveTunneled && cfg.SshConfig != null)
                {
                    // The SSH line is logged only in tunnelled mode with SSH settings present. It
                    // is only a log line; this method makes no tunnel call itself.
                    await Dispatcher.InvokeAsync(() =>
                        AppendReconnectLog("⌛", $"建立 SSH 隧道 → {cfg.SshConfig.SshHost}:{cfg.SshConfig.SshPort}", "#9898B4"));
                }

                await Dispatcher.InvokeAsync(() =>
                    AppendReconnectLog("⌛", $"TCP 探测 → {cfg.WsUrl}", "#9898B4"));

                // A single 45 second token limits both the reconnect call and the polling below.
                // When it fires, the OperationCanceledException branch reports the timeout.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
                await MultiOcManager.Instance.ReconnectAsync(instanceId, cts.Token).ConfigureAwait(false);

                // 等待握手（最多额外 15s）
                OcConnectionStatus? finalStatus = null;
                // Polls the status every 500 ms, up to 30 times (about 15 seconds), and stops
                // early on Connected or Error. If neither is seen, finalStatus keeps the last
                // polled value and the code below reports a timeout.
                for (int i = 0; i < 30; i++)
                {
                    await Task.Delay(500, cts.Token).ConfigureAwait(false);
                    finalStatus = MultiOcManager.Instance.Get(instanceId)?.Status;
                    if (finalStatus == OcConnectionStatus.Connected) break;
                    if (finalStatus == OcConnectionStatus.Error)     break;
                }

                if (finalStatus == OcConnectionStatus.Connected)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        AppendReconnectLog("✓", "WebSocket 握手成功，连接建立", "#5CE692");
                        AppendReconnectLog("✓", "OC 实例已就绪", "#5CE692");
                        PushStatus($"✓ {MultiOcManager.Instance.Get(instanceId)?.Config.Label ?? instanceId} — 重连成功",
                            StatusLevel.Success);
                        ReconnectStatusIcon.Text        = "✓";
                        ReconnectStatusIcon.Foreground  = new SolidColorBrush(Color.FromRgb(0x5C, 0xE6, 0x92));
                        DisconnectedText.Text           = "已连接";
                        DisconnectedText.Foreground     = new SolidColorBrush(Color.FromRgb(0x5C, 0xE6, 0x92));
                        BtnReconnectInstance.IsEnabled  = true;
                    });
                    // 1.8s 后隐藏覆盖层，让日志可读
                    _ = Task.Delay(1800).ContinueWith(_ => Dispatcher.InvokeAsync(() =>
                    {
                        // Runs 1.8 seconds after success. The overlay and log are hidden only if
                        // the instance is still connected then, so a drop in between leaves them
                        // visible.
                        if (MultiOcManager.Instance.Get(instanceId)?.Status == OcConnectionStatus.Connected)
                        {
                            DisconnectedOverlay.Visibility = Visibility.Collapsed;
                            ReconnectLogBorder.Visibility  = Visibility.Collapsed;
                        }
                    }));
                }
                else
                {
                    var errMsg = finalStatus == OcConnectionStatus.Error
                        ? "连接失败（Token 错误、OC 未运行或端口不可达）"
                        : "连接超时（实例未响应）";
                    await Dispatcher.InvokeAsync(() =>
                    {
                        AppendReconnectLog("✕", errMsg, "#E85C5C");
                        AppendReconnectLog("→", "请检查：OC 是否运行、防火墙、Token、绑定地址（0.0.0.0）", "#806060");
                        PushStatus($"✕ {MultiOcManager.Instance.Get(instanceId)?.Config.Label ?? instanceId} — 重连失败：{errMsg}",
                            StatusLevel.Error);
                        ReconnectStatusIcon.Text        = "⚠";
                        ReconnectStatusIcon.Foreground  = new SolidColorBrush(Color.FromRgb(0xE8, 0x5C, 0x5C));
                        DisconnectedText.Text           = "连接失败";
                        DisconnectedText.Foreground     = new SolidColorBrush(Color.FromRgb(0xE8, 0x5C, 0x5C));
                        BtnReconnectInstance.IsEnabled  = true;
                    });
                }
            }
            catch (OperationCanceledException)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    AppendReconnectLog("✕", "重连超时（45s）", "#E85C5C");
                    BtnReconnectInstance.IsEnabled = true;
                });
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag, $"重连异常: {ex.Message}");
                await Dispatcher.InvokeAsync(() =>
                {
                    AppendReconnectLog("✕", $"重连异常：{ex.Message}", "#E85C5C");
                    BtnReconnectInstance.IsEnabled = true;
                });
            }
        });
    }

    private void AppendReconnectLog(string icon, string message, string colorHex)
    {
        // Parses the hex colour once and uses it for both the icon and the message. Rows are
        // appended at the bottom, in the order of the steps.
        var color = (Color)ColorConverter.ConvertFromString(colorHex)!;
        var row   = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin      = new Thickness(0, 1, 0, 1),
        };
        row.Children.Add(new TextBlock
        {
            Text       = icon,
            FontSize   = 10,
            Foreground = new SolidColorBrush(color),
            Width      = 14,
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(new TextBlock
        {
            Text            = message,
            FontSize        = 10,
            Foreground      = new SolidColorBrush(color),
            TextWrapping    = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        ReconnectLogPanel.Children.Add(row);
    }

    // ══════════════════════════════════════════════════════════════════════
    // 桥接规则列表 — "?" 帮助弹窗
    // ══════════════════════════════════════════════════════════════════════

    private void BtnBridgeHelp_Click(object sender, RoutedEventArgs e)
    {
        // Fixed help text, joined with newlines and shown in a modal box owned by this window.
        var lines = new[]
        {
            "【消息桥接 — 功能说明】",
            "",
            "桥接规则可将某个 OC 实例接收到的会话消息，自动中继转发到另一实例（或同一实例的指定会话），实现多实例协作、消息备份或跨渠道聚合。",
            "",
            "▸ 使用场景",
            "  · 多服务器负载分流：将 A 服务器的对话同步到 B 服务器备份",
            "  · 跨渠道聚合：将 Telegram 用户的消息同步到 Discord 管理端",
            "  · 测试镜像：将生产实例消息实时复制到测试实例",
            "",
            "▸ 配置步骤",
            "  1. 点击「＋ 规则」打开添加规则对话框",
            "  2. 选择来源实例（空 = 所有实例）",
            "  3. 设置 SessionKey 正则过滤（空 = 匹配所有会话）",
            "  4. 选择目标实例",
            "  5. 设置桥接方向：单向 → 或双向 ↔",
            "  6. 选择内容转换选项后保存",
            "",
            "▸ 中继日志",
            "  下方「中继日志」实时显示每条被转发的消息预览及成功/失败状态，「↑N」= 已转发次数，「✕N」= 失败次数。",
        };
        MessageBox.Show(this, string.Join("\n", lines), "消息桥接 — 使用说明",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
