/*
 * Wraps the System.Speech synthesizer as an offline speech engine. WarmupAsync must run first: it
 * creates the synthesizer on a pool thread, logs the installed voices, picks an enabled Chinese
 * voice when there is one and marks the engine available. SynthesizeAsync then serialises requests
 * through a semaphore, maps rate and volume, renders 16 kHz 16-bit mono PCM into memory while
 * collecting viseme events as mouth-shape timings, and wraps the PCM in a WAV header. Failures and
 * cancellation give an empty result instead of throwing, streaming is refused, and DisposeAsync
 * waits for a running synthesis before it releases the synthesizer.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// Windows 原生 SAPI TTS 引擎包装器
///
/// 使用 .NET 的 System.Speech 命名空间
/// 优点：完全离线、无网络延迟
/// 缺点：不支持流式输出
/// </summary>
public sealed class WindowsSapiEngine : ITtsEngine
{
    private const string Tag = "[WinSapi]";

    public string Name { get; } = "sapi";
    public string DisplayName { get; } = "Windows 语音（离线）";
    /// <summary>
    /// False until WarmupAsync has succeeded, after a failed warmup, and after disposal.
    /// </summary>
    public bool IsAvailable => _available && !_disposed;
    public bool SupportsStreaming { get; } = false;
    public bool CanGeneratePhonemes { get; } = false;

    // ====================================================================
    // 初始化（同步；失败 set _available = false 并写日志，不崩溃）
    // ====================================================================
    private readonly SemaphoreSlim _lock = new(1, 1);
    private volatile bool _available;
    private volatile bool _disposed;
    private string _selectedVoice = "(未初始化)";

    /// <summary>
    /// Updated only on the success path of SynthesizeAsync, so empty, failed and cancelled requests
    /// are not counted in the average latency.
    /// </summary>
    private int _totalRequests;
    private long _totalLatencyMs;

    // ====================================================================
    // 本地 SAPI 合成器实例（WarmupAsync 时创建）
    // ====================================================================
    private SpeechSynthesizer? _synth;

    // ====================================================================
    // 首次加载（非阻塞）
    // ====================================================================
    public Task WarmupAsync(CancellationToken ct = default) =>
        Task.Run(InitSynth, ct);

    private void InitSynth()
    {
        try
        {
            _synth = new SpeechSynthesizer();
            var voices = _synth.GetInstalledVoices();

            // 列出可用语音包（对日志/排查很有帮助）
            Logger.Info($"{Tag} 可用语音包：");
            foreach (var v in voices)
                Logger.Info($"  · {v.VoiceInfo.Name}  lang={v.VoiceInfo.Culture}  gender={v.VoiceInfo.Gender}");

            // 优先选择中文女声
            var zh = voices
                .Where(v => v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "zh")
                .OrderBy(v => v.VoiceInfo.Gender == VoiceGender.Female ? 0 : 1)
                .FirstOrDefault();

            // zh is the first enabled voice whose two-letter language is "zh"; female voices are
            // ordered first, and because OrderBy is stable the installed order decides among
            // voices of the same gender.
            if (zh != null)
            {
                _synth.SelectVoice(zh.VoiceInfo.Name);
                _selectedVoice = zh.VoiceInfo.Name;
                Logger.Info($"{Tag} 已选中文语音: {_selectedVoice}");
            }
            else
            {
                _selectedVoice = _synth.Voice?.Name ?? "(系统默认)";
                Logger.Warning($"{Tag} 未找到中文语音包，使用系统默认: {_selectedVoice}");
                Logger.Warning($"{Tag} 提示：可在 Windows 设置 → 时间和语言 → 语音 中安装中文语音包");
            }

            // Set only after voice selection, so an exception from any earlier step leaves the
            // engine unavailable.
            _available = true;
            Logger.Info($"{Tag} SAPI 初始化完成  voice={_selectedVoice}");
        }
        catch (Exception ex)
        {
            // _synth may still hold the instance created above, but every synthesis path checks
            // _available first.
            _available = false;
            Logger.Warning($"{Tag} SAPI 初始化失败（System.Speech 不可用？）: {ex.Message}");
        }
    }

    // ====================================================================
    // 批量合成
    // ====================================================================
    public async Task<TtsSynthesisResult> SynthesizeAsync(string text, TtsSynthesisOptions opts, CancellationToken ct = default)
    {
        if (!_available || _disposed || string.IsNullOrWhiteSpace(text))
            return new TtsSynthesisResult { EngineUsed = Name };

        var sw = Stopwatch.StartNew();
        // Cancellation while waiting here throws out of the method, because the catch blocks only
        // cover the try below; the semaphore keeps the shared synthesizer's rate, volume, output
        // and event handler from being changed by two requests at once.
        await _lock.WaitAsync(ct);
        try
        {
            // Speak blocks until rendering ends, so it runs on a pool thread.
            var (audio, phonemes) = await Task.Run(() => SynthesizeInternal(text, opts), ct);
            sw.Stop();

            Interlocked.Increment(ref _totalRequests);
            Interlocked.Add(ref _totalLatencyMs, sw.ElapsedMilliseconds);

            // Integer division: 50000 bytes logs as 48KB.
            Logger.Info($"{Tag} 合成完成  {audio.Length/1024}KB  latency={sw.ElapsedMilliseconds}ms");

            return new TtsSynthesisResult
            {
                Audio         = audio,
                AudioFormat   = "wav",
                DurationMs    = EstimateDurationMs(audio),
                Phonemes      = phonemes,
                EngineUsed    = Name,
                LatencyMs     = sw.ElapsedMilliseconds,
            };
        }
        catch (OperationCanceledException) { return new TtsSynthesisResult { EngineUsed = Name }; }
        catch (Exception ex)
        {
            Logger.Warning($"{Tag} 合成失败: {ex.Message}");
            return new TtsSynthesisResult { EngineUsed = Name };
        }
        finally { _lock.Release(); }
    }

    private (byte[] wav, TtsPhonemeEvent[] phonemes) SynthesizeInternal(string text, TtsSynthesisOptions opts)
    {
        // Null when warmup never created a synthesizer or after disposal; the result is then an
        // empty WAV-less pair.
        if (_synth is null) return (Array.Empty<byte>(), Array.Empty<TtsPhonemeEvent>());

        // SAPI rate: -10(最慢) ~ 10(最快), 0=中速
        // 映射公式：rate_sapi = round((opts.Rate - 1) * 10), clamp to -10~10
        int sapiRate = (int)Math.Round((opts.Rate - 1.0f) * 10);
        // Example: Rate 1.5 gives round(5) = 5; Rate 0.5 gives -5; Rate 3.0 gives 20, clamped to
        // 10.
        sapiRate = Math.Clamp(sapiRate, -10, 10);
        _synth.Rate = sapiRate;

        // 音量 0~100, 映射 opts.Volume(0.0~1.0)
        int vol = (int)(opts.Volume * 100);
        // The cast truncates, so 0.555 gives 55; 1.5 gives 150, clamped to 100.
        vol = Math.Clamp(vol, 0, 100);
        _synth.Volume = vol;

        var wordEvents = new List<TtsPhonemeEvent>();

        // VisemeReached 事件 → 转换为口型事件
        EventHandler<VisemeReachedEventArgs> onViseme = (s, e) =>
        {
            // AudioPosition is the viseme's offset in the rendered audio; a viseme at 1200 ms
            // lasting 80 ms becomes StartMs 1200, EndMs 1280.
            var posMs = (long)e.AudioPosition.TotalMilliseconds;
            wordEvents.Add(new TtsPhonemeEvent
            {
                Phoneme = MapVisemeToAiueo(e.Viseme),
                StartMs = (int)posMs,
                EndMs   = (int)(posMs + e.Duration.TotalMilliseconds),
            });
        };
        // Attached before Speak and removed in the finally block so handlers do not pile up on the
        // shared synthesizer across calls.
        _synth.VisemeReached += onViseme;

        // 合成到 MemoryStream
        using var ms = new MemoryStream();
        // Sample rate 16000, 16 bits, one channel, 32000 bytes per second, block align 2; these
        // values must match the header written by WrapPcmInWavHeader and the constants in
        // EstimateDurationMs.
        var pcmFmt = new SpeechAudioFormatInfo(
            EncodingFormat.Pcm,      // 16kHz 16bit 单声道 PCM
            16000, 16, 1, 16000 * 1 * 2, 2, null);
        _synth.SetOutputToAudioStream(ms, pcmFmt);
        try
        {
            _synth.Speak(text);
            // Detaches the memory stream so the synthesizer stops writing to it before it is
            // disposed at the end of this method.
            _synth.SetOutputToNull();
        }
        finally
        {
            _synth.VisemeReached -= onViseme;
        }

        return (WrapPcmInWavHeader(ms.ToArray(), 16000, 16, 1), wordEvents.ToArray());
    }

    /// <summary>
    /// 流式合成（不支持，调用方应回退到 SynthesizeAsync）
    /// </summary>
    public async IAsyncEnumerable<TtsAudioFrame> StreamAsync(string text, TtsSynthesisOptions opts,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        await Task.CompletedTask;
        // As an async iterator this throws only when the caller first calls MoveNextAsync, not
        // when StreamAsync is called.
        throw new NotSupportedException($"{Name} 不支持流式输出，请回退到 SynthesizeAsync");
#pragma warning disable CS0162
        yield break;
#pragma warning restore CS0162
    }

    // ====================================================================
    // VISEME → AIUEO 映射
    // ====================================================================
    private static string MapVisemeToAiueo(int viseme) => viseme switch
    {
        0  => "_",
        1  => "ae",
        2  => "aa",
        3  => "ao",
        4  => "eh",
        5  => "er",
        6  => "iy",
        7  => "uw",
        8  => "ow",
        9  => "aw",
        10 => "oy",
        11 => "ay",
        12 => "h",
        13 => "r",
        14 => "d",
        15 => "s",
        16 => "sh",
        17 => "th",
        18 => "f",
        19 => "d",
        20 => "g",
        21 => "m",
        _ => "_",
    };

    // ====================================================================
    // WAV 数据包装（SAPI 输出纯裸 PCM，需要自己加 RIFF 头给播放器）
    // ====================================================================
    private static byte[] WrapPcmInWavHeader(byte[] pcmData, int sampleRate, int bitsPerSample, int channels)
    {
        // For the 16000/16/1 format: byteRate = 32000, blockAlign = 2.
        int byteRate   = sampleRate * channels * bitsPerSample / 8;
        int blockAlign = channels * bitsPerSample / 8;
        int dataSize   = pcmData.Length;
        // RIFF size counts everything after its own 8-byte header: 36 header bytes plus the data,
        // so 32000 PCM bytes give 32036.
        int chunkSize  = 36 + dataSize;

        using var ms = new MemoryStream(44 + dataSize);
        using var w  = new BinaryWriter(ms);
        // RIFF 头
        w.Write((byte)'R'); w.Write((byte)'I'); w.Write((byte)'F'); w.Write((byte)'F');
        // BinaryWriter writes int and short values little-endian, as the RIFF format requires.
        w.Write(chunkSize);
        w.Write((byte)'W'); w.Write((byte)'A'); w.Write((byte)'V'); w.Write((byte)'E');
        // fmt 子块
        w.Write((byte)'f'); w.Write((byte)'m'); w.Write((byte)'t'); w.Write((byte)' ');
        w.Write(16);                             // subchunk1 size
        w.Write((short)1);                       // audio format = PCM
        w.Write((short)channels);
        w.Write(sampleRate);
        w.Write(byteRate);
        w.Write((short)blockAlign);
        w.Write((short)bitsPerSample);
        // data 子块
        w.Write((byte)'d'); w.Write((byte)'a'); w.Write((byte)'t'); w.Write((byte)'a');
        w.Write(dataSize);
        w.Write(pcmData);
        return ms.ToArray();
    }

    /// <summary>
    /// Assumes the 44-byte header and 16 kHz 16-bit mono format produced by WrapPcmInWavHeader.
    /// </summary>
    private static int EstimateDurationMs(byte[] wavBytes)
    {
        if (wavBytes.Length <= 44) return 0;
        int dataSize = wavBytes.Length - 44;
        // Example: 32044 bytes leave 32000 data bytes, which is 1000 ms at 32000 bytes per second.
        return (int)(dataSize * 1000L / (16000L * 2));  // 16-16-mono
    }

    public string GetStatus()
    {
        // Integer average: 3 requests totalling 1000 ms show 333ms.
        var avg = _totalRequests > 0 ? _totalLatencyMs / _totalRequests : 0;
        return $"[{Name}] available={IsAvailable}  voice={_selectedVoice}  requests={_totalRequests}  avgLatency={avg}ms";
    }

    public async ValueTask DisposeAsync()
    {
        // Flags are set before waiting so new SynthesizeAsync calls return an empty result at once
        // and a second dispose returns early.
        if (_disposed) return;
        _disposed = true;
        _available = false;
        // Waits for a running SynthesizeAsync to finish before the synthesizer is disposed; the
        // lock stays undisposed so queued requests can still release it.
        await _lock.WaitAsync().ConfigureAwait(false);
        // Exceptions from the synthesizer's Dispose are ignored so the semaphore below is still
        // released.
        try { _synth?.Dispose(); } catch { }
        _synth = null;
        _lock.Release();
        Logger.Info($"{Tag} 已释放");
    }
}
