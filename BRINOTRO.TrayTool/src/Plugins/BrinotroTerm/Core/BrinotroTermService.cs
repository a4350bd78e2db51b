/*
 * Keeps one terminal session per configured node, creates it on demand, and forwards its output
 * and state events to the UI with the node id attached. Each session is stored with a JSON
 * fingerprint of the node config it was built from, and any config change causes a rebuild on next
 * use. Commands go through ExecuteAsync, which loads settings and ensures a session first.
 * RunAsync records masked, clipped history entries. ScanAsync runs a probe script while diverting
 * that node's output into a private buffer. _gate guards the session dictionary; state and health
 * live in concurrent dictionaries.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core.Terminal;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Plugins.BrinotroTerm.Core;

/// <summary>
/// BRINOTRO Term 业务核心（单例）。
///
/// 职责：
///   1. 加载 / 保存 <see cref="BrinotroTermSettings"/>；
///   2. 管理各节点的终端会话（按节点维度）；
///   3. 一键「智能巡检」：系统体检；
///   4. 命令执行 + 历史记录。
///
/// 与 UI 解耦：通过事件推送输出与状态。
/// </summary>
public sealed class BrinotroTermService
{
    /// <summary>
    /// The constructor is private, so this is the only instance.
    /// </summary>
    public static BrinotroTermService Instance { get; } = new();

    private const string Tag = "[BrinotroTerm]";

    /// <summary>
    /// Read without a lock as a fast path in InitializeAsync and re-checked under _initGate.
    /// </summary>
    private bool _initialized;
    private bool _shutdown;
    private readonly object _gate = new();
    /// <summary>
    /// Plain dictionary, so every access happens inside lock (_gate); keys compare ignoring case.
    /// </summary>
    private readonly Dictionary<string, SessionHolder> _sessions = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, TerminalState> _states = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, NodeHealth> _health = new(StringComparer.OrdinalIgnoreCase);
    // 巡检期间每个节点的输出缓冲（不回推界面）。
    private readonly ConcurrentDictionary<string, StringBuilder> _scanBuffers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets only one caller at a time run the store load in InitializeAsync.
    /// </summary>
    private readonly SemaphoreSlim _initGate = new(1, 1);

    private BrinotroTermService()
    {
    }

    public event EventHandler<NodeOutputEventArgs>? Output;
    public event EventHandler<NodeStateEventArgs>? StateChanged;

    /// <summary>
    /// Pairs a session with the fingerprint of the node config it was created from, so
    /// EnsureSessionAsync can tell when it is stale.
    /// </summary>
    private sealed record SessionHolder(string Fingerprint, ITerminalSession Session);

    #region 配置 / 生命周期

    public BrinotroTermSettings Settings => BrinotroTermStore.Instance.Settings;

    public IReadOnlyList<TerminalNodeProfile> Nodes => Settings.Nodes;

    public bool IsInitialized => _initialized;

    /// <summary>
    /// 分析能力是否在线（供 UI 展示「模型在线 / 离线」）。
    /// </summary>
    public bool IsExplainerAvailable => BrinotroExplainer.IsAvailable;

    /// <summary>
    /// Falls back to the first node when ActiveNodeId is null or matches none; yields null only
    /// when the list is empty.
    /// </summary>
    public TerminalNodeProfile? ActiveNode =>
        Nodes.FirstOrDefault(n => n.Id == Settings.ActiveNodeId) ?? Nodes.FirstOrDefault();

    public TerminalNodeProfile? FindNode(string? id)
        => string.IsNullOrEmpty(id) ? null : Nodes.FirstOrDefault(n => n.Id == id);

    public async Task InitializeAsync()
    {
        if (_initialized) return;
        await _initGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Re-checked after acquiring the gate because a concurrent caller may have finished
            // loading while this one waited.
            if (_initialized) return;
            await BrinotroTermStore.Instance.LoadAsync().ConfigureAwait(false);
            _initialized = true;
            Logger.Info($"{Tag} 就绪：{Nodes.Count} 个节点", nameof(InitializeAsync));
        }
        finally
        {
            _initGate.Release();
        }
    }

    public async Task AddNodeAsync(TerminalNodeProfile node)
    {
        Settings.Nodes.Add(node);
        // A newly added node becomes the active one before saving.
        Settings.ActiveNodeId = node.Id;
        await SaveAsync().ConfigureAwait(false);
    }

    public async Task UpdateNodeAsync(TerminalNodeProfile node)
    {
        // An existing node is replaced at the same index, keeping list order; an unknown id is
        // appended instead.
        var idx = Settings.Nodes.FindIndex(n => n.Id == node.Id);
        if (idx < 0)
            Settings.Nodes.Add(node);
        else
            Settings.Nodes[idx] = node;

        // 配置变更 → 失效旧会话（下一次使用重建）
        await InvalidateSessionAsync(node.Id).ConfigureAwait(false);
        await SaveAsync().ConfigureAwait(false);
    }

    public async Task RemoveNodeAsync(string nodeId)
    {
        // With one node or none, removal is silently skipped.
        if (Nodes.Count <= 1)
            return; // 至少保留一个节点

        // Stops the running session before the node disappears from settings, then clears its
        // cached health and state.
        await StopNodeAsync(nodeId).ConfigureAwait(false);
        Settings.Nodes.RemoveAll(n => n.Id == nodeId);
        _health.TryRemove(nodeId, out _);
        _states.TryRemove(nodeId, out _);

        if (Settings.ActiveNodeId == nodeId)
        {
            // If the active node was removed, the first remaining node becomes active.
            Settings.ActiveNodeId = Nodes.FirstOrDefault()?.Id;
        }

        lock (_gate)
        {
            if (_sessions.Remove(nodeId, out var holder))
            {
                // Disposal is not awaited because await is not allowed inside a lock.
                _ = holder.Session.DisposeAsync().AsTask();
            }
        }
        await SaveAsync().ConfigureAwait(false);
    }

    public async Task SetActiveNodeAsync(string nodeId)
    {
        // Unknown ids are ignored and nothing is saved.
        if (Nodes.All(n => n.Id != nodeId)) return;
        Settings.ActiveNodeId = nodeId;
        await SaveAsync().ConfigureAwait(false);
    }

    public Task SaveAsync() => BrinotroTermStore.Instance.SaveAsync();

    #endregion

    #region 会话管理

    /// <summary>
    /// Nodes with no recorded state report Stopped.
    /// </summary>
    public TerminalState GetState(string nodeId)
        => _states.TryGetValue(nodeId, out var s) ? s : TerminalState.Stopped;

    public NodeHealth? GetHealth(string nodeId)
        => _health.TryGetValue(nodeId, out var h) ? h : null;

    /// <summary>按节点配置确保会话可用（配置变化时重建）。</summary>
    public async Task<ITerminalSession> EnsureSessionAsync(string nodeId, CancellationToken ct = default)
    {
        // Ensures settings are loaded before the node lookup.
        await InitializeAsync().ConfigureAwait(false);
        var node = FindNode(nodeId) ?? throw new InvalidOperationException("节点不存在");

        // Any change to any serialized property of the node, such as its host or timeout, changes
        // this string and forces a new session.
        var fp = Fingerprint(node);
        SessionHolder? holder;

        lock (_gate)
        {
            if (_sessions.TryGetValue(nodeId, out holder) && holder.Fingerprint == fp)
            {
                return holder.Session;
            }
            // The outdated session is dropped and disposed in the background, without awaiting,
            // while the lock is held.
            if (holder != null && _sessions.Remove(nodeId, out var stale))
            {
                _ = stale.Session.DisposeAsync().AsTask();
            }

            // Any kind other than Local gets an SSH session.
            ITerminalSession session = node.Kind switch
            {
                TerminalNodeKind.Local => new LocalTerminalSession(node),
                _ => new SshTerminalSession(node)
            };

            holder = new(fp, session);
            _sessions[nodeId] = holder;
        }

        // Reached only for a newly created session, because a reused one returns earlier, so
        // handlers are attached once per session.
        HookSession(nodeId, holder.Session);
        _states[nodeId] = holder.Session.State;
        Logger.Info($"{Tag} 会话建立：{node.Name} → {node.DisplayTarget}", nameof(EnsureSessionAsync));

        return holder.Session;
    }

    private void HookSession(string nodeId, ITerminalSession session)
    {
        // The lambdas capture nodeId so events from each session are tagged with their node.
        session.Output += (_, e) => RaiseOutput(nodeId, e.Text, e.IsError);
        session.StateChanged += (_, e) => RaiseState(nodeId, e.State, e.Detail);
    }

    private async Task InvalidateSessionAsync(string nodeId)
    {
        SessionHolder? holder;
        lock (_gate)
        {
            // Nothing to do when no session exists; the state entry is left untouched in that
            // case.
            if (!_sessions.Remove(nodeId, out holder)) return;
        }
        // Stop and dispose run outside the lock and ignore errors, so a failing session cannot
        // block invalidation.
        try { await holder.Session.StopAsync().ConfigureAwait(false); } catch { }
        try { await holder.Session.DisposeAsync().ConfigureAwait(false); } catch { }
        _states[nodeId] = TerminalState.Stopped;
    }

    #endregion

    #region 命令执行 / 巡检

    /// <summary>在当前节点会话中执行命令（复用持久 shell，状态保留）。</summary>
    public Task<TerminalRunResult> RunAsync(string nodeId, string command, CancellationToken ct = default)
    {
        return ExecuteAsync(nodeId, command, recordHistory: true, ct);
    }

    /// <summary>
    /// 一键智能巡检：网络/资源/工具链体检。
    ///
    /// 无输出时稍候重试一次；巡检期间的会话输出进入缓冲区，附加到结果的 Raw 字段。
    /// </summary>
    public async Task<NodeHealth> ScanAsync(string nodeId, CancellationToken ct = default)
    {
        var node = FindNode(nodeId) ?? throw new InvalidOperationException("节点不存在");
        var script = HealthProbe.Build(node);

        var buffer = new StringBuilder();
        // Registered before execution, so every output line from this node during the scan,
        // including output from other commands, goes into the buffer instead of the UI.
        _scanBuffers[nodeId] = buffer;
        TerminalRunResult result;
        try
        {
            result = await ExecuteAsync(nodeId, script, recordHistory: false, ct).ConfigureAwait(false);
            // Retries once, after 300 ms, only when the run did not time out and produced blank
            // stdout and stderr; the second result is used whatever it contains.
            if (!result.TimedOut && string.IsNullOrWhiteSpace(result.Output) && string.IsNullOrWhiteSpace(result.ErrorOutput))
            {
                await Task.Delay(300, ct).ConfigureAwait(false);
                result = await ExecuteAsync(nodeId, script, recordHistory: false, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // Removed in finally so UI output resumes even if the scan throws or is cancelled.
            _scanBuffers.TryRemove(nodeId, out _);
        }

        if (result.TimedOut)
        {
            // A timeout still caches a health entry, with only Host and Error set and no Raw text.
            var timeoutHealth = new NodeHealth
            {
                Host = node.DisplayTarget,
                Error = "巡检超时"
            };
            _health[nodeId] = timeoutHealth;
            return timeoutHealth;
        }

        var health = HealthProbe.Parse(
            string.IsNullOrWhiteSpace(result.Output) ? result.ErrorOutput : result.Output,
            node.DisplayTarget);

        // Locked because session event handlers may still be appending through RaiseOutput.
        lock (buffer)
        {
            health.Raw = buffer.ToString().Trim();
        }

        _health[nodeId] = health;
        Logger.Info($"{Tag} 巡检完成：{node.Name} → {(health.Ok ? health.Summary : health.Error)}", nameof(ScanAsync));
        return health;
    }

    private async Task<TerminalRunResult> ExecuteAsync(
        string nodeId, string command, bool recordHistory, CancellationToken ct)
    {
        var node = FindNode(nodeId) ?? throw new InvalidOperationException("节点不存在");
        var session = await EnsureSessionAsync(nodeId, ct).ConfigureAwait(false);
        // The node's own TimeoutMs bounds each command.
        var result = await session.RunAsync(command, node.TimeoutMs, ct).ConfigureAwait(false);

        if (recordHistory)
        {
            // History keeps the masked command and clipped stdout only; stderr is not recorded.
            var entry = new TerminalHistoryEntry
            {
                NodeId = node.Id,
                NodeName = node.Name,
                Command = Mask(command),
                Output = Clip(result.Output),
                ExitCode = result.ExitCode,
                DurationMs = result.Duration.TotalMilliseconds
            };
            await BrinotroTermStore.Instance.AddHistoryAsync(entry).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>
    /// 停止单个节点的会话（UI 停止按钮用）。
    /// 与 <see cref="InvalidateSessionAsync"/> 不同，不移除会话，停止后可继续复用。
    /// </summary>
    public async Task StopNodeAsync(string nodeId)
    {
        SessionHolder? holder;
        lock (_gate)
        {
            // Unlike InvalidateSessionAsync, the session stays in the dictionary, so the next
            // command reuses it.
            _sessions.TryGetValue(nodeId, out holder);
        }
        if (holder == null) return;
        try
        {
            await holder.Session.StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Debug($"{Tag} 停止会话失败：{ex.Message}", nameof(StopNodeAsync));
        }
    }

    /// <summary>重启指定节点的终端会话。</summary>
    public async Task RestartNodeAsync(string nodeId)
    {
        // Stops, then removes and disposes the old session, then creates and starts a new one;
        // start failures are swallowed.
        await StopNodeAsync(nodeId).ConfigureAwait(false);
        await InvalidateSessionAsync(nodeId).ConfigureAwait(false);
        var session = await EnsureSessionAsync(nodeId).ConfigureAwait(false);
        try
        {
            await session.StartAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch { }
    }

    /// <summary>停止全部会话（插件停止时调用，配置不丢）。</summary>
    public async Task StopAllAsync()
    {
        List<ITerminalSession> sessions;
        lock (_gate)
        {
            // The list is copied and the dictionary cleared under the lock, so stop and dispose
            // can be awaited outside it.
            sessions = _sessions.Values.Select(h => h.Session).ToList();
            _sessions.Clear();
        }
        foreach (var s in sessions)
        {
            try { await s.StopAsync().ConfigureAwait(false); } catch { }
            try { await s.DisposeAsync().ConfigureAwait(false); } catch { }
        }
        // Cleared states make GetState report Stopped; cached health is kept.
        _states.Clear();
    }

    /// <summary>宿主退出时调用：按用户偏好决定是否保留会话。</summary>
    public async Task ShutdownAsync()
    {
        // The flag makes repeated shutdown calls no-ops.
        if (_shutdown) return;
        _shutdown = true;
        if (!Settings.KeepSessionOnClose)
        {
            await StopAllAsync().ConfigureAwait(false);
        }
        else
        {
            Logger.Info($"{Tag} KeepSessionOnClose=true，会话随宿主结束", nameof(ShutdownAsync));
        }
    }

    #endregion

    #region 内部工具

    private void RaiseOutput(string nodeId, string text, bool isError)
    {
        // 巡检期间：所有会话输出累积进缓冲区，不再回推 UI。
        if (_scanBuffers.TryGetValue(nodeId, out var buf))
        {
            lock (buf) buf.AppendLine(text);
            return;
        }
        Output?.Invoke(this, new NodeOutputEventArgs(nodeId, text, isError));
    }

    private void RaiseState(string nodeId, TerminalState state, string detail)
    {
        // The state is stored before the event fires, so handlers calling GetState see the new
        // value.
        _states[nodeId] = state;
        StateChanged?.Invoke(this, new NodeStateEventArgs(nodeId, state, detail));
    }

    private static string Fingerprint(TerminalNodeProfile n)
    {
        // 整份节点配置序列化后作为指纹
        return System.Text.Json.JsonSerializer.Serialize(n);
    }

    private static string Mask(string command)
    {
        // 历史记录脱敏
        if (string.IsNullOrEmpty(command)) return command;
        // Case-insensitive; for example "login --password=abc" becomes "login --password=***" and
        // "token: xyz" becomes "token=***". Exceeding the 50 ms match timeout makes Regex throw
        // RegexMatchTimeoutException.
        var masked = Regex.Replace(command, @"(?i)(pass(word)?|pwd|token|secret)\s*[=:]\s*\S+",
            "$1=***", RegexOptions.None, TimeSpan.FromMilliseconds(50));
        // Masked commands longer than 400 characters keep the first 400 plus " …".
        return masked.Length > 400 ? masked[..400] + " …" : masked;
    }

    private static string Clip(string? output)
    {
        if (string.IsNullOrEmpty(output)) return "";
        // Null or empty output becomes ""; anything over 4000 characters is cut to 4000 plus a
        // truncation marker.
        return output.Length > 4000 ? output[..4000] + "\n…（已截断）" : output;
    }

    #endregion
}
