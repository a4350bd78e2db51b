using System;
using System.Collections.Generic;
using System.Linq;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// VC ActionPlan 闭环引擎
///
/// 职责：持有 ActionPlanTemplate[] 并对每条语音触发文本做包含匹配，
///       命中后通过 IpcClient.Send&lt;VcActionPlanPayload&gt;("vc_action_plan") 发送到 Core，
///       由 Core 侧执行分步序列。
///
/// 线程安全：
///   _config / _plans 为 volatile 引用，Reconfigure 原子替换，MatchAndDispatch 读取快照。
/// </summary>
public sealed class VcActionPlanEngine
{
    // ── 来源标签 ────────────────────────────────────────────────────────

    private const string Tag = "[VcActionPlan]";

    // ── 依赖注入 ─────────────────────────────────────────────────────────

    private volatile VcRouterConfig _config;
    private readonly IpcClient _ipc;
    private readonly VcSynonymExpander _expander;

    // ── 状态 ─────────────────────────────────────────────────────────────

    private volatile IReadOnlyList<ActionPlanTemplate> _plans   = Array.Empty<ActionPlanTemplate>();

    /// <summary>
    /// 构造 ActionPlan 引擎。
    /// </summary>
    /// <param name="config">当前 VC 路由配置快照（用于读取 ActionPlanStepIntervalMs / TimeoutSec）</param>
    /// <param name="ipc">IpcClient 引用（用于发送 vc_action_plan）</param>
    /// <param name="expander">同义词扩展器</param>
    public VcActionPlanEngine(
        VcRouterConfig config,
        IpcClient      ipc,
        VcSynonymExpander expander)
    {
        _config   = config    ?? throw new ArgumentNullException(nameof(config));
        _ipc      = ipc       ?? throw new ArgumentNullException(nameof(ipc));
        _expander = expander  ?? throw new ArgumentNullException(nameof(expander));

        RebuildIndex(config);
    }

    // ── 公共 API ─────────────────────────────────────────────────────────

    /// <summary>
    /// 配置热重载：原子切换配置 + 重建 ActionPlanTemplate 索引。
    /// </summary>
    /// <param name="config">新路由配置</param>
    public void Reconfigure(VcRouterConfig config)
    {
        _config = config;
        RebuildIndex(config);
    }

    /// <summary>
    /// 对用户语音文本做 ActionPlan 匹配，命中后发送 vc_action_plan 并返回命中的模板。
    /// 未命中返回 null，调用方应继续走 L1 路由。
    ///
    /// <para>
    /// text 为已扩展、用于匹配的文本；Payload.TriggerText 保留原始 ASR 文本
    /// （用于日志追溯用户原句），因此单独保留 originalText 形参。
    /// </para>
    /// </summary>
    /// <param name="text">用于匹配的文本</param>
    /// <param name="originalText">ASR 原始转写文本（用于 Payload.TriggerText 审计）</param>
    /// <param name="sessionId">当前 VC 会话 ID</param>
    public ActionPlanTemplate? MatchAndDispatch(string text, string originalText, string sessionId)
    {
        // Reads the volatile fields once each, so a Reconfigure during matching cannot mix old and
        // new config.
        var cfg = _config; // 快照
        if (!cfg.ActionPlanEnabled) return null;

        var plans = _plans;
        if (plans.Count == 0) return null;

        // Trimming and lowercasing must match what IsTriggered does to each trigger.
        var normalized = text.Trim().ToLowerInvariant();

        // Plans are ordered by descending Priority, and the first hit wins. The ordering is
        // stable, so plans with equal priority keep their config order.
        foreach (var plan in plans)
        {
            if (!plan.Enabled) continue;

            if (IsTriggered(normalized, plan.Triggers))
            {
                // 生成唯一 planId（时间戳 + GUID，截取 36 字符）
                var planId = $"ap-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds():x}-{Guid.NewGuid():N}"
                              .Substring(0, 36);

                var payload = BuildPayload(plan, cfg, originalText, planId);
                Logger.Info($"{Tag} ActionPlan 命中 id={plan.Id} name={plan.Name} steps={plan.Steps.Count}");

                _ipc.Send("vc_action_plan", payload);
                return plan;
            }
        }
        return null;
    }

    // ── 私有辅助 ─────────────────────────────────────────────────────────

    /// <summary>triggers[] 中任一元素是规范化文本的子串即视为匹配（前缀/包含皆可）。</summary>
    private static bool IsTriggered(string normalizedText, string[] triggers)
    {
        foreach (var t in triggers)
        {
            if (string.IsNullOrWhiteSpace(t)) continue;
            // This is a plain ordinal substring test, so a short trigger matches any text that
            // contains it.
            if (normalizedText.Contains(t.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static VcActionPlanPayload BuildPayload(
        ActionPlanTemplate plan,
        VcRouterConfig     cfg,
        string             triggerText,
        string             msgId)
    {
        var stepPayloads = plan.Steps.Select(s => new ActionPlanStepPayload
        {
            CmdType   = s.CmdType,
            CmdName   = s.CmdName,
            Param     = s.Param,
            DelayMs   = s.DelayMs,
            Intensity = s.Intensity,
        }).ToList();

        return new VcActionPlanPayload
        {
            PlanId         = plan.Id,
            PlanName       = plan.Name,
            Steps          = stepPayloads,
            StepIntervalMs = cfg.ActionPlanStepIntervalMs,
            TimeoutSec     = cfg.ActionPlanTimeoutSec,
            DonePhrase     = plan.DonePhrase,
            TriggerText    = triggerText,
            MsgId          = msgId,
        };
    }

    /// <summary>
    /// 从 config.CustomActionPlans 加载 ActionPlanTemplate。
    /// 只保留 Enabled=true 且有步骤的条目，Priority 高者优先匹配。
    /// </summary>
    private void RebuildIndex(VcRouterConfig config)
    {
        // A null list counts as empty, and plans whose Steps are null or empty are dropped here.
        // MatchAndDispatch therefore never sends a plan without steps.
        var plans = (config.CustomActionPlans ?? new())
            .Where(p => p.Enabled && (p.Steps?.Count > 0))
            .OrderByDescending(p => p.Priority)
            .ToList();

        // The whole list is replaced in one reference write, and readers keep the list they
        // already read.
        _plans = plans;
        Logger.Debug($"{Tag} 加载 {plans.Count} 个 ActionPlan（已启用）");
    }
}
