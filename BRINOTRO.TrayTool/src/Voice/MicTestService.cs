/*
 * Runs a microphone test: it opens a MicrophoneCapture, turns each audio frame into a smoothed
 * level and a set of bar values for the UI, and uses a simple RMS threshold to cut speech
 * segments. Each finished segment is sent to a speech engine, and the result is written to the
 * transcript logs. InitializeAsync should run before Start for recognition to happen. Without an
 * available engine, Start still drives the level meter but never feeds the VAD. Every state change
 * goes out through OnStateChanged. The VAD fields and _sttBusy are shared between the frame
 * callback and the recognition task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice;

/// <summary>
/// 麦克风试麦服务：串联 <see cref="MicrophoneCapture"/> → VAD → <see cref="ISttEngine"/>。
///
/// 与主链（VoiceInputService.RunLoopAsync）的设计差异：
///   ① 由调用方通过 Start / Stop 启停
///   ② 识别器优先用 SAPI（无需下载 sherpa 模型）
///   ③ 每次识别完成后写 voice_transcript.log
///   ④ 参数从 UI 输入而来，不来自 config.yaml
///
/// VAD 是 RMS 阈值检测（rough-and-ready），零新增 NuGet 依赖。
/// sherpa-onnx Silero VAD 需要额外下载语音专用模型 → 超出当前需求范围。
/// </summary>
public sealed class MicTestService : IDisposable
{
    /// <summary>
    /// Number of bars produced per level event; the constructor clamps it to 4–32.
    /// </summary>
    private readonly int _barCount;
    /// <summary>
    /// Compared against the smoothed RMS after it is multiplied by 10 and clamped to [0,1].
    /// </summary>
    private readonly float _vadThreshold;
    private const int SilenceFramesToCommit = 25;    // 连续 25 帧静音才判定语音段结束
    private const int SampleRate = 16_000;

    /// <summary>
    /// Recreated on every Start and set to null on Stop; the engine, by contrast, lives until
    /// Dispose.
    /// </summary>
    private MicrophoneCapture? _mic;
    private ISttEngine? _engine;
    private MicTestState _state = MicTestState.Idle;
    /// <summary>
    /// Replaced on each Start; Stop cancels it, which also cancels any recognition started with its
    /// token.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _disposed;

    // VAD 状态
    private bool _inSpeech;
    private int _silenceCount;
    /// <summary>
    /// Holds PCM for the current segment, including the quiet frames that follow speech, until
    /// CommitSpeech copies it out.
    /// </summary>
    private readonly List<float> _speechBuf = new();
    /// <summary>
    /// Exponential moving average of frame RMS, reset to 0 on Start and Stop so the meter does not
    /// carry the last level over.
    /// </summary>
    private float _smoothedRms;
    private const float SmoothAlpha = 0.3f;   // 指数平滑系数
    /// <summary>
    /// Set while a recognition runs; frames arriving then update the meter but are not buffered, so
    /// speech during recognition is dropped.
    /// </summary>
    private volatile bool _sttBusy;

    /// <summary>每个音频帧推送一次频谱能量。</summary>
    public event EventHandler<MicLevelEventArgs>? OnLevel;

    /// <summary>每次 STT 完成推送一次。含空结果（便于 UI 显示「听到了但没识别出来」）。</summary>
    public event EventHandler<MicTestSttResultEventArgs>? OnSttResult;

    /// <summary>试麦状态变化。</summary>
    public event EventHandler<MicTestStateEventArgs>? OnStateChanged;

    /// <summary>
    /// Callers read the last state set by SetState; there is no locking around it.
    /// </summary>
    public MicTestState State => _state;
    public bool IsListening => _state == MicTestState.Listening;
    /// <summary>
    /// Falls back to a placeholder text until an engine has been picked.
    /// </summary>
    public string EngineName => _engine?.EngineName ?? "(未初始化)";
    public bool EngineReady => _engine?.IsAvailable ?? false;

    /// <param name="barCount">频谱条数量（UI 4~32）。</param>
    /// <param name="vadThreshold">能量阈值（0.01~1.0，越小越灵敏）。</param>
    public MicTestService(int barCount = 16, float vadThreshold = 0.20f)
    {
        // For example, 40 becomes 32 and 2 becomes 4.
        _barCount = Math.Clamp(barCount, 4, 32);
        _vadThreshold = Math.Clamp(vadThreshold, 0.01f, 1.0f);
    }

    // ---------------------------------------------------------------- 公开

    /// <summary>初始化识别引擎（进窗口时预热一次）。失败不抛异常。</summary>
    public async Task InitializeAsync(string language = "zh-CN",
        PreferredSttEngine preferredEngine = PreferredSttEngine.Sapi,
        CancellationToken ct = default)
    {
        // Returns early once an engine is available, so calling this again on every window open
        // costs nothing.
        if (_disposed || _engine?.IsAvailable == true) return;
        SetState(MicTestState.Initializing, "正在初始化语音引擎…");

        Logger.Info($"[MicTest] 初始化引擎（语言={language} preferred={preferredEngine}）", "InitializeAsync");
        try
        {
            // Candidates are tried in the order the factory returns them, and the first that
            // reports available is kept.
            var candidates = SttEngineFactory.Build(preferredEngine);
            ISttEngine? picked = null;
            foreach (var eng in candidates)
            {
                // An empty string is passed as the second argument for every candidate.
                await eng.InitializeAsync(language, string.Empty, ct).ConfigureAwait(false);
                if (eng.IsAvailable) { picked = eng; break; }
                // Candidates that initialized but are unavailable are disposed before the next one
                // is tried.
                eng.Dispose();
            }
            if (picked == null)
            {
                Logger.Warning("[MicTest] 所有 STT 引擎均不可用（试麦 STT 降级为「仅音量显示」模式）", "InitializeAsync");
                // Error is raised first so the UI can show the message, and then Idle lets the
                // user still start a volume-only test.
                SetState(MicTestState.Error, "STT 引擎不可用（仍可测试麦克风音量）");
                SetState(MicTestState.Idle);
                return;
            }
            _engine = picked;
            Logger.Info($"[MicTest] 引擎就绪：{picked.EngineName}", "InitializeAsync");
            SetState(MicTestState.Idle);
        }
        catch (OperationCanceledException) { SetState(MicTestState.Idle); }
        catch (Exception ex)
        {
            // Unlike the no-engine case, the state stays at Error here.
            Logger.Warning("[MicTest] 初始化异常：" + ex.Message, "InitializeAsync");
            SetState(MicTestState.Error, "初始化失败：" + ex.Message);
        }
    }

    /// <summary>开始试麦。</summary>
    /// <param name="deviceName">麦克风名称（空字符串 = 默认设备）。</param>
    public void Start(string deviceName = "")
    {
        // A second Start while listening does nothing; Start from Error or Idle rebuilds the
        // capture.
        if (_disposed || _state == MicTestState.Listening) return;

        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // Clears any half-collected segment from an earlier session so it is not joined to new
        // audio.
        ResetVadState();
        _smoothedRms = 0;
        _sttBusy = false;

        _mic?.Dispose();
        _mic = new MicrophoneCapture(SampleRate, deviceName);
        _mic.OnAudioFrame += OnAudioFrame;
        _mic.OnError += OnMicError;
        // Start is called after both handlers are attached, so a failure to open the device
        // reaches OnMicError.
        _mic.Start();     // MicrophoneCapture 自身处理丢失后 → OnError

        SetState(MicTestState.Listening, null);
        Logger.Info($"[MicTest] 试麦开始（device='{deviceName}'）", "Start");
    }

    /// <summary>停止试麦（保留引擎以供下次复用）。</summary>
    public void Stop()
    {
        // Error and Recognizing states still go through the full teardown.
        if (_state == MicTestState.Idle) return;

        Logger.Info("[MicTest] 试麦停止", "Stop");
        _cts?.Cancel();
        _mic?.Stop();
        _mic?.Dispose();
        _mic = null;
        ResetVadState();
        _smoothedRms = 0;
        // Pushes an all-zero bar set so the meter drops to empty at once.
        FireLevel(0f, false);
        SetState(MicTestState.Idle);
    }

    // ---------------------------------------------------------------- VAD / STT 管线

    private void OnAudioFrame(float[] frame)
    {
        // Frames that arrive after Stop cancels, or after Dispose, are ignored.
        if (_disposed || (_cts?.IsCancellationRequested ?? false)) return;

        var rms = ComputeRms(frame);
        // With alpha 0.3, starting from 0, two frames of RMS 0.05 give 0.015 and then 0.0255;
        // after the ×10 mapping, that is 0.15 (quiet) and then 0.255 (speaking) at the default
        // threshold of 0.20.
        _smoothedRms = SmoothAlpha * rms + (1 - SmoothAlpha) * _smoothedRms;

        // 把 rms 映射到 [0,1]（系数 10 与录入向导保持一致）
        var norm = Math.Clamp(_smoothedRms * 10f, 0f, 1f);
        var speaking = norm >= _vadThreshold;

        // 频谱推送：UI 直接消费
        FireLevel(_smoothedRms, speaking);

        // VAD 管线：仅在无识别任务正在运行时运作
        if (_engine?.IsAvailable == true && !_sttBusy)
            FeedVad(frame, speaking);
    }

    /// <summary>
    /// Frame-count state machine: loud frames start or extend a segment, and quiet frames are
    /// appended and counted. After 25 quiet frames in a row, the segment is committed, so the
    /// silence length depends on how many samples each capture frame carries.
    /// </summary>
    private void FeedVad(float[] frame, bool isSpeaking)
    {
        if (isSpeaking)
        {
            if (!_inSpeech)
            {
                _inSpeech = true;
                Logger.Debug("[MicTest] VAD: 语音开始", "FeedVad");
            }
            _silenceCount = 0;
            _speechBuf.AddRange(frame);

            // 安全上限：30s 强制提交（避免长时间打开麦克风误触发大段 PCM）
            if (_speechBuf.Count > SampleRate * 30)
            {
                Logger.Debug("[MicTest] VAD: 达到 30s 上限，强制提交", "FeedVad");
                CommitSpeech();
            }
        }
        else if (_inSpeech)
        {
            _speechBuf.AddRange(frame);    // 短暂静音也保留（避免切词）
            _silenceCount++;
            if (_silenceCount >= SilenceFramesToCommit)
            {
                Logger.Debug($"[MicTest] VAD: 静音 {_silenceCount} 帧，提交片段", "FeedVad");
                CommitSpeech();
            }
        }
    }

    private void CommitSpeech()
    {
        // An empty buffer only resets state and starts no recognition.
        if (_speechBuf.Count == 0) { ResetVadState(); return; }

        // The buffer is copied before ResetVadState clears it, because the recognition task keeps
        // this array.
        var pcm = _speechBuf.ToArray();
        ResetVadState();
        // Runs without being awaited; RunSttAsync catches its own exceptions and reports through
        // events and the log.
        _ = RunSttAsync(pcm, _cts?.Token ?? CancellationToken.None);
    }

    private async Task RunSttAsync(float[] pcm, CancellationToken ct)
    {
        // A second commit while one recognition runs is discarded here; that is what the _sttBusy
        // check in OnAudioFrame prevents.
        if (_sttBusy || _engine == null || !_engine.IsAvailable) return;
        _sttBusy = true;
        SetState(MicTestState.Recognizing, "正在识别…");

        // For example, 24,000 samples at 16 kHz come to 1,500 ms.
        var durMs = pcm.Length * 1000.0 / SampleRate;
        Logger.Info($"[MicTest] STT 开始（samples={pcm.Length}，dur={durMs:F0}ms）", "RunSttAsync");

        try
        {
            var result = await _engine.RecognizeAsync(pcm, SampleRate, ct).ConfigureAwait(false);

            // Empty results still raise OnSttResult with IsSuccess false, but they are not written
            // to either transcript log.
            if (result.IsEmpty)
            {
                Logger.Info("[MicTest] STT 无结果（静音/噪声）", "RunSttAsync");
                OnSttResult?.Invoke(this, new MicTestSttResultEventArgs
                {
                    Text = string.Empty,
                    Confidence = 0f,
                    Engine = _engine.EngineName,
                    IsSuccess = false,
                });
                return;
            }

            var r = result!;
            Logger.Info($"[MicTest] STT 成功：\"{r.Text}\"  conf={r.Confidence:F2}", "RunSttAsync");
            WriteTranscript(r.Text, r.Confidence, r.EngineName);
            // 同时写入调用链日志，与 chat 路径（VoiceInputService）共存
            VoiceInputService.WriteTranscriptLog(r.Text, r.Confidence, r.EngineName, "mictest", "", false);

            OnSttResult?.Invoke(this, new MicTestSttResultEventArgs
            {
                Text       = r.Text,
                Confidence = r.Confidence,
                Engine     = r.EngineName,
                IsSuccess  = true,
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from Stop or from a new Start, and it raises no result event.
            Logger.Debug("[MicTest] STT 被取消", "RunSttAsync");
        }
        catch (Exception ex)
        {
            Logger.Warning("[MicTest] STT 异常：" + ex.Message, "RunSttAsync");
            OnSttResult?.Invoke(this, new MicTestSttResultEventArgs
            {
                Text       = "识别出错：" + ex.Message,
                Confidence = 0f,
                Engine     = _engine?.EngineName ?? "unknown",
                IsSuccess  = false,
            });
        }
        finally
        {
            // Cleared in finally so that VAD feeding resumes after success, empty, error or
            // cancel.
            _sttBusy = false;
            // Returns to Listening only while the mic is still capturing, so a Stop made during
            // recognition leaves the state at Idle.
            if (_mic?.IsCapturing == true)
                SetState(MicTestState.Listening);   // 回到监听态
        }
    }

    /// <summary>
    /// The capture is left running here; only the state and message change.
    /// </summary>
    private void OnMicError(Exception ex)
    {
        Logger.Warning("[MicTest] 麦克风错误：" + ex.Message, "OnMicError");
        SetState(MicTestState.Error, "麦克风错误：" + ex.Message);
    }

    // ---------------------------------------------------------------- 工具

    /// <summary>根据 RMS 值生成频谱条数组（使用 log scale）。</summary>
    private void FireLevel(float rms, bool isSpeaking)
    {
        // Log scale: RMS 0.099 gives log10(10.9)/2 ≈ 0.519. With 16 bars (segment 0.0625), bars
        // 0–7 are full, bar 8 is (0.519 − 0.5)/0.0625 ≈ 0.30, and the rest are 0.
        var norm = Math.Clamp(MathF.Log10(1f + rms * 100f) / 2f, 0f, 1f);
        var bars = new float[_barCount];
        // 每条 = 当前能量在该段内的填充比例
        var segmentSize = 1f / _barCount;
        for (int i = 0; i < _barCount; i++)
        {
            var lo = i * segmentSize;
            var hi = (i + 1) * segmentSize;
            if (norm >= hi)       bars[i] = 1f;
            else if (norm <= lo)  bars[i] = 0f;
            else                  bars[i] = (norm - lo) / segmentSize;
        }
        OnLevel?.Invoke(this, new MicLevelEventArgs
        {
            Bars       = bars,
            RmsRaw     = rms,
            IsSpeaking = isSpeaking,
        });
    }

    /// <summary>
    /// For example, [0.1, −0.1, 0.1, −0.1] gives sqrt(0.04/4) = 0.1.
    /// </summary>
    private static float ComputeRms(float[] frame)
    {
        if (frame.Length == 0) return 0f;
        float sum = 0f;
        foreach (var v in frame) sum += v * v;
        return MathF.Sqrt(sum / frame.Length);
    }

    private void ResetVadState()
    {
        _speechBuf.Clear();
        _inSpeech = false;
        _silenceCount = 0;
    }

    /// <summary>
    /// Handlers run on whatever thread changes the state, which includes the recognition task's
    /// continuation.
    /// </summary>
    private void SetState(MicTestState state, string? message = null)
    {
        _state = state;
        OnStateChanged?.Invoke(this, new MicTestStateEventArgs { State = state, Message = message });
    }

    /// <summary>
    /// Static, and it swallows IO failures after logging, so transcript logging cannot end a test
    /// session.
    /// </summary>
    private static void WriteTranscript(string text, float confidence, string engine)
    {
        // 追加写入 voice_transcript.log（诊断日志）
        try
        {
            var line = $"[{DateTime.Now:HH:mm:ss}] [{engine}] conf={confidence:F2} \"{text}\"";
            File.AppendAllText(Constants.VoiceTranscriptLog, line + Environment.NewLine, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Logger.Warning("[MicTest] 写入 voice_transcript.log 失败：" + ex.Message, "WriteTranscript");
        }
    }

    // ---------------------------------------------------------------- Dispose

    public void Dispose()
    {
        // _disposed is set before Stop so that frames still in flight are ignored by OnAudioFrame.
        if (_disposed) return;
        _disposed = true;
        Stop();
        _cts?.Dispose(); _cts = null;
        _engine?.Dispose(); _engine = null;
        Logger.Debug("[MicTest] Disposed", "Dispose");
    }
}
