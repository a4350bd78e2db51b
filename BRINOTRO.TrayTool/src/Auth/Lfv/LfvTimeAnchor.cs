/*
 * Keeps a persisted LFV time anchor. SetAnchor records an anchor UTC time together with a
 * Stopwatch reading, and UpdateLastBlockWritten stamps block writes. Evaluate compares elapsed
 * wall-clock time with elapsed monotonic time to report elapsed days, clock rollback, drift and a
 * confidence factor. Every public method takes one lock and reads state through a lazily filled
 * cache. Changes are written as indented JSON under the roaming application data folder by way of
 * a temporary file.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Auth.Lfv;

/// <summary>时间锚状态</summary>
public sealed class LfvAnchorState
{
    [JsonPropertyName("lastNvsAnchorUtcMs")]
    public long LastNvsAnchorUtcMs { get; set; }

    /// <summary>
    /// A Stopwatch-based millisecond reading taken with the anchor; Evaluate uses it only when the
    /// anchor was set during this process.
    /// </summary>
    [JsonPropertyName("lastNvsAnchorMono")]
    public long LastNvsAnchorMono { get; set; }

    /// <summary>
    /// Stored as a round-trip ("O") string, defaulting to DateTime.MinValue; the RoundtripKind
    /// parse keeps the UTC kind.
    /// </summary>
    [JsonPropertyName("lastBlockWrittenUtc")]
    public string LastBlockWrittenUtc { get; set; } = DateTime.MinValue.ToString("O");

    /// <summary>解析为 DateTime</summary>
    [JsonIgnore]
    public DateTime LastBlockWrittenUtcDateTime
        => DateTime.Parse(LastBlockWrittenUtc, null, System.Globalization.DateTimeStyles.RoundtripKind);

    /// <summary>是否已初始化（锚点已设置）</summary>
    [JsonIgnore]
    public bool IsInitialized => LastNvsAnchorUtcMs > 0;
}

/// <summary>单次评估的窗口时间结果</summary>
public sealed record LfvTimeEvaluation(
    /// <summary>从锚点到现在，已过去的天数</summary>
    double ElapsedDays,
    /// <summary>系统时钟回拨 (true)</summary>
    bool ClockRollbackDetected,
    /// <summary>UTC 与单调时钟偏差超过阈值视为异常</summary>
    bool MonoDriftDetected,
    /// <summary>UTC 流逝与单调时钟流逝之差（秒）</summary>
    double DriftSeconds,
    /// <summary>评估置信度因子：0.0~1.0，回拨或偏差过大时降低</summary>
    double ConfidenceFactor);

public static class LfvTimeAnchor
{
    private static readonly string AnchorPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BRINOTRO", "lfv", "lfv_anchor.json");

    /// <summary>
    /// Both values are captured when the class is first initialized; anchors at or after this UTC
    /// time count as set in this process, so their Stopwatch readings share one base.
    /// </summary>
    private static readonly long _processStartMono = GetMonoMs();
    private static readonly long _processStartUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private static readonly object _lock = new();

    /// <summary>UTC 与单调时钟偏差 > 此值视为异常</summary>
    private const double DriftWarnThresholdSec = 300.0; // 5 min
    /// <summary>
    /// Drift above this lowers confidence to 0.85; drift between 300 s and 600 s only logs a
    /// warning and sets MonoDriftDetected.
    /// </summary>
    private const double DriftPenaltyThresholdSec = 600.0; // 10 min

    /// <summary>
    /// Once set, LoadOrCreate returns this object and never re-reads the file; writers mutate it in
    /// place before calling Persist.
    /// </summary>
    private static LfvAnchorState? _cachedState;

    /// <summary>
    /// 设置锚点
    /// </summary>
    public static void SetAnchor(long nvsAnchorUtcMs)
    {
        lock (_lock)
        {
            var state = LoadOrCreate();
            state.LastNvsAnchorUtcMs = nvsAnchorUtcMs;
            state.LastNvsAnchorMono = GetMonoMs();
            // Persist only logs failures, so the new anchor still takes effect in memory when the
            // write fails.
            Persist(state);
            _cachedState = state;
        }

        Logger.Info($"[LfvTimeAnchor] 锚点已更新 utc={DateTimeOffset.FromUnixTimeMilliseconds(nvsAnchorUtcMs):O}");
    }

    /// <summary>
    /// 更新最后区块写入时间
    /// </summary>
    public static void UpdateLastBlockWritten()
    {
        lock (_lock)
        {
            var state = LoadOrCreate();
            state.LastBlockWrittenUtc = DateTime.UtcNow.ToString("O");
            Persist(state);
            _cachedState = state;
        }
    }

    /// <summary>
    /// 评估当前窗口时间状态
    /// </summary>
    public static LfvTimeEvaluation Evaluate()
    {
        lock (_lock)
        {
            var state = LoadOrCreate();

            // With no anchor, the result has zero elapsed days and a confidence of 0, not 1.0.
            if (!state.IsInitialized)
                return new LfvTimeEvaluation(0, false, false, 0, 0);

            long utcNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long monoNow = GetMonoMs();

            // 经过时间（UTC 差值）
            long UtcElapsedMs = utcNow - state.LastNvsAnchorUtcMs;
            // A wall clock earlier than the anchor counts as rollback, and elapsed time is clamped
            // to zero.
            bool rollback = UtcElapsedMs < 0;

            if (rollback)
            {
                Logger.Warning($"[LfvTimeAnchor] 检测到系统时钟回拨！elapsed_utc_ms={UtcElapsedMs}");
                UtcElapsedMs = 0;
            }

            // 单调时间差用于计算真实流逝
            bool anchorAfterStart = state.LastNvsAnchorUtcMs >= _processStartUtcMs;
            double driftSeconds = 0;
            bool monoDrift = false;

            // Drift is measured only when both Stopwatch readings come from this process and no
            // rollback occurred; otherwise driftSeconds stays 0.
            if (anchorAfterStart && !rollback)
            {
                long monoElapsed = monoNow - state.LastNvsAnchorMono;
                // A positive value means the wall clock ran ahead of the Stopwatch: 3,600,000 ms
                // of UTC time against 3,000,000 ms of monotonic time gives +600 s, which warns but
                // is not above the penalty threshold.
                driftSeconds = (UtcElapsedMs - monoElapsed) / 1000.0;

                monoDrift = Math.Abs(driftSeconds) > DriftWarnThresholdSec;
                if (monoDrift)
                    Logger.Warning($"[LfvTimeAnchor] UTC 与单调时钟偏差 {driftSeconds:+0.0;-0.0}s（阈值 {DriftWarnThresholdSec}s）— 可能发生休眠或 VM 暂停");
            }

            double confidence = 1.0;
            // Rollback gives 0.6, and otherwise drift above 600 s gives 0.85; because of the
            // else-if, the two penalties never combine.
            if (rollback) confidence *= 0.6;
            else if (Math.Abs(driftSeconds) > DriftPenaltyThresholdSec) confidence *= 0.85;

            return new LfvTimeEvaluation(
                ElapsedDays: Math.Max(0, UtcElapsedMs) / (1000.0 * 3600.0 * 24),
                ClockRollbackDetected: rollback,
                MonoDriftDetected: monoDrift,
                DriftSeconds: driftSeconds,
                ConfidenceFactor: confidence
            );
        }
    }

    /// <summary>
    /// 获取锚点状态（用于诊断）
    /// </summary>
    public static LfvAnchorState GetState()
    {
        lock (_lock)
        {
            // Returns the cached instance itself, so changes made by a caller affect later
            // evaluations and writes.
            return LoadOrCreate();
        }
    }

    // ====================================================================
    // 内部工具
    // ====================================================================

    private static long GetMonoMs()
        => (long)(System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency);

    private static LfvAnchorState LoadOrCreate()
    {
        // The file is read only until the cache is filled.
        if (_cachedState != null) return _cachedState;
        try
        {
            if (File.Exists(AnchorPath))
            {
                var json = File.ReadAllText(AnchorPath);
                var state = JsonSerializer.Deserialize<LfvAnchorState>(json);
                // A null deserialization, like a read or parse error, falls through to a fresh
                // default state.
                if (state != null) { _cachedState = state; return state; }
            }
        }
        catch (Exception ex) { Logger.Warning($"[LfvTimeAnchor] 锚点文件读取失败: {ex.Message}"); }

        // The default has anchor 0, so it reports as not initialized; it is cached but not written
        // until a setter persists it.
        _cachedState = new LfvAnchorState();
        return _cachedState;
    }

    private static void Persist(LfvAnchorState state)
    {
        try
        {
            var dir = Path.GetDirectoryName(AnchorPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous anchor file in place rather than a truncated one.
            var tmp = AnchorPath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, AnchorPath, overwrite: true);
        }
        catch (Exception ex) { Logger.Warning($"[LfvTimeAnchor] 锚点持久化失败: {ex.Message}"); }
    }
}
