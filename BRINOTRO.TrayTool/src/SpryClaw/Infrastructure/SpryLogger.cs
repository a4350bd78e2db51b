/*
 * Writes timestamped, level-tagged lines to one file per local date under the user's application
 * data folder, through one lazily created instance. Initialize sets the minimum level, creates the
 * folder, opens today's file and removes old files. Each Write filters by level, opens a new file
 * when the date has changed, and flushes every line. File access and the disposed flag share one
 * lock, and exceptions raised during a write are swallowed.
 */
using System.IO;

namespace BRINOTRO.TrayTool.SpryClaw.Infrastructure;

/// <summary>
/// 统一日志系统：文件持久化 + 级别过滤 + 自动轮转 + 标签化。
///
/// <para><b>文件位置：</b></para>
/// <c>%AppData%/BRINOTRO/Logs/spryclaw/spryclaw_{yyyyMMdd}.log</c>
///
/// <para><b>日志级别（低 → 高）：</b></para>
/// TRACE → DEBUG → INFO → WARN → ERROR → FATAL
///
/// <para><b>轮转策略：</b></para>
/// 每日自动切换文件名（按日期），初始化时清理超过 14 天的旧文件。
/// </summary>
public sealed class SpryLogger : IDisposable
{
    private static readonly Lazy<SpryLogger> _instance = new(() => new SpryLogger());
    public static SpryLogger Instance => _instance.Value;

    private static string LogDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BRINOTRO", "Logs", "spryclaw");

    /// <summary>
    /// Writer for _currentFilePath; Dispose sets it back to null.
    /// </summary>
    private StreamWriter? _writer;
    private readonly object _lock = new();
    private string _currentFilePath = string.Empty;
    /// <summary>
    /// MinValue never matches a real date, so the first RotateIfNeeded always opens a file.
    /// </summary>
    private DateTime _currentFileDate = DateTime.MinValue;
    private SpryLogLevel _minLevel = SpryLogLevel.Info;
    private bool _disposed;

    private SpryLogger()
    {
    }

    /// <summary>初始化日志系统（在应用启动时调用一次）。</summary>
    public void Initialize(SpryLogLevel minLevel = SpryLogLevel.Info)
    {
        lock (_lock)
        {
            _minLevel = minLevel;
            Directory.CreateDirectory(LogDir);
            RotateIfNeeded();
            // Old files are purged only here, so a process that keeps running across many days
            // purges again only when Initialize is called again.
            PurgeOldLogs(14);
        }
    }

    /// <summary>动态调整日志级别。</summary>
    public void SetLevel(SpryLogLevel level)
    {
        lock (_lock) _minLevel = level;
    }

    public void Trace(string tag, string message) => Write(SpryLogLevel.Trace, tag, message);
    public void Debug(string tag, string message) => Write(SpryLogLevel.Debug, tag, message);
    public void Info(string tag, string message) => Write(SpryLogLevel.Info, tag, message);
    public void Warn(string tag, string message) => Write(SpryLogLevel.Warn, tag, message);
    public void Error(string tag, string message, Exception? ex = null)
    {
        // When an exception is given, its type and message are appended to the same line. Its
        // stack trace, if present, follows as a second entry, with newlines replaced by " | " so
        // it stays on one line.
        Write(SpryLogLevel.Error, tag, ex is null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}");
        var st = ex?.StackTrace;
        if (st != null) Write(SpryLogLevel.Error, tag, $"  StackTrace: {st.Replace(Environment.NewLine, " | ")}");
    }
    public void Fatal(string tag, string message, Exception? ex = null)
    {
        Write(SpryLogLevel.Fatal, tag, ex is null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}");
        var st = ex?.StackTrace;
        if (st != null) Write(SpryLogLevel.Fatal, tag, $"  StackTrace: {st.Replace(Environment.NewLine, " | ")}");
    }

    /// <summary>静态快捷方法——减少每个类手动实例化 SpryLogger。</summary>
    public static void STrace(string tag, string message) => Instance.Trace(tag, message);
    public static void SDebug(string tag, string message) => Instance.Debug(tag, message);
    public static void SInfo(string tag, string message) => Instance.Info(tag, message);
    public static void Warning(string tag, string message) => Instance.Warn(tag, message);
    public static void SError(string tag, string message, Exception? ex = null) => Instance.Error(tag, message, ex);
    public static void SFatal(string tag, string message, Exception? ex = null) => Instance.Fatal(tag, message, ex);

    // ═══════════════════════════════════════════════════════════════
    //   内部实现
    // ═══════════════════════════════════════════════════════════════

    private void Write(SpryLogLevel level, string tag, string message)
    {
        // The level check runs before formatting and outside the lock, so a filtered call costs
        // only a comparison.
        if (level < _minLevel) return;

        // The timestamp is local time, and the same value drives rotation, so a line stamped just
        // after midnight goes into the new day's file.
        var now = DateTime.Now;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{LevelLabel(level)}] {tag} {message}";

        lock (_lock)
        {
            if (_disposed) return;
            try
            {
                // Rotation happens inside the same lock as the write, so two threads cannot both
                // close and reopen the file.
                RotateIfNeeded(now);
                _writer?.WriteLine(line);
                _writer?.Flush();
            }
            catch
            {
                // 日志写入失败不阻塞主线程
            }
        }
    }

    /// <summary>检查是否需要按日期切换日志文件。</summary>
    private void RotateIfNeeded(DateTime? now = null)
    {
        var today = (now ?? DateTime.Now).Date;
        // Reopens when the date differs or no writer is open. For example, the first write on a
        // new day disposes the previous day's writer and opens the file named with the new
        // yyyyMMdd date.
        if (today == _currentFileDate && _writer != null) return;

        // 关闭旧文件
        _writer?.Flush();
        _writer?.Dispose();

        // 打开新文件
        _currentFileDate = today;
        _currentFilePath = Path.Combine(LogDir, $"spryclaw_{today:yyyyMMdd}.log");
        // Append keeps earlier lines when the same day's file is reopened after a restart, and
        // FileShare.Read lets other processes read the log while it is open.
        var fs = new FileStream(_currentFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        _writer = new StreamWriter(fs, System.Text.Encoding.UTF8);
    }

    /// <summary>清理超过 retainDays 天的旧日志文件。</summary>
    private void PurgeOldLogs(int retainDays)
    {
        try
        {
            // Age is taken from the last write time, not from the date in the file name. With 14
            // days, a file last written exactly 14 days ago is kept, and one written 15 or more
            // days ago is deleted.
            var cutoff = DateTime.Now.Date.AddDays(-retainDays);
            var files = Directory.GetFiles(LogDir, "spryclaw_*.log");
            foreach (var file in files)
            {
                var modified = File.GetLastWriteTime(file);
                if (modified.Date < cutoff)
                    File.Delete(file);
            }
        }
        catch
        {
            // 清理失败不影响正常运行
        }
    }

    private static string LevelLabel(SpryLogLevel level) => level switch
    {
        SpryLogLevel.Trace => "TRC",
        SpryLogLevel.Debug => "DBG",
        SpryLogLevel.Info => "INF",
        SpryLogLevel.Warn => "WRN",
        SpryLogLevel.Error => "ERR",
        SpryLogLevel.Fatal => "FTL",
        _ => "???"
    };

    /// <summary>解析字符串到日志级别（用于应用设置绑定）。</summary>
    public static SpryLogLevel ParseLevel(string? s) => s?.ToUpperInvariant() switch
    {
        "TRACE" => SpryLogLevel.Trace,
        "DEBUG" => SpryLogLevel.Debug,
        "INFO" => SpryLogLevel.Info,
        "WARN" => SpryLogLevel.Warn,
        "ERROR" => SpryLogLevel.Error,
        "FATAL" => SpryLogLevel.Fatal,
        "NONE" => SpryLogLevel.None,
        _ => SpryLogLevel.Info
    };

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Setting _disposed under the lock makes every later Write return early, and makes a
            // second Dispose do nothing.
            _disposed = true;
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }
    }
}
