/*
 * Runs as a lazily created singleton that sends social interaction events to online peers through
 * TTNetFacade and turns incoming ones into bus events. Local triggers check and then set a
 * cooldown per (event type, source, target). The base seconds in DefaultCooldownSec are scaled by
 * _cooldownMultiplier, which ApplyInteractionMode sets from a scene preset. Inbound JSON goes
 * through HandleRemoteSocialEventAsync to TTNetEventBus, and the subscription made in Start
 * forwards events addressed to the local TTID to UnityIpcCallback. Start must run first: until
 * then, and after DisposeAsync clears _running, every trigger and handler returns early.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Registry;

namespace BRINOTRO.TrayTool.TTNet.Social;

/// <summary>
/// L3 轻量社交互动层（v3 规格书 §8.7）。
///
/// 职责：
///   • 经 TTNet 向对等体发送社交互动
///   • 管理互动冷却（防频繁触发）
///   • 处理远端互动事件并转发至本地 Unity
///
/// 触发条件：
///   • 仅面向处于 Online 状态的对等体
///   • 互动频率受 CharacterScenePreset.Interaction.InteractionFrequency 控制
///   • 防刷屏冷却：每对角色独立，冷却时间可配置（ProximityAware 60s）
///
/// 遵循硬约束：
///   ① 本类不创建任何 WebSocket；通过 TTNetFacade 间接发送
/// </summary>
public sealed class SocialInteractionService : IAsyncDisposable
{
    private const string Tag = "[SocialSvc]";

    // ── 单例 (Lazy) ──────────────────────────────────────────────────────────

    private static readonly Lazy<SocialInteractionService> _instance = new(() => new SocialInteractionService());

    public static SocialInteractionService Instance => _instance.Value;

    // ── 状态 ─────────────────────────────────────────────────────────────────

    private string _localTtid = string.Empty;
    /// <summary>
    /// Read as a plain string. "none" stops the proximity and farewell checks, and in CanTrigger it
    /// blocks every event type except side_by_side and summon.
    /// </summary>
    private string  _interactionFrequency = "low"; // none | low | medium | high
    /// <summary>
    /// Product of the preset's own multiplier and the FreqToCooldownMult factor. It is applied when
    /// a cooldown is set or reported, not to expiry times already stored.
    /// </summary>
    private float   _cooldownMultiplier = 1.0f;

    // ProximityAware / Farewell 防刷屏冷却（key = "srcTtid:dstTtid:eventType"）
    private readonly ConcurrentDictionary<string, DateTime> _cooldowns = new();

    // SideBySide / Follow 模式标志
    private readonly ConcurrentDictionary<string, string> _followRelations = new();

    // 位置广播定时器
    private PeriodicTimer?    _positionBroadcastTimer;
    /// <summary>
    /// Owned by SetFollowAsync. It cancels the running follow broadcast loop when the target
    /// changes, when following is cleared, or on dispose.
    /// </summary>
    private CancellationTokenSource? _positionCts;

    /// <summary>
    /// Checked by every public entry point except ApplyInteractionMode. Because Start returns when
    /// this is already set, a second Start call cannot change _localTtid.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Holds the bus subscription handles created by SubscribeToEvents, so DisposeAsync can detach
    /// both handlers.
    /// </summary>
    private readonly List<IDisposable> _subs = new();

    // ── Unity IPC 回调 ───────────────────────────────────────────────────────

    /// <summary>
    /// 投递本地 Unity 互动事件的回调。
    /// 签名：(method, bodyJson) → Task
    /// </summary>
    public Func<string, string, Task>? UnityIpcCallback { get; set; }

    // ── 位置数据提供方 ───────────────────────────────────────────────────────

    /// <summary>
    /// 获取对等体角色的归一化屏幕坐标 [0,1]。
    /// </summary>
    public Func<string, (float x, float y)?>? PeerPositionProvider { get; set; }

    // ── 默认冷却秒数 ─────────────────────────────────────────────────────────
    private static readonly Dictionary<string, int> DefaultCooldownSec = new()
    {
        [EventType.ProximityAware]      = 60,
        [EventType.Summon]              = 30,
        [EventType.Greeting]            = 300,
        [EventType.Farewell]            = 120,
    };

    /// <summary>
    /// Example for ProximityAware (60 s) with a preset multiplier of 1: low gives 60 s, medium 36
    /// s, high 21 s. "none" yields float.MaxValue, which SetCooldown clamps to DateTime.MaxValue.
    /// </summary>
    private static readonly Dictionary<string, float> FreqToCooldownMult = new()
    {
        ["none"]    = float.MaxValue,
        ["low"]     = 1.0f,
        ["medium"]  = 0.6f,
        ["high"]    = 0.35f,
    };

    // ── 构造 ─────────────────────────────────────────────────────────────────

    private SocialInteractionService() { }

    // ── 启动 / 配置 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 初始化社交互动层。
    /// </summary>
    public void Start(string localTtid)
    {
        if (_running) return;
        _localTtid = localTtid;
        _running   = true;
        SubscribeToEvents();
        SpryLogger.Instance.Info(Tag, $"已启动。LocalTtid={SafeShort(localTtid)}");
    }

    /// <summary>
    /// 根据角色配置更新互动参数。
    /// </summary>
    public void ApplyInteractionMode(InteractionModePreset mode)
    {
        _interactionFrequency = mode.InteractionFrequency;
        // A frequency string missing from the table falls back to a factor of 1.0. Example: preset
        // multiplier 2 with "medium" gives 1.2, so Farewell's 120 s becomes 144 s.
        _cooldownMultiplier   = mode.CooldownMultiplier * (FreqToCooldownMult.GetValueOrDefault(mode.InteractionFrequency, 1.0f));
        SpryLogger.Instance.Info(Tag,
            $"互动模式已更新: freq=[{_interactionFrequency}] cooldownMult=[{_cooldownMultiplier:F2}]");
    }

    // ── 停止 ─────────────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // Clears the flag before cancelling, so the follow loop and the bus handlers stop at their
        // next check even if one is mid-iteration.
        _running = false;
        _positionCts?.Cancel();
        _positionCts?.Dispose();
        _positionBroadcastTimer?.Dispose();
        foreach (var d in _subs) d.Dispose();
        _subs.Clear();
        // Nothing here is truly asynchronous; awaiting a completed task finishes synchronously.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    // ── 公共触发方法 ─────────────────────────────────────────────────────────

    /// <summary>
    /// 触发 Summon（召唤）互动，发送给目标对等体。
    /// </summary>
    public Task TriggerSummonAsync(string targetTtid, CancellationToken ct = default)
    {
        // The cooldown is stored before the send. A send that fails, and is only logged, still
        // uses up the 30-second summon window for this target.
        if (!CanTrigger("summon", _localTtid, targetTtid)) return Task.CompletedTask;
        SetCooldown("summon", _localTtid, targetTtid);

        // The cooldown field carries the effective seconds. Under "none" this is float.MaxValue,
        // and the stored expiry becomes DateTime.MaxValue after the first summon to that target.
        var payload = JsonSerializer.Serialize(new
        {
            interactionType = "summon",
            srcTtid         = _localTtid,
            dstTtid         = targetTtid,
            intensity       = 0.65f,
            duration        = 1.0f,
            cooldown        = GetEffectiveCooldown("summon"),
        });

        SpryLogger.Instance.Info(Tag, $"触发 Summon → [{SafeShort(targetTtid)}]");
        return SendSocialEventAsync(targetTtid, "summon", payload, ct);
    }

    /// <summary>
    /// 触发 SideBySide 并列互动：
    ///   • 两角色并排站立，作为互动基础场景
    ///   • 未指定参与者时发送给所有已在线对等体
    /// </summary>
    public async Task TriggerSideBySideAsync(
        IReadOnlyList<string>? participantTtids = null,
        CancellationToken ct = default)
    {
        if (!_running) return;

        // SideBySide skips the cooldown and frequency checks entirely. A null list takes a
        // snapshot of the peers that are Online at this moment.
        var ttids  = participantTtids ?? GetOnlinePeerTtids();

        var positions = BuildSideBySidePositions(ttids);

        var payload = JsonSerializer.Serialize(new
        {
            interactionType = "side_by_side",
            srcTtid         = _localTtid,
            participants    = positions,
        });

        SpryLogger.Instance.Info(Tag, $"触发 SideBySide → {ttids.Count} 个参与者");

        // Sends one at a time with the same payload. Because SendSocialEventAsync catches errors,
        // one failed peer does not stop the rest.
        foreach (var ttid in ttids)
            await SendSocialEventAsync(ttid, "side_by_side", payload, ct).ConfigureAwait(false);

        // 通知本地 Unity
        await NotifyLocalUnityAsync("side_by_side", payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 设置或清除侧随（Follow）跟随关系。
    /// </summary>
    public async Task SetFollowAsync(string? targetTtid, CancellationToken ct = default)
    {
        if (!_running) return;

        // Unfollow acts only if a relation was stored for the local TTID. It cancels the broadcast
        // loop and sends "unfollow" inside a "follow" envelope, so the receiver tells the two
        // apart by the inner interactionType.
        if (targetTtid is null)
        {
            // 取消跟随
            if (_followRelations.TryRemove(_localTtid, out var oldTarget))
            {
                SpryLogger.Instance.Info(Tag, $"取消跟随 → [{SafeShort(oldTarget)}]");
                _positionCts?.Cancel();

                var unfollowPayload = JsonSerializer.Serialize(new
                {
                    interactionType = "unfollow",
                    srcTtid         = _localTtid,
                });
                await SendSocialEventAsync(oldTarget, "follow", unfollowPayload, ct).ConfigureAwait(false);
            }
            return;
        }

        // Keyed by the local TTID, so there is at most one target. Switching targets overwrites
        // the old one without sending it an unfollow.
        _followRelations[_localTtid] = targetTtid;
        SpryLogger.Instance.Info(Tag, $"开始跟随 → [{SafeShort(targetTtid)}]");

        // 启动 5s 位置广播
        _positionCts?.Cancel();
        _positionCts = new CancellationTokenSource();
        // Fire-and-forget. The loop stops through the new token or when the relation entry
        // disappears.
        _ = BroadcastFollowPositionLoopAsync(targetTtid, _positionCts.Token);
    }

    /// <summary>
    /// 检查与各在线对等体的距离，小于 threshold 时触发 ProximityAware。
    /// </summary>
    public async Task CheckProximityAsync(float localNormX, float localNormY, float threshold, CancellationToken ct = default)
    {
        if (!_running || _interactionFrequency == "none") return;

        var peers = TTPeerRegistry.Instance.GetAll().Where(n => n.State == TTNodeState.Online).ToList();
        foreach (var peer in peers)
        {
            // Peers are skipped when no provider is set or the provider has no position for them.
            var pos = PeerPositionProvider?.Invoke(peer.Ttid);
            if (pos is null) continue;

            var dx   = pos.Value.x - localNormX;
            var dy   = pos.Value.y - localNormY;
            // Euclidean distance in normalized screen units. Example: local (0.5, 0.5) and peer
            // (0.6, 0.5) give dx 0.1 and dist 0.1. With threshold 0.15 this triggers with
            // direction "right"; dx of 0 or less reports "left".
            var dist = MathF.Sqrt(dx * dx + dy * dy);

            // The cooldown is checked only for peers inside the threshold, because &&
            // short-circuits.
            if (dist < threshold && CanTrigger(EventType.ProximityAware, _localTtid, peer.Ttid))
            {
                SetCooldown(EventType.ProximityAware, _localTtid, peer.Ttid);
                var direction = dx > 0 ? "right" : "left";

                var payload = JsonSerializer.Serialize(new
                {
                    interactionType = "proximity_aware",
                    srcTtid         = _localTtid,
                    dstTtid         = peer.Ttid,
                    reason          = string.Empty,
                    direction       = direction,
                    distanceNorm    = dist,
                });

                await SendSocialEventAsync(peer.Ttid, "proximity_aware", payload, ct).ConfigureAwait(false);
                SpryLogger.Instance.Debug(Tag, $"ProximityAware → [{SafeShort(peer.Ttid)}] dist={dist:F3} dir={direction}");
            }
        }
    }

    /// <summary>
    /// 当角色接近窗口边缘时触发 Farewell（发送给所有在线对等体）。
    /// </summary>
    public async Task CheckFarewellAsync(string edgeDirection, CancellationToken ct = default)
    {
        if (!_running || _interactionFrequency == "none") return;

        var peers = GetOnlinePeerTtids();
        if (peers.Count == 0) return;

        // Built once and shared by all peers; only the per-peer cooldown decides who receives it.
        var payload = JsonSerializer.Serialize(new
        {
            interactionType = "farewell_approaching",
            srcTtid         = _localTtid,
            edge            = edgeDirection,
        });

        foreach (var ttid in peers)
        {
            if (CanTrigger(EventType.Farewell, _localTtid, ttid))
            {
                SetCooldown(EventType.Farewell, _localTtid, ttid);
                await SendSocialEventAsync(ttid, "farewell_approaching", payload, ct).ConfigureAwait(false);
            }
        }

        // The count is all online peers, including those skipped because of cooldown.
        SpryLogger.Instance.Debug(Tag, $"Farewell 广播 → {peers.Count} peers，edge={edgeDirection}");
    }

    // ── 冷却机制 ─────────────────────────────────────────────────────────────

    public bool CanTrigger(string eventType, string srcTtid, string dstTtid)
    {
        if (!_running) return false;
        // "none" 模式下仅允许 SideBySide 和 Summon（用户手动触发）
        if (_interactionFrequency == "none" && eventType != EventType.SideBySide && eventType != EventType.Summon)
            return false;

        var key    = CooldownKey(eventType, srcTtid, dstTtid);
        // A missing key or a past expiry allows the event. Expired entries are later overwritten,
        // never removed.
        return !_cooldowns.TryGetValue(key, out var until) || DateTime.UtcNow >= until;
    }

    private void SetCooldown(string eventType, string srcTtid, string dstTtid)
    {
        // Only event types listed in DefaultCooldownSec get a cooldown, so side_by_side and follow
        // never block themselves.
        if (!DefaultCooldownSec.TryGetValue(eventType, out var baseSec)) return;
        var effective = baseSec * _cooldownMultiplier;
        var now       = DateTime.UtcNow;
        // DateTime.AddSeconds throws beyond DateTime.MaxValue. Comparing against the remaining
        // seconds clamps huge values, such as a float.MaxValue multiplier, to MaxValue.
        var until     = effective >= (DateTime.MaxValue - now).TotalSeconds ? DateTime.MaxValue : now.AddSeconds(effective);
        _cooldowns[CooldownKey(eventType, srcTtid, dstTtid)] = until;
    }

    private float GetEffectiveCooldown(string eventType)
    {
        if (DefaultCooldownSec.TryGetValue(eventType, out var baseSec))
            return MathF.Min(baseSec * _cooldownMultiplier, float.MaxValue);
        return 0f;
    }

    /// <summary>
    /// Source and destination both form part of the key, so A→B and B→A cool down independently.
    /// </summary>
    private static string CooldownKey(string evType, string src, string dst) =>
        $"{evType}:{src}:{dst}";

    // ── 收发 ─────────────────────────────────────────────────────────────────

    private async Task SendSocialEventAsync(string dstTtid, string interactionType, string bodyJson, CancellationToken ct)
    {
        // The body travels as a JSON string inside data, so the receiver parses it twice. type is
        // the numeric enum value.
        var envelope = JsonSerializer.Serialize(new
        {
            type    = (int)TTNetMessageType.SocialInteraction,
            srcTtid = _localTtid,
            dstTtid,
            interactionType,
            data    = bodyJson,
        });

        try
        {
            // Every exception, including cancellation, is logged and swallowed, so callers never
            // see a failed send.
            await TTNetFacade.Instance.SendDirectAsync(dstTtid, envelope, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"SendSocialEvent [{interactionType}] → [{SafeShort(dstTtid)}] 失败: {ex.Message}");
        }
    }

    private async Task NotifyLocalUnityAsync(string eventType, string bodyJson, CancellationToken ct)
    {
        // Without a callback the event is dropped. The method name sent is "tt.social." followed
        // by the event type.
        if (UnityIpcCallback is null) return;
        try
        {
            await UnityIpcCallback("tt.social." + eventType, bodyJson).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"Unity IPC 回调 [{eventType}] 失败: {ex.Message}");
        }
    }

    // ── 跟随位置广播循环 ─────────────────────────────────────────────────────

    private async Task BroadcastFollowPositionLoopAsync(string targetTtid, CancellationToken ct)
    {
        // 位置广播间隔 5s（跨设备，避免流量压力）
        var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            // PeriodicTimer ticks first after 5 seconds, so the first update lags the follow start
            // by that much. The payload uses fixed coordinates rather than PeerPositionProvider.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Lets the loop end after an unfollow or dispose even if its token was never
                // cancelled.
                if (!_running || !_followRelations.ContainsKey(_localTtid)) break;

                var payload = JsonSerializer.Serialize(new
                {
                    interactionType = "position_update",
                    srcTtid         = _localTtid,
                    normX           = 0.5f,
                    normY           = 1.0f - 0.0f,
                    direction       = 0,
                });
                await SendSocialEventAsync(targetTtid, "follow", payload, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        finally { timer.Dispose(); }
    }

    // ── SideBySide 位置计算 ──────────────────────────────────────────────────

    private static List<object> BuildSideBySidePositions(IReadOnlyList<string> ttids)
    {
        var count   = ttids.Count + 1; // +本机
        // Example with two peers: count 3 and spacing about 0.233 give normX 0.15, 0.383 and
        // 0.617, with "local" last. count/2 is 1, so only index 0 faces right.
        var spacing = 0.7f / Math.Max(count, 1);
        const float start = 0.15f;

        var list = new List<object>(count);
        for (var i = 0; i < count; i++)
        {
            var ttid = i < ttids.Count ? ttids[i] : "local";
            list.Add(new
            {
                ttid        = ttid,
                normX       = start + i * spacing,
                normY       = 1.0f - 0.0f,
                facingDir   = i < count / 2 ? "right" : "left",
                direction   = 0,
            });
        }
        return list;
    }

    // ── 远端入站消息处理 ─────────────────────────────────────────────────────

    /// <summary>
    /// 处理来自对等体的社交互动 JSON 消息，解析后发布到事件总线。
    /// </summary>
    public Task HandleRemoteSocialEventAsync(string srcTtid, string rawJson, CancellationToken ct)
    {
        if (!_running) return Task.CompletedTask;
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            var root = doc.RootElement;

            // A missing interactionType becomes "unknown". A data value that is not a JSON string
            // makes GetString throw, and the catch below only logs it.
            var interactionType = root.TryGetProperty("interactionType", out var tv)
                ? tv.GetString() ?? "unknown" : "unknown";
            var dataStr = root.TryGetProperty("data", out var dv) ? dv.GetString() : null;
            // A missing or null dstTtid defaults to the local TTID, so the subscriber below will
            // forward the event to Unity.
            var dstTtid = root.TryGetProperty("dstTtid", out var dst) ? dst.GetString() ?? _localTtid : _localTtid;

            SpryLogger.Instance.Debug(Tag, $"SocialEvent [{interactionType}] from [{SafeShort(srcTtid)}] → [{SafeShort(dstTtid)}]");

            // 发布到事件总线
            TTNetEventBus.Instance.Publish(new SocialInteractionEvent(srcTtid, dstTtid, interactionType, dataStr));
        }
        catch (Exception ex)
        {
            SpryLogger.Warning(Tag, $"HandleRemoteSocialEventAsync parse error: {ex.Message}");
        }
        return Task.CompletedTask;
    }

    // ── 事件订阅 ─────────────────────────────────────────────────────────────

    private void SubscribeToEvents()
    {
        var bus = TTNetEventBus.Instance;

        // 订阅社交接收事件（来自远端，路由到本地 Unity）
        _subs.Add(bus.Subscribe<SocialInteractionEvent>(e =>
        {
            // Local delivery happens only through this bus handler; events published for other
            // targets stop here.
            if (e.DstTtid != _localTtid) return; // 非本地目标，忽略
            SpryLogger.Instance.Debug(Tag, $"收到 SocialEvent [{e.InteractionType}] from [{SafeShort(e.SrcTtid)}]");
            // A null payload is sent to Unity as "{}". The call is not awaited, and
            // NotifyLocalUnityAsync logs its own failures.
            _ = NotifyLocalUnityAsync(e.InteractionType, e.ExtraData ?? "{}", default);
        }));

        // 场景预设触发时，更新互动模式
        _subs.Add(bus.Subscribe<ScenePresetTriggeredEvent>(e =>
        {
            // An unknown preset id leaves the current interaction mode unchanged.
            var preset = ScenePresetStore.Instance.GetById(e.PresetId);
            if (preset is not null)
                ApplyInteractionMode(preset.Interaction);
        }));
    }

    // ── 工具 ─────────────────────────────────────────────────────────────────

    private static IReadOnlyList<string> GetOnlinePeerTtids()
    {
        var snap = TTPeerRegistry.Instance.GetAll();
        return snap.Where(n => n.State == TTNodeState.Online).Select(n => n.Ttid).ToList();
    }

    private static string SafeShort(string? ttid)
    {
        if (ttid is null) return "null";
        // Keeps only the first 8 characters for log lines; shorter values are printed whole.
        return ttid.Length >= 8 ? ttid[..8] : ttid;
    }

    // ── 事件类型常量，便于外部引用 ────────────────────────────────────────────

    public static class EventType
    {
        /// <summary>
        /// These strings double as interactionType values in payloads and as the first part of each
        /// cooldown key.
        /// </summary>
        public const string ProximityAware     = "proximity_aware";
        public const string Summon             = "summon";
        public const string Greeting           = "greeting";
        public const string Follow             = "follow";
        public const string SideBySide         = "side_by_side";
        public const string Farewell           = "farewell_approaching";
    }
}
