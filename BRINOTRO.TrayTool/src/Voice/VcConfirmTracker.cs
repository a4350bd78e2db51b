using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// Render→TUI 确认回应追踪器。
///
/// 流程：
///   1. RegisterAsync(msgId) → 返回 Task&lt;VcConfirmAction&gt; + 注册超时 CancellationToken
///   2. Render 端显示确认气泡（通过 vc_confirm_request 消息）
///   3. HandleResponse(origMsgId, action) → 由 VcIntentRouter.HandleConfirmResponse 调用
///   4. 若 timeout → 自动 Cancel + Task 以 Timeout 完成并从字典移除
///
/// 线程安全：ConcurrentDictionary + TaskCompletionSource；可任意线程调用 HandleResponse。
/// </summary>
public sealed class VcConfirmTracker : IDisposable
{
    private const string Tag = "[VcConfirm]";
    private readonly ConcurrentDictionary<string, PendingConfirm> _pending = new();
    private bool _disposed;

    /// <summary>
    /// 注册一个确认等待项并启动超时计时。
    /// 若 timeoutSec 后 msgId 仍无 confirm_response，Task 以 Timeout 完成。
    /// confidence 和 param 仅存于 PendingConfirm 供诊断，不影响路由逻辑。
    /// </summary>
    public Task<VcConfirmAction> RegisterAsync(
        string msgId,
        string cmdType,
        string cmdName,
        string param,
        float confidence,
        string sessionId,
        int timeoutSec)
    {
        var pending = new PendingConfirm
        {
            MsgId      = msgId,
            CmdType    = cmdType,
            CmdName    = cmdName,
            Param      = param,
            Confidence = confidence,
            SessionId  = sessionId,
        };
        // Registering under an existing msgId replaces the earlier entry, so that earlier Task is
        // then completed only by Dispose; ids from GenerateMsgId are expected to be unique.
        _pending[msgId] = pending;

        // 取消信号：超时后自动触发
        pending.TimeoutCts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
        // The callback runs on a timer thread; Expire races HandleResponse for the entry, and
        // whichever removes it first completes the Task, so it completes exactly once.
        pending.TimeoutCts.Token.Register(() => Expire(msgId));

        Utils.Logger.Info($"{Tag} 注册确认等待 msgId={Short(msgId)} cmd={cmdType}/{cmdName} " +
                         $"timeout={timeoutSec}s", nameof(RegisterAsync));

        return pending.Tcs.Task;
    }

    /// <summary>
    /// 路由确认回应到对应等待 Task。
    /// 若 msgId 不在字典中（已超时或重复投递），静默忽略。
    /// </summary>
    public void HandleResponse(string origMsgId, string? action)
    {
        // TryRemove is the single point of ownership: after it succeeds, neither the timeout
        // callback nor a duplicate response can complete this Task.
        if (!_pending.TryRemove(origMsgId, out var pending))
        {
            Utils.Logger.Debug($"[VcConfirm] 收到 confirm_response 但无对应挂起项 msgId={Short(origMsgId)}", nameof(HandleResponse));
            return;
        }

        // Disposing the source after removal stops the pending timer; if Expire already fired, its
        // TryRemove fails and it returns without effect.
        pending.TimeoutCts.Dispose();

        // A null or unrecognised action counts as Timeout, so the router falls back to L2 and does
        // not execute the command.
        var result = action?.ToLowerInvariant() switch
        {
            "confirm" => VcConfirmAction.Confirm,
            "cancel"  => VcConfirmAction.Cancel,
            _         => VcConfirmAction.Timeout,
        };

        Utils.Logger.Info($"{Tag} 确认回应 msgId={Short(origMsgId)} action={result}", nameof(HandleResponse));
        pending.Tcs.TrySetResult(result);
    }

    /// <summary>超时回调（由 CancellationToken 注册触发）。</summary>
    private void Expire(string msgId)
    {
        if (!_pending.TryRemove(msgId, out var pending))
            return; // 已被 HandleResponse 先处理，忽略

        Utils.Logger.Info($"{Tag} 确认超时 msgId={Short(msgId)}", nameof(Expire));
        pending.Tcs.TrySetResult(VcConfirmAction.Timeout);
    }

    /// <summary>当前挂起等待数（诊断用）。</summary>
    public int PendingCount => _pending.Count;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // 释放所有未完成等待（Router 退出时不能悬挂）
        foreach (var p in _pending.Values)
        {
            p.TimeoutCts.Dispose();
            // TrySetCanceled makes each waiting HandleConfirmBubbleAsync throw
            // OperationCanceledException, which it turns into a "confirm_cancelled" discard.
            p.Tcs.TrySetCanceled();
        }
        _pending.Clear();
    }

    /// <summary>
    /// Keeps the first 12 characters for logs; null becomes an empty string.
    /// </summary>
    private static string Short(string? s) => s?.Length > 12 ? s[..12] : s ?? string.Empty;
}
