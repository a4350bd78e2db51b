/*
 * Implements IChatClient: turns a list of ChatMessage into one assistant reply, either as one
 * ChatResponse or as a stream of ChatResponseUpdate. Each call first checks GetActiveSapBackend;
 * if that returns a connector, the call goes to SapConnector.StreamChatAsync. Otherwise
 * ResolveEndpoint picks a URL, model and wire format (OpenAI-compatible or Ollama) from
 * UnifiedAiRouter, or from fallbacks when the router is not initialized. It then builds the JSON
 * body, adds auth headers and posts it. On failure the slot is reported to the router and the
 * request is retried on 429/502/503. Every failure path ends in a readable assistant message
 * rather than an exception, unless the caller cancels.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BRINOTRO.TrayTool.Connectors;
using BRINOTRO.TrayTool.Config;
using BRINOTRO.TrayTool.Connectors.Sap;
using BRINOTRO.TrayTool.Gateway;
using BRINOTRO.TrayTool.App;
using BRINOTRO.TrayTool.Utils;
using Microsoft.Extensions.AI;

namespace BRINOTRO.TrayTool.Bridge.Kernel;

/// <summary>
/// BRINOTRO Embodiment Client — 实现 Microsoft.Extensions.AI.IChatClient。
///
///   1. SAP 连接器激活且 UseSapAsAiBackend=true 时优先走 SAP 对话网关
///   2. 否则经 UnifiedAiRouter 解析端点，POST OpenAI 兼容 /v1/chat/completions 或 Ollama /api/chat
///   3. HTTP 429/502/503 时通知路由层冷却切换并重试
///   4. 无可用后端时返回降级回复
/// </summary>
public sealed class BrinotroTextGenerationService : IChatClient
{
    /// <summary>
    /// Only the two JsonSerializer.Serialize calls use these options; parsing goes through
    /// JsonDocument. The camel-case policy only lowers the first letter, so names that are already
    /// lowercase, such as max_tokens, are written unchanged, and null values are left out of the
    /// body.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy      = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition    = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    private readonly Config.TrayConfig _cfg;
    private readonly HttpClient _http;

    private const int DefaultTimeoutSeconds = 60;
    /// <summary>
    /// Attempts run from 0 to MaxRetryCount inclusive, so one request makes at most three HTTP
    /// calls.
    /// </summary>
    private const int MaxRetryCount         = 2;
    private const int RetryDelayMs          = 300;  // 切换后等待冷却落盘

    public BrinotroTextGenerationService(Config.TrayConfig cfg)
    {
        _cfg  = cfg;
        // One HttpClient is shared by every call on this instance. When the timeout expires it
        // surfaces as a cancellation that the caller did not ask for, so the retry loops handle it
        // as an ordinary failure.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(DefaultTimeoutSeconds) };
    }

    // ── SAP 对话网关路由辅助 ──────────────────────────────────────────────────

    /// <summary>
    /// 获取活跃的 SAP 后端（若已激活且 UseSapAsAiBackend=true），否则返回 null。
    /// 激活条件：SapConnectorInstance.Status 为 Ready 或 Active（不依赖 LastResult，
    /// 避免对话状态竞态导致误判 Degraded）。
    /// </summary>
    private static SapConnector? GetActiveSapBackend()
    {
        // Returns null on any failed check, and callers then use the HTTP path. The order is:
        // connector present, status usable, then the config flag.
        var sap = BRINOTROTrayApp.SapConnectorInstance;
        if (sap == null)
        {
            Logger.Debug("[FTGS] GetActiveSapBackend: SapConnectorInstance is null", nameof(GetActiveSapBackend));
            return null;
        }

        // 只要 SAP 连接器处于 Ready 或 Active，即视为可用
        // （不再要求 LastResult == Connected，避免对话中 Probe 返回 Degraded 时回落）
        var st = sap.Status;
        // Any status other than Ready or Active (for example Degraded or Offline) turns SAP
        // routing off for this call only; it is checked again on the next call.
        if (st != ConnectorStatus.Ready && st != ConnectorStatus.Active)
        {
            Logger.Debug($"[FTGS] GetActiveSapBackend: status={sap.Status} (not Ready/Active)", nameof(GetActiveSapBackend));
            return null;
        }

        // The flag is read from ConfigurationManager's current config on each call, not from the
        // _cfg passed to the constructor, so changing the setting takes effect without rebuilding
        // the service.
        var cfg = ConfigurationManager.Instance.Current.Connectors?.Sap;
        if (cfg == null || !cfg.UseSapAsAiBackend)
        {
            Logger.Debug("[FTGS] GetActiveSapBackend: UseSapAsAiBackend=false → 跳过 SAP 路由", nameof(GetActiveSapBackend));
            return null;
        }

        Logger.Debug($"[FTGS] GetActiveSapBackend: SAP 路由激活 status={sap.Status}", nameof(GetActiveSapBackend));
        return sap;
    }

    /// <summary>将 Microsoft.Extensions.AI ChatMessage 序列转换为 ExternalChatRequest。</summary>
    private static ExternalChatRequest ConvertToExternalRequest(
        IEnumerable<ChatMessage> history, float? temperature = null)
    {
        // Any role that is not User or System, including tool messages, is sent as "assistant". A
        // null Text becomes an empty string, so every message keeps its place in the history.
        var messages = history.Select(m => new ExternalChatMessage(
            Role    : m.Role == ChatRole.User      ? "user"   :
                      m.Role == ChatRole.System    ? "system" : "assistant",
            Content : m.Text ?? string.Empty
        )).ToList();

        // InjectEmotionPrompt is always set on requests built here.
        return new ExternalChatRequest
        {
            Messages          = messages,
            Temperature       = temperature,
            InjectEmotionPrompt = true,
        };
    }

    // ── 非流式 ───────────────────────────────────────────────────────────────

    public async Task<ChatResponse> GetResponseAsync(
        IEnumerable<ChatMessage>  messages,
        ChatOptions?              options           = null,
        CancellationToken         cancellationToken = default)
    {
        // 优先尝试 SAP 对话网关路由
        var sap = GetActiveSapBackend();
        // Any SAP failure other than caller cancellation is logged and the method continues with
        // the HTTP path below, so one request can reach two backends.
        if (sap != null)
        {
            try
            {
                Logger.Debug("[TextGenSvc][非流式] SAP 后端路由激活", nameof(GetResponseAsync));
                var extReq = ConvertToExternalRequest(messages);
                var sb = new System.Text.StringBuilder();
                // Chunks are joined until the first IsFinish chunk; any chunks after it are
                // ignored, and the joined text is trimmed before it is returned.
                await foreach (var chunk in sap.StreamChatAsync(extReq, cancellationToken))
                {
                    if (chunk.IsFinish) break;
                    sb.Append(chunk.Text);
                }
                var sapReply = sb.ToString().Trim();
                Logger.Debug($"[TextGenSvc][非流式] SAP 响应完成，字符数={sapReply.Length}", nameof(GetResponseAsync));
                return AssistantResponse(sapReply, options);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception sapEx)
            {
                Logger.Warning($"[TextGenSvc][非流式] SAP 路由失败，回退到标准网关: {sapEx.Message}", nameof(GetResponseAsync));
            }
        }
        // 用 HashSet 记录本次请求已尝试的槽位，防止路由无法切换时死循环
        var triedSlots = new HashSet<string>(StringComparer.Ordinal);

        // Each pass resolves the endpoint again, because NotifyCallFailure in the catch below can
        // put the failed slot into cooldown, and the router may then return a different slot.
        for (int attempt = 0; attempt <= MaxRetryCount; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // EndpointInfo.Url 已非空且不是 Offline 哨兵槽
            var url = ResolveEndpoint(out var model, out var isOllama, out var ep);
            // An empty URL counts as offline here. The fallback paths in ResolveEndpoint always set
            // endpointInfo to null, so a null endpoint is not treated as offline.
            if (string.IsNullOrEmpty(url) || (ep?.IsOffline ?? false))
            {
                Logger.Warning($"[TextGenSvc][非流式] 无可用后端  attempt={attempt}  所有槽位离线或不可达，返回降级回复", nameof(GetResponseAsync));
                return AssistantResponse("当前无法连接到 AI 服务，请检查 OpenClaw 或 Ollama 是否运行。", options);
            }

            // The fallback paths in ResolveEndpoint return a null endpoint, so every fallback
            // attempt shares the id "unknown". Trace: attempt 0 gets a 503, waits, and attempt 1
            // finds "unknown" already in triedSlots, so it breaks out and the "all retries
            // exhausted" reply is returned.
            var slotId = ep?.SlotId ?? "unknown";

            // 若当前 slotId 已尝试过（路由未切换），终止重试避免死循环
            if (attempt > 0 && triedSlots.Contains(slotId))
            {
                Logger.Warning($"[TextGenSvc] 路由未能切换新槽位（slot={slotId} 已尝试），" +
                                     $"停止重试（attempt={attempt}）", nameof(GetResponseAsync));
                break;
            }
            // A slot is recorded before sending, so a slot that throws counts as tried even if the
            // send never reached the server.
            triedSlots.Add(slotId);

            try
            {
                var body = isOllama
                    ? BuildOllamaRequest(messages, model, stream: false)
                    : BuildOpenAiRequest(messages, model, stream: false, options);

                Logger.Debug($"[TextGenSvc][非流式] 发起请求" +
                    $"  slot={slotId}  kind={ep?.Kind}  label={ep?.Label}  url={url}  model={model}  attempt={attempt}/{MaxRetryCount}",
                    nameof(GetResponseAsync));

                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                InjectAuthHeaders(req, isOllama, ep);

                // ResponseContentRead buffers the whole body before returning, which suits the
                // single parse below. EnsureSuccessStatusCode turns non-2xx replies into
                // HttpRequestException, whose StatusCode ExtractHttpStatus reads.
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cancellationToken);
                resp.EnsureSuccessStatusCode();

                var responseBody = await resp.Content.ReadAsStringAsync(cancellationToken);
                // The parsers do not throw. If the expected JSON path is missing, they return the
                // raw body, so a malformed reply is shown to the user as text.
                var reply = isOllama
                    ? ParseOllamaResponse(responseBody)
                    : ParseOpenAiResponse(responseBody);

                if (attempt > 0)
                    Logger.Info($"[TextGenSvc] 重试成功  attempt={attempt}  slot={slotId}", nameof(GetResponseAsync));

                return AssistantResponse(reply, options);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Status is 0 when neither the exception nor its message contains a code, for
                // example on connection refused. 0 is never retried and maps to the generic
                // message.
                var status = ExtractHttpStatus(ex);
                Logger.Warning($"[TextGenSvc][非流式] 请求失败" +
                    $"  slot={slotId}  kind={ep?.Kind.ToString() ?? "unknown"}  label={ep?.Label ?? "—"}" +
                    $"  url={url}  model={model}  HTTP={status}  attempt={attempt}/{MaxRetryCount}  error={ex.Message}",
                    nameof(GetResponseAsync));

                // 通知路由层本次失败（限流/5xx/超时），触发冷却并切换
                if (UnifiedAiRouter.Instance.IsInitialized)
                    UnifiedAiRouter.Instance.NotifyCallFailure(slotId, ex.Message, status);

                // Only rate limiting and gateway/unavailable errors are retried. 401, 403, 500 and
                // timeouts return straight away with a message from BuildUserMessage.
                bool shouldRetry = (status is 429 or 502 or 503);
                if (shouldRetry && attempt < MaxRetryCount)
                {
                    await Task.Delay(RetryDelayMs, cancellationToken);
                    Logger.Info($"[TextGenSvc][非流式] HTTP {status} → 冷却切换，准备重试" +
                        $"  slot={slotId}  label={ep?.Label ?? "—"}  attempt={attempt + 1}/{MaxRetryCount}",
                        nameof(GetResponseAsync));
                    continue;
                }

                // The third failing attempt (attempt == MaxRetryCount) also ends here, even on
                // 429/502/503, so the exhausted message below is reached only through the
                // slot-repeat break.
                return AssistantResponse(BuildUserMessage(ex, status), options);
            }
        }

        Logger.Warning("[TextGenSvc] 所有重试耗尽，返回降级回复", nameof(GetResponseAsync));
        return AssistantResponse("AI 服务连接失败，已尝试所有可用后端，请稍后重试。", options);
    }

    // ── 流式 ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// 流式输出响应。
    /// SAP 后端激活时走 SapConnector.StreamChatAsync，并同步 emit TokenChunk 到任务面板；
    /// 否则走 OpenAI / Ollama 流式 API。
    /// </summary>
    public async IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // 优先尝试 SAP 对话网关路由
        var sap = GetActiveSapBackend();
        // The SAP stream is not wrapped in try/catch (yield return cannot sit in a try with a
        // catch), so an error from StreamChatAsync reaches the caller and does not fall back to
        // HTTP as the non-streaming path does.
        if (sap != null)
        {
            Logger.Debug("[TextGenSvc][流式] SAP 后端路由激活", nameof(GetStreamingResponseAsync));

            // 手动创建 taskId 并开启任务面板
            string sapTaskId = $"sap-{Guid.NewGuid():N}";
            // The context is set before EmitTaskStart so the task-start event and the token chunks
            // that follow carry this fresh sap- id.
            AgentEventEmitter.Instance.SetContext(sapTaskId, "sap");
            AgentEventEmitter.Instance.EmitTaskStart(sapTaskId, "SAP 对话");
            // This stays true unless the caller cancels. When it is false, the done chunk and the
            // task-complete event are not sent for this task.
            bool ownsScopeSap = true;

            var extReq = ConvertToExternalRequest(messages);
            await foreach (var chunk in sap.StreamChatAsync(extReq, cancellationToken))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    ownsScopeSap = false;
                    yield break;
                }

                if (chunk.IsFinish) break;
                if (string.IsNullOrEmpty(chunk.Text)) continue;

                // 同步 emit token 到任务面板（IPC AgentTokenChunk 事件）
                AgentEventEmitter.Instance.EmitTokenChunk(sapTaskId, chunk.Text, false);
                yield return new ChatResponseUpdate(ChatRole.Assistant, chunk.Text);
            }

            // 流式结束：发 TokenChunk[done=true] + EmitTaskComplete
            if (ownsScopeSap)
            {
                // The empty chunk with isDone true marks the end of the token stream for this task
                // id. Task completion is always reported as a success with one step.
                AgentEventEmitter.Instance.EmitTokenChunk(sapTaskId, string.Empty, isDone: true);
                AgentEventEmitter.Instance.EmitTaskComplete(sapTaskId, success: true, totalSteps: 1);
            }

            Logger.Debug($"[TextGenSvc][流式] SAP 流式响应完成", nameof(GetStreamingResponseAsync));
            yield break;
        }

        // The retry loop sits in a separate Task method because an async iterator cannot yield
        // inside a try block that has a catch clause. The result carries either an open response
        // or an error text, never both.
        var connectResult = await ConnectStreamWithRetryAsync(messages, options, cancellationToken);

        if (connectResult.Error is { } err)
        {
            yield return new ChatResponseUpdate(ChatRole.Assistant, err);
            yield break;
        }

        // Response is non-null here because ConnectStreamWithRetryAsync only leaves Error null
        // when it returns a successful response.
        var response  = connectResult.Response!;
        var isOllama  = connectResult.IsOllama;

        // 拉取当前 IPC 任务 ID，用于 emit TokenChunk 事件
        string? ownerTaskId = AgentEventEmitter.Instance.CurrentTaskId;

        // Lines are read as they arrive. Blank lines, such as the separators between SSE events,
        // are skipped, and lines that yield no token (null) are dropped by the extractors.
        await using (var stream = await response.Content.ReadAsStreamAsync(cancellationToken))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            string? line;
            while ((line = await reader.ReadLineAsync(cancellationToken)) != null)
            {
                if (cancellationToken.IsCancellationRequested) break;
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Both extractors return "[DONE]" for the end of the stream: the OpenAI format
                // through a "data: [DONE]" line, the Ollama format through a done:true object.
                string? token = isOllama
                    ? ExtractOllamaStreamToken(line)
                    : ExtractOpenAiStreamToken(line);

                if (token == null) continue;

                // A "[DONE]" token ends reading even if the server sends more lines, and the
                // sentinel is never passed on to the caller as text.
                if (token == "[DONE]")
                {
                    // 结束哨兵也必须 emit done=true，否则聊天面板光标不隐藏
                    AgentEventEmitter.Instance.EmitTokenChunk(ownerTaskId!, string.Empty, isDone: true);
                    break;
                }
                // Tokens go to the task panel only when an owning task id was set before the
                // stream started; the caller always gets the token.
                if (!string.IsNullOrEmpty(ownerTaskId))
                    AgentEventEmitter.Instance.EmitTokenChunk(ownerTaskId, token, isDone: false);

                yield return new ChatResponseUpdate(ChatRole.Assistant, token);
            }

            response.Dispose();
        }
    }

    // ── 流式连接重试（含 HTTP 状态码切换触发） ──────────────────────────────

    private async Task<StreamConnectResult> ConnectStreamWithRetryAsync(
        IEnumerable<ChatMessage> messages,
        ChatOptions? options,
        CancellationToken cancellationToken)
    {
        // The retry rules match GetResponseAsync: at most three attempts, a repeated slot stops
        // retrying, and only 429/502/503 retry. Here success hands back the open response instead
        // of reply text.
        var triedSlots = new HashSet<string>(StringComparer.Ordinal);

        for (int attempt = 0; attempt <= MaxRetryCount; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var url = ResolveEndpoint(out var model, out var isOllama, out var ep);
            if (string.IsNullOrEmpty(url) || (ep?.IsOffline ?? false))
            {
                Logger.Warning($"[TextGenSvc][流式] 无可用后端  attempt={attempt}  所有槽位离线或不可达，返回降级回复", nameof(ConnectStreamWithRetryAsync));
                return new StreamConnectResult(null, false,
                    "当前无法连接到 AI 服务，请检查 OpenClaw 或 Ollama 是否运行。");
            }

            var slotId = ep?.SlotId ?? "unknown";
            if (attempt > 0 && triedSlots.Contains(slotId))
            {
                Logger.Warning($"[TextGenSvc] 流式：路由未切换（slot={slotId}），停止重试",
                    nameof(ConnectStreamWithRetryAsync));
                break;
            }
            triedSlots.Add(slotId);

            var body    = isOllama
                ? BuildOllamaRequest(messages, model, stream: true)
                : BuildOpenAiRequest(messages, model, stream: true, options);

            // The request is created outside the try so the catch can dispose it after a failed
            // send.
            var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            InjectAuthHeaders(req, isOllama, ep);

            try
            {
                Logger.Debug($"[TextGenSvc][流式] 发起请求" +
                    $"  slot={slotId}  kind={ep?.Kind}  label={ep?.Label}  url={url}  model={model}  attempt={attempt}/{MaxRetryCount}",
                    nameof(ConnectStreamWithRetryAsync));

                // ResponseHeadersRead returns once headers arrive, leaving the body unread, so
                // GetStreamingResponseAsync can consume it line by line. The caller then takes
                // over the response.
                var response = await _http.SendAsync(
                    req, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                if (attempt > 0)
                    Logger.Info($"[TextGenSvc][流式] 重试成功" +
                        $"  slot={slotId}  label={ep?.Label}  attempt={attempt}/{MaxRetryCount}",
                        nameof(ConnectStreamWithRetryAsync));

                // Carries the format flag so the reader picks the matching token extractor for the
                // slot that actually answered.
                return new StreamConnectResult(response, isOllama, null);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                req.Dispose();
                var status = ExtractHttpStatus(ex);
                Logger.Warning($"[TextGenSvc][流式] 连接失败" +
                    $"  slot={slotId}  kind={ep?.Kind.ToString() ?? "unknown"}  label={ep?.Label ?? "—"}  url={url}  model={model}  HTTP={status}  attempt={attempt}/{MaxRetryCount}  error={ex.Message}",
                    nameof(ConnectStreamWithRetryAsync));

                if (UnifiedAiRouter.Instance.IsInitialized)
                    UnifiedAiRouter.Instance.NotifyCallFailure(slotId, ex.Message, status);

                bool shouldRetry = (status is 429 or 502 or 503);
                if (shouldRetry && attempt < MaxRetryCount)
                {
                    await Task.Delay(RetryDelayMs, cancellationToken);
                    Logger.Info($"[TextGenSvc][流式] HTTP {status} → 冷却切换，准备重试" +
                        $"  slot={slotId}  label={ep?.Label ?? "—"}  attempt={attempt + 1}/{MaxRetryCount}",
                        nameof(ConnectStreamWithRetryAsync));
                    continue;
                }

                // Non-retryable errors, and retryable ones on the last attempt, become a user
                // message that the stream yields as its only update.
                return new StreamConnectResult(null, false, BuildUserMessage(ex, status));
            }
        }

        Logger.Warning("[TextGenSvc] 流式：所有重试耗尽",
            nameof(ConnectStreamWithRetryAsync));
        return new StreamConnectResult(null, false,
            "AI 服务连接失败，已尝试所有可用后端，请稍后重试。");
    }

    // ── 端点解析（核心 Gateway 集成点） ──────────────────────────────────────

    /// <summary>
    /// 解析当前最佳后端端点。
    ///
    /// 主路径：UnifiedAiRouter 多账号路由层（AccountPriority 排序 + 冷却感知 + failover）
    ///   → 返回 EndpointInfo.Url / Model / ApiKey / IsOllamaFormat，含 slot 标识
    ///   → NotifyCallFailure 可触发 failover 切换
    ///
    /// 路由未初始化时降级：
    ///   1. GatewayIntegrationService.LastResult（已 probe）OpenClaw HTTP 端点 + /v1/chat/completions
    ///   2. Ollama API 地址 + /api/chat
    ///   3. string.Empty
    /// </summary>
    private string ResolveEndpoint(out string model, out bool isOllama, out EndpointInfo? endpointInfo)
    {
        // When the router is initialized, an offline result is final: the local fallbacks below
        // are not tried. The empty URL returned here makes the callers give their "cannot connect"
        // reply.
        if (UnifiedAiRouter.Instance.IsInitialized)
        {
            var ep = UnifiedAiRouter.Instance.GetEndpointForAgent();
            if (!ep.IsOffline)
            {
                model        = ep.Model;
                isOllama     = ep.IsOllamaFormat;
                endpointInfo = ep;
                Logger.Debug($"[TextGenSvc] 后端={ep.SlotId}  url={ep.Url}  model={model}", nameof(ResolveEndpoint));
                return ep.Url;
            }

            Logger.Warning("[TextGenSvc] UnifiedAiRouter 无可用后端，返回离线兜底",
                nameof(ResolveEndpoint));
            model = string.Empty; isOllama = false; endpointInfo = null;
            return string.Empty;
        }

        // ── 降级（激活 OpenClaw-as-endpoint 模式）────────────────────────────
        var probe = GatewayIntegrationService.Instance.LastResult;
        // The fallback uses the gateway's last probe result as stored and does not probe again
        // here. All three conditions must hold before its HTTP API is used.
        if (probe?.IsAlive == true && probe.HttpApiAlive && !string.IsNullOrEmpty(probe.HttpApiUrl))
        {
            model        = _cfg.Agent?.AgentModelId ?? "brinotro";
            isOllama     = false;
            endpointInfo = null;
            var compatUrl = probe.HttpApiUrl.TrimEnd('/') + "/v1/chat/completions";
            Logger.Debug("[TextGenSvc] 后端=OpenClaw(compat)  url=" + compatUrl + "  model=" + model, nameof(ResolveEndpoint));
            return compatUrl;
        }

        // A missing Gateway section or a null FallbackBaseUrl gives the default local address.
        // Only an explicitly empty configured value skips this branch.
        var ollamaBase = _cfg.Gateway?.FallbackBaseUrl ?? "http://localhost:11434";
        if (!string.IsNullOrEmpty(ollamaBase))
        {
            model        = _cfg.Agent?.FallbackModelId ?? "llama3";
            isOllama     = true;
            endpointInfo = null;
            var ollamaUrl = ollamaBase.TrimEnd('/') + "/api/chat";
            Logger.Debug("[TextGenSvc] 后端=Ollama(compat)  url=" + ollamaUrl + "  model=" + model, nameof(ResolveEndpoint));
            return ollamaUrl;
        }

        // Reached only when FallbackBaseUrl is set to an empty string. The empty URL tells the
        // callers there is no backend.
        model = string.Empty; isOllama = false; endpointInfo = null;
        return string.Empty;
    }

    // ── HTTP 状态码解析（用于重试判定 + 用户友好消息分类） ──────────────────

    /// <summary>
    /// 从 HttpRequestException 提取 HTTP 状态码（用于 429/可恢复错误判定）。
    /// </summary>
    private static int ExtractHttpStatus(Exception ex)
    {
        // A typed StatusCode, set by EnsureSuccessStatusCode, is used before looking at the
        // message text.
        if (ex is HttpRequestException hre && hre.StatusCode.HasValue)
            return (int)hre.StatusCode.Value;

        // 从异常消息中正则提取 3 位 HTTP 状态码
        var match = Regex.Match(ex.Message, @"\b([1-5]\d{2})\b");
        // The first standalone three-digit number from 100 to 599 in the message is taken. For
        // example, "failed: 503 (Service Unavailable)" gives 503, and a message with no such
        // number gives 0.
        return match.Success && int.TryParse(match.Groups[1].Value, out var code) ? code : 0;
    }

    /// <summary>根据 HTTP 状态码生成中文用户消息。</summary>
    private static string BuildUserMessage(Exception ex, int httpStatus) => httpStatus switch
    {
        429 => "AI 服务请求频率超限（429 Too Many Requests），请稍后重试。",
        401 => "AI 服务认证失败（401 Unauthorized），请检查 API Key 是否正确。",
        403 => "AI 服务访问被拒（403 Forbidden），请检查账户权限或配额。",
        502 => "AI 服务网关错误（502 Bad Gateway），请稍后重试。",
        503 => "AI 服务暂时不可用（503 Service Unavailable），请稍后重试。",
        _   => $"AI 服务暂时不可用：{ex.Message}"
    };

    // ── 请求构建 ──────────────────────────────────────────────────────────────

    private string BuildOpenAiRequest(
        IEnumerable<ChatMessage> history,
        string                   model,
        bool                     stream,
        ChatOptions?             options)
    {
        // Same role mapping as ConvertToExternalRequest; anonymous lowercase property names become
        // the JSON keys directly.
        var messages = history.Select(m => new
        {
            role    = m.Role == ChatRole.User   ? "user"   :
                      m.Role == ChatRole.System ? "system" : "assistant",
            content = m.Text ?? string.Empty,
        }).ToArray();

        // Defaults apply when options are null or leave the values unset: temperature 0.7 and
        // max_tokens 2048. ChatOptions.ModelId is not sent; the model always comes from
        // ResolveEndpoint.
        return JsonSerializer.Serialize(new
        {
            model,
            messages,
            stream,
            temperature = options?.Temperature ?? 0.7,
            max_tokens  = options?.MaxOutputTokens ?? 2048,
        }, _jsonOpts);
    }

    private string BuildOllamaRequest(
        IEnumerable<ChatMessage> history,
        string                   model,
        bool                     stream)
    {
        var messages = history.Select(m => new
        {
            role    = m.Role == ChatRole.User   ? "user"   :
                      m.Role == ChatRole.System ? "system" : "assistant",
            content = m.Text ?? string.Empty,
        }).ToArray();

        // The Ollama body carries only model, messages and stream; temperature and token limits
        // from ChatOptions are not sent on this path.
        return JsonSerializer.Serialize(new { model, messages, stream }, _jsonOpts);
    }

    // ── HTTP 鉴权 header 注入 ────────────────────────────────────────────────

    /// <summary>
    /// 为出站 HttpRequestMessage 注入鉴权 header。
    /// 非 Ollama 路径：
    ///   - 逐一添加 ExtraHeaders 中的自定义 header（x-api-key 为空时以 ApiKey 填充）
    ///   - 有 ApiKey 且 ExtraHeaders 未含 Authorization 时附加 Bearer header
    ///   - OpenClaw 类后端附加 Gateway token 与 X-Client-Id
    /// Ollama 路径（isOllama=true）：不注入任何鉴权 header。
    /// </summary>
    private void InjectAuthHeaders(
        HttpRequestMessage req, bool isOllama, EndpointInfo? ep)
    {
        // Ollama-format endpoints get no headers at all, including any ExtraHeaders or ApiKey
        // configured on the slot.
        if (isOllama) return;

        // ExtraHeaders 可能包含鉴权 key（如 "Authorization": "Bearer <key>"）
        // 值为空串时跳过添加
        if (ep != null && ep.ExtraHeaders.Count > 0)
        {
            foreach (var kv in ep.ExtraHeaders)
            {
                // x-api-key 值为空时，使用裸 API key（不带 "Bearer " 前缀）
            string headerValue = kv.Value;
            // An empty x-api-key entry is filled with the raw ApiKey, not the Bearer form; other
            // empty entries are not sent.
            if (string.Equals(kv.Key, "x-api-key", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrEmpty(headerValue)
                && !string.IsNullOrEmpty(ep.ApiKey))
            {
                headerValue = ep.ApiKey;
            }
                if (!string.IsNullOrEmpty(headerValue))
                    req.Headers.TryAddWithoutValidation(kv.Key, headerValue);
            }
        }

        // 兜底：有 ApiKey 且 ExtraHeaders 未提供 Authorization 时，附加 Bearer header
        if (ep != null && !string.IsNullOrEmpty(ep.ApiKey) && !ep.ExtraHeaders.ContainsKey("Authorization"))
        {
            // The slot's own key is added after ExtraHeaders, so an explicit Authorization entry
            // there wins; this only fills the gap.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + ep.ApiKey);
        }

        // OpenClaw 需要 Gateway token 与 X-Client-Id 标识客户端身份
        if (ep == null || ep.Kind is BackendKind.OcWs or BackendKind.OcHttpApi)
        {
            // This block also runs when ep is null, which covers every fallback endpoint. The
            // probe token is used only if no Authorization header was set above, so a slot key
            // takes priority over the gateway token.
            var probe = GatewayIntegrationService.Instance.LastResult;
            if (!string.IsNullOrEmpty(probe?.Token) && !req.Headers.Contains("Authorization"))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + probe.Token);
            if (!string.IsNullOrEmpty(probe?.ClientId))
                req.Headers.TryAddWithoutValidation("X-Client-Id", probe.ClientId);
        }
    }

    // ── 响应解析 ──────────────────────────────────────────────────────────────

    private static string ParseOpenAiResponse(string body)
    {
        try
        {
            // Reads choices[0].message.content. A missing property, an empty array or invalid JSON
            // throws and is caught, and the raw body is returned.
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement
                      .GetProperty("choices")[0]
                      .GetProperty("message")
                      .GetProperty("content")
                      .GetString() ?? string.Empty;
        }
        catch { return body; }
    }

    /// <summary>
    /// Handles SSE lines. Lines without the "data: " prefix (event names, comments) give null, and
    /// "[DONE]" is passed through as the end marker.
    /// </summary>
    private static string? ExtractOpenAiStreamToken(string line)
    {
        if (!line.StartsWith("data: ", StringComparison.Ordinal)) return null;
        // Drops the six characters of "data: ". Example: data:
        // {"choices":[{"delta":{"content":"Hi"}}]} gives "Hi", and a delta without content, such
        // as a role-only first chunk, gives null.
        var json = line[6..].Trim();
        if (json == "[DONE]") return "[DONE]";
        try
        {
            using var doc   = JsonDocument.Parse(json);
            var delta = doc.RootElement
                           .GetProperty("choices")[0]
                           .GetProperty("delta");
            if (delta.TryGetProperty("content", out var content))
                return content.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads message.content from a single non-streamed object and returns the raw body when that
    /// path is missing or the JSON is invalid.
    /// </summary>
    private static string ParseOllamaResponse(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement
                      .GetProperty("message")
                      .GetProperty("content")
                      .GetString() ?? string.Empty;
        }
        catch { return body; }
    }

    /// <summary>
    /// Each line is a complete JSON object. Example: {"message":{"content":"Hi"},"done":false}
    /// gives "Hi". The done check comes first, so any text in the final done:true object is not
    /// returned.
    /// </summary>
    private static string? ExtractOllamaStreamToken(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            if (doc.RootElement.TryGetProperty("done", out var done) && done.GetBoolean())
                return "[DONE]";
            if (doc.RootElement.TryGetProperty("message", out var msg) &&
                msg.TryGetProperty("content", out var content))
                return content.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Exactly one of Response and Error is set. IsOllama matters only alongside a Response.
    /// </summary>
    private sealed record StreamConnectResult(
        HttpResponseMessage? Response,
        bool IsOllama,
        string? Error);

    /// <summary>
    /// The model id from options is copied onto the response only when it is non-empty; it does not
    /// show which backend model actually answered.
    /// </summary>
    private static ChatResponse AssistantResponse(string text, ChatOptions? options)
    {
        var msg      = new ChatMessage(ChatRole.Assistant, text);
        var response = new ChatResponse(new List<ChatMessage> { msg });
        if (!string.IsNullOrEmpty(options?.ModelId))
            response.ModelId = options.ModelId;
        return response;
    }

    // ── IChatClient Boilerplate ───────────────────────────────────────────────

    public object? GetService(Type serviceType, object? serviceKey = null) =>
        serviceKey is null && serviceType.IsInstanceOfType(this) ? this : null;

    public void Dispose() { }
}
