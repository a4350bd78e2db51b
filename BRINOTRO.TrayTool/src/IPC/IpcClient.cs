/*
 * Keeps one background connection to the Unity-side IPC server alive and moves newline-separated
 * messages across it. Start launches LifecycleLoopAsync, which resolves candidate WebSocket
 * endpoints and connects. It then runs send, receive and heartbeat loops on one linked token until
 * any of them ends, then disposes the transport and reconnects, waiting out a growing backoff
 * after failures. Callers only enqueue into the shared outbound queue, so messages sent while
 * disconnected wait for the next session. Incoming lines are parsed, copied into AppState fields
 * by type, then raised through MessageReceived.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.IPC
{
    /// <summary>
    /// IPC 客户端。
    ///
    /// 职责：作为 TrayTool 侧的 IPC 客户端，连接 Unity 侧 IpcServer。
    ///
    /// 依赖入口：
    ///   - 静态构造：初始化 Lazy 单例
    ///   - Start()：公共 API，启动后台连接循环
    ///   - UpdateEndpoint(): 公共 API，端点变化时触发重连
    ///   - Send() / Send<T>()：公共 API，入队消息
    ///
    /// 公共接口：
    ///   - State / LastConnectedAt / LastDisconnectedAt：只读状态属性
    ///   - StateChanged / MessageReceived：事件
    ///   - ForceReconnect()：公共 API，强制断线重连
    ///
    /// 核心循环：
    ///   LifecycleLoopAsync: 完整连接生命周期
    ///   SendLoopAsync / ReceiveLoopAsync / HeartbeatLoopAsync: 三并发流
    ///   任一子流结束 → 取消其余 → 退避 → 重连
    ///
    /// WebSocket 端点解析优先级：
    ///   Layer 0: 双端口文件（主端口优先，备用端口其次）
    ///   Layer 1: 旧单端口文件（向后兼容）
    ///   Layer 2: 配置端口 + 固定候选 7890/7891
    ///
    /// 诊断：
    ///   连接成功 / 失败均写入 IpcSession log
    ///
    /// 依赖链：
    ///   Constants.UnityIpcPortsFile: 优先读取的双端口文件（Layer 0）
    ///   Constants.UnityIpcPortFile: 旧单端口文件（Layer 1）
    ///
    /// 关联文件：
    ///   AppState.cs: IpcConnected 状态回写
    /// </summary>
    public sealed class IpcClient : IDisposable
    {
        /// <summary>
        /// Lazy in its default thread-safe mode builds exactly one instance on first access of
        /// Instance, even under concurrent first calls, and the private constructor keeps other
        /// code from making more.
        /// </summary>
        private static readonly Lazy<IpcClient> _lazy =
            new(() => new IpcClient());

        public static IpcClient Instance => _lazy.Value;

        /// <summary>
        /// The heartbeat wakes every PingInterval and gives up once no pong has arrived for longer
        /// than PongTimeout: connecting at t=0 to a silent server, pings go out at 10 s and 20 s,
        /// and the check at 30 s sees 30 s &gt; 25 s and ends the session.
        /// </summary>
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan PongTimeout = TimeSpan.FromSeconds(25);

        /// <summary>
        /// Shared by every Send caller and the send loop of whichever session is current; it
        /// outlives sessions, so anything queued while disconnected goes out after the next
        /// successful connect.
        /// </summary>
        private readonly ConcurrentQueue<IpcMessage> _outbound = new();
        /// <summary>
        /// Cancelled only by Dispose; each session token is linked to it, so cancelling it stops
        /// the lifecycle loop and all three session loops.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCts = new();
        private IpcConnectionState _state;
        private bool _useNamedPipe = false;
        private string _wsEndpoint = "ws://127.0.0.1:7890/";
        private string _pipeEndpoint = "brinotro-unity";
        /// <summary>
        /// Seconds to wait before the next connect attempt; reset to 0 on connect and by
        /// ForceReconnect, so a session that ends without an exception reconnects at once.
        /// </summary>
        private int _backoffSec = 0;
        /// <summary>
        /// Written on connect and by the receive loop on each pong, and read by the heartbeat loop
        /// on another thread.
        /// </summary>
        private DateTime _lastPongAt = DateTime.UtcNow;
        /// <summary>
        /// Only the second entry (first retry delay) and the last (the cap) are read, giving waits
        /// of 2, 4, 8, 16, 32 and then 60 seconds on every further failure.
        /// </summary>
        private static readonly int[] _backoffTable = { 0, 2, 4, 8, 16, 32, 60 };
        /// <summary>
        /// Volatile because ForceReconnect sets it from any thread while the heartbeat loop reads
        /// and clears it, once per PingInterval tick.
        /// </summary>
        private volatile bool _forceReconnectFlag = false;

        private IpcClient() { }

        public event Action<IpcConnectionState>? StateChanged;
        public event Action<IpcMessage>? MessageReceived;

        public IpcConnectionState State
        {
            get => _state;
            private set
            {
                // StateChanged fires only on a real change, on whichever thread set the value
                // (normally the lifecycle loop's pool thread), and before the log line is written.
                if (_state == value) return;
                _state = value;
                StateChanged?.Invoke(value);
                Logger.Info($"[IPC] 连接状态: {value}", nameof(State));
            }
        }

        public bool HasEverConnected { get; private set; } = false;

        public string CurrentEndpoint { get; private set; } = "ws://127.0.0.1:7890/";

        public int BackoffSeconds { get; private set; } = 0;

        public DateTime LastConnectedAt { get; private set; } = DateTime.MinValue;

        public DateTime LastDisconnectedAt { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Null unless currently connected with a recorded connect time; otherwise the UTC time
        /// elapsed since the last successful connect.
        /// </summary>
        public TimeSpan? SessionDuration =>
            State == IpcConnectionState.Connected && LastConnectedAt != DateTime.MinValue
                ? DateTime.UtcNow - LastConnectedAt
                : null;

        /// <summary>
        /// Returns at once: the lifecycle loop runs on the thread pool and its task is discarded,
        /// so connection failures surface only through State, the logs and the session log.
        /// </summary>
        public void Start(bool useNamedPipe = false, string? wsEndpoint = null)
        {
            // Named pipes are not used from here; a true argument is logged and overridden so the
            // loop takes the WebSocket branch.
            if (useNamedPipe)
            {
                Logger.Warning("[IPC] Start() 收到 useNamedPipe=true，强制重置为 false（Unity 侧 IPC 仅支持 WebSocket）", nameof(Start));
                useNamedPipe = false;
            }
            _useNamedPipe = useNamedPipe;
            // A null endpoint keeps the current one; this value only feeds the Layer 2 candidates,
            // since valid ports files take precedence over it.
            if (wsEndpoint != null) _wsEndpoint = wsEndpoint;

            Logger.Info("[IPC] 启动  模式=WebSocket  端点=" + _wsEndpoint, nameof(Start));

            _ = Task.Run(() => LifecycleLoopAsync(_lifetimeCts.Token));
        }

        /// <summary>
        /// 更新 WebSocket 端点（如 CC 端口变化时），并触发重连。
        /// </summary>
        public void UpdateEndpoint(string wsEndpoint)
        {
            // Blank or unchanged endpoints are ignored so repeated notifications don't tear down a
            // working connection.
            if (string.IsNullOrWhiteSpace(wsEndpoint)) return;
            if (wsEndpoint == _wsEndpoint) return;
            _wsEndpoint = wsEndpoint;
            Logger.Info("[IPC] 端点已更新 → " + wsEndpoint + "，将触发重连", nameof(UpdateEndpoint));
            ForceReconnect();
        }

        public void Send(IpcMessage msg)
        {
            // Only enqueues; the frame is serialised and written later by the send loop in queue
            // order, so this doesn't wait for a connection and reports no send failure.
            _outbound.Enqueue(msg);
            Logger.Debug("[IPC] 入队 ↑ " + msg.Type, nameof(Send));
        }

        public void Send(string type) => Send(IpcMessage.Create(type));

        public void Send<T>(string type, T payload) where T : class
            => Send(IpcMessage.Create(type, payload));

        /// <summary>TTS test (settings): asks the character app to play the text as speech.</summary>
        public Task SendAudioPlayTtsAsync(string text, string lang, string emotion, string? voiceId, string? refMsgId)
        {
            // Returns a completed task right after queuing, so awaiting it doesn't wait for
            // delivery; each call gets a fresh 32-hex-digit session id.
            Send("audio_play_tts", new Voice.Tts.TtsRequestPayload
                { SessionId = Guid.NewGuid().ToString("N"), Text = text, Language = lang, EmotionStyle = emotion, VoiceId = voiceId, RefMsgId = refMsgId });
            return Task.CompletedTask;
        }

        public void ForceReconnect()
        {
            // Takes effect only at the heartbeat loop's next tick, up to PingInterval later;
            // ending the session that way raises no exception, and with the backoff cleared here
            // the reconnect starts without waiting.
            _backoffSec = 0;
            BackoffSeconds = 0;
            _forceReconnectFlag = true;
            Logger.Info("[IPC] ForceReconnect 已触发", nameof(ForceReconnect));
        }

        private async Task LifecycleLoopAsync(CancellationToken ct)
        {
            // Opened once for the whole run of the loop and closed after it exits; each iteration
            // waits out the backoff, connects, runs one session and always passes through the
            // finally block below.
            IpcSessionLog.Open();
            IpcSessionLog.Info("[Lifecycle] 启动  模式=" + (_useNamedPipe ? "NamedPipe" : "WebSocket") + "  endpoint=" + _wsEndpoint);
            while (!ct.IsCancellationRequested)
            {
                if (_backoffSec > 0)
                {
                    IpcSessionLog.Info($"[Lifecycle] 退避等待 {_backoffSec}s…");
                    Logger.Info($"[IPC] 退避 {_backoffSec}s 后重连…", nameof(LifecycleLoopAsync));
                    // Cancellation during the wait leaves the loop directly instead of going
                    // through the catch blocks.
                    try { await Task.Delay(_backoffSec * 1000, ct); }
                    catch (OperationCanceledException) { break; }
                }

                IIpcTransport? transport = null;
                try
                {
                    State = IpcConnectionState.Connecting;

                    string connectedEndpoint;
                    if (_useNamedPipe)
                    {
                        transport = new NamedPipeTransport();
                        CurrentEndpoint = _pipeEndpoint;
                        IpcSessionLog.Info("[Connect] 尝试连接  endpoint=" + _pipeEndpoint);
                        await transport.ConnectAsync(_pipeEndpoint, ct);
                        connectedEndpoint = _pipeEndpoint;
                    }
                    else
                    {
                        // Candidates are tried in order and the first that connects wins.
                        var candidates = ResolveWsEndpoints();
                        Exception? lastConnectException = null;
                        string? resolvedEndpoint = null;

                        foreach (var ep in candidates)
                        {
                            // The previous candidate's failed transport is disposed before a new
                            // one is made; the last one, failed or connected, is disposed by the
                            // finally block.
                            await (transport?.DisposeAsync() ?? ValueTask.CompletedTask);
                            transport = new WebSocketTransport();
                            CurrentEndpoint = ep;
                            IpcSessionLog.Info("[Connect] 尝试连接  endpoint=" + ep);
                            // Cancellation is rethrown instead of recorded so it reaches the
                            // token-filtered catch and stops the loop, rather than counting as an
                            // endpoint failure.
                            try
                            {
                                await transport.ConnectAsync(ep, ct);
                                resolvedEndpoint = ep;
                                lastConnectException = null;
                                break;
                            }
                            catch (OperationCanceledException) { throw; }
                            catch (Exception connectEx)
                            {
                                lastConnectException = connectEx;
                                var connectLabel = HasEverConnected ? "断开" : "等待 Unity 就绪";
                                IpcSessionLog.Warn($"[Connect] {connectLabel}: {connectEx.GetType().Name} — {connectEx.Message}  endpoint={ep}");
                            }
                        }

                        // When every candidate failed, the last connect error is rethrown into the
                        // catch below, which logs it and raises the backoff.
                        if (resolvedEndpoint == null)
                            throw lastConnectException ?? new Exception("所有候选端点均无法连接");

                        connectedEndpoint = resolvedEndpoint;
                    }

                    _backoffSec = 0;
                    BackoffSeconds = 0;
                    HasEverConnected = true;
                    LastConnectedAt = DateTime.UtcNow;
                    // Refreshing the pong time here makes the heartbeat timeout count from this
                    // connect, not from an older session's last pong.
                    _lastPongAt = DateTime.UtcNow;
                    State = IpcConnectionState.Connected;
                    AppState.Instance.IpcConnected = true;
                    IpcSessionLog.Info("[Connect] 已连接  endpoint=" + connectedEndpoint);
                    Logger.Info("[IPC] 已连接  端点=" + connectedEndpoint, nameof(LifecycleLoopAsync));

                    Task sendTask;
                    Task recvTask;
                    Task hbTask;

                    // Disposed when the try block ends; cancelling it after WhenAny stops the
                    // loops that are still running.
                    using var sessCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    sendTask = SendLoopAsync(transport!, sessCts.Token);
                    recvTask = ReceiveLoopAsync(transport!, sessCts.Token);
                    hbTask = HeartbeatLoopAsync(transport!, sessCts.Token);

                    // Whichever loop finishes first ends the session; the others are cancelled but
                    // not awaited.
                    var finished = await Task.WhenAny(sendTask, recvTask, hbTask);
                    sessCts.Cancel();

                    // A faulted loop's real error is rethrown with its original stack into the
                    // catch, which raises the backoff; a loop that returned normally or was
                    // cancelled ends the session without raising it, so the next connect is
                    // immediate.
                    if (finished.IsFaulted &&
                        finished.Exception?.InnerException is not OperationCanceledException)
                        ExceptionDispatchInfo.Capture(finished.Exception!.InnerException!).Throw();
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    var label = HasEverConnected ? "断开" : "等待 Unity 就绪";
                    IpcSessionLog.Warn($"[Connect] {label}: {ex.GetType().Name} — {ex.Message}  endpoint={CurrentEndpoint}");
                    Logger.Info($"[IPC] {label}: {ex.GetType().Name} — {ex.Message}", nameof(LifecycleLoopAsync));

                    // A failure right after a successful session restarts at 2 s, because
                    // connecting reset the value to 0.
                    _backoffSec = _backoffSec == 0
                        ? _backoffTable[1]
                        : Math.Min(_backoffSec * 2, _backoffTable[^1]);
                    BackoffSeconds = _backoffSec;
                }
                finally
                {
                    // LastDisconnectedAt is recorded only when a connected session ends, not for
                    // failed attempts; dropping State to Disconnected raises StateChanged only if
                    // it wasn't already.
                    if (State == IpcConnectionState.Connected)
                    {
                        LastDisconnectedAt = DateTime.UtcNow;
                        IpcSessionLog.Info("[Connect] 连接断开  endpoint=" + CurrentEndpoint);
                    }
                    State = IpcConnectionState.Disconnected;
                    AppState.Instance.IpcConnected = false;

                    if (transport != null)
                    {
                        // Dispose errors are swallowed so they can't stop the next iteration from
                        // running.
                        try { await transport.DisposeAsync(); } catch { }
                    }
                }
            }
            IpcSessionLog.Info("[Lifecycle] 生命周期循环结束");
            IpcSessionLog.Close();
            Logger.Info("[IPC] 生命周期循环结束", nameof(LifecycleLoopAsync));
        }

        /// <summary>
        /// Polls the queue every 16 ms while it is empty. The drain after the loop runs only when
        /// the loop ends through its condition; a cancellation thrown from the awaits ends the task
        /// before it.
        /// </summary>
        private async Task SendLoopAsync(IIpcTransport transport, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                if (_outbound.TryDequeue(out var msg))
                {
                    var frame = msg.Serialize();
                    await transport.SendFrameAsync(frame, ct);
                    Logger.Debug("[IPC] 已发 ↑ " + msg.Type, nameof(SendLoopAsync));
                }
                else
                {
                    await Task.Delay(16, ct);
                }
            }

            // The drain gets 2 s in total; the first failed write abandons it, leaving the
            // remaining messages queued for the next session.
            using var drainCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            while (_outbound.TryDequeue(out var msg))
            {
                try { await transport.SendFrameAsync(msg.Serialize(), drainCts.Token); }
                catch { return; }
            }
        }

        private async Task ReceiveLoopAsync(IIpcTransport transport, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                var frame = await transport.ReceiveFrameAsync(ct);
                // A null frame ends the loop normally, which ends the session without raising the
                // backoff.
                if (frame == null) return;

                // One frame can carry several newline-separated messages, each handled on its own;
                // AppState updates and MessageReceived handlers therefore run on this background
                // loop, in arrival order.
                foreach (var line in frame.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    ProcessLine(line);
            }
        }

        /// <summary>
        /// Checks the forced-reconnect flag before the pong deadline and sends a ping only if both
        /// pass; returning ends the session without an exception.
        /// </summary>
        private async Task HeartbeatLoopAsync(IIpcTransport transport, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(PingInterval, ct);

                if (_forceReconnectFlag)
                {
                    _forceReconnectFlag = false;
                    Logger.Info("[IPC] ForceReconnect 生效，中断当前连接", nameof(HeartbeatLoopAsync));
                    return;
                }

                if (DateTime.UtcNow - _lastPongAt > PongTimeout)
                {
                    Logger.Warning($"[IPC] Pong 超时（>{PongTimeout.TotalSeconds:F0}s），主动断线重连",
                        nameof(HeartbeatLoopAsync));
                    return;
                }

                await transport.SendFrameAsync(IpcMessage.Create("ping").Serialize(), ct);
                Logger.Debug("[IPC] ↑ ping", nameof(HeartbeatLoopAsync));
            }
        }

        /// <summary>
        /// Builds an ordered candidate list: the first layer yielding a port in 7890–7891 wins, and
        /// 7890 and 7891 are always appended if missing. Example: a ports file holding 7891 and
        /// 7891 gives [7891, 7890]; one holding 8000 adds nothing at Layer 0 and falls through.
        /// </summary>
        private List<string> ResolveWsEndpoints()
        {
            var candidates = new List<string>();

            try
            {
                if (File.Exists(Constants.UnityIpcPortsFile))
                {
                    var lines = File.ReadAllLines(Constants.UnityIpcPortsFile);
                    int primaryPort = 0;
                    int fallbackPort = 0;
                    // An unparsable or missing line leaves the port at 0, which IsValidPort
                    // rejects.
                    if (lines.Length >= 1) int.TryParse(lines[0].Trim(), out primaryPort);
                    if (lines.Length >= 2) int.TryParse(lines[1].Trim(), out fallbackPort);

                    if (IsValidPort(primaryPort))
                    {
                        candidates.Add($"ws://127.0.0.1:{primaryPort}/");
                        Logger.Info($"[IPC] Layer0 双端口文件: 主端口={primaryPort}", nameof(ResolveWsEndpoints));
                    }
                    // A fallback equal to the primary is skipped so it isn't tried twice.
                    if (IsValidPort(fallbackPort) && fallbackPort != primaryPort)
                    {
                        candidates.Add($"ws://127.0.0.1:{fallbackPort}/");
                        Logger.Info($"[IPC] Layer0 双端口文件: 备用端口={fallbackPort}", nameof(ResolveWsEndpoints));
                    }

                    if (candidates.Count > 0)
                    {
                        return AddFallbacksIfMissing(candidates);
                    }

                    Logger.Warning($"[IPC] Layer0 双端口文件无合法端口（lines={lines.Length}），继续 Layer1", nameof(ResolveWsEndpoints));
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("[IPC] Layer0 读取双端口文件失败: " + ex.Message + "，继续 Layer1", nameof(ResolveWsEndpoints));
            }

            // Reached only when Layer 0 added nothing, so candidates is still empty here.
            try
            {
                if (File.Exists(Constants.UnityIpcPortFile))
                {
                    var portStr = File.ReadAllText(Constants.UnityIpcPortFile).Trim();
                    if (int.TryParse(portStr, out var port) && IsValidPort(port))
                    {
                        candidates.Add($"ws://127.0.0.1:{port}/");
                        Logger.Info($"[IPC] Layer1 单端口文件: port={port}", nameof(ResolveWsEndpoints));
                        return AddFallbacksIfMissing(candidates);
                    }
                    Logger.Warning("[IPC] Layer1 单端口文件内容 '" + portStr + "' 不合法，继续 Layer2", nameof(ResolveWsEndpoints));
                }
                else
                {
                    Logger.Info("[IPC] Layer1 端口文件不存在，使用 Layer2 静态候选", nameof(ResolveWsEndpoints));
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("[IPC] Layer1 读取单端口文件失败: " + ex.Message + "，继续 Layer2", nameof(ResolveWsEndpoints));
            }

            var configuredPort = ExtractPort(_wsEndpoint);
            Logger.Info($"[IPC] Layer2 静态候选: 配置端口={configuredPort}  范围=[7890,7891]", nameof(ResolveWsEndpoints));
            if (IsValidPort(configuredPort))
            {
                candidates.Add($"ws://127.0.0.1:{configuredPort}/");
            }
            for (int port = 7890; port <= 7891; port++)
            {
                var ep = $"ws://127.0.0.1:{port}/";
                if (!candidates.Contains(ep))
                    candidates.Add(ep);
            }

            return candidates;
        }

        private static List<string> AddFallbacksIfMissing(List<string> list)
        {
            for (int p = 7890; p <= 7891; p++)
            {
                var ep = $"ws://127.0.0.1:{p}/";
                if (!list.Contains(ep)) list.Add(ep);
            }
            return list;
        }

        /// <summary>
        /// Only two ports pass, so any other port from a file or from the configured endpoint is
        /// ignored.
        /// </summary>
        private static bool IsValidPort(int port) =>
            port >= 7890 && port <= 7891;

        /// <summary>
        /// Returns 7890 when the string is not an absolute URI or carries no positive port.
        /// </summary>
        private static int ExtractPort(string wsEndpoint)
        {
            try
            {
                if (Uri.TryCreate(wsEndpoint, UriKind.Absolute, out var uri))
                    return uri.Port > 0 ? uri.Port : 7890;
            }
            catch { }
            return 7890;
        }

        /// <summary>
        /// A parse or dispatch exception, including one thrown by a MessageReceived handler, is
        /// logged with at most 120 characters of the raw line and swallowed, so one bad message
        /// doesn't end the receive loop.
        /// </summary>
        private void ProcessLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;

            try
            {
                var msg = IpcMessage.Deserialize(line);
                if (msg == null) return;

                Logger.Debug("[IPC] ← " + msg.Type, nameof(ProcessLine));
                DispatchIncomingMessage(msg);
            }
            catch (Exception ex)
            {
                Logger.Warning("[IPC] 消息解析失败: " + ex.Message + "  raw=" + line[..Math.Min(line.Length, 120)], nameof(ProcessLine));
            }
        }

        /// <summary>
        /// Known types update AppState; unknown types skip the switch, and every message, known or
        /// not, is then raised through MessageReceived. A null typed payload is ignored, except for
        /// ready and skin_error, which still write their fallback values.
        /// </summary>
        private void DispatchIncomingMessage(IpcMessage msg)
        {
            switch (msg.Type)
            {
                case "ready":
                    var readyData = msg.GetData<ReadyPayload>();
                    Logger.Info($"[IPC] Unity 就绪  协议={readyData?.Version ?? "?"}  " +
                                     $"Unity版本={readyData?.UnityVersion ?? "?"}", nameof(DispatchIncomingMessage));
                    // Marks the connection up again even though the lifecycle loop already did; a
                    // missing version is stored as empty.
                    AppState.Instance.IpcConnected = true;
                    AppState.Instance.UnityIpcVersion = readyData?.Version ?? string.Empty;
                    break;

                case "pong":
                    // This timestamp is what HeartbeatLoopAsync compares against PongTimeout.
                    _lastPongAt = DateTime.UtcNow;
                    AppState.Instance.LastPongTime = _lastPongAt;
                    break;

                case "state_update":
                    var su = msg.GetData<StateUpdatePayload>();
                    if (su == null) break;
                    AppState.Instance.UnityVisible = su.Visible;
                    AppState.Instance.IsMuted = su.Muted;
                    AppState.Instance.Volume = su.Volume;
                    AppState.Instance.CurrentSkinId = su.SkinId;
                    // Parsed case-insensitively; an unknown name leaves the previous emotion in
                    // place while the other fields above are still applied.
                    if (Enum.TryParse<CharacterEmotion>(su.Emotion, true, out var emo))
                    {
                        AppState.Instance.Emotion = emo;
                    }
                    break;

                case "window_visibility":
                    var wv = msg.GetData<WindowVisibilityPayload>();
                    if (wv == null) break;
                    AppState.Instance.UnityVisible = wv.Visible;
                    break;

                case "skin_changed":
                case "skin_loaded":
                    var sc = msg.GetData<SkinChangedPayload>();
                    if (sc == null) break;
                    AppState.Instance.CurrentSkinId = sc.Id;
                    AppState.Instance.CurrentSkinName = sc.Name;
                    break;

                case "skin_error":
                    var skErr = msg.GetData<SkinErrorPayload>();
                    Logger.Warning("[IPC] 皮肤加载失败: " + (skErr?.Reason ?? "未知"), nameof(DispatchIncomingMessage));
                    AppState.Instance.LastSkinError = skErr?.Reason ?? string.Empty;
                    break;

                case "character_click":
                    var cc = msg.GetData<CharacterClickPayload>();
                    if (cc == null) break;
                    AppState.Instance.LastClickPos = (cc.X, cc.Y);
                    break;

                case "volume_state":
                    var vs = msg.GetData<VolumeStatePayload>();
                    if (vs == null) break;
                    AppState.Instance.IsMuted = vs.Muted;
                    AppState.Instance.Volume = vs.Volume;
                    break;

                case "affection_update":
                    var au = msg.GetData<AffectionUpdatePayload>();
                    if (au == null) break;
                    AppState.Instance.AffectionLevel = au.Level;
                    break;

                case "voice_ready":
                    var vr = msg.GetData<VoiceReadyPayload>();
                    if (vr == null) break;
                    AppState.Instance.UnityVoiceEnabled = vr.VoiceEnabled;
                    AppState.Instance.UnityVoiceTriggerMode = vr.TriggerMode ?? string.Empty;
                    Logger.Info($"[IPC] voice_ready voiceEnabled={vr.VoiceEnabled} triggerMode={vr.TriggerMode}", nameof(DispatchIncomingMessage));
                    break;

                case "voice_capability_request":
                    Logger.Debug("[IPC] voice_capability_request 已转发", nameof(DispatchIncomingMessage));
                    break;

                case "vc_confirm_response":
                    var vcResp = msg.GetData<VcConfirmResponsePayload>();
                    if (vcResp == null) break;
                    // Without a router set, the response is only logged.
                    if (AppState.Instance.VcRouter != null)
                        AppState.Instance.VcRouter.HandleConfirmResponse(vcResp.OrigMsgId, vcResp.Action);
                    Logger.Debug("[IPC] vc_confirm_response origMsgId=" + vcResp.OrigMsgId + " action=" + vcResp.Action, nameof(DispatchIncomingMessage));
                    break;

                case "vc_command_ack":
                    var vcAck = msg.GetData<VcCommandAckPayload>();
                    if (vcAck == null) break;
                    Logger.Debug("[IPC] vc_command_ack origMsgId=" + vcAck.OrigMsgId + " result=" + vcAck.Result, nameof(DispatchIncomingMessage));
                    break;

                case "agent_confirm_response":
                    var agentResp = msg.GetData<AgentConfirmResponsePayload>();
                    if (agentResp != null)
                    {
                        Logger.Info($"[IPC] agent_confirm_response taskId={agentResp.TaskId} confirmed={agentResp.Confirmed}", nameof(DispatchIncomingMessage));
                        Bridge.BRINOTROBridge.Instance.OnConfirmResponse(agentResp.TaskId, agentResp.Confirmed);
                    }
                    break;
            }

            MessageReceived?.Invoke(msg);
        }

        public void Dispose()
        {
            // Cancelling the lifetime token ends the lifecycle loop, which then closes the session
            // log.
            _lifetimeCts.Cancel();
            _lifetimeCts.Dispose();
        }
    }
}
