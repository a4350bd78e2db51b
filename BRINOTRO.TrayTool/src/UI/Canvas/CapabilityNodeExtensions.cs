/*
 * Stores capability-node settings in a node's Metadata dictionary under fixed string keys and
 * derives display colors, icon and label from the stored type. Getters check both that the key
 * exists and that the value has the expected runtime type, and return defaults (Ai, false, empty
 * string, 0, null) otherwise; setters overwrite the entry. The visual getters all go through
 * GetCapabilityType, so a node without cap_type renders as Ai.
 */
namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 能力市场节点辅助扩展方法 + CapabilityNodeType 元数据（The Book ch.3-§3.2.3）
/// 提供 AccentHex / BgHex / Icon 用于画布节点 DataTemplate 渲染
/// </summary>
public static class CapabilityNodeExtensions
{
    public static CapabilityNodeType GetCapabilityType(this CanvasNodeVm vm)
    {
        // A value of any other runtime type under cap_type, such as a boxed int or a string,
        // counts as missing and gives Ai.
        if (vm.Metadata.TryGetValue("cap_type", out var v) && v is CapabilityNodeType t)
            return t;
        return CapabilityNodeType.Ai;
    }

    /// <summary>
    /// Only a stored boolean true counts as enabled; a missing key or any other value reads as
    /// disabled.
    /// </summary>
    public static bool GetCapabilityEnabled(this CanvasNodeVm vm)
        => vm.Metadata.TryGetValue("cap_enabled", out var v) && v is true;

    public static string GetCapabilityStatusMsg(this CanvasNodeVm vm)
        => vm.Metadata.TryGetValue("cap_status_msg", out var v) && v is string s ? s : string.Empty;

    /// <summary>
    /// A count stored as long or another numeric type fails the int pattern and reads as 0.
    /// </summary>
    public static int GetCapabilityProcessed(this CanvasNodeVm vm)
        => vm.Metadata.TryGetValue("cap_processed", out var v) && v is int i ? i : 0;

    public static string? GetBoundAgentId(this CanvasNodeVm vm)
        => vm.Metadata.TryGetValue("bound_agent_id", out var v) && v is string s ? s : null;

    public static void SetCapabilityType(this CanvasNodeVm vm, CapabilityNodeType t)
        => vm.Metadata["cap_type"] = t;

    public static void SetCapabilityEnabled(this CanvasNodeVm vm, bool enabled)
        => vm.Metadata["cap_enabled"] = enabled;

    public static void SetCapabilityStatusMsg(this CanvasNodeVm vm, string msg)
        => vm.Metadata["cap_status_msg"] = msg;

    public static void SetCapabilityProcessed(this CanvasNodeVm vm, int count)
        => vm.Metadata["cap_processed"] = count;

    public static void SetBoundAgentId(this CanvasNodeVm vm, string? agentId)
    {
        // Null removes the entry instead of storing null, so GetBoundAgentId then finds no key and
        // returns null.
        if (agentId is null)
            vm.Metadata.TryRemove("bound_agent_id", out _);
        else
            vm.Metadata["bound_agent_id"] = agentId;
    }

    // ── 视觉元数据（对应 canvas.js CAP_META）────────────────────────

    /// <summary>强调色（边框/图标），对应 The Book ch.3-§3.2.3 CAP_META accentHex</summary>
    public static string GetCapabilityAccentHex(this CanvasNodeVm vm) => GetCapabilityType(vm) switch
    {
        CapabilityNodeType.Ai    => "#1060C8",
        CapabilityNodeType.Rpa   => "#7828D8",
        CapabilityNodeType.Voice => "#28A850",
        CapabilityNodeType.Web   => "#C86010",
        _                        => "#404040"
    };

    /// <summary>背景色，对应 The Book ch.3-§3.2.3 CAP_META bgHex</summary>
    public static string GetCapabilityBgHex(this CanvasNodeVm vm) => GetCapabilityType(vm) switch
    {
        CapabilityNodeType.Ai    => "#060F20",
        CapabilityNodeType.Rpa   => "#12061E",
        CapabilityNodeType.Voice => "#060F0A",
        CapabilityNodeType.Web   => "#120A00",
        _                        => "#0D0D0D"
    };

    /// <summary>类型图标，对应 The Book ch.3-§3.2.3 CAP_META icon</summary>
    public static string GetCapabilityIcon(this CanvasNodeVm vm) => GetCapabilityType(vm) switch
    {
        CapabilityNodeType.Ai    => "🤖",
        CapabilityNodeType.Rpa   => "🦾",
        CapabilityNodeType.Voice => "🎙",
        CapabilityNodeType.Web   => "🌐",
        _                        => "⚙"
    };

    /// <summary>类型标签（中文）</summary>
    public static string GetCapabilityTypeLabel(this CanvasNodeVm vm) => GetCapabilityType(vm) switch
    {
        CapabilityNodeType.Ai    => "AI 推理",
        CapabilityNodeType.Rpa   => "RPA 执行",
        CapabilityNodeType.Voice => "语音能力",
        CapabilityNodeType.Web   => "Web 能力",
        _                        => "能力"
    };
}
