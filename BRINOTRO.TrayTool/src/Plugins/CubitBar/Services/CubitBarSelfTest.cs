/*
 * Runs a fixed table of eight environment checks and collects the outcomes into a report for
 * display. RunAllAsync walks the table in order: it adds a Running item, reports it, dispatches by
 * ID to a check that sets Status and Message on that item, then records the elapsed time and
 * reports the same item again. The progress callback therefore receives each item object twice,
 * first as Running and then in its final state. Most checks catch their own exceptions. Anything
 * that escapes becomes Fail, and OperationCanceledException becomes Warn. The report recomputes
 * its counts and summary from the item statuses on every read.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Services;

// ════════════════════════════════════════════════════════════════
//  CubitBar 自检引擎 (v2.0.18)
//  覆盖：WebView2 / SQLite / API 可达性 / 白名单 / 缓存 / 目录
// ════════════════════════════════════════════════════════════════

// ============================================================
//  自检数据模型
// ============================================================

/// <summary>单项自检结果（CB-0x 格式）</summary>
public sealed class CubitSelfTestItem
{
    public string Id { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public CubitTestStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
    public int DurationMs { get; set; }

    /// <summary>
    /// Each status maps to one glyph. Any value not listed, such as a default or unset status,
    /// shows "○".
    /// </summary>
    public string StatusIcon => Status switch
    {
        CubitTestStatus.Pass => "✔",
        CubitTestStatus.Warn => "⚠",
        CubitTestStatus.Fail => "✗",
        CubitTestStatus.Running => "⟳",
        _ => "○"
    };

    /// <summary>
    /// The hex colours follow the same status order as StatusIcon, with the same fallback for
    /// unlisted values.
    /// </summary>
    public string StatusColor => Status switch
    {
        CubitTestStatus.Pass => "#40D0A0",
        CubitTestStatus.Warn => "#F0A040",
        CubitTestStatus.Fail => "#E05060",
        CubitTestStatus.Running => "#5B6EF5",
        _ => "#606070"
    };
}

/// <summary>完整自检报告</summary>
public sealed class CubitSelfTestReport
{
    public List<CubitSelfTestItem> Items { get; } = [];
    /// <summary>
    /// This is captured when the report is constructed at the start of RunAllAsync, in local time.
    /// </summary>
    public DateTime RunAt { get; } = DateTime.Now;
    public int PassCount => Items.Count(i => i.Status == CubitTestStatus.Pass);
    public int WarnCount => Items.Count(i => i.Status == CubitTestStatus.Warn);
    public int FailCount => Items.Count(i => i.Status == CubitTestStatus.Fail);
    /// <summary>
    /// Only Fail counts against this, so a report with warnings, or with no items, still reads as
    /// all passing.
    /// </summary>
    public bool AllPass => FailCount == 0;
    /// <summary>
    /// For 8 items with 6 Pass and 2 Warn, the text is "通过 6/8  警告 2  ". The failure part stays
    /// empty because FailCount is 0.
    /// </summary>
    public string Summary =>
        $"通过 {PassCount}/{Items.Count}  " +
        (WarnCount > 0 ? $"警告 {WarnCount}  " : "") +
        (FailCount > 0 ? $"失败 {FailCount}" : "");
}

// ============================================================
//  CubitBarSelfTest — 核心检测引擎
// ============================================================

/// <summary>
/// Cubit.bar 自检引擎。
/// 检测范围：WebView2 运行时 / SQLite / xTV API / XMP API / 白名单 / 缓存 / 目录
/// 所有检测均为异步非阻塞，支持 CancellationToken 取消。
/// </summary>
internal sealed class CubitBarSelfTest
{
    // 自检专用 HttpClient（5 秒超时）
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    // 自检项定义（ID + 描述）
    private static readonly (string Id, string Description)[] _items =
    [
        ("CB-01", "WebView2 运行时版本 ≥ 110"),
        ("CB-02", "SQLite 数据库可读写"),
        ("CB-03", "Melbeno XMP 游戏库 API 可达"),
        ("CB-04", "Melbeno xTV 内容 API 可达"),
        ("CB-05", "Game3P 直播服务可达"),
        ("CB-06", "导航白名单配置完整"),
        ("CB-07", "游戏库本地缓存状态"),
        ("CB-08", "预设目录可读写"),
    ];

    public async Task<CubitSelfTestReport> RunAllAsync(
        Action<CubitSelfTestItem>? progress = null,
        CancellationToken ct = default)
    {
        CubitBarLogger.Core.Info("[SelfTest] 开始运行 Cubit.bar 自检...");
        var report = new CubitSelfTestReport();

        foreach (var (id, desc) in _items)
        {
            // The token is checked only here, between items. Cancelling then throws out of
            // RunAllAsync with no report, and a check already started runs to its own end because
            // RunSingleAsync does not pass ct on.
            ct.ThrowIfCancellationRequested();

            var item = new CubitSelfTestItem { Id = id, Description = desc, Status = CubitTestStatus.Running };
            // The item is added before the check runs, so the report keeps it even when the check
            // throws.
            report.Items.Add(item);
            progress?.Invoke(item);   // 通知 UI：开始检测

            var sw = Stopwatch.StartNew();
            try
            {
                await RunSingleAsync(id, item, ct);
            }
            catch (OperationCanceledException)
            {
                item.Status = CubitTestStatus.Warn;
                item.Message = "自检已取消";
            }
            catch (Exception ex)
            {
                item.Status = CubitTestStatus.Fail;
                item.Message = $"未预期异常: {ex.Message}";
                CubitBarLogger.Core.Error($"[SelfTest] {id} 未预期异常: {ex.Message}");
            }

            sw.Stop();
            // The stopwatch spans only the check itself. The time is truncated to whole
            // milliseconds.
            item.DurationMs = (int)sw.ElapsedMilliseconds;
            CubitBarLogger.Core.Info($"[SelfTest] {id} {item.Status} ({item.DurationMs}ms): {item.Message}");
            progress?.Invoke(item);  // 通知 UI：检测完成
        }

        CubitBarLogger.Core.Info($"[SelfTest] 完成: {report.Summary}");
        return report;
    }

    // ─────────────────────────────────────────────────────────
    //  各项检测实现
    // ─────────────────────────────────────────────────────────

    private static async Task RunSingleAsync(string id, CubitSelfTestItem item, CancellationToken ct)
    {
        // An ID with no matching case leaves the item in Running status.
        switch (id)
        {
            case "CB-01": await CheckWebView2Async(item); break;
            case "CB-02": await CheckSqliteAsync(item); break;
            case "CB-03": await CheckApiAsync(item, "https://melbeno.example/api/play/library", "XMP Library"); break;
            case "CB-04": await CheckApiAsync(item, "https://melbeno.example/api/xtv/wall", "xTV Wall"); break;
            case "CB-05": await CheckGame3pAsync(item); break;
            case "CB-06": CheckWhitelist(item); break;
            case "CB-07": CheckLibraryCache(item); break;
            case "CB-08": await CheckPresetsDirAsync(item); break;
        }
    }

    // CB-01 WebView2 运行时版本
    private static async Task CheckWebView2Async(CubitSelfTestItem item)
    {
        try
        {
            var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            if (string.IsNullOrEmpty(version))
            {
                item.Status = CubitTestStatus.Fail;
                item.Message = "WebView2 运行时未安装（GetAvailableBrowserVersionString 返回空）";
                return;
            }

            // 检查主版本号 ≥ 110
            var parts = version.Split('.');
            // Only the first dot-separated part is parsed. A major version of 110 or more passes,
            // while a lower or non-numeric one warns instead of failing.
            if (parts.Length >= 1 && int.TryParse(parts[0], out int major) && major >= 110)
            {
                item.Status = CubitTestStatus.Pass;
                item.Message = $"版本: {version}";
            }
            else
            {
                item.Status = CubitTestStatus.Warn;
                item.Message = $"版本偏低: {version}（建议 ≥ 110.x）";
            }
            // The check itself is synchronous, and this await completes immediately.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            item.Status = CubitTestStatus.Fail;
            item.Message = $"WebView2 检测失败: {ex.Message}";
        }
    }

    // CB-02 SQLite 读写
    private static async Task CheckSqliteAsync(CubitSelfTestItem item)
    {
        var dbPath = CubitBarConstants.DatabasePath;
        try
        {
            // A missing file is reported as Warn before any open attempt, because Mode=ReadWrite
            // opens only an existing file and does not create one.
            if (!File.Exists(dbPath))
            {
                item.Status = CubitTestStatus.Warn;
                item.Message = $"数据库文件尚未创建（插件首次激活后自动创建）";
                return;
            }

            using var conn = new SqliteConnection($"Data Source={dbPath};Mode=ReadWrite");
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA user_version;";
            var ver = await cmd.ExecuteScalarAsync();
            item.Status = CubitTestStatus.Pass;
            item.Message = $"Schema v{ver}，路径: {ShortenPath(dbPath)}";
        }
        catch (Exception ex)
        {
            item.Status = CubitTestStatus.Fail;
            item.Message = $"SQLite 访问失败: {ex.Message}";
        }
    }

    // CB-03/04 API 可达性
    private static async Task CheckApiAsync(CubitSelfTestItem item, string url, string name)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            var req = new HttpRequestMessage(HttpMethod.Head, url);
            req.Headers.Add("User-Agent", "CubitBar/1.0.0");

            // HEAD with ResponseHeadersRead means only headers are awaited, so the reported
            // latency measures time to first headers, not to a body.
            var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            sw.Stop();

            // Any non-2xx status, including a server that refuses HEAD, gives Warn, not Fail, with
            // the name appended to tell the two endpoints apart.
            if (resp.IsSuccessStatusCode)
            {
                item.Status = CubitTestStatus.Pass;
                item.Message = $"HTTP {(int)resp.StatusCode}，延迟 {sw.ElapsedMilliseconds}ms";
            }
            else
            {
                item.Status = CubitTestStatus.Warn;
                item.Message = $"HTTP {(int)resp.StatusCode}（非 2xx）：{name}";
            }
        }
        catch (HttpRequestException ex)
        {
            item.Status = CubitTestStatus.Fail;
            item.Message = $"HTTP 请求失败: {ex.Message}";
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 5-second timeout as TaskCanceledException. Exceptions of
            // other types escape to RunAllAsync and are recorded as unexpected failures.
            item.Status = CubitTestStatus.Fail;
            item.Message = "请求超时（>5s）";
        }
    }

    // CB-05 Game3P 可达性
    private static async Task CheckGame3pAsync(CubitSelfTestItem item)
    {
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Head, "https://game3p.com/live");
            var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            // Both a non-2xx response and the catch below give Warn, so this item never reports
            // Fail.
            item.Status = resp.IsSuccessStatusCode ? CubitTestStatus.Pass : CubitTestStatus.Warn;
            item.Message = $"HTTP {(int)resp.StatusCode}";
        }
        catch
        {
            // Game3P 服务不可达是可接受的（离线模式下为正常行为）
            item.Status = CubitTestStatus.Warn;
            item.Message = "Game3P 服务不可达（离线时 G3P 标签不可用）";
        }
    }

    // CB-06 白名单配置
    private static void CheckWhitelist(CubitSelfTestItem item)
    {
        var domains = CubitBarConstants.AllowedDomains;
        // An empty list fails outright before the substring checks run.
        if (domains.Length == 0)
        {
            item.Status = CubitTestStatus.Fail;
            item.Message = "白名单域名列表为空！WebView2 将拦截所有导航";
            return;
        }

        // Contains is an ordinal, case-sensitive substring test, so any entry that includes the
        // text matches. The second test only changes the message and never the status.
        bool hasMelbeno = domains.Any(d => d.Contains("melbeno"));
        bool hasBilibili = domains.Any(d => d.Contains("bilibili"));

        if (!hasMelbeno)
        {
            item.Status = CubitTestStatus.Fail;
            item.Message = "白名单缺少 melbeno.com，XMP Play 将无法加载";
            return;
        }

        item.Status = CubitTestStatus.Pass;
        item.Message = $"{domains.Length} 个域名 · melbeno ✔ · bilibili {(hasBilibili ? "✔" : "未配置")}";
    }

    // CB-07 库缓存状态
    private static void CheckLibraryCache(CubitSelfTestItem item)
    {
        var libCache = Path.Combine(CubitBarConstants.CacheDir, "library.json");
        if (!File.Exists(libCache))
        {
            item.Status = CubitTestStatus.Warn;
            item.Message = "游戏库缓存不存在（将在首次加载时自动创建）";
            return;
        }

        // Age is measured from the file's last write time in UTC. If LibraryCacheTtlHours were 24,
        // a file written 30 hours ago would warn with "30小时前", and one written 90 minutes ago
        // would pass with "90分钟前".
        var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(libCache);
        // Bytes are divided by 1024.0 and printed to one decimal, so 1536 bytes shows as "1.5KB".
        var sizeKb = new FileInfo(libCache).Length / 1024.0;

        if (age.TotalHours > CubitBarConstants.LibraryCacheTtlHours)
        {
            item.Status = CubitTestStatus.Warn;
            item.Message = $"缓存已过期（{(int)age.TotalHours}小时前）{sizeKb:0.0}KB";
        }
        else
        {
            item.Status = CubitTestStatus.Pass;
            item.Message = $"{sizeKb:0.0}KB · {(int)age.TotalMinutes}分钟前更新";
        }
    }

    // CB-08 预设目录可读写
    private static async Task CheckPresetsDirAsync(CubitSelfTestItem item)
    {
        var dir = CubitBarConstants.PresetsDir;
        try
        {
            if (!Directory.Exists(dir))
            {
                // A directory created here passes without the write probe or the preset count.
                Directory.CreateDirectory(dir);
                item.Status = CubitTestStatus.Pass;
                item.Message = $"目录已创建: {ShortenPath(dir)}";
                return;
            }

            // 写入测试文件并立即删除
            var testFile = Path.Combine(dir, ".test");
            // The probe file ".test" overwrites any existing file of that name. If the delete
            // throws, the item fails and the probe file stays.
            await File.WriteAllTextAsync(testFile, "ok");
            File.Delete(testFile);

            // Only *.json files directly in the directory are counted, not those in subfolders.
            var presetCount = Directory.GetFiles(dir, "*.json").Length;
            item.Status = CubitTestStatus.Pass;
            item.Message = $"可读写，{presetCount} 个预设文件";
        }
        catch (Exception ex)
        {
            item.Status = CubitTestStatus.Fail;
            item.Message = $"目录访问失败: {ex.Message}";
        }
    }

    // 辅助：将 AppData 路径缩短显示
    private static string ShortenPath(string p)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Replace is an ordinal, case-sensitive substitution. A path outside the roaming AppData
        // folder is returned unchanged.
        return p.Replace(appData, "%AppData%");
    }
}
