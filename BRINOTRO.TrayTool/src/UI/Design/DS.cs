using System.Drawing;
using System.Globalization;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// DS 设计色板（WinForms 托盘菜单与图标用的 System.Drawing 颜色）。
/// 语义色与 TtStatusTokens / PluginEntry 的色值一致。
/// </summary>
public static class DS
{
    public static readonly Color BrandPrimary = ColorFromHex("#38E1D8");
    public static readonly Color BrandLight = ColorFromHex("#7CF5FF");

    public static readonly Color Online = ColorFromHex("#40D0A0");
    public static readonly Color Info = ColorFromHex("#4A7CC7");
    public static readonly Color Warning = ColorFromHex("#E0A850");
    public static readonly Color Danger = ColorFromHex("#E05060");
    public static readonly Color Muted = ColorFromHex("#606070");

    public static readonly Color TextPrimary = ColorFromHex("#ECEEF5");
    public static readonly Color TextSecondary = ColorFromHex("#8888A8");
    public static readonly Color TextCaption = ColorFromHex("#606070");
    public static readonly Color TextDisabled = ColorFromHex("#404055");

    public static readonly Color BgDeep = ColorFromHex("#14141C");
    public static readonly Color BgElevated = ColorFromHex("#232330");

    public static readonly Color EmoOffline = TextDisabled;
    public static readonly Color EmoIdle = Online;
    public static readonly Color EmoTalking = BrandPrimary;
    public static readonly Color EmoHappy = ColorFromHex("#FFC857");
    public static readonly Color EmoThinking = Info;
    public static readonly Color EmoMuted = Muted;
    public static readonly Color EmoError = Danger;

    /// <summary>"#RRGGBB" 或 "#AARRGGBB" → Color。</summary>
    public static Color ColorFromHex(string hex)
    {
        var v = uint.Parse(hex.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return Color.FromArgb(hex.TrimStart('#').Length == 6 ? (int)(0xFF000000 | v) : (int)v);
    }
}
