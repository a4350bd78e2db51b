using System.Windows.Media;

namespace BRINOTRO.TrayTool.UI;

/// <summary>Status colours of the diagnostics log (PASS / FAIL / WARN).</summary>
internal static class UIColors
{
    public static readonly Color Success = Color.FromRgb(77, 202, 101);
    public static readonly Color Error = Color.FromRgb(224, 80, 80);
    public static readonly Color Warning = Color.FromRgb(245, 166, 35);
}
