namespace BRINOTRO.TrayTool.Bridge.Web;

/// <summary>
/// 单 URL 抓取结果。
/// </summary>
public sealed record WebFetchResult(
    bool Success,
    int StatusCode,
    string Content,
    string FinalUrl,
    string Error,
    long DurationMs);
