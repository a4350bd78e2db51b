/*
 * Keeps a rolling, time-limited window of timestamped JPEG frames in a FIFO queue, and one lock
 * guards the queue and every counter. Each AddFrame appends a frame, drops frames older than
 * UtcNow minus the window, then drops the oldest frames until the total is at most 1 GiB.
 * Snapshot, the counters and BufferedSeconds read that same locked state. Clear resets the frames
 * and counters together.
 */
using System.Collections.Concurrent;

namespace BRINOTRO.TrayTool.Plugins.CubitBar.Recording;

/// <summary>
/// 线程安全的滚动窗口帧环形缓冲区。
///
/// 核心设计：
///   - 按时间窗口裁剪：早于 (UtcNow - 窗口分钟数) 的帧被移除
///   - 内存预算：超过 1GB 强制裁剪最旧帧
/// </summary>
internal sealed class CircularFrameBuffer
{
    // 需要查看最旧元素时间戳来裁剪，
    // 所以用 lock + Queue 更直接
    private readonly Queue<FrameEntry> _frames = new();
    private readonly object _lock = new();
    /// <summary>
    /// Running sum of the JPEG lengths of the queued frames. Every enqueue and dequeue must adjust
    /// it, or the 1 GiB check drifts.
    /// </summary>
    private long _totalBytes;
    private long _addedFrameCount;
    /// <summary>
    /// Counts only frames removed by the memory cap, not those that aged out of the window.
    /// </summary>
    private long _droppedFrameCount;

    public void AddFrame(DateTime timestamp, byte[] jpegData, int windowMinutes)
    {
        lock (_lock)
        {
            _frames.Enqueue(new FrameEntry(timestamp, jpegData));
            _totalBytes += jpegData.Length;
            _addedFrameCount++;

            // 自动裁剪过期帧
            TrimLockedToWindow(windowMinutes);

            // 内存安全检查：超过 1GB 强制裁剪最旧帧
            const long MaxMemoryBytes = 1L * 1024 * 1024 * 1024; // 1GB
            // With a limit of 1,073,741,824 bytes, a frame that pushes the total to 1,073,741,900
            // dequeues the oldest frames until the total fits.
            while (_totalBytes > MaxMemoryBytes && _frames.Count > 0)
            {
                var f = _frames.Dequeue();
                _totalBytes -= f.Jpeg.Length;
                _droppedFrameCount++;
            }
        }
    }

    public void TrimToWindow(int windowMinutes)
    {
        lock (_lock) TrimLockedToWindow(windowMinutes);
    }

    private void TrimLockedToWindow(int windowMinutes)
    {
        // 使用 UTC 绝对时间窗口
        // 不使用 "自第一帧过去 N 分钟" —— 那样会导致持续采集下 buffer 永远撑满窗口
        var cutoff = DateTime.UtcNow - TimeSpan.FromMinutes(windowMinutes);
        // Only the head is examined, so removal stops at the first frame that is still in the
        // window, even if a later frame is older.
        while (_frames.Count > 0 && _frames.Peek().Timestamp < cutoff)
        {
            var f = _frames.Dequeue();
            _totalBytes -= f.Jpeg.Length;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _frames.Clear();
            _totalBytes = 0;
            _addedFrameCount = 0;
            _droppedFrameCount = 0;
        }
    }

    public IReadOnlyList<(DateTime Timestamp, byte[] Jpeg)> Snapshot()
    {
        lock (_lock)
            return _frames.Select(f => (f.Timestamp, f.Jpeg)).ToList();
    }

    public int FrameCount { get { lock (_lock) return _frames.Count; } }
    public long TotalBytes { get { lock (_lock) return _totalBytes; } }
    public long TotalAddedFrames { get { lock (_lock) return _addedFrameCount; } }
    public long TotalDroppedFrames { get { lock (_lock) return _droppedFrameCount; } }

    /// <summary>当前缓冲区实际时长（秒）</summary>
    public double BufferedSeconds
    {
        get
        {
            lock (_lock)
            {
                // A single frame has no span, so fewer than two frames yields 0.
                if (_frames.Count < 2) return 0;
                var arr = _frames.ToArray();
                return (arr[^1].Timestamp - arr[0].Timestamp).TotalSeconds;
            }
        }
    }

    public override string ToString()
    {
        lock (_lock)
        {
            var span = 0.0;
            if (_frames.Count >= 2)
            {
                var arr = _frames.ToArray();
                span = (arr[^1].Timestamp - arr[0].Timestamp).TotalSeconds;
            }
            return $"{_frames.Count} 帧 / {_totalBytes / 1.0 / 1024 / 1024:F1}MB / {span:F0}s 缓冲 " +
                   $"(丢帧={_droppedFrameCount})";
        }
    }

    private readonly record struct FrameEntry(DateTime Timestamp, byte[] Jpeg);
}
