/*
 * Implements the RPA executor interface without touching any UI. Every action except JavaScript
 * evaluation writes a debug log line and returns an already-completed success result tagged
 * "stub". JavaScript evaluation instead returns a failure result with a message. The class holds
 * no state and is reached through one shared static instance.
 */
using BRINOTRO.TrayTool.Bridge.Rpa;
using BRINOTRO.TrayTool.Utils;
using System.Drawing;

namespace BRINOTRO.TrayTool.Bridge.Skills;

/// <summary>
/// 占位 RPA 执行器。各操作只记录日志并返回成功的占位结果，不抛异常；EvalJs 返回不支持的失败结果。
/// </summary>
internal sealed class StubRpaExecutor : IRpaExecutor
{
    /// <summary>
    /// This is the single shared instance; the private constructor keeps any other from being
    /// created.
    /// </summary>
    internal static readonly StubRpaExecutor Instance = new();

    private StubRpaExecutor() { }

    public string LayerName => "stub";
    /// <summary>
    /// Accepts every selector, even one with no name or automation id, so selection by CanHandle
    /// always picks this layer.
    /// </summary>
    public bool CanHandle(RpaSelector selector) => true;

    /// <summary>
    /// Returns an already-completed task, so an awaiting caller continues synchronously. The last
    /// argument of the result matches LayerName.
    /// </summary>
    private static Task<RpaActionResult> Stub(string op, string detail = "")
    {
        Logger.Debug($"[StubRpa] {op} {detail}");
        return Task.FromResult(new RpaActionResult(true, null, null, "stub"));
    }

    /// <summary>
    /// The log detail falls back from Name to AutomationId to an empty string. In every action here
    /// the timeout and cancellation token are ignored.
    /// </summary>
    public Task<RpaActionResult> ClickAsync(RpaSelector s, TimeSpan? t = null, CancellationToken ct = default) => Stub("Click", s.Name ?? s.AutomationId ?? "");
    public Task<RpaActionResult> DoubleClickAsync(RpaSelector s, TimeSpan? t = null, CancellationToken ct = default) => Stub("DoubleClick", s.Name ?? "");
    public Task<RpaActionResult> RightClickAsync(RpaSelector s, TimeSpan? t = null, CancellationToken ct = default) => Stub("RightClick", s.Name ?? "");
    /// <summary>
    /// Only the first 30 characters are logged; a 45-character text logs characters 0 to 29.
    /// </summary>
    public Task<RpaActionResult> TypeTextAsync(RpaSelector s, string text, bool clearFirst = true, TimeSpan? t = null, CancellationToken ct = default) => Stub("TypeText", text.Length > 30 ? text.Substring(0, 30) : text);
    public Task<RpaActionResult> SendKeysAsync(string keys, CancellationToken ct = default) => Stub("SendKeys", keys);
    public Task<RpaActionResult> ScrollAsync(RpaSelector s, int delta, TimeSpan? t = null, CancellationToken ct = default) => Stub("Scroll", delta.ToString());
    public Task<RpaActionResult> LaunchApplicationAsync(string name, string? args = null, TimeSpan? wait = null, CancellationToken ct = default) => Stub("Launch", name);
    public Task<RpaActionResult> CloseWindowAsync(string proc, bool force = false, CancellationToken ct = default) => Stub("CloseWindow", proc);
    public Task<RpaActionResult> WaitForElementAsync(RpaSelector s, RpaElementState state = RpaElementState.Visible, TimeSpan? t = null, CancellationToken ct = default) => Stub("WaitElement", state.ToString());
    public Task<RpaActionResult> GetTextAsync(RpaSelector s, TimeSpan? t = null, CancellationToken ct = default) => Stub("GetText", "");
    public Task<RpaActionResult> HighlightAsync(RpaSelector s, int durationMs = 2000, CancellationToken ct = default) => Stub("Highlight", "");
    public Task<RpaActionResult> CaptureScreenAsync(Rectangle? region = null, CancellationToken ct = default) => Stub("Capture", "");
    /// <summary>
    /// This is the only action that reports failure (first argument false) with an error message
    /// instead of success.
    /// </summary>
    public Task<RpaActionResult> EvalJsAsync(RpaSelector s, string jsExpr, TimeSpan? t = null, CancellationToken ct = default) => Task.FromResult(new RpaActionResult(false, null, "StubRpaExecutor 不支持 JavaScript 执行", "stub"));
}
