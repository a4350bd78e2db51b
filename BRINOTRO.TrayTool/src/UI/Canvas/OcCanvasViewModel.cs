/*
 * Keeps the canvas model as one process-wide instance: base nodes, temporary nodes, edges, a
 * layout document with the viewport and saved node positions, and an undo history. RefreshNodes
 * builds channel-account nodes from the channel monitor and session manager, places them through
 * AssignPositions from the saved layout or a grid, and keeps router and synced node types, while
 * SyncSpecialNodes replaces one synced type at a time. LoadLayout and LoadDocument replace the
 * layout document and edges, SaveLayoutAsync writes them back as JSON, and saved positions are
 * applied to nodes by RefreshNodes and SyncSpecialNodes. Shared state sits behind one lock, and
 * events receive copied lists after the lock is released. Edits are pushed as operation objects
 * whose replay calls back into the same public methods, and the history blocks new entries while a
 * replay runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.SpryClaw.Channel;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Protocol;
using BRINOTRO.TrayTool.SpryClaw.Session;

namespace BRINOTRO.TrayTool.UI.Canvas;

public sealed class OcCanvasViewModel
{
    /// <summary>
    /// Guards the node, edge and temp-node lists and the _doc reference; methods copy under it and
    /// raise events only after leaving it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Channel-account nodes rebuilt by RefreshNodes followed by router and synced-type nodes; the
    /// list object is replaced on each refresh, so callers only ever get copies.
    /// </summary>
    private List<CanvasNodeVm> _nodes = new();
    /// <summary>
    /// Live edge list; after each add or remove a copy is stored in _doc.Edges so the document
    /// mirrors it.
    /// </summary>
    private List<OcCanvasEdge> _edges = new();
    /// <summary>
    /// Viewport plus saved positions keyed by NodeId, consulted whenever nodes are placed; replaced
    /// by LoadLayout, SaveLayoutAsync and LoadDocument.
    /// </summary>
    private OcCanvasDocument _doc = new();

    // Temporary nodes that live only on the canvas and are
    // not part of the persistent layout. They are merged from GetAllNodes()
    // without disturbing the base node list owned by RefreshNodes().
    private readonly List<CanvasNodeVm> _tempNodes = new();

    /// <summary>
    /// Has its own lock; operations pushed here call back into this instance when they are
    /// replayed.
    /// </summary>
    private readonly UndoHistory _undoHistory = new();

    public static OcCanvasViewModel Instance => _instance.Value;

    private OcCanvasViewModel() { }
    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode builds the single instance on the first read
    /// of Instance.
    /// </summary>
    private static readonly Lazy<OcCanvasViewModel> _instance = new(() => new OcCanvasViewModel());

    // ------------------------------------------------------------------
    // Events
    // ------------------------------------------------------------------

    /// <summary>Fired after nodes are refreshed from underlying state managers.</summary>
    public event Action<IReadOnlyList<CanvasNodeVm>>? NodesRefreshed;

    /// <summary>Fired after edges are changed (add/remove/update).</summary>
    public event Action<IReadOnlyList<OcCanvasEdge>>? EdgesChanged;

    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------

    /// <summary>Gets the current list of nodes (snapshot copy for rendering thread safety).</summary>
    public IReadOnlyList<CanvasNodeVm> GetNodes()
    {
        // Base nodes only; temporary nodes are merged in by GetAllNodes.
        lock (_lock) return _nodes.ToList();
    }

    /// <summary>Gets the current list of edges.</summary>
    public IReadOnlyList<OcCanvasEdge> GetEdges()
    {
        // The list is a copy but the edge objects are shared, so later in-place flag changes by
        // SetEdgeActive, SetEdgesVerified or ClearVerifiedState show up in lists handed out
        // earlier.
        lock (_lock) return _edges.ToList();
    }

    /// <summary>
    /// Adds an edge. Prevents duplicate (same source + target + type).
    /// Fires <see cref="EdgesChanged"/> after single-pass. Only the user's own edits pass record.
    /// </summary>
    public void AddEdge(OcCanvasEdge edge, bool record = false)
    {
        IReadOnlyList<OcCanvasEdge> edges;

        // Equality ignores EdgeId: an edge with a new ID but the same source, target and type is
        // dropped with no event and no undo entry.
        lock (_lock)
        {
            // Deduplicate
            if (_edges.Any(e => e.SourceNodeId == edge.SourceNodeId &&
                                e.TargetNodeId == edge.TargetNodeId &&
                                e.EdgeType == edge.EdgeType))
                return;

            _edges.Add(edge);
            // _doc.Edges gets its own list so it stays as it is until the next add or remove
            // copies again.
            _doc.Edges = _edges.ToList();
            edges = _edges.ToList();
        }

        // Replayed adds from the undo history pass no record, so they never create history of
        // their own.
        if (record) _undoHistory.Push(new AddEdgeOperation(edge, this));
        EdgesChanged?.Invoke(edges);
    }

    /// <summary>
    /// Removes an edge by its unique ID. Only the user's own edits pass record.
    /// </summary>
    public void RemoveEdge(string edgeId, bool record = false)
    {
        IReadOnlyList<OcCanvasEdge> edges;
        OcCanvasEdge? removed;

        lock (_lock)
        {
            // Only the first match is kept for undo, though RemoveAll drops every edge carrying
            // that ID.
            removed = _edges.FirstOrDefault(e => e.EdgeId == edgeId);
            _edges.RemoveAll(e => e.EdgeId == edgeId);
            _doc.Edges = _edges.ToList();
            edges = _edges.ToList();
        }

        if (removed != null && record) _undoHistory.Push(new RemoveEdgeOperation(removed, this));
        // Raised even when no edge had that ID.
        EdgesChanged?.Invoke(edges);
    }

    /// <summary>
    /// Sets whether edges from a given source node are considered active (data flowing).
    /// Fires EdgesChanged after update.
    /// </summary>
    public void SetEdgeActive(string sourceNodeId, bool isActive)
    {
        bool changed = false;
        lock (_lock)
        {
            // Edge objects are changed in place; nothing is recorded for undo.
            foreach (var edge in _edges.Where(e => e.SourceNodeId == sourceNodeId))
            {
                if (edge.IsActive != isActive)
                {
                    edge.IsActive = isActive;
                    changed = true;
                }
            }
        }
        // GetEdges takes the lock again, so listeners get a fresh copy taken after the update.
        if (changed)
            EdgesChanged?.Invoke(GetEdges());
    }

    /// <summary>
    /// Sets verified state on specific edges (by EdgeId).
    /// Only fires EdgesChanged if the state actually changed.
    /// </summary>
    public void SetEdgesVerified(IReadOnlyCollection<string> edgeIds, bool isVerified)
    {
        bool changed = false;
        lock (_lock)
        {
            foreach (var edge in _edges)
            {
                // A null collection selects every edge.
                if (edgeIds == null || edgeIds.Contains(edge.EdgeId))
                {
                    if (edge.IsVerified != isVerified)
                    {
                        edge.IsVerified = isVerified;
                        changed = true;
                    }
                }
            }
        }
        if (changed)
            EdgesChanged?.Invoke(GetEdges());
    }

    /// <summary>
    /// Clears verified state from all edges.
    /// </summary>
    public void ClearVerifiedState()
    {
        bool changed = false;
        lock (_lock)
        {
            foreach (var edge in _edges.Where(e => e.IsVerified))
            {
                edge.IsVerified = false;
                changed = true;
            }
        }
        // No event when no edge was verified.
        if (changed)
            EdgesChanged?.Invoke(GetEdges());
    }

    // ------------------------------------------------------------------
    // Temp-node API
    // ------------------------------------------------------------------

    /// <summary>
    /// Returns base nodes merged with temporary nodes, for rendering/hit-testing.
    /// </summary>
    public IReadOnlyList<CanvasNodeVm> GetAllNodes()
    {
        lock (_lock)
        {
            var all = new List<CanvasNodeVm>(_nodes);
            // Base nodes come first, then temporary nodes in the order they were added.
            all.AddRange(_tempNodes);
            return all;
        }
    }

    /// <summary>
    /// Adds an ephemeral node to the canvas. Fires TempNodesChanged.
    /// Prevents duplicate by NodeId.
    /// </summary>
    public void AddTempNode(CanvasNodeVm node)
    {
        IReadOnlyList<CanvasNodeVm> temps;

        lock (_lock)
        {
            // Duplicates are checked only against other temporary nodes, not against base nodes.
            if (_tempNodes.Any(n => n.NodeId == node.NodeId))
                return;

            _tempNodes.Add(node);
            temps = _tempNodes.ToList();
        }

        TempNodesChanged?.Invoke(temps);
    }

    /// <summary>
    /// Removes an ephemeral node by ID. Fires TempNodesChanged.
    /// </summary>
    public void RemoveTempNode(string nodeId)
    {
        IReadOnlyList<CanvasNodeVm> temps;

        lock (_lock)
        {
            _tempNodes.RemoveAll(n => n.NodeId == nodeId);
            temps = _tempNodes.ToList();
        }

        // Raised even when no temporary node had that ID.
        TempNodesChanged?.Invoke(temps);
    }

    /// <summary>
    /// Removes all ephemeral nodes. Does NOT fire an event.
    /// </summary>
    public void ClearTempNodes()
    {
        // Listeners are not told, so their last temp-node list stays until the next add or remove.
        lock (_lock)
        {
            _tempNodes.Clear();
        }
    }

    /// <summary>Fired after temporary nodes are added / removed.</summary>
    public event Action<IReadOnlyList<CanvasNodeVm>>? TempNodesChanged;

    /// <summary>
    /// Adds a router node to the canvas; anyType re-adds a removed node of any type (undo).
    /// </summary>
    public void AddRouterNode(CanvasNodeVm routerNode, bool anyType = false)
    {
        // Otherwise non-router nodes are ignored without an event or an undo entry.
        if (!anyType && routerNode.NodeType != CanvasNodeType.Router) return;

        IReadOnlyList<CanvasNodeVm> nodes;

        // A NodeId already among base nodes ends the call with no event and no undo entry;
        // temporary nodes are not checked.
        lock (_lock)
        {
            // Check for duplicate by NodeId
            if (_nodes.Any(n => n.NodeId == routerNode.NodeId))
                return;

            _nodes.Add(routerNode);
            // Mirrors the node's position in the layout document, as UpdateNodePosition does.
            _doc.Nodes[routerNode.NodeId] = new CanvasNodeLayout
            {
                X = routerNode.PositionX,
                Y = routerNode.PositionY
            };
            nodes = _nodes.ToList();
        }

        // Pushed on every successful add, not only user edits; the history ignores it while an
        // undo or redo is replaying.
        _undoHistory.Push(new AddNodeOperation(routerNode, this));
        NodesRefreshed?.Invoke(nodes);
    }

    /// <summary>
    /// Removes a node by its unique ID.
    /// </summary>
    public void RemoveNode(string nodeId)
    {
        CanvasNodeVm? node = null;
        IReadOnlyList<CanvasNodeVm> nodes;

        lock (_lock)
        {
            // Any node type can be removed; a channel-account node comes back at the next
            // RefreshNodes if the monitors still report it.
            node = _nodes.FirstOrDefault(n => n.NodeId == nodeId);
            if (node == null) return;

            _nodes.RemoveAll(n => n.NodeId == nodeId);
            // With the layout entry gone, a node re-added by undo uses the position stored on its
            // object, and one rebuilt by a refresh gets a grid spot.
            _doc.Nodes.Remove(nodeId);
            nodes = _nodes.ToList();
        }

        if (node != null)
        {
            _undoHistory.Push(new RemoveNodeOperation(node, this));
        }
        NodesRefreshed?.Invoke(nodes);
    }

    /// <summary>
    /// Undoes the last operation.
    /// </summary>
    public bool Undo()
    {
        // False when there is nothing to undo; the replay goes through the public methods and
        // raises their events.
        return _undoHistory.Undo();
    }

    /// <summary>
    /// Redoes the last undone operation.
    /// </summary>
    public bool Redo()
    {
        return _undoHistory.Redo();
    }

    /// <summary>
    /// Clears the undo/redo history (e.g., when document is reloaded from disk).
    /// </summary>
    public void ClearHistory()
    {
        _undoHistory.Clear();
    }

    /// <summary>Whether undo is available.</summary>
    public bool CanUndo => _undoHistory.CanUndo;

    /// <summary>Whether redo is available.</summary>
    public bool CanRedo => _undoHistory.CanRedo;

    /// <summary>
    /// Rebuilds channel-account nodes from current monitor and session snapshots, swaps them in
    /// while keeping router and synced-type nodes, and raises NodesRefreshed with the combined
    /// list.
    /// </summary>
    public void RefreshNodes()
    {
        try
        {
            // Accounts from every group are flattened into one list.
            var channelAccounts = ChannelMonitor.Instance.GetSnapshot()
                .SelectMany(g => g.Accounts)
                .ToList();

            var sessions = SessionManager.Instance.GetAllSnapshots();
            var sessionBySessionKey = sessions.ToDictionary(s => s.Key, StringComparer.Ordinal);

            var merged = new Dictionary<string, CanvasNodeVm>(StringComparer.Ordinal);

            foreach (var account in channelAccounts)
            {
                // Keying by the session key lets a session with the same key replace this account
                // node in the next loop; a second account with the same key overwrites the first.
                var sessionKey = SessionManager.BuildSessionKey(account.ChannelType, account.AccountId);
                var state = account.DerivedStatus switch
                {
                    global::BRINOTRO.TrayTool.SpryClaw.Protocol.OcChannelConnectionStatus.Connected => CanvasNodeState.Connected,
                    global::BRINOTRO.TrayTool.SpryClaw.Protocol.OcChannelConnectionStatus.Connecting => CanvasNodeState.Connecting,
                    global::BRINOTRO.TrayTool.SpryClaw.Protocol.OcChannelConnectionStatus.Error => CanvasNodeState.Error,
                    _ => CanvasNodeState.Disconnected
                };

                merged[sessionKey] = new CanvasNodeVm
                {
                    NodeId = sessionKey,
                    NodeType = CanvasNodeType.ChannelAccount,
                    ChannelType = account.ChannelType,
                    AccountId = account.AccountId,
                    DisplayName = TruncateId(account.Name ?? account.AccountId, 18),
                    AgentId = account.AgentId,
                    State = state,
                    HasSession = false,
                    IsStreaming = false,
                    ErrorMessage = account.LastError
                };
            }

            // Sessions run second, so a session always replaces an account node with its key and
            // sets HasSession.
            foreach (var session in sessions)
            {
                var isStreaming = session.StreamState is StreamingState.Typing or StreamingState.Thinking;
                // existing is filled whenever an account node has this key, but hasAccount also
                // needs that node to be Disconnected or Connected; Connecting or Error accounts
                // count as absent.
                var hasAccount = merged.TryGetValue(session.Key, out var existing) &&
                                 (existing.State == CanvasNodeState.Disconnected ||
                                  existing.State == CanvasNodeState.Connected);

                // Example: an idle session whose account is in Error gives Disconnected; the same
                // session while Thinking gives Streaming whatever the account state.
                var state = isStreaming
                    ? CanvasNodeState.Streaming
                    : hasAccount
                        ? CanvasNodeState.ActiveSession
                        : CanvasNodeState.Disconnected;

                // The replacement keeps only the account's AgentId; the account's error message
                // gives way to the session's LastError.
                merged[session.Key] = new CanvasNodeVm
                {
                    NodeId = session.Key,
                    NodeType = CanvasNodeType.ChannelAccount,
                    ChannelType = session.ChannelType,
                    AccountId = session.AccountId,
                    DisplayName = TruncateId(session.DisplayName ?? session.AccountId, 18),
                    AgentId = existing?.AgentId,
                    State = state,
                    HasSession = true,
                    IsStreaming = isStreaming,
                    ErrorMessage = session.LastError,
                    LastActivityAt = session.LastActivityAt,
                    SessionMessageCount = session.MessageCount
                };
            }

            var candidateNodes = merged.Values.ToList();
            // Runs outside the lock and writes positions onto the new node objects before they are
            // published.
            AssignPositions(candidateNodes);

            List<CanvasNodeVm> refreshed;
            // Nodes of any other type, including the previous channel-account nodes, are dropped;
            // preserved nodes follow the new channel nodes and keep their current positions.
            lock (_lock)
            {
                // Only these types survive a refresh. Channel nodes are rebuilt from the monitors,
                // and router nodes, added only by the user, are kept with the synced types.
                var preservedNonChannelNodes = _nodes
                    .Where(n => n.NodeType == CanvasNodeType.Router ||
                                n.NodeType == CanvasNodeType.Capability ||
                                n.NodeType == CanvasNodeType.OcInstance ||
                                n.NodeType == CanvasNodeType.RemoteOcInstance ||
                                n.NodeType == CanvasNodeType.BridgeRule)
                    .ToList();

                _nodes = candidateNodes;
                _nodes.AddRange(preservedNonChannelNodes);
                refreshed = _nodes.ToList();
            }
            NodesRefreshed?.Invoke(refreshed);
        }
        catch (Exception ex)
        {
            // A failure anywhere above, such as a repeated session key in the dictionary or a null
            // name and ID reaching TruncateId, leaves _nodes unchanged and raises no event.
            SpryLogger.Instance.Error("[OcCanvasViewModel]", $"RefreshNodes 异常: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the saved layout when it has the NodeId, otherwise a grid spot: channel types in
    /// case-insensitive alphabetical order each start a new column, five rows per column, with
    /// overflow moving on to further columns.
    /// </summary>
    private void AssignPositions(List<CanvasNodeVm> nodes)
    {
        OcCanvasDocument doc;
        lock (_lock)
        {
            // Only the reference is read under the lock; the dictionary itself is read after
            // release.
            doc = _doc;
        }

        var grouped = nodes
            .GroupBy(n => n.ChannelType, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var groupIndex = 0;
        foreach (var group in grouped)
        {
            var accountIndex = 0;
            foreach (var node in group.OrderBy(n => n.AccountId, StringComparer.Ordinal))
            {
                if (doc.Nodes.TryGetValue(node.NodeId, out var layout))
                {
                    node.PositionX = layout.X;
                    node.PositionY = layout.Y;
                }
                else
                {
                    // Example: groupIndex 1 and accountIndex 6 give column 1 + 6/5 = 2 and row 6 %
                    // 5 = 1, so X = 60 + 2*200 = 460 and Y = 60 + 130 = 190.
                    var column = groupIndex + (accountIndex / 5);
                    var row = accountIndex % 5;
                    node.PositionX = 60.0 + column * 200.0;
                    node.PositionY = 60.0 + row * 130.0;
                }

                // Nodes with saved positions also advance accountIndex, so their grid slots stay
                // empty.
                accountIndex++;
            }

            groupIndex++;
        }
    }

    /// <summary>
    /// Replaces _doc and _edges from the layout file without touching nodes or raising events;
    /// saved positions apply at the next RefreshNodes or SyncSpecialNodes. A missing file gives
    /// empty defaults.
    /// </summary>
    public void LoadLayout()
    {
        try
        {
            if (!System.IO.File.Exists(Constants.CanvasLayoutFile))
            {
                lock (_lock)
                {
                    _doc = new OcCanvasDocument();
                    _edges = new List<OcCanvasEdge>();
                }
                return;
            }

            var json = System.IO.File.ReadAllText(Constants.CanvasLayoutFile);
            OcCanvasDocument? loaded;
            try
            {
                // Malformed JSON becomes null here and falls through to the legacy attempt.
                loaded = System.Text.Json.JsonSerializer.Deserialize<OcCanvasDocument>(json);
            }
            catch
            {
                loaded = null;
            }

            // 版本迁移：旧版布局文件只有 TranslateX/Y/Scale/Nodes，升级到 OcCanvasDocument
            if (loaded == null || loaded.SchemaVersion < 2)
            {
                try
                {
                    // If the legacy parse also yields null, loaded keeps its earlier value, which
                    // may be a document with a version below 2.
                    var legacy = System.Text.Json.JsonSerializer.Deserialize<CanvasLayoutData>(json);
                    if (legacy != null)
                    {
                        // Migrated documents start with no edges, and SchemaVersion is not set
                        // here.
                        loaded = new OcCanvasDocument
                        {
                            TranslateX = legacy.TranslateX,
                            TranslateY = legacy.TranslateY,
                            Scale = legacy.Scale,
                            Nodes = legacy.Nodes,
                            Edges = new List<OcCanvasEdge>()
                        };
                        SpryLogger.Instance.Info("[OcCanvasViewModel]",
                            $"布局迁移: schemaVersion=1→2，节点数={legacy.Nodes.Count}");
                    }
                }
                catch { /* 忽略，维持 null */ }
            }

            lock (_lock)
            {
                // _edges becomes the same list object as _doc.Edges until the next add or remove
                // gives _doc.Edges a copy.
                _doc = loaded ?? new OcCanvasDocument();
                _edges = _doc.Edges ?? new List<OcCanvasEdge>();
            }
        }
        catch (Exception ex)
        {
            // A read failure also resets to empty defaults rather than keeping the previous
            // layout.
            SpryLogger.Instance.Warn("[OcCanvasViewModel]", $"加载布局失败，使用默认值: {ex.Message}");
            lock (_lock)
            {
                _doc = new OcCanvasDocument();
                _edges = new List<OcCanvasEdge>();
            }
        }
    }

    /// <summary>
    /// Writes version-2 JSON built from the current base nodes and edges plus the viewport passed
    /// in, then makes that document the in-memory layout.
    /// </summary>
    public async System.Threading.Tasks.Task SaveLayoutAsync(double translateX, double translateY, double scale)
    {
        try
        {
            List<CanvasNodeVm> nodes;
            List<OcCanvasEdge> edges;
            lock (_lock)
            {
                // Snapshots are taken under the lock; serialization and file I/O run without it.
                nodes = _nodes.ToList();
                edges = _edges.ToList();
            }

            var data = new OcCanvasDocument
            {
                SchemaVersion = 2,
                TranslateX = translateX,
                TranslateY = translateY,
                Scale = scale,
                Edges = edges
            };
            // Only current base nodes are written, so temporary nodes and layout entries for
            // absent nodes, including those set by PresetNodePosition, are not saved.
            foreach (var n in nodes)
            {
                data.Nodes[n.NodeId] = new CanvasNodeLayout { X = n.PositionX, Y = n.PositionY };
            }

            System.IO.Directory.CreateDirectory(Constants.CanvasDir);
            var json = System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });
            // After this await the method may continue on a thread-pool thread; the state update
            // below takes the lock.
            await System.IO.File.WriteAllTextAsync(Constants.CanvasLayoutFile, json).ConfigureAwait(false);

            // Reached only after a successful write; on failure _doc stays as it was.
            lock (_lock) _doc = data;
            SpryLogger.Instance.Debug("[OcCanvasViewModel]",
                $"布局已保存: {nodes.Count} 节点, {edges.Count} 边, {json.Length} bytes");
        }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn("[OcCanvasViewModel]", $"保存布局失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Moves only base nodes; unknown IDs, temporary nodes included, are ignored. No event is
    /// raised and nothing is recorded for undo.
    /// </summary>
    public void UpdateNodePosition(string nodeId, double x, double y)
    {
        lock (_lock)
        {
            var node = _nodes.FirstOrDefault(n => n.NodeId == nodeId);
            if (node == null)
                return;

            node.PositionX = x;
            node.PositionY = y;
            // Keeping the layout in step means the next refresh or sync restores this spot.
            if (_doc.Nodes.TryGetValue(nodeId, out var layout))
            {
                layout.X = x;
                layout.Y = y;
            }
            else
            {
                _doc.Nodes[nodeId] = new CanvasNodeLayout { X = x, Y = y };
            }
        }
    }

    /// <summary>
    /// Stores a position for a node that may not exist yet, so the next RefreshNodes or
    /// SyncSpecialNodes places it there; any previous entry is replaced.
    /// </summary>
    public void PresetNodePosition(string nodeId, double x, double y)
    {
        lock (_lock)
        {
            _doc.Nodes[nodeId] = new CanvasNodeLayout { X = x, Y = y };
        }
    }

    public (double TranslateX, double TranslateY, double Scale) GetSavedViewport()
    {
        lock (_lock)
        {
            return (_doc.TranslateX, _doc.TranslateY, _doc.Scale);
        }
    }

    /// <summary>
    /// Replaces every base node of nodeType with newNodes, placing each from the saved layout or in
    /// that type's column, then raises NodesRefreshed with all base nodes.
    /// </summary>
    public void SyncSpecialNodes(IReadOnlyList<CanvasNodeVm> newNodes, CanvasNodeType nodeType)
    {
        List<CanvasNodeVm> all;
        lock (_lock)
        {
            // 清除指定类型的旧节点
            _nodes.RemoveAll(n => n.NodeType == nodeType);

            // 计算各类型列的 X 坐标
            double xBase = nodeType switch
            {
                CanvasNodeType.OcInstance => 1020,
                CanvasNodeType.RemoteOcInstance => 1240,
                CanvasNodeType.BridgeRule => 1460,
                CanvasNodeType.Capability => 800,
                _ => 800,
            };
            const double groupYBase = 60.0;

            for (int i = 0; i < newNodes.Count; i++)
            {
                // Positions are written onto the caller's node objects, which are then held in
                // _nodes.
                var node = newNodes[i];
                if (_doc.Nodes.TryGetValue(node.NodeId, out var layout))
                {
                    node.PositionX = layout.X;
                    node.PositionY = layout.Y;
                }
                else
                {
                    // Example: the third BridgeRule node (i = 2) with no saved layout goes to
                    // (1460, 60 + 2*130 = 320); i also counts nodes that had saved positions.
                    node.PositionX = xBase;
                    node.PositionY = groupYBase + i * 130;
                }
                _nodes.Add(node);
            }
            all = _nodes.ToList();
        }
        NodesRefreshed?.Invoke(all);
    }

    /// <summary>
    /// Builds a fresh document from live state: viewport from _doc, a copied edge list whose edge
    /// objects are shared, and positions from current base nodes only.
    /// </summary>
    public OcCanvasDocument GetDocument()
    {
        lock (_lock)
        {
            var doc = new OcCanvasDocument
            {
                SchemaVersion = _doc.SchemaVersion,
                TranslateX = _doc.TranslateX,
                TranslateY = _doc.TranslateY,
                Scale = _doc.Scale,
                Edges = _edges.ToList()
            };
            foreach (var node in _nodes)
            {
                doc.Nodes[node.NodeId] = new CanvasNodeLayout { X = node.PositionX, Y = node.PositionY };
            }
            return doc;
        }
    }

    /// <summary>
    /// A null document becomes an empty one. RefreshNodes then places channel nodes from the new
    /// layout and raises NodesRefreshed before EdgesChanged; preserved router and synced nodes keep
    /// their current positions.
    /// </summary>
    public void LoadDocument(OcCanvasDocument doc)
    {
        lock (_lock)
        {
            _doc = doc ?? new OcCanvasDocument();
            _edges = _doc.Edges ?? new List<OcCanvasEdge>();
        }
        RefreshNodes();
        EdgesChanged?.Invoke(GetEdges());
    }

    /// <summary>
    /// Example: a 20-character ID with maxLen 18 becomes its first 18 characters plus an ellipsis,
    /// 19 characters in all; a null id throws.
    /// </summary>
    private static string TruncateId(string id, int maxLen) =>
        id.Length > maxLen ? id[..maxLen] + "…" : id;
}

// ------------------------------------------------------------------
// Undo/Redo support
// ------------------------------------------------------------------

/// <summary>
/// Manages the undo/redo operation history for the canvas.
/// </summary>
internal sealed class UndoHistory
{
    /// <summary>
    /// Past 20 entries the oldest undo steps are dropped; the redo stack is emptied by each
    /// recorded push.
    /// </summary>
    private const int MaxSteps = 20;
    private readonly Stack<ICanvasOperation> _undoStack = new();
    private readonly Stack<ICanvasOperation> _redoStack = new();
    private readonly object _lock = new();
    // Set while an undo/redo replays an operation: the view-model calls it makes record no new
    // history, so the redo branch survives an undo.
    private bool _replaying;

    public void Push(ICanvasOperation op)
    {
        lock (_lock)
        {
            if (_replaying) return;
            _undoStack.Push(op);
            // Stack.ToArray lists newest first, so pushing arr[19] down to arr[0] rebuilds the 20
            // newest with the newest on top; on the 21st push arr[20], the oldest, is lost.
            if (_undoStack.Count > MaxSteps)
            {
                var arr = _undoStack.ToArray();
                _undoStack.Clear();
                for (int i = MaxSteps - 1; i >= 0; i--)
                    _undoStack.Push(arr[i]);
            }
            // A new recorded edit ends the redo branch.
            _redoStack.Clear();
        }
    }

    public bool Undo()
    {
        ICanvasOperation? op;
        lock (_lock)
        {
            if (_undoStack.Count == 0) return false;
            // The op moves to the redo stack before it runs, and it runs outside the lock; if it
            // throws, it stays on the redo stack and the exception reaches the caller.
            op = _undoStack.Pop();
            _redoStack.Push(op);
        }
        _replaying = true;
        try { op.Undo(); } finally { _replaying = false; }
        return true;
    }

    public bool Redo()
    {
        ICanvasOperation? op;
        lock (_lock)
        {
            if (_redoStack.Count == 0) return false;
            op = _redoStack.Pop();
            _undoStack.Push(op);
        }
        _replaying = true;
        try { op.Do(); } finally { _replaying = false; }
        return true;
    }

    public void Clear()
    {
        lock (_lock)
        {
            _undoStack.Clear();
            _redoStack.Clear();
        }
    }

    public bool CanUndo { get { lock (_lock) return _undoStack.Count > 0; } }
    public bool CanRedo { get { lock (_lock) return _redoStack.Count > 0; } }
}

/// <summary>
/// Concrete undo operation for edge addition.
/// </summary>
internal sealed class AddEdgeOperation : ICanvasOperation
{
    /// <summary>
    /// Do re-adds the same edge object, which AddEdge skips if an equal edge already exists; Undo
    /// removes by EdgeId.
    /// </summary>
    private readonly OcCanvasEdge _edge;
    private readonly OcCanvasViewModel _vm;

    public AddEdgeOperation(OcCanvasEdge edge, OcCanvasViewModel vm)
    {
        _edge = edge;
        _vm = vm;
    }

    public void Do() => _vm.AddEdge(_edge);
    public void Undo() => _vm.RemoveEdge(_edge.EdgeId);
}

/// <summary>Concrete undo operation for edge removal.</summary>
internal sealed class RemoveEdgeOperation : ICanvasOperation
{
    /// <summary>
    /// Holds the removed edge object, so undo puts back that same instance with its current flags.
    /// </summary>
    private readonly OcCanvasEdge _edge;
    private readonly OcCanvasViewModel _vm;

    public RemoveEdgeOperation(OcCanvasEdge edge, OcCanvasViewModel vm)
    {
        _edge = edge;
        _vm = vm;
    }

    public void Do() => _vm.RemoveEdge(_edge.EdgeId);
    public void Undo() => _vm.AddEdge(_edge);
}

/// <summary>Concrete undo operation for node addition.</summary>
internal sealed class AddNodeOperation : ICanvasOperation
{
    /// <summary>
    /// Do goes through AddRouterNode without anyType, so only router nodes are re-added on redo.
    /// </summary>
    private readonly CanvasNodeVm _node;
    private readonly OcCanvasViewModel _vm;

    public AddNodeOperation(CanvasNodeVm node, OcCanvasViewModel vm)
    {
        _node = node;
        _vm = vm;
    }

    public void Do() => _vm.AddRouterNode(_node);
    public void Undo() => _vm.RemoveNode(_node.NodeId);
}

/// <summary>Concrete undo operation for node removal.</summary>
internal sealed class RemoveNodeOperation : ICanvasOperation
{
    /// <summary>
    /// Undo passes anyType so a removed node of any type is restored, at the position stored on the
    /// node object.
    /// </summary>
    private readonly CanvasNodeVm _node;
    private readonly OcCanvasViewModel _vm;

    public RemoveNodeOperation(CanvasNodeVm node, OcCanvasViewModel vm)
    {
        _node = node;
        _vm = vm;
    }

    public void Do() => _vm.RemoveNode(_node.NodeId);
    public void Undo() => _vm.AddRouterNode(_node, anyType: true);
}
