/*
 * Fills the canvas window's detail panel for the selected node and handles that panel's action
 * buttons, plus the zoom, reset and refresh toolbar buttons. ShowNodeDetail picks one of four
 * field groups from the node type and fills labels, colours and button states from the node's
 * accessors and state. It also sets buttons from the gateway status in AppState. The click
 * handlers act on the shared _selectedNode field and return early when it is missing or of the
 * wrong type. Long operations are handed to Task.Run without being awaited, so the handlers return
 * at once and leave only a status-bar message.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRINOTRO.TrayTool.App;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.SpryClaw.Channel;
using BRINOTRO.TrayTool.SpryClaw.Hub;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.UI.Canvas;
using WpfButton     = System.Windows.Controls.Button;
using WpfTextBlock  = System.Windows.Controls.TextBlock;
using WpfMouseButtonEventArgs  = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseWheelEventArgs   = System.Windows.Input.MouseWheelEventArgs;
using WpfMouseEventArgs        = System.Windows.Input.MouseEventArgs;
using WpfPoint      = System.Windows.Point;
using WpfColor      = System.Windows.Media.Color;
using WpfGradientStop = System.Windows.Media.GradientStop;

namespace BRINOTRO.TrayTool.UI;

public partial class OcCanvasWindow : Window
{
    /// <summary>
    /// Fills every detail control for one node and is called again after a local change, as the
    /// bridge-rule toggle does, so it must set each control fully rather than rely on earlier
    /// values. Node types other than RemoteOcInstance, BridgeRule and RemoteTTNode, including
    /// OcInstance, Capability and Router, share the generic field group.
    /// </summary>
    private void ShowNodeDetail(CanvasNodeVm node)
    {
        TxtNoSelection.Visibility     = Visibility.Collapsed;
        NodeDetailContent.Visibility  = Visibility.Visible;

        // Keeps the type of the node now shown in a window field.
        _detailNodeType = node.NodeType;

        // Types without a fixed glyph, in practice the channel nodes, fall back to the node's own
        // ChannelIcon. The type label below falls back to ChannelType in the same way.
        DetailIcon.Text        = node.NodeType switch
        {
            CanvasNodeType.RemoteOcInstance => "🌐",
            CanvasNodeType.BridgeRule       => "🔀",
            CanvasNodeType.OcInstance       => "⬡",
            CanvasNodeType.Capability       => "⚙",
            CanvasNodeType.Router           => "↔",
            CanvasNodeType.RemoteTTNode     => "⬡",
            _                               => node.ChannelIcon
        };
        DetailName.Text        = node.DisplayName;
        DetailChannelType.Text = node.NodeType switch
        {
            CanvasNodeType.RemoteOcInstance => "远程 OC 实例",
            CanvasNodeType.BridgeRule       => "桥接规则",
            CanvasNodeType.OcInstance       => "OC 实例",
            CanvasNodeType.Capability       => "能力节点",
            CanvasNodeType.Router           => "路由节点",
            CanvasNodeType.RemoteTTNode     => "TT 联网节点",
            _                               => node.ChannelType
        };

        // Each state maps to a badge background, a text colour and a label. The default arm covers
        // Disconnected and any state not listed. For example, Connecting gives a dark amber badge
        // with "#FFC107" text.
        var (bgHex, fgHex, stateLabel) = node.State switch
        {
            CanvasNodeState.Streaming    => ("#0D2015", "#4DDB6F", "AI 生成中"),
            CanvasNodeState.ActiveSession=> ("#0D1A14", "#2D8040", "会话活跃"),
            CanvasNodeState.Connected    => ("#0A1520", "#4CAF50", "已连接"),
            CanvasNodeState.Connecting   => ("#1A1508", "#FFC107", "连接中…"),
            CanvasNodeState.Error        => ("#1A0808", "#F44336", "错误"),
            CanvasNodeState.SshFailed    => ("#1A0510", "#E91E63", "SSH 失败"),
            CanvasNodeState.AuthFailed   => ("#120510", "#CE93D8", "认证失败"),
            _                            => ("#0D1419", "#757575", "已断开")
        };
        DetailStateBadge.Background = MakeBrush(bgHex);
        DetailStateText.Foreground  = MakeBrush(fgHex);
        DetailStateText.Text        = stateLabel;

        // These flags are exclusive because NodeType holds one value. isGeneric is true only when
        // none of the other three is, so exactly one field group becomes visible.
        bool isRemoteOc  = node.NodeType == CanvasNodeType.RemoteOcInstance;
        bool isBridgeRule = node.NodeType == CanvasNodeType.BridgeRule;
        bool isRemoteTT  = node.NodeType == CanvasNodeType.RemoteTTNode;
        bool isGeneric   = !isRemoteOc && !isBridgeRule && !isRemoteTT;

        DetailFieldsCommon.Visibility     = isGeneric    ? Visibility.Visible : Visibility.Collapsed;
        DetailFieldsRemoteOc.Visibility   = isRemoteOc   ? Visibility.Visible : Visibility.Collapsed;
        DetailFieldsBridgeRule.Visibility = isBridgeRule  ? Visibility.Visible : Visibility.Collapsed;
        DetailFieldsRemoteTT.Visibility   = isRemoteTT    ? Visibility.Visible : Visibility.Collapsed;

        if (isGeneric)
        {
            DetailAccountId.Text     = node.AccountId;
            DetailChannelTypeVal.Text = node.ChannelType;
            // An empty or null agent id shows a dash rather than a blank cell.
            DetailAgentId.Text       = string.IsNullOrEmpty(node.AgentId) ? "—" : node.AgentId;
            // The message count is shown only when the node has a local session. Otherwise the
            // text says there is no local session, so a count of 0 is not confused with no
            // session.
            DetailMsgCount.Text      = node.HasSession ? $"{node.SessionMessageCount}" : "无本地会话";
            DetailLastActivity.Text  = node.LastActivityAt?.ToString("MM-dd HH:mm") ?? "—";
        }

        if (isRemoteOc)
        {
            // The instance id is cut to a 32-character limit by TruncateId to fit the panel. The
            // WebSocket URL below is shown in full.
            DetailRemoteInstanceId.Text = TruncateId(node.GetRemoteInstanceId(), 32);
            DetailRemoteWsUrl.Text      = node.GetRemoteWsUrl();

            // This palette differs from the badge palette above: Error uses a lighter red and the
            // default is a grey-blue, so the phase text stays readable.
            string phaseColor = node.State switch
            {
                CanvasNodeState.Connected              => "#4CAF50",
                CanvasNodeState.Connecting             => "#FFC107",
                CanvasNodeState.SshFailed              => "#E91E63",
                CanvasNodeState.AuthFailed             => "#CE93D8",
                CanvasNodeState.Error                  => "#EF9A9A",
                _                                      => "#8AACBC"
            };
            DetailRemotePhase.Text       = node.GetRemotePhaseLabel();
            DetailRemotePhase.Foreground = MakeBrush(phaseColor);

            int ch = node.GetRemoteChannelCount();
            // A negative channel count means the count is unknown and is shown as a dash. Zero is
            // shown as "0".
            DetailRemoteChannels.Text = ch >= 0 ? ch.ToString() : "—";

            string ssh = node.GetRemoteSshHost();
            DetailRemoteSshHost.Text = string.IsNullOrEmpty(ssh) ? "无" : ssh;

            int latMs = node.GetRemoteLatencyMs();
            // A negative latency means no measurement. Otherwise the colour bands are under 100 ms
            // green, 100 to 299 ms amber, and 300 ms or more red; for example, 250 ms gives amber.
            if (latMs >= 0)
            {
                DetailRemoteLatency.Text = node.GetRemoteLatencyLabel();
                string latColor = latMs < 100 ? "#4CAF50" : latMs < 300 ? "#FFC107" : "#F44336";
                DetailRemoteLatency.Foreground = MakeBrush(latColor);
            }
            else
            {
                DetailRemoteLatency.Text       = "—";
                DetailRemoteLatency.Foreground = MakeBrush("#405868");
            }

            DetailRemoteLastSeen.Text = node.GetRemoteLastSeenLabel();

            // The error banner is shown only for the three failure states. Its colours and texts
            // are set only inside this branch, so a hidden banner keeps whatever values it last
            // had.
            bool hasError = node.State is CanvasNodeState.Error or CanvasNodeState.SshFailed or CanvasNodeState.AuthFailed;
            DetailRemoteErrorBanner.Visibility = hasError ? Visibility.Visible : Visibility.Collapsed;
            if (hasError)
            {
                var errReason = node.GetRemoteErrorReason();
                (string bannerBg, string borderColor, string bannerTitle, string bannerHint) =
                    node.State switch
                    {
                        CanvasNodeState.SshFailed  => ("#1A050E", "#E91E63", "🔑 SSH 隧道失败",           "→ 检查 SSH 主机 / 密钥 / 防火墙配置，然后点击「连接此实例」重试"),
                        CanvasNodeState.AuthFailed => ("#12050F", "#CE93D8", "🔐 Token 认证失败（熔断）",  "→ 在 Settings → Remote OC 中更新正确的 OC Gateway Token"),
                        _                          => ("#1A0808", "#EF9A9A", "⚠ 连接错误",                "→ 查看 SpryLogger 日志了解详情")
                    };
                DetailRemoteErrorBanner.Background  = MakeBrush(bannerBg);
                DetailRemoteErrorBanner.BorderBrush = MakeBrush(borderColor + "60");
                DetailRemoteErrorBanner.BorderThickness = new Thickness(1);
                DetailRemoteErrorTitle.Text         = bannerTitle;
                DetailRemoteErrorTitle.Foreground   = MakeBrush(borderColor);
                // When the connector reports no error reason, the phase label fills the banner
                // body so that it is never empty.
                DetailRemoteErrorBody.Text          = string.IsNullOrEmpty(errReason) ? node.GetRemotePhaseLabel() : errReason;
                DetailRemoteErrorBody.Foreground    = MakeBrush(borderColor);
                DetailRemoteErrorHint.Text          = bannerHint;
                DetailRemoteErrorHint.Foreground    = MakeBrush(borderColor);
            }

            BtnEditRemoteConfig.Visibility  = Visibility.Visible;
            BtnDisconnectRemote.Visibility  = isRemoteOc ? Visibility.Visible : Visibility.Collapsed;
            // Disconnect is allowed only while the instance is Connected. Connect, set below, is
            // allowed only in the failure and Disconnected states, so the two buttons are not both
            // enabled.
            BtnDisconnectRemote.IsEnabled   = node.State == CanvasNodeState.Connected;
        }

        if (isBridgeRule)
        {
            // Rule, source and target ids are each shortened with a limit of 24 characters.
            DetailBridgeRuleId.Text    = TruncateId(node.GetBridgeRuleId(), 24);
            DetailBridgeSrc.Text       = TruncateId(node.GetBridgeSourceInstanceId(), 24);
            DetailBridgeTgt.Text       = TruncateId(node.GetBridgeTargetInstanceId(), 24);
            // An empty filter pattern means the rule forwards everything, so the text shows "全部"
            // instead of a blank.
            DetailBridgeFilter.Text    = string.IsNullOrEmpty(node.GetBridgeFilterPattern()) ? "全部" : node.GetBridgeFilterPattern();
            DetailBridgeForwarded.Text = $"{node.GetBridgeForwardedCount()}";
            var lastRelay              = node.GetBridgeLastRelayAt();
            DetailBridgeLastRelay.Text = lastRelay.HasValue
                ? lastRelay.Value.ToLocalTime().ToString("MM-dd HH:mm:ss")
                : "—";
            bool isEnabled = node.GetBridgeIsEnabled();
            // The button label shows the action that a click will take, which is the opposite of
            // the current enabled flag.
            BtnToggleBridgeRule.Content = isEnabled ? "⏸  禁用规则" : "▶  启用规则";
        }

        if (isRemoteTT)
        {
            // ── 身份与状态 ──
            DetailTTTtid.Text  = node.GetTTTtid();
            DetailTTState.Text = node.GetTTNodeState();
            DetailTTState.Foreground = MakeBrush(node.GetTTStateColorHex());

            string ip   = node.GetTTIpAddress();
            int    port = node.GetTTPeerPort();
            // Only the IP is checked; when it is present, the port is appended as "ip:port"
            // whatever its value.
            DetailTTIp.Text = string.IsNullOrEmpty(ip) ? "—" : $"{ip}:{port}";

            // A negative RTT means no measurement and shows a dash in a muted colour. Otherwise
            // the label and colour come from the node's own accessors.
            int rtt = node.GetTTRttMs();
            if (rtt >= 0)
            {
                DetailTTRtt.Text       = node.GetTTRttLabel();
                DetailTTRtt.Foreground = MakeBrush(node.GetTTRttColorHex());
            }
            else
            {
                DetailTTRtt.Text       = "—";
                DetailTTRtt.Foreground = MakeBrush("#405868");
            }

            int scrCount = node.GetTTScreenCount();
            // A screen count of zero or less shows a dash; for example, 2 shows "2 块".
            DetailTTScreens.Text = scrCount > 0 ? $"{scrCount} 块" : "—";

            var pairedAt = node.GetTTPairedAt();
            DetailTTPairedAt.Text = pairedAt.HasValue
                ? pairedAt.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : "—";

            var lastSeenAt = node.GetTTLastSeenAt();
            // Relative wording is used for recent contact. Under 5 s gives "刚刚", under 60 s gives
            // seconds, and under 60 minutes gives whole minutes. For example, 90 s has a
            // TotalMinutes of 1.5 and gives "1m 前". Anything older shows the local clock time.
            if (lastSeenAt.HasValue)
            {
                var elapsed = DateTime.UtcNow - lastSeenAt.Value;
                DetailTTLastSeen.Text = elapsed.TotalSeconds < 5  ? "刚刚"
                                      : elapsed.TotalSeconds < 60 ? $"{(int)elapsed.TotalSeconds}s 前"
                                      : elapsed.TotalMinutes < 60 ? $"{(int)elapsed.TotalMinutes}m 前"
                                      : lastSeenAt.Value.ToLocalTime().ToString("HH:mm:ss");
            }
            else
            {
                DetailTTLastSeen.Text = "—";
            }

            string capFlags  = node.GetTTCapabilityFlags();
            string discSrc   = node.GetTTDiscoverySource();
            // Both raw values are shown together in a single line of text.
            DetailTTCapFlags.Text = $"CapFlags: {capFlags}  DiscSrc: {discSrc}";

            // ── 操作按钮状态 ──
            bool isConnected       = node.State == CanvasNodeState.Connected;
            // Migration support is read from the raw "tt.capabilityFlags" metadata as hex, after
            // every "0x" is removed. It needs the value 4 bit to be set: "0x6" gives 6 & 4 = 4,
            // which is true, and "0x3" gives false. A missing entry, a non-string value or an
            // unparsable string counts as unsupported.
            bool supportsMigration = node.Metadata.TryGetValue("tt.capabilityFlags", out var cf)
                             && cf is string cfStr
                             && long.TryParse(cfStr.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber, null, out long cfVal)
                             && (cfVal & 4L) != 0;

            BtnMigrateTo.Visibility    = isRemoteTT ? Visibility.Visible : Visibility.Collapsed;
            // Migration needs both a live connection and the capability bit.
            BtnMigrateTo.IsEnabled     = isConnected && supportsMigration;
            BtnPairTT.Visibility       = isRemoteTT ? Visibility.Visible : Visibility.Collapsed;
            BtnPairTT.IsEnabled        = !isConnected;   // 已连接时不重复配对
            BtnDisconnectTT.Visibility = isRemoteTT ? Visibility.Visible : Visibility.Collapsed;
            BtnDisconnectTT.IsEnabled  = isConnected;
        }

        // Opening a chat depends on the global gateway status and not on the node's own state.
        // Only generic nodes get the chat button.
        bool gwConnected = AppState.Instance.SpryClawXStatus == SpryClawXStatus.Connected;
        BtnOpenChat.Visibility = isGeneric ? Visibility.Visible : Visibility.Collapsed;
        BtnOpenChat.IsEnabled  = gwConnected && isGeneric;
        BtnConnectRemote.Visibility = isRemoteOc ? Visibility.Visible : Visibility.Collapsed;
        BtnConnectRemote.IsEnabled  = isRemoteOc &&
                                      (node.State is CanvasNodeState.Error
                                                   or CanvasNodeState.Disconnected
                                                   or CanvasNodeState.SshFailed
                                                   or CanvasNodeState.AuthFailed);
        // Delete is enabled only for remote OC instances and bridge rules. Every other node type
        // has it disabled.
        BtnDeleteNode.IsEnabled     = node.NodeType is CanvasNodeType.RemoteOcInstance
                                                    or CanvasNodeType.BridgeRule;
    }
    private void BtnOpenChat_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no node is selected.
        if (_selectedNode is null) return;
        OpenNodeChat(_selectedNode);
    }

    private void BtnRefreshNode_Click(object sender, RoutedEventArgs e)
    {
        // The refresh runs without being awaited, so the status text is set right away and the
        // result arrives later.
        _ = ChannelMonitor.Instance.RefreshAsync(default);
        TxtStatusBar.Text = "正在刷新…";
    }

    private void BtnConnectRemote_Click(object sender, RoutedEventArgs e)
    {
        // The null-conditional comparison also rejects a null selection, because null never equals
        // RemoteOcInstance.
        if (_selectedNode?.NodeType != CanvasNodeType.RemoteOcInstance) return;
        var instanceId = _selectedNode.GetRemoteInstanceId();
        if (string.IsNullOrEmpty(instanceId)) return;

        // An instance id with no connector registered in MultiOcManager silently ends the click.
        var connector = MultiOcManager.Instance.Get(instanceId);
        if (connector is null) return;

        TxtStatusBar.Text = $"正在连接 [{_selectedNode.DisplayName}]…";
        // The reconnect runs on the thread pool and is not awaited. Any outcome has to reach the
        // UI through later state updates, not through this handler.
        _ = System.Threading.Tasks.Task.Run(() => connector.ReconnectAsync(System.Threading.CancellationToken.None));
    }

    private void BtnEditRemoteConfig_Click(object sender, RoutedEventArgs e)
    {
        // Uses the same guards as connect: a remote OC node with a non-empty instance id.
        if (_selectedNode?.NodeType != CanvasNodeType.RemoteOcInstance) return;
        var instanceId = _selectedNode.GetRemoteInstanceId();
        if (string.IsNullOrEmpty(instanceId)) return;

        // 通过 App 打开 Hub 窗口并切换到该实例
        if (System.Windows.Application.Current is BRINOTRO.TrayTool.App.BRINOTROTrayApp app)
        {
            // The hub window is opened through the application dispatcher and only when the
            // current application is BRINOTROTrayApp. Otherwise the click does nothing.
            app.Dispatcher.InvokeAsync(() => OcHubWindow.OpenAndEditInstance(instanceId));
        }
    }

    /// <summary>
    /// Finds the connector the same way as connect, but disables its own button first so that
    /// repeated clicks do not start several disconnects.
    /// </summary>
    private void BtnDisconnectRemote_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNode?.NodeType != CanvasNodeType.RemoteOcInstance) return;
        var instanceId = _selectedNode.GetRemoteInstanceId();
        if (string.IsNullOrEmpty(instanceId)) return;

        var connector = MultiOcManager.Instance.Get(instanceId);
        if (connector is null) return;

        // This handler never re-enables the button. ShowNodeDetail sets it from the node state
        // when it next runs.
        BtnDisconnectRemote.IsEnabled = false;
        TxtStatusBar.Text = $"正在断开 [{_selectedNode.DisplayName}]…";
        SpryLogger.Instance.Info(Tag,
            $"[Canvas] 用户手动断开远程实例 [{_selectedNode.DisplayName}] instanceId={instanceId}");

        // The disconnect is started on the thread pool and is not awaited.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            await connector.DisconnectAsync();
        });
    }

    /// <summary>
    /// Flips a bridge rule and updates the canvas without waiting for any later event.
    /// </summary>
    private void BtnToggleBridgeRule_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNode?.NodeType != CanvasNodeType.BridgeRule) return;

        var ruleId = _selectedNode.GetBridgeRuleId();
        if (string.IsNullOrEmpty(ruleId)) return;

        // 切换：若当前启用则禁用，反之启用
        bool currentlyEnabled = _selectedNode.GetBridgeIsEnabled();
        // The new value is derived from the node's cached flag, not read back from
        // OcSessionBridge.
        bool newEnabled       = !currentlyEnabled;

        OcSessionBridge.Instance.ToggleRule(ruleId, newEnabled);

        // 立即更新 UI 元数据（不等下一套事件周期）
        _selectedNode.SetBridgeIsEnabled(newEnabled);
        // The node state mirrors the flag, Connected when enabled and Disconnected when disabled,
        // so the canvas colours it the way it does other nodes.
        _selectedNode.State = newEnabled ? CanvasNodeState.Connected : CanvasNodeState.Disconnected;

        // The on-canvas control is redrawn only if one is registered under this node id. The
        // detail panel is rebuilt in either case so that the toggle button label flips.
        if (_nodeControlsById.TryGetValue(_selectedNode.NodeId, out var ctrl))
            CanvasNodeRenderer.UpdateInPlace(ctrl, _selectedNode);
        ShowNodeDetail(_selectedNode);

        // Shows at most the first 8 characters of the rule id; Math.Min keeps a shorter id, for
        // example "abc", from going out of range.
        TxtStatusBar.Text = $"规则 [{ruleId[..Math.Min(8, ruleId.Length)]}] 已{(newEnabled ? "启用" : "禁用")}";
    }

    private void BtnMigrateTo_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNode?.NodeType != CanvasNodeType.RemoteTTNode) return;
        var ttid = _selectedNode.GetTTTtid();
        if (string.IsNullOrEmpty(ttid)) return;

        // Disabled here and re-enabled only on failure below, so a migration that has started
        // cannot be requested twice from this panel.
        BtnMigrateTo.IsEnabled = false;
        // The display name is copied into a local before the background work starts, so the
        // messages below use the name that was current at the click.
        var displayName = _selectedNode.DisplayName;
        TxtStatusBar.Text = $"正在迁移角色到 [{displayName}]…";
        SpryLogger.Instance.Info(Tag,
            $"[Canvas] 用户触发角色迁移 → ttid={ttid[..Math.Min(8, ttid.Length)]} name={displayName}");

        // The migration call and its error capture run on the thread pool. ConfigureAwait(false)
        // means the code that follows may run off the UI thread, so all control updates go through
        // Dispatcher.InvokeAsync.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            string? migrationId = null;
            string? errorMsg    = null;
            try
            {
                migrationId = await BRINOTRO.TrayTool.TTNet.Facade.TTNetFacade.Instance
                    .MigrateCharacterToAsync(ttid, 0, 0.5f, 0.5f, "walk").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                // A null migration id with no exception still counts as failure and shows "未知错误".
                // Only the first 8 characters of a returned id are shown.
                if (migrationId != null)
                    TxtStatusBar.Text = $"[{displayName}] 迁移已发起  MigId={migrationId[..Math.Min(8, migrationId.Length)]}";
                else
                {
                    TxtStatusBar.Text = $"[{displayName}] 迁移失败: {errorMsg ?? "未知错误"}";
                    BtnMigrateTo.IsEnabled = true;
                }
            });
        });
    }

    private void BtnPairTT_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNode?.NodeType != CanvasNodeType.RemoteTTNode) return;

        // The ttid and IP are passed on without being checked. They only take effect when a new
        // pairing window is created.
        var ttid     = _selectedNode.GetTTTtid();
        var ip       = _selectedNode.GetTTIpAddress();

        // 打开配对向导并预填充目标 TTID / IP
        OpenOrFocusTTPairingWindow(ttid, ip);
    }

    private void BtnDisconnectTT_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedNode?.NodeType != CanvasNodeType.RemoteTTNode) return;

        var ttid = _selectedNode.GetTTTtid();
        if (string.IsNullOrEmpty(ttid)) return;

        // Disabled for the duration of the request; this handler never re-enables it.
        BtnDisconnectTT.IsEnabled = false;
        var displayName = _selectedNode.DisplayName;
        TxtStatusBar.Text = $"正在断开 TTNet 连接 [{displayName}]…";
        SpryLogger.Instance.Info(Tag,
            $"[Canvas] 用户手动断开 TTNet 节点 [{displayName}] ttid={ttid[..Math.Min(8, ttid.Length)]}");

        // A failed disconnect is only logged as a warning. The status bar keeps its
        // "disconnecting" text.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                await BRINOTRO.TrayTool.TTNet.Facade.TTNetFacade.Instance
                    .DisconnectNodeAsync(ttid);
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag,
                    $"[Canvas] TT 断开失败 [{displayName}]: {ex.Message}");
            }
        });
    }

    private void BtnOpenTTPairing_Click(object sender, RoutedEventArgs e)
    {
        OpenOrFocusTTPairingWindow();
    }

    /// <summary>
    /// Keeps at most one pairing window through _ttPairingWindow. An existing window is only shown
    /// or brought to the front, and its preset target is not changed. A new window gets the presets
    /// only when at least one of them is non-empty.
    /// </summary>
    private void OpenOrFocusTTPairingWindow(string? presetTtid = null, string? presetIp = null)
    {
        if (_ttPairingWindow != null)
        {
            if (_ttPairingWindow.IsVisible)
                _ttPairingWindow.Activate();
            else
            {
                _ttPairingWindow.Show();
                _ttPairingWindow.Activate();
            }
            return;
        }

        _ttPairingWindow = new TTNetPairingWindow();
        // Clearing the field when the window closes lets the next call create a fresh window
        // instead of using a closed one.
        _ttPairingWindow.Closed += (_, _) => _ttPairingWindow = null;

        if (!string.IsNullOrEmpty(presetTtid) || !string.IsNullOrEmpty(presetIp))
            _ttPairingWindow.PresetTarget(presetTtid, presetIp);

        // Setting Owner ties the pairing window to this canvas window.
        _ttPairingWindow.Owner = this;
        _ttPairingWindow.Show();
        BRINOTRO.TrayTool.SpryClaw.Infrastructure.SpryLogger.Instance.Info(Tag,
            $"[Canvas] TTNet 配对向导已打开  presetTtid={presetTtid ?? "none"}  presetIp={presetIp ?? "none"}");
    }

    /// <summary>
    /// The zoom buttons apply the same ZoomStep, positive to zoom in and negative to zoom out.
    /// </summary>
    private void BtnZoomIn_Click(object sender, RoutedEventArgs e)      => ApplyZoom(ZoomStep);
    private void BtnZoomOut_Click(object sender, RoutedEventArgs e)     => ApplyZoom(-ZoomStep);
    private void BtnResetView_Click(object sender, RoutedEventArgs e)   => ResetView();
    /// <summary>
    /// Works like BtnRefreshNode_Click, except that the status text is set before the refresh
    /// starts.
    /// </summary>
    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        TxtStatusBar.Text = "正在刷新…";
        _ = ChannelMonitor.Instance.RefreshAsync(default);
    }
}
