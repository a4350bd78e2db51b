namespace BRINOTRO.TrayTool.Gateway;

using System;
using System.IO;
using System.Text;

/// <summary>
/// Router state-machine diagnostic log.
/// Independent verbose log to analyse each stage of the auto-failover/failback/restart flow.
/// - Location: %AppData%\BRINOTRO\TrayTool\Logs\router
/// - Timestamped mode (TimestampedFileMode = true): each session starts with a NEW
///   file named router_yyyyMMdd_HHmmss.log; older router_*.log are cleaned at startup via MaxRetainDays.
///   Otherwise a single fixed router.log is used.
/// - Single file capped at 5MB; writes stop after the cap.
/// - Fault location from a pasted segment:
///   search "[FAIL]" or "[WARN]" to jump to each phase + detail node.
/// All writes are serialized by a lock; failure never throws.
/// </summary>
public static class RouterDiagLog
{
    /// <summary>Timestamped log mode toggle. true=each launch writes a new router_yyyyMMdd_HHmmss.log; false=single fixed router.log.</summary>
    private static readonly bool TimestampedFileMode = true;

    /// <summary>Retain days for timestamped log files (deleted at startup if older).</summary>
    private static readonly int MaxRetainDays = 7;

    /// <summary>Single log file hard cap 5MB; writes stop after the cap.</summary>
    private static readonly long MaxFileSizeBytes = 5 * 1024 * 1024;

    private static readonly object _lock = new();
    private static string? _logFilePath;
    private static long _bytesWritten;
    private static bool _initialized;

    // ─── Level prefix ───
    // STEP=step start | OK=success end | FAIL=failure terminator, **highest diagnostic priority**
    // WARN=recoverable anomaly | INFO=status hint | DATA=request/response body/probe data
    // Analysis priority: FAIL > WARN > DATA > STEP > OK > INFO

    /// <summary>Step start.</summary>
    public static void Step(string slotId, string phase, string msg)
        => Write("STEP", slotId, phase, msg);

    /// <summary>Step succeeded.</summary>
    public static void Ok(string slotId, string phase, string msg)
        => Write("OK  ", slotId, phase, msg);

    /// <summary>Failure terminator (highest diagnostic priority).</summary>
    public static void Fail(string slotId, string phase, string msg, Exception? ex = null)
        => Write("FAIL", slotId, phase, ex != null ? $"{msg} | {ex.GetType().Name}: {ex.Message}" : msg);

    /// <summary>Recoverable anomaly (fallback, timeout). Analytic weight > INFO.</summary>
    public static void Warn(string slotId, string phase, string msg)
        => Write("WARN", slotId, phase, msg);

    /// <summary>Status hint (informational).</summary>
    public static void Info(string slotId, string phase, string msg)
        => Write("INFO", slotId, phase, msg);

    /// <summary>Request/response raw body / probe data (label distinguishes type).</summary>
    public static void Data(string slotId, string phase, string label, string data)
        => Write("DATA", slotId, phase, $"[{label}] {data}");

    /// <summary>Diagnostic detail (configuration dumps and the like).</summary>
    public static void Diag(string slotId, string phase, string msg)
        => Write("DIAG", slotId, phase, msg);

    /// <summary>Path of this session's log file (empty when it could not be created).</summary>
    public static string LogPath { get { EnsureInitialized(); return _logFilePath ?? string.Empty; } }

    /// <summary>Write session banner (call once at startup for each new session).</summary>
    public static void WriteSessionBanner()
    {
        EnsureInitialized();
        var banner = $"════════════════════════════════════════════════════════════════════\n" +
                     $"BRINOTRO UnifiedAiRouter Session  {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}\n" +
                     $"OS: {Environment.OSVersion}  CLR: {Environment.Version}  PID: {Environment.ProcessId}\n" +
                     $"════════════════════════════════════════════════════════════════════";
        // The banner is written under the same lock as log lines, so it is never interleaved with
        // them; without initialization it is skipped.
        lock (_lock)
        {
            AppendRaw(banner);
        }
    }

    private static void Write(string category, string slotId, string phase, string msg)
    {
        try
        {
            // Initialization happens outside the lock used for the append; taking _lock inside
            // AppendRaw's lock would still work because C# locks are re-entrant.
            EnsureInitialized();
            // [HH:mm:ss.fff][CAT ][slot          ][phase    ] msg
            // category= STEP / OK / FAIL / WARN / INFO / DATA (passed explicitly by caller)
            var line = $"[{DateTimeOffset.Now:HH:mm:ss.fff}][{category}][{slotId,-16}][{phase,-8}] {msg}";
            lock (_lock)
            {
                AppendRaw(line);
            }
        }
        catch
        {
            // Diagnostic path never breaks the main business logic
        }
    }

    private static void AppendRaw(string text)
    {
        // The check runs before the write, so one line may push the file past the cap; after that,
        // every later line is dropped, including FAIL lines.
        if (_logFilePath == null || _bytesWritten >= MaxFileSizeBytes)
            return;
        try
        {
            // The count is taken before appending and added only if the append succeeds, so a
            // failed write does not use up the cap. Example: "abc" counts as 5 bytes. The UTF-8
            // preamble is not counted.
            var bytes = Encoding.UTF8.GetByteCount(text) + 2; // +CRLF
            File.AppendAllText(_logFilePath, text + "\r\n", Encoding.UTF8);
            _bytesWritten += bytes;
        }
        catch
        {
            // File lock / disk error: skip silently
        }
    }

    private static void EnsureInitialized()
    {
        // This read is outside the lock; the check is repeated under the lock at 154 so that only
        // one thread builds the path.
        if (_initialized)
            return;
        lock (_lock)
        {
            if (_initialized) return;
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BRINOTRO", "TrayTool", "Logs", "router");
                Directory.CreateDirectory(dir);
                // Cleanup runs before this session's file exists, so it can never delete the
                // current log.
                CleanOldFiles(dir);

                // The file name has one-second resolution, so two launches within the same second
                // share one file and both append to it.
                _logFilePath = TimestampedFileMode
                    ? Path.Combine(dir, $"router_{DateTime.Now:yyyyMMdd_HHmmss}.log")
                    : Path.Combine(dir, "router.log");
                // The cap counts only bytes written by this process, so a fixed router.log that
                // already holds data can grow past 5MB across launches.
                _bytesWritten = 0;
                _initialized = true;
            }
            catch
            {
                // Fallback silently: AppendRaw bails out via _logFilePath==null
                _initialized = true;
            }
        }
    }

    private static void CleanOldFiles(string dir)
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-MaxRetainDays);
            foreach (var file in Directory.GetFiles(dir, "router_*.log"))
            {
                // Age is taken from the file's creation time, not from the timestamp in its name.
                // With MaxRetainDays = 7, files created more than 7 days ago are deleted.
                if (File.GetCreationTime(file) < cutoff)
                    File.Delete(file);
            }
        }
        catch
        {
            // Cleanup failure does not affect the current log
        }
    }
}
