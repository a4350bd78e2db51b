/*
 * Wraps an HTTP client for the SAP service behind the external connector interface and tracks a
 * connection status that callers can read or subscribe to. ConnectAsync starts a background loop
 * that health-checks the service, switches to a 30-second heartbeat once it is healthy, and
 * otherwise retries with jittered exponential backoff until cancelled. Streaming chat is accepted
 * only in Ready or Active state; it parses each raw chunk into text and emotion tokens, pushes the
 * last mappable emotion into AppState, and counts concurrent streams to move between Active and
 * Ready. _stopLock serializes starting and stopping the loop, while _cfgLock guards swapping _cfg
 * and _http.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Connectors.Sap;

/// <summary>
/// SAP 连接器 — 通过 HTTP 连接 super-agent-party。
/// 支持流式聊天。
/// </summary>
public sealed class SapConnector : IExternalConnector, IAsyncDisposable
{
    // ── 身份 ──
    public string ConnectorId => "sap";
    public string DisplayName => "SAP (super-agent-party)";
    public ConnectorCaps Capabilities => ConnectorCaps.Chat
                                       | ConnectorCaps.Streaming
                                       | ConnectorCaps.TaskEvents;

    // ── 状态（线程安全） ──
    private volatile ConnectorStatus _status = ConnectorStatus.Disabled;
    public ConnectorStatus Status => _status;

    private volatile string? _lastError;
    public string? LastError => _lastError;

    public event Action<ConnectorStatus>? StatusChanged;

    // ── 运行时状态 ──
    private SapConfig _cfg;
    /// <summary>
    /// Null after an update to a disabled config; the health checks and streaming recreate it
    /// lazily under _cfgLock.
    /// </summary>
    private SapHttpClient? _http;
    /// <summary>
    /// The token source and loop task belong to one running connect loop, are created in
    /// ConnectAsync and cleared together in StopConnectLoopInternalAsync, each time under
    /// _stopLock.
    /// </summary>
    private CancellationTokenSource? _connectCts;
    private Task? _connectLoopTask;
    /// <summary>
    /// Changed only through Interlocked; the 0→1 and 1→0 transitions drive the Active and Ready
    /// states.
    /// </summary>
    private int _activeStreamCount;
    private volatile bool _disposed;
    private readonly SemaphoreSlim _cfgLock = new(1, 1);
    /// <summary>
    /// Held for the whole of a stop-and-restart, so concurrent Connect, Disconnect, UpdateConfig
    /// and Dispose calls cannot interleave their handling of _connectCts and _connectLoopTask.
    /// </summary>
    private readonly SemaphoreSlim _stopLock = new(1, 1);

    public SapConnector(SapConfig cfg)
    {
        // A null config falls back to the defaults.
        _cfg = cfg ?? SapConfig.Default();
    }

    // ─────────────────────────────────────────────────────────────
    //  配置热更新
    // ─────────────────────────────────────────────────────────────

    public async Task UpdateConfigAsync(SapConfig newCfg)
    {
        await _stopLock.WaitAsync();
        try
        {
            // 先停连接循环
            await StopConnectLoopInternalAsync();
            // The loop is stopped before _cfgLock is taken because the loop's health check takes
            // _cfgLock itself, and the loop is awaited to completion above.
            await _cfgLock.WaitAsync();
            try
            {
                _cfg = newCfg;
                // When the new config is disabled _http stays null; CheckHealthAsync and
                // StreamChatAsync rebuild it only while the config is enabled.
                _http?.Dispose();
                _http = newCfg.Enabled ? new SapHttpClient(newCfg) : null;
                Logger.Info($"[SapConnector] 配置已更新: baseUrl={newCfg.BaseUrl}, enabled={newCfg.Enabled}", nameof(UpdateConfigAsync));
                // 注意：不在此自动重连
            }
            finally { _cfgLock.Release(); }
        }
        finally { _stopLock.Release(); }
    }

    // ─────────────────────────────────────────────────────────────
    //  连接 / 断开
    // ─────────────────────────────────────────────────────────────

    public async Task ConnectAsync()
    {
        if (_disposed)
        {
            return;
        }

        // A disabled config only reports Disabled and returns before _stopLock, so a loop that is
        // already running is left as it is.
        if (!_cfg.Enabled)
        {
            SetStatus(ConnectorStatus.Disabled);
            return;
        }

        await _stopLock.WaitAsync();
        try
        {
            // Any previous loop is cancelled and awaited first, so at most one loop runs at a
            // time.
            await StopConnectLoopInternalAsync();
            _connectCts = new CancellationTokenSource();
            // Not awaited: the loop runs synchronously up to its first await, so the status is
            // already Connecting when this method returns.
            _connectLoopTask = RunConnectLoopAsync(_connectCts.Token);
        }
        finally { _stopLock.Release(); }
    }

    public async Task DisconnectAsync()
    {
        await _stopLock.WaitAsync();
        try
        {
            await StopConnectLoopInternalAsync();
        }
        finally { _stopLock.Release(); }

        // Set after the loop has been awaited, so the loop cannot overwrite Disabled afterwards.
        SetStatus(ConnectorStatus.Disabled);
        Logger.Info("[SapConnector] 已断开", nameof(DisconnectAsync));
    }

    private async Task RunConnectLoopAsync(CancellationToken ct)
    {
        // With the default cap of 60 the waits run 2, 4, 8, 16, 32, 60, 60… seconds, each shifted
        // by up to half a second of jitter.
        int delaySeconds = 2;

        while (!ct.IsCancellationRequested)
        {
            SetStatus(ConnectorStatus.Connecting);
            Logger.Info($"[SapConnector] 正在连接 {_cfg.BaseUrl}...", nameof(RunConnectLoopAsync));

            bool healthy = await TryHealthCheckAsync(ct);
            if (healthy)
            {
                _lastError = null;
                delaySeconds = 2; // reset backoff on success
                SetStatus(ConnectorStatus.Ready);
                Logger.Info("[SapConnector] 连接就绪，进入保活心跳模式", nameof(RunConnectLoopAsync));

                // True means cancellation was requested; false means a heartbeat probe failed and
                // the outer loop should reconnect.
                bool stopped = await RunKeepAliveLoopAsync(ct);
                if (stopped)
                {
                    break; // 用户请求断开 — 退出外层循环
                }
                Logger.Warning("[SapConnector] 保活心跳失败，触发重连", nameof(RunConnectLoopAsync));
                SetStatus(ConnectorStatus.Error);
                _lastError = $"保活心跳失败 — SAP 服务丢失连接 ({_cfg.BaseUrl})";
            }
            else
            {
                _lastError = $"健康检查失败 — SAP 服务不可达 ({_cfg.BaseUrl}/health)";
                SetStatus(ConnectorStatus.Error);
            }

            // 带抖动的指数退避
            int cap = _cfg.ReconnectMaxDelaySec > 0 ? _cfg.ReconnectMaxDelaySec : 60;
            // Next(-500, 500) gives -500 through 499 milliseconds.
            int jitter = System.Random.Shared.Next(-500, 500);
            // Floored at 500 ms; for example a 2 s delay with jitter -300 gives 1700 ms.
            int actualMs = Math.Max(delaySeconds * 1000 + jitter, 500);
            Logger.Info($"[SapConnector] {delaySeconds}s 后重试 (jitter={jitter}ms)…", nameof(RunConnectLoopAsync));
            try
            {
                // A cancel during this wait exits the loop without a further status change.
                await Task.Delay(actualMs, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Doubling happens after the wait, so the first retry always uses the starting 2
            // seconds.
            delaySeconds = Math.Min(delaySeconds * 2, cap);
        }
    }

    private async Task<bool> RunKeepAliveLoopAsync(CancellationToken ct)
    {
        // The first heartbeat probe comes 30 seconds after Ready is reported.
        const int intervalMs = 30_000;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(intervalMs, ct);
            }
            catch (OperationCanceledException)
            {
                return true; // 用户请求断开，非连接丢失
            }

            // TryHealthCheckAsync maps cancellation to false, so a cancel that lands during this
            // probe is reported as a lost connection; the outer loop then leaves at its cancelled
            // delay.
            bool healthy = await TryHealthCheckAsync(ct);
            if (!healthy)
            {
                return false; // 连接已丢失
            }
            Logger.Debug("[SapConnector] 保活心跳 OK", nameof(RunKeepAliveLoopAsync));
        }
        return true;
    }

    private async Task<bool> TryHealthCheckAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation while waiting throws OperationCanceledException, which is caught below
            // and returned as false.
            await _cfgLock.WaitAsync(ct);
            SapHttpClient client;
            try
            {
                // 如果 _http 被废弃（例如配置刚更新），即时创建一个实例用于健康检查
                if (_http == null)
                {
                    // Unlike CheckHealthAsync, this rebuild does not check Enabled.
                    _http = new SapHttpClient(_cfg);
                }
                client = _http;
            }
            finally { _cfgLock.Release(); }

            // The HTTP call runs outside the lock on the captured reference, so a slow probe does
            // not hold up config updates.
            return await client.CheckHealthAsync(_cfg.ConnectTimeoutMs);
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex)
        {
            Logger.Debug($"[SapConnector] 健康检查异常: {ex.Message}", nameof(TryHealthCheckAsync));
            return false;
        }
    }

    private async Task StopConnectLoopInternalAsync()
    {
        // Nothing is running, so the call does nothing and can be repeated.
        if (_connectCts == null)
        {
            return;
        }

        try { _connectCts.Cancel(); }
        catch (ObjectDisposedException) { }

        if (_connectLoopTask != null)
        {
            // Awaiting guarantees the loop has stopped calling SetStatus before the caller
            // continues; any exception from the loop is swallowed.
            try { await _connectLoopTask.ConfigureAwait(false); }
            catch { /* ignore */ }
            _connectLoopTask = null;
        }

        _connectCts.Dispose();
        _connectCts = null;
    }

    // ─────────────────────────────────────────────────────────────
    //  供 ConnectorManager 查询
    // ─────────────────────────────────────────────────────────────

    public async Task<bool> CheckHealthAsync(int timeoutMs = 5000)
    {
        // Uses the caller's timeout, and returns false without creating a client when none exists
        // and the config is disabled.
        SapHttpClient? client = null;
        await _cfgLock.WaitAsync();
        try
        {
            // _http 可能在 Connect 循环外被 UpdateConfigAsync 废弃设为 null
            if (_http == null && _cfg.Enabled)
            {
                _http = new SapHttpClient(_cfg);
            }
            client = _http;
        }
        finally { _cfgLock.Release(); }

        bool ok = false;
        if (client != null)
        {
            ok = await client.CheckHealthAsync(timeoutMs);
        }
        return ok;
    }

    public async Task<IReadOnlyList<SapModelInfo>> GetModelsAsync(
        CancellationToken ct = default)
    {
        SapHttpClient? client = null;
        await _cfgLock.WaitAsync(ct);
        try { client = _http; }
        finally { _cfgLock.Release(); }

        // No client gives an empty list; this path never rebuilds one.
        if (client == null) return [];
        return await client.GetModelsAsync(ct);
    }

    // ─────────────────────────────────────────────────────────────
    //  流式聊天
    // ─────────────────────────────────────────────────────────────

    public async IAsyncEnumerable<ExternalChatChunk> StreamChatAsync(
        ExternalChatRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken ct = default)
    {
        // Status is read once, so the gate and the later log line use the same value.
        var statusSnapshot = _status;
        if (statusSnapshot is not (ConnectorStatus.Ready or ConnectorStatus.Active))
        {
            Logger.Warning($"[SapConnector] StreamChat 拒绝：状态={statusSnapshot}（需要 Ready/Active）", nameof(StreamChatAsync));
            // A rejected call still yields one finish chunk, so consumers always receive an end
            // marker instead of an empty sequence.
            yield return new ExternalChatChunk { IsFinish = true };
            yield break;
        }

        SapHttpClient? client = null;
        await _cfgLock.WaitAsync(ct);
        try
        {
            // 经常在 UpdateConfig 被用户更新后 _http 可能为 null（废弃后不自动重建），
            // StreamChat 若命中此路径则即时创建一个实例作为兜底
            if (_http == null && _cfg.Enabled)
            {
                Logger.Warning("[SapConnector] StreamChat: _http 为 null，即时重建 HttpClient", nameof(StreamChatAsync));
                _http = new SapHttpClient(_cfg);
            }
            client = _http;
        }
        finally { _cfgLock.Release(); }

        if (client == null)
        {
            Logger.Warning("[SapConnector] StreamChat 拒绝：HttpClient 不可用（连接器未启用？）", nameof(StreamChatAsync));
            yield return new ExternalChatChunk { IsFinish = true };
            yield break;
        }

        Logger.Info($"[SapConnector] StreamChat 开始：status={statusSnapshot} model={_cfg.PreferredModel} msgs={request.Messages.Count}", nameof(StreamChatAsync));

        // Only the first concurrent stream raises Active; later ones just raise the count.
        if (Interlocked.Increment(ref _activeStreamCount) == 1)
        {
            SetStatus(ConnectorStatus.Active);
        }

        // The finally runs on completion, on an exception, or when the consumer disposes the
        // enumerator early, so the count is kept balanced.
        try
        {
            var sapReq = BuildSapRequest(request);
            Logger.Debug($"[SapConnector] StreamChat 发送请求 model={sapReq.Model} stream={sapReq.Stream} msgs={sapReq.Messages.Count}", nameof(StreamChatAsync));

            // await using disposes the raw stream enumerator on every exit path.
            await using var enumerator = client
                .StreamChatRawAsync(sapReq, ct)
                .GetAsyncEnumerator();

            int chunkCount = 0;
            while (await enumerator.MoveNextAsync())
            {
                var rawContent = enumerator.Current;

                // Leaving here on cancellation yields no finish chunk.
                if (ct.IsCancellationRequested)
                {
                    yield break;
                }

                var (text, emotions) = SapStreamParser.Parse(rawContent, _cfg.EmotionMode);

                // 情感同步到 AppState
                CharacterEmotion? lastEmotion = null;
                // Only the last mappable token counts: for tokens a, x, b where x does not map, b
                // is applied.
                foreach (var emTok in emotions)
                {
                    var mapped = SapStreamParser.MapEmotion(emTok);
                    if (mapped.HasValue)
                    {
                        lastEmotion = mapped;
                    }
                }
                if (lastEmotion.HasValue)
                {
                    AppState.Instance.Emotion = lastEmotion.Value;
                }

                // Chunks with neither text nor emotions are dropped and not counted.
                if (!string.IsNullOrEmpty(text) || emotions.Count > 0)
                {
                    chunkCount++;
                    yield return new ExternalChatChunk
                    {
                        Text     = text,
                        Emotions = emotions,
                        IsFinish = false
                    };
                }
            }

            Logger.Info($"[SapConnector] StreamChat 完成 chunkCount={chunkCount}", nameof(StreamChatAsync));
            yield return new ExternalChatChunk { IsFinish = true };
        }
        finally
        {
            // Ready is restored only while the status is still Active, so Error or Disabled set in
            // the meantime is not overwritten.
            if (Interlocked.Decrement(ref _activeStreamCount) == 0
                && _status == ConnectorStatus.Active)
            {
                SetStatus(ConnectorStatus.Ready);
            }
        }
    }

    /// <summary>构建 SAP API 请求体。</summary>
    private SapChatCompletionRequest BuildSapRequest(ExternalChatRequest req)
    {
        // One extra slot leaves room for an inserted system message.
        var messages = new List<SapRawMessage>(req.Messages.Count + 1);
        bool systemInjected = false;

        foreach (var m in req.Messages)
        {
            // Only the first system message receives the suffixes; any later ones are copied
            // unchanged.
            if (m.Role == "system" && !systemInjected)
            {
                systemInjected = true;
                string systemContent = m.Content;

                // 追加调用方传入的后缀
                if (!string.IsNullOrEmpty(req.SystemPromptSuffix))
                {
                    // For example "You are X" with suffix "Be brief" becomes "You are X\nBe
                    // brief".
                    systemContent = systemContent + "\n" + req.SystemPromptSuffix;
                }

                // 在 SystemPrompt 中追加情感格式要求
                if (req.InjectEmotionPrompt && _cfg.EmotionMode == SapEmotionMode.PromptInjection)
                {
                    // The emotion suffix comes after the caller's suffix, with no separator added
                    // here.
                    systemContent += SapStreamParser.BuildEmotionPromptSuffix(_cfg.CustomEmotionPrompt);
                }

                messages.Add(new SapRawMessage("system", systemContent));
            }
            else
            {
                messages.Add(new SapRawMessage(m.Role, m.Content));
            }
        }

        // 如果没有 system 消息，注入情感格式要求
        if (!systemInjected && req.InjectEmotionPrompt && _cfg.EmotionMode == SapEmotionMode.PromptInjection)
        {
            // 去掉前导空白
            var emotionOnly = SapStreamParser.BuildEmotionPromptSuffix(_cfg.CustomEmotionPrompt).TrimStart();
            // Inserted at index 0 so it precedes every other message.
            messages.Insert(0, new SapRawMessage("system", emotionOnly));
        }

        // Streaming is always requested; a non-null request temperature overrides the configured
        // one.
        return new SapChatCompletionRequest
        {
            Model       = _cfg.PreferredModel,
            Messages    = messages,
            Stream      = true,
            Temperature = req.Temperature ?? _cfg.Temperature,
        };
    }

    // ─────────────────────────────────────────────────────────────
    //  内部状态管理
    // ─────────────────────────────────────────────────────────────

    private void SetStatus(ConnectorStatus newStatus)
    {
        // Setting the same status again does nothing and raises no event.
        if (_status == newStatus)
        {
            return;
        }

        _status = newStatus;
        Logger.Debug($"[SapConnector] 状态变更 → {newStatus}", nameof(SetStatus));
        // Handlers run on whichever thread changed the status; their exceptions are logged and
        // swallowed so they cannot break the loop or a stream.
        try { StatusChanged?.Invoke(newStatus); }
        catch (Exception ex) { Logger.Debug($"[SapConnector] StatusChanged 订阅者异常: {ex.Message}", nameof(SetStatus)); }
    }

    // ─────────────────────────────────────────────────────────────
    //  IAsyncDisposable
    // ─────────────────────────────────────────────────────────────

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set before stopping the loop so any later ConnectAsync call returns at once.
        _disposed = true;
        await _stopLock.WaitAsync();
        try { await StopConnectLoopInternalAsync(); }
        finally { _stopLock.Release(); }
        // The client is disposed only after the loop has stopped, and the semaphores last.
        _http?.Dispose();
        _cfgLock.Dispose();
        _stopLock.Dispose();
    }
}
