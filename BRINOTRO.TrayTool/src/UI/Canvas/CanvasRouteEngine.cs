/*
 * Watches chat "started" events and forwards the user's text along the canvas's Route edges.
 * OnChatMessage keeps only started runs from the main instance and skips any run key seen within
 * the TTL. It then takes the text from the event or from the session's newest user message, and
 * hands the work to the thread pool. EvaluateRoutesAsync finds the source node by session key. It
 * tests each outgoing Route edge in priority order, sends the text by chat.send to every matching
 * target, and publishes a RouteExecutedEvent per attempt. Start subscribes; Stop unsubscribes and
 * forgets every seen run.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;
using BRINOTRO.TrayTool.SpryClaw.Transport;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 路由执行事件：记录一次画布路由转发的源节点、匹配边、目标节点与结果。
/// </summary>
public sealed record RouteExecutedEvent(
    string SourceNodeId,
    string MatchedEdgeId,
    string TargetNodeId,
    string ConditionType,
    string? ConditionValue,
    string MessagePreview,
    bool Success,
    string? ErrorMessage
) : SpryEvent;

/// <summary>
/// 画布路由引擎：订阅 OcChatMessageEvent，根据画布上的 Role 节点拓扑
/// 和边的条件规则，将收到的消息转发到匹配的目标节点。
/// 
/// 生命周期：Start 时订阅事件总线，Stop/Dispose 时取消订阅。
/// 线程安全：路由评估在线程池线程执行。
/// 去重：基于 RunId（chat.send 的 runId）去重，兼容多轮工具迭代。
/// </summary>
public sealed class CanvasRouteEngine : IDisposable
{
    private const string Tag = "[CanvasRouteEngine]";
    private readonly OcCanvasViewModel _vm;
    private readonly Dispatcher _dispatcher;
    private bool _disposed;

    /// <summary>事件总线订阅令牌（使用 int token）。</summary>
    private int _eventToken = -1;

    /// <summary>已处理的 run_id 集合（带容量上限 + TTL，防态漂移）。
    /// 主键是 chat.send 的 runId，兼容同 session 进入下一轮工具迭代导致 messageSeq 回退场景。</summary>
    private readonly ConcurrentDictionary<string, long> _processedRunIds = new(StringComparer.Ordinal);
    /// <summary>
    /// This is the count above which a sweep of expired keys runs, not a hard cap. Keys younger
    /// than the TTL are never removed, so the map can hold more than 500.
    /// </summary>
    private const int _runIdMaxCount = 500;
    /// <summary>
    /// The TTL is measured in milliseconds of Environment.TickCount64. A run key seen again within
    /// this window is ignored.
    /// </summary>
    private const long _runIdTtlMs = 300_000L; // 5 分钟

    public CanvasRouteEngine(OcCanvasViewModel vm, Dispatcher dispatcher)
    {
        _vm = vm;
        _dispatcher = dispatcher;
    }

    // ---- 生命周期 ------------------------------------------------

    /// <summary>启动引擎，订阅事件总线。</summary>
    public void Start()
    {
        if (_disposed) return;

        // Stop unsubscribes only while the token is non-negative, so -1 means not subscribed.
        _eventToken = EventBus.Instance.Subscribe<OcChatMessageEvent>(OnChatMessage);
        SpryLogger.Instance.Info(Tag, "路由引擎已启动。");
    }

    /// <summary>停止引擎。</summary>
    public void Stop()
    {
        if (_eventToken >= 0)
        {
            EventBus.Instance.Unsubscribe(_eventToken);
            _eventToken = -1;
        }
        // After a Stop and Start, a run already handled can be routed once more.
        _processedRunIds.Clear();
        SpryLogger.Instance.Info(Tag, "路由引擎已停止。");
    }

    // ---- 事件处理 ------------------------------------------------

    private void OnChatMessage(OcChatMessageEvent ev)
    {
        // 只处理 started 阶段的消息
        // Runs of added instances are left to their own gateway, as IntentRouter does.
        if (ev.State != "started" || ev.SourceInstanceId != null)
            return;

        // 去重：用 run_id 标识同一轮用户交互（chat.send runId），而非 messageSeq
        // 兼容同 session 进入下一轮工具迭代导致 messageSeq 从 0 重新开始的场景
        var runKey = ev.RunId ?? ev.SessionKey;
        // TickCount64 is a monotonic millisecond count, so changes to the wall clock don't move
        // the TTL.
        var now = Environment.TickCount64;
        // The first sighting wins TryAdd. A repeat is reclaimed only when older than the TTL, and
        // TryUpdate compares against the value just read so that only one of two racing callbacks
        // proceeds. Example: key stored at 1000, event at 200000, delta 199000 < 300000, so it is
        // dropped; at 302000 the delta is 301000, so it is re-stamped and routed.
        if (!_processedRunIds.TryAdd(runKey, now))
        {
            // 已存在但超过 TTL 的条目视为过期，原子地重新占用
            if (!_processedRunIds.TryGetValue(runKey, out var seen) || now - seen < _runIdTtlMs
                || !_processedRunIds.TryUpdate(runKey, now, seen))
                return;
        }

        // 容量超限时清理过期条目
        if (_processedRunIds.Count > _runIdMaxCount)
        {
            // Entries stamped before now minus the TTL count as expired and are removed here.
            var cutoff = now - _runIdTtlMs;
            // ConcurrentDictionary allows removal while it is being enumerated, so the sweep needs
            // no snapshot.
            foreach (var kvp in _processedRunIds)
            {
                if (kvp.Value < cutoff)
                    _processedRunIds.TryRemove(kvp.Key, out _);
            }
        }

        // A channel run's "started" event brings no text: the user's message came before it, in
        // chat.message_received, and the session keeps it as its newest message. Without text
        // there, nothing is routed, as IntentRouter drops it.
        if (ExtractMessageText(ev).Length == 0)
        {
            // The run key is already recorded at this point. A run without any text is therefore
            // dropped, and so is a repeat of it within the TTL.
            if (NewestUserText(ev.SessionKey) is not { Length: > 0 } text) return;
            // The with-expression builds a copy carrying the session text as Chunk, so
            // ExtractMessageText in the evaluation returns it. The published original is not
            // changed.
            ev = ev with { Chunk = text };
        }

        // This is fire-and-forget: EvaluateRoutesAsync catches its own exceptions, so nothing is
        // observed here.
        _ = Task.Run(() => EvaluateRoutesAsync(ev));
    }

    private async Task EvaluateRoutesAsync(OcChatMessageEvent ev)
    {
        try
        {
            // 1. 查找源节点（收到消息的 Role 节点）
            var nodes = _vm.GetNodes();
            // A node matches when its channel type and account id build the event's session key.
            // If several nodes build the same key, only the first is used.
            var srcNode = nodes.FirstOrDefault(n =>
                SessionManager.BuildSessionKey(n.ChannelType, n.AccountId) == ev.SessionKey);
            if (srcNode == null)
                return;

            // 2. 获取从此节点出发的 Route 边
            var edges = _vm.GetEdges();
            // Edges without a condition sort at priority 100; equal priorities fall back to EdgeId
            // so the order is repeatable.
            var candidateEdges = edges
                .Where(e => e.SourceNodeId == srcNode.NodeId && e.EdgeType == EdgeType.Route)
                .OrderBy(e => e.Condition?.Priority ?? 100)
                .ThenBy(e => e.EdgeId)
                .ToList();

            if (candidateEdges.Count == 0)
                return;

            // 3. 提取消息文本与发送者
            var msgText = ExtractMessageText(ev);
            // The sender is derived from the source session key, not from the message payload.
            var senderId = ExtractSenderId(ev.SessionKey);

            // 4. 逐条评估条件
            bool anyMatched = false;
            // Every matching edge forwards, not just the first. Forwards run one after another,
            // each awaited before the next edge is tested.
            foreach (var edge in candidateEdges)
            {
                if (!EvaluateCondition(edge.Condition, msgText, senderId, srcNode.ChannelType))
                    continue;

                // This is set before the target lookup, so a matching edge whose target node is
                // gone still blocks the fallback below.
                anyMatched = true;
                // 找到目标节点
                var dstNode = nodes.FirstOrDefault(n => n.NodeId == edge.TargetNodeId);
                if (dstNode == null)
                    continue;

                // 转发消息
                var (success, errorMessage) = await ForwardMessageAsync(
                    SessionManager.BuildSessionKey(dstNode.ChannelType, dstNode.AccountId), msgText);

                // The preview is at most 40 characters plus an ellipsis; the full text goes to the
                // target.
                var previewTruncated = msgText.Length > 40 ? msgText[..40] + "…" : msgText;
                EventBus.Instance.Publish(new RouteExecutedEvent(
                    srcNode.NodeId, edge.EdgeId, dstNode.NodeId,
                    edge.Condition?.Type ?? "always",
                    edge.Condition?.Value,
                    previewTruncated,
                    success, errorMessage));

                SpryLogger.Instance.Info(Tag,
                    $"路由转发: src={srcNode.NodeId} → dst={dstNode.NodeId} " +
                    $"cond={edge.Condition?.Type ?? "always"} success={success}");
            }

            // 无任何条件匹配 → 走 always 退路（若存在）
            if (!anyMatched)
            {
                // An edge whose condition is a plain "always" already matched in the loop. This
                // lookup can therefore only return an "always" edge whose non-empty Composite list
                // evaluated false. It takes the first in list order, not in priority order.
                var fallbackEdge = edges
                    .FirstOrDefault(e =>
                        e.SourceNodeId == srcNode.NodeId &&
                        e.EdgeType == EdgeType.Route &&
                        e.Condition?.Type == "always");
                if (fallbackEdge != null)
                {
                    var dstNode = nodes.FirstOrDefault(n => n.NodeId == fallbackEdge.TargetNodeId);
                    if (dstNode != null)
                    {
                        var (success, errorMessage) = await ForwardMessageAsync(
                            SessionManager.BuildSessionKey(dstNode.ChannelType, dstNode.AccountId), msgText);
                        var previewTruncated = msgText.Length > 40 ? msgText[..40] + "…" : msgText;
                        // The event is tagged "fallback" with a null value, so it can be told
                        // apart from a normal match.
                        EventBus.Instance.Publish(new RouteExecutedEvent(
                            srcNode.NodeId, fallbackEdge.EdgeId, dstNode.NodeId,
                            "fallback", null,
                            previewTruncated, success, errorMessage));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged. Any failure ends this run's routing, and forwards
            // already sent stay sent.
            SpryLogger.Instance.Warn(Tag, $"路由评估异常: {ex.Message}");
        }
    }

    // ---- 条件评估 ------------------------------------------------

    private static bool EvaluateCondition(
        RouteConditionSpec? condition, string messageText, string senderId, string channelType)
    {
        // A missing condition matches everything, like "always".
        if (condition is null)
            return true;

        // A non-empty Composite list takes precedence over Type and Value. A null or empty list
        // falls through to the Type switch.
        if (condition.Composite?.Count > 0)
        {
            // And requires every child condition; any other operator needs just one. Children may
            // nest further composites.
            return condition.Operator == RouteConditionOperator.And
                ? condition.Composite.All(c => EvaluateCondition(c, messageText, senderId, channelType))
                : condition.Composite.Any(c => EvaluateCondition(c, messageText, senderId, channelType));
        }

        // Unknown types, and types whose Value is empty, never match. Example: keyword "refund"
        // matches "Need a REFUND now" because the substring test ignores case.
        return condition.Type switch
        {
            "always" => true,
            "keyword" => !string.IsNullOrEmpty(condition.Value)
                && messageText.Contains(condition.Value!, StringComparison.OrdinalIgnoreCase),
            "keyword_regex" => !string.IsNullOrEmpty(condition.Value)
                && EvaluateRegex(condition.Value!, messageText),
            "sender" => !string.IsNullOrEmpty(condition.Value)
                && string.Equals(senderId, condition.Value, StringComparison.OrdinalIgnoreCase),
            "channel_type" => !string.IsNullOrEmpty(condition.Value)
                && string.Equals(channelType, condition.Value, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    private static bool EvaluateRegex(string pattern, string input)
    {
        try
        {
            // The 250 ms limit bounds each match, so a costly pattern from an edge cannot stall
            // routing for long.
            return Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
        }
        catch (RegexMatchTimeoutException)
        {
            SpryLogger.Instance.Warn(Tag, $"正则匹配超时（250ms），视为不匹配: /{pattern}/");
            return false;
        }
        catch (ArgumentException ex)
        {
            // An invalid pattern raises ArgumentException. It counts as no match and is logged on
            // each evaluation.
            SpryLogger.Instance.Warn(Tag, $"正则表达式非法: /{pattern}/ — {ex.Message}");
            return false;
        }
    }

    // ---- 消息转发 ------------------------------------------------

    private static async Task<(bool Success, string? ErrorMessage)> ForwardMessageAsync(
        string targetSessionKey, string messageText)
    {
        try
        {
            // When disconnected, this returns a failure result rather than throwing, so the caller
            // still publishes a failed RouteExecutedEvent.
            if (!OCWebSocketTransport.Instance.IsConnected)
                return (false, "Transport not connected");

            // A fresh GUID in "N" form (32 hex digits, no hyphens) makes each forward a distinct
            // send, even for identical text.
            var frame = new JsonObject
            {
                ["sessionKey"] = targetSessionKey,
                ["message"] = messageText,
                ["idempotencyKey"] = Guid.NewGuid().ToString("N")
            };

            // 5s 超时，防止 WebSocket 半开态时 ConfigureAwait(false) 后的 continuation 永久挂死
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // The transport timeout is left null, so the 5-second token alone limits the wait.
            var result = await OCWebSocketTransport.Instance.CallAsync(
                "chat.send", frame, timeoutSeconds: null, ct: cts.Token).ConfigureAwait(false);

            return result.IsSuccess
                ? (true, null)
                : (false, result.ErrorMessage ?? "RPC error");
        }
        catch (OperationCanceledException)
        {
            // Firing the 5-second token surfaces here as OperationCanceledException.
            return (false, "chat.send RPC timed out (5s)");
        }
        catch (Exception ex)
        {
            // Any other failure becomes a failed result instead of escaping into the routing loop.
            return (false, ex.Message);
        }
    }

    // ---- 辅助方法 ------------------------------------------------

    /// <summary>从事件中提取消息文本。优先使用事件的 Chunk 字段。</summary>
    private static string ExtractMessageText(OcChatMessageEvent ev)
    {
        if (!string.IsNullOrEmpty(ev.Chunk))
            return ev.Chunk;

        if (ev.Message is OcRawMessage raw)
        {
            // Non-string content is turned into text by its ToString; null content yields an empty
            // string.
            return raw.Content is string s
                ? s
                : raw.Content?.ToString() ?? string.Empty;
        }

        return string.Empty;
    }

    /// <summary>会话中最新一条 user 消息的文本（同 IntentRouter）；没有则为 null。</summary>
    private static string? NewestUserText(string sessionKey)
        => SessionManager.Instance.Get(sessionKey)?.GetContextWindow(1) is [{ Role: OcChatRole.User, Content: string s }] ? s : null;

    /// <summary>从 session key 中提取 senderId（最后一个冒号之后的部分，去掉首个连字符及其之前的前缀）。</summary>
    private static string ExtractSenderId(string sessionKey)
    {
        // Example: "a:b:agent-u123" gives "agent-u123" after the last colon, then "u123" after its
        // first dash. "a:plain" gives "plain". A key with no colon is returned whole.
        var idx = sessionKey.LastIndexOf(':');
        if (idx < 0)
            return sessionKey;

        var agentPart = sessionKey[(idx + 1)..];
        var dashIdx = agentPart.IndexOf('-');
        return dashIdx >= 0 ? agentPart[(dashIdx + 1)..] : agentPart;
    }

    // ---- 释放 ---------------------------------------------------------

    public void Dispose()
    {
        // Repeated Dispose calls are ignored, and a disposed engine ignores Start.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
