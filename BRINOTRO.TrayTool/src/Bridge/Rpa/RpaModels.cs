using System.Drawing;
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

#if REPEATED_COPY // built copies: RpaSelector.cs, RpaActionResult in RpaExecutor.cs, BrowserType in RpaContracts.cs
/// <summary>RPA 定位器（多方式统一定位模型）</summary>
public sealed class RpaSelector
{
    /// <summary>UIAutomation Name 属性（最高优先级）</summary>
    public string? Name { get; init; }

    /// <summary>AutomationId（UIAutomation 唯一 ID）</summary>
    public string? AutomationId { get; init; }

    /// <summary>CSS Selector（Web 元素专用）</summary>
    public string? CssSelector { get; init; }

    /// <summary>XPath（Web 元素备选）</summary>
    public string? XPath { get; init; }

    /// <summary>相对坐标兜底（0.0~1.0 比例，0.5,0.5 表示中心）</summary>
    public Rectangle? Bounds { get; init; }

    /// <summary>元素类型强制（button/input/link）</summary>
    public string? ControlType { get; init; }

    /// <summary>按钮/链接文本</summary>
    public string? Text { get; init; }

    /// <summary>视觉定位模板路径（预留）</summary>
    public string? ImageTemplate { get; init; }

    /// <summary>
    /// Omits Bounds, Text and ImageTemplate, so two different selectors can print the same.
    /// </summary>
    public override string ToString() =>
        $"RpaSelector(name={Name ?? "-"}, autoId={AutomationId ?? "-"}, css={CssSelector ?? "-"}, xpath={XPath ?? "-"}, type={ControlType ?? "-"})";
}

/// <summary>执行结果</summary>
public sealed class RpaActionResult
{
    /// <summary>是否成功</summary>
    public bool Success { get; init; }

    /// <summary>返回值（如读取的文本）</summary>
    public string? Value { get; init; }

    /// <summary>失败原因</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>实际执行层（调试用）</summary>
    public string? ExecutedLayer { get; init; }

    /// <summary>是否发生过 L2→L1 降级</summary>
    public bool FallbackOccurred { get; init; }

    /// <summary>失败时的完整 DOM/UIA 上下文快照（Base64）</summary>
    public string? SnapshotBase64 { get; init; }

    /// <summary>
    /// Ok leaves ExecutedLayer unset and FallbackOccurred false. The composite executor passes
    /// layer results through unchanged and never sets these itself.
    /// </summary>
    public static RpaActionResult Ok(string? value = null) => new() { Success = true, Value = value };
    public static RpaActionResult Fail(string message, string? layer = null, bool fallback = false) =>
        new() { Success = false, ErrorMessage = message, ExecutedLayer = layer, FallbackOccurred = fallback };
}

/// <summary>浏览器类型</summary>
public enum BrowserType
{
    /// <summary>
    /// ChromiumCdpProtocol starts at Chrome and never changes it.
    /// </summary>
    Chrome, Edge, WebView2, Unknown
}

#endif

/// <summary>RPA 操作优先级（分层小类）</summary>
public enum RpaLayer
{
    /// <summary>
    /// Metrics log L1 under its lowercased name "l1", while logs and fallback events call the same
    /// layer "uia3".
    /// </summary>
    L1,   // UIAutomation（桌面应用）
    L2,   // CDP 浏览器协议
    L3    // 视觉识别（兜底）
}

#if REPEATED_COPY // built copy: RpaContracts.cs
/// <summary>等待条件</summary>
public enum RpaElementState
{
    Visible,
    Hidden,
    Attached,
    Detached,
    Enabled,
    Disabled
}
#endif

            // ===================== RPA 任务领域模型 =====================

public sealed record RpaTask(string TaskId, string WorkflowId, IReadOnlyDictionary<string, string>? Parameters = null);

/// <summary>
/// ExitCode defaults to 0 whether or not Success is true.
/// </summary>
public sealed record RpaTaskResult(
    string TaskId,
    bool Success,
    string? Output = null,
    string? ErrorMessage = null,
    int ExitCode = 0);
