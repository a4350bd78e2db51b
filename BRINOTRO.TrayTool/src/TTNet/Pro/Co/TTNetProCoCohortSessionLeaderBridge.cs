using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Pro.Co;

/// <summary>
/// Bridge between Cohort Session Leader and Coordinator.
///
/// ARCHITECTURE:
///   Passive when Cohort is inactive.
///   Active when Cohort joins — overrides Coordinator from Session Leader.
///   Restores to CoordinatorService when Cohort dissolves.
///
/// LIFECYCLE:
///   1. Start          : bridge subscribes to leader / joined / dissolving events.
///   2. Node joins Cohort  : bridge becomes active and overrides Coordinator.
///   3. Leader changes     : bridge updates Coordinator identity via OverrideCoordinator.
///   4. Cohort dissolves   : bridge clears its state and calls OverrideCoordinator(null).
///
/// DATA FLOW:
///   Cohort bus: SessionLeaderChanged → bridge → OverrideCoordinator?.Invoke(leaderTtid)
///
/// PERSISTENCE:
///   None. All state is in-memory.
/// </summary>
public sealed class TTNetProCoCohortSessionLeaderBridge : IAsyncDisposable
{
    private const string Tag = "[CohortLeaderBridge]";

    // ---- Singleton ----
    private static readonly Lazy<TTNetProCoCohortSessionLeaderBridge> _inst
        = new(() => new TTNetProCoCohortSessionLeaderBridge());
    public  static TTNetProCoCohortSessionLeaderBridge Instance => _inst.Value;
    private TTNetProCoCohortSessionLeaderBridge() { }

    // ---- External seam ----

    /// <summary>
    /// Callback to override the Coordinator with the Cohort-decided TTID;
    /// null restores the normal Coordinator.
    /// If null, the bridge operates in log-only mode.
    /// </summary>
    public Action<string?>? OverrideCoordinator { get; set; }

    // ---- State ----
    private volatile string _leaderTtid    = string.Empty;
    /// <summary>
    /// Meaningful only while _cohortActive is true; IsLocalSessionLeader checks both flags.
    /// </summary>
    private volatile bool   _isLocalLeader = false;
    private volatile bool   _cohortActive  = false;

    /// <summary>True when this node is Session Leader within an active Cohort.</summary>
    public bool IsLocalSessionLeader => _cohortActive && _isLocalLeader;
    /// <summary>
    /// This is empty before any leader event and again after the cohort dissolves.
    /// </summary>
    public string SessionLeaderTtid  => _leaderTtid;
    public bool IsCohortActive       => _cohortActive;

    // ---- Subscriptions ----
    private readonly List<IDisposable> _subs = [];

    /// <summary>
    /// Set to 1 once by Start, so repeated calls do not add duplicate subscriptions.
    /// </summary>
    private int _started;
    private int _disposed;

    // ---- Lifecycle ----

    public void Start()
    {
        // Only the first call subscribes; later calls return, so each handler is registered once.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;

        var bus = TTNetEventBus.Instance;
        _subs.Add(bus.Subscribe<CohortSessionLeaderChangedEvent>(OnLeaderChanged));
        _subs.Add(bus.Subscribe<CohortJoinedEvent>(OnCohortJoined));
        _subs.Add(bus.Subscribe<CohortDissolvingEvent>(OnCohortDissolved));

        TTNetLogger.Info(TTNetTag.Facade,
            $"{Tag} Started. OverrideCoordinator=" + (OverrideCoordinator != null ? "injected" : "NULL (bridge passive)"));
    }

    // ---- Event handlers ----

    private void OnLeaderChanged(CohortSessionLeaderChangedEvent e)
    {
        // The leader is recorded even while no cohort is active, so OnCohortJoined can apply it
        // later without waiting for another event.
        _leaderTtid    = e.NewLeaderTtid;
        _isLocalLeader = e.IsLocalNode;

        // Before a join, the leader is only stored here; the coordinator is not overridden.
        if (_cohortActive)
        {
            try { OverrideCoordinator?.Invoke(e.NewLeaderTtid); }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Facade,
                    $"{Tag} OverrideCoordinator threw on leader change: {ex.Message}");
            }
            TTNetLogger.Info(TTNetTag.Facade,
                $"{Tag} Leader → {SafeShort(e.NewLeaderTtid)}… ({e.NewLeaderName}) "
                + (e.IsLocalNode ? "（本机）" : "")
                + " — Coordinator 已同步");
        }
        else
        {
            TTNetLogger.Debug(TTNetTag.Facade,
                $"{Tag} Leader changed but Cohort not active — bridge passive.");
        }
    }

    /// <summary>
    /// This sets _cohortActive before reading the leader, so a leader event arriving during the
    /// join also overrides the coordinator.
    /// </summary>
    private void OnCohortJoined(CohortJoinedEvent e)
    {
        _cohortActive = true;
        TTNetLogger.Info(TTNetTag.Facade,
            $"{Tag} Cohort active ({e.MemberCount} members, id={SafeShort(e.CohortId)}…). "
            + $"Bridge will override Coordinator from Session Leader.");

        // Immediate override if leader already known
        var leader = _leaderTtid;
        // If no leader event has arrived yet, this falls back to the cohort manager's current
        // leader.
        if (string.IsNullOrEmpty(leader))
            leader = TTNetProCoCohortManager.Instance.SessionLeaderTtid;

        // With no known leader, the coordinator stays unchanged until the first leader-change
        // event.
        if (!string.IsNullOrEmpty(leader))
        {
            try { OverrideCoordinator?.Invoke(leader); }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.Facade,
                    $"{Tag} OverrideCoordinator on CohortJoined threw: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// This clears the leader state before calling the callback, so a leader event that comes
    /// afterwards is only stored, not applied.
    /// </summary>
    private void OnCohortDissolved(CohortDissolvingEvent e)
    {
        _cohortActive = false;
        _leaderTtid    = string.Empty;
        _isLocalLeader = false;

        // Passing null restores the normal coordinator; this is always sent on dissolve, even if
        // no override was ever made.
        try { OverrideCoordinator?.Invoke(null); }
        catch (Exception ex)
        {
            TTNetLogger.Warning(TTNetTag.Facade,
                $"{Tag} OverrideCoordinator(null) on dissolve threw: {ex.Message}");
        }

        TTNetLogger.Info(TTNetTag.Facade,
            $"{Tag} Cohort dissolved (id={SafeShort(e.CohortId)}…). "
            + $"Coordinator restored to CoordinatorService.");
    }

    // ---- Dispose ----

    public ValueTask DisposeAsync()
    {
        // The first call is the only one that unsubscribes and restores the coordinator.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return ValueTask.CompletedTask;

        foreach (var sub in _subs)
            sub.Dispose();
        _subs.Clear();

        // This restores the normal coordinator on shutdown, so an override made by the cohort does
        // not outlive the bridge.
        try { OverrideCoordinator?.Invoke(null); } catch { /* best-effort on shutdown */ }
        return ValueTask.CompletedTask;
    }

    // ---- Utility ----

    private static string SafeShort(string s) => string.IsNullOrEmpty(s) ? "?" : s[..Math.Min(8, s.Length)];
}
