/*
 * Writes timestamped, level-filtered log lines to one file for the whole process. Every public
 * method funnels into Write, which drops lines below the minimum level, formats the rest and hands
 * them to one LogSink. The sink writes under a lock, flushes each line and, once the file passes 5
 * MB, moves it to a .bak.log file and starts a new one. Initialize must run first: until then
 * lines are formatted but dropped, because the sink is null.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.Utils
{
    // ══════════════════════════════════════════════════════════════════════════
    //  Logger
    //
    //  职责：
    //    - 持有全局日志配置（最低级别、文件路径）
    //    - 对外提供 Info / Warning / Error / Debug / Exception 静态方法
    //    - 日志格式：[HH:mm:ss.fff] [Level  ] [Method] message
    //    - 支持日志文件滚动（超过 MaxFileSizeBytes 时转存为 .bak.log 并新建）
    //    - 线程安全（写入加锁 + 每行手动 Flush）
    //
    //  使用方式（启动时调用一次）：
    //    Logger.Initialize(logFilePath, minLevel);
    // ══════════════════════════════════════════════════════════════════════════
    public static class Logger
    {
        /// <summary>
        /// Created by the first Initialize only; later calls reuse it and ignore their path
        /// argument.
        /// </summary>
        static LogSink _sink;   // 由 Initialize 填充
        static LogLevel _minLevel = LogLevel.Info;

        // ── 初始化（启动时调用一次） ─────────────────────────────
        public static void Initialize(string logFile, LogLevel minLevel = LogLevel.Info)
        {
            // The level is replaced on every call, so calling Initialize again changes filtering
            // at runtime even though the file stays the same.
            _minLevel = minLevel;
            if (_sink == null) _sink = new LogSink(logFile);
        }

        // ── 写日志接口 ──────────────────────────────────────────────────

        public static void Debug(string msg,
            [CallerMemberName] string source = null)
            => Write(LogLevel.Debug, msg, source);

        public static void Info(string msg,
            [CallerMemberName] string source = null)
            => Write(LogLevel.Info, msg, source);

        public static void Warning(string msg,
            [CallerMemberName] string source = null)
            => Write(LogLevel.Warning, msg, source);

        public static void Error(string msg,
            [CallerMemberName] string source = null)
            => Write(LogLevel.Error, msg, source);

        /// <summary>
        /// Builds a multi-line Error entry from the context, type, message and stack trace of ex,
        /// then up to five nested inner exceptions, each tagged with its depth, e.g. '  ---&gt; [1]
        /// IOException: ...'. Anything nested deeper than five is left out.
        /// </summary>
        public static void Exception(Exception ex,
            string context = "",
            [CallerMemberName] string source = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"{context} | {ex.GetType().Name}: {ex.Message}");
            sb.AppendLine(ex.StackTrace);
            var inner = ex.InnerException;
            int depth = 1;
            while (inner != null && depth <= 5)
            {
                sb.AppendLine($"  ---> [{depth}] {inner.GetType().Name}: {inner.Message}");
                sb.AppendLine(inner.StackTrace);
                inner = inner.InnerException;
                depth++;
            }
            // TrimEnd drops the newline left by the last AppendLine, so the entry does not end in
            // a blank line.
            Write(LogLevel.Error, sb.ToString().TrimEnd(), source);
        }

        // ── 内部写入 ──────────────────────────────────────────────────

        static void Write(LogLevel level, string msg, string caller)
        {
            if (level < _minLevel) return;

            // 格式：[HH:mm:ss.fff] [Level   ] [callerName] message
            // caller 统一不带类名前缀，只记方法名。
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] [{level,-7}] [{caller}] {msg}";
            // The level name is left-aligned in seven columns, e.g. '[Info   ]'. Without a sink
            // the finished line is simply discarded.
            _sink?.Write(line);
        }
    }

    // ══════════════════════════════════════════════════════════════════════════
    //  LogSink — 日志文件输出（线程安全 + 自动滚动）
    // ══════════════════════════════════════════════════════════════════════════
    internal sealed class LogSink : IDisposable
    {
        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes. The check runs before each write, so the file can
        /// pass this size by one line.
        /// </summary>
        const long MaxFileSizeBytes = 5 * 1024 * 1024; // 5 MB

        readonly string _path;
        readonly object _lock = new object();
        StreamWriter _writer;

        internal LogSink(string path)
        {
            _path = path;
            try
            {
                // Any failure here leaves _writer null, and every later Write then does nothing
                // instead of throwing.
                var dir = Path.GetDirectoryName(path);
                if (dir != null && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                OpenWriter();
            }
            catch { /* 初始化失败不影响主程序 */ }
        }

        internal void Write(string line)
        {
            lock (_lock)
            {
                try
                {
                    // 检查是否需要滚动
                    if (_writer != null)
                    {
                        // Flushing the base stream before reading Length makes the size include
                        // everything written so far.
                        _writer.BaseStream.Flush();
                        // Rotation happens before the write, so the line that triggers it becomes
                        // the first line of the new file.
                        if (_writer.BaseStream.Length > MaxFileSizeBytes)
                            Rotate();
                    }
                    _writer?.WriteLine(line);
                    _writer?.Flush();
                }
                catch { /* 写文件失败不影响主程序 */ }
            }
        }

        void OpenWriter()
        {
            _writer?.Dispose();
            _writer = new StreamWriter(_path, append: true, Encoding.UTF8)
            {
                AutoFlush = false // 手动 Flush，性能优先
            };
        }

        void Rotate()
        {
            _writer?.Dispose();
            // 保留上一个日志文件为 .bak.log，避免 log.txt 被反复截断永远只剩几十行
            var bak = Path.ChangeExtension(_path, ".bak.log");
            // Only one backup is kept. For app.log the backup is app.bak.log, and an existing one
            // is deleted so File.Move does not fail on an existing target.
            if (File.Exists(bak)) File.Delete(bak);
            File.Move(_path, bak);
            OpenWriter();
        }

        public void Dispose()
        {
            lock (_lock) { _writer?.Dispose(); }
        }
    }
}
