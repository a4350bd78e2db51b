/*
 * Watches peer handshakes and established links, resending Hello on timeout and dropping links
 * that fall silent. StartAsync stores three callbacks and subscribes to node state events. After a
 * Hello is sent, BeginHandshakeTracking starts one background timer per ttid, which resends Hello
 * with growing waits and finally disconnects and reconnects. When a node reports Online,
 * OnNodeStateChanged ends that tracking and starts a periodic silence probe, which
 * RecordMessageReceived keeps alive; Disconnected, Error and Offline cancel both. The two
 * concurrent dictionaries keyed by ttid are the shared state, and each record's own cancellation
 * source is how other paths stop its timer.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Transport;

namespace BRINOTRO.TrayTool.TTNet.Plus.Arbiter;

/// <summary>
/// Timeout & Dead Connection Detection.
///
/// 實作場景 4 (Hello timeout) + 場景 2 (broken pipe dead conn detection)。
///
/// 防護機制：
/// 1. Hello timeout（預設 5s/attempt × 3）
/// 2. Dead conn probe（預設每 5min 靜默 → 斷線 reconnect）
///
/// 事件鏈：
/// - NodeStateChangedEvent(Online)                     → 清除 timeout tracking，開始 dead conn monitor
/// - HandshakeTimeoutEvent                             → 重送 Hello 或放棄後 reconnect
/// - DeadConnectionDetectedEvent                      → 斷線並觸發 reconnect
/// </summary>
public sealed class TTNetPlusHandshakeMonitor : IAsyncDisposable
{
    private const string Tag = "[TTNetPlusHandshakeMonitor]";

    // ── 預設值 ──
    private int _helloTimeoutSec = 5;
    private int _helloMaxRetries = 3;
    private int _deadProbeIntervalMin = 5;
    /// <summary>
    /// Never reassigned, so the give-up path waits 10 seconds before reconnecting.
    /// </summary>
    private int _reconnectDelaySec = 10;
    /// <summary>
    /// Callbacks supplied by StartAsync: resend Hello, disconnect a peer by ttid, and connect by
    /// ttid, IP and port. They are null before start and after disposal, and each use checks for
    /// null.
    /// </summary>
    private Func<string, CancellationToken, Task>? _sendHelloAsync;
    private Func<string, Task>? _disconnectAsync;
    private Func<string, string, int, CancellationToken, Task>? _connectAsync;
    // ── Handshake tracking ──
    private readonly ConcurrentDictionary<string, HandshakeRecord> _handshakes = new();

    // ── Dead conn monitoring ──
    private readonly ConcurrentDictionary<string, DeadConnRecord> _deadMonitors = new();

    // ── 背景 timer（用 ConcurrentBag 保留引用防止 fire-and-forget）──
    private readonly ConcurrentBag<Task> _backgroundTasks = new();

    // ── 生命週期 ──
    private int _started;
    /// <summary>
    /// _started and _disposed are 0/1 flags switched with Interlocked.Exchange, so only the first
    /// StartAsync and the first DisposeAsync do work. Neither flag is reset, so a disposed instance
    /// cannot be started again.
    /// </summary>
    private int _disposed;
    private IDisposable? _stateChangedSub;
    /// <summary>
    /// Linked to the caller's token in StartAsync. Its token is passed to every timer and probe, so
    /// cancelling it, or the caller's token, stops all of them.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Lazy builds one instance on first access, even under concurrent access, and the private
    /// constructor allows no other.
    /// </summary>
    private static readonly Lazy<TTNetPlusHandshakeMonitor> _instance = new(() => new TTNetPlusHandshakeMonitor());

    private TTNetPlusHandshakeMonitor() { }

    /// <summary>Singleton instance. Created on first access.</summary>
    public static TTNetPlusHandshakeMonitor Instance => _instance.Value;

    // ─────────────────────────────── Public API ────────────────────────────────

    /// <summary>
    /// 啟動 monitor。
    /// </summary>
    /// <param name="sendHelloAsync">Callback to send Hello (retry).</param>
    /// <param name="disconnectAsync">Callback to disconnect a peer.</param>
    /// <param name="connectAsync">Callback to reconnect a peer.</param>
    /// <param name="helloTimeoutSec">Default 5s.</param>
    /// <param name="helloMaxRetries">Default 3.</param>
    /// <param name="deadProbeIntervalMin">Default 5min.</param>
    /// <param name="ct">External cancellation.</param>
    public Task StartAsync(
        Func<string, CancellationToken, Task> sendHelloAsync,
        Func<string, Task> disconnectAsync,
        Func<string, string, int, CancellationToken, Task> connectAsync,
        int helloTimeoutSec = 5,
        int helloMaxRetries = 3,
        int deadProbeIntervalMin = 5,
        CancellationToken ct = default)
    {
        // Exchange returns the old value, so a second call sees 1 and returns without replacing
        // callbacks or subscribing again.
        if (Interlocked.Exchange(ref _started, 1) == 1)
        {
            TTNetLogger.Warning(TTNetTag.Plus, $"{Tag} Already started, skip.");
            return Task.CompletedTask;
        }

        _sendHelloAsync = sendHelloAsync;
        _disconnectAsync = disconnectAsync;
        _connectAsync = connectAsync;
        // Values below 1 are raised to 1; for example, helloTimeoutSec 0 becomes 1 second and
        // deadProbeIntervalMin -3 becomes 1 minute.
        _helloTimeoutSec = Math.Max(1, helloTimeoutSec);
        _helloMaxRetries = Math.Max(1, helloMaxRetries);
        _deadProbeIntervalMin = Math.Max(1, deadProbeIntervalMin);

        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // 訂閱 NodeStateChangedEvent 來偵測 handshake 完成/失敗
        _stateChangedSub = TTNetEventBus.Instance.Subscribe<NodeStateChangedEvent>(OnNodeStateChanged);

        TTNetLogger.Info(TTNetTag.Plus,
            $"{Tag} Started. HelloTimeout={_helloTimeoutSec}s " +
            $"MaxRetries={_helloMaxRetries} DeadProbe={_deadProbeIntervalMin}min");

        return Task.CompletedTask;
    }

    /// <summary>
    /// 開始追蹤新的 Hello Handshake。
    /// 應在送出 Hello 後立即呼叫。
    /// </summary>
    public void BeginHandshakeTracking(string ttid, string ipAddress, int port)
    {
        // Calls after DisposeAsync or before StartAsync are ignored, so no timer starts without
        // callbacks and a cancellation source.
        if (Volatile.Read(ref _disposed) == 1) return;
        if (Volatile.Read(ref _started) == 0) return;  // 未啟動時不追蹤
        if (string.IsNullOrEmpty(ttid)) return;

        // A ttid that is already tracked keeps its running timer and retry count. Only the address
        // used by a later reconnect is updated, so calling this again after a resend does not
        // restart the countdown.
        if (_handshakes.TryGetValue(ttid, out var existingHandshake))
        {
            // 更新 IP/Port
            existingHandshake.IpAddress = ipAddress;
            existingHandshake.Port = port;
            TTNetLogger.Debug(TTNetTag.Plus,
                $"{Tag} Handshake already tracked for {SafeShort(ttid)}…, IP/Port refreshed.");
            return;
        }

        var record = new HandshakeRecord
        {
            Ttid = ttid,
            IpAddress = ipAddress,
            Port = port,
            SentAt = DateTime.UtcNow
        };

        // TryAdd settles races between two callers for the same ttid: only the caller that inserts
        // starts a timer, and the other returns quietly.
        if (_handshakes.TryAdd(ttid, record))
        {
            TTNetLogger.Info(TTNetTag.Plus,
                $"{Tag} Tracking handshake for {SafeShort(ttid)}… " +
                $"(timeout={_helloTimeoutSec}s maxRetries={_helloMaxRetries})");

            // 非阻塞執行 timeout 計時
            var ct = _cts?.Token ?? default;
            // Passing ct to Task.Run means the timer never starts if the monitor is already
            // cancelled. The task is kept in _backgroundTasks so DisposeAsync can wait for it.
            var task = Task.Run(() => RunHandshakeTimerAsync(record, ct), ct);
            _backgroundTasks.Add(task);
        }
    }

    /// <summary>
    /// 記錄收到訊息（用於重置 dead conn timer）。
    /// 應在每次從該節點收到 WebSocket 資料時呼叫。
    /// </summary>
    public void RecordMessageReceived(string ttid)
    {
        // Only refreshes a probe that exists. Messages that arrive before the handshake completes,
        // or after the probe has ended, change nothing.
        if (_deadMonitors.TryGetValue(ttid, out var rec))
        {
            rec.LastMessageAt = DateTime.UtcNow;
        }
    }

    // ─────────────────────────── Hello Timeout Timer ───────────────────────────

    private async Task RunHandshakeTimerAsync(HandshakeRecord record, CancellationToken outerCt)
    {
        // Cancelling either the monitor's source or the record's own TimerCts ends the wait. The
        // record is disposed, and so cancelled, when the node comes Online or drops, which is how
        // a finished handshake stops its timer.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(outerCt, record.TimerCts.Token);
        var ct = linked.Token;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // retryCount==0 → 首次等 _helloTimeoutSec；retryCount>0 → backoff
                var waitSec = record.RetryCount == 0
                    ? _helloTimeoutSec
                    : BackoffSec(record.RetryCount);
                // With the defaults the waits are 5 s first, then BackoffSec(1)=5,
                // BackoffSec(2)=10 and BackoffSec(3)=20. Hello is resent after the first three
                // timeouts, and the fourth, about 40 s after tracking began, gives up.
                await Task.Delay(TimeSpan.FromSeconds(waitSec), ct).ConfigureAwait(false);

                if (ct.IsCancellationRequested) break;

                // Timeout expired without response
                record.RetryCount++;
                // RetryCount is raised before the check, so with a maximum of 3 the timeouts
                // numbered 1 to 3 retry and number 4 gives up.
                bool willRetry = record.RetryCount <= _helloMaxRetries;

                TTNetLogger.Warning(TTNetTag.Plus,
                    $"{Tag} Hello timeout #{record.RetryCount}/{_helloMaxRetries} " +
                    $"for {SafeShort(record.Ttid)}… willRetry={willRetry}");

                // Publish timeout event
                TTNetEventBus.Instance.Publish(
                    new HandshakeTimeoutEvent(record.Ttid, record.RetryCount, willRetry));

                // The give-up handler gets outerCt rather than the linked token. It disposes the
                // record, which cancels the linked token, and the linked source is disposed when
                // this method returns, so only monitor shutdown can cancel its reconnect wait. The
                // task is not added to _backgroundTasks, so DisposeAsync does not wait for it.
                if (!willRetry)
                {
                    // GiveUp — fire-and-forget with Task.Run for non-blocking disconnect
                    _ = Task.Run(() => HandleHandshakeGiveupAsync(record, outerCt), outerCt);
                    break;
                }

                // RETRY: resend Hello
                try
                {
                    if (_sendHelloAsync != null)
                    {
                        await _sendHelloAsync(record.Ttid, ct).ConfigureAwait(false);
                    }
                    // SentAt moves only after a successful send, so the duration reported on
                    // completion is measured from the last Hello that went out.
                    record.SentAt = DateTime.UtcNow;
                    TTNetLogger.Info(TTNetTag.Plus,
                        $"{Tag} Hello retried #{record.RetryCount} → {SafeShort(record.Ttid)}…");
                }
                catch (OperationCanceledException) { return; }
                catch (Exception resendEx)
                {
                    // A failed resend is only logged. The loop goes on to the next, longer wait
                    // and counts the next timeout as usual.
                    TTNetLogger.Error(TTNetTag.Plus,
                        $"{Tag} Hello retry send failed for {SafeShort(record.Ttid)}…: {resendEx.Message}");
                }
            }
        }
        catch (OperationCanceledException) { /* Expected: timer cancelled */ }
        catch (Exception ex)
        {
            TTNetLogger.Error(TTNetTag.Plus,
                $"{Tag} RunHandshakeTimer error for {SafeShort(record.Ttid)}…: {ex.Message}");
        }
    }

    /// <summary>
    /// retryIndex is the number of timeouts so far and is at least 1 here, giving 2^(n-1) × 5
    /// seconds; for example, n=3 gives 4 × 5 = 20.
    /// </summary>
    private static int BackoffSec(int retryIndex) => (int)Math.Pow(2, retryIndex - 1) * 5;  // 5, 10, 20, 40...

    private async Task HandleHandshakeGiveupAsync(HandshakeRecord record, CancellationToken ct)
    {
        TTNetLogger.Warning(TTNetTag.Plus,
            $"{Tag} Handshake failed after {_helloMaxRetries} retries " +
            $"for {SafeShort(record.Ttid)}… → disconnecting, will retry in {_reconnectDelaySec}s.");

        // Removing the entry first lets a later BeginHandshakeTracking for the same ttid start a
        // fresh record with a retry count of 0.
        _handshakes.TryRemove(record.Ttid, out _);
        record.Dispose();

        // Disconnect
        try
        {
            if (_disconnectAsync != null)
            {
                await _disconnectAsync(record.Ttid).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"{Tag} Disconnect failed for {SafeShort(record.Ttid)}…: {ex.Message}");
        }

        // Wait then reconnect
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(_reconnectDelaySec), ct).ConfigureAwait(false);
            // The reconnect uses the address last stored by BeginHandshakeTracking. An empty IP or
            // a port of 0 or less skips it and leaves the peer disconnected.
            if (!string.IsNullOrEmpty(record.IpAddress) && record.Port > 0 && _connectAsync != null)
            {
                TTNetLogger.Info(TTNetTag.Plus,
                    $"{Tag} Reconnecting to {SafeShort(record.Ttid)}… @ {record.IpAddress}:{record.Port}");
                await _connectAsync(record.Ttid, record.IpAddress, record.Port, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Plus,
                $"{Tag} Reconnect error for {SafeShort(record.Ttid)}…: {ex.Message}");
        }
    }

    // ──────────────────────────── Dead Conn Monitor ────────────────────────────

    /// <summary>
    /// 開始 dead connection 監控（handshake 完成後自動呼叫）。
    /// </summary>
    private void StartDeadConnectionMonitor(string ttid)
    {
        if (Volatile.Read(ref _disposed) == 1) return;
        // One probe per ttid, so a repeated Online for a node already probed does not start a
        // second loop.
        if (_deadMonitors.ContainsKey(ttid)) return;  // 已在監控

        // LastMessageAt starts at the current time, so the first tick measures silence from the
        // moment the handshake completed.
        var rec = new DeadConnRecord
        {
            Ttid = ttid,
            LastMessageAt = DateTime.UtcNow
        };

        if (_deadMonitors.TryAdd(ttid, rec))
        {
            var ct = _cts?.Token ?? default;
            var task = Task.Run(() => RunDeadConnectionMonitorAsync(rec, ct), ct);
            _backgroundTasks.Add(task);

            TTNetLogger.Debug(TTNetTag.Plus,
                $"{Tag} Dead-conn monitor started for {SafeShort(ttid)}…" +
                $" (probe every {_deadProbeIntervalMin}min)");
        }
    }

    private async Task RunDeadConnectionMonitorAsync(DeadConnRecord rec, CancellationToken ct)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, rec.ProbeCts.Token);
        var token = linked.Token;

        try
        {
            var interval = TimeSpan.FromMinutes(_deadProbeIntervalMin);
            using var timer = new PeriodicTimer(interval);

            // WaitForNextTickAsync throws OperationCanceledException when the token is cancelled,
            // which is how a state change or disposal ends the probe.
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                // Silence is compared with the probe interval itself, so detection takes between
                // one and two intervals. With 5 min, a last message 1 min after a tick is 4 min
                // old at the next tick and 9 min old at the one after, which then triggers.
                var silentDuration = DateTime.UtcNow - rec.LastMessageAt;

                // 檢查是否靜默超時
                if (silentDuration >= interval)
                {
                    TTNetLogger.Warning(TTNetTag.Plus,
                        $"{Tag} Dead-conn detected: {SafeShort(rec.Ttid)}… " +
                        $"silent for {silentDuration.TotalMinutes:F1}min → triggering reconnect.");

                    // Only a disconnect is requested here; no connect call is made, and acting on
                    // the published action is left to subscribers of DeadConnectionDetectedEvent.
                    TTNetEventBus.Instance.Publish(
                        new DeadConnectionDetectedEvent(rec.Ttid, DeadConnAction.ReconnectTriggered));

                    // Remove rec, dispose, then trigger disconnect
                    _deadMonitors.TryRemove(rec.Ttid, out _);
                    rec.Dispose();

                    if (_disconnectAsync != null)
                    {
                        try
                        {
                            await _disconnectAsync(rec.Ttid).ConfigureAwait(false);
                        }
                        catch
                        {
                            // Disconnect failed; dead conn detection triggered but reconnect uncertain
                        }
                    }
                    // The loop ends after one detection. A new probe starts only when a later
                    // Online removes a fresh handshake record for this ttid.
                    break;
                }
            }
        }
        catch (OperationCanceledException) { /* Expected: probe cancelled */ }
        catch (Exception ex)
        {
            TTNetLogger.Error(TTNetTag.Plus,
                $"{Tag} DeadConnMonitor error for {SafeShort(rec.Ttid)}…: {ex.Message}");
        }
    }

    // ──────────────────────── State Change Handler ─────────────────────────

    private void OnNodeStateChanged(NodeStateChangedEvent e)
    {
        // Fire-and-forget handler，Disposed 時僅跳出避免 ObjectDisposedException
        if (Volatile.Read(ref _disposed) == 1) return;

        // Online is how handshake completion is seen. A tracked record becomes a
        // HandshakeCompletedEvent and a silence probe, while an Online for an untracked ttid only
        // refreshes an existing probe.
        switch (e.NewState)
        {
            case TTNodeState.Online:
                // Handshake 完成！清除 timeout tracking，開始 dead conn monitor
                if (_handshakes.TryRemove(e.Ttid, out var record))
                {
                    // Measured from SentAt, the last Hello sent, in whole milliseconds. The
                    // record's fields stay readable after Dispose, which only cancels and releases
                    // its token source.
                    var duration = (int)(DateTime.UtcNow - record.SentAt).TotalMilliseconds;
                    record.Dispose();

                    TTNetLogger.Info(TTNetTag.Plus,
                        $"{Tag} Handshake completed for {SafeShort(e.Ttid)}… " +
                        $"duration={duration}ms retries={record.RetryCount}");

                    TTNetEventBus.Instance.Publish(
                        new HandshakeCompletedEvent(e.Ttid, duration, record.RetryCount));

                    // 開始 dead conn 監控
                    StartDeadConnectionMonitor(e.Ttid);
                }
                else
                {
                    // 非本 monitor 管理的 handshake，
                    // 記錄收到訊息用於 dead conn 偵測。
                    RecordMessageReceived(e.Ttid);
                }
                break;

            // Any of these three states stops both the probe and a pending handshake timer for the
            // ttid by disposing the records, which cancels their tokens.
            case TTNodeState.Disconnected:
            case TTNodeState.Error:
            case TTNodeState.Offline:
                // 清除監控（如果有的話）
                if (_deadMonitors.TryRemove(e.Ttid, out var deadRec))
                {
                    deadRec.Dispose();
                    TTNetLogger.Debug(TTNetTag.Plus,
                        $"{Tag} Dead-conn monitor stopped for {SafeShort(e.Ttid)}… " +
                        $"(state→{e.NewState})");
                }
                if (_handshakes.TryRemove(e.Ttid, out var handshakeRec))
                {
                    handshakeRec.Dispose();
                    TTNetLogger.Debug(TTNetTag.Plus,
                        $"{Tag} Handshake tracking cleared for {SafeShort(e.Ttid)}… " +
                        $"(state→{e.NewState})");
                }
                break;
        }
    }

    // ──────────────────────────────── Helpers ──────────────────────────────────

    /// <summary>當前正在追蹤的 handshake 數量。</summary>
    public int ActiveHandshakeCount => _handshakes.Count;

    /// <summary>當前正在監控的 dead conn 數量。</summary>
    public int DeadMonitorCount => _deadMonitors.Count;

    // ──────────────────────────────── Disposal ──────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        TTNetLogger.Info(TTNetTag.Plus, "[TTNetPlusHandshakeMonitor] Disposing…");

        // Cancelling first stops every timer, every probe loop and any give-up still waiting to
        // reconnect, before the records and callbacks are cleared.
        _cts?.Cancel();

        foreach (var (_, record) in _handshakes)
            record.Dispose();
        _handshakes.Clear();

        foreach (var (_, rec) in _deadMonitors)
            rec.Dispose();
        _deadMonitors.Clear();

        // After unsubscribing, no further state events reach OnNodeStateChanged, which also
        // returns early once _disposed is set.
        _stateChangedSub?.Dispose();
        _stateChangedSub = null;

        // Callbacks are cleared, so a loop still finishing sees null and skips the send,
        // disconnect or connect.
        _sendHelloAsync = null;
        _disconnectAsync = null;
        _connectAsync = null;

        // 等待所有 background timer 完成（最多 2s）
        var pendingTasks = _backgroundTasks.ToArray();
        if (pendingTasks.Length > 0)
        {
            try
            {
                // The wait is capped at 2 seconds. A timeout is logged and other failures from the
                // tasks are ignored, so disposal always goes on to release the cancellation
                // source.
                await Task.WhenAll(pendingTasks).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                TTNetLogger.Warning(TTNetTag.Plus,
                    $"{Tag} DisposeAsync: {pendingTasks.Length} background tasks did not complete within 2s (best-effort).");
            }
            catch { /* Swallow */ }
        }

        _cts?.Dispose();
        _cts = null;

        TTNetLogger.Info(TTNetTag.Plus, "[TTNetPlusHandshakeMonitor] Disposed.");
        await Task.CompletedTask.ConfigureAwait(false);
    }

    // ──────────────────────────── Private Helpers ──────────────────────────────

    /// <summary>安全縮短 TTID 供日誌使用，避免 null/短字串 IndexOutOfRangeException。</summary>
    private static string SafeShort(string? s) => string.IsNullOrEmpty(s) ? "(null)" : s[..Math.Min(8, s.Length)];

    // ──────────────────────────── Inner Classes ─────────────────────────────────

    /// <summary>記錄單一 Hello Handshake 的狀態。</summary>
    private sealed class HandshakeRecord : IDisposable
    {
        public string Ttid { get; init; } = string.Empty;
        /// <summary>
        /// IpAddress and Port are settable so that a repeated BeginHandshakeTracking can point the
        /// eventual reconnect at a new address.
        /// </summary>
        public string IpAddress { get; set; } = string.Empty;
        public int Port { get; set; }
        public DateTime SentAt { get; set; } = DateTime.UtcNow;
        public int RetryCount { get; set; }
        /// <summary>
        /// RunHandshakeTimerAsync links this with the monitor's token, so disposing the record
        /// stops that record's timer.
        /// </summary>
        public CancellationTokenSource TimerCts { get; } = new();

        public void Dispose()
        {
            // Cancel on an already disposed source throws ObjectDisposedException. A record can be
            // disposed by more than one path, such as a state change and DisposeAsync, and the try
            // keeps the second call quiet.
            try { TimerCts.Cancel(); } catch { }
            TimerCts.Dispose();
        }
    }

    /// <summary>記錄單一 Dead Connection Monitor 的狀態。</summary>
    private sealed class DeadConnRecord : IDisposable
    {
        public string Ttid { get; init; } = string.Empty;
        /// <summary>
        /// Written by RecordMessageReceived and read on each probe tick.
        /// </summary>
        public DateTime LastMessageAt { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Linked into RunDeadConnectionMonitorAsync, and Dispose cancels it to end that loop.
        /// </summary>
        public CancellationTokenSource ProbeCts { get; } = new();

        public void Dispose()
        {
            try { ProbeCts.Cancel(); } catch { }
            ProbeCts.Dispose();
        }
    }
}
