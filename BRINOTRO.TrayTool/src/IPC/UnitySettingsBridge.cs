/*
 * Bridges tray settings to Unity over the shared IPC client. Outbound pushes and requests go
 * through SendOrEnqueue, which sends at once when connected and otherwise serialises the message
 * into a FIFO queue. When the client reports Connected, the queue is flushed first; then current
 * user settings and gateway config are pushed, and a settings snapshot and gateway status are
 * requested. Inbound messages are routed by type string to handlers that parse the payload, update
 * cached state (ack flag, last gateway status, stored settings) and raise typed events. A snapshot
 * replaces local settings only if its timestamp is later than the last push.
 */
using System.Text.Json;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Core;

namespace BRINOTRO.TrayTool.IPC;

/// <summary>
/// TT↔Unity 设置通信桥接层（单例）。
///
/// 职责：
///   • 将 TT 托盘内设置变更通过 IPC Push 给 Unity（settings_push）
///   • 接收 Unity 回传的 settings_snapshot / gateway_status / skin_error 事件
///   • 对外暴露强类型事件，供设置页订阅刷新
///
/// 使用方式：
///   UnitySettingsBridge.Instance.PushUserSettings("tray");
/// </summary>
public sealed class UnitySettingsBridge : IDisposable
{
    /// <summary>
    /// Lazy in its default thread-safety mode builds the instance once even if several threads read
    /// Instance at the same moment. Because construction subscribes to the IPC client, no messages
    /// are handled before Instance is first touched.
    /// </summary>
    private static readonly Lazy<UnitySettingsBridge> _lazy =
        new(() => new UnitySettingsBridge());

    public static UnitySettingsBridge Instance => _lazy.Value;

    // ── 预连接发送队列 ──────────────────────────────
    // 托盘启动时 IPC 尚未连接，Send 会被静默丢弃。
    // 用这个队列暂存消息，OnIpcStateChanged(Connected) 时补发。
    private readonly System.Collections.Concurrent.ConcurrentQueue<PendingItem> _pendingQueue = new();
    /// <summary>
    /// PayloadJson holds text that is already serialised, so a queued message is fixed at enqueue
    /// time. Parameterless requests store "{}".
    /// </summary>
    private readonly record struct PendingItem(string Type, string PayloadJson);

    // ── 对外事件 ───────────────────────────────────

    /// <summary>设置推送已被 Unity 确认（ok=true）</summary>
    public event EventHandler<SettingsAckPayload>? SettingsAcknowledged;

    /// <summary>收到 Unity 实际已采纳的设置快照（初始化 / 打开设置页时同步）</summary>
    public event EventHandler<UnityUserSettings>? SettingsSnapshotReceived;

    /// <summary>网关状态更新（Unity 侧主动推送）</summary>
    public event EventHandler<GatewayStatusPayload>? GatewayStatusChanged;

    /// <summary>分辨率切换确认</summary>
    public event EventHandler<ResolutionAckPayload>? ResolutionAcknowledged;

    /// <summary>皮肤加载错误</summary>
    public event EventHandler<SkinErrorPayload>? SkinErrorOccurred;

    /// <summary>角色点击事件</summary>
    public event EventHandler<CharacterClickPayload>? CharacterClicked;

    /// <summary>角色好感度更新事件</summary>
    public event EventHandler<AffectionUpdatePayload>? AffectionUpdated;

    // ── 状态 ────────────────────────────────────────

    /// <summary>
    /// 最新一次 Unity 推送的网关状态（null = 未收到）。
    /// 线程安全：仅在 IPC 回调线程写，UI 线程读，允许短暂不一致。
    /// </summary>
    public GatewayStatusPayload? LastGatewayStatus { get; private set; }

    /// <summary>最近一次 settings_push 的时间戳（TT 侧）</summary>
    public DateTime? LastPushTime { get; private set; }

    /// <summary>最近一次 settings_push 是否已被 Unity 确认</summary>
    public bool IsAcknowledged { get; private set; }

    // ── 构造 ────────────────────────────────────────

    private UnitySettingsBridge()
    {
        // These two handlers are the only subscriptions; Dispose removes exactly these and nothing
        // else.
        IpcClient.Instance.MessageReceived += OnIpcMessage;
        IpcClient.Instance.StateChanged    += OnIpcStateChanged;
    }

    // ── 发送方法 ────────────────────────────────────

    /// <summary>
    /// 将托盘当前完整设置推送至 Unity。
    /// 典型调用：设置页"应用"按钮 / OK 之后。
    /// </summary>
    public void PushUserSettings(string source = "tray")
    {
        // Reads the current configuration on each call, so every push carries the whole settings
        // object rather than a diff.
        var settings = ConfigurationManager.Instance.Current.UnityUserSettings;
        var payload  = BuildSettingsPushPayload(settings, source);

        // Clearing the flag before sending means IsAcknowledged reflects only this push;
        // HandleSettingsAck later sets it from the reply's Ok. LastPushTime is also the cut-off
        // that HandleSettingsSnapshot compares snapshot timestamps against.
        IsAcknowledged = false;
        LastPushTime   = DateTime.UtcNow;

        SendOrEnqueue("settings_push", payload);

        Utils.Logger.Debug(
            $"[Bridge] ↑ settings_push  source={source}  ts={payload.Ts}",
            nameof(PushUserSettings));
    }

    /// <summary>
    /// 将 TT 侧 GatewaySection 的 LLM 后端配置推送给 Unity。
    /// Unity 收到后立即重建 LLM 客户端（热切换）。
    /// </summary>
    public void PushGatewayConfig()
    {
        var gw = ConfigurationManager.Instance.Current.Gateway;
        // Field-for-field copy of the gateway section. A new gateway setting must be added here
        // too, or Unity never receives it.
        var payload = new GatewayConfigPayload
        {
            PrimaryBackend    = gw.PrimaryBackend,
            PrimaryBaseUrl    = gw.PrimaryBaseUrl,
            PrimaryModel      = gw.PrimaryModel,
            ApiKey            = gw.ApiKey,
            EnableFallback    = gw.EnableFallback,
            FallbackBackend   = gw.FallbackBackend,
            FallbackBaseUrl   = gw.FallbackBaseUrl,
            FallbackModel     = gw.FallbackModel,
            Temperature       = gw.Temperature,
            MaxTokens         = gw.MaxTokens,
            TopP              = gw.TopP,
            MaxContextTurns   = gw.MaxContextTurns,
            SystemPrompt      = gw.SystemPrompt,
            RequestTimeoutSec = gw.RequestTimeoutSec,
            EnableKeepAlive   = gw.EnableKeepAlive,
        };

        SendOrEnqueue("gateway_config_push", payload);
        Utils.Logger.Info($"[Bridge] ↑ gateway_config_push  backend={gw.PrimaryBackend}  model={gw.PrimaryModel}", nameof(PushGatewayConfig));
    }

    /// <summary>切换 Unity 窗口分辨率</summary>
    public void PushResolutionPreset(ResolutionPresetEntry preset)
    {
        // Only these four preset fields travel. Unity's reply arrives as resolution_ack and is
        // surfaced through ResolutionAcknowledged.
        var payload = new ResolutionApplyPayload
        {
            PresetIndex = preset.Index,
            Label       = preset.Label,
            Width       = preset.Width,
            Height      = preset.Height,
        };
        SendOrEnqueue("resolution_apply", payload);
        Utils.Logger.Info($"[Bridge] ↑ resolution_apply  idx={preset.Index}  {preset.Width}×{preset.Height}", nameof(PushResolutionPreset));
    }

    /// <summary>请求 Unity 回传当前设置快照（打开设置页时调用）</summary>
    public void RequestSnapshot()
    {
        SendOrEnqueue("settings_request");
        Utils.Logger.Debug($"[Bridge] ↑ settings_request", nameof(RequestSnapshot));
    }

    /// <summary>请求 Unity 回传最新网关状态（打开监控页时调用）</summary>
    public void RequestGatewayStatus()
    {
        SendOrEnqueue("gateway_status_request");
        Utils.Logger.Debug($"[Bridge] ↑ gateway_status_request", nameof(RequestGatewayStatus));
    }

    /// <summary>
    /// 连接就绪时立即发送；未连接时入队，待连接后补发。
    /// 托盘启动时序里 IPC 往往滞后几秒，必须有队列护住关键首帧。
    /// </summary>
    private void SendOrEnqueue(string type)
    {
        // Sends directly when connected; otherwise the request waits in the queue until
        // OnIpcStateChanged drains it.
        if (IpcClient.Instance.State == IpcConnectionState.Connected)
        {
            IpcClient.Instance.Send(type);
            return;
        }
        _pendingQueue.Enqueue(new PendingItem(type, "{}"));
    }

    private void SendOrEnqueue<T>(string type, T payload) where T : class
    {
        if (IpcClient.Instance.State == IpcConnectionState.Connected)
        {
            IpcClient.Instance.Send(type, payload);
            return;
        }
        // 预先序列化，避免入队期间对象被修改
        var json = System.Text.Json.JsonSerializer.Serialize(payload, JsonOptions.Default);
        // Queued items keep their insertion order and go out in that order when the connection
        // comes up.
        _pendingQueue.Enqueue(new PendingItem(type, json));
    }

    /// <summary>
    /// Sends each queued item as a raw IpcMessage whose Data is the stored JSON text. TryDequeue on
    /// the concurrent queue also picks up items enqueued while the loop is running.
    /// </summary>
    private void DrainPendingQueue()
    {
        int drained = 0;
        while (_pendingQueue.TryDequeue(out var item))
        {
            // 直接构造 IpcMessage 发送，跳过二次序列化（PayloadJson 已是文本）
            IpcClient.Instance.Send(new IpcMessage { Type = item.Type, Data = item.PayloadJson });
            drained++;
        }
        if (drained > 0)
            Utils.Logger.Debug($"[Bridge] 冲刷预连接队列  {drained} 条", nameof(DrainPendingQueue));
    }

    // ── IPC 事件接收 ────────────────────────────────

    private void OnIpcStateChanged(IpcConnectionState state)
    {
        // IPC 一上线：
        // ① 先冲刷预连接期间积压的队列
        // ② 再推送本地设置 + 请求权威快照（从 Unity 拉回最新值）
        if (state == IpcConnectionState.Connected)
        {
            // Draining first sends the backlog before the fresh pushes below. An older queued
            // settings_push therefore reaches Unity ahead of the reconnect push built from current
            // config.
            DrainPendingQueue();
            // This push resets IsAcknowledged and LastPushTime. The snapshot requested two lines
            // later is applied only if Unity stamps it after this push.
            PushUserSettings("reconnect");
            PushGatewayConfig();   // 重连时补推后端配置
            RequestSnapshot();
            RequestGatewayStatus();   // 重连时补拉网关状态
        }
    }

    /// <summary>
    /// Dispatches on the exact type string. Unknown types match no case and are ignored.
    /// </summary>
    private void OnIpcMessage(IpcMessage msg)
    {
        switch (msg.Type)
        {
            case "settings_ack":
                HandleSettingsAck(msg);
                break;

            case "settings_snapshot":
                HandleSettingsSnapshot(msg);
                break;

            case "gateway_status":
                HandleGatewayStatus(msg);
                break;

            case "gateway_config_ack":
                HandleGatewayConfigAck(msg);
                break;

            case "resolution_ack":
                HandleResolutionAck(msg);
                break;

            case "skin_error":
                HandleSkinError(msg);
                break;

            case "character_click":
                HandleCharacterClick(msg);
                break;

            case "affection_update":
                HandleAffectionUpdate(msg);
                break;
        }
    }

    /// <summary>
    /// A payload that fails to parse returns early, leaving IsAcknowledged unchanged and raising no
    /// event.
    /// </summary>
    private void HandleSettingsAck(IpcMessage msg)
    {
        var payload = msg.GetData<SettingsAckPayload>();
        if (payload is null) return;

        IsAcknowledged = payload.Ok;

        if (payload.Ok)
            Utils.Logger.Info($"[Bridge] ✓ settings_ack  ts={payload.Ts}", nameof(HandleSettingsAck));
        else
            Utils.Logger.Warning($"[Bridge] ✗ settings_ack: {payload.Message}", nameof(HandleSettingsAck));

        SettingsAcknowledged?.Invoke(this, payload);
    }

    private void HandleSettingsSnapshot(IpcMessage msg)
    {
        // 空 snapshot（Unity 侧无设置数据）不应覆盖 TT 本地已保存的有效值
        var raw = msg.Data;
        // Rejects blank, "{}" and "null" data up front, so an empty snapshot never reaches the
        // config store. Other malformed data is caught below.
        if (string.IsNullOrWhiteSpace(raw) || raw == "{}" || raw == "null") return;

        try
        {
            var snapPayload = msg.GetData<SettingsSnapshotPayload>();
            if (snapPayload is null || string.IsNullOrWhiteSpace(snapPayload.Settings))
                return;

            // Settings is a JSON string nested inside the message. It is parsed a second time with
            // the same options used when pushing.
            var settings = JsonSerializer.Deserialize<UnityUserSettings>(
                snapPayload.Settings, JsonOptions.Default);
            if (settings is null) return;

            // 只有在 TT 上一次 push 之后对方才广播的 snapshot 才被应用
            // 防止旧 Unity 会话的随机默认值在重启后覆盖掉已保存的值
            bool isNewer = !LastPushTime.HasValue ||
                snapPayload.Ts > new DateTimeOffset(LastPushTime.Value).ToUnixTimeMilliseconds();

            // Worked case: if the last push was stamped T ms, a snapshot with Ts = T + 5 is
            // written into configuration, while one with Ts = T or earlier is only logged. With no
            // push yet, any snapshot is applied.
            if (isNewer)
            {
                ConfigurationManager.Instance.UpdateAsync(cfg => cfg.UnityUserSettings = settings);
                Utils.Logger.Info(
                    $"[Bridge] ✓ settings_snapshot 合并  source={snapPayload.Source}  ts={snapPayload.Ts}",
                    nameof(HandleSettingsSnapshot));
            }
            else
            {
                Utils.Logger.Debug(
                    $"[Bridge] settings_snapshot 忽略（本地 Push 更新）  ts={snapPayload.Ts}",
                    nameof(HandleSettingsSnapshot));
            }

            // Raised whether or not the snapshot was applied, and it carries Unity's values.
            // Subscribers therefore see what Unity reports even when local configuration kept its
            // own.
            SettingsSnapshotReceived?.Invoke(this, settings);
        }
        catch (Exception ex)
        {
            // Any exception from parsing, merging or a subscriber's handler ends here as a warning
            // and is not rethrown.
            Utils.Logger.Warning($"[Bridge] settings_snapshot 解析失败: {ex.Message}", nameof(HandleSettingsSnapshot));
        }
    }

    private void HandleGatewayStatus(IpcMessage msg)
    {
        var payload = msg.GetData<GatewayStatusPayload>();
        if (payload is null) return;

        // Cached so a page opened after the last status message can read it without waiting for
        // the next one. It stays null until the first status parses.
        LastGatewayStatus = payload;   // 缓存供 GatewayStatusPage 初始化时读取

        Utils.Logger.Debug(
            $"[Bridge] gateway_status  state={payload.State}  backend={payload.Backend}  " +
            $"latency={payload.LatencyMs:F0}ms  fallback={payload.IsFallback}",
            nameof(HandleGatewayStatus));

        GatewayStatusChanged?.Invoke(this, payload);
    }

    /// <summary>
    /// No event is raised for this ack. On success or failure alike, a gateway_status_request
    /// follows, so GatewayStatusChanged reports the state after the switch.
    /// </summary>
    private void HandleGatewayConfigAck(IpcMessage msg)
    {
        var payload = msg.GetData<GatewayConfigAckPayload>();
        if (payload is null) return;

        if (payload.Ok)
            Utils.Logger.Info($"[Bridge] ✓ gateway_config_ack — 网关热切换成功", nameof(HandleGatewayConfigAck));
        else
            Utils.Logger.Warning($"[Bridge] ✗ gateway_config_ack: {payload.Message}", nameof(HandleGatewayConfigAck));

        // 配置切换后立即拉取最新状态
        RequestGatewayStatus();
    }

    private void HandleResolutionAck(IpcMessage msg)
    {
        var payload = msg.GetData<ResolutionAckPayload>();
        if (payload is null) return;

        if (payload.Ok)
            Utils.Logger.Info($"[Bridge] ✓ resolution_ack  [{payload.PresetIndex}] {payload.Width}×{payload.Height}  fontScale={payload.FontScale:F3}", nameof(HandleResolutionAck));
        else
            Utils.Logger.Warning($"[Bridge] ✗ resolution_ack: {payload.Message}", nameof(HandleResolutionAck));

        ResolutionAcknowledged?.Invoke(this, payload);
    }

    private void HandleSkinError(IpcMessage msg)
    {
        var payload = msg.GetData<SkinErrorPayload>();
        if (payload is null) return;

        Utils.Logger.Warning($"[Bridge] 皮肤错误: {payload.Reason}  path={payload.Path}", nameof(HandleSkinError));
        SkinErrorOccurred?.Invoke(this, payload);
    }

    private void HandleCharacterClick(IpcMessage msg)
    {
        var payload = msg.GetData<CharacterClickPayload>();
        if (payload is null) return;

        Utils.Logger.Debug($"[Bridge] 角色点击  ({payload.X}, {payload.Y})", nameof(HandleCharacterClick));
        CharacterClicked?.Invoke(this, payload);
    }

    private void HandleAffectionUpdate(IpcMessage msg)
    {
        var payload = msg.GetData<AffectionUpdatePayload>();
        if (payload is null) return;

        // The format +#;-#;0 prints a sign on non-zero deltas: 3 becomes +3, -2 stays -2, and 0
        // prints 0.
        Utils.Logger.Debug($"[Bridge] 好感度  level={payload.Level}  delta={payload.Delta:+#;-#;0}", nameof(HandleAffectionUpdate));
        AffectionUpdated?.Invoke(this, payload);
    }

    // ── 序列化辅助 ──────────────────────────────────

    /// <summary>
    /// 将 UnityUserSettings 序列化为 SettingsPushPayload。
    /// 序列化后的 Settings 字段是 snake_case JSON（与 Unity 约定对齐）。
    /// </summary>
    private static SettingsPushPayload BuildSettingsPushPayload(
        UnityUserSettings settings, string source)
    {
        // Settings are serialised to a string and nested in the payload, so the outer message
        // carries JSON text. Ts is in Unix milliseconds, the unit HandleSettingsSnapshot compares
        // against.
        var inner = JsonSerializer.Serialize(settings, JsonOptions.Default);

        return new SettingsPushPayload
        {
            Source   = source,
            Ts       = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Settings = inner,
        };
    }

    // ── IDisposable ─────────────────────────────────

    public void Dispose()
    {
        // Only unsubscribes. Queued messages remain in the queue, and the Lazy singleton is not
        // rebuilt afterwards.
        IpcClient.Instance.MessageReceived -= OnIpcMessage;
        IpcClient.Instance.StateChanged    -= OnIpcStateChanged;
    }
}
