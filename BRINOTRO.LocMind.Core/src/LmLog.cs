/*
 * Appends timestamped, level-tagged lines to a per-day log file and keeps the newest lines in
 * memory for a log panel. Info, Warn and Error all go through Write. Write holds one lock while it
 * adds the line to the in-memory queue, trims the queue, renames an oversized file to a ".1"
 * sibling and appends the line. Every file error is swallowed, so logging never throws to callers.
 * GetRecent reads the queue without taking that lock.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace BRINOTRO.LocMind.Core;

/// <summary>轻量文件日志（按天滚动 + 大小封顶）+ 最近日志环形缓冲（供 UI 日志面板）。</summary>
public static class LmLog
{
    /// <summary>
    /// Serializes queue trimming and file I/O so concurrent writers neither interleave appends nor
    /// race on the rename.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly ConcurrentQueue<string> Recent = new();
    private const int RecentLimit = 600;
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes; a file only rolls once it is strictly larger than this.
    /// </summary>
    private const long MaxFileBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Recomputed from the local date on every call, so the first write after midnight lands in a
    /// new file.
    /// </summary>
    public static string CurrentFile =>
        Path.Combine(LocMindPaths.LogsDir, $"locmind-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        // The line carries only the time of day, because the date is already in the file name.
        var line = $"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {message}";
        if (ex is not null)
        {
            // Only the exception's type name and message are recorded, not its stack trace or
            // inner exceptions.
            line += " | " + ex.GetType().Name + ": " + ex.Message;
        }

        lock (Sync)
        {
            Recent.Enqueue(line);
            // Each call enqueues one line, so this loop normally removes at most one entry and
            // keeps the queue at 600 lines.
            while (Recent.Count > RecentLimit)
            {
                Recent.TryDequeue(out _);
            }

            try
            {
                Directory.CreateDirectory(LocMindPaths.LogsDir);
                var path = CurrentFile;

                // 简易滚动：超过 2MB 则把旧文件改名封存。
                if (File.Exists(path) && new FileInfo(path).Length > MaxFileBytes)
                {
                    // Only one archive is kept: an existing ".1" file is deleted first, so earlier
                    // overflow from the same day is lost. The append below then starts a fresh
                    // file.
                    var archived = path + ".1";
                    try
                    {
                        if (File.Exists(archived))
                        {
                            File.Delete(archived);
                        }

                        File.Move(path, archived);
                    }
                    catch
                    {
                        // 滚动失败不影响追加。
                    }
                }

                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
                // 日志绝不能影响主流程。
            }
        }
    }

    /// <summary>最近日志（按写入顺序，最新在末尾）。</summary>
    public static IReadOnlyList<string> GetRecent(int count = 200) =>
        Recent.Reverse().Take(Math.Clamp(count, 0, RecentLimit)).Reverse().ToList();
}
