/*
 * Runs a two-device screen calibration session as one shared state machine. The initiator starts a
 * session and submits a local anchor click for each step, sending each click to the peer. The
 * responder shows a matching marker and reports where the user clicked. Once every anchor has a
 * report, the initiator computes the mapping, saves it, injects it into the topology and sends it
 * to the peer, which stores a mirrored copy. Incoming messages enter only through HandleMessage,
 * and outgoing ones go through the injected SendToTtid delegate. Session fields are guarded by
 * _sessionLock and are cleared on completion, cancellation or a received data sync.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.TTNet.Sync;

/// <summary>
/// 设备间校准会话服务。
///
/// <para><b>职责</b>：只负责校准会话的状态机推进与消息路由；
/// 数据本体由 <see cref="ScreenCalibrationStore"/> 管理，坐标变换由
/// <see cref="CalibrationCoordMapper"/> 承担。</para>
///
/// <para><b>消息类型</b>（号段 120-125）：
/// <list type="bullet">
/// <item><b>120</b> SessionStart — 发起方请求开始会话（含 SnapJson）</item>
/// <item><b>121</b> SessionAck  — 响应方确认就绪</item>
/// <item><b>122</b> AnchorCollect — 通知被控方本机展示锚点标记</item>
/// <item><b>123</b> AnchorReport  — 被控方上报"用户点击了呼应位置"</item>
/// <item><b>124</b> DataSync    — 校准对数据同步（双端各存一份镜像）</item>
/// <item><b>125</b> DataQuery   — 查询是否存在历史校准对</item>
/// </list>
/// </para>
///
/// <para><b>状态机</b>：
/// Idle → Connecting → AnchorCollection(N轮) → Calculating → Confirmed/Failed</para>
///
/// <para>当 3 个及以上锚点可用时启用仿射矩阵拟合。</para>
///
/// <para><see cref="RestoreAllFromStoreAsync"/> 把 store 中所有有效校准对注入
/// <see cref="TTScreenTopology"/>。</para>
///
/// <para><see cref="RunVirtualSessionAsync"/> 不依赖真实对端，
/// 捕获出站消息并回注 SessionAck / AnchorReport，走完整个状态机作为自检。</para>
/// </summary>
public sealed class TTScreenCalibrationService : IDisposable
{
    /// <summary>
    /// Prefix written at the start of every log line from this service.
    /// </summary>
    private const string Tag = "[ScreenCalibration]";

    // ── 消息类型（120-125）────────────────────────────
    /// <summary>SessionStart 消息类型号。</summary>
    public const int MsgSessionStart    = 120;

    /// <summary>SessionAck 消息类型号。</summary>
    public const int MsgSessionAck      = 121;

    /// <summary>AnchorCollect 消息类型号。</summary>
    public const int MsgAnchorCollect   = 122;

    /// <summary>AnchorReport 消息类型号。</summary>
    public const int MsgAnchorReport    = 123;

    /// <summary>DataSync 消息类型号。</summary>
    public const int MsgDataSync        = 124;

    /// <summary>DataQuery 消息类型号。</summary>
    public const int MsgDataQuery       = 125;

    // ── Singleton ─────────────────────────────────────────────────────
    private static readonly Lazy<TTScreenCalibrationService> _inst = new(() => new());
    /// <summary>全局单例。</summary>
    public static TTScreenCalibrationService Instance => _inst.Value;

    // ── 依赖注入（避免直接引用 TTNet，保持模块解耦）──────────────────
    /// <summary>
    /// 外部注入：将 JSON 字符串发往指定 TTID。
    /// </summary>
    public Action<string /* ttid */, string /* json */>? SendToTtid { get; set; }

    /// <summary>
    /// 外部注入：获取本机 TTID。
    /// </summary>
    public Func<string>? GetLocalTtid { get; set; }

    // ── 状态机状态 ──────────────────────────────────────────────────

    /// <summary>
    /// 校准会话状态机
    /// </summary>
    private CalibrationState _state = CalibrationState.Idle;
    /// <summary>
    /// Guards _state and every session field below. Monitor locks are reentrant, so SetState can
    /// take this lock again while a caller such as CancelSession or StartSession already holds it.
    /// </summary>
    private readonly object _sessionLock = new();

    // ── 当前会话进行中的内存态 ─────────────────────────────────────

    /// <summary>当前活跃校准的会话标识符</summary>
    private string        _activeSessionId = "";
    /// <summary>活跃校准对端 TTID</summary>
    private string        _activePeerTtid  = "";
    /// <summary>当前校准模式（Quick / Manual）</summary>
    private CalibrationMode _mode          = CalibrationMode.Quick;
    /// <summary>计划收集锚点总数</summary>
    private int           _totalAnchors    = 2;
    /// <summary>当前锚点序号</summary>
    private int           _currentAnchorIdx = 0;
    /// <summary>是否作为校准发起方</summary>
    private bool          _isInitiator     = false;
    /// <summary>当前会话已收集的锚点列表</summary>
    private readonly List<CalibrationAnchor> _pendingAnchors = new();
    /// <summary>对端在会话确认时上报的主屏分辨率（"宽x高"，未知时为空）</summary>
    private string        _activePeerRes   = "";

    // ── 对外事件 ────────────────────────────────────────────────────

    /// <summary>校准状态发生变化时触发</summary>
    public event EventHandler<CalibrationStateChangedEventArgs>? StateChanged;

    /// <summary>需要在本机上进行锚点标记时触发（显示锚点标记窗口）</summary>
    public event EventHandler<AnchorCollectRequestEventArgs>? LocalAnchorRequested;

    /// <summary>需要在远端上进行锚点标记时触发（通知远端显示标记窗口）</summary>
    public event EventHandler<AnchorCollectRequestEventArgs>? RemoteMarkerRequested;

    /// <summary>校准计算完成时触发</summary>
    public event EventHandler<CalibrationCompletedEventArgs>? CalibrationCompleted;

    // ── 构造（private 以强制通过 Instance 访问）───
    private TTScreenCalibrationService() { }

    // ── 公开 API ────────────────────────────────────────────────────

    /// <summary>
    /// 发起校准会话（Initiator 侧调用）。
    /// 向指定 TTID 发送会话开始消息（携带本机拓扑快照）。
    /// </summary>
    /// <param name="remoteTtid">目标对端 TTID</param>
    /// <param name="mode">校准模式</param>
    /// <param name="anchorCount">锚点数量（2-9）</param>
    public void StartSession(string remoteTtid, CalibrationMode mode = CalibrationMode.Quick, int anchorCount = 2)
    {
        // The Idle check and the reset of every session field happen under one lock, so a second
        // concurrent StartSession sees Connecting and returns.
        lock (_sessionLock)
        {
            // Only Idle may start a session, and any other state makes this call a logged no-op. A
            // Failed state therefore also blocks new sessions until CancelSession moves it back to
            // Idle.
            if (_state != CalibrationState.Idle)
            {
                SpryLogger.Warning(Tag, $"StartSession: already in state {_state}, ignoring.");
                return;
            }

            // The "N" format yields 32 hex digits with no hyphens, so the [..8] slice in the log
            // below always has enough characters.
            _activeSessionId = Guid.NewGuid().ToString("N");
            _activePeerTtid  = remoteTtid;
            _mode            = mode;
            // Anchor counts outside 2-9 are clamped, so 1 becomes 2 and 12 becomes 9.
            // HandleSessionStart applies the same clamp on the responder side.
            _totalAnchors    = Math.Clamp(anchorCount, 2, 9);
            _currentAnchorIdx = 0;
            _isInitiator     = true;
            _pendingAnchors.Clear();
            // Cleared so that a resolution taken from an earlier session's Ack is not recorded
            // into this session's pair.
            _activePeerRes   = "";

            // SetState takes _sessionLock again, which works because the lock is reentrant.
            // Subscribers receive StateChanged while this lock is still held.
            SetState(CalibrationState.Connecting, remoteTtid, "正在向邻机发送校准请求…");
        }

        // 发送会话开始消息（携带本机拓扑快照供对端对比）
        string localTtid  = GetLocalTtid?.Invoke() ?? "";
        // The snapshot is serialized outside the lock. The peer parses it in HandleSessionStart
        // and stores it as that peer's topology.
        string snapJson   = TTScreenTopology.Instance.SerializeSnapshot();

        // Mode travels as a lowercase string. HandleSessionStart treats any value other than
        // "manual" as Quick.
        var payload = new CalibrationSessionStartPayload
        {
            SessionId   = _activeSessionId,
            InitiatorTtid = localTtid,
            SnapJson    = snapJson,
            Mode        = mode == CalibrationMode.Quick ? "quick" : "manual",
            AnchorCount = _totalAnchors,
        };
        // Send silently does nothing when no SendToTtid hook is set, and it only logs
        // serialization or transport exceptions.
        Send(remoteTtid, payload);
        SpryLogger.Instance.Info(Tag,
            $"Session {_activeSessionId[..8]} started → {SafeShort(remoteTtid)}…, " +
            $"mode={mode}, anchors={_totalAnchors}");
    }

    /// <summary>
    /// 发起方用户在校准窗口中点击了锚点位置。
    /// 坐标为归一化 [0, 1]。
    /// </summary>
    public void SubmitLocalAnchorPoint(float normX, float normY)
    {
        // These copies are taken under the lock so the payload below is built from one consistent
        // view, even if a message handler changes the fields meanwhile.
        string sessionId;
        string peerTtid;
        int anchorIdx;
        int total;

        lock (_sessionLock)
        {
            // Only the initiator may submit while collecting anchors. The responder reports its
            // clicks through ReportRemoteAnchorClick instead.
            if (_state != CalibrationState.AnchorCollection || !_isInitiator)
            {
                SpryLogger.Warning(Tag, "SubmitLocalAnchorPoint: invalid state."); return;
            }
            sessionId = _activeSessionId;
            peerTtid  = _activePeerTtid;
            // The index is not advanced here. It advances when the peer's AnchorReport for this
            // index arrives in HandleAnchorReport.
            anchorIdx = _currentAnchorIdx;
            total     = _totalAnchors;
        }

        // Remote coordinates stay unset until the matching AnchorReport fills them in.
        var anchor = new CalibrationAnchor
        {
            LocalNormX = normX, LocalNormY = normY,
            AnchorRole = anchorIdx == 0 ? "primary" : anchorIdx == total - 1 ? "secondary" : "secondary",
        };

        // HandleAnchorReport finds this entry by using AnchorIndex as a list position. Entries
        // must therefore be added once per index, in index order.
        lock (_sessionLock) { _pendingAnchors.Add(anchor); }

        // 发送到对端：让远端在该位置显示"呼应锚点"
        var payload = new CalibrationAnchorCollectPayload
        {
            SessionId       = sessionId,
            AnchorIndex     = anchorIdx,
            TotalAnchors    = total,
            HighlightNormX  = normX,
            HighlightNormY  = normY,
            ScreenIndex     = 0,
            Label           = $"锚点 {anchorIdx + 1}/{total}",
        };
        // The peer's HandleAnchorCollect checks the session id and index, then raises
        // RemoteMarkerRequested with these coordinates and this label.
        Send(peerTtid, payload);
        SpryLogger.Instance.Debug(Tag, $"AnchorCollect sent: idx={anchorIdx} local=({normX:F3},{normY:F3})");
    }

    /// <summary>
    /// 被控方用户在远端显示的锚点位置点击后调用。
    /// </summary>
    public void ReportRemoteAnchorClick(float normX, float normY, int screenIndex = 0)
    {
        // As in SubmitLocalAnchorPoint, the session values are copied under the lock before any
        // network work.
        string sessionId;
        string peerTtid;
        int anchorIdx;

        lock (_sessionLock)
        {
            // Only the responder in AnchorCollection may report. An initiator call is rejected.
            if (_state != CalibrationState.AnchorCollection || _isInitiator)
            {
                SpryLogger.Warning(Tag, "ReportRemoteAnchorClick: invalid state."); return;
            }
            sessionId = _activeSessionId;
            peerTtid  = _activePeerTtid;
            anchorIdx = _currentAnchorIdx;
        }

        // Confidence is fixed at 1.0 for a direct user click. The initiator copies it into the
        // pending anchor.
        var payload = new CalibrationAnchorReportPayload
        {
            SessionId    = sessionId,
            AnchorIndex  = anchorIdx,
            ClickedNormX = normX,
            ClickedNormY = normY,
            ScreenIndex  = screenIndex,
            Confidence   = 1.0f,
        };
        Send(peerTtid, payload);
        SpryLogger.Instance.Debug(Tag, $"AnchorReport sent: idx={anchorIdx} remote=({normX:F3},{normY:F3})");

        // The responder advances its own index after reporting. The next AnchorCollect overwrites
        // it with the index that message carries.
        lock (_sessionLock) { _currentAnchorIdx++; }
    }

    /// <summary>
    /// 取消当前校准会话。
    /// </summary>
    public void CancelSession()
    {
        // Does nothing when already Idle. Otherwise it returns to Idle from any state, including
        // Failed and Calculating.
        lock (_sessionLock)
        {
            if (_state == CalibrationState.Idle) return;
            // SetState runs before the fields are cleared, so StateChanged still carries the peer
            // id of the cancelled session.
            SetState(CalibrationState.Idle, _activePeerTtid, "用户取消校准");
            _pendingAnchors.Clear();
            _activeSessionId = "";
            _activePeerTtid  = "";
        }
    }

    /// <summary>
    /// 检查特定对端是否已有活跃校准记录。
    /// </summary>
    public bool HasCalibration(string remoteTtid)
        => ScreenCalibrationStore.Instance.HasActivePair(remoteTtid);

    /// <summary>
    /// 用校准数据做跨屏坐标映射。
    /// 若无校准记录则 fallback 到 TTScreenTopology.MapToRemoteScreen。
    /// </summary>
    public CrossScreenCoord MapWithCalibration(
        float srcNormX, float srcNormY,
        string srcTtid, int srcScreenIndex,
        string dstTtid, int dstScreenIndex)
    {
        // The lookup is keyed only by the destination id. srcTtid and srcScreenIndex are used only
        // by the fallback mapping.
        var pair = ScreenCalibrationStore.Instance.GetPair(dstTtid);
        // A missing pair or one with IsActive false falls through to the topology's default
        // mapping.
        if (pair != null && pair.IsActive)
        {
            var (nx, ny, conf) = CalibrationCoordMapper.Map(pair, srcNormX, srcNormY);
            // The result carries the mapper's confidence and the requested destination screen
            // index.
            return new CrossScreenCoord(nx, ny, conf, dstScreenIndex);
        }
        // fallback：不依赖校准的默认映射
        return TTScreenTopology.Instance.MapToRemoteScreen(
            srcNormX, srcNormY, srcScreenIndex, srcTtid, dstTtid, dstScreenIndex);
    }

    /// <summary>
    /// 获取与指定对端的校准摘要。
    /// </summary>
    public CalibrationSummary GetCalibrationSummary(string remoteTtid)
        => ScreenCalibrationStore.Instance.GetSummary(remoteTtid);

    /// <summary>
    /// 对端连接时自动加载持久化校准数据。
    /// 若 store 中有记录且有效，直接注入 TTScreenTopology；否则向对端发送数据查询。
    /// </summary>
    public void OnPeerConnected(string remoteTtid)
    {
        // An active stored pair is injected with no network traffic. Otherwise a DataQuery asks
        // the peer, whose HandleDataQuery replies with DataSync only if it holds an active pair
        // for this device.
        var saved = ScreenCalibrationStore.Instance.GetPair(remoteTtid);
        if (saved != null && saved.IsActive)
        {
            InjectToTopology(saved);
            SpryLogger.Instance.Info(Tag,
                $"Calibration restored for {SafeShort(remoteTtid)}… " +
                $"quality={saved.CalibrationQuality:P0}");
        }
        else
        {
            // 无已有校准，发送 DataQuery 让对端确认
            SendDataQuery(remoteTtid);
        }
    }

    /// <summary>
    /// 把 store 里所有有效校准对一次性恢复到 Topology。
    /// </summary>
    public async Task RestoreAllFromStoreAsync(CancellationToken ct = default)
    {
        // Loads the whole stored profile and injects each active pair. The await does not resume
        // on the caller's context.
        var profile = await ScreenCalibrationStore.Instance.LoadAsync(ct).ConfigureAwait(false);
        int injected = 0;
        foreach (var kv in profile.Pairs)
        {
            // The property pattern also skips null entries.
            if (kv.Value is { IsActive: true })
            {
                InjectToTopology(kv.Value);
                injected++;
            }
        }
        // Logs only when at least one pair was injected.
        if (injected > 0)
        {
            SpryLogger.Instance.Info(Tag,
                $"[CS-005] Restored {injected} active calibration pair(s) from store into topology.");
        }
    }

    /// <summary>
    /// 对端拓扑变化时调用：若对端分辨率与校准时记录的不一致，则使校准失效。
    /// </summary>
    public void OnPeerTopologyChanged(string remoteTtid, LocalTopologySnapshot newSnap)
    {
        // Without a stored pair there is nothing to invalidate.
        var pair = ScreenCalibrationStore.Instance.GetPair(remoteTtid);
        if (pair == null) return;

        // Uses the screen index recorded in the pair. If the new snapshot has fewer screens, the
        // check ends without invalidating anything.
        var screen = newSnap.Screens.Count > pair.RemoteScreenIndex ? newSnap.Screens[pair.RemoteScreenIndex] : null;
        if (screen == null) return;

        // Built in the same "WxH" form as _activePeerRes, so a plain string comparison detects a
        // change.
        string currentRes = $"{screen.PixelWidth}x{screen.PixelHeight}";
        // An empty RemoteResSnapshot never triggers invalidation, whatever the current resolution
        // is.
        if (!string.IsNullOrEmpty(pair.RemoteResSnapshot) && pair.RemoteResSnapshot != currentRes)
        {
            SpryLogger.Warning(Tag,
                $"Peer {SafeShort(remoteTtid)}… resolution changed {pair.RemoteResSnapshot} → {currentRes}. Invalidating calibration.");
            // Not awaited, so this method returns before the store has been updated.
            _ = ScreenCalibrationStore.Instance.InvalidatePairAsync(remoteTtid);
            // Forces Idle whatever the session state is. If the state is already Idle, SetState
            // returns early and no StateChanged event is raised.
            SetState(CalibrationState.Idle, remoteTtid, "对端分辨率已变化，校准数据已失效，建议重新校准。");
        }
    }

    /// <summary>
    /// 不依赖真实对端的「虚拟会话」自检。
    ///
    /// <para><b>实现策略</b>：
    /// <list type="number">
    ///   <item><description>替换 <see cref="SendToTtid"/>，捕获所有出站消息。</description></item>
    ///   <item><description><see cref="StartSession"/> → state=Connecting，
    ///         回注 SessionAck(Accepted=true) → AnchorCollection，依次提交本机锚点并回注
    ///         2 条 AnchorReport → CalculateAndConfirm → 校验落库、注入 Topology、
    ///         Map/MapInverse 往返误差以及 DataSync 是否发出。</description></item>
    ///   <item><description>结束时恢复钩子、<c>CancelSession</c> 并清理虚拟对端的
    ///         校准条目。</description></item>
    /// </list>
    /// </para>
    /// </summary>
    public async Task<CalibrationVirtualTestResult> RunVirtualSessionAsync()
    {
        // ── Step 0：进入前强检状态
        lock (_sessionLock)
        {
            // The self-check shares the singleton's session fields, so it refuses to run while any
            // real session is in progress.
            if (_state != CalibrationState.Idle)
                return new CalibrationVirtualTestResult(false, $"服务忙（state={_state}），跳过虚拟自检");
        }

        // ── Step 1：构造虚拟对端 ttid + 捕获通道
        const string fakeRemoteTtid = "virtual-calib-peer-00000000";
        // Every outbound message is appended here instead of being sent anywhere.
        var captured = new List<(string ttid, string json)>();

        // ── Step 2：保存原钩子，结束时恢复
        var originalSend    = SendToTtid;
        // Both hooks are saved so the finally block can restore them after success, failure or an
        // exception.
        var originalLocalId = GetLocalTtid;

        try
        {
            // The list is locked because Send can also run from CalculateAndConfirm on a
            // thread-pool thread.
            SendToTtid = (ttid, json) =>
            {
                lock (captured) { captured.Add((ttid, json)); }
            };

            // A local id is substituted only when the host set none. The finally block restores
            // the original value, even if that is null.
            if (GetLocalTtid == null)
                GetLocalTtid = () => "virtual-calib-local-00000000";

            // ── Step 3：发起会话（进入 Connecting）
            StartSession(fakeRemoteTtid, CalibrationMode.Quick, 2);
            // The session id is read back from the captured SessionStart JSON by its "msgType" and
            // "sessionId" properties. If they are missing, the check fails at the first step.
            string? sessionId = ExtractCapturedSessionId(captured, MsgSessionStart);
            if (sessionId == null)
                return new CalibrationVirtualTestResult(false, "FAIL@①: StartSession 未发出 SessionStart(120)");

            // ── Step 4：注入「虚拟对端 SessionAck」→ 推进到 AnchorCollection
            HandleMessage(MsgSessionAck, JsonSerializer.Serialize(new CalibrationSessionAckPayload
            {
                SessionId = sessionId,
                Accepted  = true,
                SnapJson  = "",
            }, JsonOpts), fakeRemoteTtid);

            // HandleMessage processed the Ack synchronously, so the state can be checked right
            // away.
            lock (_sessionLock)
            {
                if (_state != CalibrationState.AnchorCollection)
                    return new CalibrationVirtualTestResult(false, $"FAIL@②: Ack 后状态应为 AnchorCollection，实际 {_state}");
            }

            // ── Step 5：提交 2 个本机锚点并注入对应的 AnchorReport
            var anchorNormPairs = new[]
            {
                (srcX: 1.0f, srcY: 0.10f, remoteX: 0.00f, remoteY: 0.12f),
                (srcX: 1.0f, srcY: 0.90f, remoteX: 0.00f, remoteY: 0.92f),
            };
            // Each iteration appends local anchor i, then injects report i. The second report
            // brings the index to 2, which equals the total and starts CalculateAndConfirm. For
            // these values the Y offsets are 0.12−0.10 and 0.92−0.90, averaging 0.02. Both spans
            // are 0.8, giving a scale of 1.0 when the local screen has a physical height.
            for (int i = 0; i < anchorNormPairs.Length; i++)
            {
                SubmitLocalAnchorPoint(anchorNormPairs[i].srcX, anchorNormPairs[i].srcY);

                HandleMessage(MsgAnchorReport, JsonSerializer.Serialize(new CalibrationAnchorReportPayload
                {
                    SessionId    = sessionId,
                    AnchorIndex  = i,
                    ClickedNormX = anchorNormPairs[i].remoteX,
                    ClickedNormY = anchorNormPairs[i].remoteY,
                    ScreenIndex  = 0,
                }, JsonOpts), fakeRemoteTtid);
            }

            // ── Step 6：等待 CalculateAndConfirm 完成（_ = Task.Run 异步 → poll 最多 5 秒）
            CalibrationPair? pair = null;
            // Polls up to 50 times at 100 ms, about 5 s in total, and stops early once the pair
            // appears.
            for (int poll = 0; poll < 50 && pair == null; poll++)
            {
                await Task.Delay(100).ConfigureAwait(false);
                // GetPair becomes non-null once CalculateAndConfirm's save has run.
                pair = ScreenCalibrationStore.Instance.GetPair(fakeRemoteTtid);
            }

            // ── Step 7：断言校准对生成
            if (pair == null)
                return new CalibrationVirtualTestResult(false, "FAIL@④: 5s 内 CalibrationPair 未落库（CalculateAndConfirm 未完成）");

            // With two anchors no affine fit is made. Quality is max(0, 1 − 10 × error) and
            // IsActive needs quality above 0.5, so the reprojection error must stay below 0.05.
            if (!pair.IsActive)
                return new CalibrationVirtualTestResult(false, $"FAIL@④: 校准质量过低 quality={pair.CalibrationQuality:P0}（虚拟数据应≈100%）");

            // ── Step 8：断言注入到 Topology
            var injected = TTScreenTopology.Instance.GetCalibrationOverride(fakeRemoteTtid);
            // The override is set right after the save in CalculateAndConfirm.
            if (injected == null)
                return new CalibrationVirtualTestResult(false, "FAIL@⑤: 校准对未注入 TTScreenTopology");

            // ── Step 9：映射 / 逆映射往返误差
            var (nx1, ny1, _) = CalibrationCoordMapper.Map(pair, 1.0f, 0.5f);
            // Maps (1.0, 0.5) forward and back, and compares only the Y coordinate against a 0.02
            // tolerance.
            var (_, rtY, _)   = CalibrationCoordMapper.MapInverse(pair, nx1, ny1);
            float roundTripDelta = Math.Abs(rtY - 0.5f);
            if (roundTripDelta > 0.02f)
                return new CalibrationVirtualTestResult(false, $"FAIL@⑥: Map/MapInverse 往返误差 {roundTripDelta:F4} > 0.02");

            // ── Step 10：确认 DataSync 曾被发出（CalculateAndConfirm 终点）
            bool sawDataSync;
            // DataSync is detected by a substring match on the serialized JSON, which relies on a
            // "msgType" property written with no whitespace.
            lock (captured) { sawDataSync = captured.Exists(c => c.json.Contains($"\"msgType\":{MsgDataSync}")); }
            if (!sawDataSync)
                return new CalibrationVirtualTestResult(false, "FAIL@⑦: 校准完成后未向对端发送 DataSync(124)");

            // A passing run normally captures four messages: one SessionStart, two AnchorCollect
            // and one DataSync.
            return new CalibrationVirtualTestResult(true,
                $"PASS: FSM 全程跑通（Idle→Connecting→AnchorCollection→Calculating→Confirmed）；" +
                $"quality={pair.CalibrationQuality:P0} offsetNorm={pair.OffsetNorm:F3} " +
                $"scale={pair.ScaleRatio:F2}；Map/MapInverse 往返误差={roundTripDelta:F4}；" +
                $"出站消息 {captured.Count} 条（120 + 122×2 + 124）");
        }
        catch (Exception ex)
        {
            // Any exception becomes a failing result rather than propagating. The finally block
            // still runs.
            return new CalibrationVirtualTestResult(false, "FAIL: 异常 " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // ── Step 11：恢复钩子 + 取消会话
            SendToTtid = originalSend;
            // Restored even when the original value was null.
            GetLocalTtid = originalLocalId;
            // Normally already Idle after CalculateAndConfirm, in which case this is a no-op.
            // Errors are ignored so the cleanup below still runs.
            try { CancelSession(); } catch { /* 忽略 */ }

            // Step 11b：移除虚拟对端残留校准对，避免污染真实对端校准状态
            try
            {
                // Removes both the topology override and the stored entry for the fake peer.
                // Cleanup exceptions are swallowed.
                TTScreenTopology.Instance.SetCalibrationOverride(fakeRemoteTtid, null);
                await ScreenCalibrationStore.Instance.RemovePairAsync(fakeRemoteTtid).ConfigureAwait(false);
            }
            catch { /* 忽略清理型 I/O 错误 */ }
        }
    }

    // ── 出站消息捕获辅助（供 RunVirtualSessionAsync 使用）
    private static string? ExtractCapturedSessionId(List<(string ttid, string json)> captured, int msgType)
    {
        // Locks the same list the capture hook writes to. Entries that fail to parse or lack the
        // fields are skipped, and the first match wins.
        lock (captured)
            foreach (var c in captured)
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(c.json);
                    if (doc.RootElement.TryGetProperty("msgType", out var mt)
                        && mt.GetInt32() == msgType
                        && doc.RootElement.TryGetProperty("sessionId", out var sid))
                        return sid.GetString();
                }
                catch { /* 忽略格式错误块 */ }
        // Null when no captured message of the given type carries a session id.
        return null;
    }

    // ── 消息处理入口 ───────

    /// <summary>
    /// 消费转发来的校准相关消息（msgType 120-125）。
    /// </summary>
    public void HandleMessage(int msgType, string json, string senderTtid)
    {
        // Any handler exception is logged and swallowed, so a malformed message never reaches the
        // transport caller.
        try
        {
            switch (msgType)
            {
                case MsgSessionStart:  HandleSessionStart(json, senderTtid);  break;
                case MsgSessionAck:   HandleSessionAck(json, senderTtid);     break;
                case MsgAnchorCollect: HandleAnchorCollect(json, senderTtid);  break;
                case MsgAnchorReport:  HandleAnchorReport(json, senderTtid);   break;
                case MsgDataSync:     HandleDataSync(json, senderTtid);       break;
                case MsgDataQuery:     HandleDataQuery(json, senderTtid);    break;
                // Types outside 120-125 are only logged.
                default:               SpryLogger.Warning(Tag, $"Unknown msgType={msgType}"); break;
            }
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"HandleMessage error (type={msgType}): {ex.Message}");
        }
    }

    // ── 内部消息处理器 ───────────────────────────────────────────────

    private void HandleSessionStart(string json, string senderTtid)
    {
        // Deserialize returns null on malformed JSON, and the message is then dropped without a
        // reply.
        var pay = Deserialize<CalibrationSessionStartPayload>(json);
        if (pay == null) return;

        lock (_sessionLock)
        {
            // While busy, the handler replies with a rejecting Ack carrying the reason and leaves
            // the current session untouched.
            if (_state != CalibrationState.Idle)
            {
                SendAck(senderTtid, pay.SessionId, false, "本机正在进行另一会话");
                return;
            }
            _activeSessionId  = pay.SessionId;
            _activePeerTtid   = senderTtid;
            _mode             = pay.Mode == "manual" ? CalibrationMode.Manual : CalibrationMode.Quick;
            // The same 2-9 clamp as the initiator's, so both sides expect the same count unless
            // the sender skipped its clamp.
            _totalAnchors     = Math.Clamp(pay.AnchorCount, 2, 9);
            _currentAnchorIdx = 0;
            _isInitiator      = false;
            _pendingAnchors.Clear();
        }

        // 解析并保存对端拓扑快照（后续坐标映射用）
        if (!string.IsNullOrEmpty(pay.SnapJson))
        {
            // Parsed outside the lock. A failed parse leaves the stored peer topology unchanged.
            var snap = TTScreenTopology.DeserializeSnapshot(pay.SnapJson);
            if (snap != null) TTScreenTopology.Instance.UpdatePeerTopology(senderTtid, snap);
        }

        // 发送 Ack（携带本机拓扑快照）
        SendAck(senderTtid, pay.SessionId, true, "");

        // The responder goes straight from Idle to AnchorCollection and never passes through
        // Connecting.
        SetState(CalibrationState.AnchorCollection, senderTtid, "等待主控发来锚点标记请求…");
    }

    private void HandleSessionAck(string json, string senderTtid)
    {
        // Acks for any other session id are ignored, so a stale reply cannot move the state.
        var pay = Deserialize<CalibrationSessionAckPayload>(json);
        if (pay == null || pay.SessionId != _activeSessionId) return;

        // A rejection sets Failed and clears only the session id. The state stays Failed until
        // CancelSession.
        if (!pay.Accepted)
        {
            SetState(CalibrationState.Failed, senderTtid, "对端拒绝校准：" + pay.Reason);
            lock (_sessionLock) { _activeSessionId = ""; }
            return;
        }

        // 处理对端拓扑快照
        if (!string.IsNullOrEmpty(pay.SnapJson))
        {
            var snap = TTScreenTopology.DeserializeSnapshot(pay.SnapJson);
            if (snap != null) TTScreenTopology.Instance.UpdatePeerTopology(senderTtid, snap);
            // Records the first peer screen's resolution. CalculateAndConfirm later stores it as
            // RemoteResSnapshot, which OnPeerTopologyChanged compares against.
            if (snap != null && snap.Screens.Count > 0 && snap.Screens[0] != null)
                _activePeerRes = $"{snap.Screens[0].PixelWidth}x{snap.Screens[0].PixelHeight}";
        }

        // Initiator moves from Connecting to AnchorCollection, then asks the local UI for anchor 0
        // at its default position.
        SetState(CalibrationState.AnchorCollection, senderTtid, "对端已就绪，请选择第一个锚点…");

        // 触发本机锚点收集 UI
        FireLocalAnchorRequested(0, _totalAnchors,
            GetDefaultAnchorPosition(0, _totalAnchors));
    }

    /// <summary>
    /// The responder's handler for the initiator's anchor step.
    /// </summary>
    private void HandleAnchorCollect(string json, string senderTtid)
    {
        var pay = Deserialize<CalibrationAnchorCollectPayload>(json);
        if (pay == null || pay.SessionId != _activeSessionId) return;

        lock (_sessionLock)
        {
            // Out-of-range indices are dropped. The payload's own TotalAnchors is used only for
            // display.
            if (pay.AnchorIndex < 0 || pay.AnchorIndex >= _totalAnchors) return;
            _currentAnchorIdx = pay.AnchorIndex;
        }

        // Raised outside the lock, so UI handlers do not run while the lock is held.
        FireRemoteMarkerRequested(
            pay.AnchorIndex, pay.TotalAnchors,
            pay.HighlightNormX, pay.HighlightNormY, pay.Label);
    }

    private void HandleAnchorReport(string json, string senderTtid)
    {
        // The initiator's handler for the responder's click report.
        var pay = Deserialize<CalibrationAnchorReportPayload>(json);
        if (pay == null || pay.SessionId != _activeSessionId) return;

        lock (_sessionLock)
        {
            // Reports with an index outside 0..total−1 are dropped.
            if (pay.AnchorIndex < 0 || pay.AnchorIndex >= _totalAnchors) return;

            // 记录对端点击的归一化坐标
            if (pay.AnchorIndex < _pendingAnchors.Count)
            {
                // A report whose index has no local anchor yet still advances the index below, but
                // it stores no remote coordinates.
                _pendingAnchors[pay.AnchorIndex].RemoteNormX = pay.ClickedNormX;
                _pendingAnchors[pay.AnchorIndex].RemoteNormY = pay.ClickedNormY;
                _pendingAnchors[pay.AnchorIndex].Confidence   = pay.Confidence;
            }

            // The index is derived from the report rather than incremented, so a repeated report
            // for the same index does not skip ahead.
            _currentAnchorIdx = pay.AnchorIndex + 1;

            // With a total of 2, report 0 gives index 1, which is below 2, so the next local
            // anchor is requested. Report 1 gives index 2, which starts CalculateAndConfirm on the
            // thread pool.
            if (_currentAnchorIdx < _totalAnchors)
            {
                // 继续下一组锚点
                var (nx, ny) = GetDefaultAnchorPosition(_currentAnchorIdx, _totalAnchors);
                // This event is raised while _sessionLock is held, so its handlers run under the
                // lock.
                FireLocalAnchorRequested(_currentAnchorIdx, _totalAnchors, (nx, ny));
            }
            else
            {
                // 所有锚点收集完毕，开始计算
                _ = Task.Run(() => CalculateAndConfirm(_activePeerTtid));
            }
        }
    }

    /// <summary>
    /// Receives a pair computed by the peer and stores its mirror under this device's view.
    /// </summary>
    private void HandleDataSync(string json, string senderTtid)
    {
        var pay = Deserialize<CalibrationDataSyncPayload>(json);
        // A missing or empty PairJson drops the message.
        if (pay == null || string.IsNullOrEmpty(pay.PairJson)) return;

        var pair = Deserialize<CalibrationPair>(pay.PairJson);
        if (pair == null) return;

        // 创建镜像对（坐标翻转，确保双端对称）
        var mirror = BuildMirrorPair(pair, senderTtid, GetLocalTtid?.Invoke() ?? "");
        // BuildMirrorPair returns null unless the pair's RemoteTtid equals the local id or the
        // sender. In that case nothing is stored, but the session may still be closed below.
        if (mirror != null)
        {
            // Not awaited. The pair is injected into the topology before the save completes.
            ScreenCalibrationStore.Instance.SavePairAsync(GetLocalTtid?.Invoke() ?? "", mirror);
            InjectToTopology(mirror);
            SpryLogger.Instance.Info(Tag,
                $"Received calibration from {SafeShort(senderTtid)}… " +
                $"quality={mirror.CalibrationQuality:P0}");
        }

        lock (_sessionLock)
        {
            // Only a responder still collecting anchors with this same sender is closed here. The
            // initiator closes its own session in CalculateAndConfirm.
            if (!_isInitiator && _state == CalibrationState.AnchorCollection && _activePeerTtid == senderTtid)
            {
                SetState(CalibrationState.Idle, senderTtid, "校准数据已同步");
                _activeSessionId = "";
                _activePeerTtid  = "";
                _pendingAnchors.Clear();
            }
        }
    }

    private void HandleDataQuery(string json, string senderTtid)
    {
        // 响应数据查询：如果有校准数据则发回
        var pair = ScreenCalibrationStore.Instance.GetPair(senderTtid);
        // Replies only with an active pair. Otherwise the requester gets no response at all.
        if (pair == null || !pair.IsActive) return;

        // The requester's HandleDataSync mirrors this pair into its own view.
        string pairJson = JsonSerializer.Serialize(pair, JsonOpts);
        Send(senderTtid, new CalibrationDataSyncPayload { PairJson = pairJson });
    }

    // ── 内部：校准计算与确认 ─────────────────────────────────────────

    private async Task CalculateAndConfirm(string remoteTtid)
    {
        // Runs on a thread pool thread after the last AnchorReport.
        List<CalibrationAnchor> anchors;
        CalibrationMode mode;

        lock (_sessionLock)
        {
            // A copy is taken so the computation below runs without holding the lock.
            anchors = _pendingAnchors.ToList();
            mode    = _mode;
            SetState(CalibrationState.Calculating, remoteTtid, "正在计算校准参数…");
        }

        // Step 1：计算仿射矩阵（锚点 ≥ 3）
        float[]? affine = anchors.Count >= 3
            ? CalibrationCoordMapper.FitAffineMatrix(anchors)
            : null;

        // Step 2：计算重投影误差 → 校准质量分
        float error   = CalibrationCoordMapper.ComputeReprojectionError(anchors, affine);
        // Quality falls linearly with error: an error of 0.03 gives 0.7, and any error of 0.1 or
        // more gives 0. The affine fit only runs with three or more anchors, otherwise null is
        // passed in.
        float quality = Math.Max(0f, 1f - error * 10f);

        // Step 3：计算边缘映射参数
        var localSnap = TTScreenTopology.Instance.GetLocalSnapshot();
        var peerSnap  = TTScreenTopology.Instance.GetLocalSnapshot();
        // These defaults are used when no edge pair matches the peer.
        float scaleRatio = 1.0f;
        float offset     = 0f;
        string localEdge  = "Right";
        string remoteEdge = "Left";

        // 从拓扑边缘对中查找该对端的边缘方向
        var edgePairs = TTScreenTopology.Instance.GetEdgePairs();
        // The first edge pair whose RemoteTtid matches supplies both edge names.
        foreach (var ep in edgePairs)
        {
            if (ep.RemoteTtid == remoteTtid)
            {
                localEdge  = ep.LocalEdge;
                remoteEdge = ep.RemoteEdge;
                break;
            }
        }

        // 从锚点簇估算偏移量（平均偏差）
        if (anchors.Count >= 2)
        {
            // The offset is the mean of RemoteNormY − LocalNormY over all anchors. For example,
            // 0.12−0.10 and 0.92−0.90 give 0.02.
            float sumOffset = 0f;
            foreach (var a in anchors)
                sumOffset += a.RemoteNormY - a.LocalNormY;
            offset = sumOffset / anchors.Count;
        }

        // 从锚点纵向跨度估算比例（需本机屏幕有 PhysHeightMm 信息）
        if (localSnap != null && localSnap.Screens.Count > 0)
        {
            // Only the first local screen is checked, and the scale estimate requires a positive
            // PhysHeightMm.
            var localScreen = localSnap.Screens[0];
            if (localScreen != null && localScreen.PhysHeightMm > 0 && anchors.Count >= 2)
            {
                // Only the first and last anchors are used. Local 0.10→0.90 and remote 0.12→0.92
                // give 0.8 / 0.8 = 1.0. A remote span of 0.01 or less keeps 1.0, and the result is
                // clamped to 0.3–3.0.
                float localRange  = Math.Abs(anchors[^1].LocalNormY - anchors[0].LocalNormY);
                float remoteRange = Math.Abs(anchors[^1].RemoteNormY - anchors[0].RemoteNormY);
                if (remoteRange > 0.01f)
                {
                    scaleRatio = localRange / remoteRange;
                    scaleRatio = Math.Clamp(scaleRatio, 0.3f, 3.0f);
                }
            }
        }

        // 对端分辨率快照（用于分辨率变化检测）
        string remoteResSnap = "";
        foreach (var ep in TTScreenTopology.Instance.GetEdgePairs())
        {
            if (ep.RemoteTtid == remoteTtid)
            {
                // Records the peer resolution reported with the session Ack when an edge pair
                // exists for this peer and an empty string otherwise. An empty value disables the
                // resolution check in OnPeerTopologyChanged.
                remoteResSnap = _activePeerRes;
                break;
            }
        }

        // The alias is the first 8 characters of the id, and both screen indices are fixed at 0.
        // IsActive uses the same quality > 0.5 threshold as the completion event, and CalibratedAt
        // is UTC Unix milliseconds.
        var pair = new CalibrationPair
        {
            RemoteTtid      = remoteTtid,
            RemoteAlias     = remoteTtid.Length >= 8 ? remoteTtid[..8] : remoteTtid,
            LocalScreenIndex  = 0,
            RemoteScreenIndex = 0,
            LocalEdge       = localEdge,
            RemoteEdge      = remoteEdge,
            OffsetNorm      = offset,
            ScaleRatio      = scaleRatio,
            AffineMatrix    = affine,
            AnchorPoints    = anchors,
            CalibrationQuality = quality,
            CalibrationMethod = mode == CalibrationMode.Manual ? "manual" : "quick",
            IsActive        = quality > 0.5f,
            CalibratedAt    = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            RemoteResSnapshot = remoteResSnap,
        };

        // 持久化
        string localTtid = GetLocalTtid?.Invoke() ?? "";
        // The save is awaited before injection and sync, so the pair is already stored when the
        // peer receives DataSync.
        await ScreenCalibrationStore.Instance.SavePairAsync(localTtid, pair).ConfigureAwait(false);

        // 注入拓扑（影响后续所有坐标映射）
        InjectToTopology(pair);

        // 发送数据同步给对端（对端生成镜像对）
        string pairJson = JsonSerializer.Serialize(pair, JsonOpts);
        // The peer's HandleDataSync builds its mirrored pair from this JSON.
        Send(remoteTtid, new CalibrationDataSyncPayload { PairJson = pairJson });

        SetState(CalibrationState.Confirmed, remoteTtid,
            $"校准完成！精度 {quality:P0}，误差 {error:P1}");

        // Success uses the same > 0.5 threshold as IsActive.
        FireCalibrationCompleted(remoteTtid, quality,
            mode == CalibrationMode.Manual ? "manual" : "quick",
            quality > 0.5f);

        lock (_sessionLock)
        {
            _activeSessionId = "";
            _activePeerTtid  = "";
            // Assigned directly instead of through SetState, so subscribers get no Confirmed→Idle
            // event. The last StateChanged they see is Confirmed.
            _state = CalibrationState.Idle;
            _pendingAnchors.Clear();
        }

        SpryLogger.Instance.Info(Tag,
            $"Calibration done: peer={SafeShort(remoteTtid)}… " +
            $"quality={quality:P0} error={error:P1} " +
            $"anchors={anchors.Count} affine={(affine!=null)}");
    }

    // ── 内部工具 ─────────────────────────────────────────────────────

    /// <summary>
    /// 根据锚点序号返回默认的归一化屏幕位置（用于引导用户点击）。
    /// 2 点：右上(1,0)和右下(1,1)；4 点：右边靠上/靠下及顶边、底边中点；其余沿右边缘均匀分布。
    /// </summary>
    private static (float nx, float ny) GetDefaultAnchorPosition(int idx, int total)
    {
        // Counts of 2 and 4 have fixed positions. Other counts spread anchors down the right edge
        // at idx / (total − 1): index 2 of 5 gives (1.0, 0.5), and index 1 of 3 gives (1.0, 0.5).
        // Math.Max keeps the divisor at least 1.
        switch (idx)
        {
            case 0 when total == 2: return (1.0f, 0.0f);  // 右上角
            case 1 when total == 2: return (1.0f, 1.0f);  // 右下角
            case 0 when total == 4: return (0.95f, 0.05f); // 右边-靠上
            case 1 when total == 4: return (0.95f, 0.95f); // 右边-靠下
            case 2 when total == 4: return (0.5f,  0.05f); // 顶边中点
            case 3 when total == 4: return (0.5f,  0.95f); // 底边中点
            // Also covers indices beyond the fixed cases for totals 2 and 4. For example, index 2
            // of 2 gives (1.0, 2.0).
            default: return (1.0f, (float)idx / Math.Max(1, total - 1));
        }
    }

    /// <summary>
    /// 将对端发来的校准对镜像到本机视角（坐标和边缘翻转）。
    /// </summary>
    private static CalibrationPair? BuildMirrorPair(
        CalibrationPair remote, string senderTtid, string localTtid)
    {
        // 验证本机确实是被标记方
        if (remote.RemoteTtid != localTtid && remote.RemoteTtid != senderTtid)
            return null;

        // 翻转边缘方向
        static string FlipEdge(string e) => e switch
        {
            "Right"  => "Left",
            "Left"   => "Right",
            "Top"    => "Bottom",
            "Bottom" => "Top",
            _        => e,
        };

        // 镜像锚点（交换 Local/Remote）
        var mirroredAnchors = remote.AnchorPoints.Select(a => new CalibrationAnchor
        {
            LocalNormX  = a.RemoteNormX,
            LocalNormY  = a.RemoteNormY,
            RemoteNormX = a.LocalNormX,
            RemoteNormY = a.LocalNormY,
            AnchorRole  = a.AnchorRole,
            Confidence  = a.Confidence,
        }).ToList();

        // Returns null unless the pair names this device or the sender as its remote. Otherwise it
        // swaps local and remote anchor coordinates and screen indices, flips both edges, negates
        // the offset and inverts the scale. For example, scale 2 with offset 0.02 becomes 0.5 with
        // −0.02, and a non-positive scale becomes 1. The affine matrix is dropped.
        return new CalibrationPair
        {
            RemoteTtid        = senderTtid,          // 发送方即本机视角的对端
            RemoteAlias       = remote.RemoteAlias,
            LocalScreenIndex  = remote.RemoteScreenIndex,      // 互换
            RemoteScreenIndex = remote.LocalScreenIndex,       // 互换
            LocalEdge         = FlipEdge(remote.LocalEdge),
            RemoteEdge        = FlipEdge(remote.RemoteEdge),
            OffsetNorm        = -remote.OffsetNorm,            // 取反
            ScaleRatio        = remote.ScaleRatio > 0 ? 1f / remote.ScaleRatio : 1f,
            AffineMatrix      = null,                          // 镜像无法直接取反仿射矩阵，置空
            AnchorPoints      = mirroredAnchors,
            CalibrationQuality = remote.CalibrationQuality,
            CalibrationMethod  = remote.CalibrationMethod,
            IsActive          = remote.IsActive,
            CalibratedAt      = remote.CalibratedAt,
        };
    }

    /// <summary>将校准对注入 TTScreenTopology（通过 Override 机制，不修改物理感知拓扑）。</summary>
    private void InjectToTopology(CalibrationPair pair)
    {
        // Keyed by the pair's RemoteTtid, so it replaces any earlier override for that peer.
        TTScreenTopology.Instance.SetCalibrationOverride(pair.RemoteTtid, pair);
    }

    private void SendAck(string targetTtid, string sessionId, bool accepted, string reason)
    {
        // The local snapshot is attached even to a rejecting Ack.
        string snapJson = TTScreenTopology.Instance.SerializeSnapshot();
        Send(targetTtid, new CalibrationSessionAckPayload
        {
            SessionId = sessionId,
            Accepted  = accepted,
            SnapJson  = snapJson,
            Reason    = reason,
        });
    }

    private void SendDataQuery(string remoteTtid)
    {
        // The peer answers through HandleDataQuery only if it holds an active pair for the
        // requester.
        Send(remoteTtid, new CalibrationDataQueryPayload
        {
            RequesterTtid = GetLocalTtid?.Invoke() ?? "",
        });
    }

    private void Send<T>(string ttid, T payload)
    {
        // Without a hook, messages are dropped silently.
        if (SendToTtid == null) return;
        try
        {
            // Serialized with JsonOpts, so null properties are omitted from the output.
            string json = JsonSerializer.Serialize(payload, JsonOpts);
            SendToTtid(ttid, json);
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, "Send error: " + ex.Message);
        }
    }

    private void SetState(CalibrationState newState, string remoteTtid, string msg)
    {
        CalibrationState oldState;
        // The old state is read and the new one written under a single lock. The event fires only
        // on an actual change and is raised after that lock is released, unless the caller still
        // holds it.
        lock (_sessionLock) { oldState = _state; _state = newState; }
        if (oldState == newState) return;
        SpryLogger.Instance.Info(Tag, $"State: {oldState} → {newState} ({msg})");
        StateChanged?.Invoke(this, new CalibrationStateChangedEventArgs
        {
            OldState = oldState, NewState = newState,
            RemoteTtid = remoteTtid, Message = msg,
        });
    }

    private void FireLocalAnchorRequested(int idx, int total, (float nx, float ny) hint)
    {
        // Hint coordinates come from GetDefaultAnchorPosition. The index shown is 1-based.
        LocalAnchorRequested?.Invoke(this, new AnchorCollectRequestEventArgs
        {
            AnchorIndex    = idx,
            TotalAnchors   = total,
            HighlightNormX = hint.nx,
            HighlightNormY = hint.ny,
            Label          = $"请在本机选择锚点 {idx + 1}/{total}（建议位置已标注）",
        });
    }

    /// <summary>
    /// The label is passed through from the initiator's AnchorCollect payload.
    /// </summary>
    private void FireRemoteMarkerRequested(int idx, int total, float nx, float ny, string label)
    {
        RemoteMarkerRequested?.Invoke(this, new AnchorCollectRequestEventArgs
        {
            AnchorIndex    = idx,
            TotalAnchors   = total,
            HighlightNormX = nx,
            HighlightNormY = ny,
            Label          = label,
        });
    }

    /// <summary>
    /// Raised once per calculation from CalculateAndConfirm, after the Confirmed state change.
    /// </summary>
    private void FireCalibrationCompleted(string remoteTtid, float quality, string method, bool success)
    {
        CalibrationCompleted?.Invoke(this, new CalibrationCompletedEventArgs
        {
            RemoteTtid = remoteTtid,
            Quality    = quality,
            Method     = method,
            Success    = success,
        });
    }

    // ── JSON 选项 ─────────────────────────────────
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Any parse exception yields null, and every caller treats null as a message to drop.
    /// </summary>
    private static T? Deserialize<T>(string json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json, JsonOpts); }
        catch { return null; }
    }

    /// <summary>
    /// Returns the first 8 characters for logs. A shorter string is returned whole.
    /// </summary>
    private static string SafeShort(string s)
        => s.Length >= 8 ? s[..8] : s;

    // ── IDisposable ─────────────────────────────────────────────────
    public void Dispose() { /* 无需释放的资源 */ }
}
