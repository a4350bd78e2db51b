/*
 * Keeps up to a fixed number of synthesis results by string key and evicts the least recently used
 * entry when full. A dictionary holds the results, and a linked list holds the keys from most
 * recent at the head to least recent at the tail. Reads and writes both move a key to the head.
 * Every member takes the same lock, so one instance can be shared across threads.
 */
using System.Collections.Generic;

namespace BRINOTRO.TrayTool.Voice.Tts
{
    internal sealed class TtsLruCache
    {
        private readonly int _capacity;
        private readonly Dictionary<string, TtsSynthesisResult> _map = new();
        private readonly LinkedList<string> _order = new();
        private readonly object _lock = new();

        public TtsLruCache(int capacity)
        {
            // A negative capacity becomes 0, which makes Put a no-op, so the cache stays empty.
            _capacity = System.Math.Max(0, capacity);
        }

        public bool TryGet(string key, out TtsSynthesisResult value)
        {
            lock (_lock)
            {
                if (!_map.TryGetValue(key, out value!)) return false;
                _order.Remove(key);
                _order.AddFirst(key);
                return true;
            }
        }

        public void Put(string key, TtsSynthesisResult value)
        {
            if (_capacity == 0) return;
            lock (_lock)
            {
                if (_map.ContainsKey(key))
                {
                    _order.Remove(key);
                }
                else if (_map.Count >= _capacity)
                {
                    // Example with capacity 2: after Put(A), Put(B) and TryGet(A), the order is A,
                    // B, so Put(C) evicts B.
                    var dropped = _order.Last!.Value;
                    _order.RemoveLast();
                    _map.Remove(dropped);
                }

                // The stored result is the caller's own reference, so later changes to its audio
                // array show up in the cache.
                _map[key] = value;
                _order.AddFirst(key);
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _map.Clear();
                _order.Clear();
            }
        }

        public int Count
        {
            get { lock (_lock) return _map.Count; }
        }
    }
}
