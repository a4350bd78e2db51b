/*
 * Wraps a System.Speech recognition engine for batch speech-to-text. InitializeAsync tries
 * candidate cultures in turn and keeps the first engine that builds with a dictation grammar.
 * RecognizeAsync converts float samples to 16-bit PCM, writes them to a temporary WAV file, feeds
 * that file to the kept engine and waits for one recognition event. A semaphore serialises
 * recognitions on the shared engine, and Dispose waits on it before releasing the engine. A
 * runtime failure during recognition replaces the engine through RebuildEngineAsync, using the
 * same culture choice; until InitializeAsync succeeds, RecognizeAsync only returns empty results.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

public sealed class SapiEngine : ISttEngine, IDisposable
{
    public string EngineName => "sapi";
    public bool IsAvailable { get; private set; }
    /// <summary>
    /// A new array is built on every read.
    /// </summary>
    public string[] SupportedLanguages => new[] { "zh-CN", "en-US", "ja-JP", "ko-KR", "de-DE", "fr-FR" };

    /// <summary>
    /// Culture reported in results; it stays CurrentCulture until an engine builds.
    /// </summary>
    private CultureInfo _culture = CultureInfo.CurrentCulture;
    /// <summary>
    /// True when the kept engine came from the parameterless constructor, so a rebuild passes null
    /// instead of _culture.
    /// </summary>
    private bool _useSystemDefault;
    /// <summary>
    /// Held for a whole recognition, including any rebuild it triggers, and taken again by Dispose
    /// before the engine is released.
    /// </summary>
    private readonly SemaphoreSlim _engineLock = new(1, 1);
    private SpeechRecognitionEngine? _persistedEngine;
    private bool _disposed;

    public async Task InitializeAsync(string language, string modelPath = "", CancellationToken ct = default)
    {
        if (_disposed)
            return;

        // Repeated calls after a successful build do nothing.
        if (IsAvailable && _persistedEngine != null)
            return;

        Logger.Info($"[SapiEngine] 开始初始化（语言={language}，已安装识别器={GetInstalledRecognizerNames()}）",
            nameof(InitializeAsync));

        CultureInfo? requestedCulture = null;
        if (!string.IsNullOrEmpty(language))
        {
            // An invalid tag leaves requestedCulture null, so the list starts with the UI culture.
            try { requestedCulture = new CultureInfo(language); }
            catch { Logger.Warning($"[SapiEngine] 无效语言标签：{language}，将仅使用系统语言降级", nameof(InitializeAsync)); }
        }

        // Order is requested culture, UI culture, en-US, then null for the system default. For
        // "ja-JP" with a zh-CN UI this gives [ja-JP, zh-CN, en-US, null]; for "en-US" with an
        // en-US UI it gives only [en-US, null].
        var candidates = new List<CultureInfo?>();
        if (requestedCulture != null)
            candidates.Add(requestedCulture);

        if (CultureInfo.CurrentUICulture.Name != requestedCulture?.Name)
            candidates.Add(CultureInfo.CurrentUICulture);

        if (!candidates.Exists(c => c?.Name == "en-US"))
            candidates.Add(new CultureInfo("en-US"));

        candidates.Add(null);

        foreach (var culture in candidates)
        {
            // Breaking out falls through to the failure log and leaves IsAvailable false.
            if (ct.IsCancellationRequested)
                break;

            var cultureName = culture?.Name ?? "(system-default)";
            Logger.Debug($"[SapiEngine] 尝试候选语言：{cultureName}", nameof(InitializeAsync));

            try
            {
                // The caller's token and a 5-second limit are combined into the one token given to
                // Task.Run; a resulting OperationCanceledException is logged as a timeout and the
                // next candidate is tried.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(5000);

                var (success, engine, engineCulture, failReason) = await Task.Run(
                    () => TryBuildEngine(culture),
                    timeoutCts.Token).ConfigureAwait(false);

                if (success && engine != null)
                {
                    // Any earlier engine is disposed before it is replaced.
                    _persistedEngine?.Dispose();
                    _persistedEngine = engine;
                    // TryBuildEngine already resolves a null candidate to the UI culture, so the
                    // fallback here is only a guard.
                    _culture = engineCulture ?? CultureInfo.CurrentUICulture;
                    _useSystemDefault = culture == null;
                    IsAvailable = true;

                    Logger.Info($"[SapiEngine] 初始化成功：语言={_culture.Name}（候选={cultureName}，系统默认={_useSystemDefault}）",
                        nameof(InitializeAsync));
                    return;
                }

                Logger.Debug($"[SapiEngine] 候选 {cultureName} 不可用：{failReason}", nameof(InitializeAsync));
            }
            catch (OperationCanceledException)
            {
                Logger.Warning($"[SapiEngine] 候选 {cultureName} 超时（>5s），跳过", nameof(InitializeAsync));
            }
            catch (Exception ex)
            {
                Logger.Warning($"[SapiEngine] 候选 {cultureName} 异常：{ex.GetType().Name}: {ex.Message}",
                    nameof(InitializeAsync));
            }
        }

        Logger.Warning("[SapiEngine] 所有候选均失败，SAPI 不可用。请确认 Windows 语音识别已启用（设置→时间和语言→语音）。",
            nameof(InitializeAsync));
        IsAvailable = false;
    }

    public async Task<SttResult> RecognizeAsync(float[] pcmFloat32, int sampleRate,
        CancellationToken ct = default)
    {
        // These cases return an empty result without taking the lock.
        if (!IsAvailable || _disposed || _persistedEngine == null || pcmFloat32.Length == 0)
        {
            Logger.Debug($"[SapiEngine] RecognizeAsync 跳过" +
                $"（available={IsAvailable} disposed={_disposed} samples={pcmFloat32.Length}）",
                nameof(RecognizeAsync));
            return new SttResult { EngineName = EngineName };
        }

        // For example, 16000 samples at 16000 Hz give 1000 ms.
        var audioDurationMs = pcmFloat32.Length * 1000.0 / sampleRate;

        Logger.Info($"[SapiEngine] 开始 STT  samples={pcmFloat32.Length}  dur={audioDurationMs:F0}ms  lang={_culture.Name}",
            nameof(RecognizeAsync));

        // This wait sits outside the try, so if ct is cancelled here the exception reaches the
        // caller and the finally does not release a lock that was never taken.
        await _engineLock.WaitAsync(ct).ConfigureAwait(false);
        string? tmpWav = null;

        try
        {
            // Samples are scaled by 32767, clamped and truncated toward zero: 1.0 becomes 32767,
            // 0.5 becomes 16383, and 1.5 is clamped to 32767.
            var short16 = new short[pcmFloat32.Length];
            for (int i = 0; i < pcmFloat32.Length; i++)
                short16[i] = (short)Math.Clamp(pcmFloat32[i] * 32767f, -32768f, 32767f);

            // A GUID in the name gives each call its own temporary file.
            tmpWav = Path.Combine(Path.GetTempPath(), $"brinotro_sapi_{Guid.NewGuid():N}.wav");
            WriteWav(tmpWav, short16, sampleRate, channels: 1, bitsPerSample: 16);

            Logger.Debug($"[SapiEngine] WAV 写入：{tmpWav}（{new FileInfo(tmpWav).Length} bytes）", nameof(RecognizeAsync));

            // The stream stays open until the method ends, since the engine reads from it while
            // recognising.
            using var audioStream = new FileStream(tmpWav, FileMode.Open, FileAccess.Read, FileShare.Read);

            _persistedEngine.SetInputToAudioStream(audioStream,
                new SpeechAudioFormatInfo(sampleRate,
                    AudioBitsPerSample.Sixteen,
                    AudioChannel.Mono));

            RecognitionResult? result = null;
            // Maximum count 1: each handler releases only when the count is 0, so a Recognized
            // event followed by Completed does not exceed it.
            using var done = new SemaphoreSlim(0, 1);

            EventHandler<SpeechRecognizedEventArgs> onRecog = (_, e) =>
            {
                // Only this handler stores a result; a rejection leaves result null.
                result = e.Result;
                Logger.Debug($"[SapiEngine] SpeechRecognized：\"{e.Result.Text}\"  conf={e.Result.Confidence:F2}",
                    nameof(RecognizeAsync));
                if (done.CurrentCount == 0) done.Release();
            };
            EventHandler<SpeechRecognitionRejectedEventArgs> onReject = (_, _) =>
            {
                Logger.Debug($"[SapiEngine] SpeechRejected（置信度过低）", nameof(RecognizeAsync));
                if (done.CurrentCount == 0) done.Release();
            };
            EventHandler<RecognizeCompletedEventArgs> onComplete = (_, e) =>
            {
                try
                {
                    Logger.Debug($"[SapiEngine] RecognizeCompleted（error={e.Error?.Message ?? "none"}）",
                        nameof(RecognizeAsync));
                }
                catch { }
                if (done.CurrentCount == 0) done.Release();
            };

            // A local reference keeps subscription, stop and unsubscription on the same instance
            // even if Dispose clears _persistedEngine meanwhile.
            var capturedEngine = _persistedEngine;
            capturedEngine.SpeechRecognized += onRecog;
            capturedEngine.SpeechRecognitionRejected += onReject;
            capturedEngine.RecognizeCompleted += onComplete;

            // Single mode stops after one recognition.
            capturedEngine.RecognizeAsync(RecognizeMode.Single);

            bool got;
            try
            {
                // Returns false after 15 seconds with no event; throws if ct is cancelled.
                got = await done.WaitAsync(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the engine is stopped and the handlers removed before
                // rethrowing; the outer catch then turns it into an empty result.
                try { capturedEngine.RecognizeAsyncStop(); }
                catch { }
                capturedEngine.SpeechRecognized -= onRecog;
                capturedEngine.SpeechRecognitionRejected -= onReject;
                capturedEngine.RecognizeCompleted -= onComplete;
                throw;
            }

            try { capturedEngine.RecognizeAsyncStop(); }
            catch { }

            if (got)
            {
                await Task.Delay(50).ConfigureAwait(false);
            }

            capturedEngine.SpeechRecognized -= onRecog;
            capturedEngine.SpeechRecognitionRejected -= onReject;
            capturedEngine.RecognizeCompleted -= onComplete;

            // A timeout returns an empty result rather than throwing.
            if (!got)
            {
                Logger.Warning("[SapiEngine] RecognizeAsync 超时（15s），放弃本次识别", nameof(RecognizeAsync));
                return new SttResult { EngineName = EngineName };
            }

            // Null here means the input was rejected or recognition completed without a match.
            if (result == null)
            {
                Logger.Info("[SapiEngine] 无识别结果（可能是静音或被拒绝）", nameof(RecognizeAsync));
                return new SttResult { EngineName = EngineName };
            }

            Logger.Info($"[SapiEngine] STT 成功：\"{result.Text}\"" +
                $"  conf={result.Confidence:F2}  lang={_culture.Name}",
                nameof(RecognizeAsync));

            return new SttResult
            {
                Text = result.Text,
                Confidence = result.Confidence,
                Language = _culture.Name,
                EngineName = EngineName
            };
        }
        catch (OperationCanceledException)
        {
            Logger.Debug("[SapiEngine] RecognizeAsync 被取消", nameof(RecognizeAsync));
            return new SttResult { EngineName = EngineName };
        }
        catch (Exception ex)
        {
            Logger.Warning($"[SapiEngine] RecognizeAsync 运行时异常（{ex.GetType().Name}）：{ex.Message}",
                nameof(RecognizeAsync));
            // The rebuild runs while the lock is still held, so no other recognition can reach the
            // failed engine.
            await RebuildEngineAsync().ConfigureAwait(false);
            return new SttResult { EngineName = EngineName };
        }
        finally
        {
            // A failed delete is ignored, so the temporary file may remain.
            _engineLock.Release();
            if (tmpWav != null)
                try { File.Delete(tmpWav); } catch { }
        }
    }

    /// <summary>
    /// Streaming is not offered; this always throws NotSupportedException.
    /// </summary>
    public Task<SttResult> RecognizeStreamAsync(Func<CancellationToken, Task<float[]?>> frameSource,
        Action<SttInterimResult> onInterim, CancellationToken ct = default)
        => throw new NotSupportedException("SapiEngine 不支持流式识别（请使用批处理模式）");

    /// <summary>
    /// Builds an engine for the given culture, or the system default when it is null, and loads a
    /// dictation grammar. Failure to set the rejection threshold to 0 is ignored, but any other
    /// exception returns false with the exception type and message as the reason.
    /// </summary>
    private static (bool success, SpeechRecognitionEngine? engine, CultureInfo? culture, string reason)
        TryBuildEngine(CultureInfo? culture)
    {
        try
        {
            var engine = culture != null
                ? new SpeechRecognitionEngine(culture)
                : new SpeechRecognitionEngine();

            try { engine.UpdateRecognizerSetting("CFGConfidenceRejectionThreshold", 0); }
            catch { }

            engine.LoadGrammar(new DictationGrammar());

            var resolvedCulture = culture ?? CultureInfo.CurrentUICulture;
            Logger.Debug($"[SapiEngine] TryBuildEngine 成功：{resolvedCulture.Name}", nameof(TryBuildEngine));
            return (true, engine, resolvedCulture, string.Empty);
        }
        catch (Exception ex)
        {
            return (false, null, null, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Marks the engine unavailable, detaches the old instance and builds a new one for the same
    /// culture choice. If the build fails, _persistedEngine stays null and IsAvailable stays false.
    /// </summary>
    private async Task RebuildEngineAsync()
    {
        Logger.Warning("[SapiEngine] 正在重建引擎实例…", nameof(RebuildEngineAsync));
        IsAvailable = false;
        try
        {
            var old = _persistedEngine;
            _persistedEngine = null;
            // The old engine is disposed on a background task after 500 ms, and any error from
            // that is ignored.
            _ = Task.Run(async () => { await Task.Delay(500).ConfigureAwait(false); try { old?.Dispose(); } catch { } });

            using var timeoutCts = new CancellationTokenSource(5000);
            var (success, newEngine, newCulture, _) = await Task.Run(
                () => TryBuildEngine(_useSystemDefault ? null : _culture),
                timeoutCts.Token).ConfigureAwait(false);

            if (success && newEngine != null)
            {
                _persistedEngine = newEngine;
                IsAvailable = true;
                Logger.Info("[SapiEngine] 引擎重建成功：" + (newCulture?.Name), nameof(RebuildEngineAsync));
            }
            else
            {
                Logger.Warning("[SapiEngine] 引擎重建失败，SAPI 不可用", nameof(RebuildEngineAsync));
            }
        }
        catch (Exception ex)
        {
            Logger.Warning("[SapiEngine] 引擎重建异常：" + ex.Message, nameof(RebuildEngineAsync));
        }
    }

    /// <summary>
    /// Used only for the start-up log. It returns a placeholder when no recognizer is installed and
    /// the error text when enumeration throws.
    /// </summary>
    private static string GetInstalledRecognizerNames()
    {
        try
        {
            var recognizers = SpeechRecognitionEngine.InstalledRecognizers();
            if (recognizers.Count == 0) return "(无)";
            return string.Join(", ", recognizers.Select(r => r.Id + "(" + r.Culture.Name + ")"));
        }
        catch (Exception ex)
        {
            return "枚举失败:" + ex.Message;
        }
    }

    /// <summary>
    /// Writes a 44-byte PCM WAV header and then the samples, little-endian. For 16000 mono 16-bit
    /// samples at 16000 Hz this gives byteRate 32000, blockAlign 2 and dataSize 32000.
    /// </summary>
    private static void WriteWav(string path, short[] pcm16, int sampleRate, int channels, int bitsPerSample)
    {
        int byteRate = sampleRate * channels * (bitsPerSample / 8);
        int blockAlign = channels * (bitsPerSample / 8);
        int dataSize = pcm16.Length * (bitsPerSample / 8);

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var bw = new BinaryWriter(fs);

        bw.Write(new[] { 'R', 'I', 'F', 'F' });
        // RIFF chunk size is the file length minus 8: 36 header bytes after this field plus the
        // data, e.g. 32036.
        bw.Write(36 + dataSize);
        bw.Write(new[] { 'W', 'A', 'V', 'E' });
        bw.Write(new[] { 'f', 'm', 't', ' ' });
        // fmt chunk length 16, then format code 1 for uncompressed PCM.
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)channels);
        bw.Write(sampleRate);
        bw.Write(byteRate);
        bw.Write((short)blockAlign);
        bw.Write((short)bitsPerSample);
        bw.Write(new[] { 'd', 'a', 't', 'a' });
        bw.Write(dataSize);

        foreach (var s in pcm16) bw.Write(s);
    }

    public void Dispose()
    {
        // Sets the flags first, so later InitializeAsync and RecognizeAsync calls return early.
        if (_disposed) return;
        _disposed = true;
        IsAvailable = false;

        var eng = _persistedEngine;
        _persistedEngine = null;
        // The engine and the lock are disposed only once a running recognition has released the
        // lock.
        _ = Task.Run(async () =>
        {
            await _engineLock.WaitAsync().ConfigureAwait(false);
            try { eng?.Dispose(); } catch { }
            _engineLock.Dispose();
        });
    }
}
