/*
 * Turns text into speech on the local sound device, one utterance at a time. PlayAsync stops any
 * current playback, takes a one-slot semaphore and hands off to PlayInternalAsync. That method
 * asks the supplied engine for audio bytes and plays them through NAudio in PlayBytesAsync. If
 * there is no engine, the engine is unavailable, or synthesis fails or returns no audio, it speaks
 * the text with the System.Speech synthesizer instead. The live cancellation source and wave
 * output sit in fields so that StopCurrent can abort from any thread. Progress and errors leave
 * through StatusChanged as short status strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Utils;
using NAudio.Wave;

namespace BRINOTRO.TrayTool.Voice.Tts
{
    /// <summary>
    /// 本地优先 TTS 播放器：
    /// 1. 使用注入的 ITtsEngine 合成音频字节流。
    /// 2. 用 NAudio 播放 MP3/WAV 字节。
    /// 3. 当前引擎不可用或合成失败时：降级到 SAPI（PlayViaSapi）。
    ///
    /// 线程模型：
    ///   所有公共方法可从任意线程调用。
    ///   同一时间只播放一条，新的播放会先停止当前播放。
    ///
    /// 使用方式：
    ///   var player = TtsLocalPlayer.Instance;
    ///   await player.PlayAsync(text, engine, options);
    /// </summary>
    public sealed class TtsLocalPlayer : IDisposable
    {
        private const string Tag = "[TtsLocalPlayer]";

        /// <summary>共享实例（延迟初始化）</summary>
        public static TtsLocalPlayer Instance => _lazy.Value;
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode builds the instance once, even if several threads
        /// read Instance together on first use.
        /// </summary>
        private static readonly Lazy<TtsLocalPlayer> _lazy = new(() => new TtsLocalPlayer());

        // ── 状态事件 ──────────────────────────────────────────
        public event Action<string>? StatusChanged;

        // ── 播放控制 ──────────────────────────────────────────
        private readonly SemaphoreSlim _playLock = new(1, 1);          // 确保同时只播放一条
        /// <summary>
        /// Cancellation source of the play in progress; StopCurrent cancels it to abort synthesis,
        /// the wait for playback, or the SAPI hand-off before it starts.
        /// </summary>
        private CancellationTokenSource? _playCts;
        /// <summary>
        /// Set only while PlayBytesAsync is playing and cleared in its finally, so StopCurrent and
        /// Dispose reach the live device and decoder.
        /// </summary>
        private IWavePlayer? _waveOut;
        private WaveStream? _waveStream;
        /// <summary>
        /// Volatile so a Dispose on one thread is seen by PlayAsync's early check on another.
        /// </summary>
        private volatile bool _disposed;

        /// <summary>
        /// Private, so Instance is the only way to obtain a player.
        /// </summary>
        private TtsLocalPlayer() { }

        // ════════════════════════════════════════════════════════
        // 公共 API
        // ════════════════════════════════════════════════════════

        /// <summary>
        /// 将文本转为语音并播放（本地音频，不经过麦克风）。
        /// 若合成失败，自动降级到 SAPI5（按 options.Rate 调速）。
        /// </summary>
        public async Task<bool> PlayAsync(
            string text,
            ITtsEngine? engine = null,
            TtsSynthesisOptions? options = null,
            CancellationToken ct = default)
        {
            if (_disposed) return false;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // 停止当前播放（如有）
            await StopCurrentAsync();

            // Linked so either the caller's token or StopCurrent cancels this play.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Published before waiting on the lock so StopCurrent on another thread can cancel
            // this play.
            _playCts = linked;

            // A cancellation while waiting here reaches the caller as OperationCanceledException,
            // because this wait sits outside the try.
            await _playLock.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                // A null options argument becomes a default TtsSynthesisOptions, so the inner
                // methods never see null.
                return await PlayInternalAsync(text, engine, options ?? new TtsSynthesisOptions(), linked.Token);
            }
            catch (OperationCanceledException)
            {
                Logger.Debug("[TtsLocalPlayer] 播放已取消");
                StatusChanged?.Invoke("已停止");
                return false;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[TtsLocalPlayer] 播放异常: {ex.Message}");
                StatusChanged?.Invoke($"错误: {ex.Message}");
                return false;
            }
            finally
            {
                // Reached only after WaitAsync succeeded, so every path out of the try returns the
                // single slot exactly once.
                _playLock.Release();
            }
        }

        /// <summary>停止当前播放（如正在播放）</summary>
        public void StopCurrent()
        {
            try
            {
                // Cancel first so an awaiting PlayBytesAsync completes as cancelled. Stop then
                // halts the device. Any exception from either call is swallowed, so stopping never
                // throws.
                _playCts?.Cancel();
                _waveOut?.Stop();
            }
            catch { }
        }

        /// <summary>
        /// Acquiring and releasing the lock at once is only a wait for the running play to leave
        /// its critical section. After 3 s it returns anyway, without holding the lock.
        /// </summary>
        public async Task StopCurrentAsync()
        {
            StopCurrent();
            // 等待当前播放退出（最多 3s）
            if (await _playLock.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false))
                _playLock.Release();
        }

        // ════════════════════════════════════════════════════════
        // 内部：合成 + 播放
        // ════════════════════════════════════════════════════════

        private async Task<bool> PlayInternalAsync(
            string text,
            ITtsEngine? engine,
            TtsSynthesisOptions options,
            CancellationToken ct)
        {
            // ── 1. 合成阶段 ───────────────────────────────────
            byte[]? audioBytes = null;
            string audioFormat = "wav";
            // Stays null only when no engine was passed. That selects the plain "SAPI 播放中…" status
            // and logs "no engine".
            string? engineFailReason = null;   // 记录引擎失败原因，供 SAPI 降级时显示

            // Three cases: a usable engine is asked to synthesize, an unavailable one only records
            // a reason, and a null engine goes straight to SAPI.
            if (engine != null && engine.IsAvailable)
            {
                StatusChanged?.Invoke($"合成中… ({engine.DisplayName})");
                // The range logs at most the first 30 characters; a 50-character text logs
                // characters 0–29, and a 12-character text is logged whole.
                Logger.Info($"{Tag} 使用引擎 [{engine.Name}] 合成: \"{text[..Math.Min(30, text.Length)]}\"");

                try
                {
                    var result = await engine.SynthesizeAsync(text, options, ct).ConfigureAwait(false);
                    // A success flag with zero audio bytes still counts as failure and leads to
                    // SAPI.
                    if (result.IsSuccess && result.Audio.Length > 0)
                    {
                        audioBytes  = result.Audio;
                        audioFormat = result.AudioFormat;
                        Logger.Info($"{Tag} 合成成功  bytes={audioBytes.Length}  format={audioFormat}  engine={result.EngineUsed}  latency={result.LatencyMs}ms");
                    }
                    else
                    {
                        // 引擎返回但合成失败（无音频数据或带错误信息）
                        engineFailReason = string.IsNullOrEmpty(result.ErrorMessage)
                            ? $"{engine.Name} 合成失败（无音频数据）"
                            : result.ErrorMessage;
                        Logger.Warning($"{Tag} 引擎合成失败: {engineFailReason}，降级到 SAPI");
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Any other exception is swallowed and leads to SAPI. Cancellation was
                    // rethrown by the catch above, so a stop never triggers the fallback.
                    engineFailReason = ex.Message;
                    Logger.Warning($"{Tag} 引擎合成异常: {ex.Message}，降级到 SAPI");
                }
            }
            else if (engine != null && !engine.IsAvailable)
            {
                engineFailReason = $"{engine.Name} 引擎不可用（Warmup 未完成或凭证无效）";
                Logger.Warning($"{Tag} {engineFailReason}，降级到 SAPI");
            }

            // Checked before either path starts, so a stop during synthesis plays nothing.
            ct.ThrowIfCancellationRequested();

            // ── 2. NAudio 字节播放 ────────────────────────────
            if (audioBytes != null && audioBytes.Length > 0)
            {
                // The byte path's result is returned as is, so SAPI runs only when no audio bytes
                // were obtained.
                return await PlayBytesAsync(audioBytes, audioFormat, ct).ConfigureAwait(false);
            }

            // ── 3. 降级路径：SAPI5 ──
            // 将引擎失败原因传入状态文字，便于用户排查为什么退回了 SAPI5
            var sapiStatus = engineFailReason != null
                ? $"SAPI 降级（{engineFailReason}）"
                : "SAPI 播放中…";

            Logger.Info($"{Tag} 降级到 SAPI 同步播放  reason={engineFailReason ?? "no engine"}");
            StatusChanged?.Invoke(sapiStatus);
            // PlayViaSapi blocks until speech ends, so it runs on a pool thread. The token only
            // keeps the delegate from starting when it is already cancelled.
            return await Task.Run(() => PlayViaSapi(text, options.Rate), ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Decodes the bytes and plays them on a fresh WaveOutEvent, completing when the device
        /// raises PlaybackStopped or ct fires. It returns true on a normal end and false when the
        /// format can't be decoded or playback fails. Cancellation is rethrown.
        /// </summary>
        private async Task<bool> PlayBytesAsync(byte[] bytes, string format, CancellationToken ct)
        {
            StatusChanged?.Invoke("播放中…");

            WaveStream? reader   = null;
            WaveOutEvent? waveOut = null;
            // Asynchronous continuations keep the code after the await from running inline, either
            // on NAudio's callback thread inside PlaybackStopped or on the thread that calls
            // Cancel.
            TaskCompletionSource<bool>? tcs =
                new(TaskCreationOptions.RunContinuationsAsynchronously);

            try
            {
                // Wraps the array without copying it; the decoder reads from this stream.
                var ms = new MemoryStream(bytes);

                // 解码器
                reader = format.ToLowerInvariant() switch
                {
                    "mp3"  => new Mp3FileReaderBase(ms, wf => new AcmMp3FrameDecompressor(wf)),
                    "wav"  => new WaveFileReader(ms),
                    _      => TryCreateReader(ms, bytes)
                };

                // Null comes only from TryCreateReader, for an unknown format label whose header
                // bytes match neither WAV nor MP3.
                if (reader == null)
                {
                    Logger.Warning($"[TtsLocalPlayer] 无法解码音频格式: {format}，降级 SAPI");
                    return false;
                }

                // 200 ms of desired latency spread over three buffers.
                waveOut = new WaveOutEvent { DesiredLatency = 200, NumberOfBuffers = 3 };
                // Exposed so StopCurrent and Dispose can reach this playback.
                _waveOut    = waveOut;
                _waveStream = reader;

                // The handler is attached before Play, so even an immediate stop completes tcs.
                waveOut.Init(reader);
                // Fires both on natural end and after Stop. TrySet is used because the
                // cancellation registration may already have completed tcs.
                waveOut.PlaybackStopped += (_, args) =>
                {
                    if (args.Exception != null)
                        tcs.TrySetException(args.Exception);
                    else
                        tcs.TrySetResult(true);
                };

                waveOut.Play();
                Logger.Debug($"{Tag} WaveOut 开始播放  format={format}  bytes={bytes.Length}");

                // 中断时停止
                using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
                // After cancellation, tcs is cancelled and this await throws into the catch below.
                var played = await tcs.Task.ConfigureAwait(false);

                StatusChanged?.Invoke("✓ 播放完成");
                Logger.Info($"[TtsLocalPlayer] 播放完成");
                return played;
            }
            catch (OperationCanceledException)
            {
                // Cancellation completed tcs without touching the device, so it is stopped here.
                waveOut?.Stop();
                StatusChanged?.Invoke("已停止");
                // Rethrown so PlayAsync sees the cancellation and returns false.
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warning($"[TtsLocalPlayer] NAudio 播放失败: {ex.Message}");
                StatusChanged?.Invoke($"播放失败: {ex.Message}");
                return false;
            }
            finally
            {
                // Fields are cleared before disposal so later StopCurrent or Dispose calls don't
                // reach these objects.
                _waveOut    = null;
                _waveStream = null;
                waveOut?.Dispose();
                reader?.Dispose();
            }
        }

        /// <summary>根据文件头判断格式并创建合适的 Reader</summary>
        private static WaveStream? TryCreateReader(MemoryStream ms, byte[] bytes)
        {
            // Four bytes are needed for the RIFF test. For an MPEG frame, the second byte needs
            // its top three bits set: 0xFB & 0xE0 is 0xE0 and passes, while 0x7B & 0xE0 is 0x60
            // and fails.
            if (bytes.Length < 4) return null;

            // WAV: "RIFF"
            if (bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46)
                return new WaveFileReader(ms);

            // MP3: ID3 or 0xFF
            if ((bytes[0] == 0x49 && bytes[1] == 0x44 && bytes[2] == 0x33) || // ID3
                (bytes[0] == 0xFF && (bytes[1] & 0xE0) == 0xE0))              // MPEG sync
                return new Mp3FileReaderBase(ms, wf => new AcmMp3FrameDecompressor(wf));

            // PlayBytesAsync treats null as undecodable and returns false.
            return null;
        }

        // ════════════════════════════════════════════════════════
        // 降级：SAPI5 同步播放
        // ════════════════════════════════════════════════════════

        private bool PlayViaSapi(string text, float rate)
        {
            try
            {
                // A new synthesizer per call, disposed when the method returns.
                using var synth = new System.Speech.Synthesis.SpeechSynthesizer();

                // 选第一个启用的中文声音（没有则用默认声音）
                var voice = synth.GetInstalledVoices()
                    .Where(v => v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "zh")
                    .FirstOrDefault();
                // With no enabled Chinese voice, the synthesizer keeps its default voice.
                if (voice != null)
                    synth.SelectVoice(voice.VoiceInfo.Name);

                // SAPI rate: -10..10 (0=正常)
                // TtsSynthesisOptions.Rate 以 1.0 为正常速度
                synth.Rate = Math.Clamp((int)((rate - 1.0f) * 10.0f), -10, 10);

                // With the mapping above, rate 1.5 gives (int)5.0 = 5. Rate 0.75 gives (int)(-2.5)
                // = -2, because the cast truncates toward zero. Rate 3.0 gives 20, which is
                // clamped to 10.
                Logger.Info($"{Tag} SAPI Speak  voice={synth.Voice?.Name}  rate={synth.Rate}");
                synth.Speak(text);   // 同步——阻塞直到播放完毕

                StatusChanged?.Invoke("✓ SAPI 播放完成");
                return true;
            }
            catch (Exception ex)
            {
                // Failures end as a status message and false, so the Task.Run task never faults.
                Logger.Warning($"[TtsLocalPlayer] SAPI 播放失败: {ex.Message}");
                StatusChanged?.Invoke($"SAPI 失败: {ex.Message}");
                return false;
            }
        }

        // ════════════════════════════════════════════════════════
        // Dispose
        // ════════════════════════════════════════════════════════

        public void Dispose()
        {
            // Repeated calls return at once.
            if (_disposed) return;
            _disposed = true;
            // Playback is stopped before its objects are disposed.
            StopCurrent();
            _playCts?.Dispose();
            _waveOut?.Dispose();
            _waveStream?.Dispose();
            _playLock.Dispose();
        }
    }
}
