/*
 * Runs a WPF dialog that collects SSH connection details, opens a temporary local port forward
 * through ConPtySshLauncher, probes the forwarded agent API and offers to register the instance it
 * finds. The form can be filled by hand, from a saved template or from connection history.
 * BtnConnect_Click validates the input and runs _RunDiscoveryAsync on a pool thread, and every
 * control update in that run goes back through _UpdateUI. The launcher, the allocated local port
 * and the cancellation source are shared state, and _CleanupLauncherAsync disposes the launcher on
 * cancellation, on success, on close and on several failure paths.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

namespace BRINOTRO.TrayTool.UI
{
    /// <summary>
    /// SSH 隧道一键发现 FBS 实例对话框。
    ///
    /// 核心流程：
    ///   1. 用户填写 SSH 主机/端口/用户名/私钥或密码 + 远端 FBS Agent Port（默认 28790）
    ///   2. 建立端口转发：本地随机端口 → [SSH] → remoteHost:agentPort
    ///   3. 通过本地转发端口探测 Agent API
    ///   4. 提取 instanceId / branch 端口 / 版本 / hostname 等信息
    ///   5. 用户可直接「快速添加」（复用 OcBranchQuickAddDialog）
    ///   6. 关闭对话框时自动清理 ConPTY launcher
    ///
    /// 任何失败都会展示清晰的错误信息。
    /// </summary>
    public sealed partial class OcBranchSshDiscoveryDialog : Window
    {
        /// <summary>
        /// Prefix written in front of every log line this dialog emits, so its entries can be
        /// filtered together.
        /// </summary>
        private static readonly string LogTag = "[SshDiscover]";

        // ── 运行时状态 ─────────────────────────────────────────────

        private CancellationTokenSource? _connectCts;
        /// <summary>
        /// Launcher for the current tunnel, or null when none is held. _CleanupLauncherAsync clears
        /// this field before disposing, so a second cleanup call finds nothing.
        /// </summary>
        private ConPtySshLauncher?       _launcher;
        /// <summary>
        /// Loopback port chosen in step 1 of the latest attempt. It is reused for the port probe,
        /// the agent probe, the history record and the error texts, and it stays set after the
        /// attempt ends.
        /// </summary>
        private int                      _localTunnelPort;

        /// <summary>
        /// 发现成功后产生的实例信息。
        /// 流程：SSH -L localPort:remoteHost:agentPort → HTTP 探测 → extract instanceId。
        /// </summary>
        public BranchDiscoveredInstance? DiscoveredInstance { get; private set; }

        /// <summary>
        /// 快速添加后注册到 OcBranchManager 的配置。
        /// </summary>
        public OcInstanceConfig? RegisteredConfig { get; private set; }

        // ── 构造与清理 ────────────────────────────────────────────


        public OcBranchSshDiscoveryDialog(Window? owner = null)
        {
            InitializeComponent();
            // A null owner leaves the window unowned.
            Owner = owner;
        }

        // ══════════════════════════════════════════════════════════
        // UI 事件处理
        // ══════════════════════════════════════════════════════════

        #region Event Handlers

        // ── 模板按钮 ────────────────────────────────────────────

        private async void BtnTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag selects the action. The literal "History" toggles the picker, and
            // any other value, including the empty string that stands in for a missing tag, is
            // looked up as a template id.
            var tag = (sender as Button)?.Tag as string ?? "";
            if (tag == "History")
            {
                await _ToggleHistoryPickerAsync();
                return;
            }

            // ConfigureAwait(true) keeps the continuation on the UI thread, which _ApplyTemplate
            // needs because it writes to controls.
            var tpl = await SshConnectionTemplateRegistry.Instance.FindByIdAsync(tag).ConfigureAwait(true);
            if (tpl == null) return;

            _ApplyTemplate(tpl);
            // Usage is touched only after a template was found and applied, so unknown ids leave
            // the registry unchanged.
            await SshConnectionTemplateRegistry.Instance.TouchAsync(tag).ConfigureAwait(true);
        }

        private async void BtnHistoryItem_Click(object sender, RoutedEventArgs e)
        {
            // History buttons carry their store key in Tag, and that key is used as-is for the
            // lookup.
            var dbKey = (sender as Button)?.Tag as string ?? "";
            var entry = await ConnectionHistoryStore.Instance.FindAsync(dbKey).ConfigureAwait(true);
            if (entry == null) return;

            // 将历史记录值填入表单
            TxtSshHost.Text      = entry.Host;
            // Stored ports are written back as text. The password box is never filled from
            // history, so password logins must be typed again.
            TxtSshPort.Text      = entry.Port.ToString();
            TxtSshUser.Text      = entry.User;
            TxtAgentPort.Text    = entry.AgentPort.ToString();

            // 切换认证方式
            if (entry.AuthType == SshAuthType.PrivateKey)
            {
                // Setting IsSelected on the matching item changes the ComboBox selection, which
                // raises CboAuthType_SelectionChanged and swaps the visible credential panel.
                foreach (ComboBoxItem item in CboAuthType.Items)
                {
                    if ((item.Tag as string) == "PrivateKey") { item.IsSelected = true; break; }
                }
                // The key path is only overwritten when the entry has one, so an empty stored path
                // keeps whatever the field already held.
                if (!string.IsNullOrEmpty(entry.KeyPath))
                    TxtKeyPath.Text = entry.KeyPath;
            }
            else
            {
                foreach (ComboBoxItem item in CboAuthType.Items)
                {
                    if ((item.Tag as string) == "Password") { item.IsSelected = true; break; }
                }
            }

            // The picker closes once an entry has been applied.
            HistoryPicker.Visibility = Visibility.Collapsed;
            SpryLogger.Instance.Debug(LogTag, $"Applied history entry {dbKey}");
        }

        /// <summary>将模板参数填入表单控件</summary>
        private void _ApplyTemplate(SshConnectionTemplate tpl)
        {
            // Only the host is conditional. Port, user and agent port are always overwritten, even
            // when the template's values are defaults.
            if (!string.IsNullOrEmpty(tpl.DefaultHost))
                TxtSshHost.Text = tpl.DefaultHost;
            TxtSshPort.Text   = tpl.DefaultPort.ToString();
            TxtSshUser.Text   = tpl.DefaultUser;
            TxtAgentPort.Text = tpl.AgentPort.ToString();

            // Any auth type other than PrivateKey maps to the "Password" tag.
            var authTag = tpl.AuthType == SshAuthType.PrivateKey ? "PrivateKey" : "Password";
            foreach (ComboBoxItem item in CboAuthType.Items)
            {
                if ((item.Tag as string) == authTag) { item.IsSelected = true; break; }
            }

            if (tpl.AuthType == SshAuthType.PrivateKey && !string.IsNullOrEmpty(tpl.KeyPath))
                TxtKeyPath.Text = tpl.KeyPath;

            SpryLogger.Instance.Debug(LogTag, $"Applied template {tpl.Id} \"{tpl.Name}\"");
        }

        private async Task _ToggleHistoryPickerAsync()
        {
            // A visible picker is simply hidden. Otherwise entries are reloaded from the store
            // each time it opens, so new history shows without reopening the dialog.
            if (HistoryPicker.Visibility == Visibility.Visible)
            {
                HistoryPicker.Visibility = Visibility.Collapsed;
                return;
            }

            var entries = await ConnectionHistoryStore.Instance.GetAllAsync().ConfigureAwait(true);
            HistoryList.ItemsSource       = entries;
            // The empty-state text appears only when the store returns zero entries.
            TxtHistoryEmpty.Visibility    = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            HistoryPicker.Visibility      = Visibility.Visible;
        }

        private void CboAuthType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still building the tree,
            // before the panel fields are assigned, so the handler returns early then.
            if (PanelPassword == null) return; // still loading XAML
            var selected = (CboAuthType.SelectedItem as ComboBoxItem)?.Tag as string;
            // A tag matching neither value hides both credential panels.
            PanelPassword.Visibility   = selected == "Password"   ? Visibility.Visible : Visibility.Collapsed;
            PanelPrivateKey.Visibility = selected == "PrivateKey" ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnBrowseKey_Click(object sender, RoutedEventArgs e)
        {
            // 初始目录：~/.ssh，不存在则回退到用户主目录
            var sshDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");

            // The filter offers common key file names first, with an all-files fallback for keys
            // without those names or extensions.
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title            = "选择 SSH 私钥文件",
                Filter           = "私钥文件 (*.pem;*.key;*id_rsa;*id_ed25519)|*.pem;*.key;*id_rsa;*id_ed25519|所有文件 (*.*)|*.*",
                InitialDirectory = System.IO.Directory.Exists(sshDir)
                    ? sshDir
                    : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            };

            // ShowDialog returns a nullable bool, so the path is taken only on an explicit true.
            // Cancel leaves the field unchanged.
            if (dlg.ShowDialog() == true)
                TxtKeyPath.Text = dlg.FileName;
        }

        private void BtnCopyLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only the current error banner text is copied, and an empty banner copies
                // nothing.
                var errText = TxtError.Text;
                if (!string.IsNullOrEmpty(errText))
                    System.Windows.Clipboard.SetText(errText);
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// Checks run in form order and stop at the first problem, showing it and focusing the
        /// offending field.
        /// </summary>
        private async void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // ── 收集表单 ──────────────────────────────────────────
            var host     = TxtSshHost.Text.Trim();
            var portStr  = TxtSshPort.Text.Trim();
            var user     = TxtSshUser.Text.Trim();
            var agentStr = TxtAgentPort.Text.Trim();
            // With no auth item selected, the handler falls back to password authentication.
            var authTag  = (CboAuthType.SelectedItem as ComboBoxItem)?.Tag as string ?? "Password";

            // ── 校验 ──────────────────────────────────────────────
            if (string.IsNullOrEmpty(host))
            {
                _ShowError("请输入 SSH 主机 IP 或域名。"); TxtSshHost.Focus(); return;
            }
            // The SSH port must parse and lie in 1–65535. For example "22" passes, while "0",
            // "70000" or "abc" are rejected.
            if (!int.TryParse(portStr, out var sshPort) || sshPort is < 1 or > 65535)
            {
                _ShowError("SSH 端口无效。"); TxtSshPort.Focus(); return;
            }
            if (string.IsNullOrEmpty(user))
            {
                _ShowError("请输入 SSH 用户名。"); TxtSshUser.Focus(); return;
            }
            // The agent port range starts at 1024, so a typical 28790 passes but 80 or 443 is
            // rejected.
            if (!int.TryParse(agentStr, out var agentPort) || agentPort is < 1024 or > 65535)
            {
                _ShowError("Agent API 端口无效。"); TxtAgentPort.Focus(); return;
            }

            string? password = null;
            string? keyPath  = null;

            if (authTag == "Password")
            {
                // The password is read untrimmed, because leading or trailing spaces may be part
                // of it.
                password = TxtSshPassword.Password;
                if (string.IsNullOrEmpty(password))
                {
                    _ShowError("请输入 SSH 密码。"); TxtSshPassword.Focus(); return;
                }
            }
            else
            {
                keyPath = TxtKeyPath.Text.Trim();
                // The key file must exist at click time. Whether it is a valid key is only found
                // out by the launcher.
                if (string.IsNullOrEmpty(keyPath) || !System.IO.File.Exists(keyPath))
                {
                    _ShowError("私钥文件不存在，请选择有效的私钥文件。"); TxtKeyPath.Focus(); return;
                }
            }

            // Any tag other than "Password" is treated as private-key auth, matching the else
            // branch above.
            var authType = authTag == "Password" ? SshAuthType.Password : SshAuthType.PrivateKey;

            // ── 开始连接 ──────────────────────────────────────────
            _HideError();
            // Inputs and the connect button are disabled, so a second click cannot start a
            // parallel attempt while this one runs.
            _SetConnecting(true);

            // Any earlier source is cancelled and disposed before a fresh one is created, so only
            // the newest attempt can be cancelled by the cancel button or by closing.
            _connectCts?.Cancel();
            _connectCts?.Dispose();
            _connectCts = new CancellationTokenSource();
            var ct = _connectCts.Token;

            try
            {
                // Task.Run moves discovery onto the thread pool, so it cannot touch controls
                // directly. Passing ct means an already-cancelled token stops the task before it
                // starts and surfaces as OperationCanceledException here.
                await Task.Run(async () =>
                {
                    await _RunDiscoveryAsync(host, sshPort, user, password, keyPath,
                                             authType, agentPort, ct).ConfigureAwait(true);
                }, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // 用户取消 / 超时 — 不算错误
            }
            catch (Exception ex)
            {
                // This handler is only reached by exceptions that escape _RunDiscoveryAsync's own
                // handlers, for example one thrown while those handlers update the UI. It resets
                // the form so the inputs become editable again.
                SpryLogger.Instance.Error(LogTag, $"BtnConnect unhandled: {ex}");
                // 确保清理 launcher，避免残留的 ssh 进程占用端口
                await _CleanupLauncherAsync();
                _ShowError($"内部错误: {ex.Message}");
                _SetConnecting(false);
            }
        }

        private void BtnCancelConnect_Click(object sender, RoutedEventArgs e)
        {
            // This only signals the token; the UI is reset at once without waiting. The worker's
            // own cancellation handler later disposes the launcher and resets the same controls
            // again.
            _connectCts?.Cancel();
            _SetConnecting(false);
            _SetProgress("已取消", 0);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Cleanup is started but not awaited, so the window closes while disposal continues.
            // OnClosed then finds the field already null.
            _CleanupLauncherAsync();
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing cancels any running discovery. Setting the field to null keeps a later
            // cancel or dispose from touching the disposed source.
            _connectCts?.Cancel();
            _connectCts?.Dispose();
            _connectCts = null;
            // This is started without awaiting because OnClosed is synchronous. The field is
            // cleared before the first await, so the launcher is detached at once.
            _CleanupLauncherAsync();
            base.OnClosed(e);
        }

        #endregion

        // ══════════════════════════════════════════════════════════
        // 核心发现流程
        // ══════════════════════════════════════════════════════════

        /// <summary>
        /// SSH 隧道 + FBS/Agent 发现主流程。
        ///
        /// Step 1  分配本地端口（从系统动态分配）
        /// Step 2  构建 SSH 连接参数
        /// Step 3  找到 ssh.exe / plink.exe
        /// Step 4  建立端口转发：本地 localPort → [SSH] → remoteHost : agentPort
        /// Step 5  等待 1.5s，让 SSH 握手稳定
        /// Step 6  探测本地转发端口是否可达
        /// Step 7  通过隧道探测 Agent API，提取实例信息
        /// Step 8  记录历史，清理临时 SSH 进程，展示发现结果
        /// </summary>
        private async Task _RunDiscoveryAsync(
            string host, int sshPort, string user,
            string? password, string? keyPath,
            SshAuthType authType, int agentPort,
            CancellationToken ct)
        {
            // The stopwatch spans all eight steps and feeds the success log line and the final
            // progress text.
            var overallSw = Stopwatch.StartNew();
            // Host, user, auth type and ports are logged, but not the password or the key path.
            SpryLogger.Instance.Info(LogTag, $"Discovery start  host={host}:{sshPort}  user={user}  auth={authType}  agentPort={agentPort}");

            try
            {
                // ─── Step 1: 分配本地端口 ──────────────────────────────
                await _UpdateUI(() => _SetProgress("[1/8] 分配本地转发端口…", 10)).ConfigureAwait(true);
                // The port is taken from the OS on loopback and used as the local end of the
                // forward.
                _localTunnelPort = _GetFreeLocalPort();
                SpryLogger.Instance.Debug(LogTag, $"Local tunnel port allocated: {_localTunnelPort}");

                // ─── Step 2: 构建启动参数 ──────────────────────────────
                await _UpdateUI(() => _SetProgress("[2/8] 构建 SSH 连接参数…", 18)).ConfigureAwait(true);

                // The two timeouts are handed to the launcher. The probes later in this method use
                // their own 12 s and 20 s limits.
                var launchParams = new SshLaunchParams
                {
                    Host           = host,
                    SshPort        = sshPort,
                    User           = user,
                    AuthType       = authType,
                    Password       = password,
                    KeyPath        = keyPath,
                    LocalPort      = _localTunnelPort,
                    AgentPort      = agentPort,
                    ProbeTimeoutMs      = 15_000,
                    AgentProbeTimeoutMs = 20_000,
                };

                // ─── Step 3: 找 SSH 可执行文件 ────────────────────────
                await _UpdateUI(() => _SetProgress("[3/8] 检测 SSH 客户端…", 25)).ConfigureAwait(true);
                // Only the executable path is used; the second tuple element is discarded.
                var (sshExe, _) = ConPtySshLauncher.FindSshExecutable();
                SpryLogger.Instance.Debug(LogTag, $"SSH exe: {sshExe ?? "(not found)"}");

                // Without a client the run ends here with install hints, before any launcher
                // exists.
                if (sshExe == null)
                {
                    await _UpdateUI(() =>
                    {
                        _ShowError("未找到 ssh.exe / plink.exe。\n请安装以下任一客户端：\n" +
                                   "· Windows OpenSSH：设置 → 应用 → 可选功能 → OpenSSH 客户端\n" +
                                   "· PuTTY：https://www.putty.org（plink.exe 加入 PATH）\n" +
                                   "· Git for Windows：https://git-scm.com");
                        _SetConnecting(false);
                    }).ConfigureAwait(true);
                    return;
                }

                // ─── Step 4: 建立 SSH 端口转发隧道 ─────────────────────
                await _UpdateUI(() => _SetProgress("[4/8] 建立 SSH 隧道（注入认证）…", 38)).ConfigureAwait(true);

                // Any launcher left from an earlier attempt is disposed before a new one replaces
                // the field.
                await _CleanupLauncherAsync().ConfigureAwait(false);
                _launcher = new ConPtySshLauncher();

                // The launcher's percentage is mapped into the 38–60 band of the overall bar, so a
                // pct of 0 shows 38, 50 shows 49 and 100 shows 60. ConfigureAwait(false) leaves
                // the rest of the run on a pool thread.
                var result = await _launcher.LaunchAsync(
                    launchParams,
                    (msg, pct) => _UpdateUI(() => _SetProgress(msg, 38 + pct * 0.22)),
                    ct
                ).ConfigureAwait(false);

                SpryLogger.Instance.Info(LogTag, $"LaunchAsync done  success={result.Success}  backend={result.BackendLabel}  elapsedMs={result.ElapsedMs}  failReason={result.FailReason}");

                // A failed launch is recorded as a history failure, and its reason and diagnostics
                // are shown, before returning.
                if (!result.Success)
                {
                    // 隧道建立失败（认证错误 / 端口不可达 / SSH 进程退出 / 超时）
                    await ConnectionHistoryStore.Instance
                        .RecordFailureAsync(host, sshPort, user, ct).ConfigureAwait(false);
                    var errMsg = new StringBuilder();
                    errMsg.AppendLine("SSH 隧道建立失败：");
                    // When the launcher gives no reason, a generic "unknown error" line is used.
                    errMsg.AppendLine(result.FailReason ?? "未知错误");
                    if (!string.IsNullOrEmpty(result.RawDiagnostics))
                    {
                        errMsg.AppendLine();
                        errMsg.AppendLine($"诊断信息:\n{result.RawDiagnostics}");
                    }
                    await _UpdateUI(() =>
                    {
                        _ShowError(errMsg.ToString());
                        _SetConnecting(false);
                    }).ConfigureAwait(true);
                    return;
                }

                // ─── Step 5: 隧道建立成功 → 等待握手稳定 ───────────────
                await _UpdateUI(() => _SetProgress("[5/8] SSH 握手稳定中…", 60)).ConfigureAwait(true);

                // 轻量等待 SSH 握手完成
                await Task.Delay(1500, ct).ConfigureAwait(false);

                // ─── Step 6: 探测本地转发端口是否可用 ──────────────────
                await _UpdateUI(() => _SetProgress("[6/8] 等待端口转发就绪…", 68)).ConfigureAwait(true);

                // The forwarded port is polled for up to 12 s, one connect attempt at a time with
                // 400 ms pauses after failures.
                var tunnelReady = await _ProbePortAsync(_localTunnelPort, 12_000, ct).ConfigureAwait(false);
                // A port that never becomes reachable gets the tunnel disposed first, then a
                // message listing what to check on the remote side.
                if (!tunnelReady)
                {
                    await _CleanupLauncherAsync().ConfigureAwait(false);
                    var msg = new StringBuilder();
                    msg.AppendLine("SSH 隧道建立后本地端口未就绪：");
                    msg.AppendLine($"本地端口 {_localTunnelPort} 在 12s 内未可达");
                    msg.AppendLine();
                    msg.AppendLine("可能原因：");
                    msg.AppendLine($"· 远端 FBS Agent API 未在 {agentPort} 端口监听");
                    msg.AppendLine("· SSH -N 端口转发被 ExitOnForwardFailure 提前退出");
                    msg.AppendLine($"· 在服务器执行：ss -tlnp | grep {agentPort}");
                    if (!string.IsNullOrEmpty(result.RawDiagnostics))
                        msg.AppendLine($"\nSSH 诊断:\n{result.RawDiagnostics}");
                    await _UpdateUI(() =>
                    {
                        _ShowError(msg.ToString());
                        _SetConnecting(false);
                    }).ConfigureAwait(true);
                    return;
                }

                // ─── Step 7: HTTP 探测 Agent API ──────────────────────
                await _UpdateUI(() => _SetProgress("[7/8] 探测 FBS Agent API…", 80)).ConfigureAwait(true);

                // 通过 SSH 隧道转发到 Agent API，HTTP 探测真实 instanceId
                var discovered = await OcBranchDiscoveryService.Instance
                    .ProbeViaTunnelAsync("127.0.0.1", _localTunnelPort, 20_000, ct)
                    .ConfigureAwait(false);

                // A null result means the tunnel accepted connections but the agent gave no usable
                // answer within 20 s.
                if (discovered == null)
                {
                    await _CleanupLauncherAsync().ConfigureAwait(false);
                    var msg = new StringBuilder();
                    msg.AppendLine($"SSH 隧道就绪（本地端口 {_localTunnelPort}），但 Agent API 无响应。");
                    msg.AppendLine($"远端: {host}:{agentPort} → 本地: 127.0.0.1:{_localTunnelPort}");
                    msg.AppendLine();
                    msg.AppendLine("可能原因：");
                    msg.AppendLine("· FBS 未启动（systemctl status brinotro-branch）");
                    msg.AppendLine("· agent.enabled=false（检查 brinotro_branch.yaml）");
                    msg.AppendLine($"· Agent 端口不是 {agentPort}（检查 yaml 中 agent.port）");
                    msg.AppendLine("· bind_host 不是 127.0.0.1（检查 agent.bind_host）");
                    await _UpdateUI(() =>
                    {
                        _ShowError(msg.ToString());
                        _SetConnecting(false);
                    }).ConfigureAwait(true);
                    return;
                }

                // ─── Step 8: 清理隧道 + 展示结果 + 记录历史 ─────────
                await _UpdateUI(() => _SetProgress("[8/8] 发现完成，关闭临时隧道…", 92)).ConfigureAwait(true);

                // 记录连接历史及端口
                await ConnectionHistoryStore.Instance.RecordSuccessAsync(
                    host, sshPort, user, authType, keyPath,
                    _localTunnelPort, agentPort,
                    result.ElapsedMs, result.Backend, ct).ConfigureAwait(false);

                // The success log records the instance id, the branch port, the backend and the
                // total elapsed time.
                SpryLogger.Instance.Info(LogTag, $"Discovery success  instanceId={discovered.InstanceId}  branchPort={discovered.BranchPort}  backend={result.BackendLabel}  totalMs={overallSw.ElapsedMilliseconds}");

                // 关闭临时 SSH 隧道
                await _CleanupLauncherAsync().ConfigureAwait(false);

                // 补全 SSH host/agentPort
                var realDiscovered = new BranchDiscoveredInstance
                {
                    Host           = host,
                    AgentPort      = agentPort,
                    BranchPort     = discovered.BranchPort,
                    InstanceId     = discovered.InstanceId,
                    ServiceName    = discovered.ServiceName,
                    ServiceVersion = discovered.ServiceVersion,
                    ServerOs       = discovered.ServerOs,
                    Hostname       = discovered.Hostname,
                    HealthScore    = discovered.HealthScore,
                    OcState        = discovered.OcState,
                    DiscoveredAt   = discovered.DiscoveredAt,
                };
                DiscoveredInstance = realDiscovered;

                await _UpdateUI(() =>
                {
                    // The success text shows the backend label and the total milliseconds measured
                    // since discovery began.
                    _SetProgress($"✅ 发现成功（{result.BackendLabel}  {overallSw.ElapsedMilliseconds}ms）", 100);
                    _SetConnecting(false);
                    _ShowDiscoveryResult(realDiscovered);
                }).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown by Task.Delay, the probes or the launcher lands here, and
                // the tunnel is disposed before the UI is reset.
                await _CleanupLauncherAsync().ConfigureAwait(false);
                await _UpdateUI(() =>
                {
                    _SetConnecting(false);
                    _SetProgress("已取消", 0);
                }).ConfigureAwait(true);
                SpryLogger.Instance.Debug(LogTag, "Discovery cancelled by user");
            }
            catch (Exception ex)
            {
                // Any other failure also disposes the tunnel, logs the full exception and shows
                // only its message.
                await _CleanupLauncherAsync().ConfigureAwait(false);
                SpryLogger.Instance.Error(LogTag, $"Discovery unhandled: {ex}");
                await _UpdateUI(() =>
                {
                    _ShowError($"发现过程出错: {ex.Message}");
                    _SetConnecting(false);
                }).ConfigureAwait(true);
            }
        }

        // ══════════════════════════════════════════════════════════
        // UI 辅助方法
        // ══════════════════════════════════════════════════════════

        private void _ShowDiscoveryResult(BranchDiscoveredInstance inst)
        {
            // The result view and the error banner are mutually exclusive, so the banner is hidden
            // here.
            ResultArea.Visibility   = Visibility.Visible;
            ErrorBanner.Visibility  = Visibility.Collapsed;

            // Earlier results are cleared so a repeated discovery does not stack panels.
            ResultList.Children.Clear();

            // 标题
            var headerTb = new TextBlock
            {
                Text         = "✅ 发现 FBS 实例",
                Foreground   = Brushes.LightGreen,
                FontSize     = 12,
                FontWeight   = FontWeights.Bold,
                Margin       = new Thickness(0, 0, 0, 6),
            };

            // 信息行
            var rows = new[]
            {
                ("主机",    inst.Host),
                ("Branch端口", $"{inst.BranchPort}"),
                ("版本",    inst.ServiceVersion.Length > 0 ? inst.ServiceVersion : "--"),
                ("主机名",  inst.Hostname.Length > 0 ? inst.Hostname : "--"),
                ("操作系统", inst.ServerOs.Length > 0 ? inst.ServerOs : "--"),
                ("OC 状态", inst.OcState.Length > 0 ? inst.OcState : "--"),
                ("Instance ID",
                    inst.InstanceId.Length > 0
                        ? (inst.InstanceId.Length > 24 ? inst.InstanceId[..24] + "…" : inst.InstanceId)
                        : "(未知)"),
            };

            var sp = new StackPanel();
            sp.Children.Add(headerTb);

            foreach (var (label, value) in rows)
            {
                var grid = new Grid();
                // The fixed 80-unit label column keeps labels aligned, and values take the
                // remaining width, trimmed with an ellipsis.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var lb = new TextBlock
                {
                    Text       = label,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0xaa)),
                    FontSize   = 11,
                };
                var vb = new TextBlock
                {
                    Text        = value,
                    Foreground  = Brushes.White,
                    FontSize    = 11,
                    TextTrimming= TextTrimming.CharacterEllipsis,
                };
                Grid.SetColumn(lb, 0);
                Grid.SetColumn(vb, 1);
                grid.Children.Add(lb);
                grid.Children.Add(vb);
                grid.Margin = new Thickness(0, 0, 0, 3);
                sp.Children.Add(grid);
            }

            // 快速添加按钮
            var btnAdd = new Button
            {
                Content      = "＋ 快速添加此实例",
                Background   = new SolidColorBrush(Color.FromRgb(0x1a, 0x5a, 0x2a)),
                Foreground   = Brushes.White,
                BorderThickness = new Thickness(0),
                Padding      = new Thickness(14, 7, 14, 7),
                Margin       = new Thickness(0, 10, 0, 0),
                Cursor       = System.Windows.Input.Cursors.Hand,
                FontSize     = 12,
            };
            // The handler captures this result, so quick add always uses the instance that built
            // the button.
            btnAdd.Click += (_, __) => _DoQuickAdd(inst);
            sp.Children.Add(btnAdd);

            ResultList.Children.Add(sp);
            TxtStatusHint.Text = "发现成功，点击「快速添加」完成注册";
        }

        private void _DoQuickAdd(BranchDiscoveredInstance inst)
        {
            // The quick-add dialog opens modally with this window as its owner.
            var dlg = new OcBranchQuickAddDialog(inst, this);
            if (dlg.ShowDialog() == true)
            {
                var cfg = dlg.Result;
                if (cfg != null)
                {
                    RegisteredConfig = cfg;
                    // Registration is started without awaiting. Setting DialogResult to true then
                    // closes this dialog with RegisteredConfig already set.
                    _ = OcBranchManager.Instance.RegisterInstanceAsync(cfg);
                    DialogResult = true;
                }
            }
        }

        private void _SetConnecting(bool active)
        {
            // Every input goes off while connecting and back on afterwards. The cancel button is
            // not touched here.
            ProgressArea.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            BtnConnect.IsEnabled    = !active;
            CboAuthType.IsEnabled   = !active;
            TxtSshHost.IsEnabled    = !active;
            TxtSshPort.IsEnabled    = !active;
            TxtSshUser.IsEnabled    = !active;
            TxtSshPassword.IsEnabled= !active;
            TxtKeyPath.IsEnabled    = !active;
            TxtAgentPort.IsEnabled  = !active;
        }

        private void _SetProgress(string text, double percent)
        {
            // The text updates immediately, while the bar width is deferred to Render priority so
            // the parent's ActualWidth is known.
            TxtProgress.Text = text;
            // 更新进度条
            Dispatcher.InvokeAsync(() =>
            {
                // The value 440 is used when the parent is not a Border. For example a 440-wide
                // track at 38% gives 167.2, and 120% is clamped to the full width.
                var parentW = (ProgressBar.Parent as Border)?.ActualWidth ?? 440;
                ProgressBar.Width = parentW * Math.Clamp(percent, 0, 100) / 100.0;
            }, System.Windows.Threading.DispatcherPriority.Render);
        }

        private void _ShowError(string msg)
        {
            // Showing an error hides any previous result, so a stale success panel never sits
            // beside a new error.
            TxtError.Text = msg;
            ErrorBanner.Visibility = Visibility.Visible;
            ResultArea.Visibility  = Visibility.Collapsed;
        }

        private void _HideError()
        {
            ErrorBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The returned task completes once the action has run on the UI thread, so awaiting it
        /// orders UI updates with the worker's steps.
        /// </summary>
        private Task _UpdateUI(Action action) =>
            Dispatcher.InvokeAsync(action).Task;

        private async Task _CleanupLauncherAsync()
        {
            // The field is taken and cleared before the first await, so concurrent callers cannot
            // dispose the same launcher twice. Dispose errors are logged as warnings, not thrown.
            var launcher = _launcher;
            _launcher = null;
            if (launcher != null)
            {
                try { await launcher.DisposeAsync().ConfigureAwait(false); }
                catch (Exception ex) { SpryLogger.Instance.Warn(LogTag, $"Launcher dispose error: {ex.Message}"); }
            }
        }

        // ══════════════════════════════════════════════════════════
        // 静态工具方法
        // ══════════════════════════════════════════════════════════

        private static int _GetFreeLocalPort()
        {
            // Binding to port 0 makes the OS pick a free ephemeral port. The listener is stopped
            // before returning so the SSH client can bind that port.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static async Task<bool> _ProbePortAsync(int port, int timeoutMs, CancellationToken ct)
        {
            // The loop returns true on the first accepted connection. After a failed connect it
            // waits 400 ms, so a 12 000 ms limit allows about 30 tries when connects fail fast.
            var deadline = DateTimeOffset.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
            {
                try
                {
                    using var tcp = new TcpClient();
                    await tcp.ConnectAsync("127.0.0.1", port, ct).ConfigureAwait(false);
                    return true;
                }
                catch { await Task.Delay(400, ct).ConfigureAwait(false); }
            }
            // False is returned only when the deadline passes, or when cancellation is seen at the
            // loop check.
            return false;
        }

    }
}
