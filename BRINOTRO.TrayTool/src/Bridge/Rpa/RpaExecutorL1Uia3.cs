using System.Diagnostics;
using System.Drawing;
using System.Windows.Automation;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

/// <summary>
/// L1：Windows UI Automation 执行器（桌面应用；按 Name / AutomationId / ClassName 在桌面树中查找）。
/// 仅 Windows 可用；其他平台各操作返回失败结果，组合执行器据此继续（UIA 类型只在回调体内出现，非 Windows 不加载其程序集）。
/// </summary>
public sealed class RpaExecutorL1Uia3 : IRpaExecutor
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    public string LayerName => "uia3";

    public bool CanHandle(RpaSelector selector)
        => selector.Name != null || selector.AutomationId != null || selector.ClassName != null;

    public Task<RpaActionResult> ClickAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default)
        => OnElementAsync(selector, timeout, ct, e => { Invoke(e); return null; });

    public Task<RpaActionResult> DoubleClickAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default)
        => OnElementAsync(selector, timeout, ct, e => { Invoke(e); Invoke(e); return null; });

    public Task<RpaActionResult> RightClickAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default)
        => Task.FromResult(Fail("右键需要指针输入，UIA 层不支持"));

    public Task<RpaActionResult> TypeTextAsync(RpaSelector selector, string text, bool clearFirst = true, TimeSpan? timeout = null, CancellationToken ct = default)
        => OnElementAsync(selector, timeout, ct, e =>
        {
            var vp = (ValuePattern)((AutomationElement)e).GetCurrentPattern(ValuePattern.Pattern);
            vp.SetValue(clearFirst ? text : vp.Current.Value + text);
            return null;
        });

    public Task<RpaActionResult> SendKeysAsync(string keyCombination, CancellationToken ct = default)
        => Run(() => { System.Windows.Forms.SendKeys.SendWait(keyCombination); return Ok(null); });

    public Task<RpaActionResult> ScrollAsync(RpaSelector selector, int deltaLines, TimeSpan? timeout = null, CancellationToken ct = default)
        => OnElementAsync(selector, timeout, ct, e =>
        {
            var sp = (ScrollPattern)((AutomationElement)e).GetCurrentPattern(ScrollPattern.Pattern);
            for (int i = 0; i < Math.Abs(deltaLines); i++)
                sp.ScrollVertical(deltaLines > 0 ? ScrollAmount.SmallIncrement : ScrollAmount.SmallDecrement);
            return null;
        });

    public Task<RpaActionResult> LaunchApplicationAsync(string nameOrPath, string? arguments = null, TimeSpan? waitForReady = null, CancellationToken ct = default)
        => Run(() =>
        {
            using var p = Process.Start(new ProcessStartInfo(nameOrPath, arguments ?? string.Empty) { UseShellExecute = true });
            p?.WaitForInputIdle((int)(waitForReady ?? DefaultTimeout).TotalMilliseconds);
            return Ok(p?.Id.ToString());
        });

    public Task<RpaActionResult> CloseWindowAsync(string processName, bool forceKill = false, CancellationToken ct = default)
        => Run(() =>
        {
            var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
            foreach (var p in procs)
                using (p) { if (forceKill || !p.CloseMainWindow()) p.Kill(); }
            return procs.Length > 0 ? Ok(procs.Length.ToString()) : Fail("进程未运行：" + processName);
        });

    public Task<RpaActionResult> WaitForElementAsync(RpaSelector selector, RpaElementState state = RpaElementState.Visible, TimeSpan? timeout = null, CancellationToken ct = default)
        => OnElementAsync(selector, timeout, ct, e => state switch
        {
            RpaElementState.Enabled when !((AutomationElement)e).Current.IsEnabled => throw new InvalidOperationException("元素未启用"),
            RpaElementState.Visible when ((AutomationElement)e).Current.IsOffscreen => throw new InvalidOperationException("元素不可见"),
            _ => null,
        });

    public Task<RpaActionResult> GetTextAsync(RpaSelector selector, TimeSpan? timeout = null, CancellationToken ct = default)
        => OnElementAsync(selector, timeout, ct, e =>
            ((AutomationElement)e).TryGetCurrentPattern(ValuePattern.Pattern, out var vp) ? ((ValuePattern)vp).Current.Value : ((AutomationElement)e).Current.Name);

    public Task<RpaActionResult> HighlightAsync(RpaSelector selector, int durationMs = 2000, CancellationToken ct = default)
        => OnElementAsync(selector, null, ct, e => { ((AutomationElement)e).SetFocus(); return null; });

    public Task<RpaActionResult> EvalJsAsync(RpaSelector contextSelector, string jsExpression, TimeSpan? timeout = null, CancellationToken ct = default)
        => Task.FromResult(Fail("UIA 层不执行脚本"));

    public Task<RpaActionResult> CaptureScreenAsync(Rectangle? region = null, CancellationToken ct = default)
        => Run(() =>
        {
            var r = region ?? System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
            using var bmp = new Bitmap(r.Width, r.Height);
            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return Ok(Convert.ToBase64String(ms.ToArray()));
        });

    // ── 查找与执行 ──

    private Task<RpaActionResult> OnElementAsync(RpaSelector selector, TimeSpan? timeout, CancellationToken ct, Func<object, string?> act)
    {
        if (!CanHandle(selector)) return Task.FromResult(Fail("选择器缺少 Name/AutomationId/ClassName"));
        return Run(() =>
        {
            var deadline = DateTime.UtcNow + (timeout ?? DefaultTimeout);
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                var e = AutomationElement.RootElement.FindFirst(TreeScope.Descendants, BuildCondition(selector));
                if (e != null) return Ok(act(e));
                if (DateTime.UtcNow >= deadline) return Fail("未找到元素：" + (selector.Name ?? selector.AutomationId ?? selector.ClassName));
                Thread.Sleep(200);
            }
        });
    }

    private static Condition BuildCondition(RpaSelector s)
    {
        var parts = new List<Condition>();
        if (s.Name != null) parts.Add(new PropertyCondition(AutomationElement.NameProperty, s.Name));
        if (s.AutomationId != null) parts.Add(new PropertyCondition(AutomationElement.AutomationIdProperty, s.AutomationId));
        if (s.ClassName != null) parts.Add(new PropertyCondition(AutomationElement.ClassNameProperty, s.ClassName));
        return parts.Count == 1 ? parts[0] : new AndCondition(parts.ToArray());
    }

    private static void Invoke(object o)
    {
        var e = (AutomationElement)o;
        if (e.TryGetCurrentPattern(InvokePattern.Pattern, out var ip)) ((InvokePattern)ip).Invoke();
        else if (e.TryGetCurrentPattern(TogglePattern.Pattern, out var tp)) ((TogglePattern)tp).Toggle();
        else if (e.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var sp)) ((SelectionItemPattern)sp).Select();
        else throw new InvalidOperationException("元素不支持 Invoke/Toggle/Select");
    }

    /// <summary>UIA 调用放到线程池；非 Windows 或调用异常一律转为失败结果。</summary>
    private Task<RpaActionResult> Run(Func<RpaActionResult> body)
    {
        if (!OperatingSystem.IsWindows()) return Task.FromResult(Fail("UI Automation 仅在 Windows 可用"));
        return Task.Run(() =>
        {
            try { return body(); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return Fail(ex.Message); }
        });
    }

    private RpaActionResult Ok(string? value) => new(true, value, null, LayerName);
    private RpaActionResult Fail(string error) => new(false, null, error, LayerName);
}
