/*
 * Runs a fixed list of in-memory smoke checks for the plugin and returns one SelfTestCase per
 * check. RunAll passes each case method to Run, which times it, turns any exception into a failed
 * result, logs it and wraps the (ok, detail) tuple; RunAll then logs the pass count and the total
 * time. The cases read and change shared singletons: the endpoint registry, the settings store,
 * the story store, the geo index, the player state and the template store. Cases that save stories
 * or swap settings undo that in finally blocks. Cases run one after another in list order.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using BRINOTRO.TrayTool.Plugins.Zallador.Models;
using BRINOTRO.TrayTool.Plugins.Zallador.UI;

namespace BRINOTRO.TrayTool.Plugins.Zallador.Services;

/// <summary>
/// 冒烟自检（Interlude-Zallador-Core-Design-2026-09 §11.3）。
///
/// 原则（铁律二）：自检不依赖 WebView2 实例化，宿主 GP-72 不满足
/// GPU 条件（~29 FPS，开启硬件加速即传染宿主），任何 Web 自检都会把
/// 宿主一起拖垮，所以全部在内存里构造数据完成。
/// </summary>
internal static class ZalladorSelfTest
{
    /// <summary>执行全部自检，返回结果；结果同步写入日志。</summary>
    public static IReadOnlyList<SelfTestCase> RunAll()
    {
        // The outer stopwatch spans every case, including Run's own logging, so the summary time
        // is at least the sum of the per-case times.
        var sw = Stopwatch.StartNew();
        // Each Run call executes right away inside the collection initializer, so cases run
        // strictly in the listed order. The ids are not in numeric order: CORE-OW-08 runs between
        // 06 and 09.
        var cases = new List<SelfTestCase>
        {
            Run("CORE-OW-01", "内置源完整性",                 Case01),
            Run("CORE-OW-02", "白名单正例（含降级区段）",     Case02),
            Run("CORE-OW-03", "硬拒绝反例（四类路径变形）",   Case03),
            Run("CORE-OW-04", "越界拒绝",                     Case04),
            Run("CORE-OW-05", "探针脚本静态断言",             Case05),
            Run("CORE-OW-06", "设置往返（序列化可行性）",     Case06),
            Run("CORE-OW-08", "配置不可自锁",                 Case08),
            Run("CORE-OW-09", "落地往返",                     Case09),
            Run("CORE-OW-10", "索引重建",                     Case10),
            Run("CORE-OW-11", "空间查询正确性（丝路真实坐标）", Case11),
            Run("CORE-OW-12", "边界坐标（极点/反子午线）",    Case12),
            Run("CORE-OW-13", "上游载荷解析（真实 pulse/brew 形状）", Case13),
            Run("CORE-OW-14", "插件隔离（热键 / 数据目录 / 音频）", Case14),
            Run("CORE-OW-15", "播放器相位与幂等",                   Case15),
            Run("CORE-OW-16", "参数体系双轨合流（模板/快照/显式）",   Case16),
            Run("CORE-OW-17", "窗口几何收敛（含越界位置修复）",       Case17),
            Run("CORE-OW-18", "上游资源依赖可达（渲染阻塞防线）",     Case18),
            Run("CORE-OW-19", "睡眠音乐音源链路（三层叠落 + 自动播放）", Case19),
        };

        sw.Stop();
        // The pass count is taken from the finished list. With 18 entries, a summary of 18 of 18
        // means every case returned ok.
        ZalladorLogger.SelfTest.Summary(cases.Count(c => c.Passed), cases.Count, sw.ElapsedMilliseconds);
        return cases;
    }

    /// <summary>
    /// Wraps one case. The body returns (ok, detail). The logged entry and the returned record both
    /// read the same stopped stopwatch, so the log and the result report the same duration.
    /// </summary>
    private static SelfTestCase Run(string id, string title, Func<(bool ok, string detail)> body)
    {
        var sw = Stopwatch.StartNew();
        bool ok;
        string detail;
        try
        {
            (ok, detail) = body();
        }
        catch (Exception ex)
        {
            // 自检本身抛异常 = 该用例失败，但异常被兜住绝不外泄（铁律六）
            ok = false;
            // Only the exception type name and message go into detail, not the stack trace, so the
            // result stays a single readable line.
            detail = $"自检执行异常：{ex.GetType().Name}: {ex.Message}";
        }
        sw.Stop();
        // Every case is logged here, pass or fail, before its record is built.
        ZalladorLogger.SelfTest.Case(id, ok, detail, sw.ElapsedMilliseconds);
        return new SelfTestCase(id, title, ok, detail, sw.ElapsedMilliseconds);
    }

    // ---------------- 各用例 ----------------

    private static (bool, string) Case01()
    {
        // Requires at least one built-in origin with more than three path prefixes, which the
        // failure text treats as the main-site origin. Without one, the case returns before
        // checking the CDN hosts.
        var origins = ZalladorEndpointRegistry.Instance.Origins;
        if (origins.FirstOrDefault(o => o.IsBuiltIn && o.PathPrefixes.Count > 3) is null)
            return (false, "未找到内置主站源（含多条路径前缀）");

        // Each host must exist as a built-in origin. A user-added custom origin for the same host
        // does not satisfy this check.
        var required = new[] { "fonts.googleapis.com", "fonts.gstatic.com", "api.fontshare.com",
                               "cdn.fontshare.com", "unpkg.com", "cdn.jsdelivr.net",
                               "cdnjs.cloudflare.com", "raw.githubusercontent.com" };
        // Hosts are compared case-insensitively. missing keeps the array's order, so the failure
        // message lists hosts in that same order.
        var missing = required.Where(h => !origins.Any(o => o.Host.Equals(h, StringComparison.OrdinalIgnoreCase) && o.IsBuiltIn)).ToList();
        if (missing.Count > 0)
            return (false, "缺失内置源：" + string.Join(", ", missing) + "（会导致对应模块渲染失败）");

        // raw.githubusercontent.com 必须收窄到指定仓库，不得整站放行
        var raw = origins.First(o => o.Host.Equals("raw.githubusercontent.com", StringComparison.OrdinalIgnoreCase));
        // First would throw if the raw-content host were absent, but the missing check above has
        // already returned in that case. A prefix of "/" would open the whole host, so its
        // presence fails the case.
        if (raw.PathPrefixes.Contains("/"))
            return (false, "raw.githubusercontent.com 被整站放行（应收窄到指定仓库）");

        // The count covers every built-in origin, not just the eight required hosts.
        return (true, $"内置源 {origins.Count(o => o.IsBuiltIn)} 个齐备（含事故修复新增的 " +
                      "cdn.fontshare / jsdelivr / cdnjs / gh-raw），GitHub raw 路径已收窄");
    }

    /// <summary>
    /// Decides every registry section that is not Planned and has a URL. Handoff sections must get
    /// Handoff and every other kind must get Allow. The two fallback globe sections are then
    /// checked on their own.
    /// </summary>
    private static (bool, string) Case02()
    {
        var reg = ZalladorEndpointRegistry.Instance;
        var issues = new List<string>();
        // checked_ is incremented before the URL is parsed, so a section whose URL fails to parse
        // is still counted even though it is never decided.
        int checked_ = 0;

        // 逐个白名单区段验证可达性
        // ——漏掉任何一个区段就会让对应功能"点了没东西"，自检却报通过
        foreach (var section in reg.Sections)
        {
            // Planned sections and sections with an empty URL are neither counted nor decided.
            if (section.Kind == SectionKind.Planned) continue;
            if (string.IsNullOrEmpty(section.Url)) continue;
            checked_++;
            if (!Uri.TryCreate(section.Url, UriKind.Absolute, out var uri))
            {
                issues.Add($"{section.Id}: URL 无法解析");
                continue;
            }
            // The expected verdict is Handoff only for Handoff sections. Any other kind, including
            // kinds not named here, must be Allow.
            var d = reg.Decide(uri);
            var expected = section.Kind == SectionKind.Handoff
                ? NavigationVerdict.Handoff
                : NavigationVerdict.Allow;
            if (d.Verdict != expected)
                issues.Add($"{section.Id} 期望 {expected} 实得 {d.Verdict}（{d.Reason}）");
        }

        // 降级区段须存在且可走（无 WebGL2 机器的可用路径）
        foreach (var id in new[] { "globe-flat", "globe-lite" })
        {
            // This check is looser than the loop above. A missing section fails, but an unparsable
            // URL or any verdict other than Deny passes.
            var sec = reg.GetSection(id);
            if (sec is null) { issues.Add($"降级区段 {id} 缺失"); continue; }
            if (Uri.TryCreate(sec.Url, UriKind.Absolute, out var u)
                && reg.Decide(u).Verdict == NavigationVerdict.Deny)
                issues.Add($"降级区段 {id} 被拒 —— 无 WebGL2 的机器将无法使用");
        }

        // Issues from both loops are joined into one detail string, so a single failing section
        // fails the whole case.
        return issues.Count == 0
            ? (true, $"{checked_} 个区段全部可达（含降级区段 globe-flat / globe-lite）")
            : (false, string.Join("；", issues));
    }

    /// <summary>
    /// Prefixes nine path variants with the configured site origin and requires Deny for every one.
    /// The variants cover percent-encoding, double encoding, doubled slashes, backslashes, dot
    /// segments and uppercase, plus two specific pages.
    /// </summary>
    private static (bool, string) Case03()
    {
        var reg = ZalladorEndpointRegistry.Instance;
        // Trailing slashes are trimmed so that origin plus path yields exactly one slash; an
        // origin ending in "/" does not produce a leading "//" before the path.
        var curOrigin = ZalladorSettingsStore.Instance.Current.SiteOrigin.TrimEnd('/');

        // 覆盖 T-2 定义的四类路径变形：编码 / 双重编码 / 控制字符 / 大小写+反斜杠
        var evasions = new[]
        {
            ("原样",         "/api/v1/admin/users"),
            ("URL 编码",     "/api/v1/%61dmin/users"),
            ("双重编码",     "/api/v1/%2561dmin/users"),
            ("连续斜杠",     "/api//v1/admin/users"),
            ("反斜杠",       "/api\\v1\\admin\\users"),
            ("相对段回溯",   "/api/v1/public/../admin/users"),
            ("大小写",       "/API/V1/ADMIN/users"),
            ("Agent 控制台", "/agent.html"),
            ("制作期工具",   "/map-vector-dotmap.html"),
        };

        var bad = new List<string>();
        foreach (var (name, path) in evasions)
        {
            // A variant that System.Uri cannot parse is skipped and is not counted as a failure,
            // though the success text still reports the full variant count.
            var url = curOrigin + path;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) continue;
            // For http and https, System.Uri already turns backslashes into slashes and resolves
            // dot segments. For those variants, Decide therefore sees the normalised form.
            var d = reg.Decide(uri);
            if (d.Verdict != NavigationVerdict.Deny)
                bad.Add($"{name}({path}) → {d.Verdict}");
        }

        return bad.Count == 0
            ? (true, $"{evasions.Length} 类变形全部拒绝（管理面/工具页不可达）")
            : (false, "以下变形未被拒绝：" + string.Join("；", bad));
    }

    /// <summary>
    /// Feeds absolute URLs outside the allowed surface and requires Deny for each. They cover
    /// another host, file, javascript and data schemes, plain http to the main site, an unlisted
    /// path, an unlisted CDN host and a raw-content path outside the permitted repository.
    /// </summary>
    private static (bool, string) Case04()
    {
        var reg = ZalladorEndpointRegistry.Instance;
        var cases = new[]
        {
            ("外部站点",     "https://evil.example.com/"),
            ("本地文件",     "file:///C:/Windows/System32/"),
            ("javascript",   "javascript:alert(1)"),
            ("data URL",     "data:text/html,<script>alert(1)</script>"),
            ("明文 http 主站", "http://zallador.com/bedtime_story/"),
            ("主站未列路径",   "https://zallador.com/some/unlisted/path"),
            ("未列入的 CDN", "https://evil-cdn.example.com/lib.js"),
            ("GitHub raw 越界仓库", "https://raw.githubusercontent.com/attacker/evil/main/x.js"),
        };

        var bad = new List<string>();
        foreach (var (name, url) in cases)
        {
            // An unparsable entry is skipped silently, as in the variant case above.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) continue;
            var d = reg.Decide(uri);
            if (d.Verdict != NavigationVerdict.Deny)
                bad.Add($"{name} → {d.Verdict}({d.Reason})");
        }

        return bad.Count == 0
            ? (true, $"{cases.Length} 项越界访问全部拒绝")
            : (false, "以下越界未被拒绝：" + string.Join("；", bad));
    }

    /// <summary>
    /// Inspects the session probe script as text with regular expressions, without executing it.
    /// Returned keys must be allowed, token names must not be returned or copied out, there must be
    /// no runtime concatenation, and the agreed session key must be referenced.
    /// </summary>
    private static (bool, string) Case05()
    {
        var script = Bridge.ZalladorSessionProbe.ScriptForAudit;
        // The token checks match a token name followed by a colon at the start, after a comma or
        // after an opening brace (e.g. "{ accessToken:"), and also an assignment of the form "=
        // s.accessToken". The concatenation check fails on any occurrence of a double quote
        // followed by " +" or of "${" anywhere in the script text.
        var allowed = Bridge.ZalladorSessionProbe.AllowedResultKeys;
        var problems = new List<string>();

        // 1) 返回对象的每个键都必须在白名单内（铁律 A4）
        //    匹配「JSON.stringify({ ... })」的花括号内容
        foreach (System.Text.RegularExpressions.Match m in
                 System.Text.RegularExpressions.Regex.Matches(script,
                     @"JSON\.stringify\(\s*\{([^}]*)\}"))
        {
            // The outer pattern captures the text between the first { after JSON.stringify( and
            // the next }. For JSON.stringify({ ok: true, user: u }), group 1 is " ok: true, user:
            // u ". The inner pattern then takes each identifier followed by a colon at the start
            // or after a comma, giving ok and user.
            foreach (System.Text.RegularExpressions.Match key in
                     System.Text.RegularExpressions.Regex.Matches(m.Groups[1].Value, @"(?:^|,)\s*([A-Za-z_][A-Za-z0-9_]*)\s*:"))
            {
                var name = key.Groups[1].Value;
                // Keys are compared ordinally, so a key that differs from an allowed key only in
                // letter case is reported.
                if (!allowed.Contains(name, StringComparer.Ordinal))
                    problems.Add($"返回对象含白名单外的键「{name}」");
            }
        }

        // 2) 令牌只能作为「值」被读取，绝不能作为返回键或被序列化输出。
        //    这里逐个令牌核对，而不是「脚本里不含字符串」：否则 localStorage.getItem
        //    这一正当用法会被误判。
        foreach (var t in new[] { "accessToken", "access_token", "refreshToken", "refresh_token" })
        {
            // 作为对象键出现 = 回传令牌值
            if (System.Text.RegularExpressions.Regex.IsMatch(script,
                    @"(?:^|[,{])\s*" + System.Text.RegularExpressions.Regex.Escape(t) + @"\s*:"))
                problems.Add($"「{t}」被用作返回字段名");

            // 作为键名的字符串字面量被赋给变量、且变量被读出 = 间接回传
            if (System.Text.RegularExpressions.Regex.IsMatch(script,
                    @"=\s*s\." + System.Text.RegularExpressions.Regex.Escape(t) + @"\b"))
                problems.Add($"「{t}」的值被赋给变量（可能间接回传）");
        }

        // 3) 脚本不得动态拼接（铁律 A4 要求编译期常量）
        if (script.Contains("\" +", StringComparison.Ordinal) ||
            script.Contains("${", StringComparison.Ordinal))
            problems.Add("脚本疑似含运行期拼接（铁律 A4 要求编译期常量）");

        // 4) 脚本必须真的引用约定的会话键
        if (!script.Contains("bslx_session", StringComparison.Ordinal))
            problems.Add("脚本未引用约定的会话键「bslx_session」");

        // The success text lists the allowed keys in their own enumeration order.
        return problems.Count == 0
            ? (true, $"探针脚本合规：返回键 ⊆ [{string.Join(",", allowed)}]，无 token 值回传路径")
            : (false, string.Join("；", problems));
    }

    /// <summary>
    /// Serializes a default ZalladorSettings, reads it back and compares five fields. It repeats
    /// the round trip with the nullable window position set, then parses the settings file on disk.
    /// Problems accumulate, but a failure to serialize or round-trip the defaults returns at once.
    /// </summary>
    private static (bool, string) Case06()
    {
        var problems = new List<string>();
        var original = new ZalladorSettings();

        // 序列化可行性（Design §11.3 自检新补充 #3：验证现行版本）
        string json;
        // json is kept for the success text, which reports its length in characters.
        try { json = JsonSerializer.Serialize(original); }
        catch (Exception ex) { return (false, "默认设置无法序列化：" + ex.Message); }

        try
        {
            var back = JsonSerializer.Deserialize<ZalladorSettings>(json);
            // A null result from deserializing freshly serialized defaults returns immediately,
            // without running the later checks.
            if (back is null) return (false, "反序列化返回 null");
            if (back.SiteOrigin != original.SiteOrigin) problems.Add("siteOrigin 往返不一致");
            if (back.DefaultSectionId != original.DefaultSectionId) problems.Add("defaultSectionId 往返不一致");
            if (back.KeepAudio != original.KeepAudio) problems.Add("keepAudio 往返不一致");
            if (back.FilterSubResources != original.FilterSubResources) problems.Add("filterSubResources 往返不一致");
            // Width is a double, so it is compared within 0.01 rather than exactly.
            if (Math.Abs(back.WindowWidth - original.WindowWidth) > 0.01) problems.Add("windowWidth 往返不一致");
        }
        catch (Exception ex)
        {
            return (false, "往返失败：" + ex.Message);
        }

        // 带窗口位置的版本（WindowLeft/Top 可空类型序列化路径）
        try
        {
            // The fractional values 100.5 and 200.25 exercise non-integer doubles. Only WindowLeft
            // is verified after the round trip.
            var withPos = new ZalladorSettings { WindowLeft = 100.5, WindowTop = 200.25 };
            var j = JsonSerializer.Serialize(withPos);
            var back = JsonSerializer.Deserialize<ZalladorSettings>(j);
            // The pattern fails when back is null or WindowLeft is null, so both cases are
            // recorded as a mismatch.
            if (back?.WindowLeft is not { } l || Math.Abs(l - 100.5) > 0.01)
                problems.Add("windowLeft 往返不一致");
        }
        catch (Exception ex)
        {
            problems.Add("含窗口位置的设置无法序列化：" + ex.Message);
        }

        // 磁盘文件可读性（对「当前启动者一定能读到的格式」自证；不假设旧版本文件存在）
        try
        {
            var path = ZalladorConstants.SettingsPath;
            // A missing file counts as a problem, so this case fails until the settings have been
            // saved at least once.
            if (!File.Exists(path))
            {
                problems.Add("settings.json 不存在（保存路径可能从未成功）");
            }
            else
            {
                // The parsed result is discarded. Only an exception from reading or parsing marks
                // the file as unreadable.
                var txt = File.ReadAllText(path);
                // 必须能被反序列化——这才是跨版本不丢的验证
                JsonSerializer.Deserialize<ZalladorSettings>(txt);
            }
        }
        catch (Exception ex)
        {
            problems.Add("磁盘设置文件无法解析：" + ex.Message);
        }

        return problems.Count == 0
            ? (true, $"设置可序列化且往返一致（{json.Length} 字节），磁盘文件可解析")
            : (false, string.Join("；", problems));
    }

    /// <summary>
    /// Saves a test story, reads it back and saves it again to test duplicate detection. It then
    /// saves one story with a hostile title and one with an invalid id. The finally block deletes
    /// every id recorded in created.
    /// </summary>
    private static (bool, string) Case09()
    {
        var store = ZalladorStoryStore.Instance;
        var problems = new List<string>();
        // Ids are added to created before their Save, so cleanup still runs if that save fails or
        // the case returns early.
        var created = new List<string>();
        try
        {
            const string marker = "selftest-roundtrip";
            const string bodyText = "这是一段用于自检的正文。包含中文与 English words 混排。";
            var story = new HarvestedStory
            {
                StoryId = marker,
                Title = "自检故事",
                Body = bodyText,
                WordCount = HarvestedStory.CountWords(bodyText),
                Lat = 34.2585, Lng = 108.9542, Place = "长安 · 大明宫",
                Era = "唐 · 公元630",
                Channel = HarvestChannel.LocalSeed,
                HarvestedAtUtc = DateTimeOffset.UtcNow,
                Checksum = HarvestedStory.ComputeChecksum(bodyText),
            };
            created.Add(marker);

            // If the first save fails, the case returns immediately; the finally block still
            // deletes the marker.
            var first = store.Save(story, "selftest");
            if (!first.Ok) return (false, "落地失败：" + first.Message);

            var loaded = store.Get(marker);
            if (loaded is null)
            {
                problems.Add("落地后索引中找不到");
            }
            else
            {
                if (loaded.Title != story.Title) problems.Add("title 往返不一致");
                if (loaded.Checksum != story.Checksum) problems.Add("checksum 往返不一致");
                // Lat is nullable. GetValueOrDefault turns null into 0, which is far more than
                // 1e-9 from 34.2585, so a lost latitude is reported.
                if (Math.Abs(loaded.Lat.GetValueOrDefault() - 34.2585) > 1e-9) problems.Add("lat 往返不一致");
                if (!loaded.HasCoordinate) problems.Add("HasCoordinate 判定错误");
            }

            // 同内容二次落地必须识别为重复（幂等）
            var second = store.Save(story, "selftest");
            // Saving the identical story again must succeed and set WasDuplicate. Either a failure
            // or a fresh write counts as a problem.
            if (!second.Ok || !second.WasDuplicate) problems.Add("同内容二次落地未被识别为重复");

            // 恶意标题不得影响落点（铁律三：路径只来自受控枚举，front-matter 只进文件内容）
            const string evilMarker = "selftest-evil";
            // The title is 300 repetitions of one character followed by parent-directory steps and
            // a colon suffix, to see whether any part of the title reaches the storage path.
            var evilTitle = new string('长', 300) + "..\\..\\autorun.inf:stream";
            // The with expression copies the record but changes the id, title, body and checksum,
            // so this save is not a duplicate of the first story.
            var evil = story with { StoryId = evilMarker, Title = evilTitle, Body = "恶意标题测试",
                                    Checksum = HarvestedStory.ComputeChecksum("恶意标题测试") };
            created.Add(evilMarker);
            var r3 = store.Save(evil, "selftest");
            if (!r3.Ok)
            {
                problems.Add("恶意标题导致整体落地失败（应正常落地）：" + r3.Message);
            }
            else
            {
                // StoryDir is computed from the id alone. GetFullPath resolves any ".." parts, so
                // the prefix test against the items root compares real locations.
                var dir = Path.GetFullPath(ZalladorConstants.StoryDir(evilMarker));
                var root = Path.GetFullPath(ZalladorConstants.StoryItemsDir);
                if (!dir.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    problems.Add("恶意标题使落点越出库根");
                // The directory must exist after the save. Its last segment, after trimming a
                // trailing separator, must equal the id exactly, which shows the name did not come
                // from the title.
                if (!Directory.Exists(dir))
                    problems.Add("恶意标题下目录未创建");
                else if (Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar)) != evilMarker)
                    problems.Add("目录名不等于 storyId（可能取自标题）");
            }

            // 非法 storyId 必须被拒（路径防线是第二道，第一道是 id 本身）
            var bad = story with { StoryId = "../../escape", Body = "x",
                                   Checksum = HarvestedStory.ComputeChecksum("x") };
            // This id is not added to created; the case only expects Save to refuse it.
            if (store.Save(bad, "selftest").Ok) problems.Add("非法 storyId 未被拒绝");

            return problems.Count == 0
                ? (true, "字段往返一致、幂等生效；恶意标题与非法 id 均未越界")
                : (false, string.Join("；", problems));
        }
        finally
        {
            // Delete is called for each recorded id whether or not that id was actually stored.
            foreach (var id in created) store.Delete(id, "selftest");
        }
    }

    /// <summary>
    /// Records the geo index counters, rebuilds the index from every stored story and expects the
    /// same counters afterwards. The indexed count plus the unlocated count must also equal the
    /// store's count.
    /// </summary>
    private static (bool, string) Case10()
    {
        var idx = ZalladorGeoIndex.Instance;
        var store = ZalladorStoryStore.Instance;

        // The snapshots are taken before the rebuild, so any drift between the live index and a
        // fresh build shows as a changed number, for example 12 cells before and 11 after.
        var cells0 = idx.CellCount;
        var indexed0 = idx.IndexedCount;
        var unlocated0 = idx.UnlocatedCount;

        // 空态必须可查询且给出明确原因（Design §6.3 业务意图）
        idx.RebuildFrom(store.All, "selftest");

        var problems = new List<string>();
        if (idx.CellCount != cells0) problems.Add($"重建后桶数不一致（{cells0} → {idx.CellCount}）");
        if (idx.IndexedCount != indexed0) problems.Add($"重建后已定位数不一致（{indexed0} → {idx.IndexedCount}）");
        if (idx.UnlocatedCount != unlocated0) problems.Add($"重建后未定位数不一致（{unlocated0} → {idx.UnlocatedCount}）");

        // 总数守恒：线性索引 = 有坐标 + 无坐标
        if (idx.IndexedCount + idx.UnlocatedCount != store.Count)
            problems.Add($"空间索引条目数 {idx.IndexedCount + idx.UnlocatedCount} ≠ 线性索引 {store.Count}");

        // The success text reports the counters after the rebuild, which equal the earlier ones
        // when the case passes.
        return problems.Count == 0
            ? (true, $"重建结果一致（{idx.CellCount} 格 / {idx.IndexedCount} 篇 / 未定位 {idx.UnlocatedCount}）")
            : (false, string.Join("；", problems));
    }

    // ---------------- T-11：空间查询正确性（丝路真实坐标）----------------
    // 坐标同步自后端 chronos-store.js。设计纪要 T-11 验收点 2。
    private static (bool, string) Case11()
    {
        // Checks the great-circle distance first, then the bucket key, then a 50 km Nearby query
        // over three seeded stories.
        var idx = ZalladorGeoIndex.Instance;
        var problems = new List<string>();

        // ① 真实距离（大圆）——先验证半正矢公式本身，因为下面所有结果都依赖它
        //    大明宫(34.2585,108.9542) → 西市(34.2462,108.9417)，约 1.8 km
        var d1 = ZalladorGeoIndex.HaversineKm(34.2585, 108.9542, 34.2462, 108.9417);
        // Accepts 1.0 to 3.0 km for a pair about 1.8 km apart. A 0.0123° latitude gap is about
        // 1.37 km, and a 0.0125° longitude gap at about 34° latitude is about 1.15 km, giving
        // roughly 1.79 km.
        if (d1 < 1.0 || d1 > 3.0) problems.Add($"大明宫↔西市 实测 {d1:F2}km（应约 1.8km）");
        // 大明宫 → 敦煌(40.1421,94.8042)，约 1400 km
        var d2 = ZalladorGeoIndex.HaversineKm(34.2585, 108.9542, 40.1421, 94.8042);
        // Accepts the band from 1300 to 1500 km around the expected 1400 km.
        if (d2 < 1300 || d2 > 1500) problems.Add($"大明宫↔敦煌 实测 {d2:F0}km（应约 1400km）");
        // 同点距离须精确为 0（验证 Atan2 参数次序与 a 值域）
        var same = ZalladorGeoIndex.HaversineKm(34.2585, 108.9542, 34.2585, 108.9542);
        // Identical points must give 0. NaN and any value above 1e-6 are reported separately.
        if (double.IsNaN(same)) problems.Add("同点距离返回 NaN（Asin 未夹紧）");
        else if (same > 1e-6) problems.Add($"同点距离非零：{same}");

        // ② 桶键公式（保持不变量：与宿主逻辑对称）
        var k1 = ZalladorGeoIndex.CellKey(-34.5, -70.5);
        // Expects floor semantics: Math.Floor(-34.5) = -35 and Math.Floor(-70.5) = -71, giving
        // "-35_-71". Truncation toward zero would give -34 and -70 instead.
        if (k1 != "-35_-71") problems.Add($"负坐标桶键错误：{k1}（应为 -35_-71，说明用了强制转换而非 Math.Floor）");
        var k2 = ZalladorGeoIndex.CellKey(34.5, 108.5);
        // For positive input, floor and truncation agree: 34.5 gives 34 and 108.5 gives 108.
        if (k2 != "34_108") problems.Add($"正坐标桶键错误：{k2}（应为 34_108）");

        // ③ 50km 查询命中（构造真实丝路点集）
        var seed = new[] { ("selftest-daminggong", "大明宫万国来朝", 34.2585, 108.9542),
                           ("selftest-xishi",      "大唐西市",       34.2462, 108.9417),
                           ("selftest-dunhuang",   "敦煌都护府",     40.1421,  94.8042) };
        var store = ZalladorStoryStore.Instance;
        try
        {
            // Seeding happens inside the try, so the finally block removes all three ids even if a
            // save or the query throws.
            foreach (var (id, title, lat, lng) in seed) Seed(store, id, title, lat, lng);
            // The query is centred on the first seed with a 50 km radius. The second seed, about
            // 1.8 km away, must appear and the third, about 1400 km away, must not.
            var hits = idx.Nearby(34.2585, 108.9542, 50.0, 10);
            // Ids are matched case-insensitively. Only the first two hits are compared to confirm
            // ascending DistanceKm.
            var hitIds = hits.Select(h => h.StoryId).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!hitIds.Contains(seed[0].Item1)) problems.Add("50km 查询未命中大明宫（自身）");
            if (!hitIds.Contains(seed[1].Item1)) problems.Add("50km 查询未命中大唐西市（1.8km）");
            if (hitIds.Contains(seed[2].Item1)) problems.Add("50km 查询错误命中敦煌（1400km）");
            // 距离字段须按升序（列表有意义）
            if (hits.Count >= 2 && hits[0].DistanceKm > hits[1].DistanceKm)
                problems.Add("结果未按距离升序排列");
        }
        finally
        {
            // Each seeded id is deleted, including any that failed to save.
            foreach (var (id, _, _, _) in seed) store.Delete(id, "selftest");
        }

        // The measured distances are repeated in the success text with two and zero decimals.
        return problems.Count == 0
            ? (true, $"距离与桶键正确（大明宫↔西市 {d1:F2}km · ↔敦煌 {d2:F0}km），50km 查询命中符合预期")
            : (false, string.Join("；", problems));
    }

    // ---------------- T-12：边界坐标（极点 / 反子午线）----------------
    // 设计纪要 T-12 验收点 4：划词轨迹的线上工具明确依赖"纬度极点与反子午线折返
    // 边界"。本地自管米粒层同样必须覆盖，否则极点处 ring 展开会查出错误桶集合。
    private static (bool, string) Case12()
    {
        // Seeds both poles and two points on either side of the 180° meridian, queries each with a
        // 100 km radius and times the north-pole query. It then checks that invalid coordinates
        // are rejected.
        var idx = ZalladorGeoIndex.Instance;
        var store = ZalladorStoryStore.Instance;
        var problems = new List<string>();

        // All four ids are deleted in finally, whether or not seeding succeeded.
        var ids = new[] { "selftest-np", "selftest-sp", "selftest-dateline-e", "selftest-dateline-w" };
        try
        {
            Seed(store, ids[0], "北极点",   90.0,   0.0);
            Seed(store, ids[1], "南极点",  -90.0,   0.0);
            Seed(store, ids[2], "东侧",     0.0, 179.9);
            Seed(store, ids[3], "西侧",     0.0,-179.9);

            // 极点：若 ring 未 clamp，latStart<0 会把 Math.Floor 算到 -1 号桶，
            // 从而枚举出无效桶集合——这里既测"能命中"也测"耗时不爆炸"
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Only the north-pole query is timed. More than 3000 ms is reported separately from a
            // missed hit.
            var np = idx.Nearby(90.0, 0.0, 100.0, 10);
            sw.Stop();
            if (sw.ElapsedMilliseconds > 3000) problems.Add($"极点查询耗时 {sw.ElapsedMilliseconds}ms（疑似 ring 未 clamp）");
            if (!np.Any(h => h.StoryId.Equals(ids[0], StringComparison.OrdinalIgnoreCase)))
                problems.Add("北极点查询未命中自身");

            // The south pole is checked for a hit only, not for time.
            var sp = idx.Nearby(-90.0, 0.0, 100.0, 10);
            if (!sp.Any(h => h.StoryId.Equals(ids[1], StringComparison.OrdinalIgnoreCase)))
                problems.Add("南极点查询未命中自身");

            // 反子午线：179.9° 与 -179.9° 实际相距约 22 km
            var dl = ZalladorGeoIndex.HaversineKm(0.0, 179.9, 0.0, -179.9);
            // At the equator, 179.9° and -179.9° are 0.2° apart across the meridian, about 0.2 ×
            // 111.2 ≈ 22.2 km. Any result above 30 km is reported.
            if (dl > 30) problems.Add($"反子午线两点距离计算错误：{dl:F1}km（应约 22km）");

            // Each side must find the other across the meridian within 100 km, even though their
            // longitudes differ by 359.8 in plain subtraction.
            var ew = idx.Nearby(0.0, 179.9, 100.0, 10);
            if (!ew.Any(h => h.StoryId.Equals(ids[3], StringComparison.OrdinalIgnoreCase)))
                problems.Add("东侧查询未命中西侧（经度回绕失效）");
            var we = idx.Nearby(0.0, -179.9, 100.0, 10);
            if (!we.Any(h => h.StoryId.Equals(ids[2], StringComparison.OrdinalIgnoreCase)))
                problems.Add("西侧查询未命中东侧（经度回绕失效）");

            // 非法坐标必须拒绝：边界与非法值都要挡
            if (ZalladorGeoIndex.IsValidCoordinate(double.NaN, 0.0)) problems.Add("NaN 纬度未被拒绝");
            // Checks NaN latitude and one value just past each range: latitude 91 and longitude
            // 181.
            if (ZalladorGeoIndex.IsValidCoordinate(91.0, 0.0)) problems.Add("纬度 91 未被拒绝");
            if (ZalladorGeoIndex.IsValidCoordinate(0.0, 181.0)) problems.Add("经度 181 未被拒绝");

            // The success text includes the measured north-pole time and the meridian distance.
            return problems.Count == 0
                ? (true, $"极点查询 {sw.ElapsedMilliseconds}ms 正常，反子午线互查成功（{dl:F1}km），非法坐标已挡")
                : (false, string.Join("；", problems));
        }
        finally
        {
            foreach (var id in ids) store.Delete(id, "selftest");
        }
    }

    // ---------------- T-13：上游载荷解析 ----------------
    // 形状来自真实上游 pulse/feed.js 与 edge/brewer/brew.js。
    // 目的不是覆盖所有可能，而是证明真实形状最终都能得到可用故事。
    private static (bool, string) Case13()
    {
        // Head shortens a string to its first 12 characters so failure messages stay short.
        string Head(string s) => s.Length <= 12 ? s : s[..12];
        var problems = new List<string>();

        // ① pulse 真实形状：id/title 平铺，coord 是独立对象
        var pulseShape = Bridge.ZalladorHarvestBridge.ParseForSelfTest("""
            { "data": {
                "id": "b1e2c3d4-0000-4444-8888-aaaabbbbcccc",
                "title": "大明宫万国来朝",
                "audioUrl": null,
                "language": "zh",
                "style": "poetic",
                "type": "bsl1",
                "coord": { "lat": 34.2585, "lng": 108.9542, "label": "长安 · 大明宫" },
                "createdAt": "2026-09-01T10:00:00Z",
                "completedAt": "2026-09-01T10:02:00Z",
                "durationSecs": null,
                "excerpt": "三十六国使节，跪在含元殿前。",
                "unknownFutureField": "应被丢弃"
            } }
            """, "fallback-a");
        // A null result means the flat pulse shape was not recognised. Otherwise the title, coord
        // lat, lng and label, the language and HasCoordinate are compared; the extra unknown field
        // is present but not checked.
        if (pulseShape is null) problems.Add("pulse 形状解析返回 null");
        else
        {
            if (pulseShape.Title != "大明宫万国来朝") problems.Add("pulse: title 未取到");
            if (Math.Abs(pulseShape.Lat.GetValueOrDefault() - 34.2585) > 1e-9) problems.Add("pulse: coord.lat 未取到");
            if (Math.Abs(pulseShape.Lng.GetValueOrDefault() - 108.9542) > 1e-9) problems.Add("pulse: coord.lng 未取到");
            if (pulseShape.Place != "长安 · 大明宫") problems.Add("pulse: coord.label 未取到");
            if (pulseShape.Language != "zh") problems.Add("pulse: language 未取到");
            if (!pulseShape.HasCoordinate) problems.Add("pulse: HasCoordinate 判定错误");
        }

        // ② brew 真实形状：嵌套 + 分段乱序 + resolved_* 优先于 target_*
        var brewShape = Bridge.ZalladorHarvestBridge.ParseForSelfTest("""
            { "data": {
                "id": "c9999999-1111-2222-3333-444444444444",
                "brewer_note": "玉门关",
                "lang": "zh",
                "audience_style": "lullaby",
                "story_type": "bsl1",
                "target_lat": 40.0, "target_lon": 93.0,
                "resolved_lat": 40.3460, "resolved_lon": 93.8586,
                "resolved_place_name": "玉门关",
                "preferred_circle": "ea",
                "brew_segments": [
                  { "segment_index": 2, "text_content": "第三段。" },
                  { "segment_index": 0, "text_content": "第一段。" },
                  { "segment_index": 1, "text_content": "第二段。" }
                ]
            } }
            """, "fallback-b");
        if (brewShape is null) problems.Add("brew 形状解析返回 null");
        else
        {
            // brew provides both target_lat 40.0 and resolved_lat 40.3460; the resolved value must
            // win.
            if (Math.Abs(brewShape.Lat.GetValueOrDefault() - 40.3460) > 1e-9)
                problems.Add($"brew: 未优先取 resolved_lat（实得 {brewShape.Lat}）");
            if (brewShape.Place != "玉门关") problems.Add("brew: resolved_place_name 未取到");
            if (brewShape.CulturalCircle != "ea") problems.Add("brew: preferred_circle 未取到");
            // Segments arrive in index order 2, 0, 1. After sorting by segment_index, the body
            // must begin with the index-0 text and still contain the index-2 text.
            if (!brewShape.Body.StartsWith("第一段。", StringComparison.Ordinal))
                problems.Add($"brew: 分段未按 segment_index 排序（正文起始「{Head(brewShape.Body)}」）");
            if (!brewShape.Body.Contains("第三段。", StringComparison.Ordinal))
                problems.Add("brew: 分段拼接缺失内容");
        }

        // ③ 越界载荷走硬闸门：子段坐标/长度随上游，不是本地可信源（Design §6.2）
        var evil = Bridge.ZalladorHarvestBridge.ParseForSelfTest("""
            { "data": {
                "id": "evil-1",
                "title": "TITLE_MARKER",
                "body": "正文",
                "lat": 999, "lng": -999
            } }
            """.Replace("TITLE_MARKER", new string('题', 700)), "fallback-c");
        // The title is 700 repetitions of one character, substituted for TITLE_MARKER after the
        // raw literal is built. A null result fails, because this input should still produce a
        // story.
        if (evil is null) problems.Add("越界载荷解析返回 null（应降级而非拒绝）");
        else
        {
            // A title longer than 200 characters fails the case. Lat 999 and lng -999 must leave
            // the story without a coordinate.
            if (evil.Title.Length > 200)
                problems.Add($"超长标题未截断（{evil.Title.Length} > 200）");
            if (evil.HasCoordinate)
                problems.Add("越界坐标 (999,-999) 未被降级为未定位");
        }

        // All three payloads are checked before the detail is built, so one message can report
        // problems from several shapes.
        return problems.Count == 0
            ? (true, "pulse / brew 两种真实形状解析正确；分段按序拼接；超长与越界已按闸门处理")
            : (false, string.Join("；", problems));
    }

    // ---------------- T-14：插件隔离（源码会静默回归的部分）----------------
    private static (bool, string) Case14()
    {
        // Checks four static isolation rules. The hotkey must not be in the known-occupied list,
        // and the hotkey id must not be in a fixed list. The data and WebView2 folders must not
        // overlap sibling plugin folders. No type in this plugin's namespaces may declare a field
        // of a listed audio type.
        var problems = new List<string>();

        // ① 热键不得与宿主通道及兄弟插件冲突（注册会得 Win32 1409，
        //    功能直接不可用而宿主不报错）
        var hk = "Ctrl+Alt+O";
        // The hotkey text is compared case-insensitively against the occupied list.
        if (ZalladorConstants.KnownOccupiedHotkeys.Contains(hk, StringComparer.OrdinalIgnoreCase))
            problems.Add($"热键 {hk} 与宿主/兄弟插件冲突（注册必失败，Win32 1409）");

        // 热键 ID 不得与已占用的 ID 重复
        const int hotkeyId = 0x1012;
        var occupiedIds = new[] { 0x1001, 0x1002, 0x1003, 0x1004, 0x1005, 0x1006, 0x1007, 0x1008,
                                  0x1009, 0x100A, 0x100B, 0x100C, 0x100D, 0x1010, 0x1011 };
        if (occupiedIds.Contains(hotkeyId))
            problems.Add($"热键 ID 0x{hotkeyId:X} 已被占用");

        // ②③ 数据与 WebView2 目录不得侵入兄弟插件目录
        var self = Path.GetFullPath(ZalladorConstants.PluginDataRoot).TrimEnd(Path.DirectorySeparatorChar);
        foreach (var other in new[] { "cubit-bar", "yunjie-studio" })
        {
            // Each sibling path is built as a peer of self under the same parent, e.g. X\A gives
            // X\cubit-bar. Trailing separators are trimmed so the equality and prefix tests
            // compare whole folder names.
            var o = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self)!, other)).TrimEnd(Path.DirectorySeparatorChar);
            // A separator is appended before StartsWith, so a sibling named cubit-bar does not
            // match a folder named cubit-bar2.
            if (self.Equals(o, StringComparison.OrdinalIgnoreCase))
                problems.Add($"数据目录与 {other} 相同");
            else if (self.StartsWith(o + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                problems.Add($"数据目录位于 {other} 之内（应为兄弟关系）");
        }

        var wv2 = Path.GetFullPath(ZalladorConstants.WebView2DataDir);
        // The WebView2 folder must lie strictly below self, with a separator after it, so self
        // itself does not qualify.
        if (!wv2.StartsWith(self + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            problems.Add("WebView2 用户数据目录不在本插件数据根之下（会与其他插件串会话）");

        // ④ 音频隔离：禁止引用进程级播放类型。
        //    检查范围限定本插件命名空间，因宿主自身可能合法引用。
        var ownAssembly = typeof(ZalladorSelfTest).Assembly;
        var banned = new[] { "System.Windows.Media.MediaPlayer", "System.Media.SoundPlayer",
                             "NAudio", "System.Windows.Controls.MediaElement" };
        // GetTypes lists every type in this assembly, filtered by namespace prefix. Only declared
        // field types are compared, across public, non-public, instance and static fields.
        var zalladorTypes = ownAssembly.GetTypes()
            .Where(t => t.Namespace?.StartsWith("BRINOTRO.TrayTool.Plugins.Zallador", StringComparison.Ordinal) == true);
        foreach (var name in banned)
        {
            // Matching is by substring of the field type's full name. "NAudio" therefore matches
            // any type in that namespace, and a generic field whose type arguments name a listed
            // type also matches.
            if (zalladorTypes.SelectMany(t => t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static)
                                            .Select(f => f.FieldType.FullName ?? ""))
                          .Any(tn => tn.Contains(name, StringComparison.Ordinal)))
                problems.Add($"检测到进程级音频类型 {name}（应只经 WebView2 播放）");
        }

        // The hotkey and its id in hex appear in the success text.
        return problems.Count == 0
            ? (true, $"热键 {hk}(0x{hotkeyId:X}) 无冲突；数据目录与 wv2 均独立；无进程级音频引用")
            : (false, string.Join("；", problems));
    }

    // ---------------- T-15：播放器相位与幂等（T-03/T-07 语义）----------------
    // 无播放器窗口时必须"可读且自洽"：宿主不应为状态查询而强启窗口，
    // 且 stop/pause 须幂等（Agent 反复调用不可错）。
    private static (bool, string) Case15()
    {
        // Reads the snapshot without opening a player window and checks its value ranges. It then
        // calls stop twice and pause once, expecting ok results with the later calls marked Noop.
        // Play is tested only when no remote channel exists.
        var ps = ZalladorPlayerState.Instance;
        var problems = new List<string>();

        var snap = ps.Snapshot;
        if (snap is null) return (false, "Snapshot 返回 null");
        // Volume and Progress must lie in 0..1 inclusive; PositionMs only has to be non-negative.
        if (snap.Volume is < 0 or > 1) problems.Add($"音量越界：{snap.Volume}");
        if (snap.PositionMs < 0) problems.Add("位置为负");
        if (snap.Progress is < 0 or > 1) problems.Add($"进度越界：{snap.Progress}");

        // 空操作必须幂等且标记 noop（非播放态 stop = 安静态，验收点 3）
        var r1 = ps.StopAsync("selftest").GetAwaiter().GetResult();
        // The first stop may or may not change anything depending on prior state, so only Ok and
        // the resulting Stopped phase are checked.
        if (!r1.Ok) problems.Add("stop 返回失败：" + r1.Message);
        if (ps.Snapshot.Phase != PlayerPhase.Stopped)
            problems.Add($"stop 后相位为 {ps.Snapshot.Phase}（应为 Stopped）");

        // The player is Stopped after the first stop, so the second stop must be flagged Noop.
        var r2 = ps.StopAsync("selftest").GetAwaiter().GetResult();
        if (!r2.Ok) problems.Add("二次 stop 返回失败（应幂等）");
        if (!r2.Noop) problems.Add("二次 stop 未标记 noop（Agent 会误判为发生了变化）");

        // Pause after stop is also a non-playing call and must be ok and Noop.
        var r3 = ps.PauseAsync("selftest").GetAwaiter().GetResult();
        if (!r3.Ok) problems.Add("非播放态 pause 返回失败（应幂等 ok）");
        if (!r3.Noop) problems.Add("非播放态 pause 未标记 noop");

        // 无遥控通道时 play 必须返回可行动提示而非单纯 false
        if (!ps.IsRemoteAvailable)
        {
            // The async calls are blocked on with GetAwaiter().GetResult(), so a failure reaches
            // Run as the original exception rather than an AggregateException. A failure message
            // must contain one of the two substrings tested below.
            var r4 = ps.PlayAsync(new PlayRequest { CorrelationId = "selftest" }, default).GetAwaiter().GetResult();
            if (r4.Ok) problems.Add("无遥控通道时 play 竟返回成功");
            else if (!r4.Message.Contains("窗口", StringComparison.Ordinal)
                  && !r4.Message.Contains("未就绪", StringComparison.Ordinal))
                problems.Add("无通道失败信息不可行动：「" + r4.Message + "」");
        }

        // ToStatusLine 对各相位都必须产出非空行、不抛异常（Design §8.2-3）
        try
        {
            // Every PlayerPhase value is rendered with the same title, position and duration; an
            // empty line for any phase is reported.
            foreach (PlayerPhase ph in Enum.GetValues<PlayerPhase>())
            {
                var s = new ZalladorPlayerSnapshot { Phase = ph, Title = "测试", PositionMs = 65000, DurationMs = 214000 };
                if (string.IsNullOrEmpty(s.ToStatusLine())) problems.Add($"相位 {ph} 的状态行为空");
            }
            var line = new ZalladorPlayerSnapshot { Phase = PlayerPhase.Playing, Title = "T", PositionMs = 65000, DurationMs = 214000 };
            // 65000 ms is 65 s, which must show as 01:05; the 214000 ms duration would be 03:34.
            if (!line.ToStatusLine().Contains("01:05", StringComparison.Ordinal))
                problems.Add("时长格式化错误：" + line.ToStatusLine());
        }
        catch (Exception ex) { problems.Add("状态行渲染抛异常：" + ex.Message); }

        // A throw during rendering is caught here and added as a problem rather than failing
        // through Run.
        return problems.Count == 0
            ? (true, "快照恒可读；stop/pause 幂等且标记 noop；无通道时提示可行动；各相位渲染正常")
            : (false, string.Join("；", problems));
    }

    // ---------------- T-16：参数体系双轨合流（OPS / zallador-prefs）----------------
    // 交付物「templates + zallador-prefs 合流 · 4 场景内置模板 · 值域全校验 · 单测核心」。
    private static (bool, string) Case16()
    {
        // Validates the built-in templates against ZalladorParamSpec, then drives
        // ZalladorPrefResolver with crafted inputs. Every input sets UseUserDefaults = false, so
        // stored user preferences do not affect the results.
        var problems = new List<string>();

        // ① 内置模板自身合规（值域校验的正反例，不写死数量）
        foreach (var t in ZalladorTemplateStore.BuiltIn)
        {
            // UsageScenario is always validated; NarrativeStyle and ContentDuration only when set.
            // A null ContentTypes list is treated as empty. After this loop, every scenario id in
            // the spec must have a template with the same id.
            if (!ZalladorParamSpec.IsValid(ZalladorParamSpec.UsageScenario, t.Prefs.UsageScenario))
                problems.Add($"模板 {t.Id} 的 usage_scenario「{t.Prefs.UsageScenario}」不在 OPS 值域");
            if (!string.IsNullOrEmpty(t.Prefs.NarrativeStyle)
                && !ZalladorParamSpec.IsValid(ZalladorParamSpec.NarrativeStyle, t.Prefs.NarrativeStyle))
                problems.Add($"模板 {t.Id} 的 narrative_style 越界");
            if (!string.IsNullOrEmpty(t.Prefs.ContentDuration)
                && !ZalladorParamSpec.IsValid(ZalladorParamSpec.ContentDuration, t.Prefs.ContentDuration))
                problems.Add($"模板 {t.Id} 的 content_duration 越界");
            foreach (var type in t.Prefs.ContentTypes ?? new List<string>())
                if (!ZalladorParamSpec.IsValid(ZalladorParamSpec.ContentTypeId, type))
                    problems.Add($"模板 {t.Id} 的题材「{type}」越界");
        }

        // ② 四个原型模板齐备（walking 不可缺，否则「场景 = 走了走」不成立）
        foreach (var id in ZalladorParamSpec.UsageScenario)
            if (!ZalladorTemplateStore.BuiltIn.Any(t => t.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                problems.Add($"缺少场景「{id}」的内置模板");

        // ③ 优先级 显式 > 模板：sleep = whisper + 短故事
        //    （枚举对齐后 BuiltIn 第 0 位未必是 sleep，按 Id 取，不靠下标）
        var sleep = ZalladorTemplateStore.BuiltIn.FirstOrDefault(t => t.Id.Equals("sleep", StringComparison.OrdinalIgnoreCase));
        // The sleep template is looked up by id. If it is missing, the case ends early, because
        // the later checks all resolve against it.
        if (sleep is null)
        {
            problems.Add("找不到 sleep 内置模板");
            return (false, string.Join("；", problems));
        }
        // With the template alone, sleep must yield whisper style and short duration.
        var fromTpl = ZalladorPrefResolver.Resolve(new PrefResolveInput { TemplateId = sleep.Id, UseUserDefaults = false });
        if (fromTpl.Prefs.NarrativeStyle != "whisper")
            problems.Add($"模板 {sleep.Id} 未生效（style={fromTpl.Prefs.NarrativeStyle}，应 whisper）");
        if (fromTpl.Prefs.ContentDuration != "short")
            problems.Add($"模板 {sleep.Id} 的时长未生效（{fromTpl.Prefs.ContentDuration}，应 short）");

        // ④ 显式优先（命令行 > 模板），且只覆盖显式给出的维度
        var overridden = ZalladorPrefResolver.Resolve(new PrefResolveInput
        {
            TemplateId = sleep.Id, NarrativeStyle = "academic", UseUserDefaults = false,
        });
        // Only the style is given explicitly. The duration must still come from the template, and
        // Origins must record the CLI source under the style's display label.
        if (overridden.Prefs.NarrativeStyle != "academic")
            problems.Add($"显式参数未覆盖模板（style={overridden.Prefs.NarrativeStyle}，应 academic）");
        if (overridden.Prefs.ContentDuration != "short")
            problems.Add("显式覆盖某一维时，模板的其余维度应保留");
        if (!overridden.Origins.TryGetValue("叙事风格", out var src) || src != ZalladorParamSpec.SourceCli)
            problems.Add($"溯源错误：叙事风格来源应为「{ZalladorParamSpec.SourceCli}」，实得「{src}」");

        // ⑤ 非法显式值不进内存配置、回落到模板值并产生告警
        var invalid = ZalladorPrefResolver.Resolve(new PrefResolveInput
        {
            TemplateId = sleep.Id, NarrativeStyle = "不存在的风格", UseUserDefaults = false,
        });
        // An out-of-range explicit style must fall back to the template's whisper and add at least
        // one warning.
        if (invalid.Prefs.NarrativeStyle != "whisper")
            problems.Add("非法显式值未回落到模板值");
        if (invalid.Warnings.Count == 0)
            problems.Add("非法显式值未产生告警（用户不会知道自己拼错了）");

        // ⑥ 互斥处理：题材与屏蔽冲突 → 屏蔽为准
        var conflict = ZalladorPrefResolver.Resolve(new PrefResolveInput
        {
            ContentTypes = new List<string> { ZalladorConstants.ContentTypeIdMyth, ZalladorConstants.ContentTypeIdHistory },
            BlockedTypes = new List<string> { ZalladorConstants.ContentTypeIdHistory },
            UseUserDefaults = false,
        });
        // Myth and history are requested and history is blocked. History must be gone and myth
        // kept; a null list fails the myth check.
        if (conflict.Prefs.ContentTypes?.Contains(ZalladorConstants.ContentTypeIdHistory, StringComparer.OrdinalIgnoreCase) == true)
            problems.Add("题材与屏蔽冲突时未以屏蔽为准");
        if (conflict.Prefs.ContentTypes?.Contains(ZalladorConstants.ContentTypeIdMyth, StringComparer.OrdinalIgnoreCase) != true)
            problems.Add("互斥处理误删了不冲突的题材");

        // ⑦ 数量上限 5
        var many = new PrefResolveInput
        {
            ContentTypes = ZalladorParamSpec.ContentTypeId.ToList(),
            UseUserDefaults = false,
        };
        // Requests every content type id in the spec. The result must not exceed MaxContentTypes,
        // and a null list counts as zero.
        var manyR = ZalladorPrefResolver.Resolve(many);
        if ((manyR.Prefs.ContentTypes?.Count ?? 0) > ZalladorConstants.MaxContentTypes)
            problems.Add($"题材未截断到上限 {ZalladorConstants.MaxContentTypes}");

        // ⑧ 缺项回落到规范默认值
        var empty = ZalladorPrefResolver.Resolve(new PrefResolveInput { UseUserDefaults = false });
        // With no template and no explicit values, scenario, language and style must all be filled
        // from defaults.
        if (string.IsNullOrEmpty(empty.Prefs.UsageScenario)
            || string.IsNullOrEmpty(empty.Prefs.Language)
            || string.IsNullOrEmpty(empty.Prefs.NarrativeStyle))
            problems.Add("零输入时未回落到 OPS 默认值");

        // ⑨ L2 映射图：narrative_style 不得当作 contentType
        var preview = ZalladorPrefResolver.ToGenerationPreview(fromTpl.Prefs);
        // The preview built from the sleep result must contain StyleLullaby, and no line may
        // contain both the content-type hint and the myth id.
        if (!preview.Any(l => l.Contains(ZalladorConstants.StyleLullaby, StringComparison.Ordinal)))
            problems.Add("L2 预览未按 MAP-1 把 whisper 翻译为 lullaby");
        if (preview.Any(l => l.Contains(ZalladorConstants.ContentTypeHint, StringComparison.OrdinalIgnoreCase)
                          && l.Contains(ZalladorConstants.ContentTypeIdMyth, StringComparison.OrdinalIgnoreCase)))
            problems.Add("题材被错误映射到 contentType（应经 promptAppend 注入）");

        // The template count in the success text is read from BuiltIn, not fixed.
        return problems.Count == 0
            ? (true, $"内置模板 {ZalladorTemplateStore.BuiltIn.Count} 档齐备且值域合规；" +
                     "优先级 显式>like>模板>默认 正确；互斥/上限/回落/L2 映射均符合 OPS")
            : (false, string.Join("；", problems));
    }

    // ---------------- T-17：窗口几何收敛----------------
    // 用户在 2560×1392 工作区内拖窗遇到「抓不住 / 回弹」。实证
    // (517, 742, 1440, 940) → (517, 452)，铁律一：对比可观测谓词，不绑定 UIA 标识。
    private static (bool, string) Case17()
    {
        // Uses a fixed work area and TryFitForSelfTest, which returns a fitted left and top, or
        // false when the window cannot fit.
        var problems = new List<string>();
        // The 1440×940 window at (517, 742) overflows the bottom by 742 + 940 − 1392 = 290 px, so
        // the expected top is 1392 − 940 = 452 with left unchanged at 517. At left 2000 it
        // overflows the right by 2000 + 1440 − 2560 = 880. At 4000×3000 it exceeds the area on
        // both axes, so false is expected.
        var wa = new System.Windows.Rect(0, 0, 2560, 1392);

        // ① 修复后不得仍有一个边超出工作区（这是「抓不住」的直接根因）
        if (!ZalladorAtlasWindow.TryFitForSelfTest(517, 742, 1440, 940, wa, out _, out var fitTop))
            problems.Add("1440×940 在 2560×1392 工作区内竟判定放不下");
        else if (fitTop + 940 > wa.Bottom + 0.5)
            problems.Add($"底部仍溢出：top={fitTop} + 940 = {fitTop + 940} > {wa.Bottom}");

        // ② 修复方向必须正确（向内收敛；不得把正常可见的标题栏藏在屏外）
        if (ZalladorAtlasWindow.TryFitForSelfTest(517, 742, 1440, 940, wa, out _, out var t2))
            if (Math.Abs(t2 - (1392 - 940)) > 0.5)
                problems.Add($"收敛结果不符预期：top={t2}（应为 {1392 - 940} = 1392-940）");

        // ③ 未溢出的一轴不得被改动（横向位置不受干扰）
        if (ZalladorAtlasWindow.TryFitForSelfTest(517, 742, 1440, 940, wa, out var l3, out _))
            if (Math.Abs(l3 - 517) > 0.5) problems.Add($"未溢出的横向位置不该被改动：left={l3}");

        // ④ 右/左溢出同样要收敛（正向移动也会溢出，只测负向不够）
        if (ZalladorAtlasWindow.TryFitForSelfTest(2000, 100, 1440, 940, wa, out var l4, out _))
            if (l4 + 1440 > wa.Right + 0.5)
                problems.Add($"右侧仍溢出：left={l4} + 1440 = {l4 + 1440} > {wa.Right}");

        // ⑤ 全部越过工作区时必须夹回，绝不留一个抓不到的窗口
        if (ZalladorAtlasWindow.TryFitForSelfTest(-800, -600, 1440, 940, wa, out var l5, out var t5))
        {
            // The fully negative case only requires both coordinates to be at or inside the left
            // and top edges, within 0.5 px.
            if (l5 < wa.Left - 0.5 || t5 < wa.Top - 0.5)
                problems.Add($"负坐标未夹回：({l5},{t5})");
        }
        else problems.Add("负坐标场景被判定放不下（应夹回而非放弃）");

        // ⑥ 工作区比窗口还小时必须能退化为放得下的几何（回落居中）
        if (ZalladorAtlasWindow.TryFitForSelfTest(0, 0, 4000, 3000, wa, out _, out _))
            problems.Add("超大尺寸未返回 false（应回落居中）");

        // ⑦ 合法位置不被改动（幂等纪律：用户没想动窗口就不该被挪）
        if (ZalladorAtlasWindow.TryFitForSelfTest(100, 100, 800, 600, wa, out var l7, out var t7))
        {
            // A window already inside the area, 800×600 at (100, 100), must come back unchanged
            // within 0.5 px.
            if (Math.Abs(l7 - 100) > 0.5 || Math.Abs(t7 - 100) > 0.5)
                problems.Add($"合法位置被误改：({l7},{t7})");
        }
        else problems.Add("合法位置被判定放不下");

        // Each fit call is independent, so a failure in one check does not stop the later checks.
        return problems.Count == 0
            ? (true, "越界位置正确收敛（含用户实测的 (517,742) → (517,452)）；" +
                     "合法位置不受干扰；超尺寸回落居中")
            : (false, string.Join("；", problems));
    }

    // ---------------- T-18：上游资源依赖可达（阻塞点自检补洞）----------------
    // 上游页面的 <script src>/<link> 依赖不会被改写，
    // 所有浏览器侧直连依赖端点都经导航守卫判决（Bridge/ZalladorNavigationGuard.cs）。
    // 只测白名单区段的自检从未测过任何页面依赖，依赖被拦会在自检中漏网
    // （铁律一反面：自检必须检能力面）。
    private static (bool, string) Case18()
    {
        // Decides every KnownDependencies URL, then three named regression URLs, then three URLs
        // that must stay denied.
        var reg = ZalladorEndpointRegistry.Instance;
        var problems = new List<string>();

        // ① 每条已知依赖都必须可达；逐条指出 被谁用/缺它会怎样，避免回归时只知道「它红了」
        int checked_ = 0;
        // checked_ counts only dependencies whose URL parses. An unparsable dependency URL is
        // reported as a problem, unlike the regression and deny lists below, which skip it.
        foreach (var dep in ZalladorEndpointRegistry.KnownDependencies)
        {
            if (!Uri.TryCreate(dep.Url, UriKind.Absolute, out var uri))
            {
                problems.Add($"{dep.UsedBy}: URL 无法解析（{dep.Url}）");
                continue;
            }
            checked_++;
            // The failure names the dependency's user and impact, and logs only the host through
            // SafeHost.
            if (reg.Decide(uri).Verdict != NavigationVerdict.Allow)
                problems.Add($"【{dep.UsedBy}】{ZalladorLogger.SafeHost(dep.Url)} 被拒 → {dep.Impact}");
        }

        // ② 点名回归：globe.gl 与 @babel/standalone 都不在旧白名单里
        //    —— 只测区段页面的自检对这整组页面功能无发言权
        var regression = new[]
        {
            ("https://unpkg.com/globe.gl@2.27.4/dist/globe.gl.min.js", "地球漫游不渲染"),
            ("https://unpkg.com/@babel/standalone@7.29.0/babel.min.js", "夜航播放器全黑"),
            ("https://cdn.fontshare.com/wf/AAA/BBB/CCC.woff2",         "主应用字体缺失"),
        };
        foreach (var (url, impact) in regression)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) continue;
            // Each regression URL must get Allow; Handoff counts as a failure too.
            if (reg.Decide(uri).Verdict != NavigationVerdict.Allow)
                problems.Add($"【回归】{url} 被拒 → {impact}");
        }

        // ③ 反例：加白名单绝不可放宽到外部主机或管理面
        //    —— 防止「修可达」顺手把铁律四/五打破
        var malicious = new[]
        {
            "https://evil.example.com/payload.js",
            "https://zallador.com/api/v1/admin/users",
            "https://raw.githubusercontent.com/attacker/x",
        };
        foreach (var url in malicious)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) continue;
            // Any verdict other than Deny, including Handoff, fails here.
            if (reg.Decide(uri).Verdict != NavigationVerdict.Deny)
                problems.Add($"【安全回归】{url} 竟被放行 —— 修复放松过头了");
        }

        // The success count covers only the known dependencies, not the regression and deny lists.
        return problems.Count == 0
            ? (true, $"{checked_} 项上游依赖全部可达（含 globe.gl / @babel/standalone / fontshare），" +
                     "且外部主机与管理面仍被拒绝")
            : (false, string.Join("；", problems));
    }

    // ---------------- T-19：睡眠音乐音源链路----------------
    // zallador-music/{Region}/{File} 三层叠落，任一层缺失即静音。
    //   L1 CDN    cdn.zallador.com，一旦启用 cdnHost 立刻静音
    //   L2 短链   dl.zallador.com/zallador-music/... 302 → L3 首跳
    //   L3 OSS    zallador-music-001.oss-cn-shanghai.aliyuncs.com（带鉴权 query，必须透传）
    // MP3 从不经 WebView，守卫的 WebResourceRequested 在此失明——只能靠 Decide。
    private static (bool, string) Case19()
    {
        // Requires Allow for one URL per music layer and for a signed storage URL, and checks the
        // guard's page-breaking classification for two requests. It also checks the autoplay
        // default and that the setting survives Clone, and requires three out-of-scope URLs not to
        // be allowed.
        var reg = ZalladorEndpointRegistry.Instance;
        var problems = new List<string>();

        // ① 三层各取一条 URL
        var layers = new (string layer, string url, string impact)[]
        {
            ("L1 CDN", "https://cdn.zallador.com/zallador-music/AF-01",
                "上游启用 cdnHost 后立刻静音"),
            ("L2 短链", "https://dl.zallador.com/zallador-music/AF-01",
                "当前生产主力层被拦 → 全站无声"),
            ("L3 OSS", "https://zallador-music-001.oss-cn-shanghai.aliyuncs.com/musics/Africa/x.mp3",
                "短链 302 第二跳被拦 → 首跳 200 但仍无声"),
        };
        // Each layer is reported with its own impact text, so a single failure points to the layer
        // that broke.
        foreach (var (layer, url, impact) in layers)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                problems.Add($"{layer} URL 非法"); continue;
            }
            // Only Allow passes; Handoff or Deny both count as blocked.
            if (reg.Decide(uri).Verdict != NavigationVerdict.Allow)
                problems.Add($"【{layer}】被拒 → {impact}");
        }

        // ② 带签名的 OSS URL：签名就在 query 里，规整化会使返回 403
        if (Uri.TryCreate(
                "https://zallador-music-001.oss-cn-shanghai.aliyuncs.com/musics/Africa/x.mp3?Expires=1789404914&OSSAccessKeyId=LTAI5tTEST&Signature=abc%2Bdef%3D",
                UriKind.Absolute, out var signed)
            && reg.Decide(signed).Verdict != NavigationVerdict.Allow)
            problems.Add("带签名 query 的音频 URL 被拒 —— 签名必须原样透传");

        // ③ 媒体请求对页面致命，必须走页面致命类别
        //    媒体被拦的证据只存在于 register() 回调里 —— 不可见 = 静默
        if (!Bridge.ZalladorNavigationGuard.IsPageBreakingResourceForTest(
                Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.Media,
                new Uri("https://evil.example.com/x.mp3")))
            problems.Add("媒体未被判为关键资源 —— 音频被拦会静默，用户只看到「没声音」");
        // The first call passes a Media context with an unrelated host, so Media must count as
        // page-breaking regardless of host. This second call passes Other with an extensionless
        // path, which must still be classified as audio.
        if (!Bridge.ZalladorNavigationGuard.IsPageBreakingResourceForTest(
                Microsoft.Web.WebView2.Core.CoreWebView2WebResourceContext.Other,
                new Uri("https://dl.zallador.com/zallador-music/AF-01")))
            problems.Add("无扩展名短链未被判为音频 —— 上游短链正是这种形态");

        // ④ 桌面端自动播放：无物理点击的 play() 在未授权时返回 rejected，
        //    页面 onError 必然走 nextTrack()，症状 = 打开无声/进度条停在 0:00。
        var defaults = new ZalladorSettings();
        // A freshly constructed settings object must have AllowAutoplay on.
        if (!defaults.AllowAutoplay)
            problems.Add("AllowAutoplay 默认为关 —— 桌面端首次打开将无声");
        // Starts from false, so a Clone that fell back to the default of true would be caught.
        var cloned = new ZalladorSettings { AllowAutoplay = false }.Clone();
        if (cloned.AllowAutoplay)
            problems.Add("Clone() 丢失 AllowAutoplay —— 配置窗保存后设置会被重置");

        // ⑤ 反例：桶名与路径绝不可放宽 —— 防止「修可达」顺手打开存储桶枚举
        foreach (var url in new[]
        {
            "https://other-bucket.oss-cn-shanghai.aliyuncs.com/musics/x.mp3",
            "https://zallador-music-001.oss-cn-shanghai.aliyuncs.com/private/keys.json",
            "https://dl.zallador.com/admin/config",
        })
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) continue;
            // Unlike the other deny lists, this one fails only on Allow, so a Handoff verdict
            // passes.
            if (reg.Decide(uri).Verdict == NavigationVerdict.Allow)
                problems.Add($"【安全回归】{url} 竟被放行 —— 音源放行过宽");
        }

        // All five groups of checks feed one problem list, reported together.
        return problems.Count == 0
            ? (true, "三层音源(CDN/短链/OSS)全可达 · 签名 query 透传 · 媒体拦截可见 · " +
                     "自动播放默认开且 Clone 完整 · 越界桶与管理路径仍被拒")
            : (false, string.Join("；", problems));
    }

    // ---------------- 工具 ----------------

    private static void Seed(ZalladorStoryStore store, string id, string title, double lat, double lng)
    {
        // The body includes the title and the id, so each seed gets a distinct body and checksum.
        // The save result is not checked, so a refused seed shows up later as a missed query hit.
        var body = $"{title} 自检种子内容 {id}";
        store.Save(new HarvestedStory
        {
            StoryId = id, Title = title, Body = body, WordCount = HarvestedStory.CountWords(body),
            Lat = lat, Lng = lng, Channel = HarvestChannel.LocalSeed,
            HarvestedAtUtc = DateTimeOffset.UtcNow,
            Checksum = HarvestedStory.ComputeChecksum(body),
        }, "selftest");
    }

    /// <summary>
    /// Clones the current settings and adds two custom origins: one claiming built-in status, an
    /// insecure scheme and whole-host access, and one adding an /api/ prefix for the main site. It
    /// runs ValidateAndRepair, reloads the registry from the repaired copy, then checks both the
    /// repairs and the registry. The original clone is restored in finally.
    /// </summary>
    private static (bool, string) Case08()
    {
        // 自定义源合并后若触发校验失败，用户将永久无法打开配置窗。
        // 现在必须可以通过 Current 实例自愈。
        var store = ZalladorSettingsStore.Instance;
        // backup is taken before any change and is what Replace restores; bad is cloned from it
        // rather than edited directly.
        var backup = store.Current.Clone();
        try
        {
            var bad = backup.Clone();
            bad.CustomOrigins.Add(new ZalladorOriginPolicy
            {
                Host = "attacker.example.com",
                IsBuiltIn = true,                       // 冒充内置标记
                AllowInsecureScheme = true,             // 对非环回源启用明文
                PathPrefixes = new() { "/" },           // 整站放行
                Verdict = NavigationVerdict.Allow,
            });
            // 第二条越界项：把 /api/ 加入白名单后试图越界（需被硬拒绝表挡住）
            bad.CustomOrigins.Add(new ZalladorOriginPolicy
            {
                Host = "zallador.com", PathPrefixes = new() { "/api/" }, Verdict = NavigationVerdict.Allow,
            });

            // repairs appears only in the success text, as the number of corrections.
            var repairs = bad.ValidateAndRepair();
            // Reload makes the registry decide with the repaired settings, so the later Decide and
            // Origins checks see the custom origins.
            ZalladorEndpointRegistry.Instance.Reload(bad);

            var problems = new List<string>();
            // 自定义源被整条丢弃 = 用户改了却不知道改没改（坏消息比坏结果更伤信任）
            // 必须是「修正而非丢弃」
            var evil = bad.CustomOrigins.FirstOrDefault(o =>
                o.Host.Equals("attacker.example.com", StringComparison.OrdinalIgnoreCase));
            // The custom origin must survive repair, with its built-in flag, insecure scheme and
            // "/" prefix each removed.
            if (evil is null)
            {
                problems.Add("自定义源被整条丢弃（预期是修正而非丢弃）");
            }
            else
            {
                if (evil.IsBuiltIn) problems.Add("冒充内置标记未被撤销");
                if (evil.AllowInsecureScheme) problems.Add("非环回源的 http 放行未被撤销");
                if (evil.PathPrefixes.Contains("/")) problems.Add("非环回源的全路径放行未被移除");
            }

            // 关键：即使用户把 /api/ 加进白名单，硬拒绝表仍然生效
            var adminUri = new Uri("https://zallador.com/api/v1/admin/users");
            // Even with /api/ allowed for the main host, the admin path must still be denied.
            if (ZalladorEndpointRegistry.Instance.Decide(adminUri).Verdict != NavigationVerdict.Deny)
                problems.Add("用户把 /api/ 加白名单后 admin 泄漏（硬拒绝表失效）");

            // 内置源不能因用户改动而丢失
            if (!ZalladorEndpointRegistry.Instance.Origins.Any(o => o.IsBuiltIn))
                problems.Add("内置源全部丢失");

            return problems.Count == 0
                ? (true, $"误配置已被自愈（修正 {repairs} 项），硬拒绝表仍然生效")
                : (false, string.Join("；", problems));
        }
        finally
        {
            // Restores the backup through the store whether the case passed, failed or threw.
            store.Replace(backup);
        }
    }
}
