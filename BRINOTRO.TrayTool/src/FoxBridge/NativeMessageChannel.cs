/*
 * Links the tray process to the relay that Chrome starts. A named pipe server accepts relay
 * connections, reads frames made of a 4-byte length plus UTF-8 JSON, and raises each non-empty
 * frame as MessageReceived. Outgoing JSON goes through a 128-slot queue drained by one send loop.
 * Each new connection's pipe replaces the shared stream pair under _streamSwapLock, so sends go to
 * the newest relay. A state machine reported through StateChanged limits SendAsync to Connected or
 * Communicating. StartPipeServer, or StartWithStreams for injected streams, must run first;
 * DisposeAsync completes the queue, cancels the loops and closes the streams.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.FoxBridge;

// ══════════════════════════════════════════════════════════════════════════════
//  NativeMessageChannel
//
//  核心 IPC 层：服务端（BRINOTRO TrayTool）持有 Named Pipe DUPLEX 实例，
//  等待 Chrome 拉起 NativeHostRelay 后连接。
//
//  架构（方案 D）：
//
//    NativeHostRelay（Chrome 拉起 + 由 Chrome stdio 传入）
//        │  stdin/stdout 原生消息帧
//        │  4-byte LE length + UTF-8 JSON（双向相同格式）
//        ▼
//    Named Pipe DUPLEX 实例（服务端创建，客户端连接）
//        ReadLoop  ← 客户端→服务端：Chrome 响应帧、worker_alive 等
//        SendLoop ← 服务端→客户端：ping/dispatch_task 等指令帧
//        ▼  依次处理
//    RequestRouter / WebSocketHub / FoxTaskStore
// ══════════════════════════════════════════════════════════════════════════════

/// <summary>
/// 原生消息通道。
/// 通过 Named Pipe 与 Chrome 侧 NativeHostRelay 通信。
/// 支持断线感知、状态机、帧大小限制、7×24 稳定性保护。
/// </summary>
internal sealed class NativeMessageChannel : IAsyncDisposable
{
    // ── 常量 ──────────────────────────────────────────────────────────────────

    /// <summary>Named Pipe 端点名称（与 NativeHostRelay.Pipe.cs 保持同步）。</summary>
    internal const string PipeName = "fox-bridge-ipc";

    /// <summary>单帧最大字节数，超过则丢弃该帧（防止恶意大帧）。</summary>
    private const int MaxFrameBytes = 10 * 1024 * 1024; // 10 MB

    // ── 状态机 ────────────────────────────────────────────────────────────────

    private NativeChannelState _state = NativeChannelState.Disconnected;

    /// <summary>
    /// Reads the field that SetState writes. Assigning through the private setter would change the
    /// value without raising StateChanged.
    /// </summary>
    public NativeChannelState State
    {
        get => _state;
        private set { _state = value; }
    }

    /// <summary>状态发生变化时触发（参数：前状态、新状态、原因描述）。</summary>
    public event EventHandler<ChannelStateChangedEventArgs>? StateChanged;

    /// <summary>收到一帧非空消息时触发。</summary>
    public event EventHandler<NativeMessageReceivedEventArgs>? MessageReceived;

    // ── 统计 ──────────────────────────────────────────────────────────────────

    public long FramesReceived { get; private set; }
    public long FramesSent { get; private set; }
    /// <summary>
    /// Set only for non-empty received frames, so heartbeats and skipped oversized frames leave it
    /// unchanged.
    /// </summary>
    public DateTime LastActivityAt { get; private set; } = DateTime.MinValue;

    // ── 配置 ──────────────────────────────────────────────────────────────────

    private readonly FoxBridgeConfig _config;

    // ── 内部状态 ──────────────────────────────────────────────────────────────

    private Stream? _readStream;
    /// <summary>
    /// In pipe mode both fields hold the newest connection's single duplex pipe.
    /// CloseActiveStreamsAsync nulls them, and the send loop writes to whatever _writeStream holds
    /// at that moment.
    /// </summary>
    private Stream? _writeStream;
    /// <summary>
    /// Guards only the reading and swapping of the two stream references. Reads and writes run
    /// outside it, so a blocked read never holds up a swap or a send.
    /// </summary>
    private readonly SemaphoreSlim _streamSwapLock = new(1, 1);

    // 发送队列（低容量防溢出）
    private Channel<string> _sendQueue = CreateSendQueue();

    // 主 CancellationTokenSource（DisposeAsync 时取消）
    private CancellationTokenSource? _masterCts;

    // 两条后台循环任务
    private Task? _pipeServerLoopTask;
    private Task? _sendLoopTask;

    /// <summary>
    /// Volatile so that SendAsync and the loops, running on other threads, see the flag that
    /// DisposeAsync sets.
    /// </summary>
    private volatile bool _disposed;

    // 重连退避参数（秒）
    private static readonly int[] BackoffSeconds = [5, 10, 20, 40, 60];

    // ── 构造 ──────────────────────────────────────────────────────────────────

    public NativeMessageChannel(FoxBridgeConfig config) => _config = config;

    // ── 公开方法 ──────────────────────────────────────────────────────────────

    /// <summary>
    /// 启动方案 D 服务端模式：创建 Named Pipe DUPLEX 实例等待 NativeHostRelay 连接。
    /// 替代旧的 StartWithStreams（stdin/stdout 匿名管道模式）。
    /// </summary>
    public void StartPipeServer()
    {
        EnsureNotDisposed();
        // Its token is shared by both loops and every connection handler, and only DisposeAsync
        // cancels it.
        _masterCts = new CancellationTokenSource();
        var ct = _masterCts.Token;
        SetState(NativeChannelState.WaitingForChrome, nameof(StartPipeServer));
        // The send loop starts before any connection exists; a frame it takes while _writeStream
        // is null makes WriteFrameAsync throw, and the loop drops that frame and goes on.
        _sendLoopTask      = Task.Run(() => SendLoopAsync(ct),        ct);
        // Starts accepting relay connections. The state stays WaitingForChrome until a connection
        // delivers its first non-empty frame, so SendAsync refuses frames until then.
        _pipeServerLoopTask = Task.Run(() => PipeServerLoopAsync(ct), ct);
        FoxBridgeLogger.ChannelInfo("Named Pipe 服务端已启动，等待中继进程连接...");
    }

    /// <summary>
    /// 使用注入的读写流启动（仅测试用途，生产环境使用 StartPipeServer）。
    /// 绕过 Named Pipe 服务端，直接以给定流运行收发循环。
    /// </summary>
    public void StartWithStreams(Stream readStream, Stream writeStream)
    {
        EnsureNotDisposed();
        _masterCts   = new CancellationTokenSource();
        _readStream  = readStream;
        _writeStream = writeStream;
        var ct       = _masterCts.Token;
        SetState(NativeChannelState.WaitingForChrome, nameof(StartWithStreams));
        _sendLoopTask = Task.Run(() => SendLoopAsync(ct), ct);
        // In this mode ReceiveLoopAsync reads from the shared _readStream and moves the state to
        // Connected on the first non-empty frame; until then SendAsync refuses frames.
        _ = Task.Run(() => ReceiveLoopAsync(ct), ct);
        FoxBridgeLogger.ChannelInfo("通道以注入流模式启动（测试）");
    }

    /// <summary>
    /// 将一条消息 JSON 写入发送队列（线程安全，非阻塞）。
    /// 若通道已停止或处于 Disconnected/Reconnecting 状态，抛出 InvalidOperationException。
    /// </summary>
    public async ValueTask SendAsync(string json, CancellationToken ct = default)
    {
        // A disposed or stopped channel throws here before the connection-state check below, and
        // both failures surface to the caller as InvalidOperationException.
        if (_disposed || State == NativeChannelState.Stopped)
            throw new InvalidOperationException("NativeMessageChannel 已停止，无法发送消息");

        // 只有"原生报文可达"的状态才允许入队；
        // 其余状态入队等于丢弃，应让 BackendClient 进入缓冲模式。
        if (State != NativeChannelState.Connected && State != NativeChannelState.Communicating)
        {
            FoxBridgeLogger.ChannelDebug($"通道未连接（state={State}），发送帧丢弃 len={json.Length}");
            throw new InvalidOperationException($"通道未连接（当前状态: {State}），无法发送消息");
        }

        // With 128 frames already queued, this awaits until the send loop frees room or ct fires.
        // Once DisposeAsync completes the writer, it throws ChannelClosedException, which is an
        // InvalidOperationException. A frame accepted here is still dropped if the stream is gone
        // by the time the send loop writes it.
        await _sendQueue.Writer.WriteAsync(json, ct).ConfigureAwait(false);
        FoxBridgeLogger.ChannelDebug($"入队发送帧 len={json.Length}");
    }

    // ── IAsyncDisposable ──────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // The flag is set first, so SendAsync and the loops stop treating the channel as live
        // while shutdown proceeds; later calls return at once.
        if (_disposed) return;
        _disposed = true;
        FoxBridgeLogger.ChannelInfo("通道开始停止...");

        // 1. 封烊队列，使所有等待 SendAsync 的调用解堵（抛出 InvalidOperationException）
        _sendQueue.Writer.TryComplete();

        // 2. 取消所有后台任务
        _masterCts?.Cancel();

        // 3. 关闭流（解除阻塞中的 ReadExactAsync / WriteAsync）
        await CloseActiveStreamsAsync().ConfigureAwait(false);

        // 4. 等待后台任务退出（最多 5s 超时）
        using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            var tasks = new List<Task>();
            if (_pipeServerLoopTask is not null) tasks.Add(_pipeServerLoopTask);
            if (_sendLoopTask is not null)       tasks.Add(_sendLoopTask);
            // Waits only for the pipe server loop and the send loop; connection handlers end
            // through the cancelled token and the closed streams. Hitting the 5-second limit
            // raises OperationCanceledException, which is logged as a stop timeout.
            await Task.WhenAll(tasks).WaitAsync(stopCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            FoxBridgeLogger.ChannelWarn("通道停止超时（5s），强制终止");
        }
        catch (Exception ex)
        {
            FoxBridgeLogger.ChannelWarn($"通道停止时异常: {ex.Message}");
        }

        _masterCts?.Dispose();
        _streamSwapLock.Dispose();
        // Stopped is set last. The !_disposed guards in PipeServerLoopAsync and
        // HandleSingleConnectionAsync keep those paths from setting other states during shutdown.
        SetState(NativeChannelState.Stopped, nameof(DisposeAsync));
        FoxBridgeLogger.ChannelInfo($"通道已停止  recv={FramesReceived}  sent={FramesSent}");
    }

    /// <summary>当前活跃的 Relay 管道连接数。</summary>
    public int ActiveConnections => _activePipeConnections;

    // ── Named Pipe 服务端循环（方案 D）────────────────────────────────────────

    /// <summary>
    /// 服务端循环：持续创建 DUPLEX Named Pipe 实例，等待 NativeHostRelay 连接并处理消息。
    /// </summary>
    private async Task PipeServerLoopAsync(CancellationToken ct)
    {
        FoxBridgeLogger.ChannelInfo("Named Pipe 服务端循环已启动");

        // 构建管道安全描述符：允许当前用户和 SYSTEM 完整访问。
        // 若安全描述符构建失败则回退到系统默认（进程所有者 + Administrators）。
        var security = BuildPipeSecurity();

        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                // MaxNumberOfServerInstances(-1) = PIPE_UNLIMITED_INSTANCES，
                // 阻止其他进程预先创建最大数量连接而抢占 BRINOTRO 的管道实例。
                pipe = CreatePipeServerStream(security);

                FoxBridgeLogger.ChannelInfo($"管道实例已创建，等待 Relay 连接（pending）...");

                // Waits for one relay. After handing a connection off, the loop creates a fresh
                // instance right away, so several relays can be connected at once.
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);

                // connId is the live connection count at connect time, not a running serial
                // number, so ids repeat once earlier connections end.
                int current  = Interlocked.Increment(ref _activePipeConnections);
                // 用局部变量捕获本次管道，避免 lambda 闭包 pipe 被下次循环覆盖后处理错误的管道
                var capturedPipe = pipe;
                pipe = null; // 所有权已转移给异步处理任务，不再由此处释放
                int connId = current;
                FoxBridgeLogger.ChannelInfo($"Relay 进程已连接  conn_id={connId}  total_connections={current}");
                _ = Task.Run(() => HandleSingleConnectionAsync(capturedPipe, connId, ct), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Left open, the waiting instance would still take a relay after this channel stops.
                pipe?.Dispose();
                break;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                FoxBridgeLogger.Exception(ex, "Named Pipe 服务端异常，循环继续");
                if (pipe is not null)
                {
                    try { pipe.Dispose(); } catch { /* ignore */ }
                    pipe = null;
                }
                // Pauses 2 s so a repeating failure does not spin the loop. If the token is
                // cancelled during the pause, the delay throws and the loop ends with that
                // exception.
                await Task.Delay(2000, ct).ConfigureAwait(false);
            }
        }

        FoxBridgeLogger.ChannelInfo("Named Pipe 服务端循环已退出");
        // Skipped during disposal, so DisposeAsync's final Stopped is not preceded by a
        // Disconnected transition.
        if (!_disposed)
            SetState(NativeChannelState.Disconnected, "pipe server loop exited");
    }

    /// <summary>
    /// 处理单次客户端连接的完整生命周期（接收 + 发送）。
    /// 连接断开后返回，让服务端循环创建下一个管道实例。
    /// </summary>
    private async Task HandleSingleConnectionAsync(NamedPipeServerStream pipe, int connId, CancellationToken ct)
    {
        FoxBridgeLogger.ChannelInfo($"[Conn#{connId}] 会话开始");
        var firstMessage = true;
        try
        {
            // 原子切换流引用（CloseActiveStreamsAsync 自取 _streamSwapLock，故在取锁前调用）
            await CloseActiveStreamsAsync().ConfigureAwait(false);
            await _streamSwapLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // One duplex pipe serves as both streams, so CloseActiveStreamsAsync's
                // ReferenceEquals check closes it only once.
                _readStream  = pipe;
                _writeStream = pipe;
            }
            finally
            {
                _streamSwapLock.Release();
            }

            while (!ct.IsCancellationRequested)
            {
                // Each read goes through this connection's own pipe, not the shared _readStream, so
                // after a newer connection swaps streams this loop never reads from that connection.
                var json = await ReadFrameAsync(ct, pipe).ConfigureAwait(false);
                // Null also covers a truncated header or payload, so a corrupt stream ends the
                // session the same way a clean EOF does.
                if (json is null) break; // EOF：Relay 关闭了管道

                // Empty strings are heartbeats or skipped oversized frames. They keep the session
                // going without counting as activity or changing state.
                if (json.Length > 0)
                {
                    LastActivityAt = DateTime.UtcNow;
                    FramesReceived++;

                    if (firstMessage)
                    {
                        firstMessage = false;
                        // The first non-empty frame of this connection raises Connected, and the
                        // next line moves straight on to Communicating, so listeners see both
                        // transitions. Later frames hit SetState's no-change check.
                        SetState(NativeChannelState.Connected, $"Conn#{connId} 首帧");
                    }

                    SetState(NativeChannelState.Communicating);
                    FoxBridgeLogger.ChannelDebug($"[Conn#{connId}] 收到帧 len={json.Length}  total={FramesReceived}");
                    // Handlers run synchronously on this loop, so the next frame is not read until
                    // they return.
                    SafeInvokeMessageReceived(json);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // 正常取消
        }
        catch (EndOfStreamException)
        {
            FoxBridgeLogger.ChannelInfo($"[Conn#{connId}] Relay 进程关闭管道（EOF）");
        }
        catch (IOException ex) when (!ct.IsCancellationRequested)
        {
            FoxBridgeLogger.ChannelWarn($"[Conn#{connId}] IO 错误: {ex.Message}");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            FoxBridgeLogger.Exception(ex, $"[Conn#{connId}] 会话意外异常");
        }
        finally
        {
            // Decremented in finally, so every handed-off connection gives back its count however
            // it ended.
            int remaining = Interlocked.Decrement(ref _activePipeConnections);
            FoxBridgeLogger.ChannelInfo($"[Conn#{connId}] 会话结束  remaining_connections={remaining}");
            // The pipe may already have been closed by CloseActiveStreamsAsync. Disposing a stream
            // a second time is allowed, and any error is ignored.
            try { pipe.Dispose(); } catch { /* ignore */ }

            // 只有在已无活跃连接时才转回 WaitingForChrome，避免覆盖 Communicating 等中间状态
            if (remaining == 0 && !_disposed)
                SetState(NativeChannelState.WaitingForChrome, "所有 Relay 连接已断开");
        }
    }

    /// <summary>
    /// 构建管道安全描述符。
    /// 允许当前进程所属用户和 SYSTEM 完整访问，拒绝其他用户。
    /// 若构建失败则返回 null，调用方回退到系统默认行为。
    /// </summary>
    private static PipeSecurity? BuildPipeSecurity()
    {
        try
        {
            var ps = new PipeSecurity();
            // 当前进程所属用户（通常是启动 TrayTool 的 Windows 用户登录账户）
            var currentUser = WindowsIdentity.GetCurrent().User;
            // Without a user SID, only the SYSTEM rule is added.
            if (currentUser is not null)
                ps.AddAccessRule(new PipeAccessRule(
                    currentUser,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            // SYSTEM（LocalSystem SID = S-1-5-18）— 部分服务化环境需要
            var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            ps.AddAccessRule(new PipeAccessRule(
                systemSid,
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            FoxBridgeLogger.ChannelInfo("管道安全描述符已设置（当前用户 + SYSTEM）");
            return ps;
        }
        catch (Exception ex)
        {
            FoxBridgeLogger.ChannelWarn($"设置管道安全描述符失败（回退到系统默认）: {ex.Message}");
            // Any failure, including on platforms without the Windows security APIs, returns null,
            // which selects the default-ACL constructor.
            return null;
        }
    }

    // 当前活跃 Named Pipe 连接数（线程安全）
    private int _activePipeConnections;

    /// <summary>
    /// 创建 DUPLEX Named Pipe 服务端实例。
    /// 优先使用带 ACL 的版本；若安全描述符不可用则回退到默认安全描述符。
    /// </summary>
    private static NamedPipeServerStream CreatePipeServerStream(PipeSecurity? security)
    {
        // Byte mode means frame boundaries come from the length prefix, not from pipe messages.
        // MaxAllowedServerInstances lets the accept loop open another instance under the same name
        // while earlier ones stay connected. Buffer sizes of 0 leave sizing to the system.
        if (security is not null)
        {
            // NamedPipeServerStreamAcl 允许传入安全descriptor（自 .NET 5 可用）
            return NamedPipeServerStreamAcl.Create(
                PipeName,
                PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                inBufferSize: 0,
                outBufferSize: 0,
                security,
                HandleInheritability.None);
        }
        // 回退：标准 DUPLEX 管道，系统使用进程启动者默认 ACL
        return new NamedPipeServerStream(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
    }

    // ── 接收循环 ──────────────────────────────────────────────────────────────

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        // Used only after StartWithStreams. Unlike the pipe handler, it moves only from
        // WaitingForChrome to Connected and leaves the state unchanged when it exits.
        FoxBridgeLogger.ChannelInfo("接收循环已启动");

        try
        {
            while (!ct.IsCancellationRequested)
            {
                var json = await ReadFrameAsync(ct).ConfigureAwait(false);
                if (json is null)
                {
                    // EOF 或流已关闭 → 优雅退出
                    break;
                }

                if (json.Length == 0)
                    continue; // 心跳帧，跳过

                LastActivityAt = DateTime.UtcNow;
                FramesReceived++;

                if (State == NativeChannelState.WaitingForChrome)
                    SetState(NativeChannelState.Connected, "首条消息到达");

                FoxBridgeLogger.ChannelDebug($"收到帧 len={json.Length}  total={FramesReceived}");
                SafeInvokeMessageReceived(json);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            FoxBridgeLogger.ChannelInfo("接收循环已取消");
            return;
        }
        catch (EndOfStreamException)
        {
            FoxBridgeLogger.ChannelInfo("Chrome 端关闭了原生消息管道（EOF）");
        }
        catch (IOException ex) when (!ct.IsCancellationRequested)
        {
            FoxBridgeLogger.ChannelWarn($"接收循环 IO 异常: {ex.Message}");
        }
        catch (ObjectDisposedException) when (_disposed || ct.IsCancellationRequested)
        {
            // During shutdown, closing the stream under a pending read surfaces as
            // ObjectDisposedException, so it is treated as a normal exit.
            return;
        }
        catch (Exception ex)
        {
            FoxBridgeLogger.Exception(ex, "接收循环意外异常");
        }
    }

    // ── 发送循环 ──────────────────────────────────────────────────────────────

    private async Task SendLoopAsync(CancellationToken ct)
    {
        FoxBridgeLogger.ChannelInfo("发送循环已启动");

        try
        {
            // Runs until DisposeAsync completes the writer or the token is cancelled. Frames go
            // out one at a time in queue order, so their bytes never interleave.
            await foreach (var json in _sendQueue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    // A failed write drops only that frame, and frames are not retried.
                    // ObjectDisposedException derives from InvalidOperationException, so writing
                    // to a closed pipe also lands here and the loop keeps going.
                    await WriteFrameAsync(json, ct).ConfigureAwait(false);
                    FramesSent++;
                    FoxBridgeLogger.ChannelDebug($"已发送帧 len={json.Length}  total={FramesSent}");
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException)
                {
                    FoxBridgeLogger.ChannelWarn($"发送帧错误（帧丢弃）: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            FoxBridgeLogger.ChannelInfo("发送循环已取消");
        }
        catch (Exception ex)
        {
            FoxBridgeLogger.Exception(ex, "发送循环意外异常");
        }

        FoxBridgeLogger.ChannelInfo($"发送循环已退出  total_sent={FramesSent}");
    }

    // ── 帧读取（带帧大小限制）────────────────────────────────────────────────

    /// <summary>
    /// 读取一帧（4-byte LE length + payload）。
    /// 返回 null 表示 EOF 或连接已断开。
    /// 超过 MaxFrameBytes 的帧会被丢弃（通过 <see cref="DrainStreamAsync"/> 消耗后续字节）。
    /// </summary>
    private async Task<string?> ReadFrameAsync(CancellationToken ct, Stream? source = null)
    {
        // The lock is held only to pick the stream; the read itself runs outside it.
        await _streamSwapLock.WaitAsync(ct).ConfigureAwait(false);
        Stream rs;
        try
        {
            // An explicit source wins, which lets each connection handler read its own pipe.
            // Otherwise the shared stream is used, and a null one throws
            // InvalidOperationException.
            rs = source ?? _readStream ?? throw new InvalidOperationException("读取流为空");
        }
        finally
        {
            _streamSwapLock.Release();
        }

        // 读 4 字节长度头
        var lenBuf = new byte[4];
        var n = await ReadExactAsync(rs, lenBuf, 4, ct).ConfigureAwait(false);
        // Zero bytes means the peer closed between frames. One to three bytes means it closed
        // mid-header, which is also reported as null.
        if (n == 0) return null; // 干净 EOF
        if (n < 4)
        {
            FoxBridgeLogger.ChannelWarn($"帧头读取不完整（仅 {n} 字节），连接可能已损坏");
            return null;
        }

        // BitConverter uses the machine's byte order, which matches the little-endian header on
        // little-endian hosts. For example, the bytes 05 00 00 00 give a payload length of 5.
        var payloadLen = BitConverter.ToUInt32(lenBuf, 0);

        if (payloadLen == 0)
        {
            // 心跳帧：返回空串
            FoxBridgeLogger.ChannelDebug("收到零长度心跳帧");
            return string.Empty;
        }

        // Example: a header of 20,000,000 exceeds 10,485,760, so those bytes are read and thrown
        // away to keep the stream aligned on the next header. The empty string tells the caller to
        // keep reading.
        if (payloadLen > MaxFrameBytes)
        {
            FoxBridgeLogger.ChannelWarn($"帧长度 {payloadLen} 超过上限 {MaxFrameBytes}，跳过并丢弃");
            await DrainStreamAsync(rs, (int)payloadLen, ct).ConfigureAwait(false);
            return string.Empty; // 跳过超大帧，继续读下一帧
        }

        var payload = new byte[payloadLen];
        var read = await ReadExactAsync(rs, payload, (int)payloadLen, ct).ConfigureAwait(false);
        // A short payload means EOF arrived mid-frame, and returning null ends the session instead
        // of trying to resynchronise.
        if (read < (int)payloadLen)
        {
            FoxBridgeLogger.ChannelWarn($"负载读取不完整（期望 {payloadLen}，实际 {read}），连接可能已损坏");
            return null;
        }

        // Invalid UTF-8 sequences become U+FFFD instead of throwing.
        return Encoding.UTF8.GetString(payload);
    }

    // ── 帧写入 ────────────────────────────────────────────────────────────────

    private async Task WriteFrameAsync(string json, CancellationToken ct)
    {
        // Only the send loop calls this, so taking the reference under the lock and writing
        // outside it cannot interleave two frames.
        await _streamSwapLock.WaitAsync(ct).ConfigureAwait(false);
        Stream ws;
        try
        {
            ws = _writeStream ?? throw new InvalidOperationException("写入流为空");
        }
        finally
        {
            _streamSwapLock.Release();
        }

        var payload = Encoding.UTF8.GetBytes(json);
        // This is the same 10 MB limit the reader applies. An oversized outgoing frame fails with
        // InvalidOperationException, and the send loop drops it.
        if (payload.Length > MaxFrameBytes)
            throw new InvalidOperationException($"发送帧超过大小限制 {MaxFrameBytes} bytes");

        // 构建 [4-byte LE length][payload] 帧
        var frame = new byte[4 + payload.Length];
        // Example: the JSON "{}" is 2 bytes, giving the 6-byte frame 02 00 00 00 7B 7D on a
        // little-endian machine.
        Buffer.BlockCopy(BitConverter.GetBytes((uint)payload.Length), 0, frame, 0, 4);
        Buffer.BlockCopy(payload, 0, frame, 4, payload.Length);

        await ws.WriteAsync(frame, ct).ConfigureAwait(false);
        // Flushed after each frame so the relay receives it without waiting for more data.
        await ws.FlushAsync(ct).ConfigureAwait(false);
    }

    // ── I/O 辅助 ──────────────────────────────────────────────────────────────

    /// <summary>读取恰好 count 字节；返回已读字节数（EOF 时可能 &lt; count）。</summary>
    private static async Task<int> ReadExactAsync(Stream stream, byte[] buf, int count, CancellationToken ct)
    {
        var totalRead = 0;
        while (totalRead < count)
        {
            // ReadAsync may return fewer bytes than asked, so the loop keeps filling from the
            // current offset. A return of 0 is EOF, and the partial count goes back to the caller.
            var read = await stream.ReadAsync(buf.AsMemory(totalRead, count - totalRead), ct).ConfigureAwait(false);
            if (read == 0) return totalRead; // EOF
            totalRead += read;
        }
        return totalRead;
    }

    /// <summary>静默消耗流中的指定字节数（用于跳过超大帧）。</summary>
    private static async Task DrainStreamAsync(Stream stream, int bytes, CancellationToken ct)
    {
        // The buffer is at most 64 KB. For the 20,000,000-byte example, this takes 305 full reads
        // plus one of 11,520 bytes, or more if ReadAsync returns short counts.
        var buf = new byte[Math.Min(bytes, 64 * 1024)];
        var remaining = bytes;
        while (remaining > 0 && !ct.IsCancellationRequested)
        {
            var toRead = Math.Min(remaining, buf.Length);
            var n = await stream.ReadAsync(buf.AsMemory(0, toRead), ct).ConfigureAwait(false);
            // EOF stops the drain early, and the next header read then returns null.
            if (n == 0) break;
            remaining -= n;
        }
    }

    // ── 断线处理 ──────────────────────────────────────────────────────────────

    /// <summary>关闭当前活跃的读写流（线程安全，冪等）。</summary>
    private async Task CloseActiveStreamsAsync()
    {
        // CancellationToken.None lets the close go ahead even after the master token has been
        // cancelled, as happens in DisposeAsync.
        await _streamSwapLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        Stream? rs, ws;
        try
        {
            rs = _readStream;
            ws = _writeStream;
            // Nulling the references under the lock makes later reads and writes through the
            // shared fields fail with InvalidOperationException instead of touching a closed
            // stream.
            _readStream  = null;
            _writeStream = null;
        }
        finally
        {
            _streamSwapLock.Release();
        }

        // Closing unblocks any pending read or write on that stream. Errors are ignored so that
        // teardown carries on.
        try { rs?.Close(); } catch { /* ignore */ }
        if (!ReferenceEquals(rs, ws))
            try { ws?.Close(); } catch { /* ignore */ }
    }

    // ── 事件分发 ──────────────────────────────────────────────────────────────

    private void SafeInvokeMessageReceived(string json)
    {
        try
        {
            // Handler exceptions are logged and swallowed, so one failing handler cannot end the
            // receive loop.
            MessageReceived?.Invoke(this, new NativeMessageReceivedEventArgs(json));
        }
        catch (Exception ex)
        {
            FoxBridgeLogger.Exception(ex, "MessageReceived 事件处理器抛出异常（RequestRouter 问题）");
        }
    }

    // ── 队列构建 ──────────────────────────────────────────────────────────────

    private static Channel<string> CreateSendQueue()
        => Channel.CreateBounded<string>(new BoundedChannelOptions(128)
        {
            FullMode     = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });

    // ── 辅助 ──────────────────────────────────────────────────────────────────

    private void EnsureNotDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(NativeMessageChannel));
    }

    /// <summary>由 RequestRouter 调用：通知通道有请求正在被处理（→ Communicating）。</summary>
    internal void NotifyRequestStarted() => SetState(NativeChannelState.Communicating);

    /// <summary>由 RequestRouter 调用：所有请求均已完成（← Communicating → Connected）。</summary>
    internal void NotifyAllRequestsDone()
    {
        // Only Communicating falls back, so a late call cannot undo WaitingForChrome or Stopped.
        if (State == NativeChannelState.Communicating)
            SetState(NativeChannelState.Connected, "所有请求处理完毕");
    }

    private void SetState(NativeChannelState newState, string? reason = null)
    {
        var prev = _state;
        // Repeated calls with the same state, such as Communicating on every frame, raise no event
        // and log nothing.
        if (prev == newState) return;
        _state = newState;
        FoxBridgeLogger.ChannelInfo($"状态: {prev} → {newState}{(reason is not null ? "  (" + reason + ")" : "")}");
        try
        {
            // A throwing listener is only logged, so the state change itself still stands.
            StateChanged?.Invoke(this, new ChannelStateChangedEventArgs(prev, newState, reason));
        }
        catch (Exception ex)
        {
            FoxBridgeLogger.Exception(ex, "StateChanged 事件处理器异常");
        }
    }
}
