/*
 * Supplies the fixed metadata the plugin host reads for the web companion plugin, exposed through
 * one shared instance. The metadata covers identity, display text, version, category, icon, tags
 * and a data folder path. Every property returns a constant or a freshly built value, so reading
 * them has no side effects beyond building strings, arrays and the folder path.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BRINOTRO.TrayTool.Plugins.WebCompanion;

/// <summary>
/// 网页助手 · 内建元数据。
/// </summary>
internal sealed class WebCompanionDescriptor : IPluginDescriptor
{
    /// <summary>
    /// The private constructor makes this field the only instance, so callers read the metadata
    /// through it.
    /// </summary>
    public static readonly WebCompanionDescriptor Instance = new();
    private WebCompanionDescriptor() { }

    public string Id => "web-companion";
    public string DisplayName => "网页助手";
    public string Description => "网页监控 · 表单自动填写 · 定时采集 · 档案管理一体化 RPA 助手";
    public string LongDescription =>
        "网页助手是 BRINOTRO 的核心 RPA 能力插件，通过对话即可完成：\n\n" +
        "· 定时监控 — Cron 调度引擎定期抓取网页，变化时推送早报摘要\n" +
        "· 表单自动填写 — 三阶段字段匹配（规则→LLM→用户校正），\n" +
        "  填写前预览确认，失败自动回滚\n" +
        "· 个人档案 — DPAPI 本地加密存储，AES-256-GCM 跨设备导出/导入\n" +
        "· 页面采集 — CDP 截图 + 内容归档 + 向量语义搜索\n\n" +
        "执行层：L2 CDP（Chrome/Edge 调试协议）+ L1 UIA3 降级 + McpFOX 渲染采集。\n" +
        "首次使用请通过「启动调试浏览器」快速操作一键拉起 CDP 浏览器。";

    public string Version => "1.1.0";
    public string Category => "工具";
    public string IconGlyph => "🌐";
    public string IconColor => "#34D399";
    public string Author => "BRINOTRO Team";
    public bool RequiresFull => true;
    public string? GlobalHotkey => null;
    /// <summary>
    /// Resolves to a BRINOTRO folder under the user's roaming application data directory.
    /// </summary>
    public string? DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRINOTRO");
    /// <summary>
    /// A new array is built on each read, so a caller that changes its copy does not affect later
    /// reads.
    /// </summary>
    public IReadOnlyList<string> Tags => new[] { "RPA", "网页", "表单", "Cron", "监控", "CDP", "McpFOX", "自动化", "档案" };
    public string OpenWindowLabel => "助手设置";
}
