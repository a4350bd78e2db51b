/*
 * Decides whether a parsed CLI invocation may run. EvaluateAsync checks in a fixed order: external
 * calls to license or auth commands are refused first, then the capability's build requirement,
 * then risk. Low risk passes at once, while Mid and High go to a confirm provider that can be
 * swapped at runtime. The default AutoConfirmProvider approves Mid only for internal calls given
 * AssumeYes, and never approves High. Each outcome is a GateDecision: either allowed, or denied
 * with a failed CliResult and a short reason tag.
 */
using BRINOTRO.TrayTool.CLI.Contracts;

namespace BRINOTRO.TrayTool.CLI.Core
{
    /// <summary>
    /// 默认确认提供者：按来源 + 风险自动决定，无聊天气泡。
    /// <para>・Low：放行</para>
    /// <para>・Mid：仅本机来源（Tray/Chat/Index）且 AssumeYes 时放行</para>
    /// <para>・High：一律拒绝</para>
    /// </summary>
    public sealed class AutoConfirmProvider : ICliConfirmProvider
    {
        /// <summary>
        /// The plan lines and cancellation token are not used, and the answer comes back as an
        /// already completed task. For example, Mid from Internal with --yes is allowed, while Mid
        /// from McpExternal is refused.
        /// </summary>
        public Task<bool> RequestConfirmAsync(CliInvocation inv, CliRiskLevel risk, IReadOnlyList<string> planLines, CancellationToken ct)
        {
            // Only the in-app source counts as local; every other source gets no automatic Mid
            // approval.
            var isLocal = inv.Source is CliSource.Internal;
            // Any level other than Mid and High, including Low, is allowed.
            bool allow = risk switch
            {
                CliRiskLevel.Mid => isLocal && inv.AssumeYes,
                CliRiskLevel.High => false,
                _ => true,
            };
            return Task.FromResult(allow);
        }
    }

    /// <summary>门控结果：Allowed=true 后由调用方执行 capability；否则带 Rejection。</summary>
    public sealed class GateDecision
    {
        public bool Allowed { get; init; }
        public bool NeedsConfirm { get; init; }
        public CliResult? Rejection { get; init; }
        public string Reason { get; init; } = string.Empty;

        /// <summary>
        /// Rejection stays null here. Low-risk commands get the default reason "allowed", and
        /// provider-approved ones get "confirmed".
        /// </summary>
        public static GateDecision Allow(string reason = "allowed")
            => new() { Allowed = true, Reason = reason };

        public static GateDecision Deny(CliResult rejection, string reason)
            => new() { Allowed = false, Rejection = rejection, Reason = reason };
    }

    /// <summary>
    /// 安全门控引擎：持有确认提供者与外部调用红线前缀。
    /// </summary>
    public sealed class CliSecurityGate
    {
        /// <summary>
        /// Matched case-insensitively against the whole id or a dotted prefix: "auth" and
        /// "Auth.login" match, "authority" does not.
        /// </summary>
        private static readonly string[] _externalDenyPrefixes = { "license", "auth" };

        // 确认提供者可运行期热替换；字段用 volatile 保证其他线程读到最新，无需加锁。
        private volatile ICliConfirmProvider _confirmProvider;

        public CliSecurityGate(ICliConfirmProvider? confirmProvider = null)
        {
            // 缺省使用自动确认提供者
            _confirmProvider = confirmProvider ?? new AutoConfirmProvider();
        }

        /// <summary>
        /// Passing null puts the automatic provider back, so the gate always has a provider to ask.
        /// </summary>
        public void SetConfirmProvider(ICliConfirmProvider provider)
            => _confirmProvider = provider ?? new AutoConfirmProvider();

        public ICliConfirmProvider ConfirmProvider => _confirmProvider;

        private static bool IsRedline(string commandId)
        {
            foreach (var p in _externalDenyPrefixes)
                if (commandId.StartsWith(p + ".", StringComparison.OrdinalIgnoreCase) || commandId.Equals(p, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// 门控核心：外部来源红线 → 构建要求 → Mid/High 风险交确认提供者裁决（Low 直接放行）。
        /// </summary>
        public async Task<GateDecision> EvaluateAsync(CliInvocation inv, ICliCapability cap, IReadOnlyList<string>? plan, CancellationToken ct)
        {
            // This runs before the risk check, so an external license or auth command is denied
            // even at Low risk and never reaches the provider.
            if (inv.Source == CliSource.McpExternal && IsRedline(inv.CommandId))
                return GateDecision.Deny(CliResult.Fail(CliCode.PermissionDenied, inv.CommandId, "外部调用禁止：" + inv.CommandId), "redline");
            if (cap.RequiredBuild == CliBuildRequirement.Full && !IsFullBuild())
                return GateDecision.Deny(CliResult.Fail(CliCode.BuildUnsupported, inv.CommandId, "当前构建不支持该命令"), "build");
            if (cap.RiskLevel == CliRiskLevel.Low) return GateDecision.Allow();
            // A null plan is passed as an empty list, so providers always receive a list.
            if (await _confirmProvider.RequestConfirmAsync(inv, cap.RiskLevel, plan ?? Array.Empty<string>(), ct))
                return GateDecision.Allow("confirmed");
            // With --yes, a refusal means the provider said no and gives ConfirmRejected. Without
            // it, the result is ConfirmRequired and the message hints at --yes.
            return GateDecision.Deny(CliResult.Fail(inv.AssumeYes ? CliCode.ConfirmRejected : CliCode.ConfirmRequired, inv.CommandId,
                $"{cap.RiskLevel} 风险命令未获确认" + (inv.AssumeYes ? "" : "（需 --yes 或交互确认）")), "confirm-denied");
        }

        /// <summary>是否完整版构建（恒为 true）。</summary>
        private static bool IsFullBuild() => true;
    }
}
