/*
 * Bridges the tray app and the Unity process over IPC: incoming messages whose type starts with
 * "tt." are queued and handled one at a time, and outgoing authority, preset and social messages
 * go out through a single send helper. Initialize wires the IPC receive event, the facade
 * callbacks, the authority event subscriptions, a five-second authority refresh timer and the
 * AppState connection watcher. Dispose unhooks them. Position updates are cached under a lock and
 * forwarded to the tracker and fast-path layers. State snapshots are cached for the facade's
 * collector. After an IPC reconnect, the Unity-bound caches are cleared and a reconnect event is
 * published.
 */
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.TTNet;
using BRINOTRO.TrayTool.TTNet.Diagnostics;
using BRINOTRO.TrayTool.TTNet.Events;
using BRINOTRO.TrayTool.TTNet.Facade;
using BRINOTRO.TrayTool.TTNet.Pro.Authority;

namespace BRINOTRO.TrayTool.IPC
{
    public sealed class TTNetIpcBridge : IDisposable
    {
        private const string Tag = "[TTNetIpcBridge]";
        /// <summary>
        /// Lazy uses its default thread-safe mode, so concurrent first reads of Instance still
        /// construct exactly one bridge.
        /// </summary>
        private static readonly Lazy<TTNetIpcBridge> _inst = new(() => new TTNetIpcBridge());
        public static TTNetIpcBridge Instance => _inst.Value;

        /// <summary>
        /// The X/Y pair is read and written only under _posLock, so a reader never sees X from one
        /// update and Y from another.
        /// </summary>
        private (float X, float Y) _localCharacterPosition;
        private readonly object    _posLock = new();
        private readonly object    _dispatchLock = new();
        /// <summary>
        /// This is the tail of the chain of pending message handlers. Each new message is appended
        /// after it under _dispatchLock.
        /// </summary>
        private Task               _dispatchTail = Task.CompletedTask;
        private bool               _initialized;
        private bool               _disposed;
        private IDisposable?       _authoritySub;                   // [v2.1.5c] 合并为单次广播
        private IDisposable?       _authorityReleasedSub;           // [v2.1.5c] 权威让出 → tt.authority_state 清空
        private Timer?             _authorityRefreshTimer;          // [v2.1.5c] 5 秒刷新 (兜底)
        /// <summary>
        /// These are 0/1 flags changed through Interlocked. _ipcEverConnected records whether any
        /// connection has been seen, and _ipcLastConnected holds the previous IpcConnected value
        /// used for edge detection.
        /// </summary>
        private int                _ipcEverConnected;
        private int                _ipcLastConnected;

        // [2.1.4] Unity 侧快照: 由 Unity 通过 IPC "tt.state_snapshot" 推送, 主动缓存
        private volatile StateSnapshotBody? _latestSnapshot;

        private TTNetIpcBridge() { }

        public void Initialize()
        {
            // Repeated calls return early, which prevents double subscription to the IPC event and
            // the event bus.
            if (_initialized) return;
            _initialized = true;

            IpcClient.Instance.MessageReceived += OnIpcMessageReceived;

            // [Hub v2] 将社交广播委托注入 TTNetFacade (Facade 无 IPC 依赖)
            var facade = TTNetFacade.Instance;
            facade.SocialIpcCallback = async (eventType, targetTtid) =>
            {
                // Only the first eight characters of the target TTID are logged, through
                // SafeShort.
                TTNetLogger.Debug(TTNetTag.IpcBridge, $"→ Unity tt.social_event type={eventType} target={SafeShort(targetTtid)}…");
                await SendToUnityAsync("tt.social_event", new
                {
                    eventType,
                    targetTtid,
                    ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                }).ConfigureAwait(false);
            };

            // [Hub v2] 将 Provider 委托注入 TTNetFacade
            facade.PeerPositionProvider = (peerTtid) => null;

            // 订阅本地权威事件，发送给 Unity
            _authoritySub = TTNetEventBus.Instance.Subscribe<AuthorityClaimedEvent>(evt =>
            {
                // Fire-and-forget: the bus callback does not wait on the send.
                _ = SendAuthorityStateAsync(
                    evt.AuthorityTtid,
                    evt.Epoch,
                    (int)evt.Reason,
                    evt.IsLocal);
            });

            _authorityReleasedSub = TTNetEventBus.Instance.Subscribe<AuthorityReleasedEvent>(evt =>
            {
                // A release is announced as an empty authority TTID with reason 0 and isLocal
                // false, keeping the released epoch.
                _ = SendAuthorityStateAsync(string.Empty, evt.Epoch, 0, false);
            });

            // Rebroadcasts the current authority token every 5000 ms, with the first run 5000 ms
            // after Initialize. This repeats the state even when no claim or release event fires.
            // The callback is skipped while the bridge is disposed or while IPC is down.
            _authorityRefreshTimer = new Timer(_ =>
            {
                try
                {
                    if (_disposed) return;
                    if (!AppState.Instance.IpcConnected) return;
                    var tam   = TTAuthorityManager.Instance;
                    var token = tam.Current;
                    _ = SendAuthorityStateAsync(token.AuthorityTtid, token.Epoch,
                        (int)token.Reason, tam.IsLocalAuthority);
                }
                catch { /* TTAuthorityManager may not be initialized during early startup */ }
            }, state: null, dueTime: 5000, period: 5000);

            // [v2.1.5c-hotfix] subscribe AppState.IpcConnected so Unity 趋势/角色/窗口
            // 等本地缓存状态在掉线或重连时同速清空.
            AppState.Instance.PropertyChanged += OnAppStatePropertyChanged;
            // Seeds the edge detector with the state at startup. If IPC is already up here, the
            // first connection counts as seen, so the next drop-and-reconnect triggers the
            // reconnect handling.
            bool _ipcInitial = AppState.Instance.IpcConnected;
            Interlocked.Exchange(ref _ipcLastConnected, _ipcInitial ? 1 : 0);
            if (_ipcInitial) Interlocked.Exchange(ref _ipcEverConnected, 1);

            TTNetLogger.Info(TTNetTag.IpcBridge, "TTNetIpcBridge initialized. Delegates injected.");
        }

        // [v2.1.5c-hotfix] Unity IPC 连接状态瞬变 → 跨 AppDomain 双侧缓存清空 + 权威重新通告.
        private void OnAppStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_disposed) return;
            if (e.PropertyName != nameof(AppState.IpcConnected)) return;
            bool now = AppState.Instance.IpcConnected;
            // Swaps in the new value and gets the old one atomically, so each transition is judged
            // against the value it replaces.
            int prev = Interlocked.Exchange(ref _ipcLastConnected, now ? 1 : 0);
            // Only a false-to-true edge continues. Disconnects and repeated true notifications
            // stop here.
            if (!now || prev == 1) return;
            // The first connection ever only sets the flag and returns. For example, the sequence
            // false→true→false→true runs the handler only on the second rise.
            if (Interlocked.Exchange(ref _ipcEverConnected, 1) != 1) return;
            // Runs the cache reset off the PropertyChanged caller's thread.
            _ = System.Threading.Tasks.Task.Run(HandleUnityIpcReconnected);
        }

        private void HandleUnityIpcReconnected()
        {
            try
            {
                TTNetLogger.Info(TTNetTag.IpcBridge,
                    "[IPC-002] Unity IPC reconnected — invalidating Unity-bound caches (HWND / character position / authority / stale snapshot).");
                // Each invalidation has its own try/catch, so a failure in one component is logged
                // and the rest still run.
                try { TTNet.Sync.TTWindowSyncService.Instance.InvalidateHwndCache(); } catch (Exception ex) { TTNetLogger.Warning(TTNetTag.IpcBridge, "[IPC-002] WinSync invalidate: " + ex.Message); }
                try { TTNet.Pro.Authority.TTInputMonitor.Instance.InvalidateHwnd(); }  catch (Exception ex) { TTNetLogger.Warning(TTNetTag.IpcBridge, "[IPC-002] InputMonitor invalidate: " + ex.Message); }
                try { TTNet.Sync.TTPositionTracker.Instance.ResetLocalState(); }       catch (Exception ex) { TTNetLogger.Warning(TTNetTag.IpcBridge, "[IPC-002] PosTracker reset: " + ex.Message); }
                try { TTNet.Pro.Authority.TTAuthorityManager.Instance.ReleaseAuthority(); } catch (Exception ex) { TTNetLogger.Warning(TTNetTag.IpcBridge, "[IPC-002] Authority release: " + ex.Message); }
                // Drops the cached snapshot so the facade collector does not serve state from
                // before the reconnect. The reconnect event is published only after all resets
                // above.
                _latestSnapshot = null;
                TTNet.Events.TTNetEventBus.Instance.Publish(new TTNet.Events.UnityIpcReconnectedEvent(DateTime.UtcNow));
            }
            catch (Exception ex)
            {
                TTNetLogger.Error(TTNetTag.IpcBridge, "[IPC-002] HandleUnityIpcReconnected error: " + ex.Message, ex);
            }
        }

        // ── Dispatch ──────────────────────────────────────────────────────────

        private void OnIpcMessageReceived(IpcMessage msg)
        {
            // Only "tt."-prefixed types are logged, counted and dispatched. The match is ordinal
            // and case-sensitive.
            if (msg.Type == null || !msg.Type.StartsWith("tt.", StringComparison.Ordinal))
                return;

            TTNetLogger.Debug(TTNetTag.IpcBridge, $"← Unity {msg.Type}");
            TTNetDiagStore.Instance.IncrementMsgIn();

            // Handling moves off the receive callback; messages are chained so they run one at a
            // time in arrival order, and an older position update cannot overwrite a newer one.
            lock (_dispatchLock)
            {
                // ContinueWith runs whatever the previous handler's outcome, and Unwrap makes the
                // new tail finish only when the async handler itself finishes. Without Unwrap, the
                // next message could start while an awaited handler is still pending.
                _dispatchTail = _dispatchTail.ContinueWith(_ => DispatchTtMessageAsync(msg),
                    TaskScheduler.Default).Unwrap();
            }
        }

        private async Task DispatchTtMessageAsync(IpcMessage msg)
        {
            try
            {
                // Unknown "tt." types fall to the default branch and are only logged. Every
                // handler exception is caught below, so one bad message does not stop later ones
                // in the chain.
                switch (msg.Type)
                {
                    case "tt.position_update":
                        HandlePositionUpdate(msg);
                        break;
                    case "tt.preset_activated":
                        HandlePresetActivated(msg);
                        break;
                    case "tt.state_snapshot":
                        await HandleStateSnapshotAsync(msg).ConfigureAwait(false);
                        break;
                    case "tt.input_active":
                        HandleInputActive(msg);
                        break;
                    default:
                        TTNetLogger.Debug(TTNetTag.IpcBridge, $"← Unity {msg.Type} — no handler (ignored)");
                        break;
                }
            }
            catch (Exception ex)
            {
                TTNetLogger.Error(TTNetTag.IpcBridge, $"DispatchTtMessage error type={msg.Type}: {ex.Message}", ex);
            }
        }

        // ── tt.position_update ────────────────────────────────────────────────

        private void HandlePositionUpdate(IpcMessage msg)
        {
            var payload = msg.GetData<TtPositionUpdatePayload>();
            // A payload that cannot be read yields null, and the update is dropped without
            // touching the cached position.
            if (payload == null) return;

            lock (_posLock)
            {
                // The cache is updated before forwarding, so GetLocalCharacterPosition reflects
                // this update even if both downstream calls below throw.
                _localCharacterPosition = (payload.NormX, payload.NormY);
            }
            TTNetLogger.Trace(TTNetTag.IpcBridge, $"← tt.position_update NormX={payload.NormX:F3} NormY={payload.NormY:F3}");

            // 1) Core TTPosTracker (驱动 _selfState.NormX/Y 供 GetPeerPosition 等返回真数据—消除输注缺陷)
            try
            {
                // Failures are swallowed separately from the fast-path call, so the second step
                // still runs when the tracker is unavailable.
                TTNet.Sync.TTPositionTracker.Instance.SetLocalPosition(payload.NormX, payload.NormY);
            }
            catch { /* Tracker may not be initialized in early startup */ }

            // 2) Pro 层 fast-path 队列 (停用 11ms 轮询后的主路径) — InputMonitor/Authority 读此处更鲜新
            try
            {
                TTNet.Pro.Authority.TTAuthorityFastPath.Instance.EnqueuePositionUpdate(
                    payload.NormX, payload.NormY);
            }
            catch { /* FastPath not initialized (single-PC legacy path) — Core tracker still updated */ }
        }

        // ── tt.preset_activated ───────────────────────────────────────────────

        private void HandlePresetActivated(IpcMessage msg)
        {
            var payload = msg.GetData<TtPresetActivatedPayload>();
            if (payload == null) return;

            TTNetLogger.Info(TTNetTag.IpcBridge, $"← tt.preset_activated presetId={payload.PresetId} success={payload.Success}");

            // A failed activation is only logged. No state changes and no retry is sent.
            if (!payload.Success)
            {
                TTNetLogger.Warning(TTNetTag.IpcBridge, $"Unity 报告预设激活失败: {payload.PresetId} reason={payload.Reason}");
            }
        }

        // ── tt.state_snapshot ─────────────────────────────────────────────────

        private async Task HandleStateSnapshotAsync(IpcMessage msg)
        {
            var obj = msg.GetData<JsonObject>();
            if (obj == null) return;

            TTNetLogger.Debug(TTNetTag.IpcBridge, $"← tt.state_snapshot len={obj.ToString().Length} bytes");

            // 缓存 Unity 最新快照, 供下一轮 Credit 拉取 + 社交面板使用
            try
            {
                // Case-insensitive matching lets camelCase keys from Unity bind to the PascalCase
                // properties. If parsing fails, the previous cached snapshot stays in place.
                var snapshot = System.Text.Json.JsonSerializer.Deserialize<BRINOTRO.TrayTool.TTNet.StateSnapshotBody>(
                    obj,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (snapshot != null)
                {
                    _latestSnapshot = snapshot;
                    // 同步给 Facade：让 Facade 的 Wire 层能取到真实 Snapshot
                    if (BRINOTRO.TrayTool.TTNet.Facade.TTNetFacade.Instance.UnitySnapshotCollector == null)
                    {
                        BRINOTRO.TrayTool.TTNet.Facade.TTNetFacade.Instance.UnitySnapshotCollector =
                            () => System.Threading.Tasks.Task.FromResult(_latestSnapshot!);
                    }
                }
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.IpcBridge, $"HandleStateSnapshot parse error: {ex.Message}");
            }

            await Task.CompletedTask.ConfigureAwait(false);
        }

        // ── tt.input_active ───────────────────────────────────────

        private void HandleInputActive(IpcMessage msg)
        {
            var payload = msg.GetData<TtInputActivePayload>();
            if (payload == null) return;

            TTNetLogger.Debug(TTNetTag.IpcBridge,
                $"← tt.input_active type={payload.InputType} " +
                $"pos=({payload.NormX:F3},{payload.NormY:F3}) " +
                $"active={payload.Active} event={payload.EventName ?? "—"}");

            // Route the input-active post to TTInputMonitor.
            try
            {
                TTNet.Pro.Authority.TTInputMonitor.Instance.OnUnityInputActive(
                    (TTNet.Pro.Authority.InputType)Math.Clamp(payload.InputType, 0, 4),
                    payload.NormX, payload.NormY,
                    payload.Active,
                    payload.EventName);
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.IpcBridge, $"HandleInputActive routing error: {ex.Message}");
            }
        }

        // ── 发送接口 ──────────────────────────────────────────────────────────

        /// <summary>[Hub v2] 向 Unity 推送权威状态快照（角色通知层）。</summary>
        public Task SendAuthorityStateAsync(string authorityTtid, long epoch, int reason, bool isLocal)
        {
            // The payload is sent as an anonymous object, so its property names become the JSON
            // field names Unity receives, plus a Unix-millisecond timestamp.
            return SendToUnityAsync("tt.authority_state", new
            {
                authorityTtid,
                epoch,
                reason,
                isLocal,
                ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
        }

        /// <summary>
        /// The send is synchronous, and the returned task is always already completed. Send
        /// failures are logged here and never reach the caller, and the outgoing counter is
        /// incremented even when Send throws.
        /// </summary>
        public Task SendToUnityAsync<T>(string msgType, T payload) where T : class
        {
            try
            {
                TTNetDiagStore.Instance.IncrementMsgOut();
                IpcClient.Instance.Send(msgType, payload);
                TTNetLogger.Debug(TTNetTag.IpcBridge, $"→ Unity {msgType} sent.");
            }
            catch (Exception ex)
            {
                TTNetLogger.Warning(TTNetTag.IpcBridge, $"SendToUnity {msgType} failed: {ex.Message}");
            }

            return Task.CompletedTask;
        }

        /// <summary>通知 Unity 激活指定预设形象。</summary>
        public Task SendPresetActivateAsync(string presetId, string presetName)
        {
            // Only the request goes out here. Unity's result comes back separately as
            // tt.preset_activated.
            return SendToUnityAsync("tt.preset_activate", new
            {
                presetId,
                presetName,
                ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            });
        }

        /// <summary>
        /// Returns (0, 0) until the first position update arrives.
        /// </summary>
        public (float X, float Y) GetLocalCharacterPosition()
        {
            lock (_posLock)
            {
                return _localCharacterPosition;
            }
        }

        // ── 内部工具 ──────────────────────────────────────────────────────────

        private static string SafeShort(string s) =>
            s.Length < 8 ? s : s[..8];

        // ── IDisposable ───────────────────────────────────────────────────────

        public void Dispose()
        {
            // _disposed is set first, so a timer tick or connection change racing with Dispose
            // sees it and returns. A second call does nothing.
            if (_disposed) return;
            _disposed = true;
            IpcClient.Instance.MessageReceived -= OnIpcMessageReceived;
            AppState.Instance.PropertyChanged  -= OnAppStatePropertyChanged;
            _authoritySub?.Dispose();
            _authoritySub = null;
            _authorityReleasedSub?.Dispose();
            _authorityReleasedSub = null;
            // Disposing the timer stops future ticks. A callback that is already running can still
            // finish, and it checks _disposed.
            _authorityRefreshTimer?.Dispose();
            _authorityRefreshTimer = null;
        }
    }

    // ── IPC 消息 Payload 类型 ─────────────────────────────────────────────────

    internal sealed class TtPositionUpdatePayload
    {
        /// <summary>
        /// The attributes map Unity's camelCase keys onto these properties. A missing key leaves
        /// the value at 0.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("normX")]
        public float NormX { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("normY")]
        public float NormY { get; set; }
    }

    /// <summary>
    /// The shape of tt.preset_activated. If the presetId key is absent, PresetId defaults to an
    /// empty string rather than null.
    /// </summary>
    internal sealed class TtPresetActivatedPayload
    {
        [System.Text.Json.Serialization.JsonPropertyName("presetId")]
        public string PresetId { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool Success { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("reason")]
        public string? Reason { get; set; }
    }

    // Unity 侧输入事件 payload（Unity TTInputSource / TTInputCoordinator 推送）
    internal sealed class TtInputActivePayload
    {
        [System.Text.Json.Serialization.JsonPropertyName("inputType")]
        public int InputType { get; set; }    // 0=Mouse 1=Key 2=Scroll 3=ModeSwitch 4=Program

        /// <summary>
        /// Normalized coordinates, logged with three decimals and passed unchanged to
        /// TTInputMonitor.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("normX")]
        public float NormX { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("normY")]
        public float NormY { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("active")]
        public bool Active { get; set; }

        /// <summary>
        /// This can be null. The log line then shows "—" in its place.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("eventName")]
        public string? EventName { get; set; }
    }
}
