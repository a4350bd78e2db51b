/*
 * Holds the plugin's persisted options under their JSON property names, with defaults set by the
 * initializers. ValidateAndRepair runs on the loaded object and resets blank or out-of-range
 * values in place. It logs each repair through YunjieLogger.Config, except for window sizes, and
 * reports whether it changed anything. Custom origins pass through IsAcceptableCustomOrigin, which
 * both judges and normalizes an entry. Clone builds new lists and new origin objects, so edits to
 * the copy leave this instance untouched.
 */
using System.Text.Json.Serialization;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Models;

/// <summary>
/// 插件设置。
/// </summary>
internal sealed class YunjieSettings
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.2";

    /// <summary>专家模式</summary>
    [JsonPropertyName("expertMode")]
    public bool ExpertMode { get; set; }

    /// <summary>默认板块 Id</summary>
    [JsonPropertyName("defaultSectionId")]
    public string DefaultSectionId { get; set; } = "yunjie-console";

    [JsonPropertyName("openWindowOnActivate")]
    public bool OpenWindowOnActivate { get; set; }

    [JsonPropertyName("harvestPanelExpanded")]
    public bool HarvestPanelExpanded { get; set; }

    /// <summary>收编开关</summary>
    [JsonPropertyName("autoHarvest")]
    public bool AutoHarvest { get; set; } = true;

    /// <summary>要并存的版本。默认只有 Markdown。</summary>
    [JsonPropertyName("harvestFormats")]
    public List<HarvestFormat> HarvestFormats { get; set; } = new() { HarvestFormat.Markdown };

    /// <summary>文件名模板，默认 "{title}"。</summary>
    [JsonPropertyName("fileNameTemplate")]
    public string FileNameTemplate { get; set; } = "{title}";

    /// <summary>
    /// 子目录模板，默认 "{id}"。
    /// </summary>
    [JsonPropertyName("directoryTemplate")]
    public string DirectoryTemplate { get; set; } = "{id}";

    /// <summary>收编库容量上限 —— 自检时 [64 MB, 512 GB] 钳制</summary>
    [JsonPropertyName("libraryQuotaBytes")]
    public long LibraryQuotaBytes { get; set; } = YunjieConstants.DefaultLibraryQuotaBytes;

    /// <summary>
    /// 是否允许 localhost。
    /// </summary>
    [JsonPropertyName("allowLocalhost")]
    public bool AllowLocalhost { get; set; } = true;

    /// <summary>
    /// <b>自定义</b>的域名定义 —— 与内置规则分开保存。
    /// </summary>
    [JsonPropertyName("customOrigins")]
    public List<YunjieOriginPolicy> CustomOrigins { get; set; } = new();

    [JsonPropertyName("windowWidth")]
    public double WindowWidth { get; set; } = YunjieConstants.DefaultWidth;

    [JsonPropertyName("windowHeight")]
    public double WindowHeight { get; set; } = YunjieConstants.DefaultHeight;

    /// <summary>
    /// Null when no position is stored; ValidateAndRepair checks neither coordinate.
    /// </summary>
    [JsonPropertyName("windowLeft")]
    public double? WindowLeft { get; set; }

    [JsonPropertyName("windowTop")]
    public double? WindowTop { get; set; }

    /// <summary>
    /// 是否已经看过入口教示。
    /// </summary>
    [JsonPropertyName("onboardingSeen")]
    public bool OnboardingSeen { get; set; }

    /// <summary>
    /// 读盘之后的结构与取值检查 —— 越界项被修回默认值，不抛异常
    /// </summary>
    public bool ValidateAndRepair()
    {
        // Set by any repair step, so the caller can tell that the in-memory settings now differ
        // from what was read.
        var repaired = false;

        // ① 默认板块回到默认
        if (string.IsNullOrWhiteSpace(DefaultSectionId))
        {
            DefaultSectionId = "yunjie-console";
            YunjieLogger.Config.Warning("DefaultSectionId 为空，已修复为 yunjie-console");
            repaired = true;
        }

        // ② 收编格式列表回到最小可用集合
        if (HarvestFormats is null or { Count: 0 })
        {
            // Covers both a null list, as from a JSON null, and an empty one; either becomes a
            // fresh list holding only Markdown.
            HarvestFormats = new List<HarvestFormat> { HarvestFormat.Markdown };
            YunjieLogger.Config.Warning("HarvestFormats 为空，已修复为 [Markdown]");
            repaired = true;
        }

        // ③ 文件名模板不允许为空
        if (string.IsNullOrWhiteSpace(FileNameTemplate))
        {
            FileNameTemplate = "{title}";
            YunjieLogger.Config.Warning("FileNameTemplate 为空，已修复为 {title}");
            repaired = true;
        }

        // ④ 子目录模板不允许为空
        if (string.IsNullOrWhiteSpace(DirectoryTemplate))
        {
            DirectoryTemplate = "{id}";
            YunjieLogger.Config.Warning("DirectoryTemplate 为空，已修复为 {id}");
            repaired = true;
        }

        // ⑤ 配额钳制到 [64 MB, 512 GB]
        var clamped = Math.Clamp(LibraryQuotaBytes, 64L << 20, 512L << 30);
        // Math.Clamp keeps the value in [64 << 20, 512 << 30] bytes. For example, 10 MB becomes
        // 67,108,864 and 1 TB becomes 549,755,813,888. The old value is logged before it is
        // overwritten.
        if (clamped != LibraryQuotaBytes)
        {
            YunjieLogger.Config.Warning($"LibraryQuotaBytes 越界（{LibraryQuotaBytes}），已钳制为 {clamped}");
            LibraryQuotaBytes = clamped;
            repaired = true;
        }

        // ⑥ 窗口尺寸下限
        if (WindowWidth < YunjieConstants.MinWidth)  { WindowWidth = YunjieConstants.DefaultWidth;   repaired = true; }
        // A width or height below its minimum goes back to the default size, not to the minimum,
        // and neither step logs a warning.
        if (WindowHeight < YunjieConstants.MinHeight)  { WindowHeight = YunjieConstants.DefaultHeight; repaired = true; }

        // ⑦ 过滤掉结构上无效的自定义起源 + 清除内置标记
        var original = CustomOrigins?.Count ?? 0;
        // The count is read before a null list is replaced, so turning null into an empty list
        // counts as 0 to 0 and is not a repair.
        CustomOrigins ??= new List<YunjieOriginPolicy>();
        // The filter also changes the entries it keeps: one with no prefixes gains "/", and that
        // alone does not set repaired.
        CustomOrigins.RemoveAll(o => !IsAcceptableCustomOrigin(o));
        if (CustomOrigins.Count != original)
        {
            YunjieLogger.Config.Warning($"剔除 {original - CustomOrigins.Count} 条非法自定义源");
            repaired = true;
        }
        // Clearing IsBuiltIn keeps custom entries apart from the built-in rules; each cleared flag
        // counts as a repair.
        foreach (var o in CustomOrigins)
        {
            // 内置规则不能从"自定义条目"里冒出来
            if (o.IsBuiltIn) { o.IsBuiltIn = false; repaired = true; }
        }

        return repaired;
    }

    /// <summary>
    /// 结构性语义检查：
    ///   • host 非空且不含 '*'、'/'、空格
    ///   • host 必须带 "."，且各段都不为空
    ///   • PathPrefixes 为空时默认补上 "/"
    /// </summary>
    private static bool IsAcceptableCustomOrigin(YunjieOriginPolicy o)
    {
        if (o is null) return false;
        // Trimming and lowering apply only to this local copy used for the checks; the stored Host
        // keeps its original text.
        var host = o.Host?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(host)) return false;
        // Rejects wildcards, paths and spaces, such as "*.b.com" or "b.com/x".
        if (host.Contains('*') || host.Contains('/') || host.Contains(' ')) return false;

        // 裸域名不入
        var idx = host.IndexOf('.');
        // IndexOf gives -1 for "localhost" and 0 for ".b.com", and both are rejected; a lone
        // trailing dot, as in "b.", is rejected too.
        if (idx <= 0 || idx == host.Length - 1) return false;
        // 空段也不入
        var parts = host.Split('.');
        if (parts.Length < 2) return false;
        // Catches empty segments after the first dot: "a..b" or "a.b." splits into an array that
        // holds "".
        foreach (var p in parts) if (p.Length == 0) return false;

        o.PathPrefixes ??= new List<string>();
        // An accepted origin with no prefixes is widened to every path, because an empty list
        // never matches in MatchesPath.
        if (o.PathPrefixes.Count == 0) o.PathPrefixes.Add("/");

        return true;
    }

    /// <summary>深拷贝 —— 列表与自定义源各自复制一份</summary>
    public YunjieSettings Clone() => new()
    {
        Version = Version,
        ExpertMode = ExpertMode,
        DefaultSectionId = DefaultSectionId,
        OpenWindowOnActivate = OpenWindowOnActivate,
        HarvestPanelExpanded = HarvestPanelExpanded,
        AutoHarvest = AutoHarvest,
        HarvestFormats = new List<HarvestFormat>(HarvestFormats),
        FileNameTemplate = FileNameTemplate,
        DirectoryTemplate = DirectoryTemplate,
        LibraryQuotaBytes = LibraryQuotaBytes,
        AllowLocalhost = AllowLocalhost,
        CustomOrigins = CustomOrigins.Select(o => new YunjieOriginPolicy
        {
            Host = o.Host,
            PathPrefixes = new List<string>(o.PathPrefixes),
            Verdict = o.Verdict,
            IsBuiltIn = o.IsBuiltIn,
            AllowInsecureScheme = o.AllowInsecureScheme,
            Note = o.Note,
        }).ToList(),
        WindowWidth = WindowWidth,
        WindowHeight = WindowHeight,
        WindowLeft = WindowLeft,
        WindowTop = WindowTop,
        OnboardingSeen = OnboardingSeen,
    };
}
