/*
 * Watches a WPF Dispatcher for stalls by posting a Background-priority heartbeat to it from a
 * thread-pool timer and measuring how long ago the last heartbeat actually ran. Each probe tick
 * compares that age with the freeze threshold and moves between a normal state and a frozen state.
 * A cooldown window limits how often warnings and critical entries are written. Each transition
 * builds a FreezeEvent with process, thread-pool and GC figures, appends it to a daily log file on
 * a worker task, and raises FreezeDetected or FreezeRecovered on the thread pool rather than on
 * the Dispatcher thread. Configure should come before Start, which must run before any ticks fire,
 * and Dispose stops everything permanently.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Threading;

namespace BRINOTRO.TrayTool.Diagnostics;

/// <summary>
/// Dispatcher 卡顿判断检测器
///
/// 原理：
///   1. 使用 System.Threading.Timer 每隔 HeartbeatIntervalMs 向 Dispatcher 发送一个心跳
///   2. 心跳被 Dispatcher 处理时记录 DateTimeOffset.UtcNow.Ticks
///   3. 在下一次 Dispatcher 处理之前，如果心跳超过 FreezeThresholdMs 未被处理到
///      → 判定为卡顿，记录日志
///   4. 恢复后也记录日志
///
/// 日志：写入 %AppData%/BRINOTRO/Logs/freeze/brinotro_freeze_YYYYMMdd.log
/// </summary>
public sealed class FreezeDetector : IDisposable
{
    // ── 单例 ─────────────────────────────────────────────────────
    static readonly Lazy<FreezeDetector> _lazy = new(() => new FreezeDetector());
    /// <summary>
    /// Lazy gives one thread-safe instance; the private constructor means Instance is the only way
    /// to get it.
    /// </summary>
    public static FreezeDetector Instance => _lazy.Value;

    // ── 配置 ─────────────────────────────────────────────────────
    /// <summary>判定为卡顿的阈值（毫秒）</summary>
    public int FreezeThresholdMs { get; private set; } = 500;
    /// <summary>判定为严重卡顿的阈值（毫秒）</summary>
    public int CriticalThresholdMs { get; private set; } = 2000;
    /// <summary>探针间隔（毫秒）</summary>
    public int HeartbeatIntervalMs { get; private set; } = 100;
    /// <summary>冷却时间（毫秒），防止日志爆炸</summary>
    public int CooldownMs { get; private set; } = 3000;

    // ── 状态 ─────────────────────────────────────────────────────
    Dispatcher? _dispatcher;
    System.Threading.Timer? _probeTimer;
    /// <summary>
    /// Written only by the heartbeat action on the Dispatcher thread and read by probe ticks on
    /// pool threads, so all access goes through Interlocked.
    /// </summary>
    long _lastHeartbeatTicks = DateTimeOffset.UtcNow.Ticks;
    long _lastHeartbeatSentTicks = DateTimeOffset.UtcNow.Ticks;
    /// <summary>
    /// Starts at zero, so the first tick is never in cooldown.
    /// </summary>
    long _lastCooldownEndTicks;
    /// <summary>
    /// Changed only inside the probe callback; volatile lets IsFrozen readers on other threads see
    /// the latest value.
    /// </summary>
    volatile bool _isFrozen;
    volatile bool _running;
    volatile bool _disposed;
    long _freezeStartTicks;

    // ── 统计 ─────────────────────────────────────────────────────
    int _totalFreezeCount;
    long _totalFreezeMs;

    // ── 日志目录 ─────────────────────────────────────────────────
    static readonly string FreezeLogDir = GetFreezeLogDir();

    /// <summary>
    /// Resolved once per process through the static field, so every instance writes under the
    /// current user's roaming AppData.
    /// </summary>
    static string GetFreezeLogDir()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "BRINOTRO", "Logs", "freeze");
    }

    readonly object _logLock = new();

    // ── 公开事件 ─────────────────────────────────────────────────

    /// <summary>卡顿发生事件</summary>
    public event EventHandler<FreezeEvent>? FreezeDetected;

    /// <summary>卡顿恢复事件</summary>
    public event EventHandler<FreezeEvent>? FreezeRecovered;

    /// <summary>
    /// Private so the singleton is the only instance.
    /// </summary>
    FreezeDetector() { }

    // ── 公共方法 ─────────────────────────────────────────────────

    /// <summary>配置探针参数（可在 Start 前运行时修改）</summary>
    public void Configure(
        int freezeThresholdMs = 500,
        int criticalThresholdMs = 2000,
        int cooldownMs = 3000,
        int heartbeatIntervalMs = 100)
    {
        // Values are clamped to minimums rather than rejected; for example
        // Configure(freezeThresholdMs: 20) stores 100. The timer period is read only in Start, so
        // a new interval has no effect on a running probe.
        FreezeThresholdMs     = Math.Max(100, freezeThresholdMs);
        CriticalThresholdMs   = Math.Max(1000, criticalThresholdMs);
        CooldownMs            = Math.Max(500, cooldownMs);
        HeartbeatIntervalMs   = Math.Max(50, heartbeatIntervalMs);

        Utils.Logger.Info(
            $"[FreezeDetector] 阈值已更新  freeze={FreezeThresholdMs}ms" +
            $"  critical={CriticalThresholdMs}ms  cooldown={CooldownMs}ms" +
            $"  interval={HeartbeatIntervalMs}ms",
            nameof(Configure));
    }

    /// <summary>启动探针</summary>
    public void Start(Dispatcher? dispatcher = null)
    {
        // Calling Start again while running, or after Dispose, does nothing.
        if (_running || _disposed) return;
        // With no argument this takes the calling thread's Dispatcher, so Start must be called on
        // the UI thread to watch the UI.
        _dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;

        // 确保日志目录存在
        EnsureLogDir();

        // 初始化心跳时间
        long now = DateTimeOffset.UtcNow.Ticks;
        // Resets the heartbeat time so the gap between construction and Start is not counted as a
        // freeze on the first tick.
        Interlocked.Exchange(ref _lastHeartbeatTicks, now);
        Interlocked.Exchange(ref _lastHeartbeatSentTicks, now);

        _running = true;

        // 启动后台探针定时器（使用 System.Threading.Timer，不依赖 Dispatcher）
        _probeTimer = new System.Threading.Timer(
            OnProbeTimerTick,
            state: null,
            dueTime: HeartbeatIntervalMs,
            period: HeartbeatIntervalMs);

        Utils.Logger.Info(
            $"[FreezeDetector] 卡顿检测已启动  threshold={FreezeThresholdMs}ms" +
            $"  critical={CriticalThresholdMs}ms  interval={HeartbeatIntervalMs}ms" +
            $"  logDir={FreezeLogDir}",
            nameof(Start));
    }

    /// <summary>停止探针</summary>
    public void Stop()
    {
        _running = false;
        // Stop only pauses the timer; it is released in Dispose.
        try { _probeTimer?.Change(Timeout.Infinite, Timeout.Infinite); }
        catch { }

        Utils.Logger.Info(
            $"[FreezeDetector] 卡顿检测已停止  总卡顿次数={_totalFreezeCount}  总卡顿时长={_totalFreezeMs}ms",
            nameof(Stop));
    }

    /// <summary>获取卡顿统计</summary>
    public int    TotalFreezeCount => _totalFreezeCount;
    public long   TotalFreezeMs    => _totalFreezeMs;
    public bool   IsFrozen         => _isFrozen;
    public DateTimeOffset LastHeartbeatTime
        => new DateTimeOffset(Interlocked.Read(ref _lastHeartbeatTicks), TimeSpan.Zero);

    // ── 探针逻辑（在 ThreadPool 上运行）────────────────────────

    /// <summary>探针定时器回调</summary>
    void OnProbeTimerTick(object? state)
    {
        // A callback already queued when Stop or Dispose ran can still arrive, so this guard drops
        // it.
        if (!_running || _disposed || _dispatcher == null) return;

        try
        {
            long nowTicks = DateTimeOffset.UtcNow.Ticks;
            long lastHb   = Interlocked.Read(ref _lastHeartbeatTicks);

            // 计算距上次心跳的时间差（ms）
            long deltaMs = (nowTicks - lastHb) / TimeSpan.TicksPerMillisecond;
            long lastCooldownEnd = Interlocked.Read(ref _lastCooldownEndTicks);
            // Checked only when a new freeze or critical entry is about to be logged. Recovery
            // below does not depend on it.
            bool inCooldown = nowTicks < lastCooldownEnd;

            // ① 检测卡顿开始
            if (deltaMs >= FreezeThresholdMs && !inCooldown)
            {
                // On the first tick over the threshold, the detector enters the frozen state.
                // Later ticks of the same stall take the else branch.
                if (!_isFrozen)
                {
                    // 卡顿刚发生
                    _isFrozen = true;
                    Interlocked.Exchange(ref _freezeStartTicks, nowTicks);
                    Interlocked.Increment(ref _totalFreezeCount);

                    // Severity comes from the heartbeat age at detection. With the defaults, 700
                    // ms is Warning and 2,300 ms is Critical.
                    string severity = deltaMs >= CriticalThresholdMs ? "Critical" : "Warning";
                    Utils.Logger.Warning(
                        $"[FreezeDetector] ⚠ Dispatcher 卡顿检测 {severity}  delay={deltaMs}ms" +
                        $"  threshold={FreezeThresholdMs}ms",
                        nameof(OnProbeTimerTick));

                    // 异步写入卡顿日志
                    var evt = BuildFreezeEvent(deltaMs, recovered: false, severity);
                    // File writing and event handlers run on separate pool tasks, so the probe
                    // thread never blocks on disk I/O or on subscriber code.
                    _ = Task.Run(() => WriteFreezeLog(evt));

                    // 触发卡顿事件
                    _ = Task.Run(() => FreezeDetected?.Invoke(this, evt));

                    // 设置冷却时间
                    long cooldownEnd = nowTicks + (CooldownMs * TimeSpan.TicksPerMillisecond);
                    // With the default 3000 ms, cooldown ends 30,000,000 ticks after detection.
                    Interlocked.Exchange(ref _lastCooldownEndTicks, cooldownEnd);
                }
                else
                {
                    // 卡顿持续中：累计卡顿时长
                    long freezeStart = Interlocked.Read(ref _freezeStartTicks);
                    // Measured from detection time, not from the last heartbeat. With the
                    // defaults, a stall first seen at t=500 ms stays in cooldown until t=3500 ms,
                    // where totalFroze is 3000, so the first critical entry is written then and
                    // later ones follow at most once per 3000 ms.
                    long totalFroze = (nowTicks - freezeStart) / TimeSpan.TicksPerMillisecond;

                    if (totalFroze >= CriticalThresholdMs && !inCooldown)
                    {
                        // 卡顿已持续超过 critical 阈值
                        Utils.Logger.Warning(
                            $"[FreezeDetector] ⛔ Dispatcher 严重卡顿" +
                            $"  totalFrozen={totalFroze}ms（仍未恢复）",
                            nameof(OnProbeTimerTick));

                        long cooldownEnd = nowTicks + (CooldownMs * TimeSpan.TicksPerMillisecond);
                        Interlocked.Exchange(ref _lastCooldownEndTicks, cooldownEnd);

                        var evt = BuildFreezeEvent(totalFroze, recovered: false, severity: "Critical");
                        _ = Task.Run(() => WriteFreezeLog(evt));
                    }
                }
            }
            // ② 检测卡顿恢复
            else if (deltaMs < FreezeThresholdMs && _isFrozen)
            {
                _isFrozen = false;
                long freezeStart = Interlocked.Read(ref _freezeStartTicks);
                // Duration runs from detection to this tick, so it excludes the threshold time
                // that passed before detection.
                long freezeDuration = (nowTicks - freezeStart) / TimeSpan.TicksPerMillisecond;

                // The total grows only on recovery, so a stall still in progress is not included
                // in TotalFreezeMs or in Stop's summary.
                Interlocked.Add(ref _totalFreezeMs, freezeDuration);
                Utils.Logger.Info(
                    $"[FreezeDetector] ✓ Dispatcher 卡顿恢复  duration={freezeDuration}ms",
                    nameof(OnProbeTimerTick));

                string severity = freezeDuration >= CriticalThresholdMs ? "Critical" : "Warning";
                var evt = BuildFreezeEvent(freezeDuration, recovered: true, severity);
                _ = Task.Run(() => WriteFreezeLog(evt));
                _ = Task.Run(() => FreezeRecovered?.Invoke(this, evt));
            }

            // ③ 探针 → 写入当前时间到 _lastHeartbeatSentTicks
            Interlocked.Exchange(ref _lastHeartbeatSentTicks, nowTicks);

            // 发送一个低优先级心跳 action，如果被 Dispatcher 处理了
            // 表明 Dispatcher 没有卡顿
            _dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                (Action)(() =>
                {
                    // A new heartbeat is queued on every tick, including during a stall. The
                    // queued heartbeats all run once the Dispatcher drains, and the last one's
                    // timestamp is kept.
                    long heartbeatTime = DateTimeOffset.UtcNow.Ticks;
                    Interlocked.Exchange(ref _lastHeartbeatTicks, heartbeatTime);
                }));
        }
        catch (Exception ex)
        {
            Utils.Logger.Warning(
                $"[FreezeDetector] 探针异常（已捕获）: {ex.Message}",
                nameof(OnProbeTimerTick));
        }
    }

    // ── 卡顿日志写入 ─────────────────────────────────────────────

    /// <summary>构建卡顿事件对象</summary>
    static FreezeEvent BuildFreezeEvent(long durationMs, bool recovered, string severity)
    {
        // Memory and thread count stay 0 if the process query fails, so an event is still
        // produced.
        long memory = 0;
        int threads = 0;

        try
        {
            using var proc = Process.GetCurrentProcess();
            // Whole megabytes by integer division; for example 157,286,400 bytes becomes 150.
            memory = proc.WorkingSet64 / (1024 * 1024);
            threads = proc.Threads.Count;
        }
        catch { }

        // 尝试捕获线程堆栈（当前线程即为 Timer 线程）
        string threadDump = string.Empty;
        try
        {
            threadDump = CaptureThreadDump();
        }
        catch
        {
            threadDump = "（线程堆栈捕获失败）";
        }

        // StartTime is local time when the event is built, so for a recovery event it is the
        // recovery moment.
        return new FreezeEvent(
            StartTime:    DateTime.Now,
            Duration:     TimeSpan.FromMilliseconds(durationMs),
            Recovered:    recovered,
            MemoryMb:     memory,
            ThreadCount:  threads,
            ThreadDump:   threadDump,
            Severity:     severity);
    }

    /// <summary>捕获线程堆栈快照</summary>
    static string CaptureThreadDump()
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== ProbeThread StackTrace ===");

        // 捕获当前线程（探针线程）
        try
        {
            // Shows the probe's own call path through BuildFreezeEvent, not the stack of the
            // stalled Dispatcher thread.
            var stack = new StackTrace(fNeedFileInfo: true);
            sb.AppendLine(stack.ToString());
        }
        catch { sb.AppendLine("（无法获取）"); }

        // 统计线程池使用情况
        ThreadPool.GetAvailableThreads(out int workerAvail, out int ioAvail);
        ThreadPool.GetMaxThreads(out int workerMax, out int ioMax);

        sb.AppendLine($"=== ThreadPool ===");
        // In-use count is max minus available; for example max 32767 and available 32760 prints
        // 7/32767.
        sb.AppendLine($"Worker: {workerMax - workerAvail}/{workerMax} in use");
        sb.AppendLine($"IO:     {ioMax - ioAvail}/{ioMax}     in use");

        sb.AppendLine($"=== GC ===");
        try
        {
            var gcInfo = GC.GetGCMemoryInfo();
            sb.AppendLine($"Gen0: {GC.CollectionCount(0)}  Gen1: {GC.CollectionCount(1)}  Gen2: {GC.CollectionCount(2)}");
            // The division is done in whole megabytes before formatting, so the decimal place is
            // always zero.
            sb.AppendLine($"HeapSizeMb: {gcInfo.HeapSizeBytes / (1024 * 1024):F1}  FragmentedMb: {gcInfo.FragmentedBytes / (1024 * 1024):F1}");
        }
        catch { sb.AppendLine("（GC 信息获取失败）"); }

        return sb.ToString();
    }

    /// <summary>写入卡顿日志文件</summary>
    void WriteFreezeLog(FreezeEvent evt)
    {
        try
        {
            // Checked again on each write so logging continues if the folder was removed after
            // Start.
            EnsureLogDir();

            // One file per local calendar day; events after midnight go to a new file.
            string logFile = Path.Combine(FreezeLogDir, $"brinotro_freeze_{DateTime.Now:yyyyMMdd}.log");

            var sb = new StringBuilder();
            sb.AppendLine("┌" + new string('─', 60));
            sb.AppendLine($"│ [{evt.StartTime:HH:mm:ss.fff}] [{evt.Severity}]" +
                          $"  duration={evt.Duration.TotalMilliseconds:F0}ms" +
                          $"  recovered={evt.Recovered}");
            sb.AppendLine($"│ memory={evt.MemoryMb}MB  threads={evt.ThreadCount}");
            sb.AppendLine($"│ threshold={FreezeThresholdMs}ms  critical={CriticalThresholdMs}ms");
            // Counters are read without synchronization and may lag a concurrent tick by one
            // event.
            sb.AppendLine($"│ totalFreezeCount={_totalFreezeCount}  totalFreezeMs={_totalFreezeMs}");
            sb.AppendLine($"├" + new string('─', 60));

            // 线程堆栈（缩进显示）
            foreach (var line in evt.ThreadDump.Split('\n'))
            {
                // Drops the carriage return left by Windows line endings and skips blank lines so
                // the boxed layout stays unbroken.
                var trimmed = line.TrimEnd('\r');
                if (!string.IsNullOrEmpty(trimmed))
                    sb.AppendLine($"│ {trimmed}");
            }

            sb.AppendLine($"└" + new string('─', 60));
            sb.AppendLine();

            // Several write tasks can run at once, and the lock keeps their appends to the same
            // file from interleaving.
            lock (_logLock)
            {
                File.AppendAllText(logFile, sb.ToString(), Encoding.UTF8);
            }

            // 清理旧日志（保留 14 天）
            PruneOldFreezeLogs();
        }
        catch (Exception ex)
        {
            Utils.Logger.Warning($"[FreezeDetector] 写入卡顿日志失败: {ex.Message}",
                nameof(WriteFreezeLog));
        }
    }

    /// <summary>确保日志目录存在</summary>
    static void EnsureLogDir()
    {
        try
        {
            if (!Directory.Exists(FreezeLogDir))
                Directory.CreateDirectory(FreezeLogDir);
        }
        catch { }
    }

    /// <summary>清理 14 天前的卡顿日志</summary>
    static void PruneOldFreezeLogs()
    {
        try
        {
            var older = DateTime.Now.AddDays(-14);
            foreach (var f in Directory.GetFiles(FreezeLogDir, "brinotro_freeze_*.log"))
            {
                // Age comes from the last write time, not from the date in the file name.
                if (File.GetLastWriteTime(f) < older)
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch { }
    }

    // ── 释放 ─────────────────────────────────────────────────────

    public void Dispose()
    {
        // Setting _disposed before Stop makes Start and any racing tick return early, and a second
        // Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        Stop();
        try { _probeTimer?.Dispose(); } catch { }
        _probeTimer = null;
        Utils.Logger.Info("[FreezeDetector] 已释放", nameof(Dispose));
    }
}

/// <summary>卡顿事件记录类型</summary>
public sealed record FreezeEvent(
    DateTime StartTime,
    TimeSpan Duration,
    bool Recovered,
    long MemoryMb,
    int ThreadCount,
    string ThreadDump,
    string Severity);
