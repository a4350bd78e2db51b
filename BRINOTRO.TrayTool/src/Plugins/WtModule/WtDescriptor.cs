/*
 * Holds the constant metadata the plugin host reads for the voice control plugin, exposed through
 * one shared instance that the private constructor guarantees.
 */
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Plugins.WtModule;

/// <summary>
/// WT 语音总控 · 内建元数据。
/// 无数据目录：语音总控本身不自建存储（配置在主配置的 Wt 段）。
/// </summary>
internal sealed class WtDescriptor : IPluginDescriptor
{
    public static readonly WtDescriptor Instance = new();
    private WtDescriptor() { }

    public string Id => "wt-voice";
    public string DisplayName => "Walkie-Talkie 语音总控";
    public string Description => "按住说话 → Agent 拆解 → 命令面执行；CLI 三盏灯实时反馈";
    public string LongDescription =>
        "Walkie-Talkie（WT）是 BRINOTRO 的语音总控台：\n\n" +
        "· 一句话 → 路由到 CLI 命令面（命令 / 模板 / 外部 Agent）半自动执行\n" +
        "· 双通路架构：外部 Agent 通路（默认）+ 内部 Agent 通路（保留）\n" +
        "· CLI 三盏组灯（受理 / 门控 / 执行）实时反馈后台命令状态\n" +
        "· 无命中自动降级到角色对话；中/高危命令安全门确认，全程审计\n\n" +
        "装载即启用语音→命令面通路；卸载则停用（命令面本身常驻不受影响）。";

    public string Version => "1.0.0";
    public string Category => "工具";
    public string IconGlyph => "🎙";
    public string IconColor => "#7B68EE";
    public string Author => "BRINOTRO Team";
    public bool RequiresFull => false;
    /// <summary>
    /// Unlike the web companion descriptor, this plugin declares a global hotkey string.
    /// </summary>
    public string? GlobalHotkey => "Ctrl+Alt+V";
    public string? DataDirectory => null;
    /// <summary>
    /// A new array is built on each read, so changes a caller makes to its copy are not seen by
    /// later readers.
    /// </summary>
    public IReadOnlyList<string> Tags => new[] { "语音", "Agent", "CLI", "命令", "WT", "总控" };
    public string OpenWindowLabel => "打开对讲面板";
}
