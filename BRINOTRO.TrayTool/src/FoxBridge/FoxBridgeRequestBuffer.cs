/*
 * Holds HTTP requests in memory while the Chrome side cannot take them, and keeps each caller
 * awaiting its own completion source until a flush replays the request, a timeout fails it, or it
 * is cancelled. EnqueueAsync takes a slot from a semaphore sized by Buffer.MaxQueueSize, queues
 * the request and waits. FlushAsync dequeues in FIFO order, routes each live request through
 * RequestRouter and completes the caller's task with the result or the error. Finished requests
 * stay in the queue until a later flush or CancelAll removes them. The slot is returned when the
 * caller stops waiting, not when the item leaves the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.FoxBridge;

// ══════════════════════════════════════════════════════════════════════════════
//  BufferedRequest
//
//  表示一条被缓冲排队等待 Chrome SW 唤醒的请求。
//
//  调用方（CreateTaskHandler 等）通过 RequestBuffer.EnqueueAsync 入队并
//  阻塞等待 ResultTcs.Task；请求处理完成或超时后返回。
// ══════════════════════════════════════════════════════════════════════════════

internal sealed class BufferedRequest
{
    /// <summary>HTTP 方法（GET / POST / PUT / DELETE）。</summary>
    public string Method    { get; init; } = "";

    /// <summary>HTTP 路径。</summary>
    public string Path      { get; init; } = "";

    /// <summary>HTTP 请求体 JSON（GET/DELETE 可为 null）。</summary>
    public string? BodyJson { get; init; }

    /// <summary>Authorization 头部原始值（或 null）。</summary>
    public string? Authorization { get; init; }

    /// <summary>入队时间。</summary>
    public DateTime EnqueuedAt { get; } = DateTime.UtcNow;

    /// <summary>调用方等待的 TCS（由 RequestBuffer.FlushAsync 完成，或超时时取消）。</summary>
    public TaskCompletionSource<string?> ResultTcs { get; } =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>超时计时器（由 RequestBuffer 在请求结束后释放）。</summary>
    public CancellationTokenSource TimeoutCts { get; }

    /// <summary>超时 CancellationToken（来自 BufferedRequest 超时计时器）。</summary>
    public CancellationToken TimeoutToken => TimeoutCts.Token;

    /// <summary>
    /// The timeout starts at construction, that is, at enqueue time. When it fires, the registered
    /// callback fails ResultTcs with a TimeoutException through TrySet, so a result that a flush
    /// has already set wins. A zero timeout fails the request at once, because registering on an
    /// already cancelled token runs the callback immediately.
    /// </summary>
    public BufferedRequest(int timeoutSeconds)
    {
        TimeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        TimeoutCts.Token.Register(() =>
            ResultTcs.TrySetException(new TimeoutException($"FoxBridge 缓冲请求超时（{timeoutSeconds}s）：Chrome SW 未及时唤醒")));
    }
}

// ══════════════════════════════════════════════════════════════════════════════
//  RequestBuffer
//
//  当 BackendModeManager.ShouldBufferTask == true 时，
//  将 HTTP 请求暂存于内存队列，对调用方保持阻塞（超时兜底），
//  等待 Chrome SW 下次唤醒后触发 FlushAsync 批量推送。
//
//  节点进入 Manual 模式时调用 CancelAll() 清空队列。
// ══════════════════════════════════════════════════════════════════════════════

/// <summary>
/// 请求缓冲队列。
/// 由 <see cref="BackendClient"/> 在 Chrome SW 休眠时使用。
/// </summary>
internal sealed class RequestBuffer : IDisposable
{
    /// <summary>
    /// These counters only grow. They are written with Interlocked and read with Interlocked.Read,
    /// so a 32-bit process reads each 64-bit value whole.
    /// </summary>
    private long _enqueueCount;
    private long _flushCount;
    private long _timeoutCount;
    private long _rejectCount;

    public long EnqueueCount => Interlocked.Read(ref _enqueueCount);
    public long FlushCount   => Interlocked.Read(ref _flushCount);
    public long TimeoutCount => Interlocked.Read(ref _timeoutCount);
    public long RejectCount  => Interlocked.Read(ref _rejectCount);
    /// <summary>
    /// Includes finished requests that no flush or CancelAll has removed yet, so it can exceed the
    /// number of callers still waiting.
    /// </summary>
    public int  PendingCount => _queue.Count;

    private readonly ConcurrentQueue<BufferedRequest> _queue = new();
    private readonly SemaphoreSlim                    _depthSem;
    private readonly FoxBridgeConfig                  _config;
    private readonly RequestRouter                    _router;

    public RequestBuffer(RequestRouter router, FoxBridgeConfig config)
    {
        _router   = router;
        _config   = config;
        // The initial and maximum counts are both MaxQueueSize, so at most that many callers wait
        // at once. Each successful WaitAsync in EnqueueAsync is paired with one Release in its
        // finally. A size of 0 rejects every request.
        _depthSem = new SemaphoreSlim(config.Buffer.MaxQueueSize, config.Buffer.MaxQueueSize);
    }

    /// <summary>
    /// 将请求加入缓冲队列，等待调用方阻塞直至被 Flush 或超时。
    /// 若队列已满抛出 InvalidOperationException 并计为拒绝。
    /// </summary>
    public async Task<string?> EnqueueAsync(string method, string path, string? bodyJson,
        string? authorization, CancellationToken ct)
    {
        // A zero timeout makes this a non-blocking try: with all slots taken it returns false at
        // once instead of waiting. An already cancelled ct throws OperationCanceledException
        // before anything is counted.
        if (!await _depthSem.WaitAsync(0, ct).ConfigureAwait(false))
        {
            Interlocked.Increment(ref _rejectCount);
            FoxBridgeLogger.HttpWarn($"缓冲队列已满（{_config.Buffer.MaxQueueSize} 条），拒绝请求");
            throw new InvalidOperationException("FoxBridge 缓冲队列已满");
        }

        var req = new BufferedRequest(_config.Buffer.ItemTimeoutSeconds)
        {
            Method = method, Path = path, BodyJson = bodyJson, Authorization = authorization,
        };

        _queue.Enqueue(req);
        Interlocked.Increment(ref _enqueueCount);
        FoxBridgeLogger.HttpInfo($"请求已加入缓冲队列（共 {_queue.Count} 条）  path={path}");
        // The channel may have connected, and found this queue empty, after the caller saw it not ready.
        if (_router.IsChannelReady) _ = Task.Run(() => FlushAsync());

        try
        {
            // 等待请求被处理或超时
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, req.TimeoutToken);
            // The wait ends on the caller's token, on the item's timeout, or when a flush or
            // CancelAll completes the task. After CancelAll the task is cancelled while ct is not,
            // so the OperationCanceledException passes both catches and reaches the caller.
            return await req.ResultTcs.Task.WaitAsync(linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Marks the item cancelled, so a later flush sees a completed task and skips it
            // instead of replaying a request nobody waits for.
            req.ResultTcs.TrySetCanceled(ct);
            throw; // 调用方主动取消
        }
        catch (TimeoutException)
        {
            // Counts a TimeoutException set by the constructor's callback before passing it on.
            Interlocked.Increment(ref _timeoutCount);
            throw;
        }
        finally
        {
            // Returns the slot as soon as the caller stops waiting, whatever the outcome, even
            // though the item may still sit in the queue.
            _depthSem.Release();
            req.TimeoutCts.Dispose();

            // 已结束的项留在队列中，由 FlushAsync 在 Chrome 唤醒时懒惰清理（检查 ResultTcs 已完成则丢弃）。
        }
    }

    /// <summary>
    /// Chrome SW 被唤醒后调用，按入队顺序批量重放缓冲请求。
    /// </summary>
    public async Task FlushAsync(CancellationToken ct = default)
    {
        if (_queue.IsEmpty) return;

        FoxBridgeLogger.Info($"开始重放缓冲队列（{_queue.Count} 条请求）...");
        var flushed = 0;
        var skipped = 0;

        // Requests leave in enqueue order, and each is awaited before the next is taken, so
        // replayed requests reach the router one at a time.
        while (_queue.TryDequeue(out var req) && !ct.IsCancellationRequested)
        {
            // A completed task means a timeout, a caller cancellation or an earlier completion, so
            // the skipped count includes cancelled items, not only timed-out ones.
            if (req.ResultTcs.Task.IsCompleted)
            {
                // 已超时或已被取消，跳过
                skipped++;
                FoxBridgeLogger.HttpDebug($"跳过已超时的缓冲请求 path={req.Path}");
                continue;
            }

            try
            {
                var waitMs = (DateTime.UtcNow - req.EnqueuedAt).TotalMilliseconds;
                FoxBridgeLogger.HttpInfo($"重放缓冲请求 path={req.Path}  等待={waitMs:F0}ms");

                var result = await _router.RouteAsync(req.Method, req.Path,
                    req.BodyJson, req.Authorization, ct).ConfigureAwait(false);
                // If the timeout or the caller completed the task while routing ran, TrySetResult
                // does nothing and the result is dropped, but it is still counted as flushed.
                req.ResultTcs.TrySetResult(result);
                flushed++;
                Interlocked.Increment(ref _flushCount);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                req.ResultTcs.TrySetCanceled(ct);
                break;
            }
            catch (Exception ex)
            {
                FoxBridgeLogger.HttpWarn($"重放请求失败 path={req.Path}: {ex.Message}");
                // Router failures reach the waiting caller as the same exception, and the loop
                // goes on with the next request.
                req.ResultTcs.TrySetException(ex);
            }
        }

        FoxBridgeLogger.Info($"缓冲队列重放完成：成功={flushed}  跳过（超时）={skipped}");
    }

    /// <summary>
    /// 节点重启或进入 Manual 模式时调用，取消所有等待中的请求并清空队列。
    /// </summary>
    public void CancelAll()
    {
        // Waiting callers get an OperationCanceledException. Items that are already completed are
        // just discarded, because TrySetCanceled does nothing on them.
        while (_queue.TryDequeue(out var req))
            req.ResultTcs.TrySetCanceled();
        FoxBridgeLogger.Info("缓冲队列已清空（所有等待请求已取消）");
    }

    public void Dispose()
    {
        CancelAll();
        _depthSem.Dispose();
        FoxBridgeLogger.Info($"RequestBuffer 已释放  enqueue={EnqueueCount}  flush={FlushCount}  timeout={TimeoutCount}  reject={RejectCount}");
    }
}
