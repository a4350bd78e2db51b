/*
 * Holds the plugin's persisted settings as a JSON-mapped object whose property initializers are
 * the built-in defaults, so keys missing from the stored JSON keep those defaults.
 * ValidateAndRepair is the self-healing pass. It checks the version, site origin, window size,
 * library quota, landing section, custom origin policies and entry preferences against
 * ZalladorConstants and ZalladorParamSpec, replaces bad values in place, logs each repair and
 * returns how many fixes it made. Clone produces a copy whose lists and origin policies are new
 * objects.
 */
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Plugins.Zallador.Services;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Models;

/// <summary>插件配置（plugins.json#settings）。</summary>
internal sealed class ZalladorSettings
{
    // —— 版本 / 启动 ——
    [JsonPropertyName("version")]                public int     Version               { get; set; } = 1;
    /// <summary>激活即弹美术窗口。默认真。</summary>
    [JsonPropertyName("openWindowOnActivate")]   public bool    OpenWindowOnActivate { get; set; } = true;
    /// <summary>新会话落点。</summary>
    [JsonPropertyName("defaultSectionId")]       public string  DefaultSectionId      { get; set; } = "bedtime-main";

    // —— 窗口 ——
    [JsonPropertyName("rememberWindowBounds")]   public bool    RememberWindowBounds  { get; set; } = true;
    /// <summary>
    /// Left and top stay null until a position is stored; unlike width and height they have no
    /// default value.
    /// </summary>
    [JsonPropertyName("windowLeft")]             public double? WindowLeft            { get; set; }
    [JsonPropertyName("windowTop")]              public double? WindowTop             { get; set; }
    [JsonPropertyName("windowWidth")]            public double  WindowWidth           { get; set; } = ZalladorConstants.DefaultWidth;
    [JsonPropertyName("windowHeight")]           public double  WindowHeight          { get; set; } = ZalladorConstants.DefaultHeight;

    // —— 界面 ——
    [JsonPropertyName("storyPanelExpanded")]     public bool    StoryPanelExpanded    { get; set; } = true;

    // —— 访问边界 ——
    /// <summary>唯一外部站点源。</summary>
    [JsonPropertyName("siteOrigin")]             public string  SiteOrigin            { get; set; } = "https://zallador.com";
    /// <summary>
    /// There is no initializer, so the local dev origin stays off unless the stored JSON turns it
    /// on.
    /// </summary>
    [JsonPropertyName("enableLocalDevOrigin")]   public bool    EnableLocalDevOrigin  { get; set; }
    [JsonPropertyName("customOrigins")]          public List<ZalladorOriginPolicy> CustomOrigins { get; set; } = new();
    [JsonPropertyName("filterSubResources")]     public bool    FilterSubResources    { get; set; } = true;
    [JsonPropertyName("allowAutoplay")]          public bool    AllowAutoplay         { get; set; } = true;

    // —— 故事库 ——
    [JsonPropertyName("autoHarvest")]            public bool    AutoHarvest           { get; set; } = false;
    /// <summary>
    /// Defaults to false, like EnableLocalDevOrigin.
    /// </summary>
    [JsonPropertyName("keepAudio")]              public bool    KeepAudio             { get; set; }
    [JsonPropertyName("libraryQuotaBytes")]      public long    LibraryQuotaBytes     { get; set; } = ZalladorConstants.DefaultLibraryQuotaBytes;

    // —— 进入世界参数：取值域见 ZalladorParamSpec ——
    [JsonPropertyName("filterByOwner")]          public bool    FilterByOwner         { get; set; } = true;
    /// <summary>
    /// Each preference string must match a value in its ZalladorParamSpec list, ignoring case, or
    /// ValidateAndRepair resets it to the same default given here.
    /// </summary>
    [JsonPropertyName("prefUsageScenario")]      public string  PrefUsageScenario     { get; set; } = "browse";
    [JsonPropertyName("prefLanguage")]           public string  PrefLanguage          { get; set; } = "zh-CN";
    [JsonPropertyName("prefNarrativeStyle")]     public string  PrefNarrativeStyle    { get; set; } = "traveler";
    [JsonPropertyName("prefVisualTheme")]        public string  PrefVisualTheme       { get; set; } = "arctic";
    [JsonPropertyName("prefSocialMode")]         public string  PrefSocialMode        { get; set; } = "solo";
    [JsonPropertyName("prefContentDuration")]    public string  PrefContentDuration   { get; set; } = "mixed";
    /// <summary>
    /// Both lists are cut down to distinct whitelisted ids: at most 5 content types and at most 12
    /// blocked types, and a blocked type wins when both lists hold it.
    /// </summary>
    [JsonPropertyName("prefContentTypes")]       public List<string> PrefContentTypes  { get; set; } = new();
    [JsonPropertyName("prefBlockedTypes")]       public List<string> PrefBlockedTypes  { get; set; } = new();

    /// <summary>诊断日志落盘。默认开。</summary>
    [JsonPropertyName("diagFileLogging")]        public bool    DiagFileLogging       { get; set; } = true;

    /// <summary>字段级自愈 —— 配置异常不阻断安装。
    /// 枚举不在白名单 / URL 非法 / 数值越界 → 恢复内置默认。
    /// 返回本次修正的字段数（>0 时调用方应立即重落盘）。</summary>
    public int ValidateAndRepair()
    {
        // fixes counts repair steps, not removed items: for example, Version 0 plus a NaN width
        // gives 2, and dropping three bad custom origins still adds only 1 for that step.
        int fixes = 0;

        if (Version <= 0) { Version = 1; fixes++; }

        // —— 站点源 ——
        // 非法值不是退回"空"（那会关掉全部入口），而是恢复为产品自己的源。
        if (string.IsNullOrWhiteSpace(SiteOrigin) ||
            !Uri.TryCreate(SiteOrigin, UriKind.Absolute, out var siteUri) ||
            (siteUri.Scheme != Uri.UriSchemeHttps && siteUri.Scheme != Uri.UriSchemeHttp))
        {
            // The message is logged before the overwrite so it quotes the rejected value; only
            // absolute http or https URLs pass, so a relative path or any other scheme is
            // replaced.
            ZalladorLogger.Config.Repaired("siteOrigin", $"「{SiteOrigin}」不是合法 URL，已恢复为 https://zallador.com");
            SiteOrigin = "https://zallador.com"; fixes++;
        }

        // —— 窗口 ——
        if (double.IsNaN(WindowWidth)  || WindowWidth  < ZalladorConstants.MinWidth) { WindowWidth  = ZalladorConstants.DefaultWidth; fixes++; }
        // NaN is tested on its own because every comparison with NaN is false, so NaN would slip
        // past the minimum check; the width line above follows the same rule.
        if (double.IsNaN(WindowHeight) || WindowHeight < ZalladorConstants.MinHeight) { WindowHeight = ZalladorConstants.DefaultHeight; fixes++; }

        // —— 库 ——
        if (LibraryQuotaBytes <= 0) { LibraryQuotaBytes = ZalladorConstants.DefaultLibraryQuotaBytes; fixes++; }

        // —— 落点区段 ——
        if (string.IsNullOrWhiteSpace(DefaultSectionId)) { DefaultSectionId = "bedtime-main"; fixes++; }

        // —— 访问边界分组 ——
        CustomOrigins ??= new List<ZalladorOriginPolicy>();
        // A null list was replaced with an empty one above without counting a fix, and before is
        // read after that replacement.
        var before = CustomOrigins.Count;
        // Blank hosts are filtered out before grouping, so ToLowerInvariant never sees a null
        // host; duplicates compare without case, the earliest entry wins, and then the list is
        // capped, e.g. [A.test, a.test, blank] becomes [A.test] for one fix.
        CustomOrigins = CustomOrigins
            .Where(o => o is not null && !string.IsNullOrWhiteSpace(o.Host))
            .GroupBy(o => o.Host.ToLowerInvariant())
            .Select(g => g.First())
            .Take(ZalladorConstants.MaxCustomOrigins)  // 自愈上限：防配置文件异常膨胀拖死启动
            .ToList();
        if (CustomOrigins.Count != before)
        { ZalladorLogger.Config.Repaired("customOrigins", $"自定义源 {before} → {CustomOrigins.Count}（去空/去重/限量）"); fixes++; }
        foreach (var p in CustomOrigins)
        {
            if (p.IsBuiltIn) { p.IsBuiltIn = false; fixes++; }                       // 内置策略绝不能从配置升格而来
            var loopback = p.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                        || p.Host is "127.0.0.1" or "::1";
            if (p.AllowInsecureScheme && !loopback)
            {
                // 明文源只对环回地址放行。
                ZalladorLogger.Config.Repaired("customOrigins", $"源 {p.Host} 非环回地址，已撤销 http 放行");
                p.AllowInsecureScheme = false; fixes++;
            }
            // 全站放行（path "/"）只对环回开发源合理，对远端源不可接受。
            if (!loopback && p.PathPrefixes.Contains("/"))
            { ZalladorLogger.Config.Repaired("customOrigins", $"源 {p.Host} 非环回地址，已移除全路径放行（\"/\"）"); p.PathPrefixes.RemoveAll(x => x == "/"); fixes++; }
            // This runs after the "/" removal; each prefix without a leading slash gets one and
            // counts as its own fix, so ["stories", "/x"] becomes ["/stories", "/x"] and adds 1.
            for (var i = 0; i < p.PathPrefixes.Count; i++)
                if (!p.PathPrefixes[i].StartsWith('/')) { p.PathPrefixes[i] = "/" + p.PathPrefixes[i]; fixes++; }

            // 自定义源的判决一律为 Allow。
            if (p.Verdict == NavigationVerdict.Deny) { p.Verdict = NavigationVerdict.Allow; fixes++; }
        }

        // —— 进入世界参数（静默恢复 = 参数丢失，必须记日志）——
        PrefUsageScenario = RepairEnum(PrefUsageScenario, ZalladorParamSpec.UsageScenario, "browse",    "prefUsageScenario", ref fixes);
        // Each RepairEnum call adds at most one to fixes through the ref parameter.
        PrefLanguage      = RepairEnum(PrefLanguage,      ZalladorParamSpec.PrefLanguage,  "zh-CN",    "prefLanguage",      ref fixes);
        PrefNarrativeStyle = RepairEnum(PrefNarrativeStyle, ZalladorParamSpec.NarrativeStyle, "traveler", "prefNarrativeStyle", ref fixes);
        PrefVisualTheme   = RepairEnum(PrefVisualTheme,   ZalladorParamSpec.VisualTheme,   "arctic",   "prefVisualTheme",   ref fixes);
        PrefSocialMode    = RepairEnum(PrefSocialMode,    ZalladorParamSpec.SocialMode,    "solo",     "prefSocialMode",    ref fixes);
        PrefContentDuration = RepairEnum(PrefContentDuration, ZalladorParamSpec.ContentDuration, "mixed", "prefContentDuration", ref fixes);

        // Null lists from JSON become empty lists without counting a fix, so the filters below
        // never see null.
        PrefContentTypes ??= new List<string>();
        PrefBlockedTypes ??= new List<string>();

        // 值域兜底：题材受白名单约束
        var ct0 = PrefContentTypes.Count;
        // Matching ignores case and Distinct keeps the first spelling; any removed item lowers the
        // count, and the whole step counts as a single fix.
        PrefContentTypes = PrefContentTypes
            .Where(t => ZalladorParamSpec.ContentTypeId.Contains(t, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(5).ToList();
        if (PrefContentTypes.Count != ct0) fixes++;

        var bt0 = PrefBlockedTypes.Count;
        // Blocked types get the same filtering, with the larger cap of 12.
        PrefBlockedTypes = PrefBlockedTypes
            .Where(t => ZalladorParamSpec.ContentTypeId.Contains(t, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();
        if (PrefBlockedTypes.Count != bt0) fixes++;

        // 题材与屏蔽冲突 → 剔出题材（屏蔽优先）
        var overlapAtoms = PrefContentTypes
            .Where(t => PrefBlockedTypes.Contains(t, StringComparer.OrdinalIgnoreCase)).ToList();
        // Blocked wins on overlap: with types [a, b] and blocked [B], b is removed from the types
        // and the blocked list stays as it is.
        if (overlapAtoms.Count > 0)
        {
            ZalladorLogger.Config.Repaired("prefContentTypes", $"题材与屏蔽题材冲突 [{string.Join(",", overlapAtoms)}]，已从题材中移除");
            PrefContentTypes.RemoveAll(t => overlapAtoms.Contains(t, StringComparer.OrdinalIgnoreCase));
            fixes++;
        }

        // The summary warning is logged only when something changed; the returned count lets the
        // caller decide whether to save again.
        if (fixes > 0) ZalladorLogger.Config.Warning($"设置自愈完成，共修正 {fixes} 项");
        return fixes;
    }

    /// <summary>枚举值白名单自愈 —— 值不在 OPS 值域 → 记日志并恢复白名单的安全默认。</summary>
    private static string RepairEnum(string? current, IReadOnlyList<string> allowed, string fallback, string name, ref int fixes)
    {
        // A null or blank value always fails, and a match returns the stored string rather than
        // the whitelist's spelling.
        if (!string.IsNullOrWhiteSpace(current) && allowed.Contains(current, StringComparer.OrdinalIgnoreCase))
            return current;
        ZalladorLogger.Config.Repaired(name, $"「{current}」不在 OPS 值域内，已恢复为 {fallback}");
        fixes++; return fallback;
    }

    /// <summary>
    /// Every property is copied; CustomOrigins, each policy's PathPrefixes and both type lists are
    /// rebuilt, so changing the copy's lists or policies in place does not reach the original.
    /// </summary>
    public ZalladorSettings Clone() => new()
    {
        Version = Version, OpenWindowOnActivate = OpenWindowOnActivate, DefaultSectionId = DefaultSectionId,
        RememberWindowBounds = RememberWindowBounds, WindowLeft = WindowLeft, WindowTop = WindowTop,
        WindowWidth = WindowWidth, WindowHeight = WindowHeight, StoryPanelExpanded = StoryPanelExpanded,
        SiteOrigin = SiteOrigin, EnableLocalDevOrigin = EnableLocalDevOrigin,
        CustomOrigins = CustomOrigins.Select(o => new ZalladorOriginPolicy
        {
            Host = o.Host, PathPrefixes = new List<string>(o.PathPrefixes), Verdict = o.Verdict,
            IsBuiltIn = o.IsBuiltIn, AllowInsecureScheme = o.AllowInsecureScheme, Enabled = o.Enabled, Note = o.Note
        }).ToList(),
        FilterSubResources = FilterSubResources,
        AllowAutoplay = AllowAutoplay, AutoHarvest = AutoHarvest, KeepAudio = KeepAudio,
        LibraryQuotaBytes = LibraryQuotaBytes,
        FilterByOwner = FilterByOwner,
        PrefUsageScenario = PrefUsageScenario, PrefLanguage = PrefLanguage, PrefNarrativeStyle = PrefNarrativeStyle,
        PrefVisualTheme = PrefVisualTheme, PrefSocialMode = PrefSocialMode,
        PrefContentDuration = PrefContentDuration,
        PrefContentTypes = new List<string>(PrefContentTypes), PrefBlockedTypes = new List<string>(PrefBlockedTypes),
        DiagFileLogging = DiagFileLogging
    };
}
