/*
 * Keeps a small process-wide pool of browser protocol connections, created from the browser that
 * BrowserDetector ranks first. Initialize must run once before AcquireAsync returns anything.
 * AcquireAsync hands back an idle live connection if one exists; otherwise it creates a new one or
 * evicts the least recently used idle one, under a lock and a three-second limit. Callers hand
 * connections back with Release. A 30-second heartbeat pings idle connections and drops the ones
 * that fail. DisposeAsync stops the heartbeat and closes every connection.
 */
using System.Collections.Concurrent;

namespace BRINOTRO.TrayTool.Bridge.Rpa;

/// <summary>
/// A pool entry; Acquire claims it under a lock on the entry, while Release and the heartbeat
/// set InUse and LastUsedAt without locking.
/// </summary>
public sealed class PooledConnection
{
    public string Key { get; }
    public IBrowserProtocol Protocol { get; }
    public DateTime LastUsedAt { get; set; } = DateTime.UtcNow;
    public bool InUse { get; set; }
    public BrowserType BrowserType => Protocol.BrowserType;

    public PooledConnection(string key, IBrowserProtocol protocol)
    {
        Key = key;
        Protocol = protocol;
    }
}

public sealed class CdpConnectionPool : IAsyncDisposable
{
    /// <summary>
    /// Lazy gives one thread-safe instance that is created on first access to Instance.
    /// </summary>
    private static readonly Lazy<CdpConnectionPool> _lazy = new(() => new CdpConnectionPool());
    public static CdpConnectionPool Instance => _lazy.Value;

    private readonly ConcurrentDictionary<string, PooledConnection> _connections = new();
    private readonly SemaphoreSlim _poolLock = new(1, 1);
    private BrowserDetector? _detector;
    /// <summary>
    /// Upper bound on the number of entries in _connections. Initialize clamps it to between 1 and
    /// 5.
    /// </summary>
    private int _maxPoolSize = 2;
    private bool _initialized;
    private bool _disposed;

    private PeriodicTimer? _heartbeat;
    private CancellationTokenSource _heartbeatCts = new();

    private CdpConnectionPool() { }

    public void Initialize(BrowserDetector detector, int maxPoolSize = 2)
    {
        // Only the first call takes effect. Later calls cannot change the detector or the size,
        // and cannot start a second heartbeat.
        if (_initialized) return;
        _detector = detector;
        // For example, a requested size of 8 becomes 5, and 0 becomes 1.
        _maxPoolSize = Math.Clamp(maxPoolSize, 1, 5);
        _initialized = true;

        _heartbeat = new PeriodicTimer(TimeSpan.FromSeconds(30));
        _ = Task.Run(HeartbeatLoopAsync, _heartbeatCts.Token);

        RpaLogger.Info(RpaLogTag.Cdp, $"CdpConnectionPool 初始化: maxSize={_maxPoolSize}");
    }

    public async Task<PooledConnection?> AcquireAsync(CancellationToken ct = default)
    {
        // Returns null, without throwing, until Initialize has run or after disposal.
        if (!_initialized || _disposed) return null;

        // Reuse is tried most recently used first and without the pool lock; each idle connection
        // is claimed under a lock on the entry, so only one caller can take it.
        foreach (var conn in _connections.Values.OrderByDescending(c => c.LastUsedAt))
        {
            lock (conn)
            {
                if (conn.InUse || !conn.Protocol.IsConnected) continue;
                conn.InUse = true;
            }
            conn.LastUsedAt = DateTime.UtcNow;
            RpaLogger.Debug(RpaLogTag.Cdp, $"连接复用: {conn.Key} (browser={conn.BrowserType})");
            return conn;
        }

        // The linked source ends both the wait for the pool lock and connection creation after
        // three seconds. Cancellation by the caller takes the same path and is also logged as a
        // timeout.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(3));
        try
        {
            await _poolLock.WaitAsync(timeoutCts.Token);
            try
            {
                // A connection created here already has InUse set, so it is returned already
                // claimed.
                if (_connections.Count < _maxPoolSize)
                    return await CreateConnectionAsync(timeoutCts.Token);

                // Only idle entries can be evicted. An idle connection that is still alive was
                // normally taken by the reuse loop above, so what remains here is mostly
                // disconnected or has just been released.
                var oldest = _connections.Values
                    .Where(c => !c.InUse)
                    .OrderBy(c => c.LastUsedAt)
                    .FirstOrDefault();

                if (oldest != null)
                {
                    _connections.TryRemove(oldest.Key, out _);
                    // The entry is removed before the protocol is disposed, so no other caller can
                    // claim a connection that is being closed.
                    await oldest.Protocol.DisposeAsync();
                    RpaLogger.Debug(RpaLogTag.Cdp, $"LRU 驱逐: {oldest.Key}");
                    return await CreateConnectionAsync(timeoutCts.Token);
                }

                RpaLogger.Warn(RpaLogTag.Cdp, "连接池已满且所有连接都在使用中");
                return null;
            }
            finally
            {
                _poolLock.Release();
            }
        }
        catch (OperationCanceledException)
        {
            RpaLogger.Warn(RpaLogTag.Cdp, "AcquireAsync 超时（3s），连接池繁忙");
            return null;
        }
    }

    /// <summary>
    /// Every successful AcquireAsync needs a matching Release. A connection left with InUse set is
    /// never reused, evicted, or pinged by the heartbeat. A null argument is ignored.
    /// </summary>
    public void Release(PooledConnection conn)
    {
        if (conn == null) return;
        conn.InUse = false;
        conn.LastUsedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Uses the cached first-ranked session from the detector, picks the Firefox or Chromium
    /// protocol by browser type, and connects. Returns null when there is no detector, no session,
    /// or the connection fails.
    /// </summary>
    private async Task<PooledConnection?> CreateConnectionAsync(CancellationToken ct)
    {
        var session = _detector != null
            ? await _detector.GetPreferredBrowserAsync(ct)
            : null;

        if (session == null)
        {
            RpaLogger.Warn(RpaLogTag.Cdp, "未检测到可调试的浏览器进程");
            return null;
        }

        IBrowserProtocol protocol = session.BrowserType switch
        {
            BrowserType.Firefox => new FirefoxRdpProtocol(),
            _ => new ChromiumCdpProtocol()
        };

        var connected = await protocol.ConnectAsync(session.DebugPort, session.Host, ct);
        if (!connected)
        {
            // A protocol that failed to connect is disposed here and never enters the pool.
            await protocol.DisposeAsync();
            RpaLogger.Warn(RpaLogTag.Cdp, $"连接失败: browser={session.BrowserType} port={session.DebugPort}");
            return null;
        }

        // The tick count makes the key unique, so several connections to the same browser and port
        // can coexist, for example "Chrome:9222:" followed by the ticks.
        var key = $"{session.BrowserType}:{session.DebugPort}:{DateTime.UtcNow.Ticks}";
        var pooled = new PooledConnection(key, protocol) { InUse = true };
        _connections[key] = pooled;

        RpaLogger.Info(RpaLogTag.Cdp, $"新连接: {key} (浏览器={session.BrowserType})");
        return pooled;
    }

    /// <summary>
    /// Runs until cancellation. WaitForNextTickAsync returns false once the timer is disposed, and
    /// that also ends the loop. Exceptions other than cancellation are logged and the loop carries
    /// on at the next tick.
    /// </summary>
    private async Task HeartbeatLoopAsync()
    {
        while (!_heartbeatCts.Token.IsCancellationRequested && _heartbeat != null)
        {
            try
            {
                if (!await _heartbeat.WaitForNextTickAsync(_heartbeatCts.Token))
                    break;

                var deadKeys = new List<string>();
                foreach (var (key, conn) in _connections)
                {
                    // Connections in use are not pinged, so the heartbeat does not disturb a
                    // caller's commands.
                    if (conn.InUse) continue;
                    try
                    {
                        // A ping that returns false or throws marks the connection dead. Removal
                        // happens in a second pass so the dictionary is not changed during the
                        // walk.
                        if (!await conn.Protocol.PingAsync(_heartbeatCts.Token))
                            deadKeys.Add(key);
                    }
                    catch
                    {
                        deadKeys.Add(key);
                    }
                }

                foreach (var key in deadKeys)
                {
                    if (_connections.TryRemove(key, out var dead))
                    {
                        try { await dead.Protocol.DisposeAsync(); } catch { }
                        RpaLogger.Debug(RpaLogTag.Cdp, $"心跳驱逐失活连接: {key}");
                    }
                }

                RpaLogger.Debug(RpaLogTag.Cdp, $"连接池心跳: active={_connections.Count}/{_maxPoolSize}");
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                RpaLogger.Error(RpaLogTag.Cdp, "连接池心跳异常", ex);
            }
        }
    }

    /// <summary>
    /// Cancelling the heartbeat first stops it from pinging or disposing connections while they are
    /// being closed here. A second call returns immediately.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        _heartbeatCts.Cancel();
        _heartbeat?.Dispose();

        foreach (var c in _connections.Values)
        {
            try { await c.Protocol.DisposeAsync(); } catch { }
        }
        _connections.Clear();
        _poolLock.Dispose();
        _heartbeatCts.Dispose();

        RpaLogger.Info(RpaLogTag.Cdp, "CdpConnectionPool 已释放");
    }
}
