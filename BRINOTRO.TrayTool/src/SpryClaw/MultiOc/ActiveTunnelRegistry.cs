/*
 * Keeps one process-wide table of SSH tunnel sessions, keyed by session id and capped at
 * MaxSessions, and checks their health in the background. RegisterAsync adds entries under a
 * semaphore and evicts one entry when the table is full. DisconnectAsync marks a session
 * Disconnected, stops the SSH control master for its host, port and user, and drops the entry.
 * After StartHealthMonitor, a loop probes every Active or Degraded session each minute. An Active
 * session that fails its probe becomes Degraded, and a background reconnect runs up to three
 * delayed attempts before it marks the session Failed. Listeners learn of every state move through
 * SessionChanged, and of additions and removals through SessionAdded and SessionRemoved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// <b>v2.1.5</b> — 活跃隧道会话注册表,支持多会话并发持有多个 tunnel 到不同 OC 实例。
///
/// 使用方式:
/// <code>
///   var registry = ActiveTunnelRegistry.Instance;
///   registry.RegisterAsync(req, result);          // 登记新 tunnel session
///   registry.DisconnectAsync(sessionId);            // 停止特定 session
///   var all = registry.GetAll();                    // 判断 session 列表
///   var active = registry.GetUsable();              // 获取当前可用 session
/// </code>
///
/// 线程安全:登记操作经 SemaphoreSlim 串行化;读操作使用 ConcurrentDictionary 无锁读取。
///
/// <para>上限:最多 <see cref="MaxSessions"/> 个并发 tunnel。超限时 <see cref="RegisterAsync"/>
/// 会先驱逐最旧的 <see cref="TunnelSessionState.Failed"/>/<see cref="TunnelSessionState.Disconnected"/>
/// 会话,否则驱逐最旧的 <see cref="TunnelSessionState.Degraded"/> 会话,若仍没有则驱逐最旧的会话。</para>
/// </summary>
public sealed class ActiveTunnelRegistry : IAsyncDisposable
{
    // ── 常量 ──

    /// <summary>最大并发 tunnel 会话数</summary>
    public const int MaxSessions = 16;

    /// <summary>健康探针间隔(ms),与 SpryClaw 原有 60 s 对齐</summary>
    public const int HealthIntervalMs = 60_000;

    /// <summary>
    /// _ReconnectAsync indexes this by attempt number, so it needs at least MaxRetries entries:
    /// attempt 1 waits 5 s, attempt 2 waits 10 s, attempt 3 waits 20 s, which makes 35 s of waiting
    /// before any connect time.
    /// </summary>
    static readonly int[] RetryDelaysMs = { 5_000, 10_000, 20_000 };
    public const int MaxRetries = 3;
    /// <summary>
    /// Limit for each ConnectAsync call inside a reconnect attempt, applied on top of the loop
    /// token.
    /// </summary>
    const int ReconnectTimeoutMs = 30_000;

    // ── 单例 ──

    static readonly Lazy<ActiveTunnelRegistry> _lazy =
        new(() => new ActiveTunnelRegistry());

    /// <summary>
    /// Lazy builds the single instance on first access; the private constructor stops any other
    /// instance being made.
    /// </summary>
    public static ActiveTunnelRegistry Instance => _lazy.Value;

    // ── 健康监控启动标志(原子单次) ──

    private int _healthMonitorStarted;
    /// <summary>
    /// Set only by StartHealthMonitor; DisposeAsync cancels it, waits for the loop, then clears
    /// both fields.
    /// </summary>
    private CancellationTokenSource? _healthCts;
    private Task? _healthLoop;

    /// <summary>
    /// 启动后台健康探针线程(幂等:重复调用无效果,仅第一次生效)。
    /// 应在应用启动时调用一次。
    /// </summary>
    public void StartHealthMonitor()
    {
        // Only the first caller sees 0 and flips it to 1. The flag is never reset, so a call after
        // DisposeAsync starts nothing.
        if (Interlocked.CompareExchange(ref _healthMonitorStarted, 1, 0) != 0)
        {
            return;
        }

        _healthCts = new CancellationTokenSource();
        // Runs the loop on the thread pool, so the caller returns at once; the loop observes the
        // token taken from _healthCts.
        _healthLoop = Task.Run(() => _HealthLoopAsync(_healthCts.Token));
        SpryLogger.Instance.Info(LogTag, "Health monitor started (singleton)");
    }

    // ── 事件 ──

    public event EventHandler<TunnelSessionChangedEventArgs>? SessionChanged;

    /// <summary>Session 被添加到注册表</summary>
    public event EventHandler<TunnelSession>? SessionAdded;

    /// <summary>Session 被移除(正常 Stop 或驱逐)</summary>
    public event EventHandler<TunnelSession>? SessionRemoved;

    // ── 持有所有 session(按 sessionId 索引) ──

    private readonly ConcurrentDictionary<string, TunnelSession> _sessions = new();

    /// <summary>协调 _sessions 登记操作</summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    private ActiveTunnelRegistry() { }

    // ════════════════════════════════════════════════════
    //  公共 API
    // ════════════════════════════════════════════════════

    /// <summary>
    /// 登记一个新连接(SSH CM + 隧道已就绪)到注册表。
    /// 若已达 <see cref="MaxSessions"/> 上限,先驱逐最旧的 Failed/Disconnected 会话;
    /// 否则驱逐最旧的 Degraded 会话,若仍没有则驱逐最旧的会话。
    /// </summary>
    public async Task<TunnelSession> RegisterAsync(
        ConnectionRequest req, ConnectionResult result,
        string? label = null, CancellationToken ct = default)
    {
        // If ct is cancelled while waiting, this throws before the try block, so the semaphore is
        // not released for a slot it never took.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // ── 驱逐老会话(上限保护) ──
            if (_sessions.Count >= MaxSessions)
            {
                // Eviction picks the oldest by CreatedAt, first among Failed or Disconnected
                // sessions, then among Degraded ones, then among all sessions. For example, with
                // 16 Active sessions the oldest Active one goes.
                var evictT = _sessions.Values
                    .Where(s => s.State is TunnelSessionState.Failed or TunnelSessionState.Disconnected)
                    .OrderBy(s => s.CreatedAt)
                    .FirstOrDefault();

                if (evictT is null)
                {
                    // 尝试驱逐最旧的 Degraded 会话,否则驱逐最旧的会话
                    evictT = _sessions.Values
                        .Where(s => s.State == TunnelSessionState.Degraded)
                        .OrderBy(s => s.CreatedAt)
                        .FirstOrDefault() ?? _sessions.Values
                        .OrderBy(s => s.CreatedAt)
                        .FirstOrDefault();
                }

                // Because the last fallback takes any session, this is non-null whenever the count
                // check passed. The evicted session is only removed from the table and announced;
                // its State is left as it was, and SshControlMasterService is not called here.
                if (evictT is not null)
                {
                    _sessions.TryRemove(evictT.SessionId, out _);
                    SpryLogger.Instance.Warn(LogTag,
                        $"Evicted session {evictT.SessionId} (state={evictT.State}) to make room");
                    SessionRemoved?.Invoke(this, evictT);
                }
            }

            var session = new TunnelSession
            {
                Request = req,
                LastResult = result,
                State = TunnelSessionState.Active,
                ConnectedAt = DateTimeOffset.UtcNow,
                LastHealthAt = DateTimeOffset.UtcNow,
                Label = label ?? _BuildLabel(req)
            };

            // The indexer overwrites any entry that already has the same SessionId.
            _sessions[session.SessionId] = session;

            SpryLogger.Instance.Info(LogTag,
                $"Session registered: {session.SessionId} → {session.AgentApiUrl}  " +
                $"(total={_sessions.Count})");

            // Handlers run while the semaphore is still held. An exception from a handler reaches
            // the caller, unlike SessionChanged handlers, which _RaiseChanged guards; the finally
            // block still releases the lock.
            SessionAdded?.Invoke(this, session);
            return session;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// 停止一个指定的 session:停止 SSH CM + 隧道 + 清理资源。
    /// 正在 Reconnecting 的重连后台任务会在看到 Disconnected 状态后退出。
    /// </summary>
    public async Task DisconnectAsync(string sessionId, CancellationToken ct = default)
    {
        // Runs without the semaphore; an unknown or already removed id returns quietly.
        if (!_sessions.TryGetValue(sessionId, out var session))
            return;

        // The state is set before any awaiting so that a running _ReconnectAsync sees Disconnected
        // at one of its checks and stops.
        var oldState = session.State;
        session.State = TunnelSessionState.Disconnected;
        _RaiseChanged(session, oldState, TunnelSessionState.Disconnected);

        SpryLogger.Instance.Info(LogTag, "Session disconnected: " + sessionId);

        // 停止 SSH CM + 隧道(委托 SshControlMasterService)
        if (!string.IsNullOrWhiteSpace(session.Request.Host))
        {
            try
            {
                // The control master is looked up by host, port and user. A failure is only
                // logged, so the entry is still removed below.
                await SshControlMasterService.DisposeAndRemoveAsync(
                        session.Request.Host,
                        session.Request.SshPort,
                        session.Request.User)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(LogTag, "CM stop failed: " + ex.Message);
            }
        }

        // 从注册表移除
        _sessions.TryRemove(sessionId, out _);
        // Raised after removal; an exception from a handler here reaches the caller.
        SessionRemoved?.Invoke(this, session);
    }

    /// <summary>获取当前所有会话(按创建时间倒序)</summary>
    public IReadOnlyList<TunnelSession> GetAll()
        => _sessions.Values.OrderByDescending(s => s.CreatedAt).ToList();

    /// <summary>根据 sessionId 获取单个会话</summary>
    public TunnelSession? Get(string sessionId)
        => _sessions.TryGetValue(sessionId, out var s) ? s : null;

    /// <summary>获取所有可用的会话</summary>
    public IReadOnlyList<TunnelSession> GetUsable()
        => _sessions.Values.Where(s => s.IsUsable).ToList();

    // ════════════════════════════════════════════════════
    //  健康探针循环(单例后台线程,每个进程生命周期一次)
    // ════════════════════════════════════════════════════

    private async Task _HealthLoopAsync(CancellationToken ct)
    {
        SpryLogger.Instance.Info(LogTag, "Health monitor loop running");

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The first probe happens one full interval after start. Cancelling during the
                // delay throws, which the outer catch turns into a normal exit.
                await Task.Delay(HealthIntervalMs, ct).ConfigureAwait(false);

                // 快照当前可用会话(避免迭代期间集合被修改)
                var sessions = _sessions.Values
                    .Where(s => s.State is TunnelSessionState.Active or TunnelSessionState.Degraded)
                    .ToList();

                foreach (var session in sessions)
                {
                    // Sessions are probed one after another, so one pass takes the sum of their
                    // probe times.
                    if (ct.IsCancellationRequested) break;

                    // 从字典中重新检查 —— 防止会话已被移除
                    if (!_sessions.ContainsKey(session.SessionId)) continue;

                    // Any non-cancellation exception is logged and the loop moves on to the next
                    // session. A rethrown OperationCanceledException leaves the while loop and
                    // ends monitoring.
                    try
                    {
                        await _ProbeSessionAsync(session, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        SpryLogger.Instance.Warn(LogTag,
                            "Health probe exception " + session.SessionId + ": " + ex.Message);
                    }
                }
            }
        }
        catch (OperationCanceledException) { }

        SpryLogger.Instance.Info(LogTag, "Health monitor loop stopped");
    }

    // ── HTTP 健康探针 ──

    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Uses HTTP when the session has an AgentApiUrl, or a TCP connect to its local port otherwise,
    /// then updates health time, latency and state.
    /// </summary>
    private async Task _ProbeSessionAsync(TunnelSession session, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool healthy = false;

        try
        {
            if (!string.IsNullOrWhiteSpace(session.AgentApiUrl))
            {
                using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                probeCts.CancelAfter(TimeSpan.FromSeconds(8));

                var healthUrl = session.AgentApiUrl.TrimEnd('/') + "/health";
                using var response = await _httpClient.GetAsync(healthUrl, probeCts.Token).ConfigureAwait(false);
                // Any 2xx status counts as healthy; the response body is not read.
                healthy = response.IsSuccessStatusCode;
            }
            else if (session.LastResult?.LocalPort > 0)
            {
                // TCP 探针(无 AgentApiUrl 时回退)
                healthy = await _TcpProbeAsync("127.0.0.1", session.LastResult.LocalPort, 3000, ct)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { healthy = false; }

        // Latency is recorded for failed probes too, and for a session with neither URL nor port,
        // which counts as unhealthy.
        sw.Stop();
        session.LastHealthAt = DateTimeOffset.UtcNow;
        session.LatencyMs = sw.ElapsedMilliseconds;

        var oldState = session.State;

        if (healthy)
        {
            // A healthy Degraded session goes back to Active and loses its error text; an already
            // Active one raises no event.
            if (session.State != TunnelSessionState.Active)
            {
                session.State = TunnelSessionState.Active;
                session.LastError = null;
                _RaiseChanged(session, oldState, TunnelSessionState.Active);
            }

            SpryLogger.Instance.Debug(LogTag,
                $"Health OK: {session.SessionId}  {sw.ElapsedMilliseconds}ms");
        }
        else
        {
            // Only the move from Active starts a reconnect. A Degraded session that fails again
            // stays Degraded, and this path does not queue another reconnect.
            if (session.State == TunnelSessionState.Active)
            {
                session.State = TunnelSessionState.Degraded;

                SpryLogger.Instance.Warn(LogTag,
                    $"Session degraded: {session.SessionId}  latency={sw.ElapsedMilliseconds}ms");

                _RaiseChanged(session, oldState, TunnelSessionState.Degraded);

                // 自动重连(火-and-forget,非阻塞健康循环)
                _ScheduleReconnect(session, ct);
            }
        }
    }

    // ── 重连逻辑 ──

    private void _ScheduleReconnect(TunnelSession session, CancellationToken ct)
    {
        // ReconnectGuard goes from 0 to 1 for the first caller only, so each session has at most
        // one reconnect run at a time; the finally block below sets it back to 0.
        if (Interlocked.CompareExchange(ref session.ReconnectGuard, 1, 0) != 0)
        {
            SpryLogger.Instance.Debug(LogTag,
                "Reconnect already scheduled for " + session.SessionId + ", skipping duplicate");
            return;
        }

        // The task is discarded, so the health loop does not wait for reconnects; its exceptions
        // are not observed here.
        _ = Task.Run(async () =>
        {
            try
            {
                await _ReconnectAsync(session, ct).ConfigureAwait(false);
            }
            finally
            {
                Interlocked.Exchange(ref session.ReconnectGuard, 0);
            }
        }, ct);
    }

    private async Task _ReconnectAsync(TunnelSession session, CancellationToken ct)
    {
        int attempt = 0;

        // Attempts are numbered 0 to MaxRetries - 1, and each attempt's delay comes from
        // RetryDelaysMs.
        while (attempt < MaxRetries)
        {
            if (ct.IsCancellationRequested) return;

            // 重连前检查 session 是否已被外部取消
            if (session.State == TunnelSessionState.Disconnected)
                return;

            var oldState = session.State;
            session.State = TunnelSessionState.Reconnecting;
            // RetryCount adds up across all reconnect runs of the session and is not reset on
            // success.
            session.RetryCount++;
            _RaiseChanged(session, oldState, TunnelSessionState.Reconnecting);

            SpryLogger.Instance.Info(LogTag,
                $"Reconnect attempt {attempt + 1}/{MaxRetries}: {session.SessionId}");

            // Cancelling the loop token here throws out of the method; the finally block in
            // _ScheduleReconnect still clears the guard.
            await Task.Delay(RetryDelaysMs[attempt], ct).ConfigureAwait(false);
            if (ct.IsCancellationRequested) return;

            // 检查取消(外部 DisconnectAsync 可能在此期间被调用)
            if (session.State == TunnelSessionState.Disconnected)
                return;

            try
            {
                // 使用独立超时地重试连接
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each attempt gets its own 30 s limit on top of the loop token; a timeout
                // counts as a failed attempt, and only cancellation of the loop token ends the
                // whole reconnect run.
                cts.CancelAfter(ReconnectTimeoutMs);

                var newResult = await ConnectionOrchestrator.Instance
                    .ConnectAsync(session.Request, onProgress: null, cts.Token)
                    .ConfigureAwait(false);

                if (newResult.Success)
                {
                    // 重连成功 → 更新 session
                    session.LastResult = newResult;
                    // The session returns to Active with a fresh result, so its AgentApiUrl and
                    // LocalPort used by later probes may change.
                    session.State = TunnelSessionState.Active;
                    session.ConnectedAt = DateTimeOffset.UtcNow;
                    session.LastError = null;
                    _RaiseChanged(session, TunnelSessionState.Reconnecting, TunnelSessionState.Active);

                    SpryLogger.Instance.Info(LogTag,
                        "Reconnect success: " + session.SessionId + "  " + newResult.AgentApiUrl);
                    return;
                }

                // 本次重试失败
                var attemptSummary = newResult.TierDiagnostics
                    .LastOrDefault()?.Summary ?? "连接失败";
                // Keeps the last diagnostic summary from the attempt, or a generic failure text
                // when there are no diagnostics.
                session.LastError = attemptSummary;

                SpryLogger.Instance.Warn(LogTag,
                    $"Reconnect attempt {attempt + 1} returned failure: {attemptSummary}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // A 30 s per-attempt timeout lands here too, because the filter above only matches
                // cancellation of the loop token.
                session.LastError = ex.Message;

                SpryLogger.Instance.Warn(LogTag,
                    $"Reconnect attempt {attempt + 1} threw: {ex.Message}");
            }

            attempt++;
        }

        // 达到最大重试 → 标记 Failed
        var finalOldState = session.State;
        // The error from the last failed attempt is kept. The event fires only if the state really
        // changes, which is normally from Reconnecting.
        session.State = TunnelSessionState.Failed;
        session.LastError ??= $"超过最大重试次数 ({MaxRetries})";
        if (finalOldState != TunnelSessionState.Failed)
            _RaiseChanged(session, finalOldState, TunnelSessionState.Failed);

        SpryLogger.Instance.Warn(LogTag,
            $"Session permanently failed after {MaxRetries} reconnect attempts: {session.SessionId}");
    }

    // ── 辅助方法 ──

    private static string _BuildLabel(ConnectionRequest req)
    {
        // For example, user "ops", host "h", port 2222 gives "ops@h:2222"; port 22 gives "ops@h";
        // a blank user gives just "h", even with a custom port.
        var portPart = req.SshPort != 22 ? $"{req.Host}:{req.SshPort}" : req.Host;
        return string.IsNullOrWhiteSpace(req.User) ? req.Host : $"{req.User}@{portPart}";
    }

    /// <summary>
    /// A completed TCP connect means healthy. Every exception gives false, including timeout after
    /// timeoutMs and cancellation of ct.
    /// </summary>
    private static async Task<bool> _TcpProbeAsync(string host, int port, int timeoutMs, CancellationToken ct)
    {
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return true;
        }
        catch { return false; }
    }

    private void _RaiseChanged(TunnelSession session,
        TunnelSessionState oldState, TunnelSessionState newState)
    {
        try
        {
            // Handlers run on whichever thread changed the state: a DisconnectAsync caller, the
            // health loop or a reconnect task.
            SessionChanged?.Invoke(this, new TunnelSessionChangedEventArgs
            {
                Session = session,
                OldState = oldState,
                NewState = newState
            });
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(LogTag,
                "SessionChanged handler threw: " + ex.Message);
        }
    }

    // ── IAsyncDisposable ──

    public async ValueTask DisposeAsync()
    {
        // 1. 停止健康监控线程
        _healthCts?.Cancel();
        // Exceptions from the loop are swallowed so that disposal always reaches the lock disposal
        // below.
        if (_healthLoop is not null)
        {
            try
            {
                // 等待健康循环退出
                await _healthLoop.ConfigureAwait(false);
            }
            catch { }
            _healthLoop = null;
        }
        _healthCts?.Dispose();
        _healthCts = null;

        // 2. 释放写锁
        _lock.Dispose();

        // Sessions are neither disconnected nor removed, so their control masters are not stopped
        // here.
        SpryLogger.Instance.Info(LogTag,
            $"ActiveTunnelRegistry disposed ({_sessions.Count} sessions remaining in memory)");
    }

    private static readonly string LogTag = "[TunnelRegistry]";
}
