/*
 * Keeps each session's message list in step with the server's chat.history RPC. A session-created
 * event schedules a delayed preload, callers can load on demand, and a run can be polled while it
 * streams; all three go through LoadAsync, which checks the connection and a per-session 4-second
 * throttle before fetching. A successful fetch drops tool-role messages, merges in local user
 * messages the server has not returned yet, replaces the session history, records the fetch time
 * and publishes a history-loaded event. Preloads only happen after Initialize; Shutdown
 * unsubscribes and forgets the throttle times.
 */
using System.Text.Json.Nodes;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Transport;

namespace BRINOTRO.TrayTool.SpryClaw.Session;

/// <summary>
/// 历史消息加载器（SPRYCLAW规范 §7.2）。
/// <list type="bullet">
///   <item><description>新会话建立后预拉取历史。</description></item>
///   <item><description>去重：服务端已有 Id 的本地消息不重复。</description></item>
///   <item><description>顺序保证：本地用户消息按时间戳插入历史。</description></item>
///   <item><description>节流：4s 内不重复拉取同一会话，停止时清除缓存。</description></item>
/// </list>
/// </summary>
public sealed class HistoryLoader : IDisposable
{
    // ── 单例 ──────────────────────────────────────────────────────────────
    private static readonly Lazy<HistoryLoader> _instance = new(() => new());
    public static HistoryLoader Instance => _instance.Value;

    // ── 节流 ──────────────────────────────────────────────────────────────
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _lastLoadTicks = new();

    // 4s 内不重复拉取同一会话历史。
    private const long MinLoadIntervalMs = 4_000;

    // 事件订阅
    private int _eventSubToken = -1;
    private bool _disposed;

    /// <summary>历史条数上限。</summary>
    private const int HistoryLimit = 200;

    private const string Tag = "[HistoryLoader]";

    // ── 初始化 ────────────────────────────────────────────────────────────

    /// <summary>订阅新会话事件。</summary>
    public void Initialize()
    {
        // 订阅 SessionCreatedEvent：为每个新会话触发一次历史预拉取
        _eventSubToken = EventBus.Instance.Subscribe<SessionCreatedEvent>(OnSessionCreated);
        SpryLogger.Instance.Info(Tag, "历史加载器已初始化。");
    }

    /// <summary>取消订阅并清除节流缓存。</summary>
    public void Shutdown()
    {
        // A value of -1 means there is no subscription, and the token is reset to -1 so a repeated
        // Shutdown does not unsubscribe twice.
        if (_eventSubToken >= 0)
        {
            EventBus.Instance.Unsubscribe(_eventSubToken);
            _eventSubToken = -1;
        }

        // Forgetting the last-load times means the first LoadAsync after a restart is never
        // throttled.
        _lastLoadTicks.Clear();
        SpryLogger.Instance.Info(Tag, "历史加载器已停止。");
    }

    // ── 主动拉取（可由 UI 或内部调用）─────────────────────────────────

    /// <summary>
    /// 拉取指定会话的历史消息并写入 Session。
    /// 4s 内重复调用同一 sessionKey 时静默跳过。
    /// </summary>
    /// <param name="sessionKey">目标会话键。</param>
    /// <param name="forceRefresh">强制刷新，忽略节流。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>是否成功拉取（false = 节流跳过、无 Transport 连接或拉取失败）。</returns>
    public async Task<bool> LoadAsync(string sessionKey, bool forceRefresh = false, CancellationToken ct = default)
    {
        var transport = OCWebSocketTransport.Instance;
        // The connection check comes before the throttle, so even forceRefresh returns false while
        // disconnected.
        if (!transport.IsConnected)
        {
            SpryLogger.Instance.Debug(Tag, $"Transport 未连接，跳过历史加载: {sessionKey}");
            return false;
        }

        // 节流检查
        if (!forceRefresh)
        {
            long now = Environment.TickCount64;
            // Times are Environment.TickCount64 milliseconds of the last successful fetch; for
            // example, last 10,000 and now 12,500 gives 2,500 < 4,000, so the call is skipped. A
            // key with no entry is not throttled, and neither is a key whose fetches have all
            // failed, because failures record no time.
            if (_lastLoadTicks.TryGetValue(sessionKey, out long last) && (now - last) < MinLoadIntervalMs)
            {
                SpryLogger.Instance.Debug(Tag, $"历史加载节流: {sessionKey} (距上次 {now - last} ms < {MinLoadIntervalMs} ms)");
                return false;
            }
        }

        return await FetchAndApplyAsync(sessionKey, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 延迟 <paramref name="delayMs"/> 后调度一次历史预拉取。
    /// 非阻塞，后台 fire-and-forget。
    /// </summary>
    public void SchedulePreload(string sessionKey, int delayMs = 3_000)
    {
        // The task is discarded, so failures surface only in the log; the load is not forced and
        // has no token, so it is skipped if the session was fetched within 4 s.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayMs).ConfigureAwait(false);
                _ = await LoadAsync(sessionKey).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, $"预加载历史异常: {sessionKey}", ex);
            }
        });
    }

    /// <summary>
    /// Run 期间定期轮询历史消息：等待 <paramref name="startDelayMs"/> 后每隔 <paramref name="intervalMs"/> 拉取一次，
    /// 直到流式结束或超时。流式结束时强制刷新一次后退出。
    /// </summary>
    public async Task PollDuringRunAsync(
        string sessionKey,
        int startDelayMs = 3_000,
        int intervalMs = 4_000,
        int maxDurationMs = 90_000,
        CancellationToken ct = default)
    {
        var session = SessionManager.Instance.Get(sessionKey);
        if (session == null) return;

        SpryLogger.Instance.Debug(Tag, $"开始 Run 期间历史轮询: {sessionKey} delay={startDelayMs}ms interval={intervalMs}ms");

        // Task.Delay throws OperationCanceledException on cancellation, so cancelling during any
        // wait ends the method with that exception rather than through the loop condition.
        await Task.Delay(startDelayMs, ct).ConfigureAwait(false);

        // The deadline counts from after the start delay; with the defaults, polling lasts at most
        // about 90 s past the first 3 s.
        long deadline = Environment.TickCount64 + maxDurationMs;
        while (!ct.IsCancellationRequested && Environment.TickCount64 < deadline)
        {
            // 如果会话已结束则最终拉取一次退出
            if (session.StreamState == StreamingState.Idle)
            {
                // Once the run is idle the throttle is bypassed, so the final server state is
                // fetched even if a load just happened.
                await LoadAsync(sessionKey, forceRefresh: true, ct).ConfigureAwait(false);
                break;
            }

            // The 4,000 ms wait begins after the previous fetch recorded its time, so the next
            // unforced pass normally clears the 4,000 ms throttle.
            await LoadAsync(sessionKey, forceRefresh: false, ct).ConfigureAwait(false);
            await Task.Delay(intervalMs, ct).ConfigureAwait(false);
        }

        SpryLogger.Instance.Debug(Tag, $"Run 期间历史轮询结束: {sessionKey}");
    }

    // ── 内部实现 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 通过 chat.history RPC 拉取历史消息并应用到 Session。
    /// </summary>
    private async Task<bool> FetchAndApplyAsync(string sessionKey, CancellationToken ct)
    {
        SpryLogger.Instance.Debug(Tag, $"拉取历史: {sessionKey} limit={HistoryLimit}");

        try
        {
            var transport = OCWebSocketTransport.Instance;

            var @params = new JsonObject
            {
                ["sessionKey"] = sessionKey,
                ["limit"]      = HistoryLimit,
            };

            var rpcResult = await transport.CallAsync("chat.history", @params,
                timeoutSeconds: 15, ct: ct).ConfigureAwait(false);

            if (!rpcResult.IsSuccess)
            {
                SpryLogger.Instance.Warn(Tag,
                    $"chat.history RPC 失败: {rpcResult.ErrorMessage} session={sessionKey}");
                return false;
            }

            var histResult = rpcResult.GetResult<OcChatHistoryResult>();
            // A null result or message list counts as failure and leaves the throttle time
            // unchanged.
            if (histResult?.Messages == null)
            {
                SpryLogger.Instance.Debug(Tag, $"chat.history 返回空消息: {sessionKey}");
                return false;
            }

            // 仅过滤 Tool 角色，其余一律保留。
            var newMessages = histResult.Messages
                .Where(m => m.Role != OcChatRole.Tool)
                .ToList();

            var session = SessionManager.Instance.Get(sessionKey);
            if (session != null)
            {
                ApplyHistoryToSession(session, newMessages);
            }
            else
            {
                // chat.history 返回时会话已被删除。
                SpryLogger.Instance.Warn(Tag,
                    $"chat.history 返回后会话已不存在: {sessionKey}，历史已丢弃");
            }

            // The time is recorded even when the session was gone, so any successful RPC starts a
            // new throttle window.
            _lastLoadTicks[sessionKey] = Environment.TickCount64;

            // 推送加载完成事件
            EventBus.Instance.Publish(new SessionHistoryLoadedEvent(sessionKey, newMessages.Count, IsFromCache: false));

            SpryLogger.Instance.Debug(Tag,
                $"历史加载完成: {sessionKey} count={newMessages.Count}");
            return true;
        }
        catch (OperationCanceledException)
        {
            SpryLogger.Instance.Debug(Tag, $"chat.history 拉取被取消: {sessionKey}");
            return false;
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"chat.history 拉取异常: {sessionKey}", ex);
            return false;
        }
    }

    /// <summary>
    /// 将服务端历史写入 Session，替换本地历史；
    /// 服务端尚未返回的本地用户消息会被保留。
    /// </summary>
    private static void ApplyHistoryToSession(SprySession session, List<OcRawMessage> remoteMessages)
    {
        // Local messages that are not user messages are not carried over. The result holds only
        // remote messages plus local user messages the server does not have.
        var existing       = session.GetHistory();

        // Messages without an Id are left out, so a local message with a null Id never counts as
        // matched.
        var remoteIds      = new HashSet<string>(
            remoteMessages.Where(m => m.Id != null).Select(m => m.Id!),
            StringComparer.Ordinal);

        // 会话非空闲时，最后一条本地用户消息若不在服务端历史中，则保留并追加到末尾。
        OcRawMessage? optimisticMsg = null;
        // The latest user message of a run in progress may not be in the server history yet, so it
        // goes at the very end regardless of its timestamp.
        if (session.StreamState != StreamingState.Idle && existing.Count > 0)
        {
            var SessionLastMsg = existing[^1];
            if (SessionLastMsg.Role == OcChatRole.User
                && (SessionLastMsg.Id == null || !remoteIds.Contains(SessionLastMsg.Id)))
            {
                optimisticMsg = SessionLastMsg;
            }
        }

        // 其余不在服务端历史中的本地用户消息按 Timestamp 插入到合适位置，
        // 而不是直接追加到末尾；无 Timestamp 时按 0 处理。
        var unmatchedLocalUsers = existing
            .Where(m => m.Role == OcChatRole.User
                     && (m.Id == null || !remoteIds.Contains(m.Id))
                     && m != optimisticMsg)
            .ToList();

        List<OcRawMessage> merged;
        if (unmatchedLocalUsers.Count > 0)
        {
            // Copying leaves remoteMessages untouched, so the count the caller publishes is the
            // remote count without merged local messages.
            merged = new List<OcRawMessage>(remoteMessages);
            foreach (var localMsg in unmatchedLocalUsers)
            {
                // Example with remote timestamps 100, 200, 300: a local message at 250 goes before
                // 300, and one at 200 goes after the remote 200 because the test is strictly
                // greater. A missing timestamp becomes 0 and lands before the first positive one.
                // Later locals see earlier insertions.
                long ts = localMsg.Timestamp ?? 0L;
                // 插入第一个 Timestamp 大于本地 ts 的远程消息之前;
                // 如果没有远程消息晚于 ts 则追加到末尾。
                int insertAt = merged.FindIndex(m => (m.Timestamp ?? 0L) > ts);
                if (insertAt < 0)
                    merged.Add(localMsg);
                else
                    merged.Insert(insertAt, localMsg);
            }
            SpryLogger.Instance.Debug(Tag,
                $"ApplyHistory: merged {unmatchedLocalUsers.Count} local user msg(s) into {remoteMessages.Count} remote messages");
        }
        else
        {
            // No copy is made; the remote list itself becomes the history, and appending the
            // optimistic message below builds a new list.
            merged = remoteMessages;
        }

        if (optimisticMsg != null)
        {
            merged = [..merged, optimisticMsg];
        }


        // 替换消息历史
        session.ReplaceHistory(merged);
    }

    // ── 事件处理 ──────────────────────────────────────────────────────────

    private void OnSessionCreated(SessionCreatedEvent e)
    {
        SpryLogger.Instance.Debug(Tag, $"新会话建立，调度预加载历史: {e.SessionKey}");
        SchedulePreload(e.SessionKey);
    }

    // ── IDisposable ──────────────────────────────────────────────────────

    public void Dispose()
    {
        // The flag turns repeat Dispose calls into no-ops; Shutdown itself can still be called
        // directly.
        if (_disposed) return;
        _disposed = true;
        Shutdown();
    }
}
