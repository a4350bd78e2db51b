/*
 * Static formatting layer over Utils.Logger for RPA code. Every public method funnels into Log,
 * which builds one line from the tag, an optional layer, the message and optional url, duration
 * and extra fields, then sends it to the Logger method for its level. LogFallback and LogFoxCall
 * are shortcuts that fix the tag, layer and level for layer-switch and McpFox tool-call events.
 * Their extra key=value text is assembled by BuildExtra.
 */
using System.Text;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Bridge.Rpa
{
    /// <summary>
    /// RPA 内部日志统一工具 — 统一前缀 [RPA·标签][层] 方便 grep。
    ///
    /// 扩展 Logger，提供 RPA 领域标准化日志格式：
    ///   [RPA·McpFox][fox] ✓ toolName  url=...  109ms  qs=80 cache=hit
    ///
    /// URL 截断至 80 字符。
    /// </summary>
    public static class RpaLogger
    {
        private const int MaxUrlLen = 80;

        // ─── 公共 API ───────────────────────────────────────────────

        /// <summary>普通 RPA 日志（INFO 级别）</summary>
        public static void Info(RpaLogTag tag, string message,
            string? url = null, long? durationMs = null, string? layer = null, string? extra = null)
            => Log("INFO", tag, message, url, durationMs, layer, extra);

        /// <summary>RPA 调试日志（DEBUG 级别）</summary>
        public static void Debug(RpaLogTag tag, string message,
            string? url = null, long? durationMs = null, string? layer = null, string? extra = null)
            => Log("DEBUG", tag, message, url, durationMs, layer, extra);

        /// <summary>RPA 警告日志（WARN 级别）</summary>
        public static void Warn(RpaLogTag tag, string message,
            string? url = null, long? durationMs = null, string? layer = null, string? extra = null)
            => Log("WARN", tag, message, url, durationMs, layer, extra);

        /// <summary>RPA 异常日志（ERROR 级别）</summary>
        public static void Error(RpaLogTag tag, string message, Exception? ex = null,
            string? url = null, string? layer = null, string? extra = null)
        {
            // Only the exception type name and message are appended, e.g. " [TimeoutException:
            // msg]", and no stack trace is logged. ERROR entries never carry a duration.
            var exInfo = ex != null ? $" [{ex.GetType().Name}: {ex.Message}]" : string.Empty;
            Log("ERROR", tag, message + exInfo, url, null, layer, extra);
        }

        // ─── 特殊领域日志 ────────────────────────────────────────────

        /// <summary>降级日志（L1→L2→L3 切换追踪）</summary>
        public static void LogFallback(string fromLayer, string toLayer, string reason, string? url = null)
            => Warn(RpaLogTag.Vision, $"{fromLayer} → {toLayer} 降级", url, null, fromLayer, $"reason={reason}");

        /// <summary>McpFox 工具调用日志（L1 对接）</summary>
        public static void LogFoxCall(string toolName, bool success, string? url = null,
            long? durationMs = null, int? qualityScore = null, bool? fromCache = null)
        {
            // BuildExtra drops null values. qualityScore 80 with fromCache true gives "qs=80
            // cache=hit", and when neither is given no extra field is written.
            var extra = BuildExtra(
                ("qs", qualityScore?.ToString()),
                ("cache", fromCache == true ? "hit" : fromCache == false ? "miss" : null)
            );
            // Success logs at INFO with a check mark and failure at WARN with a cross. Both use
            // the layer "fox".
            if (success)
                Info(RpaLogTag.McpFox, $"✓ {toolName}", url, durationMs, "fox", extra);
            else
                Warn(RpaLogTag.McpFox, $"✗ {toolName} 失败", url, durationMs, "fox", extra);
        }

        // ─── 内部实现 ────────────────────────────────────────────────

        private static void Log(string level, RpaLogTag tag, string message,
            string? url, long? durationMs, string? layer, string? extra)
        {
            var parts = new StringBuilder();
            parts.Append($"[RPA·{tag}]");
            if (layer is not null) parts.Append($"[{layer}]");
            parts.Append(' ');
            parts.Append(message);

            if (url is not null)
            {
                // A 120-character URL becomes its first 80 characters plus "…", while a URL of
                // exactly 80 characters is kept whole.
                var truncated = url.Length > MaxUrlLen ? url[..MaxUrlLen] + "…" : url;
                parts.Append($"  url={truncated}");
            }
            // Fields are separated by two spaces, so durationMs 109 appends "  109ms".
            if (durationMs.HasValue) parts.Append($"  {durationMs}ms");
            if (extra is not null) parts.Append($"  {extra}");

            var line = parts.ToString();

            // Level strings come only from the public methods above. Any other value falls to the
            // default branch and logs as INFO.
            switch (level)
            {
                // nameof(Log) is passed as the caller name, so every RPA entry is attributed to
                // Log rather than to its real caller.
                case "DEBUG": Utils.Logger.Debug(line, nameof(Log)); break;
                case "INFO": Utils.Logger.Info(line, nameof(Log)); break;
                case "WARN": Utils.Logger.Warning(line, nameof(Log)); break;
                case "ERROR": Utils.Logger.Error(line, nameof(Log)); break;
                default: Utils.Logger.Info(line, nameof(Log)); break;
            }
        }

        /// <summary>
        /// Joins the non-null pairs as key=value separated by single spaces. It returns null
        /// instead of an empty string so that Log omits the extra field entirely.
        /// </summary>
        private static string? BuildExtra(params (string Key, string? Value)[] pairs)
        {
            var sb = new StringBuilder();
            foreach (var (key, value) in pairs)
            {
                if (value is null) continue;
                if (sb.Length > 0) sb.Append(' ');
                sb.Append($"{key}={value}");
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }
    }
}
