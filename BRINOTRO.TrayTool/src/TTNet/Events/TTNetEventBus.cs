/*
 * Runs a single process-wide event bus in which handlers are keyed by the static type argument
 * used at the call, so a subscriber to a type receives only events published under exactly that
 * type. Subscribe wraps each handler in a type-checking delegate, stores only a weak reference to
 * it under the write lock, and returns a token that holds the strong reference. Publish copies the
 * matching list under the read lock and invokes handlers with no lock held. Each handler exception
 * is counted and logged, and references already collected are pruned afterwards under the write
 * lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.TTNet.Events;

/// <summary>
/// 天堂网络事件总线。
/// 使用 WeakReference 存储订阅的 Delegate，避免 WPF 内存泄漏。
/// 线程安全：写入用 ReaderWriterLockSlim 写锁，读取用读锁。
/// Handler 异常隔离：单个 Handler 抛异常不影响其他 Handler 和总线运行。
/// </summary>
public sealed class TTNetEventBus : IDisposable
{
    private const string Tag = "[TTNetEventBus]";

    /// <summary>
    /// Lazy gives one instance created on first access; the private constructor keeps it the only
    /// one.
    /// </summary>
    private static readonly Lazy<TTNetEventBus> _instance = new(() => new TTNetEventBus());
    public static TTNetEventBus Instance => _instance.Value;

    private long _publishCount;
    private long _handlerErrorCount;

    /// <summary>累计 Publish 次数（用于自检）。</summary>
    public long PublishCount => Interlocked.Read(ref _publishCount);

    /// <summary>累计 Handler 异常次数（用于自检，不影响业务运行）。</summary>
    public long HandlerErrorCount => Interlocked.Read(ref _handlerErrorCount);

    private TTNetEventBus() { }

    #region 订阅与发布

    /// <summary>
    /// 订阅指定事件类型。返回的 Token 可用于取消订阅。
    /// 内部使用 WeakReference 存储 Delegate，GC 回收后自动移除。
    /// </summary>
    public IDisposable Subscribe<TEvent>(Action<TEvent> handler) where TEvent : TTNetEvent
    {
        ArgumentNullException.ThrowIfNull(handler);

        var key = typeof(TEvent);
        // The stored delegate takes the base event type so that every subscription, whatever its
        // TEvent, fits in one list type.
        Action<TTNetEvent> wrapper = evt =>
        {
            if (evt is TEvent typed)
            {
                handler(typed);
            }
        };

        // The dictionary holds only this weak reference, and the token's field is the sole strong
        // one, so a caller that drops the token without disposing it will stop receiving events
        // once the wrapper is collected.
        var weakRef = new WeakReference<Action<TTNetEvent>>(wrapper);

        _rw.EnterWriteLock();
        try
        {
            // The lists are plain List instances, so they are created and mutated only while the
            // write lock is held.
            _handlers.GetOrAdd(key, _ => []).Add(weakRef);
        }
        finally
        {
            _rw.ExitWriteLock();
        }

        // The removal closure captures this exact weak reference, so disposing removes just this
        // subscription even when the same handler was subscribed twice.
        return new Subscription(wrapper, () => Remove(key, weakRef));
    }

    /// <summary>
    /// 发布事件，自动遍历所有订阅者并投递。
    /// GC 回收的 WeakReference 自动从列表中清理。
    /// Handler 异常隔离：捕获后记录日志，不影响其他 Handler。
    /// </summary>
    public void Publish<TEvent>(TEvent evt) where TEvent : TTNetEvent
    {
        Interlocked.Increment(ref _publishCount);

        var key = typeof(TEvent);

        // 读取订阅者快照（读锁）
        List<WeakReference<Action<TTNetEvent>>>? snapshot = null;
        _rw.EnterReadLock();
        try
        {
            if (_handlers.TryGetValue(key, out var list))
            {
                // Handlers run against this copy outside the lock, so a handler that subscribes or
                // unsubscribes does not try to take the write lock while the read lock is held,
                // which NoRecursion would reject.
                snapshot = new List<WeakReference<Action<TTNetEvent>>>(list);
            }
        }
        finally
        {
            _rw.ExitReadLock();
        }

        if (snapshot == null || snapshot.Count == 0) return;

        // 遍历并投递，同时收集已回收的 weakRef 用于清理
        var deadRefs = new List<WeakReference<Action<TTNetEvent>>>();

        foreach (var weakRef in snapshot)
        {
            if (!weakRef.TryGetTarget(out var handler))
            {
                deadRefs.Add(weakRef);
                continue;
            }

            try
            {
                handler(evt);
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _handlerErrorCount);
                // The trace is cut to bound log size: a 300-character trace becomes its first 128
                // characters plus an ellipsis.
                var stackTrace = ex.StackTrace?.Length > 128
                    ? ex.StackTrace[..128] + "…"
                    : ex.StackTrace ?? "";
                SpryLogger.Instance.Error(Tag,
                    $"Handler exception [{ex.GetType().Name}] for {key.Name}: {ex.Message} | {stackTrace}");
            }
        }

        // 清理已回收的 weakRef（写锁）
        if (deadRefs.Count > 0)
        {
            _rw.EnterWriteLock();
            try
            {
                // The list is looked up again because it may have changed since the snapshot;
                // removing a reference that is already gone does nothing.
                if (_handlers.TryGetValue(key, out var list))
                {
                    foreach (var dead in deadRefs)
                    {
                        list.Remove(dead);
                    }
                }
            }
            finally
            {
                _rw.ExitWriteLock();
            }
        }
    }

    #endregion

    #region 内部实现

    private readonly ConcurrentDictionary<Type, List<WeakReference<Action<TTNetEvent>>>> _handlers = new();
    private readonly ReaderWriterLockSlim _rw = new(LockRecursionPolicy.NoRecursion);

    private void Remove(Type key, WeakReference<Action<TTNetEvent>> weakRef)
    {
        _rw.EnterWriteLock();
        try
        {
            if (_handlers.TryGetValue(key, out var list))
            {
                list.Remove(weakRef);
            }
        }
        finally
        {
            _rw.ExitWriteLock();
        }
    }

    /// <summary>
    /// 订阅 Token。Dispose 后调用 onDispose 回调（移除 WeakReference）。
    /// </summary>
    private sealed class Subscription(Action<TTNetEvent> strongRef, Action onDispose) : IDisposable
    {
        // strongRef 持有 Delegate 的强引用，使其在 Token 存活期间不被 GC 回收
        private readonly Action<TTNetEvent> _strongRef = strongRef;
        private readonly Action _onDispose = onDispose;
        private int _disposed;

        public void Dispose()
        {
            // Exchange returns the old flag, so only the first Dispose call sees 0 and runs the
            // removal.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _onDispose();
            }
        }
    }

    public void Dispose()
    {
        _handlers.Clear();
        _rw.Dispose();
    }

    #endregion
}
