/*
 * Writes a separate per-run text log of IPC connection events under the user's application data
 * folder. Open prunes old files and creates a new timestamped one; Info, Warn and Error append
 * time-stamped lines; and Close writes a footer and releases the file. Calls before Open or after
 * Close are dropped. One lock guards the writer, and every I/O error is swallowed so logging never
 * throws into the caller.
 */
using System;
using System.IO;
using System.Text;

namespace BRINOTRO.TrayTool.IPC
{
    /// <summary>
    /// IPC 会话日志（独立于 app.log）。
    ///
    /// 职责：
    ///   记录 IPC 连接生命周期的会话级日志，与主日志分离以避免混淆。
    ///   日志目录：%APPDATA%\BRINOTRO\TrayTool\
    ///   文件命名：ipc_session_YYYYMMDD_HHmmss.log（每次启动新建）
    ///
    /// 依赖入口：
    ///   - Open() / Close()：由 IpcClient 生命周期调用
    ///   - Info() / Warn() / Error()：IPC 相关操作的结构化日志
    ///
    /// 格式：
    ///   [HH:mm:ss.fff][INFO] message
    ///
    /// 自动清理：
    ///   每次 Open() 时删除超过 MaxSessionFiles 的旧会话文件（按最后写入时间排序）。
    ///
    /// 线程安全：lock(_lock) 保护所有文件读写。
    /// </summary>
    internal static class IpcSessionLog
    {
        private static readonly object _lock = new object();
        private static StreamWriter? _writer;
        /// <summary>
        /// Read without the lock in Write as a quick exit, but only set inside the lock.
        /// </summary>
        private static bool _open = false;

        private static readonly string LogDir =
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BRINOTRO", "TrayTool");

        private const int MaxSessionFiles = 20;

        public static void Open()
        {
            lock (_lock)
            {
                // A second Open while a file is open does nothing; if creating the file fails, the
                // log stays closed and later writes are dropped.
                if (_open) return;
                try
                {
                    if (!Directory.Exists(LogDir))
                        Directory.CreateDirectory(LogDir);

                    PruneOldLogs();

                    var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    var path = System.IO.Path.Combine(LogDir, $"ipc_session_{ts}.log");
                    // AutoFlush puts each line on disk at once, FileShare.Read lets other programs
                    // read the file while it is open, and the encoder writes no BOM.
                    _writer = new StreamWriter(
                        new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read),
                        new UTF8Encoding(false)) { AutoFlush = true };
                    _open = true;

                    _writer.WriteLine("# BRINOTRO TrayTool IPC Session Log  v2.2");
                    _writer.WriteLine($"# Session Start: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    _writer.WriteLine($"# AppVersion: 2.1.5.0");
                    _writer.WriteLine($"# LogPath: {path}");
                    _writer.WriteLine($"# Format: [HH:mm:ss.fff][LEVEL] message");
                    _writer.WriteLine(new string('-', 72));
                }
                catch { }
            }
        }

        public static void Close()
        {
            lock (_lock)
            {
                if (!_open) return;
                try
                {
                    _writer?.WriteLine(new string('-', 72));
                    _writer?.WriteLine($"# Session End: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    _writer?.Dispose();
                }
                catch { }
                // Cleared even when the footer or dispose throws, so a later Open can start a new
                // file.
                _open = false;
            }
        }

        public static void Info(string msg) => Write("INFO", msg);
        public static void Warn(string msg) => Write("WARN", msg);
        public static void Error(string msg) => Write("ERR ", msg);

        private static void Write(string level, string msg)
        {
            if (!_open) return;
            lock (_lock)
            {
                try
                {
                    _writer?.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}][{level}] {msg}");
                }
                catch { }
            }
        }

        private static void PruneOldLogs()
        {
            try
            {
                var dir = LogDir;
                var files = Directory.GetFiles(dir, "ipc_session_*.log");
                // Runs before the new file exists and deletes enough to leave room for it: with 25
                // files, 25 − 20 + 1 = 6 of the oldest go, leaving 19 plus the new one.
                if (files.Length < MaxSessionFiles) return;
                Array.Sort(files, (a, b) =>
                    File.GetLastWriteTimeUtc(a).CompareTo(File.GetLastWriteTimeUtc(b)));
                for (int i = 0; i < files.Length - MaxSessionFiles + 1; i++)
                {
                    try { File.Delete(files[i]); } catch { }
                }
            }
            catch { }
        }
    }
}
