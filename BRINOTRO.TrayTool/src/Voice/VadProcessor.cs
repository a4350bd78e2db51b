/*
 * Splits a stream of mono float PCM into 512-sample chunks, scores each chunk by energy and groups
 * voiced chunks into speech segments raised through OnSpeechSegment. Feed buffers input and
 * processes each full chunk; a segment opens at the first chunk at or above the threshold and
 * closes after enough quiet chunks, or when Flush forces the end. InitializeAsync marks the ONNX
 * path unavailable, so both scoring branches run the same RMS score.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// VAD（Voice Activity Detection）语音活动检测
///
/// 原理：输入按 512 样本帧（≈32ms@16kHz）切分 → 每帧输出 0~1 浮点语音得分
///
/// 用途：ASR 前置裁剪——仅当 VAD 检测到有效语音时才送入 ASR 推理，
///       同时降低无声段的 CPU 消耗
///
/// 当前模式：ONNX VAD 不可用，使用简单能量阈值检测（RMS）
/// </summary>
public sealed class VadProcessor : IDisposable
{
    // ── 配置 ──────────────────────────────────────────────────
    private readonly float _threshold;      // 语音概率阈值（0.0~1.0）
    private readonly int _silenceMs;        // 静音 N ms 后视为语音段结束
    /// <summary>
    /// Used both to turn the silence time into a chunk count and to compute DurationMs.
    /// </summary>
    private readonly int _sampleRate;

    // ── 状态 ──────────────────────────────────────────────────
    private bool _isAvailable;  // ONNX VAD 模型是否可用
    private bool _disposed;
    private bool _inSpeech;             // 当前是否处于语音段内
    private int _silenceCount;          // 连续静音帧计数

    // ── 事件 ──────────────────────────────────────────────────

    /// <summary>检测到完整语音段（静音超时或 Flush 结束）时触发</summary>
    public event Action<VadSpeechSegment>? OnSpeechSegment;

    // ── 构造 ──────────────────────────────────────────────────

    private readonly List<float> _buffer = new();
    /// <summary>
    /// Holds every chunk from the first voiced one onward, including trailing quiet chunks, so
    /// segments include their silence tail.
    /// </summary>
    private readonly List<float> _speechSamples = new();
    private const int ChunkSamples = 512; // 输入帧大小

    /// <summary>
    /// With the defaults a chunk is voiced when its RMS is at least 0.05, and 800 ms of silence at
    /// 16 kHz is 25 chunks.
    /// </summary>
    public VadProcessor(float threshold = 0.5f, int silenceMs = 800, int sampleRate = 16000)
    {
        _threshold = threshold;
        _silenceMs = silenceMs;
        _sampleRate = sampleRate;
    }

    // ── 属性 ──────────────────────────────────────────────────

    /// <summary>模型文件是否已加载且可用</summary>
    public bool IsOnnxAvailable => _isAvailable;

    // ── 初始化 ─────────────────────────────────────────────────

    /// <summary>
    /// 初始化 VAD（当前使用能量检测，ONNX 标记为不可用）。
    /// 不抛异常。
    /// </summary>
    public Task InitializeAsync()
    {
        try
        {
            // Always false, so IsOnnxAvailable is false and scoring always uses energy.
            _isAvailable = false;
        }
        catch (Exception)
        {
            _isAvailable = false;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// 喂入一帧 PCM 音频（原始 float，单声道，16kHz）。
    /// 内部攒够 512 样本后运行 VAD 推理，达到静音阈值时触发 OnSpeechSegment。
    /// </summary>
    public void Feed(float[] samples)
    {
        if (_disposed) return;
        _buffer.AddRange(samples);

        // Only whole chunks are processed: feeding 1200 samples scores two chunks and leaves 176
        // for the next Feed or Flush.
        while (_buffer.Count >= ChunkSamples)
        {
            float[] chunk = _buffer.GetRange(0, ChunkSamples).ToArray();
            _buffer.RemoveRange(0, ChunkSamples);
            ProcessChunk(chunk);
        }
    }

    /// <summary>
    /// 强制结束当前语音段（StopAsync 时调用）
    /// </summary>
    public void Flush()
    {
        // Flush 前先将剩余采样（不足 ChunkSamples 的尾部）pad 成完整 chunk 再 ProcessChunk
        // 否则尾部语音会被丢弃
        if (_buffer.Count > 0)
        {
            // Pads the leftover samples with zeros to 512, which lowers the chunk's RMS.
            while (_buffer.Count < ChunkSamples)
                _buffer.Add(0f); // 静音 pad
            float[] tail = _buffer.GetRange(0, ChunkSamples).ToArray();
            _buffer.Clear();
            // forceEnd only closes a segment on a quiet chunk; a voiced tail leaves _inSpeech true
            // for the check after this.
            ProcessChunk(tail, forceEnd: true);
        }
        // 若 ProcessChunk(forceEnd=true) 已触发 EndSpeech，_inSpeech 必为 false，无需重复调用
        if (_inSpeech) EndSpeech();
    }

    /// <summary>重置内部状态（每次 StartAsync 开始时调用）</summary>
    public void Reset()
    {
        // Drops buffered audio without raising a segment.
        _buffer.Clear();
        _inSpeech = false;
        _silenceCount = 0;
        _speechSamples.Clear();
    }

    // ── 私有 ──────────────────────────────────────────────────

    private int SilenceChunks => _silenceMs * _sampleRate / 1000 / ChunkSamples;

    /// <summary>
    /// Quiet chunks before speech are discarded; once speech has started every chunk is kept, and a
    /// voiced chunk resets the silence count.
    /// </summary>
    private void ProcessChunk(float[] chunk, bool forceEnd = false)
    {
        // 推理（降级模式：能量检测）
        float score = _isAvailable ? InferSilero(chunk) : EnergyScore(chunk);

        if (score >= _threshold)
        {
            if (!_inSpeech)
            {
                _inSpeech = true;
                Logger.Debug($"[VAD] 语音开始（score={score:F3} >= threshold={_threshold:F2}）");
            }
            _silenceCount = 0;
            _speechSamples.AddRange(chunk);
        }
        else
        {
            if (_inSpeech)
            {
                _speechSamples.AddRange(chunk);
                _silenceCount++;
                // With the defaults the 25th consecutive quiet chunk closes the segment; silenceMs
                // of 20 gives 0 chunks, so the first quiet chunk closes it.
                if (_silenceCount >= SilenceChunks || forceEnd)
                    EndSpeech();
            }
        }
    }

    private void EndSpeech()
    {
        if (_speechSamples.Count == 0)
        {
            _inSpeech = false;
            _silenceCount = 0;
            return;
        }

        // For example, 16000 samples at 16 kHz give 1000 ms.
        double durationMs = _speechSamples.Count * 1000.0 / _sampleRate;
        var segment = new VadSpeechSegment
        {
            Samples = _speechSamples.ToArray(),
            DurationMs = durationMs
        };

        Logger.Info($"[VAD] 语音片段触发：{_speechSamples.Count} 样本 / {durationMs:F0}ms" +
                    $"（阈值={_threshold:F2}，模式={(_isAvailable ? "Silero" : "energy-fallback")}）");

        // State is cleared before the event, so a handler that calls Feed starts fresh; the
        // segment already holds its own array.
        _speechSamples.Clear();
        _inSpeech = false;
        _silenceCount = 0;
        OnSpeechSegment?.Invoke(segment);
    }

    /// <summary>能量检测降级模式：RMS → 0~1 得分</summary>
    private static float EnergyScore(float[] chunk)
    {
        float sum = 0;
        foreach (float s in chunk) sum += s * s;
        // Chunks are always 512 samples here; an RMS of 0.05 maps to 0.5 and anything at or above
        // 0.1 maps to 1.
        float rms = MathF.Sqrt(sum / chunk.Length);
        // 映射到 0~1（RMS × 10，截断到 1）
        return Math.Clamp(rms * 10f, 0f, 1f);
    }

    private float InferSilero(float[] chunk)
    {
        // 返回 0~1 语音得分（当前退回能量检测）
        return EnergyScore(chunk);
    }

    // ── IDisposable ───────────────────────────────────────────

    public void Dispose()
    {
        // Only sets the flag, after which Feed ignores input.
        if (_disposed) return;
        _disposed = true;
    }
}

/// <summary>一段完整的语音片段（VAD 输出）</summary>
public sealed class VadSpeechSegment
{
    /// <summary>PCM 采样（float）</summary>
    public float[] Samples { get; init; } = System.Array.Empty<float>();

    /// <summary>片段时长（毫秒）</summary>
    public double DurationMs { get; init; }
}
