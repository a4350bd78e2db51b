/*
 * Keeps a process-wide dictionary of named parameters and keeps it in step with peers over
 * injected send and broadcast delegates. Local writes update the dictionary and collect in a
 * pending set that a one-shot 100 ms timer turns into numbered delta broadcasts. Every 30 s after
 * Start, a digest is broadcast. The digest is a CRC-32 of the key-sorted JSON plus the key count,
 * and a peer whose digest differs gets a full-snapshot request, limited by a per-peer cooldown.
 * Incoming delta, digest, request and snapshot messages go through HandleMessageAsync. Only full
 * snapshots are merged into the dictionary; deltas are published as events. Start must run first
 * so that envelopes carry the local ID and the digest loop exists.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Sync;

/// <summary>
/// TTNet 参数云同步总线 (单例, 线程安全).
/// <para>语义: last-write-wins. 发送端只做广播, 不阻塞等待对端 ack.
/// 参数直接 JSON 文本编码, 自描述 + 跨语言友好.
/// FullSync 时才送完整快照.</para>
/// <para>调用入口:
/// <list type="bullet">
///   <item><see cref="Start"/> — 启动定时摘要广播</item>
///   <item><see cref="SetParam"/> — 本机参数变更, 排队发送 ParamSyncDelta 广播</item>
///   <item><see cref="SetParams"/> — 批量设置条目</item>
///   <item><see cref="ApplyRemoteParams"/> — 收到全量快照时调用, 写入本地快照</item>
///   <item><see cref="GetSnapshot"/> — 读取当前快照的拷贝</item>
/// </list>
/// </para>
/// </summary>
public sealed class TTParamSyncBus : IAsyncDisposable
{
    public static TTParamSyncBus Instance => _inst.Value;
    #region 单例 & 锁

    /// <summary>
    /// Lazy&lt;T&gt; with only a factory uses ExecutionAndPublication mode, so concurrent first
    /// reads of Instance still build exactly one bus.
    /// </summary>
    private static readonly Lazy<TTParamSyncBus> _inst = new(() => new());

    /// <summary>参数读写锁: 读 >> 写.</summary>
    private readonly ReaderWriterLockSlim _rwLock = new(LockRecursionPolicy.NoRecursion);

    /// <summary>
    /// Nothing is set up here; the transport delegates arrive through the properties, and the local
    /// ID and timers arrive through Start.
    /// </summary>
    private TTParamSyncBus()
    {
    }

    #endregion

    private const string Tag = "[TTParamSyncBus]";

    #region 核心存储

    /// <summary>本地参数快照. 读方用 Get/GetSnapshot, 写方用 Set/ApplyRemote.</summary>
    private readonly Dictionary<string, object?> _params = new(256);

    /// <summary>本机递增参数版本号 (单调, Int64).</summary>
    private long _version;

    /// <summary>记录每个远端节点最近已知版本, 用于乱序 Delta 防护.</summary>
    private readonly Dictionary<string, long> _peerVersions = new();

    /// <summary>批量 Delta 合并窗口: 收集此毫秒内的多次 Set 合并为一条 Delta, 避免高频刷屏.</summary>
    private System.Threading.Timer? _batchTimer;
    /// <summary>
    /// The window runs from the first Set after the timer was cleared, not from the last one,
    /// because later Sets find the timer already armed and leave it alone.
    /// </summary>
    private const int BatchWindowMs = 100;
    /// <summary>
    /// Guards both _pendingDelta and _batchTimer, so arming, firing and draining never interleave.
    /// </summary>
    private readonly object _batchLock = new();
    /// <summary>
    /// Later writes to a key overwrite earlier ones: setting a key to 1 and then 2 within one
    /// window sends only 2.
    /// </summary>
    private readonly Dictionary<string, object?> _pendingDelta = new();

    /// <summary>Digest 广播定时器 (30s 间隔). 用于 CRC32 比对, 不一致时请求全量.</summary>
    private System.Threading.PeriodicTimer? _digestTimer;
    /// <summary>
    /// Kept so DisposeAsync can wait for the loop to finish.
    /// </summary>
    private Task? _digestLoopTask;
    /// <summary>
    /// Linked to the caller's token in Start, so cancelling either source stops the digest loop.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>Digest 不一致时, 对同一对端请求全量的冷却时间.</summary>
    private const int DigestFullRequestCooldownMs = 120000;

    /// <summary>每个对端最近一次因 Digest 不一致请求全量的时间 (Unix ms).</summary>
    private readonly ConcurrentDictionary<string, long> _digestFullReqCooldownAt = new();

    #endregion

    #region 依赖注入

    /// <summary>点对点发送委托 (由 Coordinator 注入).</summary>
    public Func<string, string, CancellationToken, Task>? SendAsync { get; set; }

    /// <summary>广播委托 (由 Coordinator 注入), 向所有已认证对端广播.</summary>
    public Action<string>? BroadcastAction { get; set; }

    #endregion

    #region 本机参数回调 (本机参数变更时由订阅者注册)

    /// <summary>
    /// 本机参数变更时的回调委托.
    /// 参数为本次变更的键→值映射 (Delta). 订阅者不可阻塞.
    /// 触发时机: <see cref="QueueDelta"/> 内部 batchTimer 到期, 变更合并后一次点火.
    /// </summary>
    public Action<IReadOnlyDictionary<string, object?>>? OnLocalParamChangedCallback { get; set; }

    /// <summary>本机 TTID, 用于在消息体中标记身份.</summary>
    private string _localTtid = string.Empty;

    #endregion

    #region 启动

    /// <summary>
    /// 启动引擎: 启动 30s Digest 广播循环.
    /// </summary>
    public void Start(string localTtid, CancellationToken ct = default)
    {
        // Assigned before the loop starts so every envelope carries it; envelopes built before
        // Start carry an empty srcTtid.
        _localTtid = localTtid;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Digest 定时器: 30s 间隔, 广播全量快照的 CRC32 校验.
        _digestTimer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        // PeriodicTimer gives its first tick after one full period, so the first digest goes out
        // 30 s after Start, not immediately.
        _digestLoopTask = Task.Run(() => DigestBroadcastLoopAsync(_cts.Token), _cts.Token);

        // SafeShort keeps at most the first 8 characters of the ID in logs.
        SpryLogger.Instance.Info(Tag, $"Started. TTID={SafeShort(localTtid)}…");
    }

    #endregion

    #region 本机写: SetParam / SetParams

    /// <summary>
    /// 设置单个参数. 本机侧更新快照 + 排队 Delta 广播.
    /// <para>值必须是可 JSON 序列化的类型: string / int / long / bool / double / object.</para>
    /// </summary>
    public void SetParam(string key, object? value)
    {
        // A null or empty key is dropped silently: the snapshot does not change and no delta is
        // queued.
        if (string.IsNullOrEmpty(key)) return;

        // The write lock is released before QueueDelta takes _batchLock, so the two locks are
        // never held together.
        _rwLock.EnterWriteLock();
        try { _params[key] = value; }
        finally { _rwLock.ExitWriteLock(); }

        // 排队批量 Delta 广播.
        QueueDelta(key, value);
    }

    /// <summary>
    /// 批量设置参数: 只触发一条 Delta (减少刷屏). 等效于 N 次 SetParam 但只合并一次批量发送.
    /// </summary>
    public void SetParams(IReadOnlyDictionary<string, object?> updates)
    {
        if (updates is null || updates.Count == 0) return;

        _rwLock.EnterWriteLock();
        try
        {
            foreach (var (k, v) in updates)
                _params[k] = v;
        }
        finally { _rwLock.ExitWriteLock(); }

        // All keys enter the pending set in one locked pass, so they land in the same batch,
        // possibly together with other Sets from the same window.
        lock (_batchLock)
        {
            foreach (var (k, v) in updates)
                _pendingDelta[k] = v;
            // This arms a timer only when none is pending; otherwise the keys ride on the timer
            // already running.
            ArmBatchTimer();
        }
    }

    #endregion

    #region 本机写: ApplyRemote*

    /// <summary>
    /// 收到远端参数时调用: 只做本地快照合并, <b>不触发 Delta 广播</b>
    /// (否则会引发 last-write-wins 的无限回环).
    /// </summary>
    public void ApplyRemoteParams(IReadOnlyDictionary<string, object?> updates)
    {
        if (updates is null || updates.Count == 0) return;

        // Only _params is written here: nothing is added to _pendingDelta, the version does not
        // change and the local callback does not fire, so received values are not re-broadcast.
        _rwLock.EnterWriteLock();
        try
        {
            foreach (var (k, v) in updates)
                _params[k] = v;
        }
        finally { _rwLock.ExitWriteLock(); }
    }

    #endregion

    #region 快照读取

    /// <summary>
    /// 获取当前参数快照的<b>浅拷贝</b> (线程安全).
    /// <para>返回 <see cref="IReadOnlyDictionary{TKey,TValue}"/> 以防止外部写入扰乱同步引擎状态.</para>
    /// </summary>
    public IReadOnlyDictionary<string, object?> GetSnapshot()
    {
        // The read lock lets many readers copy at once, and copying under it gives a consistent
        // view while writers wait.
        _rwLock.EnterReadLock();
        try
        {
            // This is a shallow copy; reference values such as JsonNode are shared with the live
            // dictionary.
            return new Dictionary<string, object?>(_params);
        }
        finally { _rwLock.ExitReadLock(); }
    }

    /// <summary>返回当前本地参数版本号 (用于调试 / 外部查看.)</summary>
    public long GetVersion() => Interlocked.Read(ref _version);

    #endregion

    #region 发送端: SendFullSyncAsync / RequestFullSyncFrom (P2P)

    /// <summary>
    /// 点对点发送全量快照.
    /// </summary>
    public async Task SendFullSyncAsync(string dstTtid, CancellationToken ct = default)
    {
        // The copy from GetSnapshot is used, so serialization and sending run outside the lock.
        var snapshot = GetSnapshot();
        var ver = GetVersion();
        var body = new ParamSyncFullBody
        {
            Version = ver,
            Params = new Dictionary<string, object?>(snapshot),
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        var msg = BuildMessage(TTNetMessageType.ParamSyncFull, dstTtid, body);
        // Without a send delegate the message is built and dropped, but the debug line below is
        // still logged.
        if (SendAsync is not null)
            await SendAsync(dstTtid, msg, ct).ConfigureAwait(false);
        SpryLogger.Instance.Debug(Tag, $"FullSync → {SafeShort(dstTtid)}… keys={snapshot.Count} ver={ver}");
    }

    /// <summary>
    /// 主动向指定对端请求全量参数快照.
    /// 对端收到 ParamSyncFullRequest 后会发回全量快照 (HandleFullRequestAsync).
    /// 未注入发送委托时不做任何事.
    /// </summary>
    public async Task RequestFullSyncFrom(string? srcTtid, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(srcTtid) || SendAsync is null)
            return;

        // The reason is always "peer-connected", whatever triggered the call.
        var body = new ParamSyncFullRequestBody { Reason = "peer-connected" };
        var msg = BuildMessage(TTNetMessageType.ParamSyncFullRequest, srcTtid, body);

        // There is no try block here, so send failures propagate to the caller.
        await SendAsync(srcTtid, msg, ct).ConfigureAwait(false);

        SpryLogger.Instance.Debug(Tag, $"FullRequest → {SafeShort(srcTtid)}… (reason=peer-connected)");
    }

    #endregion

    #region 接收端: 消息处理

    /// <summary>
    /// 处理传入的参数同步消息.
    /// msgType 应是 ParamSyncDelta / ParamSyncDigest / ParamSyncFullRequest / ParamSyncFull 之一.
    /// </summary>
    public async Task HandleMessageAsync(int msgType, string srcTtid, string rawJson, CancellationToken ct)
    {
        // The int is cast straight to the enum; values matching none of the four cases reach
        // default and are only logged.
        switch ((TTNetMessageType)msgType)
        {
            case TTNetMessageType.ParamSyncDelta:
                await HandleDeltaAsync(srcTtid, rawJson, ct).ConfigureAwait(false);
                break;
            case TTNetMessageType.ParamSyncDigest:
                await HandleDigestAsync(srcTtid, rawJson, ct).ConfigureAwait(false);
                break;
            case TTNetMessageType.ParamSyncFullRequest:
                await HandleFullRequestAsync(srcTtid, rawJson, ct).ConfigureAwait(false);
                break;
            case TTNetMessageType.ParamSyncFull:
                // Full snapshots are applied synchronously on the calling thread.
                HandleFullReceived(srcTtid, rawJson);
                break;
            default:
                SpryLogger.Warning(Tag, $"Unknown sync msgType={msgType} from {SafeShort(srcTtid)}");
                break;
        }
    }

    private Task HandleDeltaAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        try
        {
            // rawJson is the whole envelope; only its "body" property is deserialized. A missing
            // body throws KeyNotFoundException, which the catch below logs.
            using var doc = JsonDocument.Parse(rawJson);
            var body = doc.RootElement.GetProperty("body").Deserialize<ParamSyncDeltaBody>(JsonOpts);
            if (body is null)
                return Task.CompletedTask;

            // 记录版本 + 检测乱序.
            lock (_peerVersions)
            {
                // The first delta from a peer only records its version; gap checking starts with
                // the second.
                if (_peerVersions.TryGetValue(srcTtid, out var lastVer))
                {
                    if (body.Version != lastVer + 1 && body.Version > lastVer + 1)
                    {
                        // 版本跳跃 (丢包): 请求全量修复, 并发事件.
                        SpryLogger.Warning(Tag, $"Delta version gap from {SafeShort(srcTtid)}: " +
                                                 $"expected {lastVer + 1}, got {body.Version}. Requesting full sync.");
                        TTNetEventBus.Instance.Publish(new ParamSyncFullRequestedEvent(srcTtid, "recovery"));
                        var reqBody = new ParamSyncFullRequestBody { Reason = "recovery" };
                        var reqMsg = BuildMessage(TTNetMessageType.ParamSyncFullRequest, srcTtid, reqBody);
                        // Fire-and-forget: the returned task is discarded, so a failed send is not
                        // observed here, and a null delegate sends nothing.
                        _ = SendAsync?.Invoke(srcTtid, reqMsg, ct);
                    }
                }

                // Stored on every path, including after a gap. This method does not write the
                // delta into _params, so the snapshot and digests do not change here.
                _peerVersions[srcTtid] = body.Version;
            }

            // 发布事件, 由订阅者决定如何应用.
            TTNetEventBus.Instance.Publish(
                new ParamSyncDeltaReceivedEvent(
                    srcTtid,
                    body.SyncMode,   // "soft" / "force"
                    body.Delta,
                    body.Version,
                    body.TimestampMs));

            SpryLogger.Instance.Debug(Tag, $"Delta from {SafeShort(srcTtid)}: {body.Delta.Count} key(s) " +
                                            $"mode={body.SyncMode} ver={body.Version}");
        }
        catch (Exception ex)
        {
            // Parse and processing errors are logged, not rethrown, so one bad message does not
            // break the caller's receive path.
            SpryLogger.Warning(Tag, $"HandleDelta error from {SafeShort(srcTtid)}: {ex.Message}");
        }

        // The work is synchronous; the Task return only fits the shape of the dispatcher.
        return Task.CompletedTask;
    }

    private async Task HandleDigestAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var body = doc.RootElement.GetProperty("body").Deserialize<ParamSyncDigestBody>(JsonOpts);
            if (body is null)
                return;

            var snapshot = GetSnapshot();
            // Both sides use ComputeParamsCrc32, so equal dictionaries that serialize the same
            // produce the same hex string.
            var localCrc = ComputeParamsCrc32(snapshot);

            // Either a different CRC or a different key count counts as a mismatch.
            if (body.Crc32 != localCrc || body.ParamCount != snapshot.Count)
            {
                // Digest 不一致 → 请求全量. 同一对端在冷却期内只请求一次, 避免循环风暴.
                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // GetOrAdd with 0 lets the first mismatch from a new peer through, since nowMs − 0
                // far exceeds 120000.
                var lastReqMs = _digestFullReqCooldownAt.GetOrAdd(srcTtid, 0L);
                // Example: a request at 1,000,000 ms; a mismatch at 1,050,000 gives 50,000 <
                // 120,000 and is suppressed with 70,000 ms left; one at 1,130,000 gives 130,000
                // and goes out.
                if (nowMs - lastReqMs < DigestFullRequestCooldownMs)
                {
                    SpryLogger.Instance.Debug(Tag, $"Digest mismatch from {SafeShort(srcTtid)} suppressed " +
                                                    $"(cooldown {DigestFullRequestCooldownMs - (nowMs - lastReqMs)}ms left).");
                    return;
                }

                // The timestamp is recorded before sending, so a failed send still starts the
                // cooldown.
                _digestFullReqCooldownAt[srcTtid] = nowMs;

                SpryLogger.Instance.Debug(Tag, $"Digest mismatch from {SafeShort(srcTtid)}: " +
                                                $"remote CRC={body.Crc32} local CRC={localCrc}. Requesting full sync.");

                var reqBody = new ParamSyncFullRequestBody { Reason = "digest_mismatch" };
                var reqMsg = BuildMessage(TTNetMessageType.ParamSyncFullRequest, srcTtid, reqBody);
                if (SendAsync is not null) await SendAsync(srcTtid, reqMsg, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"HandleDigest error from {SafeShort(srcTtid)}: {ex.Message}");
        }
    }

    private async Task HandleFullRequestAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        try
        {
            SpryLogger.Instance.Info(Tag, $"FullSyncRequest from {SafeShort(srcTtid)}. Sending full snapshot.");
            // Every request is answered; this side applies no cooldown or limit.
            await SendFullSyncAsync(srcTtid, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"HandleFullRequest error: {ex.Message}");
        }
    }

    private void HandleFullReceived(string srcTtid, string rawJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var body = doc.RootElement.GetProperty("body").Deserialize<ParamSyncFullBody>(JsonOpts);
            if (body is null)
                return;

            lock (_peerVersions)
            {
                // The peer's version is reset to the snapshot's, so later deltas from it are
                // gap-checked against this value.
                _peerVersions[srcTtid] = body.Version;
            }

            // 跨进程传输后 Params 中的 object 值已变成 JsonElement, 需要物化为 .NET 标量.
            var materialized = new Dictionary<string, object?>(body.Params.Count);
            foreach (var (k, v) in body.Params)
                materialized[k] = MaterializeValue(v);

            // The snapshot is merged, not swapped in: local keys missing from it stay in place,
            // and its values overwrite matching keys.
            ApplyRemoteParams(materialized);

            TTNetEventBus.Instance.Publish(
                new ParamSyncFullReceivedEvent(
                    srcTtid,
                    materialized,
                    body.Version,
                    body.TimestampMs));

            SpryLogger.Instance.Info(Tag, $"FullSync received from {SafeShort(srcTtid)}: {materialized.Count} key(s) ver={body.Version} (stored)");
        }
        catch (Exception ex)
        {
            // As with deltas, a malformed snapshot is logged and leaves the local dictionary
            // unchanged.
            SpryLogger.Warning(Tag, $"HandleFullReceived error from {SafeShort(srcTtid)}: {ex.Message}");
        }
    }

    #endregion

    #region 内部: Delta batcher & Digest 广播循环

    private void QueueDelta(string key, object? value)
    {
        lock (_batchLock)
        {
            _pendingDelta[key] = value;
            ArmBatchTimer();
        }
    }

    private void ArmBatchTimer()
    {
        // The one-shot timer (period Infinite) fires once, 100 ms after the first Set; the
        // callback then clears the field so the next Set creates a new timer.
        _batchTimer ??= new System.Threading.Timer(OnBatchTimerFired, null, BatchWindowMs, Timeout.Infinite);
    }

    /// <summary>Delta batcher 到期: 收集合并键, 单条广播 + 触发订阅者回调.</summary>
    private void OnBatchTimerFired(object? _)
    {
        Dictionary<string, object?> collected;
        lock (_batchLock)
        {
            // With nothing pending, the timer is just disposed and cleared so that the next Set
            // arms a fresh one.
            if (_pendingDelta.Count == 0)
            {
                // 无待发内容: 释放 timer 后退出 (下次 Set 重新挂起).
                _batchTimer?.Dispose();
                _batchTimer = null;
                return;
            }

            // Copy and clear happen under the lock, so Sets arriving afterwards start a new batch
            // and arm a new timer.
            collected = new Dictionary<string, object?>(_pendingDelta);
            _pendingDelta.Clear();

            // 释放 timer (下次 ArmBatchTimer 重挂).
            _batchTimer?.Dispose();
            _batchTimer = null;
        }

        // The version rises once per batch, however many keys it holds.
        var ver = Interlocked.Increment(ref _version);

        // 先触发本机回调.
        var invocation = OnLocalParamChangedCallback;
        // The delegate is read once into a local, so reassigning it mid-call has no effect. It
        // runs on the timer thread before broadcasting, and an exception it throws is logged so
        // the broadcast still happens.
        if (invocation is not null)
        {
            try { invocation(collected); }
            catch (Exception ex) { SpryLogger.Warning(Tag, $"OnLocalParamChangedCallback threw: {ex.Message}"); }
        }

        // 广播, 每批最多 200 个键
        var deltaKeys = collected.Keys.ToList();
        // Keys go out in chunks of 200. For 450 keys the chunks start at i = 0, 200 and 400 with
        // 200, 200 and 50 keys, stamped ver, ver+200 and ver+400.
        for (int i = 0; i < deltaKeys.Count; i += 200)
        {
            var chunk = deltaKeys.Skip(i).Take(200).ToList();
            var deltaBatch = new Dictionary<string, object?>(chunk.Count);
            foreach (var k in chunk)
                deltaBatch[k] = collected[k];

            var body = new ParamSyncDeltaBody
            {
                SyncMode = "soft",
                Delta = deltaBatch,
                Version = ver + i,
                TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            var msg = BuildBroadcastMessage(TTNetMessageType.ParamSyncDelta, body);
            // Without a broadcast delegate the chunk is dropped silently.
            BroadcastAction?.Invoke(msg);
        }

        SpryLogger.Instance.Debug(Tag, $"Delta broadcast: {collected.Count} key(s) ver={ver}");
    }

    private async Task DigestBroadcastLoopAsync(CancellationToken ct)
    {
        SpryLogger.Instance.Debug(Tag, "Digest broadcast loop started.");
        try
        {
            // _digestTimer is non-null because Start assigns it before launching this task. The
            // wait returns false once the timer is disposed, which ends the loop; cancellation
            // throws and is caught below.
            while (await _digestTimer!.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    // The per-tick try keeps one failed digest from ending the loop.
                    BroadcastDigest();
                }
                catch (Exception ex)
                {
                    SpryLogger.Warning(Tag, $"DigestBroadcast error: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 正常退出
        }

        SpryLogger.Instance.Debug(Tag, "Digest broadcast loop stopped.");
    }

    private void BroadcastDigest()
    {
        var snapshot = GetSnapshot();
        var crc32 = ComputeParamsCrc32(snapshot);
        // The version sent is the local batch counter; peers compare only the CRC and the count.
        var ver = GetVersion();

        var body = new ParamSyncDigestBody
        {
            Version = ver,
            ParamCount = snapshot.Count,
            Crc32 = crc32,
            TimestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };
        var msg = BuildBroadcastMessage(TTNetMessageType.ParamSyncDigest, body);
        BroadcastAction?.Invoke(msg);

        SpryLogger.Instance.Debug(Tag, $"Digest broadcast: keys={snapshot.Count} crc={crc32} ver={ver}");
    }

    #endregion

    #region 值还原 (JSON 标量反序列化, 跨进程后 object 值变成 JsonElement)

    /// <summary>
    /// 将 JSON 文本解析为 .NET 值 (string/int/long/bool/double, 复合值为
    /// <see cref="System.Text.Json.Nodes.JsonNode"/>). 解析失败时原样返回文本.
    /// </summary>
    public static object? ParseJsonScalar(string? json)
    {
        // Null maps to null and empty text maps to an empty string, so neither reaches the parser.
        if (json is null) return null;
        if (json.Length == 0) return string.Empty;
        // Text that fails to parse comes back unchanged: abc stays the string abc, while "abc" in
        // quotes yields abc and 42 yields int 42.
        try { using var doc = JsonDocument.Parse(json); return FromJsonElement(doc.RootElement); }
        catch { return json; }
    }

    /// <summary>
    /// 跨进程传输后 Dictionary 中的 object 值变成 JsonElement, 需要物化为 .NET 标量.
    /// 业务侧读写参数的代码读取到 <c>obj is string s</c> 时, JsonElement 不会匹配,
    /// 必须先经过此方法转换.
    /// </summary>
    public static object? MaterializeValue(object? value)
    {
        // 已经是 .NET 原生类型: 直接返回.
        if (value is not JsonElement je) return value;
        // FromJsonElement does the per-kind conversion.
        return FromJsonElement(je);
    }

    /// <summary>
    /// An integral number within int range becomes int and any other integral in long range becomes
    /// long; everything else numeric becomes double. So 5 gives int 5, 3000000000 gives long, and
    /// 1.5 gives double. Objects and arrays are re-parsed into a JsonNode.
    /// </summary>
    private static object? FromJsonElement(JsonElement e) =>
        e.ValueKind switch
        {
            JsonValueKind.String => e.GetString(),
            JsonValueKind.Number => e.TryGetInt64(out var l) ? (l is >= int.MinValue and <= int.MaxValue ? (object)(int)l : l) : e.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => (object?)null,
            _ => System.Text.Json.Nodes.JsonNode.Parse(e.GetRawText()),
        };

    #endregion

    #region Payload Helpers

    /// <summary>
    /// The addressed envelope has format version 1, a numeric type and a 12-hex-digit id from the
    /// start of an N-format GUID. It is serialized with default options rather than JsonOpts, so
    /// the property names are the lowercase ones written here.
    /// </summary>
    private string BuildMessage<T>(TTNetMessageType type, string dstTtid, T body)
    {
        var env = new
        {
            v = 1,
            type = (int)type,
            msgId = Guid.NewGuid().ToString("N")[..12],
            srcTtid = _localTtid,
            dstTtid,
            timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            body,
        };
        return System.Text.Json.JsonSerializer.Serialize(env);
    }

    /// <summary>
    /// This has the same shape as BuildMessage, with dstTtid left null to mark a broadcast.
    /// </summary>
    private string BuildBroadcastMessage<T>(TTNetMessageType type, T body)
    {
        var env = new
        {
            v = 1,
            type = (int)type,
            msgId = Guid.NewGuid().ToString("N")[..12],
            srcTtid = _localTtid,
            dstTtid = (string?)null,   // null = broadcast
            timestampMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            body,
        };
        return System.Text.Json.JsonSerializer.Serialize(env);
    }

    /// <summary>
    /// Ordinal sorting makes the JSON, and so the CRC, independent of insertion order. The result
    /// is 8 uppercase hex digits.
    /// </summary>
    private static string ComputeParamsCrc32(IReadOnlyDictionary<string, object?> dict)
    {
        // 按 key 排序后序列化, 再 CRC32.
        var sorted = new SortedDictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (k, v) in dict) sorted[k] = v;
        var json = System.Text.Json.JsonSerializer.Serialize(sorted);
        var crc = Crc32Compute(Encoding.UTF8.GetBytes(json));
        return crc.ToString("X8");
    }

    /// <summary>
    /// These options are used only to read message bodies: name matching is case-insensitive, and
    /// WhenWritingNull affects only writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The table is built once, when the type is initialized.
    /// </summary>
    private static readonly uint[] Crc32Table = BuildCrc32Table();

    private static uint[] BuildCrc32Table()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            // Each byte value is shifted right eight times, XORing in the polynomial whenever the
            // low bit is set, giving the standard reflected CRC-32 table.
            var c = i;
            for (var k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            t[(int)i] = c;
        }

        return t;
    }

    private static uint Crc32Compute(byte[] data)
    {
        // The start value and the final XOR are both all ones, as in standard CRC-32, so an empty
        // input yields 0.
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
            crc = Crc32Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    /// <summary>
    /// IDs shorter than 8 characters are returned whole.
    /// </summary>
    private static string SafeShort(string ttid) => ttid.Length >= 8 ? ttid[..8] : ttid;

    #endregion

    #region IAsyncDisposable

    /// <summary>
    /// Cancelling first lets the digest loop end. Deltas still pending when the batch timer is
    /// disposed are never broadcast.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _cts?.Cancel();
        _batchTimer?.Dispose();
        _batchTimer = null;

        // Disposing the PeriodicTimer also makes a waiting WaitForNextTickAsync return false.
        _digestTimer?.Dispose();
        if (_digestLoopTask is not null)
        {
            try { await _digestLoopTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { /* 正常 */ }
            catch (Exception ex) { SpryLogger.Instance.Debug(Tag, $"DigestLoop exit: {ex.Message}"); }
        }

        _cts?.Dispose();
        // After this, any Get or Set call throws ObjectDisposedException from the lock, even
        // though Instance still returns this object.
        _rwLock.Dispose();
        SpryLogger.Instance.Info(Tag, "Disposed.");
    }

    #endregion
}

/// <summary>
/// 相对屏幕锚比例的位置 (0.0 ≤ x,y ≤ 1.0), 用于窗口位置同步.
/// </summary>
public readonly struct NormPosition : IEquatable<NormPosition>
{
    /// <summary>
    /// The coordinates −1 lie outside 0..1, so IsValid is false for this value.
    /// </summary>
    public static readonly NormPosition Invalid = new() { NormX = -1f, NormY = -1f, UpdatedAt = DateTimeOffset.MinValue };

    public float NormX { get; init; }

    public float NormY { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Both bounds are inclusive, so 0 and 1 are valid on each axis.
    /// </summary>
    public bool IsValid => NormX >= 0f && NormX <= 1f && NormY >= 0f && NormY <= 1f;

    /// <summary>
    /// UpdatedAt is ignored: the same coordinates at different times compare equal, and GetHashCode
    /// uses the same two fields to stay consistent.
    /// </summary>
    public bool Equals(NormPosition other) => NormX == other.NormX && NormY == other.NormY;

    public override bool Equals(object? obj) => obj is NormPosition p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(NormX, NormY);
    /// <summary>
    /// Shows three decimals, e.g. (0.500, 0.250).
    /// </summary>
    public override string ToString() => $"({NormX:F3}, {NormY:F3})";
}
