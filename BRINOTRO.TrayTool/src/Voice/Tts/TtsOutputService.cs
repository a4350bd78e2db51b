/*
 * Accepts text-to-speech requests and cancels, picks a synthesis engine from configuration, runs
 * each request as a queued session, and sends the audio or a no-audio fallback back over IPC.
 * HandleTtsRequestAsync and SpeakAsync merge request values with an emotion profile into a session
 * for TtsSessionManager, which calls SynthesizeForSessionAsync back; that method checks an LRU
 * cache, then streams or batch-synthesizes through TtsStreamPublisher. Reconfigure swaps the
 * engine under _engineLock while a running session keeps the engine it captured. Create must come
 * before StartAsync, and DisposeAsync undoes StartAsync's subscriptions.
 */
using System.Security.Cryptography;
using BRINOTRO.TrayTool.Utils;
using BRINOTRO.TrayTool.IPC;

namespace BRINOTRO.TrayTool.Voice.Tts;

/// <summary>
/// TTS 输出服务 —— C# Tool 侧的 TTS 总控制器
///
/// 启动流程
/// ────────────────────────────────────────────────────────────────────────────
/// 1. 启动时调用 TtsOutputService.StartAsync()
/// 2. 读取 TtsConfigStore.Current.PrimaryEngine
/// 3. 创建对应引擎（ITtsEngine）
/// 4. 启动 TtsSessionManager 后台消费循环
/// 5. 监听并处理 Unity 发来的 tts_request / tts_cancel 消息
///
/// 消息流
/// ────────────────────────────────────────────────────────────────────────────
/// Unity 侧生成 AI 回复 →
///   IpcChannel("tts_request") →
///     C# HandleTtsRequestAsync() →
///     TtsSessionManager.EnqueueAsync() →
///     engine.SynthesizeAsync() →
///     发送 tts_complete / stream_packet / audio_end 给 Unity →
///     Unity AudioManager 播放音频
/// </summary>
public sealed class TtsOutputService : IAsyncDisposable
{
    private const string Tag = "[TtsOutput]";

    /// <summary>
    /// Process-wide single instance set by Create and cleared by DisposeAsync, so a later Create
    /// after disposal builds a new service.
    /// </summary>
    private static TtsOutputService? _instance;

    private readonly IpcClient _ipc;
    private readonly TtsConfigStore _configStore;
    private readonly TtsSessionManager _sessionManager;
    private readonly TtsStreamPublisher _publisher;

    /// <summary>
    /// Replaced by Reconfigure; reads that must agree with a concurrent swap take _engineLock,
    /// while the status and diagnostic members read it directly.
    /// </summary>
    private ITtsEngine _engine;
    /// <summary>
    /// Swapped out whole by Reconfigure; a new instance starts empty.
    /// </summary>
    private TtsLruCache _cache;

    // 统计
    private int _totalRequests;
    /// <summary>
    /// Both counters feed the cache hit rate: 3 hits over 12 requests gives 0.25 in tts_status and
    /// "25.0%" in the diagnostic report.
    /// </summary>
    private int _cacheHits;
    /// <summary>
    /// Incremented atomically and formatted as eight hex digits, so the 26th generated id is
    /// "tts-0000001a".
    /// </summary>
    private long _sessionSeq;   // 会话序列号

    public static TtsOutputService? Instance => _instance;

    // ── 引擎状态变化事件（UI 订阅事件 + 轮询双模式）───────────────────

    /// <summary>引擎状态变化时触发，供 UI 订阅角标更新</summary>
    public event EventHandler<TtsStatusPayload>? EngineStatusChanged;

    // ── 会话完成事件（供 VoiceServiceManager 感知 VPS 转发会话完成）─────

    /// <summary>
    /// 会话完成时触发（由 TtsSessionManager 的 SessionCompleted 转发）。
    /// VoiceServiceManager 订阅此事件，收到后发送 vps_session_complete。
    /// </summary>
    public event EventHandler<TtsSessionCompletedArgs>? SessionCompleted;

    /// <summary>
    /// Guards _engine and _busyEngine together, so a swap and the start or end of a session see a
    /// consistent pair.
    /// </summary>
    private readonly object _engineLock = new();

    /// <summary>The engine the running session captured; Reconfigure leaves its release to that session.</summary>
    private ITtsEngine? _busyEngine;

    public string ActiveEngineName => _engine.Name;
    public bool IsReady => _engine.IsAvailable;
    public int QueuedCount => _sessionManager.QueuedCount;

    /// <summary>最近一个会话的生命周期状态（尚无会话时为 null）。</summary>
    public TtsSessionStatus? CurrentSessionStatus { get; private set; }

    // ─────────────────────────────────────────────────────────────
    // 构造与工厂
    // ─────────────────────────────────────────────────────────────

    private TtsOutputService(IpcClient ipc, TtsConfigStore configStore)
    {
        _ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
        _configStore = configStore ?? throw new ArgumentNullException(nameof(configStore));
        _publisher = new TtsStreamPublisher(ipc);
        _sessionManager = new TtsSessionManager();

        // 根据配置初始化引擎
        _engine = SelectEngine(configStore.Current);
        // The cache capacity comes from the same config snapshot that chose the engine.
        _cache = new TtsLruCache(configStore.Current.CacheSize);
    }

    /// <summary>
    /// A second call returns the existing instance and ignores its arguments.
    /// </summary>
    public static TtsOutputService Create(IpcClient ipc, TtsConfigStore configStore)
    {
        if (_instance is not null) return _instance;
        _instance = new TtsOutputService(ipc, configStore);
        return _instance;
    }

    // ─────────────────────────────────────────────────────────────
    // 生命周期
    // ─────────────────────────────────────────────────────────────

    public async Task StartAsync(CancellationToken ct = default)
    {
        // The session manager calls SynthesizeForSessionAsync for each dequeued session;
        // SessionCompleted is subscribed right after the loop starts.
        _sessionManager.Start(SynthesizeForSessionAsync);
        _sessionManager.SessionCompleted += OnSessionCompleted;

        // 订阅配置热重载事件
        _configStore.ConfigReloaded += OnConfigReloaded;

        // 订阅 IPC 连接状态：Unity 连上时立即推送引擎就绪状态
        _ipc.StateChanged += OnIpcStateChanged;

        // 引擎预热
        try
        {
            // Warmup failure is logged and start-up continues; the status pushed below then
            // reflects whatever IsAvailable reports.
            await _engine.WarmupAsync(ct);
            Logger.Info($"{Tag} 引擎预热完成  engine={_engine.Name}");
        }
        catch (Exception ex)
        {
            Logger.Warning($"{Tag} 引擎预热失败（非致命）: {ex.Message}");
        }

        // Sends nothing when IPC is not connected yet; OnIpcStateChanged pushes the status later,
        // on connection.
        PushStatusToUnity();
        Logger.Info($"{Tag} TtsOutputService 已启动  engine={_engine.Name}  streaming={_configStore.Current.EnableStreaming}");
    }

    // ─────────────────────────────────────────────────────────────
    // 处理 Unity 发来的 tts_request
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// 处理 tts_request IPC 消息
    /// </summary>
    public async Task HandleTtsRequestAsync(TtsRequestPayload req, CancellationToken ct = default)
    {
        // Null requests and blank text are dropped silently, before any counter changes.
        if (req == null || string.IsNullOrWhiteSpace(req.Text))
        {
            return;
        }

        var cfg = _configStore.Current;
        if (!cfg.EnableTts)
        {
            Logger.Debug($"{Tag} TTS 已禁用，跳过请求");
            return;
        }

        // 情感配置（情感标签驱动 TTS 参数）
        string resolvedEmotion = req.ResolvedEmotion;
        // The emotion profile supplies each default that the request leaves unset and can mark the
        // emotion as silent.
        var profile = cfg.GetEmotionProfile(resolvedEmotion);

        // 静默情感跳过播放
        if (profile.Silent)
        {
            Logger.Debug($"{Tag} 情感 {resolvedEmotion} 为静默状态，跳过");
            return;
        }

        // Only requests that pass the enable and silence checks are counted, so the hit rate is
        // over real synthesis attempts; a caller-supplied session id is kept, otherwise one is
        // generated from _sessionSeq.
        Interlocked.Increment(ref _totalRequests);

        // 构建会话
        string sessionId = string.IsNullOrEmpty(req.SessionId)
            ? $"tts-{Interlocked.Increment(ref _sessionSeq):x8}"
            : req.SessionId;

        // OutputFormat 规范化：支持"wav"/"audio-24khz-48kbitrate-mono-mp3"等多种写法
        string normalizedFormat = NormalizeOutputFormat(req.OutputFormat);

        // A request value equal to its fixed default (1.0 for speed, pitch and style degree, 0.85
        // for volume) counts as unset and the profile value wins; a speed of 1.2 is kept, while
        // 1.0 yields profile.Rate. Phonemes are requested only when both the request and the
        // config allow them.
        var options = new TtsSynthesisOptions
        {
            VoiceName = req.VoiceId ?? cfg.DefaultVoiceId,
            Rate = req.Speed != 1.0f ? req.Speed : profile.Rate,
            Pitch = req.Pitch != 1.0f ? req.Pitch : profile.Pitch,
            Volume = req.Volume != 0.85f ? req.Volume : profile.Volume,
            EmotionStyle = profile.Style,
            StyleDegree = req.StyleDegree != 1.0f ? req.StyleDegree : profile.StyleDegree,
            OutputFormat = normalizedFormat,
            RequestPhonemes = req.PhonemeOutput && cfg.EnablePhonemes,
            Language = req.Language
        };

        // Streaming needs both the config switch and the request flag.
        var session = new TtsSession
        {
            SessionId = sessionId,
            Text = req.Text,
            Options = options,
            Priority = req.Priority,
            RefMsgId = req.RefMsgId,
            Streaming = cfg.EnableStreaming && req.Streaming
        };

        // Ids are cut to their first eight characters in the log; shorter ids are printed whole.
        Logger.Info(
            $"{Tag} 处理 tts_request  sessionId={sessionId[..Math.Min(8, sessionId.Length)]}  " +
            $"priority={req.Priority}  text_len={req.Text.Length}  " +
            $"engine={_engine.Name}  emotion={resolvedEmotion}  format={normalizedFormat}  streaming={session.Streaming}");

        // The returned task is not awaited, so this method returns once the session is queued,
        // before synthesis.
        _sessionManager.EnqueueAsync(session);
    }

    /// <summary>将 Unity 端发来的 outputFormat 规范化为 EdgeTTS 可接受的格式字符串</summary>
    internal static string NormalizeOutputFormat(string? requested)
    {
        // Null, empty or blank input gets the mp3 format string.
        if (string.IsNullOrWhiteSpace(requested))
            return "audio-24khz-48kbitrate-mono-mp3";

        // 如果已是完整格式字符串（含 audio- 等前缀），直接使用
        var trimmed = requested.Trim();
        // The prefix check ignores case, and a matching value is passed through trimmed but
        // otherwise unchanged.
        if (trimmed.StartsWith("audio-", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("raw-", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("webm-", StringComparison.OrdinalIgnoreCase))
            return trimmed;   // 已是完整格式，直接透传

        // Both "wav" and "mp3" map to the same mp3 format, "pcm" and "pcm16k" map to raw PCM, and
        // anything else, such as "ogg", falls back to mp3.
        return trimmed.ToLowerInvariant() switch
        {
            "wav" or "mp3" => "audio-24khz-48kbitrate-mono-mp3",   // mp3 作为默认
            "pcm" or "pcm16k" => "raw-16khz-16bit-mono-pcm",
            _ => "audio-24khz-48kbitrate-mono-mp3"                  // 未知格式降级为 mp3
        };
    }

    /// <summary>
    /// 处理 tts_cancel IPC 消息
    /// </summary>
    public void HandleTtsCancel(TtsCancelPayload cancel)
    {
        // Null payloads and blank session ids are ignored without logging.
        if (cancel == null || string.IsNullOrWhiteSpace(cancel.SessionId)) return;

        // found reports whether the session manager held that id; an unknown id changes nothing
        // beyond this log line.
        bool found = _sessionManager.CancelSession(cancel.SessionId, cancel.Reason);
        Logger.Info($"{Tag} tts_cancel  sessionId={cancel.SessionId[..Math.Min(8, cancel.SessionId.Length)]}  found={found}  reason={cancel.Reason}");
    }

    /// <summary>全量打断（如用户说话）</summary>
    public void CancelAll()
    {
        // Delegates to the session manager, which holds both the queue and the running session.
        _sessionManager.CancelAll();
    }

    /// <summary>
    /// 直接朗读文本（外部服务直接调用，绕过 IPC 消息）
    /// </summary>
    public async Task SpeakAsync(
        string text,
        string emotionStyle = "general",
        string? refMsgId = null,
        CancellationToken ct = default)
    {
        // Always generates a fresh session id and priority 1, then takes the same path as an IPC
        // request, including the enable and silence checks.
        var req = new TtsRequestPayload
        {
            SessionId = $"tts-{Interlocked.Increment(ref _sessionSeq):x8}",
            Text = text,
            EmotionStyle = emotionStyle,
            Priority = 1,
            RefMsgId = refMsgId
        };

        await HandleTtsRequestAsync(req, ct);
    }

    // ─────────────────────────────────────────────────────────────
    // 引擎重配置（热重载时调用）
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// 根据新配置重新选择并初始化引擎。
    /// 调用方持有新 config 快照，本方法原子替换引擎实例。
    /// </summary>
    public void Reconfigure(TtsConfig newConfig)
    {
        // The new engine is built before the lock is taken, so the swap under the lock is only
        // reference assignments.
        var newEngine = SelectEngine(newConfig);
        ITtsEngine oldEngine;
        bool oldInUse;

        lock (_engineLock)
        {
            oldEngine = _engine;
            _engine = newEngine;
            // If the running session holds the old engine, disposing it here would break that
            // synthesis; its finally block disposes it instead once it sees the engine is no
            // longer current.
            oldInUse = oldEngine == _busyEngine;
            Logger.Info($"{Tag} 引擎重配置  {oldEngine.Name} → {newEngine.Name}  primaryEngine={newConfig.PrimaryEngine}");
        }

        // 同步释放旧引擎；正在合成的会话仍在用它时，由该会话结束后释放
        if (oldEngine != null && !oldInUse)
            oldEngine.DisposeAsync().AsTask().GetAwaiter().GetResult();

        // 同步重建缓存（新容量生效）
        if (newConfig.CacheSize != _cache.Count)
            _cache = new TtsLruCache(newConfig.CacheSize);

        // 异步预热新引擎（不阻塞 Reconfigure 调用方）
        _ = Task.Run(async () =>
        {
            // The warmup task reads _engine again when it runs, so after two quick reconfigures it
            // warms whichever engine is current then.
            try
            {
                ITtsEngine engineToWarm;
                lock (_engineLock) { engineToWarm = _engine; }
                // Warmup is cancelled after 15 seconds, and a timeout is logged as a warning like
                // any other failure.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                await engineToWarm.WarmupAsync(cts.Token).ConfigureAwait(false);
                Logger.Info($"{Tag} 引擎 Warmup 完成  name={engineToWarm.Name}  available={engineToWarm.IsAvailable}");
            }
            catch (Exception ex)
            {
                Logger.Warning($"{Tag} 引擎 Warmup 失败: {ex.Message}");
            }
            finally
            {
                // Warmup 完成（或失败）后发送最新引擎状态
                PushStatusToUnity();
            }
        });
    }

    // ─────────────────────────────────────────────────────────────
    // 合成回调（SessionManager → 引擎）
    // ─────────────────────────────────────────────────────────────

    private async Task<TtsSynthesisResult> SynthesizeForSessionAsync(TtsSession session, CancellationToken ct)
    {
        // The config is read once per session, so a reload during synthesis does not change this
        // session's cache decision.
        var cfg = _configStore.Current;
        var opts = session.Options;
        CurrentSessionStatus = new TtsSessionStatus(session.SessionId, TtsLifecycleState.Synthesizing);

        // 缓存查询
        string cacheKey = $"{opts.VoiceName}|{opts.EmotionStyle}|{opts.Rate}|{opts.Pitch}|{opts.Volume}|{opts.StyleDegree}|{opts.OutputFormat}|{session.Text}";
        // The cache key holds every option that shapes the audio, so a request that differs in
        // rate, pitch, volume, style degree or output format gets its own clip; a hit keeps the
        // format and duration the engine gave. A CacheSize of zero or less turns both lookup and
        // store off.
        if (cfg.CacheSize > 0 && _cache.TryGet(cacheKey, out var cached))
        {
            // A hit never touches the engine, so it works even when the current engine is
            // unavailable.
            Interlocked.Increment(ref _cacheHits);
            Logger.Debug($"{Tag} 缓存命中  key={cacheKey[..Math.Min(30, cacheKey.Length)]}");
            // Cached results carry no phonemes and zero latency; only audio, format and duration
            // are reused.
            var cachedResult = new TtsSynthesisResult
            {
                Audio = cached.Audio,
                AudioFormat = cached.AudioFormat,
                DurationMs = cached.DurationMs,
                Phonemes = Array.Empty<TtsPhonemeEvent>(),
                EngineUsed = _engine.Name + "(cached)",
                LatencyMs = 0
            };
            // Hits are published the same way as batch results, including stream framing when the
            // session streams.
            await PublishResultAsync(session, cachedResult, opts.EmotionStyle, session.Streaming, ct);
            return cachedResult;
        }

        ITtsEngine engine;
        // The engine reference is read under the lock once and used for the whole session, so a
        // Reconfigure mid-synthesis does not switch engines halfway through this request; an engine
        // it replaced meanwhile is released when the session ends.
        lock (_engineLock) { engine = _engine; _busyEngine = engine; }
        try
        {
            // An unavailable engine gets a no-audio request sent to the peer and an empty result,
            // and nothing is cached.
            if (!engine.IsAvailable)
            {
                // 降级：发送不带音频的 tts_request 给 Unity
                Logger.Warning($"{Tag} 引擎不可用 {engine.Name}，发送降级请求（无音频）");
                _publisher.SendTtsRequest(session, opts.EmotionStyle);
                return new TtsSynthesisResult { EngineUsed = engine.Name + "(unavailable)" };
            }

            TtsSynthesisResult result;

            // A streaming session falls back to the batch path when the engine cannot stream.
            if (session.Streaming && engine.SupportsStreaming)
            {
                // 流式路径：实时推送 + 收集结果
                var allFrames = new List<byte[]>(32);
                // Frames are pushed out as they arrive and also collected in allFrames, so the
                // whole clip can be cached and sent once more at the end.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                await _publisher.PublishStreamAsync(session, engine.StreamAsync(session.Text, opts, ct),
                    allFrames, ct);
                sw.Stop();
                CurrentSessionStatus = new TtsSessionStatus(session.SessionId, TtsLifecycleState.DispatchedToPlayer);

                // Frames are joined in arrival order: frames of 4000 and 2000 bytes give a
                // 6000-byte buffer with the second frame at offset 4000.
                int totalLen = allFrames.Sum(f => f.Length);
                var merged = new byte[totalLen];
                int off = 0;
                foreach (var f in allFrames)
                {
                    Array.Copy(f, 0, merged, off, f.Length);
                    off += f.Length;
                }

                // The duration is estimated from byte count alone: 6000 bytes gives 1000 ms and
                // 30000 bytes gives 5000 ms.
                result = new TtsSynthesisResult
                {
                    Audio = merged,
                    AudioFormat = "mp3",
                    DurationMs = (int)((long)totalLen * 1000 / 6_000),
                    Phonemes = Array.Empty<TtsPhonemeEvent>(),
                    EngineUsed = engine.Name,
                    LatencyMs = sw.ElapsedMilliseconds
                };

                // 发送最终汇总包
                if (result.Audio.Length > 0)
                {
                    // With no frames there is no final packet or audio_end, and the empty result
                    // is not cached.
                    _publisher.SendFinalPacket(session, result, opts.EmotionStyle);
                    _publisher.SendAudioEnd(session);
                }
            }
            else
            {
                // 批量路径
                result = await engine.SynthesizeAsync(session.Text, opts, ct);

                // A failed batch result is returned without being published or cached, and the
                // peer gets the no-audio request instead.
                if (!result.IsSuccess)
                {
                    Logger.Warning($"{Tag} 合成失败，降级到无音频模式  engine={engine.Name}");
                    _publisher.SendTtsRequest(session, opts.EmotionStyle);
                    return result;
                }

                await PublishResultAsync(session, result, opts.EmotionStyle, session.Streaming, ct);
            }

            // 写入缓存
            if (cfg.CacheSize > 0 && result.Audio.Length > 0)
            {
                // Only non-empty audio is stored, under the key built before synthesis.
                _cache.Put(cacheKey, result);
            }

            return result;
        }
        finally
        {
            // Clears the busy marker whether synthesis succeeded, threw or was cancelled, and
            // disposes the captured engine only if Reconfigure replaced it meanwhile.
            bool retired;
            lock (_engineLock) { _busyEngine = null; retired = engine != _engine; }
            if (retired)
                await engine.DisposeAsync();
        }
    }

    private async Task PublishResultAsync(TtsSession session, TtsSynthesisResult result,
        string emotionStyle, bool streaming, CancellationToken ct)
    {
        // For streaming sessions the complete clip is first resent as stream packets.
        if (streaming)
        {
            await _publisher.PublishCompleteAsStreamAsync(session, result.Audio, result.AudioFormat, ct);
        }

        // The final packet goes out for both modes and marks the session as dispatched; audio_end
        // follows only for streaming sessions.
        _publisher.SendFinalPacket(session, result, emotionStyle);
        CurrentSessionStatus = new TtsSessionStatus(session.SessionId, TtsLifecycleState.DispatchedToPlayer);

        if (streaming)
        {
            _publisher.SendAudioEnd(session);
        }
    }

    // ─────────────────────────────────────────────────────────────
    // 会话完成通知（VPS 转发场景）
    // ─────────────────────────────────────────────────────────────

    /// <summary>
    /// 会话完成时由 TtsSessionManager 触发，转发给 SessionCompleted 订阅方。
    /// </summary>
    private void OnSessionCompleted(object? sender, TtsSessionCompletedArgs e)
    {
        // The status becomes Completed before subscribers run, and a throwing subscriber is logged
        // so it cannot stop the session manager's completion path.
        CurrentSessionStatus = new TtsSessionStatus(e.Session.SessionId, TtsLifecycleState.Completed);
        try
        {
            SessionCompleted?.Invoke(this, e);
        }
        catch (Exception ex)
        {
            Logger.Warning($"{Tag} SessionCompleted 事件异常: {ex.Message}");
        }
    }

    // ─────────────────────────────────────────────────────────────
    // 配置热重载
    // ─────────────────────────────────────────────────────────────

    private void OnConfigReloaded(object? sender, TtsConfig config)
    {
        Logger.Info($"{Tag} 收到配置热重载事件，重新配置服务");
        // Reload handling runs on the raising thread, and old-engine disposal inside Reconfigure
        // blocks it.
        Reconfigure(config);
    }

    // ─────────────────────────────────────────────────────────────
    // IPC 连接事件（Unity 连上时立刻推状态）
    // ─────────────────────────────────────────────────────────────

    private void OnIpcStateChanged(IpcConnectionState state)
    {
        // Only the transition to Connected matters; status comes first, then the engine list.
        if (state != IpcConnectionState.Connected) return;
        Logger.Info($"{Tag} Unity IPC 已连接，推送 TTS 就绪状态");
        PushStatusToUnity();
        PushEngineListToUnity();
    }

    /// <summary>向 Unity 推送当前可用引擎列表。</summary>
    private void PushEngineListToUnity()
    {
        if (_ipc.State != IpcConnectionState.Connected) return;

        // "Edge, sapi,,edge" becomes ["edge", "sapi"]: entries are trimmed, lowercased, blanks
        // dropped and duplicates removed.
        var chain = _configStore.Current.FallbackChain
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => n.ToLowerInvariant()).Distinct().ToArray();

        // An entry is active only if its lowercased name equals the engine's Name exactly; every
        // other entry is reported available without being checked.
        var entries = chain.Select(name => new TtsEngineEntry
        {
            Name = name,
            DisplayName = name switch
            {
                "edge" => "EdgeTTS（微软·云端）",
                "sapi" => "Windows SAPI（离线）",
                "baidu" => "百度语音（云端）",
                "xfyun" => "科大讯飞（云端）",
                "elevenlabs" => "ElevenLabs（云端）",
                "noop" => "空引擎（已禁用）",
                _ => name
            },
            IsActive = name == _engine.Name,
            // 对当前激活引擎沿用 _engine.IsAvailable，对未激活引擎默认可用
            IsAvailable = name == _engine.Name ? _engine.IsAvailable : true
        }).ToArray();

        var payload = new TtsEngineListPayload
        {
            Engines = entries,
            ActiveEngine = _engine.Name
        };
        _ipc.Send("tts_engine_list", payload);
        Logger.Debug($"{Tag} tts_engine_list 已推送  engines=[{string.Join(",", chain)}]");
    }

    // ─────────────────────────────────────────────────────────────
    // 引擎选择
    // ─────────────────────────────────────────────────────────────

    private static ITtsEngine SelectEngine(TtsConfig cfg)
    {
        // The name is lowercased, so "AUTO" and "Sapi" are accepted.
        var primary = cfg.PrimaryEngine.ToLowerInvariant();

        // For "auto", only the "low" preset selects SAPI; every other preset selects the edge
        // engine.
        if (primary == "auto")
        {
            // 根据音质等级选择
            primary = cfg.QualityPreset.ToLowerInvariant() switch
            {
                "low" => "sapi",
                "medium" => "edge",
                "high" => "edge",
                _ => "edge"
            };
        }

        // An unknown name yields null here, so a misspelled primary engine still ends with
        // EdgeTtsEngineV2.
        var engine = CreateEngineFromConfig(primary, cfg)
            ?? new EdgeTtsEngineV2();  // 兜底

        return engine;
    }

    /// <summary>
    /// 根据引擎名称创建具体引擎实例。
    /// 注入各引擎所需的认证配置（API Key / ClientId 等）。
    /// </summary>
    internal static ITtsEngine? CreateEngineFromConfig(string engineName, TtsConfig cfg) =>
        engineName.ToLowerInvariant() switch
        {
            "edge" => new EdgeTtsEngineV2(),
            "sapi" => new WindowsSapiEngine(),
            "baidu" => new BaiduTtsEngine { Speaker = cfg.BaiduTtsSpeaker },
            "xfyun" => new XfyunTtsEngine
            {
                AppId = cfg.XfyunAppId,
                ApiKey = DpapiDecrypt(cfg.XfyunApiKey),
                ApiSecret = DpapiDecrypt(cfg.XfyunApiSecretEncrypted),
                VoiceName = string.IsNullOrEmpty(cfg.XfyunVoiceName) ? "aisjiuxu" : cfg.XfyunVoiceName
            },
            "elevenlabs" => new ElevenLabsTtsEngine
            {
                ApiKey = DpapiDecrypt(cfg.ElevenLabsApiKeyEncrypted),
                VoiceId = string.IsNullOrEmpty(cfg.ElevenLabsVoiceId) ? "21m00Tcm4TlvDq8ikWAM" : cfg.ElevenLabsVoiceId,
                ModelId = string.IsNullOrEmpty(cfg.ElevenLabsModelId) ? "eleven_multilingual_v2" : cfg.ElevenLabsModelId
            },
            "noop" or "none" => new NoopTtsEngine(),
            _ => ReturnNullLogged(engineName)
        };

    /// <summary>解密 DPAPI 加密的配置字段（凭据不再明文存储）。</summary>
    internal static string DpapiDecrypt(string? encryptedBase64)
    {
        // Null or empty input returns an empty string without calling into DPAPI.
        if (string.IsNullOrEmpty(encryptedBase64)) return string.Empty;
        try
        {
            var encrypted = Convert.FromBase64String(encryptedBase64);
            // CurrentUser scope means only the same Windows user account can decrypt the value.
            var bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[TtsOutput] DPAPI 解密失败: {ex.Message}");
            // Bad Base64 or a failed unprotect also return an empty string, so an engine is still
            // built, with empty credentials.
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns null so that SelectEngine falls back to EdgeTtsEngineV2, and logs the rejected name.
    /// </summary>
    private static ITtsEngine? ReturnNullLogged(string engineName)
    {
        Logger.Warning($"[TtsOutput] 未知引擎名称 '{engineName}'，将降级使用 EdgeTTS");
        return null;
    }

    // ─────────────────────────────────────────────────────────────
    // 状态推送到 Unity
    // ─────────────────────────────────────────────────────────────

    private void PushStatusToUnity()
    {
        // Without a connection nothing is sent and EngineStatusChanged is not raised either.
        if (_ipc.State != IpcConnectionState.Connected) return;

        // Zero requests gives a hit rate of 0 instead of dividing by zero.
        float hitRate = _totalRequests > 0
            ? (float)_cacheHits / _totalRequests
            : 0f;

        // 以配置的 FallbackChain 作为可用引擎列表推送给 Unity
        var chain = _configStore.Current.FallbackChain
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(n => n.ToLowerInvariant()).Distinct().ToArray();

        // An empty fallback chain is reported as just the active engine's name.
        var status = new TtsStatusPayload
        {
            ActiveEngine = _engine.Name,
            IsReady = _engine.IsAvailable,
            AvailableEngines = chain.Length > 0 ? chain : new[] { _engine.Name },
            CacheHitRate = hitRate
        };

        // The UI event is raised after the IPC send, and exceptions from its handlers are
        // discarded.
        _ipc.Send("tts_status", status);
        Logger.Debug($"{Tag} tts_status 已推送  engine={_engine.Name}  ready={_engine.IsAvailable}  chain=[{string.Join(",", status.AvailableEngines)}]");

        // 触发 UI 状态变化事件，UI 层可订阅更新角标
        try { EngineStatusChanged?.Invoke(this, status); } catch { }
    }

    // ─────────────────────────────────────────────────────────────
    // 诊断
    // ─────────────────────────────────────────────────────────────

    public string GetDiagnosticReport()
    {
        // Shown as a percentage with one decimal, or "n/a" before any request.
        var hitRate = _totalRequests > 0
            ? $"{_cacheHits * 100.0 / _totalRequests:F1}%"
            : "n/a";

        return
            $"{Tag}\n" +
            $"  Engine:    {_engine.GetStatus()}\n" +
            $"  Session:   {_sessionManager.GetDiagnosticReport()}\n" +
            $"  Requests:  {_totalRequests}  CacheHits: {_cacheHits} ({hitRate})\n" +
            $"  Cache:     {_cache.Count} items";
    }

    // ─────────────────────────────────────────────────────────────
    // 释放
    // ─────────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        // The instance is cleared first so Create can build a new service even if a later disposal
        // step throws.
        _instance = null;
        _configStore.ConfigReloaded -= OnConfigReloaded;
        _sessionManager.SessionCompleted -= OnSessionCompleted;
        _ipc.StateChanged -= OnIpcStateChanged;
        // The session manager is disposed before the engine, so its loop stops calling synthesis
        // before the engine is released.
        await _sessionManager.DisposeAsync();
        await _engine.DisposeAsync();
        // The service also disposes the config store it was given, so callers must not use it
        // afterwards.
        _configStore.Dispose();
        Logger.Info($"{Tag} 已释放");
    }
}
