using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRINOTRO.TrayTool.Config;

namespace BRINOTRO.TrayTool.FoxBridge;

/// <summary>Counters and last error of the FoxBridge service, read by the tray, plugin centre and diagnostics.</summary>
public sealed record FoxBridgeStatusSummary(
    FoxBridgeStatus Status, string ErrorMessage, long ToolCallCount, long ToolSuccessCount, long ToolFailCount, double UptimeSeconds);

public sealed class FoxBridgeStatusReporter
{
    private long _calls, _ok, _fail;
    internal FoxBridgeStatus Status;
    internal string ErrorMessage = "";
    internal DateTime? StartedAt;

    internal void RecordToolCall(bool success)
    {
        Interlocked.Increment(ref _calls);
        if (success) Interlocked.Increment(ref _ok); else Interlocked.Increment(ref _fail);
    }

    public FoxBridgeStatusSummary GetStatusSummary() => new(Status, ErrorMessage,
        Interlocked.Read(ref _calls), Interlocked.Read(ref _ok), Interlocked.Read(ref _fail),
        StartedAt is { } t ? (DateTime.UtcNow - t).TotalSeconds : 0);
}

/// <summary>
/// McpFOX bridge: an HTTP MCP endpoint on http://127.0.0.1:{foxBridge.port}/mcp (Bearer token) whose
/// requests become <see cref="RequestRouter"/> frames on the pipe fox-bridge-ipc, answered by the browser
/// extension through the relay process. While the extension's service worker sleeps, requests wait in
/// the <see cref="RequestBuffer"/> and are replayed when it connects again.
/// </summary>
public sealed class FoxBridgeService : IAsyncDisposable
{
    public static FoxBridgeService Instance { get; } = new();

    private readonly SemaphoreSlim _lifecycle = new(1, 1);
    private FoxBridgeConfig _config = FoxBridgeConfig.Default();
    private NativeMessageChannel? _channel;
    private RequestRouter? _router;
    private RequestBuffer? _buffer;
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private bool _everConnected;

    public FoxBridgeStatusReporter Reporter { get; } = new();
    public FoxBridgeStatus Status => Reporter.Status;
    public bool IsStarted { get; private set; }
    public int BoundPort { get; private set; }
    /// <summary>Called on every status change (from a background thread).</summary>
    public Action<FoxBridgeStatus>? StatusChangedCallback { get; set; }

    /// <summary>Starts on the loaded config's section (a missing one is added to it); a token generated at start is saved.</summary>
    public async Task StartAsync(ConfigurationManager config)
    {
        var section = config.Current.FoxBridge ??= FoxBridgeConfig.Default();
        var token = section.Auth.Token;
        await StartAsync(section).ConfigureAwait(false);
        if (section.Auth.Token != token) await config.SaveAsync().ConfigureAwait(false);
    }

    /// <summary>Starts pipe server and HTTP endpoint; failures end in <see cref="FoxBridgeStatus.Error"/>, never throw.</summary>
    public async Task StartAsync(FoxBridgeConfig config)
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsStarted) return;
            _config = config;
            FoxBridgeLogger.SetLevel(config.Logging?.Level ?? "info");
            if (!config.Enabled)
            {
                Reporter.ErrorMessage = "foxBridge.enabled = false";
                SetStatus(FoxBridgeStatus.Disabled);
                return;
            }
            Reporter.ErrorMessage = "";
            SetStatus(FoxBridgeStatus.Starting);
            if (config.Auth.Enabled && string.IsNullOrEmpty(config.Auth.Token))
                config.Auth.Token = "fbt_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            try
            {
                _channel = new NativeMessageChannel(config);
                _router = new RequestRouter(_channel, config);
                _buffer = new RequestBuffer(_router, config);
                _channel.StateChanged += OnChannelStateChanged;
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://127.0.0.1:{config.Port}/");
                _listener.Start();
                _channel.StartPipeServer();
                _cts = new CancellationTokenSource();
                _ = Task.Run(() => AcceptLoopAsync(_listener, _cts.Token));
                BoundPort = config.Port;
                IsStarted = true;
                _everConnected = false;
                Reporter.StartedAt = DateTime.UtcNow;
                TryRegisterHost(config);
                SetStatus(FoxBridgeStatus.WaitingForChrome);
                FoxBridgeLogger.Info($"FoxBridge 已启动：http://127.0.0.1:{BoundPort}/mcp");
            }
            catch (Exception ex)
            {
                FoxBridgeLogger.Exception(ex, "FoxBridge 启动失败");
                Reporter.ErrorMessage = ex is HttpListenerException ? $"端口 {config.Port} 无法监听：{ex.Message}" : ex.Message;
                await TeardownAsync().ConfigureAwait(false);
                SetStatus(FoxBridgeStatus.Error);
            }
        }
        finally { _lifecycle.Release(); }
    }

    public async Task StopAsync()
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!IsStarted) return;
            SetStatus(FoxBridgeStatus.Stopping);
            await TeardownAsync().ConfigureAwait(false);
            SetStatus(FoxBridgeStatus.Disabled);
        }
        finally { _lifecycle.Release(); }
    }

    public async Task RestartAsync()
    {
        var cfg = _config;
        await StopAsync().ConfigureAwait(false);
        await StartAsync(cfg).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    public bool VerifyRegistration() => new NativeHostRegistrar(_config).Verify();

    public void ForceRegister() => new NativeHostRegistrar(_config).Register();

    private static void TryRegisterHost(FoxBridgeConfig config)
    {
        if (!config.AutoRegisterOnInstall) return;
        new ClaudeDesktopIntegration().WriteOrUpdate(config.Port, config.Auth.Token ?? "");
        try
        {
            var registrar = new NativeHostRegistrar(config);
            if (!registrar.Verify()) registrar.Register();
        }
        catch (Exception ex) { FoxBridgeLogger.RegWarn($"自动注册原生消息主机失败：{ex.Message}"); }
    }

    private async Task TeardownAsync()
    {
        IsStarted = false;
        BoundPort = 0;
        Reporter.StartedAt = null;
        _cts?.Cancel();
        try { _listener?.Close(); } catch { /* already closed */ }
        _listener = null;
        _buffer?.Dispose();
        _router?.Dispose();
        if (_channel != null)
        {
            _channel.StateChanged -= OnChannelStateChanged;
            await _channel.DisposeAsync().ConfigureAwait(false);
        }
        _buffer = null; _router = null; _channel = null;
        _cts?.Dispose(); _cts = null;
    }

    private void OnChannelStateChanged(object? sender, ChannelStateChangedEventArgs e)
    {
        if (!IsStarted) return;
        switch (e.NewState)
        {
            case NativeChannelState.Connected or NativeChannelState.ExtensionModeActive:
                _everConnected = true;
                SetStatus(FoxBridgeStatus.Connected);
                if (_buffer is { PendingCount: > 0 } buffer) _ = Task.Run(() => buffer.FlushAsync());
                break;
            case NativeChannelState.WaitingForChrome:
                SetStatus(_everConnected ? FoxBridgeStatus.SwAsleep : FoxBridgeStatus.WaitingForChrome);
                break;
        }
    }

    private void SetStatus(FoxBridgeStatus status)
    {
        if (Reporter.Status == status) return;
        Reporter.Status = status;
        try { StatusChangedCallback?.Invoke(status); }
        catch (Exception ex) { FoxBridgeLogger.Warning($"StatusChangedCallback 异常：{ex.Message}"); }
    }

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
            catch when (ct.IsCancellationRequested || !listener.IsListening) { return; }
            catch (Exception ex) { FoxBridgeLogger.HttpWarn($"接受连接失败：{ex.Message}"); continue; }
            _ = Task.Run(() => HandleAsync(ctx, ct));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        bool isToolCall = false;
        try
        {
            if (req.Url?.AbsolutePath.TrimEnd('/') != "/mcp") { await WriteAsync(res, 404, Error("not_found")); return; }
            var auth = req.Headers["Authorization"];
            if (_config.Auth.Enabled && !TokenMatches(auth, _config.Auth.Token))
            {
                FoxBridgeLogger.HttpWarn("拒绝未授权请求（Bearer token 不符）");
                await WriteAsync(res, 401, Error("unauthorized"));
                return;
            }
            string? body = null;
            if (req.HasEntityBody)
            {
                using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
                body = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
            }
            isToolCall = body != null && body.Contains("\"tools/call\"", StringComparison.Ordinal);
            var path = req.Url!.PathAndQuery;
            var router = _router ?? throw new InvalidOperationException("FoxBridge 未启动");
            var answer = router.IsChannelReady
                ? await router.RouteAsync(req.HttpMethod, path, body, auth, ct).ConfigureAwait(false)
                : await _buffer!.EnqueueAsync(req.HttpMethod, path, body, auth, ct).ConfigureAwait(false);
            var (status, payload) = Unwrap(answer);
            if (isToolCall) Reporter.RecordToolCall(status < 400 && !payload.Contains("\"error\"", StringComparison.Ordinal));
            await WriteAsync(res, status, payload);
        }
        catch (Exception ex)
        {
            if (isToolCall) Reporter.RecordToolCall(false);
            var status = ex switch { TimeoutException => 504, InvalidOperationException => 503, _ => 502 };
            FoxBridgeLogger.HttpWarn($"请求失败（{status}）：{ex.Message}");
            try { await WriteAsync(res, status, Error(ex.Message)); } catch { /* client gone */ }
        }
    }

    private static bool TokenMatches(string? header, string? token)
    {
        if (string.IsNullOrEmpty(token) || header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(header[7..].Trim()), Encoding.UTF8.GetBytes(token));
    }

    /// <summary>The extension answers with <c>{ requestId, status?, body? }</c>; without a body the whole frame is the answer.</summary>
    private static (int Status, string Payload) Unwrap(string? frame)
    {
        if (string.IsNullOrEmpty(frame)) return (502, Error("empty answer"));
        try
        {
            using var doc = JsonDocument.Parse(frame);
            var root = doc.RootElement;
            int status = root.TryGetProperty("status", out var s) && s.TryGetInt32(out var n) ? n : 200;
            if (!root.TryGetProperty("body", out var body)) return (status, frame);
            return (status, body.ValueKind == JsonValueKind.String ? body.GetString()! : body.GetRawText());
        }
        catch (JsonException) { return (502, Error("invalid answer frame")); }
    }

    private static string Error(string message) => JsonSerializer.Serialize(new { error = message });

    private static async Task WriteAsync(HttpListenerResponse res, int status, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        res.StatusCode = status;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = bytes.Length;
        await res.OutputStream.WriteAsync(bytes).ConfigureAwait(false);
        res.Close();
    }
}
