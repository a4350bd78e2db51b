using System;
using System.Text.Json;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 语音命令构造器
///
/// 职责：L1 直发路径的命令构建与发送。
///   - L1 命中 → BuildAndSend → 发 vc_command
///
/// 线程安全：无共享可变状态。BuildAndSend 每次调用新建 Payload。
/// </summary>
public sealed class VcCommandProcessor
{
    // ── 来源标签 ─────────────────────────────────────────────────────────

    private const string Tag = "[VcCmdProc]";

    // ── 依赖注入 ─────────────────────────────────────────────────────────

    private readonly IpcClient _ipc;

    // ── 构造函数 ─────────────────────────────────────────────────────────

    /// <summary>
    /// 构造命令构造器（纯 L1 直发版）。
    /// </summary>
    /// <param name="ipc">IpcClient 引用（用于发送 vc_command）</param>
    public VcCommandProcessor(IpcClient ipc)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
    }

    // ── L1 路径 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 根据 L1 规则匹配结果构造 VcCommandPayload 并发送到 Core。
    /// <para>
    /// 本方法为 L1 直发路径的命令构建入口，非 L1 匹配将被忽略。
    /// Payload 携带 CmdType + CmdName + Param + RuleId，来源标签 Source 固定为 "l1_rule"。
    /// 本方法只负责转发，不解析参数。
    /// </para>
    /// </summary>
    /// <param name="match">规则匹配结果</param>
    /// <param name="confidence">匹配置信度（0.0~1.0，透传至 Core 侧）</param>
    /// <param name="sessionId">当前 VC 会话 ID</param>
    public void BuildAndSend(VcRuleMatch match, float confidence, string sessionId = "")
    {
        // Only L1 matches are sent. Any other category is logged and dropped without sending.
        if (match.Category != VcMatchCategory.L1)
        {
            Logger.Warning($"{Tag} BuildAndSend 收到非 L1 匹配，已忽略（category={match.Category}）");
            return;
        }

        // param 字段直接从匹配结果透传
        var payload = new VcCommandPayload
        {
            CmdType    = match.CmdType,
            CmdName    = match.CmdName,
            Param      = match.Param,
            Source     = "l1_rule",
            Confidence = confidence,
            SessionId  = sessionId,
            RuleId     = match.RuleId,
            MsgId      = GenerateMsgId(),   // 每条命令独立生成 MsgId（参考 VcActionPlanEngine）
            Ts         = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        _ipc.Send("vc_command", payload);
        Logger.Debug(
            $"{Tag} ↑ vc_command type={payload.CmdType} name={payload.CmdName} " +
            $"param={payload.Param ?? "(null)"} conf={confidence:F2} msgId={payload.MsgId[..8]}…");
    }

    /// <summary>
    /// 生成 payload MsgId（vc- + 时间戳 hex + GUID，截取 24 字符）。
    /// 与 VcActionPlanEngine 生成 planId 同款语义，便于 Core 侧按 msgId 追踪。
    /// </summary>
    private static string GenerateMsgId()
    {
        // "vc-" plus the hex time (11 digits today) plus "-" takes 15 characters, leaving 9 GUID
        // digits. Uniqueness rests mostly on the millisecond time.
        return $"vc-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds():x}-{Guid.NewGuid():N}".Substring(0, 24);
    }
}
