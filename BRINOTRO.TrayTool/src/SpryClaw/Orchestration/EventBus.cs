/*
 * Provides a publish/subscribe bus whose handlers are grouped by event type. Subscribe stores a
 * handler in the list for typeof(T) and returns an integer token, and Unsubscribe removes entries
 * by that token. Publish takes a locked copy of the list for the exact T, then runs each handler
 * on the caller's thread. A handler that throws is logged and skipped, so the remaining handlers
 * still run. Dispose stops later publishing and empties every list.
 */
using System.Collections.Concurrent;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;

namespace BRINOTRO.TrayTool.SpryClaw.Orchestration
{
    /// <summary>
    /// 事件总线 —— 服务间解耦的发布/订阅机制。
    /// <para>
    /// 设计原则：
    /// <list type="bullet">
    /// <item>服务间通过 EventBus 通信，不引用彼此</item>
    /// <item>使用 ConcurrentDictionary 保证线程安全</item>
    /// <item>Handler 异常不传播，记录日志后继续执行其他 Handler</item>
    /// </list>
    /// </para>
    /// </summary>
    public sealed class EventBus : IDisposable
    {
        // ---------------------------
        // 单例
        // ---------------------------
        private static readonly Lazy<EventBus> _instance = new(() => new EventBus());
        public static EventBus Instance => _instance.Value;

        // ---------------------------
        // 订阅管理
        // ---------------------------
        private readonly ConcurrentDictionary<Type, List<Subscription>> _subscriptions = new();
        private readonly object _cleanupLock = new();
        private int _tokenCounter;
        private bool _disposed;

        private const string Tag = "[EventBus]";

        public EventBus()
        {
        }

        /// <summary>
        /// 订阅事件
        /// </summary>
        /// <typeparam name="T">事件类型</typeparam>
        /// <param name="handler">事件处理回调</param>
        /// <returns>订阅令牌，用于取消订阅</returns>
        public int Subscribe<T>(Action<T> handler) where T : SpryEvent
        {
            // Interlocked gives each subscription a distinct token even when threads subscribe at
            // once; the first call returns 1.
            int token = Interlocked.Increment(ref _tokenCounter);
            var subscription = new Subscription
            {
                Token = token,
                Handler = e => handler((T)e)
            };

            // The list itself is the lock object because List is not thread-safe; GetOrAdd stores
            // only one list per type.
            var subscriptions = _subscriptions.GetOrAdd(typeof(T), _ => new List<Subscription>());
            lock (subscriptions)
            {
                subscriptions.Add(subscription);
            }

            return token;
        }

        /// <summary>
        /// 取消订阅
        /// </summary>
        /// <param name="token">订阅令牌（由 Subscribe 返回）</param>
        public void Unsubscribe(int token)
        {
            // A token carries no event type, so every list is searched; an unknown token removes
            // nothing.
            foreach (var kvp in _subscriptions)
            {
                lock (kvp.Value)
                {
                    kvp.Value.RemoveAll(s => s.Token == token);
                }
            }
        }

        // ---------------------------
        // 发布事件
        // ---------------------------

        /// <summary>
        /// 发布事件（同步，在调用线程执行所有 Handler）
        /// </summary>
        /// <typeparam name="T">事件类型</typeparam>
        /// <param name="event">事件实例</param>
        public void Publish<T>(T @event) where T : SpryEvent
        {
            if (_disposed) return;

            // Lookup uses the generic argument T. Publishing a derived event through a base-typed
            // T reaches only the base type's subscribers.
            if (!_subscriptions.TryGetValue(typeof(T), out var subscriptions))
                return;

            // 快照拷贝，避免遍历时修改
            Subscription[] snapshot;
            lock (subscriptions)
            {
                // Handlers run on this copy, so a handler can subscribe or unsubscribe without
                // breaking the loop; such changes apply from the next publish.
                snapshot = subscriptions.ToArray();
            }

            foreach (var sub in snapshot)
            {
                try
                {
                    sub.Handler(@event);
                }
                catch (Exception ex)
                {
                    // 单个 Handler 异常不影响其他 Handler
                    SpryLogger.Instance.Error(Tag,
                        $"订阅者处理 {typeof(T).Name} 事件时异常（token={sub.Token}）", ex);
                }
            }
        }

        /// <summary>
        /// 发布事件（异步）
        /// </summary>
        public async Task PublishAsync<T>(T @event) where T : SpryEvent
        {
            // 先同步执行所有 Handler，再让出
            Publish(@event);
            // Handlers have already run synchronously; the yield only makes the returned task
            // finish after resuming asynchronously.
            await Task.Yield();
        }

        /// <summary>
        /// 清除所有订阅（用于测试或重置）
        /// </summary>
        public void Clear()
        {
            foreach (var kvp in _subscriptions)
            {
                // Type keys stay in the dictionary; only their handler lists are emptied.
                lock (kvp.Value) kvp.Value.Clear();
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            Clear();
        }

        // ---------------------------
        // 嵌套类
        // ---------------------------
        private sealed class Subscription
        {
            public required int Token { get; init; }
            /// <summary>
            /// This delegate wraps the typed handler and casts the event back to the subscribed
            /// type.
            /// </summary>
            public required Action<SpryEvent> Handler { get; init; }
        }
    }
}
