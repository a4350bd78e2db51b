using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Pro.Co;
using BRINOTRO.TrayTool.TTNet.Registry;

namespace BRINOTRO.TrayTool.TTNet.Discovery;

/// <summary>
/// Professional LAN peer connectivity test service (v1.2.5.60).
///
/// Performs a multi-layer reachability test against the
/// TTNet peers known in the local registry:
///
///   1. TCP reachability  — actual WebSocket handshake on the peer TCP port
///   2. ICMP ping         — up to <c>PingCount</c> echo requests, report min/avg/max RTT
///   3. UDP beacon probe  — sends a small probe datagram to the peer's UDP beacon port
///                          and waits for a response
///
/// Each peer gets its results streamed as <see cref="LanTestPeerResultEvent"/>,
/// and a final summary via <see cref="LanTestCompletedEvent"/>.
/// </summary>
public sealed class TTLanTestService
{
    private const string Tag                   = "[LanTest]";
    private const int    DefaultTcpTimeout     = 3000;
    private const int    DefaultPingTimeout    = 1000;
    private const int    DefaultPingCount      = 5;
    private const int    DefaultUdpTimeout     = 500;
    private const int    DefaultMaxConcurrency = 4;

    // ── Singleton ─────────────────────────────────────────────────────────────
    private static readonly Lazy<TTLanTestService> _inst = new(() => new TTLanTestService());
    public static TTLanTestService Instance => _inst.Value;

    // ── Configuration ─────────────────────────────────────────────────────────
    /// <summary>TCP connection timeout per peer (ms). Default: 3 000 ms.</summary>
    public int TcpTimeoutMs { get; set; } = DefaultTcpTimeout;
    /// <summary>Number of ICMP echo requests per peer. Default: 5.</summary>
    public int PingCount { get; set; } = DefaultPingCount;
    /// <summary>Maximum parallel peer tests. Default: 4.</summary>
    public int MaxConcurrency { get; set; } = DefaultMaxConcurrency;
    /// <summary>Whether to perform TCP reachability tests. Default: true.</summary>
    public bool EnableTcp { get; set; } = true;
    /// <summary>Whether to perform ICMP ping tests. Default: true.</summary>
    public bool EnablePing { get; set; } = true;
    /// <summary>Whether to perform UDP beacon probes. Default: true.</summary>
    public bool EnableUdp { get; set; } = true;
    /// <summary>
    /// Offset added to the peer TCP port to derive the UDP beacon port
    /// when no live beacon port is available. Default: -1.
    /// </summary>
    public int ProbePortOffset { get; set; } = -1;

    // ── Already-connected annotation (BRINOTRO auto-mark) ────────────────────────
    /// <summary>
    /// Optional delegate for querying whether a peer already has an established
    /// TTNet session. When it returns true, the peer is reported TCP-reachable
    /// without a raw TCP probe.
    /// </summary>
    public Func<string, bool>? IsSessionConnected { get; set; }

    /// <summary>
    /// Optional delegate for obtaining the live beacon UDP port for the current session.
    /// Falls back to <c>peerTtPort + ProbePortOffset</c> when this callback returns null or 0.
    /// </summary>
    public Func<int>? GetBeaconPort { get; set; }

    // ── Concurrency guard ─────────────────────────────────────────────────────
    private readonly SemaphoreSlim _testLock = new(1, 1);
    private DateTimeOffset _lastTestAt = DateTimeOffset.MinValue;

    private LanPeerTestResult[]? _lastResults;

    private TTLanTestService() { }

    // ── Public API ────────────────────────────────────────────────────────────

    /// <summary>
    /// Runs the full LAN test for all registry peers and returns a Markdown report.
    ///
    /// v1.2.5.61 — Auto-annotate Cohort peers:
    ///   After the standard per-peer probe, the results are annotated with Cohort
    ///   membership data from <see cref="TTNetProCoCohortManager"/>. A state label
    ///   such as <c>★ Leader</c> or <c>● Active</c> appears in an extra column of the
    ///   output grid when any peer has an active Cohort slot.
    /// </summary>
    public async Task<string> RunTestAsync(CancellationToken ct = default)
    {
        // A zero timeout makes this a try-acquire: a second caller gets the warning text at once
        // instead of queueing behind a running test. The lock is released only if it was taken,
        // since the finally sits inside the acquired branch.
        if (!await _testLock.WaitAsync(0, ct).ConfigureAwait(false))
        {
            TTNetLogger.Warning(TTNetTag.Discovery, "[LanTest] Test already in progress, skipping.");
            return "⚠️ 测试正在进行中，请稍后重试。";
        }

        try
        {
            return await RunTestCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _testLock.Release();
        }
    }

    /// <summary>Returns the last test results, or null if no test has been run.</summary>
    public LanPeerTestResult[]? GetLastResults() => _lastResults;

    /// <summary>Last test completion time. <see cref="DateTimeOffset.MinValue"/> if never run.</summary>
    public DateTimeOffset LastTestAt => _lastTestAt;

    // ── Core ──────────────────────────────────────────────────────────────────
    private async Task<string> RunTestCoreAsync(CancellationToken ct)
    {
        // v1.2.5.85 — Only test peers that have a resolvable address.
        // TTPeerRegistry is a discovery cache that may hold nodes without any known IP;
        // those would yield all-❌ results, making the report misleading.
        var allPeers  = TTPeerRegistry.Instance.GetAll();
        // A peer counts as testable if it has either a primary address or at least one entry in
        // its address list.
        var testable  = allPeers
            .Where(n => !string.IsNullOrEmpty(n.IpAddress) || n.IpAddresses.Count > 0)
            .ToList();

        // v1.2.5.66 — Cohort member supplement (fixes false-absent in test report)
        // When a peer has an active Cohort slot but did not pass the filter above,
        // look it up in the registry and append it if it has an address.
        // v1.2.5.67 — Null-safe: GetActivePeerTtids returns IReadOnlyList<string> (non-nullable)
        try
        {
            var cohortTtids = TTNetProCoCohortManager.Instance.GetActivePeerTtids();
            var testableTtids = testable.Select(p => p.Ttid).ToHashSet(StringComparer.Ordinal);
            foreach (var memberTtid in cohortTtids)
            {
                // The set prevents a cohort member from being tested twice when it already passed
                // the address filter.
                if (testableTtids.Contains(memberTtid)) continue;
                var node = TTPeerRegistry.Instance.GetByTtid(memberTtid);
                if (node is null) continue;
                // Same address rule as the filter above, so a cohort member without any address is
                // still left out.
                if (string.IsNullOrEmpty(node.IpAddress) && node.IpAddresses.Count == 0) continue;
                testable.Add(node);
                testableTtids.Add(memberTtid);
                TTNetLogger.Debug(TTNetTag.Discovery,
                    $"[LanTest] Cohort member {memberTtid[..Math.Min(8, memberTtid.Length)]}… "
                    + $"added to LAN test (not in filtered list).");
            }
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Discovery,
                $"[LanTest] Cohort member augment error (non-fatal): {ex.Message}");
        }

        // Registry total is passed on so the report can tell an empty registry apart from one
        // whose nodes all lack an address.
        if (testable.Count == 0)
        {
            var total = allPeers.Count;
            TTNetLogger.Info(TTNetTag.Discovery,
                $"{Tag} No testable peers (registry total={total}, none with resolvable IP). "
                + "Ensure TTNet is enabled and mDNS/UDP beacon is not blocked by firewall.");
            var emptyReport = BuildReport(Array.Empty<LanPeerTestResult>(), total);
            TTNetEventBus.Instance.Publish(new LanTestCompletedEvent(
                Guid.NewGuid().ToString("N")[..8], 0, 0, -1, emptyReport));
            return emptyReport;
        }

        var batchId = Guid.NewGuid().ToString("N")[..8];
        TTNetLogger.Info(TTNetTag.Discovery, $"{Tag} LAN test batch [{batchId}] started — {testable.Count} peer(s).");
        TTNetEventBus.Instance.Publish(new LanTestStartedEvent(batchId, testable.Count));

        var results   = new LanPeerTestResult[testable.Count];
        // Clamped to at least 1 so a MaxConcurrency of 0 or a negative value cannot create a
        // semaphore that blocks every worker forever; also never more than the peer count.
        // Example: MaxConcurrency 4 with 2 peers gives 2.
        var degree    = Math.Max(1, Math.Min(MaxConcurrency, testable.Count));
        var sem       = new SemaphoreSlim(degree, degree);

        try
        {
            // Snapshot test options to avoid reading them from worker threads
            var snapTcp  = EnableTcp;
            var snapPing = EnablePing;
            var snapUdp  = EnableUdp;

            // Parallel peer testing
            var tasks = testable.Select(async (node, idx) =>
            {
                // Waiting on ct means a cancelled batch stops queued peers before they probe; the
                // resulting OperationCanceledException surfaces from WhenAll and skips annotation
                // and publishing.
                await sem.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Prefer the primary IP, else the first known address.
                    var ip    = string.IsNullOrEmpty(node.IpAddress)
                        ? node.IpAddresses.FirstOrDefault() ?? string.Empty
                        : node.IpAddress;
                    // Port 0 or below falls back to TtNetPort.
                    var port  = node.Port > 0 ? node.Port : node.TtNetPort;

                    TTNetLogger.Trace(TTNetTag.Discovery, $"{Tag} [{batchId}] Probing {node.DisplayName} @ {ip}:{port}…");

                    // BRINOTRO auto-mark: check if peer already has a live TTNet session.
                    // If so, the raw TCP probe is skipped.
                    var alreadyConnected = false;
                    var sessionRtt       = -1;
                    try
                    {
                        // Delegate errors and cohort lookup errors are swallowed together, leaving
                        // the peer treated as not connected with no session RTT.
                        alreadyConnected = IsSessionConnected?.Invoke(node.Ttid) ?? false;
                        // Pull real RTT from Cohort heartbeat if available
                        var memberEntry = TTNetProCoCohortManager.Instance
                            .GetActiveMembers()
                            .FirstOrDefault(m => m.Ttid == node.Ttid);
                        if (memberEntry != null) sessionRtt = memberEntry.LatencyMs;
                    }
                    catch { /* non-fatal */ }

                    var result = await ProbeOnePeerAsync(
                        node.Ttid, node.DisplayName, ip, port,
                        snapTcp, snapPing, snapUdp,
                        alreadyConnected, sessionRtt, ct).ConfigureAwait(false);

                    // Each worker writes only its own index from Select, so the array needs no
                    // lock and keeps registry order regardless of completion order.
                    results[idx] = result;

                    TTNetLogger.Info(TTNetTag.Discovery,
                        $"{Tag} [{batchId}] {node.DisplayName}: " +
                        $"TCP={result.TcpReachable} UDP={result.UdpReachable} " +
                        $"RTT avg={result.RttAvgMs}ms");

                    TTNetEventBus.Instance.Publish(new LanTestPeerResultEvent(
                        batchId,
                        result.PeerTtid,
                        result.PeerName,
                        result.TcpReachable,
                        result.RttAvgMs,
                        result.UdpReachable,
                        result.ErrorDetail));
                }
                finally
                {
                    sem.Release();
                }
            });

            await Task.WhenAll(tasks).ConfigureAwait(false);

            // v1.2.5.61 — Annotate results with real-time Cohort membership status.
            // Runs once all parallel probes complete — zero impact on probe timing.
            try
            {
                var cohortMgr = TTNetProCoCohortManager.Instance;
                var leaderTtid = cohortMgr.SessionLeaderTtid;
                var membersByTtid = cohortMgr.GetActiveMembers()
                                             .ToDictionary(m => m.Ttid, m => m);
                for (var i = 0; i < results.Length; i++)
                {
                    // Slots stay null only if a worker never assigned its index, which happens
                    // when a probe task faults; such a fault already surfaced from WhenAll, so
                    // this guard is defensive.
                    if (results[i] is null) continue;
                    var r = results[i];
                    var isCohort    = membersByTtid.TryGetValue(r.PeerTtid, out var member);
                    // Leader status is computed even for non-members, but the Leader label appears
                    // only for an Active member.
                    var isLeader    = string.Equals(r.PeerTtid, leaderTtid, StringComparison.Ordinal);
                    var stateLabel  = isCohort
                        ? (member!.State switch
                          {
                              CohortMemberState.Active   => isLeader ? "★ Leader" : "● Active",
                              CohortMemberState.Degraded => "△ Degraded",
                              CohortMemberState.Joining  => "⟳ Joining",
                              CohortMemberState.Left     => "✗ Left",
                              _                          => "—"
                          })
                        : "—";
                    // The result is rebuilt rather than edited in place; every probe field must be
                    // copied here, or a field added to LanPeerTestResult later will silently reset
                    // to its default after annotation.
                    results[i] = new LanPeerTestResult
                    {
                        PeerTtid          = r.PeerTtid,
                        PeerName          = r.PeerName,
                        IpAddress         = r.IpAddress,
                        Port              = r.Port,
                        TcpReachable      = r.TcpReachable,
                        UdpReachable      = r.UdpReachable,
                        RttMinMs          = r.RttMinMs,
                        RttAvgMs          = r.RttAvgMs,
                        RttMaxMs          = r.RttMaxMs,
                        ErrorDetail       = r.ErrorDetail,
                        TestedAt          = r.TestedAt,
                        IsCohortMember    = isCohort,
                        IsCohortLeader    = isLeader,
                        CohortStateLabel  = stateLabel,
                        SessionConnected  = r.SessionConnected,
                        SessionRttMs      = r.SessionRttMs
                    };
                }
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Discovery,
                    $"[LanTest] Cohort annotation error (non-fatal): {ex.Message}");
            }
            // Results are stored only after a complete batch; a cancelled or faulted batch leaves
            // the previous results and time in place.
            _lastResults = results;
            _lastTestAt  = DateTimeOffset.UtcNow;

            var report      = BuildReport(results);

            // Compute summary for the completion event
            var reachable    = results.Count(r => r.TcpReachable);
            var rttValues    = results.Where(r => r.RttAvgMs >= 0).Select(r => r.RttAvgMs).ToList();
            // Peers with no RTT (-1) are excluded; if none have one, the summary reports -1.
            var overallAvg   = rttValues.Count > 0 ? (int)rttValues.Average() : -1;

            TTNetLogger.Info(TTNetTag.Discovery,
                $"{Tag} [{batchId}] Completed: {reachable}/{results.Length} reachable, " +
                $"avg RTT={overallAvg}ms.");

            TTNetEventBus.Instance.Publish(new LanTestCompletedEvent(
                batchId, results.Length, reachable, overallAvg, report));

            return report;
        }
        finally
        {
            sem.Dispose();
        }
    }

    private async Task<LanPeerTestResult> ProbeOnePeerAsync(
        string  ttid, string name, string ip, int port,
        bool    doTcp, bool doPing, bool doUdp,
        bool    sessionConnected, int sessionRtt,
        CancellationToken ct)
    {
        bool tcpOk    = false;
        bool udpOk    = false;
        int  rttMin   = -1;
        int  rttAvg   = -1;
        int  rttMax   = -1;
        string? errDetail = null;

        // ── BRINOTRO already-connected auto-mark ────────────────────────────────
        // If peer has a live TTNet session, TCP reachability is confirmed without
        // spending time on a network probe. This is the authoritative status.
        if (sessionConnected)
        {
            tcpOk    = true;
            // Clearing the local flag only affects this call; the snapshot taken by the caller is
            // unchanged for other peers.
            doTcp    = false; // skip raw TCP — session handshake implies it
            TTNetLogger.Trace(TTNetTag.Discovery,
                $"[LanTest] {name}: live TTNet session detected — TCP probe skipped (authoritative).");
        }

        // ── 1. TCP WebSocket handshake ────────────────────────────────────────
        if (doTcp && !ct.IsCancellationRequested)
        {
            try
            {
                using var ws   = new ClientWebSocket();
                using var cts  = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TcpTimeoutMs);

                // v1.2.5.60 — Correct TTNet WebSocket endpoint is /ttnet not /
                var peerUri = new Uri($"ws://{ip}:{port}/ttnet");
                // Cancellation here can come from either the caller's token or the TcpTimeoutMs
                // timer; both land in the OperationCanceledException branch and are reported as a
                // timeout.
                await ws.ConnectAsync(peerUri, cts.Token).ConfigureAwait(false);
                // CloseAsync gets its own timer so a handshake that finished just before the connect
                // timer fires still closes cleanly and counts as reachable, while a peer that never
                // answers the close frame cannot hold the probe past TcpTimeoutMs.
                using var closeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                closeCts.CancelAfter(TcpTimeoutMs);
                try
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "probe", closeCts.Token)
                            .ConfigureAwait(false);
                }
                catch (OperationCanceledException) { /* handshake already succeeded */ }
                tcpOk = true;
                TTNetLogger.Trace(TTNetTag.Discovery, $"{Tag} TCP probe OK for {name} @ {ip}:{port}");
            }
            catch (OperationCanceledException)
            {
                errDetail = "TCP timeout";
                TTNetLogger.Debug(TTNetTag.Discovery, $"{Tag} TCP probe timeout for {name} @ {ip}:{port}");
            }
            catch (Exception ex)
            {
                errDetail = $"TCP: {ex.GetType().Name}: {ex.Message}";
                TTNetLogger.Warning(TTNetTag.Discovery, $"{Tag} TCP probe failed for {name} @ {ip}:{port}: {errDetail}");
            }
        }

        // ── 2. ICMP ping ──────────────────────────────────────────────────────
        if (doPing && !ct.IsCancellationRequested)
        {
            try
            {
                var rtts = new List<int>(PingCount);
                using var ping = new Ping();

                for (var i = 0; i < PingCount && !ct.IsCancellationRequested; i++)
                {
                    // The ping call takes no token, so cancellation is noticed only between pings;
                    // each ping can still wait up to DefaultPingTimeout.
                    var reply = await ping.SendPingAsync(ip, DefaultPingTimeout).ConfigureAwait(false);
                    if (reply.Status == IPStatus.Success)
                        rtts.Add((int)reply.RoundtripTime);
                    // No delay after the last ping. Example: 5 pings add 4 gaps of 100 ms on top
                    // of the reply times.
                    if (i < PingCount - 1)
                        await Task.Delay(100, ct).ConfigureAwait(false); // Small inter-ping gap
                }

                if (rtts.Count > 0)
                {
                    rttMin = rtts.Min();
                    rttMax = rtts.Max();
                    // The average is truncated to whole milliseconds; replies of 1, 2 and 2 ms
                    // give 1.
                    rttAvg = (int)rtts.Average();
                }
                TTNetLogger.Trace(TTNetTag.Discovery,
                    $"{Tag} Ping {name}: {rtts.Count}/{PingCount} ok, " +
                    $"min={rttMin} avg={rttAvg} max={rttMax} ms");
            }
            catch (Exception ex)
            {
                TTNetLogger.Debug(TTNetTag.Discovery, $"{Tag} Ping failed for {name}: {ex.Message}");
                // NOTE: ICMP may be blocked by firewall — TCP result is still reported correctly.
                // Do NOT overwrite tcpOk here.
            }
        }

        // ── 3. UDP beacon probe ───────────────────────────────────────────────
        if (doUdp && !ct.IsCancellationRequested && !string.IsNullOrEmpty(ip))
        {
            try
            {
                udpOk = await ProbeUdpBeaconAsync(ip, port, ct).ConfigureAwait(false);
                TTNetLogger.Trace(TTNetTag.Discovery,
                    $"{Tag} UDP beacon {name}: {(udpOk ? "OK" : "no response")}");
            }
            catch (Exception ex)
            {
                TTNetLogger.Debug(TTNetTag.Discovery, $"{Tag} UDP probe error for {name}: {ex.Message}");
            }
        }

        // When ICMP produced no RTT (often blocked by Windows Firewall),
        // fall back to the Cohort session heartbeat latency if one is known.
        if (rttAvg < 0 && sessionRtt >= 0)
        {
            // Heartbeat latency fills all three figures, so the report shows it as min = avg =
            // max, for example 12/12/12 ms.
            rttMax = rttAvg = rttMin = sessionRtt;
            TTNetLogger.Trace(TTNetTag.Discovery,
                $"[LanTest] {name}: ICMP unavailable — using session heartbeat RTT={sessionRtt}ms.");
        }

        // If already connected via session, prefix a note on ErrorDetail so the reader knows
        // the TCP status is authoritative (not just probe result).
        if (sessionConnected && errDetail != null)
            errDetail = "(参考) " + errDetail;

        return new LanPeerTestResult
        {
            PeerTtid         = ttid,
            PeerName         = name,
            IpAddress        = ip,
            Port             = port,
            TcpReachable     = tcpOk,
            UdpReachable     = udpOk,
            RttMinMs         = rttMin,
            RttAvgMs         = rttAvg,
            RttMaxMs         = rttMax,
            ErrorDetail      = errDetail,
            TestedAt         = DateTimeOffset.UtcNow,
            SessionConnected = sessionConnected,
            SessionRttMs     = sessionRtt,
        };
    }

    /// <summary>
    /// Sends a small probe datagram to the peer's UDP beacon port and waits for a response.
    /// The beacon port is taken from <see cref="GetBeaconPort"/> (live session) or
    /// <c>tcpPort + ProbePortOffset</c> (fallback).
    ///
    /// A missing response or a send error is non-fatal and does not affect the
    /// overall TcpReachable result.
    /// </summary>
    private async Task<bool> ProbeUdpBeaconAsync(string ip, int tcpPort, CancellationToken ct)
    {
        // Compute beacon port: use live session port if available, else derive from TCP port.
        var beaconPort = GetBeaconPort?.Invoke() ?? 0;
        if (beaconPort <= 0)
            beaconPort = tcpPort + ProbePortOffset;

        // Rejects ports outside 1..65535, such as 0 when the peer's TCP port is 1 and the offset
        // is -1.
        if (beaconPort <= 0 || beaconPort > 65535)
        {
            TTNetLogger.Debug(TTNetTag.Discovery,
                $"{Tag} UDP beacon skipped: computed port {beaconPort} out of range " +
                $"(tcpPort={tcpPort}, offset={ProbePortOffset})");
            return false;
        }

        var probe = Encoding.UTF8.GetBytes(
            $"{{\"type\":\"tt.probe\",\"ts\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}}}");

        // Send probe and wait for one UDP response within DefaultUdpTimeout.
        using var udp = new UdpClient();
        udp.Client.ReceiveTimeout = DefaultUdpTimeout;
        try
        {
            udp.EnableBroadcast = false; // Send to specific IP, not broadcast
            await udp.SendAsync(probe, probe.Length, ip, beaconPort).ConfigureAwait(false);
            using var recvCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // ReceiveTimeout above does not govern the async receive; this linked timer is what
            // bounds the wait to DefaultUdpTimeout.
            recvCts.CancelAfter(DefaultUdpTimeout);
            try
            {
                var result = await udp.ReceiveAsync(recvCts.Token).ConfigureAwait(false);
                // Any non-empty datagram counts as a response; its content is not checked and it
                // is not checked to come from the probed address.
                return result.Buffer.Length > 0;
            }
            catch (OperationCanceledException) { return false; }
        }
        catch
        {
            return false;
        }
    }

    // ── Report builder ────────────────────────────────────────────────────────

    private static string BuildReport(
        IReadOnlyList<LanPeerTestResult> results,
        int totalRegistryCount = -1)  // -1 = unknown (called from empty/core path)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# BRINOTRO TTNet — LAN 邻机测试报告");
        sb.AppendLine($"> 生成时间：{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine();

        if (results.Count == 0)
        {
            sb.AppendLine("_注册表中无可测试的对端节点。_");
            sb.AppendLine();

            // v1.2.5.66 — Distinguish between empty registry and nodes-with-no-IP
            if (totalRegistryCount == 0)
            {
                sb.AppendLine("**诊断**：注册表完全为空（0 个节点），mDNS / UDP 信标尚未发现任何对端。");
                sb.AppendLine();
                sb.AppendLine("**检查项**：");
                sb.AppendLine("1. 对端主机是否已启动 BRINOTRO TrayTool？");
                sb.AppendLine("2. 双方是否在同一局域网/子网（mDNS 多播不跨路由）？");
                sb.AppendLine("3. Windows 防火墙是否允许 UDP 57890（信标端口）和 TCP 57891（服务端口）？");
                sb.AppendLine("4. BRINOTRO TrayTool 设置 → TTNet → 是否已启用？");
            }
            else if (totalRegistryCount > 0)
            {
                sb.AppendLine($"**诊断**：注册表中有 {totalRegistryCount} 个节点，但均无可解析的 IP 地址。");
                sb.AppendLine("这通常表示节点来自历史配对记录但当前未在局域网内发现。");
                sb.AppendLine();
                sb.AppendLine("**检查项**：");
                sb.AppendLine("1. 对端主机 BRINOTRO TrayTool 是否正在运行？");
                sb.AppendLine("2. mDNS（UDP 5353）/ UDP 信标（57890）是否被防火墙拦截？");
                sb.AppendLine("3. 尝试等待约 10 秒后重新运行测试（等待 UDP 信标发现）。");
            }
            else
            {
                sb.AppendLine("**建议：** 确认局域网内其他主机已启动 BRINOTRO TrayTool，");
                sb.AppendLine("并确认 mDNS / UDP 信标未被防火墙屏蔽。");
            }
            return sb.ToString();
        }

        var reachable  = results.Count(r => r.TcpReachable);
        var rttValues  = results.Where(r => r.RttAvgMs >= 0).Select(r => r.RttAvgMs).ToList();
        var overallAvg = rttValues.Count > 0 ? (int)rttValues.Average() : -1;
        // v1.2.5.62 — cohort members contribute to session participation count
        var cohortMembers = results.Count(r => r.IsCohortMember);
        var leaderName    = results.FirstOrDefault(r => r.IsCohortLeader)?.PeerName ?? "—";

        sb.AppendLine("## 汇总");
        sb.AppendLine("| 项目 | 值 |");
        sb.AppendLine("|---|---|");
        sb.AppendLine($"| 测试节点数 | {results.Count} |");
        sb.AppendLine($"| TCP 可达 | {reachable} / {results.Count} |");
        sb.AppendLine($"| 整体平均 RTT | {(overallAvg >= 0 ? $"{overallAvg} ms" : "N/A")} |");
        sb.AppendLine($"| UDP 信标响应 | {results.Count(r => r.UdpReachable)} / {results.Count} |");
        // v1.2.5.62 — Show Cohort summary row when any cohort member exists
        if (cohortMembers > 0)
        {
            sb.AppendLine($"| Cohort 成员数 | {cohortMembers} |");
            sb.AppendLine($"| Session Leader | {leaderName} |");
        }
        sb.AppendLine();

        // The cohort column appears only when at least one result is a member, so reports without
        // cohort data keep the narrower table.
        if (results.Any(r => r.IsCohortMember))
        {
            sb.AppendLine("## 节点明细");
            sb.AppendLine("| 节点 | IP:Port | TCP | RTT (min/avg/max) | UDP | 圈状态 | 备注 |");
            sb.AppendLine("|---|---|---|---|---|---|---|");
            foreach (var r in results.OrderBy(r => r.PeerName))
            {
                var tcp = r.TcpReachable ? "✅" : "❌";
                var udp = r.UdpReachable ? "✅" : "—";
                var rtt = r.RttAvgMs >= 0 ? $"{r.RttMinMs}/{r.RttAvgMs}/{r.RttMaxMs} ms" : "N/A";
                // A recorded error wins over the OK/unreachable fallback, so a reachable peer can
                // still show a ping-independent error note.
                var err = r.ErrorDetail ?? (r.TcpReachable ? "OK" : "不可达");
                sb.AppendLine($"| {r.PeerName} | {r.IpAddress}:{r.Port} | {tcp} | {rtt} | {udp} | {r.CohortStateLabel} | {err} |");
            }
        }
        else
        {
            sb.AppendLine("## 节点明细");
            sb.AppendLine("| 节点 | IP:Port | TCP | RTT (min/avg/max) | UDP | 备注 |");
            sb.AppendLine("|---|---|---|---|---|---|");
            foreach (var r in results.OrderBy(r => r.PeerName))
            {
                var tcp = r.TcpReachable ? "✅" : "❌";
                var udp = r.UdpReachable ? "✅" : "—";
                var rtt = r.RttAvgMs >= 0 ? $"{r.RttMinMs}/{r.RttAvgMs}/{r.RttMaxMs} ms" : "N/A";
                var err = r.ErrorDetail ?? (r.TcpReachable ? "OK" : "不可达");
                sb.AppendLine($"| {r.PeerName} | {r.IpAddress}:{r.Port} | {tcp} | {rtt} | {udp} | {err} |");
            }
        }

        sb.AppendLine();

        var unreachable = results.Where(r => !r.TcpReachable).ToList();
        if (unreachable.Count > 0)
        {
            sb.AppendLine("## 诊断建议（不可达节点）");
            foreach (var r in unreachable)
            {
                sb.AppendLine($"### {r.PeerName} ({r.IpAddress}:{r.Port})");
                sb.AppendLine($"- 错误：`{r.ErrorDetail ?? "未知"}`");
                sb.AppendLine("- 检查项：");
                sb.AppendLine("  1. 对端 BRINOTRO TrayTool 是否正在运行？");
                sb.AppendLine("  2. Windows 防火墙是否放行 TCP 57891（或配置端口）？");
                sb.AppendLine("  3. IP 地址是否已更新（路由器重新分配）？");
                sb.AppendLine("  4. 是否在相同局域网网段（同一子网）？");
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }
}
