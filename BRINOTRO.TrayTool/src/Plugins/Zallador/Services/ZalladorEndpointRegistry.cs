/*
 * Decides whether the embedded browser may load a URL: it allows it, denies it, or hands it off to
 * the system browser, and it also supplies the list of site sections the windows show. All
 * decision data sits in one immutable snapshot that Reload rebuilds and swaps in with a single
 * write. Decide looks in a bounded cache first and calls DecideCore only on a miss. DecideCore
 * reads one snapshot and checks the scheme, the local virtual host, the hard-deny prefixes, the
 * handoff prefixes and then the origin policies, in that order. Reload swaps the snapshot and then
 * clears the cache, so cached decisions from the previous snapshot are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services
{
    /// <summary>
    /// 端点注册表进程级单例（进程级而非单个窗口拥有 → 多窗口/重开结果一致）。
    ///
    /// 决策数据收拢于不可变快照 <see cref="Snapshot"/>，重载预建完整新快照后单次
    /// 原子写入 <c>_snapshot</c>。消费方永远读到完整一致的世代——不存在"读到一半的
    /// 词典"。
    /// </summary>
    internal sealed class ZalladorEndpointRegistry
    {
        /// <summary>
        /// Every caller gets the same instance, so all windows share one snapshot and one decision
        /// cache.
        /// </summary>
        public static ZalladorEndpointRegistry Instance {
            get { return _inst.Value; }
        }
        /// <summary>
        /// Lazy&lt;T&gt; built from a factory alone defaults to ExecutionAndPublication, so the
        /// constructor runs once even if several threads reach Instance at the same moment.
        /// </summary>
        private static readonly System.Lazy<ZalladorEndpointRegistry> _inst =
            new (() => new ZalladorEndpointRegistry());

        // 全部决策数据收拢于不可变快照，_snapshot 是唯一决策数据写入点。
        private sealed record Snapshot(
            IReadOnlyList<ZalladorSection> Sections,
            IReadOnlyList<ZalladorOriginPolicy> Origins);
        /// <summary>
        /// Readers copy this field once and use that copy. Writers replace the whole record and
        /// never change it in place, so a reader never sees sections from one reload paired with
        /// origins from another.
        /// </summary>
        private volatile Snapshot _snapshot;

        // 决策缓存：有界 512 + 满则整体清空，容量是防异常页面打爆内存的安全阀。
        private const int CacheCapacity = 512;
        /// <summary>
        /// Keys come from BuildCacheKey and values are finished decisions. Reload and ClearCache
        /// empty it, and Decide empties it once it holds CacheCapacity entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, NavigationDecision> _cache =
            new ();

        /// <summary>
        /// Until the first Reload, decisions use the built-in lists for the default site host, with
        /// the local development origins switched off.
        /// </summary>
        private ZalladorEndpointRegistry()
        {
            // 内置清单预建快照。
            _snapshot = new Snapshot(
                Sections: BuildBuiltInSections("https://zallador.example"),
                Origins: BuildBuiltInOrigins("zallador.example", enableLocalDev: false));
        }

        /// <summary>
        /// Each getter reads the current snapshot, so calling Sections and then Origins can return
        /// lists from two different reloads; a caller that needs both to match should keep one
        /// result.
        /// </summary>
        public IReadOnlyList<ZalladorSection> Sections { get { return _snapshot.Sections; } }
        public IReadOnlyList<ZalladorOriginPolicy> Origins { get { return _snapshot.Origins; } }

        /// <summary>可在窗内导航的区段。</summary>
        public IEnumerable<ZalladorSection> NavigableSections
        {
            // The property reads the Sections list once, when it is accessed, so the lazy filter
            // enumerates that snapshot's list even if a Reload happens before enumeration.
            get { return _snapshot.Sections.Where(s => s.IsNavigable); }
        }

        /// <summary>迷你模式垂直轨显示项（VisibleInRail=true）。</summary>
        public IEnumerable<ZalladorSection> RailSections
        {
            get { return _snapshot.Sections.Where(s => s.VisibleInRail); }
        }

        /// <summary>
        /// Matches the first section whose Id equals the argument, ignoring case. "Globe-Roam"
        /// finds "globe-roam", and an unknown id returns null.
        /// </summary>
        public ZalladorSection GetSection(string id)
        {
            // Null or empty ids return null before the search, which keeps the lambda's Equals
            // call from getting a null argument.
            if (string.IsNullOrEmpty(id)) return null;
            return _snapshot.Sections.FirstOrDefault(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 硬拒绝路径前缀清单（优先于手交与源白名单判定）。
        /// </summary>
        public static IReadOnlyList<string> HardDenyList { get { return HardDenyPathPrefixes; } }

        /// <summary>手交清单：站外流程路径前缀，交系统浏览器（法务/新闻/支付）。</summary>
        public static IReadOnlyList<string> HandoffList { get { return HandoffPathPrefixes; } }

        /// <summary>
        /// 决策热路径（每次导航/请求）：
        ///   1) about:blank 直接放行
        ///   2) 缓存键 = scheme + host + 规范化完整路径
        ///   3) 缓存命中直接返回
        ///   4) 未命中 → DecideCore(uri) → 写入缓存 → 返回
        /// </summary>
        public NavigationDecision Decide(Uri uri)
        {
            // A null URI is denied and never cached, because BuildCacheKey would need its scheme
            // and host.
            if (uri == null)
                return NavigationDecision.Deny("URI 为空");

            // Compares the raw original string, so only the literal about:blank in any letter case
            // takes this branch, and the result is not cached.
            if (uri.OriginalString.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
                return NavigationDecision.Allow("about:blank（内部初始化）");

            // The key holds scheme, host and normalized path but no port or query. DecideCore
            // reads none of those, so URLs that differ only in them share one entry.
            string cacheKey = BuildCacheKey(uri);
            if (_cache.TryGetValue(cacheKey, out var cached)) return cached;

            NavigationDecision decision = DecideCore(uri);
            // Once 512 entries are stored, the next miss empties the whole cache before storing
            // its own result. Concurrent misses can each pass this check, so the count can briefly
            // go over the limit.
            if (_cache.Count >= CacheCapacity) _cache.Clear();
            _cache[cacheKey] = decision; // 并发覆盖无害
            return decision;
        }

        /// <summary>
        /// 决策内核（不含缓存），由 Decide 在缓存未命中时调用；读取当前快照的局部副本。
        /// </summary>
        private NavigationDecision DecideCore(Uri uri)
        {
            // The snapshot is read once into a local, so every origin check in this call uses the
            // same generation even if Reload swaps the field meanwhile.
            ZalladorEndpointRegistry.Snapshot snap = _snapshot;

            bool isHttps = uri.Scheme == Uri.UriSchemeHttps;
            bool isHttp = uri.Scheme == Uri.UriSchemeHttp;
            if (!isHttps && !isHttp) return NavigationDecision.Deny($"协议不允许：{uri.Scheme}");

            // The local virtual host is checked before the path lists, so hard-deny and handoff
            // prefixes never apply to it, and it is allowed over http as well as https.
            string host = uri.Host;
            string path = ZalladorPathNormalizer.Normalize(uri.AbsolutePath);

            // 本地虚拟主机 zallador-local.invalid 直接放行
            if (host.Equals("zallador-local.invalid", StringComparison.OrdinalIgnoreCase))
                return NavigationDecision.Allow("本地虚拟主机（本地故事资源）");

            // 优先级：硬拒绝 → 手交
            foreach (string prefix in HardDenyPathPrefixes)
            {
                // Only the path is checked here, not the host, so a normalized path such as
                // /api/v1/admin/users is denied on every host, including whitelisted CDNs.
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return NavigationDecision.Deny($"命中硬拒绝前缀 {prefix}（管理面/工具页不在插件范围内）");
            }
            // The built-in legal, news and payment sections use exactly these prefixes, so
            // navigating to them returns Handoff before any origin policy is consulted.
            foreach (string prefix in HandoffPathPrefixes)
            {
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return NavigationDecision.Handoff($"{prefix} 为站外流程，交系统浏览器打开");
            }

            // 源白名单（顺序匹配、first match wins；仅 Enabled 项参与）
            ZalladorOriginPolicy origin = null;
            // Built-in policies come before custom ones in the list, so when both would match a
            // host, the built-in one wins; disabled entries are skipped.
            foreach (var o in snap.Origins)
            {
                if (o.Enabled && o.MatchesHost(host)) { origin = o; break; }
            }
            // 未匹配白名单时拒绝
            if (origin == null) return NavigationDecision.Deny($"源不在白名单：{host}");

            // http（明文）仅 AllowInsecureScheme 的源允许
            if (isHttp && !origin.AllowInsecureScheme)
                return NavigationDecision.Deny($"源 {host} 不允许明文 http");

            // 源级 Verdict
            if (origin.Verdict == NavigationVerdict.ExternalHandoff)
                return NavigationDecision.Handoff($"{host} 为站外流程，交系统浏览器打开");
            // A policy with an ExternalHandoff or Deny verdict decides the request before its path
            // prefixes are checked; only the remaining verdicts go on to the path test.
            if (origin.Verdict == NavigationVerdict.Deny)
                return NavigationDecision.Deny($"源 {host} 被显式拒绝");

            // 路径白名单
            if (!origin.MatchesPath(path))
                return NavigationDecision.Deny($"路径不在区段白名单：{path}");

            // This point is reached only after the scheme, both prefix lists, the origin match,
            // the http rule, the verdict and the path prefix have all passed.
            return NavigationDecision.Allow($"{host}{path} 命中白名单");
        }

        /// <summary>缓存键：scheme + host + 规范化完整路径。</summary>
        private static string BuildCacheKey(Uri uri)
        {
            // Normalizing the path here with the same call DecideCore uses means two URLs that
            // normalize to the same path also share one cache entry.
            string path = ZalladorPathNormalizer.Normalize(uri.AbsolutePath);
            // The whole normalized path is kept, including any trailing slash, because prefix
            // matching in DecideCore depends on it.
            return $"{uri.Scheme}://{uri.Host}|{path}";
        }

        /// <summary>
        /// 增/改/删后的热更新入口：从设置重载，单次原子替换快照并清空决策缓存。
        /// 自定义源与内置源同名时忽略（内置策略优先）。
        /// </summary>
        public void Reload(ZalladorSettings settings)
        {
            string origin = string.IsNullOrWhiteSpace(settings.SiteOrigin) ? "https://zallador.example" : settings.SiteOrigin.TrimEnd('/');
            string siteHost;
            // An origin that is not an absolute URI makes the Uri constructor throw, and both the
            // host and the origin then fall back to the default site, keeping sections and
            // policies on one host.
            try { siteHost = new Uri(origin).Host; } catch { siteHost = "zallador.example"; origin = "https://zallador.example"; }

            // Sections and origins are built from the same origin string, so the main-site
            // policy's host matches the host of every built-in section URL.
            var sections = BuildBuiltInSections(origin);
            var origins = BuildBuiltInOrigins(siteHost, settings.EnableLocalDevOrigin);

            int userOverrides = 0;
            // Custom policies are appended after all built-ins, which together with the
            // first-match loop in DecideCore keeps built-ins ahead of them.
            foreach (ZalladorOriginPolicy custom in settings.CustomOrigins)
            {
                if (string.IsNullOrWhiteSpace(custom.Host)) continue;
                // The check runs against the growing list, so a custom host that repeats an
                // earlier custom host is skipped too, with the same warning text.
                if (origins.Any(o => o.Host.Equals(custom.Host, StringComparison.OrdinalIgnoreCase)))
                {
                    ZalladorLogger.Config.Warning($"自定义源 {custom.Host} 与内置源同名，已忽略（内置策略优先）");
                    continue;
                }
                // The settings' own policy object is flagged and added directly, without a copy,
                // so the snapshot holds that same instance.
                custom.IsBuiltIn = false;
                origins.Add(custom);
                userOverrides++;
            }

            // 单次原子世代替换
            _snapshot = new Snapshot(
                Sections: sections,
                Origins: origins);
            // The snapshot is swapped before the cache is cleared, so cached entries from the old
            // snapshot are dropped and later misses are computed from the new one.
            _cache.Clear();   // 旧世代决策缓存清零

            // The counts come from the lists just built; the custom figure counts only the
            // policies that were actually added, not the skipped ones.
            ZalladorLogger.Config.Info(
                $"端点注册表已重载 ▸ 区段 {sections.Count}（窗内 {sections.Count(s => s.IsNavigable)}）· "
                + $"源 {origins.Count}（内置 {origins.Count(o => o.IsBuiltIn)} + 自定义 {userOverrides}）· "
                + $"硬拒绝 {HardDenyPathPrefixes.Length} 条");
        }

        /// <summary>内置区段清单。</summary>
        private static List<ZalladorSection> BuildBuiltInSections(string origin)
        {
            // This repeats the Reload fallback, so the constructor's default origin and a
            // malformed origin both still give sections a host.
            string siteHost;
            try { siteHost = new Uri(origin).Host; } catch { siteHost = "zallador.example"; }

            // URLs are built by appending to the origin, and those built here match the main-site
            // prefixes /bedtime_story/, /bsl1 and /auth/ or the handoff prefixes. The planned
            // entries have an empty Url and Enabled set to false.
            return new List<ZalladorSection>
            {
                new ZalladorSection { Id = "bedtime-main", DisplayName = "睡前故事 · 主应用", Glyph = "◐",
                    Url = $"{origin}/bedtime_story/", Origin = siteHost, Kind = SectionKind.Primary,
                    GroupHeader = "主轴", SupportsGeo = true },
                new ZalladorSection { Id = "globe-roam", DisplayName = "寰舆 · 地球漫游", Glyph = "✦",
                    Url = $"{origin}/bedtime_story/globe/", Origin = siteHost, Kind = SectionKind.Roam,
                    GroupHeader = "漫游", SupportsGeo = true },
                new ZalladorSection { Id = "sleep-player", DisplayName = "夜航 · 播放器", Glyph = "▶",
                    Url = $"{origin}/bedtime_story/ZallaDor_SleepPlayer/", Origin = siteHost, Kind = SectionKind.Player,
                    GroupHeader = "消费", SupportsPlayer = true },
                new ZalladorSection { Id = "bsl1-landing", DisplayName = "启程 · 偏好取材", Glyph = "✎",
                    Url = $"{origin}/bsl1", Origin = siteHost, Kind = SectionKind.Material,
                    GroupHeader = "取材" },
                // 账户区段 — 登录
                new ZalladorSection { Id = "auth-login", DisplayName = "账户 · 登录", Glyph = "⊙",
                    Url = $"{origin}/auth/login.html", Origin = siteHost, Kind = SectionKind.Auth,
                    GroupHeader = "账户" },

                // 降级变体（默认不在轨上显示）
                new ZalladorSection { Id = "globe-flat", DisplayName = "降级 · 平面地图", Glyph = "▤",
                    Url = $"{origin}/bedtime_story/globe-flat.html", Origin = siteHost, Kind = SectionKind.Roam, VisibleInRail = false, SupportsGeo = true },
                new ZalladorSection { Id = "globe-lite", DisplayName = "降级 · 轻量地球", Glyph = "◍",
                    Url = $"{origin}/bedtime_story/globe-lite.html", Origin = siteHost, Kind = SectionKind.Roam, VisibleInRail = false, SupportsGeo = true },

                // 外部（站外流程 → 系统浏览器）
                new ZalladorSection { Id = "legal", DisplayName = "法务条款", Glyph = "↗",
                    Url = $"{origin}/legal/", Origin = siteHost, Kind = SectionKind.Handoff, GroupHeader = "外部" },
                new ZalladorSection { Id = "news", DisplayName = "新闻动态", Glyph = "↗",
                    Url = $"{origin}/news/", Origin = siteHost, Kind = SectionKind.Handoff },
                new ZalladorSection { Id = "payment", DisplayName = "订阅支付", Glyph = "↗",
                    Url = $"{origin}/payment/", Origin = siteHost, Kind = SectionKind.Handoff },

                // 规划中（Url 为空且禁用）
                new ZalladorSection { Id = "fwl1", DisplayName = "幻想世界", Glyph = "◇",
                    Url = string.Empty, Origin = siteHost, Kind = SectionKind.Planned, GroupHeader = "规划中", Enabled = false, DisabledReason = "幻想世界模块（FWL1）尚未上线" },
                new ZalladorSection { Id = "gslx", DisplayName = "游戏种子层", Glyph = "◇",
                    Url = string.Empty, Origin = siteHost, Kind = SectionKind.Planned, Enabled = false, DisabledReason = "游戏种子层（GSLX）尚未上线" },
            };
        }

        /// <summary>
        /// 内置源清单。自定义源由设置页增删后经 Reload 合并。
        /// </summary>
        private static List<ZalladorOriginPolicy> BuildBuiltInOrigins(string siteHost, bool enableLocalDev)
        {
            // List order matters because DecideCore takes the first enabled policy whose host
            // matches; the CartoDB and local development entries are added at the end.
            var list = new List<ZalladorOriginPolicy>
            {
                // 睡眠音乐音源·短链层（302 签名跳转）
                new ZalladorOriginPolicy
                {
                    // The short-link host and the redirect target host are both listed because
                    // each hop of a 302 redirect is decided separately, and blocking the second
                    // hop still leaves the audio silent.
                    Host = "dl.zallador.example", IsBuiltIn = true, Verdict = NavigationVerdict.Allow,
                    PathPrefixes = { "/zallador-music/", "/readyz" },
                    Note = "GEOA 短链音源（L2 生产主力，302 签名跳转）"
                },
                // 睡眠音乐·跳转目的地（302 Location 指向此主机的签名 URL）
                new ZalladorOriginPolicy
                {
                    Host = "zallador-music-001.oss.example", IsBuiltIn = true, Verdict = NavigationVerdict.Allow,
                    PathPrefixes = { "/musics/" },
                    Note = "GEOA 短链 302 的落地主机（签名 URL）· L3 原生层同址"
                },
                // CDN 音源层
                new ZalladorOriginPolicy
                {
                    Host = "cdn.zallador.example", IsBuiltIn = true, Verdict = NavigationVerdict.Allow,
                    PathPrefixes = { "/zallador-music/" },
                    Note = "GEOA CDN 音源（L1，上游启用 cdnHost 后自动生效）"
                },

                new ZalladorOriginPolicy { Host = siteHost, IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "ZallaDor 主站（IIS 静态 + /api 反代 BSLX）",
                    PathPrefixes = new List<string>
                    {
                        "/bedtime_story/", "/bsl1", "/auth/", "/uss/", "/api/pulse/v1/content/", "/api/v1/auth/", "/api/v1/preferences/",
                        "/api/v1/brew/", "/api/v1/voice/", "/api/v1/geo/", "/api/v1/quota/", "/api/v1/user/", "/api/v1/payment/", "/health",
                        "/index.html", "/styles.css", "/globe.js", "/baked-dots.js", "/favicon.ico"
                    }
                },
                new ZalladorOriginPolicy { Host = "fonts.googleapis.com",  IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "Google Fonts 样式表（主应用 / globe / 播放器 全部依赖）", PathPrefixes = { "/" } },
                new ZalladorOriginPolicy { Host = "fonts.gstatic.com",     IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "Google Fonts 字体文件", PathPrefixes = { "/" } },
                new ZalladorOriginPolicy { Host = "api.fontshare.com",     IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "Fontshare 样式表（主应用 General Sans）", PathPrefixes = { "/" } },
                new ZalladorOriginPolicy { Host = "cdn.fontshare.com",     IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "Fontshare 字体文件（woff2/woff/ttf）", PathPrefixes = { "/" } },
                new ZalladorOriginPolicy { Host = "unpkg.com",             IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "npm 镜像：three / react / react-dom / globe.gl / @babel/standalone / three-globe 贴图", PathPrefixes = { "/" } },
                new ZalladorOriginPolicy { Host = "cdn.jsdelivr.net",      IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "npm 镜像：three-globe 国界数据 / world-atlas", PathPrefixes = { "/" } },
                new ZalladorOriginPolicy { Host = "cdnjs.cloudflare.com",  IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "CDN：three.js r128（bsl1 落地页依赖）", PathPrefixes = { "/" } },
                new ZalladorOriginPolicy { Host = "raw.githubusercontent.com", IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "three-globe 官方贴图与数据集（globe 区段回落源）", PathPrefixes = { "/vasturiano/three-globe" } },
                new ZalladorOriginPolicy { Host = "cdn.zallador-space.example",   IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "ZallaDor 自有 CDN", PathPrefixes = { "/" } },
                new ZalladorOriginPolicy { Host = "tiles.zallador-space.example", IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "ZallaDor 自有瓦片服务", PathPrefixes = { "/" } },
                new ZalladorOriginPolicy { Host = "tiles.stadiamaps.com",  IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "Stadia Maps 瓦片（stamen_watercolor 底图）", PathPrefixes = { "/" } },
                new ZalladorOriginPolicy { Host = "services.arcgisonline.com", IsBuiltIn = true, Verdict = NavigationVerdict.Allow, Note = "ArcGIS 卫星影像瓦片", PathPrefixes = { "/ArcGIS/rest" } },
            };

            // CartoDB 底图分片 a/b/c，路径限定为两种底图主题
            foreach (string shard in new[] { "a", "b", "c" })
            {
                // One policy is added per shard, giving three hosts that each accept only the two
                // basemap themes' path prefixes.
                list.Add(new ZalladorOriginPolicy
                {
                    Host = $"cartodb-basemaps-{shard}.global.ssl.fastly.net",
                    IsBuiltIn = true, Verdict = NavigationVerdict.Allow,
                    PathPrefixes = { "/dark_nolabels/", "/light_nolabels/" },
                    Note = $"CartoDB 底图瓦片（分片 {shard}）"
                });
            }

            // Only these two built-ins set AllowInsecureScheme, which is what lets http requests
            // to them pass the plain-http check in DecideCore.
            if (enableLocalDev)
            {
                list.Add(new ZalladorOriginPolicy { Host = "localhost", IsBuiltIn = true, Verdict = NavigationVerdict.Allow,
                    PathPrefixes = { "/" }, AllowInsecureScheme = true, Enabled = true, Note = "本地 BSLX 开发源（用户显式启用）" });
                list.Add(new ZalladorOriginPolicy { Host = "127.0.0.1", IsBuiltIn = true, Verdict = NavigationVerdict.Allow,
                    PathPrefixes = { "/" }, AllowInsecureScheme = true, Enabled = true, Note = "本地 BSLX 开发源（用户显式启用）" });
            }
            return list;
        }

        /// <summary>清空决策缓存。</summary>
        public void ClearCache()
        {
            // Stored decisions are dropped without touching the snapshot, and later calls
            // recompute from the current policies.
            _cache.Clear();
        }

        /// <summary>缓存项计数。</summary>
        public int CacheCount
        {
            // The count is approximate while other threads are adding entries or clearing the
            // cache.
            get { return _cache.Count; }
        }

        // ═══════════════════════════════════════════════
        // 静态清单
        // ═══════════════════════════════════════════════

        #region 静态清单
        /// <summary>硬拒绝路径前缀（管理面/工具页不在插件范围内）。</summary>
        private static readonly string[] HardDenyPathPrefixes =
            {
                "/api/v1/admin/",
                "/api/admin/",
                "/agent.html",
                "/map-texture-guide",
                "/map-vector-dotmap",
            };

        /// <summary>
        /// 手交路径前缀（站外流程 → 系统浏览器：法务/新闻/支付）。
        /// </summary>
        private static readonly string[] HandoffPathPrefixes =
            {
                "/legal/",
                "/news/",
                "/payment/",
            };
        #endregion

        /// <summary>
        /// 可观察性清单：内置条目与依赖它的站点成分登记。
        /// </summary>
        /// <param name="Url">资源地址。</param>
        /// <param name="UsedBy">使用该资源的站点成分。</param>
        /// <param name="Impact">缺失时的可见影响。</param>
        internal readonly record struct KnownDependency(string Url, string UsedBy, string Impact);

        /// <summary>
        /// Each entry's host also appears among the built-in origins with a listed prefix that
        /// begins the entry's path, for example /ArcGIS/rest for the imagery tile. If a policy's
        /// host or prefixes change, the matching entry here should change with it.
        /// </summary>
        internal static readonly KnownDependency[] KnownDependencies = new[]
        {
            new KnownDependency("https://unpkg.com/react@18.3.1/umd/react.development.js",
                "主应用 / 播放器", "React 缺失 → 页面无内容"),
            new KnownDependency("https://unpkg.com/react-dom@18.3.1/umd/react-dom.development.js",
                "主应用 / 播放器", "ReactDOM 缺失 → 页面无内容"),
            new KnownDependency("https://unpkg.com/three@0.160.0/build/three.min.js",
                "主应用（本地副本缺失时的兜底）", "地球不渲染"),
            new KnownDependency("https://unpkg.com/globe.gl@2.27.4/dist/globe.gl.min.js",
                "地球漫游", "★ 地球球体完全不渲染"),
            new KnownDependency("https://unpkg.com/three@0.158.0/build/three.min.js",
                "地球漫游", "Three.js 缺失 → 地球不渲染"),
            new KnownDependency("https://unpkg.com/three-globe/example/img/earth-blue-marble.jpg",
                "地球漫游", "地球贴图缺失 → 黑球"),
            new KnownDependency("https://unpkg.com/three-globe/example/datasets/ne_110m_admin_0_countries.geojson",
                "地球漫游", "国界线缺失"),
            new KnownDependency("https://cdn.jsdelivr.net/npm/three-globe@2.33.0/example/datasets/ne_110m_admin_0_countries.geojson",
                "地球漫游", "国界数据回落源缺失"),
            new KnownDependency("https://cdn.jsdelivr.net/npm/world-atlas@2.0.2/countries-110m.json",
                "地球漫游", "国界轮廓缺失"),
            new KnownDependency("https://raw.githubusercontent.com/vasturiano/three-globe/master/example/img/earth-dark.jpg",
                "地球漫游", "贴图回落源缺失"),
            new KnownDependency("https://tiles.stadiamaps.com/tiles/stamen_watercolor/1/0/0.jpg",
                "地球漫游（水彩底图）", "底图缺失"),
            new KnownDependency("https://services.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/1/0/0",
                "地球漫游（卫星底图）", "底图缺失"),
            new KnownDependency("https://cartodb-basemaps-a.global.ssl.fastly.net/dark_nolabels/1/0/0.png",
                "地球漫游（暗色底图）", "底图瓦片缺失 → 地球表面无地形"),
            new KnownDependency("https://cartodb-basemaps-c.global.ssl.fastly.net/light_nolabels/1/0/0.png",
                "地球漫游（亮色底图）", "底图瓦片缺失"),
            new KnownDependency("https://unpkg.com/@babel/standalone@7.29.0/babel.min.js",
                "夜航播放器", "★ JSX 无法转译 → 整页全黑"),
            new KnownDependency("https://cdnjs.cloudflare.com/ajax/libs/three.js/r128/three.min.js",
                "BSL1 落地页", "背景动画不渲染"),
            new KnownDependency("https://fonts.googleapis.com/css2?family=Inter",
                "全站", "字体回落系统默认"),
            new KnownDependency("https://fonts.gstatic.com/s/inter/v13/font.woff2",
                "全站", "字体文件缺失"),
            new KnownDependency("https://api.fontshare.com/v2/css?f[]=general-sans@400",
                "主应用", "General Sans 样式表缺失"),
            new KnownDependency("https://cdn.fontshare.com/wf/ABC/DEF/GHI.woff2",
                "主应用", "★ General Sans 字体文件缺失"),
            // 睡眠音乐音源链：短链 → 302 落地 / L3（同址）；CDN 层预留
            new KnownDependency("https://dl.zallador.example/zallador-music/AF-01",
                "睡眠音乐 · 短链层 L2", "音频 403 → 点了没声音（当前生产主力层）"),
            new KnownDependency("https://zallador-music-001.oss.example/musics/Africa/x.mp3",
                "睡眠音乐 · 302 落地 / L3", "短链跳转第二跳被拦 → 首跳 200 但仍无声"),
            new KnownDependency("https://cdn.zallador.example/zallador-music/AF-01",
                "睡眠音乐 · CDN 层 L1", "上游启用 cdnHost 后音频被拦"),
        };
    }
}
