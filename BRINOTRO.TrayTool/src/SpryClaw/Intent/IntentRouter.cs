/*
 * Routes each new user chat message to a reply: Initialize subscribes to chat-message events, and
 * each "started" event pulls the newest user message from its session, checks size and a
 * per-session rate limit, then routes it on a background task. Routing first runs the message
 * through a priority-sorted rule list (prefix, regex, keyword or catch-all); built-in commands are
 * answered locally, and everything else goes through SemanticIntentClassifier and then either
 * ActionPlanExecutor or the CapabilityRegistry. Replies leave through the transport's chat.send
 * and chat.stream RPCs. The rule list sits behind a reader-writer lock and the rate-limit buckets
 * in a concurrent dictionary, both shared by all routing tasks. Initialize must run before events
 * arrive, because routing dereferences the registry it stores, and Shutdown undoes the
 * subscription, timer, rules and buckets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Adapters;
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;

namespace BRINOTRO.TrayTool.SpryClaw.Intent
{
    /// <summary>
    /// 意图路由器——将用户消息分类并分派到正确的能力适配器。
    ///
    /// 路由规则顺序（优先级从高到低）：
    ///   1. 内置命令（/help /status /reset /abort /sessions）
    ///   2. 技能命令（/skill）及 /history
    ///   3. 显式语音指令（/tts, /speak）
    ///   4. Web 操作（/web, /screenshot）
    ///   5. RPA 操作（/rpa）
    ///   6. 会话信任管理（/confirm, /cancel）
    ///   7. 关键词意图（状态查询、帮助、语音、Web、RPA）
    ///   8. 普通聊天（默认回退）
    ///
    /// 限流：每会话每秒消息数上限可配置（MaxMessagesPerSecondPerChannel）。
    /// </summary>
    public sealed class IntentRouter : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance once, thread-safely, on the first
        /// read of Instance. The router is still inert until Initialize runs.
        /// </summary>
        private static readonly Lazy<IntentRouter> _instance = new(() => new IntentRouter());
        /// <summary>
        /// Single shared router, reached through the Lazy above.
        /// </summary>
        public static IntentRouter Instance => _instance.Value;

        // ------------------------------------------------------------------ //
        // 规则表
        // ------------------------------------------------------------------ //
        private readonly List<IntentRule> _rules = new();
        /// <summary>
        /// Guards _rules. Concurrent routing tasks read under the read lock in Classify, while
        /// RegisterRule, BuildDefaultRules and Shutdown replace or clear the list under the write
        /// lock.
        /// </summary>
        private readonly ReaderWriterLockSlim _rulesLock = new();

        /// <summary>
        /// Placeholder config until Initialize. The message-size check, rate limit, adapter flags
        /// and action-plan switch all read from whatever instance is stored here.
        /// </summary>
        private SpryClawXConfig _cfg = new();
        /// <summary>
        /// Set only by Initialize. RouteAsync uses it with the null-forgiving operator, so routing
        /// assumes Initialize has already run.
        /// </summary>
        private CapabilityRegistry? _registry;
        /// <summary>
        /// -1 means no event subscription is held. Initialize and Shutdown both test this, so a
        /// repeated Initialize replaces the subscription instead of adding a second one.
        /// </summary>
        private int _eventSubToken = -1;

        // 限流：per-session 每秒计数器
        private readonly ConcurrentDictionary<string, RateLimitBucket> _rateLimits = new();

        // 限流桶过期时间（1 小时无活动则视为过期）
        private const long RateLimitBucketStaleMs = 3_600_000L;

        // 定期清理限流桶间隔（30 分钟）
        private const int RateLimitCleanupIntervalMs = 30 * 60 * 1000;

        // Timer 引用，用于周期清理过期限流桶，防止内存泄漏
        private System.Threading.Timer? _rateLimitCleanupTimer;

        /// <summary>
        /// Prefix passed to every log call from this router.
        /// </summary>
        private const string Tag = "[IntentRouter]";

        // ------------------------------------------------------------------ //
        // 初始化
        // ------------------------------------------------------------------ //
        public void Initialize(SpryClawXConfig cfg, CapabilityRegistry registry)
        {
            // Initialize may be called again with a new config. The rules rebuilt below then
            // follow the new adapter flags.
            _cfg = cfg;
            _registry = registry;

            // Must come after _cfg is assigned, because the voice, web and RPA keyword rules are
            // only added when the matching Enable flag in the new config is set. Any rules added
            // earlier through RegisterRule are discarded here.
            BuildDefaultRules();

            // 订阅 OC Event 广播
            if (_eventSubToken >= 0)
            {
                // Dropping the old subscription first keeps a second Initialize from routing every
                // event twice.
                EventBus.Instance.Unsubscribe(_eventSubToken);
                _eventSubToken = -1;
            }
            _eventSubToken = EventBus.Instance.Subscribe<OcChatMessageEvent>(OnChatMessageEventAsync);

            // 启动定期限流桶清理 Timer（30 分钟触发一次）
            _rateLimitCleanupTimer?.Dispose();
            // Due time and period are both 30 minutes, so the first sweep runs 30 minutes after
            // Initialize. A timer from an earlier Initialize is disposed just above.
            _rateLimitCleanupTimer = new System.Threading.Timer(
                _ => CleanupStaleRateLimitBuckets(),
                null,
                RateLimitCleanupIntervalMs,
                RateLimitCleanupIntervalMs);

            // registry.Count is only logged here, not used for routing.
            SpryLogger.Instance.Info(Tag,
                $"意图路由器已初始化。规则数={_rules.Count} 适配器数={registry.Count}");
        }

        /// <summary>
        /// Each step checks or resets its own state (token back to -1, timer to null), so running
        /// Shutdown twice repeats nothing harmful.
        /// </summary>
        public void Shutdown()
        {
            if (_eventSubToken >= 0)
            {
                EventBus.Instance.Unsubscribe(_eventSubToken);
                _eventSubToken = -1;
            }

            _rateLimitCleanupTimer?.Dispose();
            _rateLimitCleanupTimer = null;

            // The write lock waits for any Classify holding the read lock. Afterwards the list is
            // empty and Classify falls through to its plain Chat result.
            _rulesLock.EnterWriteLock();
            try { _rules.Clear(); }
            finally { _rulesLock.ExitWriteLock(); }

            // Forgets every session's counter, so rate limiting starts fresh after a later
            // Initialize.
            _rateLimits.Clear();

            SpryLogger.Instance.Info(Tag, "意图路由器已停止。");
        }

        // ------------------------------------------------------------------ //
        // 规则注册（允许外部扩展）
        // ------------------------------------------------------------------ //
        public void RegisterRule(IntentRule rule)
        {
            // Sorting after each add keeps Classify's first-match loop in priority order. For
            // example, a rule with Priority 15 lands between /cancel (14) and the status keywords
            // (20). A rule with Priority above 999 never wins, because default:chat matches
            // everything. List.Sort is not stable, so rules sharing a Priority may end up in any
            // order relative to each other.
            _rulesLock.EnterWriteLock();
            try
            {
                _rules.Add(rule);
                // 保证按优先级排序
                _rules.Sort((a, b) => a.Priority.CompareTo(b.Priority));
            }
            finally { _rulesLock.ExitWriteLock(); }
        }

        // ------------------------------------------------------------------ //
        // 限流桶清理（防止内存泄漏）
        // ------------------------------------------------------------------ //
        /// <summary>
        /// 清理超过 1 小时无活动的过期限流桶。
        /// 若不执行此清理，每个独特 sessionKey 创建一桶永不释放，
        /// 在大量匿名/一次性 session 场景下将导致内存泄漏。
        /// </summary>
        private void CleanupStaleRateLimitBuckets()
        {
            try
            {
                // Uses the same Unix-millisecond clock that RateLimitBucket stamps in TryConsume.
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Keys are gathered first and removed in a second pass, and the count of removed
                // keys feeds the log line.
                var staleKeys = new System.Collections.Generic.List<string>();

                foreach (var kv in _rateLimits)
                {
                    // A bucket is stale once more than 3,600,000 ms have passed since its last
                    // TryConsume. If a removed session sends again, GetOrAdd in CheckRateLimit
                    // creates a new bucket with a fresh window.
                    if (kv.Value.IsStale(nowMs, RateLimitBucketStaleMs))
                        staleKeys.Add(kv.Key);
                }

                foreach (var key in staleKeys)
                    _rateLimits.TryRemove(key, out _);

                if (staleKeys.Count > 0)
                    SpryLogger.Instance.Debug(Tag,
                        $"限流桶清理: 移除 {staleKeys.Count} 个过期桶，剩余 {_rateLimits.Count} 个。");
            }
            catch (Exception ex)
            {
                // Catching here keeps exceptions from escaping the timer callback onto the thread
                // pool.
                SpryLogger.Instance.Warn(Tag, "限流桶清理异常: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the built-in table in ascending Priority order. Because they are appended
        /// already sorted, no Sort call is needed here, unlike in RegisterRule.
        /// </summary>
        private void BuildDefaultRules()
        {
            _rulesLock.EnterWriteLock();
            try
            {
                // Replaces the whole list, including any rules added earlier through RegisterRule.
                _rules.Clear();

                // ---- 内置命令（优先级 1-5）------------------------------ //
                _rules.Add(new IntentRule { Name = "cmd:help",     Prefix = "/help",     Category = IntentCategory.BuiltinCommand, SkillOrCommandName = "help",     Priority = 1 });
                // Prefix rules test StartsWith, so "/status now" matches with Args "now".
                // "/statusx" also matches this rule.
                _rules.Add(new IntentRule { Name = "cmd:status",   Prefix = "/status",   Category = IntentCategory.BuiltinCommand, SkillOrCommandName = "status",   Priority = 2 });
                _rules.Add(new IntentRule { Name = "cmd:reset",    Prefix = "/reset",    Category = IntentCategory.BuiltinCommand, SkillOrCommandName = "reset",    Priority = 3 });
                _rules.Add(new IntentRule { Name = "cmd:abort",    Prefix = "/abort",    Category = IntentCategory.BuiltinCommand, SkillOrCommandName = "abort",    Priority = 4 });
                _rules.Add(new IntentRule { Name = "cmd:sessions", Prefix = "/sessions", Category = IntentCategory.BuiltinCommand, SkillOrCommandName = "sessions", Priority = 5 });

                // ---- 技能命令（优先级 6）-------------------------------- //
                _rules.Add(new IntentRule { Name = "cmd:skill",    Prefix = "/skill",    Category = IntentCategory.Skill,          SkillOrCommandName = null,       Priority = 6 });
                _rules.Add(new IntentRule { Name = "cmd:history",  Prefix = "/history",  Category = IntentCategory.BuiltinCommand, SkillOrCommandName = "history",  Priority = 7 });

                // ---- 语音合成指令（优先级 8-9）------------------------------ //
                _rules.Add(new IntentRule { Name = "cmd:tts",    Prefix = "/tts",    Category = IntentCategory.Voice, SkillOrCommandName = "tts", Priority = 8 });
                // /tts and /speak both carry the command name "tts", so adapters cannot tell the
                // two apart by name.
                _rules.Add(new IntentRule { Name = "cmd:speak",  Prefix = "/speak",  Category = IntentCategory.Voice, SkillOrCommandName = "tts", Priority = 9 });

                // ---- Web 操作指令（优先级 10-11）----------------------------- //
                _rules.Add(new IntentRule { Name = "cmd:web",       Prefix = "/web",        Category = IntentCategory.WebAction, SkillOrCommandName = "web", Priority = 10 });
                // Both web prefixes carry "web". For "/screenshot page", Args is "page" and the
                // raw text still holds the prefix.
                _rules.Add(new IntentRule { Name = "cmd:screenshot",Prefix = "/screenshot", Category = IntentCategory.WebAction, SkillOrCommandName = "web", Priority = 11 });

                // ---- RPA 指令（优先级 12）--------------------------------- //
                _rules.Add(new IntentRule { Name = "cmd:rpa", Prefix = "/rpa", Category = IntentCategory.Rpa, SkillOrCommandName = "rpa", Priority = 12 });

                // ---- 会话信任管理（优先级 13-14）-------------------------- //
                _rules.Add(new IntentRule { Name = "cmd:confirm", Prefix = "/confirm", Category = IntentCategory.BuiltinCommand, SkillOrCommandName = "confirm", Priority = 13 });
                // Both land in HandleBuiltinCommand's default branch and are passed on to the
                // registry.
                _rules.Add(new IntentRule { Name = "cmd:cancel",  Prefix = "/cancel",  Category = IntentCategory.BuiltinCommand, SkillOrCommandName = "cancel",  Priority = 14 });

                // ---- 系统状态查询意图（优先级 20）-------------------------- //
                _rules.Add(new IntentRule
                {
                    Name = "kw:status_query",
                    Keywords = new[] { "系统状态", "连接状态", "运行状态", "health check" },
                    Category = IntentCategory.StatusQuery,
                    Priority = 20
                });

                // ---- 帮助意图（优先级 30）------------------------------ //
                _rules.Add(new IntentRule
                {
                    Name = "kw:help_query",
                    Keywords = new[] { "怎么用", "帮助", "功能", "命令列表", "how to use" },
                    Category = IntentCategory.HelpQuery,
                    Priority = 30
                });

                // ---- 语音自然语言意图（优先级 40）--------------------------- //
                if (_cfg.EnableVoiceAdapter)
                {
                    // Keyword rules match any substring, so a message containing both "功能" and
                    // "朗读" is classified HelpQuery (priority 30) before this voice rule (40). When
                    // EnableVoiceAdapter is off, "朗读" alone falls through to Chat.
                    _rules.Add(new IntentRule
                    {
                        Name = "kw:voice_tts",
                        Keywords = new[] { "朗读", "语音播报", "念出来", "读一下", "speak aloud" },
                        Category = IntentCategory.Voice,
                        Priority = 40
                    });
                }

                // ---- Web 操作自然语言意图（优先级 41）----------------------- //
                if (_cfg.EnableWebAdapter)
                {
                    // "/screenshot" text is already taken by the prefix rule at priority 11. This
                    // rule catches the word anywhere else in a message.
                    _rules.Add(new IntentRule
                    {
                        Name = "kw:web_screenshot",
                        Keywords = new[] { "截图", "网页截图", "screenshot", "截屏" },
                        Category = IntentCategory.WebAction,
                        Priority = 41
                    });
                }

                // ---- RPA 自然语言意图（优先级 42）-------------------------- //
                if (_cfg.EnableRpaAdapter)
                {
                    // "rpa" is compared case-insensitively as a substring, so it also matches any
                    // longer word that contains those letters.
                    _rules.Add(new IntentRule
                    {
                        Name = "kw:rpa_action",
                        Keywords = new[] { "点击", "自动化操作", "rpa", "桌面操作", "模拟点击" },
                        Category = IntentCategory.Rpa,
                        Priority = 42
                    });
                }

                // ---- 默认回退：普通聊天（优先级 999）----------------------- //
                _rules.Add(new IntentRule { Name = "default:chat", Category = IntentCategory.Chat, Priority = 999 });
            }
            finally { _rulesLock.ExitWriteLock(); }
        }

        // ------------------------------------------------------------------ //
        // 路由核心
        // ------------------------------------------------------------------ //

        /// <summary>供外部代码（如 ActionPlanExecutor）调用规则引擎的意图预分类。</summary>
        public IntentResult Classify(string text)
        {
            // Null or blank input returns IntentResult.Unknown, not the Chat result returned at
            // the end of this method.
            if (string.IsNullOrWhiteSpace(text)) return IntentResult.Unknown;

            // Trimming lets " /help" still match its prefix rule.
            string trimmed = text.Trim();
            // The read lock is held for the whole scan, so the list cannot change mid-loop.
            // MatchRule touches no shared state.
            _rulesLock.EnterReadLock();
            try
            {
                foreach (var rule in _rules)
                {
                    if (MatchRule(rule, trimmed, out string? args))
                    {
                        // Every rule hit reports full confidence. Args comes from whichever
                        // condition MatchRule tested.
                        return new IntentResult
                        {
                            Category         = rule.Category,
                            CommandOrSkillName = rule.SkillOrCommandName,
                            Args             = args,
                            Confidence       = 1.0f,
                        };
                    }
                }
            }
            finally { _rulesLock.ExitReadLock(); }

            // Reached only when no rule matched, which with the default table means the list was
            // empty (before Initialize or after Shutdown).
            return new IntentResult { Category = IntentCategory.Chat, Confidence = 1.0f };
        }

        /// <summary>
        /// Only one condition is tested per rule, in the order Prefix, then Pattern, then Keywords.
        /// A rule that sets both Prefix and Keywords is judged by its Prefix alone.
        /// </summary>
        private static bool MatchRule(IntentRule rule, string text, out string? args)
        {
            args = null;

            if (rule.Prefix != null)
            {
                if (text.StartsWith(rule.Prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Args is the rest of the text after the prefix, trimmed: "/rpa click ok"
                    // gives "click ok". The comparison ignores case, so "/HELP" also matches.
                    args = text[rule.Prefix.Length..].Trim();
                    return true;
                }
                return false;
            }

            if (rule.Pattern != null)
            {
                var m = rule.Pattern.Match(text);
                if (m.Success)
                {
                    // With a capturing group, group 1 becomes Args, or an empty string if that
                    // group took no part in the match. Without one, the whole text is used.
                    args = m.Groups.Count > 1 ? m.Groups[1].Value : text;
                    return true;
                }
                return false;
            }

            if (rule.Keywords != null && rule.Keywords.Length > 0)
            {
                foreach (var kw in rule.Keywords)
                {
                    // Case-insensitive substring test. The first keyword found wins, and Args is
                    // the full text.
                    if (text.Contains(kw, StringComparison.OrdinalIgnoreCase))
                    {
                        args = text;
                        return true;
                    }
                }
                return false;
            }

            // 无匹配条件 = 总是匹配
            args = text;
            // A rule with no Prefix, no Pattern and no (or an empty) Keywords array matches
            // everything. default:chat depends on this.
            return true;
        }

        // ------------------------------------------------------------------ //
        // OC Event 入口：OcChatMessageEvent
        // ------------------------------------------------------------------ //
        private void OnChatMessageEventAsync(OcChatMessageEvent e)
        {
            // Only the "started" state is handled. Later states of the same message would
            // otherwise route it a second time. Replies go out through the primary transport, so
            // runs of added instances are left to their own gateway.
            if (e.State != "started" || e.SourceInstanceId != null) return; // 只处理消息开始事件

            // 取得会话
            var session = SessionManager.Instance.Get(e.SessionKey ?? "agent:main:main");
            // Unknown session keys are ignored silently.
            if (session == null) return;

            // 取最新一条 user 消息
            var window = session.GetContextWindow(1);
            // Only the newest context entry is inspected. An empty window means nothing to route.
            if (window.Count == 0) return;

            // Index from end: the last element of the window.
            var lastMsg = window[^1];
            // If the newest entry is not from the user, such as an assistant turn, the event is
            // not routed.
            if (lastMsg.Role != OcMessageRole.User) return;

            // Content that is not a plain string comes back empty and is dropped by the next
            // check.
            string text = ExtractText(lastMsg);
            if (string.IsNullOrWhiteSpace(text)) return;

            // 消息体大小检查
            if (text.Length > _cfg.MaxMessageBodyBytes)
            {
                // text.Length counts UTF-16 code units, so a 300-character message is compared as
                // 300 against MaxMessageBodyBytes.
                SpryLogger.Instance.Warn(Tag,
                    $"消息体超限（{text.Length} > {_cfg.MaxMessageBodyBytes} bytes），忽略。session={session.Key}");
                // Returning before CheckRateLimit means an oversized message uses none of the
                // session's per-second quota. The user gets no reply, only a log line.
                return;
            }

            // 限流检查
            if (!CheckRateLimit(session.Key))
            {
                // Rate-limited messages are dropped with only this warning. No reply is sent to
                // the user.
                SpryLogger.Instance.Warn(Tag, $"频道限流，消息被丢弃。session={session.Key}");
                return;
            }

            // 在独立任务中处理（不阻塞 RPC Reader 线程）
            _ = Task.Run(async () =>
            {
                // The task is discarded, so any exception from RouteAsync must be caught here or
                // it would go unobserved.
                try
                {
                    // ConfigureAwait(false) keeps the continuation on the pool instead of a
                    // captured context.
                    await RouteAsync(session, text, e.RunId).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    SpryLogger.Instance.Error(Tag, "路由处理异常 session=" + session.Key, ex);
                }
            });
        }

        /// <summary>
        /// Three stages: rule classification, then semantic classification for anything but
        /// built-ins, then either a multi-step plan or direct adapter execution. Every path ends in
        /// a chat.send or chat.stream reply, or a log line.
        /// </summary>
        private async Task RouteAsync(SprySession session, string text, string? runId)
        {
            // ---- 第一步：规则引擎预分类（零成本）--------------------------
            var ruleIntent = Classify(text);
            // Text is cut to 80 characters so long messages do not flood the debug log.
            SpryLogger.Instance.Debug(Tag,
                $"路由: session={session.Key} intent={ruleIntent.Category} cmd={ruleIntent.CommandOrSkillName ?? "-"} text={TruncateLog(text)}");

            // 内置命令无需 LLM 分类（命令已精确识别）
            if (ruleIntent.Category == IntentCategory.BuiltinCommand)
            {
                // The names "history", "confirm" and "cancel" hit the default branch of
                // HandleBuiltinCommand and get null. They go to the adapters, which answer /history
                // and say when none handles a command; with no chunk callback the answer goes once.
                string? reply = HandleBuiltinCommand(session, ruleIntent);
                // A non-null reply means the command was answered locally. Null passes the command
                // to the registry with no chunk callback, so the answer arrives whole through
                // HandleCapabilityResult.
                if (reply != null)
                    await SendReplyAsync(session.Key, reply).ConfigureAwait(false);
                else
                    await HandleCapabilityResult(session.Key, await _registry!.ExecuteAsync(new CapabilityRequest
                    {
                        Session = session, UserText = ruleIntent.Args ?? text, RawText = text,
                        Intent = ruleIntent, CancellationToken = CancellationToken.None,
                    }, null).ConfigureAwait(false)).ConfigureAwait(false);
                // Built-in commands never reach the semantic classifier or the action planner.
                return;
            }

            // ---- 第二步：LLM 语义分类（仅自然语言消息）--------------------
            // 结合规则引擎信号，将 Simple/Complex 判定结果复用，
            // 避免对每条消息都做 LLM 调用。
            SemanticIntentResult semanticResult;
            // Any classifier exception falls back to the rule result below, so routing continues.
            try
            {
                semanticResult = await SemanticIntentClassifier.Instance.ClassifyAsync(
                    text, ruleIntent, CancellationToken.None).ConfigureAwait(false);

                // Skips the log in the common case of a simple, rule-decided message.
                if (semanticResult.Complexity != SpryTaskComplexity.Simple ||
                    semanticResult.Method != "rule")
                {
                    SpryLogger.Instance.Debug(Tag,
                        $"语义分类: complexity={semanticResult.Complexity} steps={semanticResult.EstimatedSteps} " +
                        $"conf={semanticResult.Confidence:F2} method={semanticResult.Method} " +
                        $"fromCache={semanticResult.FromCache}");
                }
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Warn(Tag, "语义分类异常，回退规则结果: " + ex.Message);
                // The fallback is marked Simple, so the message skips ActionPlanExecutor and goes
                // straight to the registry with the rule intent.
                semanticResult = new SemanticIntentResult
                {
                    Intent     = ruleIntent,
                    Complexity = SpryTaskComplexity.Simple,
                    EstimatedSteps = 1,
                    Confidence = ruleIntent.Confidence,
                    Method     = "rule"
                };
            }

            // The semantic classifier may return a different intent than the rule engine did. From
            // here on, this one is used.
            var intent = semanticResult.Intent;

            // ---- 第三步：根据复杂度选择执行路径 --------------------------
            // 非 Simple 任务 → ActionPlanExecutor（多步异步执行）
            if (semanticResult.Complexity != SpryTaskComplexity.Simple && _cfg.EnableActionPlan)
            {
                // Taken only when the task is not Simple and EnableActionPlan is set. With the
                // flag off, complex tasks also go straight to the adapters.
                SpryLogger.Instance.Info(Tag,
                    $"多步执行路径: complexity={semanticResult.Complexity} steps={semanticResult.EstimatedSteps}");

                // The executor receives SendChunkAsync, so plan steps can stream partial output to
                // the gateway.
                var planResult = await ActionPlanExecutor.Instance.ExecuteAsync(
                    text, semanticResult, session, SendChunkAsync, CancellationToken.None).ConfigureAwait(false);

                // Any result other than NotHandled is final. NotHandled drops through to direct
                // routing below.
                if (planResult.Type != CapabilityResultType.NotHandled)
                {
                    await HandleCapabilityResult(session.Key, planResult).ConfigureAwait(false);
                    return;
                }

                // ActionPlan 不处理（如不可规划）→ 降级到直接路由
                SpryLogger.Instance.Debug(Tag,
                    "ActionPlanExecutor 返回 NotHandled，降级到直接路由。session=" + session.Key);
            }

            // Simple 或不启用 ActionPlan 的情况 → 直接路由到适配器
            var request = new CapabilityRequest
            {
                Session           = session,
                UserText          = intent.Args ?? text,
                RawText           = text,
                Intent            = intent,
                CancellationToken = CancellationToken.None,
            };

            // The method group converts to the delegate type, letting adapters stream through
            // chat.stream.
            StreamChunkCallback onChunk = SendChunkAsync;
            // The registry decides which adapter handles the request. Its result type drives the
            // reply in HandleCapabilityResult.
            var result = await _registry!.ExecuteAsync(request, onChunk).ConfigureAwait(false);

            await HandleCapabilityResult(session.Key, result).ConfigureAwait(false);
        }

        /// <summary>
        /// Turns a capability result into at most one chat.send reply. Result types not named in
        /// the switch send nothing and log nothing.
        /// </summary>
        private async Task HandleCapabilityResult(string sessionKey, CapabilityResult result)
        {
            switch (result.Type)
            {
                case CapabilityResultType.Success:
                    // A streaming success has already delivered its text through chat.stream, so
                    // nothing more is sent. An empty ResponseText also sends nothing.
                    if (!result.IsStreaming && !string.IsNullOrEmpty(result.ResponseText))
                    {
                        await SendReplyAsync(sessionKey, result.ResponseText).ConfigureAwait(false);
                    }
                    break;

                case CapabilityResultType.Error:
                {
                    // Falls back to a generic message when the adapter gave no user-facing error
                    // text.
                    string errText = result.ErrorMessage ?? "处理请求时发生错误，请稍后重试。";
                    await SendReplyAsync(sessionKey, "⚠️ " + errText).ConfigureAwait(false);
                    // The log prefers InternalDetail, which the user never sees, over the
                    // user-facing text.
                    SpryLogger.Instance.Warn(Tag,
                        $"能力执行失败: session={sessionKey} err={result.InternalDetail ?? errText}");
                    break;
                }

                case CapabilityResultType.NotHandled:
                    SpryLogger.Instance.Warn(Tag, "无适配器处理此请求: session=" + sessionKey);
                    // Unlike Aborted, NotHandled always tells the user that nothing could handle
                    // the request.
                    await SendReplyAsync(sessionKey, "⚠️ 当前暂无能力处理该请求。").ConfigureAwait(false);
                    break;

                case CapabilityResultType.Aborted:
                    // Aborted results send no reply, only a debug log.
                    SpryLogger.Instance.Debug(Tag, "请求已中止: session=" + sessionKey);
                    break;
            }
        }

        // ------------------------------------------------------------------ //
        // 内置命令
        // ------------------------------------------------------------------ //
        private string? HandleBuiltinCommand(SprySession session, IntentResult intent)
        {
            // Returns reply text for commands answered locally, or null to pass the command to the
            // capability registry.
            switch (intent.CommandOrSkillName)
            {
                case "help":
                    return BuildHelpMessage();

                case "status":
                    return BuildStatusMessage();

                case "reset":
                    // Clears the session's history and its rate-limit bucket, so the next message
                    // starts a new one-second window.
                    session.ClearHistory();
                    _rateLimits.TryRemove(session.Key, out _);
                    return "✅ 当前会话历史已清空。";

                case "abort":
                    // Fire-and-forget, so the acknowledgement returns at once. An RPC failure is
                    // only logged, and the user still sees the "requested" message.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var payload = new System.Text.Json.Nodes.JsonObject
                            {
                                ["sessionKey"] = session.Key
                            };
                            await Transport.OCWebSocketTransport.Instance
                                .CallAsync("chat.abort", payload)
                                .ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            SpryLogger.Instance.Warn(Tag,
                                "chat.abort RPC 失败: " + ex.Message);
                        }
                    });
                    // The text only confirms that the abort was requested, not that generation
                    // stopped.
                    return "🛑 已请求中止当前生成。";

                case "sessions":
                    return BuildSessionsMessage();

                default:
                    return null;
            }
        }

        /// <summary>
        /// Lists only the five core commands. /skill, /history, /tts, /web, /rpa, /confirm and
        /// /cancel are not shown.
        /// </summary>
        private static string BuildHelpMessage()
        {
            return
                "**SpryClawX 内置命令**\n\n" +
                "| 命令 | 说明 |\n" +
                "|------|------|\n" +
                "| /help | 显示此帮助 |\n" +
                "| /status | 查看系统连接状态 |\n" +
                "| /reset | 清空当前会话历史 |\n" +
                "| /abort | 中止当前正在生成的回复 |\n" +
                "| /sessions | 列出所有活跃会话 |\n\n" +
                "直接发送文本即可与 AI 对话。";
        }

        /// <summary>
        /// Builds the /status reply from three singletons read once each.
        /// </summary>
        private static string BuildStatusMessage()
        {
            var orch   = SpryClawXOrchestrator.Instance;
            // Any overall state other than Healthy is shown as degraded.
            var health = HealthMonitor.Instance.GetSnapshot();
            var sessions = SessionManager.Instance.GetAllSnapshots();

            // F0 rounds the latency to whole milliseconds, for example 12.6 shows as "13".
            return $"**SpryClawX 系统状态**\n\n" +
                   $"- 内核状态：`{orch.Status}`\n" +
                   $"- 活跃会话：{sessions.Count}\n" +
                   $"- 整体健康：{(health.Overall == ComponentHealth.Healthy ? "✅ 正常" : "⚠️ 降级")}\n" +
                   $"- OC 连接延迟：{health.AvgRpcLatencyMs:F0} ms";
        }

        /// <summary>
        /// Builds the /sessions reply, one line per session snapshot.
        /// </summary>
        private static string BuildSessionsMessage()
        {
            var sessions = SessionManager.Instance.GetAllSnapshots();
            // An empty snapshot list gets a fixed sentence instead of an empty table.
            if (sessions.Count == 0) return "当前没有活跃会话。";

            var sb = new System.Text.StringBuilder();
            // The embedded "\n" plus AppendLine's own line break leaves a blank line after the
            // heading.
            sb.AppendLine($"**活跃会话（共 {sessions.Count} 个）**\n");
            foreach (var s in sessions)
                sb.AppendLine($"- `{s.Key}` [{s.ChannelType}] {s.MessageCount} 条消息  状态: {s.StreamState}");
            return sb.ToString();
        }

        // ------------------------------------------------------------------ //
        // 回复（通过 chat.send RPC）
        // ------------------------------------------------------------------ //
        private static async Task SendReplyAsync(string sessionKey, string text)
        {
            // Failures are logged, not thrown, so callers such as HandleCapabilityResult always
            // complete.
            try
            {
                // Each call gets a new idempotency key (32 hex digits, "N" format), so every call
                // is sent as a distinct message.
                var payload = new System.Text.Json.Nodes.JsonObject
                {
                    ["sessionKey"]      = sessionKey,
                    ["message"]         = text,
                    ["idempotencyKey"]  = Guid.NewGuid().ToString("N"),
                };
                await Transport.OCWebSocketTransport.Instance
                    .CallAsync("chat.send", payload)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, "SendReply 失败 session=" + sessionKey, ex);
            }
        }

        /// <summary>流式分片回调：将每个 chunk 通过 chat.stream RPC 发回 OC Gateway。</summary>
        private static async Task SendChunkAsync(string sessionKey, string chunk, bool isFinal)
        {
            // Sends one streamed piece. "done" is true only on the chunk the caller marks as
            // final. Failures are logged and swallowed.
            try
            {
                var payload = new System.Text.Json.Nodes.JsonObject
                {
                    ["sessionKey"] = sessionKey,
                    ["chunk"]      = chunk,
                    ["done"]       = isFinal,
                };
                await Transport.OCWebSocketTransport.Instance
                    .CallAsync("chat.stream", payload)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, "SendChunk 失败 session=" + sessionKey, ex);
            }
        }

        // ------------------------------------------------------------------ //
        // 限流
        // ------------------------------------------------------------------ //
        private bool CheckRateLimit(string sessionKey)
        {
            // A value of zero or below turns the limit off entirely, and no bucket is created.
            int max = _cfg.MaxMessagesPerSecondPerChannel;
            if (max <= 0) return true; // 不限流

            // GetOrAdd may run the factory more than once under a race, but only one bucket is
            // stored and returned for each key.
            var bucket = _rateLimits.GetOrAdd(sessionKey, _ => new RateLimitBucket());
            return bucket.TryConsume(max);
        }

        /// <summary>简单限流桶（每秒窗口计数）。</summary>
        private sealed class RateLimitBucket
        {
            private readonly object _bucketLock = new();
            /// <summary>
            /// The first window starts when the bucket is created.
            /// </summary>
            private long _windowStart = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            private int  _count;
            // 最后访问时间（Unix ms），用于周期清理过期桶（无锁读）
            private long _lastAccessAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            /// <summary>
            /// Fixed one-second window. With max=3: calls at 0, 100 and 200 ms raise the count to 3
            /// and pass, the call at 300 ms is refused, and the call at 1000 ms resets the count to
            /// 1 and passes. Up to 2×max messages can pass within a short span that straddles a
            /// window boundary.
            /// </summary>
            public bool TryConsume(int maxPerSecond)
            {
                lock (_bucketLock)
                {
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // 始终更新最后访问时间（锁内写，锁外读）
                    _lastAccessAt = now;
                    if (now - _windowStart >= 1_000)
                    {
                        _windowStart = now;
                        _count       = 1;
                        return true;
                    }
                    if (_count < maxPerSecond)
                    {
                        _count++;
                        return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// 判断此桶是否已过期（超过 <paramref name="staleMs"/> 无访问）。
            /// 可在持锁或不持锁情况下调用，仅做只读时间戳比较。
            /// </summary>
            public bool IsStale(long nowMs, long staleMs)
            {
                // Interlocked.Read gives an untorn 64-bit read even in a 32-bit process, while the
                // write happens under _bucketLock.
                long last = Interlocked.Read(ref _lastAccessAt);
                // A strict comparison: a bucket idle for exactly 3,600,000 ms is not yet stale.
                return (nowMs - last) > staleMs;
            }
        }

        // ------------------------------------------------------------------ //
        // 工具
        // ------------------------------------------------------------------ //
        private static string ExtractText(OcRawMessage msg)
        {
            // Only string content yields text. Any other content type returns empty, and the
            // message is not routed.
            if (msg.Content is string s)
                return s;
            return string.Empty;
        }

        /// <summary>
        /// A 100-character text becomes its first 80 characters plus "…". Shorter text is returned
        /// unchanged.
        /// </summary>
        private static string TruncateLog(string text, int max = 80)
            => text.Length <= max ? text : text[..max] + "…";

        // ------------------------------------------------------------------ //
        // IDisposable
        // ------------------------------------------------------------------ //
        public void Dispose()
        {
            // The flag makes a second Dispose a no-op.
            if (_disposed) return;
            _disposed = true;
            // Shutdown takes the write lock, so it has to run before the lock is disposed.
            Shutdown();
            // After this, Classify and RegisterRule throw ObjectDisposedException when they try to
            // take the lock.
            _rulesLock.Dispose();
        }
        /// <summary>
        /// Set by the first Dispose call and checked at its start.
        /// </summary>
        private bool _disposed;
    }
}
