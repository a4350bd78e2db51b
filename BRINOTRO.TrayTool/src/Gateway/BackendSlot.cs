/*
 * Tracks one AI backend as a slot: its settings, a status, the last probe time and error, and an
 * in-memory rate-limit cooldown kept as atomic ticks. ProbeAsync takes a one-permit semaphore
 * without waiting, picks a check by Kind (an HTTP request, a TCP connect or a relay health call)
 * and maps the boolean result to Ready or Error. InjectOcProbeResult sets the same status for the
 * OpenClaw kinds from an outside probe. GetEndpointInfo builds an EndpointInfo snapshot only while
 * Ready. UpdateConfig resets the status and the verified URL, so the slot needs a new probe or
 * injection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BRINOTRO.TrayTool.Gateway;

/// <summary>
/// 端点描述快照 — 不可变，传递给调用方
/// </summary>
public sealed record EndpointInfo(
    string SlotId,
    BackendKind Kind,
    string Label,
    string Url,
    string WsUrl,
    string Model,
    string ApiKey,
    bool IsOllamaFormat,
    IReadOnlyDictionary<string, string> ExtraHeaders)
{
    /// <summary>构造离线降级快照（静态，不依赖 BackendSlot 实例）</summary>
    public static readonly EndpointInfo Offline = new(
        SlotId: "offline",
        Kind: BackendKind.OfflineFallback,
        Label: "Offline",
        Url: string.Empty,
        WsUrl: string.Empty,
        Model: string.Empty,
        ApiKey: string.Empty,
        IsOllamaFormat: false,
        ExtraHeaders: new Dictionary<string, string>());

    /// <summary>是否为离线降级端点</summary>
    public bool IsOffline => Kind == BackendKind.OfflineFallback || string.IsNullOrEmpty(Url);
}

/// <summary>
/// 单个后端槽位 — 持有连接信息、状态机、探针记录
/// 线程安全：状态字段为 volatile，探活通过信号量串行
/// </summary>
public sealed class BackendSlot : IDisposable
{
    /// <summary>
    /// Volatile, so a status written by a probe or injection on one thread is seen by readers such
    /// as IsReady and GetEndpointInfo on other threads; the other runtime fields here are plain
    /// fields.
    /// </summary>
    private volatile BackendStatus _status;
    /// <summary>
    /// UpdateConfig replaces this client rather than changing it. Its Timeout is at least 1000 ms,
    /// while each probe also cancels itself after ProbeTimeoutMs. A ProbeTimeoutMs of 300 therefore
    /// ends a request at 300 ms, and one of 5000 ends it at 5000 ms.
    /// </summary>
    private HttpClient _http;
    /// <summary>
    /// One permit. ProbeAsync tries to take it without waiting and skips the probe if it is busy;
    /// InjectOcProbeResult waits up to 500 ms for it.
    /// </summary>
    private readonly SemaphoreSlim _probeLock = new(1, 1);
    private DateTimeOffset _lastProbeTime = DateTimeOffset.MinValue;
    private string _lastError = string.Empty;
    // long：通过 Interlocked 操作 ticks 实现无锁原子赋值/读取
    private long _rateLimitCooldownUntilTicks = DateTimeOffset.MinValue.Ticks;
    // 探活验证过的 HTTP API URL — 运行时使用此 URL 而非配置 BaseUrl
    private string _verifiedHttpApiUrl = string.Empty;

    // 配置字段
    public string SlotId { get; }
    public BackendKind Kind { get; }
    public int Priority { get; }
    public string Label { get; }
    /// <summary>
    /// Successful OC HTTP API probes and injections also rewrite BaseUrl, so it can differ from the
    /// configured value.
    /// </summary>
    public string? BaseUrl { get; private set; }
    /// <summary>
    /// For OcWs slots, InjectOcProbeResult can replace this value with the address the outside
    /// probe reports.
    /// </summary>
    public string WsUrl { get; private set; } = string.Empty;
    public string? Model { get; private set; }
    public string? ApiKey { get; private set; }
    public int ProbeTimeoutMs { get; private set; }
    public bool Enabled { get; private set; }
    public bool EnabledForAgent { get; private set; }
    public bool VerifyModelExists { get; private set; }
    public bool VerifyWithModelList { get; private set; }
    public IReadOnlyDictionary<string, string> ExtraHeaders { get; private set; }
        = new Dictionary<string, string>();

    // 运行时状态
    public BackendStatus Status => _status;
    /// <summary>
    /// Only Ready counts. Probing, Unknown, Error and Unavailable all make GetEndpointInfo return
    /// null.
    /// </summary>
    public bool IsReady => _status == BackendStatus.Ready;
    /// <summary>限速冷却是否生效中（原子读取 Interlocked，避免读写撕裂）</summary>
    public bool IsInRateLimitCooldown
        => System.Threading.Interlocked.Read(ref _rateLimitCooldownUntilTicks) > DateTimeOffset.UtcNow.Ticks;
    /// <summary>冷却截止时间快照（UI 显示用）</summary>
    public DateTimeOffset CooldownExpiresAt
        => new DateTimeOffset(System.Threading.Interlocked.Read(ref _rateLimitCooldownUntilTicks), TimeSpan.Zero);

    /// <summary>进入限速冷却期（HTTP 429）</summary>
    public void EnterRateLimitCooldown(int cooldownSeconds = 60)
    {
        // Values below 1 become 1, so 0 or -5 give a one-second cooldown, though the log still
        // prints the raw argument. A later call overwrites the deadline rather than extending it:
        // entering 60 s and then 10 s leaves 10 s counted from the second call.
        DateTimeOffset until = DateTimeOffset.UtcNow.AddSeconds(Math.Max(1, cooldownSeconds));
        System.Threading.Interlocked.Exchange(ref _rateLimitCooldownUntilTicks, until.Ticks);
        RouterDiagLog.Warn(SlotId, "COOLDOWN",
            $"槽位进入限速冷却 {cooldownSeconds}s，冷却截止={until:HH:mm:ss}（UTC）");
    }

    /// <summary>主动清除内存态限速冷却（UI 按钮操作路径）</summary>
    public void ClearRateLimitCooldown()
    {
        // Writing MinValue ticks makes IsInRateLimitCooldown false at once, and CooldownExpiresAt
        // then reads as DateTimeOffset.MinValue, the same as for a slot that was never in
        // cooldown.
        System.Threading.Interlocked.Exchange(ref _rateLimitCooldownUntilTicks, DateTimeOffset.MinValue.Ticks);
        RouterDiagLog.Info(SlotId, "COOLDOWN", "限速冷却已清除，槽位恢复可路由");
    }
    /// <summary>
    /// Set when a probe or injection starts, not when it ends; it stays MinValue until the first
    /// one.
    /// </summary>
    public DateTimeOffset LastProbeTime => _lastProbeTime;
    public string LastError => _lastError;

    /// <summary>
    /// Only stores the arguments, builds the HttpClient and marks a disabled slot Unavailable. An
    /// enabled slot keeps the enum's default status and sends nothing until ProbeAsync or
    /// InjectOcProbeResult runs.
    /// </summary>
    public BackendSlot(
        string slotId,
        BackendKind kind,
        int priority,
        string label,
        string? baseUrl,
        string? model,
        string? apiKey,
        int probeTimeoutMs,
        bool enabled = true,
        string wsUrl = "",
        bool verifyModelExists = true,
        bool verifyWithModelList = true,
        IReadOnlyDictionary<string, string>? extraHeaders = null,
        bool enabledForAgent = true)
    {
        SlotId = slotId;
        Kind = kind;
        Priority = priority;
        Label = label;
        BaseUrl = baseUrl;
        WsUrl = wsUrl;
        Model = model;
        ApiKey = apiKey;
        ProbeTimeoutMs = probeTimeoutMs;
        Enabled = enabled;
        EnabledForAgent = enabledForAgent;
        VerifyModelExists = verifyModelExists;
        VerifyWithModelList = verifyWithModelList;
        // A null argument becomes an empty dictionary, so the header loops in CreateRequest and
        // the Azure probe need no null check.
        ExtraHeaders = extraHeaders ?? new Dictionary<string, string>();

        _http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Math.Max(probeTimeoutMs, 1000)) };

        if (!enabled)
            _status = BackendStatus.Unavailable;
    }

    /// <summary>更新配置（设置页面保存时调用，线程安全）</summary>
    public void UpdateConfig(string? baseUrl, string? model, string? apiKey, int probeTimeoutMs, bool enabled, bool enabledForAgent = true)
    {
        // Kind, Priority, Label, WsUrl, ExtraHeaders and the two verify flags are not part of this
        // update and keep their constructor values.
        BaseUrl = baseUrl;
        Model = model;
        ApiKey = apiKey;
        ProbeTimeoutMs = probeTimeoutMs;
        Enabled = enabled;
        EnabledForAgent = enabledForAgent;
        // Uses the same 1000 ms floor as the constructor. HttpClient accepts a new Timeout only
        // before its first request has been sent, so the slot takes a new client.
        var old = _http;
        _http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(Math.Max(probeTimeoutMs, 1000)) };
        old.Dispose();

        // Any config change drops a Ready slot to Unknown, so GetEndpointInfo returns null until
        // the next successful probe or injection; the URL an earlier one verified goes as well.
        _status = enabled ? BackendStatus.Unknown : BackendStatus.Unavailable;
        _lastError = string.Empty;
        _verifiedHttpApiUrl = string.Empty;
        RouterDiagLog.Info(SlotId, "CONFIG", $"配置已更新 url={baseUrl} model={model} enabled={enabled} agent={enabledForAgent}");
    }

    /// <summary>
    /// 由独立 OpenClaw 探针（GatewayIntegrationService）强制注入探活结果。
    /// 用于 OC 槽位 BackendRouterService 无法独立发现可用端口时的权威覆盖。
    /// result.IsAlive=true  → Ready
    /// result.IsAlive=false → Error
    /// </summary>
    public void InjectOcProbeResult(OpenClawProbeResult result)
    {
        // Waits at most 500 ms for a running probe. If the permit is still held, the injection
        // goes ahead without it, and the probe still running writes its own status when it
        // finishes.
        bool acquired = _probeLock.Wait(TimeSpan.FromMilliseconds(500));
        try
        {
            _lastProbeTime = DateTimeOffset.UtcNow;
            _lastError = string.Empty;

            // Only the two OpenClaw kinds change status. For any other Kind the call just stamps
            // the probe time and clears the error.
            switch (Kind)
            {
                case BackendKind.OcWs:
                {
                    if (result.IsAlive)
                    {
                        // The pushed address replaces the configured WsUrl, so later
                        // ProbeOcWsAsync calls test this address.
                        WsUrl = result.WsUrl;
                        _status = BackendStatus.Ready;
                        RouterDiagLog.Ok(SlotId, "INJECT", $"OC WS Ready  ws={result.WsUrl}  mode={result.IntegrationMode}");
                    }
                    else
                    {
                        _status = BackendStatus.Error;
                        _lastError = "OpenClaw WS 不可达";
                        RouterDiagLog.Warn(SlotId, "INJECT", $"OC WS 不可达");
                    }
                    break;
                }
                case BackendKind.OcHttpApi:
                {
                    // Ready needs all three conditions: the gateway is alive, its HTTP API is
                    // reported alive, and the URL is non-empty. An alive gateway with the API off
                    // gets the message about enabling it; a gateway that is not alive gets the
                    // offline message.
                    if (result.IsAlive && result.HttpApiAlive && !string.IsNullOrEmpty(result.HttpApiUrl))
                    {
                        // Both fields receive the URL, so ProbeOcHttpApiAsync prefers it over
                        // configuration and GetEndpointInfo builds the chat URL from it.
                        _verifiedHttpApiUrl = result.HttpApiUrl;
                        BaseUrl = result.HttpApiUrl;
                        _status = BackendStatus.Ready;
                        RouterDiagLog.Ok(SlotId, "INJECT",
                            $"OC HTTP API Ready  url={result.HttpApiUrl}");
                    }
                    else
                    {
                        _status = BackendStatus.Error;
                        _lastError = result.IsAlive
                            ? "OC HTTP API 未启用 — 请在 OpenClaw 设置中开启「OpenAI 兼容 API」功能（Agent 路径需要此项）"
                            : "OpenClaw 离线";
                        RouterDiagLog.Warn(SlotId, "INJECT",
                            $"OC HTTP API 不可达: {_lastError}");
                    }
                    break;
                }
            }
        }
        finally
        {
            // Releases only a permit this call actually took; releasing one held by a running
            // probe would free that probe's permit.
            if (acquired)
                _probeLock.Release();
        }
    }

    /// <summary>
    /// 探活：至少发出一次真实请求，不做假设
    /// </summary>
    public async Task<BackendStatus> ProbeAsync(CancellationToken ct = default)
    {
        // A disabled slot returns Unavailable without taking the lock or sending anything, and
        // _status is left as it was.
        if (!Enabled)
            return BackendStatus.Unavailable;

        // With a zero timeout, a second caller returns at once with the current status, normally
        // Probing, instead of queuing. A token that is already cancelled makes this call throw
        // before the try block, so that exception reaches the caller.
        if (!await _probeLock.WaitAsync(0, ct))
        {
            RouterDiagLog.Info(SlotId, "PROBE", "探活并发保护：已有探活进行中，跳过");
            return _status;
        }

        try
        {
            // Probing is set first so GetEndpointInfo stops handing out this slot while the check
            // runs, even if it was Ready before.
            _status = BackendStatus.Probing;
            RouterDiagLog.Step(SlotId, "PROBE", $"开始探活  kind={Kind}  url={BaseUrl}");
            _lastProbeTime = DateTimeOffset.UtcNow;
            _lastError = string.Empty;

            // Each per-kind method catches its own request failures, records _lastError and
            // returns false. OfflineFallback sends no request at all, and an unlisted Kind counts
            // as down.
            bool alive = Kind switch
            {
                BackendKind.OllamaLocal       => await ProbeOllamaAsync(ct),
                BackendKind.OcHttpApi         => await ProbeOcHttpApiAsync(ct),
                BackendKind.OcWs              => await ProbeOcWsAsync(ct),
                BackendKind.CustomOpenAiCompat => await ProbeOpenAiCompatAsync(ct),
                BackendKind.CustomOllama      => await ProbeOllamaAsync(ct),
                BackendKind.AzureOpenAi       => await ProbeAzureOpenAiAsync(ct),
                BackendKind.OfficialRelay     => await ProbeOfficialRelayAsync(ct),
                BackendKind.OfflineFallback    => true, // 离线降级总是视为可用（本地字典）
                _ => false
            };

            _status = alive ? BackendStatus.Ready : BackendStatus.Error;
            if (alive)
                RouterDiagLog.Ok(SlotId, "PROBE", $"探活成功  status=Ready");
            else
                RouterDiagLog.Fail(SlotId, "PROBE", $"探活失败  error={_lastError}");
            return _status;
        }
        catch (OperationCanceledException)
        {
            // Only cancellations not already caught inside a per-kind method reach this handler,
            // because those methods catch every exception their requests throw.
            _status = BackendStatus.Error;
            _lastError = "探活超时/取消";
            RouterDiagLog.Warn(SlotId, "PROBE", $"探活被取消或超时");
            return _status;
        }
        catch (Exception ex)
        {
            _status = BackendStatus.Error;
            _lastError = ex.Message;
            RouterDiagLog.Fail(SlotId, "PROBE", $"探活异常: {ex.Message}");
            return _status;
        }
        finally
        {
            // Always paired with the successful WaitAsync above; the skipped-probe path returns
            // before the try block and so never releases.
            _probeLock.Release();
        }
    }

    /// <summary>探活官方中转服务（委托 OfficialRelayService 健康检查）</summary>
    private async Task<bool> ProbeOfficialRelayAsync(CancellationToken ct)
    {
        // 官方中转探活统一走 OfficialRelayService — Token池管理逻辑
        RouterDiagLog.Info(SlotId, "PROBE", "官方中转健康探活 → OfficialRelayService");
        var health = await OfficialRelayService.Instance.CheckHealthAsync();
        if (!health.IsHealthy)
        {
            _lastError = $"官方中转不可达: {health.LastError}";
            RouterDiagLog.Fail(SlotId, "PROBE", _lastError);
            return false;
        }
        // A relay that reports healthy but has zero available tokens still fails the probe, so a
        // relay whose tokens are all cooling down is not routed to.
        if (health.AvailableTokens == 0)
        {
            _lastError = "所有 Token 均处于冷却状态";
            RouterDiagLog.Warn(SlotId, "PROBE", _lastError);
            return false;
        }
        RouterDiagLog.Ok(SlotId, "PROBE", $"官方中转可用  tokens={health.AvailableTokens}/{health.TotalTokens}");
        return true;
    }

    /// <summary>探活 Ollama（原生 API）— VerifyModelExists=false 时只检测端口可达性</summary>
    private async Task<bool> ProbeOllamaAsync(CancellationToken ct)
    {
        string url = BaseUrl!.TrimEnd('/') + "/api/tags";
        RouterDiagLog.Info(SlotId, "PROBE", $"GET {url}");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the request after ProbeTimeoutMs or when the caller cancels,
        // whichever comes first.
        cts.CancelAfter(ProbeTimeoutMs);

        string json;
        try
        {
            using var req = CreateRequest(HttpMethod.Get, url);
            using var resp = await _http.SendAsync(req, cts.Token);
            if (!resp.IsSuccessStatusCode)
            {
                _lastError = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
                return false;
            }
            json = await resp.Content.ReadAsStringAsync(cts.Token);
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            return false;
        }

        // 跳过 model 存在性检查时，能返回 200 + JSON 就视为可用
        if (!VerifyModelExists || string.IsNullOrEmpty(Model)) return true;

        // 验证目标模型是否已下载到本地
        try
        {
            // Only a parsed model list can fail the probe. A body that is not JSON, a missing
            // models property, or a models value that is not an array all fall through to true.
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("models", out var models))
            {
                foreach (var m in models.EnumerateArray())
                {
                    string? name = m.TryGetProperty("name", out var n) ? n.GetString() : null;
                    // Entries without a string name are skipped, and the first match ends the
                    // search.
                    if (name != null && ModelNameMatches(name, Model!))
                        return true;
                }
                // Reached only when a models array exists and no entry matched, which includes an
                // empty array.
                _lastError = $"模型 '{Model}' 未在 Ollama 中找到，请先执行: ollama pull {Model}";
                RouterDiagLog.Warn(SlotId, "PROBE", _lastError);
                return false;
            }
        }
        catch { /* 解析失败不阻断 */ }

        return true;
    }

    /// <summary>探活 OpenClaw HTTP API</summary>
    private async Task<bool> ProbeOcHttpApiAsync(CancellationToken ct)
    {
        // 优先使用探针注入并验证过的 HttpApiUrl，否则回退到配置的 BaseUrl。
        string probeUrl = !string.IsNullOrEmpty(_verifiedHttpApiUrl)
            ? _verifiedHttpApiUrl
            : BaseUrl!;

        // A null BaseUrl also lands here, since IsNullOrEmpty accepts null, so this kind fails
        // without sending a request.
        if (string.IsNullOrEmpty(probeUrl))
        {
            _lastError = "OC HTTP API URL 未配置";
            return false;
        }

        string url = probeUrl.TrimEnd('/') + "/v1/models";
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ProbeTimeoutMs);

        try
        {
            using var req = CreateRequest(HttpMethod.Get, url);
            using var resp = await _http.SendAsync(req, cts.Token);

            // 只有 200 才算 HTTP API 真正可用。
            // 404 = 端点不存在（未启用 openaiCompatibility）
            // 401/403 = 鉴权问题
            // 其他 = 异常状态
            if (!resp.IsSuccessStatusCode)
            {
                _lastError = $"OC HTTP API 返回 {(int)resp.StatusCode}（期望 200）";
                return false;
            }

            // 探活成功 — 锁定此 URL 供运行时使用
            BaseUrl = probeUrl;
            // Remembering the URL that answered 200 makes later probes and GetEndpointInfo keep
            // using it until UpdateConfig clears it.
            _verifiedHttpApiUrl = probeUrl;
            RouterDiagLog.Ok(SlotId, "PROBE", $"OC HTTP API 可达  url={probeUrl}");
            return true;
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            return false;
        }
    }

    /// <summary>探活 OpenClaw Gateway WebSocket</summary>
    private async Task<bool> ProbeOcWsAsync(CancellationToken ct)
    {
        // Only a TCP connect to the host and port is tried. No WebSocket handshake or request is
        // sent, so any listener on that port passes.
        if (!string.IsNullOrEmpty(WsUrl))
        {
            try
            {
                // A malformed WsUrl throws here and is reported through the catch as a TCP
                // validation failure.
                var uri = new Uri(WsUrl);
                var host = uri.Host;
                var port = uri.Port;
                using var tcpClient = new TcpClient();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(ProbeTimeoutMs);
                await tcpClient.ConnectAsync(host, port, cts.Token);
                return true;
            }
            catch (Exception ex)
            {
                _lastError = $"OC WS TCP 验证失败: {ex.Message}";
                return false;
            }
        }

        // WsUrl 未配置 → 等待探针注入结果
        _lastError = "OC WS 无可用连接（等待 GatewayIntegrationService 探活结果）";
        // Without a WsUrl this probe always fails; the slot can then become Ready only through
        // InjectOcProbeResult.
        return false;
    }

    /// <summary>探活 OpenAI 兼容接口</summary>
    private async Task<bool> ProbeOpenAiCompatAsync(CancellationToken ct)
    {
        // BuildApiPath avoids a doubled /v1 when BaseUrl already ends in it.
        string url = BuildApiPath(BaseUrl!, "/v1/models");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ProbeTimeoutMs);

        try
        {
            using var req = CreateRequest(HttpMethod.Get, url);
            using var resp = await _http.SendAsync(req, cts.Token);
            // 2xx / 404 / 405 响应 = 服务存在
            if (resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.MethodNotAllowed)
            {
                // A 404 or 405 on /v1/models still shows that a server answers at that address, so
                // the slot counts as reachable.
                RouterDiagLog.Ok(SlotId, "PROBE", $"OpenAI-Compat 可达  url={BaseUrl}");
                return true;
            }
            // HTTP 401 Unauthorized — URL 可达但 API Key 无效
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                // 401 is the only status treated as a credential failure; a 403 falls through to
                // the generic HTTP code below.
                _lastError = $"API Key 无效（401 Unauthorized）";
                RouterDiagLog.Warn(SlotId, "PROBE", _lastError);
                return false;
            }
            // HTTP 429/502/503 — 端点可达但服务限速或过载 → 非连接问题，保持 Ready 状态
            int statusCode = (int)resp.StatusCode;
            if (statusCode == 429 || statusCode == 502 || statusCode == 503)
            {
                RouterDiagLog.Warn(SlotId, "PROBE",
                    $"HTTP {statusCode} — 服务可达但限速/过载，槽位保持 Ready  url={BaseUrl}");
                return true; // 可达 = 配置正确，限速问题在请求路径处理
            }
            // Any other status, such as 500 or 403, fails with only the numeric code in
            // _lastError.
            _lastError = $"HTTP {statusCode}";
            return false;
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            return false;
        }
    }

    /// <summary>探活 Azure OpenAI</summary>
    private async Task<bool> ProbeAzureOpenAiAsync(CancellationToken ct)
    {
        // Azure 没有 /v1/models，用部署列表探活
        string url = BaseUrl!.TrimEnd('/') + "/openai/deployments?api-version=2024-10-21";
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ProbeTimeoutMs);

        try
        {
            // Built by hand instead of through CreateRequest, because Azure takes the key in an
            // api-key header rather than as an Authorization Bearer token.
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("api-key", ApiKey!);
            foreach (var kv in ExtraHeaders) req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
            using var resp = await _http.SendAsync(req, cts.Token);
            // A 2xx or 404 counts as alive. Any other status returns false without setting
            // _lastError, so it stays empty, as ProbeAsync cleared it.
            return resp.IsSuccessStatusCode || resp.StatusCode == HttpStatusCode.NotFound;
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// 返回当前可用的端点快照，供 BackendRouterService 构建请求使用
    /// </summary>
    public EndpointInfo? GetEndpointInfo()
    {
        // Probing, Error, Unknown and Unavailable all give null, so a null result means this slot
        // cannot be used right now.
        if (_status != BackendStatus.Ready) return null;
        // Returns the shared static snapshot rather than a new object.
        if (Kind == BackendKind.OfflineFallback) return EndpointInfo.Offline;

        // 官方中转：URL 由 OfficialRelayService 动态管理（Round-Robin），Token 从 Token 池取
        if (Kind == BackendKind.OfficialRelay)
            return OfficialRelayService.Instance.GetNextEndpoint();

        // HTTP API 类统一拼接 /v1/chat/completions，与 BuildRequest 的容错逻辑保持一致
        string url = Kind switch
        {
            BackendKind.OcHttpApi         => BuildApiPath(BaseUrl!, "/v1/chat/completions"),
            BackendKind.OllamaLocal       => BaseUrl!.TrimEnd('/') + "/api/chat",
            BackendKind.CustomOllama      => BaseUrl!.TrimEnd('/') + "/api/chat",
            BackendKind.OcWs              => string.Empty,
            _                             => BuildApiPath(BaseUrl!, "/v1/chat/completions"),
        };

        // Only the two Ollama kinds use the /api/chat format. OcWs gets an empty Url, so its
        // EndpointInfo reports IsOffline as true and carries its address only in WsUrl.
        bool isOllama = Kind == BackendKind.OllamaLocal || Kind == BackendKind.CustomOllama;

        // Model and ApiKey use the null-forgiving operator only, so a null value from
        // configuration passes into the snapshot unchanged.
        return new EndpointInfo(
            SlotId: SlotId,
            Kind: Kind,
            Label: Label,
            Url: url,
            WsUrl: WsUrl,
            Model: Model!,
            ApiKey: ApiKey!,
            IsOllamaFormat: isOllama,
            ExtraHeaders: ExtraHeaders);
    }

    /// <summary>当前槽位快照（供 BackendStatusProvider 读取）</summary>
    public BackendSlotSnapshot GetSnapshot() => new(
        SlotId: SlotId,
        Kind: Kind,
        Priority: Priority,
        Label: Label,
        Status: _status,
        BaseUrl: BaseUrl!,
        WsUrl: WsUrl,
        Model: Model!,
        LastProbeTime: _lastProbeTime,
        LastError: _lastError,
        Enabled: Enabled,
        CooldownExpiresAt: CooldownExpiresAt);

    /// <summary>
    /// Adds Authorization: Bearer only when the key is non-empty, then adds every extra header.
    /// TryAddWithoutValidation skips format checks, but it returns false for content headers such
    /// as Content-Type, so those are dropped.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url);
        if (!string.IsNullOrEmpty(ApiKey))
            req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {ApiKey}");
        foreach (var kv in ExtraHeaders)
            req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        return req;
    }

    /// <summary>拼接 API 路径，容错用户将完整路径（如 /v1/models）写入 BaseUrl</summary>
    private static string BuildApiPath(string baseUrl, string path)
    {
        string baseTrimmed = baseUrl.TrimEnd('/');

        // 如果调用方已经传入 /v1/... 且 baseUrl 已经以 /v1 结尾
        // 则只保留一次 /v1 — 防止 http://host/v1 + /v1/models = /v1/v1/models
        if (path.StartsWith("/v1/", StringComparison.OrdinalIgnoreCase) &&
            baseTrimmed.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
        {
            return baseTrimmed + path[3..];
        }
        return baseTrimmed + path;
    }

    /// <summary>Ollama 模型名匹配：精确或 base-name 匹配（忽略 :latest / :tag 后缀）</summary>
    private static bool ModelNameMatches(string available, string requested)
    {
        // An exact match, ignoring case, is accepted first.
        if (string.Equals(available, requested, StringComparison.OrdinalIgnoreCase))
            return true;
        // Ollama 返回 "qwen2.5:latest"，但 TOML 配置写 "qwen2.5" → 比较 split[0]
        string availBase = available.Split(':')[0];
        // Only the available name is split. An installed qwen2.5:latest matches a requested
        // qwen2.5, but a requested qwen2.5:latest does not match an installed qwen2.5:7b.
        return string.Equals(availBase, requested, StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        // Disposes only the current HttpClient; earlier clients were already disposed by
        // UpdateConfig when it swapped them out.
        _probeLock.Dispose();
        _http.Dispose();
    }
}
