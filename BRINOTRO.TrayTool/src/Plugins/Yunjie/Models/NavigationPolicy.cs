/*
 * Defines the three navigation outcomes and a decision that pairs one of them with a reason. The
 * Allow, Handoff and Deny factories each fix the verdict, so callers only supply the reason.
 */
namespace BRINOTRO.TrayTool.Plugins.Yunjie.Models;

/// <summary>导航判词</summary>
public enum NavigationVerdict
{
    /// <summary>允许在 WebView 内导航</summary>
    Allow,

    /// <summary>交给默认浏览器打开, WebView 自己不导航</summary>
    ExternalHandoff,

    /// <summary>直接拒绝</summary>
    Deny,
}

/// <summary>导航判词 + 原因</summary>
internal readonly record struct NavigationDecision(
    NavigationVerdict Verdict,
    string Reason)
{
    public static NavigationDecision Allow(string reason)
        => new(NavigationVerdict.Allow, reason);

    public static NavigationDecision Handoff(string reason)
        => new(NavigationVerdict.ExternalHandoff, reason);

    public static NavigationDecision Deny(string reason)
        => new(NavigationVerdict.Deny, reason);

    /// <summary>
    /// Only Allow returns true; a handoff is not an in-view navigation.
    /// </summary>
    public bool IsAllowed => Verdict == NavigationVerdict.Allow;
}
