/*
 * Monitors path quality for each registered peer and moves the peer to a faster backup endpoint
 * when quality drops. StartAsync stores the thresholds, the switch callback and a root
 * cancellation source. RegisterPeer then creates per-peer state and one probe loop. After a
 * warm-up, that loop probes the active endpoint by ICMP or TCP, records the RTT in a sliding
 * window and scores it. A degraded result publishes an event and may call TrySwitchToBackupAsync,
 * which probes pool candidates in parallel, applies cooldown and hysteresis, invokes the callback
 * and records history. Snapshots, trends and counters read the same per-peer state, and
 * DisposeAsync cancels and drains every loop.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Pro.Discovery;

namespace BRINOTRO.TrayTool.TTNet.Pro.Connection;

/// <summary>TTNet Pro 路径健康监测器：对每个已连接的对端执行周期性 RTT 探测、滑动窗口评估质量、
/// 在质量降级时自动触发路径切换。
/// <para>状态流：
/// <code>
///                               探测调度（Probe Loop）
///  ┌──────────────────────────────────────────────────────────────────────┐
///  │                                                                      │
///  │  PeerRegistered ──► ProbeLoop ──► ICMP/TCP Ping ──► RTT / 超时      │
///  │                         ▲                              │             │
///  │                         │                              ▼             │
///  │                         │              RttSlidingWindow.Record()     │
///  │                         │                              │             │
///  │                         │              ┌───────────────▼──────────┐  │
///  │                         └──────────────│ Evaluate Quality Score   │  │
///  │                                        └───────────────┬──────────┘  │
///  └────────────────────────────────────────────────────────┼─────────────┘
///                                                          │
///                              ┌───────────────────────────▼────────────────┐
///                              │  质量降级（RTT > 阈值 or 丢包 > 阈值）     │
///                              │  → 发布 PathQualityDegradedEvent           │
///                              └───────────────────────────┬────────────────┘
///                                                          │
///                              ┌───────────────────────────▼────────────────┐
///                              │  TrySwitchToBackup()                       │
///                              │  从候选池并行探测备用候选，选 RTT 最低者   │
///                              │  切换成功 → 发布 PathSwitchedEvent         │
///                              └────────────────────────────────────────────┘
/// </code></para>
/// <para>线程安全：所有公共方法线程安全；内部使用 <see cref="ConcurrentDictionary{TKey,TValue}"/>
/// 和 <see cref="Interlocked"/> 原语，不阻塞热路径。</para>
/// </summary>
public sealed class TTNetProPathHealthMonitor : IAsyncDisposable
{
    // ── 单例 ──────────────────────────────────────────────────────────────────
    private static readonly Lazy<TTNetProPathHealthMonitor> _instance =
        new(() => new TTNetProPathHealthMonitor(), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// The Lazy with ExecutionAndPublication runs the private constructor at most once, even when
    /// several threads touch Instance first.
    /// </summary>
    public static TTNetProPathHealthMonitor Instance => _instance.Value;

    // ── 日志 ──────────────────────────────────────────────────────────────────
    private const string Tag = "[TTNetProHealth]";

    // ── 参数 ──────────────────────────────────────────────────────────────────
    private const int  MaxSwitchHistory    = 50;
    /// <summary>
    /// Used as the ICMP ping timeout and as the cap on each TCP connect probe. The candidate wait
    /// in a switch is bounded separately at 2 seconds.
    /// </summary>
    private const int  BackupProbeTimeoutMs = 1000;
    /// <summary>连接建立后的预热期（ms）：
    /// 探测循环在此期间仅等待，不产生 RTT 样本、不触发切换。
    /// 目的：覆盖打洞完成 + 握手完成 + DataChannel 初始化的全过程，
    /// 避免初始化期间的样本被误判为劣质路径。</summary>
    private const int  ProbeWarmUpMs = 15_000;

    /// <summary>连续超时次数达到上限时触发切换。</summary>
    private const int  TimeoutTriggerCount = 5;

    // ── 运行状态 ──────────────────────────────────────────────────────────────
    private int _started;
    /// <summary>
    /// Set once by DisposeAsync through Interlocked.Exchange. RegisterPeer reads it so that no new
    /// peers or loops appear after disposal has begun.
    /// </summary>
    private int _disposed;

    // ── 可调度参数（由 StartAsync 注入，走 TTNetHealthConfig）──────────
    private int _rttWindowCapacity = 60;
    /// <summary>
    /// Defaults used when StartAsync gets a null healthCfg. The capacity is fixed per peer when its
    /// state is created, so later config changes do not resize existing windows.
    /// </summary>
    private int _probeIntervalMs = 3000;
    private int _switchCooldownSec = 30;

    /// <summary>
    /// This default instance is replaced in StartAsync. Before that, RegisterPeer gates on whatever
    /// Enabled this default carries.
    /// </summary>
    private TTNetProPathHealthConfig _cfg = new TTNetProPathHealthConfig();
    /// <summary>
    /// Invoked with (ttid, new IP, new port, token) to perform the actual move. When it is null, no
    /// switch is attempted.
    /// </summary>
    private Func<string, string, int, CancellationToken, Task>? _switchCallback;
    /// <summary>
    /// Linked to the token passed to StartAsync, so cancelling that token stops every peer's probe
    /// loop. It is null before StartAsync and after DisposeAsync.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string _localTtid = string.Empty;

    // ── 对端状态表 ────────────────────────────────────────────────────────────
    private readonly ConcurrentDictionary<string, PeerHealthState> _peerStates = new(StringComparer.OrdinalIgnoreCase);

    // ── 切换历史 ──────────────────────────────────────────────────────────────
    private readonly ConcurrentQueue<PathSwitchRecord> _switchHistory = new();
    /// <summary>
    /// Tracks the queue length with Interlocked so trimming can stay near MaxSwitchHistory without
    /// counting the ConcurrentQueue each time.
    /// </summary>
    private int _switchHistoryCount;

    // ── 统计 ──────────────────────────────────────────────────────────────────
    private int _totalProbes;
    /// <summary>
    /// Counted once per evaluation that crosses either the warn or the switch threshold. A path
    /// that stays bad therefore adds one on every probe.
    /// </summary>
    private int _totalDegradedDetections;
    private int _totalSwitchAttempts;
    private int _totalSwitchSucceeded;

    public int   TotalProbes          => Volatile.Read(ref _totalProbes);
    public int   TotalDegradedDetected => Volatile.Read(ref _totalDegradedDetections);
    public int   TotalSwitchAttempts  => Volatile.Read(ref _totalSwitchAttempts);
    public int   TotalSwitchSucceeded => Volatile.Read(ref _totalSwitchSucceeded);

    /// <summary>
    /// Private so that Instance remains the only way to obtain the monitor.
    /// </summary>
    private TTNetProPathHealthMonitor() { }

    // ═════════════════════════════════════════════════════════════════════════
    // 公开 API
    // ═════════════════════════════════════════════════════════════════════════

    /// <summary>启动健康监测器（幂等，向后兼容：无 healthCfg 时使用硬编码默认值）。</summary>
    public Task StartAsync(
        string localTtid,
        TTNetProPathHealthConfig cfg,
        Func<string, string, int, CancellationToken, Task> switchCallback,
        CancellationToken ct = default)
        => StartAsync(localTtid, cfg, null, switchCallback, ct);

    /// <summary>启动健康监测器（幂等）。<paramref name="healthCfg"/> 可为 null，
    /// 为 null 时各参数使用硬编码默认值（与旧版行为一致）。</summary>
    public Task StartAsync(
        string localTtid,
        TTNetProPathHealthConfig cfg,
        TTNetHealthConfig? healthCfg,
        Func<string, string, int, CancellationToken, Task> switchCallback,
        CancellationToken ct = default)
    {
        // Exchange returns the previous value, so only the first caller sees 0 and proceeds; every
        // later call is a no-op. The flag is never reset, so a disabled start below still counts
        // as started.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            TTNetLogger.Warning(TTNetTag.Pro, $"{Tag} Already started, skip.");
            return Task.CompletedTask;
        }

        _localTtid      = localTtid;
        _cfg            = cfg;
        _switchCallback = switchCallback;
        // This linked source, not ct directly, is what probe loops observe, so DisposeAsync can
        // cancel them without owning the caller's token.
        _cts            = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // 应用调度参数（healthCfg 可为 null，回退硬编码）
        if (healthCfg is not null)
        {
            // These values are applied before the Enabled check, so they take effect even if the
            // monitor turns out to be disabled.
            _rttWindowCapacity     = healthCfg.RttWindowSize;
            _probeIntervalMs       = healthCfg.HealthProbeIntervalMs;
            _switchCooldownSec     = healthCfg.SwitchCooldownSec;
            TTNetLogger.Info(TTNetTag.Pro,
                $"{Tag} [S04] HealthConfig applied: rttWindow={_rttWindowCapacity}  " +
                $"probeIntervalMs={_probeIntervalMs}  switchCooldownSec={_switchCooldownSec}");
        }

        // When disabled, no loop is started here. RegisterPeer also checks Enabled and returns
        // early for every peer.
        if (!_cfg.Enabled)
        {
            TTNetLogger.Info(TTNetTag.Pro, $"{Tag} PathHealthMonitor disabled by config, skip.");
            return Task.CompletedTask;
        }

        TTNetLogger.Info(TTNetTag.Pro,
            $"{Tag} Started. RttWarn={_cfg.RttWarnThresholdMs}ms " +
            $"RttSwitch={_cfg.RttSwitchThresholdMs}ms " +
            $"LossSwitch={_cfg.PacketLossSwitchThreshold:P0} " +
            $"Hysteresis={_cfg.SwitchHysteresisPercent}%");

        return Task.CompletedTask;
    }

    /// <summary>注册一个已连接的对端，开始健康监测（幂等）。</summary>
    public void RegisterPeer(string ttid, string activeIp, int activePort)
    {
        // Registration after DisposeAsync has begun, or while disabled, is ignored without error.
        if (!_cfg.Enabled || Volatile.Read(ref _disposed) == 1) return;
        if (string.IsNullOrEmpty(ttid) || string.IsNullOrEmpty(activeIp)) return;

        // GetOrAdd keeps one state per ttid, compared case-insensitively. Its factory captures the
        // window capacity in effect at that moment.
        var state = _peerStates.GetOrAdd(ttid, t => new PeerHealthState(t, _rttWindowCapacity));
        bool isUpdate;

        lock (state.Lock)
        {
            // A fresh state has an empty ActiveIp, so the first registration always counts as an
            // update. Re-registering the same ip:port is a no-op that neither logs nor restarts a
            // loop.
            isUpdate = state.ActiveIp != activeIp || state.ActivePort != activePort;
            state.ActiveIp   = activeIp;
            state.ActivePort = activePort;
        }

        if (isUpdate)
        {
            TTNetLogger.Info(TTNetTag.Pro,
                $"{Tag} Peer registered: {Safe(ttid)} @ {activeIp}:{activePort}");

            // 启动探测循环
            var globalCt = _cts?.Token;
            // _cts is null before StartAsync creates it or after DisposeAsync clears it. In that
            // case the endpoint is stored but nothing probes it.
            if (globalCt is null)
            {
                TTNetLogger.Warning(TTNetTag.Pro,
                    $"[TTNetProHealth] RegisterPeer called after Dispose, skip probe loop for {Safe(ttid)}.");
                return;
            }
            // Checking and assigning ProbeLoopTask under the lock ensures two concurrent
            // registrations start at most one loop. A running loop picks up a changed endpoint on
            // its next probe because ProbeOnceAsync reads ActiveIp under the same lock.
            lock (state.Lock)
            {
                if (state.ProbeLoopTask is null || state.ProbeLoopTask.IsCompleted)
                    state.ProbeLoopTask = RunProbeLoopAsync(state, globalCt.Value);
            }
        }
    }

    /// <summary>注销对端，停止监测。</summary>
    public void UnregisterPeer(string ttid)
    {
        // Removing the state first keeps later lookups from finding it. Cancelling ProbeCts then
        // ends the loop through its linked token, and in-flight probes for that peer see
        // cancellation.
        if (_peerStates.TryRemove(ttid, out var state))
        {
            state.ProbeCts.Cancel();
            TTNetLogger.Info(TTNetTag.Pro,
                $"{Tag} Peer unregistered: {Safe(ttid)} " +
                $"switches={state.SwitchCount} probes={state.ProbeCount}");
        }
    }

    /// <summary>获取指定对端的健康快照（无对端时返回 null）。</summary>
    public PathHealthSnapshot? GetSnapshot(string ttid)
    {
        // The snapshot is built from live state, so values may move between fields if a probe
        // lands mid-build.
        if (!_peerStates.TryGetValue(ttid, out var state)) return null;
        return BuildSnapshot(state);
    }

    /// <summary>获取所有已注册对端的健康快照。</summary>
    public IReadOnlyList<PathHealthSnapshot> GetAllSnapshots()
    {
        // Count is only a capacity hint. Enumerating a ConcurrentDictionary tolerates concurrent
        // adds and removes, so the list reflects whichever peers were seen during the pass.
        var list = new List<PathHealthSnapshot>(_peerStates.Count);
        foreach (var (_, state) in _peerStates)
            list.Add(BuildSnapshot(state));
        return list;
    }

    /// <summary>获取路径切换历史（供 MCP 诊断工具查询）。</summary>
    public IReadOnlyList<PathSwitchRecord> GetSwitchHistory(int maxCount = 50)
        => _switchHistory.Take(maxCount).ToList().AsReadOnly();

    /// <summary>获取指定对端最近的 RTT 趋势数组（供 MCP 诊断工具绘图）。</summary>
    public long[] GetRttTrend(string ttid, int pointCount = 60)
    {
        // An unknown peer yields an empty array rather than null, so callers can plot it directly.
        if (!_peerStates.TryGetValue(ttid, out var state)) return Array.Empty<long>();
        return state.RttWindow.Export(pointCount);
    }

    /// <summary>手动触发路径切换（供 UI 按钮或 MCP 工具调用）。</summary>
    public async Task<bool> ForcePathSwitchAsync(string ttid, CancellationToken ct = default)
    {
        // Only registered peers can be switched. The manual path still goes through the
        // concurrency guard and the cooldown check, and only hysteresis is skipped for it.
        if (!_peerStates.TryGetValue(ttid, out var state))
        {
            TTNetLogger.Warning(TTNetTag.Pro,
                $"{Tag} ForceSwitch: peer {Safe(ttid)} not registered.");
            return false;
        }

        TTNetLogger.Info(TTNetTag.Pro,
            $"{Tag} ForceSwitch requested for {Safe(ttid)}.");
        return await TrySwitchToBackupAsync(state, PathSwitchReason.Manual, ct)
            .ConfigureAwait(false);
    }

    // ═════════════════════════════════════════════════════════════════════════
    // 内部：探测循环 + 质量评估 + 切换
    // ═════════════════════════════════════════════════════════════════════════

    private async Task RunProbeLoopAsync(PeerHealthState state, CancellationToken globalCt)
    {
        // Links the monitor-wide token with this peer's ProbeCts, so either DisposeAsync or
        // UnregisterPeer stops the loop.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            globalCt, state.ProbeCts.Token);
        var ct = linkedCts.Token;

        TTNetLogger.Debug(TTNetTag.Pro,
            $"{Tag} ProbeLoop started for {Safe(state.Ttid)} @ {state.ActiveIp}:{state.ActivePort} (warmup={ProbeWarmUpMs}ms)");

        // 预热等待：握手 + DataChannel 初始化期间不探测，
        // 避免初始化期间的样本写入滑动窗口污染 RTT 均值导致误判劣质路径。
        try { await Task.Delay(ProbeWarmUpMs, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        // Each probe waits one interval before it runs, so with defaults the first RTT sample
        // arrives about 15 s + 3 s = 18 s after registration.
        if (ct.IsCancellationRequested) return;

        TTNetLogger.Debug(TTNetTag.Pro,
            $"[TTNetProHealth] ProbeLoop warm-up done for {Safe(state.Ttid)}, starting quality probes.");

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The delay comes before the probe, so the spacing between probes is roughly
                // interval plus probe time, not a fixed period.
                await Task.Delay(_probeIntervalMs, ct).ConfigureAwait(false);
                if (ct.IsCancellationRequested) break;

                await ProbeOnceAsync(state, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any non-cancellation failure is logged and followed by one extra interval, so a
                // persistent error cannot spin the loop.
                TTNetLogger.Warning(TTNetTag.Pro,
                    $"{Tag} ProbeLoop error [{Safe(state.Ttid)}]: {ex.Message}");
                // 异常不中断循环，等待下一轮
                try { await Task.Delay(_probeIntervalMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        TTNetLogger.Debug(TTNetTag.Pro,
            $"[TTNetProHealth] ProbeLoop stopped for {Safe(state.Ttid)}.");
    }

    private async Task ProbeOnceAsync(PeerHealthState state, CancellationToken ct)
    {
        string ip;
        int port;
        // Copies the endpoint under the lock so the IP and port come from the same registration or
        // switch, even if a switch rewrites them concurrently.
        lock (state.Lock)
        {
            ip   = state.ActiveIp;
            port = state.ActivePort;
        }

        long rttMs = -1;

        // 优先 ICMP ping；ICMP 不可用（抛出异常）时回退 TCP 握手 RTT
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(ip, BackupProbeTimeoutMs).ConfigureAwait(false);
            // A non-success ICMP reply, such as a timeout, counts as -1 and does not fall back to
            // TCP. Only an exception from Ping triggers the TCP path.
            rttMs = reply.Status == IPStatus.Success ? reply.RoundtripTime : -1;
            TTNetLogger.Trace(TTNetTag.Pro,
                $"{Tag} ICMP {ip}: {(rttMs >= 0 ? $"{rttMs}ms" : "timeout")}");
        }
        catch
        {
            // ICMP 不可用时退化为 TCP 握手 RTT
            rttMs = await TcpRttProbeAsync(ip, port, ct).ConfigureAwait(false);
            TTNetLogger.Trace(TTNetTag.Pro,
                $"{Tag} TCP probe {ip}:{port}: {(rttMs >= 0 ? $"{rttMs}ms" : "timeout")}");
        }

        // A failed probe is recorded as -1 like any sample. The counters are then updated before
        // evaluation, so the score sees this probe's result.
        state.RttWindow.Record(rttMs);
        Interlocked.Increment(ref state.ProbeCount);
        Interlocked.Increment(ref _totalProbes);

        // Any successful probe resets the streak. With TimeoutTriggerCount 5, four failures, one
        // success and four more failures never trigger a timeout switch.
        if (rttMs < 0)
            Interlocked.Increment(ref state.ConsecutiveTimeouts);
        else
            Interlocked.Exchange(ref state.ConsecutiveTimeouts, 0);

        await EvaluateQualityAsync(state, ct).ConfigureAwait(false);
    }

    private static async Task<long> TcpRttProbeAsync(string ip, int port, CancellationToken ct)
    {
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the connect at 1000 ms or on the caller's cancellation, whichever
        // comes first, and both cases return -1 below.
        probeCts.CancelAfter(BackupProbeTimeoutMs);
        var sw = Stopwatch.StartNew();
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(ip, port, probeCts.Token).ConfigureAwait(false);
            sw.Stop();
            // The measured time is the full TCP connect, created and completed locally, so it
            // includes socket setup as well as the SYN round trip.
            return sw.ElapsedMilliseconds;
        }
        catch
        {
            // Refusal, unreachability, timeout and cancellation all collapse to -1, the same
            // failure value the ICMP path uses.
            return -1;
        }
    }

    private async Task EvaluateQualityAsync(PeerHealthState state, CancellationToken ct)
    {
        double avgRtt   = state.RttWindow.AverageMs;

        double pktLoss  = state.RttWindow.PacketLossRate;
        int    timeouts = Volatile.Read(ref state.ConsecutiveTimeouts);
        _ = state.RttWindow.LatestMs;

        // 计算质量分
        double score = ComputeQualityScore(avgRtt, pktLoss, timeouts);
        // The double is stored as its 64-bit pattern so that Volatile.Write and Volatile.Read can
        // publish it atomically to BuildSnapshot.
        Volatile.Write(ref state.CurrentQualityScore, BitConverter.DoubleToInt64Bits(score));

        TTNetLogger.Trace(TTNetTag.Pro,
            $"{Tag} Quality [{Safe(state.Ttid)}] " +
            $"RTT={avgRtt:F0}ms loss={pktLoss:P1} timeouts={timeouts} score={score:F3}");

        // Warning looks only at average RTT, while switching also considers loss and the timeout
        // streak. A path can therefore be flagged for switching with a normal RTT.
        bool needWarn  = avgRtt > _cfg.RttWarnThresholdMs;
        bool needSwitch = avgRtt > _cfg.RttSwitchThresholdMs ||
                          pktLoss  > _cfg.PacketLossSwitchThreshold ||
                          timeouts >= TimeoutTriggerCount;

        if (needWarn || needSwitch)
        {
            Interlocked.Increment(ref _totalDegradedDetections);
            string action = needSwitch ? "SwitchAttempted" : "Warned";

            TTNetLogger.Warning(TTNetTag.Pro,
                $"{Tag} Quality DEGRADED [{Safe(state.Ttid)}] " +
                $"RTT={avgRtt:F0}ms loss={pktLoss:P0} timeouts={timeouts} → {action}");

            TTNetEventBus.Instance.Publish(new PathQualityDegradedEvent(
                Ttid:   state.Ttid,
                CurrentRttMs: (long)avgRtt,
                PacketLossRate: pktLoss,
                Action: action));

            if (needSwitch)
            {
                // Reasons are checked in priority order: the timeout streak first, then packet
                // loss, then RTT. For example, six timeouts with high loss is reported as
                // ConnectionTimeout, which also bypasses hysteresis later.
                var reason = timeouts >= TimeoutTriggerCount
                    ? PathSwitchReason.ConnectionTimeout
                    : pktLoss > _cfg.PacketLossSwitchThreshold
                        ? PathSwitchReason.HighPacketLoss
                        : PathSwitchReason.HighRtt;

                // A bad path re-enters this call on every probe. The Switching flag and the
                // cooldown inside keep that from producing repeated switches.
                await TrySwitchToBackupAsync(state, reason, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Wraps the core switch in a per-peer 0→1 flag so that a probe-triggered switch and
    /// ForcePathSwitchAsync cannot run together. The losing caller gets false immediately.
    /// </summary>
    private async Task<bool> TrySwitchToBackupAsync(
        PeerHealthState state, PathSwitchReason reason, CancellationToken ct)
    {
        // 防止并发切换
        if (Interlocked.CompareExchange(ref state.Switching, 1, 0) != 0)
        {
            TTNetLogger.Debug(TTNetTag.Pro,
                $"{Tag} Switch already in progress for {Safe(state.Ttid)}, skip concurrent attempt.");
            return false;
        }

        try
        {
            return await TrySwitchToBackupCoreAsync(state, reason, ct).ConfigureAwait(false);
        }
        finally
        {
            // Cleared in finally so that an exception or cancellation in the core cannot leave the
            // peer permanently marked as switching.
            Volatile.Write(ref state.Switching, 0);
        }
    }

    private async Task<bool> TrySwitchToBackupCoreAsync(
        PeerHealthState state, PathSwitchReason reason, CancellationToken ct)
    {
        // ① 冷却期检查
        var lastSwitch = Volatile.Read(ref state.LastSwitchTick);
        var nowTick    = DateTime.UtcNow.Ticks;
        // A LastSwitchTick of 0 means the peer has never switched, so the check is bypassed. With
        // 30 s the window is 30 × 10,000,000 = 300,000,000 ticks. Only successful switches set the
        // tick, so failed attempts do not start a cooldown.
        if (lastSwitch > 0 && (nowTick - lastSwitch) < _switchCooldownSec * TimeSpan.TicksPerSecond)
        {
            TTNetLogger.Debug(TTNetTag.Pro,
                $"{Tag} Switch cooldown active for {Safe(state.Ttid)}, skip.");
            return false;
        }

        if (_switchCallback is null) return false;

        // Counted only after cooldown and callback checks pass, so skipped attempts are not
        // included in TotalSwitchAttempts.
        Interlocked.Increment(ref _totalSwitchAttempts);

        string currentIp;
        int    currentPort;
        lock (state.Lock)
        {
            currentIp   = state.ActiveIp;
            currentPort = state.ActivePort;
        }

        // ② 从候选池获取当前备用候选（排除当前路径）
        var pool       = TTNetProCandidatePool.Instance;
        // The current endpoint is excluded by an exact IP and port match. The same IP on another
        // port still counts as a backup.
        var candidates = pool.GetCandidates(state.Ttid)
            .Where(c => !(c.IpAddress == currentIp && c.Port == currentPort))
            .ToList();

        if (candidates.Count == 0)
        {
            TTNetLogger.Info(TTNetTag.Pro,
                $"{Tag} No backup candidates for {Safe(state.Ttid)}, cannot switch.");
            return false;
        }

        TTNetLogger.Info(TTNetTag.Pro,
            $"{Tag} Switch attempt for {Safe(state.Ttid)}: " +
            $"{candidates.Count} backup candidates, reason={reason}");

        // ③ 并行探测所有候选，找到 RTT 最低的存活候选
        var probeResults = new ConcurrentBag<(CandidateEntry Entry, long RttMs)>();

        // Each probe starts immediately and is capped at 1000 ms. Only reachable candidates are
        // added to the bag, which collects results from concurrent tasks.
        var probeTasks = candidates.Select(async c =>
        {
            long rtt = await TcpRttProbeAsync(c.IpAddress, c.Port, ct).ConfigureAwait(false);
            if (rtt >= 0) probeResults.Add((c, rtt));
        }).ToList();

        // 2 秒后停止等待（不等所有探测超时）
        try { await Task.WhenAll(probeTasks).WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
        catch { /* 超时或取消时已有的结果仍然有效 */ }

        if (probeResults.IsEmpty)
        {
            TTNetLogger.Warning(TTNetTag.Pro,
                $"{Tag} All {candidates.Count} backup candidates unreachable for {Safe(state.Ttid)}.");
            return false;
        }

        // ④ 选 RTT 最低的候选
        var best = probeResults.MinBy(r => r.RttMs);

        // ⑤ 引入迟滞条件：新路径 RTT 须比当前路径好至少 SwitchHysteresisPercent%
        // 手动切换、断连或连接超时时跳过迟滞检查
        double currentAvgRtt = state.RttWindow.AverageMs;
        // Example: a current average of 200 ms with 20% hysteresis gives 200 × 0.8 = 160 ms. A
        // HighRtt switch then needs a backup under 160 ms, so 150 ms switches and 170 ms is
        // skipped.
        double hysteresisThreshold = currentAvgRtt * (1.0 - _cfg.SwitchHysteresisPercent / 100.0);

        // Manual, Disconnected and ConnectionTimeout switches ignore hysteresis. The user or a lost
        // link asks for a move even when the backup is not faster.
        if (best.RttMs >= hysteresisThreshold && reason != PathSwitchReason.Manual && reason != PathSwitchReason.Disconnected
            && reason != PathSwitchReason.ConnectionTimeout)
        {
            TTNetLogger.Info(TTNetTag.Pro,
                $"{Tag} Backup RTT {best.RttMs}ms not better enough vs current {currentAvgRtt:F0}ms " +
                $"(threshold={hysteresisThreshold:F0}ms), skip switch.");
            return false;
        }

        string oldPath = $"{currentIp}:{currentPort}";
        string newPath = $"{best.Entry.IpAddress}:{best.Entry.Port}";

        TTNetLogger.Info(TTNetTag.Pro,
            $"{Tag} Switching {Safe(state.Ttid)}: {oldPath} → {newPath} " +
            $"(reason={reason}, newRtt={best.RttMs}ms)");

        // Incremented before the callback, so SwitchCount includes failed attempts as well as
        // successful ones.
        Interlocked.Increment(ref state.SwitchCount);

        bool succeeded = false;
        try
        {
            await _switchCallback(state.Ttid, best.Entry.IpAddress, best.Entry.Port, ct)
                .ConfigureAwait(false);

            succeeded = true;
            Interlocked.Increment(ref _totalSwitchSucceeded);
            // The cooldown clock starts only once the callback completes without throwing.
            Interlocked.Exchange(ref state.LastSwitchTick, DateTime.UtcNow.Ticks);

            // 更新内部状态为新路径
            lock (state.Lock)
            {
                // The monitored endpoint is updated to the new path after the callback, so later
                // probes measure the path that is actually in use.
                state.ActiveIp   = best.Entry.IpAddress;
                state.ActivePort = best.Entry.Port;
            }
            // 重置滑动窗口（新路径需要重新积累样本）
            state.RttWindow.Reset();

            TTNetLogger.Info(TTNetTag.Pro,
                $"{Tag} Switch SUCCEEDED for {Safe(state.Ttid)}: now @ {newPath}");

            // 通知对端缓存更新成功路径
            Discovery.TTNetProPeerCache.Instance.OnHandshakeCompleted(
                state.Ttid, string.Empty, best.Entry.IpAddress, best.Entry.Port);

            // PathSwitchedEvent is published only after state, window and peer cache are updated.
            // Subscribers therefore see the new endpoint in snapshots.
            TTNetEventBus.Instance.Publish(new PathSwitchedEvent(
                Ttid:   state.Ttid,
                OldPath: oldPath,
                NewPath: newPath,
                Reason:  reason,
                NewRttMs: best.RttMs));
        }
        catch (Exception ex)
        {
            // A throwing callback leaves ActiveIp, the window and LastSwitchTick unchanged, so the
            // next degraded probe can retry without waiting for a cooldown.
            TTNetLogger.Error(TTNetTag.Pro,
                $"{Tag} Switch FAILED for {Safe(state.Ttid)}: {ex.Message}", null);
        }

        // 记录切换历史
        var record = new PathSwitchRecord
        {
            Ttid     = state.Ttid,
            OldPath  = oldPath,
            NewPath  = newPath,
            Reason   = reason,
            NewRttMs = best.RttMs,
            Succeeded = succeeded,
        };
        // History is written for both successful and failed callback attempts, but not for early
        // exits such as cooldown, no candidates, none reachable, or hysteresis.
        _switchHistory.Enqueue(record);
        // When the count passes MaxSwitchHistory, the oldest entry is dropped. The queue therefore
        // settles at about 50 records.
        if (Interlocked.Increment(ref _switchHistoryCount) > MaxSwitchHistory)
        {
            _switchHistory.TryDequeue(out _);
            Interlocked.Decrement(ref _switchHistoryCount);
        }

        return succeeded;
    }

    // ═════════════════════════════════════════════════════════════════════════
    // 质量分计算
    // ═════════════════════════════════════════════════════════════════════════

    /// <summary>综合质量分（0.0 ~ 1.0）。
    /// 公式：score = clamp(1 - rttFactor) × clamp(1 - lossFactor) × clamp(1 - timeoutFactor)
    /// RTT 因子在达到 2 × RttSwitchThresholdMs 时降为 0。</summary>
    private double ComputeQualityScore(double avgRttMs, double lossRate, int consecutiveTimeouts)
    {
        // Example: with a 300 ms switch threshold, rttBase is 600. A 150 ms average gives 0.75, a
        // 5% loss against a 10% threshold gives 1 − 0.05/0.2 = 0.75, and two timeouts give 1 − 2/5
        // = 0.6. The score is 0.75 × 0.75 × 0.6 = 0.3375.
        double rttBase    = _cfg.RttSwitchThresholdMs * 2;  // 超阈值 2 倍时 rttFactor = 0
        double rttFactor  = Math.Clamp(1.0 - avgRttMs / rttBase, 0.0, 1.0);

        double lossBase   = _cfg.PacketLossSwitchThreshold * 2;
        double lossFactor = Math.Clamp(1.0 - lossRate / lossBase, 0.0, 1.0);

        // Because the factors are multiplied, any single factor reaching 0 drives the whole score
        // to 0. This happens with five consecutive timeouts, or an RTT or loss at twice its switch
        // threshold.
        double toutFactor = Math.Clamp(1.0 - consecutiveTimeouts / (double)TimeoutTriggerCount, 0.0, 1.0);

        return rttFactor * lossFactor * toutFactor;
    }

    // ═════════════════════════════════════════════════════════════════════════
    // 快照构建
    // ═════════════════════════════════════════════════════════════════════════

    private static PathHealthSnapshot BuildSnapshot(PeerHealthState state)
    {
        // Reads the bit pattern written by EvaluateQualityAsync. A peer that has not been
        // evaluated yet reports the initial 1.0.
        var qualityRaw = Volatile.Read(ref state.CurrentQualityScore);
        var score      = BitConverter.Int64BitsToDouble(qualityRaw);

        return new PathHealthSnapshot
        {
            PathKey            = $"{state.ActiveIp}:{state.ActivePort}",
            SampledAt          = DateTime.UtcNow,
            AverageRttMs       = state.RttWindow.AverageMs,
            LastRttMs          = state.RttWindow.LatestMs,
            PacketLossRate     = state.RttWindow.PacketLossRate,
            QualityScore       = score,
            ConsecutiveTimeouts= Volatile.Read(ref state.ConsecutiveTimeouts),
        };
    }

    // ═════════════════════════════════════════════════════════════════════════
    // Dispose
    // ═════════════════════════════════════════════════════════════════════════

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds. Marking disposed first makes RegisterPeer refuse new peers
        // while teardown runs.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        TTNetLogger.Info(TTNetTag.Pro,
            $"{Tag} Disposing… peers={_peerStates.Count} " +
            $"probes={TotalProbes} degraded={TotalDegradedDetected} " +
            $"switches={TotalSwitchSucceeded}/{TotalSwitchAttempts}");

        _cts?.Cancel();

        // 停止所有对端的探测循环
        foreach (var (_, state) in _peerStates)
        {
            try { state.ProbeCts.Cancel(); } catch { }
        }

        // 等待收敛（最多 max(1200, _probeIntervalMs + 800) ms）
        int maxWaitMs = Math.Max(1200, _probeIntervalMs + 800);
        var tasks = _peerStates.Values
            .Select(s => s.ProbeLoopTask)
            .Where(t => t is not null && !t.IsCompleted)
            .Cast<Task>()
            .ToArray();
        if (tasks.Length > 0)
        {
            // A timeout here is swallowed, so disposal completes even if some loop is still
            // finishing.
            try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromMilliseconds(maxWaitMs)).ConfigureAwait(false); }
            catch { }
        }

        // 释放每个 PeerHealthState 的独立 CTS
        foreach (var (_, state) in _peerStates)
        {
            // Sources are disposed only after the wait, so loops that are still exiting observe
            // cancellation on sources that have not been disposed yet.
            try { state.ProbeCts.Dispose(); } catch { }
        }

        // Clearing the table drops every peer, so GetSnapshot, GetRttTrend and
        // ForcePathSwitchAsync find nothing after disposal.
        _peerStates.Clear();
        _cts?.Dispose();
        _cts = null;

        TTNetLogger.Info(TTNetTag.Pro, $"{Tag} Disposed.");
    }

    // ═════════════════════════════════════════════════════════════════════════
    // 辅助
    // ═════════════════════════════════════════════════════════════════════════

    private static string Safe(string ttid)
        => ttid.Length < 8 ? ttid : ttid[..8] + "…";

    // ═════════════════════════════════════════════════════════════════════════
    // 内部辅助类型
    // ═════════════════════════════════════════════════════════════════════════

    private sealed class PeerHealthState
    {
        /// <summary>
        /// Per-peer state shared by the probe loop, switch logic and snapshot readers. Counters use
        /// Interlocked, while ActiveIp and ActivePort are paired under Lock.
        /// </summary>
        public readonly string          Ttid;
        public readonly RttSlidingWindow RttWindow;

        // 当前使用路径（IP + 端口，需加锁读写）
        public string ActiveIp   = string.Empty;
        public int    ActivePort = 0;

        public int   ProbeCount;
        public int   SwitchCount;
        public int   ConsecutiveTimeouts;
        public long  LastSwitchTick;   // DateTime.Ticks（0=从未切换）
        public int   Switching;        // Interlocked 防并发

        /// <summary>
        /// Starts at the bits of 1.0 so a peer reads as full quality until its first evaluation.
        /// </summary>
        public long  CurrentQualityScore = BitConverter.DoubleToInt64Bits(1.0);

        public readonly object              Lock     = new();
        /// <summary>
        /// One source per peer, cancelled by UnregisterPeer or DisposeAsync. Once cancelled it is
        /// never replaced, even if the same state is registered again.
        /// </summary>
        public readonly CancellationTokenSource ProbeCts = new();
        /// <summary>
        /// Guarded by Lock in RegisterPeer. A completed task allows a new loop to start on the next
        /// endpoint change.
        /// </summary>
        public Task?                        ProbeLoopTask;

        public PeerHealthState(string ttid, int rttCapacity)
        {
            Ttid      = ttid;
            RttWindow = new RttSlidingWindow(rttCapacity);
        }
    }
}
