/*
 * Turns TTNet events from the shared event bus into tray balloon notifications. Start subscribes
 * seven handlers once and stores the optional config, which gates the discovery, offline and
 * health toasts, and DisposeAsync releases those subscriptions. Each handler filters its event on
 * auto-trust pairings, non-local elections, an active cohort, config switches or a health
 * cooldown, then calls ShowToast, which logs tray failures rather than passing them on. The health
 * handler keeps a shared tick timestamp across calls and updates it with compare-exchange, so
 * racing updates read from the same timestamp do not both raise an alert.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Pro.Co;
using BRINOTRO.TrayTool.Tray;

using ToolTipIcon = System.Windows.Forms.ToolTipIcon;

namespace BRINOTRO.TrayTool.TTNet;

/// <summary>
/// TTNet 通知协调器：订阅 <see cref="TTNetEventBus"/>，将网络事件翻译为系统通知。
///
/// 设计：
///   - 配对请求 → 气泡通知（需要用户确认 PIN）
///   - 节点发现 → 轻量提示（可配置）
///   - 健康警报 → 系统警告（可配置）
///
/// 使用：
/// <code>
/// TTNetNotificationService.Instance.Start();
/// // 停止时:
/// await TTNetNotificationService.Instance.DisposeAsync();
/// </code>
/// </summary>
public sealed class TTNetNotificationService : IAsyncDisposable
{
    private const string Tag = "[TTNetNotificationService]";

    /// <summary>
    /// May stay null; then both opt-in toasts stay off and the health cooldown falls back to 300
    /// seconds.
    /// </summary>
    private TTNetConfig _config;

    /// <summary>获取全局单例。</summary>
    public static TTNetNotificationService Instance => _instance.Value;

    // ── 字段 ──────────────────────────────────────────────────────────────

    private int _disposed;
    /// <summary>
    /// Set to 1 by the first Start and never reset, so any later Start call returns without effect,
    /// even one with a different config.
    /// </summary>
    private int _started;
    /// <summary>
    /// Holds one handle per subscription made in Start; DisposeAsync disposes and then clears them.
    /// </summary>
    private readonly List<IDisposable> _subs = new();
    private readonly object _startLock = new();

    // Cooldown tracking for health alerts
    private long _lastHealthAlertTicks = DateTime.MinValue.ToBinary();

    // ── 构造 ──────────────────────────────────────────────────────────────

    private TTNetNotificationService() { }

    // ── 生命周期 ──────────────────────────────────────────────────────────

    /// <summary>
    /// 启动通知订阅。
    /// </summary>
    public void Start(TTNetConfig? config = null)
    {
        // A disposed service is never started, because _disposed stays 1 once set.
        if (Volatile.Read(ref _disposed) == 1) return;
        if (Interlocked.Exchange(ref _started, 1) == 1) return;

        _config = config;

        var bus = TTNetEventBus.Instance;

        _subs.Add(bus.Subscribe<PairingRequestedEvent>(OnPairingRequested));
        _subs.Add(bus.Subscribe<PairingCompletedEvent>(OnPairingCompleted));
        _subs.Add(bus.Subscribe<PairingFailedEvent>(OnPairingFailed));
        _subs.Add(bus.Subscribe<NodeDiscoveredEvent>(OnNodeDiscovered));
        _subs.Add(bus.Subscribe<NodeStateChangedEvent>(OnNodeStateChanged));
        _subs.Add(bus.Subscribe<TTNetHealthUpdatedEvent>(OnHealthUpdated));
        _subs.Add(bus.Subscribe<CoordinatorElectedEvent>(OnCoordinatorElected));

        TTNetLogger.Info(TTNetTag.Facade,
            $"[TTNetNotificationService] Started, subscribed to 7 event types.");
    }

    // ── 事件处理 ──────────────────────────────────────────────────────────

    private void OnPairingRequested(PairingRequestedEvent evt)
    {
        if (evt.IsAutoTrust) return; // 静默配对不弹通知

        ShowToast(
            "TTNet 配对请求",
            $"节点 「{evt.DisplayName}」 请求与本机配对。请在诊断面板确认 PIN。",
            ToolTipIcon.Info,
            durationMs: 5000);
    }

    private void OnPairingCompleted(PairingCompletedEvent evt)
    {
        if (evt.IsAutoTrust) return;

        // Success toasts are suppressed while the cohort bridge reports an active cohort; the
        // coordinator toast uses the same check.
        if (TTNetProCoCohortSessionLeaderBridge.Instance.IsCohortActive)
            return;

        ShowToast(
            "TTNet 配对成功",
            $"已成功与 「{evt.DisplayName}」 建立信任。",
            ToolTipIcon.Info,
            durationMs: 3000);
    }

    private void OnPairingFailed(PairingFailedEvent evt)
    {
        ShowToast(
            "TTNet 配对失败",
            $"与 「{evt.DisplayName}」 配对失败：{evt.ReasonCode}",
            ToolTipIcon.Warning,
            durationMs: 3000);
    }

    private void OnNodeDiscovered(NodeDiscoveredEvent evt)
    {
        // 仅当显式开启 NotifyNewPeerDiscovery 时才弹气泡
        if (!(_config?.Advanced.NotifyNewPeerDiscovery ?? false)) return;

        ShowToast(
            "TTNet 发现新节点",
            $"发现 「{evt.DisplayName}」（{evt.IpAddress}:{evt.Port}）",
            ToolTipIcon.Info,
            durationMs: 3000);
    }

    private void OnNodeStateChanged(NodeStateChangedEvent evt)
    {
        // 仅在节点变为 Offline 且配置允许时通知
        if (evt.NewState != TTNodeState.Offline) return;
        if (!(_config?.Advanced.NotifyPeerOffline ?? false)) return;

        // Only the first eight characters of the TTID are shown, followed by an ellipsis in the
        // text.
        ShowToast(
            "TTNet 节点离线",
            $"节点 TTID={SafeShort(evt.Ttid)}… 已离线。",
            ToolTipIcon.Warning,
            durationMs: 3000);
    }

    private void OnHealthUpdated(TTNetHealthUpdatedEvent evt)
    {
        // 仅当健康分低于 0.4 时告警
        if (evt.HealthScore >= 0.4) return;

        // 检查冷却时间
        var cooldownSec = _config?.Advanced.HealthAlertCooldownSec ?? 300;
        if (cooldownSec < 0) return; // 负值 = 关闭告警

        var now = DateTime.UtcNow;
        var nowTicks = now.ToBinary();

        // CAS 保证原子性
        var last = Interlocked.Read(ref _lastHealthAlertTicks);
        // The DateTime.MinValue sentinel means no alert has been raised yet, so the first low
        // score always passes this block; a cooldown of 0 skips the time check entirely.
        if (cooldownSec > 0 && last != DateTime.MinValue.ToBinary())
        {
            var lastDt = DateTime.FromBinary(last);
            // Example: the last alert was at 10:00:00 with the default 300 s cooldown; an update
            // at 10:03:00 gives 180 s < 300 and is dropped, while one at 10:05:01 passes.
            if ((now - lastDt).TotalSeconds < cooldownSec)
                return; // 冷却中
        }

        // The swap succeeds only if the stored value still equals the one read above; a thread
        // that lost the race returns without a toast, so two concurrent low scores raise one
        // alert.
        if (Interlocked.CompareExchange(ref _lastHealthAlertTicks, nowTicks, last) != last)
            return; // Another thread CAS'ed first (expected under high concurrency)

        // P0 formats the score as a whole percentage, so 0.35 is shown as about 35%.
        ShowToast(
            "TTNet 健康警报",
            $"网络健康状态：{evt.HealthLabel}（{evt.HealthScore:P0}）" +
            $"  在线 {evt.OnlinePeers}/{evt.TotalPeers} 节点",
            ToolTipIcon.Warning,
            durationMs: 5000);
    }

    private void OnCoordinatorElected(CoordinatorElectedEvent evt)
    {
        if (!evt.IsLocalNode) return;

        if (TTNetProCoCohortSessionLeaderBridge.Instance.IsCohortActive)
            return;

        ShowToast(
            "TTNet Coordinator 选出",
            $"本机已被选为局域网 Coordinator（Score={evt.Score}）",
            ToolTipIcon.Info,
            durationMs: 3000);
    }

    // ── 工具 ──────────────────────────────────────────────────────────────

    private static void ShowToast(
        string title,
        string message,
        ToolTipIcon icon     = ToolTipIcon.Info,
        int durationMs            = 3000)
    {
        // Exceptions from the tray manager are logged as warnings and not rethrown, so a failed
        // toast does not escape into the event handler that called it.
        try
        {
            TrayIconManager.Instance.ShowToast(title, message, icon, durationMs);
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Facade,
                $"[TTNetNotificationService] ShowToast failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the first 8 characters, or the whole string when it is shorter; for example, a
    /// 12-character TTID becomes its first 8 characters.
    /// </summary>
    private static string SafeShort(string s) =>
        s.Length >= 8 ? s[..8] : s;

    // ── IAsyncDisposable ──────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // Interlocked.Exchange 保证只 Dispose 一次（被多次调用时无副作用）
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;

        TTNetLogger.Info(TTNetTag.Facade,
            "[TTNetNotificationService] Disposing…");

        foreach (var sub in _subs)
        {
            // Each subscription is disposed on its own, and an exception from one is swallowed so
            // the rest are still released.
            try { sub.Dispose(); } catch { /* swallow */ }
        }
        _subs.Clear();
    }
    /// <summary>
    /// Lazy builds the single instance on first access to Instance; its default thread-safe mode
    /// lets only one thread run the factory.
    /// </summary>
    private static readonly Lazy<TTNetNotificationService> _instance =
        new(() => new TTNetNotificationService());
}
