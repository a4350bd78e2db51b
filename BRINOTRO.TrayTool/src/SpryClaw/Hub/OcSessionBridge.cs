/*
 * Relays chat messages between OC instances. Once Start subscribes OnChatMessage to
 * OcChatMessageEvent on the shared EventBus, each event is matched against the enabled rules.
 * Delta chunks are buffered per run, and every other matched event is sent on a background task to
 * each rule's target instance through chat.send. Rules live in a lock-guarded list that AddRule,
 * RemoveRule, ToggleRule and LoadRules edit and GetRules copies out. A relay that reaches the
 * target lookup appends a log entry to a queue capped at 200, updates per-rule and total counters,
 * and publishes bus events. Stop, also reached through Dispose, ends the subscription and clears
 * the buffered chunks.
 */
namespace BRINOTRO.TrayTool.SpryClaw.Hub;

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// OC 实例间会话消息桥接引擎。
/// 监听 EventBus 上的 OC 消息事件，按 BridgeRule 将消息中继到目标实例/会话。
/// </summary>
public sealed class OcSessionBridge : IDisposable
{
    private const string Tag = "[OcBridge]";

    // ---- 单例 ----
    private static readonly Lazy<OcSessionBridge> _instance = new(() => new OcSessionBridge());
    /// <summary>
    /// Lazy builds the single bridge on first access, and its default thread-safe mode runs the
    /// constructor only once.
    /// </summary>
    public static OcSessionBridge Instance => _instance.Value;

    // ---- 规则存储（桥接规则是运行时状态）----
    private readonly List<BridgeRule> _rules = new();
    /// <summary>
    /// Guards the _rules list, which OnChatMessage reads from the EventBus side while the CRUD
    /// methods change it.
    /// </summary>
    private readonly object _lock = new();

    private bool _disposed;
    /// <summary>
    /// A value of -1 means not subscribed. Start and Stop test its sign to decide whether there is
    /// anything to do.
    /// </summary>
    private int _eventToken = -1;   // EventBus 订阅令牌

    // ---- 最近中继日志（环形缓冲，最多 200 条）----
    private readonly ConcurrentQueue<BridgeRelayLog> _recentLogs = new();
    // Chunks streamed so far, by source instance and run.
    private readonly ConcurrentDictionary<string, string> _runChunks = new();
    /// <summary>
    /// AppendLog trims the queue back to this size after each enqueue.
    /// </summary>
    private const int MaxLogEntries = 200;

    // ---- 统计 ----
    private int _totalRelayedCount;
    /// <summary>
    /// Both counters are raised with Interlocked because relays run concurrently on thread-pool
    /// tasks.
    /// </summary>
    private int _totalErrorCount;

    // ---- 生命周期 ----

    /// <summary>启动桥接引擎（订阅 EventBus）。幂等。</summary>
    public void Start()
    {
        // Repeated Start calls return here, so the handler is never subscribed twice and an event
        // is never relayed twice per rule.
        if (_eventToken >= 0) return;
        _eventToken = EventBus.Instance.Subscribe<OcChatMessageEvent>(OnChatMessage);
        SpryLogger.Instance.Info(Tag, "OcSessionBridge 已启动，开始监听消息事件。");
    }

    /// <summary>停止桥接引擎（取消 EventBus 订阅）。</summary>
    public void Stop()
    {
        if (_eventToken < 0) return;
        EventBus.Instance.Unsubscribe(_eventToken);
        _eventToken = -1;
        // Clearing the buffers keeps chunks from a run cut off by Stop from being prepended to a
        // later message after a restart.
        _runChunks.Clear();
        SpryLogger.Instance.Info(Tag, "OcSessionBridge 已停止。");
    }

    // ---- 规则 CRUD ----

    /// <summary>添加桥接规则。规则 ID 重复时覆盖。</summary>
    public bool AddRule(BridgeRule rule, out string error)
    {
        // An invalid rule leaves the list unchanged, and the caller receives the reason from
        // IsValid.
        if (!rule.IsValid(out error)) return false;
        lock (_lock)
        {
            // Removing any rule with the same id first turns the add into a replace. The replacing
            // rule goes to the end of the list.
            _rules.RemoveAll(r => r.RuleId == rule.RuleId);
            _rules.Add(rule);
        }
        SpryLogger.Instance.Info(Tag, $"桥接规则已添加: [{rule.RuleId}] {rule.Label}");
        EventBus.Instance.Publish(new BridgeRulesChangedEvent(_rules.Count));
        return true;
    }

    /// <summary>删除指定规则。</summary>
    public bool RemoveRule(string ruleId)
    {
        int removed;
        lock (_lock)
            removed = _rules.RemoveAll(r => r.RuleId == ruleId);

        if (removed > 0)
        {
            SpryLogger.Instance.Info(Tag, $"桥接规则已删除: {ruleId}");
            EventBus.Instance.Publish(new BridgeRulesChangedEvent(_rules.Count));
        }
        return removed > 0;
    }

    /// <summary>设置规则启用状态。</summary>
    public void ToggleRule(string ruleId, bool enabled)
    {
        lock (_lock)
        {
            // An unknown id is ignored. Unlike add and remove, toggling publishes no
            // BridgeRulesChangedEvent.
            var rule = _rules.FirstOrDefault(x => x.RuleId == ruleId);
            if (rule != null) rule.IsEnabled = enabled;
        }
    }

    /// <summary>获取当前全部规则的只读快照。</summary>
    public IReadOnlyList<BridgeRule> GetRules()
    {
        // ToList copies the list so callers can enumerate it without the lock. The elements are
        // still the live rule objects.
        lock (_lock)
            return _rules.ToList();
    }

    /// <summary>批量加载规则（覆盖当前全部规则，用于初始化）。</summary>
    public void LoadRules(IEnumerable<BridgeRule> rules)
    {
        // Rules are taken as given, with no IsValid check and no removal of duplicate ids, and no
        // change event is published.
        lock (_lock)
        {
            _rules.Clear();
            _rules.AddRange(rules);
        }
        SpryLogger.Instance.Info(Tag, $"桥接规则已加载，共 {_rules.Count} 条。");
    }

    /// <summary>获取最近中继日志（最近 200 条，新的在前）。</summary>
    public IReadOnlyList<BridgeRelayLog> GetRecentLogs()
    {
        // ConcurrentQueue 枚举顺序是入队顺序（旧的在前），反转后新的在前
        return _recentLogs.ToArray().Reverse().ToList();
    }

    public int TotalRelayedCount => _totalRelayedCount;
    public int TotalErrorCount => _totalErrorCount;

    // ---- 核心：处理 OC 消息事件 ----
    private void OnChatMessage(OcChatMessageEvent evt)
    {
        if (evt is null) return;

        // A missing source id is treated as the primary instance, and a missing session key
        // becomes an empty string, which session patterns are then tested against.
        var sourceInstanceId = evt.SourceInstanceId ?? "primary";
        var effectiveSessionKey = evt.SessionKey ?? "";

        // 匹配所有启用规则
        BridgeRule[] matched;
        // Matching is done on a snapshot under the lock, so the relay tasks run without holding
        // it.
        lock (_lock)
        {
            matched = _rules
                .Where(r => r.IsEnabled && MatchesRule(r, sourceInstanceId, effectiveSessionKey))
                .ToArray();
        }

        // A run is relayed once: its whole final message, or the chunks it streamed when the
        // event that ends it brings no message. Its chunks go when it ends, matched or not.
        var runKey = $"{sourceInstanceId}/{evt.RunId ?? effectiveSessionKey}";
        // For example, source "primary" with no RunId and session "s1" gives the key "primary/s1",
        // so runs without ids share one buffer per session.
        string? streamed = null;
        if (evt.IsComplete) _runChunks.TryRemove(runKey, out streamed);
        // Because this return comes before the delta branch, chunks of sessions no rule matches
        // are never buffered.
        if (matched.Length == 0) return;
        if (evt.State == "delta")
        {
            // The first chunk creates the entry and later ones append to it: "Hel" then "lo"
            // leaves "Hello". Delta events are not relayed themselves.
            if (evt.Chunk != null) _runChunks.AddOrUpdate(runKey, evt.Chunk, (_, s) => s + evt.Chunk);
            return;
        }
        // The record copy carries the buffered text ahead of any final chunk. Streamed "Hello"
        // with a null Chunk gives "Hello", which ExtractText uses only when the message itself has
        // no text.
        if (streamed != null) evt = evt with { Chunk = streamed + evt.Chunk };

        // 异步转发（fire-and-forget，不阻塞 EventBus 发布者）
        foreach (var rule in matched)
        {
            // Each rule gets its own task. RelayAsync catches its own exceptions, so the discarded
            // task does not fault unobserved from send errors.
            _ = Task.Run(() => RelayAsync(rule, evt, sourceInstanceId, effectiveSessionKey));
        }
    }

    /// <summary>
    /// An empty SourceInstanceId or SessionKeyPattern matches anything. The pattern is unanchored
    /// and case-insensitive, so "abc" matches "xABCx". A bad pattern, or one that exceeds the 100
    /// ms timeout, throws and is treated as no match.
    /// </summary>
    private static bool MatchesRule(BridgeRule rule, string sourceInstanceId, string sessionKey)
    {
        // 实例匹配
        if (!string.IsNullOrEmpty(rule.SourceInstanceId) &&
            rule.SourceInstanceId != sourceInstanceId)
            return false;

        // 会话 Key 模式匹配（正则）
        if (!string.IsNullOrEmpty(rule.SessionKeyPattern))
        {
            try
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(
                        sessionKey, rule.SessionKeyPattern,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                        TimeSpan.FromMilliseconds(100)))
                    return false;
            }
            catch { return false; }
        }

        return true;
    }

    /// <summary>执行单条规则的消息中继。</summary>
    private async Task RelayAsync(BridgeRule rule, OcChatMessageEvent evt,
        string sourceInstanceId, string effectiveSessionKey)
    {
        // 若规则只转发用户消息，只留下角色为 user 的整条消息
        if (rule.UserMessagesOnly && (evt.Message as Protocol.OcRawMessage)?.Role != Protocol.OcChatRole.User)
            return;

        // When UserMessagesOnly is set, a chunk-only event has no role and is dropped. That
        // return, like the empty-text one below, writes no log and touches no counter.
        try
        {
            // ---- 查找目标实例 ----
            var targetConn = MultiOc.MultiOcManager.Instance.Get(rule.TargetInstanceId);
            // A missing target is logged and counted as an error, but unlike a thrown failure it
            // publishes no BridgeRelayFailedEvent.
            if (targetConn == null)
            {
                AppendLog(new BridgeRelayLog
                {
                    RuleId = rule.RuleId,
                    RuleLabel = rule.Label,
                    SourceInstance = sourceInstanceId,
                    SourceSession = effectiveSessionKey,
                    TargetInstance = rule.TargetInstanceId,
                    TargetSession = rule.TargetSessionKey ?? effectiveSessionKey,
                    MessagePreview = "(目标实例不存在)",
                    Success = false,
                    ErrorMessage = "目标实例未找到"
                });
                rule.IncrementError();
                Interlocked.Increment(ref _totalErrorCount);
                return;
            }

            // ---- 提取消息文本（OcRawMessage 或 Chunk）----
            string rawText = ExtractText(evt);
            if (string.IsNullOrWhiteSpace(rawText)) return;

            // ---- 应用消息变换 ----
            var forwardText = ApplyTransform(rule, rawText, sourceInstanceId);

            // ---- 发送到目标实例 ----
            var targetSession = rule.TargetSessionKey ?? effectiveSessionKey;
            // Each send gets a fresh 32-hex-digit key, so every relay of the same text counts as a
            // distinct request.
            var sendParams = System.Text.Json.JsonSerializer.SerializeToNode(new
            {
                sessionKey  = targetSession,
                message     = forwardText,
                idempotencyKey = System.Guid.NewGuid().ToString("N")
            });

            // A primary target is reached through the shared WebSocket transport rather than the
            // connection's own. A secondary target without a transport throws into the catch below
            // and is recorded as a failure.
            if (targetConn.IsPrimary)
            {
                await Transport.OCWebSocketTransport.Instance
                    .CallAsync("chat.send", sendParams).ConfigureAwait(false);
            }
            else if (targetConn.Transport != null)
            {
                await targetConn.Transport.CallAsync("chat.send", sendParams)
                    .ConfigureAwait(false);
            }
            else throw new InvalidOperationException($"目标实例 {rule.TargetInstanceId} transport 不可用");

            // ---- 成功统计 ----
            rule.IncrementRelayed();
            // The relay time is stored as Unix milliseconds (UTC).
            rule.LastRelayedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Interlocked.Increment(ref _totalRelayedCount);

            // Text longer than 60 characters is cut to 57 plus an ellipsis, so a 100-character
            // message previews as 58 characters. The preview shows the text before any transform.
            var preview = rawText.Length > 60 ? rawText[..57] + "…" : rawText;
            AppendLog(new BridgeRelayLog
            {
                RuleId = rule.RuleId,
                RuleLabel = rule.Label,
                SourceInstance = sourceInstanceId,
                SourceSession = effectiveSessionKey,
                TargetInstance = rule.TargetInstanceId,
                TargetSession = targetSession,
                MessagePreview = preview,
                Success = true
            });

            SpryLogger.Instance.Debug(Tag,
                $"[{rule.RuleId}] 中继成功: {sourceInstanceId}/{effectiveSessionKey} → {rule.TargetInstanceId}/{targetSession}");
        }
        catch (Exception ex)
        {
            // This catch covers the lookup, serialization and send. It records the failure and
            // also publishes a failed event for listeners.
            rule.IncrementError();
            Interlocked.Increment(ref _totalErrorCount);
            SpryLogger.Instance.Error(Tag, $"[{rule.RuleId}] 中继失败: {ex.Message}", ex);
            AppendLog(new BridgeRelayLog
            {
                RuleId = rule.RuleId,
                RuleLabel = rule.Label,
                SourceInstance = sourceInstanceId,
                SourceSession = effectiveSessionKey,
                TargetInstance = rule.TargetInstanceId,
                TargetSession = rule.TargetSessionKey ?? effectiveSessionKey,
                MessagePreview = "(中继失败)",
                Success = false,
                ErrorMessage = ex.Message
            });
            EventBus.Instance.Publish(new BridgeRelayFailedEvent(rule.RuleId, rule.Label, ex.Message));
        }
    }

    // ---- 辅助方法 ----

    private static string ExtractText(OcChatMessageEvent evt)
    {
        // OcRawMessage 的内容为字符串或 content blocks
        if (evt.Message is Protocol.OcRawMessage raw)
        {
            // Non-empty string content wins. Otherwise the content is read as a block array, and
            // the first non-empty text block is returned while later blocks are ignored. Any other
            // content type yields an empty array, so the chunk is used instead.
            if (raw.Content is string s && s.Length > 0) return s;
            foreach (var block in raw.Content as Protocol.OcContentBlock[] ?? [])
            {
                if (block.Type == Protocol.OcContentBlockType.Text && !string.IsNullOrEmpty(block.Text))
                    return block.Text;
            }
        }
        // 退回到 Chunk（流式增量）
        return evt.Chunk ?? "";
    }

    private static string ApplyTransform(BridgeRule rule, string text, string sourceInstanceId)
    {
        var result = text;

        // 截断（优先，避免后续变换处理过长文本）
        if (rule.Transform.HasFlag(MessageTransformFlags.TruncateLength) &&
            rule.MaxForwardLength > 0 && result.Length > rule.MaxForwardLength)
        {
            // With a limit of 100, a 150-character text keeps its first 100 characters plus the
            // notice. A limit of zero or less disables cutting. A cut can split a fence, leaving
            // that code block unmatched by folding.
            result = result[..rule.MaxForwardLength] + " …（内容已截断）";
        }

        // 去除 Markdown
        if (rule.Transform.HasFlag(MessageTransformFlags.StripMarkdown))
        {
            // "**bold**" becomes "bold", and "__x__" becomes "x". Since "." stops at newlines,
            // only markers on the same line are paired.
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\*{1,3}(.+?)\*{1,3}", "$1");
            result = System.Text.RegularExpressions.Regex.Replace(result, @"_{1,3}(.+?)_{1,3}", "$1");
            // Backticks are stripped before code folding, so only single backticks are matched
            // and the ``` fences stay intact when folding runs.
            result = System.Text.RegularExpressions.Regex.Replace(result, @"(?<!`)`([^`\n]+?)`(?!`)", "$1");
        }

        // 折叠代码块
        if (rule.Transform.HasFlag(MessageTransformFlags.CollapseCodeBlock))
        {
            // Each fence is paired with the nearest following fence, so a block spanning lines is
            // replaced by the placeholder as a whole.
            result = System.Text.RegularExpressions.Regex.Replace(
                result, @"```[\s\S]*?```", "[代码块已折叠]", System.Text.RegularExpressions.RegexOptions.Singleline);
        }

        // 前缀来源标签（最后应用，避免前缀被截断）
        if (rule.Transform.HasFlag(MessageTransformFlags.PrefixSourceLabel))
        {
            // The primary id gets a fixed label. Any other id uses the configured label of the
            // instance, or the raw id when the manager does not know it.
            var sourceLabel = sourceInstanceId == "primary" ? "主实例"
                : MultiOc.MultiOcManager.Instance.Get(sourceInstanceId)?.Config.Label ?? sourceInstanceId;
            result = $"[来自 {sourceLabel}] {result}";
        }

        return result;
    }

    /// <summary>
    /// Failures are logged and published here as well as successes, so BridgeRelayedEvent also
    /// carries entries whose Success is false.
    /// </summary>
    private void AppendLog(BridgeRelayLog entry)
    {
        _recentLogs.Enqueue(entry);

        // 超过上限时移除最旧条目
        while (_recentLogs.Count > MaxLogEntries)
            _recentLogs.TryDequeue(out _);

        EventBus.Instance.Publish(new BridgeRelayedEvent(entry));
    }

    // ---- Dispose ----
    public void Dispose()
    {
        // The flag makes a second Dispose a no-op. The actual teardown is the Stop call.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
