/*
 * Keeps a process-wide registry of OcInstanceConnector objects keyed by instance id, and finds
 * Branch services on the network by HTTP probing. MultiOcManager builds a primary connector from
 * the configured WebSocket URL, plus one connector for each extra configured instance. Add, remove
 * and update operations all go through one semaphore, so they run one at a time, while lookups
 * read the concurrent dictionary directly. OcBranchDiscoveryService sends GET /v1/health and then
 * /v1/status to candidate hosts: across the local /24 subnets, to a single host, or through a
 * tunnel with retries. Each accepted reply becomes a BranchDiscoveredInstance.
 */
using BRINOTRO.TrayTool.SpryClaw.Config;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Transport;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

/// <summary>
/// Shared through the lazily created Instance below.
/// </summary>
public sealed class MultiOcManager
{
    /// <summary>
    /// Lazy in its default thread-safety mode creates the manager once, even if several threads
    /// read Instance for the first time at the same moment.
    /// </summary>
    private static readonly System.Lazy<MultiOcManager> _instance
        = new(() => new MultiOcManager());

    public static MultiOcManager Instance => _instance.Value;

    /// <summary>
    /// Keyed by InstanceId, with the primary under PrimaryInstanceId. It is concurrent so Get,
    /// Primary, AdditionalCount and GetAll can read it without taking _editSem while edits are in
    /// progress.
    /// </summary>
    private readonly
        System.Collections.Concurrent.ConcurrentDictionary<string, OcInstanceConnector>
        _connectors = new();

    private const string Tag = "[MultiOcManager]";
    /// <summary>
    /// Reserved id. InitializeAsync skips configured instances that use it, and RemoveAsync,
    /// UpdateConfigAsync and ReconnectAsync return false for it.
    /// </summary>
    public const string PrimaryInstanceId = "primary";

    /// <summary>
    /// Set inside _editSem before any connector is built, so a second InitializeAsync call returns
    /// at once even while the first is still building and starting connectors.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// A count of 1 makes this a mutex that can be held across await; it guards initialisation and
    /// every change to _connectors, but not the lookups.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _editSem
        = new(1, 1);

    public async Task InitializeAsync(
        SpryClawXConfig config,
        CancellationToken ct = default)
    {
        // Unlocked early exit for repeated calls; the check is repeated under the semaphore so two
        // concurrent first calls cannot both proceed.
        if (_initialized) return;
        await _editSem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_initialized) return;
            // The flag is set before the work below, so if building a connector throws, later
            // calls still return without trying again.
            _initialized = true;
        }
        finally { _editSem.Release(); }

        // SortOrder -1 places the primary ahead of additional instances whose SortOrder is 0 or
        // more when GetAll sorts; Primary stays null until this point has run.
        var primaryConfig = new OcInstanceConfig
        {
            InstanceId           = PrimaryInstanceId,
            Label                = "主实例",
            WsUrl                = config.OcWsUrl,
            ConnectionMode       = OcConnectionMode.Active,
            ColorTag             = "#1B6B9E",
            SortOrder            = -1,
        };

        var primaryConnector = new OcInstanceConnector(
            primaryConfig, isPrimary: true);
        // Indexer assignment, so a primary that is already present is replaced rather than raising
        // an error.
        _connectors[PrimaryInstanceId] = primaryConnector;

        // Counts accepted entries for the log line. For example, ids "a", "", "primary", "b" give
        // a count of 2, because the empty id and the reserved id are skipped.
        int additionalCount = 0;
        // A null OcInstances list is treated as empty.
        foreach (var inst in config.OcInstances ??
            Enumerable.Empty<OcInstanceConfig>())
        {
            if (string.IsNullOrEmpty(inst.InstanceId)
                || inst.InstanceId == PrimaryInstanceId) continue;

            var connector = new OcInstanceConnector(inst, isPrimary: false);
            // A repeated InstanceId overwrites the earlier connector in the dictionary, but each
            // occurrence still increments additionalCount.
            _connectors[inst.InstanceId] = connector;
            additionalCount++;
        }

        SpryLogger.Instance.Info(Tag,
            $"MultiOcManager 初始化完成：" +
            $"主实例 + {additionalCount} 个附加实例");

        var startTasks = new List<Task>();
        // Enumerates the concurrent dictionary, which allows concurrent writes from
        // GetOrCreateAsync without throwing.
        foreach (var (id, connector) in _connectors)
        {
            // Only the additional connectors are started here; the primary connector is
            // registered, but this method does not call StartAsync on it.
            if (id == PrimaryInstanceId) continue;
            // The starts run concurrently. SafeStartAsync never throws, so one failing instance
            // neither stops the others nor faults WhenAll.
            startTasks.Add(SafeStartAsync(connector, ct));
        }
        // WhenAll is skipped when there are no additional instances.
        if (startTasks.Count > 0)
            await Task.WhenAll(startTasks).ConfigureAwait(false);
    }

    /// <summary>
    /// Wraps StartAsync so callers never see an exception. Cancellation is swallowed silently, any
    /// other failure is logged as a warning with the instance label, and the connector stays
    /// registered wherever the caller put it.
    /// </summary>
    private static async Task SafeStartAsync(
        OcInstanceConnector connector,
        CancellationToken ct)
    {
        try
        {
            await connector.StartAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag,
                $"[{connector.Config.Label}] 启动失败（将自动重连）: {ex.Message}");
        }
    }

    /// <summary>获取指定 InstanceId 的连接器（不存在返回 null）。</summary>
    public OcInstanceConnector? Get(string instanceId)
        => _connectors.TryGetValue(instanceId, out var c) ? c : null;

    /// <summary>Same as <see cref="Get"/> (name used by the canvas).</summary>
    public OcInstanceConnector? GetConnector(string instanceId) => Get(instanceId);

    /// <summary>Adds a remote instance from the settings dialog and starts it.</summary>
    public Task<OcInstanceConnector> AddRemoteInstanceAsync(OcInstanceConfig config, CancellationToken ct = default)
        => GetOrCreateAsync(config, ct);

    /// <summary>主实例连接器（未初始化时返回 null）。</summary>
    public OcInstanceConnector? Primary
        => _connectors.TryGetValue(PrimaryInstanceId, out var c) ? c : null;

    /// <summary>附加实例数量（不含主实例）。</summary>
    public int AdditionalCount
        => _connectors.Count(kv => kv.Key != PrimaryInstanceId);

    /// <summary>
    /// 获取或新增一个 OC 实例（运行时动态操作）。
    /// 如果 InstanceId 已存在则直接返回现有连接器；否则创建并启动新连接器。
    /// </summary>
    public async Task<OcInstanceConnector> GetOrCreateAsync(
        OcInstanceConfig config,
        CancellationToken ct = default)
    {
        // 快速路径（无需加锁）
        if (_connectors.TryGetValue(config.InstanceId, out var existing))
            return existing;

        // Reached only when the lock-free lookup missed. The lookup is repeated under the
        // semaphore because another caller may have added the same id while this one waited.
        await _editSem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // double-check
            if (_connectors.TryGetValue(config.InstanceId, out existing))
                return existing;

            // Creating and registering both happen under the semaphore, so two concurrent calls
            // with the same id get the same connector.
            var connector = new OcInstanceConnector(config, isPrimary: false);
            _connectors[config.InstanceId] = connector;

            SpryLogger.Instance.Info(Tag,
                $"新增 OC 实例连接器: {config.Label} ({config.WsUrl})  " +
                $"IsRemote={config.IsRemote}");

            // The start is awaited while the semaphore is held, so other edits wait until it
            // finishes. A failed start is only logged, and the connector is still returned and
            // kept registered.
            await SafeStartAsync(connector, ct).ConfigureAwait(false);
            return connector;
        }
        finally { _editSem.Release(); }
    }

    /// <summary>返回所有连接器的只读快照（主实例在第一位，其余按 SortOrder 排序）。</summary>
    public IReadOnlyList<OcInstanceConnector> GetAll()
        => _connectors.Values
            .OrderBy(c => c.Config.SortOrder)
            .ThenBy(c => c.Config.Label)
            .ToList();

    /// <summary>优雅移除一个附加实例（主实例不可移除）。</summary>
    public async Task<bool> RemoveAsync(string instanceId)
    {
        // The primary cannot be removed; this is checked before waiting, so no lock is taken for
        // it.
        if (instanceId == PrimaryInstanceId) return false;
        // Waits without a cancellation token, so once a removal is requested its wait cannot be
        // cancelled.
        await _editSem.WaitAsync().ConfigureAwait(false);
        try
        {
            // Returns false for an unknown id. Removal happens before disposal, so lookups stop
            // returning the connector while it shuts down.
            if (!_connectors.TryRemove(instanceId, out var connector))
                return false;

            // Disposal is awaited inside the semaphore, so an UpdateConfigAsync or
            // GetOrCreateAsync for the same id waits until the old connector is fully disposed.
            await connector.DisposeAsync().ConfigureAwait(false);
            SpryLogger.Instance.Info(Tag, $"OC 实例已移除: {instanceId}");
            return true;
        }
        finally { _editSem.Release(); }
    }

    /// <summary>
    /// 热更新附加实例配置。
    /// 若连接参数发生变化，会以新配置重建连接器并重启 Transport；否则仅记录日志。
    /// </summary>
    public async Task<bool> UpdateConfigAsync(
        string instanceId,
        OcInstanceConfig newConfig,
        CancellationToken ct = default)
    {
        if (instanceId == PrimaryInstanceId) return false;
        await _editSem.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!_connectors.TryGetValue(instanceId, out var existing))
                return false;

            // Only the connection-level fields below decide whether a rebuild is needed; a change
            // to Label, ColorTag or SortOrder alone gives false.
            var old = existing.Config;
            bool reconnectRequired =
                old.WsUrl            != newConfig.WsUrl
                || old.EffectiveUseTls != newConfig.EffectiveUseTls
                || old.TlsMode         != newConfig.TlsMode
                || old.ProxyUrl        != newConfig.ProxyUrl;

            // 先停旧的（如果需要 Transport 重建）
            if (reconnectRequired)
            {
                // Removed before disposal, so until the new connector is inserted a Get for this
                // id returns null rather than a connector that is being torn down.
                _connectors.TryRemove(instanceId, out _);
                await existing.DisposeAsync().ConfigureAwait(false);
                var newConnector = new OcInstanceConnector(newConfig, isPrimary: false);
                // The new connector reuses the same instanceId key, so callers that look it up by
                // id find the replacement. Callers still holding the old object keep a disposed
                // connector.
                _connectors[instanceId] = newConnector;
                // As in GetOrCreateAsync, a failed start is only logged, and the method still
                // returns true.
                await SafeStartAsync(newConnector, ct).ConfigureAwait(false);
                SpryLogger.Instance.Info(Tag,
                    $"[{newConfig.Label}] 配置变更，Transport 已重启");
            }
            else
            {
                // In this branch the registered connector keeps its existing Config object;
                // newConfig is used only for the log label.
                SpryLogger.Instance.Debug(Tag,
                    $"[{newConfig.Label}] 配置更新（无需重启 Transport）");
            }
            return true;
        }
        finally { _editSem.Release(); }
    }

    /// <summary>手动触发指定实例重连。</summary>
    public async Task<bool> ReconnectAsync(
        string instanceId, CancellationToken ct = default)
    {
        // Does not wait on _editSem; it acts on whichever connector the dictionary holds at lookup
        // time.
        if (instanceId == PrimaryInstanceId) return false;
        if (!_connectors.TryGetValue(instanceId, out var connector))
            return false;

        SpryLogger.Instance.Info(Tag,
            $"[{connector.Config.Label}] 手动触发重连...");
        await connector.ReconnectAsync(ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// 对指定配置发起一次连接测试（不影响现有连接器）。
    /// 返回 (成功, RTT ms, 描述)。
    /// </summary>
    public async Task<(bool Ok, int RttMs, string Message)> TestConnectionAsync(
        OcInstanceConfig config,
        CancellationToken ct = default)
    {
        // The temporary connector is never added to _connectors, so a test leaves the registered
        // instances untouched.
        var temp = new OcInstanceConnector(config, isPrimary: false);
        try
        {
            return await temp.TestConnectionAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            // Disposed whether the test returns or throws; an exception from the test still
            // propagates after disposal.
            await temp.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 对指定配置发起多阶段连接测试（不影响现有连接器）：
    /// TCP → 代理 CONNECT（若有代理）→ WebSocket（ws/wss）→ 认证，返回各阶段明细。
    /// </summary>
    public static Task<OcConnectionTestResult> TestFullAsync(
        OcInstanceConfig config,
        CancellationToken ct = default)
        => OcInstanceConnector.TestFullAsync(config, ct);
}

/// <summary>
/// Branch 实例发现服务（增强版）。
/// 
/// 策略：
///   向本机及所有本机 IPv4 /24 子网的主机并行发起 HTTP 探测（GET :18881/v1/health，
///   成功后再取 /v1/status 补充信息）。
/// 
/// 用法：
///   var results = await OcBranchDiscoveryService.Instance.ScanAsync();
/// </summary>
public sealed class OcBranchDiscoveryService : IDisposable
{
    /// <summary>
    /// Port probed when the caller gives none; both health and status are fetched on it.
    /// </summary>
    private const int DefaultAgentPort  = 18881;
    /// <summary>
    /// Used as BranchPort when the health reply has no branch_port field.
    /// </summary>
    private const int DefaultBranchPort = 18880;
    /// <summary>
    /// Connect timeout for scan probes. The HttpClient allows 200 ms more for the whole request,
    /// 800 ms in total.
    /// </summary>
    private const int ProbeTimeoutMs    = 600;
    /// <summary>
    /// Limit on a whole ScanAsync run, applied on top of the caller's token.
    /// </summary>
    private const int ScanTotalTimeoutSec = 15;
    /// <summary>
    /// Maximum number of probes in flight at once during a scan.
    /// </summary>
    private const int MaxConcurrency    = 40;

    private static readonly System.Lazy<OcBranchDiscoveryService> _lazy
        = new(() => new OcBranchDiscoveryService());

    /// <summary>
    /// Shared by all scan and single-host probes; ProbeViaTunnelAsync builds its own client with
    /// longer timeouts instead.
    /// </summary>
    private readonly System.Net.Http.HttpClient _http;
    private bool _disposed;

    public static OcBranchDiscoveryService Instance => _lazy.Value;

    /// <summary>
    /// Private, so Instance is the only way to obtain this service and its shared HttpClient.
    /// </summary>
    private OcBranchDiscoveryService()
    {
        // The short connect timeout keeps an unreachable host from holding a concurrency slot for
        // long.
        var handler = new System.Net.Http.SocketsHttpHandler
        {
            ConnectTimeout        = TimeSpan.FromMilliseconds(ProbeTimeoutMs),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(10),
        };
        _http = new System.Net.Http.HttpClient(handler)
        {
            Timeout = TimeSpan.FromMilliseconds(ProbeTimeoutMs + 200),
        };
    }

    /// <summary>
    /// 扫描当前 /24 子网中所有运行 BRINOTRO Branch 的物理机。
    /// </summary>
    /// <param name="agentPort">BRINOTRO SpryClaw Branch 监听端口（默认 18881）。</param>
    /// <param name="progress">进度回调 (已扫描数, 总数)；可传 null。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task<List<BranchDiscoveredInstance>> ScanAsync(
        int agentPort = DefaultAgentPort,
        IProgress<(int scanned, int total)>? progress = null,
        CancellationToken ct = default)
    {
        // A linked source, so either the caller's token or the 15-second limit stops the scan.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(ScanTotalTimeoutSec));

        // Built once per scan from the interfaces that are up at that moment.
        var candidates = _BuildCandidateList(agentPort);
        var results    = new List<BranchDiscoveredInstance>();
        // Limits in-flight probes to 40. A slot is taken in the loop before a probe task is
        // created and is returned in that task's finally block.
        var sem        = new SemaphoreSlim(MaxConcurrency, MaxConcurrency);
        var tasks      = new List<Task>();
        int scanned    = 0;
        int total      = candidates.Count;
        // Guards results, a plain List written from many probe tasks.
        var lockObj    = new object();

        // Probes start in candidate order but can finish in any order.
        foreach (var (host, port) in candidates)
        {
            // When the overall timeout fires here, no further probes are started and the results
            // gathered so far are still returned as partial results.
            try { await sem.WaitAsync(timeoutCts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // Copies taken so each lambda holds its own host and port.
            var capturedHost = host;
            var capturedPort = port;
            tasks.Add(Task.Run(async () =>
            {
                try
                {
                    var result = await _ProbeAsync(capturedHost, capturedPort, timeoutCts.Token)
                                       .ConfigureAwait(false);
                    // A null result means the host did not answer as a Branch, so nothing is
                    // recorded for it.
                    if (result is not null)
                        lock (lockObj) results.Add(result);
                }
                catch { /* 单 host 失败不影响整体 */ }
                finally
                {
                    // Interlocked because probes finish on different threads. Progress reports may
                    // arrive out of order, for example (13, 255) before (12, 255).
                    var n = Interlocked.Increment(ref scanned);
                    progress?.Report((n, total));
                    // Releasing in finally keeps the slot count correct even when the probe
                    // throws.
                    sem.Release();
                }
            }, timeoutCts.Token));
        }

        // A cancelled probe task makes WhenAll throw OperationCanceledException; catching it lets
        // the scan return the partial list.
        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }

        // Sorted as text, not numerically, so a host ending in .10 comes before one ending in .9.
        return results.OrderBy(r => r.Host).ToList();
    }

    /// <summary>
    /// 探测指定 IP 是否运行 BRINOTRO Branch，返回实例信息（不存在返回 null）。
    /// </summary>
    public async Task<BranchDiscoveredInstance?> ProbeOneAsync(
        string host,
        int agentPort = DefaultAgentPort,
        CancellationToken ct = default)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A fixed 5-second limit for each call, combined with the caller's token.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
        // Uses the shared scan HttpClient, so each request is still bound by its 600 ms connect
        // and 800 ms overall timeouts.
        return await _ProbeAsync(host, agentPort, timeoutCts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// 通过 SSH 隧道探测目标机上的 Branch。
    /// 使用较长超时（默认 20 秒），因为隧道建立本身需要时间。
    /// 
    /// 探测流程：
    ///   1. GET http://{host}:{agentPort}/v1/health  → 验证是 SpryClaw.XLAN Branch，获取 instance_id / version
    ///   2. GET http://{host}:{agentPort}/v1/status  → 获取主机名 / 系统 / OC 状态
    /// 
    /// 探测失败时重试，最多 3 次尝试，间隔依次为 500ms、1000ms。
    /// </summary>
    /// <param name="host">目标主机（SSH 隧道中通常为 127.0.0.1）。</param>
    /// <param name="agentPort">隧道端口（本地 18881）。</param>
    /// <param name="timeoutMs">总超时（毫秒）。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task<BranchDiscoveredInstance?> ProbeViaTunnelAsync(
        string host,
        int agentPort,
        int timeoutMs = 20_000,
        CancellationToken ct = default)
    {
        // 隧道场景单个请求超时放宽（隧道握手可能 > 500ms）
        var perRequestTimeoutMs = Math.Max(3000, timeoutMs / 4);
        // The per-request limit is a quarter of the total but at least 3000 ms: a total of 20000
        // gives 5000, and 8000 gives 3000.
        using var handler = new System.Net.Http.SocketsHttpHandler
        {
            ConnectTimeout        = TimeSpan.FromMilliseconds(perRequestTimeoutMs),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
        };
        // A fresh client for each call, disposed on return, so these longer timeouts do not affect
        // the shared scan client.
        using var client = new System.Net.Http.HttpClient(handler)
        {
            Timeout = TimeSpan.FromMilliseconds(perRequestTimeoutMs),
        };

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Total budget across all attempts and delays.
        timeoutCts.CancelAfter(timeoutMs);

        // 最多 3 次尝试，重试间隔 500ms / 1000ms
        var retryDelaysMs = new[] { 500, 1000 };

        BranchDiscoveredInstance? result = null;
        // Three passes (attempt 0, 1, 2) for two delays; no delay follows the last failure.
        for (int attempt = 0; attempt <= retryDelaysMs.Length; attempt++)
        {
            // Stops before starting a new attempt once the total budget is spent.
            if (timeoutCts.Token.IsCancellationRequested) break;

            // _ProbeWithClientAsync returns null for network errors, bad status codes and
            // non-Branch replies alike, so each of these leads to a retry.
            result = await _ProbeWithClientAsync(client, host, agentPort, timeoutCts.Token)
                                .ConfigureAwait(false);

            if (result is not null) break;

            if (attempt < retryDelaysMs.Length)
            {
                SpryLogger.Instance.Debug("[OcBranchDiscovery]",
                    $"ProbeViaTunnelAsync: attempt {attempt + 1} failed, " +
                    $"retry in {retryDelaysMs[attempt]}ms ({host}:{agentPort})");
                // Cancellation during the wait ends the loop and returns the last result, which is
                // null at this point.
                try { await Task.Delay(retryDelaysMs[attempt], timeoutCts.Token)
                                .ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }

        // Null when every attempt failed or the budget ran out.
        return result;
    }

    // ── 内部实现 ──────────────────────────────────────────────

    /// <summary>对单个 IP 做 GET /v1/health + GET /v1/status（共用调用方传入的 HttpClient）。</summary>
    private async Task<BranchDiscoveredInstance?> _ProbeWithClientAsync(
        System.Net.Http.HttpClient client,
        string host,
        int port,
        CancellationToken ct)
    {
        string healthJson;
        // Any failure of the health request, including timeouts and cancellation, is reported as
        // null rather than thrown.
        try
        {
            var healthUrl  = $"http://{host}:{port}/v1/health";
            var resp = await client.GetAsync(healthUrl, ct).ConfigureAwait(false);
            // A non-2xx status means there is no Branch on this host.
            if (!resp.IsSuccessStatusCode) return null;
            healthJson = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch { return null; }

        // 解析 health 响应（SpryClaw.XLAN Branch 响应格式：{"service":"...", "version":"...", "instance_id":"...", "branch_port":18880}）
        System.Text.Json.Nodes.JsonNode? root;
        // A body that is not valid JSON is treated as no Branch.
        try { root = System.Text.Json.Nodes.JsonNode.Parse(healthJson); }
        catch { return null; }

        // A missing service field gives an empty name, which fails both Contains checks and falls
        // through to the ok/version test.
        var serviceName = root?["service"]?.GetValue<string>() ?? "";
        // A reply naming BranchService or brinotro, case-insensitive, is accepted directly; any
        // other reply must carry ok true and a non-empty version.
        if (!serviceName.Contains("BranchService", StringComparison.OrdinalIgnoreCase)
            && !serviceName.Contains("brinotro",       StringComparison.OrdinalIgnoreCase))
        {
            // 兼容旧格式：必有 ok 字段且 version 非空
            if (!(root?["ok"]?.GetValue<bool>() ?? false)
                || string.IsNullOrEmpty(root?["version"]?.GetValue<string>()))
                return null;
        }

        var instanceId = root?["instance_id"]?.GetValue<string>() ?? "";
        var version    = root?["version"]?.GetValue<string>()     ?? "";
        // A missing branch_port falls back to 18880.
        var branchPort = root?["branch_port"]?.GetValue<int>()    ?? DefaultBranchPort;

        // 拉 /status 补充 OC 信息（失败不影响主路径）
        string hostname = "", serverOs = "", ocState = "";
        // -1 marks the score as unknown when /status is missing or fails.
        int healthScore = -1;
        // Status failures are swallowed, so a host whose health check passed is still returned,
        // with an empty hostname, OS and state.
        try
        {
            var statusUrl   = $"http://{host}:{port}/v1/status";
            var stResp = await client.GetAsync(statusUrl, ct).ConfigureAwait(false);
            if (stResp.IsSuccessStatusCode)
            {
                var stJson = await stResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var stNode = System.Text.Json.Nodes.JsonNode.Parse(stJson);
                hostname    = stNode?["hostname"]?.GetValue<string>()    ?? "";
                serverOs    = stNode?["server_os"]?.GetValue<string>()   ?? "";
                ocState     = stNode?["oc_state"]?.GetValue<string>()    ?? "";
                healthScore = stNode?["health_score"]?.GetValue<int>()   ?? -1;
            }
        }
        catch { /* /status 失败容错 */ }

        // ServiceName falls back to a fixed label when the health reply had no service name, as in
        // the ok/version format.
        return new BranchDiscoveredInstance
        {
            Host         = host,
            AgentPort    = port,
            BranchPort   = branchPort,
            InstanceId   = instanceId,
            ServiceName  = serviceName.Length > 0 ? serviceName : "BRINOTRO BranchService",
            ServiceVersion = version,
            ServerOs     = serverOs,
            Hostname     = hostname,
            HealthScore  = healthScore,
            OcState      = ocState,
            DiscoveredAt = DateTimeOffset.UtcNow,
        };
    }

    private static List<(string host, int port)> _BuildCandidateList(int port)
    {
        // The case-insensitive set removes duplicates: two interfaces on the same /24 add its 254
        // hosts only once.
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1) 本机
        candidates.Add("127.0.0.1");

        // 2) 所有本机 IPv4 子网的 1-254
        foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down are skipped.
            if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;

            foreach (var addr in ni.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses are used, since only those are enumerated as a /24 below.
                if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;

                var segments = addr.Address.ToString().Split('.');
                if (segments.Length != 4) continue;

                // Keeps the first three octets and ignores the real subnet mask. One up interface
                // with one IPv4 address yields 254 hosts plus the local entry, 255 candidates in
                // total, and its own address is among them.
                var prefix = $"{segments[0]}.{segments[1]}.{segments[2]}.";
                for (int h = 1; h <= 254; h++)
                    candidates.Add($"{prefix}{h}");
            }
        }

        // Every candidate gets the same port.
        return candidates.Select(h => (h, port)).ToList();
    }

    /// <summary>
    /// Scan and single-host probes share _http through this wrapper.
    /// </summary>
    private Task<BranchDiscoveredInstance?> _ProbeAsync(string host, int port, CancellationToken ct)
        => _ProbeWithClientAsync(_http, host, port, ct);

    public void Dispose()
    {
        // Repeated calls are ignored.
        if (_disposed) return;
        _disposed = true;
        // Disposes the client shared through the singleton, so later probes through Instance fail
        // inside the health request and come back as null.
        _http.Dispose();
    }
}

/// <summary>
/// 单次 Branch 自动发现探测结果。
/// </summary>
public sealed class BranchDiscoveredInstance
{
    /// <summary>目标主机 IP / 域名。</summary>
    public string Host { get; init; } = "";

    /// <summary>目标机 SpryClaw.XLAN Branch 监听端口。</summary>
    public int AgentPort { get; init; } = 18881;

    /// <summary>内部 Branch 端口（OC → Branch）。</summary>
    public int BranchPort { get; init; } = 18880;

    /// <summary>Branch 实例 ID（如 "brinotro-a1b2c3d4"）。</summary>
    public string InstanceId { get; init; } = "";

    /// <summary>服务名称（如 "BRINOTRO BranchService"）。</summary>
    public string ServiceName { get; init; } = "";

    /// <summary>Branch 服务版本号。</summary>
    public string ServiceVersion { get; init; } = "";

    /// <summary>OC（OpenClaw Server）操作系统。</summary>
    public string ServerOs { get; init; } = "";

    /// <summary>Branch 机器主机名（本地探测时可能为空）。</summary>
    public string Hostname { get; init; } = "";

    /// <summary>OC 健康评分（0–100，-1 = 未知）。</summary>
    public int HealthScore { get; init; } = -1;

    /// <summary>OC 进程状态（如 "Running"、"Stopped"）。</summary>
    public string OcState { get; init; } = "";

    /// <summary>API Key 提示。</summary>
    public string ApiKeyHint { get; init; } = "";

    /// <summary>探测时间。</summary>
    public DateTimeOffset DiscoveredAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// 转换成 SpryClaw /v1 兼容的 API 基础 URL。
    /// </summary>
    public string AgentApiUrl => $"http://{Host}:{AgentPort}/v1";

    /// <summary>可读描述，用于列表显示。</summary>
    public override string ToString()
    {
        // Ids longer than 8 characters are cut to their first 8 plus an ellipsis;
        // "brinotro-a1b2c3d4" shows as "brinotro…".
        var shortId = InstanceId.Length > 8 ? InstanceId[..8] + "…" : InstanceId;
        // For example, host h, port 18881, service "S", version "1.0" and id "abc" give "[h:18881]
        // S v1.0 (abc)".
        return $"[{Host}:{AgentPort}] {ServiceName} v{ServiceVersion} ({shortId})";
    }
}
