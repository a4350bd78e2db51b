/*
 * Describes one way of locating a UI element: each init-only property is a separate criterion
 * (automation id, class name, name, XPath, CSS, image template), and each static factory builds a
 * selector with exactly one of them set.
 */
namespace BRINOTRO.TrayTool.Bridge.Rpa;

/// <summary>
/// RPA 显式查找器（Indexed Property Explicit Find）。
/// </summary>
public sealed class RpaSelector
{
    /// <summary>UI Automation AutomationId</summary>
    public string? AutomationId { get; init; }

    /// <summary>窗口类名</summary>
    public string? ClassName { get; init; }

    /// <summary>元素名称（文本内容）</summary>
    public string? Name { get; init; }

    /// <summary>XPath（仅 CDP 模式有效）</summary>
    public string? XPath { get; init; }

    /// <summary>CSS 选择器（仅 CDP 模式有效）</summary>
    public string? CssSelector { get; init; }

    /// <summary>图像模板路径</summary>
    public string? ImageTemplate { get; init; }

    /// <summary>图像匹配相似度阈值（0.0~1.0，默认 0.8）</summary>
    public double ImageThreshold { get; init; } = 0.8;

    // ── 工厂方法 ──────────────────────────────────────────
    public static RpaSelector ByName(string name)
        => new() { Name = name };

    public static RpaSelector ByAutomationId(string id)
        => new() { AutomationId = id };

    public static RpaSelector ByClassName(string cls)
        => new() { ClassName = cls };

    public static RpaSelector ByCss(string css)
        => new() { CssSelector = css };

    public static RpaSelector ByXPath(string xpath)
        => new() { XPath = xpath };

    /// <summary>
    /// The threshold is stored as given; its 0.8 default matches the property initializer, so
    /// ByImage(path) and new() { ImageTemplate = path } agree.
    /// </summary>
    public static RpaSelector ByImage(string templatePath, double threshold = 0.8)
        => new() { ImageTemplate = templatePath, ImageThreshold = threshold };
}
