/*
 * Collects TTNet diagnostics in memory for live display and reporting. The logger pushes each
 * written entry here, and network code records connection events, per-peer latency samples and
 * message counts. The health service stores a score each tick and reads latency back when it
 * scores peers. Each bounded queue has its own lock and drops its oldest item once over capacity,
 * while the running totals use Interlocked so they can be bumped without locking. Readers get
 * copied lists they can enumerate after the lock is released. GenerateReport merges these copies
 * with the logger's level settings into markdown text, and Reset clears the log, event and latency
 * buffers and zeroes the counters.
 */
using System.Text;

namespace BRINOTRO.TrayTool.TTNet.Diagnostics;

/// <summary>
/// Runtime diagnostics store for TTNet subsystem.
///
/// Maintains in-memory ring buffers of:
///   - Recent log entries (last N)
///   - Live traffic counters (messages in / out, errors)
///   - Per-peer latency history (ping samples)
///   - Connection event log (last N events)
///
/// Thread-safe.
///
/// Singleton.
/// </summary>
public sealed class TTNetDiagStore
{
    /// <summary>
    /// Lazy builds the one instance on first access to Instance, with thread-safe initialisation by
    /// default, so the logger, the health service and the network code all share the same buffers
    /// and counters.
    /// </summary>
    private static readonly Lazy<TTNetDiagStore> _inst = new(() => new TTNetDiagStore());
    public static TTNetDiagStore Instance => _inst.Value;

    // ── Log ring buffer ───────────────────────────────────────────────────────
    private readonly object              _logLock = new();
    /// <summary>
    /// Capacity is one over the limit because Push enqueues before trimming, so the queue briefly
    /// holds MaxLogEntries + 1 items without having to grow.
    /// </summary>
    private readonly Queue<TTNetLogEntry> _logRing = new(MaxLogEntries + 1);
    public  const  int                   MaxLogEntries = 1000;

    // ── Connection events ─────────────────────────────────────────────────────
    private readonly object                   _evtLock  = new();
    /// <summary>
    /// Sized like the log ring: one slot over the limit for the enqueue-then-trim step in
    /// RecordConnEvent.
    /// </summary>
    private readonly Queue<TTNetConnEvent>    _evtRing  = new(MaxConnEvents + 1);
    public  const  int                        MaxConnEvents = 200;

    // ── Traffic counters ──────────────────────────────────────────────────────
    private long _totalMsgIn;
    private long _totalMsgOut;
    private long _totalErrors;
    private long _totalConnections;
    private long _totalDisconnections;
    private long _totalMigrations;

    // ── Per-peer latency history ───────────────────────────────────────────────
    private readonly object _latLock = new();
    /// <summary>
    /// Keyed by peer TTID. A queue is created on a peer's first sample and kept until Reset, so a
    /// peer that stops reporting keeps its last samples here.
    /// </summary>
    private readonly Dictionary<string, Queue<LatencySample>> _latency = new();
    public  const  int MaxLatencySamplesPerPeer = 20;

    // ── Health timeline ring buffer ──────────────────────────────────────────
    private readonly object _healthLock = new();
    /// <summary>
    /// Holds up to 60 health scores. At the health service's 15-second tick, that is about the last
    /// 15 minutes.
    /// </summary>
    private readonly Queue<(DateTime At, double Score, string Label)> _healthHistory = new(60);

    /// <summary>
    /// Uptime base in milliseconds from the monotonic tick counter, so changes to the wall clock do
    /// not affect SessionUptimeMs. Reset sets it again.
    /// </summary>
    private long _sessionStartTick = Environment.TickCount64;

    /// <summary>
    /// Both events are raised after the lock is released, on the thread that recorded the item. A
    /// handler's exception is swallowed, so a failing subscriber cannot break logging or event
    /// recording.
    /// </summary>
    public event EventHandler<TTNetLogEntry>? NewEntry;
    public event EventHandler<TTNetConnEvent>? NewConnEvent;

    private TTNetDiagStore() { }

    // ── Push log entry (called by TTNetLogger) ────────────────────────────────
    public void Push(TTNetLogEntry entry)
    {
        lock (_logLock)
        {
            // Enqueue, then trim from the oldest end. With 1000 entries held, a new push makes
            // 1001, and one Dequeue drops the oldest entry.
            _logRing.Enqueue(entry);
            while (_logRing.Count > MaxLogEntries) _logRing.Dequeue();
        }
        // Counted outside the lock and independently of the ring, so entries at Error or above
        // still count in TotalErrors after they have aged out of the buffer.
        if (entry.Level >= TTNetLogLevel.Error) Interlocked.Increment(ref _totalErrors);
        try { NewEntry?.Invoke(this, entry); }
        catch { }
    }

    // ── Record connection event ───────────────────────────────────────────────
    public void RecordConnEvent(
        string            peerTtid,
        string            peerName,
        TTNetConnEventType evtType,
        string?           detail    = null,
        long              latencyMs = 0)
    {
        // Stamped with local time, the same clock the logger uses for log lines, so events and log
        // entries line up in the report.
        var evt = new TTNetConnEvent
        {
            Time      = DateTime.Now,
            PeerTtid  = peerTtid,
            PeerName  = peerName,
            EventType = evtType,
            Detail    = detail,
            LatencyMs = latencyMs,
        };
        lock (_evtLock)
        {
            _evtRing.Enqueue(evt);
            while (_evtRing.Count > MaxConnEvents) _evtRing.Dequeue();
        }
        // Only these three event types feed counters. Any other type is stored in the ring and
        // raised to subscribers but not counted.
        switch (evtType)
        {
            case TTNetConnEventType.Connected:          Interlocked.Increment(ref _totalConnections);    break;
            case TTNetConnEventType.Disconnected:       Interlocked.Increment(ref _totalDisconnections); break;
            case TTNetConnEventType.MigrationCompleted: Interlocked.Increment(ref _totalMigrations);     break;
        }
        try { NewConnEvent?.Invoke(this, evt); }
        catch { }
    }

    // ── Record latency sample for a peer ─────────────────────────────────────
    public void RecordLatency(string peerTtid, long latencyMs, bool isLost = false)
    {
        var sample = new LatencySample { At = DateTime.Now, Ms = latencyMs, IsLost = isLost };
        lock (_latLock)
        {
            // A peer's first sample creates its queue. The capacity is one over the limit since
            // the trim follows the enqueue, and the queue keeps the newest 20 samples.
            if (!_latency.TryGetValue(peerTtid, out var q))
            {
                q = new Queue<LatencySample>(MaxLatencySamplesPerPeer + 1);
                _latency[peerTtid] = q;
            }
            q.Enqueue(sample);
            while (q.Count > MaxLatencySamplesPerPeer) q.Dequeue();
        }
    }

    // ── Increment message counters ────────────────────────────────────────────
    public void IncrementMsgIn()  => Interlocked.Increment(ref _totalMsgIn);
    public void IncrementMsgOut() => Interlocked.Increment(ref _totalMsgOut);

    /// <summary>
    /// Called once per health-service tick. Only the newest 60 snapshots are kept.
    /// </summary>
    public void RecordHealthSnapshot(double score, string label)
    {
        lock (_healthLock)
        {
            _healthHistory.Enqueue((DateTime.Now, score, label));
            while (_healthHistory.Count > 60) _healthHistory.Dequeue();
        }
    }

    public IReadOnlyList<(DateTime At, double Score, string Label)> GetHealthHistory()
    {
        lock (_healthLock)
        {
            // Returns a copy so the caller can enumerate it without holding the lock.
            return _healthHistory.ToList();
        }
    }

    // ── Public accessors ──────────────────────────────────────────────────────

    /// <summary>Returns a snapshot of log entries, newest last.</summary>
    public List<TTNetLogEntry> GetRecentLogs(
        int               count     = 200,
        TTNetTag?         tagFilter = null,
        TTNetLogLevel     minLevel  = TTNetLogLevel.Trace)
    {
        // Filters first, then takes the newest count matches. For example, with count 50 and
        // minLevel Warn, the last 50 warnings or worse are returned even when Info lines are
        // interleaved among them. A null tagFilter matches every tag.
        lock (_logLock)
            return _logRing
                .Where(e => e.Level >= minLevel && (tagFilter == null || e.Tag == tagFilter))
                .TakeLast(count)
                .ToList();
    }

    /// <summary>Returns a snapshot of connection events, newest last.</summary>
    public List<TTNetConnEvent> GetRecentConnEvents(int count = 50, string? peerTtidFilter = null)
    {
        // Same filter-then-take order as the log query. A null peerTtidFilter keeps events from
        // every peer.
        lock (_evtLock)
            return _evtRing
                .Where(e => peerTtidFilter == null || e.PeerTtid == peerTtidFilter)
                .TakeLast(count)
                .ToList();
    }

    /// <summary>Returns latency history for a peer (newest last).</summary>
    public List<LatencySample> GetLatencyHistory(string peerTtid)
    {
        // An unknown peer yields an empty list rather than null, so the health service treats it
        // as having no samples, with zero RTT and zero loss.
        lock (_latLock)
            return _latency.TryGetValue(peerTtid, out var q)
                ? q.ToList()
                : new List<LatencySample>();
    }

    /// <summary>Total aggregate stats snapshot.</summary>
    public DiagnosticsSnapshot GetSnapshot() => new()
    {
        TotalMsgIn         = Interlocked.Read(ref _totalMsgIn),
        TotalMsgOut        = Interlocked.Read(ref _totalMsgOut),
        TotalErrors        = Interlocked.Read(ref _totalErrors),
        TotalConnections   = Interlocked.Read(ref _totalConnections),
        TotalDisconn       = Interlocked.Read(ref _totalDisconnections),
        TotalMigrations    = Interlocked.Read(ref _totalMigrations),
        SessionUptimeMs    = Environment.TickCount64 - _sessionStartTick,
        LogBufferCount     = GetLogBufferCount(),
    };

    /// <summary>
    /// Reads the ring count under its lock. The counters in GetSnapshot are read one by one, so the
    /// fields are not captured as one atomic view.
    /// </summary>
    private int GetLogBufferCount()
    {
        lock (_logLock) return _logRing.Count;
    }

    // ── Export report ─────────────────────────────────────────────────────────

    /// <summary>
    /// Generates a full diagnostics report as a markdown string.
    /// Includes: system info, traffic stats, recent errors, recent events.
    /// </summary>
    public string GenerateReport(string localTtid, string appVersion)
    {
        var sb  = new StringBuilder();
        var now = DateTime.Now;
        var snap = GetSnapshot();
        // Integer division drops the fractional second. For example, 3,725,400 ms becomes 3725 s.
        var uptimeSec = snap.SessionUptimeMs / 1000;

        sb.AppendLine("# BRINOTRO TTNet Diagnostics Report");
        sb.AppendLine($"> Generated: {now:yyyy-MM-dd HH:mm:ss}  |  App: {appVersion}");
        sb.AppendLine();

        // System info
        sb.AppendLine("## 1. System Info");
        sb.AppendLine("| Field | Value |");
        sb.AppendLine("|---|---|");
        sb.AppendLine($"| Local TTID | `{localTtid}` |");
        sb.AppendLine($"| Machine | `{Environment.MachineName}` |");
        sb.AppendLine($"| OS | `{Environment.OSVersion}` |");
        sb.AppendLine($"| .NET | `{Environment.Version}` |");
        // 3725 s renders as 01h 02m 05s. Hours do not wrap at 24, so 90000 s shows as 25h.
        sb.AppendLine($"| Session Uptime | {uptimeSec / 3600:00}h {uptimeSec % 3600 / 60:00}m {uptimeSec % 60:00}s |");
        sb.AppendLine();

        // Traffic stats
        sb.AppendLine("## 2. Message Traffic");
        sb.AppendLine("| Metric | Value |");
        sb.AppendLine("|---|---|");
        sb.AppendLine($"| Msg In | {snap.TotalMsgIn:N0} |");
        sb.AppendLine($"| Msg Out | {snap.TotalMsgOut:N0} |");
        sb.AppendLine($"| Total Errors | {snap.TotalErrors:N0} |");
        sb.AppendLine($"| Connections | {snap.TotalConnections:N0} |");
        sb.AppendLine($"| Disconnections | {snap.TotalDisconn:N0} |");
        sb.AppendLine($"| Migrations Completed | {snap.TotalMigrations:N0} |");
        sb.AppendLine($"| Log Buffer Used | {snap.LogBufferCount}/{MaxLogEntries} |");
        sb.AppendLine();

        // Recent connection events
        sb.AppendLine("## 3. Recent Connection Events (last 30)");
        sb.AppendLine("| Time | Peer | Event | Detail | Latency |");
        sb.AppendLine("|---|---|---|---|---|");
        // The newest 30 events across all peers, oldest first within that set.
        var events = GetRecentConnEvents(30);
        if (events.Count == 0)
            sb.AppendLine("| — | — | No events recorded | — | — |");
        else
            foreach (var e in events)
            {
                var lat  = e.LatencyMs > 0 ? $"{e.LatencyMs}ms" : "—";
                // Escapes pipe characters so a detail cannot split the markdown table row into
                // extra columns.
                var det  = e.Detail?.Replace("|", "\\|") ?? "—";
                // With no recorded name, shows the first eight characters of the TTID followed by
                // an ellipsis.
                var name = string.IsNullOrEmpty(e.PeerName) ? SafeShort(e.PeerTtid) + "…" : e.PeerName;
                sb.AppendLine($"| {e.Time:HH:mm:ss.fff} | {name} | {e.EventType} | {det} | {lat} |");
            }
        sb.AppendLine();

        // Recent errors
        sb.AppendLine("## 4. Recent Errors & Warnings (last 50)");
        // Warn and above, newest 50. The pre-formatted Line strings are written inside a code
        // fence so their spacing is kept.
        var errs = GetRecentLogs(50, minLevel: TTNetLogLevel.Warn);
        if (errs.Count == 0)
            sb.AppendLine("_No warnings or errors._");
        else
        {
            sb.AppendLine("```");
            foreach (var e in errs)
                sb.AppendLine(e.Line);
            sb.AppendLine("```");
        }
        sb.AppendLine();

        // Log level config
        sb.AppendLine("## 5. Log Level Configuration");
        sb.AppendLine("| Subsystem | Effective Level |");
        sb.AppendLine("|---|---|");
        sb.AppendLine($"| Global | {TTNetLogger.Instance.GetGlobalLevel()} |");
        // Only tags with an override get a row. Every other tag follows the global level in the
        // row above.
        var overrides = TTNetLogger.Instance.GetOverridesSnapshot();
        // Iterating the enum instead of the dictionary lists overrides in the enum's value order.
        foreach (TTNetTag tag in Enum.GetValues<TTNetTag>())
            if (overrides.TryGetValue(tag, out var ov))
                sb.AppendLine($"| {tag} | {ov} _(override)_ |");
        sb.AppendLine();

        sb.AppendLine("---");
        sb.AppendLine("_Report generated by BRINOTRO TrayTool TTNet Diagnostics Engine_");

        return sb.ToString();
    }

    // ── Reset ─────────────────────────────────────────────────────────────────

    /// <summary>Clears all ring buffers and counters (e.g. for new session).</summary>
    public void Reset()
    {
        // Each buffer is cleared under its own lock, so a concurrent reader may see some buffers
        // already cleared and others not yet.
        lock (_logLock) _logRing.Clear();
        lock (_evtLock) _evtRing.Clear();
        lock (_latLock) _latency.Clear();
        Interlocked.Exchange(ref _totalMsgIn,         0);
        Interlocked.Exchange(ref _totalMsgOut,        0);
        Interlocked.Exchange(ref _totalErrors,        0);
        Interlocked.Exchange(ref _totalConnections,   0);
        Interlocked.Exchange(ref _totalDisconnections,0);
        Interlocked.Exchange(ref _totalMigrations,    0);
        // Uptime restarts from this moment.
        _sessionStartTick = Environment.TickCount64;
    }

    /// <summary>
    /// Returns at most eight characters. Shorter strings come back whole.
    /// </summary>
    private static string SafeShort(string s) => s.Length >= 8 ? s[..8] : s;
}

/// <summary>Aggregate snapshot of traffic counters. Immutable snapshot.</summary>
public sealed class DiagnosticsSnapshot
{
    public long TotalMsgIn          { get; init; }
    public long TotalMsgOut         { get; init; }
    public long TotalErrors         { get; init; }
    public long TotalConnections    { get; init; }
    public long TotalDisconn        { get; init; }
    public long TotalMigrations     { get; init; }
    /// <summary>
    /// Milliseconds since the store was created or last Reset.
    /// </summary>
    public long SessionUptimeMs     { get; init; }
    /// <summary>
    /// Entries in the log ring when the snapshot was taken, from 0 to MaxLogEntries.
    /// </summary>
    public int  LogBufferCount      { get; init; }
}
