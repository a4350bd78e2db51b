/*
 * Turns the adapter names in the orchestrator's capability registry into capability canvas nodes,
 * one per name, with the type taken from the name's prefix and the node's state written through
 * the metadata setters. With no orchestrator, no registry, or a registry that lists no names,
 * BuildAll returns one disconnected placeholder per CapabilityNodeType value instead. Node IDs
 * come from the adapter key or the enum's numeric value, so repeated builds give the same IDs.
 */
using System;
using System.Collections.Generic;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 从 CapabilityRegistry 构建能力市场节点 ViewModel（The Book ch.3-§3.2.3）
/// 每个已注册适配器生成一个能力节点，注入四维指标状态
/// </summary>
public static class CapabilityNodeVmFactory
{
    // 默认适配器 key → CapabilityNodeType 映射（能力卡与画布共享同一槽位名称）
    private static CapabilityNodeType MapAdapterKey(string key) => key switch
    {
        var k when k.StartsWith("ai",    StringComparison.OrdinalIgnoreCase) => CapabilityNodeType.Ai,
        var k when k.StartsWith("rpa",   StringComparison.OrdinalIgnoreCase) => CapabilityNodeType.Rpa,
        var k when k.StartsWith("voice", StringComparison.OrdinalIgnoreCase) => CapabilityNodeType.Voice,
        var k when k.StartsWith("web",   StringComparison.OrdinalIgnoreCase) => CapabilityNodeType.Web,
        _                                                                      => CapabilityNodeType.Ai
    };

    /// <summary>
    /// 从当前 CapabilityRegistry 枚举所有适配器，生成能力节点列表。
    /// 若注册表为空则返回 4 个占位节点（每类型各一）。
    /// </summary>
    public static List<CanvasNodeVm> BuildAll()
    {
        var list = new List<CanvasNodeVm>();
        // The null-conditional covers both a missing orchestrator instance and a null registry.
        var registry = SpryClawXOrchestrator.Instance?.Registry;

        if (registry == null)
            return BuildPlaceholders();

        foreach (var key in registry.GetAdapterNames())
        {
            // Prefix matching ignores case: "VoiceAzure" maps to Voice, and an unrecognised key
            // such as "ocr" falls back to Ai.
            var capType = MapAdapterKey(key);
            // AccountId holds the raw key so search can find the node by adapter name; the
            // "capability" channel keeps the search subtitle to the type label.
            var vm = new CanvasNodeVm
            {
                NodeId        = $"cap-{key}",
                NodeType      = CanvasNodeType.Capability,
                ChannelType   = "capability",
                AccountId     = key,
                DisplayName   = GetAdapterDisplayName(key, capType),
                AgentId       = null,
                State         = CanvasNodeState.Connected
            };

            // Capability fields live in Metadata, so they are set after the initializer; each
            // registry node starts enabled, with status text 就绪 and a processed count of 0.
            vm.SetCapabilityType(capType);
            vm.SetCapabilityEnabled(true);
            vm.SetCapabilityStatusMsg("就绪");
            vm.SetCapabilityProcessed(0);

            list.Add(vm);
        }

        // A registry that exists but lists no adapters also falls back to placeholders.
        if (list.Count == 0)
            list.AddRange(BuildPlaceholders());

        return list;
    }

    /// <summary>
    /// Adapters mapping to the same type get the same display name and differ only by NodeId and
    /// AccountId.
    /// </summary>
    private static string GetAdapterDisplayName(string key, CapabilityNodeType capType) => capType switch
    {
        CapabilityNodeType.Ai    => "AI 推理",
        CapabilityNodeType.Rpa   => "RPA 执行",
        CapabilityNodeType.Voice => "语音能力",
        CapabilityNodeType.Web   => "Web 能力",
        _                        => key
    };

    private static string GetStatusMessage(CapabilityNodeType capType) => capType switch
    {
        _ => "就绪"
    };

    private static List<CanvasNodeVm> BuildPlaceholders()
    {
        var list = new List<CanvasNodeVm>();
        // One placeholder per declared enum value, so the count follows the enum's members.
        foreach (CapabilityNodeType capType in Enum.GetValues<CapabilityNodeType>())
        {
            var vm = new CanvasNodeVm
            {
                NodeId      = $"cap-placeholder-{(int)capType}",
                NodeType    = CanvasNodeType.Capability,
                ChannelType = "capability",
                AccountId   = $"placeholder-{capType}",
                DisplayName = capType switch
                {
                    CapabilityNodeType.Ai    => "AI 推理",
                    CapabilityNodeType.Rpa   => "RPA 执行",
                    CapabilityNodeType.Voice => "语音能力",
                    CapabilityNodeType.Web   => "Web 能力",
                    _                        => "能力"
                },
                State = CanvasNodeState.Disconnected
            };

            // Placeholders start disabled with status text 未配置 and never set a processed count, so
            // GetCapabilityProcessed reads its default 0.
            vm.SetCapabilityType(capType);
            vm.SetCapabilityEnabled(false);
            vm.SetCapabilityStatusMsg("未配置");
            list.Add(vm);
        }
        return list;
    }
}
