/*
 * Scores the overall health of TTNet peers on a timer. StartAsync creates a timer that fires at
 * once and then every 15 seconds. Each tick builds a report, caches it as LatestReport, stores its
 * score in the diagnostics store and, when peers exist, publishes it on the event bus.
 * GenerateReport reads every peer from the registry along with the latency samples the diagnostics
 * store holds for it. From these it works out each peer's round-trip and loss figures, then an
 * overall score between 0 and 1 that maps to a label. Start and dispose are guarded by interlocked
 * flags, so each runs its work at most once.
 */
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Registry;

namespace BRINOTRO.TrayTool.TTNet.Diagnostics;

public sealed class PeerHealthEntry
{
    public string                       Ttid          { get; init; } = string.Empty;
    public string                       Alias         { get; init; } = string.Empty;
    public TTNodeState                  State         { get; init; }
    public int                          RttMs         { get; init; }
    public int                          AvgRttMs      { get; init; }
    public int                          PacketLossEst { get; init; }
    public IReadOnlyList<LatencySample> LatencyHistory { get; init; } = Array.Empty<LatencySample>();
}

public sealed class TTNetHealthReport
{
    public DateTime                 GeneratedAt   { get; init; }
    public int                      TotalPeers    { get; init; }
    public int                      OnlinePeers   { get; init; }
    public int                      DegradedPeers { get; init; }
    public int                      OfflinePeers  { get; init; }
    public int                      AvgRttMs      { get; init; }
    public int                      MaxRttMs      { get; init; }
    public double                   HealthScore   { get; init; }
    public string                   HealthLabel   { get; init; } = string.Empty;
    public IReadOnlyList<PeerHealthEntry> Peers   { get; init; } = Array.Empty<PeerHealthEntry>();

    /// <summary>
    /// Thresholds are checked from the top down. For example, 0.85 gives Good, exactly 0.4 gives
    /// Degraded, and 0.39 gives Critical.
    /// </summary>
    public static string ComputeLabel(double score) => score switch
    {
        >= 0.9  => "Excellent",
        >= 0.7  => "Good",
        >= 0.4  => "Degraded",
        _       => "Critical",
    };
}

public sealed class TTNetHealthService : IAsyncDisposable
{
    private const string Tag = "[TTNetHealthService]";
    private const int    IntervalMs = 15000;

    private static readonly Lazy<TTNetHealthService> _instance = new(() => new TTNetHealthService());
    public  static TTNetHealthService Instance => _instance.Value;

    private Timer?                    _timer;
    /// <summary>
    /// Set to 1 by DisposeAsync. Ticks and a later StartAsync check it and return without doing
    /// anything.
    /// </summary>
    private int                       _disposed;
    private int                       _started;
    private CancellationToken         _ct;
    /// <summary>
    /// Volatile, so a thread reading LatestReport sees the report most recently assigned by a tick.
    /// </summary>
    private volatile TTNetHealthReport? _latestReport;
    public   TTNetHealthReport? LatestReport => _latestReport;

    private TTNetHealthService() { }

    public Task StartAsync(CancellationToken ct = default)
    {
        if (Volatile.Read(ref _disposed) == 1) return Task.CompletedTask;
        // Only the first call stores the token and creates the timer. Later calls return at once,
        // even when they pass a different token.
        if (Interlocked.Exchange(ref _started, 1) == 1) return Task.CompletedTask;

        _ct = ct;
        TTNetLogger.Info(TTNetTag.Facade, $"{Tag} Starting (interval={IntervalMs}ms)…");
        // A due time of zero runs the first tick straight away on a thread-pool thread. After that
        // it repeats every IntervalMs.
        _timer = new Timer(OnTick, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(IntervalMs));
        return Task.CompletedTask;
    }

    private void OnTick(object? _)
    {
        if (Volatile.Read(ref _disposed) == 1) return;
        // The token is checked per tick only. Cancelling skips the work but leaves the timer
        // firing until DisposeAsync.
        if (_ct.IsCancellationRequested)       return;

        try
        {
            var report = GenerateReport();
            _latestReport = report;
            TTNetDiagStore.Instance.RecordHealthSnapshot(report.HealthScore, report.HealthLabel);

            // NoNodes reports are still cached and recorded in the store but are not published.
            if (report.HealthLabel != "NoNodes")
                TTNetEventBus.Instance.Publish(
                    new TTNetHealthUpdatedEvent(report.HealthScore, report.HealthLabel,
                        report.OnlinePeers, report.TotalPeers, report.AvgRttMs));

            TTNetLogger.Info(TTNetTag.Facade,
                $"{Tag} Health={report.HealthLabel} ({report.HealthScore:F2})" +
                $" Online={report.OnlinePeers}/{report.TotalPeers} AvgRtt={report.AvgRttMs}ms");
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so the timer keeps running and the next tick
            // tries again.
            TTNetLogger.Error(TTNetTag.Facade, $"{Tag} OnTick error: {ex.Message}");
        }
    }

    public TTNetHealthReport GenerateReport()
    {
        var nodes = TTPeerRegistry.Instance.GetAll();
        // With no peers, the score is 1.0 but the label is the special NoNodes rather than
        // Excellent.
        if (nodes.Count == 0)
        {
            return new TTNetHealthReport
            {
                GeneratedAt   = DateTime.UtcNow,
                TotalPeers    = 0,
                OnlinePeers   = 0,
                DegradedPeers = 0,
                OfflinePeers  = 0,
                AvgRttMs      = 0,
                MaxRttMs      = 0,
                HealthScore   = 1.0,
                HealthLabel   = "NoNodes",
                Peers         = Array.Empty<PeerHealthEntry>(),
            };
        }

        var entries = new List<PeerHealthEntry>(nodes.Count);
        int rttSum   = 0, rttMax = 0, rttCount = 0;

        foreach (var node in nodes)
        {
            var history = TTNetDiagStore.Instance.GetLatencyHistory(node.Ttid);
            // Lost samples carry no usable round-trip time. The average and last RTT use only
            // received samples, while loss is measured against the whole history.
            var valid   = history.Where(s => !s.IsLost).ToList();
            int avgRtt  = valid.Count > 0 ? (int)valid.Average(s => s.Ms) : 0;
            int lastRtt = valid.Count > 0 ? (int)valid.Last().Ms : 0;
            int lost    = history.Count(s => s.IsLost);
            // For example, 3 lost of 20 samples gives 15%. 1 lost of 20 gives 5%, which does not
            // exceed the 5% penalty threshold below.
            int lossPct = history.Count > 0 ? (int)Math.Round((double)lost / history.Count * 100) : 0;

            // Peers whose average is 0, such as those with no received samples, are left out of
            // the overall average and maximum.
            if (avgRtt > 0) { rttSum += avgRtt; rttCount++; if (avgRtt > rttMax) rttMax = avgRtt; }

            entries.Add(new PeerHealthEntry
            {
                Ttid          = node.Ttid,
                Alias         = node.DisplayName,
                State         = node.State,
                RttMs         = lastRtt,
                AvgRttMs      = avgRtt,
                PacketLossEst = lossPct,
                LatencyHistory = history,
            });
        }

        // Max only guards the division. The list is non-empty here, so this equals the node count.
        int total     = Math.Max(nodes.Count, 1);
        int online    = nodes.Count(n => n.State == TTNodeState.Online);
        int degraded  = nodes.Count(n => n.State == TTNodeState.Degraded);
        int offline   = nodes.Count(n => n.State == TTNodeState.Offline);
        int avgRttAll = rttCount > 0 ? rttSum / rttCount : 0;

        // Worked example: 4 peers, 3 online and 1 degraded, gives 0.75 − 0.1 × 1/4 = 0.725. One
        // peer averaging 250 ms takes off 0.05 more, giving 0.675, which is labelled Degraded.
        double score = (double)online / total;
        // The degraded penalty is skipped when there is only one peer.
        if (total > 1 && degraded > 0)
            score -= 0.1 * (double)degraded / total;
        foreach (var pe in entries)
        {
            if (pe.AvgRttMs > 200) score -= 0.05;
            if (pe.PacketLossEst > 5) score -= 0.1;
        }
        // Per-peer penalties can push the score below zero, and it is clamped to the range 0 to 1.
        score = Math.Clamp(score, 0.0, 1.0);

        var label = TTNetHealthReport.ComputeLabel(score);

        return new TTNetHealthReport
        {
            GeneratedAt   = DateTime.UtcNow,
            TotalPeers    = nodes.Count,
            OnlinePeers   = online,
            DegradedPeers = degraded,
            OfflinePeers  = offline,
            AvgRttMs      = avgRttAll,
            MaxRttMs      = rttMax,
            HealthScore   = score,
            HealthLabel   = label,
            Peers         = entries,
        };
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds. Setting the flag before disposing the timer makes any tick
        // that starts meanwhile return early.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        TTNetLogger.Info(TTNetTag.Facade, $"{Tag} Disposing…");

        if (_timer is not null)
        {
            // Disposing the timer asynchronously completes only after any callback already running
            // has finished.
            await _timer.DisposeAsync().ConfigureAwait(false);
            _timer = null;
        }
    }
}
