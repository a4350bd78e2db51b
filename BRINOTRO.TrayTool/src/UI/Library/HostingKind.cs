namespace BRINOTRO.TrayTool.UI.Library
{
    /// <summary>
    /// Rendering host strategy for an app within the InstalledAppsPanel content region.
    /// </summary>
    public enum HostingKind
    {
        /// <summary>WPF UserControl rendered directly into content region (default).</summary>
        Native,

        /// <summary>Embedded WebView2 (HTML/JS apps, e.g. GameLauncher).</summary>
        WebView,

        /// <summary>Native header + WebView2 body (future hybrid models).</summary>
        Hybrid
    }
}
