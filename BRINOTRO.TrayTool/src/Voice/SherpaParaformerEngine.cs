/*
 * Wraps a sherpa-onnx offline Paraformer recognizer as a batch speech-to-text engine.
 * InitializeAsync checks that the model and token files exist, builds the recognizer on the thread
 * pool while holding a single-slot semaphore, and keeps it for reuse. IsAvailable records whether
 * that build succeeded. RecognizeAsync takes the same semaphore, so builds and decodes never
 * overlap, and feeds one whole PCM buffer through a fresh stream. Dispose marks the engine
 * unusable at once, then frees the native recognizer and the semaphore in the background after
 * acquiring the semaphore.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;
using SherpaOnnx;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 基于本地 sherpa-onnx 离线 Paraformer 模型的 STT 引擎。
///
/// OfflineRecognizer 构建代价较高，构建后常驻复用。
///
/// 模型加载：
///   model.int8.onnx + tokens.txt。
///   Provider="cpu"，Debug=0。
///
/// 本类仅读取模型目录，不负责模型的下载与解压。
/// </summary>
public sealed class SherpaParaformerEngine : ISttEngine, IDisposable
{
    /// <summary>
    /// Null until a build succeeds and again after Dispose; TryBuildRecognizer swaps it and
    /// RecognizeAsync reads it inside its background task.
    /// </summary>
    private SherpaOnnx.OfflineRecognizer? _recognizer;
    private string _language = "zh-CN";
    private bool _disposed;
    /// <summary>
    /// Serialises recognizer builds and decodes; Dispose acquires it before freeing the recognizer
    /// and then disposes it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);

    /// <summary>引擎名称。</summary>
    public string EngineName => "sherpa-paraformer";

    /// <summary>当前是否可用（模型已加载）。</summary>
    public bool IsAvailable { get; private set; }

    /// <summary>支持的语言列表。</summary>
    public string[] SupportedLanguages =>
        new[] { "zh-CN", "zh-TW", "en-US", "ja-JP" };

    /// <summary>
    /// 初始化引擎。
    /// - 模型目录：Constants.SttModelDir\<language>\
    /// - 文件：model.int8.onnx + tokens.txt
    /// - 文件缺失 → IsAvailable=false + 日志
    /// - CreateRecognizer 失败 → IsAvailable=false + 日志（不抛异常）
    /// </summary>
    public async Task InitializeAsync(string language, string modelPath = "", CancellationToken ct = default)
    {
        if (_disposed) return;
        // Once ready, later calls do nothing, even with a different language or model path.
        if (IsAvailable && _recognizer != null) return; // 已就绪

        // An empty language falls back to zh-CN, and an explicit modelPath replaces the
        // per-language folder; for example, an empty path with "ja-JP" resolves to
        // SttModelDir\ja-JP.
        _language = string.IsNullOrEmpty(language) ? "zh-CN" : language;
        string modelDir = string.IsNullOrEmpty(modelPath)
            ? Path.Combine(Constants.SttModelDir, _language)
            : modelPath;

        string modelFile = Path.Combine(modelDir, "model.int8.onnx");
        string tokensFile = Path.Combine(modelDir, "tokens.txt");

        Logger.Info($"[Paraformer] 初始化（语言={_language} modelDir={modelDir}）", nameof(InitializeAsync));

        // File checks run before the lock is taken; a missing file sets IsAvailable false and
        // returns without touching an existing recognizer.
        if (!File.Exists(modelFile))
        {
            Logger.Warning($"[Paraformer] 模型文件不存在：{modelFile}", nameof(InitializeAsync));
            Logger.Warning("[Paraformer] 请通过「设置 → 音频 → 语言模型」下载模型文件。",
                nameof(InitializeAsync));
            IsAvailable = false;
            return;
        }
        if (!File.Exists(tokensFile))
        {
            Logger.Warning($"[Paraformer] 词表文件不存在：{tokensFile}", nameof(InitializeAsync));
            IsAvailable = false;
            return;
        }

        try
        {
            // Waiting inside the outer try routes cancellation during the wait to the
            // OperationCanceledException handler, and the inner finally releases only a lock that
            // was actually acquired.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Building loads the model, so it runs off the calling thread; the lock stays held
                // until it finishes.
                var buildResult = await Task.Run(() => TryBuildRecognizer(modelFile, tokensFile), ct)
                                            .ConfigureAwait(false);
                if (buildResult.success)
                {
                    IsAvailable = true;
                    // The size is whole MiB by integer division; for example, 230,686,720 bytes /
                    // 1,048,576 gives 220.
                    Logger.Info($"[Paraformer] 模型加载成功（{_language}，{new FileInfo(modelFile).Length / 1048576}MB）",
                        nameof(InitializeAsync));
                }
                else
                {
                    Logger.Warning($"[Paraformer] 模型加载失败：{buildResult.error}", nameof(InitializeAsync));
                    IsAvailable = false;
                }
            }
            finally
            {
                _lock.Release();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation only logs, leaving IsAvailable as it was.
            Logger.Warning("[Paraformer] 初始化被取消", nameof(InitializeAsync));
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Paraformer] 初始化异常：{ex.GetType().Name}: {ex.Message}",
                nameof(InitializeAsync));
            IsAvailable = false;
        }
    }

    /// <summary>
    /// 批量 PCM 识别。
    /// - pcmFloat32：float32 归一化 ±1.0
    /// - sampleRate：16000 Hz
    /// </summary>
    public async Task<SttResult> RecognizeAsync(float[] pcmFloat32, int sampleRate, CancellationToken ct = default)
    {
        // Unavailable, disposed or empty input returns an empty result without taking the lock.
        if (!IsAvailable || _disposed || _recognizer == null || pcmFloat32.Length == 0)
            return new SttResult { EngineName = EngineName };

        // Used only for the log; for example, 48,000 samples at 16000 Hz give 3000 ms.
        double durationMs = pcmFloat32.Length * 1000.0 / sampleRate;
        Logger.Info($"[Paraformer] 开始 STT  samples={pcmFloat32.Length}  dur={durationMs:F0}ms  lang={_language}",
            nameof(RecognizeAsync));

        // This wait sits outside the try, so cancellation while waiting reaches the caller as an
        // exception instead of an empty result.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string text = await Task.Run(() =>
            {
                // Each call gets its own stream, disposed after decoding, while the recognizer
                // itself is reused.
                using var stream = _recognizer.CreateStream();
                stream.AcceptWaveform(sampleRate, pcmFloat32);
                _recognizer.Decode(stream);
                string result = stream.Result.Text ?? string.Empty;
                Logger.Info($"[Paraformer] STT 完成：\"{result.Trim()}\"", nameof(RecognizeAsync));
                return result.Trim();
            }, ct).ConfigureAwait(false);

            // Confidence does not come from the model: it is 0.95 for any non-empty text and 0
            // otherwise.
            return new SttResult
            {
                Text = text,
                Confidence = string.IsNullOrEmpty(text) ? 0f : 0.95f,
                Language = _language,
                EngineName = EngineName
            };
        }
        catch (OperationCanceledException)
        {
            Logger.Debug("[Paraformer] STT 被取消", nameof(RecognizeAsync));
            return new SttResult { EngineName = EngineName };
        }
        catch (Exception ex)
        {
            Logger.Warning($"[Paraformer] STT 异常：{ex.GetType().Name}: {ex.Message}", nameof(RecognizeAsync));
            // Any decode failure disables the engine until InitializeAsync succeeds again.
            IsAvailable = false;
            return new SttResult { EngineName = EngineName };
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so the next build or decode can
            // proceed.
            _lock.Release();
        }
    }

    /// <summary>
    /// Paraformer 离线是非流式的；此方法总是抛 NotSupportedException。
    /// 调用方应改用 RecognizeAsync。
    /// </summary>
    public Task<SttResult> RecognizeStreamAsync(
        Func<CancellationToken, Task<float[]>> frameSource,
        Action<SttInterimResult> onInterim,
        CancellationToken ct = default)
        => throw new NotSupportedException("SherpaParaformerEngine 当前版本不支持流式识别（使用批处理模式）");

    /// <summary>
    /// Called with the lock held; it reports failure as a tuple so InitializeAsync can log it
    /// instead of catching.
    /// </summary>
    private (bool success, string error) TryBuildRecognizer(string modelFile, string tokensFile)
    {
        try
        {
            // Features are fixed at 16 kHz with 80 dimensions; threads are capped at 4, so 8 cores
            // give 4 and 2 cores give 2.
            var config = new OfflineRecognizerConfig
            {
                FeatConfig = new FeatureConfig
                {
                    SampleRate = 16000,
                    FeatureDim = 80
                },
                ModelConfig = new OfflineModelConfig
                {
                    Paraformer = new OfflineParaformerModelConfig
                    {
                        Model = modelFile
                    },
                    Tokens = tokensFile,
                    NumThreads = Math.Min(Environment.ProcessorCount, 4),
                    Debug = 0,
                    Provider = "cpu"
                },
                DecodingMethod = "greedy_search"
            };

            var newRecognizer = new OfflineRecognizer(config);
            // 替换旧 recognizer（如果是 reinit）
            var oldRecognizer = _recognizer;
            // The new recognizer is published before the old one is freed; the old one is disposed
            // 300 ms later on the thread pool, and its errors are ignored.
            _recognizer = newRecognizer;
            if (oldRecognizer != null)
            {
                // 旧的延迟清理（等当前推理完）
                _ = Task.Run(async () =>
                {
                    await Task.Delay(300).ConfigureAwait(false);
                    try { oldRecognizer.Dispose(); } catch { /* ignore */ }
                });
            }
            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            // This text becomes buildResult.error in the warning logged by InitializeAsync.
            return (false, $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// 释放 native 句柄。
    /// Task.Run 异步释放不阻塞调用线程。
    /// 释放后清空 _recognizer 引用。
    /// </summary>
    public void Dispose()
    {
        // A second call is a no-op.
        if (_disposed) return;
        _disposed = true;
        IsAvailable = false;
        var recognizerToDispose = _recognizer;
        // Clearing the field first makes RecognizeAsync's null check reject new calls at once.
        _recognizer = null;
        // Dispose returns immediately, and the release happens on the thread pool.
        _ = Task.Run(async () =>
        {
            // 等待进行中的推理调用释放锁后再释放
            await _lock.WaitAsync().ConfigureAwait(false);
            try { recognizerToDispose?.Dispose(); } catch { /* ignore */ }
            // The semaphore is disposed only after the recognizer, once any running decode has
            // released it.
            _lock.Dispose();
        });
    }
}
