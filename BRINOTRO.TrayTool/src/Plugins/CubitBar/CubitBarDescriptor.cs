/*
 * Describes the plugin to the host as one fixed singleton: its id, display text, version,
 * category, icon, hotkey text, data directory and tags. Every property returns a constant except
 * DataDirectory, which reads CubitBarConstants.PluginDataRoot.
 */
namespace BRINOTRO.TrayTool.Plugins.CubitBar;

internal sealed class CubitBarDescriptor : IPluginDescriptor
{
    /// <summary>
    /// The private constructor makes this field the only instance.
    /// </summary>
    public static readonly CubitBarDescriptor Instance = new();
    private CubitBarDescriptor() { }

    /// <summary>
    /// Must equal the "cubit-bar" key that CubitBarPlugin uses to find its registry entry.
    /// </summary>
    public string Id          => "cubit-bar";
    public string DisplayName => "Cubit.bar";
    public string Description => "XMP 游戏 · xTV 电视墙 · Game3P 直播一体化桌面客户端";
    public string LongDescription => "Cubit.bar 是 BRINOTRO 生态的娱乐核心插件，集成三大功能模块：\n\n" +
        "· XMP Play — Melbeno 平台游戏广场，支持一键启动、自定义参数预设（XMP 参数模板化）\n" +
        "· xTV 电视墙 — 多源视频墙，支持 Bilibili 直播/视频嵌入、自由布局拖拽\n" +
        "· Game3P Live — 第三方游戏平台直播集成，统一直播监控与互动\n\n" +
        "支持独立运行模式：TrayTool 退出后 Cubit.bar 可选择继续运行。";
    public string Version     => "1.0.0";
    public string Category    => "娱乐";
    public string IconGlyph   => "◈";   // 菱形符号
    public string IconColor   => "#5B6EF5";
    public string Author      => "BRINOTRO Team";
    public bool   RequiresFull => false;

    /// <summary>
    /// Display text only; CubitBarPlugin.RegisterHotkey registers the same combination separately.
    /// </summary>
    public string GlobalHotkey => "Ctrl+Alt+G";
    public string DataDirectory => CubitBarConstants.PluginDataRoot;

    public IReadOnlyList<string> Tags => ["游戏", "视频", "直播", "Melbeno", "XMP", "xTV", "Game3P"];
}
