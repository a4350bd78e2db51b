using System.Windows;
using System.Windows.Automation;
using System.Windows.Forms;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

#if REPEATED_COPY // built copy: RpaSelector.cs
/// <summary>RPA 选择器</summary>
public record RpaSelector(
    string Kind,              // "xpath" | "css" | "uia" | "win32" | "role_name" | "ocr_coord" | "ocr_text" | "image" | "clipboard" | "natural"
    string? Path = null,      // XPath/CSS/UIA path
    string? Role = null,      // "button" | "edit" | "app..."
    string? Name = null,      // element name
    string? ProcessName = null,
    string? WindowName = null,
    int? X = null, int? Y = null, int? Width = null, int? Height = null,  // OCR/图像区域
    string? ImagePath = null,  // 图像路径
    string? NaturalDescription = null,  // 自然语言描述
    int Index = 0,             // 当多个匹配时取第 N 个（0-based）
    string? Layer = null);     // "l1" | "l2" — 选择器所属层级，用于高斯路由回退
#endif

/// <summary>RPA 动作结果</summary>
public sealed record RpaActionResult(
    bool Success,
    string? Value = null,     // 结果文本（getText等）
    string? ErrorMessage = null,
    string Layer = "none");    // 实际使用的层级

#if REPEATED_COPY // built copy: RpaContracts.cs
/// <summary>元素状态等待目标</summary>
public enum RpaElementState { Visible, Hidden, Enabled, Disabled, Focused }
#endif

/// <summary>RPA 执行器接口 —— L1(UIA) 和 L2(Playwright) 共同实现</summary>
public interface IRpaExecutor
{
    /// <summary>
    /// Timeout null means the executor picks its own wait. The result's Layer field reports which
    /// layer actually ran.
    /// </summary>
    Task<RpaActionResult> ClickAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default);
    Task<RpaActionResult> DoubleClickAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default);
    Task<RpaActionResult> RightClickAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default);
    /// <summary>
    /// clearFirst defaults to true, so the field's existing text is replaced unless the caller opts
    /// out.
    /// </summary>
    Task<RpaActionResult> TypeTextAsync(RpaSelector selector, string text, bool clearFirst = true, TimeSpan? timeout = null, CancellationToken ct = default);
    Task<RpaActionResult> SendKeysAsync(string keyCombination, CancellationToken ct = default);
    Task<RpaActionResult> ScrollAsync(RpaSelector selector, int deltaLines, TimeSpan? timeout = null, CancellationToken ct = default);
    Task<RpaActionResult> LaunchApplicationAsync(string nameOrPath, string? arguments = null, TimeSpan? waitForReady = null, CancellationToken ct = default);
    Task<RpaActionResult> CloseWindowAsync(string processName, bool forceKill = false, CancellationToken ct = default);
    Task<RpaActionResult> WaitForElementAsync(RpaSelector selector, RpaElementState state = RpaElementState.Visible, TimeSpan? timeout = null, CancellationToken ct = default);
    Task<RpaActionResult> GetTextAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default);
    Task<RpaActionResult> HighlightAsync(RpaSelector selector, int durationMs = 2000, CancellationToken ct = default);
    Task<RpaActionResult> EvalJsAsync(RpaSelector contextSelector, string jsExpression, TimeSpan? timeout = null, CancellationToken ct = default);
    Task<RpaActionResult> CaptureScreenAsync(System.Drawing.Rectangle? region = null, CancellationToken ct = default);
    /// <summary>
    /// Lets a router ask whether this executor accepts the selector before any action is tried on
    /// it.
    /// </summary>
    bool CanHandle(RpaSelector selector);
    string LayerName { get; }

    /// <summary>图像匹配单击 — 高斯路由 L3</summary>
    Task<RpaActionResult> FindByImageAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // Default for executors that have no image matching: it fails with "not-supported" and
        // tags the result with this executor's LayerName, so the caller can tell the layer
        // declined and move on to another layer.
        return Task.FromResult(new RpaActionResult(false, null, "not-supported", LayerName));
    }

    /// <summary>OCR 文本搜索 — 高斯路由 L4</summary>
    Task<RpaActionResult> FindByOcrTextAsync(string textQuery, System.Drawing.Rectangle? searchRegion = null, CancellationToken ct = default)
    {
        // Same fallback for OCR text search. Executors without OCR return a failed result instead
        // of throwing, so routing code can treat every layer the same way.
        return Task.FromResult(new RpaActionResult(false, null, "not-supported", LayerName));
    }

    /// <summary>AI 视觉理解 — 高斯路由 L5</summary>
    Task<RpaActionResult> FindByNaturalDescriptionAsync(string description, byte[]? contextScreenshot = null, CancellationToken ct = default)
    {
        // Default for natural-description lookup. It always fails here unless an executor
        // overrides it.
        return Task.FromResult(new RpaActionResult(false, null, "not-supported", LayerName));
    }
}
