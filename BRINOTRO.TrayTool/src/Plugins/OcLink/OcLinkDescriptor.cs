/*
 * Describes the OC link plugin to the plugin host as one shared instance. Every member returns a
 * fixed literal, so the descriptor holds no state and needs no setup order.
 */
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Plugins.OcLink;

/// <summary>
/// OC 直连通讯 —— BRINOTRO 的原生通讯中枢。
///
/// 它之前被藏在三道关后：BRINOTRO_FULL 编译开关、chat.* 配置项、Tray 菜单模式。
/// 三道关任何一道没过，这套代码就跟没有一样 —— 管家功能最完整的一块能力，
/// 是 FULL 构建里最小众的一条路径。
///
/// 本描述符让它有了和 ◈智能路由 同一级的入口：一张卡片、一个状态、显式策略。
/// 真正的对话桥接 / SSH 隧道 / 实例注册表仍由 Controller（执行引擎）承载，
/// 这里只是把这块能力从「隐藏文件夹」提升为「一等公民」。
/// </summary>
public sealed class OcLinkDescriptor : IPluginDescriptor
{
    /// <summary>
    /// This is the only instance, because the private constructor below stops callers from creating
    /// others, so every consumer reads the same descriptor.
    /// </summary>
    public static OcLinkDescriptor Instance { get; } = new();
    private OcLinkDescriptor() { }

    public string Id => "oc-link";
    public string DisplayName => "OC 直连通讯";
    public string Description => "多实例会话 · SSH 隧道 · 快速接入 —— BRINOTRO 的原生通讯中枢";
    public string LongDescription =>
        "OC 直连通讯是 BRINOTRO 对 OpenClaw TUI / Webchat 的原生替代路径：\n\n" +
        "· 多实例中枢 — 一个窗口管理主实例与多台远程 OC，标签即上下文\n" +
        "· 会话总线 — 历史、流式消息、Agent 阶段卡片与中止按钮统一呈现\n" +
        "· 连接工具箱 — 快速接入向导、SSH 隧道、主机指纹与连通性诊断\n" +
        "· 桥接规则 — 把 OC 消息中继到本地能力面，供 Agent 与桌面手办复用\n" +
        "· 与智能路由同源 — 选中的实例可作为对话后端，也可继续使用 LocMind 本地槽位\n\n" +
        "此前这套能力被 FULL 编译、配置开关与菜单模式三重门控隐藏，且未注册到插件中心。\n" +
        "现在它有了明确的入口、状态与前置条件说明。\n\n" +
        "需要 BRINOTRO_FULL 构建（-p:BrinotroFull=true）。";
    public string Version => "1.2.0";
    public string Category => "通讯";
    public string IconGlyph => "◉";
    public string IconColor => "#7B68EE";
    public string Author => "BRINOTRO Studio";
    /// <summary>
    /// Marks the plugin as available only in the full build, which matches the build requirement
    /// stated at the end of LongDescription.
    /// </summary>
    public bool RequiresFull => true;
    public string? GlobalHotkey => null;
    public string? DataDirectory => null;
    /// <summary>
    /// Each read allocates and returns a new six-element array.
    /// </summary>
    public IReadOnlyList<string> Tags => new[] { "OC", "OpenClaw", "通讯", "SSH", "隧道", "多实例" };
    public string? OpenWindowLabel => "进入中枢";
}
