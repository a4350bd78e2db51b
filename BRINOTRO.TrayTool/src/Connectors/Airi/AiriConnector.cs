using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.Connectors.Airi;

/// <summary>The AIRI server refused the WebSocket upgrade (401/403).</summary>
public sealed class WebSocketAuthException(string message) : Exception(message);

/// <summary>
/// AIRI connector: one <see cref="AiriWsClient"/> session (authenticate → announce) that relays a
/// chat turn as <c>input:text</c> and streams the <c>output:gen-ai:chat:*</c> reply back.
/// </summary>
public sealed class AiriConnector : IExternalConnector
{
    public string ConnectorId => "airi";
    public string DisplayName => "AIRI";
    public ConnectorCaps Capabilities => ConnectorCaps.Chat | ConnectorCaps.Streaming
        | (_cfg.EnableAvatarControl ? ConnectorCaps.AvatarControl : 0)
        | (_cfg.EnableTaskEvents ? ConnectorCaps.TaskEvents : 0)
        | (_cfg.EnableMultiDeviceSync ? ConnectorCaps.MultiDevice : 0);

    private volatile ConnectorStatus _status = ConnectorStatus.Disabled;
    public ConnectorStatus Status => _status;
    public string LastError { get; private set; } = string.Empty;
    public event Action<ConnectorStatus>? StatusChanged;

    private AiriConfig _cfg;
    private AiriWsClient? _client;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private CancellationTokenSource _retryCts = new();
    private int _retrySec = 1, _retrying;

    public AiriConnector(AiriConfig cfg) => _cfg = cfg ?? AiriConfig.Default();

    /// <summary>Ends the current session and takes the new settings; the caller reconnects.</summary>
    public async Task UpdateConfigAsync(AiriConfig newCfg)
    {
        await DisconnectAsync();
        _cfg = newCfg;
    }

    public Task ConnectAsync() => ConnectAsync(null);

    /// <summary>A retry passes its token: a disconnect taken before the retry got the lock cancels it.</summary>
    private async Task ConnectAsync(CancellationToken? retry)
    {
        if (!_cfg.Enabled) { SetStatus(ConnectorStatus.Disabled); return; }
        await _lock.WaitAsync();
        try
        {
            if (retry?.IsCancellationRequested == true) return;
            await CloseClientAsync();
            SetStatus(ConnectorStatus.Connecting);
            // Token mode uses the stored token; e-mail mode uses the session token cached beside it.
            var token = _cfg.AuthMode == AiriAuthMode.None ? null : AiriConfig.DecryptSecret(_cfg.EncryptedToken);
            var client = new AiriWsClient(_cfg, Core.BuildInfo.FullVersion, token);
            client.ConnectionError += ex => Fail(ex.Message);
            client.Disconnected += () => Fail("AIRI 服务端关闭了连接");
            _client = client;
            await client.ConnectAndRegisterAsync(CancellationToken.None);
            LastError = string.Empty;
            _retrySec = 1;
            SetStatus(ConnectorStatus.Ready);
        }
        catch (Exception ex)
        {
            Logger.Warning($"[AiriConnector] 连接失败: {ex.Message}");
            Fail(ex.Message);
        }
        finally { _lock.Release(); }
    }

    public async Task DisconnectAsync()
    {
        // Cancelled under the lock, after the close: a retry that a connect in flight or the close started ends here.
        await _lock.WaitAsync();
        try { await CloseClientAsync(); _retryCts.Cancel(); _retryCts = new(); }
        finally { _lock.Release(); }
        SetStatus(ConnectorStatus.Disabled);
    }

    /// <summary>Full server: GET /health; server runtime: a TCP connect to the WebSocket port.</summary>
    public async Task<bool> CheckHealthAsync(int timeoutMs = 5000)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        if (_cfg.BackendMode != AiriBackendMode.FullServer)
            return await AiriHttpClient.ProbeWsTcpAsync(_cfg.ResolvedWsUrl, cts.Token);
        using var http = new AiriHttpClient(_cfg.BaseUrl);
        return await http.CheckHealthAsync(cts.Token);
    }

    public async IAsyncEnumerable<ExternalChatChunk> StreamChatAsync(ExternalChatRequest request,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        var client = _client;
        var text = request.Messages.LastOrDefault(m => m.Role == "user")?.Content;
        if (client is null || _status is not (ConnectorStatus.Ready or ConnectorStatus.Active) || string.IsNullOrEmpty(text))
        {
            yield return new ExternalChatChunk { IsFinish = true };
            yield break;
        }

        var reply = Channel.CreateUnbounded<string>();
        Action<string> onDelta = d => reply.Writer.TryWrite(d);
        Action<string> onComplete = tail => { if (tail.Length > 0) reply.Writer.TryWrite(tail); reply.Writer.TryComplete(); };
        Action<Exception> onError = _ => reply.Writer.TryComplete();
        Action onClosed = () => reply.Writer.TryComplete();
        client.TextDeltaReceived += onDelta;
        client.TextCompleteReceived += onComplete;
        client.ConnectionError += onError;
        client.Disconnected += onClosed;
        SetStatus(ConnectorStatus.Active);
        try
        {
            await client.SendRawAsync(JsonSerializer.Serialize(new { type = "input:text", data = new { text } }), ct);
            await foreach (var piece in reply.Reader.ReadAllAsync(ct))
                yield return new ExternalChatChunk { Text = piece };
            yield return new ExternalChatChunk { IsFinish = true };
        }
        finally
        {
            client.TextDeltaReceived -= onDelta;
            client.TextCompleteReceived -= onComplete;
            client.ConnectionError -= onError;
            client.Disconnected -= onClosed;
            if (_status == ConnectorStatus.Active) SetStatus(ConnectorStatus.Ready);
        }
    }

    /// <summary>Looks for a local AIRI on its usual ports (6121, 3000, 8080); null when none answers.</summary>
    public static async Task<string?> AutoDetectBaseUrlAsync()
    {
        foreach (var port in new[] { 6121, 3000, 8080 })
        {
            using var cts = new CancellationTokenSource(1500);
            if (await AiriHttpClient.ProbeWsTcpAsync($"ws://localhost:{port}/ws", cts.Token))
                return $"http://localhost:{port}";
        }
        return null;
    }

    private void Fail(string error)
    {
        LastError = error;
        SetStatus(ConnectorStatus.Error);
        if (Interlocked.Exchange(ref _retrying, 1) == 0) _ = RetryAsync(_retryCts.Token);
    }

    /// <summary>Reconnects after a drop or a failed connect: 2 s doubling up to reconnectMaxDelaySec (60 when unset), as the SAP connector.</summary>
    private async Task RetryAsync(CancellationToken ct)
    {
        _retrySec = Math.Min(_retrySec * 2, _cfg.ReconnectMaxDelaySec > 0 ? _cfg.ReconnectMaxDelaySec : 60);
        try { await Task.Delay(TimeSpan.FromSeconds(_retrySec), ct); }
        catch (OperationCanceledException) { return; }
        finally { _retrying = 0; }
        await ConnectAsync(ct);
    }

    private async Task CloseClientAsync()
    {
        var client = _client;
        _client = null;
        if (client is null) return;
        await client.DisconnectAsync();
        await client.DisposeAsync();
    }

    private void SetStatus(ConnectorStatus s)
    {
        if (_status == s) return;
        _status = s;
        try { StatusChanged?.Invoke(s); }
        catch (Exception ex) { Logger.Debug($"[AiriConnector] StatusChanged 订阅者异常: {ex.Message}"); }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        _lock.Dispose();
    }
}

/// <summary>HTTP side of an AIRI server: the /health check and a TCP probe of its WebSocket port.</summary>
public sealed class AiriHttpClient(string baseUrl) : IDisposable
{
    private readonly HttpClient _http = new() { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };

    public async Task<bool> CheckHealthAsync(CancellationToken ct = default)
    {
        try { using var resp = await _http.GetAsync("health", ct); return resp.IsSuccessStatusCode; }
        catch (Exception) { return false; }
    }

    public static async Task<bool> ProbeWsTcpAsync(string wsUrl, CancellationToken ct = default)
    {
        try
        {
            var uri = new Uri(wsUrl);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(uri.Host, uri.Port, ct);
            return true;
        }
        catch (Exception) { return false; }
    }

    public void Dispose() => _http.Dispose();
}
