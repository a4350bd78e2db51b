namespace BRINOTRO.TrayTool.Plugins.Zallador.Models;

/// <summary>
/// 已解析的侧边栏板块(或分隔符)。
/// </summary>
internal sealed record ZalladorSection
{
    /// <summary>板块唯一标识。</summary>
    public required string Id { get; init; }

    /// <summary>显示名。</summary>
    public required string DisplayName { get; init; }

    /// <summary>Glyph / emoji 图标。</summary>
    public required string Glyph { get; init; }

    /// <summary>目标 URL。</summary>
    public required string Url { get; init; }

    /// <summary>来源。</summary>
    public required string Origin { get; init; }

    /// <summary>板块类型。</summary>
    public required SectionKind Kind { get; init; }

    /// <summary>是否启用。</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Enabled=false 时的灰显原因。</summary>
    public string? DisabledReason { get; init; }

    /// <summary>是否内置板块。</summary>
    public bool IsBuiltIn { get; init; } = true;

    /// <summary>所属分组头名。</summary>
    public string? GroupHeader { get; init; }

    /// <summary>是否在侧边栏可见。</summary>
    public bool VisibleInRail { get; init; } = true;

    /// <summary>是否支持 Player 模式。</summary>
    public bool SupportsPlayer { get; init; }

    /// <summary>是否支持 GEO 模式。</summary>
    public bool SupportsGeo { get; init; }

    /// <summary>Disabled / Separator 不可导航。</summary>
    public bool IsNavigable =>
        Kind is SectionKind.Disabled or SectionKind.Separator ? false : Enabled;
}
