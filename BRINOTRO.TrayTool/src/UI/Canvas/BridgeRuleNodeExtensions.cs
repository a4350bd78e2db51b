/*
 * Reads and writes bridge-rule fields on a canvas node by storing each one in the node's Metadata
 * under a "bridge."-prefixed key, so a generic node view model can carry rule data. Getters fall
 * back to a default when a key is absent. The label helpers turn the stored values into the arrow
 * glyph and the relative relay time shown on the canvas. Each value must be written through its
 * matching setter, because each getter casts the stored object straight to its type and a
 * differently typed value would throw.
 */
using BRINOTRO.TrayTool.SpryClaw.Hub;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// Bridge 规则节点元数据 extensions。
/// 跨 OC 消息 Bridge 规则，canvas 上代表一条转发关系。
/// </summary>
public static class BridgeRuleNodeExtensions
{
    public static string GetBridgeRuleId(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("bridge.ruleId", out var v) ? (string)v : string.Empty;

    public static string GetBridgeSourceInstanceId(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("bridge.sourceInstanceId", out var v) ? (string)v : string.Empty;

    public static string GetBridgeTargetInstanceId(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("bridge.targetInstanceId", out var v) ? (string)v : string.Empty;

    public static string GetBridgeFilterPattern(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("bridge.filterPattern", out var v) ? (string)v : string.Empty;

    /// <summary>
    /// Unlike the boolean flags in the sibling node files, a missing key counts as enabled, so a
    /// rule node that never had SetBridgeIsEnabled called reads as on.
    /// </summary>
    public static bool GetBridgeIsEnabled(this CanvasNodeVm n) =>
        !n.Metadata.TryGetValue("bridge.isEnabled", out var v) || (bool)v;

    public static long GetBridgeForwardedCount(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("bridge.forwardedCount", out var v) ? (long)v : 0L;

    public static long GetBridgeDroppedCount(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("bridge.droppedCount", out var v) ? (long)v : 0L;

    /// <summary>最近一次转发的时间；尚未转发时为 null。</summary>
    public static DateTime? GetBridgeLastRelayAt(this CanvasNodeVm n) =>
        n.Metadata.TryGetValue("bridge.lastRelayAt", out var v) ? (DateTime?)v : null;

    /// <summary>方向图标：源 → 目 (单向) vs 源 ⇄ 目 (双向)。</summary>
    public static string GetBridgeDirectionLabel(this CanvasNodeVm n)
    {
        // A missing direction and any value other than Bidirectional both give the one-way arrow.
        if (!n.Metadata.TryGetValue("bridge.direction", out var v))
            return "→";
        return ((BridgeDirection)v) == BridgeDirection.Bidirectional ? "⇄" : "→";
    }

    /// <summary>距 LastRelayAt 现在的人类可读时间差（"刚刚" / "5 秒前" / "2 分钟前"）。</summary>
    public static string GetBridgeLastRelayLabel(this CanvasNodeVm n)
    {
        var ts = n.GetBridgeLastRelayAt();
        if (ts == null) return "尚未转发";
        // The stored time is compared with UtcNow, so it is expected in UTC; a future timestamp
        // gives a negative difference and falls into 刚刚.
        var diff = DateTime.UtcNow - ts.Value;
        if (diff.TotalSeconds < 5)   return "刚刚";
        if (diff.TotalMinutes < 1)   return $"{(int)diff.TotalSeconds}秒前";
        // Example: 90 seconds ago gives TotalMinutes 1.5, so the label is 1分钟前; an hour or more
        // shows the local clock time instead of a count.
        if (diff.TotalHours < 1)     return $"{(int)diff.TotalMinutes}分钟前";
        return ts.Value.ToLocalTime().ToString("HH:mm");
    }

    // ── Setter helpers ───────────────────────────────

    public static void SetBridgeRuleId(this CanvasNodeVm n, string v)               => n.Metadata["bridge.ruleId"]            = v;
    public static void SetBridgeSourceInstanceId(this CanvasNodeVm n, string v)     => n.Metadata["bridge.sourceInstanceId"]  = v;
    public static void SetBridgeTargetInstanceId(this CanvasNodeVm n, string v)     => n.Metadata["bridge.targetInstanceId"]  = v;
    public static void SetBridgeFilterPattern(this CanvasNodeVm n, string v)        => n.Metadata["bridge.filterPattern"]     = v;
    public static void SetBridgeIsEnabled(this CanvasNodeVm n, bool v)              => n.Metadata["bridge.isEnabled"]         = v;
    public static void SetBridgeForwardedCount(this CanvasNodeVm n, long v)         => n.Metadata["bridge.forwardedCount"]    = v;
    public static void SetBridgeDroppedCount(this CanvasNodeVm n, long v)           => n.Metadata["bridge.droppedCount"]      = v;
    public static void SetBridgeLastRelayAt(this CanvasNodeVm n, DateTime v)        => n.Metadata["bridge.lastRelayAt"]       = v;
    public static void SetBridgeDirection(this CanvasNodeVm n, BridgeDirection v)   => n.Metadata["bridge.direction"]         = v;
}
