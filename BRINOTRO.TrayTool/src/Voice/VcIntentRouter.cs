/*
 * Sends recognized speech text, with the recognizer's confidence, to one of four ends: a command
 * built and sent by VcCommandProcessor, a confirmation bubble over IPC whose answer comes back
 * through VcConfirmTracker, injection into the conversation as user_voice_input (L2), or a
 * discard. RouteAsync takes one snapshot of the volatile config and then tries, in order: the
 * enabled flag, empty text, the confidence threshold, synonym expansion, action plans, rule
 * classification, semantic classification and the L2 fallback. Reconfigure swaps the config, rule
 * engine and expander at run time. The bubble path waits until HandleConfirmResponse is called
 * with the bubble's msgId or ConfirmTimeoutSec runs out. FollowSettings ties the router to config
 * change events, and Dispose unties it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Voice.Tts;
using Logger = BRINOTRO.TrayTool.Utils.Logger;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>语音路由结果。</summary>
public sealed class VcRouteResult
{
    /// <summary>
    /// The direct rule path, the semantic path, a confirmed bubble and a dispatched action plan all
    /// give L1Command; only the action plan path leaves Match null.
    /// </summary>
    public VcRouteCategory Category          { get; init; }
    public float           Confidence        { get; init; }
    public VcRuleMatch?    Match             { get; init; }
    public bool            UsedSemantic      { get; init; }
    /// <summary>
    /// Set only by the semantic paths; the other paths leave it at 0.
    /// </summary>
    public int             SemanticLatencyMs { get; init; }
    public string          Text              { get; init; } = string.Empty;
    /// <summary>
    /// Only Discard fills this in; the reasons passed to FallToL2Async are logged but not stored in
    /// the result.
    /// </summary>
    public string          DiscardReason     { get; init; } = string.Empty;
}

/// <summary>
/// 语音意图路由器 —— L1 快反射 + L2 兜底分发中心。
///
/// RouteAsync()
///   ├── disabled         → L2Inject（直接注入）
///   ├── conf &lt; threshold → Discard
///   ├── SynonymExpand    → ExpandedText
///   ├── ActionPlan       → 复合意图命中则直接执行
///   ├── RuleEngine:
///   │      L1 + conf ≥ direct_threshold → 直接执行
///   │      L1 + conf ≥ confirm_threshold + ConfirmBubbleEnabled → 确认气泡
///   │      L1 其余情况 → L2Inject
///   │      L2Force → L2Inject
///   │      L3Tui → 预留，返回 L3Tui 结果
///   │      NoMatch → 语义分级 / L2Inject / Discard（根据 SemanticEnabled、L2FallbackEnabled）
///   └── 语义分级:
///         semantic_enabled=true  → VcSemanticClassifier.ClassifyAsync()
///           status=Success + combined conf ≥ direct_threshold → 直接执行
///           status=Success + combined conf ≥ confirm_threshold + bubble → 确认气泡
///           status≠Success / conf 不足 → L2Inject
///
/// TTS 反馈：
///   - 命令执行后，若 TtsFeedbackEnabled=true：TtsEngine≠none 时本地合成，
///     否则发送 vc_tts_request IPC 消息由 Render 播报确认短语
///
/// 线程安全：配置字段通过 volatile 引用读写；Reconfigure 可任意线程调用。
/// </summary>
public sealed class VcIntentRouter : IDisposable
{
    /// <summary>
    /// Also used as the prefix by Log, so every line this router writes starts with it.
    /// </summary>
    private const string Tag = "[VcRouter]";

    private readonly IpcClient                  _ipc;
    private readonly VcCommandProcessor         _processor;
    /// <summary>
    /// Reconfigure replaces these two objects whole and does not change them in place; RouteAsync
    /// reads them at the moment it uses them.
    /// </summary>
    private          VcRuleEngine               _ruleEngine;
    private          VcSynonymExpander          _expander;
    private readonly VcSemanticClassifier       _semantic;
    private readonly VcConfirmTracker           _confirmTracker;
    private readonly VcTtsService               _tts;
    private readonly VcActionPlanEngine         _actionPlan;
    private readonly VcPersonalityLoader        _personality;
    /// <summary>
    /// RouteAsync and the handlers it calls get the snapshot taken at its start; FallToL2Async and
    /// the public properties read this field again.
    /// </summary>
    private volatile VcRouterConfig             _config;
    private volatile bool                       _disposed;

    /// <summary>
    /// Written only with Interlocked.Increment and read with Interlocked.Read. Not every outcome is
    /// counted: empty text and the disposed check give a Discard without raising _totalDiscard, and
    /// L3Tui raises only _totalRouted.
    /// </summary>
    private long _totalRouted;
    private long _totalL1;
    private long _totalL2;
    private long _totalDiscard;
    private long _totalSemantic;
    private long _totalConfirm;

    /// <summary>
    /// A null ipc throws. A null config becomes the defaults, and a null gateway becomes a default
    /// GatewaySection for the semantic classifier.
    /// </summary>
    public VcIntentRouter(IpcClient ipc, VcRouterConfig config, GatewaySection? gateway = null)
    {
        _ipc       = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _config    = config ?? new VcRouterConfig();
        _processor = new VcCommandProcessor(ipc);
        _ruleEngine = VcRuleEngine.Build(_config);
        // When expansion is off, the Empty expander is stored, so SynonymCount reports its
        // EntryCount.
        _expander   = _config.SynonymExpansionEnabled
            ? VcSynonymExpander.Build(_config)
            : VcSynonymExpander.Empty;

        // 新增组件
        _semantic       = new VcSemanticClassifier(gateway ?? new GatewaySection(), _config);
        _confirmTracker = new VcConfirmTracker();
        _tts            = new VcTtsService(ipc, _config);
        // The action plan engine gets the expander built here; Reconfigure passes it only the new
        // config.
        _actionPlan     = new VcActionPlanEngine(_config, ipc, _expander);
        _personality    = new VcPersonalityLoader(ipc);

        Log($"初始化完成 · ruleSet={_config.ActiveRuleSet} · rules={_ruleEngine.RuleCount} " +
            $"· threshold={_config.ConfidenceThreshold:F2} · L2Fallback={_config.L2FallbackEnabled} " +
            $"· semantic={_config.SemanticEnabled} · synonyms={_expander.EntryCount} " +
            $"· confirm={_config.ConfirmBubbleEnabled} · tts={_config.TtsFeedbackEnabled} " +
            $"· actionPlan={_config.ActionPlanEnabled} · personality={_config.VoicePersonalityEnabled}");
    }

    // ── 公共属性 ──────────────────────────────────────────────────────────

    public bool            IsEnabled      => _config.Enabled;
    /// <summary>
    /// These properties read the live fields, so after Reconfigure they show the new values while a
    /// routing already running may still use the old snapshot.
    /// </summary>
    public string          ActiveRuleSet  => _config.ActiveRuleSet;
    public int             RuleCount      => _ruleEngine.RuleCount;
    public int             SynonymCount   => _expander.EntryCount;
    /// <summary>
    /// Counts bubbles that are still waiting for an answer or a timeout.
    /// </summary>
    public int             PendingConfirmCount => _confirmTracker.PendingCount;

    /// <summary>确认等待追踪器。</summary>
    public VcConfirmTracker ConfirmTracker => _confirmTracker;

    /// <summary>
    /// These counters only grow; nothing resets them.
    /// </summary>
    public long TotalRouted   => Interlocked.Read(ref _totalRouted);
    public long TotalL1       => Interlocked.Read(ref _totalL1);
    public long TotalL2       => Interlocked.Read(ref _totalL2);
    public long TotalDiscard  => Interlocked.Read(ref _totalDiscard);
    public long TotalSemantic => Interlocked.Read(ref _totalSemantic);
    public long TotalConfirm  => Interlocked.Read(ref _totalConfirm);

    // ── 核心路由 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 路由一条语音文本。
    /// 同步路径（L1/L2/Discard）立即返回；语义分级异步路径在 Task 完成后返回。
    /// </summary>
    public async Task<VcRouteResult> RouteAsync(
        string text,
        float  confidence,
        string sessionId = "",
        CancellationToken ct = default)
    {
        // A disposed router returns a Discard before anything is counted or logged.
        if (_disposed)
            return Discard(text, confidence, "router_disposed");

        // The whole routing works from this one config object, so a Reconfigure that happens
        // during a bubble wait does not change which thresholds apply.
        var cfg = _config;
        // When the router is disabled, the next branch sends the text to L2 before the empty-text
        // check, so blank text is injected too.
        Interlocked.Increment(ref _totalRouted);

        // 1. 路由器整体禁用 → 全走 L2
        if (!cfg.Enabled)
            return await FallToL2Async(text, confidence, sessionId, "router_disabled");

        // 2. 置信度过滤
        if (string.IsNullOrWhiteSpace(text))
            return Discard(text, confidence, "empty_text");

        // The check is strictly less than. With a threshold of 0.60, a confidence of 0.59 is
        // discarded and 0.60 goes on.
        if (confidence < cfg.ConfidenceThreshold)
        {
            Log($"丢弃：置信度 {confidence:F2} < 阈值 {cfg.ConfidenceThreshold:F2} · \"{Trunc(text, 30)}\"");
            Interlocked.Increment(ref _totalDiscard);
            PushStatePush(cfg, "discard");
            return Discard(text, confidence, "low_confidence");
        }

        // 3. 同义词扩展（L1 匹配前）
        var expanded = cfg.SynonymExpansionEnabled ? _expander.Expand(text) : text;
        // Logs only when Expand returns a different string instance. Matching below uses the
        // expanded text, but every result and every L2 injection carry the original text.
        if (!ReferenceEquals(expanded, text))
            Log($"同义词扩展 · \"{Trunc(text, 30)}\" → \"{Trunc(expanded, 30)}\"");

        // 3.5 ActionPlan 复合意图检测（优先于单动作匹配）
        if (cfg.ActionPlanEnabled)
        {
            // A non-null id means the plan engine has already sent the commands itself. This path
            // sends no TTS feedback and leaves Match null.
            var planMsgId = _actionPlan.MatchAndDispatch(expanded, text, sessionId);
            if (planMsgId != null)
            {
                Interlocked.Increment(ref _totalL1);
                PushStatePush(cfg, "l1_action_plan");
                return new VcRouteResult
                {
                    Category   = VcRouteCategory.L1Command,
                    Text       = text,
                    Confidence = confidence,
                };
            }
        }

        // 4. 规则分类（用扩展文本匹配）
        var match = _ruleEngine.Classify(expanded);

        // Only L1, L2Force and L3Tui are handled here; any other category falls through to the
        // semantic and fallback steps.
        if (match.Category == VcMatchCategory.L1)
            return await HandleL1MatchAsync(match, text, confidence, sessionId, cfg, ct);

        if (match.Category == VcMatchCategory.L2Force)
            return await FallToL2Async(text, confidence, sessionId, "l2_rule");

        // Nothing is sent over IPC, and no state push goes out for this branch.
        if (match.Category == VcMatchCategory.L3Tui)
        {
            // L3 预留：仅记录并返回 L3Tui 结果
            Log($"L3 预留 · \"{Trunc(text, 30)}\"");
            return new VcRouteResult { Category = VcRouteCategory.L3Tui, Text = text, Confidence = confidence };
        }

        // 5. 规则未命中 → 语义分级 / L2 兜底
        if (cfg.SemanticEnabled)
            return await HandleSemanticAsync(text, confidence, sessionId, cfg, ct);

        // SemanticEnabled is checked first, so with semantics on, a failed or weak classification
        // still goes to L2 even when L2FallbackEnabled is off.
        if (cfg.L2FallbackEnabled)
            return await FallToL2Async(text, confidence, sessionId, "l2_fallback");

        // L2 兜底关闭 → 丢弃
        Log($"无匹配且 L2 兜底已禁用，丢弃 · \"{Trunc(text, 30)}\"");
        // Only this discard and the low-confidence one raise the discard counter.
        Interlocked.Increment(ref _totalDiscard);
        return Discard(text, confidence, "no_match_fallback_off");
    }

    /// <summary>同步包装（兼容旧调用点）。</summary>
    public VcRouteResult Route(string text, float confidence, string sessionId = "")
    {
        // 触发异步路由，不等待其结果
        var task = RouteAsync(text, confidence, sessionId);
        // Routing that finished at once returns its real outcome, or rethrows its exception.
        // Routing still waiting (for a confirmation or the semantic classifier) is reported as
        // pending, and a later failure is logged.
        if (task.IsCompleted)
            return task.GetAwaiter().GetResult();
        // Only faults are observed. A pending routing that finishes normally later has its result
        // dropped, although its side effects (commands, L2 injection) still happen.
        _ = task.ContinueWith(t => Log($"路由异常：{t.Exception!.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
        // Reported as PendingConfirm for both a waiting bubble and a semantic classification still
        // in progress; the default CancellationToken means the wait can't be cancelled from here.
        return new VcRouteResult
        {
            Category   = VcRouteCategory.PendingConfirm,
            Text       = text,
            Confidence = confidence,
        };
    }

    /// <summary>将确认回应转交确认追踪器。</summary>
    public void HandleConfirmResponse(string origMsgId, string? action)
        => _confirmTracker.HandleResponse(origMsgId, action);

    /// <summary>配置热更新：重建规则引擎与同义词扩展器，并下发至各子组件。</summary>
    public void Reconfigure(VcRouterConfig newConfig, GatewaySection? gateway = null)
    {
        // Building the new engine and expander before any field is assigned means a throwing Build
        // leaves the old state in place.
        newConfig ??= new VcRouterConfig();   // a null section is the defaults, as in the constructor
        var ruleEngine = VcRuleEngine.Build(newConfig);
        var expander   = newConfig.SynonymExpansionEnabled
            ? VcSynonymExpander.Build(newConfig)
            : VcSynonymExpander.Empty;

        // The three fields are assigned one after another without a lock.
        _ruleEngine = ruleEngine;
        _expander   = expander;
        _config     = newConfig;

        // Without a gateway, the semantic classifier keeps both its old gateway and its old router
        // config, while TTS and the action plan get the new config.
        if (gateway != null)
            _semantic.Reconfigure(gateway, newConfig);
        _tts.Reconfigure(newConfig);
        _actionPlan.Reconfigure(newConfig);

        Log($"配置热更新 · ruleSet={newConfig.ActiveRuleSet} · rules={ruleEngine.RuleCount} " +
            $"· synonyms={expander.EntryCount} · threshold={newConfig.ConfidenceThreshold:F2} " +
            $"· ttsEngine={newConfig.TtsEngine} · actionPlan={newConfig.ActionPlanEnabled}");
    }

    /// <summary>
    /// The running router (the tray's, AppState.VcRouter) follows settings: a tray config change and a tts_config.json
    /// reload (its TTS engine reads the speaker and keys from there) reconfigure it. Dispose stops it.
    /// </summary>
    public void FollowSettings()
    {
        // Each call adds another handler, so two calls make one change reconfigure twice; Dispose
        // removes one handler from each event.
        ConfigurationManager.Instance.ConfigChanged += OnSettingsChanged;
        TtsConfigStore.Instance.ConfigReloaded += OnTtsConfigReloaded;
    }

    /// <summary>
    /// cfg.VcRouter may be null; Reconfigure then applies the defaults.
    /// </summary>
    private void OnSettingsChanged(TrayConfig cfg) => Reconfigure(cfg.VcRouter, cfg.Gateway);
    /// <summary>
    /// The reloaded TTS config itself is ignored. The current tray config is applied again so that
    /// _tts.Reconfigure runs and the engine rereads its settings.
    /// </summary>
    private void OnTtsConfigReloaded(object? sender, TtsConfig _) => OnSettingsChanged(ConfigurationManager.Instance.Current);

    // ── L1 命中矩阵 ────────────────────────────────────────────────

    /// <summary>
    /// L1 规则命中后的分支：
    ///   conf ≥ direct_threshold  → 直接执行
    ///   conf ≥ confirm_threshold + ConfirmBubbleEnabled → 确认气泡
    ///   其余情况（含气泡关闭）    → L2 注入降级
    /// </summary>
    private async Task<VcRouteResult> HandleL1MatchAsync(
        VcRuleMatch match, string text, float confidence,
        string sessionId, VcRouterConfig cfg, CancellationToken ct)
    {
        // L1 uses the same direct threshold as the semantic path. With direct 0.85 and confirm
        // 0.60: a confidence of 0.90 runs the command, 0.70 with bubbles on shows a bubble, 0.70
        // with bubbles off goes to L2, and 0.50 goes to L2.
        if (confidence >= cfg.SemanticDirectThreshold)
        {
            // conf ≥ direct_threshold → 直接执行
            Interlocked.Increment(ref _totalL1);
            Log($"L1 直接执行 · rule={match.RuleId} · cmd={match.CmdType}/{match.CmdName} · conf={confidence:F2}");
            // The command is sent before the TTS feedback and the state push.
            _processor.BuildAndSend(match, confidence, sessionId);
            SendTtsFeedback(cfg, match.CmdType, match.CmdName);
            PushStatePush(cfg, "l1");
            return new VcRouteResult
            {
                Category   = VcRouteCategory.L1Command,
                Text       = text,
                Confidence = confidence,
                Match      = match,
            };
        }

        if (confidence >= cfg.ConfirmThreshold && cfg.ConfirmBubbleEnabled)
        {
            // confirm_threshold ≤ conf < direct_threshold + 确认气泡开启 → 显示气泡
            return await HandleConfirmBubbleAsync(match, text, confidence, sessionId, cfg, ct);
        }

        // conf < confirm_threshold 或气泡关闭 → 降级 L2
        Log($"L1 命中但置信度不足（{confidence:F2} < {cfg.ConfirmThreshold:F2}），降级 L2 · rule={match.RuleId}");
        // The same message is logged when the bubble is off, even if the confidence is above the
        // confirm threshold.
        return await FallToL2Async(text, confidence, sessionId, "l1_low_confidence");
    }

    // ── 语义分级 ────────────────────────────────────────────────

    /// <summary>
    /// NoMatch 后的语义分类。
    ///   status=Success + combined conf ≥ direct → 直接执行
    ///   status=Success + combined conf ≥ confirm + bubble → 确认气泡
    ///   status≠Success / conf 不足 → L2Inject
    /// </summary>
    private async Task<VcRouteResult> HandleSemanticAsync(
        string text, float confidence, string sessionId,
        VcRouterConfig cfg, CancellationToken ct)
    {
        // Counted before the call, whatever the outcome.
        Interlocked.Increment(ref _totalSemantic);
        Log($"Phase 2 语义分类 · conf={confidence:F2} · \"{Trunc(text, 30)}\"");

        // This await is not inside a try, so any exception it throws leaves RouteAsync unhandled
        // here.
        var semResult = await _semantic.ClassifyAsync(text, ct);

        if (semResult.Status != VcSemanticStatus.Success)
        {
            Log($"Phase 2 失败（{semResult.Status}），降级 L2");
            return await FallToL2Async(text, confidence, sessionId, "semantic_failed");
        }

        // combined = semantic_conf × router_conf
        var combined = semResult.Confidence * confidence;
        // combined is the product of two confidences. A semantic confidence of 0.90 and a
        // recognizer confidence of 0.80 give 0.72; with direct 0.85 and confirm 0.60 that shows a
        // bubble.
        Log($"Phase 2 成功 · intent={semResult.CmdType}/{semResult.CmdName} " +
            $"· semConf={semResult.Confidence:F2} · combined={combined:F2} · latency={semResult.LatencyMs}ms");

        // The classifier's answer is wrapped as an L1 rule hit, so the processor, the bubble and
        // the TTS code handle it like any rule match. Keyword holds the raw utterance.
        var semanticMatch = new VcRuleMatch
        {
            Category = VcMatchCategory.L1,
            RuleId   = "semantic_phase2",
            CmdType  = semResult.CmdType,
            CmdName  = semResult.CmdName,
            Param    = semResult.Param,
            Keyword  = text,
            Priority = 50,   // 语义分类固定优先级
        };

        if (combined >= cfg.SemanticDirectThreshold)
        {
            // combined ≥ direct_threshold → 直接执行
            Interlocked.Increment(ref _totalL1);
            // The processor gets the combined confidence, not the recognizer's.
            _processor.BuildAndSend(semanticMatch, combined, sessionId);
            SendTtsFeedback(cfg, semResult.CmdType, semResult.CmdName);
            PushStatePush(cfg, "l1_semantic");
            return new VcRouteResult
            {
                Category        = VcRouteCategory.L1Command,
                Text            = text,
                Confidence      = combined,
                Match           = semanticMatch,
                UsedSemantic    = true,
                SemanticLatencyMs = semResult.LatencyMs,
            };
        }

        // Below this point, L2 gets the raw recognizer confidence, not the combined value.
        if (combined >= cfg.ConfirmThreshold && cfg.ConfirmBubbleEnabled)
        {
            // confirm_threshold ≤ combined < direct_threshold + 确认气泡 → 显示气泡
            return await HandleConfirmBubbleAsync(
                semanticMatch, text, combined, sessionId, cfg, ct,
                usedSemantic: true, semResult.LatencyMs);
        }

        // conf < confirm_threshold → 降级 L2
        return await FallToL2Async(text, confidence, sessionId, "semantic_low_confidence");
    }

    // ── 确认气泡辅助方法 ─────────────────────────────────────────────────

    private async Task<VcRouteResult> HandleConfirmBubbleAsync(
        VcRuleMatch match, string text, float confidence, string sessionId,
        VcRouterConfig cfg, CancellationToken ct,
        bool usedSemantic = false, int extraLatency = 0)
    {
        // Counted when the bubble is shown, whatever the answer.
        Interlocked.Increment(ref _totalConfirm);
        var msgId = GenerateMsgId();

        var cmdSummary = BuildCmdSummary(match);
        // Short keeps the first 12 characters of the id, which is the prefix and the start of its
        // timestamp.
        Log($"显示确认气泡 · msgId={Short(msgId)} · cmd={match.CmdType}/{match.CmdName} · conf={confidence:F2}");

        // The payload's MsgId is the key the reply must send back to HandleConfirmResponse;
        // TimeoutSec is the same value that starts the tracker's timer below.
        _ipc.Send("vc_confirm_request", new VcConfirmRequestPayload
        {
            CmdSummary = cmdSummary,
            CmdType    = match.CmdType,
            CmdName    = match.CmdName,
            Param      = match.Param,
            Confidence = confidence,
            TimeoutSec = cfg.ConfirmTimeoutSec,
            MsgId      = msgId,
            SessionId  = sessionId,
        });

        VcConfirmAction action;
        try
        {
            // The tracker's task ends with Confirm or Cancel from a reply, or with Timeout when
            // the timer fires or the reply's action is not "confirm" or "cancel".
            var waitTask = _confirmTracker.RegisterAsync(
                msgId, match.CmdType, match.CmdName, match.Param,
                confidence, sessionId, cfg.ConfirmTimeoutSec);

            // 等待确认结果（调用者的 CancellationToken 可取消等待）
            action = await waitTask.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // This is reached when the caller's token cancels the wait or when the tracker is
            // disposed and cancels its tasks. After a caller cancel, the tracker entry stays until
            // a reply or the timeout removes it.
            return Discard(text, confidence, "confirm_cancelled");
        }

        // default takes Timeout and any other value.
        switch (action)
        {
            case VcConfirmAction.Confirm:
                Log($"用户确认 · msgId={Short(msgId)} → 执行 {match.CmdType}/{match.CmdName}");
                Interlocked.Increment(ref _totalL1);
                _processor.BuildAndSend(match, confidence, sessionId);
                SendTtsFeedback(cfg, match.CmdType, match.CmdName);
                PushStatePush(cfg, "l1_confirmed");
                return new VcRouteResult
                {
                    Category          = VcRouteCategory.L1Command,
                    Text              = text,
                    Confidence        = confidence,
                    Match             = match,
                    UsedSemantic      = usedSemantic,
                    SemanticLatencyMs = extraLatency,
                };

            case VcConfirmAction.Cancel:
                Log($"用户取消 · msgId={Short(msgId)} → 降级 L2");
                // A user's cancel does not discard the utterance; it is still injected into L2.
                return await FallToL2Async(text, confidence, sessionId, "confirm_cancelled");

            default: // Timeout
                Log($"确认超时 · msgId={Short(msgId)} → 降级 L2");
                return await FallToL2Async(text, confidence, sessionId, "confirm_timeout");
        }
    }

    // ── TTS 反馈 ────────────────────────────────────────────────────────

    private void SendTtsFeedback(VcRouterConfig cfg, string cmdType, string cmdName)
    {
        // The IPC connection is required even when synthesis is local.
        if (!cfg.TtsFeedbackEnabled) return;
        if (_ipc.State != IpcConnectionState.Connected) return;

        var phrase  = ResolveTtsPhrase(cfg, cmdType, cmdName);
        // A command with no configured and no default phrase gets no spoken feedback.
        if (string.IsNullOrWhiteSpace(phrase)) return;

        // 人格化 — 合成前查 StyleMap / 追加 suffix
        string style      = "confirm";
        string finalPhrase = phrase;
        // Without a personality, the style stays "confirm" and the phrase is unchanged.
        if (cfg.VoicePersonalityEnabled)
        {
            var profile = _personality.Resolve(cfg.ActivePersonality);
            style       = profile.ResolveStyle(cmdType, cmdName);
            finalPhrase = profile.ApplySuffix(phrase);
        }

        // The comparison is exact and case-sensitive, so only "none" hands speech to Render.
        if (cfg.TtsEngine != "none")
        {
            // 在 Core 进程内本地合成
            _tts.SpeakAsync(finalPhrase, style);
        }
        else
        {
            // 委托 Render 合成
            _ipc.Send("vc_tts_request", new VcTtsRequestPayload
            {
                Text  = finalPhrase,
                Style = style,
            });
        }
    }

    /// <summary>
    /// The key has the form "emotion:happy". A configured phrase wins only when it is not blank; a
    /// blank entry falls back to the default table.
    /// </summary>
    private static string ResolveTtsPhrase(VcRouterConfig cfg, string cmdType, string cmdName)
    {
        var key = $"{cmdType}:{cmdName}";
        if (cfg.TtsPhrases?.TryGetValue(key, out var phrase) == true && !string.IsNullOrWhiteSpace(phrase))
            return phrase;
        return DefaultTtsPhrases.TryGetValue(key, out var d) ? d : string.Empty;
    }

    /// <summary>
    /// Keys must match cmdType:cmdName exactly; a command type not listed here, and not in the
    /// config, gets no phrase.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultTtsPhrases = new()
    {
        ["emotion:happy"]      = "好的，让我开心一下",
        ["emotion:sad"]        = "嗯，有点难过",
        ["emotion:angry"]      = "好，生气了",
        ["emotion:think"]      = "让我想一想",
        ["emotion:surprise"]   = "哇，好惊讶",
        ["emotion:neutral"]    = "好的，放松一下",
        ["emotion:react"]      = "注意，我来了",
        ["action:walk"]        = "好的，我过来",
        ["action:sit"]         = "好的，我坐下",
        ["action:stand"]       = "好的，我站起来",
        ["action:wave"]        = "打个招呼",
        ["action:nod"]         = "嗯嗯，知道了",
        ["action:shake_head"]  = "不不不",
        ["property:volume"]    = "好的",
        ["property:visibility"]= "好的",
        ["property:opacity"]   = "好的",
    };

    // ── L2 兜底 ──────────────────────────────────────────────────────────

    private async Task<VcRouteResult> FallToL2Async(
        string text, float confidence, string sessionId, string reason)
    {
        // Every reason counts here, including a disabled router, a bubble cancel and a timeout.
        Interlocked.Increment(ref _totalL2);
        Log($"L2 注入 ({reason}) · conf={confidence:F2} · \"{Trunc(text, 30)}\"");

        // Sent without checking the connection state, unlike the state push and TTS. The language
        // is always zh-CN, and the msgId comes from the voice session manager, not GenerateMsgId.
        _ipc.Send("user_voice_input", new UserVoiceInputPayload
        {
            SessionId  = sessionId,
            Text       = text,
            IsFinal    = true,
            Confidence = confidence,
            Language   = "zh-CN",
            SttEngine  = "vc_router",
            MsgId      = VoiceSessionManager.Instance.NextMsgId(),
            Ts         = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });

        // Reads the live _config rather than the routing's snapshot.
        PushStatePush(_config, "l2");
        // Nothing is awaited before this, so the returned task is already complete and the sync
        // Route wrapper returns the real L2 result.
        return await Task.FromResult(new VcRouteResult
        {
            Category   = VcRouteCategory.L2Inject,
            Text       = text,
            Confidence = confidence,
        });
    }

    /// <summary>
    /// Changes no counters and sends nothing; each caller does its own counting.
    /// </summary>
    private static VcRouteResult Discard(string text, float confidence, string reason) =>
        new()
        {
            Category      = VcRouteCategory.Discard,
            Text          = text,
            Confidence    = confidence,
            DiscardReason = reason,
        };

    // ── vc_state_push IPC ─────────────────────────────────────────────────

    private void PushStatePush(VcRouterConfig cfg, string lastResult)
    {
        // State pushes are dropped when disconnected, not queued.
        if (_ipc.State != IpcConnectionState.Connected) return;

        // RuleCount reads the live rule engine, which after a Reconfigure may not match cfg.
        _ipc.Send("vc_state_push", new VcStatePushPayload
        {
            VcRouterEnabled = cfg.Enabled,
            ActiveRuleSet   = cfg.ActiveRuleSet,
            LastRouteResult = lastResult,
            RuleCount       = _ruleEngine.RuleCount,
            Ts              = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
    }

    // ── 辅助方法 ──────────────────────────────────────────────────────────

    /// <summary>将命令转换为人类可读的确认摘要（将显示在确认气泡上）。</summary>
    private static string BuildCmdSummary(VcRuleMatch match) => match.CmdType switch
    {
        "emotion"  => $"让我{CmdNameToChinese(match.CmdType, match.CmdName)}",
        "action"   => $"执行动作：{CmdNameToChinese(match.CmdType, match.CmdName)}",
        "property" => $"调整{CmdNameToChinese(match.CmdType, match.CmdName)}",
        _          => $"{match.CmdType}/{match.CmdName}",
    };

    /// <summary>将 cmd_type+cmd_name 转为中文语义词（用于气泡摘要）。</summary>
    private static string CmdNameToChinese(string cmdType, string cmdName) => cmdType switch
    {
        "emotion" => cmdName switch
        {
            "happy"    => "开心",   "sad"      => "难过",
            "angry"    => "生气",   "think"    => "思考",
            "surprise" => "惊讶",   "neutral"  => "放松",
            "react"    => "警惕",   _          => cmdName,
        },
        "action" => cmdName switch
        {
            "walk"       => "过来",    "sit"        => "坐下",
            "stand"      => "站起",    "wave"       => "挥手",
            "nod"        => "点头",    "shake_head" => "摇头",
            _            => cmdName,
        },
        "property" => cmdName switch
        {
            "volume"     => "音量",
            "visibility" => "显示",
            "opacity"    => "透明度",
            _            => cmdName,
        },
        _ => cmdName,
    };

    /// <summary>
    /// Builds an id for bubble requests and the tracker key.
    /// </summary>
    private static string GenerateMsgId()
    {
        var ts   = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var rand = Guid.NewGuid().ToString("N");
        // The id is cut to 24 characters: "vc-", the hex timestamp and a dash, and the rest from
        // the GUID. With an 11-digit hex timestamp, 15 characters come first and 9 GUID hex digits
        // follow.
        return $"vc-{ts:x}-{rand}"[..24];
    }

    /// <summary>
    /// Reads each value separately, so the counts are not one consistent snapshot while routing is
    /// running.
    /// </summary>
    public string GetDiagnosticReport() =>
        $"[VcRouter] enabled={IsEnabled} ruleSet={ActiveRuleSet} rules={RuleCount} " +
        $"synonyms={SynonymCount} pendingConfirm={PendingConfirmCount} " +
        $"total={TotalRouted} L1={TotalL1} L2={TotalL2} discard={TotalDiscard} " +
        $"semantic={TotalSemantic} confirm={TotalConfirm}";

    /// <summary>
    /// The flag is set first so new RouteAsync calls return a discard. Disposing the tracker
    /// cancels waiting bubbles, and their routings end as confirm_cancelled discards.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        ConfigurationManager.Instance.ConfigChanged -= OnSettingsChanged;
        TtsConfigStore.Instance.ConfigReloaded -= OnTtsConfigReloaded;
        _semantic.Dispose();
        _confirmTracker.Dispose();
        _tts.Dispose();
        Log("已释放");
    }

    /// <summary>
    /// Every router message is written at Info level under the method name Log.
    /// </summary>
    private void Log(string msg) => Logger.Info($"{Tag} {msg}", nameof(Log));

    /// <summary>
    /// A 35-character string becomes its first 30 characters plus "…".
    /// </summary>
    private static string Trunc(string s, int max = 30) =>
        s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// Null gives an empty string; strings of 12 characters or fewer are returned unchanged.
    /// </summary>
    private static string Short(string? s) => s?.Length > 12 ? s[..12] : s ?? string.Empty;
}
