/*
 * Keeps the most recent round-trip samples in a fixed ring buffer and derives the average, loss
 * rate and latest value from them. Negative samples are counted as lost: the average skips them
 * and the loss rate counts them. Every read and write takes the same lock, so recording and
 * querying can run on different threads.
 */
namespace BRINOTRO.TrayTool.TTNet.Pro;

/// <summary>
/// 滑动窗口 RTT 统计（最近 N 个样本的平均值和丢包率）
/// </summary>
public sealed class RttSlidingWindow
{
    private readonly long[] _samples;
    private readonly int    _capacity;
    private int _head;   // 写入指针
    private int _count;  // 已用槽数
    private readonly object _lock = new();

    public RttSlidingWindow(int capacity = 60)
    {
        // Capacity is clamped to 10..600, e.g. 5 becomes 10 and 1000 becomes 600.
        _capacity = Math.Clamp(capacity, 10, 600);
        _samples  = new long[_capacity];
        Array.Fill(_samples, -1L);
    }

    public void Record(long rttMs)
    {
        lock (_lock)
        {
            _samples[_head] = rttMs;
            // The write pointer wraps, so once the buffer is full each new sample overwrites the
            // oldest one.
            _head = (_head + 1) % _capacity;
            if (_count < _capacity) _count++;
        }
    }

    public double AverageMs
    {
        get
        {
            lock (_lock)
            {
                long sum = 0;
                int valid = 0;
                for (int i = 0; i < _count; i++)
                {
                    // Walks backward from the newest sample, and adding _capacity keeps the index
                    // non-negative, e.g. capacity 60, head 0, i 0 gives 59.
                    int idx = (_head - 1 - i + _capacity) % _capacity;
                    if (_samples[idx] >= 0) { sum += _samples[idx]; valid++; }
                }
                // Returns 0 when there are no samples or every sample is negative.
                return valid == 0 ? 0 : (double)sum / valid;
            }
        }
    }

    public double PacketLossRate
    {
        get
        {
            lock (_lock)
            {
                // An empty window reports zero loss, which also avoids dividing by zero.
                if (_count == 0) return 0;
                int lost = 0;
                for (int i = 0; i < _count; i++)
                {
                    int idx = (_head - 1 - i + _capacity) % _capacity;
                    if (_samples[idx] < 0) lost++;
                }
                return (double)lost / _count;
            }
        }
    }

    public long LatestMs
    {
        get
        {
            lock (_lock)
            {
                // Returns -1 when empty. A lost latest sample is also negative.
                if (_count == 0) return -1;
                int idx = (_head - 1 + _capacity) % _capacity;
                return _samples[idx];
            }
        }
    }

    /// <summary>导出最近 count 个样本（时间顺序）</summary>
    public long[] Export(int count = -1)
    {
        lock (_lock)
        {
            int n = count < 0 ? _count : Math.Min(count, _count);
            var result = new long[n];
            for (int i = 0; i < n; i++)
                result[i] = _samples[(_head - n + i + _capacity * 2) % _capacity];
            return result;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            // Clears the stored samples and the position, so later reads start from an empty
            // window.
            Array.Fill(_samples, -1L);
            _head  = 0;
            _count = 0;
        }
    }

    public int Count { get { lock (_lock) return _count; } }
}
