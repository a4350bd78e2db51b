/*
 * Runs a multi-turn chat with the SAP connector, with the reply shown as it streams in. TrySend
 * checks the input and the connector state, adds the user turn to the in-memory history and starts
 * StreamFromSapAsync on a thread-pool task. That method sends the whole history as one request,
 * appends each streamed chunk to a single live bubble through the Dispatcher, and reports progress
 * to AgentEventEmitter. _isStreaming blocks a second send while a reply is running, and _isClosed
 * stops UI work once the window is closing. _streamCts carries cancellation from the Clear button
 * and from closing the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BRINOTRO.TrayTool.App;
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Connectors;
using BRINOTRO.TrayTool.Connectors.Sap;
using BRINOTRO.TrayTool.UI;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI
{
    /// <summary>
    /// SAP AI 对话窗口。
    ///
    /// 架构（多轮/流式）：
    ///   维护本地 _history（纯聊天，不含 BRINOTRO 工具描述），
    ///   每轮发送完整历史到 SapConnector.StreamChatAsync，
    ///   UI 通过 Dispatcher 实时更新流式气泡。
    /// </summary>
    public sealed partial class SapChatWindow : Window
    {
        // ── 流式取消令牌 ──────────────────────────────────────────────────────
        private CancellationTokenSource? _streamCts;
        /// <summary>
        /// Written on the UI thread and read by TrySend and TxtInput_TextChanged, so that only one
        /// reply streams at a time.
        /// </summary>
        private volatile bool _isStreaming;

        // 当前助理正在输出的气泡（流式中持续更新）
        private Border? _streamingBubble;
        /// <summary>
        /// Both fields point at the bubble being filled. They stay set from the first chunk until
        /// FinalizeStreamingBubble or BtnClear_Click clears them.
        /// </summary>
        private Run?    _streamingRun;

        // 窗口是否已关闭（防止线程访问已释放的 UI）
        private volatile bool _isClosed;

        // 对话历史（仅 user ↔ assistant，不含任何 BRINOTRO 指令格式）
        private readonly List<SapChatEntry> _history = new();

        public SapChatWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshStatusDot();
            RefreshModelLabel();

            var status = BRINOTROTrayApp.SapConnectorInstance?.Status;
            // A null connector gives a null status, so it matches neither state and falls to the
            // not-ready message.
            if (status is ConnectorStatus.Ready or ConnectorStatus.Active)
            {
                AddSystemBubble("SAP 连接器已就绪，可以开始对话。");
            }
            else
            {
                AddSystemBubble("SAP 连接器尚未就绪，请先在「SAP 连接器」窗口完成连接。");
            }
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The flag is set before cancelling, so that Dispatcher callbacks already queued by
            // the background task return without touching controls.
            _isClosed = true;
            _streamCts?.Cancel();
            // The reference is cleared here, and the finally block of StreamFromSapAsync skips its
            // own dispose once _isClosed is set.
            _streamCts?.Dispose();
            _streamCts = null;
        }

        // ── 状态指示灯 ─────────────────────────────────────────────────────────

        private void RefreshStatusDot()
        {
            if (_isClosed) return;
            // Each status maps to one hex colour. A null connector or any other status gets the
            // grey default, and Connecting, for example, shows amber "#F0A020".
            var color = BRINOTROTrayApp.SapConnectorInstance?.Status switch
            {
                ConnectorStatus.Ready      => "#3DD68C",
                ConnectorStatus.Active     => "#7B68EE",
                ConnectorStatus.Connecting => "#F0A020",
                ConnectorStatus.Error      => "#E05252",
                _                          => "#56566A"
            };
            StatusDot.Fill = MakeBrush(color);
        }

        private void RefreshModelLabel()
        {
            if (_isClosed) return;
            var sap = ConfigurationManager.Instance.Current.Connectors?.Sap;
            // When no preferred model is configured, the label keeps whatever text it already has.
            if (sap != null && !string.IsNullOrEmpty(sap.PreferredModel))
                ModelLabel.Text = $"· {sap.PreferredModel}";
        }

        // ── 输入事件 ──────────────────────────────────────────────────────────

        private void BtnSend_Click(object sender, RoutedEventArgs e) => TrySend();

        private void TxtInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter 发送，Shift+Enter 换行
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                // With Shift held, Modifiers is not None, so the key is left to the text box's own
                // handling, which gives a new line instead of a send.
                e.Handled = true;
                TrySend();
            }
        }

        private void TxtInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // For example, typing while a reply streams leaves Send disabled even for non-empty
            // text. The finally block of StreamFromSapAsync sets it again once streaming ends.
            if (!_isClosed)
                BtnSend.IsEnabled = !_isStreaming && !string.IsNullOrWhiteSpace(TxtInput.Text);
        }

        // ── 发送逻辑 ──────────────────────────────────────────────────────────

        private void TrySend()
        {
            if (_isClosed || _isStreaming) return;
            // The trimmed text is what goes into both the history and the bubble, so input that is
            // only spaces sends nothing.
            var text = TxtInput.Text.Trim();
            if (string.IsNullOrEmpty(text)) return;

            var sap = BRINOTROTrayApp.SapConnectorInstance;
            Logger.Debug($"[SapChatWindow] TrySend: sap={sap?.Status.ToString() ?? "null"} history={_history.Count}", nameof(TrySend));
            // Only Ready and Active allow a send. The reason text tells a missing connector apart
            // from a wrong status.
            if (sap == null || sap.Status is not (ConnectorStatus.Ready or ConnectorStatus.Active))
            {
                var reason = sap == null ? "SapConnectorInstance is null" : $"status={sap.Status}";
                Logger.Warning($"[SapChatWindow] SAP 未就绪: {reason}", nameof(TrySend));
                AddSystemBubble($"SAP 连接器未就绪（{reason}），请先在「SAP 连接器」设置窗口完成连接。");
                return;
            }

            TxtInput.Clear();
            BtnSend.IsEnabled = false;

            // The user turn is added before BuildRequest runs, so the request ends with this
            // question.
            _history.Add(new SapChatEntry("user", text));
            AddUserBubble(text);

            // These are set on the UI thread before the task starts, so a quick second Enter
            // returns early in TrySend.
            _isStreaming = true;
            _streamCts   = new CancellationTokenSource();
            StatusBar.Visibility = Visibility.Visible;

            Logger.Info($"[SapChatWindow] 开始流式请求 historyLen={_history.Count}", nameof(TrySend));
            var ct = _streamCts.Token;
            // StreamFromSapAsync runs off the UI thread, which is why every control access inside
            // it goes through Dispatcher.InvokeAsync. The task is discarded, so errors are handled
            // inside the method itself.
            _ = Task.Run(() => StreamFromSapAsync(sap, ct), ct);
        }

        // ── 流式请求（后台线程）────────────────────────────────────────────────

        private async Task StreamFromSapAsync(SapConnector sap, CancellationToken ct)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each reply gets its own task
            // id for the emitter events.
            var taskId = $"sap-chat-{Guid.NewGuid():N}";
            Logger.Info($"[SapChatWindow] StreamFromSapAsync 开始 taskId={taskId} sapStatus={sap.Status}", nameof(StreamFromSapAsync));
            AgentEventEmitter.Instance.SetContext(taskId, "sap-chat-window", 0);
            AgentEventEmitter.Instance.EmitTaskStart(taskId, "SAP 对话", 1, Array.Empty<string>());

            // 发送包含全部历史的 ExternalChatRequest
            var request = BuildRequest();
            Logger.Debug($"[SapChatWindow] BuildRequest: msgs={request.Messages.Count} temperature={request.Temperature} injectEmotion={request.InjectEmotionPrompt}", nameof(StreamFromSapAsync));
            var accum   = new StringBuilder();
            int chunkCount = 0;

            try
            {
                await foreach (var chunk in sap.StreamChatAsync(request, ct))
                {
                    // Breaking here leaves by the normal path, not the OperationCanceledException
                    // catch, so the bubble is finalised without the abort marker.
                    if (ct.IsCancellationRequested) break;
                    if (chunk.IsFinish)
                    {
                        Logger.Debug($"[SapChatWindow] 收到 IsFinish chunk chunkCount={chunkCount}", nameof(StreamFromSapAsync));
                        break;
                    }
                    // Empty chunks are skipped and not counted in chunkCount.
                    if (string.IsNullOrEmpty(chunk.Text)) continue;

                    chunkCount++;
                    accum.Append(chunk.Text);
                    // This copy is what the UI lambda captures, so the text appended is this
                    // chunk's own.
                    var token = chunk.Text;

                    // Awaiting each UI update before reading the next chunk keeps the pieces in
                    // order in the bubble.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (_isClosed) return;
                        // The first chunk with text creates the bubble, so a reply with no text
                        // adds no bubble.
                        EnsureStreamingBubble();
                        _streamingRun!.Text += token;
                        ScrollToBottom();
                    });

                    AgentEventEmitter.Instance.EmitTokenChunk(taskId, token, false);
                }

                // 将完整回复写入历史
                var fullText = accum.ToString().Trim();
                // The history is written on the UI thread, and a reply cut short by a cancel is
                // not saved as an assistant turn.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (!ct.IsCancellationRequested && !string.IsNullOrEmpty(fullText))
                        _history.Add(new SapChatEntry("assistant", fullText));
                    if (_isClosed) return;
                    FinalizeStreamingBubble();
                    StatusBar.Visibility = Visibility.Collapsed;
                    RefreshStatusDot();
                });

                // The final empty chunk with the flag set to true ends the token stream. The two
                // catch blocks send the same closing chunk.
                AgentEventEmitter.Instance.EmitTokenChunk(taskId, string.Empty, true);
                AgentEventEmitter.Instance.EmitTaskComplete(taskId, true, 1, 1, string.Empty, 1, "");
                Logger.Info($"[SapChatWindow] 流式响应完成 taskId={taskId} chunkCount={chunkCount} chars={fullText.Length}", nameof(StreamFromSapAsync));
            }
            catch (OperationCanceledException)
            {
                Logger.Info($"[SapChatWindow] 流式请求已取消 taskId={taskId} chunkCount={chunkCount}", nameof(StreamFromSapAsync));
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_isClosed) return;
                    // If nothing arrived before the cancel, no bubble exists and the marker is not
                    // shown.
                    FinalizeStreamingBubble("（已中止）");
                    StatusBar.Visibility = Visibility.Collapsed;
                });
                AgentEventEmitter.Instance.EmitTokenChunk(taskId, string.Empty, true);
            }
            catch (Exception ex)
            {
                Logger.Warning($"[SapChatWindow] 流式请求失败 taskId={taskId} chunkCount={chunkCount}: {ex.GetType().Name}: {ex.Message}", nameof(StreamFromSapAsync));
                var errMsg = "SAP 响应失败：" + ex.Message;
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_isClosed) return;
                    FinalizeStreamingBubble();
                    // Any partial text stays in its finalised bubble, and the error appears below
                    // it as a separate red line.
                    AddSystemBubble(errMsg, isError: true);
                    StatusBar.Visibility = Visibility.Collapsed;
                });
                AgentEventEmitter.Instance.EmitTokenChunk(taskId, string.Empty, true);
            }
            finally
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_isClosed) return;
                    // These resets run only while the window is open. On close, Window_Closing has
                    // already disposed the token source.
                    _isStreaming   = false;
                    BtnSend.IsEnabled = !string.IsNullOrWhiteSpace(TxtInput.Text);
                    _streamCts?.Dispose();
                    _streamCts     = null;
                });
            }
        }

        // ── 构造请求 ──────────────────────────────────────────────────────────

        private ExternalChatRequest BuildRequest()
        {
            // Roles and contents map one to one and in order. For example, one finished exchange
            // plus a new question gives three messages: user, assistant, user.
            var messages = _history.Select(e => new ExternalChatMessage(e.Role, e.Content)).ToList();
            // Temperature is read from the current configuration for each request, and is null
            // when the Connectors or Sap section is missing.
            var sap = ConfigurationManager.Instance.Current.Connectors?.Sap;
            return new ExternalChatRequest
            {
                Messages             = messages,
                Temperature          = sap?.Temperature,
                InjectEmotionPrompt  = true
            };
        }

        // ── 气泡管理 ──────────────────────────────────────────────────────────

        private void AddUserBubble(string text)
        {
            // User bubbles are fixed text aligned right. Only assistant replies use a Run that can
            // grow.
            var tb = new System.Windows.Controls.TextBlock
            {
                Text        = text,
                Foreground  = MakeBrush("#F0F0F5"),
                FontFamily  = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial"),
                FontSize    = 13,
                TextWrapping = TextWrapping.Wrap,
                Padding     = new Thickness(12, 8, 12, 8)
            };

            var border = new Border
            {
                Background      = MakeBrush("#3A3A8A"),
                CornerRadius    = new CornerRadius(14, 4, 14, 14),
                Child           = tb,
                MaxWidth        = 380,
                Margin          = new Thickness(60, 4, 0, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            MsgList.Children.Add(border);
            ScrollToBottom();
        }

        private void EnsureStreamingBubble()
        {
            // This returns early after the first call, so every chunk of one reply lands in the
            // same bubble.
            if (_streamingBubble != null) return;

            var run = new Run
            {
                Foreground = MakeBrush("#E8E8F0")
            };
            var tb = new System.Windows.Controls.TextBlock
            {
                FontFamily     = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial"),
                FontSize       = 13,
                TextWrapping   = TextWrapping.Wrap,
                Padding        = new Thickness(12, 8, 12, 8)
            };
            // Chunks are appended to this Run's Text, so the TextBlock rewraps as the reply grows.
            tb.Inlines.Add(run);

            var border = new Border
            {
                Background      = MakeBrush("#25252C"),
                BorderBrush     = MakeBrush("#404048"),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(4, 14, 14, 14),
                Child           = tb,
                MaxWidth        = 400,
                Margin          = new Thickness(0, 4, 60, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };

            _streamingBubble = border;
            _streamingRun    = run;
            // The bubble is added without scrolling, because the caller scrolls after each chunk.
            MsgList.Children.Add(border);
        }

        private void FinalizeStreamingBubble(string? append = null)
        {
            // With no live bubble, for example a reply with no text, only the scroll happens.
            if (_streamingBubble != null)
            {
                if (append != null && _streamingRun != null)
                    _streamingRun.Text += append;
                // Removing the 1-pixel border marks the bubble as finished. Clearing the fields
                // makes the next reply start a new bubble.
                _streamingBubble.BorderThickness = new Thickness(0);
                _streamingBubble = null;
                _streamingRun    = null;
            }
            ScrollToBottom();
        }

        private void AddSystemBubble(string text, bool isError = false)
        {
            // System messages are smaller and centred, in grey or, when isError is set, in the red
            // used for the Error status dot.
            var tb = new System.Windows.Controls.TextBlock
            {
                Text         = text,
                Foreground   = MakeBrush(isError ? "#E05252" : "#56566A"),
                FontFamily   = new FontFamily("Microsoft YaHei UI, Segoe UI, Arial"),
                FontSize     = 11,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Padding      = new Thickness(8, 4, 8, 4),
                Margin       = new Thickness(0, 6, 0, 6)
            };
            MsgList.Children.Add(tb);
            ScrollToBottom();
        }

        private void ScrollToBottom() => MsgScroller.ScrollToEnd();

        // ── 清空按钮 ──────────────────────────────────────────────────────────

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling only signals the background task. It still finishes through its own path
            // and resets _isStreaming there.
            if (_isStreaming)
                _streamCts?.Cancel();

            _history.Clear();
            MsgList.Children.Clear();
            // The bubble was removed with the other children, so the references are dropped as
            // well.
            _streamingBubble = null;
            _streamingRun    = null;
            AddSystemBubble("对话已清空。");
        }

        // ── 辅助 ──────────────────────────────────────────────────────────────

        private static System.Windows.Media.SolidColorBrush MakeBrush(string hex)
            => new(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex)
            );
    }

    // ── 对话历史条目（纯数据，仅 user ↔ assistant）──────────────────────────

    internal sealed record SapChatEntry(string Role, string Content);
}
