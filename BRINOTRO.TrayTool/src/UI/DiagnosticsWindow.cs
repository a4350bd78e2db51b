/*
 * Diagnostics window handlers for the ClawX bridge and process controls ([H]) and the SpryClawX
 * kernel tab ([I]). Button handlers disable their button, call a singleton service, write a tagged
 * line through AppendLog and re-enable the button through the Dispatcher at Background priority.
 * Refresh methods read snapshots from AppState, ChannelMonitor, SessionManager and the
 * orchestrator registry, turn them into row view models, and assign them as ItemsSource. The OC
 * connection tests store their results in the _ocTest* fields. UpdateOcTestCards later copies
 * those fields onto the badge text blocks, so a test must finish before the cards are refreshed.
 */
using System.Linq;

namespace BRINOTRO.TrayTool.UI;

public partial class DiagnosticsWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    private async void BtnH_ReconnectBridge_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        AppendLog("[H] 触发 Bridge 重连…", "INFO");
        BtnH_ReconnectBridge.IsEnabled = false;
        try
        {
            try
            {
                // Falls back to port 18789 when the clawx section is missing or has no port, so a
                // reconnect is still attempted without configuration.
                int port = global::BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.Clawx?.BridgePort ?? 18789;
                // Stop, a 300 ms pause and then Start, in this order, so the new start does not
                // overlap the old connection. The one-second wait after the request gives the
                // bridge time before the gateway card is read again.
                await global::BRINOTRO.TrayTool.Bridge.ClawX.ClawXBridge.Instance.StopAsync();
                await global::System.Threading.Tasks.Task.Delay(300);
                await global::BRINOTRO.TrayTool.Bridge.ClawX.ClawXBridge.Instance.StartAsync(port, null);
                AppendLog($"[H] Bridge 重连请求已发送  port={port}", "PASS");
                await global::System.Threading.Tasks.Task.Delay(1000);
                await RefreshClawXGwCardAsync();
                return;
            }
            catch (global::System.Exception ex)
            {
                // Any failure from stop, start or the card refresh ends up here and is only
                // logged. The event handler is async void, so nothing else observes the exception.
                AppendLog("[H] Bridge 重连失败: " + ex.Message, "FAIL");
                return;
            }
        }
        finally
        {
            // Runs after both the success and the failure returns, so the button always comes back
            // enabled. It goes through the Dispatcher at Background priority rather than being set
            // directly.
            await base.Dispatcher.InvokeAsync(() => BtnH_ReconnectBridge.IsEnabled = true,
                global::System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>[H] 重启 ClawX 进程</summary>
    private async void BtnH_RestartClawX_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        AppendLog("[H] 重启 ClawX 进程…", "INFO");
        BtnH_RestartClawX.IsEnabled = false;
        try
        {
            try
            {
                var clawxCfg = global::BRINOTRO.TrayTool.Config.ConfigurationManager.Instance.Current.Clawx;
                // A missing clawx section is treated like enabled=false. Both log a warning and
                // return, and the finally block still re-enables the button.
                if (clawxCfg == null || !clawxCfg.Enabled)
                {
                    AppendLog("[H] ClawX 整合未启用（config.clawx.enabled=false），跳过重启", "WARN");
                    return;
                }
                var opts = new global::BRINOTRO.TrayTool.Bridge.ClawX.ClawXLaunchOptions
                {
                    ExePath = clawxCfg.ExePath,
                };
                // RestartAsync reports success as a bool instead of throwing. A false result is
                // logged as FAIL, and the process card is refreshed either way.
                bool ok = await global::BRINOTRO.TrayTool.Bridge.ClawX.ClawXProcessManager.Instance
                    .RestartAsync(opts, default(global::System.Threading.CancellationToken));
                AppendLog(ok ? "[H] ClawX 重启成功" : "[H] ClawX 启动失败（路径错误或未安装，见日志）",
                          ok ? "PASS" : "FAIL");
                await base.Dispatcher.InvokeAsync(RefreshClawXProcCard, global::System.Windows.Threading.DispatcherPriority.Background);
                return;
            }
            catch (global::System.Exception ex)
            {
                AppendLog("[H] 重启异常: " + ex.Message, "FAIL");
                return;
            }
        }
        finally
        {
            await base.Dispatcher.InvokeAsync(() => BtnH_RestartClawX.IsEnabled = true,
                global::System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    /// <summary>[H] 停止 ClawX 进程</summary>
    private async void BtnH_StopClawX_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        AppendLog("[H] 停止 ClawX 进程…", "INFO");
        BtnH_StopClawX.IsEnabled = false;
        try
        {
            try
            {
                // The five-second TimeSpan is handed to CloseAsync. The PASS line is written only
                // if CloseAsync returns without throwing.
                await global::BRINOTRO.TrayTool.Bridge.ClawX.ClawXProcessManager.Instance
                    .CloseAsync(global::System.TimeSpan.FromSeconds(5.0));
                AppendLog("[H] ClawX 已停止", "PASS");
                await base.Dispatcher.InvokeAsync(RefreshClawXProcCard, global::System.Windows.Threading.DispatcherPriority.Background);
                return;
            }
            catch (global::System.Exception ex)
            {
                AppendLog("[H] 停止失败: " + ex.Message, "FAIL");
                return;
            }
        }
        finally
        {
            await base.Dispatcher.InvokeAsync(() => BtnH_StopClawX.IsEnabled = true,
                global::System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    // ── Tab I: SpryClawX 内核 ─────────────────────────────────────────────
    /// <summary>SpryClawX 页初始化：读取内核状态、通道、会话。</summary>
    private void InitSpryClawXTab()
    {
        // Channels load on the thread pool through Task.Run, while the kernel card, sessions and
        // adapters are filled synchronously on the UI thread. RefreshSpryChannelsAsync marshals
        // its own UI writes back to the Dispatcher.
        RefreshSpryKernelCard();
        _ = global::System.Threading.Tasks.Task.Run(RefreshSpryChannelsAsync);
        RefreshSprySessionList();
        RefreshSpryAdapterList();
        // 监听内核状态变化
        global::BRINOTRO.TrayTool.Core.AppState.Instance.PropertyChanged += OnAppStatePropertyChanged_TabI;
        InitSpryChatPanel();
    }

    private void OnAppStatePropertyChanged_TabI(object? sender, global::System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three AppState properties affect the kernel card; every other property change
        // is ignored. The refresh is posted to the Dispatcher, so the controls are updated on the
        // UI thread whichever thread raised the event.
        if (e.PropertyName is "SpryClawXStatus" or "SpryClawXActiveSessions" or "SpryClawXLastError")
            base.Dispatcher.InvokeAsync(RefreshSpryKernelCard, global::System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RefreshSpryKernelCard()
    {
        var status     = global::BRINOTRO.TrayTool.Core.AppState.Instance.SpryClawXStatus;
        var lastError  = global::BRINOTRO.TrayTool.Core.AppState.Instance.SpryClawXLastError;
        var sessions   = global::BRINOTRO.TrayTool.Core.AppState.Instance.SpryClawXActiveSessions;

        // Known statuses map to localized keys. Any value not listed falls through to the raw enum
        // name, so a new status still shows something readable.
        TxtI_KernelStatus.Text = status switch
        {
            global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Connected      => global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.status.connected"),
            global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Connecting     => global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.status.connecting"),
            global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Authenticating => global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.status.authenticating"),
            global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Reconnecting   => global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.status.reconnecting"),
            global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Initializing   => global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.status.initializing"),
            global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Degraded       => global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.status.degraded"),
            global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Error          => global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.status.error"),
            global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Disabled       => global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.status.disabled"),
            global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Stopped        => global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.status.stopped"),
            _ => status.ToString(),
        };

        // Connecting and Reconnecting share one colour. Authenticating, Initializing, Disabled,
        // Stopped and any unlisted status share the default colour.
        TxtI_KernelStatus.Foreground = new global::System.Windows.Media.SolidColorBrush(
            status switch
            {
                global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Connected  => global::System.Windows.Media.Color.FromRgb(0x5C, 0xE6, 0x92),
                global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Degraded   => global::System.Windows.Media.Color.FromRgb(0xFB, 0xBF, 0x24),
                global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Error      => global::System.Windows.Media.Color.FromRgb(0xFC, 0xA5, 0xA5),
                global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Connecting or
                global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXStatus.Reconnecting => global::System.Windows.Media.Color.FromRgb(0x60, 0xA5, 0xFA),
                _ => global::System.Windows.Media.Color.FromRgb(0x9A, 0xA0, 0xA6),
            });

        // The transport state is read directly from the WebSocket transport singleton, not from
        // AppState. It can therefore differ from the kernel status shown above it.
        var isConnected = global::BRINOTRO.TrayTool.SpryClaw.Transport.OCWebSocketTransport.Instance.IsConnected;
        TxtI_TransportState.Text = isConnected ? global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.transport.connected") : global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.transport.disconnected");
        TxtI_TransportState.Foreground = new global::System.Windows.Media.SolidColorBrush(
            isConnected
                ? global::System.Windows.Media.Color.FromRgb(0x5C, 0xE6, 0x92)
                : global::System.Windows.Media.Color.FromRgb(0x9A, 0xA0, 0xA6));

        TxtI_SessionCount.Text = sessions.ToString();
        // An empty or null last error is shown as an em dash rather than a blank field.
        TxtI_LastError.Text    = string.IsNullOrEmpty(lastError) ? "—" : lastError;
    }

    private async global::System.Threading.Tasks.Task RefreshSpryChannelsAsync()
    {
        var snapshot = global::BRINOTRO.TrayTool.SpryClaw.Channel.ChannelMonitor.Instance.GetSnapshot();
        var summary = global::BRINOTRO.TrayTool.SpryClaw.Channel.ChannelMonitor.Instance.GetCountSummary();
        int total = summary.total;
        int connected = summary.connected;

        // SelectMany lets BuildChannelRows return any number of rows per channel, zero included.
        // ToList materializes the rows on the calling thread before they are handed to the
        // Dispatcher.
        var rows = snapshot
            .SelectMany(BuildChannelRows)
            .ToList();

        // total and connected are copied into locals first, so the UI-thread delegate only touches
        // precomputed values and not the monitor.
        await base.Dispatcher.InvokeAsync(delegate
        {
            SpryChannelList.ItemsSource = rows;
            TxtI_ChannelSummary.Text = $"通道统计：共 {total} 个，已连接 {connected} 个";
        }, global::System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RefreshSprySessionList()
    {
        // Each session snapshot becomes one row. The message count is passed into a localized
        // format string, and the idle time comes from FormatIdleTime.
        var rows = global::BRINOTRO.TrayTool.SpryClaw.Session.SessionManager.Instance
            .GetAllSnapshots()
            .Select(s => new SprySessionRowVm
            {
                SessionKey   = s.Key,
                StateText    = s.StreamState.ToString(),
                MessageCount = global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.session.messages", s.MessageCount),
                IdleTime     = FormatIdleTime(s.LastActivityAt),
            })
            .ToList();

        SprySessionList.ItemsSource = rows;
        // The "no sessions" placeholder is visible exactly when the row list is empty.
        TxtI_SessionListEmpty.Visibility = rows.Count == 0
            ? global::System.Windows.Visibility.Visible
            : global::System.Windows.Visibility.Collapsed;
    }

    private void RefreshSpryAdapterList()
    {
        var registry = global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXOrchestrator.Instance.Registry;
        // With no registry, the list is cleared to null instead of being left with stale rows.
        if (registry == null)
        {
            SpryAdapterList.ItemsSource = null;
            return;
        }

        var stats = registry.GetStats();
        // The Priority field holds the localized total-call text. Status is ok only when
        // ErrorCount is exactly zero; one error or more switches both the text and the colour.
        var rows = stats.Select(s => new SpryAdapterRowVm
        {
            Name       = s.Name,
            Priority   = global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.adapter.calls", s.TotalCalls),
            Stats      = global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.adapter.stats", s.ErrorCount, s.AvgLatencyMs),
            StatusText = s.ErrorCount == 0 ? global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.adapter.status.ok") : global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.adapter.status.errors"),
            StatusColor = new global::System.Windows.Media.SolidColorBrush(
                s.ErrorCount == 0
                    ? global::System.Windows.Media.Color.FromRgb(0x5C, 0xE6, 0x92)
                    : global::System.Windows.Media.Color.FromRgb(0xFC, 0xA5, 0xA5)),
        }).ToList();

        SpryAdapterList.ItemsSource = rows;
    }

    private static string FormatIdleTime(global::System.DateTime lastActivity)
    {
        // Elapsed time is measured against UtcNow, so lastActivity is expected in UTC. A future
        // timestamp gives a negative value and lands in the seconds branch.
        var elapsed = global::System.DateTime.UtcNow - lastActivity;
        // Values are truncated, not rounded. For example, 90 s elapsed fails the first test and
        // gives 1 minute, and 3,700 s gives 1 hour.
        if (elapsed.TotalSeconds < 60)  return global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.idle.seconds", (int)elapsed.TotalSeconds);
        if (elapsed.TotalMinutes < 60)  return global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.idle.minutes", (int)elapsed.TotalMinutes);
        return global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.idle.hours", (int)elapsed.TotalHours);
    }

    private async void BtnI_RestartKernel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        AppendLog(global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.kernel_restart"), "INFO");
        BtnI_RestartKernel.IsEnabled = false;
        try
        {
            // The default CancellationToken means the restart is never cancelled from here. The
            // window waits until the orchestrator returns or throws.
            await global::BRINOTRO.TrayTool.SpryClaw.Orchestration.SpryClawXOrchestrator.Instance
                .RestartAsync(default(global::System.Threading.CancellationToken));
            AppendLog(global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.kernel_restart_ok"), "PASS");
            await base.Dispatcher.InvokeAsync(RefreshSpryKernelCard, global::System.Windows.Threading.DispatcherPriority.Background);
        }
        catch (global::System.Exception ex)
        {
            AppendLog(global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.kernel_restart_fail", ex.Message), "FAIL");
        }
        finally
        {
            await base.Dispatcher.InvokeAsync(() => BtnI_RestartKernel.IsEnabled = true,
                global::System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private async void BtnI_RefreshKernel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        AppendLog(global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.kernel_refresh"), "INFO");
        try
        {
            // Each step is awaited in turn, so a failure in an early step skips the later ones and
            // only the FAIL line is logged. This handler never disables its button.
            await base.Dispatcher.InvokeAsync(RefreshSpryKernelCard, global::System.Windows.Threading.DispatcherPriority.Background);
            // Called directly here. It reads the monitor on the current thread and still marshals
            // its list assignment through the Dispatcher.
            await RefreshSpryChannelsAsync();
            await base.Dispatcher.InvokeAsync(RefreshSprySessionList, global::System.Windows.Threading.DispatcherPriority.Background);
            await base.Dispatcher.InvokeAsync(RefreshSpryAdapterList, global::System.Windows.Threading.DispatcherPriority.Background);
            AppendLog(global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.kernel_refresh_ok"), "PASS");
        }
        catch (global::System.Exception ex)
        {
            AppendLog(global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.kernel_refresh_fail", ex.Message), "FAIL");
        }
    }

    private async void BtnI_RefreshChannels_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        AppendLog(global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.channels_refresh"), "INFO");
        BtnI_RefreshChannels.IsEnabled = false;
        try
        {
            // A false result is still logged at PASS level, with the cached-data message. The list
            // is rebuilt from the current snapshot either way.
            bool refreshed = await global::BRINOTRO.TrayTool.SpryClaw.Channel.ChannelMonitor.Instance
                .RefreshAsync(default(global::System.Threading.CancellationToken));
            await RefreshSpryChannelsAsync();
            AppendLog(refreshed ? global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.channels_refresh_ok") : global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.channels_refresh_cached"), "PASS");
        }
        catch (global::System.Exception ex)
        {
            AppendLog(global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.channels_refresh_fail", ex.Message), "FAIL");
        }
        finally
        {
            await base.Dispatcher.InvokeAsync(() => BtnI_RefreshChannels.IsEnabled = true,
                global::System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    private async void BtnI_RefreshSessions_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        AppendLog(global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.sessions_refresh"), "INFO");
        try
        {
            await base.Dispatcher.InvokeAsync(RefreshSprySessionList, global::System.Windows.Threading.DispatcherPriority.Background);
            // The logged count comes from AppState, not from the rows just built, so it can differ
            // from the number of items shown.
            int count = global::BRINOTRO.TrayTool.Core.AppState.Instance.SpryClawXActiveSessions;
            AppendLog(global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.sessions_count", count), "PASS");
        }
        catch (global::System.Exception ex)
        {
            AppendLog(global::BRINOTRO.TrayTool.I18n.L10n.T("diag.i.log.sessions_refresh_fail", ex.Message), "FAIL");
        }
    }

    // ── Tab I: OC 连接诊断：状态设置 ─────────────────────────────────────

    private void SetOcTestBadge(System.Windows.Controls.TextBlock ctrl, OcTestState state)
    {
        // Each state maps to a label and a hex colour. Any state not listed falls to the plain
        // dash with the same colour as Skip.
        var (text, hex) = state switch
        {
            OcTestState.Pass    => ("✓ 通过", "#4DDB6F"),
            OcTestState.Fail    => ("✗ 失败", "#FF5555"),
            OcTestState.Running => ("…测试中", "#FFA94D"),
            OcTestState.Skip    => ("— 跳过", "#4A5060"),
            _                   => ("—", "#4A5060"),
        };
        ctrl.Text       = text;
        ctrl.Foreground = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)!);
    }

    private void UpdateOcTestCards()
    {
        // All four badges are rewritten from the stored fields. A single test run therefore also
        // redraws the other three with their last stored results.
        SetOcTestBadge(TxtI_OcTestToken,     _ocTestToken);
        SetOcTestBadge(TxtI_OcTestHandshake, _ocTestHandshake);
        SetOcTestBadge(TxtI_OcTestHeartbeat, _ocTestHeartbeat);
        SetOcTestBadge(TxtI_OcTestEcho,      _ocTestEcho);
        // The run time is stamped in local time when the cards are updated, not when the tests
        // started.
        TxtI_OcTestLastRun.Text = System.DateTime.Now.ToString("MM-dd HH:mm:ss");
    }

    // ── Tab I: OC 连接诊断：按钮事件 ─────────────────────────────────────

    private async void BtnI_TestAll_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        BtnI_TestAll.IsEnabled = false;
        AppendLog("══════════ OC 连接诊断全测开始 ══════════", "HEAD");
        AppendLog($"测试时间: {System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  内核版本: {"2.1.5.0"}", "INFO");

        // The tests run strictly one after another, each awaited, so T2 starts only after T1 has
        // set its result field.
        await RunTestToken();
        await RunTestHandshake();
        await RunTestHeartbeat();
        await RunTestEcho();

        // Only Pass counts, and Skip and Fail count the same. Example: Pass, Fail, Skip, Pass
        // gives total 2, and since 0 < 2 < 4 the verdict is WARN. All four passing gives PASS, and
        // none gives FAIL.
        int total = new[] { _ocTestToken, _ocTestHandshake, _ocTestHeartbeat, _ocTestEcho }
            .Count(s => s == OcTestState.Pass);
        int max = 4;
        var verdict = total == max ? "PASS" : total > 0 ? "WARN" : "FAIL";
        AppendLog($"══════════ 全测完成: {total}/{max} 通过 ══════════", verdict);

        await base.Dispatcher.InvokeAsync(UpdateOcTestCards, global::System.Windows.Threading.DispatcherPriority.Background);
        // Set directly, after the awaited card update, instead of in a finally block like the [H]
        // handlers.
        BtnI_TestAll.IsEnabled = true;
    }

    private async void BtnI_TestToken_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        BtnI_TestToken.IsEnabled = false;
        await RunTestToken();
        await base.Dispatcher.InvokeAsync(UpdateOcTestCards, global::System.Windows.Threading.DispatcherPriority.Background);
        BtnI_TestToken.IsEnabled = true;
    }

    // ── T1：Token 验证 ────────────────────────────────────────────────────
    // Step 1: DPAPI 读取（OCAuthManager.GetTokenAsync 内部完成解密）
    // Step 2: CheckTokenAsync — 超时 10 秒
    // Step 3: scope 检查（来自 TokenMeta）

    private async global::System.Threading.Tasks.Task RunTestToken()
    {
        // The badge is switched to Running and awaited before any work starts, so the user sees
        // the in-progress state during the slow steps.
        await base.Dispatcher.InvokeAsync(() =>
        {
            _ocTestToken = OcTestState.Running;
            SetOcTestBadge(TxtI_OcTestToken, _ocTestToken);
        }, global::System.Windows.Threading.DispatcherPriority.Background);
        AppendLog("── T1 Token 验证 ──", "INFO");
        try
        {
            var auth = global::BRINOTRO.TrayTool.SpryClaw.Auth.OCAuthManager.Instance;

            var sw = global::System.Diagnostics.Stopwatch.StartNew();
            // The stopwatch measures only GetTokenAsync, which is called with no cancellation. The
            // ten-second limit applies to CheckTokenAsync alone.
            var token = await auth.GetTokenAsync(default(global::System.Threading.CancellationToken));
            sw.Stop();
            AppendLog($"  Token DPAPI 解密耗时: {sw.ElapsedMilliseconds}ms", "INFO");
            global::BRINOTRO.TrayTool.SpryClaw.Infrastructure.SpryLogger.Instance.Debug(Tag_OcTest,
                $"Token decrypt latency={sw.ElapsedMilliseconds}ms");

            // A null, empty or whitespace token fails the test at once. CheckTokenAsync is never
            // called in that case.
            if (string.IsNullOrWhiteSpace(token))
            {
                AppendLog("  [FAIL] Token 为空 — 请先在 Settings > SpryClawX 完成 OC 授权", "FAIL");
                AppendLog("  诊断提示: 进入 Settings > SpryClawX，填写 OC Token 并保存", "INFO");
                global::BRINOTRO.TrayTool.SpryClaw.Infrastructure.SpryLogger.Instance.Warn(Tag_OcTest, "Token empty: authorization not configured");
                _ocTestToken = OcTestState.Fail;
                return;
            }

            // Token 脱敏展示（前6后4，不打印全文）
            var tokenPreview = token.Length > 12
                ? token[..6] + "…" + token[^4..]
                : $"(len={token.Length}, too short)";
            AppendLog($"  Token 预览   : {tokenPreview}  (总长 {token.Length} chars)", "INFO");
            global::BRINOTRO.TrayTool.SpryClaw.Infrastructure.SpryLogger.Instance.Debug(Tag_OcTest,
                $"Token present preview={tokenPreview} len={token.Length}");

            var sw2 = global::System.Diagnostics.Stopwatch.StartNew();
            // The source cancels after ten seconds. Disposing it at the end of the method releases
            // its timer.
            using var cts = new global::System.Threading.CancellationTokenSource(
                global::System.TimeSpan.FromSeconds(10));
            global::BRINOTRO.TrayTool.SpryClaw.Auth.TokenValidationResult result =
                await auth.CheckTokenAsync(cts.Token);
            sw2.Stop();

            AppendLog($"  CheckToken 耗时: {sw2.ElapsedMilliseconds}ms  结果: {result}", "INFO");
            global::BRINOTRO.TrayTool.SpryClaw.Infrastructure.SpryLogger.Instance.Debug(Tag_OcTest,
                $"CheckToken result={result} latency={sw2.ElapsedMilliseconds}ms");

            // Each branch sets _ocTestToken. An unrecognized result becomes Skip, which
            // BtnI_TestAll_Click does not count as a pass.
            switch (result)
            {
                case global::BRINOTRO.TrayTool.SpryClaw.Auth.TokenValidationResult.Valid:
                    AppendLog("  [T1 PASS] Token 有效（服务端验证通过）", "PASS");
                    // Pass is set before the scope lookup. A missing scope or a failed metadata
                    // read only adds log lines and never downgrades T1.
                    _ocTestToken = OcTestState.Pass;

                    // scope 来自 TokenMeta
                    try
                    {
                        var meta = await auth.GetTokenMetaAsync(default(global::System.Threading.CancellationToken));
                        if (meta != null)
                        {
                            // Null scopes are treated as an empty array. That makes both checks
                            // below false and produces both warnings.
                            var scopes = meta.Scopes ?? System.Array.Empty<string>();
                            AppendLog($"  Token 作用域: [{string.Join(", ", scopes)}]", "INFO");

                            // 关键：detect missing operator.admin scope
                            // 没有此 scope，chat.reply RPC 会返回 "missing scope: operator.admin"
                            bool hasAdmin = System.Array.Exists(scopes,
                                s => string.Equals(s, "operator.admin", System.StringComparison.OrdinalIgnoreCase));
                            bool hasWrite = System.Array.Exists(scopes,
                                s => string.Equals(s, "operator.write", System.StringComparison.OrdinalIgnoreCase));

                            if (!hasAdmin)
                            {
                                AppendLog("  ⚠ [T1 WARN] Token 缺少 operator.admin 作用域。", "WARN");
                                AppendLog("    chat.reply RPC 将返回 \"missing scope: operator.admin\" 错误。", "WARN");
                                AppendLog("    解决：在 OC 管理后台重新申请含 operator.admin 的 Token，", "WARN");
                                AppendLog("    然后在 设置 → SpryClawX → API Token 中更新。", "WARN");
                            }
                            else
                            {
                                AppendLog("  ✓ operator.admin scope 已确认，chat.reply 可用", "INFO");
                            }

                            if (!hasWrite)
                            {
                                AppendLog("  ⚠ [T1 WARN] Token 缺少 operator.write 作用域，channels.status 可能不可用。", "WARN");
                            }
                        }
                    }
                    catch { /* scope 读取失败不影响 T1 整体结果 */ }
                    break;

                case global::BRINOTRO.TrayTool.SpryClaw.Auth.TokenValidationResult.Expired:
                    AppendLog("  [T1 FAIL] Token 已过期 — 请刷新授权", "FAIL");
                    global::BRINOTRO.TrayTool.SpryClaw.Infrastructure.SpryLogger.Instance.Warn(Tag_OcTest, "Token expired");
                    _ocTestToken = OcTestState.Fail;
                    break;

                case global::BRINOTRO.TrayTool.SpryClaw.Auth.TokenValidationResult.NotFound:
                    AppendLog("  [T1 FAIL] Token 文件不存在 — 请重新授权", "FAIL");
                    _ocTestToken = OcTestState.Fail;
                    break;

                case global::BRINOTRO.TrayTool.SpryClaw.Auth.TokenValidationResult.Corrupted:
                    AppendLog("  [T1 FAIL] Token 文件损坏（DPAPI 解密失败）— 请删除并重新授权", "FAIL");
                    global::BRINOTRO.TrayTool.SpryClaw.Infrastructure.SpryLogger.Instance.Warn(Tag_OcTest, "Token corrupted DPAPI failure");
                    _ocTestToken = OcTestState.Fail;
                    break;

                default:
                    AppendLog($"  [T1 WARN] 未知验证结果: {result}", "WARN");
                    _ocTestToken = OcTestState.Skip;
                    break;
            }
        }
        catch (global::System.OperationCanceledException)
        {
            AppendLog("  [T1 FAIL] CheckToken 超时（10s）— 网络或 OC 服务器无响应", "FAIL");
            global::BRINOTRO.TrayTool.SpryClaw.Infrastructure.SpryLogger.Instance.Warn(Tag_OcTest, "CheckToken timeout 10s");
            _ocTestToken = OcTestState.Fail;
        }
        catch (global::System.Exception ex)
        {
            // Other exceptions are logged with their type name and message, sent to SpryLogger
            // with the exception, and T1 is marked Fail.
            AppendLog("  [T1 FAIL] Token 验证异常: " + ex.GetType().Name + " — " + ex.Message, "FAIL");
            global::BRINOTRO.TrayTool.SpryClaw.Infrastructure.SpryLogger.Instance.Error(Tag_OcTest, "Token validation exception", ex);
            _ocTestToken = OcTestState.Fail;
        }
    }
}
