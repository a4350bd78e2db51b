/*
 * Stops hot-reload page refreshes on development hosts inside the WebView2 page and keeps per-host
 * counts of blocked refreshes. AttachAsync registers a script that replaces location.reload only
 * on matching hosts. Each block is posted back as a message, and the host passes it to
 * TryHandleMessage to update the counts and notify OnSuppressed. AllowNextReloadAsync sets a page
 * flag that lets exactly one reload through.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Plugins.Yunjie.Bridge;

/// <summary>
/// 实验性「自动刷新抑制」—— 针对开发服务器（易失源）的 HMR 自动刷新。
///
/// 机制：
///   ① 每个文档创建时注入一段脚本，先按 location.hostname 判定是否命中易失源；
///   ② 命中才接管 location.reload，拦截自动刷新并通过 postMessage 上报次数；
///   ③ location 不可重定义时上报 count=-1，宿主据此显示抑制不可用。
/// </summary>
internal sealed class YunjieHmrSuppressor
{
    /// <summary>每个源被拦截后回调（次数 -1 表示抑制不可用），宿主据此刷新状态行。</summary>
    public Action<string, int>? OnSuppressed { get; set; }

    /// <summary>页面侧抑制是否失效（location 不可重定义），UI 据此显示真实状态。</summary>
    public bool SuppressionUnavailable { get; private set; }

    /// <summary>
    /// True once any host has reported at least one blocked refresh. A count of -1 (override
    /// unavailable) is not stored in the table.
    /// </summary>
    public bool AnySuppressed => _counts.Count > 0;

    /// <summary>
    /// Host keys compare case-insensitively, so "LocalHost" and "localhost" share one count.
    /// </summary>
    private readonly Dictionary<string, int> _counts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each page message carries that page's running total, and TryHandleMessage overwrites rather
    /// than adds it. A reloaded page restarts at 1 and replaces the earlier value.
    /// </summary>
    public int TotalSuppressed => _counts.Values.Sum();

    /// <summary>注入抑制脚本，对之后创建的每个文档生效。</summary>
    public static async Task<YunjieHmrSuppressor> AttachAsync(CoreWebView2 core)
    {
        var s = new YunjieHmrSuppressor();

        // Each host is wrapped in single quotes to form a JavaScript array literal. For example,
        // hosts a and b give 'a','b'. A hostname matches when it equals an entry or ends with "."
        // plus it, so x.a matches a.
        var hosts = string.Join(",", YunjieConstants.VolatileHosts.Select(h => "'" + h + "'"));
        var script = $$"""
(() => {
  try {
    const VOLATILE = [{{hosts}}];
    const host = location.hostname || '';
    const hit = VOLATILE.some(h => host === h || host.endsWith('.' + h));
    if (!hit) return;              // 非易失源：完全不介入

    let n = 0;
    const report = () => {
      try {
        window.chrome?.webview?.postMessage(
          JSON.stringify({ type: 'yj_hmr_suppressed', host, count: n }));
      } catch (_) { /* 回传失败不影响抑制本身 */ }
    };

    // 接管 location.reload —— 实测（读 /@vite/client 源码）Vite 的
    // 三条刷新路径全部收敛到此一处：
    //   ① server connection lost → waitForSuccessfulPing → location.reload()
    //   ② debounceReload(50) 定时器 → location.reload()
    //   ③ isFirstUpdate 且存在错误浮层 → location.reload()
    // 故只需守住这一个函数即可全覆盖。
    //
    // 注意：不要改用 addEventListener('vite:beforeFullReload') ——
    // Vite 的 notifyListeners 走内部 hmrClient 注册表，**不是 DOM 事件**，
    // 监听 window 永远不会被触发（已核实源码）。
    const nativeReload = location.reload.bind(location);
    try {
      Object.defineProperty(location, 'reload', {
        configurable: true,
        value: function () {
          // 宿主主动刷新时会先置该标志，放行一次
          if (window.__yjAllowReload) { window.__yjAllowReload = false;
                                        return nativeReload(); }
          n++; report();
          console.warn('[蕴藉工坊] 已拦截自动刷新（开发服务器 HMR）');
        },
      });
    } catch (_) {
      // location 在个别环境不可重定义；此时抑制不可用，
      // 明确上报而非假装成功 —— 静默失败比不实现更糟
      try {
        window.chrome?.webview?.postMessage(
          JSON.stringify({ type: 'yj_hmr_suppressed', host, count: -1 }));
      } catch (__) { /* 无能为力 */ }
    }
  } catch (_) { /* 抑制器自身绝不可让页面崩溃 */ }
})();
""";
        // The script runs only in documents created after this call; the document already loaded
        // is left unchanged.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(script);
        YunjieLogger.WebView.Info($"HMR 抑制器已注入（{YunjieConstants.VolatileHosts.Length} 个易失源）");

        return s;
    }

    /// <summary>页面上报抑制消息后由宿主调用，解析原始上报 JSON。</summary>
    public bool TryHandleMessage(string json)
    {
        try
        {
            // A plain substring check rejects unrelated messages before any JSON parsing.
            if (!json.Contains("yj_hmr_suppressed", StringComparison.Ordinal)) return false;   // 快速路径
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("type", out var typeEl) || typeEl.GetString() != "yj_hmr_suppressed")
                return false;

            var host = root.TryGetProperty("host", out var hEl) ? hEl.GetString() ?? "?" : "?";
            // A missing or non-integer count is read as 1.
            var count = root.TryGetProperty("count", out var cEl) && cEl.TryGetInt32(out var c) ? c : 1;

            if (count < 0)
            {
                // 页面内 location.reload 无法重定义，抑制未生效
                SuppressionUnavailable = true;
                YunjieLogger.WebView.Warning($"{host} 的自动刷新抑制不可用（location 不可重定义），页面仍可能被刷新");
                OnSuppressed?.Invoke(host, -1);
                return true;
            }

            // A count of 0 would still be stored. The page script only reports after incrementing,
            // so its normal reports start at 1.
            _counts[host] = count;
            YunjieLogger.WebView.Warning($"已拦截 {host} 的自动刷新（累计 {count} 次）—— 该源为开发服务器");
            OnSuppressed?.Invoke(host, count);
            return true;
        }
        catch (Exception ex)
        {
            YunjieLogger.WebView.Debug($"HMR 消息解析失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 临时放行下一次自动刷新 —— 供「重载此页」功能使用。
    /// 不放行的话，抑制器会把它当普通 HMR 拦掉。
    /// </summary>
    public static async Task AllowNextReloadAsync(CoreWebView2 core)
    {
        try
        {
            // The flag lives in the current document only. The replaced reload clears it and calls
            // the native reload once. Await this call before triggering the reload, or the
            // override blocks it.
            await core.ExecuteScriptAsync("window.__yjAllowReload = true;");
        }
        catch (Exception ex) { YunjieLogger.WebView.Debug($"放行标志设置失败: {ex.Message}"); }
    }
}
