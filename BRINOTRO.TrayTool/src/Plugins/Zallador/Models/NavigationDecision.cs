namespace BRINOTRO.TrayTool.Plugins.Zallador.Models;

/// <summary>A navigation obligation: do not ever trust a URL just because it was once approved.</summary>
internal readonly record struct NavigationDecision(NavigationVerdict Verdict, string Reason)
{
    /// <summary>
    /// Only the Allow verdict makes IsAllowed true. A Handoff decision counts as not allowed for
    /// the embedded view.
    /// </summary>
    public static NavigationDecision Allow(string reason) => new(NavigationVerdict.Allow, reason);
    public static NavigationDecision Handoff(string reason) => new(NavigationVerdict.ExternalHandoff, reason);
    public static NavigationDecision Deny(string reason) => new(NavigationVerdict.Deny, reason);
    public bool IsAllowed => Verdict == NavigationVerdict.Allow;
}
