/*
 * Reads the session cookie from a WebView2 cookie manager and reduces it to a signed-in,
 * signed-out or unknown state with an optional expiry; the result struct maps that state to chip
 * text and a dot colour. ProbeAsync never throws, because any error becomes Unknown.
 * ClearLocalSession deletes every cookie the manager holds, so after a successful clear the next
 * probe reports signed out until the cookie is set again.
 */
using Microsoft.Web.WebView2.Core;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Bridge;

/// <summary>
/// 会话探测结果（纯数据，取自
/// <see cref="YunjieSessionProbe.ProbeAsync"/>）。
/// </summary>
internal readonly record struct SessionProbeResult(
    YunjieSessionState State,
    DateTime? ExpiresUtc)
{
    /// <summary>三色 chip 文案。</summary>
    public string DisplayLabel => State switch
    {
        YunjieSessionState.SignedIn => "⬤ 已登录",
        YunjieSessionState.SignedOut => "○ 未登录",
        _ => "◌ 检测中",
    };

    /// <summary>三色圆点前景色（由状态直接决定）。</summary>
    public string DisplayColor => State switch
    {
        YunjieSessionState.SignedIn => "#40D0A0",
        YunjieSessionState.SignedOut => "#606070",
        _ => "#8888A8",
    };
}

/// <summary>
/// 会话探测：读站点下的 yj_sid Cookie。
/// 有效 → 已登录；缺失或已过期 → 未登录；读取失败 → 未知。
/// </summary>
internal sealed class YunjieSessionProbe
{
    private readonly CoreWebView2 _core;

    public YunjieSessionProbe(CoreWebView2 core) => _core = core;

    /// <summary>
    /// 探测当前会话状态（读 yj_sid · 有效/过期/未登录）。
    /// </summary>
    public async Task<SessionProbeResult> ProbeAsync()
    {
        try
        {
            var cookies = await _core.CookieManager
                .GetCookiesAsync("https://portal.example")
                .ConfigureAwait(true);

            CoreWebView2Cookie? sid = null;
            foreach (var c in cookies)
            {
                // The ordinal comparison makes the name match case-sensitive, and the first match
                // wins.
                if (string.Equals(c.Name, "yj_sid", StringComparison.Ordinal)) { sid = c; break; }
            }

            if (sid == null)
            {
                YunjieLogger.Auth.Debug("会话探测: 无 yj_sid → SignedOut");
                return new(YunjieSessionState.SignedOut, null);
            }

            // IsSession 或 Expires == DateTime.MinValue 表示会话级 Cookie（无过期）
            var expires = sid.Expires;
            // IsSession or MinValue marks a session cookie, which is treated as signed in and reported with a
            // null expiry.
            var sessionLevel = sid.IsSession || expires == DateTime.MinValue;
            // For example, an expiry one minute before now gives SignedOut and keeps that expiry
            // in the result. An expiry exactly equal to now also counts as expired.
            if (!sessionLevel && expires <= DateTime.UtcNow)
            {
                YunjieLogger.Auth.Info($"会话探测: yj_sid 已过期（{expires:u}）→ SignedOut");
                return new(YunjieSessionState.SignedOut, expires);
            }

            YunjieLogger.Auth.Info(sessionLevel
                ? "会话探测: yj_sid 有效（会话级）→ SignedIn"
                : $"会话探测: yj_sid 有效至 {expires:u} → SignedIn");
            return new(YunjieSessionState.SignedIn, sessionLevel ? null : expires);
        }
        catch (Exception ex)
        {
            YunjieLogger.Auth.Warning($"会话探测失败: {ex.Message}");
            // Any failure while reading cookies reports Unknown with no expiry instead of guessing
            // a state.
            return new(YunjieSessionState.Unknown, null);
        }
    }

    /// <summary>清除本 WebView2 的全部 Cookie。</summary>
    public void ClearLocalSession()
    {
        try
        {
            // Failures are logged and swallowed, so callers cannot tell whether the cookies were
            // actually removed.
            _core.CookieManager.DeleteAllCookies();
            YunjieLogger.Auth.Info("本地会话已清除（成果库未受影响）");
        }
        catch (Exception ex)
        {
            YunjieLogger.Auth.Warning($"清除本地会话失败: {ex.Message}");
        }
    }
}
