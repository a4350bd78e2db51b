/*
 * Holds the fixed list of built-in skins and resolves a skin id to one of them. Lookup is
 * case-insensitive, and any missing or unknown id falls back to the first entry, so callers always
 * get a usable skin.
 */
using System;
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Skin
{
    /// <summary>
    /// Read-only catalog: the list is built once in a static field and handed out through All,
    /// GetById and Default.
    /// </summary>
    internal static class SkinCatalog
    {
        /// <summary>
        /// Equals the Id of the first list entry, which is also what Default and the fallback of
        /// GetById return.
        /// </summary>
        public const string DefaultId = "cubit.skin.midnight";
        /// <summary>
        /// Equals the Id of the "Paper" entry, the light skin in the Default generation.
        /// </summary>
        public const string LightId = "cubit.skin.paper";

        /// <summary>
        /// Exposes the shared list itself as IReadOnlyList; its order is the order callers such as
        /// RunSelfCheck enumerate.
        /// </summary>
        public static IReadOnlyList<SkinDefinition> All => _builtin;

        /// <summary>
        /// Linear scan with OrdinalIgnoreCase, so "CUBIT.SKIN.AMBER" finds the amber entry, while
        /// null, "" or "cubit.skin.unknown" return Default (midnight).
        /// </summary>
        public static SkinDefinition GetById(string? id)
        {
            // Null or empty ids skip the scan and go straight to the fallback; a whitespace-only
            // id is scanned and finds no match.
            if (!string.IsNullOrEmpty(id))
                foreach (var s in _builtin)
                    if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
            // Reached both for empty input and for an id matching no entry; callers cannot tell
            // the two apart from the result.
            return Default;
        }

        /// <summary>
        /// Index 0 is the fallback skin, so reordering the list changes the default and the GetById
        /// fallback.
        /// </summary>
        public static SkinDefinition Default => _builtin[0];

        /// <summary>
        /// Each entry must have a unique Id, because GetById returns the first match; colours are
        /// #RRGGBB strings parsed later by SkinManager.Parse, and OverlayColor uses the eight-digit
        /// #AARRGGBB form, so its first pair is alpha.
        /// </summary>
        private static readonly List<SkinDefinition> _builtin = new()
        {
            new SkinDefinition
            {
                // TextValue here equals Accent; when TextValue is omitted SkinManager falls back
                // to Accent but not to a tweak's AccentOverride, and CornerScale multiplies the
                // base radii before the 0–2 clamp in BuildTokens.
                Id = "cubit.skin.midnight", Emoji = "🌃",
                NameZh = "子夜卡带", NameEn = "Midnight", NameJa = "ミッドナイト",
                TaglineZh = "深空霓虹，冷静专注",
                Generation = SkinGeneration.Default, Tier = SkinTier.Free, IsLight = false,
                BgDeep = "#0B0D12", BgPanel = "#14171F", BgCard = "#181C26", BgHover = "#1F2430", Border = "#252B38",
                Accent = "#38E1D8", Success = "#4ADE80", Warning = "#FBBF24", Danger = "#F2585B",
                TextPrimary = "#ECEEF5", TextSecondary = "#AEB6C6", TextTertiary = "#8A91A6", TextMuted = "#5C6478", TextValue = "#38E1D8",
                OverlayColor = "#CC07090E", CornerScale = 1.0, Texture = SkinTexture.PixelGrid, Motion = SkinMotion.Full, GlowStrength = 0.6,
            },
            new SkinDefinition
            {
                Id = "cubit.skin.paper", Emoji = "📄",
                NameZh = "纸卡", NameEn = "Paper", NameJa = "ペーパー",
                TaglineZh = "暖白纸印，清爽明亮",
                Generation = SkinGeneration.Default, Tier = SkinTier.Free, IsLight = true,
                BgDeep = "#F6F4EE", BgPanel = "#FFFFFF", BgCard = "#FBF9F3", BgHover = "#EDE9DE", Border = "#E4DFD2",
                Accent = "#1FA89A", Success = "#2FA36B", Warning = "#C57D22", Danger = "#D2544F",
                TextPrimary = "#2A2A28", TextSecondary = "#56564E", TextTertiary = "#6B6B63", TextMuted = "#9A9A90", TextValue = "#1FA89A",
                OverlayColor = "#88151512", CornerScale = 1.0, Texture = SkinTexture.Paper, Motion = SkinMotion.Subtle, GlowStrength = 0.0,
            },
            new SkinDefinition
            {
                Id = "cubit.skin.amber", Emoji = "🕹\uFE0F",
                NameZh = "琥珀街机", NameEn = "Amber Arcade", NameJa = "アンバーアーケード",
                TaglineZh = "80年代街机厅，琥珀 CRT 磷光",
                Generation = SkinGeneration.Retro, Tier = SkinTier.Studio, IsLight = false,
                BgDeep = "#1A1206", BgPanel = "#241A0A", BgCard = "#2C2009", BgHover = "#3A2B12", Border = "#4A3614",
                Accent = "#FFB23E", Success = "#FFC857", Warning = "#FF9A2E", Danger = "#FF6B3D",
                TextPrimary = "#FFD79A", TextSecondary = "#D8A864", TextTertiary = "#B8894A", TextMuted = "#7A5E30", TextValue = "#FFC857",
                OverlayColor = "#CC120B03", CornerScale = 0.6, Texture = SkinTexture.Scanline, Motion = SkinMotion.Full, GlowStrength = 0.5,
            },
            new SkinDefinition
            {
                Id = "cubit.skin.phosphor", Emoji = "🟢",
                NameZh = "磷光绿", NameEn = "Phosphor", NameJa = "フォスファー",
                TaglineZh = "90年代掌机点阵屏，绿磷怀旧",
                Generation = SkinGeneration.Retro, Tier = SkinTier.Studio, IsLight = false,
                BgDeep = "#0C140C", BgPanel = "#112111", BgCard = "#142914", BgHover = "#1B341B", Border = "#1F3D1F",
                Accent = "#7DF77D", Success = "#B6FFB6", Warning = "#D6E84A", Danger = "#FFD24A",
                TextPrimary = "#9BFF9B", TextSecondary = "#6FCF6F", TextTertiary = "#5A9A5A", TextMuted = "#3C663C", TextValue = "#B6FFB6",
                OverlayColor = "#CC060E06", CornerScale = 0.4, Texture = SkinTexture.DotMatrix, Motion = SkinMotion.Full, GlowStrength = 0.45,
            },
            new SkinDefinition
            {
                Id = "cubit.skin.bubblegum", Emoji = "🍬",
                NameZh = "泡泡糖", NameEn = "Bubblegum", NameJa = "バブルガム",
                TaglineZh = "半透明玩具掌机，糖果甜美",
                Generation = SkinGeneration.Retro, Tier = SkinTier.Free, IsLight = true,
                BgDeep = "#FFF0F6", BgPanel = "#FFFFFF", BgCard = "#FCE9F2", BgHover = "#F7DCEA", Border = "#F4C6DD",
                Accent = "#FF7EB6", Success = "#3FB98A", Warning = "#E89A2E", Danger = "#FF6F91",
                TextPrimary = "#5A3A4A", TextSecondary = "#7C566A", TextTertiary = "#9A7888", TextMuted = "#BBA0AE", TextValue = "#E0539B",
                OverlayColor = "#88402A38", CornerScale = 1.6, Texture = SkinTexture.Paper, Motion = SkinMotion.Full, GlowStrength = 0.15,
            },
            new SkinDefinition
            {
                Id = "cubit.skin.vapor", Emoji = "🌅",
                NameZh = "蒸汽漂流", NameEn = "Vapor Drift", NameJa = "ヴェイパードリフト",
                TaglineZh = "蒸汽波日落，赛博漂浮",
                Generation = SkinGeneration.AvantGarde, Tier = SkinTier.Studio, IsLight = false,
                BgDeep = "#1B1033", BgPanel = "#241546", BgCard = "#2B1A52", BgHover = "#382365", Border = "#3E2A6E",
                Accent = "#FF6AD5", Success = "#45E0A0", Warning = "#FFB86C", Danger = "#FF5C7A",
                TextPrimary = "#F2E9FF", TextSecondary = "#CBB8E8", TextTertiary = "#B6A0D8", TextMuted = "#7E6AA8", TextValue = "#4DE1FF",
                OverlayColor = "#CC0E081F", CornerScale = 1.0, Texture = SkinTexture.PixelGrid, Motion = SkinMotion.Full, GlowStrength = 0.6,
            },
            new SkinDefinition
            {
                Id = "cubit.skin.crystal", Emoji = "💎",
                NameZh = "水晶机", NameEn = "Crystal", NameJa = "クリスタル",
                TaglineZh = "透明水晶，虹彩全息（旗舰）",
                Generation = SkinGeneration.AvantGarde, Tier = SkinTier.Pro, IsLight = false,
                BgDeep = "#0A0E14", BgPanel = "#121821", BgCard = "#16202C", BgHover = "#1E2A38", Border = "#2A3A4E",
                Accent = "#7CF5FF", Success = "#7CFFC4", Warning = "#FFD27C", Danger = "#FF8FA3",
                TextPrimary = "#EAF2FF", TextSecondary = "#B8C8DC", TextTertiary = "#9FB3C8", TextMuted = "#66798C", TextValue = "#7CF5FF",
                OverlayColor = "#CC05080C", CornerScale = 1.1, Texture = SkinTexture.Iridescent, Motion = SkinMotion.Full, GlowStrength = 0.7,
            },
            new SkinDefinition
            {
                Id = "cubit.skin.sumi", Emoji = "🖋\uFE0F",
                NameZh = "墨卡", NameEn = "Sumi", NameJa = "墨",
                TaglineZh = "和风水墨，静谧留白（前卫东方）",
                Generation = SkinGeneration.AvantGarde, Tier = SkinTier.Pro, IsLight = false,
                BgDeep = "#14110D", BgPanel = "#1C1814", BgCard = "#221D18", BgHover = "#2C261F", Border = "#33291F",
                Accent = "#C8483A", Success = "#8FA86B", Warning = "#C9A86A", Danger = "#D9554A",
                TextPrimary = "#EDE6D6", TextSecondary = "#C4BAA6", TextTertiary = "#A89B82", TextMuted = "#6E6452", TextValue = "#C9A86A",
                OverlayColor = "#CC0C0A07", CornerScale = 0.25, Texture = SkinTexture.Ink, Motion = SkinMotion.Subtle, GlowStrength = 0.05,
            },
        };
    }
}
