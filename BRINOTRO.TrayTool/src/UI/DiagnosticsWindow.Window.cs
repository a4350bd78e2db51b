/*
 * Hosts a single-instance WPF diagnostics window that runs self-checks and writes colour-coded
 * results into a log pane. ShowWindow creates or re-activates the one instance. The constructor
 * wires close-time cleanup, the elapsed-time clock and each tab's setup. Button handlers call
 * shared test routines such as TestIpcAsync and TestCdpProbeAsync, either alone or chained through
 * RunTabAAsync and RunTabBAsync. Every result goes through AppendLog, which marshals to the
 * dispatcher and keeps the plain-text buffer, line count and PASS/FAIL tallies in step. SetStatus
 * toggles the busy flag, the status light and the timer around each run.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Threading;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.IPC;

using AppColors = BRINOTRO.TrayTool.UI.UIColors;

namespace BRINOTRO.TrayTool.UI
{
    public partial class DiagnosticsWindow : Window
    {
        /// <summary>
        /// Keeps at most one live window: a second call while the constructor or Show is still
        /// running returns at once, and a call while a loaded instance exists only brings that
        /// window to the front.
        /// </summary>
        public static void ShowWindow()
        {
            // Guards against a nested call during construction, which would otherwise create a
            // second window before _instance is assigned.
            if (_isCreating) return;
            if (_instance != null && _instance.IsLoaded) { _instance.Activate(); return; }
            _isCreating = true;
            // The finally clears the flag even if the constructor throws, so a failed open does
            // not block every later call.
            try { _instance = new DiagnosticsWindow(); _instance.Show(); }
            finally { _isCreating = false; }
        }

        /// <summary>
        /// Named controls are only usable after InitializeComponent, so every step that touches
        /// TxtBuildBadge, the snapshot fields or the tab panels must come after it.
        /// </summary>
        private DiagnosticsWindow()
        {
            InitializeComponent();

            // 状态
            Closed += (_, _) =>
            {
                // Clearing the static reference lets the next ShowWindow call build a fresh window
                // instead of activating a closed one.
                _instance = null;
                // Cancels any test run still in progress, so chained probes stop at their next
                // cancellation check instead of logging into a closed window.
                _runCts?.Cancel();
                // The AppState and diagnostic-store singletons hold these handlers, so detaching
                // them here stops them from keeping the closed window alive or updating controls
                // that no longer exist.
                AppState.Instance.PropertyChanged -= OnAppStatePropertyChanged;
                AppState.Instance.PropertyChanged -= OnAppStatePropertyChanged_TabI;
                BRINOTRO.TrayTool.TTNet.Diagnostics.TTNetDiagStore.Instance.NewEntry -= OnTTNetNewLogEntry;
                BRINOTRO.TrayTool.TTNet.Diagnostics.TTNetDiagStore.Instance.NewConnEvent -= OnTTNetNewConnEvent;
                // Each subscription handle in _ttSubs6 is disposed and the list emptied, so
                // nothing keeps feeding the closed window.
                foreach (var s in _ttSubs6) s.Dispose();
                _ttSubs6.Clear();
                _ttnetHealthSub?.Dispose(); _ttnetHealthSub = null;
                // Pro 10/11 清理
                _proRefreshTimer?.Stop(); _proRefreshTimer = null;
                // The timer is stopped before the Pro subscriptions are disposed, so no refresh
                // tick runs against handles that have already been released.
                foreach (var s in _proSubs) s.Dispose();
                _proSubs.Clear();
                AppState.Instance.PropertyChanged -= OnAppStatePropertyChanged_Rpa;
            };

            // 计时
            _elapsedTimer.Tick += (_, _) =>
            {
                // The clock is measured from _startTime, which SetStatus resets whenever a run
                // starts.
                var e = DateTime.Now - _startTime;
                // Total minutes are not capped at 59: 125 seconds becomes "02:05" and 3725 seconds
                // becomes "62:05".
                TxtElapsed.Text = $"{(int)e.TotalMinutes:D2}:{e.Seconds:D2}";
            };

            // Build 徽章
            TxtBuildBadge.Text = "FULL";
            // The badge text and colour are fixed here and do not depend on any runtime check.
            TxtBuildBadge.Foreground = new SolidColorBrush(Color.FromRgb(167, 139, 250));

            // 快照
            RefreshSnapshot();

            // The snapshot and banner are filled before the tab setup calls, so the header already
            // shows state when the panels load.
            UpdateWebCompanionBanner();

            // ClawX 客户端面板初始化
            InitClawXTab();
            // The tab setup calls run one after another in this order, each after the shared
            // header state above is in place.
            InitSpryClawXTab();

            // LFV 面板初始化
            InitLfvTab();

            // TTNet Bypass 面板初始化
            InitTTNetTab();

            // TTNet Bypass 健康状态面板初始化
            InitTTNetHealthTab();

            // Pro 面板初始化
            InitProTab();
            // Close-time cleanup undoes the Pro and RPA subscriptions made from these calls.
            InitRpaTabs();

            // Cubit 面板初始化
            InitCubitBarTab();
        }

        // ════════ 日志输出 ════════
        private readonly StringBuilder _logBuffer = new();
        /// <summary>
        /// A DispatcherTimer fires on the UI thread, so its Tick handler can write TxtElapsed
        /// directly without going through Dispatcher.InvokeAsync.
        /// </summary>
        private readonly DispatcherTimer _elapsedTimer = new() { Interval = TimeSpan.FromSeconds(1) };

        /// <summary>
        /// Starts at -1 and is not changed by any code shown here.
        /// </summary>
        private int _spryChatBusToken = -1;
        /// <summary>
        /// Holds subscription handles that the Closed handler disposes and clears.
        /// </summary>
        private readonly List<IDisposable> _ttSubs6 = new();
        private DateTime _lastPositionRefresh = DateTime.MinValue;
        private readonly List<TtsMSessionVm> _ttsSessionHistory = new();
        private readonly StringBuilder _ttsMLogBuffer = new();
        /// <summary>
        /// Disposed and cleared on close, after the Pro refresh timer has been stopped.
        /// </summary>
        private readonly List<IDisposable> _proSubs = new();
        private readonly List<string> _pro10EventLog = new();
        /// <summary>
        /// A queue keeps entries in the order they were added, oldest first.
        /// </summary>
        private readonly Queue<AuthHistoryVm> _pro11History = new();
        private readonly StringBuilder _pro11LogSb = new();
        private readonly StringBuilder _pro12EventLogSb = new();
        private readonly StringBuilder _pro13EventLogSb = new();
        private readonly StringBuilder _pro14EventLogSb = new();
        private readonly List<string> _rpaActionLog = new();
        private bool _rpaLiveModeEnabled = true;
        private readonly List<object[]> _cbTestRows = new();

        /// <summary>
        /// Safe to call from any thread because all work is posted to the dispatcher at Background
        /// priority. As a result the line may appear a little after the call returns, and calls
        /// made in order from one thread keep their order. _logBuffer receives only the raw text,
        /// while the on-screen Run adds a time and level prefix, so exported files contain no
        /// timestamps or levels.
        /// </summary>
        private async void AppendLog(string text, string level = "INFO")
        {
            await Dispatcher.InvokeAsync(() =>
            {
                // The plain-text copy is what both save buttons write to disk.
                _logBuffer.AppendLine(text);
                _lineCount++;
                // Any level not in the switch, including "INFO", gets the default grey-lavender
                // colour.
                var run = new Run($"[{DateTime.Now:HH:mm:ss}] [{level}] {text}\n")
                {
                    Foreground = level switch
                    {
                        "PASS" => new SolidColorBrush(AppColors.Success),
                        "FAIL" => new SolidColorBrush(AppColors.Error),
                        "WARN" => new SolidColorBrush(AppColors.Warning),
                        "SKIP" => new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                        "HEAD" => new SolidColorBrush(Color.FromRgb(147, 197, 253)),
                        _      => new SolidColorBrush(Color.FromRgb(180, 180, 200))
                    }
                };
                TxtLog.Inlines.Add(run);
                TxtLineCount.Text = $"{_lineCount} 行";
                // Only PASS and FAIL are tallied. WARN, SKIP and HEAD lines count toward the line
                // total but have no counter of their own.
                switch (level)
                {
                    case "PASS": _passCount++; TxtPassCount.Text = _passCount.ToString(); break;
                    case "FAIL": _failCount++; TxtFailCount.Text = _failCount.ToString(); break;
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Posts to the dispatcher like AppendLog, so it can be called from the background
        /// Bridge-init task. _isRunning therefore changes only once the posted callback runs, not
        /// when SetStatus returns.
        /// </summary>
        private void SetStatus(string text, bool isLoading = false)
        {
            Dispatcher.InvokeAsync(() =>
            {
                TxtStatus.Text = text;
                _isRunning = isLoading;
                EllStatus.Fill = new SolidColorBrush(
                    isLoading ? Color.FromRgb(110, 231, 183) : Color.FromRgb(64, 64, 80));
                BtnRunAll.IsEnabled = !isLoading;
                // A busy status resets _startTime and starts the one-second clock, and the idle
                // status stops it. The last shown elapsed value stays visible until the next run
                // starts.
                if (isLoading) { _startTime = DateTime.Now; _elapsedTimer.Start(); }
                else _elapsedTimer.Stop();
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Reads AppState synchronously and writes controls directly, so it must run on the UI
        /// thread. Any exception is logged as WARN and the remaining fields keep their old values.
        /// </summary>
        private void RefreshSnapshot()
        {
            try
            {
                var s = AppState.Instance;
                bool ipc = s.IpcConnected;
                TxtSnapIpc.Text = ipc ? "已连接" : "未连接";
                TxtSnapIpc.Foreground = new SolidColorBrush(
                    ipc ? Color.FromRgb(110, 231, 183) : Color.FromRgb(252, 165, 165));
                TxtSnapVersion.Text = Constants.AppVersion;
                TxtSnapLicense.Text = s.LicenseStatus.ToString();
            }
            catch (Exception ex) { AppendLog("快照读取异常: " + ex.Message, "WARN"); }
        }

        // ════════ TCP 端口探测 ════════
        private static async Task<bool> ProbeTcpPortAsync(string host, int port, int timeoutMs = 800)
        {
            // The token cancels the connect after timeoutMs (800 ms by default), so an unreachable
            // host costs at most about that long instead of the OS connect timeout.
            using var cts = new CancellationTokenSource(timeoutMs);
            // Timeouts, refusals, DNS failures and bad host strings all end in the catch and
            // return false. A caller therefore cannot tell "closed" from "timed out".
            try
            {
                using var tcp = new TcpClient();
                await tcp.ConnectAsync(host, port, cts.Token);
                return true;
            }
            catch { return false; }
        }

        // ════════ 顶栏 ════════
        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click returns without calling DragMove, so only single presses start a
            // window drag.
            if (e.ClickCount == 2) return;
            DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Resets the visible log, the export buffer and all three counters together, so later
        /// saves and tallies start from zero.
        /// </summary>
        private void BtnLog_ClearLog_Click(object sender, RoutedEventArgs e)
        {
            TxtLog.Inlines.Clear();
            _logBuffer.Clear();
            _lineCount = 0; _passCount = 0; _failCount = 0;
            TxtLineCount.Text = "0 行";
            TxtPassCount.Text = "0";
            TxtFailCount.Text = "0";
        }

        /// <summary>
        /// Writes UTF-8 without a byte-order mark. A write failure, such as a locked or read-only
        /// file, is logged as FAIL rather than thrown.
        /// </summary>
        private void BtnLog_SaveAs_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出诊断日志",
                Filter = "文本文件 (*.txt)|*.txt|日志文件 (*.log)|*.log|所有文件 (*.*)|*.*",
                FileName = $"brinotro_diag_{DateTime.Now:yyyyMMdd_HHmmss}.txt",
                DefaultExt = ".txt"
            };
            // ShowDialog returns a nullable bool, and only an explicit true (the user confirmed a
            // file name) leads to a write.
            if (dlg.ShowDialog(this) == true)
            {
                try
                {
                    File.WriteAllText(dlg.FileName, _logBuffer.ToString(),
                        new UTF8Encoding(false));
                    AppendLog($"日志已保存: {dlg.FileName}", "PASS");
                }
                catch (Exception ex) { AppendLog("保存失败: " + ex.Message, "FAIL"); }
            }
        }

        /// <summary>
        /// The file name carries a second-resolution timestamp, so two saves within the same second
        /// target the same file and the second overwrites the first.
        /// </summary>
        private void BtnLog_SaveDesktop_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    $"brinotro_diag_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                File.WriteAllText(path, _logBuffer.ToString(), new UTF8Encoding(false));
                AppendLog($"日志已保存到桌面: {Path.GetFileName(path)}", "PASS");
            }
            catch (Exception ex) { AppendLog("保存失败: " + ex.Message, "FAIL"); }
        }

        // ════════ 执行控制 ════════
        private async void BtnRunAll_Click(object sender, RoutedEventArgs e)
        {
            // Ignores the click while a run is marked busy. The fresh CancellationTokenSource is
            // the one the Closed handler cancels.
            if (_isRunning) return;
            _runCts = new CancellationTokenSource();
            SetStatus("一键全套测试运行中…", true);
            AppendLog("═══════════════ 一键全套测试 ═══════════════", "HEAD");

            // Tab A runs fully before Tab B, and both share one token, so a cancel during A also
            // skips B.
            try
            {
                // Tab A
                await RunTabAAsync(_runCts.Token);
                // Tab B
                await RunTabBAsync(_runCts.Token);
                // 提示其他 Tab
                AppendLog("Tab C/D/E/F/G 需手动在各标签页触发（涉及外部浏览器 / 文件 / 参数配置）", "SKIP");
            }
            catch (OperationCanceledException) { AppendLog("测试已取消", "WARN"); }
            catch (Exception ex) { AppendLog("全套测试异常: " + ex.Message, "FAIL"); }
            finally { SetStatus("就绪", false); }
        }

        // ════════ Tab A 快速动作 ════════
        private async void BtnA_QuickAll_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same busy guard and token handling as the run-all button, but runs only the
            // Tab A chain.
            if (_isRunning) return;
            _runCts = new CancellationTokenSource();
            SetStatus("Tab A 快速测试…", true);
            try { await RunTabAAsync(_runCts.Token); }
            finally { SetStatus("就绪", false); }
        }

        /// <summary>
        /// Runs the IPC, system-info and network checks in sequence. A cancellation thrown in one
        /// check stops the rest and propagates to the caller.
        /// </summary>
        private async Task RunTabAAsync(CancellationToken ct)
        {
            AppendLog("── Tab A: 基础功能测试 ──", "HEAD");
            await TestIpcAsync(ct);
            await TestSysInfoAsync(ct);
            await TestNetProbeAsync(ct);
        }

        // ════════ A1. IPC ════════
        private async void BtnA_IpcPing_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the quick-run buttons, this handler does not check _isRunning before
            // replacing _runCts.
            _runCts = new CancellationTokenSource();
            SetStatus("IPC Ping…", true);
            try { await TestIpcAsync(_runCts.Token); }
            finally { SetStatus("就绪", false); }
        }

        /// <summary>
        /// When IPC is connected it only reports the last pong. When not, it falls back to a raw
        /// TCP probe of the port typed in TxtA_IpcPort on the loopback address. Non-numeric text
        /// skips the probe silently after the WARN line.
        /// </summary>
        private async Task TestIpcAsync(CancellationToken ct)
        {
            AppendLog("IPC 连接测试…", "INFO");
            var state = AppState.Instance;
            if (!state.IpcConnected)
            {
                AppendLog("IPC 未连接 — 尝试探测端口", "WARN");
                if (int.TryParse(TxtA_IpcPort.Text.Trim(), out var port))
                {
                    bool ok = await ProbeTcpPortAsync("127.0.0.1", port);
                    AppendLog($"端口 {port} TCP 探测: {(ok ? "可达" : "不可达")}",
                        ok ? "PASS" : "FAIL");
                }
            }
            else
            {
                AppendLog("IPC 已连接", "PASS");
                // LastPongTime is converted with ToLocalTime, which treats it as UTC unless its
                // Kind says otherwise.
                AppendLog($"  最近 Pong 时间: {state.LastPongTime.ToLocalTime():HH:mm:ss} (UTC+local)", "INFO");
            }
        }

        private void BtnA_IpcStatus_Click(object sender, RoutedEventArgs e)
        {
            var state = AppState.Instance;
            AppendLog($"IPC 状态: {(state.IpcConnected ? "已连接" : "未连接")}",
                state.IpcConnected ? "PASS" : "WARN");
            AppendLog($"  Unity IPC 版本: {(string.IsNullOrEmpty(state.UnityIpcVersion) ? "—" : state.UnityIpcVersion)}", "INFO");
            // DateTime.MinValue means no pong has been recorded and is shown as a dash rather than
            // converted.
            var pong = state.LastPongTime == DateTime.MinValue
                ? "—"
                : state.LastPongTime.ToLocalTime().ToString("HH:mm:ss");
            AppendLog($"  最近 Pong: {pong} (UTC+local)", "INFO");
            RefreshSnapshot();
        }

        /// <summary>
        /// ForceReconnect returns before the connection is re-established, so the result has to be
        /// checked later with the status button.
        /// </summary>
        private void BtnA_IpcReconnect_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("强制重连 IPC…", "WARN");
            try
            {
                IpcClient.Instance.ForceReconnect();
                AppendLog("IPC 重连已触发（非同步，请稍候观察状态）", "INFO");
            }
            catch (Exception ex) { AppendLog("IPC 重连异常: " + ex.Message, "FAIL"); }
        }

        // ════════ A2. 系统信息 ════════
        private async void BtnA_SysInfo_Click(object sender, RoutedEventArgs e)
        {
            SetStatus("读取系统信息…", true);
            try { await TestSysInfoAsync(CancellationToken.None); }
            finally { SetStatus("就绪", false); }
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. The STA check therefore
        /// reflects whichever thread calls it, which is the UI thread when started from a button.
        /// </summary>
        private Task TestSysInfoAsync(CancellationToken ct)
        {
            AppendLog("── 系统环境摘要 ──", "HEAD");
            AppendLog($"  .NET 版本: {RuntimeInformation.FrameworkDescription}", "INFO");
            AppendLog($"  操作系统: {RuntimeInformation.OSDescription}", "INFO");
            AppendLog($"  PID: {Process.GetCurrentProcess().Id}", "INFO");
            AppendLog($"  STA 线程: {(Thread.CurrentThread.GetApartmentState() == ApartmentState.STA ? "是" : "否")}",
                Thread.CurrentThread.GetApartmentState() == ApartmentState.STA ? "PASS" : "WARN");
            AppendLog($"  编译: BRINOTRO_FULL", "PASS");
            return Task.CompletedTask;
        }

        // ════════ A3. 资源/路径 ════════
        private void BtnA_AppData_Click(object sender, RoutedEventArgs e)
        {
            string baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOTRO");
            var exists = Directory.Exists(baseDir);
            AppendLog($"AppData 路径: {baseDir}", exists ? "PASS" : "WARN");
            if (exists)
            {
                // Counts files in all subfolders, so large trees make this click slow on the UI
                // thread. An access error here is not caught.
                var count = Directory.GetFiles(baseDir, "*", SearchOption.AllDirectories).Length;
                AppendLog($"  文件数: {count}", "INFO");
            }
        }

        private void BtnA_ThreadModel_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("线程模型验证…", "INFO");
            // WPF controls require an STA thread, so a non-STA result here is logged as FAIL.
            AppendLog($"  当前线程: #{Thread.CurrentThread.ManagedThreadId}, STA={Thread.CurrentThread.GetApartmentState() == ApartmentState.STA}",
                Thread.CurrentThread.GetApartmentState() == ApartmentState.STA ? "PASS" : "FAIL");
            AppendLog($"  WPF Dispatcher 线程: #{Dispatcher.Thread.ManagedThreadId}", "INFO");
        }

        // ════════ A4. 应用状态 ════════
        private void BtnA_AppVersion_Click(object sender, RoutedEventArgs e)
        {
            // Shows "?" when the assembly name carries no version.
            var ver = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "?";
            AppendLog($"程序集版本: {ver}", "PASS");
            AppendLog($"Constants.AppVersion: {Constants.AppVersion}", "INFO");
        }

        private void BtnA_Config_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var cfg = ConfigurationManager.Instance.Current;
                AppendLog("TrayConfig 输出:", "HEAD");
                AppendLog($"  Version: {cfg.Version}", "INFO");
                AppendLog($"  Language: {cfg.General.Language}", "INFO");
                AppendLog($"  LogLevel: {cfg.General.LogLevel}", "INFO");
                // Agent is treated as off when the Agent section is null as well as when the flag
                // is false.
                bool agentOn = cfg.Agent?.EnableAgentRuntime == true;
                AppendLog($"  Agent.EnableAgentRuntime: {cfg.Agent?.EnableAgentRuntime}", agentOn ? "PASS" : "WARN");
                if (!agentOn)
                    AppendLog("  ⚠ Bridge 不会初始化！请在 brinotro_config.json 设置 agent.enableAgentRuntime=true", "WARN");
                AppendLog($"  Agent.EnableOmniAssistant: {cfg.Agent?.EnableOmniAssistant}",
                    cfg.Agent?.EnableOmniAssistant == true ? "PASS" : "WARN");
                AppendLog($"  Agent.EnableTutorial: {cfg.Agent?.EnableTutorial}", "INFO");
                AppendLog($"  Agent.EnableGroupManager: {cfg.Agent?.EnableGroupManager}", "INFO");
                AppendLog($"  Agent.EnableWebCompanion: {cfg.Agent?.EnableWebCompanion}", "INFO");
                AppendLog($"  Agent.EnableVectorSearch: {cfg.Agent?.EnableVectorSearch}", "INFO");
                AppendLog($"  Rpa.EnableL2Cdp: {cfg.Rpa?.EnableL2Cdp}", "INFO");
                AppendLog($"  Rpa.CdpPort: {cfg.Rpa?.CdpPort}", "INFO");
            }
            catch (Exception ex) { AppendLog("TrayConfig 读取异常: " + ex.Message, "FAIL"); }
        }

        /// <summary>
        /// Refreshes the header snapshot and always logs PASS; a read failure has already been
        /// logged as WARN by RefreshSnapshot.
        /// </summary>
        private void BtnA_Snapshot_Click(object sender, RoutedEventArgs e)
        {
            RefreshSnapshot();
            AppendLog("快照已刷新", "PASS");
        }

        // ════════ A5. 网络连通性 ════════
        private async void BtnA_NetProbe_Click(object sender, RoutedEventArgs e)
        {
            SetStatus("探测网络…", true);
            try { await TestNetProbeAsync(CancellationToken.None); }
            finally { SetStatus("就绪", false); }
        }

        /// <summary>
        /// Probes two public DNS servers over TCP 53. With the 800 ms timeout each, a fully offline
        /// machine takes about 1.6 seconds. The token is checked before each probe, not during one.
        /// </summary>
        private async Task TestNetProbeAsync(CancellationToken ct)
        {
            AppendLog("── 网络连通性探测 ──", "HEAD");
            // 核心端口
            var ports = new[] { ("8.8.8.8", 53, "Google DNS"), ("1.1.1.1", 53, "Cloudflare DNS") };
            foreach (var (host, port, label) in ports)
            {
                ct.ThrowIfCancellationRequested();
                bool ok = await ProbeTcpPortAsync(host, port);
                AppendLog($"  {label} ({host}:{port}): {(ok ? "可达" : "不可达")}", ok ? "PASS" : "WARN");
            }
        }

        private async void BtnA_OcProbe_Click(object sender, RoutedEventArgs e)
        {
            var parts = TxtA_OcHost.Text.Trim().Split(':');
            var host = parts[0];
            int port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 7891;
            AppendLog($"探测 OC: {host}:{port}…", "INFO");
            bool ok = await ProbeTcpPortAsync(host, port);
            AppendLog($"OC {host}:{port}: {(ok ? "可达" : "不可达")}", ok ? "PASS" : "FAIL");
        }

        private async void BtnA_OllamaProbe_Click(object sender, RoutedEventArgs e)
        {
            var parts = TxtA_OllamaHost.Text.Trim().Split(':');
            var host = parts[0];
            // Same host[:port] parsing as the OC probe, with 11434 as the fallback port.
            int port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 11434;
            AppendLog($"探测 Ollama: {host}:{port}…", "INFO");
            bool ok = await ProbeTcpPortAsync(host, port);
            AppendLog($"Ollama {host}:{port}: {(ok ? "可达" : "不可达")}", ok ? "PASS" : "FAIL");
        }

        // ════════ Tab B: 核心交互 ════════
        private async void BtnB_QuickAll_Click(object sender, RoutedEventArgs e)
        {
            if (_isRunning) return;
            _runCts = new CancellationTokenSource();
            SetStatus("Tab B 快速测试…", true);
            try { await RunTabBAsync(_runCts.Token); }
            finally { SetStatus("就绪", false); }
        }

        private async Task RunTabBAsync(CancellationToken ct)
        {
            AppendLog("── Tab B: 核心交互测试 ──", "HEAD");
            await TestCdpProbeAsync(ct);
            await TestRpaAsync(ct);
            await TestBridgeAsync(ct);
        }

        // ════════ B1. CDP 探测 ════════
        private async void BtnB_CdpProbe_Click(object sender, RoutedEventArgs e)
        {
            _runCts = new CancellationTokenSource();
            SetStatus("CDP 探测…", true);
            try { await TestCdpProbeAsync(_runCts.Token); }
            finally { SetStatus("就绪", false); }
        }

        /// <summary>
        /// Unparseable port text falls back to 9222. The HTTP version check runs only after the TCP
        /// probe succeeds.
        /// </summary>
        private async Task TestCdpProbeAsync(CancellationToken ct)
        {
            if (!int.TryParse(TxtB_CdpPort.Text.Trim(), out var port)) port = 9222;
            var host = TxtB_CdpHost.Text.Trim();
            AppendLog($"CDP 端口探测 {host}:{port}…", "INFO");
            bool cdpAlive = await ProbeTcpPortAsync(host, port);
            AppendLog($"CDP 端口 {port}: {(cdpAlive ? "可达" : "不可达")}", cdpAlive ? "PASS" : "WARN");

            if (cdpAlive)
            {
                // 尝试 /json/version 验证 CDP
                ct.ThrowIfCancellationRequested();
                try
                {
                    // Any failure here, including cancellation of this request and a response
                    // without a "Browser" property, is caught and logged as WARN. It does not end
                    // the chained run.
                    var json = await _http.GetStringAsync($"http://{host}:{port}/json/version", ct);
                    using var doc = JsonDocument.Parse(json);
                    var browser = doc.RootElement.GetProperty("Browser").GetString();
                    AppendLog($"  浏览器: {browser}", "PASS");
                }
                catch (Exception ex)
                {
                    AppendLog($"  /json/version 解析失败: {ex.Message}", "WARN");
                }
            }
        }

        /// <summary>
        /// This request takes no cancellation token, so closing the window does not stop it.
        /// </summary>
        private async void BtnB_CdpTargets_Click(object sender, RoutedEventArgs e)
        {
            if (!int.TryParse(TxtB_CdpPort.Text.Trim(), out var port)) port = 9222;
            var host = TxtB_CdpHost.Text.Trim();
            AppendLog($"获取 CDP Targets {host}:{port}…", "INFO");
            try
            {
                var json = await _http.GetStringAsync($"http://{host}:{port}/json");
                using var doc = JsonDocument.Parse(json);
                // The count logged is the number of targets shown, capped at 5, not the total the
                // endpoint returned. A non-array response throws and is logged as FAIL.
                var arr = doc.RootElement.EnumerateArray().Take(5).ToList();
                AppendLog($"  找到 {arr.Count} 个 Target（最多显示 5）", "PASS");
                foreach (var t in arr)
                {
                    // Targets lacking a title or url are shown with "?" rather than skipped.
                    var title = t.TryGetProperty("title", out var tt) ? tt.GetString() : "?";
                    var url2 = t.TryGetProperty("url", out var uu) ? uu.GetString() : "?";
                    AppendLog($"    · {title} — {url2}", "INFO");
                }
            }
            catch (Exception ex) { AppendLog($"CDP Targets 失败: {ex.Message}", "FAIL"); }
        }

        // ════════ B2. RPA 检测 ════════
        private async void BtnB_RpaL1_Click(object sender, RoutedEventArgs e)
        {
            SetStatus("RPA L1 检测…", true);
            try { await TestRpaAsync(CancellationToken.None); }
            finally { SetStatus("就绪", false); }
        }

        private async void BtnB_RpaL2_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("RPA L2 CDP 可用性…", "INFO");
            if (!int.TryParse(TxtB_CdpPort.Text.Trim(), out var port)) port = 9222;
            bool cdpOk = await ProbeTcpPortAsync(TxtB_CdpHost.Text.Trim(), port);
            AppendLog($"L2 CDP 端口可达: {cdpOk}", cdpOk ? "PASS" : "FAIL");
        }

        private async void BtnB_RpaList_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("枚举前台窗口（通过 Win32 API）…", "INFO");
            try
            {
                // Keeps only processes with a main window handle and a non-empty title, sorts them
                // by title, and lists the first ten.
                var procs = Process.GetProcesses()
                    .Where(p => p.MainWindowHandle != IntPtr.Zero
                                && !string.IsNullOrEmpty(p.MainWindowTitle))
                    .OrderBy(p => p.MainWindowTitle)
                    .Take(10).ToList();
                AppendLog($"  找到 {procs.Count} 个有窗口的进程（最多 10）", "PASS");
                foreach (var p in procs)
                    AppendLog($"    · [{p.ProcessName}] {p.MainWindowTitle}", "INFO");
            }
            catch (Exception ex) { AppendLog("枚举窗口失败: " + ex.Message, "FAIL"); }
        }

        /// <summary>
        /// Only checks whether the executor singleton exists. It performs no RPA action.
        /// </summary>
        private async Task TestRpaAsync(CancellationToken ct)
        {
            AppendLog("RPA 层检测…", "INFO");
            try
            {
                bool rpaAvail = CompositeRpaExecutor.Instance != null;
                AppendLog($"  CompositeRpaExecutor: {(rpaAvail ? "已初始化" : "未初始化")}", rpaAvail ? "PASS" : "FAIL");
            }
            catch (Exception ex)
            {
                AppendLog($"  RPA 异常: {ex.Message}", "FAIL");
            }
            await Task.CompletedTask;
        }

        // ════════ B3. Bridge 内核 ════════
        private async void BtnB_KernelInit_Click(object sender, RoutedEventArgs e)
        {
            AppendLog("检查函数调用管线状态…", "INFO");
            try
            {
                // Reads the Bridge state and the kernel bootstrap's init flag, pipeline and plugin
                // count. When the Bridge is not ready it also reports the config flag, which
                // explains the most common reason it stayed down.
                var bs = AppState.Instance.BridgeState;
                var ready = bs == BridgeState.Ready;
                AppendLog($"  BridgeState: {bs}", ready ? "PASS" : "WARN");
                var boot = BRINOTRO.TrayTool.Bridge.Kernel.BRINOTROKernelBootstrap.Instance;
                var bootInit = boot.IsInitialized;
                AppendLog($"  KernelBootstrap.IsInitialized: {bootInit}", bootInit ? "PASS" : "WARN");
                var pipeAlive = boot.Pipeline != null;
                AppendLog($"  Pipeline 实例: {(pipeAlive ? "存在" : "null")}", pipeAlive ? "PASS" : "WARN");
                AppendLog($"  注册 Plugin 数: {boot.RegisteredPluginCount}", "INFO");
                if (!ready)
                {
                    var cfg = ConfigurationManager.Instance.Current;
                    bool agentOn = cfg.Agent?.EnableAgentRuntime == true;
                    AppendLog($"  → agent.enableAgentRuntime={cfg.Agent?.EnableAgentRuntime}",
                        agentOn ? "INFO" : "FAIL");
                }
            }
            catch (Exception ex) { AppendLog("管线状态异常: " + ex.Message, "FAIL"); }
            await Task.CompletedTask;
        }

        // ════════ 手动触发 Bridge 初始化（全局开关门控）════════
        private async void BtnB_TriggerBridgeInit_Click(object sender, RoutedEventArgs e)
        {
            // ① 安全门：若全局开关未打开则拒绝初始化（防止意外启动）
            if (ConfigurationManager.Instance.Current.Agent?.EnableAgentRuntime != true)
            {
                AppendLog($"Bridge 触发失败：config.agent.enableAgentRuntime = false", "FAIL");
                AppendLog("  请先修改 %APPDATA%\\BRINOTRO\\brinotro_config.json，将 enableAgentRuntime 设置为 true 后重启，或本轮仅供已就绪 Bridge 查验用", "WARN");
                return;
            }

            // ② 已就绪 → 跳过
            if (AppState.Instance.IsBridgeReady)
            {
                AppendLog("Bridge 已就绪，无需重复初始化", "PASS");
                return;
            }

            // ③ 已在初始化中 → 跳过（防止并发）
            if (AppState.Instance.BridgeState == BridgeState.Initializing)
            {
                AppendLog("Bridge 正在初始化中，请稍候…", "WARN");
                return;
            }

            // ④ 触发 & 后台运行（不阻塞诊断窗 UI）
            AppendLog($"▶ 手动触发 Bridge 初始化（后台执行，可继续操作诊断窗口）…", "HEAD");
            SetStatus("Bridge 初始化中…", true);
            // Initialization runs on a thread-pool task and is not awaited, so the window stays
            // responsive. AppendLog and SetStatus are used here because both post to the
            // dispatcher.
            _ = Task.Run(async () =>
            {
                try
                {
                    await BRINOTRO.TrayTool.Bridge.BRINOTROBridge.Instance.InitializeAsync(CancellationToken.None);
                    // Completion alone is not taken as success: PASS is logged only if AppState
                    // reports the Bridge ready after InitializeAsync returns.
                    AppendLog($"Bridge 初始化完成", AppState.Instance.IsBridgeReady ? "PASS" : "FAIL");
                }
                catch (Exception ex)
                {
                    // Exceptions are caught inside the task because nothing observes the discarded
                    // Task. The finally restores the idle status whether initialization succeeds
                    // or fails.
                    AppendLog("Bridge 初始化异常: " + ex.Message, "FAIL");
                }
                finally { SetStatus("就绪", false); }
            });
        }

    }
}
