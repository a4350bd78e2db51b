/*
 * Maps each view mode to its glyph, short label and description, and gives the order in which a
 * mode button cycles through the modes.
 */
namespace BRINOTRO.TrayTool.Plugins.Zallador.Models;

/// <summary>
/// 界面显隐档位：
/// 常规（界面全显）/ 清屏（保持窗口大小、隐藏 UI）/ 影院（全屏无边框）。
/// </summary>
internal static class ZalladorViewModeInfo
{
    /// <summary>
    /// Normal and any value not listed fall into the default arm, here and in Label, Describe and
    /// Next, where that arm leads back to Normal.
    /// </summary>
    public static string Glyph(ZalladorViewMode m) => m switch
    {
        ZalladorViewMode.Clean  => "◱",
        ZalladorViewMode.Cinema => "⛶",
        _                    => "▤"
    };

    /// <summary>短标签。</summary>
    public static string Label(ZalladorViewMode m) => m switch
    {
        ZalladorViewMode.Clean  => "清屏",
        ZalladorViewMode.Cinema => "影院",
        _                    => "常规"
    };

    public static string Describe(ZalladorViewMode m) => m switch
    {
        ZalladorViewMode.Clean  => "清屏 —— 保持当前窗口大小，隐藏全部界面元素",
        ZalladorViewMode.Cinema => "影院 —— 全屏无边框，完全沉浸",
        _                    => "常规 —— 区段栏 / 故事库 / 状态条可见"
    };

    /// <summary>按钮循环顺序：常规 → 清屏 → 影院 → 常规。</summary>
    public static ZalladorViewMode Next(ZalladorViewMode m) => m switch
    {
        ZalladorViewMode.Normal => ZalladorViewMode.Clean,
        ZalladorViewMode.Clean  => ZalladorViewMode.Cinema,
        _                    => ZalladorViewMode.Normal
    };
}
