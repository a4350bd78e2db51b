// SpryClaw/Infrastructure/HealthMonitor.cs
// Component health registry and monitoring subsystem.
// Tracks the health status of all GatewayClaw-managed components.
//
// Thread-safe: a lock guards the component dictionary and the latency average;
// counters use Interlocked / Volatile.
//
// Lock discipline: Reset() clears the dictionary under _lock, then writes counters with
// Volatile.Write → Interlocked.Exchange. Readers (GetSnapshot) acquire
// _lock for the dictionary, then read counters outside the lock via
// Volatile.Read / Interlocked.Read. This accepts eventual consistency
// for counters while dictionary access is strictly locked.

using System.Collections.Immutable;

namespace BRINOTRO.TrayTool.SpryClaw.Infrastructure;

/// <summary>
/// Immutable snapshot of the overall system health state.
/// Returned by <see cref="HealthMonitor.GetSnapshot"/> for thread-safe consumption.
/// </summary>
public sealed record HealthSnapshot(
    /// <summary>Aggregate health: worst component wins (Unhealthy > Degraded > Healthy > Unknown).</summary>
    ComponentHealth Overall,

    /// <summary>List of individual component statuses.</summary>
    ImmutableList<ComponentSnapshot> Components,

    /// <summary>True if Gateway WebSocket is currently connected.</summary>
    bool IsConnected,

    /// <summary>When the most recent Gateway connection was established (null if never connected).</summary>
    DateTime? LastConnectedAt,

    /// <summary>Total number of auto-reconnection attempts since last Reset.</summary>
    int TotalReconnects,

    /// <summary>Total messages received from Gateway since last Reset.</summary>
    long MessagesReceived,

    /// <summary>Total messages sent to Gateway since last Reset.</summary>
    long MessagesSent,

    /// <summary>Total message processing errors since last Reset.</summary>
    long MessagesErrored,

    /// <summary>Running average of Gateway RPC round-trip latency in milliseconds.</summary>
    double AvgRpcLatencyMs,

    /// <summary>Number of Copilot SDK sessions currently active.</summary>
    int ActiveSessionCount,

    /// <summary>Timestamp when this snapshot was generated.</summary>
    DateTime SnapshotTime
)
{
    /// <summary>
    /// Convenience: get a component status by name, or null if not registered.
    /// </summary>
    public ComponentSnapshot? GetComponent(string name)
    {
        // Linear scan over the list; names are unique because Report overwrites by key, so the
        // first match is the only one.
        foreach (var c in Components)
            if (c.Name == name) return c;
        return null;
    }
}

/// <summary>
/// Thread-safe health monitoring subsystem for SpryClaw.
/// Tracks component health, connection state, and message throughput.
///
/// Consumers call <see cref="GetSnapshot"/> for a point-in-time view.
/// Components call <see cref="Report"/> to update their own status.
///
/// Thread safety: dictionary mutations happen inside lock(<see cref="_lock"/>);
/// counters use Interlocked (writes) + Volatile/Interlocked (reads).
/// Reset() clears the dictionary under _lock, then writes counters. GetSnapshot() holds _lock for
/// the dictionary, then reads counters.
/// </summary>
public sealed class HealthMonitor
{
    // ── Singleton ──
    private static readonly Lazy<HealthMonitor> _instance = new(() => new HealthMonitor());
    public static HealthMonitor Instance => _instance.Value;

    // ── State (guarded by _lock) ──
    private readonly object _lock = new();
    private readonly Dictionary<string, ComponentSnapshot> _components = new();

    // ── Counters — Volatile reads/writes ──
    private int _totalReconnects;
    private int _activeSessionCount;
    private long _messagesReceived;
    private long _messagesSent;
    private long _messagesErrored;

    private bool _isConnected;
    private DateTime? _lastConnectedAt;
    private double _avgRpcLatencyMs;
    private const double LatencyAlpha = 0.2; // EMA smoothing factor

    /// <summary>
    /// Update the health status of a named component.
    /// Recording the same name overwrites the previous status.
    /// </summary>
    public void Report(string componentName, ComponentHealth health, string? detail = null)
    {
        var snapshot = new ComponentSnapshot(componentName, health, detail, DateTime.UtcNow);
        lock (_lock)
        {
            _components[componentName] = snapshot;
        }
    }

    // ── Connection state ──

    /// <summary>Mark Gateway connection as established.</summary>
    public void RecordConnected()
    {
        Volatile.Write(ref _isConnected, true);
        // Written without Volatile or the lock, unlike the flag above; a concurrent snapshot may
        // read the flag and this timestamp from different moments.
        _lastConnectedAt = DateTime.UtcNow;
    }

    /// <summary>Mark Gateway connection as lost.</summary>
    public void RecordDisconnected()
    {
        Volatile.Write(ref _isConnected, false);
    }

    /// <summary>Increment the auto-reconnect counter.</summary>
    public void RecordReconnect()
    {
        Interlocked.Increment(ref _totalReconnects);
    }

    // ── Message counters ──

    /// <summary>Increment the inbound message counter.</summary>
    public void RecordMessageReceived()
    {
        Interlocked.Increment(ref _messagesReceived);
    }

    /// <summary>Increment the outbound message counter.</summary>
    public void RecordMessageSent()
    {
        Interlocked.Increment(ref _messagesSent);
    }

    /// <summary>Increment the message error counter.</summary>
    public void RecordMessageError()
    {
        Interlocked.Increment(ref _messagesErrored);
    }

    // ── Latency ──

    /// <summary>
    /// Record an RPC round-trip latency sample using exponential moving average.
    /// Alpha = 0.2: 20% weight for new samples, 80% to historical average.
    /// </summary>
    public void RecordRpcLatency(double latencyMs)
    {
        // The read-modify-write of the double is not atomic, so it shares the dictionary lock;
        // Reset zeroes it under the same lock.
        lock (_lock)
        {
            // A stored average of exactly 0.0 means no sample yet, so the first sample seeds the
            // average directly instead of being diluted to 20%. Example: first sample 100 gives
            // 100, then a second sample of 50 gives 100*0.8 + 50*0.2 = 90.
            _avgRpcLatencyMs = _avgRpcLatencyMs == 0.0
                ? latencyMs
                : (_avgRpcLatencyMs * (1.0 - LatencyAlpha)) + (latencyMs * LatencyAlpha);
        }
    }

    // ── Session ──

    /// <summary>Update the count of active Copilot SDK sessions.</summary>
    public void SetActiveSessionCount(int count)
    {
        // Overwrites rather than increments: the caller supplies the absolute count.
        Volatile.Write(ref _activeSessionCount, count);
    }

    // ── Aggregation ──

    /// <summary>
    /// Get an immutable health snapshot representing current system state.
    /// </summary>
    public HealthSnapshot GetSnapshot()
    {
        ImmutableList<ComponentSnapshot> components;
        double rpcLatency;

        lock (_lock)
        {
            // Copies the values into an immutable list while locked, so callers never see the live
            // dictionary or later changes.
            components = [.. _components.Values];
            rpcLatency = _avgRpcLatencyMs;
        }

        // Read counters after releasing _lock — Volatile/Interlocked ensure visibility
        int reconnects = Volatile.Read(ref _totalReconnects);
        long mReceived = Interlocked.Read(ref _messagesReceived);
        long mSent = Interlocked.Read(ref _messagesSent);
        long mErrored = Interlocked.Read(ref _messagesErrored);
        int sessions = Volatile.Read(ref _activeSessionCount);
        bool connected = Volatile.Read(ref _isConnected);

        // Computed from the copied list outside the lock; it reflects exactly the components in
        // this snapshot.
        var overall = ComputeOverall(components);

        return new HealthSnapshot(
            overall, components, connected, _lastConnectedAt,
            reconnects, mReceived, mSent, mErrored,
            rpcLatency, sessions, DateTime.UtcNow);
    }

    /// <summary>
    /// Aggregate health status using worst-component-wins:
    /// Unhealthy > Degraded > Healthy > Unknown.
    /// </summary>
    private static ComponentHealth ComputeOverall(
        ImmutableList<ComponentSnapshot> components)
    {
        // Starts at Unknown, so an empty registry rates Unknown and a component reporting Unknown
        // never lowers a Healthy or Degraded result.
        ComponentHealth worst = ComponentHealth.Unknown;
        foreach (var c in components)
        {
            if (c.Health == ComponentHealth.Unhealthy)
                return ComponentHealth.Unhealthy; // early exit — can't get worse
            if (c.Health == ComponentHealth.Degraded)
                worst = ComponentHealth.Degraded;
            // Healthy only replaces Unknown, so a Degraded seen earlier in the list is kept.
            if (c.Health == ComponentHealth.Healthy && worst == ComponentHealth.Unknown)
                worst = ComponentHealth.Healthy;
        }
        return worst;
    }

    /// <summary>
    /// Clear all recorded state — remove components and reset counters.
    /// Useful for testing or full system restart.
    /// After Reset, all counters read as 0.
    /// </summary>
    public void Reset()
    {
        // Dictionary and latency are cleared together under the lock so a concurrent snapshot sees
        // either both old or both reset.
        lock (_lock)
        {
            _components.Clear();
            _avgRpcLatencyMs = 0.0;
        }
        // Counters are reset after the lock is released, so a snapshot taken during Reset may pair
        // an empty component list with old counter values.
        Volatile.Write(ref _isConnected, false);
        Volatile.Write(ref _totalReconnects, 0);
        Volatile.Write(ref _activeSessionCount, 0);
        Interlocked.Exchange(ref _messagesReceived, 0);
        Interlocked.Exchange(ref _messagesSent, 0);
        Interlocked.Exchange(ref _messagesErrored, 0);
        _lastConnectedAt = null;
    }
}
