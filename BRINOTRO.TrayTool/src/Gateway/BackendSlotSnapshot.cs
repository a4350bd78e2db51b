using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// 后端池槽位快照——运行时状态的只读视图。
/// </summary>
public sealed record BackendSlotSnapshot(
    string SlotId,
    BackendKind Kind,
    int Priority,
    string Label,
    BackendStatus Status,
    string BaseUrl,
    string WsUrl,
    string Model,
    DateTimeOffset LastProbeTime,
    string LastError,
    bool Enabled,
    DateTimeOffset CooldownExpiresAt)
{
    /// <summary>槽位是否处于限流冷却中（CooldownExpiresAt 在未来）</summary>
    public bool IsInRateLimitCooldown => CooldownExpiresAt > DateTimeOffset.UtcNow;
}
