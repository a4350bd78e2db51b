/*
 * Runs three connection checks against the OC link from the diagnostics window and hosts a chat
 * panel that sends messages to OC sessions and shows their replies. Each check handler disables
 * its button and awaits a Run method. That method sets its badge to Running, then stores Pass,
 * Skip or Fail in its result field. The handler then refreshes the test cards and re-enables the
 * button. The chat panel fills a session picker from SessionManager and sends input through
 * chat.reply; replies for the selected session arrive through an EventBus subscription that
 * InitSpryChatPanel sets up and removes when the window closes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Session;
using Sys = System.IO;
using Button = System.Windows.Controls.Button;

namespace BRINOTRO.TrayTool.UI
{
    public partial class DiagnosticsWindow : Window
    {
        #region ── OC 端到端连接测试 ────────────────────────────────────────

        // ── T2: 握手认证测试 ────────────────────────────────────────────
        private async void BtnI_TestHandshake_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled for the whole check, so repeated clicks cannot start
            // overlapping runs; the cards are refreshed only after RunTestHandshake has written
            // its result field.
            BtnI_TestHandshake.IsEnabled = false;
            await RunTestHandshake();
            await Dispatcher.InvokeAsync(UpdateOcTestCards, DispatcherPriority.Background);
            BtnI_TestHandshake.IsEnabled = true;
        }

        /// <summary>T2: 检查 SpryClawXOrchestrator 是否已握手成功。</summary>
        private async Task RunTestHandshake()
        {
            // Only the Running badge is set here; the final result is written to _ocTestHandshake
            // alone and becomes visible when the caller runs UpdateOcTestCards.
            await Dispatcher.InvokeAsync(() =>
            {
                _ocTestHandshake = OcTestState.Running;
                SetOcTestBadge(TxtI_OcTestHandshake, _ocTestHandshake);
            }, DispatcherPriority.Background);
            AppendLog("── T2 握手认证 ──", "INFO");
            try
            {
                var transport = BRINOTRO.TrayTool.SpryClaw.Transport.OCWebSocketTransport.Instance;
                AppendLog($"  Transport 状态: {transport.State}  IsConnected={transport.IsConnected}", "INFO");
                SpryLogger.Instance.Debug(Tag_OcTest, $"Transport state={transport.State} connected={transport.IsConnected}");
                // A disconnected transport counts as Skip, not Fail, and the orchestrator is never
                // consulted in that case.
                if (!transport.IsConnected)
                {
                    AppendLog("  [SKIP] Transport 未连接，无法测试握手", "WARN");
                    AppendLog("  提示: 请先启用 SpryClawX（Settings > SpryClawX > 启用）并等待内核连接", "INFO");
                    SpryLogger.Instance.Debug(Tag_OcTest, "Handshake skipped: transport not connected");
                    _ocTestHandshake = OcTestState.Skip;
                    return;
                }
                // Status mapping: Connected gives Pass, Authenticating or Connecting gives Skip,
                // and every other status, for example Reconnecting or Error, falls through to Fail
                // with LastError or "n/a".
                var orch = SpryClawXOrchestrator.Instance;
                AppendLog($"  Orchestrator 状态: {orch.Status}", "INFO");
                SpryLogger.Instance.Debug(Tag_OcTest, $"Orchestrator status={orch.Status}");
                // 握手已完成：编排器处于 Connected 状态
                if (orch.Status == SpryClawXStatus.Connected)
                {
                    AppendLog("  [T2 PASS] 握手已完成（内核已就绪）", "PASS");
                    _ocTestHandshake = OcTestState.Pass;
                }
                else if (orch.Status == SpryClawXStatus.Authenticating || orch.Status == SpryClawXStatus.Connecting)
                {
                    AppendLog($"  [WARN] 握手进行中: {orch.Status}", "WARN");
                    _ocTestHandshake = OcTestState.Skip; // 进行中视为跳过
                }
                else
                {
                    AppendLog($"  [T2 FAIL] 握手失败: 内核状态={orch.Status}  lastError={orch.LastError ?? "n/a"}", "FAIL");
                    SpryLogger.Instance.Warn(Tag_OcTest, $"Handshake failed status={orch.Status} err={orch.LastError}");
                    _ocTestHandshake = OcTestState.Fail;
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown while reading transport or orchestrator state ends the
                // check as Fail rather than escaping to the async void click handler.
                AppendLog($"  [T2 FAIL] 握手检查异常: " + ex.Message, "FAIL");
                SpryLogger.Instance.Error(Tag_OcTest, "Handshake check exception", ex);
                _ocTestHandshake = OcTestState.Fail;
            }
        }

        // ── T3: 连接保活检测 ────────────────────────────────────────────────-
        private async void BtnI_TestHeartbeat_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the handshake button: disable, run, refresh cards, re-enable.
            BtnI_TestHeartbeat.IsEnabled = false;
            await RunTestHeartbeat();
            await Dispatcher.InvokeAsync(UpdateOcTestCards, DispatcherPriority.Background);
            BtnI_TestHeartbeat.IsEnabled = true;
        }

        /// <summary>
        /// T3: 连接保活检测（被动帧时间戳）。
        /// 依据上次收到 OC 帧距今的时间（LastFrameSilenceMs）判断连接是否存活。
        /// </summary>
        private async Task RunTestHeartbeat()
        {
            await Dispatcher.InvokeAsync(() =>
            {
                _ocTestHeartbeat = OcTestState.Running;
                SetOcTestBadge(TxtI_OcTestHeartbeat, _ocTestHeartbeat);
            }, DispatcherPriority.Background);
            AppendLog("── T3 连接保活检测（被动帧时间戳） ──", "INFO");
            try
            {
                var transport = BRINOTRO.TrayTool.SpryClaw.Transport.OCWebSocketTransport.Instance;
                if (!transport.IsConnected)
                {
                    AppendLog("  [SKIP] Transport 未连接", "WARN");
                    _ocTestHeartbeat = OcTestState.Skip;
                    return;
                }

                // The reading is sorted into three cases: negative means no frame yet and triggers
                // the wait below; 0 through 90000 passes; anything above 90000 only warns.
                long silenceMs = transport.LastFrameSilenceMs;
                AppendLog($"  上次收帧距今: {silenceMs}ms", "INFO");
                SpryLogger.Instance.Debug(Tag_OcTest, $"LastFrameSilenceMs={silenceMs}");

                // 若连接刚建立尚无帧，等待最多 40s（等 OC 第一帧 tick）
                if (silenceMs < 0)
                {
                    AppendLog("  尚未收到帧，等待 OC tick 帧（最多 40s）…", "INFO");
                    // Polls once per second for at most 40 polls and stops at the first
                    // non-negative reading; for example, if the first frame lands after 3.2s, the
                    // loop breaks on the fourth poll.
                    int waited = 0;
                    while (waited < 40_000)
                    {
                        // After this await the rest of the method may resume on a thread-pool
                        // thread instead of the dispatcher.
                        await Task.Delay(1000).ConfigureAwait(false);
                        waited += 1000;
                        silenceMs = transport.LastFrameSilenceMs;
                        if (silenceMs >= 0) break;
                    }
                }

                // Still negative after the full 40-second wait, so no frame arrived at all and the
                // check fails.
                if (silenceMs < 0)
                {
                    AppendLog("  [T3 FAIL] 40s 内未收到任何 OC 帧 — 连接可能异常", "FAIL");
                    SpryLogger.Instance.Warn(Tag_OcTest, "No frame received in 40s after connect");
                    _ocTestHeartbeat = OcTestState.Fail;
                }
                else if (silenceMs > 90_000)
                {
                    // Example: silenceMs of 95000 logs "95s" through integer division and records
                    // Skip, so a long silence is reported as a warning, not a failure.
                    AppendLog($"  [T3 WARN] 上次帧 {silenceMs / 1000}s 前，超过告警阈值 90s", "WARN");
                    SpryLogger.Instance.Warn(Tag_OcTest, $"Frame silence {silenceMs}ms exceeds threshold");
                    _ocTestHeartbeat = OcTestState.Skip;
                }
                else
                {
                    AppendLog($"  [T3 PASS] 连接保活正常，上次帧 {silenceMs}ms 前", "PASS");
                    SpryLogger.Instance.Debug(Tag_OcTest, $"Keepalive OK silence={silenceMs}ms");
                    _ocTestHeartbeat = OcTestState.Pass;
                }
            }
            catch (Exception ex)
            {
                AppendLog("  [T3 FAIL] 保活检测异常: " + ex.Message, "FAIL");
                SpryLogger.Instance.Error(Tag_OcTest, "Keepalive check exception", ex);
                _ocTestHeartbeat = OcTestState.Fail;
            }
        }

        // ── T4: 回显请求 ───────────────────────────────────────────────────
        private async void BtnI_TestEcho_Click(object sender, RoutedEventArgs e)
        {
            // Same disable, run, refresh, re-enable sequence as the other test buttons.
            BtnI_TestEcho.IsEnabled = false;
            await RunTestEcho();
            await Dispatcher.InvokeAsync(UpdateOcTestCards, DispatcherPriority.Background);
            BtnI_TestEcho.IsEnabled = true;
        }

        /// <summary>T4: 发送只读 RPC channels.status 探测 RPC 通道是否通。</summary>
        private async Task RunTestEcho()
        {
            await Dispatcher.InvokeAsync(() =>
            {
                _ocTestEcho = OcTestState.Running;
                SetOcTestBadge(TxtI_OcTestEcho, _ocTestEcho);
            }, DispatcherPriority.Background);
            AppendLog("── T4 频道状态查询 (channels.status) ──", "INFO");
            try
            {
                var transport = BRINOTRO.TrayTool.SpryClaw.Transport.OCWebSocketTransport.Instance;
                if (!transport.IsConnected)
                {
                    AppendLog("  [SKIP] Transport 未连接", "WARN");
                    _ocTestEcho = OcTestState.Skip;
                    return;
                }

                SpryLogger.Instance.Debug(Tag_OcTest, "Sending channels.status");
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The token source and the 10 passed to CallAsync both impose a 10-second limit;
                // cancellation surfaces as OperationCanceledException and is handled as a timeout
                // below.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));
                // channels.status is sent with null parameters; only reachability and the reply
                // shape matter here.
                var result = await transport.CallAsync("channels.status", null, 10, cts.Token);
                sw.Stop();

                AppendLog($"  channels.status RTT: {sw.ElapsedMilliseconds}ms", "INFO");
                SpryLogger.Instance.Debug(Tag_OcTest, $"channels.status RTT={sw.ElapsedMilliseconds}ms success={result?.IsSuccess}");

                // A null result and a result with IsSuccess false both take the failure branch; a
                // null result reports "无响应".
                if (result?.IsSuccess == true)
                {
                    // 状态数据可能在 channels 数组或直接在 result 顶层 count 字段
                    int ocChannelCount = 0;
                    // The channel count prefers the length of a "channels" array, falls back to an
                    // integer "count" field, and otherwise stays 0; e.g. a result of {"count":3}
                    // gives 3, and the test passes either way.
                    var channelsArr = result.Result?["channels"] as System.Text.Json.Nodes.JsonArray;
                    if (channelsArr != null)
                        ocChannelCount = channelsArr.Count;
                    else if (result.Result?["count"]?.GetValue<int>() is int cnt)
                        ocChannelCount = cnt;
                    AppendLog($"  频道数量: {ocChannelCount}  RPC 可达", "PASS");
                    AppendLog($"  [T4 PASS] channels.status 正常  RTT={sw.ElapsedMilliseconds}ms", "PASS");
                    SpryLogger.Instance.Debug(Tag_OcTest, $"channels.status OK channelCount={ocChannelCount} RTT={sw.ElapsedMilliseconds}ms");
                    _ocTestEcho = OcTestState.Pass;
                }
                else
                {
                    var errMsg = result?.ErrorMessage ?? "无响应";
                    AppendLog($"  [T4 FAIL] channels.status 失败: {errMsg}", "FAIL");
                    SpryLogger.Instance.Warn(Tag_OcTest, $"channels.status failed: {errMsg}");
                    _ocTestEcho = OcTestState.Fail;
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when the 10-second token fires before CallAsync completes.
                AppendLog("  [T4 FAIL] channels.status 超时（10s）— OC 服务器无响应", "FAIL");
                SpryLogger.Instance.Warn(Tag_OcTest, "channels.status timeout 10s");
                _ocTestEcho = OcTestState.Fail;
            }
            catch (Exception ex)
            {
                AppendLog("  [T4 FAIL] channels.status 异常: " + ex.Message, "FAIL");
                SpryLogger.Instance.Error(Tag_OcTest, "channels.status exception", ex);
                _ocTestEcho = OcTestState.Fail;
            }
        }
        #endregion

        #region ── Spry §6 对话面板 (W3-004) ─────────────────────────────────

        /// <summary>
        /// 初始化 §6 对话面板：绑定事件并从 SessionManager 刷新 OC 会话列表。
        /// </summary>
        private void InitSpryChatPanel()
        {
            // The placeholder is visible only while the input text is empty.
            TxtI_ChatInput.TextChanged += (_, _) =>
                TxtI_ChatPlaceholder.Visibility = string.IsNullOrEmpty(TxtI_ChatInput.Text)
                    ? Visibility.Visible : Visibility.Collapsed;

            // The connection dot is painted and sessions are loaded once at startup; after that
            // the dot updates through the status handler below.
            RefreshSpryChatConnectionDot();
            LoadSpryChatSessions();

            // The handler is held in a local so that Closed can remove the same delegate instance;
            // only SpryClawXStatus changes are acted on, and the refresh is queued on the
            // dispatcher.
            System.ComponentModel.PropertyChangedEventHandler onSpryStatusChanged = (_, args) =>
            {
                if (args.PropertyName == nameof(AppState.SpryClawXStatus))
                    Dispatcher.InvokeAsync(RefreshSpryChatConnectionDot, DispatcherPriority.Background);
            };
            AppState.Instance.PropertyChanged += onSpryStatusChanged;

            // 订阅 EventBus 的 OcChatMessageEvent，把收到的聊天事件实时弹成气泡；窗口关闭时退订。
            _spryChatBusToken = EventBus.Instance.Subscribe<OcChatMessageEvent>(SpryChat_OnBusChatMessage);
            Closed += (_, _) =>
            {
                AppState.Instance.PropertyChanged -= onSpryStatusChanged;
                // Only a non-negative subscription token is passed to Unsubscribe.
                if (_spryChatBusToken >= 0)
                    EventBus.Instance.Unsubscribe(_spryChatBusToken);
            };
        }

        /// <summary>按 SpryClawX 状态刷新连接指示点、状态文字和未连接覆盖层。</summary>
        private void RefreshSpryChatConnectionDot()
        {
            // The same color string paints both the dot and the label text, so they always match.
            var status = AppState.Instance.SpryClawXStatus;
            var (color, label) = status switch
            {
                SpryClawXStatus.Connected      => ("#4DDB6F", "SpryClawX 已连接"),
                SpryClawXStatus.Reconnecting   => ("#FFA94D", "重连中…"),
                SpryClawXStatus.Connecting     => ("#FFA94D", "连接中…"),
                SpryClawXStatus.Authenticating => ("#FFA94D", "认证中…"),
                SpryClawXStatus.Error          => ("#FF5555", "连接错误"),
                SpryClawXStatus.Initializing   => ("#FFA94D", "初始化中…"),
                _                              => ("#3A4E62", "SpryClawX 未连接")
            };

            SpryDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            TxtI_ChatConnLabel.Text = label;
            TxtI_ChatConnLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));

            // Initializing, Connecting, Authenticating, Connected and Reconnecting hide the
            // overlay. For example, Reconnecting shows "重连中…" and returns before any overlay text
            // is set. Error, Stopped, Disabled and any other status show the overlay with its own
            // title and detail.
            bool isActive = status is SpryClawXStatus.Initializing
                or SpryClawXStatus.Connecting
                or SpryClawXStatus.Authenticating
                or SpryClawXStatus.Connected
                or SpryClawXStatus.Reconnecting;

            SpryNotConnectedOverlay.Visibility = isActive ? Visibility.Collapsed : Visibility.Visible;
            if (isActive)
                return;

            // Only the Error case pulls in SpryClawXLastError, substituting "未知错误" when it is
            // null.
            var (title, detail) = status switch
            {
                SpryClawXStatus.Error => ("连接错误",
                    "SpryClawX 内核发生错误：" + (AppState.Instance.SpryClawXLastError ?? "未知错误") +
                    "。\n请点击下方「立即运行 §5 连接诊断」查看详情。"),
                SpryClawXStatus.Stopped => ("内核已停止",
                    "SpryClawX 内核已停止运行。请点击 §1「重启内核」或检查 Settings > SpryClawX 是否已启用。"),
                SpryClawXStatus.Disabled => ("SpryClawX 未启用",
                    "请在 Settings > SpryClawX 中启用 SpryClawX，并配置 OC 授权 Token。"),
                _ => ("SpryClawX 未连接",
                    "OC 授权 Token 不存在或连接未完成。\n请先运行 Install\\setup-oc-token.ps1 完成授权配置，或在 Settings > SpryClawX 手动填写 Token。")
            };
            TxtI_NotConnTitle.Text = title;
            TxtI_NotConnDetail.Text = detail;
        }

        private void BtnI_NotConnRunTest_Click(object sender, RoutedEventArgs e)
        {
            // The result card is scrolled into view first, and then the existing run-all handler
            // is reused with the same sender and args.
            OcTestResultCard.BringIntoView();
            BtnI_TestAll_Click(sender, e);
        }

        /// <summary>从 SessionManager 刷新已连接 OC 频道的会话下拉列表。</summary>
        private void LoadSpryChatSessions()
        {
            // The list is rebuilt from scratch on each call, so refreshing never duplicates
            // entries.
            CmbI_ChatSession.Items.Clear();
            var sessions = SessionManager.Instance.GetAllSnapshots();

            if (sessions.Count == 0)
            {
                // The placeholder item is disabled and has no Tag, so even if it became selected,
                // a send would stop at the missing session key.
                CmbI_ChatSession.Items.Add(new ComboBoxItem
                {
                    Content = "（无活跃会话）",
                    IsEnabled = false,
                    Foreground = new SolidColorBrush(Colors.Gray)
                });
                TxtI_ChatStatus.Text = "无活跃会话 — 请先确认 OC 频道已连接且有对话进行";
                SpryLogger.Instance.Debug(Tag_Chat, "No active sessions found");
                return;
            }

            foreach (var snap in sessions)
            {
                // Only the first 20 characters of the key are shown, e.g. a 32-character key
                // displays its first 20. The full key stays in Tag, and both sending and the
                // incoming-message filter read it from there.
                CmbI_ChatSession.Items.Add(new ComboBoxItem
                {
                    Content = $"[{snap.ChannelType}] {snap.Key[..Math.Min(20, snap.Key.Length)]}",
                    Tag = snap.Key
                });
            }

            // The first real session is preselected, so a send can go out without the user picking
            // one.
            CmbI_ChatSession.SelectedIndex = 0;
            TxtI_ChatStatus.Text = $"已加载 {sessions.Count} 个会话";
            SpryLogger.Instance.Debug(Tag_Chat, $"Loaded {sessions.Count} sessions into chat panel");
        }

        private void BtnI_ChatRefreshSessions_Click(object sender, RoutedEventArgs e)
        {
            LoadSpryChatSessions();
            AppendLog("SpryClawX 对话面板：会话列表已刷新", "INFO");
            SpryLogger.Instance.Debug(Tag_Chat, "Session list refreshed from SessionManager");
        }

        private void BtnI_ChatClear_Click(object sender, RoutedEventArgs e)
        {
            // Only the bubbles are removed; the session list and the subscriptions are unchanged.
            SpryMsgList.Children.Clear();
            TxtI_ChatStatus.Text = "对话记录已清空";
            SpryLogger.Instance.Debug(Tag_Chat, "Chat panel cleared");
        }

        private void TxtI_ChatInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Only a plain Enter sends; Enter with Shift, Ctrl or Alt is not intercepted here.
            // Marking the event handled stops further processing of that key.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                BtnI_ChatSend_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>通过 chat.reply RPC 把输入框内容发送到当前选中的会话。</summary>
        private async void BtnI_ChatSend_Click(object sender, RoutedEventArgs e)
        {
            // Input that is whitespace only becomes empty after Trim and is ignored without any
            // message.
            var text = TxtI_ChatInput.Text.Trim();
            if (string.IsNullOrEmpty(text))
                return;

            string? sessionKey = null;
            // The session key comes from the selected item's Tag, which holds the full untruncated
            // key.
            if (CmbI_ChatSession.SelectedItem is ComboBoxItem selected
                && selected.Tag is string key && !string.IsNullOrEmpty(key))
            {
                sessionKey = key;
            }

            if (string.IsNullOrEmpty(sessionKey))
            {
                TxtI_ChatStatus.Text = "请先选择一个活跃会话";
                AppendLog("SpryClawX 对话：未选择会话，发送中止", "WARN");
                return;
            }

            // Validation runs after the session check; rejected text stays in the input box
            // because clearing happens only after this point.
            var check = InputSanitizer.ValidateIntentText(text);
            if (!check.IsValid)
            {
                TxtI_ChatStatus.Text = "输入被拒绝: " + check.Reason;
                AppendLog("SpryClawX 对话：输入验证失败 — " + check.Reason, "WARN");
                return;
            }

            // The input is cleared and the user bubble added before the RPC, so the message shows
            // even when sending fails; a failure then adds a separate error bubble.
            TxtI_ChatInput.Clear();
            TxtI_ChatPlaceholder.Visibility = Visibility.Visible;
            AddSpryChatBubble(text, true, sessionKey);
            TxtI_ChatStatus.Text = "发送中…";
            // The send button stays disabled until the finally block, which runs on success,
            // failure and exception alike.
            BtnI_ChatSend.IsEnabled = false;

            // The log carries at most the first 60 characters, sanitized; a 200-character message
            // logs only its first 60.
            AppendLog("SpryClawX 对话→[" + InputSanitizer.SanitizeForLog(sessionKey) + "]: "
                + InputSanitizer.SanitizeForLog(text[..Math.Min(60, text.Length)]), "INFO");
            SpryLogger.Instance.Debug(Tag_Chat, $"Sending message session={InputSanitizer.SanitizeForLog(sessionKey)} text_len={text.Length}");

            try
            {
                var transport = BRINOTRO.TrayTool.SpryClaw.Transport.OCWebSocketTransport.Instance;
                // Throwing here routes a disconnected transport into the general catch, which sets
                // the status text and adds an error bubble.
                if (!transport.IsConnected)
                    throw new InvalidOperationException("OCWebSocketTransport 未连接");

                var payload = new JsonObject
                {
                    ["sessionKey"] = sessionKey,
                    ["message"] = text,
                    ["source"] = "brinotro-diag-v1.8"
                };

                var sw = System.Diagnostics.Stopwatch.StartNew();
                // As with channels.status, the token and the numeric argument both set the same
                // 15-second limit.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
                var result = await transport.CallAsync("chat.reply", payload, 15, cts.Token);
                sw.Stop();

                SpryLogger.Instance.Debug(Tag_Chat, $"chat.reply RTT={sw.ElapsedMilliseconds}ms success={result?.IsSuccess}");

                // No reply bubble is added on success; replies arrive separately through
                // SpryChat_OnBusChatMessage. The early return still runs the finally block.
                if (result?.IsSuccess == true)
                {
                    TxtI_ChatStatus.Text = $"已发送  RTT={sw.ElapsedMilliseconds}ms";
                    AppendLog($"  chat.reply OK  RTT={sw.ElapsedMilliseconds}ms", "INFO");
                    return;
                }

                var errMsg = result?.ErrorMessage ?? "无响应";
                TxtI_ChatStatus.Text = "发送失败: " + errMsg;
                AppendLog("  chat.reply 失败: " + errMsg, "WARN");
                // An error mentioning "missing scope" or "operator.admin" gets an extra log line
                // explaining that the token needs the operator.admin scope.
                if (errMsg.Contains("missing scope", StringComparison.OrdinalIgnoreCase)
                    || errMsg.Contains("operator.admin", StringComparison.OrdinalIgnoreCase))
                {
                    AppendLog("  ⚠ 权限说明：chat.reply 需要 operator.admin scope。请在 OC 管理后台重新申请包含 operator.admin 的 Token，并在设置 → SpryClawX → API Token 中更新。", "WARN");
                }
                AddSpryChatBubble("[发送失败] " + errMsg, false, null, true);
                SpryLogger.Instance.Warn(Tag_Chat, "chat.reply failed: " + errMsg);
            }
            catch (OperationCanceledException)
            {
                TxtI_ChatStatus.Text = "发送超时（15s）";
                AddSpryChatBubble("[超时] chat.reply 请求超时，请检查 OC 连接", false, null, true);
                AppendLog("  chat.reply 超时（15s）", "FAIL");
                SpryLogger.Instance.Warn(Tag_Chat, "chat.reply timeout 15s");
            }
            catch (Exception ex)
            {
                TxtI_ChatStatus.Text = "错误: " + ex.Message;
                AddSpryChatBubble("[错误] " + ex.Message, false, null, true);
                AppendLog("  chat.reply 异常: " + ex.Message, "FAIL");
                SpryLogger.Instance.Error(Tag_Chat, "chat.reply exception", ex);
            }
            finally
            {
                BtnI_ChatSend.IsEnabled = true;
            }
        }

        /// <summary>收到 EventBus 的 OcChatMessageEvent 时，若属于当前选中会话则弹成气泡。</summary>
        private void SpryChat_OnBusChatMessage(OcChatMessageEvent evt)
        {
            // When called off the UI thread, the method re-posts itself to the dispatcher and
            // returns, so everything below runs with UI access.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.InvokeAsync(() => SpryChat_OnBusChatMessage(evt), DispatcherPriority.Normal);
                return;
            }
            // Messages are dropped when no session is selected or the selected item has no string
            // Tag.
            var selectedKey = (CmbI_ChatSession.SelectedItem as ComboBoxItem)?.Tag as string;
            if (selectedKey == null)
                return;
            // Session keys are compared case-insensitively against the full key stored in Tag.
            if (!string.Equals(evt.SessionKey, selectedKey, StringComparison.OrdinalIgnoreCase))
                return;

            // Chunk text is preferred; failing that, Message is serialized to JSON; when both are
            // null, or the result is empty, the event is dropped.
            var text = evt.Chunk ?? (evt.Message != null ? JsonSerializer.Serialize<object>(evt.Message) : null);
            if (string.IsNullOrEmpty(text))
                return;

            Dispatcher.InvokeAsync(() =>
            {
                // Each event produces its own bubble, so a reply streamed as several chunks shows
                // as several bubbles.
                AddSpryChatBubble(text, false, evt.SessionKey);
                // When IsComplete is set the state shows "完成" no matter what State says; a null State
                // shows "接收中".
                var state = evt.IsComplete ? "完成" : (evt.State ?? "接收中");
                TxtI_ChatStatus.Text = $"[{state}] 收到回复  {DateTime.Now:HH:mm:ss}";
                SpryLogger.Instance.Debug(Tag_Chat,
                    $"Received OcChatMsg session={InputSanitizer.SanitizeForLog(evt.SessionKey)} " +
                    $"state={evt.State} isDone={evt.IsComplete} text_len={text.Length}");
            }, DispatcherPriority.Normal);
        }

        /// <summary>在对话列表末尾追加一个消息气泡并滚动到底部。</summary>
        private void AddSpryChatBubble(string text, bool isUser, string? sessionKey, bool failed = false)
        {
            // User bubbles align right with a 60-unit left margin, and others align left with a
            // 60-unit right margin. The failed flag overrides both the background and text colors
            // regardless of isUser.
            var bubble = new Border
            {
                CornerRadius = new CornerRadius(isUser ? 10 : 6),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(isUser ? 60 : 0, 3, isUser ? 0 : 60, 3),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                    failed ? "#3A1C1C" : isUser ? "#1E3A5F" : "#1A2A3A")),
                HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left
            };

            var body = new TextBlock
            {
                Text = text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                    failed ? "#FF8080" : isUser ? "#CBD5E1" : "#E2E8F0"))
            };

            bubble.Child = body;
            // The tooltip always carries a millisecond timestamp, prefixed with the session key
            // when one is given.
            bubble.ToolTip = sessionKey != null
                ? $"会话: {sessionKey}  |  {DateTime.Now:HH:mm:ss.fff}"
                : DateTime.Now.ToString("HH:mm:ss.fff");

            SpryMsgList.Children.Add(bubble);
            // Scrolling follows every append, so the newest bubble is always visible.
            SpryMsgScroll.ScrollToBottom();
        }

        #endregion
    }
}
