/*
 * Holds one set of already-normalized selections before resolution. Every selection is optional
 * and is set only at construction through init accessors. UseUserDefaults stays true unless a
 * caller sets it to false.
 */
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>解析前的已规范化输入（筛选条 ∪ 内容模板 ∪ 用户默认值）。均为显式筛选条选择（可空）。</summary>
internal sealed record PrefResolveInput
{
    public string? TemplateId { get; init; }
    /// <summary>找「类似」模式的参照故事。</summary>
    public string? LikeStoryId { get; init; }

    public string? UsageScenario { get; init; }
    public string? Language { get; init; }
    public string? NarrativeStyle { get; init; }
    public string? ContentDuration { get; init; }

    /// <summary>内容类型交集（首位 = 主类型）。</summary>
    public List<string> ContentTypes { get; init; }

    /// <summary>内容类型排除。</summary>
    public List<string> BlockedTypes { get; init; }

    public string? VisualTheme { get; init; }
    public string? SocialMode { get; init; }

    /// <summary>false → 不引入用户默认值。</summary>
    public bool UseUserDefaults { get; init; } = true;
}
