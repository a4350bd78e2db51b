/*
 * Writes each RouteExecutedEvent as one text line to a per-day file and deletes day files older
 * than 14 days. The bus callback only formats and enqueues into a bounded channel. One background
 * loop drains the channel and does all file I/O, so the current-date fields are touched by that
 * loop alone. Start launches the loop and subscribes. Stop unsubscribes, completes the channel,
 * waits up to 5 seconds for it to drain, then cancels.
 */
using System.IO;
using System.Threading.Channels;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.SpryClaw.Infrastructure;
using BRINOTRO.TrayTool.SpryClaw.Orchestration;

namespace BRINOTRO.TrayTool.UI.Canvas;

/// <summary>
/// 画布路由执行日志持久化服务。
/// 订阅 RouteExecutedEvent，写入 canvas_route_YYYYMMDD.log，保留 14 日。
/// 异步写入（后台线程 + 容量有界队列），队列满时丢弃最旧条目。
/// </summary>
public sealed class CanvasRouteLogger : IDisposable
{
    private const string Tag = "[CanvasRouteLogger]";
    private const int RetainDays = 14;
    /// <summary>
    /// The Lazy wrapper plus the private constructor give one shared instance, created on first
    /// access.
    /// </summary>
    private static readonly Lazy<CanvasRouteLogger> _instance = new(() => new CanvasRouteLogger());

    public static CanvasRouteLogger Instance => _instance.Value;

    private bool _disposed;
    /// <summary>
    /// This 0/1 flag is flipped with Interlocked, so each Start or Stop body runs once per
    /// transition even under concurrent calls.
    /// </summary>
    private int _running;

    private int _eventToken = -1;
    /// <summary>
    /// The queue holds at most 2000 lines. When it is full, a new line pushes out the oldest queued
    /// one, so the event callback never blocks on disk.
    /// </summary>
    private readonly Channel<string> _queue = Channel.CreateBounded<string>(
        new BoundedChannelOptions(2000) { FullMode = BoundedChannelFullMode.DropOldest });
    private Task? _writerTask;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// MinValue matches no real date, so the first line written after start always writes a header
    /// and runs a purge.
    /// </summary>
    private DateTime _currentLogDate = DateTime.MinValue;
    private string? _currentLogFile;

    private CanvasRouteLogger() { }

    public void Start()
    {
        if (_disposed) return;
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;

        _cts = new CancellationTokenSource();
        _writerTask = Task.Run(() => WriteLoopAsync(_cts.Token));

        _eventToken = EventBus.Instance.Subscribe<RouteExecutedEvent>(OnRouteExecuted);
        SpryLogger.Instance.Info(Tag, "路由日志持久化已启动");
    }

    public void Stop()
    {
        if (Interlocked.CompareExchange(ref _running, 0, 1) != 1) return;

        if (_eventToken >= 0)
        {
            EventBus.Instance.Unsubscribe(_eventToken);
            _eventToken = -1;
        }
        // Completing the writer lets ReadAllAsync end once the queued lines are written. Cancel
        // runs only after the 5-second wait, to stop a loop still busy.
        _queue.Writer.TryComplete();
        try { _writerTask?.Wait(TimeSpan.FromSeconds(5)); } catch { }
        _cts?.Cancel();
        SpryLogger.Instance.Info(Tag, "路由日志持久化已停止");
    }

    // ---- 事件处理 ------------------------------------------------

    private void OnRouteExecuted(RouteExecutedEvent e)
    {
        // The enabled setting is checked per event, so lines are dropped while route logging is
        // turned off.
        if (Volatile.Read(ref _running) == 0 || !AppState.Instance.CanvasRouteLogEnabled) return;

        var line = FormatLogLine(e);
        // After Stop completes the writer, TryWrite fails and the line is discarded.
        _queue.Writer.TryWrite(line);
    }

    // ---- 格式化 --------------------------------------------------

    private static string FormatLogLine(RouteExecutedEvent e)
    {
        var status = e.Success ? "PASS" : "FAIL";
        var cond = string.IsNullOrEmpty(e.ConditionValue)
            ? e.ConditionType
            : $"{e.ConditionType}:{e.ConditionValue}";
        // Successful lines carry no ERR part; a failure without a message shows "unknown".
        var err = e.Success ? "" : $" | ERR={(e.ErrorMessage ?? "unknown")}";
        var preview = e.MessagePreview ?? "";
        // The engine's preview is 40 characters plus "…". A preview of that length is cut back to
        // 40 and ends in "..." instead.
        var truncatedMsg = preview.Length > 40 ? preview[..40] + "..." : preview;

        // The timestamp is when the line is formatted, not when routing happened. Node and edge
        // ids are cut to 12 and 8 characters, and the target node is not written.
        return $"[{DateTime.Now:HH:mm:ss.fff}] [{status}] cond={cond} " +
               $"src={e.SourceNodeId[..Math.Min(12, e.SourceNodeId.Length)]} " +
               $"edge={e.MatchedEdgeId[..Math.Min(8, e.MatchedEdgeId.Length)]} " +
               $"msg=\"{truncatedMsg}\"{err}";
    }

    // ---- 后台写入 ------------------------------------------------

    private async Task WriteLoopAsync(CancellationToken ct)
    {
        try
        {
            // The loop ends normally when the channel is completed and empty, or by cancellation
            // after the Stop timeout.
            await foreach (var line in _queue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                await AppendLineAsync(line).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            SpryLogger.Instance.Warn(Tag, $"写入循环异常: {ex.Message}");
        }
    }

    private async Task AppendLineAsync(string line)
    {
        try
        {
            // The date is the local date, taken per line, so a line written just after midnight
            // starts a new file.
            var today = DateTime.Today;
            var logFile = GetLogFilePath(today);

            // On a date change, including the first line after process start, this creates the
            // directory, purges old files and writes a header. An existing file for today gets an
            // extra header.
            if (_currentLogDate != today)
            {
                _currentLogDate = today;
                _currentLogFile = logFile;
                Directory.CreateDirectory(Constants.CanvasRouteLogDir);
                PurgeOldLogs();

                var header = $"=== canvas_route {today:yyyy-MM-dd} ==={Environment.NewLine}";
                await File.AppendAllTextAsync(logFile, header).ConfigureAwait(false);
            }

            await File.AppendAllTextAsync(logFile, line + Environment.NewLine).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A line that fails to write is lost, and the loop continues with the next one.
            SpryLogger.Instance.Warn(Tag, $"日志追加失败: {ex.Message}");
        }
    }

    // ---- 文件管理 ------------------------------------------------

    private static string GetLogFilePath(DateTime date)
    {
        var fileName = $"canvas_route_{date:yyyyMMdd}.log";
        return Path.Combine(Constants.CanvasRouteLogDir, fileName);
    }

    private static void PurgeOldLogs()
    {
        try
        {
            // Example: if today is the 20th, the cutoff is the 6th; the file for the 6th stays and
            // the 5th is deleted.
            var cutoff = DateTime.Today.AddDays(-RetainDays);
            var files = Directory.GetFiles(Constants.CanvasRouteLogDir, "canvas_route_*.log");
            foreach (var f in files)
            {
                var name = Path.GetFileNameWithoutExtension(f);
                if (name.Length < 8) continue;
                // Only the last 8 characters of the name are parsed. Names not ending in a
                // yyyyMMdd date fail TryParseExact and are kept.
                var dateStr = name[^8..];
                if (DateTime.TryParseExact(dateStr, "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var fileDate)
                    && fileDate < cutoff)
                {
                    File.Delete(f);
                }
            }
        }
        catch { /* 清理失败不阻塞主流程 */ }
    }

    // ---- 释放 ---------------------------------------------------------

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        // The token source is disposed after Stop has cancelled it.
        _cts?.Dispose();
    }
}
