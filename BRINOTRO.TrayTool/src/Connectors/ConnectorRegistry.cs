/*
 * Keeps one process-wide list of external connectors. A one-slot semaphore guards registration,
 * the async snapshot and disposal, while GetConnector, GetAll and GetActiveChat read the list
 * without taking it. Registration skips an id that exactly matches one already present, but
 * GetConnector compares ids ignoring case. DisposeAllAsync empties the list before disposing its
 * former contents.
 */
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Connectors;

/// <summary>
/// 外部连接器全局注册表（单例）。
/// </summary>
public sealed class ConnectorRegistry
{
    /// <summary>单例实例（线程安全）。</summary>
    public static ConnectorRegistry Instance => _instance.Value;

    /// <summary>
    /// ExecutionAndPublication runs the factory only once, even when several threads read Instance
    /// at the same time.
    /// </summary>
    private static readonly Lazy<ConnectorRegistry> _instance =
        new(() => new ConnectorRegistry(), LazyThreadSafetyMode.ExecutionAndPublication);

    private readonly List<IExternalConnector> _connectors = new();
    /// <summary>
    /// Initial and maximum count of 1 make this an async mutex. Each WaitAsync is paired with
    /// Release in a finally, so an exception does not leave it held.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// A private constructor leaves Instance as the only way to reach the registry.
    /// </summary>
    private ConnectorRegistry() { }

    /// <summary>
    /// 注册一个连接器。重复 Id 时跳过。
    /// </summary>
    public async Task RegisterAsync(IExternalConnector connector)
    {
        await _lock.WaitAsync();
        try
        {
            // Exact string equality: "sap" and "Sap" both register here, and GetConnector("sap")
            // would then return whichever was added first.
            if (_connectors.Any(c => c.ConnectorId == connector.ConnectorId))
            {
                Logger.Debug($"[ConnectorRegistry] 跳过重复注册: {connector.ConnectorId}");
                return;
            }
            _connectors.Add(connector);
            Logger.Info($"[ConnectorRegistry] 注册连接器: id={connector.ConnectorId} name={connector.DisplayName} caps={connector.Capabilities}");
        }
        finally { _lock.Release(); }
    }

    /// <summary>按 Id 获取连接器。</summary>
    public IExternalConnector? GetConnector(string id)
        => _connectors.FirstOrDefault(c => string.Equals(c.ConnectorId, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>获取全部已注册连接器的只读快照（async 版）。</summary>
    public async Task<IReadOnlyList<IExternalConnector>> GetAllAsync()
    {
        await _lock.WaitAsync();
        // ToArray copies the list, so callers can enumerate it while later registrations change
        // the original.
        try { return _connectors.ToArray(); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// 同步快照获取（不加锁，供需要同步读取的调用方使用）。
    /// </summary>
    public IReadOnlyList<IExternalConnector> GetAll()
        => _connectors.ToArray();

    /// <summary>
    /// 返回首个「已连接 + 支持 Chat + Streaming」的连接器；没有时返回 null。
    /// </summary>
    public IExternalConnector? GetActiveChat()
    {
        foreach (var c in _connectors)
        {
            // Both flags must be set. A connector with Chat alone gives Chat, not Chat|Streaming,
            // and is skipped. The loop runs in registration order, so the earliest match wins.
            if ((c.Capabilities & (ConnectorCaps.Chat | ConnectorCaps.Streaming)) ==
                (ConnectorCaps.Chat | ConnectorCaps.Streaming) &&
                c.Status is ConnectorStatus.Connected or ConnectorStatus.Streaming)
            {
                Logger.Debug($"[ConnectorRegistry] GetActiveChat → {c.ConnectorId} (status={c.Status})");
                return c;
            }
        }
        Logger.Debug("[ConnectorRegistry] GetActiveChat → null（无可用 Chat 连接器）");
        return null;
    }

    /// <summary>
    /// 释放所有已注册连接器并清空注册表。
    /// </summary>
    public async ValueTask DisposeAllAsync()
    {
        IReadOnlyList<IExternalConnector> snapshot;
        await _lock.WaitAsync();
        try
        {
            // The list is copied and cleared under the lock, and disposal runs after the lock is
            // released. A connector registered meanwhile is kept, and slow disposals do not block
            // other callers.
            snapshot = _connectors.ToArray();
            _connectors.Clear();
        }
        finally { _lock.Release(); }

        foreach (var c in snapshot)
        {
            try
            {
                await c.DisposeAsync();
                Logger.Debug($"[ConnectorRegistry] 已释放: {c.ConnectorId}");
            }
            catch (Exception ex)
            {
                // A failure in one connector is logged, and the loop goes on with the rest.
                Logger.Warning($"[ConnectorRegistry] 释放 {c.ConnectorId} 时发生异常: {ex.Message}");
            }
        }
    }
}
