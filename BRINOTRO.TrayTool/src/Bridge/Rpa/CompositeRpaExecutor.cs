/*
 * Routes each RPA action to one of three executor layers by the kind of locator in the selector.
 * When a layer other than UIAutomation fails, the same action is retried once on the UIAutomation
 * layer. Selector-based actions go through ExecuteWithFallbackAsync, which times the attempt,
 * records metrics and an audit entry, and returns either the first success or the original
 * failure. Keys, launch, close and screen capture call L1 directly, and JavaScript evaluation
 * calls L2 directly, all bypassing metrics and fallback. One shared instance is created lazily.
 */
using System.Drawing;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

public sealed class CompositeRpaExecutor : IRpaExecutor, IAsyncDisposable
{
    /// <summary>
    /// Lazy with default settings is thread-safe, so concurrent first calls to Instance still build
    /// only one executor.
    /// </summary>
    private static readonly Lazy<CompositeRpaExecutor> _lazy = new(() => new CompositeRpaExecutor());
    public static CompositeRpaExecutor Instance => _lazy.Value;

    private readonly RpaExecutorL1Uia3 _l1;
    private readonly RpaExecutorL2Cdp _l2;
    /// <summary>
    /// Null until ConfigureL3 is called; while it is null, image-template selectors fall through to
    /// L1.
    /// </summary>
    private RpaExecutorL3Vision? _l3;

    private CompositeRpaExecutor()
    {
        _l1 = new RpaExecutorL1Uia3();
        _l2 = new RpaExecutorL2Cdp(followConfig: true);
    }

    public string LayerName => "composite";

    /// <summary>
    /// Always true, because every selector can be routed to at least L1.
    /// </summary>
    public bool CanHandle(RpaSelector selector) => true;

    /// <summary>配置 L3 视觉识别层</summary>
    public void ConfigureL3(RpaExecutorL3Vision l3Vision)
    {
        // Calling again replaces the layer, and later SelectExecutor calls see the new one.
        _l3 = l3Vision;
        RpaLogger.Info(RpaLogTag.Action, "L3 视觉识别层已注入: threshold=" + l3Vision.LayerName);
    }

    private IRpaExecutor SelectExecutor(RpaSelector selector)
    {
        // Web locators take precedence, so a selector with both a CssSelector and an ImageTemplate
        // goes to L2.
        if (selector.XPath != null || selector.CssSelector != null) return _l2;
        if (selector.ImageTemplate != null && _l3 != null) return _l3;
        _ = _l1.CanHandle(selector);
        return _l1;
    }

    public Task<RpaActionResult> ClickAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default)
        => ExecuteWithFallbackAsync(selector, ex => ex.ClickAsync(selector, timeout, ct));

    public Task<RpaActionResult> DoubleClickAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default)
        => ExecuteWithFallbackAsync(selector, ex => ex.DoubleClickAsync(selector, timeout, ct));

    public Task<RpaActionResult> RightClickAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default)
        => ExecuteWithFallbackAsync(selector, ex => ex.RightClickAsync(selector, timeout, ct));

    public Task<RpaActionResult> TypeTextAsync(RpaSelector selector, string text, bool clearFirst = true, TimeSpan? timeout = null, CancellationToken ct = default)
        => ExecuteWithFallbackAsync(selector, ex => ex.TypeTextAsync(selector, text, clearFirst, timeout, ct));

    public Task<RpaActionResult> SendKeysAsync(string keyCombination, CancellationToken ct = default)
        => _l1.SendKeysAsync(keyCombination, ct);

    public Task<RpaActionResult> ScrollAsync(RpaSelector selector, int deltaLines, TimeSpan? timeout = null, CancellationToken ct = default)
        => ExecuteWithFallbackAsync(selector, ex => ex.ScrollAsync(selector, deltaLines, timeout, ct));

    public Task<RpaActionResult> LaunchApplicationAsync(string nameOrPath, string? arguments = null, TimeSpan? waitForReady = null, CancellationToken ct = default)
        => _l1.LaunchApplicationAsync(nameOrPath, arguments, waitForReady, ct);

    public Task<RpaActionResult> CloseWindowAsync(string processName, bool forceKill = false, CancellationToken ct = default)
        => _l1.CloseWindowAsync(processName, forceKill, ct);

    public Task<RpaActionResult> WaitForElementAsync(RpaSelector selector, RpaElementState state = RpaElementState.Visible, TimeSpan? timeout = null, CancellationToken ct = default)
        => ExecuteWithFallbackAsync(selector, ex => ex.WaitForElementAsync(selector, state, timeout, ct));

    public Task<RpaActionResult> GetTextAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default)
        => ExecuteWithFallbackAsync(selector, ex => ex.GetTextAsync(selector, timeout, ct));

    public Task<RpaActionResult> HighlightAsync(RpaSelector selector, int durationMs = 2000, CancellationToken ct = default)
        => ExecuteWithFallbackAsync(selector, ex => ex.HighlightAsync(selector, durationMs, ct));

    public Task<RpaActionResult> CaptureScreenAsync(Rectangle? region = null, CancellationToken ct = default)
        => _l1.CaptureScreenAsync(region, ct);

    public Task<RpaActionResult> EvalJsAsync(RpaSelector contextSelector, string jsExpression, TimeSpan? timeout = null, CancellationToken ct = default)
        => _l2.EvalJsAsync(contextSelector, jsExpression, timeout, ct);

    private async Task<RpaActionResult> ExecuteWithFallbackAsync(
        RpaSelector selector,
        Func<IRpaExecutor, Task<RpaActionResult>> action)
    {
        ThrowIfDisposed();

        // 性能采集 + 审计日志
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The closure already captures selector, timeout and token, so the L1 retry below receives
        // exactly the same arguments as this first attempt.
        var primary = SelectExecutor(selector);
        var result = await action(primary);
        sw.Stop();

        Bridge.Kernel.PerformanceMonitor.Instance.RecordRpaLayerOutcome(primary.LayerName, result.Success, sw.ElapsedMilliseconds);
        RpaAuditLog.Record(RpaAuditEntry.ForAction("action", "execute", result.Success ? "success" : "failure", sw.ElapsedMilliseconds, result.ErrorMessage, primary.LayerName));

        if (result.Success)
        {
            RpaLogger.Debug(RpaLogTag.Action, primary.LayerName + " 执行成功", durationMs: sw.ElapsedMilliseconds, layer: primary.LayerName);
            return result;
        }

        // L1 降级（只有当前层不是 L1 时才降级）
        if (primary != (IRpaExecutor)_l1)
        {
            var fromLayer = primary.LayerName;
            var errMsg = result.ErrorMessage ?? "unknown";
            RpaLogger.LogFallback(fromLayer, RpaLayer.L1.ToString().ToLowerInvariant(), errMsg);
            Bridge.Kernel.PerformanceMonitor.Instance.RecordRpaFallback(fromLayer, RpaLayer.L1.ToString().ToLowerInvariant());
            RpaAuditLog.Record(RpaAuditEntry.ForFallback(fromLayer, RpaLayer.L1.ToString().ToLowerInvariant(), errMsg));
                // RPA layer fallback event
                _ = Task.Run(() =>
                {
                    AgentEventEmitter.Instance.Emit("rpa_layer_fallback",
                        new { from_layer = fromLayer, to_layer = "uia3", reason = errMsg });
                });

            var sw2 = System.Diagnostics.Stopwatch.StartNew();
            var l1Result = await action(_l1);
            sw2.Stop();

            Bridge.Kernel.PerformanceMonitor.Instance.RecordRpaLayerOutcome(RpaLayer.L1.ToString().ToLowerInvariant(), l1Result.Success, sw2.ElapsedMilliseconds);

            if (l1Result.Success)
            {
                RpaLogger.Debug(RpaLogTag.Fallback, "L1 降级成功", durationMs: sw2.ElapsedMilliseconds, layer: "uia3");
                return l1Result;
            }
            RpaLogger.Warn(RpaLogTag.Fallback, "L1 降级也失败: " + l1Result.ErrorMessage, layer: "uia3");
        }
        else
        {
            RpaLogger.Warn(RpaLogTag.Action, "L1 执行失败: " + result.ErrorMessage, layer: "uia3");
        }

        // When both layers fail, the primary layer's result is returned, not L1's, so the reported
        // error message is the first layer's.
        return result;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        // Only L2 is disposed. Instance keeps returning this object, so any later selector-based
        // call throws ObjectDisposedException.
        await _l2.DisposeAsync();
    }

    private bool _disposed;
    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CompositeRpaExecutor));
    }
}
