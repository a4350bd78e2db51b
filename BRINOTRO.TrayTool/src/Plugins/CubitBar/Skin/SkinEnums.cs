/*
 * Skin settings and resource keys: generation, motion level, texture, tier and a set of string
 * tokens prefixed "CB.". The tokens are plain constants, so each must match the key where its
 * resource is defined exactly, including case and dots. Each settings enum has its plainest option
 * (Default, Off, None, Free) at zero.
 */
namespace BRINOTRO.TrayTool.Plugins.CubitBar.Skin;

internal enum SkinGeneration
{
    Default = 0,
    Retro = 1,
    AvantGarde = 2,
}

internal enum SkinMotion
{
    Off = 0,
    Subtle = 1,
    Full = 2,
}

internal enum SkinTexture
{
    None = 0,
    PixelGrid = 1,
    Scanline = 2,
    DotMatrix = 3,
    Paper = 4,
    Iridescent = 5,
    Ink = 6,
}

/// <summary>
/// Free is 0, so an unset tier is Free.
/// </summary>
internal enum SkinTier
{
    Free = 0,
    Studio = 1,
    Pro = 2,
}

/// <summary>
/// The tokens group by prefix: background and border, accent with its Hover and Pressed states,
/// status colors, text shades, combo box parts and corner sizes. BgDeepColor and AccentColor are
/// keys separate from BgDeep and Accent.
/// </summary>
internal static class SkinTokens
{
    public const string BgDeep = "CB.BgDeep";
    public const string BgPanel = "CB.BgPanel";
    public const string BgCard = "CB.BgCard";
    public const string BgHover = "CB.BgHover";
    public const string Border = "CB.Border";
    public const string InputBorder = "CB.InputBorder";
    public const string BgDeepColor = "CB.BgDeepColor";
    public const string Accent = "CB.Accent";
    public const string AccentHover = "CB.Accent.Hover";
    public const string AccentPressed = "CB.Accent.Pressed";
    public const string AccentColor = "CB.AccentColor";
    public const string Success = "CB.Success";
    public const string Warning = "CB.Warning";
    public const string Danger = "CB.Danger";
    public const string DangerPressed = "CB.Danger.Pressed";
    public const string Muted = "CB.Muted";
    public const string TextPrimary = "CB.Text.Primary";
    public const string TextSecondary = "CB.Text.Secondary";
    public const string TextTertiary = "CB.Text.Tertiary";
    public const string TextMuted = "CB.Text.Muted";
    public const string TextValue = "CB.Text.Value";
    public const string Overlay = "CB.Overlay";
    public const string ComboPopupBg = "CB.ComboBox.PopupBg";
    public const string ComboItemHover = "CB.ComboBox.ItemHover";
    public const string ComboItemSelect = "CB.ComboBox.ItemSelected";
    public const string ScrollThumb = "CB.ScrollThumb";
    public const string TabHoverBg = "CB.Tab.HoverBg";
    public const string TextureOverlay = "CB.Texture.Overlay";
    public const string CornerCard = "CB.CornerCard";
    public const string CornerButton = "CB.CornerButton";
    public const string CornerSmall = "CB.CornerSmall";
    public const string CornerWindow = "CB.CornerWindow";
}
