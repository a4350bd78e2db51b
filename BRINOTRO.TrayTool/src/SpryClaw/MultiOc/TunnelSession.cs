using System.Runtime.CompilerServices;
using BRINOTRO.TrayTool.Core;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// 连接状态机。
/// Disconnected → Connecting → Active → Degraded
///                                    ↘ Error → Disconnected
/// </summary>
public enum TunnelSessionState
{
    /// <summary>
    /// Only Active and Degraded count as usable; see IsUsable.
    /// </summary>
    Disconnected,
    Connecting,
    Active,
    Degraded,
    Error,
    Failed,
    Reconnecting
}

/// <summary>
/// 一条 SSH Tunnel 连接会话的完整状态。
///
/// 生命周期：
///   创建 → ConnectAsync() → Active（正常） / Degraded（心跳丢失） / Error（连接失败）
///
/// 由 <see cref="TunnelSessionManager"/> 创建和管理，不应外部直接实例化。
/// </summary>
public sealed class TunnelSession
{
    /// <summary>内部字段：重连互斥门。0=空闲,1=重连中。</summary>
    internal int ReconnectGuard;

    // ─── 不可变标识 ───

    /// <summary>唯一会话 ID（创建时生成）。</summary>
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N")[..12];

    /// <summary>用户给此连接的标签（可选，如 "生产服务器"）。</summary>
    public string Label { get; init; } = "";

    /// <summary>会话创建时间（UTC）。</summary>
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>原始连接请求（用于重连）。</summary>
    public ConnectionRequest Request { get; init; } = new();

    // ─── 运行时状态（会变化） ───

    /// <summary>当前状态。</summary>
    public TunnelSessionState State { get; set; } = TunnelSessionState.Disconnected;

    /// <summary>Agent API 地址。</summary>
    public string AgentApiUrl => LastResult?.AgentApiUrl ?? "";

    /// <summary>最近一次连接结果。</summary>
    public ConnectionResult? LastResult { get; set; }

    /// <summary>连接成功的时间（UTC）。</summary>
    public DateTimeOffset? ConnectedAt { get; set; }

    /// <summary>最近一次健康检查成功的时间（UTC）。</summary>
    public DateTimeOffset? LastHealthAt { get; set; }

    /// <summary>最近一次往返延迟（ms）。-1 表示检查失败。</summary>
    public long LatencyMs { get; set; }

    /// <summary>最近一次错误信息。</summary>
    public string? LastError { get; set; }

    /// <summary>重连尝试次数。</summary>
    public int RetryCount { get; set; }

    /// <summary>是否可用（<see cref="State"/> 为 Active 或 Degraded）。</summary>
    public bool IsUsable => State is TunnelSessionState.Active or TunnelSessionState.Degraded;

    /// <summary>自连接以来经过的时间。</summary>
    public TimeSpan? Uptime => ConnectedAt.HasValue ? DateTimeOffset.UtcNow - ConnectedAt.Value : null;

    /// <summary>格式化的运行时间显示。</summary>
    public string UptimeDisplay => Uptime switch
    {
        null => "—",
        { TotalHours: >= 1 } t => $"{(int)t.TotalHours}h {t.Minutes}m",
        { TotalMinutes: >= 1 } t => $"{(int)t.TotalMinutes}m {t.Seconds}s",
        TimeSpan t => $"{(int)t.TotalSeconds}s"
    };

    /// <summary>
    /// 若此会话由某个 OC 实例连接时创建，保存对应的 InstanceId。
    /// </summary>
    public string? LinkedInstanceId { get; set; }
}

/// <summary>状态变更事件参数。</summary>
public sealed class TunnelSessionChangedEventArgs : EventArgs
{
    /// <summary>
    /// Set through init by the creator. The null-forgiving default means a missing assignment
    /// surfaces only when Session is used.
    /// </summary>
    public TunnelSession Session { get; init; } = null!;
    public TunnelSessionState OldState { get; init; }
    public TunnelSessionState NewState { get; init; }
}
