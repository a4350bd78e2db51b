/*
 * Runs a three-phase connectivity check against the OC gateway through the shared
 * OCWebSocketTransport singleton and returns a ProbeReport. ExecuteProbeAsync runs the transport
 * check first, then the channels.status RPC, then a chat.send call. The first phase that fails
 * stops the run, and the remaining phases are recorded as skipped. Failures are turned into
 * suggested action items by matching substrings of each phase's Detail text, so those texts and
 * the matching code must change together. BuildReport folds the phase statuses into the worst one
 * and caches the report in _lastReport. RunAsync admits one probe at a time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Transport;

namespace BRINOTRO.TrayTool.UI.Canvas;

public sealed class CanvasConnectivityProbe
{
    /// <summary>
    /// Lazy gives a single instance that is built on first access; by default this is thread-safe.
    /// </summary>
    private static readonly Lazy<CanvasConnectivityProbe> _instance = new(() => new CanvasConnectivityProbe());

    public static CanvasConnectivityProbe Instance => _instance.Value;

    private const string Tag = "[ConnProbe]";
    private const int TransportWaitMs = 8000;
    private const int ChannelsStatusTimeoutSec = 10;
    private const int ChatSendTimeoutSec = 8;
    /// <summary>
    /// Session key sent with the chat.send probe; Phase 3 counts a "session not found" style error
    /// for this key as a pass.
    /// </summary>
    private const string ProbeSessionKey = "_brinotro_probe_connectivity_check_";

    /// <summary>
    /// One-slot gate that keeps concurrent RunAsync calls from overlapping, so only one run writes
    /// _lastReport at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first run reaches BuildReport; a run cancelled mid-phase leaves the previous
    /// report in place.
    /// </summary>
    private ProbeReport? _lastReport;

    public ProbeReport? LastReport => _lastReport;

    /// <summary>
    /// Waiting on the gate honours ct; if ct is cancelled during the wait, no probe runs. An
    /// OperationCanceledException raised by Phase 1's delay loop propagates to the caller.
    /// </summary>
    public async Task<ProbeReport> RunAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ExecuteProbeAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a probe that throws or is cancelled still frees the gate for
            // the next caller.
            _gate.Release();
        }
    }

    /// <summary>
    /// Phases run strictly in order, because each later phase needs a live transport. Logging and
    /// action items are added after each phase completes.
    /// </summary>
    private async Task<ProbeReport> ExecuteProbeAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var startedAt = DateTimeOffset.UtcNow;
        var phases = new System.Collections.Generic.List<ProbePhaseResult>();
        var actions = new System.Collections.Generic.List<ProbeActionItem>();
        // -1 means the channel count is unknown; it is only replaced when Phase 2's detail text
        // yields a number.
        int channelCount = -1;

        SpryLogger.Instance.Info(Tag, "=== 自动侦测开始 ===");

        // Phase 1: WebSocket + Handshake
        var phase1 = await ProbeTransportAsync(ct).ConfigureAwait(false);
        phases.Add(phase1);
        SpryLogger.Instance.Info(Tag, $"[Phase 1] {phase1.PhaseName}: {phase1.Status} ({phase1.ElapsedMs}ms) — {phase1.Detail}");

        if (phase1.Status == ProbePhaseStatus.Fail)
        {
            // These substrings are copied from the two Fail details built in ProbeTransportAsync:
            // the TCP-unreachable text contains 未开放 and the TCP-reachable text contains 握手未完成.
            // Anything else, such as a cancelled wait, falls to the generic advice.
            bool isConnectRefused = phase1.Detail.Contains("未开放", StringComparison.Ordinal);
            bool isHandshakeFail = phase1.Detail.Contains("握手未完成", StringComparison.Ordinal);

            if (isConnectRefused)
            {
                // Re-reads the configured endpoint so the advice shows the same port that the TCP
                // check used.
                var (_, diagPort) = ExtractOcEndpoint();
                actions.Add(new ProbeActionItem
                {
                    Severity = ProbeActionItem.ActionSeverity.Error,
                    Message  = $"OC gateway 未运行（端口 {diagPort} 未开放）",
                    HowToFix = $"① 启动 OC gateway：在命令行执行\n" +
                               $"   openclaw gateway --port {diagPort}\n" +
                               $"   或双击 %APPDATA%\\BRINOTRO\\TrayTool 中的 gateway.cmd（如果存在）\n" +
                               $"② 若已安装 OC 但未生成 gateway.cmd，请重新运行 install\\setup-oc-token.ps1\n" +
                               $"③ 若端口已被占用，在 BRINOTRO 设置 → SpryClawX 中修改 OC 地址"
                });
            }
            else if (isHandshakeFail)
            {
                actions.Add(new ProbeActionItem
                {
                    Severity = ProbeActionItem.ActionSeverity.Error,
                    Message  = "OC gateway 端口可达，但 WebSocket 握手失败",
                    HowToFix = "① 检查 OC Token 是否有效（Settings › SpryClawX › Token）\n" +
                               "② 确认 OC gateway 版本 ≥ 2026.2.26\n" +
                               "③ 尝试重新运行 install\\setup-oc-token.ps1 重置 Token"
                });
            }
            else
            {
                actions.Add(new ProbeActionItem
                {
                    Severity = ProbeActionItem.ActionSeverity.Error,
                    Message  = "SpryClawX 未连接到 OC 服务端",
                    HowToFix = "① 确认 OC gateway 正在运行（默认端口 18789）\n" +
                               "   命令：openclaw gateway --port 18789\n" +
                               "② 在 BRINOTRO 设置 → SpryClawX → 服务器地址 中验证 URL\n" +
                               "③ 检查 SpryClawX 日志（%APPDATA%\\BRINOTRO\\Logs\\spryclaw）"
                });
            }

            // Both later phases are still listed as skipped, so the report always shows three
            // phases whenever Phase 1 fails.
            phases.Add(SkippedPhase("OC 服务端 RPC 可达性"));
            phases.Add(SkippedPhase("chat.send 方法可用性"));
            return BuildReport(startedAt, sw, phases, actions, channelCount);
        }

        // Phase 2: channels.status RPC
        var phase2 = await ProbeChannelsStatusAsync(ct).ConfigureAwait(false);
        phases.Add(phase2);
        SpryLogger.Instance.Info(Tag, $"[Phase 2] {phase2.PhaseName}: {phase2.Status} ({phase2.ElapsedMs}ms) — {phase2.Detail}");

        // Parses the count back out of Phase 2's detail, for example "RPC 成功，返回 3 个频道账户" gives
        // channelCount 3. If reading the accounts failed, the detail stays "RPC 成功", nothing
        // matches, and channelCount stays -1.
        if (phase2.Status == ProbePhaseStatus.Pass || phase2.Status == ProbePhaseStatus.Warning)
        {
            // Extract channel count from detail if possible
            var m = System.Text.RegularExpressions.Regex.Match(phase2.Detail, @"(\d+)\s*个频道");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var n))
                channelCount = n;
        }

        // A Phase 2 failure includes the raw RPC error in the advice text, because this phase has
        // no finer classification.
        if (phase2.Status == ProbePhaseStatus.Fail)
        {
            actions.Add(new ProbeActionItem
            {
                Severity = ProbeActionItem.ActionSeverity.Error,
                Message  = "channels.status RPC 调用失败",
                HowToFix = "① 确认 OC Token 有效（诊断窗口 T1）\n" +
                           "② 确认 Token 包含 operator.write scope\n" +
                           "③ 详细原因: " + phase2.Detail
            });
            // Only chat.send is marked skipped here; Phase 1 and Phase 2 are already in the list.
            phases.Add(SkippedPhase("chat.send 方法可用性"));
            return BuildReport(startedAt, sw, phases, actions, channelCount);
        }

        // Phase 3: chat.send
        var phase3 = await ProbeChatSendAsync(ct).ConfigureAwait(false);
        phases.Add(phase3);
        SpryLogger.Instance.Info(Tag, $"[Phase 3] {phase3.PhaseName}: {phase3.Status} ({phase3.ElapsedMs}ms) — {phase3.Detail}");

        // A Phase 3 Warning (schema mismatch or missing scope) falls through both branches and
        // adds no action item, though it still makes the overall status Warning.
        if (phase3.Status == ProbePhaseStatus.Fail)
        {
            // Case-insensitive matching, because these substrings come from server error text
            // carried in the Detail.
            bool isUnknownMethod = phase3.Detail.Contains("unknown method", StringComparison.OrdinalIgnoreCase);
            bool isMissingScope  = phase3.Detail.Contains("missing scope", StringComparison.OrdinalIgnoreCase)
                                || phase3.Detail.Contains("operator.admin", StringComparison.OrdinalIgnoreCase);

            if (isUnknownMethod)
            {
                actions.Add(new ProbeActionItem
                {
                    Severity = ProbeActionItem.ActionSeverity.Error,
                    Message  = "OC 服务端未注册 chat.send 方法（协议版本不匹配）",
                    HowToFix = "① 确认 OC 服务端版本 ≥ 2026.2.26\n② 重启 OC 服务端后重试自动侦测"
                });
            }
            else if (isMissingScope)
            {
                actions.Add(new ProbeActionItem
                {
                    Severity = ProbeActionItem.ActionSeverity.Warning,
                    Message  = "chat.send 方法已注册，但 Token 缺少 operator.admin scope",
                    HowToFix = "① 在 OC 管理后台 → API Keys → 为当前 Token 添加 operator.admin\n" +
                               "② 或创建新 Token 并在 BRINOTRO 设置中更新"
                });
            }
            else
            {
                actions.Add(new ProbeActionItem
                {
                    Severity = ProbeActionItem.ActionSeverity.Warning,
                    Message  = "chat.send RPC 返回错误: " + phase3.Detail,
                    HowToFix = "检查 OC 服务端日志获取详细错误信息"
                });
            }
        }
        else if (phase3.Status == ProbePhaseStatus.Pass)
        {
            actions.Add(new ProbeActionItem
            {
                Severity = ProbeActionItem.ActionSeverity.Info,
                Message  = "全部探活通过 — OC 连接完全可用",
                HowToFix = null
            });
        }

        // Reached after Phase 3 with a Pass, Warning or Fail result.
        return BuildReport(startedAt, sw, phases, actions, channelCount);
    }

    // -----------------------------------------------------------------------
    // Phase 1: WebSocket + Handshake
    // -----------------------------------------------------------------------

    private static async Task<ProbePhaseResult> ProbeTransportAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        // Fast path: a transport that is already connected counts as a pass with near-zero elapsed
        // time.
        if (OCWebSocketTransport.Instance.IsConnected)
            return Pass("SpryClawX WebSocket 连通性", sw, "Transport 已连接，握手成功");

        // 等待交传层重连（最多 TransportWaitMs）
        var deadline = Environment.TickCount64 + TransportWaitMs;
        // Polls every 150 ms until the 8000 ms deadline, giving the transport's own reconnect
        // logic a chance to finish. TickCount64 is monotonic, so clock changes do not affect the
        // deadline.
        while (Environment.TickCount64 < deadline && !ct.IsCancellationRequested)
        {
            // Task.Delay throws OperationCanceledException when ct is cancelled, so a cancelled
            // probe leaves this method by exception rather than through the loop condition.
            await Task.Delay(150, ct).ConfigureAwait(false);
            if (OCWebSocketTransport.Instance.IsConnected)
                return Pass("SpryClawX WebSocket 连通性", sw, $"Transport 重连成功（等待 {sw.ElapsedMilliseconds}ms）");
        }

        // 执行 TCP 快速探测，区分"OC 未运行"与"握手错误"
        var (host, port) = ExtractOcEndpoint();
        // A quick TCP connect with a 1500 ms limit. It separates "nothing listening on the port"
        // from "port open but the WebSocket session never came up".
        bool tcpReachable = await TcpProbeAsync(host, port, timeoutMs: 1500).ConfigureAwait(false);
        SpryLogger.Instance.Debug(Tag, $"TCP探测 {host}:{port} → reachable={tcpReachable}");

        // Both outcomes are Fail; only the detail wording differs, and ExecuteProbeAsync relies on
        // that wording.
        if (!tcpReachable)
            return Fail("SpryClawX WebSocket 连通性", sw,
                $"OC gateway 端口 {port} 未开放 — OC 服务端可能未启动");

        return Fail("SpryClawX WebSocket 连通性", sw,
            $"OC gateway 端口 {port} 可达，但 WebSocket 握手未完成（Token 错误或协议不兼容）");
    }

    private static (string host, int port) ExtractOcEndpoint()
    {
        try
        {
            var cfg = ConfigurationManager.Instance.Current?.SpryClawX;
            if (cfg is null) return ("127.0.0.1", 18789);
            var uri  = new Uri(cfg.OcWsUrl);
            var host = string.IsNullOrEmpty(uri.Host) ? "127.0.0.1" : uri.Host;
            // Uri.Port is -1 when the URL has no port and the scheme has no known default; such
            // cases map to 18789.
            var port = uri.Port > 0 ? uri.Port : 18789;
            return (host, port);
        }
        catch { return ("127.0.0.1", 18789); }
    }

    /// <summary>
    /// Returns false on any exception, including refusal, DNS failure and the timeout, so the
    /// caller only learns reachable or not.
    /// </summary>
    private static async Task<bool> TcpProbeAsync(string host, int port, int timeoutMs)
    {
        try
        {
            using var tcp  = new TcpClient();
            // The source cancels the connect after timeoutMs. The caller's token is not linked in,
            // so at most 1500 ms is spent here even if the run is cancelled.
            using var cts  = new CancellationTokenSource(timeoutMs);
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
            return tcp.Connected;
        }
        catch { return false; }
    }

    // -----------------------------------------------------------------------
    // Phase 2: channels.status RPC (read-only)
    // -----------------------------------------------------------------------

    private static async Task<ProbePhaseResult> ProbeChannelsStatusAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // The linked source ends the call either when the caller cancels or after 10 s. The
            // same limit is also passed to CallAsync as its own timeout value.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(ChannelsStatusTimeoutSec));

            var result = await OCWebSocketTransport.Instance
                .CallAsync("channels.status", null, ChannelsStatusTimeoutSec, cts.Token)
                .ConfigureAwait(false);

            if (result.IsSuccess)
            {
                var detail = "RPC 成功";
                // Reading "accounts" is best-effort; a result without the array reports 0, and a
                // non-array value throws and keeps the plain detail.
                try
                {
                    var accounts = result.Result?["accounts"]?.AsArray();
                    int count    = accounts?.Count ?? 0;
                    detail = $"RPC 成功，返回 {count} 个频道账户";
                }
                catch { }
                return Pass("OC 服务端 RPC 可达性 (channels.status)", sw, detail);
            }

            return Fail("OC 服务端 RPC 可达性 (channels.status)", sw,
                result.ErrorMessage ?? "RPC 失败（无错误消息）");
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation also lands here and is reported as a timeout, because both come
            // through the linked token.
            return Fail("OC 服务端 RPC 可达性 (channels.status)", sw,
                $"RPC 超时（>{ChannelsStatusTimeoutSec}s）");
        }
        catch (Exception ex)
        {
            return Fail("OC 服务端 RPC 可达性 (channels.status)", sw, ex.Message);
        }
    }

    // -----------------------------------------------------------------------
    // Phase 3: chat.send method availability (non-destructive)
    // Strategy: send a probe message to a non-existent session.
    //   - If method is unknown    → "unknown method" error  → Fail
    //   - If method works         → success or session error → Pass (方法已注册)
    //   - If params mismatch      → "invalid param" error → Warning
    //   - If Token lacks scope    → "missing scope" error → Warning
    // -----------------------------------------------------------------------

    private static async Task<ProbePhaseResult> ProbeChatSendAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // A fresh idempotency key on each run, in 32-digit "N" format, keeps repeated probes
            // from being treated as one request.
            var parameters = new JsonObject
            {
                ["sessionKey"]   = ProbeSessionKey,
                ["message"]      = "__brinotro_connectivity_probe__",
                ["idempotencyKey"] = Guid.NewGuid().ToString("N")
            };

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(ChatSendTimeoutSec));

            var result = await OCWebSocketTransport.Instance
                .CallAsync("chat.send", parameters, ChatSendTimeoutSec, cts.Token)
                .ConfigureAwait(false);

            // 若成功调用，方法已注册且有写权限 → 最佳结果
            if (result.IsSuccess)
                return Pass("chat.send 方法可用性", sw, "方法已注册，权限完整");

            // A null error message becomes empty, which matches none of the checks below and ends
            // as a Fail with an empty detail.
            var errMsg = result.ErrorMessage ?? "";

            // 方法已注册且通过参数 / scope 校验，因 probe 会话不存在而失败,
            // 这是预期的成功探针
            if (errMsg.Contains("session", StringComparison.OrdinalIgnoreCase)
                || errMsg.Contains("not found", StringComparison.OrdinalIgnoreCase)
                || errMsg.Contains("does not exist", StringComparison.OrdinalIgnoreCase))
            {
                // The checks are ordered: any error mentioning "session", "not found" or "does not
                // exist" counts as a pass before the param or scope checks run. For example,
                // "invalid param: sessionKey" would pass here.
                return Pass("chat.send 方法可用性", sw, "方法已注册，权限完整（probe 会话不存在，符合预期）");
            }

            // 参数 schema 不匹配,但方法已注册且响应语义明确
            // → Warning,不阻断全局上线
            if (errMsg.Contains("invalid", StringComparison.OrdinalIgnoreCase)
                && errMsg.Contains("param", StringComparison.OrdinalIgnoreCase))
            {
                // Built inline because the helpers only create Pass and Fail results; Warning uses
                // the ⚠ icon.
                return new ProbePhaseResult
                {
                    PhaseName = "chat.send 方法可用性",
                    Icon      = "⚠",
                    Status    = ProbePhaseStatus.Warning,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    Detail    = "方法已注册但参数 schema 不匹配（协议版本差异）: " + errMsg
                };
            }

            // Checked after the param test, so an error containing both "invalid param" and
            // "missing scope" is reported as a schema mismatch.
            if (errMsg.Contains("missing scope", StringComparison.OrdinalIgnoreCase)
                || errMsg.Contains("operator.admin", StringComparison.OrdinalIgnoreCase))
            {
                return new ProbePhaseResult
                {
                    PhaseName = "chat.send 方法可用性",
                    Icon      = "⚠",
                    Status    = ProbePhaseStatus.Warning,
                    ElapsedMs = sw.ElapsedMilliseconds,
                    Detail    = "方法已注册，但 Token 缺少 operator.admin scope: " + errMsg
                };
            }

            // Both this branch and the one below are Fail. The prefix here adds context, and
            // ExecuteProbeAsync then matches "unknown method" in the detail.
            if (errMsg.Contains("unknown method", StringComparison.OrdinalIgnoreCase))
            {
                return Fail("chat.send 方法可用性", sw,
                    "OC 服务端不识别 chat.send 方法: " + errMsg);
            }

            return Fail("chat.send 方法可用性", sw, errMsg);
        }
        catch (OperationCanceledException)
        {
            // Covers both the 8 s limit and caller cancellation through the linked token.
            return Fail("chat.send 方法可用性", sw, $"RPC 超时（>{ChatSendTimeoutSec}s）");
        }
        catch (Exception ex)
        {
            return Fail("chat.send 方法可用性", sw, ex.Message);
        }
    }

    // -----------------------------------------------------------------------
    // Report builder
    // -----------------------------------------------------------------------

    private ProbeReport BuildReport(
        DateTimeOffset startedAt,
        Stopwatch sw,
        System.Collections.Generic.List<ProbePhaseResult> phases,
        System.Collections.Generic.List<ProbeActionItem> actions,
        int channelCount)
    {
        // The stopwatch started in ExecuteProbeAsync, so TotalElapsedMs covers every phase that
        // actually ran, including Phase 1's wait.
        sw.Stop();

        // 全局状态取最差值
        var overall = ProbePhaseStatus.Skipped;
        // Worst-of fold: Fail ends the loop at once, Warning sticks once seen, and Pass only
        // raises from Skipped. For example, Pass, Warning, Pass gives Warning; an all-Skipped or
        // empty list stays Skipped.
        foreach (var p in phases)
        {
            if (p.Status == ProbePhaseStatus.Fail) { overall = ProbePhaseStatus.Fail; break; }
            if (p.Status == ProbePhaseStatus.Warning) overall = ProbePhaseStatus.Warning;
            else if (p.Status == ProbePhaseStatus.Pass && overall != ProbePhaseStatus.Warning) overall = ProbePhaseStatus.Pass;
        }

        var summary = overall switch
        {
            ProbePhaseStatus.Pass    => "全部通过 — 连接完全可用",
            ProbePhaseStatus.Warning => "部分通过 — 连接可用但存在限制",
            ProbePhaseStatus.Fail    => "探活失败 — 请查看建议项",
            _                        => "探活已跳过"
        };

        var report = new ProbeReport
        {
            StartedAt    = startedAt,
            Phases       = phases,
            TotalElapsedMs = sw.ElapsedMilliseconds,
            Summary      = summary,
            OverallStatus = overall,
            Actions      = actions,
            ChannelCount = channelCount
        };

        // Written while RunAsync holds the gate; LastReport reads this field without the gate.
        _lastReport = report;
        SpryLogger.Instance.Info(Tag, $"=== 自动侦测完成 [{overall}] {summary} ({sw.ElapsedMilliseconds}ms) ===");
        return report;
    }

    // -----------------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------------

    private static ProbePhaseResult Pass(string name, Stopwatch sw, string detail)
        => new() { PhaseName = name, Icon = "✓", Status = ProbePhaseStatus.Pass,    ElapsedMs = sw.ElapsedMilliseconds, Detail = detail };

    /// <summary>
    /// ElapsedMs is read from the phase's own stopwatch when the result is built, so each phase
    /// reports its own duration.
    /// </summary>
    private static ProbePhaseResult Fail(string name, Stopwatch sw, string detail)
        => new() { PhaseName = name, Icon = "✕", Status = ProbePhaseStatus.Fail,    ElapsedMs = sw.ElapsedMilliseconds, Detail = detail };

    /// <summary>
    /// Skipped phases report zero time and a fixed "previous phase failed" detail.
    /// </summary>
    private static ProbePhaseResult SkippedPhase(string name)
        => new() { PhaseName = name, Icon = "—", Status = ProbePhaseStatus.Skipped, ElapsedMs = 0, Detail = "前置阶段失败，跳过" };
}
