/*
 * Tracks whether the peer process on the IPC link is alive by sending periodic health pings and
 * timing the matching pongs. HealthMonitor subscribes to IpcClient.MessageReceived in its
 * constructor, and Start launches a background loop. Once per HealthPingIntervalSecs, the loop
 * records a ping id with its send time and publishes the ping through VoiceIpcPublisher. Each
 * service_health_pong is matched to those ids to compute an RTT for RttStats, refresh the
 * last-pong time and raise OnUnityOnline on an offline-to-online change. The loop raises
 * OnUnityOffline when no pong has arrived within UnityOfflineTimeoutSecs, and Dispose stops the
 * loop and unsubscribes.
 */
using System.Collections.Generic;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// RTT 统计工具类。
/// </summary>
public sealed class RttStats
{
    /// <summary>
    /// Only the average uses this window; min and max cover every sample since the last Reset.
    /// </summary>
    private const int MaxSamples = 20;

    public long LastRttMs { get; private set; }
    /// <summary>
    /// Starts at long.MaxValue so the first Record always replaces it; ToString shows that value
    /// until then.
    /// </summary>
    public long MinRttMs { get; private set; } = long.MaxValue;
    public long MaxRttMs { get; private set; }
    public double AvgRttMs { get; private set; }
    public int SampleCount => _samples.Count;

    private readonly Queue<long> _samples = new(MaxSamples);

    public void Record(long rttMs)
    {
        LastRttMs = rttMs;
        if (rttMs < MinRttMs) MinRttMs = rttMs;
        if (rttMs > MaxRttMs) MaxRttMs = rttMs;

        // Keeps the last 20 values. After 21 records the first is dropped, and the average becomes
        // the sum of samples 2 to 21 divided by 20.
        _samples.Enqueue(rttMs);
        if (_samples.Count > MaxSamples) _samples.Dequeue();

        long sum = 0;
        foreach (var s in _samples) sum += s;
        AvgRttMs = (double)sum / _samples.Count;
    }

    public void Reset()
    {
        _samples.Clear();
        LastRttMs = 0;
        MinRttMs = long.MaxValue;
        MaxRttMs = 0;
        AvgRttMs = 0;
    }

    public override string ToString()
        => $"RTT last={LastRttMs}ms avg={AvgRttMs:F0}ms min={MinRttMs}ms max={MaxRttMs}ms n={SampleCount}";
}

/// <summary>
/// Unity ↔ TrayTool IPC 心跳监控。
///
/// 原理：
///   每隔 N 秒向 Unity 发送健康 ping，
///   Unity 应答 service_health_pong（携带 ping_id / original_sent_ms）。
///   本类据此检测 Unity 是否在线，并统计 RTT（往返时间）。
///   超过离线阈值未收到 pong 时触发 OnUnityOffline，恢复时触发 OnUnityOnline。
/// </summary>
public sealed class HealthMonitor : IDisposable
{
    private readonly VoiceConfig      _config;
    private readonly IpcClient        _ipc;
    private readonly VoiceIpcPublisher _publisher;

    /// <summary>
    /// Written by both the ping loop and the MessageReceived handler, and read through
    /// IsUnityOnline; it starts false.
    /// </summary>
    private volatile bool _unityOnline;
    private volatile bool _disposed;
    private bool          _started;
    private CancellationTokenSource? _cts;

    // 诊断前缀
    private const string Tag = "[HealthMonitor]";

    // 跟踪已发送的 ping，用于关联 pong 计算 RTT
    private readonly Dictionary<string, long> _pendingPings = new();
    /// <summary>
    /// Guards _pendingPings, which the ping loop and the pong handler both touch.
    /// </summary>
    private readonly object _pingLock = new();

    // 最后一次 pong 接收时间（用于超时判定）
    private DateTime _lastPongAt = DateTime.MinValue;

    public RttStats Stats { get; } = new();

    public event Action? OnUnityOffline;
    public event Action? OnUnityOnline;

    public HealthMonitor(IpcClient ipc, VoiceConfig config, VoiceIpcPublisher publisher)
    {
        _ipc       = ipc;
        _config    = config;
        _publisher = publisher;
        // Subscribed at construction, so pongs are processed even before Start and after Stop,
        // until Dispose.
        _ipc.MessageReceived += OnMessageReceived;
    }

    public bool IsUnityOnline => _unityOnline;

    // ─── 生命周期 ──────────────────────────────────────────────

    public void Start()
    {
        if (_started || _disposed) return;
        _started = true;
        _cts = new CancellationTokenSource();
        // Fire-and-forget; exceptions are handled inside the loop itself.
        _ = RunPingLoopAsync(_cts.Token);
    }

    public void Stop()
    {
        _started = false;
        // The loop ends at its next delay. Because _started is cleared, a later Start creates a
        // new token source and loop.
        _cts?.Cancel();
        _cts = null;
    }

    // ─── Ping 循环 ─────────────────────────────────────────────

    private async Task RunPingLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && !_disposed)
        {
            try
            {
                // The first ping goes out one full interval after Start, not immediately.
                await Task.Delay(TimeSpan.FromSeconds(_config.HealthPingIntervalSecs), ct);

                if (_ipc.State != IpcConnectionState.Connected)
                {
                    // While disconnected, no pings are recorded, but the offline check still runs so
                    // a lost connection is reported once the timeout passes.
                    CheckOfflineTimeout();
                    continue;
                }

                // "ping-" (5 chars), a 13-digit millisecond timestamp and "-" take 19 characters,
                // so the cut to 24 keeps 5 hex digits of the GUID.
                var pingId = $"ping-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}-{Guid.NewGuid():N}"[..24];
                var sentMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                // Recorded before publishing, so even a very fast pong finds its send time.
                lock (_pingLock)
                    _pendingPings[pingId] = sentMs;

                _publisher.PublishHealthPing(pingId);

                // 超时离线判定
                CheckOfflineTimeout();
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // 单次 ping 失败不终止循环
            }
        }
    }

    private void CheckOfflineTimeout()
    {
        if (_lastPongAt == DateTime.MinValue)
        {
            // Since _unityOnline starts false, a peer that has never answered is never marked
            // online, and no offline event fires for it.
            return; // 从未收到 pong（Unity 可能刚启动）
        }

        var elapsed = (DateTime.UtcNow - _lastPongAt).TotalSeconds;
        // Fires only on an online-to-offline change. With a 10 s timeout, a last pong 12 s ago and
        // the peer online, the event fires once; later checks do nothing until a pong marks it
        // online again.
        if (elapsed > _config.UnityOfflineTimeoutSecs && _unityOnline)
        {
            _unityOnline = false;
            OnUnityOffline?.Invoke();
        }
    }

    // ─── 消息处理 ──────────────────────────────────────────────

    private void OnMessageReceived(IpcMessage msg)
    {
        if (msg.Type != "service_health_pong") return;

        var payload = msg.GetData<ServiceHealthPongPayload>();
        if (payload is null) return;

        var receivedMs  = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var originalMs  = payload.OriginalSentMs;

        // The id is removed whether or not it was found, so a repeated pong for the same id falls
        // back to OriginalSentMs.
        lock (_pingLock)
        {
            // 优先使用本地记录的发送时间，找不到时用 pong 携带的 OriginalSentMs
            if (_pendingPings.TryGetValue(payload.PingId, out var sentMs))
            {
                originalMs = sentMs;
            }
            _pendingPings.Remove(payload.PingId);
        }

        // For example, a ping recorded at 1000 ms and a pong received at 1045 ms give an RTT of 45
        // ms.
        var rtt = receivedMs - originalMs;
        Stats.Record(rtt);
        _lastPongAt = DateTime.UtcNow;

        var wasOffline = !_unityOnline;
        _unityOnline = true;

        // Raised only on the transition, on whatever thread delivers MessageReceived.
        if (wasOffline)
        {
            OnUnityOnline?.Invoke();
        }
    }

    // ─── 诊断报告 ──────────────────────────────────────────────

    /// <summary>获取当前健康状态诊断字符串（供日志页显示）</summary>
    public string GetStatusReport()
    {
        // Shows 从未 until the first pong arrives.
        var timeSince = _lastPongAt == DateTime.MinValue
            ? "从未"
            : $"{(DateTime.UtcNow - _lastPongAt).TotalSeconds:F0}s 前";

        return $"{Tag} unity={(_unityOnline ? "在线" : "离线")} lastPong={timeSince} {Stats}";
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Stop cancels the loop before the handler is unsubscribed.
        Stop();
        _ipc.MessageReceived -= OnMessageReceived;
    }

    /// <summary>
    /// Ids of 12 characters or fewer are returned unchanged; longer ones are cut to their first 12.
    /// </summary>
    private static string Short(string id) => id.Length > 12 ? id[..12] : id;
}
