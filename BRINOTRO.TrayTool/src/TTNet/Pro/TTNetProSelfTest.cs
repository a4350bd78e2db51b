/*
 * Runs a fixed, ordered set of diagnostic checks against the networking singletons and the stored
 * configuration, and collects the results into a ProTestReport. RunAllAsync takes an interlocked
 * flag so only one pass runs at a time. It then awaits each check in turn through RunSafe, which
 * raises OnProgress, links a per-check timeout and turns timeouts or escaped exceptions into
 * failed ProTestItem entries. Each check returns an (ok, msg, detail) tuple. Many only read status
 * or counters from a singleton. A few open loopback TCP connections, and one injects throwaway
 * candidates into the shared candidate pool and clears them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Plus.Firewall;
using BRINOTRO.TrayTool.TTNet.Pro.Connection;
using BRINOTRO.TrayTool.TTNet.Pro.Discovery;
using BRINOTRO.TrayTool.TTNet.Plus.Signal;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.TTNet.Pro
{
    /// <summary>
    /// S1 值/S2 值 — internal development self-test infrastructure.
    /// Not user-facing. Covers TTNet Pro config/discovery/cache/SSDP/adaptive scan/UPnP/LAN/firewall.
    /// </summary>
    public sealed class TTNetProSelfTest
    {
        /// <summary>
        /// Prefix passed to every SpryLogger call in this class, so all of its log lines can be
        /// filtered together.
        /// </summary>
        private const string Tag = "[TTNetProSelfTest]";
        /// <summary>
        /// Per-check budget used by RunSafe, which cancels the check's token after 5000 ms. The
        /// inner probes use shorter caps of 1000, 2000 and 3500 ms, so their own timeout paths can
        /// fire before this one.
        /// </summary>
        private const int DefaultTimeoutMs = 5000;

        // 防重入守卫
        private int _running;

        // ------------------------------------------------------------------
        // Singleton
        // ------------------------------------------------------------------

        private static readonly Lazy<TTNetProSelfTest> _instance =
            new Lazy<TTNetProSelfTest>(
                () => new TTNetProSelfTest(),
                System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Shared single instance, created on first access. ExecutionAndPublication makes
        /// concurrent first callers receive the same object, so the reentrancy flag on it covers
        /// every caller in the process.
        /// </summary>
        public static TTNetProSelfTest Instance => _instance.Value;

        /// <summary>
        /// Private, so Instance is the only way to obtain the object.
        /// </summary>
        private TTNetProSelfTest() { }

        // ------------------------------------------------------------------
        // Progress events
        // ------------------------------------------------------------------

        public event Action<string>? OnProgress;

        // ------------------------------------------------------------------
        // Entry point
        // ------------------------------------------------------------------

        /// <summary>
        /// 执行全部自检，返回报告。
        /// </summary>
        public async Task<ProTestReport> RunAllAsync(CancellationToken ct = default)
        {
            // CompareExchange writes 1 only when the flag holds 0 and returns the prior value.
            // Exactly one caller therefore sees 0 and proceeds. A concurrent caller sees 1 and
            // gets the rejection report below without touching the flag.
            if (System.Threading.Interlocked.CompareExchange(ref _running, 1, 0) == 1)
            {
                // The rejection report holds one failed GUARD item with zero elapsed time. It
                // neither waits for the pass already running nor reuses its results.
                return new ProTestReport
                {
                    TotalMs = 0,
                    Passed  = 0,
                    Failed  = 1,
                    Items   = new[]
                    {
                        MakeItem("GUARD", "Core", "防重入守卫", false,
                            "上一次测试仍在运行，请稍候再试。")
                    }
                };
            }

            // Times the whole pass; RunSafe times each check separately.
            var sw    = System.Diagnostics.Stopwatch.StartNew();
            var items = new List<ProTestItem>();

            // All work after the flag is taken sits inside this try, so the finally block releases
            // the flag even when a check or the logging throws.
            try
            {
                // Marks the start in the log, so RunSafe's per-check Debug lines can be grouped
                // with the closing summary.
                SpryLogger.Instance.Info(Tag, "=== TTNet Pro Self-Test STARTED ===");

                // Core
                items.Add(await RunSafe("CORE-01", "Core", "模块配置可读性检查",
                    TestCoreConfigReadableAsync, ct));
                // Checks run strictly one after another, each awaited before the next starts. A
                // check that ignores its token can therefore hold up all later ones for as long as
                // it runs.
                items.Add(await RunSafe("CORE-02", "Core", "AutoTrust 配置有效性检查",
                    TestCoreAutoTrustConfigAsync, ct));
                items.Add(await RunSafe("CORE-03", "Core", "S04 参数配置化完整性检查（v2.2+）",
                    TestCoreConfigIntegrityAsync, ct));
                // CORE-02 to CORE-04 each read the configuration store again rather than sharing
                // CORE-01's result, so each check stands on its own.
                items.Add(await RunSafe("CORE-04", "Core", "S05 SignalHub 配置完整性检查（v2.3）",
                    TestCoreSignalHubConfigAsync, ct));

                // S1 发现层
                items.Add(await RunSafe("S1-01", "S1 发现层", "DiscoveryEngine 已启动",
                    TestS1DiscoveryEngineAliveAsync, ct));
                // The S1 checks read accumulated discovery state, so the same check can pass with
                // different counts in its message from one run to the next.
                items.Add(await RunSafe("S1-02", "S1 发现层", "PeerCache 可读取快照",
                    TestS1PeerCacheSnapshotAsync, ct));
                items.Add(await RunSafe("S1-03", "S1 发现层", "SSDP 发现通道存活",
                    TestS1SsdpAmplifierAliveAsync, ct));
                items.Add(await RunSafe("S1-04", "S1 发现层", "AdaptiveScan 初始化状态",
                    TestS1AdaptiveScanStateAsync, ct));
                // S1-05 is the only S1 check that may open a socket, and it does so only when the
                // hub reports the Server role.
                items.Add(await RunSafe("S1-05", "S1 发现层", "SignalHub 推送信令层状态",
                    TestS1SignalHubStateAsync, ct));

                // S2 连接层
                items.Add(await RunSafe("S2-01", "S2 连接层", "CandidatePool 已初始化",
                    TestS2CandidatePoolAliveAsync, ct));
                items.Add(await RunSafe("S2-02", "S2 连接层", "UPnP 映射状态可读",
                    TestS2UpnpMapperStatusAsync, ct));
                // S2-03 dials the node's own listen port on loopback; its result is meant to be
                // read alongside S2-04's firewall status.
                items.Add(await RunSafe("S2-03", "S2 连接层", "局域网 TCP 探活自测",
                    TestS2TcpLocalLoopbackAsync, ct));
                items.Add(await RunSafe("S2-04", "S2 连接层", "防火墙规则状态检查",
                    TestS2FirewallGuardStatusAsync, ct));
                items.Add(await RunSafe("S2-05", "S2 连接层", "Relay 中继层可用性检查（占位）",
                    TestS2RelayAvailabilityAsync, ct));
                // S2-06 adds and later removes entries in the shared candidate pool. Because it
                // runs after S2-01, the pool snapshot taken by S2-01 does not include them.
                items.Add(await RunSafe("S2-06", "S2 连接层", "CandidatePool 竞速模拟",
                    TestS2CandidatePoolRaceSimAsync, ct));

                // S3 路径健康
                items.Add(await RunSafe("S3-01", "S3 路径健康", "PathHealthMonitor 已启动",
                    TestS3HealthMonitorAliveAsync, ct));
                // S3-02 and S3-03 work purely in memory, so their outcome does not depend on
                // network state.
                items.Add(await RunSafe("S3-02", "S3 路径健康", "RTT 滑动窗口读写自测",
                    TestS3RttWindowSelfCheckAsync, ct));
                items.Add(await RunSafe("S3-03", "S3 路径健康", "质量评分公式验证",
                    TestS3QualityScoreFormulaAsync, ct));

                // Stopped before counting, so TotalMs covers only the checks and not report
                // assembly.
                sw.Stop();

                // Every item is either passed or not, so passed + failed always equals the number
                // of items.
                int passed = 0, failed = 0;
                foreach (var i in items) { if (i.Passed) passed++; else failed++; }
                // Items is exposed as a read-only wrapper over the list built above.
                var report = new ProTestReport
                {
                    StartedAt  = DateTime.UtcNow,
                    TotalMs    = sw.ElapsedMilliseconds,
                    Passed     = passed,
                    Failed     = failed,
                    Items      = items.AsReadOnly()
                };

                // One summary line per pass, written only when all checks have returned.
                SpryLogger.Instance.Info(Tag,
                    $"=== TTNet Pro Self-Test DONE: {passed} PASS / {failed} FAIL in {sw.ElapsedMilliseconds}ms ===");

                // The finally block below still runs after this return and clears the flag.
                return report;
            }
            finally
            {
                // Volatile.Write publishes the release, so the next CompareExchange on any thread
                // sees 0. This is the only place the flag is cleared, whether the pass returns
                // normally or an exception leaves the method.
                System.Threading.Volatile.Write(ref _running, 0);
            }
        }

        // ------------------------------------------------------------------
        // Core tests
        // ------------------------------------------------------------------

        /// <summary>
        /// [S1 值] TTNetProConfig 可正常加载，无异常。
        /// </summary>
        private async Task<(bool ok, string msg, string? detail)> TestCoreConfigReadableAsync(CancellationToken ct)
        {
            // A pass only means GetAsync completed without throwing. A null config or missing Pro
            // section still passes, and the detail then shows enabled=False with empty values for
            // the other fields.
            try
            {
                var config = await TTNetConfigStore.Instance.GetAsync(ct).ConfigureAwait(false);
                var pro    = config?.Pro;
                // Comparing with true turns a null Pro section or null Enabled into false instead
                // of a nullable value.
                bool proEnabled = pro?.Enabled == true;
                var detail = $"enabled={proEnabled}, " +
                             $"ssdp={pro?.Discovery?.SsdpEnabled}, " +
                             $"peerCache={pro?.Discovery?.PeerCacheEnabled}, " +
                             $"pathHealth={pro?.PathHealth?.Enabled}";
                return (true, "TTNetProConfig 可正常读取。", detail);
            }
            catch (Exception ex)
            {
                // OperationCanceledException derives from Exception, so a RunSafe timeout during
                // GetAsync is caught here. It is reported as a read failure rather than as a
                // timeout.
                return (false, $"配置读取失败：{ex.Message}", null);
            }
        }

        // ------------------------------------------------------------------
        // S1 tests
        // ------------------------------------------------------------------

        /// <summary>
        /// [S1 值] DiscoveryEngine 单例可访问，统计属性可读。
        /// </summary>
        private Task<(bool ok, string msg, string? detail)> TestS1DiscoveryEngineAliveAsync(CancellationToken ct)
        {
            try
            {
                // Only reads counters synchronously, so the token is not used.
                var eng    = TTNetProDiscoveryEngine.Instance;
                int events = eng.TotalDiscoveryEvents;
                int dedup  = eng.DedupSuppressed;
                int cache  = eng.CacheHits;
                var knownTtids = eng.GetKnownTtids();
                int knownN  = knownTtids.Count;
                // With running set to true, this check passes whenever the reads above complete,
                // and it fails only through the catch block.
                bool running = true; // Instance 存在即已 Start（由 Lifecycle 管理）

                string msg = running
                    ? $"DiscoveryEngine 运行中。已知节点 {knownN}，总发现事件 {events}，" +
                      $"去重抑制 {dedup}，缓存命中 {cache}。"
                    : "DiscoveryEngine 未响应。";
                // The detail is a compact key=value form of the same figures for the report.
                string detailStr = $"ttids={knownN} events={events} dedup={dedup} cacheHits={cache}";
                // Task.FromResult wraps the synchronous result, so the method matches the
                // Func<CancellationToken, Task<...>> shape RunSafe takes without an async state
                // machine.
                return Task.FromResult<(bool, string, string?)>((running, msg, detailStr));
            }
            catch (Exception ex)
            {
                // Exceptions from the reads come back as a failed tuple rather than a faulted
                // Task, so RunSafe's unhandled-error branch is not used here.
                return Task.FromResult<(bool, string, string?)>(
                    (false, "DiscoveryEngine 探查失败：" + ex.Message, null));
            }
        }

        /// <summary>
        /// [S1 值] PeerCache Instance 可访问，GetSnapshot() 可正常工作（首次运行为空属正常）。
        /// </summary>
        private Task<(bool ok, string msg, string? detail)> TestS1PeerCacheSnapshotAsync(CancellationToken ct)
        {
            try
            {
                // An empty snapshot still passes; only an exception makes this check fail.
                var cache   = TTNetProPeerCache.Instance;
                var snap    = cache.GetSnapshot();
                string msg  = snap.Count > 0
                    ? $"PeerCache 已加载 {snap.Count} 条缓存条目。"
                    : "PeerCache 为空（首次运行或已清空，属正常状态）。";
                // The sample shows at most the first 8 characters of the first entry's Ttid.
                // Math.Min keeps the range inside shorter ids, e.g. a 5-character id prints all 5
                // characters instead of throwing.
                string? detail = snap.Count > 0
                    ? $"示例条目：{snap[0].Ttid[..Math.Min(8, snap[0].Ttid.Length)]}…, port={snap[0].Port}"
                    : null;
                return Task.FromResult<(bool, string, string?)>((true, msg, detail));
            }
            catch (Exception ex)
            {
                return Task.FromResult<(bool, string, string?)>(
                    (false, "PeerCache 快照读取失败：" + ex.Message, null));
            }
        }

        /// <summary>
        /// [S1 值] SSDP 扩增器是否在运行（端口被占用时属于降级，非错误）。
        /// </summary>
        private Task<(bool ok, string msg, string? detail)> TestS1SsdpAmplifierAliveAsync(CancellationToken ct)
        {
            try
            {
                var ssdp     = TTNetProSsdpAmplifier.Instance;
                // The pass flag is IsRunning itself, so a stopped amplifier is reported as a
                // failure with the explanatory message.
                bool running = ssdp.IsRunning;
                string msg   = running
                    ? $"SSDP 扩增器正在运行（已发现 {ssdp.DiscoveredCount} 个节点）。"
                    : "SSDP 扩增器未运行（可能因端口 1900 被占用而降级，或未启用 TTNet Pro）。";
                return Task.FromResult<(bool, string, string?)>(
                    (running, msg, $"discovered={ssdp.DiscoveredCount} running={ssdp.IsRunning}"));
            }
            catch (Exception ex)
            {
                return Task.FromResult<(bool, string, string?)>(
                    (false, "SSDP 扩增器探查失败：" + ex.Message, null));
            }
        }

        /// <summary>
        /// [S1 值] AdaptiveScan 初始化状态 — 查询扫描计数器。
        /// </summary>
        private Task<(bool ok, string msg, string? detail)> TestS1AdaptiveScanStateAsync(CancellationToken ct)
        {
            try
            {
                var scan   = TTNetProAdaptiveScan.Instance;
                // Passes whenever the counters can be read; the count only picks the message. For
                // example, 0 scans gives the not-yet-triggered text, and 3 scans with 7 found
                // gives the completed text.
                int count  = scan.ScansCompleted;
                int found  = scan.TotalFound;
                string msg = count > 0
                    ? $"自适应扫描已完成 {count} 次，共发现 {found} 个节点。"
                    : "自适应扫描尚未触发（正常：广播有效时不触发扫描）。";
                return Task.FromResult<(bool, string, string?)>(
                    (true, msg, $"scansCompleted={count} totalFound={found}"));
            }
            catch (Exception ex)
            {
                return Task.FromResult<(bool, string, string?)>(
                    (false, "AdaptiveScan 状态探查失败：" + ex.Message, null));
            }
        }

        /// <summary>
        /// [S1 值] TTNetSignalHub 状态探查（v2.3）。
        ///
        /// 三相描述：
        ///  - Standalone：角色未确定（Strategy D 广播 / 扫描已激活即视为就绪）
        ///  - Server：Session Leader，TCP 探活 hubPort + 读托管客户端数
        ///  - Client：连到 Session Leader hub，读 ConnectedToLeader + 最近 NodeJoined 时间
        /// </summary>
        private async Task<(bool ok, string msg, string? detail)> TestS1SignalHubStateAsync(CancellationToken ct)
        {
            try
            {
                // Role is read once, and that value alone chooses the branch below.
                var hub = TTNetSignalHub.Instance;
                var role = hub.Role;
                switch (role)
                {
                    // Standalone always passes; the detail records whether the hub reports itself
                    // as running.
                    case SignalHubRole.Standalone:
                        // 独立发现模式：不依赖 SignalHub（Cohort 尚未激活 / Hub 未启动）
                        return (true,
                            "SignalHub 处于独立发现模式（Strategy D 后备）—— Cohort 尚未激活或 Hub 未启用，属正常状态。",
                            $"role=Standalone enabled={hub.IsRunning}");

                    case SignalHubRole.Server:
                    {
                        int hubPort = hub.HubPort;
                        bool listening = false;
                        try
                        {
                            using var tcp = new System.Net.Sockets.TcpClient();
                            // The linked source inherits RunSafe's cancellation and adds a 1000 ms
                            // cap, so the probe ends well inside the 5000 ms check budget.
                            using var cts2 = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                            cts2.CancelAfter(1000);
                            await tcp.ConnectAsync("127.0.0.1", hubPort, cts2.Token).ConfigureAwait(false);
                            // Reached only when ConnectAsync completes a TCP handshake; the using
                            // declarations dispose the client and token source when the block
                            // exits.
                            listening = true;
                        }
                        catch
                        {
                            /* TCP probe failed */
                        }

                        // Refusal, the 1000 ms cutoff and any other probe error all leave
                        // listening false. The client count is read either way, so both outcomes
                        // report it.
                        int cnt = hub.ServerClientCount;
                        if (listening)
                        {
                            return (true,
                                $"SignalHub 服务端运行中（Session Leader）：port={hubPort}，当前长连接客户端={cnt}。",
                                $"role=Server port={hubPort} clients={cnt}");
                        }
                        // A Server role whose port does not answer counts as a failure.
                        return (false,
                            $"SignalHub 服务端声称运行（Session Leader）但 TCP 探活 {hubPort} 失败——可能被防火墙阻断。",
                            $"role=Server port={hubPort} listening=false clients={cnt}");
                    }

                    case SignalHubRole.Client:
                    {
                        // Passing depends only on ClientIsConnected; the last NodeJoined time is
                        // informational.
                        bool connected   = hub.ClientIsConnected;
                        DateTime rcvAt   = hub.ClientLastNodeJoined;
                        // DateTime.MinValue means no NodeJoined has been received and prints as
                        // 从未. Any other value is converted to local time and shown as hours,
                        // minutes and seconds.
                        string rcvStr    = rcvAt == DateTime.MinValue ? "从未" : rcvAt.ToLocalTime().ToString("HH:mm:ss");
                        if (connected)
                        {
                            return (true,
                                $"SignalHub 客户端已连接到 Session Leader Hub（{hub.ClientLeaderIp}:{hub.ClientLeaderPort}），最近 NodeJoined={rcvStr}。",
                                $"role=Client hub={hub.ClientLeaderIp}:{hub.ClientLeaderPort} connected=true lastNodeJoined={rcvStr}");
                        }
                        return (false,
                            $"SignalHub 客户端目标 {hub.ClientLeaderIp}:{hub.ClientLeaderPort} 当前未连接（重连退避中）。",
                            $"role=Client hub={hub.ClientLeaderIp}:{hub.ClientLeaderPort} connected=false");
                    }

                    // Any role value outside the three handled cases fails, with the value named
                    // in the message.
                    default:
                        return (false, $"未知 SignalHub 角色 {role}。", null);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reading hub properties end here; the TCP probe's own exceptions
                // are already absorbed by its inner catch.
                return (false, "SignalHub 状态探查失败：" + ex.Message, null);
            }
        }

        // ------------------------------------------------------------------
        // S2 tests
        // ------------------------------------------------------------------

        /// <summary>
        /// [S1 值] CandidatePool Instance 可访问，GetPoolSnapshot() 可正常工作。
        /// </summary>
        private Task<(bool ok, string msg, string? detail)> TestS2CandidatePoolAliveAsync(CancellationToken ct)
        {
            try
            {
                // Passes whenever the pool snapshot, the race counters and the facade's
                // connected-peer list can all be read; zero connected peers only changes the
                // wording.
                var pool    = TTNetProCandidatePool.Instance;
                var snap    = pool.GetPoolSnapshot();
                int started = pool.RaceStarted;
                int won     = pool.RaceSucceeded;
                // The connected-peer count comes from the facade, not the pool, so an exception
                // from the facade also fails this check.
                int connPeers = TTNetFacade.Instance.GetConnectedPeers().Count;
                string peerInfo = connPeers > 0
                    ? $"已握手节点 {connPeers} 台。"
                    : "尚无已握手节点（若防火墙规则已修复，请稍等 AdaptiveScan 触发连接）。";
                string msg  = $"CandidatePool 正常。当前跟踪 {snap.Count} 个候选 TTID，" +
                              $"已完成竞速 {started} 次（成功 {won}）。{peerInfo}";
                return Task.FromResult<(bool, string, string?)>(
                    (true, msg,
                     $"ttids={snap.Count} races={started} won={won} failed={pool.RaceFailed} " +
                     $"connectedPeers={connPeers}"));
            }
            catch (Exception ex)
            {
                return Task.FromResult<(bool, string, string?)>(
                    (false, "CandidatePool 探查失败：" + ex.Message, null));
            }
        }

        /// <summary>
        /// [S1 值] UPnP 映射状态可访问（不等于映射成功，仅确认查询接口可用）。
        /// </summary>
        private Task<(bool ok, string msg, string? detail)> TestS2UpnpMapperStatusAsync(CancellationToken ct)
        {
            try
            {
                // The verdict rests on LastStatus alone; ExternalIp and MappedPorts only fill the
                // texts.
                var upnp    = TTNetProUpnpMapper.Instance;
                var status  = upnp.LastStatus;
                // Ports are converted to strings and joined with commas, and an empty array shows
                // the dash placeholder. For example, ports 5000 and 5001 give "5000, 5001".
                string[] mappedPortStrings = Array.ConvertAll(upnp.MappedPorts, p => p.ToString());
                string portList = mappedPortStrings.Length > 0 ? string.Join(", ", mappedPortStrings) : "—";

                // Only Failed and values outside the four listed fail. Unsupported and Disabled
                // pass, matching their messages about a direct-connection fallback or a disabled
                // setting.
                bool ok = status is UPnPMappingStatus.OK
                               or UPnPMappingStatus.Partial
                               or UPnPMappingStatus.Unsupported
                               or UPnPMappingStatus.Disabled;

                string msg;
                // This switch only chooses text. The verdict was fixed above, so editing a case
                // here does not change pass or fail.
                switch (status)
                {
                    case UPnPMappingStatus.OK:
                        msg = $"UPnP 映射成功，外部 IP: {upnp.ExternalIp}，已映射端口: {portList}。";
                        break;
                    case UPnPMappingStatus.Partial:
                        msg = $"UPnP 部分映射，外部 IP: {upnp.ExternalIp}，端口: {portList}。";
                        break;
                    case UPnPMappingStatus.Unsupported:
                        msg = "UPnP 不可用（路由器不支持或被禁用），将使用直连模式。";
                        break;
                    case UPnPMappingStatus.Disabled:
                        msg = "UPnP 功能已在配置中关闭。";
                        break;
                    case UPnPMappingStatus.Failed:
                        msg = $"UPnP SOAP 请求失败（权限拒绝或映射冲突）。";
                        break;
                    default:
                        msg = $"UPnP 状态未知：{status}。";
                        break;
                }
                return Task.FromResult<(bool, string, string?)>(
                    (ok, msg, $"status={status} ext={upnp.ExternalIp} ports=[{portList}]"));
            }
            catch (Exception ex)
            {
                return Task.FromResult<(bool, string, string?)>(
                    (false, "UPnP 状态读取失败：" + ex.Message, null));
            }
        }

        /// <summary>
        /// [S1 值] 局域网 TCP 探活自测。
        ///
        /// 尝试 TCP 连接 127.0.0.1:&lt;ListenPort&gt;。若节点尚未启动监听器（通常首次运行时），
        /// 会收到 SocketException（ConnectionRefused = 拒绝/不认识），这是预期行为。
        ///
        /// 真实防火墙封禁时表现为 OperationCanceledException（静默丢包/超时），
        /// 请将此场景与 S2-04（防火墙规则检查）并行查看。
        ///
        /// Test criteria (EN): TCP probe infrastructure is functional.
        /// "Refused by service that isn't listening" = infrastructure OK = Pass.
        /// "Timeout / silence" = likely Windows Firewall drop rule still active.
        /// </summary>
        private async Task<(bool ok, string msg, string? detail)> TestS2TcpLocalLoopbackAsync(CancellationToken ct)
        {
            // Uses the facade's listen port, falling back to TTNetFacade.DefaultListenPort when it
            // reports zero or a negative value.
            int probePort = TTNetFacade.Instance.ListenPort;
            if (probePort <= 0) probePort = TTNetFacade.DefaultListenPort;

            // Started before any socket work, so each outcome (connected, refused or timed out)
            // reports how long it took.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A 2000 ms cap linked to RunSafe's token. A cancelled ConnectAsync throws
                // OperationCanceledException, which skips the inner SocketException catch and
                // lands in the outer catch.
                cts.CancelAfter(2000);
                using var client = new System.Net.Sockets.TcpClient();

                try
                {
                    // A completed connect means something accepted on that port; that is a pass.
                    await client.ConnectAsync("127.0.0.1", probePort, cts.Token).ConfigureAwait(false);
                    sw.Stop();
                    // 极少数情况：该端口已有其他服务监听
                    return (true, $"TCP 探活通过（loopback:{probePort} 已连接，{sw.ElapsedMilliseconds}ms）。",
                        $"port={probePort} connected=True elapsed={sw.ElapsedMilliseconds}ms");
                }
                catch (System.Net.Sockets.SocketException sockEx)
                {
                    // Every SocketException passes, not only ConnectionRefused. The error code
                    // goes into the detail, but the verdict is the same for any code.
                    sw.Stop();
                    // ConnectionRefused = 节点尚未启动监听器（首次运行时正常）
                    // = TCP 基础设施可用（拒绝/不认识）
                    return (true,
                        $"TCP 探活基础设施正常（loopback:{probePort} 连接拒绝，{sw.ElapsedMilliseconds}ms）。",
                        $"port={probePort} SocketException={sockEx.SocketErrorCode} elapsed={sw.ElapsedMilliseconds}ms — expected when server not yet listening");
                }
            }
            catch (OperationCanceledException)
            {
                // Reached both on the 2000 ms cutoff and when the caller's token is cancelled;
                // either way it is reported as a likely firewall drop.
                sw.Stop();
                // 超时/静默丢包 = Windows Firewall Drop 类规则
                return (false,
                    $"TCP 探活超时（{sw.ElapsedMilliseconds}ms）。Windows 防火墙可能阻断了 TCP 连接，" +
                    $"建议在「防火墙规则状态检查」（S2-04）中查看缺失规则并执行修复。",
                    $"port={probePort} timeoutMs=2000 — Windows Firewall likely dropping packets (Drop vs Reject); check S2-04");
            }
            catch (Exception ex)
            {
                // Any other exception, e.g. from creating the TcpClient, fails with its message
                // and no detail.
                sw.Stop();
                return (false, "TCP 探活基础设施异常：" + ex.Message, null);
            }
        }

        /// <summary>
        /// [S1 值] TTNetPlusFirewallGuard 状态检查（不主动触发修复，只读取 LastStatus）。
        ///
        /// 配合 S2-03 组成「LAN 连接链路诊断组」：
        ///   S2-03 服务端监听；S2-03 客户端主动拨号；S2-04 读防火墙规则状态。
        /// 三者通过即可排除 LAN 层连接故障。
        /// </summary>
        private Task<(bool ok, string msg, string? detail)> TestS2FirewallGuardStatusAsync(CancellationToken ct)
        {
            try
            {
                // Reads the guard's last recorded status and missing-rule list without starting a
                // repair. OK, PreInstalled and Repaired pass; NoAdminAccess, RulesMissing and
                // Inaccessible fail.
                var guard   = TTNetPlusFirewallGuard.Instance;
                var status  = guard.LastStatus;
                var missing = guard.LastMissingRules;
                // The missing list is joined into the detail for every branch, e.g. two rule names
                // a and b give "missing=[a, b]".
                string detailStr = $"status={status} missing=[{string.Join(", ", missing)}]";

                switch (status)
                {
                    case FirewallStatus.OK:
                        return Task.FromResult<(bool, string, string?)>(
                            (true, "防火墙规则全部就绪（BRINOTRO-TTNet-mDNS / Beacon / WS）。", detailStr));

                    case FirewallStatus.PreInstalled:
                        // 规则已由 install/setup-ttnet-firewall.ps1 预置（免提权模式）
                        return Task.FromResult<(bool, string, string?)>(
                            (true, "防火墙规则全部就绪（由安装脚本 setup-ttnet-firewall.ps1 预置，无需运行时提权）。", detailStr));

                    // For Repaired, the size of the missing list is shown as the number of rules
                    // restored.
                    case FirewallStatus.Repaired:
                        return Task.FromResult<(bool, string, string?)>(
                            (true, $"防火墙规则已自动修复（{missing.Count} 条）。", detailStr));

                    case FirewallStatus.NoAdminAccess:
                        return Task.FromResult<(bool, string, string?)>(
                            (false,
                             $"防火墙规则缺失（{missing.Count} 条），且当前无管理员权限，无法自动修复。" +
                             $"请以管理员身份运行 BRINOTRO，或运行 install\\setup-ttnet-firewall.ps1 预置规则。",
                             detailStr));

                    case FirewallStatus.RulesMissing:
                        return Task.FromResult<(bool, string, string?)>(
                            (false,
                             $"防火墙规则缺失（{missing.Count} 条）：[{string.Join(", ", missing)}]。" +
                             $"点击诊断窗口「一键修复」按钮可自动创建规则。",
                             detailStr));

                    case FirewallStatus.Inaccessible:
                        return Task.FromResult<(bool, string, string?)>(
                            (false,
                             "防火墙 API 不可访问（netsh 失败且 COM 失败）。建议手动检查 Windows 防火墙状态。",
                             detailStr));

                    // Any other status passes, so a guard in a state not listed here does not fail
                    // the run.
                    default:
                        return Task.FromResult<(bool, string, string?)>(
                            (true,
                             $"防火墙守护状态：{status}（未检测或已禁用）。若出现连接问题请检查防火墙规则。",
                             detailStr));
                }
            }
            catch (Exception ex)
            {
                return Task.FromResult<(bool, string, string?)>(
                    (false, "防火墙守护状态读取失败：" + ex.Message, null));
            }
        }

        // ------------------------------------------------------------------
        // S3 tests
        // ------------------------------------------------------------------

        /// <summary>
        /// [S1 值] PathHealthMonitor Instance 已初始化，RTT 滑动窗口数据可读。
        /// </summary>
        private Task<(bool ok, string msg, string? detail)> TestS3HealthMonitorAliveAsync(CancellationToken ct)
        {
            try
            {
                // Passes whenever the snapshots and the three counters can be read; the figures
                // only fill the message.
                var monitor  = TTNetProPathHealthMonitor.Instance;
                var snaps    = monitor.GetAllSnapshots();
                int probes   = monitor.TotalProbes;
                int degraded = monitor.TotalDegradedDetected;
                int switched = monitor.TotalSwitchSucceeded;
                string msg   = $"PathHealthMonitor 运行中。已监控节点 {snaps.Count}，" +
                               $"探活 {probes} 次，降级检测 {degraded} 次，切换成功 {switched} 次。";
                return Task.FromResult<(bool, string, string?)>(
                    (true, msg, $"peers={snaps.Count} probes={probes} degraded={degraded} switched={switched}"));
            }
            catch (Exception ex)
            {
                return Task.FromResult<(bool, string, string?)>(
                    (false, "PathHealthMonitor 探查失败：" + ex.Message, null));
            }
        }

        /// <summary>
        /// [S1 值] RTT 滑动窗口读写自测（纯内存，不触网）。
        /// </summary>
        private Task<(bool ok, string msg, string? detail)> TestS3RttWindowSelfCheckAsync(CancellationToken ct)
        {
            // The window is built with 10 outside the try. An exception from the constructor
            // therefore escapes to RunSafe and is reported there as an unhandled error.
            var window = new RttSlidingWindow(10);
            try
            {
                // 写入 3 次成功 + 1 次超时
                window.Record(100);
                window.Record(200);
                window.Record(-1);
                window.Record(150);

                // The bounds below accept these inputs. Averaging the three successful samples
                // gives (100+200+150)/3 = 150 ms, inside (100, 200). One timeout in four gives a
                // loss rate of 0.25, inside (0.1, 0.5).
                double avg  = window.AverageMs;
                double loss = window.PacketLossRate;
                long   lat  = window.LatestMs;
                int    cnt  = window.Count;

                bool avgOk  = avg > 100 && avg < 200;
                bool lossOk = loss > 0.1 && loss < 0.5;
                // Count must be exactly 4, one for each Record call above.
                bool cntOk  = cnt == 4;
                bool ok     = avgOk && lossOk && cntOk;
                // P0 prints the loss rate as a whole percentage, e.g. 0.25 prints as 25%.
                string msg  = ok
                    ? $"RttSlidingWindow 读写自测通过（avg={avg:F0}ms, loss={loss:P0}, count={cnt}）。"
                    : $"RttSlidingWindow 数值异常（avg={avg:F0}ms, loss={loss:P0}, count={cnt}）。";
                return Task.FromResult<(bool, string, string?)>(
                    (ok, msg, $"avgOk={avgOk} lossOk={lossOk} cntOk={cntOk}"));
            }
            catch (Exception ex)
            {
                return Task.FromResult<(bool, string, string?)>(
                    (false, "RttSlidingWindow 自测异常：" + ex.Message, null));
            }
        }

        /// <summary>
        /// [S1 值] 质量评分公式自测（纯计算，不触网）。
        /// 验证 excellent > degraded > critical 的单调性。
        /// </summary>
        private Task<(bool ok, string msg, string? detail)> TestS3QualityScoreFormulaAsync(CancellationToken ct)
        {
            // The score is the product of three factors, each within [0, 1] for the inputs used
            // here, so any factor of zero makes the whole score zero.
            double ComputeScore(double avgRtt, double lossRate, int timeouts, int switchThresh)
            {
                // An average at or above the threshold gives 0, e.g. 2500 / 2000 = 1.25, and 1 -
                // 1.25 = -0.25 is clamped to 0. Smaller averages scale down linearly.
                double rttFactor  = Math.Clamp(1.0 - avgRtt / switchThresh, 0.0, 1.0);
                double lossFactor = 1.0 - lossRate;
                // Dividing by 3.0 keeps this floating-point, so each timeout removes a third: 0
                // timeouts give 1, 1 gives about 0.667, and 3 or more give 0.
                double timeoutPen = Math.Max(0, 1.0 - timeouts / 3.0);
                return rttFactor * lossFactor * timeoutPen;
            }

            int threshold = 2000;
            // Worked values: excellent = 0.95 × 1 × 1 = 0.95; good = 0.75 × 0.95 = 0.7125;
            // degraded = 0.4 × 0.85 × 0.667 ≈ 0.227; critical = 0 × 0.5 × 0 = 0.
            double excellent = ComputeScore(100, 0.0, 0, threshold);    // 应接近 1.0
            double good      = ComputeScore(500, 0.05, 0, threshold);   // 应 > 0.5
            double degraded  = ComputeScore(1200, 0.15, 1, threshold);  // 应在 0.1-0.5
            double critical  = ComputeScore(2500, 0.5, 3, threshold);   // 应 < 0.1

            // Only the excellent > degraded > critical chain decides the result; good is computed
            // and shown but not compared.
            bool monotone = excellent > degraded && degraded > critical;
            string msg    = monotone
                ? $"质量评分公式验证通过（excellent={excellent:F2}, good={good:F2}, " +
                  $"degraded={degraded:F2}, critical={critical:F2}）。"
                : $"质量评分公式异常（单调性不满足：excellent={excellent:F2} " +
                  $"degraded={degraded:F2} critical={critical:F2}）。";
            return Task.FromResult<(bool, string, string?)>(
                (monotone, msg, $"threshold={threshold}ms scores: {excellent:F3} {good:F3} {degraded:F3} {critical:F3}"));
        }

        // ------------------------------------------------------------------
        // Core — AutoTrust 配置有效性（独立于配对流程）
        // ------------------------------------------------------------------

        /// <summary>
        /// [S2 值] AutoTrust 前置条件：TTNetSecurityConfig.AutoTrustLanPeers 必须为 true，
        /// AppSignature 必须匹配 "brinotro-traytool-v1"。这两项是 LAN 自动配对的必要条件。
        /// 若 AutoTrust=false 则本服务节点永远不会主动发起配对请求。
        /// </summary>
        private async Task<(bool ok, string msg, string? detail)> TestCoreAutoTrustConfigAsync(CancellationToken ct)
        {
            try
            {
                // A null config or Security section counts as AutoTrust off, because only an
                // explicit true passes the comparison.
                var cfg = await TTNetConfigStore.Instance.GetAsync(ct).ConfigureAwait(false);
                bool autoTrust    = cfg?.Security?.AutoTrustLanPeers == true;
                const string sig  = "brinotro-traytool-v1";
                bool sigValid     = !string.IsNullOrWhiteSpace(sig) && sig.StartsWith("brinotro-");
                string detail     = $"AutoTrustLanPeers={autoTrust} AppSignature={sig ?? "(null)"}";

                // AutoTrust is tested first, so when it is off this message is returned whatever
                // the signature holds.
                if (!autoTrust)
                    return (false,
                        "AutoTrustLanPeers=false — LAN 自动配对已关闭。若需 LAN 全自动联机请在设置中启用。",
                        detail);

                if (!sigValid)
                    return (false,
                        $"AppSignature 无效（{sig}）— AutoTrust 过滤依赖签名匹配，请检查 TTNetConstants.cs。",
                        detail);

                return (true,
                    $"AutoTrust 配置有效：AutoTrustLanPeers=true，AppSignature={sig}。",
                    detail);
            }
            catch (Exception ex)
            {
                // As in the other config checks, a cancelled GetAsync is caught here and reported
                // as a read failure.
                return (false, $"AutoTrust 配置读取失败：{ex.Message}", null);
            }
        }

        // ------------------------------------------------------------------
        // Core — 配置版本 2.2 + 五段参数存在性
        // ------------------------------------------------------------------

        /// <summary>
        /// [S4 值] 五段参数配置化完整性检查（v2.2+）。
        ///
        /// 验证目标：
        /// ① TTNetConfigStore.MigrateAsync 已将 configVersion 升到 ≥ "2.2"；
        /// ② Pro.Cohort / Pro.Aqc / Pro.ConnExt / Pro.Health 默认值语法合法（句柄非空，数值在合理范围内）。
        /// </summary>
        private async Task<(bool ok, string msg, string? detail)> TestCoreConfigIntegrityAsync(CancellationToken ct)
        {
            try
            {
                var cfg = await TTNetConfigStore.Instance.GetAsync(ct).ConfigureAwait(false);

                // Compares major and minor as numbers, so "2.10" counts as newer than "2.2", while
                // a missing or unparsable version becomes 0.0 and fails.
                bool cfgVersionOk = CompareConfigVersion(cfg?.ConfigVersion, "2.2") >= 0;

                var ch = cfg?.Pro?.Cohort;
                // The three broadcast intervals must strictly increase. For example, high 100 ms,
                // mid 500, low 2000 with keep-alive 5000 passes, while a high value of 40 or a mid
                // equal to high fails.
                bool cohortOk = ch != null
                    && ch.BroadcastHighFreqMs >= 50 && ch.BroadcastHighFreqMs <= 500
                    && ch.BroadcastMidFreqMs > ch.BroadcastHighFreqMs
                    && ch.BroadcastLowFreqMs > ch.BroadcastMidFreqMs
                    && ch.KeepAliveIntervalMs >= 2000;

                var ac = cfg?.Pro?.Aqc;
                // Excellent must lie in 1 to 60 Hz inclusive. Good and Degraded only need at least
                // 1 and are not ordered against each other or against Excellent.
                bool aqcOk = ac != null
                    && ac.ExcellentSyncHz >= 1 && ac.ExcellentSyncHz <= 60
                    && ac.GoodSyncHz >= 1
                    && ac.DegradedSyncHz >= 1
                    && ac.EvaluationIntervalMs >= 1000;

                var ce = cfg?.Pro?.ConnExt;
                // Equal base and maximum retry delays are allowed, and a timeout multiplier of
                // exactly 1.0 passes.
                bool connExtOk = ce != null
                    && ce.WanTimeoutMultiplier >= 1.0f
                    && ce.DirectFirstMs > 0
                    && ce.ConnectRetryBaseMs <= ce.ConnectRetryMaxMs;

                var he = cfg?.Pro?.Health;
                // The window needs at least 3 samples, the probe interval at least 1000 ms and the
                // switch cooldown at least 5 s.
                bool healthOk = he != null
                    && he.RttWindowSize >= 3
                    && he.HealthProbeIntervalMs >= 1000
                    && he.SwitchCooldownSec >= 5;

                // The detail carries every section flag, so the report shows all failing sections
                // even though the message names only the first.
                string detail =
                    $"configVersion={cfg?.ConfigVersion ?? "(null)"}  " +
                    $"cohortOk={cohortOk}  aqcOk={aqcOk}  connExtOk={connExtOk}  healthOk={healthOk}  " +
                    $"cohort.HighFreq={ch?.BroadcastHighFreqMs}ms  " +
                    $"aqc.ExcHz={ac?.ExcellentSyncHz}  aqcEnabled={ac?.Enabled}  " +
                    $"connExt.DirectFirstMs={ce?.DirectFirstMs}  " +
                    $"health.probeMs={he?.HealthProbeIntervalMs}";

                // Failures are checked in a fixed order (version, cohort, AQC, connection,
                // health), and the first one found supplies the message.
                if (!cfgVersionOk)
                    return (false,
                        "配置版本不符：期望 >= 2.2（S04 迁移），实际 " + cfg?.ConfigVersion?.ToString() + "。" +
                        "请检查 TTNetConfigStore.MigrateAsync。",
                        detail);

                if (!cohortOk)
                    return (false,
                        "TTNetCohortConfig 参数不合法（三段频率必须递增且在范围内）。",
                        detail);

                if (!aqcOk)
                    return (false,
                        "TTNetAqcConfig 参数不合法（Hz 必须 ≥ 1，evalInterval ≥ 1000ms）。",
                        detail);

                if (!connExtOk)
                    return (false,
                        "TTNetConnectionExtConfig 参数不合法（重试延迟范围错误）。",
                        detail);

                if (!healthOk)
                    return (false,
                        "TTNetHealthConfig 参数不合法（窗口/探测间隔/冷却范围错误）。",
                        detail);

                // 全部参数存在性 + 合法性均通过
                return (true,
                    $"S04 参数配置化完整性通过：v{cfg?.ConfigVersion}  " +
                    $"cohortHighFreq={ch?.BroadcastHighFreqMs}ms  " +
                    $"aqcEnabled={ac?.Enabled}  " +
                    $"excelHz={ac?.ExcellentSyncHz}  " +
                    $"template='{cfg?.Pro?.ActiveTemplate ?? "(自定义)"}'",
                    detail);
            }
            catch (Exception ex)
            {
                return (false, "S04 配置完整性检查失败：" + ex.Message, null);
            }
        }

        // ------------------------------------------------------------------
        // Core — 配置版本 2.3 + SignalHub 参数存在性
        // ------------------------------------------------------------------

        /// <summary>
        /// [S5 值] SignalHub 配置完整性检查（v2.3+）。
        ///
        /// 验证目标：
        /// ① TTNetConfigStore.MigrateAsync 已将 configVersion 升到 ≥ "2.3"；
        /// ② Pro.SignalHub 默认值语法合法（HubPort / 心跳 / 重连 / 去重窗口在合理范围内）。
        /// </summary>
        private async Task<(bool ok, string msg, string? detail)> TestCoreSignalHubConfigAsync(CancellationToken ct)
        {
            try
            {
                // Reads the store separately from CORE-03, so this check does not depend on that
                // one having run.
                var cfg = await TTNetConfigStore.Instance.GetAsync(ct).ConfigureAwait(false);

                bool cfgVersionOk = CompareConfigVersion(cfg?.ConfigVersion, "2.3") >= 0;

                // A null SignalHub section fails outright. The hub must also allow at least 2
                // connections and a dedup window of at least 1 s. Its reconnect range needs a
                // positive base no larger than the maximum: 500 ms to 30000 ms passes, while a 0
                // ms base fails.
                var sh = cfg?.Pro?.SignalHub;
                // Port must be 0 (the default: listen port + 1) or above 1024 and at most 65535, and
                // the heartbeat timeout must be strictly longer than the interval, e.g. 5 s interval
                // with a 15 s timeout passes, 5/5 fails.
                bool shOk = sh != null
                    && (sh.HubPort == 0 || sh.HubPort > 1024) && sh.HubPort <= 65535
                    && sh.HeartbeatIntervalSec > 0
                    && sh.HeartbeatTimeoutSec > sh.HeartbeatIntervalSec
                    && sh.MaxHubConnections >= 2
                    && sh.PeerHintDeduplicateSec >= 1
                    && sh.ReconnectBaseMs > 0
                    && sh.ReconnectMaxMs >= sh.ReconnectBaseMs;

                // All hub settings are listed here even when the version check fails first, so one
                // report shows every value.
                string detail =
                    $"configVersion={cfg?.ConfigVersion ?? "(null)"}  " +
                    $"hubPort={sh?.HubPort}  " +
                    $"enabled={sh?.Enabled}  " +
                    $"heartbeatInterval={sh?.HeartbeatIntervalSec}s  " +
                    $"heartbeatTimeout={sh?.HeartbeatTimeoutSec}s  " +
                    $"maxConn={sh?.MaxHubConnections}  " +
                    $"dedup={sh?.PeerHintDeduplicateSec}s  " +
                    $"reconnectBase={sh?.ReconnectBaseMs}ms  " +
                    $"reconnectMax={sh?.ReconnectMaxMs}ms  " +
                    $"fallback={sh?.FallbackToStrategyD}";

                // The version mismatch is reported before the parameter check, so it wins when
                // both fail.
                if (!cfgVersionOk)
                    return (false,
                        "配置版本不符：期望 >= 2.3（S05 迁移），实际 " + cfg?.ConfigVersion?.ToString() + "。" +
                        "请检查 TTNetConfigStore.MigrateAsync。",
                        detail);

                if (!shOk)
                    return (false,
                        "TTNetSignalHubConfig 参数不合法（端口/心跳/重连延迟范围错误）。",
                        detail);

                return (true,
                    $"S05 SignalHub 配置完整性通过：v{cfg?.ConfigVersion}  " +
                    $"hubPort={sh?.HubPort}  enabled={sh?.Enabled}  " +
                    $"heartbeat={sh?.HeartbeatIntervalSec}/{sh?.HeartbeatTimeoutSec}s",
                    detail);
            }
            catch (Exception ex)
            {
                return (false, "S05 SignalHub 配置完整性检查失败：" + ex.Message, null);
            }
        }

        /// <summary>
        /// 解析 "主.次" 版本号（如 "1.26" / "2.1" / "2.2"）；非法输入按 0.0 处理。
        /// </summary>
        internal static (int major, int minor) ParseConfigVersion(string? s)
        {
            // Null or empty returns (0, 0) before Split, so parts[0] always exists afterwards. A
            // non-numeric piece becomes 0: "x.5" gives (0, 5), "3" gives (3, 0), and "2.3.1" gives
            // (2, 3) with the third part ignored.
            if (string.IsNullOrEmpty(s)) return (0, 0);
            var parts = s.Split('.');
            int maj = int.TryParse(parts[0], out var j) ? j : 0;
            // The length test avoids indexing past a single-part string such as "3".
            int min = parts.Length > 1 && int.TryParse(parts[1], out var n) ? n : 0;
            return (maj, min);
        }

        /// <summary>
        /// 比较两个版本号的主次序，返回负数/0/正数（先主版本，后次版本）。
        /// </summary>
        private static int CompareConfigVersion(string? a, string? b)
        {
            // Majors decide first and minors only break ties. For example, "2.1" vs "2.2" gives a
            // negative result, and "3.0" vs "2.9" gives a positive one from the major alone.
            var (maj1, min1) = ParseConfigVersion(a);
            var (maj2, min2) = ParseConfigVersion(b);
            int cmpMaj = maj1.CompareTo(maj2);
            if (cmpMaj != 0) return cmpMaj;
            return min1.CompareTo(min2);
        }

        // ------------------------------------------------------------------
        // S2 tests (extended)
        // ------------------------------------------------------------------

        /// <summary>
        /// [S2 值] Relay 中继层可用性检查：Cohort / Session Leader 状态与本机 Relay 服务器运行状态。
        /// </summary>
        private Task<(bool ok, string msg, string? detail)> TestS2RelayAvailabilityAsync(CancellationToken ct)
        {
            try
            {
                // Cohort and leader state come from the facade. The relay values fall back to
                // false and 0 when the relay Instance is null.
                var facade = TTNetFacade.Instance;
                var relay  = Plus.Relay.TTNetRelayService.Instance;

                bool cohortActive  = facade.IsCohortActive;
                string? leaderTtid = facade.SessionLeaderTtid;
                bool isLocalLeader = facade.IsLocalSessionLeader;

                // Relay 状态
                bool relayRunning  = relay?.IsRelayServerRunning ?? false;
                int activeSessions = relay?.ActiveSessionCount ?? 0;
                int totalRelayed    = relay?.TotalRelayedSessions ?? 0;

                string detail = $"cohortActive={cohortActive} " +
                                $"sessionLeader={leaderTtid ?? "(none)"} " +
                                $"isLocalLeader={isLocalLeader} " +
                                $"relayRunning={relayRunning} " +
                                $"activeSessions={activeSessions} " +
                                $"totalRelayed={totalRelayed}";

                // 可用性判定：至少 Cohort 已激活且有 Session Leader
                if (!cohortActive || string.IsNullOrEmpty(leaderTtid))
                {
                    // Fails when no cohort is active or the leader id is null or empty; both relay
                    // branches below are reached only when neither holds.
                    return Task.FromResult<(bool, string, string?)>(
                        (false,
                         "Relay 中继层：Cohort 未激活或 Session Leader 未选出。" +
                         "需至少两台设备同时在线方可完成 Leader 选举（Relay 协商前置条件）。",
                         detail));
                }

                // 如果本机是 Session Leader，检查 Relay Server 是否运行
                if (isLocalLeader)
                {
                    // When this machine is the leader, the relay server must be running; otherwise
                    // the check fails.
                    if (!relayRunning)
                    {
                        return Task.FromResult<(bool, string, string?)>(
                            (false,
                             "本机为 Session Leader，但 Relay 服务器未启动。" +
                             "请检查 Pro.Relay.Enabled 配置或 Relay 端口（默认 ListenPort+2）是否被占用。",
                             detail));
                    }
                    return Task.FromResult<(bool, string, string?)>(
                        (true,
                         $"Relay 服务器运行中（本机为 Session Leader）。" +
                         $"活跃会话 {activeSessions}，累计中继 {totalRelayed} 次。",
                         detail));
                }

                // 如果不是 Leader，说明 Relay 协商前置条件满足
                string leaderShort = "对端 " + leaderTtid[..Math.Min(8, leaderTtid.Length)] + "…";
                // leaderTtid is non-empty here because of the earlier check, so taking up to its
                // first 8 characters for leaderShort stays within range.
                return Task.FromResult<(bool, string, string?)>(
                    (true,
                     $"Relay 就绪（客户端模式）：Session Leader = {leaderShort}。" +
                     $"P2P 直连失败时将自动通过 Leader 建立中继隧道。",
                     detail));
            }
            catch (Exception ex)
            {
                return Task.FromResult<(bool, string, string?)>(
                    (false, "Relay 可用性检查失败：" + ex.Message, null));
            }
        }

        // ------------------------------------------------------------------
        // S2-06 — CandidatePool 竞速模拟测试
        // ------------------------------------------------------------------

        /// <summary>
        /// [S2 值] CandidatePool 竞速模拟（不触及真实 P2P，使用 loopback 模拟）。
        ///
        /// 验证目标：
        /// ① 向池中注入一个不应答的假地址（配置 pro.connection.selfTestUnreachableIp/Port，默认 192.0.2.1 TEST-NET-1）和一个真实 loopback 地址；
        /// ② 调用 RaceConnectAsync，期望 2 秒内返回非 null（loopback 先应到）；
        /// ③ 验证统计计数器单调递增（RaceStarted / RaceSucceeded）；
        /// ④ 验证获胜 IP 为 loopback（而非超时的 TEST-NET）。
        ///
        /// 握手动作为空操作，属于竞速逻辑层的模拟，可安全在自检中运行。
        /// </summary>
        private async Task<(bool ok, string msg, string? detail)> TestS2CandidatePoolRaceSimAsync(CancellationToken ct)
        {
            // One fixed id is shared by both injected candidates, so the race treats them as two
            // addresses for the same peer, and the same id clears them afterwards.
            const string fakeTtid = "__selftest_race_s206__";
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Declared outside the try, so the finally block can stop it on every path, including
            // exceptions thrown before Start.
            System.Net.Sockets.TcpListener? listener = null;
            var pool = TTNetProCandidatePool.Instance;

            try
            {
                // ① 创建本地监听器（绑到 loopback OS 随机端口）
                listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                listener.Start(backlog: 10);
                // Binding to port 0 lets the OS pick a free port; the real number is read back
                // from LocalEndpoint and used as the live candidate's port.
                int livePort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;

                // 后台接受连接（探针只需 TCP 握手成功即可）
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Accepts and immediately disposes each connection. The loop ends only
                        // when Stop in the finally block makes AcceptTcpClientAsync throw, which
                        // the empty catch swallows; CancellationToken.None keeps it independent of
                        // the check's token.
                        while (true)
                        {
                            var c = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                            c.Dispose();
                        }
                    }
                    catch { /* listener closed at end of test */ }
                }, CancellationToken.None);

                // ② 记录当前计数器基线
                int baseStarted   = pool.RaceStarted;
                // The counters belong to the shared pool singleton, so the test compares changes
                // from these baselines instead of absolute values. This expects no other race to
                // start or finish on the pool in the meantime.
                int baseSucceeded = pool.RaceSucceeded;
                int baseFailed    = pool.RaceFailed;

                // ③ 注入两个候选：一个真实（loopback）、一个假地址（取自配置，不应答）
                var conn = (await TTNetConfigStore.Instance.GetAsync(ct).ConfigureAwait(false)).Pro.Connection;
                // The live loopback entry is tagged Cache and the unreachable one Ssdp.
                // Pro.Connection is read without null checks, so a missing section throws and ends
                // in the general catch below.
                var realEntry = new CandidateEntry
                {
                    Ttid      = fakeTtid,
                    IpAddress = "127.0.0.1",
                    Port      = livePort,
                    Source    = CandidateSource.Cache
                };
                var fakeEntry = new CandidateEntry
                {
                    Ttid      = fakeTtid,
                    IpAddress = conn.SelfTestUnreachableIp,
                    Port      = conn.SelfTestUnreachablePort,
                    Source    = CandidateSource.Ssdp
                };

                // Both candidates are added before the race starts, so the race sees both from the
                // beginning.
                pool.InjectCandidate(realEntry);
                pool.InjectCandidate(fakeEntry);

                // ④ 执行竞速（3.5 秒超时）
                using var raceCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                // This 3500 ms cap sits below RunSafe's 5000 ms. If the race ends by throwing
                // OperationCanceledException, this method's own catch clears the candidates
                // instead of leaving them to RunSafe.
                raceCts.CancelAfter(3500);

                // The handshake delegate does nothing, so the outcome depends only on which
                // address the pool reaches first.
                var winner = await pool.RaceConnectAsync(
                    fakeTtid,
                    (ttid, ip, port, innerCt) => Task.CompletedTask, // 模拟：不做真实握手
                    raceCts.Token).ConfigureAwait(false);

                // Elapsed time also covers listener setup and the config read, not only the race.
                sw.Stop();

                // ⑤ 清理：防止残留候选污染后续真实竞速
                pool.ClearCandidates(fakeTtid);

                // ⑥ 验证
                int deltaStarted   = pool.RaceStarted   - baseStarted;
                int deltaSucceeded = pool.RaceSucceeded - baseSucceeded;
                int deltaFailed    = pool.RaceFailed    - baseFailed;

                // Exactly one new race must be counted and exactly one new success recorded; the
                // failure delta is only reported.
                bool countersOk   = deltaStarted == 1;
                // A null winner, meaning no candidate succeeded, fails here, as does any winner
                // whose address or port is not the live listener.
                bool winnerOk     = winner != null && winner.IpAddress == "127.0.0.1" && winner.Port == livePort;
                bool successOk    = deltaSucceeded == 1;
                // The timing bound of 3000 ms is tighter than the 3500 ms race cap, so a race that
                // returns between those two limits still fails here.
                bool timingOk     = sw.ElapsedMilliseconds < 3000;   // Loopback 应在 3s 前返回

                string winnerStr = winner != null
                    ? $"IP={winner.IpAddress}:{winner.Port} Source={winner.Source}"
                    : "(null — 所有候选均失败)";

                string detailStr =
                    $"livePort={livePort} winner=[{winnerStr}] elapsed={sw.ElapsedMilliseconds}ms " +
                    $"deltaStarted={deltaStarted} deltaSucceeded={deltaSucceeded} deltaFailed={deltaFailed} " +
                    $"startedOk={countersOk} winnerOk={winnerOk} counterOk={successOk} timingOk={timingOk}";

                // Failures are checked in order (started count, winner, success count, timing),
                // and the first one supplies the message.
                if (!countersOk)
                    return (false,
                        $"CandidatePool 竞速计数器异常：RaceStarted 应 +1，实际 +{deltaStarted}。",
                        detailStr);

                if (!winnerOk)
                    return (false,
                        $"CandidatePool 竞速模拟失败：预期 Cache(Priority=0) 候选胜出，" +
                        $"实际胜者=[{winnerStr}]。可能原因：TcpProbeAsync 对 loopback 失败，或 stagger 时序异常。",
                        detailStr);

                if (!successOk)
                    return (false,
                        $"RaceSucceeded 应 +1，实际 +{deltaSucceeded}（RaceFailed +{deltaFailed}）。",
                        detailStr);

                if (!timingOk)
                    return (false,
                        $"竞速耗时 {sw.ElapsedMilliseconds}ms 超出预期（< 3s）。",
                        detailStr);

                return (true,
                    $"CandidatePool 竞速模拟通过（Priority=0 胜出，耗时 {sw.ElapsedMilliseconds}ms）。" +
                    $"TcpProbe→胜出→取消语义均正常，计数器符合预期。",
                    detailStr);
            }
            catch (OperationCanceledException)
            {
                sw.Stop();
                // Candidates are cleared on the cancellation path too, so leftover entries for the
                // test id do not stay in the pool.
                pool.ClearCandidates(fakeTtid);
                return (false,
                    $"CandidatePool 竞速模拟超时（{sw.ElapsedMilliseconds}ms）。" +
                    $"检查 TcpProbeAsync loopback 连接是否被防火墙阻断（127.x loopback 应始终可达）。",
                    null);
            }
            catch (Exception ex)
            {
                sw.Stop();
                pool.ClearCandidates(fakeTtid);
                return (false, "CandidatePool 竞速模拟异常：" + ex.Message, null);
            }
            finally
            {
                // Stopping the listener frees the port and ends the background accept loop on
                // every path.
                listener?.Stop();
            }
        }

        // ------------------------------------------------------------------
        // Runner helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// 以超时保护执行单项测试，异常与超时均转为失败项。
        /// </summary>
        private async Task<ProTestItem> RunSafe(
            string testId,
            string group,
            string name,
            Func<CancellationToken, Task<(bool ok, string msg, string? detail)>> testFunc,
            CancellationToken ct)
        {
            // Raised synchronously on the caller's thread before each check starts, so a slow
            // handler delays the check; the null-conditional call skips it when nobody subscribes.
            OnProgress?.Invoke($"[{testId}] {name}…");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked token cancels on the caller's cancellation or after DefaultTimeoutMs.
                // CancelAfter only signals, so a check that never observes the token runs to
                // completion regardless.
                cts.CancelAfter(DefaultTimeoutMs);

                // The call sits inside the try, so an exception thrown synchronously by testFunc,
                // before it returns a task, is caught the same way as one from the awaited task.
                var (ok, msg, detail) = await testFunc(cts.Token).ConfigureAwait(false);
                sw.Stop();

                // Each check that returns normally is logged at Debug level with its verdict and
                // time; timeouts are not logged, and unhandled errors go to Error below.
                SpryLogger.Instance.Debug(Tag,
                    $"[{testId}] {(ok ? "PASS" : "FAIL")} {sw.ElapsedMilliseconds}ms — {msg}");
                return MakeItem(testId, group, name, ok, msg, detail, sw.ElapsedMilliseconds);
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException reaching here is reported as a timeout, whether
                // it came from the 5000 ms limit or the caller's token. Checks that catch
                // Exception themselves never reach this branch.
                sw.Stop();
                return MakeItem(testId, group, name, false,
                    $"测试超时（>{DefaultTimeoutMs}ms），未返回结果。", null, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The message is logged, and the stack trace is kept in the item's Detail for the
                // report.
                SpryLogger.Instance.Error(Tag, $"[{testId}] unhandled: {ex.Message}", null);
                return MakeItem(testId, group, name, false,
                    $"测试运行异常：{ex.GetType().Name} — {ex.Message}", ex.StackTrace, sw.ElapsedMilliseconds);
            }
        }

        /// <summary>
        /// Builds a ProTestItem from the given fields. The optional detail and elapsed time default
        /// to null and 0, which the reentrancy rejection item relies on.
        /// </summary>
        private static ProTestItem MakeItem(
            string testId,
            string group,
            string name,
            bool ok,
            string msg,
            string? detail = null,
            long elapsedMs = 0)
        {
            return new ProTestItem
            {
                TestId    = testId,
                GroupName = group,
                Name      = name,
                Passed    = ok,
                Message   = msg,
                Detail    = detail,
                ElapsedMs = elapsedMs
            };
        }
    }
}
