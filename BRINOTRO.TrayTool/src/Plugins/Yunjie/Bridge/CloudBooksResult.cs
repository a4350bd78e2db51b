/*
 * Carries one fetch of the cloud book list. Ok fixes status 200 with no error, and Failed returns
 * an empty list plus the status and message. Callers branch on Success or IsUnauthorized.
 */
using BRINOTRO.TrayTool.Plugins.Yunjie.Models;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Bridge;

/// <summary>云界书列表的拉取结果：书目、HTTP 状态码与错误信息。</summary>
internal readonly record struct CloudBooksResult(
    IReadOnlyList<CloudBookEntry> Books,
    int HttpStatus,
    string Error)
{
    public static CloudBooksResult Ok(IReadOnlyList<CloudBookEntry> b) => new(b, 200, null);
    public static CloudBooksResult Failed(int status, string err) =>
        new(Array.Empty<CloudBookEntry>(), status, err);

    public bool IsUnauthorized => HttpStatus is 401 or 403;
    public bool Success => HttpStatus == 200 && Error is null;
}
