using System.Windows.Media;
using BRINOTRO.TrayTool.Core;

namespace BRINOTRO.TrayTool.UI;

// Members the Diagnostics pieces call and none of them holds.
public partial class DiagnosticsWindow
{
    /// <summary>Host and path of a URL, cut to 40 characters.</summary>
    private static string ShortenUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return "--";
        var s = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host + u.AbsolutePath.TrimEnd('/') : url;
        return s.Length <= 40 ? s : s[..39] + "…";
    }

    /// <summary>Distance from now as a short span ("5分钟"), for a time before or after now.</summary>
    private static string FormatRelativeTime(DateTime time)
    {
        var d = (time.Kind == DateTimeKind.Utc ? DateTime.UtcNow : DateTime.Now) - time;
        if (d < TimeSpan.Zero) d = -d;
        return d.TotalMinutes < 1 ? $"{(int)d.TotalSeconds}秒"
            : d.TotalHours < 1 ? $"{(int)d.TotalMinutes}分钟"
            : d.TotalDays < 1 ? $"{(int)d.TotalHours}小时"
            : $"{(int)d.TotalDays}天";
    }

    /// <summary>The MCP-Fox layer indicator of the RPA layer tab, from AppState.</summary>
    private void RefreshRpaLayerStatus()
    {
        var s = AppState.Instance;
        DotLayer_Fox.Fill = new SolidColorBrush(s.McpFoxAvailable ? UIColors.Success : UIColors.Error);
        TxtLayer_FoxStatus.Text = s.McpFoxAvailable ? "在线" : "离线";
        TxtLayer_FoxVersion.Text = string.IsNullOrEmpty(s.McpFoxVersion) ? "--" : s.McpFoxVersion;
    }

    private void InitCubitBarTab()
    {
        TxtCbVersion.Text = "Cubit.bar " + Plugins.CubitBar.CubitBarConstants.PluginVersion;
    }
}
