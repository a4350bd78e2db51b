/*
 * Coordinates the voice input pipeline. Microphone frames go to a KWS detector and a VAD, VAD
 * speech segments become STT recognition jobs, and recognized text leaves over IPC through a
 * publisher, a command hook or an intent router. Sessions live in the shared VoiceSessionManager
 * singleton: PTT requests and wakeword hits open them, HardStart opens them from VAD segments, and
 * mic errors, IPC disconnects and Unity going offline cancel them. Two volatile HardStart flags
 * decide how frames are routed, and other sessions pause that routing while they run.
 * InitializeAsync must complete before Start does anything, and AppState property changes drive
 * runtime reconfiguration.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.IPC;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Voice
{
    /// <summary>
    /// VoiceInputService 协调器。只管理服务生命周期、IPC 订阅、状态标志、dispose。
    /// 职责划分：
    ///   - 会话逻辑 → VoiceSessionManager
    ///   - KWS 逻辑 → WakewordDetector
    ///   - 语音转文字 → ISttEngine
    ///   - IPC 发布 → VoiceIpcPublisher
    ///   - 健康检查 → HealthMonitor
    ///   - VoiceInputService 只做生命周期协调
    /// </summary>
    public sealed class VoiceInputService : IDisposable
    {
        /// <summary>
        /// Prefix put on every log line from Log, and on the warnings written by PersistTriggerMode
        /// and the static WriteTranscriptLog.
        /// </summary>
        private const string Tag = "[VoiceInputService]";

        private readonly VoiceConfig _config;
        private readonly IpcClient _ipc;
        private readonly VoiceIpcPublisher _publisher;
        private readonly VoiceSessionManager _sessions;
        private readonly HealthMonitor _health;
        private readonly MicrophoneCapture _mic;
        private readonly VadProcessor _vad;
        private readonly WakewordDetector _kws;
        /// <summary>
        /// This is the first engine in _engines that reported itself available during
        /// InitializeAsync; while it is null, RunSttAsync ends each session with no result.
        /// </summary>
        private ISttEngine? _activeEngine;
        /// <summary>
        /// When set, RunSttAsync hands recognized text to Route and only logs the returned
        /// category, instead of calling PublishUserVoiceInput itself.
        /// </summary>
        private VcIntentRouter? _vcRouter;
        // WT 命令钩子：语音文本先尝试命中 WT 快捷命令，命中即作为命令执行，不走用户对话通路；
        // 未命中/失败则降级回原对话通路。
        private Func<string, float, string, Task<bool>>? _wtCommandHook;
        /// <summary>
        /// Loaded once in the constructor. RunSttAsync checks it before the transcript log, usage
        /// counting and any publishing, so filtered text reaches none of them.
        /// </summary>
        private readonly VoiceFilterConfig _filter;

        /// <summary>
        /// Set only as the last step of a completed InitializeAsync; Start, HandleMicStartRequest
        /// and the capability push on reconnect all depend on it.
        /// </summary>
        private volatile bool _initialized;
        private volatile bool _disposed;
        private bool _started;

        // PTT 超时 CancellationToken
        private CancellationTokenSource? _pttCts;

        // HardStart 状态
        private volatile bool _hardStartListening;   // HardStart.Start 已调用
        /// <summary>
        /// Pausing never stops the microphone. It only changes how OnMicAudioFrame feeds the VAD
        /// and stops OnVadSpeechSegment from opening HardStart sessions.
        /// </summary>
        private volatile bool _hardStartPaused;       // PTT/IPC 会话占用时临时暂停

        // 防止设置变更回环触发 IPC（HardStart 守卫）
        private volatile bool _suppressVoiceControlSync;
        /// <summary>
        /// Both suppress flags are raised only around the AppState writes in Start, so
        /// OnAppStatePropertyChanged ignores those mirrored values instead of sending mute IPC or
        /// reconfiguring again.
        /// </summary>
        private volatile bool _suppressWakewordSync;

        /// <summary>已构建的 STT 引擎列表，用于 Dispose 正确释放持有的资源。</summary>
        private ISttEngine[] _engines = Array.Empty<ISttEngine>();

        /// <summary>
        /// Builds every component from the given config and wires their events, but starts nothing.
        /// The microphone first runs when Start, a PTT request or a reconfiguration asks for it.
        /// </summary>
        public VoiceInputService(IpcClient ipc, VoiceConfig config)
        {
            _config  = config;
            _ipc     = ipc;
            // The session manager is a process-wide singleton, so session state is shared with
            // anything else that uses VoiceSessionManager.Instance.
            _sessions = VoiceSessionManager.Instance;
            _publisher = new VoiceIpcPublisher(ipc, config);
            _health   = new HealthMonitor(ipc, config, _publisher);
            _mic      = new MicrophoneCapture(config.SampleRate, config.MicDeviceName);
            _vad      = new VadProcessor(config.VadThreshold, config.VadSilenceMs, config.SampleRate);
            _kws      = new WakewordDetector(config);
            _filter   = VoiceFilterConfig.Load();

            // 事件订阅（VoiceInputService 是事件协调者）
            _vad.OnSpeechSegment       += OnVadSpeechSegment;
            _kws.OnWakewordDetected    += OnWakewordDetected;
            _mic.OnAudioFrame          += OnMicAudioFrame;
            _mic.OnError               += OnMicError;
            _ipc.MessageReceived       += OnIpcMessageReceived;
            _ipc.StateChanged          += OnIpcStateChanged;
            // Unity going offline cancels the active session, and coming back online re-sends the
            // capability report and config.
            _health.OnUnityOffline     += OnUnityOffline;
            _health.OnUnityOnline      += OnUnityOnline;
            // This subscription lets settings toggles reconfigure the service at runtime, and
            // Dispose removes it again.
            AppState.Instance.PropertyChanged += OnAppStatePropertyChanged;
        }

        /// <summary>
        /// Handles only two property names and ignores all others. A VoiceControlEnabled change
        /// writes HardStartEnabled, starts or stops HardStart and tells Unity over IPC.
        /// UpdateBaiduUsage also reaches this path when it sets VoiceControlEnabled to false after
        /// a quota is hit.
        /// </summary>
        private void OnAppStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "VoiceControlEnabled")
            {
                if (_suppressVoiceControlSync) return;

                bool enabled = AppState.Instance.VoiceControlEnabled;
                _config.HardStartEnabled = enabled;
                ReconfigureHardStart(enabled);

                // The mute flag is the inverse of the toggle: enabling sends voice_input_unmute
                // with Mute=false, and disabling sends voice_input_mute with Mute=true.
                string msgType = enabled ? "voice_input_unmute" : "voice_input_mute";
                _ipc.Send(msgType, new VoiceInputMutePayload
                {
                    Mute   = !enabled,
                    Source = "traytool_global",
                    Ts     = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
                Log($"VoiceControlEnabled → {enabled}（已同步 Unity IPC）");
                return;
            }

            if (e.PropertyName == "WakewordEnabled")
            {
                if (_suppressWakewordSync) return;
                // Fire-and-forget; ReconfigureWakewordAsync catches and logs its own exceptions,
                // so the discarded task does not carry a fault.
                _ = ReconfigureWakewordAsync(AppState.Instance.WakewordEnabled);
            }
        }

        // ═══════════════════════════════════════════════════════════
        //   公共 API
        // ═══════════════════════════════════════════════════════════

        public bool IsEnabled => _config.EnableVoiceInput;
        public bool IsInitialized => _initialized;
        /// <summary>
        /// Shows a placeholder label both before initialization and after it if no engine reported
        /// itself available.
        /// </summary>
        public string ActiveEngine => _activeEngine?.EngineName ?? "(未初始化)";

        /// <summary>是否正在录音（PTT 或 HardStart）。</summary>
        public bool IsRecording => _sessions.CurrentState == VoiceSessionState.Recording;

        /// <summary>HardStart 是否已激活且未暂停。</summary>
        public bool IsHardStartActive => _hardStartListening && !_hardStartPaused;

        /// <summary>KWS 是否可用。</summary>
        public bool IsWakewordAvailable => _kws.IsAvailable;

        /// <summary>
        /// 运行时切换 HardStart，由 AppState.PropertyChanged 触发。
        /// </summary>
        public void ReconfigureHardStart(bool enabled)
        {
            _config.HardStartEnabled = enabled;

            // Enabling only acts once Start has run on an initialized service. Before that, the
            // flag written above is read by Start, which then starts listening itself.
            if (enabled && _started && _initialized && !_hardStartListening)
            {
                StartHardStartListening();
                Log("HardStart 已通过 Settings 热重载启用");
            }
            else if (!enabled && _hardStartListening)
            {
                var activeSession = _sessions.ActiveSession;
                // The HardStart session is cancelled while _hardStartListening is still true, so
                // HandleCancelledSession leaves the mic running; the flags are cleared just after.
                if (activeSession?.TriggerMode == "hardstart")
                    HandleCancelledSession(activeSession.SessionId, "hardstart_disabled");
                _hardStartListening = false;
                _hardStartPaused    = false;
                // The mic stays on only when wakeword listening needs it. For example, with
                // TriggerMode=Both and KWS available the mic keeps running for the detector; with
                // PTT it is stopped.
                if (!((_config.TriggerMode == VoiceTriggerMode.Wakeword || _config.TriggerMode == VoiceTriggerMode.Both) && _kws.IsAvailable))
                    _mic.Stop();
                AppState.Instance.VoiceServiceStatus = BuildIdleStatus();
                Log("HardStart 已通过 Settings 热重载禁用");
            }
            else
            {
                // This branch covers enabling before Start or before initialization, enabling
                // while already listening, and disabling while not listening.
                Log($"ReconfigureHardStart({enabled})：无需变更（listening={_hardStartListening} started={_started})");
            }
        }

        /// <summary>
        /// 运行时切换唤醒词监听，由 AppState.PropertyChanged 触发。
        /// 开启时自动设 TriggerMode=Both（同时保留 PTT）并启动 KWS，
        /// 关闭时回退到 PTT-only 并在不再需要时关闭麦克风。
        /// 启用和关闭后均将 TriggerMode 落盘。
        /// </summary>
        private async Task ReconfigureWakewordAsync(bool enabled)
        {
            try
            {
                // Enabling moves TriggerMode from PTT to Both, so InitializeAsync, Start and
                // OnMicAudioFrame all treat wakeword listening as on from here.
                if (enabled)
                {
                    // 启用：自动切换到 Both 模式（PTT+唤醒词共存）
                    if (_config.TriggerMode == VoiceTriggerMode.PTT)
                        _config.TriggerMode = VoiceTriggerMode.Both;

                    // 尚未初始化时先完成整体初始化并启动
                    if (!_initialized)
                    {
                        // TriggerMode is already Both here, so InitializeAsync passes its gate and
                        // loads KWS even when EnableVoiceInput and HardStartEnabled are both
                        // false. Start then starts the mic and the detector.
                        await InitializeAsync().ConfigureAwait(false);
                        Start();
                        PersistTriggerMode();
                        return;
                    }

                    // KWS is only loaded by InitializeAsync in the wakeword modes, so a service
                    // that started in PTT mode loads the detector here on first enable.
                    if (!_kws.IsAvailable)
                    {
                        await _kws.InitializeAsync().ConfigureAwait(false);
                        Log($"KWS 热重载初始化完成（可用={_kws.IsAvailable} backend={_kws.BackendName}）");
                    }

                    // While HardStart is listening, the mic is already running.
                    if (!_hardStartListening)
                    {
                        _mic.Start();  // 确保 mic 在监听
                    }

                    // If KWS is still unavailable after loading, no wakeword listening starts and
                    // the status and report below reflect that.
                    if (_kws.IsAvailable && !_kws.IsListening)
                    {
                        _kws.StartListening();
                        Log($"唤醒词监听已通过热重载启用");
                    }

                    AppState.Instance.VoiceServiceStatus = BuildIdleStatus();

                    // When not connected, OnIpcStateChanged pushes the capability report and
                    // config once the connection returns.
                    if (_ipc.State == IpcConnectionState.Connected)
                    {
                        PublishCapabilityAndConfig();
                    }

                    // 持久化启用结果
                    PersistTriggerMode();
                }
                else
                {
                    // 关闭：回退到 PTT-only
                    if (_config.TriggerMode == VoiceTriggerMode.Wakeword || _config.TriggerMode == VoiceTriggerMode.Both)
                        _config.TriggerMode = VoiceTriggerMode.PTT;

                    if (_kws.IsListening)
                    {
                        _kws.StopListening();
                        Log($"唤醒词监听已通过热重载关闭");
                    }

                    // 不需要麦克风时才关
                    if (!_hardStartListening && _sessions.CurrentState != VoiceSessionState.Recording)
                    {
                        _mic.Stop();
                    }

                    AppState.Instance.VoiceServiceStatus = BuildIdleStatus();

                    if (_ipc.State == IpcConnectionState.Connected)
                    {
                        PublishCapabilityAndConfig();
                    }

                    // 持久化关闭结果
                    PersistTriggerMode();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged only. The caller discards the task, so a failure leaves
                // whatever state the steps before it had set.
                Log($"ReconfigureWakewordAsync({enabled}) 异常：{ex.Message}");
            }
        }

        /// <summary>异步将当前 TriggerMode 写回配置，不阻塞热路径。</summary>
        private void PersistTriggerMode()
        {
            // Reloads the stored config, copies only TriggerMode into it and saves it on the
            // thread pool. Other stored settings are kept, and other in-memory changes to _config
            // are not written. The task reads TriggerMode when it runs, not when it was queued.
            Task.Run(() =>
            {
                try
                {
                    var cfg = VoiceConfig.Load();
                    cfg.TriggerMode = _config.TriggerMode;
                    cfg.Save();
                }
                catch (Exception ex) { Logger.Warning($"{Tag} TriggerMode 持久化失败：{ex.Message}", nameof(PersistTriggerMode)); }
            });
        }

        /// <summary>
        /// 由运行时在创建 VcIntentRouter 后调用，
        /// 让 VoiceInputService 把识别结果路由到五分类层，而不是直接 user_voice_input。
        /// router 为 null 则退回直通。
        /// </summary>
        public void RegisterVcRouter(VcIntentRouter? router)
        {
            // Passing null restores direct PublishUserVoiceInput calls in RunSttAsync; this takes
            // effect from the next recognition result.
            _vcRouter = router;
            Log(_vcRouter != null
                ? $"VcIntentRouter 已注册（ruleSet={router!.ActiveRuleSet} rules={router.RuleCount}）"
                : "VcIntentRouter 已取消注册，退回 user_voice_input 直通模式");
        }

        /// <summary>
        /// 注册 WT 快捷命令钩子。
        /// 钩子收到 (sttText, confidence, sessionId) 后自行查询/执行快捷命令，
        /// 命中返回 true（语音文本作为命令执行，不走用户对话通路），
        /// 未命中/执行失败返回 false（由本服务降级回原 user_voice_input 对话通路）。
        /// 注册（非 null）/取消（null）。
        /// </summary>
        public void RegisterWtCommandHook(Func<string, float, string, Task<bool>>? hook)
        {
            // RunSttAsync reads this field once per result, so registering or clearing the hook
            // affects later results only.
            _wtCommandHook = hook;
            Log(hook != null
                ? "WtCommandHook 已注册（语音→命令面外部通路）"
                : "WtCommandHook 已取消");
        }

        /// <summary>
        /// Runs once per service: STT engines first, then the VAD, then KWS. It returns early,
        /// leaving _initialized false, when voice input, HardStart and wakeword are all off, so
        /// ReconfigureWakewordAsync can still initialize later.
        /// </summary>
        public async Task InitializeAsync(CancellationToken ct = default)
        {
            // Returns at once after success or after Dispose.
            if (_initialized || _disposed) return;

            // 判断是否需要初始化：语音输入开启 / HardStart开启 / 唤醒词开启 均需初始化麦克风
            bool wakewordEnabled = _config.TriggerMode == VoiceTriggerMode.Wakeword
                                || _config.TriggerMode == VoiceTriggerMode.Both;
            // The wakeword test reads the current TriggerMode, so ReconfigureWakewordAsync
            // switches the mode before calling here.
            if (!_config.EnableVoiceInput && !_config.HardStartEnabled && !wakewordEnabled)
            {
                Log("EnableVoiceInput=false，HardStartEnabled=false，唤醒词未开启，跳过初始化");
                return;
            }

            // HardStart 强制绕过 EnableVoiceInput
            if (_config.HardStartEnabled && !_config.EnableVoiceInput)
                Log("HardStartEnabled=true，强制初始化（忽略 EnableVoiceInput=false）");

            // 语音唤醒开启时强制初始化（无论 EnableVoiceInput 状态）
            if (wakewordEnabled && !_config.EnableVoiceInput && !_config.HardStartEnabled)
                Log("唤醒词监听已开启，强制初始化（忽略 EnableVoiceInput=false）");

            Log("开始初始化…");

            // Step 1: STT 引擎（按 PreferredEngine 构建，取首个可用）
            _engines = SttEngineFactory.Build(_config.PreferredEngine);
            _activeEngine = null;
            foreach (var engine in _engines)
            {
                // Engines are initialized one at a time in preference order, and the loop stops at
                // the first available one, so later engines are never initialized.
                await engine.InitializeAsync(_config.Language, _config.SttModelPath, ct);
                if (engine.IsAvailable)
                {
                    _activeEngine = engine;
                    Log($"STT 引擎就绪：{engine.EngineName}");
                    break;
                }
            }

            // Initialization still completes. Sessions then open and receive segments, but
            // RunSttAsync ends each one without a result.
            if (_activeEngine == null)
            {
                Log("警告：所有 STT 引擎均不可用（桩模式下预期行为）");
            }

            // Step 2: VAD
            if (_config.EnableVad)
            {
                await _vad.InitializeAsync();
                Log($"VAD 初始化完成（Silero={_vad.IsOnnxAvailable}）");
            }

            // Step 3: KWS（Wakeword 或 Both 时加载）
            if (_config.TriggerMode == VoiceTriggerMode.Wakeword || _config.TriggerMode == VoiceTriggerMode.Both)
            {
                await _kws.InitializeAsync(ct);
                Log($"KWS 初始化完成（可用={_kws.IsAvailable} backend={_kws.BackendName}）");
            }

            // If any step above throws, this line is not reached and the flag stays false, so a
            // later call starts again from step 1.
            _initialized = true;
            Log("初始化完成");

            // The status text is computed after _initialized is set, because BuildIdleStatus
            // reports the service as not enabled while the flag is false.
            AppState.Instance.VoiceServiceStatus = BuildIdleStatus();

            if (_ipc.State == IpcConnectionState.Connected)
            {
                PublishCapabilityAndConfig();
            }
        }

        /// <summary>
        /// 启动服务。
        /// 启动健康检查、HardStart（如已配置）或 KWS（如已配置）。
        /// </summary>
        public void Start()
        {
            // Start needs a completed InitializeAsync; calls before it, repeat calls and calls
            // after Dispose do nothing.
            if (_started || _disposed) return;
            if (!_initialized) return;

            _started = true;
            _health.Start();

            // 同步设置窗口控件状态（抑制回调触发 IPC）
            _suppressVoiceControlSync = true;
            // Mirrors the config into the settings UI. The suppress flag stops
            // OnAppStatePropertyChanged from sending a mute or unmute message for this write.
            AppState.Instance.VoiceControlEnabled = _config.HardStartEnabled;
            _suppressVoiceControlSync = false;

            _suppressWakewordSync = true;
            // WakewordEnabled is true exactly when TriggerMode is Wakeword or Both.
            AppState.Instance.WakewordEnabled = _config.TriggerMode == VoiceTriggerMode.Wakeword
                                              || _config.TriggerMode == VoiceTriggerMode.Both;
            _suppressWakewordSync = false;

            // HardStart 优先（语音输入独立开关）
            if (_config.HardStartEnabled)
            {
                StartHardStartListening();
            }

            if (_config.TriggerMode == VoiceTriggerMode.Wakeword || _config.TriggerMode == VoiceTriggerMode.Both)
            {
                if (_kws.IsAvailable)
                {
                    if (!_hardStartListening) _mic.Start();
                    _kws.StartListening();
                    Log($"唤醒词监听已启动");
                }
                else
                    Log("KWS 不可用，唤醒词监听已跳过");
            }
        }

        /// <summary>
        /// 启动持续 HardStart 监听。
        /// 与 PTT 共用同一个 MicrophoneCapture 实例。
        /// </summary>
        private void StartHardStartListening()
        {
            // Starting twice does nothing; the flag pair is reset to listening and not paused.
            if (_hardStartListening) return;
            _hardStartListening = true;
            _hardStartPaused    = false;
            // The reset drops any partial speech the VAD still holds before continuous listening
            // begins.
            _vad.Reset();
            _mic.Start();
            Log("HardStart ON：麦克风已开启，开始持续 VAD 监听");
            AppState.Instance.VoiceServiceStatus = "HardStart · 持续监听中";
        }

        // ── HardStart 暂停/恢复 ───────────────────────────────────

        private void PauseHardStart()
        {
            // Only flips the flag. The mic keeps running, and OnMicAudioFrame then feeds the VAD
            // only while a session is recording.
            if (_hardStartListening && !_hardStartPaused)
            {
                _hardStartPaused = true;
                Log("HardStart 暂停（PTT/IPC 会话占用）");
            }
        }

        private void ResumeHardStart()
        {
            if (_hardStartListening && _hardStartPaused)
            {
                _hardStartPaused = false;
                // The reset drops VAD state left over from the session that held the pause, so the
                // next HardStart segment starts clean.
                _vad.Reset();
                Log("HardStart 恢复持续监听");
            }
        }

        /// <summary>
        /// A Unity mute pauses HardStart without cancelling an active session or stopping the mic;
        /// an unmute resumes it. The same pause flag is used by PTT and wakeword sessions.
        /// </summary>
        private void HandleVoiceInputMuteRequest(bool mute, string source)
        {
            Log($"VoiceInputMute source={source} mute={mute} hardStartListening={_hardStartListening}");
            AppState.Instance.VoiceInputMutedByUnity = mute;

            if (mute)
                PauseHardStart();
            else
                ResumeHardStart();

            AppState.Instance.VoiceServiceStatus = mute
                ? "已静音（Unity 侧请求）"
                : BuildIdleStatus();
        }

        // ── 百度用量统计 + 配额自动关机 ──

        private void UpdateBaiduUsage(string text, string engineName)
        {
            // Counts only results from engines whose name contains "baidu", ignoring case. Each
            // counted result reloads the stored config, adds the text length to the character
            // total and one call, then saves.
            if (!engineName.Contains("baidu", StringComparison.OrdinalIgnoreCase)) return;
            try
            {
                var cfg = VoiceConfig.Load();
                cfg.BaiduUsageChars += text.Length;
                cfg.BaiduUsageCalls++;
                cfg.Save();

                // A quota of zero or less means that counter is unlimited. For example, a
                // 1000-char quota with 995 used and a 6-char result gives 1001 ≥ 1000, so the
                // quota is exceeded.
                bool charQuotaExceeded  = cfg.BaiduUsageQuota > 0      && cfg.BaiduUsageChars >= cfg.BaiduUsageQuota;
                bool callQuotaExceeded  = cfg.BaiduUsageCallsQuota > 0 && cfg.BaiduUsageCalls >= cfg.BaiduUsageCallsQuota;

                if (charQuotaExceeded || callQuotaExceeded)
                {
                    // When both quotas are exceeded, the reason names the call count.
                    var reason = callQuotaExceeded ? "调用次数" : "字符数";
                    Log($"百度用量已达{reason}配额上限（chars={cfg.BaiduUsageChars}/{cfg.BaiduUsageQuota} calls={cfg.BaiduUsageCalls}/{cfg.BaiduUsageCallsQuota}），自动关闭 VoiceControl");
                    // Turning VoiceControlEnabled off goes through OnAppStatePropertyChanged,
                    // which can stop HardStart and send voice_input_mute; the status line written
                    // next explains why.
                    AppState.Instance.VoiceControlEnabled = false;
                    AppState.Instance.VoiceServiceStatus = $"百度{reason}已达上限，语音监听已自动关闭";
                }
                // Only the character counters are mirrored to AppState; the call counters stay in
                // the config.
                AppState.Instance.BaiduUsageChars = cfg.BaiduUsageChars;
                AppState.Instance.BaiduUsageQuota  = cfg.BaiduUsageQuota;
            }
            catch (Exception ex) { Log("用量统计写入失败：" + ex.Message); }
        }

        // ═══════════════════════════════════════════════════════════
        //  PTT 协议处理（TrayTool 内部直接处理，不等 Unity 转发）
        // ═══════════════════════════════════════════════════════════

        /// <summary>
        /// 处理 Unity 发来的 mic_start_request。
        /// Unity 只发请求麦克风的意图，TrayTool 直接处理。
        /// </summary>
        private void HandleMicStartRequest(MicStartRequestPayload req)
        {
            // With HardStartEnabled, a request is handled even before initialization. Otherwise an
            // uninitialized service ignores it.
            if (!_initialized && !_config.HardStartEnabled) return;
            if (_disposed) return;

            // Only a Recording session blocks a new press. A session in Processing does not, so
            // its pending RunSttAsync later finds the session replaced.
            if (_sessions.CurrentState == VoiceSessionState.Recording)
            {
                Log($"MicStartRequest 忽略：已在录音中（session={_sessions.ActiveSession?.SessionId}）");
                return;
            }

            // PTT 会话开始时暂停 HardStart（如已激活），会话结束时恢复
            PauseHardStart();

            // Sessions opened by PTT are tagged "ptt"; RunSttAsync and ReconfigureHardStart read
            // this label back.
            var session = _sessions.BeginSession(req.Language, "ptt");
            _vad.Reset();

            AppState.Instance.IsPttHeld = true;
            AppState.Instance.IsRecordingActive = true;
            AppState.Instance.ActiveVoiceSessionId = session.SessionId;
            AppState.Instance.VoiceServiceStatus   = "PTT 录音中 · 请说话";
            Log($"PTT 开始录音 session={Short(session.SessionId)} lang={req.Language} maxSecs={req.MaxSecs}");

            _publisher.PublishVoiceInputStart(session.SessionId, "ptt");
            // The mic is only started when HardStart has not already started it.
            if (!_hardStartListening) _mic.Start();

            // PTT 超时计时器
            int timeoutMs = Math.Clamp(req.MaxSecs, 1, 120) * 1000;
            // The line above bounds MaxSecs to 1..120 seconds: MaxSecs 0 gives 1000 ms and 300
            // gives 120000 ms. Cancelling the previous source wakes its watcher, which compares
            // session ids and so leaves this new session alone.
            _pttCts?.Cancel();
            _pttCts = new CancellationTokenSource(timeoutMs);
            // The source cancels itself after timeoutMs, and the watcher wakes either on that
            // timeout or on the Cancel from a stop request.
            _ = WatchPttTimeoutAsync(session.SessionId, _pttCts.Token);
        }

        /// <summary>处理 Unity 发来的 mic_stop_request。</summary>
        private void HandleMicStopRequest(MicStopRequestPayload req)
        {
            // The held flag is cleared even when the request does not match the active session.
            AppState.Instance.IsPttHeld = false;

            var session = _sessions.ActiveSession;
            // A mismatched or late stop only clears the recording flags in AppState; any active
            // session keeps running.
            if (session == null || session.SessionId != req.SessionId)
            {
                Log($"MicStopRequest session={Short(req.SessionId)} 不匹配当前会话，忽略");
                AppState.Instance.IsRecordingActive = false;
                AppState.Instance.ActiveVoiceSessionId = string.Empty;
                AppState.Instance.VoiceServiceStatus   = BuildIdleStatus();
                return;
            }

            _pttCts?.Cancel();
            // With Cancel set, the session ends with no recognition, reason "ptt_cancel", and
            // HardStart resumes through ResetActiveSessionState.
            if (req.Cancel)
            {
                HandleCancelledSession(session.SessionId, "ptt_cancel");
                return;
            }

            // Leaving Recording stops OnMicAudioFrame from feeding the VAD for this session, while
            // the recognition still in flight can end it later.
            _sessions.MarkProcessing();
            if (!_hardStartListening) _mic.Stop();
            // A segment emitted by Flush is handled like any other, and OnVadSpeechSegment runs
            // recognition on it for this session.
            _vad.Flush();   // 强制关闭尾部不足 VadSilenceMs 的有声段
            AppState.Instance.VoiceServiceStatus = "PTT 识别中…";
            Log($"PTT 停止录音 session={Short(session.SessionId)}");
        }

        private async Task WatchPttTimeoutAsync(string sessionId, CancellationToken ct)
        {
            // The delay never ends by time, so only cancellation ends it: either the timeout built
            // into the source or an explicit Cancel from a stop or a new press.
            try { await Task.Delay(-1, ct); }
            catch (OperationCanceledException)
            {
                var s = _sessions.ActiveSession;
                // After a normal stop the session has already left Recording, so this branch acts
                // only on a real timeout of the same session.
                if (s?.SessionId == sessionId && s.State == VoiceSessionState.Recording)
                {
                    Log($"PTT 超时，强制停止 session={Short(sessionId)}");
                    _sessions.MarkProcessing();
                    if (!_hardStartListening) _mic.Stop();
                    _vad.Flush();
                }
            }
        }

        // ═══════════════════════════════════════════════════════════
        //   语音链路处理（STT → IPC 发布）
        // ═══════════════════════════════════════════════════════════

        private void OnVadSpeechSegment(VadSpeechSegment segment)
        {
            // A VAD segment goes to whichever session is active. A HardStart session is opened
            // only when none exists. Each segment starts its own recognition, and when several
            // belong to one session, the first to finish ends it.
            var session = _sessions.ActiveSession;
            if (session == null)
            {
                // HardStart 模式下自动创建会话
                if (_hardStartListening && !_hardStartPaused)
                {
                    session = _sessions.BeginSession(_config.Language, "hardstart");
                    AppState.Instance.IsRecordingActive = true;
                    AppState.Instance.ActiveVoiceSessionId = session.SessionId;
                    AppState.Instance.VoiceServiceStatus = "HardStart · 识别中…";
                    Log($"HardStart 自动会话 session={Short(session.SessionId)} dur={segment.DurationMs:F0}ms lang={_config.Language}");
                }
                else
                {
                    Log($"收到 VAD 片段但无活跃会话（dur={segment.DurationMs:F0}ms），丢弃");
                    return;
                }
            }

            // Fire-and-forget. The duration is truncated to whole milliseconds, and RunSttAsync
            // handles its own exceptions.
            _ = RunSttAsync(session.SessionId, segment.Samples, (int)segment.DurationMs);
        }

        private async Task RunSttAsync(string sessionId, float[] pcm, int durationMs)
        {
            // With no usable engine, the current session is ended at once, and an end message is
            // sent only if a session was actually ended.
            if (_activeEngine == null || !_activeEngine.IsAvailable)
            {
                var ended = _sessions.EndSession();
                if (ended != null) _publisher.PublishVoiceInputEnd(sessionId, durationMs, false, null);
                Log($"STT 引擎不可用，session={Short(sessionId)} 结束（无识别结果）");
                ResetActiveSessionState();
                return;
            }

            try
            {
                Log($"STT 开始 session={Short(sessionId)} engine={_activeEngine.EngineName} samples={pcm.Length}");
                var result = await _activeEngine.RecognizeAsync(pcm, _config.SampleRate);
                var ended = _sessions.EndSession(sessionId);

                // A null result means the session was cancelled, ended or replaced by a newer
                // session while recognition was running (mic error, IPC disconnect, Unity offline,
                // a new PTT press), so nothing more is sent here.
                if (ended == null) return;   // 取消了

                // A zero duration is derived from the sample count, for example 24000 samples at
                // 16000 Hz gives 1500 ms.
                int finalDur = durationMs > 0 ? durationMs : (pcm.Length * 1000 / _config.SampleRate);

                if (result.IsEmpty)
                {
                    _publisher.PublishVoiceInputEnd(sessionId, finalDur, false, null);
                    Log($"STT 无结果 session={Short(sessionId)}");
                    return;
                }

                // 低于最低阈值：丢弃
                if (result.Confidence < _config.RejectBelowConfidence)
                {
                    Log($"STT 结果置信度过低（{result.Confidence:F2} < {_config.RejectBelowConfidence:F2}），丢弃：\"{result.Text}\"");
                    _publisher.PublishVoiceInputError(sessionId, "LOW_CONFIDENCE",
                        $"置信度 {result.Confidence:F2} 低于最低阈值 {_config.RejectBelowConfidence:F2}，结果已丢弃",
                        retryable: false);
                    _publisher.PublishVoiceInputEnd(sessionId, finalDur, false, null);
                    return;
                }

                // 低于建议阈值：警告但仍然发布
                if (result.Confidence < _config.MinConfidence)
                {
                    Log($"STT 置信度偏低（{result.Confidence:F2} < {_config.MinConfidence:F2}），仍然提交：\"{result.Text}\"");
                }

                Log($"STT 成功 session={Short(sessionId)} text=\"{Trunc(result.Text)}\" conf={result.Confidence:F2}");

                // 过滤填充词 / 噪声：不发布，不转写
                if (_filter.ShouldFilter(result.Text))
                {
                    Log($"STT 结果被过滤（填充词/噪声）session={Short(sessionId)} \"{Trunc(result.Text)}\"");
                    _publisher.PublishVoiceInputEnd(sessionId, finalDur, false, null);
                    // 不写 transcript log，不发布 user_voice_input
                }
                else
                {
                    // 写入专用语音转写日志
                    string triggerMode = ended?.TriggerMode switch
                    {
                        "hardstart"  => "hardstart",
                        "ptt"        => "ptt",
                        "wakeword"   => "wakeword",
                        _            => "production"
                    };
                    // The transcript line and the usage count below come before the hook and the
                    // router, so results run as commands are logged and counted too.
                    WriteTranscriptLog(result.Text, result.Confidence, result.EngineName, triggerMode, sessionId, _ipc.State == IpcConnectionState.Connected);
                    UpdateBaiduUsage(result.Text, result.EngineName);

                    // WT 快捷命令通路优先：命中返回 true → 语音文本作为命令执行，
                    // 不走用户对话通路；未命中/执行失败返回 false，降级回原 user_voice_input 对话通路。
                    if (_wtCommandHook != null)
                    {
                        bool handledAsCommand = false;
                        try
                        {
                            // A hook that throws counts as a miss, so the text falls through to
                            // the router or direct publishing.
                            handledAsCommand = await _wtCommandHook(result.Text, result.Confidence, sessionId);
                        }
                        catch (Exception hookEx)
                        {
                            Log("WtCommandHook 异常（降级对话通路）：" + hookEx.Message);
                        }
                        if (handledAsCommand)
                        {
                            Log($"WT 命令钩子命中并执行，跳过对话通路 session={Short(sessionId)}");
                            _publisher.PublishVoiceInputEnd(sessionId, finalDur, true, null);
                            return; // 不走 user_voice_input/VcIntentRouter 对话通路
                        }
                    }

                    // 走 VcIntentRouter 五分类层（有 router）或退回直通（无 router）
                    if (_vcRouter != null)
                    {
                        var route = _vcRouter.Route(result.Text, result.Confidence, sessionId);
                        Log($"VcRoute → {route.Category}" + (route.Match != null ? $" rule={route.Match.RuleId}" : ""));
                    }
                    else
                    {
                        _publisher.PublishUserVoiceInput(sessionId, result.Text, result.Confidence, result.EngineName);
                    }

                    // The session end is reported as successful for both the router path and the
                    // direct path.
                    _publisher.PublishVoiceInputEnd(sessionId, finalDur, true, null);
                }
            }
            catch (Exception ex)
            {
                // A crash ends the session and reports a retryable error; the end message uses the
                // duration as passed in, not the derived one.
                _sessions.EndSession(sessionId);
                _publisher.PublishVoiceInputError(sessionId, "STT_ENGINE_CRASH", ex.Message, retryable: true);
                _publisher.PublishVoiceInputEnd(sessionId, durationMs, false, null);
                Log($"STT 异常 session={Short(sessionId)}：{ex.Message}");
            }
            finally
            {
                // ResetActiveSessionState runs on every path, including early returns and the
                // cancelled case, which resumes HardStart after a PTT or wakeword session has
                // paused it; a newer session that began meanwhile keeps its state.
                if (_sessions.ActiveSession == null) ResetActiveSessionState();
            }
        }

        /// <summary>
        /// Clears the recording flags in AppState and, when HardStart is listening, resumes it,
        /// which also resets the VAD. Cancellation, the no-engine path and the finally block of
        /// RunSttAsync all use it.
        /// </summary>
        private void ResetActiveSessionState()
        {
            AppState.Instance.IsRecordingActive = false;
            AppState.Instance.IsPttHeld = false;
            AppState.Instance.ActiveVoiceSessionId = string.Empty;

            if (_hardStartListening)
            {
                ResumeHardStart();
                AppState.Instance.VoiceServiceStatus = "HardStart · 持续监听中";
            }
            else
            {
                AppState.Instance.VoiceServiceStatus = BuildIdleStatus();
            }
        }

        /// <summary>
        /// The first check wins: an uninitialized service or one with all inputs off reports not
        /// enabled. Otherwise active HardStart listening takes priority, and then the text depends
        /// on TriggerMode, for example Both shows both the hotkey and the wakeword.
        /// </summary>
        private string BuildIdleStatus()
        {
            bool needsMic = _config.TriggerMode == VoiceTriggerMode.Wakeword || _config.TriggerMode == VoiceTriggerMode.Both;
            if (!_initialized || (!_config.EnableVoiceInput && !_config.HardStartEnabled && !needsMic))
                return "语音服务未启用";

            if (_config.HardStartEnabled && _hardStartListening)
                return "HardStart · 持续监听中";

            return _config.TriggerMode switch
            {
                VoiceTriggerMode.PTT      => $"就绪 · 按住 {_config.PttHotkey} 说话",
                VoiceTriggerMode.Wakeword => $"就绪 · 等待唤醒词 \"{_config.Wakeword}\"",
                VoiceTriggerMode.Both     => $"就绪 · PTT={_config.PttHotkey}  唤醒词=\"{_config.Wakeword}\"",
                _                         => "就绪"
            };
        }

        /// <summary>
        /// Ignored only while a session is Recording. A session already in Processing does not
        /// block a wakeword and is replaced by the new one.
        /// </summary>
        private void OnWakewordDetected(object? sender, WakewordEventArgs e)
        {
            if (_sessions.CurrentState == VoiceSessionState.Recording)
            {
                Log("唤醒词触发忽略：已在录音中");
                return;
            }

            // 唤醒词会话开始时暂停 HardStart（如已激活），会话结束时恢复
            PauseHardStart();

            // The new session records through the VAD path in OnMicAudioFrame. Unlike PTT it has
            // no timeout watcher, so it closes when a VAD segment is recognized or it is
            // cancelled.
            var session = _sessions.BeginSession(_config.Language, "wakeword");
            _vad.Reset();

            string label = $"{e.Word} ({e.Confidence:F2})";
            AppState.Instance.WakewordJustTriggered = true;
            AppState.Instance.LastWakeword          = label;
            AppState.Instance.IsRecordingActive     = true;
            AppState.Instance.ActiveVoiceSessionId  = session.SessionId;
            AppState.Instance.VoiceServiceStatus    = $"唤醒词触发 · {label}";

            _publisher.PublishWakewordTriggered(session.SessionId, e.Word, e.Confidence);
            _publisher.PublishVoiceInputStart(session.SessionId, "wakeword");
            Log($"唤醒词触发 word=\"{e.Word}\" conf={e.Confidence:F2} session={Short(session.SessionId)}");

            // The continuation does not change audio routing. It logs only if the same session is
            // still active, and it always clears WakewordJustTriggered.
            _ = Task.Delay(_config.WakewordResumeDelayMs).ContinueWith(_ =>
            {
                if (_sessions.ActiveSession?.SessionId == session.SessionId)
                    Log($"唤醒词延迟结束，开始 VAD 监听 session={Short(session.SessionId)}");
                AppState.Instance.WakewordJustTriggered = false;
            });
        }

        /// <summary>
        /// Every frame goes to KWS in the wakeword modes. For the VAD: with HardStart active,
        /// frames are fed only while no session is recording; otherwise they are fed only while one
        /// is.
        /// </summary>
        private void OnMicAudioFrame(float[] frame)
        {
            // Wakeword / Both 模式下每帧送入 KWS
            if (_config.TriggerMode == VoiceTriggerMode.Wakeword || _config.TriggerMode == VoiceTriggerMode.Both)
                _kws.Feed(frame);

            if (_config.EnableVad)
            {
                // HardStart 模式下：HardStart 激活 → 直接馈 VAD
                if (_hardStartListening && !_hardStartPaused)
                {
                    if (_sessions.CurrentState != VoiceSessionState.Recording)
                        _vad.Feed(frame);
                }
                // PTT/唤醒词 模式下：仅在 session 录音时馈 VAD
                else if (_sessions.CurrentState == VoiceSessionState.Recording)
                {
                    _vad.Feed(frame);
                }
            }
        }

        /// <summary>
        /// Cancels any active session and always publishes MIC_UNAVAILABLE, with an empty id when
        /// none was active; an end message is sent only for a real session.
        /// </summary>
        private void OnMicError(Exception ex)
        {
            var session = _sessions.CancelSession();
            string sid = session?.SessionId ?? string.Empty;
            _publisher.PublishVoiceInputError(sid, "MIC_UNAVAILABLE", ex.Message, retryable: false);
            if (!string.IsNullOrEmpty(sid))
                _publisher.PublishVoiceInputEnd(sid, 0, false, "mic_error");
            Log($"麦克风错误：{ex.Message}");
        }

        /// <summary>
        /// Cancels the active session, reports its end with zero duration and the given reason,
        /// then resets AppState and resumes HardStart. The mic is kept running while HardStart
        /// listens.
        /// </summary>
        private void HandleCancelledSession(string sessionId, string reason)
        {
            if (!_hardStartListening) _mic.Stop();
            _sessions.CancelSession();
            _publisher.PublishVoiceInputEnd(sessionId, 0, false, reason);
            Log($"会话取消 session={Short(sessionId)} reason={reason}");
            ResetActiveSessionState();
        }

        // ═══════════════════════════════════════════════════════════
        //   IPC 事件处理
        // ═══════════════════════════════════════════════════════════

        private void OnIpcMessageReceived(IpcMessage msg)
        {
            // Unknown message types and payloads that parse to null are ignored.
            switch (msg.Type)
            {
                case "mic_start_request":
                {
                    // Unity 只请求麦克风，TrayTool 直接处理
                    var req = msg.GetData<MicStartRequestPayload>();
                    if (req != null) HandleMicStartRequest(req);
                    break;
                }

                case "mic_stop_request":
                {
                    var req = msg.GetData<MicStopRequestPayload>();
                    if (req != null) HandleMicStopRequest(req);
                    break;
                }

                case "voice_ready":
                {
                    var d = msg.GetData<VoiceReadyPayload>();
                    if (d != null) HandleVoiceReady(d);
                    break;
                }

                case "voice_capability_request":
                {
                    Log("收到 voice_capability_request，推送能力报告");
                    PublishCapabilityAndConfig();
                    break;
                }

                case "voice_input_mute":
                {
                    var d = msg.GetData<VoiceInputMutePayload>();
                    if (d != null) HandleVoiceInputMuteRequest(d.Mute, d.Source);
                    break;
                }

                // Unmute needs no payload and always resumes with a fixed source label.
                case "voice_input_unmute":
                    HandleVoiceInputMuteRequest(mute: false, source: "unity_unmute");
                    break;
            }
        }

        /// <summary>
        /// Records Unity's voice state, answers with voice_ready_ack and sets the handshake flag.
        /// When Unity reports voice disabled, the ack says not ready and the flag and RTT are
        /// cleared.
        /// </summary>
        private void HandleVoiceReady(VoiceReadyPayload d)
        {
            // 1. 写入语音状态快照
            AppState.Instance.UnityVoiceEnabled    = d.VoiceEnabled;
            AppState.Instance.UnityVoiceTriggerMode = d.TriggerMode ?? string.Empty;

            Log($"VoiceReady voiceEnabled={d.VoiceEnabled} triggerMode={d.TriggerMode} " +
                $"lang={d.Lang} ipcVersion={d.IpcVersion}");

            // 2. 如果 Unity 侧 voiceEnabled=false，回复未就绪 ack 并清除握手标志
            if (!d.VoiceEnabled)
            {
                Log("Unity voiceEnabled=false，TrayTool 将抑制 mic_start_request 直到下次 voice_ready");
                _publisher.PublishVoiceReadyAck(d.Ts, traytoolVoiceReady: false,
                    activeSttEngine: _activeEngine?.EngineName ?? string.Empty);
                AppState.Instance.VoiceHandshakeCompleted = false;
                AppState.Instance.VoiceHandshakeRttMs     = -1f;
                return;
            }

            // 3. 计算往返延迟
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The value is our current clock minus Unity's timestamp: Ts 1000 and now 1042 give 42
            // ms. A Ts of zero or less gives -1, and a timestamp ahead of our clock is clamped to
            // 0.
            float rttMs = d.Ts > 0 ? Math.Max(0f, nowMs - d.Ts) : -1f;
            AppState.Instance.VoiceHandshakeRttMs = rttMs;

            // 4. TrayTool 语音服务状态
            bool trayReady = _initialized && (_config.EnableVoiceInput || _config.HardStartEnabled
                                             || _config.TriggerMode == VoiceTriggerMode.Wakeword
                                             || _config.TriggerMode == VoiceTriggerMode.Both);

            // 5. 发送 voice_ready_ack
            _publisher.PublishVoiceReadyAck(pingTs: d.Ts, traytoolVoiceReady: trayReady,
                activeSttEngine: _activeEngine?.EngineName ?? string.Empty);

            // 6. 更新握手标志
            AppState.Instance.VoiceHandshakeCompleted = trayReady;

            Log($"VoiceHandshake 完成：trayReady={trayReady} rtt={rttMs:F1}ms");
        }

        /// <summary>
        /// A reconnect pushes the report only after initialization. A disconnect cancels any active
        /// session, and other states are ignored.
        /// </summary>
        private void OnIpcStateChanged(IpcConnectionState state)
        {
            if (state == IpcConnectionState.Connected && _initialized)
            {
                Log("IPC 重连，推送能力报告和配置");
                PublishCapabilityAndConfig();
            }
            else if (state == IpcConnectionState.Disconnected)
            {
                var session = _sessions.ActiveSession;
                if (session != null)
                    HandleCancelledSession(session.SessionId, "ipc_disconnected");
            }
        }

        private void OnUnityOffline()
        {
            var session = _sessions.ActiveSession;
            if (session != null)
                HandleCancelledSession(session.SessionId, "unity_offline");
            Log("Unity 离线，暂停语音服务");
        }

        private void OnUnityOnline()
        {
            Log("Unity 恢复在线，推送能力报告和配置");
            PublishCapabilityAndConfig();
        }

        /// <summary>
        /// The mic name is the default device, else the first one, else empty. The services field
        /// is JSON built by string interpolation, for example
        /// {"stt":"none","vad":"energy","kws":...}, and the config push follows the report.
        /// </summary>
        private void PublishCapabilityAndConfig()
        {
            var devices    = MicrophoneCapture.EnumerateDevices();
            bool micAvail  = devices.Count > 0;
            string micName = devices.Find(d => d.IsDefault)?.Name ?? (devices.Count > 0 ? devices[0].Name : "");

            string supportedLang = "zh-CN,en-US,ja-JP";
            string backends = $"{{\"stt\":\"{_activeEngine?.EngineName ?? "none"}\"," +
                              $"\"vad\":\"{(_vad.IsOnnxAvailable ? "silero" : "energy")}\"," +
                              $"\"kws\":\"{_kws.BackendName}\"}}";

            _publisher.PublishCapabilityReport(
                micAvailable: micAvail,
                micDeviceName: micName,
                activeSttEngine: _activeEngine?.EngineName ?? "none",
                supportsVad: true,
                supportsWakeword: _kws.IsAvailable,
                supportedLangs: supportedLang,
                servicesJson: backends);

            _publisher.PublishVoiceConfigPush();
        }

        // ═══════════════════════════════════════════════════════════
        //   状态 / 诊断
        // ═══════════════════════════════════════════════════════════

        public string GetStatusReport()
        {
            // Combines config flags, the engine label, session diagnostics and the health monitor
            // report into one multi-line string.
            return $"[VoiceInputService]\n" +
                   $"  enabled={_config.EnableVoiceInput} initialized={_initialized}\n" +
                   $"  engine={ActiveEngine}\n" +
                   $"  session={_sessions.GetDiagnosticInfo()}\n" +
                   $"  {_health.GetStatusReport()}";
        }

        // ═══════════════════════════════════════════════════════════
        //   专用语音转写日志
        // ═══════════════════════════════════════════════════════════

        internal static void WriteTranscriptLog(
            string text, float confidence, string engine, string source,
            string sessionId = "", bool ipcConnected = false)
        {
            // Appends one UTF-8 line per call, with local time, source/engine, an 8-char session
            // prefix, confidence, IPC state and the quoted text. A failed write is logged as a
            // warning and not thrown.
            try
            {
                string connTag   = ipcConnected ? "IPC=Y" : "IPC=N";
                string shortSess = sessionId.Length > 8 ? sessionId[..8] : sessionId;
                string line      = $"[{DateTime.Now:HH:mm:ss}] [{source}/{engine}] " +
                                   $"session={shortSess} conf={confidence:F2} " +
                                   $"{connTag} \"{text}\"";
                File.AppendAllText(
                    Constants.VoiceTranscriptLog,
                    line + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch (Exception ex) { Logger.Warning($"{Tag} 写入 voice_transcript.log 失败：{ex.Message}", nameof(WriteTranscriptLog)); }
        }

        // ═══════════════════════════════════════════════════════════
        //   Dispose
        // ═══════════════════════════════════════════════════════════

        public void Dispose()
        {
            // Runs once. The HardStart flags are cleared first, so events raised during teardown
            // see HardStart off.
            if (_disposed) return;
            _disposed = true;
            _hardStartListening = false;
            _hardStartPaused    = false;

            // Handlers are removed before the components are disposed, so IPC, health and settings
            // events stop arriving here.
            _ipc.MessageReceived  -= OnIpcMessageReceived;
            _ipc.StateChanged     -= OnIpcStateChanged;
            _health.OnUnityOffline -= OnUnityOffline;
            _health.OnUnityOnline  -= OnUnityOnline;
            AppState.Instance.PropertyChanged -= OnAppStatePropertyChanged;

            _health.Dispose();
            _kws.Dispose();
            _mic.Dispose();
            _vad.Dispose();

            // 释放 STT 引擎
            foreach (var e in _engines) { e.Dispose(); }
            _engines = Array.Empty<ISttEngine>();

            // The PTT timer source is disposed without being cancelled first.
            _pttCts?.Dispose();
        }

        // ═══════════════════════════════════════════════════════════
        //   日志辅助
        // ═══════════════════════════════════════════════════════════

        private void Log(string msg)
        {
            // DebugLog only selects the log level; every message is written either way.
            if (_config.DebugLog) Logger.Debug($"{Tag} {msg}", nameof(Log));
            else Logger.Info($"{Tag} {msg}", nameof(Log));
        }

        /// <summary>
        /// Keeps the first 8 characters, for example "abcdef123456" becomes "abcdef12"; shorter ids
        /// are returned unchanged.
        /// </summary>
        private static string Short(string id) =>
            id.Length > 8 ? id[..8] : id;

        /// <summary>
        /// Text longer than max is cut and marked with an ellipsis, for example 50 characters
        /// become the first 40 plus "…".
        /// </summary>
        private static string Trunc(string text, int max = 40) =>
            text.Length <= max ? text : text[..max] + "…";
    }
}
