/*
 * Writes TTNet log lines to a per-day file and mirrors each one into the diagnostics store.
 * Initialize sets the global level, creates the log folder the file writes need, opens today's
 * file and deletes old files. Each write checks its level against the tag's override or the global
 * minimum. It then formats a timestamped line and appends and flushes it under the shared lock,
 * switching to a new file when the date changes. The entry is pushed to the store after that lock
 * is released. Once Dispose has run, every write is dropped.
 */
using System.Text;

namespace BRINOTRO.TrayTool.TTNet.Diagnostics;

/// <summary>
/// Central TTNet logger.
///
/// Tags: every log line has a [TAG] prefix so filtering in the diagnostics UI
/// is trivial. Levels: Trace=0, Debug=1, Info=2, Warn=3, Error=4, Fatal=5.
///
/// Writes to:
///   - Rolling log file: %AppData%\BRINOTRO\Logs\ttnet\brinotro_ttnet_YYYYMMDD.log
///   - TTNetDiagStore (in-memory ring buffer, raises NewEntry for live UI refresh)
///
/// Thread-safe. Singleton.
/// </summary>
public sealed class TTNetLogger : IDisposable
{
    /// <summary>
    /// One shared instance, created on first use by either Instance or any of the static log
    /// methods.
    /// </summary>
    private static readonly Lazy<TTNetLogger> _inst = new(() => new TTNetLogger());
    public  static TTNetLogger Instance => _inst.Value;

    private readonly object _lock = new();
    private StreamWriter?   _writer;
    private string          _filePath = string.Empty;
    private DateTime        _fileDate = DateTime.MinValue;
    /// <summary>
    /// Global minimum level. An entry for a tag in _overrides takes precedence over it.
    /// </summary>
    private TTNetLogLevel   _minLevel  = TTNetLogLevel.Info;
    /// <summary>
    /// Once set, WriteInternal returns before writing to the file or pushing to the store.
    /// </summary>
    private bool            _disposed;

    // Per-subsystem level overrides
    private readonly Dictionary<TTNetTag, TTNetLogLevel> _overrides = new();

    /// <summary>
    /// A folder under the current user's roaming application-data directory.
    /// </summary>
    private static string LogDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BRINOTRO", "Logs", "ttnet");

    private TTNetLogger() { }

    // ── Initialise ────────────────────────────────────────────────────────────

    public void Initialize(TTNetLogLevel minLevel = TTNetLogLevel.Info)
    {
        lock (_lock)
        {
            _minLevel = minLevel;
            // Does nothing if the folder already exists.
            Directory.CreateDirectory(LogDir);
            RotateIfNeeded();
            // For example, run on the 20th, the cutoff is the 6th, so files last written on the
            // 5th or earlier are deleted. Any failure is ignored.
            PurgeOldLogs(retainDays: 14);
        }
    }

    // ── Level controls ────────────────────────────────────────────────────────

    public void SetGlobalLevel(TTNetLogLevel level)
    {
        lock (_lock) _minLevel = level;
        // Logged at Info under General, so the new level filters this line too. After setting Warn
        // it is not written, unless General has its own override.
        WriteInternal(TTNetLogLevel.Info, TTNetTag.General,
            $"Global log level changed → {level}");
    }

    public void SetSubsystemLevel(TTNetTag tag, TTNetLogLevel level)
    {
        lock (_lock) _overrides[tag] = level;
        WriteInternal(TTNetLogLevel.Info, TTNetTag.General,
            $"Subsystem override: {tag} → {level}");
    }

    public void ClearSubsystemOverride(TTNetTag tag)
    {
        // Unlike the two setters, removing an override writes no log line.
        lock (_lock) _overrides.Remove(tag);
    }

    public TTNetLogLevel GetGlobalLevel() { lock (_lock) return _minLevel; }

    public TTNetLogLevel GetEffectiveLevel(TTNetTag tag)
    {
        lock (_lock)
            return _overrides.TryGetValue(tag, out var lv) ? lv : _minLevel;
    }

    public IReadOnlyDictionary<TTNetTag, TTNetLogLevel> GetOverridesSnapshot()
    {
        // Returns a copy so the report can iterate it without holding the lock.
        lock (_lock) return new Dictionary<TTNetTag, TTNetLogLevel>(_overrides);
    }

    // ── Public log methods ────────────────────────────────────────────────────

    public static void Trace(TTNetTag tag, string message)
        => Instance.WriteInternal(TTNetLogLevel.Trace, tag, message);

    public static void Debug(TTNetTag tag, string message)
        => Instance.WriteInternal(TTNetLogLevel.Debug, tag, message);

    public static void Info(TTNetTag tag, string message)
        => Instance.WriteInternal(TTNetLogLevel.Info, tag, message);

    public static void Warning(TTNetTag tag, string message)
        => Instance.WriteInternal(TTNetLogLevel.Warn, tag, message);

    /// <summary>
    /// With an exception, its type name and message are appended. A stack trace, when present,
    /// becomes a second line with newlines replaced by " | ", so each entry stays on one line.
    /// </summary>
    public static void Error(TTNetTag tag, string message, Exception? ex = null)
    {
        Instance.WriteInternal(TTNetLogLevel.Error, tag,
            ex is null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}");
        if (ex?.StackTrace is { } st)
            Instance.WriteInternal(TTNetLogLevel.Error, tag,
                $"  StackTrace: {st.Replace(Environment.NewLine, " | ")}");
    }

    public static void Fatal(TTNetTag tag, string message, Exception? ex = null)
    {
        Instance.WriteInternal(TTNetLogLevel.Fatal, tag,
            ex is null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}");
        if (ex?.StackTrace is { } st)
            Instance.WriteInternal(TTNetLogLevel.Fatal, tag,
                $"  StackTrace: {st.Replace(Environment.NewLine, " | ")}");
    }

    // ── Core write ────────────────────────────────────────────────────────────

    private void WriteInternal(TTNetLogLevel level, TTNetTag tag, string message)
    {
        TTNetLogLevel effective;
        DateTime now;

        lock (_lock)
        {
            if (_disposed) return;
            // Only the level lookup happens under the lock. The lock is released before
            // formatting, so string work does not hold up other threads.
            effective = _overrides.TryGetValue(tag, out var ov) ? ov : _minLevel;
        }

        // Relies on the enum's numeric order. With an effective level of Warn, an Info line (2 <
        // 3) is dropped.
        if (level < effective) return;

        now = DateTime.Now;
        // The tag is left-aligned and padded to 11 characters so the messages start in the same
        // column.
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{LevelLabel(level)}] [{tag,-11}] {message}";

        var logEntry = new TTNetLogEntry
        {
            Time    = now,
            Level   = level,
            Tag     = tag,
            Message = message,
            Line    = line,
        };

        lock (_lock)
        {
            // Checked again because Dispose may have run between the two lock sections.
            if (_disposed) return;
            try
            {
                // Passing the same timestamp used in the line keeps a line stamped just before
                // midnight in that day's file.
                RotateIfNeeded(now);
                _writer?.WriteLine(line);
                // Flushing after every line keeps the file current for other readers, which
                // FileShare.Read allows while it is open.
                _writer?.Flush();
            }
            catch { }
        }

        // Push to in-memory store (non-blocking)
        try { TTNetDiagStore.Instance.Push(logEntry); } catch { }
    }

    private void RotateIfNeeded(DateTime? now = null)
    {
        var date = (now ?? DateTime.Now).Date;
        // Reopens when the date changes or when no writer exists yet, which is how the first write
        // after startup opens the file.
        if (date == _fileDate && _writer is not null) return;

        _writer?.Flush();
        _writer?.Dispose();
        _fileDate  = date;
        _filePath  = Path.Combine(LogDir, $"brinotro_ttnet_{date:yyyyMMdd}.log");
        // Append mode continues an existing file for the same day across restarts.
        _writer    = new StreamWriter(
            new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.Read),
            Encoding.UTF8);
    }

    private void PurgeOldLogs(int retainDays)
    {
        try
        {
            var cutoff = DateTime.Now.Date.AddDays(-retainDays);
            foreach (var f in Directory.GetFiles(LogDir, "brinotro_ttnet_*.log"))
                if (File.GetLastWriteTime(f).Date < cutoff)
                    File.Delete(f);
        }
        catch { }
    }

    /// <summary>
    /// Fixed three-letter labels keep the level column the same width on every line.
    /// </summary>
    private static string LevelLabel(TTNetLogLevel l) => l switch
    {
        TTNetLogLevel.Trace => "TRC",
        TTNetLogLevel.Debug => "DBG",
        TTNetLogLevel.Info  => "INF",
        TTNetLogLevel.Warn  => "WRN",
        TTNetLogLevel.Error => "ERR",
        TTNetLogLevel.Fatal => "FTL",
        _                   => "???",
    };

    /// <summary>
    /// Case-insensitive. Null or unrecognised text, including spellings such as WARNING, falls back
    /// to Info.
    /// </summary>
    public static TTNetLogLevel ParseLevel(string? s) => s?.ToUpperInvariant() switch
    {
        "TRACE" => TTNetLogLevel.Trace,
        "DEBUG" => TTNetLogLevel.Debug,
        "INFO"  => TTNetLogLevel.Info,
        "WARN"  => TTNetLogLevel.Warn,
        "ERROR" => TTNetLogLevel.Error,
        "FATAL" => TTNetLogLevel.Fatal,
        "NONE"  => TTNetLogLevel.None,
        _       => TTNetLogLevel.Info,
    };

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // Set before the writer is closed, so writes waiting on the lock see the flag and
            // return.
            _disposed = true;
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
        }
    }
}
