/*
 * Image-template executor for the RPA layer named "vision". It accepts a selector only when that
 * selector carries an image template. Locating returns success with an "x,y" centre string when a
 * cached entry for the template is younger than 500 ms, and a failure result otherwise. OCR and
 * natural-description lookups always return failure results. Click, double-click and type chain
 * onto the locate step, parse the "x,y" string back into a Point, and move the real cursor through
 * user32 calls, so they act on whatever lies at those screen coordinates. The remaining actions
 * return failure results whose message names the layer to use instead.
 */
using System.Drawing;
using BRINOTRO.TrayTool.Bridge.Rpa;

namespace BRINOTRO.TrayTool.Bridge.Rpa
{
    /// <summary>
    /// L3 视觉兜底执行器（骨架）。
    /// </summary>
    public sealed class RpaExecutorL3Vision : IRpaExecutor
    {
        private readonly double _templateMatchThreshold;

        /// <summary>
        /// 模板图片缓存：key = template 路径/URL，value = 中心坐标 + 时间戳
        /// </summary>
        private readonly Dictionary<string, (Point Center, DateTime Cached)> _cache = new();
        /// <summary>
        /// Lookups ignore entries older than this. For example, an entry cached at t=0 hits when
        /// queried at t=0.4 s and misses at t=0.6 s.
        /// </summary>
        private readonly TimeSpan _cacheTtl = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Guards _cache because callers may read it from different threads, and a plain Dictionary
        /// is not thread-safe.
        /// </summary>
        private readonly object _cacheLock = new();

        public RpaExecutorL3Vision(double templateMatchThreshold = 0.80)
        {
            _templateMatchThreshold = templateMatchThreshold;
        }

        public string LayerName => "vision";

        /// <summary>
        /// Only whether ImageTemplate is present decides this, so an empty template string still
        /// counts as handleable.
        /// </summary>
        public bool CanHandle(RpaSelector selector) => selector.ImageTemplate != null;

        public Task<RpaActionResult> FindByImageAsync(RpaSelector selector,
            TimeSpan? timeout = null, CancellationToken ct = default)
        {
            // A null template yields a failed result instead of an exception. This method does not
            // consult timeout or ct.
            if (selector.ImageTemplate == null)
            {
                return Task.FromResult(new RpaActionResult(false, null,
                    "ImageTemplate 为空", LayerName));
            }

            // 检查缓存
            lock (_cacheLock)
            {
                // The key is the template string itself. Both the lookup and the age check run
                // under the lock, and the age is measured in UTC.
                if (_cache.TryGetValue(selector.ImageTemplate, out var cached)
                    && DateTime.UtcNow - cached.Cached < _cacheTtl)
                {
                    RpaLogger.Debug(RpaLogTag.Cron, $"模板缓存命中: {selector.ImageTemplate}", layer: LayerName);
                    // The success value encodes the centre as "x,y", the form that ParseCenter
                    // reads back.
                    return Task.FromResult(new RpaActionResult(true,
                        $"{cached.Center.X},{cached.Center.Y}", null, LayerName));
                }
            }

            RpaLogger.Debug(RpaLogTag.Cron,
                $"模板匹配（未实现 TODO）: {selector.ImageTemplate}", layer: LayerName);

            return Task.FromResult(new RpaActionResult(false, null,
                "TemplateMatchingEngine 待 U2-A Sprint 实现", LayerName));
        }

        public Task<RpaActionResult> FindByOcrTextAsync(string textQuery,
            Rectangle? searchRegion = null, CancellationToken ct = default)
        {
            RpaLogger.Debug(RpaLogTag.Cron,
                $"OCR 定位（未实现 TODO）: query='{textQuery}'", layer: LayerName);

            return Task.FromResult(new RpaActionResult(false, null,
                "OcrEngine 待 U2-A Sprint 实现", LayerName));
        }

        public async Task<RpaActionResult> FindByNaturalDescriptionAsync(string description,
            byte[]? contextScreenshot = null, CancellationToken ct = default)
        {
            await Task.Yield();
            RpaLogger.Debug(RpaLogTag.Cron,
                "SmartVision（未实现 TODO）: '" + description + "'", layer: LayerName);

            return new RpaActionResult(false, null,
                "SmartVisionClient 待 U2-A Sprint 实现", LayerName);
        }

        public async Task<RpaActionResult> ClickAsync(RpaSelector selector,
            TimeSpan? timeout = null, CancellationToken ct = default)
        {
            // Any failure from the locate step is returned unchanged, so the caller sees the
            // locate error message rather than a click error.
            var findResult = await FindByImageAsync(selector, timeout, ct);
            if (!findResult.Success) return findResult;

            // ParseCenter returns null for any value that is not exactly two comma-separated
            // integers.
            var center = ParseCenter(findResult.Value);
            if (!center.HasValue)
                return new RpaActionResult(false, null, "坐标解析失败", LayerName);

            // The parsed centre goes straight to SetCursorPos, so it is treated as a screen
            // coordinate.
            SimulateClick(center.Value.X, center.Value.Y, doubleClick: false);

            return new RpaActionResult(true, null, null, LayerName);
        }

        public async Task<RpaActionResult> DoubleClickAsync(RpaSelector selector,
            TimeSpan? timeout = null, CancellationToken ct = default)
        {
            var findResult = await FindByImageAsync(selector, timeout, ct);
            if (!findResult.Success) return findResult;

            var center = ParseCenter(findResult.Value);
            if (!center.HasValue)
                return new RpaActionResult(false, null, "坐标解析失败", LayerName);

            SimulateClick(center.Value.X, center.Value.Y, doubleClick: true);

            return new RpaActionResult(true, null, null, LayerName);
        }

        public async Task<RpaActionResult> TypeTextAsync(RpaSelector selector, string text,
            bool clearFirst = true, TimeSpan? timeout = null, CancellationToken ct = default)
        {
            // Typing starts with a click on the located element, and a failed click ends the call
            // with that click result.
            var clickResult = await ClickAsync(selector, timeout, ct);
            if (!clickResult.Success) return clickResult;

            // Short pause after the click. Cancelling ct here throws OperationCanceledException
            // instead of returning a result.
            await Task.Delay(100, ct);

            // At most the first 20 characters are logged. A 50-character text logs characters
            // 0–19, and a shorter text is logged whole.
            RpaLogger.Debug(RpaLogTag.Vision,
                "L3 TypeText (骨架实现): '" + text.Substring(0, Math.Min(20, text.Length)) + "'");
            return new RpaActionResult(true, null, null, LayerName);
        }

        /// <summary>
        /// Uses selector.Name as the OCR query (an empty string when Name is null) and passes no
        /// search region.
        /// </summary>
        public Task<RpaActionResult> GetTextAsync(RpaSelector selector,
            TimeSpan? timeout = null, CancellationToken ct = default)
            => FindByOcrTextAsync(selector.Name ?? string.Empty, null, ct);

        // ─── 未支持方法 ─────────────────────────────────────────────

        public Task<RpaActionResult> RightClickAsync(RpaSelector selector,
            TimeSpan? timeout = null, CancellationToken ct = default)
            => Task.FromResult(new RpaActionResult(false, null, "not-supported-use-l1", LayerName));

        public Task<RpaActionResult> SendKeysAsync(string keyCombination,
            CancellationToken ct = default)
            => Task.FromResult(new RpaActionResult(false, null, "not-supported-use-l1", LayerName));

        public Task<RpaActionResult> ScrollAsync(RpaSelector selector, int deltaLines,
            TimeSpan? timeout = null, CancellationToken ct = default)
            => Task.FromResult(new RpaActionResult(false, null, "not-supported-use-l1", LayerName));

        public Task<RpaActionResult> LaunchApplicationAsync(string nameOrPath,
            string? arguments = null, TimeSpan? waitForReady = null, CancellationToken ct = default)
            => Task.FromResult(new RpaActionResult(false, null, "not-supported-use-l1", LayerName));

        public Task<RpaActionResult> CloseWindowAsync(string processName,
            bool forceKill = false, CancellationToken ct = default)
            => Task.FromResult(new RpaActionResult(false, null, "not-supported-use-l1", LayerName));

        /// <summary>
        /// The requested state and the wait are not passed on, so the result is that of one
        /// FindByImageAsync call.
        /// </summary>
        public Task<RpaActionResult> WaitForElementAsync(RpaSelector selector,
            RpaElementState state = RpaElementState.Visible,
            TimeSpan? timeout = null, CancellationToken ct = default)
            => FindByImageAsync(selector, timeout, ct);

        public Task<RpaActionResult> HighlightAsync(RpaSelector selector,
            int durationMs = 2000, CancellationToken ct = default)
            => Task.FromResult(new RpaActionResult(false, null, "not-supported-use-l1", LayerName));

        /// <summary>
        /// The only unsupported action here whose message points to L2 rather than L1.
        /// </summary>
        public Task<RpaActionResult> EvalJsAsync(RpaSelector contextSelector, string jsExpression,
            TimeSpan? timeout = null, CancellationToken ct = default)
            => Task.FromResult(new RpaActionResult(false, null, "not-supported-use-l2", LayerName));

        public Task<RpaActionResult> CaptureScreenAsync(Rectangle? region = null,
            CancellationToken ct = default)
            => Task.FromResult(new RpaActionResult(false, null, "not-supported-use-l1", LayerName));

        // ─── Win32 模拟（骨架）────────────────────────────

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        /// <summary>
        /// mouse_event is called with zero dx and dy, so the button events land wherever
        /// SetCursorPos just placed the cursor.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, int dwExtraInfo);

        /// <summary>
        /// Runs synchronously on the caller's thread. A double click sends down/up twice with a
        /// blocking 50 ms Thread.Sleep between the pairs.
        /// </summary>
        private static void SimulateClick(int x, int y, bool doubleClick)
        {
            SetCursorPos(x, y);
            mouse_event(0x0002, 0, 0, 0, 0); // LEFT_DOWN
            mouse_event(0x0004, 0, 0, 0, 0); // LEFT_UP
            if (doubleClick)
            {
                System.Threading.Thread.Sleep(50);
                mouse_event(0x0002, 0, 0, 0, 0);
                mouse_event(0x0004, 0, 0, 0, 0);
            }
        }

        /// <summary>
        /// Inverse of the cache value format. "120,45" gives Point(120,45), while "120", "a,45" or
        /// "1,2,3" give null.
        /// </summary>
        private static Point? ParseCenter(string? value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            var parts = value.Split(',');
            if (parts.Length != 2) return null;
            if (!int.TryParse(parts[0], out var x)) return null;
            if (!int.TryParse(parts[1], out var y)) return null;
            return new Point(x, y);
        }
    }
}
