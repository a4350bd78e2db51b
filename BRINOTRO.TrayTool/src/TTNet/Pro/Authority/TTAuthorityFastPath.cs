/*
 * Sends this device's normalized window position straight to an injected broadcast delegate, but
 * only while authority events mark the local device as the owner, or when the caller forces it.
 * Initialize subscribes to the claimed and released events, which flip the shared _isActive flag.
 * EnqueuePositionUpdate filters each call by enabled state, ownership, injected delegates, minimum
 * interval and dead zone, then builds a type-102 param-sync message stamped with the current
 * authority token. Dispose drops both subscriptions so that Initialize can subscribe again.
 */
using System.Text.Json;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Sync;

namespace BRINOTRO.TrayTool.TTNet.Pro.Authority;

/// <summary>
/// 权威设备快速通道模块（优化项 A）
/// ═══════════════════════════════════════════════════════
/// 设计原则：
///   1. 绝不折断现有链路 — 不改动 TTNetFacade 或 Transport 代码
///   2. 路径上添加"快速旁路"，仅在特定条件下旁路内部消息队列
///   3. 非权威（暗投）设备零影响 — 完全透明
///   4. 权威设备可禁用此模块（Enabled=false）退回正常路径
///
/// 优化效果：
///   正常：  Update → Facade.Bus → queue → 1 hop → Server → relay
///   旁路：  Update → FastPath.Enqueue → 0 hop → Server → relay
///   延迟：  从 1-hop（即时触发队列）→ 0-hop（直接投递 Transport）
///
/// 启用方式：
///   设置 BroadcastAction / GetLocalTtid 后调用 TTAuthorityFastPath.Instance.Initialize()
/// ═══════════════════════════════════════════════════════
/// </summary>
public sealed class TTAuthorityFastPath
{
    private TTAuthorityFastPath() { }

    /// <summary>
    /// Lazy creates one shared instance on first access to Instance, and the private constructor
    /// stops any other instance being made.
    /// </summary>
    private static readonly Lazy<TTAuthorityFastPath> _inst = new(() => new());
    public static TTAuthorityFastPath Instance => _inst.Value;

    private const string Tag = "[AuthFastPath]";

    // ─── 公共属性 ─────────────────────────────────
    /// <summary>广播委托（由 Facade 注入，执行时 → Transport.QueueMessage）</summary>
    public Action<string>? BroadcastAction   { get; set; }

    /// <summary>获取本机 TTID 委托（由 Facade 注入）</summary>
    public Func<string>?   GetLocalTtid      { get; set; }

    /// <summary>最小发送间隔 ms</summary>
    public int    MinIntervalMs { get; set; } = DefaultMinIntervalMs;
    public const  int DefaultMinIntervalMs = 16;

    /// <summary>死区阈值，低于此值的移动不发送</summary>
    public float  DeadZone      { get; set; } = DefaultDeadZone;
    public const  float DefaultDeadZone = 0.005f;

    /// <summary>是否启用快速旁路（false=退回正常 Facade 路径）</summary>
    public bool   Enabled        { get; set; } = true;

    // ─── 统计计数器 ───────────────────────────────
    public long   SendCount      => Interlocked.Read(ref _sendCount);
    public long   SuppressCount  => Interlocked.Read(ref _suppressCount);

    // ─── 内部 ─────────────────────────────────────
    private volatile bool   _isActive;        // 当前是否为本机 Owner（仅写 EventBus 回调线程）
    /// <summary>
    /// Starts at 0, so the first call sees a huge elapsed time and passes the interval filter.
    /// </summary>
    private long            _lastSentTicks;   // 上次实际发送的 DateTime.Ticks

    /// <summary>
    /// -1 means no position has been sent yet, which skips the dead-zone filter on the first send.
    /// </summary>
    private long            _lastX6   = -1;   // normX × 1_000_000 整数（原子读写）
    private long            _lastY6   = -1;

    private IDisposable?    _claimedSub;
    private IDisposable?    _releasedSub;
    private bool            _initialized;

    /// <summary>发送次数（已部分/完全通过旁路路径）</summary>
    private long _sendCount;
    /// <summary>压制次数（因未权威/死区过滤/间隔过短）</summary>
    private long _suppressCount;

    // ─── 参数消息类型 ───
    private const string ParamKey      = "character.window.position";
    private const int    MsgTypeParamSync = 102;

    // ====================================================
    // 初始化
    // ====================================================

    /// <summary>
    /// 初始化快速通道模块（重复调用无效果）。
    /// 订阅权威拥有/释放事件。
    /// </summary>
    public void Initialize()
    {
        // The flag is not guarded by a lock, so two threads calling at once could both subscribe.
        if (_initialized) return;
        _initialized     = true;

        // 监听权威拥有/释放事件，自动激活/停用快速通道
        _claimedSub  = TTNetEventBus.Instance.Subscribe<AuthorityClaimedEvent>(OnAuthorityClaimed);
        _releasedSub = TTNetEventBus.Instance.Subscribe<AuthorityReleasedEvent>(OnAuthorityReleased);

        TTNetLogger.Info(TTNetTag.Authority,
            $"{Tag} Initialized. MinInterval={MinIntervalMs}ms DeadZone={DeadZone:F4}");
    }

    // ====================================================
    // 事件处理
    // ====================================================

    private void OnAuthorityClaimed(AuthorityClaimedEvent evt)
    {
        var wasActive = _isActive;
        // Any claim event sets the flag from evt.IsLocal, so a claim by a remote device turns the
        // fast path off even without a release event.
        _isActive = evt.IsLocal;
        if (evt.IsLocal && !wasActive)
            TTNetLogger.Info(TTNetTag.Authority,
                $"{Tag} Fast-path ACTIVATED: epoch={evt.Epoch} reason={evt.Reason}");
        else if (!evt.IsLocal && wasActive)
        {
            _isActive = false;
            TTNetLogger.Info(TTNetTag.Authority,
                $"{Tag} Fast-path DEACTIVATED: authority transferred to " +
                $"[{evt.AuthorityTtid[..Math.Min(8, evt.AuthorityTtid.Length)]}…]");
        }
    }

    private void OnAuthorityReleased(AuthorityReleasedEvent evt)
    {
        // The release event does not say which device released, so any release while active turns
        // the fast path off.
        if (_isActive)
        {
            _isActive = false;
            TTNetLogger.Info(TTNetTag.Authority,
                $"{Tag} Fast-path DEACTIVATED: authority released (epoch={evt.Epoch})");
        }
    }

    // ====================================================
    // 核心旁路方法
    // ====================================================

    /// <summary>
    /// 快速封装参数消息并直接投递（绕过 Facade 内部队列）。
    /// 调用方：CharacterBase.Update() 位置计算完毕后
    /// [ONLY call on Owner device — check _isActive before calling]
    ///
    /// 过滤规则（按优先级）：
    ///   1. Enabled == false         → 直接丢弃（禁用状态）
    ///   2. 非权威且未强制旁路        → 丢弃（暗投不在旁路范围）
    ///   3. forceEvenIfNotActive == true → 仍执行（WebSocket 断流灾备路径）
    ///   4. 间隔 &lt; MinIntervalMs         → 丢弃（优化B 降频）
    ///   5. 坐标变化 ≤ DeadZone      → 丢弃（优化D 死区过滤）
    /// </summary>
    /// <param name="normX">归一化 X [0.0, 1.0]</param>
    /// <param name="normY">归一化 Y [0.0, 1.0]</param>
    /// <param name="forceEvenIfNotActive">
    /// true 时跳过权威检查（用于断线降级灾备路径）
    /// </param>
    public void EnqueuePositionUpdate(float normX, float normY, bool forceEvenIfNotActive = false)
    {
        // ① 禁用检查
        if (!Enabled) { Interlocked.Increment(ref _suppressCount); return; }

        // ② 权威检查（非强制时）
        if (!_isActive && !forceEvenIfNotActive) { Interlocked.Increment(ref _suppressCount); return; }

        // ③ 必需委托是否已注入
        if (BroadcastAction == null || GetLocalTtid == null)
        {
            Interlocked.Increment(ref _suppressCount);
            return;
        }

        // ④ 间隔过滤
        var nowTicks = DateTime.UtcNow.Ticks;
        var lastTicks = Interlocked.Read(ref _lastSentTicks);
        // DateTime ticks are 100 ns, so for example 120,000 ticks is 12 ms, which is below the
        // default 16 and gets suppressed.
        var elapsedMs = (nowTicks - lastTicks) / TimeSpan.TicksPerMillisecond;
        if (elapsedMs < MinIntervalMs) { Interlocked.Increment(ref _suppressCount); return; }

        // ⑤ 死区过滤（优化D：整数量化比较，消除浮点精度残余）
        var nx6 = (long)(normX * 1_000_000f);
        // Positions are compared as millionths, so 0.5 is stored as 500000.
        var ny6 = (long)(normY * 1_000_000f);
        var curX6 = Interlocked.Read(ref _lastX6);
        var curY6 = Interlocked.Read(ref _lastY6);
        if (DeadZone > 0f && curX6 >= 0)
        {
            var dx = (nx6 - curX6) / 1_000_000f;
            var dy = (ny6 - curY6) / 1_000_000f;
            // Worked example: after sending (0.500, 0.500), a move to (0.503, 0.503) has a
            // distance of about 0.00424, which is under 0.005 and is dropped, while (0.504, 0.504)
            // gives about 0.00566 and is sent. Setting DeadZone to 0 turns this filter off.
            if (MathF.Sqrt(dx * dx + dy * dy) < DeadZone)
            {
                Interlocked.Increment(ref _suppressCount);
                return; // 死区内，跳过
            }
        }

        // 更新发送状态
        Interlocked.Exchange(ref _lastSentTicks, nowTicks);
        // Time and position are recorded here, before the message is built. A later empty TTID,
        // failed recheck or exception still moves the interval start and dead-zone reference
        // forward.
        Interlocked.Exchange(ref _lastX6,        nx6);
        Interlocked.Exchange(ref _lastY6,        ny6);

        // ──── 重复快照（二次检查，多处 Capture Context 保护）────
        var enabled    = Enabled;
        // The properties are settable from other threads, so they are read once into locals and
        // checked again. The locals are then used, so a concurrent change cannot take effect
        // partway through the send.
        var isActive   = _isActive;
        var broadcast  = BroadcastAction;
        var getTtid    = GetLocalTtid;

        if (!enabled || (!isActive && !forceEvenIfNotActive) || broadcast == null || getTtid == null)
        {
            Interlocked.Increment(ref _suppressCount);
            return;
        }

        // ⑥ 快速封装（绕过 Facade.PublishEvent 中间层）
        var sent = false;
        try
        {
            var ttid = getTtid();
            // An empty TTID means the local identity is not yet known. This return runs inside the
            // try, so the counter at the end is skipped and the suppression is counted only once.
            if (string.IsNullOrEmpty(ttid))
            {
                TTNetLogger.Debug(TTNetTag.Authority,
                    "[AuthFastPath] FastBroadcast skipped: localTtid empty (Facade not ready)");
                Interlocked.Increment(ref _suppressCount);
                return;
            }

            // [ONLY call on Owner device — read-only snapshot, epoch attached from AuthorityManager]
            var authToken = TTAuthorityManager.Instance.Current;
            var screen    = System.Windows.Forms.Screen.PrimaryScreen;

            var payload = new WindowPositionPayload
            {
                NormX         = normX,
                NormY         = normY,
                MonitorWidth  = screen?.Bounds.Width  ?? 1920,
                MonitorHeight = screen?.Bounds.Height ?? 1080,
                WindowWidth   = 0,
                WindowHeight  = 0,
                TimestampMs   = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Ttid          = ttid,
                Version       = 3,
                AuthEpoch     = authToken.Epoch,
                AuthTtid      = authToken.AuthorityTtid,
                AuthReason    = (int)authToken.Reason
            };

            // 封装 TTNetMessage<int, string, Dictionary<string,string>, long>
            var wireJson = WrapAsParamSync(ttid, payload);
            broadcast(wireJson);
            // Set only after broadcast returns, so an exception from the broadcast leaves it false
            // and the call counts as suppressed.
            sent = true;

            var total = Interlocked.Increment(ref _sendCount);
            TTNetLogger.Debug(TTNetTag.Authority,
                $"{Tag} FastBroadcast pos=({normX:F3},{normY:F3}) " +
                $"authEpoch={authToken.Epoch} elapsed={elapsedMs}ms total={total}");
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Authority,
                $"[AuthFastPath] FastBroadcast error: {ex.Message}");
        }

        // An exception caught above ends up here. Together with the early returns, this means a
        // call that did not broadcast adds to the suppressed count.
        if (!sent) Interlocked.Increment(ref _suppressCount);
    }

    // ====================================================
    // 统计
    // ====================================================

    public void ResetCounters()
    {
        // Only the statistics are cleared. The last sent time and position stay as they are, so
        // the filters keep their reference.
        Interlocked.Exchange(ref _sendCount,     0);
        Interlocked.Exchange(ref _suppressCount, 0);
        TTNetLogger.Debug(TTNetTag.Authority, "[FastPath] Counters reset.");
    }

    public string BuildDiagSummary()
        => $"FastPath active={_isActive} enabled={Enabled} " +
           $"interval={MinIntervalMs}ms deadZone={DeadZone:F4} " +
           $"sent={SendCount} suppressed={SuppressCount}";

    // ====================================================
    // 私有辅助
    // ====================================================

    private static string WrapAsParamSync(string srcTtid, WindowPositionPayload payload)
    {
        // 内层 payload
        var innerJson = JsonSerializer.Serialize(payload);

        // TTNetMessage<int, string, Dictionary<string,string>, long>
        // 直接序列化，与 TTNetFacade.PublishParamSync 产生完全相同的 wire 格式
        var msg = new TTNetMessage<int, string, Dictionary<string, string>, long>(
            MsgTypeParamSync,   // 102
            srcTtid,
            new Dictionary<string, string>
            {
                [ParamKey] = innerJson
            },
            payload.TimestampMs);
        return JsonSerializer.Serialize(msg);
    }

    // ─── Dispose ─────────────────────────────────
    public void Dispose()
    {
        // Clearing _initialized lets a later Initialize call subscribe again. The delegates,
        // filter settings and counters are left unchanged.
        _isActive    = false;
        _initialized = false;
        _claimedSub?.Dispose();
        _releasedSub?.Dispose();
        _claimedSub  = null;
        _releasedSub = null;
        TTNetLogger.Info(TTNetTag.Authority, "[AuthFastPath] Disposed.");
    }
}
