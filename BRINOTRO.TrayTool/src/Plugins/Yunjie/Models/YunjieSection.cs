namespace BRINOTRO.TrayTool.Plugins.Yunjie.Models;

/// <summary>
/// 板块注册表里的一行。
/// </summary>
internal sealed record YunjieSection
{
    /// <summary>
    /// Required init-only members must be set when the record is created, so a row can never miss
    /// its Id, Url, Origin or Kind.
    /// </summary>
    public required string Id { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>图标字符串（如 "\uE8A5"）</summary>
    public required string Glyph { get; init; }

    /// <summary>
    /// Kept as a plain string; nothing here checks that it is a valid absolute URL.
    /// </summary>
    public required string Url { get; init; }

    /// <summary>
    /// 所属源
    /// </summary>
    public required string Origin { get; init; }

    /// <summary>
    /// Required like the other core fields, so every registered section states its kind.
    /// </summary>
    public required SectionKind Kind { get; init; }

    /// <summary>停用不是删除</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>停用原因</summary>
    public string DisabledReason { get; init; }

    /// <summary>
    /// 内置板块 true，用户新增的自定义板块 false
    /// </summary>
    public bool IsBuiltIn { get; init; } = true;

    /// <summary>
    /// 组头文案 —— 非空时，在本板块前打一个分隔标签、开一个新组。
    /// </summary>
    public string GroupHeader { get; init; }
}
