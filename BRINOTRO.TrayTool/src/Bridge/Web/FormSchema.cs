using System;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Bridge.Web;

// ── 响应 ──────────────────────────────────────────────────────

/// <summary>
/// 表单填充执行结果
/// </summary>
public sealed record FormFillExecutionResult(
    FillExecutionLevel Level,
    int TotalFields,
    int SucceededCount,
    int FailedCount,
    int SkippedCount,
    FieldExecutionResult[] FieldResults,
    string? ScreenshotBase64,
    string PageUrl,
    TimeSpan ElapsedTime);

/// <summary>
/// 单字段执行结果
/// </summary>
public sealed record FieldExecutionResult(
    string FieldKey,
    string Label,
    bool Success,
    string? ActualValue,
    string Layer,    // "A" | "B" | "C"
    string? ErrorMessage = null);
