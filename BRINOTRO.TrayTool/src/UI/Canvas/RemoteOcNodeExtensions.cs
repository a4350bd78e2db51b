
/*
 * Keeps remote-instance connection data on a canvas node by storing typed values in its Metadata
 * under "remote."-prefixed keys and reading them back with a default per field. Channel count and
 * latency use -1 to mean unknown, and the forwarded port reads as 0 when unset. The label and
 * colour helpers combine these stored values with the node's State: a failure State overrides the
 * stored phase text, and the Connected colour comes from the node's own colour tag. Getters unbox
 * the stored object directly, so each key must be written through its matching setter.
 */
namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 远端 OC 节点元数据 extensions。
/// </summary>
public static class RemoteOcNodeExtensions
{
    public static string GetRemoteInstanceId(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.instanceId", out var v) ? (string)v : string.Empty;

    public static string GetRemoteWsUrl(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.wsUrl", out var v) ? (string)v : string.Empty;

    public static string GetRemoteColorTag(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.colorTag", out var v) ? (string)v : "#2A4A5A";

    public static bool GetRemoteIsTunneled(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.isTunneled", out var v) && (bool)v;

    public static bool GetRemoteIsDegraded(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.isDegraded", out var v) && (bool)v;

    public static string GetRemoteSshHost(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.sshHost", out var v) ? (string)v : string.Empty;

    public static int GetRemoteLocalFwdPort(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.localFwdPort", out var v) ? (int)v : 0;

    /// <summary>
    /// -1 is returned when the key is absent, keeping it apart from a stored count of zero.
    /// </summary>
    public static int GetRemoteChannelCount(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.channelCount", out var v) ? (int)v : -1;

    public static int GetRemoteLatencyMs(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.latencyMs", out var v) ? (int)v : -1;

    public static DateTime? GetRemoteLastSeen(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.lastSeen", out var v) ? (DateTime?)v : null;

    public static RemoteOcPhase GetRemotePhase(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.phase", out var v) ? (RemoteOcPhase)v : RemoteOcPhase.Idle;

    /// <summary>人类可读的 last-seen 距今时长（"刚刚" / "5 分钟前" / "2 小时前"）。</summary>
    public static string GetRemoteLastSeenLabel(this CanvasNodeVm n)
    {
        var ts = n.GetRemoteLastSeen();
        if (ts == null) return "从未";
        // Measured against UtcNow, so the stored time should be UTC; a future time gives a
        // negative difference and reads as 刚刚.
        var diff = DateTime.UtcNow - ts.Value;
        if (diff.TotalMinutes < 1) return "刚刚";
        if (diff.TotalHours < 1)   return $"{(int)diff.TotalMinutes}分钟前";
        // Example: 90 minutes ago gives 1小时前 because TotalHours is truncated; 30 hours ago fails
        // all three checks and is shown as local month-day and time.
        if (diff.TotalDays < 1)    return $"{(int)diff.TotalHours}小时前";
        return ts.Value.ToLocalTime().ToString("MM-dd HH:mm");
    }

    /// <summary>把 RemoteOcPhase 翻译成 UI 短文案（强制中文 fallback）。</summary>
    public static string GetRemotePhaseLabel(this CanvasNodeVm n)
    {
        // The two failure States are checked before the phase, so they win even when the stored
        // phase still reads Connected.
        if (n.State == CanvasNodeState.SshFailed) return "SSH 隧道失败";
        if (n.State == CanvasNodeState.AuthFailed) return "Token 认证失败";
        // Idle, a missing phase key and any phase without its own arm all map to 空闲.
        return n.GetRemotePhase() switch
        {
            RemoteOcPhase.Probing        => "端口探测中…",
            RemoteOcPhase.SshHandshake   => "SSH 握手中…",
            RemoteOcPhase.SshForwarding  => "隧道转发中…",
            RemoteOcPhase.WsConnecting   => "WS 认证中…",
            RemoteOcPhase.Connected      => "已连接",
            RemoteOcPhase.RetryBackoff   => "重试等待中…",
            RemoteOcPhase.Degraded       => "降级 (上次已知)",
            _                            => "空闲",
        };
    }

    /// <summary>状态色 hex 字符串（不强制依赖 System.Windows.Media）。</summary>
    public static string GetRemoteStatusColorHex(this CanvasNodeVm n) =>
        n.State switch
        {
            CanvasNodeState.Connected => n.GetRemoteColorTag(),
            CanvasNodeState.Connecting => "#FFC107",
            CanvasNodeState.Error      => "#F44336",
            CanvasNodeState.SshFailed  => "#E91E63",
            CanvasNodeState.AuthFailed => "#9C27B0",
            _                          => "#757575",
        };

    /// <summary>延迟 ms → 人类可读字符串。</summary>
    public static string GetRemoteLatencyLabel(this CanvasNodeVm n)
    {
        int ms = n.GetRemoteLatencyMs();
        // A negative value, including the -1 default for no measurement, shows a dash; 0 to 9 ms
        // collapse to <10 ms, and 250 shows as 250 ms.
        if (ms < 0) return "–";
        if (ms < 10) return "<10 ms";
        return $"{ms} ms";
    }

    /// <summary>最近一次失败的稳定归因摘要；无失败时返回 empty。</summary>
    public static string GetRemoteErrorReason(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("remote.errorReason", out var v) ? (string)v : string.Empty;

    // ── Setter helpers ───────────────────────────────

    public static void SetRemoteInstanceId(this CanvasNodeVm n, string v)   => n.Metadata["remote.instanceId"]    = v;
    public static void SetRemoteWsUrl(this CanvasNodeVm n, string v)        => n.Metadata["remote.wsUrl"]          = v;
    public static void SetRemoteColorTag(this CanvasNodeVm n, string v)     => n.Metadata["remote.colorTag"]       = v;
    public static void SetRemoteIsTunneled(this CanvasNodeVm n, bool v)     => n.Metadata["remote.isTunneled"]     = v;
    public static void SetRemoteIsDegraded(this CanvasNodeVm n, bool v)     => n.Metadata["remote.isDegraded"]     = v;
    /// <summary>
    /// The phase is stored as the enum itself, so GetRemotePhase can unbox it directly and the
    /// label switch sees the same value.
    /// </summary>
    public static void SetRemotePhase(this CanvasNodeVm n, RemoteOcPhase v) => n.Metadata["remote.phase"]          = v;
    public static void SetRemoteLatencyMs(this CanvasNodeVm n, int v)       => n.Metadata["remote.latencyMs"]      = v;
    public static void SetRemoteChannelCount(this CanvasNodeVm n, int v)    => n.Metadata["remote.channelCount"]   = v;
    public static void SetRemoteLastSeen(this CanvasNodeVm n, DateTime v)   => n.Metadata["remote.lastSeen"]       = v;
    public static void SetRemoteSshHost(this CanvasNodeVm n, string v)      => n.Metadata["remote.sshHost"]        = v;
    public static void SetRemoteLocalFwdPort(this CanvasNodeVm n, int v)    => n.Metadata["remote.localFwdPort"]   = v;
    public static void SetRemoteErrorReason(this CanvasNodeVm n, string v)  => n.Metadata["remote.errorReason"]    = v;
}
