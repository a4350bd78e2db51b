/*
 * Keeps a pool of sessions for remote instances that connect back to this side in branch-reverse
 * mode, and turns their JSON messages into events on the shared EventBus. A session is first
 * registered from config with no connection. A hello message then attaches the incoming
 * connection, later messages are dispatched by type, and a close marks the session disconnected.
 * Snapshots parsed from hello and status messages are stored on the session and read back by the
 * query methods. Outbound commands use the session's live connection; only attaching a connection
 * is serialized by the semaphore, and the other paths rely on the concurrent dictionary.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.Json;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;

namespace BRINOTRO.TrayTool.SpryClaw.MultiOc;

// ==============================================================================
// OcBranchManager — 分支反连模式的主控侧管理器
//
// 职责: 维护"OC主动反连 → Forge"的会话池；每个入站连接对应一个 BranchSession；
// 本类负责解析、聚合、推送 SpryEvent，并对外提供编排命令。
//
// 关键特性:
//  1. 事件驱动: 状态/告警/日志 → EventBus(BranchConnectionChangedEvent/
//     BranchSnapshotReceivedEvent/BranchAlertEvent/BranchLogLineEvent/
//     BranchCommandResponseEvent).
//  2. 会话生命周期: 注册(不连接) → hello 到达建立连接 → status 推送 →
//     连接关闭标记断开.
//  3. 线程安全: 并发字典 + SemaphoreSlim 串行化连接建立.
// ==============================================================================

/// <summary>收到 OC 日志行/段 SpryEvent</summary>
public sealed record BranchLogLineEvent(
    string InstanceId,
    List<string> Lines,
    string LogType) : SpryEvent;

/// <summary>分支实例上报的高危/错误告警 SpryEvent</summary>
public sealed record BranchAlertEvent(
    string InstanceId,
    BranchAlert Alert) : SpryEvent;

/// <summary>
/// OcBranchManager — 多实例 BranchReverse 连接会话池的主控侧管理器。
/// </summary>
public sealed class OcBranchManager
{
    /// <summary>
    /// Created on first access to Instance; with the private constructor below, this is the only
    /// way to get a manager.
    /// </summary>
    private static OcBranchManager? _instance;
    public static OcBranchManager Instance => _instance ??= new OcBranchManager();

    /// <summary>
    /// Null when there is no current WPF application or when it is not a BRINOTROTrayApp, because
    /// of the `as` cast.
    /// </summary>
    private BRINOTRO.TrayTool.App.BRINOTROTrayApp? App =>
        System.Windows.Application.Current as BRINOTRO.TrayTool.App.BRINOTROTrayApp;

    /// <summary>
    /// Keyed by instance id. An entry exists only after RegisterInstanceAsync, so a hello for any
    /// other id is closed and its messages are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, BranchSession> _sessions = new();
    /// <summary>
    /// Held only while a hello installs a connection, so two hellos for the same instance cannot
    /// both swap in a connection at once.
    /// </summary>
    private readonly SemaphoreSlim _opLock = new(1, 1);

    private OcBranchManager() { }

    /// <summary>从 instance 配置创建会话(尚未连接)</summary>
    public Task RegisterInstanceAsync(OcInstanceConfig cfg)
    {
        // Configs in any other mode are rejected before the pool is touched.
        if (!cfg.IsBranchReverse)
            throw new InvalidOperationException(
                $"OcBranchManager 只接受 BranchReverse 模式的实例，当前: {cfg.ConnectionMode}");

        // Registering an id that is already present keeps the existing session object, with its
        // connection, status and snapshot, and copies only the label from the new config.
        _sessions.AddOrUpdate(
            cfg.InstanceId,
            _ => new BranchSession(cfg.InstanceId, cfg),
            (_, existing) => { existing.Label = cfg.Label; return existing; });

        // Nothing is awaited here, so the call completes synchronously.
        return Task.CompletedTask;
    }

    /// <summary>注销会话(连接断开 + 清理)</summary>
    public async Task UnregisterInstanceAsync(string instanceId)
    {
        // The session is removed first, so a later hello for this id is closed as unknown and its
        // messages are dropped.
        if (_sessions.TryRemove(instanceId, out var session))
        {
            if (session.Connection?.IsOpen == true)
                await session.Connection.CloseAsync("instance_removed");
        }
    }

    // ==========================================================================
    // 连接钩子
    // ==========================================================================

    /// <summary>
    /// 当 OC 主动连到 Forge 时由通道适配层调用。
    /// helloData 来自 hello 消息(含 instance_id/label/service_version/snapshot)。
    /// </summary>
    public async Task OnConnectionArrivedAsync(
        IBranchConnection conn, JsonObject helloData, CancellationToken ct = default)
    {
        // A missing field becomes an empty string. A field that is present but not a string makes
        // GetValue throw.
        string instanceId = helloData["instance_id"]?.GetValue<string>() ?? string.Empty;
        string label = helloData["label"]?.GetValue<string>() ?? string.Empty;
        string svcVersion = helloData["service_version"]?.GetValue<string>() ?? string.Empty;

        if (string.IsNullOrEmpty(instanceId))
        {
            await conn.CloseAsync("missing_instance_id");
            return;
        }

        // Only instances registered beforehand are accepted. The close reason carries the id, e.g.
        // "unknown_instance:abc".
        if (!_sessions.TryGetValue(instanceId, out var session))
        {
            await conn.CloseAsync("unknown_instance:" + instanceId);
            return;
        }

        // The lookup above runs without the lock. If cancellation fires while waiting, the wait
        // throws before the session is changed.
        await _opLock.WaitAsync(ct);
        try
        {
            // Captured before the overwrite so the event reports the transition. A reconnect while
            // already connected reports Connected → Connected.
            var oldStatus = session.Status;

            // An older connection that is still open is closed first, so a session holds at most
            // one live connection.
            if (session.Connection?.IsOpen == true)
                await session.Connection.CloseAsync("replaced_by_new");

            session.Connection = conn;
            session.Status = BranchConnectionStatus.Connected;
            session.ConnectedAt = DateTime.UtcNow;
            session.LastMessageAt = DateTime.UtcNow;
            session.RemoteAddress = conn.RemoteAddress;
            session.ServiceVersion = svcVersion;
            // An empty label in the hello keeps the label from registration.
            if (!string.IsNullOrEmpty(label)) session.Label = label;

            // The snapshot is optional in a hello; without one, the previous snapshot is kept.
            var snap = helloData["snapshot"] as JsonObject;
            if (snap is not null)
                session.LatestSnapshot = ParseSnapshot(instanceId, snap);

            // Published while the lock is still held, so subscribers see the session already
            // updated.
            PublishStatusChanged(session, oldStatus, BranchConnectionStatus.Connected, "hello_received");
        }
        finally { _opLock.Release(); }
    }

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>收到入站消息 → 按类型分发</summary>
    public async Task OnMessageReceivedAsync(
        string instanceId, string msgType, JsonObject data, CancellationToken ct = default)
    {
        // Messages for ids that are not registered are dropped. For registered ids, the timestamp
        // and counter are updated even when the type is not handled below.
        if (!_sessions.TryGetValue(instanceId, out var session)) return;

        session.LastMessageAt = DateTime.UtcNow;
        session.TotalMessages++;

        // Unrecognised message types are counted but otherwise ignored.
        switch (msgType)
        {
            case "branch.status":
                await HandleStatus(session, data);
                break;

            case "branch.event":
                await HandleEvent(session, data);
                break;

            case "branch.log":
            {
                // A missing lines field yields an empty list. Null entries become "" so the count
                // is kept, e.g. ["a", null] → ["a", ""].
                var lines = data["lines"]?.AsArray()
                    ?.Select(n => n?.GetValue<string>() ?? "")
                    .ToList() ?? new List<string>();

                // The log type defaults to "stream" when absent.
                EventBus.Instance.Publish(new BranchLogLineEvent(
                    instanceId,
                    lines,
                    data["type"]?.GetValue<string>() ?? "stream"));
                break;
            }

            case "branch.response":
            {
                // The data node is re-serialized to JSON text, e.g. {"x":1} becomes the string
                // {"x":1}. A missing ok field counts as false.
                EventBus.Instance.Publish(new BranchCommandResponseEvent(
                    instanceId,
                    data["cmd_id"]?.GetValue<string>() ?? string.Empty,
                    data["command"]?.GetValue<string>() ?? string.Empty,
                    data["ok"]?.GetValue<bool>() ?? false,
                    data["data"]?.ToJsonString() ?? string.Empty,
                    data["error"]?.GetValue<string>() ?? string.Empty));
                break;
            }
        }
    }

    /// <summary>连接断开 → 标记 Disconnected, 发布状态事件</summary>
    public Task OnConnectionClosedAsync(
        string instanceId, string reason = "", CancellationToken ct = default)
    {
        // Unknown ids produce no event.
        if (!_sessions.TryGetValue(instanceId, out var session)) return Task.CompletedTask;

        var oldStatus = session.Status;
        // Disconnected is set whatever the previous status was. Clearing Connection makes
        // SendCommandAsync return null afterwards, and the reason is stored as LastError even when
        // it is empty.
        session.Status = BranchConnectionStatus.Disconnected;
        session.Connection = null;
        session.LastError = reason;

        PublishStatusChanged(session, oldStatus, BranchConnectionStatus.Disconnected, reason);
        return Task.CompletedTask;
    }

    // ==========================================================================
    // 下行命令 (Forge → OC)
    // ==========================================================================

    /// <summary>发送命令到指定实例; 返回 cmd_id (实例不存在/未连接返回 null)</summary>
    public async Task<string?> SendCommandAsync(
        string instanceId, string command, object? cmdParams = null, CancellationToken ct = default)
    {
        // A null result means nothing was sent: the id is unknown, or there is no open connection.
        if (!_sessions.TryGetValue(instanceId, out var session)) return null;
        if (session.Connection is null || !session.Connection.IsOpen) return null;

        // The "N" format gives 32 hex digits with no dashes, and only the first 8 are kept, e.g.
        // "3f2a9c1b".
        string cmdId = Guid.NewGuid().ToString("N")[..8];
        // Params default to an empty object, so the payload always carries a params entry.
        await session.Connection.SendAsync("branch.command", new
        {
            cmd_id = cmdId,
            command,
            @params = cmdParams ?? new { }
        }, ct);
        return cmdId;
    }

    // ==========================================================================
    // 查询接口
    // ==========================================================================

    public BranchSession? GetSession(string instanceId)
        => _sessions.TryGetValue(instanceId, out var s) ? s : null;

    /// <summary>
    /// Returns a copy ordered by the config sort order, then by label.
    /// </summary>
    public IReadOnlyList<BranchSession> GetAllSessions()
        => _sessions.Values.OrderBy(s => s.Config.SortOrder).ThenBy(s => s.Label).ToList();

    /// <summary>
    /// Sessions that have not yet received a snapshot are left out.
    /// </summary>
    public IReadOnlyList<BranchSnapshot> GetAllSnapshots()
        => _sessions.Values.Where(s => s.LatestSnapshot is not null).Select(s => s.LatestSnapshot!).ToList();

    /// <summary>
    /// The alerts figure counts sessions with at least one alert, not alerts in total. Sessions
    /// with 2, 0 and 5 alerts give 2.
    /// </summary>
    public (int total, int connected, int alerts) GetSummary()
    {
        var all = _sessions.Values.ToList();
        int tc = all.Count(s => s.Status == BranchConnectionStatus.Connected);
        int ta = all.Count(s => (s.LatestSnapshot?.Alerts.Count ?? 0) > 0);
        return (all.Count, tc, ta);
    }

    // ==========================================================================
    // 私有辅助
    // ==========================================================================

    private async Task HandleStatus(BranchSession session, JsonObject data)
    {
        // A status message without a snapshot object changes nothing and publishes nothing.
        var snapJson = data["snapshot"] as JsonObject;
        if (snapJson is not null)
        {
            session.LatestSnapshot = ParseSnapshot(session.InstanceId, snapJson);

            EventBus.Instance.Publish(new BranchSnapshotReceivedEvent(
                session.InstanceId,
                session.LatestSnapshot));

            // Only the exact, case-sensitive levels ERROR and CRITICAL get their own event; other
            // levels stay only in the snapshot. Each status push publishes them again, so an
            // ongoing alert repeats.
            foreach (var alert in session.LatestSnapshot.Alerts
                .Where(a => a.Level is "ERROR" or "CRITICAL"))
            {
                EventBus.Instance.Publish(new BranchAlertEvent(session.InstanceId, alert));
            }
        }

        // There is no awaited work; this only keeps the async signature.
        await Task.CompletedTask;
    }

    private async Task HandleEvent(BranchSession session, JsonObject data)
    {
        string evtType = data["event_type"]?.GetValue<string>() ?? string.Empty;

        switch (evtType)
        {
            // The guard means nothing happens before a first snapshot exists. The contents of
            // changes are not applied; the stored snapshot is republished as it is.
            case "status_changed" when session.LatestSnapshot is not null:
                if (data["changes"] is JsonObject)
                    EventBus.Instance.Publish(new BranchSnapshotReceivedEvent(
                        session.InstanceId,
                        session.LatestSnapshot));
                break;

            case "alert":
                // An alert event publishes at any level, including INFO, and is not added to
                // LatestSnapshot.
                if (data["alert"] is JsonObject alertObj)
                {
                    var alert = new BranchAlert
                    {
                        Key        = alertObj["key"]?.GetValue<string>() ?? string.Empty,
                        Level      = alertObj["level"]?.GetValue<string>() ?? "INFO",
                        Message    = alertObj["message"]?.GetValue<string>() ?? string.Empty,
                        Suggestion = alertObj["suggestion"]?.GetValue<string>() ?? string.Empty,
                    };
                    EventBus.Instance.Publish(new BranchAlertEvent(session.InstanceId, alert));
                }
                break;
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Builds a fresh snapshot each call, with a default for every missing field. Latency and the
    /// channel and agent counts default to -1, which keeps a missing value apart from a reported
    /// zero.
    /// </summary>
    private static BranchSnapshot ParseSnapshot(string instanceId, JsonObject n)
    {
        var alerts = new List<BranchAlert>();
        if (n["alerts"] is JsonArray arr)
        {
            foreach (var item in arr)
            {
                // Array entries that are not objects are skipped.
                if (item is not JsonObject obj) continue;
                alerts.Add(new BranchAlert
                {
                    Key        = obj["key"]?.GetValue<string>() ?? string.Empty,
                    Level      = obj["level"]?.GetValue<string>() ?? "INFO",
                    Message    = obj["message"]?.GetValue<string>() ?? string.Empty,
                    Suggestion = obj["suggestion"]?.GetValue<string>() ?? string.Empty,
                });
            }
        }

        // Trend stays null when the message has none.
        BranchTrend? trend = null;
        if (n["trend"] is JsonObject trendObj)
        {
            trend = new BranchTrend
            {
                Count     = trendObj["count"]?.GetValue<int>() ?? 0,
                AvgScore  = trendObj["avg_score"]?.GetValue<double>() ?? 0,
                MinScore  = trendObj["min_score"]?.GetValue<int>() ?? 0,
                MaxScore  = trendObj["max_score"]?.GetValue<int>() ?? 0,
                RecentAvg = trendObj["recent_avg"]?.GetValue<double>() ?? 0,
                RecentMin = trendObj["recent_min"]?.GetValue<int>() ?? 0,
            };
        }

        // ReceivedAt is the local receipt time in UTC. ProbedAt keeps the sender's string
        // unparsed.
        return new BranchSnapshot
        {
            InstanceId  = instanceId,
            SnapshotId  = n["snapshot_id"]?.GetValue<string>() ?? string.Empty,
            ProbedAt    = n["probed_at"]?.GetValue<string>() ?? string.Empty,
            OcState     = n["oc_state"]?.GetValue<string>() ?? "Unknown",
            HealthScore = n["health_score"]?.GetValue<int>() ?? 0,
            HealthLabel = n["health_label"]?.GetValue<string>() ?? "Unknown",
            WsConnected = n["ws_connected"]?.GetValue<bool>() ?? false,
            WsLatencyMs = n["ws_latency_ms"]?.GetValue<double>() ?? -1,
            AuthOk      = n["auth_ok"]?.GetValue<bool>() ?? false,
            ChannelCount = n["channel_count"]?.GetValue<int>() ?? -1,
            AgentCount  = n["agent_count"]?.GetValue<int>() ?? -1,
            OcVersion   = n["oc_version"]?.GetValue<string>() ?? string.Empty,
            LocalIp     = n["local_ip"]?.GetValue<string>() ?? string.Empty,
            PublicIp    = n["public_ip"]?.GetValue<string>() ?? string.Empty,
            Hostname    = n["hostname"]?.GetValue<string>() ?? string.Empty,
            Alerts      = alerts,
            Trend       = trend,
            ReceivedAt  = DateTime.UtcNow,
        };
    }

    /// <summary>发布 BranchConnectionChangedEvent</summary>
    private void PublishStatusChanged(
        BranchSession session,
        BranchConnectionStatus oldStatus,
        BranchConnectionStatus newStatus,
        string reason)
    {
        // Carries the session's current label, which a hello may just have changed.
        EventBus.Instance.Publish(new BranchConnectionChangedEvent(
            session.InstanceId, oldStatus, newStatus,
            session.Label, reason));
    }
}
