/*
 * A logging facade: each nested class adds a fixed "[Yunjie][Module]" prefix and forwards to the
 * shared Utils.Logger. SafeUrl prepares URLs for log lines. It parses the URL, keeps the server
 * and path, and rebuilds the query through SplitPairs and IsSensitive so that listed parameter
 * values become ***. It then truncates the result. A string that does not parse as an absolute
 * URI, or one that throws while being split, takes the raw path through MaskQueryStringRaw
 * instead.
 */
using System.Text;

namespace BRINOTRO.TrayTool.Plugins.Yunjie;

/// <summary>
/// 蕴藉工坊专属日志适配器（enable-pi-desktop-yunjie-workshop §2.3）。
/// 前缀统一为 <c>[Yunjie][模块]</c>，独立停用：移除本文件与调用点即成空实现。
///
/// <para>铁律落地（P0）：所有日志调用点携带 URL 时，先经
/// <see cref="SafeUrl"/> 做最小脱敏——杜绝 aac_token / 会话 id / 验证码等
/// 敏感参数进入日志文件（spec §6.1 安全边界）。</para>
/// </summary>
internal static class YunjieLogger
{
    /// <summary>
    /// 已知敏感 query 参数名。命中则整串 value 替换为 ***。
    /// 规则来自实测：蕴藉 src URL 携带 <c>aac_token</c>、平台登录链路
    /// 可能携带 <c>token</c>、验证码等。
    /// </summary>
    private static readonly string[] SensitiveParams = new[]
    {
        "aac_token", "token", "code", "sid", "session",
        "access_token", "refresh_token", "id_token",
        "signature", "sign", "secret", "password", "passwd",
        "phone", "mobile", "tel",
    };

    /// <summary>
    /// 对 URL 做最小安全脱敏：保留 host + path，query 中敏感参数值替换为
    /// <c>***</c>，其余参数原样保留（便于排障时识别 src/type/scene）。
    /// 无法解析时退化为按原串逐对脱敏，结果截断至首 120 字符。
    /// 任何打印含远程 URL 的日志调用点必须用本方法包装。
    /// </summary>
    public static string SafeUrl(string? uri)
    {
        // Null and "" both log as "(empty)" and never reach the parser.
        if (string.IsNullOrEmpty(uri)) return "(empty)";
        string safe;
        try
        {
            // Relative or malformed input is still masked, by splitting on the first '?'.
            if (!System.Uri.TryCreate(uri, System.UriKind.Absolute, out var u))
                return Truncate(MaskQueryStringRaw(uri));

            // Scheme, host, port and path only: user info, query and fragment are left out.
            var path = u.GetComponents(System.UriComponents.SchemeAndServer | System.UriComponents.Path, System.UriFormat.UriEscaped);
            // u.Query holds the escaped query with its leading '?' and no fragment; it is empty
            // when there is no query, and then only the rebuilt address is logged.
            if (string.IsNullOrEmpty(u.Query))
            {
                safe = path;
            }
            else
            {
                var sb = new StringBuilder(path);
                sb.Append('?');
                AppendMaskedQuery(sb, u.Query.AsSpan(1)); // 跳过前导 '?'
                safe = sb.ToString();
            }
        }
        catch
        {
            // Any exception during component extraction or masking falls back to the raw split, so
            // SafeUrl itself does not throw for non-empty input.
            safe = MaskQueryStringRaw(uri);
        }
        return Truncate(safe);
    }

    /// <summary>对 k=v 列表做脱敏拷贝到 sb（v 替换为 *** 时保留 k 便于排障）。</summary>
    private static void AppendMaskedQuery(StringBuilder sb, ReadOnlySpan<char> query)
    {
        // '&' goes only between emitted pairs, so empty pairs dropped by SplitPairs leave no stray
        // separators.
        var first = true;
        foreach (var range in SplitPairs(query))
        {
            if (!first) sb.Append('&');
            first = false;

            var pair = query[range];
            var eq = pair.IndexOf('=');
            // A pair without '=' is copied unchanged, since there is no value to mask.
            if (eq < 0) { sb.Append(pair); continue; }

            // Only the text before the first '=' is the key; in "sign=a=b" the key is "sign" and
            // the whole "a=b" is masked.
            var key = pair[..eq];
            sb.Append(key).Append('=');
            // The key is compared as it appears in the escaped query, ignoring case, so "Token"
            // and "TOKEN" are masked too.
            sb.Append(IsSensitive(key) ? "***" : pair[(eq + 1)..]);
        }
    }

    /// <summary>无法解析为 Uri 时的退化脱敏（按首个 '?' 切分后逐对检查）。</summary>
    private static string MaskQueryStringRaw(string raw)
    {
        // Everything before the first '?' is kept as written; without a '?' the string is returned
        // unmasked, apart from the truncation done by the caller.
        var q = raw.IndexOf('?');
        if (q < 0) return raw;
        var sb = new StringBuilder(raw[..q]);
        sb.Append('?');
        AppendMaskedQuery(sb, raw.AsSpan(q + 1));
        return sb.ToString();
    }

    private static bool IsSensitive(ReadOnlySpan<char> key)
    {
        // A linear scan over the short list with an ordinal, case-insensitive comparison on the
        // span, so no key string is allocated.
        foreach (var p in SensitiveParams)
            if (key.Equals(p, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static List<Range> SplitPairs(ReadOnlySpan<char> query)
    {
        // Ranges are collected into a list because a span cannot be held across the caller's
        // foreach.
        var ranges = new List<Range>();
        var start = 0;
        // The loop runs to i == Length so that the last pair is closed without a trailing '&'.
        for (var i = 0; i <= query.Length; i++)
        {
            if (i == query.Length || query[i] == '&')
            {
                // Empty pieces are skipped: "a=1&&b" gives the ranges 0..3 and 5..6, so the output
                // is "a=1&b".
                if (i > start) ranges.Add(start..i);
                start = i + 1;
            }
        }
        return ranges;
    }

    private const int MaxUrlLogLength = 120;

    /// <summary>
    /// A 150-character result becomes its first 120 characters plus "…"; results of 120 characters
    /// or fewer are unchanged.
    /// </summary>
    private static string Truncate(string s) =>
        s.Length > MaxUrlLogLength ? s[..MaxUrlLogLength] + "…" : s;
    // ── 按子系统拆分的日志入口（PI 桌面移交规范 §0.4 / §2.3）─────
    // 各子系统拆分点：WebView · Auth · Harvest · Config · Core

    public static class Core
    {
        /// <summary>
        /// The prefix ends in a space so that it reads apart from the message; Exception passes the
        /// prefix into its context string.
        /// </summary>
        private const string P = "[Yunjie][Core] ";
        public static void Debug(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Debug(P + m);
        public static void Info(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Info(P + m);
        public static void Warning(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Warning(P + m);
        public static void Error(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Error(P + m);
        public static void Exception(System.Exception ex, string ctx = "") =>
            global::BRINOTRO.TrayTool.Utils.Logger.Exception(ex, P + ctx);
    }
    /// <summary>
    /// The WebView, Auth, Harvest and Config classes repeat Core with only their prefix changed.
    /// </summary>
    public static class WebView
    {
        private const string P = "[Yunjie][WebView] ";
        public static void Debug(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Debug(P + m);
        public static void Info(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Info(P + m);
        public static void Warning(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Warning(P + m);
        public static void Error(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Error(P + m);
        public static void Exception(System.Exception ex, string ctx = "") =>
            global::BRINOTRO.TrayTool.Utils.Logger.Exception(ex, P + ctx);
    }
    public static class Auth
    {
        private const string P = "[Yunjie][Auth] ";
        public static void Debug(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Debug(P + m);
        public static void Info(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Info(P + m);
        public static void Warning(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Warning(P + m);
        public static void Error(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Error(P + m);
        public static void Exception(System.Exception ex, string ctx = "") =>
            global::BRINOTRO.TrayTool.Utils.Logger.Exception(ex, P + ctx);
    }
    public static class Harvest
    {
        private const string P = "[Yunjie][Harvest] ";
        public static void Debug(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Debug(P + m);
        public static void Info(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Info(P + m);
        public static void Warning(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Warning(P + m);
        public static void Error(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Error(P + m);
        public static void Exception(System.Exception ex, string ctx = "") =>
            global::BRINOTRO.TrayTool.Utils.Logger.Exception(ex, P + ctx);
    }
    public static class Config
    {
        private const string P = "[Yunjie][Config] ";
        public static void Debug(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Debug(P + m);
        public static void Info(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Info(P + m);
        public static void Warning(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Warning(P + m);
        public static void Error(string m) => global::BRINOTRO.TrayTool.Utils.Logger.Error(P + m);
        public static void Exception(System.Exception ex, string ctx = "") =>
            global::BRINOTRO.TrayTool.Utils.Logger.Exception(ex, P + ctx);
    }
}
