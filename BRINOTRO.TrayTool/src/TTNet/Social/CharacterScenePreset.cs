/*
 * Defines the JSON-serialised data for character scene presets and a singleton service that keeps
 * one shared environment snapshot in sync across peer devices. The service must be started with
 * the local TTID before anything else. Start subscribes to event-bus notifications and elects a
 * primary: the lowest ordinal TTID among Online or Paired peers and the local node. Local changes
 * go one of two ways. On the primary they are written to the snapshot, raised as
 * EnvironmentChanged, pushed to TTParamSyncBus and broadcast. Otherwise they are sent to the
 * primary as an EnvChangeRequest. Incoming param syncs, preset activations and change requests all
 * end up rewriting the snapshot under the reader-writer lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Registry;
using BRINOTRO.TrayTool.TTNet.Sync;

namespace BRINOTRO.TrayTool.TTNet.Social;

/// <summary>
/// 角色场景驱动预设（Character Scene Preset）
///
/// 场景预设由以下核心维度组成：
///   1. 环境参数（背景 + 光照色温 + 时间段 + 天气）
///   2. 位置感知（所在屏幕 + 方位）
///   3. 情绪基调（主情绪 + 强度 + 反应偏好）
///   4. 交互模式（交互频率 + 社交开关）
/// </summary>
public sealed class CharacterScenePreset
{
    /// <summary>预设唯一 ID（稳定系统内部标识）</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("D");

    /// <summary>预设名称，如「书房复古钟表」、「客厅暖光桌搭」</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>预设图标/类型标识（月亮/太阳/咖啡/雨/夜/繁星）</summary>
    [JsonPropertyName("iconKey")]
    public string IconKey { get; set; } = "☀";

    /// <summary>预设描述</summary>
    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>是否是内置预设</summary>
    [JsonPropertyName("isBuiltin")]
    public bool IsBuiltin { get; set; }

    // ── 角色 DNA ──

    /// <summary>环境参数（背景 + 光照 + 时间段）</summary>
    [JsonPropertyName("environment")]
    public EnvironmentPreset Environment { get; set; } = new();

    /// <summary>各位置槽的屏幕/位置信息</summary>
    [JsonPropertyName("positions")]
    public List<PositionSlotPreset> Positions { get; set; } = new();

    /// <summary>情绪基调</summary>
    [JsonPropertyName("moods")]
    public List<MoodSlotPreset> Moods { get; set; } = new();

    /// <summary>交互偏好</summary>
    [JsonPropertyName("interaction")]
    public InteractionModePreset Interaction { get; set; } = new();

    // ── 创建/更新时间 ──

    [JsonPropertyName("createdAt")]
    public string CreatedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O");

    /// <summary>
    /// Both timestamps are ISO 8601 round-trip strings set at construction; deserialisation
    /// replaces them with the stored values.
    /// </summary>
    [JsonPropertyName("updatedAt")]
    public string UpdatedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O");

    /// <summary>深度克隆（用于复制内置模板做自用）</summary>
    public CharacterScenePreset DeepClone(string? newName = null)
    {
        // Copies by round-tripping through JSON, so the nested environment, position and mood
        // objects come back as new instances rather than shared references.
        var json = JsonSerializer.Serialize(this);
        var clone = JsonSerializer.Deserialize<CharacterScenePreset>(json) ?? new CharacterScenePreset();
        // The clone gets a fresh ID so it cannot collide with its source. It also loses the
        // built-in flag, so it counts as a user preset. Without newName it takes the source name
        // plus the copy suffix.
        clone.Id = Guid.NewGuid().ToString("D");
        clone.Name = newName ?? (Name + " (副本)");
        clone.IsBuiltin = false;
        clone.CreatedAt = DateTimeOffset.UtcNow.ToString("O");
        // Assigned from CreatedAt so both timestamps are the identical string, not two readings of
        // the clock.
        clone.UpdatedAt = clone.CreatedAt;
        return clone;
    }
}

/// <summary>环境参数预设（场景的「舞台布置」）</summary>
public sealed class EnvironmentPreset
{
    /// <summary>背景名</summary>
    [JsonPropertyName("background")]
    public string Background { get; set; } = string.Empty;

    /// <summary>光照色温 (K)。3000=暖黄 / 4500=自然 / 6500=白天冷白</summary>
    [JsonPropertyName("lightColorTemp")]
    public int LightColorTemp { get; set; } = 4000;

    /// <summary>时间段强制：auto / day / dusk / night。auto=按系统时间</summary>
    [JsonPropertyName("timeOfDay")]
    public string TimeOfDay { get; set; } = "auto";

    /// <summary>天气效果关键词：none / rain / snow / star / fire</summary>
    [JsonPropertyName("weatherEffect")]
    public string WeatherEffect { get; set; } = "none";

    /// <summary>环境主题光强度 (0.0-1.0)。例如 0.7=偏暗，1.0=全亮</summary>
    [JsonPropertyName("ambientIntensity")]
    public float AmbientIntensity { get; set; } = 0.7f;
}

/// <summary>位置感知预设</summary>
public sealed class PositionSlotPreset
{
    /// <summary>目标屏幕索引。-1=由系统自动分配</summary>
    [JsonPropertyName("screenIndex")]
    public int ScreenIndex { get; set; } = -1;

    /// <summary>归一化横坐标 (0.0-1.0)。0=屏左, 0.5=居中, 1.0=屏右</summary>
    [JsonPropertyName("normX")]
    public float NormX { get; set; } = 0.5f;

    /// <summary>归一化纵坐标 (0.0-1.0)。0=屏顶, 1=屏底（角色坐在底边）</summary>
    [JsonPropertyName("normY")]
    public float NormY { get; set; } = 1.0f;

    /// <summary>朝向。auto=自动, left/right/center=指定</summary>
    [JsonPropertyName("facingDirection")]
    public string FacingDirection { get; set; } = "auto";

    /// <summary>尺寸倍率 (0.5-2.0)。1.0=默认大小</summary>
    [JsonPropertyName("scaleFactor")]
    public float ScaleFactor { get; set; } = 1.0f;
}

/// <summary>情绪基调预设</summary>
public sealed class MoodSlotPreset
{
    /// <summary>主情绪：idle / happy / sad / angry / thinking / surprised / neutral / curious / excited</summary>
    [JsonPropertyName("baseEmotion")]
    public string BaseEmotion { get; set; } = "idle";

    /// <summary>情绪强度 (0.0-1.0)。0=淡淡的，1=非常强烈</summary>
    [JsonPropertyName("emotionIntensity")]
    public float EmotionIntensity { get; set; } = 0.5f;

    /// <summary>对话/交互后的反应偏好</summary>
    [JsonPropertyName("reactionBias")]
    public string ReactionBias { get; set; } = string.Empty;
}

/// <summary>交互模式预设（角色的「社交开关」）</summary>
public sealed class InteractionModePreset
{
    /// <summary>角色主动说话频率：high / normal / low / off</summary>
    [JsonPropertyName("interactionFrequency")]
    public string InteractionFrequency { get; set; } = "low";

    /// <summary>主动问候（接近时打招呼）</summary>
    [JsonPropertyName("autoTriggerEnabled")]
    public bool AutoTriggerEnabled { get; set; } = true;

    /// <summary>接近触发距离半径（归一化坐标差），接近多近才触发</summary>
    [JsonPropertyName("proximityThreshold")]
    public float ProximityThreshold { get; set; } = 0.3f;

    /// <summary>反应冷却倍数（1.0=正常，2.0=双倍冷却更安静）</summary>
    [JsonPropertyName("cooldownMultiplier")]
    public float CooldownMultiplier { get; set; } = 1.0f;
}

/// <summary>场景预设文件（持久化根对象）</summary>
public sealed class ScenePresetFile
{
    /// <summary>当前激活的预设 ID</summary>
    [JsonPropertyName("activePresetId")]
    public string? ActivePresetId { get; set; }

    /// <summary>文件格式版本</summary>
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0";

    /// <summary>用户预设列表</summary>
    [JsonPropertyName("userPresets")]
    public List<CharacterScenePreset> UserPresets { get; set; } = new();
}

/// <summary>
/// TT环境参数同步服务
///
/// 职责：
///   1. 接收/广播全局「环境参数」给所有已信任设备（via TTParamSyncBus）
///   2. 管理「主控端」状态机（避免多设备冲突）
///   3. 支持 Secondary→Primary 的变更请求路由
/// </summary>
public sealed class EnvironmentParamSyncService : IAsyncDisposable
{
    /// <summary>
    /// Lazy with default settings builds the single instance on first access to Instance; the
    /// constructor is private, so this is the only way to get one.
    /// </summary>
    private const string Tag = "[EnvParamSync]";
    private static readonly Lazy<EnvironmentParamSyncService> _instance = new(() => new());
    public static EnvironmentParamSyncService Instance => _instance.Value;

    // ── 本地状态（ReaderWriterLockSlim 并发保护）──
    private ReaderWriterLockSlim _envLock = new();
    /// <summary>
    /// Set by DisposeAsync and checked by Start, which swaps in a new lock; this is why _envLock is
    /// not readonly.
    /// </summary>
    private bool _envLockDisposed;
    /// <summary>
    /// Mutated field by field on the primary and preset-activate paths, and replaced wholesale by
    /// the param-sync handler; reads and writes go through _envLock.
    /// </summary>
    private EnvironmentPreset _current = new();
    private string _localTtid = string.Empty;
    /// <summary>
    /// Null until the first election; IAmPrimary compares it with _localTtid.
    /// </summary>
    private string? _primaryTtid;

    // ── 变更请求 ──
    private readonly Dictionary<string, EnvironmentPreset> _pendingRequests = new();
    private readonly SemaphoreSlim _requestLock = new(1, 1);

    // ── 事件订阅 ──
    private readonly List<IDisposable> _subs = new();
    private bool _running;

    // ── 动态监听留白 ──
    public event EventHandler<EnvironmentParamChangedEventArgs>? EnvironmentChanged;
    /// <summary>
    /// Raised only when an election produces a different primary than before.
    /// </summary>
    public event EventHandler<CoordinatorChangedEventArgs>? CoordinatorChanged;

    // ── 环境参数键 ──
    public const string KeyBackground = "env.background";
    /// <summary>
    /// These three keys are the only environment fields carried over the sync bus; light
    /// temperature and ambient intensity stay local.
    /// </summary>
    public const string KeyTimeOfDay = "env.timeOfDay";
    public const string KeyWeatherEffect = "env.weatherEffect";

    private EnvironmentParamSyncService()
    {
    }

    // ════════════════════════════════════════════════
    // Start / Dispose
    // ════════════════════════════════════════════════
    public void Start(string localTtid)
    {
        // A second Start while running is ignored, so the TTID passed first stays in effect.
        if (_running) return;
        if (_envLockDisposed)
        {
            // Replaces the lock disposed by a previous DisposeAsync so the service can be
            // restarted.
            _envLock = new ReaderWriterLockSlim();
            _envLockDisposed = false;
        }
        _localTtid = localTtid;
        _running = true;

        // Subscriptions are set up before the first election, so peer state changes that arrive
        // after this point also trigger a re-election.
        SubscribeToEvents();
        RecalculatePrimary();

        SpryLogger.Instance.Info(Tag, $"已启动。LocalTtid={SafeShort(_localTtid)}  Primary={SafeShort(_primaryTtid)}");
    }

    public async ValueTask DisposeAsync()
    {
        // Cleared first so the public entry points that check _running return early during
        // teardown.
        _running = false;
        foreach (var sub in _subs) sub.Dispose();
        _subs.Clear();
        // After this the lock is unusable until the next Start; any call that takes it before then throws.
        _envLock.Dispose();
        _envLockDisposed = true;
        // Nothing is awaited here; the method only exists to satisfy IAsyncDisposable.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    // ════════════════════════════════════════════════
    // 指定用途API
    // ════════════════════════════════════════════════

    /// <summary>获取当前环境参数快照</summary>
    public EnvironmentPreset GetCurrent()
    {
        // Returns a fresh copy so callers such as SetEnvParamAsync and the handlers can edit it
        // without holding the lock or touching _current.
        _envLock.EnterReadLock();
        try { return new EnvironmentPreset
        {
            Background = _current.Background,
            TimeOfDay = _current.TimeOfDay,
            WeatherEffect = _current.WeatherEffect,
            LightColorTemp = _current.LightColorTemp,
            AmbientIntensity = _current.AmbientIntensity,
        }; }
        finally { _envLock.ExitReadLock(); }
    }

    /// <summary>
    /// 修改环境参数并广播到所有 Secondary（仅 Primary 有效）。
    /// 若本机不是 Primary，先发送 EnvChangeRequest，由 Primary 广播。
    /// </summary>
    public async Task ApplyEnvironmentPresetAsync(EnvironmentPreset preset, CancellationToken ct = default)
    {
        // Does nothing before Start or after DisposeAsync.
        if (!_running) return;
        // The role is read once; a re-election after this point does not redirect this call.
        bool isPrimary = IAmPrimary();

        SpryLogger.Instance.Debug(Tag,
            $"ApplyEnvironmentPreset: bg=[{preset.Background}] time=[{preset.TimeOfDay}] " +
            $"weather=[{preset.WeatherEffect}]  amPrimary={isPrimary}");

        if (isPrimary)
            await ApplyAndBroadcastAsync(preset, ct).ConfigureAwait(false);
        else
            await SendChangeRequestToPrimaryAsync(preset, ct).ConfigureAwait(false);
    }

    /// <summary>单参数便捷方法</summary>
    public Task SetEnvParamAsync(string key, string value, CancellationToken ct = default)
    {
        // Works on a full snapshot, so the other fields are sent unchanged along with the edited
        // one. For example, key env.weatherEffect with value "rain" changes only WeatherEffect.
        // Unknown keys are logged and dropped without any send.
        var current = GetCurrent();
        switch (key)
        {
            case KeyBackground: current.Background = value; break;
            case KeyTimeOfDay: current.TimeOfDay = value; break;
            case KeyWeatherEffect: current.WeatherEffect = value; break;
            default:
                SpryLogger.Warning(Tag, $"SetEnvParam: 未知键 [{key}]，忽略。");
                return Task.CompletedTask;
        }
        return ApplyEnvironmentPresetAsync(current, ct);
    }

    /// <summary>是否本机为 Primary</summary>
    public bool IAmPrimary() => _primaryTtid == _localTtid;

    /// <summary>当前 Primary 的 TTID（可能为 null）</summary>
    public string? PrimaryTtid => _primaryTtid;

    // ════════════════════════════════════════════════
    // Coordinator 选主（最小 Ttid 字典序）
    // ════════════════════════════════════════════════
    private void RecalculatePrimary()
    {
        // Election example: local "b7", Online peer "a3", Paired peer "c1" sorts to a3, b7, c1, so
        // "a3" becomes primary. Peers in any other state are not candidates.
        var candidates = TTPeerRegistry.Instance.GetAll()
            .Where(n => n.State == TTNodeState.Online || n.State == TTNodeState.Paired)
            .Select(n => n.Ttid)
            .ToList();
        // The local node is always a candidate, whatever the registry says about it.
        candidates.Add(_localTtid);
        // Ordinal sorting is culture-independent, so devices that see the same candidate set pick
        // the same primary.
        candidates.Sort(StringComparer.Ordinal);

        var newPrimary = candidates.Count > 0 ? candidates[0] : null;
        // No log or event when the result is unchanged.
        if (newPrimary == _primaryTtid) return;

        var old = _primaryTtid;
        _primaryTtid = newPrimary;

        SpryLogger.Instance.Info(Tag,
            $"Coordinator 切换: [{SafeShort(old)}] → [{SafeShort(newPrimary)}]  " +
            $"amPrimary={IAmPrimary()}");

        // Raised synchronously on whichever thread ran the election, such as an event-bus
        // callback.
        CoordinatorChanged?.Invoke(this, new CoordinatorChangedEventArgs(old, newPrimary, IAmPrimary()));
    }

    // ════════════════════════════════════════════════
    // Primary 侧：应用并广播
    // ════════════════════════════════════════════════
    private async Task ApplyAndBroadcastAsync(EnvironmentPreset preset, CancellationToken ct)
    {
        // 更新本地
        _envLock.EnterWriteLock();
        try
        {
            // The three string fields are always overwritten, even with empty strings. Colour
            // temperature and intensity only change when the value is positive, so a 0 keeps the
            // current setting.
            _current.Background = preset.Background;
            _current.TimeOfDay = preset.TimeOfDay;
            _current.WeatherEffect = preset.WeatherEffect;
            if (preset.LightColorTemp > 0) _current.LightColorTemp = preset.LightColorTemp;
            if (preset.AmbientIntensity > 0) _current.AmbientIntensity = preset.AmbientIntensity;
        }
        finally { _envLock.ExitWriteLock(); }

        // 通知本地 UI
        var snap = GetCurrent();
        // The snapshot is taken after the write lock is released; the local TTID is reported as
        // the source.
        EnvironmentChanged?.Invoke(this, new EnvironmentParamChangedEventArgs(snap, _localTtid));

        // 设置到 TTParamSyncBus
        var dict = new Dictionary<string, object>
        {
            [KeyBackground] = preset.Background,
            [KeyTimeOfDay] = preset.TimeOfDay,
            [KeyWeatherEffect] = preset.WeatherEffect,
        };
        // Only the three env.* keys are put on the bus; the explicit broadcast below sends the
        // same dictionary.
        TTParamSyncBus.Instance.SetParams(dict);

        // 额外手动广播
        var msg = new
        {
            type = (int)TTNetMessageType.ParamSync,
            srcTtid = _localTtid,
            body = new
            {
                scope = "mandatory",
                items = dict,
                version = TTParamSyncBus.Instance.GetVersion(),
                ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            }
        };
        var txt = JsonSerializer.Serialize(msg);
        // If no BroadcastAction has been assigned, the manual broadcast is skipped and only
        // SetParams takes effect.
        TTParamSyncBus.Instance.BroadcastAction?.Invoke(txt);

        await Task.CompletedTask.ConfigureAwait(false);

        SpryLogger.Instance.Info(Tag,
            $"[Primary] 环境参数已广播: bg=[{preset.Background}] " +
            $"time=[{preset.TimeOfDay}] weather=[{preset.WeatherEffect}]");
    }

    // ════════════════════════════════════════════════
    // Secondary 侧：发送变更请求
    // ════════════════════════════════════════════════
    private async Task SendChangeRequestToPrimaryAsync(EnvironmentPreset preset, CancellationToken ct)
    {
        // Copied once so the target stays fixed even if an election changes _primaryTtid during
        // the send.
        var primary = _primaryTtid;
        if (primary == null)
        {
            // With no primary known, the change is applied and broadcast locally as if this node
            // were primary.
            SpryLogger.Warning(Tag, "SendChangeRequest: 当前无 Primary，直接本地应用。");
            await ApplyAndBroadcastAsync(preset, ct).ConfigureAwait(false);
            return;
        }

        // RequestId is the first 8 hex characters of a new GUID and is used for matching log lines
        // on both sides.
        var body = new EnvChangeRequestBody
        {
            Background = preset.Background,
            TimeOfDay = preset.TimeOfDay,
            WeatherEffect = preset.WeatherEffect,
            RequesterTtid = _localTtid,
            RequestId = Guid.NewGuid().ToString("N")[..8],
        };

        // The primary parses the "body" property of this envelope in HandleEnvChangeRequestAsync.
        // The property names come from EnvChangeRequestBody's default serialisation.
        var req = new { type = (int)TTNetMessageType.EnvChangeRequest, body };
        var json = JsonSerializer.Serialize(req);

        try
        {
            // Any exception from the send, including one caused by cancellation, falls through to
            // the catch, which applies the change locally.
            await TTNetFacade.Instance.SendDirectAsync(primary, json, ct).ConfigureAwait(false);
            SpryLogger.Instance.Debug(Tag,
                $"[Secondary] 已向 Primary [{SafeShort(primary)}] 发送 EnvChangeRequest " +
                $"reqId={body.RequestId}");
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"SendChangeRequest 失败: {ex.Message}，降级为本地直接应用。");
            await ApplyAndBroadcastAsync(preset, ct).ConfigureAwait(false);
        }
    }

    // ════════════════════════════════════════════════
    // 事件订阅
    // ════════════════════════════════════════════════
    private void SubscribeToEvents()
    {
        var bus = TTNetEventBus.Instance;

        // Only these five states trigger a re-election; transitions into other states leave the
        // primary as it is.
        _subs.Add(bus.Subscribe<Events.NodeStateChangedEvent>(e =>
        {
            if (e.NewState == TTNodeState.Online || e.NewState == TTNodeState.Paired
                || e.NewState == TTNodeState.Offline || e.NewState == TTNodeState.Unreachable
                || e.NewState == TTNodeState.Blocked)
                RecalculatePrimary();
        }));

        _subs.Add(bus.Subscribe<Events.ParamSyncReceivedEvent>(e =>
        {
            // Ignores non-mandatory syncs and any sync without at least one key starting with
            // "env.".
            if (e.SyncMode != "mandatory") return;
            // 仅处理 env.* 开头的键
            if (!e.Params.Keys.Any(k => k.StartsWith("env.", StringComparison.Ordinal))) return;

            // Starts from the local snapshot and overwrites only keys that are present with string
            // values. For example, {env.background: "study"} changes only Background and keeps the
            // other fields.
            var preset = GetCurrent();
            if (e.Params.TryGetValue(KeyBackground, out var bg) && bg is string b) preset.Background = b;
            if (e.Params.TryGetValue(KeyTimeOfDay, out var tod) && tod is string t) preset.TimeOfDay = t;
            if (e.Params.TryGetValue(KeyWeatherEffect, out var wf) && wf is string w) preset.WeatherEffect = w;

            // Swaps in the edited copy as the new shared object instead of copying field by field.
            _envLock.EnterWriteLock();
            try { _current = preset; }
            finally { _envLock.ExitWriteLock(); }

            // The event reports the sync message's sender rather than the local TTID.
            EnvironmentChanged?.Invoke(this, new EnvironmentParamChangedEventArgs(GetCurrent(), e.SrcTtid));
            SpryLogger.Instance.Debug(Tag,
                $"收到环境参数更新 from [{SafeShort(e.SrcTtid)}]: " +
                $"bg=[{preset.Background}] time=[{preset.TimeOfDay}] weather=[{preset.WeatherEffect}]");
        }));

        // 监听 TTNet 重新上线 → 从上次预设恢复
        _subs.Add(bus.Subscribe<Events.TTNetStartedEvent>(started =>
        {
            // When TTNet starts, the environment of the store's active preset is reapplied through
            // the normal primary/secondary routing. The task is discarded, so this handler does
            // not wait for it.
            var activePreset = ScenePresetStore.Instance.GetActivePreset();
            if (activePreset != null)
            {
                _ = ApplyEnvironmentPresetAsync(activePreset.Environment);
                SpryLogger.Instance.Info(Tag, $"TTNet 启动：从激活预设 [{activePreset.Name}] 恢复环境参数。");
            }
        }));
    }

    // ════════════════════════════════════════════════
    // 处理 ScenePreset.Activate 指令
    // ════════════════════════════════════════════════
    public async Task HandleScenePresetActivateAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        // Does nothing before Start or after DisposeAsync.
        if (!_running) return;
        try
        {
            // Expects {"body":{"presetId":...}}. A missing body or an empty presetId returns
            // silently, while parse errors or a non-string presetId are caught below and logged.
            using var doc = JsonDocument.Parse(rawJson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("body", out var body)) return;

            var presetId = body.TryGetProperty("presetId", out var pid) ? pid.GetString() : null;
            if (string.IsNullOrEmpty(presetId)) return;

            // The store is loaded before the lookup so an ID can be resolved even if nothing has
            // read the store yet.
            await ScenePresetStore.Instance.EnsureLoadedAsync(ct).ConfigureAwait(false);
            var preset = ScenePresetStore.Instance.GetById(presetId);
            if (preset == null)
            {
                SpryLogger.Warning(Tag, $"ScenePresetActivate: 找不到预设 [{presetId}]，忽略。");
                return;
            }

            SpryLogger.Instance.Info(Tag, $"收到 ScenePresetActivate [{preset.Name}] from [{SafeShort(srcTtid)}]，应用环境参数。");

            // 直接应用到本地（不需要 Coordinator，因为是收到的广播）
            _envLock.EnterWriteLock();
            // Only the three synced fields are copied. There is no primary check and no
            // re-broadcast, and light temperature and intensity keep their local values.
            try
            {
                _current.Background = preset.Environment.Background;
                _current.TimeOfDay = preset.Environment.TimeOfDay;
                _current.WeatherEffect = preset.Environment.WeatherEffect;
            }
            finally { _envLock.ExitWriteLock(); }

            EnvironmentChanged?.Invoke(this, new EnvironmentParamChangedEventArgs(GetCurrent(), srcTtid));
            // Tells other listeners that the preset came in over the network ("ttnet").
            TTNetEventBus.Instance.Publish(new Events.ScenePresetTriggeredEvent(presetId, preset.Name, "ttnet"));
        }
        catch (Exception ex) { SpryLogger.Warning(Tag, $"HandleScenePresetActivateAsync error: {ex.Message}"); }
    }

    /// <summary>
    /// Primary 侧：处理 Secondary 发来的 EnvChangeRequest（SendChangeRequestToPrimaryAsync 的对端），
    /// 以当前参数为底改写三项后应用并广播。
    /// </summary>
    public async Task HandleEnvChangeRequestAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        if (!_running) return;
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            if (!doc.RootElement.TryGetProperty("body", out var body)) return;
            var req = body.Deserialize<EnvChangeRequestBody>();
            if (req == null) return;

            SpryLogger.Instance.Info(Tag, $"收到 EnvChangeRequest reqId={req.RequestId} from [{SafeShort(srcTtid)}]");
            // Rebuilt on the local snapshot, so light temperature and intensity keep this node's
            // values. ApplyEnvironmentPresetAsync checks the role again; if this node is no longer
            // primary, the request is forwarded to the current primary.
            var preset = GetCurrent();
            preset.Background = req.Background;
            preset.TimeOfDay = req.TimeOfDay;
            preset.WeatherEffect = req.WeatherEffect;
            await ApplyEnvironmentPresetAsync(preset, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { SpryLogger.Warning(Tag, $"HandleEnvChangeRequestAsync error: {ex.Message}"); }
    }

    /// <summary>
    /// Truncates to at most 8 characters for logging: "abc" stays "abc", and a 20-character TTID
    /// keeps only its first 8; null prints as "null".
    /// </summary>
    private static string SafeShort(string? ttid) =>
        ttid == null ? "null" : ttid[..Math.Min(8, ttid.Length)];
}

/// <summary>EnvChangeRequest body</summary>
internal sealed class EnvChangeRequestBody
{
    /// <summary>
    /// Both sides serialise this class with default options, so the JSON property names are these
    /// PascalCase names.
    /// </summary>
    public string Background { get; set; } = string.Empty;
    public string TimeOfDay { get; set; } = string.Empty;
    public string WeatherEffect { get; set; } = string.Empty;
    public string RequesterTtid { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
}

/// <summary>环境参数变更事件</summary>
public sealed class EnvironmentParamChangedEventArgs : EventArgs
{
    /// <summary>
    /// Every raise site in this service passes a fresh copy from GetCurrent, so handlers may keep
    /// or edit it freely.
    /// </summary>
    public EnvironmentPreset Preset { get; }
    public string SrcTtid { get; }
    public EnvironmentParamChangedEventArgs(EnvironmentPreset preset, string srcTtid)
    {
        Preset = preset;
        SrcTtid = srcTtid;
    }
}

/// <summary>Coordinator 变更事件</summary>
public sealed class CoordinatorChangedEventArgs : EventArgs
{
    public string? OldPrimaryTtid { get; }
    public string? NewPrimaryTtid { get; }
    /// <summary>
    /// Captured when the event is built, right after _primaryTtid is updated.
    /// </summary>
    public bool IAmPrimary { get; }
    public CoordinatorChangedEventArgs(string? old, string? @new, bool iAmPrimary)
    {
        OldPrimaryTtid = old;
        NewPrimaryTtid = @new;
        IAmPrimary = iAmPrimary;
    }
}
