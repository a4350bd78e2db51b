/*
 * Runs text-to-speech requests one at a time. EnqueueAsync registers a session, applies its
 * priority and writes it to a bounded channel. A single background loop started by Start reads
 * each item and hands it to ProcessItemAsync, which calls the supplied synthesis function under a
 * token linked from the session, the manager lifetime and a 30-second timeout. _activeSession,
 * guarded by _activeLock, records the session being synthesized so that other threads can cancel
 * or inspect it. Processed or dropped items complete their task with a result whose EngineUsed
 * marks the outcome, and DisposeAsync stops the loop.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// TTS 会话管理器。
///
/// 职责：
///   - 维护 TTS 请求队列（有界 Channel，满时丢弃最老请求）
///   - 单会话执行：同一时间只处理一个活跃会话
///   - 优先级：0 取消当前活跃会话后入队，2 在繁忙时直接丢弃
///   - 取消令牌传播：每个会话独立 CancellationTokenSource，并附加 30 秒超时
///   - 会话结束后触发 SessionCompleted 事件
/// </summary>
public sealed class TtsSessionManager : IAsyncDisposable
{
    private const string Tag = "[TtsSession]";

    // ══════════════════ 公共事件 ══════════════════

    /// <summary>会话完成（成功/取消/超时/异常）。</summary>
    public event EventHandler<TtsSessionCompletedArgs>? SessionCompleted;

    // ══════════════════ 并发安全：队列 ══════════════════

    private readonly object _activeLock = new();
    /// <summary>
    /// The channel holds 16 items and DropOldest evicts the oldest queued item. An evicted
    /// item's Tcs is completed with "dropped", and its entry is removed from _sessions.
    /// </summary>
    private readonly Channel<TtsQueueItem> _queue;

    /// <summary>
    /// The drop callback closes over this instance's _sessions, which has already been initialized
    /// when the constructor body runs.
    /// </summary>
    public TtsSessionManager()
    {
        // SingleReader matches the one consumer loop that Start launches.
        _queue = Channel.CreateBounded<TtsQueueItem>(new BoundedChannelOptions(16)
        {
            FullMode = BoundedChannelFullMode.DropOldest,   // 队列满时丢弃最老请求
            SingleReader = true
        }, dropped =>
        {
            dropped.Session.State = TtsSessionState.Cancelled;
            // The KeyValuePair overload removes the entry only if the id still maps to this same
            // session object, so a newer session that reused the id stays registered.
            _sessions.TryRemove(new KeyValuePair<string, TtsSession>(dropped.Session.SessionId, dropped.Session));
            // TrySetResult does nothing if the task is already complete, so this cannot throw
            // inside the channel's write path. The caller sees EngineUsed "dropped" rather than an
            // exception.
            dropped.Tcs.TrySetResult(new TtsSynthesisResult { EngineUsed = "dropped" });
        });
    }

    /// <summary>
    /// For example, "abcdef0123456789" becomes "abcdef01". Ids of 8 characters or fewer pass
    /// through unchanged.
    /// </summary>
    private static string ShortId(string id) => id.Length > 8 ? id[..8] : id;

    /// <summary>
    /// This is the session currently inside ProcessItemAsync, or null between items. It is read and
    /// written only under _activeLock.
    /// </summary>
    private TtsSession? _activeSession;
    private Task? _consumerTask;
    /// <summary>
    /// Maps SessionId to its session for CancelSession and CancelAll. Entries are added on enqueue
    /// and removed when processing finishes or when the channel evicts the item.
    /// </summary>
    private readonly ConcurrentDictionary<string, TtsSession> _sessions = new();
    /// <summary>
    /// DisposeAsync cancels this token. That stops the consumer loop and, through the linked token,
    /// any synthesis in progress.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Assigned in Start before the loop is launched, which is why ProcessItemAsync calls it
    /// without a null check.
    /// </summary>
    private Func<TtsSession, CancellationToken, Task<TtsSynthesisResult>>? _synthesizeFunc;

    // ══════════════════ 统计 ══════════════════

    private int _totalCompleted;
    /// <summary>
    /// These counters are updated with Interlocked from the consumer loop and reported by
    /// GetDiagnosticReport.
    /// </summary>
    private int _totalCancelled;
    private int _totalErrors;

    // ══════════════════ 配置 ══════════════════

    /// <summary>单个会话处理的超时时间（30 秒），超时后取消合成。</summary>
    private static readonly TimeSpan SessionTimeout = TimeSpan.FromSeconds(30);

    // ══════════════════ 生命周期 ══════════════════

    /// <summary>
    /// 启动会话管理器。
    /// </summary>
    /// <param name="synthesizeFunc">合成函数：接收会话和取消令牌，返回合成结果。</param>
    public void Start(Func<TtsSession, CancellationToken, Task<TtsSynthesisResult>> synthesizeFunc)
    {
        _synthesizeFunc = synthesizeFunc;
        // Task.Run moves the loop off the caller's thread. The lifetime token lets DisposeAsync
        // end the loop's wait for new items.
        _consumerTask = Task.Run(() => ConsumerLoopAsync(_lifetimeCts.Token));
        Logger.Info("[TtsSession] 会话管理器已启动");
    }

    // ══════════════════ 公共 API ══════════════════

    /// <summary>
    /// 排队一个新的 TTS 会话。
    /// </summary>
    /// <returns>合成结果 Task（在会话完成时触发）。</returns>
    public Task<TtsSynthesisResult> EnqueueAsync(TtsSession session)
    {
        var item = new TtsQueueItem { Session = session };
        // Registration happens before the priority check, so CancelSession can find a session
        // while it waits in the queue. A duplicate SessionId replaces the earlier entry.
        _sessions[session.SessionId] = session;

        // ShortId keeps at most the first 8 characters of SessionId for every log line in this
        // class.
        Logger.Info($"{Tag} 新请求入队  sessionId={ShortId(session.SessionId)}  priority={session.Priority}  text_len={session.Text.Length}");

        // Any priority other than 0 or 2, including negative values, takes the default path and is
        // queued normally.
        switch (session.Priority)
        {
            case 0:
                // 打断：立即取消当前活跃会话，再按序入队
                CancelActiveSession("interrupt_by_higher_priority");
                // Cancelling first stops the running synthesis. The new item is still written to
                // the back of the channel, behind anything already queued.
                _queue.Writer.TryWrite(item);
                break;

            case 2:
                // 后台：如果当前有活跃会话则丢弃请求（避免干扰关键语音）
                if (!HasActiveSession)
                {
                    // HasActiveSession is true only while a session's State is Active. A
                    // background item is therefore accepted whenever nothing is synthesizing, even
                    // if other items are queued.
                    _queue.Writer.TryWrite(item);
                }
                else
                {
                    Logger.Debug($"[TtsSession] 后台请求丢弃（当前繁忙）sessionId={ShortId(session.SessionId)}");
                    session.State = TtsSessionState.Cancelled;
                    // The item is never written to the channel, so the caller's task completes
                    // immediately with "dropped".
                    item.Tcs.SetResult(new TtsSynthesisResult { EngineUsed = "dropped" });
                    return item.Tcs.Task;
                }
                break;

            default:
                _queue.Writer.TryWrite(item);
                break;
        }

        return item.Tcs.Task;
    }

    /// <summary>
    /// 取消指定会话。
    /// </summary>
    public bool CancelSession(string sessionId, string reason = "cancelled")
    {
        // Only sessions still present in _sessions can be cancelled. A session that has already
        // finished returns false.
        if (!_sessions.TryGetValue(sessionId, out var session))
            return false;

        Logger.Info($"{Tag} 取消会话  sessionId={ShortId(sessionId)}  reason={reason}");
        // Cancelling the token covers both cases. A queued session is skipped by the pre-cancel
        // check in ProcessItemAsync, and a running one is stopped through the linked token.
        session.Cts.Cancel();
        session.State = TtsSessionState.Cancelled;
        return true;
    }

    /// <summary>
    /// 取消当前活跃会话（被新请求抢占时调用）。
    /// </summary>
    public void CancelActiveSession(string reason = "cancelled")
    {
        TtsSession? session;
        // The reference is copied under the lock and cancelled outside it. If the session finishes
        // in between, Cancel has no effect on the result.
        lock (_activeLock) { session = _activeSession; }
        if (session is null) return;

        Logger.Info($"{Tag} 取消活跃会话  sessionId={ShortId(session.SessionId)}  reason={reason}");
        // State is not changed here. ProcessItemAsync sets Cancelled when synthesis ends with
        // OperationCanceledException.
        session.Cts.Cancel();
    }

    /// <summary>
    /// 取消所有会话。
    /// </summary>
    public void CancelAll()
    {
        // The active session is also in _sessions, so it is cancelled again by the loop below.
        // Cancelling an already-cancelled source has no further effect.
        CancelActiveSession("cancel_all");

        // Enumerating a ConcurrentDictionary while other threads add or remove entries does not
        // throw. Sessions added during the loop may or may not be cancelled.
        foreach (var kvp in _sessions)
        {
            kvp.Value.Cts.Cancel();
        }

        Logger.Info($"{Tag} CancelAll — 已取消所有 {_sessions.Count} 个会话");
    }

    /// <summary>当前是否有活跃会话。</summary>
    public bool HasActiveSession
    {
        get
        {
            // This also returns false in the brief window after _activeSession is set but before
            // State becomes Active.
            lock (_activeLock) { return _activeSession?.State == TtsSessionState.Active; }
        }
    }

    /// <summary>当前活跃会话 ID（无则返回空字符串）。</summary>
    public string ActiveSessionId
    {
        get
        {
            lock (_activeLock) { return _activeSession?.SessionId ?? string.Empty; }
        }
    }

    /// <summary>队列中的会话数。</summary>
    public int QueuedCount => _queue.Reader.Count;

    // ══════════════════ 消费者循环 ══════════════════

    private async Task ConsumerLoopAsync(CancellationToken lifetime)
    {
        Logger.Info($"[TtsSession] 消费循环已启动");

        // Items come out in write order. The loop ends when DisposeAsync completes the writer or
        // cancels the lifetime token.
        await foreach (var item in _queue.Reader.ReadAllAsync(lifetime))
        {
            if (lifetime.IsCancellationRequested)
                break;

            // Each item is awaited before the next is read, which is what keeps synthesis to one
            // session at a time.
            await ProcessItemAsync(item, lifetime);
        }

        Logger.Info($"[TtsSession] 消费循环已退出");
    }

    private async Task ProcessItemAsync(TtsQueueItem item, CancellationToken lifetime)
    {
        var session = item.Session;

        // 预取消：如果会话在队列中已被取消，直接跳过
        if (session.Cts.IsCancellationRequested)
        {
            // A session cancelled while it was queued is completed as "pre_cancelled" without
            // being made active or calling the synthesis function.
            session.State = TtsSessionState.Cancelled;
            item.Tcs.TrySetResult(new TtsSynthesisResult { EngineUsed = "pre_cancelled" });
            Interlocked.Increment(ref _totalCancelled);
            return;
        }

        // 链接取消令牌：会话自身 CTS + 生命周期 + 超时
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(session.CancellationToken, lifetime);
        // The timeout starts only when processing begins, so time spent waiting in the queue does
        // not count. For example, an item that waited 10 s still gets the full 30 s.
        timeoutCts.CancelAfter(SessionTimeout);

        // The session becomes reachable by CancelActiveSession from this point on.
        lock (_activeLock) { _activeSession = session; }

        session.State = TtsSessionState.Active;

        Logger.Debug($"{Tag} 开始处理  sessionId={ShortId(session.SessionId)}  engine=待定");

        var result = new TtsSynthesisResult { EngineUsed = "unknown" };
        try
        {
            result = await _synthesizeFunc!(session, timeoutCts.Token);
            session.State = TtsSessionState.Completed;
            session.EngineUsed = result.EngineUsed;
            Interlocked.Increment(ref _totalCompleted);

            Logger.Info($"{Tag} 会话完成  sessionId={ShortId(session.SessionId)}  engine={result.EngineUsed}  elapsed={session.ElapsedMs}ms");
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the lifetime token is reported as "shutdown" without a log line. A
            // session cancel and the 30-second timeout both fall into the else branch as
            // "cancelled".
            if (lifetime.IsCancellationRequested)
            {
                result = new TtsSynthesisResult { EngineUsed = "shutdown" };
            }
            else
            {
                result = new TtsSynthesisResult { EngineUsed = "cancelled" };
                Logger.Info($"{Tag} 会话已取消  sessionId={ShortId(session.SessionId)}  elapsed={session.ElapsedMs}ms");
            }

            session.State = TtsSessionState.Cancelled;
            Interlocked.Increment(ref _totalCancelled);
        }
        catch (Exception ex)
        {
            // Any other exception becomes an "error" result, so one failing synthesis does not end
            // the consumer loop.
            session.State = TtsSessionState.Error;
            result = new TtsSynthesisResult { EngineUsed = "error" };
            Interlocked.Increment(ref _totalErrors);
            Logger.Warning($"{Tag} 会话异常  sessionId={ShortId(session.SessionId)}  {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // 确保清除活跃状态
            lock (_activeLock)
            {
                // The slot is cleared only if it still holds this session.
                if (_activeSession == session)
                    _activeSession = null;
            }

            // 清理会话注册
            _sessions.TryRemove(session.SessionId, out _);

            // 通知完成
            item.Tcs.TrySetResult(result);
            // The event is raised on the consumer loop after the caller's task is completed. A
            // throwing handler is logged and does not stop the loop, but a slow handler delays the
            // next item.
            try
            {
                SessionCompleted?.Invoke(this, new TtsSessionCompletedArgs(session, result));
            }
            catch (Exception evEx)
            {
                Logger.Warning($"{Tag} SessionCompleted 事件处理异常: {evEx.Message}");
            }
        }
    }

    // ══════════════════ 诊断 ══════════════════

    /// <summary>获取诊断摘要（写入日志或面板）。</summary>
    public string GetDiagnosticReport()
    {
        // This is a snapshot. The queued count covers only items still in the channel, not the
        // active session.
        return $"{Tag} queued={QueuedCount}  active={HasActiveSession}  " +
               $"completed={_totalCompleted}  cancelled={_totalCancelled}  errors={_totalErrors}";
    }

    // ══════════════════ 释放 ══════════════════

    public async ValueTask DisposeAsync()
    {
        // Cancelling the lifetime token first interrupts both the loop's wait and any running
        // synthesis. Completing the writer makes later TryWrite calls return false.
        _lifetimeCts.Cancel();
        _queue.Writer.TryComplete();

        if (_consumerTask is not null)
        {
            // The wait is capped at 5 seconds. Its timeout, or any exception from the loop, is
            // swallowed so disposal continues.
            try { await _consumerTask.WaitAsync(TimeSpan.FromSeconds(5)); }
            catch { }
        }

        // 强制取消所有剩余会话
        foreach (var session in _sessions.Values)
        {
            // Sessions still registered at this point get their tokens cancelled, and any
            // exception from Cancel is ignored.
            try { session.Cts.Cancel(); } catch { }
        }

        _lifetimeCts.Dispose();
        Logger.Info($"{Tag} 已释放");
    }
}

/// <summary>会话完成事件参数。</summary>
public sealed class TtsSessionCompletedArgs : EventArgs
{
    /// <summary>
    /// Carries the finished session and the same result its enqueue task received.
    /// </summary>
    public TtsSessionCompletedArgs(TtsSession session, TtsSynthesisResult result)
    {
        Session = session;
        Result = result;
    }
    public TtsSession Session { get; }
    public TtsSynthesisResult Result { get; }
}
