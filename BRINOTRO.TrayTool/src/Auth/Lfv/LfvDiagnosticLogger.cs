/*
 * Formats diagnostic lines with a UTC timestamp, level and source, and writes them only when the
 * LFV DiagnosticLogging setting is on. Lines go into a bounded in-memory channel; the first
 * enabled Log call starts one background loop that drains the channel and appends each line to a
 * file named by the current UTC day. When that day's file reaches 2MB, lines go to a file name
 * that also carries the time. PurgeOldLogs is separate from the write path and deletes files whose
 * name date is older than 14 days.
 */
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Auth.Lfv;

/// <summary>
/// LFV 诊断日志记录器（P2A-9）。
///
/// 设计原则：
///   - 仅在 LocalFileVerification.DiagnosticLogging == true 时写入（默认 false，生产零开销）；
///   - 512 行有界内存队列（满时丢弃最旧），由后台任务逐行追加写入；
///   - 日志轮转：单文件超过 2MB 时改写带时间戳的新文件；最多保留 14 天；
///   - 日志文件路径：%APPDATA%\BRINOTRO\Logs\lfv\brinotro_lfv_{yyyyMMdd}.log；
///   - 线程安全（Channel + 后台写入任务）。
///
/// 公共接口：
///   LfvDiagnosticLogger.Log(source, level, message)
///   LfvDiagnosticLogger.LogResult(LfvAuthResult)
///   LfvDiagnosticLogger.LogSnapshot(LfvDiagnosticsSnapshot)
///   LfvDiagnosticLogger.PurgeOldLogs() — 启动时调用
/// </summary>
public static class LfvDiagnosticLogger
{
    private static readonly string _logDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BRINOTRO", "Logs", "lfv");

    private const string LogPrefix = "brinotro_lfv_";
    private const string LogExt    = ".log";
    private const int RetainDays   = 14;
    private const int MaxFileSizeBytes = 2 * 1024 * 1024; // 2MB

    /// <summary>
    /// Once 512 lines are pending, each new line pushes out the oldest one, so TryWrite never
    /// blocks the caller; SingleReader holds because WriteLoopAsync is the only reader.
    /// </summary>
    private static readonly Channel<string> _queue = Channel.CreateBounded<string>(
        new BoundedChannelOptions(512)
        {
            FullMode     = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        });

    /// <summary>
    /// 0 means the write loop has not been started and 1 means it has; it only changes through
    /// Interlocked.
    /// </summary>
    private static int _started = 0;

    // ------------------------------------------------------------------
    // 公共记录接口
    // ------------------------------------------------------------------

    /// <summary>写入通用诊断日志（受 DiagnosticLogging 配置门控）。</summary>
    public static void Log(string source, LfvLogLevel level, string message)
    {
        // The setting is read on every call, so turning it off stops new lines while an already
        // started loop keeps running.
        if (!IsEnabled()) return;
        EnsureStarted();

        // Any level value outside the four names is written as INF.
        string levelStr = level switch
        {
            LfvLogLevel.Debug   => "DBG",
            LfvLogLevel.Info    => "INF",
            LfvLogLevel.Warning => "WRN",
            LfvLogLevel.Error   => "ERR",
            _                   => "INF",
        };

        string line = $"[{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ}] [{levelStr}] [{source}] {message}";
        _queue.Writer.TryWrite(line);
    }

    /// <summary>记录校验结果（仅记录关键字段，不记录完整令牌）。</summary>
    public static void LogResult(LfvAuthResult result)
    {
        if (!IsEnabled()) return;
        // The -1 Promo marker is shown as "∞" rather than as a negative day count.
        string graceStr = result.IsPromoUnlimited ? "grace=∞" : $"grace={result.RemainingGraceDays}d";
        // Hard failures are logged as Warning; all other results are logged as Info.
        Log("VerifyResult", result.IsHardFailure ? LfvLogLevel.Warning : LfvLogLevel.Info,
            $"status={result.Status} confidence={result.ConfidenceScore:F4} " +
            $"{graceStr} requiresSync={result.RequiresNetworkSync}" +
            (result.FailureReason != null ? $" reason={result.FailureReason}" : ""));
    }

    /// <summary>记录诊断快照（通常在启动时或手动触发时调用）。</summary>
    public static void LogSnapshot(LfvDiagnosticsSnapshot snap)
    {
        if (!IsEnabled()) return;
        Log("Snapshot", LfvLogLevel.Info,
            $"keyState={snap.KeyState} blocks={snap.TotalBlocks} latestSeq={snap.LatestBlockSeq} " +
            $"anchor={snap.AnchorInitialized} lastStatus={snap.LastVerifyStatus} score={snap.LastVerifyScore:F4}");
    }

    /// <summary>清理超过 RetainDays 天的旧日志文件。应在应用启动时调用一次。</summary>
    public static void PurgeOldLogs()
    {
        try
        {
            if (!Directory.Exists(_logDir)) return;
            DateTime cutoff = DateTime.UtcNow.AddDays(-RetainDays);
            foreach (string file in Directory.GetFiles(_logDir, LogPrefix + "*" + LogExt))
            {
                try
                {
                    // 从文件名提取日期（brinotro_lfv_20260518.log → 2026-05-18）
                    string name = Path.GetFileNameWithoutExtension(file);
                    // Rollover files carry a "_HHmmss" suffix, so the date is cut to eight
                    // characters and both name forms count toward the same day.
                    string dateStr = name[LogPrefix.Length..]; // "20260518" 或 "20260518_120000"
                    if (dateStr.Length > 8) dateStr = dateStr[..8];
                    // Files whose names do not parse as a date are left in place.
                    if (DateTime.TryParseExact(dateStr, "yyyyMMdd", null,
                        System.Globalization.DateTimeStyles.None, out DateTime fileDate))
                    {
                        // fileDate is midnight of its day, so a file dated exactly 14 days before
                        // today is also deleted once any of the current time of day has passed.
                        if (fileDate < cutoff)
                        {
                            File.Delete(file);
                            Logger.Debug($"[LfvDiagLog] 清理旧日志: {Path.GetFileName(file)}", nameof(PurgeOldLogs));
                        }
                    }
                }
                catch { /* 单个文件清理失败不影响其他 */ }
            }
        }
        catch (Exception ex)
        {
            Logger.Warning($"[LfvDiagLog] PurgeOldLogs 失败: {ex.Message}", nameof(PurgeOldLogs));
        }
    }

    // ------------------------------------------------------------------
    // 内部 — 后台写入线程
    // ------------------------------------------------------------------

    private static bool IsEnabled()
    {
        return ConfigurationManager.Instance.Current.Lfv.DiagnosticLogging;
    }

    /// <summary>确保后台写入线程已启动（懒初始化，仅在首次 Log 调用时）。</summary>
    private static void EnsureStarted()
    {
        // Only the caller that moves the flag from 0 to 1 starts the loop, so concurrent first
        // calls start exactly one writer.
        if (Interlocked.CompareExchange(ref _started, 1, 0) == 0)
            _ = Task.Run(WriteLoopAsync);
    }

    /// <summary>后台异步循环：从 Channel 读取日志行并追加写入文件。</summary>
    private static async Task WriteLoopAsync()
    {
        // The channel writer is never completed in this class, so this loop keeps waiting for
        // lines for the life of the process.
        await foreach (string line in _queue.Reader.ReadAllAsync())
        {
            try
            {
                // The path is worked out again for each line, so writing moves to a new day's file
                // when UTC midnight passes.
                string path = GetLogPath();
                EnsureLogDir();
                path = RolloverIfNeeded(path);
                await File.AppendAllTextAsync(path, line + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // A line that fails to write is dropped after the warning; the loop moves on to
                // the next line.
                Logger.Warning($"[LfvDiagLog] 写入失败: {ex.Message}", nameof(WriteLoopAsync));
            }
        }
    }

    private static string GetLogPath()
        => Path.Combine(_logDir, $"{LogPrefix}{DateTime.UtcNow:yyyyMMdd}{LogExt}");

    private static string RolloverIfNeeded(string path)
    {
        // A file that does not exist yet is always under the size limit, so it is used as is.
        if (!File.Exists(path)) return path;
        var fi = new FileInfo(path);
        // While the day file stays at 2MB or more, each line goes to a name stamped with the
        // current second, so lines within one second share a file.
        if (fi.Length < MaxFileSizeBytes) return path;
        // 文件已超限 → 使用带时间戳的新文件名（避免覆盖）
        return Path.Combine(_logDir,
            $"{LogPrefix}{DateTime.UtcNow:yyyyMMdd_HHmmss}{LogExt}");
    }

    private static void EnsureLogDir()
    {
        if (!Directory.Exists(_logDir))
            Directory.CreateDirectory(_logDir);
    }
}
