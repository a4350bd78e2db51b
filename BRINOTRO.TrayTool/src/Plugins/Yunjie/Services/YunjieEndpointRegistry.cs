/*
 * Holds the built-in section list and the host and path policies that Decide uses to allow, deny
 * or hand off a navigation URI. Both lists live in one immutable Snapshot behind a volatile field.
 * The constructor publishes built-ins only. Reload rebuilds everything from the built-ins plus
 * YunjieSettings and swaps the snapshot in one write, so readers never see half an update. Decide
 * runs its scheme, host, plaintext, handoff and path checks in that order against whichever
 * snapshot is current.
 */
using BRINOTRO.TrayTool.Plugins.Yunjie.Models;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Services;

/// <summary>
/// 内置集群拓扑注册表——区段 + 源策略。
/// 自定义源 / 本地直连 / 当前区段启动均来自 YunjieSettings（用户机唯一真源）。
/// 对外快照发布：导航线程安全读取。
/// </summary>
internal sealed class YunjieEndpointRegistry
{
    /// <summary>
    /// Lazy builds one shared instance on first use of Instance, and concurrent first callers get
    /// that same object; the private constructor prevents any other instance.
    /// </summary>
    private static readonly Lazy<YunjieEndpointRegistry> _inst = new(() => new());
    public static YunjieEndpointRegistry Instance => _inst.Value;

    /// <summary>
    /// The snapshot is replaced whole and never mutated, and volatile makes a snapshot written by
    /// Reload visible to reader threads without a lock.
    /// </summary>
    private volatile Snapshot _snapshot;

    private YunjieEndpointRegistry()
    {
        // Until Reload runs, only the built-in origins exist, so Decide denies localhost and
        // custom hosts.
        _snapshot = new Snapshot(BuildBuiltInSections(), BuildBuiltInOrigins());
    }

    public IReadOnlyList<YunjieSection> Sections => _snapshot.Sections;
    public IReadOnlyList<YunjieOriginPolicy> Origins => _snapshot.Origins;

    /// <summary>内置区段（对齐蕴藉控制台 PORTAL_MAP）</summary>
    private static List<YunjieSection> BuildBuiltInSections() =>
    [
        new() { Id = "yunjie-console", DisplayName = "蕴藉 · 生书", Glyph = "✍", Kind = SectionKind.Primary,
                Url = "https://yunjie.cluster.example/console", Origin = "yunjie.cluster.example" },
        new() { Id = "lumi-tonight", DisplayName = "流萤 · 今夜", Glyph = "✦", Kind = SectionKind.Material, GroupHeader = "取材",
                Url = "https://lumi.cluster.example/tonight", Origin = "lumi.cluster.example" },
        new() { Id = "lumi-mine", DisplayName = "流萤 · 我的", Glyph = "✦", Kind = SectionKind.Material,
                Url = "https://lumi.cluster.example/mine", Origin = "lumi.cluster.example" },
        new() { Id = "lumi-casket", DisplayName = "流萤 · 匣藏", Glyph = "✦", Kind = SectionKind.Material,
                Url = "https://lumi.cluster.example/casket", Origin = "lumi.cluster.example" },
        new() { Id = "huajing-widget", DisplayName = "化境 · 取材", Glyph = "❉", Kind = SectionKind.Material,
                Url = "https://hua.cluster.example/", Origin = "hua.cluster.example" },
        new() { Id = "qubai", DisplayName = "曲白 · 短剧", Glyph = "◐", Kind = SectionKind.Downstream, GroupHeader = "下游",
                Url = "https://qubai.cluster.example/", Origin = "qubai.cluster.example" },
        new() { Id = "zhishu", DisplayName = "织书 · 排版", Glyph = "⧉", Kind = SectionKind.Downstream,
                Url = "https://zhishu.cluster.example/console", Origin = "zhishu.cluster.example" },
        new() { Id = "knowledge", DisplayName = "揽识 · 知识库", Glyph = "◈", Kind = SectionKind.Knowledge, GroupHeader = "知识",
                Url = "https://knowledge.cluster.example/console", Origin = "knowledge.cluster.example" },
        new() { Id = "account-portal", DisplayName = "账户 · 门户", Glyph = "⬡", Kind = SectionKind.Auth, GroupHeader = "账户",
                Url = "https://account.cluster.example/portal", Origin = "account.cluster.example" },
        new() { Id = "ximo", DisplayName = "惜墨 · 采集", Glyph = "⤴", Kind = SectionKind.Handoff,
                Url = "https://ximo.cluster.example", Origin = "ximo.cluster.example" },
    ];

    /// <summary>内置源策略（fail-closed：只列内置允许的源与路径）</summary>
    private static List<YunjieOriginPolicy> BuildBuiltInOrigins() =>
    [
        new()
        {
            Host = "yunjie.cluster.example", IsBuiltIn = true,
            PathPrefixes = ["/", "/console", "/internal/yunjie/", "/health"],
            Note = "蕴藉主轴（生书控制台）",
        },
        new()
        {
            Host = "lumi.cluster.example", IsBuiltIn = true,
            PathPrefixes = ["/tonight", "/mine", "/casket", "/release", "/s/", "/lumi/", "/api/", "/auth/", "/health"],
            Note = "流萤取材（SPA 顶层路由）",
        },
        new()
        {
            Host = "hua.cluster.example", IsBuiltIn = true,
            PathPrefixes = ["/", "/widget", "/widget.js", "/api/", "/auth/", "/health"],
            Note = "化境取材",
        },
        new()
        {
            Host = "qubai.cluster.example", IsBuiltIn = true,
            PathPrefixes = ["/"], Note = "曲白短剧（窗内承载）",
        },
        new()
        {
            Host = "account.cluster.example", IsBuiltIn = true,
            PathPrefixes = ["/", "/login", "/portal", "/code/", "/go/", "/session/", "/token/", "/legal/"],
            Note = "PAAC 账户中心（SMS 验证码登录）",
        },
        new()
        {
            Host = "fonts.googleapis.com", IsBuiltIn = true,
            PathPrefixes = ["/"], Note = "控制台字体样式表",
        },
        new()
        {
            Host = "fonts.gstatic.com", IsBuiltIn = true,
            PathPrefixes = ["/"], Note = "控制台字体文件",
        },
        new()
        {
            Host = "zhishu.cluster.example", IsBuiltIn = true,
            PathPrefixes = ["/console", "/api/", "/legal/", "/health"],
            Note = "织书排版（下游 · 窗内承载）",
        },
        new()
        {
            Host = "knowledge.cluster.example", IsBuiltIn = true,
            PathPrefixes = ["/console", "/api/", "/legal/", "/health"],
            Note = "揽识知识库（窗内承载）",
        },
        new()
        {
            Host = "ximo.cluster.example", IsBuiltIn = true,
            Verdict = NavigationVerdict.ExternalHandoff, PathPrefixes = ["/"],
            Note = "惜墨采集（已剥离，外部打开）",
        },
        new()
        {
            Host = "member.cluster.example", IsBuiltIn = true,
            Verdict = NavigationVerdict.ExternalHandoff, PathPrefixes = ["/"],
            Note = "会员计费（外部浏览器处理支付）",
        },
    ];

    /// <summary>按设置重载（自定义源 / 本地直连）</summary>
    public void Reload(YunjieSettings settings)
    {
        // Each call starts from a fresh built-in list, so removing a custom origin or turning off
        // AllowLocalhost takes effect on the next Reload.
        var origins = BuildBuiltInOrigins();

        if (settings.AllowLocalhost)
        {
            // These entries are appended before any custom origins, so Decide reaches them first
            // for these hosts; AllowInsecureScheme lets plain http pass the plaintext check.
            origins.Add(new YunjieOriginPolicy
            {
                Host = "localhost", IsBuiltIn = false, AllowInsecureScheme = true,
                PathPrefixes = ["/"], Note = "本地开发 / 私有化部署",
            });
            origins.Add(new YunjieOriginPolicy
            {
                Host = "127.0.0.1", IsBuiltIn = false, AllowInsecureScheme = true,
                PathPrefixes = ["/"], Note = "本地开发 / 私有化部署",
            });
        }

        foreach (var custom in settings.CustomOrigins)
        {
            // Only built-in hosts are protected, compared case-insensitively. For example, a
            // custom entry for Lumi.Cluster.Example is dropped with a warning, while repeats among
            // custom entries or of localhost are still appended behind earlier entries.
            if (origins.Any(o => o.IsBuiltIn && o.Host.Equals(custom.Host, StringComparison.OrdinalIgnoreCase)))
            {
                YunjieLogger.Config.Warning($"自定义源 {custom.Host} 与内置源同名，已忽略（内置策略优先）");
                continue;
            }
            origins.Add(custom);
        }

        // Sections come only from the built-in list; settings change the origins but not the
        // sections.
        var sections = BuildBuiltInSections();
        // Assigning one new Snapshot publishes sections and origins together in a single volatile
        // write.
        _snapshot = new Snapshot(sections, origins);
        YunjieLogger.Config.Info($"端点注册表已重载：{sections.Count} 区段 / {origins.Count} 源策略");
    }

    public NavigationDecision Decide(string uri)
    {
        // A relative string such as /console, or an empty one, fails absolute parsing and is
        // denied.
        if (string.IsNullOrWhiteSpace(uri) || !Uri.TryCreate(uri, UriKind.Absolute, out var parsed))
            return NavigationDecision.Deny("URI 无法解析");

        var scheme = parsed.Scheme.ToLowerInvariant();
        // These in-page schemes skip every host and path check.
        if (scheme is "about" or "data" or "blob")
            return NavigationDecision.Allow("内部 scheme");
        if (scheme is not ("http" or "https"))
            return NavigationDecision.Deny("scheme 不允许: " + scheme);

        var host = parsed.Host.ToLowerInvariant();
        // The snapshot is read once into a local so the whole decision uses one snapshot, even if
        // Reload swaps it midway.
        var snapshot = _snapshot;
        YunjieOriginPolicy? policy = null;
        foreach (var o in snapshot.Origins)
            if (o.MatchesHost(host)) { policy = o; break; }

        // The registry fails closed: a host with no matching policy is denied rather than allowed
        // by default.
        if (policy is null)
            return NavigationDecision.Deny("源不在白名单: " + host);
        if (scheme == "http" && !policy.AllowInsecureScheme)
            return NavigationDecision.Deny("明文 HTTP 被阻断: " + host);
        if (policy.Verdict == NavigationVerdict.ExternalHandoff)
            return NavigationDecision.Handoff("外部模块: " + host);
        if (!policy.MatchesPath(parsed.AbsolutePath))
            return NavigationDecision.Deny("路径不在区段范围: " + host + parsed.AbsolutePath);

        return NavigationDecision.Allow(host + parsed.AbsolutePath);
    }

    /// <summary>
    /// Matches Id exactly and case-sensitively, and returns null when no section matches.
    /// </summary>
    public YunjieSection? GetSection(string id) =>
        _snapshot.Sections.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Falls back from the configured id to yunjie-console, then to the first non-handoff section;
    /// First throws if no such section exists.
    /// </summary>
    public YunjieSection GetDefaultSection(YunjieSettings settings) =>
        GetSection(settings.DefaultSectionId)
        ?? GetSection("yunjie-console")
        ?? _snapshot.Sections.First(s => s.Kind != SectionKind.Handoff);

    /// <summary>导航可用区段（排除外部 handoff）</summary>
    public IEnumerable<YunjieSection> NavigableSections =>
        _snapshot.Sections.Where(s => s.Kind != SectionKind.Handoff);

    /// <summary>不可变载体（对外长期携带的集合收口为只读接口）</summary>
    private sealed record Snapshot(
        IReadOnlyList<YunjieSection> Sections,
        IReadOnlyList<YunjieOriginPolicy> Origins);
}
