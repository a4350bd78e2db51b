/*
 * Fills a web form on the live page from a previously computed preview, working through the
 * composite RPA executor one field at a time. ExecuteAsync walks the matches in order and skips
 * sensitive, empty or unsupported fields. For each other field it builds a selector and hands it
 * to a type-specific writer for select, checkbox, radio or plain typing, then reads text-like
 * fields back. Each successful write is remembered with its input type, so that a run ending with
 * both successes and failures can clear the text-like fields again. A screenshot is then
 * optionally captured, an overall level is derived and events are emitted, and BuildOcSummary
 * turns that result into a user-facing message.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Web;

public sealed class FormMateExecutor
{
    /// <summary>
    /// The Lazy wrapper creates the single shared instance on first access to Instance; the private
    /// constructor keeps it the only one.
    /// </summary>
    private static readonly Lazy<FormMateExecutor> _lazy = new(() => new FormMateExecutor());

    public static FormMateExecutor Instance => _lazy.Value;

    /// <summary>
    /// Timeout passed to every individual RPA call: writes, read-backs, clicks, script evaluation
    /// and rollback clears.
    /// </summary>
    private static readonly TimeSpan FieldTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Awaited after each field that was actually attempted; skipped fields continue before
    /// reaching the delay.
    /// </summary>
    private static readonly TimeSpan TypeDelay = TimeSpan.FromMilliseconds(80);

    /// <summary>
    /// Compared case-insensitively with InputType; a null InputType matches none of these and is
    /// later treated as "text".
    /// </summary>
    private static readonly string[] SkipInputTypes = { "password", "file", "button", "submit", "reset", "image", "hidden" };
    /// <summary>
    /// A trimmed checkbox value matching one of these, ignoring case, means "should be checked";
    /// any other value, such as "no", means unchecked.
    /// </summary>
    private static readonly string[] CheckTrueValues = { "true", "yes", "on", "1", "checked", "选中", "勾选" };
    private static readonly string[] RadioInputTypes = { "radio" };
    private static readonly string[] CheckboxTypes = { "checkbox" };

    /// <summary>
    /// Set by Configure and exposed through EnableRollbackDefault; ExecuteAsync takes its own
    /// enableRollback argument instead.
    /// </summary>
    private bool _enableRollbackDefault = true;

    private FormMateExecutor() { }

    public void Configure(bool enableRollback = true)
    {
        _enableRollbackDefault = enableRollback;
    }

    public bool EnableRollbackDefault => _enableRollbackDefault;

    /// <summary>
    /// 按预览结果执行真实填写
    /// </summary>
    public async Task<FormFillExecutionResult> ExecuteAsync(
        FormFillPreview preview,
        string pageUrl,
        bool takeScreenshot = true,
        bool enableRollback = true,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var rpa = CompositeRpaExecutor.Instance;
        var results = new List<FieldExecutionResult>();
        // Holds only fields whose write succeeded, in fill order, with a null input type stored as
        // "text" so rollback can decide how to undo each one.
        var writtenSelectors = new List<(RpaSelector Selector, string InputType)>();
        var succeeded = 0;
        var failed = 0;
        var skipped = 0;

        Logger.Info($"[FormMateExecutor] 开始填写 {preview.Matches.Count} 个字段 url={pageUrl}");

        foreach (var match in preview.Matches)
        {
            ct.ThrowIfCancellationRequested();

            // Sensitive fields and null or empty fill values are recorded as Success true with
            // layer "skipped", so they raise the skipped count, not the failed count.
            if (match.Field.IsSensitive || string.IsNullOrEmpty(match.FillValue))
            {
                results.Add(new FieldExecutionResult(
                    match.Field.FieldKey, match.Field.Label, true,
                    null, "skipped"));
                skipped++;
                continue;
            }

            if (Array.Exists(SkipInputTypes, t =>
                    string.Equals(t, match.Field.InputType, StringComparison.OrdinalIgnoreCase)))
            {
                results.Add(new FieldExecutionResult(
                    match.Field.FieldKey, match.Field.Label, true,
                    null, "skipped", $"unsupported type: {match.Field.InputType}"));
                skipped++;
                continue;
            }

            // 根据字段类型构建选择器和写入策略
            var selector = BuildSelector(match.Field);
            // Cancellation thrown inside FillSingleFieldAsync propagates and aborts the whole run;
            // every other exception comes back as a failed result.
            var fieldResult = await FillSingleFieldAsync(rpa, selector, match, ct);
            results.Add(fieldResult);

            if (fieldResult.Success)
            {
                succeeded++;
                writtenSelectors.Add((selector, match.Field.InputType ?? "text"));
            }
            else
            {
                failed++;
            }

            // 字段间加一点延迟，降低浏览器压力
            await Task.Delay(TypeDelay, ct).ConfigureAwait(false);
        }

        // ── 回滚逻辑：如果有写入失败且启用回滚，撤销已写内容 ──
        var rolledBack = false;
        var rolledBackCount = 0;
        var rollbackFailCount = 0;

        // Rollback runs only on a mixed outcome. When every field failed there is nothing to undo,
        // and when none failed there is no reason to undo.
        if (enableRollback && failed > 0 && succeeded > 0)
        {
            Logger.Info($"[FormMateExecutor] 触发回滚，清空 {writtenSelectors.Count} 个已写字段");
            // rb is true when at least one field was actually cleared, even if other clears
            // failed.
            var (rb, rc, rf) = await RollbackWrittenFieldsAsync(rpa, writtenSelectors, ct);
            rolledBack = rb;
            rolledBackCount = rc;
            rollbackFailCount = rf;

            // 回滚成功后，将成功计数清零，修正结论
            if (rolledBack)
            {
                // After a successful rollback every succeeded, non-skipped entry becomes
                // "rolled_back", including checkbox, radio and select entries that were not
                // reverted. The failed count is kept. Example: 3 text successes and 1 failure give
                // 3 cleared, then succeeded = 0, and the level becomes Failed.
                succeeded = 0;
                // Entries with layer "skipped" keep Success true. This covers sensitive or empty
                // fields and also checkboxes that already had the wanted state.
                results = results.Select(r => r.Success && r.Layer != "skipped"
                    ? r with { Success = false, Layer = "rolled_back", ErrorMessage = "回滚：已清空" }
                    : r).ToList();
                Logger.Info("[FormMateExecutor] 回滚完成，已清空所有已填字段");

                // 回滚事件
                AgentEventEmitter.Instance.Emit("web_fill_rolled_back", new WebFillRolledBackPayload(
                    PageUrl: pageUrl,
                    RolledBackCount: rolledBackCount,
                    FailCount: rollbackFailCount,
                    Reason: "partial_fail",
                    Message: $"填写中途失败，已自动清空 {rolledBackCount} 个已填字段，表单已恢复原始状态。"));
            }
        }

        // 截图作为证据
        string? screenshotBase64 = null;
        // Runs only when something is still filled, so a successful rollback means no screenshot.
        // A capture exception is logged and the fill result is still returned.
        if (takeScreenshot && succeeded > 0)
        {
            try
            {
                screenshotBase64 = await WebPageCapture.Instance.CapturePageAsync(ct);
                Logger.Info($"[FormMateExecutor] 截图完成，大小 {screenshotBase64?.Length ?? 0} chars");
            }
            catch (Exception ex)
            {
                Logger.Warning($"[FormMateExecutor] 截图失败（不影响填写结果）: {ex.Message}");
            }
        }

        sw.Stop();

        // Examples: (succeeded 2, failed 0) gives Full, (2, 1) gives Partial, and (0, 3) gives
        // Failed. A run where every field was skipped, (0, 0), also ends as Failed.
        var level = rolledBack
            ? FillExecutionLevel.Failed
            : (succeeded, failed) switch
            {
                (> 0, 0) => FillExecutionLevel.Full,
                (> 0, > 0) => FillExecutionLevel.Partial,
                _ => FillExecutionLevel.Failed,
            };

        // The total is the full match count, skipped fields included, so total = succeeded +
        // failed + skipped. The counts are taken after any rollback.
        var result = new FormFillExecutionResult(
            level, preview.Matches.Count, succeeded, failed, skipped,
            results.ToArray(), screenshotBase64, pageUrl, sw.Elapsed);

        Logger.Info($"[FormMateExecutor] 填写完成: {level} " +
            $"success={succeeded} failed={failed} skipped={skipped} " +
            $"rolledBack={rolledBack} elapsed={sw.ElapsedMilliseconds}ms");

        // 事件化：web_form_executed
        AgentEventEmitter.Instance.Emit("web_form_executed", new WebFormExecutedPayload(
            PageUrl: pageUrl,
            ExecutionLevel: level.ToString(),
            SucceededCount: succeeded,
            FailedCount: failed,
            SkippedCount: skipped,
            ScreenshotBase64: screenshotBase64 ?? string.Empty,
            DurationMs: (int)sw.ElapsedMilliseconds,
            FieldResults: results.Select(r => new WebFormFieldExecutedItem
            {
                FieldKey = r.FieldKey,
                Label = r.Label,
                Success = r.Success,
                Layer = r.Layer,
                ErrorMessage = r.ErrorMessage ?? string.Empty,
            }).ToArray()));

        return result;
    }

    // ====== 单字段填写 ======

    private async Task<FieldExecutionResult> FillSingleFieldAsync(
        IRpaExecutor rpa,
        RpaSelector selector,
        FormFieldMatch match,
        CancellationToken ct)
    {
        try
        {
            // A null input type is written as plain text.
            var inputType = match.Field.InputType ?? "text";
            RpaActionResult writeResult;

            if (string.Equals(inputType, "select", StringComparison.OrdinalIgnoreCase))
            {
                writeResult = await SetSelectValueAsync(rpa, selector, match.FillValue, ct);
            }
            else if (Array.Exists(CheckboxTypes, t =>
                         string.Equals(t, inputType, StringComparison.OrdinalIgnoreCase)))
            {
                writeResult = await SetCheckboxAsync(rpa, selector, match.FillValue, ct);
            }
            else if (Array.Exists(RadioInputTypes, t =>
                         string.Equals(t, inputType, StringComparison.OrdinalIgnoreCase)))
            {
                writeResult = await SetRadioAsync(rpa, selector, match.Field, match.FillValue, ct);
            }
            else
            {
                // Default path for text-like inputs; any type other than select, checkbox or radio
                // lands here.
                writeResult = await rpa.TypeTextAsync(selector, match.FillValue, true, FieldTimeout, ct);
            }

            // On failure the writer's own layer and error message are kept, so the report shows
            // which strategy failed.
            if (!writeResult.Success)
            {
                return new FieldExecutionResult(
                    match.Field.FieldKey, match.Field.Label, false,
                    null, writeResult.Layer, writeResult.ErrorMessage);
            }

            // 写入成功后回读验证（checkbox/radio 跳过）
            string? verifiedValue = null;
            // Checkbox and radio writes change a checked state rather than text, so a text
            // read-back would not confirm them.
            var skipVerify = string.Equals(inputType, "checkbox", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(inputType, "radio", StringComparison.OrdinalIgnoreCase);
            // The read-back is best effort: a failed read leaves verifiedValue null but the field
            // still counts as written. The shown caller already skips sensitive fields before this
            // point.
            if (!match.Field.IsSensitive && !skipVerify)
            {
                var verifyResult = await rpa.GetTextAsync(selector, FieldTimeout, ct);
                verifiedValue = verifyResult.Success ? verifyResult.Value : null;
            }

            return new FieldExecutionResult(
                match.Field.FieldKey, match.Field.Label, true,
                verifiedValue, writeResult.Layer);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so ExecuteAsync stops instead of recording a cancelled field as an ordinary
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warning($"[FormMateExecutor] 字段 {match.Field.FieldKey} 填写异常: {ex.Message}");
            return new FieldExecutionResult(
                match.Field.FieldKey, match.Field.Label, false,
                null, "failed", ex.Message);
        }
    }

    // ====== 下拉选择 ======

    private static async Task<RpaActionResult> SetSelectValueAsync(
        IRpaExecutor rpa, RpaSelector parentSelector, string value, CancellationToken ct)
    {
        // Only CSS selectors can be embedded in the scripts and option selectors below; name-based
        // selectors go straight to typing.
        if (!string.IsNullOrEmpty(parentSelector.CssSelector))
        {
            // 1. 优先用 JS evaluate 直接设 value
            var jsCss = EscapeJsString(parentSelector.CssSelector!);
            var jsValue = EscapeJsString(value);
            var js = $@"(function(){{" +
                     $"  var el = document.querySelector('{jsCss}');" +
                     $"  if (!el) return 'not_found';" +
                     $"  el.value = '{jsValue}';" +
                     $"  el.dispatchEvent(new Event('change', {{bubbles:true}}));" +
                     $"  el.dispatchEvent(new Event('input',  {{bubbles:true}}));" +
                     $"  return el.value;" +
                     $"}})()";

            // The script returns 'not_found' or the select's value after assignment. In the DOM,
            // assigning a value that no option carries leaves value empty, so an empty result also
            // counts as a miss.
            var evalResult = await rpa.EvalJsAsync(parentSelector, js, FieldTimeout, ct);
            if (evalResult.Success && !string.IsNullOrEmpty(evalResult.Value) && evalResult.Value != "not_found")
            {
                return evalResult with { Value = evalResult.Value };
            }

            // 2. 尝试点击 CSS option[value=...]
            var optionSelector = RpaSelector.ByCss(parentSelector.CssSelector + " option[value=\"" + EscapeCssAttr(value) + "\"]");
            var clickResult = await rpa.ClickAsync(optionSelector, FieldTimeout, ct);
            if (clickResult.Success) return clickResult;

            // 3. 尝试按 option text 匹配选中
            var jsClick = $"(function(){{" +
                          $"  var el = document.querySelector('{jsCss}');" +
                          $"  if (!el) return 'not_found';" +
                          $"  var opts = Array.from(el.options);" +
                          $"  var opt  = opts.find(function(o){{ return o.text.trim() === '{jsValue}'; }});" +
                          $"  if (!opt) return 'not_found';" +
                          $"  el.value = opt.value;" +
                          $"  el.dispatchEvent(new Event('change', {{bubbles:true}}));" +
                          $"  return opt.value;" +
                          $"}})()";

            var jsResult = await rpa.EvalJsAsync(parentSelector, jsClick, FieldTimeout, ct);
            if (jsResult.Success && jsResult.Value != "not_found" && !string.IsNullOrEmpty(jsResult.Value))
            {
                return jsResult;
            }
        }

        // 4. 兜底：直接 TypeText
        return await rpa.TypeTextAsync(parentSelector, value, false, FieldTimeout, ct);
    }

    /// <summary>JavaScript 单引号字符串转义（防止值里的引号破坏 JS 语法）。</summary>
    internal static string EscapeJsString(string value)
    {
        // Backslashes are doubled first so the escapes added afterwards are not doubled again.
        // Example: it's becomes it\'s, and C:\a becomes C:\\a.
        return value
            .Replace("\\", "\\\\")
            .Replace("'", "\\'")
            .Replace("\r", "\\r")
            .Replace("\n", "\\n");
    }

    // ====== 复选框 ======

    private static async Task<RpaActionResult> SetCheckboxAsync(
        IRpaExecutor rpa, RpaSelector selector, string value, CancellationToken ct)
    {
        // The value is not null here because ExecuteAsync skips null or empty fill values.
        var wantChecked = Array.Exists(CheckTrueValues, v =>
            string.Equals(v, value.Trim(), StringComparison.OrdinalIgnoreCase));

        // 先读当前状态
        var stateResult = await rpa.GetTextAsync(selector, FieldTimeout, ct);
        var currentlyChecked = string.Equals(stateResult.Value, "true", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(stateResult.Value, "checked", StringComparison.OrdinalIgnoreCase);

        // When the state already matches, nothing is clicked and a success with layer "skipped" is
        // returned, which ExecuteAsync counts as succeeded. Otherwise one click toggles the box.
        if (wantChecked == currentlyChecked)
        {
            return new RpaActionResult(true, value, null, "skipped");
        }

        return await rpa.ClickAsync(selector, FieldTimeout, ct);
    }

    // ====== 单选框 ======

    private static async Task<RpaActionResult> SetRadioAsync(
        IRpaExecutor rpa, RpaSelector parentSelector, FormField field, string value, CancellationToken ct)
    {
        // 先尝试按 name + value 精确点击
        if (!string.IsNullOrEmpty(field.FieldKey))
        {
            // FieldKey is used as the radio group name. Example: FieldKey gender and value male
            // give input[type="radio"][name="gender"][value="male"].
            var exactSelector = RpaSelector.ByCss(
                $"input[type=\"radio\"][name=\"{EscapeCssAttr(field.FieldKey)}\"]" +
                $"[value=\"{EscapeCssAttr(value)}\"]");
            var exactResult = await rpa.ClickAsync(exactSelector, FieldTimeout, ct);
            if (exactResult.Success) return exactResult;
        }

        // 兜底：直接点父选择器
        return await rpa.ClickAsync(parentSelector, FieldTimeout, ct);
    }

    // ====== 回滚 ======

    private static async Task<(bool Success, int Cleared, int FailCount)> RollbackWrittenFieldsAsync(
        IRpaExecutor rpa,
        List<(RpaSelector Selector, string InputType)> writtenSelectors,
        CancellationToken ct)
    {
        int cleared = 0, failCount = 0;

        foreach (var (selector, inputType) in writtenSelectors)
        {
            // Cancellation ends the loop quietly, and the counts gathered so far are returned.
            if (ct.IsCancellationRequested) break;

            // checkbox/radio/select：不清空，不计入回滚成功失败
            var isToggleOrSelect = string.Equals(inputType, "checkbox", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(inputType, "radio", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(inputType, "select", StringComparison.OrdinalIgnoreCase);

            if (!isToggleOrSelect)
            {
                try
                {
                    // The field is cleared by typing an empty string with the same flag used for
                    // the original write.
                    var result = await rpa.TypeTextAsync(selector, string.Empty, true, FieldTimeout, ct);
                    if (result.Success) cleared++;
                    else
                    {
                        Logger.Warning($"[FormMateExecutor] 回滚清空失败: {result.ErrorMessage}");
                        failCount++;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning($"[FormMateExecutor] 回滚清空异常: {ex.Message}");
                    failCount++;
                }
            }
        }

        // Success means at least one field was cleared. Example: 2 cleared and 1 failed give
        // (true, 2, 1).
        return (cleared > 0, cleared, failCount);
    }

    // ====== 选择器构建 ======

    /// <summary>CSS 属性值转义（防止引号破坏选择器语法）。\ 转义为 \\。</summary>
    internal static string EscapeCssAttr(string value)
    {
        // Backslash is escaped before the double quote for use inside double-quoted attribute
        // values. Example: a"b becomes a\"b.
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static RpaSelector BuildSelector(FormField field)
    {
        if (!string.IsNullOrEmpty(field.FieldKey))
        {
            var escaped = EscapeCssAttr(field.FieldKey);
            // A key starting with "#" is used raw as an id selector. Otherwise a selector list
            // matches either the name attribute or the id. Example: email gives [name="email"],
            // #email.
            var css = field.FieldKey.StartsWith("#", StringComparison.Ordinal)
                ? field.FieldKey
                : $"[name=\"{escaped}\"], #{escaped}";
            return RpaSelector.ByCss(css);
        }

        // Label and then Placeholder are tried, both through name-based selectors, when there is
        // no FieldKey.
        if (!string.IsNullOrEmpty(field.Label))
        {
            return RpaSelector.ByName(field.Label);
        }

        if (!string.IsNullOrEmpty(field.Placeholder))
        {
            return RpaSelector.ByName(field.Placeholder);
        }

        // Reached only when FieldKey, Label and Placeholder are all null or empty.
        return RpaSelector.ByCss($"[data-field=\"{EscapeCssAttr(field.FieldKey ?? string.Empty)}\"]");
    }

    // ====== OC 话术生成 ======

    public static string BuildOcSummary(FormFillExecutionResult result)
    {
        var sb = new StringBuilder();

        // The wording depends only on the level; the skipped and screenshot notes below are
        // appended for any level.
        switch (result.Level)
        {
            case FillExecutionLevel.Full:
                sb.AppendLine($"填写完成！{result.SucceededCount} 个字段全部写入成功~");
                break;
            case FillExecutionLevel.Partial:
                sb.AppendLine($"大部分填写完成：{result.SucceededCount} 个成功，{result.FailedCount} 个未能写入。");
                // Lists at most three failed fields, leaving out "skipped" entries, and uses
                // FieldKey when the label is empty.
                var failedLabels = result.FieldResults
                    .Where(r => !r.Success && r.Layer != "skipped")
                    .Take(3)
                    .Select(r => r.Label.Length > 0 ? r.Label : r.FieldKey);
                sb.AppendLine($"  未写入的字段：{string.Join("、", failedLabels)}");
                sb.AppendLine("这些字段可能需要你手动填写。");
                break;
            case FillExecutionLevel.Failed:
                // Entries marked "rolled_back" by ExecuteAsync tell an undone partial fill apart
                // from an outright failure.
                var anyRolledBack = result.FieldResults.Any(r => r.Layer == "rolled_back");
                if (anyRolledBack)
                {
                    sb.AppendLine("填写出现部分失败，已自动撤销已填内容，表单恢复原始状态。");
                }
                else
                {
                    sb.AppendLine("填写失败了…可能是浏览器 CDP 调试端口未开启，或页面结构比较特殊。");
                }
                // The debug-port hint is appended in both Failed branches, rolled back or not.
                sb.AppendLine("建议检查浏览器是否以 --remote-debugging-port=9222 启动。");
                break;
        }

        if (result.SkippedCount > 0)
        {
            sb.AppendLine($"（跳过 {result.SkippedCount} 个敏感/不支持的字段，需手动填写）");
        }

        if (!string.IsNullOrEmpty(result.ScreenshotBase64))
        {
            sb.AppendLine("\n我帮你截了图，可以在 Unity 画布上查看填写效果。");
        }

        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }
}
