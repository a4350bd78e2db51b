/*
 * Maps each tone to a color literal and builds status visuals from a glyph, a localized label and
 * a tone. Every factory except Confidence goes through New, which fills Color from ColorOf, so a
 * visual's color follows its tone. Confidence sets its colors directly, so the rule kind gets the
 * cyan accent even though its tone is Positive. Property factories build a new value and call
 * L10n.T each time they are read. ForPlugin reuses the base factories and swaps in status-specific
 * labels where a factory takes one.
 */
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Plugins;

namespace BRINOTRO.TrayTool.UI.Design;

/// <summary>
/// Canvas 状态 token 目录 —— 展示状态的单一权威。
///
/// 七种语调 → 语义颜色 / 字形 / 标签的映射集中于此，并提供插件状态工厂
/// （ForPlugin）以保持一致的渲染体验。
/// </summary>
public static class TtStatusTokens
{
    /// <summary>Sprite 主强调色。</summary>
    public const string SpriteAccent = "#38E1D8";

    /// <summary>置信度「规则配置」颜色（青，与 Sprite 强调色同值）。</summary>
    public const string ConfidenceRule = "#38E1D8";

    /// <summary>置信度「模板配置」颜色（蓝）。</summary>
    public const string ConfidenceTemplate = "#4A7CC7";

    /// <summary>置信度「推断配置」颜色（琥珀）。</summary>
    public const string ConfidenceInferred = "#E0A850";

    /// <summary>按语调取语义颜色。</summary>
    public static string ColorOf(TtTone tone) => tone switch
    {
        TtTone.Positive => "#40D0A0",
        TtTone.Negative => "#E05060",
        TtTone.Caution => "#C08030",
        TtTone.Info => ConfidenceTemplate,
        TtTone.Busy => "#8888A8",
        TtTone.Neutral => "#606070",
        TtTone.Disabled => "#404055",
        _ => "#606070",
    };

    /// <summary>配置置信度（规则 / 模板 / 推断）的映射。
    /// 0=规则(青) / 1=模板(蓝) / 其余=推断(琥珀)。</summary>
    public static TtStatusVisual Confidence(int kind) => kind switch
    {
        0 => new TtStatusVisual { Glyph = "⚡", Label = L10n.T("tok.conf.rule"), Color = ConfidenceRule, Tone = TtTone.Positive },
        1 => new TtStatusVisual { Glyph = "◆", Label = L10n.T("tok.conf.template"), Color = ConfidenceTemplate, Tone = TtTone.Info },
        _ => new TtStatusVisual { Glyph = "◌", Label = L10n.T("tok.conf.inferred"), Color = ConfidenceInferred, Tone = TtTone.Caution },
    };

    // ---------- 基础工厂（在线服务 / 管理员 / 组件 / 权限共用） ----------

    public static TtStatusVisual Ready => New("✦", L10n.T("tok.ready"), TtTone.Positive);

    /// <summary>
    /// Only null falls back to the localized default; an empty string is kept. ForPlugin reuses
    /// this for both Activating and Deactivating, so they differ only in label.
    /// </summary>
    public static TtStatusVisual Working(string? label = null) => New("◌", label ?? L10n.T("tok.working"), TtTone.Busy);

    /// <summary>
    /// Neutral tone gives #606070; ForPlugin uses it for Inactive.
    /// </summary>
    public static TtStatusVisual Stopped => New("◦", L10n.T("tok.stopped"), TtTone.Neutral);

    /// <summary>
    /// Shares the ⚠ glyph with Unverified, but the Negative tone makes it red (#E05060) instead of
    /// Caution amber (#C08030).
    /// </summary>
    public static TtStatusVisual Error(string? label = null) => New("⚠", label ?? L10n.T("tok.error"), TtTone.Negative);

    /// <summary>
    /// Disabled tone gives the dimmest color, #404055.
    /// </summary>
    public static TtStatusVisual Planned => New("○", L10n.T("tok.planned"), TtTone.Disabled);

    /// <summary>
    /// Same ⊘ glyph as NotInstalled; only tone and label tell them apart.
    /// </summary>
    public static TtStatusVisual BuildExcluded => New("⊘", L10n.T("tok.build_excluded"), TtTone.Caution);

    public static TtStatusVisual NeedsLicense => New("⚿", L10n.T("tok.needs_license"), TtTone.Caution);

    /// <summary>组件未验证。</summary>
    public static TtStatusVisual Unverified => New("⚠", L10n.T("tok.unverified"), TtTone.Caution);

    /// <summary>组件已验证;附签名者主体以标明发行方。</summary>
    public static TtStatusVisual Signed(string publisher)
        => New("⬤", string.IsNullOrWhiteSpace(publisher) ? L10n.T("tok.signed") : L10n.T("tok.signed_pub", publisher), TtTone.Positive);

    /// <summary>
    /// Identical glyph and tone to Ready; only the label differs.
    /// </summary>
    public static TtStatusVisual Reviewed => New("✦", L10n.T("tok.reviewed"), TtTone.Positive);

    /// <summary>
    /// Info tone resolves to the ConfidenceTemplate blue, #4A7CC7.
    /// </summary>
    public static TtStatusVisual UpdateAvailable => New("◐", L10n.T("tok.update_available"), TtTone.Info);

    public static TtStatusVisual NotInstalled => New("⊘", L10n.T("tok.not_installed"), TtTone.Disabled);

    /// <summary>
    /// Same null-only fallback as Working and Error.
    /// </summary>
    public static TtStatusVisual Degraded(string? label = null) => New("◭", label ?? L10n.T("tok.degraded"), TtTone.Caution);

    /// <summary>
    /// Shares ◌ with Working; Neutral #606070 versus Busy #8888A8 separates them.
    /// </summary>
    public static TtStatusVisual Offline => New("◌", L10n.T("tok.offline"), TtTone.Neutral);

    /// <summary>
    /// For example, New("✦", label, TtTone.Positive) yields Color "#40D0A0"; any tone value outside
    /// the seven named ones gets #606070.
    /// </summary>
    public static TtStatusVisual New(string glyph, string label, TtTone tone)
        => new() { Glyph = glyph, Label = label, Color = ColorOf(tone), Tone = tone };

    /// <summary>从插件状态取状态视觉(对齐 <see cref="PluginStatus"/>)。</summary>
    public static TtStatusVisual ForPlugin(PluginStatus status) => status switch
    {
        PluginStatus.Active => Ready,
        PluginStatus.Activating => Working(L10n.T("tok.activating")),
        PluginStatus.Deactivating => Working(L10n.T("tok.deactivating")),
        PluginStatus.Inactive => Stopped,
        PluginStatus.Error => Error(L10n.T("tok.activation_error")),
        PluginStatus.Planned => Planned,
        PluginStatus.BuildExcluded => BuildExcluded,
        _ => New("○", L10n.T("tok.unknown"), TtTone.Neutral),
    };
}
