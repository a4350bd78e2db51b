using BRINOTRO.TrayTool.I18n;

namespace BRINOTRO.TrayTool.UI.Design;

/// <summary>
/// Canvas 状态项的「视觉属性」——字形 / 显示文本 / 颜色 / 语调。
/// 单一权威：所有状态显示（在线服务 / 需管理员 / 组件安装 / 权限状态 /
/// 配置置信度 / 插件启停）共用此结构,从而显示一致。
/// </summary>
public readonly record struct TtStatusVisual
{
    /// <summary>状态字形。</summary>
    public required string Glyph { get; init; }

    /// <summary>人话显示文本（中文）。</summary>
    public required string Label { get; init; }

    /// <summary>语义颜色的 CSS 字面量（形如 "#40D0A0"），经 <see cref="TtStatusTokens.ColorOf"/> 取源。</summary>
    public required string Color { get; init; }

    /// <summary>语调（语义驱动渲染）。</summary>
    public required TtTone Tone { get; init; }

    /// <summary>便于显示的「字形 + 文本」组合，如「✦ 已就绪」。</summary>
    public string Display => $"{Glyph} {Label}";
}
