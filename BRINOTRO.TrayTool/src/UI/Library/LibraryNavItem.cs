namespace BRINOTRO.TrayTool.UI.Library;

/// <summary>一条可点选的导航项 —— 全能力 / 任一分类 / 任一标签 / 一个分组标题。</summary>
public sealed class LibraryNavItem
{
    /// <summary>
    /// A header carries a label but is not clickable, so its FilterKey is not used for filtering.
    /// </summary>
    public string Label { get; init; } = string.Empty;
    /// <summary>命中数。</summary>
    public int Count { get; init; }
    /// <summary>分组标题：只作小标题、不响应点击（如「已安装」「推荐」）。</summary>
    public bool IsHeader { get; init; }
    /// <summary>过滤键。</summary>
    public string? FilterKey { get; init; }
}
