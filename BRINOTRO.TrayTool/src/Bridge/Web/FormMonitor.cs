namespace BRINOTRO.TrayTool.Bridge.Web;

/// <summary>表单字段检测结果</summary>
public sealed record FormDetectResult(
    FormType Type,
    List<FormField> Fields,
    bool ShouldTrigger,
    string SuggestPrompt);

/// <summary>表单字段匹配结果</summary>
public sealed record FormFieldMatch(
    FormField Field,
    string? ProfileFieldName,
    string? FillValue,
    float Confidence,
    MatchMethod Method);

/// <summary>表单填充预览</summary>
public sealed record FormFillPreview(
    string? ProfileId,
    string? ProfileName,
    string PageUrl,
    int MatchedCount,
    int UnmatchedCount,
    int SensitiveCount,
    List<FormFieldMatch> Matches);
