/*
 * Turns a web request into a screenshot or form analysis on a shared browser. ExecuteAsync parses
 * the text into a sub-operation and URL with ParseArgs and checks the URL against UrlPattern. It
 * then takes the single-slot lock and hands off to ExecuteScreenshotAsync or ExecuteFormAsync.
 * Progress and final text go through the optional stream callback, and the final text is also
 * returned in the CapabilityResult. The lock is held for the whole sub-operation, so a second
 * request waits behind the first.
 */
using BRINOTRO.TrayTool.Bridge.Web;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Intent;
using BRINOTRO.TrayTool.SpryClaw.Protocol;

namespace BRINOTRO.TrayTool.SpryClaw.Adapters;

/// <summary>
/// Web 自动化适配器。
/// 负责将用户意图映射到 WebPageCapture / FormMateService。
/// 加锁保证同一浏览器实例串行访问。
/// </summary>
public sealed class WebCapabilityAdapter : ISpryCapabilityAdapter
{
    /// <summary>
    /// Capacity 1 keeps all screenshot and form requests on the shared browser instance one at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _webLock = new(1, 1);
    /// <summary>
    /// The wait observes ct, and it sits outside the try in ExecuteAsync. A cancelled wait
    /// therefore throws out to the caller instead of becoming Abort, and Release is never reached
    /// for a slot that was not taken.
    /// </summary>
    private const int WebLockTimeoutMs = 30_000;
    private const string Tag = "[WebAdapter]";

    // URL 安全校验
    private static readonly System.Text.RegularExpressions.Regex UrlPattern =
        new(@"^https?://[^\s]{3,500}$", System.Text.RegularExpressions.RegexOptions.Compiled
            | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public string Name => "WebAdapter";
    public int Priority => 25;

    public bool CanHandle(IntentResult intent)
    {
        return intent.Category == IntentCategory.WebAction
            || (intent.Category == IntentCategory.BuiltinCommand
                && string.Equals(intent.CommandOrSkillName, "web", StringComparison.OrdinalIgnoreCase));
    }

    public async Task<CapabilityResult> ExecuteAsync(
        CapabilityRequest request,
        StreamChunkCallback? onChunk,
        CancellationToken ct)
    {
        var sessionKey = request.Session.Key;
        var intent = request.Intent;

        // /web <subCommand> <url>  或  /web <url>（默认 screenshot）
        ParseArgs(intent.Args ?? request.UserText, out var subOp, out var url);

        // Only a null Args falls back to UserText, so an empty or blank Args ends up here. The url
        // is also empty for "/web" alone or for a sub-command with no operand, e.g. "/web form".
        if (string.IsNullOrWhiteSpace(url))
        {
            var hint = "请提供网页 URL，格式：\n`/web screenshot https://example.com`\n`/web form https://example.com`";
            await SendChunkAsync(onChunk, sessionKey, hint, isFinal: true, ct);
            return CapabilityResult.Err(hint);
        }

        if (!UrlPattern.IsMatch(url))
        {
            var urlErrCard = OcCardTemplates.ErrorCard("Web 操作",
                $"URL 格式不合法：`{url}`",
                "请使用 http:// 或 https:// 开头的完整 URL",
                "INVALID_URL");
            await SendChunkAsync(onChunk, sessionKey, urlErrCard, isFinal: true, ct);
            return CapabilityResult.Err(urlErrCard);
        }

        SpryLogger.Instance.Debug(Tag, $"Web 请求: session={sessionKey} op={subOp} url={url}");

        if (!await _webLock.WaitAsync(WebLockTimeoutMs, ct).ConfigureAwait(false))
        {
            var busy = OcCardTemplates.BusyCard("Web 浏览器实例繁忙");
            await SendChunkAsync(onChunk, sessionKey, busy, isFinal: true, ct);
            return CapabilityResult.Err(busy);
        }

        try
        {
            // Any sub-operation other than "form" falls back to a screenshot.
            return subOp switch
            {
                "form" => await ExecuteFormAsync(sessionKey, url, onChunk, ct),
                _ => await ExecuteScreenshotAsync(sessionKey, url, onChunk, ct)
            };
        }
        catch (OperationCanceledException)
        {
            // Both sub-operations catch every exception around their browser calls, including
            // OperationCanceledException. So cancellation during a capture or form analysis comes
            // back as an Err card from them, not through this Abort path.
            SpryLogger.Instance.Info(Tag, $"Web 操作已取消: session={sessionKey}");
            return CapabilityResult.Abort();
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Error(Tag, $"Web 操作异常: session={sessionKey}", ex);
            var errCard = OcCardTemplates.ErrorCard("Web 操作", $"执行时发生错误：{ex.Message}",
                "请确认 ChromeDriver 已启动并且网络可访问");
            await SendChunkAsync(onChunk, sessionKey, errCard, isFinal: true, ct);
            return CapabilityResult.Err(errCard, ex.Message);
        }
        finally
        {
            // Runs only after WaitAsync returned true, so each release matches one taken slot.
            _webLock.Release();
        }
    }

    private static async Task<CapabilityResult> ExecuteScreenshotAsync(
        string sessionKey,
        string url,
        StreamChunkCallback? onChunk,
        CancellationToken ct)
    {
        // 第一步：推送“正在打开…”
        await SendChunkAsync(onChunk, sessionKey,
            $"📸 **截图中**：正在打开 {url} …", isFinal: false, ct);

        // Only the length of the returned string is used. It goes into the log and decides whether
        // the card gets the placeholder text.
        string base64;
        try
        {
            // The url is shown to the user but not passed here; the capture uses whatever page the
            // browser already has open.
            base64 = await WebPageCapture.Instance.CapturePageAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // This also catches OperationCanceledException, so a cancelled capture shows a
            // failed-capture card.
            SpryLogger.Instance.Warn(Tag, $"截图失败: url={url} err={ex.Message}");
            var errCard = OcCardTemplates.WebCaptureCard(url, success: false, null, errorMsg: ex.Message);
            await SendChunkAsync(onChunk, sessionKey, errCard, isFinal: true, ct);
            return CapabilityResult.Err(errCard, ex.Message);
        }

        // An empty capture gives the card a null ocrText. Any non-empty capture gets the fixed
        // "[generated]" placeholder.
        var card = OcCardTemplates.WebCaptureCard(url, success: true,
            ocrText: base64.Length > 0 ? "[generated]" : null);

        SpryLogger.Instance.Info(Tag, $"截图完成: session={sessionKey} url={url} base64len={base64.Length}");
        await SendChunkAsync(onChunk, sessionKey, card, isFinal: true, ct);
        return CapabilityResult.Ok(card);
    }

    private static async Task<CapabilityResult> ExecuteFormAsync(
        string sessionKey,
        string url,
        StreamChunkCallback? onChunk,
        CancellationToken ct)
    {
        await SendChunkAsync(onChunk, sessionKey,
            $"📋 **表单分析中**：正在分析 {url} 的表单结构 …", isFinal: false, ct);

        string fieldList;
        try
        {
            // The HTML also comes from the currently open page, not from url.
            var html = await WebPageCapture.Instance.GetPageHtmlAsync(ct).ConfigureAwait(false);
            var detectResult = await FormMateService.Instance.DetectFormAsync(html, ct).ConfigureAwait(false);

            // A null result and a result with zero fields are treated alike: the error card is
            // sent and returned as Err.
            if (detectResult is null || detectResult.Fields.Count == 0)
            {
                var noField = OcCardTemplates.ErrorCard(
                    "表单分析", $"未在 {url} 上发现可填充的表单字段。",
                    "请确认页面包含 HTML 表单，并且 ChromeDriver 已打开该页面");
                await SendChunkAsync(onChunk, sessionKey, noField, isFinal: true, ct);
                return CapabilityResult.Err(noField);
            }

            // The list has a header with the count, then one line per field, with required fields
            // marked. For example, a required field with key "name" and label "Name" becomes "-
            // `name` — Name *(必填)*".
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"📋 **表单字段（共 {detectResult.Fields.Count} 个）**：");
            sb.AppendLine();
            foreach (var field in detectResult.Fields)
            {
                var req = field.IsRequired ? " *(必填)*" : "";
                sb.AppendLine($"- `{field.FieldKey}` — {field.Label}{req}");
            }
            sb.AppendLine();
            sb.AppendLine("使用格式填值：`/skill web-form url=<url> field1=value1 field2=value2`");

            // TrimEnd drops the trailing newline left by the last AppendLine.
            fieldList = sb.ToString().TrimEnd();

            await SendChunkAsync(onChunk, sessionKey, fieldList, isFinal: true, ct);
            SpryLogger.Instance.Info(Tag, $"表单分析完成: session={sessionKey} url={url} fields={detectResult.Fields.Count}");
            return CapabilityResult.Ok(fieldList);
        }
        catch (Exception ex)
        {
            // This covers reading the HTML, detection and the final send. The fieldList variable
            // is reused to hold the error card.
            SpryLogger.Instance.Warn(Tag, $"表单分析异常: url={url} err={ex.Message}");
            fieldList = OcCardTemplates.ErrorCard("表单分析", $"分析失败：{ex.Message}",
                "请确认 CDP 浏览器已打开目标页面");
            await SendChunkAsync(onChunk, sessionKey, fieldList, isFinal: true, ct);
            return CapabilityResult.Err(fieldList, ex.Message);
        }
    }

    /// <summary>解析 /web &lt;sub&gt; &lt;url&gt; 或 /web &lt;url&gt;。</summary>
    private static void ParseArgs(string raw, out string subOp, out string url)
    {
        // These defaults stand when raw is blank or holds only the prefix, so the caller sees an
        // empty url.
        subOp = "screenshot";
        url = string.Empty;

        if (string.IsNullOrWhiteSpace(raw))
            return;

        var s = raw.Trim();
        // Any text starting with those four characters is stripped, case-insensitively. For
        // example, "/webx a" leaves "x a".
        if (s.StartsWith("/web", StringComparison.OrdinalIgnoreCase))
            s = s[4..].TrimStart();

        if (string.IsNullOrWhiteSpace(s))
            return;

        // Limit 2 keeps everything after the first space as the url, so a trailing operand with
        // spaces stays whole and then fails UrlPattern.
        var parts = s.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;

        var first = parts[0].ToLowerInvariant();
        // Matching is case-insensitive through ToLowerInvariant. "snap" and "capture" are aliases
        // for screenshot, and "fill" is an alias for form.
        if (first is "screenshot" or "snap" or "capture")
        {
            subOp = "screenshot";
            url = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        }
        else if (first is "form" or "fill")
        {
            subOp = "form";
            url = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        }
        else if (parts[0].StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // 直接裸 URL，默认为 screenshot
            subOp = "screenshot";
            url = parts[0].Trim();
        }
        else
        {
            // 无效子命令 → 视为 url
            url = s;
        }
    }

    private static async Task SendChunkAsync(
        StreamChunkCallback? onChunk,
        string sessionKey,
        string text,
        bool isFinal,
        CancellationToken ct)
    {
        // With no callback nothing is streamed. Only OperationCanceledException from the callback
        // is swallowed; other exceptions reach the caller.
        if (onChunk is null) return;
        try { await onChunk(sessionKey, text, isFinal).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
    }
}
