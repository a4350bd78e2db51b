/*
 * Turns each HTTP call into a JSON request frame tagged with a generated requestId, sends it over
 * the native channel, and waits for the frame that echoes that id. RouteAsync stores a pending
 * entry before sending, and OnNativeMessageReceived completes it when a matching frame arrives.
 * The entry is removed by exactly one of three paths: response, timeout or cancellation, or send
 * failure. Whichever removes it settles the awaited task. Dispose detaches from the channel and
 * cancels whatever is still waiting.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BRINOTRO.TrayTool.FoxBridge;

/// <summary>
/// 请求路由器：将 WebBridgeServer 的 HTTP 请求转化为 NativeMessageChannel 帧，等待响应帧并返回。
///
/// 核心职责：
///   1. 为每个 HTTP 请求生成唯一 requestId
///   2. 通过 NativeMessageChannel.SendAsync 发送到 webapp/extension
///   3. 等待完全匹配 requestId 的响应帧（超时由配置与调用方 token 控制）
///   4. 将响应帧原始 JSON 返回给调用方
/// </summary>
internal sealed class RequestRouter : IDisposable
{
    // _pending 中挂起（等待响应）的请求数量
    public int PendingCount => _pending.Count;

    // ── 待处理请求表 ─────────────────────────────────────────────
    /// <summary>pending 中每一条请求等待响应帧的不变状态。</summary>
    private sealed class PendingRequest
    {
        /// <summary>用于异步等待响应帧的 TaskCompletionSource。</summary>
        public TaskCompletionSource<string> Tcs { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>发送该请求的创建时间。</summary>
        public DateTime CreatedAt { get; } = DateTime.UtcNow;

        /// <summary>超时/外部取消的注销句柄。</summary>
        public CancellationTokenRegistration CtrReg { get; set; }
    }

    /// <summary>
    /// Keyed by requestId. Removal from this table decides which path settles the request, so a
    /// late response, timeout and caller cancellation cannot settle it twice.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingRequest> _pending = new();

    // ── 通道 ─────────────────────────────────────────────────────
    private readonly NativeMessageChannel _channel;
    private readonly FoxBridgeConfig _config;

    /// <summary>
    /// Static, so ids stay distinct across all router instances in the process.
    /// </summary>
    static int _reqCounter;

    public RequestRouter(NativeMessageChannel channel, FoxBridgeConfig config)
    {
        _channel = channel;
        _config  = config;
        // Removed in Dispose; until then every frame from the channel passes through the handler.
        _channel.MessageReceived += OnNativeMessageReceived;
    }

    /// <summary>通道是否已就绪（Communicating 也是活动连接：收到任一帧后即处于该状态）。</summary>
    public bool IsChannelReady =>
        _channel.State is NativeChannelState.Connected or NativeChannelState.Communicating or NativeChannelState.ExtensionModeActive;

    // ── 核心路由方法 ─────────────────────────────────────────────

    /// <summary>
    /// 路由一个请求到 Web UI，等待响应帧。
    /// </summary>
    /// <param name="method">HTTP 方法（GET/POST/PATCH/DELETE）</param>
    /// <param name="path">请求路径（含查询字符串）</param>
    /// <param name="bodyJson">POST/PATCH 的请求体（原始 JSON 字符串）</param>
    /// <param name="authorization">Authorization 头的值（可为 null）</param>
    /// <param name="ct">调用方超时取消 token</param>
    /// <returns>Extension 返回的原始 JSON 响应体</returns>
    public async Task<string> RouteAsync(
        string method,
        string path,
        string? bodyJson,
        string? authorization,
        CancellationToken ct)
    {
        var requestId = GenerateRequestId();
        var pending   = new PendingRequest();
        // Registered before sending, so a response that arrives before SendAsync returns still
        // finds its entry.
        _pending[requestId] = pending;

        // 使用 linked 超时 CTS 控制超时，超时后自动完成 TCS
        var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(_config.RequestTimeoutSeconds));
        // Fires on either the configured timeout or the caller's token. The ct check tells them
        // apart, so the caller sees cancellation for its own token and TimeoutException otherwise.
        pending.CtrReg = timeoutCts.Token.Register(() =>
        {
            // 超时或取消时移除请求并完成等待中的 TCS
            if (_pending.TryRemove(requestId, out _))
            {
                if (ct.IsCancellationRequested)
                    pending.Tcs.TrySetCanceled(ct);
                else
                    pending.Tcs.TrySetException(
                        new TimeoutException($"FoxBridge 请求超时 requestId={requestId}（{_config.RequestTimeoutSeconds}s）"));
            }
            // The linked source is released once its callback has run.
            timeoutCts.Dispose();
        });

        try
        {
            // 构建请求帧 JSON
            var envelope = BuildEnvelope(requestId, method, path, bodyJson, authorization);

            // Paired with NotifyAllRequestsDone in finally, which is called only when this
            // request's exit finds no others still pending.
            _channel.NotifyRequestStarted();
            await _channel.SendAsync(envelope, ct).ConfigureAwait(false);

            FoxBridgeLogger.RouterDebug($"路由请求 requestId={requestId}  path={path}");

            // 等待响应
            return await pending.Tcs.Task.ConfigureAwait(false);
        }
        catch
        {
            // Covers send failure and cancellation, so a frame that arrives later is logged as
            // unknown instead of completing a dead request.
            _pending.TryRemove(requestId, out _);
            throw;
        }
        finally
        {
            if (_pending.IsEmpty)
                _channel.NotifyAllRequestsDone();
        }
    }

    // ── 消息处理 ─────────────────────────────────────────────────

    void OnNativeMessageReceived(object? sender, NativeMessageReceivedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(e.Json)) return;

        try
        {
            // 尝试从响应帧中提取 requestId
            var requestId = ExtractRequestId(e.Json);
            if (requestId == null)
            {
                // 没有 requestId：可能是 Extension 主动推送的帧（如状态通知），暂忽略
                FoxBridgeLogger.RouterDebug($"收到无 requestId 的帧（忽略）: {e.Json[..Math.Min(100, e.Json.Length)]}");
                return;
            }

            if (_pending.TryRemove(requestId, out var pending))
            {
                // Removing the registration stops the timeout callback from firing after the
                // response has already been delivered.
                pending.CtrReg.Dispose();
                // The whole raw frame is returned, not just a body field.
                pending.Tcs.TrySetResult(e.Json);
                FoxBridgeLogger.RouterDebug($"响应匹配成功 requestId={requestId}");
            }
            else
            {
                FoxBridgeLogger.RouterDebug($"收到未知 requestId 的响应（已超时或取消）: {requestId}");
            }
        }
        catch (Exception ex)
        {
            FoxBridgeLogger.Exception(ex, $"处理接收帧时异常，帧长={e.Json.Length}");
        }
    }

    // ── 帧构建/解析 ──────────────────────────────────────────────

    static string BuildEnvelope(string requestId, string method, string path,
        string? bodyJson, string? authorization)
    {
        var frame = new JsonObject
        {
            ["type"]      = "http_request",
            ["method"]    = method,
            ["path"]      = path,
            ["requestId"] = requestId,
        };
        // Omitted when null or empty, so the frame has no authorization key at all.
        if (!string.IsNullOrEmpty(authorization))
            frame["authorization"] = authorization;

        if (!string.IsNullOrEmpty(bodyJson))
        {
            // 将 body 字段作为嵌套 JSON 对象，而非字符串
            try { frame["body"] = JsonNode.Parse(bodyJson); }
            catch { frame["body"] = bodyJson; }
        }

        return frame.ToJsonString();
    }

    /// <summary>从 Extension 返回的响应帧中提取 requestId 字段。</summary>
    static string? ExtractRequestId(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A non-string requestId makes GetString throw, and the catch turns that into null, so
            // the frame is ignored.
            return doc.RootElement.TryGetProperty("requestId", out var rid)
                ? rid.GetString()
                : null;
        }
        catch { return null; }
    }

    static string GenerateRequestId()
    {
        var ts     = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Keeps the low 24 bits as six hex digits; for example counter 26 gives
        // "fbr_<unixMs>_00001a". The millisecond timestamp separates ids after the counter wraps.
        var rnd    = Interlocked.Increment(ref _reqCounter) & 0xFFFFFF;
        return $"fbr_{ts}_{rnd:x6}";
    }

    // 释放路由器使用的事件订阅
    public void Dispose()
    {
        _channel.MessageReceived -= OnNativeMessageReceived;

        // 让所有待处理的请求取消
        int cancelledCount = _pending.Count;
        // ConcurrentDictionary allows this loop while other threads add or remove entries.
        foreach (var (_, pending) in _pending)
        {
            pending.CtrReg.Dispose();
            // Callers awaiting RouteAsync receive a TaskCanceledException.
            pending.Tcs.TrySetCanceled();
        }
        _pending.Clear();
        FoxBridgeLogger.RouterInfo($"RequestRouter 已释放，取消了 {cancelledCount} 个待处理请求");
    }
}
