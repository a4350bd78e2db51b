/*
 * Represents one library item as a bindable view model. Descriptive data is fixed at construction
 * through init-only properties. Only Ownership and RuntimeStatus can change afterwards. Every
 * display string, colour and action flag is computed when read, from those two states and the
 * fixed data, and text is translated through L10n.T at that moment. Assigning a new value to
 * either state raises a change notice for that property and then for each derived property listed
 * in RaiseDerived, so bound views re-read them.
 */
using System.ComponentModel;
using BRINOTRO.TrayTool.I18n;
using BRINOTRO.TrayTool.Plugins;

namespace BRINOTRO.TrayTool.UI.Library;

/// <summary>能力库的一项 —— 内置、市场、计划中（占位）三源聚合后的统一形态。
/// 卡片 / 宿主壳 / 快捷操作全部只读它，既不知道也不关心数据来自插件清单还是 YAML 声明。</summary>
public sealed class LibraryEntry : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling member's name, so a bare Raise() inside a setter
    /// reports that property.
    /// </summary>
    void Raise([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>涉及状态/按钮/版本/类别语言 的派生属性全部跟着重算推送。</summary>
    void RaiseDerived()
    {
        // Any new derived property that depends on Ownership or RuntimeStatus must be added to
        // this list, or bindings will keep showing its old value. CategoryLabel, TagLabels and
        // AuthorLabel depend only on init data and L10n, so re-raising them here also makes
        // bindings re-read their translations on each state change.
        foreach (var n in new[] {
            nameof(StatusVisual), nameof(StatusGlyph), nameof(StatusLabel), nameof(StatusColor),
            nameof(CategoryLabel), nameof(TagLabels), nameof(AuthorLabel),
            nameof(PrimaryActionLabel), nameof(IsPrimaryActionEnabled),
            nameof(PrimaryActionDisabledReason), nameof(IsPlaceholder), nameof(VersionDisplay) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>详情长文案。</summary>
    public string LongDescription { get; init; } = string.Empty;
    /// <summary>
    /// When no version is supplied, this placeholder is what VersionDisplay shows.
    /// </summary>
    public string Version { get; init; } = "—";
    /// <summary>该能力的作者/提供方名（如"官方"）。空表示官方（<see cref="AuthorLabel"/>）。</summary>
    public string Author { get; init; } = string.Empty;

    /// <summary>能力分类（中文），由 <see cref="CategorySlug"/> 映射为与语言无关的全局 id。</summary>
    public string Category { get; init; } = "工具";

    /// <summary>分类全局 slug（前端过滤键；稳定的、与语言无关）。</summary>
    public string CategorySlug => Category switch
    {
        "娱乐" => "entertainment",
        "内容" => "content",
        "通讯" => "comms",
        "开发" => "dev",
        _ => "tools",
    };

    /// <summary>tags 原值；未知 tag 原样传递。</summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>翻译后的 tags —— 仅在卡片渲染时取用。</summary>
    public IReadOnlyList<string> TagLabels =>
        Tags.Select(TagLabel).ToArray();

    /// <summary>
    /// A known tag goes through its slug to a translation key, for example "定时" becomes "cron" and
    /// then L10n.T("library.tag.cron"). A tag that TagSlug does not recognise is returned
    /// unchanged.
    /// </summary>
    private static string TagLabel(string tag)
    {
        var s = TagSlug(tag);
        return s is null ? tag : L10n.T($"library.tag.{s}");
    }
    /// <summary>
    /// Returns null for unknown tags, and TagLabel treats null as "show the raw tag".
    /// </summary>
    private static string? TagSlug(string tag) => tag switch
    {
        "电商" => "shop", "定制" => "custom", "短剧" => "shortdrama", "分镜" => "storyboard", "创作" => "creation",
        "助眠" => "asmr", "环境音" => "ambient",
        "定时" => "cron", "剪贴板" => "clipboard", "效率" => "efficiency",
        "接口" => "api", "调试" => "debug", "开发" => "develop",
        "协作" => "collaboration", "消息" => "messaging",
        "素材" => "material", "检索" => "search", "归档" => "archive",
        _ => null,
    };
    public string IconGlyph { get; init; } = "◆";
    public string IconColor { get; init; } = "#5B6EF5";

    /// <summary>
    /// Only WebView and Hybrid get their own label in HostingLabel, and every other value reads as
    /// native.
    /// </summary>
    public HostingKind Hosting { get; init; }
    public OriginKind Origin { get; init; }
    public TrustLevel Trust { get; init; }

    private OwnershipState _ownership = OwnershipState.NotOwned;
    public OwnershipState Ownership
    {
        get => _ownership;
        set
        {
            // This equality guard means that assigning the current value raises no notifications
            // at all.
            if (_ownership == value) return;
            _ownership = value;
            Raise();
            RaiseDerived();
        }
    }

    /// <summary>
    /// Null means no runtime status is known. In that case StatusVisual falls back to Stopped, and
    /// PrimaryActionLabel falls back to the enable action.
    /// </summary>
    private PluginStatus? _runtimeStatus;
    public PluginStatus? RuntimeStatus
    {
        get => _runtimeStatus;
        set
        {
            if (_runtimeStatus == value) return;
            _runtimeStatus = value;
            Raise();
            RaiseDerived();
        }
    }

    /// <summary>
    /// Used only by VersionDisplay, and only when Ownership is UpdateAvailable and this value is
    /// non-empty. For example, Version "1.2.0" with AvailableVersion "1.3.0" displays "1.2.0 →
    /// 1.3.0", while null or empty shows Version alone.
    /// </summary>
    public string? AvailableVersion { get; init; }

    public IReadOnlyList<string> Permissions { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Commands { get; init; } = Array.Empty<string>();

    /// <summary>分类的翻译文案。</summary>
    public string CategoryLabel => L10n.T($"library.cat.{CategorySlug}");

    /// <summary>表达层：作者标签。空视为「官方」。</summary>
    public string AuthorLabel => Author switch
    {
        "" => L10n.T("library.author.default"),
        "社区" => L10n.T("library.author.community"),
        var a => a,
    };

    public string HostingLabel => Hosting switch
    {
        HostingKind.WebView => L10n.T("library.hosting.web"),
        HostingKind.Hybrid => L10n.T("library.hosting.hybrid"),
        _ => L10n.T("library.hosting.native"),
    };

    /// <summary>
    /// Every origin other than Builtin is labelled external.
    /// </summary>
    public string OriginLabel => Origin == OriginKind.Builtin
        ? L10n.T("library.origin.builtin")
        : L10n.T("library.origin.external");

    public string TrustLabel => Trust switch
    {
        TrustLevel.Official => L10n.T("library.trust.official"),
        TrustLevel.Signed => L10n.T("library.trust.signed"),
        _ => L10n.T("library.trust.unverified"),
    };

    /// <summary>
    /// Official and Signed share the positive tone, and every other trust level gets the caution
    /// tone.
    /// </summary>
    public string TrustColor => Trust switch
    {
        TrustLevel.Official => Design.TtStatusTokens.ColorOf(Design.TtTone.Positive),
        TrustLevel.Signed => Design.TtStatusTokens.ColorOf(Design.TtTone.Positive),
        _ => Design.TtStatusTokens.ColorOf(Design.TtTone.Caution),
    };

    /// <summary>状态显示 ← 结构化 <see cref="StatusVisual"/> 产物。</summary>
    public Design.TtStatusVisual StatusVisual
    {
        get
        {
            // Ownership takes precedence. RuntimeStatus is consulted only for ownership values
            // other than Planned, NotOwned and UpdateAvailable. So NotOwned with RuntimeStatus
            // Active still shows NotInstalled.
            return Ownership switch
            {
                OwnershipState.Planned => Design.TtStatusTokens.Planned,
                OwnershipState.NotOwned => Design.TtStatusTokens.NotInstalled,
                OwnershipState.UpdateAvailable => Design.TtStatusTokens.UpdateAvailable,
                _ => RuntimeStatus is { } s ? Design.TtStatusTokens.ForPlugin(s) : Design.TtStatusTokens.Stopped,
            };
        }
    }

    /// <summary>
    /// These three properties each evaluate StatusVisual again, so they always agree with the
    /// current state.
    /// </summary>
    public string StatusGlyph => StatusVisual.Glyph;
    public string StatusLabel => StatusVisual.Label;
    public string StatusColor => StatusVisual.Color;

    /// <summary>底部工具级 primaryAction。动作由后端裁决（Ownership + RuntimeStatus），文案在渲染时翻译。</summary>
    public string PrimaryActionLabel => Ownership switch
    {
        OwnershipState.NotOwned => L10n.T("library.action.not_owned"),
        OwnershipState.UpdateAvailable => L10n.T("library.action.update"),
        OwnershipState.Planned => L10n.T("library.action.planned"),
        _ => RuntimeStatus switch
        {
            PluginStatus.Active => L10n.T("library.action.active"),
            PluginStatus.Activating => L10n.T("library.action.activating"),
            PluginStatus.Deactivating => L10n.T("library.action.deactivating"),
            PluginStatus.BuildExcluded => L10n.T("library.action.build_excluded"),
            PluginStatus.Planned => L10n.T("library.action.planned"),
            _ => L10n.T("library.action.enable"),
        },
    };

    /// <summary>
    /// Returns true only when Ownership is outside the three listed values and RuntimeStatus is
    /// null or any status other than the four listed. For example, RuntimeStatus Active gives true,
    /// and Activating gives false.
    /// </summary>
    public bool IsPrimaryActionEnabled => Ownership switch
    {
        OwnershipState.Planned => false,
        OwnershipState.NotOwned => false,
        OwnershipState.UpdateAvailable => false,
        _ => RuntimeStatus is PluginStatus.Activating or PluginStatus.Deactivating or PluginStatus.Planned or PluginStatus.BuildExcluded
            ? false : true,
    };

    /// <summary>
    /// Mirrors IsPrimaryActionEnabled case by case: every disabled case maps to a reason key, and
    /// every enabled case yields an empty string. Keep the two switches in step when either one
    /// changes.
    /// </summary>
    public string PrimaryActionDisabledReason => Ownership switch
    {
        OwnershipState.Planned => L10n.T("library.reason.planned"),
        OwnershipState.NotOwned => L10n.T("library.reason.pending_get"),
        OwnershipState.UpdateAvailable => L10n.T("library.reason.pending_update"),
        _ => RuntimeStatus switch
        {
            PluginStatus.BuildExcluded => L10n.T("library.reason.build_excluded"),
            PluginStatus.Planned => L10n.T("library.reason.planned"),
            PluginStatus.Activating => L10n.T("library.reason.activating"),
            PluginStatus.Deactivating => L10n.T("library.reason.deactivating"),
            _ => string.Empty,
        },
    };

    /// <summary>
    /// True only for Planned ownership. A Planned RuntimeStatus with a different ownership does not
    /// count as a placeholder.
    /// </summary>
    public bool IsPlaceholder => Ownership == OwnershipState.Planned;

    /// <summary>版本显示：可更新时带出目标版本。</summary>
    public string VersionDisplay =>
        Ownership == OwnershipState.UpdateAvailable && !string.IsNullOrEmpty(AvailableVersion)
            ? $"{Version} → {AvailableVersion}"
            : Version;
}
