/*
 * Holds live sessions in a concurrent map keyed by a normalised agent:main:{channel}-{account}
 * string, creating them on demand and announcing each new one with a SessionCreatedEvent. Incoming
 * chat events are mapped back to a channel and account from their session key, then dispatched by
 * state to the session's run, delta, final, error and abort handlers. The count is capped by
 * evicting the least recently active idle session, a five-minute timer removes idle sessions past
 * the timeout, and counts are mirrored to the health monitor and app state. Events are routed only
 * after Initialize.
 */
using System.Collections.Concurrent;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;

namespace BRINOTRO.TrayTool.SpryClaw.Session;

/// <summary>
/// 会话管理器（SPRYCLAW规范 §8.1）。
/// 管理多会话容器：创建、查找、删除与超时清理。
/// <para>
/// 订阅 EventBus 的 <see cref="OcChatMessageEvent"/> 并路由至对应 <see cref="SprySession"/>。
/// </para>
/// </summary>
public sealed class SessionManager : IDisposable
{
    // ── 单例 ──────────────────────────────────────────────────────────────
    private static readonly Lazy<SessionManager> _instance = new(() => new());
    public static SessionManager Instance => _instance.Value;

    // ── 会话容器 ──────────────────────────────────────────────────────────
    private readonly ConcurrentDictionary<string, SprySession> _sessions = new();

    // ── 清理定时器 ────────────────────────────────────────────────────────
    private System.Threading.Timer? _cleanupTimer;

    // ── 配置 ──────────────────────────────────────────────────────────────
    private int _maxSessions = 16;
    /// <summary>
    /// These defaults hold until Initialize copies the configured cap and idle timeout.
    /// </summary>
    private int _timeoutMinutes = 30;

    // ── 事件订阅 ──────────────────────────────────────────────────────────
    private int _eventSubToken = -1;

    private bool _disposed;

    private const string Tag = "[SessionMgr]";

    // ── 会话键 ────────────────────────────────────────────────────────────

    /// <summary>构造会话键："agent:main:{channel}-{account}"。</summary>
    public static string BuildSessionKey(string channelType, string accountId)
    {
        // Sanitising turns every '-' into '_', so a built key's only dash is the separator, which
        // OnChatMessageEvent relies on when it splits at the last dash.
        var channel = SanitizeKeyComponent(channelType);
        var account = SanitizeKeyComponent(accountId);
        return $"agent:main:{channel}-{account}";
    }

    /// <summary>转为小写，非 [a-z0-9_] 字符替换为下划线；空值返回 "unknown"。</summary>
    private static string SanitizeKeyComponent(string raw)
    {
        // Example: "Web Chat" becomes "web_chat"; lower-casing first keeps upper-case ASCII
        // letters as letters instead of underscores.
        if (string.IsNullOrEmpty(raw)) return "unknown";

        var chars = raw.ToLowerInvariant().ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char ch = chars[i];
            bool allowed = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_';
            if (!allowed) chars[i] = '_';
        }
        return new string(chars);
    }

    // ── 初始化 ────────────────────────────────────────────────────────────
    /// <summary>
    /// 使用配置初始化并订阅 EventBus 的 <see cref="OcChatMessageEvent"/>。
    /// </summary>
    public void Initialize(SpryClawXConfig cfg)
    {
        _maxSessions    = cfg.MaxActiveSessions;
        _timeoutMinutes = cfg.SessionTimeoutMinutes;

        // 先清除再重新订阅，避免多次 Initialize 导致重复处理
        if (_eventSubToken >= 0)
        {
            EventBus.Instance.Unsubscribe(_eventSubToken);
            _eventSubToken = -1;
        }

        _eventSubToken = EventBus.Instance.Subscribe<OcChatMessageEvent>(OnChatMessageEvent);

        // The callback first runs five minutes after Initialize and then every five minutes.
        _cleanupTimer = new System.Threading.Timer(
            _ => CleanupExpiredSessions(),
            null,
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(5));

        SpryLogger.Instance.Info(Tag, $"会话管理器已初始化。MaxSessions={_maxSessions}, TimeoutMinutes={_timeoutMinutes}");
    }

    /// <summary>停止并释放订阅、定时器等资源。</summary>
    public void Shutdown()
    {
        if (_eventSubToken >= 0)
        {
            EventBus.Instance.Unsubscribe(_eventSubToken);
            _eventSubToken = -1;
        }

        _cleanupTimer?.Dispose();
        _cleanupTimer = null;
        // Clearing the map drops every session, including ones still streaming.
        _sessions.Clear();
        HealthMonitor.Instance.SetActiveSessionCount(0);
        SpryLogger.Instance.Info(Tag, "会话管理器已停止。");
    }

    // ── 会话管理 ──────────────────────────────────────────────────────────

    /// <summary>获取或创建统一用户的会话（SPRYCLAW §2.0）。</summary>
    public SprySession GetOrCreate(string channelType, string accountId, string? userId = null)
    {
        var key = BuildSessionKey(channelType, accountId);
        // The factory runs only when the key is absent, so an existing session is returned
        // unchanged and no created event is published for it.
        var session = _sessions.GetOrAdd(key, k =>
        {
            SpryLogger.Instance.Debug(Tag, $"新建会话: key={k} channel={channelType} account={accountId}");
            var s = new SprySession(k, channelType, accountId);
            // 发布事件：供 HistoryLoader 等需要感知新会话建立的服务订阅
            EventBus.Instance.Publish(new SessionCreatedEvent(k, accountId));
            return s;
        });
        HealthMonitor.Instance.SetActiveSessionCount(_sessions.Count);
        AppState.Instance.SpryClawXActiveSessions = _sessions.Count;

        // LRU 淘汰：超出上限时移除最久不活跃的空闲会话。
        while (_sessions.Count > _maxSessions)
        {
            // EvictLru returns false when no session is idle, which ends the loop, so the count
            // can stay above the cap while every session streams.
            if (!EvictLru()) break;
        }

        return session;
    }

    /// <summary>按 sessionKey 获取会话（可能为 null）。</summary>
    public SprySession? Get(string sessionKey)
        => _sessions.TryGetValue(sessionKey, out var s) ? s : null;

    /// <summary>获取所有会话快照。</summary>
    public IReadOnlyList<SprySessionSnapshot> GetAllSnapshots()
        => [.. _sessions.Values.Select(s => s.GetSnapshot())];

    /// <summary>删除会话。</summary>
    public bool Remove(string sessionKey)
    {
        bool removed = _sessions.TryRemove(sessionKey, out _);
        if (removed)
        {
            HealthMonitor.Instance.SetActiveSessionCount(_sessions.Count);
            AppState.Instance.SpryClawXActiveSessions = _sessions.Count;
            SpryLogger.Instance.Info(Tag, $"会话已删除: {sessionKey}");
        }
        return removed;
    }

    // ── 事件订阅处理 ──────────────────────────────────────────────────

    /// <summary>
    /// EventBus 回调：将 OcChatMessageEvent 路由至对应的 SprySession。
    /// </summary>
    private void OnChatMessageEvent(OcChatMessageEvent e)
    {
        // Example: "agent:main:web_chat-a_1" gives the tail "web_chat-a_1", which the last dash
        // splits into channel "web_chat" and account "a_1", rebuilding the same key. An empty key
        // falls back to agent:main:main, whose tail has no dash, so the event goes to
        // agent:main:direct-main.
        var sk = string.IsNullOrWhiteSpace(e.SessionKey) ? "agent:main:main" : e.SessionKey;
        // 从 sessionKey 解析渠道与账户。
        // 格式: "agent:main:{channel}-{accountId}"，以最后一个 '-' 分隔。
        var channelType = "direct";
        var accountId   = "main";
        var parts = sk.Split(':');
        if (parts.Length >= 3)
        {
            var tail = parts[2];
            int dash = tail.LastIndexOf('-');
            // With a leading dash the channel would be empty, so the whole tail is used as the
            // account instead.
            if (dash > 0)
            {
                channelType = tail[..dash];
                accountId   = tail[(dash + 1)..];
            }
            else
            {
                accountId = tail;
            }
        }

        var session = GetOrCreate(channelType, accountId, null);
        UpdateSessionFromEvent(session, e);
    }

    private static void UpdateSessionFromEvent(SprySession session, OcChatMessageEvent e)
    {
        // This is null when the event has no tool status; otherwise only OcToolStatus items are
        // kept.
        var liveTools = e.ToolStatus?.OfType<OcToolStatus>().ToList();
        switch (e.State)
        {
            case "started":
                session.OnRunStarted(e.RunId);
                break;

            case "delta":
                session.OnDelta(e.Chunk, e.Message as OcRawMessage, liveTools);
                break;

            case "final":
                {
                    var finalMsg = e.Message as OcRawMessage;
                    // Only a present message with the Tool role counts as tool-only; a null final
                    // message passes false.
                    bool isToolOnly = finalMsg != null && finalMsg.Role == OcChatRole.Tool;
                    session.OnFinal(finalMsg, liveTools, isToolOnly);
                }
                break;

            case "error":
                session.OnError(e.ErrorMessage ?? "Unknown error", true);
                break;

            case "aborted":
                session.OnAborted();
                break;

            default:
                // 未知 state：仅在携带消息时按 delta 处理。
                if (e.Message is OcRawMessage anyMsg)
                {
                    session.OnDelta(e.Chunk, anyMsg, liveTools);
                }
                break;
        }
    }

    // ── 清理 ──────────────────────────────────────────────────────────────

    private void CleanupExpiredSessions()
    {
        // With a 30-minute timeout, a session last active 31 minutes ago is removed only if it is
        // idle.
        var cutoff = DateTime.UtcNow.AddMinutes(-_timeoutMinutes);
        var toRemove = _sessions
            .Where(kv => kv.Value.LastActivityAt < cutoff && kv.Value.StreamState == StreamingState.Idle)
            .Select(kv => kv.Key)
            .ToList();

        foreach (var key in toRemove)
        {
            // A key already removed since the query is simply skipped.
            if (_sessions.TryRemove(key, out _))
            {
                SpryLogger.Instance.Debug(Tag, $"超时会话已清理: {key}");
            }
        }
        if (toRemove.Count > 0)
        {
            HealthMonitor.Instance.SetActiveSessionCount(_sessions.Count);
            AppState.Instance.SpryClawXActiveSessions = _sessions.Count;
        }
    }

    /// <summary>
    /// LRU 淘汰：移除最久未活动且处于空闲状态的会话。
    /// 仅在超出会话上限时由 <see cref="GetOrCreate"/> 调用。
    /// </summary>
    /// <returns>是否找到可淘汰的会话。</returns>
    private bool EvictLru()
    {
        // Only idle sessions are candidates, and the earliest LastActivityAt is chosen; streaming
        // sessions are never evicted.
        var victimKey = _sessions
            .Where(kv => kv.Value.StreamState == StreamingState.Idle)
            .OrderBy(kv => kv.Value.LastActivityAt)
            .Select(kv => kv.Key)
            .FirstOrDefault();

        if (victimKey is null) return false;

        _sessions.TryRemove(victimKey, out _);
        SpryLogger.Instance.Info(Tag, $"LRU 淘汰会话: {victimKey}");
        return true;
    }

    // ── IDisposable ──────────────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Shutdown();
    }
}
