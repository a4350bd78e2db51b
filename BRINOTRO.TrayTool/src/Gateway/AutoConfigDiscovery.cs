/*
 * Discovers local endpoints for the OC WebSocket, the OC HTTP API and an Ollama server, and can
 * write them back into the router configuration. RunStrategyAsync splits a strategy bit set into
 * up to four probes: config files, process listening ports, a local port scan and an IPC push. It
 * runs them in parallel through a per-strategy 30-second cooldown and merges their results field
 * by field in that fixed order. The probes share helpers: a short TCP connect check, a WebSocket
 * upgrade probe, an HTTP API probe and an Ollama model listing ranked by keyword. The IPC probe
 * needs NotifyUnityConfigPush to be called from outside while it waits, and ApplyToConfig is a
 * separate step the caller runs on a result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Gateway
{
    /// <summary>
    /// 网关自动配置发现器（MVP）。
    ///
    /// 端口分配归属权（2026-05-30 拍板）：
    ///   OC WS  = OC 自管       → brinotro-oc 端口分配 18790+
    ///   OC HTTP= OC 内置       → 按 WS 端口推算（+1 / +1000）
    ///   Ollama = Ollama 客户端自主连 → 引擎只探测/使用，绝不参与端口分配
    ///
    /// 发现策略（按策略位标志并行执行）：
    ///   ① FileHints   — 读 OC/Ollama 配置文件（最快）
    ///   ② Process+Port — 枚举进程监听端口（冷启动应急）
    ///   ③ LocalScan   — TCP/WS 探测候选端口扫描（兜底）
    ///   ④ UnityIpc    — 等待 Unity/SDK 通过 OC 全双工 IPC 推送（架构二）
    /// </summary>
    public sealed class AutoConfigDiscovery
    {
        // ── 11 端口扫描范围（2026-05-31 拍板） ────────────────────────────
        // 候选: 18789-18792(已知占用) + 18780-18783(扫描/服务) + 18795,18799-18800
        private static readonly int[] OcWsScanPorts = { 18789, 18790, 18791, 18792, 18780, 18781, 18782, 18783, 18795, 18799, 18800 };

        /// <summary>
        /// Minimum seconds between two completed runs of the same strategy flag; inside this window
        /// RunWithCooldownAsync returns an empty result instead of probing.
        /// </summary>
        private const int CooldownSec = 30;
        /// <summary>
        /// Connect budget for each TCP check; LocalScan probes every candidate port this way before
        /// any slower HTTP request is made.
        /// </summary>
        private const int TcpProbeTimeoutMs    = 80;    // 端口存在性快速 TCP 检测
        /// <summary>
        /// Whole-request timeout for the OC HTTP API probe.
        /// </summary>
        private const int HttpProbeTimeoutMs   = 1500;
        /// <summary>
        /// Default Ollama port; it is also excluded from OC HTTP candidates so that an Ollama
        /// server is never taken for the OC HTTP API.
        /// </summary>
        private const int OllamaPort           = 11434;

        /// <summary>
        /// Raised for every successfully parsed push, whether or not a RunUnityIpcAsync wait is in
        /// progress.
        /// </summary>
        public event EventHandler<AutoConfigResult>? UnityConfigReceived;
        /// <summary>
        /// Entry point for the IPC receiver: parses the payload, raises UnityConfigReceived and
        /// completes the pending wait, if any; a parse failure faults the wait instead, which
        /// RunWithCooldownAsync turns into an empty result with an exception diagnostic.
        /// </summary>
        public void NotifyUnityConfigPush(string jsonData)
        {
            // The TrySet calls do nothing when the wait already ended by timeout or cancellation,
            // so a late push only raises the event.
            try { var r = ParseUnityConfigPayload(jsonData); Logger.Info($"[AutoDiscover][UnityIpc] 收到 Unity 推送: OcWs={r.OcWsUrl} Ollama={r.OllamaBaseUrl} model={r.OllamaBestModel}"); UnityConfigReceived?.Invoke(this, r); _unityIpcTcs?.TrySetResult(r); }
            catch (Exception ex) { Logger.Warning($"[AutoDiscover][UnityIpc] 解析失败: {ex.Message}"); _unityIpcTcs?.TrySetException(ex); }
        }
        /// <summary>
        /// Upper bound on how long the UnityIpc strategy holds up RunStrategyAsync; all parts are
        /// awaited together, so a request including this flag takes up to this long when nothing is
        /// pushed, unless the flag is in cooldown.
        /// </summary>
        private const int UnityIpcWaitSec                = 8;     // 等待 Unity 推送的最大秒数

        private readonly SemaphoreSlim _lock = new(1, 1);
        /// <summary>
        /// Time of the last completed run per single strategy flag, read and written by
        /// RunWithCooldownAsync and cleared by ResetCooldownForTesting.
        /// </summary>
        private readonly Dictionary<AutoDiscoverStrategy, DateTime> _lastRun = new();
        /// <summary>
        /// The wait currently opened by RunUnityIpcAsync; each run replaces it, and it is the
        /// object NotifyUnityConfigPush completes.
        /// </summary>
        private TaskCompletionSource<AutoConfigResult>? _unityIpcTcs;

        // ── 单例 ─────────────────────────────────────────────────────────────

        public static AutoConfigDiscovery Instance { get; } = new();

        /// <summary>
        /// Private so the static Instance is the only object, which keeps the cooldown table and
        /// the pending IPC wait shared by all callers.
        /// </summary>
        private AutoConfigDiscovery() { }

        // ── 公共事件 ──────────────────────────────────────────────────────────

        /// <summary>发现完成（无论成功失败）</summary>
        public event EventHandler<AutoConfigResult>? DiscoveryCompleted;

        // ── 公共方法 ──────────────────────────────────────────────────────────

        /// <summary>
        /// 执行单个或多个策略的发现（按策略位标志并行）。
        /// 返回合并去重后的结果（各字段取第一个非空值）。
        /// </summary>
        public async Task<AutoConfigResult> RunStrategyAsync(
            AutoDiscoverStrategy strategy,
            CancellationToken ct = default)
        {
            // None returns at once, before timing, logging or raising DiscoveryCompleted.
            if (strategy == AutoDiscoverStrategy.None)
                return new AutoConfigResult { Strategy = strategy };

            var sw   = Stopwatch.StartNew();
            var diag = new List<string>();

            // 把组合策略拆成单项并行跑
            var tasks = new List<Task<AutoConfigResult>>();
            // Each strategy writes to its own list, so parallel probes never append to one list at
            // the same time; the lists are joined after all of them finish.
            var parts = new List<List<string>>();
            // Registers a fresh diagnostics list in call order, so the joined log follows
            // FileHints, ProcessPort, LocalScan, UnityIpc regardless of which probe finishes
            // first.
            Task<AutoConfigResult> RunPart(AutoDiscoverStrategy flag, Func<List<string>, Task<AutoConfigResult>> work)
            {
                var part = new List<string>();
                parts.Add(part);
                return RunWithCooldownAsync(flag, () => work(part), part);
            }

            // These checks run in a fixed order, and that order becomes the order of the results
            // array, which decides whose value wins in MergeResults.
            if ((strategy & AutoDiscoverStrategy.FileHints) != 0)
                tasks.Add(RunPart(AutoDiscoverStrategy.FileHints, l => RunFileHintsAsync(l, ct)));
            if ((strategy & AutoDiscoverStrategy.ProcessPort) != 0)
                tasks.Add(RunPart(AutoDiscoverStrategy.ProcessPort, l => RunProcessPortAsync(l, ct)));
            if ((strategy & AutoDiscoverStrategy.LocalScan) != 0)
                tasks.Add(RunPart(AutoDiscoverStrategy.LocalScan, l => RunLocalScanAsync(l, ct)));
            if ((strategy & AutoDiscoverStrategy.UnityIpc) != 0)
                tasks.Add(RunPart(AutoDiscoverStrategy.UnityIpc, l => RunUnityIpcAsync(l, ct)));

            // Reached when the value carries only bits that none of the four checks recognise;
            // returns without raising DiscoveryCompleted.
            if (tasks.Count == 0)
                return new AutoConfigResult { Strategy = strategy };

            // Every part goes through RunWithCooldownAsync, which turns cancellation and probe
            // exceptions into empty results, so one failing strategy still leaves the others'
            // findings to merge.
            var results = await Task.WhenAll(tasks);
            foreach (var part in parts) diag.AddRange(part);
            // Elapsed covers the whole parallel run, roughly the slowest strategy rather than a
            // sum of all of them.
            var merged  = MergeResults(results, strategy, sw.Elapsed, diag);

            Logger.Info($"[AutoDiscover] 完成 strategy={strategy} elapsed={sw.ElapsedMilliseconds}ms found={merged.IsAnyFound}");
            // Raised after merging, also when nothing was found.
            DiscoveryCompleted?.Invoke(this, merged);
            return merged;
        }

        /// <summary>
        /// Unity 推送配置解析。解析 JSON 载荷，提取 OC 和 Ollama 配置。
        /// schema:
        /// {
        ///   "oc": { "wsUrl": "ws://127.0.0.1:18790", "httpApiUrl": "http://127.0.0.1:11435", "httpApiEnabled": true, "version": "2026.3.11" },
        ///   "ol": { "baseUrl": "http://127.0.0.1:11435", "models": ["qwen2:7b"], "defaultModel": "qwen2:7b" }
        /// }
        /// </summary>
        private static AutoConfigResult ParseUnityConfigPayload(string jsonData)
        {
            // Both sections are optional: a missing "oc" or "ol" object leaves its fields null and
            // the model list empty.
            var diag = new List<string>();
            string? ocWsUrl = null, ocHttpApiUrl = null, ocVer = null;
            string? olUrl = null; List<string> olModels = new(); string? olBest = null;
            bool ocHttpEnabled = false;

            // Invalid JSON throws here, and a property of the wrong JSON type throws in GetString
            // or GetBoolean below; NotifyUnityConfigPush catches either and faults the wait.
            using var doc = JsonDocument.Parse(jsonData);
            var root = doc.RootElement;

            if (root.TryGetProperty("oc", out var oc))
            {
                ocWsUrl = oc.TryGetProperty("wsUrl", out var ows) ? ows.GetString() : null;
                ocHttpApiUrl = oc.TryGetProperty("httpApiUrl", out var oh) ? oh.GetString() : null;
                // A missing httpApiEnabled counts as false.
                ocHttpEnabled = oc.TryGetProperty("httpApiEnabled", out var he) && he.GetBoolean();
                ocVer = oc.TryGetProperty("version", out var ov) ? ov.GetString() : null;
                diag.Add($"[UnityIpc] OC: ws={ocWsUrl} http={ocHttpApiUrl} httpEnabled={ocHttpEnabled} ver={ocVer}");
            }

            if (root.TryGetProperty("ol", out var ol))
            {
                olUrl = ol.TryGetProperty("baseUrl", out var ou) ? ou.GetString() : null;
                // Empty or null entries are dropped; an entry that is not a string throws.
                if (ol.TryGetProperty("models", out var om))
                    foreach (var m in om.EnumerateArray()) { var ms = m.GetString(); if (!string.IsNullOrEmpty(ms)) olModels.Add(ms); }
                if (ol.TryGetProperty("defaultModel", out var od)) olBest = od.GetString();
                // A missing or null defaultModel falls back to the keyword ranking over the pushed
                // list, and stays null when that list is empty.
                if (olBest == null) olBest = PickBestOllamaModel(olModels);
                diag.Add($"[UnityIpc] Ollama: url={olUrl} models=[{string.Join(",", olModels)}] best={olBest}");
            }

            // The HTTP URL is kept only when httpApiEnabled is true, so a pushed URL with the flag
            // false or absent yields a null OcHttpApiUrl.
            return new AutoConfigResult {
                OcWsUrl = ocWsUrl, OcHttpApiUrl = ocHttpEnabled ? ocHttpApiUrl : null, OcHttpEnabled = ocHttpEnabled, OcVersion = ocVer,
                OllamaBaseUrl = olUrl, OllamaModels = olModels, OllamaBestModel = olBest,
                Strategy = AutoDiscoverStrategy.UnityIpc, Diagnostics = diag
            };
        }
        /// <summary>
        /// ④ Unity 推送监听（架构二：OC IPC 全双工）。
        /// 等待 Unity/SDK 通过 OC 的 IPC 通道推送 oc_ol_config 消息，
        /// 超时则返回空结果。IPC 接收通过 NotifyUnityConfigPush 触发。
        /// </summary>
        private async Task<AutoConfigResult> RunUnityIpcAsync(List<string> diag, CancellationToken ct)
        {
            // Probes nothing itself; it only waits for NotifyUnityConfigPush.
            diag.Add($"[UnityIpc] 等待 Unity 推送 oc_ol_config 消息（最长 {UnityIpcWaitSec}s）…");
            // Continuations run asynchronously, so the thread calling NotifyUnityConfigPush does
            // not run this method's remaining code when it completes the task.
            _unityIpcTcs = new TaskCompletionSource<AutoConfigResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Outside cancellation cancels the task; the await below then throws, and
            // RunWithCooldownAsync reports it as cancelled without recording a cooldown.
            ct.Register(() => _unityIpcTcs.TrySetCanceled());
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(UnityIpcWaitSec));
            // A timeout completes the wait normally with an empty result carrying one diagnostic,
            // so unlike cancellation it counts as a completed run and starts the cooldown.
            cts.Token.Register(() => _unityIpcTcs.TrySetResult(new AutoConfigResult { Strategy = AutoDiscoverStrategy.UnityIpc, Diagnostics = new[] { $"[UnityIpc] {UnityIpcWaitSec}s 内未收到 Unity 推送，超时" } }));

            // Whichever comes first wins (a push, the 8-second timer or cancellation); later
            // attempts to complete the task are ignored.
            var result = await _unityIpcTcs.Task;
            // Copies the pushed result's own diagnostics, or the timeout note, into this
            // strategy's list.
            diag.AddRange(result.Diagnostics);
            diag.Add(result.IsAnyFound ? $"[UnityIpc] ✓ 发现: OcWs={result.OcWsUrl} Ollama={result.OllamaBaseUrl}" : "[UnityIpc] ✗ 未收到有效配置");
            return result;
        }

        // ── 策略 ① FileHints（文件提示）───────────────────────────────────

        /// <summary>
        /// ① 文件提示策略。
        /// 读 OC 自身的运行时配置文件（wsPort/httpPort）和标准 Ollama 配置文件，
        /// 无需进程枚举因此最快。
        ///
        /// OC 配置文件路径（按顺序）：
        ///   %LOCALAPPDATA%\OpenClaw\runtime.json
        ///   %APPDATA%\OpenClaw\runtime.json
        ///   %LOCALAPPDATA%\BRINOTRO\openclaw_runtime.json
        /// Ollama 标准路径：
        ///   %APPDATA%\ollama\config.json
        ///   ~/.ollama/config.json
        /// </summary>
        private async Task<AutoConfigResult> RunFileHintsAsync(List<string> diag, CancellationToken ct)
        {
            // Reads OC runtime files in the listed order, then Ollama config files, confirming
            // each port with a TCP connect, and finally tries the default Ollama port if no file
            // led to a reachable server.
            diag.Add("[FileHints] 读取 OC/Ollama 配置文件…");
            var sw = Stopwatch.StartNew();

            string? ocWsUrl = null, ocHttpApiUrl = null, ocVer = null;
            string? ollamaUrl = null;
            List<string> ollamaModels = new();
            string?  ollamaBestModel = null;

            // ── OC 配置文件探测 ──
            var ocConfigCandidates = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OpenClaw", "runtime.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),     "OpenClaw", "runtime.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRINOTRO", "openclaw_runtime.json"),
            };

            // Values found in an earlier file stay unless a later file overwrites them; the loop
            // ends only once a reachable WS port is found.
            foreach (var path in ocConfigCandidates)
            {
                // Missing files are skipped without a diagnostic.
                if (!File.Exists(path)) continue;
                try
                {
                    // A read or parse error, cancellation, or a port value that is not a JSON
                    // integer lands in the catch below, and the loop moves on to the next file.
                    var json = await File.ReadAllTextAsync(path, ct);
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    var root = doc.RootElement;

                    // runtime.json 形如：
                    // { "wsPort": 18790, "httpPort": 11435, "version": "2026.3.11" }
                    int wsPort = 0, httpPort = 0;
                    // Alternative key names are tried in order and the first present one wins; a
                    // file holding both "port" and "wsPort" uses wsPort.
                    foreach (var key in new[] { "wsPort", "ws_port", "websocketPort", "port" })
                        if (root.TryGetProperty(key, out var wp)) { wsPort = wp.GetInt32(); break; }
                    foreach (var key in new[] { "httpPort", "http_port", "apiPort", "httpApiPort" })
                        if (root.TryGetProperty(key, out var hp)) { httpPort = hp.GetInt32(); break; }
                    if (root.TryGetProperty("version", out var ver)) ocVer = ver.GetString();

                    // A port of 0 or a missing key leaves the WS URL unset for this file.
                    if (wsPort > 0)
                    {
                        // A port named in the file is accepted if anything accepts a TCP
                        // connection there; this strategy does not attempt a WebSocket handshake.
                        if (await IsTcpOpenAsync("127.0.0.1", wsPort, TcpProbeTimeoutMs, ct))
                        {
                            ocWsUrl = $"ws://127.0.0.1:{wsPort}";
                            diag.Add($"[FileHints] ✓ OC WS 从 {path}: {ocWsUrl}");
                        }
                    }
                    // Skips the Ollama port so that a runtime file pointing at it does not set the
                    // OC HTTP URL.
                    if (httpPort > 0 && httpPort != OllamaPort)
                    {
                        if (await IsTcpOpenAsync("127.0.0.1", httpPort, TcpProbeTimeoutMs, ct))
                        {
                            ocHttpApiUrl = $"http://127.0.0.1:{httpPort}";
                            diag.Add($"[FileHints] ✓ OC HTTP 从 {path}: {ocHttpApiUrl}");
                        }
                    }

                    // A file yielding only an HTTP URL does not stop the loop, so a later file may
                    // still supply the WS port and may replace the HTTP URL and version.
                    if (ocWsUrl != null) break; // 找到就不继续读其他文件
                }
                catch (Exception ex) { diag.Add($"[FileHints] 读取 {path} 失败: {ex.Message}"); }
            }

            // ── Ollama 配置文件探测 ──
            var ollamaCfgPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ollama", "config.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),     ".ollama", "config.json"),
            };

            foreach (var path in ollamaCfgPaths)
            {
                if (!File.Exists(path)) continue;
                try
                {
                    var json = await File.ReadAllTextAsync(path, ct);
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    // Without a port key the default Ollama port is assumed.
                    int port = OllamaPort;
                    foreach (var key in new[] { "port", "listen_port", "bind_port" })
                        if (root.TryGetProperty(key, out var pv)) { port = pv.GetInt32(); break; }

                    // An unreachable configured port moves on to the next file and, if none
                    // succeeds, to the default-port fallback below.
                    if (await IsTcpOpenAsync("127.0.0.1", port, TcpProbeTimeoutMs, ct))
                    {
                        ollamaUrl    = $"http://127.0.0.1:{port}";
                        // A failed model listing gives an empty list but keeps the URL, so the URL
                        // can be set while the best model is null.
                        ollamaModels = await FetchOllamaModelsAsync(ollamaUrl, ct);
                        ollamaBestModel = PickBestOllamaModel(ollamaModels);
                        diag.Add($"[FileHints] ✓ Ollama 从 {path}: {ollamaUrl}  best={ollamaBestModel}");
                        break;
                    }
                }
                catch (Exception ex) { diag.Add($"[FileHints] Ollama 配置读取失败: {ex.Message}"); }
            }

            // 回退到 Ollama 标准端口
            if (ollamaUrl == null)
            {
                // Runs only when no config file led to a reachable server.
                if (await IsTcpOpenAsync("127.0.0.1", OllamaPort, TcpProbeTimeoutMs, ct))
                {
                    ollamaUrl    = $"http://127.0.0.1:{OllamaPort}";
                    ollamaModels = await FetchOllamaModelsAsync(ollamaUrl, ct);
                    ollamaBestModel = PickBestOllamaModel(ollamaModels);
                    diag.Add($"[FileHints] ✓ Ollama 标准端口探测: {ollamaUrl}  best={ollamaBestModel}");
                }
            }

            diag.Add($"[FileHints] 完成，耗时 {sw.ElapsedMilliseconds}ms");
            // OcHttpEnabled simply mirrors whether an HTTP URL was confirmed.
            return new AutoConfigResult
            {
                OcWsUrl        = ocWsUrl,
                OcHttpApiUrl   = ocHttpApiUrl,
                OcHttpEnabled  = ocHttpApiUrl != null,
                OcVersion      = ocVer,
                OllamaBaseUrl  = ollamaUrl,
                OllamaModels   = ollamaModels,
                OllamaBestModel= ollamaBestModel,
                Strategy       = AutoDiscoverStrategy.FileHints,
                Elapsed        = sw.Elapsed,
                Diagnostics    = diag
            };
        }

        // ── 策略 ③ LocalScan（本机端口扫描）─────────────────────────────────

        /// <summary>
        /// ③ 本机端口扫描策略。
        ///
        /// 归属说明（2026-05-30 拍板）：
        ///   OC WS  → OC 自管；本策略扫描候选端口列表并做 WS 握手验证
        ///   OC HTTP → 按发现的 WS 端口推算（+1 / +1000）及固定端口 11435
        ///   Ollama  → Ollama 客户端自主连 11434；引擎只探测/使用，不预写配置
        ///
        /// 对抗漂移：只要 OC 或 Ollama 起来就能被发现，无需 OC 侧主动推送。
        /// </summary>
        private async Task<AutoConfigResult> RunLocalScanAsync(List<string> diag, CancellationToken ct)
        {
            // Scans a fixed port list for the OC WebSocket, derives OC HTTP candidates from the
            // port it finds, and checks the default Ollama port; it needs neither files nor
            // process access.
            diag.Add("[LocalScan] 开始本地端口扫描…");
            var sw = Stopwatch.StartNew();

            // ── 1. TCP 快速预筛：并行找出扫描范围内可连接的端口 ──
            var ocCands = await Task.WhenAll(OcWsScanPorts.Select(async port =>
            {
                // All candidate ports are probed at once, so this step takes about one TCP timeout
                // rather than one per port.
                var open = await IsTcpOpenAsync("127.0.0.1", port, TcpProbeTimeoutMs, ct);
                return (port, open);
            })).ContinueWith(t => t.Result.Where(r => r.open).Select(r => r.port).ToList());

            // Open ports keep the order of OcWsScanPorts, not numeric order.
            diag.Add($"[LocalScan] OC WS 候选端口扫描: 找到 {ocCands.Count} 个开放端口: [{string.Join(",", ocCands)}]");

            // ── 2. OC 链：对已发现的开放端口做 WS 握手验证 ──
            string? ocWsUrl = null;

            // Handshakes are tried one port at a time and the first accepted port wins; with 18780
            // and 18790 both open, 18790 is tried first because it comes earlier in the list.
            foreach (var port in ocCands)
            {
                if (ct.IsCancellationRequested) break;
                // A port that accepts TCP but gives another status, or no answer within 400 ms, is
                // skipped.
                if (await ProbeOcWsHandshakeAsync(port, 400, ct))
                {
                    ocWsUrl = $"ws://127.0.0.1:{port}";
                    diag.Add($"[LocalScan] ✓ OC WS 确认: {ocWsUrl}");
                    break;
                }
            }

            if (ocWsUrl == null)
                diag.Add("[LocalScan] OC WS 未找到（端口未开放或 WS 握手失败）");

            // OC HTTP：按 WS 端口推算
            string? ocHttpApiUrl = null;
            // HTTP probing runs only after a WS port is confirmed.
            if (ocWsUrl != null)
            {
                var wsPort   = ExtractPort(ocWsUrl);
                // For WS port 18790 the candidates are 18791, 19790 and 11435, in that order; the
                // filter removes the Ollama port and Distinct removes a port that two formulas
                // produce twice.
                var httpPort = wsPort + 1000;
                // 同时额外探测常见固定端口
                var httpCandidates = new[] { wsPort + 1, httpPort, 11435 }
                    .Where(p => p != OllamaPort).Distinct().ToArray();

                foreach (var hPort in httpCandidates)
                {
                    if (ct.IsCancellationRequested) break;
                    // A cheap TCP check comes first, so the 1.5 s HTTP probe only reaches ports
                    // that accept connections.
                    if (!await IsTcpOpenAsync("127.0.0.1", hPort, TcpProbeTimeoutMs, ct)) continue;
                    // Any status below 500 on /v1/models counts as the API, so 404 is accepted
                    // while 503 is not.
                    if (await ProbeOcHttpApiAsync($"http://127.0.0.1:{hPort}", ct))
                    {
                        ocHttpApiUrl = $"http://127.0.0.1:{hPort}";
                        diag.Add($"[LocalScan] ✓ OC HTTP API: {ocHttpApiUrl}");
                        break;
                    }
                }
            }

            // ── Ollama 链：单端口 11434，TCP 探测后拉取模型列表 ──
            string?       ollamaUrl       = null;
            var           ollamaModels    = new List<string>();
            string?       ollamaBestModel = null;

            // Here Ollama is looked for only on its default port, whether or not OC was found.
            if (await IsTcpOpenAsync("127.0.0.1", OllamaPort, TcpProbeTimeoutMs, ct))
            {
                ollamaUrl    = $"http://127.0.0.1:{OllamaPort}";
                ollamaModels = await FetchOllamaModelsAsync(ollamaUrl, ct);
                ollamaBestModel = PickBestOllamaModel(ollamaModels);
                diag.Add($"[LocalScan] ✓ Ollama: {ollamaUrl}  models=[{string.Join(",", ollamaModels)}]  best={ollamaBestModel}");
            }
            else
            {
                diag.Add($"[LocalScan] Ollama 端口 {OllamaPort} 未监听");
            }

            diag.Add($"[LocalScan] 完成，耗时 {sw.ElapsedMilliseconds}ms");
            return new AutoConfigResult
            {
                OcWsUrl         = ocWsUrl,
                OcHttpApiUrl    = ocHttpApiUrl,
                OcHttpEnabled   = ocHttpApiUrl != null,
                OllamaBaseUrl   = ollamaUrl,
                OllamaModels    = ollamaModels,
                OllamaBestModel = ollamaBestModel,
                Strategy        = AutoDiscoverStrategy.LocalScan,
                Elapsed         = sw.Elapsed,
                Diagnostics     = diag
            };
        }

        // ── 策略 ② ProcessPort（进程枚举 + 监听端口）──────────────────────

        /// <summary>
        /// ② 进程+端口策略。
        /// 通过枚举 OC/Ollama 进程，再用 netstat 匹配其 PID 的监听端口，
        /// 比盲扫快，但需要进程已在运行（冷启动应急用）。
        /// </summary>
        private async Task<AutoConfigResult> RunProcessPortAsync(List<string> diag, CancellationToken ct)
        {
            // Finds running processes by name, reads their listening ports from netstat and
            // confirms the OC WebSocket with a handshake; Ollama is checked only on its default
            // port, and only when an Ollama process exists.
            diag.Add("[ProcessPort] 枚举进程监听端口…");
            var sw = Stopwatch.StartNew();
            string? ocWsUrl = null, ollamaUrl = null;
            var     ollamaModels = new List<string>();
            string? ollamaBestModel = null;

            // ── 枚举 OC 相关进程 ──
            var allProcs    = Process.GetProcesses();
            // Case-insensitive substring match on the process name, so names with extra prefixes
            // or suffixes also count.
            var ocProcs     = allProcs.Where(p =>
                p.ProcessName.Contains("OpenClaw", StringComparison.OrdinalIgnoreCase)  ||
                p.ProcessName.Contains("openclaw",  StringComparison.OrdinalIgnoreCase) ||
                p.ProcessName.Contains("brinotro-oc",  StringComparison.OrdinalIgnoreCase)).ToList();
            // Ollama processes must match one of two names exactly, ignoring case.
            var olProcs = allProcs.Where(p =>
                p.ProcessName.Equals("ollama", StringComparison.OrdinalIgnoreCase) ||
                p.ProcessName.Equals("ollama_llama_server", StringComparison.OrdinalIgnoreCase)).ToList();

            diag.Add($"[ProcessPort] OC 进程: {ocProcs.Count} 个  OL 进程: {olProcs.Count} 个");

            // ── 用 netstat 获取监听端口（按PID过滤）──
            if (ocProcs.Count > 0)
            {
                // The netstat output is filtered against this set of process IDs.
                var pids      = ocProcs.Select(p => p.Id).ToHashSet();
                var wsPorts   = await GetProcessListenPortsAsync(pids, ct);
                diag.Add($"[ProcessPort] OC 监听端口: [{string.Join(",", wsPorts)}]");

                // Only the first six listening ports in netstat order get a handshake, which caps
                // this step at six 400 ms probes.
                foreach (var port in wsPorts.Take(6))
                {
                    if (ct.IsCancellationRequested) break;
                    if (await ProbeOcWsHandshakeAsync(port, 400, ct))
                    {
                        ocWsUrl = $"ws://127.0.0.1:{port}";
                        diag.Add($"[ProcessPort] ✓ OC WS: {ocWsUrl}");
                        break;
                    }
                }
            }

            // A running Ollama process that listens somewhere other than the default port is not
            // detected here.
            if (olProcs.Count > 0 && await IsTcpOpenAsync("127.0.0.1", OllamaPort, TcpProbeTimeoutMs, ct))
            {
                ollamaUrl    = $"http://127.0.0.1:{OllamaPort}";
                ollamaModels = await FetchOllamaModelsAsync(ollamaUrl, ct);
                ollamaBestModel = PickBestOllamaModel(ollamaModels);
                diag.Add($"[ProcessPort] ✓ Ollama: {ollamaUrl}  best={ollamaBestModel}");
            }

            // Every Process object from GetProcesses is disposed, matched or not; errors while
            // disposing are ignored.
            foreach (var p in allProcs) try { p.Dispose(); } catch { }

            diag.Add($"[ProcessPort] 完成，耗时 {sw.ElapsedMilliseconds}ms");
            // This strategy never sets the OC HTTP URL or version, so after merging those come
            // from other strategies.
            return new AutoConfigResult
            {
                OcWsUrl        = ocWsUrl,
                OllamaBaseUrl  = ollamaUrl,
                OllamaModels   = ollamaModels,
                OllamaBestModel= ollamaBestModel,
                Strategy       = AutoDiscoverStrategy.ProcessPort,
                Elapsed        = sw.Elapsed,
                Diagnostics    = diag
            };
        }

        // ── 应用到配置 ────────────────────────────────────────────────────────

        /// <summary>将发现结果回填到 TrayConfig.Router（OC WS / OC HTTP / Ollama）</summary>
        public void ApplyToConfig(AutoConfigResult result)
        {
            // Writes only the fields the result actually carries; empty or null fields leave the
            // existing router values as they are.
            var cfg    = ConfigurationManager.Instance.Current;
            // Without a router section, one is built from the gateway section, and it is stored
            // back only if something below changes it.
            var router = cfg.Router ?? RouterSection.MigrateFromGateway(cfg.Gateway);
            bool changed = false;

            // OC WS：锁定发现到的端口，扫描范围设为 port–port+3
            if (!string.IsNullOrEmpty(result.OcWsUrl))
            {
                // An unparsable URL gives 0, and the WS update is then skipped entirely.
                var port = ExtractPort(result.OcWsUrl);
                if (port > 0)
                {
                    router.OcWs.Host          = "127.0.0.1";
                    // Stores the range as start and end, so port 18790 gives [18790, 18793].
                    router.OcWs.PortScanRange = new[] { port, port + 3 };
                    router.OcWs.Enabled       = true;
                    changed = true;
                    Logger.Info($"[AutoDiscover] 回填 OC WS 端口范围: {port}–{port + 3}");
                }
            }

            // OC HTTP
            if (!string.IsNullOrEmpty(result.OcHttpApiUrl))
            {
                // The URL is stored as found, with no further check.
                router.OcHttpApi.BaseUrl = result.OcHttpApiUrl;
                router.OcHttpApi.Enabled = true;
                changed = true;
                Logger.Info($"[AutoDiscover] 回填 OC HTTP: {result.OcHttpApiUrl}");
            }

            // Ollama
            if (!string.IsNullOrEmpty(result.OllamaBaseUrl))
            {
                router.Ollama.BaseUrl = result.OllamaBaseUrl;
                router.Ollama.Enabled = true;
                changed = true;
                Logger.Info($"[AutoDiscover] 回填 Ollama URL: {result.OllamaBaseUrl}");
            }

            // The model is written even when this result has no Ollama URL.
            if (!string.IsNullOrEmpty(result.OllamaBestModel))
            {
                router.Ollama.Model = result.OllamaBestModel;
                changed = true;
                Logger.Info($"[AutoDiscover] 回填 Ollama 模型: {result.OllamaBestModel}");
            }

            // The write-back happens only after at least one field was set.
            if (changed)
                cfg.Router = router;
        }

        // ── 私有：合并多策略结果 ──────────────────────────────────────────────

        private static AutoConfigResult MergeResults(
            AutoConfigResult[] results,
            AutoDiscoverStrategy strategy,
            TimeSpan elapsed,
            List<string> diag)
        {
            // 各字段优先取最先非 null 的结果
            string? ocWs        = results.Select(r => r.OcWsUrl).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            // The results array follows the fixed order FileHints, ProcessPort, LocalScan,
            // UnityIpc (for the requested flags), so each string field takes the first non-empty
            // value in that order; a WS URL from FileHints beats one from LocalScan even if
            // LocalScan finished first.
            string? ocHttpApi   = results.Select(r => r.OcHttpApiUrl).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            // HTTP counts as enabled if any strategy said so, even when a different strategy
            // supplied the URL.
            bool    ocHttpOn    = results.Any(r => r.OcHttpEnabled);
            string? ocVer       = results.Select(r => r.OcVersion).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            string? ollamaUrl   = results.Select(r => r.OllamaBaseUrl).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            // Model lists from all strategies are concatenated with duplicates removed, keeping
            // the order in which names first appear.
            var     ollamaModels= results.SelectMany(r => r.OllamaModels).Distinct().ToList();
            // A best model already chosen by a strategy is preferred; the merged list is ranked
            // only when no strategy chose one.
            string? ollamaBest  = results.Select(r => r.OllamaBestModel).FirstOrDefault(s => !string.IsNullOrEmpty(s))
                                  ?? PickBestOllamaModel(ollamaModels);

            return new AutoConfigResult
            {
                OcWsUrl         = ocWs,
                OcHttpApiUrl    = ocHttpApi,
                OcHttpEnabled   = ocHttpOn,
                OcVersion       = ocVer,
                OllamaBaseUrl   = ollamaUrl,
                OllamaModels    = ollamaModels,
                OllamaBestModel = ollamaBest,
                Strategy        = strategy,
                Elapsed         = elapsed,
                Diagnostics     = diag
            };
        }

        // ── 私有：TCP 端口探测（快速，无 HTTP 开销）──────────────────────────

        private static async Task<bool> IsTcpOpenAsync(string host, int port, int timeoutMs, CancellationToken ct)
        {
            // Returns true only if a TCP connection completes within timeoutMs; refusal, timeout
            // and outside cancellation all return false instead of throwing.
            try
            {
                using var tcp = new TcpClient();
                // 链接外部 token，用 CancelAfter 实现超时
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source ends the connect attempt at the timeout or on the caller's
                // token, whichever comes first.
                cts.CancelAfter(timeoutMs);
                await tcp.ConnectAsync(host, port, cts.Token);
                // The socket is closed on dispose right afterwards; only reachability is reported.
                return tcp.Connected;
            }
            catch { return false; }
        }

        // ── 私有：WS 握手验证（发 Upgrade 请求，按状态码判断）──

        private static async Task<bool> ProbeOcWsHandshakeAsync(int port, int timeoutMs, CancellationToken ct)
        {
            // OC 的 WS 是 HTTP->WS Upgrade 模式：Protocol Upgrade GET
            // 服务端收到 Upgrade 请求回 101 Switching Protocols = 成功
            try
            {
                // Sends a plain HTTP GET with WebSocket upgrade headers to the root path and
                // judges only by the status code; the handshake is never completed.
                using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
                // Sec-WebSocket-Key is 16 random bytes in Base64, the form the WebSocket handshake
                // expects; the server's accept value is not checked.
                var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/")
                {
                    Headers =
                    {
                        { "Upgrade", "websocket" },
                        { "Connection", "Upgrade" },
                        { "Sec-WebSocket-Key", Convert.ToBase64String(Guid.NewGuid().ToByteArray()) },
                        { "Sec-WebSocket-Version", "13" }
                    }
                };
                // Timeout, a refused connection and cancellation all land in the catch and return
                // false.
                var resp = await http.SendAsync(req, ct);
                // 101 以及 400/401/403/426 都视为有服务在监听（WS 升级与普通 HTTP 的行为不一致）
                // OC WS 会返回 101 Switching Protocols
                return resp.StatusCode is HttpStatusCode.SwitchingProtocols
                    or HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.UpgradeRequired;
            }
            catch { return false; }
        }

        /// <summary>
        /// Treats a base URL as the OC HTTP API if GET /v1/models answers with any status under 500
        /// within 1.5 s.
        /// </summary>
        private static async Task<bool> ProbeOcHttpApiAsync(string baseUrl, CancellationToken ct)
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(HttpProbeTimeoutMs) };
                var resp = await http.GetAsync(baseUrl + "/v1/models", ct);
                return (int)resp.StatusCode < 500;
            }
            catch { return false; }
        }

        // ── 私有：获取 Ollama 模型列表 ────────────────────────────────────────

        private static async Task<List<string>> FetchOllamaModelsAsync(string baseUrl, CancellationToken ct)
        {
            // Lists model names from Ollama's /api/tags and returns them ranked by
            // ModelPriorityKeywords; any failure gives an empty list.
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
                // Trailing slashes are trimmed, so a base URL ending in '/' does not produce a
                // double slash.
                var json = await http.GetStringAsync(baseUrl.TrimEnd('/') + "/api/tags", ct);
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                // tags 返回 { "models": [ { "name": "qwen2", ... }, ... ] }
                if (!doc.RootElement.TryGetProperty("models", out var models))
                    return new List<string>();
                // Entries with a missing or empty name are dropped before ranking.
                return SortOllamaModelsByPriority(models.EnumerateArray()
                    .Select(m => m.TryGetProperty("name", out var n) ? n.GetString() : null)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Cast<string>()
                    .ToList());
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// 模型质量优先级关键词（越靠前优先级越高）。
        /// </summary>
        private static readonly string[] ModelPriorityKeywords =
        {
            "qwen", "deepseek", "yi:", "baichuan", "glm",
            "llama3", "llama", "mistral", "gemma", "phi",
        };

        /// <summary>
        /// The sort key is the index of the first keyword found in the lowercased name, or the
        /// keyword count (10) when none matches. OrderBy is stable, so equal ranks keep input
        /// order; names matching keywords 7, 0 and 5 come out in the order 0, 5, 7, and unmatched
        /// names go last.
        /// </summary>
        private static List<string> SortOllamaModelsByPriority(List<string> models)
        {
            return models
                .OrderBy(m =>
                {
                    var lower = m.ToLowerInvariant();
                    // Keywords are tried from the front, so "llama3" (index 5) is found before the
                    // shorter "llama" (index 6) for a name containing both.
                    for (int i = 0; i < ModelPriorityKeywords.Length; i++)
                        if (lower.Contains(ModelPriorityKeywords[i])) return i;
                    return ModelPriorityKeywords.Length;
                })
                .ToList();
        }

        /// <summary>
        /// 从发现结果中选取最优模型名（质量优先级排序后取第一个）。
        /// </summary>
        private static string? PickBestOllamaModel(IReadOnlyList<string> models)
        {
            // An empty list gives null rather than an exception; otherwise the result is the
            // top-ranked name.
            if (models.Count == 0) return null;
            return SortOllamaModelsByPriority(models.ToList()).FirstOrDefault();
        }

        // ── 私有：工具 ────────────────────────────────────────────────────────

        private static int ExtractPort(string url)
        {
            // Returns 0 for a string that is not an absolute URI, and callers treat 0 as having no
            // port.
            try { return new Uri(url).Port; } catch { return 0; }
        }

        /// <summary>
        /// 枚举属于指定 PID 集合且处于 LISTENING 状态的端口（通过 netstat -ano）。
        /// </summary>
        private static async Task<List<int>> GetProcessListenPortsAsync(HashSet<int> pids, CancellationToken ct)
        {
            // Runs netstat -ano and collects, without duplicates and in output order, the local
            // ports of LISTENING rows whose last column is one of the given process IDs; if
            // anything fails, the list is returned empty.
            var ports = new List<int>();
            try
            {
                using var netstat = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName               = "netstat",
                        Arguments              = "-ano",
                        RedirectStandardOutput = true,
                        UseShellExecute        = false,
                        CreateNoWindow         = true
                    }
                };
                netstat.Start();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Reading the netstat output stops after 2 s or on the caller's token; the
                // resulting exception is swallowed below.
                cts.CancelAfter(2000);
                var output = await netstat.StandardOutput.ReadToEndAsync(cts.Token);
                // Splitting on '\n' leaves a trailing '\r' on each line, which Trim removes before
                // the columns are split.
                foreach (var line in output.Split('\n'))
                {
                    if (!line.Contains("LISTENING", StringComparison.OrdinalIgnoreCase)) continue;
                    var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 5) continue;
                    // The PID is read from the last column.
                    if (!int.TryParse(parts[^1], out var pid) || !pids.Contains(pid)) continue;
                    var addr = parts[1];
                    // The last colon is used, so IPv6 addresses such as "[::]:18790" also yield
                    // 18790.
                    var colonIdx = addr.LastIndexOf(':');
                    if (colonIdx < 0) continue;
                    // A port listened on over both IPv4 and IPv6 appears only once.
                    if (int.TryParse(addr[(colonIdx + 1)..], out var port) && !ports.Contains(port))
                        ports.Add(port);
                }
            }
            catch { }
            return ports;
        }

        // ── 测试辅助 ──────────────────────────────────────────────────────────

        /// <summary>
        /// 重置冷却计时（仅供测试使用）。
        /// 调用后下次 RunStrategyAsync 即使在冷却窗口内也会真正执行扫描拿到日志。
        /// </summary>
        internal void ResetCooldownForTesting() => _lastRun.Clear();

        /// <summary>
        /// Wraps one strategy's worker in the cooldown check and error handling, so every path
        /// returns a result tagged with that flag.
        /// </summary>
        private async Task<AutoConfigResult> RunWithCooldownAsync(
            AutoDiscoverStrategy singleFlag, Func<Task<AutoConfigResult>> worker, List<string> diag)
        {
            // 冷却检查（不等待，冷却中直接返回空结果）
            var now = DateTime.UtcNow;
            // Within 30 s of the last completed run the flag returns an empty result; a run 12 s
            // ago gives a note of 18 s until retry.
            if (_lastRun.TryGetValue(singleFlag, out var lastAt))
                if ((now - lastAt).TotalSeconds < CooldownSec)
                {
                    diag.Add($"[{singleFlag}] 冷却中（{CooldownSec - (int)(now - lastAt).TotalSeconds}s 后可重试）");
                    return new AutoConfigResult { Strategy = singleFlag };
                }

            try
            {
                var r = await worker();
                // Only a worker that completes normally starts the cooldown, whether it found
                // anything or not; cancelled or failing runs can be retried at once.
                lock (_lastRun) _lastRun[singleFlag] = DateTime.UtcNow;
                return r;
            }
            catch (OperationCanceledException)
            {
                // Cancellation, including the cancelled IPC wait, becomes an empty result instead
                // of reaching WhenAll.
                diag.Add($"[{singleFlag}] 已取消");
                return new AutoConfigResult { Strategy = singleFlag };
            }
            catch (Exception ex)
            {
                // Any other exception is logged and also becomes an empty result.
                diag.Add($"[{singleFlag}] 异常: {ex.Message}");
                Logger.Warning($"[AutoDiscover][{singleFlag}] 异常: {ex.Message}");
                return new AutoConfigResult { Strategy = singleFlag };
            }
        }
    }
}
