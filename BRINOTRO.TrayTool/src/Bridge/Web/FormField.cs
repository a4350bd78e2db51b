namespace BRINOTRO.TrayTool.Bridge.Web;

/// <summary>
/// 从网页表单元素构造的字段描述
/// </summary>
public sealed record FormField(
    string FieldKey,
    string Label,
    string Placeholder,
    string InputType,
    bool IsRequired,
    bool IsSensitive);
