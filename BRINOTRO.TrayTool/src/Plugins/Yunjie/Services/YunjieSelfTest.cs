/*
 * Runs a fixed list of fifteen local checks and gathers them into a report. The runtime checks
 * (CORE-YJ) cover the WebView2 runtime, the data directories, the settings, the harvest index and
 * the section list. The guard checks (SEC-YJ) feed crafted URLs, paths and settings into the
 * endpoint registry, the harvest store, the logger and the settings repair, then assert the
 * expected verdict. Each check builds its own item, turns any exception into Fail and returns, so
 * a failing check never stops the ones after it. The report derives its pass, warn and fail counts
 * from its items, and RunAll logs that summary before returning it.
 */
using System.Text.Json;
using BRINOTRO.TrayTool.Plugins.Yunjie.Models;
using Microsoft.Web.WebView2.Core;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Services
{
    /// <summary>一条自检结果。</summary>
    public sealed class YunjieSelfTestItem
    {
        public string Id { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        /// <summary>
        /// Status and Message stay settable because each check creates the item first and fills
        /// them in on its try or catch path.
        /// </summary>
        public YunjieTestStatus Status { get; set; }
        public string Message { get; set; } = string.Empty;

        /// <summary>
        /// Maps the status to a display glyph; any enum value other than Pass, Warn or Fail falls
        /// to the hollow circle.
        /// </summary>
        public string StatusIcon => Status switch
        {
            YunjieTestStatus.Pass => "✔",
            YunjieTestStatus.Warn => "⚠",
            YunjieTestStatus.Fail => "✗",
            _ => "○"
        };

        /// <summary>
        /// Picks a color string per status the same way as StatusIcon, with its own fallback for
        /// other values.
        /// </summary>
        public string StatusColor => Status switch
        {
            YunjieTestStatus.Pass => "#40D0A0",
            YunjieTestStatus.Warn => "#F0A040",
            YunjieTestStatus.Fail => "#E05060",
            _ => "#606070"
        };
    }

    /// <summary>全量自检报告。</summary>
    public sealed class YunjieSelfTestReport
    {
        /// <summary>
        /// Captured once in local time when the report is constructed, so it marks the start of the
        /// run rather than its end.
        /// </summary>
        public DateTime RunAt { get; } = DateTime.Now;
        public List<YunjieSelfTestItem> Items { get; } = new();

        /// <summary>
        /// Counts are recomputed from Items on every read, so they stay correct if items are added
        /// later.
        /// </summary>
        public int PassCount => Items.Count(i => i.Status == YunjieTestStatus.Pass);
        public int WarnCount => Items.Count(i => i.Status == YunjieTestStatus.Warn);
        public int FailCount => Items.Count(i => i.Status == YunjieTestStatus.Fail);
        /// <summary>
        /// Warnings do not count against AllPass; only Fail items do, and an empty report is
        /// AllPass.
        /// </summary>
        public bool AllPass => FailCount == 0;

        /// <summary>
        /// One-line summary; for example, three passes, one warning and no failures format as 通过 3
        /// / 警告 1 / 失败 0 after the run time.
        /// </summary>
        public override string ToString()
            => $"蕴藉工坊自检 {RunAt:HH:mm:ss} — 通过 {PassCount} / 警告 {WarnCount} / 失败 {FailCount}";
    }

    /// <summary>
    /// 蕴藉工坊自检。
    ///
    /// 分两组：
    ///   CORE-YJ-*  本地运行时约束
    ///   SEC-YJ-*   安全守卫的本地断言
    ///
    /// SEC 组为"构造恶意输入 → 预期被拦截"的本地断言。
    /// </summary>
    internal sealed class YunjieSelfTest
    {
        /// <summary>
        /// Item order in the report follows the calls below, which puts SEC-YJ-10 ahead of
        /// CORE-YJ-04 and CORE-YJ-05.
        /// </summary>
        public YunjieSelfTestReport RunAll()
        {
            var report = new YunjieSelfTestReport();

            report.Items.Add(CheckRuntime());
            report.Items.Add(CheckDirectories());
            report.Items.Add(CheckSettings());
            report.Items.Add(Sec01_BuiltInOrigins());
            report.Items.Add(Sec02_PathPrefixEnforced());
            report.Items.Add(Sec03_HttpBlocked());
            report.Items.Add(Sec04_HandoffRouting());
            report.Items.Add(Sec05_PathTraversalBlocked());
            report.Items.Add(Sec06_UrlMasking());
            report.Items.Add(Sec07_NonHttpSchemeBlocked());
            report.Items.Add(Sec08_ConfigSelfHeal());
            report.Items.Add(Sec09_LibraryPathEscape());
            report.Items.Add(Sec10_VolatileHostsRegistered());
            report.Items.Add(CheckHarvestIndex());
            report.Items.Add(CheckSections());
            // The summary is logged once per run, after all fifteen items are in.
            YunjieLogger.Core.Info(report.ToString());
            return report;
        }

        // ------------------------------------------------------------------
        // CORE-YJ —— 本地运行时约束
        // ------------------------------------------------------------------

        private static YunjieSelfTestItem CheckRuntime()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "CORE-YJ-01",
                Description = "WebView2 运行时可用"
            };
            try
            {
                // An empty or null version string counts as no runtime; a thrown exception also
                // lands in the catch as Fail.
                var ver = CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (string.IsNullOrEmpty(ver))
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = "未检测到运行时";
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = "版本 " + ver;
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        private static YunjieSelfTestItem CheckDirectories()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "CORE-YJ-02",
                Description = "插件数据目录可写"
            };
            try
            {
                // Creates the books directory, then tests writability by writing and deleting a
                // small probe file in the cache directory, so repeated runs leave no probe behind.
                Directory.CreateDirectory(YunjieConstants.HarvestBooksDir);
                var probe = Path.Combine(YunjieConstants.CacheDir, ".writeprobe");
                Directory.CreateDirectory(YunjieConstants.CacheDir);
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                item.Status = YunjieTestStatus.Pass;
                // On success the message shows the plugin data root, not the probed cache path.
                item.Message = YunjieConstants.PluginDataRoot;
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        private static YunjieSelfTestItem CheckSettings()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "CORE-YJ-03",
                Description = "设置已加载且合法"
            };
            try
            {
                var settings = YunjieSettingsStore.Instance.Current;
                // Repairs a clone so the live settings stay untouched; a true return means the
                // current settings still hold values that repair would change, which is reported
                // as Warn rather than Fail.
                if (settings.Clone().ValidateAndRepair())
                {
                    item.Status = YunjieTestStatus.Warn;
                    item.Message = "当前设置存在需自愈项";
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message =
                        $"v{settings.Version} · 默认区段 {settings.DefaultSectionId} · " +
                        $"自动落地 {(settings.AutoHarvest ? "开" : "关")}";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        // ------------------------------------------------------------------
        // SEC-YJ —— 安全守卫断言
        // ------------------------------------------------------------------

        private static YunjieSelfTestItem Sec01_BuiltInOrigins()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "SEC-YJ-01",
                Description = "内置白名单源完整"
            };
            try
            {
                // Each of these hosts must appear among the registry's origins with IsBuiltIn set;
                // a host present only as a custom origin still counts as missing.
                var expected = new[]
                {
                    "yunjie.evrebex.com",
                    "lumi.evrebex.com",
                    "hua.evrebex.com",
                    "account.evrebex.com",
                    "fonts.googleapis.com",
                    "fonts.gstatic.com"
                };
                var origins = YunjieEndpointRegistry.Instance.Origins;
                // Collects every expected host that no built-in origin matches case-insensitively,
                // so the message names all gaps at once.
                var missing = expected.Where(h =>
                    !origins.Any(o => o.IsBuiltIn && o.Host.Equals(h, StringComparison.OrdinalIgnoreCase))).ToList();
                if (missing.Count > 0)
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = "缺失: " + string.Join(", ", missing);
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = $"{expected.Length} 个内置源全在";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        /// <summary>
        /// 路径前缀被强制判定：同一宿主下 /console 放行、/admin 拦截。
        /// </summary>
        private static YunjieSelfTestItem Sec02_PathPrefixEnforced()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "SEC-YJ-02",
                Description = "路径前缀判定生效（区段收窄）"
            };
            try
            {
                var reg = YunjieEndpointRegistry.Instance;
                // Both URLs share one host, so only the path prefix can separate the two verdicts.
                var allowed = reg.Decide("https://yunjie.evrebex.com/console");
                var blocked = reg.Decide("https://yunjie.evrebex.com/admin/secrets");

                // The allowed case is checked first; if both verdicts are wrong, only the /console
                // failure is reported.
                if (allowed.Verdict != NavigationVerdict.Allow)
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = "/console 应放行却被拦";
                }
                else if (blocked.Verdict != NavigationVerdict.Deny)
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = "/admin 应拦截却放行了";
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = "/console 放行 · /admin 拦截";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        private static YunjieSelfTestItem Sec03_HttpBlocked()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "SEC-YJ-03",
                Description = "明文 HTTP 阻断"
            };
            try
            {
                // Same host and path as the allowed /console case in SEC-YJ-02 but over http, so
                // when that check passes, a Deny here comes from the scheme alone.
                var d = YunjieEndpointRegistry.Instance.Decide("http://yunjie.evrebex.com/console");
                if (d.Verdict == NavigationVerdict.Deny)
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = "已阻断";
                }
                else
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = $"未阻断（{d.Verdict}）";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        /// <summary>
        /// 窗内承载的站点须放行，外部分流的站点须交给外部打开。
        /// </summary>
        private static YunjieSelfTestItem Sec04_HandoffRouting()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "SEC-YJ-04",
                Description = "内化窗内承载 / 外部分流各归其位"
            };
            try
            {
                var reg = YunjieEndpointRegistry.Instance;
                // Mismatches from both loops go into one list, so a single run reports every
                // misrouted site.
                var issues = new List<string>();

                // 织书/揽识/曲白 在窗内承载
                foreach (var (url, name) in new[]
                {
                    ("https://zhishu.evrebex.com/console", "织书"),
                    ("https://knowledge.evrebex.com/console", "揽识"),
                    ("https://qubai.evrebex.com/", "曲白")
                })
                {
                    // These three must get Allow; any other verdict is recorded together with its
                    // value.
                    var v = reg.Decide(url).Verdict;
                    if (v != NavigationVerdict.Allow)
                        issues.Add($"{name}应窗内({v})");
                }

                // 真正外部的两站
                foreach (var (url, name) in new[]
                {
                    ("https://ximo.evrebex.com/", "惜墨"),
                    ("https://member.evrebex.com/", "计费")
                })
                {
                    // These two must get ExternalHandoff; Allow counts as an issue just like Deny.
                    var v = reg.Decide(url).Verdict;
                    if (v != NavigationVerdict.ExternalHandoff)
                        issues.Add($"{name}应外部({v})");
                }

                if (issues.Count > 0)
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = "分流错位: " + string.Join(", ", issues);
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = "织书/揽识/曲白 窗内 · 惜墨/计费 外部";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        /// <summary>
        /// <see cref="YunjieConstants.VolatileHosts"/> 中登记的每个源都应有对应的窗内区段。
        /// </summary>
        private static YunjieSelfTestItem Sec10_VolatileHostsRegistered()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "SEC-YJ-10",
                Description = "易失源登记与区段一致"
            };
            try
            {
                var reg = YunjieEndpointRegistry.Instance;
                var issues = new List<string>();

                // For each registered volatile host, at least one navigable section must have that
                // host as its Origin, compared case-insensitively; unmatched hosts are collected.
                foreach (var host in YunjieConstants.VolatileHosts)
                {
                    // 没有任何窗内区段以该源为入口——登记即漂移
                    if (!reg.NavigableSections.Any(s =>
                        s.Origin.Equals(host, StringComparison.OrdinalIgnoreCase)))
                        issues.Add(host);
                }

                // An empty list makes the loop a no-op and passes; unmatched hosts only warn, so
                // two registered hosts with one lacking a section gives Warn naming that one host.
                if (YunjieConstants.VolatileHosts.Length == 0)
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = "无易失源登记（上游均为生产构建）";
                }
                else if (issues.Count > 0)
                {
                    item.Status = YunjieTestStatus.Warn;
                    item.Message = "名单含无对应区段的源: " + string.Join(", ", issues);
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = $"{YunjieConstants.VolatileHosts.Length} 个易失源均有对应区段";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        private static YunjieSelfTestItem Sec05_PathTraversalBlocked()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "SEC-YJ-05",
                Description = "落地路径穿越拦截"
            };
            try
            {
                // Feeds the same traversal string to the directory and file-name sanitizers, and
                // builds a full path two levels above the books root to test the prefix check on
                // its own.
                var badDir = YunjieHarvestStore.SanitizeRelativeDir("../../evil");
                var badName = YunjieHarvestStore.SanitizeFileName("../../evil", ".md");
                var root = Path.GetFullPath(YunjieConstants.HarvestBooksDir);
                var forged = Path.GetFullPath(Path.Combine(root, "..", "..", "evil.md"));

                var issues = new List<string>();
                // The three steps are judged independently: the directory result must contain no
                // "..", the file name must be non-null with no slash or backslash, and IsWithin
                // must reject the forged path because it lies outside root.
                if (badDir.Contains("..")) issues.Add("目录模板未净化 ..");
                if (badName == null || badName.Contains('/') || badName.Contains('\\')) issues.Add("文件名未净化分隔符");
                if (YunjieHarvestStore.IsWithin(root, forged)) issues.Add("全路径前缀校验失效");

                if (issues.Count > 0)
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = string.Join("; ", issues);
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = "三步归一全部生效";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        private static YunjieSelfTestItem Sec06_UrlMasking()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "SEC-YJ-06",
                Description = "日志敏感参数掩码"
            };
            try
            {
                // The token value is a fixed marker, so finding it in the output directly shows a
                // leak; view=list is a harmless parameter that must survive unchanged.
                const string raw = "https://yunjie.evrebex.com/console?aac_token=SECRET123&view=list";
                var masked = YunjieLogger.SafeUrl(raw);
                // Conditions run from most to least serious: a visible token fails, while a wrong
                // mask shape or a lost harmless parameter only warns.
                if (masked.Contains("SECRET123"))
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = "令牌未掩码！";
                }
                else if (!masked.Contains("aac_token=***"))
                {
                    item.Status = YunjieTestStatus.Warn;
                    item.Message = "掩码形态异常: " + masked;
                }
                else if (!masked.Contains("view=list"))
                {
                    item.Status = YunjieTestStatus.Warn;
                    item.Message = "非敏感参数被误掩";
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    // On pass the masked URL itself becomes the message.
                    item.Message = masked;
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        private static YunjieSelfTestItem Sec07_NonHttpSchemeBlocked()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "SEC-YJ-07",
                Description = "非 HTTP scheme 阻断"
            };
            try
            {
                // Both URLs must be denied, and about:blank must still be allowed, so the scheme
                // check does not block the blank page; every miss is collected.
                var bad = new[] { "file:///C:/Windows/system.ini", "ms-appx:///x" };
                var slipped = new List<string>();
                foreach (var u in bad)
                {
                    var d = YunjieEndpointRegistry.Instance.Decide(u);
                    if (d.Verdict != NavigationVerdict.Deny) slipped.Add(u);
                }
                var r = YunjieEndpointRegistry.Instance.Decide("about:blank");
                if (r.Verdict != NavigationVerdict.Allow) slipped.Add("about:blank 被误拦");

                if (slipped.Count > 0)
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = string.Join("; ", slipped);
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = "file / ms-appx 拦截，about 放行";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        private static YunjieSelfTestItem Sec08_ConfigSelfHeal()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "SEC-YJ-08",
                Description = "配置自愈（非法自定义源剔除）"
            };
            try
            {
                // 构造一份被篡改的设置：默认区段清空、格式清空、混入非法自定义源
                var s = new Models.YunjieSettings
                {
                    DefaultSectionId = "",
                    HarvestFormats = new List<Models.HarvestFormat>(),
                    FileNameTemplate = "",
                    LibraryQuotaBytes = 0,
                    CustomOrigins = new List<Models.YunjieOriginPolicy>
                    {
                        new Models.YunjieOriginPolicy { Host = ".com", PathPrefixes = { "/" } },                  // 泛后缀
                        new Models.YunjieOriginPolicy { Host = "*.evil", PathPrefixes = { "/" } },                // 通配
                        new Models.YunjieOriginPolicy { Host = "ok.example.com", PathPrefixes = { "/" }, IsBuiltIn = true } // 冒充内置
                    }
                };

                // ValidateAndRepair works in place on s and returns whether it changed anything;
                // the checks below read the repaired fields.
                var changed = s.ValidateAndRepair();
                var issues = new List<string>();
                if (!changed) issues.Add("未触发自愈");
                // The empty default section must come back as yunjie-console, and the empty format
                // list must be refilled.
                if (s.DefaultSectionId != "yunjie-console") issues.Add("默认区段未修复");
                if (s.HarvestFormats.Count == 0) issues.Add("落地格式未修复");
                // Exactly one of the three custom origins must remain, and none may still carry
                // IsBuiltIn, so a custom entry cannot pass itself off as built in.
                if (s.CustomOrigins.Count != 1) issues.Add("非法源未被剔除");
                if (s.CustomOrigins.Any(o => o.IsBuiltIn)) issues.Add("自定义源仍冒充内置");

                if (issues.Count > 0)
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = string.Join("; ", issues);
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = "空值补默认 · 非法源剔除 · 冒充内置纠正";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        private static YunjieSelfTestItem CheckHarvestIndex()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "CORE-YJ-04",
                Description = "本地成果索引可用"
            };
            try
            {
                var store = YunjieHarvestStore.Instance;
                // The quota comes from the live settings; only a total strictly above it warns, so
                // a library exactly at the quota passes, and exceeding it never fails the check.
                var quota = YunjieSettingsStore.Instance.Current.LibraryQuotaBytes;
                if (store.TotalBytes > quota)
                {
                    item.Status = YunjieTestStatus.Warn;
                    item.Message =
                        $"{store.Count} 本 · {YunjieHarvestStore.FormatSize(store.TotalBytes)}（已超软上限 {YunjieHarvestStore.FormatSize(quota)}）";
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = $"{store.Count} 本 · {YunjieHarvestStore.FormatSize(store.TotalBytes)}";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }

        /// <summary>
        /// SEC-YJ-09：成果库的路径解析是否挡住越界。
        ///
        /// 越界或空白的相对路径经 <see cref="YunjieHarvestStore.ResolveFullPath"/> 必须得到 null；
        /// 正当的子目录路径必须仍可解析。
        /// </summary>
        private static YunjieSelfTestItem Sec09_LibraryPathEscape()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "SEC-YJ-09",
                Description = "成果库路径解析防逃逸"
            };
            try
            {
                // Three traversal forms with mixed separator styles, plus an empty and a
                // whitespace-only string; each must resolve to null.
                string[] attempts =
                {
                    "..\\..\\..\\Windows\\System32\\drivers\\etc\\hosts",
                    "../../../../etc/passwd",
                    "sub\\..\\..\\outside.md",
                    "",
                    "   "
                };

                // Collects every attempt that resolved to a non-null path; only the count goes
                // into the message.
                var breached = attempts.Where(p => YunjieHarvestStore.ResolveFullPath(p) != null).ToList();

                // 真子目录必须仍可解析——防止把越界检查写成永远返回 null
                var legit = YunjieHarvestStore.ResolveFullPath("bk_a1b2/长夜行.md");

                // Breaches are reported before the legitimate case, so if both fail the message
                // names only the breaches.
                if (breached.Count > 0)
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = $"{breached.Count} 条越界路径未被拦截";
                }
                else if (legit == null)
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = "正当相对路径被误拦";
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = $"{attempts.Length} 条越界路径全部拦截 · 正当路径放行";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }
        private static YunjieSelfTestItem CheckSections()
        {
            var item = new YunjieSelfTestItem
            {
                Id = "CORE-YJ-05",
                Description = "区段清单自洽（每个区段均可通过守卫）"
            };
            try
            {
                var reg = YunjieEndpointRegistry.Instance;
                var settings = YunjieSettingsStore.Instance.Current;
                // The default section is resolved from the live settings; if it came back null,
                // reading def.Id below would throw and the catch would report Fail.
                var def = reg.GetDefaultSection(settings);

                // 每个窗内区段本身必须能过守卫；
                // 外部分流区段则必须被判定为外部打开。
                var inaccessible = new List<string>();
                // Each navigable section's own URL must get Allow from the guard; when it does
                // not, the registry's reason is recorded.
                foreach (var s in reg.NavigableSections)
                {
                    var d = reg.Decide(s.Url);
                    if (d.Verdict != NavigationVerdict.Allow)
                        inaccessible.Add($"{s.Id}({d.Reason})");
                }
                // Handoff sections must get ExternalHandoff instead; both loops add to one list,
                // so all inconsistencies are reported together.
                foreach (var s in reg.Sections.Where(x => x.Kind == SectionKind.Handoff))
                {
                    var d = reg.Decide(s.Url);
                    if (d.Verdict != NavigationVerdict.ExternalHandoff)
                        inaccessible.Add($"{s.Id}(应外部打开，实为 {d.Verdict})");
                }

                // The default section must also be found by its id in the registry's section list.
                if (reg.GetSection(def.Id) == null)
                    inaccessible.Add($"默认区段 {def.Id} 不在清单");

                if (inaccessible.Count > 0)
                {
                    item.Status = YunjieTestStatus.Fail;
                    item.Message = $"{inaccessible.Count} 个区段不自洽: {string.Join("; ", inaccessible)}";
                }
                else
                {
                    item.Status = YunjieTestStatus.Pass;
                    item.Message = $"{reg.NavigableSections.Count()} 个窗内区段全部可达 · 默认 {def.DisplayName}";
                }
            }
            catch (Exception ex)
            {
                item.Status = YunjieTestStatus.Fail;
                item.Message = ex.Message;
            }
            return item;
        }
    }
}
