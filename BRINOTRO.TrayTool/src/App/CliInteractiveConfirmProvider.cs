/*
 * Decides whether a CLI invocation may go ahead. Medium-risk requests pass silently only when they
 * come from a trusted source and carry AssumeYes. Every other request gets a summary and is routed
 * by Unity's connection state. When Unity is connected, a confirm event with a fresh confirmId is
 * emitted, one TTS sentence is started without being awaited, and the bridge's answer for that
 * same confirmId is returned. When Unity is offline, the request is refused and a tray toast shows
 * the summary.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Bridge;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Tray;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.Voice.Tts;

namespace BRINOTRO.TrayTool.App
{
    /// <summary>
    /// 高危 CLI 操作的交互确认提供方 —— Agent弹窗确认（Gate-3）。
    ///
    /// 通道（均不裸执行）：
    /// <list type="number">
    ///   <item>通道1·工具栏弹窗（主交互通道，Unity 在线）：经 IPC 下行 <c>agent_confirm_required</c>，
    ///         等待 Unity Editor 的确认/拒绝回应；同时联动 TTS 1 句。</item>
    ///   <item>（通道2·托盘 Toast：与确认无交互关系，**不**弹；中危快速通道仅静默放行，不弹）。</item>
    ///   <item>通道3·Unity 离线降级保守拒绝 + 托盘 Toast 提示（边界矩阵）。</item>
    /// </list>
    ///
    /// 规范：
    /// <list type="bullet">
    ///   <item>Mid  风险：仅当 AssumeYes 且请求源受信才静默放行；否则与高危一样走确认。</item>
    ///   <item>High 风险：走确认通道；TTS 播报 1 句。</item>
    /// </list>
    /// 遵循 "永不 throw" —— 故障一律按保守拒绝处理。
    /// </summary>
    public sealed class CliInteractiveConfirmProvider : ICliConfirmProvider
    {
        private const string Tag = "[CliConfirm]";

        /// <summary>
        /// Always positive after the constructor runs, and the same value goes both into the
        /// emitted event and into the bridge wait.
        /// </summary>
        private readonly int _timeoutSec;
        private readonly Func<bool>? _unityOnlineOverride;

        /// <param name="timeoutSec">确认超时秒数（0 或负数 → 回落 30s）。</param>
        /// <param name="unityOnlineOverride">
        /// 仅供测试挂入；null 则读 <see cref="IpcClient.Instance"/>.State == Connected。
        /// </param>
        public CliInteractiveConfirmProvider(int timeoutSec = 30, Func<bool>? unityOnlineOverride = null)
        {
            // For example, 0 or -5 becomes 30, while 45 stays 45.
            _timeoutSec = timeoutSec > 0 ? timeoutSec : 30;
            _unityOnlineOverride = unityOnlineOverride;
        }

        /// <inheritdoc />
        public async Task<bool> RequestConfirmAsync(
            CliInvocation inv,
            CliRiskLevel risk,
            IReadOnlyList<string> planLines,
            CancellationToken ct)
        {
            // Only AutoPr, Apply and Verify count as trusted, so a Mid request from any other
            // source goes to confirmation even with --yes.
            var trusted = inv.Source is CliSource.AutoPr or CliSource.Apply or CliSource.Verify;

            // Mid 风险 + 受信来源 + --yes → 静默放行（避免将 Editor 粘贴执行等高频操作全部弹窗）
            if (risk == CliRiskLevel.Mid && trusted && inv.AssumeYes)
            {
                Logger.Info(
                    $"[CliConfirm] 中危快速放行（受信来源 + --yes）  cmd={inv.CommandId}",
                    nameof(RequestConfirmAsync));
                return true;
            }

            // Built only after the fast path is ruled out, and reused as both the popup prompt and
            // the offline toast text.
            var summary = BuildSummary(risk, inv.CommandId, planLines);
            // planLines may be null here and is then logged as 0.
            Logger.Info(
                $"{Tag} 确认请求  cmd={inv.CommandId}  risk={risk}  source={inv.Source}  " +
                $"planLines={planLines?.Count ?? 0}",
                nameof(RequestConfirmAsync));

            // Every High request and every Mid request that missed the fast path reaches this
            // branch.
            if (IsUnityOnline())
                return await ConfirmViaAgentHilAsync(inv.CommandId, summary, ct).ConfigureAwait(false);

            return RejectOffline(inv.CommandId, summary);
        }

        /// <summary>
        /// 通道1·Agent弹窗（Unity 在线，主链路）：下行 agent_confirm_required 携带 confirmId，
        /// 等待该 confirmId 的确认结果。
        /// </summary>
        private async Task<bool> ConfirmViaAgentHilAsync(string commandId, string summary, CancellationToken ct)
        {
            var confirmId = GenerateConfirmId();
            Logger.Info(
                $"{Tag} 通道1·HiL  agent_confirm_required  confirmId={confirmId}  cmd={commandId}  " +
                $"timeout={_timeoutSec}s",
                nameof(ConfirmViaAgentHilAsync));

            // The risk is sent as Red whether the request is Mid or High, and the confirmId
            // doubles as the task id with step index 0.
            AgentEventEmitter.Instance.EmitConfirmRequired(
                taskId: confirmId,
                stepIndex: 0,
                confirmPrompt: summary,
                riskLevel: RiskLevel.Red,
                timeoutSeconds: _timeoutSec);

            // 联动 TTS 1 句 —— 与弹窗并行，不阻塞确认通道
            SpeakAsync("高危操作待确认，请在确认提示中批准或取消。");

            // The outcome comes entirely from the bridge wait, keyed on the same confirmId with
            // the same timeout and the caller's token.
            bool confirmed = await BRINOTROBridge.Instance
                .WaitForConfirmAsync(confirmId, _timeoutSec, ct)
                .ConfigureAwait(false);

            Logger.Info(
                $"{Tag} 通道1·HiL 回应  confirmId={confirmId}  confirmed={confirmed}",
                nameof(ConfirmViaAgentHilAsync));
            return confirmed;
        }

        /// <summary>通道3·Unity 离线降级：保守拒绝 + 托盘 Toast 提示 TT精灵。</summary>
        private bool RejectOffline(string commandId, string summary)
        {
            Logger.Info(
                $"[CliConfirm] 通道3·Unity 离线，保守拒绝  cmd={commandId}",
                nameof(RejectOffline));
            // Toast errors are caught and logged, so the offline path still returns false without
            // throwing.
            try
            {
                TrayIconManager.Instance.ShowToast(
                    "TT精灵 · 高危操作已拦截",
                    summary + "\n（Unity 未连接，无法交互确认，已按安全策略拒绝执行）",
                    System.Windows.Forms.ToolTipIcon.Warning,
                    durationMs: 6000);
            }
            catch (Exception ex)
            {
                Logger.Debug($"[CliConfirm] 托盘提示失败（非致命）: {ex.Message}", nameof(RejectOffline));
            }
            return false;
        }

        /// <summary>边界矩阵：Unity 在线 → HiL；离线 → 保守拒绝 + Toast 提示。</summary>
        private bool IsUnityOnline()
            => _unityOnlineOverride?.Invoke()
               ?? IpcClient.Instance.State == IpcConnectionState.Connected;

        /// <summary>
        /// 联动 TTS 播报 1 句。
        /// 火焚忘（fire-and-forget）：10s 超时，失败仅记录日志。
        /// </summary>
        private void SpeakAsync(string text)
        {
            var tts = TtsOutputService.Instance;
            // With no TTS service available, speech is skipped and confirmation still proceeds.
            if (tts is null) return;

            // The task is discarded so the caller never waits on speech. The 10 s token bounds
            // only the speech, and failures are logged at debug level.
            _ = Task.Run(async () =>
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    await tts.SpeakAsync(text, "confirm", refMsgId: null, cts.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Debug($"[CliConfirm] TTS 播报失败（非致命）: {ex.Message}", nameof(SpeakAsync));
                }
            });
        }

        private static string BuildSummary(CliRiskLevel risk, string commandId, IReadOnlyList<string> planLines)
        {
            var riskLabel = risk == CliRiskLevel.High ? "高危操作" : "中危操作";
            // For example, planLines ["a","b"] gives detail "a；b", while null or empty uses the
            // commandId instead.
            var detail = planLines != null && planLines.Count > 0
                ? string.Join("；", planLines)
                : commandId;
            var raw = $"{riskLabel} · {commandId}：{detail}";
            // A 250-character summary becomes its first 197 characters plus "…", 198 in total.
            return raw.Length > 200 ? raw[..197] + "…" : raw;
        }

        /// <summary>生成 confirmId（vc-{毫秒时间戳hex}-{guid}，截取前 24 字符，仅 [a-z0-9-]）。</summary>
        private static string GenerateConfirmId()
        {
            var ms   = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var guid = Guid.NewGuid().ToString("N");
            // The untrimmed string is at least 3 + 1 + 1 + 32 = 37 characters, so taking 24 never
            // runs past the end. The guid is lowercase hex, which keeps the result within
            // [a-z0-9-].
            return $"vc-{ms:x}-{guid}".Substring(0, 24); // 固定 24 字符
        }
    }
}
