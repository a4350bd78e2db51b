/*
 * Describes one skin as init-only data (names, colour strings, texture, corner and motion
 * settings), plus the event payload sent when the skin changes and the mutable user tweak that
 * SkinManager layers on top. SkinManager reads a SkinDefinition and a SkinTweak together in
 * BuildTokens to produce the WPF resource keys.
 */
using System;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Skin
{
    /// <summary>
    /// 一张完整的 Cubit Bar 皮肤（配色 + 表现配方）。
    /// 注意：色彩断言（对比度≥4.5:1、强调色含义）由编辑令牌的作者保证，
    /// 运行时只做夹紧（CornerScale≤2）与文字对比度兜底；颜色解析失败时显示品红哨兵色。
    /// </summary>
    internal sealed class SkinDefinition
    {
        /// <summary>
        /// Matched case-insensitively by SkinCatalog.GetById and remembered by SkinManager as the
        /// pre-preview skin.
        /// </summary>
        public required string Id { get; init; }
        /// <summary>
        /// Fallback emoji for skins that set none; every built-in entry sets its own.
        /// </summary>
        public string Emoji { get; init; } = "🎴";
        public required string NameZh { get; init; }
        public required string NameEn { get; init; }
        public required string NameJa { get; init; }
        public required string TaglineZh { get; init; }

        public SkinGeneration Generation { get; init; }
        public SkinTier Tier { get; init; }
        /// <summary>浅色（纸卡/泡泡糖）——派生色与纹理按浅色方向计算。</summary>
        public bool IsLight { get; init; }

        // ===== 颜色（#RRGGBB）=====
        public required string BgDeep { get; init; }
        public required string BgPanel { get; init; }
        public required string BgCard { get; init; }
        public required string BgHover { get; init; }
        public required string Border { get; init; }
        public required string Accent { get; init; }
        public required string Success { get; init; }
        public required string Warning { get; init; }
        public required string Danger { get; init; }
        public required string TextPrimary { get; init; }
        public required string TextSecondary { get; init; }
        /// <summary>可触点图标/计价关键词——不低于 3:1 对比度兜底。</summary>
        public required string TextTertiary { get; init; }
        public required string TextMuted { get; init; }
        /// <summary>数字专用色；null 时取 Accent。</summary>
        public string? TextValue { get; init; }

        // ===== 表现 =====
        /// <summary>纹理叠加层：每皮肤恰好一种。</summary>
        public SkinTexture Texture { get; init; }
        /// <summary>
        /// Applied as-is to the CB.Overlay brush, so its alpha pair controls how much the overlay
        /// hides what lies beneath.
        /// </summary>
        public string OverlayColor { get; init; } = "#CC080810";
        public double GlowStrength { get; init; }
        /// <summary>
        /// Multiplied by SkinTweak.CornerScaleMul and clamped to 0–2 in BuildTokens; for example,
        /// 0.6 gives a card radius of 8×0.6 = 4.8.
        /// </summary>
        public double CornerScale { get; init; } = 1.0;
        public SkinMotion Motion { get; init; } = SkinMotion.Full;

        /// <summary>皮肤选择器显示名：跟随当前语言（zh/en/ja）。</summary>
        public string DisplayName(string lang) => lang switch
        {
            "en" => NameEn,
            "ja" => NameJa,
            _ => NameZh,
        };
    }

    /// <summary>皮肤切换通知（BeginPreview 期间 IsPreview=true）。</summary>
    internal sealed class SkinChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the skin being shown, which during a preview is not SkinManager.Current.
        /// </summary>
        public required SkinDefinition Skin { get; init; }
        public bool IsPreview { get; init; }
    }

    /// <summary>用户调校叠加层：强调色覆盖、圆角倍率、动效。</summary>
    internal sealed class SkinTweak
    {
        /// <summary>
        /// When set, replaces Accent for CB.Accent, its derived hover, pressed and selection
        /// shades, and the texture tint, but not the TextValue fallback, which still uses the
        /// skin's own Accent.
        /// </summary>
        public string? AccentOverride { get; set; }
        public SkinMotion? Motion { get; set; }
        /// <summary>
        /// SetTweak clamps this to 0.4–1.6 before use; the product with CornerScale is clamped
        /// again to 0–2.
        /// </summary>
        public double CornerScaleMul { get; set; } = 1.0;

        /// <summary>
        /// Copies all three members; as they are a string, a nullable enum and a double, the copy
        /// shares nothing mutable with the source.
        /// </summary>
        public SkinTweak Clone() => new()
        {
            AccentOverride = AccentOverride,
            CornerScaleMul = CornerScaleMul,
            Motion = Motion,
        };
    }
}
