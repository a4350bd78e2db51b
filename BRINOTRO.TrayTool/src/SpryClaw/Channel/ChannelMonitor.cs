/*
 * Tracks the connection state of channel accounts reported by the gateway in a two-level cache.
 * The outer map is keyed by channel type and the inner map by account ID, both case-insensitive. A
 * timer started by Initialize runs a full channels.status RPC that replaces the whole cache.
 * Pushed status events merge into a single account between polls. After either kind of update, a
 * sorted snapshot with total and connected counts is published as ChannelStatusRefreshedEvent.
 * Shutdown or Dispose unsubscribes, stops the timer and empties the cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Transport;

namespace BRINOTRO.TrayTool.SpryClaw.Channel
{
    /// <summary>
    /// 频道监控器。
    ///
    /// 职责：
    ///   1. 定期向 OC Gateway 发送 channels.status RPC，拉取所有频道账户的最新状态。
    ///   2. 订阅 channel.status.push 事件，将实时推送的单账户状态增量更新到缓存。
    ///   3. 将最新状态发布到 EventBus（ChannelStatusRefreshedEvent），供 UI 和 Avatar 消费。
    ///
    /// 职责边界：
    ///   - 依赖 OCWebSocketTransport（L3）发 RPC 和订阅推送，不直接引用 WebSocket 实现。
    ///   - UI 消息规则（向身体注入 context 块）由 L6 Dispatcher 订阅 ChannelStatusRefreshedEvent 处理。
    /// </summary>
    public sealed class ChannelMonitor : IDisposable
    {
        // ── 单例 ──────────────────────────────────────────────────────────────
        private static readonly Lazy<ChannelMonitor> _instance =
            new Lazy<ChannelMonitor>(() => new ChannelMonitor());
        /// <summary>
        /// Lazy&lt;T&gt; is thread-safe by default, but the public constructor still allows
        /// separate instances that each have their own cache and timer.
        /// </summary>
        public static ChannelMonitor Instance => _instance.Value;

        // ── 缓存层 ────────────────────────────────────────────────────────────
        // channelType -> (accountId -> snapshot)
        private readonly ConcurrentDictionary<string,
            ConcurrentDictionary<string, OcChannelAccountSnapshot>> _cache =
            new ConcurrentDictionary<string,
                ConcurrentDictionary<string, OcChannelAccountSnapshot>>(
                StringComparer.OrdinalIgnoreCase);

        // ── 配置 ──────────────────────────────────────────────────────────────
        private int _pollIntervalSec = 30;
        /// <summary>
        /// Passed to the transport's CallAsync as the per-call timeout; Initialize never lets it go
        /// below 3.
        /// </summary>
        private int _rpcTimeoutSec = 10;

        // ── 内部状态 ──────────────────────────────────────────────────────────
        private Timer _pollTimer;
        /// <summary>
        /// -1 means there is no active subscription; Shutdown unsubscribes only when the value is
        /// zero or more.
        /// </summary>
        private int _eventSubToken = -1;
        private bool _initialized;
        private bool _disposed;
        /// <summary>
        /// Holds Environment.TickCount64 milliseconds and is written only after a successful poll.
        /// It starts at 0, so the first RefreshAsync passes the throttle unless the machine booted
        /// less than 3 s earlier.
        /// </summary>
        private long _lastFullRefreshTicks;  // 上次完整 RPC 刷新的 Environment.TickCount64
        private const long MinRefreshIntervalMs = 3000; // 节流：最短 3s 内同一 tick 只刷新一次
        private const string Tag = "[ChannelMonitor]";

        public ChannelMonitor() { }

        // ── 初始化 / 关闭 ─────────────────────────────────────────────────────

        /// <summary>
        /// 初始化监控器：订阅事件总线推送，启动定时轮询。
        /// </summary>
        /// <param name="pollIntervalSec">轮询间隔（秒），必须 &gt;= 5。</param>
        /// <param name="rpcTimeoutSec">每次 RPC 的超时（秒）。</param>
        public void Initialize(int pollIntervalSec = 30, int rpcTimeoutSec = 10)
        {
            // Clamps both values, so pollIntervalSec = 2 becomes 5 and rpcTimeoutSec = 1 becomes
            // 3.
            _pollIntervalSec = Math.Max(5, pollIntervalSec);
            _rpcTimeoutSec = Math.Max(3, rpcTimeoutSec);

            // 订阅推送事件（Transport 层发布的 OcChannelStatusEvent）
            _eventSubToken = EventBus.Instance.Subscribe<OcChannelStatusEvent>(OnChannelStatusPush);

            // 启动定时轮询（首次延迟 5s，后续按间隔）
            _pollTimer = new Timer(
                callback: _ => _ = PollAsync(),
                state: null,
                dueTime: TimeSpan.FromSeconds(5),
                period: TimeSpan.FromSeconds(_pollIntervalSec));

            _initialized = true;
            SpryLogger.Instance.Info(Tag, $"频道监控器已初始化。轮询间隔={_pollIntervalSec}s RPC超时={_rpcTimeoutSec}s");
        }

        /// <summary>
        /// 关闭监控器，取消所有订阅和定时器。
        /// </summary>
        public void Shutdown()
        {
            if (_eventSubToken >= 0)
            {
                EventBus.Instance.Unsubscribe(_eventSubToken);
                _eventSubToken = -1;
            }
            _pollTimer?.Dispose();
            _pollTimer = null;
            // Clearing here means GetSnapshot and GetCountSummary report empty results after
            // shutdown until a new Initialize and poll fill the cache again.
            _cache.Clear();
            _initialized = false;
            SpryLogger.Instance.Info(Tag, "频道监控器已停止。");
        }

        // ── 公共 API ──────────────────────────────────────────────────────────

        /// <summary>
        /// 立即触发一次完整刷新（独立于定时器）。
        /// 节流保护：3s 内重复调用不会重复发 RPC。
        /// </summary>
        public async Task<bool> RefreshAsync(CancellationToken ct = default)
        {
            var nowTicks = Environment.TickCount64;
            // Example: a last successful refresh at tick 10,000 and a call at tick 12,000 give
            // 2,000 ms, which is under 3,000, so the call returns false without sending an RPC.
            if (nowTicks - Interlocked.Read(ref _lastFullRefreshTicks) < MinRefreshIntervalMs)
            {
                SpryLogger.Instance.Debug(Tag, "RefreshAsync 节流：距上次刷新不足 3s，忽略。");
                return false;
            }
            // Timer polls also go through PollAsync, so a timer refresh resets the throttle window
            // for manual calls as well.
            return await PollAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// 返回当前缓存快照。
        /// </summary>
        public IReadOnlyList<OcChannelGroupSnapshot> GetSnapshot()
        {
            var groups = new List<OcChannelGroupSnapshot>();
            foreach (var kv in _cache)
            {
                // OrderBy uses the default string comparer, which is culture-sensitive, while
                // groups are sorted below with an ordinal case-insensitive comparison.
                var grp = new OcChannelGroupSnapshot
                {
                    ChannelType = kv.Key,
                    Accounts = kv.Value.Values
                        .OrderBy(a => a.AccountId)
                        .ToList()
                };
                groups.Add(grp);
            }
            groups.Sort((a, b) => string.Compare(a.ChannelType, b.ChannelType, StringComparison.OrdinalIgnoreCase));
            return groups;
        }

        /// <summary>
        /// 获取单个账户状态快照。
        /// </summary>
        public OcChannelAccountSnapshot GetAccount(string channelType, string accountId)
        {
            // Both arguments must be non-null, since ConcurrentDictionary throws
            // ArgumentNullException for a null key.
            if (_cache.TryGetValue(channelType, out var accounts) &&
                accounts.TryGetValue(accountId, out var snap))
                return snap;
            return null;
        }

        /// <summary>
        /// 返回缓存中的总账户数和已连接账户数。
        /// </summary>
        public (int total, int connected) GetCountSummary()
        {
            int total = 0, connected = 0;
            foreach (var kv in _cache)
            {
                total += kv.Value.Count;
                // An account counts as connected only when its DerivedStatus equals Connected; the
                // raw Connected flag is not read here.
                connected += kv.Value.Values.Count(a =>
                    a.DerivedStatus == OcChannelConnectionStatus.Connected);
            }
            return (total, connected);
        }

        // ── 内部实现 ──────────────────────────────────────────────────────────

        /// <summary>
        /// 通过 transport.CallAsync("channels.status") 拉取全量状态并刷新缓存。
        /// </summary>
        private async Task<bool> PollAsync(CancellationToken ct = default)
        {
            // With no connection, the method returns false without an RPC and without touching the
            // throttle timestamp.
            if (!OCWebSocketTransport.Instance.IsConnected)
            {
                SpryLogger.Instance.Debug(Tag, "Transport 未连接，跳过频道状态轮询。");
                return false;
            }

            SpryLogger.Instance.Debug(Tag, "发起 channels.status RPC...");

            try
            {
                var rpcResult = await OCWebSocketTransport.Instance
                    .CallAsync("channels.status", null, _rpcTimeoutSec, ct)
                    .ConfigureAwait(false);

                if (!rpcResult.IsSuccess)
                {
                    SpryLogger.Instance.Warn(Tag, $"channels.status RPC 失败: {rpcResult.ErrorMessage ?? rpcResult.ErrorCode?.ToString()}");
                    return false;
                }

                // A successful call whose result carries no accounts list leaves the existing
                // cache untouched.
                var statusResult = rpcResult.GetResult<OcChannelsStatusResult>();
                if (statusResult?.Accounts == null)
                {
                    SpryLogger.Instance.Warn(Tag, "channels.status 响应中无 accounts 字段。");
                    return false;
                }

                // An account snapshot with a null ChannelType or AccountId makes the dictionary
                // throw. That exception is caught below, and the poll returns false with the cache
                // partly rebuilt.
                UpdateCache(statusResult.Accounts);
                // Written only after the cache is rebuilt, so failed polls do not start the
                // throttle window.
                Interlocked.Exchange(ref _lastFullRefreshTicks, Environment.TickCount64);

                // 发布事件到 EventBus → Dispatcher 消费 → 更新 UI / 注入 body context
                var snapshot = GetSnapshot();
                var (total, connected) = GetCountSummary();
                // Published while still inside the try, so an exception from a subscriber is
                // caught and logged and the poll returns false.
                EventBus.Instance.Publish(new ChannelStatusRefreshedEvent(snapshot, total, connected));

                SpryLogger.Instance.Debug(Tag,
                    $"频道状态已刷新: 共 {total} 个账户，{connected} 个已连接。");
                return true;
            }
            catch (OperationCanceledException)
            {
                SpryLogger.Instance.Debug(Tag, "channels.status 轮询被取消。");
                return false;
            }
            catch (Exception ex)
            {
                SpryLogger.Instance.Error(Tag, "channels.status 轮询异常", ex);
                return false;
            }
        }

        /// <summary>
        /// 将新拉取的账户列表写入缓存（完全替换）。
        /// 账户从 OC 侧消失时（如频道被删除），缓存中对应条目也会被清除。
        /// </summary>
        private void UpdateCache(List<OcChannelAccountSnapshot> accounts)
        {
            // 构建新的 channel→accounts 结构，先清空旧缓存
            _cache.Clear();
            foreach (var snap in accounts)
            {
                // Every account gets the same poll time, which replaces any time set earlier by a
                // push.
                snap.SnapshotTime = DateTime.UtcNow;
                var accountDict = _cache.GetOrAdd(snap.ChannelType,
                    _ => new ConcurrentDictionary<string, OcChannelAccountSnapshot>(
                        StringComparer.OrdinalIgnoreCase));
                // Duplicate IDs collapse under the case-insensitive comparer, and the last one
                // wins; for example, "Main" and "main" keep only the later snapshot.
                accountDict[snap.AccountId] = snap;
            }
        }

        /// <summary>
        /// 处理 Transport 层推送的单账户增量状态变更。
        /// </summary>
        private void OnChannelStatusPush(OcChannelStatusEvent e)
        {
            // Pushes that lack either key are dropped without publishing anything.
            if (string.IsNullOrEmpty(e.ChannelType) || string.IsNullOrEmpty(e.AccountId))
                return;

            // The channel group is created even when the push carries no runtime data, so a
            // snapshot can then list a group with no accounts.
            var accountDict = _cache.GetOrAdd(e.ChannelType,
                _ => new ConcurrentDictionary<string, OcChannelAccountSnapshot>(
                    StringComparer.OrdinalIgnoreCase));

            // 合并推送数据到已有快照（推送数据优先）
            if (e.Runtime is OcChannelRuntimeSnapshot runtime)
            {
                // An account not yet seen in a poll is created from the push alone, with only its
                // two IDs and the runtime fields set below.
                var existing = accountDict.GetOrAdd(e.AccountId,
                    _ => new OcChannelAccountSnapshot { AccountId = e.AccountId, ChannelType = e.ChannelType });

                // Every runtime field is overwritten, including with null values, so a push clears
                // a LastError or a timestamp that the previous poll had set.
                existing.Connected = runtime.Connected;
                existing.Linked = runtime.Linked;
                existing.Running = runtime.Running;
                existing.LastError = runtime.LastError;
                existing.LastConnectedAt = runtime.LastConnectedAt;
                existing.LastInboundAt = runtime.LastInboundAt;
                existing.LastOutboundAt = runtime.LastOutboundAt;
                existing.Probe = runtime.Probe;
                existing.SnapshotTime = DateTime.UtcNow;

                accountDict[e.AccountId] = existing;
            }

            // 广播 UI 刷新事件
            var snapshot = GetSnapshot();
            var (total, connected) = GetCountSummary();
            // Published after every accepted push, even when nothing was merged, so subscribers
            // get a full snapshot per push event.
            EventBus.Instance.Publish(new ChannelStatusRefreshedEvent(snapshot, total, connected));
            SpryLogger.Instance.Debug(Tag, $"频道状态推送更新: {e.ChannelType}/{e.AccountId}");
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls run Shutdown only once; Shutdown called
            // directly has no such guard.
            if (_disposed) return;
            _disposed = true;
            Shutdown();
        }
    }
}
