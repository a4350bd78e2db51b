/*
 * Keeps an in-memory, process-wide registry of peer nodes keyed by TTID and runs each node through
 * a state machine. Methods that change state serialize on one SemaphoreSlim, then log and publish
 * events on TTNetEventBus only after the lock is released, so subscribers never run inside it.
 * Read methods and UpdateLatency use the concurrent dictionary directly, without the lock.
 * SyncToConfigAsync writes the nodes in persisted states to the config store, asking
 * TTPairingTokenStore whether each one has a saved key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.TTNet.Config;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Security;
namespace BRINOTRO.TrayTool.TTNet.Registry;
public sealed class TTPeerRegistry
{
    private const string Tag = "[TTPeerRegistry]";
    private static readonly Lazy<TTPeerRegistry> _instance =
        new Lazy<TTPeerRegistry>(() => new TTPeerRegistry());
    public static TTPeerRegistry Instance
    {
        get
        {
            return _instance.Value;
        }
    }
    /// <summary>
    /// Removed nodes stay in this map and are only hidden by GetAll. RemovePhantomAsync is the only
    /// method here that deletes entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, TTNode> _nodes =
        new ConcurrentDictionary<string, TTNode>();
    /// <summary>
    /// A single-count semaphore that guards every state change, so checking and setting a node's
    /// state happen as one step.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Keeps a rolling window of up to 8 recent RTT samples per TTID, used by UpdateLatency to
    /// compute the average.
    /// </summary>
    private readonly ConcurrentDictionary<string, Queue<int>> _rttHistory =
        new ConcurrentDictionary<string, Queue<int>>();

    private TTPeerRegistry()
    {
    }
    // ==================== 查詢 ====================
    public IReadOnlyList<TTNode> GetAll()
    {
        // Returns a new sorted list that the caller owns. Names are compared case-insensitively,
        // and Removed nodes are excluded.
        return _nodes.Values.Where((TTNode n) => n.State != TTNodeState.Removed)
            .OrderBy((TTNode n) => n.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }
    public IReadOnlyList<TTNode> GetByState(TTNodeState state)
    {
        // Unlike GetAll, this is unordered and does return Removed nodes when Removed is the state
        // asked for.
        return _nodes.Values.Where((TTNode n) => n.State == state).ToList();
    }
    public TTNode? GetByTtid(string ttid)
    {
        if (!_nodes.TryGetValue(ttid, out var node))
            return null;
        return node;
    }
    public bool IsTrusted(string ttid)
    {
        if (!_nodes.TryGetValue(ttid, out var node))
            return false;
        TTNodeState state = node.State;
        // Offline is not counted as trusted here, even though SyncToConfigAsync persists Offline
        // nodes.
        bool trusted = state == TTNodeState.Paired || state == TTNodeState.Online || state == TTNodeState.Degraded;
        return trusted && !node.IsBlocked;
    }
    public bool IsBlocked(string ttid)
    {
        return _nodes.TryGetValue(ttid, out var node) && node.IsBlocked;
    }
    // ==================== 註冊 / 更新 ====================
    public async Task RegisterDiscoveredAsync(string ttid, string displayName,
        string ipAddress, int port, string source, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        TTNode node;
        TTNodeState from;
        try
        {
            // For a known node, the address, port, name and LastSeen are refreshed whatever its
            // state, but only an Offline node changes state.
            if (_nodes.TryGetValue(ttid, out node!))
            {
                // 已知節點的狀態轉移
                from = node.State;

                // 更新基本資訊
                node.IpAddress = ipAddress;
                node.Port = port;
                node.LastSeen = DateTime.UtcNow;
                node.DisplayName = displayName;

                // 狀態轉移：之前是 Offline → Discovered
                if (from == TTNodeState.Offline)
                {
                    node.State = TTNodeState.Discovered;
                }
                else
                {
                    // Returning inside try still runs finally, so the lock is released. A repeat
                    // sighting of a node that is not Offline publishes no events and writes no
                    // log.
                    return; // 保持原狀態，不重複發布
                }
            }
            else
            {
                // 新節點
                from = TTNodeState.Unknown;

                // A new node goes straight to Discovered, and is logged as Unknown→Discovered.
                // DiscoverySource is set only here, when the node is first created.
                node = new TTNode
                {
                    Ttid = ttid,
                    DisplayName = displayName,
                    IpAddress = ipAddress,
                    Port = port,
                    State = TTNodeState.Discovered,
                    LastSeen = DateTime.UtcNow,
                    DiscoverySource = source
                };
                _nodes[ttid] = node;
            }
        }
        finally
        {
            _writeLock.Release();
        }

        SpryLogger.Instance.Info(Tag, $"Node registered: {SafeShort(ttid)}… ({displayName}) " +
            $"{from}→{node.State} via {source}");

        // The discovery event is published before the state-change event, for both new nodes and
        // Offline nodes seen again.
        TTNetEventBus.Instance.Publish(new NodeDiscoveredEvent(ttid, displayName,
            source, ipAddress, port));

        if (from != node.State)
        {
            TTNetEventBus.Instance.Publish(new NodeStateChangedEvent(ttid,
                from, node.State, Reason: null));
        }
    }
    /// <summary>嘗試狀態轉移，不合法則記錄 warn 並回傳 false。</summary>
    public async Task<bool> TransitionStateAsync(string ttid, TTNodeState newState,
        string? reason = null, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        TTNodeState oldState;
        try
        {
            if (!_nodes.TryGetValue(ttid, out var node))
            {
                SpryLogger.Warning(Tag, $"TransitionState: TTID {SafeShort(ttid)}… not found.");
                return false;
            }

            oldState = node.State;

            // A same-state request counts as success but publishes no event and does not refresh
            // LastSeen.
            if (oldState == newState)
                return true; // 無變化

            // IsValidTransition is the only gate. A rejected change leaves the node untouched and
            // returns false.
            if (!IsValidTransition(oldState, newState))
            {
                SpryLogger.Warning(Tag, $"Invalid state transition: {SafeShort(ttid)}… {oldState}→{newState}");
                return false;
            }

            node.State = newState;
            node.LastSeen = DateTime.UtcNow;
        }
        finally
        {
            _writeLock.Release();
        }

        SpryLogger.Instance.Info(Tag, $"State: {SafeShort(ttid)}… {oldState}→{newState}" +
            (reason != null ? $" ({reason})" : ""));

        // The event is published after the lock is released, so a subscriber can call back into
        // the registry without deadlocking.
        TTNetEventBus.Instance.Publish(new NodeStateChangedEvent(ttid,
            oldState, newState, reason));

        return true;
    }
    /// <summary>A session ended (Goodbye or a closed socket): Online goes Offline through Degraded, as the table allows.</summary>
    public async Task SessionEndedAsync(string ttid, string reason, CancellationToken ct = default)
    {
        // Two steps are needed because the table forbids Online→Offline directly. Each step
        // publishes its own event. State is read again before the second step, so a node that
        // starts Degraded goes straight to Offline, and nodes in other states are left unchanged.
        if (GetByTtid(ttid)?.State == TTNodeState.Online)
            await TransitionStateAsync(ttid, TTNodeState.Degraded, reason, ct).ConfigureAwait(false);
        if (GetByTtid(ttid)?.State == TTNodeState.Degraded)
            await TransitionStateAsync(ttid, TTNodeState.Offline, reason, ct).ConfigureAwait(false);
    }
    /// <summary>強制狀態轉移（忽略 transition 檢查）。用於內部清理。</summary>
    public async Task ForceStateAsync(string ttid, TTNodeState newState,
        string? reason = null, CancellationToken ct = default)
    {
        // Skips the table, does not refresh LastSeen and writes no log. It still publishes an
        // event, even when the old and new states are equal.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        TTNodeState oldState;
        try
        {
            if (!_nodes.TryGetValue(ttid, out var node))
                return;

            oldState = node.State;
            node.State = newState;
        }
        finally
        {
            _writeLock.Release();
        }

        TTNetEventBus.Instance.Publish(new NodeStateChangedEvent(ttid,
            oldState, newState, reason));
    }
    /// <summary>更新延遲資訊（滑動平均）。</summary>
    public void UpdateLatency(string ttid, int rttMs)
    {
        if (!_nodes.TryGetValue(ttid, out var node))
            return;

        // Runs without the write lock and never changes State. Only the per-TTID history queue is
        // locked.
        node.RttMs = rttMs;
        node.LastSeen = DateTime.UtcNow;

        // 滑動窗口平均
        var history = _rttHistory.GetOrAdd(ttid, (Func<string, Queue<int>>)((_) => new Queue<int>(8)));
        int averageRtt;
        lock (history)
        {
            // Drops the oldest sample once 8 are held, so the average covers at most the last 8
            // samples.
            if (history.Count >= 8)
                history.Dequeue();
            history.Enqueue(rttMs);
        }
        lock (history)
        {
            int sum = 0;
            foreach (var v in history)
                sum += v;
            // Integer division truncates: samples 10 and 15 give an average of 12, and 10, 20 and
            // 30 give 20.
            averageRtt = history.Count > 0 ? sum / history.Count : rttMs;
        }
        TTNetEventBus.Instance.Publish(new NodeLatencyUpdatedEvent(ttid, rttMs, averageRtt));
    }
    /// <summary>阻止節點。</summary>
    public async Task BlockNodeAsync(string ttid, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        TTNodeState oldState;
        try
        {
            if (!_nodes.TryGetValue(ttid, out var node))
                return;

            oldState = node.State;
            // The flag and the state are set whatever the prior state was, so blocking an already
            // Blocked node still publishes an event.
            node.IsBlocked = true;

            // 強制轉為 Blocked
            node.State = TTNodeState.Blocked;
        }
        finally
        {
            _writeLock.Release();
        }

        SpryLogger.Instance.Info(Tag, $"Node blocked: {SafeShort(ttid)}…");

        TTNetEventBus.Instance.Publish(new NodeStateChangedEvent(ttid,
            oldState, TTNodeState.Blocked, Reason: "User blocked"));
    }
    /// <summary>解除阻止。</summary>
    public async Task UnblockNodeAsync(string ttid, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        TTNodeState oldState;
        try
        {
            if (!_nodes.TryGetValue(ttid, out var node))
                return;

            oldState = node.State;
            // The node always returns to Discovered and so has to be paired again. An event is
            // published only if its state actually changed.
            node.IsBlocked = false;

            // 回到 Discovered（需要重新配對）
            node.State = TTNodeState.Discovered;
        }
        finally
        {
            _writeLock.Release();
        }

        SpryLogger.Instance.Info(Tag, $"Node unblocked: {SafeShort(ttid)}…");

        if (oldState != TTNodeState.Discovered)
        {
            TTNetEventBus.Instance.Publish(new NodeStateChangedEvent(ttid,
                oldState, TTNodeState.Discovered, Reason: "User unblocked"));
        }
    }
    /// <summary>移除幽靈節點（未 paired、非 online、非 degraded、非 blocked）。</summary>
    public async Task RemovePhantomAsync(string ttid, CancellationToken ct = default)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        bool removed = false;
        try
        {
            // Only Paired, Online, Degraded and Blocked nodes are kept. Discovered, Pairing,
            // Offline, Unknown and Removed nodes are deleted outright, with no event published.
            if (_nodes.TryGetValue(ttid, out var node))
            {
                // 只清理非 paired、非 online、非 degraded、非 blocked 的節點
                if (node.State != TTNodeState.Paired &&
                    node.State != TTNodeState.Online &&
                    node.State != TTNodeState.Degraded &&
                    node.State != TTNodeState.Blocked)
                {
                    _nodes.TryRemove(ttid, out _);
                    removed = true;
                }
            }
        }
        finally
        {
            _writeLock.Release();
        }

        if (removed)
        {
            SpryLogger.Instance.Info(Tag, $"Phantom node removed: {SafeShort(ttid)}…");
        }
    }
    // ==================== Config 同步 ====================
    /// <summary>將 paired / trusted 節點同步寫回 config.json。</summary>
    public async Task SyncToConfigAsync(CancellationToken ct = default)
    {
        // Offline and Blocked are included, so paired peers that drop off, and blocked ones, stay
        // in the config.
        TTNodeState[] trustedStates = new TTNodeState[]
        {
            TTNodeState.Paired,
            TTNodeState.Online,
            TTNodeState.Degraded,
            TTNodeState.Offline,
            TTNodeState.Blocked,
        };

        // Reads a snapshot without the write lock. LastSeen uses the round-trip "O" format so the
        // time is kept exactly.
        var metas = _nodes.Values
            .Where(n => trustedStates.Contains(n.State))
            .Select(n => new TrustedNodeMeta
            {
                Ttid = n.Ttid,
                Alias = n.DisplayName,
                LastSeenAt = n.LastSeen.ToString("O"),
                Blocked = n.IsBlocked,
                HasToken = TTPairingTokenStore.Instance.Exists(n.Ttid)
            })
            .ToList();

        // The whole TrustedNodes list is replaced, so any node that has left these states is
        // removed from the config.
        await TTNetConfigStore.Instance.UpdateAsync(cfg =>
        {
            cfg.TrustedNodes = metas;
        }, ct).ConfigureAwait(false);

        SpryLogger.Instance.Debug(Tag, $"Synced {metas.Count} trusted nodes to config.");
    }
    // ==================== 工具 ====================
    private static bool IsValidTransition(TTNodeState from, TTNodeState to)
    {
        // The allowed-transition table. Blocked is reachable from every state, including Blocked
        // itself. Any state not listed, such as Removed, may only go to Blocked.
        switch (from)
        {
            case TTNodeState.Unknown:
                return to == TTNodeState.Discovered || to == TTNodeState.Blocked;
            case TTNodeState.Discovered:
                return to == TTNodeState.Pairing || to == TTNodeState.Blocked;
            case TTNodeState.Pairing:
                return to == TTNodeState.Paired || to == TTNodeState.Discovered || to == TTNodeState.Blocked;
            case TTNodeState.Paired:
                return to == TTNodeState.Online || to == TTNodeState.Blocked;
            case TTNodeState.Online:
                return to == TTNodeState.Degraded || to == TTNodeState.Blocked;
            case TTNodeState.Degraded:
                return to == TTNodeState.Online || to == TTNodeState.Offline || to == TTNodeState.Blocked;
            case TTNodeState.Offline:
                return to == TTNodeState.Online || to == TTNodeState.Discovered || to == TTNodeState.Removed || to == TTNodeState.Blocked;
            case TTNodeState.Blocked:
                return to == TTNodeState.Discovered || to == TTNodeState.Blocked;
            default:
                return to == TTNodeState.Blocked;
        }
    }
    private static string SafeShort(string ttid)
    {
        // Used only in log text, so a full TTID is never logged.
        return ttid.Length >= 8 ? ttid.Substring(0, 8) : ttid;
    }
}
