/*
 * Listens for a configured wake phrase and raises OnWakewordDetected when it is heard.
 * InitializeAsync prefers a Sherpa-ONNX keyword spotter built from model files under
 * Constants.KwsModelDir, and falls back to a System.Speech recognizer whose grammar is the wake
 * phrase. On the Sherpa path the caller must push 16 kHz mono float samples through Feed. The SAPI
 * path captures from the default audio device on its own and ignores Feed. StartListening and
 * StopListening switch detection on and off, UpdateWakewordAsync tears both engines down and
 * rebuilds them, and every hit goes through RaiseDetected, which attaches the active session id.
 */
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>WakewordDetector 触发的事件参数。</summary>
public sealed class WakewordEventArgs : System.EventArgs
{
    public string Word       { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 1.0 when not set. Hits from Sherpa carry the configured threshold, and hits from
    /// SAPI carry the recognizer's own score.
    /// </summary>
    public float  Confidence { get; init; } = 1.0f;
    public string SessionId  { get; init; } = string.Empty;
}

/// <summary>
/// 唤醒词检测器。
///
/// 主引擎：Sherpa-ONNX KWS 流式关键词检测。
/// 降级：System.Speech.Recognition（SAPI，无模型依赖）。
///
/// CN 关键词通过 keywords_user.txt / BuildKeywordLine 注入；
/// StartListening / StopListening 控制监听状态；UpdateWakewordAsync 热重载。
/// </summary>
public sealed class WakewordDetector : System.IDisposable
{
    private readonly VoiceConfig _config;
    /// <summary>
    /// Volatile because Feed and RaiseDetected read it without taking _lock, on whichever thread
    /// delivers audio or recognition events.
    /// </summary>
    private volatile bool _isListening;
    private bool _isAvailable;
    private bool _disposed;

    // ── Sherpa-ONNX KWS 引擎 ─────────────────────────────────────
    private SherpaOnnx.KeywordSpotter _kws;
    /// <summary>
    /// Decoding state for one listening period. StartListening creates it, StopListening releases
    /// it, and FeedSherpa reads it under _kwsGate.
    /// </summary>
    private SherpaOnnx.OnlineStream _kwsStream;

    // ── SAPI 降级引擎 ─────────────────────────────────────
    private System.Speech.Recognition.SpeechRecognitionEngine _sapiEngine;

    // 当前降级引擎（空 = sherpa-onnx，"sapi" = SAPI）
    private string _activeFallback = string.Empty;

    // ── 锁 ─────────────────────────────────────
    private readonly object _kwsGate = new object();
    private readonly object _sapiGate = new object();
    /// <summary>
    /// _lock serialises start, stop and initialisation. When a gate is also needed, _lock is taken
    /// first and then _kwsGate or _sapiGate.
    /// </summary>
    private readonly object _lock    = new object();

    /// <summary>内置 CN 唤醒词拼音映射。</summary>
    public static readonly System.Collections.Generic.Dictionary<string, string> BuiltinWakewordPinyin =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["菲娅"]     = "fei1 ya4",
            ["你好菲娅"]  = "ni3 hao3 fei1 ya4",
            ["小菲"]      = "xiao3 fei1",
        };

    // ── 事件 ─────────────────────────────────────

    public event System.EventHandler<WakewordEventArgs> OnWakewordDetected;

    // ── 属性 ─────────────────────────────────────

    public bool IsListening => _isListening;
    public bool IsAvailable => _isAvailable;
    /// <summary>
    /// Derived from _activeFallback alone, so it reports the Sherpa name even before initialisation
    /// or after initialisation fails.
    /// </summary>
    public string BackendName => _activeFallback == "sapi" ? "sapi-kws" : "sherpa-onnx-kws";

    // ── 构造 ─────────────────────────────────────

    public WakewordDetector(VoiceConfig config)
    {
        _config = config;
    }

    // ── 公共方法 ─────────────────────────────────────

    /// <summary>
    /// 根据内置拼音映射生成 KWS 关键词行，格式：{pinyin} @1.0。
    /// 唤醒词为空或无内置映射时返回 null。
    /// </summary>
    public static string BuildKeywordLine(string wakeword)
    {
        // The word is trimmed before lookup, so " 小菲 " yields "xiao3 fei1 @1.0". A word absent
        // from the table yields null, and the Sherpa path then relies on keyword files instead.
        if (string.IsNullOrWhiteSpace(wakeword))
            return null;
        if (!BuiltinWakewordPinyin.TryGetValue(wakeword.Trim(), out var py))
            return null;
        return $"{py} @1.0";
    }

    /// <summary>
    /// 初始化：优先 Sherpa-ONNX KWS，不可用时降级 SAPI。
    /// </summary>
    public Task InitializeAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Runs synchronously under _lock and always returns a completed task. Once
            // initialised, nothing is rebuilt, which is why UpdateWakewordAsync clears
            // _isAvailable first.
            if (_isAvailable) return Task.CompletedTask;

            // ① Sherpa-ONNX KWS
            if (TryInitSherpa())
            {
                _activeFallback = string.Empty;
                _isAvailable    = true;
                Logger.Info($"[WakewordDetector] Sherpa-ONNX KWS 初始化成功：\"{_config.Wakeword}\"", nameof(InitializeAsync));
                return Task.CompletedTask;
            }

            // ② 降级：System.Speech.Recognition（SAPI）
            if (TryInitSapi())
            {
                _activeFallback = "sapi";
                _isAvailable    = true;
                Logger.Info($"[WakewordDetector] SAPI KWS 初始化成功（降级模式）：\"{_config.Wakeword}\"", nameof(InitializeAsync));
                return Task.CompletedTask;
            }

            // Neither engine came up, so _isAvailable stays false. StartListening then does
            // nothing, and a later call here tries both engines again.
            Logger.Info("[WakewordDetector] 初始化失败：无可用 KWS 引擎（模型缺失且无 SAPI 识别器）", nameof(InitializeAsync));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// 开始监听。Sherpa-ONNX 引擎创建新的识别流；
    /// SAPI 引擎启动连续识别。
    /// </summary>
    public void StartListening()
    {
        lock (_lock)
        {
            // Ignored while already listening, before a successful initialisation, or after
            // Dispose.
            if (_isListening || !_isAvailable || _disposed) return;

            // Set before the backend starts so that RaiseDetected accepts hits as soon as they
            // arrive.
            _isListening = true;
            if (_activeFallback == "sapi")
            {
                lock (_sapiGate)
                {
                    try
                    {
                        // Multiple mode keeps recognising after each hit instead of stopping after
                        // the first phrase.
                        _sapiEngine?.RecognizeAsync(System.Speech.Recognition.RecognizeMode.Multiple);
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Warning($"[WakewordDetector] SAPI 启动失败：{ex.Message}", nameof(StartListening));
                    }
                }
            }
            else
            {
                lock (_kwsGate)
                {
                    // Any leftover stream is discarded so decoding starts from fresh state. If
                    // _kws is null the stream stays null, and FeedSherpa then returns early.
                    try { _kwsStream?.Dispose(); } catch { /* ignore */ }
                    _kwsStream = _kws?.CreateStream();
                }
            }

            Logger.Info($"[WakewordDetector] 开始监听唤醒词：\"{_config.Wakeword}\"（{BackendName}）", nameof(StartListening));
        }
    }

    /// <summary>停止监听。Sherpa-ONNX 释放识别流；SAPI 取消识别但不释放引擎。</summary>
    public void StopListening()
    {
        lock (_lock)
        {
            if (!_isListening) return;
            // Cleared first so that Feed and RaiseDetected stop accepting input before the backend
            // is shut down.
            _isListening = false;

            if (_activeFallback == "sapi")
            {
                lock (_sapiGate)
                {
                    // Only cancels recognition. The engine and its grammar stay loaded, so
                    // StartListening can resume it.
                    try { _sapiEngine?.RecognizeAsyncCancel(); } catch { /* ignore */ }
                }
            }
            else
            {
                lock (_kwsGate)
                {
                    // FeedSherpa decodes while holding _kwsGate, so the stream is not in use here.
                    _kwsStream?.Dispose();
                    _kwsStream = null;
                }
            }

            Logger.Info("[WakewordDetector] 唤醒词监听已停止", nameof(StopListening));
        }
    }

    /// <summary>
    /// 喂入音频数据（16kHz Mono float32）。
    ///
    /// Sherpa-ONNX KWS：AcceptWaveform 后解码，命中关键词即触发事件。
    /// SAPI：由 SpeechRecognitionEngine 的 SpeechRecognized 事件触发，Feed 不做处理。
    /// </summary>
    public void Feed(float[] samples)
    {
        // Unlocked check: one chunk may still arrive right after StopListening, which is why
        // FeedSherpa checks the stream again under _kwsGate.
        if (!_isListening || _disposed) return;

        // SAPI needs nothing from here; only the Sherpa path consumes the samples.
        if (_activeFallback == "sapi")
        {
            FeedSapi(samples);
            return;
        }

        FeedSherpa(samples);
    }

    /// <summary>热重载唤醒词（释放引擎后重新初始化）。</summary>
    public async Task UpdateWakewordAsync(string newWord, CancellationToken ct = default)
    {
        // Remembered before stopping so that listening is restored only if it was on.
        bool wasListening = _isListening;
        StopListening();

        lock (_lock)
        {
            // Clearing _isAvailable is what makes InitializeAsync rebuild instead of returning
            // early. Both backends read the wake phrase only when they are built, so both are
            // released here.
            _isAvailable = false;
            DisposeSherpa();
            DisposeSapi();
        }

        // Both backends are rebuilt from _config, so the phrase they use is whatever
        // _config.Wakeword holds at this point.
        await InitializeAsync(ct);

        if (wasListening) StartListening();
    }

    // ── Sherpa-ONNX KWS ─────────────────────────────────────

    private bool TryInitSherpa()
    {
        try
        {
            var dir = Constants.KwsModelDir;
            // A missing model folder, or any of the four model files missing, returns false so
            // that the SAPI fallback is tried instead.
            if (!System.IO.Directory.Exists(dir)) return false;

            var enc = System.IO.Path.Combine(dir, "encoder-epoch-12-avg-2-chunk-16-left-64.int8.onnx");
            var dec = System.IO.Path.Combine(dir, "decoder-epoch-12-avg-2-chunk-16-left-64.onnx");
            var joi = System.IO.Path.Combine(dir, "joiner-epoch-12-avg-2-chunk-16-left-64.int8.onnx");
            var tok = System.IO.Path.Combine(dir, "tokens.txt");

            if (!System.IO.File.Exists(enc) || !System.IO.File.Exists(dec)
                || !System.IO.File.Exists(joi) || !System.IO.File.Exists(tok))
            {
                Logger.Info("[WakewordDetector] KWS 模型文件不完整，跳过 Sherpa（可经模型通道下载）", nameof(TryInitSherpa));
                return false;
            }

            var userWords = System.IO.Path.Combine(dir, "keywords_user.txt");
            var builtin = System.IO.Path.Combine(dir, "keywords.txt");
            string kwBuf = null;

            string keywordsFile;
            // Keyword source priority: keywords_user.txt if it exists. Otherwise the built-in line
            // for the configured word is passed as a buffer, with keywords.txt named as the file.
            // Sherpa is skipped only when the word has no built-in line and keywords.txt is also
            // absent.
            if (System.IO.File.Exists(userWords))
            {
                keywordsFile = userWords;
            }
            else
            {
                kwBuf = BuildKeywordLine(_config.Wakeword);
                if (kwBuf == null && !System.IO.File.Exists(builtin))
                {
                    Logger.Info($"[WakewordDetector] 唤醒词 \"{_config.Wakeword}\" 无内置拼音映射且无 keywords.txt，跳过 Sherpa", nameof(TryInitSherpa));
                    return false;
                }
                keywordsFile = builtin;
            }

            // The feature config uses the same 16 kHz rate that FeedSherpa passes to
            // AcceptWaveform. Threads are capped at 2, so a single-core machine uses 1. The
            // detection threshold is the configured WakewordConfidence.
            var cfg = new SherpaOnnx.KeywordSpotterConfig
            {
                FeatConfig = new SherpaOnnx.FeatureConfig
                {
                    SampleRate = 16000,
                    FeatureDim = 80,
                },
                ModelConfig = new SherpaOnnx.OnlineModelConfig
                {
                    Transducer = new SherpaOnnx.OnlineTransducerModelConfig
                    {
                        Encoder = enc,
                        Decoder = dec,
                        Joiner  = joi,
                    },
                    Tokens = tok,
                    NumThreads = Math.Min(Environment.ProcessorCount, 2),
                    Provider = "cpu",
                    Debug = 0,
                },
                MaxActivePaths = 4,
                NumTrailingBlanks = 1,
                KeywordsScore     = 1.0f,
                KeywordsThreshold = _config.WakewordConfidence,
                KeywordsFile      = keywordsFile,
                KeywordsBuf       = kwBuf ?? string.Empty,
                KeywordsBufSize   = kwBuf?.Length ?? 0,
            };

            SherpaOnnx.KeywordSpotter newSpotter = new SherpaOnnx.KeywordSpotter(cfg);
            // The new spotter replaces the old one, and the stream is cleared so that the next
            // StartListening creates one from the new spotter.
            var old = _kws;
            _kws = newSpotter;
            _kwsStream = null;

            // 延迟 300ms 释放旧的 KeywordSpotter
            if (old != null)
            {
                // The old spotter is disposed 300 ms later on a thread-pool task rather than at
                // once, and disposal errors are ignored.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(300).ConfigureAwait(false);
                    try { old.Dispose(); } catch { /* ignore */ }
                });
            }

            // The label follows the same priority as the keyword file choice above.
            Logger.Info($"[WakewordDetector] KeywordSpotter 就绪：threshold={_config.WakewordConfidence:F2} " +
                $"keywords={(System.IO.File.Exists(userWords) ? "keywords_user.txt" : (kwBuf != null ? "<builtin-buf>" : "keywords.txt"))}",
                nameof(TryInitSherpa));
            return true;
        }
        catch (System.Exception ex)
        {
            Logger.Warning($"[WakewordDetector] Sherpa KWS 初始化失败：{ex.GetType().Name}: {ex.Message}", nameof(TryInitSherpa));
            return false;
        }
    }

    private void FeedSherpa(float[] samples)
    {
        SherpaOnnx.KeywordSpotter spotter;
        SherpaOnnx.OnlineStream stream;
        string keyword = null;
        try
        {
            // Snapshot, feed and decode all happen under _kwsGate, so StopListening or
            // DisposeSherpa cannot release the stream mid-decode. A null spotter or stream means
            // not listening, and the chunk is dropped.
            lock (_kwsGate)
            {
                spotter = _kws;
                stream  = _kwsStream;
                if (spotter == null || stream == null) return;

                stream.AcceptWaveform(16000, samples);
                // Decodes every frame the spotter has ready before the result is read.
                while (spotter.IsReady(stream))
                    spotter.Decode(stream);
                var result = spotter.GetResult(stream);
                if (!string.IsNullOrEmpty(result.Keyword))
                {
                    keyword = result.Keyword;
                    // Reset clears the hit from the stream so the same keyword is not reported
                    // again on the next chunk.
                    spotter.Reset(stream);
                }
            }
            // Raised after the gate is released, so handlers run without holding _kwsGate. The
            // confidence passed is the configured threshold, not a per-hit score.
            if (keyword != null)
            {
                RaiseDetected(keyword, _config.WakewordConfidence);
            }
        }
        catch (System.ObjectDisposedException)
        {
            // 停止监听期间识别流已释放，忽略
        }
        catch (System.Exception ex)
        {
            Logger.Warning($"[WakewordDetector] KWS 解码异常：{ex.GetType().Name}: {ex.Message}", nameof(FeedSherpa));
        }
    }

    private void DisposeSherpa()
    {
        SherpaOnnx.KeywordSpotter oldSpotter;
        SherpaOnnx.OnlineStream oldStream;
        lock (_kwsGate)
        {
            // The fields are swapped out under the gate and the objects are disposed outside it,
            // stream before spotter.
            oldSpotter = _kws;
            oldStream  = _kwsStream;
            _kws = null;
            _kwsStream = null;
        }
        try { oldStream?.Dispose(); } catch { /* ignore */ }
        try { oldSpotter?.Dispose(); } catch { /* ignore */ }
    }

    // ── System.Speech.Recognition（SAPI 降级）──────────────────────────────

    /// <summary>
    /// 初始化 SAPI 降级引擎。
    /// 优先选择与配置语言一致的识别器，否则使用第一个已安装的识别器；
    /// 以唤醒词文本构建 GrammarBuilder 语法。未安装识别器时返回 false。
    /// </summary>
    private bool TryInitSapi()
    {
        try
        {
            var installed = System.Speech.Recognition.SpeechRecognitionEngine.InstalledRecognizers();
            if (installed.Count == 0)
            {
                Logger.Info("[WakewordDetector] SAPI 降级跳过：系统未安装语音识别器", nameof(TryInitSapi));
                return false;
            }

            // Prefers a recognizer whose culture name equals the configured language ignoring
            // case, so a language of zh-CN matches a zh-CN recognizer. Otherwise the first
            // installed recognizer is used.
            var recognizerInfo = installed.FirstOrDefault(
                r => string.Equals(r.Culture.Name, _config.Language, StringComparison.OrdinalIgnoreCase))
                ?? installed[0];

            var engine = new System.Speech.Recognition.SpeechRecognitionEngine(recognizerInfo.Culture);

            // The grammar is the configured wake phrase itself, so only that phrase can be
            // recognised.
            var gb = new System.Speech.Recognition.GrammarBuilder(_config.Wakeword)
            {
                Culture = recognizerInfo.Culture
            };
            engine.LoadGrammar(new System.Speech.Recognition.Grammar(gb));
            engine.SpeechRecognized += OnSapiSpeechRecognized;
            // Audio comes straight from the default input device. Recognition does not begin until
            // StartListening calls RecognizeAsync.
            engine.SetInputToDefaultAudioDevice();

            _sapiEngine = engine;
            return true;
        }
        catch (System.Exception ex)
        {
            Logger.Warning($"[WakewordDetector] SAPI KWS 初始化失败：{ex.GetType().Name}: {ex.Message}", nameof(TryInitSapi));
            DisposeSapi();
            return false;
        }
    }

    private void OnSapiSpeechRecognized(
        object sender,
        System.Speech.Recognition.SpeechRecognizedEventArgs e)
    {
        // Hits scoring below the configured threshold are dropped; with a threshold of 0.5, a
        // result of 0.42 is ignored. A missing Result counts as 0.
        float conf = e.Result?.Confidence ?? 0f;
        if (conf < _config.WakewordConfidence) return;
        RaiseDetected(e.Result.Text, conf);
    }

    /// <summary>SAPI 直接从默认音频设备采集，无需喂入数据。</summary>
    private void FeedSapi(float[] samples)
    {
    }

    private void DisposeSapi()
    {
        System.Speech.Recognition.SpeechRecognitionEngine engine;
        lock (_sapiGate)
        {
            // Swapped out under _sapiGate and shut down outside it. Each shutdown step is guarded
            // separately so that one failure does not skip the rest.
            engine     = _sapiEngine;
            _sapiEngine = null;
        }
        if (engine == null) return;
        try { engine.RecognizeAsyncCancel(); } catch { /* ignore */ }
        try { engine.UnloadAllGrammars(); } catch { /* ignore */ }
        try { engine.Dispose(); } catch { /* ignore */ }
    }

    // ── 触发唤醒事件 ─────────────────────────────────

    private void RaiseDetected(string word, float confidence)
    {
        // Rechecked here so that a hit decoded or recognised just after StopListening is not
        // delivered.
        if (!_isListening) return;
        var session = VoiceSessionManager.Instance.ActiveSession;

        var args = new WakewordEventArgs
        {
            Word       = word,
            Confidence = confidence,
            SessionId  = session?.SessionId ?? string.Empty
        };
        OnWakewordDetected?.Invoke(this, args);
    }

    // ── IDisposable ─────────────────────────────────

    public void Dispose()
    {
        // Takes no lock. Setting _disposed and clearing _isListening first makes Feed,
        // RaiseDetected and StartListening ignore further calls before the engines are released.
        if (_disposed) return;
        _disposed    = true;
        _isListening = false;

        DisposeSherpa();
        DisposeSapi();
    }
}
