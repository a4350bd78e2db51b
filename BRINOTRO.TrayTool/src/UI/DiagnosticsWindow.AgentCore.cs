/*
 * Diagnostic button handlers for one part of a WPF window, each exercising a shared singleton
 * service (bridge state, the kernel chat pipeline, the AI router, vector memory, page capture, web
 * fetching, archiving, cron subscriptions, profile cards) and reporting through AppendLog with a
 * PASS/WARN/FAIL/INFO/SKIP level. Long operations are bracketed by SetStatus with isLoading true,
 * and a finally block resets it so the status bar recovers on early return or error. Every handler
 * catches its own exceptions and logs them, since an exception escaping an async void handler
 * would not reach any caller. Vector save, search and stats all use the "diag-session" session, so
 * a saved entry shows up in the other two.
 */
using System.Net.Http;
using System.Windows;
using BRINOTRO.TrayTool.Bridge.Kernel;
using BRINOTRO.TrayTool.Bridge.Web;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Gateway;

namespace BRINOTRO.TrayTool.UI;

public partial class DiagnosticsWindow : Window
{
    // ── 模块 A: AgentCore 思考流程 ───────────────────────────────────────────────

    private async void BtnB_OrchestratorStatus_Click(object sender, RoutedEventArgs e)
    {
        // Reports bridge readiness and the agent feature switches from the current configuration
        // without changing anything.
        AppendLog("Orchestrator 状态…", "INFO");
        try
        {
            var state = AppState.Instance.BridgeState;
            var isReady = state == BridgeState.Ready;
            AppendLog($"  BridgeState: {state}", isReady ? "PASS" : "WARN");
            AppendLog($"  IsBridgeReady: {AppState.Instance.IsBridgeReady}", AppState.Instance.IsBridgeReady ? "PASS" : "WARN");
            var cfg = ConfigurationManager.Instance.Current;
            // When cfg.Agent is null the interpolation prints an empty value and the comparison
            // with true fails, so the line is logged as INFO rather than PASS.
            AppendLog($"  EnableTutorial: {cfg.Agent?.EnableTutorial}", cfg.Agent?.EnableTutorial == true ? "PASS" : "INFO");
            AppendLog($"  EnableOmniAssistant: {cfg.Agent?.EnableOmniAssistant}", cfg.Agent?.EnableOmniAssistant == true ? "PASS" : "INFO");
            AppendLog($"  EnableGroupManager: {cfg.Agent?.EnableGroupManager}", cfg.Agent?.EnableGroupManager == true ? "PASS" : "INFO");
            // Warns only when the bridge is ready yet neither OmniAssistant nor Tutorial is
            // enabled; EnableGroupManager does not affect this check.
            if (isReady && cfg.Agent?.EnableOmniAssistant != true && cfg.Agent?.EnableTutorial != true)
            {
                AppendLog("  ⚠ Bridge 就绪但无 Orchestrator 注册 — Prompt 测试仍无法路由", "WARN");
            }
        }
        catch (Exception ex) { AppendLog($"Orchestrator 状态异常: {ex.Message}", "FAIL"); }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Sends the prompt straight to the pipeline's chat client, bypassing the agent chain, and logs
    /// a router snapshot before and after so cooldown or failover changes caused by the call can be
    /// compared.
    /// </summary>
    private async void BtnB_InvokeSimple_Click(object sender, RoutedEventArgs e)
    {
        // Trim makes a whitespace-only prompt count as empty, so it is rejected before the status
        // bar changes.
        var prompt = TxtB_Prompt.Text.Trim();
        if (string.IsNullOrEmpty(prompt)) { AppendLog("请输入 Prompt", "WARN"); return; }

        AppendLog($"简单 Prompt 测试: 「{prompt}」", "INFO");
        SetStatus("Prompt 调用中…", isLoading: true);

        try
        {
            // The return statements inside try still run the finally block, so the loading status
            // is cleared on these early exits.
            if (!AppState.Instance.IsBridgeReady)
            {
                AppendLog("Bridge 未就绪", "FAIL");
                return;
            }

            // Either a missing pipeline or a missing chat client on it yields null here and takes
            // the same failure branch.
            var chatClient = BRINOTROKernelBootstrap.Instance.Pipeline?.ChatClient;
            if (chatClient is null)
            {
                AppendLog("管线未就绪（Bootstrap 未完成）", "FAIL");
                return;
            }

            // 显示 Router 快照（看到 failover 过程）
            AppendRouterSnapshot();

            // 直接调用 IChatClient，绕过 Agent 链路，先验证 Router / LLM 是否正常
            AppendLog("  → 直接调用 IChatClient 补全…", "INFO");
            // After 30 seconds the token cancels the call, which surfaces as
            // OperationCanceledException and is handled by the first catch.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var text = await chatClient.GetTextAsync(prompt, cts.Token);
            // Only the first 200 characters are logged; a 500-character reply prints characters
            // 0–199 followed by an ellipsis.
            var preview = text.Length > 200 ? text[..200] + "…" : text;
            // The level is picked by substring search in order: text containing "401" or "403" is
            // FAIL before the rate-limit check runs, so a reply with both "403" and "429" is FAIL,
            // and one with only "503" is WARN.
            AppendLog($"  ← LLM 响应: {preview}",
                text.Contains("401") || text.Contains("403") ? "FAIL" :
                text.Contains("429") || text.Contains("502") || text.Contains("503") ? "WARN" : "PASS");
            AppendLog($"  响应长度: {text.Length} chars", "INFO");

            // 调用后再显示一次快照，看到冷却发生了什么变化
            AppendRouterSnapshot();
        }
        catch (OperationCanceledException)
        {
            // A snapshot is also taken on timeout and on error so the log shows slot status right
            // after the failure.
            AppendLog("Prompt 调用超时（30s）", "FAIL");
            AppendRouterSnapshot();
        }
        catch (Exception ex)
        {
            AppendLog($"Prompt 调用失败: {ex.Message}", "FAIL");
            AppendRouterSnapshot();
        }
        finally
        {
            SetStatus("就绪", isLoading: false);
        }
    }

    // 在日志中追加一次 Router 快照
    private void AppendRouterSnapshot()
    {
        // Returns before GetCurrentStatus is called when the router is not initialized.
        if (!UnifiedAiRouter.Instance.IsInitialized)
        {
            AppendLog("  [Router] UnifiedAiRouter 未初始化", "WARN");
            return;
        }

        var snap = UnifiedAiRouter.Instance.GetCurrentStatus();
        AppendLog($"  ┌─ AI Router 快照  mode={snap.Mode}  agent={snap.ActiveAgentSlotId}  chat={snap.ActiveChatSlotId}", "INFO");
        foreach (var s in snap.Slots)
        {
            // A Ready slot shows the pause icon instead of the check mark while it is in
            // rate-limit cooldown; any status not listed shows "?".
            var icon = s.Status switch
            {
                BackendStatus.Ready => s.IsInRateLimitCooldown ? "⏸" : "✓",
                BackendStatus.Error => "✗",
                BackendStatus.Unavailable => "○",
                BackendStatus.Probing => "⟳",
                _ => "?"
            };
            // Remaining cooldown is expiry minus the current UTC time, rounded to whole seconds;
            // an expiry 12.6 seconds away prints "13s".
            var cooldown = s.IsInRateLimitCooldown
                ? $"  冷却剩余={(s.CooldownExpiresAt - DateTimeOffset.UtcNow).TotalSeconds:F0}s"
                : string.Empty;
            // A slot is tagged active if its id matches either the active agent slot or the active
            // chat slot.
            var slotTag = s.SlotId == snap.ActiveAgentSlotId || s.SlotId == snap.ActiveChatSlotId ? " ◀活跃" : string.Empty;
            // Log level follows status: Ready is PASS, or WARN while cooling down; Error is FAIL;
            // Unavailable, Probing and anything else are INFO.
            AppendLog($"  │  [{icon}] {s.Label}  slot={s.SlotId}  kind={s.Kind}  model={s.Model}{cooldown}{slotTag}",
                s.Status switch { BackendStatus.Ready => s.IsInRateLimitCooldown ? "WARN" : "PASS", BackendStatus.Error => "FAIL", BackendStatus.Unavailable => "INFO", _ => "INFO" });
            if (!string.IsNullOrEmpty(s.LastError))
                AppendLog($"  │      错误: {s.LastError}", "FAIL");
        }
        // The last full probe time is converted to local time and shows only hours, minutes and
        // seconds.
        AppendLog($"  └─ 末次全量探活: {snap.LastFullProbeTime.ToLocalTime():HH:mm:ss}", "INFO");
    }

    /// <summary>
    /// Reports bridge and kernel bootstrap state; when the bridge is not ready it also checks
    /// whether the agent runtime switch in the configuration explains it.
    /// </summary>
    private async Task TestBridgeAsync(CancellationToken ct)
    {
        AppendLog("Bridge / 管线状态…", "INFO");
        try
        {
            var state = AppState.Instance.BridgeState;
            var isReady = state == BridgeState.Ready;
            AppendLog($"  BridgeState: {state}", isReady ? "PASS" : "WARN");
            AppendLog($"  IsBridgeReady: {AppState.Instance.IsBridgeReady}", "INFO");

            // 检查 EnableAgentRuntime 是否是 Bridge 未就绪的根因
            if (!isReady)
            {
                var trayCfg = ConfigurationManager.Instance.Current;
                // A missing Agent section counts as runtime disabled, which leads to the FAIL
                // root-cause line below.
                var runtimeEnabled = trayCfg.Agent?.EnableAgentRuntime ?? false;
                AppendLog($"  → config.agent.enableAgentRuntime={trayCfg.Agent?.EnableAgentRuntime}",
                    runtimeEnabled ? "INFO" : "FAIL");
                if (!runtimeEnabled)
                    AppendLog("  → 根因：EnableAgentRuntime=false，Bridge 启动已跳过。请修改 brinotro_config.json", "FAIL");
            }

            // Bootstrap initialization and plugin count are reported whether or not the bridge is
            // ready.
            AppendLog($"  KernelBootstrap.IsInitialized: {BRINOTROKernelBootstrap.Instance.IsInitialized}",
                BRINOTROKernelBootstrap.Instance.IsInitialized ? "PASS" : "WARN");
            var pluginCount = BRINOTROKernelBootstrap.Instance.RegisteredPluginCount;
            AppendLog($"  KernelBootstrap.RegisteredPluginCount: {pluginCount}", "INFO");
        }
        catch (Exception ex) { AppendLog($"  Bridge 异常: {ex.Message}", "FAIL"); }
        await Task.CompletedTask;
    }

    // ── 模块 B: AgentCore 记忆链路 ───────────────────────────────────────────────

    private async void BtnB_VecSave_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("写入测试向量…", "INFO");
        try
        {
            // Writes a fixed entry into the Short tier of "diag-session", the same session that
            // the search and stats handlers query.
            await VectorMemoryService.Instance.SaveAsync("diag-session", "BRINOTRO 诊断测试记忆条目", MemoryTier.Short, 5);
            AppendLog("测试向量写入成功", "PASS");
        }
        catch (Exception ex) { AppendLog($"向量写入失败: {ex.Message}", "FAIL"); }
        await Task.CompletedTask;
    }

    private async void BtnB_VecSearch_Click(object sender, RoutedEventArgs e)
    {
        var query = TxtB_VecQuery.Text.Trim();
        // Non-numeric TopK text falls back to 5; "abc" gives 5, while "-1" parses and is passed
        // through unchanged.
        if (!int.TryParse(TxtB_VecTopK.Text.Trim(), out var topK)) topK = 5;
        AppendLog($"向量检索: 「{query}」 TopK={topK}", "INFO");
        try
        {
            // The search is scoped to "diag-session", so it finds entries written by the save
            // button above.
            var results = await VectorMemoryService.Instance.SearchAsync(query, topK, 0f, "diag-session");
            AppendLog($"  找到 {results.Count} 条", results.Count > 0 ? "PASS" : "WARN");
            // At most five results are printed even when more are returned; with TopK=10 and ten
            // hits the count says 10 but five lines follow.
            foreach (var r in results.Take(5))
            {
                // Each result is cut to 80 characters plus an ellipsis.
                var preview = r.Content.Length > 80 ? r.Content[..80] + "…" : r.Content;
                AppendLog($"    [{r.Tier}] {preview}", "INFO");
            }
        }
        catch (Exception ex) { AppendLog($"向量检索失败: {ex.Message}", "FAIL"); }
        await Task.CompletedTask;
    }

    private async void BtnB_VecStats_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("向量存储统计…", "INFO");
        try
        {
            var stats = await VectorMemoryService.Instance.GetStatsAsync("diag-session", CancellationToken.None);
            // The dimension shown is the literal 256 in the format string, not a value read from
            // stats.
            AppendLog($"  Short: {stats.ShortCount} / Mid: {stats.MidCount} / Long: {stats.LongCount}  维度: {256}", "PASS");
        }
        catch (Exception ex) { AppendLog($"统计失败: {ex.Message}", "FAIL"); }
        await Task.CompletedTask;
    }

    // ── 模块 C: 多工具联动（页面抓取和总结）+ 模块 D: CDP 截图 ─────────────────────

    private async void BtnC_CaptureCdp_Click(object sender, RoutedEventArgs e)
    {
        // Unparseable port or TTL text falls back to 9222 and 2.
        if (!int.TryParse(TxtC_CdpPort.Text.Trim(), out var port)) port = 9222;
        if (!int.TryParse(TxtC_CacheTtl.Text.Trim(), out var ttl)) ttl = 2;
        AppendLog($"CDP 截图 + HTML (端口:{port}, TTL:{ttl}s)…", "INFO");
        SetStatus("CDP 截图…", isLoading: true);

        try
        {
            var cdpHost = TxtB_CdpHost.Text.Trim();
            // A plain TCP probe decides beforehand whether the capture is expected to go through
            // CDP or fall back to GDI.
            var cdpReachable = await ProbeTcpPortAsync(cdpHost, port, 800);
            AppendLog($"  CDP 端口 {port} 可达: {cdpReachable}", cdpReachable ? "PASS" : "WARN");
            if (!cdpReachable)
                AppendLog("  → CDP 不可达，截图将降级为 GDI 全屏，HTML 将返回空（CDP only）", "WARN");

            var capture = WebPageCapture.Instance;
            // Configure changes the shared capture singleton, so these settings stay in effect for
            // later captures until it is configured again, including by the GDI button.
            capture.Configure(port, cdpHost, ttl);

            // Elapsed time is measured with the local wall clock around the single capture call.
            var t0 = DateTime.Now;
            var b64 = await capture.CapturePageAsync();
            var elapsed = (DateTime.Now - t0).TotalMilliseconds;

            if (!string.IsNullOrEmpty(b64))
            {
                // The byte count comes from decoding the base64; a string of 4,000 base64
                // characters decodes to about 3,000 bytes.
                var sizeBytes = Convert.FromBase64String(b64).Length;
                // The path label is taken from the earlier probe result, not from anything the
                // capture call returns.
                var pathLabel = cdpReachable ? "CDP" : "GDI降级";
                AppendLog($"截图成功 [{pathLabel}]: ~{sizeBytes:N0} bytes (PNG)  耗时:{elapsed:F0}ms", "PASS");

                // HTML is requested only when the probe succeeded, matching the CDP-only note
                // logged earlier.
                if (cdpReachable)
                {
                    var html = await capture.GetPageHtmlAsync();
                    AppendLog($"  HTML 长度: {html.Length:N0} chars", html.Length > 0 ? "PASS" : "WARN");
                    if (html.Length > 0)
                    {
                        // The lazy, case-insensitive, single-line pattern takes the first title
                        // element even if it spans lines; with no match Groups[1] is empty and
                        // nothing is logged.
                        var title = System.Text.RegularExpressions.Regex.Match(html, @"<title[^>]*>(.*?)</title>",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                            System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;
                        if (!string.IsNullOrWhiteSpace(title))
                            AppendLog($"  页面 Title: {title.Trim()}", "INFO");
                    }
                }
                else
                {
                    AppendLog("  HTML: 跳过（GDI 降级模式无法获取页面 HTML，需 CDP 连接）", "SKIP");
                }
            }
            else
            {
                AppendLog("截图失败（空 base64）", "FAIL");
            }
        }
        catch (Exception ex) { AppendLog($"CDP 截图异常: {ex.Message}", "FAIL"); }
        finally { SetStatus("就绪", isLoading: false); }
    }

    /// <summary>
    /// Points the capture singleton at port 19999 on loopback with a 2-second TTL so that, per the
    /// log text, capture takes the GDI path; these settings persist on the singleton afterwards.
    /// </summary>
    private async void BtnC_CaptureGdi_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("GDI 降级截图 (强制 CDP 端口 19999 不可达)…", "INFO");
        SetStatus("GDI 截图…", isLoading: true);
        try
        {
            var capture = WebPageCapture.Instance;
            capture.Configure(19999, "127.0.0.1", 2);
            var b64 = await capture.CapturePageAsync();
            var ok = !string.IsNullOrEmpty(b64);
            // The base64 is decoded only when it is non-empty; otherwise the size is reported as
            // 0.
            AppendLog($"GDI 截图: {(ok ? "成功" : "失败/空")} ({(ok ? Convert.FromBase64String(b64).Length : 0)} bytes)",
                ok ? "PASS" : "FAIL");
        }
        catch (Exception ex) { AppendLog($"GDI 截图异常: {ex.Message}", "FAIL"); }
        finally { SetStatus("就绪", isLoading: false); }
    }

    /// <summary>
    /// Clears the capture cache so the next capture does not reuse a result cached under the TTL.
    /// </summary>
    private void BtnC_InvalidateCache_Click(object sender, RoutedEventArgs e)
    {
        WebPageCapture.Instance.InvalidateCache();
        AppendLog("截图缓存已清除", "PASS");
    }

    private async void BtnC_FetchHtmlOnly_Click(object sender, RoutedEventArgs e)
    {
        var url = TxtC_TargetUrl.Text.Trim();
        if (string.IsNullOrEmpty(url)) { AppendLog("请输入目标 URL", "WARN"); return; }
        AppendLog($"HTTP 抓取 HTML: {url}", "INFO");
        SetStatus("抓取 HTML…", isLoading: true);
        try
        {
            // GetStringAsync throws for a non-success HTTP status as well as for network errors;
            // both are logged as FAIL below.
            var html = await _http.GetStringAsync(url);
            AppendLog($"HTML 获取成功: {html.Length} chars", "PASS");
        }
        catch (Exception ex) { AppendLog($"HTTP 抓取失败: {ex.Message}", "FAIL"); }
        finally { SetStatus("就绪", isLoading: false); }
    }

    // 一键抓取 + LLM 总结（页面抓取和总结）
    private async void BtnC_FetchAndSummarize_Click(object sender, RoutedEventArgs e)
    {
        // Three steps: fetch and extract the page text, ask the chat client for a summary, then
        // print it in fixed-width pieces.
        AppendLog("一键抓取并总结…", "INFO");
        var url = TxtC_TargetUrl.Text.Trim();
        if (string.IsNullOrEmpty(url)) { AppendLog("请输入目标 URL", "WARN"); return; }
        // Summary length defaults to 200 when the field is not a number, and language defaults to
        // Chinese when blank.
        if (!int.TryParse(TxtC_SumLen.Text.Trim(), out var sumLen)) sumLen = 200;
        var sumLang = TxtC_SumLang.Text.Trim();
        if (string.IsNullOrEmpty(sumLang)) sumLang = "中文";

        SetStatus("抓取并总结中…", isLoading: true);

        try
        {
            // Step 1: 抓取正文
            AppendLog($"  [1/3] 抓取正文: {url}", "INFO");
            // The fetch and the LLM call use separate budgets, 15 and 60 seconds, each with its
            // own token.
            using var fetchCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var result = await WebApiAdapter.FetchPageAsync(url, fetchCts.Token);
            // A result that reports success but has empty content is handled as a failure too.
            if (!result.Success || string.IsNullOrEmpty(result.Content))
            {
                AppendLog($"  抓取失败: {result.Error}", "FAIL"); return;
            }
            var title = WebApiAdapter.ExtractTitle(result.Content);
            // Main text extraction is called with 4000 and the title with no limit; the title is
            // shortened to 50 characters only for the log line.
            var mainText = WebApiAdapter.ExtractMainText(result.Content, 4000);
            AppendLog($"  [PASS] 正文抓取完成: {mainText.Length} chars  Title: {(title.Length > 50 ? title[..50] + "…" : title)}", "PASS");

            if (string.IsNullOrWhiteSpace(mainText))
            {
                AppendLog("  正文提取结果为空（页面可能为 JS 渲染或反爬）", "WARN"); return;
            }

            // Step 2: LLM 总结
            AppendLog($"  [2/3] 调用 LLM 生成摘要（语言:{sumLang} 字数:{sumLen}）…", "INFO");
            // Without a ready bridge the fetch result is still shown as a 300-character preview
            // before returning, so the HTTP half can be checked alone.
            if (!AppState.Instance.IsBridgeReady)
            {
                AppendLog("  Bridge 未就绪，跳过 LLM 摘要（可单独测试 HTTP 抓取）", "WARN");
                AppendLog($"  正文预览: {(mainText.Length > 300 ? mainText[..300] + "…" : mainText)}", "INFO");
                return;
            }

            var chatClient = BRINOTROKernelBootstrap.Instance.Pipeline?.ChatClient;
            if (chatClient is null)
            {
                AppendLog("  管线未就绪", "FAIL"); return;
            }

            // The prompt carries the language, length limit, title and extracted text.
            var prompt = $"用{sumLang}总结以下网页内容，控制在{sumLen}字以内，保留核心信息。\n\n标题：{title}\n\n正文：\n{mainText}";
            using var llmCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var summary = await chatClient.GetTextAsync(prompt, llmCts.Token);

            // Step 3: 输出摘要
            AppendLog($"  [3/3] 摘要生成完成:", "PASS");
            // The summary is logged in 80-character pieces; 170 characters give ranges 0–80,
            // 80–160 and 160–170, with Math.Min clamping the last.
            for (var i = 0; i < summary.Length; i += 80)
                AppendLog($"    {summary[i..Math.Min(i + 80, summary.Length)]}", "INFO");
            AppendLog($"  摘要长度: {summary.Length} chars", "PASS");
        }
        catch (OperationCanceledException)
        {
            // Either token's timeout ends up here, so the message names both limits.
            AppendLog("操作超时（抓取15s / LLM 60s）", "FAIL");
        }
        catch (Exception ex)
        {
            AppendLog($"一键总结失败: {ex.Message}", "FAIL");
        }
        finally { SetStatus("就绪", isLoading: false); }
    }

    // ── 模块 D: 多工具联动（网页归档模式）───────────────────────────────────────

    private async void BtnD_FetchPage_Click(object sender, RoutedEventArgs e)
    {
        var url = TxtD_FetchUrl.Text.Trim();
        if (string.IsNullOrEmpty(url)) { AppendLog("请输入 URL", "WARN"); return; }
        AppendLog($"WebApiAdapter 抓取正文: {url}", "INFO");
        SetStatus("抓取正文…", isLoading: true);
        try
        {
            // This fetch passes no timeout token, unlike the summarize flow.
            var result = await WebApiAdapter.FetchPageAsync(url, CancellationToken.None);
            if (result.Success)
            {
                // Main text is extracted with a 300 limit and then previewed at 120 characters.
                var mainText = WebApiAdapter.ExtractMainText(result.Content, 300);
                var title = WebApiAdapter.ExtractTitle(result.Content);
                AppendLog($"正文抓取成功: {mainText.Length} chars  标题: {title}", "PASS");
                var preview = mainText.Length > 120 ? mainText[..120] + "…" : mainText;
                AppendLog($"  摘要: {preview}", "INFO");
            }
            else
            {
                AppendLog($"正文提取失败: {result.Error}", "FAIL");
            }
        }
        catch (Exception ex) { AppendLog($"WebApiAdapter 异常: {ex.Message}", "FAIL"); }
        finally { SetStatus("就绪", isLoading: false); }
    }

    private async void BtnD_FetchRaw_Click(object sender, RoutedEventArgs e)
    {
        var url = TxtD_FetchUrl.Text.Trim();
        if (string.IsNullOrEmpty(url)) { AppendLog("请输入 URL", "WARN"); return; }
        AppendLog($"原始 HTML: {url}", "INFO");
        SetStatus("抓取 HTML…", isLoading: true);
        try
        {
            // Uses the same shared HttpClient field as the HTML-only fetch above and logs the
            // first 200 characters.
            var html = await _http.GetStringAsync(url);
            AppendLog($"原始 HTML: {html.Length} chars", "PASS");
            var preview = html.Length > 200 ? html[..200] + "…" : html;
            AppendLog($"  前 200 chars: {preview}", "INFO");
        }
        catch (Exception ex) { AppendLog($"原始 HTML 失败: {ex.Message}", "FAIL"); }
        finally { SetStatus("就绪", isLoading: false); }
    }

    private async void BtnD_ArchiveStatus_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("ContentArchiver 归档状态…", "INFO");
        try
        {
            // Reading Instance and discarding it forces the lazily created archiver to be built,
            // so IsInstanceCreated reports true afterwards unless construction throws.
            _ = ContentArchiver.Instance;
            AppendLog($"  ContentArchiver 已创建: {ContentArchiver.IsInstanceCreated}", "PASS");
            AppendLog($"  实例就绪（Lazy 已触发）", "INFO");
        }
        catch (Exception ex) { AppendLog($"归档状态异常: {ex.Message}", "FAIL"); }
        await Task.CompletedTask;
    }

    private async void BtnD_ArchiveManual_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("手动归档测试内容…", "INFO");
        try
        {
            var archiver = ContentArchiver.Instance;
            // A fixed request marked as a manual archive, so results from repeated clicks share
            // the same URL, title and content.
            var req = new ArchiveRequest
            {
                SourceUrl = "https://example.com/test",
                Title     = "BRINOTRO 诊断测试",
                Content   = "BRINOTRO 诊断测试归档内容",
                Source    = ArchiveSource.UserManual
            };
            var result = await archiver.ArchiveNowAsync(req);
            // ChunksWritten is logged whether or not archiving succeeded; the error text follows
            // only on failure.
            AppendLog($"手动归档: {(result.Success ? "成功" : "失败")} (chunks:{result.ChunksWritten})", result.Success ? "PASS" : "FAIL");
            if (!result.Success) AppendLog($"  错误: {result.Error}", "FAIL");
        }
        catch (Exception ex) { AppendLog($"手动归档失败: {ex.Message}", "FAIL"); }
        await Task.CompletedTask;
    }

    private async void BtnD_ArchiveSearch_Click(object sender, RoutedEventArgs e)
    {
        var query = TxtD_ArchiveQuery.Text.Trim();
        AppendLog($"[STUB] 归档检索: 「{query}」— 待实现 UI 结果列表展示", "WARN");
        try
        {
            var results = await VectorMemoryService.Instance.SearchAsync(query, 10, 0f, null, categoryPrefix: "web_");
            AppendLog($"  VectorMemory 返回 {results.Count} 条（无 UI 列表）", results.Count > 0 ? "PASS" : "WARN");
        }
        catch (Exception ex) { AppendLog($"检索异常: {ex.Message}", "FAIL"); }
    }

    // ── 模块 D: 多工具联动（订阅任务模式）───────────────────────────────────────

    private async void BtnD_AddSubscription_Click(object sender, RoutedEventArgs e)
    {
        // Both URL and cron expression must be non-blank before a task is built.
        var url = TxtD_CronUrl.Text.Trim();
        var cron = TxtD_CronExpr.Text.Trim();
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(cron))
        {
            AppendLog("请填写 URL 和 Cron 表达式", "WARN");
            return;
        }

        AppendLog($"添加订阅任务: {url} ({cron})…", "INFO");
        try
        {
            // Keywords are comma-separated, trimmed and blank entries dropped; "a, ,b" yields
            // ["a","b"].
            var keywords = TxtD_Keywords.Text.Trim().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()).Where(k => k.Length > 0).ToList();
            var def = new CronTaskDefinition
            {
                TaskName = $"订阅_{DateTime.Now:HHmmss}",
                TargetUrl = url,
                CronExpression = cron,
                Keywords = keywords,
                NotifyLevel = "normal"
            };
            // An empty id from the scheduler is read as the scheduler not being initialized.
            var taskId = await WebCronScheduler.Instance.AddTaskAsync(def, default);
            if (string.IsNullOrEmpty(taskId))
            {
                AppendLog($"添加订阅任务失败: WebCronScheduler 尚未初始化（WebCompanion 未启用）", "WARN");
                return;
            }
            AppendLog($"订阅任务已添加: {def.TaskName}  id={taskId}", "PASS");
            // Switches to tab index 5 before refreshing the cron list.
            MainTabs.SelectedIndex = 5; // 切换到 cron 列表Tab
            await RefreshCronListAsync();
        }
        catch (Exception ex) { AppendLog($"添加任务失败: {ex.Message}", "FAIL"); }
    }

    // ── 模块 E: 自动填表（CSS / JS 转义测试）───────────────────────────────────

    private void BtnE_EscapeTest_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("CSS / JS 转义测试…", "INFO");
        // Inputs cover plain text, a single quote, a double quote, a backslash and angle brackets;
        // the escaped forms are logged for inspection, each line as PASS.
        var testCases = new[] { "normal", "has'quote", "has\"dquote", "has\\backslash", "<script>" };
        foreach (var tc in testCases)
        {
            var css = FormMateExecutor.EscapeCssAttr(tc);
            var js  = FormMateExecutor.EscapeJsString(tc);
            AppendLog($"  '{tc}' → CSS:[{css}] JS:[{js}]", "PASS");
        }
        AppendLog("转义测试完成", "PASS");
    }

    // ── 模块 E: 自动填表（档案加载 / 字段匹配）────────────────────────────────

    private void BtnE_ProfileLoad_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[STUB] 加载默认档案 — 待实现 ProfileCardStore.GetDefaultAsync", "WARN");
    }

    private void BtnE_FieldMatch_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("[STUB] 字段匹配测试 — FormMateService 三阶段 LLM 路径待实现", "WARN");
    }

    private async void BtnE_ListProfiles_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("列出所有档案…", "INFO");
        try
        {
            // Loads every stored profile, logs the total, and lists at most the first 10.
            var profiles = await ProfileCardStore.Instance.GetAllProfilesAsync(CancellationToken.None);
            AppendLog($"  共 {profiles.Count} 个档案", "PASS");
            foreach (var p in profiles.Take(10))
                AppendLog($"    · [{p.ProfileId[..Math.Min(8, p.ProfileId.Length)]}…] {p.ProfileName} (Schema {p.SchemaVersion})", "INFO");
        }
        catch (Exception ex) { AppendLog($"列出档案失败: {ex.Message}", "FAIL"); }
    }

    private async void BtnE_CreateProfile_Click(object sender, RoutedEventArgs e)
    {
        AppendLog("新建测试档案…", "INFO");
        try
        {
            // Saving is skipped until the store reports it is initialized, which the message ties
            // to enabling the web companion.
            if (!ProfileCardStore.Instance.IsInitialized)
            {
                AppendLog("[WARN] ProfileCardStore 尚未初始化 — 请先启用 WebCompanion 功能（设置 → AI Router → 启用 Web 伴侣），系统将在启动时调用 InitializeAsync", "WARN");
                return;
            }
            // Uses a new GUID string as the id, a time-stamped name, two sample custom fields and
            // schema version 4.
            var card = new ProfileCard
            {
                ProfileId = Guid.NewGuid().ToString(),
                ProfileName = $"诊断测试_{DateTime.Now:HHmmss}",
                CustomFields = new Dictionary<string, string> { ["name"] = "测试用户", ["email"] = "test@brinotro.local" },
                SchemaVersion = 4
            };
            await ProfileCardStore.Instance.SaveProfileAsync(card, CancellationToken.None);
            // The GUID string is 36 characters, so taking the first 8 cannot go out of range.
            AppendLog($"档案已创建: {card.ProfileId[..8]}… [{card.ProfileName}]", "PASS");
            // Puts the new id in the profile id box so other actions in the window can use it.
            TxtE_ProfileId.Text = card.ProfileId;
        }
        catch (Exception ex) { AppendLog($"创建档案失败: {ex.Message}", "FAIL"); }
        await Task.CompletedTask;
    }
}
