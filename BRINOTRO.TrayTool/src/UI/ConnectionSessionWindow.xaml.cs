/*
 * Shows a live list of the tunnel sessions held by the ActiveTunnelRegistry singleton and lets the
 * user act on each one. The list is rebuilt wholesale by _RefreshAll, which runs on load, every
 * five seconds from a dispatcher timer, on manual refresh, and whenever the registry raises an
 * add, remove or change event. Each session becomes a row built in code by _BuildRow, whose
 * badges, status fields and buttons depend on the session's state and fields. Actions such as new
 * connection, reconnect, register and disconnect do their slow work on background tasks and come
 * back through the Dispatcher to update the status bar, checking IsLoaded first. Registry
 * subscriptions are taken in the constructor and released in Window_Closing, together with the
 * timer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.UI
{
    public partial class ConnectionSessionWindow : Window
    {
        /// <summary>
        /// Prefix passed to every SpryLogger call from this window so its entries can be told
        /// apart.
        /// </summary>
        private static readonly string LogTag = "[SessionWindow]";
        /// <summary>
        /// Re-reads the registry on a fixed interval, independent of registry events; stopped in
        /// Window_Closing.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _refreshTimer;

        public ConnectionSessionWindow()
        {
            InitializeComponent();
            // The registry is a process-wide singleton, so these subscriptions keep this window
            // reachable from its events until Window_Closing removes them.
            var reg = ActiveTunnelRegistry.Instance;
            reg.SessionAdded   += OnSessionAdded;
            reg.SessionRemoved += OnSessionRemoved;
            reg.SessionChanged += OnSessionChanged;

            _refreshTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // A DispatcherTimer ticks on the UI thread, so _RefreshAll can touch controls directly
            // here.
            _refreshTimer.Tick += (_, _) => _RefreshAll();
            _refreshTimer.Start();

            // The first fill waits for Loaded; until then the three registry handlers ignore
            // events because IsLoaded is false.
            Loaded += (_, _) => _RefreshAll();
        }

        // ---------------------------------------------------------------------------
        // Registry events
        // ---------------------------------------------------------------------------

        private void OnSessionAdded(object? sender, TunnelSession s)
        {
            // Events outside the loaded lifetime are dropped. InvokeAsync queues the rebuild on
            // the window's dispatcher, so the handler works whichever thread raises the event. The
            // session argument is unused; every event causes a full rebuild.
            if (!IsLoaded) return;
            Dispatcher.InvokeAsync(_RefreshAll);
        }

        private void OnSessionRemoved(object? sender, TunnelSession s)
        {
            // Same guard and queued full rebuild as for an added session.
            if (!IsLoaded) return;
            Dispatcher.InvokeAsync(_RefreshAll);
        }

        private void OnSessionChanged(object? sender, TunnelSessionChangedEventArgs e)
        {
            // Same guard and queued full rebuild; the change details in the event args are not
            // read.
            if (!IsLoaded) return;
            Dispatcher.InvokeAsync(_RefreshAll);
        }

        // ---------------------------------------------------------------------------
        // Refresh
        // ---------------------------------------------------------------------------

        private void _RefreshAll()
        {
            // Must run on the UI thread because it writes controls. Example: with zero sessions
            // the count shows 0, PanelEmpty becomes visible and the scroll list collapses; the
            // panel is still cleared, so no stale rows remain.
            var sessions = ActiveTunnelRegistry.Instance.GetAll();
            TxtSessionCount.Text = sessions.Count.ToString();
            bool hasAny = sessions.Count > 0;
            PanelEmpty.Visibility      = hasAny ? Visibility.Collapsed : Visibility.Visible;
            SessionListScroll.Visibility = hasAny ? Visibility.Visible  : Visibility.Collapsed;

            // Every row is discarded and recreated, so rows never duplicate, but any per-row UI
            // state such as focus or hover is lost on each refresh.
            SessionListPanel.Children.Clear();
            foreach (var s in sessions)
                SessionListPanel.Children.Add(_BuildRow(s));

            // Local wall-clock time of this rebuild, shown so the user can tell the list is
            // current.
            TxtLastRefresh.Text = $"刷新于 {DateTime.Now:HH:mm:ss}";
        }

        /// <summary>
        /// Builds one session row: a grid with a fixed 10-unit column for the status dot, a star
        /// column for the two text lines and an auto column for the action buttons. What appears
        /// depends on the session's state, result, link, URL, latency, uptime, retry count and
        /// error.
        /// </summary>
        private Border _BuildRow(TunnelSession session)
        {
            var row = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x17, 0x17, 0x1F)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0x25, 0x25, 0x35)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(12, 10, 12, 10),
                Margin          = new Thickness(0, 0, 0, 6)
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Column 0: status dot spanning both rows
            var dot = new Border
            {
                Width           = 8,
                Height          = 8,
                CornerRadius    = new CornerRadius(4),
                Background      = _StateBrush(session.State),
                VerticalAlignment = VerticalAlignment.Center,
                Margin          = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(dot, 0);
            Grid.SetRowSpan(dot, 2);
            grid.Children.Add(dot);

            // Row 0, column 1: label + state badge + transport badge
            var labelRow = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(labelRow, 1);
            Grid.SetRow(labelRow, 0);

            var labelText = new TextBlock
            {
                Text        = session.Label,
                Foreground  = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xE8)),
                FontWeight  = FontWeights.SemiBold,
                FontSize    = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            labelRow.Children.Add(labelText);

            // The state badge is always shown; its text and background come from the state
            // switches below.
            var stateBadge = _MakeBadge(_StateLabel(session.State), _StateBadgeBg(session.State));
            stateBadge.Margin = new Thickness(8, 0, 0, 0);
            labelRow.Children.Add(stateBadge);

            // A transport badge only appears once a connection result exists; the winning tier
            // maps to a short name, and any other tier shows "?".
            if (session.LastResult != null)
            {
                var transportLabel = session.LastResult.WinningTier switch
                {
                    ConnectionTierKind.Lan => "LAN",
                    ConnectionTierKind.SshTunnel => "SSH",
                    ConnectionTierKind.Relay => "Relay",
                    _ => "?"
                };
                var transportBadge = _MakeBadge(transportLabel, Color.FromRgb(0x1A, 0x2A, 0x40));
                transportBadge.Margin = new Thickness(4, 0, 0, 0);
                labelRow.Children.Add(transportBadge);
            }

            // A non-blank linked instance id shows this badge; the same test hides the register
            // button further down.
            if (!string.IsNullOrWhiteSpace(session.LinkedInstanceId))
            {
                var ocBadge = _MakeBadge("OC ✓", Color.FromRgb(0x1A, 0x3A, 0x1A));
                ocBadge.Margin = new Thickness(4, 0, 0, 0);
                labelRow.Children.Add(ocBadge);
            }

            grid.Children.Add(labelRow);

            // Row 1, column 1: status line
            var statusLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
            Grid.SetColumn(statusLine, 1);
            Grid.SetRow(statusLine, 1);

            // A blank URL shows a dash here, and the copy button below is left out for it.
            var url = string.IsNullOrWhiteSpace(session.AgentApiUrl) ? "—" : session.AgentApiUrl;
            var urlText = new TextBlock
            {
                Text       = url,
                Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x90, 0xD0)),
                FontSize   = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            statusLine.Children.Add(urlText);

            // Latency is hidden when zero or negative. Below 100 ms uses the first colour, 100 to
            // 299 the second, 300 and up the third; for example 250 ms takes the second.
            if (session.LatencyMs > 0)
            {
                var latencyColor = session.LatencyMs < 100 ? Color.FromRgb(0x4C, 0xAF, 0x50)
                    : session.LatencyMs < 300 ? Color.FromRgb(0xFF, 0x98, 0x00)
                    : Color.FromRgb(0xF4, 0x43, 0x36);
                var latText = new TextBlock
                {
                    Text       = $"  {session.LatencyMs} ms",
                    Foreground = new SolidColorBrush(latencyColor),
                    FontSize   = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                statusLine.Children.Add(latText);
            }

            // Uptime is hidden when empty or when it is exactly the dash placeholder.
            if (!string.IsNullOrEmpty(session.UptimeDisplay) && session.UptimeDisplay != "—")
            {
                var uptimeText = new TextBlock
                {
                    Text       = $"  ▲ {session.UptimeDisplay}",
                    Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0x60, 0x90)),
                    FontSize   = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                statusLine.Children.Add(uptimeText);
            }

            // Retry count only appears once at least one retry has been counted.
            if (session.RetryCount > 0)
            {
                var retryText = new TextBlock
                {
                    Text       = $"  ⟳{session.RetryCount}",
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00)),
                    FontSize   = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                statusLine.Children.Add(retryText);
            }

            // A long error is capped at 280 units wide with an ellipsis so the status line stays
            // bounded.
            if (!string.IsNullOrWhiteSpace(session.LastError))
            {
                var errText = new TextBlock
                {
                    Text        = $"  ⚠ {session.LastError}",
                    Foreground  = new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36)),
                    FontSize    = 11,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth    = 280,
                    VerticalAlignment = VerticalAlignment.Center
                };
                statusLine.Children.Add(errText);
            }

            grid.Children.Add(statusLine);

            // Column 2: action buttons (span both rows)
            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actionsPanel, 2);
            Grid.SetRowSpan(actionsPanel, 2);

            // Clipboard.SetText can throw when another process holds the clipboard; the empty
            // catch drops that, and then no status message appears.
            if (!string.IsNullOrWhiteSpace(session.AgentApiUrl))
            {
                var btnCopy = _MakeRowBtn("📋", "复制 URL", () =>
                {
                    try
                    {
                        System.Windows.Clipboard.SetText(session.AgentApiUrl);
                        _SetStatus("已复制 URL");
                    }
                    catch { }
                });
                actionsPanel.Children.Add(btnCopy);
            }

            // Offered only for sessions not yet linked to an instance and reported usable by the
            // session.
            if (string.IsNullOrWhiteSpace(session.LinkedInstanceId) && session.IsUsable)
            {
                var btnRegister = _MakeRowBtn("🔗", "注册 OC", async () =>
                {
                    await _RegisterAsOcInstanceAsync(session);
                });
                actionsPanel.Children.Add(btnRegister);
            }

            // Reconnect is offered for Degraded, Failed and Disconnected, and disconnect for every
            // state except Disconnected and Failed, so a Degraded row shows both buttons while
            // Active, Connecting and Reconnecting show only disconnect.
            if (session.State is TunnelSessionState.Degraded or TunnelSessionState.Failed or
                TunnelSessionState.Disconnected)
            {
                var btnReconnect = _MakeRowBtn("⟳", "重连", () =>
                {
                    _OpenWizardForReconnect(session);
                });
                actionsPanel.Children.Add(btnReconnect);
            }

            if (session.State is not (TunnelSessionState.Disconnected or TunnelSessionState.Failed))
            {
                var btnDisconnect = _MakeRowBtn("✕", "断开", async () =>
                {
                    try
                    {
                        // The await keeps the UI context, so _SetStatus afterwards runs on the UI
                        // thread. A failure is only logged and leaves the status bar unchanged.
                        await ActiveTunnelRegistry.Instance.DisconnectAsync(session.SessionId);
                        _SetStatus($"已断开: {session.Label}");
                    }
                    catch (Exception ex)
                    {
                        SpryLogger.Instance.Warn(LogTag, $"Disconnect failed: {ex.Message}");
                    }
                });
                btnDisconnect.Foreground = new SolidColorBrush(Color.FromRgb(0xE0, 0x60, 0x60));
                actionsPanel.Children.Add(btnDisconnect);
            }

            grid.Children.Add(actionsPanel);
            row.Child = grid;
            return row;
        }

        /// <summary>
        /// Overload for synchronous actions: a block lambda without await binds here, and anything
        /// it throws escapes the Click handler.
        /// </summary>
        private static Button _MakeRowBtn(string icon, string tooltip, Action onClick)
        {
            var btn = new Button
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x23, 0x23, 0x3A)),
                Foreground      = new SolidColorBrush(Color.FromRgb(0xA0, 0xA0, 0xC0)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x4A)),
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(7, 3, 7, 3),
                FontSize        = 11,
                Margin          = new Thickness(4, 0, 0, 0),
                Height          = 24,
                Cursor          = System.Windows.Input.Cursors.Hand,
                ToolTip         = tooltip,
                Content         = new TextBlock { Text = icon }
            };
            // Each button holds its own closure over the row's session, so clicks act on that
            // session object even after a refresh rebuilds the list.
            btn.Click += (_, _) => onClick();
            return btn;
        }

        /// <summary>
        /// Overload for async actions: C# prefers Func&lt;Task&gt; over Action for an async lambda,
        /// so the async handlers in _BuildRow land here rather than as async void.
        /// </summary>
        private static Button _MakeRowBtn(string icon, string tooltip, Func<Task> onClickAsync)
        {
            var btn = new Button
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x23, 0x23, 0x3A)),
                Foreground      = new SolidColorBrush(Color.FromRgb(0xA0, 0xA0, 0xC0)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x4A)),
                BorderThickness = new Thickness(1),
                Padding         = new Thickness(7, 3, 7, 3),
                FontSize        = 11,
                Margin          = new Thickness(4, 0, 0, 0),
                Height          = 24,
                Cursor          = System.Windows.Input.Cursors.Hand,
                ToolTip         = tooltip,
                Content         = new TextBlock { Text = icon }
            };
            // Exceptions from the awaited task are swallowed without logging; the two async
            // handlers passed in this file catch and log their own failures, so this catch only
            // meets what escapes them.
            btn.Click += async (_, _) =>
            {
                try { await onClickAsync(); }
                catch { /* error already logged by handler */ }
            };
            return btn;
        }

        /// <summary>
        /// States not listed, Disconnected among them, fall to the default brush. A new brush is
        /// created on every call, once per row per refresh.
        /// </summary>
        private static SolidColorBrush _StateBrush(TunnelSessionState state) => state switch
        {
            TunnelSessionState.Active        => new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)),
            TunnelSessionState.Degraded      => new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00)),
            TunnelSessionState.Reconnecting  => new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3)),
            TunnelSessionState.Failed        => new SolidColorBrush(Color.FromRgb(0xF4, 0x43, 0x36)),
            TunnelSessionState.Connecting    => new SolidColorBrush(Color.FromRgb(0x9E, 0x9E, 0x9E)),
            _                                => new SolidColorBrush(Color.FromRgb(0x61, 0x61, 0x61))
        };

        /// <summary>
        /// Disconnected has its own text here even though it has no own brush; any unlisted state
        /// falls back to its enum name.
        /// </summary>
        private static string _StateLabel(TunnelSessionState state) => state switch
        {
            TunnelSessionState.Active       => "活跃",
            TunnelSessionState.Degraded     => "降级",
            TunnelSessionState.Reconnecting => "重连中",
            TunnelSessionState.Failed       => "失败",
            TunnelSessionState.Connecting   => "连接中",
            TunnelSessionState.Disconnected => "已断开",
            _                               => state.ToString()
        };

        /// <summary>
        /// Connecting and Disconnected share the default badge background.
        /// </summary>
        private static Color _StateBadgeBg(TunnelSessionState state) => state switch
        {
            TunnelSessionState.Active       => Color.FromRgb(0x1A, 0x3A, 0x1A),
            TunnelSessionState.Degraded     => Color.FromRgb(0x3A, 0x2A, 0x0A),
            TunnelSessionState.Reconnecting => Color.FromRgb(0x0A, 0x25, 0x3A),
            TunnelSessionState.Failed       => Color.FromRgb(0x3A, 0x10, 0x10),
            _                               => Color.FromRgb(0x25, 0x25, 0x35)
        };

        /// <summary>
        /// Shared badge shape used for the state, transport and instance-link badges; only text and
        /// background vary.
        /// </summary>
        private static Border _MakeBadge(string text, Color bg) => new()
        {
            Background      = new SolidColorBrush(bg),
            CornerRadius    = new CornerRadius(3),
            Padding         = new Thickness(5, 1, 5, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text       = text,
                FontSize   = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(0xB0, 0xC8, 0xE0))
            }
        };

        // ---------------------------------------------------------------------------
        // Actions
        // ---------------------------------------------------------------------------

        private void BtnNewSession_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks this handler until the wizard closes; Owner ties the dialog to
            // this window.
            var wizard = new ConnectionWizardWindow
            {
                Owner = this
            };
            bool? got = wizard.ShowDialog();
            // Both a true dialog result and a successful FinalResult are required; the pattern
            // binds that result for later use.
            if (got != true || wizard.FinalResult is not { Success: true } result) return;
            var lastReq = wizard.LastRequest;
            // The success message is shown before registration runs; if registration later fails,
            // the failure message replaces it.
            _SetStatus($"新连接已建立: {result.AgentApiUrl}");
            // Register the successful wizard result as a new session.
            if (lastReq is null)
            {
                SpryLogger.Instance.Warn(LogTag,
                    "BtnNewSession: wizard.LastRequest is null — skipping registration");
                return;
            }
            // Fire-and-forget: the session is registered first, the health monitor is started, and
            // the new session is then handed to the bridge. ConfigureAwait(false) leaves the UI
            // thread, so any UI work must go back through the Dispatcher.
            _ = Task.Run(async () =>
            {
                try
                {
                    var session = await ActiveTunnelRegistry.Instance.RegisterAsync(
                        lastReq, result).ConfigureAwait(false);
                    ActiveTunnelRegistry.Instance.StartHealthMonitor();
                    await WizardToInstanceBridge.RegisterSessionAsync(session).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    SpryLogger.Instance.Warn(LogTag, $"NewSession registration failed: {ex.Message}");
                    // The window may have closed while the background work ran, hence the IsLoaded
                    // check before touching the status bar.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (!IsLoaded) return;
                        _SetStatus($"注册会话失败: {ex.Message}");
                    });
                }
            });
        }

        /// <summary>
        /// Same rebuild the timer and registry events trigger.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e) => _RefreshAll();

        private void BtnDisconnectAll_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes aborts before anything is read from the registry.
            if (MessageBox.Show("确定要断开所有活跃会话吗？", "断开全部",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // ToList takes a snapshot on the UI thread, so later registry changes do not alter the
            // loop. It uses the same state filter as the per-row disconnect button.
            var sessions = ActiveTunnelRegistry.Instance.GetAll()
                .Where(s => s.State is not (TunnelSessionState.Disconnected or TunnelSessionState.Failed))
                .ToList();

            _ = Task.Run(async () =>
            {
                int succeeded = 0;
                // Sessions are disconnected one after another; a failure is logged and the loop
                // continues. Example: three sessions with one failing gives succeeded 2 and the
                // partial-failure message 2/3.
                foreach (var s in sessions)
                {
                    try
                    {
                        await ActiveTunnelRegistry.Instance.DisconnectAsync(s.SessionId);
                        succeeded++;
                    }
                    catch (Exception ex)
                    {
                        SpryLogger.Instance.Warn(LogTag,
                            $"DisconnectAll: failed to disconnect {s.SessionId}: {ex.Message}");
                    }
                }

                // With an empty snapshot, 0 equals 0 and the full-success message shows zero
                // sessions.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsLoaded) return;
                    _SetStatus(succeeded == sessions.Count
                        ? $"已断开 {succeeded} 个会话"
                        : $"已断开 {succeeded}/{sessions.Count} 个会话（部分失败，见日志）");
                });
            });
        }

        /// <summary>
        /// Reuses the wizard, seeded with the session's original request. On success the existing
        /// session object is updated in place rather than replaced.
        /// </summary>
        private void _OpenWizardForReconnect(TunnelSession session)
        {
            // Pre-fill the wizard with the original request, then show it
            var wizard = new ConnectionWizardWindow(session.Request)
            {
                Owner = this
            };

            // Nothing changes unless the dialog returns true with a successful result.
            bool? got = wizard.ShowDialog();
            if (got != true || wizard.FinalResult is not { Success: true } result) return;

            var lastReq = wizard.LastRequest;
            _SetStatus($"重连成功: {result.AgentApiUrl}");

            // Apply the wizard result to the existing session so its SessionId remains stable.
            session.LastResult     = result;
            // Marks the session live again: connection time is set to UTC now and the previous
            // error is cleared.
            session.State          = TunnelSessionState.Active;
            session.ConnectedAt    = DateTimeOffset.UtcNow;
            session.LastError      = null;

            // The bridge runs only when the wizard kept a request. Either way the list is
            // refreshed; on the background path the refresh comes after the bridge attempt,
            // whether it succeeded or not.
            if (lastReq is not null)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await WizardToInstanceBridge.RegisterSessionAsync(session).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        SpryLogger.Instance.Warn(LogTag,
                            $"Reconnect bridge failed for {session.SessionId}: {ex.Message}");
                    }
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (!IsLoaded) return;
                        _RefreshAll();
                    });
                });
            }
            else
            {
                _RefreshAll();
            }
        }

        /// <summary>
        /// The first _SetStatus runs on the caller's UI thread before any await. After
        /// ConfigureAwait(false) the continuation may be on a pool thread, so later status updates
        /// and refreshes go through the Dispatcher. Failures are caught and logged here and never
        /// reach the button wrapper.
        /// </summary>
        private async Task _RegisterAsOcInstanceAsync(TunnelSession session)
        {
            try
            {
                _SetStatus($"正在注册 OC 实例: {session.Label}…");
                await WizardToInstanceBridge.RegisterSessionAsync(session).ConfigureAwait(false);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsLoaded) return;
                    _SetStatus($"已注册为 OC 实例: {session.Label}");
                    _RefreshAll();
                });
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(LogTag, $"Register OC failed: {ex.Message}");
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!IsLoaded) return;
                    _SetStatus($"注册失败: {ex.Message}");
                });
            }
        }

        /// <summary>
        /// Writes a control, so callers must be on the UI thread; every message is also logged at
        /// debug level.
        /// </summary>
        private void _SetStatus(string msg)
        {
            TxtStatusBar.Text = msg;
            SpryLogger.Instance.Debug(LogTag, $"Status: {msg}");
        }

        /// <summary>
        /// Without these removals the registry singleton's event lists would keep this window
        /// alive, and a running DispatcherTimer would keep ticking.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _refreshTimer.Stop();
            var reg = ActiveTunnelRegistry.Instance;
            reg.SessionAdded   -= OnSessionAdded;
            reg.SessionRemoved -= OnSessionRemoved;
            reg.SessionChanged -= OnSessionChanged;
        }
    }
}
