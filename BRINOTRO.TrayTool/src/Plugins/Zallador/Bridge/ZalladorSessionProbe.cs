using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Bridge;

/// <summary>
/// 探针：读 zallador 页面的会话态，并提供本地登出。
/// </summary>
/// <remarks>
/// 探测只读，不做过滤，不代用户决策；唯一的写操作是 <see cref="ClearLocalSessionAsync"/>。
/// 铁律 H1 / D1 / P6 / S1。
/// </remarks>
internal sealed class ZalladorSessionProbe
{
    private readonly CoreWebView2 _core;

    /// <summary>
    /// 读会话态的 JS 脚本 ——
    /// 只取 hasSession / expiresAt / userId / tier 四项；
    /// token 的值绝不进入任何返回路径（铁律 A1 / A4）。
    /// </summary>
    private const string ProbeScript = """

        (function () {
          try {
            var raw = localStorage.getItem('bslx_session');
            if (!raw) return JSON.stringify({ hasSession: false, expiresAt: null, userId: null, tier: null });

            var s = JSON.parse(raw);
            if (!s) return JSON.stringify({ hasSession: false, expiresAt: null, userId: null, tier: null });

            // 只做存在性求值 —— token 的值不进入任何返回路径（铁律 A1/A4）
            var has = !!(s.accessToken || s.access_token);

            var exp  = s.expiresAt || s.expires_at || null;
            var uid  = (s.user && s.user.id) || null;
            var tier = (s.user && s.user.tier) || null;

            return JSON.stringify({ hasSession: has, expiresAt: exp, userId: uid, tier: tier });
          } catch (e) {
            return JSON.stringify({ hasSession: false, expiresAt: null, userId: null, tier: null, error: 'parse' });
          }
        })()
        """;

    /// <summary>
    /// 本地登出脚本 ——
    /// 只清 localStorage + sessionStorage；
    /// Cookie 由 <see cref="ClearLocalSessionAsync"/> 随后一并删除（铁律 A2）。
    /// </summary>
    private const string ClearScript = """

        (function () {
          try {
            localStorage.removeItem('bslx_session');
            sessionStorage.removeItem('bslx_session');
            return 'ok';
          } catch (e) { return 'err'; }
        })()
        """;

    /// <inheritdoc cref="ZalladorSessionProbeResult"/>
    public event Action<ZalladorSessionProbeResult>? StateChanged;

    /// <inheritdoc cref="ZalladorSessionProbeResult"/>
    public ZalladorSessionProbeResult Last => _last;

    private ZalladorSessionProbeResult _last = ZalladorSessionProbeResult.Unknown("尚未探测");

    public ZalladorSessionProbe(CoreWebView2 core) =>
        _core = core ?? throw new ArgumentNullException(nameof(core));

    /// <summary>仅供审计测试：返回读会话态脚本原文。</summary>
    internal static string ScriptForAudit => ProbeScript;

    /// <summary>
    /// 探测当前会话态。
    /// 铁律 P2：任何异常都收敛为 Unknown 而非抛出 —— UI 不被打穿。
    /// 铁律 A1：任何路径都不让 token 明文变成返回值。
    /// </summary>
    public async Task<ZalladorSessionProbeResult> ProbeAsync(string? cid = null)
    {
        // Generated here when absent so every log line of one probe shares a correlation id.
        cid ??= ZalladorLogger.NewCorrelationId();
        try
        {
            // 铁律 P1：越权脚本 5s 强制超时。
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(ZalladorConstants.SessionProbeTimeoutMs));
            var scriptTask = _core.ExecuteScriptAsync(ProbeScript);
            // Completion is raced against a plain 5 s delay; the token source above is not passed
            // to either task.
            var completed = await Task.WhenAny(scriptTask, Task.Delay(TimeSpan.FromMilliseconds(ZalladorConstants.SessionProbeTimeoutMs), CancellationToken.None));
            if (completed != scriptTask)
            {
                ZalladorLogger.Auth.ProbeFailed($"JS 求值超时（{ZalladorConstants.SessionProbeTimeoutMs}ms）", cid);
                var timeout = ZalladorSessionProbeResult.Unknown("探测超时");
                // Timeouts are published too, so subscribers see the state move to Unknown rather
                // than keep a stale SignedIn.
                PublishIfChanged(timeout, cid);
                return timeout;
            }
            var raw = await scriptTask;
            var result = ParseProbeResult(raw, cid);
            PublishIfChanged(result, cid);
            return result;
        }
        catch (Exception ex)
        {
            ZalladorLogger.Auth.ProbeFailed($"{ex.GetType().Name}: {ex.Message}", cid);
            var unknown = ZalladorSessionProbeResult.Unknown("探测异常：" + ex.Message);
            PublishIfChanged(unknown, cid);
            return unknown;
        }
    }

    /// <summary>
    /// 把 <see cref="CoreWebView2.ExecuteScriptAsync"/> 返回的 JSON 字符串解析为结构化结果。
    /// 铁律 P1 / P5：
    ///   P1 —— 只取 hasSession / expiresAt / userId / tier；其余字段一律不取,不入 log。
    ///   P5 —— token 只取其存在性,其值不入 log(铁律 A1)。
    /// </summary>
    private static ZalladorSessionProbeResult ParseProbeResult(string? rawJson, string cid)
    {
        // ExecuteScriptAsync yields the literal text "null" when the script returns nothing, so
        // that is treated as empty.
        if (string.IsNullOrWhiteSpace(rawJson) || rawJson == "null")
            return ZalladorSessionProbeResult.Unknown("探针返回空");

        try
        {
            // P5 铁律 E5：双引号返回的字符串必须吃两次。
            // 第一次剥引号 + 反转义,第二次正常 JSON 对象解析。
            var inner = JsonSerializer.Deserialize<string>(rawJson);
            if (string.IsNullOrWhiteSpace(inner))
                return ZalladorSessionProbeResult.Unknown("探针内层为空");

            using var doc = JsonDocument.Parse(inner);
            var root = doc.RootElement;

            // P3 铁律 E3：探针失败不猜,明确返回 Unknown。
            if (root.TryGetProperty("error", out var errEl) &&
                errEl.ValueKind == JsonValueKind.String)
            {
                // An error key checks first, so a page-side parse failure is Unknown, not
                // SignedOut.
                return ZalladorSessionProbeResult.Unknown("页面侧解析失败：" + errEl.GetString());
            }

            if (!root.TryGetProperty("hasSession", out var hasEl) ||
                hasEl.ValueKind != JsonValueKind.True)
            {
                // A missing or non-true hasSession is a definite signed-out answer, distinct from
                // Unknown.
                return ZalladorSessionProbeResult.SignedOut();
            }

            DateTimeOffset? expiry = null;
            if (root.TryGetProperty("expiresAt", out var expEl))
                expiry = ParseExpiry(expEl);

            string? ownerHash = null;
            // Only string ids are hashed; a numeric id leaves the owner hash null.
            if (root.TryGetProperty("userId", out var uidEl) &&
                uidEl.ValueKind == JsonValueKind.String)
            {
                var uid = uidEl.GetString();
                // userId 只以 Hash 形式保留,原值不外传(铁律 A1/T1)。
                if (!string.IsNullOrEmpty(uid))
                    ownerHash = HashOwner(uid);
            }

            string? tier = null;
            if (root.TryGetProperty("tier", out var tierEl) &&
                tierEl.ValueKind == JsonValueKind.String)
            {
                tier = tierEl.GetString();
            }

            return ZalladorSessionProbeResult.SignedIn(expiry, ownerHash, tier);
        }
        catch (Exception ex)
        {
            ZalladorLogger.Auth.ProbeFailed("结果解析失败：" + ex.Message, cid);
            // Malformed inner JSON also becomes Unknown, so this method does not throw.
            return ZalladorSessionProbeResult.Unknown("探针结果解析失败");
        }
    }

    /// <summary>
    /// 把页面侧的 expiresAt 归一成 UTC 瞬时。
    /// zallador 的 expiresAt 可能是两类形态:
    ///   ① ISO 字符串 包括带 Z(…Z) 或 带 ±hh:mm 偏移
    ///   ② 数字(epoch) —— 大于 1_000_000_000_000 视为毫秒,否则视为秒
    /// 铁律 L2/L5:无论页面给的是哪种格式,输出一律是 UTC 瞬时。
    /// </summary>
    private static DateTimeOffset? ParseExpiry(JsonElement el)
    {
        try
        {
            if (el.ValueKind == JsonValueKind.String)
            {
                var raw = el.GetString();
                if (string.IsNullOrWhiteSpace(raw)) return null;
                // 不带偏移的串按 UTC 解释。
                return DateTimeOffset.TryParse(
                    raw,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var dt)
                    ? dt
                    : null;
            }

            // Numbers above 1_000_000_000_000 count as milliseconds: 1700000000000 and 1700000000
            // both map to the same instant. Non-integer numbers fail TryGetInt64 and give no
            // expiry.
            if (el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var n))
            {
                // 铁律 L2:epoch 形态做数量级判断 —— 超出 Unix 秒的上限就是毫秒。
                return n > 1_000_000_000_000
                    ? DateTimeOffset.FromUnixTimeMilliseconds(n)
                    : DateTimeOffset.FromUnixTimeSeconds(n);
            }
        }
        catch { /* 容错 —— 任何解析失败都退化为「无 expiry」,不崩 */ }

        return null;
    }

    /// <summary>
    /// owner 分区用的稳定 Hash(sha256 前 8 字节,hex lower,输入按 UTF-8 编码);
    /// 铁律 E4:原始 userId 不明文落日志。
    /// </summary>
    private static string HashOwner(string userId)
    {
        // Eight bytes of the digest give 16 lowercase hex characters; the same id always produces
        // the same hash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId)).AsSpan(0, 8))
            .ToLowerInvariant();
    }

    /// <summary>
    /// 如果快照跟上一次不同,发布状态变更事件。
    /// 铁律 E2:状态变更必须有通知(否则上层读不到)。
    /// 不重复发布相同快照;owner 切换单独记一条 OwnerChanged 日志。
    /// </summary>
    private void PublishIfChanged(ZalladorSessionProbeResult next, string cid)
    {
        var prev = _last;
        var stateChanged = prev.State != next.State;
        // OwnerHash 的不同是独立信号 —— 即使 State 没变,owner 切换也要发布。
        var ownerChanged = !string.Equals(prev.OwnerHash, next.OwnerHash, StringComparison.Ordinal);

        // The snapshot is stored before notifying, so a subscriber reading Last sees the new
        // value.
        _last = next;

        if (ownerChanged)
        {
            // Both null means no owner was ever known, so nothing is logged in that case.
            if (prev.OwnerHash != null || next.OwnerHash != null)
            {
                ZalladorLogger.Auth.OwnerChanged(prev.OwnerHash, next.OwnerHash, cid);
            }
        }

        // Identical snapshots by state and owner raise no event; expiry or tier changes alone do
        // not publish.
        if (!stateChanged && !ownerChanged) return;

        if (stateChanged)
        {
            ZalladorLogger.Auth.StateChanged(
                prev.State.ToString(),
                next.State.ToString(),
                next.ExpiresAtUtc?.ToUnixTimeSeconds(),
                cid);
        }

        try
        {
            // Subscribers run synchronously on the caller's thread; their exceptions are caught so
            // later probes still publish.
            StateChanged?.Invoke(next);
        }
        catch (Exception ex)
        {
            // 铁律 E2:订阅者错误不能阻断状态流。
            ZalladorLogger.Auth.Warning("会话态订阅者异常：" + ex.Message, cid);
        }
    }

    /// <summary>
    /// 清本地会话(页面存储 + Cookie 容器)。
    /// 铁律 S1:只动本地存储(localStorage/sessionStorage)和 Cookie 容器,不碰账号侧吊销 API。
    /// 执行顺序:先页面侧删存储,再删 Cookie,最后发布状态变化。
    /// </summary>
    public async Task<bool> ClearLocalSessionAsync(string? cid = null)
    {
        cid ??= ZalladorLogger.NewCorrelationId();
        try
        {
            // The script result is not checked, so a page returning 'err' still continues to
            // cookie deletion and reports success.
            await _core.ExecuteScriptAsync(ClearScript);
            // This clears every cookie in this WebView2 profile, not only the site's.
            _core.CookieManager.DeleteAllCookies();
            // Publishing SignedOut here lets the UI update without waiting for the next probe.
            PublishIfChanged(ZalladorSessionProbeResult.SignedOut(), cid);
            ZalladorLogger.Auth.Info("本地会话已清除（页面存储 + Cookie 容器）", cid);
            return true;
        }
        catch (Exception ex)
        {
            ZalladorLogger.Auth.Warning("清除本地会话失败：" + ex.Message, cid);
            // A failure at any step returns false, and steps already done are not rolled back.
            return false;
        }
    }

    /// <summary>
    /// 读会话态脚本可能返回的字段名。
    /// 只列字段名,不列取值。
    /// </summary>
    internal static readonly string[] AllowedResultKeys =
    [
        "hasSession",
        "expiresAt",
        "userId",
        "tier",
        "error",
    ];
}
