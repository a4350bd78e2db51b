/*
 * Tracks the peers that form a cohort with this machine, decides which member is session leader,
 * and publishes changes to TTNetEventBus, all through one lazily created process-wide instance.
 * Callers set the strategy with Configure, then call Start once. Connection code then feeds
 * TryJoin, Heartbeat, UpdateLatency and MarkLeft, while a background loop demotes and evicts
 * silent peers through the same MarkLeft path. Every membership change reruns ElectSessionLeader
 * and compares the result with the previous leader, so a leader-changed event is published only on
 * an actual change. The same file also defines the member record, a seqNo duplicate filter and the
 * JSON bodies exchanged between members.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Events;

namespace BRINOTRO.TrayTool.TTNet.Pro.Co;

/// <summary>
/// TTNetProCo Cohort Manager — 管理同卡 Cohort 成員的生命週期。
///
/// 每個 Cohort 只有一個 Session Leader。
///
/// 本管理器負責：
///   1. 追蹤本機所在 Cohort 的成員與狀態（Active / Degraded / Left）。
///   2. 根據設定的策略決定 Session Leader（Static / MaxCap）。
///   3. 向 TTNetEventBus 發佈 Cohort 相關事件。
///   4. 生成 Cohort 識別碼（CohortId）。
/// </summary>
public sealed class TTNetProCoCohortManager : IAsyncDisposable
{
    // ────────────────────────────────────────────
    // Singleton（避免多次初始化）
    // ────────────────────────────────────────────

    private static readonly Lazy<TTNetProCoCohortManager> _inst = new(() => new TTNetProCoCohortManager());
    /// <summary>
    /// The Lazy wrapper runs the private constructor on first access only, so every caller shares
    /// the same member table, cohort id and eviction loop.
    /// </summary>
    public static TTNetProCoCohortManager Instance => _inst.Value;

    // ────────────────────────────────────────────
    // 成員表
    // ────────────────────────────────────────────

    /// <summary>
    /// Cohort 成員表。key = TTID。
    /// 成員進出時透過這個字典查找 / 插入。
    /// </summary>
    private readonly ConcurrentDictionary<string, MemberEntry> _members = new();

    /// <summary>
    /// Cohort 識別碼鎖。<see cref="EnsureCohortId"/> 做 lazy init 時，
    /// 需要用鎖來避免多條 thread 同時觸發生成。
    /// </summary>
    private readonly object _cohortIdLock = new();

    /// <summary>
    /// Session Leader 指派鎖，保護 <see cref="_sessionLeaderTtid"/> 的寫入。
    /// </summary>
    private readonly object _leaderLock = new();

    // 熱路徑 reader 經常讀 _cohortId / _sessionLeaderTtid / _localTtid，
    // 保持 volatile 維持 read-side happens-before 的保證。
    private volatile string _cohortId = string.Empty;
    /// <summary>
    /// Empty until ElectSessionLeader first runs. It returns to empty whenever no member is in the
    /// Active state, because only Active members can be elected.
    /// </summary>
    private volatile string _sessionLeaderTtid = string.Empty;
    private volatile string _localTtid = string.Empty;

    // ADR：CohortManager 有自己的 StartedMark，Configure/Start 需先寫入參數再標記 Started
    private BRINOTRO.TrayTool.TTNet.Config.TTNetProCoConfig _coConfig = new();

    // =========================================================================
    // 建構 & 啟動
    // =========================================================================

    private TTNetProCoCohortManager() { }

    /// <summary>套用 Co 模式設定（從 TTNetProCoTransport 呼叫）。</summary>
    public void Configure(BRINOTRO.TrayTool.TTNet.Config.TTNetProCoConfig coConfig)
    {
        // A null argument falls back to a default config. The value is read afresh at each
        // election, so calling Configure after Start changes the strategy used by the next
        // election.
        _coConfig = coConfig ?? new BRINOTRO.TrayTool.TTNet.Config.TTNetProCoConfig();

        // ADR：CohortManager 有自己的 StartedMark，Configure 需先寫入參數再由 Start() 標記
        Thread.MemoryBarrier();
    }

    /// <summary>啟動 Cohort 管理（在 TTNetProCoTransport.ActivateAsync 後呼叫）。</summary>
    public void Start(string localTtid, string localName)
    {
        // Only the first call gets past this compare-and-swap; later calls return without touching
        // the local TTID or starting a second eviction loop. DisposeAsync never resets the flag,
        // so Start cannot run again afterwards.
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;

        // The local TTID is stored before any member exists. TryJoin compares against it to refuse
        // adding the local machine a second time, and the leader properties use it to tell whether
        // the leader is local.
        _localTtid = localTtid;
        _cts = new CancellationTokenSource();

        // 本機自身作為第一個成員
        var localEntry = new MemberEntry
        {
            Ttid          = localTtid,
            DisplayName   = localName,
            IsLocal       = true,
            JoinedAt      = DateTimeOffset.UtcNow,
            LastSeenAt    = DateTimeOffset.UtcNow,
        };
        localEntry.State = CohortMemberState.Active;
        // The indexer overwrites any entry already keyed by the local TTID. The local entry is the
        // only one with IsLocal set, and the eviction loop and Dissolve skip it, so it stays
        // Active for the life of the manager.
        _members[localTtid] = localEntry;

        // 背景驅逐逾時成員的工作
        _evictionTask = Task.Run(() => EvictionLoopAsync(_cts.Token));

        SpryLogger.Instance.Info(
            "[CohortMgr]",
            $"Started. LocalTtid={SafeShort(localTtid)}… Name={localName}");
    }

    // =========================================================================
    // 成員生命週期
    // =========================================================================

    /// <summary>
    /// 當連線握手完成，取得對端 TTID 後呼叫，加入 Cohort 成員表。
    /// 根據降級策略可能重選 Session Leader。
    /// </summary>
    public void TryJoin(string ttid, string displayName, long capFlags = 0)
    {
        // Empty TTIDs and the local TTID are ignored outright, so no event is published for them.
        if (string.IsNullOrEmpty(ttid) || ttid == _localTtid) return;

        // The two flags are set inside the AddOrUpdate factories. ConcurrentDictionary may invoke
        // a factory more than once under contention, so the flags reflect the factory run whose
        // result was kept.
        bool isNew = false;
        bool isRejoin = false;

        // A known TTID is updated in place: name, flags and LastSeenAt are refreshed and the state
        // is forced to Active whatever it was before. This is also how a Left or Degraded member
        // comes back through a repeated handshake.
        _members.AddOrUpdate(ttid,
            addValueFactory: _ =>
            {
                isNew = true;
                return new MemberEntry
                {
                    Ttid          = ttid,
                    JoinedAt      = DateTimeOffset.UtcNow,
                    LastSeenAt    = DateTimeOffset.UtcNow,
                    DisplayName   = displayName,

                    CapabilityFlags = capFlags,
                    State           = CohortMemberState.Active,
                };
            },
            updateValueFactory: (_, existing) =>
            {
                // A rejoin is counted only for a member coming back from Left. An Active or
                // Degraded member that handshakes again only gets its fields refreshed, with no
                // join event and no view version bump.
                isRejoin = existing.State == CohortMemberState.Left;
                existing.DisplayName     = displayName;

                existing.CapabilityFlags = capFlags;
                existing.LastSeenAt      = DateTimeOffset.UtcNow;
                existing.State           = CohortMemberState.Active;
                return existing;
            });

        // The id is derived before counting, so that on the first join both the local entry and
        // the new peer are candidates for the smallest TTID.
        EnsureCohortId();
        var countAfter = ActiveMemberCount;
        // The previous leader is captured before election because ElectSessionLeader overwrites
        // the field. The comparison further down depends on this order.
        string prevLeader = _sessionLeaderTtid;
        string newLeader = ElectSessionLeader();

        // The cohort-joined event fires only when a brand-new member brings the online count to
        // exactly 2, for example local plus the first peer. A third new member gives a count of 3
        // and a returning Left member has isNew false, so neither fires it.
        if (isNew && countAfter == 2)
        {
            // 從 1 → 2 人時才代表真正建立 Cohort（1 人本機本身也算）
            string cohortId = _cohortId;
            TTNetEventBus.Instance.Publish(new CohortJoinedEvent(cohortId, countAfter));
            TTNet.Diagnostics.TTNetLogger.Info(
                TTNet.Diagnostics.TTNetTag.Facade,
                $"[CohortMgr] ✓ Joined Cohort {SafeShort(cohortId)}… ({countAfter} members)");
        }

        if (isNew || isRejoin)
        {
            // The version counter is bumped before the event is published, so a handler that takes
            // a snapshot sees the new value.
            Interlocked.Increment(ref _viewVersion);
            TTNetEventBus.Instance.Publish(
                new CohortMemberJoinedEvent(ttid, displayName, countAfter));
            TTNet.Diagnostics.TTNetLogger.Info(
                TTNet.Diagnostics.TTNetTag.Facade,
                $"[CohortMgr] Member {(isRejoin ? "re-joined" : "joined")}: {SafeShort(ttid)}… name={displayName} total={countAfter}");
        }

        // Leader change is checked last, after the join events, so subscribers see the member
        // before they see it become leader.
        if (newLeader != prevLeader)
            PublishLeaderChanged(newLeader);
    }

    /// <summary>成員離線或變成 Left 時呼叫。</summary>
    public void MarkLeft(string ttid, string reason = "disconnect")
    {
        // Unknown TTIDs and members already in Left are ignored, so repeated disconnect notices or
        // an eviction racing a disconnect publish the left event only once in the sequential case.
        if (!_members.TryGetValue(ttid, out var entry)) return;
        if (entry.State == CohortMemberState.Left) return;

        string name = entry.DisplayName;
        // The state is set before election so that the departing member is no longer Active and
        // cannot be chosen again.
        entry.State = CohortMemberState.Left;
        string prevLeader = _sessionLeaderTtid;
        string newLeader = ElectSessionLeader();
        // The count covers Active and Degraded members including the local one. A value of 1
        // therefore means only this machine remains online.
        int countAfter = ActiveMemberCount;

        Interlocked.Increment(ref _viewVersion);
        TTNetEventBus.Instance.Publish(
            new CohortMemberLeftEvent(ttid, name, reason, countAfter));
        TTNet.Diagnostics.TTNetLogger.Info(
            TTNet.Diagnostics.TTNetTag.Facade,
            $"[CohortMgr] Member left: {SafeShort(ttid)}… reason={reason} remaining={countAfter}");

        if (newLeader != prevLeader)
            PublishLeaderChanged(newLeader);

        // 只剩本機 → 發出 Cohort 即將解散事件
        if (countAfter <= 1)
        {
            string cohortId;
            // The id is read and cleared under the same lock that EnsureCohortId uses. A later
            // TryJoin then finds it empty and derives a fresh id from whichever members are not
            // Left at that time.
            lock (_cohortIdLock)
            {
                cohortId = _cohortId;
                _cohortId = string.Empty;
            }
            // The dissolving event is skipped when the id was already empty, for example after an
            // earlier Dissolve or MarkLeft had cleared it.
            if (!string.IsNullOrEmpty(cohortId))
            {
                TTNetEventBus.Instance.Publish(new CohortDissolvingEvent(cohortId));
                TTNet.Diagnostics.TTNetLogger.Info(
                    TTNet.Diagnostics.TTNetTag.Facade,
                    $"[CohortMgr] Cohort {SafeShort(cohortId)}… dissolved.");
            }
        }
    }

    /// <summary>收到對方心跳時更新 LastSeen（防驅逐）。</summary>
    public void Heartbeat(string ttid)
    {
        if (!_members.TryGetValue(ttid, out var entry)) return;
        // LastSeenAt is refreshed for any state, including Left. A Left member is not revived
        // here; only TryJoin returns it to Active.
        entry.LastSeenAt = DateTimeOffset.UtcNow;

        // 從 Degraded 恢復 Active
        if (entry.TryTransitionState(CohortMemberState.Degraded, CohortMemberState.Active))
        {
            TTNet.Diagnostics.TTNetLogger.Info(
                TTNet.Diagnostics.TTNetTag.Facade,
                $"[CohortMgr] Member recovered: {SafeShort(ttid)}… (Degraded→Active)");
            string prev = _sessionLeaderTtid;
            // Recovery can change the leader, because a Degraded member was excluded from election
            // while it was degraded.
            string curr = ElectSessionLeader();
            if (curr != prev) PublishLeaderChanged(curr);
        }
    }

    /// <summary>更新成員延遲（來自 ping）。</summary>
    public void UpdateLatency(string ttid, int rttMs)
    {
        // Unknown TTIDs are ignored. The value is stored without checks and read back through
        // MemberEntry.LatencyMs.
        if (_members.TryGetValue(ttid, out var entry))
            entry.LatencyMs = rttMs;
    }

    /// <summary>強制重新選舉（測試或手動操作用）。</summary>
    public void ForceReelect()
    {
        // The log line is written on every call, but the leader-changed event is published only if
        // the elected TTID differs from the previous one.
        string prev = _sessionLeaderTtid;
        string curr = ElectSessionLeader();
        TTNet.Diagnostics.TTNetLogger.Info(
            TTNet.Diagnostics.TTNetTag.Facade,
            $"[CohortMgr] ForceReelect: old={SafeShort(prev)}… new={SafeShort(curr)}…");
        if (curr != prev)
            PublishLeaderChanged(curr);
    }

    /// <summary>
    /// 強制解散目前 Cohort（所有遠端成員設為 Left）。
    /// 用於 SetActiveTransport 切換時，避免舊連線身份污染新 provider。
    /// </summary>
    public void Dissolve(string reason = "manual")
    {
        string cohortId;
        // Clearing the id first means a concurrent TryJoin that runs EnsureCohortId after this
        // point derives a new id rather than reusing the dissolved one.
        lock (_cohortIdLock)
        {
            cohortId = _cohortId;
            _cohortId = string.Empty;
        }

        // 把所有遠端成員設為 Left
        bool anyLeft = false;
        // Remote entries are kept in the table with state Left rather than removed. A later
        // TryJoin for the same TTID counts as a rejoin and raises a member-joined event.
        foreach (var kvp in _members)
        {
            if (!kvp.Value.IsLocal && kvp.Value.State != CohortMemberState.Left)
            {
                kvp.Value.State = CohortMemberState.Left;
                anyLeft = true;
            }
        }

        // After every remote member is Left, only the local Active entry remains, so both
        // strategies normally elect the local TTID here.
        string prevLeader = _sessionLeaderTtid;
        string newLeader = ElectSessionLeader();
        // The version is bumped only when at least one remote member actually changed state, so
        // dissolving an empty cohort does not change the view version.
        if (anyLeft)
            Interlocked.Increment(ref _viewVersion);
        if (newLeader != prevLeader)
            PublishLeaderChanged(newLeader);

        TTNet.Diagnostics.TTNetLogger.Warning(
            TTNet.Diagnostics.TTNetTag.Facade,
            $"[CohortMgr] Dissolve({reason}): cohortId={SafeShort(cohortId ?? "")}…");

        // The event is published only if an id existed, matching the guard in MarkLeft, so an
        // empty cohort id is never announced.
        if (!string.IsNullOrEmpty(cohortId))
            TTNetEventBus.Instance.Publish(new CohortDissolvingEvent(cohortId));
    }

    // =========================================================================
    // 查詢
    // =========================================================================

    public IReadOnlyList<MemberEntry> GetActiveMembers()
    {
        // The result includes the local entry and Degraded members and returns the live
        // MemberEntry objects, so later state changes show through the returned list.
        var result = new List<MemberEntry>();
        foreach (var kvp in _members)
            if (kvp.Value.State is CohortMemberState.Active or CohortMemberState.Degraded)
                result.Add(kvp.Value);
        return result;
    }


    // =========================================================================
    // 傳輸指引 API（CohortTransportManager 呼叫，物理傳輸交由 Manager 打包推送）
    // =========================================================================

    /// <summary>
    /// 供 CohortTransportManager.BroadcastTelemetryAsync 使用：
    /// 列出需要廣播 StateDelta 的 Active 對端（不含本機）。
    /// </summary>
    public IReadOnlyList<string> GetActivePeerTtids()
    {
        // Degraded peers are left out here, unlike GetBroadcastTargetTtids, so a peer silent for
        // more than 60 seconds drops from this list until a heartbeat restores it.
        var list = new List<string>();
        foreach (var kvp in _members)
            if (!kvp.Value.IsLocal && kvp.Value.State == CohortMemberState.Active)
                list.Add(kvp.Key);
        return list;
    }

    /// <summary>
    /// 供 CohortTransportManager.BroadcastTelemetryAsync 使用：
    /// 列出需要廣播 StateDelta 的目標（不含本機），包含 Joining、Active 與 Degraded 狀態。
    /// 這是為了避免對端因為長時間收不到封包而被不必要地驅逐（60/120s 門檻）。
    /// </summary>
    public IReadOnlyList<string> GetBroadcastTargetTtids()
    {
        // The pattern binds to State alone and the result is then combined with the IsLocal check,
        // so the local entry is always excluded while peers in Active, Degraded or Joining are
        // included.
        var list = new List<string>();
        foreach (var kvp in _members)
            if (!kvp.Value.IsLocal
                && kvp.Value.State is CohortMemberState.Active or CohortMemberState.Degraded or CohortMemberState.Joining)
                list.Add(kvp.Key);
        return list;
    }

    /// <summary>目前的 Cohort 識別碼。</summary>
    public string CohortId  => _cohortId;
    /// <summary>Session Leader 的 TTID。</summary>
    public string SessionLeaderTtid => _sessionLeaderTtid;

    /// <summary>目前是否為 Session Leader。</summary>
    public bool IsLocalLeader => !string.IsNullOrEmpty(_localTtid)
                                   && _sessionLeaderTtid == _localTtid;

    /// <summary>目前是否還在 Cohort 內（至少有 1 個遠端 Active 或 Degraded 成員）。</summary>
    public bool IsInCohort => _members.Any(m =>
        !m.Value.IsLocal &&
        m.Value.State is CohortMemberState.Active or CohortMemberState.Degraded);

    /// <summary>Cohort 中在線（Active 或 Degraded）的成員數（包含本機自身）。</summary>
    public int ActiveMemberCount => _members.Count(m =>
        m.Value.State is CohortMemberState.Active or CohortMemberState.Degraded);

    /// <summary>快照化成 API 可回傳的資料結構。</summary>
    public CohortView GetSnapshot()
    {
        // Only Active and Degraded members are copied, and only four fields each. Latency, state
        // and LastSeenAt are not part of the DTO.
        var members = new List<CohortMemberDto>();
        foreach (var kvp in _members)
        {
            var e = kvp.Value;
            if (e.State is CohortMemberState.Active or CohortMemberState.Degraded)
                members.Add(new CohortMemberDto
                {
                    Ttid            = e.Ttid,
                    DisplayName     = e.DisplayName,
                    JoinedAt        = e.JoinedAt.ToString("O"),
                    CapabilityFlags = e.CapabilityFlags,
                });
        }
        // 確定性排序：依 TTID 排序確保不被 dictionary 迭代順序影響
        members.Sort((a, b) => string.CompareOrdinal(a.Ttid, b.Ttid));

        // The fields are read one after another without a lock, so a membership change that
        // happens during the call can appear in some fields and not in others.
        return new CohortView
        {
            CohortId          = _cohortId,
            ViewVersion       = Volatile.Read(ref _viewVersion),
            GeneratedAt       = DateTimeOffset.UtcNow.ToString("O"),
            SessionLeaderTtid = _sessionLeaderTtid,
            Members           = members,
        };
    }

    // =========================================================================
    // 私有：內部邏輯
    // =========================================================================

    /// <summary>版本計數器（每次成員變更就 +1）。</summary>
    private int _viewVersion;

    /// <summary>
    /// Written by Start and DisposeAsync with Interlocked operations so that each runs its body
    /// only once.
    /// </summary>
    private int _started;
    private int _disposed;
    private CancellationTokenSource? _cts;
    private Task? _evictionTask;

    /// <summary>對端幾秒沒任何訊息就降為 Degraded（秒）。</summary>
    private const int DegradeAfterSec = 60;
    /// <summary>Degraded 超時靜默就驅逐出 Cohort（秒）。</summary>
    private const int EvictAfterSec   = 120;

    /// <summary>驅逐成員檢查週期（秒）。</summary>
    private const int TimeoutScanIntervalSec = 10;

    /// <summary>
    /// 驅逐逾時成員的背景迴圈。
    /// Active 且 LastSeenAt 超過 DegradeAfterSec → 設為 Degraded
    /// Degraded 且 LastSeenAt 超過 EvictAfterSec → 設為 Left
    /// </summary>
    private async Task EvictionLoopAsync(CancellationToken ct)
    {
        // With a 10 second period, a silent peer becomes Degraded on the first tick after 60
        // seconds idle, so between 60 and about 70 seconds. It is evicted on the first tick after
        // 120 seconds idle.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(TimeoutScanIntervalSec));
        try
        {
            // WaitForNextTickAsync throws OperationCanceledException when the token from Start is
            // cancelled, which ends the loop through the first catch below.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var now = DateTimeOffset.UtcNow;
                foreach (var kvp in _members)
                {
                    var e = kvp.Value;
                    if (e.IsLocal) continue;
                    // Idle time is measured from the member's last handshake or heartbeat; for
                    // example a peer last seen 75 seconds ago while Active is demoted on this
                    // tick.
                    double idleSec = (now - e.LastSeenAt).TotalSeconds;

                    if (e.State == CohortMemberState.Active && idleSec > DegradeAfterSec)
                    {
                        // The compare-and-swap loses if a concurrent Heartbeat or TryJoin changed
                        // the state after the check above, and in that case no degraded event is
                        // published.
                        if (e.TryTransitionState(
                                CohortMemberState.Active, CohortMemberState.Degraded))
                        {
                            Interlocked.Increment(ref _viewVersion);
                            TTNetEventBus.Instance.Publish(
                                new CohortMemberDegradedEvent(e.Ttid, e.DisplayName,
                                    (int)idleSec, ActiveMemberCount));
                            TTNet.Diagnostics.TTNetLogger.Warning(
                                TTNet.Diagnostics.TTNetTag.Facade,
                                $"[CohortMgr] Member degraded (no heartbeat {idleSec:F0}s): {SafeShort(e.Ttid)}…");
                        }
                    }
                    else if (e.State == CohortMemberState.Degraded && idleSec > EvictAfterSec)
                    {
                        // Eviction is triggered only from Degraded, so an Active member is always
                        // demoted on one tick and evicted on a later tick, never both in the same
                        // pass.
                        TTNet.Diagnostics.TTNetLogger.Warning(
                            TTNet.Diagnostics.TTNetTag.Facade,
                            $"[CohortMgr] Member evicted (timeout {idleSec:F0}s): {SafeShort(e.Ttid)}…");
                        // 透過 MarkLeft 把身分變成 Left 並觸發重選 / 離線事件
                        MarkLeft(e.Ttid, "timeout");
                    }
                }
            }
        }
        catch (OperationCanceledException) { /* normal */ }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good. Members are then no longer demoted or
            // evicted until the process restarts, since Start cannot run twice.
            TTNet.Diagnostics.TTNetLogger.Error(
                TTNet.Diagnostics.TTNetTag.Facade,
                $"[CohortMgr] Eviction loop crashed: {ex.Message}", null);
        }
    }

    /// <summary>
    /// 重選 Session Leader。
    /// Static   → 以 TTID 字典序最小的 Active 成員為 Leader
    /// MaxCap   → 以能力分數最大的 Active 成員為 Leader，tie 時以 TTID 2 次排序
    /// </summary>
    private string ElectSessionLeader()
    {
        // A null strategy, or any value other than MaxCap in any letter case, selects the Static
        // branch.
        bool maxCap = string.Equals(_coConfig.SessionLeaderStrategy, "MaxCap",
            StringComparison.OrdinalIgnoreCase);

        string bestTtid;
        // Starting from int.MinValue guarantees that the first Active member always wins, because
        // capability scores are never negative.
        int bestScore = int.MinValue;

        if (!maxCap)
        {
            // Static: 字典序最小的 TTID（最公平的選法）
            bestTtid = string.Empty;
            foreach (var kvp in _members)
            {
                // Only Active members are candidates. Degraded members are skipped, so a silent
                // leader loses the role on the tick that degrades it.
                if (kvp.Value.State == CohortMemberState.Active)
                {
                    if (string.IsNullOrEmpty(bestTtid)
                        || string.CompareOrdinal(kvp.Key, bestTtid) < 0)
                    {
                        bestTtid = kvp.Key;
                    }
                }
            }
        }
        else
        {
            // MaxCap: 以能力分數最大者為 Leader
            bestTtid = string.Empty;
            foreach (var kvp in _members)
            {
                var entry = kvp.Value;
                if (entry.State != CohortMemberState.Active) continue;
                int score = ComputeCapabilityScore(entry.CapabilityFlags);
                // Ties on score are broken by the smaller ordinal TTID. For example, two peers
                // with flags 130 and 128 score 3000 and 2000, and the first wins regardless of
                // TTID.
                if (score > bestScore
                    || (score == bestScore
                        && (string.IsNullOrEmpty(bestTtid)
                            || string.CompareOrdinal(kvp.Key, bestTtid) < 0)))
                {
                    bestTtid = kvp.Key;
                    bestScore = score;
                }
            }
        }

        // The lock serialises writers. Readers use the volatile field without locking and may see
        // the old leader until the write completes.
        lock (_leaderLock)
        {
            _sessionLeaderTtid = bestTtid;
        }
        return bestTtid;
    }

    /// <summary>簡易能力打分（MaxCap 策略用）。</summary>
    private static int ComputeCapabilityScore(long capFlags)
    {
        // The score is the sum of fixed weights for the two tested bits. Flags 2 give 1000, 128
        // give 2000, 130 give 3000, and any other bits add nothing.
        int score = 0;
        if ((capFlags & 128L) != 0)
            score += 2000; // DockedScreen 保留高加權
        if ((capFlags & 2L) != 0)
            score += 1000; // Touch 次加權
        return score;
    }

    /// <summary>發佈 Session Leader 變更事件。</summary>
    private void PublishLeaderChanged(string newLeaderTtid)
    {
        // Before Start the local TTID is empty, so an empty leader would count as local.
        bool isLocal = newLeaderTtid == _localTtid;
        string displayName;

        // The display name falls back to the TTID when no entry exists, including the empty TTID
        // produced when no member is Active.
        if (_members.TryGetValue(newLeaderTtid, out var leaderEntry))
            displayName = leaderEntry.DisplayName;
        else
            displayName = newLeaderTtid;

        TTNetEventBus.Instance.Publish(
            new CohortSessionLeaderChangedEvent(newLeaderTtid, displayName, isLocal));

        TTNet.Diagnostics.TTNetLogger.Info(
            TTNet.Diagnostics.TTNetTag.Facade,
            $"[CohortMgr] Session Leader → {SafeShort(newLeaderTtid)}… ({displayName}) {(isLocal ? "（本机）" : "")}");
    }

    /// <summary>第一次建立 Cohort 時生成唯一 CohortId。</summary>
    private void EnsureCohortId()
    {
        // Fast-path：已經生成過就不用進鎖
        if (!string.IsNullOrEmpty(_cohortId)) return;

        // Derivation scans the whole member table, so it runs under the lock to keep two threads
        // from writing different ids.
        lock (_cohortIdLock)
        {
            // Double-check lock（另一個 thread 可能已經在等待鎖時生成完畢）
            if (!string.IsNullOrEmpty(_cohortId)) return;

            // 用未離開成員中最小的 TTID 派生（跨機一致，確保 Cohort 內共同身份）
            string? minTtid = null;
            foreach (var kvp in _members)
            {
                // Degraded members count here, unlike in leader election, so a degraded peer with
                // the smallest TTID still determines the id.
                if (kvp.Value.State != CohortMemberState.Left)
                {
                    if (minTtid is null || string.CompareOrdinal(kvp.Key, minTtid) < 0)
                        minTtid = kvp.Key;
                }
            }

            if (minTtid is not null)
            {
                // Hyphens are removed before truncating to 16 characters. For example
                // 1234-5678-9abc-def0-1111 becomes 123456789abcdef01111 and then 123456789abcdef0;
                // a TTID shorter than 16 characters after cleaning is kept whole.
                string clean = minTtid.Replace("-", "");
                _cohortId = clean.Substring(0, Math.Min(16, clean.Length));
            }
        }
    }

    // =========================================================================
    // IAsyncDisposable
    // =========================================================================

    public async ValueTask DisposeAsync()
    {
        // The exchange makes a second dispose call return immediately.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cts?.Cancel();
        if (_evictionTask != null)
        {
            // Waiting is capped at 3 seconds. A timeout or a fault from the loop is swallowed, and
            // the token source is disposed afterwards even if the loop is still running.
            try { await _evictionTask.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
            catch { /* ignore */ }
        }
        _cts?.Dispose(); _cts = null;
    }

    /// <summary>
    /// Shortens a TTID to its first 8 characters for log lines; shorter strings are returned
    /// unchanged.
    /// </summary>
    private static string SafeShort(string s) =>
        s.Length < 8 ? s : s[..8];
}

/// <summary>Cohort 成員表中的單筆記錄。</summary>
public sealed class MemberEntry
{
    /// <summary>
    /// Ttid, JoinedAt and IsLocal are set only in the initializer, so everything else that changes
    /// after creation goes through the Interlocked-backed properties below.
    /// </summary>
    public string Ttid                { get; init; } = string.Empty;
    public DateTimeOffset JoinedAt    { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>跨執行緒存取的顯示名稱 backing field。</summary>
    private volatile string _displayName = string.Empty;
    public bool IsLocal               { get; init; }

    /// <summary>
    /// LastSeenAt is stored as raw UTC ticks in a long so that it can be read and written
    /// atomically on any platform, which a DateTimeOffset field cannot guarantee.
    /// </summary>
    private long _lastSeenAtTicks = DateTimeOffset.UtcNow.Ticks;
    private long _capabilityFlags;
    private int _state;
    /// <summary>
    /// Holds -1 until the first UpdateLatency call, so -1 means no RTT measured yet.
    /// </summary>
    private int _latencyMs = -1;

    /// <summary>顯示名稱（多執行緒安全）。</summary>
    public string DisplayName
    {
        get => _displayName;
        set => _displayName = value;
    }

    /// <summary>能力旗標（多執行緒安全）。</summary>
    public long CapabilityFlags
    {
        // Interlocked.Read gives a whole 64-bit read on 32-bit processes, where a plain long read
        // could be torn.
        get => Interlocked.Read(ref _capabilityFlags);
        set => Interlocked.Exchange(ref _capabilityFlags, value);
    }

    /// <summary>成員狀態（多執行緒安全讀寫）。</summary>
    public CohortMemberState State
    {
        get => (CohortMemberState)Volatile.Read(ref _state);
        // The enum is stored as an int so that TryTransitionState can compare-and-swap on the same
        // field.
        set => Interlocked.Exchange(ref _state, (int)value);
    }

    /// <summary>最後一次心跳收到的時間。</summary>
    public DateTimeOffset LastSeenAt
    {
        // The value is rebuilt with a zero offset, so the original offset is lost and the result
        // is always expressed in UTC.
        get => new DateTimeOffset(Interlocked.Read(ref _lastSeenAtTicks), TimeSpan.Zero);
        set => Interlocked.Exchange(ref _lastSeenAtTicks, value.UtcTicks);
    }

    /// <summary>最後一次 ping 量到的 RTT（毫秒）。</summary>
    public int LatencyMs
    {
        get => Volatile.Read(ref _latencyMs);
        set => Interlocked.Exchange(ref _latencyMs, value);
    }

    /// <summary>此成員收到的全局廣播數量（診斷用）。</summary>
    private int _receivedBroadcastCount;
    /// <summary>
    /// Counts calls to IncrementBroadcastCount; the manager above neither reads nor increments it.
    /// </summary>
    public int ReceivedBroadcastCount => Volatile.Read(ref _receivedBroadcastCount);

    /// <summary>收到一筆全局廣播時增加計數。</summary>
    public void IncrementBroadcastCount()
        => Interlocked.Increment(ref _receivedBroadcastCount);

    /// <summary>原子性地嘗試將狀態從 <paramref name="expected"/> 切換到 <paramref name="desired"/>。</summary>
    public bool TryTransitionState(CohortMemberState expected, CohortMemberState desired)
    {
        int e = (int)expected;
        int d = (int)desired;
        // The swap happens only if the current state equals the expected one. The return value
        // tells the caller whether this call made the transition, which the eviction loop and
        // Heartbeat use to publish once.
        return Interlocked.CompareExchange(ref _state, d, e) == e;
    }
}

// ===========================================================================
// 重複偵測
// ===========================================================================

/// <summary>
/// 追蹤最近 <b>64</b> 筆 seqNo 的滑動窗口重複偵測。
///
/// 同一個封包可能重複送達，擋掉重複的 StateDelta 可避免 UI 上成員列重複更新。
///
/// 演算法：
/// <list type="number">
///   <item>若 <c>seqNo &lt;= _highWater - 64</c> → 視為太舊的封包，判定為重複。</item>
///   <item>掃描整個環，若已有相同 <c>seqNo</c> → 判定為重複。</item>
///   <item>否則寫入 <c>_ring[_head]</c>，並 <c>_head = (_head + 1) % 64</c>。</item>
///   <item><c>_highWater</c> 只在 <c>seqNo &gt; _highWater</c> 時更新（冷啟動時為 <c>-1</c>）。</item>
/// </list>
/// </summary>
public sealed class SeqNoRing
{
    // 環容量：ADR 規格 64
    private const int Capacity = 64;

    // 下一個寫入位置（取模 Capacity）
    private int _head;

    // 環的底層陣列
    private readonly long[] _ring = new long[Capacity].Fill(long.MinValue);

    // 保護 _ring, _head, _highWater 三者
    private readonly object _lock = new();

    // 見過的最大 seqNo（冷啟動 −1）
    private long _highWater = -1;

    /// <summary>
    /// 檢查 <paramref name="seqNo"/> 是否為重複（由本實例累積的滑動窗口中比對）。
    /// </summary>
    public bool IsDuplicate(long seqNo)
    {
        // A single lock covers the window check, the scan and the write, so two threads checking
        // the same seqNo cannot both get false.
        lock (_lock)
        {
            // ratchet high-water：太舊的 seqNo 一律視為重複
            if (_highWater >= 0 && seqNo <= _highWater - Capacity)
                return true;

            // 掃描整個環比對
            for (int i = 0; i < Capacity; i++)
            {
                // Unused slots hold long.MinValue rather than zero, so a first seqNo of 0 is not
                // mistaken for a duplicate.
                if (_ring[i] == seqNo)
                    return true;
            }

            // The oldest slot is overwritten in arrival order, not seqNo order, so after 64 newer
            // entries a number still above the high-water window can be accepted again.
            _ring[_head] = seqNo;
            _head = (_head + 1) % Capacity;
            // A lower seqNo that passes the window check is still recorded in the ring, but it
            // never lowers the high water.
            if (seqNo > _highWater)
                _highWater = seqNo;

            return false;
        }
    }
}

/// <summary>long[] 擴充：寫入預設值。</summary>
internal static class LongArrayExtensions
{
    public static long[] Fill(this long[] arr, long value)
    {
        // Array.Fill writes the value into every slot. The same array is returned so the call can
        // sit in a field initializer.
        Array.Fill(arr, value);
        return arr;
    }
}

/// <summary>Cohort 快照，回傳給 Client。</summary>
public sealed class CohortView
{
    /// <summary>
    /// The property names are fixed in camelCase for System.Text.Json, so renaming a C# property
    /// does not change the wire format.
    /// </summary>
    [JsonPropertyName("cohortId")]        public string CohortId { get; set; } = string.Empty;
    [JsonPropertyName("viewVersion")]     public int    ViewVersion { get; set; }
    /// <summary>
    /// The default timestamp is taken at construction; GetSnapshot overwrites it with its own call
    /// time.
    /// </summary>
    [JsonPropertyName("generatedAt")]     public string GeneratedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O");
    [JsonPropertyName("sessionLeaderTtid")] public string SessionLeaderTtid { get; set; } = string.Empty;
    [JsonPropertyName("members")]         public List<CohortMemberDto> Members { get; set; } = new();
}

/// <summary>Cohort 成員快照（序列化用 DTO，不含內部狀態）。</summary>
public sealed class CohortMemberDto
{
    [JsonPropertyName("ttid")]          public string Ttid { get; set; } = string.Empty;
    [JsonPropertyName("displayName")]   public string DisplayName { get; set; } = string.Empty;
    [JsonPropertyName("joinedAt")]      public string JoinedAt { get; set; } = string.Empty;
    [JsonPropertyName("capFlags")]      public long CapabilityFlags { get; set; }
}

// ===========================================================================
// Cohort 訊息內文（JSON）
// ===========================================================================

/// <summary>
/// ANNOUNCE 訊息的內文。<br/>
/// Session Leader 廣播完整的 CohortView 快照給新加入的成員，
/// 或是在成員清單異動時主動廣播。
/// 新成員收到後，應對比 viewVersion 辨別是否為更新視圖，並更新本地成員表。
/// </summary>
public sealed class CohortAnnounceBody
{
    /// <summary>
    /// The view defaults to null despite the non-null type, so a body deserialized without a view
    /// property carries null here.
    /// </summary>
    [JsonPropertyName("view")]
    public CohortView View { get; set; } = default!;

    [JsonPropertyName("senderTtid")]
    public string SenderTtid { get; set; } = "";
}

/// <summary>
/// JOIN_REQUEST 訊息的內文。<br/>
/// 新成員向 Session Leader 發送此請求。<br/>
/// 內文是極簡化設計：只帶 TTID + DisplayName + CapabilityFlags，
/// 不含 Port / IP。
/// </summary>
public sealed class CohortJoinRequestBody
{
    /// <summary>
    /// Carries the same three values that TryJoin takes as its parameters.
    /// </summary>
    [JsonPropertyName("ttid")]
    public string Ttid { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("capFlags")]
    public long CapFlags { get; set; }
}

/// <summary>
/// LEAVE_NOTICE 訊息的內文。<br/>
/// 成員走之前主動發送，讓其他成員立即標記為離線，
/// 加速 Session Leader 的換任（避免等 120 秒 Timeout）。
/// </summary>
public sealed class CohortLeaveNoticeBody
{
    [JsonPropertyName("ttid")]
    public string Ttid { get; set; } = "";

    /// <summary>
    /// When the property is absent from the JSON, the reason defaults to shutdown.
    /// </summary>
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "shutdown";
}

// ===========================================================================
// StateDelta 同步通訊格式（JSON）
// ===========================================================================

/// <summary>
/// STATE_DELTA 廣播的 JSON 內文。<br/>
/// 將 key-value delta 廣播給 Cohort 成員。
/// </summary>
public sealed class CohortStateDeltaBody
{
    /// <summary>
    /// The source TTID and cohort id let a receiver tell which member and which cohort sent the
    /// delta.
    /// </summary>
    [JsonPropertyName("srcTtid")]
    public string SrcTtid { get; set; } = "";

    [JsonPropertyName("cohortId")]
    public string CohortId { get; set; } = "";

    [JsonPropertyName("deltas")]
    public List<CohortStateDeltaItem> Deltas { get; set; } = new();

    /// <summary>發送端的序號（用於接收端重複偵測 ring）。</summary>
    [JsonPropertyName("seqNo")]
    public long SeqNo { get; set; }

    /// <summary>發送端的時間戳記（Unix Epoch 毫秒）。</summary>
    [JsonPropertyName("ts")]
    public long TimestampMs { get; set; }

    /// <summary>本訊息是否為 KeepAlive。</summary>
    [JsonPropertyName("isKeepAlive")]
    public bool IsKeepAlive { get; set; }

    /// <summary>
    /// Gossip 元資料：帶上送方認知中的 Cohort 成員 IP/port。
    /// </summary>
    [JsonPropertyName("gossip")]
    public List<CohortGossipMemberHint>? GossipMembers { get; set; }

    /// <summary>
    /// StateDelta 攜帶的 Authority 宣告。
    /// </summary>
    [JsonPropertyName("authority")]
    public BRINOTRO.TrayTool.TTNet.Pro.Authority.AuthorityClaimBody? Authority { get; set; }
}

/// <summary>Gossip 附帶的對端連線提示。</summary>
public sealed class CohortGossipMemberHint
{
    /// <summary>
    /// Each hint pairs a member TTID with an address and port; Name may be absent and then stays
    /// null.
    /// </summary>
    [JsonPropertyName("ttid")]  public string Ttid { get; set; } = "";
    [JsonPropertyName("ip")]    public string IpAddress { get; set; } = "";
    [JsonPropertyName("port")]  public int Port { get; set; }
    [JsonPropertyName("name")]  public string? Name { get; set; }
}

    /// <summary>StateDelta 中的單個 Key-Value 條目。</summary>
    public sealed class CohortStateDeltaItem
    {
        /// <summary>
        /// Each item carries its own timestamp alongside the message-level one, and its value may
        /// be null.
        /// </summary>
        [JsonPropertyName("key")]
        public string Key { get; set; } = "";

        [JsonPropertyName("val")]
        public string? Value { get; set; }

        [JsonPropertyName("ts")]
        public long TimestampMs { get; set; }
    }

/// <summary>Cohort 快取檔案的資料骨架。</summary>
internal sealed class CohortCacheFile
{
    /// <summary>
    /// The schema version defaults to 1 and the save time to the moment of construction.
    /// </summary>
    [JsonPropertyName("schemaVersion")]    public int SchemaVersion { get; set; } = 1;
    [JsonPropertyName("savedAt")]          public string SavedAt { get; set; } = DateTimeOffset.UtcNow.ToString("O");
    [JsonPropertyName("view")]             public CohortView? View { get; set; }
    [JsonPropertyName("localTtid")]        public string LocalTtid { get; set; } = string.Empty;
    /// <summary>
    /// Maps string keys to millisecond values and starts empty rather than null, so it can be
    /// written to without a null check.
    /// </summary>
    [JsonPropertyName("lastSeenMs")]       public Dictionary<string, long> LastSeenMs { get; set; } = new();
}
